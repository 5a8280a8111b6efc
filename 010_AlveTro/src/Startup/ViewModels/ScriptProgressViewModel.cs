using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows.Input;
using Microsoft.Extensions.Logging;
using System.Windows;
using AlveTro.Startup.Commands;
using AlveTro.Startup.Services;

namespace AlveTro.Startup.ViewModels
{
    /// <summary>
    /// ViewModel for the Script Progress window
    /// Displays a progress bar and streams script output to the UI
    /// </summary>
    public class ScriptProgressViewModel : INotifyPropertyChanged
    {
        private readonly ILogger<ScriptProgressViewModel> _logger;
        private readonly IElevatedScriptRunner _scriptRunner;

        // Full output of the run; progress markers in it are parsed by ScriptOutputParser.
        private readonly StringBuilder _logBuilder = new();

        public event EventHandler? LogAppended;

        // ==================== PROPERTIES ====================

        private string _title = "Running Script...";
        public string Title
        {
            get => _title;
            set { _title = value; OnPropertyChanged(); }
        }

        private string _subTitle = string.Empty;
        public string SubTitle
        {
            get => _subTitle;
            set { _subTitle = value; OnPropertyChanged(); }
        }

        private string _logText = string.Empty;
        public string LogText
        {
            get => _logText;
            private set { _logText = value; OnPropertyChanged(); }
        }

        private string _statusMessage = "Starting...";
        public string StatusMessage
        {
            get => _statusMessage;
            set { _statusMessage = value; OnPropertyChanged(); }
        }

        private bool _isRunning;
        public bool IsRunning
        {
            get => _isRunning;
            private set { _isRunning = value; OnPropertyChanged(); }
        }

        private bool _isSuccess;
        public bool IsSuccess
        {
            get => _isSuccess;
            private set { _isSuccess = value; OnPropertyChanged(); }
        }

        /// <summary>True when the successful run exited with 3010 (ERROR_SUCCESS_REBOOT_REQUIRED) —
        /// i.e. it completed but the machine must be restarted before the change takes effect.</summary>
        public bool RebootRequired { get; private set; }

        private bool _isFailed;
        public bool IsFailed
        {
            get => _isFailed;
            private set { _isFailed = value; OnPropertyChanged(); }
        }

        private bool _canClose;
        public bool CanClose
        {
            get => _canClose;
            private set
            {
                _canClose = value;
                OnPropertyChanged();
                CommandManager.InvalidateRequerySuggested();
            }
        }

        private double _progressValue;
        /// <summary>
        /// 0-100; set to 100 once the run has finished.
        /// </summary>
        public double ProgressValue
        {
            get => _progressValue;
            private set { _progressValue = value; OnPropertyChanged(); }
        }

        private string _currentPhase = string.Empty;
        /// <summary>Short title for the phase in progress, from the last phase marker in the output.</summary>
        public string CurrentPhase
        {
            get => _currentPhase;
            private set { _currentPhase = value; OnPropertyChanged(); }
        }

        private string _phaseDetail = string.Empty;
        public string PhaseDetail
        {
            get => _phaseDetail;
            private set { _phaseDetail = value; OnPropertyChanged(); }
        }

