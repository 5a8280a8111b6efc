using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using AlveTro.Services.Training;
using AlveTro.Training.Hosting;
using AlveTro.Training.Lessons;

namespace AlveTro.Services.Screenshots;

/// <summary>Whether a step may open the second screen it names.</summary>
public static class ScreenPreviewPolicy
{
    /// <summary>
    /// Why the step cannot open its screen, or null when it can: it must name the command and the
    /// title of the dialog it expects, and the command must be one a lesson may run.
    /// </summary>
    public static string? WhyNotAllowed(LessonOpens opens)
    {
        if (string.IsNullOrWhiteSpace(opens.Command))
            return "it names no command to open the screen";

        if (string.IsNullOrWhiteSpace(opens.Dialog))
            return $"it does not name the dialog '{opens.Command}' is expected to open";

        return LessonWindowPolicy.WhyNotAllowed(opens.Command);
    }
}

/// <summary>Places a lesson's callout on a recorded frame.</summary>
public static class CalloutLocator
{
    /// <summary>
    /// The callout's box in the pixels of a frame taken by <see cref="VisualCapture.SaveScreenFrame"/>
    /// (the main window's rectangle at device resolution, scaled down to <paramref name="height"/>
    /// when taller), or null when the element it points at is not on the window.
    /// </summary>
    public static FrameBox? Resolve(Window mainWindow, ITrainingHost host, LessonCallout callout, int height)
    {
        if (string.IsNullOrWhiteSpace(callout.At) || PresentationSource.FromVisual(mainWindow) is not { } source)
            return null;

        var located = host.Locate(new LessonTarget { Element = callout.At.Trim() });
        if (located is not { } screen)
            return null;

        var window = new Rect(mainWindow.Left, mainWindow.Top, mainWindow.ActualWidth, mainWindow.ActualHeight);
        var visible = Rect.Intersect(window, screen);
        if (visible.IsEmpty || visible.Width <= 0 || visible.Height <= 0)
            return null;

        var toDevice = source.CompositionTarget.TransformToDevice;
        var frameHeight = Math.Round(mainWindow.ActualHeight * toDevice.M22);
        var shrink = height > 0 && frameHeight > height ? height / frameHeight : 1.0;
        var scaleX = toDevice.M11 * shrink;
        var scaleY = toDevice.M22 * shrink;

        return new FrameBox(
            (int)Math.Round((visible.X - window.X) * scaleX),
            (int)Math.Round((visible.Y - window.Y) * scaleY),
            (int)Math.Round(visible.Width * scaleX),
            (int)Math.Round(visible.Height * scaleY));
    }
}

/// <summary>Whether the main window owns its part of the screen, so a frame of it shows only it.</summary>
public static class ScreenOwnership
{
    /// <summary>
    /// Why a frame of the window would not show the window alone, or null when it would: the window
    /// must be shown, not minimised, in front, and the topmost window at its centre and corners.
    /// </summary>
    public static string? WhyNotOwned(Window window)
    {
        if (!window.IsVisible || window.WindowState == WindowState.Minimized)
            return "the main window is not showing";

        var handle = new WindowInteropHelper(window).Handle;
        if (handle == IntPtr.Zero)
            return "the main window has no handle yet";

        var foreground = GetForegroundWindow();
        if (foreground != handle && GetAncestor(foreground, GaRootOwner) != handle)
            return "another window is in front of the main window";

        if (PresentationSource.FromVisual(window) is not { } source)
            return "the main window is not on screen";

        var toDevice = source.CompositionTarget.TransformToDevice;
        var left = window.Left * toDevice.M11;
        var top = window.Top * toDevice.M22;
        var width = window.ActualWidth * toDevice.M11;
        var height = window.ActualHeight * toDevice.M22;
        (double X, double Y)[] probes =
        [
            (left + width / 2, top + height / 2),
            (left + 4, top + 4),
            (left + width - 5, top + 4),
            (left + 4, top + height - 5),
            (left + width - 5, top + height - 5),
        ];

        foreach (var (x, y) in probes)
        {
            var hit = WindowFromPoint(new NativePoint { X = (int)x, Y = (int)y });
            var root = hit == IntPtr.Zero ? IntPtr.Zero : GetAncestor(hit, GaRoot);
            // A window owned by the main window (a dialog the step opened) counts as the main window.
            if (root != handle && (root == IntPtr.Zero || GetAncestor(root, GaRootOwner) != handle))
                return $"something covers the main window at {(int)x},{(int)y}";
        }

        return null;
    }

    private const uint GaRoot = 2;
    private const uint GaRootOwner = 3;

    [StructLayout(LayoutKind.Sequential)]
    private struct NativePoint
    {
        public int X;
        public int Y;
    }

    [DllImport("user32.dll")]
    private static extern IntPtr GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern IntPtr WindowFromPoint(NativePoint point);

    [DllImport("user32.dll")]
    private static extern IntPtr GetAncestor(IntPtr hwnd, uint flags);
}
