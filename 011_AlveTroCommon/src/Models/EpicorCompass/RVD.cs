/*
 * Holds one RVD record as a flat set of auto-properties with no methods, so quantities, costs and
 * flags are stored exactly as assigned and none is derived from another. Members start with rvd_
 * identifying fields, continue through a long run of mostly rvd_d_ fields, and end with
 * rvd_db_update_datetime. The using directive brings AlveTro.Models.EpicorCompass into scope next
 * to the declaring namespace.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass
{
    public class RVD
    {

        public string? rvd_po_number { get; set; }
        public NullableDateTime? rvd_h_creation_date_key { get; set; }
        /// <summary>
        /// rvd_po_number_seq and rvd_line_number are the only non-nullable members, so an
        /// unassigned RVD reports 0 for both; rvd_invoice_line_nbr, by contrast, is int? and can be
        /// null.
        /// </summary>
        public int rvd_po_number_seq { get; set; }
        public int rvd_line_number { get; set; }
        public string? rvd_item_number { get; set; }
        public NullableDateTime? rvd_date_due { get; set; }
        public string? rvd_mfr_part_num { get; set; }
        public string? rvd_invoice_store { get; set; }
        public string? rvd_invoice_po { get; set; }
        public string? rvd_invoice_nbr { get; set; }
        public int? rvd_invoice_line_nbr { get; set; }
        public string? rvd_d_alt_item_number { get; set; }
        public string? rvd_d_item_record_type { get; set; }
        public string? rvd_d_distribute_to_store { get; set; }
        public string? rvd_d_description { get; set; }
        public NullableDateTime? rvd_d_date_last_receipt { get; set; }
        public string? rvd_d_special_order_cust { get; set; }
        public int? rvd_d_payables_account { get; set; }
        public int? rvd_d_special_order_number { get; set; }
        public int? rvd_d_pos_ref_number { get; set; }
        public string? rvd_d_is_spent { get; set; }
        public NullableDateTime? rvd_d_create_date { get; set; }
        public string? rvd_d_item_status { get; set; }
        public string? rvd_d_user_codes { get; set; }
        public string? rvd_d_print_labels_flag { get; set; }
        public string? rvd_d_discontinued_flag { get; set; }
        public string? rvd_d_added_during_receipt { get; set; }
        /// <summary>
        /// Paired members such as rvd_d_stk_unit_cost and rvd_d_pur_unit_cost, or
        /// rvd_d_stocking_unit and rvd_d_purchase_unit, are stored independently. The class
        /// performs no conversion between them, so the assigning code must keep them consistent.
        /// </summary>
        public decimal? rvd_d_stk_unit_cost { get; set; }
        public decimal? rvd_d_pur_unit_cost { get; set; }
        public decimal? rvd_d_unit_retail { get; set; }
        public string? rvd_d_stocking_unit { get; set; }
        public string? rvd_d_purchase_unit { get; set; }
        public decimal? rvd_d_stk_qty_on_order { get; set; }
        public decimal? rvd_d_pur_qty_on_order { get; set; }
        /// <summary>
        /// rvd_d_quantity_received, rvd_qty_received_this_session and rvd_d_tot_received_qty are
        /// separate stored values. None is summed from the others here, so they can disagree.
        /// </summary>
        public decimal? rvd_d_quantity_received { get; set; }
        public decimal? rvd_d_qty_last_received { get; set; }
        public decimal? rvd_d_rejected_quantity { get; set; }
        public decimal? rvd_d_qty_last_rejected { get; set; }
        public string? rvd_d_rejected_reason { get; set; }
        public string? rvd_d_weight_unit { get; set; }
        public decimal? rvd_d_item_weight { get; set; }
        public int? rvd_d_gp { get; set; }
        /// <summary>
        /// rvd_d_qoo_rounded_quantity and rvd_d_qoo_sent_to_vendor are int?, while most quantities
        /// are decimal?. Moving a decimal into them needs an explicit cast, which truncates toward
        /// zero, so 2.7m becomes 2 and -2.7m becomes -2.
        /// </summary>
        public int? rvd_d_qoo_rounded_quantity { get; set; }
        public string? rvd_d_temp_cost_reduction_flag { get; set; }
        public string? rvd_d_purchasing_pack_flag { get; set; }
        public string? rvd_d_batch_indicator { get; set; }
        public string? rvd_d_rrp_cost_updated { get; set; }
        public string? rvd_d_rrp_retail_price_updated { get; set; }
        public string? rvd_d_rrp_qty_updated { get; set; }
        public decimal? rvd_qty_received_this_session { get; set; }
        public decimal? rvd_qty_rejected_this_session { get; set; }
        /// <summary>
        /// rvd_been_thru_serp_flag, rvd_been_thru_erp_flag and the other flag fields are strings
        /// with no allowed values enforced, so code testing them must compare against whatever
        /// values their writers use.
        /// </summary>
        public string? rvd_been_thru_serp_flag { get; set; }
        public string? rvd_been_thru_erp_flag { get; set; }
        public decimal? rvd_d_erped_qty { get; set; }
        public string? rvd_d_upd_qoo_on_append_flag { get; set; }
        public decimal? rvd_d_orig_qoh { get; set; }
        public decimal? rvd_d_orig_ave_cost { get; set; }
        public decimal? rvd_d_qty_sold { get; set; }
        public decimal? rvd_d_cogs { get; set; }
        public decimal? rvd_d_adjustment { get; set; }
        public decimal? rvd_d_went_neg_adj { get; set; }
        public decimal? rvd_d_last_stk_cost { get; set; }
        public decimal? rvd_d_last_pur_cost { get; set; }
        public decimal? rvd_d_qty_last_received_p { get; set; }
        public string? rvd_d_been_thru_atmu { get; set; }
        /// <summary>
        /// rvd_d_recvd_session_no and rvd_d_recvd_session_last are separate int? values with no
        /// ordering checked between them.
        /// </summary>
        public int? rvd_d_recvd_session_no { get; set; }
        public decimal? rvd_d_stk_unit_cost_landed { get; set; }
        public decimal? rvd_d_pur_cost_hold { get; set; }
        public int? rvd_d_ih_seq { get; set; }
        public decimal? rvd_d_core_unit_cost { get; set; }
        public string? rvd_d_landing_flag { get; set; }
        public decimal? rvd_d_qty_backorder { get; set; }
        public decimal? rvd_d_stk_on_ord_outstanding { get; set; }
        public decimal? rvd_d_tot_received_qty { get; set; }
        public int? rvd_d_order_multiple { get; set; }
        public string? rvd_d_cost_discount_code { get; set; }
        public decimal? rvd_d_discount_percent { get; set; }
        public decimal? rvd_d_discount_amount { get; set; }
        public decimal? rvd_d_stk_unit_cost_invcd { get; set; }
        public decimal? rvd_d_pur_unit_cost_invcd { get; set; }
        public int? rvd_d_recvd_session_last { get; set; }
        public string? rvd_d_core_credit_flag { get; set; }
        public decimal? rvd_d_original_repl_cost { get; set; }
        public decimal? rvd_d_original_repl_core { get; set; }
        public decimal? rvd_d_special_fee { get; set; }
        public string? rvd_d_original_po_number { get; set; }
        public decimal? rvd_d_last_core_cost { get; set; }
        public decimal? rvd_d_orig_ave_cost_core { get; set; }
        public decimal? rvd_d_core_cost_hold { get; set; }
        public string? rvd_d_selling_sku { get; set; }
        public int? rvd_d_qoo_sent_to_vendor { get; set; }
        public decimal? rvd_d_var_sessions { get; set; }
        public decimal? rvd_d_went_neg_adj_sessions { get; set; }
        /// <summary>
        /// rvd_d_last_update_date and rvd_db_update_datetime are independent, and neither is
        /// refreshed automatically when other properties are set.
        /// </summary>
        public NullableDateTime? rvd_d_last_update_date { get; set; }
        public NullableDateTime? rvd_db_update_datetime { get; set; }
    }
}
