using System.Diagnostics;
using Dapper;
using AlveTro.Common.Models;
using AlveTro.Database.Services;
using AlveTro.DataImport.Helpers;
using AlveTro.Services.SqlServerServices.Models;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace AlveTro.Services.SqlServerServices;

/// <summary>
/// Implementation of ISqlExpressMigrationService that detects existing SQL Server installations,
/// backs up AlveTro databases, and installs SQL Express (2025 or 2022 fallback) on a new instance.
/// </summary>
public class SqlExpressMigrationService : ISqlExpressMigrationService
{
	private readonly ILogger<SqlExpressMigrationService> logger;
	private readonly IAlveTroDatabaseDiscoveryService discoveryService;
	private readonly ISqlBackupService backupService;
	private readonly ISqlRestoreService restoreService;
	private readonly IApplicationUninstallerService uninstallerService;
	private readonly IHttpClientFactory httpClientFactory;
	private readonly IApiClientService apiClientService;

	/// <summary>
	/// Primary download URL for SQL Server 2025 Express.
	/// </summary>
	private const string SqlExpress2025DownloadUrl =
		"https://download.microsoft.com/download/7ab8f535-7eb8-4b16-82eb-eca0fa2d38f3/SQL2025-SSEI-Expr.exe";

	/// <summary>
	/// Fallback download URL for SQL Server 2022 Express.
	/// </summary>
	private const string SqlExpress2022DownloadUrl =
		"https://go.microsoft.com/fwlink/?linkid=2215158";

	/// <summary>
	/// File name for the SQL 2025 bootstrapper.
	/// </summary>
	private const string Bootstrapper2025FileName = "SQL2025-SSEI-Expr.exe";

	/// <summary>
	/// File name for the SQL 2022 bootstrapper.
	/// </summary>
	private const string Bootstrapper2022FileName = "SQL2022-SSEI-Expr.exe";

	/// <summary>
	/// Timeout for SQL Server installation process in minutes.
	/// </summary>
	private const int InstallTimeoutMinutes = 20;

	/// <summary>
	/// Timeout for downloading installation media in minutes.
	/// </summary>
	private const int MediaDownloadTimeoutMinutes = 15;

	/// <summary>
	/// The actual bootstrapper filename resolved after a successful download.
	/// Initialized to the 2025 filename but updated if fallback to 2022 succeeds.
	/// </summary>
	private string _resolvedBootstrapperFileName = "SQL2025-SSEI-Expr.exe";

	public SqlExpressMigrationService(
		ILogger<SqlExpressMigrationService> logger,
		IAlveTroDatabaseDiscoveryService discoveryService,
		ISqlBackupService backupService,
		ISqlRestoreService restoreService,
		IApplicationUninstallerService uninstallerService,
		IHttpClientFactory httpClientFactory,
		IApiClientService apiClientService)
	{
		this.logger = logger;
		this.discoveryService = discoveryService;
		this.backupService = backupService;
		this.restoreService = restoreService;
		this.uninstallerService = uninstallerService;
		this.httpClientFactory = httpClientFactory;
		this.apiClientService = apiClientService;
	}

	/// <summary>
	/// Assesses the current SQL Server installation on the machine.
	/// Detects installed versions through Windows services, registry keys, and SQL Server instance queries.
	/// </summary>
	public async Task<Result<SqlServerAssessment>> AssessCurrentInstallationAsync(
		CancellationToken cancellationToken = default)
	{
		try
		{
			logger.LogInformation("Assessing current SQL Server installation...");

			var assessment = new SqlServerAssessment();

			// Use ServiceController to detect SQL Server services (no WMI dependency)
			var services = System.ServiceProcess.ServiceController.GetServices();

			// Check for SQLEXPRESS instance
			var expressService = services.FirstOrDefault(s => s.ServiceName == "MSSQL$SQLEXPRESS");

			// Check for default instance
			var defaultService = services.FirstOrDefault(s => s.ServiceName == "MSSQLSERVER");

			// Check registry for other installed instances
			var registryInstances = GetRegistryInstances();

			// When several instances exist, the order of preference is the SQLEXPRESS service,
			// then the default MSSQLSERVER service, then the first registry name. Only the
			// SQLEXPRESS branch sets SqlExpressInstalled.
			if (expressService != null)
			{
				assessment.SqlExpressInstalled = true;
				assessment.AnySqlServerInstalled = true;
				assessment.InstanceName = "SQLEXPRESS";
				assessment.IsRunning = expressService.Status == System.ServiceProcess.ServiceControllerStatus.Running;
			}
			else if (defaultService != null)
			{
				assessment.AnySqlServerInstalled = true;
				assessment.InstanceName = "MSSQLSERVER";
				assessment.IsRunning = defaultService.Status == System.ServiceProcess.ServiceControllerStatus.Running;
			}
			else if (registryInstances.Count > 0)
			{
				assessment.AnySqlServerInstalled = true;
				assessment.InstanceName = registryInstances.First();
				var serviceName = $"MSSQL${assessment.InstanceName}";
				var svc = services.FirstOrDefault(s => s.ServiceName == serviceName);
				// A registry-listed instance with no matching MSSQL$ service counts as not
				// running, which leads to RepairNeeded.
				assessment.IsRunning = svc != null && svc.Status == System.ServiceProcess.ServiceControllerStatus.Running;
			}

			// Query instance details if any SQL Server is installed and running
			if (assessment.AnySqlServerInstalled && assessment.IsRunning)
			{
				await QueryInstanceDetailsAsync(assessment, cancellationToken);
			}

			// Determine recommendation
			assessment.Recommendation = DetermineRecommendation(assessment);
			// The message is chosen from Recommendation, so it must be set after it.
			assessment.RecommendationMessage = GetRecommendationMessage(assessment);

			logger.LogInformation("Assessment complete: {Recommendation} — {Message}",
				assessment.Recommendation, assessment.RecommendationMessage);

			return Result<SqlServerAssessment>.Success(assessment);
		}
		catch (Exception ex)
		{
			logger.LogError(ex, "Error assessing SQL Server installation");
			return Result<SqlServerAssessment>.Failure(ex);
		}
	}

	/// <summary>
	/// Reads SQL Server instance names from the Windows registry.
	/// </summary>
	private List<string> GetRegistryInstances()
	{
		var instances = new List<string>();

		try
		{
			var registryPaths = new[]
			{
				@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL",
				@"SOFTWARE\WOW6432Node\Microsoft\Microsoft SQL Server\Instance Names\SQL"
			};

			foreach (var path in registryPaths)
			{
				using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(path);
				if (key == null)
				{
					continue;
				}

				instances.AddRange(key.GetValueNames());
			}
		}
		catch (Exception ex)
		{
			logger.LogWarning(ex, "Error reading SQL Server instances from registry");
		}

		// The 64-bit and WOW6432Node keys can list the same instance, so duplicates are removed.
		// On a registry error, the names read before it are still returned.
		return instances.Distinct().ToList();
	}

