/*
 * Runs the database-connection dialogs of a WPF desktop app at startup. It hides the splash and
 * startup window, shows a modal setup, create, restore or demo screen through the UI dispatcher,
 * and turns the user's choice into a DatabaseConnectionResult. Created or chosen connections are
 * added to the common connection service, made active there, and then pushed to the connection
 * string provider. Restore and demo outcomes are passed back to the caller without being
 * registered here. The create, restore and demo screens are linked by a loop in which each screen
 * returns either a result or the next screen to open. SetSplashViewModel and SetStartupWindow
 * should be called first; until they are, the hide, show and progress steps are skipped by null
 * checks.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Common;
using System.Windows;
using Microsoft.Data.SqlClient;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using AlveTro.Startup.Enums;
using AlveTro.Startup.Models;
using AlveTro.Startup.ViewModels;
using AlveTro.Startup.Views;
using DevExpress.Xpf.Bars;
using DevExpress.Xpf.Core;

using AlveTro.Common.Services;


namespace AlveTro.Startup.Services;

/// <summary>
/// Service for managing database connections during startup
/// </summary>
public class DatabaseConnectionService : IDatabaseConnectionService
{
    /// <summary>
    /// Resolves the view model for each dialog at the moment the dialog opens. The setup, create,
    /// restore and demo view models are all taken from here rather than injected, so each window
    /// gets whatever instance the container registration supplies.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<DatabaseConnectionService> _logger;

    // Common library services
    private readonly AlveTro.Common.Services.IDatabaseConnectionService _commonDbConnectionService;
    /// <summary>
    /// Tests connection strings and holds the active one. After a connection has been added and
    /// activated in the common service, its string is also set here, so both services point at the
    /// same database.
    /// </summary>
    private readonly IConnectionStringProvider _connectionStringProvider;

    /// <summary>
    /// Builds a new database with its store settings and reports progress through two callbacks.
    /// Both create paths use it: the setup dialog path and the standalone create screen.
    /// </summary>
    private readonly IDatabaseCreatorService? _databaseCreator;
    private readonly IConfiguration _configuration;
    /// <summary>
    /// Set through SetSplashViewModel. While it is null, hiding and showing the splash and the step
    /// and percentage updates during database creation are all skipped.
    /// </summary>
    private ViewModels.SplashScreenNewViewModel? _splashViewModel;
    /// <summary>
    /// Set through SetStartupWindow. While it is null, HideStartupUI and ShowStartupUI only act on
    /// the splash.
    /// </summary>
    private Window? _startupWindow;

    public DatabaseConnectionService(
        ISqlServerScannerService sqlServerScanner,
        IServiceProvider serviceProvider,
        ILogger<DatabaseConnectionService> logger,
        AlveTro.Common.Services.IDatabaseConnectionService commonDbConnectionService,  // Common service
        IConnectionStringProvider connectionStringProvider,  // Common service
        IDatabaseCreatorService databaseCreator,
        IConfiguration configuration)
    {
        _serviceProvider = serviceProvider;
        _logger = logger;
        _commonDbConnectionService = commonDbConnectionService;
        _connectionStringProvider = connectionStringProvider;
        _databaseCreator = databaseCreator;
        _configuration = configuration;
    }

    /// <summary>
    /// Call this before any dialog opens, or the splash stays as it is and creation progress is not
    /// shown anywhere.
    /// </summary>
    public void SetSplashViewModel(ViewModels.SplashScreenNewViewModel splashViewModel)
    {
        _splashViewModel = splashViewModel;
    }

    /// <summary>
    /// Supplies the window that HideStartupUI hides and removes from the taskbar, and that
    /// ShowStartupUI restores.
    /// </summary>
    public void SetStartupWindow(Window window)
    {
        _startupWindow = window;
    }

    /// <summary>
    /// Hide the startup UI (splash screen and startup window) and remove from taskbar.
    /// </summary>
    private void HideStartupUI()
    {
        _splashViewModel?.HideSplash();

        if (_startupWindow != null)
        {
            // Invoke runs synchronously on the UI thread, so the window is already hidden and off
            // the taskbar before the modal dialog that follows is shown, even when this is called
            // from a background thread.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                _startupWindow.ShowInTaskbar = false;
                _startupWindow.Hide();
            });
        }
    }

    /// <summary>
    /// Show the startup UI (splash screen and startup window) and restore taskbar visibility.
    /// Called when the main application window closes and we return to the startup.
    /// </summary>
    private void ShowStartupUI()
    {
        _splashViewModel?.ShowSplash();

        if (_startupWindow != null)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                // Only restore if the startup window was originally loaded/visible
                if (!_startupWindow.IsLoaded)
                {
                    return;
                }

                // Reverses both steps of HideStartupUI: the taskbar entry comes back first, then
                // the window is shown.
                _startupWindow.ShowInTaskbar = true;
                _startupWindow.Show();
            });
        }
    }

    /// <summary>
    /// Has three outcomes. With no active connection string, HasConnectionFile is false. If the
    /// string fails the provider's test, HasConnectionFile is true and the server parsed from the
    /// string is included. Otherwise the result is valid. Any exception is reported like the first
    /// case, with the exception message in ErrorMessage.
    /// </summary>
    public async Task<DatabaseValidationResult> ValidateConnectionAsync()
    {
        // Simulate processing time
        await Task.Delay(500);

        _logger.LogInformation("Validating database connection using Common service");

        try
        {
            // Get active connection string from common service
            var connectionString = await _commonDbConnectionService.GetActiveMM3ConnectionStringAsync();

            // Null and empty are treated alike: nothing is configured, so there is no server name
            // to offer back to the dialog.
            if (string.IsNullOrEmpty(connectionString))
            {
                _logger.LogWarning("No active database connection found");
                return new DatabaseValidationResult
                {
                    IsValid = false,
                    ErrorMessage = "No database connection configured. Please configure a database.",
                    HasConnectionFile = false
                };
            }

            // Test connection using common library service
            var isValid = await _connectionStringProvider.ConnectionStringIsValidAsync(connectionString);

            if (!isValid.IsSuccess)
            {
                _logger.LogWarning("Active database connection validation failed: {Error}", isValid.Error?.Message);
                // Kept so the setup dialog can reopen on the server that failed. For example,
                // 'Data Source=SRV01\SQLEXPRESS;Initial Catalog=Shop' gives 'SRV01\SQLEXPRESS',
                // and a string the builder can't parse gives '.'.
                var failedServerName = ExtractServerNameFromConnectionString(connectionString);
                return new DatabaseValidationResult
                {
                    IsValid = false,
                    ErrorMessage = $"Database connection is not valid: {isValid.Error?.Message}",
                    HasConnectionFile = true,
                    FailedServerName = failedServerName
                };
            }

            _logger.LogInformation("Database connection validation successful");

            return new DatabaseValidationResult
            {
                IsValid = true,
                HasConnectionFile = true
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during database connection validation");

            return new DatabaseValidationResult
            {
                IsValid = false,
                ErrorMessage = $"Error validating connection: {ex.Message}",
                HasConnectionFile = false
            };
        }
    }

    /// <summary>
    /// Opens the general setup dialog from startup, pre-filled from the current configuration, and
    /// returns the user's outcome. The startup UI is hidden first and is shown again only when the
    /// result succeeds.
    /// </summary>
    public async Task<DatabaseConnectionResult> ShowDatabaseConnectionWindowAsync()
    {
        HideStartupUI();

        try
        {
            // First validate current connection to get server name
            var validation = await ValidateConnectionAsync();

            // Use the server name from the connection file if validation failed
            // This ensures the user sees their failed server instead of generic "."
            string defaultServerName;
            string? existingDatabaseName = null;

            // If validation threw, HasConnectionFile is false, so the default '.' is used here
            // even when a connection string exists.
            if (validation.HasConnectionFile && !validation.IsValid)
            {
                // Connection file exists but is invalid - use the failed server name
                defaultServerName = validation.FailedServerName ?? ".";
            }
            else
            {
                // No connection file or connection is valid - use default
                defaultServerName = ".";
            }

            // Extract database name from active connection string for pre-selection (if available)
            if (validation.HasConnectionFile)
            {
                // This comes from the connection string provider, not from the common service that
                // validation read. The pre-selected database therefore reflects whatever string
                // the provider currently holds.
                var activeConnectionString = _connectionStringProvider.ActiveConnectionString;
                if (!string.IsNullOrEmpty(activeConnectionString))
                {
                    existingDatabaseName = ExtractDatabaseNameFromConnectionString(activeConnectionString);
                }
            }

            _logger.LogInformation("Opening database setup window with server: {ServerName}, existingDb: {DbName}",
                defaultServerName, existingDatabaseName ?? "(none)");

            // Show database setup window on UI thread
            var result = await await System.Windows.Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                // Everything in this lambda runs on the UI thread. Because the lambda is async,
                // InvokeAsync returns an operation that wraps a Task, which is why the outer call
                // awaits twice: once for the inner task and once for its result.
                var setupViewModel = _serviceProvider.GetRequiredService<DatabaseSetupViewModel>();

                // Initialize the view model with server name and database name
                await setupViewModel.InitializeAsync(defaultServerName, true, null, null, existingDatabaseName);

                // The window is built only after InitializeAsync has completed, so it opens on the
                // server and database chosen above.
                var setupWindow = new DatabaseSetupWindow(setupViewModel)
                {
                    WindowStartupLocation = WindowStartupLocation.CenterScreen,
                    ShowInTaskbar = true  // Ensure window is visible in taskbar
                };

                setupViewModel.HostWindow = setupWindow;

                // Use ShowDialog() to make it modal - startup window will be blocked until this closes
                var dialogResult = setupWindow.ShowDialog();

                // Check DialogResult on ViewModel - the view's ShowDialog return may be null
                // due to early view reference clearing in the close handler
                var userConfirmed = (dialogResult == true || setupViewModel.DialogResult) && setupViewModel.SelectedAction != DatabaseSetupAction.Cancel;

                _logger.LogInformation("setupWindow.ShowDialog() returned {Result}, SelectedAction={Action}, VM.DialogResult={VMResult}, userConfirmed={Confirmed}",
                    dialogResult, setupViewModel.SelectedAction, setupViewModel.DialogResult, userConfirmed);

                if (userConfirmed)
                {
                    // HandleSetupResult runs inside the UI-thread lambda, so its message boxes and
                    // splash updates happen on that thread.
                    return await HandleSetupResult(setupViewModel);
                }

                // A closed or cancelled dialog changes no settings and is reported as Cancel.
                return new DatabaseConnectionResult
                {
                    Success = false,
                    Action = DatabaseAction.Cancel
                };
            });

            // Show startup UI again if connection was successfully configured
            // Otherwise keep hidden (user cancelled, main window will open anyway)
            if (result.Success)
            {
                ShowStartupUI();
            }

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error showing database connection window");

            // Any exception, including one thrown inside HandleSetupResult, ends as a plain Cancel
            // and leaves the startup UI hidden.
            return new DatabaseConnectionResult
            {
                Success = false,
                Action = DatabaseAction.Cancel,
            };
        }
    }

    /// <summary>
    /// Show the database connection window with the current server and database name.
    /// Called when user clicks SQL server icon in main window while connected.
    /// </summary>
    /// <param name="autoConnect">If true, the dialog opens and immediately connects to the server.</param>
    /// <param name="isNewInstance">The server is a newly installed instance, so the window stays on it.</param>
    public async Task<DatabaseConnectionResult> ShowDatabaseConnectionWindowAsync(
        string serverName,
        bool useWindowsAuth,
        string? userName = null,
        string? password = null,
        string? currentDatabaseName = null,
        bool autoConnect = false,
        bool isNewInstance = false)
    {
        // Unlike the parameterless overload, no validation runs here. The caller's server,
        // credentials and database seed the dialog directly.
        HideStartupUI();

        try
        {
            _logger.LogInformation("Opening database setup window with server: {ServerName}, currentDb: {CurrentDatabase}",
                serverName, currentDatabaseName ?? "(not specified)");

            // Capture original database name for comparison
            var originalActiveConnectionString = _connectionStringProvider.ActiveConnectionString;
            // This is the baseline for ConnectionChanged. It is the caller's database name if one
            // was given, otherwise the catalog of the provider's active string, otherwise empty.
            // For example, with currentDatabaseName null and an active string of
            // 'Server=.;Database=Shop', it becomes 'Shop'.
            var originalDatabaseName = currentDatabaseName ?? ExtractDatabaseNameFromConnectionString(originalActiveConnectionString ?? string.Empty);

            // Show database setup window on UI thread
            var result = await await System.Windows.Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                var setupViewModel = _serviceProvider.GetRequiredService<DatabaseSetupViewModel>();

                // Set the server name, auth type, credentials, and current database name
                await setupViewModel.InitializeAsync(serverName, useWindowsAuth, userName, password, currentDatabaseName);

                // Enable auto-connect so dialog opens and immediately connects to the server
                setupViewModel.AutoConnectWhenReady = autoConnect;
                // Both flags are set after InitializeAsync has finished, so they act on the
                // already-initialised view model.
                setupViewModel.IsNewInstance = isNewInstance;

                // The dialog is owned by the application's main window, so it stays above that
                // window while it is modal.
                var setupWindow = new DatabaseSetupWindow(setupViewModel)
                {
                    WindowStartupLocation = WindowStartupLocation.CenterScreen,
                    ShowInTaskbar = true,  // Ensure window is visible in taskbar
                    Owner = System.Windows.Application.Current.MainWindow  // Set main window as parent
                };

                setupViewModel.HostWindow = setupWindow;

                var dialogResult = setupWindow.ShowDialog();

                // Check DialogResult on ViewModel - the view's ShowDialog return may be null
                if ((dialogResult == true || setupViewModel.DialogResult) && setupViewModel.SelectedAction != DatabaseSetupAction.Cancel)
                {
                    // setupResult may already be a failure here, and ConnectionChanged is still
                    // set on it. Example: opened for server '.' and database 'Shop', choosing
                    // 'Shop' on 'SRV2' gives true because the server differs, while choosing
                    // 'Shop' on '.' gives false. The comparison is case-sensitive, so 'shop'
                    // counts as a change.
                    var setupResult = await HandleSetupResult(setupViewModel);

                    // Get the selected database name from view model
                    var selectedDatabaseName = setupViewModel.SelectedAction == DatabaseSetupAction.CreateNew
                        ? setupViewModel.DatabaseName
                        : setupViewModel.SelectedExistingDatabase;

                    // Compare with original database name to determine if connection changed
                    setupResult.ConnectionChanged = originalDatabaseName != selectedDatabaseName ||
                                                     setupViewModel.ServerName != serverName;

                    return setupResult;
                }

                // Reached when the dialog is closed or its action is Cancel; no settings are
                // touched.
                return new DatabaseConnectionResult
                {
                    Success = false,
                    Action = DatabaseAction.Cancel
                };
            });

            // Show startup UI again if connection was successfully configured
            if (result.Success)
            {
                ShowStartupUI();
            }

            return result;
        }
        catch (Exception ex)
        {
            // Any exception ends as Cancel, and the startup UI stays hidden.
            _logger.LogError(ex, "Error showing database connection window with parameters");
            return new DatabaseConnectionResult
            {
                Success = false,
                Action = DatabaseAction.Cancel
            };
        }
    }

    /// <summary>
    /// Opens the Create New Database window directly, pre-populating store info from the current database.
    /// </summary>
    public async Task<DatabaseConnectionResult> ShowCreateNewDatabaseWindowAsync(string connectionString)
    {
        // Opens the create screen directly. The user can then move between the create, restore and
        // demo screens until one of them succeeds or the user leaves.
        HideStartupUI();

        try
        {
            // The builder throws on a malformed string. The catch below turns that into a Cancel
            // result before any window opens, and the startup UI, already hidden, stays hidden.
            var connBuilder = new SqlConnectionStringBuilder(connectionString);
            var serverName = connBuilder.DataSource ?? ".";
            var currentDatabaseName = connBuilder.InitialCatalog;
            // With SQL authentication, the user name and password taken here are handed on to
            // every screen the loop opens.
            var useWindowsAuth = connBuilder.IntegratedSecurity;
            var userName = connBuilder.UserID;
            var password = connBuilder.Password;

            _logger.LogInformation("Opening Create New Database window directly. Server: {Server}, CurrentDb: {Database}",
                serverName, currentDatabaseName ?? "(none)");

            return await await Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                // Load store info from current database
                string? preStoreNumber = null;
                string? preStoreName = null;
                string? preRscCode = null;
                int? preVendorId = null;
                int? prePosSystemId = null;

                // Store settings are read only when the string names a database. They are loaded
                // once, before the loop, and are reused if the user navigates back to the create
                // screen.
                if (!string.IsNullOrEmpty(currentDatabaseName))
                {
                    var storeInfo = await LoadStoreInfoFromDatabaseAsync(connectionString);
                    if (storeInfo != null)
                    {
                        preStoreNumber = storeInfo.GetValueOrDefault("STORENUMBER");
                        preStoreName = storeInfo.GetValueOrDefault("STORENAME");
                        // Vendor and POS values are stored as text. Only strings that parse as
                        // integers are passed on: '12' becomes 12, while 'abc' leaves the field
                        // empty.
                        if (storeInfo.TryGetValue("VENDORTYPE", out var vendorId) && int.TryParse(vendorId, out var parsedVendorId))
                            preVendorId = parsedVendorId;
                        preRscCode = storeInfo.GetValueOrDefault("RSCCODE");
                        if (storeInfo.TryGetValue("POSTYPE", out var posId) && int.TryParse(posId, out var parsedPosId))
                            prePosSystemId = parsedPosId;
                    }
                }

                // Each pass shows one screen, which returns either a successful result or the next
                // screen to open. None and ConnectToDatabase both end the loop, which then reports
                // Cancel. Example: from the restore screen, choosing File > Create New Database
                // returns CreateNew, so the create screen opens on the next pass.
                var navigationTarget = DatabaseScreenNavigation.CreateNew;
                while (navigationTarget != DatabaseScreenNavigation.None &&
                       navigationTarget != DatabaseScreenNavigation.ConnectToDatabase)
                {
                    DatabaseConnectionResult? screenResult = null;

                    switch (navigationTarget)
                    {
                        case DatabaseScreenNavigation.CreateNew:
                            (screenResult, navigationTarget) = await ShowCreateNewScreenAsync(
                                serverName, useWindowsAuth, userName, password, currentDatabaseName ?? string.Empty,
                                preStoreNumber, preStoreName, preVendorId, preRscCode, prePosSystemId);
                            break;

                        case DatabaseScreenNavigation.RestoreBackup:
                            (screenResult, navigationTarget) = await ShowRestoreScreenAsync(
                                serverName, useWindowsAuth, userName, password);
                            break;

                        case DatabaseScreenNavigation.DemoDatabase:
                            (screenResult, navigationTarget) = await ShowDemoScreenAsync(serverName);
                            break;

                        default:
                            // Any other target ends the loop instead of repeating it.
                            navigationTarget = DatabaseScreenNavigation.None;
                            break;
                    }

                    // A null or failed result means the screen was left without finishing. The
                    // loop then follows the navigation target that the screen returned.
                    if (screenResult != null && screenResult.Success)
                    {
                        // The startup UI is shown again only on success. ShowCreateNewScreenAsync
                        // may already have shown it to display creation progress.
                        ShowStartupUI();
                        return screenResult;
                    }
                }

                // Reached when navigation ends without success, including a failed creation, which
                // returns None.
                return new DatabaseConnectionResult
                {
                    Success = false,
                    Action = DatabaseAction.Cancel
                };
            });
        }
        catch (Exception ex)
        {
            // Parse errors and exceptions from any screen end here as Cancel.
            _logger.LogError(ex, "Error in database screen navigation");
            return new DatabaseConnectionResult
            {
                Success = false,
                Action = DatabaseAction.Cancel
            };
        }
    }

    /// <summary>
    /// Opens the Restore Database window directly.
    /// </summary>
    public async Task<DatabaseConnectionResult> ShowRestoreDatabaseWindowAsync(string connectionString)
    {
        // Runs the same navigation loop as the create entry, but starts on the restore screen.
        HideStartupUI();

        try
        {
            var connBuilder = new SqlConnectionStringBuilder(connectionString);
            var serverName = connBuilder.DataSource ?? ".";
            var useWindowsAuth = connBuilder.IntegratedSecurity;
            var userName = connBuilder.UserID;
            var password = connBuilder.Password;

            _logger.LogInformation("Opening Restore Database window directly. Server: {Server}", serverName);

            return await await Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                var navigationTarget = DatabaseScreenNavigation.RestoreBackup;
                while (navigationTarget != DatabaseScreenNavigation.None &&
                       navigationTarget != DatabaseScreenNavigation.ConnectToDatabase)
                {
                    DatabaseConnectionResult? screenResult = null;

                    switch (navigationTarget)
                    {
                        // Reached only by navigating from another screen. No store settings are
                        // loaded on this path, so the create screen opens without them.
                        // InitialCatalog is an empty string when the connection string names no
                        // database.
                        case DatabaseScreenNavigation.CreateNew:
                            (screenResult, navigationTarget) = await ShowCreateNewScreenAsync(
                                serverName, useWindowsAuth, userName, password, connBuilder.InitialCatalog);
                            break;

                        case DatabaseScreenNavigation.RestoreBackup:
                            (screenResult, navigationTarget) = await ShowRestoreScreenAsync(
                                serverName, useWindowsAuth, userName, password);
                            break;

                        case DatabaseScreenNavigation.DemoDatabase:
                            (screenResult, navigationTarget) = await ShowDemoScreenAsync(serverName);
                            break;

                        default:
                            navigationTarget = DatabaseScreenNavigation.None;
                            break;
                    }

                    if (screenResult != null && screenResult.Success)
                    {
                        // Returned as it is; this entry point does not show the startup UI again
                        // itself.
                        return screenResult;
                    }
                }

                return new DatabaseConnectionResult
                {
                    Success = false,
                    Action = DatabaseAction.Cancel
                };
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in restore database screen navigation");
            return new DatabaseConnectionResult
            {
                Success = false,
                Action = DatabaseAction.Cancel
            };
        }
    }

    #region Database Screen Navigation

    /// <summary>
    /// Shows the create-database dialog once. If the user confirms, it creates the database,
    /// registers it and makes it active, returning that result with None. If the user does not
    /// confirm, it returns no result together with the view model's requested next screen. A failed
    /// creation also returns None, so the loop stops.
    /// </summary>
    private async Task<(DatabaseConnectionResult? Result, DatabaseScreenNavigation Navigation)> ShowCreateNewScreenAsync(
        string serverName, bool useWindowsAuth, string? userName, string? password, string currentDatabaseName,
        string? preStoreNumber = null, string? preStoreName = null, int? preVendorId = null, string? preRscCode = null, int? prePosSystemId = null)
    {
        var viewModel = _serviceProvider.GetRequiredService<CreateNewDatabaseViewModel>();
        viewModel.IsStartupFlow = true;

        // The server's user databases are passed into the dialog. If they cannot be read, the list
        // is empty and the dialog still opens.
        var existingDatabases = await LoadExistingDatabasesFromServerAsync(serverName, useWindowsAuth, userName, password);
        await viewModel.InitializeAsync(serverName, useWindowsAuth, userName, password, existingDatabases,
            preStoreNumber: preStoreNumber, preStoreName: preStoreName, preVendorId: preVendorId, preRscCode: preRscCode, prePosSystemId: prePosSystemId);

        var window = new CreateNewDatabaseWindow(viewModel)
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            ShowInTaskbar = true
        };

        // Owner is set only to a visible main window other than this one. WPF throws when the
        // owner has never been shown, so early in startup the dialog stays ownerless and centres
        // on the screen.
        var parentWindow = Application.Current?.MainWindow;
        if (parentWindow != null && parentWindow.IsVisible && parentWindow != window)
            window.Owner = parentWindow;

        // Blocks until the window closes. The outcome is read from the view model's DialogResult,
        // not from ShowDialog's return value.
        window.ShowDialog();

        if (viewModel.DialogResult)
        {
            _logger.LogInformation("Creating new database: {DatabaseName}", viewModel.DatabaseName);
            // The splash is brought back before creation starts, so its step text and progress bar
            // can report on the work.
            ShowStartupUI();

            // Progress arrives as a step count. For example, current 3 of total 12 sets
            // ProgressPercentage to (int)(0.25 * 100) = 25. The vendor and POS ids fall back to 0
            // when nothing is selected.
            var result = await _databaseCreator!.CreateDatabaseAsync(
                serverName,
                viewModel.DatabaseName,
                viewModel.StoreNumber,
                viewModel.StoreName,
                viewModel.SelectedVendor?.VendorId ?? 0,
                viewModel.SelectedVendor?.Name ?? string.Empty,
                viewModel.SelectedRsc?.Code,
                (int)(viewModel.SelectedPosSystem?.PointOfSaleSystemType ?? 0),
                viewModel.SelectedPosSystem?.DisplayName,
                useWindowsAuth,
                userName,
                password,
                status => { if (_splashViewModel != null) _splashViewModel.CurrentStepText = status; },
                (current, total) => { if (_splashViewModel != null) _splashViewModel.ProgressPercentage = (int)((double)current / total * 100); });

            // On failure, the message box shows the error and the log path if one was written.
            // Returning None ends the navigation loop instead of reopening a screen.
            if (!result.Success)
            {
                _logger.LogError("Database creation failed: {Error}", result.ErrorMessage);
                var errorMsg = $"Database creation failed: {result.ErrorMessage}";
                if (!string.IsNullOrEmpty(result.LogFilePath))
                    errorMsg += $"\n\nDetailed log saved to:\n{result.LogFilePath}";
                System.Windows.MessageBox.Show(errorMsg, "Database Creation Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return (new DatabaseConnectionResult { Success = false, Action = DatabaseAction.Cancel, ErrorMessage = result.ErrorMessage }, DatabaseScreenNavigation.None);
            }

            // The new connection is recorded in the common service and then activated by the same
            // server and database pair. If activation fails, the provider is left unchanged.
            _commonDbConnectionService.AddConnection(serverName, viewModel.DatabaseName, result.ConnectionString ?? string.Empty);
            if (!_commonDbConnectionService.SetActiveConnection(serverName, viewModel.DatabaseName))
            {
                System.Windows.MessageBox.Show("Failed to set connection as active.", "Configuration Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return (new DatabaseConnectionResult { Success = false, Action = DatabaseAction.Cancel }, DatabaseScreenNavigation.None);
            }
            // The provider's active string is switched last, only after the common service has
            // accepted the connection as active.
            await _connectionStringProvider.SetActiveConnectionString(result.ConnectionString!);

            // ConnectionChanged is true because a newly created database has just been made
            // active.
            var dbResult = new DatabaseConnectionResult
            {
                Success = true, Action = DatabaseAction.CreateNew,
                ServerName = serverName, DatabaseName = viewModel.DatabaseName,
                ConnectionString = result.ConnectionString,
                UseWindowsAuthentication = useWindowsAuth,
                UserName = userName, Password = password,
                StoreNumber = viewModel.StoreNumber, StoreName = viewModel.StoreName,
                VendorId = viewModel.SelectedVendor?.VendorId ?? 0,
                VendorName = viewModel.SelectedVendor?.Name,
                RscCode = viewModel.SelectedRsc?.Code,
                PosSystemId = (int?)viewModel.SelectedPosSystem?.PointOfSaleSystemType ?? 0,
                PosSystemName = viewModel.SelectedPosSystem?.DisplayName,
                ConnectionChanged = true
            };
            return (dbResult, DatabaseScreenNavigation.None);
        }

        // The dialog was not confirmed, so the view model's NavigationRequest is handed back as
        // the next screen to show.
        return (null, viewModel.NavigationRequest);
    }

    /// <summary>
    /// Shows the restore dialog limited to the given server. It reports success only when a restore
    /// completed and produced a database name. Otherwise it returns the screen chosen from the File
    /// menu, or None.
    /// </summary>
    private async Task<(DatabaseConnectionResult? Result, DatabaseScreenNavigation Navigation)> ShowRestoreScreenAsync(
        string serverName, bool useWindowsAuth, string? userName, string? password)
    {
        var viewModel = _serviceProvider.GetRequiredService<AlveTro.ViewModels.RestoreDatabaseViewModel>();
        // A one-item server list keeps the restore on the server the caller already uses, and that
        // item is selected.
        viewModel.SQLServerList = new ObservableCollection<AlveTro.Common.Models.SqlServer>
        {
            new() { ServerName = serverName, FriendlyName = serverName }
        };
        viewModel.SelectedSQLServer = viewModel.SQLServerList[0];
        // The restored database is made active by default. The user's final choice is reported as
        // ConnectionChanged.
        viewModel.SetAsActiveDatabase = true;

        // With Windows authentication, the view model's manual credential fields are left as they
        // are.
        if (!useWindowsAuth)
        {
            viewModel.UseManualCredentials = true;
            viewModel.ManualUsername = userName;
            viewModel.ManualPassword = password;
        }

        var content = new AlveTro.Views.RestoreDatabaseView { DataContext = viewModel };
        // The window has a fixed 1240 by 960 size. Passing RestoreBackup disables the menu item
        // for the screen that is already open.
        var window = BuildNavigableChildWindow("Restore Database", content, 1240, 960, DatabaseScreenNavigation.RestoreBackup);
        viewModel.HostWindow = window;
        window.ShowDialog();

        // Both checks are needed: a success flag without a database name is treated as an
        // unfinished restore.
        if (viewModel.RestoreSuccessful && !string.IsNullOrEmpty(viewModel.RestoredDatabaseName))
        {
            return (new DatabaseConnectionResult
            {
                Success = true, Action = DatabaseAction.RestoreBackup,
                ServerName = serverName, DatabaseName = viewModel.RestoredDatabaseName,
                UseWindowsAuthentication = useWindowsAuth,
                UserName = userName, Password = password,
                ConnectionChanged = viewModel.SetAsActiveDatabase
            }, DatabaseScreenNavigation.None);
        }

        // Tag is set only by a File menu screen item just before the window closes. Closing the
        // window any other way leaves Tag null, which maps to None.
        var navResult = window.Tag is DatabaseScreenNavigation n ? n : DatabaseScreenNavigation.None;
        return (null, navResult);
    }

    /// <summary>
    /// Shows the demo-database dialog on the given server; a returned demo database name counts as
    /// success. That result is reported with Action RestoreBackup and Windows authentication, with
    /// ConnectionChanged set to true.
    /// </summary>
    private async Task<(DatabaseConnectionResult? Result, DatabaseScreenNavigation Navigation)> ShowDemoScreenAsync(string serverName)
    {
        var viewModel = _serviceProvider.GetRequiredService<AlveTro.ViewModels.DemoModeViewModel>();
        viewModel.IsStartupMode = true;
        viewModel.OverrideServerName = serverName;

        var content = new AlveTro.Views.DemoModeView { DataContext = viewModel };
        // A height of 0 makes the window size its height to its content.
        var window = BuildNavigableChildWindow("Use Demo Database", content, 700, 0, DatabaseScreenNavigation.DemoDatabase);
        window.ShowDialog();

        if (!string.IsNullOrEmpty(viewModel.ResultDemoDatabaseName))
        {
            return (new DatabaseConnectionResult
            {
                Success = true, Action = DatabaseAction.RestoreBackup,
                ServerName = serverName, DatabaseName = viewModel.ResultDemoDatabaseName,
                UseWindowsAuthentication = true,
                ConnectionChanged = true
            }, DatabaseScreenNavigation.None);
        }

        // As on the restore screen, only a File menu screen choice sets Tag; any other way of
        // closing yields None.
        var navResult = window.Tag is DatabaseScreenNavigation n ? n : DatabaseScreenNavigation.None;
        return (null, navResult);
    }

    /// <summary>
    /// Wraps a screen in a themed window with File, Tools and Help menus. Choosing another screen
    /// from File records it in the window's Tag and closes the window; the callers read Tag as the
    /// next navigation target.
    /// </summary>
    private ThemedWindow BuildNavigableChildWindow(
        string title, System.Windows.UIElement content, double width, double height,
        DatabaseScreenNavigation currentScreen)
    {
        var menuControl = new MainMenuControl();
        var fileMenu = new BarSubItem { Content = "File" };

        var parentWindow = Application.Current?.MainWindow;
        // Only a visible main window is used as owner and centring anchor; otherwise the window
        // centres on the screen.
        var centerOnParent = parentWindow?.IsVisible == true ? parentWindow : null;

        var window = new ThemedWindow
        {
            Title = title,
            Width = width,
            WindowStartupLocation = centerOnParent != null
                ? WindowStartupLocation.CenterOwner
                : WindowStartupLocation.CenterScreen,
            ShowInTaskbar = true,
            ResizeMode = ResizeMode.CanResize
        };

        if (centerOnParent != null) window.Owner = centerOnParent;

        // A height of 0 or less means fit to content, which is what the demo screen asks for.
        if (height > 0) window.Height = height;
        else window.SizeToContent = SizeToContent.Height;

        // Screen navigation items — other screens are clickable, current screen is disabled
        void AddScreenItem(string label, string glyph, DatabaseScreenNavigation target)
        {
            // The item for the screen already showing is disabled, so the user can't navigate to
            // the place they already are.
            var item = new BarButtonItem
            {
                Content = label,
                Glyph = DXImageHelper.GetImageSource(glyph),
                IsEnabled = target != currentScreen
            };
            item.ItemClick += (_, _) =>
            {
                // Tag must be set before Close, because the caller reads it as soon as ShowDialog
                // returns.
                window.Tag = target;
                window.Close();
            };
            fileMenu.Items.Add(item);
        }

        AddScreenItem("Create New Database", "SvgImages/Snap/AddNewDataSource.svg", DatabaseScreenNavigation.CreateNew);
        AddScreenItem("Restore Database", "SvgImages/Snap/Datasource.svg", DatabaseScreenNavigation.RestoreBackup);
        AddScreenItem("Use Demo Database", "SvgImages/Icon Builder/Actions_Download.svg", DatabaseScreenNavigation.DemoDatabase);

        // Separator before action items
        fileMenu.Items.Add(new BarItemSeparator());

        var cancelItem = new BarButtonItem
        {
            Content = "Cancel",
            Glyph = DXImageHelper.GetImageSource("SvgImages/Icon Builder/Actions_Close.svg")
        };
        // Cancel closes the window without setting Tag, so the caller sees None and the loop ends.
        cancelItem.ItemClick += (_, _) => window.Close();
        fileMenu.Items.Add(cancelItem);

        menuControl.Items.Add(fileMenu);

        // Tools menu
        var toolsMenu = new BarSubItem { Content = "Tools" };
        var supportScriptsItem = new BarButtonItem
        {
            Content = "Support Scripts (password protected)",
            Glyph = DXImageHelper.GetImageSource("SvgImages/Programming/IDE_16x16.svg")
        };
        supportScriptsItem.ItemClick += (_, _) =>
        {
            try
            {
                // Support scripts are launched through the command of a DatabaseSetupViewModel
                // resolved for this click, not through the screen's own view model.
                var dbSetupVm = _serviceProvider.GetRequiredService<DatabaseSetupViewModel>();
                dbSetupVm.SupportScriptsCommand?.Execute(null);
            }
            catch { }
        };
        toolsMenu.Items.Add(supportScriptsItem);
        menuControl.Items.Add(toolsMenu);

        // Help menu
        var helpMenu = new BarSubItem { Content = "Help" };
        var submitIssueItem = new BarButtonItem
        {
            Content = "Submit Issue",
            Glyph = DXImageHelper.GetImageSource("SvgImages/Icon Builder/Security_Bug.svg")
        };
        submitIssueItem.ItemClick += async (_, _) =>
        {
            try
            {
                // Failures are logged rather than rethrown. This handler is an async void event
                // handler, so an escaping exception would go to the dispatcher.
                await StartupIssueLauncher.ShowAsync(_serviceProvider);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error opening Submit Issue from the startup menu");
            }
        };
        helpMenu.Items.Add(submitIssueItem);
        menuControl.Items.Add(helpMenu);

        var dock = new System.Windows.Controls.DockPanel();
        // The menu is docked to the top. The content is added last and fills the remaining space,
        // because a DockPanel's last child fills by default.
        System.Windows.Controls.DockPanel.SetDock(menuControl, System.Windows.Controls.Dock.Top);
        dock.Children.Add(menuControl);
        dock.Children.Add(content);
        window.Content = dock;

        return window;
    }
    #endregion

    /// <summary>
    /// Turns a confirmed setup dialog into a connection result. It creates the database or builds a
    /// connection string, then registers and activates the connection. Restore and demo choices are
    /// returned as successful without registration.
    /// </summary>
    private async Task<DatabaseConnectionResult> HandleSetupResult(DatabaseSetupViewModel setupViewModel)
    {
        _logger.LogInformation("Setup completed: Action {Action}, Store {StoreNumber}, Database {DatabaseName}",
            setupViewModel.SelectedAction, setupViewModel.StoreNumber, setupViewModel.DatabaseName);

        // Only ConnectExisting uses the selected existing database; every other action takes the
        // name from DatabaseName.
        var effectiveDatabaseName = setupViewModel.SelectedAction switch
        {
            DatabaseSetupAction.CreateNew => setupViewModel.DatabaseName,
            DatabaseSetupAction.ConnectExisting => setupViewModel.SelectedExistingDatabase,
            DatabaseSetupAction.RestoreBackup => setupViewModel.DatabaseName,
            DatabaseSetupAction.DemoMode => setupViewModel.DatabaseName,
            _ => setupViewModel.DatabaseName
        };

        // The result starts as a failure and is set to success only at the end of a completed
        // branch. Failures return a new bare Cancel result, so the server and store details
        // gathered here are dropped.
        var result = new DatabaseConnectionResult
        {
            Success = false,
            Action = MapSetupAction(setupViewModel.SelectedAction),
            ServerName = setupViewModel.ServerName,
            DatabaseName = effectiveDatabaseName,
            UseWindowsAuthentication = setupViewModel.UseWindowsAuthentication,
            UserName = setupViewModel.UserName,
            Password = setupViewModel.Password,
            StoreNumber = setupViewModel.StoreNumber,
            StoreName = setupViewModel.StoreName,
            VendorId = setupViewModel.SelectedVendor?.VendorId ?? 0,
            VendorName = setupViewModel.SelectedVendor?.Name,
            RscCode = setupViewModel.SelectedRsc?.Code,
            PosSystemId = (int?)setupViewModel.SelectedPosSystem?.PointOfSaleSystemType ?? 0,
            PosSystemName = setupViewModel.SelectedPosSystem?.DisplayName
        };

        if (setupViewModel.SelectedAction == DatabaseSetupAction.CreateNew)
        {
            _logger.LogInformation("Creating new database: {DatabaseName}", setupViewModel.DatabaseName);

            // Show startup UI (splash screen) for progress display
            ShowStartupUI();

            // This runs while the splash is visible, and the callbacks update its step text and
            // percentage. For example, 5 of 20 steps gives 25.
            var creationResult = await _databaseCreator!.CreateDatabaseAsync(
                setupViewModel.ServerName,
                setupViewModel.DatabaseName,
                setupViewModel.StoreNumber,
                setupViewModel.StoreName,
                setupViewModel.SelectedVendor?.VendorId ?? 0,
                setupViewModel.SelectedVendor?.Name ?? string.Empty,
                setupViewModel.SelectedRsc?.Code,
                (int)(setupViewModel.SelectedPosSystem?.PointOfSaleSystemType ?? 0),
                setupViewModel.SelectedPosSystem?.DisplayName,
                setupViewModel.UseWindowsAuthentication,
                setupViewModel.UserName,
                setupViewModel.Password,
                status => { if (_splashViewModel != null) _splashViewModel.CurrentStepText = status; },
                (current, total) => { if (_splashViewModel != null) _splashViewModel.ProgressPercentage = (int)((double)current / total * 100); });

            if (!creationResult.Success)
            {
                _logger.LogError("Database creation failed: {Error}", creationResult.ErrorMessage);
                // Show error message
                var errorMsg = $"Database creation failed: {creationResult.ErrorMessage}";
                if (!string.IsNullOrEmpty(creationResult.LogFilePath))
                {
                    errorMsg += $"\n\nDetailed log saved to:\n{creationResult.LogFilePath}";
                }
                System.Windows.MessageBox.Show(errorMsg, "Database Creation Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return new DatabaseConnectionResult { Success = false, Action = DatabaseAction.Cancel };
            }

            // Log verification results if available
            if (creationResult.VerificationResult != null)
            {
                // Schema differences don't fail the setup; they are only logged as a warning.
                if (!creationResult.VerificationResult.IsValid)
                {
                    _logger.LogWarning("Database created with {DifferenceCount} schema differences",
                        creationResult.VerificationResult.TotalDifferences);
                }
            }

            // When TotalDuration is missing, 0 seconds is logged.
            _logger.LogInformation("Database created successfully: {TableCount} tables, completed in {Duration:F2}s",
                creationResult.TablesCreated, creationResult.TotalDuration?.TotalSeconds ?? 0);

            // From the creator's result, only the connection string is kept; it is registered
            // below.
            result.ConnectionString = creationResult.ConnectionString;
        }
        else if (setupViewModel.SelectedAction == DatabaseSetupAction.ConnectExisting)
        {
            // Build connection string from selected server and existing database
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = setupViewModel.ServerName,
                InitialCatalog = setupViewModel.SelectedExistingDatabase,
                IntegratedSecurity = setupViewModel.UseWindowsAuthentication,
                TrustServerCertificate = true
            };

            // SQL credentials are added only when Windows authentication is off.
            // TrustServerCertificate is set in either mode.
            if (!setupViewModel.UseWindowsAuthentication)
            {
                builder.UserID = setupViewModel.UserName;
                builder.Password = setupViewModel.Password;
            }

            // The string is built from the dialog's fields, so the server and database the user
            // picked are what get registered and activated below.
            result.ConnectionString = builder.ConnectionString;

            // Save the new store credentials to the existing database
            try
            {
                _logger.LogInformation("Saving store credentials to existing database: {DatabaseName}", setupViewModel.SelectedExistingDatabase);
                await setupViewModel.SaveStoreCredentialsToExistingDatabaseAsync();
                _logger.LogInformation("Store credentials saved successfully");
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to save store credentials to database - continuing with connection");
                // Continue with connection - credentials are already saved to local setup, just not synced to database
            }
        }
        else if (setupViewModel.SelectedAction == DatabaseSetupAction.RestoreBackup ||
                 setupViewModel.SelectedAction == DatabaseSetupAction.DemoMode)
        {
            // Connection string is already set by RestoreBackup/Demo flows
            _logger.LogInformation("Database ready (restored/demo): {DatabaseName}", setupViewModel.DatabaseName);
            // Returns before the registration below, so these actions leave the common service and
            // the provider unchanged here.
            result.Success = true;
            return result;
        }

        // Register connection with common service
        _commonDbConnectionService.AddConnection(setupViewModel.ServerName, effectiveDatabaseName, result.ConnectionString ?? string.Empty);

        // Activation uses the same server and database pair that was just added. On failure, a
        // fresh Cancel result is returned and the provider is not updated.
        if (!_commonDbConnectionService.SetActiveConnection(setupViewModel.ServerName, effectiveDatabaseName))
        {
            _logger.LogError("Failed to set connection as active");
            System.Windows.MessageBox.Show("Failed to set connection as active.",
                "Configuration Error", MessageBoxButton.OK, MessageBoxImage.Error);
            return new DatabaseConnectionResult { Success = false, Action = DatabaseAction.Cancel };
        }

        // The provider is updated only when there is a string to give it.
        if (result.ConnectionString != null)
        {
            await _connectionStringProvider.SetActiveConnectionString(result.ConnectionString);
        }

        _logger.LogInformation(
            "Database connection configured and saved: {Server}/{Database}",
            setupViewModel.ServerName, effectiveDatabaseName);

        result.Success = true;
        return result;
    }

    /// <summary>
    /// Maps the dialog's action enum onto the result's enum. Any value not listed, including the
    /// dialog's own Cancel, becomes Cancel.
    /// </summary>
    private DatabaseAction MapSetupAction(DatabaseSetupAction setupAction)
    {
        return setupAction switch
        {
            DatabaseSetupAction.CreateNew => DatabaseAction.CreateNew,
            DatabaseSetupAction.ConnectExisting => DatabaseAction.ConnectExisting,
            DatabaseSetupAction.RestoreBackup => DatabaseAction.RestoreBackup,
            DatabaseSetupAction.DemoMode => DatabaseAction.DemoMode,
            _ => DatabaseAction.Cancel
        };
    }

    /// <summary>
    /// Extract server name from connection string safely
    /// </summary>
    private string ExtractServerNameFromConnectionString(string connectionString)
    {
        // Falls back to '.' for an empty string, a string with no data source, or one the builder
        // can't parse. For example, 'Server=SRV1;Database=Shop' gives 'SRV1', and 'Database=Shop'
        // gives '.'.
        try
        {
            if (string.IsNullOrEmpty(connectionString))
                return ".";

            var builder = new SqlConnectionStringBuilder(connectionString);
            return string.IsNullOrEmpty(builder.DataSource) ? "." : builder.DataSource;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not parse connection string to extract server name");
            return ".";
        }
    }

    /// <summary>
    /// Extract database name (Initial Catalog) from connection string safely
    /// </summary>
    private string ExtractDatabaseNameFromConnectionString(string connectionString)
    {
        // Uses the same fallbacks as the server extractor but returns an empty string instead. For
        // example, 'Data Source=.;Initial Catalog=Shop' gives 'Shop'.
        try
        {
            if (string.IsNullOrEmpty(connectionString))
                return string.Empty;

            var builder = new SqlConnectionStringBuilder(connectionString);
            return builder.InitialCatalog ?? string.Empty;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not parse connection string to extract database name");
            return string.Empty;
        }
    }

    /// <summary>
    /// Load existing MM3 databases from the specified SQL Server instance
    /// </summary>
    private async Task<List<string>> LoadExistingDatabasesFromServerAsync(
        string serverName,
        bool useWindowsAuth,
        string? userName,
        string? password)
    {
        // The list starts empty, so callers always receive a list, even when the server can't be
        // reached.
        var databases = new List<string>();

        try
        {
            // Build connection string to master database
            var masterBuilder = new SqlConnectionStringBuilder
            {
                DataSource = serverName,
                InitialCatalog = "master",
                IntegratedSecurity = useWindowsAuth,
                TrustServerCertificate = true
            };

            // SQL credentials are added only when Windows authentication is off.
            if (!useWindowsAuth)
            {
                masterBuilder.UserID = userName;
                masterBuilder.Password = password;
            }

            // The query runs in master, which every instance has; sys.databases is a server-wide
            // catalog view.
            using var connection = new SqlConnection(masterBuilder.ConnectionString);
            await connection.OpenAsync();

            // Query for user databases (excluding system databases)
            using var command = connection.CreateCommand();
            // The four system databases are excluded, so the list holds user databases only,
            // sorted by name.
            command.CommandText = @"
                SELECT name
                FROM sys.databases
                WHERE name NOT IN ('master', 'tempdb', 'model', 'msdb')
                ORDER BY name";

            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                databases.Add(reader.GetString(0));
            }
        }
        catch (Exception ex)
        {
            // If a failure happens after some rows were read, those rows stay in the returned
            // list.
            _logger.LogError(ex, "Error loading existing databases from server {Server}", serverName);
        }

        return databases;
    }

    /// <summary>
    /// Load store information from the MM database
    /// Returns dictionary of setting keys to values, or null if not found
    /// </summary>
    private async Task<Dictionary<string, string>?> LoadStoreInfoFromDatabaseAsync(string connectionString)
    {
        // Returns null when the database can't be opened or when none of the listed settings has a
        // value, so callers need only a null check before reading the keys.
        try
        {
            using var connection = new SqlConnection(connectionString);
            await connection.OpenAsync();

            using var cmd = connection.CreateCommand();
            cmd.CommandText = @"
                SELECT SettingKey, SettingValue
                FROM ApplicationSettings
                WHERE SettingKey IN ('StoreNumber', 'LorraBexVendor', 'PointOfSaleSystem', 'StoreName', 'RSC')";

            // Database setting names are translated into the upper-case keys that
            // ShowCreateNewDatabaseWindowAsync looks up. Any other key is kept unchanged.
            var result = new Dictionary<string, string>();
            try
            {
                using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    var key = reader.GetString(0);
                    // NULL and empty values are skipped, so a setting row with no value reads the
                    // same as a missing one.
                    var value = reader.IsDBNull(1) ? null : reader.GetString(1);
                    if (!string.IsNullOrEmpty(value))
                    {
                        // Map database setting names to lookup keys
                        var settingKey = key switch
                        {
                            "StoreNumber" => "STORENUMBER",
                            "LorraBexVendor" => "VENDORTYPE",
                            "PointOfSaleSystem" => "POSTYPE",
                            "StoreName" => "STORENAME",
                            "RSC" => "RSCCODE",
                            _ => key
                        };
                        // If a key appears in more than one row, the last row read wins.
                        result[settingKey] = value;
                    }
                }
            }
            catch
            {
                // ApplicationSettings table may not exist in older database schemas
            }
            // An error inside the read keeps the rows gathered so far; only an empty dictionary
            // becomes null.
            return result.Count > 0 ? result : null;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error loading store info from database");
            return null;
        }
    }

}
