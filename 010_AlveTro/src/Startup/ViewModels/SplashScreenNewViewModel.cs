/*
 * Runs the startup checks behind a splash window, then opens the main window. While the checks
 * run, each progress report updates the step text, the percentage and the step counts. Each report
 * also adds an entry to StatusMessages. When the checks finish, the main view model and main
 * window are built on the UI thread and the splash is closed. If anything throws, a message box is
 * shown and the application exits with code 1. SetSplashWindow must be called first; until then,
 * hiding, showing and closing have no effect.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using AlveTro.Startup.Services;
using AlveTro.ViewModels;

namespace AlveTro.Startup.ViewModels
{
    /// <summary>
    /// The startup check service receives this instance and can hide or show the splash through it
    /// while it runs.
    /// </summary>
    public class SplashScreenNewViewModel : INotifyPropertyChanged
    {
        private readonly ILogger<SplashScreenNewViewModel> _logger;
        private readonly IStartupCheckService _startupCheckService;
        private readonly IServiceProvider _serviceProvider;

        private string _currentStepText = "Initializing...";
        private int _progressPercentage;
        private int _completedSteps;
        /// <summary>
        /// Shown only until the first progress report replaces it.
        /// </summary>
        private int _totalSteps = 4; // Default estimate, will be updated dynamically
        private Window? _splashWindow;
        /// <summary>
        /// Recorded at construction and handed to the main view model once startup completes.
        /// </summary>
        private System.DateTime _startTime;

        public SplashScreenNewViewModel(
            ILogger<SplashScreenNewViewModel> logger,
            IStartupCheckService startupCheckService,
            IServiceProvider serviceProvider)
        {
            _logger = logger;
            _startupCheckService = startupCheckService;
            _serviceProvider = serviceProvider;
            StatusMessages = new System.Collections.ObjectModel.ObservableCollection<StatusMessageItem>();
            _startTime = System.DateTime.Now;
        }

        public System.Collections.ObjectModel.ObservableCollection<StatusMessageItem> StatusMessages { get; }

        public string CurrentStepText
        {
            get => _currentStepText;
            set { _currentStepText = value; OnPropertyChanged(); }
        }

        public int ProgressPercentage
        {
            get => _progressPercentage;
            set { _progressPercentage = value; OnPropertyChanged(); }
        }

        public int CompletedSteps
        {
            get => _completedSteps;
            set { _completedSteps = value; OnPropertyChanged(); }
        }

        public int TotalSteps
        {
            get => _totalSteps;
            set { _totalSteps = value; OnPropertyChanged(); }
        }

        public void SetSplashWindow(Window window)
        {
            _splashWindow = window;
        }

        public void HideSplash()
        {
            // The synchronous Invoke runs on the UI thread whichever thread calls this. The
            // taskbar entry is removed together with the window.
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (_splashWindow != null)
                {
                    _splashWindow.ShowInTaskbar = false;
                    _splashWindow.Hide();
                }
            });
        }

        public void ShowSplash()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (_splashWindow != null)
                {
                    _splashWindow.ShowInTaskbar = true;
                    _splashWindow.Show();
                }
            });
        }

        public async Task InitializeAsync()
        {
            try
            {
                _logger.LogInformation("Starting background initialization");

                // Connect splash screen to startup check service for real-time updates
                _startupCheckService.SetSplashViewModel(this);

                // Passes CancellationToken.None, so the checks cannot be cancelled from here.
                await _startupCheckService.RunStartupChecksAsync(progress =>
                {
                    UpdateProgress(progress);
                }, System.Threading.CancellationToken.None);

                // Create and show main window
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    _logger.LogInformation("Initialization complete - showing main window");

                    var mainViewModel = _serviceProvider.GetRequiredService<MainMMViewModel>();
                    
                    // Set startup as completed to enable sidebar sections
                    mainViewModel.SetStartupCompleted(_startTime);
                    
                    // The main window is shown before the splash closes, so at least one window
                    // stays open throughout.
                    var mainWindow = new MainMMWindow(mainViewModel);
                    mainWindow.Show();
                    
                    _splashWindow?.Close();
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Initialization failed");
                // The failure is added to the status list before the modal box appears.
                AddStatusMessage($"Initialization failed: {ex.Message}", StatusType.Failed);
                
                // Show error and close
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    MessageBox.Show($"Initialization failed: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    // Exit code 1 marks a failed startup to whoever launched the process.
                    Application.Current.Shutdown(1);
                });
            }
        }

        private void UpdateProgress(StartupProgress progress)
        {
            // Progress can arrive on a background thread, so all updates are marshalled to the UI
            // thread.
            Application.Current.Dispatcher.Invoke(() =>
            {
                CurrentStepText = progress.Message;
                ProgressPercentage = progress.PercentComplete;
                CompletedSteps = progress.CompletedSteps;
                TotalSteps = progress.TotalSteps;
                
                // Each report adds a new entry, so the list grows by one per report.
                AddStatusMessage(progress.Message, progress.IsError ? StatusType.Failed : StatusType.Running);
                
                // A completed step marks the entry just added. For example, a report with
                // StepCompleted set adds an entry as Running and flips it to Success at once.
                if (progress.StepCompleted && StatusMessages.Count > 0)
                {
                    StatusMessages[StatusMessages.Count - 1].Status = StatusType.Success;
                }
            });
        }

        private void AddStatusMessage(string message, StatusType status)
        {
            var item = new StatusMessageItem
            {
                Message = message,
                Status = status,
                Timestamp = DateTime.Now
            };
            
            StatusMessages.Add(item);
            
            _logger.LogDebug("Status: {Message}", message);
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Only Status raises change notifications, so an entry already on screen updates when it turns
    /// to Success. Message and Timestamp are set once, at creation.
    /// </summary>
    public class StatusMessageItem : INotifyPropertyChanged
    {
        private StatusType _status;

        public string Message { get; set; } = string.Empty;
        
        public StatusType Status
        {
            get => _status;
            set { _status = value; OnPropertyChanged(); }
        }
        
        public DateTime Timestamp { get; set; }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
