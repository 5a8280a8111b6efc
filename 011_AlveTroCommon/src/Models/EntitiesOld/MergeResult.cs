/*
 * Counts the rows a merge inserted, updated and deleted for one table; a null count is distinct
 * from zero.
 */
namespace AlveTro.Common.Models.EntitiesOld;

public class MergeResult
{
    public string TableName { get; set; } = null!;

    public int? Inserted { get; set; }

    public int? Updated { get; set; }

    public int? Deleted { get; set; }

    public DateTime MergeDate { get; set; }
}
