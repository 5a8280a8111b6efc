using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Velopack.Sources;

namespace AlveTro.Services.AutoUpdate;

/// <summary>
/// <see cref="HttpClientFileDownloader"/> that keeps the update manifest from being served out
/// of a cache:
/// <list type="bullet">
/// <item><description>A <c>?_vt={ticks}</c> query string makes the URL unique per call, so it
/// cannot match a cached copy of an earlier feed.</description></item>
/// <item><description><c>Cache-Control: no-cache, no-store, max-age=0</c> plus
/// <c>Pragma: no-cache</c> ask CDNs and intermediaries not to serve a stored response.</description></item>
/// </list>
/// File downloads are timed and logged, and optionally recorded in <see cref="UpdateDownloadStats"/>.
/// </summary>
internal sealed class NoCacheFileDownloader : HttpClientFileDownloader
{
    /// <summary>Timing/logging sink for diagnosing slow updates.</summary>
    private readonly ILogger _logger;

    /// <summary>Download measurements for a diagnosis report (null = not collected).</summary>
    private readonly UpdateDownloadStats? _stats;

    public NoCacheFileDownloader(ILogger logger, UpdateDownloadStats? stats = null)
    {
        _logger = logger;
        _stats = stats;
    }

    /// <summary>
    /// Makes the URL unique per call so no cached copy can match it. Appends rather than
    /// relying on URI parsing.
    /// </summary>
    internal static string AppendCacheBust(string url, long ticks) =>
        url + (url.Contains('?') ? "&" : "?") + "_vt=" + ticks;

    /// <summary>
    /// The caller's headers with the no-store directives applied (these override any caller
    /// value for the same names).
    /// </summary>
    internal static IDictionary<string, string> WithNoCacheHeaders(IDictionary<string, string>? headers)
    {
        // Works on a copy, so the caller's dictionary is never modified. Null headers yield just
        // the two no-store entries.
        var combined = headers == null ? new Dictionary<string, string>() : new Dictionary<string, string>(headers);
        combined["Cache-Control"] = "no-cache, no-store, max-age=0";
        combined["Pragma"] = "no-cache";
        return combined;
    }

    public override Task<string> DownloadString(string url, IDictionary<string, string>? headers = null, double timeout = 30)
    {
        // Fresh ticks per call: "…/releases.json" with ticks 123 becomes
        // "…/releases.json?_vt=123". A URL that already has a query gets "&_vt=123" instead.
        var bust = AppendCacheBust(url, DateTime.UtcNow.Ticks);
        _logger.LogDebug("Fetching update manifest (cache-busted): {Url}", bust);
        return base.DownloadString(bust, WithNoCacheHeaders(headers), timeout);
    }

    public override async Task DownloadFile(
        string url,
        string targetFile,
        Action<int> progress,
        IDictionary<string, string>? headers = null,
        double timeout = 30,
        CancellationToken cancelToken = default)
    {
        // Package downloads keep their URL unchanged; only the manifest (above) is cache-busted.
        var sw = Stopwatch.StartNew();
        try
        {
            await base.DownloadFile(url, targetFile, progress, headers, timeout, cancelToken);
        }
        catch (Exception ex)
        {
            // A failed download is logged and rethrown before Record, so failures never reach the
            // stats.
            sw.Stop();
            _logger.LogWarning(ex, "Download failed after {ElapsedMs} ms: {Url}", sw.ElapsedMilliseconds, url);
            throw;
        }
        sw.Stop();

        long bytes = 0;
        // If the file cannot be sized, bytes stays 0 and the download is still counted.
        try { bytes = new FileInfo(targetFile).Length; } catch (Exception ex) { _logger.LogDebug(ex, "Could not size downloaded file {File}", targetFile); }

        _stats?.Record(url, bytes, sw.ElapsedMilliseconds);

        // Mbps = megabits per second (bits/1e6).
        var secs = Math.Max(sw.Elapsed.TotalSeconds, 0.001);
        // Example: 5,242,880 bytes in 2 s logs 5,120 KB and 5242880*8/2/1e6 ≈ 21.0 Mbps. Seconds
        // are floored at 1 ms so an instant download cannot divide by zero.
        _logger.LogInformation(
            "Downloaded {File}: {SizeKB:N0} KB in {ElapsedMs:N0} ms ({Mbps:N1} Mbps)",
            Path.GetFileName(targetFile), bytes / 1024.0, sw.ElapsedMilliseconds, bytes * 8.0 / secs / 1_000_000.0);
    }
}
