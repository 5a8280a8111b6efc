/*
 * License states; Unknown is 0, so a default LicenseStatusType value reads as Unknown.
 */
namespace AlveTro.Common.Models
{
    public enum LicenseStatusType
    {
        Unknown,
        Expired,
        Valid
    }
}
