/*
 * Holds one alert rule as auto-properties with no logic: two classification name-value pairs, a
 * scope pair, a low and a high bound, and three alert-type strings. Active is a bool?, so a null
 * value counts as neither active nor inactive.
 */
namespace AlveTro.Common.Models.EpicorCompass
{
    public class cba_Alerts
    {
        public string Type { get; set; }
        public string Classification1 { get; set; }
        public string Classification1Value { get; set; }
        public string Classification2 { get; set; }
        public string Classification2Value { get; set; }
        public string Store { get; set; }
        public string Scope { get; set; }
        public string ScopeValue { get; set; }
        public bool? Active { get; set; }
        public int? LowValue { get; set; }
        public int? HighValue { get; set; }
        public string LowAlertType { get; set; }
        public string MidAlertType { get; set; }
        public string HighAlertType { get; set; }
    }
}
