using AlveTro.CloudSync.Models;

namespace AlveTro.CloudSync.Services;

/// <summary>
/// Interface for multi-table sync operations with comprehensive progress tracking.
/// </summary>
public interface IMultiTableSyncService
{
    /// <summary>
    /// Syncs a single table and reports progress through the provided callbacks.
    /// The cloudSyncProxy parameter, when supplied, routes cloud access through the API proxy.
    /// </summary>
    Task<TableSyncResult> SyncSingleTableAsync(
        string cloudConnectionString,
        string localConnectionString,
        TableSyncRequest request,
        Action<string>? onStateChanged = null,
        Action<double>? onProgressChanged = null,
        CancellationToken cancellationToken = default,
        ICloudSyncProxy? cloudSyncProxy = null);

    /// <summary>
    /// Syncs multiple tables for a vendor in sequence. The cloudSyncProxy parameter, when
    /// supplied, routes all cloud access through the API proxy.
    /// </summary>
    Task<List<TableSyncResult>> SyncVendorAsync(
        string cloudConnectionString,
        string localConnectionString,
        IVendorSyncRequest request,
        Action<string>? onStateChanged = null,
        Action<double>? onProgressChanged = null,
        CancellationToken cancellationToken = default,
        ICloudSyncProxy? cloudSyncProxy = null);

    /// <summary>
    /// Syncs VelleRex vendor data.
    /// </summary>
    Task<List<TableSyncResult>> SyncVelleRexAsync(
        string cloudConnectionString,
        string localConnectionString,
        VelleRexSyncRequest request,
        Action<string>? onStateChanged = null,
        Action<double>? onProgressChanged = null,
        CancellationToken cancellationToken = default,
        ICloudSyncProxy? cloudSyncProxy = null);

    /// <summary>
    /// Syncs Do it Best vendor data.
    /// </summary>
    Task<List<TableSyncResult>> SyncTorlaTecAsync(
        string cloudConnectionString,
        string localConnectionString,
        TorlaTecSyncRequest request,
        Action<string>? onStateChanged = null,
        Action<double>? onProgressChanged = null,
        CancellationToken cancellationToken = default,
        ICloudSyncProxy? cloudSyncProxy = null);

    /// <summary>
    /// Syncs multiple vendors in sequence.
    /// </summary>
    Task<MultiVendorSyncResult> SyncMultipleVendorsAsync(
        string cloudConnectionString,
        string localConnectionString,
        MultiVendorSyncRequest request,
        Action<string>? onStateChanged = null,
        Action<double>? onProgressChanged = null,
        CancellationToken cancellationToken = default,
        ICloudSyncProxy? cloudSyncProxy = null);
}
