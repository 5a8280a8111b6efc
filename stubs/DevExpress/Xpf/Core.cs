// Compile-only stand-in for the DevExpress suite (DevExpress.Xpf.Core), not DevExpress: only the names AlveTro's code and XAML use.
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DevExpress.Mvvm;
using DevExpress.Mvvm.UI;

namespace DevExpress.Xpf.Core
{
    public class ThemedWindow : Window
    {
        public ObservableCollection<object> HeaderItems { get; } = new();
    }

    public class DXTabControl : TabControl
    {
        public static readonly DependencyProperty ControlBoxRightTemplateProperty =
            DependencyProperty.Register(nameof(ControlBoxRightTemplate), typeof(DataTemplate), typeof(DXTabControl));
        public DataTemplate ControlBoxRightTemplate
        {
            get => (DataTemplate)GetValue(ControlBoxRightTemplateProperty);
            set => SetValue(ControlBoxRightTemplateProperty, value);
        }

        public DXTabItem GetTabItem(int index) => Items[index] as DXTabItem;
        public void SelectTabItem(int index) => SelectedIndex = index;
    }

    public class DXTabItem : TabItem { }

    public class WaitIndicator : ContentControl { }

    public class DialogService : ServiceBase, IDialogService
    {
        public static readonly DependencyProperty ViewTemplateProperty =
            DependencyProperty.Register(nameof(ViewTemplate), typeof(DataTemplate), typeof(DialogService));
        public DataTemplate ViewTemplate { get => (DataTemplate)GetValue(ViewTemplateProperty); set => SetValue(ViewTemplateProperty, value); }

        public UICommand ShowDialog(IEnumerable<UICommand> dialogCommands, string title, string documentType, object viewModel, object parameter, object parentViewModel)
            => throw new NotSupportedException("The DevExpress stand-in shows no dialogs.");
    }

    public class SplashScreenManagerService : ServiceBase, ISplashScreenManagerService
    {
        public static readonly DependencyProperty SplashScreenTypeProperty =
            DependencyProperty.Register(nameof(SplashScreenType), typeof(Type), typeof(SplashScreenManagerService));
        public Type SplashScreenType { get => (Type)GetValue(SplashScreenTypeProperty); set => SetValue(SplashScreenTypeProperty, value); }

        public SplashScreenState State { get; private set; }
        public DXSplashScreenViewModel ViewModel { get; set; }
        public void Show(string documentType, int startupDelay) => State = SplashScreenState.Shown;
        public void Close() => State = SplashScreenState.Closed;
    }

    public class SplashScreenViewModel : BindableBase { }

    public class DXMessageBoxService : ServiceBase, IMessageBoxService
    {
        public MessageResult Show(string messageBoxText, string caption, MessageButton button, MessageIcon icon, MessageResult defaultResult)
            => throw new NotSupportedException("The DevExpress stand-in shows no message boxes.");
    }

    // The stand-in opens no splash screens, so none is ever active.
    public class SplashScreenManager
    {
        public static IReadOnlyList<SplashScreenManager> ActiveSplashScreens { get; } = Array.Empty<SplashScreenManager>();
        public SplashScreenState State { get; }
        public static void CloseAll(bool force = false) { }
    }

    public static class ApplicationThemeHelper
    {
        public static string ApplicationThemeName { get; set; }
    }

    public class Theme
    {
        public Theme(string name) { Name = name; }
        public string Name { get; }
        public static IList<Theme> Themes { get; } = new List<Theme>();
    }

    public static class DXMessageBox
    {
        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon)
            => MessageBox.Show(messageBoxText, caption, button, icon);
        public static MessageBoxResult Show(Window owner, string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon)
            => MessageBox.Show(owner, messageBoxText, caption, button, icon);
    }

    public static class DXImageHelper
    {
        public static ImageSource GetImageSource(string uri) => null;
    }

    public class DXListBox : ListBox { }

    public class DialogContext { }
}

namespace DevExpress.Xpf.Core.Native
{
    using System.Windows.Media;

    public class DXImageConverter
    {
        public ImageSource BitmapImageFromSvgPath(string path) => null;
    }
}

namespace DevExpress.Xpf.Spreadsheet
{
    public class SpreadsheetDocumentSource { }
}
