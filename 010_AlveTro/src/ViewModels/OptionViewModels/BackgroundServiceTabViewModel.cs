using System.Collections.ObjectModel;
using System.Globalization;
using AlveTro.Common.Enums;
using AlveTro.Common.Models;
using AlveTro.Common.Services.Background;
using AlveTro.Services.Background;
using AlveTro.Services.ConfigurationServices;
using AlveTro.ViewModels.OptionViewModels.Base;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using Microsoft.Extensions.Logging;
using AlveTro.Common.Services;

namespace AlveTro.ViewModels.OptionViewModels
{
    /// <summary>
    /// The "Background Service" options tab. Master switch reveals a vertical
    /// accordion of sub-services:
    ///   - Data Update: weekday selection + single daily time. Controls when
    ///     source data (POS, Vendor) refreshes and whether the strategy
    ///     runs afterwards.
    ///   - Service Install: Windows Service install/uninstall + start/stop.
    /// </summary>
    [POCOViewModel]
    public class BackgroundServiceTabViewModel : OptionsTabViewModelBase, IOptionsTabSettings
    {
        private readonly ILogger<BackgroundServiceTabViewModel> logger;
        private readonly ApplicationSettingsService applicationSettingsService;
        private readonly BackgroundWindowsServiceController serviceController;
        private readonly AlveTro.Common.Services.Background.IBackgroundJobStatusService statusService;
        private readonly AlveTro.Common.Services.Background.IBackgroundJobRunHistoryService historyService;

        public BackgroundServiceTabViewModel(
            ILogger<BackgroundServiceTabViewModel> logger,
            ApplicationSettingsService applicationSettingsService,
            BackgroundWindowsServiceController serviceController,
            AlveTro.Common.Services.Background.IBackgroundJobStatusService statusService,
            AlveTro.Common.Services.Background.IBackgroundJobRunHistoryService historyService)
        {
            this.logger = logger;
            this.applicationSettingsService = applicationSettingsService;
            this.serviceController = serviceController;
            this.statusService = statusService;
            this.historyService = historyService;
        }

        #region Data Update sub-service

        // Data sources - the imports live under Data Update.
        // Also gate whether run-after-update should be enabled.
        public virtual bool IncludePos { get; set; } = false;
        public virtual bool IncludeVendor { get; set; } = false;

        public virtual bool ExecuteStrategy { get; set; } = false;

        /// <summary>
        /// Whether there is anything to run after an update pass - drives the
        /// enabled state of the run-after-update checkbox.
        /// </summary>
        public virtual bool CanExecuteStrategyAfterUpdate => IncludePos || IncludeVendor;

        public virtual bool DataUpdateEnabled { get; set; } = false;

        public virtual bool RunsMonday { get; set; }
        public virtual bool RunsTuesday { get; set; }
        public virtual bool RunsWednesday { get; set; }
        public virtual bool RunsThursday { get; set; }
        public virtual bool RunsFriday { get; set; }
        public virtual bool RunsSaturday { get; set; }
        public virtual bool RunsSunday { get; set; }

        // PROPERTY-ADD-CHANGE-POINT: Background Options
        // Stored as "HH:mm" text in the settings DB, but shown and edited to the user
        // as a 12-hour clock (hh:mm tt) so it matches the rest of the application.
        // PROPERTY: DataUpdateTime
        public virtual string DataUpdateTime { get; set; } = "02:00";
        public virtual string DataUpdateLastRunText { get; set; } = "Never";
        public virtual string DataUpdateSummary { get; set; } = string.Empty;
        public virtual string DataUpdateNextRunText { get; set; } = string.Empty;
        // PROPERTY-ADD-CHANGE-POINT: Background Options
        // PROPERTY: UpdatesTime
        // Same HH:mm storage / 12-hour display model as DataUpdateTime above.
        public virtual string UpdatesTime { get; set; } = "04:00";
        public virtual string UpdatesLastRunText { get; set; } = "Never";
        public virtual string UpdatesSummary { get; set; } = string.Empty;
        public virtual string ServiceStatusText { get; set; } = "Unknown";
        // PROPERTY-ADD-CHANGE-POINT: Background Options
        // PROPERTY: AccountName
        // Optional Windows account the service will run as. Blank = Local System.
        public virtual string AccountName { get; set; } = string.Empty;
        // PROPERTY-ADD-CHANGE-POINT: Background Options
        // PROPERTY: AccountPassword
        // Optional password for AccountName. Only used at install time.
        public virtual string AccountPassword { get; set; } = string.Empty;
        // PROPERTY-ADD-CHANGE-POINT: Background Options
        // PROPERTY: CheckIntervalMinutes
        // How often the service polls for due work. Granularity of the schedule.
        public virtual int CheckIntervalMinutes { get; set; } = 5;

