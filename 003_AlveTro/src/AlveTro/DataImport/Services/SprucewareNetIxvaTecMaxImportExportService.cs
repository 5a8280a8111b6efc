/*
 * Pulls item records from one or more remote point-of-sale SQL Server databases into
 * per-connection text files, and can also bulk-load them into a local "_bcp" staging table. The
 * constructor reads the connection settings rows and keeps only the active connections.
 * CreateSprucewareNetIxvaTecMaxFilesFromSQLView then walks each connection: it probes the server,
 * opens it, lists the stores in the view, queries and de-duplicates each store, optionally uploads
 * it, appends it to the file, and returns a PosFetchSnapshot of the outcomes. The fetch and
 * SprucewareNetIxvaTecExistingFileCount both rebuild SpruceIxvatecFileNames, which
 * ReprocessSprucewareNetIxvaTecFileUploadToBCPTable reads, so one of them must run before a
 * reprocess. Progress and status reach the caller only through the events.
 */
using System.Linq;
using System.Reflection;
using Dapper;
using Dapper.FastCrud;
using AlveTro.Common;
using AlveTro.Common.Enums;
using AlveTro.Common.Extensions;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Services;
using AlveTro.DataImport.Abstractions;
using AlveTro.DataImport.DataMappings.Compiled;
using AlveTro.DataImport.Helpers;
using AlveTro.DataImport.Models;
using FileHelpers;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Emit;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;

namespace AlveTro.DataImport.Services
{
	/// <summary>
	/// The resolved mapping type and the file name list are cached per instance, so the probe and
	/// compile in GetAssemblyType happen at most once for each instance.
	/// </summary>
	public class SprucewareNetIxvaTecMaxImportExportService
	{
		private readonly IImportSettingsProvider applicationSettingsService;
		/// <summary>
		/// Invoked once per upload to get a fresh disposable helper; every caller disposes its
		/// helper with a using declaration.
		/// </summary>
		private readonly SprucewareNetBulkImportHelperDelegate sprucewareNetBulkImportHelperDelegateFactory;
		private readonly ISqlScriptService sqlScriptService;
		private readonly IRSImportFileHelperService rSImportFileHelperService;
		private readonly IImportDatabaseService databaseService;
		private readonly INetworkReachabilityService networkReachabilityService;

		private readonly ILogger<SprucewareNetIxvaTecMaxImportExportService> logger;

		/// <summary>
		/// Resolved once by searching the loaded assemblies for the
		/// GarteLor type matching PointOfSaleSystemTypeName, compiling
		/// the .map file as a fallback. Cached for the rest of the run.
		/// </summary>
		private Type assemblyType;
		/// <summary>
		/// Set before the search runs, so a failed lookup leaves assemblyType null for good instead
		/// of rescanning assemblies and recompiling the map file on every call.
		/// </summary>
		private bool assemblyTypeProbed;

		#region properties
		/// <summary>
		/// The fetch fills this with every active connection's file name, including connections
		/// later skipped as unreachable. The existing-file count fills it only with files present
		/// on disk.
		/// </summary>
		public List<string> SpruceIxvatecFileNames { get; set; } = new List<string>();
		#endregion properties

		public SprucewareNetIxvaTecMaxImportExportService(
			ILogger<SprucewareNetIxvaTecMaxImportExportService> logger
			, IImportDatabaseService databaseService
			, IRSImportFileHelperService rSImportFileHelperService
			, ISqlScriptService sqlScriptService
			, SprucewareNetBulkImportHelperDelegate sprucewareNetBulkImportHelperDelegateFactory
			, IImportSettingsProvider applicationSettingsService
			, INetworkReachabilityService networkReachabilityService
			, Func<string, int, ISpruceIxvatecConnection> connectionFactory)
		{
			this.networkReachabilityService = networkReachabilityService;
			this.applicationSettingsService = applicationSettingsService;
			this.sprucewareNetBulkImportHelperDelegateFactory = sprucewareNetBulkImportHelperDelegateFactory;
			this.sqlScriptService = sqlScriptService;
			this.rSImportFileHelperService = rSImportFileHelperService;
			this.logger = logger;
			this.databaseService = databaseService;

			// This query runs in the constructor. Every SPRUCEIXVATEC settings row whose key
			// starts with CLOUDCONNECTION becomes a candidate connection.
			var rs = databaseService.Query<AlveTro.Common.Models.DapperModels.GlobalFileConfig>("SELECT * FROM GlobalFileConfig Where Section='SETTINGS' AND Name='SPRUCEIXVATEC' AND [Key] LIKE 'CLOUDCONNECTION%'").ToList();

			// An empty settings result, or rows that are all inactive, leaves this list empty, so
			// HasConnections is false and the fetch loop does nothing.
			SpruceIxvatecConnections = new List<ISpruceIxvatecConnection>();
			foreach (var gfc in rs)
			{
				// The sequence number is the count of connections kept so far plus one, so
				// inactive rows do not advance it. For example, rows A (active), B (inactive) and
				// C (active) receive 1, 2 and 2.
				var connection = connectionFactory(gfc.Value, SpruceIxvatecConnections.Count + 1);
				if (connection.Active)
				{
					SpruceIxvatecConnections.Add(connection);
				}
			}
        }

