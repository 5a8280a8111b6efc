/*
 * Lists support issues from the API, filters them by status and search text, and for the selected
 * issue loads its attachment list and its description and comments side by side. Processing
 * downloads each attachment into a dated per-issue folder and extracts any zip there. It then
 * moves the .bak files found in that folder to a backups folder, restores each one through the SQL
 * restore service and makes a restored database the active connection. _allIssues keeps the
 * unfiltered list that Issues is rebuilt from. The two loading-id fields let a request that
 * finishes after the selection changed drop its result. _processingCts ties ProcessIssueAsync to
 * CancelProcessing and OnClose, and InitializeAsync must run before anything can be selected.
 */
using AlveTro.Common.Helper;
using AlveTro.Common.Models;
using AlveTro.Common.Models.Support;
using AlveTro.Common.Services;
using AlveTro.Database.Services;
using AlveTro.Helper;
using AlveTro.Services;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Threading;

namespace AlveTro.ViewModels;

[POCOViewModel]
public class ReplicateIssueFilesViewModel : ViewModelBase, IDocumentContent
{
    protected virtual IMessageBoxService MessageBoxService => GetService<IMessageBoxService>();
    /// <summary>
    /// Looked up from the services registered on the view each time it is read; ProcessIssueAsync
    /// closes the window through it after a restore that set the active database.
    /// </summary>
    protected virtual ICurrentWindowService CurrentWindowService => GetService<ICurrentWindowService>();
    public IDocumentOwner? DocumentOwner { get; set; }
    object? IDocumentContent.Title => "Become Support Issue User";
    private readonly ILogger<ReplicateIssueFilesViewModel> _logger;
    private readonly IApiClientService _apiClientService;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IConnectionStringProvider _connectionStringProvider;
    private readonly ISqlRestoreService _sqlRestoreService;
    /// <summary>
    /// A new one is made at the start of each ProcessIssueAsync run, then disposed and set to null
    /// in its finally block, so it is null whenever no run is active.
    /// </summary>
    private CancellationTokenSource? _processingCts;
    /// <summary>
    /// Holds the issue id of the newest attachment lookup; an older lookup compares its own id with
    /// this after each await and drops its results if they differ.
    /// </summary>
    private int _loadingAttachmentsForIssueId;
    /// <summary>
    /// Serves the same purpose for the detail request, kept separate so the two loaders do not
    /// cancel each other's results.
    /// </summary>
    private int _loadingDetailForIssueId;
    /// <summary>
    /// Replaced only by a non-empty result from InitializeAsync; ApplyFilter always starts from
    /// this list, so filters never stack on an earlier filtered result.
    /// </summary>
    private List<ReplicableIssueListItem> _allIssues = [];
    /// <summary>
    /// Becomes true only when a restore succeeded and its database was then set as active; nothing
    /// in this class resets it.
    /// </summary>
    public bool DatabaseWasRestored { get; private set; }
    /// <summary>
    /// Issue id returned by the attachment lookup; it is 0 while a new lookup is pending or when
    /// none succeeded.
    /// </summary>
    public int IssueDbId { get; private set; }

    /// <summary>
    /// These header fields are filled from the lookup response, and BuildIssueFolderPath reads the
    /// public id, store number and vendor name, so the lookup must finish before processing.
    /// </summary>
    public virtual string IssueTitle { get; set; } = "";
    public virtual string IssuePublicId { get; set; } = "";
    public virtual string IssueStoreNumber { get; set; } = "";
    public virtual string IssueVendorName { get; set; } = "";
    public virtual string IssueFolderPath { get; set; } = "";
    /// <summary>
    /// Grows one line per AppendLog call and is cleared at the start of each processing run.
    /// </summary>
    public virtual string ProcessingLog { get; set; } = "";

    /// <summary>
    /// LoadIssueDetailAsync assigns a new collection instead of clearing this one, so bindings see
    /// a property change; HasComments is not virtual and is raised by hand.
    /// </summary>
    public virtual ObservableCollection<IssueCommentForDev> DetailComments { get; set; } = new();

