/*
 * Carries one flat record of transaction, customer and item values as public get/set properties
 * with no logic, so other code fills an instance, reads it and passes it on. The vi_prime_ store,
 * date, time, terminal, transaction and line fields lead, and a database update stamp closes the
 * record; nothing in the class checks or links its values.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass
{
    public class VI
    {
        public string vi_prime_store { get; set; }
        /// <summary>
        /// NullableDateTime comes from the AlveTro.Models.EpicorCompass namespace, so the
        /// using directive above must stay even though this file's namespace differs.
        /// </summary>
        public NullableDateTime vi_prime_trx_date { get; set; }
        /// <summary>
        /// Time of day is a string kept apart from the date property, so combining the two into one
        /// moment is left to the reader, in whatever format the filler supplied.
        /// </summary>
        public string vi_prime_trx_time { get; set; }
        /// <summary>
        /// These three ints are the only non-nullable value properties in VI; an unset one reads as
        /// 0 rather than null, so a real 0 cannot be told apart from a missing number.
        /// </summary>
        public int vi_prime_terminal_number { get; set; }
        public int vi_prime_trans_no { get; set; }
        public int vi_prime_trans_line_no { get; set; }
        public NullableDateTime vi_date_added_or_last_updated { get; set; }
        public string vi_sku_inq_key_store_no { get; set; }
        public string vi_item_number { get; set; }
        public string vi_customer_inq_key_cust_no { get; set; }
        public int? vi_customer_inq_key_job_no { get; set; }
        public string vi_voided_type_flag { get; set; }
        public string vi_transaction_type { get; set; }
        public int? vi_number_of_detail_lines { get; set; }
        public string vi_clerk { get; set; }
        public string vi_customer_name { get; set; }
        public string vi_void_reason { get; set; }
        /// <summary>
        /// Money and percent values use decimal?, so null means no value while 0 is a real zero,
        /// and decimal keeps base-ten amounts such as 0.10 exact.
        /// </summary>
        public decimal? vi_transaction_total { get; set; }
        public decimal? vi_total_at_cost { get; set; }
        public decimal? vi_total_sales_tax { get; set; }
        public decimal? vi_total_trade_discount { get; set; }
        public decimal? vi_total_immed_terms_disc { get; set; }
        public decimal? vi_total_discount { get; set; }
        public decimal? vi_total_discount_percent { get; set; }
        public NullableDateTime vi_qr_date { get; set; }
        public string vi_qr_time { get; set; }
        public string vi_qr_store { get; set; }
        /// <summary>
        /// Unlike the int vi_prime_trans_no, this transaction number is a string, so comparing the
        /// two needs an explicit conversion.
        /// </summary>
        public string vi_qr_trans_no { get; set; }
        public string vi_item_description { get; set; }
        public string vi_item_department { get; set; }
        public decimal? vi_retail_price { get; set; }
        public string vi_selling_um { get; set; }
        public string vi_pricing_um { get; set; }
        public string vi_stocking_um { get; set; }
        public decimal? vi_desired_gross_profit { get; set; }
        public string vi_line_return_type { get; set; }
        public string vi_promo_discount { get; set; }
        public string vi_manual_price_override { get; set; }
        public string vi_manual_cost_override { get; set; }
        public decimal? vi_gross_profit_percent { get; set; }
        public decimal? vi_qty_selling_units { get; set; }
        public decimal? vi_actual_selling_price { get; set; }
        public decimal? vi_item_cost_selling_units { get; set; }
        public decimal? vi_item_extension { get; set; }
        public decimal? vi_cost_extension { get; set; }
        public string vi_location_code { get; set; }
        public NullableDateTime vi_db_update_datetime { get; set; }
    }
}
