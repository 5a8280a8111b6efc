/*
 * Pairs an int week number with its weekofyear string form.
 */
namespace AlveTro.Common.Models.EpicorCompass
{
    public class dw_dates_weeks
    {
        public int dwwk_week { get; set; }

        public string dwwk_weekofyear { get; set; }
    }
}
