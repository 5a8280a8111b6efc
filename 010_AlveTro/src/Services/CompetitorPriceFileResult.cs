namespace AlveTro.Services;

/// <summary>
/// Everything <see cref="CompetitorPriceFileReader"/> can report back about one import file.
/// </summary>
/// <remarks>
/// Kept apart from the reader itself so the log writer can work with a plain result rather than
/// a live spreadsheet or stream.
/// 
/// A file does not have to supply every competitor. <see cref="MappedColumns"/> holds what the
/// header actually offered, and <see cref="ColumnsToUpdate"/> is the subset with usable values -
/// so a file with just a Comp1 column updates Comp1 and leaves the other four alone.
/// </remarks>
internal sealed record CompetitorPriceFileResult
{
    /// <summary>
    /// False when the file could not be read - it is empty, has no SKU column, repeats a column
    /// or contains no competitor price column. <see cref="FailureReason"/> holds the explanation.
    /// </summary>
    public bool Success { get; init; }

    /// <summary>
    /// Set only by Failure; on success it stays null.
    /// </summary>
    public string? FailureReason { get; init; }

    /// <summary>
    /// The source file. Stored so the log can name exactly which file an import came from.
    /// </summary>
    public string FilePath { get; init; } = "";

    /// <summary>
    /// One entry per distinct SKU, in file order. The last occurrence wins when a SKU is repeated.
    /// </summary>
    public IReadOnlyList<CompetitorPriceRow> Rows { get; init; } = Array.Empty<CompetitorPriceRow>();

    /// <summary>
    /// Whether each competitor column was present in the file, in the same order as
    /// <see cref="CompetitorPriceFileReader.CompHeaders"/>.
    /// </summary>
    public bool[] MappedColumns { get; init; } = new bool[CompetitorPriceFileReader.CompLevels];

    /// <summary>
    /// How many parsed SKU rows carry a value for each competitor level.
    /// </summary>
    public int[] ValueCounts { get; init; } = new int[CompetitorPriceFileReader.CompLevels];

    /// <summary>
    /// Levels that will be updated - those with at least one value. A column with no usable
    /// values is treated as if it were not supplied.
    /// </summary>
    public bool[] ColumnsToUpdate => Enumerable.Range(0, CompetitorPriceFileReader.CompLevels)
        .Select(i => ValueCounts[i] > 0)
        .ToArray();

    /// <summary>
    /// False when every column was present but held only blank or invalid cells, even though
    /// Success is true.
    /// </summary>
    public bool HasAnyValues => ValueCounts.Any(c => c > 0);

    /// <summary>
    /// Header text the file contained that this version does not understand.
    /// </summary>
    public IReadOnlyList<string> IgnoredHeaders { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Every problem found while reading, in file order.
    /// </summary>
    public IReadOnlyList<CompetitorPriceIssue> Issues { get; init; } = Array.Empty<CompetitorPriceIssue>();

    /// <summary>
    /// Counts for the log and the result message.
    /// </summary>
    public int DataRowCount { get; init; }

    /// <summary>
    /// Counts rows with content but no SKU; fully empty rows are not included.
    /// </summary>
    public int BlankSkuCount { get; init; }

    /// <summary>
    /// Counts each extra occurrence: a SKU appearing three times adds two.
    /// </summary>
    public int DuplicateSkuCount { get; init; }

    /// <summary>
    /// Counts blank cells only in mapped Comp columns, not in unmapped or ignored ones.
    /// </summary>
    public int EmptyValueCount { get; init; }

    public int InvalidValueCount { get; init; }

    /// <summary>
    /// Convenience constructor for the failure case.
    /// </summary>
    public static CompetitorPriceFileResult Failure(string filePath, string reason)
    {
        // A failed result keeps the default empty Rows and zero-filled arrays, so readers never
        // meet null collections.
        return new CompetitorPriceFileResult
        {
            Success = false,
            FailureReason = reason,
            FilePath = filePath,
        };
    }
}
