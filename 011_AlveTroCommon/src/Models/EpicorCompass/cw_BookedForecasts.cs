/*
 * Holds one booked quantity per item, store group, week and forecast; ForecastQty is a
 * non-nullable int, unlike the int? quantities in cw_ForecastItems.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass
{
    public class cw_BookedForecasts
    {
        public string ItemNumber { get; set; }
        public string StoreGroup { get; set; }
        public NullableDateTime Week { get; set; }
        public int ForecastID { get; set; }
        public int ForecastQty { get; set; }
    }
}
