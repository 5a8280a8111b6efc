using DevExpress.Xpf.Core;
using AlveTro.Startup.ViewModels;

namespace AlveTro.Startup.Views;

/// <summary>
/// The database connection / setup dialog. The caller sets the view model's HostWindow to this
/// window; Connect and Cancel pass the window to the view model, which sets DialogResult and closes
/// it. Loading starts from ContentRendered (see the markup).
/// </summary>
public partial class DatabaseSetupWindow : ThemedWindow
{
    public DatabaseSetupWindow(DatabaseSetupViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
