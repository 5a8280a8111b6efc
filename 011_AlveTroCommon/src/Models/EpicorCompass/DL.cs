/*
 * Holds one DL record as a mutable property bag with no methods or validation, each value nullable
 * and unset until assigned.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass
{
    public class DL
    {
        public string? dl_issuer_id { get; set; }
        public string? dl_id { get; set; }
        public string? dl_cust_name { get; set; }
        public string? dl_cust_addr_1 { get; set; }
        public string? dl_cust_addr_2 { get; set; }
        public string? dl_cust_city { get; set; }
        public string? dl_cust_state { get; set; }
        public string? dl_cust_zip { get; set; }
        public string? dl_cust_phone_no { get; set; }
        public NullableDateTime dl_date_record_added { get; set; }
        public string? dl_returns_eligible_fg { get; set; }
        public string? dl_returns_elig_changed_reason { get; set; }
        public string? dl_last_update_clerk { get; set; }
        public int? dl_last_update_terminal { get; set; }
        /// <summary>
        /// The last update is split between a NullableDateTime date and a separate string time;
        /// nothing here keeps dl_last_update_date and dl_last_update_time consistent.
        /// </summary>
        public NullableDateTime dl_last_update_date { get; set; }
        public string? dl_last_update_time { get; set; }
        public NullableDateTime dl_db_update_datetime { get; set; }
    }
}
