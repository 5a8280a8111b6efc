/*
 * Holds one int day-of-month value, which reads as 0 when unset.
 */
namespace AlveTro.Common.Models.EpicorCompass
{
    public class dw_dates_mth_days
    {
        public int dwmdy_day_of_month { get; set; }
    }
}