    public ReplicateIssueFilesViewModel(
        ILogger<ReplicateIssueFilesViewModel> logger,
        IApiClientService apiClientService,
        IHttpClientFactory httpClientFactory,
        IConnectionStringProvider connectionStringProvider,
        ISqlRestoreService sqlRestoreService)
    {
        _logger = logger;
        _apiClientService = apiClientService;
        _httpClientFactory = httpClientFactory;
        _connectionStringProvider = connectionStringProvider;
        _sqlRestoreService = sqlRestoreService;

        // Creating the collections here keeps HasAttachments, CanProcess and FilteredCount from
        // ever reading null.
        Issues = new ObservableCollection<ReplicableIssueListItem>();
        Attachments = new ObservableCollection<SupportIssueAttachmentDownload>();
        StatusFilter = "Open";
        SearchText = "";
        StatusMessage = "Loading issues...";
    }

    #region Issue list properties

    public virtual ObservableCollection<ReplicableIssueListItem> Issues { get; set; }
    public virtual ReplicableIssueListItem? SelectedIssue { get; set; }
    public virtual bool IsLoadingIssues { get; set; }
    public virtual string StatusFilter { get; set; }
    public virtual string SearchText { get; set; }
    public virtual string? ErrorMessage { get; set; }
    public virtual ObservableCollection<SupportIssueAttachmentDownload> Attachments { get; set; }
    public virtual bool IsLoadingAttachments { get; set; }
    #endregion

    #region Processing properties

    public virtual bool IsProcessing { get; set; }
    public virtual double ProcessingProgress { get; set; }
    public virtual string StatusMessage { get; set; }

    #endregion

    #region Detail panel properties

    public virtual bool IsLoadingDetail { get; set; }
    public virtual string? DetailDescription { get; set; }
    public virtual string? DetailError { get; set; }
    /// <summary>
    /// Not virtual, so no change is raised automatically; LoadIssueDetailAsync raises it after each
    /// load.
    /// </summary>
    public bool HasDescription => !string.IsNullOrWhiteSpace(DetailDescription);
    public bool HasComments => DetailComments.Count > 0;

    #endregion

    #region Computed properties

    /// <summary>
    /// None of these computed properties raise changes on their own; the On…Changed handlers and
    /// the attachment loader raise them whenever an input changes.
    /// </summary>
    public bool HasSelectedIssue => SelectedIssue is not null;
    public bool HasAttachments => Attachments.Count > 0;
    /// <summary>
    /// Becomes true only after the lookup finishes, so a missing-database hint does not flash while
    /// attachments are still loading.
    /// </summary>
    public bool SelectedIssueHasNoDatabase => SelectedIssue is not null && !IsLoadingAttachments && !SelectedIssue.HasDatabase;
    /// <summary>
    /// It depends on selection, attachment count, IsProcessing and IsLoadingAttachments, so the
    /// handler for each of these raises it again along with the command's CanExecute.
    /// </summary>
    public virtual bool CanProcess => HasSelectedIssue && Attachments.Count > 0 && !IsProcessing && !IsLoadingAttachments;
    public int FilteredCount => Issues.Count;
    public int TotalCount => _allIssues.Count;

    #endregion

    #region Constants

    /// <summary>
    /// These strings must match the literals tested in ApplyFilter; any other value, All included,
    /// applies no status filter.
    /// </summary>
    public static string[] StatusFilterOptions => ["All", "Open", "Closed"];

    #endregion

    #region Commands

