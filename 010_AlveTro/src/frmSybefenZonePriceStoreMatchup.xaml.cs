/*
 * Shows a themed grid window over a list of Sybefen_StoreDeptZone records. The view model comes
 * from the DI container, is initialized with the records passed to the constructor, and then
 * becomes the DataContext for the bindings. An edit to the Override column, outside the department
 * split view, sends the new value and the selected store group's name to the view model's
 * propagation method. Both buttons only close the window.
 */
using DevExpress.Xpf.Core;
using DevExpress.Xpf.Grid;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Extensions;
using AlveTro.ViewModels;
using System.Windows;
using System.Windows.Controls;
namespace AlveTro
{
    /// <summary>
    /// Interaction logic for frmSybefenZonePriceStoreMatchup.xaml
    /// </summary>
    public partial class frmSybefenZonePriceStoreMatchup : ThemedWindow
    {
        private readonly SybefenZonePriceStoreMatchUpViewModel viewModel;

        public frmSybefenZonePriceStoreMatchup(List<Sybefen_StoreDeptZone> sybefenStoreDeptZones)
        {
            InitializeComponent();

            viewModel = DI.Get<SybefenZonePriceStoreMatchUpViewModel>();
            // Initialize runs before the view model becomes the DataContext, so the first binding
            // pass reads initialized state.
            viewModel.Initialize(sybefenStoreDeptZones);

            DataContext = viewModel;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        { 
            Close();
        }
        private void btnSaveConfigure_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
        private void View_CellValueChanged(object sender, CellValueChangedEventArgs e)
        {
            if (viewModel.ShowDepartmentSplit) return;   // Split view → manual only

            // Edits to any column other than Override stop here.
            if (e.Column.FieldName != "Override")
                return;

            // Without a selected store group there is no group name to pass on.
            if (viewModel.StoreGroupSelected == null)
                return;

            // A cleared cell, whose value is null, is passed on as an empty string rather than as
            // null.
            var newValue = e.Value?.ToString() ?? string.Empty;
            viewModel.PropagateOverrideForStore(
                viewModel.StoreGroupSelected.StoreGroupName,
                newValue);
        }
    }
}
