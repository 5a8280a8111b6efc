// Compile-only stand-in for the DevExpress suite (DevExpress.Mvvm.UI), not DevExpress: only the names AlveTro's code and XAML use.
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace DevExpress.Mvvm.UI.Interactivity
{
    public abstract class AttachableObjectBase : Animatable
    {
        // The stand-in attaches nothing, so AssociatedObject stays null and OnAttached is never called.
        public DependencyObject AssociatedObject { get; }

        protected virtual void OnAttached() { }
        protected virtual void OnDetaching() { }
        protected override Freezable CreateInstanceCore() => (Freezable)Activator.CreateInstance(GetType());
    }

    public abstract class Behavior : AttachableObjectBase { }

    public abstract class Behavior<T> : Behavior where T : DependencyObject
    {
        public new T AssociatedObject => (T)base.AssociatedObject;
    }

    public class BehaviorCollection : FreezableCollection<Behavior>
    {
        protected override Freezable CreateInstanceCore() => new BehaviorCollection();
    }

    public static class Interaction
    {
        public static readonly DependencyProperty BehaviorsProperty =
            DependencyProperty.RegisterAttached("BehaviorsInternal", typeof(BehaviorCollection), typeof(Interaction));

        public static BehaviorCollection GetBehaviors(DependencyObject d)
        {
            if (d.GetValue(BehaviorsProperty) is not BehaviorCollection behaviors)
            {
                behaviors = new BehaviorCollection();
                d.SetValue(BehaviorsProperty, behaviors);
            }
            return behaviors;
        }
    }
}

namespace DevExpress.Mvvm.UI
{
    using DevExpress.Mvvm.UI.Interactivity;

    public interface IEventArgsConverter
    {
        object Convert(object sender, object args);
    }

    public abstract class ServiceBase : Behavior<FrameworkElement> { }

    // The stand-in attaches no behaviour, so no event is ever turned into a command call.
    public class EventToCommand : Behavior<DependencyObject>
    {
        public static readonly DependencyProperty EventNameProperty =
            DependencyProperty.Register(nameof(EventName), typeof(string), typeof(EventToCommand));
        public string EventName { get => (string)GetValue(EventNameProperty); set => SetValue(EventNameProperty, value); }

        public static readonly DependencyProperty CommandProperty =
            DependencyProperty.Register(nameof(Command), typeof(ICommand), typeof(EventToCommand));
        public ICommand Command { get => (ICommand)GetValue(CommandProperty); set => SetValue(CommandProperty, value); }

        public static readonly DependencyProperty CommandParameterProperty =
            DependencyProperty.Register(nameof(CommandParameter), typeof(object), typeof(EventToCommand));
        public object CommandParameter { get => GetValue(CommandParameterProperty); set => SetValue(CommandParameterProperty, value); }

        public static readonly DependencyProperty PassEventArgsToCommandProperty =
            DependencyProperty.Register(nameof(PassEventArgsToCommand), typeof(bool), typeof(EventToCommand));
        public bool PassEventArgsToCommand { get => (bool)GetValue(PassEventArgsToCommandProperty); set => SetValue(PassEventArgsToCommandProperty, value); }

        public static readonly DependencyProperty EventArgsConverterProperty =
            DependencyProperty.Register(nameof(EventArgsConverter), typeof(IEventArgsConverter), typeof(EventToCommand));
        public IEventArgsConverter EventArgsConverter { get => (IEventArgsConverter)GetValue(EventArgsConverterProperty); set => SetValue(EventArgsConverterProperty, value); }
    }

    public abstract class FileDialogServiceBase : ServiceBase
    {
        public string InitialDirectory { get; set; }
        public string Filter { get; set; }
        public int FilterIndex { get; set; }
        public string Title { get; set; }
    }

    // The view-side services: the stand-in attaches none to a window, so they show and close nothing.
    public class CurrentWindowService : ServiceBase, ICurrentWindowService
    {
        public void Close() { }
    }

    public class DispatcherService : ServiceBase, IDispatcherService
    {
        public void Invoke(Action action) => Dispatcher.Invoke(action);
        public Task BeginInvoke(Action action) => Dispatcher.InvokeAsync(action).Task;
    }

    public class FolderBrowserDialogService : ServiceBase, IFolderBrowserDialogService
    {
        public string StartPath { get; set; }
        public string ResultPath => null;
        public bool ShowDialog() => throw new NotSupportedException("The DevExpress stand-in shows no folder dialogs.");
    }

    public class OpenFileDialogService : FileDialogServiceBase, IOpenFileDialogService
    {
        public bool Multiselect { get; set; }
        public IFileInfo File => null;
        public IEnumerable<IFileInfo> Files => Array.Empty<IFileInfo>();
        public bool ShowDialog(Action<CancelEventArgs> fileOK = null, string directoryName = null)
            => throw new NotSupportedException("The DevExpress stand-in shows no file dialogs.");
    }

    public class SaveFileDialogService : FileDialogServiceBase, ISaveFileDialogService
    {
        public string DefaultExt { get; set; }
        public string DefaultFileName { get; set; }
        public IFileInfo File => null;
        public bool ShowDialog(Action<CancelEventArgs> fileOK = null, string directoryName = null, string fileName = null)
            => throw new NotSupportedException("The DevExpress stand-in shows no file dialogs.");
    }

    public class NotificationService : ServiceBase, INotificationService
    {
        public INotification CreatePredefinedNotification(string text1, string text2, string text3, System.Windows.Media.ImageSource image = null)
            => throw new NotSupportedException("The DevExpress stand-in shows no notifications.");
    }

    public static class LayoutTreeHelper
    {
        public static IEnumerable<DependencyObject> GetVisualParents(DependencyObject child)
        {
            for (var parent = System.Windows.Media.VisualTreeHelper.GetParent(child); parent != null;
                 parent = System.Windows.Media.VisualTreeHelper.GetParent(parent))
                yield return parent;
        }
    }
}
