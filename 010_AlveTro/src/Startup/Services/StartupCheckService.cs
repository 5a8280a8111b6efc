using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Dapper;
using AlveTro.Common;
using AlveTro.Common.Enums;
using AlveTro.Common.Services;
using AlveTro.Common.Services.Background;
using AlveTro.ComponentLicensing;
using AlveTro.Ftp.Licensing;
using AlveTro.Services.AutoUpdate;
using AlveTro.Services.ConfigurationServices;
using AlveTro.Startup.Enums;
using AlveTro.Startup.Models;
using AlveTro.Startup.ViewModels;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace AlveTro.Startup.Services
{
    /// <summary>
    /// Implementation of startup check service that orchestrates database validation and license validation.
    ///
    /// Main entry point for all startup checks. Coordinates:
    /// - Database connection validation and configuration
    /// - License validation (including offline mode)
    /// - All background service initialization
    /// </summary>
    public partial class StartupCheckService : IStartupCheckService
    {
        /// <summary>
        /// Set once InitializeServicesAsync has finished; cleared by ResetStartupChecksFlag when the
        /// database changes.
        /// </summary>
        public bool AppStartupChecksCompleted { get; private set; } = false;

        private readonly ILogger<StartupCheckService> _logger;
        private readonly IDatabaseConnectionService _databaseConnectionService;
        private readonly ILicenseValidationService _licenseValidationService;
        /// <summary>
        /// The concrete settings service: it holds the cached application license read by the
        /// license-change handler, the version-gate and rebuild settings read during startup, and
        /// the offline-license mode written after license validation.
        /// </summary>
        private readonly ApplicationSettingsService _applicationSettingsService;
        /// <summary>
        /// Supplies the appsettings.json fallback license names and keys for Z.Dapper.Plus and
        /// Z.BulkOperations, and the MySql:Pwd entry whose presence alone goes into the report.
        /// </summary>
        private readonly IConfiguration _configuration;
        private readonly IBribeNexLicenseService _bribeNexLicenseService;
        private readonly IDemoModeService _demoModeService;
        private readonly ILicenseChecker _licenseChecker;
        private readonly IBribeNexLicenseValidator _bribeNexLicenseValidator;  // Startup validator for IP*Works licenses
        /// <summary>
        /// Holds the Z license name and key pairs that last validated, under the cache keys
        /// "Z.DapperPlus" and "Z.BulkOperations", so later starts try them before appsettings.json.
        /// </summary>
        private readonly IComponentLicenseCache _componentLicenseCache;
        private readonly IAutoUpdateService _autoUpdateService;
        private readonly IConnectionRegistryCleanupService _connectionRegistryCleanupService;
        /// <summary>
        /// Denominator for every percentage: four counted steps (database, configuration, license,
        /// services), so each completed step adds 25 percent through integer division.
        /// </summary>
        private const int TotalSteps = 4;
        /// <summary>
        /// Queried only while the destructive-rebuild setting is on, to find the job that startup
        /// waits for.
        /// </summary>
        private readonly IBackgroundJobStatusService _backgroundJobStatusService;
        private readonly IRuntimeRepairService _runtimeRepairService;
        private readonly ISettingsFolderRepairService _settingsFolderRepairService;

        /// <summary>
        /// Owner window passed to the runtime and settings-folder repair dialogs; null until
        /// SetStartupWindow is called.
        /// </summary>
        private Window? _startupWindow;
        /// <summary>
        /// Once-only flag for the whole instance: the settings-folder repair dialog is shown for
        /// the first critical report only, across repeated RunStartupChecksAsync calls on this
        /// service.
        /// </summary>
        private bool _programDataAccessDialogShown;
        /// <summary>
        /// Once-only flag for the pre-setup update attempt, set before the attempt runs, so a
        /// failed or thrown attempt is not repeated when the database window is reached again.
        /// </summary>
        private bool _preDatabaseUpdateChecked;

        /// <summary>
        /// Passed to IsLive as the age limit when picking the job to wait for; the wait ignores any
        /// job that IsLive rejects under this limit.
        /// </summary>
        private static readonly TimeSpan StaleAfter = TimeSpan.FromMinutes(2);
        /// <summary>
        /// Delay between status polls during the rebuild wait; at 2 seconds, a rebuild that lasts
        /// one minute costs about 30 polls and 30 progress entries.
        /// </summary>
        private static readonly TimeSpan RebuildPollInterval = TimeSpan.FromSeconds(2);

        /// <summary>
        /// Resets the startup checks flag. Called when database connection changes
        /// so that validations will run again with the new database.
        /// </summary>
        public void ResetStartupChecksFlag()
        {
            _logger.LogDebug("Resetting AppStartupChecksCompleted flag for database change");
            // Clearing the flag is all this method does; the loop in RunStartupChecksAsync is what
            // reruns the checks, and InitializeServicesAsync sets the flag again at its end.
            AppStartupChecksCompleted = false;
        }

        /// <summary>
        /// Takes every collaborator through dependency injection and stores it; the only work
        /// beyond assignment is the LicenseStatusChanged subscription, so the handler is live from
        /// construction, before any startup check has run.
        /// </summary>
        public StartupCheckService(
            ILogger<StartupCheckService> logger,
            IDatabaseConnectionService databaseConnectionService,
            ILicenseValidationService licenseValidationService,
            ApplicationSettingsService applicationSettingsService,
            IConfiguration configuration,
            IBribeNexLicenseService bribeNexLicenseService,
            IDemoModeService demoModeService,
            ILicenseChecker licenseChecker,
            IBribeNexLicenseValidator bribeNexLicenseValidator,
            IComponentLicenseCache componentLicenseCache,
            IAutoUpdateService autoUpdateService,
            IConnectionRegistryCleanupService connectionRegistryCleanupService,
            IBackgroundJobStatusService backgroundJobStatusService,
            IRuntimeRepairService runtimeRepairService,
            ISettingsFolderRepairService settingsFolderRepairService)
        {
            _runtimeRepairService = runtimeRepairService;
            _settingsFolderRepairService = settingsFolderRepairService;
            _logger = logger;
            _databaseConnectionService = databaseConnectionService;
            _licenseValidationService = licenseValidationService;
            _applicationSettingsService = applicationSettingsService;
            _configuration = configuration;
            _bribeNexLicenseService = bribeNexLicenseService;
            _demoModeService = demoModeService;
            _licenseChecker = licenseChecker;
            _bribeNexLicenseValidator = bribeNexLicenseValidator;
            _componentLicenseCache = componentLicenseCache;
            _autoUpdateService = autoUpdateService;
            _connectionRegistryCleanupService = connectionRegistryCleanupService;
            _backgroundJobStatusService = backgroundJobStatusService;

            // Subscribe to license status changes (expiration/revocation during session)
            _licenseValidationService.LicenseStatusChanged += OnLicenseStatusChanged;
        }

        /// <summary>
        /// Handles license status changes during runtime (expiration, revocation).
        /// Prompts user to revalidate license when status changes.
        /// </summary>
        private async void OnLicenseStatusChanged(object? sender, LicenseStatusChangedEventArgs e)
        {
            // The handler is async void, so the event raiser cannot await it or see its
            // exceptions; the catch at the end logs anything thrown inside instead.
            try
            {
                // Headless runs are checked first, ahead of demo mode, because every branch below
                // shows message boxes or a window.
                if (LaunchContext.IsHeadless)
                {
                    _logger.LogWarning("Headless run: licence status changed ({Message}) with no desktop to resolve it on; not prompting.", e.Message);
                    return;
                }

                // Don't prompt for revalidation if we're in demo mode
                if (_demoModeService.IsInDemoMode)
                {
                    // Demo mode suppresses every kind of status change here, service outages
                    // included, not only revalidation prompts.
                    _logger.LogInformation("License status changed while in demo mode — suppressing dialog");
                    return;
                }

                // One branch runs per event: an unavailable service takes precedence over the
                // expired and invalid flags, and an event with none of the three set does nothing.
                if (e.IsServiceUnavailable)
                {
                    // Service is down/unavailable - inform user but don't exit
                    _logger.LogWarning("Licensing service unavailable - {Message}", e.Message);

                    // A cached license that is still valid keeps working, so the outage
                    // is not worth interrupting the user for.
                    bool graceStillTrusted = _applicationSettingsService.ApplicationLicense?.IsValid == true;
                    // A null ApplicationLicense makes the comparison false, so with no cached
                    // license the outage dialog is shown.
                    if (graceStillTrusted)
                    {
                        _logger.LogInformation(
                            "Suppressing the licensing-outage dialog — the cached license is current (expires {ExpirationDate:d})",
                            _applicationSettingsService.ApplicationLicense?.ExpirationDate);
                        return;
                    }

                    // The message box runs through the application dispatcher, so it is shown on
                    // the UI thread whichever thread raised the event.
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        MessageBox.Show(
                            e.Message,
                            "Management Service Unavailable",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                    });
                }
                else if (e.IsExpired || e.IsInvalid)
                {
                    _logger.LogWarning("License status changed - Expired: {IsExpired}, Invalid: {IsInvalid}, Message: {Message}",
                        e.IsExpired, e.IsInvalid, e.Message);

                    // Show message and prompt for revalidation
                    await Application.Current.Dispatcher.InvokeAsync(async () =>
                    {
                        // Inform user
                        MessageBox.Show(
                            e.Message + "\n\nPlease revalidate your license.",
                            "License Validation Required",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);

                        // Show license configuration window for revalidation
                        var revalidationResult = await _licenseValidationService.ShowLicenseConfigurationWindowAsync(null);

                        // Outcomes are only logged here: a cancel, a switch back to database
                        // selection or a failure all leave the application running, whereas the
                        // same results during startup end it or restart the loop.
                        if (!revalidationResult.Success)
                        {
                            // A cancelled revalidation leaves the application running.
                            if (revalidationResult.Cancelled)
                            {
                                _logger.LogWarning("User cancelled license revalidation - application will continue with limited functionality");
                                return;
                            }

                            // The user elected to change the connection rather than revalidate the license.
                            if (revalidationResult.BackToDatabaseSelection)
                            {
                                _logger.LogInformation("User chose to return to database selection instead of revalidating the license");
                                return;
                            }

                            // A blank ErrorMessage is replaced by a fixed description, so the log
                            // entry still states a reason.
                            _logger.LogError("License revalidation failed: {Error}", string.IsNullOrWhiteSpace(revalidationResult.ErrorMessage) ? "the license configuration window closed without validating" : revalidationResult.ErrorMessage);
                        }
                        else
                        {
                            _logger.LogInformation("License revalidated successfully - Store: {StoreNumber}",
                                revalidationResult.StoreNumber);
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in OnLicenseStatusChanged");
            }
        }

        /// <summary>
        /// Sets the splash screen view model to be used for progress updates.
        /// Also passes it down to database and license sub-services.
        /// </summary>
        public void SetSplashViewModel(SplashScreenNewViewModel splashViewModel)
        {
            // Only forwarded: this class reports its own progress through the callback given to
            // RunStartupChecksAsync and keeps no reference to the view model.
            _databaseConnectionService.SetSplashViewModel(splashViewModel);
            _licenseValidationService.SetSplashViewModel(splashViewModel);
        }

        /// <summary>
        /// Sets the startup window to be used as owner for dialogs.
        /// </summary>
        public void SetStartupWindow(Window window)
        {
            // Call before RunStartupChecksAsync so the repair dialogs get an owner; the database
            // service receives the same window.
            _startupWindow = window;
            _databaseConnectionService.SetStartupWindow(window);
        }

        /// <summary>
        /// Checks the installed .NET runtime before anything else runs and, on an
        /// interactive run, shows the repair dialog when parts of it are missing.
        /// Non-fatal: any failure is logged and startup continues.
        /// </summary>
        private async Task CheckRuntimeIntegrityAsync(Action<StartupProgress> progressCallback, bool headless)
        {
            try
            {
                // Reported at 0 percent with no steps counted; the runtime check is not one of the
                // four TotalSteps.
                progressCallback(new StartupProgress { Message = "Checking .NET runtime", PercentComplete = 0, CompletedSteps = 0, TotalSteps = TotalSteps, StepCompleted = false });

                // Recheck returns the missing runtime parts; an empty list ends the check with no
                // further progress entry.
                var missing = _runtimeRepairService.Recheck();
                if (missing.Count == 0)
                {
                    return;
                }

                // Example: two missing parts A and B give the message ".NET runtime damaged —
                // missing A, B", flagged as an error while the count stays at 0 of 4.
                progressCallback(new StartupProgress { Message = ".NET runtime damaged — missing " + string.Join(", ", missing), PercentComplete = 0, CompletedSteps = 0, TotalSteps = TotalSteps, IsError = true, StepCompleted = true });

                // Either the caller's headless argument or LaunchContext.IsHeadless is enough to
                // skip the dialog.
                if (headless || LaunchContext.IsHeadless)
                {
                    return;
                }

                // Awaited, so startup does not move on to the settings-folder check until the
                // dialog has closed.
                await _runtimeRepairService.ShowRepairDialogAsync(_startupWindow, true);
            }
            catch (Exception ex)
            {
                // Any failure, including one from the dialog, is only logged; runtime problems
                // never stop startup from this method.
                _logger.LogWarning(ex, "Runtime integrity check could not run");
            }
        }

        /// <summary>
        /// Shows the non-fatal repair dialog when the ProgramData settings folder cannot be
        /// written or enumerated by this user. Shown at most once per service instance,
        /// also across a database-selection round trip.
        /// </summary>
        private async Task CheckProgramDataAccessAsync(Action<StartupProgress> progressCallback, bool headless)
        {
            try
            {
                // The folder scan runs off the UI thread.
                var report = await System.Threading.Tasks.Task.Run(_settingsFolderRepairService.Recheck);
                // Three outcomes: no problem returns quietly, non-critical problems are logged as
                // a warning, and only a critical problem reaches the error entry and the dialog.
                if (!report.HasAnyProblem)
                {
                    return;
                }

                if (!report.HasCriticalProblem)
                {
                    // Items we are blocked from reading or acting on, but not the folder itself — warn only.
                    _logger.LogWarning("Settings folder has non-critical access problems ({Path}): {Problems}", report.DirectoryPath, string.Join(" | ", report.Problems.Select(p => p.Description)));
                    return;
                }

                // The problem descriptions are joined into one log line with " | ", for example "a
                // | b" for two problems.
                _logger.LogError("ProgramData settings folder is not fully read/write for this user ({Path}): {Problems}", report.DirectoryPath, string.Join(" | ", report.Problems.Select(p => p.Description)));
                progressCallback(new StartupProgress { Message = "Settings folder is not writable — changes cannot be saved", PercentComplete = 0, CompletedSteps = 0, TotalSteps = TotalSteps, IsError = true, StepCompleted = true });

                if (headless || LaunchContext.IsHeadless)
                {
                    return;
                }

                // The flag is set before the dialog is awaited, so even a dialog that throws is
                // not shown a second time on this instance.
                if (_programDataAccessDialogShown)
                {
                    return;
                }
                _programDataAccessDialogShown = true;

                await _settingsFolderRepairService.ShowRepairDialogAsync(_startupWindow, true);
            }
            catch (Exception ex)
            {
                // Any exception, including one from the folder scan on the worker thread, is
                // logged as a warning and startup continues.
                _logger.LogWarning(ex, "ProgramData access check could not run");
            }
        }

        /// <summary>
        /// Runs application startup checks with progress reporting.
        /// Throws for required failures (DB config, configuration, license).
        ///
        /// Flow:
        /// 1. Configure database (connection string, validation)
        /// 2. Validate license (including offline mode)
        /// 3. Load configuration
        /// 4. Initialize background services
        /// </summary>
        public async Task RunStartupChecksAsync(
            Action<StartupProgress> progressCallback,
            CancellationToken cancellationToken,
            bool headless = false)
        {
            // Outer loop to allow restarting checks if database connection changes
            bool restartFromDatabase;

            // Latched true once ConfigureDapperAsync succeeds, so a return to database
            // selection does not configure Dapper a second time.
            bool dapperConfigured = false;

            // Both environment checks run once per call, ahead of the loop, so a return to
            // database selection does not repeat them; both catch their own exceptions.
            await CheckRuntimeIntegrityAsync(progressCallback, headless);

            await CheckProgramDataAccessAsync(progressCallback, headless);

            // Each pass runs the four counted steps in order; a pass repeats only when
            // ProcessLicenseResultAsync asks to go back to database selection and the user then
            // picks a database.
            do
            {
                restartFromDatabase = false;
                // The counter restarts at zero on each pass, so percentages after a return to
                // database selection climb from 0 again instead of going past 100.
                int completedSteps = 0;

                // Step 1: Validate database connection
                completedSteps = await ValidateDatabaseConnectionAsync(progressCallback, cancellationToken, completedSteps);

                // Only the caller's headless argument skips the rebuild wait; it runs between the
                // database step and the license step.
                if (!headless)
                {
                    await WaitForDestructiveRebuildAsync(progressCallback, cancellationToken);
                }

                // Update progress
                progressCallback(new StartupProgress
                {
                    Message = "Checking Application License",
                    PercentComplete = (completedSteps * 100) / TotalSteps,
                    CompletedSteps = completedSteps,
                    TotalSteps = TotalSteps,
                    StepCompleted = false
                });

                // Run Dapper.Plus configuration on a background thread while the license is validated.
                // Dapper configuration is independent of which DB was selected, so it runs on the
                // first iteration only. The license itself is validated on every iteration.
                var dapperConfigTask = dapperConfigured
                    ? null
                    : Task.Run(async () => await ConfigureDapperAsync(), cancellationToken);

                // The license check runs while the Dapper task works; its result or exception is
                // held and acted on only after the Dapper outcome, so a Dapper failure is thrown
                // first even when the license also failed.
                LicenseValidationResult? licenseResult = null;
                Exception? licenseException = null;

                try
                {
                    // At this point completedSteps is 1 after the database step, so the entry just
                    // reported showed (1*100)/4 = 25 percent.
                    licenseResult = await _licenseValidationService.ValidateLicenseAsync();
                }
                catch (Exception licEx)
                {
                    licenseException = licEx;
                }

                // Null on later passes once dapperConfigured is set, so the configuration result
                // is processed only on the pass that started the task.
                if (dapperConfigTask != null)
                {
                    bool dapperConfigSuccess = false;
                    Exception? dapperException = null;
                    try
                    {
                        // ConfigureDapperAsync catches its own exceptions and returns false, so
                        // this catch sees faults such as a Task.Run cancelled by the token before
                        // it started.
                        dapperConfigSuccess = await dapperConfigTask;
                    }
                    catch (Exception checkEx)
                    {
                        dapperException = checkEx;
                    }

                    // Process Dapper.Plus & Bulk Ops License configuration result
                    if (dapperException != null)
                    {
                        _logger.LogError(dapperException, "Configuration loading failed");
                        // The error entry keeps the current count, 1 of 4 on the first pass, and
                        // the exception is rethrown to end startup.
                        progressCallback(new StartupProgress
                        {
                            Message = $"Configuration Loading - FAILED: {dapperException.Message}",
                            PercentComplete = (completedSteps * 100) / TotalSteps,
                            CompletedSteps = completedSteps,
                            TotalSteps = TotalSteps,
                            IsError = true,
                            StepCompleted = true
                        });
                        throw dapperException;
                    }

                    // False means a license was missing or failed validation; the details already
                    // went through the license checker inside ConfigureDapperAsync.
                    if (!dapperConfigSuccess)
                    {
                        Exception dapperConfigErrorEx = new Exception("Dapper/BulkOperations configuration failed. Check appsettings.json for license keys.");
                        _logger.LogError(dapperConfigErrorEx, "Configuration loading failed");
                        progressCallback(new StartupProgress
                        {
                            Message = $"Configuration Loading - FAILED",
                            PercentComplete = (completedSteps * 100) / TotalSteps,
                            CompletedSteps = completedSteps,
                            TotalSteps = TotalSteps,
                            IsError = true,
                            StepCompleted = true
                        });
                        throw dapperConfigErrorEx;
                    }

                    // Latched only after success; every failure above throws out of the method, so
                    // no pass continues with Dapper unconfigured.
                    dapperConfigured = true;
                }

                // Update progress for Dapper.Plus & Bulk Operations
                completedSteps++;
                // The configuration step is counted on every pass, including passes where Dapper
                // was configured earlier, so the license step always starts from 2, 50 percent.
                progressCallback(new StartupProgress
                {
                    Message = "Configuration Loaded",
                    PercentComplete = (completedSteps * 100) / TotalSteps,
                    CompletedSteps = completedSteps,
                    TotalSteps = TotalSteps,
                    StepCompleted = true
                });

                // Check for license validation exception
                if (licenseException != null)
                {
                    // A license exception is thrown only after the configuration step has been
                    // reported, so its error entry shows 2 of 4 steps, 50 percent.
                    _logger.LogError(licenseException, "License validation failed");
                    progressCallback(new StartupProgress
                    {
                        Message = $"License Check - FAILED: {licenseException.Message}",
                        PercentComplete = (completedSteps * 100) / TotalSteps,
                        CompletedSteps = completedSteps,
                        TotalSteps = TotalSteps,
                        IsError = true,
                        StepCompleted = true
                    });
                    throw licenseException;
                }

                // Handle license result (may show configuration window if invalid)
                var licenseResultData = await ProcessLicenseResultAsync(licenseResult!, progressCallback, completedSteps, headless);
                // licenseResult, passed with the null-forgiving operator just above, is reached
                // only when licenseException is null, so the awaited result was stored; the
                // returned count is 3 after a valid or repaired license and stays 2 when going
                // back.
                completedSteps = licenseResultData.completedSteps;
                restartFromDatabase = licenseResultData.restartFromDatabase;

                // If user cancelled license config to change database, show DB selection window
                if (restartFromDatabase)
                {
                    // The counter is not touched on this path because the next pass resets it; the
                    // database window replaces the connection before the loop repeats.
                    _logger.LogInformation("User requested to return to database selection - showing database selection window");

                    // Update progress to show we're returning to database selection
                    progressCallback(new StartupProgress
                    {
                        Message = "Returning to Database Selection",
                        PercentComplete = 0,
                        CompletedSteps = 0,
                        TotalSteps = TotalSteps,
                        StepCompleted = false
                    });

                    // Show database connection window for user to select different database
                    var newDbResult = await _databaseConnectionService.ShowDatabaseConnectionWindowAsync();

                    // Cancelling this window ends startup with OperationCanceledException,
                    // carrying the window's error message when it has one.
                    if (!newDbResult.Success)
                    {
                        // User cancelled or error occurred
                        throw new OperationCanceledException(
                            !string.IsNullOrEmpty(newDbResult.ErrorMessage)
                                ? newDbResult.ErrorMessage
                                : "Database connection could not be established. User cancelled.");
                    }

                    _logger.LogInformation("Database selection completed - restarting startup checks with new database");

                    // Clears AppStartupChecksCompleted before the next pass;
                    // InitializeServicesAsync sets it again only when that pass gets through all
                    // four steps.
                    ResetStartupChecksFlag();
                    // Loop will restart with new database
                }
                else
                {
                    // Proceed with remaining validations
                    await InitializeServicesAsync(progressCallback, cancellationToken, completedSteps);
                    dapperConfigTask = null;
                    licenseResult = null;
                    licenseException = null;
                }
            }
            while (restartFromDatabase);
        }

        /// <summary>
        /// Validates the configured database connection, showing the database setup window when it
        /// is not usable, and checks that the database was not written by a newer program version.
        /// Returns the updated number of completed steps.
        /// </summary>
        private async Task<int> ValidateDatabaseConnectionAsync(Action<StartupProgress> progressCallback, CancellationToken cancellationToken, int completedSteps)
        {
            // Reports the start of the database step at 0 percent, whatever count the caller
            // passed in.
            progressCallback(new StartupProgress
            {
                Message = "Validating Database Connection",
                PercentComplete = 0,
                CompletedSteps = completedSteps,
                TotalSteps = TotalSteps,
                StepCompleted = false
            });

            try
            {
                // Yields once, so the rest of the method runs as a continuation and the caller
                // gets control back before the connection check begins.
                await Task.Yield();

                var validation = await _databaseConnectionService.ValidateConnectionAsync();
                // An unusable connection leads to the setup window; a usable one goes straight to
                // the version gate.
                if (!validation.IsValid)
                {
                    _logger.LogWarning("Database connection validation failed: {Error}", validation.ErrorMessage);
                    _logger.LogInformation("[STARTUP-BRANCH] DatabaseSetupRequired");

                    // Headless runs abort here, before any update attempt or window, with
                    // InvalidOperationException that the catch below reports and rethrows.
                    if (LaunchContext.IsHeadless)
                    {
                        _logger.LogError("Headless run: database connection is not usable ({Error}) and the setup window needs a desktop; aborting.", validation.ErrorMessage);
                        throw new InvalidOperationException("Headless run cannot reach the AlveTro database: " + validation.ErrorMessage);
                    }

                    // The update attempt comes before the window and returns true only when a
                    // restart is already under way; startup then unwinds with
                    // OperationCanceledException instead of opening the window.
                    if (await TryAutoUpdateBeforeDatabaseSetupAsync(progressCallback, completedSteps))
                    {
                        throw new OperationCanceledException("Restarting to apply a AlveTro update.");
                    }

                    var dbResult = await _databaseConnectionService.ShowDatabaseConnectionWindowAsync();
                    // A failed or cancelled window ends startup; an empty ErrorMessage falls back
                    // to a fixed cancellation text.
                    if (!dbResult.Success)
                    {
                        throw new OperationCanceledException(
                            !string.IsNullOrEmpty(dbResult.ErrorMessage)
                                ? dbResult.ErrorMessage
                                : "Database connection could not be established. User cancelled.");
                    }

                    // Each successful action logs and reports progress without counting a step,
                    // since the step is counted once after the version gate; Cancel and any action
                    // not listed throw OperationCanceledException.
                    switch (dbResult.Action)
                    {
                        case DatabaseAction.CreateNew:
                            _logger.LogInformation("Database created: {DatabaseName} on {ServerName}", dbResult.DatabaseName, dbResult.ServerName);
                            progressCallback(new StartupProgress
                            {
                                Message = "Database created successfully",
                                PercentComplete = (completedSteps * 100) / TotalSteps,
                                CompletedSteps = completedSteps,
                                TotalSteps = TotalSteps,
                                StepCompleted = false
                            });
                            _logger.LogInformation("New database created and configured successfully");
                            break;

                        case DatabaseAction.ConnectExisting:
                            _logger.LogInformation("Connected to existing database: {DatabaseName} on {ServerName}", dbResult.DatabaseName, dbResult.ServerName);
                            progressCallback(new StartupProgress
                            {
                                Message = "Connected to existing database",
                                PercentComplete = (completedSteps * 100) / TotalSteps,
                                CompletedSteps = completedSteps,
                                TotalSteps = TotalSteps,
                                StepCompleted = false
                            });
                            _logger.LogInformation("Connected to existing database successfully");
                            break;

                        case DatabaseAction.RestoreBackup:
                            _logger.LogInformation("Database restored from backup: {DatabaseName} on {ServerName}", dbResult.DatabaseName, dbResult.ServerName);
                            progressCallback(new StartupProgress
                            {
                                Message = "Database restored from backup",
                                PercentComplete = (completedSteps * 100) / TotalSteps,
                                CompletedSteps = completedSteps,
                                TotalSteps = TotalSteps,
                                StepCompleted = false
                            });
                            _logger.LogInformation("Database restored from backup successfully");
                            break;

                        case DatabaseAction.DemoMode:
                            _logger.LogInformation("Demo database installed: {DatabaseName} on {ServerName}", dbResult.DatabaseName, dbResult.ServerName);
                            progressCallback(new StartupProgress
                            {
                                Message = "Demo database installed",
                                PercentComplete = (completedSteps * 100) / TotalSteps,
                                CompletedSteps = completedSteps,
                                TotalSteps = TotalSteps,
                                StepCompleted = false
                            });
                            break;

                        case DatabaseAction.Cancel:
                        default:
                            throw new OperationCanceledException("Database configuration cancelled by user.");
                    }
                }

                // Version gate: warn when the database was last written by a newer program version
                await _applicationSettingsService.EnsureTableExistsAsync();
                // The settings table is ensured before this read, so a database that lacks the
                // table is not read before it exists.
                string storedDbVersion = await _applicationSettingsService.GetSettingDirectAsync(ApplicationSettingKey.DatabaseProgramVersion);

                // Only a running version older than the stored one triggers the gate; an equal or
                // newer version goes straight on to the step count.
                if (AlveTroVersionSettings.IsRunningVersionOlderThan(storedDbVersion))
                {
                    string runningVersion = AlveTroVersionSettings.ProgramVersionSemVer;
                    _logger.LogWarning("VERSION GATE: Running version {Running} is older than database version {Stored}", runningVersion, storedDbVersion);

                    // On a true result a shutdown is already in progress. Startup unwinds
                    // without counting the step, and no prompt is shown.
                    if (await TryAutoUpdateBeforeVersionGateAsync(progressCallback, completedSteps))
                    {
                        throw new OperationCanceledException("Restarting to apply a AlveTro update.");
                    }

                    // Unlike the setup branch, the headless check here comes after the update
                    // attempt, so a headless run can still install a published update before
                    // aborting.
                    if (LaunchContext.IsHeadless)
                    {
                        _logger.LogError("VERSION GATE: headless run against a database written by newer version {Stored} (running {Running}); aborting.", storedDbVersion, runningVersion);
                        throw new InvalidOperationException(
                            $"Application version {runningVersion} is older than database version {storedDbVersion}. " +
                            "Update required before this store can run unattended.");
                    }

                    // Any answer other than Yes, closing the box included, throws
                    // InvalidOperationException, which the catch below reports as a failed
                    // database step.
                    var answer = MessageBox.Show(
                        $"This database was last updated by AlveTro version {storedDbVersion}.\n\n" +
                        $"Your current version ({runningVersion}) is older and may not be compatible " +
                        "with this database.\n\nIt is strongly recommended that you update to the latest version.\n\nAre you sure you want to continue? Data loss can occur.",
                        "Update Required",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning);

                    if (answer != MessageBoxResult.Yes)
                    {
                        throw new InvalidOperationException($"Application version {runningVersion} is older than database version {storedDbVersion}. Update required.");
                    }

                    _logger.LogWarning("VERSION GATE: User chose to bypass version check and continue");
                }

                // Counted after the version gate, so a database that fails the gate never advances
                // the counter; from 0 this reports 1 of 4, 25 percent.
                completedSteps++;
                progressCallback(new StartupProgress
                {
                    Message = "Database Connection Validated",
                    PercentComplete = (completedSteps * 100) / TotalSteps,
                    CompletedSteps = completedSteps,
                    TotalSteps = TotalSteps,
                    StepCompleted = true
                });
                _logger.LogInformation("[STARTUP-BRANCH] DatabaseReady");

                // Clean up stale connection registry entries in the background
                _ = Task.Run(() => _connectionRegistryCleanupService.CleanupAsync(CancellationToken.None), CancellationToken.None);

                // The registry cleanup started just above is not awaited and gets
                // CancellationToken.None, so it keeps running after this method returns and
                // ignores the startup token; its exceptions are not observed here.
                return completedSteps;
            }
            catch (Exception ex)
            {
                // Every failure in the step, including the OperationCanceledException for a user
                // cancel or an update restart, is reported as a failed database step and rethrown
                // unchanged.
                _logger.LogError(ex, "Database connection validation failed");
                progressCallback(new StartupProgress
                {
                    Message = "Database Connection - FAILED: " + ex.Message,
                    PercentComplete = (completedSteps * 100) / TotalSteps,
                    CompletedSteps = completedSteps,
                    TotalSteps = TotalSteps,
                    IsError = true,
                    StepCompleted = true
                });
                throw;
            }
        }

        /// <summary>
        /// If a AlveTro update is available, download and apply it before the database
        /// selection window is shown, because that window is modal. Runs once per service instance.
        /// Returns true only when an update was applied and a restart is underway.
        /// </summary>
        private async Task<bool> TryAutoUpdateBeforeDatabaseSetupAsync(Action<StartupProgress> progressCallback, int completedSteps)
        {
            // An attached debugger skips the attempt without setting the flag; otherwise the flag
            // is set first, so the attempt runs at most once per instance even if it throws.
            if (Debugger.IsAttached || _preDatabaseUpdateChecked)
            {
                return false;
            }
            _preDatabaseUpdateChecked = true;

            try
            {
                progressCallback(new StartupProgress
                {
                    Message = "Checking for updates...",
                    PercentComplete = (completedSteps * 100) / TotalSteps,
                    CompletedSteps = completedSteps,
                    TotalSteps = TotalSteps,
                    StepCompleted = false
                });

                // A null guard result, a failed check or no available update all return false, so
                // the database window opens as usual.
                var check = await StartupUpdateGuard.CheckAsync(_autoUpdateService, _logger);

                if (check == null || !check.IsSuccess || !check.Value.IsUpdateAvailable)
                {
                    return false;
                }

                string targetVersion = _autoUpdateService.TargetFullRelease;
                _logger.LogInformation("PRE-DATABASE: update to {Version} available — downloading before the database setup window", targetVersion);

                progressCallback(new StartupProgress
                {
                    Message = "Downloading AlveTro " + targetVersion + "...",
                    PercentComplete = (completedSteps * 100) / TotalSteps,
                    CompletedSteps = completedSteps,
                    TotalSteps = TotalSteps,
                    StepCompleted = false
                });

                // The download progress callback ignores its argument, so the splash keeps the
                // fixed "Downloading" message until the download ends.
                var download = await StartupUpdateGuard.DownloadAsync(_autoUpdateService, _ => { }, _logger);
                // A null download result returns false without logging; a failed one is logged as
                // a warning first.
                if (download == null)
                {
                    return false;
                }
                if (!download.IsSuccess)
                {
                    _logger.LogWarning("PRE-DATABASE: update download failed: {Error}", download.ErrorMessage);
                    return false;
                }

                // ApplyUpdatesAndRestart runs synchronously; on success the shutdown is run
                // through the dispatcher on the UI thread and true tells the caller to unwind
                // startup.
                var apply = _autoUpdateService.ApplyUpdatesAndRestart();
                if (apply.IsSuccess)
                {
                    _logger.LogInformation("PRE-DATABASE: applied update to {Version}; restarting", targetVersion);
                    Application.Current.Dispatcher.Invoke(() => Application.Current.Shutdown());
                    return true;
                }

                // A failed apply has nothing to undo on this path, unlike the version-gate path,
                // which marks a sentinel before applying.
                _logger.LogWarning("PRE-DATABASE: update apply failed: {Error}", apply.ErrorMessage);
                return false;
            }
            catch (Exception ex)
            {
                // Exceptions from the check, download or apply end the attempt with false, so the
                // database window is still shown.
                _logger.LogWarning(ex, "PRE-DATABASE: update attempt failed — continuing to the database setup window");
                return false;
            }
        }

        /// <summary>
        /// Before warning the operator that this database was written by a newer
        /// build, check whether an update is already published and install it if so.
        /// Returns true when an upgrade was applied and a restart is under way;
        /// false to let the warning path run.
        /// </summary>
        private async Task<bool> TryAutoUpdateBeforeVersionGateAsync(Action<StartupProgress> progressCallback, int completedSteps)
        {
            // No once-only flag here: the attempt can run on every pass that meets the version
            // gate, and only an attached debugger skips it.
            if (Debugger.IsAttached)
            {
                return false;
            }

            // Recorded only after the download succeeds, so a failed download is not
            // mistaken for a pending update.
            string sentinelTarget = string.Empty;

            try
            {
                progressCallback(new StartupProgress
                {
                    Message = "Checking for updates...",
                    PercentComplete = (completedSteps * 100) / TotalSteps,
                    CompletedSteps = completedSteps,
                    TotalSteps = TotalSteps,
                    StepCompleted = false
                });

                var check = await StartupUpdateGuard.CheckAsync(_autoUpdateService, _logger);

                // Returning false lets the caller show the version warning or abort a headless
                // run.
                if (check == null || !check.IsSuccess || !check.Value.IsUpdateAvailable)
                {
                    return false;
                }

                string targetVersion = _autoUpdateService.TargetFullRelease;
                _logger.LogInformation("VERSION GATE: Update to {Version} available — downloading before showing warning", targetVersion);

                progressCallback(new StartupProgress
                {
                    Message = "Downloading AlveTro " + targetVersion + "...",
                    PercentComplete = (completedSteps * 100) / TotalSteps,
                    CompletedSteps = completedSteps,
                    TotalSteps = TotalSteps,
                    StepCompleted = false
                });

                var download = await StartupUpdateGuard.DownloadAsync(_autoUpdateService, _ => { }, _logger);
                if (download == null)
                {
                    return false;
                }
                if (!download.IsSuccess)
                {
                    _logger.LogWarning("VERSION GATE: Update download failed: {Error}", download.ErrorMessage);
                    return false;
                }

                // A failed apply below takes the sentinel back out (DiscardSentinelForFailedApply).
                UpdatePendingSentinel.Mark(_applicationSettingsService, targetVersion);
                // From here on, a failed apply or a thrown exception has a sentinel to take back
                // out, and DiscardSentinelForFailedApply clears it using this target.
                sentinelTarget = targetVersion;

                var apply = _autoUpdateService.ApplyUpdatesAndRestart();
                if (apply.IsSuccess)
                {
                    // On success the sentinel stays marked and the shutdown runs on the UI thread;
                    // true makes the caller unwind before the warning dialog.
                    Application.Current.Dispatcher.Invoke(() => Application.Current.Shutdown());
                    return true;
                }

                _logger.LogWarning("VERSION GATE: Update apply failed: {Error}", apply.ErrorMessage);
                // The apply error text becomes the failure reason recorded for the target version,
                // unless the last unlock result was a deferral.
                DiscardSentinelForFailedApply(sentinelTarget, apply.ErrorMessage);
                return false;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "VERSION GATE: Auto-update attempt failed — falling back to warning dialog");
                DiscardSentinelForFailedApply(sentinelTarget, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Takes the update-pending sentinel back out after an update could not be applied.
        /// A deferral is only logged; any other failure is recorded against the target version.
        /// </summary>
        private void DiscardSentinelForFailedApply(string targetVersion, string reason)
        {
            // Called from both the failed-apply and exception paths; an empty target means Mark
            // never ran, so there is nothing to clear.
            if (string.IsNullOrEmpty(targetVersion))
            {
                return;
            }

            try
            {
                // The sentinel is cleared first, so a deferral and a real failure alike leave no
                // pending update marked.
                UpdatePendingSentinel.Clear(_applicationSettingsService);

                // A deferral returns after logging and records nothing against the version; any
                // other result records the reason through UpdateHealthState.
                if (_autoUpdateService.LastUnlockResult.IsDeferral)
                {
                    _logger.LogInformation(
                        "VERSION GATE: update to {Version} deferred, not failed — {Detail}",
                        targetVersion,
                        _autoUpdateService.LastUnlockResult.Detail);
                    return;
                }

                UpdateHealthState.RecordFailure(_applicationSettingsService, targetVersion, reason);
            }
            catch (Exception ex)
            {
                // Failures while clearing or recording are only logged; the caller still returns
                // false and startup moves on to the warning.
                _logger.LogWarning(ex, "VERSION GATE: Could not clear the update sentinel for {Version}", targetVersion);
            }
        }

        /// <summary>
        /// Holds startup while a live background job is in a destructive phase, so the
        /// application does not read half-built tables. Errors other than cancellation are ignored.
        /// </summary>
        private async Task WaitForDestructiveRebuildAsync(Action<StartupProgress> progressCallback, CancellationToken cancellationToken)
        {
            try
            {
                // The settings flag gates everything: with it off or absent, no job status is
                // queried and startup is not delayed.
                if (!_applicationSettingsService.GetValue<bool>(ApplicationSettingKey.DestructiveRebuildInProgress, false))
                {
                    return;
                }

                DateTime waitStartedUtc = DateTime.UtcNow;
                bool announced = false;

                // Cancellation noticed between polls ends the loop and returns normally;
                // cancellation during a query or the delay surfaces as OperationCanceledException,
                // which is rethrown below.
                while (!cancellationToken.IsCancellationRequested)
                {
                    var jobs = await _backgroundJobStatusService.GetAllAsync(cancellationToken);
                    // Waits only for a job that is in its destructive phase, was not triggered
                    // interactively and is live within StaleAfter; the first such job found is the
                    // one reported.
                    var rebuildingJob = jobs.FirstOrDefault(r =>
                        r.IsDestructivePhase
                        && r.TriggeredBy != BackgroundJobOwnerKind.Interactive
                        && r.IsLive(StaleAfter));

                    if (rebuildingJob == null)
                    {
                        // The finish line is logged only if startup actually waited; a set flag
                        // with no matching job returns at once and silently.
                        if (announced)
                        {
                            _logger.LogInformation("Background rebuild finished after {Seconds:F0}s; continuing startup", (DateTime.UtcNow - waitStartedUtc).TotalSeconds);
                        }
                        return;
                    }

                    // The pause is logged once per wait, while progress is reported on every poll
                    // so the phase text stays current.
                    if (!announced)
                    {
                        _logger.LogInformation("Startup paused: a background {JobType} run is rebuilding data. Waiting rather than reading half-built tables.", rebuildingJob.JobType);
                        announced = true;
                    }

                    // The entry shows 0 percent while waiting even though the database step is
                    // done; only the message changes, using the job's CurrentPhase when it is not
                    // blank.
                    progressCallback(new StartupProgress
                    {
                        Message = string.IsNullOrWhiteSpace(rebuildingJob.CurrentPhase)
                            ? "Waiting for a background data update to finish..."
                            : "Background update: " + rebuildingJob.CurrentPhase,
                        PercentComplete = 0,
                        CompletedSteps = 0,
                        TotalSteps = TotalSteps,
                        StepCompleted = false
                    });

                    await Task.Delay(RebuildPollInterval, cancellationToken);
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Any other error, such as a failing status query, is logged at debug level and
                // startup continues as if no rebuild were running.
                _logger.LogDebug(ex, "Could not check for an in-progress background rebuild; continuing startup");
            }
        }

        /// <summary>
        /// Handles the license validation result. An invalid license shows the license configuration
        /// window; the user may return to database selection from there.
        /// </summary>
        private async Task<(int completedSteps, bool restartFromDatabase)> ProcessLicenseResultAsync(
            LicenseValidationResult licenseResult,
            Action<StartupProgress> progressCallback,
            int completedSteps,
            bool headless = false)
        {
            // An invalid license goes through the configuration window; a valid one only logs its
            // details, and both paths then count the step.
            if (!licenseResult.IsValid)
            {
                _logger.LogWarning("License validation failed: {Reason} - {Message}", licenseResult.FailureReason, licenseResult.GetUserFriendlyMessage());
                _logger.LogInformation("[STARTUP-BRANCH] LicenseSetupRequired Reason={Reason}", licenseResult.FailureReason);

                // Only the caller's headless flag is checked here, not LaunchContext.IsHeadless; a
                // headless run fails with InvalidOperationException naming the failure reason and
                // message.
                if (headless)
                {
                    _logger.LogError("Headless startup: license invalid ({Reason}) and no interactive desktop to resolve it — aborting run", licenseResult.FailureReason);
                    throw new InvalidOperationException($"Headless license validation failed: {licenseResult.FailureReason}. {licenseResult.GetUserFriendlyMessage()}");
                }

                progressCallback(new StartupProgress
                {
                    Message = "License issue: " + licenseResult.GetUserFriendlyMessage(),
                    PercentComplete = (completedSteps * 100) / TotalSteps,
                    CompletedSteps = completedSteps,
                    TotalSteps = TotalSteps,
                    StepCompleted = false
                });

                // The configuration window receives the failed validation result.
                var configResult = await _licenseValidationService.ShowLicenseConfigurationWindowAsync(licenseResult);

                if (!configResult.Success)
                {
                    // BackToDatabaseSelection is tested before Cancelled, so a result carrying
                    // both goes back to database selection, with the step count returned
                    // unchanged.
                    if (configResult.BackToDatabaseSelection)
                    {
                        _logger.LogInformation("User requested to return to database selection from license screen");
                        return (completedSteps, true);
                    }

                    if (configResult.Cancelled)
                    {
                        throw new OperationCanceledException("License configuration cancelled by user.");
                    }

                    // Any other unsuccessful result is a hard failure whose message ends with the
                    // window's ErrorMessage.
                    throw new Exception("Application license could not be validated. " + configResult.ErrorMessage);
                }

                _logger.LogInformation("License configured successfully - Store: {StoreNumber}, Expires: {ExpirationDate}",
                    configResult.StoreNumber, configResult.LicenseDetails?.ExpirationDate);
            }
            else
            {
                _logger.LogInformation("License validated - Store: {StoreNumber}, Expires: {ExpirationDate}, StoreCount: {StoreCount}",
                    licenseResult.LicenseDetails?.StoreNumber,
                    licenseResult.LicenseDetails?.ExpirationDate,
                    licenseResult.LicenseDetails?.StoreCount);
                _logger.LogInformation("[STARTUP-BRANCH] LicenseValid");
            }

            // Reached after a valid license or a successful configuration window; for example 2
            // completed steps become 3, 75 percent.
            completedSteps++;

            _applicationSettingsService.SetOfflineLicenseMode(licenseResult.IsOfflineValidation, licenseResult.OfflineGraceDaysRemaining);

            string message = "Application License Validated";
            // Without license details the message stays generic; with them, offline validation
            // shows the grace days, e.g. 5 gives "License Valid (Offline) - 5 days until
            // revalidation required", and online validation shows the expiry as MM/dd/yyyy.
            if (licenseResult.LicenseDetails != null)
            {
                if (licenseResult.IsOfflineValidation)
                {
                    message = $"License Valid (Offline) - {licenseResult.OfflineGraceDaysRemaining} days until revalidation required";
                    _logger.LogInformation("License validated in offline mode. {DaysRemaining} days remaining in grace period", licenseResult.OfflineGraceDaysRemaining);
                }
                else
                {
                    message = $"License Valid - Expires: {licenseResult.LicenseDetails.ExpirationDate:MM/dd/yyyy}";
                }
            }

            // The offline flags travel in the progress entry as well as into the settings service,
            // so the callback receives them with the completed step.
            progressCallback(new StartupProgress
            {
                Message = message,
                PercentComplete = (completedSteps * 100) / TotalSteps,
                CompletedSteps = completedSteps,
                TotalSteps = TotalSteps,
                StepCompleted = true,
                IsOfflineLicenseMode = licenseResult.IsOfflineValidation,
                OfflineLicenseDaysRemaining = licenseResult.OfflineGraceDaysRemaining
            });

            // False means no restart; the loop goes on to InitializeServicesAsync with the
            // returned count.
            return (completedSteps, false);
        }

        /// <summary>
        /// Step 4: loads the nsoftware runtime keys, validates the FTP (BribeNex) and SFTP (RaldaRix)
        /// licenses, writes the component license report and marks the startup checks completed.
        /// A failed or missing component license is reported, not thrown: only the features that
        /// need it are unavailable.
        /// </summary>
        private async Task InitializeServicesAsync(Action<StartupProgress> progressCallback, CancellationToken cancellationToken, int completedSteps)
        {
            // Cancellation is checked once on entry; past this point the component checks run to
            // completion.
            cancellationToken.ThrowIfCancellationRequested();
            progressCallback(new StartupProgress
            {
                Message = "Initializing Services",
                PercentComplete = (completedSteps * 100) / TotalSteps,
                CompletedSteps = completedSteps,
                TotalSteps = TotalSteps,
                StepCompleted = false
            });

            // Awaited before the BribeNex and RaldaRix keys are read from the same service on the
            // next two lines.
            await _bribeNexLicenseService.InitializeAsync();
            // The two checks run one after the other and each returns a status instead of
            // throwing, so a failed FTP license does not stop the SFTP check.
            var ftp = await ValidateNsoftwareLicenseAsync("FTP", "BribeNex", _bribeNexLicenseService.BribeNex, _bribeNexLicenseValidator.ValidateFtp);
            var sftp = await ValidateNsoftwareLicenseAsync("SFTP", "RaldaRix", _bribeNexLicenseService.RaldaRix, _bribeNexLicenseValidator.ValidateSftp);
            // The build-drift list from the validator goes into the same report, where each entry
            // counts as a failure.
            LogComponentLicenseReport(ftp, sftp, _bribeNexLicenseValidator.DetectLicenseBuildDrift());

            completedSteps++;
            // Set before the final progress entry and only on this path, so the flag becomes true
            // only once a pass reaches this point.
            AppStartupChecksCompleted = true;
            progressCallback(new StartupProgress
            {
                Message = "Services Initialized",
                PercentComplete = (completedSteps * 100) / TotalSteps,
                CompletedSteps = completedSteps,
                TotalSteps = TotalSteps,
                StepCompleted = true
            });
        }

        /// <summary>
        /// Validates one nsoftware runtime license. An empty key is reported as not configured.
        /// </summary>
        private async Task<NsLicenseStatus> ValidateNsoftwareLicenseAsync(string reportName, string notifyName, string key, Func<string, string> validate)
        {
            // A null or empty key returns NotConfigured without calling the license checker.
            if (string.IsNullOrEmpty(key))
            {
                _logger.LogWarning("nsoftware {Component} runtime license not configured — related features will be unavailable until the license is baked into this build.", reportName);
                return new NsLicenseStatus(reportName, NsLicenseState.NotConfigured, null);
            }

            // The validate delegate runs inside ValidateAndNotifyAsync with the key captured;
            // IsValid decides Ok or Failed, and ErrorMessage is kept only for Failed.
            var checkResult = await _licenseChecker.ValidateAndNotifyAsync(notifyName, () => validate(key));
            return checkResult.IsValid
                ? new NsLicenseStatus(reportName, NsLicenseState.Ok, null)
                : new NsLicenseStatus(reportName, NsLicenseState.Failed, checkResult.ErrorMessage);
        }

        /// <summary>
        /// Writes one log entry summarizing the state of every third-party component license.
        /// </summary>
        private void LogComponentLicenseReport(NsLicenseStatus ftp, NsLicenseStatus sftp, IReadOnlyList<string> buildDrift)
        {
            // The report is built as indented lines, one per component, then logged as a single
            // entry joined with newlines.
            var nsoftwareStatuses = new[] { ftp, sftp };
            var lines = nsoftwareStatuses
                .Select(s => FormatLicenseLine("nsoftware " + s.Name, s.State, s.Error))
                .ToList();

            // Z.Dapper.Plus and Z.BulkOperations are validated again here for the report, apart
            // from the result of the earlier configuration step.
            bool dapperPlusValid = Z.Dapper.Plus.DapperPlusManager.ValidateLicense(out string dapperPlusError, Z.Dapper.Plus.DapperProviderType.SqlServer);
            lines.Add(dapperPlusValid ? "  [OK]   Z.Dapper.Plus" : "  [FAIL] Z.Dapper.Plus — " + dapperPlusError);

            bool bulkOperationsValid = Z.BulkOperations.LicenseManager.ValidateLicense(out string bulkOperationsError, Z.BulkOperations.ProviderType.SqlServer);
            lines.Add(bulkOperationsValid ? "  [OK]   Z.BulkOperations" : "  [FAIL] Z.BulkOperations — " + bulkOperationsError);

            // The DevExpress line is informational and does not affect the log level.
            lines.Add(DescribeDevExpressLicense());

            // Only the presence of MySql:Pwd is tested; this method writes nothing of its value to
            // the log.
            bool mySqlConfigured = !string.IsNullOrWhiteSpace(_configuration["MySql:Pwd"]);
            lines.Add(mySqlConfigured
                ? "  [OK]   Eagle MySQL connection defaults"
                : "  [N/A]  Eagle MySQL connection defaults — not configured (empty)");

            foreach (string drift in buildDrift)
            {
                lines.Add("  [FAIL] nsoftware build drift - " + drift);
            }

            // Level: any failure gives Error, otherwise any not-configured item gives Warning,
            // otherwise Information; e.g. FTP valid, SFTP key empty, both Z licenses valid, no
            // drift and MySql:Pwd set give Warning with "one or more not configured".
            bool anyFailed = nsoftwareStatuses.Any(s => s.State == NsLicenseState.Failed)
                || !dapperPlusValid
                || !bulkOperationsValid
                || buildDrift.Count > 0;
            bool anyNotConfigured = nsoftwareStatuses.Any(s => s.State == NsLicenseState.NotConfigured)
                || !mySqlConfigured;

            LogLevel level = anyFailed ? LogLevel.Error : anyNotConfigured ? LogLevel.Warning : LogLevel.Information;
            string status = anyFailed ? "ONE OR MORE FAILED" : anyNotConfigured ? "one or more not configured" : "all validated";

            _logger.Log(level, "Component license report — {Status}:\n{Report}", status, string.Join("\n", lines));
        }

        /// <summary>
        /// Describes the DevExpress license state for the component license report.
        /// </summary>
        private static string DescribeDevExpressLicense()
        {
            try
            {
                // GetEntryAssembly can return null, in which case no marker is found and the line
                // takes the INFO form.
                Assembly? entryAssembly = Assembly.GetEntryAssembly();
                // Matches any custom attribute on the entry assembly whose full type name contains
                // the marker text, compared ordinally.
                bool hasLicenseMarker = entryAssembly != null
                    && entryAssembly.GetCustomAttributesData()
                        .Any(a => a.AttributeType.FullName?.Contains("DXLicenseInformation", StringComparison.Ordinal) ?? false);

                // The version comes from the first loaded assembly whose name starts with
                // DevExpress.Data; when none is loaded yet the text "not yet loaded" is used.
                string version = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(a => a.GetName().Name?.StartsWith("DevExpress.Data", StringComparison.Ordinal) ?? false)
                    ?.GetName().Version?.ToString() ?? "not yet loaded";

                return hasLicenseMarker
                    ? "  [OK]   DevExpress (build-time license embedded, v" + version + ")"
                    : "  [INFO] DevExpress (v" + version + "; build-time licensed — no embedded marker detected)";
            }
            catch (Exception)
            {
                // Any reflection error yields a fixed INFO line, so a failure here does not stop
                // the report.
                return "  [INFO] DevExpress (build-time licensed; runtime status unavailable)";
            }
        }

        /// <summary>
        /// Registers the Dapper type handlers and validates the Z.Dapper.Plus and Z.BulkOperations licenses.
        /// </summary>
        private async Task<bool> ConfigureDapperAsync()
        {
            // The type handlers are registered before the license checks, so they stay registered
            // even when a license check then fails.
            try
            {
                // Register the NullableDateTime type handler for date string columns
                SqlMapper.AddTypeHandler(new Common.Models.EpicorCompass.DateStringTypeHandler());

                // Register the StringTypeHandler to trim SQL Server CHAR padding
                SqlMapper.AddTypeHandler(new Common.Models.EpicorCompass.StringTypeHandler());

                // Z.Dapper.Plus is checked first and a failure stops there, so Z.BulkOperations is
                // not configured in that case.
                if (!await ConfigureZDapperPlusAsync())
                {
                    return false;
                }

                if (!await ConfigureZBulkOperationsAsync())
                {
                    return false;
                }

                _logger.LogInformation("Z.Dapper.Plus and Z.BulkOperations licenses validated successfully");
                return true;
            }
            catch (Exception ex)
            {
                // Any exception is logged and turned into false, which RunStartupChecksAsync
                // reports as the generic configuration failure.
                _logger.LogError(ex, "ConfigureDapperAsync failed");
                return false;
            }
        }

        /// <summary>
        /// Adds the Z.Dapper.Plus license from the local cache or appsettings.json and validates it.
        /// A cached license that fails is dropped and the appsettings.json one is tried.
        /// </summary>
        private async Task<bool> ConfigureZDapperPlusAsync()
        {
            // The cached pair comes first; appsettings.json is used only when either cached value
            // is null or empty, and both values are replaced together so a cached name is never
            // paired with a configured key.
            var (name, key) = GetZLicenseFromCache("Z.DapperPlus");
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(key))
            {
                name = _configuration["DapperPlus:LicenseName"];
                key = _configuration["DapperPlus:LicenseKey"];
            }

            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(key))
            {
                // With no license anywhere, the checker is still called with a delegate that
                // returns the error text, so the missing license goes through the same reporting
                // as a failed validation.
                _logger.LogError("{Component} license missing from cache and appsettings.json", "Z.Dapper.Plus");
                await _licenseChecker.ValidateAndNotifyAsync("Z.Dapper.Plus", () => "License not found in local cache or appsettings.json");
                return false;
            }

            // The pair is registered before validation; the validation delegate returns null on
            // success or the library's error text.
            Z.Dapper.Plus.DapperPlusManager.AddLicense(name, key);
            var firstResult = await _licenseChecker.ValidateAndNotifyAsync("Z.Dapper.Plus", () =>
            {
                if (!Z.Dapper.Plus.DapperPlusManager.ValidateLicense(out string error, Z.Dapper.Plus.DapperProviderType.SqlServer))
                {
                    return error;
                }
                if (!Z.Dapper.Plus.DapperPlusManager.ValidateLicense(out error, Z.Dapper.Plus.DapperProviderType.SqlServer))
                {
                    return error;
                }
                return null;
            });

            // Only a pair that validated is written back to the cache, stamped with the current
            // UTC time.
            if (firstResult.IsValid)
            {
                SetZLicenseInCache("Z.DapperPlus", name, key);
                return true;
            }

            // On failure the cache entry is dropped before the retry, so the same cached pair is
            // not tried first on the next start.
            _componentLicenseCache.Invalidate("Z.DapperPlus");

            // The retry reads the appsettings.json pair afresh; if either value is missing the
            // method returns false with no second notification.
            string? freshName = _configuration["DapperPlus:LicenseName"];
            string? freshKey = _configuration["DapperPlus:LicenseKey"];
            if (string.IsNullOrEmpty(freshName) || string.IsNullOrEmpty(freshKey))
            {
                return false;
            }

            Z.Dapper.Plus.DapperPlusManager.AddLicense(freshName, freshKey);
            var retryResult = await _licenseChecker.ValidateAndNotifyAsync("Z.Dapper.Plus", () =>
            {
                if (!Z.Dapper.Plus.DapperPlusManager.ValidateLicense(out string error, Z.Dapper.Plus.DapperProviderType.SqlServer))
                {
                    return error;
                }
                if (!Z.Dapper.Plus.DapperPlusManager.ValidateLicense(out error, Z.Dapper.Plus.DapperProviderType.SqlServer))
                {
                    return error;
                }
                return null;
            });

            if (retryResult.IsValid)
            {
                SetZLicenseInCache("Z.DapperPlus", freshName, freshKey);
            }

            // The retry decides the outcome, and a successful retry stores the configured pair in
            // the cache.
            return retryResult.IsValid;
        }

        /// <summary>
        /// Adds the Z.BulkOperations license from the local cache or appsettings.json and validates it.
        /// A cached license that fails is dropped and the appsettings.json one is tried.
        /// </summary>
        private async Task<bool> ConfigureZBulkOperationsAsync()
        {
            // Same sequence as ConfigureZDapperPlusAsync with the BulkOperations cache key,
            // configuration section and license manager; validation checks the SQL Server provider
            // once.
            var (name, key) = GetZLicenseFromCache("Z.BulkOperations");
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(key))
            {
                name = _configuration["BulkOperations:LicenseName"];
                key = _configuration["BulkOperations:LicenseKey"];
            }

            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(key))
            {
                _logger.LogError("{Component} license missing from cache and appsettings.json", "Z.BulkOperations");
                await _licenseChecker.ValidateAndNotifyAsync("Z.BulkOperations", () => "License not found in local cache or appsettings.json");
                return false;
            }

            Z.BulkOperations.LicenseManager.AddLicense(name, key);
            var firstResult = await _licenseChecker.ValidateAndNotifyAsync("Z.BulkOperations", () =>
            {
                if (!Z.BulkOperations.LicenseManager.ValidateLicense(out string error, Z.BulkOperations.ProviderType.SqlServer))
                {
                    return error;
                }
                return null;
            });

            if (firstResult.IsValid)
            {
                SetZLicenseInCache("Z.BulkOperations", name, key);
                return true;
            }

            // As for Z.Dapper.Plus, the failed cached entry is removed before the configured pair
            // is tried.
            _componentLicenseCache.Invalidate("Z.BulkOperations");

            string? freshName = _configuration["BulkOperations:LicenseName"];
            string? freshKey = _configuration["BulkOperations:LicenseKey"];
            if (string.IsNullOrEmpty(freshName) || string.IsNullOrEmpty(freshKey))
            {
                return false;
            }

            Z.BulkOperations.LicenseManager.AddLicense(freshName, freshKey);
            var retryResult = await _licenseChecker.ValidateAndNotifyAsync("Z.BulkOperations", () =>
            {
                if (!Z.BulkOperations.LicenseManager.ValidateLicense(out string error, Z.BulkOperations.ProviderType.SqlServer))
                {
                    return error;
                }
                return null;
            });

            if (retryResult.IsValid)
            {
                SetZLicenseInCache("Z.BulkOperations", freshName, freshKey);
            }

            return retryResult.IsValid;
        }

        /// <summary>
        /// Reads the name and key from a cache entry's Values; either comes back null when the
        /// entry is missing or lacks that value, which callers treat the same as an empty value.
        /// </summary>
        private (string? Name, string? Key) GetZLicenseFromCache(string cacheKey)
        {
            var entry = _componentLicenseCache.Get(cacheKey);
            if (entry is null)
            {
                return (null, null);
            }

            entry.Values.TryGetValue("LicenseName", out string? name);
            entry.Values.TryGetValue("LicenseKey", out string? key);
            return (name, key);
        }

        /// <summary>
        /// Stores both values as a new entry stamped with the current UTC time under the given
        /// cache key.
        /// </summary>
        private void SetZLicenseInCache(string cacheKey, string name, string key)
        {
            _componentLicenseCache.Set(cacheKey, new ComponentLicenseEntry(
                new Dictionary<string, string>
                {
                    ["LicenseName"] = name,
                    ["LicenseKey"] = key
                },
                DateTimeOffset.UtcNow));
        }

        /// <summary>
        /// Maps a state to a fixed-width tag so the report columns line up; any state other than Ok
        /// and NotConfigured, Failed included, gives a FAIL line with the error appended, e.g. "
        /// [FAIL] name — expired".
        /// </summary>
        private static string FormatLicenseLine(string name, NsLicenseState state, string? error)
        {
            switch (state)
            {
                case NsLicenseState.Ok:
                    return "  [OK]   " + name;
                case NsLicenseState.NotConfigured:
                    return "  [N/A]  " + name + " — not configured (empty)";
                default:
                    return "  [FAIL] " + name + " — " + error;
            }
        }

        /// <summary>
        /// Result of one component check: the report name, its state and the checker's error text,
        /// which is set only for Failed.
        /// </summary>
        private readonly record struct NsLicenseStatus(string Name, NsLicenseState State, string? Error);

        /// <summary>
        /// States used both for the report lines and for choosing the report's log level.
        /// </summary>
        private enum NsLicenseState
        {
            Ok = 0,
            NotConfigured = 1,
            Failed = 2,
        }
    }
}
