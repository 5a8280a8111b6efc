using AlveTro.ClassLibraries.BlobService.ResponseModels;
using AlveTro.Common.Helper;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DTO;
using AlveTro.Common.Services;
using AlveTro.Database.Services;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace AlveTro.Services;

/// <summary>
/// Outcome of a cloud demo-database upload. Carries both the result and the message so the
/// caller can decide how to surface it. Must never contain a connection string or SAS URL.
/// </summary>
public sealed record DemoUploadOutcome(bool Success, string Message);

/// <summary>
/// Implementation of IDemoModeWorkflowService that handles demo database upload workflows
/// including SQL backup, compression, and cloud upload to Azure Blob Storage.
/// </summary>
public class DemoModeWorkflowService : IDemoModeWorkflowService
{
	private readonly ILogger<DemoModeWorkflowService> logger;
	private readonly IDemoModeService demoModeService;
	private readonly IConnectionStringProvider connectionStringProvider;
	private readonly IApiClientService apiClientService;
	private readonly IGlobalFileConfigService globalFileConfigService;
	private readonly ISqlBackupService sqlBackupService;
	private readonly IBackupMetadataProvider backupMetadataProvider;
	private readonly AzureBlobService azureBlobService;

	/// <summary>
	/// Prefix of demo database names; the remainder of the name is the demo key.
	/// </summary>
	private const string DemoDatabasePrefix = "AlveTro_Demo_";

	public DemoModeWorkflowService(
		ILogger<DemoModeWorkflowService> logger,
		IDemoModeService demoModeService,
		IConnectionStringProvider connectionStringProvider,
		IApiClientService apiClientService,
		IGlobalFileConfigService globalFileConfigService,
		ISqlBackupService sqlBackupService,
		IBackupMetadataProvider backupMetadataProvider,
		AzureBlobService azureBlobService)
	{
		this.logger = logger;
		this.demoModeService = demoModeService;
		this.connectionStringProvider = connectionStringProvider;
		this.apiClientService = apiClientService;
		this.globalFileConfigService = globalFileConfigService;
		this.sqlBackupService = sqlBackupService;
		this.backupMetadataProvider = backupMetadataProvider;
		this.azureBlobService = azureBlobService;
	}

	/// <inheritdoc />
	public bool IsConnectedToDemoDatabase
	{
		get
		{
			string? dbName = connectionStringProvider.ActiveDatabaseName;
			if (string.IsNullOrEmpty(dbName))
			{
				return false;
			}

			return dbName.StartsWith(DemoDatabasePrefix, StringComparison.OrdinalIgnoreCase);
		}
	}

	/// <inheritdoc />
	public (string VendorKey, string DatabaseKey)? ResolveDemoUploadTarget()
	{
		DemoModeState demoState = demoModeService.LoadState();

		string? vendorKey = demoState.DemoVendor;
		string? databaseKey = demoState.DemoDatabaseKey;

		// Fallback: infer vendor from database name when state file is missing/empty
		if (string.IsNullOrEmpty(vendorKey) && IsConnectedToDemoDatabase)
		{
			string databaseName = connectionStringProvider.ActiveDatabaseName!;
			// Demo database names are the prefix followed by the key, so the remainder after the
			// prefix serves as both vendor and database key, e.g. "AlveTro_Demo_Acme" yields
			// "Acme" for each. The null-forgiving operator holds because IsConnectedToDemoDatabase
			// just returned true only for a non-empty name.
			vendorKey = databaseName.Substring(DemoDatabasePrefix.Length);
			databaseKey = vendorKey;
		}

		// When state supplied a vendor but no database key, the key comes back as null despite the
		// operator, so callers must treat an empty database key as "vendor-wide".
		return string.IsNullOrEmpty(vendorKey) ? null : (vendorKey!, databaseKey!);
	}

