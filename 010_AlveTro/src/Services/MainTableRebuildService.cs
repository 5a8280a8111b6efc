using AlveTro.Common.Enums;
using AlveTro.Common.Services;
using AlveTro.Helper;
using AlveTro.Services.ConfigurationServices;
using Microsoft.Extensions.Logging;

namespace AlveTro.Services;

public class MainTableRebuildService : IMainTableRebuildService
{
    private readonly ILogger<MainTableRebuildService> _logger;
    private readonly DatabaseService _databaseService;
    private readonly ISqlScriptService _sqlScriptService;
    private readonly ApplicationSettingsService _applicationSettingsService;
    private readonly IGlobalFileConfigService _globalFileConfigService;

    public MainTableRebuildService(
        ILogger<MainTableRebuildService> logger,
        DatabaseService databaseService,
        ISqlScriptService sqlScriptService,
        ApplicationSettingsService applicationSettingsService,
        IGlobalFileConfigService globalFileConfigService)
    {
        _logger = logger;
        _databaseService = databaseService;
        _sqlScriptService = sqlScriptService;
        _applicationSettingsService = applicationSettingsService;
        _globalFileConfigService = globalFileConfigService;
    }

    /// <summary>
    /// Returns the list of RSC values configured for the DRAVEZA store (values from the STORERSC key-value settings),
    /// defaulting to ["01"] if none are configured.
    /// </summary>
    public async Task<List<string>> GetRSCListAsync()
    {
        var storeRscKvps = await _globalFileConfigService.GetKeyValuePairListAsync("SETTINGS", "STORERSC", 0);
        var rscList = StoreManagerRscHelper.ResolveSyncRscScope(
            _applicationSettingsService.RSC,
            storeRscKvps.Select(x => x.Value));

        // An empty resolved scope falls back to "01" and logs a warning, so callers always receive
        // at least one RSC.
        if (rscList.Count == 0)
        {
            rscList = new List<string> { "01" };
            _logger.LogWarning("No valid RSC configured for DRAVEZA store — defaulting to RSC '01'");
        }
        return rscList;
    }

    /// <summary>
    /// Rebuilds {Base}_{Store}_mainTable for every store number found in the IxvaTec table,
    /// using InsertIxvaTecToMainTable.sql to load data from IxvaTec + MMVendorData.
    /// </summary>
    public async Task RebuildMainTablesFromIxvaTecAsync(Action<string> onStatus, Action<int, int> onProgress)
    {
        var storeNumbers = await _databaseService.QueryAsync<string>(
            "SELECT DISTINCT [Store] FROM [IxvaTec] WHERE [Store] IS NOT NULL ORDER BY [Store]", null, 600, false);

        // An empty source table returns before anything is dropped, so the existing main tables
        // stay untouched.
        if (storeNumbers == null || storeNumbers.Count == 0)
        {
            _logger.LogWarning("No store numbers found in IxvaTec table — skipping rebuild");
            return;
        }

        var baseTableName = _applicationSettingsService.PointOfSaleSystemTypeName;
        _logger.LogInformation("Rebuilding {Count} store main table(s) from IxvaTec + MMVendorData", storeNumbers.Count);

        foreach (var storeNumber in storeNumbers)
        {
            // Table names follow the pattern {Base}_{Store}_mainTable. For example, base "Epicor"
            // with store "12" gives "Epicor_12_mainTable". The reconcile step matches tables by
            // this same pattern.
            var storeMainTableName = $"{baseTableName}_{storeNumber}_mainTable";
            var index = storeNumbers.IndexOf(storeNumber) + 1;
            onStatus($"Rebuilding main table for store {storeNumber} ({index} of {storeNumbers.Count})...");
            onProgress(index, storeNumbers.Count);

            // Drop + recreate the store main table from the SINGLE canonical schema definition
            var createSql = AlveTro.DataImport.Helpers.FenteBexQLHelper.GetSQL(
                Common.Enums.SQLOperationEnum.DropTableThenCreate,
                Common.Enums.MM2TableEnum.MainTable_Table,
                storeMainTableName);
            // The table is dropped and recreated before loading. If the script fails to load, the
            // store is left with an empty table rather than its previous contents.
            await _databaseService.ExecuteAsync(createSql, null, null, 300);

            var variables = new List<ScriptVariable>
            {
                new ScriptVariable { Variable = "{mainTable}", Value = storeMainTableName },
                new ScriptVariable { Variable = "{storeNumber}", Value = storeNumber }
            };

            var insertSql = await _sqlScriptService.LoadScriptAsync("InsertIxvaTecToMainTable", "", variables, false);
            if (string.IsNullOrEmpty(insertSql))
            {
                _logger.LogWarning("Failed to load InsertIxvaTecToMainTable script for {Table}", storeMainTableName);
                continue;
            }

            var rowsAffected = await _databaseService.ExecuteAsync(insertSql, null, null, 120);
            _logger.LogInformation("Inserted {Rows} rows into {Table} from IxvaTec + MMVendorData", rowsAffected, storeMainTableName);
        }
    }