        #endregion

        #region Updates sub-service

        // Runs Processing Strategies + Vendor Factors.
        public virtual bool UpdatesEnabled { get; set; } = false;

        public virtual bool UpdatesMonday { get; set; }
        public virtual bool UpdatesTuesday { get; set; }
        public virtual bool UpdatesWednesday { get; set; }
        public virtual bool UpdatesThursday { get; set; }
        public virtual bool UpdatesFriday { get; set; }
        public virtual bool UpdatesSaturday { get; set; }
        public virtual bool UpdatesSunday { get; set; }

        #endregion

        /// <summary>
        /// Service-install status — apply immediately on click, not on global Save.
        /// </summary>
        public virtual bool IsServiceInstalled { get; set; }
        public virtual bool IsServiceRunning { get; set; }
        public virtual bool UseAdvancedAccount { get; set; }

        protected void OnUseAdvancedAccountChanged()
        {
            // Clear credentials when leaving advanced mode so they can't leak into
            // a default Local System install.
            if (!UseAdvancedAccount)
            {
                AccountName = string.Empty;
                AccountPassword = string.Empty;
            }
        }

        /// <summary>
        /// True if the service should be running. This is the master switch for the tab —
        /// when off, viewing the tab does not auto-install or auto-start the service.
        /// </summary>
        public virtual bool IsFeatureEnabled { get; set; } = false;

        protected void OnIncludePosChanged() => OnDataSourceChanged(ApplicationSettingKey.BackgroundIncludePos, IncludePos);
        protected void OnIncludeVendorChanged() => OnDataSourceChanged(ApplicationSettingKey.BackgroundIncludeVendor, IncludeVendor);
        protected void OnExecuteStrategyChanged() => Persist(ApplicationSettingKey.BackgroundExecuteStrategy, ExecuteStrategy);

        private void OnDataSourceChanged(ApplicationSettingKey key, bool value)
        {
            Persist(key, value);

            // Clear the flag if nothing is left to run behind the override.
            if (!CanExecuteStrategyAfterUpdate && ExecuteStrategy)
            {
                ExecuteStrategy = false;
            }

            // CanExecuteStrategyAfterUpdate is computed from IncludePos and IncludeVendor, so
            // nothing raises its notification automatically. Without this line the checkbox's
            // enabled state would not update.
            RaisePropertyChanged(nameof(CanExecuteStrategyAfterUpdate));
            RefreshScheduleSummary();
        }

        protected void OnDataUpdateEnabledChanged() { Persist(ApplicationSettingKey.BackgroundDataUpdateEnabled, DataUpdateEnabled); RefreshScheduleSummary(); }
        /// <summary>
        /// DataUpdateTimeDisplay is derived from DataUpdateTime, so it is raised here to refresh
        /// the 12-hour box after a change from either side.
        /// </summary>
        protected void OnDataUpdateTimeChanged() { PersistTime(ApplicationSettingKey.BackgroundDataUpdateTime, DataUpdateTime); RaisePropertyChanged(nameof(DataUpdateTimeDisplay)); RefreshScheduleSummary(); }

        protected void OnRunsMondayChanged() => PersistDataUpdateDays();
        protected void OnRunsTuesdayChanged() => PersistDataUpdateDays();
        protected void OnRunsWednesdayChanged() => PersistDataUpdateDays();
        protected void OnRunsThursdayChanged() => PersistDataUpdateDays();
        protected void OnRunsFridayChanged() => PersistDataUpdateDays();
        protected void OnRunsSaturdayChanged() => PersistDataUpdateDays();
        protected void OnRunsSundayChanged() => PersistDataUpdateDays();

        protected void OnUpdatesEnabledChanged() { Persist(ApplicationSettingKey.BackgroundUpdatesEnabled, UpdatesEnabled); RefreshScheduleSummary(); }
        protected void OnUpdatesTimeChanged() { PersistTime(ApplicationSettingKey.BackgroundUpdatesTime, UpdatesTime); RaisePropertyChanged(nameof(UpdatesTimeDisplay)); RefreshScheduleSummary(); }

