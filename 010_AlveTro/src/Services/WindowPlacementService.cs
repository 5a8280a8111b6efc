using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using AlveTro.Common.Models;
using AlveTro.Common.Services;

namespace AlveTro.Services;

/// <summary>
/// Service for persisting window size and position between sessions.
/// Stores per-window placement data in JSON files in the shared application data folder.
///
/// Windows use absolute coordinates for multi-monitor support. Each monitor occupies
/// a non-overlapping region of a virtual desktop spanning all monitors. A window on
/// monitor 2 at x=2600 (for a 1920-wide monitor 1) is valid if monitor 2 contains x=2600.
/// </summary>
public class WindowPlacementService : IWindowPlacementService
{
    private readonly IDisplayInfoService _displayInfoService;
    private readonly ILogger<WindowPlacementService> _logger;
    private static readonly string ConfigDir = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "LorraBex", "AlveTro");

    public WindowPlacementService(IDisplayInfoService displayInfoService, ILogger<WindowPlacementService> logger)
    {
        _displayInfoService = displayInfoService;
        _logger = logger;
    }

    /// <summary>
    /// Saves the current window placement for the specified window.
    /// The placement includes position, size, monitor, theme, and maximized state.
    /// </summary>
    /// <param name="windowKey">Unique identifier for the window (e.g., "MainWindow", "SettingsWindow").</param>
    /// <param name="placement">The placement data to save.</param>
    public Task SavePlacementAsync(string windowKey, WindowSizeAndPosition placement)
    {
        // Any failure, including an I/O error, is logged and not rethrown, so a failed save never
        // interrupts the caller.
        try
        {
            // Determine which monitor this placement is on
            var displayInfo = _displayInfoService.GetDisplayInfo();
            var monitorIndex = placement.GetCurrentMonitorIndex(displayInfo);
            // ScreenIndex and the device name are overwritten only when the index is in range.
            // Otherwise the values already on the placement are saved unchanged.
            if (monitorIndex >= 0 && monitorIndex < displayInfo.Monitors.Count)
            {
                placement.ScreenIndex = monitorIndex;
                placement.MonitorDeviceName = displayInfo.Monitors[monitorIndex].DeviceName;
            }

            // Save directly as a standalone file to avoid overwriting other UserSettings fields
            SavePlacementToFile(windowKey, placement);

            _logger.LogDebug("Saved window placement for {WindowKey}: {Left},{Top} {Width}x{Height} on monitor {Index}",
                windowKey, placement.Left, placement.Top, placement.Width, placement.Height, placement.ScreenIndex);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to save window placement for {WindowKey}", windowKey);
        }

        // The work is done synchronously, so the task returned is already complete.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Loads the saved window placement for the specified window.
    /// Returns null if no placement was saved, or if the saved placement is invalid
    /// for the current display configuration.
    /// </summary>
    /// <param name="windowKey">Unique identifier for the window.</param>
    public Task<WindowSizeAndPosition?> LoadPlacementAsync(string windowKey)
    {
        try
        {
            var placement = LoadPlacementFromFile(windowKey);
            if (placement == null)
            {
                _logger.LogDebug("No saved placement found for {WindowKey}", windowKey);
                return Task.FromResult<WindowSizeAndPosition?>(null);
            }

            // Validate the placement is still useful
            var displayInfo = _displayInfoService.GetDisplayInfo();
            // A placement that no longer fits the current monitors returns null, the same result
            // as having no placement, so the caller falls back to its default position.
            if (!placement.IsValidForDisplay(displayInfo))
            {
                _logger.LogInformation(
                    "Saved placement for {WindowKey} at ({Left},{Top}) is no longer valid for current display config — resetting to default",
                    windowKey, placement.Left, placement.Top);
                return Task.FromResult<WindowSizeAndPosition?>(null);
            }

            _logger.LogDebug("Restored window placement for {WindowKey}: {Left},{Top} {Width}x{Height} on monitor {Index}",
                windowKey, placement.Left, placement.Top, placement.Width, placement.Height, placement.ScreenIndex);

            return Task.FromResult<WindowSizeAndPosition?>(placement);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load window placement for {WindowKey}", windowKey);
            return Task.FromResult<WindowSizeAndPosition?>(null);
        }
    }

    /// <summary>
    /// Calculates the center position for a window on the given monitor.
    /// </summary>
    /// <param name="windowWidth">Width of the window (in DIPs).</param>
    /// <param name="windowHeight">Height of the window (in DIPs).</param>
    /// <param name="monitorIndex">Target monitor index (0 = primary).</param>
    /// <returns>Left and top coordinates for centered positioning.</returns>
    public (double x, double y) GetCenteredPosition(double windowWidth, double windowHeight, int monitorIndex = 0)
    {
        var displayInfo = _displayInfoService.GetDisplayInfo();
        var monitor = monitorIndex >= 0 && monitorIndex < displayInfo.Monitors.Count
            ? displayInfo.Monitors[monitorIndex]
            : displayInfo.PrimaryMonitor;

        // Reached when the index is out of range and there is no primary monitor.
        if (monitor == null)
            return (0, 0);

        // Convert from physical pixels to WPF DIPs using per-monitor DPI scaling
        var scale = monitor.DpiScaling > 0 ? monitor.DpiScaling : 1.0;
        // Only the monitor origin and work-area size are divided by the scale. The window size is
        // already in DIPs. Example: with X=1920, scale 1.25, work width 2560 and window 1000, left
        // = 1536 + (2048 - 1000)/2 = 2060.
        var left = (monitor.X / scale) + ((monitor.WorkingAreaWidth / scale) - windowWidth) / 2;
        var top = (monitor.Y / scale) + ((monitor.WorkingAreaHeight / scale) - windowHeight) / 2;

        return (left, top);
    }

    /// <summary>
    /// Gets the monitor index where the last MainWindow was displayed.
    /// </summary>
    public int GetLastMainWindowMonitorIndex()
    {
        var placement = LoadPlacementFromFile("MainWindow");
        // Falls back to the primary monitor (0) when there is no saved file. This call is not
        // wrapped in try/catch, so read and JSON errors reach the caller.
        return placement?.ScreenIndex ?? 0;
    }

    #region Native Win32 interop for splash screen positioning

    /// <summary>
    /// Calculates the splash screen position on the correct monitor.
    /// Uses the saved monitor preference to position before the WPF window is created,
    /// avoiding the flash of the window appearing on the wrong monitor.
    /// </summary>
    /// <param name="windowWidth">Splash window width in DIPs.</param>
    /// <param name="windowHeight">Splash window height in DIPs.</param>
    /// <returns>Left and top position in DIPs.</returns>
    public static (double Left, double Top) GetSplashScreenPosition(double windowWidth, double windowHeight)
    {
        try
        {
            var screens = GetScreenBounds();

            // Returns NaN instead of throwing, like the failure path below.
            if (screens.Count == 0)
                return (double.NaN, double.NaN);

            // Get local DPI scaling factor (physical pixels → WPF DIPs)
            var scale = GetSystemDpiScale();
            var monitorIndex = 0;

            // Read last main window placement to determine target monitor
            var configDir = ConfigDir;
            // This must match GetPlacementFilePath("MainWindow"). That method lower-cases the key,
            // so it produces this same name.
            var placementFile = System.IO.Path.Combine(configDir, "last-mainwindow-placement.json");

            if (System.IO.File.Exists(placementFile))
            {
                var json = System.IO.File.ReadAllText(placementFile);
                var wsp = Newtonsoft.Json.JsonConvert.DeserializeObject<WindowSizeAndPosition>(json);
                if (wsp != null)
                {
                    monitorIndex = wsp.ScreenIndex;
                }
            }

            // Fall back to primary monitor if saved index is out of range
            if (monitorIndex < 0 || monitorIndex >= screens.Count)
                monitorIndex = 0;

            // At 150% scaling (scale 1.5), a work area at X=2880 that is 2880 wide maps to left
            // 1920 and width 1920 in DIPs. A 600-DIP splash then lands at 1920 + 660 = 2580.
            var targetBounds = screens[monitorIndex];
            var left = targetBounds.X / scale;
            var top = targetBounds.Y / scale;
            var width = targetBounds.Width / scale;
            var height = targetBounds.Height / scale;

            // Center the splash window on the target monitor
            var posLeft = left + (width - windowWidth) / 2;
            var posTop = top + (height - windowHeight) / 2;

            return (posLeft, posTop);
        }
        catch
        {
            // NaN tells the caller that no position is known. An unreadable file, bad JSON or a
            // native call failure all end here instead of stopping start-up.
            return (double.NaN, double.NaN);
        }
    }

    /// <summary>
    /// Gets the system DPI scaling factor by querying
    /// the current LogPixelsX from the screen device context.
    /// </summary>
    private static double GetSystemDpiScale()
    {
        var hdc = NativeMethods.GetDC(IntPtr.Zero);
        try
        {
            if (hdc != IntPtr.Zero)
            {
                // LogPixelsX = 88, returns the logical pixels per inch
                var logPixelsX = NativeMethods.GetDeviceCaps(hdc, 88);
                if (logPixelsX > 0)
                    return logPixelsX / 96.0;
            }
        }
        finally
        {
            // The DC is released only when it was obtained. Releasing it in finally covers every
            // return path.
            if (hdc != IntPtr.Zero)
                NativeMethods.ReleaseDC(IntPtr.Zero, hdc);
        }

        return 1.0; // 100% DPI (no scaling)
    }

    /// <summary>
    /// Gets the index of the monitor containing the specified point (in physical pixels).
    /// </summary>
    /// <param name="physicalX">X coordinate in physical pixels.</param>
    /// <param name="physicalY">Y coordinate in physical pixels.</param>
    /// <returns>Zero-based monitor index. Returns 0 if point is not on any monitor.</returns>
    public static int GetMonitorIndexAtPoint(double physicalX, double physicalY)
    {
        var screens = GetScreenBounds();
        for (var i = 0; i < screens.Count; i++)
        {
            var (left, top, width, height, _) = screens[i];
            // Half-open test: a point on the shared edge of two side-by-side monitors belongs to
            // the right-hand one, so no point matches two monitors.
            if (physicalX >= left && physicalX < (left + width) &&
                physicalY >= top && physicalY < (top + height))
            {
                return i;
            }
        }

        // Also reached when no monitors were enumerated, so callers always get a usable index.
        return 0; // Not on any monitor? Default to primary
    }

    /// <summary>
    /// Gets the working-area bounds of all connected monitors in physical pixels.
    /// Returns a list of (X, Y, Width, Height, IsPrimary) tuples sorted with
    /// primary monitor first, then left-to-right, top-to-bottom.
    /// </summary>
    private static List<(int X, int Y, int Width, int Height, bool IsPrimary)> GetScreenBounds()
    {
        var screens = new List<(int X, int Y, int Width, int Height, bool IsPrimary)>();

        // The callback runs synchronously for each monitor before EnumDisplayMonitors returns, so
        // the list is complete when the sort starts. A monitor whose GetMonitorInfo call fails is
        // left out, which shifts the indexes of the monitors after it.
        NativeMethods.EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (hMonitor, _, _, _) =>
        {
            var info = new NativeMethods.MONITORINFOEX();
            // cbSize must be set to the size of the extended struct so that szDevice is filled in.
            info.cbSize = System.Runtime.InteropServices.Marshal.SizeOf(info);

            if (NativeMethods.GetMonitorInfo(hMonitor, ref info))
            {
                screens.Add((
                    info.rcWork.Left,
                    info.rcWork.Top,
                    info.rcWork.Right - info.rcWork.Left,
                    info.rcWork.Bottom - info.rcWork.Top,
                    (info.dwFlags & 1) != 0)); // MONITORINFOF_PRIMARY = 1
            }

            return true; // Continue enumeration
        }, IntPtr.Zero);

        // Index 0 is the primary monitor after this sort, which is what the fallbacks to index 0
        // rely on. Non-primary monitors order by X and then Y, so a monitor at (1920,0) comes
        // before one at (1920,1080).
        screens.Sort((a, b) =>
        {
            // Primary monitor always first
            if (a.IsPrimary && !b.IsPrimary) return -1;
            if (!a.IsPrimary && b.IsPrimary) return 1;

            var xCmp = a.X.CompareTo(b.X);
            return xCmp != 0 ? xCmp : a.Y.CompareTo(b.Y);
        });

        return screens;
    }

    /// <summary>
    /// Win32 native interop for monitor enumeration and DPI queries.
    /// </summary>
    private static class NativeMethods
    {
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        public static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr lprcClip,
            MonitorEnumProc lpfnEnum, IntPtr dwData);

        [System.Runtime.InteropServices.DllImport("user32.dll",
            CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        public static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFOEX lpmi);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        public static extern IntPtr GetDC(IntPtr hWnd);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        public static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        public static extern int GetDeviceCaps(IntPtr hdc, int index);

        public delegate bool MonitorEnumProc(IntPtr hMonitor, IntPtr hdcMonitor,
            IntPtr lprcMonitor, IntPtr dwData);

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential,
            CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        public struct MONITORINFOEX
        {
            public int cbSize;
            public RECT rcMonitor;
            public RECT rcWork;
            public int dwFlags;

            [System.Runtime.InteropServices.MarshalAs(
                System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 32)]
            public string szDevice;
        }

        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }
    }

    #endregion

    #region File-based persistence (lightweight alternative to UserSettings)

    private static string GetPlacementFilePath(string windowKey)
    {
        // The key is lower-cased, so keys that differ only in case share one file.
        return System.IO.Path.Combine(ConfigDir, $"last-{windowKey.ToLowerInvariant()}-placement.json");
    }

    private static void SavePlacementToFile(string windowKey, WindowSizeAndPosition placement)
    {
        if (!System.IO.Directory.Exists(ConfigDir))
            System.IO.Directory.CreateDirectory(ConfigDir);

        var json = Newtonsoft.Json.JsonConvert.SerializeObject(placement);
        // Overwrites any earlier placement for this window. Each window has its own file, so other
        // windows' files are not touched.
        System.IO.File.WriteAllText(GetPlacementFilePath(windowKey), json);
    }

    private static WindowSizeAndPosition? LoadPlacementFromFile(string windowKey)
    {
        var filePath = GetPlacementFilePath(windowKey);
        if (!System.IO.File.Exists(filePath))
            return null;

        var json = System.IO.File.ReadAllText(filePath);
        // This can return null when the file holds JSON null.
        return Newtonsoft.Json.JsonConvert.DeserializeObject<WindowSizeAndPosition>(json);
    }

    #endregion
}
