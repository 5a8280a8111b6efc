/*
 * Builds the file names under which API responses are cached, and holds the time spans kept
 * alongside them. Names with a count, version or store number include that value, so each variant
 * gets its own file. Store numbers are trimmed of spaces and leading zeros first, so " 0042" and
 * "42" share one key. Store-related keys end in ".enc"; the rest end in ".json".
 */
namespace AlveTro.Services;

/// <summary>
/// Canonical cache keys used by API services.
/// </summary>
public static class ApiCacheKeys
{
    public static string AppVersions => "app-versions.json";

    public static string ReleaseSummaries(int count) => $"release-summaries-{count}.json";

    public static string ReleaseNote(string version) => $"release-note-{SanitizeVersion(version)}.json";

    public static string ReleaseNotesSince(string version) => $"release-notes-since-{SanitizeVersion(version)}.json";

    public static string IssueTypes => "issue-types.json";

    public static string VendorFileProcessing => "vendor-file-processing.json";

    public static string CatalogSyncInfo(int vendorType) => $"catalog-sync-info-{vendorType}.json";

    public static string ZonePricing(string storeNumber) => $"zone-pricing-{Sanitize(storeNumber)}.json";

    public static string ZonesToSync(string storeNumber) => $"zones-to-sync-{Sanitize(storeNumber)}.json";

    public static string AllZones => "sybefen-zones-all.json";

    /// <summary>
    /// The support and deleted variants use their own file names, so lists with and without support
    /// employees or deleted contacts are never cached under the same key.
    /// </summary>
    public static string StoreContacts(string storeNumber, int vendorId, bool includeSupportEmployees = false, bool showDeleted = false)
        => includeSupportEmployees
            ? $"store-contacts-{Sanitize(storeNumber)}-{vendorId}-support{(showDeleted ? "-deleted" : "")}.enc"
            : $"store-contacts-{Sanitize(storeNumber)}-{vendorId}{(showDeleted ? "-deleted" : "")}.enc";

    public static string StoreDetail(string storeNumber, int vendorId) => $"store-{Sanitize(storeNumber)}-{vendorId}.enc";

    public static string OrgStores(string storeNumber, int vendorId) => $"org-stores-{Sanitize(storeNumber)}-{vendorId}.enc";

    /// <summary>
    /// For example, "0042 " becomes "42", and null becomes "unknown"; an all-zero number such as
    /// "000" becomes an empty segment.
    /// </summary>
    private static string Sanitize(string input) => input?.Trim().TrimStart('0') ?? "unknown";

    /// <summary>
    /// For example, "2.4.1" gives "2-4-1", so ReleaseNote("2.4.1") is "release-note-2-4-1.json";
    /// only dots are replaced.
    /// </summary>
    private static string SanitizeVersion(string version) => version?.Replace('.', '-') ?? "unknown";
}

/// <summary>
/// Hours24 and Days1 are the same duration, and MaxFallbackAge, 90 days, is the longest span
/// defined here.
/// </summary>
public static class ApiCacheTtl
{
    public static readonly TimeSpan Hours2 = TimeSpan.FromHours(2);
    public static readonly TimeSpan Hours24 = TimeSpan.FromHours(24);
    public static readonly TimeSpan Days1 = TimeSpan.FromDays(1);
    public static readonly TimeSpan Days7 = TimeSpan.FromDays(7);
    public static readonly TimeSpan Days30 = TimeSpan.FromDays(30);
    public static readonly TimeSpan MaxFallbackAge = TimeSpan.FromDays(90);
}
