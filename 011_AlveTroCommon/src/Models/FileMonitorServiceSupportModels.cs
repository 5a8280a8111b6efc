/*
 * Status shapes for catalog file monitoring. CatalogFileStatus derives success from both the cloud
 * status text and the local sync date, and CompListItem pairs display text with a field name.
 */
namespace AlveTro.Common.Models;

public class CatalogFileStatus
{
    public string FriendlyName { get; set; } = string.Empty;
    public DateTime ProcessDate { get; set; }
    public string Status { get; set; } = string.Empty;
    public DateTime? LocalSyncDate { get; set; }

    /// <summary>
    /// This is a case-insensitive substring match on the status text, not an equality check.
    /// </summary>
    public bool IsCloudSuccess => Status.Contains("success", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Only the calendar dates are compared, so a sync earlier on the same day as processing still
    /// counts as current. A missing sync date always counts as not current.
    /// </summary>
    public bool IsLocalSyncCurrent => LocalSyncDate.HasValue && LocalSyncDate.Value.Date >= ProcessDate.Date;
    public bool IsSuccess => IsCloudSuccess && IsLocalSyncCurrent;
}

public class CompListItem
{
    public string? Text;
    public string? FieldName;
}
