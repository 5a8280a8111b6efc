/*
 * Builds, tracks and uploads price-change export batches for member mailboxes.
 * CreateDIBMMailboxBatchAsync groups main-table rows by store number and maps each store to a
 * member number. For each store it inserts a header row in DRAVEZAMailBox_ExportBatch and
 * bulk-merges the store's rows as details. SubmitItemsToMailboxAsync writes a data file with
 * header, vendor header, one D01 record per distinct item and a trailer, then zips it and uploads
 * it by FTPS. SubmitBatchToMailboxUploadCompletedAsync copies the batch's future prices into the
 * named main table, marks the batch finalized and clears the future prices that were applied.
 * Batch status runs 0 (created), 1 (printed), 2 (uploaded); BatchPrinted and DRAVEZABatchFinalized
 * only ever raise it, while GetBatchViewModelsAsync recomputes it from the print and upload dates.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using AlveTro.Common;
using AlveTro.Common.Enums;
using AlveTro.Common.Helper;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Models.DRAVEZA;
using AlveTro.Common.Models.EntitiesOld;
using AlveTro.Common.Services;
using AlveTro.Helper;
using AlveTro.Services.ConfigurationServices;
using AlveTro.ViewModels;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace AlveTro.Services
{
	/// <summary>
	/// Service behind IDIBMailboxBatchService. It keeps no state between calls beyond its injected
	/// services, so each method reads what it needs from the database.
	/// </summary>
	public class DRAVEZAMailboxBatchService : IDIBMailboxBatchService
	{
		private readonly ILogger<DRAVEZAMailboxBatchService> logger;
		private readonly DatabaseService databaseService;
		private readonly IGlobalFileConfigService globalFileConfigService;
		private readonly IConnectionStringProvider connectionStringProvider;
		/// <summary>
		/// Supplies the list of mailbox connections used for member lookup and the root folder that
		/// holds the member mailbox folders.
		/// </summary>
		private readonly IDIBMailboxService dravezaMailboxService;
		/// <summary>
		/// Creates a fresh FTP helper for each upload. That helper is disposed when the upload
		/// attempt ends.
		/// </summary>
		private readonly AlveTro.Ftp.FTPHelperSync2FactoryDelegate fTPHelperSync2Factory;
		private readonly ApplicationSettingsService applicationSettingsService;

		public DRAVEZAMailboxBatchService(ILogger<DRAVEZAMailboxBatchService> logger, DatabaseService databaseService, IGlobalFileConfigService globalFileConfigService, IConnectionStringProvider connectionStringProvider, IDIBMailboxService draveZaMailboxService, AlveTro.Ftp.FTPHelperSync2FactoryDelegate fTPHelperSync2Factory, ApplicationSettingsService applicationSettingsService)
		{
			this.applicationSettingsService = applicationSettingsService;
			this.fTPHelperSync2Factory = fTPHelperSync2Factory;
			this.connectionStringProvider = connectionStringProvider;
			this.globalFileConfigService = globalFileConfigService;
			this.logger = logger;
			this.databaseService = databaseService;
			this.dravezaMailboxService = draveZaMailboxService;
		}

		/// <summary>
		/// Loads the batch by ID and raises its status to 1 unless it is already higher, so a
		/// status of 2 stays 2. PrintDate is stamped on every call. Returns false when no row
		/// exists or when any exception occurs, and the exception is swallowed.
		/// </summary>
		public async Task<bool> BatchPrinted(int ID)
		{
			try
			{
				var mailbox = await databaseService.QueryFirstOrDefaultAsync<DRAVEZAMailBox_ExportBatch>("SELECT * FROM [DRAVEZAMailBox_ExportBatch] WHERE ID = " + ID + "", commandTimeout: 600);
				if (mailbox != null)
				{
					int newStatus = 1;
					if (mailbox.BatchStatus < newStatus) mailbox.BatchStatus = newStatus;
					mailbox.PrintDate = DateTime.Now;
					await databaseService.UpdateAsync(mailbox);
					return true;	
				}
			}
			catch (Exception ex)
			{
			}
			return false;
		}

		public async Task<DRAVEZACreateBatchResultModel> CreateDIBMMailboxBatchAsync(ObservableCollection<mainTable> mainTableItems, string batchDescription)
		{
			// Header rows left without detail rows by earlier runs are removed before any new ones
			// are added.
			await DeleteEmptyBatches();

			DRAVEZACreateBatchResultModel result = new DRAVEZACreateBatchResultModel();

			if ((mainTableItems == null) || (mainTableItems.Count == 0))
			{
				result.ProcessingLog.AppendLine($"No Items to Export");
				result.Exception = new Exception("No Items to Export");
				return result;
			}

			// At least one row must have a nonzero future price that differs from its current
			// price, or nothing is created. A future price of 0 counts as no pending change. Once
			// this check passes, every row of each store is exported, changed or not.
			if (!mainTableItems.Any(x => (x.FuturePrice != 0) && (x.FuturePrice != x.CurrentPrice)))
			{
				result.ProcessingLog.AppendLine($"No Changes");
				result.Exception = new Exception("No Changes");
				return result;
			}

			result.SuccessfullItemCount = 0;


			var mailboxList = await dravezaMailboxService.GetDRAVEZAMailBoxDataModelsAsync();

			// One batch is built for each distinct store number in the input.
			List<string> posStoreNumbers = mainTableItems.Select(x => x.StoreNumber).Distinct().ToList();

			//Iterate through all POS Store Mailboxes that are to be upated
			foreach (var posStoreNumber in posStoreNumbers)
			{
				string memberNumber = string.Empty;

				// Member lookup runs in this order: first a mailbox connection whose
				// POSStoreNumber matches, ignoring case. If there is none and exactly one
				// connection exists, that one is used. Otherwise the member number comes from the
				// STOREMATCHUP settings list.
				var DRAVEZAMailboxConnection = mailboxList.Where(x => x.POSStoreNumber.Equals(posStoreNumber, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
				if (DRAVEZAMailboxConnection != null)
				{
					memberNumber = DRAVEZAMailboxConnection.MemberNumber;
					logger.LogInformation("Creating Batch for POS Store # " + posStoreNumber + " using Member Number " + memberNumber);
				}
				else if (mailboxList.Count == 1)
				{
					//There is Only 1 Mailbox Connection, so we will have to use it
					memberNumber = mailboxList.First().MemberNumber;
					logger.LogInformation("Creating Batch for POS Store # " + posStoreNumber + " using Member Number " + memberNumber);
				}
				else
				{
					//try to Load from File
					var storeNumberMemberNumberMatches = await globalFileConfigService.GetKeyValuePairListAsync("SETTINGS", "STOREMATCHUP", 0);;
					if (storeNumberMemberNumberMatches != null)
					{
						// In STOREMATCHUP the value holds the store number and the key holds the
						// member number. If no entry matches, memberNumber stays empty.
						var storeMatchup = storeNumberMemberNumberMatches.Where(x => x.Value.Equals(posStoreNumber, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();

						try
						{
							if (!string.IsNullOrEmpty(storeMatchup.Key))
							{
								memberNumber = storeMatchup.Key;
							}
						}
						catch (Exception ex)
						{
						}
					}

					// An unresolved store ends the whole run at once. Batches already inserted for
					// earlier stores stay in the database and are listed in BatchesCreated, so a
					// caller can remove them with DeleteBatchesCreatedAsync.
					if (string.IsNullOrEmpty(memberNumber))
					{
						logger.LogWarning("Creating Batch for Store Number " + posStoreNumber);
						var ex = new Exception("No POSStore/Member Number MatchUp for Pos Store " + posStoreNumber);
						result.ProcessingLog.AppendLine($"POSStore/Member Number Conversion Error: for PosStore# {posStoreNumber}\n\t{ex.Message}");
						result.Exception = ex;
						return result;
					}
				}

				if (!string.IsNullOrEmpty(memberNumber))
				{
					// A member number containing "XX" in any case is skipped without a batch or a
					// log entry.
					if (!memberNumber.Contains("XX", StringComparison.OrdinalIgnoreCase))
					{
						// Description is the member number joined to the caller's text with a
						// dash; for example, member 01234 with "Spring" gives "01234-Spring".
						var dravezaExportBatch = new DRAVEZAMailBox_ExportBatch
						{
							BatchStatus = 0,
							Description = memberNumber + "-" + batchDescription,
							CreateDate = DateTime.Now,
							MemberNumber = memberNumber,
							StoreNumber = posStoreNumber,
						};
						// The insert must come first so that dravezaExportBatch.ID is set before the
						// detail rows reference it.
						await databaseService.InsertAsync(dravezaExportBatch);

						// Each new ID is recorded so that the caller can roll back every batch
						// created in this run.
						result.BatchesCreated.Add(dravezaExportBatch.ID);
						logger.LogInformation($"{MethodHelper.FullMethodName(System.Reflection.MethodBase.GetCurrentMethod())} Created DRAVEZAMailBox_ExportBatch {dravezaExportBatch.ID}");

						List<DRAVEZAMailBox_ExportBatchDetails> batchDetails = [];

						//Use Bulk upload to speed this puppy up!
						foreach (var item in mainTableItems.Where(x => x.StoreNumber.Equals(posStoreNumber, StringComparison.OrdinalIgnoreCase)).ToList())
						{
							var details = new DRAVEZAMailBox_ExportBatchDetails
							{
								DRAVEZAMailBox_ExportBatch_ID = dravezaExportBatch.ID,
								ItemNumber = item.SKU,
								Description = item.Description ?? string.Empty,
							};

							// When CurrentPrice is null, the detail keeps its default current
							// price. A future price above 0 is kept. A zero, negative or null
							// future price falls back to the current price, so for current 4.99
							// and future 0 the detail carries 4.99 for both.
							if (item.CurrentPrice != null) details.CurrentPrice = (decimal)item.CurrentPrice;
							if (item.FuturePrice != null)
							{
								if (item.FuturePrice > 0)
								{
									details.FuturePrice = (decimal)item.FuturePrice;
								}
								else
								{
									details.FuturePrice = details.CurrentPrice;
								}
							}
							else
							{
								details.FuturePrice = details.CurrentPrice;
							}


							batchDetails.Add(details);
						}

						try
						{
							// The bulk operation works on its own SqlConnection, opened from the
							// active connection string rather than going through databaseService.
							using (SqlConnection connection = new SqlConnection(connectionStringProvider.ActiveConnectionString))
							{
								await connection.OpenAsync();

								using (var bulk = new Z.BulkOperations.BulkOperation<DRAVEZAMailBox_ExportBatchDetails>(connection))
								{
									try
									{
										bulk.DestinationTableName = "DRAVEZAMailBox_ExportBatchDetails";
										bulk.AllowDuplicateKeys = true;
										// A failure here is logged and stored in result.Exception,
										// and the loop goes on to the next store. This differs
										// from a missing member match, which returns at once.
										await bulk.BulkMergeAsync(batchDetails);
										logger.LogInformation($"Bulk Uploaded {batchDetails.Count} Skus to DRAVEZAMailBox_ExportBatchDetails");
										result.SuccessfullItemCount = result.SuccessfullItemCount + batchDetails.Count;

										//update count in the member Number dictionary
										result.MemberNumberItemCountDictionary.TryGetValue(memberNumber, out var value);
										result.MemberNumberItemCountDictionary[memberNumber] = value + batchDetails.Count;
									}
									catch (Exception ex)
									{
										result.ProcessingLog.AppendLine($"Bulk Upload Exception for Member# {memberNumber}\n\t{ex.Message}");
										logger.LogError(ex, MethodHelper.FullMethodName(System.Reflection.MethodBase.GetCurrentMethod()));
										result.Exception = ex;
									}
								}
							}
						}
						catch (Exception ex)
						{
							result.ProcessingLog.AppendLine($"Bulk Upload Exception for Member# {memberNumber}\n\t{ex.Message}");
							logger.LogError(ex, ex.Message);
							result.Exception = ex;
						}
					}
				}

			}
			return result;
		}

		/// <summary>
		/// Applies an uploaded batch to the main table named by mainTableName. Returns false when
		/// the batch is missing or when any exception occurs, and the exception is logged.
		/// </summary>
		public async Task<bool> SubmitBatchToMailboxUploadCompletedAsync(int BatchId, string mainTableName)
		{
			try
			{
				logger.LogInformation("Begin Submit Batch Completed Processing");

				var batch = await databaseService.QueryFirstOrDefaultAsync<DRAVEZAMailBox_ExportBatch>("SELECT * FROM [DRAVEZAMailBox_ExportBatch] WHERE ID = " + BatchId + "", commandTimeout: 600);
				if (batch != null)
				{
					// This count is used only in the success log line.
					int exportBatchCount = await databaseService.QueryFirstOrDefaultAsync<int>($"SELECT COUNT(*) FROM [DRAVEZAMailBox_ExportBatchDetails] WHERE DRAVEZAMailBox_ExportBatch_ID = {batch.ID}", commandTimeout: 600);
					// Sets each matching main-table row's CurrentPrice to the batch's FuturePrice.
					// Rows match on SKU and on store and member numbers, both left-padded with
					// zeros and cut to five characters, so store "42" and member "00042" both
					// become "00042". The table name is bracket-quoted, with any "]" doubled.
					var sql = "UPDATE m\r\nSET \r\n    m.CurrentPrice = b.FuturePrice,\r\n    m.LastPriceChange = GETDATE(),\r\n    m.LastUpdate = GETDATE()\r\nFROM [" + mainTableName?.Replace("]", "]]") + "] m\r\nINNER JOIN (\r\n    SELECT \r\n        RIGHT('00000' + eb.MemberNumber, 5) AS MemberNumber,\r\n        ebd.ItemNumber,\r\n        ebd.FuturePrice\r\n    FROM DRAVEZAMailBox_ExportBatchDetails ebd\r\n    INNER JOIN DRAVEZAMailBox_ExportBatch eb ON ebd.DRAVEZAMailBox_ExportBatch_ID = eb.ID\r\n    WHERE eb.ID = @BatchId\r\n) b ON RIGHT('00000' + m.StoreNumber, 5) = b.MemberNumber\r\n    AND m.SKU = b.ItemNumber";
					await databaseService.ExecuteAsync(sql, new { BatchId }, commandTimeout: 300);
					// The status moves to 2 between the two updates. Its result is not checked,
					// and its own errors are swallowed inside it.
					await DRAVEZABatchFinalized(batch.ID);
					// Clears FuturePrice only where it now equals the newly applied CurrentPrice.
					// A row whose future price was changed after the batch was created therefore
					// keeps that newer value.
					var sql2 = "UPDATE m\r\nSET \r\n    m.FuturePrice  = 0\r\nFROM [" + mainTableName?.Replace("]", "]]") + "] m\r\nINNER JOIN (\r\n    SELECT \r\n        RIGHT('00000' + eb.MemberNumber, 5) AS MemberNumber,\r\n        ebd.ItemNumber,\r\n        ebd.FuturePrice\r\n    FROM DRAVEZAMailBox_ExportBatchDetails ebd\r\n    INNER JOIN DRAVEZAMailBox_ExportBatch eb ON ebd.DRAVEZAMailBox_ExportBatch_ID = eb.ID\r\n    WHERE eb.ID = @BatchId\r\n) b ON RIGHT('00000' + m.StoreNumber, 5) = b.MemberNumber\r\n    AND m.SKU = b.ItemNumber and m.FuturePrice = m.CurrentPrice";
					await databaseService.ExecuteAsync(sql2, new { BatchId }, commandTimeout: 300);
					logger.LogInformation($"   Batch '{batch.Description}' with {exportBatchCount} Items was SUCCESSFULLY Uploaded and Processed");
					// Records the current short date string as the last finalize time.
					await applicationSettingsService.SetValueAsync(ApplicationSettingKey.DRAVEZAMailboxBatch_Finalized, DateTime.Now.ToShortDateString());
					logger.LogInformation($"  Set DRAVEZAMailboxBatch_Finalized to {DateTime.Now:d}");
					return true;
				}
			}
			catch (Exception ex)
			{
				logger.LogError(ex, MethodHelper.FullMethodName(System.Reflection.MethodBase.GetCurrentMethod()));
			}

			return false;
		}

		/// <summary>
		/// Builds the mailbox file from items, zips it and uploads it to the given mailbox
		/// connection. Any failure is returned as a failed Result rather than thrown.
		/// </summary>
		public async Task<Result<DIBFTPUploadResult>> SubmitItemsToMailboxAsync(List<DRAVEZAMailboxExportDataModel> items, DRAVEZAMailboxConnection mailbox, Action<string> SetSplashScreenState, Action<SetSplashScreenProgressEventArgs> SetSplashScreenProgress)
		{
			try
			{
				// The delay of 0 completes at once, so the rest of the method runs synchronously
				// on the caller's thread.
				await Task.Delay(0);

				//Make Sure the Member's folder exists.
				var mailboxPath = Path.Combine(dravezaMailboxService.MailboxFilePath, mailbox.MemberNumber);
				if (Directory.Exists(mailboxPath) == false)
				{
					Directory.CreateDirectory(mailboxPath);
				}

				//Make Sure the Member's RTLINV folder exists.
				string rtlInvPath = Path.Combine(mailboxPath, "RTLINV");
				if (Directory.Exists(rtlInvPath) == false)
				{
					Directory.CreateDirectory(rtlInvPath);
				}

				DirectoryPermissionsHelper.GrantDirectoryPermissions(rtlInvPath);

				// A readable log of the batch changes is written before the upload file.
				ExportBatchChangesToLog(items);

				//Write out the Price Change File
				var dataFilePath = Path.Combine(rtlInvPath, "RTL_INV_010data");
				// Any earlier data file is overwritten.
				using (var file = new StreamWriter(dataFilePath, false))
				{
					//Write out mailbox header
					var now = DateTime.Now;
					var headerRecord = new FileHeaderInformation(mailbox.MemberNumber, now, AlveTroVersionSettings.ProgramVersionSemVer).ToString();
					if (!string.IsNullOrEmpty(headerRecord))
					{
						file.WriteLine(headerRecord);
					}

					var vendorHeaderRecord = new VendorHeaderInformation().ToString();
					if (!string.IsNullOrEmpty(vendorHeaderRecord))
					{
						file.WriteLine(vendorHeaderRecord);
					}


					//Write out the Record
					int recordCount = 0;
					// Only the first occurrence of each ItemNumber is written; later duplicates
					// are logged and skipped.
					List<string> processedItemNumbers = [];
					foreach (var item in items)
					{
						if (!processedItemNumbers.Contains(item.ItemNumber))
						{
							processedItemNumbers.Add(item.ItemNumber);
							// An item with Deleted equal to 1 is sent as "D"; any other value is
							// sent as "U".
							var action = item.Deleted == 1 ? "D" : "U";
							string location = string.Empty;
							// A future price of 0 falls back to the current price. Location comes
							// from Location first, then from PersonalSku, and otherwise stays
							// empty.
							decimal price = item.FuturePrice == 0 ? item.CurrentPrice : item.FuturePrice;
							if (!string.IsNullOrEmpty(item.Location))
							{
								location = item.Location;
							}
							else if (!string.IsNullOrEmpty(item.PersonalSku))
							{
								location = item.PersonalSku;
							}

							var d01 = new RetailInventoryMaintenanceItem_D01(mailbox.MemberNumber, item.ItemNumber, action, location, price).ToString();

							if (!string.IsNullOrEmpty(d01))
							{
								// recordCount counts only the D01 records actually written, so
								// skipped duplicates and empty records do not count.
								recordCount++;
								file.WriteLine(d01);
							}
						}
						else
						{
							logger.LogWarning("  Duplicate SKU Skipped: " + item.ItemNumber);
						}
					}

					// The trailer count is recordCount plus 3, whether or not the header lines
					// were written; for example, 10 records give 13.
					var trailerHeaderRecord = new FileTrailerInformation(mailbox.MemberNumber, now, recordCount + 3).ToString();
					if (!string.IsNullOrEmpty(trailerHeaderRecord))
					{
						file.WriteLine(trailerHeaderRecord);
					}

					// The file is closed here because zipping happens inside this using block, and
					// the data file must be complete and released before it is archived.
					file.Close();

					//Create a Zip file that will contain the data file.
					var zipPath = Path.Combine(rtlInvPath, "RTL_INV_010");
					// The old zip is removed so the archive holds only this run's data file.
					if (File.Exists(zipPath))
					{
						AlveTro.Common.Extensions.FileExtension.TryDelete(zipPath);
					}

					ZipFileHelper.CreateArchive(zipPath, new List<string>() { dataFilePath }, null, CompressionLevel.Optimal);

					SetSplashScreenState?.Invoke("Uploading file to DRAVEZA");

					//Attempt to upload the Zip File
					var fTPHelper = fTPHelperSync2Factory(mailbox.Host, mailbox.UserName,
														  mailbox.Password, AlveTro.Ftp.FTPDirectionType.Upload,
														  mailbox.Port, SetSplashScreenState, SetSplashScreenProgress);

					try
					{
						logger.LogInformation("Uploading Mailbox File: " + zipPath);

						DIBFTPUploadResult result = null;
						// When a debugger is attached, no upload is made. A message box is shown,
						// and a result with a one-second upload time stands in for the upload; the
						// archive rename below still runs for it.
						if (Debugger.IsAttached)
						{
							System.Windows.MessageBox.Show("This is a Debug Build.  FTP Uploads are disabled.  Will ACT LIKE SUCCESS", "Debug Build", MessageBoxButton.OK, MessageBoxImage.Information);

							result = new DIBFTPUploadResult(zipPath);
							result.UploadTime = TimeSpan.FromSeconds(1);
						}
						else
						{
							// The zip goes to a remote folder named after the mailbox user name,
							// for example "/name/".
							result = fTPHelper.UploadFileFTPS(zipPath, "/" + mailbox.UserName + "/");
						}


						if (result.Success == true)
						{
							//After a successful upload we want to move the RTL_INV_010Data file out so we can see  it later if we ever need to
							//We need to rename it with the upload date time on it
							if (File.Exists(dataFilePath))
							{
								// The archived name uses the timestamp taken when the header was
								// written, in the pattern RTL_INV_<member>_yyyyMMdd-HHmmss. A file
								// already at that path is deleted first so the move can succeed.
								var newArchivedName = $"RTL_INV_{mailbox.MemberNumber}_{now:yyyyMMdd-HHmmss}";
								var newArchivedPath = Path.Combine(rtlInvPath, newArchivedName);
								if (File.Exists(newArchivedPath))
								{
									AlveTro.Common.Extensions.FileExtension.TryDelete(newArchivedPath);
								}

								logger.LogInformation("  Moving " + dataFilePath + " to " + newArchivedPath);
								File.Move(dataFilePath, newArchivedPath);
							}

							return Result<DIBFTPUploadResult>.Success(result);
						}
						else
						{
							// The helper's own exception is preferred; a generic one is used when
							// the helper has none.
							Exception ex = fTPHelper?.Exception;
							if (ex == null)
							{
								ex = new Exception("Error uploading File via FTP");
							}

							return Result<DIBFTPUploadResult>.Failure(ex);
						}
					}
					catch (Exception ex)
					{
						return Result<DIBFTPUploadResult>.Failure(ex);
					}
					finally
					{
						// The FTP helper is disposed on success, on failure and when an exception
						// is thrown.
						fTPHelper?.Dispose();
					}
				}
			}
			catch (Exception ex)
			{
				// Catches folder, permission, file-writing and zip errors that occur outside the
				// upload block.
				return Result<DIBFTPUploadResult>.Failure(ex);
			}
		}

		/// <summary>
		/// Writes a tab-separated log that lists only the rows marked IsBatchChange. Its heading
		/// gives that count against the total number of rows. A null list writes nothing.
		/// </summary>
		private void ExportBatchChangesToLog(List<DRAVEZAMailboxExportDataModel> exportItems)
		{
			if (exportItems == null)
			{
				return;
			}

			// The distinct batch IDs are joined with dashes; for example, batches 7 and 9 give the
			// file name "BatchExport[7-9].txt".
			string batchIDs = string.Join("-", exportItems.Select(x => x.BatchId).Distinct().ToList());
			var appDataPath = PathHelper.GetCommonApplicationDataLorraBexApplicationLogPath();
			var batchFilepath = Path.Combine(appDataPath, "BatchExport" + "[" + batchIDs + "]" + ".txt");
			if (File.Exists(batchFilepath))
			{
				//Delete Old file
				AlveTro.Common.Extensions.FileExtension.TryDelete(batchFilepath);
			}

			using (var file = new StreamWriter(batchFilepath, false))
			{
				var batchChanges = exportItems.Where(x => x.IsBatchChange).ToList();
				file.WriteLine($"Exporting {batchChanges.Count} Changes of {exportItems.Count} Records");

				file.WriteLine("Batch\tMemberNumber\tItemNumber\tCurrentPrice\tFuturePrice");
				foreach (var item in batchChanges)
				{
					file.WriteLine($"{item.BatchId}\t{item.MemberNumber}\t{item.ItemNumber}\t{item.CurrentPrice}\t{item.FuturePrice}");
				}
			}

			//Delete old files
			DirectoryHelper.GetNewestFiles(appDataPath, "BatchExport*.txt", 5, true);
		}

		/// <summary>
		/// Deletes each listed batch, details first and then its header, in one command per batch.
		/// A null or empty list does nothing.
		/// </summary>
		public async Task DeleteBatchesCreatedAsync(List<int> batchesCreated)
		{
			if (batchesCreated != null)
			{
				if (batchesCreated.Count > 0)
				{
					foreach (var batchId in batchesCreated)
					{
						//Deletes all the batch files
						var sql =
							$"DELETE FROM [DRAVEZAMailBox_ExportBatchDetails] WHERE DRAVEZAMailBox_ExportBatch_ID = {batchId}; " +
							$"DELETE FROM [DRAVEZAMailBox_ExportBatch] WHERE ID = {batchId};";
						await databaseService.ExecuteAsync(sql, commandTimeout: 300);
					}
				}
			}
		}

		public async System.Threading.Tasks.Task DeleteEmptyBatches()
		{
			// The left join with the IS NULL test picks out header rows that have no detail rows
			// at all.
			string sql = "DELETE FROM DRAVEZAMailBox_ExportBatch FROM DRAVEZAMailBox_ExportBatch LEFT OUTER JOIN DRAVEZAMailBox_ExportBatchDetails ON DRAVEZAMailBox_ExportBatch.ID = DRAVEZAMailBox_ExportBatchDetails.DRAVEZAMailBox_ExportBatch_ID WHERE(DRAVEZAMailBox_ExportBatchDetails.ID IS NULL)";
			await databaseService.ExecuteAsync(sql, commandTimeout: 300);
		}

		/// <summary>
		/// Same pattern as BatchPrinted, with status 2 and UploadToMailboxDate. Errors are
		/// swallowed and return false.
		/// </summary>
		public async Task<bool> DRAVEZABatchFinalized(int ID)
		{
			try
			{
				var mailbox = await databaseService.QueryFirstOrDefaultAsync<DRAVEZAMailBox_ExportBatch>("SELECT * FROM [DRAVEZAMailBox_ExportBatch] WHERE ID = " + ID + "", commandTimeout: 600);
				if (mailbox != null)
				{
					int newStatus = 2;
					if (mailbox.BatchStatus < newStatus) mailbox.BatchStatus = newStatus;
					mailbox.UploadToMailboxDate = DateTime.Now;
					await databaseService.UpdateAsync(mailbox);
					return true;
				}
			}
			catch (Exception ex)
			{
			}
			return false;
		}

		public async Task<List<DRAVEZAMailBox_ExportBatchDetails>> GetBatchDetailsAsync(int DRAVEZAMailBox_ExportBatch_ID)
		{
			// Details are sorted by ItemNumber, and a null query result becomes an empty list.
			return await databaseService.QueryAsync<DRAVEZAMailBox_ExportBatchDetails>($"SELECT * FROM [DRAVEZAMailBox_ExportBatchDetails] WHERE DRAVEZAMailBox_ExportBatch_ID = {DRAVEZAMailBox_ExportBatch_ID} ORDER BY ItemNumber", commandTimeout: 600) ?? new List<DRAVEZAMailBox_ExportBatchDetails>();
		}

		public async Task<List<DRAVEZAMailBox_ExportBatchViewModel>> GetBatchViewModelsAsync()
		{
			var storeNumber = applicationSettingsService.StoreNumber;

			// The inner join hides batches that have no details. Size is the detail count, and a
			// null StoreNumber shows as this application's own store number.
			string sql = "SELECT DRAVEZAMailBox_ExportBatch.ID, DRAVEZAMailBox_ExportBatch.MemberNumber, ISNULL(DRAVEZAMailBox_ExportBatch.StoreNumber, @StoreNumber) as StoreNumber, DRAVEZAMailBox_ExportBatch.Description, DRAVEZAMailBox_ExportBatch.CreateDate, DRAVEZAMailBox_ExportBatch.BatchStatus, "
				  + "DRAVEZAMailBox_ExportBatch.UploadToMailboxDate, DRAVEZAMailBox_ExportBatch.PrintDate, COUNT(DRAVEZAMailBox_ExportBatchDetails.ItemNumber) AS Size "
				  + "FROM DRAVEZAMailBox_ExportBatch INNER JOIN DRAVEZAMailBox_ExportBatchDetails ON DRAVEZAMailBox_ExportBatch.ID = DRAVEZAMailBox_ExportBatchDetails.DRAVEZAMailBox_ExportBatch_ID "
				  + "GROUP BY DRAVEZAMailBox_ExportBatch.ID, DRAVEZAMailBox_ExportBatch.MemberNumber, DRAVEZAMailBox_ExportBatch.StoreNumber, DRAVEZAMailBox_ExportBatch.Description, DRAVEZAMailBox_ExportBatch.CreateDate, DRAVEZAMailBox_ExportBatch.BatchStatus, "
				  + "DRAVEZAMailBox_ExportBatch.UploadToMailboxDate, DRAVEZAMailBox_ExportBatch.PrintDate ORDER BY DRAVEZAMailBox_ExportBatch.CreateDate DESC";

			List<DRAVEZAMailBox_ExportBatchViewModel> models = [];

			var results = await databaseService.QueryAsync<DRAVEZAMailBox_ExportBatchViewModel>(sql, new { StoreNumber = storeNumber }, 600) ?? new List<DRAVEZAMailBox_ExportBatchViewModel>();


			foreach (var result in results)
			{
				bool updateDb = false;
				// Status is derived from the dates: an upload date gives 2, otherwise a print date
				// gives 1, otherwise 0. For example, a row stored as 0 with PrintDate set becomes
				// 1. Any mismatch is written back by reloading the full batch row and updating it.
				if (result.UploadToMailboxDate.HasValue)
				{
					if (result.BatchStatus != 2)
					{
						result.BatchStatus = 2;
						updateDb = true;
					}
				}
				else if (result.PrintDate.HasValue)
				{
					if (result.BatchStatus != 1)
					{
						result.BatchStatus = 1;
						updateDb = true;
					}
				}
				else if (result.BatchStatus != 0)
				{
					result.BatchStatus = 0;
					updateDb = true;
				}

				if (updateDb)
				{
					var batch = await databaseService.QueryFirstOrDefaultAsync<DRAVEZAMailBox_ExportBatch>($"SELECT * FROM DRAVEZAMailBox_ExportBatch WHERE ID = {result.ID}", commandTimeout: 600);
					if (batch != null)
					{
						batch.BatchStatus = result.BatchStatus;
						await databaseService.UpdateAsync(batch);
					}
				}

				// Size is copied separately onto the model built by Create.
				var model = DRAVEZAMailBox_ExportBatchViewModel.Create(result.DRAVEZAMailBox_ExportBatch);
				model.Size = result.Size;
				models.Add(model);
			}

			return models;
		}

    }
}
