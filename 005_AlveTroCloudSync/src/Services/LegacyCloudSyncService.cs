/*
 * Copies vendor catalog rows and vendor GTIN rows from a cloud SQL Server database into matching
 * local tables, with one public method per table. Each method first makes sure the local table
 * exists and has a fully filled ROWVERSION column, dropping and recreating the table if not. It
 * then either truncates the table (Full mode) or reads the local maximum ROWVERSION so that only
 * newer cloud rows are pulled. Cloud rows are read in pages ordered by ROWVERSION, and each page
 * is bulk-merged into the local table on its primary key. Errors inside each method's main try
 * block are logged and recorded on the returned SyncProcessingResults rather than thrown, and
 * every helper that touches a database opens and disposes its own connection.
 */
using Dapper;
using AlveTro.CloudSync.Helpers;
using AlveTro.CloudSync.Models;
using AlveTro.Common;
using AlveTro.Common.Enums;
using AlveTro.Common.Models.CloudSync;
using AlveTro.Common.Models.DapperModels;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Z.Dapper.Plus;

namespace AlveTro.CloudSync.Services
{
    /// <summary>
    /// Service for synchronizing Vendor Catalog and GTIN data from cloud to local database.
    /// Handles data retrieval from the cloud database and bulk import to the local SQL Server database.
    /// Supports batch processing for large datasets and progress tracking.
    /// </summary>
    [Obsolete("Use IMultiTableSyncService for modern RowVersion-based incremental sync.")]
    public class LegacyCloudSyncService : ILegacyCloudSyncService
    {
        /// <summary>
        /// Used by both sync methods to log a skipped view, failed merges and caught exceptions.
        /// </summary>
        private readonly ILogger<LegacyCloudSyncService> _logger;

