/*
 * Lets the user choose a source SQL Server and database, check that the database is valid, and
 * read its settings so they can be picked for copying. Initialize fills the server list. Changing
 * SelectedServer clears everything derived from the previous choice and loads that server's
 * databases. Changing SelectedDatabase invalidates any earlier settings load, then validates and
 * reads the new one and builds OptionsViewModel. A version counter lets a newer selection override
 * the results of a slower, older load.
 */
using System.Collections.ObjectModel;
using Dapper;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using Microsoft.Data.SqlClient;
using AlveTro.Common.Models;
using AlveTro.Common.Services;
using AlveTro.Extensions;
using AlveTro.Services;
using AlveTro.Services.ConfigurationServices;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace AlveTro.ViewModels;

[POCOViewModel]
public class SettingsTransferViewModel
{
    private readonly ILogger<SettingsTransferViewModel> logger;
    private readonly IDatabaseConnectionService connectionService;
    private readonly ISettingsTransferReaderService readerService;
    private readonly IConnectionStringProvider connectionStringProvider;
    private readonly ApplicationSettingsService applicationSettingsService;
    private readonly DatabaseService databaseService;
    /// <summary>
    /// Incremented on every database change. A settings load captures it when it starts and drops
    /// its results if it has changed by the time an await returns.
    /// </summary>
    private int settingsLoadVersion;

    public SettingsTransferViewModel(
        ILogger<SettingsTransferViewModel> logger,
        IDatabaseConnectionService connectionService,
        ISettingsTransferReaderService readerService,
        IConnectionStringProvider connectionStringProvider,
        ApplicationSettingsService applicationSettingsService,
        DatabaseService databaseService)
    {
        this.logger = logger;
        this.connectionService = connectionService;
        this.readerService = readerService;
        this.connectionStringProvider = connectionStringProvider;
        this.applicationSettingsService = applicationSettingsService;
        this.databaseService = databaseService;
    }

    public virtual ObservableCollection<string> AvailableServers { get; set; } = new();
    public virtual ObservableCollection<string> AvailableDatabases { get; set; } = new();
    public virtual string SelectedServer { get; set; }
    public virtual string SelectedDatabase { get; set; }
    public virtual bool IsLoading { get; set; }
    public virtual string StatusMessage { get; set; } = string.Empty;
    public virtual bool IsSourceValid { get; set; }
    public virtual BackupRestoreStrategyOptionsViewModel OptionsViewModel { get; set; }

    /// <summary>
    /// False while no options exist, because a null OptionsViewModel yields false.
    /// </summary>
    public virtual bool CanTransfer => IsSourceValid && (OptionsViewModel?.HasSomethingSelected ?? false);

    public BackupDataModelV2 SourceModel { get; private set; }

