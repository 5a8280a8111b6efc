/*
 * Gives view models export and print-preview access to a DevExpress grid view. ExportTo writes the
 * bound view to an XLSX file, and ShowPreview opens a preview owned by the window that contains
 * the associated object.
 */
using System.Linq;
using System.Windows;
using DevExpress.Mvvm.UI;
using DevExpress.Xpf.Grid;

namespace AlveTro.Services
{
    public class ExportService : ServiceBase, IExportService
    {
        /// <summary>
        /// The grid view is bound through this property; while it is null, both operations do
        /// nothing.
        /// </summary>
        public static readonly DependencyProperty ViewProperty = DependencyProperty.Register("View", typeof(DataViewBase), typeof(ExportService), new PropertyMetadata(null));
        public DataViewBase View
        {
            get
            {
                return (DataViewBase)base.GetValue(ExportService.ViewProperty);
            }
            set
            {
                base.SetValue(ExportService.ViewProperty, value);
            }
        }
        public void ExportTo(ExportType fileType, string fileName)
        {
            if(View == null)
            {
                return;
            }
            // Only XLSX is handled; any other export type returns without writing a file.
            if(fileType == ExportType.XLSX)
            {
                View.ExportToXlsx(fileName);
            }
        }
        public void ShowPreview()
        {
            if(View == null)
            {
                return;
            }
            // The first Window among the associated object's visual parents owns the preview.
            // Without one, no preview is shown.
            var view = LayoutTreeHelper.GetVisualParents(base.AssociatedObject).FirstOrDefault(x => x is Window) as Window;
            if(view != null)
            {
                View.ShowPrintPreviewDialog(view);
            }
        }
    }
}
