/*
 * Copies rows from a remote BisTrack SQL Server into a local staging table, then runs per-store
 * scripts against that table. The calls must come in order: ReadMMDataFromServer fills
 * BisTrackServerSQLReturnData, BulkUploadDataToMMDB creates the staging table and bulk inserts
 * that list in pages, and LoadStoreTablesAsync reads the distinct Store values back from the table
 * and processes each one. Success is shared state: the constructor seeds it from settings and each
 * step overwrites it. SQL scripts are loaded from files in a folder named after the POS type, with
 * placeholder variables substituted in.
 */
using Dapper;
using AlveTro.Common.Enums;
using AlveTro.Common.Helper;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Services;
using AlveTro.DataImport.Abstractions;
using AlveTro.DataImport.DataMappings.Compiled;
using AlveTro.DataImport.Helpers;
using AlveTro.Helper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Z.BulkOperations;
using Z.Dapper.Plus;
using static Dapper.SqlMapper;

namespace AlveTro.DataImport.Services
{
	public class BisTrackSQLService : IBisTrackSQLService
	{
		/// <summary>
		/// Stays null until ReadMMDataFromServer succeeds; the bulk upload reads it without a null
		/// check.
		/// </summary>
		public List<BisTrackServerSQLReturnDataModel> BisTrackServerSQLReturnData { get; private set; }
		/// <summary>
		/// Measured from startSqlDateTime, which both the read and the upload reset when they
		/// start.
		/// </summary>
		public double ElapsedMilliseconds;
		/// <summary>
		/// Set only by BulkUploadDataToMMDB, to the number of rows actually sent.
		/// </summary>
		public int RecordsImported;
		private readonly IImportDatabaseService databaseService;
		private readonly ILogger<BisTrackSQLService> logger;
		private readonly IGlobalFileConfigService globalFileConfigService;
		public string ConnectionString { get; set; }
		private DateTime startSqlDateTime;
		private readonly IZonePricingService zonePricingService;
		private readonly ISqlScriptService sqlScriptService;
		private readonly IImportSettingsProvider applicationSettingsService;
		private readonly INetworkReachabilityService networkReachabilityService;
		/// <summary>
		/// Staging table: the bulk insert destination, the {mmTable} and {importTableName} script
		/// value, and the source of the store list.
		/// </summary>
		private readonly string bistrackBulkImportTableName = "BiztrackMMImport";
		/// <summary>
		/// Holds the outcome of whichever step ran last, so read it right after the call you care
		/// about.
		/// </summary>
		public bool Success { get; set; }

