using DevExpress.Mvvm;
using Dapper.FastCrud;
using AlveTro.Common.Enums;
using Z.BulkOperations;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AlveTro.Common.Services;
using AlveTro.Services;
using Microsoft.Extensions.Logging;
using AlveTro.Common.Models.DRAVEZA.POSLoad;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Services.Import;
using AlveTro.DataImport.Helpers;
using AlveTro.Helper;


namespace AlveTro.ViewModels {

	public partial class MainMMViewModel : ViewModelBase, IDisposable, IWhatsNewUi {

		#region Re-add Manual Catalog Items After Rebuild

		/// <summary>
		/// After a Rebuild New Catalog Items From DataXchange, re-add any manually tracked items
		/// that were removed (because they're no longer in the vendor catalog) but are still wanted.
		/// Cleans up aged, discontinued and orphaned items before re-adding.
		/// </summary>
		private async Task ReAddManualCatalogItemsAsync() {
			try {
				
				var vendorType = applicationSettingsService.SkuVendorType().ToString();

				// Order matters: aged and discontinued rows are deleted first, so they are neither
				// checked for orphans nor re-added below.
				await CleanupImportedManualCatalogItemsAsync(vendorType);
				await CleanupDiscontinuedManualCatalogItemsAsync(vendorType);

				// BisTrack: legacy 'ALL' rows are invalid for multi-store.
				if (applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.BisTrack) {
					var purged = await databaseService.ExecuteAsync(
						"DELETE FROM ManualCatalogItems WHERE Store = 'ALL' AND VendorType = @VendorType",
						new { VendorType = vendorType });
					if (purged > 0) {
						logger.LogInformation("Purged {Count} Store='ALL' ManualCatalogItems (invalid for BisTrack multi-store)", purged);
					}
				}

				// Runs after the BisTrack purge. Its own queries skip Store = 'ALL', so those rows
				// are handled only by the purge above.
				await PurgeOrphanedManualCatalogItemsAsync(vendorType);

				// Query with Dapper
				var trackedItems = await databaseService.QueryAsync<CatalogAddItemSkuDetail>(
					"SELECT SKU, Store, Description FROM ManualCatalogItems WHERE VendorType = @VendorType", 
					new { VendorType = vendorType });
				// Materialised once so that Count and the per-row re-add below read the same rows
				// instead of enumerating the query again.
				trackedItems = trackedItems?.ToList();

				// A null or empty result skips the whole re-add, including the mailbox reset and
				// the label re-apply.
				if (trackedItems?.Count > 0) {
					logger.LogInformation(
						"Re-adding {Count} manually tracked catalog items after rebuild",
						trackedItems.Count);

					SetSplashScreenState("Re-adding manually tracked catalog items");

					// Reset DRAVEZAMailBox_POSLoad before re-adding so it only holds the rows
					// inserted here, not pre-existing ones.
					if (applicationSettingsService.SkuVendorType() == VendorTypeEnum.DRAVEZA && applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.Dassault) {
						// Only for DRAVEZA on Dassault; other combinations keep whatever rows the
						// mailbox table already holds.
						await databaseService.ExecuteAsync(MeltaNex.TruncateTableIfExistsSQL("DRAVEZAMailBox_POSLoad"));
					}

					// -- Bulk re-add fast path (DRAVEZA with POS main tables) --------------
					// From BulkReAddThreshold manual items on, stage into
					// [CatalogAddStaging] and insert per yard in bulk. Below the
					// threshold the per-row path is used.
					int? bulkReAdded = null;
					if (applicationSettingsService.SkuVendorType() == VendorTypeEnum.DRAVEZA
						&& applicationSettingsService.PointOfSaleSystem.UsePOSMainTable(applicationSettingsService.StoreNumber)
						&& trackedItems.Count >= BulkReAddThreshold) {
						// Staging and the enrich step read ManualCatalogItems again rather than
						// trackedItems, so both paths work from the same table content.
						bulkReAdded = await TryReAddDravezaPosMainTablesBulkAsync(vendorType);
					}

					// A null from the bulk path means it could not run, so the per-row path is
					// used. A count of zero is a real result and is not retried per row.
					int addedCount = bulkReAdded ?? await AddCatalogItemsToStore(trackedItems, true, null, null);

					logger.LogInformation(
						"Re-added {Count} manually tracked catalog items after rebuild", addedCount);

					// Re-apply catalog import labels after re-added items were re-inserted,
					// so the label survives Rebuild New Catalog Items From DataXchange. Scoped
					// to this vendor like the ManualCatalogItems re-add above.
					await ReapplyImportLabelsAsync(vendorType);
				}
			}
			catch (Exception ex) {
				// Errors are logged and swallowed, so a failed re-add never fails the rebuild that
				// called it.
				logger.LogWarning(ex, "Failed to re-add manual catalog items after rebuild");
			}
		}

