/*
 * Dialog window bound to a RestorePosConnectionViewModel; it closes with true only when that view
 * model allows a restore, and with false on cancel.
 */
using System.Windows;
using System.Windows.Input;
using DevExpress.Xpf.Core;
using AlveTro.ViewModels;

namespace AlveTro.Views
{
    public partial class RestorePosConnectionWindow : ThemedWindow
    {
        private readonly RestorePosConnectionViewModel viewModel;

        /// <summary>
        /// The caller supplies the view model, which is kept for the CanRestore checks and set as
        /// the data context.
        /// </summary>
        public RestorePosConnectionWindow(RestorePosConnectionViewModel viewModel)
        {
            InitializeComponent();
            this.viewModel = viewModel;
            DataContext = viewModel;
        }

        /// <summary>
        /// When CanRestore is false the click is ignored and the window stays open.
        /// </summary>
        private void Restore_Click(object sender, RoutedEventArgs e)
        {
            if (viewModel.CanRestore)
                DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        /// <summary>
        /// Double-clicking the grid acts like the Restore button.
        /// </summary>
        private void TableView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (viewModel.CanRestore)
                DialogResult = true;
        }
    }
}
