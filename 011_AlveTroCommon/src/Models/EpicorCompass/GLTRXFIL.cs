/*
 * Holds one general ledger transaction row: company, account, date, time and posting time, amount,
 * source and reference. It adds vendor, invoice, voucher, check, bank and purchase order details,
 * original and posting dates, the user and an update timestamp. The first five members are
 * declared without ?, and the rest are nullable.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass
{
    public class GLTRXFIL
    {
        public string gl_trx_company { get; set; }
        public string gl_trx_account_no { get; set; }
        public NullableDateTime gl_trx_date { get; set; }
        /// <summary>
        /// gl_trx_time is an int while gl_trx_posting_time is a string, so comparing the two needs
        /// one of them converted first.
        /// </summary>
        public int gl_trx_time { get; set; }
        public string gl_trx_posting_time { get; set; }
        public decimal? gl_trx_amount { get; set; }
        public string? gl_trx_source { get; set; }
        public string? gl_trx_reference { get; set; }
        public string? gl_trx_consolidation_flag { get; set; }
        public string? gl_trx_vendor_code { get; set; }
        public string? gl_trx_vendor_name { get; set; }
        public string? gl_trx_xfer_to_bank_rec { get; set; }
        public string? gl_trx_invoice_number { get; set; }
        public int? gl_trx_voucher_number { get; set; }
        /// <summary>
        /// The check number is long? while the voucher and control numbers are int?, so a check
        /// number beyond the int range fits here but would not fit in those.
        /// </summary>
        public long? gl_trx_check_number { get; set; }
        public string? gl_trx_bank_code { get; set; }
        public string? gl_trx_po_number { get; set; }
        public int? gl_trx_control_number { get; set; }
        public NullableDateTime gl_trx_original_date { get; set; }
        public NullableDateTime gl_trx_orig_fs_date { get; set; }
        public string? gl_trx_orig_fs_store { get; set; }
        public string? gl_trx_voucher_ref { get; set; }
        public NullableDateTime gl_trx_posting_date { get; set; }
        public string? gl_trx_user { get; set; }
        public NullableDateTime gl_trx_db_update_datetime { get; set; }
    }
}
