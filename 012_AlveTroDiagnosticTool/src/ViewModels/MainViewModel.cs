/*
 * Drives the main diagnostics window: it groups registered diagnostic modules for the sidebar,
 * runs one module or one DiagnosticFix at a time, and streams AI analysis replies into a text
 * pane. Terminal output is never stored here; each line is pushed through TerminalLineAppended,
 * and clearing or copying is handed to the view through events. RunStartupAsync reports the
 * database connection and store identity, then starts license verification and the remote command
 * download on thread-pool tasks. Module runs share _runCts and the IsRunning flag, while AI
 * requests share _claudeCts and IsClaudeProcessing, so each kind of work has at most one active
 * guarded run. Initialize should run before RunStartupAsync, or the default commands could
 * overwrite the downloaded ones.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Text;
using DevExpress.Mvvm.DataAnnotations;
using AlveTro.Common.Models;
using AlveTro.DiagnosticTool.Models;
using AlveTro.DiagnosticTool.Modules.Core;
using AlveTro.DiagnosticTool.Services;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using DevExpress.Mvvm.POCO;

namespace AlveTro.DiagnosticTool.ViewModels;

[POCOViewModel]
public class MainViewModel
{
    /// <summary>
    /// Virtual so the DevExpress POCO proxy can override them and raise change notifications; the
    /// initial values are what the window shows before RunStartupAsync has reported anything.
    /// </summary>
    public virtual string StatusMessage { get; set; } = "Ready";
    public virtual string StoreDisplayText { get; set; } = "Store: Not identified";
    public virtual string DatabaseConnectionText { get; set; } = "No Connection";
    public virtual string TokensRemainingText { get; set; } = string.Empty;
    /// <summary>
    /// Never set directly; OnIsRunningChanged keeps it equal to !IsRunning so bindings that need
    /// the inverse have a property to use.
    /// </summary>
    public virtual bool IsIdle { get; set; } = true;
    public virtual string ActiveModuleTitle { get; set; } = "Select a module to run";
    public virtual string ClaudeAnalysisText { get; set; } = string.Empty;
    public virtual string ClaudePrompt { get; set; } = string.Empty;
    /// <summary>
    /// Kept equal to !IsClaudeProcessing by OnIsClaudeProcessingChanged.
    /// </summary>
    public virtual bool IsClaudeIdle { get; set; } = true;
    public virtual string ThinkingStatusText { get; set; } = string.Empty;

    /// <summary>
    /// Filled by Initialize, one group per module category.
    /// </summary>
    public ObservableCollection<ModuleGroup> ModuleGroups { get; } = new();
    /// <summary>
    /// Holds only the issues of the most recent module run; RunModuleInternalAsync clears it before
    /// each run.
    /// </summary>
    public ObservableCollection<DiagnosticIssue> ActiveResults { get; } = new();
    /// <summary>
    /// Starts with the two defaults from LoadDefaultClaudeCommands and is replaced wholesale if the
    /// remote list is non-empty.
    /// </summary>
    public ObservableCollection<ClaudeCommand> ClaudeCommands { get; } = new();

    /// <summary>
    /// The view subscribes to these; the view-model keeps no terminal text, so clearing and copying
    /// must be done by whoever renders the lines.
    /// </summary>
    public event Action<TerminalLine>? TerminalLineAppended;
    public event Action? ClearTerminalRequested;
    public event Action? CopyTerminalRequested;

    /// <summary>
    /// Shown in turn by CyclePhraseAsync while an AI reply is pending.
    /// </summary>
    private static readonly string[] ThinkingPhrases =
    [
        "Imagining", "Honking", "Computing", "Pontificating", "Spelunking",
        "Reasoning", "Cogitating", "Thinking"
    ];

    private readonly IStoreIdentityService _identity;
    private readonly DiagnosticModuleRegistry _registry;
    private readonly IClaudeAnalysisService _claude;
    private readonly DiagnosticApiClient _apiClient;
    private readonly DiagnosticSessionLogger _sessionLogger;
    private readonly ILogger<MainViewModel> _logger;
    /// <summary>
    /// Replaced for every module run so CancelRun only affects the latest one.
    /// </summary>
    private CancellationTokenSource? _runCts;
    /// <summary>
    /// Replaced for every AskClaude call; AskClaude cancels the previous one before replacing it.
    /// </summary>
    private CancellationTokenSource? _claudeCts;
    /// <summary>
    /// Set when a request starts and read in its finally block to report the elapsed time.
    /// </summary>
    private DateTime _thinkingStartTime;

    public MainViewModel(
        IStoreIdentityService identity,
        DiagnosticModuleRegistry registry,
        IClaudeAnalysisService claude,
        DiagnosticApiClient apiClient,
        DiagnosticSessionLogger sessionLogger,
        ILogger<MainViewModel> logger)
    {
        _identity = identity;
        _registry = registry;
        _claude = claude;
        _apiClient = apiClient;
        _sessionLogger = sessionLogger;
        _logger = logger;

        // The analysis service pushes the remaining token count after its calls; the handler
        // formats it and reveals the token display.
        claude.TokensRemainingUpdated += tokensLeft => SetTokensRemaining(tokensLeft);
    }

    /// <summary>
    /// Runs on a thread-pool task started by RunStartupAsync, so the terminal lines it appends are
    /// raised from that thread.
    /// </summary>
    private async Task LoadLicenseInfoAsync()
    {
        try
        {
            var hasLicense = await _identity.VerifyInBackgroundAsync();
            if (hasLicense)
            {
                // A missing expiry date is shown as "unknown" rather than failing the line.
                var expiry = _identity.LicenseExpirationDate?.ToString("MMM d, yyyy") ?? "unknown";
                // Example with an en-US culture: a count of 1 gives " | 1 store", 1200 gives " |
                // 1,200 stores", and 0 or less leaves the suffix out.
                var storeSuffix = _identity.LicenseStoreCount > 0
                    ? $" | {_identity.LicenseStoreCount:N0} store{(_identity.LicenseStoreCount == 1 ? "" : "s")}"
                    : "";
                AppendTerminalLine($"License  : Licensed ✓ | Expires {expiry}{storeSuffix}", TerminalLineType.Success);
            }
            else
            {
                AppendTerminalLine("License  : License not confirmed", TerminalLineType.Warning);
            }

            // Refresh sidebar with the confirmed vendor name
            if (_identity.StoreNumber is not null)
                SetStoreIdentity(_identity.StoreNumber, _identity.VendorName ?? _identity.VendorId ?? "");
        }
        catch { /* never block startup */ }
    }

    /// <summary>
    /// Started on a thread-pool task, so changes to the bound collection are sent through the WPF
    /// dispatcher.
    /// </summary>
    private async Task LoadRemoteCommandsAsync()
    {
        try
        {
            var commands = await _apiClient.GetClaudeCommandsAsync();
            // An empty remote list leaves the default commands in place instead of emptying the
            // panel.
            if (commands.Count > 0)
            {
                // ObservableCollection changes must happen on the UI thread; BeginInvoke queues
                // the replacement without waiting for it.
                System.Windows.Application.Current.Dispatcher.BeginInvoke(() =>
                {
                    ClaudeCommands.Clear();
                    foreach (var cmd in commands)
                        ClaudeCommands.Add(cmd);
                });
            }
        }
        catch { /* Keep local commands */ }
    }

    public virtual bool HasDatabaseConnection { get; set; }
    public virtual bool HasTokenInfo { get; set; }
    public virtual bool IsRunning { get; set; }
    public virtual int SelectedTabIndex { get; set; }
    public virtual bool IsClaudeProcessing { get; set; }
    public virtual bool HasThinkingStatus { get; set; }

    /// <summary>
    /// DevExpress POCO calls On&lt;Property&gt;Changed methods by name after the matching virtual
    /// property changes.
    /// </summary>
    protected void OnIsClaudeProcessingChanged() => IsClaudeIdle = !IsClaudeProcessing;
    protected void OnIsRunningChanged() => IsIdle = !IsRunning;

    /// <summary>
    /// Rebuilds the sidebar from scratch, so calling it again does not duplicate groups.
    /// </summary>
    public void Initialize()
    {
        ModuleGroups.Clear();
        // GroupBy keeps categories in the order their first module appears in the registry, and
        // modules keep registry order within a group.
        foreach (var group in _registry.GetAll().GroupBy(m => m.Category))
        {
            var g = new ModuleGroup(group.Key);
            foreach (var m in group) g.Modules.Add(m);
            ModuleGroups.Add(g);
        }

        LoadDefaultClaudeCommands();

        // Shows the identity already known at startup; LoadLicenseInfoAsync refreshes it after
        // verification.
        if (_identity.StoreNumber is not null)
            SetStoreIdentity(_identity.StoreNumber, _identity.VendorName ?? _identity.VendorId ?? "");
    }

    private void LoadDefaultClaudeCommands()
    {
        // Cleared first so a repeated call leaves exactly these two commands.
        ClaudeCommands.Clear();
        ClaudeCommands.Add(new ClaudeCommand(
            "upgrade-sql",
            "Upgrade SQL Server",
            "Check the installed SQL Server version and walk through upgrading to SQL Server 2022 Express",
            "Please check the current SQL Server version and help me upgrade to the latest version (SQL Server 2022 Express). Use get_installed_software first to see what's installed, then guide me through the upgrade."));
        ClaudeCommands.Add(new ClaudeCommand(
            "check-database",
            "Check Database",
            "Run a comprehensive AlveTro database health check",
            "Please run a comprehensive AlveTro database health check. Check row counts for key tables (SybefenCatalogRecords, SybefenZoneRecords, Store, ApplicationSettings), look for sync issues, and review the application log for recent errors."));
    }

    public async Task RunStartupAsync()
    {
        // Awaiting a short delay hands control back to the caller before any terminal line is
        // produced.
        await Task.Delay(50);
        AppendTerminalLine("=== AlveTro Diagnostics ===", TerminalLineType.Command);

        // Show database connection info
        try
        {
            // A missing MM3 database entry and a load exception both end with "No Connection";
            // only the terminal message tells them apart.
            var connections = DatabaseConnections.LoadSettings();
            var mm3Db = connections?.ActiveMM3SqlServerDatabase;
            var mm3Server = connections?.ActiveMM3SqlServer;
            if (mm3Db is not null)
            {
                // The database name is shown even when no active server entry exists, with the
                // server reported as "unknown".
                var serverPart = mm3Server?.ServerName ?? "unknown";
                var dbDisplay = $"{mm3Db.DatabaseName} on {serverPart}";
                DatabaseConnectionText = dbDisplay;
                HasDatabaseConnection = true;
                AppendTerminalLine($"Database : {dbDisplay}", TerminalLineType.Success);
            }
            else
            {
                DatabaseConnectionText = "No Connection";
                HasDatabaseConnection = false;
                AppendTerminalLine("Database : No active MM3 connection found in DatabaseConnections.json", TerminalLineType.Warning);
            }
        }
        catch
        {
            DatabaseConnectionText = "No Connection";
            HasDatabaseConnection = false;
            AppendTerminalLine("Database : DatabaseConnections.json not found or unreadable", TerminalLineType.Warning);
        }

        // License verification starts only when a store number is already known; with no store the
        // terminal says so and no license line appears.
        if (_identity.StoreNumber is not null)
        {
            var vendor = _identity.VendorName ?? _identity.VendorId ?? "Unknown vendor";
            AppendTerminalLine($"Store    : {_identity.StoreNumber} | {vendor}", TerminalLineType.Success);

            // Verify in background
            _ = Task.Run(LoadLicenseInfoAsync);
        }
        else
        {
            AppendTerminalLine("Store    : Not identified — no DatabaseConnections.json or database unreachable", TerminalLineType.Warning);
        }

        AppendTerminalLine("Select a module from the left panel to run diagnostics.", TerminalLineType.Info);

        // Load remote commands in background
        _ = Task.Run(LoadRemoteCommandsAsync);
    }

    [Command]
    public async Task RunModule(object? module)
    {
        // Anything other than an IDiagnosticModule is ignored, and a second request during a run
        // is dropped rather than queued.
        if (module is not IDiagnosticModule m || IsRunning) return;
        // Switches to the terminal tab so the run's output is visible.
        SelectedTabIndex = 0;

        _runCts = new CancellationTokenSource();
        IsRunning = true;
        try
        {
            // A fresh context is built for every run, so edits to the connection settings are
            // picked up without restarting.
            await RunModuleInternalAsync(m, BuildContext(), _runCts.Token);
        }
        catch (OperationCanceledException)
        {
            // Reached when RunModuleInternalAsync rethrows a cancellation after writing its
            // CANCELLED line.
            StatusMessage = "Run cancelled.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Module {Module} failed", m.Title);
            StatusMessage = $"Error: {ex.Message}";
        }
        finally
        {
            IsRunning = false;
        }
    }

    [Command]
    public void CancelRun()
    {
        // Only requests cancellation; IsRunning stays true until the module actually stops and the
        // finally block in RunModule clears it.
        _runCts?.Cancel();
        StatusMessage = "Cancelling...";
    }

    /// <summary>
    /// Paired with CancelRun by DevExpress naming, so the cancel command is enabled only during a
    /// run.
    /// </summary>
    public bool CanCancelRun() => IsRunning;

    /// <summary>
    /// Applies the fix a module suggested for one of the listed issues. Like a module run, it is
    /// refused while something runs and reports into the terminal.
    /// </summary>
    [Command]
    public async Task ApplyFix(object? fix)
    {
        if (fix is not DiagnosticFix f || IsRunning) return;
        SelectedTabIndex = 0;

        // Sets the same IsRunning flag as a module run, which disables module runs and other
        // DiagnosticFix actions until this one finishes.
        IsRunning = true;
        AppendTerminalLine($"=== {f.Description} ===", TerminalLineType.Command);
        StatusMessage = $"Applying: {f.Description}...";
        try
        {
            // The action's exceptions end up only in the status bar and the log; a cancellation is
            // reported like a cancelled module run.
            await f.Action();
            StatusMessage = "Fix applied.";
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "Run cancelled.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fix {Fix} failed", f.Description);
            StatusMessage = $"Error: {ex.Message}";
        }
        finally
        {
            IsRunning = false;
        }
    }

    [Command]
    public async Task RunClaudeCommand(object? command)
    {
        // A request is dropped while an AI reply is still streaming.
        if (command is not ClaudeCommand cmd || IsClaudeProcessing) return;
        SelectedTabIndex = 1;
        // AskClaude reads the prompt from ClaudePrompt, so the command's text is placed there
        // first.
        ClaudePrompt = cmd.Prompt;
        await AskClaude();
    }

    [Command]
    public void ClearTerminal() => ClearTerminalRequested?.Invoke();

    [Command]
    public void CopyTerminal() => CopyTerminalRequested?.Invoke();

    [Command]
    public async Task AskClaude()
    {
        // A blank prompt changes nothing, not even the previous reply.
        if (string.IsNullOrWhiteSpace(ClaudePrompt)) return;

        // With the service unavailable the reason is shown in the reply pane and no request is
        // made.
        if (!_claude.IsAvailable)
        {
            ClaudeAnalysisText = "[AI unavailable — store identity not verified or not connected to diag-service.example]";
            return;
        }

        // Stops any earlier stream still reading before its token source is replaced.
        _claudeCts?.Cancel();
        _claudeCts = new CancellationTokenSource();

        ClaudeAnalysisText = string.Empty;
        IsClaudeProcessing = true;
        HasThinkingStatus = true;
        _thinkingStartTime = DateTime.Now;

        // Linked so the phrase loop stops when the user cancels or when the finally block cancels
        // it after the reply ends.
        using var phrasesCts = CancellationTokenSource.CreateLinkedTokenSource(_claudeCts.Token);
        var phraseTask = CyclePhraseAsync(phrasesCts.Token);

        var systemPrompt = BuildClaudeSystemPrompt();
        // The prompt is copied before the input is cleared, so the box empties while the reply
        // streams.
        var userPrompt = ClaudePrompt;
        ClaudePrompt = string.Empty;
        var sb = new StringBuilder();

        try
        {
            // Each streamed chunk is appended and the whole text reassigned, so the pane shows the
            // reply growing.
            await foreach (var text in _claude.AnalyzeAsync(systemPrompt, userPrompt, null, _claudeCts.Token))
            {
                sb.Append(text);
                ClaudeAnalysisText = sb.ToString();
            }
        }
        catch (OperationCanceledException) { /* user cancelled — stop silently */ }
        catch (Exception ex)
        {
            ClaudeAnalysisText = $"[Analysis failed: {ex.Message}]";
            _logger.LogWarning(ex, "Claude analysis failed");
        }
        finally
        {
            phrasesCts.Cancel();
            // Waiting for the loop guarantees it cannot overwrite the final "Thought for" text;
            // its own exceptions are ignored.
            try { await phraseTask; } catch { }

            // Truncated, not rounded: 12.9 seconds shows as "Thought for 12s".
            var elapsed = (int)(DateTime.Now - _thinkingStartTime).TotalSeconds;
            ThinkingStatusText = $"Thought for {elapsed}s";
            IsClaudeProcessing = false;
        }
    }

    [Command]
    public void CancelClaude()
    {
        _claudeCts?.Cancel();
    }

    /// <summary>
    /// Paired with CancelClaude by DevExpress naming.
    /// </summary>
    public bool CanCancelClaude() => IsClaudeProcessing;

    /// <summary>
    /// Shows a new phrase every 1800 ms and wraps with the modulus: with eight phrases, i = 8 shows
    /// the first one again, a full cycle taking 14.4 seconds.
    /// </summary>
    private async Task CyclePhraseAsync(CancellationToken ct)
    {
        int i = 0;
        while (!ct.IsCancellationRequested)
        {
            ThinkingStatusText = ThinkingPhrases[i % ThinkingPhrases.Length] + "...";
            i++;
            // Cancelling during the delay ends the loop at once instead of waiting out the 1800
            // ms.
            try { await Task.Delay(1800, ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// For callers that supply their own prompts: it writes only ClaudeAnalysisText and leaves
    /// ClaudePrompt, the processing flags, the thinking text and _claudeCts untouched, so it is
    /// stopped only through ct.
    /// </summary>
    public async Task AskClaudeWithContentAsync(string systemPrompt, string userContent, CancellationToken ct = default)
    {
        // Returns silently when the service is unavailable, unlike AskClaude, which shows a
        // message.
        if (!_claude.IsAvailable) return;
        ClaudeAnalysisText = string.Empty;
        var sb = new StringBuilder();
        try
        {
            await foreach (var text in _claude.AnalyzeAsync(systemPrompt, userContent, null, ct))
            {
                sb.Append(text);
                ClaudeAnalysisText = sb.ToString();
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Failures are logged only; the pane keeps any partial text.
            _logger.LogWarning(ex, "Claude analysis failed");
        }
    }

    /// <summary>
    /// Rebuilt for each request, so store and vendor details confirmed by background verification
    /// reach later prompts; missing values become "unknown".
    /// </summary>
    private string BuildClaudeSystemPrompt() => $"""
        You are an expert AlveTro support technician and SQL Server/Windows IT specialist.
        AlveTro is a WPF desktop application by LorraBex that syncs vendor catalog/pricing
        data from the cloud and processes it locally on a Windows machine with SQL Server Express.

        Context:
        - Store: {_identity.StoreNumber ?? "unknown"}
        - Vendor: {_identity.VendorName ?? _identity.VendorId ?? "unknown"}
        - Database: SQL Server local instance (typically Express edition)
        - Cloud sync: RowVersion-based incremental sync from Azure SQL
        - Key tables: SybefenCatalogRecords, SybefenZoneRecords, Store, ApplicationSettings

        You can help with anything related to the AlveTro environment:
        - AlveTro application issues, pricing strategies, cloud sync, database queries
        - SQL Server Express upgrades to SQL 2025, new instance installation, service issues
        - SSMS (SQL Server Management Studio) installation and upgrades to v22+
        - AlveTro application updates via Velopack
        - Windows system diagnostics, .NET runtime, disk space, permissions

        ── AVAILABLE TOOLS ────────────────────────────────────────────────────────────

        Diagnostics / read-only:
        - get_installed_software         → registry: SQL Server instances+versions, SSMS, .NET, AlveTro
        - get_sql_instances_detail       → full SQL instance scan: databases, upgrade eligibility, recommended action
        - get_application_log            → recent AlveTro application log (param: lines)
        - get_strategy_execution_log     → recent pricing strategy execution log (param: lines)
        - get_database_connection_info   → read DatabaseConnections.json
        - run_diagnostic_sql             → SELECT query against the AlveTro database (param: query)
        - get_application_settings       → read ApplicationSettings table (param: keys[])
        - get_table_schema               → column info for a table (param: table)
        - get_sql_setup_logs             → script transcript logs + SQL Bootstrap setup logs (param: lines)
        - run_winget list/show/search    → query winget package catalog (no elevation)

        Installation / remediation (require UAC — warn user before calling):
        - run_sql_express_upgrade        → runs Upgrade-SQLExpress.ps1 (in-place upgrade to SQL 2025; only when instance is AlveTro-only)
        - run_sql_express_install        → runs Install-SQLExpress.ps1 (new instance; param: instance_name, default SQLEXPRESS)
        - run_ssms_install_or_upgrade    → installs SSMS if missing, upgrades if below v22
        - run_alvetro_update       → checks and applies AlveTro updates via Velopack
        - run_winget install/upgrade     → install or upgrade a package via winget (param: args)

        ── SQL EXPRESS UPGRADE WORKFLOW ───────────────────────────────────────────────

        1. Call get_sql_instances_detail — read the RecommendedAction field.
        2a. RecommendedAction = "run_sql_express_upgrade":
            → Warn user a UAC prompt will appear and all databases will be backed up first.
            → Call run_sql_express_upgrade. On failure: call get_sql_setup_logs to diagnose.
        2b. RecommendedAction = "run_sql_express_install":
            → The existing instance has non-MM databases — do NOT upgrade in-place.
            → Call run_sql_express_install with instance_name="ALVETRO2025".
            → On failure: call get_sql_setup_logs to diagnose.
        Common failures:
        - NVMe sector size > 4096 bytes → script applies registry workaround; a reboot is required before re-running.
        - Visual C++ Redistributable too old → script should handle it; if not, use run_winget.
        - Script blocked by interactive prompts (NonInteractive mode) → read the transcript from get_sql_setup_logs,
          identify the blocking step, advise the user to run the script manually via the Installation Scripts dialog.

        ── SSMS WORKFLOW ──────────────────────────────────────────────────────────────

        1. Call get_installed_software to check current SSMS version.
        2. If missing or below v22: call run_ssms_install_or_upgrade (UAC required).
        3. On failure: call get_sql_setup_logs to read the transcript.

        ── ALVETRO UPDATE WORKFLOW ──────────────────────────────────────────────

        1. Call run_alvetro_update — locates the install via registry, runs the Velopack updater.
        2. If vpk.exe not found: instruct user to open AlveTro and use Help > Check for Updates.

        ── GENERAL GUIDANCE ───────────────────────────────────────────────────────────

        - Always start with read-only tools before taking any remediation action.
        - After any installation/upgrade script runs, call get_sql_setup_logs to confirm or diagnose.
        - Scripts save full transcripts to C:\ProgramData\LorraBex\AlveTro\DiagnosticTool\Logs\Scripts\.
        - Summarize errors, warnings, and anomalies; group by severity; give specific actionable steps.
        """;

    /// <summary>
    /// Called from Initialize and again after license verification, so the second call replaces the
    /// first text.
    /// </summary>
    public void SetStoreIdentity(string storeNumber, string vendorName)
    {
        StoreDisplayText = $"Store: {storeNumber} | {vendorName}";
    }

    /// <summary>
    /// Example with an en-US culture: 12345 becomes "AI tokens today: 12,345".
    /// </summary>
    public void SetTokensRemaining(int tokensRemaining)
    {
        TokensRemainingText = $"AI tokens today: {tokensRemaining:N0}";
        HasTokenInfo = true;
    }

    /// <summary>
    /// The timestamp is taken when the line is appended; the event is raised on the calling thread
    /// with no marshaling here.
    /// </summary>
    public void AppendTerminalLine(string message, TerminalLineType type = TerminalLineType.Info)
    {
        TerminalLineAppended?.Invoke(new TerminalLine(message, type, DateTime.Now));
    }

    /// <summary>
    /// Module exceptions other than cancellation are turned into a failed result, so a crashing
    /// module still gets a summary line and a session log entry.
    /// </summary>
    private async Task RunModuleInternalAsync(IDiagnosticModule module, DiagnosticContext ctx, CancellationToken ct)
    {
        ActiveModuleTitle = module.Title;
        ActiveResults.Clear();
        AppendTerminalLine($"=== {module.Title} ===", TerminalLineType.Command);
        StatusMessage = $"Running {module.Title}...";

        var sw = Stopwatch.StartNew();
        // Progress posts each report to the context captured when it is created, so module
        // messages reach the terminal on the thread that started the run.
        var progress = new Progress<string>(msg =>
            AppendTerminalLine(msg, TerminalLineType.Output));

        DiagnosticResult result;
        try
        {
            result = await module.RunAsync(ctx, progress, ct);
        }
        catch (OperationCanceledException)
        {
            AppendTerminalLine($"--- {module.Title}: CANCELLED ---", TerminalLineType.Warning);
            // Rethrown so RunModule sets the cancelled status; the summary and the session log are
            // skipped for a cancelled run.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unhandled error in module {Module}", module.Title);
            result = DiagnosticResult.Fail(module.Title, $"Unhandled error: {ex.Message}", IssueSeverity.Critical);
        }

        sw.Stop();
        // Set after a failure too, so a crashed module's result carries how long it ran.
        result.Duration = sw.Elapsed;

        foreach (var issue in result.Issues)
            ActiveResults.Add(issue);

        string summary;
        TerminalLineType summaryType;
        // Checked first, so a skipped result is reported as NOT RUN even if it carries issues.
        if (result.Skipped)
        {
            summary = $"--- {module.Title}: NOT RUN — {result.SkipReason} ---";
            summaryType = TerminalLineType.Info;
        }
        else if (result.Issues.Any(i => i.Severity >= IssueSeverity.Warning))
        {
            // F1 keeps one decimal: 3.456 seconds prints as "3.5s".
            summary = $"--- {module.Title}: ISSUES FOUND ({sw.Elapsed.TotalSeconds:F1}s) ---";
            summaryType = TerminalLineType.Warning;
        }
        else
        {
            summary = $"--- {module.Title}: OK ({sw.Elapsed.TotalSeconds:F1}s) ---";
            summaryType = TerminalLineType.Success;
        }
        AppendTerminalLine(summary, summaryType);
        StatusMessage = $"{module.Title} complete.";

        // The session so far goes up after every run, so a tool closed without warning still
        // leaves its runs recorded. Not awaited: the client logs and swallows its own failures.
        _sessionLogger.RecordModuleResult(result);
        _ = _sessionLogger.PostSessionAsync();
    }

    /// <summary>
    /// A load failure leaves both connection values null and the module still runs with that
    /// context.
    /// </summary>
    private DiagnosticContext BuildContext()
    {
        DatabaseConnections? connections = null;
        string? connString = null;

        try
        {
            connections = DatabaseConnections.LoadSettings();
            connString = connections?.ActiveMM3ConnectionString;
        }
        catch { }

        return new DiagnosticContext
        {
            StoreNumber = _identity.StoreNumber,
            VendorId = _identity.VendorId,
            VendorName = _identity.VendorName,
            IsIdentityVerified = _identity.IsVerified,
            DatabaseConnections = connections,
            ActiveConnectionString = connString
        };
    }
}

/// <summary>
/// One sidebar entry: a category name with its modules in registry order.
/// </summary>
public class ModuleGroup
{
    public ModuleGroup(string category) { Category = category; }
    public string Category { get; }
    public ObservableCollection<IDiagnosticModule> Modules { get; } = new();
}
