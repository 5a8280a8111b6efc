using DevExpress.Mvvm.DataAnnotations;
using AlveTro.Extensions;
using AlveTro.Helper;
using AlveTro.Services;
using AlveTro.Common.Constants;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using DevExpress.Mvvm;
using Microsoft.Extensions.Logging;
using AlveTro.Common.Enums;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Models.DTO;
using AlveTro.Common.Services;
using AlveTro.Common.Models;
using AlveTro.Services.ConfigurationServices;
using System.Text.RegularExpressions;

namespace AlveTro.ViewModels
{
    /// <summary>
    /// Shows how current the vendor catalog and point-of-sale data are
    /// </summary>
    [POCOViewModel]
    public class DataAgingViewModel : ViewModelBase, IDocumentContent, IDisposable
    {
        #region Fields
        private readonly DateTime DefaultDate = new DateTime();
        private readonly DataAgingIndicatorPlanner.Result agingResult;

        // Services
        private readonly IApiClientService apiClientService;
        private readonly DatabaseService databaseService;
        private readonly ILogger<DataAgingViewModel> logger;

        // Display
        private bool showDataAgingViewAtStartup;
        private readonly bool usesModernCloudSync;
        private readonly IGlobalFileConfigService globalFileConfigService;
        private readonly ApplicationSettingsService applicationSettingsService;
        private readonly ILorraBexKnownListService knownListService;

        // Compiled regex for DRAVEZA RSC parsing
        private static readonly Regex DravezaRscPattern = new(
            @"^DRAVEZA Catalog RSC (\d+)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // Maps SyncStatistics TableName → display name
        private static readonly Dictionary<string, string> SyncTableDisplayNames =
            new(StringComparer.OrdinalIgnoreCase)
            {
                ["dbo.SybefenCatalogRecords"]             = "Sybefen Catalog",
                ["dbo.SybefenZoneRecords"]                = "Sybefen Zone Pricing",
                ["dbo.SybefenPlanogramRecords"]           = "Planograms",
                ["dbo.SybefenStoreDepartmentZoneRecords"] = "Store Zone Assignments",
                ["dbo.SybefenTaxonomyRecords"]            = "Taxonomy",
                ["dbo.SybefenMappPricingRecords"]         = "MAPP Pricing",
                ["dbo.DRAVEZACatalogRecords"]             = "DRAVEZA Catalog",
                ["dbo.DRAVEZAPriceLevelRoundingDetails"]  = "DRAVEZA Price Rounding",
                ["dbo.DRAVEZASkuProductClassificationRecords"] = "DRAVEZA SKU Classification",
                ["dbo.DRAVEZAProductClassificationRecords"]    = "DRAVEZA Product Classification",
                ["dbo.VendorGTIN"]                    = "Vendor GTIN",
            };

        // Maps CatalogFileStatus.FriendlyName → SyncStatistics TableName to surface "last synced"
        // data in the vendor catalog date table. Names match GetCatalogSyncInfoAsync return values.
        private static readonly Dictionary<string, string> CatalogFriendlyNameToSyncTable =
            new(StringComparer.OrdinalIgnoreCase)
            {
                ["Sybefen Catalog"]                 = "dbo.SybefenCatalogRecords",
                ["Sybefen Zone Pricing"]            = "dbo.SybefenZoneRecords",
                ["Store Zone Assignments"]      = "dbo.SybefenStoreDepartmentZoneRecords",
                ["Plus Planograms"]             = "dbo.SybefenPlanogramRecords",
                ["Neighborhood Planograms"]     = "dbo.SybefenPlanogramRecords",
                ["Convenience Planograms"]      = "dbo.SybefenPlanogramRecords",
                ["Super Planograms"]            = "dbo.SybefenPlanogramRecords",
                ["MAPP Pricing"]                = "dbo.SybefenMappPricingRecords",
                ["Taxonomy"]                    = "dbo.SybefenTaxonomyRecords",
                ["DRAVEZA Catalog RSC 1"]           = "dbo.DRAVEZACatalogRecords",
                ["DRAVEZA Catalog RSC 2"]           = "dbo.DRAVEZACatalogRecords",
                ["DRAVEZA Catalog RSC 3"]           = "dbo.DRAVEZACatalogRecords",
                ["DRAVEZA Catalog RSC 4"]           = "dbo.DRAVEZACatalogRecords",
                ["DRAVEZA Catalog RSC 5"]           = "dbo.DRAVEZACatalogRecords",
                ["DRAVEZA Catalog RSC 6"]           = "dbo.DRAVEZACatalogRecords",
                ["DRAVEZA Catalog RSC 7"]           = "dbo.DRAVEZACatalogRecords",
                ["DRAVEZA Catalog RSC 8"]           = "dbo.DRAVEZACatalogRecords",
            };
        #endregion

        #region Commands
        public async Task InitilizeAsync()
        {
            // Pass the primary vendor explicitly
            int vendorTypeEnum = (int)applicationSettingsService.PrimaryVendorType;
            CatalogFileStatuses = await apiClientService.GetCatalogSyncInfoAsync(vendorTypeEnum);

            // DRAVEZA vendors publish one catalog per RSC. Cross-reference each catalog's RSC against
            // the configured store RSCs so the list reflects what's relevant to this install.
            if (applicationSettingsService.PrimaryVendorType.UsesDravezaCatalog())
            {
                // If anything throws, CatalogFileStatuses keeps the full unfiltered list from the
                // API. The catalog is never left empty because the RSC lookup failed.
                try
                {
                    var storeRSCs = await GetStoreRSCListAsync();
                    CatalogFileStatuses = CatalogFileStatuses
                        .Where(c =>
                        {
                            var m = DravezaRscPattern.Match(c.FriendlyName);
                            // Catalog names that are not "DRAVEZA Catalog RSC N" always pass. RSC
                            // names pass only when N, padded to two digits, is among the store
                            // RSCs. For example, "DRAVEZA Catalog RSC 3" matches the store RSC "03".
                            return !m.Success || storeRSCs.Contains(m.Groups[1].Value.PadLeft(2, '0'));
                        })
                        .ToList();
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, "Failed to filter catalog to store RSCs — showing all");
                }
            }

            RaisePropertyChanged(nameof(CatalogFileStatuses));
            RaisePropertyChanged(nameof(HasCatalogFileStatuses));

            // Max throws on an empty sequence. With no catalogs, CatalogAvailableDate stays null
            // and HasCatalogAvailableDate stays false.
            if (CatalogFileStatuses.Count > 0)
            {
                CatalogAvailableDate = CatalogFileStatuses.Max(x => x.ProcessDate);
                RaisePropertyChanged(nameof(CatalogAvailableDate));
                RaisePropertyChanged(nameof(HasCatalogAvailableDate));
                RaisePropertyChanged(nameof(CatalogAvailableDateString));
            }

            // Load SYBEFEN zone summaries (only for SYBEFEN vendors with zone records in the database)
            if (IsSybefenVendor)
            {
                await LoadSybefenZoneSummariesAsync();
            }

            // Load vendor catalog sync history (when each vendor's data was last pulled)
            await LoadSyncHistoryAsync();

            // Merge SyncStatistics dates onto catalog file statuses for the date column
            PopulateCatalogLocalSyncDates();

            // Enrich DRAVEZA catalog friendly names with RSC location names
            EnrichDravezaCatalogFriendlyNames();

            // Load recent POS import history (what was imported and when)
            await LoadImportHistoryAsync();
        }

