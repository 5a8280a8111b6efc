/*
 * Runs the SQL Server Tools window. InitializeAsync asks the detection service what is installed,
 * fills DetectedInstances, and builds Steps from SqlSetupPlanner; it then either reports that
 * nothing needs doing or waits for the user to review the plan. Start rebuilds the plan, and
 * RunPlanAsync runs its steps in order: it resolves each script, runs it through the elevated
 * runner and maps the result to a step status, and skips the remaining steps once one fails, is
 * cancelled or needs a restart first. Script output goes through AppendLog into the transcript,
 * the recent-lines text and the phase labels, and a one-second timer rewrites the status line.
 * Subpages open one at a time through OpenPage and close through ClosePageAsync, whose callbacks
 * often re-run detection. Maintenance choices and a chosen connection are left in properties and
 * the window is closed.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using AlveTro.Startup;
using AlveTro.Startup.Commands;
using AlveTro.Startup.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace AlveTro.Startup.ViewModels;


/// <summary>
/// Drives the SQL Server Tools window: detects what is already installed, shows a plan,
/// runs only the pieces that are needed, and reports the result.
/// </summary>
public class SqlServerSetupViewModel : INotifyPropertyChanged
{
    private readonly ILogger<SqlServerSetupViewModel> _logger;
    private readonly ISqlEnvironmentDetectionService _detectionService;
    private readonly ISetupScriptResolver _scriptResolver;
    private readonly IElevatedScriptRunner _scriptRunner;
    /// <summary>
    /// Used to create subpage view models on demand, and handed to the support-scripts and issue
    /// launchers.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;

    private string _sqlSummary = string.Empty;
    private string _ssmsSummary = string.Empty;
    private string _confirmationText = string.Empty;
    private bool _isDetecting;
    private bool _showPlanReview;
    private bool _isRunning;
    private bool _showResult;
    private bool _showSectorDecision;
    /// <summary>
    /// Shown only until InitializeAsync writes its own detection message.
    /// </summary>
    private string _statusMessage = "Checking this computer...";
    private string _resultMessage = string.Empty;
    private string _logText = string.Empty;
    /// <summary>
    /// Collects every chunk passed to AppendLog. Nothing in this class clears it, so a later run's
    /// or maintenance script's output is appended after the earlier transcript.
    /// </summary>
    private readonly StringBuilder _logBuilder = new();
    private bool _resultIsSuccess;
    private bool _rebootRequired;
    private bool _hasUpgradeStep;
    private bool _reuseExistingBackups;
    /// <summary>
    /// The last successful detection result. RunPlanAsync rebuilds the plan from it and does
    /// nothing while it is null. A failed re-detection leaves the previous value in place.
    /// </summary>
    private SqlEnvironmentInfo? _environment;
    /// <summary>
    /// The pending answer to the sector-size question. AskSectorWorkaroundAsync creates it and
    /// AnswerSectorDecision completes it, and RunStepAsync's await stays open until then.
    /// </summary>
    private TaskCompletionSource<bool>? _sectorDecision;
    /// <summary>
    /// _stepStartedUtc gives the elapsed time. _lastLogUtc is refreshed on each log chunk and on
    /// the runner's Running state so a quiet script can be detected. _waitingForElevation switches
    /// the status line to the administrator-approval wording.
    /// </summary>
    private DateTime _stepStartedUtc;
    private DateTime _lastLogUtc;
    private bool _waitingForElevation;
    /// <summary>
    /// A DispatcherTimer ticks on the dispatcher thread, so UpdateHeartbeat can set bound
    /// properties directly. It is started for each step and stopped only after the whole plan or
    /// maintenance script ends.
    /// </summary>
    private readonly DispatcherTimer _heartbeatTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private string _currentStepTitle = string.Empty;
    private readonly RecentOutputLines _recentLines = new(3);
    private string _recentOutput = string.Empty;
    /// <summary>
    /// _currentPage is the single open subpage, or null for home. _pageClosing stops ClosePageAsync
    /// from running again while a page's OnClosedAsync is awaited.
    /// </summary>
    private SqlToolsPage? _currentPage;
    private bool _pageClosing;

    /// <summary>Fired after new script output was captured.</summary>
    public event EventHandler? LogAppended;
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Cleared and refilled by detection, by each plan run and by each maintenance script, so it
    /// always shows only the latest plan or single script.
    /// </summary>
    public ObservableCollection<SetupStepViewModel> Steps { get; } = new();
    /// <summary>
    /// One row per detected instance. The migrate, rename and delete pages take their online
    /// candidates from here.
    /// </summary>
    public ObservableCollection<SqlInstanceRow> DetectedInstances { get; } = new();

    public SqlServerSetupViewModel(
        ILogger<SqlServerSetupViewModel> logger,
        ISqlEnvironmentDetectionService detectionService,
        ISetupScriptResolver scriptResolver,
        IElevatedScriptRunner scriptRunner,
        IServiceProvider serviceProvider)
    {
        _logger = logger;
        _detectionService = detectionService;
        _scriptResolver = scriptResolver;
        _scriptRunner = scriptRunner;
        _serviceProvider = serviceProvider;

        // The second lambda of each command is its can-execute test. Start needs the plan to be
        // under review and nothing running. Retry appears only after a result that is not a
        // success.
        StartCommand = new AsyncRelayCommand(_ => RunPlanAsync(), _ => ShowPlanReview && !IsRunning);
        RetryCommand = new AsyncRelayCommand(_ => InitializeAsync(), _ => ShowResult && !ResultIsSuccess);
        CloseCommand = new RelayCommand(ExecuteClose, _ => !IsRunning);
        SectorYesCommand = new RelayCommand(_ => AnswerSectorDecision(true), _ => ShowSectorDecision);
        SectorNoCommand = new RelayCommand(_ => AnswerSectorDecision(false), _ => ShowSectorDecision);
        // Page-opening commands also require IsOnHomePage, so a second subpage cannot open over
        // the first. OpenPage checks this again.
        ShowInstancesCommand = new RelayCommand(_ => ShowInstancesPage(), _ => !IsDetecting && IsOnHomePage);
        CheckConnectionSettingsCommand = new RelayCommand(_ => ShowCheckConnectionPage(), _ => !IsRunning && IsOnHomePage);
        RecheckCommand = new AsyncRelayCommand(_ => InitializeAsync(), _ => !IsRunning && !IsDetecting);
        CopyDiagnosticsCommand = new RelayCommand(_ => ExecuteCopyDiagnostics(), _ => !IsDetecting);
        OpenLogFolderCommand = new RelayCommand(_ => ExecuteOpenLogFolder());
        ToggleLogCommand = new RelayCommand(_ => ShowLogDetails = !ShowLogDetails);
        MigrateDatabaseCommand = new RelayCommand(_ => ShowMigratePage(), _ => !IsDetecting && !IsRunning && IsOnHomePage);
        // Remove and Start receive the instance row as the command parameter. Their Execute
        // methods ignore anything that is not a SqlInstanceRow or that the row says cannot be
        // acted on.
        RemoveEmptyInstanceCommand = new AsyncRelayCommand(p => ExecuteRemoveEmptyInstanceAsync(p), _ => !IsDetecting && !IsRunning);
        StartInstanceCommand = new AsyncRelayCommand(p => ExecuteStartInstanceAsync(p), _ => !IsDetecting && !IsRunning);
        DeleteDatabaseCommand = new RelayCommand(_ => ShowDeletePage(), _ => !IsDetecting && !IsRunning && IsOnHomePage);
        RenameDatabaseCommand = new RelayCommand(_ => ShowRenamePage(), _ => !IsDetecting && !IsRunning && IsOnHomePage);
        // Back is enabled only when the open page sets AllowBack and no script is running.
        BackCommand = new AsyncRelayCommand(_ => ClosePageAsync(), _ => CurrentPage is { AllowBack: true } && !IsRunning);
        // Created once and reused every time ShowInstancesPage opens it, with this view model
        // passed in.
        InstancesPage = new SqlInstancesPageViewModel(this);
        // The three maintenance commands need MainAppIsLoaded and an idle window. Each records its
        // request and closes the window passed as the parameter.
        OptimizeDatabaseCommand = new RelayCommand(p => RequestMaintenance(DatabaseMaintenanceRequest.OptimizeShrink, p),
            _ => MainAppIsLoaded && !IsDetecting && !IsRunning);
        ResetDatabaseCommand = new RelayCommand(p => RequestMaintenance(DatabaseMaintenanceRequest.ResetDatabase, p),
            _ => MainAppIsLoaded && !IsDetecting && !IsRunning);
        RunMaintenanceScriptsCommand = new RelayCommand(p => RequestMaintenance(DatabaseMaintenanceRequest.RunMaintenanceScripts, p),
            _ => MainAppIsLoaded && !IsDetecting && !IsRunning);
        // Errors while opening Support Scripts are only logged, so the button never throws into
        // the window.
        SupportScriptsCommand = new RelayCommand(p =>
        {
            try { SupportScriptsLauncher.Show(_serviceProvider, p as Window); }
            catch (Exception ex) { _logger.LogError(ex, "Failed to open Support Scripts from SQL Server Setup"); }
        }, _ => !IsRunning);
        SubmitIssueCommand = new AsyncRelayCommand(
            p => StartupIssueLauncher.ShowAsync(_serviceProvider, p as Window),
            _ => !IsRunning);

        // Subscribed once for the view model's lifetime. The handler returns early whenever no
        // step is running.
        _heartbeatTimer.Tick += (_, _) => UpdateHeartbeat();

    }

    /// <summary>
    /// Proof of life while a step is running: the status line shows the elapsed time and notes
    /// when the output has gone quiet. Long phases can go quiet for minutes —
    /// without this the window looks frozen.
    /// </summary>
    private void UpdateHeartbeat()
    {
        // Stays silent while idle or while the sector prompt is up, so the timer never overwrites
        // the "A decision is needed" message.
        if (!IsRunning || ShowSectorDecision)
        {
            return;
        }

        var elapsed = DateTime.UtcNow - _stepStartedUtc;
        // Minutes are total minutes and do not wrap at the hour. 75 seconds shows "1:15", and 3725
        // seconds shows "62:05".
        var elapsedText = $"{(int)elapsed.TotalMinutes}:{elapsed.Seconds:d2}";

        // While the UAC prompt is pending, elapsed time still counts but the quiet check is
        // skipped, because no output can arrive yet.
        if (_waitingForElevation)
        {
            StatusMessage = _currentStepTitle + "... waiting for administrator approval (" + elapsedText + ")";
            return;
        }

        // More than 20 seconds since the last chunk or Running state selects the "still working"
        // text. For example, last output at 0:10 and now 0:31 counts as quiet, while now 0:29 does
        // not.
        var quiet = (DateTime.UtcNow - _lastLogUtc).TotalSeconds > 20;
        StatusMessage = quiet
            ? _currentStepTitle + "... still working (" + elapsedText + " elapsed — this can take 5-15 minutes)"
            : _currentStepTitle + "... (" + elapsedText + " elapsed)";
    }

    /// <summary>
    /// RunStepAsync's verdict on one step. RunPlanAsync maps it to a step status and decides from
    /// it whether the remaining steps are skipped.
    /// </summary>
    private enum StepOutcome
    {
        Succeeded,
        /// <summary>
        /// The step worked; a restart is needed but can wait until the whole run ends.
        /// </summary>
        SucceededRebootDeferred,
        /// <summary>
        /// A restart must happen before anything else can run, so the plan stops at this step.
        /// </summary>
        RebootBeforeContinue,
        Failed,
        Cancelled,
    }

    public string SqlSummary
    {
        get => _sqlSummary;
        private set { _sqlSummary = value; OnPropertyChanged(); }
    }

    public string SsmsSummary
    {
        get => _ssmsSummary;
        private set { _ssmsSummary = value; OnPropertyChanged(); }
    }

    public string ConfirmationText
    {
        get => _confirmationText;
        private set { _confirmationText = value; OnPropertyChanged(); }
    }

    /// <summary>The page whose content is showing: null means the Setup home view.</summary>
    public SqlToolsPage? CurrentPage
    {
        get => _currentPage;
        private set
        {
            // Every derived banner and navigation property is raised along with the page, and
            // commands are requeried because their can-execute tests read IsOnHomePage and
            // CurrentPage.
            _currentPage = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsOnHomePage));
            OnPropertyChanged(nameof(ShowPage));
            OnPropertyChanged(nameof(BannerTitle));
            OnPropertyChanged(nameof(BannerSubTitle));
            OnPropertyChanged(nameof(BannerAccent));
            OnPropertyChanged(nameof(BannerSubTitleForeground));
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public bool IsOnHomePage => _currentPage == null;
    public bool ShowPage => _currentPage != null;
    /// <summary>
    /// Each banner value falls back to the home default when no page is open or when the page
    /// leaves that value null.
    /// </summary>
    public string BannerTitle => _currentPage?.Title ?? "SQL Server Tools";
    public string BannerSubTitle => _currentPage?.SubTitle ?? "Installs or upgrades SQL Server Express and SQL Server Management Studio for AlveTro";
    public string BannerAccent => _currentPage?.Accent ?? "#1565C0";
    public string BannerSubTitleForeground => _currentPage?.SubTitleForeground ?? "#B3E5FC";

    public SqlInstancesPageViewModel InstancesPage { get; }

    /// <summary>
    /// Raised when a subpage's outcome means the whole window should close, such as a chosen
    /// connection or a live database switch.
    /// </summary>
    public event EventHandler? RequestClose;

    internal void OpenPage(SqlToolsPage page)
    {
        // Only one page at a time: a request to open another while one is showing is dropped, not
        // queued.
        if (CurrentPage != null)
        {
            return;
        }

        if (page.Content != null)
        {
            // The page's view model can close itself through its own RequestClose event, which
            // leads into ClosePageAsync.
            SubscribeRequestClose(page.Content);
        }

        CurrentPage = page;
    }

    private async Task ClosePageAsync()
    {
        // Re-entry guard. OnClosedAsync may re-run detection or raise RequestClose, and a close
        // request that arrives meanwhile is ignored.
        if (_pageClosing)
        {
            return;
        }

        var page = CurrentPage;
        if (page == null)
        {
            return;
        }

        _pageClosing = true;
        try
        {
            if (page.Content != null)
            {
                // Unsubscribing first means a reused view model such as InstancesPage does not
                // pile up handlers each time it is opened.
                UnsubscribeRequestClose(page.Content);
            }

            // The home view is restored before the close callback runs, so detection started by
            // the callback is shown on the home view.
            CurrentPage = null;

            if (page.OnClosedAsync != null)
            {
                await page.OnClosedAsync();
            }
        }
        finally
        {
            // Reset in finally so a throwing OnClosedAsync does not leave every later close
            // ignored.
            _pageClosing = false;
        }
    }

    private void OnPageRequestedClose(object? sender, EventArgs e)
        => _ = ClosePageAsync();

    private void SubscribeRequestClose(object content)
    {
        // Only these five view model types are wired. Content of any other type has no self-close
        // path and closes only through Back or GoHome.
        switch (content)
        {
            case SqlInstancesPageViewModel vm: vm.RequestClose += OnPageRequestedClose; break;
            case CheckConnectionSettingsViewModel vm: vm.RequestClose += OnPageRequestedClose; break;
            case MigrateDatabaseViewModel vm: vm.RequestClose += OnPageRequestedClose; break;
            case RenameDatabaseViewModel vm: vm.RequestClose += OnPageRequestedClose; break;
            case DeleteDatabaseViewModel vm: vm.RequestClose += OnPageRequestedClose; break;
        }
    }

    /// <summary>
    /// Must list the same types as SubscribeRequestClose; otherwise a handler stays attached after
    /// its page closes.
    /// </summary>
    private void UnsubscribeRequestClose(object content)
    {
        switch (content)
        {
            case SqlInstancesPageViewModel vm: vm.RequestClose -= OnPageRequestedClose; break;
            case CheckConnectionSettingsViewModel vm: vm.RequestClose -= OnPageRequestedClose; break;
            case MigrateDatabaseViewModel vm: vm.RequestClose -= OnPageRequestedClose; break;
            case RenameDatabaseViewModel vm: vm.RequestClose -= OnPageRequestedClose; break;
            case DeleteDatabaseViewModel vm: vm.RequestClose -= OnPageRequestedClose; break;
        }
    }

    /// <summary>Called by the window so Back closes the subpage instead of the window.</summary>
    public void GoHome() => _ = ClosePageAsync();

    public bool IsDetecting
    {
        get => _isDetecting;
        // Detection hides the execution area, so ShowExecution is raised together with this
        // property.
        private set { _isDetecting = value; OnPropertyChanged(); OnPropertyChanged(nameof(ShowExecution)); }
    }

    public bool ShowPlanReview
    {
        get => _showPlanReview;
        private set { _showPlanReview = value; OnPropertyChanged(); }
    }

    public bool IsRunning
    {
        get => _isRunning;
        private set
        {
            _isRunning = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(ShowExecution));
            // Running disables most commands, so WPF is asked to re-evaluate every can-execute
            // test at once.
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public bool ShowResult
    {
        get => _showResult;
        private set
        {
            _showResult = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(ShowExecution));
            OnPropertyChanged(nameof(ShowSuccessPanel));
            OnPropertyChanged(nameof(ShowLogPanel));
        }
    }

    /// <summary>The progress and result area is shown while running or after a run, but not during detection.</summary>
    public bool ShowExecution => (IsRunning || ShowResult) && !IsDetecting;

    public bool ShowSectorDecision
    {
        get => _showSectorDecision;
        // The Yes and No commands depend on this flag, so the requery makes them clickable as soon
        // as the prompt appears.
        private set { _showSectorDecision = value; OnPropertyChanged(); CommandManager.InvalidateRequerySuggested(); }
    }

    /// <summary>True when the run ended without errors or leftover failures.</summary>
    public bool ResultIsSuccess
    {
        get => _resultIsSuccess;
        private set { _resultIsSuccess = value; OnPropertyChanged(); OnPropertyChanged(nameof(ShowSuccessPanel)); OnPropertyChanged(nameof(ShowLogPanel)); }
    }

    public bool ShowSuccessPanel => ShowResult && ResultIsSuccess;
    /// <summary>
    /// The log is visible unless the run ended in success, and after a success only when toggled
    /// on. A failed run shows it; a successful run with ShowLogDetails false hides it.
    /// </summary>
    public bool ShowLogPanel => !ShowSuccessPanel || ShowLogDetails;

    private bool _showLogDetails;

    /// <summary>The transcript stays hidden after a successful run; "Show log for details" toggles it.</summary>
    public bool ShowLogDetails
    {
        get => _showLogDetails;
        set { _showLogDetails = value; OnPropertyChanged(); OnPropertyChanged(nameof(ShowLogPanel)); }
    }

    /// <summary>Current activity parsed from the script output, e.g. "Preparing SQL Server".</summary>
    public string CurrentPhase
    {
        get => _currentPhase;
        private set { _currentPhase = value; OnPropertyChanged(); }
    }

    /// <summary>What the activity is working on right now, e.g. "installing instance features".</summary>
    public string PhaseDetail
    {
        get => _phaseDetail;
        private set { _phaseDetail = value; OnPropertyChanged(); }
    }

    public bool RebootRequired
    {
        get => _rebootRequired;
        private set { _rebootRequired = value; OnPropertyChanged(); }
    }

    public bool HasUpgradeStep
    {
        get => _hasUpgradeStep;
        private set { _hasUpgradeStep = value; OnPropertyChanged(); }
    }

    public bool ReuseExistingBackups
    {
        get => _reuseExistingBackups;
        // Read whenever a plan is built, both at detection and again at Start, so changing the
        // checkbox after review still takes effect.
        set { _reuseExistingBackups = value; OnPropertyChanged(); }
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set { _statusMessage = value; OnPropertyChanged(); }
    }

    public string ResultMessage
    {
        get => _resultMessage;
        private set { _resultMessage = value; OnPropertyChanged(); }
    }

    /// <summary>Everything the scripts printed, for anyone reporting a problem.</summary>
    public string LogText
    {
        get => _logText;
        private set { _logText = value; OnPropertyChanged(); }
    }

    /// <summary>Last few meaningful lines from the script — shown live so the window never looks frozen.</summary>
    public string RecentOutput
    {
        get => _recentOutput;
        private set { _recentOutput = value; OnPropertyChanged(); }
    }

    /// <summary>Name of the instance this run installed or upgraded, e.g. ".\SQLEXPRESS".</summary>
    public string? InstalledServerName
    {
        get => _installedServerName;
        private set { _installedServerName = value; OnPropertyChanged(); }
    }

    /// <summary>True once a run finished cleanly.</summary>
    public bool CompletedSuccessfully { get; private set; }

    /// <summary>True when this run installed or upgraded a SQL Server instance.</summary>
    public bool SqlChanged { get; private set; }

    /// <summary>True when this run installed a NEW instance — only then may the service account be configured.</summary>
    public bool InstalledNewInstance
    {
        get => _installedNewInstance;
        private set { _installedNewInstance = value; OnPropertyChanged(); }
    }

    /// <summary>True when a database migration, rename or deletion completed.</summary>
    public bool DatabasesChanged { get; private set; }

    /// <summary>The chosen destination, which can differ from the server this run installed.</summary>
    public string? LastDatabaseServer { get; private set; }

    public ICommand StartCommand { get; }
    public ICommand RetryCommand { get; }
    public ICommand CloseCommand { get; }
    public ICommand SectorYesCommand { get; }
    public ICommand SectorNoCommand { get; }
    public ICommand ShowInstancesCommand { get; }
    public ICommand CheckConnectionSettingsCommand { get; }
    public ICommand RecheckCommand { get; }
    public ICommand CopyDiagnosticsCommand { get; }
    public ICommand OpenLogFolderCommand { get; }
    public ICommand ToggleLogCommand { get; }
    public ICommand MigrateDatabaseCommand { get; }
    public ICommand RemoveEmptyInstanceCommand { get; }
    public ICommand StartInstanceCommand { get; }
    public ICommand DeleteDatabaseCommand { get; }
    public ICommand RenameDatabaseCommand { get; }
    public ICommand SupportScriptsCommand { get; }
    public ICommand SubmitIssueCommand { get; }
    public ICommand OptimizeDatabaseCommand { get; }
    public ICommand ResetDatabaseCommand { get; }
    public ICommand RunMaintenanceScriptsCommand { get; }
    public ICommand BackCommand { get; }

    /// <summary>Set when the user chose a maintenance action; the window is closed so it can be run.</summary>
    public DatabaseMaintenanceRequest? RequestedMaintenance { get; private set; }

    /// <summary>The connection the user chose on the connection-check page, if any.</summary>
    public RemoteConnectionRequest? RequestedConnection { get; private set; }

    /// <summary>
    /// True only when Application.Current exists and its main window is a MainMMWindow. The three
    /// maintenance commands require it.
    /// </summary>
    public static bool MainAppIsLoaded => Application.Current?.MainWindow is MainMMWindow;

    public async Task InitializeAsync()
    {
        // Switches to detection mode and empties Steps, so a stale plan is not shown while the
        // scan runs.
        IsDetecting = true;
        ShowPlanReview = false;
        ShowResult = false;
        StatusMessage = "Checking this computer for SQL Server and Management Studio...";
        Steps.Clear();

        SqlEnvironmentInfo environment;
        try
        {
            // Progress<T> posts each report to the synchronization context it was created on, so
            // detection messages reach StatusMessage on the UI thread.
            var progress = new Progress<string>(message => StatusMessage = message);
            environment = await _detectionService.DetectAsync(progress);
        }
        catch (Exception ex)
        {
            // On failure, DetectedInstances, _environment and the summaries keep their earlier
            // values. The result shows as unsuccessful, which enables Retry.
            _logger.LogError(ex, "SQL environment detection failed");
            IsDetecting = false;
            ShowResult = true;
            ResultIsSuccess = false;
            ResultMessage = "Could not inspect this computer's SQL Server setup: " + ex.Message;
            return;
        }

        DetectedInstances.Clear();
        foreach (var instance in environment.Instances)
        {
            DetectedInstances.Add(new SqlInstanceRow(instance));
        }

        _environment = environment;
        // The planner decides what to install or upgrade from the detected environment and the
        // current state of the backup checkbox.
        var plan = SqlSetupPlanner.BuildPlan(environment, new SqlSetupAnswers { ReuseExistingBackups = ReuseExistingBackups });

        SqlSummary = plan.SqlSummary;
        SsmsSummary = plan.SsmsSummary;
        ConfirmationText = plan.ConfirmationText;
        HasUpgradeStep = plan.Steps.Any(s => s.Kind == SqlSetupStepKind.UpgradeSql);
        foreach (var step in plan.Steps)
        {
            Steps.Add(new SetupStepViewModel(step));
        }

        IsDetecting = false;
        // With no work to do, the run counts as successful at once, and CompletedSuccessfully is
        // set without Start ever being pressed.
        if (!plan.HasWork)
        {
            ShowResult = true;
            ResultIsSuccess = true;
            CompletedSuccessfully = true;
            ResultMessage = "Everything is already up to date. Nothing needs to be installed.";
            StatusMessage = "Up to date";
            return;
        }

        // Start's can-execute test depends on this flag, so the button becomes available only now.
        ShowPlanReview = true;
        StatusMessage = "Review the plan and press Start";
    }

    private async Task RunPlanAsync()
    {
        // No successful detection yet means there is no environment to plan from.
        if (_environment == null)
        {
            return;
        }

        // Rebuild from current answers so the "keep backups" checkbox is honored.
        var plan = SqlSetupPlanner.BuildPlan(_environment, new SqlSetupAnswers { ReuseExistingBackups = ReuseExistingBackups });

        // The reviewed Steps are replaced with fresh view models, so the run starts with clean
        // statuses and reflects the latest checkbox choice.
        Steps.Clear();
        foreach (var step in plan.Steps)
        {
            Steps.Add(new SetupStepViewModel(step));
        }

        ShowPlanReview = false;
        ShowLogDetails = false;
        IsRunning = true;
        // allSucceeded turns false on any non-success outcome. Once stopPlan is set, every later
        // step is marked Skipped instead of being run.
        var allSucceeded = true;
        var stopPlan = false;

        foreach (var stepVm in Steps)
        {
            if (stopPlan)
            {
                stepVm.Status = SetupStepStatus.Skipped;
                continue;
            }

            stepVm.Status = SetupStepStatus.Running;
            _currentStepTitle = stepVm.Title;
            _stepStartedUtc = DateTime.UtcNow;
            _lastLogUtc = DateTime.UtcNow;
            // Per-step timing and labels are reset as the timer starts, so the first tick shows
            // this step's title with an elapsed time near zero.
            _heartbeatTimer.Start();
            StatusMessage = stepVm.Title + "...";
            CurrentPhase = stepVm.Detail;
            PhaseDetail = "Starting...";
            _recentLines.Clear();
            RecentOutput = string.Empty;
            // A banner line separates each step's output within the shared transcript.
            AppendLog($"\r\n===== {stepVm.Title}: {stepVm.Detail} =====\r\n");

            try
            {
                // A deferred reboot keeps the run successful. A reboot-first outcome, a UAC
                // cancel, a failure or an exception each stop the plan with their own
                // ResultMessage.
                var outcome = await RunStepAsync(stepVm);
                switch (outcome)
                {
                    case StepOutcome.Succeeded:
                        stepVm.Status = SetupStepStatus.Succeeded;
                        break;
                    case StepOutcome.SucceededRebootDeferred:
                        stepVm.Status = SetupStepStatus.RebootRequired;
                        RebootRequired = true;
                        break;
                    case StepOutcome.RebootBeforeContinue:
                        stepVm.Status = SetupStepStatus.RebootRequired;
                        RebootRequired = true;
                        allSucceeded = false;
                        stopPlan = true;
                        ResultMessage = "Windows has a restart pending, so SQL Server setup cannot run yet. Restart this computer, then open SQL Server Tools again to finish the installation.";
                        break;
                    case StepOutcome.Cancelled:
                        stepVm.Status = SetupStepStatus.Failed;
                        allSucceeded = false;
                        stopPlan = true;
                        ResultMessage = stepVm.Title + " was cancelled at the Windows administrator prompt.";
                        break;
                    default:
                        stepVm.Status = SetupStepStatus.Failed;
                        allSucceeded = false;
                        stopPlan = true;
                        ResultMessage = stepVm.Title + " failed. The log below has the details.";
                        break;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Setup step {Step} threw", stepVm.Title);
                AppendLog("\r\n[Error: " + ex.Message + "]\r\n");
                stepVm.Status = SetupStepStatus.Failed;
                allSucceeded = false;
                stopPlan = true;
                ResultMessage = stepVm.Title + " failed: " + ex.Message;
            }
        }

        // The timer runs across all steps and between them, and during the sector prompt it pauses
        // itself.
        _heartbeatTimer.Stop();
        IsRunning = false;
        ShowResult = true;
        ResultIsSuccess = allSucceeded;
        CompletedSuccessfully = allSucceeded;
        // The transcript opens by itself only when the run did not fully succeed.
        ShowLogDetails = !allSucceeded;
        if (allSucceeded)
        {
            // After a failure, the message set by the failing step stays. A full success builds a
            // new one, for example "Setup completed successfully. SQL Server is available at
            // .\SQLEXPRESS."
            ResultMessage = RebootRequired
                ? "Setup completed. Restart this computer when convenient to finish up."
                : "Setup completed successfully.";
            if (InstalledServerName != null)
            {
                ResultMessage += " SQL Server is available at " + InstalledServerName + ".";
            }
        }
        StatusMessage = allSucceeded ? "Finished" : "Stopped";
    }

    private async Task<StepOutcome> RunStepAsync(SetupStepViewModel stepVm)
    {
        // A step runs at most twice: once normally, and once more with -ApplySectorWorkaround when
        // the script asks for consent and the step supports the workaround.
        var step = stepVm.Step;
        var scriptPath = await ResolveStepScriptsAsync(step);

        // The arguments are copied into a new list, so adding the workaround switch leaves the
        // step's own argument sequence unchanged.
        var args = new List<string>(step.Arguments);
        var result = await _scriptRunner.RunAsync(scriptPath, args, AppendLog, OnRunnerState);

        // If consent is requested but the step does not support the workaround, the first result
        // is judged as it stands.
        if (result.NeedsSectorWorkaroundConsent && step.SupportsSectorWorkaround)
        {
            // Waits for the user's Yes or No, which arrives when AnswerSectorDecision completes
            // the TaskCompletionSource.
            var answer = await AskSectorWorkaroundAsync();
            if (!answer)
            {
                AppendLog("\r\n[Sector-size workaround declined -- SQL Server 2025 cannot install on this drive without it.]\r\n");
                return StepOutcome.Failed;
            }

            AppendLog("\r\n[Re-running with the sector-size workaround approved...]\r\n");
            args.Add("-ApplySectorWorkaround");
            result = await _scriptRunner.RunAsync(scriptPath, args, AppendLog, OnRunnerState);
        }

        // A declined UAC prompt is reported as Cancelled before success or reboot is looked at.
        if (result.ElevationDeclined)
        {
            return StepOutcome.Cancelled;
        }

        // A successful result that names a server marks SQL as changed. The name feeds the final
        // success message and is passed to the migrate page.
        if (result.Succeeded && result.ResultServerName != null)
        {
            InstalledServerName = result.ResultServerName;
            SqlChanged = true;
            if (step.Kind == SqlSetupStepKind.InstallSql)
            {
                // Only a NEW instance may take the service account; an in-place edition upgrade keeps its account.
                InstalledNewInstance = true;
            }
        }

        // A step that already produced a server, or SSMS at the end of its own installer, does not
        // block anything after it, so finish the run and let the reboot happen once at the end.
        if (result.RebootRequired)
        {
            // An upgrade that returns ".\SQLEXPRESS" with a reboot flag gives
            // SucceededRebootDeferred. A non-SSMS step that returns no server but asks for a
            // reboot gives RebootBeforeContinue, which stops the plan.
            return result.ResultServerName != null || step.Kind is SqlSetupStepKind.InstallSsms or SqlSetupStepKind.UpgradeSsms
                ? StepOutcome.SucceededRebootDeferred
                : StepOutcome.RebootBeforeContinue;
        }

        // With no reboot involved, only the runner's Succeeded flag decides.
        return result.Succeeded ? StepOutcome.Succeeded : StepOutcome.Failed;
    }

    private async Task<string> ResolveStepScriptsAsync(SqlSetupStep step)
    {
        // The switch names handed to the resolver for each step kind. Only SQL upgrades add
        // ReuseExistingBackups, and non-SQL steps pass only LogFile.
        IReadOnlyList<string> supportedSwitches = step.Kind switch
        {
            SqlSetupStepKind.InstallSql => ["LogFile", "NonInteractive", "ApplySectorWorkaround"],
            SqlSetupStepKind.UpgradeSql => ["LogFile", "NonInteractive", "ApplySectorWorkaround", "ReuseExistingBackups"],
            _ => ["LogFile"],
        };

        var scriptPath = await _scriptResolver.ResolveAsync(
            step.ScriptFileName, "SqlScripts.Powershell", step.BlobPath, supportedSwitches);

        // A bundled installer's content change must be noticed even though the launcher is unchanged,
        // so SSMS drags its installer along as a dependency the resolver hashes.
        if (step.Kind == SqlSetupStepKind.UpgradeSsms)
        {
            await _scriptResolver.ResolveAsync(
                "Install-SSMS.ps1", "SqlScripts.Powershell", "scripts/Install-SSMS.ps1", ["LogFile"]);
        }

        // Only the launcher's path is returned; the extra SSMS resolution above is done only for
        // its effect on the resolver.
        return scriptPath;
    }

    private Task<bool> AskSectorWorkaroundAsync()
    {
        // A new TaskCompletionSource is made for each question. The returned task stays pending
        // until Yes or No, and the heartbeat pauses in the meantime.
        _sectorDecision = new TaskCompletionSource<bool>();
        ShowSectorDecision = true;
        StatusMessage = "A decision is needed before setup can continue";
        return _sectorDecision.Task;
    }

    private void AnswerSectorDecision(bool apply)
    {
        ShowSectorDecision = false;
        StatusMessage = "Continuing...";
        // TrySetResult ignores a second answer to the same question instead of throwing.
        _sectorDecision?.TrySetResult(apply);
    }

    /// <summary>
    /// Waiting sets the UAC notice. Running clears it and resets the quiet clock, so time spent at
    /// the prompt does not count as silence. Finished only clears the flag. Either way, the status
    /// line is refreshed now rather than on the next tick.
    /// </summary>
    private void OnRunnerState(ScriptRunnerState state)
    {
        switch (state)
        {
            case ScriptRunnerState.WaitingForElevation:
                _waitingForElevation = true;
                PhaseDetail = "Waiting for administrator approval — look for a Windows User Account Control prompt.";
                break;
            case ScriptRunnerState.Running:
                _waitingForElevation = false;
                _lastLogUtc = DateTime.UtcNow;
                PhaseDetail = "Running...";
                break;
            case ScriptRunnerState.Finished:
                _waitingForElevation = false;
                break;
        }

        UpdateHeartbeat();
    }

    private string _currentPhase = string.Empty;

    private string _phaseDetail = string.Empty;

    private string? _installedServerName;

    private bool _installedNewInstance;

    /// <summary>
    /// Every script chunk passes through here. It marks activity for the heartbeat, extends the
    /// transcript, updates the recent-lines text when it changed, and moves the phase labels.
    /// </summary>
    private void AppendLog(string text)
    {
        _lastLogUtc = DateTime.UtcNow;
        _logBuilder.Append(text);
        // The whole transcript is copied into LogText after each chunk, so bindings always see one
        // complete string.
        LogText = _logBuilder.ToString();

        if (_recentLines.Append(text))
        {
            RecentOutput = _recentLines.Text;
        }

        // A new phase clears the old detail, and a detail on its own keeps the current phase. When
        // one chunk carries both, the detail ends up on the label because it is applied second.
        var (phase, detail) = ScriptOutputParser.ParseChunk(text);
        if (phase != null)
        {
            CurrentPhase = phase;
            PhaseDetail = string.Empty;
        }
        if (detail != null)
        {
            PhaseDetail = "Working on: " + detail;
        }

        // Raised last, once LogText and the labels already hold the new chunk.
        LogAppended?.Invoke(this, EventArgs.Empty);
    }

    private void ExecuteClose(object? parameter)
    {
        // The window arrives as the command parameter; any other parameter does nothing.
        if (parameter is not Window window)
        {
            return;
        }

        try
        {
            window.Close();
        }
        catch (InvalidOperationException ex)
        {
            // WPF re-entrancy race: the success auto-close and the user's Close can both fire before
            // the first window actually finishes closing. The window is gone either way, so this is safe.
            _logger.LogDebug(ex, "SQL Server Setup close re-entered while the window was already closing");
        }
    }

    /// <summary>
    /// Reuses the single InstancesPage view model. OpenPage ignores the call if another page is
    /// already open.
    /// </summary>
    public void ShowInstancesPage()
        => OpenPage(new SqlToolsPage
        {
            Key = "instances",
            Title = "SQL Server Instances on This Computer",
            SubTitle = "Version, edition, and whether each instance belongs to AlveTro",
            Content = InstancesPage,
        });

    public void ShowCheckConnectionPage()
    {
        if (!IsOnHomePage)
        {
            return;
        }

        // Resolved from the container on every open. Its initialization starts after the page is
        // shown and is not awaited.
        var vm = _serviceProvider.GetRequiredService<CheckConnectionSettingsViewModel>();
        OpenPage(new SqlToolsPage
        {
            Key = "check-connection",
            Title = "Check Connection Settings",
            SubTitle = "Let another computer on the store network use this computer's AlveTro database",
            Content = vm,
            OnClosedAsync = () => 
            {
                if (vm.RequestedConnection != null)
                {
                    RequestedConnection = vm.RequestedConnection;
                    RequestClose?.Invoke(this, EventArgs.Empty);
                }
                return Task.CompletedTask;
            },
        });

        _ = vm.InitializeAsync();
    }

    public void ShowMigratePage()
    {
        if (!IsOnHomePage)
        {
            return;
        }

        // Only online instances are offered. Migration needs both a source and a destination, so
        // fewer than two shows a message instead of a page.
        var candidates = DetectedInstances.Where(i => i.IsOnline).ToList();
        if (candidates.Count < 2)
        {
            System.Windows.MessageBox.Show(
                "Migrating needs at least two running SQL Server instances (a source and a destination).",
                "Migrate Database", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }

        var vm = (MigrateDatabaseViewModel)_serviceProvider.GetService(typeof(MigrateDatabaseViewModel));
        // The server this run installed is passed along; it may be null.
        vm.Initialize(candidates, InstalledServerName);
        OpenPage(new SqlToolsPage
        {
            Key = "migrate",
            Title = "Migrate Database",
            SubTitle = "Move a AlveTro database from one SQL Server instance to another",
            Content = vm,
            OnClosedAsync = async () => 
            {
                if (vm.MigrationSucceeded)
                {
                    DatabasesChanged = true;
                    LastDatabaseServer = vm.LastDestinationServer;
                }
                if (vm.LiveSwitched)
                {
                    RequestClose?.Invoke(this, EventArgs.Empty);
                    return;
                }
                await InitializeAsync();
            },
        });
    }

    public void ShowRenamePage()
    {
        if (!IsOnHomePage)
        {
            return;
        }

        var candidates = DetectedInstances.Where(i => i.IsOnline).ToList();
        if (candidates.Count == 0)
        {
            System.Windows.MessageBox.Show(
                "No running SQL Server instances were found.",
                "Rename Database", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }

        var vm = (RenameDatabaseViewModel)_serviceProvider.GetService(typeof(RenameDatabaseViewModel));
        // Rename needs at least one online instance and is given no preselected values.
        vm.Initialize(candidates, null, null);
        OpenPage(new SqlToolsPage
        {
            Key = "rename",
            Title = "Rename Database",
            SubTitle = "Gives a AlveTro database a name that identifies the store it belongs to",
            Content = vm,
            OnClosedAsync = async () => 
            {
                if (vm.RenameSucceeded)
                {
                    DatabasesChanged = true;
                }
                if (vm.LiveSwitched)
                {
                    RequestClose?.Invoke(this, EventArgs.Empty);
                    return;
                }
                await InitializeAsync();
            },
        });
    }

    /// <summary>
    /// Only records the request and closes the window passed as the parameter; nothing is run from
    /// here.
    /// </summary>
    private void RequestMaintenance(DatabaseMaintenanceRequest request, object? parameter)
    {
        RequestedMaintenance = request;
        try { (parameter as Window)?.Close(); }
        catch (InvalidOperationException) { /* WPF close re-entrancy; the close is already in progress */ }
    }

    public void ShowDeletePage()
    {
        if (!IsOnHomePage)
        {
            return;
        }

        var candidates = DetectedInstances.Where(i => i.IsOnline).ToList();
        if (candidates.Count == 0)
        {
            System.Windows.MessageBox.Show(
                "No running SQL Server instances were found.",
                "Delete Database", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }

        var vm = (DeleteDatabaseViewModel)_serviceProvider.GetService(typeof(DeleteDatabaseViewModel));
        vm.Initialize(candidates);
        OpenPage(new SqlToolsPage
        {
            Key = "delete",
            Title = "Delete Database",
            SubTitle = "Permanently removes a AlveTro database from a SQL Server instance",
            Accent = "#B71C1C",
            SubTitleForeground = "#FFCDD2",
            Content = vm,
            OnClosedAsync = async () => 
            {
                if (vm.DeletionSucceeded)
                {
                    DatabasesChanged = true;
                }
                await InitializeAsync();
            },
        });
    }

    /// <summary>
    /// Starts a stopped SQL Server service. It is tried directly first; only when that fails
    /// is an elevated "net start" used.
    /// </summary>
    private static async Task<bool> TryStartServiceAsync(string serviceName)
    {
        // Used for the final check after the elevated attempt. Any error while reading the service
        // counts as not running.
        bool IsRunning()
        {
            try
            {
                using var ctrl = new System.ServiceProcess.ServiceController(serviceName);
                return ctrl.Status == System.ServiceProcess.ServiceControllerStatus.Running;
            }
            catch
            {
                return false;
            }
        }

        // Direct attempt: true if the service is already running; otherwise it starts the service
        // and waits up to 30 seconds. Any exception, including access denied or the wait timing
        // out, gives false.
        bool TryStartInternal()
        {
            try
            {
                using var ctrl = new System.ServiceProcess.ServiceController(serviceName);
                if (ctrl.Status == System.ServiceProcess.ServiceControllerStatus.Running)
                {
                    return true;
                }
                ctrl.Start();
                ctrl.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                return ctrl.Status == System.ServiceProcess.ServiceControllerStatus.Running;
            }
            catch
            {
                return false;
            }
        }

        // Run on the thread pool because WaitForStatus blocks the calling thread.
        if (await Task.Run(TryStartInternal))
        {
            return true;
        }

        try
        {
            // Fallback: "net start" through the shell with the runas verb, which brings up a UAC
            // prompt. Its exit code is not read; the status check below decides the result.
            var psi = new ProcessStartInfo
            {
                FileName = "net",
                Arguments = "start \"" + serviceName + "\"",
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
            };
            using var process = Process.Start(psi);
            if (process != null)
            {
                await process.WaitForExitAsync();
            }
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // Declined UAC.
            return false;
        }

        // A fixed three-second pause gives the service time to reach Running before the final
        // check.
        await Task.Delay(3000);
        return IsRunning();
    }

    private async Task ExecuteStartInstanceAsync(object? parameter)
    {
        // The row's CanStart flag decides whether the action applies at all.
        if (parameter is not SqlInstanceRow row || !row.CanStart)
        {
            return;
        }

        StatusMessage = "Starting SQL Server (" + row.InstanceName + ")...";
        var started = await TryStartServiceAsync(row.ServiceName);

        if (!started)
        {
            System.Windows.MessageBox.Show(
                "The SQL Server service for '" + row.InstanceName + "' could not be started. "
                + "It cannot be verified or removed while it is not running.",
                "Start Instance", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            // The status line is cleared and detection does not run again after a failed start.
            StatusMessage = string.Empty;
            return;
        }

        // Detection runs again so the row shows the instance online and its buttons update.
        await InitializeAsync();
    }

    /// <summary>
    /// Runs one ad-hoc script in the same execution view as a plan. Steps is replaced with a single
    /// Maintenance step, any open page is dropped, and the timing, heartbeat and phase labels are
    /// reset just as for a plan step.
    /// </summary>
    private async Task<ScriptRunResult> RunMaintenanceScriptAsync(string title, string detail, string scriptPath, string[] args)
    {
        var step = new SetupStepViewModel(new SqlSetupStep
        {
            Kind = SqlSetupStepKind.Maintenance,
            Title = title,
            Detail = detail,
            ScriptFileName = Path.GetFileName(scriptPath),
        });

        Steps.Clear();
        Steps.Add(step);
        step.Status = SetupStepStatus.Running;

        // Set directly rather than through ClosePageAsync, so the page's OnClosedAsync callback
        // does not run.
        CurrentPage = null;
        ShowPlanReview = false;
        ShowResult = false;
        ShowLogDetails = false;
        _currentStepTitle = title;
        _stepStartedUtc = DateTime.UtcNow;
        _lastLogUtc = DateTime.UtcNow;
        CurrentPhase = detail;
        PhaseDetail = "Starting...";
        _recentLines.Clear();
        RecentOutput = string.Empty;
        StatusMessage = title + "...";
        IsRunning = true;
        _heartbeatTimer.Start();
        AppendLog($"\r\n===== {title}: {detail} =====\r\n");

        try
        {
            var result = await _scriptRunner.RunAsync(scriptPath, args, AppendLog, OnRunnerState);
            // A reboot flag takes precedence over success or failure for the step's status, while
            // ResultIsSuccess follows Succeeded alone.
            step.Status = result.RebootRequired
                ? SetupStepStatus.RebootRequired
                : result.Succeeded ? SetupStepStatus.Succeeded : SetupStepStatus.Failed;
            ResultIsSuccess = result.Succeeded;
            ResultMessage = result.Succeeded ? title + " finished." : title + " failed. The log below has the details.";
            return result;
        }
        finally
        {
            _heartbeatTimer.Stop();
            IsRunning = false;
            ShowResult = true;
            ShowLogDetails = !ResultIsSuccess;
            StatusMessage = ResultIsSuccess ? "Finished" : "Stopped";
        }
    }

    private async Task ExecuteRemoveEmptyInstanceAsync(object? parameter)
    {
        // The row's CanRemove flag gates removal, then a confirmation box follows, and any answer
        // but Yes stops here.
        if (parameter is not SqlInstanceRow row || !row.CanRemove)
        {
            return;
        }

        var choice = System.Windows.MessageBox.Show(
            $"Permanently uninstall the SQL Server instance '{row.InstanceName}' ({row.VersionDisplay})?\n\n" +
            "It has no databases. This removes the SQL Server engine for that instance and cannot be undone.",
            "Remove Empty Instance",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning);
        if (choice != System.Windows.MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            // The resolver is given the uninstall script with the switches this call uses.
            var scriptPath = await _scriptResolver.ResolveAsync(
                "Uninstall-SQLServer.ps1",
                "SqlScripts.Powershell",
                "scripts/Uninstall-SQLServer.ps1",
                ["LogFile", "NonInteractive", "InstanceNames", "AllowEmptyRemoval"]);

            // No -RemoveSsms: Management Studio can serve other instances too, and
            // the uninstaller cannot tell whether a connected user depends on it.
            var result = await RunMaintenanceScriptAsync(
                "Removing instance " + row.InstanceName,
                "Uninstalling the empty SQL Server instance",
                scriptPath,
                ["-NonInteractive", "-InstanceNames", row.InstanceName, "-AllowEmptyRemoval"]);

            // Detection runs before the result is checked, so the instance list is refreshed
            // whether or not removal worked.
            await InitializeAsync();

            if (!result.Succeeded)
            {
                return;
            }

            // The maintenance run closed the open page, so after a success the instances page is
            // opened again.
            ShowInstancesPage();

            // A pending restart is recorded on RebootRequired as well as announced, since a new
            // install on top of it is warned against.
            if (result.RebootRequired)
            {
                RebootRequired = true;
                System.Windows.MessageBox.Show(
                    "Instance '" + row.InstanceName + "' was removed, but Windows needs to restart to finish the uninstall." +
                    Environment.NewLine + Environment.NewLine +
                    "Restart this computer BEFORE installing SQL Server again. Installing on top of a pending " +
                    "restart is the most common reason SQL Server setup fails.",
                    "Restart Required",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
            }
            else
            {
                System.Windows.MessageBox.Show(
                    "Instance '" + row.InstanceName + "' was successfully removed.",
                    "Remove Instance",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            // Errors from resolving the script or from the runner end up here and are shown to the
            // user as well as logged.
            _logger.LogError(ex, "Failed to remove empty instance {Instance}", row.InstanceName);
            System.Windows.MessageBox.Show(
                "Could not remove the instance: " + ex.Message,
                "Remove Empty Instance",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Builds a plain-text report from the detected rows and the plan summaries, noting when no
    /// instance was found. On a clipboard error the failure is only logged and the status line
    /// stays unchanged.
    /// </summary>
    private void ExecuteCopyDiagnostics()
    {
        try
        {
            var builder = new StringBuilder();
            builder.AppendLine($"AlveTro SQL Server diagnostics — {Environment.MachineName}");
            builder.AppendLine();
            builder.AppendLine("SQL Server instances:");
            if (DetectedInstances.Count == 0)
            {
                builder.AppendLine("  (none installed)");
            }

            foreach (var row in DetectedInstances)
            {
                builder.AppendLine($"  {row.InstanceName}  (connect: {row.ConnectTo})");
                builder.AppendLine($"    {row.VersionDisplay}  {row.Edition}  {row.OnlineDisplay}");
                builder.AppendLine($"    AlveTro: {row.OwnershipDisplay} — {row.Detail}");
            }

            builder.AppendLine();
            builder.AppendLine($"SQL Server: {SqlSummary}");
            builder.AppendLine($"Management Studio: {SsmsSummary}");

            System.Windows.Clipboard.SetText(builder.ToString());
            StatusMessage = "Diagnostics copied to the clipboard";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not copy diagnostics to clipboard");
        }
    }

    private void ExecuteOpenLogFolder()
    {
        try
        {
            // Opens the AlveTro folder under the user's temp path and creates it first, so
            // the shell never opens a missing folder.
            var folder = Path.Combine(Path.GetTempPath(), "AlveTro");
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(folder);
            Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not open the setup log folder");
        }
    }

    /// <summary>
    /// CallerMemberName fills in the calling property's name; derived properties are raised by
    /// explicit name from the setters above.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
