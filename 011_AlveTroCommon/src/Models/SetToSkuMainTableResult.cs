/*
 * Reports a main table name, updated SKU count and target-SKU-found flag.
 */
namespace AlveTro.Common.Models;

public class SetToSkuMainTableResult
{
    public string mainTableName { get; set; }
    public int SkusUpdated { get; set; }
    public bool TargetSkuFound { get; set; }


}
