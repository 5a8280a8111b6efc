/*
 * Holds one named license option as a JSON name/value pair; both start as empty strings, and the
 * value is written and read through EncryptedStringConverter.
 */
using System.Text.Json.Serialization;
using AlveTro.Common.JsonConverters;

namespace AlveTro.Common.Models
{
    public class ApplicationLicenseOption
    {
        [JsonPropertyName("OptionName")]
        public string OptionName { get; set; } = string.Empty;


        /// <summary>
        /// Value is encrypted when serialized to JSON
        /// </summary>
        [JsonPropertyName("OptionValue")]
        [JsonConverter(typeof(EncryptedStringConverter))]
        public string OptionValue { get; set; } = string.Empty;
    }
}
