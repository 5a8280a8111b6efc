/*
 * Carries one row of inventory and sales measures, tagged by type, store, dept, class, usercode
 * and a date, as a plain property bag with public setters and no logic. Every measure is nullable,
 * so an absent value stays null instead of becoming zero. The date uses NullableDateTime from the
 * imported namespace rather than DateTime?.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass
{
    public class dw_ba_in_snapshot
    {
        public string dwbmi_type { get; set; }

        public string dwbmi_store { get; set; }

        public string dwbmi_dept { get; set; }

        public string dwbmi_class { get; set; }

        public string dwbmi_usercode { get; set; }

        public NullableDateTime dwbmi_date { get; set; }

        /// <summary>
        /// Flags are plain strings, and nothing here limits them to particular values.
        /// </summary>
        public string dwbmi_source_user_entry_flag { get; set; }

        public string dwbmi_price_cost_type { get; set; }

        public decimal? dwbmi_gmroi { get; set; }

        public decimal? dwbmi_sales_to_inventory { get; set; }

        public decimal? dwbmi_turns { get; set; }

        /// <summary>
        /// Counts such as the SKU count and square feet are int?, while money and ratio fields are
        /// decimal?. Mixing them in arithmetic needs a conversion and a null check.
        /// </summary>
        public int? dwbmi_sku_count { get; set; }

        public decimal? dwbmi_inventory_at_retail { get; set; }

        public decimal? dwbmi_inventory_at_cost { get; set; }

        public decimal? dwbmi_inventory_at_average_cos { get; set; }

        public decimal? dwbmi_inventory_annualized_sal { get; set; }

        public decimal? dwbmi_inventory_annualized_cos { get; set; }

        public int? dwbmi_square_feet { get; set; }

        public decimal? dwbmi_std_gross_profit { get; set; }

        public decimal? dwbmi_sales_budget { get; set; }

        public decimal? dwbmi_sales_at_retail { get; set; }

        public decimal? dwbmi_sales_at_cost { get; set; }

        public decimal? dwbmi_purchases_at_retail { get; set; }

        public decimal? dwbmi_purchases_at_cost { get; set; }

        public decimal? dwbmi_ytd_sales_budget { get; set; }

        public decimal? dwbmi_ytd_sales_at_retail { get; set; }

        public decimal? dwbmi_ytd_sales_at_cost { get; set; }

        public decimal? dwbmi_ytd_purchases_at_retail { get; set; }

        public decimal? dwbmi_ytd_purchases_at_cost { get; set; }

        public string dwbmi_data_exceptions_flag { get; set; }
    }
}