        /// <summary>
        /// Queries SybefenZoneRecords for zone name, count, and most recent import timestamp.
        /// Only called for SYBEFEN vendors — non-SYBEFEN installs have no zone records.
        /// </summary>
        private async Task LoadSybefenZoneSummariesAsync()
        {
            var zones = await databaseService.QueryAsync<SybefenZoneSummary>(@"SELECT Zone, COUNT(*) AS RecordCount, MAX(LastUpdate) AS LastUpdate
FROM SybefenZoneRecords
WHERE DeleteDate IS NULL
GROUP BY Zone
ORDER BY Zone");
            // A null result becomes an empty list, so HasSybefenZoneSummaries is false rather than the
            // binding failing.
            SybefenZoneSummaries = zones ?? new List<SybefenZoneSummary>();
            RaisePropertyChanged(nameof(SybefenZoneSummaries));
            RaisePropertyChanged(nameof(HasSybefenZoneSummaries));
        }

        /// <summary>
        /// Loads the most recent successful sync per table from SyncStatistics.
        /// </summary>
        private async Task LoadSyncHistoryAsync()
        {
            // The CTE picks the latest *Success* row per table (for record counts + refresh date) and
            // also the latest attempt of any status (so a failed sync can be flagged against an
            // otherwise-fresh last-good record).
            try
            {
                // Guard: installs without the SyncStatistics table are skipped rather than erroring.
                if (!await databaseService.TableExistsAsync("SyncStatistics"))
                    return;

                // LatestSuccess drives the rows, so a table whose syncs have all failed never
                // appears. LatestAttempt only marks whether the newest attempt of any status
                // failed. Its error text is empty unless that attempt failed.
                var history = await databaseService.QueryAsync<SyncHistorySummary>(@"WITH LatestSuccess AS (
    SELECT TableName, SyncEndTimeUtc, TotalRowsAfter,
           ROW_NUMBER() OVER (PARTITION BY TableName ORDER BY SyncEndTimeUtc DESC) AS rn
    FROM SyncStatistics
    WHERE Status = 'Success'
),
LatestAttempt AS (
    SELECT TableName, SyncEndTimeUtc, Status, ErrorMessage,
           ROW_NUMBER() OVER (PARTITION BY TableName ORDER BY SyncEndTimeUtc DESC) AS rn
    FROM SyncStatistics
)
SELECT s.TableName,
       s.SyncEndTimeUtc AS LastSyncDate,
       ISNULL(s.TotalRowsAfter, 0) AS RecordCount,
       a.Status,
       CAST(CASE WHEN a.Status = 'Failed' THEN 1 ELSE 0 END AS bit) AS LastAttemptFailed,
       ISNULL(CASE WHEN a.Status = 'Failed' THEN a.ErrorMessage END, '') AS LastAttemptError
FROM LatestSuccess s
LEFT JOIN LatestAttempt a ON a.TableName = s.TableName AND a.rn = 1
WHERE s.rn = 1
ORDER BY s.TableName");

                if (history != null && history.Count > 0)
                {
                    foreach (var item in history)
                    {
                        // Tables that are not in SyncTableDisplayNames show their raw name with
                        // "dbo." removed, so "dbo.Foo" displays as "Foo".
                        item.DisplayName = SyncTableDisplayNames.TryGetValue(item.TableName, out var dn)
                            ? dn
                            : item.TableName.Replace("dbo.", "");
                        // SyncEndTimeUtc is stored in UTC. It is converted to local time here so
                        // that the date-only checks in ShowVendorSyncDivergenceWarning compare
                        // against the local vendor-update date.
                        item.LastSyncDate = item.LastSyncDate.ToLocalTime();
                    }
                    SyncHistorySummaries = history;
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Failed to load sync history for Data Aging view");
            }

            // These notifications are raised even when the query failed or returned nothing, so
            // bindings always re-read the (possibly still empty) history.
            RaisePropertyChanged(nameof(SyncHistorySummaries));
            RaisePropertyChanged(nameof(HasSyncHistory));
            RaisePropertyChanged(nameof(ShowVendorSyncDivergenceWarning));
            RaisePropertyChanged(nameof(VendorSyncDivergenceMessage));
        }

        // Max LastSyncDate across all sync-history rows, nullable. Shared by the divergence
        // message and ShowVendorSyncDivergenceWarning below.
        private DateTime? NewestTableSyncDate =>
            SyncHistorySummaries.Count == 0 ? null : SyncHistorySummaries.Max(s => s.LastSyncDate);

        // True when the newest local sync-table row trails the vendor's reported "last updated"
        // date by at least a DATE (not a time) — i.e. the newest sync is older than the vendor
        // data.
        public virtual bool ShowVendorSyncDivergenceWarning
        {
            get
            {
                // The warning applies only to vendors that use modern cloud sync and only when a
                // vendor update date has been recorded. A default DateTime counts as "no date".
                if (!LastVendorDataUpdateHasDate || !usesModernCloudSync)
                    return false;

                DateTime? latest = NewestTableSyncDate;
                if (!latest.HasValue)
                    return false;

                // Date-only comparison: a genuine divergence is at least one whole day older.
                return latest.Value.Date < LastVendorDataUpdate.Date;
            }
        }

        public virtual string VendorSyncDivergenceMessage
        {
            get
            {
                // This returns an empty string when there is no sync history. The message does not
                // check the warning condition itself, so it relies on the view showing it only
                // when ShowVendorSyncDivergenceWarning is true.
                if (NewestTableSyncDate is not DateTime latest)
                    return string.Empty;

                return $"AlveTro could not confirm the result of the most recent sync — the last one it recorded " +
                       $"was {latest:MM/dd/yy}. Your catalog may already be up to date. Run Get Vendor Data again; " +
                       $"if the date does not move, send a support request.";
            }
        }

        // Copy each catalog row's local LastSyncDate (from SyncStatistics for its table)
        // onto the row so the XAML can render a per-row sync date without two lookups.
        private void PopulateCatalogLocalSyncDates()
        {
            if (CatalogFileStatuses.Count == 0 || SyncHistorySummaries.Count == 0)
                return;
            // ToDictionary throws on a duplicate TableName. The one-row-per-table result of
            // LoadSyncHistoryAsync, where rn = 1 is taken per table, is what keeps the keys
            // unique.
            var lookup = SyncHistorySummaries.ToDictionary(
                s => s.TableName,
                s => s.LastSyncDate,
                StringComparer.OrdinalIgnoreCase);
            foreach (var c in CatalogFileStatuses)
            {
                // Several catalog names map to the same table, such as the four planogram names or
                // the eight DRAVEZA RSC names. Each of them receives that table's one sync date.
                if (CatalogFriendlyNameToSyncTable.TryGetValue(c.FriendlyName, out string tableName) &&
                    lookup.TryGetValue(tableName, out DateTime syncDate))
                {
                    c.LocalSyncDate = syncDate;
                }
            }
            RaisePropertyChanged(nameof(CatalogFileStatuses));
        }

        public virtual List<SyncHistorySummary> SyncHistorySummaries { get; set; } = new();
        public virtual bool HasSyncHistory => SyncHistorySummaries.Count > 0;
        public virtual DateTime? CatalogAvailableDate { get; set; }
        public virtual bool HasCatalogAvailableDate => CatalogAvailableDate != null;
        public virtual string CatalogAvailableDateString => CatalogAvailableDate?.ToLongDateString() ?? string.Empty;
        public virtual List<CatalogFileStatus> CatalogFileStatuses { get; set; } = new();
        public virtual bool HasCatalogFileStatuses => CatalogFileStatuses.Count > 0;

        // SYBEFEN zone properties
        public virtual List<SybefenZoneSummary> SybefenZoneSummaries { get; set; } = new();
        public virtual bool HasSybefenZoneSummaries => SybefenZoneSummaries.Count > 0;
        public virtual bool IsSybefenVendor
        {
            get
            {
                VendorTypeEnum vendorType = applicationSettingsService.PrimaryVendorType;
                return vendorType == VendorTypeEnum.SYBEFEN || vendorType == VendorTypeEnum.SYBEFENMarketSuite;
            }
        }

        // POS import history — most recent per store, sorted by POSStoreNumber
        public virtual List<ImportProcessing> ImportHistory { get; set; } = new();
        public virtual bool HasImportHistory => ImportHistory.Count > 0;

        // True when ImportHistory was synthesized from main-table store numbers (POSName = POS system,
        // CreateDate = MAX(LastUpdate)) because there were no usable discrete import events. Drives
        // column-label disambiguation in the XAML so the "Last Update" header makes sense.
        public virtual bool IsEnrichedFromMainTables { get; set; }

        // Label for the dated column on the import-history table. "Date" when from discrete
        // ImportProcessing rows; "Last Update" when enriched from main tables (the value is MAX(LastUpdate)).
        public virtual string ImportHistoryDateHeader => IsEnrichedFromMainTables ? "Last Update" : "Date";

        // P2 — Divergence detection. Gate on discrete ImportProcessing rows having real
        // CreateDate values (IsEnrichedFromMainTables == false). Enriched data synthesizes
        // CreateDate from main-table MAX(LastUpdate), which would make this fire on every
        // fresh-but-never-imported install.
        private DateTime? NewestImportDate =>
            IsEnrichedFromMainTables || ImportHistory.Count == 0
                ? null
                : ImportHistory
                    .Select(x => x.CreateDate)
                    .Where(d => d > DateTime.MinValue)
                    .DefaultIfEmpty(DateTime.MinValue)
                    .Max() is { } d && d > DateTime.MinValue ? d : null;

        public virtual bool ShowPosImportDivergenceWarning
        {
            get
            {
                if (!LastPOSDataUpdateHasDate)
                    return false;
                DateTime? newest = NewestImportDate;
                if (!newest.HasValue)
                    return false;

                // Date-only comparison (matches ShowVendorSyncDivergenceWarning), so a
                // tick-precise comparison doesn't false-fire.
                return newest.Value.Date < LastPOSDataUpdate.Date;
            }
        }

        public virtual string PosImportDivergenceMessage
        {
            get
            {
                if (NewestImportDate is not DateTime newest)
                    return string.Empty;

                return $"AlveTro could not confirm the result of the most recent import — the last one it recorded " +
                       $"was {newest:MM/dd/yy}. Import your point-of-sale data again; if the date does not move, " +
                       $"send a support request.";
            }
        }

        // P3 — Total records across all stores (rollup line)
        public virtual string TotalRecordsImported => ImportHistory.Count == 0
            ? string.Empty
            : $"{ImportHistory.Sum(x => x.RecordsImported):N0} total records across {ImportHistory.Count} store{(ImportHistory.Count == 1 ? "" : "s")}";

        // POS table fallback — when ImportProcessing is empty but the POS table itself has data
        public virtual bool HasPosTableFallback { get; set; }
        public virtual string PosTableFallbackName { get; set; } = string.Empty;
        public virtual long PosTableFallbackRecordCount { get; set; }
        public virtual DateTime? PosTableFallbackLastDate { get; set; }
        public virtual string PosTableFallbackSummary
        {
            get
            {
                if (PosTableFallbackLastDate == null)
                    return $"{PosTableFallbackRecordCount:N0} records in {PosTableFallbackName} table";

                return $"{PosTableFallbackRecordCount:N0} records — last updated {PosTableFallbackLastDate:MM/dd/yy}";
            }
        }

        private async Task LoadImportHistoryAsync()
        {
            // Skip the query when the ImportProcessing table doesn't exist rather than
            // surface a misleading "invalid object name" error.
            if (await databaseService.TableExistsAsync("ImportProcessing"))
            {
                // Latest import with records per store.
                var allProcessing = await databaseService.QueryAsync<ImportProcessing>(@"WITH LatestPerStore AS (
    SELECT POSName, POSStoreNumber, BaseImportFileName,
           RecordsImported, CreateDate,
           ROW_NUMBER() OVER (PARTITION BY POSStoreNumber ORDER BY CreateDate DESC) AS rn
    FROM ImportProcessing
    WHERE RecordsImported > 0
)
SELECT POSName, POSStoreNumber, BaseImportFileName,
       RecordsImported, CreateDate
FROM LatestPerStore
WHERE rn = 1
ORDER BY POSStoreNumber");

                // The data is re-sorted in memory with AlphanumComparator so that store "10" comes
                // after "9". The SQL ORDER BY sorts the numbers as text.
                ImportHistory = allProcessing == null 
                    ? new List<ImportProcessing>() 
                    : allProcessing
                        .OrderBy(x => x.POSStoreNumber, new AlphanumComparator())
                        .ToList();
            }

            // Main-table enrichment surfaces per-store counts (single-table:
            // grouped by StoreNumber; per-store: derived from table name).
            //
            // Trigger conditions:
            //   1. ImportProcessing empty.
            //   2. Present but every row is a failed-import artifact (RecordsImported == 0).
            //   3. Present but missing some store that has data in its main table — without these rows
            //      the user can't see that the store needs a POS import.
            var realMainTableStores = GetRealMainTableStoreNumbers();
            // realMainTableStores holds numbers with their leading zeros trimmed.
            // ShouldEnrichFromMainTables compares them against POSStoreNumber after trimming it
            // the same way.
            if (ShouldEnrichFromMainTables(ImportHistory, realMainTableStores))
            {
                // Enrichment replaces ImportHistory only when it produces at least one row.
                // Otherwise any existing ImportProcessing rows are kept.
                await EnrichFromMainTablesAsync();
            }

            // Re-key the POS-native store identifiers to vendor store numbers where a mapping exists.
            await ApplyVendorStoreNumberMappingAsync();

            RaisePropertyChanged(nameof(ImportHistory));
            RaisePropertyChanged(nameof(HasImportHistory));
            RaisePropertyChanged(nameof(ShowPosImportDivergenceWarning));
            RaisePropertyChanged(nameof(PosImportDivergenceMessage));
            RaisePropertyChanged(nameof(TotalRecordsImported));

            // Load POS table fallback info (only if still no import history after enrichment)
            if (!HasImportHistory)
            {
                await LoadPosTableFallbackAsync();
            }

            // This is set last, after any fallback has loaded. Until then HasNoPosData and
            // ShowPosStaleWarning stay false, so the warnings don't flash against empty lists.
            PosDataLoadComplete = true;
            RaisePropertyChanged(nameof(HasNoPosData));
            RaisePropertyChanged(nameof(ShowPosStaleWarning));
        }

        /// <summary>
        /// Decides whether ImportHistory should be enriched from main-table store numbers. Fires when
        /// the history is empty, when every row is a zero-records failed-import artifact, OR when a
        /// real main table exists for a store that has no ImportProcessing row.
        /// </summary>
        internal static bool ShouldEnrichFromMainTables(
            IReadOnlyCollection<ImportProcessing> history,
            IReadOnlyCollection<string> realStoreNumbers)
        {
            if (history.Count == 0)
                return true;

            if (history.All(x => x.RecordsImported == 0))
                return true;

            // Once the history has rows with records, an install with no per-store tables never
            // triggers enrichment.
            if (realStoreNumbers.Count == 0)
                return false;

            // Leading-zero normalized comparison so ImportProcessing rows with unpadded
            // POS identifiers (e.g. "3" vs "03") still match the corresponding main table.
            return !realStoreNumbers.All(store =>
                history.Any(x => (x.POSStoreNumber ?? string.Empty).TrimStart('0') == store));
        }

        /// <summary>
        /// Store numbers that have an actual per-store table in the install — excludes the 99999
        /// aggregate sentinel and the 'mainTable' table.
        /// Returned with leading zeros trimmed so it's comparable against ImportProcessing.POSStoreNumber.
        /// </summary>
        private HashSet<string> GetRealMainTableStoreNumbers()
        {
            var stores = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (var fullName in databaseService.MainTableNameList(false))
                {
                    if (fullName == "mainTable")
                        continue;
                    string derived = databaseService.GetStoreOrGroupNameFromTableName(fullName);
                    // "99999" and empty derived names are skipped, so aggregate or unparsable
                    // tables never count as stores.
                    if (string.IsNullOrEmpty(derived) || derived == "99999")
                        continue;
                    stores.Add(derived.TrimStart('0'));
                }
            }
            catch (Exception ex)
            {
                // If enumeration fails, this returns an empty set. That disables only the "missing
                // store" trigger, not the empty-history or all-zero triggers.
                logger.LogDebug(ex, "Failed to enumerate main-table store numbers for Data Aging");
            }
            return stores;
        }

        /// <summary>
        /// Re-keys POSStoreNumber (currently the raw POS-native identifier) to the vendor store number
        /// using the StoreManagerInfo table. POS identifiers with no mapping row keep the POS identifier.
        /// </summary>
        private async Task ApplyVendorStoreNumberMappingAsync()
        {
            if (ImportHistory.Count == 0)
                return;

            try
            {
                if (!await databaseService.TableExistsAsync("StoreManagerInfo"))
                    return;

                const string sql = @"SELECT PosStoreNumber, VendorStoreNumber
FROM StoreManagerInfo
WHERE DeleteDate IS NULL
  AND VendorStoreNumber IS NOT NULL AND VendorStoreNumber <> ''";

                var rows = await databaseService.QueryAsync<(string POSStoreNumber, string VendorStoreNumber)>(sql);
                if (rows == null || rows.Count == 0)
                    return;

                var mapping = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var (pos, vendor) in rows)
                {
                    if (string.IsNullOrEmpty(pos))
                        continue;
                    // Each mapping is stored under both the raw and the zero-trimmed POS number.
                    // Lookup tries both forms, so "3" and "03" resolve alike. When several rows
                    // share a key, the last one wins.
                    mapping[pos] = vendor;
                    mapping[pos.TrimStart('0')] = vendor;
                }

                foreach (var record in ImportHistory)
                {
                    string pos = record.POSStoreNumber ?? string.Empty;
                    // POS numbers with no mapping keep their POS value. The list is not re-sorted
                    // after re-keying, so the order still follows the POS numbers.
                    if (mapping.TryGetValue(pos, out string? vendor) || mapping.TryGetValue(pos.TrimStart('0'), out vendor))
                        record.POSStoreNumber = vendor;
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Failed to map POS store numbers to vendor store numbers for Data Aging view");
            }
        }

        private async Task EnrichFromMainTablesAsync()
        {
            try
            {
                var mainTableNames = databaseService.MainTableNameList(false);
                // An install whose only main table is the placeholder "mainTable" has nothing to
                // enrich from.
                if (mainTableNames.Count == 0 || (mainTableNames.Count == 1 && mainTableNames[0] == "mainTable"))
                    return;

                string posName = applicationSettingsService.PointOfSaleSystem.PointOfSaleSystemTypeName;
                var enriched = new List<ImportProcessing>();

                foreach (var tableName in mainTableNames.Where(t => t != "mainTable"))
                {
                    // Single-table venue (one main table holds every store's rows, separated
                    // by StoreNumber): GROUP BY StoreNumber to surface per-store counts.
                    if (SingleMainTablePolicy.IsSingleMainTable(tableName))
                    {
                        bool hasLastUpdateS = await HasColumnAsync(tableName, "LastUpdate");
                        var dateExprS = hasLastUpdateS ? "MAX(LastUpdate)" : "NULL";
                        // The table name is bracket-quoted with "]" doubled, because it is spliced
                        // into the SQL text. GrainScopeSql restricts which rows count before
                        // grouping by store.
                        var sqlS = $"SELECT StoreNumber, COUNT(*) AS RecordCount, {dateExprS} AS LastDate FROM [{tableName.Replace("]", "]]")}] WHERE {SingleMainTablePolicy.GrainScopeSql()} GROUP BY StoreNumber";
                        var perStore = await databaseService.QueryAsync<PosTableStoreFallbackResult>(sqlS) ?? new List<PosTableStoreFallbackResult>();
                        // Stores with zero rows are dropped. RecordCount is a long narrowed to
                        // int, so counts above int.MaxValue would not fit.
                        foreach (var r in perStore.Where(r => r.RecordCount > 0))
                        {
                            enriched.Add(new ImportProcessing
                            {
                                POSName = posName,
                                POSStoreNumber = r.StoreNumber ?? string.Empty,
                                BaseImportFileName = string.Empty,
                                RecordsImported = (int)r.RecordCount,
                                CreateDate = r.LastDate ?? DateTime.MinValue
                            });
                        }
                        continue;
                    }

                    var storeNumber = databaseService.GetStoreOrGroupNameFromTableName(tableName);
                    if (string.IsNullOrEmpty(storeNumber) || storeNumber == "99999")
                        continue;

                    // Each per-store table is queried in its own try, so one unreadable table is
                    // skipped without losing the others.
                    try
                    {
                        bool hasLastUpdate = await HasColumnAsync(tableName, "LastUpdate");
                        var dateExpr = hasLastUpdate ? "MAX(LastUpdate)" : "NULL";
                        var sql = $"SELECT COUNT(*) AS RecordCount, {dateExpr} AS LastDate FROM [{tableName.Replace("]", "]]")}]";
                        var results = await databaseService.QueryAsync<PosTableFallbackResult>(sql);
                        if (results != null && results.Count > 0 && results[0].RecordCount > 0)
                        {
                            enriched.Add(new ImportProcessing
                            {
                                POSName = posName,
                                POSStoreNumber = storeNumber,
                                BaseImportFileName = string.Empty,
                                RecordsImported = (int)results[0].RecordCount,
                                CreateDate = results[0].LastDate ?? DateTime.MinValue
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.LogDebug(ex, "Failed to query main table {TableName} for Data Aging", tableName);
                    }
                }

                if (enriched.Count > 0)
                {
                    ImportHistory = enriched
                        .OrderBy(x => x.POSStoreNumber, new AlphanumComparator())
                        .ToList();
                    // Enriched rows have empty BaseImportFileName and CreateDate sourced from the main table
                    IsEnrichedFromMainTables = true;
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Failed to enrich import history from main tables");
            }
        }

