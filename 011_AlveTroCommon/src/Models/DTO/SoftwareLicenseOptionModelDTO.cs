/*
 * Holds one license option as a name and string value pair.
 */
namespace AlveTro.Common.Models.DTO
{
    [Serializable()]
    public class SoftwareLicenseOptionModelDTO
    {
        public string OptionName { get; set; }
        public string OptionValue { get; set; }
    }
}