		#region events
		public event EventHandler<Exception> OnExceptionNotify;
		public event EventHandler<SetSplashScreenProgressEventArgs> OnSetSplashScreenProgress;
		public event EventHandler<string> OnSetSplashScreenState;
		public event EventHandler OnShowSplashScreen;
		#endregion events

		public bool HasConnections
		{
			get
			{
				var hasConnections = SpruceIxvatecConnections != null && SpruceIxvatecConnections.Count > 0;
				// Logs on every read, because the getter itself writes the log entry.
				logger.LogInformation("SprucewareNetIxvaTec HasConnections == {HasConnections}", hasConnections);
				return hasConnections;
			}
		}

		#region helper methods
		public List<ISpruceIxvatecConnection> SpruceIxvatecConnections { get; set; }

		private async Task<BulkImportProcessingResult> BulkUploadRecordsAsync(List<SpruceWareNet> dataList)
		{
			// The result carries the resolved mapping type, which may be null if no mapping type
			// could be found or compiled.
			var bulkImportResult = new BulkImportProcessingResult(this.GetAssemblyType());

			// A fresh helper is created per call and disposed when the method exits, after the
			// finally block has detached the handlers.
			using var sprucewareNetBulkImportHelper = sprucewareNetBulkImportHelperDelegateFactory();
			try
			{
				sprucewareNetBulkImportHelper.OnStatusMessage += ImportHelper_OnStatusMessage;
				sprucewareNetBulkImportHelper.OnPercentComplete += ImportHelper_OnPercentComplete;
			
				SetSplashScreenState($"Importing {applicationSettingsService.PointOfSaleSystemTypeName} Data");
				// Exceptions are logged and swallowed, so callers must read BulkUploadSuccess on
				// the returned result to tell whether the upload worked.
				await sprucewareNetBulkImportHelper.BulkImportData(bulkImportResult, dataList);
			}
			catch (Exception ex)
			{
				logger.LogError(ex, "{Message}", ex.Message);
			}
			finally
			{
				sprucewareNetBulkImportHelper.OnStatusMessage -= ImportHelper_OnStatusMessage;
				sprucewareNetBulkImportHelper.OnPercentComplete -= ImportHelper_OnPercentComplete;
			}
			return bulkImportResult;
		}

