using AlveTro.Startup.Enums;

namespace AlveTro.Startup.Services;

/// <summary>
/// What the database connection/setup window ended with: whether a connection was made, what the
/// user chose to do, the connection it leads to, and the store, vendor and point of sale entered
/// for a new database.
/// </summary>
public class DatabaseConnectionResult
{
    public bool Success { get; set; }

    public DatabaseAction Action { get; set; }

    /// <summary>True when the chosen server or database differs from the one in use before.</summary>
    public bool ConnectionChanged { get; set; }

    public string? ErrorMessage { get; set; }

    public string? ConnectionString { get; set; }

    public string? ServerName { get; set; }

    public string? DatabaseName { get; set; }

    public bool UseWindowsAuthentication { get; set; }

    public string? UserName { get; set; }

    public string? Password { get; set; }

    public string? StoreNumber { get; set; }

    public string? StoreName { get; set; }

    public int VendorId { get; set; }

    public string? VendorName { get; set; }

    public string? RscCode { get; set; }

    public int PosSystemId { get; set; }

    public string? PosSystemName { get; set; }
}
