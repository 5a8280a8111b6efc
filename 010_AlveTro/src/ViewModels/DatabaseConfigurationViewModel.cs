using DevExpress.Mvvm;
using System;
using System.Text;
using AlveTro.Common;
using AlveTro.Common.Models;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using AlveTro.Services;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;
using System.ComponentModel;
using AlveTro.Services.StartupServices.StartupSteps;
using AlveTro.Startup.Services;
using System.Text.Json;
using SqlServerInstance = AlveTro.Common.Models.SqlServerInstance;

namespace AlveTro.ViewModels
{
    public class DatabaseConfigurationViewModel : ViewModelBase, IDocumentContent
    {
        private readonly ILogger<DatabaseConfigurationViewModel> logger;
        private readonly AlveTro.Common.Services.ApplicationSettingsService applicationSettingsService;
        private readonly Services.DatabaseService databaseService;
        private readonly AlveTro.Startup.Services.ISqlServerScannerService sqlServerScanner;

        public virtual string WaitIndicatorText { get; set; } = "Loading Database Configuration...";
        public virtual bool RetryStartup { get; set; } = true;
        public virtual string WindowTitle { get; set; } = "AlveTro Database Configuration";
        public object Title { get; set; } = "AlveTro Database Configuration";

        public DatabaseConfigurationViewModel(
            ILogger<DatabaseConfigurationViewModel> logger,
            Common.Services.IConnectionStringProvider connectionStringProvider,
            Services.DatabaseService databaseService,
            System.Windows.Threading.Dispatcher dispatcher,
            AlveTro.Common.Services.ApplicationSettingsService applicationSettingsService,
            AlveTro.Startup.Services.ISqlServerScannerService sqlServerScanner,
            DatabaseConfigurationTab_SqlInstallViewModel databaseConfigurationTab_SqlInstallViewModel)
        {
            this.databaseService = databaseService;
            this.applicationSettingsService = applicationSettingsService;
            this.sqlServerScanner = sqlServerScanner;
            DatabaseConfigurationTab_SqlInstallViewModel = databaseConfigurationTab_SqlInstallViewModel;

            IsBusy = true;
            this.logger = logger;

            KnownServers = new ObservableCollection<SqlServerInstance>();
        }

        /// <summary>
        /// The handler is passed to the database service as a progress callback. A positive delay
        /// holds each message on screen before the next step.
        /// </summary>
        private async Task SetWaitIndicatorTextAsync(ProgressEventArgs progress)
        {
            this.WaitIndicatorText = progress.Message;
            RaisePropertiesChanged(nameof(IsBusy), nameof(WaitIndicatorText));
            if (progress.DelayMilliseconds > 0)
                await Task.Delay(progress.DelayMilliseconds);
        }
        public IMessageBoxService MessageBoxService => this.GetService<IMessageBoxService>();