		/// <summary>
		/// DRAVEZA bulk re-add. Stages every (SKU, Store) pair of the manual catalog into
		/// [CatalogAddStaging], then inserts the staged items into each yard's main table.
		///
		/// Returns the total number of rows inserted across all stores, or null
		/// if the bulk path could not run (caller falls back to per-row path).
		/// </summary>
		private async Task<int?> TryReAddDravezaPosMainTablesBulkAsync(string vendorType) {

			// All per-yard main tables, excluding the base 'mainTable' template.
			var mainTableNames = databaseService.MainTableNameList();
			// The template is removed only when other tables exist. If it is the only table, the
			// check below returns null instead of writing to it.
			if (mainTableNames.Count > 1 && mainTableNames.Contains("mainTable", StringComparer.OrdinalIgnoreCase)) {
				mainTableNames.Remove("mainTable");
			}
			// No real yard table exists, so there is nothing to bulk insert into; null sends the
			// caller to the per-row path.
			if (mainTableNames.Count == 0
				|| (mainTableNames.Count == 1 && mainTableNames[0].Equals("mainTable", StringComparison.OrdinalIgnoreCase))) {
				return null;
			}

			// Fetch the unique store list for this vendor once.
			var manualStores = (await databaseService.QueryAsync<string>(
				"SELECT DISTINCT Store FROM ManualCatalogItems WHERE VendorType = @VendorType AND Store <> 'ALL'",
				new { VendorType = vendorType }))
				?? new List<string>();

			// Stage the (SKU, Store, Label) rows per yard.
			await ResetCatalogAddStagingAsync();
			// Only yards that actually staged rows are collected here, so the insert loop does no
			// work for empty yards.
			var yardsWithItems = new List<(string mainTableName, string storeOrGroupNumber)>();
			foreach (var mainTableName in mainTableNames) {
				var storeOrGroupNumber = databaseService.GetStoreOrGroupNameFromTableName(mainTableName);
				if (string.IsNullOrEmpty(storeOrGroupNumber)) continue;
				// Stores are compared with leading zeros trimmed and case ignored. For example,
				// manual stores "007" and "7" both match a yard named "7".
				var storeTrim = StoreNumberHelper.SafeTrimLeadingZero(storeOrGroupNumber);

				// Skip yards that aren't among the manual catalog's stores.
				var yardStores = manualStores
					.Where(s => StoreNumberHelper.SafeTrimLeadingZero(s).Equals(storeTrim, StringComparison.OrdinalIgnoreCase))
					.ToList();
				// A yard whose store is not among the manual catalog's stores gets no staged rows.
				if (yardStores.Count == 0) continue;

				// Rows are staged under the yard's own store or group name, not the manual row's
				// spelling, so later joins on StoreNumber match the yard. DISTINCT collapses a SKU
				// listed under several matching store spellings, unless its ImportLabel differs
				// between them.
				var stagedForYard = await databaseService.ExecuteAsync(@"
                INSERT INTO [dbo].[CatalogAddStaging] (SKU, Store, Label)
                SELECT DISTINCT m.SKU, @Store, m.ImportLabel
                FROM ManualCatalogItems m
                WHERE m.VendorType = @VendorType AND m.Store IN @Stores",
				new { Store = storeOrGroupNumber, VendorType = vendorType, Stores = yardStores });
				if (stagedForYard > 0)
					yardsWithItems.Add((mainTableName, storeOrGroupNumber));
			}

			int totalInserted = 0;

			// Each yard has its own try block, so one failing yard does not stop the others or the
			// enrich step.
			foreach (var (mainTableName, storeOrGroupNumber) in yardsWithItems) {
				try {
					// Yards whose RSC can't be built are skipped; their items stay
					// tracked for a later re-add.
					var gate = AlveTro.Common.Services.Import.RscGate.Evaluate(
						await databaseService.GetSpecificRSCAsync(storeOrGroupNumber));
					// The staged rows of a skipped yard are left as they are. The
					// ManualCatalogItems rows remain, so a later rebuild can re-add them.
					if (!gate.CanBuild) {
						logger.LogWarning("Re-add from catalog: yard {Store} — {Detail} Its tracked items are not re-added.",
							storeOrGroupNumber, gate.Detail);
						continue;
					}
					// One INSERT ... SELECT per yard from the staged rows.
					var dravezaInserted = await InsertStagedDravezaCatalogItemsIntoYardAsync(
						mainTableName, storeOrGroupNumber, gate.FilterRsc);
					// Only yards whose insert succeeded add to the total, so the returned count
					// may be lower than the number of staged rows.
					totalInserted += dravezaInserted.Count;
					if (dravezaInserted.Count > 0)
						logger.LogInformation("Bulk re-added {Count} catalog item(s) into [{Table}] (store {Store}, RSC {Rsc})",
							dravezaInserted.Count, mainTableName, storeOrGroupNumber, gate.FilterRsc ?? "n/a");
				}
				catch (Exception ex) {
					// Per-yard failure — continue to next yard rather than abort the
					// whole bulk re-add.
					logger.LogError(ex, "Bulk re-add into [{Table}] failed", mainTableName);
				}
			}

			// Refresh vendor fields from MMVendorData for all manual catalog items
			// in the main tables.
			await EnrichDravezaPosMainTablesFromMMVendorDataAsync(null);

			return totalInserted;
		}

