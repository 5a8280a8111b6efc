namespace AlveTro.Services
{
    using System.Data;
    using System.Reflection;
    using AlveTro.Common.Enums;
    using AlveTro.Common.Helper;
    using AlveTro.Common.Services;
    using AlveTro.DataImport.DataMappings.Compiled;
    using AlveTro.DataImport.Helpers;
    using AlveTro.DataImport.Models;
    using AlveTro.Helper;
    using FileHelpers;
    using Microsoft.Data.SqlClient;
    using Microsoft.Extensions.Logging;

    /// <summary>
    /// Plain ADO.NET access to the active AlveTro database over one connection, and the bulk load
    /// of POS export files: the file is read with its FileHelpers record type and copied with
    /// SqlBulkCopy into the table named after the type (which the caller has created from the
    /// same type). A failure is kept in <see cref="Exception"/> until <see cref="ClearException"/>.
    /// </summary>
    public class SQLService : ISQLService, IDisposable
    {
        /// <summary>Records sent to the server per bulk copy batch.</summary>
        private const int BulkBatchSize = 10000;

        private readonly SqlConnection connection;
        private readonly ILogger<SQLService> logger;
        private DateTime bulkImportStarted;

        public SQLService(IConnectionStringProvider connectionStringProvider, ILogger<SQLService> logger)
        {
            this.logger = logger;
            connection = new SqlConnection(connectionStringProvider.ActiveConnectionString);
            connection.InfoMessage += (sender, e) => OnSqlInfoMessage?.Invoke(sender, e);
        }

        public ConnectionState ConnectionState => connection.State;

        public Exception Exception { get; private set; } = null!;

        public string ServerVersion
        {
            get
            {
                try
                {
                    EnsureOpen();
                    return connection.ServerVersion;
                }
                catch (Exception ex)
                {
                    Record(ex, "Reading the server version failed");
                    return string.Empty;
                }
            }
        }

        public event EventHandler<double>? OnPercentComplete;
        public event SqlInfoMessageEventHandler? OnSqlInfoMessage;
        public event EventHandler<SQLBulkUploadEventArgs>? OnSqlRowsCopied;
        public event EventHandler<string>? OnStatusMessage;

        public void ClearException() => Exception = null!;

        public bool SQLConnectionIsValid()
        {
            try
            {
                EnsureOpen();
                return connection.State == ConnectionState.Open;
            }
            catch (Exception ex)
            {
                Record(ex, "The database connection is not valid");
                return false;
            }
        }

        public BulkImportProcessingResult BulkImportFileProsperity(string dataFileName) =>
            BulkImportFile(typeof(Prosperity), dataFileName);

        public BulkImportProcessingResult BulkImportFile(Type type, string dataFileName) =>
            BulkParsedImportFileOptimized(type, dataFileName, string.Empty, Connection_SqlRowsCopied);

        /// <summary>
        /// Reads the file with the record type and its read hooks (bad lines are skipped and
        /// written to an errors file beside it) and bulk copies the records into [dbo].[type name],
        /// matching columns by name; with a store number limit only that store's records are
        /// copied. Properties the type flags with IgnoreField are left out. pfnHook gets the bulk
        /// copy's rows-copied notifications, counted from the start of the file.
        /// </summary>
        public BulkImportProcessingResult BulkParsedImportFileOptimized(Type type, string dataFileName, string storeNumberLimit, SqlRowsCopiedEventHandler pfnHook)
        {
            var result = new BulkImportProcessingResult(type, dataFileName);
            var tableName = type.Name;
            try
            {
                if (!File.Exists(dataFileName))
                    throw new FileNotFoundException($"The import file {dataFileName} does not exist.", dataFileName);

                var ignoreField = type.GetMethod("IgnoreField", BindingFlags.Public | BindingFlags.Static, [typeof(string)]);
                var properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .Where(p => p.CanRead && ignoreField?.Invoke(null, [p.Name]) is not true)
                    .ToList();

                var table = new DataTable(tableName);
                foreach (var property in properties)
                    table.Columns.Add(property.Name, Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType);

                EnsureOpen();
                bulkImportStarted = DateTime.Now;
                var fileLength = Math.Max(1, new FileInfo(dataFileName).Length);
                long rowsCopied = 0;

                using var bulkCopy = new SqlBulkCopy(connection)
                {
                    DestinationTableName = $"[dbo].[{tableName.Replace("]", "]]")}]",
                    BulkCopyTimeout = 0,
                    BatchSize = BulkBatchSize,
                    NotifyAfter = BulkBatchSize,
                };
                foreach (DataColumn column in table.Columns)
                    bulkCopy.ColumnMappings.Add(column.ColumnName, column.ColumnName);
                bulkCopy.SqlRowsCopied += (sender, e) => pfnHook?.Invoke(sender, new SqlRowsCopiedEventArgs(rowsCopied + e.RowsCopied));

                Status($"Importing {Path.GetFileName(dataFileName)} into {tableName}");
                var engine = FileHelpersHelper.CreateFileHelperAsyncEngine(type);
                engine.ErrorManager.ErrorMode = ErrorMode.SaveAndContinue;
                using (var stream = new FileStream(dataFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var reader = new StreamReader(stream))
                {
                    foreach (var record in FileHelpersHelper.ReadRecords(engine, reader, storeNumberLimit))
                    {
                        var row = table.NewRow();
                        foreach (var property in properties)
                            row[property.Name] = property.GetValue(record) ?? DBNull.Value;
                        table.Rows.Add(row);

                        if (table.Rows.Count >= BulkBatchSize)
                        {
                            bulkCopy.WriteToServer(table);
                            rowsCopied += table.Rows.Count;
                            table.Clear();
                            OnPercentComplete?.Invoke(this, Math.Min(100d, 100d * stream.Position / fileLength));
                        }
                    }
                }

                if (table.Rows.Count > 0)
                {
                    bulkCopy.WriteToServer(table);
                    rowsCopied += table.Rows.Count;
                }

                pfnHook?.Invoke(this, new SqlRowsCopiedEventArgs(rowsCopied));
                OnPercentComplete?.Invoke(this, 100d);

                result.RecordsImported = rowsCopied;
                result.BulkUploadSuccess = true;
                if (engine.ErrorManager.HasErrors)
                {
                    result.HasErrors = true;
                    result.ErrorsFileName = dataFileName + ".errors.txt";
                    engine.ErrorManager.SaveErrors(result.ErrorsFileName);
                    result.ErrorMessage = $"{engine.ErrorManager.ErrorCount} line(s) of {Path.GetFileName(dataFileName)} could not be read; see {result.ErrorsFileName}.";
                }

                Status($"Imported {rowsCopied:N0} records into {tableName}");
            }
            catch (Exception ex)
            {
                Record(ex, $"Bulk import of {dataFileName} into {tableName} failed");
                result.HasErrors = true;
                result.ErrorMessage = ex.Message;
            }
            finally
            {
                result.EndTime = DateTime.Now;
            }

            return result;
        }

        /// <summary>
        /// Passes a bulk copy's rows-copied notification on as <see cref="OnSqlRowsCopied"/>, timed
        /// from the start of the current bulk import.
        /// </summary>
        public void Connection_SqlRowsCopied(object sender, SqlRowsCopiedEventArgs e) =>
            OnSqlRowsCopied?.Invoke(this, new SQLBulkUploadEventArgs(bulkImportStarted, e.RowsCopied));

        /// <summary>
        /// Runs a MERGE whose OUTPUT gives one row per change ($action); returns the count per
        /// action (INSERT, UPDATE, DELETE).
        /// </summary>
        public List<SQLMergeQueryResult> ExecuteMergeQuery(string commandText, CommandType commandType)
        {
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            try
            {
                EnsureOpen();
                using var command = NewCommand(commandText, commandType, 0);
                using var reader = command.ExecuteReader();
                do
                {
                    while (reader.Read())
                    {
                        var change = reader.IsDBNull(0) ? string.Empty : reader.GetValue(0).ToString()!.Trim().ToUpperInvariant();
                        counts[change] = counts.GetValueOrDefault(change) + 1;
                    }
                }
                while (reader.NextResult());
            }
            catch (Exception ex)
            {
                Record(ex, "MERGE query failed");
            }

            return counts.Select(c => new SQLMergeQueryResult { Change = c.Key, CountPerChange = c.Value }).ToList();
        }

        public int ExecuteNonQuery(string commandText, CommandType commandType) =>
            ExecuteNonQuery(commandText, commandType, Array.Empty<SqlParameter>());

        /// <summary>Rows affected, or -1 when the command failed (see <see cref="Exception"/>).</summary>
        public int ExecuteNonQuery(string commandText, CommandType commandType, params SqlParameter[] commandParameters)
        {
            try
            {
                EnsureOpen();
                using var command = NewCommand(commandText, commandType, 0, commandParameters);
                return command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                Record(ex, "Command failed");
                return -1;
            }
        }

        public async Task<int> ExecuteNonQueryAsync(string commandText, CommandType commandType, int commandTimeout = 30, params SqlParameter[] commandParameters)
        {
            try
            {
                if (connection.State != ConnectionState.Open)
                    await connection.OpenAsync();
                await using var command = NewCommand(commandText, commandType, commandTimeout, commandParameters);
                return await command.ExecuteNonQueryAsync();
            }
            catch (Exception ex)
            {
                Record(ex, "Command failed");
                return -1;
            }
        }

        public List<string> GetListStringFromSQL(string sql) =>
            GetListStringFromSQLCommand(sql, CommandType.Text);

        /// <summary>The first column of every row as text (NULL as empty).</summary>
        public List<string> GetListStringFromSQLCommand(string commandText, CommandType commandType, params SqlParameter[] commandParameters)
        {
            var values = new List<string>();
            try
            {
                EnsureOpen();
                using var command = NewCommand(commandText, commandType, 0, commandParameters);
                using var reader = command.ExecuteReader();
                while (reader.Read())
                    values.Add(reader.IsDBNull(0) ? string.Empty : reader.GetValue(0).ToString()!);
            }
            catch (Exception ex)
            {
                Record(ex, "Query failed");
            }

            return values;
        }

        public bool GetTableExists(string tableName)
        {
            try
            {
                EnsureOpen();
                using var command = NewCommand("SELECT CASE WHEN OBJECT_ID(@TableName, 'U') IS NULL THEN 0 ELSE 1 END", CommandType.Text, 30,
                    new SqlParameter("@TableName", tableName));
                return Convert.ToInt32(command.ExecuteScalar()) == 1;
            }
            catch (Exception ex)
            {
                Record(ex, $"Checking for table {tableName} failed");
                return false;
            }
        }

        /// <summary>
        /// Writes the SQL text to the file, for reviewing what an import ran; a bare file name goes
        /// into the application's log folder.
        /// </summary>
        public void ExportQueryToFile(string fileName, string sql)
        {
            try
            {
                var path = Path.IsPathRooted(fileName)
                    ? fileName
                    : Path.Combine(PathHelper.GetCommonApplicationDataLorraBexApplicationLogPath(LorraBexApplicationType.AlveTro), fileName);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(path, sql);
            }
            catch (Exception ex)
            {
                Record(ex, $"Writing {fileName} failed");
            }
        }

        public void Dispose()
        {
            connection.Dispose();
        }

        private void EnsureOpen()
        {
            if (connection.State != ConnectionState.Open)
                connection.Open();
        }

        private SqlCommand NewCommand(string commandText, CommandType commandType, int commandTimeout, params SqlParameter[] parameters)
        {
            var command = new SqlCommand(commandText, connection) { CommandType = commandType, CommandTimeout = commandTimeout };
            if (parameters is { Length: > 0 })
                command.Parameters.AddRange(parameters);
            return command;
        }

        private void Record(Exception ex, string what)
        {
            Exception = ex;
            logger.LogError(ex, "{What}", what);
            Status($"{what}: {ex.Message}");
        }

        private void Status(string message) => OnStatusMessage?.Invoke(this, message);
    }
}
