using AlveTro.Common.Models;
using AlveTro.Common.Models.DTO;
using AlveTro.Common.Services;
using AlveTro.Helper;
using AlveTro.Services;
using AlveTro.Services.ConfigurationServices;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Azure.Storage.Blobs;

namespace AlveTro.ViewModels;

/// <summary>
/// ViewModel for Switch Database - download/restore test database from master blob
/// </summary>
[POCOViewModel]
public class DemoModeViewModel : ViewModelBase, IDocumentContent
{
    /// <summary>
    /// This prefix both builds demo database names and identifies demo databases throughout. The
    /// checks ignore case.
    /// </summary>
    private const string DemoDatabasePrefix = "AlveTro_Demo_";
    /// <summary>
    /// This is the upper bound for the post-restore readiness poll, in seconds.
    /// </summary>
    private const int DatabaseReadyTimeoutSeconds = 60;
  private readonly ILogger<DemoModeViewModel> _logger;
    private readonly IDemoModeService _demoModeService;
    private readonly IApiClientService _apiClientService;
    private readonly IConnectionStringProvider _connectionStringProvider;
private readonly IBlobAccessService _blobAccessService;
    private readonly IDatabaseConnectionService _databaseConnectionService;

    private CancellationTokenSource _downloadCts;

    public DevExpress.Mvvm.IDocumentOwner? DocumentOwner { get; set; }

    public DevExpress.Mvvm.IMessageBoxService MessageBoxService =>
        GetService<DevExpress.Mvvm.IMessageBoxService>();

    protected ICurrentWindowService CurrentWindowService =>
        GetService<ICurrentWindowService>();

    /// <summary>
    /// The dialog may be hosted as a document or as a window. It is closed through whichever host
    /// is present.
    /// </summary>
    private void CloseDialog()
    {
        if (DocumentOwner is not null)
            DocumentOwner.Close(this, false);
        else
            CurrentWindowService?.Close();
    }

    public virtual ObservableCollection<DemoVendorInfo> AvailableVendors { get; set; } = new();
    public virtual ObservableCollection<DemoDatabaseInfo> AvailableDatabases { get; set; } = new();
    public virtual ObservableCollection<DemoDatabaseInfo> AllAvailableDatabases { get; set; } = new();
    public virtual DemoVendorInfo? SelectedVendor { get; set; }
    public virtual DemoDatabaseInfo? SelectedDatabase { get; set; }
    public virtual bool IsLoading { get; set; }
    public virtual string LoadingMessage { get; set; } = string.Empty;
    public virtual double DownloadProgress { get; set; }
    public virtual string ErrorMessage { get; set; } = string.Empty;
    public virtual bool HasError { get; set; }
    public virtual bool HasNoDatabases { get; set; }

    /// <summary>
    /// Drives the empty-state panel — shown only when there is really nothing usable to act on
    /// (load failed, or zero databases) and we are not mid-load or in demo mode. Never shown while
    /// a database list is populated — a clean, compact list is the goal, not a tall empty grid.
    /// </summary>
    public virtual bool ShowEmptyState
    {
        // This only changes when the loading, error or no-databases callbacks raise it. They do so
        // because the property itself has no setter.
        get => !IsLoading && !IsInDemoMode && (HasError || HasNoDatabases);
    }

    /// <summary>
    /// Whether demo mode is currently active
    /// </summary>
    public virtual bool IsInDemoMode => _demoModeService.IsInDemoMode;

    /// <summary>
    /// Current demo vendor name (for display)
    /// </summary>
    public virtual string CurrentDemoVendor => _demoModeService.CurrentDemoVendor ?? string.Empty;

public DemoModeViewModel(
        ILogger<DemoModeViewModel> logger,
        IDemoModeService demoModeService,
IApiClientService apiClientService,
      IConnectionStringProvider connectionStringProvider,
        IBlobAccessService blobAccessService,
        ApplicationSettingsService applicationSettingsService,
        IDatabaseConnectionService databaseConnectionService)
    {
        _logger = logger;
        _demoModeService = demoModeService;
        _apiClientService = apiClientService;
        _connectionStringProvider = connectionStringProvider;
        _blobAccessService = blobAccessService;
   _databaseConnectionService = databaseConnectionService;
    }

    #region Startup Mode

    public bool IsStartupMode { get; set; }
    public string? OverrideServerName { get; set; }
    public string? ResultDemoDatabaseName { get; set; }

    #endregion

    #region Property Change Callbacks

    protected void OnSelectedVendorChanged()
    {
        if (SelectedVendor != null)
        {
            // A fresh collection is built for each vendor. The database marked as default is
            // selected, otherwise the first one, and null when the vendor has none.
            AvailableDatabases = new ObservableCollection<DemoDatabaseInfo>(SelectedVendor.Databases);
            SelectedDatabase = AvailableDatabases.FirstOrDefault(d => d.IsDefault)
                ?? AvailableDatabases.FirstOrDefault();
        }
        else
        {
            AvailableDatabases = new ObservableCollection<DemoDatabaseInfo>();
            SelectedDatabase = null;
        }
    }

protected void OnSelectedDatabaseChanged()
{
        // The Enter command's availability depends on the selection, so the UI must re-query it.
        this.RaisePropertyChanged(x => x.CanEnter);
    }

    protected void OnIsLoadingChanged()
  {
        // Every command's availability depends on IsLoading, so all of them are re-raised
        // together.
        this.RaisePropertyChanged(x => x.CanEnter);
        this.RaisePropertyChanged(x => x.CanReset);
        this.RaisePropertyChanged(x => x.CanExit);
        this.RaisePropertyChanged(x => x.ShowEmptyState);
    }

    protected void OnHasErrorChanged() => this.RaisePropertyChanged(x => x.ShowEmptyState);
    protected void OnHasNoDatabasesChanged() => this.RaisePropertyChanged(x => x.ShowEmptyState);

    public virtual bool CanEnter => !IsLoading && !IsInDemoMode && SelectedDatabase is not null;
    public virtual bool CanReset => !IsLoading && IsInDemoMode;
    public virtual bool CanExit => !IsLoading && IsInDemoMode;

