/*
 * Pairs an int day-of-week number with a day name string.
 */
namespace AlveTro.Common.Models.EpicorCompass
{
    public class dw_dates_days
    {
        public int dwday_dayofweek { get; set; }

        public string dwday_day_name { get; set; }
    }
}
