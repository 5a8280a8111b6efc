/*
 * Holds one card transaction row: card number, transaction date, time and auth code, then nullable
 * store, clerk, terminal, amount, entry method, status, points, adjustment and note details, and
 * an update timestamp. The card number is a string like GCH.gch_card_number.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlveTro.Models.EpicorCompass;


namespace AlveTro.Common.Models.EpicorCompass
{
    public class GCD
    {
        /// <summary>
        /// gcd_card_number, gcd_trans_time and gcd_auth_code are declared without ?. The two ints
        /// read 0 on a new instance rather than null, so a real 0 cannot be told apart from an
        /// unset value.
        /// </summary>
        public string gcd_card_number { get; set; }
        public NullableDateTime gcd_trans_date { get; set; }
        public int gcd_trans_time { get; set; }
        public int gcd_auth_code { get; set; }
        public string? gcd_transaction_store { get; set; }
        public string? gcd_transaction_clerk { get; set; }
        public int? gcd_transaction_term { get; set; }
        public string? gcd_transaction_nmbr { get; set; }
        public string? gcd_transaction_type { get; set; }
        public decimal? gcd_transaction_amt { get; set; }
        public string? gcd_card_entry_method { get; set; }
        public string? gcd_roa_deposit_tender { get; set; }
        public decimal? gcd_gciface_amt { get; set; }
        public string? gcd_gciface_status_flag { get; set; }
        public int? gcd_points_converted { get; set; }
        public string? gcd_adjustment_type { get; set; }
        public string? gcd_note { get; set; }
        public NullableDateTime gcd_db_update_datetime { get; set; }
    }
}
