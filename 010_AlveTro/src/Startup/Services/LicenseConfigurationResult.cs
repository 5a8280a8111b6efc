using System;
using Microsoft.Data.SqlClient;
using AlveTro.Common.Models.DTO;

namespace AlveTro.Startup.Services;
/// <summary>
/// Success, Cancelled and BackToDatabaseSelection are separate flags, and callers must check each.
/// </summary>
public class LicenseConfigurationResult
{
    public bool Success { get; set; }
    public string? StoreNumber { get; set; }
    public int VendorId { get; set; }
    public string? RscCode { get; set; }
    public string? PosType { get; set; }
    public SoftwareLicenseDetailModelDTO? LicenseDetails { get; set; }
    public string? ErrorMessage { get; set; }
    public bool Cancelled { get; set; }

    /// <summary>
    /// The user wants to go back to the database picker to choose a different store
    /// database. Distinct from Cancelled, which quits the app.
    /// </summary>
    public bool BackToDatabaseSelection { get; set; }
}

/// <summary>
/// Pure rules for trusting a cached offline license for a particular store database.
/// A cache entry is only trusted when it matches the key this database had at its last
/// online validation; a missing key on either side means the cache is not trusted.
/// </summary>
public static class LicenseDatabaseKeyPolicy
{
    /// <summary>
    /// A stable identity for a store database's connection target: the normalized,
    /// upper-cased server name and catalog. Local aliases (".", "(local)", "localhost")
    /// resolve to the machine name so they compare equal to it. Returns null when the
    /// string is empty, cannot be parsed, or names no catalog.
    /// </summary>
    public static string? ConnectionKey(string? connectionString)
    {
        if (string.IsNullOrWhiteSpace(connectionString)) return null;
        try
        {
            var csb = new SqlConnectionStringBuilder(connectionString);
            var server = NormalizeServer(csb.DataSource);
            // InitialCatalog is never null on the builder, so an omitted catalog is empty and
            // gives a null key.
            var catalog = csb.InitialCatalog.Trim().ToUpperInvariant();
            return string.IsNullOrEmpty(catalog) ? null : $"{server}|{catalog}";
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// A store-database content identity, or null when <paramref name="createDate"/> isn't
    /// available. A null DatabaseKey makes <see cref="CachedLicenseTrusted"/> return false,
    /// so an unreadable database can never falsely match a cached key.
    /// </summary>
    public static string? DatabaseKey(string? connectionString, DateTime? createDate)
    {
        var key = ConnectionKey(connectionString);
        if (key is null || createDate is null) return null;
        // Fixed invariant format so two readings of the same createDate
        // can never serialize to different strings.
        return $"{key}|{createDate.Value.ToString("yyyy-MM-ddTHH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture)}";
    }

    /// <summary>
    /// True only when the cached license was validated against this exact store database:
    /// its key (server/catalog/createDate) must match the one captured at the last online
    /// validation. A null key on either side means not trusted, and the caller runs the
    /// normal validation/activation flow.
    /// </summary>
    public static bool CachedLicenseTrusted(string? currentDatabaseKey, string? onlineValidatedDatabaseKey) =>
        currentDatabaseKey is not null && onlineValidatedDatabaseKey is not null &&
        string.Equals(currentDatabaseKey, onlineValidatedDatabaseKey, StringComparison.Ordinal);

    /// <summary>
    /// Only the host part is aliased; an instance suffix is kept, so ".\SQLEXPRESS" becomes
    /// "MACHINE\SQLEXPRESS". A port or other protocol prefix is left as-is, so it won't match a
    /// form without it.
    /// </summary>
    private static string NormalizeServer(string? dataSource)
    {
        var s = (dataSource ?? string.Empty).Trim();
        if (s.StartsWith("tcp:", StringComparison.OrdinalIgnoreCase))
            s = s.Substring(4);
        // The 2 limit keeps any further backslashes inside the instance part.
        var parts = s.Split('\\', 2);
        var server = parts[0];
        if (server == "." || server == "(local)" || server.Equals("localhost", StringComparison.OrdinalIgnoreCase))
            server = Environment.MachineName;
        s = parts.Length == 2 ? $"{server}\\{parts[1]}" : server;
        return s.ToUpperInvariant();
    }
}
