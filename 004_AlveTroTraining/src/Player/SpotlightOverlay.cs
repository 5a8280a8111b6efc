using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using AlveTro.Training.Hosting;

namespace AlveTro.Training.Player;

/// <summary>
/// Full-screen click-through overlay for the walkthrough mode. It dims everything outside the
/// lesson's target rectangle and pulses an outline around the target. It is a separate, borderless
/// <see cref="Window"/> that follows the main window (owner + position tether) rather than a child
/// of it, because a WPF <c>Adorner</c> would be clipped to the main window's client area.
///
/// With <see cref="BlocksInput"/> on it stops being click-through and paints a nearly transparent
/// layer over the whole window, so the controls below do not receive input.
/// </summary>
public sealed class SpotlightOverlay : Window
{
  static readonly IntPtr HwndTopmost = new(-1);
  static class Win32
  {
    public const int GwlExStyle = -20;
    public const int WsExTransparent = 0x20;
    public const int WsExLayered = 0x80000;
    public const int WsExNoActivate = 0x08000000;
  }
  /// <summary>Blue accent matching the app's selection/assist highlights.</summary>
  public static readonly Color AccentColor = Color.FromRgb(0x4F, 0xC3, 0xF7);

  // The main window is tethered in device pixels (its DWM frame), so the overlay sizes and
  // positions itself in device pixels too.
  [System.Runtime.InteropServices.DllImport("user32.dll")]
  static extern int GetWindowLong(IntPtr hWnd, int index);

  [System.Runtime.InteropServices.DllImport("user32.dll")]
  static extern int SetWindowLong(IntPtr hWnd, int index, int value);

  [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
  static extern int DwmGetWindowAttribute(IntPtr hwnd, int attribute, out Win32Rect value, int size);

  /// <summary>
  /// The extended frame bounds are the frame as drawn, without the invisible resize borders.
  /// </summary>
  const int DwmwaExtendedFrameBounds = 9;

  [System.Runtime.InteropServices.DllImport("user32.dll")]
  static extern bool SetWindowPos(
    IntPtr hWnd, IntPtr hWndInsertAfter,
    int x, int y, int cx, int cy, uint flags);

  [System.Runtime.InteropServices.DllImport("user32.dll")]
  static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint flags);

