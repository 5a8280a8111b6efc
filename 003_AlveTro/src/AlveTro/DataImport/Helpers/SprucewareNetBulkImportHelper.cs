using System.Data;
using Microsoft.Extensions.Logging;

namespace AlveTro.DataImport.Helpers;

/// <summary>
/// Factory returning a new helper on each call.
/// </summary>
public delegate SprucewareNetBulkImportHelper SprucewareNetBulkImportHelperDelegate();

/// <summary>
/// Bulk copies SpruceWareNet records, from memory or from a data file written by the
/// SprucewareNet export, into the "{mapping}_bcp" table of the active database. Columns are
/// matched by name; progress is reported as a percentage of the rows to copy.
/// </summary>
public sealed class SprucewareNetBulkImportHelper : IDisposable
{
    private const int BatchSize = 10_000;
    private const int BulkCopyTimeoutSeconds = 1200;

    private readonly Microsoft.Extensions.Logging.ILogger<SprucewareNetBulkImportHelper> logger;
    private readonly AlveTro.Common.Services.IConnectionStringProvider connectionStringProvider;
    private Microsoft.Data.SqlClient.SqlBulkCopy? bulkCopy;

    public SprucewareNetBulkImportHelper(
        Microsoft.Extensions.Logging.ILogger<SprucewareNetBulkImportHelper> logger,
        AlveTro.Common.Services.IConnectionStringProvider connectionStringProvider)
    {
        this.logger = logger;
        this.connectionStringProvider = connectionStringProvider;
    }

    public event EventHandler<string>? OnStatusMessage;
    public event EventHandler<decimal>? OnPercentComplete;

    /// <summary>
    /// Copies the records into the bcp table named after the result's mapping type. The result
    /// gets the row count, success and end time, or the error message when the copy fails.
    /// </summary>
    public async Task BulkImportData(AlveTro.DataImport.Models.BulkImportProcessingResult bulkImportResult, List<AlveTro.DataImport.DataMappings.Compiled.SpruceWareNet> dataList)
    {
        var table = FileHelpersHelper.ConvertToDataTable(dataList);
        await CopyToBcpTableAsync(bulkImportResult, table);
    }

    /// <summary>
    /// Reads one data file of the export (pipe-delimited, header line first) and copies its
    /// records into the bcp table. The status shows the file's position in the whole list.
    /// </summary>
    public async Task ImportSprucewareIxvatecMaxBCPFileAsync(AlveTro.DataImport.Models.BulkImportProcessingResult bulkImportResult, List<string> dataFileNames, string dataFileName)
    {
        var position = dataFileNames.IndexOf(dataFileName) + 1;
        OnStatusMessage?.Invoke(this, $"Reading {Path.GetFileName(dataFileName)} [{position} of {dataFileNames.Count}]");

        var engine = new FileHelpers.FileHelperEngine<AlveTro.DataImport.DataMappings.Compiled.SpruceWareNet>();
        engine.ErrorMode = FileHelpers.ErrorMode.SaveAndContinue;
        var records = engine.ReadFile(dataFileName);
        if (engine.ErrorManager.HasErrors)
        {
            bulkImportResult.HasErrors = true;
            bulkImportResult.ErrorMessage = $"{engine.ErrorManager.ErrorCount} line(s) of {Path.GetFileName(dataFileName)} could not be read.";
            logger.LogWarning("{Message}", bulkImportResult.ErrorMessage);
        }

        bulkImportResult.DataFileName = dataFileName;
        var table = FileHelpersHelper.ConvertToDataTable(records);
        await CopyToBcpTableAsync(bulkImportResult, table);
    }

    private async Task CopyToBcpTableAsync(AlveTro.DataImport.Models.BulkImportProcessingResult bulkImportResult, DataTable table)
    {
        var destinationTable = $"{bulkImportResult.TypeName}_bcp";
        var totalRows = table.Rows.Count;
        OnStatusMessage?.Invoke(this, $"Uploading {totalRows:N0} records to {destinationTable}");
        OnPercentComplete?.Invoke(this, 0m);

        try
        {
            await using var connection = new Microsoft.Data.SqlClient.SqlConnection(connectionStringProvider.ActiveConnectionString);
            await connection.OpenAsync();

            bulkCopy = new Microsoft.Data.SqlClient.SqlBulkCopy(connection)
            {
                DestinationTableName = $"[{destinationTable.Replace("]", "]]")}]",
                BatchSize = BatchSize,
                BulkCopyTimeout = BulkCopyTimeoutSeconds,
                NotifyAfter = BatchSize
            };
            foreach (DataColumn column in table.Columns)
            {
                bulkCopy.ColumnMappings.Add(column.ColumnName, column.ColumnName);
            }
            bulkCopy.SqlRowsCopied += (_, e) =>
            {
                if (totalRows > 0)
                    OnPercentComplete?.Invoke(this, Math.Round(e.RowsCopied * 100m / totalRows, 0));
            };

            await bulkCopy.WriteToServerAsync(table);

            bulkImportResult.RecordsImported = totalRows;
            bulkImportResult.BulkUploadSuccess = true;
            OnPercentComplete?.Invoke(this, 100m);
            OnStatusMessage?.Invoke(this, $"Uploaded {totalRows:N0} records to {destinationTable}");
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Bulk upload to {Table} failed", destinationTable);
            bulkImportResult.BulkUploadSuccess = false;
            bulkImportResult.HasErrors = true;
            bulkImportResult.ErrorMessage = ex.Message;
        }
        finally
        {
            bulkImportResult.Stop();
        }
    }

    public void Dispose()
    {
        ((IDisposable?)bulkCopy)?.Dispose();
        bulkCopy = null;
    }
}
