// Compile-only stand-in for the DevExpress suite (DevExpress.Mvvm.UI), not DevExpress: only the names AlveTro's code and XAML use.
using System.Windows;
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

    public abstract class FileDialogServiceBase : ServiceBase
    {
        public string InitialDirectory { get; set; }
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