    #endregion

    #region Commands

    /// <summary>
    /// Load available demo/sample databases from the API
    /// </summary>
    public async Task InitializeAsync()
    {
        try
        {
            HasError = false;
            HasNoDatabases = false;
            ErrorMessage = string.Empty;
            IsLoading = true;
            LoadingMessage = "Loading available demo databases...";

            var vendors = await _apiClientService.GetAvailableDemoVendorsAsync();

            // Fallback: when the grouped vendor list comes back empty, build the vendor list
            // client-side from the flat database list.
            if (vendors.Count == 0)
            {
                var flat = await _apiClientService.GetAvailableDemoDatabasesAsync();
                if (flat.Count > 0)
                {
                    // The vendor name is taken from the first database in each VendorKey group.
                    vendors = flat
                        .GroupBy(d => d.VendorKey)
                        .Select(g => new DemoVendorInfo
                        {
                            VendorName = g.First().VendorName,
                            VendorKey = g.Key,
                            Databases = g.ToList()
                        })
                        .ToList();
                }
            }

            AvailableVendors = new ObservableCollection<DemoVendorInfo>(vendors);
            AllAvailableDatabases = new ObservableCollection<DemoDatabaseInfo>(
                vendors.SelectMany(v => v.Databases));

            if (AvailableVendors.Count > 0)
            {
                // Startup mode: select the default database
                if (IsStartupMode)
                {
                    // Startup mode picks the default database across all vendors directly.
                    // SelectedVendor is not set, so AvailableDatabases stays as it was.
                    SelectedDatabase = AllAvailableDatabases.FirstOrDefault(d => d.IsDefault)
                        ?? AllAvailableDatabases.FirstOrDefault();
                }
                else
                {
                    // Setting the vendor fills AvailableDatabases and selects its default database
                    // through OnSelectedVendorChanged.
                    SelectedVendor = AvailableVendors[0];
                }
            }
            else
            {
                HasNoDatabases = true;
                _logger.LogWarning("Demo API returned no vendors/databases — empty list from server");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load available demo databases");
            HasError = true;
            // A network-level failure is almost always "can't reach the server" — say that plainly
            // instead of leaking a raw exception message.
            ErrorMessage = ex is System.Net.Http.HttpRequestException || ex is TaskCanceledException
                ? "Can't reach the AlveTro server. Check your internet connection and try again."
                : "Something went wrong loading demo databases. Please try again.";
        }
        finally
        {
            // The loading state is always reset, so a failed load can still reach the empty state
            // and be retried.
            IsLoading = false;
            LoadingMessage = string.Empty;
        }
    }

[Command]
    public Task RetryAsync() => InitializeAsync();

    /// <summary>
    /// Enter demo mode - download and restore the selected demo database
    /// </summary>
    [Command]
    public async Task EnterDemoModeAsync()
    {
        if (SelectedDatabase is null)
        {
            _logger.LogWarning("Enter Demo Mode invoked with no database selected — nothing to do");
            return;
        }

        var demo = SelectedDatabase;
        // An empty DatabaseKey falls back to VendorKey. For example, VendorKey "v1" with no
        // DatabaseKey gives "AlveTro_Demo_v1". The same key is saved as DemoDatabaseKey, so
        // Reset can find the entry again.
        var databaseKey = !string.IsNullOrEmpty(demo.DatabaseKey) ? demo.DatabaseKey : demo.VendorKey;
        var demoDatabaseName = DemoDatabasePrefix + databaseKey;

        // Look up the SQL server instance for the database being switched from
        var serverName = OverrideServerName ?? _connectionStringProvider.ActiveServerName ?? ".";

        // Check if demo database already exists - prompt user for what to do
        var demoDbExists = await DatabaseExistsAsync(serverName, demoDatabaseName);
        bool isRefreshMode;

        if (demoDbExists)
        {
            var existingDbDialogResult = MessageBoxService.ShowMessage(
                $"A demo database for {demo.VendorName} already exists.\n\n" +
                "Would you like to refresh it with the original sample data,\n" +
                "or continue with your existing demo data?\n\n" +
                "Yes = Refresh with original data\n" +
                "No = Continue with existing data",
                "Demo Database Found",
                MessageButton.YesNoCancel,
                MessageIcon.Question);

            if (existingDbDialogResult == MessageResult.Cancel)
            {
                _logger.LogInformation("User cancelled entering demo mode at the existing-database prompt for {Db}", demoDatabaseName);
                return;
            }

            isRefreshMode = existingDbDialogResult == MessageResult.Yes;
        }
        else
        {
            var confirmResult = MessageBoxService.ShowMessage(
                $"Enter Demo Mode for {demo.VendorName}?\n\n" +
                "This will download a sample database and switch to it.\n" +
                "Your current database will not be modified.",
                "Enter Demo Mode",
                MessageButton.YesNo,
                MessageIcon.Question);
            if (confirmResult != MessageResult.Yes)
            {
                _logger.LogInformation("User declined the Enter Demo Mode confirmation for {Vendor}", demo.VendorName);
                return;
            }
            // A database that does not exist yet must always be downloaded, so this path always
            // counts as a refresh.
            isRefreshMode = true;
        }

        try
        {
            IsLoading = true;

            // Preserve original database context. If the active connection is itself a demo database,
            // fall back to the user's real database on a known connection so "Exit Demo Mode" takes
            // them back to their own data, not a nested demo.
            string originalServer = ".";
            string originalDatabase = string.Empty;
            if (!IsStartupMode)
            {
                originalServer = _connectionStringProvider.ActiveServerName ?? ".";
                originalDatabase = _connectionStringProvider.ActiveDatabaseName ?? string.Empty;

                // If the active database is already a demo database, it is never recorded as the
                // original. The first non-demo database tagged MM3 on any known server is used
                // instead, and if none is found the demo name stays.
                if (originalDatabase.StartsWith(DemoDatabasePrefix, StringComparison.OrdinalIgnoreCase))
                {
                    // We're currently sitting in a demo database — use the user's real MM3 database on any
                    // known connection instead.
                    var connections = _databaseConnectionService.Load();
                    foreach (var server in connections.SqlServers)
                    {
                        var realDb = server.SqlServerDatabases.FirstOrDefault(db =>
                            (db.ApplicationId?.Equals("MM3", StringComparison.OrdinalIgnoreCase) ?? false)
                            && !db.DatabaseName.StartsWith(DemoDatabasePrefix, StringComparison.OrdinalIgnoreCase));
                        if (realDb != null)
                        {
                            originalServer = server.ServerName;
                            originalDatabase = realDb.DatabaseName;
                            break;
                        }
                    }
                }
            }

            // When the user chose "No" at the existing-database prompt, download, restore and
            // stamping are all skipped. Only the demo state is saved, and the app switches to the
            // existing demo database.
            if (isRefreshMode)
            {
            // Pre-flight: verify demo blob exists in cloud storage before downloading
            LoadingMessage = "Verifying demo database availability...";
            var blobAvailable = await CheckBlobExistsAsync(demo);
            if (!blobAvailable)
            {
                _logger.LogWarning(
                    "Demo blob for {Vendor} ({Db}) not found in cloud storage", demo.VendorName,
                    demoDatabaseName);
                // The loading state is cleared before the message box, so the warning is not shown
                // over a busy overlay.
                IsLoading = false;
                LoadingMessage = string.Empty;
                MessageBoxService.ShowMessage(
                    $"The {demo.VendorName} demo database ({demoDatabaseName}) is currently unavailable.\n\n" +
                    "The file could not be found in cloud storage. Please try again later or contact support.",
                    "Demo Unavailable",
                    MessageButton.OK,
                    MessageIcon.Warning);
    return;
            }

            // Ensure no existing demo database with this name (releases file locks)
            if (demoDbExists)
            {
                LoadingMessage = "Removing existing demo database...";
                try
                {
                    // A failed drop is only logged. The restore still succeeds against an existing
                    // database because it re-checks existence, sets SINGLE_USER, and uses REPLACE.
                    var discoveryService = AlveTro.Extensions.DI.Get<ISqlServerDiscoveryService>();
                    await discoveryService.DropDatabaseAsync(serverName, demoDatabaseName);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Could not drop existing demo database {Db}", demoDatabaseName);
                }
            }

            // Run the download + restore as its own step. If the demo database never restores, bail out
            // BEFORE saving demo state and switching — otherwise the app is left "in demo mode" pointed at a
            // database that does not exist.
            if (!await DownloadAndRestoreDemoDatabaseAsync(demo, demoDatabaseName, serverName))
            {
                _logger.LogWarning("Download/restore of demo database {Db} failed — not entering demo mode", demoDatabaseName);
                return;
            }

            // Stamp the database — but only once it actually exists. A stamp failure is never fatal.
            await StampDemoDatabaseAsync(demoDatabaseName, serverName, demo.VendorKey);
        }

            // Save demo state (preserving original database context)
            var state = new DemoModeState
            {
                IsInDemoMode = true,
                DemoVendor = demo.VendorKey,
                DemoDatabaseKey = databaseKey,
                DemoDatabaseName = demoDatabaseName,
                DemoServerName = serverName,
                OriginalServerName = originalServer,
                OriginalDatabaseName = originalDatabase,
                EnteredDemoModeUtc = DateTime.UtcNow
            };
            // State is saved before the connection switch. It is cleared again if the switch
            // reports failure or any exception reaches the catch block, so demo state is only left
            // set after a successful hand-off.
            _demoModeService.SaveState(state);

            _logger.LogInformation("Successfully entered demo mode for {Vendor}", demo.VendorName);

            IsLoading = false;
            LoadingMessage = string.Empty;
            DownloadProgress = 0;

            // Startup mode registers the connection and sets it active instead of switching live.
            // ResultDemoDatabaseName tells the caller which database to open.
            if (IsStartupMode)
            {
                // Register demo database as a connection and set it as active
                _databaseConnectionService.AddConnection(serverName, demoDatabaseName, "");
                _databaseConnectionService.SetActiveConnection(serverName, demoDatabaseName);
                _logger.LogInformation("Demo database set as active connection: {Server}/{Database}", serverName, demoDatabaseName);
                ResultDemoDatabaseName = demoDatabaseName;
                CloseDialog();
                return;
            }

            // Normal mode: close dialog, then switch database connection
            CloseDialog();
            var switchResult = await ConnectionChangeHelper.ChangeDatabaseConnectionAsync(
                serverName, demoDatabaseName, userName: null, showProgress: true);
            if (!switchResult.IsSuccess)
            {
                _logger.LogError("Failed to switch to demo database: {Error}", switchResult.Error?.Message);
                // Clear demo state since we couldn't switch
                _demoModeService.ClearState();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error entering demo mode");
            // If entering fails part-way, saved demo state is discarded so the app does not
            // believe it is in demo mode.
            _demoModeService.ClearState();
            try
            {
                // The message box is wrapped because the dialog may already be closed by now, and
                // showing it could then throw.
                MessageBoxService.ShowMessage(
                    $"Error entering demo mode: {ex.Message}",
                    "Demo Mode Error",
                    MessageButton.OK,
                    MessageIcon.Error);
            }
            catch
            {
                // Ignore if dialog is closed
            }
        }
        finally
        {
            IsLoading = false;
            LoadingMessage = string.Empty;
            DownloadProgress = 0;
        }
    }

    /// <summary>
    /// Reset demo data - delete and re-download fresh proven demo database
    /// </summary>
    [Command]
    public async Task ResetDemoDataAsync()
    {
        var demoState = _demoModeService.LoadState();
        if (!demoState.IsInDemoMode)
            return;

  var confirmResult = MessageBoxService.ShowMessage(
   $"Reset demo data for {demoState.DemoVendor}?\n\n" +
      "This will delete the current demo database and download a fresh copy.\n" +
      "All changes made in demo mode will be lost.",
   "Reset Demo Data",
      MessageButton.YesNo,
    MessageIcon.Warning);

        if (confirmResult != MessageResult.Yes)
         return;

        try
        {
    IsLoading = true;

            // Find the current demo vendor + selected database info
            DemoDatabaseInfo? demo = null;
            // The entry is matched by DatabaseKey first, then by vendor. The flat-list fallback
            // can only match by vendor.
            var searchKey = !string.IsNullOrEmpty(demoState.DemoDatabaseKey)
                ? demoState.DemoDatabaseKey
                : demoState.DemoVendor;

            // Check grouped vendors first, then individual databases
            var vendors = await _apiClientService.GetAvailableDemoVendorsAsync();
            if (vendors.Count > 0)
 demo = vendors.SelectMany(v => v.Databases).FirstOrDefault(d => d.DatabaseKey == searchKey)
  ?? vendors.SelectMany(v => v.Databases).FirstOrDefault(d => d.VendorKey == demoState.DemoVendor);

if (demo == null)
{
                var databases = await _apiClientService.GetAvailableDemoDatabasesAsync();
           demo = databases.FirstOrDefault(d => d.VendorKey == demoState.DemoVendor);
}

    if (demo == null)
            {
       MessageBoxService.ShowMessage(
 $"Demo database for '{demoState.DemoVendor}' is no longer available from the server.",
       "Reset Error",
               MessageButton.OK,
             MessageIcon.Error);
              return;
     }

            // Pre-flight: verify demo blob exists in cloud storage before downloading
            LoadingMessage = "Verifying demo database availability...";
            // Availability is checked before anything is touched, so a missing blob leaves the
            // current demo database as it was.
            var blobAvailable = await CheckBlobExistsAsync(demo);
            if (!blobAvailable)
            {
                MessageBoxService.ShowMessage(
                    $"The {demo.VendorName} demo database ({demoState.DemoDatabaseName}) is currently unavailable in cloud storage.\n\n" +
                    "Your existing demo database has not been modified. Please try again later.",
                    "Demo Unavailable",
                    MessageButton.OK,
                    MessageIcon.Warning);
                return;
            }

            LoadingMessage = "Preparing to reset...";
            // No drop happens on this path. The restore overwrites the live demo database in place
            // through SINGLE_USER and REPLACE.
            var resetRestored = await DownloadAndRestoreDemoDatabaseAsync(demo, demoState.DemoDatabaseName, demoState.DemoServerName);
            if (!resetRestored)
            {
                MessageBoxService.ShowMessage(
                    "Failed to restore fresh demo database. You may need to exit demo mode and re-enter.",
                    "Reset Error",
                    MessageButton.OK,
                    MessageIcon.Error);
                return;
            }

            // Re-stamp the database with demo metadata
            await StampDemoDatabaseAsync(demoState.DemoDatabaseName, demoState.DemoServerName, demoState.DemoVendor);

            _logger.LogInformation("Successfully reset demo data for {Vendor}", demoState.DemoVendor);

            IsLoading = false;
            LoadingMessage = string.Empty;
            DownloadProgress = 0;

            // Close dialog first, then connect with spinner (same as EnterDemoModeAsync)
            CloseDialog();

            await ConnectionChangeHelper.ChangeDatabaseConnectionAsync(
                demoState.DemoServerName, demoState.DemoDatabaseName, userName: null, showProgress: true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error resetting demo data");
            try
            {
                MessageBoxService.ShowMessage(
                    $"Error resetting demo data: {ex.Message}",
                    "Reset Error",
                    MessageButton.OK,
                    MessageIcon.Error);
            }
            catch
            {
                // Ignore if dialog is closed
            }
        }
        finally
        {
            IsLoading = false;
            LoadingMessage = string.Empty;
            DownloadProgress = 0;
        }
    }

    /// <summary>
    /// Exit demo mode - clear demo state and return to previous database
    /// </summary>
    [Command]
    public async Task ExitDemoModeAsync()
    {
        var demoState = _demoModeService.LoadState();

        if (!demoState.IsInDemoMode)
            return;

        // Determine original database to return to.
        // If OriginalDatabaseName is missing or was also a demo database, search the known
        // connections for any non-demo MM3 database on any server.
        var originalServer = demoState.OriginalServerName;
        var originalDatabase = demoState.OriginalDatabaseName;

        // An original database that is missing or is itself a demo is replaced by the first
        // non-demo MM3 database on any known server. If none is found, the stored value stays as
        // it is.
        if (string.IsNullOrEmpty(originalDatabase) || originalDatabase.StartsWith(DemoDatabasePrefix, StringComparison.OrdinalIgnoreCase))
        {
            var connections = _databaseConnectionService.Load();
            foreach (var server in connections.SqlServers)
            {
                var realDb = server.SqlServerDatabases.FirstOrDefault(db =>
                    (db.ApplicationId?.Equals("MM3", StringComparison.OrdinalIgnoreCase) ?? false)
                    && !db.DatabaseName.StartsWith(DemoDatabasePrefix, StringComparison.OrdinalIgnoreCase));
                if (realDb != null)
                {
                    originalServer = server.ServerName;
                    originalDatabase = realDb.DatabaseName;
                    break;
                }
            }
        }

        // The demo database is kept on exit. Only the saved demo state is cleared, so the user can
        // come back to it later.
        var confirmResult = MessageBoxService.ShowMessage(
            $"Exit demo mode and return to your database?\n\n" +
            $"Database: {originalDatabase}\n\n" +
            "Your demo database will be kept so you can return to it later\n" +
            "via Help → Demo Mode.",
$"Exit Demo Mode",
            MessageButton.YesNo,
            MessageIcon.Question);

        if (confirmResult != MessageResult.Yes)
   return;

 try
        {
            IsLoading = true;
         LoadingMessage = "Returning to regular mode...";

     // Clear demo state
            _demoModeService.ClearState();

            _logger.LogInformation("Successfully exited demo mode, restored to {Db}", originalDatabase);

            IsLoading = false;
            LoadingMessage = string.Empty;

            // Close dialog first, then switch back with spinner
            CloseDialog();

            var switchResult = await ConnectionChangeHelper.ChangeDatabaseConnectionAsync(
                originalServer, originalDatabase, userName: null, showProgress: true);
            if (!switchResult.IsSuccess)
            {
                _logger.LogError("Failed to switch back to database: {Error}", switchResult.Error?.Message);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error exiting demo mode");
            try
            {
                MessageBoxService.ShowMessage(
                $"Error exiting demo mode: {ex.Message}",
                    "Exit Error",
                  MessageButton.OK,
                  MessageIcon.Error);
            }
            catch
            {
                // Ignore if dialog is closed
            }
        }
        finally
        {
     IsLoading = false;
  LoadingMessage = string.Empty;
        }
    }

    /// <summary>
    /// Cancel the current download
    /// </summary>
    [Command]
    public void CancelDownload()
{
        // This does nothing when no download has started yet.
        _downloadCts?.Cancel();
    }

    #endregion

    #region Demo Database Operations

    /// <summary>
    /// Download the proven demo .bak from blob store and restore it to SQL Server
    /// </summary>
    /// <returns>True only when the demo database is confirmed to exist and respond — otherwise false,
    /// and the caller must NOT go on to enter demo mode or rebind the app to a missing database.</returns>
    private async Task<bool> DownloadAndRestoreDemoDatabaseAsync(DemoDatabaseInfo demo, string demoDatabaseName, string serverName)
    {
        // Discover SQL Server's actual paths
        var sqlDataPath = await GetSqlDataPathAsync(serverName);
        var sqlBackupDir = await GetSqlBackupDirectoryAsync(serverName);

        // Use AlveTro's own configured backup folder as the preferred location for the extracted
        // backup; the SQL Server backup and data folders are the fallbacks.
        var globalFileConfig = AlveTro.Extensions.DI.Get<IGlobalFileConfigService>();
        var appBackupDir = globalFileConfig.BackupDirectory;

        LoadingMessage = $"Downloading {demo.VendorName} demo database...";
        var bakFilePath = await DownloadDemoBakAsync(demo, appBackupDir, sqlBackupDir, sqlDataPath);
        // A null or empty path covers a cancelled download, a ZIP with no .bak entry, and no
        // writable extraction folder. All of them show this same download message.
        if (string.IsNullOrEmpty(bakFilePath))
        {
            MessageBoxService.ShowMessage(
                $"Failed to download or extract the demo database. This may be a permissions issue — try running AlveTro as Administrator, " +
                $"or check that SQL Server has access to the backup folder ({appBackupDir}).",
    "Download Error",
    MessageButton.OK,
                MessageIcon.Error);
            return false;
        }

        try
        {
            // Check if demo database already exists
            var dbExists = await DatabaseExistsAsync(serverName, demoDatabaseName);

            // Read the backup header to discover logical file names
            LoadingMessage = "Reading backup header...";
            var masterConnStr = BuildMasterConnectionString(serverName);
            var header = new AlveTro.Helper.SQLHeaderHelper(bakFilePath, masterConnStr, _logger);

            // An empty file list means SQL Server could not read the backup header. Without
            // logical file names no MOVE clauses can be built, so the restore is not attempted.
            if (header.SQLFiles.Count == 0)
            {
                _logger.LogError("Could not read demo backup header {Path} on {Server}: {Status}",
                    bakFilePath, serverName, header.HeaderStatus);
                // "error 5(" is matched as well as "Access is denied", so the permission hint
                // covers both wordings of an OS access failure in the header status.
                var hint = header.HeaderStatus.Contains("Access is denied", StringComparison.OrdinalIgnoreCase) ||
                           header.HeaderStatus.Contains("error 5(", StringComparison.OrdinalIgnoreCase)
                    ? $"SQL Server does not have permission to read {Path.GetDirectoryName(bakFilePath)}. Try running AlveTro as Administrator."
                    : $"Check that SQL Server '{serverName}' is running and reachable.";
                MessageBoxService.ShowMessage(
                    $"SQL Server could not read the downloaded backup file.\n\n{(string.IsNullOrEmpty(header.HeaderStatus) ? "No details were returned." : header.HeaderStatus)}\n\n{hint}",
                    "Restore Error",
                    MessageButton.OK,
                    MessageIcon.Error);
                return false;
            }

            LoadingMessage = $"Restoring '{demoDatabaseName}'...";

            // Single connection: optional SINGLE_USER (same session as RESTORE per SQL Server rules), RESTORE,
            // then multi-user + readiness poll on the same connection.
            using var conn = new SqlConnection(masterConnStr);
            // With this flag cleared, SqlClient throws on RESTORE errors instead of reporting them
            // as InfoMessage events. The readiness poll further down then confirms the database is
            // usable.
            conn.FireInfoMessageEventOnUserErrors = false;
            await conn.OpenAsync();

            if (dbExists)
            {
                using var singleUserCmd = new SqlCommand(
                    $"ALTER DATABASE [{demoDatabaseName.Replace("]", "]]")}] SET SINGLE_USER WITH ROLLBACK IMMEDIATE", conn);
                singleUserCmd.CommandTimeout = 0;
                await singleUserCmd.ExecuteNonQueryAsync();
            }

            var restoreSql = new System.Text.StringBuilder();
            restoreSql.AppendLine("USE [master]");
            restoreSql.AppendLine(
                $"RESTORE DATABASE [{demoDatabaseName.Replace("]", "]]")}] FROM DISK = N'{bakFilePath.Replace("'", "''")}' WITH FILE = 1, ");

            foreach (var file in header.SQLFiles)
            {
                // The database's original name inside each physical file name is swapped for the
                // demo name. For example, "Sample_log.ldf" from a backup of database "Sample"
                // becomes "AlveTro_Demo_v1_log.ldf". Each file is then placed under the
                // server's default data path, so the restored files do not collide with the source
                // database's files.
                var newPhysicalName = (file.PhysicalName ?? string.Empty)
                    .Replace(header.OriginalDatabaseName ?? string.Empty, demoDatabaseName);
                var destinationPath = Path.Combine(sqlDataPath, newPhysicalName);
                restoreSql.AppendLine($"MOVE N'{file.LogicalName?.Replace("'", "''")}' TO N'{destinationPath.Replace("'", "''")}', ");
            }

            // REPLACE lets the restore overwrite an existing database of the same name; the Reset
            // path depends on this because it never drops first. STATS = 1 asks the server for a
            // progress message at every 1 percent.
            restoreSql.AppendLine("NOUNLOAD, REPLACE, STATS = 1");

            using var restoreCmd = new SqlCommand(restoreSql.ToString(), conn);
            restoreCmd.CommandTimeout = 0;
            await restoreCmd.ExecuteNonQueryAsync();

            // The restore can leave the connection closed, so it is reopened here. SET MULTI_USER
            // must run, or the database stays locked to one session after a refresh.
            if (conn.State == ConnectionState.Closed)
            {
                await conn.OpenAsync();
            }

            // RESTORE can exit with a closed connection; MULTI_USER needs an open one.
            using var multiUserCmd = new SqlCommand(
                $"ALTER DATABASE [{demoDatabaseName.Replace("]", "]]")}] SET MULTI_USER", conn);
            multiUserCmd.CommandTimeout = 0;
            await multiUserCmd.ExecuteNonQueryAsync();

            LoadingMessage = "Waiting for database to be ready...";
            // Each poll attempt can take up to the 10-second connect timeout plus a 1-second
            // pause. A 60-second limit can therefore run several seconds past 60 before it gives
            // up.
            if (!await WaitForDatabaseReadyAsync(demoDatabaseName, serverName, TimeSpan.FromSeconds(DatabaseReadyTimeoutSeconds)))
            {
                _logger.LogError("Demo database {Db} did not become ready within timeout", demoDatabaseName);
                MessageBoxService.ShowMessage(
                    "The database was restored but is not responding. Please try again.",
                    "Restore Warning",
                    MessageButton.OK,
                    MessageIcon.Warning);
                return false;
            }

            return true;
        }
        finally
        {
            // Cleanup temp backup file
            try
            {
                // This finally block covers every return after a successful download, including
                // failures. The extracted .bak is always removed, and a failed delete is only
                // logged.
                if (File.Exists(bakFilePath))
                    File.Delete(bakFilePath);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to cleanup temp backup file {Path}", bakFilePath);
            }
        }
    }

    /// <summary>
    /// Download the proven demo .bak from blob store. ZIP is downloaded first (spinner shows
    /// "Downloading Vendor demo..."), then extracted.
    /// </summary>
    private async Task<string?> DownloadDemoBakAsync(DemoDatabaseInfo demo, string appBackupDir, string? sqlBackupDir, string sqlDataPath)
    {
        // A new token source is created for every download. CancelDownload and OnClose cancel
        // whichever one is current. Only the download and extraction observe its token; the
        // restore and readiness steps do not.
        _downloadCts = new CancellationTokenSource();
        var ct = _downloadCts.Token;

        try
        {
            BlobClient blobClient;

            // The SAS URI is used only if the blob really exists there. Otherwise the blob is
            // looked up in the configured container, and the path is lower-cased for that lookup.
            if (!string.IsNullOrEmpty(demo.SasDownloadUri))
            {
                var sasClient = new BlobClient(new Uri(demo.SasDownloadUri));
                if (await sasClient.ExistsAsync(ct))
                {
                    blobClient = sasClient;
                }
                else
                {
                    var container = await _blobAccessService.GetContainerClientAsync(
                        AlveTro.Common.Enums.AzureStorageAccountType.Development, demo.BlobContainer);
                    blobClient = container.GetBlobClient(demo.BlobPath.ToLowerInvariant());
                }
            }
            else
            {
                var container = await _blobAccessService.GetContainerClientAsync(
                    AlveTro.Common.Enums.AzureStorageAccountType.Development, demo.BlobContainer);
                blobClient = container.GetBlobClient(demo.BlobPath.ToLowerInvariant());
            }

            // The content length is read up front only to turn byte counts into a percentage.
            var props = await blobClient.GetPropertiesAsync(cancellationToken: ct);
            var totalBytes = props.Value.ContentLength;

            var tempDir = Path.Combine(Path.GetTempPath(), "AlveTroDemo");
            Directory.CreateDirectory(tempDir);

            var zipPath = Path.Combine(tempDir, $"{demo.VendorKey}_demo.bak.zip");
            // A leftover ZIP from an earlier run is deleted before downloading. The name is fixed
            // per vendor, so two downloads for the same vendor share this file.
            if (File.Exists(zipPath)) File.Delete(zipPath);

            // Step 1: Download ZIP to temp folder
            var downloadOptions = new Azure.Storage.Blobs.Models.BlobDownloadToOptions
            {
                TransferOptions = new Azure.Storage.StorageTransferOptions
                {
                    MaximumTransferSize = 4L * 1024 * 1024
                },
                ProgressHandler = new Progress<long>(bytesDownloaded =>
                {
                    // This guards against a zero or unknown length, which shows 0 percent. For
                    // example, 50 MB downloaded of 200 MB gives 25, and the message reads "25%".
                    var percent = totalBytes > 0 ? (double)bytesDownloaded / totalBytes * 100 : 0;
                    // The handler goes through the WPF dispatcher so that bound properties are
                    // always set on the UI thread.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        DownloadProgress = percent;
                        LoadingMessage = $"Downloading {demo.VendorName} demo... {percent:0}%";
                    });
                })
            };

            await blobClient.DownloadToAsync(zipPath, downloadOptions, ct);

            // Step 2: Extract .bak from ZIP, trying SQL-accessible directories in order
            LoadingMessage = "Extracting backup...";

            using var archive = ZipFile.OpenRead(zipPath);
            // Only the first entry ending in .bak is used, and any others are ignored.
            var bakEntry = archive.Entries.FirstOrDefault(e =>
                e.FullName.EndsWith(".bak", StringComparison.OrdinalIgnoreCase));

            if (bakEntry == null)
            {
                _logger.LogError("No .bak file found in downloaded ZIP for {Vendor}", demo.VendorKey);
                return null;
            }

            // The file name is fixed per vendor, so an earlier extraction in the same folder is
            // overwritten.
            var bakFileName = $"{demo.VendorKey}_demo.bak";

            // Try application backup dir first
            var extractedPath = await TryExtractBakAsync(bakEntry, appBackupDir, bakFileName, ct);
            // Then SQL's configured backup directory
            if (extractedPath == null && !string.IsNullOrEmpty(sqlBackupDir))
                extractedPath = await TryExtractBakAsync(bakEntry, sqlBackupDir, bakFileName, ct);
            // Last resort: SQL data directory
            if (extractedPath == null)
                extractedPath = await TryExtractBakAsync(bakEntry, sqlDataPath, bakFileName, ct);

            if (extractedPath == null)
            {
                _logger.LogError("Could not extract backup to any SQL Server-accessible directory. Tried: {AppBackup}, {SqlBackup}, {SqlData}", appBackupDir, sqlBackupDir ?? "(none)", sqlDataPath);
                return null;
            }

            // Cleanup ZIP (keep only .bak)
            try { File.Delete(zipPath); } catch { /* ignore */ }

            return extractedPath;
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("Demo database download was cancelled");
            return null;
        }
        catch (Exception ex)
        {
_logger.LogError(ex, "Failed to download demo database for {Vendor}", demo.VendorKey);
            return null;
        }
    }

    /// <summary>
    /// Attempt to extract a .bak entry to a target directory. Returns the extracted path on success, null on permission failure.
    /// </summary>
    private async Task<string?> TryExtractBakAsync(
        System.IO.Compression.ZipArchiveEntry bakEntry,
        string directory,
        string fileName,
        CancellationToken ct)
    {
        try
        {
            // Only UnauthorizedAccessException and IOException move on to the next folder. Any
            // other exception, including cancellation, propagates and ends the whole extraction.
            Directory.CreateDirectory(directory);
            var bakPath = Path.Combine(directory, fileName);

            if (File.Exists(bakPath))
                File.Delete(bakPath);

            using var entryStream = bakEntry.Open();
            using var outFs = new FileStream(bakPath, FileMode.Create, FileAccess.Write);
            // The copy uses an 81,920-byte buffer and observes the download's cancellation token.
            await entryStream.CopyToAsync(outFs, 81920, ct);

            _logger.LogInformation("Extracted demo backup to {Path}", bakPath);
            return bakPath;
        }
        catch (UnauthorizedAccessException uae)
        {
            _logger.LogWarning(uae, "Cannot write to {Directory} — trying next fallback", directory);
            return null;
        }
        catch (IOException ioEx)
        {
            _logger.LogWarning(ioEx, "Cannot write to {Directory} — trying next fallback", directory);
            return null;
        }
    }

    /// <summary>
    /// Verify that a demo blob exists in cloud storage before downloading.
    /// </summary>
    private async Task<bool> CheckBlobExistsAsync(DemoDatabaseInfo demo)
    {
        // Any failure here, including a malformed SAS URI or a storage error, is reported as "blob
        // not available" rather than thrown.
        try
        {
            // Try direct SAS URI first
            if (!string.IsNullOrEmpty(demo.SasDownloadUri))
            {
                var sasClient = new BlobClient(new Uri(demo.SasDownloadUri));
                // If the SAS blob is missing, this falls through to the container lookup instead
                // of returning false right away.
                if (await sasClient.ExistsAsync())
                    return true;
            }

            // Fallback: construct blob client from container + path
            var container = await _blobAccessService.GetContainerClientAsync(
                AlveTro.Common.Enums.AzureStorageAccountType.Development, demo.BlobContainer);
            var blobClient = container.GetBlobClient(demo.BlobPath.ToLowerInvariant());
            return await blobClient.ExistsAsync();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to verify blob existence for {Vendor}", demo.VendorKey);
            return false;
        }
    }

    /// <summary>
    /// Stamps the demo database with metadata in ApplicationSettings so the connection
    /// dialog can show a "DEMO" badge and the app auto-switches back on exit.
    /// </summary>
    private async Task StampDemoDatabaseAsync(string databaseName, string serverName, string vendorKey)
    {
        try
        {
            var connStr = new SqlConnectionStringBuilder
            {
                DataSource = serverName,
                InitialCatalog = databaseName,
                IntegratedSecurity = true,
                TrustServerCertificate = true,
                ConnectTimeout = 10
            }.ConnectionString;

            using var conn = new SqlConnection(connStr);
            await conn.OpenAsync();

            // The script can be rerun safely. It creates ApplicationSettings if it is absent, and
            // each setting is inserted once and updated on every later run. The vendor key is
            // passed as a parameter, not spliced into the SQL text.
            var sql = @"
                IF NOT EXISTS (SELECT * FROM sys.tables WHERE name = 'ApplicationSettings')
                BEGIN
                    CREATE TABLE ApplicationSettings (
                        ApplicationSettingId INT IDENTITY(1,1) PRIMARY KEY,
                        Setting NVARCHAR(200) NOT NULL,
                        Value NVARCHAR(MAX),
                        ValueType NVARCHAR(50),
                        CreateDate DATETIME DEFAULT GETDATE(),
                        LastUpdate DATETIME DEFAULT GETDATE()
                    );
                END

                IF NOT EXISTS (SELECT 1 FROM ApplicationSettings WHERE Setting = 'IsDemoDatabase')
                    INSERT INTO ApplicationSettings (Setting, Value, ValueType, CreateDate, LastUpdate) VALUES ('IsDemoDatabase', 'True', 'bool', GETDATE(), GETDATE())
                ELSE
                    UPDATE ApplicationSettings SET Value = 'True', LastUpdate = GETDATE() WHERE Setting = 'IsDemoDatabase';

                IF NOT EXISTS (SELECT 1 FROM ApplicationSettings WHERE Setting = 'DemoDatabaseVendor')
                    INSERT INTO ApplicationSettings (Setting, Value, ValueType, CreateDate, LastUpdate) VALUES ('DemoDatabaseVendor', @vendorKey, 'string', GETDATE(), GETDATE())
                ELSE
                    UPDATE ApplicationSettings SET Value = @vendorKey, LastUpdate = GETDATE() WHERE Setting = 'DemoDatabaseVendor';

                -- Safety net: ensure demo database always uses store 99999
                IF NOT EXISTS (SELECT 1 FROM ApplicationSettings WHERE Setting = 'StoreNumber')
                    INSERT INTO ApplicationSettings (Setting, Value, ValueType, CreateDate, LastUpdate) VALUES ('StoreNumber', '99999', 'string', GETDATE(), GETDATE())
                ELSE
                    UPDATE ApplicationSettings SET Value = '99999', LastUpdate = GETDATE() WHERE Setting = 'StoreNumber';
            ";

            using var cmd = new SqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@vendorKey", vendorKey);
            await cmd.ExecuteNonQueryAsync();

            _logger.LogInformation("Stamped demo markers in database {Db} for vendor {Vendor}", databaseName, vendorKey);
        }
        catch (Exception ex)
        {
            // Stamp failures are swallowed on purpose, so a database that restored fine is still
            // entered even without the markers.
            _logger.LogWarning(ex, "Failed to stamp demo markers in {Db} — non-fatal", databaseName);
        }
    }

    /// <summary>
    /// Get SQL Server's default data path for file placement.
    /// </summary>
    private async Task<string> GetSqlDataPathAsync(string serverName)
    {
        try
        {
            var masterConnStr = BuildMasterConnectionString(serverName);
            using var conn = new SqlConnection(masterConnStr);
            await conn.OpenAsync();

            // InstanceDefaultDataPath can come back NULL. In that case the DatabaseService path is
            // used, and that may itself be empty.
            using var cmd = new SqlCommand(
                "SELECT SERVERPROPERTY('InstanceDefaultDataPath') AS DataPath",
                conn);

            var result = await cmd.ExecuteScalarAsync();
            var path = result?.ToString()?.Trim();
            if (!string.IsNullOrEmpty(path))
                return path;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not get SQL data path, using fallback");
        }

        // Fallback: try to get from DatabaseService
        var dbService = AlveTro.Extensions.DI.Get<DatabaseService>();
        return dbService.SQLDataPath ?? string.Empty;
    }

    /// <summary>