	/// <inheritdoc />
	public async Task<DemoUploadOutcome> UploadCloudDemoDatabaseAsync(string vendorKey, string databaseKey,
		IProgress<string> status)
	{
		// Messages name the database key when one is known and fall back to the vendor key
		// otherwise.
		string displayKey = !string.IsNullOrEmpty(databaseKey) ? databaseKey! : vendorKey;

		string? bakPath = null;
		string? zipPath = null;

		try
		{
			// 1. Resolve container and blob path (try database-specific, then vendor-wide)
			DemoDatabaseInfo? demo = null;

			var allVendors = await apiClientService.GetAvailableDemoVendorsAsync();
			// A database-specific match is tried only when a key is given; an empty vendor list or
			// empty key goes straight to the vendor-wide lookup below.
			if (allVendors.Count > 0 && !string.IsNullOrEmpty(databaseKey))
			{
				demo = allVendors.SelectMany(v => v.Databases)
					.FirstOrDefault(d => string.Equals(d.DatabaseKey, databaseKey, StringComparison.OrdinalIgnoreCase));
			}

			if (demo is null)
			{
				var demoDatabases = await apiClientService.GetAvailableDemoDatabasesAsync();
				demo = demoDatabases.FirstOrDefault(d =>
					string.Equals(d.VendorKey, vendorKey, StringComparison.OrdinalIgnoreCase));
			}

			if (demo is null)
			{
				return new DemoUploadOutcome(false,
					$"No demo database configuration found for '{displayKey}' on the server.");
			}

			// 2. Create SQL backup
			status.Report("Backing up demo database...");

			string? connStr = connectionStringProvider.ActiveConnectionString;
			if (string.IsNullOrEmpty(connStr))
			{
				return new DemoUploadOutcome(false, "No active database connection.");
			}

			// Refuse to publish when the connected database is not verified demo input.
			var proof = await DemoDataProvenanceReader.ReadAsync(connStr);
			DemoDataProvenanceVerdict verdict = DemoDataProvenancePolicy.Evaluate(proof);
			// This check runs before any file is written, so a refused database leaves nothing on
			// disk to clean up.
			if (!verdict.IsSafe)
			{
				logger.LogWarning(
					"Demo database upload refused for {Database}: {Failures}",
					connectionStringProvider.ActiveDatabaseName,
					string.Join("; ", verdict.Failures));
				return new DemoUploadOutcome(false, verdict.Describe());
			}

			// Use the same directory as the global file configuration
			string bakDir = globalFileConfigService.BackupDirectory;
			// The file name is fixed per vendor, so a second upload for the same vendor reuses and
			// overwrites the same path.
			bakPath = Path.Combine(bakDir, vendorKey + "_demo_upload.bak");

			// Create metadata for the backup
			var metadata = backupMetadataProvider.CreateMetadata();

			var backupResult = await sqlBackupService.BackupDatabaseToFileAsync(
				connStr,
				bakPath,
				new BackupOptions(false, false, null, metadata),
				new Progress<double>(p => status.Report($"Backing up demo database... {p:0}%")));

			if (!backupResult.Success)
			{
				return new DemoUploadOutcome(false, "Database backup failed:\n" + backupResult.Error?.Message);
			}

			// 3. Compress the backup with metadata
			status.Report("Compressing backup...");
			// The compression step takes ownership of the .bak file; the finally block no longer
			// tries to delete it once a zip path has been returned.
			zipPath = await backupMetadataProvider.CompressBackupWithMetadataAsync(bakPath, metadata);

			if (string.IsNullOrEmpty(zipPath))
			{
				return new DemoUploadOutcome(false, "Compression failed.");
			}

			// From here on only the zip is tracked for cleanup in the finally block.
			bakPath = null; // Mark as cleaned

			// Rename zip to match the canonical demo file name
			string subFolder = Path.GetDirectoryName(demo.BlobPath)?.Replace('\\', '/') ?? vendorKey;
			string? zipPathFinal = Path.GetFileName(demo.BlobPath); // Canonical filename, no extra extension
			string zipPathTarget = Path.Combine(Path.GetDirectoryName(zipPath!)!, zipPathFinal);

			// File.Move throws when the target exists, so any leftover file with the canonical
			// name is removed first.
			if (File.Exists(zipPathTarget))
				File.Delete(zipPathTarget);
			File.Move(zipPath!, zipPathTarget);
			// Tracking the renamed file keeps the finally block deleting the right zip.
			zipPath = zipPathTarget;

			// 4. Upload to cloud
			azureBlobService.Initialize(Common.Enums.AzureStorageAccountType.DemoDownloadDevelopment);

			// Checking upload rights first lets a permission or container problem be reported
			// without sending the whole zip.
			var availabilityCheck = await azureBlobService.CheckUploadAbilityAsync(demo.BlobContainer, subFolder);
			if (!availabilityCheck.Success)
			{
				return new DemoUploadOutcome(false,
					"Cloud upload availability check failed:\n" + availabilityCheck.ErrorMessage);
			}

			UploadFilesToBlobsResponseModel uploadResult =
				await azureBlobService.UploadFileToBlobAsync(zipPath!, demo.BlobContainer, subFolder);

			if (!uploadResult.Success)
			{
				return new DemoUploadOutcome(false, "Cloud upload failed:\n" + uploadResult.Exception?.Message);
			}

			// The size is read before the finally block deletes the zip; e.g. 5,242,880 bytes is
			// reported as "5.0 MB".
			long zipSize = new FileInfo(zipPath!).Length;
			logger.LogInformation(
				"Demo database uploaded: Vendor={Vendor}, Container={Container}, Path={Path}, Size={Size}",
				vendorKey, demo.BlobContainer, demo.BlobPath, zipSize);

			return new DemoUploadOutcome(true,
				$"Demo database for {vendorKey} has been uploaded successfully.\n\n" +
				$"Container: {demo.BlobContainer}\n" +
				$"Path: {demo.BlobPath}\n" +
				$"Size: {zipSize / (1024.0 * 1024.0):0.0} MB");
		}
		catch (Exception ex)
		{
			logger.LogError(ex, "Failed to update cloud demo database for {Vendor}", vendorKey);
			// Every failure, including ones from the provider services, is returned as an outcome
			// instead of thrown, so callers only need to inspect Success.
			return new DemoUploadOutcome(false, "Failed to update cloud demo database:\n" + ex.Message);
		}
		finally
		{
			// Clean up temporary files
			try
			{
				// Cleanup errors are swallowed so they never replace the outcome already being
				// returned.
				if (bakPath is not null && File.Exists(bakPath))
					File.Delete(bakPath);
			}
			catch
			{
				// ignored
			}

			try
			{
				if (zipPath is not null && File.Exists(zipPath))
					File.Delete(zipPath);
			}
			catch
			{
				// ignored
			}
		}
	}

