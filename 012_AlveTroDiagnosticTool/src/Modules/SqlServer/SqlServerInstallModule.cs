/*
 * Inspects the local SQL Server instances found by SqlInstanceProber and turns its findings into
 * diagnostic issues, several of which carry a fix delegate. Instances are reported first and
 * stopped ones get a start-service fix. Running ones are then checked for AlveTro databases and
 * for unrelated databases that call for a separate ALVETRO2025 instance, and finally each running
 * instance's major version is graded. The fix delegates are not run here; they capture the
 * progress sink and token and call the private install or start helpers, which drive
 * PowerShellEngine. Success is recomputed at the end from issue severities.
 */
using AlveTro.DiagnosticTool.Models;
using AlveTro.DiagnosticTool.Modules.Core;
using AlveTro.DiagnosticTool.Services;

namespace AlveTro.DiagnosticTool.Modules.SqlServer;

public class SqlServerInstallModule : IDiagnosticModule
{
    private readonly SqlInstanceProber _prober;
    private readonly PowerShellEngine _ps;

    public SqlServerInstallModule(SqlInstanceProber prober, PowerShellEngine ps)
    {
        _prober = prober;
        _ps = ps;
    }

    public string Title => "SQL Server Express";
    public string Description => "Detects SQL Server instances, checks version, and reports upgrade/install requirements for SQL Server 2025 Express.";
    public string Category => "SQL Server";

