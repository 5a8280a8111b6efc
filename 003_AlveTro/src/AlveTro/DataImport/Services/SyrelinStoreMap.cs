namespace AlveTro.DataImport.Services;

/// <summary>
/// Result summary for one Syrelin export - success flag, exception and message.
/// </summary>
public class SyrelinExportResultModel
{
    public bool Success { get; set; }
    public Exception? Exception { get; set; }
    public string Message { get; set; } = string.Empty;
}

/// <summary>
/// One PosStore/SybefenStore pair with its row count - input to SyrelinStoreMap.Build.
/// </summary>
public sealed class SyrelinStorePair
{
    public string PosStoreNumber { get; set; } = string.Empty;
    public int SybefenStoreNumber { get; set; }
    public long Rows { get; set; }
}

/// <summary>
/// One PosStore with its winning SybefenStoreNumber, the winner's row count and the rows
/// of the other Sybefen stores claiming the same PosStore.
/// </summary>
public sealed class SyrelinStoreMapEntry
{
    public string PosStoreNumber { get; init; } = string.Empty;
    public int SybefenStoreNumber { get; init; }
    public long MainRows { get; init; }
    public long StrayRows { get; init; }
}

/// <summary>
/// Counts of store-manager changes by kind.
/// </summary>
public sealed class SyrelinStoreManagerChanges
{
    public int Moved { get; set; }
    public int Filled { get; set; }
    public int Added { get; set; }
    public int Retired { get; set; }

    public int Total => Moved + Filled + Added + Retired;
}

/// <summary>
/// Counts from a store-manager table repair: names cleared and twin rows retired.
/// </summary>
public sealed class SyrelinStoreManagerRepair
{
    public int NamesCleared { get; set; }
    public int TwinsRetired { get; set; }

    public int Total => NamesCleared + TwinsRetired;
}

/// <summary>
/// Pure map builder: consolidates the PosStore<->SybefenStore pairs into one entry per
/// PosStore, resolving the collision of two Sybefen stores claiming the same PosStore by
/// the larger row mass (ties go to the higher Sybefen store number). Sybefen stores won by more
/// than one PosStore are left out of the entries and listed as ambiguous. Sorted by
/// PosStore number for a stable read order.
/// </summary>
public sealed class SyrelinStoreMap
{
    public IReadOnlyList<SyrelinStoreMapEntry> Entries { get; private init; } = Array.Empty<SyrelinStoreMapEntry>();
    public IReadOnlyList<int> AmbiguousSybefenNumbers { get; private init; } = Array.Empty<int>();

    public static SyrelinStoreMap Build(IEnumerable<SyrelinStorePair> pairs)
    {
        // Pairs with a blank PosStore, a non-positive Sybefen number or no rows are discarded before
        // grouping and count toward neither MainRows nor StrayRows.
        var pairList = pairs
            .Where(p => !string.IsNullOrWhiteSpace(p.PosStoreNumber) && p.SybefenStoreNumber > 0 && p.Rows > 0)
            .ToList();
        var entries = pairList
            .GroupBy(p => p.PosStoreNumber.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(g =>
            {
                // Example: Sybefen 101 with 500 rows and Sybefen 205 with 500 rows tie, so 205 wins; with
                // 300 and 200 rows, MainRows is 300 and StrayRows 200.
                var main = g
                    .OrderByDescending(p => p.Rows)
                    .ThenByDescending(p => p.SybefenStoreNumber)
                    .First();
                return new SyrelinStoreMapEntry
                {
                    PosStoreNumber = g.Key,
                    SybefenStoreNumber = main.SybefenStoreNumber,
                    MainRows = main.Rows,
                    StrayRows = g.Sum(p => p.Rows) - main.Rows
                };
            })
            .ToList();
        // An Sybefen store that wins two or more PosStores is dropped from Entries entirely, not just
        // for the losing PosStore, so every entry left maps to a unique Sybefen number.
        var ambiguous = entries
            .GroupBy(e => e.SybefenStoreNumber)
            .Where(g => g.Count() > 1)
            .Select(g => g.Key)
            .OrderBy(a => a)
            .ToList();
        return new SyrelinStoreMap
        {
            Entries = entries
                .Where(e => !ambiguous.Contains(e.SybefenStoreNumber))
                .OrderBy(e => int.TryParse(e.PosStoreNumber, out var n) ? n : int.MaxValue)
                .ThenBy(e => e.PosStoreNumber, StringComparer.OrdinalIgnoreCase)
                .ToList(),
            AmbiguousSybefenNumbers = ambiguous
        };
    }
}
