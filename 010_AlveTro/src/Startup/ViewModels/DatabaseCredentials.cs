namespace AlveTro.Startup.ViewModels;

/// <summary>
/// The store identity read from one AlveTro database, kept in memory so selecting the database
/// again does not read it twice.
/// </summary>
public sealed class DatabaseCredentials
{
    public string StoreNumber { get; init; } = string.Empty;
    public string StoreName { get; init; } = string.Empty;
    public int VendorId { get; init; }
    public string? VendorName { get; init; }
    public string? RscCode { get; init; }
    public string? PosSystemName { get; init; }
    public string? LastRunDate { get; init; }
}
