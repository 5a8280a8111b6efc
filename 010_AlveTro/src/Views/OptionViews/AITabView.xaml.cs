/*
 * Code-behind for an options tab that switches a feature on or off through the AITabViewModel
 * found in its DataContext. Only enabling requires a confirmed password prompt; disabling goes
 * straight to the view model. Both handlers are async void, so each catches and logs every
 * exception rather than letting it escape the UI event.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using DevExpress.Xpf.Core;
using AlveTro.ViewModels.OptionViewModels;
using Serilog;

namespace AlveTro.Views.OptionViews;

public partial class AITabView : UserControl
{
    public AITabView()
    {
        InitializeComponent();
    }

    private async void EnableFeature_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var vm = DataContext as AITabViewModel;
            // If the DataContext is missing or of another type, the click does nothing.
            if (vm is null) return;
            // Enabling goes through the support-password prompt before the request fires.
            if (!SupportPasswordPrompt.Confirm()) return;
            await vm.SetFeatureEnabledAsync(enabled: true);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error in AI EnableFeature_Click");
        }
    }

    private async void DisableFeature_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var vm = DataContext as AITabViewModel;
            if (vm is null) return;
            await vm.SetFeatureEnabledAsync(enabled: false);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error in AI DisableFeature_Click");
        }
    }
}
