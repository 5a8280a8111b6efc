/*
 * Represents one row of transaction data, with fields that include card type, amount, approval
 * code and store, as mutable properties that mirror SQL columns one to one, with no logic or
 * validation. Dates are NullableDateTime values while the matching times are separate nvarchar(8)
 * strings, so a full timestamp needs both properties.
 */
using System;
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass
{
    public class CAD
    {
        public NullableDateTime cad_business_date { get; set; } // date
        public string cad_business_time { get; set; } // nvarchar(8)
        /// <summary>
        /// These two ints are non-nullable, so an unset value is 0. The nullable cad_seq_number
        /// below is a separate property.
        /// </summary>
        public int cad_inverted_seq_number { get; set; } // int
        public int cad_eagle_terminal_number { get; set; } // int
        public NullableDateTime cad_date_added { get; set; } // date
        public string cad_time_added { get; set; } // nvarchar(8)
        public int? cad_seq_number { get; set; } // int
        /// <summary>
        /// The single-character flags are strings, not bools, so callers compare text and must
        /// allow for null.
        /// </summary>
        public string cad_status_flag { get; set; } // nvarchar(1)
        public string cad_trans_type { get; set; } // nvarchar(10)
        public string cad_entry_method_flag { get; set; } // nvarchar(5)
        public string cad_online_offline_flag { get; set; } // nvarchar(1)
        public string cad_card_cust_present_flag { get; set; } // nvarchar(1)
        public string cad_approval_flag { get; set; } // nvarchar(1)
        /// <summary>
        /// A non-nullable Guid, so this property can never be null, unlike the string fields around
        /// it.
        /// </summary>
        public Guid cad_transaction_id { get; set; } // uniqueidentifier
        public string cad_merchant_id { get; set; } // nvarchar(20)
        public string cad_last_4_acct_number { get; set; } // nvarchar(16)
        public string cad_expire_date { get; set; } // nvarchar(4)
        public string cad_invoice_number { get; set; } // nvarchar(30)
        /// <summary>
        /// numeric(16,4) allows 12 digits before the point and 4 after, e.g. 25.5000. It is
        /// nullable, so a missing amount can be told apart from 0.
        /// </summary>
        public decimal? cad_trans_amount { get; set; } // numeric(16,4)
        public string cad_approval_code { get; set; } // nvarchar(10)
        public string cad_batch_number { get; set; } // nvarchar(10)
        public string cad_card_type { get; set; } // nvarchar(2)
        public string cad_cashier_id { get; set; } // nvarchar(4)
        public string cad_store { get; set; } // nvarchar(8)
        public string cad_avs_result_code { get; set; } // nvarchar(2)
        public string cad_promotion_code { get; set; } // nvarchar(30)
        public string cad_reference_number { get; set; } // nvarchar(30)
        public string cad_reference_detail { get; set; } // nvarchar(30)
        public string cad_host_reference { get; set; } // nvarchar(30)
        /// <summary>
        /// Both award counts are int?, so no award can be told apart from an award of 0.
        /// </summary>
        public int? cad_base_award { get; set; } // int
        public int? cad_bonus_award { get; set; } // int        
        public NullableDateTime cad_db_update_datetime { get; set; } // datetime       
    }
}
