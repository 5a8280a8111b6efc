namespace AlveTro.Services;

/// <summary>
/// Summary information for a list item (backup file, strategy group, etc.)
/// </summary>
public class BackupItemSummary
{
    /// <summary>
    /// Display name of the item
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Number of strategy steps
    /// </summary>
    public int StepCount { get; set; }

    /// <summary>
    /// Number of custom groups
    /// </summary>
    public int CustomGroupCount { get; set; }

    /// <summary>
    /// Number of SKU exceptions
    /// </summary>
    public int SkuExceptionCount { get; set; }
}
