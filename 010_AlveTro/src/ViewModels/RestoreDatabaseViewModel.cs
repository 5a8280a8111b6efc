/*
 * Lists SQL Server backups found in a local folder and in Azure Blob Storage containers, and
 * restores a chosen one into a named database on a chosen server. Local .bak and .zip files are
 * read in parallel into SQLHeaderHelper headers, and cloud .zip blobs are read from their blob
 * properties; both are merged into AllBackups, which feeds the local and cloud tabs. Choosing a
 * row sets SelectedBackup, which sets BackupFileSelected and proposes a sanitized RestoreName.
 * RestoreAsync checks for an existing database, downloads and extracts a cloud row when needed,
 * and runs RESTORE through a master connection built for the selected server. IsLoading and
 * LoadingMessage are shared by the long operations; each one that sets them clears them in a
 * finally block, except a cloud download started by RestoreAsync, which leaves that to
 * RestoreAsync.
 */
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using AlveTro.Common.Enums;
using AlveTro.Common.Helper;
using AlveTro.Common.Models;
using AlveTro.Common.Services;
using AlveTro.Extensions;
using AlveTro.Helper;
using AlveTro.Services;
using AlveTro.Services.ConfigurationServices;
using AlveTro.Startup.Services;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using AlveTro.Database.Services;
using IDatabaseConnectionService = AlveTro.Common.Services.IDatabaseConnectionService;

namespace AlveTro.ViewModels;

/// <summary>
/// DevExpress generates a subclass of this POCO view model at runtime. Its virtual auto-properties
/// raise PropertyChanged when set and call the matching protected On&lt;Name&gt;Changed method,
/// which is how the handlers further down run. Computed getters are not notified automatically, so
/// the handlers raise them by name.
/// </summary>
[POCOViewModel]
public class RestoreDatabaseViewModel : ViewModelBase, IDocumentContent
{
    #region Fields and Dependencies

    private readonly ILogger<RestoreDatabaseViewModel> logger;
    private readonly IGlobalFileConfigService globalFileConfigService;
    private readonly IDatabaseConnectionService databaseConnectionService;
    private readonly IReferenceDataCacheService _referenceDataCache;
    /// <summary>
    /// Supplies the fallback connection string, the fallback data path and the header reading
    /// behind each SQLHeaderHelper built here.
    /// </summary>
    private readonly DatabaseService databaseService;
    /// <summary>
    /// A new source is created for each download attempt and disposed in that attempt's finally
    /// block. CancelDownload cancels whichever source is current and does nothing when there is
    /// none.
    /// </summary>
    private CancellationTokenSource? downloadCts;
    /// <summary>
    /// Set at the start of ScanCloudBackups. While it is false, the first visit to the cloud tab
    /// starts a scan; once it is true, OnShowAllOrgStoresChanged also rescans the cloud.
    /// </summary>
    private bool _hasScannedCloud;
    /// <summary>
    /// Backing field for BackupPath; it only receives a directory that existed at the moment it was
    /// set.
    /// </summary>
    private string backupPath = string.Empty;
    /// <summary>
    /// The last milestone percentage logged during a download; -1 means none yet, so 25 is logged
    /// the first time it is reached. RestoreAsync resets it before each cloud download.
    /// </summary>
    private int _lastLoggedDownloadPercent = -1;
    /// <summary>
    /// Store number captured by Loaded, used by ShouldIncludeFile to limit local files on a support
    /// machine.
    /// </summary>
    private string _currentStoreNumber = string.Empty;

    // Session-only: persists within the app session but resets when closed
    private static string? _sessionVendorShortName;
    private static string? _sessionStoreNumber;

    #endregion

    #region Constructor

    /// <summary>
    /// Services stored here come from the container; the other services this class uses are looked
    /// up through DI.Get at each use.
    /// </summary>
    public RestoreDatabaseViewModel(
        ILogger<RestoreDatabaseViewModel> logger,
        DatabaseService databaseService,
        IGlobalFileConfigService globalFileConfigService,
        IDatabaseConnectionService databaseConnectionService,
        IReferenceDataCacheService referenceDataCache)
    {
        this.globalFileConfigService = globalFileConfigService;
        this.databaseConnectionService = databaseConnectionService;
        _referenceDataCache = referenceDataCache;
        this.logger = logger;
        this.databaseService = databaseService;
        // Goes through the setter, so a configured directory that exists starts a background scan
        // at once, while a missing one leaves BackupPath empty.
        BackupPath = globalFileConfigService.BackupDirectory;
    }

    #endregion

    #region Backup File Properties
    /// <summary>
    /// Headers of the local files that passed ShouldIncludeFile, newest first. It is rebuilt on
    /// every scan and trimmed on delete to stay in step with AllBackups.
    /// </summary>
    public virtual ObservableCollection<SQLHeaderHelper> BackupFiles { get; set; }
    public virtual SQLHeaderHelper? BackupFileSelected { get; set; }

    public virtual string BackupPath
    {
        get { return backupPath; }
        set
        {
            // A value that names no existing directory is dropped without notice, so the previous
            // path and the stored configuration stay as they were.
            if (Directory.Exists(value))
            {
                backupPath = value;
                // Written back to the shared configuration, which is where the constructor reads
                // its starting folder.
                globalFileConfigService.BackupDirectory = backupPath;
                RaisePropertyChanged(nameof(BackupPath));
                LoadFiles();
            }
        }
    }
    #endregion

    #region UI State Properties

    /// <summary>Loading overlay/progress message.</summary>
    public virtual string LoadingMessage { get; set; } = string.Empty;

    /// <summary>Name of the database to restore into.</summary>
    public virtual string RestoreName { get; set; } = string.Empty;

    /// <summary>Vendor filter text.</summary>
    public virtual string FilterVendor { get; set; } = string.Empty;
    /// <summary>
    /// Vendor choices for the inline cloud panel, loaded only when that panel is shown.
    /// </summary>
    public virtual List<VendorDisplayItem> CloudVendorItems { get; set; } = [];
    /// <summary>
    /// Its change handler copies the trimmed value into the static session store number, so it
    /// survives reopening the dialog.
    /// </summary>
    public virtual string InlineCloudStoreNumber { get; set; } = string.Empty;
    public virtual string FilterStoreNumber { get; set; } = string.Empty;
    public virtual string FilterPointOfSale { get; set; } = string.Empty;
    /// <summary>
    /// When true, a successful restore switches the application's active connection to the restored
    /// database.
    /// </summary>
    public virtual bool SetAsActiveDatabase { get; set; } = true;

    // SQL Authentication
    public virtual string ManualUsername { get; set; } = string.Empty;
    public virtual string ManualPassword { get; set; } = string.Empty;

    // Restore Result
    public virtual string RestoredDatabaseName { get; set; } = string.Empty;
    /// <summary>
    /// Set by OnRestoreNameChanged from a live query on the selected server; it is also false when
    /// that query fails.
    /// </summary>
    public virtual bool DatabaseExists { get; set; }
    public virtual bool IsLoading { get; set; }

    /// <summary>
    /// Counts come from AllBackups, so cloud rows are included once scanned. For example 12 rows
    /// with 3 carrying metadata give "Files: 12 (3 with metadata)", and 12 with none give "Files:
    /// 12".
    /// </summary>
    public virtual string FileCountText
    {
        get
        {
            if (AllBackups != null)
            {
                var withMeta = AllBackups.Count(x => x.HasMetadata);
                if (withMeta > 0)
                    return $"Files: {AllBackups.Count} ({withMeta} with metadata)";
                return $"Files: {AllBackups.Count}";
            }
            return "Files: 0";
        }
    }

    /// <summary>
    /// The header is consulted before the list row, so a cloud row shows its blob metadata until a
    /// download gives it a header with its own values.
    /// </summary>
    public virtual string SelectedFileMetadataDisplay
    {
        get
        {
            if (BackupFileSelected?.HasMetadata == true)
                return BackupFileSelected.MetadataDisplayText;
            if (SelectedBackup != null && SelectedBackup.HasMetadata)
                return SelectedBackup.MetadataDisplayText;
            return "No metadata available";
        }
    }

    /// <summary>
    /// True when either the header or the row has metadata, matching the fallback order used by
    /// SelectedFileMetadataDisplay.
    /// </summary>
    public virtual bool SelectedFileHasMetadata
    {
        get { return BackupFileSelected?.HasMetadata == true || SelectedBackup?.HasMetadata == true; }
    }

    public virtual string SelectedFileVendor
    {
        get { return BackupFileSelected?.MetadataVendor ?? SelectedBackup?.MetadataVendor ?? string.Empty; }
    }

    public virtual string SelectedFileStoreNumber
    {
        get { return BackupFileSelected?.MetadataStoreNumber ?? SelectedBackup?.MetadataStoreNumber ?? string.Empty; }
    }

    public virtual string SelectedFileStoreName
    {
        get { return BackupFileSelected?.MetadataStoreName ?? SelectedBackup?.MetadataStoreName ?? string.Empty; }
    }

    public virtual string SelectedFilePointOfSale
    {
        get { return BackupFileSelected?.MetadataPointOfSale ?? SelectedBackup?.MetadataPointOfSale ?? string.Empty; }
    }

    /// <summary>
    /// Four-step fallback: header metadata date, row metadata date, header finish date, then the
    /// row's BackupDate. A cloud row with no date key therefore shows the blob's last-modified
    /// time.
    /// </summary>
    public virtual string SelectedFileBackupDate
    {
        get
        {
            if (BackupFileSelected?.MetadataBackupDate != null)
                return BackupFileSelected.MetadataBackupDate.Value.ToString("yyyy-MM-dd HH:mm:ss");
            if (SelectedBackup?.MetadataBackupDate != null)
                return SelectedBackup.MetadataBackupDate.Value.ToString("yyyy-MM-dd HH:mm:ss");
            // BackupFinishDate is not nullable, so the first expression yields null only when no
            // header is selected, which is the only way the row's date is reached.
            return BackupFileSelected?.BackupFinishDate.ToString("yyyy-MM-dd HH:mm:ss")
                ?? SelectedBackup?.BackupDate.ToString("yyyy-MM-dd HH:mm:ss")
                ?? string.Empty;
        }
    }

    public virtual string SelectedFileAppVersion
    {
        get { return BackupFileSelected?.MetadataAppVersion ?? SelectedBackup?.MetadataAppVersion ?? string.Empty; }
    }

    public virtual string SelectedFileDatabaseName
    {
        get { return BackupFileSelected?.DatabaseName ?? SelectedBackup?.OriginalDatabaseName ?? string.Empty; }
    }

    /// <summary>
    /// Only headers carry a server name, so a cloud row that has not been downloaded shows an empty
    /// value.
    /// </summary>
    public virtual string SelectedFileServerName
    {
        get { return BackupFileSelected?.ServerName ?? string.Empty; }
    }

    public virtual string SelectedFileSize
    {
        get { return BackupFileSelected?.BackupSizeText ?? SelectedBackup?.SizeText ?? string.Empty; }
    }

    /// <summary>
    /// Returns the literal "Unknown" when no header is selected, the same placeholder the selection
    /// handlers put into RestoreName.
    /// </summary>
    public virtual string RestoreDatabaseName
    {
        get
        {
            if (BackupFileSelected == null)
                return "Unknown";
            return BackupFileSelected.DatabaseName;
        }
    }

    /// <summary>
    /// Target of every master connection, so it decides where existence checks, the data path
    /// lookup and the restore itself run.
    /// </summary>
    public virtual SqlServer? SelectedSQLServer { get; set; }
    public virtual ObservableCollection<SqlServer> SQLServerList { get; set; }

    public virtual string Title => "Restore Database";

    #endregion

    #region Computed Properties

    /// <summary>
    /// Needs a header or a row, a RestoreName of at least three characters, and no operation in
    /// progress; "ab" disables the restore and "abc" enables it.
    /// </summary>
    public virtual bool CanRestoreAsync
    {
        get
        {
            if ((BackupFileSelected == null && SelectedBackup == null) || string.IsNullOrEmpty(RestoreName) || RestoreName.Length < 3)
                return false;
            return !IsLoading;
        }
    }

    /// <summary>
    /// Notified from OnRestoreNameChanged, as is RestoreNameWarning, since neither has a setter of
    /// its own.
    /// </summary>
    public virtual bool RestoreNameIsDefault => IsDefaultDatabaseName(RestoreName);

    public virtual string RestoreNameWarning
    {
        get
        {
            if (!RestoreNameIsDefault)
                return string.Empty;
            return "'AlveTro3' is a generic name. Consider using a store-specific name (e.g., Sybefen_100_Downtown_IxvaTec) for easier identification.";
        }
    }

    public virtual bool ShowOnlyWithMetadata { get; set; }

    public virtual bool ShowCloudCredentialPanel { get; set; }
    public virtual VendorDisplayItem? InlineCloudVendor { get; set; }
    public virtual bool IsSupportMachine { get; set; }
    public virtual bool ShowSupportMachineNotice { get; set; }
    public virtual bool ShowAllOrgStores { get; set; }
    public virtual bool UseManualCredentials { get; set; }

    public virtual bool HasMetadataFiles { get; set; }

    /// <summary>
    /// One container to scan, plus the vendor, store number and store name used to fill blanks in
    /// that container's blob metadata.
    /// </summary>
    private record CloudContainerInfo(string ContainerName, string VendorShort, string StoreNumber, string StoreName);

    /// <summary>
    /// Display is what combo boxes show; ShortName is what goes into session state and container
    /// names.
    /// </summary>
    public sealed record VendorDisplayItem(string Display, string ShortName);

    #endregion

    #region Unified Backup List

    /// <summary>
    /// LocalBak and LocalZip come from the folder scan and differ only by file extension; CloudZip
    /// comes from blob listings.
    /// </summary>
    public enum BackupSource { LocalBak, LocalZip, CloudZip }

