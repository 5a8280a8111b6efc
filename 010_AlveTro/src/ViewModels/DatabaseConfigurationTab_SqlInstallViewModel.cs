using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using Microsoft.Extensions.Logging;
using AlveTro.Common.Services;
using AlveTro.Services.SqlServerServices;
using AlveTro.Services.SqlServerServices.Models;

namespace AlveTro.ViewModels
{
    /// <summary>
    /// DevExpress generates a runtime subclass, so the virtual properties raise change
    /// notifications on set, but the computed ones still need explicit RaisePropertiesChanged
    /// calls.
    /// </summary>
    [POCOViewModel]
    public class DatabaseConfigurationTab_SqlInstallViewModel : ViewModelBase
    {
        private readonly ILogger<DatabaseConfigurationTab_SqlInstallViewModel> logger;
        private readonly ISqlExpressMigrationService migrationService;
        private readonly IDatabaseConnectionService databaseConnectionService;
        private CancellationTokenSource cancellationTokenSource;

        public DatabaseConfigurationTab_SqlInstallViewModel(
            ILogger<DatabaseConfigurationTab_SqlInstallViewModel> logger,
            ISqlExpressMigrationService migrationService,
            IDatabaseConnectionService databaseConnectionService)
        {
            this.logger = logger;
            this.migrationService = migrationService;
            this.databaseConnectionService = databaseConnectionService;
            Header = "SQL Server Install";
            IsEnabled = true;
        }

        #region Properties

        public virtual string Header { get; set; }
        public virtual bool IsEnabled { get; set; }

        /// <summary>
        /// Assessment result from scanning the SQL Server environment.
        /// </summary>
        public virtual SqlServerAssessment Assessment { get; set; }

        /// <summary>
        /// Whether an assessment has been run (Assessment is not null).
        /// </summary>
        public virtual bool HasAssessment => Assessment != null;

        /// <summary>
        /// Whether the install-options UI should be shown (fresh install, upgrade or separate instance).
        /// </summary>
        public virtual bool ShowInstallOptions =>
            Assessment?.Recommendation == SqlInstallRecommendation.InstallFresh ||
            Assessment?.Recommendation == SqlInstallRecommendation.UpgradeAvailable ||
            Assessment?.Recommendation == SqlInstallRecommendation.InstallSeparateInstance;

        /// <summary>
        /// Whether no-action-needed UI should be shown.
        /// </summary>
        public virtual bool IsNoActionNeeded =>
            Assessment?.Recommendation == SqlInstallRecommendation.NoActionNeeded;

        /// <summary>
        /// Whether repair-needed UI should be shown.
        /// </summary>
        public virtual bool IsRepairNeeded =>
            Assessment?.Recommendation == SqlInstallRecommendation.RepairNeeded;

        /// <summary>
        /// The migration plan built from assessment + install options.
        /// </summary>
        public virtual MigrationPlan MigrationPlan { get; set; }

        /// <summary>
        /// Whether the plan review step should be shown.
        /// </summary>
        public virtual bool ShowPlanReview =>
            MigrationPlan != null && !IsWorking && !ShowResult;

        /// <summary>
        /// User choice for uninstalling old instance after migration.
        /// </summary>
        public virtual bool IncludeUninstallOldInstance { get; set; }

        /// <summary>
        /// Whether uninstalling the old instance is available.
        /// </summary>
        public virtual bool CanUninstallOldInstance =>
            MigrationPlan?.CanUninstallOldInstance ?? false;

        /// <summary>
        /// Whether a long-running operation is in progress.
        /// </summary>
        public virtual bool IsWorking { get; set; }

        /// <summary>
        /// Whether an assessment is currently being run.
        /// </summary>
        public virtual bool IsAssessing { get; set; }

        /// <summary>
        /// The progress message shown during migration.
        /// </summary>
        public virtual string ProgressMessage { get; set; } = string.Empty;

        /// <summary>
        /// 0-100 percent complete across the entire migration.
        /// </summary>
        public virtual double ProgressPercent { get; set; }

        /// <summary>
        /// Whether the progress bar is indeterminate.
        /// </summary>
        public virtual bool IsProgressIndeterminate { get; set; }

        /// <summary>
        /// Current step number.
        /// </summary>
        public virtual int CurrentStepNumber { get; set; }

