/*
 * Exposes two static read-only properties that each return a fixed literal string, one for a
 * license name and one for a key.
 */
namespace AlveTro.Common.Models
{
    public class FenteBexettings
    {
        public static string ZLicenseName
        {
            get
            {
                return "YOUR_ZLICENSE_NAME";
            }
        }
        public static string ZLicenseKey
        {
            get
            {
                return "YOUR_ZLICENSE_KEY";
            }
        }
    }
}
