using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace AlveTro.Training.Player;

/// <summary>
/// Keeps a training window usable while the program shows a modal dialog. ShowDialog disables
/// every other window on its thread, the training window included, so while a dialog is up the
/// survivor enables the window again and, while KeepOnTop is on, keeps it above the dialog.
/// Every tick it also lets the window step out of the way of what covers it.
/// </summary>
public sealed class ModalSurvivor : IDisposable
{
    static readonly IntPtr HwndTopmost = new(-1);
    const uint SwpNoSize = 0x1, SwpNoMove = 0x2, SwpNoActivate = 0x10;

    [DllImport("user32.dll")]
    static extern bool EnableWindow(IntPtr hWnd, bool enable);

    [DllImport("user32.dll")]
    static extern bool IsWindowEnabled(IntPtr hWnd);

    [DllImport("user32.dll")]
    static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint flags);

    readonly Window _window;
    readonly Action _avoid;
    readonly DispatcherTimer _timer;
    bool _disposed;

    public ModalSurvivor(Window window, Action avoid)
    {
        _window = window;
        _avoid = avoid;
        // Dialogs and windows come and go without telling this window, so it looks four times a
        // second, at a priority below input and rendering.
        _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(250), DispatcherPriority.Background, (_, _) => Check(), window.Dispatcher);
        _timer.Start();
    }

    /// <summary>Whether the window is held above a modal dialog; off while the program is in the background.</summary>
    public bool KeepOnTop { get; set; } = true;

    void Check()
    {
        if (_disposed || !_window.IsVisible) return;

        var hwnd = new WindowInteropHelper(_window).Handle;
        if (hwnd != IntPtr.Zero && ComponentDispatcher.IsThreadModal)
        {
            if (!IsWindowEnabled(hwnd)) EnableWindow(hwnd, true);
            if (KeepOnTop) SetWindowPos(hwnd, HwndTopmost, 0, 0, 0, 0, SwpNoMove | SwpNoSize | SwpNoActivate);
        }

        _avoid();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _timer.Stop();
    }
}
