/*
 * Carries one record as a flat list of public get/set properties with no methods, constructors or
 * checks, so callers set and read each value directly. The date fields use NullableDateTime, from
 * the imported AlveTro.Models.EpicorCompass namespace. Quantities and costs are mostly nullable
 * decimals and ints, and flags, codes and notes are plain strings. Nothing in the class derives
 * one field from another or keeps any rule between them.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass;

public class PUCD
{
    public string pucd_po_number { get; set; }
    public NullableDateTime pucd_date { get; set; }
    /// <summary>
    /// Only pucd_time and pucd_line_number are non-nullable int, so a new instance holds 0 in both
    /// while every int? and decimal? property starts as null. A 0 in either field therefore cannot
    /// be told apart from a value that was never assigned.
    /// </summary>
    public int pucd_time { get; set; }
    public int pucd_line_number { get; set; }
    public string pucd_display_time { get; set; }
    public string pucd_user { get; set; }
    public string pucd_store { get; set; }
    public int? pucd_terminal { get; set; }
    public string pucd_program { get; set; }
    public int? pucd_event { get; set; }
    public int? pucd_source { get; set; }
    public string pucd_sub_source { get; set; }
    /// <summary>
    /// The pucd_in_ group mixes types. Average cost and quantity on hand are decimal?, while the
    /// on-order, future-order, committed and customer backorder quantities are int? and so can hold
    /// whole numbers only.
    /// </summary>
    public decimal? pucd_in_average_cost { get; set; }
    public decimal? pucd_in_quantity_on_hand { get; set; }
    public int? pucd_in_quantity_on_order { get; set; }
    public int? pucd_in_future_order_quantity { get; set; }
    public int? pucd_in_committed_quantity { get; set; }
    public int? pucd_in_customer_backorder_qty { get; set; }
    public decimal? pucd_inx_rainck_order_qty { get; set; }
    public decimal? pucd_prorat_frt_app_to_avg_cst { get; set; }
    public decimal? pucd_prorat_oth_app_to_avg_cst { get; set; }
    /// <summary>
    /// The pucd_pu_ fields form their own group beside the top-level pucd_po_number and
    /// pucd_line_number. pucd_pu_line_number is int? where pucd_line_number is int, so only the
    /// former can be null.
    /// </summary>
    public string pucd_pu_po_number { get; set; }
    public int? pucd_pu_line_number { get; set; }
    public string pucd_pu_item_number { get; set; }
    public NullableDateTime pucd_pu_date_due { get; set; }
    public string pucd_pu_mfr_part_num { get; set; }
    public string pucd_pu_invoice_store { get; set; }
    public string pucd_pu_invoice_po { get; set; }
    public string pucd_pu_invoice_nbr { get; set; }
    public int? pucd_pu_invoice_line_nbr { get; set; }
    public string pucd_pu_alt_item_number { get; set; }
    public string pucd_item_record_type { get; set; }
    public string pucd_distribute_to_store { get; set; }
    public string pucd_description { get; set; }
    public NullableDateTime pucd_date_last_receipt { get; set; }
    public string pucd_special_order_cust { get; set; }
    public int? pucd_payables_account { get; set; }
    public int? pucd_special_order_number { get; set; }
    public int? pucd_pos_ref_number { get; set; }
    public string pucd_item_status { get; set; }
    public string pucd_user_codes { get; set; }
    public string pucd_print_labels_flag { get; set; }
    public string pucd_discontinued_flag { get; set; }
    public string pucd_added_during_receipt { get; set; }
    /// <summary>
    /// Unit costs and retail are decimal? with no rounding or scale imposed here, so whatever
    /// precision a caller assigns is kept.
    /// </summary>
    public decimal? pucd_stk_unit_cost { get; set; }
    public decimal? pucd_pur_unit_cost { get; set; }
    public decimal? pucd_unit_retail { get; set; }
    public string pucd_stocking_unit { get; set; }
    public string pucd_purchase_unit { get; set; }
    /// <summary>
    /// Stock and purchase on-order quantities are separate properties next to pucd_stocking_unit
    /// and pucd_purchase_unit. Nothing here converts one into the other, including through
    /// pucd_units_per_vendor_uom.
    /// </summary>
    public decimal? pucd_stk_qty_on_order { get; set; }
    public decimal? pucd_pur_qty_on_order { get; set; }
    public decimal? pucd_quantity_received { get; set; }
    public decimal? pucd_qty_last_received { get; set; }
    public decimal? pucd_rejected_quantity { get; set; }
    public decimal? pucd_qty_last_rejected { get; set; }
    public string pucd_rejected_reason { get; set; }
    public string pucd_weight_unit { get; set; }
    public decimal? pucd_item_weight { get; set; }
    public int? pucd_gp { get; set; }
    public int? pucd_qoo_rounded_quantity { get; set; }
    public string pucd_temp_cost_reduction_flag { get; set; }
    public string pucd_purchasing_pack_flag { get; set; }
    public string pucd_batch_indicator { get; set; }
    public string pucd_rrp_cost_updated { get; set; }
    public string pucd_rrp_retail_price_updated { get; set; }
    public string pucd_rrp_qty_updated { get; set; }
    public decimal? pucd_qty_received_this_session { get; set; }
    public decimal? pucd_qty_rejected_this_session { get; set; }
    /// <summary>
    /// Flag fields are strings rather than bool, so any text can be assigned, and the class limits
    /// them to no particular values.
    /// </summary>
    public string pucd_been_thru_serp_flag { get; set; }
    public string pucd_been_thru_erp_flag { get; set; }
    public decimal? pucd_erped_qty { get; set; }
    public string pucd_upd_qoo_on_append_flag { get; set; }
    public string pucd_sp_ord_descriptor_flag { get; set; }
    public int? pucd_item_filled_code { get; set; }
    public string pucd_invoice_source { get; set; }
    /// <summary>
    /// The three level component numbers are independent nullable ints, and the class does not
    /// require a lower level to be set before a higher one.
    /// </summary>
    public int? pucd_bom_lev1_comp_no { get; set; }
    public int? pucd_bom_lev2_comp_no { get; set; }
    public int? pucd_bom_lev3_comp_no { get; set; }
    public string pucd_central_ship_item_flag { get; set; }
    public string pucd_replacement_line { get; set; }
    public string pucd_replacement_part { get; set; }
    public string pucd_backorder_flg { get; set; }
    public string pucd_sybefen_erp_date_billing_flg { get; set; }
    public string pucd_qty_on_order_locked_flag { get; set; }
    public string pucd_cost_discount_code { get; set; }
    public decimal? pucd_discount_percent { get; set; }
    public decimal? pucd_cubes { get; set; }
    public decimal? pucd_units_per_vendor_uom { get; set; }
    public string pucd_record_indicator { get; set; }
    public string pucd_bulletin_number { get; set; }
    public string pucd_record_added_by { get; set; }
    public string pucd_quantity_changed_flag { get; set; }
    public NullableDateTime pucd_billing_due_date { get; set; }
    public string pucd_invoice_nbr_suffix { get; set; }
    public decimal? pucd_core_unit_cost { get; set; }
    public decimal? pucd_pick_quantity { get; set; }
    public decimal? pucd_verify_quantity { get; set; }
    public string pucd_pick_state { get; set; }
    public string pucd_pick_user { get; set; }
    public string pucd_default_whse { get; set; }
    public decimal? pucd_original_repl_cost { get; set; }
    public decimal? pucd_original_repl_core { get; set; }
    /// <summary>
    /// The four notes are separate string properties rather than a collection, so a fifth note
    /// would need a new property.
    /// </summary>
    public string pucd_note_1 { get; set; }
    public string pucd_note_2 { get; set; }
    public string pucd_note_3 { get; set; }
    public string pucd_note_4 { get; set; }
    public decimal? pucd_custom_repl_cost { get; set; }
    public decimal? pucd_custom_repl_core { get; set; }
    public decimal? pucd_stk_qty_unrounded { get; set; }
    /// <summary>
    /// pucd_invoice_nbr_big, pucd_invoice_nbr_suffix and pucd_pu_invoice_nbr are independent
    /// strings that the class neither joins nor checks against one another.
    /// </summary>
    public string pucd_invoice_nbr_big { get; set; }
    public decimal? pucd_tot_manifested_qty { get; set; }
    public decimal? pucd_tot_wms_erped_qty { get; set; }
    public int? pucd_orig_order_multiple { get; set; }
    public decimal? pucd_orig_stk_qty_on_order { get; set; }
    public string pucd_batch_id { get; set; }
    public string pucd_user_id { get; set; }
    /// <summary>
    /// pucd_db_update_datetime, like every date here, is set only by callers, since the class fills
    /// in no timestamps itself.
    /// </summary>
    public NullableDateTime pucd_db_update_datetime { get; set; }
}
