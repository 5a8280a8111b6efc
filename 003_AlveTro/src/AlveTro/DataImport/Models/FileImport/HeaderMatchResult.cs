using System.Collections.Generic;

namespace AlveTro.DataImport.Models.FileImport;

/// <summary>
/// Outcome of matching file headers against the definition's columns.
/// </summary>
public class HeaderMatchResult
{
    /// <summary>True if enough columns matched to proceed with import.</summary>
    public bool IsValid { get; init; }

    /// <summary>How many source columns were matched to destination columns.</summary>
    public int MatchCount { get; init; }

    /// <summary>The threshold that was required to pass.</summary>
    public int ExpectedCount { get; init; }

    /// <summary>
    /// Full ordered list of resolved column names.
    /// </summary>
    public required List<string> ResolvedHeaders { get; init; }

    /// <summary>
    /// Column names that could not be matched to any source column.
    /// </summary>
    public required List<string> UnmatchedDefinitionColumns { get; init; }

    /// <summary>
    /// Source columns that did not match any definition.
    /// </summary>
    public required List<string> ExtraFileColumns { get; init; }

    /// <summary>
    /// Human-readable summary, suitable for logging.
    /// </summary>
    public string ReportText { get; init; }
}
