using DevExpress.Xpf.Core;
using AlveTro.Startup.ViewModels;

namespace AlveTro.Startup.Views;

/// <summary>
/// Hosts the rename panel on its own (outside SQL Server Setup); the view model's Close, or a
/// rename that switched the live database, closes the window.
/// </summary>
public partial class RenameDatabaseWindow : ThemedWindow
{
    public RenameDatabaseWindow(RenameDatabaseViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;

        EventHandler onRequestClose = (_, _) => Close();
        viewModel.RequestClose += onRequestClose;
        Closed += (_, _) => viewModel.RequestClose -= onRequestClose;
    }
}
