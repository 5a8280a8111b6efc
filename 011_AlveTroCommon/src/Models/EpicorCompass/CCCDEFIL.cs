/*
 * Puts budget, FOB, ship-via, terms and bank code fields side by side in one flat row type, with
 * mcode_record_type as a one-character string beside them. Every property maps to the SQL column
 * named in its trailing comment.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass
{
    public class CCCDEFIL
    {
        public string mcode_record_type { get; set; } // nvarchar(1)
        public string mcode_codes_code { get; set; } // nvarchar(4)
        public string mcode_budget_code { get; set; } // nvarchar(2)
        public string mcode_budget_description { get; set; } // nvarchar(20)
        public string mcode_fob_code { get; set; } // nvarchar(3)
        public string mcode_fob_description { get; set; } // nvarchar(30)
        public string mcode_ship_via_code { get; set; } // nvarchar(4)
        public string mcode_ship_via_description { get; set; } // nvarchar(20)
        public string mcode_terms_code { get; set; } // nvarchar(2)
        public string mcode_terms_code_type { get; set; } // nvarchar(1)
        public string mcode_terms_code_description { get; set; } // nvarchar(20)
        /// <summary>
        /// Due days is kept as an nvarchar(20) string while discount days below is an int?, so the
        /// two can't be compared without parsing.
        /// </summary>
        public string mcode_terms_code_due_days { get; set; } // nvarchar(20)
        public int? mcode_terms_code_discount_days { get; set; } // int
        /// <summary>
        /// numeric(9,8) keeps one digit before the point and eight after, so values stay below 10,
        /// e.g. 0.02000000.
        /// </summary>
        public decimal? mcode_terms_code_discount_pct { get; set; } // numeric(9,8)
        public string mcode_bank_code { get; set; } // nvarchar(4)
        public string mcode_bank_code_description { get; set; } // nvarchar(30)
        public string mcode_bank_code_cash_acct_no { get; set; } // nvarchar(30)
        public decimal? mcode_bank_code_max_check_amt { get; set; } // numeric(12,2)
        /// <summary>
        /// bigint maps to long?, which is wider than the int? used for the other counts here.
        /// </summary>
        public long? mcode_bank_code_last_check_no { get; set; } // bigint
        public decimal? mcode_bank_code_last_bal_amt { get; set; } // numeric(12,2)
        public NullableDateTime mcode_db_update_datetime { get; set; } // datetime       
    }
}
