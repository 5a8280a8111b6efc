using System.Text;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Utils.Drawing;
using DevExpress.Xpf.CodeView;
using DevExpress.Xpf.DXSpreadsheet;
using DevExpress.Xpf.Grid;
using Microsoft.Extensions.Logging;
using AlveTro.Common;
using AlveTro.Common.Enums;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Models.DRAVEZA.POSLoad;
using AlveTro.Common.Services;
using AlveTro.Common.Services.Import;
using AlveTro.DataImport.Helpers;
using AlveTro.DataImport.Services;
using AlveTro.Helper;
using AlveTro.Services;

namespace AlveTro.ViewModels
{
    /*A ViewModel is a specialized model that acts as a converter by exposing the model to the view, so that
 the view can easily consume it and easily bind to that specific model.
    */
    public partial class MainMMViewModel : DevExpress.Mvvm.ViewModelBase, IDisposable, IWhatsNewUi
    {
        /// <summary>
        /// Adds selected catalog SKUs directly to the proper MainTable(s) based on which store was selected.
        /// Selecting a specific yard adds to MainTable[yard],
        /// selecting "ALL" loops through every StoreNumber in StoreNumberList,
        /// with a fallback path that adds to the Store table when no POS main table is used.
        /// </summary>
        public async Task<int> AddCatalogItemsToMainTablesAsync(
                 List<CatalogAddItemSkuDetail> addItemList,
                 string importLabel = null,
                 List<CatalogImportSkuResult> skuResults = null,
                 bool suppressUI = false)
        {
            int addedCount = 0;
            if (addItemList == null || addItemList.Count == 0)
            {
                return 0;
            }

            ShowSplashScreen();
            SetSplashScreenState("Adding Items From Catalog");

            Dictionary<string, string> sybefen_zones = null;
            // Load Sybefen current list info.
            List<Sybefen_StoreDeptZone> sybefen_zone_list = null;//To be returned into sybefen_zones for Sybefen use.
            // SKUs inserted into main tables, enriched with vendor data after the add loop.
            var mainTableUpdateSkuList = new List<string>();

            // Track vendor data per-store to avoid cross-contaminating results
            var dravezaRscGateByStore = new Dictionary<string, RscGateResult>();
            var dravezaVendorDataCache = new Dictionary<string, MMVendorData>();

            if (applicationSettingsService.PrimaryVendorType == VendorTypeEnum.SYBEFEN)
            {
                sybefen_zones = new Dictionary<string, string>();
                sybefen_zone_list = await zonePricingService.GetSybefen_StoreDepartmentZonesAsync();
            }

            var diagSb = new StringBuilder();  // collects diagnostic text shown after add loop
                                               // DRAVEZA_POSLoad_010_Detail collector for DRAVEZA catalog items being added - used for optional post-add price calc. Will hold details for items added and updated.
            var dravezaAddedDetails = applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.SMS ? new List<DRAVEZA_POSLoad_010_Detail>() : null;

            // Bulk SKU fast path - DRAVEZA + SMS shops with many SKUs skip per-SKU lookups and store-loop INSERTs,
            // and instead bulk-insert the multi-store mailbox feed and let SqlAddItemToLocations apply it to Store + per-store MainTables in one SQL pass.
            bool useBulkFastPath = AlveTro.Common.Services.PriceLevelModelExtensions.SkuVendorType(applicationSettingsService) == VendorTypeEnum.DRAVEZA &&
                                   applicationSettingsService.PointOfSaleSystemType != PointOfSaleSystemTypeEnum.SMS &&
                                   applicationSettingsService.PointOfSaleSystem.UsePOSMainTable(applicationSettingsService.StoreNumber);
            bool usedBulkPath = false;

            if (useBulkFastPath && addItemList.Count >= BulkReAddThreshold)
            {
                addedCount = await AddDravezaCatalogItemsToPosMainTablesBulkAsync(addItemList, importLabel, skuResults, diagSb);
                usedBulkPath = true;
            }

            // Load store main table names.
            List<string> mainTableNameList = useBulkFastPath
                ? databaseService.MainTableNameList(false)
                : new List<string>();

            // Skip the primary mainTable when store main tables exist.
            if (mainTableNameList.Count > 1 && mainTableNameList.Contains("mainTable", StringComparer.OrdinalIgnoreCase)) mainTableNameList.Remove("mainTable");

            // Item details to track with label after all added (mainTable path only).
            var addedMainTableItems = new List<CatalogAddItemSkuDetail>();
            int mainTableAdded = 0;
            // When the bulk path ran, an empty list makes the foreach a no-op so no SKU is
            // inserted twice; the progress total still uses addItemList.Count.
            var perStoreItemList = usedBulkPath ? new List<CatalogAddItemSkuDetail>() : addItemList;
            foreach (var item in perStoreItemList)
            {
                SetSplashScreenProgress(++mainTableAdded, addItemList.Count);
                try
                {
                    // DRAVEZA vendor catalog
                    if (AlveTro.Common.Services.PriceLevelModelExtensions.SkuVendorType(applicationSettingsService) == VendorTypeEnum.DRAVEZA)
                    {
                        // Build list of store (yards) to add into.
                        var storeNumberList = applicationSettingsService.StoreNumberList;

                        if (!item.Store.Equals("ALL", System.StringComparison.OrdinalIgnoreCase))
                        {
                            storeNumberList = new List<string>(1);
                            storeNumberList.Add(item.Store);
                        }

                        // Fetch DRAVEZA catalog data once for the first yard, then reuse across others.
                        // Every iteration shares this cache/result pair with the downstream verification and Store-insert loops below.
                        MMVendorData dravezaCatalogRow = null;
                        // Stops at the first store whose catalog lookup returns a row; that row
                        // supplies the description for the result entries, while inserts use the
                        // per-store row fetched later.
                        foreach (var loopStoreNumber in storeNumberList)
                        {
                            dravezaCatalogRow = await GetDravezaCatalogRowForStoreAsync(item.SKU, loopStoreNumber, dravezaRscGateByStore, dravezaVendorDataCache);
                            if (dravezaCatalogRow != null)
                            {
                                break;
                            }
                        }

                        // A null row here means no selected store returned a catalog row, so the
                        // SKU is reported with the reason and skipped for every store.
                        if (dravezaCatalogRow == null)
                        {
                            // SKU was not found in any of the DRAVEZA catalog, so describe exactly why.
                            var descMessage = await DescribeDravezaNotFoundAsync(item.SKU, storeNumberList.Select(s => DRAVEZA.PaddedMemberNumber(s)));
                            diagSb.AppendLine($"Sku {item.SKU}: {descMessage}");
                            // Track individual SKU details to push to final results dialog.
                            skuResults?.Add(new CatalogImportSkuResult { SKU = item.SKU, Status = descMessage });
                            continue;
                        }

                        // Per-SKU result lists for inclusion in importLabel window
                        var addedStores = new StringBuilder();   // stores SKU was actually added to
                        var existedStores = new StringBuilder(); // stores SKU already existed in
                        // SMS POS: queue POS load details for the post-add price calc.
                        if (applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.SMS)
                        {
                            foreach (var loopStoreNumber in storeNumberList)
                            {
                                var dravezaCatalogRowForStore = await GetDravezaCatalogRowForStoreAsync(item.SKU, loopStoreNumber, dravezaRscGateByStore, dravezaVendorDataCache);
                                if (dravezaCatalogRowForStore == null)
                                {
                                    continue;
                                }

                                // Falls back to the application RSC when the per-store gate has no
                                // filter RSC; this indexer assumes GetDravezaCatalogRowForStoreAsync
                                // has already put an entry for this store into dravezaRscGateByStore.
                                var filterRscForStore = dravezaRscGateByStore[loopStoreNumber].FilterRsc ?? applicationSettingsService.RSC;
                                var dravezaPosLoadDetail = DRAVEZA_POSLoad_010_Detail.FromMMVendorData(loopStoreNumber, filterRscForStore, dravezaCatalogRowForStore);

                                dravezaAddedDetails.Add(dravezaPosLoadDetail);
                            }
                            // In the SMS branch nothing appends to these builders, so both lengths
                            // are zero and neither line is written.
                            if (addedStores.Length > 0) diagSb.AppendLine(addedStores.ToString());
                            if (existedStores.Length > 0) diagSb.AppendLine(existedStores.ToString());

                            // Track per-SKU result for final dialog
                            skuResults?.Add(new CatalogImportSkuResult
                            {
                                SKU = item.SKU,
                                Description = dravezaCatalogRow.Description ?? "",
                                StoresAdded = string.Join(", ", storeNumberList),
                                Status = "Added"
                            });
                        }
                        else if (applicationSettingsService.PointOfSaleSystem.UsePOSMainTable(applicationSettingsService.StoreNumber))
                        {
                            // Insert the SKU into each store main table where it is missing.
                            foreach (var table in mainTableNameList)
                            {
                                var storeNameString = databaseService.GetStoreOrGroupNameFromTableName(table);
                                try
                                {
                                    // An empty store name from the table name is treated as store
                                    // 1, so the IsNullOrEmpty check in the query below is always
                                    // false after this line.
                                    if (string.IsNullOrEmpty(storeNameString)) storeNameString = "1";

                                    // If Store was selected, validate that this table is the one we are adding.
                                    if (!item.Store.Equals("ALL", System.StringComparison.OrdinalIgnoreCase) &&
                                        !Helper.StoreNumberHelper.SafeTrimLeadingZero(storeNameString).Equals(Helper.StoreNumberHelper.SafeTrimLeadingZero(item.Store), System.StringComparison.OrdinalIgnoreCase))
                                    {
                                        // Not the selected store, so skip this table.
                                        continue;
                                    }

                                    // Make sure SKU exists within each yard before adding.
                                    var dravezaCatalogRowForStore = await GetDravezaCatalogRowForStoreAsync(item.SKU, storeNameString, dravezaRscGateByStore, dravezaVendorDataCache);// For shops using the DRAVEZA catalog, need to make sure the SKU exists in the specific store(yard) before we add it.
                                    if (dravezaCatalogRowForStore == null)
                                    {
                                        continue;
                                    }
                                    // Skip stores that already have the SKU.
                                    var checkSkuExistsQuery = $"SELECT * FROM [{table}] WHERE SKU = @SKU {(!string.IsNullOrEmpty(storeNameString) ? " AND StoreNumber = @StoreNumber" : string.Empty)}";
                                    var mainTablEntry = await databaseService.QueryFirstOrDefaultAsync<MainTable>(checkSkuExistsQuery, new { SKU = item.SKU, StoreNumber = storeNameString });
                                    if (mainTablEntry == null)
                                    {
                                        // Add insert script into mainTable if DRAVEZA catalog row exists for SKU
                                        var sql = $@"INSERT INTO [dbo].[{table}]
                                            ([StoreNumber], [SKU], [Description], [Dept], [Dept2], [Class], [Class2],
                                             [ProductGroup], [ProductGroup2],
                                             [PrimeVendor], [VendorNumber], [VendorName], [MfgNumber],
                                             [CurrentPrice], [Cost], [StoreCost], [Retail],
                                             [DRAVEZA_SuggestedRetail], [DRAVEZA_PAR1Cost],
                                             [DRAVEZA_Classic3Cost], [DRAVEZA_Vision1Cost],
                                             [DRAVEZA_SuggClassicMargin], [DRAVEZA_SuggVisionMargin],
                                             [DRAVEZA_SubstituteItem], [DRAVEZA_SubstituteItem2], [DRAVEZA_StatusCode],
                                             [CreateDate], [LastUpdate])
                                            VALUES
                                            (@StoreNumber, @SKU, @Description, @Dept, @Dept, @Class, @Class,
                                             @ProductGroup, @ProductGroup,
                                             @VendorNumber, @VendorNumber, @VendorName, @MfgNumber,
                                             @CurrentPrice, @Cost, @Cost, @Retail,
                                             @DRAVEZA_SuggestedRetail, @DRAVEZA_PAR1Cost,
                                             @DRAVEZA_Classic3Cost, @DRAVEZA_Vision1Cost,
                                             @DRAVEZA_SuggClassicMargin, @DRAVEZA_SuggVisionMargin,
                                             @DRAVEZA_SubstituteItem, @DRAVEZA_SubstituteItem2, @DRAVEZA_StatusCode,
                                             GetDate(), GetDate())";

                                        await databaseService.ExecuteAsync(sql, new
                                        {
                                            StoreNumber = storeNameString,
                                            SKU = item.SKU,
                                            dravezaCatalogRowForStore.Description,
                                            dravezaCatalogRowForStore.Dept,
                                            Class = dravezaCatalogRowForStore.Class ?? "",
                                            dravezaCatalogRowForStore.ProductGroup,
                                            dravezaCatalogRowForStore.VendorNumber,
                                            dravezaCatalogRowForStore.VendorName,
                                            MfgNumber = dravezaCatalogRowForStore.MfgNumber ?? "",
                                            CurrentPrice = dravezaCatalogRowForStore.DRAVEZA_SuggestedRetail,// was added using suggested retail as current price (below min margin )
                                            Cost = dravezaCatalogRowForStore.DRAVEZA_PAR1Cost,// Regular Cost column.
                                            Retail = dravezaCatalogRowForStore.DRAVEZA_SuggestedRetail, //retail
                                            dravezaCatalogRowForStore.DRAVEZA_SuggestedRetail,
                                            DRAVEZA_PAR1Cost = dravezaCatalogRowForStore.DRAVEZA_PAR1Cost,
                                            DRAVEZA_Classic3Cost = dravezaCatalogRowForStore.DRAVEZA_Classic3Cost,
                                            DRAVEZA_Vision1Cost = dravezaCatalogRowForStore.DRAVEZA_Vision1Cost,
                                            DRAVEZA_SuggClassicMargin = dravezaCatalogRowForStore.DRAVEZA_SuggClassicMargin,
                                            DRAVEZA_SuggVisionMargin = dravezaCatalogRowForStore.DRAVEZA_SuggVisionMargin,
                                            DRAVEZA_SubstituteItem = dravezaCatalogRowForStore.DRAVEZA_SubstituteItem ?? "",
                                            DRAVEZA_SubstituteItem2 = dravezaCatalogRowForStore.DRAVEZA_SubstituteItem2 ?? "",
                                            DRAVEZA_StatusCode = dravezaCatalogRowForStore.DRAVEZA_StatusCode ?? ""
                                        });

                                        addedCount++;

                                        // Track SKU for post insert enrichment with DRAVEZA data.
                                        if (!mainTableUpdateSkuList.Contains(item.SKU)) mainTableUpdateSkuList.Add(item.SKU);

                                        // Track for import labelling after all inserts.
                                        if (!string.IsNullOrEmpty(importLabel))
                                        {
                                            // Entries are collected only when a label is given and
                                            // are tracked together after the loop.
                                            addedMainTableItems.Add(new CatalogAddItemSkuDetail
                                            {
                                                SKU = item.SKU,
                                                Store = storeNameString,
                                                Description = dravezaCatalogRowForStore.Description ?? ""
                                            });
                                        }

                                        if (addedStores.Length > 0) addedStores.Append(", ");
                                        addedStores.Append(storeNameString);
                                    }
                                    else
                                    {
                                        // Track skipped yards.
                                        if (existedStores.Length > 0) existedStores.Append(", ");
                                        existedStores.Append(storeNameString);
                                    }
                                }
                                catch (System.Exception ex)
                                {
                                    // An error for one table is logged and the loop continues with
                                    // the next table, so one failing store does not stop the
                                    // others.
                                    logger.LogError(ex, "Add Items To Catalog ERROR 3100.");
                                }
                            }// End mainTable list for SKU
                            if (addedStores.Length > 0)
                            {
                                diagSb.AppendLine($"Added Sku {item.SKU} to store(s):");
                                diagSb.AppendLine(addedStores.ToString());
                            }
                            if (existedStores.Length > 0)
                            {
                                diagSb.AppendLine($"Sku {item.SKU} already existed in store(s):");
                                diagSb.AppendLine(existedStores.ToString());
                            }

                            // Track per-SKU result for final dialog
                            skuResults?.Add(new CatalogImportSkuResult
                            {
                                SKU = item.SKU,
                                Description = dravezaCatalogRow.Description ?? "",
                                StoresAdded = addedStores.Length > 0 ? addedStores.ToString() : "",
                                StoresExisted = existedStores.Length > 0 ? existedStores.ToString() : "",
                                Status = addedStores.Length > 0 ? "Added" : existedStores.Length > 0 ? "Already Exists" : "No matching store/yard"
                            });
                        }
                        else
                        {
                            /* Without a POS main table (office and yard have own database)
                             * the SKU is added to the Store table for every selected store. */
                            foreach (var loopStoreNumber in storeNumberList)
                            {
                                try
                                {
                                    var dravezaCatalogRowForStore = await GetDravezaCatalogRowForStoreAsync(item.SKU, loopStoreNumber, dravezaRscGateByStore, dravezaVendorDataCache);
                                    if (dravezaCatalogRowForStore == null)
                                    {
                                        continue;
                                    }

                                    // Both store numbers are left-padded to four digits before
                                    // comparing, so 7 and 0007 match.
                                    var storeRowForStore = await databaseService.QueryFirstOrDefaultAsync<DapperStore>(
                                        "SELECT * FROM Store WHERE SKU = @SKU and RIGHT('0000' + [StoreNumber], 4) = RIGHT('0000' + @StoreNumber, 4)",
                                        new { SKU = item.SKU, StoreNumber = loopStoreNumber });

                                    if (storeRowForStore == null)
                                    {
                                        // Store insert script w/ our record..
                                        var storeEntry = new DapperStore()
                                        {
                                            StoreNumber = loopStoreNumber,
                                            Description = dravezaCatalogRowForStore.Description ?? "",
                                            Dept = dravezaCatalogRowForStore.Dept ?? "",
                                            Class = dravezaCatalogRowForStore.Class ?? "",
                                            // ProductGroup does not exist in Store table 
                                            SKU = item.SKU,
                                            CurrentPrice = dravezaCatalogRowForStore.DRAVEZA_SuggestedRetail,// was added using suggested retail as current price (below min margin )
                                            COST = dravezaCatalogRowForStore.DRAVEZA_PAR1Cost,
                                            Created = DateTime.Now,
                                            LastUpdate = DateTime.Now,
                                        };

                                        await databaseService.InsertAsync<DapperStore>(storeEntry);

                                        addedCount++;
                                        if (addedStores.Length > 0) addedStores.Append(", ");
                                        // Reports show the padded member number, not the raw store
                                        // number used in the insert.
                                        addedStores.Append(DRAVEZA.PaddedMemberNumber(loopStoreNumber));
                                    }
                                    else
                                    {
                                        // Track skipped yards.
                                        if (existedStores.Length > 0) existedStores.Append(", ");
                                        existedStores.Append(DRAVEZA.PaddedMemberNumber(loopStoreNumber));
                                    }
                                }
                                catch (System.Exception ex)
                                {
                                    logger.LogError(ex, "Add Items To Catalag ERROR 3000.");
                                }
                            }
                            if (addedStores.Length > 0)
                            {
                                diagSb.AppendLine($"Added Sku {item.SKU} to store(s):");
                                diagSb.AppendLine(addedStores.ToString());
                            }
                            if (existedStores.Length > 0)
                            {
                                diagSb.AppendLine($"Sku {item.SKU} already existed in store(s):");
                                diagSb.AppendLine(existedStores.ToString());
                            }

                            // Track per-SKU result for final dialog
                            skuResults?.Add(new CatalogImportSkuResult
                            {
                                SKU = item.SKU,
                                Description = dravezaCatalogRow.Description ?? "",
                                StoresAdded = addedStores.Length > 0 ? addedStores.ToString() : "",
                                StoresExisted = existedStores.Length > 0 ? existedStores.ToString() : "",
                                Status = addedStores.Length > 0 ? "Added" : "Already Exists"
                            });
                        }
                    }
                    else if (applicationSettingsService.PrimaryVendorType == VendorTypeEnum.SYBEFEN)
                    {
                        /* For Sybefen, the store selection is not validated; the SKU is inserted
                         into every store main table from the Sybefen catalog. */
                        var sybefenMainTableNameList = databaseService.MainTableNameList(false);
                        // Get Sybefen Current Catalog row by SKU.
                        var sql = @"
                        SELECT cat.SKU, cat.Description, cat.Dept, cat.MC, cat.PG, cat.VendorNumber, cat.VendorName,
                               ISNULL(z.Retail, 0) AS SybefenRetail, ISNULL(z.Level1, 0) AS Level1, ISNULL(z.Level2, 0) AS Level2,
                               cat.PS, cat.VC, cat.Conv, cat.Nbr, cat.Sup, cat.Ult, TRY_CAST(cat.DOM AS float) AS DOM, TRY_CAST(cat.RDOM AS float) AS RDOM,
                               ISNULL(z.MSURetail, 0) AS MSURetail, cat.CreateDate, cat.LastUpdate
                        FROM [SybefenCatalogRecords] cat
                        LEFT JOIN [SybefenZoneRecords] z ON z.Sku = cat.SKU AND z.Zone = 99999 AND z.DeleteDate IS NULL
                        WHERE cat.SKU = @SKU AND cat.DeleteDate IS NULL";

                        var sybefen = await databaseService.QueryFirstOrDefaultAsync<Sybefen_Current>(sql, new { SKU = item.SKU });

                        if (sybefen == null)
                        {
                            // This interpolates the item object rather than its SKU, so the text
                            // is whatever the item's ToString returns.
                            diagSb.AppendLine($"Sku {item}" +
                                $" NOT FOUND in Sybefen Catalog");
                            skuResults?.Add(new CatalogImportSkuResult
                            {
                                SKU = item.SKU,
                                Status = "Not Found"
                            });
                            continue;
                        }

                        var storesAddedTo = new StringBuilder();   // For diagnostics and skuResults tracking.
                        var storesAlreadyIn = new StringBuilder(); // For diagnostics and skuResults tracking.
                                                                   // Insert into every Store MainTable except the primary Main Table if there are more than one gMC mainTable.
                        if (applicationSettingsService.PointOfSaleSystem.UsePOSMainTable(applicationSettingsService.StoreNumber))
                        {
                            // Other yards/ stores have a mainTable and we need to insert that SKU as well.
                            if (sybefenMainTableNameList.Count > 1 && sybefenMainTableNameList.Contains("mainTable", StringComparer.OrdinalIgnoreCase))
                                sybefenMainTableNameList.Remove("mainTable");
                            foreach (var table in sybefenMainTableNameList)
                            {
                                var storeNameString = databaseService.GetStoreOrGroupNameFromTableName(table);
                                try
                                {
                                    if (string.IsNullOrEmpty(storeNameString)) storeNameString = "1";

                                    // Get this store mainTable by SKU to see if this item exists in that store.
                                    var whereExists = string.IsNullOrEmpty(storeNameString) ? string.Empty : " AND StoreNumber = @StoreNumber";
                                    var existsSql = $"SELECT * FROM [{table}] WHERE SKU = @SKU {whereExists}";
                                    var mainTablEntry = await databaseService.QueryFirstOrDefaultAsync<MainTable>(existsSql, new { SKU = item.SKU, StoreNumber = storeNameString });
                                    if (mainTablEntry == null)
                                    {
                                        // Insert item to store mainTable from Sybefen selection if it does NOT exist. 
                                        var insert = $@"INSERT INTO [dbo].[{table}]
                                                            ([StoreNumber], [SKU], [Description], [Dept], [Dept2], [Class], [Class2],
                                                             [ProductGroup], [ProductGroup2], [PrimeVendor], [VendorNumber], [VendorName],
                                                             [CurrentPrice], [Retail], [Level1], [Level2],
                                                             [PricingStrategy], [VelocityCode],
                                                             [Sybefen_Conv], [Sybefen_Nbr], [Sybefen_Sup], [Sybefen_Ult],
                                                             [DOM], [RDOM], [Sybefen_MSURetail], [Sybefen_SybefenRetailNew],
                                                             [CreateDate], [LastUpdate])
                                                            VALUES
                                                            (@StoreNumber, @SKU, @Description, @Dept, @Dept, @Class, @Class,
                                                             @ProductGroup, @ProductGroup, 0, @VendorNumber, @VendorName,
                                                             @CurrentPrice, @Retail, @Level1, @Level2,
                                                             @PricingStrategy, @VelocityCode,
                                                             @Sybefen_Conv, @Sybefen_Nbr, @Sybefen_Sup, @Sybefen_Ult,
                                                             @DOM, @RDOM, @Sybefen_MSURetail, @Sybefen_SybefenRetailNew,
                                                             GetDate(), GetDate())";

                                        await databaseService.ExecuteAsync(insert, new
                                        {
                                            StoreNumber = string.IsNullOrEmpty(storeNameString) ? "1" : storeNameString,
                                            SKU = item.SKU,
                                            sybefen.Description,
                                            sybefen.Dept,
                                            Class = sybefen.MC,
                                            ProductGroup = sybefen.PG,
                                            sybefen.VendorNumber,
                                            sybefen.VendorName,
                                            CurrentPrice = sybefen.SybefenRetail,
                                            Retail = sybefen.SybefenRetail,
                                            sybefen.Level1,
                                            sybefen.Level2,
                                            PricingStrategy = string.IsNullOrEmpty(sybefen.PS) ? "X" : sybefen.PS.Length > 1 ? sybefen.PS.Substring(0, 1) : sybefen.PS,
                                            VelocityCode = sybefen.VC ?? "X",
                                            Sybefen_Conv = sybefen.Conv ?? "",
                                            Sybefen_Nbr = sybefen.Nbr ?? "",
                                            Sybefen_Sup = sybefen.Sup ?? "",
                                            Sybefen_Ult = sybefen.Ult ?? "",
                                            DOM = sybefen.DOM,
                                            RDOM = sybefen.RDOM,
                                            Sybefen_MSURetail = sybefen.MSURetail,
                                            Sybefen_SybefenRetailNew = sybefen.SybefenRetail
                                        });

                                        addedCount++;
                                        if (storesAddedTo.Length > 0) storesAddedTo.Append(", ");
                                        storesAddedTo.Append(storeNameString);
                                    }
                                    else
                                    {
                                        // Track skipped yards.
                                        if (storesAlreadyIn.Length > 0) storesAlreadyIn.Append(", ");
                                        storesAlreadyIn.Append(storeNameString);
                                    }
                                }
                                catch (System.Exception ex)
                                {
                                    logger.LogError(ex, "Add Items To Catalag ERROR 3500.");
                                }
                            }
                        }
                        else// without POS main table (office and yard w/their own database)
                        {
                            // Make a record in Store table for store 1 if it's not there.
                            var existsInStoreSql = "SELECT * FROM Store WHERE SKU = @SKU and [StoreNumber] = '1'";
                            var storeRow = await databaseService.QueryFirstOrDefaultAsync<DapperStore>(existsInStoreSql, new { SKU = item.SKU });
                            if (storeRow == null)
                            {
                                var insertToStore = @"INSERT INTO [dbo].[Store] 
                                                            ([StoreNumber], [Description], [Dept], [Class], [SKU], [CurrentPrice], [Created], [LastUpdate])
                                                            VALUES
                                                            (@StoreNumber, @Description, @Dept, @Class, @SKU, @CurrentPrice, GetDate(), GetDate())";
                                await databaseService.ExecuteAsync(insertToStore, new
                                {
                                    StoreNumber = "1",
                                    sybefen.Description,
                                    sybefen.Dept,
                                    Class = sybefen.MC,
                                    SKU = item.SKU,
                                    CurrentPrice = sybefen.SybefenRetail
                                });

                                addedCount++;
                                storesAddedTo.Append('1');
                            }
                            else
                            {
                                storesAlreadyIn.Append('1');
                            }
                        }

                        if (storesAddedTo.Length > 0) diagSb.AppendLine($"Sku {item.SKU} Added to: {storesAddedTo} ");
                        if (storesAlreadyIn.Length > 0) diagSb.AppendLine($"Sku {item.SKU} Already Exists in: {storesAlreadyIn} ");
                        skuResults?.Add(new CatalogImportSkuResult
                        {
                            SKU = item.SKU,
                            Description = sybefen.Description ?? "",
                            StoresAdded = storesAddedTo.Length > 0 ? storesAddedTo.ToString() : "",
                            StoresExisted = storesAlreadyIn.Length > 0 ? storesAlreadyIn.ToString() : "",
                            Status = storesAddedTo.Length > 0 ? "Added" : "Already Exists"
                        });
                    }// End: SYBEFEN
                }
                catch (System.Exception ex)
                {
                    logger.LogError(ex, "Add Items To Catalag ERROR 4000.");
                }
            }// Finish inserting all catalog items.

            // Track all items added from Catalog list to POS Mainfile.
            if (addedMainTableItems.Count > 0)
            {
                // Links the main-table inserts to the import label before enrichment changes the
                // rows.
                await TrackManualCatalogItemsAsync(addedMainTableItems, importLabel);
            }

            // The per-yard label is applied only when the bulk conditions held but the list was
            // below the threshold; the bulk method received the label itself.
            if (!usedBulkPath && useBulkFastPath && !string.IsNullOrEmpty(importLabel))
            {
                await ApplyImportLabelPerYardAsync(addItemList, mainTableNameList, importLabel);
            }

            // Catalog fields are refreshed for the newly added SKUs below.
            if (mainTableUpdateSkuList.Count > 0 || dravezaAddedDetails?.Count > 0)
            {
                SetSplashScreenState("Updating catalog fields...");
            }

            // Enrich POS main tables with vendor catalog data for the newly added SKUs.
            await EnrichDravezaPosMainTablesFromMMVendorDataAsync(mainTableUpdateSkuList);

            // Apply price calc to newly added DRAVEZA catalog items so they show correct price immediately
            if (dravezaAddedDetails?.Count > 0)
            {
                // The MERGE runs only when the catalog add call reports success.
                if (await AddItemsFromCatalogAsync(dravezaAddedDetails))
                {
                    try
                    {
                        // Returns 1 when the DRAVEZA_Sku_4ClassificationLevel view exists and 0
                        // otherwise; the two fragments below depend on this value and must stay in
                        // step.
                        var posLoadExists = await databaseService.QueryFirstOrDefaultAsync<int>(
                            "SELECT CASE WHEN OBJECT_ID('DRAVEZA_Sku_4ClassificationLevel', 'V') IS NOT NULL THEN 1 ELSE 0 END");

                        // The taxonomy columns come from the view when it exists and are
                        // NULL-typed placeholders otherwise; the placeholders keep the SOURCE
                        // column list the same, so the MERGE text compiles either way.
                        var l1ClassLevelID = posLoadExists == 1
                            ? "CAST(cl.L1_ID AS nvarchar(50)) as DRAVEZA_Taxonomy1,\r\n    CAST(cl.L2_ID AS nvarchar(50)) as DRAVEZA_Taxonomy2,\r\n    CAST(cl.L3_ID AS nvarchar(50)) as DRAVEZA_Taxonomy3,\r\n    CAST(cl.L4_ID AS nvarchar(50)) as DRAVEZA_Taxonomy4,\r\n    LEFT(cl.L1_Desc, 50) as DRAVEZA_Taxonomy1Desc,\r\n    LEFT(cl.L2_Desc, 50) as DRAVEZA_Taxonomy2Desc,\r\n    LEFT(cl.L3_Desc, 50) as DRAVEZA_Taxonomy3Desc,\r\n    LEFT(cl.L4_Desc, 50) as DRAVEZA_Taxonomy4Desc,"
                            : "CAST(NULL AS nvarchar(50)) as DRAVEZA_Taxonomy1,\r\n    CAST(NULL AS nvarchar(50)) as DRAVEZA_Taxonomy2,\r\n    CAST(NULL AS nvarchar(50)) as DRAVEZA_Taxonomy3,\r\n    CAST(NULL AS nvarchar(50)) as DRAVEZA_Taxonomy4,\r\n    CAST(NULL AS nvarchar(50)) as DRAVEZA_Taxonomy1Desc,\r\n    CAST(NULL AS nvarchar(50)) as DRAVEZA_Taxonomy2Desc,\r\n    CAST(NULL AS nvarchar(50)) as DRAVEZA_Taxonomy3Desc,\r\n    CAST(NULL AS nvarchar(50)) as DRAVEZA_Taxonomy4Desc,";

                        // The join is left out when the view is missing, because the placeholder
                        // columns above do not reference the cl alias.
                        var l1ClassLevels = posLoadExists == 1
                            ? "LEFT JOIN DRAVEZA_Sku_4ClassificationLevel cl ON cl.Sku = LTRIM(RTRIM(dc.SKUNum))"
                            : "";

                        // The MERGE reads every row in DRAVEZAMailBox_POSLoad, not only the rows
                        // queued by this call, and matches target rows on SKU plus StoreNumber;
                        // matched rows are updated only when at least one compared column differs,
                        // so an unchanged row is not counted as an update.
                        var sqlMerge = $@"DECLARE @MergeLog Table (Action Varchar(20))
MERGE [mainTable] AS TARGET
USING (
  SELECT
	pos.MemberNumber as StoreNumber,
	LTRIM(RTRIM(dc.SKUNum)) as SKU,
	LEFT(dc.Department, 10) as Dept,
	LEFT(dc.ProductGroup, 5) as ProductGroup,
	LEFT(dc.VendorNum, 10) as VendorNumber,
	LEFT(dc.VendorName, 50) as VendorName,
	CAST(dc.SuggestedRetail AS money) as SuggestedRetail,
	LEFT(dc.[Description], 85) as Description,
	CAST(dc.SuggestedRetail AS money) as Retail,
	CAST(0 AS money) as Level1,
	CAST(0 AS money) as Level2,
	CAST(0 AS money) as Level3,
	CAST(dc.Vision1Cost AS money) as Vision1Cost,
	CAST(dc.Vision2Cost AS money) as Vision2Cost,
	CAST(dc.Vision3Cost AS money) as Vision3Cost,
	CAST(dc.SuggVisionMargin AS numeric(3,1)) as SuggestedVisionMargin,
    CAST(dc.Classic1Cost AS money) as Classic1Cost,
    CAST(dc.Classic2Cost AS money) as Classic2Cost,
    CAST(dc.Classic3Cost AS money) as Classic3Cost,
	CAST(dc.SuggClassicMargin AS numeric(3,1)) as SuggestedClassicMargin,
    CAST(dc.SuggAuxRetail AS money) as SuggestedAuxRetail,
	CAST(dc.SuggAuxMargin AS numeric(3,1)) as SuggestedAuxMargin,
    CASE WHEN dc.SubstituteItem = '000000' THEN '' ELSE dc.SubstituteItem END as SubstituteItem,
    CASE WHEN dc.SubstituteItem2 = '000000' THEN '' ELSE dc.SubstituteItem2 END as SubstituteItem2,
    dc.StatusCode,
    {l1ClassLevelID}
	CAST(dc.CreateDate AS date) as CreateDate,
	CAST(dc.LastUpdate AS date) as LastUpdate,
	CASE
		WHEN dc.LastPriceChange IS NULL THEN CAST('2000-01-01' AS date)
		WHEN ISDATE(CONVERT(varchar, dc.LastPriceChange)) = 0 THEN CAST('2000-01-01' AS date)
		ELSE CAST(dc.LastPriceChange AS date)
	END as LastPriceChange,
	CAST(CASE
		WHEN ISNULL(dc.Classic3Cost, 0) >= ISNULL(dc.Classic1Cost, 0)
		 AND ISNULL(dc.Classic3Cost, 0) >= ISNULL(dc.Classic2Cost, 0)
			THEN dc.Classic3Cost
		WHEN ISNULL(dc.Classic2Cost, 0) >= ISNULL(dc.Classic1Cost, 0)
		 AND ISNULL(dc.Classic2Cost, 0) >= ISNULL(dc.Classic3Cost, 0)
			THEN dc.Classic2Cost
		ELSE dc.Classic1Cost
	END AS money) as Cost,
	CAST(dc.SuggestedRetail AS money) as CurrentPrice,
	LEFT(ISNULL(dc.PriceCode, 'X'), 1) as PricingStrategy,
	dc.ManufacturerPart as MfgNumber,
	pos.PrivateLabel as PrivateLabel,
	1 as TaxRate,
	'VEND' as VendorOwned
  FROM DRAVEZAMailBox_POSLoad pos
  INNER JOIN DRAVEZACatalogRecords dc ON LTRIM(RTRIM(dc.SKUNum)) = pos.SKU AND dc.DeleteDate IS NULL
  {l1ClassLevels}
  ) AS SOURCE 
        ON (TARGET.SKU = SOURCE.SKU AND TARGET.StoreNumber = SOURCE.StoreNumber) 
	WHEN MATCHED AND 
		   ([TARGET].Dept <> [SOURCE].Dept OR  
			[TARGET].ProductGroup <> [SOURCE].ProductGroup OR  
			[TARGET].Vendor <> [SOURCE].VendorNumber OR 
			[TARGET].MemberRetail <> [SOURCE].SuggestedRetail OR 
			[TARGET].Description <> [SOURCE].Description OR 
			[TARGET].Retail <> [SOURCE].Retail OR 
			[TARGET].Level1 <> [SOURCE].Level1 OR 
			[TARGET].Level2 <> [SOURCE].Level2 OR 
			[TARGET].Level3 <> [SOURCE].Level3 OR 
			[TARGET].DRAVEZA_Vision1Cost <> [SOURCE].Vision1Cost OR 
			[TARGET].DRAVEZA_Classic3Cost <> [SOURCE].Classic3Cost OR 
			[TARGET].DRAVEZA_SuggestedRetail <> [SOURCE].SuggestedRetail OR 
			[TARGET].DRAVEZA_SuggClassicMargin <> [SOURCE].SuggestedClassicMargin OR 
			[TARGET].DRAVEZA_SuggVisionMargin <> [SOURCE].SuggestedVisionMargin OR 
			[TARGET].DRAVEZA_SubstituteItem <> [SOURCE].SubstituteItem OR 
			[TARGET].DRAVEZA_SubstituteItem2 <> [SOURCE].SubstituteItem2 OR 
			[TARGET].DRAVEZA_StatusCode <> [SOURCE].StatusCode OR 
			[TARGET].DRAVEZA_Taxonomy1 <> [SOURCE].DRAVEZA_Taxonomy1 OR 
			[TARGET].DRAVEZA_Taxonomy2 <> [SOURCE].DRAVEZA_Taxonomy2 OR 
			[TARGET].DRAVEZA_Taxonomy3 <> [SOURCE].DRAVEZA_Taxonomy3 OR 
			[TARGET].DRAVEZA_Taxonomy4 <> [SOURCE].DRAVEZA_Taxonomy4 OR 
			[TARGET].DRAVEZA_Taxonomy1Desc <> [SOURCE].DRAVEZA_Taxonomy1Desc OR 
			[TARGET].DRAVEZA_Taxonomy2Desc <> [SOURCE].DRAVEZA_Taxonomy2Desc OR 
			[TARGET].DRAVEZA_Taxonomy3Desc <> [SOURCE].DRAVEZA_Taxonomy3Desc OR 
			[TARGET].DRAVEZA_Taxonomy4Desc <> [SOURCE].DRAVEZA_Taxonomy4Desc OR 
			[TARGET].CreateDate <> [SOURCE].CreateDate OR 
			[TARGET].LastUpdate <> [SOURCE].LastUpdate OR 
			[TARGET].LastPriceChange <> [SOURCE].LastPriceChange OR 
			[TARGET].StoreCost <> [SOURCE].Cost OR 
			[TARGET].Cost <> [SOURCE].Cost OR 
			[TARGET].Cost2 <> [SOURCE].Cost OR 
			[TARGET].PricingStrategy <> [SOURCE].PricingStrategy OR 
			[TARGET].PrimeVendor <> [SOURCE].VendorNumber OR 
			[TARGET].VendorNumber <> [SOURCE].VendorNumber OR 
			[TARGET].VendorName <> [SOURCE].VendorName OR 
			[TARGET].MfgNumber <> [SOURCE].MfgNumber OR 
			[TARGET].PrivateLabel <> [SOURCE].PrivateLabel OR 
			[TARGET].TaxRate <> [SOURCE].TaxRate OR 
			[TARGET].VendorOwned <> [SOURCE].VendorOwned)
		 THEN 
           UPDATE SET 
			[TARGET].Dept = [SOURCE].Dept, 
			[TARGET].ProductGroup = [SOURCE].ProductGroup, 
			[TARGET].Vendor = [SOURCE].VendorNumber,
			[TARGET].MemberRetail = [SOURCE].SuggestedRetail,
			[TARGET].Description = [SOURCE].Description,
			[TARGET].Retail = [SOURCE].Retail,
			[TARGET].Level1 = [SOURCE].Level1,
			[TARGET].Level2 = [SOURCE].Level2,
			[TARGET].Level3 = [SOURCE].Level3,
			[TARGET].DRAVEZA_Vision1Cost = [SOURCE].Vision1Cost,
			[TARGET].DRAVEZA_Classic3Cost = [SOURCE].Classic3Cost,
			[TARGET].DRAVEZA_SuggestedRetail = [SOURCE].SuggestedRetail,
			[TARGET].DRAVEZA_SuggClassicMargin = [SOURCE].SuggestedClassicMargin,
			[TARGET].DRAVEZA_SuggVisionMargin = [SOURCE].SuggestedVisionMargin,
			[TARGET].DRAVEZA_SubstituteItem = [SOURCE].SubstituteItem,
			[TARGET].DRAVEZA_SubstituteItem2 = [SOURCE].SubstituteItem2,
			[TARGET].DRAVEZA_StatusCode = [SOURCE].StatusCode,
			[TARGET].DRAVEZA_Taxonomy1 = [SOURCE].DRAVEZA_Taxonomy1,
			[TARGET].DRAVEZA_Taxonomy2 = [SOURCE].DRAVEZA_Taxonomy2,
			[TARGET].DRAVEZA_Taxonomy3 = [SOURCE].DRAVEZA_Taxonomy3,
			[TARGET].DRAVEZA_Taxonomy4 = [SOURCE].DRAVEZA_Taxonomy4,
			[TARGET].DRAVEZA_Taxonomy1Desc = [SOURCE].DRAVEZA_Taxonomy1Desc,
			[TARGET].DRAVEZA_Taxonomy2Desc = [SOURCE].DRAVEZA_Taxonomy2Desc,
			[TARGET].DRAVEZA_Taxonomy3Desc = [SOURCE].DRAVEZA_Taxonomy3Desc,
			[TARGET].DRAVEZA_Taxonomy4Desc = [SOURCE].DRAVEZA_Taxonomy4Desc,
			[TARGET].CreateDate = [SOURCE].CreateDate,
			[TARGET].LastUpdate = [SOURCE].LastUpdate,
			[TARGET].LastPriceChange = [SOURCE].LastPriceChange,
			[TARGET].StoreCost = [SOURCE].Cost,
			[TARGET].Cost = [SOURCE].Cost,
			[TARGET].Cost2 = [SOURCE].Cost,
			[TARGET].PricingStrategy = [SOURCE].PricingStrategy,
			[TARGET].PrimeVendor = [SOURCE].VendorNumber,
			[TARGET].VendorNumber = [SOURCE].VendorNumber,
			[TARGET].VendorName = [SOURCE].VendorName,
			[TARGET].MfgNumber = [SOURCE].MfgNumber,
			[TARGET].PrivateLabel = [SOURCE].PrivateLabel,
			[TARGET].TaxRate = [SOURCE].TaxRate,
			[TARGET].VendorOwned = [SOURCE].VendorOwned
    WHEN NOT MATCHED BY TARGET THEN 
		INSERT 
		(   
			StoreNumber,
			SKU, 
			Dept,
			ProductGroup,
			Vendor, 
			MemberRetail,
			Description,
			Retail,
			Level1,
			Level2,
			Level3,
			DRAVEZA_Vision1Cost,
			DRAVEZA_Classic3Cost,
			DRAVEZA_SuggestedRetail,
			DRAVEZA_SuggClassicMargin,
			DRAVEZA_SuggVisionMargin,
			DRAVEZA_SubstituteItem,
			DRAVEZA_SubstituteItem2,
			DRAVEZA_StatusCode,
			DRAVEZA_Taxonomy1,
			DRAVEZA_Taxonomy2,
			DRAVEZA_Taxonomy3,
			DRAVEZA_Taxonomy4,
			DRAVEZA_Taxonomy1Desc,
			DRAVEZA_Taxonomy2Desc,
			DRAVEZA_Taxonomy3Desc,
			DRAVEZA_Taxonomy4Desc,
			CreateDate,
			LastUpdate,
			LastPriceChange,
			StoreCost,
			Cost,
			Cost2,
			PricingStrategy,
			PrimeVendor,
			VendorNumber,
			VendorName,
			MfgNumber,
			PrivateLabel,
			TaxRate,
			VendorOwned)
		VALUES 
			(
			[SOURCE].StoreNumber,
			[SOURCE].SKU,
			[SOURCE].Dept, 
			[SOURCE].ProductGroup, 
			[SOURCE].VendorNumber,
			[SOURCE].SuggestedRetail,
			[SOURCE].Description,
			[SOURCE].Retail,
			[SOURCE].Level1,
			[SOURCE].Level2,
			[SOURCE].Level3,
			[SOURCE].Vision1Cost,
			[SOURCE].Classic3Cost,
			[SOURCE].SuggestedRetail,
			[SOURCE].SuggestedClassicMargin,
			[SOURCE].SuggestedVisionMargin,
			[SOURCE].SubstituteItem,
			[SOURCE].SubstituteItem2,
			[SOURCE].StatusCode,
			[SOURCE].DRAVEZA_Taxonomy1,
			[SOURCE].DRAVEZA_Taxonomy2,
			[SOURCE].DRAVEZA_Taxonomy3,
			[SOURCE].DRAVEZA_Taxonomy4,
			[SOURCE].DRAVEZA_Taxonomy1Desc,
			[SOURCE].DRAVEZA_Taxonomy2Desc,
			[SOURCE].DRAVEZA_Taxonomy3Desc,
			[SOURCE].DRAVEZA_Taxonomy4Desc,
			[SOURCE].CreateDate,
			[SOURCE].LastUpdate,
			[SOURCE].LastPriceChange,
			[SOURCE].Cost,
			[SOURCE].Cost,
			[SOURCE].Cost,
			[SOURCE].PricingStrategy,
			[SOURCE].VendorNumber,
			[SOURCE].VendorNumber,
			[SOURCE].VendorName,
			[SOURCE].MfgNumber,
			[SOURCE].PrivateLabel,
			[SOURCE].TaxRate,
			[SOURCE].VendorOwned)
			
OUTPUT $action into @MergeLog;

SELECT Action, count(*) as RecordsAffected
FROM   @MergeLog
GROUP BY Action";
                        SetSplashScreenState($"Applying {dravezaAddedDetails.Count} catalog item(s) to pricing data...");
                        // A long command timeout is set because the MERGE scans the full mailbox
                        // and catalog join in one statement.
                        var mergeResults = await databaseService.QueryAsync<AlveTro.Common.Models.MergeResult>(sqlMerge, commandTimeout: 600);
                        var results = mergeResults ?? new List<AlveTro.Common.Models.MergeResult>();
                        // This count is taken after the MERGE and covers the whole mailbox table,
                        // including rows not added by this call.
                        var recordsUpdated = await databaseService.QueryFirstOrDefaultAsync<int>("SELECT COUNT(*) FROM DRAVEZAMailBox_POSLoad");
                        var msg = new AlveTro.Common.Models.SQLMergeResult(results.ToList(), recordsUpdated);
                        SetSplashScreenState(msg.Message);
                        logger.LogInformation(msg.Message);
                        // The returned count is replaced by the row count of DRAVEZAMailBox_POSLoad,
                        // so on this path the prompt below reports the mailbox size rather than
                        // the number of inserts counted in the loop.
                        addedCount = recordsUpdated;
                    }
                    catch (System.Exception ex)
                    {
                        logger.LogError(ex, "Add Items To Catalog ERROR 4011.");
                    }
                }
            }

            // Show catalog-add diagnostics before any refresh/reload work so this
            // message is visible even when RebuildAllData() is called below.
            if (diagSb.Length > 0 && !suppressUI)
            {
                HideSplashScreenImmediate();
                // One message pump so the first modal dialog paints instead of appearing blank under the parent window.
                await System.Threading.Tasks.Task.Yield();
                MessageBoxService.ShowMessage(diagSb.ToString(), "Add Catalog Skus", MessageButton.OK, MessageIcon.Information);
            }

            if (applicationSettingsService.PrimaryVendorType == VendorTypeEnum.SYBEFEN)
            {
                // Update mainTable w/ store/zone retail (must be done after mainTable insert).
                ShowSplashScreen();
                SetSplashScreenState("Updating Store MainTables");
                var storeMainTableNameList = databaseService.MainTableNameList(false);
                foreach (var mainTable in storeMainTableNameList)
                {
                    // IndexOf costs a linear search per table and returns the first match if a
                    // name repeats.
                    SetSplashScreenProgress(storeMainTableNameList.IndexOf(mainTable) + 1, storeMainTableNameList.Count);
                    var storeOrGroupNumber = databaseService.GetStoreOrGroupNameFromTableName(mainTable);
                    if (!sybefen_zones.ContainsKey(storeOrGroupNumber))
                    {
                        // Finds the Sybefen store of this store, then the department 1 zone of that
                        // Sybefen store; Find returns null when no entry has this MMStoreNumber, and
                        // reading SybefenStoreNumber from it then throws.
                        var zone = sybefen_zone_list.Where(z => (z.SybefenStoreNumber == sybefen_zone_list.Find(r => r.MMStoreNumber.Equals(storeOrGroupNumber)).SybefenStoreNumber) && (z.Department == "1")).FirstOrDefault();
                        if (zone != null)
                        {
                            sybefen_zones.Add(storeOrGroupNumber, zone.Zone);
                        }
                        else
                        {
                            // Unmatched stores fall back to zone 99999, the same zone used by the
                            // Sybefen catalog query above.
                            sybefen_zones.Add(storeOrGroupNumber, "99999");//Default to house zone if zone is not found. Edge case. Should not ever happen.  
                        }
                    }


                    // An empty grainScope value is passed into the script for every table.
                    var scriptVariables = new List<ScriptVariable> {
                                     new ScriptVariable() { Variable = "{mainTableName}", Value = mainTable },
                                     new ScriptVariable() { Variable = "{grainScope}", Value = string.Empty }

                };

                    // Execute script update of store mainTable to sync zone pricing.
                    var zonePricingMainTableUpdateScript = await sqlScriptService.LoadScriptAsync("SqlUpdateStoreMainTableFromSybefenCatalog", "", scriptVariables);
                    // The three scripts run in this order for each table: catalog sync, finalize,
                    // then zone pricing with this store's zone key; they must run after the
                    // inserts above.
                    await databaseService.ExecuteAsync(zonePricingMainTableUpdateScript);

                    // Execute script update of store mainTable to sync finalize zone pricing.
                    await databaseService.ExecuteAsync(await sqlScriptService.SybefenUpdateMaintableZonePricingFinalizeAsync(mainTable));


                    // Execute script update of store mainTable to sync finalized zone pricing.
                    var StoreKey = sybefen_zones[storeOrGroupNumber];
                    await databaseService.ExecuteAsync(await sqlScriptService.SybefenUpdateMaintableZonePricingAsync(mainTable, StoreKey));
                }

                // END Update Store MainTables
            }

            // Hide splash screen to allow prompts and messages from Catalog add.
            HideSplashScreenImmediate();
            // One message pump so the first modal dialog paints instead of appearing blank under the parent window.
            await System.Threading.Tasks.Task.Yield();

            // Suppressed mode: callers show their own batch prompt and skip these.
            if (!suppressUI)
            {
                if (addedCount > 0)
                {
                    // On the bulk path the items were already tracked inside the bulk method, so
                    // they are not tracked twice.
                    if (!usedBulkPath)
                    {
                        // Per-SKU-links the catalog items to this add so they can be undone - already done inline on the bulk fast path.
                        await TrackManualCatalogItemsAsync(addItemList, importLabel);
                    }
                    var itemWord = addedCount == 1 ? "item" : "items";
                    var thisItemWord = addedCount == 1 ? "this" : "these";
                    var res = MessageBoxService.ShowMessage(
                        $"{addedCount} {itemWord} were added from the\n{applicationSettingsService.PrimaryVendorName} Catalog.\n\n" +
                        $"Would you like to rebuild AlveTro data \n" +
                        $"now to include {thisItemWord} {itemWord}?",
                        $"Catalog {itemWord} Added",
                        MessageButton.YesNo, MessageIcon.Question);
                    // The rebuild runs only when the user answers Yes, and it is awaited before
                    // the count is returned.
                    if (res == MessageResult.Yes) await RebuildAllData();
                }
                else if (diagSb.Length == 0)
                {
                    MessageBoxService.ShowMessage($"No items were added from the\n{applicationSettingsService.PrimaryVendorName} Catalog.", "Catalog Items Not Added", MessageButton.OK, MessageIcon.Information);
                }
            }

            // Returns 0 for a null or empty list; otherwise it returns the insert count, or the
            // mailbox row count after a successful MERGE.
            return addedCount;
        }
    }
}
