using System.Data;
using Microsoft.Extensions.Logging;
using nietras.SeparatedValues;
using AlveTro.DataImport.Abstractions;

namespace AlveTro.DataImport.Services;

/// <summary>
/// Reads CSV/TSV/pipe-delimited files using Sep.
/// </summary>
public class DelimitedFileReader : IFileReader
{
    private readonly ILogger<DelimitedFileReader> _logger;

    /// <summary>
    /// The delimiter character (comma, tab, pipe, etc.)
    /// </summary>
    public char Delimiter { get; set; } = ',';

    public DelimitedFileReader(ILogger<DelimitedFileReader> logger)
    {
        _logger = logger;
    }

    public Task<List<string>> ReadHeadersAsync(string fileName)
    {
        // Sep takes the first line as the header. Unescape hands quoted headers and values back
        // without their quotes (a Falcon CSV quotes descriptions that hold commas).
        using var reader = Sep.New(Delimiter).Reader(o => o with { Unescape = true }).FromFile(fileName);
        return Task.FromResult(reader.Header.ColNames.ToList());
    }

    public Task<DataTable> ReadDataAsync(string fileName, List<string> columnNames, IProgress<int>? progress = null)
    {
        var dt = new DataTable();

        // Create one column per requested column name
        foreach (var columnName in columnNames)
            dt.Columns.Add(columnName, typeof(string));

        using var reader = Sep.New(Delimiter).Reader(o => o with { Unescape = true }).FromFile(fileName);
        var rowCount = 0;
        var lastReportedProgress = 0;

        foreach (var row in reader)
        {
            var newRow = dt.NewRow();
            // Rows shorter than the requested columns leave the rest null; extra fields are
            // dropped. Columns are matched by position, not by header name.
            for (var i = 0; i < columnNames.Count && i < row.ColCount; i++)
            {
                var value = row[i].ToString();
                // Empty fields are stored as DBNull so they reach the database as NULL rather than
                // empty text.
                newRow[i] = string.IsNullOrEmpty(value) ? DBNull.Value : value;
            }
            dt.Rows.Add(newRow);
            rowCount++;

            // Report progress every 10000 rows, capped at 99 until complete
            if (progress != null && rowCount % 10000 == 0)
            {
                // The total row count is not known in advance, so progress rises by 1% per 10,000
                // rows and stops at 99; 100 is reported only after the last row.
                var estimatedProgress = Math.Min(99, lastReportedProgress + 1);
                if (estimatedProgress > lastReportedProgress)
                {
                    lastReportedProgress = estimatedProgress;
                    progress.Report(estimatedProgress);
                }
            }
        }

        progress?.Report(100);
        _logger.LogInformation("Read {RowCount:N0} rows from {FileName}", rowCount, Path.GetFileName(fileName));
        return Task.FromResult(dt);
    }
}