        /// <summary>
        /// Failures to replace a local file or to prepare the staging table return LocalFailure at
        /// once and abandon any remaining connections. Cancellation is rethrown. Any other uncaught
        /// exception, including a failed OpenAsync, ends the whole fetch and becomes a snapshot
        /// with a FatalReason.
        /// </summary>
        public async Task<PosFetchSnapshot> CreateSprucewareNetIxvaTecMaxFilesFromSQLView(bool directUpload, System.Threading.CancellationToken cancellationToken = default)
		{
			logger.LogInformation("Beginning CreateSprucewareNetIxvaTecMaxFilesFromSQLView");
			var bcpTableDroppedAndCreated = false;
			// Connection-failure bookkeeping for the fetch-outcome gate.
			var anyConnectionOpened = false;       // at least one store connection opened
			var connectivityFailure = false;       // a store was skipped / errored on connectivity
			string fatalReason = null;             // actionable reason if nothing connected
			// Collects the non-excluded stores from all connections together; storeResults gets
			// one entry per store that was queried.
			var storesDiscovered = new System.Collections.Generic.List<string>();
			var storeResults = new System.Collections.Generic.List<PosStoreFetch>();
			var posDisplayName = applicationSettingsService.PointOfSaleSystemTypeName;
			try
			{
				SpruceIxvatecFileNames = new List<string>();
				foreach (var spruceIxvatecConnectionDetail in this.SpruceIxvatecConnections)
				{
					// The name is recorded before the reachability probe, so the list also holds
					// connections that are skipped below.
					var sprucewareNetIxvaTecMaxFileName = this.GetFileNameForConnectionViewModel(spruceIxvatecConnectionDetail);
					SpruceIxvatecFileNames.Add(sprucewareNetIxvaTecMaxFileName);

					logger.LogInformation("CreateSprucewareNetIxvaTecMaxFileFromSQLView dataFileName = {FileName}", sprucewareNetIxvaTecMaxFileName);
					var connection = spruceIxvatecConnectionDetail.ToRSConnectionStringSetting;
					// ConnectionString carries Password=... so mask it before it
					// touches the logger.
					logger.LogInformation("CreateSprucewareNetIxvaTecMaxFileFromSQLView ConnectionString = {ConnectionString}",
						AlveTro.Common.Helper.ConnectionStringRedactor.Redact(connection.ConnectionString));

					// Probe the POS server's SQL port before handing it to SqlConnection,
					// so a dead host is recognised within a few seconds instead of failing
					// with an unhelpful provider error.
					var reachability = await networkReachabilityService.CheckSqlServerAsync(
						connection.ConnectionString, 3000, cancellationToken);
					if (reachability.IsUnreachable)
					{
						logger.LogWarning("POS server {Host}:{Port} unreachable after {Elapsed}ms — skipping this connection",
							reachability.Host, reachability.Port, reachability.ElapsedMs);
						connectivityFailure = true;
						fatalReason ??= AlveTro.Common.Helper.PosConnectionMessages.Unreachable(
							posDisplayName, reachability.Host, reachability.Port, 3);
						continue;
					}

					// A new engine per connection means the ErrorManager checked after the store
					// loop holds only this connection's record errors.
					var engine = new FileHelperEngine<SpruceWareNet>();
					engine.HeaderText = engine.GetFileHeader();
					// With SaveAndContinue, bad records are collected in ErrorManager instead of
					// aborting the write.
					engine.ErrorMode = ErrorMode.SaveAndContinue;
					logger.LogInformation("CreateSprucewareNetIxvaTecMaxFileFromSQLView Created FileHelper Engine");

					// The using declaration closes this connection at the end of each connection
					// iteration.
					using var remoteSQLServer = new SqlConnection(connection.ConnectionString);
					logger.LogInformation("CreateSprucewareNetIxvaTecMaxFileFromSQLView Attempting to Open SQL Connection");
					await remoteSQLServer.OpenAsync(cancellationToken);
					logger.LogInformation("CreateSprucewareNetIxvaTecMaxFileFromSQLView Opened SQL Connection");
					anyConnectionOpened = true;

					//delete the file if it exists
					try
					{
						// Deleting the old file first means the append branch below only ever adds
						// to rows written during this run.
						if (File.Exists(sprucewareNetIxvaTecMaxFileName))
						{
							File.Delete(sprucewareNetIxvaTecMaxFileName);
						}
                    }
                    catch (Exception ex)
                    {
                        OnExceptionNotify?.Invoke(this, ex);
                        logger.LogError(ex, "{Message}", ex.Message);
						return PosFetchSnapshot.LocalFailure($"AlveTro could not replace the working file {sprucewareNetIxvaTecMaxFileName}.\n\nYour existing data has not been changed.");
                    }
					// Re-checks after deletion and stops the whole run, not just this connection,
					// if the file is still present.
					if (File.Exists(sprucewareNetIxvaTecMaxFileName))
					{
						logger.LogInformation("File {FileName} Exists - Can't Continue", sprucewareNetIxvaTecMaxFileName);
						return PosFetchSnapshot.LocalFailure($"AlveTro could not replace the working file {sprucewareNetIxvaTecMaxFileName}.\n\nYour existing data has not been changed.");
					}
					ShowSplashScreen();

					const string viewName = "dbo.vw_AlveTro";
					var distinctStoreSQL = $"SELECT DISTINCT STORE FROM {viewName} ORDER BY STORE";
					// Dapper's commandTimeout is in seconds, so the store listing may take up to
					// 600 seconds.
					var stores = (await remoteSQLServer.QueryAsync<string>(distinctStoreSQL, commandTimeout: 600)).ToList();
					if (logger.IsEnabled(LogLevel.Information))
						logger.LogInformation("CreateSprucewareNetIxvaTecMaxFileFromSQLView found {Count} Distinct Stores in dbo.vw_AlveTro View", stores.Count);

					// Drop+create the BCP table exactly once before the first
					// store. Doing it inside the per-store loop nuked any rows
					// the previous store had inserted, leaving only the last
					// store's data for BCPFinalize to commit.
					if (directUpload && !bcpTableDroppedAndCreated)
					{
						logger.LogInformation("BcpTable must be Dropped and reCreated");
						// The flag becomes true only on success, and a failure aborts the run.
						// With several connections, the table is therefore prepared once and every
						// store of every connection is loaded into the same table.
						bcpTableDroppedAndCreated = await this.DroppingAndCreatingBcpTable();
						if (!bcpTableDroppedAndCreated)
						{
							logger.LogError("BcpTable could not be Dropped and reCreated — aborting before any store is read");
							return PosFetchSnapshot.LocalFailure("AlveTro could not prepare its import tables.\n\nYour existing data has not been changed. Please contact support.");
						}
						logger.LogInformation("\tBcpTable successfully Dropped and reCreated");
					}

					foreach (var store in stores)
					{
						// Checked once per store. The exception escapes to the
						// OperationCanceledException handler, which rethrows it.
						cancellationToken.ThrowIfCancellationRequested();
						if (spruceIxvatecConnectionDetail.StoreIsExcluded(store))
						{
							logger.LogInformation("  Store {Store} is Excluded in Tools/Option/SpruceNetIxvaTec", store);
							continue;
						}

						storesDiscovered.Add(store);
						SetSplashScreenState($"Retrieving Data for Store {store}");
						// The position comes from the full store list, excluded stores included.
						// For example, with four stores where the second is excluded, progress
						// reads 1/4, 3/4 and 4/4.
						SetSplashScreenProgress(stores.IndexOf(store) + 1, stores.Count);

						logger.LogInformation("  Begin Store {Store}", store);
						
						// This name comes from the fixed SpruceWareNet enum value, whereas the
						// file names and the mapping lookup use
						// applicationSettingsService.PointOfSaleSystemTypeName.
						var posName = new PointOfSaleSystem(PointOfSaleSystemTypeEnum.SpruceWareNet).PointOfSaleSystemTypeName;
						var posDir = Path.Combine(Common.Helper.PathHelper.PathToImportFileLayouts, posName);

						// A WHERE clause is appended to the loaded script text, so the script must
						// end where a WHERE can follow. The store is passed as the @Store
						// parameter, not spliced into the text.
						var scriptPath = await sqlScriptService.LoadScriptAsync("SpruceWareNetQueryItems", posDir)
							+ " WHERE STORE = @Store AND SKU IS NOT NULL AND LEN(RetailPrice) <= 12";

						try
						{
							var result = (await remoteSQLServer.QueryAsync<SpruceWareNet>(scriptPath, new { Store = store }, commandTimeout: 120)).ToList();
							if (logger.IsEnabled(LogLevel.Information))
								logger.LogInformation(" Retrieved {Count} Records from SQL for store {Store}", result.Count, store);

							// Remove duplicate SKUs within the same store
							foreach (var duplicate in result.GroupBy(x => new { x.SKU, x.STORE })
								.Where(g => g.Count() > 1)
								.SelectMany(g => g.Skip(1)))
							{
								try
								{
									result.Remove(duplicate);
									logger.LogInformation("Removed Duplicate SKU {SKU} from store {Store}", duplicate.SKU, duplicate.STORE);
								}
								catch (Exception ex)
								{
									logger.LogError(ex, "Error Removing Duplicates");
								}
							}

							// Stays true when directUpload is false, so file-only runs report
							// every queried store as uploaded.
							bool uploadSuccess = true;
							if (directUpload)
							{
								if (logger.IsEnabled(LogLevel.Information))
									logger.LogInformation("Begin Direct Bulk Upload of {Count} Records", result.Count);

								// Each store is bulk-loaded separately into the staging table that
								// was prepared once above.
								var bulkImportResult = await this.BulkUploadRecordsAsync(result);
								uploadSuccess = bulkImportResult.BulkUploadSuccess;

								if (uploadSuccess)
								{
									if (logger.IsEnabled(LogLevel.Information))
										logger.LogInformation("Bulk Direct Upload of {Count} was Successful", result.Count);
								}
								else if (bulkImportResult.ErrorMessage != null)
								{
									logger.LogWarning("Bulk Direct Upload Error: {ErrorMessage}", bulkImportResult.ErrorMessage);
								}
								else if (logger.IsEnabled(LogLevel.Warning))
								{
									logger.LogWarning("Bulk Direct Upload of {Count} Failed", result.Count);
								}
							}

							// The store counts as fetched even if its upload failed; the upload
							// outcome is recorded separately.
							storeResults.Add(new PosStoreFetch(store, result.Count, true, uploadSuccess));

							// Append mode: if a previous store created the
							// file, every subsequent store appends to it
							// rather than overwriting. Otherwise FileHelpers
							// truncates on WriteFile and only the last store's
							// rows survive.
							if (File.Exists(sprucewareNetIxvaTecMaxFileName))
							{
								engine.AppendToFile(sprucewareNetIxvaTecMaxFileName, result);
								if (logger.IsEnabled(LogLevel.Information))
									logger.LogInformation(" Appended {Count} Skus to file {FileName}", result.Count, sprucewareNetIxvaTecMaxFileName);
							}
							else
							{
								engine.WriteFile(sprucewareNetIxvaTecMaxFileName, result);
								if (logger.IsEnabled(LogLevel.Information))
									logger.LogInformation(" Added {Count} Skus to file {FileName}", result.Count, sprucewareNetIxvaTecMaxFileName);
							}

							// If we are direct uploading lets change the filename of the original
							if (directUpload && this.ChangeFilenameToBackup(sprucewareNetIxvaTecMaxFileName, true, out var backupFileName))
							{
								logger.LogInformation(" Direct Uploaded Data.  Renamed Backup Data File {OriginalFile} to file {NewFile}", sprucewareNetIxvaTecMaxFileName, backupFileName);
							}
						}
						catch (Exception ex)
						{
							// A failure that is not about connectivity is recorded with zero rows,
							// and the loop moves on to the next store.
							logger.LogError(ex, "Error executing QUERY for store {Store}", store);
							storeResults.Add(new PosStoreFetch(store, 0, false, false, ex.Message));

							if (AlveTro.Common.Helper.PosConnectionMessages.IsConnectivityFailure(ex))
							{
								connectivityFailure = true;
								logger.LogWarning("Connectivity lost during fetch — skipping the remaining stores");
								break;
							}
						}
					}

					if (engine.ErrorManager.HasErrors)
					{
						logger.LogWarning("There were {ErrorCount} lines with Issues in the Imported data.", engine.ErrorManager.ErrorCount);
						// The error file name is derived from the data file name. For example,
						// "C:\Import\X-7-Data.txt" becomes "c:\import\x-7-data_errors.txt".
						var errorFileName = sprucewareNetIxvaTecMaxFileName.ToLower(CultureInfo.InvariantCulture).Replace(".txt", "_errors.txt");
						try
						{
							foreach (var error in engine.ErrorManager.Errors)
							{
								logger.LogWarning("  Line:\t{LineNumber}\tRecordString:\t{RecordString}\tStatusUpdate: \t{Message}", error.LineNumber, error.RecordString, error.ExceptionInfo.Message);
								// Lines are appended and the error file is never cleared in this
								// method.
								File.AppendAllText(errorFileName, $"  Line:\t{error.LineNumber}\tRecordString:\t{error.RecordString}\tStatusUpdate: \t{error.ExceptionInfo.Message}{Environment.NewLine}");
							}
						}
						catch (Exception ex1)
						{
							logger.LogError(ex1, "Error Writing {FileName} File.", errorFileName);
						}
					}
				}
				// FatalReason is reported only when no connection opened, even if some later
				// connection was unreachable.
				return new PosFetchSnapshot
				{
					ConnectionOpened = anyConnectionOpened,
					ConnectivityFailure = connectivityFailure,
					StoresDiscovered = storesDiscovered,
					StoreResults = storeResults,
					FatalReason = anyConnectionOpened ? null : fatalReason,
				};
			}
			catch (OperationCanceledException)
			{
				// User hit Cancel — propagate up cleanly.
				throw;
			}
			catch (Exception ex)
			{
				// The connectivity flag combines this exception with any earlier skip. A
				// SqlException is mapped through its error number, and any other exception
				// produces a generic message that includes its text.
				var connectivityException = AlveTro.Common.Helper.PosConnectionMessages.IsConnectivityFailure(ex);
				logger.LogError(ex, "{Message}", ex.Message);
				var fatal = ex is SqlException sqlEx
					? AlveTro.Common.Helper.PosConnectionMessages.FromSqlException(posDisplayName, sqlEx.Number, sqlEx.Message)
					: $"AlveTro could not read data from your {posDisplayName} server.\n\nYour existing data has not been changed.\n\nTechnical detail (for support): {ex.Message}";
				return new PosFetchSnapshot
				{
					ConnectionOpened = anyConnectionOpened,
					ConnectivityFailure = connectivityException || connectivityFailure,
					StoresDiscovered = storesDiscovered,
					StoreResults = storeResults,
					FatalReason = fatal,
				};
			}
		}

