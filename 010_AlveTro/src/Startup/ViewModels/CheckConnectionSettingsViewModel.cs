/*
 * Drives a two-page wizard for SQL Server access over the store network. Page one starts with
 * InitializeAsync, which looks for a SQL Server instance on this computer and stores it in _host;
 * every host command stays disabled until that succeeds. Those commands run an elevated PowerShell
 * script whose log is parsed into HostChecks, or run a LAN login action whose share is encoded
 * into ConnectionBlock. On page two, setting PastedBlock decodes it into Share and
 * DatabaseOptions, and CheckRemoteAsync fills RemoteChecks and _remoteResult. UseConnection then
 * sets RequestedConnection and raises RequestClose. Each async action sets IsBusy on entry and
 * clears it in a finally block.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using AlveTro.Common.Helper;
using AlveTro.Common.Models;
using AlveTro.Models.EpicorCompass;
using AlveTro.Services;
using AlveTro.Services.SqlServerServices;
using AlveTro.Startup.Commands;
using AlveTro.Startup.Services;
using SqlServerServices = AlveTro.Services.SqlServerServices;

namespace AlveTro.Startup.ViewModels;

/// <summary>
/// 'Check the connection to a remote machine' from the Startup window's
/// SQL settings panel: a two-page wizard for getting SQL Server to accept
/// connections from store computers without giving one-off directions.
/// <para>Page one checks and fixes this computer and hands back a
/// connection block (host name, login and password). Page two takes that
/// block on the other computer, pasted in or opened from a file, decodes it
/// and tests it so the operator can see exactly where the connection breaks
/// and use that host's own SQL Server.</para>
/// The view drives it; the rules live here.
/// </summary>
public class CheckConnectionSettingsViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Passed to the script resolver and used in the log messages about the script run.
    /// </summary>
    private const string ScriptFileName = "Enable-SQLRemoteAccess.ps1";
    /// <summary>
    /// Used only by the save dialog; the open dialog has its own filter that also offers All files.
    /// </summary>
    private const string BlockFileFilter = "AlveTro connection (*.mmconnection)|*.mmconnection|Text file (*.txt)|*.txt";
    /// <summary>
    /// A 64 KiB cap, checked against the file length before the file is read.
    /// </summary>
    private const long MaxBlockFileBytes = 65536L;
    private const string WindowTitle = "Check Connection Settings";

    // --- Page of the wizard, and busy state -------------------------

    private int _selectedTabIndex;
    /// <summary>
    /// Set at the start of each async action and cleared in its finally block; most command guards
    /// test it through IsBusy.
    /// </summary>
    private bool _isBusy;
    private string _busyMessage = string.Empty;

    // --- Page one: this computer ------------------------------------

    private SqlServerServices.LanHostInstance? _host;
    private string _hostHeadline = "Looking for SQL Server on this computer...";
    private string _hostSummary = string.Empty;
    private bool _hostSummaryIsError;
    private string _createLoginLabel = "Create Login";
    private string _loginMessage = string.Empty;
    private bool _loginMessageIsError;
    /// <summary>
    /// The encoded form of the share from the last login action. It is empty after a failure or
    /// when the outcome had no share.
    /// </summary>
    private string _connectionBlock = string.Empty;
    private string _blockStatus = string.Empty;

    // --- Page two: other computers ----------------------------------

    private string _pastedBlock = string.Empty;
    /// <summary>
    /// The share decoded from PastedBlock; it is replaced or nulled on every decode.
    /// </summary>
    private SqlConnectionShare? _share;
    private string _decodeMessage = string.Empty;
    private bool _decodeIsError;
    private string? _selectedDatabase;
    /// <summary>
    /// The result of the last remote check. ClearRemoteResult nulls it whenever the block or the
    /// database changes, so CanUseConnection only ever reflects the current block and database.
    /// </summary>
    private RemoteConnectionCheckResult? _remoteResult;
    private string _remoteSummary = string.Empty;
    private bool _remoteSummaryIsError;

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Raised by CloseCommand and by UseConnection. Only the UseConnection path sets
    /// RequestedConnection first.
    /// </summary>
    public event EventHandler? RequestClose;

    /// <summary>
    /// Rows parsed from the script log. The collection is cleared and refilled in place because the
    /// property is get-only and the view binds to this one instance.
    /// </summary>
    public ObservableCollection<ConnectionDiagnosticStep> HostChecks { get; } = [];
    /// <summary>
    /// Rows from the last remote check report, emptied by ClearRemoteResult.
    /// </summary>
    public ObservableCollection<ConnectionDiagnosticStep> RemoteChecks { get; } = [];

    /// <summary>The databases found on the host, for the database combo box.</summary>
    public ObservableCollection<string> DatabaseOptions { get; } = [];

    private readonly ILogger<CheckConnectionSettingsViewModel> _logger;
    private readonly SqlServerServices.ILanLoginService _lanLoginService;
    private readonly IRemoteSqlConnectionChecker _remoteChecker;
    private readonly ISetupScriptResolver _scriptResolver;
    private readonly IElevatedScriptRunner _scriptRunner;

    public ICommand CheckHostCommand { get; }
    public ICommand FixHostCommand { get; }
    public ICommand CreateLoginCommand { get; }
    public ICommand NewPasswordCommand { get; }
    public ICommand CopyBlockCommand { get; }
    public ICommand SaveBlockCommand { get; }
    public ICommand PasteBlockCommand { get; }
    public ICommand OpenBlockFileCommand { get; }
    public ICommand CheckRemoteCommand { get; }
    public ICommand CopyRemoteReportCommand { get; }
    public ICommand UseConnectionCommand { get; }
    public ICommand CloseCommand { get; }

    /// <summary>
    /// InitializeAsync sets this to 1, page two, when this computer has no instance to act as host.
    /// </summary>
    public int SelectedTabIndex { get => _selectedTabIndex; set => Set(ref _selectedTabIndex, value); }

    public bool IsBusy
    {
        get => _isBusy;
        // Forces WPF to re-query CanExecute as soon as busy state flips. Without this, buttons
        // guarded by !IsBusy could keep a stale enabled state until the next input event.
        private set { if (Set(ref _isBusy, value)) CommandManager.InvalidateRequerySuggested(); }
    }

    public string BusyMessage { get => _busyMessage; private set => Set(ref _busyMessage, value); }

    /// <summary>
    /// The host, database and login from the connection block, for the caller
    /// to use. Null unless the operator chose 'Use This Connection'.
    /// </summary>
    public RemoteConnectionRequest? RequestedConnection { get; private set; }

    // --- Page one: this computer ------------------------------------

    public string HostHeadline { get => _hostHeadline; private set => Set(ref _hostHeadline, value); }
    public string HostSummary { get => _hostSummary; private set => Set(ref _hostSummary, value); }
    public bool HostSummaryIsError { get => _hostSummaryIsError; private set => Set(ref _hostSummaryIsError, value); }

    /// <summary>'Create Login', or 'Show Connection Block' once one exists on this host.</summary>
    public string CreateLoginLabel { get => _createLoginLabel; private set => Set(ref _createLoginLabel, value); }
    public string LoginMessage { get => _loginMessage; private set => Set(ref _loginMessage, value); }
    public bool LoginMessageIsError { get => _loginMessageIsError; private set => Set(ref _loginMessageIsError, value); }

    public string ConnectionBlock
    {
        get => _connectionBlock;
        private set
        {
            // Copy and Save depend on HasConnectionBlock, so both the derived property and command
            // requery are raised only when the text really changes.
            if (Set(ref _connectionBlock, value))
            {
                Raise(nameof(HasConnectionBlock));
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    public bool HasConnectionBlock => !string.IsNullOrEmpty(ConnectionBlock);

    /// <summary>'Copied.', 'Saved to ...' or an error, under the connection block buttons.</summary>
    public string BlockStatus { get => _blockStatus; private set => Set(ref _blockStatus, value); }

    // --- Page two: other computers ----------------------------------

    /// <summary>
    /// The block pasted into the page's box. Decodes whenever it changes.
    /// </summary>
    public string PastedBlock
    {
        get => _pastedBlock;
        set
        {
            // Null is stored as empty. Decoding runs only when the text differs, so pasting the
            // same block again keeps the selected database and the current check result.
            if (Set(ref _pastedBlock, value ?? string.Empty))
            {
                DecodePastedBlock();
            }
        }
    }

    /// <summary>The decoded connection; null until a valid block is pasted.</summary>
    public SqlConnectionShare? Share
    {
        get => _share;
        private set
        {
            // HasShare, ShareHost and ShareLogin are computed from Share, so they are raised here
            // by hand.
            if (Set(ref _share, value))
            {
                Raise(nameof(HasShare));
                Raise(nameof(ShareHost));
                Raise(nameof(ShareLogin));
            }
        }
    }

    public bool HasShare => Share != null;
    public string ShareHost => Share?.DisplayServerName ?? string.Empty;
    public string ShareLogin => Share?.LoginName ?? string.Empty;

    public string DecodeMessage { get => _decodeMessage; private set => Set(ref _decodeMessage, value); }
    public bool DecodeIsError { get => _decodeIsError; private set => Set(ref _decodeIsError, value); }

    public string? SelectedDatabase
    {
        get => _selectedDatabase;
        set
        {
            // Any change of database clears the previous check, so a pass for one database never
            // enables Use for another.
            if (Set(ref _selectedDatabase, value))
            {
                ClearRemoteResult();
            }
        }
    }

    public string RemoteSummary { get => _remoteSummary; private set => Set(ref _remoteSummary, value); }
    public bool RemoteSummaryIsError { get => _remoteSummaryIsError; private set => Set(ref _remoteSummaryIsError, value); }

    /// <summary>
    /// Both properties are computed from _remoteResult, which is a plain field. ClearRemoteResult
    /// and CheckRemoteAsync therefore raise their change notifications explicitly.
    /// </summary>
    public bool HasRemoteReport => _remoteResult != null;
    /// <summary>
    /// The same condition UseConnection re-tests: the check must have connected and chosen a
    /// server.
    /// </summary>
    public bool CanUseConnection => _remoteResult is { CanConnect: true, ServerChoice: not null };

    public CheckConnectionSettingsViewModel(
        ILogger<CheckConnectionSettingsViewModel> logger,
        SqlServerServices.ILanLoginService lanLoginService,
        IRemoteSqlConnectionChecker remoteChecker,
        ISetupScriptResolver scriptResolver,
        IElevatedScriptRunner scriptRunner)
    {
        _logger = logger;
        _lanLoginService = lanLoginService;
        _remoteChecker = remoteChecker;
        _scriptResolver = scriptResolver;
        _scriptRunner = scriptRunner;

        // The four host commands share one guard: an instance was found and no action is running.
        CheckHostCommand = new AsyncRelayCommand(
            _ => RunHostScriptAsync(apply: false),
            _ => _host != null && !IsBusy);
        FixHostCommand = new AsyncRelayCommand(
            _ => RunHostScriptAsync(apply: true),
            _ => _host != null && !IsBusy);
        CreateLoginCommand = new AsyncRelayCommand(
            _ => RunLoginActionAsync("Setting up the LAN login...",
                h => _lanLoginService.CreateOrShowAsync(h)),
            _ => _host != null && !IsBusy);
        NewPasswordCommand = new AsyncRelayCommand(
            _ => CreateNewPasswordAsync(),
            _ => _host != null && !IsBusy);
        CopyBlockCommand = new RelayCommand(_ => CopyBlock(), _ => HasConnectionBlock);
        // SaveBlock and OpenBlockFile receive the command parameter itself and use it as the
        // dialog owner when it is a Window.
        SaveBlockCommand = new RelayCommand(SaveBlock, _ => HasConnectionBlock);
        PasteBlockCommand = new RelayCommand(_ => PasteBlock(), _ => !IsBusy);
        OpenBlockFileCommand = new RelayCommand(OpenBlockFile, _ => !IsBusy);
        // Needs a decoded share and a chosen database. A block whose database list is empty leaves
        // SelectedDatabase null, so this stays disabled.
        CheckRemoteCommand = new AsyncRelayCommand(
            _ => CheckRemoteAsync(),
            _ => Share != null && !string.IsNullOrEmpty(SelectedDatabase) && !IsBusy);
        CopyRemoteReportCommand = new RelayCommand(_ => CopyRemoteReport(), _ => HasRemoteReport);
        UseConnectionCommand = new RelayCommand(_ => UseConnection(), _ => CanUseConnection && !IsBusy);
        // Closing through this command is disabled while an action is running.
        CloseCommand = new RelayCommand(_ => RequestClose?.Invoke(this, EventArgs.Empty), _ => !IsBusy);
    }

    // ---------------------------------------------------------------
    // Page one
    // ---------------------------------------------------------------

    public async Task InitializeAsync()
    {
        // The host commands only become enabled after this has run and set _host.
        IsBusy = true;
        BusyMessage = "Looking for SQL Server on this computer...";
        try
        {
            _host = await _lanLoginService.FindHostInstanceAsync();
            if (_host == null)
            {
                HostHeadline = "This computer has no AlveTro SQL Server, so it cannot be the host.";
                HostSummary = "Run this on the computer that holds the AlveTro database, or use \"This computer connects to a host\" to connect this computer to it.";
                // With no local instance, this computer can only be a client, so the wizard opens
                // on page two.
                SelectedTabIndex = 1;
                return;
            }

            // A default instance shows just the machine name, for example SHOP1. A named instance
            // shows SHOP1\SQLEXPRESS.
            var instanceName = _host.IsDefaultInstance
                ? Environment.MachineName
                : $"{Environment.MachineName}\\{_host.InstanceName}";
            HostHeadline = $"SQL Server on this computer: {instanceName}";
            HostSummary = "Click Check to see whether other computers on the store network can reach it. Windows will ask for permission.";
            // Only the label changes. CreateLoginCommand calls CreateOrShowAsync whichever label
            // is shown.
            if (_lanLoginService.HasSavedLogin(_host))
            {
                CreateLoginLabel = "Show Connection Block";
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Check Connection Settings could not look for a host instance");
            HostHeadline = "Could not look for SQL Server on this computer.";
            HostSummary = ex.Message;
            HostSummaryIsError = true;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Runs Enable-SQLRemoteAccess.ps1 elevated: Check, or Fix Problems which
    /// adds -Apply and lets the script change the settings it names.
    /// </summary>
    private async Task RunHostScriptAsync(bool apply)
    {
        // The guard repeats the CanExecute test, because the method can be reached without going
        // through the command.
        if (_host is not { } host)
        {
            return;
        }

        IsBusy = true;
        BusyMessage = apply
            ? "Fixing SQL Server settings. Windows will ask for permission, and SQL Server may restart..."
            : "Checking SQL Server settings. Windows will ask for permission...";
        // Only the error flag is reset here; the old summary text stays until the run produces an
        // outcome.
        HostSummaryIsError = false;

        try
        {
            // The resolver is given the file name, a resource sub-path, a blob path and the
            // parameters the script must accept. Which source it uses is left to the resolver.
            var scriptPath = await _scriptResolver.ResolveAsync(
                ScriptFileName,
                resourceSubPath: "SqlScripts.Powershell",
                blobPath: "scripts/Enable-SQLRemoteAccess.ps1",
                requiredParameters: ["LogFile", "InstanceName", "Apply"]);

            // A Fix run on instance X passes -InstanceName X -Apply; a Check run omits -Apply.
            var arguments = new List<string> { "-InstanceName", host.InstanceName };
            if (apply)
            {
                arguments.Add("-Apply");
            }

            // No live output callback is passed; everything shown comes from result.LogText after
            // the script ends.
            var result = await _scriptRunner.RunAsync(scriptPath, arguments, onOutput: null);

            // This returns before HostChecks is touched, so the rows from the previous run stay
            // visible.
            if (result.ElevationDeclined)
            {
                HostSummary = "Nothing was changed: Windows permission was not given. Click the button again and choose Yes.";
                HostSummaryIsError = true;
                return;
            }

            var steps = RemoteAccessCheckParser.Parse(result.LogText);
            HostChecks.Clear();
            foreach (var step in steps)
            {
                HostChecks.Add(step);
            }

            var anyStillFailing = steps.Any(s => s.Status == DiagnosticStatus.Failed);
            // Arm order matters. The 3010 arm wins whatever the rows say. Example: a Check run
            // with one failed row and exit 0 asks for Fix Problems, and the same rows from a Fix
            // run say the settings could not be fixed. With no rows and exit 1, the result is 'did
            // not finish (exit code 1)'.
            var (message, isError) = result.ExitCode switch
            {
                3010 => ("Settings were changed, but SQL Server did not restart. Restart this computer, then click Check again.", true),
                _ when !anyStillFailing && steps.Count > 0 => ("SQL Server on this computer is ready for other computers to connect.", false),
                _ when anyStillFailing && !apply => ("Some settings stop other computers from connecting. Click Fix Problems.", true),
                _ when anyStillFailing => ("Some settings could not be fixed. The rows marked ✗ say why.", true),
                _ => ($"The check did not finish (exit code {result.ExitCode}).", true)
            };
            HostSummary = message;
            HostSummaryIsError = isError;

            // With no rows, the summary falls through to the last switch arm, unless the exit code
            // is 3010. The log entry records that case.
            if (steps.Count == 0)
            {
                _logger.LogWarning("{Script} produced no check rows (exit {ExitCode})", ScriptFileName, result.ExitCode);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Script} failed to run from Check Connection Settings", ScriptFileName);
            HostSummary = $"The check could not run: {ex.Message}";
            HostSummaryIsError = true;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task CreateNewPasswordAsync()
    {
        // A new password stops other computers that use the old one, so the operator confirms
        // first. The prompt is owned by the active window when there is one.
        var owner = ActiveWindow();
        var confirm = owner == null
            ? MessageBox.Show(
                "Create a new password for the LAN login?\n\nEvery other computer already connected with this login stops connecting until you paste the new connection block on it.",
                WindowTitle, MessageBoxButton.YesNo, MessageBoxImage.Warning)
            : MessageBox.Show(owner,
                "Create a new password for the LAN login?\n\nEvery other computer already connected with this login stops connecting until you paste the new connection block on it.",
                WindowTitle, MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }
        await RunLoginActionAsync("Creating a new password...",
            h => _lanLoginService.CreateNewPasswordAsync(h));
    }

    /// <summary>
    /// Shared by Create Login and New Password. The action receives the found host and returns an
    /// outcome carrying the message, the error flag and an optional share.
    /// </summary>
    private async Task RunLoginActionAsync(string busyMessage,
        Func<SqlServerServices.LanHostInstance, Task<LanLoginOutcome>> action)
    {
        if (_host is not { } host)
        {
            return;
        }

        IsBusy = true;
        BusyMessage = busyMessage;
        // Cleared so that an old 'Copied.' or 'Saved to' line does not appear to refer to the new
        // block.
        BlockStatus = string.Empty;

        try
        {
            var outcome = await action(host);
            LoginMessage = outcome.Message;
            LoginMessageIsError = outcome.IsError;
            // The block is rebuilt from every outcome. An outcome without a share empties it,
            // which disables Copy and Save.
            ConnectionBlock = outcome.Share == null
                ? string.Empty
                : ConnectionShareCodec.Encode(outcome.Share);
            // The label only ever moves to 'Show Connection Block'; nothing here sets it back.
            if (outcome.Share != null)
            {
                CreateLoginLabel = "Show Connection Block";
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "LAN login action failed");
            LoginMessage = $"Could not set up the LAN login: {ex.Message}";
            LoginMessageIsError = true;
            // After an exception, no block is left on screen from an earlier action.
            ConnectionBlock = string.Empty;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void CopyBlock()
    {
        // ClipboardHelper reports failure as false instead of throwing, and the message then
        // points to Save to File.
        BlockStatus = ClipboardHelper.TrySetText(ConnectionBlock, _logger)
            ? "Copied. Paste it on the other computer."
            : "Could not copy to the clipboard. Use Save to File instead.";
    }

    private void SaveBlock(object? parameter)
    {
        var dialog = new SaveFileDialog
        {
            Title = "Save Connection Block",
            Filter = BlockFileFilter,
            DefaultExt = ".mmconnection",
            FileName = $"{Environment.MachineName} AlveTro connection"
        };
        // When the parameter is not a Window, the dialog opens without an owner.
        var accepted = (parameter as Window) is { } owner
            ? dialog.ShowDialog(owner)
            : dialog.ShowDialog();
        if (accepted != true)
        {
            return;
        }
        try
        {
            // The file holds exactly the text shown as the connection block, so Open File on the
            // other computer decodes it the same way as a paste.
            File.WriteAllText(dialog.FileName, ConnectionBlock);
            BlockStatus = $"Saved to {dialog.FileName}. Copy that file to the other computer and use Open File there.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            BlockStatus = $"Could not save the file: {ex.Message}";
        }
    }

    private void PasteBlock()
    {
        try
        {
            if (Clipboard.ContainsText())
            {
                // Assigning PastedBlock triggers decoding through its setter.
                PastedBlock = Clipboard.GetText();
            }
            else
            {
                ShowDecodeError("The clipboard has no text. On the host, click Copy to Clipboard first.");
            }
        }
        catch (COMException ex)
        {
            // Clipboard locked by another process; the operator is told to retry.
            _logger.LogDebug(ex, "Clipboard read failed");
            ShowDecodeError("The clipboard is busy. Try again, or paste into the box with Ctrl+V.");
        }
    }

    private void OpenBlockFile(object? parameter)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Open Connection Block",
            Filter = "AlveTro connection (*.mmconnection)|*.mmconnection|Text file (*.txt)|*.txt|All files (*.*)|*.*"
        };
        var accepted = (parameter as Window) is { } owner
            ? dialog.ShowDialog(owner)
            : dialog.ShowDialog();
        if (accepted != true)
        {
            return;
        }
        try
        {
            // The length is checked before reading. An oversized file only shows an error and
            // leaves the current PastedBlock and share untouched.
            if (new FileInfo(dialog.FileName).Length > MaxBlockFileBytes)
            {
                ShowDecodeError("That file is too large to be a connection block.");
                return;
            }
            // Reading into PastedBlock decodes through the setter. Identical text to what is
            // already there causes no re-decode.
            PastedBlock = File.ReadAllText(dialog.FileName);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowDecodeError($"Could not open the file: {ex.Message}");
        }
    }

    /// <summary>
    /// Decodes whatever is in the Paste box. A bad block is reported loudly,
    /// never silently replaced.
    /// </summary>
    private void DecodePastedBlock()
    {
        // Runs on every real change of the pasted text, so any earlier check result and database
        // list are dropped first.
        ClearRemoteResult();
        DatabaseOptions.Clear();

        // Blank or whitespace-only text resets page two to a neutral state with no error.
        if (string.IsNullOrWhiteSpace(PastedBlock))
        {
            Share = null;
            SelectedDatabase = null;
            DecodeMessage = string.Empty;
            DecodeIsError = false;
            return;
        }

        var result = ConnectionShareCodec.Decode(PastedBlock);
        // Share is assigned even when decoding failed, so a previous good share never survives a
        // bad paste.
        Share = result.Share;
        if (result.Share is not { } share)
        {
            SelectedDatabase = null;
            // The codec's own error is shown when it gives one; otherwise the generic text about
            // BEGIN and END lines is used.
            ShowDecodeError(result.Error
                ?? "This connection block is damaged. On the host, copy it again and paste the whole block, from the BEGIN line to the END line.");
            return;
        }

        foreach (var database in share.Databases)
        {
            DatabaseOptions.Add(database);
        }
        // The first database is preselected. With an empty list this is null, which keeps Check
        // disabled.
        SelectedDatabase = DatabaseOptions.FirstOrDefault();
        DecodeIsError = false;
        // The machine name comparison ignores case. A block made on this same computer gets a
        // warning that checking it here only tests the local server.
        DecodeMessage = share.HostMachine.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)
            ? "This block was made on this computer. Paste it on the other computer; checking it here only tests this computer's own SQL Server."
            : $"Connection block from {share.HostMachine}, made {share.CreatedUtc.ToLocalTime():g}.";
    }

    private void ShowDecodeError(string message)
    {
        DecodeMessage = message;
        DecodeIsError = true;
    }

    // ---------------------------------------------------------------
    // Remote check
    // ---------------------------------------------------------------

    private async Task CheckRemoteAsync()
    {
        // The method returns early for the same conditions under which the command is disabled.
        if (Share is not { } share || string.IsNullOrEmpty(SelectedDatabase))
        {
            return;
        }
        // Captured as a non-null local, so the messages after the await name the database that was
        // checked.
        var database = SelectedDatabase;

        // The old rows and result go before the new check, so a failed run never shows the
        // previous report.
        ClearRemoteResult();
        IsBusy = true;
        BusyMessage = $"Checking the connection to {share.HostMachine}...";
        // Set inside the try block but used after the finally block, so the prompt only appears
        // once IsBusy is false and the commands have been re-queried.
        string? askToUse = null;

        try
        {
            var result = await _remoteChecker.CheckAsync(share, database);
            _remoteResult = result;
            foreach (var step in result.Report.Steps)
            {
                RemoteChecks.Add(step);
            }

            // On failure, the summary is the report's overall line. On success, it names the
            // server the check chose, which can differ from the block's host name.
            RemoteSummaryIsError = !result.CanConnect;
            RemoteSummary = result.CanConnect
                ? $"Ready. Click Use This Connection to connect AlveTro to {database} on {result.ServerChoice!.ServerName}."
                : result.Report.OverallLine;
            if (result.CanConnect)
            {
                askToUse = $"Ready. Connect AlveTro to {database} on {result.ServerChoice!.ServerName} now?";
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Connection check to {Host} failed", share.HostMachine);
            RemoteSummary = $"The check could not finish: {ex.Message}";
            RemoteSummaryIsError = true;
        }
        finally
        {
            IsBusy = false;
            // Raised in finally because both properties are computed from _remoteResult and no
            // setter announces them.
            Raise(nameof(HasRemoteReport));
            Raise(nameof(CanUseConnection));
        }

        if (askToUse != null)
        {
            var owner = ActiveWindow();
            var confirm = owner == null
                ? MessageBox.Show(askToUse, WindowTitle, MessageBoxButton.YesNo, MessageBoxImage.Question)
                : MessageBox.Show(owner, askToUse, WindowTitle, MessageBoxButton.YesNo, MessageBoxImage.Question);
            // Yes goes through UseConnection, which re-tests the result. No leaves the Use This
            // Connection button available.
            if (confirm == MessageBoxResult.Yes)
            {
                UseConnection();
            }
        }
    }

    private void CopyRemoteReport()
    {
        if (_remoteResult != null)
        {
            // Copies the report as plain text. On failure, the message replaces RemoteSummary,
            // which hides the check's own summary line.
            if (!ClipboardHelper.TrySetText(_remoteResult.Report.ToPlainText(), _logger))
            {
                RemoteSummary = "Could not copy the report to the clipboard.";
            }
        }
    }

    private void UseConnection()
    {
        // All three must hold: a connecting result with a chosen server, a decoded share and a
        // selected database.
        if (_remoteResult is not { CanConnect: true, ServerChoice: { } server } result
            || Share is not { } share
            || SelectedDatabase is not { } database)
        {
            return;
        }

        // The server name comes from the check's ServerChoice, not from the block's host. The
        // login and password come from the decoded share.
        RequestedConnection = new RemoteConnectionRequest(
            server.ServerName,
            share.LoginName,
            share.Password,
            database);
        RequestClose?.Invoke(this, EventArgs.Empty);
    }

    private void ClearRemoteResult()
    {
        // Resets everything a check produces and requeries the commands, since Check, Copy Report
        // and Use all depend on this state.
        _remoteResult = null;
        RemoteChecks.Clear();
        RemoteSummary = string.Empty;
        RemoteSummaryIsError = false;
        Raise(nameof(HasRemoteReport));
        Raise(nameof(CanUseConnection));
        CommandManager.InvalidateRequerySuggested();
    }

    // ---------------------------------------------------------------

    private static Window? ActiveWindow() =>
        Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Equal values raise nothing and return false. Setters use the return value to decide
        // whether to run side effects such as decoding or clearing results.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }
        field = value;
        // CallerMemberName fills in the calling property's name, so each setter raises its own
        // property without passing it.
        Raise(propertyName);
        return true;
    }

    private void Raise(string? propertyName) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