    public void Initialize()
    {
        try
        {
            var connections = connectionService.Load();
            // Case-insensitive, so "SQL01" and "sql01" collapse to one entry.
            var serverNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var server in connections.SqlServers)
            {
                // "." is shown as the machine name so it merges with the local entry added below
                // instead of listing the same server twice.
                var displayName = server.ServerName == "." ? Environment.MachineName : server.ServerName;
                serverNames.Add(displayName);
            }

            // Always include local machine
            serverNames.Add(Environment.MachineName);

            // Sorted ignoring case and assigned as a new collection rather than refilled.
            AvailableServers = new ObservableCollection<string>(serverNames.OrderBy(s => s, StringComparer.OrdinalIgnoreCase));
            logger.LogInformation("Settings transfer initialized with {Count} known servers", AvailableServers.Count);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error initializing settings transfer");
            // On failure AvailableServers keeps its previous contents and only the message is
            // shown.
            StatusMessage = "Error loading server list: " + ex.Message;
        }
    }

    /// <summary>
    /// Called when SelectedServer changes. Clearing SelectedDatabase from a non-null value also
    /// runs OnSelectedDatabaseChanged, which bumps the version and so discards any settings load
    /// still running. The database load is not awaited and handles its own errors.
    /// </summary>
    protected void OnSelectedServerChanged()
    {
        SelectedDatabase = null;
        AvailableDatabases.Clear();
        IsSourceValid = false;
        SourceModel = null;
        OptionsViewModel = null;
        StatusMessage = string.Empty;

        if (!string.IsNullOrWhiteSpace(SelectedServer))
            _ = LoadDatabasesAsync(SelectedServer);
    }

    protected void OnSelectedDatabaseChanged()
    {
        // Bumped before anything else so any in-flight load sees the change at its next check.
        settingsLoadVersion++;
        IsSourceValid = false;
        SourceModel = null;
        OptionsViewModel = null;
        StatusMessage = string.Empty;

        // A load starts only when both a server and a database are set. Clearing either one just
        // leaves the reset state.
        if (!string.IsNullOrWhiteSpace(SelectedServer) && !string.IsNullOrWhiteSpace(SelectedDatabase))
            _ = LoadSettingsFromDatabaseAsync(SelectedServer, SelectedDatabase);
    }

    private async Task LoadDatabasesAsync(string serverName)
    {
        IsLoading = true;
        StatusMessage = "Connecting to server...";

        try
        {
            // Build a master connection string
            var masterConnStr = connectionService.BuildConnectionString(
                serverName, "master", 0, null, null);

            // Connects to master so the server's databases can be listed.
            using var connection = new SqlConnection(masterConnStr);
            await connection.OpenAsync();

            // Returns only online (state 0) non-system databases that the current login can
            // access, already ordered by name.
            var dbNames = (await connection.QueryAsync<string>(
                @"SELECT name FROM sys.databases
                  WHERE name NOT IN ('master', 'tempdb', 'model', 'msdb')
                    AND state = 0
                    AND HAS_DBACCESS(name) = 1
                  ORDER BY name")).ToList();

            // Exclude the currently active database so users don't accidentally copy from their own working data
            var activeDb = connectionStringProvider.ActiveDatabaseName;
            var activeServer = connectionStringProvider.ActiveServerName;
            // Same-server test: the names match ignoring case, or the chosen name is this machine
            // while the active server is ".". For example, with active server "." and database
            // "Db1", picking this machine hides Db1.
            var isSameServer = string.Equals(serverName, activeServer, StringComparison.OrdinalIgnoreCase) ||
                               (string.Equals(serverName, Environment.MachineName, StringComparison.OrdinalIgnoreCase) &&
                                string.Equals(activeServer, ".", StringComparison.OrdinalIgnoreCase));
            if (isSameServer && !string.IsNullOrEmpty(activeDb))
                dbNames.RemoveAll(d =>
                    string.Equals(d, activeDb, StringComparison.OrdinalIgnoreCase));

            AvailableDatabases = new ObservableCollection<string>(dbNames);
            StatusMessage = dbNames.Count > 0
                ? $"Found {dbNames.Count} database(s). Select a source database."
                : "No databases found on this server.";
            logger.LogInformation("Found {Count} databases on {Server}", dbNames.Count, serverName);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error querying databases on {Server}", serverName);
            StatusMessage = "Could not connect to server: " + ex.Message;
            // A failed connection leaves no stale database list from an earlier server.
            AvailableDatabases.Clear();
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task LoadSettingsFromDatabaseAsync(string serverName, string databaseName)
    {
        // Captured before the first await and compared after each one.
        var version = settingsLoadVersion;
        IsLoading = true;
        StatusMessage = $"Validating {databaseName}...";

        try
        {
            var connStr = connectionService.BuildConnectionString(
                serverName, databaseName, 0, null, null);

            var (isValid, error) = await readerService.ValidateSourceDatabaseAsync(connStr);
            if (version != settingsLoadVersion)
                return;
            // An invalid source stops here, and nothing is read from it.
            if (!isValid)
            {
                StatusMessage = "Not a valid AlveTro database: " + error;
                IsSourceValid = false;
                return;
            }

            StatusMessage = $"Reading settings from {databaseName}...";
            var model = await readerService.ReadSettingsFromDatabaseAsync(connStr);
            if (version != settingsLoadVersion)
                return;
            SourceModel = model;

            // Build the options VM so the user can select what to transfer
            var optionsVm = DI.Get<BackupRestoreStrategyOptionsViewModel>();
            // The options screen is built from the read model with the current V2 format, the
            // primary vendor type and the store-grouping flag.
            optionsVm.InitializeV2(model, BackupFormatVersion.V2_Current,
                                   applicationSettingsService.PrimaryVendorType, databaseService.UseStoreGrouping);
            optionsVm.Header = "Select Settings to Copy";
            optionsVm.Caption = "Select which settings to copy from the source database.";
            OptionsViewModel = optionsVm;

            // Set after OptionsViewModel is assigned, so CanTransfer can become true only once
            // options exist.
            IsSourceValid = true;

            // Build a friendly summary
            var summary = new List<string>();
            if (model.BackupPricingStrategies.Count > 0)
                summary.Add($"{model.BackupPricingStrategies.Count} strategy(ies)");
            // Null-safe: when BackupGlobalFileConfigs is null, "is > 0" is false. With 3 entries
            // in the ROUNDING section the summary gains "3 rounding entries".
            if (model.BackupGlobalFileConfigs?.Count(x => x.Section.Equals("ROUNDING", StringComparison.OrdinalIgnoreCase)) is > 0)
                summary.Add($"{model.BackupGlobalFileConfigs.Count(x => x.Section.Equals("ROUNDING", StringComparison.OrdinalIgnoreCase))} rounding entries");
            if (model.BackupApplicationSettings.Count > 0)
                summary.Add($"{model.BackupApplicationSettings.Count} app setting(s)");

            // For example, 2 strategies and 5 app settings give "Ready — found 2 strategy(ies), 5
            // app setting(s)".
            StatusMessage = summary.Count > 0
                ? $"Ready — found {string.Join(", ", summary)}"
                : "Database validated but no transferable settings found.";

            logger.LogInformation("Loaded settings from {Server}/{Database}: {Summary}", serverName, databaseName, StatusMessage);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error reading settings from {Server}/{Database}", serverName, databaseName);
            // The error is always logged, but a stale load does not overwrite the state of the
            // newer selection.
            if (version != settingsLoadVersion)
                return;
            StatusMessage = "Error reading database: " + ex.Message;
            IsSourceValid = false;
            SourceModel = null;
            OptionsViewModel = null;
        }
        finally
        {
            // Only the latest load clears IsLoading, so a superseded load finishing early does not
            // hide the newer load's indicator.
            if (version == settingsLoadVersion)
                IsLoading = false;
        }
    }
}
