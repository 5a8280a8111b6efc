/*
 * Supplies the grid of bin label positions that a print dialog offers, one item per row and column
 * pair.
 */
using System.Collections.ObjectModel;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using AlveTro.Common.Services;
using Microsoft.Extensions.Logging;

namespace AlveTro.ViewModels
{
    public class BinLabelSelectionItem
    {
        public int Col { get; set; }
        public int Row { get; set; }
    }

    //This helps display the printing options
    [POCOViewModel]
    public class BinLabelSelectionViewModel : DevExpress.Mvvm.ViewModelBase
    {
        /// <summary>
        /// Protected so that instances come from Create, whose generated subclass adds change
        /// notification for the virtual properties.
        /// </summary>
        protected BinLabelSelectionViewModel()
        {
            List<BinLabelSelectionItem> binlabelListItems = new List<BinLabelSelectionItem>();
            // Fills row by row, 8 shelf levels by 5 columns, giving 40 items in the order (1,1),
            // (1,2) … (1,5), (2,1) … (8,5).
            for (int shelfLevel = 1; shelfLevel <= 8; shelfLevel++)
            {
                for (int colName = 1; colName <= 5; colName++)
                {
                    binlabelListItems.Add(new BinLabelSelectionItem() { Row = shelfLevel, Col = colName });

                }
            }
            this.BinLabelSelectionItem = new ObservableCollection<BinLabelSelectionItem>(binlabelListItems);
        }

        //keep track of this if you need to refresh (not being used now)
        public virtual BinLabelSelectionItem BinLabelSelectionItemSelected { get; set; }

        public virtual System.Collections.ObjectModel.ObservableCollection<BinLabelSelectionItem> BinLabelSelectionItem { get;
            set; }

        public static BinLabelSelectionViewModel Create()
        {
            return ViewModelSource.Create<BinLabelSelectionViewModel>();
        }
    }
}
