/*
 * Holds one record of ih_-prefixed values as public auto-properties with no logic, so fields can
 * be set and read in any order and nothing is validated. Dates use NullableDateTime, brought in by
 * this using directive, while quantities, costs and percentages are nullable decimals so an absent
 * value stays null rather than zero.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass
{
    public class IH
    {
        public string ih_vendor { get; set; }
        public string ih_sku { get; set; }
        public string ih_store { get; set; }
        public NullableDateTime ih_invert_date { get; set; }
        /// <summary>
        /// Unlike the nullable numbers, this int defaults to 0 when never assigned, so an unset
        /// sequence number cannot be told apart from a real 0.
        /// </summary>
        public int ih_sequence_number { get; set; }
        public string ih_backorder_status { get; set; }
        public string ih_po_number { get; set; }
        public string ih_ref { get; set; }
        public string ih_um { get; set; }
        public string ih_invoice_no { get; set; }
        public decimal? ih_qty_on_hand { get; set; }
        public decimal? ih_quantity_ordered { get; set; }
        public decimal? ih_quantity_received { get; set; }
        public decimal? ih_cost { get; set; }
        public NullableDateTime ih_due_date { get; set; }
        public NullableDateTime ih_created_date { get; set; }
        public decimal? ih_last_received_freight { get; set; }
        public decimal? ih_last_landed_cost { get; set; }
        public decimal? ih_original_repl_cost { get; set; }
        public string ih_buyer { get; set; }
        public NullableDateTime ih_second_release_date { get; set; }
        public string ih_cost_discount_code { get; set; }
        public decimal? ih_discount_percent { get; set; }
        public int? ih_line_number { get; set; }
        public string ih_order_type { get; set; }
        public string ih_adder_type { get; set; }
        public NullableDateTime ih_db_update_datetime { get; set; }
    }
}
