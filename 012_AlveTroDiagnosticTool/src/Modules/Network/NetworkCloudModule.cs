/*
 * Runs a fixed sequence of network checks against two hard-coded hosts and gathers the findings
 * into one DiagnosticResult. It resolves both hosts through DNS, then opens a TCP connection to
 * the SQL host on 1433 and to the API host on 443. Last, it runs a PowerShell query for outbound
 * firewall block rules on 1433. Each step adds DiagnosticIssue entries to the shared result and
 * sends status lines through progress instead of throwing, so the later steps still run after an
 * earlier one fails; Success is worked out once, at the end, from the collected severities.
 */
using System.Net;
using AlveTro.DiagnosticTool.Modules.Core;
using AlveTro.DiagnosticTool.Services;

namespace AlveTro.DiagnosticTool.Modules.Network;

/// <summary>Checks DNS, TCP connectivity, and firewall rules for the AlveTro cloud stack.</summary>
public class NetworkCloudModule : IDiagnosticModule
{
    /// <summary>
    /// Used only by CheckFirewallAsync, which is the one non-static helper; the DNS and TCP checks
    /// need no instance state.
    /// </summary>
    private readonly PowerShellEngine _ps;

    private const string AzureSqlHost = "cloud-sql.example";
    private const int AzureSqlPort = 1433;
    private const string ApiHost = "www.pricing-cloud.example";

    public NetworkCloudModule(PowerShellEngine ps) => _ps = ps;

    public string Title => "Network & Cloud Connectivity";
    public string Description => "Tests connectivity to Azure SQL, pricing-cloud.example API, DNS resolution, and Windows Firewall rules.";
    public string Category => "Network";

    public async Task<DiagnosticResult> RunAsync(DiagnosticContext context, IProgress<string> progress, CancellationToken ct = default)
    {
        // Success is recomputed from the issues before returning, so this starting value only
        // holds while the checks run.
        var result = new DiagnosticResult { ModuleName = Title, Success = true };

        // 1. DNS resolution
        progress.Report("Checking DNS resolution...");
        // The lookups are awaited one after another, and the second runs even if the first fails,
        // because CheckDnsAsync records errors instead of throwing.
        await CheckDnsAsync(AzureSqlHost, "Azure SQL", result, progress, ct);
        await CheckDnsAsync(ApiHost, "pricing-cloud.example API", result, progress, ct);

        // 2. TCP connection to Azure SQL (port 1433)
        progress.Report($"Testing TCP connection to Azure SQL ({AzureSqlHost}:{AzureSqlPort})...");
        // Only a TCP handshake is attempted, with no SQL login or TLS, so "reachable" here does
        // not prove that credentials or the database itself work.
        if (await TcpProbeAsync(AzureSqlHost, AzureSqlPort, ct))
        {
            progress.Report($"  ✓ Azure SQL ({AzureSqlHost}:{AzureSqlPort}) is reachable.");
        }
        else
        {
            result.Issues.Add(new DiagnosticIssue(
                $"Cannot connect to Azure SQL server ({AzureSqlHost}:{AzureSqlPort}). Cloud sync will fail.",
                IssueSeverity.Error));
            progress.Report($"  ✗ Azure SQL NOT reachable — port 1433 may be blocked.");
        }

        // 3. TCP connection to the cloud API (port 443)
        progress.Report($"Testing TCP connection to {ApiHost}:443...");
        if (await TcpProbeAsync(ApiHost, 443, ct))
        {
            progress.Report($"  ✓ {ApiHost}:443 is reachable.");
        }
        else
        {
            result.Issues.Add(new DiagnosticIssue(
                $"Cannot connect to {ApiHost}:443. Cloud features (sync, licensing, AI analysis) will not work.",
                IssueSeverity.Error));
            progress.Report($"  ✗ {ApiHost}:443 NOT reachable.");
        }

        // 4. Firewall rules — check Windows Firewall state
        progress.Report("Checking Windows Firewall rules for outbound port 1433...");
        await CheckFirewallAsync(result, progress, ct);

        // Decide overall success
        result.Success = !result.Issues.Any(i => i.Severity >= IssueSeverity.Error);

        return result;
    }

    private static async Task CheckDnsAsync(string host, string label, DiagnosticResult result, IProgress<string> progress, CancellationToken ct)
    {
        try
        {
            // If the caller cancels, the resulting exception is caught below and recorded as a DNS
            // failure, like any other error.
            var addresses = await Dns.GetHostAddressesAsync(host, ct);
            // Only the first resolved address is shown, even when the lookup returns several.
            progress.Report($"  ✓ DNS {label} ({host}) resolved to {addresses[0]}");
        }
        catch (Exception ex)
        {
            result.Issues.Add(new DiagnosticIssue(
                $"DNS resolution failed for {label} ({host}): {ex.Message}",
                IssueSeverity.Error));
            progress.Report($"  ✗ DNS {label} ({host}) FAILED");
        }
    }

    /// <summary>
    /// Returns true once a connection completes and false on any exception, including refusal, a
    /// failed lookup, the 5-second timeout or caller cancellation; the client is disposed straight
    /// away, so the connection is closed again.
    /// </summary>
    private static async Task<bool> TcpProbeAsync(string host, int port, CancellationToken ct)
    {
        try
        {
            using var tcp = new System.Net.Sockets.TcpClient();
            // The linked source lets either the caller's token or the local 5-second timer cancel
            // the connect, whichever fires first.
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

    private async Task CheckFirewallAsync(DiagnosticResult result, IProgress<string> progress, CancellationToken ct)
    {
        try
        {
            // The script keeps only outbound Block rules whose port filter has RemotePort 1433 and
            // prints one line; the word WARNING in that line is what the C# below tests for.
            var script = @"
$rules = Get-NetFirewallRule -Direction Outbound -Action Block -ErrorAction SilentlyContinue |
    Get-NetFirewallPortFilter | Where-Object { $_.RemotePort -eq 1433 }
if ($rules) {
    Write-Output ""WARNING: Outbound block rules found for port 1433: $($rules.Count)""
} else {
    Write-Output ""No outbound block rules for port 1433 found.""
}
";
            // The first tuple item is discarded; only the captured standard output decides the
            // outcome.
            var (_, stdout) = await _ps.RunCapturedAsync(script, ct);
            // Takes the first trimmed, non-blank line that does not start with "ERR:"; if there is
            // none, the fallback text is used, which has no WARNING and so is reported on the
            // check-mark branch.
            var firewallLine = stdout.Split('\n')
                .Select(l => l.Trim())
                .FirstOrDefault(l => l.Length > 0 && !l.StartsWith("ERR:"))
                ?? "Could not determine firewall state.";

            if (firewallLine.Contains("WARNING"))
            {
                result.Issues.Add(new DiagnosticIssue(
                    "Windows Firewall has outbound block rules for port 1433. Azure SQL connectivity may be blocked.",
                    IssueSeverity.Warning));
                progress.Report($"  ⚠ {firewallLine}");
            }
            else
            {
                progress.Report($"  ✓ {firewallLine}");
            }
        }
        catch (Exception ex)
        {
            progress.Report($"  Could not check firewall rules: {ex.Message}");
        }
    }
}
