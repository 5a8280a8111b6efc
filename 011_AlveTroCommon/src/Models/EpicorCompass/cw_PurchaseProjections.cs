/*
 * Holds a projected purchase per week, store group, item and vendor, with its cost, commitment,
 * booked flag and update date; Week is a NullableDateTime here but a string in
 * cw_VendorAdvisement.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass
{
    public class cw_PurchaseProjections
    {
        public NullableDateTime Week { get; set; }
        public string StoreGroup { get; set; }
        public string ItemNumber { get; set; }
        public string VendorID { get; set; }
        public int? ProjectedPurchase { get; set; }
        public decimal? ForecastCost { get; set; }
        public int? OriginalCommitment { get; set; }
        public bool? Booked { get; set; }
        public NullableDateTime DateUpdated { get; set; }
    }
}
