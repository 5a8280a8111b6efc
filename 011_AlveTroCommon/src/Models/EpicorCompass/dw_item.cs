/*
 * Carries an item number and store together with the item's department, class and fineline
 * placement, its vendors and descriptions, many code slots, and a few dates and numbers. It is a
 * plain property bag with no constructor, defaults or validation, so its strings start as null.
 * The dates use NullableDateTime from the imported namespace.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass
{
    public class dw_item
    {
        public string dwin_item_number { get; set; }

        public string dwin_store { get; set; }

        public string dwin_department { get; set; }

        public string dwin_class { get; set; }

        public string dwin_fineline { get; set; }

        public string dwin_sequence_number { get; set; }

        public string dwin_primary_vendor { get; set; }

        public string dwin_manufacturer { get; set; }

        public string dwin_secondary_vendor { get; set; }

        public string dwin_item_short_desc { get; set; }

        public string dwin_record_type { get; set; }

        public string dwin_item_description { get; set; }

        public string dwin_mfg_part_number { get; set; }

        public NullableDateTime dwin_record_added_date { get; set; }

        /// <summary>
        /// The twenty dwin_code_* slots (letters u, a, b, c and d, each numbered 1 to 4) are all
        /// strings. Nothing tells them apart beyond the letter and digit.
        /// </summary>
        public string dwin_code_u1 { get; set; }

        public string dwin_code_u2 { get; set; }

        public string dwin_code_u3 { get; set; }

        public string dwin_code_u4 { get; set; }

        public string dwin_code_a1 { get; set; }

        public string dwin_code_a2 { get; set; }

        public string dwin_code_a3 { get; set; }

        public string dwin_code_a4 { get; set; }

        public string dwin_code_b1 { get; set; }

        public string dwin_code_b2 { get; set; }

        public string dwin_code_b3 { get; set; }

        public string dwin_code_b4 { get; set; }

        public string dwin_code_c1 { get; set; }

        public string dwin_code_c2 { get; set; }

        public string dwin_code_c3 { get; set; }

        public string dwin_code_c4 { get; set; }

        public string dwin_code_d1 { get; set; }

        public string dwin_code_d2 { get; set; }

        public string dwin_code_d3 { get; set; }

        public string dwin_code_d4 { get; set; }

        public string dwin_seasonal_sales_code { get; set; }

        public string dwin_po_season_code { get; set; }

        public string dwin_commission_code { get; set; }

        /// <summary>
        /// The product code is int?, even though most other codes here are strings, so it cannot be
        /// compared with them without a conversion.
        /// </summary>
        public int? dwin_product_code { get; set; }

        /// <summary>
        /// Location codes come in three separate string fields, and no order or combination between
        /// them is enforced here.
        /// </summary>
        public string dwin_location_codes { get; set; }

        public string dwin_location_codes_2 { get; set; }

        public string dwin_location_codes_3 { get; set; }

        public string dwin_popularity_code { get; set; }

        public string dwin_promotional_sales_code { get; set; }

        public string dwin_keep_stock { get; set; }

        public string dwin_tax_status { get; set; }

        public string dwin_record_special { get; set; }

        public string dwin_tally { get; set; }

        public NullableDateTime dwin_date_of_last_sale { get; set; }

        /// <summary>
        /// Lumber type is int? and desired gross profit is decimal?; both stay null when absent.
        /// </summary>
        public int? dwin_lumber_type { get; set; }

        public decimal? dwin_desired_gross_profit { get; set; }

        public string dwin_kit_record { get; set; }

        public string dwin_line_item_tax_code { get; set; }

        public string dwin_bill_of_materials_flag { get; set; }

        public string dwin_line { get; set; }

        public string dwin_part { get; set; }

        public string dwin_display_item_number { get; set; }

        /// <summary>
        /// dw_item_master carries a field with the same type and the same db_update_datetime
        /// suffix.
        /// </summary>
        public NullableDateTime dwin_db_update_datetime { get; set; }
    }
}
