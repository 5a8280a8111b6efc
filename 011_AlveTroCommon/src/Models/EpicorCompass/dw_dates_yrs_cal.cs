/*
 * Holds one calendar year as an int, unlike the string fiscal year.
 */
namespace AlveTro.Common.Models.EpicorCompass
{
    public class dw_dates_yrs_cal
    {
        public int dwcyr_year { get; set; }
    }
}
