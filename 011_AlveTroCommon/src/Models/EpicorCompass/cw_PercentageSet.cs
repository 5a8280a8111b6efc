/*
 * Holds one percentage for each set name and short store, with no range check on the value.
 */
namespace AlveTro.Common.Models.EpicorCompass
{
    public class cw_PercentageSet
    {
        public string SetName { get; set; }
        public string ShortStore { get; set; }
        public decimal? Percentage { get; set; }
    }
}