	/// <summary>
	/// Chooses the instance name for the AlveTro-OWNED (dedicated) instance — used when an
	/// incompatible SQL Server instance already exists that AlveTro doesn't own and must not
	/// touch. Prefers <c>ALVETRO</c>, then <c>MMSQLEXPRESS</c>, then the preferred name, then a
	/// numbered variant — skipping anything already in use (from <paramref name="foreignInstanceName"/>
	/// and any instance names registered on the machine).
	/// </summary>
	private string PickDedicatedInstanceName(string foreignInstanceName, string preferredName)
	{
		// Names are compared ignoring case, so an existing "alvetro" blocks "ALVETRO". The foreign
		// instance is added even when the registry read returned nothing.
		var inUse = new HashSet<string>(GetRegistryInstances(), StringComparer.OrdinalIgnoreCase)
		{
			foreignInstanceName
		};

		string[] candidates = ["ALVETRO", "MMSQLEXPRESS", preferredName];
		foreach (var candidate in candidates)
		{
			// A null or blank preferredName is skipped rather than returned.
			if (!string.IsNullOrWhiteSpace(candidate) && !inUse.Contains(candidate))
			{
				return candidate;
			}
		}

		// Tries ALVETRO2 through ALVETRO99. If all are taken, the method falls back to plain
		// ALVETRO.
		for (var i = 2; i < 100; i++)
		{
			var variant = $"ALVETRO{i}";
			if (!inUse.Contains(variant))
			{
				return variant;
			}
		}

		return "ALVETRO";
	}

	/// <summary>
	/// Queries the SQL Server instance for version info, database list, and AlveTro databases.
	/// </summary>
	private async Task QueryInstanceDetailsAsync(SqlServerAssessment assessment, CancellationToken cancellationToken)
	{
		try
		{
			// The default instance is addressed as "." and a named instance as ".\Name", e.g.
			// ".\SQLEXPRESS".
			var serverName = assessment.InstanceName == "MSSQLSERVER" ? "." : $".\\{assessment.InstanceName}";
			var masterConnectionString = BuildMasterConnectionString(serverName);

			await using var connection = new SqlConnection(masterConnectionString);
			await connection.OpenAsync(cancellationToken);

			// Query version
			var versionSql = MeltaNex.GetSQLServerVersionDetailsSql();
			var versionResult = (await connection.QueryAsync<SQLServerVersionResult>(versionSql)).FirstOrDefault();

			if (versionResult != null)
			{
				assessment.InstalledVersion = versionResult.MajorVersion;
				assessment.InstalledProductVersion = versionResult.ProductVersion;
				assessment.IsExpressEdition =
					versionResult.Edition?.Contains("Express", StringComparison.OrdinalIgnoreCase) ?? false;
				assessment.MeetsMinimumVersion = versionResult.ProductVersionBase >= 16; // SQL Server 2022 = version 16.0
			}

			// Query the online databases the current login can access
			var databasesSql = @"SELECT name FROM sys.databases
                              WHERE state = 0 AND HAS_DBACCESS(name) = 1
                              ORDER BY name";

			var databases = (await connection.QueryAsync<string>(databasesSql)).ToList();
			assessment.DatabasesOnInstance = databases;
			// Set only after the database list returns. If the connection or a query throws, the
			// catch below skips this and the AlveTro database lookup.
			assessment.DatabaseEnumerationSucceeded = true;

			// Query for AlveTro databases using the discovery service
			var settings = new SqlServerSettings
			{
				Id = ".",
				InstanceName = assessment.InstanceName
			};

			var mmDatabases = await discoveryService.GetAlveTroDatabasesAsync(settings, 1, null);
			assessment.AlveTroDatabases = mmDatabases;
		}
		catch (Exception ex)
		{
			// Errors are only logged. The assessment still succeeds, and the recommendation is
			// computed from whatever fields were filled before the failure.
			logger.LogWarning(ex, "Error querying SQL Server instance details for {Instance}", assessment.InstanceName);
		}
	}

	/// <summary>
	/// Determines the recommended action based on the current assessment.
	/// </summary>
	internal static SqlInstallRecommendation DetermineRecommendation(SqlServerAssessment assessment)
	{
		if (!assessment.AnySqlServerInstalled)
		{
			return SqlInstallRecommendation.InstallFresh;
		}

		// Not-running is tested before ownership and version, so a stopped instance always gets
		// RepairNeeded. MeetsMinimumVersion is only filled in by the instance query, which runs
		// only while the service is running.
		if (!assessment.IsRunning)
		{
			return SqlInstallRecommendation.RepairNeeded;
		}

		// A foreign SQL Server (not one AlveTro owns) is only recommended-to-leave-alone if it
		// already meets the version floor. If it's older, we install our own SEPARATE instance rather
		// than upgrading theirs — never touch a SQL install we didn't create.
		if (!assessment.IsAlveTroOwnedInstance)
		{
			return assessment.MeetsMinimumVersion
				? SqlInstallRecommendation.NoActionNeeded
				: SqlInstallRecommendation.InstallSeparateInstance;
		}

		if (!assessment.MeetsMinimumVersion)
		{
			return SqlInstallRecommendation.UpgradeAvailable;
		}

		return SqlInstallRecommendation.NoActionNeeded;
	}

	/// <summary>
	/// Gets a human-readable recommendation message.
	/// </summary>
	private static string GetRecommendationMessage(SqlServerAssessment assessment)
	{
		return assessment.Recommendation switch
		{
			SqlInstallRecommendation.NoActionNeeded =>
				!assessment.IsAlveTroOwnedInstance
					? $"An existing SQL Server {assessment.InstalledVersion} instance that isn't AlveTro's was found and already meets the minimum version. AlveTro will use it and will NOT modify or remove it."
					: $"SQL Server {assessment.InstalledVersion} is installed and meets minimum requirements.",
			SqlInstallRecommendation.InstallFresh =>
				"No SQL Server installation detected. SQL Server Express can be installed.",
			SqlInstallRecommendation.InstallSeparateInstance =>
				"A SQL Server instance that isn't AlveTro's was found (it may belong to another application such as ECi IxvaTec POS). AlveTro will install its OWN separate SQL Express instance and will NOT modify, upgrade, or remove the existing one.",
			SqlInstallRecommendation.UpgradeAvailable =>
				$"SQL Server {assessment.InstalledVersion} is installed but below the minimum version (2022). An upgrade to a newer SQL Server Express is recommended.",
			SqlInstallRecommendation.RepairNeeded =>
				$"SQL Server instance '{assessment.InstanceName}' is installed but not running. Please start the service, then re-check.",
			_ => "Unable to determine SQL Server status."
		};
	}

