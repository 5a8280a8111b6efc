using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using AlveTro.Common.Helper;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Models.EntitiesOld;
using AlveTro.Common.Services;
using Microsoft.Extensions.Logging;

namespace AlveTro.Services
{
    /// <summary>
    /// Records each import's store discoveries.
    /// A newly seen store that HAS a Vendor Store Number gets a StoreManagerInfo row AND a
    /// [SETTINGS] STOREMATCHUP mapping (vendor, charOrdinal). When it has NO vendor number,
    /// the store is registered under its POS store number with no mapping.
    /// </summary>
    public class EpicorStoreHistoryService : IEpicorStoreHistoryService
    {
        private readonly ILogger<EpicorStoreHistoryService> logger;
        private readonly DatabaseService databaseService;
        private readonly IGlobalFileConfigService globalFileConfigService;

        public EpicorStoreHistoryService(
            ILogger<EpicorStoreHistoryService> logger,
            DatabaseService databaseService,
            IGlobalFileConfigService globalFileConfigService)
        {
            this.logger = logger;
            this.databaseService = databaseService;
            this.globalFileConfigService = globalFileConfigService;
        }

        /// <summary>
        /// Registers a never-before-seen store and, when <paramref name="vendorStoreNumber"/> is
        /// non-blank, records which existing vendor store it is the counterpart of by writing
        /// the STOREMATCHUP setting. A store with no vendor number is registered under its
        /// POS store number with no mapping.
        /// </summary>
        public async Task InsertNewEpicorStoreAsync(int ordinal, string? vendorStoreNumber, string source)
        {
            // Blank or whitespace-only vendor numbers count as unmapped; a mapped store stores and
            // maps the trimmed value, so padding never reaches the registry or the setting.
            bool mapped = !string.IsNullOrWhiteSpace(vendorStoreNumber);
            string label = PosStoreCharHelper.ToDisplayLabel(ordinal);

            // The registry row is inserted before the STOREMATCHUP setting is written, so if the
            // setting write throws, the store is still registered but has no mapping.
            await databaseService.InsertAsync(new StoreManagerInfo
            {
                PosStoreCharOrdinal = ordinal,
                PosStoreNumber = PosStoreCharHelper.OrdinalToStoreNumber(ordinal),
                VendorStoreNumber = mapped ? vendorStoreNumber!.Trim() : null,
                Excluded = false,
                CreateDate = DateTime.Now,
                LastUpdate = DateTime.Now
            });

            if (mapped)
            {
                // The setting key is the trimmed vendor store number and the value is the ordinal
                // as text, for example vendor "0042 " with ordinal 3 writes key "0042" and value
                // "3".
                await globalFileConfigService.SetValueAsync("SETTINGS", "STOREMATCHUP",
                    vendorStoreNumber!.Trim(), ordinal.ToString());
                logger.LogInformation("{Source} import: new store ordinal {Ordinal} ({Label}) mapped to VendorStoreNumber '{Vendor}' via prompt",
                    source, ordinal, label, vendorStoreNumber!.Trim());
            }
            else
            {
                logger.LogInformation("{Source} import: new store ordinal {Ordinal} ({Label}) registered with no Vendor Store Number — importing under its POS store number",
                    source, ordinal, label);
            }
        }

        /// <summary>
        /// Records every discovered store for an import of the given source. A store with no
        /// registry entry is recorded as unknown and excluded.
        /// </summary>
        public async Task RecordEpicorStoreDiscoveryHistoryAsync(string source, IEnumerable<(int Ordinal, int? SkuOrRecordCount, StoreManagerInfo? Registry)> stores)
        {
            // History is secondary to the import: any failure, including one raised while
            // enumerating the caller's sequence, is logged as a warning and swallowed, never
            // propagated.
            try
            {
                // One timestamp shared by every row, so all rows of this import carry the same
                // ImportDate and can be grouped by it.
                var importDate = DateTime.Now;
                // With no registry entry, the store number is derived from the ordinal, and the
                // row is marked unknown and excluded (Excluded defaults to true).
                var rows = stores.Select(s => new EpicorStoreImportHistory
                {
                    ImportDate = importDate,
                    Source = source,
                    PosStoreCharOrdinal = s.Ordinal,
                    PosStoreNumber = s.Registry?.PosStoreNumber ?? PosStoreCharHelper.OrdinalToStoreNumber(s.Ordinal),
                    VendorStoreNumber = s.Registry?.VendorStoreNumber,
                    SkuOrRecordCount = s.SkuOrRecordCount,
                    WasKnown = s.Registry != null,
                    WasExcluded = s.Registry?.Excluded ?? true,
                    CreateDate = importDate
                }).ToList();

                // An empty input writes nothing, and it also skips the table-creation step in the
                // writer.
                if (rows.Count == 0)
                    return;

                await EpicorStoreImportHistoryWriter.RecordAsync(databaseService, rows);
                logger.LogInformation("{Source} import: recorded {Count} store(s) to EpicorStoreImportHistory", source, rows.Count);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Failed to record EpicorStoreImportHistory ({Source})", source);
            }
        }

