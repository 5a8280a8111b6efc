/*
 * Holds one forecast's settings: name, item set, period start and end, safety stock percentage,
 * store group and booked flag. Its ForecastId is spelled ForecastID in cw_BookedForecasts and
 * cw_ForecastItems, which matters to any case-sensitive name matching.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass
{
    public class cw_Forecast
    {
        public int ForecastId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string ItemSet { get; set; }
        public NullableDateTime PeriodStart { get; set; }
        public NullableDateTime PeriodEnd { get; set; }
        public int? SafetyStockPercentage { get; set; }
        public string StoreGroup { get; set; }
        public bool? Booked { get; set; }
    }
}
