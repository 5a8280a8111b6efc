using AlveTro.Common.Models;

namespace AlveTro.DiagnosticTool.Modules.Core;

/// <summary>
/// Shared context passed to every diagnostic module.
/// </summary>
public class DiagnosticContext
{
    /// <summary>Unique identifier for this diagnostic session (auto-generated).</summary>
    public string SessionId { get; } = Guid.NewGuid().ToString();

    /// <summary>
    /// Store number confirmed by the user during identification.
    /// </summary>
    public string? StoreNumber { get; set; }

    /// <summary>
    /// Vendor (software provider) confirmed by the user.
    /// </summary>
    public string? VendorId { get; set; }

    /// <summary>Vendor display name.</summary>
    public string? VendorName { get; set; }

    /// <summary>Loaded database connections from DatabaseConnections.json.</summary>
    public DatabaseConnections? DatabaseConnections { get; set; }

    /// <summary>SQL Server connection string for the active store database.</summary>
    public string? ActiveConnectionString { get; set; }

    /// <summary>
    /// Whether the store number has been verified against the live Store table.
    /// </summary>
    public bool IsIdentityVerified { get; set; }
}
