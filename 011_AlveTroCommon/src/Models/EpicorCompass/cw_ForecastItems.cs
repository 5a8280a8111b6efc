/*
 * Holds three int? quantities, LLYQty, LYQty and TYQty, for one forecast, week, store group and
 * item; an unset quantity reads null, not 0.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass
{
    public class cw_ForecastItems
    {
        public int ForecastID { get; set; }
        public NullableDateTime Week { get; set; }
        public string StoreGroup { get; set; }
        public string ItemNumber { get; set; }
        public int? LLYQty { get; set; }
        public int? LYQty { get; set; }
        public int? TYQty { get; set; }
    }
}