  [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
  static extern bool GetMonitorInfo(IntPtr hMonitor, ref MonitorInfo info);

  const uint MonitorDefaultToNearest = 2;
  const uint SwpNoZOrder = 0x4, SwpNoActivate = 0x10, SwpNoMove = 0x2, SwpNoSize = 0x1;

  /// <summary>
  /// The main window's visible frame in device pixels. For a maximized window the monitor work
  /// area is used instead of the DWM frame.
  /// </summary>
  Win32Rect? VisibleMainBoundsPx()
  {
    var hwnd = new WindowInteropHelper(_main).Handle;
    if (hwnd == IntPtr.Zero) return null;
    if (_main.WindowState == WindowState.Maximized)
    {
      // GetMonitorInfo needs the struct size filled in before the call.
      var mon = new MonitorInfo { Size = System.Runtime.InteropServices.Marshal.SizeOf<MonitorInfo>() };
      // If the monitor lookup fails, a maximized window falls through to the DWM frame.
      if (GetMonitorInfo(MonitorFromWindow(hwnd, MonitorDefaultToNearest), ref mon))
        return mon.Work;
    }
    // A non-zero HRESULT means no bounds are returned, and Follow then falls back to WPF
    // coordinates.
    return DwmGetWindowAttribute(hwnd, DwmwaExtendedFrameBounds, out var bounds,
      System.Runtime.InteropServices.Marshal.SizeOf<Win32Rect>()) == 0 ? bounds : null;
  }

  /// <summary>
  /// The given window's current monitor work area in device-independent (WPF) pixels, converted
  /// from device pixels with the window's own <see cref="CompositionTarget.TransformFromDevice"/>.
  /// Returns <c>null</c> if the window has no handle, no presentation source, or no monitor record.
  /// </summary>
  public static Rect? WorkAreaDips(Window reference)
  {
    var hwnd = new WindowInteropHelper(reference).Handle;
    if (hwnd == IntPtr.Zero) return null;
    // Ask for the source first so a no-source window short-circuits before any Win32 monitor work.
    if (PresentationSource.FromVisual(reference) is not { } source) return null;
    var mon = new MonitorInfo { Size = System.Runtime.InteropServices.Marshal.SizeOf<MonitorInfo>() };
    if (!GetMonitorInfo(MonitorFromWindow(hwnd, MonitorDefaultToNearest), ref mon))
      return null;
    // dip = device × TransformFromDevice.
    var matrix = source.CompositionTarget.TransformFromDevice;
    // Example: a work area of (0,0)-(2880,1728) px at 150% scaling becomes (0,0)-(1920,1152) DIPs.
    var topLeft = matrix.Transform(new Point(mon.Work.Left, mon.Work.Top));
    var bottomRight = matrix.Transform(new Point(mon.Work.Right, mon.Work.Bottom));
    return new Rect(topLeft, bottomRight);
  }

  readonly Window _main;
  readonly Path _dim;
  readonly Rectangle _outline;
  readonly Rectangle _frame;
  readonly Rectangle _blocker;
  bool _blocksInput;

  /// <summary>
  /// While on, the overlay stops being click-through and paints a nearly transparent layer over
  /// the whole window, behind the spotlight highlight.
  /// </summary>
  public bool BlocksInput
  {
    get => _blocksInput;
    set
    {
      // Setting the same value again skips the trace, the style change and the re-tether.
      if (_blocksInput == value) return;
      _blocksInput = value;
      // Window-level hit testing is off by default. Turning it on together with the 1% blocker
      // makes WPF take the clicks instead of letting them fall through.
      IsHitTestVisible = value;
      _blocker.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
      TrainingSignals.Trace?.Invoke($"overlay blocks input: {value}");
      // WS_EX_TRANSPARENT is evaluated live, so an overlay can start blocking without being hidden and reshown.
      ApplyExStyle();
      Follow();
    }
  }

  /// <summary>
  /// Sets the layered, non-activating window styles, and the transparent (click-through) style
  /// while input is not blocked.
  /// </summary>
  void ApplyExStyle()
  {
    var hwnd = new WindowInteropHelper(this).Handle;
    if (hwnd == IntPtr.Zero) return;
    // Existing extended styles are kept, layered and no-activate are always added, and the
    // transparent bit is cleared so the next line alone decides it. Reading the current style
    // first keeps the bits WPF set for a transparent window.
    var style = (GetWindowLong(hwnd, Win32.GwlExStyle) | Win32.WsExLayered | Win32.WsExNoActivate) & ~Win32.WsExTransparent;
    if (!_blocksInput) style |= Win32.WsExTransparent;
    SetWindowLong(hwnd, Win32.GwlExStyle, style);
  }

  bool _pulses = true;

  /// <summary>
  /// Whether the target outline pulses (<see langword="true"/>, default); when turned off the
  /// outline is shown at full opacity without animation.
  /// </summary>
  public bool PulsesOutline
  {
    get => _pulses;
    init
    {
      _pulses = value;
      if (!value)
      {
        // Object initializers run after the constructor, which has already started the pulse.
        // Clearing the animation is what lets the fixed opacity of 1 take effect.
        _outline.BeginAnimation(OpacityProperty, null);
        _outline.Opacity = 1;
      }
    }
  }

  /// <summary>
  /// Whether everything outside the target is dimmed; when off only the outline and frame are drawn.
  /// </summary>
  public bool DimsOutsideTarget { get; init; } = true;

  public SpotlightOverlay(Window main)
  {
    _main = main;
    WindowStyle = WindowStyle.None;
    // AllowsTransparency is only accepted together with WindowStyle.None, so the style is set
    // first.
    AllowsTransparency = true;
    Background = Brushes.Transparent;
    ShowInTaskbar = false;
    // Showing the overlay must not pull focus away from the main window.
    ShowActivated = false;
    Topmost = true;
    ResizeMode = ResizeMode.NoResize;
    IsHitTestVisible = false;
    // As an owned window it stays above the main window and is hidden along with it.
    Owner = main;

    // Added behind the dim so the outline and frame stay readable over it. Opacity 1% (not fully
    // transparent), so the layer still receives the clicks it blocks.
    _blocker = new Rectangle { Fill = new SolidColorBrush(Color.FromArgb(0x01, 0, 0, 0)), Visibility = Visibility.Collapsed };

    _dim = new Path { Fill = new SolidColorBrush(Color.FromArgb(0x6E, 0, 0, 0)), IsHitTestVisible = false };

    _outline = new Rectangle
    {
      Stroke = new SolidColorBrush(Color.FromRgb(0xE5, 0x39, 0x35)), StrokeThickness = 3,
      RadiusX = 4, RadiusY = 4, IsHitTestVisible = false, Visibility = Visibility.Collapsed
    }; // red "this control" cue

    // A rectangle around the whole main window in the app's accent, toggled independently of the
    // target highlight (<see cref="SetFrame"/>).
    _frame = new Rectangle
    {
      Stroke = new SolidColorBrush(AccentColor), StrokeThickness = 4,
      RadiusX = 6, RadiusY = 6, IsHitTestVisible = false, Visibility = Visibility.Collapsed,
      Effect = new System.Windows.Media.Effects.DropShadowEffect
      {
        Color = AccentColor, BlurRadius = 24, ShadowDepth = 0, Opacity = 0.9
      }
    };

    var canvas = new Canvas();
    // Later children draw on top: the blocker sits at the bottom, then the dim, the outline, and
    // the frame last.
    canvas.Children.Add(_blocker);
    canvas.Children.Add(_dim);
    canvas.Children.Add(_outline);
    canvas.Children.Add(_frame);
    Content = canvas;

    _outline.BeginAnimation(OpacityProperty,
      new DoubleAnimation(1, 0.35, TimeSpan.FromMilliseconds(700)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever });
    _frame.BeginAnimation(OpacityProperty,
      new DoubleAnimation(1, 0.55, TimeSpan.FromMilliseconds(1400)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever });

    // The handle exists only from SourceInitialized on, and ApplyExStyle does nothing before that.
    // A BlocksInput value set earlier is therefore applied here.
    SourceInitialized += (_, _) => ApplyExStyle();
    SizeChanged += (_, _) => Redraw();
    // A per-monitor DPI change re-measures the tether.
    DpiChanged += (_, _) => Dispatcher.BeginInvoke(Follow, System.Windows.Threading.DispatcherPriority.Background);
    // Re-measure periodically while visible, at a low rate.
    _refollow = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
      { Interval = TimeSpan.FromMilliseconds(500) };
    // The timer only acts while visible. Showing the overlay depends on the setters and the
    // main-window events.
    _refollow.Tick += (_, _) => { if (IsVisible) Follow(); };
    _refollow.Start();
    main.LocationChanged += (_, _) => Follow();
    main.SizeChanged += (_, _) => Follow();
    main.StateChanged += (_, _) => Follow();
  }

  System.Windows.Threading.DispatcherTimer _refollow;

  bool _frameVisible;

  /// <summary>
  /// Toggles the "lesson window" frame: when <see langword="true"/> and the overlay is shown, a
  /// rounded rectangle traces the main window's frame. Independent of <see cref="SetTarget"/>.
  /// </summary>
  public void SetFrame(bool visible)
  {
    TrainingSignals.Trace?.Invoke("overlay frame " + (visible ? "on" : "off"));
    _frameVisible = visible;
    _frame.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
    Follow();
  }

  Rect? _target;

  /// <summary>Sets the highlighted rectangle in screen DIPs; <see langword="null"/> clears it.</summary>
  public void SetTarget(Rect? screenRect)
  {
    _target = screenRect;
    Follow();
  }

  /// <summary>
  /// Hides the overlay without losing its target, blocking or frame state.
  /// </summary>
  public bool Suppressed
  {
    get => _suppressed;
    set { _suppressed = value; Follow(); }
  }

  bool WantsToShow => !_suppressed && (_frameVisible || _target is not null);

  /// <summary>Keeps the overlay exactly over the main window while there is something to show.</summary>
  void Follow()
  {
    // A minimized main window or nothing to show hides the overlay. Target, frame and blocking
    // state are kept for later.
    if (_main.WindowState == WindowState.Minimized || !WantsToShow)
    {
      if (IsVisible) Hide();
      return;
    }
    // Show comes first because the window handle is created on the first Show, and the positioning
    // below needs it.
    if (!IsVisible) { Show(); TrainingSignals.Trace?.Invoke($"overlay shown (visible={IsVisible}, hwnd={new WindowInteropHelper(this).Handle != IntPtr.Zero})"); }

    var hwnd = new WindowInteropHelper(this).Handle;
    // Tether in device pixels directly, using the main window's visible bounds.
    if (VisibleMainBoundsPx() is { } bounds && hwnd != IntPtr.Zero)
    {
      // Sizes are clamped to at least 1 px, so a degenerate frame never yields a zero-size window.
      // For example, bounds (100,50)-(1380,770) give 1280x720. The z-order is left alone here and
      // handled by RaiseAbovePopups.
      SetWindowPos(hwnd, IntPtr.Zero, bounds.Left, bounds.Top,
        Math.Max(1, bounds.Right - bounds.Left), Math.Max(1, bounds.Bottom - bounds.Top),
        SwpNoZOrder | SwpNoActivate);
      // While a target is shown, raise the overlay and then every training window above it.
      if (_target is not null) RaiseAbovePopups(hwnd);
      var line = $"overlay px=({bounds.Left},{bounds.Top})-({bounds.Right},{bounds.Bottom}) " +
                 $"main dips=({_main.Left:F0},{_main.Top:F0} {_main.ActualWidth:F0}x{_main.ActualHeight:F0}) " +
                 $"state={_main.WindowState} overlay dips={ActualWidth:F0}x{ActualHeight:F0}";
      // Only changed geometry is traced, so the 500 ms timer does not repeat identical lines.
      if (line != _lastTrace) { _lastTrace = line; TrainingSignals.Trace?.Invoke(line); }
    }
    else
    {
      TrainingSignals.Trace?.Invoke("overlay: no DWM bounds; using WPF bounds");
      Left = _main.Left;
      Top = _main.Top;
      Width = Math.Max(1, _main.ActualWidth);
      Height = Math.Max(1, _main.ActualHeight);
    }

    Redraw();
  }

  string _lastTrace;

  bool _suppressed;

  void RaiseAbovePopups(IntPtr hwnd)
  {
    // The overlay goes to the top of the topmost band first. Each visible TrainingWindow is then
    // moved above it, so those windows stay clickable over the spotlight. Reversing this order
    // would bury them.
    SetWindowPos(hwnd, HwndTopmost, 0, 0, 0, 0, SwpNoMove | SwpNoSize | SwpNoActivate);
    foreach (Window w in Application.Current.Windows)
      if (w is TrainingWindow && w.IsVisible)
      {
        var h = new WindowInteropHelper(w).Handle;
        if (h != IntPtr.Zero)
          SetWindowPos(h, HwndTopmost, 0, 0, 0, 0, SwpNoMove | SwpNoSize | SwpNoActivate);
      }
  }

  /// <summary>Maps a main-window-DIP rectangle into this overlay's own DIP space (device pixels in between).</summary>
  Rect? ToLocal(Rect screenDips)
  {
    var fromMain = PresentationSource.FromVisual(_main);
    var toOverlay = PresentationSource.FromVisual(this);
    if (fromMain == null || toOverlay == null) return null;   // not realized yet — try again next redraw
    // to-device (main DIPs) -> back to DIPs via the overlay matrix.
    var toDevice = fromMain.CompositionTarget.TransformToDevice;
    // Example: with the main window at 150%, a target at (100,200) DIPs becomes (150,300) device
    // pixels. With the overlay origin at (40,60) px, that is (110,240), which is (73.3,160) DIPs
    // at 150% on the overlay's monitor.
    var tl = toDevice.Transform(screenDips.TopLeft);
    var br = toDevice.Transform(screenDips.BottomRight);
    // Subtract the overlay's own device-pixel origin before the overlay-DPI conversion.
    var overlayOrigin = PointToScreen(new Point(0, 0));
    var fromDevice = toOverlay.CompositionTarget.TransformFromDevice;
    return new Rect(
      fromDevice.Transform(new Point(tl.X - overlayOrigin.X, tl.Y - overlayOrigin.Y)),
      fromDevice.Transform(new Point(br.X - overlayOrigin.X, br.Y - overlayOrigin.Y)));
  }

  void Redraw()
  {
    // Before the first layout pass ActualWidth is 0, so the size set in Follow is used instead.
    var w = ActualWidth > 0 ? ActualWidth : Width;
    var h = ActualHeight > 0 ? ActualHeight : Height;
    var whole = new Rect(0, 0, w, h);
    _blocker.Width = Math.Max(1, w);
    _blocker.Height = Math.Max(1, h);

    // A small inset keeps the frame's border fully inside the window.
    _frame.Width = Math.Max(1, w - 8);
    _frame.Height = Math.Max(1, h - 8);
    Canvas.SetLeft(_frame, 4);
    Canvas.SetTop(_frame, 4);

    // A missing target, or a window not realized yet, clears the dim and outline. The next Follow
    // or timer tick retries.
    if (_target is not Rect rect || ToLocal(rect) is not Rect local)
    {
      _dim.Data = null;
      _outline.Visibility = Visibility.Collapsed;
      return;
    }

    // This grows each side by 4, so a 100x30 control gets a 108x38 highlight.
    local.Inflate(4, 4);                  // a little breathing room around the control
    // The dim is the whole window minus a hole with the same 4 px corner radius as the outline.
    _dim.Data = DimsOutsideTarget
      ? new CombinedGeometry(GeometryCombineMode.Exclude, new RectangleGeometry(whole),
          new RectangleGeometry(local, 4, 4))
      : null;
    _outline.Width = local.Width;
    _outline.Height = local.Height;
    Canvas.SetLeft(_outline, local.Left);
    Canvas.SetTop(_outline, local.Top);
    _outline.Visibility = Visibility.Visible;
  }

  /// <summary>A window frame or monitor area in device pixels.</summary>
  [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
  struct Win32Rect { public int Left, Top, Right, Bottom; }

  /// <summary>
  /// A monitor's full rectangle and work area (the latter excludes the taskbar and app bars).
  /// </summary>
  [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
  struct MonitorInfo
  {
    public int Size;
    public Win32Rect Monitor;
    public Win32Rect Work;
    public uint Flags;
  }
}
