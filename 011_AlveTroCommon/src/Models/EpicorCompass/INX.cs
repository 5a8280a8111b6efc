/*
 * Holds one wide record of inx_-prefixed item values as public auto-properties with no methods or
 * checks, so callers may set and read them in any order. Every numeric property is a nullable int,
 * long or decimal and every flag or code is a string, so a new instance reads null for all of
 * them; the NullableDateTime properties keep whatever default that imported type has. Repeating
 * groups such as locations, core prices, lead times, tile units and auxiliary stock levels are
 * spelled out as separate numbered properties rather than collections, so each slot is addressed
 * by name.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass
{
    public class INX
    {
        /// <summary>
        /// Item number and store come first, but nothing here makes them required, so an instance
        /// can exist with both null.
        /// </summary>
        public string inx_item_number { get; set; }
        public string inx_store { get; set; }
        public int? inx_mrs_code { get; set; }
        /// <summary>
        /// Flags throughout are strings, not bools, so the class accepts any text and leaves the
        /// meaning of each value to whoever reads it.
        /// </summary>
        public string inx_bill_of_materials_item_flg { get; set; }
        public string inx_sellable_at_pos_flag { get; set; }
        public string inx_allow_fractional_qty_flag { get; set; }
        public string inx_label_format_printer_code { get; set; }
        public string inx_pos_no_charge_item_flag { get; set; }
        /// <summary>
        /// A string rather than a number, so no numeric range is enforced here.
        /// </summary>
        public string inx_invcost_decimals_kept { get; set; }
        public string inx_synchronize_prices_flag { get; set; }
        public string inx_synchronize_costs_flag { get; set; }
        public string inx_rebate_group { get; set; }
        public string inx_in_record_subtype { get; set; }
        public string inx_gift_card_flag { get; set; }
        public string inx_sku_mode_flag { get; set; }
        public int? inx_per_car_qty { get; set; }
        public string inx_protect_from_adm_flag { get; set; }
        public int? inx_core_product_code { get; set; }
        public string inx_special_fees_flag { get; set; }
        public string inx_movement_code { get; set; }
        public string inx_accept_sybefen_msu_flag { get; set; }
        public string inx_warrenty_flag { get; set; }
        public string inx_true_blue_asst_sku_flag { get; set; }
        public string inx_prime_vendor_backorder_flg { get; set; }
        public string inx_consumer_brand_name { get; set; }
        /// <summary>
        /// The quantity is a decimal and its unit text a separate string; nothing links the two.
        /// </summary>
        public decimal? inx_consumer_unit_qty { get; set; }
        public string inx_consumer_unit_text { get; set; }
        public string inx_rx_tracking_grams { get; set; }
        /// <summary>
        /// Cubic feet is kept as its own value and is not computed from height, width and depth, so
        /// the four can disagree.
        /// </summary>
        public decimal? inx_cubic_feet { get; set; }
        public decimal? inx_item_height { get; set; }
        public decimal? inx_item_width { get; set; }
        public decimal? inx_item_depth { get; set; }
        public string inx_corporate_pop_code { get; set; }
        public string inx_signature_req_note { get; set; }
        public string inx_ebt_fs_item_flag { get; set; }
        public string inx_fsa_hbc_item_flag { get; set; }
        public string inx_restricted_age_item_flag { get; set; }
        public string inx_selling_sku { get; set; }
        public string inx_sybefen_discovery_express { get; set; }
        public string inx_sybefen_discovery_convenience { get; set; }
        public string inx_sybefen_discovery_core { get; set; }
        public string inx_sybefen_discovery_super { get; set; }
        public string inx_sybefen_discovery_other { get; set; }
        public string inx_rx_ctrl_substance_type { get; set; }
        public string inx_national_central_code { get; set; }
        public decimal? inx_nonstock_inventory_value { get; set; }
        public string inx_loyalty_level_from { get; set; }
        public string inx_loyalty_level_thru { get; set; }
        public string inx_tax_exempt_category { get; set; }
        public string inx_wic_code { get; set; }
        public string inx_restricted_hours_sell_code { get; set; }
        public string inx_special_fee_code { get; set; }
        public decimal? inx_last_cost { get; set; }
        /// <summary>
        /// Location codes 4 to 6 here and 2 and 3 further down are separate strings, each set
        /// independently of the others.
        /// </summary>
        public string inx_location_4_codes { get; set; }
        public string inx_location_5_codes { get; set; }
        public string inx_location_6_codes { get; set; }
        public string inx_lowest_sell_price_flag { get; set; }
        public int? inx_max_units_per_xaction { get; set; }
        public string inx_release_date_2_store_group { get; set; }
        /// <summary>
        /// The fourth user-defined code is declared here, apart from codes 1 to 3 at the end of the
        /// class.
        /// </summary>
        public string inx_user_defined_pop_code_4 { get; set; }
        public string inx_dist_center_item_flag { get; set; }
        /// <summary>
        /// The two release dates are separate NullableDateTime slots; the store group string above
        /// is a plain string with no link to them enforced.
        /// </summary>
        public NullableDateTime inx_release_date_1 { get; set; }
        public NullableDateTime inx_release_date_2 { get; set; }
        public string inx_location_1_label_flag { get; set; }
        public string inx_location_2_codes { get; set; }
        public string inx_location_2_label_flag { get; set; }
        public string inx_location_3_codes { get; set; }
        public string inx_location_3_label_flag { get; set; }
        /// <summary>
        /// These quantities and the percentage are decimals, so fractional values are allowed; the
        /// init date beside them is the only date in the group.
        /// </summary>
        public decimal? inx_rainck_order_qty { get; set; }
        public decimal? inx_rainck_alltime_qty { get; set; }
        public decimal? inx_rainck_alltime_qty_sold { get; set; }
        public NullableDateTime inx_rainck_init_date { get; set; }
        public decimal? inx_rainck_pct_to_order { get; set; }
        public string inx_lot_item_flag { get; set; }
        public string inx_prompt_for_pos_fulfill_flg { get; set; }
        /// <summary>
        /// Reserved and released quantities are independent decimals; nothing checks that one stays
        /// within the other.
        /// </summary>
        public decimal? inx_whsle_trd_qty_reserved { get; set; }
        public decimal? inx_whsle_trd_qty_released { get; set; }
        public string inx_region_flag { get; set; }
        public string inx_store_closeout_flag { get; set; }
        public string inx_season { get; set; }
        public string inx_special_order_item_flag { get; set; }
        public NullableDateTime inx_date_last_adm_update { get; set; }
        public string inx_weighable_flag { get; set; }
        public int? inx_recommended_order_point { get; set; }
        public int? inx_core_return_qty { get; set; }
        public int? inx_core_return_qty_on_po { get; set; }
        public string inx_reserved_2 { get; set; }
        public string inx_price_override_flag { get; set; }
        public string inx_manufacturer_rank { get; set; }
        public NullableDateTime inx_date_last_po_xmit_or_print { get; set; }
        /// <summary>
        /// The three lead times are separate nullable ints, so each can be missing on its own.
        /// </summary>
        public int? inx_lead_time_1 { get; set; }
        public int? inx_lead_time_2 { get; set; }
        public int? inx_lead_time_3 { get; set; }
        /// <summary>
        /// Core prices run through list, retail, five numbered prices and several costs, all
        /// nullable decimals with no ordering or sign enforced.
        /// </summary>
        public decimal? inx_core_list_price { get; set; }
        public decimal? inx_core_retail_price { get; set; }
        public decimal? inx_core_price_1 { get; set; }
        public decimal? inx_core_price_2 { get; set; }
        public decimal? inx_core_price_3 { get; set; }
        public decimal? inx_core_price_4 { get; set; }
        public decimal? inx_core_price_5 { get; set; }
        public decimal? inx_core_replacement_cost { get; set; }
        public decimal? inx_core_old_retail_price { get; set; }
        public decimal? inx_core_average_cost { get; set; }
        public decimal? inx_core_mfg_vendor_cost { get; set; }
        public decimal? inx_landed_replacement_cost { get; set; }
        public string inx_core_flag { get; set; }
        public decimal? inx_special_promo_price_1 { get; set; }
        public decimal? inx_special_promo_price_2 { get; set; }
        public string inx_purchase_equivalent_flag { get; set; }
        public decimal? inx_point_n_qty_order_qty { get; set; }
        public string inx_sybefen_level_code_override { get; set; }
        /// <summary>
        /// Tile units come as three pairs of a unit string and a decimal quantity, plus a basis
        /// unit; a pair can be half filled since each member is set alone.
        /// </summary>
        public string inx_brick_block_tile_break_flg { get; set; }
        public string inx_brick_block_tile_basis_um { get; set; }
        public string inx_brick_block_tile_um_1 { get; set; }
        public decimal? inx_brick_block_tile_qty_1 { get; set; }
        public string inx_brick_block_tile_um_2 { get; set; }
        public decimal? inx_brick_block_tile_qty_2 { get; set; }
        public string inx_brick_block_tile_um_3 { get; set; }
        public decimal? inx_brick_block_tile_qty_3 { get; set; }
        public string inx_dropship_flag { get; set; }
        public string inx_sybefen_canceled_by_icm { get; set; }
        public string inx_customer_info_code { get; set; }
        public string inx_sybefen_added_by_icm { get; set; }
        public decimal? inx_item_spec_flat_landed_fee { get; set; }
        public string inx_hazardous_item_code { get; set; }
        /// <summary>
        /// Declared long rather than int, so codes above 2,147,483,647 fit.
        /// </summary>
        public long? inx_harmonized_code { get; set; }
        /// <summary>
        /// Four order points and four max stock levels are parallel numbered slots; nothing ties
        /// slot n of one set to slot n of the other.
        /// </summary>
        public int? inx_aux_order_point_1 { get; set; }
        public int? inx_aux_order_point_2 { get; set; }
        public int? inx_aux_order_point_3 { get; set; }
        public int? inx_aux_order_point_4 { get; set; }
        public int? inx_aux_max_stock_level_1 { get; set; }
        public int? inx_aux_max_stock_level_2 { get; set; }
        public int? inx_aux_max_stock_level_3 { get; set; }
        public int? inx_aux_max_stock_level_4 { get; set; }
        public string inx_user_defined_pop_code_1 { get; set; }
        public string inx_user_defined_pop_code_2 { get; set; }
        public string inx_user_defined_pop_code_3 { get; set; }
    }
}
