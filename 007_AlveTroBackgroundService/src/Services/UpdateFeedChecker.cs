using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

using Microsoft.Extensions.Logging;

namespace AlveTro.BackgroundService.Services;

/// <summary>
/// The outcome of one update-feed check.
/// </summary>
/// <param name="IsNewerAvailable">A full release newer than the installed version exists.</param>
/// <param name="LatestVersion">
/// The newest full release on the feed, for the log line; <c>null</c> when none could be read.
/// </param>
/// <param name="Indeterminate">
/// True when the feed could not be read or parsed. Kept as its own state rather than folded into
/// "not newer", so a caller can tell the two apart.
/// </param>
public readonly record struct UpdateAvailability(
    bool IsNewerAvailable,
    string? LatestVersion,
    bool Indeterminate);

/// <summary>
/// Whether a newer full release than the one on disk has been published — read straight from the public
/// update feed, <c>releases.{channel}.json</c>, with a cache-busting query and no-cache headers.
/// </summary>
public sealed class UpdateFeedChecker
{
    private const string BaseUrl = "https://updates.example/autoupdate";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    private readonly ILogger<UpdateFeedChecker> logger;

    public UpdateFeedChecker(ILogger<UpdateFeedChecker> logger) => this.logger = logger;

    public async Task<UpdateAvailability> CheckAsync(string channel, string? installedVersion, CancellationToken ct)
    {
        // The ticks make every URL unique, so caches along the way can't serve an older index.
        var url = BuildFeedUrl(channel, DateTime.UtcNow.Ticks);

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.CacheControl = new CacheControlHeaderValue
            {
                NoCache = true,
                NoStore = true,
                MaxAge = TimeSpan.Zero
            };
            request.Headers.Pragma.ParseAdd("no-cache");

            using var response = await Http.SendAsync(request, ct).ConfigureAwait(false);
            // A non-success status throws. The catch below then reports the result as
            // indeterminate, not "not newer".
            response.EnsureSuccessStatusCode();

            var json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            var latest = ParseLatestFullVersion(json);

            if (string.IsNullOrWhiteSpace(latest))
            {
                logger.LogDebug("Update feed {Url} had no parseable full-release version.", url);
                // A feed that was read but lists no usable full release is also indeterminate.
                return new UpdateAvailability(false, null, Indeterminate: true);
            }

            var newer = IsNewer(latest, installedVersion);
            logger.LogInformation("Update feed check: latest={Latest} installed={Installed} newer={Newer}",
                latest,
                installedVersion ?? "(unknown)",
                newer);
            return new UpdateAvailability(newer, latest, Indeterminate: false);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Update feed check failed for {Url}; treating as indeterminate.", url);
            return new UpdateAvailability(false, null, Indeterminate: true);
        }
    }

    public static string BuildFeedUrl(string channel, long ticks) =>
        $"{BaseUrl}/releases.{channel}.json?_vt={ticks}";

    /// <summary>
    /// The newest full-release version in a releases index, or <c>null</c> if there isn't one.
    /// </summary>
    public static string? ParseLatestFullVersion(string json)
    {
        // Malformed JSON throws here. Inside CheckAsync this becomes an indeterminate result.
        using var doc = JsonDocument.Parse(json);

        if (!doc.RootElement.TryGetProperty("Assets", out var assets) ||
            assets.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        string? best = null;

        foreach (var asset in assets.EnumerateArray())
        {
            // An asset without a string "Type" counts as Full; any other type is skipped.
            if (asset.TryGetProperty("Type", out var type) &&
                type.ValueKind == JsonValueKind.String &&
                !string.Equals(type.GetString(), "Full", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (!asset.TryGetProperty("Version", out var version) ||
                version.ValueKind != JsonValueKind.String)
            {
                continue;
            }

            var v = version.GetString();
            if (string.IsNullOrWhiteSpace(v)) continue;

            // The first usable version becomes the starting best. A later one replaces it only if
            // strictly newer, so among equal versions the earliest is kept.
            if (best == null || IsNewer(v, best))
                best = v;
        }

        return best;
    }

    /// <summary>
    /// Compares the dotted numeric cores of two versions, field by field. A field that is missing or not an
    /// integer makes the versions compare as equal, so the candidate is not newer.
    /// A blank baseline (no installed version known) is treated as older — the candidate is newer.
    /// </summary>
    public static bool IsNewer(string? candidate, string? baseline)
    {
        // A blank baseline reports newer whatever the candidate is.
        if (string.IsNullOrWhiteSpace(baseline))
            return true;

        return Compare(candidate, baseline) > 0;
    }

    private static int Compare(string? a, string? b)
    {
        var aCore = CoreOf(a);
        var bCore = CoreOf(b);

        var aParts = aCore.Split('.');
        var bParts = bCore.Split('.');
        // With different field counts, the missing field fails TryInt and the whole comparison
        // returns 0. So 1.2 and 1.2.1 compare as equal, and neither is newer.
        var count = Math.Max(aParts.Length, bParts.Length);

        for (var i = 0; i < count; i++)
        {
            // A field that doesn't parse as an integer is a malformed version — report not-newer rather than
            // treating `3.abc` as `3.0`.
            if (!TryInt(aParts, i, out var x) || !TryInt(bParts, i, out var y))
            {
                return 0;
            }

            // In the third field only, a negative value has 65536 added before comparing. For
            // example, -1 becomes 65535 and so ranks above 100.
            if (i == 2)
            {
                if (x < 0) x += 65536;
                if (y < 0) y += 65536;
            }

            if (x != y)
                return x.CompareTo(y);
        }

        return 0;
    }

    /// <summary>
    /// The dotted numeric core of a version — everything before the first '-', '+' or space.
    /// </summary>
    private static string CoreOf(string? version) =>
        version!.Split('-', '+', ' ')[0];

    // False when the field is missing or not an integer, so the caller can reject the whole version.
    internal static bool TryInt(string[] parts, int index, out int value)
    {
        value = 0;
        // int.TryParse accepts a leading sign, which is how a negative third field reaches the
        // comparison.
        return index < parts.Length && int.TryParse(parts[index], out value);
    }
}