        protected void OnUpdatesMondayChanged() => PersistUpdatesDays();
        protected void OnUpdatesTuesdayChanged() => PersistUpdatesDays();
        protected void OnUpdatesWednesdayChanged() => PersistUpdatesDays();
        protected void OnUpdatesThursdayChanged() => PersistUpdatesDays();
        protected void OnUpdatesFridayChanged() => PersistUpdatesDays();
        protected void OnUpdatesSaturdayChanged() => PersistUpdatesDays();
        protected void OnUpdatesSundayChanged() => PersistUpdatesDays();

        /// <summary>
        /// The stored interval is clamped to at least one minute: 0 or -3 is saved as 1. The
        /// property itself keeps whatever was entered.
        /// </summary>
        protected void OnCheckIntervalMinutesChanged() => Persist(ApplicationSettingKey.BackgroundCheckIntervalMinutes, Math.Max(1, CheckIntervalMinutes));

        private HashSet<DayOfWeek> SelectedDataUpdateDays()
        {
            var days = new HashSet<DayOfWeek>();
            if (RunsMonday) days.Add(DayOfWeek.Monday);
            if (RunsTuesday) days.Add(DayOfWeek.Tuesday);
            if (RunsWednesday) days.Add(DayOfWeek.Wednesday);
            if (RunsThursday) days.Add(DayOfWeek.Thursday);
            if (RunsFriday) days.Add(DayOfWeek.Friday);
            if (RunsSaturday) days.Add(DayOfWeek.Saturday);
            if (RunsSunday) days.Add(DayOfWeek.Sunday);
            return days;
        }

        private HashSet<DayOfWeek> SelectedUpdatesDays()
        {
            var days = new HashSet<DayOfWeek>();
            if (UpdatesMonday) days.Add(DayOfWeek.Monday);
            if (UpdatesTuesday) days.Add(DayOfWeek.Tuesday);
            if (UpdatesWednesday) days.Add(DayOfWeek.Wednesday);
            if (UpdatesThursday) days.Add(DayOfWeek.Thursday);
            if (UpdatesFriday) days.Add(DayOfWeek.Friday);
            if (UpdatesSaturday) days.Add(DayOfWeek.Saturday);
            if (UpdatesSunday) days.Add(DayOfWeek.Sunday);
            return days;
        }

        private void PersistDataUpdateDays()
        {
            Persist(ApplicationSettingKey.BackgroundDataUpdateDays, BackgroundSchedule.FormatDays(SelectedDataUpdateDays()));
            RefreshScheduleSummary();
        }

        private void PersistUpdatesDays()
        {
            Persist(ApplicationSettingKey.BackgroundUpdatesDays, BackgroundSchedule.FormatDays(SelectedUpdatesDays()));
            RefreshScheduleSummary();
        }

        /// <summary>
        /// Recomputes the human-readable schedule lines and the
        /// "nothing selected" warning from the current state.
        /// </summary>
        private void RefreshScheduleSummary()
        {
            var dataSchedule = BuildDataUpdateSchedule();
            DataUpdateSummary = dataSchedule.Describe();

            // Order matters: having no data source selected outranks the schedule state. With
            // nothing to import, the text says so even when days and the enabled flag are set.
            if (!CanExecuteStrategyAfterUpdate)
            {
                DataUpdateNextRunText = "Nothing selected to update - this will not run.";
            }
            else if (!dataSchedule.IsRunnable)
            {
                DataUpdateNextRunText = dataSchedule.Enabled
                    ? "No days selected - this will not run."
                    : "Scheduled updates are turned off.";
            }
            else
            {
                // NextRunLocal is given UTC now, and the result is formatted with "g" (short date
                // plus short time) in the current culture.
                var nextRun = dataSchedule.NextRunLocal(DateTime.UtcNow);
                DataUpdateNextRunText = nextRun.HasValue
                    ? "Next run: " + nextRun.Value.ToString("g", CultureInfo.CurrentCulture)
                    : "No upcoming run.";
            }

            // The Updates schedule only gets a summary line, with no next-run text.
            var updatesSchedule = new BackgroundSchedule
            {
                Enabled = UpdatesEnabled,
                Days = SelectedUpdatesDays(),
                TimeOfDay = ParseTimeOrDefault(UpdatesTime, TimeSpan.FromHours(4))
            };
            UpdatesSummary = updatesSchedule.Describe();
        }