    /// <summary>
    /// Rebuilds {Base}_{Store}_mainTable for every store number found in the Transact table,
    /// using InsertTransactToMainTable.sql to load data from Transact + MMVendorData.
    /// </summary>
    public async Task RebuildMainTablesFromTransactAsync(Action<string> onStatus, Action<int, int> onProgress)
    {
        var storeNumbers = await _databaseService.QueryAsync<string>(
            "SELECT DISTINCT [Store] FROM [Transact] WHERE [Store] IS NOT NULL ORDER BY [Store]", null, 600, false);

        if (storeNumbers == null || storeNumbers.Count == 0)
        {
            _logger.LogWarning("No store numbers found in Transact table — skipping rebuild");
            return;
        }

        var baseTableName = _applicationSettingsService.PointOfSaleSystemTypeName;
        _logger.LogInformation("Rebuilding {Count} store main table(s) from Transact + MMVendorData", storeNumbers.Count);

        foreach (var storeNumber in storeNumbers)
        {
            var storeMainTableName = $"{baseTableName}_{storeNumber}_mainTable";
            var index = storeNumbers.IndexOf(storeNumber) + 1;
            onStatus($"Rebuilding main table for store {storeNumber} ({index} of {storeNumbers.Count})...");
            onProgress(index, storeNumbers.Count);

            var createSql = AlveTro.DataImport.Helpers.FenteBexQLHelper.GetSQL(
                Common.Enums.SQLOperationEnum.DropTableThenCreate,
                Common.Enums.MM2TableEnum.MainTable_Table,
                storeMainTableName);
            await _databaseService.ExecuteAsync(createSql, null, null, 300);

            var variables = new List<ScriptVariable>
            {
                new ScriptVariable { Variable = "{mainTable}", Value = storeMainTableName },
                new ScriptVariable { Variable = "{storeNumber}", Value = storeNumber }
            };

            var insertSql = await _sqlScriptService.LoadScriptAsync("InsertTransactToMainTable", "", variables, false);
            if (string.IsNullOrEmpty(insertSql))
            {
                _logger.LogWarning("Failed to load InsertTransactToMainTable script for {Table}", storeMainTableName);
                continue;
            }

            var rowsAffected = await _databaseService.ExecuteAsync(insertSql, null, null, 600);
            _logger.LogInformation("Inserted {Rows} rows into {Table} from Transact + MMVendorData", rowsAffected, storeMainTableName);
        }
    }