/// Get SQL Server's default backup path. This is the most reliable directory for RESTORE
    /// because SQL Server already has permission here (it writes backups here).
    /// </summary>
    private async Task<string?> GetSqlBackupDirectoryAsync(string serverName)
    {
        try
        {
            var masterConnStr = BuildMasterConnectionString(serverName);
            using var conn = new SqlConnection(masterConnStr);
            await conn.OpenAsync();

            // InstanceDefaultBackupPath is cast to NVARCHAR so that ExecuteScalar returns a
            // string. A null or blank result yields null, which skips that extraction fallback.
            using var cmd = new SqlCommand(
                "SELECT CAST(SERVERPROPERTY('InstanceDefaultBackupPath') AS NVARCHAR(4000))",
                conn);

            var result = await cmd.ExecuteScalarAsync();
            var path = result?.ToString()?.Trim();
            if (!string.IsNullOrEmpty(path))
                return path;
        }
        catch (Exception ex)
        {
 _logger.LogWarning(ex, "Could not get SQL backup directory");
        }

        return null;
    }

    /// <summary>
    /// Check if a database exists on the server.
    /// </summary>
    private async Task<bool> DatabaseExistsAsync(string serverName, string databaseName)
    {
        try
        {
            var masterConnStr = BuildMasterConnectionString(serverName);
            using var conn = new SqlConnection(masterConnStr);
            await conn.OpenAsync();

            using var cmd = new SqlCommand(
                "SELECT DB_ID(@dbName)",
                conn);
            cmd.Parameters.AddWithValue("@dbName", databaseName);

            var result = await cmd.ExecuteScalarAsync();
            // DB_ID returns NULL for an unknown name. Any error, such as an unreachable server,
            // also yields false, so callers treat "can't tell" the same as "doesn't exist".
            return result != null && result != DBNull.Value;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Wait until database is ready to respond (up to timeout seconds).
    /// </summary>
    private async Task<bool> WaitForDatabaseReadyAsync(string databaseName, string serverName, TimeSpan timeout)
    {
        var startTime = DateTime.UtcNow;
        var connStr = new SqlConnectionStringBuilder
        {
            DataSource = serverName,
            InitialCatalog = databaseName,
            IntegratedSecurity = true,
            TrustServerCertificate = true,
            ConnectTimeout = 10
        }.ConnectionString;

        // The loop never checks elapsed time inside an attempt. An attempt that starts at 59
        // seconds still runs to completion.
        while (DateTime.UtcNow - startTime < timeout)
        {
            try
            {
                using var testConn = new SqlConnection(connStr);
                await testConn.OpenAsync();

                using var cmd = new SqlCommand("SELECT 1", testConn);
                await cmd.ExecuteScalarAsync();

                return true;
            }
            catch
            {
                // Not ready yet, wait and retry
                await Task.Delay(1000);
            }
        }

        return false;
    }

    /// <summary>
    /// Build a master database connection string for the server.
    /// </summary>
    private static string BuildMasterConnectionString(string serverName)
    {
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = serverName,
            InitialCatalog = "master",
            IntegratedSecurity = true,
            TrustServerCertificate = true,
            ConnectTimeout = 30,
            MultipleActiveResultSets = true
        };
        return builder.ConnectionString;
    }

    #endregion

    #region Lifecycle

    /// <summary>
    /// Called when the document closes
    /// </summary>
    public void OnClose(CancelEventArgs e)
    {
        // Closing during an operation asks for confirmation first. Answering "No" keeps the
        // document open. Answering "Yes" cancels only the download token; a restore already
        // running is not interrupted by it.
        if (IsLoading)
        {
            var result = MessageBoxService.ShowMessage(
            "A demo operation is in progress. Cancel it?",
        "Demo Mode",
       MessageButton.YesNo,
                MessageIcon.Question);

            if (result != MessageResult.Yes)
            {
                e.Cancel = true;
                return;
            }

            _downloadCts?.Cancel();
  }
    }

    /// <summary>
    /// Called when the document is destroyed
    /// </summary>
    public void OnDestroy()
    {
    }

    #endregion

    #region Title

    /// <summary>
    /// Title for the document
    /// </summary>
    public object Title => IsInDemoMode ? "Demo Mode (Active)" : "Demo Mode";

    #endregion
}
