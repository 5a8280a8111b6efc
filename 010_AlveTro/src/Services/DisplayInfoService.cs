using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using AlveTro.Common.Models;
using AlveTro.Common.Services;

namespace AlveTro.Services;

/// <summary>
/// Provides monitor enumeration and DPI information for window sizing and positioning.
/// Uses Win32 APIs to enumerate all connected monitors with their working areas.
/// </summary>
public class DisplayInfoService : IDisplayInfoService, IDisposable
{
    private readonly ILogger<DisplayInfoService> _logger;
    private DisplayInfo? _cachedInfo;
    private bool _disposed;

    public event EventHandler<DisplayInfo>? DisplayChanged;

    /// <summary>
    /// Initializes a new instance of the <see cref="DisplayInfoService"/> class
    /// and subscribes to Windows display setting change notifications.
    /// </summary>
    /// <param name="logger">Logger instance for recording display detection events.</param>
    public DisplayInfoService(ILogger<DisplayInfoService> logger)
    {
        _logger = logger;
        // The snapshot is built before subscribing, so GetDisplayInfo never sees a null cache once
        // the constructor returns.
        _cachedInfo = BuildDisplayInfo();
        LogDisplayInfo(_cachedInfo);
        // SystemEvents keeps a reference to this handler until Dispose removes it, so an
        // undisposed instance stays alive and keeps refreshing.
        SystemEvents.DisplaySettingsChanged += OnSystemDisplaySettingsChanged;
    }

    /// <summary>
    /// Gets a snapshot of the current display configuration including all monitors.
    /// </summary>
    /// <returns>Complete <see cref="DisplayInfo"/> describing the current monitor topology.</returns>
    public DisplayInfo GetDisplayInfo() => _cachedInfo!;

    /// <summary>
    /// Re-enumerates monitors and refreshes the cached display information.
    /// </summary>
    public void Refresh()
    {
        _cachedInfo = BuildDisplayInfo();
        LogDisplayInfo(_cachedInfo);
        // Subscribers get the new snapshot only after the cache is replaced, so a handler calling
        // GetDisplayInfo sees the same data.
        DisplayChanged?.Invoke(this, _cachedInfo);
    }

    /// <summary>
    /// Checks whether a window of the given dimensions fits within the specified monitor's working area.
    /// </summary>
    /// <param name="windowWidth">The window width to check.</param>
    /// <param name="windowHeight">The window height to check.</param>
    /// <param name="monitorIndex">Zero-based monitor index; defaults to primary monitor.</param>
    /// <returns><c>true</c> if the window fits within the monitor's safe area; otherwise <c>false</c>.</returns>
    public bool WouldFit(int windowWidth, int windowHeight, int monitorIndex = 0)
    {
        var monitor = GetMonitorByIndex(monitorIndex);
        if (monitor == null)
        {
            return true;
        }

        // The height test keeps 40 units back from the working area, matching ClampToFit. For
        // example, a working height of 1040 accepts windows up to 1000 tall.
        return windowWidth <= monitor.EffectiveWorkingAreaWidth &&
               windowHeight <= monitor.EffectiveWorkingAreaHeight - 40;
    }

    /// <summary>
    /// Clamps the requested window dimensions to fit within the specified monitor's working area.
    /// </summary>
    /// <param name="windowWidth">The desired window width.</param>
    /// <param name="windowHeight">The desired window height.</param>
    /// <param name="monitorIndex">Zero-based monitor index; defaults to primary monitor.</param>
    /// <returns>A tuple of the clamped width and height that fit within the monitor.</returns>
    public (int width, int height) ClampToFit(int windowWidth, int windowHeight, int monitorIndex = 0)
    {
        var monitor = GetMonitorByIndex(monitorIndex);
        if (monitor == null)
        {
            return (windowWidth, windowHeight);
        }

        var safeWidth = monitor.EffectiveWorkingAreaWidth;
        // Uses the same 40-unit height reserve as WouldFit, so a clamped size always passes
        // WouldFit for the same monitor. Width gets no reserve.
        var safeHeight = monitor.EffectiveWorkingAreaHeight - 40;

        // Only shrinks the size and never enlarges it. A 1200x1100 request on a 1920x1040 working
        // area becomes 1200x1000.
        return (Math.Min(windowWidth, safeWidth), Math.Min(windowHeight, safeHeight));
    }

    private MonitorInfo? GetMonitorByIndex(int index)
    {
        // An out-of-range index falls back to the snapshot's PrimaryMonitor rather than throwing.
        // The caller receives null if that is unset.
        if (index < 0 || index >= _cachedInfo!.Monitors.Count)
        {
            return _cachedInfo.PrimaryMonitor;
        }

        return _cachedInfo.Monitors[index];
    }