    public async Task<DiagnosticResult> RunAsync(DiagnosticContext context, IProgress<string> progress, CancellationToken ct = default)
    {
        var result = new DiagnosticResult { ModuleName = Title, Success = true };

        // ── Step 1: Discover instances ────────────────────────────────────────
        progress.Report("Scanning for SQL Server instances...");
        // The scan result drives every later step; an empty list stops the run at once with a
        // Critical issue and Success false.
        var instances = await _prober.ScanLocalInstancesAsync(ct);

        if (instances.Count == 0)
        {
            progress.Report("No SQL Server instances found.");
            result.Issues.Add(new DiagnosticIssue(
                "No SQL Server instances detected on this machine.",
                IssueSeverity.Critical)
            {
                SuggestedFix = new DiagnosticFix(
                    "Install SQL Server 2022 Express on the default SQLEXPRESS instance",
                    () => InstallSqlExpressAsync("SQLEXPRESS", progress, ct))
            });
            result.Success = false;
            return result;
        }

        progress.Report($"Found {instances.Count} instance(s).");

        foreach (var instance in instances)
        {
            progress.Report($"  Instance: {instance.InstanceName} | Version: {instance.Version} | Running: {instance.IsRunning} | Databases: {instance.Databases.Count}");

            // Each stopped instance gets its own fix, and because the foreach variable is fresh on
            // every iteration, each lambda starts the service of the instance it was created for.
            if (!instance.IsRunning)
            {
                result.Issues.Add(new DiagnosticIssue(
                    $"SQL Server instance {instance.InstanceName} is installed but not running.",
                    IssueSeverity.Error)
                {
                    SuggestedFix = new DiagnosticFix(
                        $"Start SQL Server service for {instance.InstanceName}",
                        () => StartSqlServiceAsync(instance.InstanceName, progress, ct))
                });
            }
        }

        // ── Step 2: Checks for instances that are running ─────────────────────
        var runningInstances = instances.Where(i => i.IsRunning).ToList();
        // An instance counts as holding AlveTro data when any database name starts with AlveTro or
        // MM3, or equals MM, all compared case-insensitively.
        var mmInstances = runningInstances.Where(i =>
            i.Databases.Any(db =>
                db.StartsWith("AlveTro", StringComparison.OrdinalIgnoreCase) ||
                db.StartsWith("MM3", StringComparison.OrdinalIgnoreCase) ||
                db.Equals("MM", StringComparison.OrdinalIgnoreCase))).ToList();

        if (mmInstances.Any())
        {
            foreach (var instance in mmInstances)
            {
                progress.Report($"  MM databases on {instance.InstanceName}: {string.Join(", ", instance.Databases.Where(db => db.StartsWith("AlveTro", StringComparison.OrdinalIgnoreCase) || db.StartsWith("MM3", StringComparison.OrdinalIgnoreCase)))}");
                // One Info issue is added for each matching instance, and each one quotes the
                // total number of matching instances.
                result.Issues.Add(new DiagnosticIssue(
                    $"Found {mmInstances.Count} instance(s) with AlveTro databases.",
                    IssueSeverity.Info));
            }
        }
        else
        {
            // Finding no AlveTro databases is only a Warning, so on its own it does not fail the
            // check.
            result.Issues.Add(new DiagnosticIssue(
                "No AlveTro databases found on any SQL Server instance.",
                IssueSeverity.Warning));
        }

        // If any running instances contain non-MM databases, recommend a new dedicated instance:
        if (runningInstances.Any(i => i.IsRunning && _prober.HasNonAlveTroDatabases(i)))
        {
            // The dedicated-instance fix is offered only while no instance with that name exists
            // (compared case-insensitively), so runs after it is installed stop suggesting it.
            if (!instances.Any(i => i.InstanceName.Equals("ALVETRO2025", StringComparison.OrdinalIgnoreCase)))
            {
                // First cannot throw here because the enclosing Any already found such an
                // instance; only the first shared instance is named in the issue.
                var sharedInstance = instances.First(i => i.IsRunning && _prober.HasNonAlveTroDatabases(i));
                progress.Report($"  Instance {sharedInstance.InstanceName} has non-MM databases — recommending new named instance.");
                result.Issues.Add(new DiagnosticIssue(
                    $"Instance {sharedInstance.InstanceName} contains non-AlveTro databases. " +
                    "A separate ALVETRO2025 instance is recommended to avoid conflicts.",
                    IssueSeverity.Warning)
                {
                    SuggestedFix = new DiagnosticFix(
                        "Install new SQL Server 2025 Express as named instance ALVETRO2025",
                        () => InstallSqlExpressAsync("ALVETRO2025", progress, ct))
                });
            }
        }

        // Version-based suggestions for all running instances
        foreach (var instance in instances.Where(i => i.IsRunning))
        {
            // Empty versions and the literal Unknown are skipped, so no version issue is raised
            // for them.
            if (!string.IsNullOrEmpty(instance.Version) && instance.Version != "Unknown")
            {
                // Holds the parsed major number. For example, 15.0.4153.1 gives 15 and a Warning,
                // 16.0.1000.6 gives 16 and an Info, 17 or higher gives only a progress line, and
                // an unparsable first part gives 0, which matches no branch.
                var isPreSql2025 = ParseMajorVersion(instance.Version);
                if (isPreSql2025 > 0 && isPreSql2025 < 16)
                {
                    result.Issues.Add(new DiagnosticIssue(
                        $"Instance {instance.InstanceName} is running SQL Server {instance.Version} (pre-2022). " +
                        "Upgrade to SQL Server 2025 Express is recommended — use the Claude AI tab.",
                        IssueSeverity.Warning));
                }
                else if (isPreSql2025 == 16)
                {
                    result.Issues.Add(new DiagnosticIssue(
                        $"Instance {instance.InstanceName} is running SQL Server 2022 ({instance.Version}). " +
                        $"SQL Server 2025 upgrade is available — use the Claude AI tab.",
                        IssueSeverity.Info));
                }
                else if (isPreSql2025 >= 17)
                {
                    progress.Report($"  {instance.InstanceName} version {instance.Version} (SQL 2025) — up to date.");
                }
            }
        }

        // No Critical or Error issues means the check passed.
        // Warnings (e.g. version upgrade suggestions) do not fail the check.
        result.Success = !result.Issues.Any(i => (int)i.Severity >= (int)IssueSeverity.Error);

        return result;
    }

