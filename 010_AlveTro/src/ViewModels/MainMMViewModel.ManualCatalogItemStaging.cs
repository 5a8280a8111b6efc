using DevExpress.Mvvm;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Services;
using AlveTro.Common.Services.Import;
using AlveTro.Helper;
using AlveTro.Services;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace AlveTro.ViewModels
{
    public partial class MainMMViewModel : ViewModelBase, IDisposable, IWhatsNewUi
    {
        // Looks up one catalog row for an SKU at a store's RSC. The store's gate result is cached in
        // gateByStore; a store the gate refuses gets no item. Rows are cached per (SKU, RSC) in rowBySkuAndRsc.
        private async Task<MMVendorData> GetDravezaCatalogRowForStoreAsync(string sku, string storeNumber,
            Dictionary<string, RscGateResult> gateByStore, Dictionary<string, MMVendorData> rowBySkuAndRsc)
        {
            if (!gateByStore.TryGetValue(storeNumber, out RscGateResult gate))
            {
                // The gate is evaluated once per store, refusals included, so a refused store logs
                // its warning only once however many SKUs target it.
                var rscRow = await this.databaseService.GetSpecificRSCAsync(storeNumber);
                gate = RscGate.Evaluate(rscRow);
                gateByStore[storeNumber] = gate;
                if (!gate.CanBuild)
                {
                    logger.LogWarning("Add from catalog: store {Store} — {Detail} No item is added to it.", storeNumber, gate.Detail);
                }
            }
            // A cached refusal still returns null on every later call for that store, so no item
            // is ever built for it.
            if (!gate.CanBuild)
            {
                return null;
            }
            // A gate that passes with no FilterRsc searches the whole catalog; the SQL treats @rsc
            // = '' as "any RSC".
            var rscNumber = gate.FilterRsc ?? string.Empty; // '' = no RSC filter
            // Example: SKU "12345" at RSC "07" gives key "12345|07"; with no filter it gives
            // "12345|".
            string cacheKey = sku + "|" + rscNumber;
            if (rowBySkuAndRsc.TryGetValue(cacheKey, out var cached))
            {
                return cached; // many stores share one (SKU, RSC) — query it once
            }
            var row = await this.databaseService.QueryFirstOrDefaultAsync<MMVendorData>(
                @"SELECT LTRIM(RTRIM(SKUNum)) AS [SKU], LEFT([Description], 85) AS [Description], LEFT(Department, 10) AS [Dept],
                         LEFT(FineLineClassCode, 10) AS [Class], LEFT(VendorNum, 10) AS [VendorNumber], LEFT(VendorName, 50) AS [VendorName],
                         ManufacturerPart AS [MfgNumber], LEFT(ProductGroup, 5) AS [ProductGroup],
                         CAST(SuggestedRetail AS money) AS [DRAVEZA_SuggestedRetail], CAST(Classic1Cost AS money) AS [DRAVEZA_PAR1Cost], CAST(Classic3Cost AS money) AS [DRAVEZA_Classic3Cost],
                         CAST(Vision1Cost AS money) AS [DRAVEZA_Vision1Cost], CAST(SuggClassicMargin AS numeric(3,1)) AS [DRAVEZA_SuggClassicMargin], CAST(SuggVisionMargin AS numeric(3,1)) AS [DRAVEZA_SuggVisionMargin],
                         SubstituteItem AS [DRAVEZA_SubstituteItem], SubstituteItem2 AS [DRAVEZA_SubstituteItem2], StatusCode AS [DRAVEZA_StatusCode],
                         Mult1 AS [DRAVEZA_Mult1], Mult2 AS [DRAVEZA_Mult2], Mult3 AS [DRAVEZA_Mult3]
                 FROM DRAVEZACatalogRecords
                 WHERE DeleteDate IS NULL AND LTRIM(RTRIM(SKUNum)) = @sku
                   AND (@rsc = '' OR RSCNum = @rsc)", new { sku, rsc = rscNumber }, commandTimeout: 600);
            // A null row (SKU not in the catalog at that RSC) is cached too, so a missing SKU is
            // not queried again for the same RSC.
            rowBySkuAndRsc[cacheKey] = row;
            return row;
        }

        // Explains why one import SKU produced nothing across the given yard RSCs — detail for the
        // failed-import log.
        private async Task<string> DescribeDravezaNotFoundAsync(string sku, IEnumerable<string> yardRscs)
        {
            // Null and empty RSCs are dropped because the filter value may be missing. Duplicates
            // that differ only in case collapse to one.
            var yards = yardRscs
                .OfType<string>().Where(r => r.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (yards.Count == 0)
            {
                // With no usable RSC there is nothing to compare the catalog's RSCs against, so
                // the plain text is returned without a query.
                return "Not Found";
            }
            var catalogRscs = await this.databaseService.QueryAsync<string>(
                "SELECT DISTINCT RSCNum FROM DRAVEZACatalogRecords WHERE DeleteDate IS NULL AND LTRIM(RTRIM(SKUNum)) = @sku",
                new { sku }, commandTimeout: 600) ?? new List<string>();
            // Example: yards ["07", "12"] are passed as "07/12" together with every RSC the
            // catalog lists for this SKU.
            return CatalogNotFoundText.Describe(string.Join("/", yards), catalogRscs);
        }

        /// <summary>
        /// Remembers each added item in ManualCatalogItems, one statement per item; an item already
        /// recorded gets its import label updated when one is given.
        /// </summary>
        private async Task TrackManualCatalogItemsAsync(List<CatalogAddItemSkuDetail> items, string importLabel = null)
        {
            // Every row is written with this vendor type. Because it is part of the lookup key,
            // the same SKU and store under another vendor type counts as a different row.
            var vendorType = applicationSettingsService.SkuVendorType().ToString();
            foreach (var item in items)
            {
                try
                {
                    // IF NOT EXISTS followed by INSERT runs as one batch per item. A row already
                    // present keeps its CreateDate and Description; only its label changes.
                    await this.databaseService.ExecuteAsync(
                        @"IF NOT EXISTS (SELECT 1 FROM ManualCatalogItems
                        WHERE SKU = @SKU AND Store = @Store AND VendorType = @VendorType)
                      INSERT INTO ManualCatalogItems (SKU, Store, VendorType, Description, CreateDate, ImportLabel)
                      VALUES (@SKU, @Store, @VendorType, @Description, GETDATE(), @ImportLabel)
                      ELSE IF @ImportLabel IS NOT NULL
                      UPDATE ManualCatalogItems SET ImportLabel = @ImportLabel
                        WHERE SKU = @SKU AND Store = @Store AND VendorType = @VendorType",
                        new { item.SKU, item.Store, VendorType = vendorType, item.Description, ImportLabel = importLabel }, commandTimeout: 300);
                }
                catch (Exception ex)
                {
                    // A failure is logged and the loop goes on, so one bad item does not stop the
                    // rest from being tracked and the caller never sees the exception.
                    logger.LogError(ex, "Failed to track manual catalog item {SKU}", item.SKU);
                }
            }
        }

        /// <summary>
        /// Creates the CatalogAddStaging table if it doesn't exist yet and empties it.
        /// </summary>
        private async Task ResetCatalogAddStagingAsync()
        {
            // TRUNCATE runs whether or not the table was just created, so every bulk run starts
            // from an empty staging table. The clustered index on (Store, SKU) supports the
            // per-store queries that follow.
            await this.databaseService.ExecuteAsync(
                $@"
            IF OBJECT_ID('[dbo].[{CatalogAddStagingTable}]', 'U') IS NULL
            BEGIN
                CREATE TABLE [dbo].[{CatalogAddStagingTable}](
                    [SKU] [nvarchar](25) NOT NULL,
                    [Store] [nvarchar](10) NOT NULL,
                    [Label] [nvarchar](50) NULL,
                    [Added] [bit] NOT NULL DEFAULT(0));
                CREATE CLUSTERED INDEX [IX_CatalogAddStaging_Store_SKU] ON [dbo].[CatalogAddStaging]([Store], [SKU]);
            END
            TRUNCATE TABLE [dbo].[{CatalogAddStagingTable}];",
                commandTimeout: 300);
        }

        /// <summary>Bulk-loads the import list ((SKU, TargetStore, Label)) into the staging table.</summary>
        private async Task LoadCatalogAddStagingAsync(IEnumerable<(string SKU, string Store, string Label)> rows)
        {
            var dt = new DataTable(CatalogAddStagingTable);
            dt.Columns.Add("SKU", typeof(string));
            dt.Columns.Add("Store", typeof(string));
            dt.Columns.Add("Label", typeof(string));
            dt.Columns.Add("Added", typeof(bool));
            // Keys are store + "|" + trimmed SKU and compare without regard to case, so "abc" and
            // "ABC" for the same store stage only once.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var (sku, store, label) in rows)
            {
                var trimmedSku = sku?.Trim() ?? string.Empty;
                // A null or blank SKU is skipped entirely and gets no staging row.
                if (trimmedSku.Length == 0 || !seen.Add(store + "|" + trimmedSku))
                {
                    continue; // a repeated (SKU, store) — first row wins
                }

                // Every row starts with Added = false; only the per-yard insert sets it to 1.
                dt.Rows.Add(trimmedSku, store, (object)label ?? DBNull.Value, false);
            }
            // An empty list still leaves the staging table truncated, so later counts for every
            // yard come back 0.
            if (dt.Rows.Count == 0)
            {
                return;
            }
            using var connection = new SqlConnection(this.connectionStringProvider.ActiveConnectionString);
            await connection.OpenAsync();
            // The bulk copy opens its own connection instead of going through databaseService. The
            // staging table must therefore already exist on that connection's database, which
            // ResetCatalogAddStagingAsync ensures.
            using var bulk = new SqlBulkCopy(connection)
            {
                DestinationTableName = $"[dbo].[{CatalogAddStagingTable}]",
                BatchSize = 5000,
                BulkCopyTimeout = 600
            };
            // Columns are mapped by name, so the DataTable's column order need not match the
            // table's.
            foreach (DataColumn c in dt.Columns)
            {
                bulk.ColumnMappings.Add(c.ColumnName, c.ColumnName);
            }
            await bulk.WriteToServerAsync(dt);
        }

        /// <summary>
        /// One INSERT per yard for every staged SKU not already in that yard's main table, taken from
        /// the catalog at the yard's RSC filter (one row per SKU). The staging rows of the inserted
        /// SKUs are then flagged as Added.
        /// </summary>
        private async Task<List<string>> InsertStagedDravezaCatalogItemsIntoYardAsync(string mainTableName, string storeOrGroupNumber, string filterRsc)
        {
            // The catalog can hold several rows for one trimmed SKU at the same RSC. ROW_NUMBER
            // with rn = 1 keeps exactly one of them, in no defined order, so the insert never
            // duplicates an SKU. NOT EXISTS skips SKUs the yard already has, which is what makes
            // running this again harmless.
            string sql = $@"
            INSERT INTO [dbo].[{mainTableName}]
                ([StoreNumber], [SKU], [Description], [Dept], [Dept2], [Class], [Class2],
                 [ProductGroup], [ProductGroup2],
                 [PrimeVendor], [VendorNumber], [VendorName], [MfgNumber],
                 [CurrentPrice], [Cost], [StoreCost], [Retail],
                 [DRAVEZA_SuggestedRetail], [DRAVEZA_PAR1Cost], [DRAVEZA_Classic3Cost], [DRAVEZA_Vision1Cost],
                 [DRAVEZA_SuggClassicMargin], [DRAVEZA_SuggVisionMargin],
                 [DRAVEZA_SubstituteItem], [DRAVEZA_SubstituteItem2], [DRAVEZA_StatusCode],
                 [CreateDate], [LastUpdate])
            OUTPUT inserted.[SKU]
            SELECT
                 @Store,
                 c.SKUTrim,
                 LEFT(c.[Description], 85),
                 LEFT(c.Department, 10), LEFT(c.Department, 10),
                 ISNULL(LEFT(c.FineLineClassCode, 10), ''), ISNULL(LEFT(c.FineLineClassCode, 10), ''),
                 LEFT(c.ProductGroup, 5), LEFT(c.ProductGroup, 5),
                 LEFT(c.VendorNum, 10), LEFT(c.VendorNum, 10), LEFT(c.VendorName, 50),
                 ISNULL(c.ManufacturerPart, ''),
                 CAST(c.SuggestedRetail AS money), CAST(c.Classic1Cost AS money),
                 CAST(c.Classic1Cost AS money), CAST(c.SuggestedRetail AS money),
                 CAST(c.SuggestedRetail AS money), CAST(c.Classic1Cost AS money),
                 CAST(c.Classic3Cost AS money), CAST(c.Vision1Cost AS money),
                 CAST(c.SuggClassicMargin AS numeric(3,1)), CAST(c.SuggVisionMargin AS numeric(3,1)),
                 ISNULL(c.SubstituteItem, ''), ISNULL(c.SubstituteItem2, ''), ISNULL(c.StatusCode, ''),
                 GETDATE(), GETDATE()
            FROM [dbo].[{CatalogAddStagingTable}] s
            INNER JOIN (
                 SELECT LTRIM(RTRIM(SKUNum)) AS SKUTrim, [Description], Department, FineLineClassCode,
                        ProductGroup, VendorNum, VendorName, ManufacturerPart, SuggestedRetail,
                        Classic1Cost, Classic3Cost, Vision1Cost, SuggClassicMargin, SuggVisionMargin,
                        SubstituteItem, SubstituteItem2, StatusCode,
                        ROW_NUMBER() OVER (PARTITION BY LTRIM(RTRIM(SKUNum)) ORDER BY (SELECT 1)) AS rn
                 FROM DRAVEZACatalogRecords
                 WHERE DeleteDate IS NULL AND (@Rsc = '' OR RSCNum = @Rsc)
            ) c ON c.SKUTrim = s.SKU AND c.rn = 1
            WHERE s.Store = @Store
              AND NOT EXISTS (
                    SELECT 1 FROM [dbo].[{mainTableName}] mt
                    WHERE mt.SKU = s.SKU AND mt.StoreNumber = @Store)";
            // OUTPUT returns only the SKUs actually inserted. The staging update below relies on
            // this list to mark Added = 1.
            var inserted = await this.databaseService.QueryAsync<string>(sql,
                new { Store = storeOrGroupNumber, Rsc = filterRsc ?? string.Empty }, commandTimeout: 600)
                ?? new List<string>();
            // Flag the inserted SKUs in this yard's staging rows, 1000 keys per statement.
            foreach (var part in inserted.ToArray().Chunk(1000))
            {
                // The 1000-SKU chunks keep the number of parameters Dapper expands from IN @Skus
                // within SQL Server's per-command limit.
                await this.databaseService.ExecuteAsync(
                    "UPDATE [dbo].[CatalogAddStaging] SET Added = 1 WHERE Store = @Store AND SKU IN @Skus",
                    new { Store = storeOrGroupNumber, Skus = part }, commandTimeout: 300);
            }
            return inserted;
        }

        /// <summary>
        /// Writes the import label into User2 of each yard's copy of the given items (items aimed at
        /// "ALL" or at the yard's store) and remembers it on their ManualCatalogItems rows,
        /// 1000 SKUs per statement.
        /// </summary>
        private async Task ApplyImportLabelPerYardAsync(List<CatalogAddItemSkuDetail> items, List<string> yardTableNames, string importLabel)
        {
            var vendorType = applicationSettingsService.SkuVendorType().ToString();
            foreach (var mainTableName in yardTableNames)
            {
                string store = databaseService.GetStoreOrGroupNameFromTableName(mainTableName);
                if (string.IsNullOrEmpty(store))
                {
                    continue;
                }
                string storeTrim = StoreNumberHelper.SafeTrimLeadingZero(store);
                // An item aimed at "ALL" applies to every yard. Other items match on the store
                // number with leading zeros removed, so "007" and "7" are the same yard.
                var skus = items
                    .Where(i => i.Store.Equals("ALL", StringComparison.OrdinalIgnoreCase) || StoreNumberHelper.SafeTrimLeadingZero(i.Store).Equals(storeTrim, StringComparison.OrdinalIgnoreCase))
                    .Select(i => i.SKU.Trim())
                    .Where(s => s.Length > 0)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                foreach (var part in skus.Chunk(1000))
                {
                    // Both updates run in one command per chunk, so User2 and the remembered
                    // ImportLabel are written together for the same SKUs.
                    await databaseService.ExecuteAsync(
                        "UPDATE [" + mainTableName + "] SET User2 = @label WHERE StoreNumber = @store AND SKU IN @skus; UPDATE ManualCatalogItems SET ImportLabel = @label WHERE Store = @store AND VendorType = @vendorType AND SKU IN @skus",
                        new { label = importLabel, store, vendorType, skus = part }, commandTimeout: 300);
                }
            }
        }

        /// <summary>
        /// Stamps the staged import label (CatalogAddStaging.Label) into User2 of the yard's rows
        /// for that store — set-based.
        /// </summary>
        private Task ApplyStagedImportLabelsAsync(string mainTableName, string storeOrGroupNumber)
        {
            // Only staged rows that have a label overwrite User2. Rows already in the yard before
            // this run are also relabelled, because the join does not check Added.
            return this.databaseService.ExecuteAsync(
                $@"
            UPDATE mt SET mt.User2 = s.Label
            FROM [dbo].[{mainTableName}] mt
            INNER JOIN [dbo].[{CatalogAddStagingTable}] s ON s.SKU = mt.SKU AND s.Store = mt.StoreNumber
            WHERE s.Store = @Store AND s.Label IS NOT NULL",
                new { Store = storeOrGroupNumber }, commandTimeout: 300);
        }

        /// <summary>
        /// Records the staged rows that were actually added (Added = 1) in ManualCatalogItems and
        /// carries their staged label over to ImportLabel — set-based.
        /// </summary>
        private async Task TrackStagedManualCatalogItemsAsync()
        {
            var vendorType = applicationSettingsService.SkuVendorType().ToString();
            // The LEFT JOIN keeps an added SKU even when its catalog description has gone, storing
            // a null Description. MAX picks one description when several rows share the trimmed
            // SKU.
            await this.databaseService.ExecuteAsync(
                @"
            INSERT INTO ManualCatalogItems (SKU, Store, VendorType, Description, CreateDate, ImportLabel)
            SELECT s.SKU, s.Store, @VendorType, LEFT(c.[Description], 100), GETDATE(), s.Label
            FROM [dbo].[CatalogAddStaging] s
            LEFT JOIN (
                SELECT LTRIM(RTRIM(SKUNum)) AS SKUTrim, MAX([Description]) AS [Description]
                FROM DRAVEZACatalogRecords WHERE DeleteDate IS NULL
                GROUP BY LTRIM(RTRIM(SKUNum))
            ) c ON c.SKUTrim = s.SKU
            WHERE s.Added = 1
              AND NOT EXISTS (SELECT 1 FROM ManualCatalogItems m
                              WHERE m.SKU = s.SKU AND m.Store = s.Store AND m.VendorType = @VendorType);
            UPDATE m SET m.ImportLabel = s.Label
            FROM ManualCatalogItems m
            INNER JOIN [dbo].[CatalogAddStaging] s ON s.SKU = m.SKU AND s.Store = m.Store
            WHERE m.VendorType = @VendorType AND s.Label IS NOT NULL;",
                new { VendorType = vendorType }, commandTimeout: 300);
        }

        /// <summary>
        /// Bulk "Add from catalog": the items are staged into a table once and each yard is written by a
        /// handful of set-based statements.
        /// </summary>
        /// <param name="importLabel">Optional Import File text: when set it's applied as User2 to every newly added item and remembered (ManualCatalogItems.ImportLabel).</param>
        /// <param name="skuResults">Optional out-list: every SKU's outcome (added per store, already existed, not in the catalog, or which yard the store RSC gate rejected it at).</param>
        /// <param name="summary">Receives one line per yard.</param>
        /// <returns>Total items added across all stores.</returns>
        private async Task<int> AddDravezaCatalogItemsToPosMainTablesBulkAsync(List<CatalogAddItemSkuDetail> addItemList, string importLabel, List<CatalogImportSkuResult> skuResults, StringBuilder summary)
        {
            // The removal below changes this list in place.
            var yardTableNames = databaseService.MainTableNameList();
            // The main table is not a yard: drop it when other tables are in the list.
            if (yardTableNames.Count > 1 && yardTableNames.Contains("mainTable", StringComparer.OrdinalIgnoreCase))
            {
                yardTableNames.Remove("mainTable");
            }
            // Map each yard's main-table name to its store/group id.
            var yards = new List<(string MainTableName, string Store)>();
            // Yards keyed by TRIMMED store/group id, so either padding style matches.
            var yardByTrimmedStore = new Dictionary<string, (string MainTableName, string Store)>(StringComparer.OrdinalIgnoreCase);
            foreach (var t in yardTableNames)
            {
                var s = databaseService.GetStoreOrGroupNameFromTableName(t);
                if (!string.IsNullOrEmpty(s))
                {
                    yards.Add((t, s));
                    // When two tables trim to the same store id, the later one wins for
                    // specific-store items. "ALL" still reaches both.
                    yardByTrimmedStore[StoreNumberHelper.SafeTrimLeadingZero(s)] = (t, s);
                }
            }
            SetSplashScreenState($"Adding {addItemList.Count:N0} catalog item(s)…");

            // Stage the import list ONCE: one row per (SKU, target yard) — 'ALL' expands to every yard,
            // an SKU aimed at an unknown store becomes a "no matching yard" row.
            await ResetCatalogAddStagingAsync();

            var pairs = new List<(string SKU, string Store, string Label)>();
            foreach (var item in addItemList)
            {
                // "ALL" is expanded here, per yard, so one input item becomes one staging row for
                // each known yard.
                if (item.Store.Equals("ALL", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (var y in yards)
                    {
                        var yardStore = y.Store;
                        pairs.Add((item.SKU, yardStore, importLabel));
                    }
                }
                else if (yardByTrimmedStore.TryGetValue(StoreNumberHelper.SafeTrimLeadingZero(item.Store), out var specificYard))
                {
                    pairs.Add((item.SKU, specificYard.Store, importLabel));
                }
                else
                {
                    // These SKUs are never staged, so their only record is this result.
                    skuResults?.Add(new CatalogImportSkuResult { SKU = item.SKU, Status = "No matching store/yard" });
                }
            }
            await LoadCatalogAddStagingAsync(pairs);

            int added = 0;
            foreach (var (mainTableName, store) in yards)
            {
                // Only yards that have at least one staged (SKU → this store) row.
                var stagedHere = await this.databaseService.QueryFirstOrDefaultAsync<int>(
                    "SELECT COUNT(*) FROM [dbo].[CatalogAddStaging] WHERE Store = @Store", new { Store = store }, commandTimeout: 600);
                if (stagedHere == 0)
                {
                    continue;
                }
                SetSplashScreenState($"Yard {store}: adding {stagedHere:N0} catalog item(s)…");

                // RSC gate: a yard the gate refuses gets none of its staged items.
                var gate = RscGate.Evaluate(await this.databaseService.GetSpecificRSCAsync(store));
                if (!gate.CanBuild)
                {
                    logger.LogWarning("Add from catalog: yard {Store} — {Detail} {Count} item(s) not added.", store, gate.Detail, stagedHere);
                    summary.AppendLine($"Yard {store}: {gate.Issue} — {stagedHere:N0} item(s) not added.");
                    if (skuResults != null)
                    {
                        // Refused-yard SKUs are listed only when the caller asked for per-SKU
                        // results.
                        var staged = await this.databaseService.QueryAsync<string>(
                            "SELECT SKU FROM [dbo].[CatalogAddStaging] WHERE Store = @Store", new { Store = store }, commandTimeout: 600) ?? new List<string>();
                        foreach (var sku in staged)
                        {
                            skuResults.Add(new CatalogImportSkuResult { SKU = sku, Status = "Not Added — yard " + store + ": " + gate.Issue });
                        }
                    }
                    continue;
                }

                // Existing = staged for this store AND already present in this yard's main table.
                var existing = await this.databaseService.QueryAsync<CatalogAddItemSkuDetail>(
                    $"SELECT mt.SKU, mt.[Description] FROM [dbo].[{CatalogAddStagingTable}] s INNER JOIN [dbo].[{mainTableName}] mt ON mt.SKU = s.SKU AND mt.StoreNumber = @Store WHERE s.Store = @Store",
                    new { Store = store }, commandTimeout: 600)
                    ?? new List<CatalogAddItemSkuDetail>();

                // Added counts only the rows the OUTPUT clause returned. SKUs that already existed
                // or were missing from the catalog are not counted.
                var inserted = await InsertStagedDravezaCatalogItemsIntoYardAsync(mainTableName, store, gate.FilterRsc);
                added += inserted.Count;
                if (!string.IsNullOrEmpty(importLabel))
                {
                    await ApplyStagedImportLabelsAsync(mainTableName, store);
                }

                // Rows this pass inserted (flagged Added), with their Description.
                var insertedRows = await this.databaseService.QueryAsync<CatalogAddItemSkuDetail>(
                    $"SELECT mt.SKU, mt.[Description] FROM [dbo].[{CatalogAddStagingTable}] s INNER JOIN [dbo].[{mainTableName}] mt ON mt.SKU = s.SKU AND mt.StoreNumber = @Store WHERE s.Store = @Store AND s.Added = 1",
                    new { Store = store }, commandTimeout: 600)
                    ?? new List<CatalogAddItemSkuDetail>();
                // Not found means the row is still Added = 0 and still absent from the yard after
                // the insert. That leaves exactly the SKUs with no catalog row at this RSC.
                var notFound = await this.databaseService.QueryAsync<string>(
                    $"SELECT s.SKU FROM [dbo].[{CatalogAddStagingTable}] s WHERE s.Store = @Store AND s.Added = 0 AND NOT EXISTS (SELECT 1 FROM [dbo].[{mainTableName}] mt WHERE mt.SKU = s.SKU AND mt.StoreNumber = @Store)",
                    new { Store = store }, commandTimeout: 600)
                    ?? new List<string>();

                if (skuResults != null)
                {
                    // One entry per (SKU, store) row.
                    foreach (var sku in insertedRows)
                    {
                        skuResults.Add(new CatalogImportSkuResult { SKU = sku.SKU, Description = sku.Description ?? "", StoresAdded = store, Status = "Added" });
                    }
                    // A catalog SKU already in that store, with its Description.
                    foreach (var sku in existing)
                    {
                        skuResults.Add(new CatalogImportSkuResult { SKU = sku.SKU, Description = sku.Description ?? "", StoresExisted = store, Status = "Already Exists" });
                    }
                    // Staged SKUs the catalog had no row for at this yard's RSC.
                    foreach (var sku in notFound)
                    {
                        // One lookup runs per missing SKU, so a large miss list means many catalog
                        // queries. A null FilterRsc is filtered out and yields "Not Found".
                        skuResults.Add(new CatalogImportSkuResult { SKU = sku, Status = await DescribeDravezaNotFoundAsync(sku, new[] { gate.FilterRsc }) });
                    }
                }
                summary.AppendLine($"Yard {store}: {inserted.Count:N0} added, {existing.Count:N0} already there, {notFound.Count:N0} not in the Do it Best catalog.");
                logger.LogInformation("Add from catalog (bulk): yard {Store} [{Table}] — {Added} added, {Existing} already existed, {NotFound} not in catalog (RSC {Rsc}).",
                    store, mainTableName, inserted.Count, existing.Count, notFound.Count, gate.FilterRsc ?? "n/a");
            }

            // Record the added rows and refresh the catalog fields of all yards.
            SetSplashScreenState("Updating catalog fields…");
            // This runs once, after all yards, because it reads Added flags across the whole
            // staging table.
            await TrackStagedManualCatalogItemsAsync();
            await EnrichDravezaPosMainTablesFromMMVendorDataAsync(null, true);
            return added;
        }

        /// <summary>
        /// Re-applies the import labels remembered in ManualCatalogItems to User2 of every yard's
        /// main table, e.g. after a rebuild replaced User2.
        /// </summary>
        private async Task ReapplyImportLabelsAsync(string vendorType)
        {
            // Systems that do not use POS main tables have no User2 to restore.
            if (!applicationSettingsService.PointOfSaleSystem.UsePOSMainTable(applicationSettingsService.StoreNumber))
            {
                return;
            }
            try
            {
                var storeList = await databaseService.QueryAsync<string>(
                    "SELECT DISTINCT Store FROM ManualCatalogItems WHERE VendorType = @VendorType AND ImportLabel IS NOT NULL AND Store <> 'ALL'",
                    new { VendorType = vendorType }, commandTimeout: 600) ?? new List<string>();
                if (storeList.Count == 0)
                {
                    return;
                }
                int total = 0;
                foreach (var mainTableName in databaseService.MainTableNameList())
                {
                    string store = databaseService.GetStoreOrGroupNameFromTableName(mainTableName);
                    if (string.IsNullOrEmpty(store))
                    {
                        continue;
                    }
                    string storeTrim = StoreNumberHelper.SafeTrimLeadingZero(store);
                    // Stored store numbers may be padded differently, so each one is matched with
                    // leading zeros removed, and every padding variant is passed to IN @Stores.
                    var labelledHere = storeList.Where(s => StoreNumberHelper.SafeTrimLeadingZero(s).Equals(storeTrim, StringComparison.OrdinalIgnoreCase)).ToList();
                    if (labelledHere.Count == 0)
                    {
                        continue;
                    }
                    var affected = await databaseService.ExecuteAsync(
                        $@"
                    UPDATE mt SET mt.User2 = m.ImportLabel
                    FROM [dbo].[{mainTableName}] mt
                    INNER JOIN ManualCatalogItems m ON m.SKU = mt.SKU
                    WHERE mt.StoreNumber = @Store AND m.VendorType = @VendorType
                      AND m.ImportLabel IS NOT NULL AND m.Store IN @Stores",
                        new { Store = store, VendorType = vendorType, Stores = labelledHere }, commandTimeout: 300);
                    total += affected;
                }
                if (total > 0)
                {
                    logger.LogInformation("Re-applied the Import File label to {Count} re-added catalog item(s)", total);
                }
            }
            catch (Exception ex)
            {
                // Only a warning is logged, so a failure to reapply labels never fails the rebuild
                // that called this method.
                logger.LogWarning(ex, "Could not re-apply import labels after the rebuild");
            }
        }
    }
}
