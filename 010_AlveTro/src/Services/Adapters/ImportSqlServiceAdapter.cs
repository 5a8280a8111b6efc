/*
 * Exposes an ISQLService as IImportSqlService for import code. It offers a connection check, the
 * last stored exception, bulk import of data files, non-query execution, export of a query to a
 * file and progress events. Every method forwards directly, but the bulk methods that take a file
 * path replace a null path with an empty string first.
 */
using AlveTro.DataImport.Abstractions;
using AlveTro.DataImport.Models;
using Microsoft.Data.SqlClient;
using System.Data;

namespace AlveTro.Services.Adapters;

/// <summary>
/// Adapter that wraps the main ISQLService to implement IImportSqlService.
/// </summary>
public class ImportSqlServiceAdapter(ISQLService sqlService) : IImportSqlService
{
    public bool SQLConnectionIsValid() => sqlService.SQLConnectionIsValid();
    
    /// <summary>
    /// Exception and ClearException read and reset state held in the wrapped service, so an error
    /// left by one caller is still visible to the next until it is cleared.
    /// </summary>
    public Exception? Exception => sqlService.Exception;
    
    public void ClearException() => sqlService.ClearException();
    
    public BulkImportProcessingResult BulkImportFile(Type type, string? dataFileName)
        => sqlService.BulkImportFile(type, dataFileName ?? string.Empty);
    
    public BulkImportProcessingResult BulkParsedImportFileOptimized(Type modelType, string? dataPath, string storeNumberLimit, SqlRowsCopiedEventHandler pfnHook)
        => sqlService.BulkParsedImportFileOptimized(modelType, dataPath ?? string.Empty, storeNumberLimit, pfnHook);

    public void Connection_SqlRowsCopied(object sender, SqlRowsCopiedEventArgs e) => sqlService.Connection_SqlRowsCopied(sender, e);

    public BulkImportProcessingResult BulkImportFileProsperity(string? dataFileName)
        => sqlService.BulkImportFileProsperity(dataFileName ?? string.Empty);
    
    public Task<int> ExecuteNonQueryAsync(string commandText, CommandType commandType, int commandTimeout = 30, params SqlParameter[] commandParameters)
        => sqlService.ExecuteNonQueryAsync(commandText, commandType, commandTimeout, commandParameters);
    
    /// <summary>
    /// Unlike the bulk methods, the file name is forwarded as given, with no substitution for null.
    /// </summary>
    public void ExportQueryToFile(string? fileName, string sql)
        => sqlService.ExportQueryToFile(fileName!, sql);
    
    /// <summary>
    /// Handlers are added to and removed from the wrapped service's events directly, so this
    /// adapter keeps no handler list. Removing a handler needs the same delegate instance that was
    /// added.
    /// </summary>
    public event EventHandler<string>? OnStatusMessage
    {
        add => sqlService.OnStatusMessage += value;
        remove => sqlService.OnStatusMessage -= value;
    }
    
    public event EventHandler<double>? OnPercentComplete
    {
        add => sqlService.OnPercentComplete += value;
        remove => sqlService.OnPercentComplete -= value;
    }
    
    public event EventHandler<SQLBulkUploadEventArgs>? OnSqlRowsCopied
    {
        add => sqlService.OnSqlRowsCopied += value;
        remove => sqlService.OnSqlRowsCopied -= value;
    }
}
