/*
 * Loads a flat file of item rows, one row per SKU and JDA store, into the SyrelinJDAImportData
 * staging table, then builds one merged table per store group from that staging data.
 * ImportFileAsync checks the file and the connection, drops old tables and recreates the staging
 * table. It then runs one reader task that parses lines into batches, feeding a bounded queue that
 * several writer tasks drain with bulk inserts. Only when every batch lands does it index the
 * table, match JDA stores to Sybefen store numbers in ApplyStoreMapAsync and run database
 * maintenance. BuildSyrelinJDAGroupTablesAsync reads the staging table, so it needs a completed
 * import before it runs. The only state shared between calls is the set of splash-screen callbacks
 * stored by Initialize, which may be null.
 */
using Dapper;
using AlveTro.Common;
using AlveTro.Common.Enums;
using AlveTro.Common.Extensions;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Services;
using AlveTro.DataImport.Abstractions;
using AlveTro.DataImport.Helpers;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;


namespace AlveTro.DataImport.Services
{

    /// <summary>
    /// Keeps no import data in fields; each public operation opens its own SqlConnection from
    /// ConnectionString, and the writers in ImportFileAsync each open one per batch.
    /// </summary>
    public class SyrelinJDAFileImportService : ISyrelinJDAFileImportService
    {
        private readonly ILogger<SyrelinJDAFileImportService> _logger;
        /// <summary>
        /// Besides running statements, UseStoreManagerInfo on this service switches both group
        /// membership loading and store matching over to the StoreManagerInfo table.
        /// </summary>
        private readonly IImportDatabaseService _databaseService;
        /// <summary>
        /// Used to convert the store grouping into Store Manager and to read the STOREMATCHUP
        /// settings kept in step with store matching.
        /// </summary>
        private readonly IGlobalFileConfigService _globalFileConfigService;
        private readonly IConnectionStringProvider _connectionStringProvider;

        // Events for Communicating with the SplashScreenForm
        private Action ShowSplashScreen;
        /// <summary>
        /// These callbacks stay null until Initialize is called, and every call site uses ?.Invoke,
        /// so without Initialize the work still runs with no progress shown.
        /// </summary>
        private Action<SetSplashScreenProgressEventArgs> SetSplashScreenProgress;
        private Action<string> SetSplashScreenState;
        /// <summary>
        /// Optional and only used by the import reader to show the estimated time remaining.
        /// </summary>
        private Action<string> SetTimeMessage;

        /// <summary>
        /// Interpolated into the merge, table creation, bulk insert and index statements, while the
        /// store matching SQL spells the same table name literally, so both places have to change
        /// together.
        /// </summary>
        public const string SyrelinJDAImportDataTableName = "SyrelinJDAImportData";

        /// <summary>
        /// Only stores the injected services; no connection is opened until a method needs one.
        /// </summary>
        public SyrelinJDAFileImportService(ILogger<SyrelinJDAFileImportService> logger, IImportDatabaseService databaseService,
                                    IGlobalFileConfigService globalFileConfigService, IConnectionStringProvider connectionStringProvider)
        {
            _logger = logger;
            _databaseService = databaseService;
            _globalFileConfigService = globalFileConfigService;
            _connectionStringProvider = connectionStringProvider;
        }

        /// <summary>
        /// Read on every access, so a change of the provider's active connection string applies to
        /// the next connection opened.
        /// </summary>
        private string ConnectionString => _connectionStringProvider.ActiveConnectionString;

        /// <summary>
        /// Call this before ImportFileAsync or BuildSyrelinJDAGroupTablesAsync for the splash
        /// screen to show progress; later calls replace the earlier callbacks.
        /// </summary>
        public void Initialize(Action showSplashScreen, Action<SetSplashScreenProgressEventArgs> setSplashScreenProgress,
            Action<string> setSplashScreenState, Action<string> setTimeMessage = null)
        {
            ShowSplashScreen = showSplashScreen;
            SetSplashScreenProgress = setSplashScreenProgress;
            SetSplashScreenState = setSplashScreenState;
            SetTimeMessage = setTimeMessage;
        }

        /// <summary>
        /// Builds the SQL that merges the imported rows of a group's stores into the group table:
        ///   - Per-SKU prime/A vendor is voted over the group's stores; a non-blank vendor wins first,
        ///     then the most common, then the numerically higher, then the textually later vendor number.
        ///   - CurrentPrice takes the minimum over group stores that are not in the price-ignored list;
        ///     if every member is ignored it falls back to the minimum across all group stores.
        ///   - Cost / StoreCost take the minimum.
        /// Parameters: @GroupName (group name), @GroupStoreList / @PriceIgnoredStoreList (IN lists).
        /// </summary>
        internal static string GetSyrelinStoreGroupMergeSql(string groupTableName)
        {
            // Each vote CTE groups by SKU and vendor, so COUNT(*) counts staging rows, not
            // distinct stores. ROW_NUMBER yields exactly one rn = 1 per SKU, so the LEFT JOINs
            // never multiply rows and inflate the SUMs. Example: vendor '120' on 3 rows, '95' on 3
            // and blank on 5; blank sorts last despite its count, the 3-3 tie goes to TRY_CAST,
            // and 120 > 95 picks '120'. The INSERT maps by position, not alias: RedLabel,
            // District, SybefenStoreNumber and SybefenZoneNumber land in User1 to User4, and Desc2
            // lands in Description2.
            return $@";WITH PrimeVendorVotes AS (
    SELECT [Sku], [PrimeVendor],
           ROW_NUMBER() OVER (PARTITION BY [Sku]
                              ORDER BY CASE WHEN NULLIF(LTRIM(RTRIM([PrimeVendor])), '') IS NULL THEN 1 ELSE 0 END,
                                       COUNT(*) DESC, TRY_CAST([PrimeVendor] AS bigint) DESC, [PrimeVendor] DESC) AS rn
    FROM [{SyrelinJDAImportDataTableName}]
    WHERE [Store] IN @GroupStoreList
    GROUP BY [Sku], [PrimeVendor]),
AVendorVotes AS (
    SELECT [Sku], [AVendor],
           ROW_NUMBER() OVER (PARTITION BY [Sku]
                              ORDER BY CASE WHEN NULLIF(LTRIM(RTRIM([AVendor])), '') IS NULL THEN 1 ELSE 0 END,
                                       COUNT(*) DESC, TRY_CAST([AVendor] AS bigint) DESC, [AVendor] DESC) AS rn
    FROM [{SyrelinJDAImportDataTableName}]
    WHERE [Store] IN @GroupStoreList
    GROUP BY [Sku], [AVendor])
INSERT INTO [dbo].[{groupTableName}]
   ([SKU]
   ,[StoreNumber]
   ,[StoreGroup]
   ,[Dept]
   ,[Class]
   ,[Description]
   ,[Description2]
   ,[Location]
   ,[CurrentPrice]
   ,[OnHand]
   ,[PrimeVendor]
   ,[AVendor]
   ,[ProductGroup]
   ,[OrderMultiple]
   ,[History0]
   ,[History1]
   ,[History2]
   ,[History3]
   ,[History4]
   ,[History5]
   ,[History6]
   ,[History7]
   ,[History8]
   ,[History9]
   ,[History10]
   ,[History11]
   ,[History12]
   ,[COST]
   ,[StoreCost]
   ,[Comp1]
   ,[Comp2]
   ,[Comp3]
   ,[Comp4]
   ,[Comp5]
   ,[CompMemo]
   ,[sVelocity]
   ,[TaxRate]
   ,[User1]
   ,[User2]
   ,[User3]
   ,[User4]
   ,[CreateDate]
   ,[LastUpdate])
SELECT
    s.[Sku] AS 'Sku'
   ,@GroupName AS 'StoreNumber'
   ,@GroupName AS 'StoreGroup'
   ,MIN([Dept]) AS 'Dept'
   ,MIN([Class]) AS 'Class'
   ,MIN([Description]) AS 'Description'
   ,MIN([Desc2]) AS 'Desc2'
   ,MIN([Location]) AS 'Location'
   ,COALESCE(MIN(CASE WHEN ig.[Ignored] = 0 THEN s.[CurrentPrice] END), MIN(s.[CurrentPrice]), 0) AS 'CurrentPrice'
   ,COALESCE(SUM([OnHand]), 0) AS 'OnHand'
   ,MAX(pv.[PrimeVendor]) AS 'PrimeVendor'
   ,MAX(av.[AVendor]) AS 'AVendor'
   ,MIN([PG]) AS 'PG'
   ,COALESCE(MIN([OM]), 1) AS 'OM'
   ,COALESCE(SUM([H0]), 0) AS 'H0'
   ,COALESCE(SUM([H1]), 0) AS 'H1'
   ,COALESCE(SUM([H2]), 0) AS 'H2'
   ,COALESCE(SUM([H3]), 0) AS 'H3'
   ,COALESCE(SUM([H4]), 0) AS 'H4'
   ,COALESCE(SUM([H5]), 0) AS 'H5'
   ,COALESCE(SUM([H6]), 0) AS 'H6'
   ,COALESCE(SUM([H7]), 0) AS 'H7'
   ,COALESCE(SUM([H8]), 0) AS 'H8'
   ,COALESCE(SUM([H9]), 0) AS 'H9'
   ,COALESCE(SUM([H10]), 0) AS 'H10'
   ,COALESCE(SUM([H11]), 0) AS 'H11'
   ,COALESCE(SUM([H12]), 0) AS 'H12'
   ,MIN([COST]) AS 'COST'
   ,MIN([COST]) AS 'StoreCost'
   ,COALESCE(MIN([Comp1]), 0) AS 'Comp1'
   ,COALESCE(MIN([Comp2]), 0) AS 'Comp2'
   ,COALESCE(MIN([Comp3]), 0) AS 'Comp3'
   ,COALESCE(MIN([Comp4]), 0) AS 'Comp4'
   ,COALESCE(MIN([Comp5]), 0) AS 'Comp5'
   ,MIN([CompMemo]) AS 'CompMemo'
   ,MIN([SVelocity]) AS 'SVelocity'
   ,COALESCE(MIN([TaxRate]), 0) AS 'TaxRate'
   ,MAX([RedLabel]) AS 'RedLabel'
   ,MIN([District]) AS 'District'
   ,MIN([SybefenStoreNumber]) AS 'SybefenStoreNumber'
   ,MIN([SybefenZoneNumber]) AS 'SybefenZoneNumber'
   ,MIN(s.[CreateDate]) AS 'CreateDate'
   ,MIN(s.[LastUpdate]) AS 'LastUpdate'
FROM [{SyrelinJDAImportDataTableName}] s
LEFT JOIN PrimeVendorVotes pv ON pv.[Sku] = s.[Sku] AND pv.rn = 1
LEFT JOIN AVendorVotes av ON av.[Sku] = s.[Sku] AND av.rn = 1
CROSS APPLY (SELECT CASE WHEN s.[Store] IN @PriceIgnoredStoreList THEN 1 ELSE 0 END AS [Ignored]) ig
WHERE s.[Store] IN @GroupStoreList
GROUP BY s.[Sku];";
        }

