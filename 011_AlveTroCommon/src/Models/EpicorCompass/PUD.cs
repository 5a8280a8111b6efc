using AlveTro.Models.EpicorCompass;
using System.Linq;

namespace AlveTro.Common.Models.EpicorCompass
{
    /// <summary>
    /// Purchase Order Detail
    /// </summary>
    public class PUD
    {
        /// <summary>
        /// P.O. Number
        /// </summary>
        public string pud_po_number { get; set; } = null!;

        /// <summary>
        /// P.O. Line Number
        /// </summary>
        public int pud_line_number { get; set; }

        /// <summary>
        /// Item Number
        /// </summary>
        public string pud_item_number { get; set; } = null!;

        /// <summary>
        /// Delivery Date
        /// </summary>
        public NullableDateTime pud_date_due { get; set; } = null!;

        /// <summary>
        /// Manufacturer Part Number
        /// </summary>
        public string? pud_mfr_part_num { get; set; }

        /// <summary>
        /// Invoice Store.
        /// </summary>
        public string? pud_invoice_store { get; set; }

        /// <summary>
        /// Invoice Purchase Order.
        /// </summary>
        public string? pud_invoice_po { get; set; }

        /// <summary>
        /// Invoice Number.
        /// </summary>
        public string? pud_invoice_nbr { get; set; }

        /// <summary>
        /// Invoice Line Number.
        /// </summary>
        public int? pud_invoice_line_nbr { get; set; }

        /// <summary>
        /// Alternate Item Number.
        /// </summary>
        public string? pud_d_alt_item_number { get; set; }

        /// <summary>
        /// Epicor's Selling SKU code for this PO line. 
        /// </summary>
        public string? pud_d_selling_sku { get; set; }

        /// <summary>
        /// Possible values are A (alternate), F (frequently purchased together), 
        /// H (high quality), S (substitute) or U (usage)
        /// </summary>
        public string? pud_record_type { get; set; }

        /// <summary>
        /// Supplier Instruction Line 1
        /// </summary>
        public string? pud_s_instruction_line_1 { get; set; }

        /// <summary>
        /// Supplier Instruction Line 2
        /// </summary>
        public string? pud_s_instruction_line_2 { get; set; }

        /// <summary>
        /// Supplier Instruction Line 3
        /// </summary>
        public string? pud_s_instruction_line_3 { get; set; }

        /// <summary>
        /// Possible values: Item-record, N for non-inventory,
        /// O for outside processed (BOM), or S for service
        /// </summary>
        public string? pud_item_record_type { get; set; }

        /// <summary>
        /// Distribute To Store
        /// </summary>
        public string? pud_distribute_to_store { get; set; }

        /// <summary>
        /// Item Description
        /// </summary>
        public string pud_description { get; set; } = null!;

        /// <summary>
        /// Last Receipt Date
        /// </summary>
        public NullableDateTime pud_date_last_receipt { get; set; } = null!;

        /// <summary>
        /// Only assigned if this item is to be held for a special order customer.
        /// </summary>
        public string? pud_special_order_cust { get; set; }

        /// <summary>
        /// Trade Payables Account
        /// </summary>
        public int? pud_payables_account { get; set; }

        /// <summary>
        /// Special Order no. for Customer.
        /// </summary>
        public int? pud_special_order_number { get; set; }

        /// <summary>
        /// POS Reference no. for Customer.
        /// </summary>
        public int? pud_pos_ref_number { get; set; }

        /// <summary>
        /// Blank for active, X for closed
        /// </summary>
        public string? pud_item_status { get; set; }

        /// <summary>
        /// User Codes
        /// </summary>
        public string? pud_user_codes { get; set; }

        /// <summary>
        /// Print Labels
        /// </summary>
        public string? pud_print_labels_flag { get; set; }

        /// <summary>
        /// Item Discontinued F. (discontinued if not 'blank')
        /// </summary>
        public string? pud_discontinued_flag { get; set; }

        /// <summary>
        /// If set to Y (yes), the product has been received by entering a new receipt 
        /// instead of doing a standard receipt
        /// </summary>
        public string? pud_added_during_receipt { get; set; }

        /// <summary>
        /// Last Stocking-Unit Cost Less Discount
        /// </summary>
        public decimal? pud_stk_unit_cost { get; set; }

        /// <summary>
        /// Last Purchase-Unit Cost Less Discount
        /// </summary>
        public decimal? pud_pur_unit_cost { get; set; }

        /// <summary>
        /// Unit Retail Price
        /// </summary>
        public decimal? pud_unit_retail { get; set; }

        /// <summary>
        /// Stocking Unit
        /// </summary>
        public string? pud_stocking_unit { get; set; }

        /// <summary>
        ///Purchase Unit
        /// </summary>
        public string? pud_purchase_unit { get; set; }

        /// <summary>
        /// Qty on Order (Stocking) 
        /// </summary>
        public decimal? pud_stk_qty_on_order { get; set; }

        /// <summary>
        /// Qty on Order (Purchase)
        /// </summary>
        public decimal? pud_pur_qty_on_order { get; set; }

