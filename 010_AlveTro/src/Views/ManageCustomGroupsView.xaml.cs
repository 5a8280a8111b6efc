/*
 * Code-behind that loads its XAML and, each time the control raises Loaded, lets its view model
 * run its own load step.
 */
using DevExpress.Xpf.Core;
using AlveTro.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using System.Windows;
using System.Windows.Controls;

namespace AlveTro.Views;

public partial class ManageCustomGroupsView : UserControl
{
    public ManageCustomGroupsView()
    {
        this.InitializeComponent();
        Loaded += OnViewLoaded;
    }

    private void OnViewLoaded(object sender, RoutedEventArgs e)
    {
        // If DataContext is null or of another type, the load passes without effect.
        if (DataContext is ManageCustomGroupsViewModel vm)
            vm.OnViewLoaded();
    }
}
