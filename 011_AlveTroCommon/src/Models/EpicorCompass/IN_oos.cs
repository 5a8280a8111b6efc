/*
 * Holds one oos_ row for a sku and store: an interval string, start and end dates, and int? counts
 * of days out, incidents and negative incidents, each null until set.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass
{
    public class IN_oos
    {
        public string oos_sku { get; set; }
        public string oos_store { get; set; }
        public string oos_interval { get; set; }
        public NullableDateTime oos_end_date { get; set; }
        public NullableDateTime oos_start_date { get; set; }
        public int? oos_days_out { get; set; }
        public int? oos_incidents { get; set; }
        public int? oos_neg_incidents { get; set; }
    }
}
