/*
 * Says whether a cloud backup holds strategy data or a database.
 */
namespace AlveTro.Common.Enums
{
    public enum CloudBackupType
    {
        Strategy,
        Database
    }
}
