using System.Windows;
using System.Windows.Controls;
using AlveTro.ViewModels;

namespace AlveTro.Views;

/// <summary>
/// The support scripts list (InstallationScriptsViewModel as DataContext). A TreeView's selection
/// cannot be bound, so a selected script is handed to the view model's SelectScript.
/// </summary>
public partial class InstallationScriptsView : UserControl
{
    public InstallationScriptsView()
    {
        InitializeComponent();
    }

    private void ScriptTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (DataContext is InstallationScriptsViewModel viewModel)
            viewModel.SelectScript(e.NewValue);
    }
}