	/// <summary>
	/// Builds a migration plan based on the current assessment and user's install options.
	/// </summary>
	public Task<Result<MigrationPlan>> BuildMigrationPlanAsync(
		SqlServerAssessment assessment,
		SqlExpressInstallOptions options,
		CancellationToken cancellationToken = default)
	{
		try
		{
			// Always target the version the UI asked for. The per-step install code already knows how to
			// fall back to SQL Server 2022 if the 2025 download fails — and since the only thing that
			// matters is clearing the minimum version requirement, 2022 is just as good. Keeping the
			// planned target version in sync with options.PreferSqlExpress2025 is what makes the two
			// modes actually behave differently.
			var targetVersion = options.PreferSqlExpress2025 ? "2025" : "2022";

			var plan = new MigrationPlan
			{
				CurrentVersion = assessment.InstalledVersion,
				TargetVersion = targetVersion,
				DatabasesToBackup = new List<string>(assessment.AlveTroDatabases),
				DatabasesToRestore = new List<string>(assessment.AlveTroDatabases),
				CanUninstallOldInstance = assessment.IsAlveTroOwnedInstance,
				RequiresSeparateInstance = assessment.Recommendation == SqlInstallRecommendation.InstallSeparateInstance
			};

			if (plan.RequiresSeparateInstance)
			{
				// The incompatible instance isn't ours — install OUR OWN instance instead of touching
				// its. Never reuse a foreign instance name.
				plan.NewInstanceName = PickDedicatedInstanceName(assessment.InstanceName, options.InstanceName);
			}
			else if (assessment.Recommendation == SqlInstallRecommendation.UpgradeAvailable &&
			         assessment.InstanceName == options.InstanceName)
			{
				// If we own an older instance with the requested name, install the new version under a
				// new name (e.g. SQL2025) and migrate to that. Only ever touches an instance AlveTro
				// owns (IsAlveTroOwnedInstance).
				plan.NewInstanceName = "SQL" + targetVersion;
			}
			else
			{
				plan.NewInstanceName = options.InstanceName;
			}

			// For NoActionNeeded and RepairNeeded, no steps are assigned here.
			if (assessment.Recommendation == SqlInstallRecommendation.InstallFresh || plan.RequiresSeparateInstance)
			{
				// Fresh install OR a separate instance alongside an incompatible one — either way there
				// are no SQL Server databases to migrate.
				plan.Steps = new List<MigrationPlanStep>
				{
					new()
					{
						Step = MigrationStep.DownloadInstaller,
						Description = $"Download SQL Server Express {targetVersion} installer",
						EstimatedTime = "2-5 minutes"
					},
					new()
					{
						Step = MigrationStep.InstallNewInstance,
						Description =
							$"Install SQL Server Express {targetVersion} as .\\{plan.NewInstanceName}",
						EstimatedTime = "5-15 minutes"
					},
					new()
					{
						Step = MigrationStep.VerifyNewInstance,
						Description = "Verify new SQL Server instance is working",
						EstimatedTime = "< 1 minute"
					}
				};
			}
			else if (assessment.Recommendation == SqlInstallRecommendation.UpgradeAvailable)
			{
				plan.Steps = new List<MigrationPlanStep>
				{
					new()
					{
						Step = MigrationStep.BackupDatabases,
						Description = $"Back up {plan.DatabasesToBackup.Count} AlveTro database(s)",
						EstimatedTime = "1-5 minutes"
					},
					new()
					{
						Step = MigrationStep.DownloadInstaller,
						Description = $"Download SQL Server Express {targetVersion} installer",
						EstimatedTime = "2-5 minutes"
					},
					new()
					{
						Step = MigrationStep.InstallNewInstance,
						Description =
							$"Install SQL Server Express {targetVersion} as .\\{plan.NewInstanceName}",
						EstimatedTime = "5-15 minutes"
					},
					new()
					{
						Step = MigrationStep.RestoreDatabases,
						Description = $"Restore {plan.DatabasesToRestore.Count} database(s) to new instance",
						EstimatedTime = "1-5 minutes"
					},
					new()
					{
						Step = MigrationStep.UpgradeSettings,
						Description = $"Upgrade database compatibility level to SQL Server {targetVersion}",
						EstimatedTime = "< 1 minute"
					},
					new()
					{
						Step = MigrationStep.VerifyNewInstance,
						Description = "Verify all databases are accessible on new instance",
						EstimatedTime = "< 1 minute"
					}
				};

				// The step is optional: ExecuteMigrationAsync runs it only when
				// plan.WillUninstallOldInstance is set.
				if (plan.CanUninstallOldInstance)
				{
					plan.Steps.Add(new MigrationPlanStep
					{
						Step = MigrationStep.UninstallOldInstance,
						Description = $"Uninstall old SQL Server {assessment.InstalledVersion} Express instance",
						EstimatedTime = "2-5 minutes",
						IsOptional = true
					});
				}
			}

			// Add warnings
			if (plan.RequiresSeparateInstance)
			{
				plan.Warnings.Add(
					$"The existing SQL Server instance '{assessment.InstanceName}' is NOT a AlveTro instance (it may belong to another application such as ECi IxvaTec POS). AlveTro will install its own separate instance '.\\{plan.NewInstanceName}' and will NOT modify, upgrade, or remove the existing one.");
			}

			if (assessment.HasNonAlveTroDatabases)
			{
				// AlveTro and system databases are removed without regard to case, leaving only
				// databases that belong to something else.
				var otherDbs = assessment.DatabasesOnInstance
					.Except(assessment.AlveTroDatabases, StringComparer.OrdinalIgnoreCase)
					.Except(SystemDatabases, StringComparer.OrdinalIgnoreCase)
					.ToList();
				plan.Warnings.Add(
					$"The old instance contains non-AlveTro databases ({string.Join(", ", otherDbs)}). The old instance cannot be uninstalled automatically.");
			}

			// Added to every plan, including fresh installs.
			plan.Warnings.Add("A system restart may be required after installation.");

			// The work is synchronous; the result is wrapped only to fit the async signature.
			return Task.FromResult(Result<MigrationPlan>.Success(plan));
		}
		catch (Exception ex)
		{
			logger.LogError(ex, "Error building migration plan");
			return Task.FromResult(Result<MigrationPlan>.Failure(ex));
		}
	}