        public async Task ControlLoadedAsync()
        {
            IsBusy = true;
            try
            {
                await LoadKnownServersAsync();
                // This is awaited after known servers load, so the scan status message is set
                // before the SQL status refresh starts.
                await databaseService.RefreshSQLServerStatusAsync(SetWaitIndicatorTextAsync);
                if (StartupResult != null)
                {
                    var sourceType = StartupResult.CheckSqlConnectionSourceType;
                    var connectionString = StartupResult.ActiveConnectionString;
                    var isValid = StartupResult.ActiveConnectionIsValid;

                    StringBuilder sb = new StringBuilder();
                    if (string.IsNullOrEmpty(connectionString))
                    {
                        sb.AppendLine("No Valid ConnectionString was found in Application Settings");
                    }
                    else
                    {
                        sb.AppendLine("The cNo Valid ConnectionString was found in Application Settings");
                    }

                    sb.AppendLine($"An missing or Active ConnectionString: {connectionString}");
                    MessageBoxService.ShowMessage(
                        "Active ConnectionString: " + connectionString,
                        "Active ConnectionString",
                        MessageButton.OK,
                        MessageIcon.Information);
                }

                // Auto-select Software Licensing tab when launched for license renewal
                if (ShowLicenseTabOnStartup && LicenseValidationResult != null)
                {
                    // The index is tied to the tab order listed on SelectedTabIndex, so reordering
                    // the tabs requires changing this number.
                    SelectedTabIndex = 4; // Tab index 4 = Software Licensing
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error loading database configuration");
                await SetWaitIndicatorTextAsync(new ProgressEventArgs("Error loading database configuration", 0, 0));
                // The pause keeps the error text visible before the busy indicator is cleared in
                // the finally block.
                await Task.Delay(2000);
                StartupErrorMessage = ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        public virtual bool IsBusy { get; set; }
        
        /// <summary>
        /// Gets or sets the currently selected tab index.
        /// Use this to programmatically select a tab (e.g., Software Licensing tab on launch).
        /// Tab indices: 0=Database Connection, 1=Environment Configuration, 2=Disaster Recovery, 
        /// 3=Software Updates, 4=Software Licensing, 5=Version History, 6=Performance Optimization.
        /// </summary>
        public virtual int SelectedTabIndex { get; set; }

        /// <summary>
        /// Gets or sets whether to show the Software Licensing tab as the default tab on startup.
        /// Set to true when the application is launched with the /renew flag.
        /// </summary>
        public virtual bool ShowLicenseTabOnStartup { get; set; }

        /// <summary>
        /// Gets or sets the license validation result to display in the Software Licensing tab.
        /// Set by AlveTro2App.xaml.cs when the application is launched for license renewal.
        /// </summary>
        public virtual LicenseValidationResult LicenseValidationResult { get; set; }

        /// <summary>
        /// Gets or sets the SQL Server install & migrate view model.
        /// Provides wizard-style migration UI inline in the database configuration tabs.
        /// </summary>
        public virtual DatabaseConfigurationTab_SqlInstallViewModel DatabaseConfigurationTab_SqlInstallViewModel { get; set; }

        /// <summary>
        /// List of known/previously discovered SQL Server instances.
        /// Populated at startup from ApplicationSettings and refreshed on demand.
        /// </summary>
        public ObservableCollection<SqlServerInstance> KnownServers { get; }

        /// <summary>
        /// Whether a SQL Server scan is in progress.
        /// </summary>
        public virtual bool IsScanning { get; set; }

        /// <summary>
        /// Status message showing scan results.
        /// </summary>
        public virtual string ScanStatusMessage { get; set; }

        /// <summary>
        /// Loads known SQL Server instances from ApplicationSettings cache.
        /// Falls back to a fresh scan if no cache exists.
        /// </summary>
        public async Task LoadKnownServersAsync()
        {
            try
            {
                var cached = await applicationSettingsService.GetValueAsync(
                    Common.Enums.ApplicationSettingKey.KnownSqlServers, string.Empty);

                // An empty or whitespace-free cache, or one that deserializes to an empty list,
                // falls through to a scan instead of showing nothing.
                if (!string.IsNullOrEmpty(cached))
                {
                    var knownList = JsonSerializer.Deserialize<List<SqlServerInstance>>(cached);
                    if (knownList != null && knownList.Count > 0)
                    {
                        KnownServers.Clear();
                        foreach (var server in knownList)
                        {
                            KnownServers.Add(server);
                        }
                        ScanStatusMessage = $"{KnownServers.Count} known SQL Server instance(s)";
                        logger.LogInformation("Loaded {Count} known SQL Server instances from ApplicationSettings", KnownServers.Count);
                        // Returning here skips the scan, so a cached list is never compared with
                        // what is currently installed until ScanForServersAsync runs.
                        return;
                    }
                }

                // No cache — do a lightweight scan
                var instances = await sqlServerScanner.GetCachedOrScanLocalAsync();
                KnownServers.Clear();
                foreach (var server in instances)
                {
                    KnownServers.Add(server);
                }
                ScanStatusMessage = $"{KnownServers.Count} SQL Server instance(s) found";

                // Save to settings so next time is instant
                if (KnownServers.Count > 0)
                {
                    await SaveKnownServersToSettingsAsync();
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error loading known SQL Server instances");
                ScanStatusMessage = "Error loading SQL Server instances";
            }
        }

        /// <summary>
        /// Performs a full local SQL Server scan and updates the known servers list.
        /// </summary>
        public async Task ScanForServersAsync()
        {
            IsScanning = true;
            ScanStatusMessage = "Scanning for SQL Server instances...";
            try
            {
                var instances = await sqlServerScanner.ScanLocalServerAsync();
                // The list is cleared only after the scan returns, so a scan that throws keeps the
                // previous entries.
                KnownServers.Clear();
                foreach (var server in instances)
                {
                    KnownServers.Add(server);
                }

                if (KnownServers.Count > 0)
                {
                    ScanStatusMessage = $"Found {KnownServers.Count} SQL Server instance(s)";
                    await SaveKnownServersToSettingsAsync();
                }
                else
                {
                    ScanStatusMessage = "No SQL Server instances found";
                }

                logger.LogInformation("SQL Server scan complete. Found {Count} instances", KnownServers.Count);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error scanning for SQL Server instances");
                ScanStatusMessage = $"Scan error: {ex.Message}";
            }
            finally
            {
                IsScanning = false;
            }
        }

        /// <summary>
        /// Saves the known servers list to ApplicationSettings for future startups.
        /// </summary>
        private async Task SaveKnownServersToSettingsAsync()
        {
            try
            {
                // Only these six fields are copied into new instances, so any other
                // SqlServerInstance property is not saved to settings.
                var serializableList = KnownServers.Select(s => new SqlServerInstance
                {
                    ServerName = s.ServerName,
                    InstanceName = s.InstanceName,
                    Version = s.Version,
                    IsLocal = s.IsLocal,
                    IsClustered = s.IsClustered,
                    IsOnline = s.IsOnline
                }).ToList();

                var json = JsonSerializer.Serialize(serializableList);
                await applicationSettingsService.SetValueAsync(
                    Common.Enums.ApplicationSettingKey.KnownSqlServers, json);

                logger.LogDebug("Saved {Count} known SQL Server instances to ApplicationSettings", serializableList.Count);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Failed to save known SQL Server instances to ApplicationSettings");
            }
        }

        /// <summary>
        /// This is async void, so callers cannot await it. Exceptions are caught here and logged,
        /// and IsBusy is also reset on failure.
        /// </summary>
        public async void GetSQLServerStatusAsync()
        {
            try
            {
                IsBusy = true;
                await SetWaitIndicatorTextAsync(new ProgressEventArgs("Loading SQL Status...", 0, 0));
                await databaseService.RefreshSQLServerStatusAsync(SetWaitIndicatorTextAsync);
                await Task.Delay(1000);
                IsBusy = false;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error in GetSQLServerStatusAsync");
                IsBusy = false;
            }
        }

        
        public IDocumentOwner DocumentOwner { get; set; }

        private string startupErrorMessage;
        public virtual string StartupErrorMessage
        {
            get { return startupErrorMessage; }
            set 
            { 
                startupErrorMessage = value;
                // A null value leaves WindowTitle as it was, while any non-null message, even an
                // empty one, replaces the title.
                if (value != null)
                {
                    WindowTitle = value;
                }
            }
        }

        public Services.StartupServices.StartupSteps.CheckSqlConnectionStatus.CheckSqlConnectionStatusResult StartupResult { get; set; }

        public void OnClose(CancelEventArgs e)
        {
        }

        public void OnDestroy()
        {
        }
    }
}
