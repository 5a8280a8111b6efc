using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass
{
    /// <summary>
    /// Store level cost for one vendor item, keyed by sku, vendor and store. It is joined to IV on
    /// sku and vendor. Costs are nullable, so a margin computed from them must handle an absent
    /// cost rather than treat it as zero.
    /// </summary>
    public class IVST
    {
        /// <summary>
        /// Part of composite key (ivst_sku, ivst_vendor, ivst_store)
        /// </summary>
        public string ivst_sku { get; set; }

        /// <summary>
        /// Part of composite key (ivst_sku, ivst_vendor, ivst_store)
        /// </summary>
        public string ivst_vendor { get; set; }

        /// <summary>
        /// Part of composite key (ivst_sku, ivst_vendor, ivst_store)
        /// </summary>
        public string ivst_store { get; set; }

        /// <summary>
        /// Store's replacement cost
        /// </summary>
        public decimal? ivst_replacement_cost { get; set; }

        /// <summary>
        /// Core replacement cost
        /// </summary>
        public decimal? ivst_core_replacement_cost { get; set; }

        /// <summary>
        /// Expected freight amount
        /// </summary>
        public decimal? ivst_expected_freight_amt { get; set; }

        /// <summary>
        /// Row update datetime
        /// </summary>
        public NullableDateTime ivst_db_update_datetime { get; set; }
    }
}
