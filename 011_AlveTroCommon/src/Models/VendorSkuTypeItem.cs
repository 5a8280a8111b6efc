/*
 * Pairs a DisplayText string with an integer Value.
 */
namespace AlveTro.Common.Models
{
    public class VendorSkuTypeItem
    {
        #region Properties
        public string DisplayText { get; set; }
        public int Value { get; set; }
        #endregion
    }
}