        /// <summary>
        /// Total number of steps in the migration.
        /// </summary>
        public virtual int TotalStepCount { get; set; }

        /// <summary>
        /// Description of the current migration step.
        /// </summary>
        public virtual string CurrentStepDescription { get; set; } = string.Empty;

        /// <summary>
        /// The migration result, shown after migration completes.
        /// </summary>
        public virtual MigrationResult MigrationResult { get; set; }

        /// <summary>
        /// Whether the result UI should be shown.
        /// </summary>
        public virtual bool ShowResult => MigrationResult != null;

        /// <summary>
        /// Whether the migration succeeded.
        /// </summary>
        public virtual bool ResultSuccess => MigrationResult?.Success ?? false;

        /// <summary>
        /// Whether a reboot is needed.
        /// </summary>
        public virtual bool ResultRebootRequired => MigrationResult?.RebootRequired ?? false;

        /// <summary>
        /// Backup file paths from the migration.
        /// </summary>
        public virtual ObservableCollection<string> BackupPaths { get; set; } = new ObservableCollection<string>();

        /// <summary>
        /// Warning about other SQL databases that will continue on the old instance.
        /// </summary>
        public virtual string MultiStoreWarning { get; set; } = string.Empty;

        /// <summary>
        /// Error message to display.
        /// </summary>
        public virtual string ErrorMessage { get; set; } = string.Empty;

        /// <summary>
        /// Install options - instance name.
        /// </summary>
        public virtual string InstanceName { get; set; } = "SQLEXPRESS";

        /// <summary>
        /// Install options - use Windows Authentication.
        /// </summary>
        public virtual bool UseWindowsAuth { get; set; } = true;

        /// <summary>
        /// Install options - enable TCP/IP.
        /// </summary>
        public virtual bool EnableTcp { get; set; } = true;

        /// <summary>
        /// Install options - enable Named Pipes.
        /// </summary>
        public virtual bool EnableNamedPipes { get; set; } = true;

        /// <summary>
        /// Install options - prefer SQL Express 2025.
        /// </summary>
        public virtual bool PreferSqlExpress2025 { get; set; } = true;

        /// <summary>
        /// Whether the active connection was updated to the migrated instance.
        /// </summary>
        public virtual bool ConnectionUpdated { get; set; }

        #endregion

        #region Commands