    /// <summary>
    /// Rebuilds {Base}_{Store}_mainTable for every store number found in the Epicor table,
    /// using InsertEpicorDRAVEZAToMainTable.sql to load data from Epicor + MMVendorData.
    /// A failure on one store is logged and the remaining stores are still rebuilt.
    /// </summary>
    public async Task RebuildMainTablesFromEpicorDRAVEZAAsync(Action<string> onStatus, Action<int, int> onProgress)
    {
        var storeNumbers = await _databaseService.QueryAsync<string>(
            "SELECT DISTINCT [StoreNumber] FROM [Epicor] WHERE [StoreNumber] IS NOT NULL ORDER BY [StoreNumber]", null, 600, false);

        if (storeNumbers == null || storeNumbers.Count == 0)
        {
            _logger.LogWarning("No store numbers found in Epicor table — skipping rebuild");
            return;
        }

        var baseTableName = _applicationSettingsService.PointOfSaleSystemTypeName;
        _logger.LogInformation("Rebuilding {Count} store main table(s) from Epicor + MMVendorData", storeNumbers.Count);

        foreach (var storeNumber in storeNumbers)
        {
            var storeMainTableName = $"{baseTableName}_{storeNumber}_mainTable";
            var index = storeNumbers.IndexOf(storeNumber) + 1;
            onStatus($"Rebuilding main table for store {storeNumber} ({index} of {storeNumbers.Count})...");
            onProgress(index, storeNumbers.Count);

            // Each store is wrapped in its own try block, so a failure on one store is logged and
            // does not stop the remaining stores.
            try
            {
                // Drop + recreate the store main table from the SINGLE canonical schema definition
                var createSql = AlveTro.DataImport.Helpers.FenteBexQLHelper.GetSQL(
                    Common.Enums.SQLOperationEnum.DropTableThenCreate,
                    Common.Enums.MM2TableEnum.MainTable_Table,
                    storeMainTableName);
                await _databaseService.ExecuteAsync(createSql, null, null, 300);

                var variables = new List<ScriptVariable>
                {
                    new ScriptVariable { Variable = "{mainTable}", Value = storeMainTableName },
                    new ScriptVariable { Variable = "{storeNumber}", Value = storeNumber },
                };

                var insertSql = await _sqlScriptService.LoadScriptAsync("InsertEpicorDRAVEZAToMainTable", "", variables, false);
                if (string.IsNullOrEmpty(insertSql))
                {
                    _logger.LogWarning("Failed to load InsertEpicorDRAVEZAToMainTable script for {Table}", storeMainTableName);
                    continue;
                }

                var rowsAffected = await _databaseService.ExecuteAsync(insertSql, null, null, 120);
                _logger.LogInformation("Inserted {Rows} rows into {Table} from Epicor + MMVendorData", rowsAffected, storeMainTableName);
                // The average cost overlay runs only after a successful insert. A store whose
                // script could not be loaded gets no overlay.
                await ApplyAverageCostIfEnabledAsync(storeMainTableName);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error rebuilding {Table} from Epicor + MMVendorData — skipping store {Store}", storeMainTableName, storeNumber);
            }
        }
    }