    /// <summary>
    /// One row of the unified list, filled either from a local header or from blob properties, so
    /// rows from both sources bind to the same columns.
    /// </summary>
    public class BackupListItem
    {
        public BackupSource Source { get; set; }
        public string SourceDisplay { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public DateTime BackupDate { get; set; }
        public string SizeText { get; set; } = string.Empty;
        /// <summary>
        /// Present on local rows from the start and on cloud rows only after a successful download;
        /// OnSelectedBackupChanged uses it to pick BackupFileSelected.
        /// </summary>
        public SQLHeaderHelper? LocalHeader { get; set; }
        /// <summary>
        /// Set only on CloudZip rows; deleting, copying a link and downloading all go through it.
        /// </summary>
        public Azure.Storage.Blobs.BlobClient? CloudBlob { get; set; }
        /// <summary>
        /// Full file path on local rows and blob name on cloud rows; the download target's file
        /// name is taken from it.
        /// </summary>
        public string FullName { get; set; } = string.Empty;
        public bool HasMetadata { get; set; }
        public string MetadataDisplayText { get; set; } = string.Empty;
        public string MetadataVendor { get; set; } = string.Empty;
        public string MetadataStoreNumber { get; set; } = string.Empty;
        public string MetadataStoreName { get; set; } = string.Empty;
        public string MetadataPointOfSale { get; set; } = string.Empty;
        public DateTime? MetadataBackupDate { get; set; }
        public string MetadataAppVersion { get; set; } = string.Empty;
        public string OriginalDatabaseName { get; set; } = string.Empty;
    }

    /// <summary>
    /// Single source for both tabs. Local scans and cloud scans each replace only their own rows
    /// and rebuild the whole list sorted by BackupDate, newest first.
    /// </summary>
    public virtual ObservableCollection<BackupListItem>? AllBackups { get; set; }
    public virtual BackupListItem? SelectedBackup { get; set; }
    /// <summary>
    /// Both views are filtered on each read and nothing is cached, so PropertyChanged must be
    /// raised for them whenever AllBackups changes.
    /// </summary>
    public IEnumerable<BackupListItem> LocalBackups => AllBackups?.Where(x => x.Source != BackupSource.CloudZip) ?? Array.Empty<BackupListItem>();
    public IEnumerable<BackupListItem> CloudBackups => AllBackups?.Where(x => x.Source == BackupSource.CloudZip) ?? Array.Empty<BackupListItem>();

    /// <summary>
    /// Each tab keeps its own selection; the change handlers copy the one for the visible tab into
    /// SelectedBackup.
    /// </summary>
    public virtual BackupListItem? SelectedLocalBackup { get; set; }
    public virtual BackupListItem? SelectedCloudBackup { get; set; }

    /// <summary>
    /// Index 0 is the local tab and 1 the cloud tab, as the selection handlers treat them.
    /// </summary>
    public virtual int RestoreTabIndex { get; set; }

    #endregion

    #region Download Progress (for cloud)

    /// <summary>
    /// A percentage from 0 to 100, fed both by the download progress handler and by ZIP extraction
    /// progress.
    /// </summary>
    public virtual double DownloadProgress { get; set; }
    public virtual bool ShowDownloadProgress { get; set; }
    public virtual bool RestoreSuccessful { get; set; }

    #endregion

    #region Computed Properties (continued)

    public virtual bool CanDeleteBackup => SelectedBackup != null && !IsLoading;

    /// <summary>
    /// The generated setter of IsLoading calls this, keeping CanDeleteBackup in step while work
    /// runs.
    /// </summary>
    protected void OnIsLoadingChanged()
    {
        RaisePropertyChanged(nameof(CanDeleteBackup));
    }

    public virtual bool IsBackupSelected => SelectedBackup != null;

    /// <summary>
    /// Falls back to a fresh empty collection so bindings never receive null.
    /// </summary>
    public IEnumerable<object> DisplayBackups => AllBackups ?? new ObservableCollection<BackupListItem>();

    #endregion

    #region Dialog Services

    /// <summary>
    /// Resolved from the DevExpress service container on every read.
    /// </summary>
    public IMessageBoxService MessageBoxService => GetService<IMessageBoxService>();

    protected virtual IFolderBrowserDialogService FolderBrowserDialogService => GetService<IFolderBrowserDialogService>();

    #endregion

    #region SQL Authentication Logic

    /// <summary>
    /// True when any known database on the server uses SQL authentication, and also when the server
    /// has no known databases, such as the "." entry added when no server is found.
    /// </summary>
    public virtual bool SelectedServerRequiresSQLAuth =>
        (SelectedSQLServer?.SqlServerDatabases?.Any(d => d.AuthenticationMode == SqlAuthenticationMode.SQLServerAuthentication) == true)
        || (SelectedSQLServer != null && SelectedSQLServer.SqlServerDatabases?.Any() != true);

    #endregion

    #region IDocumentContent Implementation

    /// <summary>
    /// Either DocumentOwner or HostWindow closes the dialog; Cancel and a successful restore try
    /// the owner first.
    /// </summary>
    public IDocumentOwner DocumentOwner { get; set; }
    public Window HostWindow { get; set; }

    object IDocumentContent.Title
    {
        get { return Title; }
    }

    #endregion

    #region Commands

    /// <summary>
    /// Closing through the owner passes true here, while a successful restore passes false.
    /// </summary>
    public void Cancel()
    {
        logger.LogInformation("Restore database dialog cancelled by user");

        if (DocumentOwner != null)
            DocumentOwner.Close(this, true);
        else
            HostWindow?.Close();
    }

    /// <summary>
    /// Assigning the result goes through the BackupPath setter, so a valid choice is persisted and
    /// rescanned. Errors from the dialog service are shown to the user, not rethrown.
    /// </summary>
    public void ChooseFolder()
    {
        try
        {
            FolderBrowserDialogService.StartPath = BackupPath;
            if (FolderBrowserDialogService.ShowDialog())
            {
                BackupPath = FolderBrowserDialogService.ResultPath;
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error choosing backup folder");
            MessageBoxService.ShowMessage(
                "Error selecting folder: " + ex.Message,
                "Folder Selection Error",
                MessageButton.OK,
                MessageIcon.Error);
        }
    }

    /// <summary>
    /// Assignments that change a filter start their own scans through their change handlers; the
    /// final call makes sure at least one scan runs even when nothing changed.
    /// </summary>
    public void ClearFilters()
    {
        ShowOnlyWithMetadata = false;
        FilterVendor = string.Empty;
        FilterStoreNumber = string.Empty;
        FilterPointOfSale = string.Empty;
        LoadFiles();
    }

    public void OnClose(System.ComponentModel.CancelEventArgs e) { }

    public void OnDestroy() { }

    /// <summary>
    /// Runs once the view is loaded: reads the machine role and store number, prepares the inline
    /// cloud panel when settings lack cloud credentials, then scans local files and loads known
    /// servers in that order. Any failure is logged and ends the sequence.
    /// </summary>
    public async Task Loaded()
    {
        // The await hands control back to the caller before any work starts.
        await Task.Delay(50);
        try
        {
            var appSettings = DI.Get<ApplicationSettingsService>();
            IsSupportMachine = appSettings?.IsSupportMachine ?? false;
            // The session value applies only when settings are absent or their StoreNumber is
            // null; an empty store number from settings is kept as is.
            _currentStoreNumber = appSettings?.StoreNumber ?? _sessionStoreNumber ?? string.Empty;

            // Only show cloud credential panel if no credentials in settings
            ShowCloudCredentialPanel = !HasAppSettingsCloudCredentials();

            // Session choices made earlier in this app run are put back into the panel, matching
            // the vendor by short name.
            if (ShowCloudCredentialPanel)
            {
                CloudVendorItems = await LoadVendorDisplayItemsAsync();
                if (!string.IsNullOrEmpty(_sessionVendorShortName))
                    InlineCloudVendor = CloudVendorItems.FirstOrDefault(v => v.ShortName == _sessionVendorShortName);
                if (!string.IsNullOrEmpty(_sessionStoreNumber))
                    InlineCloudStoreNumber = _sessionStoreNumber;
            }

            // Awaited one after the other; each sets and clears IsLoading itself.
            await LoadFilesAsync();
            await LoadServersFromConnectionsAsync();
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Error during Restore Database window load");
        }
    }

    /// <summary>
    /// forceRefresh asks discovery for a fresh search, whereas Loaded reads the saved connection
    /// list instead.
    /// </summary>
    public async Task RefreshServers()
    {
        await LoadServersAsync(forceRefresh: true);
    }

    /// <summary>
    /// Fire-and-forget wrapper for setters and change handlers; LoadFilesAsync catches its own
    /// errors, so nothing escapes the discarded task.
    /// </summary>
    private void LoadFiles() => _ = LoadFilesAsync();

    /// <summary>
    /// Scans BackupPath for .bak and .zip files, reads each header on the thread pool under a
    /// 10-second limit, keeps those that are SQL backups and pass the filters, and rebuilds
    /// BackupFiles and the local part of AllBackups on the UI thread.
    /// </summary>
    public async Task LoadFilesAsync()
    {
        try
        {
            IsLoading = true;
            LoadingMessage = "Scanning backup files...";
            logger.LogInformation("Loading backup files from: {BackupPath}", BackupPath);

            // A missing folder empties the header list but leaves AllBackups alone, so rows from
            // an earlier scan stay visible.
            if (!Directory.Exists(BackupPath))
            {
                logger.LogWarning("Backup directory does not exist: {BackupPath}", BackupPath);
                BackupFiles = new ObservableCollection<SQLHeaderHelper>();
                IsLoading = false;
                RaisePropertyChanged(nameof(FileCountText));
                return;
            }

            // Only the folder itself is searched; files in subfolders are not listed.
            var bakFiles = Directory.GetFiles(BackupPath, "*.bak", SearchOption.TopDirectoryOnly);
            var zipFiles = Directory.GetFiles(BackupPath, "*.zip", SearchOption.TopDirectoryOnly);
            var allFiles = bakFiles.Concat(zipFiles).ToArray();
            logger.LogInformation("Found {BakCount} .bak and {ZipCount} .zip files in {BackupPath}", bakFiles.Length, zipFiles.Length, BackupPath);

            var fileList = new List<SQLHeaderHelper>();
            var processedCount = 0;

            // Every file is started at once on its own thread-pool task, with no cap on how many
            // run together.
            var tasks = allFiles.Select(file => Task.Run(async () =>
            {
                // Interlocked gives each task a distinct count even when they start together; with
                // 8 files the messages run from "1 of 8" to "8 of 8", though they may reach the UI
                // out of order.
                var count = Interlocked.Increment(ref processedCount);

                Application.Current.Dispatcher.BeginInvoke(() =>
                {
                    LoadingMessage = $"Processing file {count} of {allFiles.Length}...";
                });

                try
                {
                    // A header read that does not finish within 10 seconds makes completed false,
                    // and the file is skipped with a warning.
                    var result = await TaskTimeoutHelper.WaitOrTimeoutAsync(
                        Task.Run(() => new SQLHeaderHelper(file, databaseService, logger)),
                        TimeSpan.FromSeconds(10));

                    var (completed, sqlHelper) = result;
                    if (!completed || sqlHelper == null)
                    {
                        logger.LogWarning("Skipping backup file (read timeout): {File}", Path.GetFileName(file));
                        return;
                    }

                    // Files that are not SQL backups and files rejected by the filters are dropped
                    // without a log entry.
                    if (sqlHelper.IsSQLBackupFile && ShouldIncludeFile(sqlHelper))
                    {
                        // Tasks finish on different threads, so additions to the shared list are
                        // serialized by the lock.
                        lock (fileList)
                        {
                            fileList.Add(sqlHelper);
                        }
                    }
                }
                catch (Exception)
                {
                    logger.LogWarning("Error processing backup file: {File}", file);
                }
            }));

            await Task.WhenAll(tasks);

            // Newest finish date first; this order decides which file is selected automatically
            // just below.
            var sortedList = fileList.OrderByDescending(x => x.BackupFinishDate).ToList();

            var unified = new List<BackupListItem>();

            Application.Current.Dispatcher.Invoke(() =>
            {
                BackupFiles = new ObservableCollection<SQLHeaderHelper>(sortedList);
                HasMetadataFiles = BackupFiles.Any(x => x.HasMetadata);
                // Selecting the newest header here runs OnBackupFileSelectedChanged, which
                // proposes a RestoreName from it.
                BackupFileSelected = BackupFiles.Count > 0 ? BackupFiles[0] : null;

                foreach (var local in sortedList)
                {
                    // Copies header data into list rows. The extension test ignores case, so
                    // "shop.ZIP" becomes LocalZip.
                    unified.Add(new BackupListItem
                    {
                        Source = local.BackupFileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) ? BackupSource.LocalZip : BackupSource.LocalBak,
                        SourceDisplay = "Local",
                        DisplayName = Path.GetFileName(local.BackupFileName),
                        BackupDate = local.BackupFinishDate,
                        SizeText = local.BackupSizeText,
                        LocalHeader = local,
                        FullName = local.BackupFileName,
                        HasMetadata = local.HasMetadata,
                        MetadataDisplayText = local.MetadataDisplayText,
                        MetadataVendor = local.MetadataVendor,
                        MetadataStoreNumber = local.MetadataStoreNumber,
                        MetadataStoreName = local.MetadataStoreName,
                        MetadataPointOfSale = local.MetadataPointOfSale,
                        MetadataBackupDate = local.MetadataBackupDate,
                        MetadataAppVersion = local.MetadataAppVersion,
                        OriginalDatabaseName = local.DatabaseName,
                    });
                }
            });

            Application.Current.Dispatcher.Invoke(() =>
            {
                // AllBackups is rebuilt from local files, and any cloud items scanned earlier
                // are carried over. ScanCloudBackups replaces them the next time it runs.
                var previousCloud = AllBackups?.Where(x => x.Source == BackupSource.CloudZip).ToList() ?? new List<BackupListItem>();
                // Sorting the merged list interleaves local and cloud rows by date rather than
                // grouping them by source.
                AllBackups = new ObservableCollection<BackupListItem>(unified.Concat(previousCloud).OrderByDescending(x => x.BackupDate));
                HasMetadataFiles = AllBackups.Any(x => x.HasMetadata);
                RaisePropertyChanged(nameof(FileCountText));
                RaisePropertyChanged(nameof(HasMetadataFiles));
                RaisePropertyChanged(nameof(DisplayBackups));
                RaisePropertyChanged(nameof(LocalBackups));
                RaisePropertyChanged(nameof(CloudBackups));
                // Picks the newest local row; its handler forwards it to SelectedBackup only while
                // the local tab is showing.
                SelectedLocalBackup = LocalBackups.FirstOrDefault();

                LoadingMessage = string.Empty;
                IsLoading = false;
            });

            logger.LogInformation("Loaded {Count} backup files ({WithMetadata} with metadata)",
                BackupFiles?.Count ?? 0,
                BackupFiles?.Count(x => x.HasMetadata) ?? 0);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error loading backup files from: {BackupPath}", BackupPath);
            MessageBoxService.ShowMessage(
                "Error loading backup files: " + ex.Message,
                "Load Error",
                MessageButton.OK,
                MessageIcon.Error);
            // On failure the header list is emptied, while AllBackups keeps whatever it held.
            BackupFiles = new ObservableCollection<SQLHeaderHelper>();
        }
        finally
        {
            // Clearing here also covers the early return for a missing folder and every exception
            // path.
            IsLoading = false;
            LoadingMessage = string.Empty;
        }
    }