        /// <summary>
        /// Step 1: Assess the current SQL Server installation.
        /// </summary>
        [Command]
        public async Task AssessInstallationAsync()
        {
            IsAssessing = true;
            // IsWorking is set together with IsAssessing so that the plan and migration commands
            // are blocked during the scan.
            IsWorking = true;
            ErrorMessage = string.Empty;
            // Clearing the plan and result makes a fresh assessment restart the wizard from step
            // 1.
            MigrationPlan = null;
            MigrationResult = null;
            RaisePropertiesChanged();

            try
            {
                var result = await migrationService.AssessCurrentInstallationAsync();
                if (result.IsSuccess)
                {
                    Assessment = result.Value;
                }
                else
                {
                    ErrorMessage = $"Assessment failed: {result.ErrorMessage}";
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error assessing SQL Server installation");
                ErrorMessage = $"Error: {ex.Message}";
            }
            finally
            {
                IsAssessing = false;
                IsWorking = false;
                RaisePropertiesChanged();
            }
        }

        /// <summary>
        /// Step 2: Build a migration plan from the assessment and install options.
        /// </summary>
        public bool CanBuildPlan() => HasAssessment && ShowInstallOptions && !IsWorking;

        [Command]
        public async Task BuildPlanAsync()
        {
            // This guard is needed because the command can run without checking CanBuildPlan.
            if (Assessment == null)
                return;

            // Captured before the first await so that a ResetState during the call cannot null the
            // assessment passed to the service.
            var assessment = Assessment;
            IsWorking = true;
            ErrorMessage = string.Empty;
            RaisePropertiesChanged();

            try
            {
                var options = new SqlExpressInstallOptions
                {
                    InstanceName = InstanceName,
                    UseWindowsAuth = UseWindowsAuth,
                    EnableTcp = EnableTcp,
                    EnableNamedPipes = EnableNamedPipes,
                    PreferSqlExpress2025 = PreferSqlExpress2025
                };

                var result = await migrationService.BuildMigrationPlanAsync(assessment, options);
                if (result.IsSuccess)
                {
                    MigrationPlan = result.Value;
                }
                else
                {
                    ErrorMessage = $"Failed to build migration plan: {result.ErrorMessage}";
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error building migration plan");
                ErrorMessage = $"Error: {ex.Message}";
            }
            finally
            {
                IsWorking = false;
                RaisePropertiesChanged();
            }
        }

        /// <summary>
        /// Step 3: Execute the full migration.
        /// </summary>
        public bool CanBeginMigration() => MigrationPlan != null && !IsWorking;

        [Command]
        public async Task BeginMigrationAsync()
        {
            if (MigrationPlan == null)
                return;

            // Captured locally because MigrationPlan can be reset while the confirmation dialog or
            // the migration is awaiting.
            var plan = MigrationPlan;

            // Safety confirmation for separate-instance installs: the discovered SQL
            // instance (e.g. ECi IxvaTec POS) will be left exactly as it is.
            if (plan.RequiresSeparateInstance)
            {
                // Only the assessed instance name is shown; if no assessment is held, a generic
                // phrase fills the prompt.
                var discoveredInstance = Assessment?.InstanceName ?? "the existing instance";
                var message =
                    $"A SQL Server instance ('{discoveredInstance}') that is NOT a AlveTro instance was found on this " +
                    $"computer. It may belong to another application, such as ECi IxvaTec POS.\n\n" +
                    $"AlveTro will install its OWN separate SQL Server instance ('.\\{plan.NewInstanceName}') " +
                    $"and will NOT modify, upgrade, or remove the existing instance.\n\n" +
                    $"Do you want to continue and install a separate AlveTro instance?";

                var confirmation = this.GetService<IMessageBoxService>().ShowMessage(
                    message,
                    "Install a Separate AlveTro Instance?",
                    MessageButton.YesNo,
                    MessageIcon.Warning);

                // Any answer other than Yes, including closing the dialog, leaves the working
                // state untouched and starts nothing.
                if (confirmation != MessageResult.Yes)
                {
                    ErrorMessage = "Installation cancelled. The existing SQL Server instance was left untouched.";
                    RaisePropertiesChanged();
                    return;
                }
            }

            // The working flag and the new token source are set only after confirmation, so
            // declining never leaves the view stuck in a busy state.
            IsWorking = true;
            MigrationResult = null;
            ErrorMessage = string.Empty;
            BackupPaths.Clear();
            cancellationTokenSource = new CancellationTokenSource();
            RaisePropertiesChanged();

            try
            {
                // Uninstall is requested only when the user ticked it and the plan allows it; a
                // stale tick from an earlier plan cannot force an uninstall.
                plan.WillUninstallOldInstance = IncludeUninstallOldInstance && CanUninstallOldInstance;

                // Options are read again from the current inputs rather than reused from
                // BuildPlanAsync, so edits made after the plan was built reach the migration.
                var options = new SqlExpressInstallOptions
                {
                    InstanceName = InstanceName,
                    UseWindowsAuth = UseWindowsAuth,
                    EnableTcp = EnableTcp,
                    EnableNamedPipes = EnableNamedPipes,
                    PreferSqlExpress2025 = PreferSqlExpress2025
                };

                // Progress<T> captures the UI synchronization context here, so the callback runs
                // on the UI thread and may touch bound properties.
                var progress = new Progress<MigrationProgress>(p =>
                {
                    CurrentStepNumber = p.StepNumber;
                    TotalStepCount = p.TotalSteps;
                    CurrentStepDescription = p.StepDescription;
                    ProgressMessage = p.Message;
                    ProgressPercent = p.PercentComplete;
                    IsProgressIndeterminate = p.IsIndeterminate;
                    // Only the progress fields are raised, which keeps the full derived-property
                    // refresh off the frequent progress path.
                    RaisePropertiesChanged(nameof(CurrentStepNumber), nameof(TotalStepCount),
                        nameof(CurrentStepDescription), nameof(ProgressMessage),
                        nameof(ProgressPercent), nameof(IsProgressIndeterminate));
                });

                var result = await migrationService.ExecuteMigrationAsync(plan, options, progress, cancellationTokenSource.Token);

                if (result.IsSuccess)
                {
                    var value = result.Value;
                    MigrationResult = value;
                    foreach (var path in value.BackupPaths)
                    {
                        BackupPaths.Add(path);
                    }

                    UpdateConnectionAfterMigration(value);
                }
                else
                {
                    // A failed result may still carry a partial MigrationResult, so the result
                    // view and any backups made before the failure are still shown.
                    MigrationResult = result.Value;
                    // The migration's own error message wins over the wrapper's message when both
                    // exist.
                    ErrorMessage = result.Value?.ErrorMessage ?? result.ErrorMessage;
                    if (result.Value?.BackupPaths?.Count > 0)
                    {
                        foreach (var path in result.Value.BackupPaths)
                        {
                            BackupPaths.Add(path);
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                ErrorMessage = "Migration was cancelled.";
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error during migration");
                ErrorMessage = $"Migration failed: {ex.Message}";
            }
            finally
            {
                // The token source is disposed and cleared on every exit path, which makes
                // CanCancelMigration false once the run ends.
                IsWorking = false;
                cancellationTokenSource?.Dispose();
                cancellationTokenSource = null;
                RaisePropertiesChanged();
            }
        }

        /// <summary>
        /// Cancel an in-progress migration.
        /// </summary>
        public bool CanCancelMigration() => IsWorking && cancellationTokenSource != null;

        [Command]
        public void CancelMigration()
        {
            try
            {
                // The null-conditional keeps a cancel that arrives after completion from throwing;
                // the actual stop is left to the service observing the token.
                cancellationTokenSource?.Cancel();
                ProgressMessage = "Cancelling migration...";
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Error cancelling migration");
            }
        }

        /// <summary>
        /// Reset the view model to start over (clear assessment, plan, result).
        /// </summary>
        [Command]
        public void ResetState()
        {
            Assessment = null;
            MigrationPlan = null;
            MigrationResult = null;
            ErrorMessage = string.Empty;
            ProgressMessage = string.Empty;
            ProgressPercent = 0;
            BackupPaths.Clear();
            RaisePropertiesChanged();
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// This runs only after a successful migration. A failure here is reported, not thrown, so
        /// the migration is still shown as successful.
        /// </summary>
        private void UpdateConnectionAfterMigration(MigrationResult result)
        {
            try
            {
                // For example, a NewInstanceName of ALVETRO gives the server name
                // .\ALVETRO on the local machine.
                var newServer = $".\\{result.NewInstanceName}";

                // Add connections for each restored database
                bool isFirst = true;
                // Every restored database becomes a known connection, and only the first in plan
                // order becomes active.
                foreach (var dbName in MigrationPlan?.DatabasesToRestore ?? new List<string>())
                {
                    databaseConnectionService.AddConnection(newServer, dbName);
                    if (isFirst)
                    {
                        databaseConnectionService.SetActiveConnection(newServer, dbName);
                        isFirst = false;
                    }
                }

                // When no databases were restored, a default AlveTro3 connection is added and
                // made active, so there is always one active connection.
                if (MigrationPlan?.DatabasesToRestore == null || MigrationPlan.DatabasesToRestore.Count == 0)
                {
                    databaseConnectionService.AddConnection(newServer, "AlveTro3");
                    databaseConnectionService.SetActiveConnection(newServer, "AlveTro3");
                }

                ConnectionUpdated = true;
                logger.LogInformation("Updated active database connection to {Server}", newServer);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to update database connection after migration");
                ErrorMessage = "Migration succeeded but failed to update the database connection. " +
                               "Please update your connection manually in Database Configuration.";
            }
        }

        /// <summary>
        /// This refreshes the computed properties, whose values follow from Assessment,
        /// MigrationPlan and MigrationResult and so are not covered by generated setter
        /// notifications.
        /// </summary>
        private void RaisePropertiesChanged()
        {
            RaisePropertiesChanged(nameof(HasAssessment));
            RaisePropertiesChanged(nameof(ShowInstallOptions));
            RaisePropertiesChanged(nameof(IsNoActionNeeded));
            RaisePropertiesChanged(nameof(IsRepairNeeded));
            RaisePropertiesChanged(nameof(ShowPlanReview));
            RaisePropertiesChanged(nameof(CanUninstallOldInstance));
            RaisePropertiesChanged(nameof(ShowResult));
            RaisePropertiesChanged(nameof(ResultSuccess));
            RaisePropertiesChanged(nameof(ResultRebootRequired));
            RaisePropertiesChanged(nameof(ConnectionUpdated));
        }

        #endregion
    }
}
