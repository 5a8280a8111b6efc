/*
 * Holds one purchase line of item, store, vendor, quantity, vendor part number, cost and a cost
 * source string, with no logic or checks.
 */
namespace AlveTro.Common.Models.EpicorCompass
{
    public class cw_PurchaseOrderWIP
    {
        public string ItemNumber { get; set; }
        public string Store { get; set; }
        public string VendorID { get; set; }
        public int? PurchaseQty { get; set; }
        public string VendorPartNumber { get; set; }
        public decimal? Cost { get; set; }
        public string CostSource { get; set; }
    }
}
