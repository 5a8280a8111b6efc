/*
 * Holds one dated set of sales figures for a type, store, department and class as auto-properties
 * with no logic. Eleven measures, from net sales to the markup/markdown amount, appear three
 * times: unprefixed, with an mtd_ prefix and with a ytd_ prefix, so the three sets line up name by
 * name. Every measure is decimal?, so an unset figure reads null rather than 0. Nothing here
 * derives the mtd_ or ytd_ values from the unprefixed ones.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass
{
    public class dw_ba_daily_sales
    {
        public string dwbmd_type { get; set; }
        public string dwbmd_store_number { get; set; }
        public string dwbmd_department { get; set; }
        public string dwbmd_class { get; set; }
        public NullableDateTime dwbmd_date { get; set; }
        /// <summary>
        /// Square feet and the two desired GP percentages sit beside the measures with no checks,
        /// so any per-area division by a square feet value of zero would throw.
        /// </summary>
        public int? dwbmd_square_feet { get; set; }
        public decimal? dwbmd_dept_desired_gp_pct { get; set; }
        public decimal? dwbmd_class_desired_gp_pct { get; set; }
        public string dwbmd_source_user_entry_flag { get; set; }
        public decimal? dwbmd_net_sales { get; set; }
        public decimal? dwbmd_cost { get; set; }
        public decimal? dwbmd_promo_subsys_sales { get; set; }
        public decimal? dwbmd_returns { get; set; }
        public decimal? dwbmd_defective_returns { get; set; }
        public decimal? dwbmd_exchange_returns { get; set; }
        public decimal? dwbmd_discount_amount { get; set; }
        public decimal? dwbmd_transfer_merch_sales { get; set; }
        public decimal? dwbmd_transfer_merch_cost { get; set; }
        public decimal? dwbmd_units_sold { get; set; }
        public decimal? dwbmd_markup_markdown_amount { get; set; }
        public decimal? dwbmd_mtd_net_sales { get; set; }
        public decimal? dwbmd_mtd_cost { get; set; }
        public decimal? dwbmd_mtd_promo_subsys_sales { get; set; }
        public decimal? dwbmd_mtd_returns { get; set; }
        public decimal? dwbmd_mtd_defective_returns { get; set; }
        public decimal? dwbmd_mtd_exchange_returns { get; set; }
        public decimal? dwbmd_mtd_discount_amount { get; set; }
        public decimal? dwbmd_mtd_transfer_merch_sales { get; set; }
        public decimal? dwbmd_mtd_transfer_merch_cost { get; set; }
        public decimal? dwbmd_mtd_units_sold { get; set; }
        /// <summary>
        /// The last mtd_ and ytd_ measures end in _amou rather than _amount, so code that builds
        /// these names from the unprefixed one must use the spelling as it stands.
        /// </summary>
        public decimal? dwbmd_mtd_markup_markdown_amou { get; set; }
        public decimal? dwbmd_ytd_net_sales { get; set; }
        public decimal? dwbmd_ytd_cost { get; set; }
        public decimal? dwbmd_ytd_promo_subsys_sales { get; set; }
        public decimal? dwbmd_ytd_returns { get; set; }
        public decimal? dwbmd_ytd_defective_returns { get; set; }
        public decimal? dwbmd_ytd_exchange_returns { get; set; }
        public decimal? dwbmd_ytd_discount_amount { get; set; }
        public decimal? dwbmd_ytd_transfer_merch_sales { get; set; }
        public decimal? dwbmd_ytd_transfer_merch_cost { get; set; }
        public decimal? dwbmd_ytd_units_sold { get; set; }
        public decimal? dwbmd_ytd_markup_markdown_amou { get; set; }
        public string dwbmd_data_exceptions_flag { get; set; }
    }
}
