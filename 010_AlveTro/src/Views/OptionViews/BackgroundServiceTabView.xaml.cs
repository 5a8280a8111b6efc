/*
 * Code-behind that forwards a password box and enable/disable buttons to the
 * BackgroundServiceTabViewModel held in DataContext. The password is pushed on each change because
 * PasswordBox.Password is not a dependency property and cannot be bound. Enabling needs
 * SupportPasswordPrompt.Confirm() first, but disabling does not. Errors from the async handlers
 * are logged with Serilog instead of escaping them.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using AlveTro.ViewModels.OptionViewModels;

namespace AlveTro.Views.OptionViews;

public partial class BackgroundServiceTabView : UserControl
{
    public BackgroundServiceTabView()
    {
        InitializeComponent();
    }

    private void AccountPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is BackgroundServiceTabViewModel vm && sender is PasswordBox pb)
        {
            vm.AccountPassword = pb.Password;
        }
    }

    private async void EnableFeature_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (DataContext is not BackgroundServiceTabViewModel vm) return;
            // If the prompt is declined, the feature setting stays as it was.
            if (SupportPasswordPrompt.Confirm())
                await vm.SetFeatureEnabledAsync(true);
        }
        catch (Exception ex) { Serilog.Log.Error(ex, "Error in EnableFeature_Click"); }
    }

    private async void DisableFeature_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (DataContext is BackgroundServiceTabViewModel vm)
                await vm.SetFeatureEnabledAsync(false);
        }
        catch (Exception ex) { Serilog.Log.Error(ex, "Error in DisableFeature_Click"); }
    }
}