	/// <summary>
	/// Executes the full SQL Express migration pipeline.
	/// </summary>
	public async Task<Result<MigrationResult>> ExecuteMigrationAsync(
		MigrationPlan plan,
		SqlExpressInstallOptions options,
		IProgress<MigrationProgress> progress,
		CancellationToken cancellationToken = default)
	{
		// The target instance name is recorded up front, so failed and cancelled results also
		// report it.
		var result = new MigrationResult { NewInstanceName = plan.NewInstanceName };
		var stepNumber = 0;
		// && binds tighter than ||, so this counts every required step, plus the uninstall step
		// only when WillUninstallOldInstance is set. An upgrade plan with six required steps and
		// the optional uninstall gives 7 with uninstall enabled and 6 without.
		var totalSteps = plan.Steps.Count(s => !s.IsOptional || s.Step == MigrationStep.UninstallOldInstance && plan.WillUninstallOldInstance);

		try
		{
			foreach (var step in plan.Steps)
			{
				// Cancellation is checked between steps and inside the per-database loops. The
				// resulting OperationCanceledException becomes a failed result below rather than
				// propagating.
				cancellationToken.ThrowIfCancellationRequested();

				// Skip optional steps that are not enabled
				if (step.IsOptional && step.Step == MigrationStep.UninstallOldInstance && !plan.WillUninstallOldInstance)
				{
					continue;
				}

				stepNumber++;

				// Emit progress to UI
				progress.Report(new MigrationProgress
				{
					CurrentStep = step.Step,
					StepNumber = stepNumber,
					TotalSteps = totalSteps,
					StepDescription = step.Description,
					Message = $"Step {stepNumber}/{totalSteps}: {step.Description}",
					IsIndeterminate = true
				});

				bool stepSuccess;
				switch (step.Step)
				{
					case MigrationStep.BackupDatabases:
						stepSuccess = await ExecuteBackupStepAsync(plan, options, progress, stepNumber, totalSteps, result, cancellationToken);
						break;

					case MigrationStep.DownloadInstaller:
						stepSuccess = await ExecuteDownloadStepAsync(options, progress, stepNumber, totalSteps, cancellationToken);
						break;

					case MigrationStep.InstallNewInstance:
						stepSuccess = await ExecuteInstallStepAsync(plan, options, progress, stepNumber, totalSteps, result, cancellationToken);
						break;

					case MigrationStep.RestoreDatabases:
						stepSuccess = await ExecuteRestoreStepAsync(plan, options, progress, stepNumber, totalSteps, result, cancellationToken);
						break;

					case MigrationStep.UpgradeSettings:
						stepSuccess = await ExecuteUpgradeSettingsStepAsync(plan, progress, stepNumber, totalSteps, cancellationToken);
						break;

					case MigrationStep.VerifyNewInstance:
						stepSuccess = await ExecuteVerifyStepAsync(plan, progress, stepNumber, totalSteps, cancellationToken);
						break;

					case MigrationStep.UninstallOldInstance:
						stepSuccess = await ExecuteUninstallStepAsync(plan, progress, stepNumber, totalSteps, cancellationToken);
						break;

					default:
						throw new InvalidOperationException($"Unknown migration step: {step.Step}");
				}

				if (!stepSuccess)
				{
					result.Success = false;
					result.FailedAtStep = step.Step;
					// A message already set by the step, such as a backup or restore error, takes
					// priority over the generic one.
					result.ErrorMessage = result.ErrorMessage ?? $"Migration failed at step: {step.Description}";

					progress.Report(new MigrationProgress
					{
						CurrentStep = step.Step,
						StepNumber = stepNumber,
						TotalSteps = totalSteps,
						StepDescription = $"Failed: {step.Description}",
						Message = result.ErrorMessage,
						PercentComplete = 100
					});

					// The MigrationResult travels with the failure, so callers still see the
					// BackupPaths written before the failing step.
					return Result<MigrationResult>.Failure(result, new Exception(result.ErrorMessage));
				}
			}

			result.Success = true;
			// The completion report reuses VerifyNewInstance as the current step, with StepNumber
			// equal to TotalSteps.
			progress.Report(new MigrationProgress
			{
				CurrentStep = MigrationStep.VerifyNewInstance,
				StepNumber = totalSteps,
				TotalSteps = totalSteps,
				StepDescription = "Migration completed successfully",
				Message = result.RebootRequired
					? "Migration completed successfully. A system restart is required."
					: "Migration completed successfully.",
				PercentComplete = 100
			});

			return Result<MigrationResult>.Success(result);
		}
		catch (OperationCanceledException)
		{
			result.Success = false;
			result.ErrorMessage = "Migration was cancelled by the user.";
			return Result<MigrationResult>.Failure(result, new OperationCanceledException());
		}
		catch (Exception ex)
		{
			logger.LogError(ex, "Unexpected error during migration");
			result.Success = false;
			result.ErrorMessage = $"Unexpected error: {ex.Message}";
			return Result<MigrationResult>.Failure(result, ex);
		}
	}

	#region Step Implementations

	/// <summary>
	/// Step 1: Back up all AlveTro databases to files in the configured backup path.
	/// </summary>
	private async Task<bool> ExecuteBackupStepAsync(
		MigrationPlan plan,
		SqlExpressInstallOptions options,
		IProgress<MigrationProgress> progress,
		int stepNumber,
		int totalSteps,
		MigrationResult result,
		CancellationToken cancellationToken)
	{
		logger.LogInformation("Step: Backing up {Count} database(s)...", plan.DatabasesToBackup.Count);

		// Use configured backup path directly — no Backups subfolder
		var backupDir = options.BackupPath;
		Directory.CreateDirectory(backupDir);

		// We need on-disk backups for restore later, so we write to the configured backup path.
		var serverName = plan.CurrentVersion != null && !string.IsNullOrEmpty(plan.CurrentVersion)
			? GetServerNameForInstance(plan)
			: ".";

		for (var i = 0; i < plan.DatabasesToBackup.Count; i++)
		{
			cancellationToken.ThrowIfCancellationRequested();

			var dbName = plan.DatabasesToBackup[i];
			var timestamp = DateTime.Now.ToString("yyyy-MM-dd_HHmmss");
			var backupFileName = $"{dbName}_PreMigration_{timestamp}.bak";
			var backupFilePath = Path.Combine(backupDir, backupFileName);

			progress.Report(new MigrationProgress
			{
				CurrentStep = MigrationStep.BackupDatabases,
				StepNumber = stepNumber,
				TotalSteps = totalSteps,
				StepDescription = $"Backing up database {dbName} ({i + 1}/{plan.DatabasesToBackup.Count})",
				Message = $"Backing up {dbName}...",
				PercentComplete = (double)i / plan.DatabasesToBackup.Count * 100
			});

			var dbConnectionString = BuildDatabaseConnectionString(serverName, dbName);

			var backupProgress = new Progress<double>(pct =>
			{
				progress.Report(new MigrationProgress
				{
					CurrentStep = MigrationStep.BackupDatabases,
					StepNumber = stepNumber,
					TotalSteps = totalSteps,
					StepDescription = $"Backing up {dbName}",
					Message = $"Backing up {dbName}... {pct:F0}%",
					PercentComplete = pct
				});
			});

			var backupMetadata = new BackupMetadata
			{
				DatabaseName = dbName,
				ServerName = serverName,
				BackupDate = DateTime.Now,
				ApplicationVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "Unknown"
			};

			var backupResult = await backupService.BackupDatabaseToFileAsync(
				dbConnectionString,
				backupFilePath,
				new BackupOptions(false, false, null, backupMetadata),
				backupProgress,
				cancellationToken);

			if (!backupResult.Success)
			{
				logger.LogError("Backup failed for database {DbName}: {Error}", dbName, backupResult.Error?.Message);
				result.ErrorMessage =
					$"Backup failed for database '{dbName}': {backupResult.Error?.Message}. Migration aborted — no changes were made.";
				// Returning here stops the migration before any download or install, so the
				// existing instance is untouched. Backups already written stay listed in
				// BackupPaths.
				return false;
			}

			// Added only after a successful backup, which keeps the index alignment the restore
			// step depends on.
			result.BackupPaths.Add(backupFilePath);
			logger.LogInformation("Backed up {DbName} to {Path}", dbName, backupFilePath);
		}

		return true;
	}

