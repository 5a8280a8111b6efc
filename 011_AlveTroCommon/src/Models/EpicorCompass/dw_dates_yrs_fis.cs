/*
 * Holds one fiscal year as a string, unlike the int calendar year.
 */
namespace AlveTro.Common.Models.EpicorCompass
{
    public class dw_dates_yrs_fis
    {
        public string dwfyr_year { get; set; }
    }
}