        private bool _showLogDetails;
        public bool ShowLogDetails
        {
            get => _showLogDetails;
            set { _showLogDetails = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// The last few lines of output, capped at three lines.
        /// </summary>
        private readonly RecentOutputLines _recentLines = new(3);

        private string _recentOutput = string.Empty;
        public string RecentOutput
        {
            get => _recentOutput;
            private set { _recentOutput = value; OnPropertyChanged(); }
        }

        public ICommand CloseCommand { get; }

        // ==================== CONSTRUCTOR ====================

        public ScriptProgressViewModel(
            ILogger<ScriptProgressViewModel> logger,
            IElevatedScriptRunner scriptRunner)
        {
            _logger = logger;
            _scriptRunner = scriptRunner;

            CloseCommand = new RelayCommand(ExecuteClose, _ => CanClose);
        }

        // ==================== METHODS ====================

        /// <summary>
        /// Runs the PS1 script and streams its output to the UI.
        /// </summary>
        public async Task RunScriptAsync(string scriptPath, string[] additionalArgs, CancellationToken cancellationToken = default)
        {
            IsRunning = true;
            CanClose = false;
            StatusMessage = "Running...";
            CurrentPhase = "Starting...";
            PhaseDetail = string.Empty;
            ShowLogDetails = true;
            _recentLines.Clear();
            RecentOutput = string.Empty;
            AppendLog($"Starting: {Path.GetFileName(scriptPath)}\r\n");

            // -1 stays as the exit code reported when the runner throws or is cancelled before
            // returning one.
            int exitCode = -1;
            bool success = false;

            try
            {
                // The runner starts the script, captures its output and reports its state.
                var result = await _scriptRunner.RunAsync(
                    scriptPath, additionalArgs, AppendLog, OnRunnerState, cancellationToken);

                exitCode = result.ExitCode;
                success = result.Succeeded;

                if (result.ElevationDeclined)
                {
                    // Say so, rather than showing 'Failed (exit code -1)'.
                    AppendLog("\r\n[Cancelled at the Windows elevation prompt]");
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation leaves success false, so it also ends as failed with exit code -1.
                AppendLog("\r\n[Cancelled by user]");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Script execution error");
                AppendLog($"\r\n[Error: {ex.Message}]");
            }

            // Reached on every path, since both catches swallow, so the window always becomes
            // closable.
            IsRunning = false;
            ProgressValue = 100;

            if (success)
            {
                IsSuccess = true;
                // 3010 is only inspected on success; elsewhere it would be reported as a failure.
                RebootRequired = exitCode == 3010;
                StatusMessage = RebootRequired
                    ? "✓ Completed — a system restart is required to finish."
                    : "✓ Completed successfully.";
            }
            else
            {
                IsFailed = true;
                StatusMessage = $"✗ Failed (exit code {exitCode}). See log for details.";
                // ShowLogDetails was already set at start, but is re-set in case the user hid the
                // log during the run.
                ShowLogDetails = true;
            }

            CanClose = true;
            // Appended after CanClose so the final line is written even if the window is closed on
            // the change.
            AppendLog($"\r\n--- Finished (exit code {exitCode}) ---");
        }

        /// <summary>Surfaces the one state worth telling the admin about: the elevation prompt being up.</summary>
        private void OnRunnerState(ScriptRunnerState state)
        {
            switch (state)
            {
                case ScriptRunnerState.WaitingForElevation:
                    StatusMessage = "Waiting for administrator approval...";
                    PhaseDetail = "Waiting for administrator approval — look for a Windows User Account Control prompt.";
                    break;
                case ScriptRunnerState.Running:
                    StatusMessage = "Running...";
                    PhaseDetail = string.Empty;
                    break;
            }
        }

        private void AppendLog(string text)
        {
            _logBuilder.Append(text);
            // The whole log is rebuilt into a string on every chunk, so cost grows with output
            // length.
            LogText = _logBuilder.ToString();

            // LogAppended fires for every chunk even when RecentOutput is unchanged.
            if (_recentLines.Append(text))
                RecentOutput = _recentLines.Text;

            // Status updates (CurrentPhase / PhaseDetail) are the emitting script's choice; this stays
            // Script-agnostic so new phases show up without touching the window.
            var (phase, detail) = ScriptOutputParser.ParseChunk(text);
            if (phase != null)
            {
                CurrentPhase = phase;
                PhaseDetail = string.Empty; // a new phase starts with no step yet
            }
            if (detail != null)
                PhaseDetail = "Working on: " + detail;

            LogAppended?.Invoke(this, EventArgs.Empty);
        }

        private void ExecuteClose(object? parameter)
        {
            // The window comes in as the command parameter; with any other parameter nothing
            // closes.
            if (parameter is Window window)
                window.Close();
        }

        protected void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