	/// <summary>
	/// Step 2: Download the SQL Server Express bootstrapper.
	/// Tries SQL 2025 first, falls back to SQL 2022 if unavailable.
	/// </summary>
	private async Task<bool> ExecuteDownloadStepAsync(
		SqlExpressInstallOptions options,
		IProgress<MigrationProgress> progress,
		int stepNumber,
		int totalSteps,
		CancellationToken cancellationToken)
	{
		logger.LogInformation("Step: Downloading SQL Express installer...");

		var installerDir = options.InstallerCachePath;
		Directory.CreateDirectory(installerDir);

		// Build list of download candidates: (url, fileName, friendlyVersion)
		var candidates = new List<(string Url, string FileName, string Version)>();
		// Without PreferSqlExpress2025 only the 2022 bootstrapper is tried; 2025 is never
		// downloaded.
		if (options.PreferSqlExpress2025)
		{
			candidates.Add((SqlExpress2025DownloadUrl, Bootstrapper2025FileName, "2025"));
			candidates.Add((SqlExpress2022DownloadUrl, Bootstrapper2022FileName, "2022"));
		}
		else
		{
			candidates.Add((SqlExpress2022DownloadUrl, Bootstrapper2022FileName, "2022"));
		}

		// Check cache first — if any candidate is already downloaded, skip download
		foreach (var (url, fileName, version) in candidates)
		{
			var cachedPath = Path.Combine(installerDir, fileName);
			// A cached file of 1,000,000 bytes or less is treated as incomplete and downloaded
			// again. Candidates are checked in preference order, so with PreferSqlExpress2025 a
			// cached 2025 bootstrapper wins. If only a 2022 one is cached, it is used without
			// trying to download 2025.
			if (File.Exists(cachedPath) && new FileInfo(cachedPath).Length > 1_000_000)
			{
				logger.LogInformation("SQL Express {Version} installer already cached at {Path}", version, cachedPath);
				_resolvedBootstrapperFileName = fileName;

				progress.Report(new MigrationProgress
				{
					CurrentStep = MigrationStep.DownloadInstaller,
					StepNumber = stepNumber,
					TotalSteps = totalSteps,
					StepDescription = $"Installer already downloaded (SQL Express {version})",
					Message = "Using cached installer.",
					PercentComplete = 100
				});

				return true;
			}
		}

		// Try each candidate URL
		foreach (var (url, fileName, version) in candidates)
		{
			progress.Report(new MigrationProgress
			{
				CurrentStep = MigrationStep.DownloadInstaller,
				StepNumber = stepNumber,
				TotalSteps = totalSteps,
				StepDescription = $"Downloading SQL Express {version} installer...",
				Message = $"Attempting to download SQL Server Express {version}...",
				IsIndeterminate = true
			});

			var installerPath = Path.Combine(installerDir, fileName);
			var downloaded = await TryDownloadFileAsync(url, installerPath, version, progress, stepNumber, totalSteps, cancellationToken);

			if (downloaded)
			{
				_resolvedBootstrapperFileName = fileName;
				return true;
			}

			logger.LogWarning("Failed to download SQL Express {Version} from {Url}, trying next option...", version, url);
		}

		// All hardcoded URLs failed — try API fallback for download URL
		logger.LogInformation("Hardcoded URLs failed, attempting API fallback for SQL Express download URL...");

		progress.Report(new MigrationProgress
		{
			CurrentStep = MigrationStep.DownloadInstaller,
			StepNumber = stepNumber,
			TotalSteps = totalSteps,
			StepDescription = "Checking server for download URL...",
			Message = "Checking AlveTro server for download link...",
			IsIndeterminate = true
		});

		// The API is asked only for the preferred version's URL, so a 2025 preference never falls
		// back to a 2022 URL from the API.
		var apiDownloadUrl = await TryGetDownloadUrlFromApiAsync(options.PreferSqlExpress2025, cancellationToken);
		if (apiDownloadUrl != null)
		{
			// The file from the API URL is saved under the fixed bootstrapper file name, so a
			// later run finds it through the cache check.
			var version = options.PreferSqlExpress2025 ? Bootstrapper2025FileName : Bootstrapper2022FileName;
			var friendlyVersion = options.PreferSqlExpress2025 ? "2025" : "2022";
			var installerPath = Path.Combine(installerDir, version);
			var downloaded = await TryDownloadFileAsync(apiDownloadUrl, installerPath, friendlyVersion, progress, stepNumber, totalSteps, cancellationToken);
			if (downloaded)
			{
				_resolvedBootstrapperFileName = version;
				return true;
			}
		}

		progress.Report(new MigrationProgress
		{
			CurrentStep = MigrationStep.DownloadInstaller,
			StepNumber = stepNumber,
			TotalSteps = totalSteps,
			StepDescription = "Download failed",
			Message = "Failed to download SQL Express installer from all sources. Please check your internet connection.",
			PercentComplete = 0
		});

		return false;
	}

