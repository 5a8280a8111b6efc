using System.Collections.Generic;

namespace AlveTro.DataImport.Models.FileImport;

/// <summary>
/// Represents one expected column from a source file, plus how to map it
/// to a destination table column.
/// </summary>
public class ImportColumnDefinition
{
    /// <summary>
    /// The exact header text as it appears in the source file (before cleaning).
    /// </summary>
    public required string SourceName { get; init; }

    /// <summary>
    /// Explicit SQL destination column name.
    /// If null, the SourceName is cleaned using the cleaning rules.
    /// </summary>
    public string SqlColumnName { get; init; }

    /// <summary>
    /// Position in the source file (0-based).
    /// </summary>
    public int Ordinal { get; init; }

    /// <summary>
    /// True for the rolling-history date columns.
    /// </summary>
    public bool IsHistoryColumn { get; init; }

    /// <summary>
    /// For history columns: the index used in the fallback column name.
    /// </summary>
    public int HistoryIndex { get; init; }

    /// <summary>
    /// Whether the column is required.
    /// </summary>
    public bool IsRequired { get; init; } = false;

    /// <summary>
    /// Additional header spellings that should be accepted for this column.
    /// </summary>
    public IReadOnlyList<string> Aliases { get; init; } = [];

    /// <summary>
    /// Optional semantic hint for the column.
    /// </summary>
    public string SemanticType { get; init; }

    /// <summary>
    /// Returns the effective SQL column name, using the explicit override
    /// or falling back to the configured cleaning rules applied to SourceName.
    /// </summary>
    public string GetEffectiveSqlColumnName(ColumnCleaningRules rules)
    {
        // An explicit name wins even for history columns.
        if (!string.IsNullOrEmpty(SqlColumnName))
            return SqlColumnName;

        // Unnamed history columns become "H" plus HistoryIndex, e.g. index 3 gives "H3",
        // independent of the cleaning rules.
        if (IsHistoryColumn)
            return $"H{HistoryIndex}"; // fallback if nobody named it explicitly

        // Null rules here would throw; the definition supplies a default set of rules.
        return rules.Clean(SourceName);
    }
}
