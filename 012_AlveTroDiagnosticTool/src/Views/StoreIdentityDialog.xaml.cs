using System.Windows;
using DevExpress.Xpf.Core;
using AlveTro.DiagnosticTool.ViewModels;

namespace AlveTro.DiagnosticTool.Views
{
    /// <summary>
    /// Asks for the vendor and store number when no identity could be loaded from the local
    /// configuration. DialogResult is true only through Continue, which the view model enables once
    /// the license is verified; Skip leaves the tool running without an identity.
    /// </summary>
    public partial class StoreIdentityDialog : ThemedWindow
    {
        private readonly StoreIdentityViewModel _viewModel;

        public StoreIdentityDialog(StoreIdentityViewModel viewModel)
        {
            _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
            DataContext = viewModel;
            InitializeComponent();

            Loaded += OnLoaded;
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // LoadVendors handles its own failures, leaving the list as it was.
            await _viewModel.LoadVendors();
        }

        private void Continue_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
