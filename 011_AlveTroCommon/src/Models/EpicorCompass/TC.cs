/*
 * A flat record for a tc_tax_code and its location. It carries rule flags, a percent with minimum
 * and maximum limits, and two parallel sets of seven ptd and ytd decimal totals. It also has a
 * composite flag with up to six component codes, a GL account, and several category flags. All
 * members are public auto-properties with no logic or cross-checks.
 */
using AlveTro.Models.EpicorCompass;
namespace AlveTro.Common.Models.EpicorCompass
{
    public class TC
    {
        public string? tc_tax_code { get; set; }

        public string? tc_tax_location { get; set; }

        public string? tc_tax_on_cash_discount { get; set; }

        public string? tc_rounding_flag { get; set; }

        public string? tc_use_tax_table_flag { get; set; }

        /// <summary>
        /// Nothing here fixes the scale of this percent. As a decimal?, it must be checked for null
        /// before any tax is worked out from it.
        /// </summary>
        public decimal? tc_percent { get; set; }

        public decimal? tc_minimum_taxable_sale { get; set; }

        /// <summary>
        /// tc_max_sale, tc_max_tax and, further down, tc_maximum_taxable_amt are independent
        /// nullable limits. This class does not order or reconcile them, so any rule that combines
        /// them belongs to the caller.
        /// </summary>
        public decimal? tc_max_sale { get; set; }

        public decimal? tc_max_tax { get; set; }

        /// <summary>
        /// These seven ptd totals are mirrored by seven ytd totals with the same suffixes. Nothing
        /// here keeps the two sets in step, so writing one set leaves the other untouched.
        /// </summary>
        public decimal? tc_ptd_gross_tax_liab { get; set; }

        public decimal? tc_ptd_taxable_sales { get; set; }

        public decimal? tc_ptd_non_tax_sales { get; set; }

        public decimal? tc_ptd_tax_returned { get; set; }

        public decimal? tc_ptd_taxable_returns { get; set; }

        public decimal? tc_ptd_non_tax_returns { get; set; }

        public decimal? tc_ptd_tax_discounted { get; set; }

        public decimal? tc_ytd_gross_tax_liab { get; set; }

        public decimal? tc_ytd_taxable_sales { get; set; }

        public decimal? tc_ytd_non_tax_sales { get; set; }

        public decimal? tc_ytd_tax_returned { get; set; }

        public decimal? tc_ytd_taxable_returns { get; set; }

        public decimal? tc_ytd_non_tax_returns { get; set; }

        public decimal? tc_ytd_tax_discounted { get; set; }

        public decimal? tc_maximum_taxable_amt { get; set; }

        /// <summary>
        /// tc_composite is a string flag, and the six component codes are separate string slots. A
        /// composite with more than six components cannot be held, and an unused slot may be null
        /// or blank.
        /// </summary>
        public string? tc_composite { get; set; }

        public string? tc_component_code_1 { get; set; }

        public string? tc_component_code_2 { get; set; }

        public string? tc_component_code_3 { get; set; }

        public string? tc_component_code_4 { get; set; }

        public string? tc_component_code_5 { get; set; }

        public string? tc_component_code_6 { get; set; }

        /// <summary>
        /// The remaining flags are strings too, and this class does not define or check their
        /// values.
        /// </summary>
        public string? tc_inclusive { get; set; }

        public string? tc_gl_account { get; set; }

        public string? tc_tax_type { get; set; }

        public string? tc_freight_flag { get; set; }

        public string? tc_labor_flag { get; set; }

        public string? tc_miscell_flag { get; set; }

        public string? tc_envir_flag { get; set; }

        public string? tc_new_core_flag { get; set; }

        public string? tc_core_return_flag { get; set; }

        public string? tc_override_plan { get; set; }

        public string? tc_line_item_component_flag { get; set; }

        public NullableDateTime? tc_db_update_datetime { get; set; }
    }
}
