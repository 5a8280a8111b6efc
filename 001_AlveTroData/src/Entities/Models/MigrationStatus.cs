/*
 * Marks a migration's state: not yet begun, or nothing pending.
 */
namespace AlveTro.Data.Entities.Models
{
    public enum MigrationStatus
    {
        NotStarted,
        NothingToMigrate

    }
}
