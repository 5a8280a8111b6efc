using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using AlveTro.Common.Services;
using Microsoft.Extensions.Logging;

namespace AlveTro.ViewModels
{
    //used in the gist bulk edit Sku window, to add or deletes skus from the list
    [POCOViewModel]
    public class BulkSkuInputViewModel : DevExpress.Mvvm.ViewModelBase
    {
        /// <summary>
        /// Raw text typed by the user. This view model does not split or check it.
        /// </summary>
        public virtual string InputText { get; set; } = "";

        protected BulkSkuInputViewModel()
        {
            
        }

        /// <summary>
        /// Must be used in place of new, since the constructor is protected and the POCO proxy
        /// supplies property change notification.
        /// </summary>
        public static BulkSkuInputViewModel Create()
        {
            return ViewModelSource.Create<BulkSkuInputViewModel>();
        }
    }
}