    /// <summary>
    /// Downloads the Express installer into a temp folder when it is not already there, then runs
    /// it unattended for the given instance name and waits for it to exit.
    /// </summary>
    private async Task InstallSqlExpressAsync(
        string instanceName,
        IProgress<string> progress,
        CancellationToken ct)
    {
        progress.Report($"Preparing SQL Server 2025 Express installation (instance: {instanceName})...");

        // Using /ACTION=Install with /INSTANCENAME allows a side-by-side named instance.
        //
        // Parameters:
        //   /FEATURES=SQLEngine            — engine only (Express doesn't include SSMS/Tools)
        //   /INSTANCENAME=<name>           — named instance e.g. ALVETRO2025
        //   /SQLSVCACCOUNT                 — run as Network Service (no credentials needed)
        //   /SQLSYSADMINACCOUNTS           — Administrators group gets sysadmin
        //   /TCPENABLED=1                  — enable TCP/IP for remote access
        //   /IACCEPTSQLSERVERLICENSETERMS  — required for silent install
        //   /QUIET                         — silent (no UI)

        var installerArgs =
            $"/ACTION=Install /FEATURES=SQLEngine /INSTANCENAME={instanceName} " +
            $"/SQLSVCACCOUNT=\"NT AUTHORITY\\NETWORK SERVICE\" " +
            $"/SQLSYSADMINACCOUNTS=\"BUILTIN\\Administrators\" " +
            $"/TCPENABLED=1 /NPENABLED=0 /IACCEPTSQLSERVERLICENSETERMS /QUIET";

        // Use the cached installer if already downloaded
        var cachedInstaller = Path.Combine(
            Path.GetTempPath(), "SQL2022Express", "SQLEXPR_x64_ENU.exe");

        // The download writes to the same temp path checked here, so a later install reuses the
        // file instead of fetching it again.
        if (!File.Exists(cachedInstaller))
        {
            progress.Report("Downloading SQL Server 2022 Express installer...");
            // The temp folder path is placed inside a single-quoted PowerShell string, so any
            // embedded single quote is doubled; a path segment it's becomes it''s.
            var downloadScript = $@"
$dest = '{Path.Combine(Path.GetTempPath(), "SQL2022Express").Replace("'", "''")}'
New-Item -ItemType Directory -Force -Path $dest | Out-Null
$url = 'https://download.microsoft.com/download/5/1/4/5148F373-1678-44E4-A354-A4E33E3FD4B6/SQL2022-SSEI-Expr.exe'
Invoke-WebRequest -Uri $url -OutFile (Join-Path $dest 'SQLEXPR_x64_ENU.exe') -UseBasicParsing
Write-Host 'Download complete.'
";
            await _ps.RunAsync(downloadScript, progress, ct, false);
        }

        progress.Report($"Running SQL Server 2022 Express installer for instance {instanceName}...");
        // Start-Process with -Wait blocks until the installer exits, and -Verb RunAs requests
        // elevation. The whole argument string sits inside single quotes, so the double quotes
        // around the account names reach the installer unchanged.
        await _ps.RunAsync(
            $"Start-Process -FilePath '{cachedInstaller.Replace("'", "''")}' -ArgumentList '{installerArgs.Replace("'", "''")}' -Wait -Verb RunAs",
            progress, ct, true);

        progress.Report("SQL Server installation complete.");
    }

    /// <summary>
    /// Maps the probed instance name to a Windows service name and starts that service. Local
    /// default-instance aliases map to MSSQLSERVER; any other name keeps only the text after the
    /// last backslash, so HOST\SQLEXPRESS and a bare SQLEXPRESS both become MSSQL$SQLEXPRESS.
    /// </summary>
    private async Task StartSqlServiceAsync(string instanceName, IProgress<string> progress, CancellationToken ct)
    {
        // Named instance service name: MSSQL$<INSTANCENAME> (strip the host prefix)
        var svcName = instanceName.Equals(".", StringComparison.OrdinalIgnoreCase) ||
                      instanceName.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
                      instanceName.Equals("(local)", StringComparison.OrdinalIgnoreCase) ||
                      instanceName.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase)
            ? "MSSQLSERVER"
            : $"MSSQL${instanceName.Split('\\').Last()}";

        progress.Report($"Starting SQL Server service: {svcName}...");
        await _ps.RunAsync($"Start-Service -Name '{svcName.Replace("'", "''")}'", progress, ct, true);
        progress.Report("SQL Server service started.");
    }

    /// <summary>
    /// Returns the integer before the first dot, or 0 when that part is not a number; for example,
    /// 16.0.1000.6 gives 16 and an empty string gives 0.
    /// </summary>
    private static int ParseMajorVersion(string version)
    {
        var parts = version.Split('.');
        return parts.Length >= 1 && int.TryParse(parts[0], out var major) ? major : 0;
    }
}
