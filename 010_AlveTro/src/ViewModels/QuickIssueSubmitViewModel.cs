/*
 * Files a diagnostic issue with a remote API and attaches application logs, a database backup and
 * user-picked files to it. SubmitAsync creates the issue first, then runs the log, backup and
 * extra-file steps in that order. The required steps put their failure text into _errors instead
 * of stopping the run. It then asks the API to complete the submission, so the deferred
 * notification goes out after the attachments exist. Each zip, copy and backup it writes is first
 * registered in _tempFiles, which CleanupTempFiles empties in SubmitAsync's finally block and
 * again in Dispose.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using AlveTro.Common;
using AlveTro.Common.Enums;
using AlveTro.Common.Helper;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DTO;
using AlveTro.Common.Services;
using AlveTro.Database.Services;
using AlveTro.Services;
using AlveTro.Services.ErrorReporting;
using Microsoft.Extensions.Logging;

namespace AlveTro.ViewModels;

/// <summary>
/// DevExpress POCO generation subclasses this type, so the virtual properties raise PropertyChanged
/// and call matching On...Changed methods, and [Command] methods become bindable commands.
/// </summary>
[POCOViewModel]
public class QuickIssueSubmitViewModel : ViewModelBase, IDisposable
{
    private readonly ILogger<QuickIssueSubmitViewModel> logger;
    private readonly IApiClientService apiClientService;
    private readonly DatabaseService databaseService;
    private readonly IApplicationSettingsService applicationSettingsService;
    private readonly ISqlBackupService sqlBackupService;
    private readonly IBackupMetadataProvider backupMetadataProvider;
    /// <summary>
    /// Paths are added before the file is written, so a half-written zip or backup is still
    /// deleted. Cleanup skips paths that never came to exist.
    /// </summary>
    private readonly List<string> _tempFiles = new();
    /// <summary>
    /// Holds per-run upload failures; cleared at the start of each SubmitAsync and joined with
    /// newlines into AttachmentWarnings.
    /// </summary>
    private readonly List<string> _errors = new();

    /// <summary>
    /// Extensions whose entries are already compressed internally; re-zipping them adds builder
    /// overhead with negligible gains, so we upload the raw file.
    /// </summary>
    private static readonly HashSet<string> CompressedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".zip",".7z",".gz",".tgz",".bz2",".xz",".rar",".cab",".zst",".lz4",
        ".jpg",".jpeg",".png",".gif",".webp",
        ".mp4",".mov",".avi",".mkv",".mp3",".aac",".ogg",".webm",
        ".pdf",".docx",".xlsx",".pptx"
    };

    /// <summary>
    /// Equals 102,400 bytes: a 100,000-byte file is uploaded raw. Because of this floor,
    /// CompressFileToZipAsync never divides by a zero file size.
    /// </summary>
    private const long MinCompressSize = 100 * 1024; // 100 KB — below this, compression isn't worth it

    public virtual bool IncludeLogFiles { get; set; } = true;
    public virtual bool IncludeDatabaseBackup { get; set; } = true;

    public ObservableCollection<AttachedFileInfo> AdditionalFiles { get; } = new();

    /// <summary>
    /// Resolved from the view's registered services on every access; null when none is registered,
    /// which turns AddFiles into a no-op.
    /// </summary>
    protected IOpenFileDialogService? OpenFileDialogService => GetService<IOpenFileDialogService>();

    public QuickIssueSubmitViewModel(
        ILogger<QuickIssueSubmitViewModel> logger,
        IApiClientService apiClientService,
        DatabaseService databaseService,
        IApplicationSettingsService applicationSettingsService,
        ISqlBackupService sqlBackupService,
        IBackupMetadataProvider backupMetadataProvider)
    {
        this.logger = logger;
        this.apiClientService = apiClientService;
        this.databaseService = databaseService;
        this.applicationSettingsService = applicationSettingsService;
        this.sqlBackupService = sqlBackupService;
        this.backupMetadataProvider = backupMetadataProvider;

        // CanSubmit and HasAdditionalFiles both read the collection count, so any add or remove
        // must re-query the command and refresh the flag.
        AdditionalFiles.CollectionChanged += (_, _) =>
        {
            RaisePropertyChanged(nameof(HasAdditionalFiles));
            this.RaiseCanExecuteChanged(x => x.SubmitAsync());
        };
    }

    public virtual string? Note { get; set; }

    public bool HasAdditionalFiles => AdditionalFiles.Count > 0;

    // ── Submitting state ──

    public virtual bool IsSubmitting { get; set; }
    public virtual bool IsSubmitted { get; set; }
    public virtual bool ShowProgress { get; set; }
    public virtual double Progress { get; set; }
    public virtual string StatusMessage { get; set; } = string.Empty;
    public virtual string? ErrorMessage { get; set; }
    public virtual string? AttachmentWarnings { get; set; }

    /// <summary>
    /// The POCO proxy calls these after the matching property is set; CanSubmit depends on both
    /// checkboxes, so the button state must be re-evaluated.
    /// </summary>
    protected void OnIncludeLogFilesChanged() => this.RaiseCanExecuteChanged(x => x.SubmitAsync());
    protected void OnIncludeDatabaseBackupChanged() => this.RaiseCanExecuteChanged(x => x.SubmitAsync());

    /// <summary>
    /// At least one attachment source is required: with both boxes unchecked and no extra files
    /// this is false, and it is also false while a run is in progress.
    /// </summary>
    public bool CanSubmit() => !IsSubmitting && (IncludeLogFiles || IncludeDatabaseBackup || AdditionalFiles.Count > 0);

    [Command]
    public void AddFiles()
    {
        if (OpenFileDialogService is null) return;

        OpenFileDialogService.Multiselect = true;
        OpenFileDialogService.Title = "Select files to attach";
        OpenFileDialogService.Filter = "All Files (*.*)|*.*";

        // ShowDialog returns false on cancel, in which case nothing is added.
        if (OpenFileDialogService.ShowDialog())
        {
            foreach (var fileInfo in OpenFileDialogService.Files)
            {
                var path = fileInfo.GetFullName();
                // Duplicates are detected by ordinal string equality on the full path, so the same
                // file picked twice is listed once.
                if (!AdditionalFiles.Any(f => f.FilePath == path))
                {
                    // The size is read once here; UploadAdditionalFilesAsync later uses this
                    // stored value to decide whether to compress.
                    var info = new FileInfo(path);
                    AdditionalFiles.Add(new AttachedFileInfo
                    {
                        FilePath = path,
                        FileName = info.Name,
                        FileSizeBytes = info.Length
                    });
                }
            }
        }
    }

    [Command]
    public void RemoveFile(AttachedFileInfo? file)
    {
        if (file is not null)
            AdditionalFiles.Remove(file);
    }

    [Command(CanExecuteMethodName = nameof(CanSubmit))]
    public async Task SubmitAsync()
    {
        // Resets all run state so warnings or errors from an earlier attempt don't carry over.
        IsSubmitting = true;
        ShowProgress = true;
        Progress = 0;
        ErrorMessage = null;
        AttachmentWarnings = null;
        _errors.Clear();

        try
        {
            // 1. Create the issue via the API.
            StatusMessage = "Submitting issue...";
            Progress = 5;

            // Used when the type lookup returns null or no type named "Internal" exists; otherwise
            // the server-supplied value replaces it.
            var issueTypeValue = 6;
            var issueTypes = await apiClientService.GetIssueTypesAsync();
            if (issueTypes is not null)
            {
                var bugType = issueTypes.IssueTypes.FirstOrDefault(t =>
                    t.Name.Equals("Internal", StringComparison.OrdinalIgnoreCase));
                if (bugType is not null)
                    issueTypeValue = bugType.Value;
            }

            var storeNumber = applicationSettingsService.StoreNumber ?? "Unknown";
            // Store name falls back to the store number, which itself falls back to "Unknown", so
            // the title always has a non-null middle part.
            var storeName = applicationSettingsService.StoreName ?? storeNumber;
            // Formatted with the current culture's month names.
            var date = DateTime.Now.ToString("MMM d, yyyy");
            var title = $"Quick Diagnostic – {storeName} – {date}";

            // IsHidden and DeferNotification hold back the creation notice until
            // CompleteIssueSubmissionAsync runs in step 5.
            var request = new IssueSubmitRequest
            {
                Title = title,
                Description = string.IsNullOrWhiteSpace(Note) ? null : Note.Trim(),
                IssueType = issueTypeValue,
                Priority = 2,
                SystemInfo = BuildSystemInfo(),
                // Hardcoded support contact and notification suppression.
                ContactFirstName = "Alex",
                ContactLastName = "Morgan",
                ContactEmail = "support.contact@vendor.example",
                ContactIsSupportEmployee = true,
                IsHidden = true,
                DeferNotification = true,
            };

            var submitResponse = await apiClientService.SubmitIssueAsync(request);

            // Returning here still runs the finally block, so flags reset and temp files are
            // removed; IsSubmitted stays false.
            if (!submitResponse.IsSuccess)
            {
                ErrorMessage = submitResponse.ErrorMessage ?? "Failed to submit issue.";
                logger.LogError("Quick issue submit failed: {Error}", ErrorMessage);
                return;
            }

            // A successful response is expected to carry an id; if it is null, .Value throws and
            // the general catch below reports it.
            var issueId = submitResponse.IssueId!.Value;
            logger.LogInformation("Quick diagnostic issue created: {PublicId}", submitResponse.PublicId);
            Progress = 20;

            // 2. Upload log file if checked (with script logs).
            if (IncludeLogFiles)
            {
                StatusMessage = "Uploading log file...";
                var logError = await UploadLogFilesAsync(issueId);
                // Only the main log zip's result counts as a failure here; script and strategy log
                // problems are logged, not collected.
                if (logError is not null)
                    _errors.Add($"Log file: {logError}");

                // Also upload installer script logs from today, if any exist.
                await TryUploadScriptLogsAsync(issueId, applicationSettingsService.StoreNumber ?? "Unknown");

                // Progress bands depend on what remains: logs only jumps to 85, logs plus a backup
                // or extra files stops at 50 so the later steps have room.
                Progress = IncludeDatabaseBackup || AdditionalFiles.Count > 0 ? 50 : 85;
            }

            // 3. Generate and upload database backup if checked.
            if (IncludeDatabaseBackup)
            {
                // Returns null on success or an error string, which is prefixed and collected
                // rather than aborting the run.
                var backupError = await CreateAndUploadDatabaseBackupAsync(issueId);
                if (backupError is not null)
                    _errors.Add($"Database backup: {backupError}");
                // With a backup and extra files the bar sits at 70 before the file uploads; with
                // no extra files it goes straight to 85.
                Progress = AdditionalFiles.Count > 0 ? 70 : 85;
            }

            // 4. Upload additional files.
            if (AdditionalFiles.Count > 0)
            {
                await UploadAdditionalFilesAsync(issueId);
                Progress = 85;
            }

            // 5. Fire the deferred creation notification once all attachments are in place.
            StatusMessage = "Sending notification...";
            // A false result is only logged; it neither adds to _errors nor prevents IsSubmitted
            // from being set.
            var completed = await apiClientService.CompleteIssueSubmissionAsync(issueId);
            if (!completed)
            {
                logger.LogWarning("Quick issue {PublicId}: failed to trigger creation notification", submitResponse.PublicId);
            }

            Progress = 100;
            IsSubmitted = true;

            // The issue counts as submitted even when attachments failed; the failures surface
            // through AttachmentWarnings instead.
            if (_errors.Count > 0)
            {
                AttachmentWarnings = string.Join("\n", _errors);
                StatusMessage = "Issue submitted, but some attachments failed to upload.";
            }
            else
            {
                StatusMessage = "Issue submitted successfully.";
            }
        }
        catch (Exception ex)
        {
            // Any exception, including one thrown after the issue was created, lands here and
            // leaves IsSubmitted unchanged.
            logger.LogError(ex, "Unexpected error during quick issue submission");
            ErrorMessage = $"An unexpected error occurred: {ex.Message}";
        }
        finally
        {
            // IsSubmitting is cleared before the CanExecute refresh so CanSubmit sees the new
            // value; cleanup runs last, after every upload has finished reading its file.
            IsSubmitting = false;
            ShowProgress = false;
            this.RaiseCanExecuteChanged(x => x.SubmitAsync());
            CleanupTempFiles();
        }
    }

    /// <summary>
    /// Snapshot of product, OS, SQL Server and store details sent with the issue; each missing text
    /// value becomes "Unknown".
    /// </summary>
    private SystemInfoDto BuildSystemInfo()
    {
        var info = new SystemInfoDto
        {
            Product = "AlveTro",
            Build = AlveTroVersionSettings.ProgramVersionSemVer,
            OperatingSystem = $"{WindowsVersionDetail.ProductName} (Build {WindowsVersionDetail.CurrentBuild})",
        };

        info.SqlVersion = databaseService.SQLServerVersionDetails?.ProductVersion ?? "Unknown";
        info.SqlEdition = databaseService.SQLServerVersionDetails?.Edition ?? "Unknown";
        info.DatabaseName = databaseService.ActiveDatabaseName ?? "Unknown";
        info.ServerName = databaseService.ActiveSqlServerName ?? "Unknown";
        info.MachineName = Environment.MachineName;
        info.StoreNumber = applicationSettingsService.StoreNumber ?? "Unknown";
        info.VendorId = applicationSettingsService.PrimaryVendorId;
        info.VendorName = applicationSettingsService.PrimaryVendorName ?? "Unknown";
        info.RSC = applicationSettingsService.RSC ?? "Unknown";
        info.ClientLocalTime = DateTimeOffset.Now;
        info.SetPointOfSaleSystem(applicationSettingsService.PointOfSaleSystemType);

        return info;
    }

    /// <summary>
    /// Returns true when the file is large enough to benefit from zip compression
    /// and is not already a compressed format (re-zipping those adds builder overhead
    /// with no meaningful size reduction).
    /// </summary>
    private static bool FileNeedsCompression(string filePath, long fileSize)
    {
        // Files under 102,400 bytes skip compression regardless of type.
        if (fileSize < MinCompressSize) return false;
        // Path.GetExtension includes the dot and the set ignores case, so "photo.JPG" matches
        // ".jpg"; a file with no extension yields "" and is compressed when large enough.
        return !CompressedExtensions.Contains(Path.GetExtension(filePath));
    }

    /// <summary>
    /// Streams <paramref name="filePath"/> into a temp zip using Optimal compression.
    /// Progress is reported whenever the percentage read changes so the UI shows activity even for GB-scale files.
    /// Throws if the zip cannot be created (e.g. disk full). The zip is registered in _tempFiles.
    /// </summary>
    private async Task<string> CompressFileToZipAsync(string filePath, string fileName, long fileSize)
    {
        // The GUID suffix keeps two attachments with the same base name from colliding; the upload
        // name becomes something like "report_<32 hex digits>.zip".
        var zipPath = Path.Combine(
            Path.GetTempPath(),
            $"{Path.GetFileNameWithoutExtension(fileName)}_{Guid.NewGuid():N}.zip");
        // Registered before the archive exists so a partially written zip is still cleaned up if
        // writing throws.
        _tempFiles.Add(zipPath);

        // Example: 5,242,880 bytes divided by 1,048,576 gives "5.0".
        var sizeMB = (fileSize / (1024.0 * 1024.0)).ToString("F1");

        // The blocking read/write loop runs on a worker thread so the UI stays responsive during
        // large compressions.
        await Task.Run(() =>
        {
            // Using declarations dispose in reverse order: the source file, then the entry stream,
            // then the archive, which writes the zip's directory only after the entry is closed.
            using var archive = ZipFile.Open(zipPath, ZipArchiveMode.Create);
            using var bakStream = archive.CreateEntry(fileName, CompressionLevel.Optimal).Open();
            using var fileStream = File.OpenRead(filePath);

            var buffer = new byte[1 * 1024 * 1024]; // 1 MB read buffer
            long totalRead = 0;
            int lastReportedPct = -1;
            int bytesRead;

            // Read returns 0 only at end of file, which ends the loop.
            while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) > 0)
            {
                bakStream.Write(buffer, 0, bytesRead);
                totalRead += bytesRead;

                // Integer math on a long: a 3,145,728-byte file after the first 1 MB chunk gives
                // 1,048,576 × 100 / 3,145,728 = 33.
                var pct = (int)(totalRead * 100 / fileSize);
                // Updating only when the whole-number percent changes limits the status to about a
                // hundred updates per file, however many chunks there are.
                if (pct != lastReportedPct)
                {
                    lastReportedPct = pct;
                    StatusMessage = $"Compressing {fileName}... {pct}% of {sizeMB} MB";
                }
            }
        });

        // The archive was disposed when the lambda finished, so the length read here is the final
        // zip size.
        var zipSize = new FileInfo(zipPath).Length;
        logger.LogInformation("Compressed {FileName}: {OriginalMB} MB -> {ZipMB:F1} MB",
            fileName, sizeMB, zipSize / (1024.0 * 1024.0));

        return zipPath;
    }

    private async Task UploadAdditionalFilesAsync(int issueId)
    {
        var storeNumber = applicationSettingsService.StoreNumber ?? "Unknown";

        // The description sent to the API uses the original file name even when a renamed zip is
        // uploaded.
        for (int i = 0; i < AdditionalFiles.Count; i++)
        {
            var file = AdditionalFiles[i];
            StatusMessage = $"Uploading file {i + 1} of {AdditionalFiles.Count}: {file.FileName}...";

            try
            {
                var uploadPath = file.FilePath;
                var uploadFileName = file.FileName;

                // Uses the size recorded when the file was added, not a fresh read.
                if (FileNeedsCompression(file.FilePath, file.FileSizeBytes))
                {
                    StatusMessage = $"Compressing {file.FileName}...";
                    uploadPath = await CompressFileToZipAsync(file.FilePath, file.FileName, file.FileSizeBytes);
                    uploadFileName = Path.GetFileName(uploadPath);
                }

                // Progress<T> posts its callback to the synchronization context captured when it
                // is constructed, here the caller's context.
                var fileProgress = new Progress<double>(pct =>
                {
                    StatusMessage = $"Uploading {uploadFileName}... {pct:F0}%";
                });

                var result = await apiClientService.UploadIssueAttachmentViaBlobAsync(
                    issueId, storeNumber, uploadPath,
                    $"Additional file: {file.FileName}",
                    fileProgress);

                // A failed file is recorded and the loop continues with the next one.
                if (!result.IsSuccess)
                {
                    var error = result.ErrorMessage ?? $"Upload failed ({result.ErrorCode})";
                    _errors.Add($"File '{file.FileName}': {error}");
                }
            }
            catch (Exception ex)
            {
                // Compression and I/O exceptions for one file are caught here so the remaining
                // files still upload.
                logger.LogError(ex, "Error uploading additional file: {FileName}", file.FileName);
                _errors.Add($"File '{file.FileName}': {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Returns null on success or when there is nothing to send; returns error text otherwise,
    /// which SubmitAsync prefixes with "Log file:".
    /// </summary>
    private async Task<string?> UploadLogFilesAsync(int issueId)
    {
        try
        {
            var logDirectory = PathHelper.GetCommonApplicationDataLorraBexApplicationLogPath(LorraBexApplicationType.Default);
            // Application logs plus the default Velopack logs.
            List<SupportLogFile> logFiles = SupportLogFiles.Collect(logDirectory, SupportLogFiles.DefaultVelopackLogs);

            if (logFiles.Count == 0)
            {
                // Returning null means no warning is shown, and the strategy-log upload further
                // down is skipped as well.
                logger.LogInformation("No recent log files found to upload");
                return null;
            }

            // Copy every log with shared access, since it may still be open for writing.
            var tempCopies = new List<string>();
            for (var i = 0; i < logFiles.Count; i++)
            {
                StatusMessage = "Collecting log file...";
                // Each copy is named from its log's entry name so the zip below can pair copies
                // and entries by index.
                var tempCopy = Path.Combine(Path.GetTempPath(), "mmcopy_" + logFiles[i].EntryName);
                _tempFiles.Add(tempCopy);
                // Copied with shared access; reading the live file directly could fail while it is
                // open for writing.
                SupportLogFiles.CopyShared(logFiles[i].File.FullName, tempCopy);
                tempCopies.Add(tempCopy);
            }

            // The timestamp has one-second resolution, so names differ between runs more than a
            // second apart.
            var zipPath = Path.Combine(Path.GetTempPath(), $"MM_Logs_{DateTime.Now:yyyyMMdd_HHmmss}.zip");
            _tempFiles.Add(zipPath);

            // Each copy is stored under its log's entry name.
            await Task.Run(() =>
            {
                using var archive = ZipFile.Open(zipPath, ZipArchiveMode.Create);
                // tempCopies and logFiles were filled in the same order, so index i refers to the
                // same log in both lists.
                for (var i = 0; i < tempCopies.Count; i++)
                {
                    StatusMessage = "Compressing log file...";
                    archive.CreateEntryFromFile(tempCopies[i], logFiles[i].EntryName, CompressionLevel.Optimal);
                }
            });

            var zipInfo = new FileInfo(zipPath);
            var zipSizeMB = (zipInfo.Length / (1024.0 * 1024.0)).ToString("F1");

            var fileProgress = new Progress<double>(pct =>
            {
                StatusMessage = $"Uploading log file... {pct:F0}% of {zipSizeMB} MB";
            });

            var storeNumber = applicationSettingsService.StoreNumber ?? "Unknown";
            var result = await apiClientService.UploadIssueAttachmentViaBlobAsync(
                issueId, storeNumber, zipPath, "Application log file",
                fileProgress);

            // On failure the strategy execution logs are not attempted.
            if (!result.IsSuccess)
            {
                var error = result.ErrorMessage ?? $"Upload failed ({result.ErrorCode})";
                logger.LogError("Quick issue: failed to upload log file to {IssueId}: [{ErrorCode}] {Error}",
                    issueId, result.ErrorCode, error);
                return error;
            }

            // Strategy logs are only tried after the main log zip uploaded successfully; their
            // failure never changes this method's result.
            logger.LogInformation("Quick issue: log file uploaded to {IssueId}", issueId);

            // Also collect and upload strategy execution logs if any exist from the latest run.
            await TryUploadStrategyExecutionLogsAsync(issueId, storeNumber);

            return null;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error collecting/uploading log file");
            return ex.Message;
        }
    }

    /// <summary>
    /// Best-effort extra attachment: any exception is logged as a warning and never reaches
    /// _errors.
    /// </summary>
    private async Task TryUploadStrategyExecutionLogsAsync(int issueId, string storeNumber)
    {
        try
        {
            var strategyDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "LorraBex", "AlveTro", "Logs", "StrategyExecution");

            // A missing folder simply means there is nothing to send.
            if (!Directory.Exists(strategyDir)) return;

            // Find the most recent run file and group files written within 60s of it.
            var latestFile = Directory.GetFiles(strategyDir, "*.log")
                .Select(f => new FileInfo(f))
                .OrderByDescending(f => f.LastWriteTime)
                .FirstOrDefault();

            if (latestFile is null) return;

            // Groups one run's files by write time: with the newest at 10:00:00, a file at
            // 09:59:30 (30 s earlier) is included and one at 09:58:50 (70 s) is not.
            var runFiles = Directory.GetFiles(strategyDir, "*.log")
                .Select(f => new FileInfo(f))
                .Where(f => (latestFile.LastWriteTime - f.LastWriteTime).TotalSeconds < 60)
                .ToList();

            var strategyZipPath = Path.Combine(Path.GetTempPath(),
                $"MM_StrategyLogs_{DateTime.Now:yyyyMMdd_HHmmss}.zip");
            _tempFiles.Add(strategyZipPath);

            // The zip is registered for cleanup before it is built, like the other temp archives.
            StatusMessage = "Collecting strategy execution log...";
            await Task.Run(() =>
            {
                using var archive = ZipFile.Open(strategyZipPath, ZipArchiveMode.Create);
                foreach (var file in runFiles)
                    archive.CreateEntryFromFile(file.FullName, file.Name, CompressionLevel.Optimal);
            });

            StatusMessage = "Uploading strategy execution log...";
            await apiClientService.UploadIssueAttachmentViaBlobAsync(
                issueId, storeNumber, strategyZipPath, "Strategy execution logs");

            logger.LogInformation("Quick issue: strategy execution log uploaded to {IssueId}", issueId);
        }
        catch (Exception ex)
        {
            // Non-critical — don't add to _errors, just log.
            logger.LogWarning(ex, "Quick issue: failed to upload strategy execution logs — non-critical, continuing");
        }
    }

    /// <summary>
    /// Collects installer script logs dated today by local time and uploads them as one zip;
    /// failures are only logged.
    /// </summary>
    private async Task TryUploadScriptLogsAsync(int issueId, string storeNumber)
    {
        try
        {
            var scriptLogs = ScriptLogCollector.CollectLogFilesForDate(DateTime.Today);
            if (scriptLogs.Count == 0) return;

            var scriptZipPath = Path.Combine(Path.GetTempPath(),
                $"MM_ScriptLogs_{DateTime.Now:yyyyMMdd_HHmmss}.zip");
            _tempFiles.Add(scriptZipPath);

            StatusMessage = "Collecting installation script logs...";
            var added = await Task.Run(() =>
                ScriptLogCollector.CreateZipArchive(scriptZipPath, scriptLogs));

            // When no entries were written nothing is uploaded; the empty zip stays registered and
            // is still deleted.
            if (added == 0) return;

            StatusMessage = "Uploading installation script logs...";
            await apiClientService.UploadIssueAttachmentViaBlobAsync(
                issueId, storeNumber, scriptZipPath, "Installation script logs");

            logger.LogInformation("Quick issue: installation script logs ({Count} file(s)) uploaded to {IssueId}",
                added, issueId);
        }
        catch (Exception ex)
        {
            // Non-critical — don't add to _errors, just log.
            logger.LogWarning(ex, "Quick issue: failed to upload installation script logs — non-critical, continuing");
        }
    }

    /// <summary>
    /// Flow: resolve a folder SQL Server can write to, back up with metadata, compress, upload.
    /// Each failure returns a message; null means the backup arrived.
    /// </summary>
    private async Task<string?> CreateAndUploadDatabaseBackupAsync(int issueId)
    {
        try
        {
            var connectionString = databaseService.ActiveConnectionString;
            if (string.IsNullOrEmpty(connectionString))
            {
                logger.LogWarning("No active database connection for backup");
                return "No active database connection";
            }

            var dbName = databaseService.ActiveDatabaseName ?? "UnknownDB";
            // Example: database "Sales" gives "Sales_yyyyMMdd_HHmmss.bak" with the current local
            // time filled in.
            var backupFileName = $"{dbName}_{DateTime.Now:yyyyMMdd_HHmmss}.bak";
            var backupDir = await ResolveBackupDirectoryAsync(connectionString);
            var backupPath = Path.Combine(backupDir, backupFileName);
            // The .bak is registered for deletion, so it is removed after the run even when it was
            // written into the server's own backup folder.
            _tempFiles.Add(backupPath);
            logger.LogInformation("Quick issue: database backup target: {BackupPath}", backupPath);

            // Create the backup with metadata; only the zipped result is uploaded.
            var backupProgress = new Progress<double>(p =>
            {
                StatusMessage = $"Creating database backup... {p:F0}%";
            });

            // The same metadata object goes to both the backup and the compression step so the zip
            // carries the metadata recorded with this backup.
            var metadata = backupMetadataProvider.CreateMetadata();
            var backupResult = await sqlBackupService.BackupDatabaseToFileAsync(
                connectionString, backupPath, new BackupOptions(Metadata: metadata), backupProgress);

            if (!backupResult.Success)
            {
                var err = backupResult.Error?.Message ?? "Unknown error";
                // Error may be null; the message then falls back to "Unknown error".
                logger.LogError(backupResult.Error, "Quick issue: backup failed to {Path}: {Error}", backupPath, err);
                return $"Backup failed: {err}";
            }

            // Compress the .bak together with its metadata.
            var bakFileInfo = new FileInfo(backupPath);
            var bakSize = bakFileInfo.Length;
            string bakSizeMB = (bakSize / (1024.0 * 1024.0)).ToString("F1");
            StatusMessage = $"Compressing database backup ({bakSizeMB} MB)...";
            var zipProgress = new Progress<double>(pct =>
            {
                StatusMessage = $"Compressing database backup... {pct:F0}% of {bakSizeMB} MB";
            });

            var zipPath = await backupMetadataProvider.CompressBackupWithMetadataAsync(
                backupPath, metadata, zipProgress);

            // A null or empty path is treated as failure; nothing is uploaded.
            if (string.IsNullOrEmpty(zipPath))
                return "Compression failed";

            // Registered only after a path is known, since there is nothing to clean before it
            // exists.
            _tempFiles.Add(zipPath);
            var zipFileInfo = new FileInfo(zipPath);
            var zipSize = zipFileInfo.Length;
            var zipSizeMB = (zipSize / (1024.0 * 1024.0)).ToString("F1");

            var uploadProgress = new Progress<double>(pct =>
            {
                StatusMessage = $"Uploading database backup... {pct:F0}% of {zipSizeMB} MB";
            });

            var storeNumber = applicationSettingsService.StoreNumber ?? "Unknown";
            // isBackup: true marks this upload as the database backup for the API call.
            var result = await apiClientService.UploadIssueAttachmentViaBlobAsync(
                issueId, storeNumber, zipPath, "Database backup", uploadProgress,
                isBackup: true);

            if (!result.IsSuccess)
            {
                var error = result.ErrorMessage ?? $"Upload failed ({result.ErrorCode})";
                logger.LogError("Quick issue: failed to upload backup to {IssueId}: [{ErrorCode}] {Error}",
                    issueId, result.ErrorCode, error);
                return error;
            }

            logger.LogInformation("Quick issue: database backup uploaded to {IssueId}", issueId);
            return null;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error creating/uploading database backup");
            return ex.Message;
        }
    }

    /// <summary>
    /// Returns a directory for the backup file, preferring one writable by both this process and the SQL Service account.
    /// Preferred: the application's Backups sub-folder.
    /// Network shares are skipped — SQL Service (NT AUTHORITY\SYSTEM) cannot write to them.
    /// Falls back to queried SQL Server backup path if the local folder is read-only or unreachable.
    /// </summary>
    private async Task<string> ResolveBackupDirectoryAsync(string connectionString)
    {
        // Try the local Backups folder first.
        var preferredDir = applicationSettingsService.GetFenteBexubPath("Backups");

        // Checked before writability so a share is skipped even when this process itself could
        // write to it.
        bool isNetworkShare = AlveTroPaths.IsNetworkPath(preferredDir);

        // Only a local folder that exists and accepts a test file is used directly.
        if (!isNetworkShare && DirectoryIsWritable(preferredDir))
            return preferredDir;

        // Network shares don't support LocalSystem write access — fall through to SQL Server default.
        logger.LogWarning("{Folder} is {Reason}, querying SQL Server default backup path",
            preferredDir, isNetworkShare ? "on a network share" : "not writable");

        try
        {
            // The server-reported path is accepted only if it also exists as seen from this
            // machine; an empty result or a query error falls through to the preferred folder.
            var serverPath = await sqlBackupService.GetServerBackupDirectoryAsync(connectionString);
            if (!string.IsNullOrEmpty(serverPath) && Directory.Exists(serverPath))
            {
                logger.LogInformation("Using SQL Server default backup directory: {Path}", serverPath);
                return serverPath;
            }
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Failed to query SQL Server default backup directory");
        }

        // Last resort: use the preferred path and hope SQL has write access.
        return preferredDir;
    }

    /// <summary>
    /// Probes by creating and deleting a uniquely named zero-length file; a missing folder or any
    /// exception yields false.
    /// </summary>
    private static bool DirectoryIsWritable(string path)
    {
        try
        {
            if (!Directory.Exists(path)) return false;
            var test = Path.Combine(path, $".writetest_{Guid.NewGuid():N}");
            File.WriteAllBytes(test, []);
            File.Delete(test);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Each delete has its own try so one locked file doesn't stop the others; the list is cleared
    /// afterwards, so a second call finds nothing to do.
    /// </summary>
    private void CleanupTempFiles()
    {
        foreach (var file in _tempFiles)
        {
            try
            {
                if (File.Exists(file))
                    File.Delete(file);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Failed to clean up temp file: {File}", file);
            }
        }
        _tempFiles.Clear();
    }

    /// <summary>
    /// Calls the same cleanup as SubmitAsync's finally block; after a completed run the list is
    /// already empty, so this only matters if a run did not finish.
    /// </summary>
    public void Dispose()
    {
        CleanupTempFiles();
    }
}
