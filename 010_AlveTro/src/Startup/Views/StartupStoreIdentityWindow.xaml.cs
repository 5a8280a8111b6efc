using System.Windows;
using DevExpress.Xpf.Core;
using AlveTro.Startup.ViewModels;

namespace AlveTro.Startup.Views;

/// <summary>
/// Asks for the store number and vendor before an issue is submitted at startup. Continue (only
/// once the identity is verified) sets the view model's Confirmed; Cancel or closing leaves it false.
/// </summary>
public partial class StartupStoreIdentityWindow : ThemedWindow
{
    private readonly StartupStoreIdentityViewModel _viewModel;

    public StartupStoreIdentityWindow(StartupStoreIdentityViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
    }

    private void ContinueButton_Click(object sender, RoutedEventArgs e)
    {
        _viewModel.Confirmed = true;
        Close();
    }
}