        /// <summary>
        /// Rebuilds SpruceIxvatecFileNames from only the files present on disk, so a reprocess
        /// after this call loads exactly those files.
        /// </summary>
        public int SprucewareNetIxvaTecExistingFileCount()
        {
	        var result = 0;
	        SpruceIxvatecFileNames = new List<string>();
	        foreach (var spruceIxvatecConnectionDetail in this.SpruceIxvatecConnections)
	        {
		        var sprucewareNetIxvaTecMaxFileName = this.GetFileNameForConnectionViewModel(spruceIxvatecConnectionDetail);
		        if (File.Exists(sprucewareNetIxvaTecMaxFileName))
		        {
			        SpruceIxvatecFileNames.Add(sprucewareNetIxvaTecMaxFileName);
			        result++;
		        }
	        }
	        logger.LogInformation("SprucewareNetIxvaTecExistingFileCount == {FileCount}", result);
	        return result;
        }

        /// <summary>
        /// For example, with type name "X" and store number "7" the file is "X-7-Data.txt" in the
        /// default import path. A null model or an empty store number gives "XData.txt", so such
        /// connections share one file.
        /// </summary>
        private string GetFileNameForConnectionViewModel(ISpruceIxvatecConnection model)
        {
	        var targetPath = applicationSettingsService.GetDefaultImportPath();
	        if (model is null || string.IsNullOrEmpty(model.POSStoreNumber))
		        return Path.Combine(targetPath, $"{applicationSettingsService.PointOfSaleSystemTypeName}Data.txt");
	        else
		        return Path.Combine(targetPath, $"{applicationSettingsService.PointOfSaleSystemTypeName}-{model.POSStoreNumber}-Data.txt");
        }
		private void SetSplashScreenProgress(double progress, double maxProgress)
		{
			OnSetSplashScreenProgress?.Invoke(this, new SetSplashScreenProgressEventArgs(progress, maxProgress));
		}
		private void SetSplashScreenState(string state)
		{
			OnSetSplashScreenState?.Invoke(this, state);
		}
		private void ShowSplashScreen()
		{
			OnShowSplashScreen?.Invoke(this, EventArgs.Empty);
		}
		/// <summary>
		/// Searches assemblies in AppDomain order for "GarteLor.{posName}" case-insensitively and
		/// takes the first match. Only when no match is found does it compile the .map file.
		/// </summary>
		private System.Type GetAssemblyType()
		{
			// Resolved once and cached for the rest of the run.
			if (assemblyType is null && !assemblyTypeProbed)
			{
				assemblyTypeProbed = true;

				var posName = applicationSettingsService.PointOfSaleSystemTypeName;
				var mapTypeName = $"GarteLor.{posName}";
				var mapPath = Path.Combine(Path.Combine(Common.Helper.PathHelper.PathToImportFileLayouts, posName), posName + ".map");

				// 1) A mapping type already loaded into the AppDomain.
				assemblyType = AppDomain.CurrentDomain.GetAssemblies()
					.Select(a => a.GetType(mapTypeName, throwOnError: false, ignoreCase: true))
					.FirstOrDefault(t => t != null);

				// 2) Fallback: compile the .map file.
				if (assemblyType is null && File.Exists(mapPath))
				{
					var compiled = CompileMapFileToAssembly(mapPath);
					if (compiled != null)
					{
						assemblyType = compiled.GetType(mapTypeName, throwOnError: false, ignoreCase: true);
					}
				}
			}
			return assemblyType;
		}
		/// <summary>Compiles a FileHelpers .map (which is C#) into an in-memory assembly.</summary>
		private static System.Reflection.Assembly CompileMapFileToAssembly(string filePath)
		{
			//Use the .NET compiler to create the Type dynamically
			var cSharp = System.IO.File.ReadAllText(filePath);

			// Parse the C# code into a syntax tree
			var syntaxTree = CSharpSyntaxTree.ParseText(cSharp);

			// Reference every loaded, file-backed assembly.
			var references = AppDomain.CurrentDomain.GetAssemblies()
				.Where(a => !a.IsDynamic && !string.IsNullOrWhiteSpace(a.Location))
				.Select(a => MetadataReference.CreateFromFile(a.Location));

			// Create the compilation
			var compilation = CSharpCompilation.Create(
                $"{System.IO.Path.GetFileNameWithoutExtension(filePath)}_Compiled",
				new[] { syntaxTree },
				references,
				new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary)
				);

