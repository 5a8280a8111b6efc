namespace AlveTro.Services;

/// <summary>How many rows out of the total in Staging.MainFileData use each competitor-price field.</summary>
internal sealed record CompetitorPriceFieldUsage
{
    /// <summary>
    /// Divisor for the per-field counts; a zero here means nothing was staged, and every
    /// RowsWithValue entry is then zero as well.
    /// </summary>
    public long TotalRows { get; init; }

    /// <summary>HO (55-56), NV (57-58), TX (59-60), CA (61-62), CO (63-64): rows in MainFileData where the field is non-null AND non-empty-after-trim.</summary>
    public long[] RowsWithValue { get; init; } = new long[5] { 0, 0, 0, 0, 0 };

    /// <summary>
    /// A new instance on every read, so callers never share one RowsWithValue array.
    /// </summary>
    internal static CompetitorPriceFieldUsage Empty => new();
}

/// <summary>
/// Flat per-column counts, one property per competitor field, which suits a single SQL result row;
/// Level1..Level5 map in order onto RowsWithValue[0..4].
/// </summary>
internal sealed class CompetitorPriceUsageRow
{
    public long TotalRows { get; set; }
    public long Level1 { get; set; }
    public long Level2 { get; set; }
    public long Level3 { get; set; }
    public long Level4 { get; set; }
    public long Level5 { get; set; }
}

internal sealed record CompetitorPriceImportResult
{
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }

    /// <summary>DISTINCT SKUs submitted to the sproc.</summary>
    public int SkusSubmitted { get; init; }

    /// <summary>Of those, how many existed in Main so the sproc had rows to update.</summary>
    public int SkusApplied { get; init; }

    /// <summary>Staging.MainData_Stores rows updated (can exceed SkusApplied - one row per Store_No under a given SKU).</summary>
    public int StoreRowsUpdated { get; init; }

    /// <summary>LEVEL_1..LEVEL_5 values actually modified, named per the actual column (so a reader knows whether ESTIMATED_COST, vs MARGIN_PER etc.).</summary>
    public IReadOnlyList<(string columnName, int count)> MainTableRowsUpdated { get; init; } = Array.Empty<(string, int)>();

    /// <summary>Which LEVEL_N columns had at least one cell cleared to '' because some rep's added-column carried a blank value over an existing competitor price (see MD_UploadMainCompetitorPriceFile's clear step).</summary>
    public bool[] ClearedLevels { get; init; } = new bool[5];

    /// <summary>Named per resolved column, same shape as MainTableRowsUpdated.</summary>
    public IReadOnlyList<(string columnName, int count)> ClearedRows { get; init; } = Array.Empty<(string, int)>();

    /// <summary>SKUs in the uploaded file that did not exist in Main - sent here verbatim so the diagnostic log can list them without re-parsing the source file.</summary>
    public IReadOnlyList<string> UnmatchedSkus { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Derived from UnmatchedSkus, so it always matches that list's length and cannot be set on its
    /// own.
    /// </summary>
    public int UnmatchedSkuCount => UnmatchedSkus.Count;

    /// <summary>True iff at least one LEVEL_N column had cells cleared to '' (see MD_UploadMainCompetitorPriceFile's clear step).</summary>
    public bool AnyLevelCleared => ClearedLevels.Any(c => c);

    /// <summary>
    /// Null when no log file path was set, including every result built by Failure.
    /// </summary>
    public string? LogFilePath { get; init; }

    /// <summary>
    /// Leaves every count at zero and every list empty, so a failed import can be reported through
    /// the same properties as a successful one.
    /// </summary>
    public static CompetitorPriceImportResult Failure(string message) => new() { Success = false, ErrorMessage = message };
}
