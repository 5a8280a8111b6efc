/*
 * Reads POS-related rows from the ApplicationSettings table through the context's connection
 * string, maps the configured POS system type to a connection mode, and runs the network checks
 * that mode calls for. Every mode checks the optional network share, and the FTP mode also probes
 * the FTP host. After the switch, any configured MySQL or Bistrack server is probed whatever the
 * mode. All checks add DiagnosticIssue entries to one shared result and report progress lines;
 * Success becomes false only when an Error is added, which happens only when the FTP server cannot
 * be reached. Settings that fail to load leave a partial or empty dictionary, so the run takes the
 * "not configured" paths instead of throwing.
 */
using AlveTro.DiagnosticTool.Modules.Core;
using Microsoft.Data.SqlClient;

namespace AlveTro.DiagnosticTool.Modules.Network;

/// <summary>
/// Tests POS system connectivity using the exported PointOfSaleSystemType enum names.
/// Classifies each POS type as FtpBased, FileImportOnly, DirectConnection or Unknown,
/// then performs only the relevant network checks.
/// </summary>
public class PosConnectivityModule : IDiagnosticModule
{
    public string Title => "POS Connectivity";
    public string Description => "Tests FTP connectivity to the POS system and checks configured network share paths.";
    public string Category => "Network";

    public async Task<DiagnosticResult> RunAsync(DiagnosticContext context, IProgress<string> progress, CancellationToken ct = default)
    {
        var result = new DiagnosticResult { ModuleName = Title, Success = true };

        // Without a connection string nothing can be read, so the run stops early with a Warning
        // and Success left true.
        if (string.IsNullOrWhiteSpace(context.ActiveConnectionString))
        {
            result.Issues.Add(new DiagnosticIssue(
                "No active AlveTro database connection — cannot read POS settings.",
                IssueSeverity.Warning));
            return result;
        }

        // Read POS settings from database
        progress.Report("Reading POS connection settings from database...");
        // ReadPosSettingsAsync handles its own errors and returns whatever it collected, possibly
        // nothing.
        var settings = await ReadPosSettingsAsync(context.ActiveConnectionString, progress, ct);

        // Classify POS mode
        settings.TryGetValue("PointOfSaleSystemType", out var posTypeName);
        var posMode = ClassifyPosMode(posTypeName);
        progress.Report($"  POS type: {posTypeName ?? "not configured"} → {posMode}");

        switch (posMode)
        {
            case PosConnectionMode.FileImportOnly:
                progress.Report("  File import only — no direct network connection required for this POS type.");
                await CheckNetworkShareAsync(settings, result, progress);
                break;

            case PosConnectionMode.FtpBased:
            {
                // A missing key leaves the variable null, which the checks below treat as not
                // configured.
                settings.TryGetValue("AFTPIP", out var ftpIp);
                settings.TryGetValue("AFTPPORT", out var ftpPortStr);
                settings.TryGetValue("AFTPUSER", out var ftpUser);

                // With no IP, nothing is probed and only a Warning is recorded, so Success is not
                // affected.
                if (!string.IsNullOrWhiteSpace(ftpIp))
                {
                    // Example: an AFTPPORT of "2121" gives port 2121, while a missing or
                    // non-numeric value such as "ftp" falls back to 21.
                    int ftpPort = int.TryParse(ftpPortStr, out var p) ? p : 21;
                    progress.Report($"Testing FTP connection to {ftpIp}:{ftpPort} (user: {ftpUser ?? "not set"})...");
                    if (await TcpProbeAsync(ftpIp, ftpPort, ct))
                    {
                        progress.Report($"  ✓ FTP server {ftpIp}:{ftpPort} is reachable.");
                    }
                    else
                    {
                        result.Issues.Add(new DiagnosticIssue(
                            $"Cannot reach FTP server at {ftpIp}:{ftpPort}. POS file import will fail.",
                            IssueSeverity.Error));
                        progress.Report($"  ✗ FTP server NOT reachable.");
                    }
                }
                else
                {
                    result.Issues.Add(new DiagnosticIssue(
                        "FTP IP address (AFTPIP) is not configured. POS import via FTP requires this setting.",
                        IssueSeverity.Warning));
                    progress.Report("  FTP not configured.");
                }

                await CheckNetworkShareAsync(settings, result, progress);
                break;
            }

            // DirectConnection and Unknown only check the share here; their server probes, if any,
            // come from CheckPosSystemPortsAsync after the switch.
            case PosConnectionMode.DirectConnection:
                await CheckNetworkShareAsync(settings, result, progress);
                break;

            default:
                await CheckNetworkShareAsync(settings, result, progress);
                break;
        }

        // Check SQL/MySQL/Bistrack server ports if configured
        await CheckPosSystemPortsAsync(settings, result, progress, ct);

        result.Success = !result.Issues.Any(i => i.Severity >= IssueSeverity.Error);

        return result;
    }