		public BisTrackSQLService(
			ILogger<BisTrackSQLService> logger,
			IGlobalFileConfigService globalFileConfigService,
			IImportDatabaseService databaseService,
			IImportSettingsProvider applicationSettingsService,
			IZonePricingService zonePricingService,
			ISqlScriptService sqlScriptService,
			INetworkReachabilityService networkReachabilityService
		)
		{
			this.networkReachabilityService = networkReachabilityService;
			this.applicationSettingsService = applicationSettingsService;
			this.logger = logger;
			this.globalFileConfigService = globalFileConfigService;
			this.sqlScriptService = sqlScriptService;
			this.zonePricingService = zonePricingService;
			this.databaseService = databaseService;

			logger.LogInformation("Begin Bistrack SQL Import");
			logger.LogInformation("POS Type: {PosType}", applicationSettingsService.PointOfSaleSystemTypeName);
			logger.LogInformation("UseBistrackDirectSQL: {UseBistrackDirectSQL}", applicationSettingsService.GetValue(ApplicationSettingKey.UseBistrackDirectSQL, false));
			logger.LogInformation("ConnectionIsValid: {ConnectionIsValid}", applicationSettingsService.GetValue(ApplicationSettingKey.ConnectionEstablished, false));
			// Falls back to an empty string when the setting is absent, and it is redacted before
			// logging.
			ConnectionString = applicationSettingsService.GetValue(ApplicationSettingKey.BisTrackConnectionString, string.Empty);
			logger.LogInformation("ConnectionString: {ConnectionString}", ConnectionStringRedactor.Redact(ConnectionString));
			// Seeds Success from the two settings flags before any import step has run.
			LoadSQLConnectionSettings();
		}
		public async Task<bool> LoadStoreTablesAsync()
		{
			// GROUP BY returns the raw Store text, so "007" and "7" come back as separate entries
			// even though both strip to "7".
			string storeCommand = $"SELECT Store FROM [{bistrackBulkImportTableName}] GROUP BY Store";
			List<string> posStoreNumberList = await databaseService.QueryAsync<string>(storeCommand, null, 600);

			List<GlobalFileConfig> StoreMatchUps = await zonePricingService.GetStoreMatchUpsAsync();

			List<string> excludeStores = databaseService.StoresToExclude;

			foreach (string posStoreNumber in posStoreNumberList)
			{
				// For example, " 0042 " trims to "0042" and strips to "42", while "000" strips to
				// "" and PadLeft restores it to "0".
				string rawStoreNumber = posStoreNumber.Trim().TrimStart('0').PadLeft(1, '0');
				StoreImportResult storeImportResult = new StoreImportResult(rawStoreNumber);

				//Check for Excluded Stores
				if (excludeStores.Contains(posStoreNumber) || excludeStores.Contains(rawStoreNumber))
				{
					// The exclusion list can hold either the raw or the stripped form; a skipped
					// store gets no tracking row and no script run.
					string _message = $"Skipping Store {posStoreNumber} because it is on the Exclusion List (Tools/Options)";
					logger.LogInformation("Skipping Store {StoreNumber} because it is on the Exclusion List (Tools/Options)", posStoreNumber);
					storeImportResult.Memo = _message;
					continue;
				}

				try
				{
					logger.LogInformation("Processing Store {StoreNumber}", rawStoreNumber);

					// The lookup and a new row both use the stripped number, so a store with
					// leading zeros is found again on later runs.
					var ipResult = await databaseService.QueryFirstOrDefaultAsync<ImportProcessing>(
						"SELECT * FROM ImportProcessing WHERE POSNAME=@PosName AND DLLName=@DllName AND POSStoreNumber=@POSStoreNumber",
						new { PosName = applicationSettingsService.PointOfSaleSystemTypeName, DllName = applicationSettingsService.PointOfSaleSystemTypeName, POSStoreNumber = rawStoreNumber },
						600);
					// On a store's first run, a tracking row is inserted so that later runs find
					// it through the lookup above.
					if (ipResult == null)
					{
						ipResult = new ImportProcessing
						{
							POSName = applicationSettingsService.PointOfSaleSystemTypeName,
							DLLName = applicationSettingsService.PointOfSaleSystemTypeName,
							POSStoreNumber = rawStoreNumber,
							CreateDate = DateTime.Now
						};

						databaseService.Insert(ipResult);
					}

					// A matchup counts as found when its Value equals either the raw or the
					// stripped store number.
					var storeMatchUp = StoreMatchUps.Where(x => x.Value == "" + posStoreNumber || x.Value == "" + rawStoreNumber).FirstOrDefault();
					if (storeMatchUp == null)
					{
						// When store manager info is in use, a missing matchup is left null and
						// processing continues without one.
						if (!databaseService.UseStoreManagerInfo)
						{
							// The new row uses the fixed key 99999 and is also added to the
							// in-memory list, so a later entry that strips to the same number
							// finds it instead of inserting again.
							storeMatchUp = new GlobalFileConfig
							{
								Section = "SETTINGS",
								Name = "STOREMATCHUP",
								Key = "99999",
								Value = rawStoreNumber
							};
							await databaseService.InsertAsync(storeMatchUp);
							StoreMatchUps.Add(storeMatchUp);
						}
					}

					// Padded form such as "00042", used only in log messages.
					string storenumber = rawStoreNumber.PadLeft(5, '0');

					// IndexOf returns the first match, giving a 1-based position for the progress
					// log.
					int currentIndex = posStoreNumberList.IndexOf(posStoreNumber) + 1;
					string baseTableName = $"{applicationSettingsService.PointOfSaleSystemTypeName}_{rawStoreNumber}";

					logger.LogInformation("Reading data for Store #{StoreNumber} [{Index} of {Total}]", storenumber, currentIndex, posStoreNumberList.Count);

					//Mark the Store Number as Complete
					string command = MeltaNex.UpdateStoresToProcessSQL();
					// StoreNumber is passed unstripped, exactly as it appears in the staging
					// table.
					await databaseService.ExecuteAsync(command, new { StoreNumber = posStoreNumber, CurrentDate = DateTime.Now, MappingName = applicationSettingsService.PointOfSaleSystemTypeName });

					//MergeResults Table
					string pos_store_Import_TableName = $"{baseTableName}_import";
					string pos_store_MergeResults_TableName = $"{baseTableName}_mergeresults";

					ipResult.BaseImportFileName = baseTableName;


					// Leftover merge and import tables from an earlier run are removed before the
					// script runs.
					await databaseService.ExecuteAsync(MeltaNex.DropTableIfExistsSQL(pos_store_MergeResults_TableName));
					logger.LogInformation("Drop if Exists {TableName}", pos_store_MergeResults_TableName);
					await databaseService.ExecuteAsync(MeltaNex.DropAllNonClusteredIndexes(pos_store_Import_TableName));
					await databaseService.ExecuteAsync(MeltaNex.DropTableIfExistsSQL(pos_store_Import_TableName));



					logger.LogInformation("    Inserting Records into Store Table for Store #{StoreNumber}.", storenumber);

					string pos_store_StoreTableName = "Store";
					// The script receives the staging table, the destination table "Store" and the
					// stripped store number.
					var variables = new List<ScriptVariable>() {
						new() { Variable = "{importTableName}", Value =  bistrackBulkImportTableName } ,
						new() { Variable = "{POStableName}", Value =  pos_store_StoreTableName } ,
						new() { Variable = "{StoreNumber}", Value =  rawStoreNumber } ,
					};


					// If the script is missing or empty, this step is skipped; the load error is
					// already logged and the store is still reported complete.
					if (TryGetBulkBistrackSql("BisTrackDirectConnnectFinalize", variables, out var bistrackInitUpdateImport))
						await databaseService.ExecuteAsync(bistrackInitUpdateImport);

					logger.LogInformation("Insert Import Data {ImportTable} into Store {StoreTable}", bistrackBulkImportTableName, pos_store_StoreTableName);
					logger.LogInformation("Drop if Exists {TableName}", pos_store_Import_TableName);
					// The per-store tables are dropped again, so none remain once a store
					// finishes.
					await databaseService.ExecuteAsync(MeltaNex.DropTableIfExistsSQL(pos_store_Import_TableName));
					logger.LogInformation("Drop if Exists {TableName}", pos_store_MergeResults_TableName);
					await databaseService.ExecuteAsync(MeltaNex.DropTableIfExistsSQL(pos_store_MergeResults_TableName));

					logger.LogInformation("    Data Import Completed for Store {StoreNumber}", posStoreNumber);
				}
				catch (SqlException sqlEx)
				{
					// SQL errors and cancellations are rethrown and stop the whole loop; any other
					// exception is logged and the loop moves on to the next store.
					logger.LogError(sqlEx, "Error buildiong MM Tables");
					storeImportResult.Exception = sqlEx;
					throw;
				}
				catch (OperationCanceledException ex)
				{

					storeImportResult.Exception = ex;
					logger.LogError(ex, "Cancelled by User!");
					throw;
				}
				catch (Exception ex)
				{
					storeImportResult.Exception = ex;
					logger.LogError(ex, "{Message}", ex.Message);
				}
			}
			// Returns true whenever the loop finishes, whatever happened to individual stores.
			return true;
		}
		public async Task<bool> BulkUploadDataToMMDB()
		{
			startSqlDateTime = DateTime.Now;
			try
			{
				var vars = new List<ScriptVariable>() { new() { Variable = "{mmTable}", Value = bistrackBulkImportTableName } };
				// If the create-table script cannot be loaded, nothing is uploaded and the method
				// reports failure.
				if (TryGetBulkBistrackSql("BisTrackDirectConnectCreateTable", vars, out var mmtable))
				{
					// Runs with a 600-second timeout; whether an existing table survives depends
					// on the script's content.
					await databaseService.ExecuteAsync(mmtable, null, null, 600);

					// The upload goes to the local import database, not to the BisTrack server
					// read earlier.
					var connectionString = databaseService.ActiveConnectionString;
					using (var sqlConnection = new SqlConnection(connectionString))
					using (var bulk = new Z.BulkOperations.BulkOperation<BisTrackServerSQLReturnDataModel>(sqlConnection))
					{
						await sqlConnection.OpenAsync();

						if (sqlConnection.State == ConnectionState.Open)
						{
							try
							{
								bulk.BatchTimeout = 60000;
								bulk.DestinationTableName = bistrackBulkImportTableName;
								bulk.BatchSize = 50000;
								bulk.BatchDelayInterval = 100;
								bulk.AllowDuplicateKeys = false;

								int pageIndex = 0;
								// For 25,000 records the size is 12,501, giving one page of 12,501
								// and one of 12,499.
								int pageSize = GetPagSize(BisTrackServerSQLReturnData.Count);
								int uploadedCount = 0;

								// Skip and Take are lazy, so Any and Count re-enumerate the list
								// each time they are called.
								var dataBlock = BisTrackServerSQLReturnData.Skip(pageIndex * pageSize).Take(pageSize);

								while (dataBlock != null && dataBlock.Any())
								{
									await bulk.BulkInsertAsync(dataBlock);
									uploadedCount += dataBlock.Count();

									// A full page means more rows may remain; a short page ends
									// the loop. For 600,000 records, 20 full pages of 30,000 are
									// followed by an empty page that ends it through Any().
									if (dataBlock.Count() == pageSize)
									{
										pageIndex++;
										dataBlock = BisTrackServerSQLReturnData.Skip(pageIndex * pageSize).Take(pageSize);
										// Pauses one second between pages.
										await Task.Delay(1000);
									}
									else
									{
										dataBlock = null;
									}
								}

								if (logger.IsEnabled(LogLevel.Information))
								{
									logger.LogInformation("Query Completed: {Time}", DateTime.Now.ToString("T"));
									logger.LogInformation("Records Read: {Count}", BisTrackServerSQLReturnData.Count);
								}

								// Success requires every record in the list to have been sent.
								Success = uploadedCount == BisTrackServerSQLReturnData.Count;
								ElapsedMilliseconds = DateTime.Now.Subtract(startSqlDateTime).TotalMilliseconds;
								RecordsImported = uploadedCount;
							}
							catch (Exception ex)
							{
								logger.LogError(ex, "SQL Processing Error");
								Success = false;
								// Waits 2.5 seconds after a failed upload before reporting
								// failure.
								await Task.Delay(2500);
							}
						}
						else
						{
							Success = false;
							logger.LogError(new Exception("SQL Connection Failed"), "SQL Connection Failed");
							RecordsImported = 0;
							// Returns early without reaching the shared return, with
							// RecordsImported reset to 0.
							return false;
						}
					}
				}
				else
				{
					Success = false;
				}
			}
			catch (Exception ex)
			{
				logger.LogError(ex, "Unable to Read MM Data from SQL Server");
				Success = false;
			}
			return Success;
		}

