/*
 * Holds one document record as public get/set auto-properties with no behavior, so values are
 * neither validated nor derived. The using directive brings in NullableDateTime, which every
 * date-typed property here uses. Every numeric property is nullable, so a missing value reads as
 * null rather than zero. OP_EXT repeats op_trx_store and op_document_number with the same names
 * and types, and OPCT carries string opct_trx_store and opct_document_number properties.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass
{
    public class OP
    {
        public string op_trx_store { get; set; }
        /// <summary>
        /// A string, not a number, so ordinal comparison works on text: "10" sorts before "9"
        /// because '1' comes before '9'.
        /// </summary>
        public string op_document_number { get; set; }
        public string op_document_status { get; set; }
        public string op_customer_no { get; set; }
        /// <summary>
        /// int? here, while OPCT declares its opct_job_no as a non-nullable int, so a null job
        /// number read from this class has no direct counterpart there.
        /// </summary>
        public int? op_job_no { get; set; }
        public NullableDateTime op_document_date { get; set; }
        public string op_trx_type { get; set; }
        public string op_trx_type_cust_no { get; set; }
        public int? op_trx_type_job_no { get; set; }
        public NullableDateTime op_trx_type_date { get; set; }
        public string op_apply_to_store { get; set; }
        /// <summary>
        /// The apply-to and finalized store and document pairs are plain strings; nothing in this
        /// class checks that they refer to any other record.
        /// </summary>
        public string op_apply_to_number { get; set; }
        public string op_finalized_store { get; set; }
        public string op_finalized_doc_number { get; set; }
        public string op_check_customer_no { get; set; }
        public int? op_check_job_no { get; set; }
        public int? op_check_no { get; set; }
        public NullableDateTime op_check_trx_date { get; set; }
        public NullableDateTime op_due_date { get; set; }
        public NullableDateTime op_date_deleted { get; set; }
        public string op_prepaid_charge { get; set; }
        public string op_has_been_transmitted { get; set; }
        public string op_transfer_trx { get; set; }
        /// <summary>
        /// The three tier_disc_bit properties are strings, not bits or bools, so each can hold any
        /// text rather than only a 0 or 1.
        /// </summary>
        public string op_tier_disc_bit1 { get; set; }
        public string op_tier_disc_bit2 { get; set; }
        public string op_tier_disc_bit3 { get; set; }
        public string op_pos_trx { get; set; }
        public string op_disputed { get; set; }
        public string op_freight_taxable { get; set; }
        public string op_labor_taxable { get; set; }
        public string op_late_charge { get; set; }
        public string op_special_applied_amounts { get; set; }
        public string op_applies_to_finance_charge { get; set; }
        public string op_has_appeared_on_rdj { get; set; }
        public string op_reference { get; set; }
        public string op_gasboy_card_number { get; set; }
        public int? op_gasboy_vehicle_number { get; set; }
        /// <summary>
        /// Quantity and price for these gasboy properties are strings, unlike the decimal? amounts
        /// below, so no numeric parsing or rounding happens on them.
        /// </summary>
        public string op_gasboy_item_qty { get; set; }
        public string op_gasboy_um { get; set; }
        public string op_gasboy_item_price { get; set; }
        public string op_gasboy_product_code { get; set; }
        public string op_gasboy_pump_number { get; set; }
        public NullableDateTime op_gasboy_trans_date { get; set; }
        public string op_gasboy_trans_num { get; set; }
        public string op_code_1 { get; set; }
        public string op_code_2 { get; set; }
        public string op_code_3 { get; set; }
        public string op_code_4 { get; set; }
        public string op_tax_code { get; set; }
        public string op_salesperson_no { get; set; }
        /// <summary>
        /// The merchandise, tax, freight, labor and core amounts that follow are stored separately;
        /// op_net_total_amount is not summed from them, so each has to be set on its own.
        /// </summary>
        public decimal? op_taxable_merchandise { get; set; }
        public decimal? op_non_taxable_merchandise { get; set; }
        public decimal? op_sales_tax { get; set; }
        public decimal? op_terms_discount { get; set; }
        public decimal? op_taxable_non_merchandise { get; set; }
        public decimal? op_non_tax_non_merchandise { get; set; }
        public decimal? op_freight_amount { get; set; }
        public decimal? op_labor_amount { get; set; }
        public decimal? op_cost_of_goods_amount { get; set; }
        public decimal? op_commission_amount { get; set; }
        public decimal? op_cash_tendered { get; set; }
        public decimal? op_ntx_freight_amount { get; set; }
        public decimal? op_ntx_labor_amount { get; set; }
        public decimal? op_core_amount { get; set; }
        public decimal? op_ntx_core_amount { get; set; }
        public decimal? op_payment_amount { get; set; }
        public decimal? op_discount_taken_amount { get; set; }
        public decimal? op_writeoff_amount { get; set; }
        public decimal? op_pos_discount_taken { get; set; }
        /// <summary>
        /// op_writeoff_amount and its numbered siblings _2 through _6 make six separate properties,
        /// not a collection.
        /// </summary>
        public decimal? op_writeoff_amount_2 { get; set; }
        public decimal? op_writeoff_amount_3 { get; set; }
        public decimal? op_writeoff_amount_4 { get; set; }
        public decimal? op_writeoff_amount_5 { get; set; }
        public decimal? op_writeoff_amount_6 { get; set; }
        public decimal? op_check_amount { get; set; }
        public decimal? op_finance_charge_amount { get; set; }
        public decimal? op_past_due_amount { get; set; }
        public decimal? op_balance_forward_amount { get; set; }
        public decimal? op_bf_finance_charges { get; set; }
        public decimal? op_net_total_amount { get; set; }
        public string op_where_from_flag { get; set; }
        public string op_tender_type { get; set; }
        public decimal? op_trade_discount { get; set; }
        public decimal? op_original_terms_discount { get; set; }
        public int? op_terminal_number { get; set; }
        public NullableDateTime op_deemed_paid_date { get; set; }
        public string op_paid_status { get; set; }
        public NullableDateTime op_rev_trx_create_dt { get; set; }
        public decimal? op_orig_tax_amount { get; set; }
        /// <summary>
        /// Each of the three alternate tender slots pairs a string type with a decimal? amount, but
        /// nothing ties them together, so an amount can be set while its type stays null.
        /// </summary>
        public string op_alt_tend_type_1 { get; set; }
        public decimal? op_alt_tend_amount_1 { get; set; }
        public string op_alt_tend_type_2 { get; set; }
        public decimal? op_alt_tend_amount_2 { get; set; }
        public string op_alt_tend_type_3 { get; set; }
        public decimal? op_alt_tend_amount_3 { get; set; }
        public string op_writeoff_store { get; set; }
        public string op_writeoff_dept { get; set; }
        public string op_child_of_a_split_trx_fg { get; set; }
        public string op_original_trx_no { get; set; }
        public string op_clerk { get; set; }
        public string op_jrnl_no { get; set; }
        public NullableDateTime op_rpwp_date { get; set; }
        public string op_rpwp_finalized { get; set; }
        public string op_terms_code { get; set; }
        public NullableDateTime op_discount_date { get; set; }
        public string op_williams_been_thru_rdj { get; set; }
        public NullableDateTime op_db_update_datetime { get; set; }
    }
}