        private BackgroundSchedule BuildDataUpdateSchedule() => new()
        {
            Enabled = DataUpdateEnabled,
            Days = SelectedDataUpdateDays(),
            TimeOfDay = ParseTimeOrDefault(DataUpdateTime, TimeSpan.FromHours(2))
        };

        private static TimeSpan ParseTimeOrDefault(string? raw, TimeSpan fallback)
        {
            // Callers pass fallbacks of 02:00 and 04:00, which match the property defaults, so an
            // unreadable stored time still produces a summary.
            return TimeSpan.TryParse(raw, CultureInfo.InvariantCulture, out var t) ? t : fallback;
        }

        private void Persist<T>(ApplicationSettingKey key, T value)
        {
            // LoadSettingsAsync assigns every property while _isLoading is true, and each
            // assignment fires a change handler. Without this guard, loading would write each
            // value straight back to the settings store and mark the tab dirty.
            if (_isLoading)
                return;
            applicationSettingsService.SetValueAsync(key, value);
            IsDirty = true;
        }

        /// <summary>
        /// Persists a user-entered time, stored as normalised HH:mm text.
        /// Invalid input is ignored so the previously saved value is kept.
        /// </summary>
        private void PersistTime(ApplicationSettingKey key, string? value)
        {
            if (_isLoading)
                return;
            // Unparseable text is dropped here without writing, so the last good value stays in
            // the store even while the property holds the bad text.
            if (TimeSpan.TryParse(value, CultureInfo.InvariantCulture, out var time))
            {
                // The escaped colon is required in a TimeSpan custom format. The hours part is
                // zero-padded, so 7:05 is stored as "07:05".
                applicationSettingsService.SetValueAsync(key, time.ToString("hh\\:mm"));
                IsDirty = true;
            }
        }

        /// <summary>
        /// Master switch handler. Persists the flag but does NOT install/start the service
        /// — that is heavyweight and should be an explicit user action.
        /// </summary>
        public async Task SetFeatureEnabledAsync(bool enabled)
        {
            // The flag is persisted before the property changes. Status and history are refreshed
            // only when enabling, never when disabling.
            await applicationSettingsService.SetValueAsync(ApplicationSettingKey.BackgroundServiceEnabled, enabled);
            IsFeatureEnabled = enabled;

            if (enabled)
            {
                await RefreshStatus();
                await RefreshHistory();
            }
        }

        [Command]
        public async Task InstallService()
        {
            // An account is only used in advanced mode and only with a non-blank name. Otherwise
            // null is passed, meaning Local System, and the remote-SQL check below applies.
            string? account = UseAdvancedAccount && !string.IsNullOrWhiteSpace(AccountName) ? AccountName : null;
            // Only an empty password counts as none. A whitespace-only password is still passed
            // through.
            string? password = UseAdvancedAccount && !string.IsNullOrEmpty(AccountPassword) ? AccountPassword : null;

            // Local System has no Windows login, so it may have no login on a remote
            // SQL Server. Only warn when the connection actually uses Windows auth against
            // a remote server - skip the prompt otherwise.
            if (account is null && ShouldWarnRemoteWindowsAuth())
            {
                var reply = System.Windows.MessageBox.Show(
                    "This service will run as Local System (no credentials). Your database appears to be "
                    + "on a remote SQL Server using Windows authentication, where Local System may have no "
                    + "login and the background imports could fail.\n\nIf the service can't connect, use the "
                    + "Advanced option to run it as a specific Windows user.\n\nInstall as Local System anyway?",
                    "Local System and Remote SQL",
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Warning);

                if (reply != System.Windows.MessageBoxResult.Yes)
                    return;
            }

            // Service-control calls run off the UI thread so the tab stays responsive while the
            // service installs, starts or stops.
            await Task.Run(() => serviceController.Install(account, password));

            // Don't keep the password hanging around in the VM after it's been used.
            AccountPassword = string.Empty;

            // The password is cleared before this refresh, and it is cleared only on this path:
            // answering No to the prompt returns earlier and keeps it.
            await RefreshStatus();
        }

        /// <summary>
        /// True if the database connection uses Windows authentication over a non-local
        /// server. Reads the persisted connection settings.
        /// </summary>
        private static bool ShouldWarnRemoteWindowsAuth()
        {
            var settings = DatabaseConnections.LoadSettings();
            return Services.Background.LocalSystemSqlReach.IsRemoteWindowsAuth(settings.ActiveMM3ConnectionString);
        }