		public async Task<bool> ReadMMDataFromServer()
		{
			startSqlDateTime = DateTime.Now;
			try
			{
				// This script takes no variables, so null is passed.
				if (TryGetBulkBistrackSql("BisTrackDirectConnnectQueryBisTrackServer", null, out var queryBistrack))
				{
					string getStoreSQL = queryBistrack;

					// Preflight: an unreachable server fails fast instead of waiting for the command timeout.
					var reach = await networkReachabilityService.CheckSqlServerAsync(ConnectionString, 3000, CancellationToken.None);
					if (reach.IsUnreachable)
					{
						logger.LogWarning("BisTrack server {Host}:{Port} unreachable after {Elapsed}ms — not attempting to connect",
							reach.Host, reach.Port, reach.ElapsedMs);
						Success = false;
						return Success;
					}

					using (var RemoteSQLServer = new SqlConnection(ConnectionString))
					{
						logger.LogInformation("Opening Connection to: {ConnectionString}", ConnectionStringRedactor.Redact(ConnectionString));
						// Opens synchronously, after the reachability check has passed.
						RemoteSQLServer.Open();

						logger.LogInformation("Connection Successful");

						if (logger.IsEnabled(LogLevel.Information))
						{
							logger.LogInformation("Query Start: {Time}", DateTime.Now.ToString("T"));
						}

						// Buffers the whole result in memory with a 300-second command timeout; an
						// empty result still counts as success.
						var result = await RemoteSQLServer.QueryAsync<BisTrackServerSQLReturnDataModel>(getStoreSQL, commandTimeout: 300);
						BisTrackServerSQLReturnData = result.ToList();

						if (logger.IsEnabled(LogLevel.Information))
						{
							logger.LogInformation("Query Completed: {Time}", DateTime.Now.ToString("T"));
							logger.LogInformation("Records Read: {Count}", BisTrackServerSQLReturnData.Count);
						}

						Success = true;
						ElapsedMilliseconds = DateTime.Now.Subtract(startSqlDateTime).TotalMilliseconds;
					}
				}
				else
				{
					Success = false;
				}
			}
			catch (Exception ex)
			{
				logger.LogError(ex, "Unable to Read MM Data from SQL Server");
				Success = false;
			}
			return Success;
		}

