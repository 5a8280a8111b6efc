using Newtonsoft.Json;

namespace AlveTro.Common.Models
{
    /// <summary>
    /// A named connection string kept as JSON in a global file config value.
    /// </summary>
    public class RSConnectionStringSetting
    {
        public string Name { get; set; }

        public string ConnectionString { get; set; }

        /// <summary>
        /// Reads a setting from its stored JSON; empty text gives null.
        /// </summary>
        public static RSConnectionStringSetting FromJSONString(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }

            return JsonConvert.DeserializeObject<RSConnectionStringSetting>(json);
        }
    }
}
