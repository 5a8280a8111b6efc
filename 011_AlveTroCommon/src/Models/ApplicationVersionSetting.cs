/*
 * Carries a version string, empty by default, and an optional release date for JSON.
 */
using System.Text.Json.Serialization;

namespace AlveTro.Common.Models
{
    public class ApplicationVersionSetting
    {
        [JsonPropertyName("Version")]
        public string Version { get; set; } = string.Empty;

        [JsonPropertyName("ReleaseDate")]
        public DateTime? ReleaseDate { get; set; }
    }
}