    /// <summary>
    /// Rebuilds {Base}_{Store}_mainTable for each store from the given POS table + Sybefen_Current,
    /// then reconciles the main tables with Store Manager.
    /// </summary>
    /// <param name="posTableName">Source POS table to read store numbers from when
    /// <paramref name="vendorStoreNumbers"/> is not supplied.</param>
    /// <param name="vendorStoreNumbers">Store numbers to rebuild. When null or empty, the store
    /// list is read from <paramref name="posTableName"/>.</param>
    public async Task RebuildSybefenMainTablesFromPosTableCoreAsync(string posTableName, List<string>? vendorStoreNumbers, Action<string> onStatus, Action<int, int> onProgress)
    {
        List<string> storeNumbers;
        // A null or empty vendorStoreNumbers falls through to the POS table query, because
        // `?.Count > 0` is false for null. Supplied numbers are used as given and are not checked
        // against the POS table.
        if (vendorStoreNumbers?.Count > 0)
        {
            storeNumbers = vendorStoreNumbers;
            _logger.LogInformation("Rebuilding {Count} store main table(s) from {PosTable} + Sybefen_Current (store list from STOREMATCHUP)", storeNumbers.Count, posTableName);
        }
        else
        {
            storeNumbers = await _databaseService.QueryAsync<string>(
                $"SELECT DISTINCT [StoreNumber] FROM [{posTableName}] WHERE [StoreNumber] IS NOT NULL AND LEN(LTRIM(RTRIM([StoreNumber]))) > 0 ORDER BY [StoreNumber]", null, 600, false);

            if (storeNumbers == null || storeNumbers.Count == 0)
            {
                _logger.LogWarning("No store numbers found in {PosTable} table — skipping Sybefen rebuild", posTableName);
                return;
            }

            _logger.LogInformation("Rebuilding {Count} store main table(s) from {PosTable} + Sybefen_Current", storeNumbers.Count, posTableName);
        }

        var baseTableName = _applicationSettingsService.PointOfSaleSystemTypeName;

        // The source table does not exist yet on a database where POS data has never been imported
        if (!await _databaseService.TableExistsAsync(posTableName))
        {
            _logger.LogWarning("Skipping main table rebuild: POS table [{PosTable:l}] does not exist — POS data has not been imported on this database yet. No index DDL, no per-store builds, no Store Manager reconcile.", posTableName);
            return;
        }

        // Ensure the source table has an index on (StoreNumber, SKU) so the per-store lookups are fast
        await _databaseService.ExecuteAsync($@"IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID('[{posTableName}]') AND name = 'IX_{posTableName}_StoreNumber_SKU')
               CREATE NONCLUSTERED INDEX [IX_{posTableName}_StoreNumber_SKU] ON [{posTableName}] ([StoreNumber], [SKU]);", null, null, 300);

        // Skip stores that Store Manager has flagged Excluded or removed
        if (ShouldReconcileEpicorMainTables())
        {
            var excludedStoreNumbers = await GetExcludedStoreNumbersAsync();
            if (excludedStoreNumbers.Count > 0)
            {
                // Store numbers are trimmed, and null is treated as empty, before the lookup. The
                // excluded set ignores case, so 'a1' and ' A1 ' both match 'A1'.
                storeNumbers = storeNumbers.Where(s => !excludedStoreNumbers.Contains((s ?? string.Empty).Trim())).ToList();
            }
        }

        // The progress index is 1-based. For example, the third of five stores reports (3, 5).
        var index = 0;
        foreach (var storeNumber in storeNumbers)
        {
            index = storeNumbers.IndexOf(storeNumber) + 1;
            onStatus($"Rebuilding main table for store {storeNumber} ({index} of {storeNumbers.Count})...");
            onProgress(index, storeNumbers.Count);

            try
            {
                await BuildSingleSybefenMainTableAsync(storeNumber, posTableName, baseTableName, onStatus);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error rebuilding {Base}_{Store}_mainTable from {PosTable}", baseTableName, storeNumber, posTableName);
            }
        }

        // The reconcile runs even when some store builds above threw exceptions. Passing true lets
        // it retry any store whose table was left missing or empty.
        await ReconcileMainTablesWithStoreManagerAsync(baseTableName, posTableName, true, onStatus);
    }

    /// <summary>
    /// Applies the AverageCost overlay to the given main table when <c>UseAverageCost</c> is enabled.
    /// </summary>
    private async Task ApplyAverageCostIfEnabledAsync(string storeMainTableName)
    {
        // UseAverageCost defaults to false, so the overlay runs only when the setting is
        // explicitly enabled.
        if (!_applicationSettingsService.GetValue<bool>(ApplicationSettingKey.UseAverageCost, false))
        {
            return;
        }

        var sql = AlveTro.DataImport.Services.SingleMainTable.EpicorFtpSingleTableSql.ApplyAverageCost(storeMainTableName);
        await _databaseService.ExecuteAsync(sql, null, null, 300);

        _logger.LogInformation("UseAverageCost is enabled — StoreCost/Cost overridden with AverageCost for {Table}", storeMainTableName);
    }

    /// <summary>
    /// Builds {Base}_{Store}_mainTable for a single store number from {PosTable} + Sybefen_Current.
    /// Shared by RebuildSybefenMainTablesFromPosTableCoreAsync and ReconcileMainTablesWithStoreManagerAsync
    /// (which rebuilds missing or empty store tables). For Sybefen vendors the MAP pricing is updated afterwards.
    /// </summary>
    /// <returns>Rows inserted, or a negative value if the Sybefen insert script could not be loaded or failed.</returns>
    public async Task<int> BuildSingleSybefenMainTableAsync(string storeNumber, string posTableName, string baseTableName, Action<string> onStatus)
    {
        var storeMainTableName = $"{baseTableName}_{storeNumber}_mainTable";
        var createSql = AlveTro.DataImport.Helpers.FenteBexQLHelper.GetSQL(
            Common.Enums.SQLOperationEnum.DropTableThenCreate,
            Common.Enums.MM2TableEnum.MainTable_Table,
            storeMainTableName);
        // Drop-then-create always leaves a new empty table, even if the insert script cannot be
        // loaded afterwards.
        await _databaseService.ExecuteAsync(createSql, null, null, 300);

        var insertSql = await _sqlScriptService.SybefenInsertIntoMainTableFromStoreAndSybefenCurrentAsync(storeNumber, posTableName, storeMainTableName, "");
        if (string.IsNullOrEmpty(insertSql))
        {
            _logger.LogWarning("Failed to load Sybefen insert script for {Table}", storeMainTableName);
            return -1;
        }

        var rowsAffected = await _databaseService.ExecuteAsync(insertSql, null, null, 120);
        // A negative row count is the signal for a failed script. In that case the table has
        // already been recreated empty, and the average cost and vendor steps are skipped.
        if (rowsAffected < 0)
        {
            // A negative result means the script reported errors — log it loudly instead of
            // silently leaving the table empty.
            _logger.LogError("Insert into {Table} from {PosTable} + Sybefen_Current FAILED (see preceding SQL exception) — table left empty", storeMainTableName, posTableName);
            return rowsAffected;
        }

        _logger.LogInformation("Inserted {Rows} rows into {Table} from {PosTable} + Sybefen_Current", rowsAffected, storeMainTableName, posTableName);
        await ApplyAverageCostIfEnabledAsync(storeMainTableName);

        // Both the SKU conversion and the MAP pricing update depend on the primary vendor type,
        // not on the retailer software vendor checked in ShouldReconcileEpicorMainTables.
        if (_applicationSettingsService.PrimaryVendorType == VendorTypeEnum.Sybefen || _applicationSettingsService.PrimaryVendorType == VendorTypeEnum.SybefenCanada)
        {
            if (_applicationSettingsService.GetValue<bool>(ApplicationSettingKey.ConvertSybefenDSkus, false))
            {
                // Before converting, any SKU converted on an earlier run is restored from AltSku.
                // This makes the conversion repeatable. For example, a row holding SKU '12345'
                // with AltSku '12345D' goes back to SKU '12345D' and is then converted again,
                // instead of keeping a stale pair.
                var restoreSkuSql = $"UPDATE [{storeMainTableName}] SET SKU = AltSku, AltSku = NULL, UserE1 = NULL WHERE(AltSKU LIKE '_____D' OR AltSKU LIKE '_______D') AND(ISNUMERIC(SUBSTRING(AltSKU, 1, 5)) = 1 OR ISNUMERIC(SUBSTRING(AltSKU, 1, 7)) = 1)";
                await _databaseService.ExecuteAsync(restoreSkuSql, null, null, 300);

                // The trailing character is cut only for 6- or 8-character SKUs that match the
                // pattern. For example, '12345D' becomes SKU '12345', the original moves to
                // AltSku, and UserE1 is set to 'Y' to mark the row as converted.
                var convertSkuSql = $"UPDATE [{storeMainTableName}] SET SKU = CASE WHEN LEN(SKU) = 6 THEN SUBSTRING(SKU,1,5) WHEN LEN(SKU) = 8 THEN SUBSTRING(SKU,1,7) END, "
                    + "AltSku = Sku, UserE1 = 'Y' "
                    + "WHERE(SKU LIKE '_____D' OR SKU LIKE '_______D') AND (ISNUMERIC(SUBSTRING(SKU, 1, 5)) = 1 OR ISNUMERIC(SUBSTRING(SKU, 1, 7)) = 1) ";
                await _databaseService.ExecuteAsync(convertSkuSql, null, null, 300);

                // This must run after the conversion so that rows just marked 'Y' keep their flag.
                // Other vendor-owned rows get 'N'.
                var markVendorSql = $"UPDATE [{storeMainTableName}] SET UserE1 = 'N' WHERE VendorOwned = 'VEND' AND (UserE1 IS NULL OR UserE1 <> 'Y')";
                await _databaseService.ExecuteAsync(markVendorSql, null, null, 300);
            }

            // MAP pricing is applied last, after the average cost overlay and the SKU conversion,
            // so that it sees the final cost and SKU values.
            onStatus($"Updating Sybefen MAP Pricing for Store {storeNumber}");
            var mapPricingSql = AlveTro.DataImport.Helpers.MeltaNex.UpdateSybefenMapPricing(storeMainTableName, "");
            await _databaseService.ExecuteAsync(mapPricingSql, null, null, 300);
        }

        return rowsAffected;
    }

    /// <summary>
    /// This is true only for a non-null list with at least one entry. NotNullWhen lets callers use
    /// the list without a null check after a true result.
    /// </summary>
    public static bool HasUsableExpectedStoreList([System.Diagnostics.CodeAnalysis.NotNullWhen(true)] List<string>? expectedStoreList)
        => expectedStoreList != null && expectedStoreList.Count > 0;

    /// <summary>
    /// Either setting on its own is enough to enable the store-mapping reconcile.
    /// </summary>
    public static bool ShouldReconcileForStoreMapping(bool useStoreManagerInfo, bool epicorUseStoreMapping)
        => useStoreManagerInfo || epicorUseStoreMapping;

    /// <summary>
    /// Main tables are reconciled with Store Manager only for Epicor POS with an Sybefen retailer
    /// software vendor, when store mapping is in use and the MySQL import manager is not.
    /// </summary>
    public bool ShouldReconcileEpicorMainTables()
    {
        // All three conditions must hold: Epicor POS, an Sybefen or SybefenCanada retailer software
        // vendor, and either Store Manager info or EpicorUseStoreMapping, which defaults to true.
        // Even then the result is false when the MySQL import manager is in use.
        if (_applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.Epicor
            && (_applicationSettingsService.LorraBexVendor.VendorType == VendorTypeEnum.Sybefen
                || _applicationSettingsService.LorraBexVendor.VendorType == VendorTypeEnum.SybefenCanada)
            && ShouldReconcileForStoreMapping(_databaseService.UseStoreManagerInfo, _applicationSettingsService.GetValue<bool>(ApplicationSettingKey.EpicorUseStoreMapping, true)))
        {
            return !_databaseService.UseMySqlImportManager;
        }

        return false;
    }

    /// <summary>
    /// Returns the store keys flagged Excluded or removed in Store Manager. Read failures are
    /// logged and yield an empty set.
    /// </summary>
    public async Task<HashSet<string>> GetExcludedStoreNumbersAsync()
    {
        // The set ignores case so that store keys match regardless of casing. Duplicate keys
        // collapse into one entry.
        var excluded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // The Store Manager source follows UseStoreManagerInfo. This choice must match the one
            // made in ReconcileMainTablesWithStoreManagerAsync, or the excluded set and the
            // expected set would come from different tables.
            var storeManagerTable = _databaseService.UseStoreManagerInfo ? "StoreManagerInfo" : "MySqlStoreManagerInfo";
            var excludedKeys = await _databaseService.QueryAsync<string>(
                AlveTro.Common.Helper.StoreManagerSql.ExcludedKeysSql(storeManagerTable, true), null, 600, false);
            if (excludedKeys != null)
            {
                foreach (var key in excludedKeys)
                {
                    excluded.Add(key);
                }
            }

            if (excluded.Count > 0)
            {
                _logger.LogWarning("Skipping {Count} store(s) excluded or removed in Store Manager: {Stores}", excluded.Count, string.Join(", ", excluded));
            }
        }
        catch (Exception ex)
        {
            // When the read fails, the empty set is returned, which means no store is skipped. The
            // rebuild carries on with the full store list.
            _logger.LogWarning(ex, "Unable to read excluded store list from Store Manager");
        }

        return excluded;
    }

