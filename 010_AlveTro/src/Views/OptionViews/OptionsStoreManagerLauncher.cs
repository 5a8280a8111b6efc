using System.Windows;
using System.Windows.Controls;
using AlveTro.Views;
using DevExpress.Mvvm;

namespace AlveTro.Views.OptionViews;

/// <summary>
/// Shared logic: close the Options window, then start the store-number match-up.
/// Used by the POS-specific option views' "Open Store Manager" button.
/// </summary>
internal static class OptionsStoreManagerLauncher
{
    /// <summary>
    /// Finds the parent options Window, closes it, then starts the store-number
    /// match-up on the main view model once the Options window has closed.
    /// </summary>
    public static void CloseOptionsAndOpen(DependencyObject tabView)
    {
        var optionsWindow = Window.GetWindow(tabView);
        // Not hosted in a window: nothing to close, so nothing happens.
        if (optionsWindow == null) return;

        var mainVm = System.Windows.Application.Current?.MainWindow?.DataContext
                     as AlveTro.ViewModels.MainMMViewModel;
        // Without the main view model the window stays open, so matching is never started from a
        // closed dialog.
        if (mainVm == null) return;

        // Defer the match-up until after Options has closed
        optionsWindow.Closed += (_, _) =>
        {
            mainVm.POSStoreNumberMatchUp();
        };

        // If closing is cancelled, Closed never fires and matching does not start.
        optionsWindow.Close();
    }
}