    private static async Task<Dictionary<string, string>> ReadPosSettingsAsync(
        string connectionString, IProgress<string> progress, CancellationToken ct)
    {
        // Keys are matched case-insensitively, so lookups such as "AFTPIP" succeed however the
        // Setting column is cased.
        var settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            await using var conn = new SqlConnection(connectionString);
            await conn.OpenAsync(ct);
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
                SELECT Setting, Value FROM ApplicationSettings
                WHERE Setting IN ('AFTPIP','AFTPPORT','AFTPUSER','AFTPPASS',
                    'POSNetworkPath','PointOfSaleSystemType','MySqlServer','MySqlPort',
                    'BistrackServer','NCRServer','DEFAULTIMPORTPATH')";
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                var key = reader.GetString(0);
                // Null and whitespace values are dropped, so a blank setting and a missing one
                // look the same to every caller.
                var val = reader.IsDBNull(1) ? null : reader.GetString(1);
                if (!string.IsNullOrWhiteSpace(val))
                    settings[key] = val;
            }
            progress.Report($"  Read {settings.Count} POS setting(s).");
        }
        catch (Exception ex)
        {
            // On failure, any rows already read stay in the dictionary that is returned.
            progress.Report($"  Could not read POS settings: {ex.Message}");
        }
        return settings;
    }

    /// <summary>
    /// Matching is exact and case-sensitive; for example, "Epicor" maps to FtpBased, but "epicor"
    /// falls through to the discard arm and becomes FileImportOnly.
    /// </summary>
    private static PosConnectionMode ClassifyPosMode(string? posTypeName) => posTypeName switch
    {
        // FTP-based POS systems — require FTP connectivity and a network share
        "Epicor" or "PACE" or "EagleVision" => PosConnectionMode.FtpBased,
        // File import with a SQL database component (Compass uses MySQL but imports flat files)
        "BisTrack" or "MySqlCompass" or "NCRCounterpoint" => PosConnectionMode.DirectConnection,
        // POS type not configured
        null or "" => PosConnectionMode.Unknown,
        // DEFAULT and all other file-import systems
        _ => PosConnectionMode.FileImportOnly
    };

    private static async Task CheckNetworkShareAsync(
        Dictionary<string, string> settings, DiagnosticResult result, IProgress<string> progress)
    {
        // A missing or blank POSNetworkPath skips the check without adding any issue.
        if (!settings.TryGetValue("POSNetworkPath", out var share) || string.IsNullOrWhiteSpace(share))
            return;

        progress.Report($"Checking network share: {share}...");
        try
        {
            // Directory.Exists returns false instead of throwing when a path is missing or cannot
            // be read, so most share problems arrive at the Warning branch rather than the catch.
            if (Directory.Exists(share))
                progress.Report($"  ✓ Network share {share} is accessible.");
            else
            {
                result.Issues.Add(new DiagnosticIssue(
                    $"Network share {share} is not accessible.",
                    IssueSeverity.Warning));
                progress.Report($"  ✗ Network share {share} not accessible.");
            }
        }
        catch (Exception ex)
        {
            // This path adds a Warning but, unlike the branch above, sends no progress line.
            result.Issues.Add(new DiagnosticIssue(
                $"Error checking network share {share}: {ex.Message}",
                IssueSeverity.Warning));
        }
    }

    private static async Task CheckPosSystemPortsAsync(
        Dictionary<string, string> settings, DiagnosticResult result,
        IProgress<string> progress, CancellationToken ct)
    {
        if (settings.TryGetValue("MySqlServer", out var mysqlServer) &&
            !string.IsNullOrWhiteSpace(mysqlServer))
        {
            // The stored port is used only when the key exists and parses as an integer; for
            // example, "3307" gives 3307, and anything else gives 3306.
            int mysqlPort = settings.TryGetValue("MySqlPort", out var mp) && int.TryParse(mp, out var p) ? p : 3306;
            progress.Report($"Testing MySQL/Compass connection to {mysqlServer}:{mysqlPort}...");
            bool ok = await TcpProbeAsync(mysqlServer, mysqlPort, ct);
            progress.Report(ok ? $"  ✓ MySQL {mysqlServer}:{mysqlPort}" : $"  ✗ MySQL {mysqlServer}:{mysqlPort} NOT reachable");
            // An unreachable database server is only a Warning, unlike the FTP server, so it never
            // clears Success.
            if (!ok)
                result.Issues.Add(new DiagnosticIssue(
                    $"Cannot reach MySQL/Compass server at {mysqlServer}:{mysqlPort}.", IssueSeverity.Warning));
        }

        if (settings.TryGetValue("BistrackServer", out var bistrackServer) &&
            !string.IsNullOrWhiteSpace(bistrackServer))
        {
            progress.Report($"Testing Bistrack connection to {bistrackServer}...");
            // The Bistrack port is fixed at 1433; no port setting is read for it.
            bool ok = await TcpProbeAsync(bistrackServer, 1433, ct);
            progress.Report(ok ? $"  ✓ Bistrack {bistrackServer}" : $"  ✗ Bistrack {bistrackServer} NOT reachable");
            if (!ok)
                result.Issues.Add(new DiagnosticIssue(
                    $"Cannot reach Bistrack server at {bistrackServer}.", IssueSeverity.Warning));
        }
    }

    /// <summary>
    /// Returns true once a connection completes and false on any exception, including the 5-second
    /// cap, which is linked to the caller's token; the client is disposed at once.
    /// </summary>
    private static async Task<bool> TcpProbeAsync(string host, int port, CancellationToken ct)
    {
        try
        {
            using var tcp = new System.Net.Sockets.TcpClient();
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(5));
            await tcp.ConnectAsync(host, port, cts.Token);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Private to this module and used only to choose the branch in RunAsync.
    /// </summary>
    private enum PosConnectionMode
    {
        FileImportOnly,
        FtpBased,
        DirectConnection,
        Unknown
    }
}
