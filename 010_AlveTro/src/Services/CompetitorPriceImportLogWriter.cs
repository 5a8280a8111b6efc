using AlveTro.Common.Enums;
using AlveTro.Common.Helper;

namespace AlveTro.Services;

/// <summary>
/// Writes a plain-text log of a competitor price import run.
/// </summary>
/// <remarks>
/// The point of the log is an audit trail. These prices are overwritten the moment any other
/// process recalculates the main tables (rebuild, cloud sync, POS import), and by then there is no
/// other record of which rows came out of which file or what could not be matched.
///
/// Where the import cleared existing values before applying a file, the log records which
/// levels were replaced versus added.
///
/// The file is written to the application's log folder.
///
/// Logging never throws. A failure to write the log must not be able to undo or fail an import
/// that has already succeeded, so errors are swallowed and <c>null</c> is returned.
/// </remarks>
internal static class CompetitorPriceImportLogWriter
{
    internal const string LogFilePrefix = "CompetitorPriceImport_";

    /// <summary>
    /// Writes the log and returns its full path, or <c>null</c> if it could not be written.
    /// </summary>
    internal static string? Write(CompetitorPriceFileResult file, CompetitorPriceImportResult import, DateTime timestampLocal)
    {
        try
        {
            // Directory creation and the write sit inside the try, so a missing or read-only
            // folder yields null rather than an exception.
            var folder = PathHelper.GetCommonApplicationDataLorraBexApplicationLogPath(LorraBexApplicationType.AlveTro);
            Directory.CreateDirectory(folder);

            // Named to the second; two runs within the same second overwrite the same log file.
            var path = Path.Combine(folder, $"{LogFilePrefix}{timestampLocal:yyyyMMdd_HHmmss}.log");
            File.WriteAllText(path, BuildContent(file, import, timestampLocal), System.Text.Encoding.UTF8);

            return path;
        }
        catch
        {
            return null;
        }
    }

    internal static string BuildContent(CompetitorPriceFileResult file, CompetitorPriceImportResult import, DateTime timestampLocal)
    {
        var sb = new System.Text.StringBuilder();

        sb.AppendLine("AlveTro - Competitor Price Import");
        sb.AppendLine($"Run:    {timestampLocal:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine($"Source: {file.FilePath}");
        sb.AppendLine();

        if (!file.Success)
        {
            // Only the reader's failure is written out here; the import result is not consulted.
            sb.AppendLine("IMPORT ABORTED - nothing was written to the database.");
            sb.AppendLine($"Reason: {file.FailureReason}");
            return sb.ToString();
        }

        // One line per competitor the file knows about, mapped or not, so the log shows exactly
        // which prices were updated and which were left alone.
        sb.AppendLine("Column mapping");

        for (var i = 0; i < CompetitorPriceFileReader.CompLevels; i++)
        {
            var header = CompetitorPriceFileReader.CompHeaders[i];
            sb.AppendLine(file.MappedColumns[i]
                ? $"  {header,-6} -> mapped, {file.ValueCounts[i]} value(s)"
                : $"  {header,-6} -> not supplied by this file");
        }

        if (file.IgnoredHeaders.Count > 0)
        {
            sb.AppendLine($"  Ignored columns: {string.Join(", ", file.IgnoredHeaders)}");
        }

        sb.AppendLine();

        sb.AppendLine("Existing values");

        for (var i = 0; i < CompetitorPriceFileReader.CompLevels; i++)
        {
            // Levels with no usable values are left out, matching ColumnsToUpdate rather than
            // MappedColumns.
            if (!file.ColumnsToUpdate[i]) continue;

            var header = CompetitorPriceFileReader.CompHeaders[i];
            // The length check lets a shorter or empty ClearedLevels array read as nothing
            // cleared.
            sb.AppendLine(import.ClearedLevels.Length > i && import.ClearedLevels[i]
                ? $"  {header,-6} -> REPLACED - existing values were erased before this file was applied"
                : $"  {header,-6} -> ADDED to the values already there");
        }

        if (import.ClearedRows.Count > 0)
        {
            foreach (var (matchField, count) in import.ClearedRows)
            {
                sb.AppendLine($"  [{matchField}] values cleared: {count}");
            }
        }

        sb.AppendLine();

        sb.AppendLine("Totals");
        sb.AppendLine($"  Rows read:          {file.DataRowCount}");
        sb.AppendLine($"  SKUs imported:      {file.Rows.Count}");
        sb.AppendLine($"  SKUs applied:       {import.SkusApplied}");
        sb.AppendLine($"  Blank cells:        {file.EmptyValueCount} (ignored)");
        sb.AppendLine($"  Invalid values:     {file.InvalidValueCount} (ignored)");
        sb.AppendLine($"  Blank SKU rows:     {file.BlankSkuCount} (ignored)");
        sb.AppendLine($"  Duplicate SKUs:     {file.DuplicateSkuCount} (last row wins)");
        sb.AppendLine($"  SKUs not in any main table: {import.UnmatchedSkuCount} (ignored)");

        foreach (var (encapsule, rows) in import.MainTableRowsUpdated)
        {
            sb.AppendLine($"  [{encapsule}] rows updated: {rows}");
        }

        sb.AppendLine(
            $"  [Store] rows updated: {import.StoreRowsUpdated} " +
            $"([Store] is the point of sale table for some POS systems only)");
        sb.AppendLine();

        sb.AppendLine("These prices are cleared by the next main-table rebuild, cloud sync or POS");
        sb.AppendLine("import. Keep this spreadsheet and re-import it afterwards.");
        sb.AppendLine();

        // Reader issues and database issues share one list so the log reads in one place. Unmatched
        // SKUs are found by the database, so they are appended after the file exceptions.
        var issues = file.Issues.ToList();

        issues.AddRange(import.UnmatchedSkus.Select(sku =>
            new CompetitorPriceIssue(0, "SKU", sku, "SKU is not in any main table - row ignored")));

        if (issues.Count == 0)
        {
            sb.AppendLine("Exceptions: none.");
            return sb.ToString();
        }

        sb.AppendLine($"Exceptions ({issues.Count})");

        foreach (var issue in issues)
        {
            var location = issue.Row > 0 ? $"Row {issue.Row}" : "File";
            sb.AppendLine($"  {location}, {issue.Column}: \"{issue.RawValue}\" - {issue.Reason}");
        }

        return sb.ToString();
    }
}
