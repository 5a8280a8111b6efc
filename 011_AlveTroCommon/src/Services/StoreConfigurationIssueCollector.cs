/*
 * Gathers store configuration problems and loads a store's identity settings from the database.
 * The collector keeps one lock-guarded list that any thread may report into, and Drain returns
 * that list sorted by severity and empties it in one locked step. StoreInformationService opens
 * one connection and fills a StoreInformationConfig from ApplicationSettings first. The
 * STOREINFORMATION rows of GlobalFileConfig then fill only the fields still blank. Any failure on
 * that path is logged and yields an empty config instead of an exception.
 */
using Dapper;
using AlveTro.Common.Services.ObriTo;
using AlveTro.Helper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using AlveTro.Data.Entities.Models;

namespace AlveTro.Common.Services;

/// <summary>
/// A single store configuration problem.
/// </summary>
public sealed record StoreConfigIssue(
    string StoreLabel,
    StoreConfigSeverity Severity,
    string Issue,
    string Resolution);

public sealed class StoreConfigurationIssueCollector : IStoreConfigurationIssueCollector
{
    /// <summary>
    /// This lock guards every read and write of issues, so Report, HasIssues, Drain and Clear may
    /// run on different threads.
    /// </summary>
    private readonly object gate = new();
    private readonly List<StoreConfigIssue> issues = new();

    public bool HasIssues
    {
        get { lock (gate) return issues.Count > 0; }
    }

    public void Report(string storeLabel, StoreConfigSeverity severity, string issue, string resolution)
    {
        // A report with a blank store label or blank issue text is dropped without notice, and a
        // null resolution becomes an empty string.
        if (string.IsNullOrWhiteSpace(storeLabel) || string.IsNullOrWhiteSpace(issue)) return;

        var entry = new StoreConfigIssue(storeLabel.Trim(), severity, issue.Trim(), (resolution ?? string.Empty).Trim());
        lock (gate)
        {
            // Duplicates are matched on the trimmed store label and issue text, ignoring case, and
            // severity is not part of the key. The first report wins: reporting "Store 1"/"No RSC"
            // at a low severity and then "store 1"/"no rsc" at a higher one keeps only the
            // low-severity entry.
            if (!issues.Any(i => string.Equals(i.StoreLabel, entry.StoreLabel, StringComparison.OrdinalIgnoreCase)
                             && string.Equals(i.Issue, entry.Issue, StringComparison.OrdinalIgnoreCase)))
                issues.Add(entry);
        }
    }

    /// <summary>
    /// Every reported issue, removed from the collector.  The most severe sort first
    /// so a single blocker can never be buried under a pile of advisories.
    /// </summary>
    public IReadOnlyList<StoreConfigIssue> Drain()
    {
        lock (gate)
        {
            // Sorting and clearing share one lock, so a report cannot land between the copy and
            // the Clear and be lost. Issues of equal severity are ordered by store label, then by
            // issue text using ordinal comparison.
            var drained = issues
                .OrderByDescending(i => i.Severity)
                .ThenBy(i => i.StoreLabel, NumericStringComparer.Instance)
                .ThenBy(i => i.Issue, StringComparer.Ordinal)
                .ToList();
            issues.Clear();
            return drained;
        }
    }

    public void Clear()
    {
        lock (gate) issues.Clear();
    }
}

public class StoreInformationService : IStoreInformationService
{
    private readonly Microsoft.Extensions.Logging.ILogger<SchemaConfig> logger;
    private readonly IConnectionStringProvider connectionStringProvider;

    public StoreInformationService(Microsoft.Extensions.Logging.ILogger<SchemaConfig> logger, IConnectionStringProvider connectionStringProvider)
    {
        this.logger = logger;
        this.connectionStringProvider = connectionStringProvider;
    }

