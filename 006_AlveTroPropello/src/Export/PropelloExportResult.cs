namespace AlveTro.Propello.Export;

/// <summary>What a finished run produced, shown for the operator to confirm.</summary>
public sealed record PropelloExportResult(
    string FilePath,
    long Bytes,
    DateTimeOffset ReportedAtUtc,
    bool AlertDeleted,
    PropelloViewInfo View);

/// <summary>
/// The GlobalView the export landed in and what the pass had to do to make
/// it right: whether it was created, its columns, and the columns added and
/// removed.
/// </summary>
public sealed record PropelloViewInfo(
    string ViewName,
    string ViewId,
    bool Created,
    IReadOnlyList<string> Columns,
    IReadOnlyList<string> ColumnsAdded,
    IReadOnlyList<string> ColumnsRemoved)
{
    /// <summary>
    /// True when the pass touched the column set at all. Reordering alone does not count, since
    /// only the added and removed lists are checked.
    /// </summary>
    public bool ColumnsChanged => ColumnsAdded.Count > 0 || ColumnsRemoved.Count > 0;
}
