using System.Windows;
using System.Windows.Input;
using DevExpress.Xpf.Core;
using AlveTro.Startup.ViewModels;

namespace AlveTro.Startup.Views;

/// <summary>
/// The guided SQL Server setup window. It starts the view model's detection when it loads,
/// closes when the view model asks (a page that produced a connection or a live switch), and
/// keeps the transcript scrolled to its end.
/// </summary>
public partial class SqlServerSetupWindow : ThemedWindow
{
    private readonly SqlServerSetupViewModel _viewModel;

    public SqlServerSetupWindow(SqlServerSetupViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;

        viewModel.RequestClose += OnRequestClose;
        viewModel.LogAppended += OnLogAppended;
        Loaded += async (_, _) => await viewModel.InitializeAsync();
        Closed += (_, _) =>
        {
            viewModel.RequestClose -= OnRequestClose;
            viewModel.LogAppended -= OnLogAppended;
        };
    }

    private void OnRequestClose(object? sender, EventArgs e) => Close();

    private void OnLogAppended(object? sender, EventArgs e) => LogBox.ScrollToEnd();

    /// <summary>Escape on a sub page returns to the Setup home view instead of closing the window.</summary>
    private void Root_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && _viewModel.ShowPage && !_viewModel.IsRunning)
        {
            e.Handled = true;
            _viewModel.GoHome();
        }
    }
}