		/// <summary>
		/// Copies vendor fields from the MMVendorData view onto matching main-table rows. A row
		/// with no matching view row is left unchanged because of the inner join.
		/// </summary>
		private async Task EnrichDravezaPosMainTablesFromMMVendorDataAsync(
			IReadOnlyCollection<string>? skuFilter, bool fromCatalogAddStaging = false) {
			// Only for DRAVEZA with POS main tables; requires the MMVendorData view.
			if (applicationSettingsService.SkuVendorType() != VendorTypeEnum.DRAVEZA
				|| !applicationSettingsService.PointOfSaleSystem.UsePOSMainTable(applicationSettingsService.StoreNumber)) return;
			// skuFilter==null → update all manual catalog items currently in main tables
			// skuFilter==non-null → update only the given SKUs
			if (skuFilter != null && skuFilter.Count == 0) return;
			// Errors are logged and swallowed, so a failed enrich never undoes inserts that
			// already succeeded.
			try {
				int mmViewExists = await databaseService.QueryFirstOrDefaultAsync<int>(
					"SELECT CASE WHEN OBJECT_ID('MMVendorData', 'V') IS NOT NULL THEN 1 ELSE 0 END",
					null, 600
				);
				// The view is optional; without it the method silently does nothing.
				if (mmViewExists != 1) return;

				var vendorType = applicationSettingsService.SkuVendorType().ToString();
				// Build WHERE filter:
				//  - fromCatalogAddStaging: rows staged in [CatalogAddStaging]
				//  - skuFilter != null: a specific SKU list
				//  - else: every ManualCatalogItems row of this vendor
				string rowFilter = fromCatalogAddStaging
					? "EXISTS (SELECT 1 FROM [dbo].[CatalogAddStaging] s WHERE s.SKU = mt.SKU AND s.Store = mt.StoreNumber)"
					: (skuFilter != null
						? "mt.SKU IN (" + string.Join(",", skuFilter.Select(s => "'" + s.Replace("'", "''") + "'")) + ")"
						: "EXISTS (SELECT 1 FROM ManualCatalogItems mci WHERE mci.SKU = mt.SKU AND mci.VendorType = @VendorType)");
				// Every main table is updated, including the base 'mainTable' template the bulk
				// path skips.
				var allTableNames = databaseService.MainTableNameList();
				foreach (var tableName in allTableNames) {
					await databaseService.ExecuteAsync($@"
                    UPDATE mt SET
                        mt.[Level1]              = ISNULL(mv.Level1, 0),
                        mt.[Level2]              = ISNULL(mv.Level2, 0),
                        mt.[Level3]              = ISNULL(mv.Level3, 0),
                        mt.[Level4]              = ISNULL(mv.Level4, 0),
                        mt.[Level5]              = ISNULL(mv.Level5, 0),
                        mt.[PricingStrategy]     = COALESCE(NULLIF(mv.PricingStrategy, ''), 'X'),
                        mt.[VelocityCode]        = mv.VelocityCode,
                        mt.[Cost2]               = ISNULL(mv.Cost, 0),
                        mt.[DRAVEZA_SuggPARMargin]   = mv.DRAVEZA_SuggPARMargin,
                        mt.[DRAVEZA_Taxonomy1]       = mv.DRAVEZA_Taxonomy1,
                        mt.[DRAVEZA_Taxonomy2]       = mv.DRAVEZA_Taxonomy2,
                        mt.[DRAVEZA_Taxonomy3]       = mv.DRAVEZA_Taxonomy3,
                        mt.[DRAVEZA_Taxonomy4]       = mv.DRAVEZA_Taxonomy4,
                        mt.[DRAVEZA_Taxonomy1Desc]   = mv.DRAVEZA_Taxonomy1Desc,
                        mt.[DRAVEZA_Taxonomy2Desc]   = mv.DRAVEZA_Taxonomy2Desc,
                        mt.[DRAVEZA_Taxonomy3Desc]   = mv.DRAVEZA_Taxonomy3Desc,
                        mt.[DRAVEZA_Taxonomy4Desc]   = mv.DRAVEZA_Taxonomy4Desc,
                        mt.[OrderMultipleSKU]    = CONVERT(nvarchar, ISNULL(mv.DRAVEZA_Mult3, '')) + '|' + CONVERT(nvarchar, ISNULL(mv.DRAVEZA_Mult2, '')) + '|' + CONVERT(nvarchar, ISNULL(mv.DRAVEZA_Mult1, '')),
                        mt.[LastPriceChange]     = mv.LastPriceChange,
                        mt.[VendorOwned]         = 'VEND'
                    FROM [{tableName}] mt
                    INNER JOIN [MMVendorData] mv ON mv.SKU = mt.SKU
                    WHERE {rowFilter}",
						new { VendorType = vendorType },
						null,
						600
					);
				}
				logger.LogInformation("Updated vendor fields from MMVendorData for catalog-added SKU(s){Scope}",
					fromCatalogAddStaging ? " (staged rows)" : skuFilter != null ? $" ({skuFilter.Count} SKUs)" : " (all manual items)");
			}
			catch (Exception ex) {
				logger.LogWarning(ex, "Failed to update Level1-5 from MMVendorData for catalog-added SKUs");
			}
		}

