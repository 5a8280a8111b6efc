namespace AlveTro.Propello.Timing;

/// <summary>
/// The operations <see cref="ITimingHistory"/> learns, and the seed a fresh machine starts
/// from.
/// </summary>
public static class TimingKeys
{
    /// <summary>
    /// These strings are the keys in the persisted JSON, so renaming one orphans its recorded
    /// history.
    /// </summary>
    public const string Export = "export";
    public const string PushAdd = "push.add";
    public const string PushSave = "push.save";

    /// <summary>'N items' / item+supplier list — the enrichment paging.</summary>
    public const string ItemList = "push.items";

    /// <summary>Supplier-costs list and product price/tax history: bounded batches of SKUs, so the largest unit.</summary>
    public const string ItemSearch = "push.search";

    /// <summary>
    /// Returned unscaled by Estimate only while no history exists; after the first sample the
    /// estimate is the median rate times units.
    /// </summary>
    public static readonly TimeSpan ExportSeed = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan ItemListSeed = TimeSpan.FromSeconds(90);

    /// <summary>~60 ms per row, never below five seconds.</summary>
    public static TimeSpan PushAddSeed(int items) =>
        TimeSpan.FromSeconds(Math.Max(5, items * 0.06));

    /// <summary>~42 ms per row, never below five seconds.</summary>
    public static TimeSpan PushSaveSeed(int rows) =>
        TimeSpan.FromSeconds(Math.Max(5, rows * 0.042));

    /// <summary>0.4 s a SKU, never below one second.</summary>
    public static TimeSpan ItemSearchSeed(int skus) =>
        TimeSpan.FromSeconds(Math.Max(1, skus * 0.4));
}
