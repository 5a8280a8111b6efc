/*
 * Holds one dated receivables snapshot for a store as auto-properties with no logic. Most amounts
 * come in pairs, a decimal? total and an int? account count. The pairs cover outstanding, future
 * and current, and the 01_to_30, 31_to_60, 61_to_90 and over_90 bands. A rev_ set then repeats the
 * pairs for every band except outstanding, and each set has its own finance charges. Nothing here
 * derives one field from another.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass
{
    public class dw_ba_ar_snapshot
    {
        public NullableDateTime dwbmr_date { get; set; }
        public string dwbmr_store_number { get; set; }
        public string dwbmr_source_user_entry_flag { get; set; }
        public int? dwbmr_no_accounts { get; set; }
        public decimal? dwbmr_outstanding_amount { get; set; }
        public int? dwbmr_no_outstanding_accounts { get; set; }
        public decimal? dwbmr_future_amount { get; set; }
        public int? dwbmr_no_future_accounts { get; set; }
        public decimal? dwbmr_current_amount { get; set; }
        public int? dwbmr_no_current_accounts { get; set; }
        public decimal? dwbmr_01_to_30_amount { get; set; }
        public int? dwbmr_no_01_to_30_accounts { get; set; }
        public decimal? dwbmr_31_to_60_amount { get; set; }
        public int? dwbmr_no_31_to_60_accounts { get; set; }
        public decimal? dwbmr_61_to_90_amount { get; set; }
        public int? dwbmr_no_61_to_90_accounts { get; set; }
        public decimal? dwbmr_over_90_amount { get; set; }
        public int? dwbmr_no_over_90_accounts { get; set; }
        public decimal? dwbmr_finance_charges { get; set; }
        /// <summary>
        /// The rev_ group starts here and has no outstanding pair, so its six pairs are future,
        /// current and the four numbered bands.
        /// </summary>
        public decimal? dwbmr_rev_future_amount { get; set; }
        public int? dwbmr_rev_no_future_accounts { get; set; }
        public decimal? dwbmr_rev_current_amount { get; set; }
        public int? dwbmr_rev_no_current_accounts { get; set; }
        public decimal? dwbmr_rev_01_to_30_amount { get; set; }
        public int? dwbmr_rev_no_01_to_30_accounts { get; set; }
        public decimal? dwbmr_rev_31_to_60_amount { get; set; }
        public int? dwbmr_rev_no_31_to_60_accounts { get; set; }
        public decimal? dwbmr_rev_61_to_90_amount { get; set; }
        public int? dwbmr_rev_no_61_to_90_accounts { get; set; }
        public decimal? dwbmr_rev_over_90_amount { get; set; }
        public int? dwbmr_rev_no_over_90_accounts { get; set; }
        public decimal? dwbmr_rev_finance_charges { get; set; }
        /// <summary>
        /// Single fields with no counts follow from here; outstanding_ar_days is an int?, and the
        /// rest are decimal? apart from the closing flag string.
        /// </summary>
        public int? dwbmr_outstanding_ar_days { get; set; }
        public decimal? dwbmr_outstanding_revolving { get; set; }
        public decimal? dwbmr_outstanding_stmt_terms_d { get; set; }
        public decimal? dwbmr_minimum_revolving_due { get; set; }
        public decimal? dwbmr_minimum_revolving_past_d { get; set; }
        public decimal? dwbmr_unapplied_cash { get; set; }
        public string dwbmr_data_exceptions_flag { get; set; }
    }
}
