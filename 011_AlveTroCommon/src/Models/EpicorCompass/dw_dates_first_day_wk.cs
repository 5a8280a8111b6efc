/*
 * Holds a single first-day-of-week date, typed as NullableDateTime.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass
{
    public class dw_dates_first_day_wk
    {
        public NullableDateTime dwfdw_firstdayofweek { get; set; }
    }
}
