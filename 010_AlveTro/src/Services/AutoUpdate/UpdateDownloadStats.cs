namespace AlveTro.Services.AutoUpdate;

/// <summary>
/// Accumulates what an update actually downloaded, for the diagnosis report, telling delta
/// packages apart from full packages.
/// </summary>
public sealed class UpdateDownloadStats
{
    /// <summary>
    /// One lock covers all five counters, so concurrent Record calls do not lose increments.
    /// </summary>
    private readonly object _gate = new();

    public enum PackageKind { Other, Delta, Full }

    public long TotalBytes { get; private set; }
    public long ElapsedMs { get; private set; }
    public int DeltaFiles { get; private set; }
    public int FullFiles { get; private set; }
    public int OtherFiles { get; private set; }

    /// <summary>True when any package (delta or full) was pulled during the attempt.</summary>
    public bool AnyPackageDownloaded => DeltaFiles + FullFiles > 0;

    /// <summary>True when the attempt used the delta path and pulled no full package at all.</summary>
    public bool WasDelta => DeltaFiles > 0 && FullFiles == 0;

    public void Reset()
    {
        lock (_gate)
        {
            TotalBytes = 0;
            ElapsedMs = 0;
            DeltaFiles = 0;
            FullFiles = 0;
            OtherFiles = 0;
        }
    }

    public void Record(string? url, long bytes, long elapsedMs)
    {
        // Classification is pure and runs outside the lock.
        var kind = Classify(url);
        lock (_gate)
        {
            TotalBytes += bytes;
            // Per-file times are summed, so overlapping downloads add up to more than wall time.
            ElapsedMs += elapsedMs;
            switch (kind)
            {
                case PackageKind.Delta: DeltaFiles++; break;
                case PackageKind.Full: FullFiles++; break;
                // Null or empty URLs land here too.
                default: OtherFiles++; break;
            }
        }
    }

    /// <summary>
    /// Classifies a download by its package file name: <c>-delta.nupkg</c>,
    /// <c>-full.nupkg</c>, or anything else (RELEASES manifest, etc). The query string is
    /// stripped first.
    /// </summary>
    public static PackageKind Classify(string? url)
    {
        if (string.IsNullOrEmpty(url))
        {
            return PackageKind.Other;
        }

        var path = url;
        // Query stripped first: "…/App-1.2.0-delta.nupkg?sig=abc" becomes "App-1.2.0-delta.nupkg",
        // which counts as Delta.
        var query = path.IndexOf('?');
        if (query >= 0)
        {
            path = path[..query];
        }

        // Backslashes are normalized so either separator yields the file name. Suffix matching
        // ignores case.
        var fileName = Path.GetFileName(path.Replace('\\', '/'));
        if (fileName.EndsWith("-delta.nupkg", StringComparison.OrdinalIgnoreCase))
        {
            return PackageKind.Delta;
        }

        if (fileName.EndsWith("-full.nupkg", StringComparison.OrdinalIgnoreCase))
        {
            return PackageKind.Full;
        }

        return PackageKind.Other;
    }
}
