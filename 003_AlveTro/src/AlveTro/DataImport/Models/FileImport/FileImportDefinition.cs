using System.Collections.Generic;

namespace AlveTro.DataImport.Models.FileImport;

/// <summary>
/// Full description of a CSV/text file import.
/// One instance maps to one source file pattern and one destination table.
/// </summary>
public class FileImportDefinition
{
    /// <summary>
    /// Unique key used in log messages and status reporting.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>Search pattern used to locate the source file. Example: "Product*"</summary>
    public required string SearchPattern { get; init; }

    /// <summary>SQL table that data will be bulk-copied into.</summary>
    public required string ImportTableName { get; init; }

    /// <summary>Which reader strategy to use when opening this file.</summary>
    public required FileReaderType ReaderType { get; init; }

    /// <summary>
    /// Column delimiter.
    /// </summary>
    public char? Delimiter { get; init; }

    /// <summary>
    /// Number of leading rows to skip before the header row.
    /// </summary>
    public int SkipRows { get; init; } = 0;

    /// <summary>
    /// Whether the file contains a header row.
    /// </summary>
    public bool HasHeaderRow { get; init; } = true;

    /// <summary>
    /// Ordered list of column mappings. 
    /// </summary>
    public required List<ImportColumnDefinition> Columns { get; init; }

    /// <summary>
    /// All date format strings to try when parsing history columns (date-based SLU columns).
    /// </summary>
    public string[] HistoryDateFormats { get; init; }

    /// <summary>Column name cleaning rules.</summary>
    public ColumnCleaningRules CleaningRules { get; init; } = ColumnCleaningRules.Default;

    /// <summary>
    /// Minimum number of columns that must be successfully mapped before the import
    /// is considered valid.
    /// </summary>
    public int MinimumHeaderMatchCount { get; init; } = 190;

    /// <summary>
    /// Hard upper limit on history columns (date columns) that can map into
    /// destination table columns.
    /// </summary>
    public int MaxHistoryColumns { get; init; } = 26;

    /// <summary>
    /// Number of rows to accumulate before triggering SqlBulkCopy.
    /// </summary>
    public int BulkCopyBatchSize { get; init; } = 10_000;

    /// <summary>
    /// Number of times to retry a failed file read before giving up.
    /// </summary>
    public int MaxRetries { get; init; } = 3;

    /// <summary>
    /// If true, log every source header and destination column after resolution.
    /// </summary>
    public bool WriteColumnMatchReport { get; init; } = true;
}
