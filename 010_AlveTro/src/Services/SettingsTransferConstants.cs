namespace AlveTro.Common.Constants;

/// <summary>
/// Which ApplicationSettings rows stay with their database and machine when settings are backed
/// up, restored or transferred between databases: the store's identity, this machine's identity
/// and state, licences, and the database's own version and demo markers.
/// </summary>
public static class SettingsTransferConstants
{
    /// <summary>Settings that never travel, by exact name.</summary>
    public static readonly IReadOnlySet<string> ExcludedSettings = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "StoreNumber",
        "StoreName",
        "ComputerSettings",
        "IsSupportMachine",
        "AdminPassword",
        "ApplicationLicense",
        "License",
        "LicenseCode",
        "SoftwareLicense",
        "DemoLicense",
        "IsDemoDatabase",
        "DemoDatabaseVendor",
        "DatabaseMigrationVersion",
        "AlveTroExePath",
        "AlveTroInstalledVersion",
        "LastUpdated",
        "LastUsed",
    };

    /// <summary>Name prefixes of machine state that never travels (update state and licences of components).</summary>
    public static readonly IReadOnlyList<string> ExcludedPrefixes =
    [
        "AutoUpdate",
        "BribeNexLicense",
    ];

    /// <summary>True when the setting must not be copied out of, or over, a database.</summary>
    public static bool IsExcluded(string? setting)
    {
        if (string.IsNullOrWhiteSpace(setting))
            return true;

        var name = setting.Trim();
        return ExcludedSettings.Contains(name)
            || ExcludedPrefixes.Any(prefix => name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
    }
}
