/*
 * Pairs an int hour value with a description string.
 */
namespace AlveTro.Common.Models.EpicorCompass
{
    public class dw_hours
    {
        public int dwhs_hour { get; set; }

        public string dwhs_description { get; set; }
    }
}