    /// <summary>
    /// Builds the server list from the saved connection configuration on a worker thread, adds "."
    /// when none are saved, and preselects the server behind the active connection.
    /// </summary>
    private async Task LoadServersFromConnectionsAsync()
    {
        try
        {
            IsLoading = true;
            LoadingMessage = "Loading known servers...";

            var (sqlServers, activeName) = await Task.Run(async () =>
            {
                var config = await databaseConnectionService.LoadAsync();
                var servers = new List<SqlServer>();

                if (config?.SqlServers != null)
                {
                    foreach (var s in config.SqlServers)
                    {
                        servers.Add(new SqlServer
                        {
                            ServerName = s.ServerName,
                            FriendlyName = s.FriendlyName,
                            LastConnected = s.LastConnected,
                            SqlServerDatabases = s.SqlServerDatabases ?? new List<SqlServerDatabase>()
                        });
                    }
                }

                // Guarantees at least one entry, so a server is always selectable.
                if (!servers.Any())
                {
                    servers.Add(new SqlServer { ServerName = ".", FriendlyName = ". (local)" });
                }

                // Get current active connection server for pre-selection
                string? currentActive = null;
                // A failure to read the active server only means nothing is preselected by name.
                try { currentActive = DI.Get<IConnectionStringProvider>()?.ActiveServerName; }
                catch { }

                return (servers, currentActive);
            });

            SQLServerList = new ObservableCollection<SqlServer>(sqlServers);

            // Matches the exact name or the name with the machine name replaced by "."; on machine
            // SHOP01 an active "SHOP01\SQLEXPRESS" matches a saved ".\SQLEXPRESS". The replacement
            // is case-sensitive while the comparison is not.
            var current = SQLServerList.FirstOrDefault(s =>
                string.Equals(s.ServerName, activeName, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(s.ServerName, activeName?.Replace(Environment.MachineName, "."), StringComparison.OrdinalIgnoreCase));

            // Without a match the first server in the list is chosen.
            if (current != null)
                SelectedSQLServer = current;
            else if (SQLServerList.Count > 0)
                SelectedSQLServer = SQLServerList[0];

            logger.LogInformation("Loaded {Count} servers from DatabaseConnections.json", sqlServers.Count);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Error loading servers from DatabaseConnections.json");
        }
        finally
        {
            LoadingMessage = string.Empty;
            IsLoading = false;
        }
    }

    /// <summary>
    /// Discovers SQL Server instances through the discovery service, turns each result and its
    /// databases into SqlServer entries, then preselects the active server the same way
    /// LoadServersFromConnectionsAsync does.
    /// </summary>
    public async Task LoadServersAsync(bool forceRefresh = false)
    {
        try
        {
            // Loading state is set through the dispatcher here, while the finally block below
            // clears the same flags directly.
            Application.Current.Dispatcher.Invoke(() =>
            {
                IsLoading = true;
                LoadingMessage = "Discovering SQL Server instances...";
            });

            var discoveryService = DI.Get<ISqlDiscoveryService>();
            var servers = new List<SqlServer>();

            // Progress reports are formatted on the UI thread: a non-negative percent is appended,
            // so "Scanning" at 42 gives "Scanning (42%)" and an empty message gives "42%".
            // Exceptions from dispatching are swallowed so progress reporting cannot stop
            // discovery.
            var progressHandler = new Action<AlveTro.Services.StartupServices.Models.ProgressUpdate>(p =>
            {
                try
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        if (p == null)
                            return;

                        var msg = p.Message ?? string.Empty;
                        if (p.StepPercentComplete >= 0)
                            LoadingMessage = string.IsNullOrWhiteSpace(msg)
                                ? $"{p.StepPercentComplete:0}%"
                                : $"{msg} ({p.StepPercentComplete:0}%)";
                        else
                            LoadingMessage = msg;

                        RaisePropertyChanged(nameof(LoadingMessage));
                    });
                }
                catch
                {
                }
            });

            // forceRefresh is passed through and the progress handler receives updates; the other
            // arguments are fixed.
            var settingsList = await discoveryService.DiscoverSQLServersAsync(true, false, null, forceRefresh, progressHandler);

            foreach (var settings in settingsList)
            {
                var server = new SqlServer
                {
                    ServerName = settings.FullName,
                    FriendlyName = settings.InstanceName ?? settings.Id,
                    LastConnected = DateTime.Now,
                    SqlServerDatabases = new List<SqlServerDatabase>()
                };

                // Each database keeps its own authentication mode and credentials, and
                // GetMasterConnectionStringForSelectedServer reads them from the first entry; a
                // missing last-connected time becomes one year before now.
                if (settings?.Databases != null)
                {
                    foreach (var dbSetting in settings.Databases)
                    {
                        server.SqlServerDatabases.Add(new SqlServerDatabase
                        {
                            DatabaseName = dbSetting.Id,
                            Active = dbSetting.Active,
                            AuthenticationMode = dbSetting.AuthenticationMode,
                            UserName = dbSetting.Username,
                            Password = dbSetting.Password,
                            LastConnected = dbSetting.LastConnected ?? DateTime.Now.AddYears(-1)
                        });
                    }
                }

                servers.Add(server);
            }

            // As with the saved list, "." is added when discovery finds nothing.
            if (!servers.Any())
            {
                servers.Add(new SqlServer { ServerName = ".", FriendlyName = ". (local)" });
            }

            SQLServerList = new ObservableCollection<SqlServer>(servers);

            // Unlike the saved-list path, an exception here goes to the catch after SQLServerList
            // has already been replaced, so no server is preselected.
            string? activeName = DI.Get<IConnectionStringProvider>()?.ActiveServerName;

            var current = SQLServerList.FirstOrDefault(s =>
                string.Equals(s.ServerName, activeName, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(s.ServerName, activeName?.Replace(Environment.MachineName, "."), StringComparison.OrdinalIgnoreCase));

            if (current != null)
            {
                SelectedSQLServer = current;
            }
            else if (SQLServerList.Count > 0)
            {
                SelectedSQLServer = SQLServerList[0];
            }
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Error discovering SQL servers");
        }
        finally
        {
            LoadingMessage = string.Empty;
            IsLoading = false;
        }
    }

