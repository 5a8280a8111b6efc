/*
 * Runs a read-only health check of an installation and returns a DiagnosticResult. RunAsync loads
 * the connection settings, opens the active SQL Server database, checks for required tables and
 * row counts, and reads sync state from ApplicationSettings, then checks local data directories.
 * Each finding is added to the shared result as an issue with a severity, and progress messages
 * are streamed to the caller. Problems with the configuration end the run early, while database
 * failures are recorded and the local path check still runs.
 */
using Microsoft.Data.SqlClient;
using AlveTro.Common.Models;
using AlveTro.DiagnosticTool.Modules.Core;

namespace AlveTro.DiagnosticTool.Modules.AlveTro;

/// <summary>
/// Verifies AlveTro installation health:
/// - DatabaseConnections.json is present and has valid connection strings
/// - Can connect to the active MM database
/// - Required tables exist (SybefenCatalogRecords, SybefenZoneRecords, Store)
/// - ApplicationSettings row exists with last sync date
/// - Local Logs and Settings directories are present
///
/// Safety: all DB access is read-only (SELECT). No writes, no DML.
/// </summary>
public class AlveTroHealthModule : IDiagnosticModule
{
    // Tables every MM install must have (read-only existence check)
    private static readonly string[] RequiredTables =
    [
        "SybefenCatalogRecords",
        "SybefenZoneRecords",
        "Store",
        "ApplicationSettings",
    ];

    public string Title       => "AlveTro Health Check";
    public string Description => "Verifies database connections, required tables, sync state, and local data paths.";
    public string Category    => "AlveTro";

    /// <summary>
    /// Steps run in a fixed order. A failure in steps 1 to 3 (settings, active database, connection
    /// string) returns right away, so the path check never runs. A failure in the database steps is
    /// caught and the run continues to the path check.
    /// </summary>
    public async Task<DiagnosticResult> RunAsync(
        DiagnosticContext context,
        IProgress<string> progress,
        CancellationToken ct = default)
    {
        // Success starts true. Each early exit sets it to false before returning, and the last
        // step decides the final value.
        var result = new DiagnosticResult { ModuleName = Title, Success = true };

        progress.Report("Loading DatabaseConnections.json...");

        // ── 1. Load DatabaseConnections ──
        DatabaseConnections? connections;
        try
        {
            connections = DatabaseConnections.LoadSettings();
        }
        catch (Exception ex)
        {
            result.Issues.Add(new DiagnosticIssue(
                $"Failed to load DatabaseConnections.json: {ex.Message}",
                IssueSeverity.Critical));
            result.Success = false;
            return result;
        }

        if (connections == null)
        {
            result.Issues.Add(new DiagnosticIssue(
                "DatabaseConnections.json not found or empty. AlveTro has not been configured.",
                IssueSeverity.Critical));
            result.Success = false;
            return result;
        }

        var active = connections.ActiveMM3SqlServerDatabase;
        if (active == null)
        {
            result.Issues.Add(new DiagnosticIssue(
                "No active MM3 SQL Server database connection found in DatabaseConnections.json.",
                IssueSeverity.Error));
            result.Success = false;
            return result;
        }

        progress.Report($"Active database: {active.DatabaseName} on {connections.ActiveMM3SqlServer?.ServerName}");

        // A null connection string is turned into an empty one, so the single whitespace check
        // handles both null and blank values.
        var connStr = connections.ActiveMM3ConnectionString ?? string.Empty;
        if (string.IsNullOrWhiteSpace(connStr))
        {
            result.Issues.Add(new DiagnosticIssue(
                "Could not build connection string for active database.",
                IssueSeverity.Error));
            result.Success = false;
            return result;
        }

        // ── 2. Test database connection ────────────────────────────────────────────
        progress.Report("Testing database connection...");
        try
        {
            // `await using` closes the connection when the try block ends, so it is already closed
            // when the local path check runs.
            await using var conn = new SqlConnection(connStr);
            await conn.OpenAsync(ct);

            progress.Report($"  Connected to {conn.Database} on {conn.DataSource} (server version {conn.ServerVersion})");
            // A successful connection is recorded in Resolutions, so the report shows it alongside
            // the issues.
            result.Resolutions.Add($"Connected to {conn.Database} on {conn.DataSource}");

            // ── 3. Check required tables exist ────────────────────────────────────
            progress.Report("Checking required tables...");
            await CheckRequiredTablesAsync(conn, result, progress, ct);

            // ── 4. Check sync state ───────────────────────────────────────────────
            progress.Report("Checking sync timestamps...");
            await CheckSyncStateAsync(conn, result, progress, ct);
        }
        catch (SqlException ex)
        {
            result.Issues.Add(new DiagnosticIssue(
                $"Database connection failed: {ex.Message}",
                IssueSeverity.Critical));
            result.Success = false;
        }
        catch (Exception ex)
        {
            result.Issues.Add(new DiagnosticIssue(
                $"Unexpected error testing database: {ex.Message}",
                IssueSeverity.Error));
            result.Success = false;
        }

        // ── 5. Local data directories ──────────────────────────────────────────────
        progress.Report("Checking local data paths...");
        CheckLocalPaths(result, progress);

        // Relies on the numeric order of IssueSeverity. If every issue is below Error, for example
        // only Warnings, Success is set back to true.
        if (result.Issues.All(i => i.Severity < IssueSeverity.Error))
            result.Success = true;

        return result;
    }

