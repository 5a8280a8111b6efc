/*
 * Runnable console examples that drive table synchronisation between a cloud and a local SQL
 * Server database. Examples 1 to 6 each build a fresh MultiTableSyncService from the caller's
 * logger and pass it a vendor request, a multi-vendor request or a single-table request, then
 * print the returned results through the private Display helpers. Example 7 skips that service and
 * calls CloudTableSyncService directly. It wraps that call in SyncStatisticsManager bookkeeping: a
 * start record yields a syncId, local row counts are taken before and after, and the same syncId
 * is closed as success or failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AlveTro.CloudSync.Helpers;
using AlveTro.CloudSync.Models;
using AlveTro.CloudSync.Services;
using Microsoft.Extensions.Logging;

namespace AlveTro.CloudSync.Examples
{
	/// <summary>
	/// Examples of using MultiTableSyncService with Vendor support
	/// </summary>
	public static class MultiTableSyncExamples
	{
		/// <summary>
		/// Sync a single vendor (VelleRex) with store/zone filtering
		/// </summary>
		public static async Task Example1_SyncVendorGenericAsync(
			ILogger<MultiTableSyncService> logger,
			string cloudConn,
			string localConn)
		{
			Console.WriteLine("=== Example 1: Sync a single vendor (VelleRex) ===\n");

			var service = new MultiTableSyncService(logger);

			// Create vendor request with a parameters dictionary
			var request = new VendorSyncRequest
			{
				Vendor = AlveTro.Common.Enums.VendorTypeEnum.Sybefen,
				Parameters = new Dictionary<string, object>
				{
					["StoreNumbers"] = new[] { "001", "002", "003" },
					["Zones"] = new[] { 2003, 2004, 2005 }
				},
				BatchSize = 5000,
			};

			// The returned list holds one TableSyncResult per table synced for the vendor. The
			// progress value is printed with the P1 format, so 0.5 shows as "50.0%". The leading
			// \r rewrites the same console line on each update.
			var results = await service.SyncVendorAsync(
					cloudConnectionString: cloudConn,
					localConnectionString: localConn,
					request: request,
					onStateChanged: (state) => Console.WriteLine($"  {state}"),
					onProgressChanged: (p) => Console.Write($"\rProgress: {p:P1}")
				);

			// The progress writes leave the cursor at the end of the "Progress:" line. This "\n",
			// plus WriteLine's own newline, ends that line and adds a blank line before the
			// results.
			Console.WriteLine("\n");
			DisplayResults(results);
		}

		/// <summary>
		/// Sync multiple vendors at once
		/// </summary>
		public static async Task Example2_SyncMultipleVendorsAsync(
			ILogger<MultiTableSyncService> logger,
			string cloudConn,
			string localConn)
		{
			// Each vendor request carries its own Parameters keys, and all of them are passed to
			// the service together in one MultiVendorSyncRequest.
			Console.WriteLine("=== Example 2: Sync Multiple Vendors ===\n");

			var service = new MultiTableSyncService(logger);

			// Create multiple vendor requests
			var sybefenRequest = new VendorSyncRequest
			{
				Vendor = AlveTro.Common.Enums.VendorTypeEnum.Sybefen,
				Parameters = new Dictionary<string, object>
				{
					["StoreNumbers"] = new[] { "001", "002" },
					["Zones"] = new[] { 2003, 2004 }
				}
			};

			// This vendor is filtered by RSCNums, while the Sybefen request uses StoreNumbers and
			// Zones. The keys differ per vendor.
			var doubleeRequest = new VendorSyncRequest
			{
				Vendor = AlveTro.Common.Enums.VendorTypeEnum.TorlaTec,
				Parameters = new Dictionary<string, object>
				{
					["RSCNums"] = new[] { "01", "02", "03" }
				}
			};

			// Combine into multi-vendor request
			var multiVendorRequest = new MultiVendorSyncRequest
			{
				VendorRequests = new IVendorSyncRequest[] { sybefenRequest, doubleeRequest }
			};

			// Sync both vendors
			var result = await service.SyncMultipleVendorsAsync(
				cloudConnectionString: cloudConn,
				localConnectionString: localConn,
				request: multiVendorRequest,
				onStateChanged: (state) => Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] {state}"),
				onProgressChanged: (p) => Console.Write($"\rOverall Progress: {p:P1}")
			);

			// As in Example 1, this ends the progress line that the \r writes keep rewriting.
			Console.WriteLine("\n");
			DisplayMultiVendorResults(result);
		}

		/// <summary>
		/// Selective vendor sync - only sync specific tables
		/// </summary>
		public static async Task Example3_SelectiveVendorSyncAsync(
			ILogger<MultiTableSyncService> logger,
			string cloudConn,
			string localConn)
		{
			// TablesToSync names just two tables, so the vendor sync is limited to those two.
			Console.WriteLine("=== Example 3: Selective Vendor Sync (TorlaTec) ===\n");

			var service = new MultiTableSyncService(logger);

			// Only sync specific tables from TorlaTec vendor
			var request = new VendorSyncRequest
			{
				Vendor = AlveTro.Common.Enums.VendorTypeEnum.TorlaTec,
				Parameters = new Dictionary<string, object>
				{
					["RSCNums"] = new[] { "01", "02" }
				},
				TablesToSync = [
					SyncableTable.DRAVEZACatalogRecords,
					SyncableTable.DRAVEZAPriceLevelRoundingDetails,
				]
			};

			// Console.WriteLine is passed as a method group for the state callback. With no
			// progress callback there is no \r line to close, so no extra newline comes before the
			// results.
			var results = await service.SyncVendorAsync(
				cloudConnectionString: cloudConn,
				localConnectionString: localConn,
				request: request,
				onStateChanged: Console.WriteLine
			);

			DisplayResults(results);
		}

		/// <summary>
		/// Sync a single table independently (not tied to vendor)
		/// </summary>
		public static async Task Example4_SyncSingleTableAsync(
			 ILogger<MultiTableSyncService> logger,
			 string cloudConn,
			string localConn)
		{
			// This request names a table directly and passes no vendor. ForInt builds the filter
			// for column "Zone" from three integer values, and PruneOutOfScopeRows is set to true.
			Console.WriteLine("=== Example 4: Sync Single Table ===\n");

			var service = new MultiTableSyncService(logger);

			// Create a single table request
			var tableRequest = new TableSyncRequest
			{
				Table = SyncableTable.SybefenZoneRecords,
				BatchSize = 5000,
				PruneOutOfScopeRows = true,
				FilterParameters = WhereInParametersFactory.ForInt("Zone", [2003, 2004, 2005])
			};

			// Sync just this table
			var result = await service.SyncSingleTableAsync(
				cloudConnectionString: cloudConn,
				localConnectionString: localConn,
				request: tableRequest,
				onStateChanged: (state) => Console.WriteLine($"  {state}")
			);

			// SyncSingleTableAsync returns one TableSyncResult rather than a list, so the
			// single-result printer is used.
			DisplaySingleResult(result);
		}

		/// <summary>
		/// Force recreate a table independently
		/// </summary>
		public static async Task Example5_ForceRecreateTableAsync(
			ILogger<MultiTableSyncService> logger,
			string cloudConn,
			string localConn)
		{
			Console.WriteLine("=== Example 5: Force Recreate Table ===\n");

			// ForceRecreateTable is set alongside a SchemeID filter, and the request is sent
			// through the same single-table call as Example 4.
			var service = new MultiTableSyncService(logger);

			// Request to force recreate a specific table
			var tableRequest = new TableSyncRequest
			{
				Table = SyncableTable.DRAVEZAPriceLevelRoundingDetails,
				ForceRecreateTable = true,
				FilterParameters = WhereInParametersFactory.ForInt("SchemeID", [1,2])
			};

			// TableName is read before the sync runs, so its value comes from the request and does
			// not depend on the sync result.
			Console.WriteLine($"Requesting to force recreate table: {tableRequest.TableName}");

			// The service will handle recreation
			var result = await service.SyncSingleTableAsync(
				cloudConnectionString: cloudConn,
				localConnectionString: localConn,
				request: tableRequest,
				onStateChanged: (state) => Console.WriteLine($"  {state}")
			);

			DisplaySingleResult(result);
		}

		/// <summary>
		/// Example: Debug SybefenCatalogRecords sync by forcing it to resync specific records
		/// </summary>
		public static async Task Example6_DebugSybefenCatalogRecordsAsync(
			ILogger<MultiTableSyncService> logger,
			string cloudConn,
			string localConn)
		{
			Console.WriteLine("=== Example 6: Debug SybefenCatalogRecords (force resync specific SKUs) ===\n");

			// This request uses a smaller BatchSize of 500 and a string filter on two SKUs.
			// PruneOutOfScopeRows is false here, whereas Example 4 sets it to true.
			var service = new MultiTableSyncService(logger);

			// Create a table request with StartingRowVersionOverride to force resync all records
			var tableRequest = new TableSyncRequest
			{
				Table = SyncableTable.SybefenCatalogRecords,
				BatchSize = 500,
				PruneOutOfScopeRows = false,
				FilterParameters = WhereInParametersFactory.ForString("SKU", ["1000152", "1000165"]),
				StartingRowVersionOverride = [0, 0, 0, 0, 0, 0, 0, 0], // Force resync from beginning
			};

			// Sync just this table
			var result = await service.SyncSingleTableAsync(
				cloudConnectionString: cloudConn,
				localConnectionString: localConn,
				request: tableRequest,
				onStateChanged: (state) => Console.WriteLine($"  {state}"),
				onProgressChanged: (p) => Console.Write($"\rProgress: {p:P1}")
			);

			Console.WriteLine("\n");
			DisplaySingleResult(result);
		}

		/// <summary>
		/// Example 7: Sync with statistics tracking
		/// Demonstrates how to integrate sync statistics tracking with CloudTableSyncService
		/// </summary>
		public static async Task Example7_SyncWithStatisticsTrackingAsync(
			ILogger<MultiTableSyncService> logger,
			string cloudConnectionString,
			string localConnectionString)
		{
			// The order of steps matters. The statistics table must exist before the refresh
			// check, the summary read and the start record. The start record must exist before
			// success or failure can be recorded against its syncId.
			logger.LogInformation("=== Example 7: Sync with Statistics Tracking and Auto Full Refresh ===");

			// Ensure SyncStatistics table exists
			await SyncStatisticsManager.EnsureSyncStatisticsTableAsync(localConnectionString);

			// Check if we need a full refresh for this specific table
			var tableName = "dbo.SybefenCatalogRecords";
			// This result decides two things: whether the local table is dropped before syncing,
			// and what the syncType and schemaRecreated values say in the statistics row.
			var requiresFullRefresh = await SyncStatisticsManager.RequiresFullRefreshAsync(
				localConnectionString,
				tableName
			);

			logger.LogInformation("Table {TableName} requires full refresh: {RequiresFullRefresh}", tableName, requiresFullRefresh);

			// Show current sync summary
			var existingSummary = await SyncStatisticsManager.GetTableSyncSummaryAsync(
				localConnectionString,
				tableName
			);

			// A null summary is skipped, so the first sync of a table logs no "Current" block.
			if (existingSummary is not null)
			{
				logger.LogInformation("Current Sync Summary:\n{Summary}", existingSummary.ToString());
			}

			// Perform sync (incremental or full refresh)
			var syncType = requiresFullRefresh ? "Full" : "Incremental";
			logger.LogInformation("Starting {SyncType} sync for {TableName}...", syncType, tableName);

			// This call sits outside the try below. If it throws, no failure row is written and
			// the exception goes straight to the caller. filterApplied is only descriptive text;
			// the real filter is built later, so the two must be kept in step by hand.
			var syncId = await SyncStatisticsManager.RecordSyncStartAsync(
				localConnectionString,
				tableName, // schemaTableName: "dbo.SybefenCatalogRecords"
				syncType, // syncType: "Full", "Incremental"
				requiresFullRefresh, // isForceRecreate
				filterApplied: "StoreNumber IN ('4769','3178') AND Zone = 99999"
			);

			// Track actual row counts before and after
			long totalRowsBefore = 0;
			long totalRowsAfter = 0;

			// Any exception inside this block is recorded as a failure under the same syncId and
			// then rethrown. In that case the purge and the final summary below are skipped.
			try
			{
				// Count rows before sync
				try
				{
					// The before-count uses the schema-qualified name. Its inner catch swallows
					// every error, so a missing table leaves totalRowsBefore at 0.
					using var connBefore = new Microsoft.Data.SqlClient.SqlConnection(localConnectionString);
					await connBefore.OpenAsync();
					using var cmdBefore = new Microsoft.Data.SqlClient.SqlCommand($"SELECT COUNT(*) FROM {tableName}", connBefore);
					var countBefore = await cmdBefore.ExecuteScalarAsync();
					totalRowsBefore = Convert.ToInt64(countBefore ?? 0);
				}
				catch { /* Table may not exist yet */ }

				// The sync service gets a NullLogger, so its own log output is discarded. Progress
				// reaches the example's logger only through OnStateChanged in the config.
				var syncService = new CloudTableSyncService(logger: Microsoft.Extensions.Logging.Abstractions.NullLogger<CloudTableSyncService>.Instance);

				// Drop local table if full refresh is required
				if (requiresFullRefresh)
				{
					// Drop without schema prefix since DropLocalTableAsync doesn't know about schemas
					var tableNameWithoutSchema = tableName.Replace("dbo.", "");
					// The drop happens after the before-count. The net change therefore compares
					// the resynced table with the row count taken before it was dropped.
					logger.LogInformation("Full refresh required - dropping local table {TableName}", tableNameWithoutSchema);
					await syncService.DropLocalTableAsync(localConnectionString, tableNameWithoutSchema);
				}

				// Each @p name in WhereSql must match a SqlParameter in the list. The store and
				// zone values are sent as typed parameters and are not spliced into the SQL text.
				var filter = new SyncFilter
				{
					WhereSql = "[StoreNumber] IN (@p0, @p1) AND [Zone] = @p2",
					Parameters = new List<Microsoft.Data.SqlClient.SqlParameter>
					{
						new Microsoft.Data.SqlClient.SqlParameter("@p0", System.Data.SqlDbType.NVarChar) { Value = "4769" },
						new Microsoft.Data.SqlClient.SqlParameter("@p1", System.Data.SqlDbType.NVarChar) { Value = "3178" },
						new Microsoft.Data.SqlClient.SqlParameter("@p2", System.Data.SqlDbType.Int) { Value = 99999 }
					}
				};

				// CloudTableName keeps the "dbo." prefix. BatchSize 10000 matches the batchSize
				// later written to the statistics row.
				var config = new CloudTableSyncConfig
				{
					CloudConnectionString = cloudConnectionString,
					LocalConnectionString = localConnectionString,
					CloudTableName = tableName,
					SourceFilter = filter,
					BatchSize = 10000,
					OnStateChanged = state => logger.LogInformation("[{TableName}] {State}", tableName, state)
				};

				// There are two failure routes. A result with Success false takes the else branch
				// below, while a thrown exception lands in the outer catch.
				var result = await syncService.SyncTableAsync(config);

				// Count rows after sync
				using (var connAfter = new Microsoft.Data.SqlClient.SqlConnection(localConnectionString))
				{
					await connAfter.OpenAsync();
					// Unlike the before-count, this count has no inner catch. A failure here
					// reaches the outer catch and is recorded as a sync failure, even after
					// SyncTableAsync succeeded.
					using var cmdAfter = new Microsoft.Data.SqlClient.SqlCommand($"SELECT COUNT(*) FROM {tableName.Replace("dbo.", "")}", connAfter);
					var countAfter = await cmdAfter.ExecuteScalarAsync();
					totalRowsAfter = Convert.ToInt64(countAfter ?? 0);

					if (result.Success)
					{
						// Calculate net rows affected
						var netChange = (int)(totalRowsAfter - totalRowsBefore);

						// recordsProcessed comes from the sync result, while the inserted and
						// deleted figures come from the row counts. The two can therefore differ.
						await SyncStatisticsManager.RecordSyncSuccessAsync(
							connectionString: localConnectionString,
							syncId: syncId,
							recordsInserted: netChange > 0 ? netChange : 0, // Positive = net inserts
							recordsUpdated: 0, // Can't separate from net change
							recordsDeleted: netChange < 0 ? Math.Abs(netChange) : 0, // Negative = net deletes
							recordsProcessed: result.RecordsSynced,
							totalRowsBefore: totalRowsBefore,
							totalRowsAfter: totalRowsAfter,
							maxRowVersionHex: null,
							batchCount: null,
							batchSize: 10000,
							schemaRecreated: requiresFullRefresh
						);

						logger.LogInformation("✅ Sync completed successfully: {Records:N0} records in {Duration}", result.RecordsSynced, result.Duration);

						// The format "+#;-#;0" renders the net change as "+40", "-50" or "0".
						logger.LogInformation("   Net change: {RowsBefore:N0} → {RowsAfter:N0} rows ({NetChange:+#;-#;0})", totalRowsBefore, totalRowsAfter, netChange);
					}
					else
					{
						// A null Error yields the text "Unknown error" and null errorDetails.
						await SyncStatisticsManager.RecordSyncFailureAsync(
							connectionString: localConnectionString,
							syncId: syncId,
							errorMessage: result.Error?.Message ?? "Unknown error",
							errorDetails: result.Error?.ToString()
						);

						logger.LogError("❌ Sync failed: {Error}", result.Error?.Message);
					}
				}
			}
			catch (Exception ex)
			{
				// Record failure for any unexpected errors
				await SyncStatisticsManager.RecordSyncFailureAsync(
					connectionString: localConnectionString,
					syncId: syncId,
					errorMessage: ex.Message,
					errorDetails: ex.ToString()
				);

				logger.LogError(ex, "❌ Unexpected sync error");
				// The bare throw keeps the original stack trace after the failure row has been
				// written.
				throw;
			}

			// Optional: Purge old statistics
			await SyncStatisticsManager.PurgeOldStatisticsAsync(localConnectionString);

			// Show updated sync summary
			var updatedSummary = await SyncStatisticsManager.GetTableSyncSummaryAsync(
				localConnectionString,
				tableName
			);

			if (updatedSummary is not null)
			{
				logger.LogInformation("Updated Sync Summary:\n{Summary}", updatedSummary.ToString());
			}

			logger.LogInformation("=== Example 7 Complete ===");
		}

		/// <summary>
		/// The totals come ready-made from the result's properties. Only the per-vendor table lines
		/// are built here.
		/// </summary>
		private static void DisplayMultiVendorResults(MultiVendorSyncResult result)
		{
			Console.WriteLine($"=== Multi-Vendor Sync Results ===");
			Console.WriteLine($"Total Vendors: {result.VendorResults.Count}");
			Console.WriteLine($"Total Tables: {result.TotalTableCount}");
			Console.WriteLine($"Successful Tables: {result.SuccessfulTableCount}");
			Console.WriteLine($"Failed Tables: {result.FailedTableCount}");
			Console.WriteLine($"Total Records Synced: {result.TotalRecordsSynced:N0}");
			Console.WriteLine($"Total Duration: {result.TotalDuration:g}");
			Console.WriteLine($"Overall Success: {(result.AllSuccessful ? "Yes" : "No")}");
			Console.WriteLine();

			// VendorResults is enumerated as (vendor, tableResults) pairs, and each vendor is
			// printed as a heading above its own table lines.
			foreach (var (vendor, tableResults) in result.VendorResults)
			{
				Console.WriteLine($"{vendor}:");
				foreach (var r in tableResults)
				{
					var status = r.Success ? "OK" : "FAIL";
					// Only the status word is coloured. ResetColor runs before the name is
					// written, so the rest of the line uses the default colour.
					Console.ForegroundColor = r.Success ? ConsoleColor.Green : ConsoleColor.Red;
					Console.Write($"  {status} ");
					Console.ResetColor();
					// ",-50" left-aligns the name in 50 characters, ",10" right-aligns the count
					// in 10, and ",12" right-aligns the duration.
					Console.WriteLine($"{r.TableName,-50} {r.RecordsSynced,10:N0} records  {r.Duration,12:g}");

					if (!r.Success)
					{
						Console.ForegroundColor = ConsoleColor.Red;
						Console.WriteLine($"     Error: {r.ErrorMessage}");
						Console.ResetColor();
					}
				}
				Console.WriteLine();
			}
		}

		/// <summary>
		/// Unlike the multi-vendor printer, this one computes its totals from the list itself. An
		/// empty list prints zeros throughout.
		/// </summary>
		private static void DisplayResults(List<TableSyncResult> results)
		{
			Console.WriteLine($"=== Sync Results ===");
			Console.WriteLine($"Total Tables: {results.Count}");
			Console.WriteLine($"Successful: {results.Count(r => r.Success)}");
			Console.WriteLine($"Failed: {results.Count(r => !r.Success)}");
			Console.WriteLine($"Total Records Synced: {results.Sum(r => r.RecordsSynced):N0}");
			// Durations are summed in milliseconds and converted back to a TimeSpan. For example,
			// 1.5 s plus 2.25 s gives 3.75 s, shown by "g" as 0:00:03.75. The figure is the sum of
			// per-table times, not elapsed wall time.
			Console.WriteLine($"Total Duration: {TimeSpan.FromMilliseconds(results.Sum(r => r.Duration.TotalMilliseconds)):g}");
			Console.WriteLine();

			foreach (var r in results)
			{
				var status = r.Success ? "OK" : "FAIL";
				Console.ForegroundColor = r.Success ? ConsoleColor.Green : ConsoleColor.Red;
				Console.Write($"{status} ");
				Console.ResetColor();
				Console.WriteLine($"{r.TableName,-50} {r.RecordsSynced,10:N0} records  {r.Duration,12:g}");

				if (!r.Success)
				{
					Console.ForegroundColor = ConsoleColor.Red;
					Console.WriteLine($"   Error: {r.ErrorMessage}");
					Console.ResetColor();
				}
			}
			Console.WriteLine();
		}

		private static void DisplaySingleResult(TableSyncResult result)
		{
			Console.WriteLine($"=== Result ===");
			Console.WriteLine($"Table: {result.TableName}");
			Console.WriteLine($"Success: {(result.Success ? "Yes" : "No")}");
			Console.WriteLine($"Records Synced: {result.RecordsSynced:N0}");
			Console.WriteLine($"Duration: {result.Duration}");
			// A null KeyColumns falls back to an empty collection, so the line prints with nothing
			// after the colon.
			Console.WriteLine($"Key Columns: {string.Join(", ", result.KeyColumns ?? [])}");
			Console.WriteLine($"Has Identity Key: {result.IsIdentityKey}");

			if (!result.Success)
			{
				Console.ForegroundColor = ConsoleColor.Red;
				Console.WriteLine($"Error: {result.ErrorMessage}");
				Console.ResetColor();
			}

			Console.WriteLine();
		}
	}
}
