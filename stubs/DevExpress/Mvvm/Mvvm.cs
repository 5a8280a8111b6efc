// Compile-only stand-in for the DevExpress suite (DevExpress.Mvvm), not DevExpress: only the names AlveTro's code uses.
// It generates no POCO view models: ViewModelSource creates the class itself, and the services it declares are
// interfaces that the XAML stand-ins (DevExpress.Xpf.Core) implement without showing anything.
using System.ComponentModel;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace DevExpress.Mvvm
{
    public enum MessageButton { OK, OKCancel, YesNoCancel, YesNo }
    public enum MessageIcon { None, Error, Question, Warning, Information, Exclamation, Stop, Asterisk }
    public enum MessageResult { None, OK, Cancel, Yes, No, Abort }
    public enum SplashScreenState { Closed, Showing, Shown, Closing }
    public enum NotificationResult { Activated, Dropped, TimedOut, ApplicationHidden, UserCanceled }

    public interface ICommand<T> : ICommand { }

    public abstract class CommandBase : ICommand
    {
        /// <summary>
        /// Handlers are dropped, so CanExecuteChanged never fires in this stub. The DevExpress
        /// commands raise it, for example from RaiseCanExecuteChanged.
        /// </summary>
        public event EventHandler CanExecuteChanged { add { } remove { } }
        public abstract bool CanExecute(object parameter);
        public abstract void Execute(object parameter);
    }

    public class DelegateCommand : CommandBase
    {
        readonly Action execute;
        readonly Func<bool> canExecute;
        public DelegateCommand(Action executeMethod, Func<bool> canExecuteMethod = null) { execute = executeMethod; canExecute = canExecuteMethod; }
        public override bool CanExecute(object parameter) => canExecute?.Invoke() ?? true;
        public override void Execute(object parameter) => execute?.Invoke();
    }

    public class DelegateCommand<T> : CommandBase, ICommand<T>
    {
        readonly Action<T> execute;
        readonly Func<T, bool> canExecute;
        public DelegateCommand(Action<T> executeMethod) : this(executeMethod, null) { }
        public DelegateCommand(Action<T> executeMethod, Func<T, bool> canExecuteMethod) { execute = executeMethod; canExecute = canExecuteMethod; }
        public override bool CanExecute(object parameter) => canExecute?.Invoke(parameter is T t ? t : default) ?? true;
        public override void Execute(object parameter) => execute?.Invoke(parameter is T t ? t : default);
    }

    public class AsyncCommand<T> : CommandBase, ICommand<T>
    {
        readonly Func<T, Task> execute;
        readonly Func<T, bool> canExecute;
        public AsyncCommand(Func<T, Task> executeMethod) : this(executeMethod, null) { }
        public AsyncCommand(Func<T, Task> executeMethod, Func<T, bool> canExecuteMethod) { execute = executeMethod; canExecute = canExecuteMethod; }
        /// <summary>
        /// A run in progress does not change CanExecute in this stub. The DevExpress AsyncCommand
        /// returns false while it executes, unless multiple execution is allowed.
        /// </summary>
        public override bool CanExecute(object parameter) => canExecute?.Invoke(parameter is T t ? t : default) ?? true;
        public override async void Execute(object parameter)
        {
            if (execute != null) await execute(parameter is T t ? t : default);
        }
    }

    public class UICommand
    {
        public UICommand() { }
        public UICommand(object id, object caption, ICommand command, bool isDefault, bool isCancel)
        {
            Id = id; Caption = caption; Command = command; IsDefault = isDefault; IsCancel = isCancel;
        }
        public object Id { get; set; }
        public object Caption { get; set; }
        public ICommand Command { get; set; }
        public bool IsDefault { get; set; }
        public bool IsCancel { get; set; }
        public System.Windows.Media.ImageSource Glyph { get; set; }
    }

    public abstract class BindableBase : INotifyPropertyChanged
    {
        readonly Dictionary<string, object> values = new();
        public event PropertyChangedEventHandler PropertyChanged;

        protected T GetValue<T>([CallerMemberName] string propertyName = null)
            => values.TryGetValue(propertyName, out var v) && v is T t ? t : default;
        protected bool SetValue<T>(T value, [CallerMemberName] string propertyName = null) => SetValue(value, null, propertyName);
        protected bool SetValue<T>(T value, Action changedCallback, [CallerMemberName] string propertyName = null)
        {
            if (values.TryGetValue(propertyName, out var old) && EqualityComparer<T>.Default.Equals((T)old, value)) return false;
            values[propertyName] = value;
            RaisePropertyChanged(propertyName);
            changedCallback?.Invoke();
            return true;
        }

        protected T GetProperty<T>(Expression<Func<T>> expression) => GetValue<T>(NameOf(expression));
        protected bool SetProperty<T>(Expression<Func<T>> expression, T value) => SetValue(value, NameOf(expression));
        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(storage, value)) return false;
            storage = value;
            RaisePropertyChanged(propertyName);
            return true;
        }

        public void RaisePropertyChanged([CallerMemberName] string propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        public void RaisePropertiesChanged(params string[] propertyNames)
        {
            foreach (var name in propertyNames ?? Array.Empty<string>()) RaisePropertyChanged(name);
        }

        static string NameOf<T>(Expression<Func<T>> expression) => (expression.Body as MemberExpression)?.Member.Name;
    }

    public abstract class ViewModelBase : BindableBase
    {
        public static bool IsInDesignMode { get; set; }
        internal object ParentViewModel { get; set; }

        // No view registers services with the stand-in, so no service is found.
        protected virtual T GetService<T>() where T : class => null;
        protected virtual T GetService<T>(string key) where T : class => null;
    }

    public class DXSplashScreenViewModel : ViewModelBase
    {
        public string Status { get => GetValue<string>(); set => SetValue(value); }
        public double Progress { get => GetValue<double>(); set => SetValue(value); }
        public bool IsIndeterminate { get => GetValue<bool>(); set => SetValue(value); }
    }

    public interface IServiceContainer { }

    public class ServiceContainer : IServiceContainer
    {
        public ServiceContainer(object owner) { }
    }

    public class CellValue
    {
        public CellValue(object row, string property, object value) { Row = row; Property = property; Value = value; }
        public object Row { get; }
        public string Property { get; }
        public object Value { get; }
    }

    public interface IDocumentOwner
    {
        void Close(IDocumentContent owner, bool force = true);
    }

    public interface IDocumentContent
    {
        IDocumentOwner DocumentOwner { get; set; }
        object Title { get; }
        void OnClose(CancelEventArgs e);
        void OnDestroy();
    }

    public interface IDocumentManagerService { }

    public interface IDialogService
    {
        UICommand ShowDialog(IEnumerable<UICommand> dialogCommands, string title, string documentType, object viewModel, object parameter, object parentViewModel);
    }

    public static class DialogServiceExtensions
    {
        public static UICommand ShowDialog(this IDialogService service, IEnumerable<UICommand> dialogCommands, string title, object viewModel)
            => service.ShowDialog(dialogCommands, title, null, viewModel, null, null);
        public static UICommand ShowDialog(this IDialogService service, IEnumerable<UICommand> dialogCommands, string title, string documentType, object viewModel)
            => service.ShowDialog(dialogCommands, title, documentType, viewModel, null, null);

        // AlveTro's calls also name the document type "viewName"; positional calls keep choosing the form above.
        public static UICommand ShowDialog(this IDialogService service, IEnumerable<UICommand> dialogCommands, string title, string viewName, object viewModel, object parameter = null)
            => service.ShowDialog(dialogCommands, title, viewName, viewModel, parameter, null);
    }

    public interface IMessageBoxService
    {
        MessageResult Show(string messageBoxText, string caption, MessageButton button, MessageIcon icon, MessageResult defaultResult);
    }

    public static class MessageBoxServiceExtensions
    {
        public static MessageResult ShowMessage(this IMessageBoxService service, string messageBoxText, string caption = "", MessageButton button = MessageButton.OK,
            MessageIcon icon = MessageIcon.None, MessageResult defaultResult = MessageResult.None)
            => service.Show(messageBoxText, caption, button, icon, defaultResult);

        // AlveTro's calls also name the text parameter "messageText" and "message"; these generic forms take those
        // names, and the non-generic form above stays the one chosen for positional calls.
        public static MessageResult ShowMessage<TService>(this TService service, string messageText, string caption = "", MessageButton button = MessageButton.OK,
            MessageIcon icon = MessageIcon.None, MessageResult defaultResult = MessageResult.None) where TService : IMessageBoxService
            => service.Show(messageText, caption, button, icon, defaultResult);
        public static MessageResult ShowMessage<TService>(this TService service, string message, string caption, MessageButton button, MessageIcon icon)
            where TService : IMessageBoxService
            => service.Show(message, caption, button, icon, MessageResult.None);

        public static System.Windows.MessageBoxResult ShowMessage(this IMessageBoxService service, string messageBoxText, string caption, System.Windows.MessageBoxButton button,
            System.Windows.MessageBoxImage icon, System.Windows.MessageBoxResult defaultResult = System.Windows.MessageBoxResult.None)
            => Show(service, messageBoxText, caption, button, icon, defaultResult);

        public static MessageResult Show(this IMessageBoxService service, string messageBoxText, string caption = "")
            => service.Show(messageBoxText, caption, MessageButton.OK, MessageIcon.None, MessageResult.None);
        public static System.Windows.MessageBoxResult Show(this IMessageBoxService service, string messageBoxText, string caption, System.Windows.MessageBoxButton button,
            System.Windows.MessageBoxImage icon, System.Windows.MessageBoxResult defaultResult = System.Windows.MessageBoxResult.None)
            => ToWpf(service.Show(messageBoxText, caption, ButtonOf(button), IconOf(icon), ResultOf(defaultResult)));

        static MessageButton ButtonOf(System.Windows.MessageBoxButton button) => button switch
        {
            System.Windows.MessageBoxButton.OKCancel => MessageButton.OKCancel,
            System.Windows.MessageBoxButton.YesNo => MessageButton.YesNo,
            System.Windows.MessageBoxButton.YesNoCancel => MessageButton.YesNoCancel,
            _ => MessageButton.OK,
        };

        static MessageIcon IconOf(System.Windows.MessageBoxImage icon) => icon switch
        {
            System.Windows.MessageBoxImage.Error => MessageIcon.Error,
            System.Windows.MessageBoxImage.Question => MessageIcon.Question,
            System.Windows.MessageBoxImage.Warning => MessageIcon.Warning,
            System.Windows.MessageBoxImage.Information => MessageIcon.Information,
            _ => MessageIcon.None,
        };

        static MessageResult ResultOf(System.Windows.MessageBoxResult result) => result switch
        {
            System.Windows.MessageBoxResult.OK => MessageResult.OK,
            System.Windows.MessageBoxResult.Cancel => MessageResult.Cancel,
            System.Windows.MessageBoxResult.Yes => MessageResult.Yes,
            System.Windows.MessageBoxResult.No => MessageResult.No,
            _ => MessageResult.None,
        };

        static System.Windows.MessageBoxResult ToWpf(MessageResult result) => result switch
        {
            MessageResult.OK => System.Windows.MessageBoxResult.OK,
            MessageResult.Cancel => System.Windows.MessageBoxResult.Cancel,
            MessageResult.Yes => System.Windows.MessageBoxResult.Yes,
            MessageResult.No => System.Windows.MessageBoxResult.No,
            _ => System.Windows.MessageBoxResult.None,
        };
    }

    public interface ICurrentWindowService
    {
        void Close();
    }

    public interface IWindowService
    {
        void Activate();
        void Close();
    }

    public interface IDispatcherService
    {
        void Invoke(Action action);
        Task BeginInvoke(Action action);
    }

    public interface ISplashScreenManagerService
    {
        void Show(string documentType, int startupDelay);
        void Close();
        SplashScreenState State { get; }
        DXSplashScreenViewModel ViewModel { get; set; }
    }

    public interface INotification
    {
        Task<NotificationResult> ShowAsync();
    }

    public interface INotificationService
    {
        INotification CreatePredefinedNotification(string text1, string text2, string text3, System.Windows.Media.ImageSource image = null);
    }

    public interface IFileInfo
    {
        string Name { get; }
        string DirectoryName { get; }
        string GetFullName();
    }

    public interface IFileDialogServiceBase
    {
        string Filter { get; set; }
        int FilterIndex { get; set; }
        string Title { get; set; }
        string InitialDirectory { get; set; }
    }

    public interface IOpenFileDialogService : IFileDialogServiceBase
    {
        bool Multiselect { get; set; }
        IFileInfo File { get; }
        IEnumerable<IFileInfo> Files { get; }
        bool ShowDialog(Action<CancelEventArgs> fileOK = null, string directoryName = null);
    }

    public interface ISaveFileDialogService : IFileDialogServiceBase
    {
        string DefaultExt { get; set; }
        string DefaultFileName { get; set; }
        IFileInfo File { get; }
        bool ShowDialog(Action<CancelEventArgs> fileOK = null, string directoryName = null, string fileName = null);
    }

    public static class FileDialogServiceExtensions
    {
        public static string GetFullFileName(this IOpenFileDialogService service) => service.File?.GetFullName() ?? string.Empty;
        public static string GetFullFileName(this ISaveFileDialogService service) => service.File?.GetFullName() ?? string.Empty;
    }

    public interface IFolderBrowserDialogService
    {
        string StartPath { get; set; }
        string ResultPath { get; }
        bool ShowDialog();
    }
}

