using System.Windows;
using DevExpress.Xpf.Core;
using AlveTro.Extensions;
using AlveTro.Startup.Services;
using AlveTro.ViewModels;

namespace AlveTro.Startup.Views;

/// <summary>
/// The "Support Scripts (password protected)" popup of the database setup screens: the support
/// scripts list in a window owned by the calling screen, opened only after the support password.
/// </summary>
public partial class SupportScriptsPopup : ThemedWindow
{
    public SupportScriptsPopup(Window owner)
    {
        InitializeComponent();
        Owner = owner;
    }

    /// <summary>
    /// Asks for the support password first; a cancel or a wrong password shows nothing and
    /// returns false. Otherwise the scripts are loaded and the popup is shown modally.
    /// </summary>
    public new bool? ShowDialog()
    {
        if (!SupportScriptsLauncher.PromptForPassword(Owner, out bool cancelled))
        {
            if (!cancelled)
                DXMessageBox.Show(Owner, "That support password is not correct.", "Support Scripts",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        var viewModel = DI.Get<InstallationScriptsViewModel>();
        // Not awaited, so the popup opens at once while the scripts download.
        _ = viewModel.PreloadAllScriptsAsync();
        ScriptsView.DataContext = viewModel;
        return base.ShowDialog();
    }
}