    /// <summary>
    /// Reconciles the per-store main tables against the active (non-excluded, eligible) stores in
    /// Store Manager: drops any {Base}_{N}_mainTable whose store is gone or flagged Excluded/DeleteDate,
    /// and, when rebuildMissing is true, rebuilds expected stores whose table is missing or empty
    /// while the POS table holds rows for that store.
    /// </summary>
    public async Task ReconcileMainTablesWithStoreManagerAsync(string baseTableName, string posTableName, bool rebuildMissing, Action<string> onStatus)
    {
        if (!ShouldReconcileEpicorMainTables())
        {
            return;
        }
        // Single main table mode has no per-store tables, so reconciling here could only drop or
        // build tables that are not used.
        if (_databaseService.UseSingleMainTable)
        {
            _logger.LogDebug("Reconcile skipped: single main table processing ({Table}) has no per-store tables.", _databaseService.SingleMainTableName);
            return;
        }

        try
        {
            var storeManagerTable = _databaseService.UseStoreManagerInfo ? "StoreManagerInfo" : "MySqlStoreManagerInfo";
            var expectedStoreList = await _databaseService.QueryAsync<string>(
                $"SELECT DISTINCT {AlveTro.Common.Helper.StoreManagerSql.KeyExpr(true, (string?)null)} FROM [{storeManagerTable}] WHERE DeleteDate IS NULL AND Excluded = 0 AND {AlveTro.Common.Helper.StoreManagerSql.EligiblePredicate(true, (string?)null)}", null, 600, false);

            // No authoritative store list — preserve the existing main tables rather than
            // treating every store as removed.
            if (!HasUsableExpectedStoreList(expectedStoreList))
            {
                _logger.LogWarning("Reconcile skipped: [{StoreManager}] returned no eligible stores — refusing to drop existing {Base}_*_mainTable tables.", storeManagerTable, baseTableName);
                return;
            }

            // Both the store set and the table-name set ignore case, so a table named
            // "epicor_12_maintable" still counts as expected.
            var expectedStores = new HashSet<string>(expectedStoreList, StringComparer.OrdinalIgnoreCase);
            var expectedTables = new HashSet<string>(expectedStores.Select(s => $"{baseTableName}_{s}_mainTable"), StringComparer.OrdinalIgnoreCase);
            // Candidate tables must start with "{Base}_" and end with "_mainTable". The single
            // main table is filtered out so the drop loop never removes it, even when its name
            // fits that pattern.
            var actualTables = _databaseService.MainTableNameList(false)
                .Where(t => t.StartsWith(baseTableName + "_", StringComparison.OrdinalIgnoreCase)
                            && t.EndsWith("_mainTable", StringComparison.OrdinalIgnoreCase)
                            && !AlveTro.Common.Constants.SingleMainTablePolicy.IsSingleMainTable(t))
                .ToList();

            // Drop stores that are no longer expected (removed or excluded)
            int dropped = 0;
            // Each table is dropped first, and then its ManagedIndexes rows are deleted. Both
            // statements check existence, so a table or a ManagedIndexes table that is already
            // gone causes no error.
            foreach (var table in actualTables.Where(t => !expectedTables.Contains(t)))
            {
                await _databaseService.ExecuteAsync($"IF OBJECT_ID('[{table}]') IS NOT NULL DROP TABLE [{table}];", null, null, 300);
                // Single quotes are doubled because the table name is embedded in a string
                // literal. For example, a name of O'Neil_mainTable becomes 'O''Neil_mainTable'.
                await _databaseService.ExecuteAsync($"IF OBJECT_ID('ManagedIndexes') IS NOT NULL DELETE FROM [ManagedIndexes] WHERE [TableName] = '{table.Replace("'", "''")}';", null, null, 300);
                dropped++;
                _logger.LogInformation("Reconcile: dropped main table [{Table}] — store excluded/removed in {StoreManager}", table, storeManagerTable);
            }

            // Rebuild expected stores whose table is missing, or whose table is EMPTY (0 rows)
            // even though the store has POS source rows now.
            int rebuilt = 0;
            if (rebuildMissing)
            {
                var tableRowCounts = await GetMainTableRowCountsAsync(baseTableName);
                var actualSet = new HashSet<string>(actualTables, StringComparer.OrdinalIgnoreCase);
                foreach (var storeNumber in expectedStores)
                {
                    var tableName = $"{baseTableName}_{storeNumber}_mainTable";
                    var exists = actualSet.Contains(tableName);
                    // Row counts come from the partition-stats snapshot when available. An exact
                    // COUNT(*) is issued only for a table that snapshot did not return, for
                    // example when it could not be read.
                    long existingRows = exists
                        ? (tableRowCounts.TryGetValue(tableName, out var counted) ? counted : await _databaseService.ExecuteScalarAsync<int>($"SELECT COUNT(*) FROM [{tableName}]", null, null, 300))
                        : 0;
                    // A table that exists and has at least one row is left as it is, even if its
                    // contents are stale. Only missing or empty tables are rebuilt here.
                    if (exists && existingRows > 0) continue; // populated — don't touch

                    var posRows = await _databaseService.ExecuteScalarAsync<int>($"SELECT COUNT(*) FROM [{posTableName}] WHERE LTRIM(RTRIM([StoreNumber])) = '{storeNumber.Replace("'", "''")}'", null, null, 300);
                    // A store with no POS rows is skipped, because rebuilding it would only
                    // recreate an empty table and the rebuild count would still go up. The
                    // comparison trims [StoreNumber], so a source value like ' 12 ' still matches
                    // store '12'.
                    if (posRows == 0) continue;

                    try
                    {
                        onStatus($"Reconciling main table for store {storeNumber}...");
                        // BuildSingleSybefenMainTableAsync returns a negative value when the script is
                        // missing or failed. Zero counts as success, so a store whose insert
                        // produced no rows is still counted as rebuilt.
                        if (await BuildSingleSybefenMainTableAsync(storeNumber, posTableName, baseTableName, onStatus) < 0)
                        {
                            _logger.LogError("Reconcile: rebuild of main table [{Table}] failed — left empty", tableName);
                        }
                        else
                        {
                            rebuilt++;
                            _logger.LogWarning("Reconcile: rebuilt main table [{Table}] — expected store had {Existing} rows but POS has {PosRows}", tableName, existingRows, posRows);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Reconcile: failed rebuilding main table [{Table}]", tableName);
                    }
                }
            }

            if (dropped > 0 || rebuilt > 0)
            {
                _logger.LogInformation("Store Manager main-table reconciliation complete: {Dropped} dropped, {Rebuilt} rebuilt", dropped, rebuilt);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error reconciling main tables with Store Manager");
        }
    }

    /// <summary>
    /// Reads the row counts of all {Base}_*_mainTable tables from the partition stats in one query.
    /// Returns an empty dictionary when they cannot be read, so callers fall back to COUNT(*).
    /// </summary>
    private async Task<Dictionary<string, long>> GetMainTableRowCountsAsync(string baseTableName)
    {
        try
        {
            // Only the heap (index_id 0) and the clustered index (index_id 1) are summed, so rows
            // are not counted once more for each nonclustered index. [_] in the LIKE pattern
            // matches a literal underscore instead of any single character.
            var rows = await _databaseService.QueryAsync<TableRowCountRow>($@"
SELECT t.name AS TableName, SUM(ps.row_count) AS RowCnt
FROM sys.dm_db_partition_stats ps
INNER JOIN sys.tables t ON t.object_id = ps.object_id
WHERE ps.index_id IN (0, 1)
  AND t.name LIKE '{baseTableName.Replace("'", "''")}[_]%[_]mainTable'
GROUP BY t.name", null, 600, false);

            // A null query result becomes an empty dictionary. Callers then fall back to COUNT(*)
            // for every table.
            return (rows ?? new List<TableRowCountRow>())
                .ToDictionary(r => r.TableName, r => r.RowCnt, StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Unable to read main-table row counts from partition stats — falling back to COUNT(*)");
            return new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// The property names match the TableName and RowCnt column aliases in the partition-stats
    /// query, which is what the mapping relies on.
    /// </summary>
    private sealed class TableRowCountRow
    {
        public long RowCnt { get; set; }

        public string TableName { get; set; } = string.Empty;
    }
}
