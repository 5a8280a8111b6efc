/*
 * Code-behind that clears the busy state of a view model taken from the application's service
 * provider once, after the control first loads. The Loaded handler detaches itself, so later
 * reloads do not repeat the reset.
 */
using DevExpress.Xpf.Core;
using AlveTro.ViewModels;
using DevExpress.Data;
using DevExpress.Xpf.Grid;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace AlveTro.Views;

public partial class ManagePricingStrategyView : UserControl
{
    public ManagePricingStrategyView()
    {
        this.InitializeComponent();
        this.Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Defer clearing IsBusy until after layout/binding processing completes.
        this.Loaded -= OnLoaded;
        // Queuing at Loaded priority lets layout and binding work already queued finish before the
        // busy state is cleared.
        this.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
        {
            // The provider is read from application-wide properties under "ServiceProvider"; if it
            // is absent or of another type, sp is null and nothing changes.
            var sp = System.Windows.Application.Current.Properties["ServiceProvider"] as System.IServiceProvider;
            var vm = sp?.GetService<MainMMViewModel>();
            if (vm != null)
            {
                vm.IsBusy = false;
                vm.BusyChanged(false);
            }
        }));
    }
}
