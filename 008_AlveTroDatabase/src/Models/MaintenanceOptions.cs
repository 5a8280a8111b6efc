/*
 * Flags choosing the maintenance steps to run; each defaults to false, so a new instance selects
 * none.
 */
namespace AlveTro.Database.Models;

public class MaintenanceOptions
{
    public bool RebuildIndexes { get; set; }
    public bool UpdateStatistics { get; set; }
    public bool CleanupOldData { get; set; }
    public bool CheckIntegrity { get; set; }
    public bool ShrinkDatabase { get; set; }
}
