using AlveTro.CloudSync.Helpers;
using AlveTro.CloudSync.Models;
using AlveTro.Common.Enums;

namespace AlveTro.CloudSync.Services;

/// <summary>
/// Interface for the cloud sync service handling SYBEFEN data synchronization.
/// </summary>
[Obsolete("Use IMultiTableSyncService for modern RowVersion-based incremental sync.")]
public interface ILegacyCloudSyncService
{
    /// <summary>
    /// Synchronizes MMVendor data from cloud to local database.
    /// Processes data in configurable chunks to handle large datasets.
    /// </summary>
    /// <param name="cloudConnectionString">SQL Server connection string for cloud database.</param>
    /// <param name="localConnectionString">SQL Server connection string for local database.</param>
    /// <param name="vendorId">Filter by associated vendor. Set the value to zero to sync all vendors.</param>
    /// <param name="rscs">List of RSC values to filter by. If null or empty, no RSC filter is applied.</param>
    /// <param name="syncMode">Defines whether to execute the statement to just check for new data or to actually update the local environment with the data.</param>
    /// <param name="batchSizeOptimizerFactory">Factory for creating batch size optimizers that adapt to network speed.</param>
    /// <param name="onStateChanged">Optional callback for UI state updates.</param>
    /// <returns>Sync results summary.</returns>
    Task<SyncProcessingResults> SyncMMVendorDataAsync(
        string cloudConnectionString,
        string localConnectionString,
        int vendorId,
        List<string> rscs,
        SyncMode syncMode,
        IBatchSizeOptimizerFactory? batchSizeOptimizerFactory = null,
        Action<string>? onStateChanged = null,
        Action<double, double>? onProgressChanged = null);

    /// <summary>
    /// Synchronizes VendorGTIN data from cloud to local database for a specific vendor.
    /// Processes data in configurable batches to handle large datasets.
    /// </summary>
    /// <param name="cloudConnectionString">SQL Server connection string for cloud database.</param>
    /// <param name="localConnectionString">SQL Server connection string for local database.</param>
    /// <param name="vendorId">Filter by vendor ID.</param>
    /// <param name="syncMode">Defines whether to execute the statement to just check for new data or to actually update the local environment with the data.</param>
    /// <param name="batchSizeOptimizerFactory">Factory for creating batch size optimizers that adapt to network speed.</param>
    /// <param name="onStateChanged">Optional callback for UI state updates.</param>
    /// <returns>Sync results summary.</returns>
    Task<SyncProcessingResults> SyncVendorGTINDataAsync(
        string cloudConnectionString,
        string localConnectionString,
        int vendorId,
        SyncMode syncMode,
        IBatchSizeOptimizerFactory? batchSizeOptimizerFactory = null,
        Action<string>? onStateChanged = null,
        Action<double, double>? onProgressChanged = null);
}
