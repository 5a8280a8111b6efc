/*
 * Works on the local MySQL COMPASS database. It bulk inserts IN, INX and DW item rows and creates
 * the IN table and its index. It reads last update times, record counts and store conversion
 * lists. It reconciles deleted SKUs through a connection the caller passes in.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Models.EpicorCompass;
using AlveTro.Common.Models;

namespace AlveTro.DataImport.Services;

/// <summary>
/// Centralized service for MySQL COMPASS local database operations.
/// </summary>
public interface IMySqlCompassLocalDataService
{
    string MySqlConnectionString { get; }
    Task EnsureColumnCollationAsync(string tableName, string columnName, string desiredCollation);
    /// <summary>
    /// The DW item and IN inserts take a drop-existing-table flag; the INX insert has none.
    /// </summary>
    Task BulkInsertMySqlDWItemDataAsync(List<DW_Item_Model_mySql> inData, bool dropIfTableExists, string dw_item_tableName);
    Task BulkInsertMySqlINDataAsync(List<IN_Model_mySql> inData, bool dropTableIfExists, string iN_tableName);
    Task BulkInsertMySqlINXDataAsync(List<INX_Model_mySql> inData, string inx_tableName);
    Task<bool> CreateIfNotExists(string iN_tableName);
    Task CreateINDataTable(bool dropifExists, bool makeIndex, string iN_tableName);
    Task<bool> CreateINIndexIfNotExists(string iN_tableName);
    /// <summary>
    /// The nullable result allows for no recorded update time; storeNumber is an optional single
    /// char.
    /// </summary>
    Task<DateTime?> Getlast_sql_db_update_datetime(string iN_tableName, char? storeNumber = null);
    Task<DateTime?> Getlast_sql_db_update_dw_item_datetime(string iN_tableName = "Compass_dw_item");
    Task<List<MySqlStoreConversion>> GetPOSStoreConversionListAsync();
    /// <summary>
    /// The table name defaults to "Compass_IN"; the DW item time defaults to "Compass_dw_item".
    /// </summary>
    Task<int> GetTableRecordCount(string iN_tableName = "Compass_IN");
    Task<List<MySqlStoreConversion>> GetThreeDigitPOSStoreConversionListAsync();
    Task<Result<List<IN_POSStoreNumberInfo>>> Get_IN_POSStoreNumberInfoAsync(string whereSql);
    /// <summary>
    /// Runs on the caller's DbConnection with a single-char store number and a vendor WHERE
    /// fragment, returns an int and accepts cancellation.
    /// </summary>
    Task<int> ReconcileDeletedSkusAsync(DbConnection compassConnection, char epicorStoreNumber, string vendorWhereSql, string compassINTableName = "Compass_IN", CancellationToken cancellationToken = default);
}
