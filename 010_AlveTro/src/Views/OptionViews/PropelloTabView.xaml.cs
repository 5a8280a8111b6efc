/*
 * Code-behind whose buttons turn the API on or off through the PropelloTabViewModel in
 * DataContext. Turning it on only goes ahead when SupportPasswordPrompt.Confirm() returns true,
 * but turning it off asks nothing. Any exception from either async void handler is caught and
 * logged with Serilog.
 */
using System;
using System.Windows.Controls;
using AlveTro.ViewModels.OptionViewModels;

namespace AlveTro.Views.OptionViews;

public partial class PropelloTabView : UserControl
{
    public PropelloTabView()
    {
        InitializeComponent();
    }

    private async void EnableApi_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        try
        {
            if (DataContext is PropelloTabViewModel vm)
                if (SupportPasswordPrompt.Confirm())
                    await vm.SetApiEnabledAsync(true);
        }
        catch (Exception ex) { Serilog.Log.Error(ex, "Error in Propello EnableApi_Click"); }
    }

    private async void DisableApi_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        try
        {
            if (DataContext is PropelloTabViewModel vm)
                await vm.SetApiEnabledAsync(false);
        }
        catch (Exception ex) { Serilog.Log.Error(ex, "Error in Propello DisableApi_Click"); }
    }
}
