using System.Linq;
using System.Text.Json.Serialization;
using AlveTro.Common.JsonConverters;

namespace AlveTro.Common.Models
{
    public class ApplicationLicenseSettings
    {
        [JsonPropertyName("VendorID")]
        public int VendorID { get; set; }  // 0 = unregistered

        [JsonPropertyName("StoreNumber")]
        public string StoreNumber { get; set; } = string.Empty;


        /// <summary>
        /// The expiry date is stored encrypted. The default of 2000-01-01 makes a new instance
        /// count as expired until a real date is loaded.
        /// </summary>
        [JsonConverter(typeof(EncryptedDateTimeConverter))]
        [JsonPropertyName("ExpirationDate")]
        public DateTime ExpirationDate { get; set; } = new DateTime(2000, 1, 1);

        [JsonPropertyName("LastUpdated")]
        public DateTime LastUpdated { get; set; } = new DateTime(2000, 1, 1);


        /// <summary>
        /// 100	Silver (Software + Cloud, Single PC)	1 computer
        /// 200	Gold (Software + Cloud, Multi-PC)	multiple computers at same location
        /// 300	Platinum (from LicenseOptionValues, value %3 = 2)	same as Gold
        /// 

        /// XYY rule:
        ///- last 2 digits=stuff, first one is an int
        ///- first integer is PC count
        ///- 100 silver 1 1 2
        ///- 200 gold(3) - legacy…but yes
        ///- 300 platinum(different summary report)

        /// example 2003 platinum 3 (smaller summary report)
        /// 1xx 1
        /// 2xx 3 
        /// 3xx 2
        /// 
        /// 
        /// 
        /// Licence = Tenant
        /// </summary>
        [JsonPropertyName("LicenseStatusId")]
        public int? LicenseStatusId { get; set; }

        /// <summary>
        /// Compares against today's date, so a licence is still valid on its expiry date itself.
        /// </summary>
        [JsonIgnore]
        public bool IsValid => ExpirationDate >= DateTime.Now.Date;


        [JsonIgnore]
        public LicenseStatusType LicenseStatusType
        {
            get
            {
                // Compares against the current time, not the date, so on the expiry day (date at
                // midnight) this already reports Expired while IsValid is still true.
                return ExpirationDate > DateTime.Now ?
                    LicenseStatusType.Valid : LicenseStatusType.Expired;
            }
        }

        [JsonPropertyName("IsDemoStatus")]
        public bool IsDemoStatus { get; set; }

        /// <summary>
        /// StoreCount and PCCount are serialized encrypted, so they cannot be edited as plain
        /// numbers in the JSON.
        /// </summary>
        [JsonPropertyName("StoreCount")]
        [JsonConverter(typeof(EncryptedIntConverter))]
        public int StoreCount { get; set; } = 100;

        [JsonConverter(typeof(EncryptedIntConverter))]
        [JsonPropertyName("PCCount")]
        public int PCCount { get; set; } = 0;

        [JsonPropertyName("ApplicationVersionDetail")]
        public ApplicationVersionSetting ApplicationVersionDetail { get; set; } = default;

        [JsonPropertyName("Options")]
        public List<ApplicationLicenseOption> Options { get; set; } = new();

        [JsonPropertyName("LastUpdatedFromAPI")]
        public DateTime LastUpdatedFromAPI { get; set; } = new DateTime(2000, 1, 1);

        /// <summary>
        /// Returns the value of the first option with an exactly matching (case-sensitive) name, or
        /// null when there is no such option.
        /// </summary>
        public string OptionValue(string optionName)
        { 
            return Options.FirstOrDefault(x => x.OptionName == optionName)?.OptionValue;
        }
    }
}
