using DevExpress.Xpf.Core;
using AlveTro.Startup.ViewModels;

namespace AlveTro.Startup.Views;

/// <summary>
/// The create-new-database screen. Its buttons and menu pass this window to the view model's
/// commands, which set the view model's DialogResult / NavigationRequest and close it.
/// </summary>
public partial class CreateNewDatabaseWindow : ThemedWindow
{
    public CreateNewDatabaseWindow(CreateNewDatabaseViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