		/// <summary>
		/// Removes ManualCatalogItems rows whose store has no main table. Runs as part of
		/// Rebuild New Catalog Items so that unmatched entries self-correct without manual cleanup.
		/// </summary>
		private async Task PurgeOrphanedManualCatalogItemsAsync(string vendorType) {
			// Errors are logged only, so the re-add still continues with the orphan rows left in
			// place.
			try {
				// Without POS main tables there is no table list to compare stores against, so
				// nothing is purged.
				if (!applicationSettingsService.PointOfSaleSystem.UsePOSMainTable(applicationSettingsService.StoreNumber)) {
					return;
				}

				// Normalize store numbers without leading zeros for comparison.
				var storesWithMainTable = new HashSet<string>(
					databaseService.MainTableNameList()
						.Select(t => databaseService.GetStoreOrGroupNameFromTableName(t))
						.Where(s => !string.IsNullOrEmpty(s))
						.Select(StoreNumberHelper.SafeTrimLeadingZero),
					StringComparer.OrdinalIgnoreCase);

				// If no store table can be resolved at all, every store would look orphaned, so
				// nothing is deleted.
				if (storesWithMainTable.Count == 0) return;

				// Distinct stores of this vendor's manual catalog items
				var allStores = await databaseService.QueryAsync<string>(
					"SELECT DISTINCT Store FROM ManualCatalogItems WHERE VendorType = @VendorType AND Store <> 'ALL'",
					new { VendorType = vendorType });

				var orphanStores = (allStores ?? new List<string>())
					.Where(s => !storesWithMainTable.Contains(StoreNumberHelper.SafeTrimLeadingZero(s)))
					.ToList();

				if (orphanStores.Count == 0) return;
				var sWhere = "WHERE VendorType = @VendorType AND Store IN @Stores";
				var purged = await databaseService.ExecuteAsync(
					$"DELETE FROM ManualCatalogItems {sWhere}",
					new { VendorType = vendorType, Stores = orphanStores });

				if (purged > 0) {
					logger.LogInformation(
						"Purged {Count} manual catalog items for store(s) with no main table: {Stores}",
						purged, string.Join(", ", orphanStores));
				}
			}
			catch (Exception ex) {
				logger.LogWarning(ex, "Failed to purge orphaned manual catalog items");
			}
		}

