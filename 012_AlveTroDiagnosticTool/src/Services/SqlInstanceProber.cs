using System.Data;
using System.Management;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using AlveTro.Common.Constants;
using AlveTro.DiagnosticTool.Models;

namespace AlveTro.DiagnosticTool.Services;

/// <summary>
/// Scans the local machine for SQL Server instances.
/// Uses Windows Service detection and lightweight connection attempts.
/// Zero operator interaction — this feeds the diagnostic report.
/// </summary>
public class SqlInstanceProber
{
    // Common instance names recognized in LorraBex installs.
    private static readonly string[] CommonInstanceNames =
    [
        ".", "(local)", "localhost", "SQLEXPRESS", "MSSQLSERVER",
        "SQL2022", "SQL2019", "SQL2017", "ALVETRO2025"
    ];

    private readonly ILogger<SqlInstanceProber> _logger;

    public SqlInstanceProber(ILogger<SqlInstanceProber> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Scan for local SQL Server instances.
    /// Strategy:
    ///  1) Enumerate Windows Services named MSSQL$* or MSSQLSERVER → running instances
    ///  2) Add common instance names
    ///  3) Attempt a connection to each candidate with Windows auth + 3s timeout
    ///     and return the reachable instances
    /// </summary>
    public async Task<List<SqlServerInstanceInfo>> ScanLocalInstancesAsync(CancellationToken ct = default)
    {
        // Case-insensitive so "SQLEXPRESS" from the list and ".\SQLEXPRESS" stay distinct entries,
        // while repeats of the same name in other casing collapse.
        var candidates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Step 1: Windows Services (most reliable for local discovery)
        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT Name, State FROM Win32_Service WHERE Name LIKE 'MSSQL%'");
            foreach (ManagementObject svc in searcher.Get())
            {
                ct.ThrowIfCancellationRequested();
                var svcName = svc["Name"]?.ToString() ?? "";
                var state = svc["State"]?.ToString() ?? "";
                // Stopped services are skipped here, but their names may still be reached through
                // the common-name list below.
                if (state != "Running" && state != "Start Pending") continue;

                // MSSQL$SQLEXPRESS → .\SQLEXPRESS
                if (svcName.StartsWith("MSSQL$", StringComparison.OrdinalIgnoreCase))
                    candidates.Add(@".\" + svcName.Substring(6));
                else if (svcName.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase))
                    candidates.Add(".");
            }
        }
        catch (Exception ex)
        {
            // WMI can fail from missing rights or a broken repository; the scan still continues
            // with the fixed names.
            _logger.LogWarning(ex, "Windows service scan failed; falling back to common-name probing");
        }

        // Step 2: Always probe common names in case services are stopped but data is intact
        foreach (var name in CommonInstanceNames)
            candidates.Add(name);

        // Step 3: Probe each candidate
        var results = new List<SqlServerInstanceInfo>();
        // Probes run one after another, so with every candidate unreachable the scan takes roughly
        // nine or more times the 3-second connect timeout.
        foreach (var candidate in candidates.ToArray())
        {
            // serviceRunning is always passed as false, even for candidates found as running
            // services.
            var p = await ProbeInstanceAsync(candidate, false, ct);
            if (p != null)
                results.Add(p);
        }

        _logger.LogInformation("SQL scan complete. {Count} instance(s) reachable.", results.Count);
        return results;
    }

    /// <summary>
    /// Attempt a lightweight connection. If reachable, also list the instance's
    /// databases, leaving out the ownership-neutral ones.
    /// </summary>
    private async Task<SqlServerInstanceInfo?> ProbeInstanceAsync(
        string dataSource, bool serviceRunning, CancellationToken ct)
    {
        // Windows authentication only; TrustServerCertificate accepts the local self-signed
        // certificate, and the 3-second timeout keeps unreachable names from stalling the scan.
        var connStr = $"Data Source={dataSource};Integrated Security=True;TrustServerCertificate=True;Connect Timeout=3;";

        try
        {
            await using var conn = new SqlConnection(connStr);
            await conn.OpenAsync(ct);

            var version = conn.ServerVersion ?? "Unknown";
            var databases = new List<string>();

            // Names are quoted as SQL literals with embedded quotes doubled, since they are
            // spliced into the text rather than passed as parameters.
            var nonMmFilter = string.Join(",", AlveTroDatabaseSignature.OwnershipNeutralDatabases.Select(d => $"'{d.Replace("'", "''")}'"));
            var dbCmd = $@"SELECT name FROM sys.databases WHERE name NOT IN ({nonMmFilter}) ORDER BY name";
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = dbCmd;
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
                databases.Add(reader.GetString(0));

            return new SqlServerInstanceInfo(dataSource, version, serviceRunning, databases);
        }
        catch (SqlException) { return null; }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not probe instance {Instance}", dataSource);
            return null;
        }
    }

    /// <summary>
    /// Check whether any non-AlveTro databases exist on the instance.
    /// Operators see this in the diagnostic report so they understand the scope.
    /// </summary>
    public bool HasNonAlveTroDatabases(SqlServerInstanceInfo instance)
    {
        // True when any database is outside the "AlveTro*", "MM3*" and exact "MM" name
        // patterns; the match ignores case.
        return instance.Databases.Any(db =>
            !db.StartsWith("AlveTro", StringComparison.OrdinalIgnoreCase) &&
            !db.StartsWith("MM3", StringComparison.OrdinalIgnoreCase) &&
            !db.Equals("MM", StringComparison.OrdinalIgnoreCase));
    }
}
