/*
 * Supports restoring a database from a support backup in three steps. It searches the support API
 * by vendor short name and store number and lists the backups found. It then requests a download
 * URL for the selected backup and streams the archive into a temp folder. Finally it extracts the
 * first .bak entry and exposes its path in DownloadedBakPath for the restore flow. The IsSearching
 * and IsDownloading flags gate the Search, Download and CancelDownload commands through the change
 * callbacks that raise CanExecuteChanged. One CancellationTokenSource is shared by DownloadAsync,
 * CancelDownload and OnClose so a running download can be stopped.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using AlveTro.Common.Models.Support;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using AlveTro.Services;
using Microsoft.Extensions.Logging;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

namespace AlveTro.ViewModels;

/// <summary>
///     ViewModel for the support database restore process:
///     search for backups by vendor/store, download the selected .bak,
///     then hand off to the standard database restore flow.
/// </summary>
[POCOViewModel]
public class SupportDatabaseRestoreViewModel : ViewModelBase, IDocumentContent
{
    private readonly ILogger<SupportDatabaseRestoreViewModel> _logger;
    private readonly IApiClientService _apiClientService;
    private readonly IHttpClientFactory _httpClientFactory;
    /// <summary>
    /// This source exists only while a download runs. It is created at the start of DownloadAsync
    /// and disposed and cleared in its finally block, so callers use ?. and do nothing when no
    /// download is active.
    /// </summary>
    private CancellationTokenSource? _downloadCts;

    public SupportDatabaseRestoreViewModel(
        ILogger<SupportDatabaseRestoreViewModel> logger,
        IApiClientService apiClientService,
        IHttpClientFactory httpClientFactory)
    {
        _logger = logger;
        _apiClientService = apiClientService;
        _httpClientFactory = httpClientFactory;

        AvailableBackups = new ObservableCollection<SupportDatabaseInfo>();
        VendorShort = "";
        StoreNumber = "";
        StatusMessage = "Enter vendor short name and store number, then click Search.";
    }

    public virtual string VendorShort { get; set; } = "";

    public virtual string StoreNumber { get; set; } = "";

    public virtual ObservableCollection<SupportDatabaseInfo> AvailableBackups { get; set; } = new();

    public virtual SupportDatabaseInfo? SelectedBackup { get; set; }

    public virtual bool IsSearching { get; set; }

    public virtual bool IsDownloading { get; set; }

    public virtual double DownloadProgress { get; set; }

    public virtual string StatusMessage { get; set; } = "";

    public virtual string? DownloadedBakPath { get; set; }

    /// <summary>
    /// Search needs both inputs to be non-blank and no search or download in progress.
    /// </summary>
    public virtual bool CanSearch =>
        !string.IsNullOrWhiteSpace(VendorShort) &&
        !string.IsNullOrWhiteSpace(StoreNumber) &&
        !IsSearching &&
        !IsDownloading;

    public virtual bool CanDownload => SelectedBackup != null && !IsSearching && !IsDownloading;

    public IDocumentOwner DocumentOwner { get; set; } = null!;

    object? IDocumentContent.Title => "Support Database Restore";

    /// <summary>
    /// DevExpress POCO calls these On-Changed methods after the matching virtual property is set,
    /// so command availability refreshes as the inputs change.
    /// </summary>
    protected void OnVendorShortChanged()
    {
        this.RaiseCanExecuteChanged(x => x.SearchAsync());
    }

    protected void OnStoreNumberChanged()
    {
        this.RaiseCanExecuteChanged(x => x.SearchAsync());
    }

    protected void OnSelectedBackupChanged()
    {
        this.RaiseCanExecuteChanged(x => x.DownloadAsync());
    }

    protected void OnIsSearchingChanged()
    {
        this.RaiseCanExecuteChanged(x => x.SearchAsync());
        this.RaiseCanExecuteChanged(x => x.DownloadAsync());
    }

    /// <summary>
    /// A change to the download flag also affects CancelDownload, which is enabled only while
    /// downloading.
    /// </summary>
    protected void OnIsDownloadingChanged()
    {
        this.RaiseCanExecuteChanged(x => x.SearchAsync());
        this.RaiseCanExecuteChanged(x => x.DownloadAsync());
        this.RaiseCanExecuteChanged(x => x.CancelDownload());
    }

    /// <summary>
    ///     Determines whether the Search command can execute
    /// </summary>
    public bool CanExecuteSearchAsync()
    {
        return CanSearch;
    }

    /// <summary>
    ///     Searches for available database backups for the entered vendor and store
    /// </summary>
    [Command]
    public async Task SearchAsync()
    {
        // The guard is checked again here because the method can be called directly, not only
        // through the command.
        if (!CanSearch) return;

        IsSearching = true;
        StatusMessage = $"Searching for backups: {VendorShort}/{StoreNumber}...";
        // Old results and the selection are cleared before the request, so a failed search leaves
        // an empty list rather than stale backups.
        AvailableBackups.Clear();
        SelectedBackup = null;

        try
        {
            // The vendor is trimmed, lowercased and escaped, and the store is trimmed and escaped.
            // For example, " ABC " and "0042" give /api/support/databases/abc/0042.
            var relativeUrl = $"/api/support/databases/{Uri.EscapeDataString(VendorShort.Trim().ToLowerInvariant())}/{Uri.EscapeDataString(StoreNumber.Trim())}";
            var results = await _apiClientService.GetSupportObjectAsync<List<SupportDatabaseInfo>>(relativeUrl, 10);

            // A null result and an empty list both lead to the no-backups message.
            if (results != null && results.Count > 0)
            {
                foreach (var backup in results)
                {
                    AvailableBackups.Add(backup);
                }

                StatusMessage = $"Found {results.Count} backup(s) for {VendorShort}/{StoreNumber}.";
            }
            else
            {
                StatusMessage = $"No backups found for {VendorShort}/{StoreNumber}.";
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to search for support databases");
            StatusMessage = $"Search failed: {ex.Message}";
        }
        finally
        {
            IsSearching = false;
        }
    }

    /// <summary>
    ///     Determines whether the Download command can execute
    /// </summary>
    public bool CanExecuteDownloadAsync()
    {
        return CanDownload;
    }

    /// <summary>
    ///     Downloads the selected backup file from blob storage and extracts the .bak file
    /// </summary>
    [Command]
    public async Task DownloadAsync()
    {
        // The explicit null check lets the compiler treat SelectedBackup as non-null below.
        if (SelectedBackup == null || !CanDownload) return;

        IsDownloading = true;
        DownloadProgress = 0;
        DownloadedBakPath = null;
        _downloadCts = new CancellationTokenSource();

        try
        {
            StatusMessage = "Requesting download URL...";

            // Step 1: Get the presigned download URL from the server
            var request = new SupportDatabaseDownloadRequest
            {
                AccountName = SelectedBackup.AccountName,
                ContainerName = SelectedBackup.Container,
                BlobName = SelectedBackup.BlobName
            };

            // PostObjectAsync returns null for any failure it catches, so this one check covers
            // HTTP errors, exceptions and a missing URL.
            var response = await PostObjectAsync<SupportDatabaseDownloadRequest, SupportDatabaseDownloadResponse>("/api/support/databases/download-url", request);
            if (response == null || string.IsNullOrEmpty(response.DownloadUrl))
            {
                StatusMessage = "Failed to get download URL from server.";
                // Returning early still runs the finally block, which clears IsDownloading and
                // disposes the token source.
                return;
            }

            // Step 2: Download the file from blob storage via presigned URL
            StatusMessage = $"Downloading {SelectedBackup.FileName} ({SelectedBackup.SizeDisplay})...";

            var tempDir = Path.Combine(Path.GetTempPath(), "AlveTro", "SupportRestore");
            // CreateDirectory does nothing if the folder already exists.
            Directory.CreateDirectory(tempDir);

            // The archive is saved under the backup's own file name. FileMode.Create in
            // DownloadFileAsync overwrites an earlier copy.
            var zipPath = Path.Combine(tempDir, SelectedBackup.FileName);

            await DownloadFileAsync(response.DownloadUrl, zipPath, _downloadCts.Token);

            // This catches a cancel that arrives after the last read finished without throwing. A
            // cancel during a read surfaces as OperationCanceledException instead.
            if (_downloadCts.Token.IsCancellationRequested)
            {
                StatusMessage = "Download cancelled.";
                return;
            }

            // Step 3: Extract .bak from the zip
            StatusMessage = "Extracting backup file...";
            var bakPath = ExtractBakFromZip(zipPath, tempDir);

            if (bakPath == null)
            {
                // An archive without a .bak entry is left on disk in the temp folder.
                StatusMessage = "No .bak file found in the downloaded archive.";
                return;
            }

            DownloadedBakPath = bakPath;
            StatusMessage = $"Downloaded to: {bakPath}\nUse 'Restore Database' to restore this backup.";
            _logger.LogInformation("Support database downloaded: {BakPath} from {BlobName}", bakPath, SelectedBackup.BlobName);

            // Clean up zip
            try { File.Delete(zipPath); } catch { }
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "Download cancelled.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to download support database");
            StatusMessage = $"Error: {ex.Message}";
        }
        finally
        {
            IsDownloading = false;
            _downloadCts?.Dispose();
            _downloadCts = null;
        }
    }

    /// <summary>
    ///     Determines whether the CancelDownload command can execute
    /// </summary>
    public bool CanExecuteCancelDownload()
    {
        return IsDownloading;
    }

    /// <summary>
    ///     Cancels an in-progress backup download
    /// </summary>
    [Command]
    public void CancelDownload()
    {
        // Cancelling only signals the token. DownloadAsync then reports the cancel and resets the
        // flags when its awaits observe it.
        _downloadCts?.Cancel();
        StatusMessage = "Cancelling download...";
    }

    /// <summary>
    /// This resolves the absolute URL through the API client, uses a fresh client with a
    /// five-minute timeout, applies SupportMachineAuth and posts the request as Newtonsoft JSON. A
    /// success status is deserialized into TResponse. A non-success status is logged as a warning,
    /// and an exception is logged as an error. In both of those cases the method returns null.
    /// </summary>
    private async Task<TResponse?> PostObjectAsync<TRequest, TResponse>(string relativeUrl, TRequest request) where TRequest : class where TResponse : class
    {
        try
        {
            var serverUrl = await _apiClientService.GetServerUrlAsync(relativeUrl);
            using var client = _httpClientFactory.CreateClient();
            client.Timeout = TimeSpan.FromMinutes(5);

            AlveTro.Services.SupportMachineAuth.AddTo(client);
            var json = Newtonsoft.Json.JsonConvert.SerializeObject(request);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var response = await client.PostAsync(serverUrl, content);

            if (response.IsSuccessStatusCode)
            {
                var contentString = await response.Content.ReadAsStringAsync();
                return Newtonsoft.Json.JsonConvert.DeserializeObject<TResponse>(contentString);
            }

            _logger.LogWarning("POST {Url} returned {StatusCode}", relativeUrl, response.StatusCode);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed POST to {Url}", relativeUrl);
        }

        return default;
    }

    private async Task DownloadFileAsync(string url, string destPath, CancellationToken ct)
    {
        using var client = _httpClientFactory.CreateClient();
        client.Timeout = TimeSpan.FromMinutes(30);

        // ResponseHeadersRead returns once the headers arrive, so the body is streamed to disk
        // rather than buffered in memory.
        using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        // A non-success status throws here, and the generic catch in DownloadAsync reports it.
        response.EnsureSuccessStatusCode();

        var totalBytes = response.Content.Headers.ContentLength;
        long bytesRead = 0;

        await using var contentStream = await response.Content.ReadAsStreamAsync(ct);
        await using var fileStream = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true);

        var buffer = new byte[81920];
        int read;
        while ((read = await contentStream.ReadAsync(buffer, ct)) > 0)
        {
            await fileStream.WriteAsync(buffer.AsMemory(0, read), ct);
            bytesRead += read;

            // Progress updates only when the server sends a positive Content-Length. For example,
            // 40,960,000 of 102,400,000 bytes gives 40. Without a length it stays at 0 until the
            // final assignment.
            if (totalBytes.HasValue && totalBytes.Value > 0)
            {
                DownloadProgress = (double)bytesRead / totalBytes.Value * 100;
            }
        }

        DownloadProgress = 100;
    }

    private static string? ExtractBakFromZip(string zipPath, string extractDir)
    {
        using var archive = ZipFile.OpenRead(zipPath);

        // Entry.Name is the file-name part of the entry, so a .bak inside a folder in the archive
        // is written flat into extractDir. Only the first match is used.
        var bakEntry = archive.Entries.FirstOrDefault(e =>
            e.Name.EndsWith(".bak", StringComparison.OrdinalIgnoreCase));

        if (bakEntry == null)
        {
            return null;
        }

        var destPath = Path.Combine(extractDir, bakEntry.Name);
        // Passing true overwrites a .bak of the same name left by an earlier download.
        bakEntry.ExtractToFile(destPath, true);
        return destPath;
    }

    public void OnClose(CancelEventArgs e)
    {
        // Closing the document cancels any running download. The close itself is never cancelled,
        // because e is left untouched.
        _downloadCts?.Cancel();
    }

    public void OnDestroy()
    {
    }
}