	/// <summary>
	/// Attempts to download a file from the given URL. Returns true on success.
	/// </summary>
	private async Task<bool> TryDownloadFileAsync(
		string downloadUrl,
		string installerPath,
		string version,
		IProgress<MigrationProgress> progress,
		int stepNumber,
		int totalSteps,
		CancellationToken cancellationToken)
	{
		try
		{
			var httpClient = httpClientFactory.CreateClient();
			// The factory returns a new HttpClient on each call, so setting Timeout here affects
			// only this download.
			httpClient.Timeout = TimeSpan.FromMinutes(10);

			using var response = await httpClient.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
			response.EnsureSuccessStatusCode();

			var totalBytes = response.Content.Headers.ContentLength;

			await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
			// FileMode.Create truncates any earlier file at this path, and the catch below deletes
			// a partial file. A failed attempt therefore never leaves a file that the cache check
			// could later accept.
			await using var fileStream = new FileStream(installerPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true);

			var buffer = new byte[81920];
			long totalRead = 0;
			int bytesRead;

			while ((bytesRead = await stream.ReadAsync(buffer, cancellationToken)) > 0)
			{
				await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken);
				totalRead += bytesRead;

				// Progress is reported only when the server sends a positive Content-Length.
				// Otherwise the caller's indeterminate report stays shown.
				if (totalBytes.HasValue && totalBytes > 0)
				{
					var pct = (double)totalRead / totalBytes.Value * 100;
					progress.Report(new MigrationProgress
					{
						CurrentStep = MigrationStep.DownloadInstaller,
						StepNumber = stepNumber,
						TotalSteps = totalSteps,
						StepDescription = $"Downloading SQL Express {version} installer",
						Message = $"Downloading... {totalRead / 1048576.0:F1} MB / {totalBytes.Value / 1048576.0:F1} MB",
						PercentComplete = pct
					});
				}
			}

			logger.LogInformation("Downloaded SQL Express {Version} installer to {Path} ({Bytes} bytes)", version, installerPath, totalRead);
			return true;
		}
		catch (Exception ex)
		{
			logger.LogWarning(ex, "Failed to download SQL Express {Version} from {Url}", version, downloadUrl);

			// Clean up partial download
			try
			{
				if (File.Exists(installerPath))
				{
					File.Delete(installerPath);
				}
			}
			catch
			{
				// Ignore cleanup failures
			}

			return false;
		}
	}

	/// <summary>
	/// Asks the AlveTro API for a SQL Express download URL. Returns null if none is available.
	/// </summary>
	private async Task<string> TryGetDownloadUrlFromApiAsync(bool prefer2025, CancellationToken cancellationToken)
	{
		try
		{
			var response = await apiClientService.GetObjectAsync<SqlExpressDownloadUrlResponse>("api/CloudSync/SqlExpressDownloadUrl", 10);
			if (response == null)
			{
				return null;
			}

			var url = prefer2025 ? response.Sql2025Url : response.Sql2022Url;
			if (!string.IsNullOrEmpty(url))
			{
				logger.LogInformation("Got SQL Express download URL from API: {Url}", url);
				return url;
			}
		}
		catch (Exception ex)
		{
			logger.LogWarning(ex, "Failed to get SQL Express download URL from API");
		}

		return null;
	}

	/// <summary>
	/// Step 3: Install SQL Express on a new instance name.
	/// </summary>
	private async Task<bool> ExecuteInstallStepAsync(
		MigrationPlan plan,
		SqlExpressInstallOptions options,
		IProgress<MigrationProgress> progress,
		int stepNumber,
		int totalSteps,
		MigrationResult result,
		CancellationToken cancellationToken)
	{
		logger.LogInformation("Step: Installing SQL Express {Version} as instance {InstanceName}...",
			plan.TargetVersion, plan.NewInstanceName);

		// Resolve the installer path — use the actual filename that was downloaded
		var installerPath = Path.Combine(options.InstallerCachePath, _resolvedBootstrapperFileName);
		var mediaPath = Path.Combine(options.InstallerCachePath, "Media");

		if (!File.Exists(installerPath))
		{
			result.ErrorMessage = "SQL Express installer not found. Download may have failed.";
			return false;
		}

		// Step 3a: Download installation media via hidden mode
		progress.Report(new MigrationProgress
		{
			CurrentStep = MigrationStep.InstallNewInstance,
			StepNumber = stepNumber,
			TotalSteps = totalSteps,
			StepDescription = "Downloading SQL Server media (this may take several minutes)...",
			Message = "Downloading SQL Server installation media...",
			IsIndeterminate = true
		});

		// The bootstrapper first downloads the Core media into a Media subfolder of the installer
		// cache, and setup.exe is then run from there. 0 and 3010 both count as success for this
		// download.
		var mediaArgs = $"/Action=Download /MediaPath=\"{mediaPath}\" /MediaType=Core /Quiet";
		var mediaDownloaded = await RunProcessWithTimeoutAsync(
			installerPath,
			mediaArgs,
			useElevation: true,
			timeout: TimeSpan.FromMinutes(MediaDownloadTimeoutMinutes),
			cancellationToken: cancellationToken);

		if (!mediaDownloaded)
		{
			result.ErrorMessage = "Failed to download SQL Server installation media.";
			return false;
		}

		// Step 3b: Find setup.exe from downloaded media
		var setupExePath = FindSetupExe(mediaPath);
		// FindSetupExe searches every subfolder and returns the first setup.exe found. It returns
		// null if none exists or the folder cannot be read.
		if (setupExePath == null)
		{
			result.ErrorMessage = "Could not find setup.exe in downloaded SQL Server media.";
			return false;
		}

		// Step 3c: Install SQL Express
		progress.Report(new MigrationProgress
		{
			CurrentStep = MigrationStep.InstallNewInstance,
			StepNumber = stepNumber,
			TotalSteps = totalSteps,
			StepDescription = $"Installing SQL Server Express {plan.TargetVersion} as .\\{plan.NewInstanceName}...",
			Message = $"Installing SQL Server Express {plan.TargetVersion} (this may take 5-15 minutes)...",
			IsIndeterminate = true
		});

		var setupArgs = BuildSetupArguments(plan.NewInstanceName, options);
		var (exitCode, setupSuccess) = await RunProcessWithExitCodeAsync(
			setupExePath,
			setupArgs,
			useElevation: true,
			timeout: TimeSpan.FromMinutes(InstallTimeoutMinutes),
			cancellationToken: cancellationToken);

		result.ExitCode = exitCode;

		// Checked before setupSuccess because RunProcessWithExitCodeAsync also reports 3010 as
		// success. Testing it first is what sets RebootRequired, which selects the restart wording
		// in the final completion message.
		if (exitCode == 3010)
		{
			result.RebootRequired = true;
			logger.LogInformation("SQL Express installation completed — reboot required (exit code 3010)");
			return true;
		}

		if (!setupSuccess)
		{
			// FindSetupLog returns an empty string when no Summary.txt is found, which leaves the
			// log path blank in the message.
			result.SetupLogPath = FindSetupLog();
			result.ErrorMessage = $"SQL Server setup failed with exit code {exitCode}. Check log: {result.SetupLogPath}";
			logger.LogError("SQL Server setup failed with exit code {ExitCode}", exitCode);
			return false;
		}

		logger.LogInformation("SQL Express installation completed successfully (exit code {ExitCode})", exitCode);
		return true;
	}

	/// <summary>
	/// Step 4: Restore each AlveTro database to the new instance.
	/// </summary>
	private async Task<bool> ExecuteRestoreStepAsync(
		MigrationPlan plan,
		SqlExpressInstallOptions options,
		IProgress<MigrationProgress> progress,
		int stepNumber,
		int totalSteps,
		MigrationResult result,
		CancellationToken cancellationToken)
	{
		logger.LogInformation("Step: Restoring {Count} database(s) to new instance...", plan.DatabasesToRestore.Count);

		var newServerName = $".\\{plan.NewInstanceName}";
		var masterConnectionString = BuildMasterConnectionString(newServerName);

		for (var i = 0; i < plan.DatabasesToRestore.Count; i++)
		{
			cancellationToken.ThrowIfCancellationRequested();

			var dbName = plan.DatabasesToRestore[i];
			// Databases are paired with backup files by position, so BackupPaths[i] must be the
			// backup of DatabasesToRestore[i]. This holds because the plan copies both lists from
			// the same AlveTroDatabases list, and the backup step appends a path only after that
			// database's backup succeeds, in list order. If no backup step ran, ElementAtOrDefault
			// yields null and the first database fails here.
			var backupPath = result.BackupPaths.ElementAtOrDefault(i);

			if (string.IsNullOrEmpty(backupPath) || !File.Exists(backupPath))
			{
				result.ErrorMessage = $"Backup file not found for database '{dbName}'. Cannot restore.";
				return false;
			}

			progress.Report(new MigrationProgress
			{
				CurrentStep = MigrationStep.RestoreDatabases,
				StepNumber = stepNumber,
				TotalSteps = totalSteps,
				StepDescription = $"Restoring {dbName} ({i + 1}/{plan.DatabasesToRestore.Count})",
				Message = $"Restoring {dbName} to .\\{plan.NewInstanceName}...",
				PercentComplete = (double)i / plan.DatabasesToRestore.Count * 100
			});

			var restoreProgress = new Progress<double>(pct =>
			{
				progress.Report(new MigrationProgress
				{
					CurrentStep = MigrationStep.RestoreDatabases,
					StepNumber = stepNumber,
					TotalSteps = totalSteps,
					StepDescription = $"Restoring {dbName}",
					Message = $"Restoring {dbName}... {pct:F0}%",
					PercentComplete = pct
				});
			});

			var restoreResult = await restoreService.RestoreFromSourceAsync(
				backupPath,
				false,
				masterConnectionString,
				string.Empty,
				new RestoreOptions(false, dbName, false),
				restoreProgress,
				cancellationToken);

			if (!restoreResult.Success)
			{
				result.ErrorMessage = $"Restore failed for database '{dbName}': {restoreResult.Error?.Message}. " +
				                      $"Your backup files are saved at: {options.BackupPath}";
				return false;
			}

			logger.LogInformation("Restored {DbName} to {Server}", dbName, newServerName);
		}

		return true;
	}

	/// <summary>
	/// Step 5: Upgrade database compatibility level to the highest level the new server supports.
	/// </summary>
	private async Task<bool> ExecuteUpgradeSettingsStepAsync(
		MigrationPlan plan,
		IProgress<MigrationProgress> progress,
		int stepNumber,
		int totalSteps,
		CancellationToken cancellationToken)
	{
		logger.LogInformation("Step: Upgrading database settings...");

		var newServerName = $".\\{plan.NewInstanceName}";

		// With no databases to restore, as on a fresh or separate install, this loop does nothing
		// and the step succeeds.
		foreach (var dbName in plan.DatabasesToRestore)
		{
			cancellationToken.ThrowIfCancellationRequested();

			progress.Report(new MigrationProgress
			{
				CurrentStep = MigrationStep.UpgradeSettings,
				StepNumber = stepNumber,
				TotalSteps = totalSteps,
				StepDescription = $"Upgrading compatibility level for {dbName}",
				Message = $"Upgrading {dbName} to SQL Server 2025 compatibility...",
				IsIndeterminate = true
			});

			try
			{
				var dbConnectionString = BuildDatabaseConnectionString(newServerName, dbName);
				await using var connection = new SqlConnection(dbConnectionString);
				await connection.OpenAsync(cancellationToken);

				// PARSENAME part 4 of a four-part version such as 16.0.1000.6 is its leftmost
				// number, 16, which maps to level 160. The level is only ever raised: a database
				// restored at 150 onto a 16.x server becomes 160, and one already at 160 is left
				// alone. Servers below major version 15 map to 140.
				const string upgradeCompat = @"
DECLARE @serverVersionMajor INT = CAST(PARSENAME(CAST(SERVERPROPERTY('ProductVersion') AS NVARCHAR), 4) AS INT);
DECLARE @maxCompat INT;
SET @maxCompat = CASE
    WHEN @serverVersionMajor >= 17 THEN 170
    WHEN @serverVersionMajor = 16 THEN 160
    WHEN @serverVersionMajor = 15 THEN 150
    ELSE 140
END;
DECLARE @currentCompat INT = CAST(DATABASEPROPERTYEX(DB_NAME(), 'CompatibilityLevel') AS INT);
IF @currentCompat < @maxCompat
BEGIN
    DECLARE @sql NVARCHAR(MAX) = 'ALTER DATABASE ' + QUOTENAME(DB_NAME()) + ' SET COMPATIBILITY_LEVEL = ' + CAST(@maxCompat AS NVARCHAR) + ';';
    EXEC(@sql);
END;";

				await connection.ExecuteAsync(upgradeCompat);
				logger.LogInformation("Upgraded compatibility level for {DbName}", dbName);
			}
			catch (Exception ex)
			{
				// A failure is logged and the loop moves on. This step always returns true, so a
				// database left at its old compatibility level does not fail the migration.
				logger.LogWarning(ex, "Failed to upgrade compatibility level for {DbName} — non-critical, continuing", dbName);
			}
		}

		return true;
	}

	/// <summary>
	/// Step 6: Verify the new instance is accessible and all databases are present.
	/// </summary>
	private async Task<bool> ExecuteVerifyStepAsync(
		MigrationPlan plan,
		IProgress<MigrationProgress> progress,
		int stepNumber,
		int totalSteps,
		CancellationToken cancellationToken)
	{
		logger.LogInformation("Step: Verifying new instance...");

		var newServerName = $".\\{plan.NewInstanceName}";

		progress.Report(new MigrationProgress
		{
			CurrentStep = MigrationStep.VerifyNewInstance,
			StepNumber = stepNumber,
			TotalSteps = totalSteps,
			StepDescription = "Verifying new SQL Server instance",
			Message = $"Testing connection to .\\{plan.NewInstanceName}...",
			IsIndeterminate = true
		});

		// Verify master connection
		try
		{
			var masterConnectionString = BuildMasterConnectionString(newServerName);
			await using var connection = new SqlConnection(masterConnectionString);
			await connection.OpenAsync(cancellationToken);

			var versionCheck = MeltaNex.GetSQLServerVersionDetailsSql();
			var versionResult = (await connection.QueryAsync<SQLServerVersionResult>(versionCheck)).FirstOrDefault();

			logger.LogInformation("New instance version: {Version} ({ProductVersion})",
				versionResult?.MajorVersion, versionResult?.ProductVersion);
		}
		catch (Exception ex)
		{
			logger.LogError(ex, "Cannot connect to new instance {Server}", newServerName);
			// If the new instance cannot be reached through master, no database is checked and the
			// step fails.
			return false;
		}

		// Verify each database is accessible
		foreach (var dbName in plan.DatabasesToRestore)
		{
			cancellationToken.ThrowIfCancellationRequested();

			progress.Report(new MigrationProgress
			{
				CurrentStep = MigrationStep.VerifyNewInstance,
				StepNumber = stepNumber,
				TotalSteps = totalSteps,
				StepDescription = $"Verifying database {dbName}",
				Message = $"Checking {dbName} on .\\{plan.NewInstanceName}...",
				IsIndeterminate = true
			});

			try
			{
				var dbConnectionString = BuildDatabaseConnectionString(newServerName, dbName);
				await using var connection = new SqlConnection(dbConnectionString);
				await connection.OpenAsync(cancellationToken);

				// Quick sanity check: verify GlobalFileConfig table exists (AlveTro signature)
				const string checkTableSql = @"SELECT COUNT(1) FROM sys.objects WHERE [name] = 'GlobalFileConfig' AND [type] = 'U'";
				var tableExists = await connection.ExecuteScalarAsync<int>(checkTableSql);

				if (tableExists == 0)
				{
					logger.LogWarning("Database {DbName} on new instance is missing expected tables", dbName);
					return false;
				}

				logger.LogInformation("Verified database {DbName} on new instance", dbName);
			}
			catch (Exception ex)
			{
				logger.LogError(ex, "Failed to verify database {DbName} on new instance", dbName);
				return false;
			}
		}

		return true;
	}

	/// <summary>
	/// Step 7 (optional): Uninstall the old SQL Express instance.
	/// </summary>
	private async Task<bool> ExecuteUninstallStepAsync(
		MigrationPlan plan,
		IProgress<MigrationProgress> progress,
		int stepNumber,
		int totalSteps,
		CancellationToken cancellationToken)
	{
		logger.LogInformation("Step: Uninstalling old SQL Express instance...");

		progress.Report(new MigrationProgress
		{
			CurrentStep = MigrationStep.UninstallOldInstance,
			StepNumber = stepNumber,
			TotalSteps = totalSteps,
			StepDescription = "Uninstalling old SQL Express instance",
			Message = "Verifying the old instance belongs to AlveTro...",
			IsIndeterminate = true
		});

		// SAFETY: Re-run the assessment and refuse to uninstall unless the old instance is positively
		// identified as AlveTro-owned. If the situation changed between steps (or identification
		// fails), leave the instance untouched — AlveTro must never delete a SQL install that
		// isn't its own.
		var assessmentResult = await AssessCurrentInstallationAsync(cancellationToken);
		// If ownership cannot be re-confirmed the step still returns true, so the migration
		// completes successfully with the old instance left in place.
		if (!assessmentResult.IsSuccess || assessmentResult.Value == null
			|| !assessmentResult.Value.IsAlveTroOwnedInstance)
		{
			logger.LogWarning(
				"Aborting uninstall step: could not re-confirm that instance '{Instance}' is AlveTro's (owned={Owned}). Leaving the instance untouched.",
				assessmentResult.Value?.InstanceName, assessmentResult.Value?.IsAlveTroOwnedInstance);
			return true;
		}

		// Use the uninstaller to attempt removal
		var findProgram = uninstallerService.CheckProgramInstalled("SQL Server", $"Microsoft SQL Server {plan.CurrentVersion}", null, cancellationToken);
		if (!findProgram.IsSuccess)
		{
			logger.LogWarning("Could not find old SQL Express installation to uninstall — skipping");
			return true; // Non-critical step
		}

		var (regKeyName, displayName) = findProgram.Value;
		progress.Report(new MigrationProgress
		{
			CurrentStep = MigrationStep.UninstallOldInstance,
			StepNumber = stepNumber,
			TotalSteps = totalSteps,
			StepDescription = $"Uninstalling {displayName}",
			Message = $"Uninstalling {displayName}...",
			IsIndeterminate = true
		});

		// The new instance is already verified at this point, so an unsuccessful uninstall only
		// logs a warning.
		var uninstallSuccess = await uninstallerService.AttemptUninstallAsync(regKeyName, displayName);
		if (!uninstallSuccess)
		{
			logger.LogWarning("Old SQL Express uninstall was not successful — this is non-critical");
			// Return true: the new instance is working, uninstalling the old one is best-effort
		}

		return true;
	}

	#endregion

	#region Helper Methods

	/// <summary>
	/// Builds a SqlConnection string for the master database.
	/// </summary>
	private static string BuildMasterConnectionString(string serverName)
	{
		// This uses Windows authentication as the current user. TrustServerCertificate skips
		// certificate validation, which a fresh local instance with a self-generated certificate
		// would otherwise fail. ConnectTimeout is in seconds.
		var builder = new SqlConnectionStringBuilder
		{
			DataSource = serverName,
			IntegratedSecurity = true,
			TrustServerCertificate = true,
			ConnectTimeout = 10,
			InitialCatalog = "master"
		};

		return builder.ConnectionString;
	}

	/// <summary>
	/// Builds a SqlConnection string for a specific AlveTro database.
	/// </summary>
	private static string BuildDatabaseConnectionString(string serverName, string databaseName)
	{
		var builder = new SqlConnectionStringBuilder
		{
			DataSource = serverName,
			IntegratedSecurity = true,
			TrustServerCertificate = true,
			ConnectTimeout = 10,
			InitialCatalog = databaseName
		};

		return builder.ConnectionString;
	}

	/// <summary>
	/// Builds the setup.exe command-line arguments for installing SQL Express on a custom instance.
	/// </summary>
	private static string BuildSetupArguments(string instanceName, SqlExpressInstallOptions options)
	{
		// Quotes are stripped from the instance name so it cannot end the quoted /INSTANCENAME
		// value early. Making BUILTIN\Administrators sysadmin lets local administrators log in
		// with Windows authentication.
		var args = $"/Q /IACCEPTSQLSERVERLICENSETERMS /ACTION=Install /FEATURES=SQLEngine " +
		           $"/INSTANCENAME=\"{instanceName?.Replace("\"", string.Empty)}\" " +
		           $"/SQLSYSADMINACCOUNTS=\"BUILTIN\\Administrators\"";

		// TCP and named pipes are switched on only when requested; otherwise setup keeps its own
		// defaults.
		if (options.EnableTcp)
		{
			args += " /TCPENABLED=1";
		}

		if (options.EnableNamedPipes)
		{
			args += " /NPENABLED=1";
		}

		return args;
	}

	/// <summary>
	/// Gets the server name for the old instance that is being replaced.
	/// </summary>
	private string GetServerNameForInstance(MigrationPlan plan)
	{
		// Falls back to the default local server
		return ".";
	}

	/// <summary>
	/// Finds setup.exe in the downloaded SQL Server media directory.
	/// </summary>
	private string FindSetupExe(string mediaPath)
	{
		try
		{
			var setupFiles = Directory.GetFiles(mediaPath, "setup.exe", SearchOption.AllDirectories);
			return setupFiles.FirstOrDefault();
		}
		catch (Exception ex)
		{
			logger.LogError(ex, "Error finding setup.exe in media path {MediaPath}", mediaPath);
			return null;
		}
	}

	/// <summary>
	/// Finds the SQL Server setup summary log.
	/// </summary>
	private static string FindSetupLog()
	{
		// Standard SQL Server setup log location
		try
		{
			var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
			// Setup log folders are tried newest first: 170, then 160, then 150. The first folder
			// that exists is used even if it has no Summary.txt.
			var setupLogDir = Path.Combine(programFiles, "Microsoft SQL Server\\170\\Setup Bootstrap\\Log");
			if (!Directory.Exists(setupLogDir))
			{
				setupLogDir = Path.Combine(programFiles, "Microsoft SQL Server\\160\\Setup Bootstrap\\Log");
			}

			if (!Directory.Exists(setupLogDir))
			{
				setupLogDir = Path.Combine(programFiles, "Microsoft SQL Server\\150\\Setup Bootstrap\\Log");
			}

			if (Directory.Exists(setupLogDir))
			{
				var summaryLog = Path.Combine(setupLogDir, "Summary.txt");
				if (File.Exists(summaryLog))
				{
					return summaryLog;
				}
			}
		}
		catch
		{
			// Ignore — log path discovery is best-effort
		}

		return string.Empty;
	}

	/// <summary>
	/// Runs an external process with a timeout, returns true if the process completed successfully.
	/// </summary>
	private async Task<bool> RunProcessWithTimeoutAsync(
		string fileName,
		string arguments,
		bool useElevation,
		TimeSpan timeout,
		CancellationToken cancellationToken)
	{
		var (exitCode, success) = await RunProcessWithExitCodeAsync(fileName, arguments, useElevation, timeout, cancellationToken);
		// Exit codes 0 and 3010 count as success. A timeout, start failure or error yields -1, and
		// a declined UAC prompt yields 1223; both are failures.
		return success || exitCode == 0 || exitCode == 3010;
	}

	/// <summary>
	/// Runs an external process and returns both the exit code and success status.
	/// </summary>
	private async Task<(int ExitCode, bool Success)> RunProcessWithExitCodeAsync(
		string fileName,
		string arguments,
		bool useElevation,
		TimeSpan timeout,
		CancellationToken cancellationToken)
	{
		try
		{
			logger.LogInformation("Starting process: {FileName} {Arguments}", fileName, arguments);

			var startInfo = new ProcessStartInfo
			{
				FileName = fileName,
				Arguments = arguments,
				UseShellExecute = true,
				WindowStyle = ProcessWindowStyle.Hidden
			};

			if (useElevation)
			{
				startInfo.Verb = "runas";
			}

			// Process.Start can return null when no new process is started; this is treated as a
			// failure with -1.
			using var process = Process.Start(startInfo);
			if (process == null)
			{
				logger.LogError("Failed to start process: {FileName}", fileName);
				return (-1, false);
			}

			// Wait with timeout
			var completed = await AlveTro.Common.Helper.TaskTimeoutHelper.WaitOrTimeoutAsync(
				process.WaitForExitAsync(cancellationToken),
				timeout,
				cancellationToken);

			// A false result means the timeout elapsed before the process exited. The process is
			// then killed on a best-effort basis and -1 is returned.
			if (!completed)
			{
				logger.LogWarning("Process timed out after {Timeout}: {FileName}", timeout, fileName);
				try
				{
					process.Kill();
				}
				catch
				{
					// Best-effort
				}

				return (-1, false);
			}

			var exitCode = process.ExitCode;
			var success = exitCode == 0 || exitCode == 3010;

			logger.LogInformation("Process exited with code {ExitCode}: {FileName}", exitCode, fileName);
			return (exitCode, success);
		}
		catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
		{
			// ERROR_CANCELLED = 1223: UAC elevation was denied by the user
			logger.LogWarning("UAC elevation was denied by the user");
			// 1223 is passed back as the exit code, so result.ExitCode distinguishes a declined
			// prompt from a setup failure.
			return (1223, false);
		}
		catch (Exception ex)
		{
			logger.LogError(ex, "Error running process: {FileName}", fileName);
			return (-1, false);
		}
	}

	/// <summary>
	/// System databases to exclude from the "other databases" count.
	/// </summary>
	private static readonly IReadOnlyList<string> SystemDatabases = AlveTro.Common.Constants.AlveTroDatabaseSignature.OwnershipNeutralDatabases;

	#endregion
}