        [Command]
        public async Task UninstallService()
        {
            await Task.Run(() => serviceController.Uninstall());
            await RefreshStatus();
        }

        [Command]
        public async Task StartService()
        {
            await Task.Run(() => serviceController.Start());
            await RefreshStatus();
        }

        [Command]
        public async Task StopService()
        {
            await Task.Run(() => serviceController.Stop());
            await RefreshStatus();
        }

        // Updated by RefreshLastRunAsync each time it reads the status table.
        // InvalidateRequerySuggested then refreshes the command's enabled state.
        public virtual bool AnyJobLive { get; set; }

        /// <summary>
        /// The button stays disabled while any job is live, based on the last status read.
        /// </summary>
        public bool CanRunDataUpdateNow() => !AnyJobLive;

        [Command]
        public async Task RunDataUpdateNow()
        {
            // The status table is re-read here rather than trusting AnyJobLive, which is only as
            // fresh as the last RefreshLastRunAsync. If the read fails, IsAnyJobLiveAsync returns
            // false and the run is launched anyway.
            if (await IsAnyJobLiveAsync())
            {
                NotifyAlreadyRunning();
                return;
            }

            // The run goes to a separate process, so this method never waits for the import
            // itself.
            LaunchManualRun("--data-update");
            // This short pause gives the launched process a moment before status and history are
            // re-read.
            await Task.Delay(800);
            await RefreshStatus();
            await RefreshHistory();
        }

        private async Task<bool> IsAnyJobLiveAsync()
        {
            // This uses the same two-minute window as RefreshLastRunAsync, so both liveness checks
            // agree.
            var staleAfter = JobStaleAfter;
            try
            {
                var all = await statusService.GetAllAsync();
                return all.Any(r => r.IsLive(staleAfter));
            }
            catch
            {
                // Fail open: if we can't read the table, don't block the user from
                // clicking.
                return false;
            }
        }

