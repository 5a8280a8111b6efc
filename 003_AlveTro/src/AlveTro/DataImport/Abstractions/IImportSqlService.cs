using Microsoft.Data.SqlClient;
using AlveTro.DataImport.Models;
using System;
using System.Data;
using System.Threading.Tasks;

namespace AlveTro.DataImport.Abstractions;

public interface IImportSqlService
{
    bool SQLConnectionIsValid();
    /// <summary>
    /// Holds the last error until ClearException is called.
    /// </summary>
    Exception? Exception { get; }
    void ClearException();

    /// <summary>
    /// type is the record layout class used to parse dataFileName.
    /// </summary>
    BulkImportProcessingResult BulkImportFile(Type type, string dataFileName);

    /// <summary>
    /// BulkImportFile for the records of storeNumberLimit alone (every record when it is empty);
    /// pfnHook gets the bulk copy's rows-copied notifications.
    /// </summary>
    BulkImportProcessingResult BulkParsedImportFileOptimized(Type modelType, string dataPath, string storeNumberLimit, SqlRowsCopiedEventHandler pfnHook);

    /// <summary>
    /// Passes a bulk copy's rows-copied notification on as <see cref="OnSqlRowsCopied"/>.
    /// </summary>
    void Connection_SqlRowsCopied(object sender, SqlRowsCopiedEventArgs e);

    BulkImportProcessingResult BulkImportFileProsperity(string dataFileName);

    /// <summary>
    /// Timeout defaults to 30 seconds, unlike the 600 used by IImportDatabaseService.
    /// </summary>
    Task<int> ExecuteNonQueryAsync(string commandText, CommandType commandType, int commandTimeout = 30, params SqlParameter[] commandParameters);

    /// <summary>
    /// Writes query results to a file
    /// </summary>
    void ExportQueryToFile(string fileName, string sql);

    event EventHandler<string>? OnStatusMessage;
    event EventHandler<double>? OnPercentComplete;
    event EventHandler<SQLBulkUploadEventArgs>? OnSqlRowsCopied;
}
