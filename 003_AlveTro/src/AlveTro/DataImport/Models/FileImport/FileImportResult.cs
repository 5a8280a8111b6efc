using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace AlveTro.DataImport.Models.FileImport;

/// <summary>
/// Outcome of a completed file import.
/// </summary>
public class FileImportResult
{
    public required string FileName { get; init; }
    public required string ImportTableName { get; init; }
    /// <summary>
    /// A run with no exception but zero imported records still counts as a failure.
    /// </summary>
    public bool Success => Exception == null && RecordsImported > 0;
    public int RowsInFile { get; set; }
    public int RecordsImported { get; set; }
    public TimeSpan Elapsed => _stopwatch.Elapsed;
    public Exception Exception { get; set; }
    public HeaderMatchResult HeaderMatch { get; set; }

    /// <summary>
    /// Non-fatal issues with individual rows or cells (e.g. could not parse a date).
    /// </summary>
    public List<string> DataQualityNotes { get; } = [];

    /// <summary>
    /// Starts timing when the result is constructed, so Elapsed covers the whole import until Stop.
    /// </summary>
    private readonly Stopwatch _stopwatch = Stopwatch.StartNew();

    public void Stop() => _stopwatch.Stop();
}
