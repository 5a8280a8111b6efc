/*
 * Holds one SKU with seven decimal price fields: Retail, Level1 and Level2, a Zone variant of
 * each, and MSURetail, all defaulting to zero.
 */
namespace AlveTro.Common.Models
{
    public class VendorRetail
    {
        #region Properties
        public string Sku { get; set; }
        public decimal Retail { get; set; }
        public decimal Level1 { get; set; }
        public decimal Level2 { get; set; }
        public decimal RetailZone { get; set; }
        public decimal Level1Zone { get; set; }
        public decimal Level2Zone { get; set; }
        public decimal MSURetail { get; set; }
        #endregion Properites
    }
}
