/*
 * Gathers a snapshot of application, database, local SQL Server and SSMS, license, settings,
 * machine and log-error details into bindable properties. It then renders them as plain text for
 * the clipboard or for a support-issue dialog. CollectDiagnosticsAsync runs the collectors one
 * after another, and each one writes its own group of properties. Most collectors log their own
 * failures, so one broken source does not stop the rest. FormatAsText reads only these properties,
 * so it reflects whatever the last run, or the defaults, left behind. The database size is fetched
 * in the background and may arrive after the command has finished.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using AlveTro.Common;
using AlveTro.Common.Enums;
using AlveTro.Common.Models;
using AlveTro.Common.Services;
using AlveTro.Services;
using AlveTro.Startup.Services;
using SqlServerInstance = AlveTro.Common.Models.SqlServerInstance;

namespace AlveTro.ViewModels;

[POCOViewModel]
public class SystemDiagnosticsViewModel : ViewModelBase
{
    private readonly ILogger<SystemDiagnosticsViewModel> _logger;
    private readonly DatabaseService _db;
    private readonly IApplicationSettingsService _appSettings;
    private readonly ISqlServerScannerService _sqlScanner;
    private readonly ISsmsDetectionService _ssmsDetection;
    private readonly IServiceProvider _serviceProvider;

    // ── DB Size limit: SQL Server Express = 10 GB ──
    private const long ExpressLimitBytes = 10L * 1024 * 1024 * 1024;

    // ── Log folder path ──
    private const string LogFolder = @"C:\ProgramData\LorraBex\AlveTro\Logs";

    /// <summary>
    /// All dependencies come from the container. The provider is kept so that SubmitToSupportAsync
    /// can resolve the issue view-model only when the user asks for it.
    /// </summary>
    public SystemDiagnosticsViewModel(
        ILogger<SystemDiagnosticsViewModel> logger,
        DatabaseService databaseService,
        IApplicationSettingsService applicationSettingsService,
        ISqlServerScannerService sqlServerScanner,
        ISsmsDetectionService ssmsDetectionService,
        IServiceProvider serviceProvider)
    {
        _logger        = logger;
        _db            = databaseService;
        _appSettings   = applicationSettingsService;
        _sqlScanner    = sqlServerScanner;
        _ssmsDetection = ssmsDetectionService;
        _serviceProvider = serviceProvider;
    }

    // ── Loading state ──
    public virtual bool IsLoading { get; set; }

    // ── Application ──
    public virtual string AppVersion { get; set; } = string.Empty;
    public virtual string DotNetRuntime { get; set; } = string.Empty;

    // ── Database ──
    public virtual bool IsDbConnected { get; set; }
    /// <summary>
    /// Starts as "Not Connected" so the text output reads sensibly before the first collection
    /// runs.
    /// </summary>
    public virtual string DbStatus { get; set; } = "Not Connected";
    public virtual string DbServerName { get; set; } = string.Empty;
    public virtual string DbDatabaseName { get; set; } = string.Empty;
    public virtual string DbSqlVersion { get; set; } = string.Empty;
    /// <summary>
    /// Percentage of the 10 GiB limit; for example, 8 GiB gives 80. The value is not capped and can
    /// go above 100.
    /// </summary>
    public virtual double DbSizePct { get; set; }
    /// <summary>
    /// Near and over are separate bands set in CollectDatabaseSizeAsync. From 70 up to just under
    /// 90 is near, and 90 or more is over, so both are never true at once.
    /// </summary>
    public virtual bool DbNearLimit { get; set; }
    public virtual bool DbOverLimit { get; set; }
    public virtual string DbSizeDisplay { get; set; } = string.Empty;

    // ── Local SQL Server ──
    public virtual ObservableCollection<SqlServerInstance> LocalSqlInstances { get; set; } = new();
    public virtual string LocalSqlSummary { get; set; } = string.Empty;

    // ── SSMS ──
    public virtual string SsmsDisplay { get; set; } = string.Empty;
    public virtual bool SsmsIsOk { get; set; }

    // ── License ──
    public virtual bool IsLicenseValid { get; set; }
    public virtual string LicenseStatus { get; set; } = string.Empty;
    public virtual string LicenseStoreNumber { get; set; } = string.Empty;
    public virtual string LicenseVendor { get; set; } = string.Empty;
    public virtual string LicenseExpiry { get; set; } = string.Empty;
    public virtual string LicenseLastValidated { get; set; } = string.Empty;

    // ── App Settings ──
    public virtual string ActiveStrategy { get; set; } = string.Empty;
    public virtual string CloudSyncMode { get; set; } = string.Empty;
    public virtual string PosSystem { get; set; } = string.Empty;
    public virtual string VendorType { get; set; } = string.Empty;
    public virtual string Rsc { get; set; } = string.Empty;

    // ── System ──
    public virtual string MachineName { get; set; } = string.Empty;
    public virtual string WindowsVersion { get; set; } = string.Empty;
    public virtual string DiskFreeSpace { get; set; } = string.Empty;
    public virtual string AvailableRam { get; set; } = string.Empty;

    // ── Recent Errors ──
    public virtual bool HasRecentErrors { get; set; }
    public virtual string RecentErrors { get; set; } = string.Empty;

    // ── Footer ──
    public virtual string LastRefreshed { get; set; } = string.Empty;

    // ════════════════════════════════════════════════════════════════
    //  COMMANDS
    // ════════════════════════════════════════════════════════════════

    [Command]
    public async Task CollectDiagnosticsAsync()
    {
        // Stops overlapping runs: if the command is invoked again while a collection is still
        // running, the second call simply returns.
        if (IsLoading) return;
        IsLoading = true;

        // The collectors run strictly in sequence. Most catch their own exceptions, so this catch
        // mainly covers CollectApplication, the unguarded start of CollectDatabase, CollectLicense
        // and the WindowsVersion line. An exception from any of these skips every later collector.
        try
        {
            // 1. Application
            CollectApplication();

            // 2. Database
            CollectDatabase();

            // 3. Local SQL Server + SSMS
            await CollectLocalSqlAsync();

            // 4. License (local cache only — no API)
            CollectLicense();

            // 5. App Settings
            await CollectAppSettingsAsync();

            // 6. System
            CollectSystem();

            // 7. Recent Errors
            CollectRecentErrors();

            // Stamped only when no exception escapes a collector, so a failed run keeps the
            // previous timestamp.
            LastRefreshed = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error collecting system diagnostics");
        }
        finally
        {
            // Cleared in finally so the flag resets even after an error; otherwise the guard above
            // would block every later refresh.
            IsLoading = false;
        }
    }

    /// <summary>
    /// Copies whatever the properties currently hold; it does not start a new collection.
    /// </summary>
    [Command]
    public void CopyToClipboard()
        => AlveTro.Services.ClipboardHelper.TrySetText(FormatAsText(), _logger);

    [Command]
    public async Task SubmitToSupportAsync()
    {
        try
        {
            // GetRequiredService throws when the type is not registered. That exception is caught
            // below and logged.
            var vm = _serviceProvider.GetRequiredService<SubmitIssueViewModel>();
            // If no store number was set, for example because no license was found, the title ends
            // in "Store ".
            vm.PreFillTitle       = "System Diagnostics — Store " + LicenseStoreNumber;
            vm.PreFillDescription = FormatAsText();
            await vm.InitializeAsync();

            // The single Close button is both cancel and default, so Enter and Escape both dismiss
            // the dialog. The dialog result is not read.
            var closeCmd = new UICommand { Id = MessageBoxResult.Cancel, Caption = "Close", IsCancel = true, IsDefault = true };
            // If no dialog service is registered under this key, svc is null and no dialog is
            // shown.
            var svc = GetService<IDialogService>("SubmitIssueDialog");
            svc?.ShowDialog(new[] { closeCmd }, "Submit to Support", "Dialog", vm);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error opening submit to support from diagnostics");
        }
    }

    // ════════════════════════════════════════════════════════════════
    //  COLLECTORS
    // ════════════════════════════════════════════════════════════════

    private void CollectApplication()
    {
        AppVersion = AlveTroVersionSettings.ProgramVersionLong;
        // Environment.Version reports the version of the runtime the process is running on.
        DotNetRuntime = $".NET {Environment.Version}";
    }

    private void CollectDatabase()
    {
        // The connection state comes only from whether the connection string is non-empty; no
        // query is run here.
        IsDbConnected = !string.IsNullOrEmpty(_db.ActiveConnectionString);
        DbStatus = IsDbConnected ? "Connected" : "Not Connected";
        DbServerName = _db.ActiveSqlServerName ?? string.Empty;
        DbDatabaseName = _db.ActiveDatabaseName ?? string.Empty;

        // When disconnected, the version and size fields keep their earlier values, but
        // FormatAsText leaves them out in that case.
        if (!IsDbConnected)
            return;

        // SQL version — use already-cached value instead of querying @@VERSION
        try
        {
            var svd = _db.SQLServerVersionDetails;
            if (svd is not null)
                DbSqlVersion = string.IsNullOrEmpty(svd.Edition)
                    ? $"SQL {svd.MajorVersion} ({svd.ProductVersion})"
                    : $"{svd.Edition} SQL {svd.MajorVersion} ({svd.ProductVersion})";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not retrieve SQL Server version");
        }

        // DB size — fire and forget, update UI when done
        _ = CollectDatabaseSizeAsync();
    }

    private async Task CollectDatabaseSizeAsync()
    {
        try
        {
            long sizeBytes = await _db.GetDatabaseSizeBytesAsync();
            // Example: 7,516,192,768 bytes (7 GiB) divided by 10,737,418,240, times 100, gives
            // 70.0, which just reaches the near-limit band.
            DbSizePct = (double)sizeBytes / ExpressLimitBytes * 100.0;
            DbNearLimit = DbSizePct >= 70 && DbSizePct < 90;
            DbOverLimit = DbSizePct >= 90;
            // The "10.0 GB" text is fixed in this string and does not follow ExpressLimitBytes if
            // that constant changes.
            DbSizeDisplay = $"{FormatBytes(sizeBytes)} / 10.0 GB Express limit ({DbSizePct:F1}%)";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not query database size");
        }
    }

    private async Task CollectLocalSqlAsync()
    {
        try
        {
            var instances = await _sqlScanner.GetCachedOrScanLocalAsync();
            LocalSqlInstances = new ObservableCollection<SqlServerInstance>(instances);
            // The wording depends only on the count: zero gives the not-found message, and two
            // gives "2 instance(s) found".
            LocalSqlSummary = instances.Count == 0
                ? "No local SQL Server instances found"
                : $"{instances.Count} instance(s) found";
        }
        catch (Exception ex)
        {
            // On failure, LocalSqlInstances keeps its previous contents. FormatAsText prints the
            // summary only when that collection is empty, so earlier instances are listed rather
            // than "Scan unavailable".
            _logger.LogWarning(ex, "Could not scan local SQL Server instances");
            LocalSqlSummary = "Scan unavailable";
        }

        // Runs in its own try, so a failure in SSMS detection does not discard the SQL scan
        // results.
        try
        {
            var ssmsInfo = await _ssmsDetection.DetectAsync();
            // Only the up-to-date status counts as OK; needs-upgrade and not-installed both give
            // false.
            SsmsIsOk = ssmsInfo.Status == SsmsDetectionStatus.UpToDate;
            // Any status not listed here falls through to "Unknown".
            SsmsDisplay = ssmsInfo.Status switch
            {
                SsmsDetectionStatus.UpToDate       => $"v{ssmsInfo.Version} — Current ✓",
                SsmsDetectionStatus.NeedsUpgrade   => $"v{ssmsInfo.Version} — Upgrade recommended",
                SsmsDetectionStatus.NotInstalled   => "Not installed",
                _                                  => "Unknown"
            };
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not detect SSMS");
            // SsmsIsOk is not touched here, so it keeps its value from the last successful
            // detection.
            SsmsDisplay = "Unknown";
        }
    }

    private void CollectLicense()
    {
        // Read local license cache ONLY — do NOT call API
        var license = _appSettings.ApplicationLicense;
        // With no cached license, only the status and validity are reset. Store number, vendor and
        // dates keep any earlier values.
        if (license is null)
        {
            LicenseStatus = "Not Found";
            IsLicenseValid = false;
            return;
        }

        // IsLicenseValid comes straight from the license, while the status text comes separately
        // from LicenseStatusType, so the two can disagree.
        IsLicenseValid = license.IsValid;
        // Every status other than Valid is shown as "Expired".
        LicenseStatus = license.LicenseStatusType == LicenseStatusType.Valid
            ? "Valid"
            : "Expired";
        LicenseStoreNumber = license.StoreNumber ?? string.Empty;
        LicenseVendor = license.VendorID.ToString();
        LicenseExpiry = license.ExpirationDate.ToString("yyyy-MM-dd");
        // A year of 2000 or earlier, including the default DateTime in year 1, is shown as never
        // validated.
        LicenseLastValidated = license.LastUpdatedFromAPI.Year <= 2000
            ? "Never"
            : license.LastUpdatedFromAPI.ToString("yyyy-MM-dd HH:mm");
    }

    private async Task CollectAppSettingsAsync()
    {
        // One try covers all five reads, so a failure partway through leaves the later fields at
        // their previous values.
        try
        {
            ActiveStrategy = await _appSettings.GetValueAsync<string>(
                ApplicationSettingKey.DefaultPricingStrategy, "DEFAULTSTRATEGY");

            // The generic type is inferred from the bool second argument.
            var useModern = await _appSettings.GetValueAsync(
                ApplicationSettingKey.UseModernCloudSync, true);
            CloudSyncMode = useModern ? "Modern (RowVersion)" : "Legacy";

            PosSystem = _appSettings.PointOfSaleSystemType.ToString();
            VendorType = _appSettings.PrimaryVendorId.ToString();
            Rsc = _appSettings.RSC ?? string.Empty;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not collect app settings");
        }
    }

    private void CollectSystem()
    {
        MachineName = Environment.MachineName;
        WindowsVersion = $"{WindowsVersionDetail.ProductName} (Build {WindowsVersionDetail.CurrentBuild})";

        try
        {
            // Always looks at the C: drive, wherever the application or database is stored.
            var drive = new DriveInfo("C:\\");
            DiskFreeSpace = $"{FormatBytes(drive.AvailableFreeSpace)} free of {FormatBytes(drive.TotalSize)}";
        }
        catch
        {
            // The bare catch turns any failure, such as a missing or unready drive, into
            // "Unavailable".
            DiskFreeSpace = "Unavailable";
        }

        try
        {
            // Use .NET GC memory (free, no permissions needed) as a proxy for available RAM
            AvailableRam = $"{FormatBytes(GC.GetTotalMemory(false))} (.NET GC heap)";
        }
        catch
        {
            AvailableRam = "Unavailable";
        }
    }

    private void CollectRecentErrors()
    {
        // Cleared first so that errors from an earlier run disappear when today's log is missing
        // or cannot be read.
        RecentErrors = string.Empty;
        HasRecentErrors = false;

        try
        {
            // Only today's file is read, named AlveTro- followed by the yyyyMMdd date. After the
            // date changes, entries from the previous day's file are no longer shown.
            var logFile = Path.Combine(LogFolder, $"AlveTro-{DateTime.Today:yyyyMMdd}.log");
            if (!File.Exists(logFile))
                return;

            var lines = new System.Collections.Generic.List<string>();
            // Log file may be open for writing by Serilog — open with shared read
            using (var fs = new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var sr = new StreamReader(fs))
            {
                // The whole file is scanned line by line, and only matching lines are kept in
                // memory.
                while (!sr.EndOfStream)
                {
                    var line = sr.ReadLine();
                    // Warnings match too, so the recent-errors text can hold [WRN] lines as well
                    // as [ERR] lines.
                    if (line is not null && (line.Contains("[ERR]") || line.Contains("[WRN]")))
                        lines.Add(line);
                }
            }

            // TakeLast keeps file order, so the newest kept line comes last. With fewer than 15
            // matches, all of them are shown.
            if (lines.Count > 0)
            {
                // Show last 15 lines
                var recent = lines.TakeLast(15);
                RecentErrors = string.Join(Environment.NewLine, recent);
                HasRecentErrors = true;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not read recent errors from log");
        }
    }

    // ════════════════════════════════════════════════════════════════
    //  FORMAT AS TEXT
    // ════════════════════════════════════════════════════════════════

    /// <summary>
    /// Returns the full diagnostics as copyable text.
    /// </summary>
    public string FormatAsText()
    {
        // The sections follow the collector groups. Database detail lines appear only when
        // connected, and the errors section appears only when matching lines were found.
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("═══ AlveTro System Diagnostics ═══");
        sb.AppendLine($"Generated: {LastRefreshed}");
        sb.AppendLine();

        sb.AppendLine("── Application ──");
        sb.AppendLine($"  Version:  {AppVersion}");
        sb.AppendLine($"  .NET:     {DotNetRuntime}");
        sb.AppendLine();

        sb.AppendLine("── Database ──");
        sb.AppendLine($"  Status:      {DbStatus}");
        if (IsDbConnected)
        {
            sb.AppendLine($"  Server:      {DbServerName}");
            sb.AppendLine($"  Database:    {DbDatabaseName}");
            sb.AppendLine($"  SQL Version: {DbSqlVersion}");
            sb.AppendLine($"  DB Size:     {DbSizeDisplay}");
        }
        sb.AppendLine();

        sb.AppendLine("── SQL Server (This Machine) ──");
        // When instances exist, the summary line is not printed, and each instance contributes
        // only its DisplayName.
        if (LocalSqlInstances.Count == 0)
        {
            sb.AppendLine($"  {LocalSqlSummary}");
        }
        else
        {
            foreach (var inst in LocalSqlInstances)
            {
                sb.AppendLine($"  {inst.DisplayName}");
            }
        }
        sb.AppendLine($"  SSMS: {SsmsDisplay}");
        sb.AppendLine();

        sb.AppendLine("── License ──");
        sb.AppendLine($"  Status:         {LicenseStatus}");
        sb.AppendLine($"  Store Number:   {LicenseStoreNumber}");
        sb.AppendLine($"  Vendor ID:      {LicenseVendor}");
        sb.AppendLine($"  Expires:        {LicenseExpiry}");
        sb.AppendLine($"  Last Validated: {LicenseLastValidated}");
        sb.AppendLine();

        sb.AppendLine("── App Settings ──");
        sb.AppendLine($"  Active Strategy: {ActiveStrategy}");
        sb.AppendLine($"  Cloud Sync:      {CloudSyncMode}");
        sb.AppendLine($"  POS System:      {PosSystem}");
        // Holds PrimaryVendorId from settings, which is separate from the license vendor printed
        // under the same label above.
        sb.AppendLine($"  Vendor ID:       {VendorType}");
        sb.AppendLine($"  RSC:             {Rsc}");
        sb.AppendLine();

        sb.AppendLine("── System ──");
        sb.AppendLine($"  Machine:  {MachineName}");
        sb.AppendLine($"  Windows:  {WindowsVersion}");
        sb.AppendLine($"  C: Drive: {DiskFreeSpace}");
        sb.AppendLine($"  .NET Mem: {AvailableRam}");
        sb.AppendLine();

        if (HasRecentErrors)
        {
            sb.AppendLine("── Recent Errors (last 15) ──");
            sb.AppendLine(RecentErrors);
        }

        return sb.ToString();
    }

    // ════════════════════════════════════════════════════════════════
    //  HELPERS
    // ════════════════════════════════════════════════════════════════

    private static string FormatBytes(long bytes)
    {
        // Uses binary units. For example, 1,610,612,736 bytes gives "1.50 GB", 5,242,880 gives
        // "5.0 MB" and 2,048 gives "2 KB". Anything under 1 MiB, including zero, is shown in KB.
        if (bytes >= 1024L * 1024 * 1024)
            return $"{bytes / (1024.0 * 1024 * 1024):F2} GB";
        if (bytes >= 1024L * 1024)
            return $"{bytes / (1024.0 * 1024):F1} MB";
        return $"{bytes / 1024.0:F0} KB";
    }
}