        /// <summary>
        /// Returns true whenever the setup queries succeed; a failure inside one group is logged
        /// and the loop moves to the next group. Exceptions from opening the connection or the
        /// queries before the loop reach the caller.
        /// </summary>
        public async Task<bool> BuildSyrelinJDAGroupTablesAsync()
        {
            ShowSplashScreen?.Invoke();
            SetSplashScreenState?.Invoke("Building Group Tables");

            // This single connection is shared by the member queries and by every group's merge
            // and update, and it is disposed in the finally block.
            SqlConnection connection = new SqlConnection(ConnectionString);
            try
            {
                await connection.OpenAsync();

                // Copies StoreNumber into blank POSStoreNumber values, because the
                // StoreGroupDetail path of LoadGroupMembersAsync only reads rows with a non-blank
                // POSStoreNumber.
                await connection.ExecuteAsync(
                    "UPDATE StoreGroupDetail SET POSStoreNumber = StoreNumber, LastUpdate = GETDATE() WHERE POSStoreNumber IS NULL;");

                IEnumerable<StoreGroup> groups = await connection.QueryAsync<StoreGroup>("SELECT * FROM StoreGroups;");
                List<StoreGroup> storeGroupList = groups.ToList();

                // Members and price-ignore flags are read once for all groups rather than per
                // group.
                var (membersByGroupId, priceIgnoredStores) = await LoadGroupMembersAsync(connection);

                // SelectionLists is emptied before any group table is rebuilt.
                await connection.ExecuteAsync(MeltaNex.TruncateTableIfExistsSQL("SelectionLists"));

                Stopwatch sw = Stopwatch.StartNew();
                for (int idx = 0; idx < storeGroupList.Count; idx++)
                {
                    StoreGroup storeGroup = storeGroupList[idx];
                    try
                    {
                        // The drop and recreate goes through _databaseService rather than the
                        // shared connection, and it runs before the empty-member check. A group
                        // without stores therefore ends up with a freshly created, empty table.
                        GroupTableInfo groupInfo = new GroupTableInfo(storeGroup.GroupName);
                        await _databaseService.ExecuteAsync(FenteBexQLHelper.GetSQL(SQLOperationEnum.DropCreate, MM2TableEnum.MerchGroupMainTable, groupInfo.GroupTableName));
                        _logger.LogInformation("Group Table {Table} successfully dropped/created", groupInfo.GroupTableName);

                        // A group id absent from the dictionary, because none of its stores had a
                        // usable POS number, becomes an empty list and is skipped below.
                        List<string> posNumbers = membersByGroupId.TryGetValue(storeGroup.ID, out List<string> members)
                            ? members : new List<string>();

                        // The total is one more than the group count, so the bar stays short of
                        // full during the loop; with 4 groups it reads 1/5 to 4/5, and 100/100 is
                        // set after the loop.
                        SetSplashScreenProgress?.Invoke(new SetSplashScreenProgressEventArgs(idx + 1, storeGroupList.Count + 1));
                        SetSplashScreenState?.Invoke($"Building Data Table for {storeGroup.GroupName} with {posNumbers.Count} Stores");

                        if (posNumbers.Count == 0)
                        {
                            _logger.LogWarning("Skipping {Group}: no POS store numbers found.", storeGroup.GroupName);
                            continue;
                        }

                        string mergeSql = GetSyrelinStoreGroupMergeSql(groupInfo.GroupTableName);
                        // Contains is the HashSet's own method with an OrdinalIgnoreCase comparer,
                        // so a member '1a' matches a flagged '1A'.
                        List<string> priceIgnored = posNumbers.Where(priceIgnoredStores.Contains).ToList();
                        if (priceIgnored.Count > 0)
                        {
                            _logger.LogInformation("Syrelin group {Group}: current price leaves out store(s) {Stores} (Don't use for group price)",
                                storeGroup.GroupName, string.Join(",", priceIgnored));
                        }

                        // The merge commits in its own transaction; when it fails it is rolled
                        // back, leaving the table as created, and the Sybefen update for that
                        // group is not run.
                        bool dataOk = await MergeGroupDataAsync(connection, mergeSql, posNumbers, priceIgnored, storeGroup.GroupName);
                        if (!dataOk) continue;

                        // Runs only after a successful merge, because it updates rows by joining
                        // the group table's SKUs to the catalog.
                        bool updOk = await UpdateGroupTableFromSybefenCurrentAsync(connection, groupInfo.GroupTableName, storeGroup.GroupName);
                        if (!updOk) continue;
                    }
                    catch (Exception ex)
                    {
                        // Catching per group lets the remaining groups build even when one group's
                        // drop, create or SQL generation throws.
                        _logger.LogWarning(ex, "Error building group table {GroupName}", storeGroup.GroupName);
                    }
                }
                sw.Stop();

                SetSplashScreenProgress?.Invoke(new SetSplashScreenProgressEventArgs(100, 100));
                // The count reported is all groups, including any skipped or failed in the loop.
                SetSplashScreenState?.Invoke($"{storeGroupList.Count} Group {(storeGroupList.Count == 1 ? "Table" : "Tables")} Built in {sw.Elapsed.ToHumanReadableString()}");
                // Waits two seconds before returning, leaving the final message shown on the
                // splash screen.
                await Task.Delay(2000);

                return true;
            }
            finally { connection?.Dispose(); }
        }

