/*
 * Maps one mainTable record to a single price-change import row whose column names come from
 * ColumnName attributes. It copies SKU, store number and FuturePrice, and sets the update method
 * to set price.
 */
using AlveTro.Common.Models.EntitiesOld;
using AlveTro.Models.Propello;
using System.ComponentModel.DataAnnotations;

namespace AlveTro.Common.Models.Propello
{
    public class PriceChangeImport
    {
        public const string SetPriceMethodText = "Set Price";

        public PriceChangeImport(mainTable mainTable, DateOnly? effectiveDate = null)
        {
            // A null date stays null; any other date becomes four-digit year, month and day joined
            // by hyphens.
            EffectiveDate = effectiveDate == null ? null: effectiveDate?.ToString("yyyy-MM-dd");
            Item = mainTable.SKU;
            StoreNumber = mainTable.StoreNumber;
            SellPriceUpdateMethodRetail = ((int)PriceUpdateMethodType.SetPrice).ToString();
            // FuturePrice is copied as-is; the Range attribute only reports values outside 0 to
            // 9999.99 when something runs validation on the object.
            NewSellPriceUpdateValueRetail = mainTable.FuturePrice;
        }
        [ColumnName("Effective Date")]
        public string? EffectiveDate { get; set; }

        [ColumnName("Item")]
        [MaxLength(40)]
        public string Item { get; set; }

        [ColumnName("Store Number")]
        [Required]
        public string StoreNumber { get; set; }

        /// <summary>
        /// The constructor assigns "0", the code for Set Price.
        /// </summary>
        [ColumnName("Sell Price Update Method (Retail)")]
        [ValidChoices("0", "1", "2", "3", "4", "5")]
        public string SellPriceUpdateMethodRetail{ get; set; }

        [ColumnName("New Sell Price Update value (Retail)")]
        [Range(0, 9999.99)]
        public decimal? NewSellPriceUpdateValueRetail { get; set; }
    }

}
