/*
 * Schedules one data-service job type: whether it is active and when it runs, as a CRON string
 * defaulting to "0 8 * * 2", which is 08:00 every Tuesday in five-field cron. Under
 * Newtonsoft.Json the job type is written as its enum name, and the derived DataServiceJobName is
 * left out.
 */
using AlveTro.Common.Enums;
using Newtonsoft.Json.Converters;
using JsonConverterAttribute = Newtonsoft.Json.JsonConverterAttribute;
using JsonIgnoreAttribute = Newtonsoft.Json.JsonIgnoreAttribute;

namespace AlveTro.Common.Models;

public class DataServiceJobSchedule {

    private string _cron = "0 8 * * 2";

    [JsonConverter(typeof(StringEnumConverter))]
    public DataServiceJobType DataServiceJobType { get; set; } = default;

    [JsonIgnore]
    public string DataServiceJobName { get => DataServiceJobType.ToString(); }
    public bool Active { get; set; }
    public string CRON { get => _cron; set => _cron = value; }
}