        private async Task LoadPosTableFallbackAsync()
        {
            try
            {
                var posTableName = GetPosTableName();
                if (string.IsNullOrEmpty(posTableName) || !await databaseService.TableExistsAsync(posTableName))
                    return;

                // Without a Created column, LastDate is null and the summary omits the date.
                bool hasCreated = await HasColumnAsync(posTableName, "Created");
                var dateExpr = hasCreated ? "MAX(Created)" : "NULL";
                var sql = $"SELECT COUNT(*) AS RecordCount, {dateExpr} AS LastDate FROM [{posTableName.Replace("]", "]]")}]";
                var results = await databaseService.QueryAsync<PosTableFallbackResult>(sql);

                if (results != null && results.Count > 0 && results[0].RecordCount > 0)
                {
                    PosTableFallbackName = posTableName;
                    PosTableFallbackRecordCount = results[0].RecordCount;
                    PosTableFallbackLastDate = results[0].LastDate;
                    HasPosTableFallback = true;
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Failed to load POS table fallback for Data Aging view");
            }

            RaisePropertyChanged(nameof(HasPosTableFallback));
            RaisePropertyChanged(nameof(PosTableFallbackName));
            RaisePropertyChanged(nameof(PosTableFallbackRecordCount));
            RaisePropertyChanged(nameof(PosTableFallbackLastDate));
            RaisePropertyChanged(nameof(PosTableFallbackSummary));
        }

        private string GetPosTableName()
        {
            // EPOS uses Compass_IN only when the EPOSIN setting is on. Otherwise it falls through
            // to the POS type name as the table name. File and None have no table, so the fallback
            // is skipped.
            return applicationSettingsService.PointOfSaleSystem.PointOfSaleSystemType switch
            {
                PointOfSaleSystemTypeEnum.EPOS when applicationSettingsService.GetValue<bool>(ApplicationSettingKey.EPOSIN) => "Compass_IN",
                PointOfSaleSystemTypeEnum.Cegid or PointOfSaleSystemTypeEnum.Cegid_RSC => "Mi9PointOfSaleData",
                PointOfSaleSystemTypeEnum.File or PointOfSaleSystemTypeEnum.None => string.Empty,
                _ => applicationSettingsService.PointOfSaleSystem.PointOfSaleSystemTypeName
            };
        }

        private async Task<bool> HasColumnAsync(string tableName, string columnName)
        {
            // This matches on table name only, across all schemas. Two tables with the same name
            // in different schemas are counted together.
            var result = await databaseService.QueryAsync<int>(
                "SELECT COUNT(*) FROM sys.columns c\r\nJOIN sys.tables t ON c.object_id = t.object_id\r\nWHERE t.name = @tableName AND c.name = @columnName",
                new { tableName, columnName });
            return result != null && result.Count > 0 && result[0] > 0;
        }

        /// <summary>
        /// Gets list of configured store RSCs from settings, with fallback to the configured RSC
        /// </summary>
        private async Task<List<string>> GetStoreRSCListAsync()
        {
            var storeRSCKVP = await globalFileConfigService.GetKeyValuePairListAsync(
                "SETTINGS",
                "STORERSC",
                0);

            List<string> storeRSCs;
            // The configured per-store list is used only when it holds two or more distinct
            // values. A single distinct value, or an empty list, falls back to
            // applicationSettingsService.RSC.
            if (storeRSCKVP.Select(x => x.Value).Distinct().Count() > 1 && storeRSCKVP.Count > 0)
            {
                storeRSCs = storeRSCKVP.Select(x => x.Value).Distinct().ToList();
            }
            else
            {
                // Fall back to the configured RSC
                storeRSCs = new List<string> { applicationSettingsService.RSC };
            }

            // Values are trimmed, blanks are dropped and each is padded to two digits, so "3" and
            // " 03 " both become "03". That is the same key form the filter and the location-name
            // map use.
            var trimmed = storeRSCs
                .Select(r => r?.Trim())
                .Where(r => !string.IsNullOrWhiteSpace(r))
                .Select(r => r.PadLeft(2, '0'))
                .Distinct()
                .ToList();
            // If every RSC was blank, the result defaults to "01". The DRAVEZA filter then still keeps
            // RSC 1 rather than dropping every RSC catalog.
            if (trimmed.Count == 0)
                trimmed = new List<string> { "01" };
            return trimmed;
        }

        /// <summary>
        /// Appends the RSC location name to friendly names ("DRAVEZA Catalog RSC 2" becomes
        /// "DRAVEZA Catalog RSC 2 — location") using RSC data from the known list service. Keeps the
        /// "RSC N" part visible so users can correlate the displayed name with the per-RSC files.
        /// </summary>
        private void EnrichDravezaCatalogFriendlyNames()
        {
            if (CatalogFileStatuses.Count == 0)
                return;

            try
            {
                // The map covers only DRAVEZA RSCs that have a name. ToDictionary throws on duplicate
                // padded codes, and that exception is caught below, leaving the names unchanged.
                var rscNameMap = knownListService.RSCs
                    .Where(r => r.VendorID.GetValueOrDefault() == (int)VendorTypeEnum.DRAVEZA && !string.IsNullOrWhiteSpace(r.Name))
                    .ToDictionary(r => r.Code.PadLeft(2, '0'), r => r.Name, StringComparer.OrdinalIgnoreCase);

                if (rscNameMap.Count == 0)
                    return;

                foreach (var cat in CatalogFileStatuses)
                {
                    var match = DravezaRscPattern.Match(cat.FriendlyName);
                    if (!match.Success)
                        continue;

                    string rscCode = match.Groups[1].Value.PadLeft(2, '0');
                    if (rscNameMap.TryGetValue(rscCode, out string? locationName))
                    {
                        // The "RSC N" text is kept ahead of the location, so the name still
                        // matches DravezaRscPattern's prefix for users. It no longer matches the
                        // anchored pattern itself, though.
                        cat.FriendlyName = $"{cat.FriendlyName} — {locationName}";
                    }
                }

                RaisePropertyChanged(nameof(CatalogFileStatuses));
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Failed to enrich DRAVEZA catalog names with RSC locations");
            }
        }
        #endregion

        #region Properties
        public IDocumentOwner DocumentOwner { get; set; }

        /// <summary>
        /// This is read once at construction from shared settings, so an import done while the view
        /// is open is not reflected.
        /// </summary>
        public virtual DateTime LastPOSDataUpdate { get; } = ApplicationSettingsHolder.SharedSettings.PointOfSaleSystem.LastPOSDataUpdate;

        /// <summary>
        /// Tells the caller whether the date in LastPOSDataUpdate has content
        /// </summary>
        public virtual bool LastPOSDataUpdateHasDate => !DefaultDate.Equals(LastPOSDataUpdate);

        public virtual DateTime LastVendorDataUpdate { get; } = ApplicationSettingsHolder.SharedSettings.VendorLastUpdate;

        /// <summary>
        /// Tells the caller whether the date in LastVendorDataUpdate has content
        /// </summary>
        public virtual bool LastVendorDataUpdateHasDate => !DefaultDate.Equals(LastVendorDataUpdate);

        // In demo mode the POS age text is replaced with a fixed "always current" string,
        // since demo data is sample data.
        public virtual bool IsDemoMode => DI.Get<IDemoModeService>()?.IsInDemoMode ?? false;

        public virtual string POSAgo
        {
            get
            {
                if (IsDemoMode)
                    return "Demo point-of-sale data - always current";
                return AgoString(
                    "POS data last imported", System.DateTime.Now.Subtract(LastPOSDataUpdate),
                    agingResult.PosAgeDays, businessDays: false);
            }
        }

        // Aging indicator indices — policy lives in DataAgingIndicatorPlanner.
        public virtual bool IsPosDataStale => agingResult.PosIsStale;
        public virtual string PosStaleMessage =>
            agingResult.PosAgeDays is { } posAge
                ? "Your point-of-sale data is " + DataAgingIndicatorPlanner.DayPhrase(posAge, businessDays: false) + " old"
                : "Point-of-sale data has never been imported";

        // True when loading finished with no import history AND no fallback records.
        // Suppresses "POS data is 46 years old" nonsense.
        public virtual bool HasNoPosData =>
            PosDataLoadComplete && !HasImportHistory && !HasPosTableFallback;

        // Gates ShowPosStaleWarning and HasNoPosData on data-load completion, so they don't
        // evaluate against the initial empty import records.
        public virtual bool PosDataLoadComplete { get; set; }

        public virtual bool ShowPosStaleWarning =>
            IsPosDataStale && !HasNoPosData;

        public virtual bool IsVendorDataStale => agingResult.VendorIsStale;
        public virtual string VendorStaleMessage =>
            agingResult.VendorAgeDays is { } vendorAge
                ? "Your vendor data is " + DataAgingIndicatorPlanner.DayPhrase(vendorAge, agingResult.VendorAgeIsBusinessDays) + " old"
                : "Vendor data has never been synced";

        public virtual string POSLastUpdateDate => LastPOSDataUpdate.ToLongDateString();

        public virtual string POSLastUpdateTime => LastPOSDataUpdate.ToLongTimeString();

        public virtual string POSName => applicationSettingsService.PointOfSaleSystem.DisplayName;

        public virtual bool ShowDataAgingViewAtStartup
        {
            get
            {
                return showDataAgingViewAtStartup;
            }
            set
            {
                showDataAgingViewAtStartup = value;
                // Each change is persisted immediately, not when the view closes.
                applicationSettingsService.SetValue(ApplicationSettingKey.ViewDataAgingAtStartup, showDataAgingViewAtStartup);
                RaisePropertyChanged(nameof(ShowDataAgingViewAtStartup));
            }
        }

        public object Title => "Data Aging View";

        public virtual string VendorAgo
        {
            get
            {
                return AgoString(
                    "Vendor data last synced", System.DateTime.Now.Subtract(LastVendorDataUpdate),
                    agingResult.VendorAgeDays, agingResult.VendorAgeIsBusinessDays);
            }
        }

        public static string AgoString(string subject, System.TimeSpan span, int? ageDays, bool businessDays)
        {
            // Whole days own the label when the caller supplied a (timezone-stable) count
            // — wall-clock hours/minutes jitter on the dates-only stamps the caches store.
            if (ageDays is { } days && days >= 1)
            {
                return subject + " " + DataAgingIndicatorPlanner.DayPhrase(days, businessDays) + " ago";
            }
            // Duration() makes a future timestamp still produce a label. The printed components
            // come from the signed span, though.
            if (span.Duration().Days >= 1)
            {
                return subject + " " + DataAgingIndicatorPlanner.DayPhrase(span.Days, businessDays: false) + " ago";
            }
            if (span.Duration().Hours > 0)
            {
                // For example, a span of 5h 20m prints "5 hours ago". Only the largest nonzero
                // unit is shown.
                return string.Format("{0} {1:0} hour{2} ago", subject, span.Hours, span.Hours == 1 ? string.Empty : "s");
            }
            if (span.Duration().Minutes > 0)
            {
                return string.Format("{0} {1:0} minute{2} ago", subject, span.Minutes, span.Minutes == 1 ? string.Empty : "s");
            }
            return string.Format("{0} {1:0} second{2} ago", subject, span.Seconds, span.Seconds == 1 ? string.Empty : "s");
        }

        public virtual string VendorLastUpdateDate => LastVendorDataUpdate.ToLongDateString();

        public virtual string VendorLastUpdateTime => LastVendorDataUpdate.ToLongTimeString();

        public virtual string VendorName => applicationSettingsService.PrimaryVendorName;
        #endregion

        #region Constructor
        // The parameterless constructor resolves its services from the container.
        private static DatabaseService DbService => DI.Get<DatabaseService>();
        private static ILogger<T> CreateLogger<T>() => DI.Get<ILogger<T>>();

        public DataAgingViewModel()
        {
            applicationSettingsService = ApplicationSettingsHolder.ApplicationSettingsService;
            globalFileConfigService = DI.Get<IGlobalFileConfigService>()!;
            knownListService = DI.Get<ILorraBexKnownListService>()!;
            databaseService = DbService;
            logger = CreateLogger<DataAgingViewModel>();
            showDataAgingViewAtStartup = applicationSettingsService.GetValue<bool>(ApplicationSettingKey.ViewDataAgingAtStartup);

            // Use the infra framework tool to get the ApiClientService instance
            apiClientService = DI.Get<IApiClientService>();
            ViewModelBase.IsInDesignMode = DesignerProperties.GetIsInDesignMode(new System.Windows.DependencyObject());
            usesModernCloudSync = applicationSettingsService
                .PrimaryVendorType
                .UsesModernCloudSync();

            // Resolve the "stale vs. current" indicators by the same DataAgingIndicatorPlanner
            // the startup banner uses.
            agingResult = DataAgingIndicatorPlanner.Evaluate(applicationSettingsService, posFetchedSometimeThisSession: false);
        }
        #endregion

        #region Methods
        public bool Close()
        {
            this.DocumentOwner?.Close(this, true);
            return true;
        }

        public void CloseButtonClick()
        {
            this.Close();
        }

        public void OnClose(CancelEventArgs e)
        {
        }

        public void OnDestroy()
        {
        }
        #endregion

        #region IDisposable
        /// <summary>
        /// The bool disposed value
        /// </summary>
        private bool _disposed;


        /// <summary>
        /// Dispose of the class
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }


        /// <summary>
        /// Dispose for the class.
        /// </summary>
        /// <param name="disposing">
        /// Gets a value indicating whether we are disposing.
        /// </param>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                _disposed = true;
            }
        }
        #endregion

        #region Result Models
        public class PosTableStoreFallbackResult
        {
            public string StoreNumber { get; set; } = string.Empty;
            public long RecordCount { get; set; }
            public DateTime? LastDate { get; set; }
        }

        public class PosTableFallbackResult
        {
            public long RecordCount { get; set; }
            public DateTime? LastDate { get; set; }
        }
        #endregion
    }
}