        /// <summary>
        /// Initializes a new instance of the <see cref="LegacyCloudSyncService"/> class.
        /// </summary>
        /// <param name="logger">Logger instance for diagnostic output.</param>
        public LegacyCloudSyncService(ILogger<LegacyCloudSyncService> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Synchronizes Vendor Catalog (MMVendorData) data from cloud to local database.
        /// Retrieves product catalog data from the cloud database, processes in batches, and bulk-loads to the local database.
        /// </summary>
        /// <param name="vendorId">The vendor ID for which to synchronize data.</param>
        /// <param name="rscs">Regional Service Center identifiers for filtering data.</param>
        /// <param name="syncMode">Sync mode specifying how data should be imported (Full truncates the local table first).</param>
        /// <param name="onStateChanged">Callback action invoked when the sync state changes (e.g., status messages).</param>
        /// <param name="onProgressChanged">Callback action invoked when progress is updated (current, max).</param>
        /// <returns>
        /// A <see cref="SyncProcessingResults"/> object containing synchronization statistics and status.
        /// </returns>
        /// <exception cref="Exception">Logs and captures exceptions during synchronization.</exception>
        public async Task<SyncProcessingResults> SyncMMVendorDataAsync(
            string cloudConnectionString,
            string localConnectionString,
            int vendorId, 
            List<string> rscs, 
            SyncMode syncMode,
            IBatchSizeOptimizerFactory? batchSizeOptimizerFactory = null,
            Action<string>? onStateChanged = null,
            Action<double, double>? onProgressChanged = null)
        {
            // Created before any database work, so the early return for a view and every later
            // failure still hand back a result tagged with this table type.
            var syncProcessingResult = new SyncProcessingResults(SyncTableType.MMVendorData);
            // This check runs outside the try block, so a failure to open the local connection
            // here reaches the caller as an exception.
            using (var checkConn = new SqlConnection(localConnectionString))
            {
                await checkConn.OpenAsync();
                // OBJECT_ID with type 'V' only finds a view; a table of the same name yields NULL,
                // which comes back as DBNull and lets the legacy sync go on.
                var result = await checkConn.ExecuteScalarAsync("SELECT OBJECT_ID(N'dbo.MMVendorData', N'V')");
                if (result != null && result != DBNull.Value)
                {
                    _logger.LogInformation("MMVendorData exists as a VIEW (modern sync). Skipping legacy table sync.");
                    return syncProcessingResult;
                }
            }

            // Drops the local table when it has no ROWVERSION column or any row with a NULL
            // ROWVERSION; the returned flag is discarded, and the CREATE below rebuilds the table
            // empty.
            await TableNeedsROWVERSIONRecreateAsync(localConnectionString, "MMVendorData", true);

            // The IF NOT EXISTS guard makes this safe to run on every sync; the primary key
            // Vendor, RSC, SKU is the same key the bulk merge matches on.
            const string TABLE_CreateSQL = """
            IF NOT EXISTS (SELECT * FROM sys.tables WHERE name = 'MMVendorData' AND schema_id = SCHEMA_ID('dbo'))
            BEGIN
    CREATE TABLE [dbo].[MMVendorData](
	[Vendor] [int] NOT NULL,
	[RSC] [nvarchar](3) NOT NULL,
	[SKU] [nvarchar](25) NOT NULL,
	[Description] [nvarchar](85) NULL,
	[Retail] [money] NULL,
	[Level1] [money] NULL,
	[Level2] [money] NULL,
	[Level3] [money] NULL,
	[Level4] [money] NULL,
	[Level5] [money] NULL,
	[VendorNumber] [nvarchar](10) NULL,
	[VendorName] [nvarchar](60) NULL,
	[Dept] [nvarchar](10) NULL,
	[Class] [nvarchar](10) NULL,
	[ProductGroup] [nvarchar](5) NULL,
	[DOM] [float] NULL,
	[RU] [int] NULL,
	[RDOM] [float] NULL,
	[Cost] [float] NULL,
	[PrivateLabel] [nvarchar](1) NULL,
	[PricingStrategy] [nvarchar](5) NULL,
	[VelocityCode] [nvarchar](2) NULL,
	[MfgNumber] [nvarchar](35) NULL,
	[Sybefen_MSUChangeDate] [date] NULL,
	[Sybefen_MSURetail] [money] NULL,
	[Sybefen_MSURetailPrior] [money] NULL,
	[Sybefen_SybefenRetailNew] [money] NULL,
	[Sybefen_KVISku] [bit] NULL,
	[Sybefen_KVCSku] [bit] NULL,
	[Sybefen_Conv] [nvarchar](8) NULL,
	[Sybefen_Nbr] [nvarchar](8) NULL,
	[Sybefen_Sup] [nvarchar](8) NULL,
	[Sybefen_Ult] [nvarchar](8) NULL,
	[DRAVEZA_Classic3Cost] [money] NULL,
	[DRAVEZA_Vision1Cost] [money] NULL,
	[DRAVEZA_PAR1Cost] [money] NULL,
	[DRAVEZA_SuggestedRetail] [money] NULL,
	[DRAVEZA_SuggClassicMargin] [decimal](3, 1) NULL,
	[DRAVEZA_SuggVisionMargin] [decimal](3, 1) NULL,
	[DRAVEZA_SuggPARMargin] [decimal](3, 1) NULL,
	[DRAVEZA_SubstituteItem] [nvarchar](6) NULL,
	[DRAVEZA_SubstituteItem2] [nvarchar](6) NULL,
	[DRAVEZA_StatusCode] [nvarchar](1) NULL,
	[DRAVEZA_Taxonomy1] [nvarchar](5) NULL,
	[DRAVEZA_Taxonomy2] [nvarchar](5) NULL,
	[DRAVEZA_Taxonomy3] [nvarchar](5) NULL,
	[DRAVEZA_Taxonomy4] [nvarchar](5) NULL,
	[DRAVEZA_Taxonomy1Desc] [nvarchar](50) NULL,
	[DRAVEZA_Taxonomy2Desc] [nvarchar](50) NULL,
	[DRAVEZA_Taxonomy3Desc] [nvarchar](50) NULL,
	[DRAVEZA_Taxonomy4Desc] [nvarchar](50) NULL,
	[Discontinued] [bit] NULL,
	[DiscontinuedDate] [date] NULL,
	[CreateDate] [date] NULL,
	[LastUpdate] [date] NULL,
	[LastPriceChange] [date] NULL,
	[InUpdate] [bit] NOT NULL,
	[Active] [bit] NOT NULL,
	[DRAVEZA_Mult1] [int] NULL,
	[DRAVEZA_Mult2] [int] NULL,
	[DRAVEZA_Mult3] [int] NULL,
	[ROWVERSION] [binary](8) NULL,
 CONSTRAINT [PK_MMVendorData] PRIMARY KEY CLUSTERED
(
	[Vendor] ASC,
	[RSC] ASC,
	[SKU] ASC
)WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON, OPTIMIZE_FOR_SEQUENTIAL_KEY = OFF) ON [PRIMARY]
) ON [PRIMARY];
END
""";

            // One parameter object is shared by the count queries and the chunk reader;
            // MaxRowVersion stays null unless the incremental branch sets it, and that null picks
            // the unfiltered queries.
            var parameters = new MMVendorSyncParameters { VendorId = vendorId, RSCs = rscs };
            try
            {
                // Must run after the drop check above and before the truncate or MAX query, which
                // both need the table to exist.
                await ExecuteLocalSqlAsync(localConnectionString, TABLE_CreateSQL);

                // TRUNCATE empties the whole local table, rows of every vendor and RSC, not only
                // those of this vendor.
                if (syncMode == SyncMode.Full)
                {
                    await ExecuteLocalSqlAsync(localConnectionString, $"TRUNCATE TABLE [MMVendorData];");
                }
                else 
                {
                    // Reads the newest ROWVERSION among this vendor's local rows in the given
                    // RSCs; on an empty table or with no matching rows MAX returns NULL, so
                    // MaxRowVersion stays null and the whole cloud set is fetched.
                    var localMaxRowVersionSQL = $"""
                        IF EXISTS(SELECT * FROM sys.columns WHERE Name = N'ROWVERSION' AND OBJECT_ID = OBJECT_ID(N'MMVendorData'))
                        SELECT 'MMVendorData' as TableName, MAX(ROWVERSION) as MaxRowVersion, MIN(ROWVERSION) as MinRowVersion, COUNT(*) as RecordCount  FROM MMVendorData WHERE Vendor = @VendorId AND RSC IN @RSCs
                           ELSE
                        SELECT 'MMVendorData' as TableName, 0 as MaxRowVersion, 0 as MinRowVersion
                        """;
                    // Use local connection for MaxROWVERSION check
                    using var localConn = new SqlConnection(localConnectionString);
                    await localConn.OpenAsync();
                    // Dapper expands the RSCs list into one parameter per item for the IN clause;
                    // an empty list matches no rows.
                    TableRowVersionDetail localDetailRowversion = await localConn.QueryFirstAsync<TableRowVersionDetail>(localMaxRowVersionSQL, parameters);
                    // Example: if the newest local row for vendor 12 has ROWVERSION 0x...07D0,
                    // only cloud rows with a greater ROWVERSION are counted and read.
                    parameters.MaxRowVersion = localDetailRowversion.MaxRowVersion;
                }

                // Use cloud connection for counting records to process
                string recordsToProcessSQL = parameters.MaxRowVersion == null
                    ? "SELECT COUNT(*) FROM [MMVendorData] WHERE Vendor = @VendorId AND RSC IN @RSCs;"
                    : "SELECT COUNT(*) FROM [MMVendorData] WHERE Vendor = @VendorId AND RSC IN @RSCs AND ROWVERSION > @MaxRowVersion;";

                // Both counts are taken once, before the loop; the loop then works from this fixed
                // CloudRecordsToProcess and does not recount.
                using (var checkConn = new SqlConnection(cloudConnectionString))
                {
                    await checkConn.OpenAsync();
                    // The number of rows to import, which also sets the progress maximum and ends
                    // the loop.
                    syncProcessingResult.CloudRecordsToProcess = await checkConn.ExecuteScalarAsync<int>(recordsToProcessSQL, parameters);
                    // The full count for this vendor and these RSCs, whatever the mode, kept for
                    // comparison with the local total.
                    syncProcessingResult.CloudRecordTotalCount = await checkConn.ExecuteScalarAsync<int>(
                        "SELECT COUNT(*) FROM [MMVendorData] WHERE Vendor = @VendorId AND RSC IN @RSCs;", parameters);

                    // Without a factory the batch size stays fixed at 10000; with one, the
                    // optimizer is keyed by the table type name and starts from 10000 as its
                    // default.
                    IBatchSizeOptimizer? optimizer = batchSizeOptimizerFactory != null
                        ? await batchSizeOptimizerFactory.CreateAsync(SyncTableType.MMVendorData.ToString(), 10000)
                        : null;
                    // Seeds the size so that the fallback on each pass keeps the last known value
                    // when there is no optimizer.
                    int currentBatchSize = optimizer?.CurrentBatchSize ?? 10000;
                    // The two lambdas adapt the reporter's callbacks to the optional caller
                    // delegates, so null delegates are skipped.
                    var reporter = new LegacySyncProgressReporter(
                        "Importing Vendor Catalog",
                        syncProcessingResult.CloudRecordsToProcess,
                        s => onStateChanged?.Invoke(s),
                        p => onProgressChanged?.Invoke(p.Progress, p.MaxProgress));
                    reporter.ReportStarting();

                    // offset counts rows already fetched from the ordered cloud result and is fed
                    // into OFFSET ... FETCH NEXT in the chunk query.
                    int offset = 0;
                    int remaining = syncProcessingResult.CloudRecordsToProcess;

                    // Example: 25000 rows to process with a size of 10000 gives pages of 10000,
                    // 10000 and 5000 at offsets 0, 10000 and 20000, after which remaining is 0.
                    while (remaining > 0)
                    {
                        // Re-read on every pass because the optimizer may change its size after
                        // each RecordBatchResult.
                        currentBatchSize = optimizer?.CurrentBatchSize ?? currentBatchSize;
                        // The last page is cut down to what is left, so no more than
                        // CloudRecordsToProcess rows are requested in total.
                        int currentBatch = Math.Min(currentBatchSize, remaining);
                        
                        // Times the read and the merge together, and that time is what the
                        // optimizer and the reporter get.
                        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
                        
                        // Use the SHARED cloudConnectionString for data retrieval
                        var records = await GetMMVendorDataRecordsChunkAsync(cloudConnectionString, parameters, offset, currentBatch);
                        // An empty page ends the loop even if remaining is still above zero, for
                        // example when the cloud holds fewer matching rows than were counted.
                        var recordCount = records?.Count() ?? 0;
                        
                        // The chunk readers pass their errors on, so a failed read reaches the
                        // catch below and marks the result as failed.
                        if (records == null || recordCount == 0) break;

                        // Bulk merge to local database
                        var result = await BulkSynchronizeToMMVendorDataAsync(localConnectionString, records);
                        // Stopped only after the merge, so the elapsed time covers both the cloud
                        // read and the local write of this page.
                        stopwatch.Stop();
                        
                        // Offset and remaining advance only after a merge succeeds, so counters
                        // and progress reflect rows actually written.
                        if (result.Success)
                        {
                            syncProcessingResult.RecordsProcessed += result.RecordsImported;
                            optimizer?.RecordBatchResult(result.RecordsImported, stopwatch.Elapsed);
                            reporter.ReportBatchComplete(result.RecordsImported, stopwatch.Elapsed, currentBatchSize);
                            // Advanced by the rows read, not by RecordsImported, so the next page
                            // starts right after this one in ROWVERSION order.
                            offset += recordCount;
                            remaining -= recordCount;
                        }
                        else
                        {
                            // Stops the loop without calling Fail, so the result keeps the rows
                            // merged so far and the exception stays on the merge result only.
                            _logger.LogWarning("MMVendorData bulk merge failed at offset {Offset}", offset);
                            break;
                        }
                    }
                    // Called after the loop whether it finished, hit an empty page or stopped on a
                    // failed merge.
                    optimizer?.PersistOptimalBatchSize();
                    // Counts every row in the local table, all vendors and RSCs included, not just
                    // the ones filtered here.
                    syncProcessingResult.LocalRecordTotalCount = await ExecuteScalarLocalAsync<int>(localConnectionString, "SELECT COUNT(*) FROM [MMVendorData];");
                    
                    // Report completion with full progress immediately after import finishes
                    reporter.ReportComplete();
                    await Task.Delay(2000); // Brief pause to allow subscribers to consume the final progress report

                }
            }
            catch (Exception e)
            {
                // Any exception from the table creation, truncate, MAX query, counts, optimizer or
                // chunk reads lands here and is logged with its message.
                _logger.LogError(e, e.Message);
                // Marks the result failed and keeps the exception; the method still returns
                // normally instead of throwing.
                syncProcessingResult.Fail(e);
            }

            // Update DiscontinuedDate
            await UpdateTableAfterImportAsync(localConnectionString, @"UPDATE MMVendorData SET DiscontinuedDate = NULL WHERE DiscontinuedDate = '0001-01-01'; UPDATE MMVendorData SET Sybefen_MSUChangeDate = NULL WHERE Sybefen_MSUChangeDate = '0001-01-01';");

            // Reached after success and after a caught failure alike, so the date cleanup above
            // runs in both cases; it turns the date 0001-01-01 in DiscontinuedDate and
            // Sybefen_MSUChangeDate into NULL, and any error it raises is swallowed.
            return syncProcessingResult;

        }

        /// <summary>
        /// Synchronizes Vendor GTIN (Global Trade Item Number / Barcode) data from cloud to local database.
        /// Retrieves barcode information from the cloud database, processes in batches, and bulk-loads to the local database.
        /// </summary>
        /// <param name="vendorId">The vendor ID for which to synchronize GTIN data.</param>
        /// <param name="syncMode">Sync mode specifying how data should be imported (Full truncates the local table first).</param>
        /// <param name="onStateChanged">Callback action invoked when the sync state changes (e.g., status messages).</param>
        /// <param name="onProgressChanged">Callback action invoked when progress is updated (current, max).</param>
        /// <returns>
        /// A <see cref="SyncProcessingResults"/> object containing synchronization statistics and status.
        /// </returns>
        /// <exception cref="Exception">Logs and captures exceptions during synchronization.</exception>
        public async Task<SyncProcessingResults> SyncVendorGTINDataAsync(
            string cloudConnectionString,
            string localConnectionString,
            int vendorId, 
            SyncMode syncMode,
            IBatchSizeOptimizerFactory? batchSizeOptimizerFactory = null,
            Action<string>? onStateChanged = null,
            Action<double, double>? onProgressChanged = null)
        {
            // Follows the same steps as the catalog sync, but has no view check, filters only by
            // vendor and runs no date cleanup after the import.
            var syncProcessingResult = new SyncProcessingResults(SyncTableType.VendorGTIN);
            // Drops VendorGTIN when its ROWVERSION column is missing or any row holds a NULL value
            // there, so the CREATE below builds it fresh.
            await TableNeedsROWVERSIONRecreateAsync(localConnectionString, "VendorGTIN", true);

            // Created only when missing; its key Vendor, Sku, GTIN lets one SKU carry several
            // GTINs and matches the merge key below.
            const string TABLE_CreateSQL = """
            IF NOT EXISTS (SELECT * FROM sys.tables WHERE name = 'VendorGTIN' AND schema_id = SCHEMA_ID('dbo'))
            BEGIN
    CREATE TABLE [dbo].[VendorGTIN](
	[Vendor] [int] NOT NULL,
	[Sku] [nvarchar](25) NOT NULL,
	[GTIN] [varchar](14) NOT NULL,
	[ROWVERSION] [binary](8) NULL,
 CONSTRAINT [PK_VendorGTIN] PRIMARY KEY CLUSTERED
(
	[Vendor] ASC,
	[Sku] ASC,
	[GTIN] ASC
)WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON, OPTIMIZE_FOR_SEQUENTIAL_KEY = OFF) ON [PRIMARY]
) ON [PRIMARY];
END
""";

            // RSCs is set to an empty list only to fill the shared parameter type; none of the
            // GTIN queries use it.
            var parameters = new MMVendorSyncParameters { VendorId = vendorId, RSCs = new List<string>() };

            try
            {
                // Runs after the drop check, so a table dropped there is recreated before any
                // truncate or query touches it.
                await ExecuteLocalSqlAsync(localConnectionString, TABLE_CreateSQL);
                // In Full mode MaxRowVersion stays null, so every cloud row for this vendor is
                // counted and read.
                if (syncMode == SyncMode.Full)
                {
                    // Empties the whole VendorGTIN table, rows of every vendor included.
                    await ExecuteLocalSqlAsync(localConnectionString, $"TRUNCATE TABLE [VendorGTIN];");
                }
                else
                {
                    // Use local connection for MaxROWVERSION check
                    var localMaxRowVersionSQL = $"""
                        IF EXISTS(SELECT * FROM sys.columns WHERE Name = N'ROWVERSION' AND OBJECT_ID = OBJECT_ID(N'VendorGTIN'))
                        SELECT 'VendorGTIN' as TableName, MAX(ROWVERSION) as MaxRowVersion, MIN(ROWVERSION) as MinRowVersion, COUNT(*) as RecordCount  FROM VendorGTIN WHERE Vendor = @VendorId
                           ELSE
                        SELECT 'VendorGTIN' as TableName, 0 as MaxRowVersion, 0 as MinRowVersion
                        """;

                    // Disposed at the end of the else block, before the cloud connection below is
                    // opened.
                    using var localConn = new SqlConnection(localConnectionString);
                    await localConn.OpenAsync();
                    // On an empty table, or one with no rows for this vendor, MAX returns NULL and
                    // the unfiltered queries are used.
                    TableRowVersionDetail localDetailRowversion = await localConn.QueryFirstAsync<TableRowVersionDetail>(localMaxRowVersionSQL, parameters);
                    // This reads the local MAX(ROWVERSION) of this vendor's rows only. The
                    // cloud query then asks for rows newer than that value.
                    parameters.MaxRowVersion = localDetailRowversion.MaxRowVersion;
                }

                // The filtered count must use the same ROWVERSION condition as the chunk query, or
                // the loop's row count and the rows read would disagree.
                string recordsToProcessSQL = parameters.MaxRowVersion == null
                    ? "SELECT COUNT(*) FROM [VendorGTIN] WHERE Vendor = @VendorId;"
                    : "SELECT COUNT(*) FROM [VendorGTIN] WHERE Vendor = @VendorId AND ROWVERSION > @MaxRowVersion;";

                // 1. Use SHARED cloudConnectionString
                await using (var cloudConn = new SqlConnection(cloudConnectionString))
                {
                    // This connection is used only for the two counts; each page is read over its
                    // own new connection in the chunk reader.
                    await cloudConn.OpenAsync();
                    // Sets both the number of rows the loop must read and the maximum progress
                    // value.
                    syncProcessingResult.CloudRecordsToProcess = await cloudConn.ExecuteScalarAsync<int>(recordsToProcessSQL, parameters);
                    syncProcessingResult.CloudRecordTotalCount = await cloudConn.ExecuteScalarAsync<int>(
                        "SELECT COUNT(*) FROM [VendorGTIN] WHERE Vendor = @VendorId;", parameters);

                    // Without a factory the size stays fixed at 10000; with one, the optimizer is
                    // keyed by the table type name and starts from 10000 as its default.
                    IBatchSizeOptimizer? optimizer = batchSizeOptimizerFactory != null
                        ? await batchSizeOptimizerFactory.CreateAsync(SyncTableType.VendorGTIN.ToString(), 10000)
                        : null;
                    // Seeds the batch size so the fallback on each pass has a value when there is
                    // no optimizer.
                    int currentBatchSize = optimizer?.CurrentBatchSize ?? 10000;
                    // The lambdas forward reporter updates to the optional delegates and skip any
                    // that are null.
                    var reporter = new LegacySyncProgressReporter(
                        "Importing Vendor UPC Data",
                        syncProcessingResult.CloudRecordsToProcess,
                        s => onStateChanged?.Invoke(s),
                        p => onProgressChanged?.Invoke(p.Progress, p.MaxProgress));
                    reporter.ReportStarting();

                    // offset is the number of rows already read and goes into OFFSET ... FETCH
                    // NEXT in the chunk query.
                    int offset = 0;
                    int remaining = syncProcessingResult.CloudRecordsToProcess;

                    // Ends when the counted rows are used up, or earlier on an empty page or a
                    // failed merge.
                    while (remaining > 0)
                    {
                        // Re-read on every pass because the optimizer may change its size after
                        // each recorded batch.
                        currentBatchSize = optimizer?.CurrentBatchSize ?? currentBatchSize;
                        // Caps the request, for example 3000 left with a size of 10000 fetches
                        // 3000.
                        int currentBatch = Math.Min(currentBatchSize, remaining);
                        
                        // Times the cloud read and the local merge together for the optimizer and
                        // the reporter.
                        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
                        
                        // 2. Use SHARED cloudConnectionString for data retrieval
                        var records = await GetVendorGTINRecordsChunkAsync(cloudConnectionString, parameters, offset, currentBatch);
                        // A page with no rows ends the loop even if the count said more were left.
                        var recordCount = records?.Count() ?? 0;
                        
                        // Stops the loop rather than looping forever when the cloud returns fewer
                        // rows than were counted.
                        if (records == null || recordCount == 0) break;

                        // Bulk merge to local database
                        var result = await BulkSynchronizeToVendorGTINDataAsync(localConnectionString, records);
                        // The elapsed time covers both the cloud read and the local merge of this
                        // page.
                        stopwatch.Stop();
                        
                        // Counters and progress advance only when the merge reports success.
                        if (result.Success)
                        {
                            syncProcessingResult.RecordsProcessed += result.RecordsImported;
                            optimizer?.RecordBatchResult(result.RecordsImported, stopwatch.Elapsed);
                            reporter.ReportBatchComplete(result.RecordsImported, stopwatch.Elapsed, currentBatchSize);
                            // Moves past the rows just read, so the next page starts where this
                            // one ended in ROWVERSION order.
                            offset += recordCount;
                            remaining -= recordCount;
                        }
                        else
                        {
                            // Stops without marking the result failed; RecordsProcessed keeps the
                            // rows from earlier pages.
                            _logger.LogWarning("VendorGTIN bulk merge failed at offset {Offset}", offset);
                            break;
                        }
                    }
                    // Called after the loop however the loop ended.
                    optimizer?.PersistOptimalBatchSize();
                    // Counts the whole local VendorGTIN table, every vendor included.
                    syncProcessingResult.LocalRecordTotalCount = await ExecuteScalarLocalAsync<int>(localConnectionString, "SELECT COUNT(*) FROM [VendorGTIN];");
                    
                    // Report completion with full progress immediately after import finishes
                    reporter.ReportComplete();
                    await Task.Delay(2000); // Brief pause to allow subscribers to consume the final progress report
                }
            }
            catch (Exception e)
            {
                // Catches failures from table setup, truncate, the MAX query, the counts, the
                // optimizer and the chunk reads.
                _logger.LogError(e, e.Message);
                // Records the exception on the result, and the method returns normally.
                syncProcessingResult.Fail(e);
            }

            // No post-import date cleanup is run for this table.
            return syncProcessingResult;

        }
        #region Private methods

        /// <summary>
        /// Runs one statement on a new connection with a 300-second command timeout, enough for
        /// table creation and truncation; errors pass to the caller.
        /// </summary>
        private static async Task ExecuteLocalSqlAsync(string connectionString, string sql)
        {
            await using var conn = new SqlConnection(connectionString);
            await conn.OpenAsync();
            await using var cmd = new SqlCommand(sql, conn) { CommandTimeout = 300 };
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Runs a scalar query with a 60-second command timeout and converts the first column of
        /// the first row to T.
        /// </summary>
        private static async Task<T> ExecuteScalarLocalAsync<T>(string connectionString, string sql)
        {
            await using var conn = new SqlConnection(connectionString);
            await conn.OpenAsync();
            await using var cmd = new SqlCommand(sql, conn) { CommandTimeout = 60 };
            var result = await cmd.ExecuteScalarAsync();
            // When ExecuteScalarAsync returns null because there are no rows, default(T) is
            // converted instead; for int that gives 0.
            return (T)Convert.ChangeType(result ?? default(T)!, typeof(T));
        }

        /// <summary>
        /// Runs the post-import UPDATE statements on their own connection so that they work even
        /// after the import itself has failed.
        /// </summary>
        private static async Task UpdateTableAfterImportAsync (string connectionString, string sql)
        {
            try
            {
                // Any exception here, from opening or running the command, is caught below and
                // dropped, so the caller always goes on.
                using var conn = new SqlConnection(connectionString);
                await conn.OpenAsync();
                using var cmd = new SqlCommand(sql, conn) { CommandTimeout = 60 };
                await cmd.ExecuteNonQueryAsync();
            }
            catch (Exception ex)
            {
                // Silently ignore errors during post-import maintenance updates
            }
            
        }
        /// <summary>
        /// Returns true when the named table has no ROWVERSION column or holds a row with a NULL
        /// ROWVERSION, and then drops the table when dropIfUpdateNeeded is set.
        /// </summary>
        private static async Task<bool> TableNeedsROWVERSIONRecreateAsync (string connectionString, string tableName, bool dropIfUpdateNeeded )
        {
            // The column check looks up the name in INFORMATION_SCHEMA.COLUMNS in any schema; the
            // NULL check has to use sp_executesql because a table name cannot be a plain
            // parameter, and QUOTENAME brackets it for the dynamic text.
            string tableNeedsROWVERSIONUpdateSQL =
                """
                DECLARE @Result BIT;
                DECLARE @SQL NVARCHAR(MAX);
                
                IF EXISTS (
                    SELECT 1
                    FROM INFORMATION_SCHEMA.COLUMNS
                    WHERE TABLE_NAME = @TableName
                        AND COLUMN_NAME = 'ROWVERSION'
                )
                BEGIN
                    SET @SQL = N'
                        IF EXISTS (
                            SELECT 1
                            FROM ' + QUOTENAME(@TableName) + N'
                            WHERE ROWVERSION IS NULL
                        )
                        SELECT @ResultOUT = 1
                        ELSE
                        SELECT @ResultOUT = 0';
                
                    DECLARE @ParamDefinition NVARCHAR(100) = N'@ResultOUT BIT OUTPUT';
                
                    EXEC sp_executesql
                        @SQL,
                        @ParamDefinition,
                        @ResultOUT = @Result OUTPUT;
                END
                ELSE
                BEGIN
                    SET @Result = 1; -- Column doesn't exist
                END
                
                SELECT @Result AS Result;
                """;
            try
            {
                using var conn = new SqlConnection(connectionString);
                await conn.OpenAsync();
                using var cmd = new SqlCommand(tableNeedsROWVERSIONUpdateSQL, conn) { CommandTimeout = 60 };
                cmd.Parameters.AddWithValue("@TableName", tableName);
                var result = await cmd.ExecuteScalarAsync();
                // A missing table also yields 1, since it has no ROWVERSION column; the DROP below
                // then finds nothing and does nothing.
                bool needsUpdate = Convert.ToInt32(result) == 1;
                // Example: a VendorGTIN table where 5 rows have a NULL ROWVERSION returns 1, so
                // with the flag set the table is dropped and later recreated empty.
                if (needsUpdate && dropIfUpdateNeeded)
                {
                    // Builds the DROP with QUOTENAME inside dynamic SQL because DROP TABLE cannot
                    // take the table name as a parameter.
                    string dropSql = """
                            IF EXISTS (SELECT 1
                                       FROM INFORMATION_SCHEMA.TABLES
                                       WHERE TABLE_NAME = @TableName)
                            BEGIN
                                DECLARE @DropSQL NVARCHAR(MAX) = N'DROP TABLE ' + QUOTENAME(@TableName) + N';';
                                EXEC sp_executesql @DropSQL;
                            END
                            """;
                    // Reuses the connection opened for the check, so the drop runs right after it.
                    using var dropCmd = new SqlCommand(dropSql, conn) { CommandTimeout = 60 };
                    dropCmd.Parameters.AddWithValue("@TableName", tableName);
                    await dropCmd.ExecuteNonQueryAsync();
                }
                // Both sync methods discard this flag; only the drop matters to them.
                return needsUpdate;
            }
            catch (Exception ex)
            {
                // If check fails, assume it doesn't need update
            }
            // Reached only through the catch above, so a failed check or drop counts as no update
            // needed and the table is left as it is.
            return false;
        }
        // Helper method that builds SQL to drop a table if it exists
        private static string DropTableIfExistsSql(string tableName)
        {
            // Doubles single quotes so the name can sit inside the N'...' literal of the
            // INFORMATION_SCHEMA filter.
            string? literalName = tableName?.Replace("'", "''");
            // Doubles closing brackets so the name stays one bracketed identifier in DROP TABLE.
            string? identifierName = tableName?.Replace("]", "]]");
            // Unlike the drop in TableNeedsROWVERSIONRecreateAsync, this text fixes the schema to
            // dbo in both the check and the DROP.
            return $"""
            IF EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = 'dbo' AND TABLE_NAME = '{literalName}')
            BEGIN
                DROP TABLE [dbo].[{identifierName}]
            END
            """;
        }

        /// <summary>
        /// Retrieves vendor catalog (MMVendorData) records from the cloud database in batches using an explicit transaction.
        /// </summary>
        /// <param name="parameters">Synchronization parameters including vendor, RSC filter, and ROWVERSION.</param>
        /// <param name="offset">Number of records to skip.</param>
        /// <param name="limit">Maximum number of records to fetch.</param>
        /// <returns>Collection of vendor catalog records for this batch.</returns>
        private static async Task<IEnumerable<MMVendorData>> GetMMVendorDataRecordsChunkAsync(string cloudConnectionString, MMVendorSyncParameters parameters, int offset, int limit)
        {
            try
            {
                // Ordering by ROWVERSION gives a stable order, so OFFSET and FETCH NEXT step
                // through the rows without overlap between pages.
                string query = parameters.MaxRowVersion == null
                    ? "SELECT * FROM [MMVendorData] WHERE Vendor = @VendorId AND RSC IN @RSCs ORDER BY [ROWVERSION] OFFSET @Offset ROWS FETCH NEXT @Limit ROWS ONLY;"
                    : "SELECT * FROM [MMVendorData] WHERE Vendor = @VendorId AND RSC IN @RSCs AND ROWVERSION > @MaxRowVersion ORDER BY [ROWVERSION] OFFSET @Offset ROWS FETCH NEXT @Limit ROWS ONLY;";

                // A new cloud connection for every page, disposed when the method returns.
                using var connection = new SqlConnection(cloudConnectionString);
                await connection.OpenAsync();
                // The read runs inside a transaction that is committed right after the query.
                using var transaction = connection.BeginTransaction();
                try
                {
                    // Dapper buffers the rows by default, so all rows are read before the commit
                    // and the connection is disposed.
                    var results = await connection.QueryAsync<MMVendorData>(query, new { parameters.VendorId, parameters.RSCs, parameters.MaxRowVersion, Offset = offset, Limit = limit }, transaction);
                    // Committed only after the rows are in hand; the returned collection no longer
                    // needs the connection.
                    transaction.Commit();
                    return results;
                }
                catch
                {
                    // The rollback only ends the read transaction. The rethrow passes through
                    // the outer catch to the caller.
                    transaction.Rollback();
                    throw;
                }
            }
            catch { throw; }
        }

        /// <summary>
        /// Retrieves vendor GTIN (barcode) records from the cloud database in batches using an explicit transaction.
        /// </summary>
        /// <param name="parameters">Synchronization parameters including vendor and ROWVERSION.</param>
        /// <param name="offset">Number of records to skip.</param>
        /// <param name="limit">Maximum number of records to fetch.</param>
        /// <returns>Collection of vendor GTIN records for this batch.</returns>
        private static async Task<IEnumerable<VendorGTIN>> GetVendorGTINRecordsChunkAsync(string cloudConnectionString, MMVendorSyncParameters parameters, int offset, int limit)
        {
            try
            {
                // Same paging as the catalog reader: ROWVERSION order with OFFSET and FETCH NEXT,
                // filtered by vendor only.
                string query = parameters.MaxRowVersion == null
                    ? "SELECT * FROM [VendorGTIN] WHERE Vendor = @VendorId ORDER BY [ROWVERSION] OFFSET @Offset ROWS FETCH NEXT @Limit ROWS ONLY;"
                    : "SELECT * FROM [VendorGTIN] WHERE Vendor = @VendorId AND ROWVERSION > @MaxRowVersion ORDER BY [ROWVERSION] OFFSET @Offset ROWS FETCH NEXT @Limit ROWS ONLY;";

                // Each page opens and closes its own cloud connection.
                using var connection = new SqlConnection(cloudConnectionString);
                await connection.OpenAsync();
                using var transaction = connection.BeginTransaction();
                try
                {
                    // Rows are buffered by Dapper before the commit, so the result stays readable
                    // after the connection is disposed.
                    var results = await connection.QueryAsync<VendorGTIN>(query, new { parameters.VendorId, parameters.RSCs, parameters.MaxRowVersion, Offset = offset, Limit = limit }, transaction);
                    // Committing ends the read transaction after the rows are loaded.
                    transaction.Commit();
                    return results;
                }
                catch
                {
                    // Ends the read transaction; the rethrow sends the error up to the sync
                    // method's catch.
                    transaction.Rollback();
                    throw;
                }
            }
            catch { throw; }
        }

        /// <summary>
        /// Bulk merge vendor catalog records into the local database using Z.BulkOperations.
        /// </summary>
        private static async Task<BulkSynchronizeResult> BulkSynchronizeToMMVendorDataAsync(string localConnectionString, IEnumerable<MMVendorData> records)
        {
            // Failure is signalled by setting Exception on this result, never by throwing to the
            // caller.
            var result = new BulkSynchronizeResult();
            // An empty or null page is turned into an error result, not a zero-row success.
            if (records == null || !records.Any())
            {
                result.Exception = new Exception("No Records To Process");
                return result;
            }

            try
            {
                // Add Connection Timeout
                using var connection = new SqlConnection(localConnectionString + ";Connection Timeout=300");
                // The appended Connection Timeout of 300 seconds applies to opening this
                // connection.
                await connection.OpenAsync();
                // The whole page is merged in one local transaction, so a page is either fully
                // written or not at all.
                using var transaction = connection.BeginTransaction();
                // The bulk operation uses the same connection as the transaction it is given
                // below.
                using var bulk = new Z.BulkOperations.BulkOperation<MMVendorData>(connection);
                try
                {
                    bulk.DisableTemporaryTableClusteredIndex = true; // Optimize for staging table
                    bulk.Transaction = transaction;
                    bulk.DestinationTableName = "MMVendorData";
                    // The merge matches existing rows on Vendor, RSC and SKU, the table's
                    // primary key.
                    bulk.AutoMapKeyExpression = c => new { c.Vendor, c.RSC, c.SKU };
                    
                    // The merge updates local rows whose Vendor, RSC and SKU match and inserts the
                    // rest, so a page read again updates rather than duplicates.
                    await bulk.BulkMergeAsync(records);
                    // Committed before the count is set, so RecordsImported only holds a value
                    // after a committed merge.
                    transaction.Commit();
                    // Counts the page again; this is the number the caller adds to
                    // RecordsProcessed.
                    result.RecordsImported = records.Count();
                    return result;
                }
                catch (Exception ex)
                {
                    // Undoes the partial merge of this page, leaving earlier committed pages in
                    // place.
                    transaction.Rollback();
                    result.Exception = ex;
                }
            }
            catch (Exception exo)
            {
                // Catches failures before the inner try, such as opening the connection or
                // starting the transaction.
                result.Exception = exo;
            }
            // Reached only after a caught exception, with RecordsImported left unset.
            return result;
        }

        /// <summary>
        /// Bulk merge vendor GTIN records into the local database using Z.BulkOperations.
        /// </summary>
        private static async Task<BulkSynchronizeResult> BulkSynchronizeToVendorGTINDataAsync(string localConnectionString, IEnumerable<VendorGTIN> records)
        {
            // Errors come back on this result's Exception rather than being thrown.
            var result = new BulkSynchronizeResult();
            // A null or empty page yields an error result with the message "No Records To
            // Process".
            if (records == null || !records.Any())
            {
                result.Exception = new Exception("No Records To Process");
                return result;
            }

            try
            {
                // Add Connection Timeout
                using var connection = new SqlConnection(localConnectionString + ";Connection Timeout=300");
                // Opens with the appended 300-second connection timeout.
                await connection.OpenAsync();
                // One transaction per page, so a failed merge leaves no half-written page.
                using var transaction = connection.BeginTransaction();
                using var bulk = new Z.BulkOperations.BulkOperation<VendorGTIN>(connection);
                try
                {
                    bulk.DisableTemporaryTableClusteredIndex = true; // Optimize for staging table
                    bulk.Transaction = transaction;
                    bulk.DestinationTableName = "VendorGTIN";
                    // Matches on Vendor, Sku and GTIN, the table's full primary key, so a merge
                    // only updates a row whose three key values all match and inserts any other
                    // combination.
                    bulk.AutoMapKeyExpression = c => new { c.Vendor, c.Sku, c.GTIN };
                    
                    // Writes the page as an upsert inside the transaction set on the bulk
                    // operation.
                    await bulk.BulkMergeAsync(records);
                    transaction.Commit();
                    // The page's row count goes to the caller only after a successful commit.
                    result.RecordsImported = records.Count();
                    return result;
                }
                catch (Exception ex)
                {
                    // Rolls back this page only; pages committed earlier stay.
                    transaction.Rollback();
                    result.Exception = ex;
                }
            }
            catch (Exception exo)
            {
                // Holds errors raised while opening the connection or starting the transaction.
                result.Exception = exo;
            }
            return result;
        }

        #endregion
    }
}
