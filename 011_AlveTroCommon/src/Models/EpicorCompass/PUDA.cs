using AlveTro.Models.EpicorCompass;
namespace AlveTro.Common.Models.EpicorCompass
{
    /// <summary>
    /// Purchase Order Detail Archive
    /// </summary>
    public class PUDA
    {
        /// <summary>
        /// Archive Date
        /// </summary>
        public NullableDateTime pudadb_archive_date { get; set; } = null!;

        /// <summary>
        /// Archive Time
        /// </summary>
        public string pudadb_archive_time { get; set; } = null!;

        /// <summary>
        /// Archive Sequence No
        /// </summary>
        public int pudadb_archive_sequence_number { get; set; }

        /// <summary>
        /// Archive Record No.
        /// </summary>
        public int pudadb_archive_record_number { get; set; }

        /// <summary>
        /// Archive Terminal No.
        /// </summary>
        public int? pudadb_archive_terminal { get; set; }

        /// <summary>
        /// Archive User ID
        /// </summary>
        public string? pudadb_archive_user { get; set; }

        /// <summary>
        /// Archive Store No.
        /// </summary>
        public string? pudadb_archive_store { get; set; }

        /// <summary>
        /// Archive Purge Flag
        /// </summary>
        public string? pudadb_archive_purge_indicator { get; set; }

        /// <summary>
        /// Archive Source
        /// </summary>
        public int? pudadb_archive_source { get; set; }

        /// <summary>
        /// P.O. Number
        /// </summary>
        public string pudadb_po_number { get; set; } = null!;

        /// <summary>
        /// P.O. Line Number
        /// </summary>
        public int? pudadb_line_number { get; set; }

        /// <summary>
        /// Item Number
        /// </summary>
        public string pudadb_item_number { get; set; } = null!;

        /// <summary>
        /// Delivery Date
        /// </summary>
        public NullableDateTime pudadb_date_due { get; set; } = null!;

        /// <summary>
        /// Manufacturer Part Number
        /// </summary>
        public string? pudadb_mfr_part_num { get; set; }

        /// <summary>
        /// Invoice Store.
        /// </summary>
        public string? pudadb_invoice_store { get; set; }

        /// <summary>
        /// Invoice Purchase Order.
        /// </summary>
        public string? pudadb_invoice_po { get; set; }

        /// <summary>
        /// Invoice Number.
        /// </summary>
        public string? pudadb_invoice_nbr { get; set; }

        /// <summary>
        /// Invoice Line Number.
        /// </summary>
        public int? pudadb_invoice_line_nbr { get; set; }

        /// <summary>
        /// Alternate Item Number.
        /// </summary>
        public string? pudadb_alt_item_number { get; set; }

        /// <summary>
        /// Possible values are A (alternate), F (frequently purchased together), H (high quality), S (substitute) or U (usage)
        /// </summary>
        public string? pudadb_record_type { get; set; }

        /// <summary>
        /// Supplier Instruction Line 1
        /// </summary>
        public string? pudadb_s_instruction_line_1 { get; set; }

        /// <summary>
        /// Supplier Instruction Line 2
        /// </summary>
        public string? pudadb_s_instruction_line_2 { get; set; }

        /// <summary>
        /// Supplier Instruction Line 3
        /// </summary>
        public string? pudadb_s_instruction_line_3 { get; set; }

        /// <summary>
        /// Possible values: Item-record, N for non-inventory,O for outside processed (BOM), or S for service
        /// </summary>
        public string? pudadb_item_record_type { get; set; }

        /// <summary>
        /// Distribute To Store
        /// </summary>
        public string? pudadb_distribute_to_store { get; set; }

        /// <summary>
        /// Item Description
        /// </summary>
        public string pudadb_description { get; set; } = null!;

        /// <summary>
        /// Last Receipt Date
        /// </summary>
        public NullableDateTime pudadb_date_last_receipt { get; set; } = null!;

        /// <summary>
        /// Only assigned if this item is to be held for a special order customer.
        /// </summary>
        public string? pudadb_special_order_cust { get; set; }

        /// <summary>
        /// Trade Payables Account
        /// </summary>
        public int? pudadb_payables_account { get; set; }

        /// <summary>
        /// Special Order no. for Customer.
        /// </summary>
        public int? pudadb_special_order_number { get; set; }

        /// <summary>
        /// POS Reference no. for Customer.
        /// </summary>
        public int? pudadb_pos_ref_number { get; set; }

        /// <summary>
        /// Blank for active, X for closed
        /// </summary>
        public string? pudadb_item_status { get; set; }

        /// <summary>
        /// User Codes
        /// </summary>
        public string? pudadb_user_codes { get; set; }

        /// <summary>
        /// Print Labels
        /// </summary>
        public string? pudadb_print_labels_flag { get; set; }

        /// <summary>
        /// Item Discontinued F. (discontinued if not 'blank')
        /// </summary>
        public string? pudadb_discontinued_flag { get; set; }

