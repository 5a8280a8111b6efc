/*
 * Holds one flat record of eov_-prefixed values as auto-properties, with no logic or validation.
 * The date is a NullableDateTime while the time is kept apart as a string, and money amounts are
 * nullable decimals so a missing amount stays distinct from zero. System is imported for the Guid
 * type of eov_activity.
 */
using System;
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass
{
    /// <summary>
    /// Mutable holder; only eov_terminal_id and eov_activity are non-nullable value types, and
    /// every other field can be null.
    /// </summary>
    public class EOV
    {
        public NullableDateTime eov_date { get; set; }
        /// <summary>
        /// The time is text, separate from eov_date, so combining the two is left to the caller,
        /// and no format is enforced.
        /// </summary>
        public string eov_time { get; set; }
        public string eov_store { get; set; }
        public string eov_clerk { get; set; }
        /// <summary>
        /// Non-nullable int, so an unset instance reads 0 rather than null.
        /// </summary>
        public int eov_terminal_id { get; set; }
        public string eov_finalize_flag { get; set; }
        public string eov_signon { get; set; }
        public string eov_trx_type { get; set; } 
        /// <summary>
        /// Guid is a value type, so this property is never null. An unset instance holds the
        /// default Guid.
        /// </summary>
        public Guid eov_activity { get; set; }
        public string eov_remote_signon_ind_flag { get; set; }
        /// <summary>
        /// Transaction number is a string, so leading zeros are kept and it is not compared
        /// numerically.
        /// </summary>
        public string eov_trx_number { get; set; }
        public string eov_cust_number { get; set; }
        /// <summary>
        /// Nullable int job number, while eov_cust_number is a string; the two numbers use
        /// different types.
        /// </summary>
        public int? eov_job_number { get; set; }
        public string eov_cust_name { get; set; }
        public string eov_job_name { get; set; }
        /// <summary>
        /// Nullable decimal amount; null marks no amount, distinct from 0.00.
        /// </summary>
        public decimal? eov_trxn_amount { get; set; }
        public string eov_auth_to_charge { get; set; }
        public string eov_phone_number { get; set; }
        /// <summary>
        /// Nullable decimal percentage. This class does not define whether it holds a fraction or a
        /// whole-number percent.
        /// </summary>
        public decimal? eov_trade_disc_pct { get; set; }
        /// <summary>
        /// Actual and standard price and cost are four independent nullable decimals; nothing here
        /// derives one from another.
        /// </summary>
        public decimal? eov_actual_price { get; set; }
        public decimal? eov_std_price { get; set; }
        public decimal? eov_actual_cost { get; set; }
        public decimal? eov_std_cost { get; set; }
        public decimal? eov_deposit_amount { get; set; }
        public decimal? eov_check_amount { get; set; }
        public decimal? eov_over_credit_limit { get; set; }
        public string eov_sku { get; set; }
        /// <summary>
        /// The reason code and its description are stored side by side, and neither is looked up
        /// from the other here.
        /// </summary>
        public string eov_price_ovr_reason_code { get; set; }
        public string eov_price_ovr_reason_code_desc { get; set; }
        /// <summary>
        /// Single NullableDateTime with no separate time string, unlike eov_date and eov_time.
        /// </summary>
        public NullableDateTime eov_db_update_datetime { get; set; }
    }
}
