/*
 * Pairs an int quarter-hour number with its text description.
 */
namespace AlveTro.Common.Models.EpicorCompass
{
    public class dw_quarter_hours
    {
        public int dwqh_quarter_hour { get; set; }
        public string dwqh_description { get; set; }
    }
}