    /// <summary>
    /// Loads the full list once. An empty result only sets an error message and leaves _allIssues
    /// and Issues as they were. Exceptions are caught and shown, so the command does not fault.
    /// </summary>
    [Command]
    public async Task InitializeAsync()
    {
        IsLoadingIssues = true;
        ErrorMessage = null;

        try
        {
            List<ReplicableIssueListItem> items = await _apiClientService.GetAllIssuesForReplicationAsync();

            // An empty list may mean no issues or a failed connection, so both cases share one
            // message.
            if (items.Count == 0)
            {
                ErrorMessage = "No issues found, or unable to connect to server.";
                StatusMessage = "No issues found.";
                return;
            }

            _allIssues = items;
            ApplyFilter();
            StatusMessage = $"{_allIssues.Count} issues loaded. Select an issue to view attachments.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load issues for replication");
            ErrorMessage = "Failed to load issues: " + ex.Message;
            StatusMessage = "Failed to load issues.";
        }
        finally
        {
            IsLoadingIssues = false;
        }
    }

    /// <summary>
    /// The POCO proxy calls this on every SelectedIssue change. Both loaders are started without
    /// awaiting, so they run side by side and this handler returns at once.
    /// </summary>
    protected void OnSelectedIssueChanged()
    {
        RaisePropertyChanged(nameof(HasSelectedIssue));
        RaisePropertyChanged(nameof(SelectedIssueHasNoDatabase));
        RaisePropertyChanged(nameof(CanProcess));
        this.RaiseCanExecuteChanged(x => x.ProcessIssueAsync());
        LoadAttachmentsForSelectedIssueAsync();
        LoadIssueDetailAsync();
    }

    /// <summary>
    /// Each change of the filter or of the search text rebuilds Issues from _allIssues straight
    /// away.
    /// </summary>
    protected void OnStatusFilterChanged() => ApplyFilter();

    protected void OnSearchTextChanged() => ApplyFilter();

    /// <summary>
    /// DevExpress matches this to ProcessIssueAsync by name and uses it as the generated command's
    /// CanExecute.
    /// </summary>
    public bool CanExecuteProcessIssueAsync() => CanProcess;

    /// <summary>
    /// Runs in two phases. First each attachment is downloaded and zips are extracted as they come
    /// in. Then all top-level .bak files are moved and restored. Progress goes from 0 to 100 in
    /// each phase.
    /// </summary>
    [Command]
    public async Task ProcessIssueAsync()
    {
        // The check is repeated because the method can be called directly, without the command's
        // CanExecute.
        if (!CanProcess)
            return;

        IsProcessing = true;
        _processingCts = new CancellationTokenSource();
        CancellationToken ct = _processingCts.Token;
        ProcessingLog = "";
        ProcessingProgress = 0;

        try
        {
            // Build issue folder path
            string issueDir = BuildIssueFolderPath();
            Directory.CreateDirectory(issueDir);
            IssueFolderPath = issueDir;
            AppendLog($"Issue folder: {issueDir}");

            // Each attachment counts as one item, skipped ones included. Example: with 4
            // attachments, 2 done and half of the third read, progress is (2 + 0.5) / 4 * 100 =
            // 62.5.
            int totalItems = Attachments.Count;
            int processed = 0;

            // Step 1: Download attachments only (skip existing)
            foreach (SupportIssueAttachmentDownload att in Attachments)
            {
                if (ct.IsCancellationRequested)
                    break;

                string fileName = att.FileName;
                // GetFullPath resolves any relative segments in the file name sent by the server,
                // so the containment check below tests the real target.
                string downloadPath = Path.GetFullPath(Path.Combine(issueDir, fileName));

                // A name that resolves outside issueDir is not written, but it still counts toward
                // progress so the bar can reach 100.
                if (!IsInsideFolder(downloadPath, issueDir))
                {
                    AppendLog($"Skipped {fileName} (file name points outside the issue folder)");
                    processed++;
                    ProcessingProgress = (double)processed / totalItems * 100;
                    continue;
                }

                // Skip if already downloaded with same size
                if (File.Exists(downloadPath) && new FileInfo(downloadPath).Length == att.FileSizeBytes)
                {
                    AppendLog($"Skipped download for {fileName} (already exists, {FormatBytes(att.FileSizeBytes)})");
                }
                else
                {
                    StatusMessage = $"Downloading {fileName}...";
                    AppendLog($"Downloading: {fileName}");
                    // When the server sends no Content-Length, only the byte count is shown and
                    // the bar stays at the last finished item.
                    await DownloadFileAsync(att.DownloadUrl, downloadPath, ct, (bytesRead, totalBytes) =>
                    {
                        if (totalBytes.HasValue && totalBytes.Value > 0)
                        {
                            double fileProgress = (double)bytesRead / totalBytes.Value;
                            ProcessingProgress = (double)(processed + fileProgress) / totalItems * 100;
                            StatusMessage = $"Downloading {fileName}... {FormatBytes(bytesRead)} / {FormatBytes(totalBytes.Value)}";
                        }
                        else
                        {
                            StatusMessage = $"Downloading {fileName}... {FormatBytes(bytesRead)}";
                        }
                    });
                    // The token is passed to every read, so a cancel usually arrives as
                    // OperationCanceledException below; this check catches a cancel that comes
                    // after the last read.
                    if (ct.IsCancellationRequested)
                        break;
                }

                // Extract zip files in background thread
                if (downloadPath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) && File.Exists(downloadPath))
                {
                    StatusMessage = $"Extracting {fileName}...";
                    Dispatcher dispatcher = Application.Current.Dispatcher;
                    await Task.Run(() => UnzipToIssueFolder(downloadPath, issueDir, dispatcher));
                }

                processed++;
                ProcessingProgress = (double)processed / totalItems * 100;
            }

            // Step 2: Restore all .bak files found in the folder (after all downloads complete)
            ProcessingProgress = 100;
            if (ct.IsCancellationRequested)
            {
                StatusMessage = "Download cancelled.";
                return;
            }

            string backupsDir = @"C:\AlveTro\Backups";
            // Only the top level of the issue folder is searched, so backups extracted into
            // subfolders of an archive are not found.
            string[] bakFiles = Directory.GetFiles(issueDir, "*.bak");

            if (bakFiles.Length > 0)
            {
                // Move the .bak files to the backups folder so SQL Server can access them.
                Directory.CreateDirectory(backupsDir);

                List<string> bakFilesToRestore = [];
                foreach (string bakFile in bakFiles)
                {
                    string destPath = Path.Combine(backupsDir, Path.GetFileName(bakFile));
                    _logger.LogInformation("Moving {BakFile} to {BackupsDir} for SQL Server access", Path.GetFileName(bakFile), backupsDir);
                    AppendLog("  Moving " + Path.GetFileName(bakFile) + " to " + backupsDir);
                    // overwrite: true replaces an older backup with the same file name. The move
                    // runs on a worker thread because moving across volumes copies the whole file.
                    await Task.Run(() => File.Move(bakFile, destPath, overwrite: true));
                    bakFilesToRestore.Add(destPath);
                }

                string bakNames = string.Join(", ", bakFilesToRestore.Select(Path.GetFileName));
                AppendLog($"Database backup(s) ready: {bakNames}");
                // Progress starts again for the restore phase: with 2 backups it shows 50 after
                // the first and 100 after the second.
                ProcessingProgress = 0;

                for (int b = 0; b < bakFilesToRestore.Count; b++)
                {
                    StatusMessage = $"Restoring database {b + 1} of {bakFilesToRestore.Count}...";
                    // Backups are restored one at a time. A failure reported by
                    // RestoreBakFileAsync is only logged, so the remaining backups still run.
                    await RestoreBakFileAsync(bakFilesToRestore[b]);
                    ProcessingProgress = (double)(b + 1) / bakFilesToRestore.Count * 100;
                }

                // With several backups, the active connection ends up on the last one whose
                // restore and switch both succeeded.
                if (DatabaseWasRestored)
                {
                    StatusMessage = "Restore complete. Reinitializing application...";
                    CurrentWindowService.Close();
                }
                else
                {
                    StatusMessage = "Restore finished but database could not be set as active. Check the log.";
                }
            }
            else
            {
                StatusMessage = $"All files downloaded to {issueDir}. No database backups found.";
            }
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "Download cancelled.";
            AppendLog("Download cancelled by user.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to download or restore issue files");
            StatusMessage = "Error: " + ex.Message;
            AppendLog("Error: " + ex.Message);
        }
        finally
        {
            // This runs on every path, including the early return after a cancel, so the commands
            // re-enable and the token source is released.
            IsProcessing = false;
            _processingCts?.Dispose();
            _processingCts = null;
        }
    }

    /// <summary>
    /// IsProcessing feeds both commands, so each CanExecute is refreshed together with CanProcess.
    /// </summary>
    protected void OnIsProcessingChanged()
    {
        this.RaiseCanExecuteChanged(x => x.CancelProcessing());
        RaisePropertyChanged(nameof(CanProcess));
        this.RaiseCanExecuteChanged(x => x.ProcessIssueAsync());
    }

    protected void OnIsLoadingAttachmentsChanged()
    {
        RaisePropertyChanged(nameof(CanProcess));
        RaisePropertyChanged(nameof(SelectedIssueHasNoDatabase));
        this.RaiseCanExecuteChanged(x => x.ProcessIssueAsync());
    }

    public bool CanExecuteCancelProcessing() => IsProcessing;

    [Command]
    public void CancelProcessing()
    {
        // This only asks for cancellation; ProcessIssueAsync sees it at its next token check and
        // reports the end itself.
        _processingCts?.Cancel();
        StatusMessage = "Cancelling...";
    }

    #endregion

    #region Data loading

    /// <summary>
    /// Clears the previous issue's header and attachments first, so old data never shows during a
    /// new lookup. The public id is encrypted and escaped into the query, the client is set up by
    /// SupportMachineAuth.AddTo, and each attachment is classified by file name before it is added.
    /// </summary>
    private async Task LoadAttachmentsForSelectedIssueAsync()
    {
        Attachments.Clear();
        IssueTitle = "";
        IssuePublicId = "";
        IssueStoreNumber = "";
        IssueVendorName = "";
        IssueDbId = 0;

        RaisePropertyChanged(nameof(HasAttachments));
        RaisePropertyChanged(nameof(SelectedIssueHasNoDatabase));

        if (SelectedIssue is null)
        {
            StatusMessage = $"{FilteredCount} issues shown. Select an issue to view attachments.";
            return;
        }

        int issueId = SelectedIssue.IssueId;
        // From here on, every await is followed by a check of this field against issueId.
        _loadingAttachmentsForIssueId = issueId;
        IsLoadingAttachments = true;
        StatusMessage = $"Loading attachments for {SelectedIssue.PublicId}...";

        try
        {
            string normalized = SelectedIssue.PublicId;
            Result<string> encryptResult = EncryptionHelper.Encrypt(normalized);
            // An encryption failure or an empty value stops the lookup; the finally block still
            // clears the loading flag.
            if (!encryptResult.IsSuccess || string.IsNullOrEmpty(encryptResult.Value))
            {
                StatusMessage = "Failed to encrypt issue number.";
                return;
            }

            // Escaping keeps reserved characters in the encrypted value from being read as query
            // syntax.
            string encodedId = Uri.EscapeDataString(encryptResult.Value);
            string route = $"/api/support/issues/lookup?encryptedPublicId={encodedId}";
            string uri = await _apiClientService.GetServerUrlAsync(route);

            using HttpClient client = _httpClientFactory.CreateClient();
            // The lookup has a short timeout, unlike the 30-minute limit on downloads.
            client.Timeout = TimeSpan.FromSeconds(30);
            SupportMachineAuth.AddTo(client);

            using HttpResponseMessage response = await client.GetAsync(uri);

            // If another issue was selected meanwhile, this call stops and leaves the UI to the
            // newer call, whose finally block ends the loading state.
            if (_loadingAttachmentsForIssueId != issueId)
                return;

            if (response.IsSuccessStatusCode)
            {
                string responseContent = await response.Content.ReadAsStringAsync();
                SupportIssueReplicateResponse? lookupResult = JsonConvert.DeserializeObject<SupportIssueReplicateResponse>(responseContent);

                if (_loadingAttachmentsForIssueId != issueId)
                    return;

                if (lookupResult is not null)
                {
                    IssueDbId = lookupResult.IssueId;
                    IssuePublicId = lookupResult.PublicId;
                    IssueTitle = lookupResult.Title;
                    IssueStoreNumber = lookupResult.StoreNumber;
                    IssueVendorName = lookupResult.VendorName;

                    foreach (SupportIssueAttachmentDownload att in lookupResult.Attachments)
                    {
                        // The class is set from the file name and overwrites any value in the
                        // response; it drives the counts in the status line.
                        att.Classification = SupportIssueAttachmentDownload.ClassifyByFileName(att.FileName);
                        Attachments.Add(att);
                    }

                    int dbCount = Attachments.Count(a => a.Classification == IssueAttachmentClassification.Database);
                    int logCount = Attachments.Count(a => a.Classification == IssueAttachmentClassification.Log);
                    int otherCount = Attachments.Count(a => a.Classification == IssueAttachmentClassification.Other);

                    if (Attachments.Count == 0)
                    {
                        StatusMessage = $"{lookupResult.PublicId}: No attachments.";
                    }
                    else
                    {
                        StatusMessage = $"{lookupResult.PublicId}: {Attachments.Count} attachment(s) — {dbCount} database, {logCount} log, {otherCount} other.";
                    }
                }
                else
                {
                    StatusMessage = "Failed to parse server response.";
                }
            }
            else
            {
                StatusMessage = response.StatusCode == System.Net.HttpStatusCode.NotFound
                    ? $"Issue {normalized} not found."
                    : $"Server returned {response.StatusCode}.";
            }
        }
        catch (Exception ex)
        {
            // A call that is no longer current drops its error without logging it.
            if (_loadingAttachmentsForIssueId != issueId)
                return;
            _logger.LogError(ex, "Failed to load attachments for issue {IssueId}", issueId);
            StatusMessage = "Error loading attachments: " + ex.Message;
        }
        finally
        {
            // Only the call for the current selection may end the loading state; a stale call must
            // not clear the flag while the newer lookup still runs.
            if (_loadingAttachmentsForIssueId == issueId)
            {
                IsLoadingAttachments = false;
                RaisePropertyChanged(nameof(HasAttachments));
                RaisePropertyChanged(nameof(SelectedIssueHasNoDatabase));
                RaisePropertyChanged(nameof(CanProcess));
                this.RaiseCanExecuteChanged(x => x.ProcessIssueAsync());
            }
        }
    }

    /// <summary>
    /// Works like the attachment loader but uses its own guard field. A null detail is shown as an
    /// error, and the comments replace the old list as a whole.
    /// </summary>
    private async Task LoadIssueDetailAsync()
    {
        DetailDescription = null;
        DetailComments = new ObservableCollection<IssueCommentForDev>();
        DetailError = null;
        RaisePropertyChanged(nameof(HasDescription));
        RaisePropertyChanged(nameof(HasComments));

        if (SelectedIssue is null)
            return;

        int issueId = SelectedIssue.IssueId;
        _loadingDetailForIssueId = issueId;
        IsLoadingDetail = true;

        try
        {
            IssueDetailForDevResponse? detail = await _apiClientService.GetIssueDetailForDevAsync(issueId);

            if (_loadingDetailForIssueId != issueId)
                return;

            if (detail is null)
            {
                DetailError = "Unable to load issue details.";
                return;
            }

            DetailDescription = detail.Description;
            DetailComments = new ObservableCollection<IssueCommentForDev>(detail.Comments);
        }
        catch (Exception ex)
        {
            if (_loadingDetailForIssueId != issueId)
                return;
            _logger.LogError(ex, "Failed to load detail for issue {IssueId}", issueId);
            DetailError = "Failed to load details: " + ex.Message;
        }
        finally
        {
            if (_loadingDetailForIssueId == issueId)
            {
                IsLoadingDetail = false;
                RaisePropertyChanged(nameof(HasDescription));
                RaisePropertyChanged(nameof(HasComments));
            }
        }
    }

    #endregion

    /// <summary>
    /// Status matching ignores case against fixed sets, so a status in neither set appears only
    /// under All. Search text is trimmed and matched, ignoring case, as a substring of public id,
    /// title, store number or vendor name; a null store number or vendor name is skipped. Example:
    /// " 12 " becomes "12" and matches store number "S120".
    /// </summary>
    private void ApplyFilter()
    {
        IEnumerable<ReplicableIssueListItem> filtered = _allIssues;

        if (StatusFilter == "Open")
        {
            HashSet<string> openStatuses = new(StringComparer.OrdinalIgnoreCase) { "New", "InProgress", "ReadyForTesting" };
            filtered = filtered.Where(i => openStatuses.Contains(i.Status));
        }
        else if (StatusFilter == "Closed")
        {
            HashSet<string> closedStatuses = new(StringComparer.OrdinalIgnoreCase) { "Resolved", "Closed" };
            filtered = filtered.Where(i => closedStatuses.Contains(i.Status));
        }

        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            string search = SearchText.Trim();
            filtered = filtered.Where(i =>
                i.PublicId.Contains(search, StringComparison.OrdinalIgnoreCase)
                || i.Title.Contains(search, StringComparison.OrdinalIgnoreCase)
                || (i.StoreNumber != null && i.StoreNumber.Contains(search, StringComparison.OrdinalIgnoreCase))
                || (i.VendorName != null && i.VendorName.Contains(search, StringComparison.OrdinalIgnoreCase)));
        }

        // A new collection is assigned rather than refilled, so the bound list is replaced;
        // SelectedIssue is not changed here.
        Issues = new ObservableCollection<ReplicableIssueListItem>(filtered);
        RaisePropertyChanged(nameof(FilteredCount));
        RaisePropertyChanged(nameof(TotalCount));
    }

    /// <summary>
    /// Runs on a worker thread. Status text goes through the dispatcher, and any error is logged
    /// and swallowed so the download loop goes on with the next attachment.
    /// </summary>
    private void UnzipToIssueFolder(string zipPath, string issueDir, Dispatcher? dispatcher = null)
    {
        string zipName = Path.GetFileName(zipPath);
        try
        {
            (_, IReadOnlyList<string> fileNames) = ZipFileHelper.ReadArchiveInfo(zipPath);
            AppendLog($"  Zip contains {fileNames.Count} file(s): {string.Join(", ", fileNames)}");
            dispatcher?.Invoke(() => StatusMessage = $"Extracting {zipName}... {fileNames.Count} file(s)");

            ZipFileHelper.ExtractAll(zipPath, issueDir);

            AppendLog($"  Extracted {fileNames.Count} file(s) to: {issueDir}");
        }
        catch (Exception ex)
        {
            AppendLog("  Failed to extract " + zipName + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Restores one backup through the master connection, then tries to make the restored database
    /// active. Each failure, whether no master connection, a failed restore or a failed switch, is
    /// only logged; DatabaseWasRestored is set only when both steps succeed.
    /// </summary>
    private async Task RestoreBakFileAsync(string bakPath)
    {
        string bakFileName = Path.GetFileName(bakPath);
        StatusMessage = $"Restoring database from {bakFileName}...";
        _logger.LogInformation("Restoring database from: {BakPath}", bakPath);
        AppendLog($"Restoring database from: {bakFileName}");

        // A null master connection is turned into an empty string and handled the same way.
        string masterConnection = _connectionStringProvider.MasterConnectionString ?? "";
        if (string.IsNullOrEmpty(masterConnection))
        {
            _logger.LogError("No active SQL Server connection. Cannot restore");
            AppendLog("  Error: No active SQL Server connection. Cannot restore.");
            return;
        }

        // OverwriteIfExists replaces a database of the same name that already exists on the
        // server.
        RestoreResult result = await _sqlRestoreService.RestoreFromSourceAsync(
            sourcePath: bakPath,
            sourceIsBlob: false,
            connectionMasterString: masterConnection,
            blobContainer: string.Empty,
            options: new RestoreOptions(OverwriteIfExists: true, RehydrateUserDatabase: true));

        if (result.Success)
        {
            string restoredDbName = result.DatabaseName;
            // Falls back to ".", the local default SQL Server instance, when no active server name
            // is known.
            string serverName = _connectionStringProvider.ActiveServerName ?? ".";
            _logger.LogInformation("Database '{DbName}' restored successfully from {BakPath}", restoredDbName, bakPath);
            AppendLog($"  Database '{restoredDbName}' restored successfully.");

            StatusMessage = $"Setting '{restoredDbName}' as active database...";

            // Yields once so the status text set above can render before the connection change
            // starts.
            await Task.Yield();

            Result<bool> changeResult = await Task.Run(async () =>
                await ConnectionChangeHelper.ChangeDatabaseConnectionAsync(serverName, restoredDbName));

            if (changeResult.IsSuccess)
            {
                _logger.LogInformation("Set '{DbName}' as active database on {Server}", restoredDbName, serverName);
                AppendLog($"  Set '{restoredDbName}' as active database.");
                DatabaseWasRestored = true;
            }
            else
            {
                _logger.LogWarning("Restored '{DbName}' but failed to set active: {Error}", restoredDbName, changeResult.ErrorMessage);
                AppendLog($"  Warning: Restored but failed to set active: {changeResult.ErrorMessage}");
            }
        }
        else
        {
            _logger.LogError(result.Error, "Restore failed for {BakFile}", bakFileName);
            AppendLog($"  Restore failed: {result.Error?.Message ?? "Unknown error"}");
        }
    }

    /// <summary>
    /// Example: id ISS-7, store " 042 " and vendor "Acme &amp; Co." give "acme  co" after
    /// stripping, then "Acme  Co". The name ISS-7_042_Acme  Co_&lt;date&gt; becomes
    /// ISS-7_042_Acme_Co_&lt;date&gt; once spaces turn into underscores and doubles collapse. An
    /// empty vendor gives ISS-7_042_&lt;date&gt;. Because the date is part of the name, a run on
    /// another day uses a new folder.
    /// </summary>
    private string BuildIssueFolderPath()
    {
        TextInfo textInfo = System.Globalization.CultureInfo.CurrentCulture.TextInfo;
        string cleanVendorName = string.IsNullOrWhiteSpace(IssueVendorName)
            ? ""
            : textInfo.ToTitleCase(Regex.Replace(IssueVendorName.ToLower(), "[^A-Za-z0-9 ]", string.Empty));
        string cleanStoreNumber = IssueStoreNumber.Trim();
        string today = DateTime.Now.ToString("yyyy-MM-dd");
        string folderName = $"{IssuePublicId}_{cleanStoreNumber}_{cleanVendorName}_{today}"
            .Replace(" ", "_").Replace("___", "_").Replace("__", "_");

        return Path.Combine(@"C:\AlveTro\SupportIssues", folderName);
    }

    /// <summary>
    /// Streams the body to disk in 80 KB chunks, starting once the headers arrive so large files
    /// are not buffered in memory; FileMode.Create truncates any earlier partial file. A
    /// non-success status throws and ends the whole ProcessIssueAsync run. onProgress receives the
    /// running total and the Content-Length, which is null when the server leaves it out.
    /// </summary>
    private async Task DownloadFileAsync(string url, string destPath, CancellationToken ct, Action<long, long?>? onProgress = null)
    {
        using HttpClient client = _httpClientFactory.CreateClient();
        client.Timeout = TimeSpan.FromMinutes(30);

        using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();

        long? totalBytes = response.Content.Headers.ContentLength;
        long bytesRead = 0;

        await using var contentStream = await response.Content.ReadAsStreamAsync(ct);
        await using var fileStream = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true);

        byte[] buffer = new byte[81920];
        int read;
        while ((read = await contentStream.ReadAsync(buffer, ct)) > 0)
        {
            await fileStream.WriteAsync(buffer.AsMemory(0, read), ct);
            bytesRead += read;
            onProgress?.Invoke(bytesRead, totalBytes);
        }
    }

    /// <summary>
    /// The separator added after the normalized root keeps a sibling such as C:\X\Issue1b from
    /// counting as inside C:\X\Issue1; the folder itself also counts as outside. Case is ignored,
    /// as in Windows paths.
    /// </summary>
    private static bool IsInsideFolder(string path, string folder)
    {
        string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Uses binary units; KB is rounded to a whole number while MB and GB keep one decimal.
    /// Example: 1,572,864 bytes gives 1.5 MB, and 1300 bytes gives 1 KB.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        return bytes switch
        {
            >= 1_073_741_824 => $"{bytes / 1_073_741_824.0:F1} GB",
            >= 1_048_576 => $"{bytes / 1_048_576.0:F1} MB",
            >= 1024 => $"{bytes / 1024.0:F0} KB",
            _ => $"{bytes} B"
        };
    }

    /// <summary>
    /// Avoids a leading blank line on the first entry; each call assigns a new string, so the
    /// property raises a change every time.
    /// </summary>
    private void AppendLog(string message)
    {
        if (string.IsNullOrEmpty(ProcessingLog))
        {
            ProcessingLog = message;
            return;
        }

        ProcessingLog = ProcessingLog + Environment.NewLine + message;
    }

    /// <summary>
    /// Closing only requests cancellation of a running process; it neither blocks the close nor
    /// waits for the run to stop.
    /// </summary>
    public void OnClose(CancelEventArgs e)
    {
        _processingCts?.Cancel();
    }

    /// <summary>
    /// Nothing is released here; ProcessIssueAsync disposes its own token source.
    /// </summary>
    public void OnDestroy()
    {
    }
}
