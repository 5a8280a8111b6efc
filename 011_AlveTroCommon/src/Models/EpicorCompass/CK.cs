/*
 * Mirrors one row that pairs a bankcard or check amount with its store, terminal, journal,
 * customer and order references. The properties only carry values and do no checking.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass
{
    public class CK
    {
        public string ck_store_number { get; set; } // nvarchar(8)
        public string ck_bankcard_check_code { get; set; } // char(1)
        /// <summary>
        /// Both ints are non-nullable and read as 0 when unset. The later job and order numbers are
        /// int? and may be null.
        /// </summary>
        public int ck_bankcard_check_code_seq_no { get; set; } // int
        public int ck_terminal_number { get; set; } // int
        public string ck_journal_number { get; set; } // char(4)
        public decimal? ck_bankcard_check_amount { get; set; } // numeric(12,2)
        public string ck_bankcard_number { get; set; } // char(20)
        public int? ck_check_number { get; set; } // int
        public string ck_check_aba_no { get; set; } // nvarchar(20)
        public string ck_transaction_type { get; set; } // nvarchar(1)
        public string ck_customer_number { get; set; } // char(15)
        public int? ck_job_number { get; set; } // int
        public string ck_order_store_number { get; set; } // nvarchar(8)
        public int? ck_order_number { get; set; } // int
        /// <summary>
        /// Creation date and time are split. The date is NullableDateTime and the time is an
        /// nvarchar(6) string, shorter than the nvarchar(8) times in CAD.
        /// </summary>
        public NullableDateTime ck_creation_date { get; set; } // date
        public string ck_creation_time { get; set; } // nvarchar(6)
        public NullableDateTime ck_db_update_datetime { get; set; } // datetime       
    }
}