namespace DevExpress.Mvvm.DataAnnotations
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class POCOViewModelAttribute : Attribute
    {
        public bool ImplementIDataErrorInfo { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class CommandAttribute : Attribute
    {
        public string CanExecuteMethodName { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class AsyncCommandAttribute : CommandAttribute { }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ServicePropertyAttribute : Attribute
    {
        public string Key { get; set; }
    }
}

namespace DevExpress.Mvvm.Xpf
{
    public class ValidateRowDeletionArgs
    {
        public ValidateRowDeletionArgs(IReadOnlyList<object> items) { Items = items; }
        public IReadOnlyList<object> Items { get; }
    }
}

namespace DevExpress.Mvvm.POCO
{
    // The real ViewModelSource builds a subclass that adds commands and change notifications; the stand-in
    // creates the class as written.
    public static class ViewModelSource
    {
        public static T Create<T>() where T : class => (T)Activator.CreateInstance(typeof(T), true);
        public static T Create<T>(Expression<Func<T>> constructorExpression) where T : class => constructorExpression.Compile()();
        public static Type GetPOCOType(Type type) => type;
        public static Func<T1, T2, T3, TViewModel> Factory<T1, T2, T3, TViewModel>(Expression<Func<T1, T2, T3, TViewModel>> constructorExpression) where TViewModel : class
            => constructorExpression.Compile();
    }

    public static class POCOViewModelExtensions
    {
        public static void RaisePropertyChanged<T, TProperty>(this T viewModel, Expression<Func<T, TProperty>> propertyExpression)
        {
            if (viewModel is BindableBase bindable && propertyExpression.Body is MemberExpression member)
                bindable.RaisePropertyChanged(member.Member.Name);
        }

        // Commands are not generated by the stand-in, so there is no CanExecute to refresh.
        public static void RaiseCanExecuteChanged<T>(this T viewModel, Expression<Action<T>> methodExpression) { }

        public static void SetParentViewModel(this object viewModel, object parentViewModel)
        {
            if (viewModel is ViewModelBase child) child.ParentViewModel = parentViewModel;
        }

        // No view registers services with the stand-in, so no service is found.
        public static T GetService<T>(this object viewModel) where T : class => null;
        public static T GetService<T>(this object viewModel, string key) where T : class => null;
        /// <summary>
        /// This stub always throws. The DevExpress method throws only when no service of that type
        /// is found.
        /// </summary>
        public static T GetRequiredService<T>(this object viewModel) where T : class
            => throw new NotSupportedException("The DevExpress stand-in registers no services.");
    }
}

namespace DevExpress.Mvvm.Native
{
    public static class LinqExtensions
    {
        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source) action(item);
        }
    }
}
