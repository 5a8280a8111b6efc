/*
 * Code-behind for the main window that binds it to its view model, brings it forward on view model
 * events, and saves and restores its placement. The constructor subscribes to the view model's
 * events and hooks Closing and Activated. Front requests are dropped until startup is marked
 * complete, and calls from other threads are passed to the UI thread. Closing saves the placement
 * once, and OnClosed unsubscribes from the events and shuts down the application.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using DevExpress.Data.Filtering;
using DevExpress.Xpf.Grid;
using AlveTro.Common.Models;
using AlveTro.Common.Services;
using AlveTro.Helper;
using AlveTro.Services;
using AlveTro.ViewModels;
using Newtonsoft.Json;
using Serilog;

namespace AlveTro
{
    public partial class MainMMWindow : DevExpress.Xpf.Core.ThemedWindow, IDisposable
    {
        private readonly MainMMViewModel _mainMMViewModel;
        /// <summary>
        /// May be null, in which case RestorePlacementAsync does nothing.
        /// </summary>
        private readonly IWindowPlacementService _windowPlacementService;

        private bool _disposed;
        private bool _isClosing;
        /// <summary>
        /// Gates BringToFront and is set by MarkStartupComplete, either directly or through the
        /// view model's OnStartupComplete event.
        /// </summary>
        private bool _startupComplete;

        public MainMMWindow(
            MainMMViewModel mainMMViewModel,
            IWindowPlacementService windowPlacementService = null)
        {
            _mainMMViewModel = mainMMViewModel ?? throw new ArgumentNullException(nameof(mainMMViewModel));
            _windowPlacementService = windowPlacementService;
            DataContext = _mainMMViewModel;

            // Subscribe to ViewModel events
            _mainMMViewModel.OnBringWindowToFront += OnBringWindowToFront;
            _mainMMViewModel.OnStartupComplete += OnStartupComplete;

            InitializeComponent();
            Closing += OnWindowClosing;

            // Ensure background monitoring runs whenever the window is activated.
            Activated += (_, _) => _mainMMViewModel.EnsureBackgroundMonitorRunning();
        }

        /// <summary>
        /// Restores the window position from the last saved placement.
        /// </summary>
        public async Task RestorePlacementAsync()
        {
            if (_windowPlacementService == null) return;

            try
            {
                var placement = await _windowPlacementService.LoadPlacementAsync("MainWindow");
                // With no saved placement, the window keeps its default startup location and size.
                if (placement == null) return;

                // Manual is required so that the Left and Top values below are used instead of the
                // window's default startup location.
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = placement.Left;
                Top = placement.Top;
                Width = placement.Width;
                Height = placement.Height;
                // The state is set after the bounds, so restoring from maximized returns to the
                // saved normal rectangle.
                WindowState = placement.Maximized ? WindowState.Maximized : WindowState.Normal;
            }
            catch
            {
                // Failure to restore placement should never abort startup.
            }
        }

        private void SavePlacement()
        {
            try
            {
                // While maximized, RestoreBounds gives the normal-state rectangle, so the saved
                // bounds are the size the window returns to rather than the maximized screen area.
                var rect = WindowState == WindowState.Maximized ? RestoreBounds : new Rect(Left, Top, Width, Height);
                var screenIndex = 0;
                var source = PresentationSource.FromVisual(this);
                if (source?.CompositionTarget != null)
                {
                    // M11 converts device-independent units to pixels, and it is used for both
                    // axes. For example, at 1.5 a centre of (400, 300) becomes (600, 450).
                    double scaleFactor = source.CompositionTarget.TransformToDevice.M11;
                    double centerX = (rect.Left + rect.Width / 2.0) * scaleFactor;
                    double centerY = (rect.Top + rect.Height / 2.0) * scaleFactor;
                    // If the window has no presentation source, screenIndex stays 0.
                    screenIndex = WindowPlacementService.GetMonitorIndexAtPoint(centerX, centerY);
                }
                var placement = new WindowSizeAndPosition
                {
                    Left = rect.Left,
                    Top = rect.Top,
                    Width = rect.Width,
                    Height = rect.Height,
                    Maximized = WindowState == WindowState.Maximized,
                    ScreenIndex = screenIndex
                };

                var directory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "LorraBex", "AlveTro");
                if (!Directory.Exists(directory)) Directory.CreateDirectory(directory);
                // The placement is written straight to a fixed file under common application data,
                // not through _windowPlacementService, and each save overwrites that file.
                var json = JsonConvert.SerializeObject(placement);
                File.WriteAllText(Path.Combine(directory, "last-mainwindow-placement.json"), json);
            }
            catch
            {
                // Failure to save placement should never abort shutdown.
            }
        }

        private void OnWindowClosing(object sender, CancelEventArgs e)
        {
            // Ensures the placement is saved at most once per window instance.
            if (_isClosing) return;
            _isClosing = true;
            SavePlacement();
        }

        private void GridLayoutHelper_Trigger(object sender, MyEventArgs e)
        {
            if (_disposed) return;

            // Layout updates bracket the view model's handling so the helper batches its changes;
            // the finally block always ends the update, even if the view model throws.
            gridLayoutHelper.BeginLayoutUpdate();
            try
            {
                _mainMMViewModel.GridLayoutHelper(sender, e);
            }
            finally
            {
                gridLayoutHelper.EndLayoutUpdate();
            }
        }

        /// <summary>
        /// Public so that the host can enable BringToFront without the view model's event being
        /// raised.
        /// </summary>
        public void MarkStartupComplete() => _startupComplete = true;

        private void OnStartupComplete(object sender, EventArgs e)
        {
            MarkStartupComplete();
            BringToFront();
        }

        private void OnBringWindowToFront(object sender, EventArgs e)
        {
            BringToFront();
        }

        private void BringToFront()
        {
            if (_disposed) return;

            // Requests that arrive before startup completes are dropped, not queued.
            if (!_startupComplete)
            {
                return;
            }

            if (!Dispatcher.CheckAccess())
            {
                // Invoke runs this method again, synchronously, on the UI thread, so the disposed
                // and startup checks run a second time there.
                Dispatcher.Invoke(BringToFront);
                return;
            }

            if (!IsVisible)
            {
                Show();
            }

            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }

            Activate();
            Focus();

            var wasTopmost = Topmost;
            // Setting Topmost and then restoring it raises the window above others without leaving
            // it permanently topmost.
            Topmost = true;
            Topmost = wasTopmost;
        }

        private async void OpenIssuesPill_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Deep-link to the issue when there is exactly one open issue.
                var preferred = _mainMMViewModel.HasSingleOpenIssue
                    ? System.Linq.Enumerable.FirstOrDefault(_mainMMViewModel.OpenSupportIssues)?.PublicId
                    : null;
                // A null preferred id shows the issues without selecting one.
                await _mainMMViewModel.ShowSupportIssuesAsync(preferred);
            }
            catch (System.Exception ex)
            {
                // This is an async void handler, so exceptions are logged here instead of reaching
                // the dispatcher.
                Log.Error(ex, "Error in OpenIssuesPill_Click");
            }
        }

        #region IDisposable

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // _disposed is only set on the disposing path, so a second Dispose call does nothing.
            if (!_disposed && disposing)
            {
                // Unsubscribe from ViewModel events
                if (_mainMMViewModel != null)
                {
                    _mainMMViewModel.OnBringWindowToFront -= OnBringWindowToFront;
                    _mainMMViewModel.OnStartupComplete -= OnStartupComplete;
                }

                _disposed = true;
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            try
            {
                // Closing this window disposes it and shuts down the whole application.
                // base.OnClosed still runs if either call throws.
                Dispose();
                System.Windows.Application.Current?.Shutdown();
            }
            finally
            {
                base.OnClosed(e);
            }
        }

        #endregion
    }
}
