/*
 * Loads and prepares the store manager grid. InitializeAsync runs a fixed chain of table-creation,
 * migration and repair steps against the database. It then reads one deduplicated StoreManagerInfo
 * row per POS store number and wraps each row in a StoreManagerInfoViewModel wired to this view
 * model's handlers. IsBusy brackets the whole run, and a failure is kept in Exception instead of
 * being thrown. RemoveNotFoundStoresAsync deletes the stores flagged as not found, after a yes/no
 * prompt.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using DevExpress.Mvvm;
using AlveTro.Common.Models.EntitiesOld;
using AlveTro.Common.Models.DTO;
using AlveTro.DataImport.Services;
using AlveTro.Extensions;
using Microsoft.Extensions.Logging;

namespace AlveTro.ViewModels;

public partial class StoreManagerViewModel : ViewModelBase, IDocumentContent
{
    /// <summary>
    /// Rows are grouped by trimmed PosStoreNumber, compared case-sensitively. A blank or null
    /// number gets the unique key '#' plus the id, so such rows are never merged. Within a group,
    /// the row with more of VendorStoreNumber and RSCCode filled wins, then the latest LastUpdate,
    /// then the highest id. For example, a row for "12" with both fields (score 2) beats a newer
    /// row with only a vendor number (score 1).
    /// </summary>
    private const string StoreManagerInfoQuery = @"WITH Ranked AS (
    SELECT *,
        ROW_NUMBER() OVER (
            PARTITION BY COALESCE(NULLIF(LTRIM(RTRIM(PosStoreNumber)), '') COLLATE Latin1_General_CS_AS,
                                  '#' + CAST(StoreManagerInfoId AS nvarchar(20)) COLLATE Latin1_General_CS_AS)
            ORDER BY
                (CASE WHEN NULLIF(LTRIM(RTRIM(VendorStoreNumber)), '') IS NULL THEN 0 ELSE 1 END
                 + CASE WHEN NULLIF(LTRIM(RTRIM(RSCCode)), '') IS NULL THEN 0 ELSE 1 END) DESC,
                LastUpdate DESC,
                StoreManagerInfoId DESC
        ) AS DedupRank
    FROM StoreManagerInfo
    WHERE DeleteDate IS NULL
)
SELECT * FROM Ranked
WHERE DedupRank = 1
ORDER BY ISNULL(PosStoreCharOrdinal, 0), TRY_CONVERT(INT, PosStoreNumber), PosStoreNumber";

    /// <summary>
    /// Initializes StoreManagerViewModel asynchronously with progress reporting.
    /// </summary>
    internal async Task InitializeAsync(Action<int, string> progressCallback)
    {
        IsBusy = true;
        
        this.progressCallback = progressCallback;
        
        try
        {
            // Ensure StoreManagerInfo table exists before querying (prevents error on first use)
            progressCallback?.Invoke(5, "Creating Store Manager table...");
            await EnsureStoreManagerTableAsync();
            
            // Each step is awaited before the next starts, so every repair sees the database
            // changes of the steps before it.
            progressCallback?.Invoke(15, "Checking migration...");
            await NormalizeLegacyStorematchupOrdinalsAsync();

            await MigrateFromLegacySourcesAsync();

            await CarryOverLegacyCompassTablesAsync();

            await RemoveCodePointArtifactRowsAsync();

            await DeduplicateStoreManagerInfoAsync();

            await NormalizeRawByteStoreNumbersAsync();

            await RepairGenericPosOrdinalCorruptionAsync();

            await RepairSentinelVendorNumbersAsync();

            await SupplementFromGlobalFileConfigAsync();

            // Merging uses the configured point-of-sale system type and runs after the
            // single-table repairs above.
            await StoreManagerDuplicates.MergeAsync(_databaseService, _applicationSettings.PointOfSaleSystemType);
            await ProjectMi9BranchesAsync();
            await PrepareSyrelinStoresAsync();
            await RepointSingleStoreToLicensedStoreNumberAsync();
            await ApplyUnmatchedStoreExclusionAsync();

            // The binary-to-ASCII auto-mapping runs only when IsINDecoded is true.
            if (IsINDecoded)
            {
                await _epicorFTPFileExtractorService.AutoMapBinaryToAsciiAsync();
            }

            // Zones are fetched only while the zone column is shown and the list is still empty,
            // so a repeated initialize reuses the list it already loaded.
            if (ZoneColumnVisible && SybefenZoneList.Count == 0)
            {
                progressCallback?.Invoke(25, "Loading Sybefen zones...");
                SybefenZoneList = await _apiClient.GetSybefenZonesAsync();
            }

            progressCallback?.Invoke(35, "Loading RSCs...");
            RSCs = new ObservableCollection<RSCDTO>(LoadRSCsForVendor());
            storeGroups = null;

            progressCallback?.Invoke(50, "Loading store records...");
            // A null query result becomes an empty list, so the loop below creates no stores
            // instead of failing.
            var rows = (await _databaseService.QueryAsync<StoreManagerInfo>(StoreManagerInfoQuery, null, 600, false)
                        ?? new List<StoreManagerInfo>()).ToList();

            progressCallback?.Invoke(70, "Building view models...");
            var storeViewModels = new List<StoreManagerInfoViewModel>();
            var storeGroupsViewModel = DI.Get<StoreGroupsViewModel>();
            storeGroupsViewModel.Initialize(StoreGroups);

            (Stores?.ToList() ?? new List<StoreManagerInfoViewModel>()).ForEach(x =>
            {
                x.OnCreateStoreGroup -= OnCreateStoreGroup;
                x.OnVendorStoreNumberChanged -= OnVendorStoreNumberChanged;
                x.PropertyChanged -= OnStorePropertyChanged;
            });

            foreach (var row in rows)
            {
                var store = DI.Get<StoreManagerInfoViewModel>();
                store.Initialize(row);
                store.UseStoreGrouping = UseStoreGrouping;
                store.StoreGroupsViewModel = storeGroupsViewModel;

                // A group's zone overrides the row's zone only when grouping is on, the group id
                // is positive and the matching group has a zone. Otherwise the row keeps its own
                // zone.
                if (UseStoreGrouping && row.StoreGroupID > 0)
                {
                    var group = StoreGroups.FirstOrDefault(v => v.ID == row.StoreGroupID);
                    if (group?.ZoneNumber != null)
                    {
                        row.ZoneNumberOverride = group.ZoneNumber;
                    }
                }

                store.OnCreateStoreGroup += OnCreateStoreGroup;
                store.OnVendorStoreNumberChanged += OnVendorStoreNumberChanged;
                store.PropertyChanged += OnStorePropertyChanged;
                store.CanUseVendorStoreNumber = CanUseVendorStoreNumber;
                storeViewModels.Add(store);
            }

            Stores = new ObservableCollection<StoreManagerInfoViewModel>(storeViewModels);
            UpdateVendorConflictNotice();

            // The check is fed the count of non-deleted stores and the count of those that are
            // also not excluded. It can only switch ShowExcluded on, never off.
            if (ShowExcludedByDefault(
                    storeViewModels.Count(x => !x.Deleted),
                    storeViewModels.Count(x => !x.Deleted && !x.Excluded)))
            {
                ShowExcluded = true;
            }

            // These properties depend on the new Stores collection, so they are raised after it is
            // assigned.
            RaisePropertiesChanged(
                "AllowStoreGrouping",
                "ShowStoreGroupingColumn",
                "ShowIgnoreRetailForGroupPriceColumn",
                "HasMissingRequiredInformation",
                "HasNotFoundStores",
                "ActiveStoresSummary");

            progressCallback?.Invoke(80, "Validating Sybefen zones...");
            if (ZoneColumnVisible)
            {
                await ValidateSybefenZoneAssignmentsAsync(storeViewModels);
            }

            progressCallback?.Invoke(90, "Loading cloud store settings...");
            // The form is marked dirty if the cloud settings or the majority RSC default changed
            // any store. The projection call's outcome does not affect IsDirty.
            bool spagoDirty = await ApplyCloudStoreSettingsAsync(storeViewModels);
            bool rscMajorityDirty = ApplyMajorityRscDefault(storeViewModels);
            await ProjectStoreMappingsToGlobalFileConfigAsync(false);

            IsDirty = spagoDirty || rscMajorityDirty;
            progressCallback?.Invoke(100, "Initialization complete.");
            // InitSuccess is set only after every step has completed without throwing.
            InitSuccess = true;
        }
        catch (Exception e)
        {
            // The exception is stored and logged rather than rethrown, so callers must check
            // Exception or InitSuccess.
            Exception = e;
            _logger.LogError(e, "StoreManagerViewModel.InitializeAsync failed");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Removes the stores that are marked as not found, after asking the user for confirmation.
    /// </summary>
    public async Task RemoveNotFoundStoresAsync()
    {
        // ToList takes a snapshot because Stores is modified inside the loop below. A null Stores
        // yields an empty list, and the method returns without prompting.
        var notFoundStores = (Stores ?? new ObservableCollection<StoreManagerInfoViewModel>())
            .Where(x => x.IsNotFound && !x.Deleted)
            .ToList();

        if (notFoundStores.Count == 0)
        {
            return;
        }

        string message = notFoundStores.Count == 1
            ? "Remove the 1 'Not Found' store? This store no longer appears in Compass_IN."
            : $"Remove {notFoundStores.Count} 'Not Found' stores? These stores no longer appear in Compass_IN.";

        if (MessageBoxService.ShowMessage(message, "Remove Not Found Stores", MessageButton.YesNo, MessageIcon.Question) != MessageResult.Yes)
        {
            return;
        }

        // Each store is deleted on its own. A failed delete is logged, the store stays in Stores,
        // and the remaining stores are still processed.
        foreach (var store in notFoundStores)
        {
            try
            {
                store.OnCreateStoreGroup -= OnCreateStoreGroup;
                await _databaseService.DeleteAsync(store.StoreManagerInfo, null);
                Stores?.Remove(store);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Failed to remove NotFound StoreManagerInfo {Id}", store.StoreManagerInfoId);
            }
        }

        // These are raised once after the loop, whether or not every delete succeeded.
        RaisePropertiesChanged("Stores", "HasNotFoundStores", "ActiveStoresSummary");
    }
}