        /// <summary>
        /// Total Quantity Received
        /// </summary>
        public decimal? pud_quantity_received { get; set; }

        /// <summary>
        /// Quantity Last Received
        /// </summary>
        public decimal? pud_qty_last_received { get; set; }

        /// <summary>
        /// Total Quantity Rejected
        /// </summary>
        public decimal? pud_rejected_quantity { get; set; }

        /// <summary>
        /// Quantity Last Rejected
        /// </summary>
        public decimal? pud_qty_last_rejected { get; set; }

        /// <summary>
        /// Quantity Reject Reason. U( unknown), S(short), D(damaged), W(wrong), O(other)
        /// </summary>
        public string? pud_rejected_reason { get; set; }

        /// <summary>
        /// Weight Unit
        /// </summary>
        public string? pud_weight_unit { get; set; }

        /// <summary>
        /// Item Weight
        /// </summary>
        public decimal? pud_item_weight { get; set; }

        /// <summary>
        /// GP
        /// </summary>
        public int? pud_gp { get; set; }

        /// <summary>
        /// QOO Rounded Quantity.
        /// </summary>
        public int? pud_qoo_rounded_quantity { get; set; }

        /// <summary>
        /// Temporary Cost Reduction Flag
        /// </summary>
        public string? pud_temp_cost_reduction_flag { get; set; }

        /// <summary>
        /// Purchasing Pack Flag
        /// </summary>
        public string? pud_purchasing_pack_flag { get; set; }

        /// <summary>
        /// Batch Indicator
        /// </summary>
        public string? pud_batch_indicator { get; set; }

        /// <summary>
        /// "RRP" Cost Updated
        /// </summary>
        public string? pud_rrp_cost_updated { get; set; }

        /// <summary>
        /// RRP Retail Price Updated
        /// </summary>
        public string? pud_rrp_retail_price_updated { get; set; }

        /// <summary>
        /// "RRP" Qty Updated
        /// </summary>
        public string? pud_rrp_qty_updated { get; set; }

        /// <summary>
        /// Qty Received this Session if item came from 'HH'
        /// </summary>
        public decimal? pud_qty_received_this_session { get; set; }

        /// <summary>
        /// Qty Rejected this Session if item came from 'HH'
        /// </summary>
        public decimal? pud_qty_rejected_this_session { get; set; }

        /// <summary>
        /// Been Through SERP Flag
        /// </summary>
        public string? pud_been_thru_serp_flag { get; set; }

        /// <summary>
        /// Been Through ERP Flag
        /// </summary>
        public string? pud_been_thru_erp_flag { get; set; }

        /// <summary>
        /// If ERP in use, quantity erped in this store when ERP was running.
        /// Used to reverse warehouse/wms ERP should target store be in non-ERP mode at OE sell time
        /// </summary>
        public decimal? pud_erped_qty { get; set; }

        /// <summary>
        /// Update QOO on Append
        /// </summary>
        public string? pud_upd_qoo_on_append_flag { get; set; }

        /// <summary>
        /// Special Order Descriptor
        /// </summary>
        public string? pud_sp_ord_descriptor_flag { get; set; }

        /// <summary>
        /// Item Filled Code
        /// </summary>
        public int? pud_item_filled_code { get; set; }

        /// <summary>
        /// Invoice Source (Invoice Match only) D( De-link Invoice), M (match), V (void Invoice)
        /// </summary>
        public string? pud_invoice_source { get; set; }

        /// <summary>
        /// BOM Level 1 Component Number
        /// </summary>
        public int? pud_bom_lev1_comp_no { get; set; }

        /// <summary>
        /// BOM Level 2 Component Number
        /// </summary>
        public int? pud_bom_lev2_comp_no { get; set; }

        /// <summary>
        /// BOM Level 3 Component Number
        /// </summary>
        public int? pud_bom_lev3_comp_no { get; set; }

        /// <summary>
        /// Central Ship Item Flag
        /// </summary>
        public string? pud_central_ship_item_flag { get; set; }

        /// <summary>
        /// Contains Original PO Line nbr for this replacement PO line
        /// </summary>
        public string? pud_replacement_line { get; set; }

        /// <summary>
        /// Replacement Part
        /// </summary>
        public string? pud_replacement_part { get; set; }

        /// <summary>
        /// Backorder Flag
        /// </summary>
        public string? pud_backorder_flg { get; set; }

        /// <summary>
        /// SYBEFEN erp date for ERPing
        /// </summary>
        public string? pud_sybefen_erp_date_billing_flg { get; set; }

        /// <summary>
        /// Bulletin Number
        /// </summary>
        public string? pud_bulletin_number { get; set; }

        /// <summary>
        /// Record added by A, R or P
        /// </summary>
        public string? pud_record_added_by { get; set; }

        /// <summary>
        /// Quantity Changed
        /// </summary>
        public string? pud_quantity_changed_flag { get; set; }

        /// <summary>
        /// Billing Date Due
        /// </summary>
        public NullableDateTime pud_billing_due_date { get; set; } = null!;

        /// <summary>
        /// Invoice Number Suffix
        /// </summary>
        public string? pud_invoice_nbr_suffix { get; set; }

