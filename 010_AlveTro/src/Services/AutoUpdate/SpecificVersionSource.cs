using Microsoft.Extensions.Logging;
using Velopack;
using Velopack.Logging;
using Velopack.Sources;

namespace AlveTro.Services.AutoUpdate;

/// <summary>
/// Wraps an update source to only return a specific version in the release feed.
/// This prevents Velopack from downloading newer versions.
/// </summary>
internal class SpecificVersionSource : IUpdateSource
{
    private readonly IUpdateSource _baseSource;
    private readonly string _targetVersion;
    private readonly ILogger? _logger;

    public SpecificVersionSource(IUpdateSource baseSource, string targetVersion, ILogger? logger)
    {
        _baseSource = baseSource ?? throw new ArgumentNullException(nameof(baseSource));
        _targetVersion = targetVersion ?? throw new ArgumentNullException(nameof(targetVersion));
        _logger = logger;
    }

    /// <summary>
    /// Returns at most one asset whose version string equals the target, preferring a full package
    /// over a delta. An empty feed
    /// comes back when the base feed is empty or lacks the target, so the updater finds nothing to
    /// install rather than a newer release.
    /// </summary>
    public async Task<VelopackAssetFeed> GetReleaseFeed(
        IVelopackLogger logger,
        string? channel = null,
        string? stagingId = null,
        Guid? latestLocalRelease = null,
        VelopackAsset? latestRemoteRelease = null)
    {
        try
        {
            _logger?.LogInformation("Fetching release feed for channel: {Channel}", channel);

            // Get the full feed from base source
            var fullFeed = await _baseSource.GetReleaseFeed(
                logger,
                channel,
                stagingId ?? string.Empty,
                latestLocalRelease,
                latestRemoteRelease);

            // A null feed, null assets and zero assets all give the same empty feed.
            if (fullFeed == null || fullFeed.Assets == null || fullFeed.Assets.Length == 0)
            {
                _logger?.LogWarning("No assets found in release feed");
                return new VelopackAssetFeed { Assets = Array.Empty<VelopackAsset>() };
            }

            _logger?.LogInformation("Found {AssetCount} assets in feed. Filtering for version {TargetVersion}",
                fullFeed.Assets.Length, _targetVersion);

            // Filter to only the specific version
            var specificVersion = fullFeed.Assets
                .Where(a => a.Version != null && a.Version.ToString() == _targetVersion)
                .OrderBy(a => a.Type == VelopackAssetType.Full ? 0 : 1)
                .FirstOrDefault();

            // Matching is ordinal string equality on Version.ToString(), so the target must be
            // written exactly as the feed's versions print.
            if (specificVersion == null)
            {
                _logger?.LogWarning("Version {TargetVersion} not found in release feed. Available versions: {AvailableVersions}",
                    _targetVersion, string.Join(", ", fullFeed.Assets.Select(a => a.Version?.ToString() ?? "unknown")));
                return new VelopackAssetFeed { Assets = Array.Empty<VelopackAsset>() };
            }

            _logger?.LogInformation("Found target version {TargetVersion}. Type: {Type}, FileName: {FileName}",
                _targetVersion, specificVersion.Type, specificVersion.FileName);

            // Return feed with only the specific version
            return new VelopackAssetFeed { Assets = new VelopackAsset[] { specificVersion } };
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error filtering release feed for version {TargetVersion}", _targetVersion);
            // Rethrown after logging so the caller still sees the failure.
            throw;
        }
    }

    public async Task DownloadReleaseEntry(
        IVelopackLogger logger,
        VelopackAsset releaseEntry,
        string localFile,
        Action<int> progress,
        CancellationToken cancelToken = default)
    {
        _logger?.LogInformation("Downloading release entry: {FileName} to {LocalFile}",
            releaseEntry.FileName, localFile);

        // Downloads are not filtered; the asset chosen from the feed above is passed straight
        // through.
        await _baseSource.DownloadReleaseEntry(logger, releaseEntry, localFile, progress, cancelToken);
    }
}
