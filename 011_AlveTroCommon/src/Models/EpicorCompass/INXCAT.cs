/*
 * Holds one flat row of catalog item data as a mutable bag of public auto-properties, with no
 * constructor, logic or validation, so the code that fills or reads it sets and checks every value
 * itself. After the three leading strings, the properties fall into prefixed groups in declaration
 * order: icat_i_, icat_ii_, icat_e_, icat_t_, icat_a_, icat_r_ and icat_d_. Each group from
 * icat_e_ onward is preceded by its own string *_usable_flag property. Every int and decimal here
 * is nullable, so an unset value reads as null rather than 0. The dates use NullableDateTime from
 * the imported AlveTro.Models.EpicorCompass namespace.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass
{
    /// <summary>
    /// Nothing in the class keeps related members consistent with each other, such as a cost and
    /// its date or a unit and its quantity, so each pairing is only as complete as the code that
    /// filled it.
    /// </summary>
    public class INXCAT
    {
        /// <summary>
        /// icat_catalog, icat_sku and icat_catalog_sku sit outside the prefixed groups. icat_sku is
        /// a different property from icat_i_sku, icat_r_sku and icat_d_sku, and nothing here keeps
        /// those strings equal.
        /// </summary>
        public string icat_catalog { get; set; }
        public string icat_sku { get; set; }
        public string icat_catalog_sku { get; set; }
        public string icat_no_del_flag { get; set; }
        /// <summary>
        /// The icat_i_ and icat_ii_ groups repeat many names, among them shadow, dept, class,
        /// fineline, upc, cat, pricing_code, mfr and item_status_ind, as separate properties, so
        /// setting one never changes its twin in the other group.
        /// </summary>
        public int? icat_i_shadow { get; set; }
        /// <summary>
        /// Dates throughout use NullableDateTime rather than DateTime?, so code reading them has to
        /// go by that type's own members instead of the built-in nullable rules.
        /// </summary>
        public NullableDateTime icat_i_date_added { get; set; }
        public NullableDateTime icat_i_date_updated { get; set; }
        public string icat_i_who_updated { get; set; }
        public string icat_i_description { get; set; }
        public string icat_i_long_description { get; set; }
        public string icat_i_short_description { get; set; }
        public string icat_i_dept { get; set; }
        public string icat_i_class { get; set; }
        public string icat_i_fineline { get; set; }
        public string icat_i_dept_alt { get; set; }
        public string icat_i_class_alt { get; set; }
        public string icat_i_fineline_alt { get; set; }
        /// <summary>
        /// icat_i_upc and the later icat_i_new_upc are independent strings, and no member here
        /// moves a value from one to the other.
        /// </summary>
        public string icat_i_upc { get; set; }
        public string icat_i_cat { get; set; }
        public string icat_i_cat_page { get; set; }
        public string icat_i_cat_page_alt { get; set; }
        public string icat_i_vendor { get; set; }
        public string icat_i_sku { get; set; }
        public string icat_i_vendor_um { get; set; }
        /// <summary>
        /// Each unit-of-measure string has its own int? quantity: vendor, mfr, the base unit and
        /// the alt1 and alt2 units. A quantity such as 12 only has meaning next to its unit string,
        /// yet either one can be null on its own.
        /// </summary>
        public int? icat_i_vendor_um_qty { get; set; }
        public int? icat_i_vendor_min_qty { get; set; }
        /// <summary>
        /// Costs are decimal? and each is followed by a separate date, so a row can hold a cost
        /// with a null date or the reverse. A null cost also stays distinct from an explicit 0.00.
        /// </summary>
        public decimal? icat_i_vendor_cost { get; set; }
        public NullableDateTime icat_i_vendor_cost_date { get; set; }
        public string icat_i_vendor_breakpack_ind { get; set; }
        public string icat_i_mfr { get; set; }
        public string icat_i_mfr_part { get; set; }
        public string icat_i_mfr_um { get; set; }
        public int? icat_i_mfr_um_qty { get; set; }
        public int? icat_i_mfr_min_qty { get; set; }
        public decimal? icat_i_mfr_cost { get; set; }
        public NullableDateTime icat_i_mfr_cost_date { get; set; }
        public string icat_i_mfr_breakpack_ind { get; set; }
        /// <summary>
        /// The *_ind and *_flag members are plain strings, not bool or enum, so any code value is
        /// accepted and tests on them are string comparisons.
        /// </summary>
        public string icat_i_item_status_ind { get; set; }
        public string icat_i_return_type_ind { get; set; }
        public NullableDateTime icat_i_date_disc { get; set; }
        public string icat_i_um { get; set; }
        public int? icat_i_um_qty { get; set; }
        public decimal? icat_i_retail_amt { get; set; }
        public NullableDateTime icat_i_retail_date { get; set; }
        /// <summary>
        /// The alt1 and alt2 blocks repeat the base unit's four-member shape (um, um qty, retail
        /// amount, retail date). Adding another alternate unit means adding all four properties.
        /// </summary>
        public string icat_i_um_alt1 { get; set; }
        public int? icat_i_um_alt1_qty { get; set; }
        public decimal? icat_i_retail_alt1_amt { get; set; }
        public NullableDateTime icat_i_retail_alt1_date { get; set; }
        public string icat_i_um_alt2 { get; set; }
        public int? icat_i_um_alt2_qty { get; set; }
        public decimal? icat_i_retail_alt2_amt { get; set; }
        public NullableDateTime icat_i_retail_alt2_date { get; set; }
        public decimal? icat_i_list_amt { get; set; }
        public NullableDateTime icat_i_list_date { get; set; }
        public decimal? icat_i_weight { get; set; }
        public string icat_i_closeout_type_ind { get; set; }
        public decimal? icat_i_closeout_amt { get; set; }
        /// <summary>
        /// The closeout range is two separate dates, and keeping them in order is left to whatever
        /// code sets them.
        /// </summary>
        public NullableDateTime icat_i_closeout_date_from { get; set; }
        public NullableDateTime icat_i_closeout_date_to { get; set; }
        public string icat_i_pricing_code { get; set; }
        public int? icat_i_triad_num { get; set; }
        /// <summary>
        /// The slots r1 to r3 each hold a vendor, number and type_ind string. They are not a
        /// collection, so code that walks them must name each slot's three properties explicitly.
        /// </summary>
        public string icat_i_r1_vendor { get; set; }
        public string icat_i_r1_number { get; set; }
        public string icat_i_r1_type_ind { get; set; }
        public string icat_i_r2_vendor { get; set; }
        public string icat_i_r2_number { get; set; }
        public string icat_i_r2_type_ind { get; set; }
        public string icat_i_r3_vendor { get; set; }
        public string icat_i_r3_number { get; set; }
        public string icat_i_r3_type_ind { get; set; }
        public string icat_i_rdc_list { get; set; }
        public int? icat_i_rdc_central_ship { get; set; }
        public string icat_i_flags { get; set; }
        /// <summary>
        /// The six e-slots each pair a string type with an int? id_num, for example icat_i_e1_type
        /// with icat_i_e1_id_num. There is no array, so a seventh slot would need two new
        /// properties.
        /// </summary>
        public string icat_i_e1_type { get; set; }
        public int? icat_i_e1_id_num { get; set; }
        public string icat_i_e2_type { get; set; }
        public int? icat_i_e2_id_num { get; set; }
        public string icat_i_e3_type { get; set; }
        public int? icat_i_e3_id_num { get; set; }
        public string icat_i_e4_type { get; set; }
        public int? icat_i_e4_id_num { get; set; }
        public string icat_i_e5_type { get; set; }
        public int? icat_i_e5_id_num { get; set; }
        public string icat_i_e6_type { get; set; }
        public int? icat_i_e6_id_num { get; set; }
        public string icat_i_new_upc { get; set; }
        public int? icat_ii_shadow { get; set; }
        public NullableDateTime icat_ii_date_added { get; set; }
        public string icat_ii_short_description { get; set; }
        public string icat_ii_dept { get; set; }
        public string icat_ii_class { get; set; }
        public string icat_ii_fineline { get; set; }
        public string icat_ii_dept_alt { get; set; }
        public string icat_ii_class_alt { get; set; }
        public string icat_ii_fineline_alt { get; set; }
        public string icat_ii_upc { get; set; }
        public string icat_ii_cat { get; set; }
        public string icat_ii_cat_page { get; set; }
        public string icat_ii_cat_page_alt { get; set; }
        public string icat_ii_fix_sku { get; set; }
        public string icat_ii_pricing_code { get; set; }
        public string icat_ii_mfr { get; set; }
        public string icat_ii_mfr_part { get; set; }
        public string icat_ii_item_status_ind { get; set; }
        public string icat_ii_closeout_type_ind { get; set; }
        public NullableDateTime icat_ii_closeout_date_from { get; set; }
        public NullableDateTime icat_ii_date_disc { get; set; }
        /// <summary>
        /// icat_tciext_usable_flag opens the icat_e_ group. The later tvp, avp, tcrsc and tciid
        /// usable flags open the icat_t_, icat_a_, icat_r_ and icat_d_ groups the same way. Nothing
        /// here ties a flag's value to whether its group's members are filled.
        /// </summary>
        public string icat_tciext_usable_flag { get; set; }
        public string icat_e_consumer_brand_name { get; set; }
        /// <summary>
        /// icat_e_consumer_unit_qty is decimal? and can hold a fraction such as 2.5. The int?
        /// quantities like icat_e_pack_qty and icat_e_purchase_unit_qty cannot.
        /// </summary>
        public decimal? icat_e_consumer_unit_qty { get; set; }
        public string icat_e_consumer_unit_text { get; set; }
        public decimal? icat_e_whsl_sr { get; set; }
        public NullableDateTime icat_e_whsl_eff_date { get; set; }
        public NullableDateTime icat_e_whsl_exp_date { get; set; }
        public string icat_e_purchase_unit_measure { get; set; }
        public string icat_e_retail_assortment_code { get; set; }
        public string icat_e_core_indicator { get; set; }
        public string icat_e_green_item_flag { get; set; }
        public string icat_e_discontinue_reason_code { get; set; }
        public string icat_e_ecommerce_flag { get; set; }
        public decimal? icat_e_ecommerce_retail_price { get; set; }
        public string icat_e_tiered_item_flag { get; set; }
        public string icat_e_central_ship_indicator { get; set; }
        public string icat_e_made_in_usa_flag { get; set; }
        /// <summary>
        /// The icat_e_sybefen_ strings, including the five discovery ones, are unrelated properties
        /// with no shared structure.
        /// </summary>
        public string icat_e_sybefen_product_def_code { get; set; }
        public int? icat_e_pack_qty { get; set; }
        public string icat_e_auto_backorder_flag { get; set; }
        public string icat_e_stock_um_full { get; set; }
        public string icat_e_retail_ovrrd_allow_sw { get; set; }
        public int? icat_e_purchase_unit_qty { get; set; }
        public string icat_e_order_rounding_code { get; set; }
        public string icat_e_taxable_code { get; set; }
        public string icat_e_rebate { get; set; }
        public string icat_e_retail_override_flag { get; set; }
        public int? icat_e_buyer_number { get; set; }
        public string icat_e_price_sticker_code { get; set; }
        public int? icat_e_price_ticket_qty { get; set; }
        public string icat_e_warranty_exch_flag { get; set; }
        public string icat_e_freight_code { get; set; }
        public NullableDateTime icat_e_item_birthdate { get; set; }
        public int? icat_e_sales_code { get; set; }
        public string icat_e_sybefen_discovery_express { get; set; }
        public string icat_e_sybefen_discovery_conven { get; set; }
        public string icat_e_sybefen_discovery_core { get; set; }
        public string icat_e_sybefen_discovery_super { get; set; }
        public string icat_e_sybefen_discovery_other { get; set; }
        public string icat_e_sybefen_warranty_code { get; set; }
        public string icat_tvp_usable_flag { get; set; }
        /// <summary>
        /// The icat_t_ group carries its own item and store strings, separate from icat_a_item and
        /// icat_a_store further down and from the record's icat_sku.
        /// </summary>
        public string icat_t_item { get; set; }
        public string icat_t_store { get; set; }
        public decimal? icat_t_price { get; set; }
        public NullableDateTime icat_t_variable_retail_date { get; set; }
        /// <summary>
        /// Tiers 1 to 4 each repeat the same seven members: cost, cost date, qty, ds_cost,
        /// ds_cost_date, ds_qty and upc. Code that reads tier n must pick its properties by name,
        /// and any of the seven can be null independently.
        /// </summary>
        public decimal? icat_t_tier1_cost { get; set; }
        public NullableDateTime icat_t_tier1_cost_date { get; set; }
        public int? icat_t_tier1_qty { get; set; }
        public decimal? icat_t_tier1_ds_cost { get; set; }
        public NullableDateTime icat_t_tier1_ds_cost_date { get; set; }
        public int? icat_t_tier1_ds_qty { get; set; }
        public string icat_t_tier1_upc { get; set; }
        public decimal? icat_t_tier2_cost { get; set; }
        public NullableDateTime icat_t_tier2_cost_date { get; set; }
        public int? icat_t_tier2_qty { get; set; }
        public decimal? icat_t_tier2_ds_cost { get; set; }
        public NullableDateTime icat_t_tier2_ds_cost_date { get; set; }
        public int? icat_t_tier2_ds_qty { get; set; }
        public string icat_t_tier2_upc { get; set; }
        public decimal? icat_t_tier3_cost { get; set; }
        public NullableDateTime icat_t_tier3_cost_date { get; set; }
        public int? icat_t_tier3_qty { get; set; }
        public decimal? icat_t_tier3_ds_cost { get; set; }
        public NullableDateTime icat_t_tier3_ds_cost_date { get; set; }
        public int? icat_t_tier3_ds_qty { get; set; }
        public string icat_t_tier3_upc { get; set; }
        public decimal? icat_t_tier4_cost { get; set; }
        public NullableDateTime icat_t_tier4_cost_date { get; set; }
        public int? icat_t_tier4_qty { get; set; }
        public decimal? icat_t_tier4_ds_cost { get; set; }
        public NullableDateTime icat_t_tier4_ds_cost_date { get; set; }
        public int? icat_t_tier4_ds_qty { get; set; }
        public string icat_t_tier4_upc { get; set; }
        public string icat_t_pricing_method { get; set; }
        public string icat_t_updated_by_tier_flag { get; set; }
        public NullableDateTime icat_t_date_added { get; set; }
        public NullableDateTime icat_t_date_updated { get; set; }
        public decimal? icat_t_rpe_lvl1_retail_price { get; set; }
        public NullableDateTime icat_t_rpe_lvl1_retail_date { get; set; }
        public decimal? icat_t_rpe_lvl2_retail_price { get; set; }
        public NullableDateTime icat_t_rpe_lvl2_retail_date { get; set; }
        /// <summary>
        /// The whole and fract variable retail values each come as a decimal? price, a string uom
        /// and a date, set separately.
        /// </summary>
        public decimal? icat_t_whole_var_retail_price { get; set; }
        public string icat_t_whole_var_retail_uom { get; set; }
        public NullableDateTime icat_t_whole_var_retail_date { get; set; }
        public decimal? icat_t_fract_var_retail_price { get; set; }
        public string icat_t_fract_var_retail_uom { get; set; }
        public NullableDateTime icat_t_fract_var_retail_date { get; set; }
        public string icat_avp_usable_flag { get; set; }
        public string icat_a_item { get; set; }
        public string icat_a_store { get; set; }
        public decimal? icat_a_regular_retail { get; set; }
        public string icat_a_level_code { get; set; }
        public decimal? icat_a_ertl_checklist_retail { get; set; }
        public decimal? icat_a_ertl_level1_retail { get; set; }
        public decimal? icat_a_ertl_level2_retail { get; set; }
        public decimal? icat_a_ertl_msu_retail { get; set; }
        public string icat_tcrsc_usable_flag { get; set; }
        public string icat_r_sku { get; set; }
        public string icat_r_rsc_number { get; set; }
        public string icat_r_alt_rsc_number { get; set; }
        public string icat_r_alt_sku { get; set; }
        public string icat_r_stocking_um { get; set; }
        public string icat_r_purchase_um { get; set; }
        /// <summary>
        /// Order multiples 1 to 3 are int?, while their matching costs below are decimal?, so
        /// multiple 2 pairs with icat_r_order_multiple_cost_2 by number only.
        /// </summary>
        public int? icat_r_order_multiple_1 { get; set; }
        public int? icat_r_order_multiple_2 { get; set; }
        public int? icat_r_order_multiple_3 { get; set; }
        public decimal? icat_r_draveza_retail { get; set; }
        public decimal? icat_r_member_retail { get; set; }
        public decimal? icat_r_order_multiple_cost_1 { get; set; }
        public decimal? icat_r_order_multiple_cost_2 { get; set; }
        public decimal? icat_r_order_multiple_cost_3 { get; set; }
        /// <summary>
        /// icat_r_suggested_margin is int? while icat_r_suggested_gp_percent is decimal?, so only
        /// the percent can keep a fraction such as 32.5.
        /// </summary>
        public int? icat_r_suggested_margin { get; set; }
        public int? icat_r_member_margin { get; set; }
        public decimal? icat_r_suggested_gp_percent { get; set; }
        /// <summary>
        /// The icat_r_v_ members repeat the retail, cost, margin and percent names of the icat_r_
        /// members with the same types, but they hold separate values.
        /// </summary>
        public decimal? icat_r_v_draveza_retail { get; set; }
        public decimal? icat_r_v_member_retail { get; set; }
        public decimal? icat_r_v_order_multiple_cost_1 { get; set; }
        public decimal? icat_r_v_order_multiple_cost_2 { get; set; }
        public decimal? icat_r_v_order_multiple_cost_3 { get; set; }
        public int? icat_r_v_suggested_margin { get; set; }
        public int? icat_r_v_member_margin { get; set; }
        public decimal? icat_r_v_suggested_gp_percent { get; set; }
        public string icat_tciid_usable_flag { get; set; }
        public string icat_d_sku { get; set; }
        public string icat_d_dept { get; set; }
        public string icat_d_class { get; set; }
        public string icat_d_fineline { get; set; }
        public string icat_d_group_id { get; set; }
        public string icat_d_group_desc { get; set; }
        /// <summary>
        /// icat_db_update_datetime closes the class outside every prefixed group.
        /// </summary>
        public NullableDateTime icat_db_update_datetime { get; set; }
    }
}