        /// <summary>
        /// Core Unit Cost
        /// </summary>
        public decimal? pud_core_unit_cost { get; set; }

        /// <summary>
        /// Pick Quantity
        /// </summary>
        public decimal? pud_pick_quantity { get; set; }

        /// <summary>
        /// Verify Quantity
        /// </summary>
        public decimal? pud_verify_quantity { get; set; }

        /// <summary>
        /// Pick State
        /// </summary>
        public string? pud_pick_state { get; set; }

        /// <summary>
        /// Pick User
        /// </summary>
        public string? pud_pick_user { get; set; }

        /// <summary>
        /// Qty On Order Locked Flag
        /// </summary>
        public string? pud_d_qty_on_order_locked_flag { get; set; }

        /// <summary>
        /// Cost Discount Code
        /// EOQTY
        /// </summary>
        public string? pud_d_cost_discount_code { get; set; }

        /// <summary>
        /// Discount Percentage
        /// </summary>
        public decimal? pud_d_discount_percent { get; set; }

        /// <summary>
        /// Cubes
        /// </summary>
        public decimal? pud_d_cubes { get; set; }

        /// <summary>
        /// Units per Vendor UOM
        /// </summary>
        public decimal? pud_d_units_per_vendor_uom { get; set; }

        /// <summary>
        /// Default Whse
        /// </summary>
        public string? pud_d_default_whse { get; set; }

        /// <summary>
        /// Stk Unit Replacement Cost
        /// </summary>
        public decimal? pud_d_original_repl_cost { get; set; }

        /// <summary>
        /// Note 1
        /// </summary>
        public string? pud_d_note_1 { get; set; }

        /// <summary>
        /// Note 2
        /// </summary>
        public string? pud_d_note_2 { get; set; }

        /// <summary>
        /// Note 3
        /// </summary>
        public string? pud_d_note_3 { get; set; }

        /// <summary>
        /// Note 4
        /// </summary>
        public string? pud_d_note_4 { get; set; }

        /// <summary>
        /// Custom Stk Unit Replacement Cost
        /// </summary>
        public decimal? pud_d_custom_repl_cost { get; set; }

        /// <summary>
        /// Custom Stk Unit Replacement Core
        /// </summary>
        public decimal? pud_d_custom_repl_core { get; set; }

        /// <summary>
        /// Stocking Qty Unrounded
        /// </summary>
        public decimal? pud_d_stk_qty_unrounded { get; set; }

        /// <summary>
        /// Invoice Number BIG Suffix
        /// </summary>
        public string? pud_d_invoice_nbr_big { get; set; }

        /// <summary>
        /// Total Manifested Quantity
        /// </summary>
        public decimal? pud_d_tot_manifested_qty { get; set; }

        /// <summary>
        /// Total WMS Erped Qty
        /// </summary>
        public decimal? pud_d_tot_wms_erped_qty { get; set; }

        /// <summary>
        /// Original Order Multiple ( 0 = Auto-QOO purchase %)
        /// </summary>
        public int? pud_d_orig_order_multiple { get; set; }

        /// <summary>
        /// Original Stk Qty on Order
        /// </summary>
        public decimal? pud_d_orig_stk_qty_on_order { get; set; }

        /// <summary>
        /// Batch ID
        /// </summary>
        public string? pud_d_batch_id { get; set; }

        /// <summary>
        /// User ID
        /// </summary>
        public string? pud_d_user_id { get; set; }

        /// <summary>
        /// Custom Pack (FLAG)
        /// </summary>
        public string? pud_d_custom_pack { get; set; }

        /// <summary>
        /// Stk Unit Cost Invoiced
        /// </summary>
        public decimal? pud_d_stk_unit_cost_invcd { get; set; }

        /// <summary>
        /// Pur Unit Cost Invoiced
        /// </summary>
        public decimal? pud_d_pur_unit_cost_invcd { get; set; }

        /// <summary>
        /// Update Header Cost of Product on Append
        /// </summary>
        public string? pud_d_upd_hdr_cost_on_append_f { get; set; }

        /// <summary>
        /// Backorder Due-In Date
        /// </summary>
        public NullableDateTime pud_d_bo_date_due { get; set; } = null!;

        /// <summary>
        /// Original PO Number
        /// </summary>
        public string? pud_d_original_po_number { get; set; }

        /// <summary>
        /// Date of Epicor Eclipse ERPing
        /// </summary>
        public NullableDateTime pud_d_erpd_date { get; set; } = null!;

        /// <summary>
        /// VINV Sold Quantity fractional + 'Custom Stocking Qty'
        /// </summary>
        public decimal? pud_rv_d_qty_sold { get; set; }

        /// <summary>
        /// VINV COGS
        /// </summary>
        public decimal? pud_rv_d_cogs { get; set; }

        /// <summary>
        /// Set to store nbr, on WMS Sell, for store creating shortage at WMS.
        /// This is used to send purchase order back to that store, should PO be used
        /// </summary>
        public string? pud_d_order_create_store { get; set; }

        /// <summary>
        /// DB Update Date/Time
        /// </summary>
        public NullableDateTime pud_db_update_datetime { get; set; } = null!;
    }
}