	/// <inheritdoc />
	public async Task ValidateDemoModeStateOnStartupAsync()
	{
		try
		{
			DemoModeState demoState = demoModeService.LoadState();
			string? activeDatabase = connectionStringProvider.ActiveDatabaseName;

			// Check 1: State file says we're in demo mode — verify the database matches
			if (demoState.IsInDemoMode)
			{
				// The name comparison ignores case, matching how demo database names are detected
				// elsewhere in this class.
				if (string.Equals(activeDatabase, demoState.DemoDatabaseName, StringComparison.OrdinalIgnoreCase))
				{
					logger.LogInformation(
						"Demo mode active: {Vendor} on {Db}",
						demoState.DemoVendor, demoState.DemoDatabaseName);
					return;
				}
				else
				{
					logger.LogWarning(
						"Stale demo mode state detected. Expected demo DB '{DemoDb}' but active is '{ActiveDb}'. Clearing state.",
						demoState.DemoDatabaseName, activeDatabase);
					// After clearing, execution falls through to Check 2, so a stale state can be
					// replaced at once if the active database is itself a demo database.
					demoModeService.ClearState();
				}
			}

			// Check 2: No state file, but connected to a demo database — auto-detect
			if (!demoModeService.IsInDemoMode &&
			    activeDatabase is not null &&
			    activeDatabase.StartsWith(DemoDatabasePrefix, StringComparison.OrdinalIgnoreCase))
			{
				string restoredVendor = activeDatabase.Substring(DemoDatabasePrefix.Length);
				logger.LogInformation(
					"Auto-detecting demo mode from database name '{Db}' — key={Key}",
					activeDatabase, restoredVendor);

				// The original server and database are recorded as the current ones, since the
				// connection before demo mode cannot be recovered from the name alone.
				string currentServer = connectionStringProvider.ActiveServerName ?? string.Empty;
				demoModeService.SaveState(new DemoModeState
				{
					IsInDemoMode = true,
					DemoVendor = restoredVendor,
					DemoDatabaseKey = restoredVendor,
					DemoDatabaseName = activeDatabase,
					DemoServerName = currentServer,
					OriginalServerName = currentServer,
					OriginalDatabaseName = activeDatabase,
					EnteredDemoModeUtc = DateTime.UtcNow
				});
			}
		}
		catch (Exception ex)
		{
			// Startup is never blocked by a failure here; it is only logged.
			logger.LogWarning(ex, "Error validating demo mode state on startup");
		}
	}
}
