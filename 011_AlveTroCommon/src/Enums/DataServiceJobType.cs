/*
 * Names data-service job kinds; UpdateDataJob is its only member.
 */
namespace AlveTro.Common.Enums
{
    public enum DataServiceJobType
    {
        UpdateDataJob
    }
}