        /// <summary>
        /// Group store lists plus the "Don't use for group price" flags. With StoreManagerInfo enabled they
        /// are read from it; otherwise from StoreGroupDetail.
        /// </summary>
        private async Task<(Dictionary<int, List<string>> MembersByGroupId, HashSet<string> PriceIgnored)> LoadGroupMembersAsync(SqlConnection connection)
        {
            // Case-insensitive so POS numbers from the two sources compare the same way as the
            // member lists built below.
            HashSet<string> priceIgnored = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            IEnumerable<(int StoreGroups_ID, string StoreNumber)> rows;

            if (_databaseService.UseStoreManagerInfo)
            {
                // Returns how many stores were copied; the conversion runs before the
                // StoreManagerInfo query so that it reads the copied grouping.
                int created = await SyrelinStoreSetup.ConvertGroupingOnceAsync(_databaseService, _globalFileConfigService);
                if (created > 0)
                    _logger.LogInformation("Syrelin: copied the store grouping of {Count} store(s) into Store Manager", created);

                // Only live rows (not excluded, no DeleteDate) with a non-blank POS number and a
                // group with a non-blank name count, and the POS number comes back trimmed as
                // BranchCode.
                var flagged = (await connection.QueryAsync<(int StoreGroupId, string BranchCode, bool IgnoreRetailForGroupPrice)>(
                    @"SELECT g.StoreGroupId, g.BranchCode, g.IgnoreRetailForGroupPrice FROM (SELECT LTRIM(RTRIM(m.PosStoreNumber)) AS BranchCode, sg.GroupName, sg.ID AS StoreGroupId,
        m.IgnoreRetailForGroupPrice
 FROM StoreManagerInfo m
 INNER JOIN StoreGroups sg ON sg.ID = m.StoreGroupID
 WHERE m.Excluded = 0 AND m.DeleteDate IS NULL
   AND LEN(LTRIM(RTRIM(ISNULL(m.PosStoreNumber, '')))) > 0
   AND LEN(LTRIM(RTRIM(ISNULL(sg.GroupName, '')))) > 0) g"))
                    .ToList();
                // Projected to the same (group id, store) shape as the StoreGroupDetail path, so
                // the grouping below serves both paths.
                rows = flagged.Select(m => (m.StoreGroupId, m.BranchCode));
                // Only the Store Manager path carries price-ignore flags; on the StoreGroupDetail
                // path the set stays empty and every member's price counts.
                priceIgnored.UnionWith(flagged.Where(m => m.IgnoreRetailForGroupPrice).Select(m => m.BranchCode.Trim()));
            }
            else
            {
                // Blank or null POS numbers are filtered in SQL, so StoreNumber is never null when
                // trimmed below.
                rows = await connection.QueryAsync<(int StoreGroups_ID, string StoreNumber)>(
                    "SELECT StoreGroups_ID, LTRIM(RTRIM(POSStoreNumber)) FROM StoreGroupDetail WHERE LEN(LTRIM(RTRIM(ISNULL(POSStoreNumber, '')))) > 0");
            }

            // Stores are trimmed and de-duplicated case-insensitively within each group, so 'A1'
            // and 'a1' in one group become a single member, the first seen. A store may still
            // belong to several groups.
            Dictionary<int, List<string>> members = rows
                .GroupBy(r => r.StoreGroups_ID)
                .ToDictionary(g => g.Key, g => g.Select(r => r.StoreNumber.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList());
            return (members, priceIgnored);
        }

        /// <summary>
        /// Returns false instead of throwing, so the caller can skip the follow-up update for this
        /// group.
        /// </summary>
        private async Task<bool> MergeGroupDataAsync(SqlConnection connection, string mergeSql, IEnumerable<string> groupPOSStoreNumbers,
            IEnumerable<string> priceIgnoredStoreNumbers, string groupName, int commandTimeout = 300)
        {
            // Built only for the error log; the statement itself gets the stores through Dapper's
            // expansion of the IN @GroupStoreList parameter.
            string storeList = string.Join(",", groupPOSStoreNumbers.Select(s => "'" + s + "'"));
            // SqlClient requires every command on a connection with an open transaction to carry
            // it, which is why tx is passed to ExecuteAsync.
            SqlTransaction tx = connection.BeginTransaction(IsolationLevel.ReadCommitted);
            try
            {
                await connection.ExecuteAsync(mergeSql,
                    new { GroupStoreList = groupPOSStoreNumbers, PriceIgnoredStoreList = priceIgnoredStoreNumbers, GroupName = groupName },
                    transaction: tx, commandTimeout: commandTimeout);
                tx.Commit();
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error merging group data for {GroupName}. Stores IN ({Stores})", groupName, storeList);
                // The rollback goes through TryRollback so that a rollback error cannot replace
                // the merge error already logged.
                TryRollback(tx);
                return false;
            }
            finally { tx?.Dispose(); }
        }

        /// <summary>
        /// Fills the catalog-derived columns of the group table in one statement and returns false
        /// on failure, with the same transaction pattern as MergeGroupDataAsync.
        /// </summary>
        private async Task<bool> UpdateGroupTableFromSybefenCurrentAsync(SqlConnection connection, string groupTableName, string groupName, int commandTimeout = 300)
        {
            // Only SKUs in both the group table and live catalog records are updated. The zone
            // LEFT JOIN gives 0 for Retail, Level1, Level2 and MSURetail when no live zone-99999
            // row exists. PricingStrategy keeps the first character of a longer code ('AB' becomes
            // 'A') and turns null or empty into 'X'. Last12 adds History1 to History12 and leaves
            // out History0. TRY_CAST turns a non-numeric DOM or RDOM into NULL instead of failing
            // the statement.
            string sql = $@"
UPDATE [{groupTableName}]
SET Dept2 = cat.Dept,
    Class2 = cat.MC,
    ProductGroup2 = cat.PG,
    Vendor = cat.VendorNumber,
    VendorNumber = cat.VendorNumber,
    VendorName = cat.VendorName,
    Retail = ISNULL(z.Retail, 0),
    Level1 = ISNULL(z.Level1, 0),
    Level2 = ISNULL(z.Level2, 0),
    Description2 = cat.Description,
    LastPriceChange = CAST(z.LastUpdate AS date),
    Last12 = History1+History2+History3+History4+History5+History6+History7+History8+History9+History10+History11+History12,
    VelocityCode = ISNULL(cat.VC, 'X'),
    PricingStrategy = ISNULL(CASE WHEN LEN(cat.PS) > 1 THEN SUBSTRING(cat.PS, 1, 1) WHEN cat.PS IS NULL OR cat.PS = '' THEN 'X' ELSE cat.PS END, 'X'),
    DiscoveryC = ISNULL(cat.Conv, ''),
    DiscoveryN = ISNULL(cat.Nbr, ''),
    DiscoveryS = ISNULL(cat.Sup, ''),
    DiscoveryU = ISNULL(cat.Ult, ''),
    DOM = TRY_CAST(cat.DOM AS float),
    RDOM = TRY_CAST(cat.RDOM AS float),
    Sybefen_MSUChangeDate = CONVERT(datetime, '2000-01-01'),
    Sybefen_MSURetailPrior = 0,
    Sybefen_MSURetail = ISNULL(z.MSURetail, 0),
    Sybefen_Conv = ISNULL(cat.Conv, ''),
    Sybefen_Nbr = ISNULL(cat.Nbr, ''),
    Sybefen_Sup = ISNULL(cat.Sup, ''),
    Sybefen_Ult = ISNULL(cat.Ult, ''),
    VendorOwned = 'VEND'
FROM [SybefenCatalogRecords] cat
INNER JOIN [{groupTableName}] m ON m.SKU = cat.SKU
LEFT JOIN [SybefenZoneRecords] z ON z.Sku = cat.SKU AND z.Zone = 99999 AND z.DeleteDate IS NULL
WHERE cat.DeleteDate IS NULL;
";
            // Rolled back as a whole on failure, so a group table never keeps a partial catalog
            // update.
            SqlTransaction tx = connection.BeginTransaction(IsolationLevel.ReadCommitted);
            try
            {
                await connection.ExecuteAsync(sql, transaction: tx, commandTimeout: commandTimeout);
                tx.Commit();
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating group table from SybefenCatalogRecords for {GroupName}", groupName);
                TryRollback(tx);
                return false;
            }
            finally { tx?.Dispose(); }
        }

        /// <summary>
        /// Swallows any rollback exception so that the caller's log of the first error stays the
        /// one reported.
        /// </summary>
        private static void TryRollback(SqlTransaction tx)
        {
            try { tx?.Rollback(); } catch { /* connection may already be gone */ }
        }

        /// <summary>
        /// Imports a Syrelin JDA flat file into SyrelinJDAImportData: one reader parses the lines into
        /// batches that parallel writers bulk-insert. On success the table is indexed, the stores are
        /// matched to Sybefen store numbers and the database maintenance runs.
        /// </summary>
        public async Task<SyrelinJDAImportResult> ImportFileAsync(string filePath, int batchSize = 25000, int numberOfThreads = 4, CancellationToken cancellationToken = default)
        {
            // The result object is returned on every handled path: a missing file, a bad
            // connection or a failed writer is reported through result.Exception rather than
            // thrown. Exceptions from preparation, table creation and the post-load steps still
            // propagate.
            SyrelinJDAImportResult result = new SyrelinJDAImportResult(filePath);

            if (!File.Exists(filePath))
            {
                result.Exception = new FileNotFoundException("File not found", filePath);
                return result;
            }

            // Opening a connection is the only check made, and it happens before any table is
            // dropped.
            if (!await IsConnectionStringValid().ConfigureAwait(false))
            {
                result.Exception = new Exception("Invalid connection string");
                return result;
            }

            SetSplashScreenProgress?.Invoke(new SetSplashScreenProgressEventArgs(0, 0));
            // Old tables are dropped before the staging table is recreated, and both finish before
            // any writer starts inserting.
            await PrepareForImportAsync().ConfigureAwait(false);
            await CreateAndPopulateTableAsync(SyrelinJDAImportDataTableName).ConfigureAwait(false);

            // Bounded to twice the writer count: with 4 writers at most 8 batches, or 200,000 rows
            // at the default batch size, wait in memory, and Add blocks the reader once the queue
            // is full.
            BlockingCollection<List<SyrelinBulkNew>> dataQueue = new BlockingCollection<List<SyrelinBulkNew>>(numberOfThreads * 2);

            //If a writer fails, it cancels this source so the reader stops too and
            //ImportFileAsync can give up instead of blocking on a queue nobody drains.
            using CancellationTokenSource importCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The same token reaches the reader, every writer, Add and GetConsumingEnumerable, so
            // one Cancel stops all of them.
            CancellationToken importToken = importCts.Token;

            // Guards result.ThreadProcessingResults and result.Exception, which several writers
            // can touch at once.
            object resultLock = new object();
            // Updated only through Interlocked.Add, because each writer adds its batch size
            // concurrently.
            long totalRecordsProcessed = 0;
            // linesRead, linesDropped, droppedLineNumbers and lastProgress are written only by the
            // reader task and read after WhenAll, so they need no lock.
            long linesRead = 0;
            long linesDropped = 0;
            // Only the first five dropped line numbers are kept for the warning, while
            // linesDropped counts them all.
            List<long> droppedLineNumbers = new List<long>();
            int lastProgress = -1;
            Stopwatch totalStopwatch = Stopwatch.StartNew();

            //Producer: read every line of the file and deal it out in batches. Lines that
            //SyrelinBulkNew.CreateFromImportLine rejects are counted as dropped.
            Task readerTask = Task.Run(async () =>
            {
                try
                {
                    using (StreamReader reader = new StreamReader(filePath))
                    {
                        List<SyrelinBulkNew> batch = new List<SyrelinBulkNew>(batchSize);
                        long totalBytesRead = 0;
                        // The file length is the denominator of the progress estimate, and it is
                        // only used once a line has been read, so it is never zero there.
                        long fileSize = new FileInfo(filePath).Length;

                        string line;
                        while ((line = await reader.ReadLineAsync().ConfigureAwait(false)) != null)
                        {
                            // Checked once per line, so a writer failure or caller cancellation
                            // stops reading at the next line.
                            importToken.ThrowIfCancellationRequested();

                            // An estimate of the bytes consumed: each line's UTF-8 size plus the
                            // length of Environment.NewLine, recomputed per line instead of asking
                            // the stream for its position.
                            totalBytesRead += Encoding.UTF8.GetByteCount(line) + Encoding.UTF8.GetByteCount(Environment.NewLine);
                            linesRead++;
                            // A null result means the line was rejected; it is counted below
                            // unless the line is blank.
                            SyrelinBulkNew wl = SyrelinBulkNew.CreateFromImportLine(line);
                            if (wl != null)
                            {
                                batch.Add(wl);
                                // Once a batch reaches batchSize it is queued, and a new list
                                // replaces it, so the reader never adds to a list a writer may
                                // already hold.
                                if (batch.Count >= batchSize)
                                {
                                    dataQueue.Add(batch, importToken);
                                    batch = new List<SyrelinBulkNew>(batchSize);
                                }
                            }
                            else if (!string.IsNullOrWhiteSpace(line))
                            {
                                linesDropped++;
                                if (droppedLineNumbers.Count < 5)
                                    droppedLineNumbers.Add(linesRead);
                            }

                            // Rounded percentage of the bytes consumed so far.
                            int progress = (int)Math.Round((double)totalBytesRead / fileSize * 100.0);
                            // Snapped down to a multiple of 5 (37 becomes 35), so the splash
                            // screen updates about 21 times rather than once per line.
                            int dataProgress = (progress / 5) * 5;
                            if (dataProgress != lastProgress)
                            {
                                lastProgress = dataProgress;

                                double remainingPercent = 100 - progress;
                                TimeSpan elapsed = totalStopwatch.Elapsed;
                                // Remaining percent times the milliseconds per percent so far: at
                                // 20% after 60 s this gives 80 × 3,000 ms = 4 minutes. Math.Max
                                // avoids dividing by zero at 0%.
                                TimeSpan estimatedTotalTime = TimeSpan.FromMilliseconds(remainingPercent * (elapsed.TotalMilliseconds / Math.Max(progress, 1)));
                                // The three seconds added make the 4-minute example read "04:03".
                                TimeSpan timeRemaining = estimatedTotalTime.Add(TimeSpan.FromSeconds(3));

                                SetSplashScreenProgress?.Invoke(new SetSplashScreenProgressEventArgs(dataProgress, 100));
                                SetTimeMessage?.Invoke($"Estimated time remaining {(int)timeRemaining.TotalMinutes:D2}:{timeRemaining.Seconds:D2}");
                            }
                        }

                        // Queues the last, partly filled batch so trailing rows are not lost.
                        if (batch.Count > 0)
                            dataQueue.Add(batch, importToken);
                    }
                }
                finally
                {
                    // In finally so that the writers' consuming loops end even when reading throws
                    // or is cancelled; without it they would wait forever.
                    dataQueue.CompleteAdding();
                }
            }, importToken);

            //Consumers: each bulk-inserts the batches it takes from the queue.
            Task[] insertTasks = Enumerable.Range(0, numberOfThreads).Select(i => Task.Run(async () =>
            {
                // Restarted after each batch, so each recorded ElapsedTime covers the wait for the
                // queue as well as the insert.
                Stopwatch threadStopwatch = Stopwatch.StartNew();
                // Ends once the queue is marked complete and empty, and throws
                // OperationCanceledException when the linked token is cancelled.
                foreach (List<SyrelinBulkNew> table in dataQueue.GetConsumingEnumerable(importToken))
                {
                    try
                    {
                        // Each batch commits on its own connection and transaction, so batches
                        // that succeeded stay in the staging table even if a later one fails.
                        await BulkInsertAsync(SyrelinJDAImportDataTableName, table).ConfigureAwait(false);
                        long tableRecords = table.Count;
                        long newTotal = Interlocked.Add(ref totalRecordsProcessed, tableRecords);
                        // Called from several writer threads, so the callback receives state
                        // updates from any of them.
                        SetSplashScreenState?.Invoke($"Processed {newTotal:N0} Records.");

                        lock (resultLock)
                            result.ThreadProcessingResults.Add(new JDAThreadProcessingResult
                            {
                                ThreadNumber = i,
                                ElapsedTime = threadStopwatch.Elapsed,
                                Records = tableRecords
                            });
                        threadStopwatch.Restart();
                    }
                    catch (Exception ex)
                    {
                        lock (resultLock)
                            result.Exception ??= ex;
                        importCts.Cancel(); //a failed writer must not leave the reader blocked on a full queue
                        // Returning ends this writer, and the cancellation makes the reader and
                        // the other writers stop with OperationCanceledException.
                        return;
                    }
                }
            }, importToken)).ToArray();

            try
            {
                // If a writer failed, the rest end with OperationCanceledException, which the
                // filter swallows because the real cause is already recorded. When the caller
                // cancelled, or no writer recorded an error, the exception reaches the caller, and
                // a reader I/O error is not caught here either.
                await Task.WhenAll(insertTasks.Prepend(readerTask)).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (result.Exception != null && !cancellationToken.IsCancellationRequested)
            {
                //a writer failed; result.Exception carries the real cause for the file log
            }

            totalStopwatch.Stop();
            // Covers reading and loading only; indexing, store matching and maintenance below are
            // not included.
            result.ElapsedTime = totalStopwatch.Elapsed;
            result.RecordsProcessed = totalRecordsProcessed;
            result.LinesRead = linesRead;
            result.LinesDropped = linesDropped;

            // Dropped lines are only logged; they do not mark the import as failed.
            if (linesDropped > 0)
                _logger.LogWarning("Syrelin JDA import: {Dropped:N0} line(s) of {File} had fewer than 47 fields and were not imported (first at line(s) {Lines})",
                    linesDropped, Path.GetFileName(filePath), string.Join(", ", droppedLineNumbers));

            // The early return skips indexing, store matching and maintenance, leaving the partial
            // staging rows in place but unprocessed.
            if (result.Exception != null)
            {
                //The data is incomplete; do not build indexes or match stores on it
                _logger.LogError(result.Exception, "Syrelin JDA import of {File} failed after {Loaded:N0} of {Lines:N0} lines; the data is incomplete and was not used",
                    Path.GetFileName(filePath), totalRecordsProcessed, linesRead);
                return result;
            }

            // The Store and Sku indexes are built before store matching, which groups and joins
            // the staging rows on Store.
            await CreateIndexesAsync().ConfigureAwait(false);

            Stopwatch storeMapStopwatch = Stopwatch.StartNew();
            // Timed separately so the summary log can report store matching apart from the load.
            await ApplyStoreMapAsync().ConfigureAwait(false);
            storeMapStopwatch.Stop();

            // These maintenance steps take the caller's token, not the import token, so they still
            // honour caller cancellation.
            await SyrelinDbMaintenance.EnsurePerformanceIndexesAsync(ConnectionString, SetSplashScreenState,
                SetSplashScreenProgress, cancellationToken).ConfigureAwait(false);

            await SyrelinDbMaintenance.EnsureAllStoreGroupMainTablesOptimizedAsync(ConnectionString,
                SetSplashScreenState, SetSplashScreenProgress, cancellationToken).ConfigureAwait(false);

            _logger.LogInformation("Syrelin JDA import of {File}: {Lines:N0} lines read, {Loaded:N0} rows loaded, {Dropped:N0} dropped; load {Load}, store matching {StoreMap}",
                Path.GetFileName(filePath), linesRead, totalRecordsProcessed, linesDropped,
                result.ElapsedTime.ToHumanReadableString(), storeMapStopwatch.Elapsed.ToHumanReadableString());

            return result;
        }

        /// <summary>
        /// Always returns true; any failure in a drop or the truncate surfaces as an exception.
        /// </summary>
        private async Task<bool> PrepareForImportAsync()
        {
            SetSplashScreenState?.Invoke("Preparing for Syrelin Data Import");

            // The staging table is dropped here as well as in CreateAndPopulateTableAsync, so
            // preparation leaves no staging table behind even if creation later fails.
            await _databaseService.ExecuteAsync(MeltaNex.DropTableIfExistsSQL(SyrelinJDAImportDataTableName));

            //Old result tables are dropped
            string selectResultTablesSQL = @"SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE  
                                        TABLE_NAME LIKE 'Syrelin %mainTable' OR TABLE_NAME LIKE 'Syrelin%current' OR TABLE_NAME LIKE 'Syrelin%import' OR TABLE_NAME LIKE 'Syrelin%mergeresults' OR TABLE_NAME LIKE 'Syrelin%Store'";
            // In the LIKE patterns % matches any run of characters, so 'Syrelin %mainTable' needs
            // a space after Syrelin, while the other four patterns need only the prefix and the
            // given ending. The query gets a 600-second timeout.
            List<string> resultTables = await _databaseService.QueryAsync<string>(selectResultTablesSQL, null, 600);
            // A null result from the query skips the drops rather than failing the preparation.
            if (resultTables != null)
            {
                foreach (string item in resultTables)
                {
                    SetSplashScreenState?.Invoke("Removing Old " + item);
                    await _databaseService.ExecuteAsync(MeltaNex.DropTableIfExistsSQL(item));
                }
            }

            // Clear the store table
            await _databaseService.ExecuteAsync("TRUNCATE TABLE [Store];");

            return true;
        }

        /// <summary>
        /// Disposing in finally closes the connection straight after the test, whether or not the
        /// open succeeded.
        /// </summary>
        private async Task<bool> IsConnectionStringValid()
        {
            SqlConnection connection = new SqlConnection(ConnectionString);
            try
            {
                await connection.OpenAsync();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                connection?.Dispose();
            }
        }

        /// <summary>
        /// Matches each JDA store in the imported rows to its main Sybefen store number and stamps the rows
        /// with it. With Store Manager enabled its pairings are repaired and synced to the match, and the
        /// STOREMATCHUP settings are kept in step with the applied matches.
        /// </summary>
        private async Task ApplyStoreMapAsync()
        {
            // The connection opened below hosts the temp table that every later statement in this
            // method uses.
            SetSplashScreenState?.Invoke("Matching JDA stores to Sybefen store numbers");

            SqlConnection connection = new SqlConnection(ConnectionString);
            SyrelinStoreMap map;
            try
            {
                await connection.OpenAsync();

                //One row per (JDA store, Sybefen number) pair present in the data, with how many rows carry it
                List<SyrelinStorePair> pairs = (await connection.QueryAsync<SyrelinStorePair>(
                    @"SELECT LTRIM(RTRIM([Store])) AS PosStoreNumber, SybefenStoreNumber, COUNT_BIG(*) AS Rows
FROM SyrelinJDAImportData
WHERE LEN(LTRIM(RTRIM(ISNULL([Store], '')))) > 0 AND ISNULL(SybefenStoreNumber, 0) > 0
GROUP BY LTRIM(RTRIM([Store])), SybefenStoreNumber", commandTimeout: 600)).ToList();

                // Entries and AmbiguousSybefenNumbers from the built map are all that the rest of
                // this method reads.
                map = SyrelinStoreMap.Build(pairs);

                // Stray rows are those of a store carrying another store's Sybefen number. They are
                // logged here and overwritten by the staging update below.
                foreach (SyrelinStoreMapEntry entry in map.Entries.Where(e => e.StrayRows > 0))
                {
                    _logger.LogWarning("Syrelin: JDA store {Store} sent {Stray:N0} item row(s) with another store's Sybefen number; its own Sybefen number {Sybefen} is on {Main:N0} rows and is the one used",
                        entry.PosStoreNumber, entry.StrayRows, entry.SybefenStoreNumber, entry.MainRows);
                }
                foreach (int sybefen in map.AmbiguousSybefenNumbers)
                {
                    _logger.LogWarning("Syrelin: Sybefen store {Sybefen} is the main Sybefen number of more than one JDA store; it was left unmatched", sybefen);
                }

                // With nothing matched the method returns before touching Store Manager or
                // STOREMATCHUP, and the finally block still disposes the connection.
                if (map.Entries.Count == 0)
                {
                    return;
                }

                bool useStoreManager = _databaseService.UseStoreManagerInfo;
                if (useStoreManager)
                {
                    // Runs through _databaseService, outside this connection, before the temp
                    // table exists and before the transaction below.
                    await StoreManagerInfoWriter.EnsureTableAsync(_databaseService);
                    await StoreManagerInfoWriter.RepairGenericPosOrdinalCorruptionAsync(_databaseService, isEpicorCharBased: false);
                }

                // The temp table lives on this connection, so every later step must run on the
                // same open connection. It is keyed by POS store number, so a store maps to a
                // single Sybefen number.
                await connection.ExecuteAsync(
                    @"IF OBJECT_ID('tempdb..#SyrelinStoreMap') IS NOT NULL DROP TABLE #SyrelinStoreMap;
CREATE TABLE #SyrelinStoreMap (
    PosStoreNumber NVARCHAR(50) COLLATE DATABASE_DEFAULT NOT NULL PRIMARY KEY,
    SybefenStoreNumber INT NOT NULL);");
                // Dapper runs this insert once for each entry, binding PosStoreNumber and
                // SybefenStoreNumber by property name. A repeated POS number would hit the primary
                // key and throw out of the method.
                await connection.ExecuteAsync(
                    "INSERT INTO #SyrelinStoreMap (PosStoreNumber, SybefenStoreNumber) VALUES (@PosStoreNumber, @SybefenStoreNumber)",
                    map.Entries);

                // Covers the staging update and both Store Manager scripts, and disposing it
                // uncommitted rolls all three back. In the repair, a live row with a blank vendor
                // number is a twin when another live row has the same trimmed POS number and a
                // vendor number. Among several such rows the grouped one is kept, then the lowest
                // id. The kept row takes the twin's group and zone override only where it has
                // none, ORs the price flag, and the twin gets a DeleteDate.
                using (SqlTransaction tx = connection.BeginTransaction())
                {
                    // Also catches NULL and zero values through ISNULL, and returns the number of
                    // rows changed. In the earlier example, the 200 rows of store '12' carrying
                    // 530 become 512.
                    int strayFixed = await connection.ExecuteAsync(
                        @"UPDATE d SET SybefenStoreNumber = m.SybefenStoreNumber
FROM SyrelinJDAImportData d
INNER JOIN #SyrelinStoreMap m ON m.PosStoreNumber = LTRIM(RTRIM(d.[Store]))
WHERE ISNULL(d.SybefenStoreNumber, 0) <> m.SybefenStoreNumber",
                        transaction: tx, commandTimeout: 600);

                    // The repair runs before the sync so that blank duplicate rows are retired and
                    // their group, zone and price flag are moved to the kept row before Sybefen
                    // numbers are matched. A two-byte name is cleared as a placeholder.
                    SyrelinStoreManagerRepair repair = useStoreManager
                        ? await connection.QueryFirstAsync<SyrelinStoreManagerRepair>(
                            @"SET NOCOUNT ON;
DECLARE @names INT = 0, @twins INT = 0;

UPDATE StoreManagerInfo SET StoreName = NULL, LastUpdate = GETDATE()
WHERE DeleteDate IS NULL AND DATALENGTH(StoreName) = 2;
SET @names = @@ROWCOUNT;

IF OBJECT_ID('tempdb..#SyrelinTwins') IS NOT NULL DROP TABLE #SyrelinTwins;
SELECT t.StoreManagerInfoId AS TwinId, k.StoreManagerInfoId AS KeepId
INTO #SyrelinTwins
FROM StoreManagerInfo t
CROSS APPLY (SELECT TOP 1 k.StoreManagerInfoId
             FROM StoreManagerInfo k
             WHERE k.DeleteDate IS NULL AND k.StoreManagerInfoId <> t.StoreManagerInfoId
               AND LTRIM(RTRIM(k.PosStoreNumber)) = LTRIM(RTRIM(t.PosStoreNumber))
               AND NULLIF(LTRIM(RTRIM(k.VendorStoreNumber)), '') IS NOT NULL
             ORDER BY CASE WHEN k.StoreGroupID IS NULL THEN 1 ELSE 0 END, k.StoreManagerInfoId) k
WHERE t.DeleteDate IS NULL
  AND NULLIF(LTRIM(RTRIM(t.VendorStoreNumber)), '') IS NULL
  AND LEN(LTRIM(RTRIM(ISNULL(t.PosStoreNumber, '')))) > 0;

UPDATE k SET StoreGroupID = ISNULL(k.StoreGroupID, t.StoreGroupID),
             ZoneNumberOverride = ISNULL(k.ZoneNumberOverride, t.ZoneNumberOverride),
             IgnoreRetailForGroupPrice = CASE WHEN k.IgnoreRetailForGroupPrice = 1 OR t.IgnoreRetailForGroupPrice = 1 THEN 1 ELSE 0 END,
             LastUpdate = GETDATE()
FROM StoreManagerInfo k
INNER JOIN #SyrelinTwins w ON w.KeepId = k.StoreManagerInfoId
INNER JOIN StoreManagerInfo t ON t.StoreManagerInfoId = w.TwinId
WHERE (k.StoreGroupID IS NULL AND t.StoreGroupID IS NOT NULL)
   OR (k.ZoneNumberOverride IS NULL AND t.ZoneNumberOverride IS NOT NULL)
   OR (k.IgnoreRetailForGroupPrice = 0 AND t.IgnoreRetailForGroupPrice = 1);

UPDATE t SET DeleteDate = GETDATE(), LastUpdate = GETDATE()
FROM StoreManagerInfo t
INNER JOIN #SyrelinTwins w ON w.TwinId = t.StoreManagerInfoId;
SET @twins = @@ROWCOUNT;

SELECT @names AS NamesCleared, @twins AS TwinsRetired;",
                            transaction: tx, commandTimeout: 300)
                        : new SyrelinStoreManagerRepair();

                    // Order matters. First, per Sybefen number, a duplicate row is kept, preferring
                    // the one with the matching POS number and then a grouped row, and its
                    // settings absorb the others, which are retired. Next, rows whose POS number
                    // belongs to another Sybefen store are moved. Next, blank rows get their Sybefen
                    // number. Last, missing pairs are inserted. This keeps one live row per pair.
                    SyrelinStoreManagerChanges r = useStoreManager
                        ? await connection.QueryFirstAsync<SyrelinStoreManagerChanges>(
                            @"SET NOCOUNT ON;
DECLARE @moved INT = 0, @filled INT = 0, @added INT = 0, @retired INT = 0;

IF OBJECT_ID('tempdb..#SyrelinSybefenRows') IS NOT NULL DROP TABLE #SyrelinSybefenRows;
SELECT s.StoreManagerInfoId, m.SybefenStoreNumber,
       ROW_NUMBER() OVER (PARTITION BY m.SybefenStoreNumber
                          ORDER BY CASE WHEN LTRIM(RTRIM(ISNULL(s.PosStoreNumber, ''))) = m.PosStoreNumber THEN 0 ELSE 1 END,
                                   CASE WHEN s.StoreGroupID IS NULL THEN 1 ELSE 0 END,
                                   s.StoreManagerInfoId) AS rn
INTO #SyrelinSybefenRows
FROM StoreManagerInfo s
INNER JOIN #SyrelinStoreMap m ON TRY_CAST(s.VendorStoreNumber AS INT) = m.SybefenStoreNumber
WHERE s.DeleteDate IS NULL;

UPDATE k SET StoreGroupID = ISNULL(k.StoreGroupID, c.StoreGroupID),
             ZoneNumberOverride = ISNULL(k.ZoneNumberOverride, c.ZoneNumberOverride),
             IgnoreRetailForGroupPrice = CASE WHEN k.IgnoreRetailForGroupPrice = 1 OR c.IgnoreRetailForGroupPrice = 1 THEN 1 ELSE 0 END,
             RSCCode = ISNULL(NULLIF(LTRIM(RTRIM(k.RSCCode)), ''), c.RSCCode),
             StoreName = ISNULL(NULLIF(LTRIM(RTRIM(k.StoreName)), ''), c.StoreName),
             LastUpdate = GETDATE()
FROM StoreManagerInfo k
INNER JOIN #SyrelinSybefenRows keep ON keep.StoreManagerInfoId = k.StoreManagerInfoId AND keep.rn = 1
INNER JOIN (SELECT r.SybefenStoreNumber,
                   MAX(s.StoreGroupID) AS StoreGroupID, MAX(s.ZoneNumberOverride) AS ZoneNumberOverride,
                   MAX(CAST(s.IgnoreRetailForGroupPrice AS INT)) AS IgnoreRetailForGroupPrice,
                   MAX(NULLIF(LTRIM(RTRIM(s.RSCCode)), '')) AS RSCCode,
                   MAX(NULLIF(LTRIM(RTRIM(s.StoreName)), '')) AS StoreName
            FROM #SyrelinSybefenRows r
            INNER JOIN StoreManagerInfo s ON s.StoreManagerInfoId = r.StoreManagerInfoId
            WHERE r.rn > 1
            GROUP BY r.SybefenStoreNumber) c ON c.SybefenStoreNumber = keep.SybefenStoreNumber
WHERE (k.StoreGroupID IS NULL AND c.StoreGroupID IS NOT NULL)
   OR (k.ZoneNumberOverride IS NULL AND c.ZoneNumberOverride IS NOT NULL)
   OR (k.IgnoreRetailForGroupPrice = 0 AND c.IgnoreRetailForGroupPrice = 1)
   OR (NULLIF(LTRIM(RTRIM(k.RSCCode)), '') IS NULL AND c.RSCCode IS NOT NULL)
   OR (NULLIF(LTRIM(RTRIM(k.StoreName)), '') IS NULL AND c.StoreName IS NOT NULL);

UPDATE s SET DeleteDate = GETDATE(), LastUpdate = GETDATE()
FROM StoreManagerInfo s
INNER JOIN #SyrelinSybefenRows r ON r.StoreManagerInfoId = s.StoreManagerInfoId AND r.rn > 1;
SET @retired = @@ROWCOUNT;

UPDATE s SET PosStoreNumber = m.PosStoreNumber, LastUpdate = GETDATE()
FROM StoreManagerInfo s
INNER JOIN #SyrelinStoreMap m ON TRY_CAST(s.VendorStoreNumber AS INT) = m.SybefenStoreNumber
INNER JOIN #SyrelinStoreMap other ON other.PosStoreNumber = LTRIM(RTRIM(s.PosStoreNumber))
WHERE s.DeleteDate IS NULL AND s.PosStoreCharOrdinal IS NULL
  AND other.SybefenStoreNumber <> m.SybefenStoreNumber;
SET @moved = @@ROWCOUNT;

;WITH Blank AS (
    SELECT s.StoreManagerInfoId, m.SybefenStoreNumber,
           ROW_NUMBER() OVER (PARTITION BY m.PosStoreNumber ORDER BY s.StoreManagerInfoId) AS rn
    FROM StoreManagerInfo s
    INNER JOIN #SyrelinStoreMap m ON LTRIM(RTRIM(s.PosStoreNumber)) = m.PosStoreNumber
    WHERE s.DeleteDate IS NULL AND NULLIF(LTRIM(RTRIM(s.VendorStoreNumber)), '') IS NULL
      AND NOT EXISTS (SELECT 1 FROM StoreManagerInfo x
                      WHERE x.DeleteDate IS NULL AND LTRIM(RTRIM(x.PosStoreNumber)) = m.PosStoreNumber
                        AND TRY_CAST(x.VendorStoreNumber AS INT) = m.SybefenStoreNumber))
UPDATE s SET VendorStoreNumber = CAST(b.SybefenStoreNumber AS NVARCHAR(50)), LastUpdate = GETDATE()
FROM StoreManagerInfo s
INNER JOIN Blank b ON b.StoreManagerInfoId = s.StoreManagerInfoId AND b.rn = 1;
SET @filled = @@ROWCOUNT;

INSERT INTO StoreManagerInfo (PosStoreNumber, VendorStoreNumber, Excluded, CreateDate, LastUpdate, IsNotFound)
SELECT m.PosStoreNumber, CAST(m.SybefenStoreNumber AS NVARCHAR(50)), 0, GETDATE(), GETDATE(), 0
FROM #SyrelinStoreMap m
WHERE NOT EXISTS (SELECT 1 FROM StoreManagerInfo x
                  WHERE x.DeleteDate IS NULL AND LTRIM(RTRIM(x.PosStoreNumber)) = m.PosStoreNumber
                    AND TRY_CAST(x.VendorStoreNumber AS INT) = m.SybefenStoreNumber);
SET @added = @@ROWCOUNT;

SELECT @moved AS Moved, @filled AS Filled, @added AS Added, @retired AS Retired;",
                            transaction: tx, commandTimeout: 300)
                        : new SyrelinStoreManagerChanges();

                    // Worked example of the ordering: live rows with vendor number '512' at POS
                    // '12' (ungrouped) and POS '40' (grouped), with the map saying '12' is 512.
                    // The POS match outranks grouping, so the '12' row is kept, takes the group
                    // from the '40' row and the '40' row is retired. Moves skip rows with a
                    // PosStoreCharOrdinal, fills touch only the lowest-id blank row, and inserts
                    // add a row only for a pair with no live match.
                    tx.Commit();

                    // Logs only when something changed; without Store Manager the two result
                    // objects are newly constructed rather than read from SQL.
                    if (strayFixed > 0 || r.Total > 0 || repair.Total > 0)
                        _logger.LogInformation("Syrelin store matching: {Stray:N0} staging row(s) set to their store's Sybefen number; Store Manager {Moved} moved to their JDA store, {Filled} given their Sybefen number, {Added} added, {Retired} stale pairing(s) retired, {Names} placeholder name(s) cleared, {Twins} blank second row(s) retired",
                            strayFixed, r.Moved, r.Filled, r.Added, r.Retired, repair.NamesCleared, repair.TwinsRetired);
                }

                //Keep the STOREMATCHUP settings in step with the matches that were applied
                int matchupsChanged = 0;
                // STOREMATCHUP is keyed by the invariant-formatted Sybefen number, so it never depends
                // on the current culture. Each entry is read and written one at a time, outside
                // the transaction above.
                foreach (SyrelinStoreMapEntry entry in map.Entries)
                {
                    string sybefenStoreNumber = entry.SybefenStoreNumber.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    // Looked up by section, name and key for each entry, one call at a time.
                    GlobalFileConfig existing = await _globalFileConfigService.GetGlobalFileConfigAsync("SETTINGS", "STOREMATCHUP", sybefenStoreNumber);

                    if (existing == null)
                    {
                        // A missing setting is inserted with the JDA POS number as its value.
                        _databaseService.Insert(new GlobalFileConfig
                        {
                            Section = "SETTINGS",
                            Name = "STOREMATCHUP",
                            Key = sybefenStoreNumber,
                            Value = entry.PosStoreNumber
                        });
                        matchupsChanged++;
                    }
                    else if (existing.Value != entry.PosStoreNumber)
                    {
                        _logger.LogInformation("Syrelin: STOREMATCHUP for Sybefen store {Sybefen} corrected from JDA store {Old} to {New}",
                            sybefenStoreNumber, existing.Value, entry.PosStoreNumber);
                        existing.Value = entry.PosStoreNumber;
                        // Writes the corrected value back through the database service; this and
                        // the insert above are synchronous calls.
                        _databaseService.Update(existing);
                        matchupsChanged++;
                    }
                }

                if (matchupsChanged > 0)
                    _logger.LogInformation("Syrelin: {Count} STOREMATCHUP entr(ies) added or corrected", matchupsChanged);
            }
            finally
            {
                connection?.Dispose();
            }
        }

        /// <summary>
        /// Returns true only when both indexes were created; timeouts are retried, and other SQL
        /// errors propagate.
        /// </summary>
        private async Task<bool> CreateIndexesAsync()
        {
            // Staging columns Store and Sku, indexed in this order.
            List<string> index_fields = new List<string>(2) { "Store", "Sku" };

            using (SqlConnection connection = new SqlConnection(ConnectionString))
            {
                await connection.OpenAsync();

                int sucessCount = 0;
                foreach (string field_name in index_fields)
                {
                    // The field names are distinct, so IndexOf returns the loop position: 0 for
                    // Store, 1 for Sku.
                    int i = index_fields.IndexOf(field_name);
                    int t = index_fields.Count;

                    SetSplashScreenState?.Invoke($"Creating Index {i + 1} of {t}");
                    // Reports 0 of 2 and then 1 of 2, so the bar never reaches full inside this
                    // method.
                    SetSplashScreenProgress?.Invoke(new SetSplashScreenProgressEventArgs(i, t));

                    string indexName = "IDX_SyrelinJDAImportData_" + field_name;
                    // Dropping first lets the index be rebuilt on the freshly loaded data under
                    // the same name.
                    string dropIndexSql = $"IF EXISTS (SELECT * FROM sys.indexes WHERE name = '{indexName}') DROP INDEX {indexName} ON {SyrelinJDAImportDataTableName}";
                    string createIndexSql = $"CREATE INDEX {indexName} ON {SyrelinJDAImportDataTableName} ([{field_name}])";

                    using (SqlCommand dropIndexCommand = new SqlCommand(dropIndexSql, connection))
                    {
                        await dropIndexCommand.ExecuteNonQueryAsync();
                    }

                    using (SqlCommand createIndexCommand = new SqlCommand(createIndexSql, connection))
                    {
                        // The 300-second timeout applies to each attempt separately.
                        createIndexCommand.CommandTimeout = 300; //5 min timeout
                        int retryCount = 0;
                        bool success = false;

                        // Up to three attempts, and only a timeout (SqlException number -2) causes
                        // another one.
                        while (!success && retryCount < 3)
                        {
                            try
                            {
                                // The command is started without awaiting, so the loop below can
                                // cycle status messages while the index builds.
                                Task<int> indexTask = createIndexCommand.ExecuteNonQueryAsync();
                                int dotcount = 0;
                                while (!indexTask.IsCompleted)
                                {
                                    string currentProgressText = $"Creating Index {index_fields.IndexOf(field_name) + 1} of {index_fields.Count}.";
                                    string i_progress = $"{currentProgressText} Field Name: {field_name}";
                                    string j_progress = $"{currentProgressText} Please wait...";
                                    string k_progress = $"{currentProgressText} This may take a few minutes...";

                                    // dotcount 0, 1, 2, 3 gives the field-name, please-wait,
                                    // few-minutes and again field-name messages, one every 2.5
                                    // seconds.
                                    string progress = (dotcount++ % 3) switch
                                    {
                                        0 => $"{i_progress}",
                                        1 => $"{j_progress}",
                                        _ => $"{k_progress}"
                                    };

                                    SetSplashScreenState?.Invoke(progress);
                                    await Task.Delay(2500);
                                }

                                // Awaiting the finished task surfaces any SQL error, including the
                                // timeout caught below.
                                await indexTask;
                                success = true;
                                sucessCount += 1;
                            }
                            catch (SqlException ex) when (ex.Number == -2) // Timeout
                            {
                                retryCount++;
                                SetSplashScreenState?.Invoke($"Creating index {index_fields.IndexOf(field_name) + 1} of {index_fields.Count} timed out. Retrying ({retryCount}/3)...");
                                await Task.Delay(1000); // Wait before retrying
                            }
                        }

                        // After three timeouts the failure is shown for three seconds and the loop
                        // moves on to the next field instead of throwing.
                        if (!success)
                        {
                            SetSplashScreenState?.Invoke($"Creating index {index_fields.IndexOf(field_name) + 1} of {index_fields.Count} failed after multiple retries.");
                            await Task.Delay(3000);
                        }
                    }
                }

                return sucessCount == index_fields.Count;
            }
        }

        /// <summary>
        /// Only drops and recreates the table; the rows come from BulkInsertAsync.
        /// </summary>
        private async Task CreateAndPopulateTableAsync(string tableName)
        {
            SqlConnection connection = new SqlConnection(ConnectionString);
            try
            {
                await connection.OpenAsync();
                // OBJECT_ID with type 'U' only finds a user table, so a view or other object with
                // this name is not dropped.
                string dropTableSql = "IF OBJECT_ID('" + tableName + "', 'U') IS NOT NULL DROP TABLE " + tableName;
                // The columns Sku, Store, Desc2, PG, OM, H0 to H12, RedLabel, District,
                // SybefenStoreNumber and SybefenZoneNumber are the names the merge SQL, store
                // matching and index code refer to.
                string createTableSql = @"
                    CREATE TABLE " + tableName + @" (
                        Sku NVARCHAR(50),
                        Store NVARCHAR(50),
                        Dept NVARCHAR(50),
                        Class NVARCHAR(50),
                        Description NVARCHAR(255),
                        Desc2 NVARCHAR(255),
                        Location NVARCHAR(50),
                        CurrentPrice DECIMAL(18, 2),
                        OnHand DECIMAL(18, 2),
                        PrimeVendor NVARCHAR(50),
                        AVendor NVARCHAR(50),
                        PG NVARCHAR(50),
                        OM INT,
                        RU NVARCHAR(50),
                        H0 INT,
                        H1 INT,
                        H2 INT,
                        H3 INT,
                        H4 INT,
                        H5 INT,
                        H6 INT,
                        H7 INT,
                        H8 INT,
                        H9 INT,
                        H10 INT,
                        H11 INT,
                        H12 INT,
                        COST DECIMAL(18, 2),
                        Comp1 DECIMAL(18, 2),
                        Comp2 DECIMAL(18, 2),
                        Comp3 DECIMAL(18, 2),
                        Comp4 DECIMAL(18, 2),
                        Comp5 DECIMAL(18, 2),
                        CompA NVARCHAR(50),
                        CompMemo NVARCHAR(255),
                        SVelocity NVARCHAR(50),
                        TaxRate DECIMAL(18, 2),
                        P2 DECIMAL(18, 2),
                        P3 DECIMAL(18, 2),
                        P4 DECIMAL(18, 2),
                        P5 DECIMAL(18, 2),
                        P6 DECIMAL(18, 2),
                        P7 DECIMAL(18, 2),
                        RedLabel NVARCHAR(50),
                        District INT,
                        SybefenStoreNumber INT,
                        SybefenZoneNumber INT,
                        CreateDate DATETIME,
                        LastUpdate DATETIME
                    )";
                using (SqlCommand dropTableCommand = new SqlCommand(dropTableSql, connection))
                {
                    await dropTableCommand.ExecuteNonQueryAsync();
                }
                // The create runs on the same open connection straight after the drop.
                using (SqlCommand dropTableCommand = new SqlCommand(createTableSql, connection))
                {
                    await dropTableCommand.ExecuteNonQueryAsync();
                }
            }
            finally
            {
                connection?.Dispose();
            }
        }

        /// <summary>
        /// Each call opens its own connection and transaction, which lets several writers insert
        /// concurrently and keeps a failure confined to one batch.
        /// </summary>
        private async Task BulkInsertAsync(string tableName, List<SyrelinBulkNew> dataTable)
        {
            SqlConnection connection = new SqlConnection(ConnectionString);
            try
            {
                await connection.OpenAsync();

                using (SqlTransaction transaction = connection.BeginTransaction())
                {
                    try
                    {
                        using Z.BulkOperations.BulkOperation bulk = new Z.BulkOperations.BulkOperation(connection)
                        {
                            Transaction = transaction,
                            DestinationTableName = tableName
                        };
                        // The whole batch goes in under the transaction and is committed only
                        // after it fully lands.
                        await bulk.BulkInsertAsync(dataTable);
                        transaction.Commit();
                    }
                    catch (Exception ex)
                    {
                        //Names the failing batch in the log before the exception is passed on
                        _logger.LogError(ex, "Syrelin JDA import: a batch of {Count:N0} rows could not be written to {Table}",
                            dataTable.Count, tableName);
                        try { transaction.Rollback(); } catch { } // transaction may already be dead after a severed connection
                        // Rethrown so the calling writer records the exception on the result and
                        // cancels the import.
                        throw;
                    }
                }
            }
            finally
            {
                connection?.Dispose();
            }
        }
    }
}