    /// <summary>
    /// Reads the full list of base tables once, then checks each required name against that set
    /// instead of running one query per table.
    /// </summary>
    private static async Task CheckRequiredTablesAsync(
        SqlConnection conn,
        DiagnosticResult result,
        IProgress<string> progress,
        CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
            SELECT TABLE_NAME
            FROM   INFORMATION_SCHEMA.TABLES
            WHERE  TABLE_TYPE = 'BASE TABLE'
            ORDER BY TABLE_NAME";

        // Uses a case-insensitive set, so a table named "store" still satisfies the required
        // "Store".
        var existingTables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The reader is closed at the end of this block so the same command and connection can run
        // the COUNT queries below. SqlClient does not allow a second command while a reader is
        // open on the connection.
        await using (var reader = await cmd.ExecuteReaderAsync(ct))
        {
            while (await reader.ReadAsync(ct))
                existingTables.Add(reader.GetString(0));
        }

        progress.Report($"  Found {existingTables.Count} table(s) in database.");

        foreach (var required in RequiredTables)
        {
            if (existingTables.Contains(required))
                progress.Report($"  ✓ {required}");
            else
            {
                result.Issues.Add(new DiagnosticIssue(
                    $"Required table '{required}' is missing from the database.",
                    IssueSeverity.Error));
                progress.Report($"  ✗ {required} MISSING");
            }
        }

        // Check some row counts for key tables
        foreach (var table in new[] { "SybefenCatalogRecords", "Store" })
        {
            if (!existingTables.Contains(table)) continue;
            try
            {
                // The table name comes from the fixed array above and is bracketed. NOLOCK lets
                // the count run without waiting on other sessions' locks, which is acceptable for
                // an approximate count.
                cmd.CommandText = $"SELECT COUNT(1) FROM [{table}] WITH (NOLOCK)";
                // COUNT returns an int. A null scalar falls back to 0, which would then raise the
                // empty-table warning.
                var count = (int)(await cmd.ExecuteScalarAsync(ct) ?? 0);
                progress.Report($"  {table}: {count:N0} rows");
                if (count == 0)
                    result.Issues.Add(new DiagnosticIssue(
                        $"Table '{table}' exists but has 0 rows — data may not have been synced.",
                        IssueSeverity.Warning));
            }
            catch { /* row count not critical */ }
        }
    }

    private static async Task CheckSyncStateAsync(
        SqlConnection conn,
        DiagnosticResult result,
        IProgress<string> progress,
        CancellationToken ct)
    {
        // The whole sync check is inside one try. If ApplicationSettings is missing or cannot be
        // read, only a progress message is written and no issue is added.
        try
        {
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
                SELECT Setting, Value
                FROM   ApplicationSettings
                WHERE  Setting IN ('LastSyncDate','StoreNumber','LorraBexVendor')";

            var settings = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
                settings[reader.GetString(0)] = reader.IsDBNull(1) ? null : reader.GetString(1);

            if (settings.TryGetValue("StoreNumber", out var storeNum))
                progress.Report($"  Store Number: {storeNum}");
            if (settings.TryGetValue("LorraBexVendor", out var vendor))
                progress.Report($"  Vendor: {vendor}");

            // If LastSyncDate is missing, null or empty, a "never synced" warning is added. A
            // value that exists but cannot be parsed is shown but produces no warning.
            if (settings.TryGetValue("LastSyncDate", out var lastSync) && !string.IsNullOrEmpty(lastSync))
            {
                progress.Report($"  Last Sync: {lastSync}");
                if (DateTime.TryParse(lastSync, out var syncDt))
                {
                    // The parsed date is compared with the current UTC time. For example, a sync
                    // 3.6 days ago gives TotalDays 3.6, which is over 3, so the warning reads "4
                    // days ago" because of F0 rounding.
                    var age = DateTime.UtcNow - syncDt;
                    if (age.TotalDays > 3)
                        result.Issues.Add(new DiagnosticIssue(
                            $"Last sync was {age.TotalDays:F0} days ago. Data may be stale.",
                            IssueSeverity.Warning));
                }
            }
            else
            {
                result.Issues.Add(new DiagnosticIssue(
                    "No sync date found in ApplicationSettings — data has never been synced.",
                    IssueSeverity.Warning));
            }
        }
        catch (Exception ex)
        {
            progress.Report($"  Could not read ApplicationSettings: {ex.Message}");
        }
    }

    private static void CheckLocalPaths(DiagnosticResult result, IProgress<string> progress)
    {
        var dataRoot = Common.Helper.PathHelper.GetCommonApplicationDataLorraBexApplicationPath();
        progress.Report($"  Data root: {dataRoot}");

        // If the data root is missing, a single warning is added and the subdirectories are not
        // checked.
        if (!Directory.Exists(dataRoot))
        {
            result.Issues.Add(new DiagnosticIssue(
                $"AlveTro data directory not found: {dataRoot}",
                IssueSeverity.Warning));
            return;
        }

        // A missing Logs or Settings folder is only reported as progress and does not add an
        // issue.
        foreach (var subDir in new[] { "Logs", "Settings" })
        {
            var path = Path.Combine(dataRoot, subDir);
            if (Directory.Exists(path))
                progress.Report($"  ✓ {path}");
            else
                progress.Report($"  — {path} (not found — may be created on first run)");
        }
    }
}