			// Emit the assembly to a memory stream
			using var ms = new MemoryStream();
			// Emits only the IL image into memory, with no symbols.
			var result = compilation.Emit(ms);

			// Diagnostics go to the console rather than the logger. The null return leaves the
			// cached mapping type null for the rest of the run.
			if (!result.Success)
			{
				Console.WriteLine("Compilation failed:");
				foreach (var diagnostic in result.Diagnostics)
				{
					Console.WriteLine(diagnostic.ToString());
				}
				return null;
			}
			ms.Seek(0, SeekOrigin.Begin);

			// Load the assembly from the memory stream
			return Assembly.Load(ms.ToArray());
		}

		/// <summary>
		/// The staging table name is the mapping type's Name plus "_bcp"; for example, a type named
		/// SpruceWareNet gives "SpruceWareNet_bcp". The method returns false when there is no
		/// mapping type or when any step throws.
		/// </summary>
		private async Task<bool> DroppingAndCreatingBcpTable()
		{
			var t = GetAssemblyType();
			if (t is null)
			{
				logger.LogError(" No mapping type found for {PosName}; Bcp Table not created", applicationSettingsService.PointOfSaleSystemTypeName);
				return false;
			}
			var typeName = t.Name;                     // e.g. "SpruceWareNet"
			var posName_bcp_Table = typeName + "_bcp";

			try
			{
				var importFileLayouts_PosName_DirectoryName = Path.Combine(Common.Helper.PathHelper.PathToImportFileLayouts, applicationSettingsService.PointOfSaleSystemTypeName);
				// Only the file name part is kept, because LoadScriptAsync is given the layouts
				// directory separately.
				var posName_CreateBCPTable_ScriptFileName = Path.GetFileName(await rSImportFileHelperService.GetBCPFileNameAsync(importFileLayouts_PosName_DirectoryName, typeName, "CreateBCPTable.sql"));
				var posName_BCPFinalize_ScriptFileName = Path.GetFileName(await rSImportFileHelperService.GetBCPFileNameAsync(importFileLayouts_PosName_DirectoryName, typeName, "BCPFinalize.sql"));
				var posName_InsertIntoStore_ScriptFileName = Path.GetFileName(await rSImportFileHelperService.GetBCPFileNameAsync(importFileLayouts_PosName_DirectoryName, typeName, "InsertIntoStore.sql"));

				logger.LogInformation(" Dropping And ReCreating Bcp Table :{TableName}", posName_bcp_Table);

				var script = MeltaNex.DropTableIfExistsSQL(posName_bcp_Table);
				// The drop runs before the create, so if the create script fails the old table is
				// already gone and false is returned.
				await databaseService.ExecuteAsync(sql: script);

				// The create script's "{tableName}" placeholder is replaced with the staging table
				// name.
				List<Helper.ScriptVariable> scriptVariables = new(1)
				{
					new Helper.ScriptVariable
					{
						Variable = "{tableName}",
						Value = posName_bcp_Table
					}
				};
                 
				var scriptPosName_CreateBCPTable = await sqlScriptService.LoadScriptAsync(posName_CreateBCPTable_ScriptFileName, importFileLayouts_PosName_DirectoryName, scriptVariables);
                await databaseService.ExecuteAsync(sql: scriptPosName_CreateBCPTable);
                
                return true;

            }
            catch (Exception ex)
            {
                logger.LogError(ex, " Error Dropping And ReCreating Bcp Table:{TableName}", posName_bcp_Table);
                return false;

            }
        }
		/// <summary>
		/// Prepares the staging table once, then imports each file listed in
		/// SpruceIxvatecFileNames, which an earlier fetch or file count must have filled. A failure
		/// on one file is logged and the loop continues. The method returns true whenever the table
		/// was prepared, and false only when preparation failed.
		/// </summary>
		public async Task<bool> ReprocessSprucewareNetIxvaTecFileUploadToBCPTable()
		{
			var posName = applicationSettingsService.PointOfSaleSystemTypeName;

			if (await this.DroppingAndCreatingBcpTable())
			{
				foreach (var sprucewareIxvatecMaxDataFileName in SpruceIxvatecFileNames)
				{
					bool Success = false;
					using var sprucewareNetBulkImportHelper = sprucewareNetBulkImportHelperDelegateFactory();
					try
					{
						var bulkImportResult = new BulkImportProcessingResult(GetAssemblyType(), sprucewareIxvatecMaxDataFileName);

						sprucewareNetBulkImportHelper.OnStatusMessage += ImportHelper_OnStatusMessage;
						sprucewareNetBulkImportHelper.OnPercentComplete += ImportHelper_OnPercentComplete;

						SetSplashScreenState($"Importing {posName} Data");
						// The helper receives the full file list as well as the file currently
						// being imported.
						await sprucewareNetBulkImportHelper.ImportSprucewareIxvatecMaxBCPFileAsync(bulkImportResult, SpruceIxvatecFileNames, sprucewareIxvatecMaxDataFileName);
						Success = true;
					}
					catch (Exception ex)
					{
						logger.LogError(ex, "{Message}", ex.Message);
					}
					finally
					{
						sprucewareNetBulkImportHelper.OnStatusMessage -= ImportHelper_OnStatusMessage;
						sprucewareNetBulkImportHelper.OnPercentComplete -= ImportHelper_OnPercentComplete;
					}
					// A file is renamed to its backup name only if its import completed, it still
					// exists, and no debugger is attached; otherwise it stays in place for a later
					// reprocess.
					if (Success && File.Exists(sprucewareIxvatecMaxDataFileName) && !System.Diagnostics.Debugger.IsAttached && this.ChangeFilenameToBackup(sprucewareIxvatecMaxDataFileName, true, out var backupFileName))
					{
						logger.LogInformation(" Renamed {OriginalFile} to file {NewFile}", sprucewareIxvatecMaxDataFileName, backupFileName);
					}
				}
                return true;
			}
            else return false;
		}
        /// <summary>
        /// Returns true only when the move succeeds. newFileName is set even when it fails, and
        /// ignoreErrors only suppresses the warning log.
        /// </summary>
        private bool ChangeFilenameToBackup(string fileName, bool ignoreErrors, out string newFileName)
        {
            //change the file extension of the original
            var fileExtension = Path.GetExtension(fileName);
            // The directory and the base name are upper-cased and the extension is lower-cased
            // inside brackets. For example, "C:\Import\X-7-Data.txt" becomes
            // "C:\IMPORT\X-7-DATA[txt].BAK".
            var backupFileName = Path.Combine(Path.GetDirectoryName(fileName.ToUpper(CultureInfo.InvariantCulture)), Path.GetFileNameWithoutExtension(fileName).ToUpper(CultureInfo.InvariantCulture) + "[" + fileExtension.TrimStart(Convert.ToChar(".")).ToLower(CultureInfo.InvariantCulture) + "].BAK");
            newFileName = backupFileName;
            //if there is an older version of the backup file, delete it first
            backupFileName.TryDelete();

            try
            {
                //rename the original
                File.Move(fileName, backupFileName);
                return true;

            }
            catch (Exception ex)
            {
                if (!ignoreErrors)
                {
                    logger.LogWarning(ex, "Error Changing Filename: {Message}", ex.Message);
                }
            }
            return false;
        }
		#endregion

		#region event handlers
		private void ImportHelper_OnPercentComplete(object sender, decimal e)
		{
			// The helper reports a percentage, so progress is mapped onto a fixed maximum of 100.
			this.SetSplashScreenProgress((double)e, 100);
		}
		private void ImportHelper_OnStatusMessage(object sender, string e)
		{
			// Forwards helper status text through the same event that SetSplashScreenState raises.
			OnSetSplashScreenState?.Invoke(this, e);
		}
		#endregion
	}
}
