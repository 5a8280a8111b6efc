/*
 * Records the outcome of importing a DataTable: row count, start and finish times, records
 * imported, success flag, and any exception.
 */
using System;
using System.Text;

namespace AlveTro.Helper;

public class DataTableImportResult
{
    public DataTableImportResult(int dataTableRowCount)
    {
        StartTime = DateTime.Now;
        DataTableRowCount = dataTableRowCount;
    }

    public int DataTableRowCount { get; set; }

    /// <summary>
    /// Measures up to Finished once it is set. Until then it measures up to now, so the value keeps
    /// growing while the import is unfinished.
    /// </summary>
    public double ElapsedMilliseconds
    {
        get
        {
            if (Finished.HasValue)
            {
                return Finished.Value.Subtract(StartTime).TotalMilliseconds;
            }

            return DateTime.Now.Subtract(StartTime).TotalMilliseconds;
        }
    }

    /// <summary>
    /// Empty on success. Otherwise it gives a header line, followed by the exception message on its
    /// own tab-indented line when an exception is present.
    /// </summary>
    public string ErrorMessage
    {
        get
        {
            if (Success)
            {
                return string.Empty;
            }

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Error DataTable Import");

            if (Exception is not null)
            {
                sb.AppendLine($"\t{Exception.Message}");
            }

            return sb.ToString();
        }
    }

    public Exception? Exception { get; internal set; }

    public DateTime? Finished { get; set; }

    public int RecordsImported { get; set; }

    public DateTime StartTime { get; private set; }

    public bool Success { get; set; }
}
