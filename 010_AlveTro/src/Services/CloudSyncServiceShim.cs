/*
 * Adapts the ICloudSyncService interface onto a legacy sync service: Initialize stores the local
 * and cloud connection strings plus optional splash-screen callbacks, and each supported sync call
 * forwards these together with the primary vendor id and the batch size optimizer. Initialize must
 * run before either the MM vendor or GTIN sync, or those calls throw before reaching the legacy
 * service. Progress reports are converted from a plain (progress, max) pair into splash-screen
 * event args. Table-to-local sync is not carried out here and comes back as a failed result.
 */
using System.Data;
using AlveTro.Common;
using AlveTro.Common.Enums;
using AlveTro.Common.Services;
using AlveTro.CloudSync.Helpers;
using AlveTro.CloudSync.Models;
using AlveTro.CloudSync.Services;
using AlveTro.Services.ConfigurationServices;

namespace AlveTro.Services
{
   /// <summary>
   /// Deprecated compatibility shim implementing ICloudSyncService over the legacy sync service.
   /// Do NOT add new behavior here.
   /// </summary>
   [Obsolete("Use IMultiTableSyncService for modern RowVersion-based incremental sync.")]
   public class CloudSyncServiceShim : ICloudSyncService
   {
      private ILegacyCloudSyncService _legacyService;
      private ApplicationSettingsService _appSettings;
      private IBatchSizeOptimizerFactory _batchSizeOptimizer;

      public CloudSyncServiceShim(
          ILegacyCloudSyncService legacyService,
          ApplicationSettingsService appSettings,
          IBatchSizeOptimizerFactory batchSizeOptimizer)
      {
          _legacyService = legacyService;
          _appSettings = appSettings;
          _batchSizeOptimizer = batchSizeOptimizer;
      }
      /// <summary>
      /// Both strings stay null until Initialize runs, and EnsureInitialized relies on that null
      /// state to reject sync calls made too early.
      /// </summary>
      private string? _localConnectionString;
      private string? _cloudConnectionString;
      private Action<string>? _setSplashScreenState;
      private Action<SetSplashScreenProgressEventArgs>? _setSplashScreenProgress;

      public string VendorName { get; set; }
      public VendorTypeEnum VendorType { get; set; }

      public void Initialize(
         IDbConnection localDB,
         IDbConnection cloudDB,
         string localConnectionString,
         string localTableName = "",
         string cloudTableName = "",
         Action<string>? setSplashScreenState = null,
         Action<SetSplashScreenProgressEventArgs>? setSplashScreenProgress = null)
      {
         _localConnectionString = localConnectionString;
         // Only the cloud connection's string is kept, because the legacy sync methods take
         // connection strings rather than connection objects.
         _cloudConnectionString = cloudDB.ConnectionString;
         _setSplashScreenState = setSplashScreenState;
         _setSplashScreenProgress = setSplashScreenProgress;
      }

      public async Task<SyncProcessingResults> SyncMMVendorDataAsync(
         SyncMode syncMode,
         IGlobalFileConfigService globalFileConfigService)
      {
         // Throws InvalidOperationException before any settings or configuration are read if
         // Initialize was never called.
         EnsureInitialized();

         int vendorId = _appSettings.PrimaryVendorId;
         // The RSC list comes from the STORERSC configuration, so the MM sync needs the global
         // config service in addition to app settings.
         List<string> rscs = await ResolveRSCsAsync(globalFileConfigService);

         return await _legacyService.SyncMMVendorDataAsync(
            _cloudConnectionString!,
            _localConnectionString!,
            vendorId,
            rscs,
            syncMode,
            _batchSizeOptimizer,
            _setSplashScreenState,
            WrapProgress());
      }

      public async Task<SyncProcessingResults> SyncVendorGTINDataAsync(
         SyncMode syncMode,
         IGlobalFileConfigService globalFileConfigService)
      {
         EnsureInitialized();

         int vendorId = _appSettings.PrimaryVendorId;

         // Unlike the MM vendor sync, the GTIN sync takes no RSC list, only the primary vendor id.
         return await _legacyService.SyncVendorGTINDataAsync(
            _cloudConnectionString!,
            _localConnectionString!,
            vendorId,
            syncMode,
            _batchSizeOptimizer,
            _setSplashScreenState,
            WrapProgress());
      }

      public Task<SyncProcessingResults> SyncCloudTableToLocalAsync(
         string tableName,
         IGlobalFileConfigService globalFileConfigService,
         CancellationToken cancellationToken = default)
      {
         // Not supported by this shim: it returns a failed result instead of syncing.
         SyncProcessingResults result = new(SyncTableType.Shared);
         // The failure is recorded in the returned result rather than thrown, so callers must
         // check the result to notice it.
         result.Fail(new NotSupportedException("SyncCloudTableToLocalAsync is not available in this UI build. Use the CloudSync console/worker implementation."));
         return Task.FromResult(result);
      }

      private void EnsureInitialized()
      {
         // Only the two connection strings are checked; the splash callbacks may legitimately stay
         // null.
         if (_localConnectionString is null || _cloudConnectionString is null)
            throw new InvalidOperationException("CloudSyncServiceShim must be initialized via Initialize() before calling sync methods.");
      }

      private Action<double, double>? WrapProgress()
      {
         // With no progress callback, null is passed on, so the legacy service gets no progress
         // delegate at all.
         if (_setSplashScreenProgress is null)
            return null;

         return (progress, maxProgress) =>
            _setSplashScreenProgress(new SetSplashScreenProgressEventArgs(progress, maxProgress));
      }

      /// <summary>
      /// Resolves the store RSC codes for sync. Checks for multiple distinct RSCs in STORERSC config
      /// (multi-retailer passthrough pattern), falling back to single PrimaryRSC.
      /// </summary>
      private async Task<List<string>> ResolveRSCsAsync(IGlobalFileConfigService globalFileConfigService)
      {
         List<KeyValuePair<string, string>> stores = await globalFileConfigService.GetKeyValuePairListAsync("SETTINGS", "STORERSC");
         // For example, STORERSC values A, B, A give the distinct list [A, B], which has two
         // entries and is returned as is.
         var distinctRscs = stores.Select(x => x.Value).Distinct().ToList();
         if (distinctRscs.Count > 1 && stores.Count > 0)
            return distinctRscs;

         // A STORERSC list that is empty or holds one distinct value ends up here, so the result
         // always holds at least one RSC.
         return [_appSettings.RSC];
      }
   }
}
