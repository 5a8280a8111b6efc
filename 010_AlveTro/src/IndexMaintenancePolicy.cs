/// <summary>
/// The final choice of which fragmented indexes the optimization rebuilds, kept free of database
/// access. It applies the same thresholds as the fragmentation query in DatabaseCleanupService
/// (more than 30% fragmented, at least 1000 pages, named, not on a sys table), so changing the
/// thresholds means editing both.
/// </summary>
public static class IndexMaintenancePolicy
{
    private const decimal MinimumFragmentationPercent = 30m;
    private const long MinimumPageCount = 1000;

    /// <summary>
    /// The candidates worth rebuilding, most fragmented first.
    /// </summary>
    public static List<FragmentedIndex> SelectCandidates(IEnumerable<FragmentedIndex>? candidates)
    {
        return (candidates ?? [])
            .Where(index => index.FragmentationPercent > MinimumFragmentationPercent
                && index.PageCount >= MinimumPageCount
                && !string.IsNullOrEmpty(index.IndexName)
                && !index.TableName.Split('.').Last().StartsWith("sys", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(index => index.FragmentationPercent)
            .ToList();
    }
}
