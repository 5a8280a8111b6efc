namespace AlveTro.Startup.Models;

/// <summary>
/// Store and vendor identification gathered (from user input or from existing application state)
/// for an issue submitted during startup, before the main window is available.
/// </summary>
public class StartupIssueContext
{
    public required string StoreNumber { get; init; }
    public string? StoreName { get; init; }
    public string? VendorName { get; init; }
    /// <summary>
    /// Required so that every context has a vendor id.
    /// </summary>
    public required int VendorId { get; init; }
    public string? ServerName { get; init; }
    public string? ErrorMessage { get; init; }
}