    private void OnSystemDisplaySettingsChanged(object? sender, EventArgs e)
    {
        // SystemEvents raises this on its own thread. When a WPF application exists, the refresh
        // is queued to its UI thread so that DisplayChanged handlers run there. Without an
        // application, the refresh runs inline on the raising thread.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(Refresh);
        }
        else
        {
            Refresh();
        }
    }

    /// <summary>
    /// Collects every monitor through Win32, classifies each one against the primary monitor, then
    /// orders the list with the primary first.
    /// </summary>
    private DisplayInfo BuildDisplayInfo()
    {
        var monitors = new List<MonitorInfo>();
        MonitorInfo? primaryMonitor = null;

        // The callback runs synchronously during this call, so the captured locals are complete
        // when it returns.
        EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (hMonitor, hdcMonitor, lprcMonitor, dwData) =>
        {
            var monitorInfoEx = new MONITORINFOEX();
            // cbSize must be set to the extended struct's size, or GetMonitorInfo will not fill
            // szDevice.
            monitorInfoEx.cbSize = Marshal.SizeOf(monitorInfoEx);

            if (GetMonitorInfo(hMonitor, ref monitorInfoEx))
            {
                var isPrimary = (monitorInfoEx.dwFlags & MONITORINFOF_PRIMARY) != 0;
                var dpiScaling = GetDpiForMonitor(hMonitor);

                var monitor = new MonitorInfo
                {
                    DeviceName = monitorInfoEx.szDevice.TrimEnd('\0'),
                    IsPrimary = isPrimary,
                    Width = monitorInfoEx.rcMonitor.Right - monitorInfoEx.rcMonitor.Left,
                    Height = monitorInfoEx.rcMonitor.Bottom - monitorInfoEx.rcMonitor.Top,
                    WorkingAreaWidth = monitorInfoEx.rcWork.Right - monitorInfoEx.rcWork.Left,
                    WorkingAreaHeight = monitorInfoEx.rcWork.Bottom - monitorInfoEx.rcWork.Top,
                    X = monitorInfoEx.rcMonitor.Left,
                    Y = monitorInfoEx.rcMonitor.Top,
                    DpiScaling = dpiScaling / 96.0
                };

                monitors.Add(monitor);

                if (isPrimary)
                {
                    primaryMonitor = monitor;
                }
            }

            // Returning true continues the enumeration. A monitor whose info cannot be read is
            // skipped, and the rest are still listed.
            return true;
        }, IntPtr.Zero);

        // Without a primary monitor, Position keeps its default for every monitor.
        if (primaryMonitor != null)
        {
            foreach (var monitor in monitors)
            {
                if (monitor.IsPrimary)
                {
                    monitor.Position = RelativePosition.Primary;
                }
                else if (monitor.X < primaryMonitor.X)
                {
                    monitor.Position = RelativePosition.Left;
                }
                else if (monitor.X >= primaryMonitor.X + primaryMonitor.Width)
                {
                    monitor.Position = RelativePosition.Right;
                }
                else if (monitor.Y < primaryMonitor.Y)
                {
                    monitor.Position = RelativePosition.Above;
                }
                else
                {
                    monitor.Position = RelativePosition.Below;
                }
            }
        }

        // Puts the primary first, then orders the rest left to right, breaking ties top to bottom.
        monitors.Sort(static (a, b) =>
        {
            if (a.IsPrimary) return -1;
            if (b.IsPrimary) return 1;
            var xComparison = a.X.CompareTo(b.X);
            if (xComparison != 0) return xComparison;
            return a.Y.CompareTo(b.Y);
        });

        return new DisplayInfo
        {
            MonitorCount = monitors.Count,
            Monitors = monitors
        };
    }

    private void LogDisplayInfo(DisplayInfo info)
    {
        _logger.LogInformation("Display configuration: {MonitorCount} monitor(s) detected", info.MonitorCount);

        foreach (var monitor in info.Monitors)
        {
            _logger.LogInformation("  {Monitor}", monitor);
        }

        var maxSize = info.SafeMaxWindowSize;
        _logger.LogInformation("  Safe max window size (primary): {Width}x{Height}", maxSize.Width, maxSize.Height);
    }

    private static double GetDpiForMonitor(IntPtr hMonitor)
    {
        try
        {
            // dpiType 0 requests the effective DPI. A zero result or a failed call falls through
            // to the system-wide DPI.
            if (GetDpiForMonitorWin81(hMonitor, 0, out var dpiX, out _) == 0 && dpiX > 0)
            {
                return dpiX;
            }
        }
        catch (EntryPointNotFoundException)
        {
        }

        var desktop = GetDC(IntPtr.Zero);
        try
        {
            // Uses the desktop DC's horizontal logical DPI, which is the same for every monitor.
            // If no DC is available, 96 is assumed, giving a scale of 1.0.
            return desktop != IntPtr.Zero ? GetDeviceCaps(desktop, 88 /* LOGPIXELSX */) : 96.0;
        }
        finally
        {
            if (desktop != IntPtr.Zero)
            {
                // The DC obtained from GetDC must be released, including when GetDeviceCaps
                // throws.
                ReleaseDC(IntPtr.Zero, desktop);
            }
        }
    }

    /// <summary>
    /// Unsubscribes from Windows display setting change notifications.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Dispose is idempotent, so the handler is removed only once.
        _disposed = true;
        SystemEvents.DisplaySettingsChanged -= OnSystemDisplaySettingsChanged;
        GC.SuppressFinalize(this);
    }

    #region Win32 Interop

    private const int MONITORINFOF_PRIMARY = 0x01;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MONITORINFOEX
    {
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public int dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string szDevice;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    private delegate bool MonitorEnumProc(IntPtr hMonitor, IntPtr hdcMonitor, IntPtr lprcMonitor, IntPtr dwData);

    [DllImport("user32.dll")]
    private static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr lprcClip, MonitorEnumProc lpfnEnum, IntPtr dwData);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFOEX lpmi);
    
    [DllImport("shcore.dll", EntryPoint = "GetDpiForMonitor")]
    private static extern int GetDpiForMonitorWin81(IntPtr hMonitor, int dpiType, out uint dpiX, out uint dpiY);

    [DllImport("user32.dll")]
    private static extern IntPtr GetDC(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

    [DllImport("gdi32.dll")]
    private static extern int GetDeviceCaps(IntPtr hdc, int index);

    #endregion
}
