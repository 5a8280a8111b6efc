/*
 * Moves inventory data between a MySQL source and local SQL Server tables, and answers lookup
 * queries that drive that import. The bulk methods take lists of *_mySql rows, map them to *_Sql
 * models, prepare the destination table where needed, and upsert by store plus item number using
 * Z.BulkOperations merges. Other methods create or repair tables, indexes and column collation,
 * read the newest update timestamp, count rows, build store-number conversion lists from
 * configuration tables, and delete local SKUs that vanished from MySQL. Most lookups log failures
 * and return a fallback value instead of throwing. The bulk methods log and rethrow. The
 * instance-level sampleDataExported list is shared state: up to 100 rows of JSON are written at
 * most once per table name for each service instance.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Data.SqlClient;
using AlveTro.Common.Extensions;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Models.EntitiesOld;
using AlveTro.Common.Models.EpicorCompass;
using System.Collections.Generic;
using System.Threading.Tasks;
using AlveTro.Common.Services;
using AlveTro.DataImport.Abstractions;
using AlveTro.SQLScripts;
using Newtonsoft.Json;
using System.Linq;
using System.Linq.Expressions;
using Z.BulkOperations;
using AlveTro.DataImport.Helpers;
using AlveTro.Common.Enums;
using AlveTro.Common.Helper;
using System;
using System.Data;
using System.Text;
using System.Threading;
using System.Data.Common;
using System.IO;
using Dapper;

namespace AlveTro.DataImport.Services;

public class MySqlCompassLocalDataService : IMySqlCompassLocalDataService
{
    private Microsoft.Extensions.Logging.ILogger<MySqlCompassLocalDataService> _logger;
    private IMySqlConnectionDetail _mySqlConnectionDetail;
    private IConnectionStringProvider _connectionStringProvider;
    private IImportDatabaseService _databaseService;
    private IApplicationSettingsService _applicationSettingsService;
    private IMySqlConnectionFactory _connectionFactory;
    /// <summary>
    /// Holds the table names whose sample JSON has already been written by this instance. Entries
    /// are only added and never removed, so a name exports once for the life of the service.
    /// </summary>
    private readonly List<string> sampleDataExported;

    public MySqlCompassLocalDataService(ILogger<MySqlCompassLocalDataService> logger, IMySqlConnectionDetail mySqlConnectionDetail, IConnectionStringProvider connectionStringProvider, IImportDatabaseService databaseService, IApplicationSettingsService applicationSettingsService, IMySqlConnectionFactory connectionFactory)
    {
        _logger = logger;
        _mySqlConnectionDetail = mySqlConnectionDetail;
        _connectionStringProvider = connectionStringProvider;
        _databaseService = databaseService;
        _applicationSettingsService = applicationSettingsService;
        _connectionFactory = connectionFactory;
        sampleDataExported = new List<string>();
    }

    /**************************************************/
    public string MySqlConnectionString => _mySqlConnectionDetail.MySqlConnectionString;
    /**************************************************/
    public async Task EnsureColumnCollationAsync(string tableName, string columnName, string desiredCollation)
    {
        // Reads the column's collation from sys.columns and, if it differs (case-insensitively)
        // from desiredCollation, rebuilds the column's type and nullability from
        // INFORMATION_SCHEMA and runs ALTER COLUMN with the new collation. Every failure is logged
        // here and rethrown to the caller.
        try
        {
            using (var connection = new SqlConnection(_connectionStringProvider.ActiveConnectionString))
            {
                await connection.OpenAsync();

                // Get current collation
                var currentCollation = await connection.QuerySingleOrDefaultAsync<string>(
                    @"
            SELECT collation_name
            FROM sys.columns
            WHERE object_id = OBJECT_ID(@tableName)
            AND name = @columnName",
                    new { tableName, columnName });

                // A null collation_name comes back both when the table or column does not exist
                // and when the column is not a character type, so both cases throw here.
                if (string.IsNullOrEmpty(currentCollation))
                {
                    _logger.LogError($"Column {columnName} not found in table {tableName}");
                    throw new InvalidOperationException($"Column {columnName} not found in table {tableName}");
                }

                if (!currentCollation.Equals(desiredCollation, StringComparison.OrdinalIgnoreCase))
                {
                    _logger.LogInformation($"\tColumn {columnName} in {tableName} has collation {currentCollation}, altering to {desiredCollation}");

                    // Get data type info
                    var dataTypeInfo = await connection.QuerySingleAsync<dynamic>(
                        @"
                SELECT DATA_TYPE, CHARACTER_MAXIMUM_LENGTH, IS_NULLABLE
                FROM INFORMATION_SCHEMA.COLUMNS
                WHERE TABLE_NAME = @tableName
                AND COLUMN_NAME = @columnName",
                        new { tableName, columnName });

                    // QuerySingleAsync throws if INFORMATION_SCHEMA returns no row or more than
                    // one row for this table and column name, for example when the same table name
                    // exists in two schemas.
                    string dataType = dataTypeInfo.DATA_TYPE;
                    int? maxLength = dataTypeInfo.CHARACTER_MAXIMUM_LENGTH;
                    string isNullable = dataTypeInfo.IS_NULLABLE;
                    // ALTER COLUMN needs the full type and nullability restated, so the current
                    // IS_NULLABLE value is carried over. "NO" gives " NOT NULL"; any other value
                    // gives " NULL".
                    string nullability = string.Equals(isNullable, "NO", StringComparison.OrdinalIgnoreCase) ? " NOT NULL" : " NULL";

                    // Build the type string
                    string typeString = dataType;
                    // In INFORMATION_SCHEMA a CHARACTER_MAXIMUM_LENGTH of -1 marks a max type.
                    // Worked cases: nvarchar with 50 gives "nvarchar(50)", nvarchar with -1 gives
                    // "nvarchar(max)", and int with a null length keeps plain "int".
                    if (maxLength > 0)
                    {
                        typeString = $"{dataType}({maxLength})";
                    }
                    else if (maxLength == -1)
                    {
                        typeString = $"{dataType}(max)";
                    }

                    // Generate and execute ALTER TABLE
                    string alterSql = $@"
                ALTER TABLE {tableName}
                ALTER COLUMN {columnName} {typeString}
                COLLATE {desiredCollation}{nullability}";

                    // The column keeps its type, length and nullability; only the collation
                    // changes. If the values already match, no statement runs.
                    await connection.ExecuteAsync(alterSql);
                    _logger.LogInformation($"\tSuccessfully altered collation of {columnName} in {tableName} to {desiredCollation}");
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Failed to ensure collation for {columnName} in {tableName}: {ex.Message}");
            // The bare throw keeps the original stack trace after logging.
            throw;
        }
    }

    /// <summary>
    /// Returns true only for a table name not yet recorded in sampleDataExported. The comparison is
    /// case-sensitive, as List.Contains is for strings.
    /// </summary>
    private Boolean needToExportSampleData(String name)
    {
        if (sampleDataExported.Contains(name))
        {
            return false;
        }
        return true;
    }

    private async Task ExportSampleDataAsync(String name, String jsonData)
    {
        try
        {
            // The name is recorded before the write, so a failed write is not retried on a later
            // call.
            sampleDataExported.Add(name);
            // Files go to a SampleData log subfolder from PathHelper, named after the table with a
            // .json extension. Any write error is logged and swallowed so the bulk merge that
            // called this still runs.
            String LogDirectory = PathHelper.GetCommonApplicationDataLorraBexApplicationLogSubPath(LorraBexApplicationType.DataImport, "SampleData");
            String fileName = Path.Combine(LogDirectory, name + ".json");
            await File.WriteAllTextAsync(fileName, jsonData);
            _logger.LogInformation("Exported sample data to " + fileName);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to export sample data for " + name + " to file. Exception: " + ex.Message );
        }
    }

    /// <summary>
    /// Builds a loggable form of a connection string by replacing any password with asterisks.
    /// </summary>
    private static string MaskConnectionString(string connectionString)
    {
        try
        {
            var builder = new SqlConnectionStringBuilder(connectionString);
            if (!string.IsNullOrEmpty(builder.Password))
            {
                builder.Password = "*****";
            }
            return builder.ConnectionString;
        }
        catch (Exception)
        {
            // SqlConnectionStringBuilder throws on a malformed string. Returning a placeholder
            // keeps the logging calls from throwing.
            return "(connection string hidden)";
        }
    }

    /**************************************************/

    public async Task BulkInsertMySqlDWItemDataAsync(List<DW_Item_Model_mySql> inData, bool dropIfTableExists, string dw_item_tableName)
    {

        // Validates inputs, prepares the Compass_dw_item table, then merges the rows with a
        // non-empty item_number into dw_item_tableName, keyed on store and item_number. An empty
        // list returns before any database work. A null list or blank table name throws.
        try
        {
            if (string.IsNullOrWhiteSpace(dw_item_tableName))
            {
                throw new ArgumentException("Table name cannot be null or empty", nameof(dw_item_tableName));
            }

            if (inData == null)
            {
                throw new ArgumentNullException(nameof(inData), "Input data cannot be null");
            }

            if (inData.Count == 0)
            {
                _logger.LogInformation("\tNo data to bulk insert into " + dw_item_tableName);
                return;
            }

            // The NoMARS connection string is used for the bulk connection. A null value throws
            // before any table is dropped.
            string connString = _connectionStringProvider.ActiveConnectionStringNoMARS ?? throw new InvalidOperationException("Database connection string (NoMARS) is not configured");

            // Schema preparation always targets the fixed dbo.Compass_dw_item name. It is dropped
            // on request or when it lacks a store column, then the create script runs.
            if (dropIfTableExists)
            {
                await _databaseService.DropTableAsync("Compass_dw_item", "dbo");
            }
            await _databaseService.DropTableIfColumnDoesntExistAsync("Compass_dw_item", "store", "dbo");
            await _databaseService.ExecuteDatabaseScriptAsync(DatabaseScripts.CreateScript_Compass_dw_item("Compass_dw_item"));

            // The batch timeout comes from the IN-import setting, defaulting to 600 when unset.
            int timeout = await _applicationSettingsService.GetValueAsync(ApplicationSettingKey.MySqlSQLServerBulkCopyTimeOutForINImport, 600);

            _logger.LogInformation("BulkInsertMySqlDWItemDataAsync ActiveConnectionStringNoMARS => " + MaskConnectionString(connString));

            using (var DB = new SqlConnection(connString))
            {
                await DB.OpenAsync();

                _logger.LogInformation("\n\nOpened connection to SQL for Bulk Insert of Dw_Item_Model_Sql Data to " + dw_item_tableName);
                using (var bulk = new BulkOperation<Dw_Item_Model_Sql>(DB))
                {
                    bulk.BatchTimeout = timeout;
                    bulk.DestinationTableName = dw_item_tableName;
                    // Merge rows are matched on the anonymous key set by AutoMapKeyExpression, and
                    // AllowDuplicateKeys lets the merge proceed when the list repeats a
                    // store/item_number pair.
                    bulk.AllowDuplicateKeys = true;

                    bulk.AutoMapKeyExpression = item => new
                    {
                        store = item.store,
                        item_number = item.item_number
                    };

                    // Rows with a null or empty item_number are dropped before merging, so
                    // sqlData.Count can be lower than inData.Count. Only store, item_number and
                    // db_update_datetime are copied.
                    List<Dw_Item_Model_Sql> sqlData = inData
                        .Where(x => !string.IsNullOrEmpty(x.item_number))
                        .Select(x => new Dw_Item_Model_Sql
                        {
                            store = x.store,
                            item_number = x.item_number,
                            db_update_datetime = x.db_update_datetime
                        }).ToList();


                    _logger.LogInformation($"\tBegin Bulk Merge of {sqlData.Count} DELETED Skus to {dw_item_tableName}");
                    try
                    {
                        // The first merge to each table name in this instance also writes the
                        // first 100 mapped rows as JSON.
                        if (needToExportSampleData(dw_item_tableName))
                        {
                            await ExportSampleDataAsync(dw_item_tableName, JsonConvert.SerializeObject(sqlData.Take(100)));
                        }
                        await bulk.BulkMergeAsync(sqlData);
                        _logger.LogInformation($"\tSuccessfully completed bulk merge to " + dw_item_tableName);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, $"Bulk merge failed for table {dw_item_tableName}: {ex.Message}");
                        throw;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Failed to bulk insert data into {dw_item_tableName}: {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// Creates or repairs the IN table, maps each row with SimpleMapper, uppercases item numbers,
    /// and merges them keyed on in_store and in_item_number, retrying transient SQL errors. Null
    /// list or blank name throws; an empty list returns early.
    /// </summary>
    public async Task BulkInsertMySqlINDataAsync(List<IN_Model_mySql> inData, bool dropTableIfExists, string iN_tableName)
    {
        // Set once the inner catch has logged a merge failure, so the outer catch's filter skips
        // it and the same error is not logged twice.
        var reported = false;
        try
        {
            if (string.IsNullOrWhiteSpace(iN_tableName))
            {
                throw new ArgumentException("Table name cannot be null or empty", nameof(iN_tableName));
            }

            if (inData == null)
            {
                throw new ArgumentNullException(nameof(inData), "Input data cannot be null");
            }

            if (inData.Count == 0)
            {
                _logger.LogInformation("\tNo data to bulk insert into " + iN_tableName);
                return;
            }

            // CreateINDataTable logs and swallows its own errors, so the merge still runs, and the
            // "Created" line is still logged, even if table creation failed.
            await CreateINDataTable(dropTableIfExists, true, iN_tableName);    // create if doesn't Exist

            _logger.LogInformation("\tCreated Bulk Import Table " + iN_tableName);

            int timeout = await _applicationSettingsService.GetValueAsync(ApplicationSettingKey.MySqlSQLServerBulkCopyTimeOutForINImport, 600);

            string connString = _connectionStringProvider?.ActiveConnectionStringNoMARS ?? throw new InvalidOperationException("Database connection string (NoMARS) is not configured")
               ;

            _logger.LogInformation("BulkInsertMySqlINDataAsync ActiveConnectionStringNoMARS => " + MaskConnectionString(connString) );

            using (var DB = new SqlConnection(connString))
            {
                await DB.OpenAsync();

                _logger.LogInformation("\n\nOpened connection to SQL for Bulk Insert of IN Data to " + iN_tableName);
                using (var bulk = new BulkOperation<IN_Model_Sql>(DB))
                {
                    bulk.BatchTimeout = timeout;
                    // Rows go in batches of 5000 with a BatchDelayInterval of 100 between batches.
                    bulk.BatchSize = 5000;
                    bulk.BatchDelayInterval = 100;
                    bulk.DestinationTableName = iN_tableName;
                    bulk.AllowDuplicateKeys = true;

                    bulk.AutoMapKeyExpression = item => new
                    {
                        in_store = item.in_store,
                        in_item_number = item.in_item_number
                    };

                    List<IN_Model_Sql> sqlData = inData.Select(x => {
                        IN_Model_Sql item = SimpleMapper.Map<IN_Model_mySql, IN_Model_Sql>(x);
                        // A null item number becomes an empty string; others are uppercased. For
                        // example "ab-12" is merged as "AB-12", so keys match the uppercased SKUs
                        // read during reconciliation.
                        item.in_item_number = item.in_item_number?.ToUpper() ?? string.Empty;
                        return item;
                    }).ToList();

                    _logger.LogInformation($"\tBegin Bulk Merge of {sqlData.Count} Skus to {iN_tableName}");
                    try
                    {
                        if (needToExportSampleData(iN_tableName))
                        {
                            await ExportSampleDataAsync(iN_tableName, JsonConvert.SerializeObject(sqlData.Take(100)));
                        }
                        // The merge is wrapped in SqlTransientRetry.RunAsync with a count of 3.
                        // The lambda returns true only to fit the helper's result-returning
                        // signature.
                        await SqlTransientRetry.RunAsync(async () => { await bulk.BulkMergeAsync(sqlData); return true; }, _logger, "BulkMerge->" + iN_tableName, 3);
                        _logger.LogInformation($"\tSuccessfully completed bulk merge to " + iN_tableName);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, $"Bulk merge failed for table {iN_tableName}: {ex.Message}");
                        // The flag must be set before rethrowing, because the outer catch's when
                        // filter is evaluated as the exception leaves this block.
                        reported = true;
                        throw;
                    }
                }
            }
        }
        catch (Exception ex) when (!reported)
        {
            _logger.LogError(ex, $"Failed to bulk insert data into {iN_tableName}: {ex.Message}");
            throw;
        }
    }

    /**************************************************/

    public async Task BulkInsertMySqlINXDataAsync(List<INX_Model_mySql> inData, string inx_tableName)
    {
        // Merges INX rows keyed on inx_store and inx_item_number into inx_tableName. The
        // destination is not created here, so it must already exist. A null or empty list returns
        // after logging. Any other failure is logged and rethrown.
        try
        {
            if (inData == null || inData.Count == 0)
            {
                _logger.LogInformation( "No data to process for bulk insert");
                return;
            }

            // Unlike the IN and dw_item imports, this uses ActiveConnectionString rather than the
            // NoMARS variant, and it has its own timeout setting key.
            string connString = _connectionStringProvider?.ActiveConnectionString ?? throw new InvalidOperationException("Database connection string is not configured");

            _logger.LogInformation("BulkInsertMySqlINDataAsync ActiveConnectionString => " + MaskConnectionString(connString));

            int timeout = await _applicationSettingsService.GetValueAsync(ApplicationSettingKey.MySqlSQLServerBulkCopyTimeOutForINXImport, 600);

            using (var DB = new SqlConnection(connString))
            using (var bulk = new BulkOperation<INX_Model_Sql>(DB))
            {
                // The bulk operation is built on the connection before it opens. It is only used
                // after OpenAsync completes.
                await DB.OpenAsync();
                
                _logger.LogInformation("\n\nOpened connection to Sql for Bulk Insert of INX Data to " + inx_tableName);

                bulk.BatchTimeout = timeout;
                bulk.DestinationTableName = inx_tableName;
                bulk.AllowDuplicateKeys = true;
                bulk.AutoMapKeyExpression = item => new
                {
                    inx_store = item.inx_store,
                    inx_item_number = item.inx_item_number
                };
                List<INX_Model_Sql> sqlDataList = inData.Select(x => new INX_Model_Sql()
                {
                    inx_store = x.inx_store,
                    inx_item_number = x.inx_item_number,
                    inx_store_closeout_flag = x.inx_store_closeout_flag
                }).ToList();

                _logger.LogInformation($"\tBegin Bulk Merge of {sqlDataList.Count} DELETED Skus to {inx_tableName}");
                if (needToExportSampleData(inx_tableName))
                {
                    await ExportSampleDataAsync(inx_tableName, JsonConvert.SerializeObject(sqlDataList.Take(100)));
                }

                await bulk.BulkMergeAsync(sqlDataList);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ex.Message);
            throw;
        }
    }

    /**************************************************/

    public async Task<bool> CreateIfNotExists(String iN_tableName)
    {
        // Runs the IN table create script with both flags false, then ensures the indexes. Returns
        // false after logging if either step throws.
        try
        {
            await _databaseService.ExecuteAsync(MeltaNex.CreateEpicorINTable(false, false, iN_tableName));
            await CreateINIndexIfNotExists(iN_tableName);

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ex.Message);
        }
        return false;
    }
    /**************************************************/
    public async Task<bool> CreateINIndexIfNotExists(String iN_tableName)
    {
        // Creates two indexes on dbo.Compass_IN when they are missing: one on in_store and one on
        // in_store plus in_db_update_datetime. Each is checked by name through sys.indexes first,
        // so repeat calls are no-ops. The table name is fixed here. Returns true on success, or
        // false after logging any error.
        try
        {
            // Check if the index already exists
            string tableName = "Compass_IN";
            string schemaName = "dbo";
            string checkIndexSql = @"
                    SELECT 1
                    FROM sys.indexes i
                    INNER JOIN sys.objects o ON i.object_id = o.object_id
                    INNER JOIN sys.schemas s ON o.schema_id = s.schema_id
                    WHERE i.name = @IndexName
                    AND o.name = @TableName
                    AND s.name = @SchemaName";

            // Check if index already exists
            string singleIndexName = $"idx_{tableName}_in_store";
            // The check query returns 1 when the index exists, or no row otherwise, which Dapper
            // yields as a null int?.
            var indexExists = await _databaseService.QueryFirstOrDefaultAsync<int?>(checkIndexSql, new { IndexName = singleIndexName, TableName = tableName, SchemaName = schemaName }, commandTimeout: 600);
            if (!  indexExists.HasValue)
            {
                string createSingleIndexSql = $"CREATE INDEX [{singleIndexName}] ON [{schemaName}].[{tableName}] ([in_store])";
                await _databaseService.ExecuteAsync(createSingleIndexSql);
            }

            // Create composite index if it doesn't exist
            string compositeIndexName = $"idx_{tableName}_in_store_datetime";
            // The composite index covers the in_store and in_db_update_datetime columns read
            // together when finding the newest update per store.
            indexExists = await _databaseService.QueryFirstOrDefaultAsync<int?>(checkIndexSql, new { IndexName = compositeIndexName, TableName = tableName, SchemaName = schemaName }, commandTimeout: 600);
            if (indexExists == null)
            {
                string createCompositeIndexSql = $"CREATE INDEX [{compositeIndexName}] ON [{schemaName}].[{tableName}] ([in_store], [in_db_update_datetime])";
                await _databaseService.ExecuteAsync(createCompositeIndexSql);
            }

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ex.Message);
        }
        return false;
    }
    /**************************************************/
    public async Task CreateINDataTable(bool dropifExists, bool makeIndex, string iN_tableName)
    {
        try
        {
            // This T-SQL drops Compass_IN when its in_store column is not char with max_length 1.
            // The create script that follows then rebuilds it with that width. Errors inside the
            // batch are printed, not raised, so they do not reach the C# catch.
            string fixINWidth = @"
            DECLARE @TableName NVARCHAR(128) = 'Compass_IN';
            DECLARE @ColumnName NVARCHAR(128) = 'in_store';
            DECLARE @ExpectedType NVARCHAR(128) = 'char';
            DECLARE @ExpectedLength INT = 1;

            BEGIN TRY
                IF EXISTS (
                    SELECT 1 
                    FROM sys.tables t
                    WHERE t.name = @TableName
                )
                BEGIN
                    IF EXISTS (
                        SELECT 1
                        FROM sys.columns c
                        INNER JOIN sys.tables t ON t.object_id = c.object_id
                        WHERE t.name = @TableName
                        AND c.name = @ColumnName
                        AND TYPE_NAME(c.system_type_id) = @ExpectedType
                        AND c.max_length = @ExpectedLength
                    )
                    BEGIN
                        PRINT 'Table ' + @TableName + ' exists and in_store column is CHAR(1) as expected.';
                    END
                    ELSE
                    BEGIN
                        PRINT 'Table ' + @TableName + ' exists but in_store column is not CHAR(1). Dropping table...';
                        EXEC('DROP TABLE ' + @TableName);
                        PRINT 'Table ' + @TableName + ' has been dropped.';
                    END
                END
                ELSE
                BEGIN
                    PRINT 'Table ' + @TableName + ' does not exist.';
                END
            END TRY
            BEGIN CATCH
                PRINT 'An error occurred: ' + ERROR_MESSAGE();
            END CATCH";
            // This must run before the create script: dropping first lets the create step build
            // the table with the expected width.
            await _databaseService.ExecuteAsync(fixINWidth);


            // The dropifExists and makeIndex flags are passed through to the script builder. Any
            // exception from either step is logged and swallowed, and the caller is not told.
            string createINQuery = MeltaNex.CreateEpicorINTable(dropifExists, makeIndex, iN_tableName);
            await _databaseService.ExecuteAsync(createINQuery);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ex.Message);
        }
    }
    /**************************************************/
    public async Task<DateTime?> Getlast_sql_db_update_datetime(String iN_tableName, char? storeNumber = null)
    {
        // Returns the newest in_db_update_datetime in the table, either overall or for one store.
        // If the table is empty, the store has no rows, or the query fails, a fixed early fallback
        // date is returned instead, so callers never get null and cannot tell an error from no
        // data.
        try
        {
            string query;
            DateTime? lastUpdate = null;
            // A char? that has a value never formats as an empty string, so the store filter is
            // chosen by HasValue alone.
            if (!storeNumber.HasValue || string.IsNullOrEmpty(storeNumber.ToString()))
            {
                query = $"SELECT MAX(in_db_update_datetime) FROM [{iN_tableName}];";
                lastUpdate = await _databaseService.QueryFirstOrDefaultAsync<DateTime?>(query, commandTimeout: 30);
            }
            else
            {
                // The store char is turned into an ordinal by
                // PosStoreCharHelper.CharToWin1252Ordinal and compared with ASCII(in_store), so
                // the match is on the character code and not on collation-sensitive text.
                query = $"SELECT MAX(in_db_update_datetime) FROM [{iN_tableName}] WHERE ASCII(in_store) = @EpicorStoreCharOrdinal;";
                int epicorStoreCharOrdinal = PosStoreCharHelper.CharToWin1252Ordinal(storeNumber.Value);
                _logger.LogInformation($"Executing: [{query}] with StoreCharOrdinal: [{epicorStoreCharOrdinal}] ([{storeNumber.Value}])");
                lastUpdate = await _databaseService.QueryFirstOrDefaultAsync<DateTime?>(query, new { EpicorStoreCharOrdinal = epicorStoreCharOrdinal }, commandTimeout: 30);
            }
            
            if (lastUpdate.HasValue)
            {
                return lastUpdate;
            }
        }
        catch (SqlException sqlEx)
        {
            _logger.LogError(sqlEx, $"SQL Error in GetLastSqlDbUpdateDateTimeAsync: {sqlEx.Message}");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Unexpected error in GetLastSqlDbUpdateDateTimeAsync: {ex.Message}");
        }
        // Reached when lastUpdate is null or an exception was caught.
        return new DateTime(1970, 1, 1);
    }
    /**************************************************/
    public async Task<DateTime?> Getlast_sql_db_update_dw_item_datetime(String iN_tableName = "Compass_dw_item")
    {
        // Same pattern for the dw_item table's db_update_datetime column. A null MAX (empty table)
        // and any error both give the fixed early fallback date.
        try
        {
            String query;
            query = $"SELECT MAX(db_update_datetime) FROM [{iN_tableName}];";

            DateTime? lastUpdate = await _databaseService.QueryFirstOrDefaultAsync<DateTime?>(query, commandTimeout: 600);
            return lastUpdate ?? new DateTime(1970, 1, 1);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ex.Message);
            return new DateTime(1970, 1, 1);
        }
    }
    /**************************************************/
    public async Task<List<MySqlStoreConversion>> GetPOSStoreConversionListAsync()
    {
        // Builds store conversions from GlobalFileConfig only when the EpicorUseStoreMapping entry
        // exists and parses as true. A missing entry, an unparsable value, false, or any error
        // gives an empty list.
        try
        {
            // Dapper yields null when no row matches, which the null check below relies on.
            GlobalFileConfig? useDigitalConversion = await _databaseService.QueryFirstOrDefaultAsync<GlobalFileConfig?>($"SELECT * FROM GlobalFileConfig WHERE Section='NONE' AND Name='NONE' AND [Key] = 'EpicorUseStoreMapping'", commandTimeout: 600);
            bool epicorUseStoreMapping = false;
            if (useDigitalConversion != null && bool.TryParse(useDigitalConversion.Value, out epicorUseStoreMapping))
            {
                if (epicorUseStoreMapping) // if this value is true then we need to use these Store Number Mappings for Vendor Store # key GlobalConfig values
                {
                    List<GlobalFileConfig> globalConfigStores = await _databaseService.QueryAsync<GlobalFileConfig>($"SELECT * FROM GlobalFileConfig WHERE Section='SETTINGS' AND Name='STOREMATCHUP'", commandTimeout: 600);
                    if (globalConfigStores == null)
                    {
                        return new List<MySqlStoreConversion>(); // just return empty list if nothing is found.
                    }
                    List<MySqlStoreConversion> mySqlStoreConversions = new List<MySqlStoreConversion>();

                    // Rows with a null or empty Key are skipped. The Key becomes
                    // ConvertedStoreNumber and the Value holds an ordinal that is turned back into
                    // the POS store char.
                    foreach (GlobalFileConfig globalFileConfig in globalConfigStores.Where(x => !string.IsNullOrEmpty(x.Key)).ToList())
                    {
                        // The value needs to be decoded from the ordinal back to the char for this to work properly
                        String convertedDecimal = PosStoreCharHelper.OrdinalToChar(globalFileConfig.Value);
                        // If OrdinalToChar yields null, the Key itself is used as POSStoreNumber.
                        MySqlStoreConversion mySqlStoreConversion = new MySqlStoreConversion()
                        {
                            ConvertedStoreNumber = globalFileConfig.Key,
                            POSStoreNumber = convertedDecimal ?? globalFileConfig.Key
                        };
                        mySqlStoreConversions.Add(mySqlStoreConversion);
                    }
                    return mySqlStoreConversions;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ex.Message);
        }
        return new List<MySqlStoreConversion>();
    }
    /**************************************************/
    public async Task<int> GetTableRecordCount(String iN_tableName = "Compass_IN")
    {
        // Returns the table's row count, or 0 after logging any error, so a failed query looks the
        // same as an empty table.
        try
        {
            String cmdQuery = $"SELECT COUNT(*) FROM [{iN_tableName}];";
            return await _databaseService.QueryFirstOrDefaultAsync<int>(cmdQuery, commandTimeout: 600);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ex.Message);
            return 0;
        }
    }
    /**************************************************/
    public async Task<Result<List<IN_POSStoreNumberInfo>>> Get_IN_POSStoreNumberInfoAsync(string whereSql)
    {

        // Queries the MySQL `IN` table for each distinct in_store with its ORD() code and SKU
        // count, logs the rows as a tab-separated table, and returns them wrapped in a Result.
        // Errors become a Failure result instead of an exception.
        try
        {
            // The connection comes from the factory using MySqlConnectionString and is disposed
            // when the block ends.
            using (DbConnection? compassConnection = _connectionFactory.CreateConnection(MySqlConnectionString))
            {
                await compassConnection.OpenAsync();
                String query = @"SELECT `in_store` as in_store, ORD(`in_store`) AS StoreUnicode, COUNT(*) as SkuCount 
                                                    FROM `IN` 
                                                    WHERE ORD(`in_store`) > 0  
                                                    GROUP BY `in_store`;";
                // whereSql replaces the text "WHERE ORD(`in_store`) > 0", so it must carry its own
                // WHERE keyword. For example "WHERE x = 1" yields "WHERE x = 1 AND ORD(`in_store`)
                // > 0", which keeps the ORD filter that drops rows whose in_store code is 0 or
                // empty.
                if (!string.IsNullOrEmpty(whereSql))
                {
                    query = query.Replace("WHERE ORD(`in_store`) > 0", whereSql + " AND ORD(`in_store`) > 0");
                }
                _logger.LogInformation("MySql Query: " + query);
                List<IN_POSStoreNumberInfo> dbInfo = (await compassConnection.QueryAsync<IN_POSStoreNumberInfo>(query)).ToList();

                // Log all the dbInfo
                StringBuilder dbInfoLog = new StringBuilder();
                dbInfoLog.AppendLine("\tin_store\tin_store_char\tStoreUnicode\tStoreUnicode_char\tStoreUnicode_char_string\tSkuCount");
                foreach (var item in dbInfo)
                {
                    string row = $"\t{item.in_store}\t{item.in_store_char}\t{item.StoreUnicode}\t{item.StoreUnicode_char}\t{item.StoreUnicode_char_string}\t{item.SkuCount}";
                    dbInfoLog.AppendLine(row);
                }
                _logger.LogInformation($"Found {dbInfo.Count} `IN` Stores in UpdateMySqlBigLittleReplacement\n{dbInfoLog}");
                // Rows with an empty in_store are logged above but left out of the returned list.
                return Result<List<IN_POSStoreNumberInfo>>.Success(dbInfo.Where(x => !string.IsNullOrEmpty(x.in_store)).ToList());
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ex.Message);
            return Result<List<IN_POSStoreNumberInfo>>.Failure(new Exception("Unable to get IN_POSStoreNumberInfo from MySql: " + ex.Message, ex));
        }
    }
    /**************************************************/
    public async Task<List<MySqlStoreConversion>> GetThreeDigitPOSStoreConversionListAsync()
    {
        // Builds conversions from the CompassStores table. Each store's number is the POS side and
        // its VendorStoreNumber is the converted side.
        try
        {
            List<CompassStore> mySqlStoreConversions = (await _databaseService.QueryAsync<CompassStore>($"SELECT * FROM CompassStores", commandTimeout: 600) ?? new List<CompassStore>()).ToList();
            if (mySqlStoreConversions.Count > 0)
            {
                List<MySqlStoreConversion> returnedStores = new List<MySqlStoreConversion>();
                foreach (CompassStore store in mySqlStoreConversions)
                {
                    // A store without a vendor number is mapped to "99999" and always excluded.
                    // Otherwise Exclude follows the store's Ignore flag.
                    if (string.IsNullOrEmpty(store.VendorStoreNumber))
                    {
                        returnedStores.Add(new MySqlStoreConversion()
                        {
                            POSStoreNumber = store.Store_Number.ToString(),
                            ConvertedStoreNumber = "99999",
                            Exclude = true
                        });
                    }
                    else
                    {
                        returnedStores.Add(new MySqlStoreConversion()
                        {
                            POSStoreNumber = store.Store_Number.ToString(),
                            ConvertedStoreNumber = store.VendorStoreNumber,
                            Exclude = store.Ignore
                        });
                    }

                }
                return returnedStores;
            }
        }
        catch (Exception ex)
        {
            // Both an exception and an empty CompassStores table fall through to the
            // GlobalFileConfig-based list.
            _logger.LogError(ex, ex.Message);
        }

        // If we get to this point an exception was thrown, or there are no "Three Digit" store numbers setup so let's have a look at the old table and do this anyway.
        return await GetPOSStoreConversionListAsync();
    }

    /// <summary>
    /// Removes SKUs from the local IN table that no longer exist on the remote MySQL server for the given store.
    /// When SKUs are deleted upstream, bulk updates don't touch them, so stale rows would otherwise persist.
    /// </summary>
    /// <param name="compassConnection">An already-opened MySQL connection</param>
    /// <param name="epicorStoreNumber">The Epicor store number (char) for this store</param>
    /// <param name="vendorWhereSql">Additional AND clause appended to the MySQL query</param>
    /// <param name="compassINTableName">The local SQL Server table to reconcile</param>
    /// <param name="cancellationToken">Optional cancellation token</param>
    /// <returns>Number of orphaned SKUs deleted</returns>
    public async Task<int> ReconcileDeletedSkusAsync(
        DbConnection compassConnection,
        char epicorStoreNumber,
        string vendorWhereSql,
        string compassINTableName = "Compass_IN",
        CancellationToken cancellationToken = default)
    {
        // The MySQL query uses the open connection passed in, while local reads and deletes go
        // through the database service. Any exception, including a cancellation, is caught below,
        // so the method then returns 0 rather than throwing.
        try
        {
            // ── Step 1: Get all SKUs from MySQL for this store (paginated) ──
            int blockSize = 10000;
            int offset = 0;
            // Remote SKUs are stored uppercased and trimmed, and compared ignoring case, so a
            // local "ab-12 " still matches a remote "AB-12".
            HashSet<string> remoteSkus = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            _logger.LogInformation($"ReconcileDeletedSkus: Querying MySQL for all active SKUs for store '{epicorStoreNumber}'");

            // Pages with MySQL LIMIT offset, count. Worked case: 25,000 SKUs gives pages of 10000,
            // 10000 and 5000, and the short last page ends the loop. With exactly 20,000, a third
            // query returns 0 rows and the check below breaks.
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // vendorWhereSql is appended directly after the store filter, so it must start
                // with AND (or be empty). ORDER BY keeps the paging stable between queries.
                string query = $@"SELECT UPPER(TRIM(in_item_number)) AS in_item_number
                    FROM `IN`
                    WHERE ORD(in_store) = @EpicorStoreCharOrdinal {vendorWhereSql}
                    ORDER BY in_item_number
                    LIMIT {offset}, {blockSize}";

                var skus = (await compassConnection.QueryAsync<string>(new CommandDefinition(query, new { EpicorStoreCharOrdinal = PosStoreCharHelper.CharToWin1252Ordinal(epicorStoreNumber) }, commandTimeout: 300, cancellationToken: cancellationToken))).ToList();
                
                // An empty page ends paging. On the first page this leaves remoteSkus empty, which
                // triggers the skip below.
                if (skus.Count == 0)
                    break;

                foreach (var sku in skus)
                {
                    if (!string.IsNullOrWhiteSpace(sku))
                        remoteSkus.Add(sku);
                }

                _logger.LogInformation($"ReconcileDeletedSkus: Fetched {skus.Count} SKUs (offset {offset}, total so far: {remoteSkus.Count})");

                // A page shorter than blockSize is the last one, which saves one empty query.
                if (skus.Count < blockSize)
                    break;

                offset += blockSize;
            }

            // SAFETY: If MySQL returned 0 SKUs, something is wrong (connection issue, bad query, etc.)
            // Do NOT delete anything — the local table might still have valid data from the last good sync
            if (remoteSkus.Count == 0)
            {
                // Returning 0 here means nothing is deleted whenever the remote side reports no
                // SKUs for the store.
                _logger.LogWarning($"ReconcileDeletedSkus: MySQL returned 0 SKUs for store '{epicorStoreNumber}' — skipping reconciliation to avoid deleting all local data");
                return 0;
            }

            _logger.LogInformation($"ReconcileDeletedSkus: Total remote SKUs for store '{epicorStoreNumber}': {remoteSkus.Count}");

            // ── Step 2: Get all local SKUs for this store ──
            string localQuery = $"SELECT in_item_number FROM [{compassINTableName}] WHERE ASCII(in_store) = @EpicorStoreCharOrdinal";

            // Local rows are matched on the same Win1252 ordinal as the remote ones, so both sides
            // select the same store.
            var localSkus = (await _databaseService.QueryAsync<string>(localQuery, new { EpicorStoreCharOrdinal = PosStoreCharHelper.CharToWin1252Ordinal(epicorStoreNumber) }, commandTimeout: 600) ?? new List<string>()).ToList();

            _logger.LogInformation($"ReconcileDeletedSkus: Local Compass_IN has {localSkus.Count} SKUs for store '{epicorStoreNumber}'");

            // ── Step 3: Find local SKUs that don't exist on the remote server ──
            var orphanedSkus = localSkus
                .Where(sku => !string.IsNullOrWhiteSpace(sku) && !remoteSkus.Contains(sku.Trim()))
                .ToList();

            // Orphans are local SKUs whose trimmed value is absent from the remote set. The
            // original untrimmed values are kept so the DELETE matches the stored text exactly.
            if (orphanedSkus.Count == 0)
            {
                _logger.LogInformation($"ReconcileDeletedSkus: No orphaned SKUs found for store '{epicorStoreNumber}'");
                return 0;
            }

            _logger.LogInformation($"ReconcileDeletedSkus: Found {orphanedSkus.Count} orphaned SKUs for store '{epicorStoreNumber}' — deleting from {compassINTableName}");

            // ── Step 4: Delete orphaned SKUs in blocks ──
            int totalDeleted = 0;

            // Deleting 1000 SKUs per statement keeps the parameters at 1001 per command, within
            // SQL Server's 2100-parameter limit. For example, 2500 orphans run as blocks of 1000,
            // 1000 and 500.
            foreach (var block in orphanedSkus.Chunk(1000))
            {
                string[] skusToDelete = block.ToArray();

                // Dapper expands "IN @OrphanSkus" into one parameter per array element. The store
                // filter keeps the same SKU in other stores untouched.
                string deleteQuery = $@"DELETE FROM [{compassINTableName}]
                    WHERE ASCII(in_store) = @EpicorStoreCharOrdinal
                    AND in_item_number IN @OrphanSkus";

                // The returned counts are summed. A SKU stored on several rows for the same store
                // adds each deleted row.
                int deleted = await _databaseService.ExecuteAsync(deleteQuery, new { EpicorStoreCharOrdinal = PosStoreCharHelper.CharToWin1252Ordinal(epicorStoreNumber), OrphanSkus = skusToDelete });
                totalDeleted += deleted;
            }

            _logger.LogInformation($"ReconcileDeletedSkus: Deleted {totalDeleted} orphaned SKUs from {compassINTableName} for store '{epicorStoreNumber}'");

            return totalDeleted;
        }
        catch (Exception ex)
        {
            // Don't fail the entire import if reconciliation fails — log and continue
            _logger.LogWarning(ex, $"ReconcileDeletedSkus: Failed for store '{epicorStoreNumber}' — skipping reconciliation. Error: {ex.Message}");
            // Returning 0 lets the surrounding import continue. A caller cannot tell a failed
            // reconciliation from one that found nothing to delete.
            return 0;
        }
    }
}