        /// <summary>
        /// Records every store found in the Epicor table for this (INFILE) import, enriched from
        /// the registry by vendor store number. Ordinals in <paramref name="unmappedOrdinals"/>
        /// that were not found there are recorded WasExcluded with no record count.
        /// Call this AFTER the import's main work.
        /// </summary>
        public async Task RecordEpicorInfileStoreHistoryAsync(IReadOnlyCollection<int> unmappedOrdinals)
        {
            try
            {
                // Only live registry rows (DeleteDate IS NULL) take part; a null query result is
                // treated as an empty registry.
                var registryRows = (await databaseService.QueryAsync<StoreManagerInfo>(
                    "SELECT * FROM StoreManagerInfo WHERE DeleteDate IS NULL")) ?? new List<StoreManagerInfo>();
                // Vendor store numbers match case-insensitively, and on duplicates the first row
                // wins because TryAdd keeps the existing entry.
                var regDict = new Dictionary<string, StoreManagerInfo>(StringComparer.OrdinalIgnoreCase);
                foreach (var r in registryRows.Where(r => !string.IsNullOrEmpty(r.VendorStoreNumber)))
                    regDict.TryAdd(r.VendorStoreNumber!, r);
                // When several registry rows share an ordinal, the first row returned wins.
                var regByOrd = registryRows
                    .Where(r => r.PosStoreCharOrdinal.HasValue)
                    .GroupBy(r => r.PosStoreCharOrdinal!.Value)
                    .ToDictionary(g => g.Key, g => g.First());

                // RecordCount: the per-store row count from the Epicor table — the count this
                // import brought in for that store.
                var importDate = DateTime.Now;
                var rows = new List<EpicorStoreImportHistory>();
                var discoveredOrdinals = new HashSet<int>();

                // ---- PRODUCE ---- Epicor-table store enumeration (every store's imported rows)
                const string tableEnumSql = "SELECT StoreNumber, COUNT(*) AS RecordCount FROM [Epicor] WHERE StoreNumber IS NOT NULL GROUP BY StoreNumber";
                // OBJECT_ID returns NULL when the Epicor table does not exist, so a missing table
                // skips enumeration rather than failing the query.
                var tableExists = await databaseService.ExecuteScalarAsync<int?>(
                    "SELECT OBJECT_ID('Epicor')");
                if (tableExists is not null)
                {
                    var enumRows = await databaseService.QueryAsync<(string StoreNumber, int RecordCount)>(tableEnumSql);
                    foreach (var (storeNumber, recordCount) in enumRows ?? (IEnumerable<(string, int)>)Array.Empty<(string, int)>())
                    {
                        // Epicor StoreNumber is matched against the registry's vendor store
                        // number, not the POS number; a miss leaves the registry null.
                        regDict.TryGetValue(storeNumber, out var registry);
                        // Only matched stores with an ordinal go into the set used by the
                        // reconcile step, so an unmatched store cannot suppress a reconcile row.
                        if (registry?.PosStoreCharOrdinal is int k)
                            discoveredOrdinals.Add(k);
                        // An unmatched Epicor store is still recorded, with its raw StoreNumber as
                        // vendor number and WasExcluded false; the other method defaults unknown
                        // stores to excluded.
                        rows.Add(new EpicorStoreImportHistory
                        {
                            ImportDate = importDate,
                            Source = "INFILE",
                            PosStoreCharOrdinal = registry?.PosStoreCharOrdinal,
                            PosStoreNumber = registry?.PosStoreNumber,
                            VendorStoreNumber = registry?.VendorStoreNumber ?? storeNumber,
                            SkuOrRecordCount = recordCount,
                            WasKnown = registry != null,
                            WasExcluded = registry?.Excluded ?? false,
                            CreateDate = importDate
                        });
                    }
                }

                // ---- RECONCILE: unmapped stores missing from the Epicor table
                // (import produced nothing for them). RecordCount left null (none brought in).
                foreach (var ordinal in unmappedOrdinals ?? (IEnumerable<int>)Array.Empty<int>())
                {
                    // Skipping discovered ordinals keeps an ordinal from getting both a table row
                    // and a reconcile row.
                    if (!discoveredOrdinals.Contains(ordinal))
                    {
                        // The lookup here is by ordinal, because these stores have no Epicor
                        // StoreNumber to match on.
                        regByOrd.TryGetValue(ordinal, out var registry);
                        rows.Add(new EpicorStoreImportHistory
                        {
                            ImportDate = importDate,
                            Source = "INFILE",
                            PosStoreCharOrdinal = ordinal,
                            PosStoreNumber = registry?.PosStoreNumber ?? PosStoreCharHelper.OrdinalToStoreNumber(ordinal),
                            VendorStoreNumber = registry?.VendorStoreNumber,
                            SkuOrRecordCount = null,
                            WasKnown = registry != null,
                            WasExcluded = true,
                            CreateDate = importDate
                        });
                    }
                }

                if (rows.Count > 0)
                {
                    await EpicorStoreImportHistoryWriter.RecordAsync(databaseService, rows);
                    logger.LogInformation("INFILE import: recorded {Count} store(s) to EpicorStoreImportHistory", rows.Count);
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Failed to record EpicorStoreImportHistory (INFILE)");
            }
        }
    }
}