    /// <summary>
    /// StoreInfo is sourced from the store's ApplicationSettings (StoreNumber, RSC,
    /// LorraBexVendor, PointOfSaleSystem, ...).
    ///
    /// The "STOREINFORMATION" rows of GlobalFileConfig are only a fallback: they fill
    /// in values that ApplicationSettings did not already resolve.
    /// </summary>
    public StoreInformationConfig GetStoreInformationConfig()
    {
        try
        {
            // Each call opens its own connection, which is disposed when the method ends, using
            // whatever string the provider currently returns as active.
            using var connection = new SqlConnection(connectionStringProvider.ActiveConnectionString);
            connection.Open();

            var storeInfo = new StoreInformationConfig();
            // This must run before the GlobalFileConfig loop, because AlreadyResolved checks the
            // fields it sets.
            ApplyApplicationSettings(connection, storeInfo);

            const string Sql = "SELECT [Key], [Value]  FROM GlobalFileConfig   WHERE Name = 'STOREINFORMATION'";

            var globalFileConfigs = connection.Query<Models.DapperModels.GlobalFileConfig>(Sql);
            foreach (var config in globalFileConfigs)
            {
                // ContactName and Rsc are never set from ApplicationSettings, and AlreadyResolved
                // returns false for them. So every matching row overwrites them, and the last row
                // read wins.
                if (AlreadyResolved(storeInfo, config.Key)) continue;

                switch (config.Key?.ToUpperInvariant())
                {
                    case "STORENUMBER":
                        storeInfo.StoreNumber = config.Value;
                        break;
                    case "VENDORTYPE":
                        storeInfo.VendorType = config.Value;
                        break;
                    case "RSCCODE":
                        storeInfo.RscCode = config.Value;
                        break;
                    case "CONTACTNAME":
                        storeInfo.ContactName = config.Value;
                        break;
                    case "CONTACTEMAIL":
                        storeInfo.ContactEmail = config.Value;
                        break;
                    case "POSTYPE":
                        storeInfo.PosType = config.Value;
                        break;
                    case "RSC":
                        storeInfo.Rsc = config.Value;
                        break;
                    case "USESTOREGROUPING":
                        // Any value other than "TRUE", in any letter case, reads as false.
                        storeInfo.UseStoreGrouping = string.Equals(config.Value, "TRUE", StringComparison.OrdinalIgnoreCase);
                        break;
                }
            }

            return storeInfo;
        }
        catch (Exception ex)
        {
            // Connection, query and duplicate-key failures all end here. The caller then receives
            // a default config with null strings and UseStoreGrouping false.
            Microsoft.Extensions.Logging.LoggerExtensions.LogError(logger, ex, "Error retrieving store information configuration.");
        }

        return new StoreInformationConfig();
    }

    // ApplicationSettings values take precedence over the GlobalFileConfig rows.
    //
    // StoreName is queried but deliberately NOT loaded into this object.
    private static void ApplyApplicationSettings(SqlConnection connection, StoreInformationConfig storeInfo)
    {
        var rows = connection.Query<(string Setting, string Value)>(
            @"SELECT [Setting], [Value] FROM ApplicationSettings
                  WHERE [Setting] IN ('StoreNumber','LorraBexVendor','RSC','PointOfSaleSystem','StoreName','ContactEmail','UseStoreGrouping')");

        // Two settings whose names differ only in case make ToDictionary throw, and the outer
        // catch turns that into an empty config.
        var settings = rows.ToDictionary(r => r.Setting, r => r.Value, StringComparer.OrdinalIgnoreCase);

        // The RSC setting fills RscCode, not Rsc.
        storeInfo.StoreNumber = Setting(settings, "StoreNumber");
        storeInfo.VendorType = Setting(settings, "LorraBexVendor");
        storeInfo.RscCode = Setting(settings, "RSC");
        storeInfo.PosType = Setting(settings, "PointOfSaleSystem");
        storeInfo.ContactEmail = Setting(settings, "ContactEmail");
        // A missing or blank UseStoreGrouping setting leaves the flag false.
        storeInfo.UseStoreGrouping = string.Equals(Setting(settings, "UseStoreGrouping"), "TRUE", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Each key is checked against the field its row would write. "USESTOREGROUPING" always counts
    /// as resolved, so that flag comes only from ApplicationSettings. A null or unknown key returns
    /// false.
    /// </summary>
    private static bool AlreadyResolved(StoreInformationConfig storeInfo, string key) => key?.ToUpperInvariant() switch
    {
        "STORENUMBER" => !string.IsNullOrWhiteSpace(storeInfo.StoreNumber),
        "VENDORTYPE" => !string.IsNullOrWhiteSpace(storeInfo.VendorType),
        "RSCCODE" => !string.IsNullOrWhiteSpace(storeInfo.RscCode),
        "POSTYPE" => !string.IsNullOrWhiteSpace(storeInfo.PosType),
        "CONTACTEMAIL" => !string.IsNullOrWhiteSpace(storeInfo.ContactEmail),
        "USESTOREGROUPING" => true,
        _ => false,
    };

    /// <summary>
    /// A missing key and a whitespace-only value both give null, so a blank ApplicationSettings row
    /// leaves the field open for the GlobalFileConfig fallback.
    /// </summary>
    internal static string? Setting(Dictionary<string, string> source, string key)
        => source.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value) ? value : null;
}


/// <summary>
/// Holds the values StoreInformationService fills; a new instance has every string null and
/// UseStoreGrouping false.
/// </summary>
public class StoreInformationConfig
{
    public string? StoreNumber { get; set; }
    public string? VendorType { get; set; }
    public string? RscCode { get; set; }
    public string? ContactName { get; set; }
    public string? ContactEmail { get; set; }
    public string? PosType { get; set; }
    public string? Rsc { get; set; }
    public bool UseStoreGrouping { get; set; }
}
