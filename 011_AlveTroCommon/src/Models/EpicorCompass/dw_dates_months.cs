/*
 * Pairs an int month number with its month name string.
 */
namespace AlveTro.Common.Models.EpicorCompass
{
    public class dw_dates_months
    {
        public int dwmth_month { get; set; }

        public string dwmth_month_name { get; set; }
    }
}