        /// <summary>
        /// If set to Y (yes), the product has been received by entering a new receipt instead of doing a standard receipt
        /// </summary>
        public string? pudadb_added_during_receipt { get; set; }

        /// <summary>
        /// Last Stocking-Unit Cost Less Discount
        /// </summary>
        public decimal? pudadb_stk_unit_cost { get; set; }

        /// <summary>
        /// Last Purchase-Unit Cost Less Discount
        /// </summary>
        public decimal? pudadb_pur_unit_cost { get; set; }

        /// <summary>
        /// Unit Retail Price
        /// </summary>
        public decimal? pudadb_unit_retail { get; set; }

        /// <summary>
        /// Stocking Unit
        /// </summary>
        public string? pudadb_stocking_unit { get; set; }

        /// <summary>
        /// Purchase Unit
        /// </summary>
        public string? pudadb_purchase_unit { get; set; }

        /// <summary>
        /// Qty on Order (Stocking) 
        /// </summary>
        public decimal? pudadb_stk_qty_on_order { get; set; }

        /// <summary>
        /// Qty on Order (Purchase)
        /// </summary>
        public decimal? pudadb_pur_qty_on_order { get; set; }

        /// <summary>
        /// Total Quantity Received
        /// </summary>
        public decimal? pudadb_quantity_received { get; set; }

        /// <summary>
        /// Quantity Last Received
        /// </summary>
        public decimal? pudadb_qty_last_received { get; set; }

        /// <summary>
        /// Total Quantity Rejected
        /// </summary>
        public decimal? pudadb_rejected_quantity { get; set; }

        /// <summary>
        /// Quantity Last Rejected
        /// </summary>
        public decimal? pudadb_qty_last_rejected { get; set; }

        /// <summary>
        /// Quantity Reject Reason. U( unknown), S(short), D(damaged), W(wrong), O(other)
        /// </summary>
        public string? pudadb_rejected_reason { get; set; }

        /// <summary>
        /// Weight Unit
        /// </summary>
        public string? pudadb_weight_unit { get; set; }

        /// <summary>
        /// Item Weight
        /// </summary>
        public decimal? pudadb_item_weight { get; set; }

        /// <summary>
        /// GP
        /// </summary>
        public int? pudadb_gp { get; set; }

        /// <summary>
        /// QOO Rounded Quantity.
        /// </summary>
        public int? pudadb_qoo_rounded_quantity { get; set; }

        /// <summary>
        /// Temporary Cost Reduction Flag
        /// </summary>
        public string? pudadb_cost_reduction_flag { get; set; }

        /// <summary>
        /// Purchasing Pack Flag
        /// </summary>
        public string? pudadb_purchasing_pack_flag { get; set; }

        /// <summary>
        /// Batch Indicator
        /// </summary>
        public string? pudadb_batch_indicator { get; set; }

        /// <summary>
        /// "RRP" Cost Updated
        /// </summary>
        public string? pudadb_rrp_cost_updated { get; set; }

        /// <summary>
        /// RRP Retail Price Updated
        /// </summary>
        public string? pudadb_rrp_rtl_prc_updated { get; set; }

        /// <summary>
        /// "RRP" Qty Updated
        /// </summary>
        public string? pudadb_rrp_qty_updated { get; set; }

        /// <summary>
        /// Qty Received this Session if item came from 'HH'
        /// </summary>
        public decimal? pudadb_qty_rec_this_session { get; set; }

        /// <summary>
        /// Qty Rejected this Session if item came from 'HH'
        /// </summary>
        public decimal? pudadb_qty_rej_this_session { get; set; }

        /// <summary>
        /// Been Through SERP Flag
        /// </summary>
        public string? pudadb_been_thru_serp_flag { get; set; }

        /// <summary>
        /// Been Through ERP Flag
        /// </summary>
        public string? pudadb_been_thru_erp_flag { get; set; }

        /// <summary>
        /// If ERP in use, quantity erped in this store when ERP was running.
        /// Used to reverse warehouse/wms ERP should target store be in non-ERP mode at OE sell time
        /// </summary>
        public decimal? pudadb_erped_qty { get; set; }

        /// <summary>
        /// Update QOO on Append
        /// </summary>
        public string? pudadb_upd_qoo_on_append_flag { get; set; }

        /// <summary>
        /// Special Order Descriptor
        /// </summary>
        public string? pudadb_sp_ord_descriptor_flag { get; set; }

        /// <summary>
        /// Item Filled Code
        /// </summary>
        public int? pudadb_item_filled_code { get; set; }

        /// <summary>
        /// Invoice Source (Invoice Match only) D( De-link Invoice), M (match), V (void Invoice)
        /// </summary>
        public string? pudadb_invoice_source { get; set; }

        /// <summary>
        /// Core Unit Cost
        /// </summary>
        public decimal? pudadb_core_unit_cost { get; set; }

        /// <summary>
        /// DB Update Date/Time
        /// </summary>
        public NullableDateTime pudadb_db_update_datetime { get; set; } = null!;
    }
}