		/// <summary>
		/// Removes this vendor's manual catalog items created more than 7 days ago.
		/// </summary>
		private async Task CleanupImportedManualCatalogItemsAsync(string vendorType) {
			// The 7-day window uses the database server's clock (GETDATE), not the client's clock.
			try {
				var removed = await databaseService.ExecuteAsync(
					"DELETE FROM ManualCatalogItems WHERE VendorType = @VendorType AND CreateDate < DATEADD(day, -7, GETDATE())",
					new { VendorType = vendorType });

				if (removed > 0) {
					logger.LogInformation("Removed {Count} manual catalog items older than 7 days", removed);
				}
			}
			catch (Exception ex) {
				logger.LogWarning(ex, "Failed to clean up aged manual catalog items");
			}
		}

		/// <summary>
		/// Removes manual catalog entries that are no longer in the vendor catalog,
		/// so discontinued items do not keep re-adding across rebuilds.
		/// Nothing is removed while the vendor catalog holds no active rows.
		/// </summary>
		private async Task CleanupDiscontinuedManualCatalogItemsAsync(string vendorType) {
			try {
				// The DRAVEZA catalog SKUs are trimmed before comparing, while the Sybefen SKUs are
				// compared as stored.
				string? sCatalog = applicationSettingsService.SkuVendorType() switch {
					VendorTypeEnum.DRAVEZA => @"SET NOCOUNT ON; DECLARE @deleted int = 0;
                      IF EXISTS (SELECT 1 FROM DRAVEZACatalogRecords WHERE DeleteDate IS NULL)
                      BEGIN
                          IF OBJECT_ID('tempdb..#cat') IS NOT NULL DROP TABLE #cat;
                          SELECT DISTINCT LTRIM(RTRIM(SKUNum)) AS SKU INTO #cat
                              FROM DRAVEZACatalogRecords WHERE DeleteDate IS NULL;
                          CREATE CLUSTERED INDEX IX_cat ON #cat(SKU);
                          DELETE m FROM ManualCatalogItems m
                              WHERE m.VendorType = @VendorType
                                AND NOT EXISTS (SELECT 1 FROM #cat c WHERE c.SKU = m.SKU);
                          SET @deleted = @@ROWCOUNT;
                          DROP TABLE #cat;
                      END
                      SELECT @deleted;",
					VendorTypeEnum.Sybefen or VendorTypeEnum.SybefenNYSTaxableSKU => @"SET NOCOUNT ON; DECLARE @deleted int = 0;
                      IF EXISTS (SELECT 1 FROM SybefenCatalogRecords WHERE DeleteDate IS NULL)
                      BEGIN
                          IF OBJECT_ID('tempdb..#cat') IS NOT NULL DROP TABLE #cat;
                          SELECT DISTINCT SKU INTO #cat
                              FROM SybefenCatalogRecords WHERE DeleteDate IS NULL;
                          CREATE CLUSTERED INDEX IX_cat ON #cat(SKU);
                          DELETE m FROM ManualCatalogItems m
                              WHERE m.VendorType = @VendorType
                                AND NOT EXISTS (SELECT 1 FROM #cat c WHERE c.SKU = m.SKU);
                          SET @deleted = @@ROWCOUNT;
                          DROP TABLE #cat;
                      END
                      SELECT @deleted;",
					_ => null
				};
				// Vendors other than DRAVEZA and Sybefen keep all their manual items here.
				if (sCatalog == null) {
					return; // Not applicable for this vendor
				}
				// The batch ends with SELECT @deleted, so the scalar is the deleted row count, or
				// 0 when the catalog had no active rows. SET NOCOUNT ON keeps the row counts of
				// earlier statements from being returned first.
				var removed = await databaseService.ExecuteScalarAsync<int>(
					sCatalog,
					new { VendorType = vendorType }, null, 600);

				if (removed > 0) {
					logger.LogInformation("Removed {Count} discontinued manual catalog items no longer in vendor catalog", removed);
				}
			}
			catch (Exception ex) {
				logger.LogWarning(ex, "Failed to clean up discontinued manual catalog items");
			}
		}

		#endregion


		#region Add New Branded Catalog Items functionality
		
		// Helper method to add items to the DRAVEZAMailBox_POSLoad table
		private async Task<bool> AddItemsFromCatalogAsync(List<DRAVEZA_POSLoad_010_Detail> items) {
			try {
				var tableName = "DRAVEZAMailBox_POSLoad";

				// This separate connection is used only by the bulk insert. The truncate and
				// create steps run through databaseService.
				using (SqlConnection connection = new SqlConnection(connectionStringProvider.ActiveConnectionString)) {
					await connection.OpenAsync();

					// The table is emptied before the load so it holds only this batch of items.
					await databaseService.ExecuteAsync(MeltaNex.TruncateTableIfExistsSQL("DRAVEZAMailBox_POSLoad"));
					await databaseService.ExecuteAsync(MeltaNex.Create_DRAVEZAMailbox_POSLoadTable("DRAVEZAMailBox_POSLoad"));

					SetSplashScreenState("Preparing bulk insert operation...");

					using (BulkOperation<DRAVEZA_POSLoad_010_Detail> bulk = new BulkOperation<DRAVEZA_POSLoad_010_Detail>(connection)) {
						try {
							bulk.DestinationTableName = tableName;

							SetSplashScreenState($"Bulk inserting {items.Count} records...");

							// Bulk insert more efficiently than executing SQL statements repeatedly
							bulk.BulkInsert(items);

							logger.LogInformation($"Bulk Uploaded {items.Count} items to {bulk.DestinationTableName}");
							SetSplashScreenState("Bulk insert completed successfully.");

							// True only after the bulk insert returns. Every failure path falls
							// through to return false.
							return true;
						}
						catch (Exception ex) {
							logger.LogError(ex, "Bulk insert operation failed");
							SetSplashScreenState("Error during bulk insert operation.");
						}
					}
				}
			} catch (Exception ErrMsg) {
				logger.LogError(ErrMsg, "Bulk insert operation failed");
				SetSplashScreenState(ErrMsg.Message);
			}
			return false;
		}

		/// <summary>
		/// Re-marks matching SKUs as unsubmitted, or inserts them as new. Store numbers are
		/// compared as their last four characters after left-padding with zeros; for example, "12"
		/// becomes "0012". The caller must supply whereSQL, including its WHERE keyword, because it
		/// is spliced in as raw text.
		/// </summary>
		private async Task<int> AddSkusToDRAVEZAMailboxDeleted(string tableName, string whereSQL) {
			try {
				var sSql = "MERGE DRAVEZAMailbox_DeletedItems as TARGET " +
					$"USING(SELECT * FROM[dbo].[{tableName}] {whereSQL}) as SOURCE " +
					"ON(SOURCE.SKU = TARGET.ItemNumber AND RIGHT('0000' + SOURCE.StoreNumber, 4) = RIGHT('0000' + TARGET.MemberNumber, 4)) WHEN MATCHED THEN UPDATE SET TARGET.CreateDate = GetDate(), TARGET.SubmitDate = NULL " +
					"WHEN NOT MATCHED BY TARGET THEN INSERT([MemberNumber], [ItemNumber],[CreateDate], [SubmitDate])" +
					"      VALUES      (RIGHT('0000' + SOURCE.StoreNumber, 4), SOURCE.SKU, GetDate(),NULL);";
				// Returns the number of rows merged. Any error yields 0, the same value as when
				// nothing matched.
				return await databaseService.ExecuteAsync(sSql);
			}
			catch (Exception) {
			}
			return 0;
		}

		/// <summary>
		/// Ensures one unsubmitted deleted-item row exists for this SKU and store. Returns false
		/// only when a database call throws.
		/// </summary>
		private async Task<bool> AddSkuToDRAVEZAMailboxDeleted(string sku, string storeNumber) {
			try {
				var deletedItems = (await databaseService.FindAsync<DRAVEZAMailBox_DeletedItems>(x => x
					.Where($"RIGHT('0000' + MemberNumber, 4) = RIGHT('0000' + @StoreNumber, 4) AND ItemNumber = @Sku")
					.WithParameters(new { StoreNumber = storeNumber, Sku = sku }))
				)?.FirstOrDefault()
				;

				// New rows store the padded member number; lookups compare the last four
				// characters of both sides.
				if (deletedItems == null) {
					deletedItems = new DRAVEZAMailBox_DeletedItems() {
						CreateDate = DateTime.Now,
						ItemNumber = sku,
						MemberNumber = DRAVEZA.PaddedMemberNumber(storeNumber),
						SubmitDate = null,
					};
					await databaseService.InsertAsync<DRAVEZAMailBox_DeletedItems>(deletedItems);
				}
				else {
					// Only update if SubmitDate is not null (if it is null then it makes no difference to leave CreateDate, or update it)
					if (deletedItems.SubmitDate != null) {
						deletedItems.CreateDate = DateTime.Now;
						deletedItems.SubmitDate = null;
						await databaseService.UpdateAsync<DRAVEZAMailBox_DeletedItems>(deletedItems);
					}
				}
				return true;
			}
			catch (Exception) {
			}

			return false;
		}

		private async Task DRAVEZAMailboxBatch_Delete(DRAVEZAMailBox_ExportBatchViewModel batch) {
			// A null batch only shows a message and nothing is deleted.
			if (batch == null) {
				MessageBoxService.ShowMessage("No Batch Selected");
			}
			else {
				var eb = await databaseService.QueryFirstOrDefaultAsync<DRAVEZAMailBox_ExportBatch>($"SELECT * FROM [DRAVEZAMailBox_ExportBatch] WHERE ID = {batch.ID}");

				if (eb != null) {
					var iItemCount = await databaseService.QueryFirstOrDefaultAsync<int>($"SELECT COUNT(*) FROM [DRAVEZAMailBox_ExportBatchDetails] WHERE DRAVEZAMailBox_ExportBatch_ID = {batch.ID}");
					if (MessageBoxService.ShowMessage($"Are you sure you want to delete this Batch?\n\n\tDescription: '{eb.Description}'\n\tItem Count: {iItemCount}", "Confirm Batch Deletion", MessageButton.YesNo, MessageIcon.Question) == MessageResult.Yes) {
						// Detail rows are deleted before their parent batch row. The two deletes
						// are not in one transaction.
						await databaseService.ExecuteAsync($"DELETE FROM [DRAVEZAMailBox_ExportBatchDetails] WHERE DRAVEZAMailBox_ExportBatch_ID = {batch.ID}");
						await databaseService.ExecuteAsync($"DELETE FROM [DRAVEZAMailBox_ExportBatch] WHERE ID = {batch.ID}");
						MessageBoxService.ShowMessage("Batch Deleted!");
					}
				}
			}
		}
		#endregion
	}
}
