using AlveTro.CloudSync.Models;
using AlveTro.Common.Services;

namespace AlveTro.Services;

/// <summary>
/// Legacy whole-table-pull sync contract. New code should use IMultiTableSyncService.
/// </summary>
[Obsolete("Use IMultiTableSyncService for modern RowVersion-based incremental sync.")]

public interface ICloudSyncService
{
    /// <summary>
    /// Marked Obsolete, so every use gives a compiler warning; new sync work goes through
    /// IMultiTableSyncService. Call Initialize before any sync method so both connections and the
    /// table names are set. The sync mode decides how the vendor data is pulled.
    /// </summary>
    Task<SyncProcessingResults> SyncMMVendorDataAsync(Common.Enums.SyncMode syncMode, IGlobalFileConfigService globalFileConfigService);
    Task<SyncProcessingResults> SyncVendorGTINDataAsync(Common.Enums.SyncMode syncMode, IGlobalFileConfigService globalFileConfigService);

    /// <summary>
    /// Syncs a specific table from cloud to local database.
    /// </summary>
    /// <param name="tableName">Name of the table to sync (e.g., "PricingStrategies")</param>
    /// <param name="globalFileConfigService">File configuration service</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Sync processing results</returns>
    Task<SyncProcessingResults> SyncCloudTableToLocalAsync(string tableName, IGlobalFileConfigService globalFileConfigService, CancellationToken cancellationToken = default);

    // Configuration properties
    string VendorName { get; set; }
    /// <summary>
    /// VendorName and VendorType configure which vendor's data the sync methods pull; set them
    /// together with Initialize.
    /// </summary>
    Common.Enums.VendorTypeEnum VendorType { get; set; }

    /// <summary>
    /// Initialize the sync service with required dependencies and configuration.
    /// </summary>
    /// <param name="localDB">Local database connection</param>
    /// <param name="cloudDB">Cloud database connection</param>
    /// <param name="localConnectionString">Local database connection string</param>
    /// <param name="localTableName">Local table name override (optional)</param>
    /// <param name="cloudTableName">Cloud table name override (optional)</param>
    /// <param name="setSplashScreenState">UI state update callback (optional)</param>
    /// <param name="setSplashScreenProgress">UI progress update callback (optional)</param>
    void Initialize(System.Data.IDbConnection localDB, System.Data.IDbConnection cloudDB, string localConnectionString, string localTableName = "", string cloudTableName = "", Action<string>? setSplashScreenState = null, Action<Common.SetSplashScreenProgressEventArgs>? setSplashScreenProgress = null);
}
