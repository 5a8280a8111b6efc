using Newtonsoft.Json;
namespace AlveTro.Common.Models.DTO
{
    [Serializable()]
    public class SoftwareLicenseDetailModelDTO
    {
        public string StoreNumber { get; set; }
        public int VendorID { get; set; }
        public DateTime ExpirationDate { get; set; }
        public DateTime LastUpdated { get; set; } = DateTime.Now;
        public int StoreCount { get; set; }
        public int PCCount { get; set; }
        public List<SoftwareLicenseOptionModelDTO> Options { get; set; }
        public int OrganizationId { get; set; }
        public string ErrorText { get; set; }
        public bool IsServiceError { get; set; }
        /// <summary>
        /// Is only returned for the Applications grid
        /// </summary>
        public bool IsValid
        {
            // Compares only against today's date, so a license expiring today still counts as
            // valid.
            get { return ExpirationDate >= DateTime.Now.Date ? true : false; }
        }

        /// <summary>
        /// Is only returned for the Applications grid
        /// </summary>
        public string LicenseStatus
        {
            // Unlike IsValid, this compares against the current time. So on its expiry day a
            // license can read EXPIRED while IsValid is still true. If LastUpdated is more than 30
            // days old, the status becomes CONNECT even when the license has not expired.
            get
            {
                // is greater than today, default to success however; if the LastUpdated is older than 30 days, they need to connect
                if (ExpirationDate > DateTime.Now)
                {
                    // if updated recently
                    if (LastUpdated > DateTime.Now.AddDays(-30)) return "SUCCESS";
                    // if not updated recently
                    else return "CONNECT";
                }
                else return "EXPIRED";
            }
        }

        public RSApplicationVersionDTO? ApplicationVersionDetail { get; set; }
        public int? LicenseStatusId { get; set; }
        public bool IsDemoStatus { get; set; }
        public DateTime LastUpdatedFromAPI { get; set; }

        /// <summary>
        /// Returns the first option whose name matches exactly, case-sensitive. It returns null
        /// when Options is null or empty, or when no option matches.
        /// </summary>
        public string? OptionValue(string optionName)
        {
            if (Options != null && Options.Count > 0)
            {
                var option = Options.Where(x => x.OptionName == optionName).FirstOrDefault();
                if (option != null) { return option.OptionValue; }
            }
            return null;
        }
    }
}
