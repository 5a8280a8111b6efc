/*
 * Declares a SQL Server access layer over Microsoft.Data.SqlClient. It covers bulk file imports,
 * commands run with or without SqlParameters, string-list queries, table-existence and connection
 * checks, and exporting a query to a file. It exposes connection state, server version and a last
 * Exception, with ClearException to reset it. It raises events for percent complete, server info
 * messages, bulk rows copied and status text.
 */
namespace AlveTro.Services
{
    using Common.Models;
    using AlveTro.DataImport.Models;
    using Microsoft.Data.SqlClient;
    using System.Collections.Generic;
    using System.Data;
    using System.Threading.Tasks;
    using System;
    using AlveTro.Helper;
    using AlveTro.Common.Models.DapperModels;

    public interface ISQLService
    {
        ConnectionState ConnectionState { get; }
        Exception Exception { get; }
        string ServerVersion { get; }

        event EventHandler<double> OnPercentComplete;
        event SqlInfoMessageEventHandler OnSqlInfoMessage;
        event EventHandler<SQLBulkUploadEventArgs> OnSqlRowsCopied;
        event EventHandler<string> OnStatusMessage;

        BulkImportProcessingResult BulkImportFile(Type type, string dataFileName);

        /// <summary>
        /// BulkImportFile for the records of storeNumberLimit alone (every record when it is
        /// empty); pfnHook gets the bulk copy's rows-copied notifications.
        /// </summary>
        BulkImportProcessingResult BulkParsedImportFileOptimized(Type type, string dataFileName, string storeNumberLimit, SqlRowsCopiedEventHandler pfnHook);

        /// <summary>
        /// Public method with the SqlRowsCopiedEventHandler signature, so it can be attached
        /// directly to a bulk copy's rows-copied event.
        /// </summary>
        void Connection_SqlRowsCopied(object sender, SqlRowsCopiedEventArgs e);

        BulkImportProcessingResult BulkImportFileProsperity(string dataFileName);

        void ClearException();
        List<SQLMergeQueryResult> ExecuteMergeQuery(string commandText, CommandType commandType);
        int ExecuteNonQuery(string commandText, CommandType commandType);
        int ExecuteNonQuery(string commandText, CommandType commandType, params SqlParameter[] commandParameters);
        /// <summary>
        /// commandTimeout sits before the params array, so positional callers passing parameters
        /// must supply a timeout first; otherwise it is 30.
        /// </summary>
        Task<int> ExecuteNonQueryAsync(string commandText, CommandType commandType, int commandTimeout = 30, params SqlParameter[] commandParameters);
        List<string> GetListStringFromSQL(string sql);
        List<string> GetListStringFromSQLCommand(string commandText, CommandType commandType, params SqlParameter[] commandParameters);
        bool GetTableExists(string tableName);
        bool SQLConnectionIsValid();
        void ExportQueryToFile(string fileName, string sql);
    }
}
