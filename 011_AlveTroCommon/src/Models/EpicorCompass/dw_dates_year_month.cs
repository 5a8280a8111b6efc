/*
 * Holds one year-month value as a string, not as a date.
 */
namespace AlveTro.Common.Models.EpicorCompass
{
    public class dw_dates_year_month
    {
        public string dwym_year_month { get; set; }
    }
}