		/// <summary>
		/// Sets the bulk upload page size from the number of records.
		/// </summary>
		/// <param name="recordCount"></param>
		/// <returns></returns>
		private static int GetPagSize(int recordCount)
		{
			// The +1 covers the rounding so pages stay within the stated count; for example 49,999
			// gives 24,999 + 1 = 25,000, which is two pages. Other values: 0 gives 1, 100,000
			// gives 25,001, 200,000 gives 20,001, 300,000 gives 20,001, and anything above that
			// gives a fixed 30,000.
			if (recordCount <= 10_000) //Under 10,000 Pair into one iteration
				return (int)((decimal)recordCount / 1) + 1;
			if (recordCount <= 50_000) //50,000 break into 2 iterations
				return (int)((decimal)recordCount / 2) + 1;
			if (recordCount <= 100_000) //100,000 to to 4 iterations
				return (int)((decimal)recordCount / 4) + 1;
			if (recordCount <= 200_000) //200,000 to to 10 iterations
				return (int)((decimal)recordCount / 10) + 1;
			if (recordCount <= 300_000) // to 15 iterations
				return (int)((decimal)recordCount / 15) + 1;
			return 30000;
		}


		private void LoadSQLConnectionSettings()
		{
			// Success is true only when direct SQL is enabled and a connection was marked as
			// established.
			if (applicationSettingsService.GetValue(ApplicationSettingKey.UseBistrackDirectSQL, false)
				&& applicationSettingsService.GetValue(ApplicationSettingKey.ConnectionEstablished, false))
			{
				Success = true;
			}
			else
			{
				Success = false;
			}
		}

		private bool TryGetBulkBistrackSql(string scriptName, List<ScriptVariable> variables, out string sql)
		{
			// Callers get an empty string whenever the method returns false.
			sql = string.Empty;
			try
			{
				// Scripts are looked up in a subfolder, named after the POS type, of the import
				// file layouts path.
				var path = Path.Combine(PathHelper.PathToImportFileLayouts, applicationSettingsService.PointOfSaleSystemTypeName);
				sql = sqlScriptService.LoadScript(scriptName, path, variables, false);
				logger.LogInformation("Successfully read SQL Script {ScriptName}", scriptName);
				// The success log fires even for an empty script, but the method returns false in
				// that case.
				return !string.IsNullOrEmpty(sql);
			}
			catch (Exception ex)
			{
				logger.LogError(ex, "Unable to load SQL Script {ScriptName}", scriptName);
			}
			// Reached only after a load exception, which is logged rather than thrown.
			return false;
		}
	}
}