    /// <summary>
    /// Proposes a RestoreName for the newly selected header and refreshes every SelectedFile
    /// binding. With metadata the name comes from GenerateRestoreNameFromMetadata; otherwise from
    /// the header's database name, then from the file name, avoiding the generic default name where
    /// another exists.
    /// </summary>
    protected void OnBackupFileSelectedChanged(SQLHeaderHelper? oldValue)
    {
        // No header leaves the placeholder "Unknown", which OnSelectedBackupChanged treats as free
        // to overwrite.
        if (BackupFileSelected == null)
        {
            RestoreName = "Unknown";
            RaisePropertyChanged(nameof(SelectedFileMetadataDisplay));
            RaisePropertyChanged(nameof(SelectedFileHasMetadata));
            RaisePropertyChanged(nameof(SelectedFileVendor));
            RaisePropertyChanged(nameof(SelectedFileStoreNumber));
            RaisePropertyChanged(nameof(SelectedFileStoreName));
            RaisePropertyChanged(nameof(SelectedFilePointOfSale));
            RaisePropertyChanged(nameof(SelectedFileBackupDate));
            RaisePropertyChanged(nameof(SelectedFileAppVersion));
            RaisePropertyChanged(nameof(SelectedFileDatabaseName));
            RaisePropertyChanged(nameof(SelectedFileServerName));
            RaisePropertyChanged(nameof(SelectedFileSize));
            return;
        }

        var suggestion = string.Empty;
        if (BackupFileSelected.HasMetadata)
        {
            suggestion = GenerateRestoreNameFromMetadata(BackupFileSelected);
        }

        if (string.IsNullOrWhiteSpace(suggestion))
        {
            var dbName = BackupFileSelected.DatabaseName;
            if (!string.IsNullOrWhiteSpace(dbName))
            {
                var ext = Path.GetExtension(dbName);
                // A database name that looks like a file name loses its extension, so "Shop.bak"
                // becomes "Shop", while "Shop.mdf" is left unchanged.
                if (string.Equals(ext, ".bak", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(ext, ".zip", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(ext, ".sql", StringComparison.OrdinalIgnoreCase))
                    dbName = Path.GetFileNameWithoutExtension(dbName);
            }

            // The file name part has its extension and any trailing date stamp removed by
            // ExtractNameFromFileName.
            var fileNamePart = ExtractNameFromFileName(BackupFileSelected?.BackupFileName ?? string.Empty);

            // If the database name is the default and the file is "Shop_12.bak", the file part
            // "Shop_12" wins. If both are default or blank, dbName is used even then, and
            // fileNamePart only when dbName is null.
            if (!string.IsNullOrWhiteSpace(dbName) && !IsDefaultDatabaseName(dbName))
                suggestion = dbName;
            else if (!string.IsNullOrWhiteSpace(fileNamePart) && !IsDefaultDatabaseName(fileNamePart))
                suggestion = fileNamePart;
            else
                suggestion = dbName ?? fileNamePart;
        }

        suggestion = SanitizeDatabaseName(suggestion);

        var oldName = oldValue?.DatabaseName ?? string.Empty;
        // A RestoreName that differs from the previous header's database name counts as edited.
        // Across the branches below, the suggestion replaces RestoreName unless the name was
        // edited and the suggestion is empty.
        var userEditedName = !string.IsNullOrEmpty(RestoreName) && RestoreName != oldName;

        if (BackupFileSelected.HasMetadata || !userEditedName)
        {
            RestoreName = suggestion;
        }
        else if (!string.IsNullOrWhiteSpace(suggestion))
        {
            RestoreName = suggestion;
        }

        if (BackupFileSelected.HasMetadata)
        {
            logger.LogInformation("Selected backup with metadata - Vendor: {Vendor}, Store: {Store}, POS: {POS}",
                BackupFileSelected.MetadataVendor,
                BackupFileSelected.MetadataStoreNumber,
                BackupFileSelected.MetadataPointOfSale);
        }

        RaisePropertyChanged(nameof(SelectedFileMetadataDisplay));
        RaisePropertyChanged(nameof(SelectedFileHasMetadata));
        RaisePropertyChanged(nameof(SelectedFileVendor));
        RaisePropertyChanged(nameof(SelectedFileStoreNumber));
        RaisePropertyChanged(nameof(SelectedFileStoreName));
        RaisePropertyChanged(nameof(SelectedFilePointOfSale));
        RaisePropertyChanged(nameof(SelectedFileBackupDate));
        RaisePropertyChanged(nameof(SelectedFileAppVersion));
        RaisePropertyChanged(nameof(SelectedFileDatabaseName));
        RaisePropertyChanged(nameof(SelectedFileServerName));
        RaisePropertyChanged(nameof(SelectedFileSize));
    }

    /// <summary>
    /// Prefers a non-default database name from the metadata, then from the header; otherwise joins
    /// vendor, store number, store name and point of sale with underscores. Returns empty when none
    /// exist or anything throws, so the caller falls back to file-based names.
    /// </summary>
    private string GenerateRestoreNameFromMetadata(SQLHeaderHelper helper)
    {
        try
        {
            if (helper == null)
                return string.Empty;

            if (!helper.HasMetadata)
                return string.Empty;

            var dbName = helper.Metadata?.DatabaseName;
            if (string.IsNullOrWhiteSpace(dbName))
                dbName = helper.DatabaseName;

            if (!string.IsNullOrWhiteSpace(dbName) && !IsDefaultDatabaseName(dbName))
                return SanitizeDatabaseName(dbName);

            // With vendor "VendorA", store "12", store name "Main St" and point of sale "Reg1",
            // the join gives "VendorA_12_Main St_Reg1", which sanitizes to
            // "VendorA_12_Main_St_Reg1".
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(helper.MetadataVendor))
                parts.Add(helper.MetadataVendor);
            if (!string.IsNullOrWhiteSpace(helper.MetadataStoreNumber))
                parts.Add(helper.MetadataStoreNumber);
            if (!string.IsNullOrWhiteSpace(helper.MetadataStoreName))
                parts.Add(helper.MetadataStoreName);
            if (!string.IsNullOrWhiteSpace(helper.MetadataPointOfSale))
                parts.Add(helper.MetadataPointOfSale);

            if (parts.Count > 0)
            {
                var candidate = string.Join("_", parts);
                return SanitizeDatabaseName(candidate);
            }

            return string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Case-insensitive, so any casing of the default name counts; it steers suggestions away from
    /// that name and drives RestoreNameWarning.
    /// </summary>
    private static bool IsDefaultDatabaseName(string name) =>
        string.Equals(name, "AlveTro3", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Reduces a name to letters, digits, underscore and hyphen, between 3 and 100 characters long.
    /// Blank input returns empty rather than a padded name.
    /// </summary>
    private string SanitizeDatabaseName(string input)
    {
        if (string.IsNullOrWhiteSpace(input))
            return string.Empty;

        // "My Store #1!" becomes "My_Store__1_", then "My_Store_1_" once runs of underscores
        // collapse, then "My_Store_1" after trimming.
        var value = Regex.Replace(input, "[^0-9A-Za-z_-]", "_");
        value = Regex.Replace(value, "_+", "_");
        value = value.Trim('_', '-');

        // Short results are padded: "a" becomes "adb", and "-" trims to empty, becomes "db", then
        // pads to "dbx".
        if (value.Length < 3)
            value = (value + "db").PadRight(3, 'x');

        // Names longer than 100 characters keep only their first 100.
        if (value.Length > 100)
            value = value.Substring(0, 100);

        return value;
    }

    /// <summary>
    /// Runs on every change of RestoreName and queries sys.databases on the selected server
    /// synchronously on the calling thread. It looks up RestoreName as typed, whereas RestoreAsync
    /// checks the sanitized form.
    /// </summary>
    protected void OnRestoreNameChanged(string oldValue)
    {
        RaisePropertyChanged(nameof(RestoreNameIsDefault));
        RaisePropertyChanged(nameof(RestoreNameWarning));

        try
        {
            var masterConnectionString = GetMasterConnectionStringForSelectedServer();
            using (var connection = new SqlConnection(masterConnectionString))
            {
                connection.Open();
                using (var cmd = new SqlCommand("SELECT COUNT(1) FROM master.sys.databases WHERE name = @name", connection))
                {
                    cmd.Parameters.AddWithValue("@name", RestoreName);
                    // COUNT(1) returns an int, so the cast holds, and any count above zero means
                    // the name is already taken.
                    var exists = (int)cmd.ExecuteScalar() > 0;
                    DatabaseExists = exists;
                }
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error checking if database exists on selected server: {RestoreName}", RestoreName);
            DatabaseExists = false;
        }
    }

    /// <summary>
    /// Every filter change rescans the folder, because filters are applied while headers are read
    /// rather than to the list already built.
    /// </summary>
    protected void OnShowOnlyWithMetadataChanged(bool oldValue) => LoadFiles();
    protected void OnFilterVendorChanged(string oldValue) => LoadFiles();
    protected void OnFilterStoreNumberChanged(string oldValue) => LoadFiles();
    protected void OnFilterPointOfSaleChanged(string oldValue) => LoadFiles();
    /// <summary>
    /// The flag affects both the local filter in ShouldIncludeFile and which containers
    /// ResolveCloudContainersToScanAsync returns, so the cloud list is rebuilt too once it has been
    /// scanned.
    /// </summary>
    protected void OnShowAllOrgStoresChanged()
    {
        LoadFiles();
        if (_hasScannedCloud)
        {
            _ = ScanCloudBackups();
        }
    }

    /// <summary>
    /// Forwards only while the local tab is visible and never forwards null, so an emptied local
    /// list leaves SelectedBackup as it was.
    /// </summary>
    protected void OnSelectedLocalBackupChanged()
    {
        if (RestoreTabIndex == 0 && SelectedLocalBackup != null)
            SelectedBackup = SelectedLocalBackup;
    }

    protected void OnSelectedCloudBackupChanged()
    {
        if (RestoreTabIndex == 1 && SelectedCloudBackup != null)
            SelectedBackup = SelectedCloudBackup;
    }

    /// <summary>
    /// Switching tabs swaps SelectedBackup to that tab's own selection, which may be null, and the
    /// first visit to the cloud tab starts a background scan.
    /// </summary>
    protected void OnRestoreTabIndexChanged()
    {
        SelectedBackup = RestoreTabIndex == 1 ? SelectedCloudBackup : SelectedLocalBackup;

        if (RestoreTabIndex == 1 && !_hasScannedCloud)
            _ = ScanCloudBackups();
    }

    /// <summary>
    /// Stored in the static session field so the prompt and container naming can use it when
    /// settings have no vendor.
    /// </summary>
    protected void OnInlineCloudVendorChanged()
    {
        _sessionVendorShortName = InlineCloudVendor?.ShortName;
    }

    /// <summary>
    /// Blank input clears the session store number; other input is kept trimmed.
    /// </summary>
    protected void OnInlineCloudStoreNumberChanged()
    {
        _sessionStoreNumber = string.IsNullOrWhiteSpace(InlineCloudStoreNumber) ? null : InlineCloudStoreNumber.Trim();
    }

    /// <summary>
    /// Settings count as cloud credentials when they hold a store number and a positive vendor id;
    /// a lookup that throws counts as none.
    /// </summary>
    private static bool HasAppSettingsCloudCredentials()
    {
        try
        {
            var appSettings = DI.Get<ApplicationSettingsService>();
            return appSettings != null
                && !string.IsNullOrEmpty(appSettings.StoreNumber)
                && appSettings.PrimaryVendorId > 0;
        }
        catch { return false; }
    }

    /// <summary>
    /// Applied to each local header during a scan. The support-machine rule hides only files whose
    /// metadata names a different store; files without metadata or without a store number stay.
    /// </summary>
    private bool ShouldIncludeFile(SQLHeaderHelper sqlHelper)
    {
        // Support filter: show only current store files
        if (IsSupportMachine && !ShowAllOrgStores && !string.IsNullOrEmpty(_currentStoreNumber) &&
            sqlHelper.HasMetadata && !string.IsNullOrEmpty(sqlHelper.MetadataStoreNumber) &&
            !string.Equals(sqlHelper.MetadataStoreNumber, _currentStoreNumber, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (ShowOnlyWithMetadata && !sqlHelper.HasMetadata)
            return false;

        // The text filters are case-insensitive substring matches, so "12" matches store "0123".
        if (!string.IsNullOrWhiteSpace(FilterVendor))
        {
            if (!sqlHelper.MetadataVendor.Contains(FilterVendor, StringComparison.OrdinalIgnoreCase))
                return false;
        }

        if (!string.IsNullOrWhiteSpace(FilterStoreNumber))
        {
            if (!sqlHelper.MetadataStoreNumber.Contains(FilterStoreNumber, StringComparison.OrdinalIgnoreCase))
                return false;
        }

        if (!string.IsNullOrWhiteSpace(FilterPointOfSale))
        {
            if (!sqlHelper.MetadataPointOfSale.Contains(FilterPointOfSale, StringComparison.OrdinalIgnoreCase))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or the unit is TB; 1536 gives "1.5 KB",
    /// 5368709120 gives "5 GB", and larger sizes stay in TB.
    /// </summary>
    private string FormatFileSizeLocal(long bytes)
    {
        string[] sizeSuffixes = { "B", "KB", "MB", "GB", "TB" };
        double len = bytes;
        int order = 0;
        while (len >= 1024 && order < sizeSuffixes.Length - 1)
        {
            order++;
            len /= 1024;
        }
        return $"{len:0.##} {sizeSuffixes[order]}";
    }

    /// <summary>
    /// Resolves which containers to scan, lists each one's backup ZIPs with at most four scans at a
    /// time, and replaces the cloud rows of AllBackups with the new ones on the UI thread.
    /// </summary>
    public async Task ScanCloudBackups()
    {
        try
        {
            IsLoading = true;
            // Set before any work, so even a failed or cancelled scan counts as done for the
            // tab-visit check.
            _hasScannedCloud = true;
            LoadingMessage = "Scanning cloud backups...";
            var azure = DI.Get<AzureBlobService>();
            // The blob service is initialized for the same storage account type at each use in
            // this class before it is called.
            azure.Initialize(AzureStorageAccountType.RDLDATA);

            var containersToScan = await ResolveCloudContainersToScanAsync();
            // The notice appears only on a support machine that asked for all stores and got more
            // than one container.
            ShowSupportMachineNotice = IsSupportMachine && ShowAllOrgStores && containersToScan.Count > 1;

            if (containersToScan.Count == 0)
            {
                // An empty result, such as a cancelled prompt, leaves the existing cloud rows
                // untouched.
                Application.Current.Dispatcher.BeginInvoke(() => LoadingMessage = string.Empty);
                return;
            }

            var allCloudItems = new List<BackupListItem>();
            var scannedCount = 0;
            var totalStores = containersToScan.Count;

            // Caps concurrent container scans at four; each task waits for a slot before posting
            // its progress message.
            var semaphore = new SemaphoreSlim(4);
            try
            {
                var tasks = containersToScan.Select(async info =>
                {
                    await semaphore.WaitAsync();
                    try
                    {
                        // With 9 stores the messages read "(1/9)" through "(9/9)" in the order
                        // tasks get a slot.
                        var current = Interlocked.Increment(ref scannedCount);
                        _ = Application.Current.Dispatcher.BeginInvoke(() =>
                        {
                            LoadingMessage = totalStores > 1
                                ? $"Scanning store {info.VendorShort} {info.StoreNumber} ({current}/{totalStores})..."
                                : "Scanning cloud backups...";
                        });
                        // ScanSingleContainerAsync logs and swallows its own errors, so one
                        // failing container yields an empty list instead of failing Task.WhenAll.
                        return await ScanSingleContainerAsync(azure, info.ContainerName, info.VendorShort, info.StoreNumber, info.StoreName);
                    }
                    finally
                    {
                        semaphore.Release();
                    }
                }).ToList();

                // Results keep the container order, whichever scan finished first.
                var results = await Task.WhenAll(tasks);
                foreach (var items in results)
                    allCloudItems.AddRange(items);

                Application.Current.Dispatcher.Invoke(() =>
                {
                    // AllBackups can still be null here when no local scan has completed.
                    if (AllBackups == null) AllBackups = new ObservableCollection<BackupListItem>();

                    // Old cloud rows are removed before the new ones are added, so a rescan never
                    // duplicates them.
                    foreach (var cloudItem in AllBackups.Where(x => x.Source == BackupSource.CloudZip).ToList())
                        AllBackups.Remove(cloudItem);

                    foreach (var item in allCloudItems)
                        AllBackups.Add(item);

                    // Rebuilt as a new collection so bindings receive a fresh list sorted newest
                    // first.
                    var sorted = AllBackups.OrderByDescending(x => x.BackupDate).ToList();
                    AllBackups = new ObservableCollection<BackupListItem>(sorted);
                    HasMetadataFiles = AllBackups.Any(x => x.HasMetadata);
                    RaisePropertyChanged(nameof(FileCountText));
                    RaisePropertyChanged(nameof(HasMetadataFiles));
                    RaisePropertyChanged(nameof(DisplayBackups));
                    RaisePropertyChanged(nameof(LocalBackups));
                    RaisePropertyChanged(nameof(CloudBackups));
                    // Selects the newest cloud row automatically only while the cloud tab is
                    // showing.
                    if (RestoreTabIndex == 1)
                        SelectedCloudBackup = CloudBackups.FirstOrDefault();
                });

                logger.LogInformation("Cloud scan complete. Found {Count} cloud backups across {Stores} store(s)", allCloudItems.Count, containersToScan.Count);
            }
            finally
            {
                semaphore.Dispose();
            }
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Error scanning cloud backups");
        }
        finally
        {
            IsLoading = false;
            LoadingMessage = string.Empty;
        }
    }

    /// <summary>
    /// Creates a read link valid for seven days for the row's blob and puts it on the clipboard. An
    /// empty link shows a warning, and exceptions are only logged.
    /// </summary>
    public async void CopyCloudLink(BackupListItem item)
    {
        if (item?.CloudBlob == null) return;
        try
        {
            var azure = DI.Get<AzureBlobService>();
            azure.Initialize(AzureStorageAccountType.RDLDATA);
            var sasUri = await azure.GetReadLinkAsync(
                item.CloudBlob.BlobContainerName,
                item.CloudBlob.Name,
                TimeSpan.FromDays(7));
            if (string.IsNullOrEmpty(sasUri))
            {
                MessageBoxService.ShowMessage(
                    "A download link could not be created right now. Check the internet connection and try again.",
                    "Download Link",
                    MessageButton.OK,
                    MessageIcon.Warning);
                return;
            }
            System.Windows.Clipboard.SetText(sasUri);
            logger.LogInformation("Copied SAS download link for cloud backup {Blob}", item.CloudBlob.Name);
            MessageBoxService.ShowMessage(
                "The download link has been copied to your clipboard.\n\nYou can paste it to download this backup again — the link stays valid for 7 days.",
                "Download Link Copied",
                MessageButton.OK,
                MessageIcon.Information);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error copying SAS link for cloud backup");
        }
    }

    /// <summary>
    /// Chooses containers in three stages: organization stores from the API when settings hold a
    /// store and vendor, then a single container from settings or session values, then a prompt for
    /// vendor and store number. An empty list means nothing is scanned.
    /// </summary>
    private async Task<List<CloudContainerInfo>> ResolveCloudContainersToScanAsync()
    {
        var containers = new List<CloudContainerInfo>();
        try
        {
            var appSettings = DI.Get<ApplicationSettingsService>();
            var storeNumber = appSettings?.StoreNumber ?? string.Empty;
            var vendorId = appSettings?.PrimaryVendorId ?? 0;

            if (!string.IsNullOrEmpty(storeNumber) && vendorId > 0)
            {
                var apiClient = DI.Get<IApiClientService>();
                if (apiClient != null)
                {
                    var orgStores = await apiClient.GetOrganizationStoresAsync(storeNumber, vendorId);
                    if (orgStores != null && orgStores.Count > 0)
                    {
                        logger.LogInformation("Found {Count} stores in organization for cloud backup scan", orgStores.Count);
                        foreach (var store in orgStores)
                        {
                            // Stores lacking a vendor short name or store number give an empty
                            // container name and are skipped, as are stores that map to a
                            // container already listed.
                            var storeContainerName = GetCloudContainerNameForStore(store.VendorId, store.StoreNumber);
                            if (!string.IsNullOrEmpty(storeContainerName) && !containers.Any(r => r.ContainerName == storeContainerName))
                            {
                                var vendorShort = new LorraBexVendor(store.VendorId).NameShort;
                                containers.Add(new CloudContainerInfo(storeContainerName, vendorShort, store.StoreNumber, store.Name ?? string.Empty));
                            }
                        }

                        // Non-support machine: restrict to current store only
                        if (!IsSupportMachine || !ShowAllOrgStores)
                        {
                            // Store numbers are compared exactly, so "0042" from settings does not
                            // equal "42" from the API.
                            containers = containers.Where(r => r.StoreNumber == storeNumber).ToList();
                            logger.LogInformation("Restricting cloud backup scan to current store only ({StoreNumber})", storeNumber);
                        }

                        // If the restriction leaves no store, control falls through to the
                        // single-container path below.
                        if (containers.Count > 0)
                            return containers;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Failed to fetch organization stores for cloud backup scan, falling back to single container");
        }

        // Reached when settings lack a store or vendor, the API returns no stores, the call
        // throws, or the restriction left nothing.
        var containerName = GetCloudContainerName();
        if (string.IsNullOrEmpty(containerName))
        {
            logger.LogInformation("No cloud container name available, prompting user for vendor and store number");
            // The prompt builds WPF controls, so it runs on the UI thread through Invoke.
            var shouldProceed = Application.Current.Dispatcher.Invoke(() => PromptForCloudBackupCredentials());
            if (!shouldProceed)
            {
                logger.LogInformation("User cancelled cloud backup credentials prompt");
                return containers;
            }
            containerName = GetCloudContainerName();
            if (string.IsNullOrEmpty(containerName))
            {
                logger.LogWarning("Cannot scan cloud backups - no container name after prompt");
                return containers;
            }
        }

        // These values fill blanks in this container's blob metadata; settings win over session
        // values, and the store name stays empty.
        string vendorShortName;
        string storeNumberVal;
        try
        {
            var appSettings = DI.Get<ApplicationSettingsService>();
            vendorShortName = appSettings?.PrimaryVendorNameShort ?? _sessionVendorShortName ?? string.Empty;
            storeNumberVal = appSettings?.StoreNumber ?? _sessionStoreNumber ?? string.Empty;
        }
        catch
        {
            vendorShortName = _sessionVendorShortName ?? string.Empty;
            storeNumberVal = _sessionStoreNumber ?? string.Empty;
        }

        containers.Add(new CloudContainerInfo(containerName, vendorShortName, storeNumberVal, string.Empty));
        return containers;
    }

    /// <summary>
    /// Lists blobs in one container and turns each .zip blob into a CloudZip row from its
    /// properties and metadata. A blob whose properties cannot be read is skipped; a listing
    /// failure returns the rows gathered before it.
    /// </summary>
    private async Task<List<BackupListItem>> ScanSingleContainerAsync(AzureBlobService azure, string containerName, string fallbackVendor, string fallbackStoreNumber, string fallbackStoreName)
    {
        var items = new List<BackupListItem>();
        try
        {
            // A null response or a null blob list yields no rows.
            var response = await azure.GetContainerBlobsAsync(containerName, "databasebackups", "rdl");
            if (response?.ContainerBlobs == null)
                return items;

            foreach (var blobClient in response.ContainerBlobs)
            {
                try
                {
                    if (!blobClient.Name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                        continue;

                    // One properties request per blob supplies size, last-modified time and
                    // metadata.
                    var properties = (await blobClient.GetPropertiesAsync()).Value;
                    var size = properties.ContentLength;
                    var lastModified = properties.LastModified.LocalDateTime;
                    var metadata = properties.Metadata;

                    var hasMetadata = false;
                    var vendor = string.Empty;
                    var storeNumber = string.Empty;
                    var storeName = string.Empty;
                    var pointOfSale = string.Empty;
                    DateTime? backupDate = null;
                    var appVersion = string.Empty;
                    var databaseName = string.Empty;

                    // Any one recognized key marks the row as having metadata; a blob carrying
                    // only the date key counts, even when its date fails to parse.
                    if (metadata != null && metadata.Count > 0)
                    {
                        if (metadata.TryGetValue("MM_Backup_Vendor", out var vendorValue))
                        {
                            vendor = vendorValue;
                            hasMetadata = true;
                        }
                        if (metadata.TryGetValue("MM_Backup_StoreNumber", out var storeNumberValue))
                        {
                            storeNumber = storeNumberValue;
                            hasMetadata = true;
                        }
                        if (metadata.TryGetValue("MM_Backup_StoreName", out var storeNameValue))
                        {
                            storeName = storeNameValue;
                            hasMetadata = true;
                        }
                        if (metadata.TryGetValue("MM_Backup_PointOfSale", out var pointOfSaleValue))
                        {
                            pointOfSale = pointOfSaleValue;
                            hasMetadata = true;
                        }
                        if (metadata.TryGetValue("MM_Backup_Date", out var dateValue))
                        {
                            if (DateTime.TryParse(dateValue, out var parsedDate))
                                backupDate = parsedDate;
                            hasMetadata = true;
                        }
                        if (metadata.TryGetValue("MM_Backup_AppVersion", out var appVersionValue))
                        {
                            appVersion = appVersionValue;
                            hasMetadata = true;
                        }
                        if (metadata.TryGetValue("MM_Backup_DatabaseName", out var databaseNameValue))
                        {
                            databaseName = databaseNameValue;
                            hasMetadata = true;
                        }
                    }

                    // Container-level values fill blanks without setting HasMetadata, so the row
                    // still shows a vendor and store.
                    if (string.IsNullOrEmpty(vendor))
                        vendor = fallbackVendor;
                    if (string.IsNullOrEmpty(storeNumber))
                        storeNumber = fallbackStoreNumber;
                    if (string.IsNullOrEmpty(storeName))
                        storeName = fallbackStoreName;

                    // BackupDate prefers the parsed metadata date over the last-modified time.
                    // MetadataDisplayText joins four parts with spaces and trims only the ends, so
                    // an empty store name leaves a double space in the middle.
                    items.Add(new BackupListItem
                    {
                        Source = BackupSource.CloudZip,
                        SourceDisplay = "Cloud",
                        DisplayName = Path.GetFileName(blobClient.Name),
                        BackupDate = backupDate ?? lastModified,
                        SizeText = FormatFileSizeLocal(size),
                        CloudBlob = blobClient,
                        FullName = blobClient.Name,
                        HasMetadata = hasMetadata,
                        MetadataDisplayText = $"{vendor} {storeNumber} {storeName} {pointOfSale}".Trim(),
                        MetadataVendor = vendor,
                        MetadataStoreNumber = storeNumber,
                        MetadataStoreName = storeName,
                        MetadataPointOfSale = pointOfSale,
                        MetadataBackupDate = backupDate,
                        MetadataAppVersion = appVersion,
                        OriginalDatabaseName = databaseName,
                    });
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, "Error reading blob properties for {Blob}", blobClient.Name);
                }
            }
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Error scanning container {Container} for cloud backups", containerName);
        }

        return items;
    }

    /// <summary>
    /// Downloads the selected cloud backup into BackupPath, extracts the first .bak from a ZIP,
    /// reads its header and attaches it to the selected row and BackupFileSelected. Each failure
    /// offers a retry of the whole attempt; false means the user declined or no cloud row was
    /// selected.
    /// </summary>
    public async Task<bool> DownloadAndPrepareSelectedCloudBackupAsync(bool callerOwnsLoadingState = false)
    {
        if (SelectedBackup == null || SelectedBackup.CloudBlob == null)
            return false;

        // Each pass is a complete attempt; continue runs the finally block first, which disposes
        // the cancellation source before the next pass creates a new one.
        while (true)
        {
            try
            {
                IsLoading = true;
                LoadingMessage = "Downloading backup from cloud...";
                DownloadProgress = 0;
                ShowDownloadProgress = true;

                // An empty path is reloaded from configuration through the setter, which accepts
                // it only if the directory already exists.
                if (string.IsNullOrWhiteSpace(BackupPath))
                    BackupPath = globalFileConfigService.BackupDirectory;

                Directory.CreateDirectory(BackupPath);
                // The source from a previous attempt, if any, is disposed before a new one
                // replaces it, so CancelDownload always reaches the current attempt.
                downloadCts?.Dispose();
                downloadCts = new CancellationTokenSource();
                var ct = downloadCts.Token;
                var blob = SelectedBackup.CloudBlob;

                var azure = DI.Get<AzureBlobService>();
                azure.Initialize(AzureStorageAccountType.RDLDATA);
                // A 24-hour read link is requested; when one comes back the download uses a client
                // built on that link, otherwise the listed blob client.
                var sasUri = await azure.GetReadLinkAsync(
                    blob.BlobContainerName,
                    blob.Name,
                    TimeSpan.FromHours(24));
                if (!string.IsNullOrEmpty(sasUri))
                    blob = new Azure.Storage.Blobs.BlobClient(new Uri(sasUri), null);

                // The total size drives the percentage; a size of zero keeps the progress at 0.
                var totalBytes = (await blob.GetPropertiesAsync(null, ct)).Value.ContentLength;
                var targetPath = Path.Combine(BackupPath, Path.GetFileName(SelectedBackup.FullName));
                // An existing file of the same name is deleted first, so the download starts on an
                // empty target.
                if (File.Exists(targetPath)) File.Delete(targetPath);

                long bytesDownloaded = 0;
                // Each transfer request carries at most 4 MiB.
                var options = new Azure.Storage.Blobs.Models.BlobDownloadToOptions
                {
                    TransferOptions = new Azure.Storage.StorageTransferOptions { MaximumTransferSize = 4 * 1024 * 1024 },
                    ProgressHandler = new Progress<long>(b =>
                    {
                        // With a 200 MB blob and 50 MB received, percent is 25, so the bar shows
                        // 25 and the milestone below is logged.
                        bytesDownloaded = b;
                        var percent = totalBytes > 0 ? (double)bytesDownloaded / totalBytes * 100.0 : 0;
                        var pct = (int)percent;
                        _ = Application.Current.Dispatcher.BeginInvoke(() =>
                        {
                            DownloadProgress = percent;
                            LoadingMessage = $"Downloading backup... {percent:0}%";
                        });
                        // Only 25, 50, 75 and 100 are logged; Exchange returns the previous
                        // milestone, so a repeated report of the same milestone is not logged
                        // twice.
                        switch (pct)
                        {
                            case 25:
                            case 50:
                            case 75:
                            case 100:
                                if (Interlocked.Exchange(ref _lastLoggedDownloadPercent, pct) != pct)
                                    logger.LogInformation("Cloud download progress: {Percent}%", pct);
                                break;
                        }
                    })
                };

                await blob.DownloadToAsync(targetPath, options, ct);

                var downloadedFile = targetPath;

                // Checked after the download returns; a missing file offers a retry of the whole
                // download.
                if (string.IsNullOrEmpty(downloadedFile) || !File.Exists(downloadedFile))
                {
                    logger.LogWarning("Downloaded file not found after cloud download: {File}", downloadedFile);
                    var resultDownload = MessageBoxService.ShowMessage(
                        "Downloaded file not found. Retry?",
                        "Download Failed",
                        MessageButton.YesNo,
                        MessageIcon.Warning);
                    if (resultDownload == MessageResult.Yes) continue;
                    return false;
                }

                var extracted = downloadedFile;
                // The first .bak entry goes into BackupPath; a ZIP without one offers a fresh
                // download.
                if (Path.GetExtension(downloadedFile).Equals(".zip", StringComparison.OrdinalIgnoreCase))
                {
                    _ = Application.Current.Dispatcher.BeginInvoke(() => LoadingMessage = "Extracting backup from ZIP...");
                    try
                    {
                        var ef = await AlveTro.Common.Helper.ZipFileHelper.ExtractFirstEntryByExtensionAsync(downloadedFile, ".bak", BackupPath, null, ct);

                        if (ef == null)
                        {
                            logger.LogWarning("No .bak entry found in ZIP: {Zip}", downloadedFile);
                            var r2 = MessageBoxService.ShowMessage(
                                "No .bak entry found in ZIP. Retry download?",
                                "Extraction Error",
                                MessageButton.YesNo,
                                MessageIcon.Warning);
                            if (r2 == MessageResult.Yes) continue;
                            return false;
                        }
                        extracted = ef;
                    }
                    catch (OperationCanceledException)
                    {
                        var r4 = MessageBoxService.ShowMessage(
                            "Download was canceled. Retry?",
                            "Download Canceled",
                            MessageButton.YesNo,
                            MessageIcon.Warning);
                        if (r4 == MessageResult.Yes) continue;
                        return false;
                    }
                    catch (Exception ex)
                    {
                        logger.LogError(ex, "Error extracting ZIP: {Zip}", downloadedFile);
                        var r3 = MessageBoxService.ShowMessage(
                            $"Error extracting ZIP: {ex.Message}\nRetry?",
                            "Extraction Error",
                            MessageButton.YesNo,
                            MessageIcon.Warning);
                        if (r3 == MessageResult.Yes) continue;
                        return false;
                    }
                }

                // Errors reading the header also offer a retry, which downloads the file again.
                SQLHeaderHelper? helper = null;
                try
                {
                    helper = new SQLHeaderHelper(extracted, databaseService, logger);
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Error creating SQLHeaderHelper for {File}", extracted);
                    var r = MessageBoxService.ShowMessage(
                        $"Error reading backup header: {ex.Message}\nRetry?",
                        "Read Error",
                        MessageButton.YesNo,
                        MessageIcon.Warning);
                    if (r == MessageResult.Yes) continue;
                    return false;
                }

                // Header values replace the blob-derived ones on the row, and the row now has a
                // LocalHeader for later selection changes.
                SelectedBackup.LocalHeader = helper;
                SelectedBackup.HasMetadata = helper.HasMetadata;
                SelectedBackup.MetadataDisplayText = helper.MetadataDisplayText;
                SelectedBackup.MetadataVendor = helper.MetadataVendor;
                SelectedBackup.MetadataStoreNumber = helper.MetadataStoreNumber;
                SelectedBackup.MetadataStoreName = helper.MetadataStoreName;
                SelectedBackup.MetadataPointOfSale = helper.MetadataPointOfSale;
                SelectedBackup.MetadataBackupDate = helper.MetadataBackupDate;
                SelectedBackup.MetadataAppVersion = helper.MetadataAppVersion;
                SelectedBackup.OriginalDatabaseName = helper.DatabaseName;

                // Setting this runs OnBackupFileSelectedChanged, which can rewrite RestoreName
                // from the header.
                BackupFileSelected = helper;

                // Raised explicitly because these getters are computed from the header and row.
                RaisePropertyChanged(nameof(SelectedFileMetadataDisplay));
                RaisePropertyChanged(nameof(SelectedFileHasMetadata));
                RaisePropertyChanged(nameof(SelectedFileVendor));
                RaisePropertyChanged(nameof(SelectedFileStoreNumber));
                RaisePropertyChanged(nameof(SelectedFileStoreName));
                RaisePropertyChanged(nameof(SelectedFilePointOfSale));
                RaisePropertyChanged(nameof(SelectedFileBackupDate));
                RaisePropertyChanged(nameof(SelectedFileAppVersion));
                RaisePropertyChanged(nameof(SelectedFileDatabaseName));
                RaisePropertyChanged(nameof(SelectedFileSize));

                return true;
            }
            catch (OperationCanceledException)
            {
                // Cancellation during the download itself lands here and gets the same retry
                // choice as cancellation during extraction.
                logger.LogInformation("Cloud download canceled by user for {Blob}", SelectedBackup?.FullName);
                var r = MessageBoxService.ShowMessage(
                    "Download was canceled. Retry?",
                    "Download Canceled",
                    MessageButton.YesNo,
                    MessageIcon.Warning);
                if (r == MessageResult.Yes) continue;
                return false;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error downloading/preparing cloud backup: {Blob}", SelectedBackup?.FullName);
                var r = MessageBoxService.ShowMessage(
                    $"Download failed: {ex.Message}\nRetry?",
                    "Download Failed",
                    MessageButton.YesNo,
                    MessageIcon.Warning);
                if (r == MessageResult.Yes) continue;
                return false;
            }
            finally
            {
                // When the caller owns the loading state, IsLoading, the message and the progress
                // value are left for the caller to clear.
                if (!callerOwnsLoadingState)
                {
                    IsLoading = false;
                    LoadingMessage = string.Empty;
                    DownloadProgress = 0;
                }
                // The progress bar and the cancellation source are cleared after every attempt.
                ShowDownloadProgress = false;
                downloadCts?.Dispose();
                downloadCts = null;
            }
        }
    }

    /// <summary>
    /// Cancels the current download attempt; any error from the cancellation call is ignored.
    /// </summary>
    public void CancelDownload()
    {
        try { downloadCts?.Cancel(); } catch { }
    }

    /// <summary>
    /// Maps the row chosen in either tab onto BackupFileSelected and RestoreName. Rows with a
    /// header go through OnBackupFileSelectedChanged; cloud rows without one get a name from blob
    /// metadata or the file name, but only when RestoreName is empty or "Unknown".
    /// </summary>
    public void OnSelectedBackupChanged(BackupListItem? oldValue)
    {
        try
        {
            if (SelectedBackup == null)
            {
                BackupFileSelected = null;
                RestoreName = "Unknown";
            }
            else
            {
                // When this changes BackupFileSelected, the generated setter already runs
                // OnBackupFileSelectedChanged.
                if (SelectedBackup.LocalHeader != null)
                {
                    BackupFileSelected = SelectedBackup.LocalHeader;
                }
                else
                {
                    BackupFileSelected = null;
                }
            }

            // Every computed binding is refreshed, including IsBackupSelected and CanDeleteBackup,
            // since none of them has a setter.
            RaisePropertyChanged(nameof(SelectedFileMetadataDisplay));
            RaisePropertyChanged(nameof(SelectedFileHasMetadata));
            RaisePropertyChanged(nameof(SelectedFileVendor));
            RaisePropertyChanged(nameof(SelectedFileStoreNumber));
            RaisePropertyChanged(nameof(SelectedFileStoreName));
            RaisePropertyChanged(nameof(SelectedFilePointOfSale));
            RaisePropertyChanged(nameof(SelectedFileBackupDate));
            RaisePropertyChanged(nameof(SelectedFileAppVersion));
            RaisePropertyChanged(nameof(SelectedFileDatabaseName));
            RaisePropertyChanged(nameof(SelectedFileServerName));
            RaisePropertyChanged(nameof(SelectedFileSize));
            RaisePropertyChanged(nameof(IsBackupSelected));
            RaisePropertyChanged(nameof(CanDeleteBackup));

            // Called with null as the old value, so any non-empty RestoreName counts as edited;
            // the suggestion still replaces it unless the suggestion is empty.
            if (BackupFileSelected != null)
            {
                OnBackupFileSelectedChanged(null);
            }
            else if (SelectedBackup != null)
            {
                // Mirrors GenerateRestoreNameFromMetadata using the row's fields: a non-default
                // original database name first, then the metadata parts joined with underscores.
                if (SelectedBackup.HasMetadata)
                {
                    var candidate = string.Empty;
                    if (!string.IsNullOrWhiteSpace(SelectedBackup.OriginalDatabaseName) &&
                        !IsDefaultDatabaseName(SelectedBackup.OriginalDatabaseName))
                    {
                        candidate = SelectedBackup.OriginalDatabaseName;
                    }
                    else
                    {
                        var parts = new List<string>();
                        if (!string.IsNullOrWhiteSpace(SelectedBackup.MetadataVendor)) parts.Add(SelectedBackup.MetadataVendor);
                        if (!string.IsNullOrWhiteSpace(SelectedBackup.MetadataStoreNumber)) parts.Add(SelectedBackup.MetadataStoreNumber);
                        if (!string.IsNullOrWhiteSpace(SelectedBackup.MetadataStoreName)) parts.Add(SelectedBackup.MetadataStoreName);
                        if (!string.IsNullOrWhiteSpace(SelectedBackup.MetadataPointOfSale)) parts.Add(SelectedBackup.MetadataPointOfSale);
                        if (parts.Count > 0) candidate = string.Join("_", parts);
                    }

                    candidate = SanitizeDatabaseName(candidate);

                    // Any other name is kept, whether typed by the user or set from an earlier
                    // row.
                    if (string.IsNullOrEmpty(RestoreName) || RestoreName == "Unknown")
                    {
                        RestoreName = candidate;
                    }
                }
                else
                {
                    // Uses the same file-name rules as local files: extension and trailing date
                    // are stripped before sanitizing.
                    var raw = SelectedBackup?.DisplayName ?? SelectedBackup?.FullName ?? string.Empty;
                    var candidate = ExtractNameFromFileName(raw);
                    candidate = SanitizeDatabaseName(candidate);

                    if (string.IsNullOrEmpty(RestoreName) || RestoreName == "Unknown")
                    {
                        RestoreName = candidate;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Error handling SelectedBackup change");
        }
    }

    /// <summary>
    /// Container name is the vendor short name plus the store number with leading zeros removed, in
    /// lower case. For example "Sybefen" and "00123" give "sybefen123", and "000" becomes "0". Settings are
    /// tried first, then session values, and an empty string is returned if neither yields a name.
    /// </summary>
    private string GetCloudContainerName()
    {
        // Settings are read inside the try, so a failing lookup falls through to the session
        // values below.
        try
        {
            var appSettings = DI.Get<ApplicationSettingsService>();
            var vendorShortName = appSettings?.PrimaryVendorNameShort ?? string.Empty;
            var storeNumber = appSettings?.StoreNumber ?? string.Empty;

            if (!string.IsNullOrEmpty(storeNumber))
            {
                storeNumber = storeNumber.TrimStart('0');
                if (string.IsNullOrEmpty(storeNumber)) storeNumber = "0";
            }

            // Only an entirely empty result falls through; a store number without a vendor still
            // yields a name, such as "12".
            var container = (vendorShortName + storeNumber).ToLower(CultureInfo.InvariantCulture);
            if (!string.IsNullOrEmpty(container)) return container;
        }
        catch { }

        // Session values need both a vendor and a store number before a name is formed.
        if (!string.IsNullOrEmpty(_sessionVendorShortName) && !string.IsNullOrEmpty(_sessionStoreNumber))
        {
            var store = _sessionStoreNumber.TrimStart('0');
            if (string.IsNullOrEmpty(store)) store = "0";
            return (_sessionVendorShortName + store).ToLower(CultureInfo.InvariantCulture);
        }

        return string.Empty;
    }

    /// <summary>
    /// Same naming rule for an organization store, with the vendor short name looked up from the
    /// vendor id; a missing short name or store number gives an empty string.
    /// </summary>
    private static string GetCloudContainerNameForStore(int vendorId, string storeNumber)
    {
        var vendorShort = new LorraBexVendor(vendorId).NameShort;
        if (string.IsNullOrEmpty(vendorShort) || string.IsNullOrEmpty(storeNumber)) return string.Empty;
        var store = storeNumber.TrimStart('0');
        if (string.IsNullOrEmpty(store)) store = "0";
        return (vendorShort + store).ToLower(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Shows a modal dialog asking for vendor and store number and saves them in the session
    /// fields. Returns true at once when both session values exist, and false on cancel, without a
    /// vendor, or with a blank store number. It builds WPF controls, so it must run on the UI
    /// thread.
    /// </summary>
    private bool PromptForCloudBackupCredentials()
    {
        if (!string.IsNullOrEmpty(_sessionVendorShortName) && !string.IsNullOrEmpty(_sessionStoreNumber))
            return true;

        // Vendor items are loaded by blocking on the async loader, since this method is
        // synchronous.
        var vendorItems = LoadVendorDisplayItems();

        var cb = new System.Windows.Controls.ComboBox
        {
            ItemsSource = vendorItems,
            DisplayMemberPath = "Display",
            Height = 30,
            FontSize = 13,
            Margin = new System.Windows.Thickness(0, 5, 0, 15)
        };

        // Store numbers longer than six characters cannot be typed.
        var tb = new System.Windows.Controls.TextBox
        {
            Height = 28,
            FontSize = 13,
            MaxLength = 6,
            Margin = new System.Windows.Thickness(0, 5, 0, 0)
        };

        var panel = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(20) };
        panel.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "To access cloud backups, please provide your store information.\nThis will be remembered for this session only.",
            FontSize = 12,
            Foreground = System.Windows.Media.Brushes.Gray,
            TextWrapping = System.Windows.TextWrapping.Wrap,
            Margin = new System.Windows.Thickness(0, 0, 0, 15)
        });
        panel.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "Primary Vendor:",
            FontWeight = System.Windows.FontWeights.SemiBold,
            FontSize = 13
        });
        panel.Children.Add(cb);
        panel.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "Store Number:",
            FontWeight = System.Windows.FontWeights.SemiBold,
            FontSize = 13
        });
        panel.Children.Add(tb);

        bool confirmed = false;
        DevExpress.Xpf.Core.ThemedWindow? dlg = null;

        var okBtn = new System.Windows.Controls.Button
        {
            Content = "OK",
            Width = 80,
            Margin = new System.Windows.Thickness(0, 0, 8, 0),
            IsDefault = true
        };
        var cancelBtn = new System.Windows.Controls.Button
        {
            Content = "Cancel",
            Width = 80,
            IsCancel = true
        };
        // The handlers reach dlg through the closure; it is assigned below before the dialog can
        // be shown.
        okBtn.Click += (_, _) =>
        {
            confirmed = true;
            dlg?.Close();
        };
        cancelBtn.Click += (_, _) => dlg?.Close();

        var btnPanel = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new System.Windows.Thickness(20, 15, 20, 16)
        };
        btnPanel.Children.Add(okBtn);
        btnPanel.Children.Add(cancelBtn);

        var content = new System.Windows.Controls.StackPanel();
        content.Children.Add(panel);
        content.Children.Add(btnPanel);

        // Owned by the active window, or by the main window when none is active, and centered on
        // its owner.
        dlg = new DevExpress.Xpf.Core.ThemedWindow
        {
            Title = "Cloud Backup - Store Information",
            Content = content,
            Width = 400,
            SizeToContent = System.Windows.SizeToContent.Height,
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
            ResizeMode = System.Windows.ResizeMode.NoResize,
            ShowInTaskbar = false,
            Owner = System.Windows.Application.Current.Windows.OfType<System.Windows.Window>()
                .FirstOrDefault(w => w.IsActive)
                ?? System.Windows.Application.Current.MainWindow
        };

        dlg.ShowDialog();

        // Only a confirmed dialog with a vendor and a non-blank store number updates the session;
        // the store number is trimmed.
        if (confirmed && cb.SelectedItem is VendorDisplayItem shortItem && !string.IsNullOrWhiteSpace(tb.Text))
        {
            _sessionVendorShortName = shortItem.ShortName;
            _sessionStoreNumber = tb.Text.Trim();
            logger.LogInformation("User provided cloud backup credentials — Vendor: {Vendor}, Store: {Store}",
                _sessionVendorShortName, _sessionStoreNumber);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Runs the async loader on the thread pool and blocks for its result, so the UI thread waiting
    /// here is not needed to finish the awaits inside.
    /// </summary>
    private List<VendorDisplayItem> LoadVendorDisplayItems()
    {
        return Task.Run(() => LoadVendorDisplayItemsAsync()).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Builds vendor choices from the reference data cache, dropping deleted vendors and those
    /// without a short name, ordered by long name or name. An empty or failed load returns a fixed
    /// list of five vendors.
    /// </summary>
    private async Task<List<VendorDisplayItem>> LoadVendorDisplayItemsAsync()
    {
        try
        {
            var vendors = await _referenceDataCache.GetCachedVendorsAsync().ConfigureAwait(false);
            if (vendors != null && vendors.Count > 0)
            {
                // Display uses the long name when present and the plain name otherwise.
                var items = vendors
                    .Where(v => !v.DeleteDate.HasValue && !string.IsNullOrEmpty(v.NameShort))
                    .OrderBy(v => v.NameLong ?? v.Name)
                    .Select(v => new VendorDisplayItem(v.NameLong ?? v.Name, v.NameShort))
                    .ToList();

                if (items.Count > 0)
                {
                    logger.LogInformation("Loaded {Count} vendors from reference data cache for cloud backup prompt", items.Count);
                    return items;
                }
            }
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Failed to load vendors from reference data cache, using hardcoded fallback");
        }

        return new List<VendorDisplayItem>
        {
            new("VelleRex", "Sybefen"),
            new("Do it Best", "DRAVEZA"),
            new("Emery Jensen", "EJ"),
            new("Orgill", "Orgill"),
            new("United Hardware", "United")
        };
    }

    /// <summary>
    /// Turns a backup path into a name stem: drops directory and extension, removes one trailing
    /// yyyy-MM-dd date with an optional separator before it, collapses underscores, and trims
    /// underscores, hyphens and spaces at the ends.
    /// </summary>
    private string ExtractNameFromFileName(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
            return string.Empty;

        var fileNameOnly = Path.GetFileNameWithoutExtension(fileName);
        if (string.IsNullOrWhiteSpace(fileNameOnly))
            return string.Empty;

        fileNameOnly = fileNameOnly.Trim();
        // A file named "Shop_12_" plus a date in yyyy-MM-dd form plus ".bak" gives "Shop_12"; a
        // date anywhere else in the name is kept.
        fileNameOnly = Regex.Replace(fileNameOnly, @"[_\-\s]?\d{4}-\d{2}-\d{2}$", "", RegexOptions.Compiled);
        fileNameOnly = Regex.Replace(fileNameOnly, "_+", "_");
        fileNameOnly = fileNameOnly.Trim('_', '-', ' ');

        return fileNameOnly;
    }

    /// <summary>
    /// Restores the selected backup into the sanitized RestoreName on the selected server:
    /// existence check and overwrite or rename prompt, cloud download if needed, ZIP extraction,
    /// version check, move clause, single-user mode for an existing database, RESTORE, multi-user,
    /// pool clearing, readiness wait, then an optional switch of the active connection and closing
    /// the dialog.
    /// </summary>
    public async Task RestoreAsync()
    {
        if (BackupFileSelected == null && SelectedBackup == null) return;

        // The sanitized form is what gets created, so a typed "My Store" restores as "My_Store".
        var restoreDbName = SanitizeDatabaseName(RestoreName);
        bool dbExists = false;

        // Step 1: Check if database already exists — prompt overwrite or rename
        try
        {
            using (var checkConn = new SqlConnection(GetMasterConnectionStringForSelectedServer()))
            {
                await checkConn.OpenAsync();
                // A failed check is only logged and treated as not existing, so no overwrite
                // prompt appears.
                using (var checkCmd = new SqlCommand("SELECT name FROM master.dbo.sysdatabases WHERE name = @name", checkConn))
                {
                    checkCmd.Parameters.AddWithValue("@name", restoreDbName);
                    dbExists = await checkCmd.ExecuteScalarAsync() is string;
                }
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error checking if database exists: {DbName}", restoreDbName);
        }

        // Yes overwrites, No asks for another name, and Cancel stops before any loading state is
        // set.
        if (dbExists)
        {
            var result = MessageBoxService.ShowMessage(
                $"Database '{restoreDbName}' already exists. Do you want to overwrite it with the backup data?\n\nThis will permanently replace all data in the existing database.",
                "Overwrite Existing Database?",
                MessageButton.YesNoCancel,
                MessageIcon.Warning);

            if (result == MessageResult.Cancel)
                return;

            // A name from the prompt is checked against the server where possible, so the restore
            // then runs without single-user mode; null from the prompt stops here.
            if (result == MessageResult.No)
            {
                var newName = await PromptForNewDatabaseNameAsync(restoreDbName);
                if (newName == null)
                    return;
                restoreDbName = newName;
                RestoreName = newName;
                dbExists = false;
            }
        }

        // From here on, every exit clears the loading state in the finally block.
        LoadingMessage = "Starting restore process...";
        IsLoading = true;
        DownloadProgress = 0;

        try
        {
            // If restoring from cloud, download & prepare first
            if (SelectedBackup?.Source == BackupSource.CloudZip)
            {
                LoadingMessage = "Downloading backup from cloud...";
                logger.LogInformation("Starting cloud backup download for {BlobName}", SelectedBackup.FullName);
                ShowDownloadProgress = true;
                _lastLoggedDownloadPercent = -1;

                // The download keeps IsLoading set and, on success, attaches a header to the row
                // and sets BackupFileSelected from it.
                var ok = await DownloadAndPrepareSelectedCloudBackupAsync(callerOwnsLoadingState: true);
                ShowDownloadProgress = false;
                if (!ok)
                {
                    IsLoading = false;
                    LoadingMessage = string.Empty;
                    MessageBoxService.ShowMessage(
                        "Failed to download and prepare the cloud backup.",
                        "Restore Error",
                        MessageButton.OK,
                        MessageIcon.Error);
                    return;
                }

                logger.LogInformation("Cloud backup downloaded and prepared successfully");
            }

            // Reached when neither a local header nor a completed download supplied a header.
            if (BackupFileSelected == null)
            {
                IsLoading = false;
                LoadingMessage = string.Empty;
                MessageBoxService.ShowMessage(
                    "No backup file available for restore.",
                    "Restore Error",
                    MessageButton.OK,
                    MessageIcon.Error);
                return;
            }

            // Step 2: Extract ZIP if needed
            var backupFilePath = BackupFileSelected.BackupFileName;

            // A local .zip is extracted next to the ZIP, and the header is re-read from the
            // extracted .bak.
            if (backupFilePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                LoadingMessage = "Extracting backup from ZIP file...";
                var extractedPath = await UnzipSingleBackupFileAsync(backupFilePath);
                BackupFileSelected = new SQLHeaderHelper(extractedPath, databaseService, logger);
                backupFilePath = extractedPath;
            }

            LoadingMessage = $"Restoring database '{restoreDbName}'...";

            // Step 3: Connect and restore
            logger.LogInformation("Restoring database '{DbName}' from backup file: {BackupFile}", restoreDbName, backupFilePath);

            // Data and log files both go to the server's default data path.
            var dataPath = await GetSQLDataPathForSelectedServerAsync();
            var logPath = dataPath;
            var masterConnectionString = GetMasterConnectionStringForSelectedServer();

            using var conn = new SqlConnection(masterConnectionString);
            var sqlErrors = new List<string>();
            // With this set, SQL errors of severity 16 or lower arrive through InfoMessage instead
            // of throwing, so they are collected and turned into exceptions by ThrowIfSqlErrors
            // after each step.
            conn.FireInfoMessageEventOnUserErrors = true;
            conn.InfoMessage += (sender, e) =>
            {
                foreach (SqlError error in e.Errors)
                {
                    // Severity above 10 marks an error; lower classes are informational, such as
                    // the progress messages.
                    if (error.Class > 10)
                        sqlErrors.Add($"SQL Error {error.Number}: {error.Message}");
                }
                logger.LogInformation("SQL Restore: {Message}", e.Message);

                // STATS = 1 makes the server send a message at each percent, which is shown in
                // LoadingMessage.
                if (e.Message.Contains("percent"))
                {
                    _ = Application.Current.Dispatcher.BeginInvoke(() =>
                        LoadingMessage = $"Restoring database '{restoreDbName}'... {e.Message}");
                }
            };

            if (conn.State != ConnectionState.Open)
                await conn.OpenAsync();

            // Compares major versions: a backup version starting with 16 on a server reporting 15
            // stops the restore. A backup version whose first part does not parse skips the check.
            const string version = "SELECT CONVERT(int, SERVERPROPERTY('ProductMajorVersion'))";
            using (var cmd = new SqlCommand(version, conn))
            {
                if (int.TryParse(BackupFileSelected.SQLVersion.Split('.')[0], out var serverVersion))
                    if (await cmd.ExecuteScalarAsync() is int restoreVersion
                        && serverVersion > restoreVersion)
                        throw new InvalidOperationException(
                            $"This backup was made on a newer SQL Server (version {serverVersion}) than the selected server (version {restoreVersion}), so it cannot be restored there.");
            }

            // Built from the backup's file list, read on this same connection, with the target
            // name and paths passed in; its errors arrive through InfoMessage and are checked
            // next.
            var moveClause = await AlveTro.Database.Services.SqlRestoreService.BuildMoveClauseAsync(
                conn, backupFilePath, restoreDbName, dataPath, logPath, CancellationToken.None);
            // sqlErrors is never cleared, so once an error is collected every later check throws
            // with all errors gathered so far.
            void ThrowIfSqlErrors(string step)
            {
                if (sqlErrors.Count > 0)
                    throw new InvalidOperationException($"SQL Server could not {step}:{Environment.NewLine}{string.Join(Environment.NewLine, sqlErrors)}");
            }

            ThrowIfSqlErrors("read the backup's file list");
            // An empty clause stops the restore before anything on the server changes.
            if (moveClause.Length == 0)
                throw new InvalidOperationException("The backup file lists no database files to restore.");

            if (dbExists)
            {
                // Sessions holding a single-user database are ended before the switch; the
                // returned text names them and is appended to the error message if the switch
                // fails.
                var holdersOut = await EndOtherSessionsIfSingleUserAsync(conn, restoreDbName, logger);
                logger.LogInformation("Setting database '{DbName}' to single-user mode", restoreDbName);
                // ROLLBACK IMMEDIATE rolls back other sessions' open transactions and disconnects
                // them, and a zero timeout lets the command wait as long as it needs.
                using (var single = new SqlCommand($"ALTER DATABASE [{restoreDbName}] SET SINGLE_USER WITH ROLLBACK IMMEDIATE", conn))
                {
                    single.CommandTimeout = 0;
                    await single.ExecuteNonQueryAsync();
                    ThrowIfSqlErrors("take the database for the restore" + holdersOut);
                }
            }

            var sb = new StringBuilder();
            sb.AppendLine("USE [master]");
            // The path is embedded as a literal with single quotes doubled; FILE = 1 takes the
            // first backup set, REPLACE allows overwriting, and STATS = 1 reports every percent.
            sb.Append($"RESTORE DATABASE [{restoreDbName}] FROM DISK = N'{backupFilePath.Replace("'", "''")}' WITH FILE = 1, NOUNLOAD, REPLACE, STATS = 1");
            sb.Append(moveClause);
            sb.AppendLine();

            using (var command = new SqlCommand(sb.ToString(), conn))
            {
                command.CommandTimeout = 0;
                await command.ExecuteNonQueryAsync();
                ThrowIfSqlErrors("restore the database");
            }

            // Returns the database to normal access; it runs for new databases as well.
            using (var multi = new SqlCommand($"ALTER DATABASE [{restoreDbName}] SET MULTI_USER", conn))
            {
                multi.CommandTimeout = 0;
                await multi.ExecuteNonQueryAsync();
                logger.LogInformation("Database '{DbName}' set to multi-user mode", restoreDbName);
            }

            // Clear pooled connections created before the restore so subsequent logins
            // do not reuse a connection tied to the pre-restore database state.
            SqlConnection.ClearAllPools();
            logger.LogInformation("Connection pool cleared after restore of '{DbName}'", restoreDbName);

            LoadingMessage = "Waiting for database to be ready...";
            // Throws after 30 seconds without a successful login, which leads to the catch below.
            if (!await WaitForDatabaseReadyAsync(restoreDbName, TimeSpan.FromSeconds(30)))
            {
                throw new Exception("Database did not become ready within timeout");
            }

            conn.Close();

            // Marked successful before the connection switch, so a failed switch is only logged
            // and the restore still counts.
            RestoreSuccessful = true;
            RestoredDatabaseName = restoreDbName;

            // A failed connection change is only logged; the restore is not undone.
            if (SetAsActiveDatabase)
            {
                LoadingMessage = "Updating database connections...";
                logger.LogInformation(
                    "Adding restored database to connections: {Server}.{Database}",
                    SelectedSQLServer?.ServerName ?? ".", restoreDbName);

                // The target server falls back to "." when none is selected.
                var changeResult = await ConnectionChangeHelper.ChangeDatabaseConnectionAsync(
                    SelectedSQLServer?.ServerName ?? ".", restoreDbName);
                if (changeResult.IsSuccess)
                {
                    logger.LogInformation("Set {Database} as active database and re-initialized", restoreDbName);
                }
                else
                {
                    logger.LogWarning("Connection change to {Database} reported failure after restore", restoreDbName);
                }
            }

            logger.LogInformation("Database restore completed successfully: '{DbName}' from {BackupFile}", restoreDbName, backupFilePath);

            // Closing through the owner passes false here, unlike Cancel.
            if (DocumentOwner != null)
                DocumentOwner.Close(this, false);
            else
                HostWindow?.Close();
        }
        catch (Exception ex)
        {
            IsLoading = false;
            LoadingMessage = string.Empty;

            logger.LogError(ex, "Error during database restore operation");

            // If we changed the database to single-user but get an error (e.g., WITH REPLACE failures),
            // we should attempt to set it back to multi-user to recover the server.
            if (dbExists)
            {
                // Only when an existing database was overwritten: a separate connection ends
                // single-user holders and sets multi-user within 30 seconds. If this fails it is
                // logged, and the original error is still shown.
                try
                {
                    logger.LogInformation("Attempting to recover database '{DbName}' to multi-user mode after restore failure", restoreDbName);
                    using (var recoveryConn = new SqlConnection(GetMasterConnectionStringForSelectedServer()))
                    {
                        await recoveryConn.OpenAsync();
                        await EndOtherSessionsIfSingleUserAsync(recoveryConn, restoreDbName, logger);
                        using (var multiCmd = new SqlCommand($"ALTER DATABASE [{restoreDbName}] SET MULTI_USER", recoveryConn))
                        {
                            multiCmd.CommandTimeout = 30;
                            await multiCmd.ExecuteNonQueryAsync();
                            logger.LogInformation("Recovered database '{DbName}' to multi-user mode after restore failure", restoreDbName);
                        }
                    }
                }
                catch (Exception recoveryEx)
                {
                    logger.LogError(recoveryEx, "CRITICAL: Failed to restore '{DbName}' to multi-user mode — database may be stuck in single-user", restoreDbName);
                }
            }

            MessageBoxService.ShowMessage(
                $"Error during restore: {ex.Message}",
                "Restore Error",
                MessageButton.OK,
                MessageIcon.Error);
        }
        finally
        {
            IsLoading = false;
            LoadingMessage = string.Empty;
            DownloadProgress = 0;
            ShowDownloadProgress = false;
        }
    }

    /// <summary>
    /// Extracts the first .bak entry of a ZIP into the ZIP's folder, or the temp folder when the
    /// path has none, and returns its path. A ZIP without a .bak throws InvalidOperationException,
    /// which passes through; other errors are wrapped in one with the original as inner exception.
    /// </summary>
    private async Task<string?> UnzipSingleBackupFileAsync(string zipFilePath)
    {
        try
        {
            var extractDir = Path.GetDirectoryName(zipFilePath) ?? Path.GetTempPath();

            var progress = new Progress<double>(percent =>
            {
                _ = Application.Current.Dispatcher.BeginInvoke(() => DownloadProgress = percent);
            });

            // Extraction progress moves the same DownloadProgress bar; the default token means
            // extraction cannot be cancelled.
            var extractedFile = await AlveTro.Common.Helper.ZipFileHelper.ExtractFirstEntryByExtensionAsync(zipFilePath, ".bak", extractDir, progress, default);

            if (extractedFile != null)
            {
                logger.LogInformation("Extracted backup file: {ExtractedPath}", extractedFile);
                return extractedFile;
            }

            logger.LogWarning("No .bak file found in ZIP: {ZipFile}", zipFilePath);
            throw new InvalidOperationException($"No .bak file found inside the ZIP archive: {Path.GetFileName(zipFilePath)}");
        }
        catch (InvalidOperationException)
        {
            throw;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error extracting ZIP file: {ZipFile}", zipFilePath);
            throw new InvalidOperationException($"The backup ZIP file could not be extracted: {ex.Message}", ex);
        }
    }

    internal const string EndSingleUserHoldersSql = @"SET NOCOUNT ON;
DECLARE @holders TABLE (session_id int, host_name nvarchar(128), program_name nvarchar(128), login_name nvarchar(128));
IF EXISTS (SELECT 1 FROM sys.databases WHERE name = @db AND user_access = 1)
    INSERT @holders
    SELECT session_id, host_name, program_name, login_name
    FROM sys.dm_exec_sessions
    WHERE database_id = DB_ID(@db) AND session_id <> @@SPID;
DECLARE @kill nvarchar(max) = N'';
SELECT @kill += N'KILL ' + CAST(session_id AS nvarchar(10)) + N';' FROM @holders;
IF @kill <> N'' EXEC (@kill);
SELECT session_id, host_name, program_name, login_name FROM @holders;";

    /// <summary>
    /// Executes the batch and returns an empty string when no session was ended, or a suffix such
    /// as " (held by HOST / app / login)" naming each ended session, for appending to an error step
    /// text.
    /// </summary>
    internal static async Task<string> EndOtherSessionsIfSingleUserAsync(SqlConnection conn, string databaseName, Microsoft.Extensions.Logging.ILogger logger)
    {
        using var cmd = new SqlCommand(EndSingleUserHoldersSql, conn) { CommandTimeout = 30 };
        // Typed as nvarchar(128) to match the width of database names in sys.databases.
        cmd.Parameters.Add("@db", SqlDbType.NVarChar, 128).Value = databaseName;
        var holders = new List<string>();
        using (var reader = await cmd.ExecuteReaderAsync())
            while (await reader.ReadAsync())
            {
                var ident = $"{reader["host_name"]} / {reader["program_name"]} / {reader["login_name"]}";
                logger.LogWarning("Database '{DbName}' was single-user and held by session {SessionId} ({Holder}); ending it",
                    databaseName, reader["session_id"], ident);
                holders.Add(ident);
            }
        return holders.Count == 0 ? "" : " (held by " + string.Join(", ", holders) + ")";
    }

    /// <summary>
    /// Opens a fresh, unpooled connection with the database as initial catalog and runs SELECT 1,
    /// retrying once a second until it succeeds or the timeout passes; an attempt begun just before
    /// the deadline still runs to completion.
    /// </summary>
    private async Task<bool> WaitForDatabaseReadyAsync(string databaseName, TimeSpan timeout)
    {
        var startTime = DateTime.UtcNow;
        // Pooling is off so every attempt opens a new login instead of reusing an older
        // connection, and the 5-second connect timeout keeps one attempt from using up the whole
        // wait.
        var testConnectionString = new SqlConnectionStringBuilder(GetMasterConnectionStringForSelectedServer())
        {
            InitialCatalog = databaseName,
            Pooling = false,
            ConnectTimeout = 5
        }.ConnectionString;

        while (DateTime.UtcNow - startTime < timeout)
        {
            try
            {
                using (var testConn = new SqlConnection(testConnectionString))
                {
                    await testConn.OpenAsync();
                    using (var cmd = new SqlCommand("SELECT 1", testConn))
                    {
                        await cmd.ExecuteScalarAsync();
                        logger.LogInformation("Database {DatabaseName} is ready for connections", databaseName);
                        return true;
                    }
                }
            }
            catch (SqlException ex)
            {
                // SQL errors while the database comes online are logged at debug level; other
                // errors log a warning. Both wait one second before the next try.
                logger.LogDebug("Database {DatabaseName} not ready yet ({Number}), retrying in 1 second", databaseName, ex.Number);
                await Task.Delay(1000);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Error checking database readiness for {DatabaseName}", databaseName);
                await Task.Delay(1000);
            }
        }

        logger.LogError("Database {DatabaseName} did not become ready within {Timeout} seconds", databaseName, timeout.TotalSeconds);
        return false;
    }

    /// <summary>
    /// Repeats a modal prompt, prefilled with the current name plus "_Restored", until the user
    /// gives a sanitized name not found on the server. Returns null on cancel or blank input.
    /// </summary>
    private async Task<string?> PromptForNewDatabaseNameAsync(string currentName)
    {
        var suggestion = currentName + "_Restored";
        string sanitized;

        while (true)
        {
            // The dialog is built and shown on the UI thread; InvokeAsync lets this method await
            // the result.
            var input = await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                var inputWindow = new Window
                {
                    Title = "Enter New Database Name",
                    Width = 460,
                    Height = 200,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Owner = Application.Current.Windows.OfType<Window>()
                        .FirstOrDefault(w => w.IsActive)
                        ?? Application.Current.MainWindow,
                    ResizeMode = ResizeMode.NoResize,
                    ShowInTaskbar = false
                };

                var panel = new StackPanel();
                panel.Children.Add(new TextBlock
                {
                    Text = $"'{currentName}' already exists. Enter a different database name:",
                    Margin = new Thickness(20, 15, 20, 0),
                    TextWrapping = TextWrapping.Wrap
                });

                var textBox = new TextBox
                {
                    Text = suggestion,
                    Margin = new Thickness(20, 10, 20, 10),
                    FontSize = 14,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Height = 30
                };
                // Selecting all the text lets typing replace the suggestion at once.
                textBox.SelectAll();
                panel.Children.Add(textBox);

                var btnPanel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(20, 0, 20, 10)
                };

                var okBtn = new Button { Content = "OK", Width = 80, Height = 30, Margin = new Thickness(5), IsDefault = true };
                var cancelBtn = new Button { Content = "Cancel", Width = 80, Height = 30, Margin = new Thickness(5), IsCancel = true };

                var accepted = false;
                okBtn.Click += (s, e) => { accepted = true; inputWindow.Close(); };
                cancelBtn.Click += (s, e) => { inputWindow.Close(); };

                btnPanel.Children.Add(okBtn);
                btnPanel.Children.Add(cancelBtn);
                panel.Children.Add(btnPanel);

                inputWindow.Content = panel;
                inputWindow.ShowDialog();

                // Closing the window any way other than OK counts as cancel.
                if (!accepted) return null;
                return textBox.Text?.Trim();
            });

            if (string.IsNullOrWhiteSpace(input))
                return null;

            sanitized = SanitizeDatabaseName(input);
            if (string.IsNullOrEmpty(sanitized) || sanitized.Length < 3)
            {
                MessageBoxService.ShowMessage(
                    "Database name must be at least 3 characters and contain only letters, numbers, and underscores.",
                    "Invalid Name",
                    MessageButton.OK,
                    MessageIcon.Warning);
                // The raw input becomes the prefill for the next prompt.
                suggestion = input;
                continue;
            }

            try
            {
                using (var checkConn = new SqlConnection(GetMasterConnectionStringForSelectedServer()))
                {
                    await checkConn.OpenAsync();
                    using (var checkCmd = new SqlCommand("SELECT name FROM master.dbo.sysdatabases WHERE name = @name", checkConn))
                    {
                        checkCmd.Parameters.AddWithValue("@name", sanitized);
                        var exists = await checkCmd.ExecuteScalarAsync() is string;
                        if (exists)
                        {
                            MessageBoxService.ShowMessage(
                                $"Database '{sanitized}' also already exists. Please choose a different name.",
                                "Database Exists",
                                MessageButton.OK,
                                MessageIcon.Warning);
                            // The next prompt starts from the name that clashed.
                            suggestion = sanitized;
                            continue;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error checking if database exists: {DbName}", sanitized);
                // If the check itself fails, the sanitized name is accepted without it.
                break;
            }

            break;
        }

        logger.LogInformation("User chose new database name '{NewName}' instead of overwriting '{OldName}'", sanitized, currentName);
        return sanitized;
    }

    /// <summary>
    /// Builds a connection string to master on the selected server. Without a selection it reuses
    /// the database service's connection string with master as catalog. With one, manual
    /// credentials win when enabled and a username is given; otherwise the first known database's
    /// mode picks SQL login or Windows authentication, and Windows authentication applies when
    /// there is no database entry.
    /// </summary>
    private string GetMasterConnectionStringForSelectedServer()
    {
        if (SelectedSQLServer == null)
        {
            var builder = new SqlConnectionStringBuilder(databaseService.ConnectionString)
            {
                InitialCatalog = "master",
                MultipleActiveResultSets = true
            };
            return builder.ConnectionString;
        }

        // TrustServerCertificate skips certificate validation, and a connect may wait up to 30
        // seconds.
        var b = new SqlConnectionStringBuilder
        {
            DataSource = SelectedSQLServer.ServerName,
            InitialCatalog = "master",
            TrustServerCertificate = true,
            ConnectTimeout = 30,
            MultipleActiveResultSets = true
        };

        if (UseManualCredentials && !string.IsNullOrEmpty(ManualUsername))
        {
            b.IntegratedSecurity = false;
            b.UserID = ManualUsername;
            b.Password = ManualPassword;
        }
        else
        {
            var db = SelectedSQLServer.SqlServerDatabases?.FirstOrDefault();
            if (db != null)
            {
                if (db.AuthenticationMode == SqlAuthenticationMode.SQLServerAuthentication)
                {
                    b.IntegratedSecurity = false;
                    b.UserID = db.UserName;
                    b.Password = db.Password;
                }
                else
                {
                    b.IntegratedSecurity = true;
                }
            }
            else
            {
                b.IntegratedSecurity = true;
            }
        }

        return b.ConnectionString;
    }

    /// <summary>
    /// Asks the server for its default data path; a blank answer or an error falls back to the
    /// database service's data path, then to an empty string.
    /// </summary>
    private async Task<string> GetSQLDataPathForSelectedServerAsync()
    {
        try
        {
            var connStr = GetMasterConnectionStringForSelectedServer();
            using var conn = new SqlConnection(connStr);
            await conn.OpenAsync();
            using var cmd = new SqlCommand("SELECT SERVERPROPERTY('InstanceDefaultDataPath') AS DataPath", conn);
            var result = await cmd.ExecuteScalarAsync();
            var path = result?.ToString()?.Trim();
            if (!string.IsNullOrEmpty(path))
                return path;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Error getting SQL data path for selected server, falling back to current");
        }

        return databaseService.SQLDataPath ?? string.Empty;
    }
    #endregion

    #region Delete Backup Command

    /// <summary>
    /// Same test as CanDeleteBackup but without the IsLoading condition.
    /// </summary>
    public bool CanDeleteBackupAsync() => SelectedBackup != null;

    /// <summary>
    /// Confirms, then deletes the blob or local file, removes the row and its header from both
    /// lists, and resets the selection and RestoreName. A local file that is already gone is not an
    /// error; its row is still removed.
    /// </summary>
    public async Task DeleteBackupAsync()
    {
        if (SelectedBackup == null) return;

        var backupToDelete = SelectedBackup;
        var message = backupToDelete.Source == BackupSource.CloudZip
            ? $"Are you sure you want to delete the cloud backup '{backupToDelete.DisplayName}'? This action cannot be undone."
            : $"Are you sure you want to delete the local backup file '{backupToDelete.DisplayName}'? This action cannot be undone.";

        var result = MessageBoxService.ShowMessage(
            message,
            "Confirm Delete",
            MessageButton.YesNo,
            MessageIcon.Warning);

        if (result != MessageResult.Yes)
            return;

        try
        {
            // Cloud rows always carry CloudBlob, set when the row is built in
            // ScanSingleContainerAsync.
            if (backupToDelete.Source == BackupSource.CloudZip)
            {
                await backupToDelete.CloudBlob!.DeleteAsync();
                logger.LogInformation("Deleted cloud backup: {BlobName}", backupToDelete.FullName);
            }
            else
            {
                if (File.Exists(backupToDelete.FullName))
                {
                    File.Delete(backupToDelete.FullName);
                    logger.LogInformation("Deleted local backup file: {FilePath}", backupToDelete.FullName);
                }
            }

            if (AllBackups != null)
            {
                AllBackups.Remove(backupToDelete);
                RaisePropertyChanged(nameof(DisplayBackups));
                RaisePropertyChanged(nameof(LocalBackups));
                RaisePropertyChanged(nameof(CloudBackups));
                RaisePropertyChanged(nameof(FileCountText));
            }

            // The header list is separate from AllBackups, so it is trimmed too to keep the two in
            // step.
            if (BackupFiles != null && backupToDelete.LocalHeader != null)
            {
                BackupFiles.Remove(backupToDelete.LocalHeader);
            }

            // Clearing the selection runs OnSelectedBackupChanged, which already sets RestoreName
            // to "Unknown"; the following assignments repeat that result.
            SelectedBackup = null;
            BackupFileSelected = null;
            RestoreName = "Unknown";

            MessageBoxService.ShowMessage(
                "Backup deleted successfully.",
                "Delete Complete",
                MessageButton.OK,
                MessageIcon.Information);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error deleting backup: {BackupName}", backupToDelete?.DisplayName ?? "Unknown");
            MessageBoxService.ShowMessage(
                $"Error deleting backup: {ex.Message}",
                "Delete Error",
                MessageButton.OK,
                MessageIcon.Error);
        }
    }

    #endregion
}