        private static void NotifyAlreadyRunning()
        {
            System.Windows.MessageBox.Show(
                "A data update is already running. Please wait for it to finish before starting another.",
                "Update In Progress",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
        }

        /// <summary>
        /// A job row older than this window is not treated as live by IsLive callers in this class.
        /// </summary>
        private static readonly TimeSpan JobStaleAfter = TimeSpan.FromMinutes(2);

        private void LaunchManualRun(string importArg)
        {
            try
            {
                // The manual run relaunches this same executable with arguments such as
                // "--data-update --manual". A null or empty path only logs a warning.
                var exePath = Environment.ProcessPath;
                if (string.IsNullOrEmpty(exePath))
                {
                    logger.LogWarning("Cannot launch manual run — process path unknown.");
                    return;
                }

                var psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = exePath,
                    Arguments = importArg + " --manual",
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                // The process is started but neither waited on nor disposed. Launch failures are
                // logged, not thrown to the command.
                System.Diagnostics.Process.Start(psi);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to launch manual background run ({Arg})", importArg);
            }
        }

        [Command]
        public async Task RefreshHistory()
        {
            try
            {
                // Only the 200 most recent records are loaded.
                var records = await historyService.GetRecentAsync(200);
                var obs = new ObservableCollection<AlveTro.Common.Services.Background.BackgroundJobRunHistoryRecord>();
                foreach (var r in records)
                    obs.Add(r);
                // The whole collection is replaced, so the view gets one property-change
                // notification instead of one per record. On failure the previous list stays
                // visible.
                RunHistory = obs;
            }
            catch (Exception ex)
            {
                logger.LogDebug(ex, "Could not load run history");
            }
        }

        public virtual ObservableCollection<AlveTro.Common.Services.Background.BackgroundJobRunHistoryRecord> RunHistory { get; set; }
            = new ObservableCollection<AlveTro.Common.Services.Background.BackgroundJobRunHistoryRecord>();

        [Command]
        public async Task RefreshStatus()
        {
            var status = serviceController.GetStatus();
            // Any status other than NotInstalled, including Other, counts as installed.
            IsServiceInstalled = status != BackgroundServiceStatus.NotInstalled;
            IsServiceRunning = status == BackgroundServiceStatus.Running;
            ServiceStatusText = status switch
            {
                BackgroundServiceStatus.Running => "Installed — Running",
                BackgroundServiceStatus.Stopped => "Installed — Stopped",
                BackgroundServiceStatus.Other => "Installed",
                _ => "Not installed"
            };
            await RefreshLastRunAsync();
        }

        // Pulls the latest status row per logical job and stamps a friendly label.
        // Called from RefreshStatus so it refreshes whenever the installed-state
        // does (opening the tab).
        private async Task RefreshLastRunAsync()
        {
            try
            {
                // The three reads run one after another. The Manual row gets no label; it only
                // feeds AnyJobLive.
                var dataUpdate = await statusService.GetAsync(BackgroundJobType.DataUpdate);
                var updates = await statusService.GetAsync(BackgroundJobType.Updates);
                var manual = await statusService.GetAsync(BackgroundJobType.Manual);

                DataUpdateLastRunText = DescribeLastRun(dataUpdate);
                UpdatesLastRunText = DescribeLastRun(updates);

                // A missing row counts as not live.
                AnyJobLive =
                    (dataUpdate?.IsLive(JobStaleAfter) ?? false) ||
                    (updates?.IsLive(JobStaleAfter) ?? false) ||
                    (manual?.IsLive(JobStaleAfter) ?? false);

                // CanRunDataUpdateNow is not tied to a property notification, so WPF is asked to
                // re-query every command's CanExecute.
                System.Windows.Input.CommandManager.InvalidateRequerySuggested();
            }
            catch (Exception ex)
            {
                logger.LogDebug(ex, "Could not read background job status");
            }
        }

        private static string DescribeLastRun(BackgroundJobStatusRecord? record)
        {
            if (record is null)
                return "Never";

            // The finish time is preferred, so a job that is still running shows its start time.
            // If both times are null, "—" is shown.
            var when = record.FinishedUtc ?? record.StartedUtc;
            var localWhen = when?.ToLocalTime().ToString("g", CultureInfo.CurrentCulture) ?? "—";
            return $"{record.State} ({localWhen})";
        }

        public async Task LoadSettingsAsync()
        {
            // The flag is set before any assignment so that handlers skip persisting. The finally
            // block clears it even if loading throws.
            _isLoading = true;
            IsBusy = true;
            try
            {
                IncludePos = await applicationSettingsService.GetValueAsync(ApplicationSettingKey.BackgroundIncludePos, false);
                IncludeVendor = await applicationSettingsService.GetValueAsync(ApplicationSettingKey.BackgroundIncludeVendor, false);
                ExecuteStrategy = await applicationSettingsService.GetValueAsync(ApplicationSettingKey.BackgroundExecuteStrategy, false);

                DataUpdateEnabled = await applicationSettingsService.GetValueAsync(ApplicationSettingKey.BackgroundDataUpdateEnabled, false);
                DataUpdateTime = await applicationSettingsService.GetValueAsync(ApplicationSettingKey.BackgroundDataUpdateTime, "02:00");

                ApplyDataUpdateDays(BackgroundSchedule.ParseDays(await applicationSettingsService.GetValueAsync(ApplicationSettingKey.BackgroundDataUpdateDays, string.Empty)));

                UpdatesEnabled = await applicationSettingsService.GetValueAsync(ApplicationSettingKey.BackgroundUpdatesEnabled, false);
                UpdatesTime = await applicationSettingsService.GetValueAsync(ApplicationSettingKey.BackgroundUpdatesTime, "04:00");
                ApplyUpdatesDays(BackgroundSchedule.ParseDays(await applicationSettingsService.GetValueAsync(ApplicationSettingKey.BackgroundUpdatesDays, string.Empty)));

                CheckIntervalMinutes = await applicationSettingsService.GetValueAsync(ApplicationSettingKey.BackgroundCheckIntervalMinutes, 5);

                IsFeatureEnabled = await applicationSettingsService.GetValueAsync(ApplicationSettingKey.BackgroundServiceEnabled, false);

                // The summary is rebuilt explicitly because setters do not fire when a loaded
                // value equals the current one, so no handler may have run.
                RefreshScheduleSummary();

                // Always refresh status on tab open so the user sees the live install/run state
                await RefreshStatus();
                await RefreshHistory();

                // A freshly loaded tab counts as clean.
                IsDirty = false;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error loading background service settings");
            }
            finally
            {
                _isLoading = false;
                IsBusy = false;
            }
        }

        /// <summary>
        /// No-op. Schedule changes apply immediately via property setters calling
        /// applicationSettingsService.SetValueAsync, so there is no global-Save work
        /// to do here. Install/uninstall/start/stop also run immediately as discrete
        /// commands.
        /// </summary>
        public Task SaveSettingsAsync() => Task.CompletedTask;

        private void ApplyDataUpdateDays(HashSet<DayOfWeek> days)
        {
            RunsMonday = days.Contains(DayOfWeek.Monday);
            RunsTuesday = days.Contains(DayOfWeek.Tuesday);
            RunsWednesday = days.Contains(DayOfWeek.Wednesday);
            RunsThursday = days.Contains(DayOfWeek.Thursday);
            RunsFriday = days.Contains(DayOfWeek.Friday);
            RunsSaturday = days.Contains(DayOfWeek.Saturday);
            RunsSunday = days.Contains(DayOfWeek.Sunday);
        }

        private void ApplyUpdatesDays(HashSet<DayOfWeek> days)
        {
            UpdatesMonday = days.Contains(DayOfWeek.Monday);
            UpdatesTuesday = days.Contains(DayOfWeek.Tuesday);
            UpdatesWednesday = days.Contains(DayOfWeek.Wednesday);
            UpdatesThursday = days.Contains(DayOfWeek.Thursday);
            UpdatesFriday = days.Contains(DayOfWeek.Friday);
            UpdatesSaturday = days.Contains(DayOfWeek.Saturday);
            UpdatesSunday = days.Contains(DayOfWeek.Sunday);
        }

        // PROPERTY-ADD-CHANGE-POINT: Background Options
        // PROPERTY: DataUpdateTimeDisplay
        // 12-hour (hh:mm tt) view of DataUpdateTime, which stays HH:mm in storage. It
        // follows the current culture's AM/PM designators.
        // Setter parses the typed time and lets the HH:mm setter normalise and persist.
        public virtual string DataUpdateTimeDisplay
        {
            get => ToDisplayTime(DataUpdateTime);
            // Assigning DataUpdateTime runs OnDataUpdateTimeChanged, which persists the value as
            // HH:mm and raises this property again.
            set => DataUpdateTime = FromDisplayTime(value, DataUpdateTime);
        }

        // PROPERTY-ADD-CHANGE-POINT: Background Options
        // PROPERTY: UpdatesTimeDisplay
        // 12-hour (hh:mm tt) view of UpdatesTime - same rule as
        // DataUpdateTimeDisplay above (storage stays HH:mm).
        public virtual string UpdatesTimeDisplay
        {
            get => ToDisplayTime(UpdatesTime);
            // This follows the same path as DataUpdateTimeDisplay, through OnUpdatesTimeChanged.
            set => UpdatesTime = FromDisplayTime(value, UpdatesTime);
        }

        /// <summary>
        /// HH:mm storage value rendered as the user's 12-hour clock (hh:mm tt).
        /// </summary>
        private static string ToDisplayTime(string stored)
        {
            if (!TimeSpan.TryParse(stored, CultureInfo.InvariantCulture, out var span))
                return stored;

            // DateTime.Today is only a carrier that makes the "tt" designator available for
            // formatting. For example, a span of 14:30 renders as "02:30 PM" under en-US. Stored
            // text that will not parse is shown unchanged rather than blanked.
            return DateTime.Today.Add(span).ToString("hh:mm tt", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Converts a user-typed 12- or 24-hour time back to the HH:mm storage value.
        /// Unparseable input returns the previous value.
        /// </summary>
        private static string FromDisplayTime(string? typed, string previous)
        {
            // Current-culture DateTime parsing is tried first so 12-hour input with an AM/PM
            // marker is accepted. For example, "2:30 PM" becomes "14:30" and "9:05 am" becomes
            // "09:05". Any date part of the typed text is dropped; only hour and minute are kept.
            if (DateTime.TryParse(typed, CultureInfo.CurrentCulture, DateTimeStyles.None, out var parsed))
                return $"{parsed.Hour:D2}:{parsed.Minute:D2}";

            // This is the fallback for text DateTime rejects but TimeSpan accepts under the
            // invariant culture. Hours and minutes are still zero-padded to the HH:mm shape.
            if (TimeSpan.TryParse(typed, CultureInfo.InvariantCulture, out var span))
                return $"{span.Hours:D2}:{span.Minutes:D2}";

            // Unparseable input hands back the current stored value, so the setter assigns an
            // unchanged string and nothing new is persisted.
            return previous;
        }
    }
}
