/*
 * Shows a grouped catalogue of installation scripts, lets the user pick one, and either launches
 * it elevated in PowerShell with a transcript log or copies a SQL script to the clipboard. Script
 * files are resolved in a fixed order: a fresh Azure Blob Storage download, then the ProgramData
 * cache, then a resource embedded in the assembly. PreloadAllScriptsAsync fills that same cache in
 * advance, fetching only blobs newer than the cached copies, and ExecuteScript re-resolves the
 * chosen script just before launching it. Selection state drives the derived flags and the Can*
 * checks that enable each command.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows;
using Azure.Storage.Blobs;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using AlveTro.Common.Enums;
using AlveTro.Common.Services;
using AlveTro.Extensions;
using AlveTro.Startup.Services;
using AlveTro.Startup.Views;
using AlveTro.Startup.ViewModels;
using Microsoft.Extensions.Logging;

namespace AlveTro.ViewModels;

/// <summary>
/// DevExpress generates a proxy for this POCO class, so the virtual properties raise change
/// notifications, OnSelectedScriptChanged runs when SelectedScript is set, and each [Command]
/// method is exposed with its matching Can* method as the can-execute check.
/// </summary>
[POCOViewModel]
public class InstallationScriptsViewModel : ViewModelBase
{
    private readonly ILogger<InstallationScriptsViewModel> logger;
    private readonly IBlobAccessService blobAccessService;

    /// <summary>
    /// Both the preload loop and ResolveScriptAsync open this container, so the two paths always
    /// read the same blobs.
    /// </summary>
    private const string BlobContainerName = "alvetrodownloads";

    /// <summary>
    /// Machine-wide cache shared by PreloadAllScriptsAsync, ResolveScriptAsync and ExtractScript,
    /// each writing a script under its ScriptFileName, so all three overwrite the same file for a
    /// given script.
    /// </summary>
    private static readonly string ScriptCacheFolder = Path.Combine("C:\\ProgramData\\LorraBex\\AlveTro", "Scripts");
    /// <summary>
    /// Per-user temp folder that holds both the copy of each launched script and its timestamped
    /// transcript, so a log can be read beside the exact script that produced it.
    /// </summary>
    private static readonly string LogFolder = Path.Combine(Path.GetTempPath(), "AlveTro", "InstallationScripts", "Logs");
    /// <summary>
    /// Built once in the constructor and never reassigned; the preload flattens it across every
    /// category.
    /// </summary>
    public ObservableCollection<ScriptCategory> Categories { get; }

    public virtual InstallationScript? SelectedScript { get; set; }

    /// <summary>
    /// This flag and the two script-type flags below are recomputed only in OnSelectedScriptChanged
    /// and are not meant to be set from elsewhere.
    /// </summary>
    public virtual bool HasSelection { get; set; }
    public virtual bool SelectedScriptIsSql { get; set; }
    public virtual bool SelectedScriptIsPowerShell { get; set; }
    /// <summary>
    /// Set only after a launch succeeds; the transcript may not exist yet at that moment, which is
    /// why the log commands check that the file exists.
    /// </summary>
    public virtual string? LastLogPath { get; set; }
    public virtual bool HasLastLog { get; set; }
    public virtual string? StatusMessage { get; set; }
    /// <summary>
    /// True for the whole preload, including the early return when no connection can be made,
    /// because the finally block clears it in both cases.
    /// </summary>
    public virtual bool IsPreloading { get; set; }

    /// <summary>
    /// Pre-loads all scripts from Azure Blob Storage into ProgramData cache.
    /// Downloads a script only when it is not cached yet or the blob is newer than the cached file.
    /// Fire-and-forget safe: catches all exceptions and logs warnings.
    /// </summary>
    public async Task PreloadAllScriptsAsync()
    {
        IsPreloading = true;
        StatusMessage = "Downloading latest scripts...";
        try
        {
            // The cache folder must exist before DownloadToCacheAsync creates its .download file
            // inside it.
            Directory.CreateDirectory(ScriptCacheFolder);

            // ToList takes a snapshot, so the loop walks a fixed list even while the await calls
            // inside it are in progress.
            var allScripts = Categories.SelectMany(c => c.Scripts).ToList();
            var downloaded = 0;
            var skipped = 0;
            var failed = 0;

            BlobContainerClient container;
            try
            {
                // If connecting fails, there is nothing to compare against, so the whole preload
                // stops and later launches fall back to the cache or the embedded resource; the
                // outer finally still runs after this return.
                container = await blobAccessService.GetContainerClientAsync(AzureStorageAccountType.PridaVex, BlobContainerName, "rl");
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Could not connect to blob storage for script preload — using cached/embedded scripts");
                StatusMessage = null;
                IsPreloading = false;
                return;
            }

            foreach (var script in allScripts)
            {
                try
                {
                    // The skipped count also includes scripts with no blob path, such as the SQL
                    // entry, even though the summary log calls them up to date.
                    if (string.IsNullOrEmpty(script.BlobPath))
                    {
                        skipped++;
                        continue;
                    }

                    var localPath = Path.Combine(ScriptCacheFolder, script.ScriptFileName);
                    var blobClient = container.GetBlobClient(script.BlobPath);

                    // Check if cached file exists and blob is newer
                    var shouldDownload = true;
                    // With no cached file, shouldDownload stays true and no properties request is
                    // made.
                    if (File.Exists(localPath))
                    {
                        var blobProperties = await blobClient.GetPropertiesAsync();
                        var blobLastModified = blobProperties.Value.LastModified.UtcDateTime;
                        var localLastModified = File.GetLastWriteTimeUtc(localPath);

                        // DownloadToCacheAsync writes the file at download time, so the cached
                        // write time lands after the blob's modification time. For example, a blob
                        // modified at 10:00 UTC and cached at 10:05 is skipped; a blob re-uploaded
                        // at 10:10 is fetched again.
                        if (blobLastModified <= localLastModified)
                        {
                            shouldDownload = false;
                            skipped++;
                        }
                    }

                    if (shouldDownload)
                    {
                        StatusMessage = $"Downloading {script.Title}...";
                        // StatusMessage names the script first, so the UI shows which download is
                        // in progress while this await runs.
                        await DownloadToCacheAsync(blobClient, localPath);
                        downloaded++;
                        logger.LogInformation("Preloaded script: {BlobPath} → {LocalPath}", script.BlobPath, localPath);
                    }
                }
                catch (Exception ex)
                {
                    // A failure affects only this script; the loop continues with the next one and
                    // the cached copy stays untouched.
                    failed++;
                    // Swallow: will fall back to cached or embedded when actually needed
                    logger.LogWarning(ex, "Failed to preload script {ScriptName}, skipping", script.ScriptFileName);
                }
            }

            // The three counts add up to the number of scripts in allScripts, because each script
            // increments exactly one of them.
            logger.LogInformation("Script preload complete: {Downloaded} downloaded, {Skipped} up-to-date, {Failed} failed",
                downloaded, skipped, failed);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Script preload encountered an unexpected error");
        }
        finally
        {
            // Clearing both values here resets the UI after a success, after a failure, or after
            // the early return.
            StatusMessage = null;
            IsPreloading = false;
        }
    }

    /// <summary>
    /// Sets up the fixed script catalogue; nothing is downloaded here, so PreloadAllScriptsAsync
    /// has to be started separately.
    /// </summary>
    public InstallationScriptsViewModel(ILogger<InstallationScriptsViewModel> logger, IBlobAccessService blobAccessService)
    {
        this.logger = logger;
        this.blobAccessService = blobAccessService;

        // Each entry's arguments map, in order, to Title, Description, ScriptFileName,
        // ResourceSubPath, BlobPath, DocSlug and ScriptType. The SQL entry has empty resource and
        // blob paths, so the preload skips it and it is only reachable through
        // CopyScriptToClipboard.
        Categories =
        [
            new ScriptCategory("SQL Server",
            [
                new InstallationScript(
                    "Create AlveTro Database",
                    "Generates a fresh AlveTro database with all required tables, stored procedures, and seed data. Click 'Copy to Clipboard', then open SQL Server Management Studio (SSMS), connect to your SQL Server instance, and paste and execute the script to create the database. Note: This script is retained for emergency and manual recovery scenarios. Normal database creation uses the built-in setup wizard.",
                    "AlveTro3DBCreation.sql",
                    "",
                    "",
                    "",
                    ScriptType.Sql),
                new InstallationScript(
                    "Set Execution Policy",
                    "Sets the PowerShell execution policy to RemoteSigned for the current user. This allows PowerShell scripts to run on the machine without requiring the -ExecutionPolicy Bypass flag. Run this first if scripts are being blocked by Windows.",
                    "Set-ExecutionPolicy.ps1",
                    "SqlScripts.Powershell",
                    "scripts/Set-ExecutionPolicy.ps1",
                    "support/scripts/set-execution-policy",
                    ScriptType.PowerShell),
                new InstallationScript(
                    "Install SQL Express",
                    "Downloads and installs a fresh SQL Server 2025 Express instance with TCP/IP enabled, auto-start services, and Mixed Mode authentication (Windows Authentication plus SQL logins; the sa account stays disabled).Use this for new AlveTro workstations that have no SQL Server installed. NOTE: the default instance name is now ALVETRO (pass -InstanceName SQLEXPRESS for the old name). For a user-friendly flow, use the SQL Server Tools button above instead.",
                    "Install-SQLExpress.ps1",
                    "SqlScripts.Powershell",
                    "scripts/Install-SQLExpress.ps1",
                    "support/scripts/install-sql-express",
                    ScriptType.PowerShell),
                new InstallationScript(
                    "Enable Remote (LAN) Access",
                    "Checks everything this PC needs so another computer on the same store network can run AlveTro against the database here: mixed-mode SQL authentication, TCP/IP, SQL Server Browser, Windows Firewall rules, and the shared AlveTro login. Finishes with a real SQL-authenticated login attempt, which is the only thing that proves a workstation can actually connect. This script REPORTS ONLY by default and changes nothing. It opens a PowerShell console -- to apply the fixes, run it again in that console with -Apply (for example: .\\Enable-SQLRemoteAccess.ps1 -Apply). It refuses to modify a SQL instance it cannot prove belongs to AlveTro, and it never touches a firewall rule it did not create.",
                    "Enable-SQLRemoteAccess.ps1",
                    "SqlScripts.Powershell",
                    "scripts/Enable-SQLRemoteAccess.ps1",
                    "support/scripts/enable-sql-remote-access",
                    ScriptType.PowerShell),
                new InstallationScript(
                    "Install SSMS",
                    "Downloads and installs SQL Server Management Studio 22 with automatic backup and restore of existing settings. Uninstalls old SSMS versions (18, 19, 20) as part of the process.",
                    "Install-SSMS.ps1",
                    "SqlScripts.Powershell",
                    "scripts/Install-SSMS.ps1",
                    "support/scripts/install-ssms",
                    ScriptType.PowerShell),
                new InstallationScript(
                    "Upgrade SQL Express",
                    "In-place upgrade of an existing SQL Server Express instance to SQL Server 2025 Express. Backs up every database individually before upgrading, then updates compatibility levels. Only works with a single Express instance.",
                    "Upgrade-SQLExpress.ps1",
                    "SqlScripts.Powershell",
                    "scripts/Upgrade-SQLExpress.ps1",
                    "support/scripts/upgrade-sql-express",
                    ScriptType.PowerShell),
                new InstallationScript(
                    "Uninstall SQL Server",
                    "Discovers SQL Server instances and lets you remove ONLY the ones that belong to AlveTro. Any instance holding a non-AlveTro database (e.g. an ECi IxvaTec POS instance), that is empty, or that cannot be read is protected and can never be selected — there is no override. Never auto-selects. Backs up databases before removal (optional). Uses the official Microsoft setup.exe /ACTION=Uninstall method.",
                    "Uninstall-SQLServer.ps1",
                    "SqlScripts.Powershell",
                    "scripts/Uninstall-SQLServer.ps1",
                    "support/scripts/uninstall-sql-server",
                    ScriptType.PowerShell),
                new InstallationScript(
                    "Uninstall SSMS",
                    "Removes old SQL Server Management Studio installations and language packs. By default only removes versions older than SSMS 22. Use -All to remove everything including SSMS 22.",
                    "Uninstall-SSMS.ps1",
                    "SqlScripts.Powershell",
                    "scripts/Uninstall-SSMS.ps1",
                    "support/scripts/uninstall-ssms",
                    ScriptType.PowerShell),
            ]),
            new ScriptCategory("OLEDB",
            [
                new InstallationScript(
                    "Install OLEDB 12.0",
                    "Downloads and installs the Microsoft Access Database Engine 2016 (64-bit) which provides the Microsoft.ACE.OLEDB.12.0 provider. Required by AlveTro for IxvaTec POS data import from MS Access .mdb files. Detects 32-bit Office conflicts before installing.",
                    "Install-OleDb12.ps1",
                    "OLEDB.Powershell",
                    "scripts/Install-OleDb12.ps1",
                    "support/scripts/install-oledb-12",
                    ScriptType.PowerShell),
            ]),
            new ScriptCategory("Prerequisites",
            [
                new InstallationScript(
                    "Install or Repair .NET 10 Desktop Runtime",
                    "Installs the newest .NET 10 Desktop Runtime, or REPAIRS the one already installed. Checks the installed runtime's files against Microsoft's own manifest and lists anything missing, then installs a newer patch if the machine is behind or runs the installer's repair if it is current, and re-checks afterwards. Use this when AlveTro fails to launch with a .NET runtime error, or reports \"Your .NET Desktop Runtime installation is damaged\" (a missing System.*.dll or vcruntime*.dll). Updating or reinstalling AlveTro does not fix that — the runtime itself has to be repaired.",
                    "Install-DotNetRuntime.ps1",
                    "DotNet.Powershell",
                    "scripts/Install-DotNetRuntime.ps1",
                    "support/scripts/install-dotnet-runtime",
                    ScriptType.PowerShell),
            ]),
        ];
    }

    /// <summary>
    /// Runs each time SelectedScript is set; a null selection clears HasSelection and
    /// SelectedScriptIsSql.
    /// </summary>
    protected void OnSelectedScriptChanged()
    {
        HasSelection = SelectedScript is not null;
        SelectedScriptIsSql = SelectedScript?.ScriptType == ScriptType.Sql;
        SelectedScriptIsPowerShell = SelectedScript?.ScriptType != ScriptType.Sql;
    }

    /// <summary>
    /// Setting the property through this command triggers OnSelectedScriptChanged. An item that is
    /// not an InstallationScript, such as a category, clears the selection.
    /// </summary>
    [Command]
    public void SelectScript(object item) => SelectedScript = item as InstallationScript;

    [Command]
    public void LaunchGuidedSetup()
    {
        try
        {
            var viewModel = DI.Get<SqlServerSetupViewModel>();
            // Prefers the active window so the modal dialog stays above whichever window the user
            // is in, and falls back to the main window when none is active.
            var owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? Application.Current.MainWindow;

            new SqlServerSetupWindow(viewModel) { Owner = owner }.ShowDialog();

            // ShowDialog blocks until the dialog closes, so SqlChanged reflects what the user did;
            // the cache is invalidated only when the dialog reports a change.
            if (viewModel.SqlChanged)
                DI.Get<ISqlServerScannerService>().InvalidateCache();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error opening guided SQL Server Setup from the scripts dialog");
        }
    }

    [Command]
    public async Task ExecuteScript()
    {
        // This guard also lets the catch blocks below read SelectedScript.Title without a null
        // check.
        if (SelectedScript is null) return;

        try
        {
            StatusMessage = "Downloading latest script...";
            // Always tries a fresh blob download first, unlike the preload's timestamp check, so a
            // launch uses the newest script whenever storage can be reached.
            var scriptPath = await ResolveScriptAsync(SelectedScript);
            StatusMessage = null;

            Directory.CreateDirectory(LogFolder);
            var logCopyPath = Path.Combine(LogFolder, SelectedScript.ScriptFileName);
            // Keeps a copy of the exact script that ran next to its log; overwrite replaces the
            // copy from any earlier run of the same script.
            File.Copy(scriptPath, logCopyPath, overwrite: true);

            // The timestamp gives each run its own log; for example, running Install-SSMS.ps1 at
            // 14:05:09 produces a name ending in _140509.log, so only two runs in the same second
            // would share a file.
            var logFileName = $"{Path.GetFileNameWithoutExtension(SelectedScript.ScriptFileName)}_{DateTime.Now:yyyyMMdd_HHmmss}.log";
            var logPath = Path.Combine(LogFolder, logFileName);

            logger.LogInformation("Launching script: {ScriptName} → {Path}, log → {LogPath}", SelectedScript.Title, scriptPath, logPath);

            // Doubling single quotes escapes them inside PowerShell single-quoted strings, so a
            // path like O'Neil becomes O''Neil and the command is still parsed as intended.
            var quotedLogPath = logPath.Replace("'", "''");
            var quotedScriptPath = scriptPath.Replace("'", "''");
            // The try/finally stops the transcript even if the script throws. -Force lets
            // Start-Transcript overwrite an existing file.
            var command = $"Start-Transcript -Path '{quotedLogPath}' -Force; " +
                          $"try {{ & '{quotedScriptPath}' }} finally {{ Stop-Transcript }}";

            // -EncodedCommand expects base64 of UTF-16LE text, which is what Encoding.Unicode
            // produces; this also avoids quoting the whole command on the command line.
            var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(command));

            // The runas verb with UseShellExecute asks for elevation. Process.Start returns once
            // the process starts, without waiting for the script; -NoExit keeps the console open
            // afterwards.
            Process.Start(new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = $"-NoExit -ExecutionPolicy Bypass -EncodedCommand {encoded}",
                Verb = "runas",
                UseShellExecute = true
            });

            LastLogPath = logPath;
            HasLastLog = true;
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // Native error 1223 is raised when the elevation prompt is declined; this is logged as
            // information and no error status is shown.
            logger.LogInformation("User cancelled UAC elevation for {ScriptName}", SelectedScript.Title);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to launch script: {ScriptName}", SelectedScript.Title);
            StatusMessage = $"Error: {ex.Message}";
        }
    }

    /// <summary>
    /// Only PowerShell entries can be launched, which keeps the SQL entry with empty blob and
    /// resource paths away from ExecuteScript.
    /// </summary>
    public bool CanExecuteScript() => SelectedScript is not null && SelectedScript.ScriptType == ScriptType.PowerShell;

    [Command]
    public void CopyScriptToClipboard()
    {
        if (SelectedScript is null) return;

        try
        {
            // Reads from the SQLScripts folder beside the application rather than from the blob
            // cache, so the SQL entry needs no blob path.
            var sqlPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SQLScripts", SelectedScript.ScriptFileName);

            if (!File.Exists(sqlPath))
            {
                StatusMessage = "Script file not found.";
                logger.LogWarning("SQL script not found at: {Path}", sqlPath);
                return;
            }

            var sql = File.ReadAllText(sqlPath);
            // A false return from TrySetText ends the method with its own status message and no
            // success log.
            if (!AlveTro.Services.ClipboardHelper.TrySetText(sql, logger))
            {
                StatusMessage = "Could not copy — the clipboard is in use by another application.";
                return;
            }
            StatusMessage = "Script copied to clipboard — paste and execute in SSMS.";
            logger.LogInformation("Copied SQL script to clipboard: {FileName}", SelectedScript.ScriptFileName);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to copy script to clipboard: {FileName}", SelectedScript.ScriptFileName);
            StatusMessage = $"Error: {ex.Message}";
        }
    }

    /// <summary>
    /// The null-conditional makes this false when nothing is selected.
    /// </summary>
    public bool CanCopyScriptToClipboard() => SelectedScript?.ScriptType == ScriptType.Sql;

    [Command]
    public void ViewLastLog()
    {
        // Re-checks the file at call time because it may have been deleted after CanViewLastLog
        // last ran.
        if (string.IsNullOrEmpty(LastLogPath) || !File.Exists(LastLogPath)) return;
        try
        {
            // With UseShellExecute, Windows opens the log in whatever application is associated
            // with .log files.
            Process.Start(new ProcessStartInfo(LastLogPath) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to open log file: {Path}", LastLogPath);
        }
    }

    /// <summary>
    /// HasLastLog is checked first, so no file-system call is made before any script has been
    /// launched.
    /// </summary>
    public bool CanViewLastLog() => HasLastLog && !string.IsNullOrEmpty(LastLogPath) && File.Exists(LastLogPath);

    [Command]
    public void OpenLogFolder()
    {
        try
        {
            // Creating the folder first means the shell has an existing path to open even before
            // any script has run.
            Directory.CreateDirectory(LogFolder);
            Process.Start(new ProcessStartInfo(LogFolder) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to open log folder");
        }
    }

    /// <summary>
    /// Downloads beside the cached copy, then moves it into place, so a failed download leaves
    /// the cached copy whole.
    /// </summary>
    private static async Task DownloadToCacheAsync(BlobClient blob, string localPath)
    {
        // The .download file sits beside the target, and FileMode.Create truncates any leftover
        // from an earlier failed attempt.
        var downloadPath = localPath + ".download";
        await using (var fileStream = new FileStream(downloadPath, FileMode.Create, FileAccess.Write))
        {
            await blob.DownloadToAsync(fileStream);
        }
        // The stream is disposed before this move, so the file is complete and unlocked when it
        // replaces the cached copy.
        File.Move(downloadPath, localPath, overwrite: true);
    }

    /// <summary>
    /// Returns a path in the cache folder, trying in turn a fresh download, the existing cache
    /// file, and finally extraction of the embedded resource; if the resource is missing too,
    /// ExtractScript's exception reaches the caller.
    /// </summary>
    private async Task<string> ResolveScriptAsync(InstallationScript script)
    {
        var localPath = Path.Combine(ScriptCacheFolder, script.ScriptFileName);

        try
        {
            // Any failure here, whether connecting, downloading or moving the file, is caught
            // below and falls through to the cache check.
            var container = await blobAccessService.GetContainerClientAsync(AzureStorageAccountType.PridaVex, BlobContainerName, "rl");
            var blob = container.GetBlobClient(script.BlobPath);

            Directory.CreateDirectory(ScriptCacheFolder);
            await DownloadToCacheAsync(blob, localPath);

            logger.LogInformation("Downloaded script from blob: {BlobPath} → {LocalPath}", script.BlobPath, localPath);
            return localPath;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Blob download failed for {BlobPath}, checking local cache", script.BlobPath);
        }

        // A failed download leaves any earlier cached file in place, so this check still finds the
        // last good copy.
        if (File.Exists(localPath))
        {
            logger.LogInformation("Using cached script: {Path}", localPath);
            return localPath;
        }

        logger.LogWarning("No cached script found, falling back to embedded resource for {FileName}", script.ScriptFileName);
        // Only reached when no cache file exists, so extracting into the cache folder does not
        // overwrite a downloaded copy.
        return ExtractScript(script.ScriptFileName, script.ResourceSubPath);
    }

    private string ExtractScript(string fileName, string resourceSubPath)
    {
        // For example, ResourceSubPath "OLEDB.Powershell" with Install-OleDb12.ps1 gives
        // AlveTro.Scripts.OLEDB.Powershell.Install-OleDb12.ps1.
        var resourceName = $"AlveTro.Scripts.{resourceSubPath}.{fileName}";
        var assembly = Assembly.GetExecutingAssembly();

        // If the resource is missing, the exception message lists the resource names that contain
        // "Scripts", so a mismatched path can be spotted from the log.
        using var stream = assembly.GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException(
                $"Embedded script not found: {resourceName}. " +
                $"Available: {string.Join(", ", assembly.GetManifestResourceNames().Where(n => n.Contains("Scripts")))}");

        Directory.CreateDirectory(ScriptCacheFolder);
        // Writes to the same cache path that the download would use, so later launches find this
        // file as the cached copy.
        var tempPath = Path.Combine(ScriptCacheFolder, fileName);
        using var fileStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write);
        stream.CopyTo(fileStream);
        return tempPath;
    }
}

/// <summary>
/// Scripts is an ObservableCollection, so a bound view sees entries added to a category after
/// construction.
/// </summary>
public record ScriptCategory(string Name, ObservableCollection<InstallationScript> Scripts);

/// <summary>
/// ScriptType defaults to PowerShell, so only the SQL entry needs to pass it explicitly.
/// </summary>
public record InstallationScript(
    string Title,
    string Description,
    string ScriptFileName,
    string ResourceSubPath,
    string BlobPath,
    string DocSlug,
    ScriptType ScriptType = ScriptType.PowerShell);
