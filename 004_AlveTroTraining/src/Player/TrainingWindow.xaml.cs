using System;
using AlveTro.Training.Hosting;
using AlveTro.Training.Lessons;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Path = System.Windows.Shapes.Path;
using System.Collections.Generic;

namespace AlveTro.Training.Player;

/// <summary>
/// ONE floating panel, two faces, so the window and its tail can never
/// disagree.
///  - LIBRARY: browse and start lessons.
///  - CALLOUT: the current step, beside what it teaches, its tail on the
///    edge facing it.
/// The tail is a Path drawn in the 14-DIP margin around the panel body; the
/// header is the drag handle.
/// </summary>
public partial class TrainingWindow : Window
{
	const double Gap = 18, Shadow = 14;       // reach past the panel; room around it for the offset shadow
	static readonly Size LibraryDefault = new(820, 560);
	static readonly Size CalloutSize = new(400, 300);  // its MINIMUM; FitCalloutToContent grows it to fit the words

	readonly TrainingWindowViewModel _viewModel;
	readonly SpotlightOverlay _overlay;
	readonly Window _main;
	readonly TrainingLayoutStore _layoutStore;
	readonly ModalSurvivor _survivor;
	TrainingPlayerViewModel? _hookedPlayer;
	Rect? _target;
	Rect _libraryRect;
	bool _libraryUserPlaced, _calloutUserPlaced;
	bool _calloutPlaced;                         // PlaceCallout has run: grow in place, do not re-place
	double _calloutHeight;                       // the height FitCalloutToContent last fitted to
	bool _movedAside, _loaded, _wasCallout;

	const int GwlExStyle = -20, WsExNoActivate = 0x08000000;


	public void SetOnTop(bool onTop)
	{
		_survivor.KeepOnTop = onTop;
		Topmost = onTop;
	}

	[DllImport("user32.dll")]
	static extern int GetWindowLong(nint hWnd, int index);

	[DllImport("user32.dll")]
	static extern int SetWindowLong(nint hWnd, int index, int value);

	public TrainingWindow(
		TrainingWindowViewModel viewModel,
		Window mainWindow,
		SpotlightOverlay overlay,
		TrainingLayoutStore layoutStore)
	{
		_viewModel = viewModel;
		_main = mainWindow;
		_overlay = overlay;
		_layoutStore = layoutStore;
		_calloutHeight = CalloutSize.Height;
		InitializeComponent();

		DataContext = viewModel;
		Owner = mainWindow;

		viewModel.PropertyChanged += OnViewModelChanged;
		HookPlayer(viewModel.Player);

		// A CALLOUT must never take the keyboard away from the thing being taught.
		_survivor = new ModalSurvivor(this, AvoidDialogs);
		SourceInitialized += (_, _) => ApplyActivationStyle();
		Loaded += (_, _) => ApplyInitialLayout();
		mainWindow.LocationChanged += OnMainMoved;
		mainWindow.SizeChanged += OnMainMoved;
		Closed += (_, _) =>
		{
			// Stop watching the main window and the player, so a closed panel leaves nothing behind.
			_survivor.Dispose();
			mainWindow.LocationChanged -= OnMainMoved;
			mainWindow.SizeChanged -= OnMainMoved;
			viewModel.PropertyChanged -= OnViewModelChanged;
			HookPlayer(null);
			_overlay.SetTarget(null);
		};
	}

	void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
	{
		switch (e.PropertyName)
		{
			case nameof(TrainingWindowViewModel.Player):
				HookPlayer(_viewModel.Player);
				_calloutUserPlaced = false;          // a new step starts where it decides
				ApplyActivationStyle();
				return;
			case nameof(TrainingWindowViewModel.IsLibraryOpen):
			case nameof(TrainingWindowViewModel.IsCallout):
				// Before Loaded the saved layout is not read yet; ApplyInitialLayout calls
				// ApplyMode itself.
				if (_loaded) ApplyMode();
				ApplyActivationStyle();
				return;
		}
	}

	void ApplyActivationStyle()
	{
		var hwnd = new WindowInteropHelper(this).Handle;
		// Before SourceInitialized there is no handle; the SourceInitialized handler applies the
		// style once it exists.
		if (hwnd == IntPtr.Zero) return;
		// A callout is no-activate unless the player is editing; the library face always activates
		// normally. Clearing the flag as well as setting it lets a switch back to the library, or
		// into editing, take focus again.
		bool noActivate = _viewModel.IsCallout && !(_viewModel.Player is { IsEditing: true });
		var ex = GetWindowLong(hwnd, GwlExStyle);
		var next = noActivate ? ex | WsExNoActivate : ex & ~WsExNoActivate;
		// The style is written only when it differs, so repeated calls cost one read.
		if (next != ex) SetWindowLong(hwnd, GwlExStyle, next);
	}

	void HookPlayer(TrainingPlayerViewModel? player)
	{
		// Hooking the same player twice would subscribe its events twice, so an unchanged player
		// is a no-op.
		if (ReferenceEquals(_hookedPlayer, player)) return;
		if (_hookedPlayer != null) _hookedPlayer.TargetChanged -= OnTargetChanged;
		if (_hookedPlayer != null) _hookedPlayer.PropertyChanged -= OnPlayerChanged;
		_hookedPlayer = player;
		// A new player's target is unknown until it raises TargetChanged, so the old one is
		// forgotten.
		_target = null;
		if (player != null)
		{
			player.TargetChanged += OnTargetChanged;
			player.PropertyChanged += OnPlayerChanged;
			return;
		}
		// With no player there is nothing to spotlight, so the overlay is cleared.
		_overlay.SetTarget(null);
	}

	/// <summary>
	/// The callout's height follows what is IN it: a new step, a new
	/// transcript or a change of editing refits it once layout has run.
	/// </summary>
	void OnPlayerChanged(object? sender, PropertyChangedEventArgs e)
	{
		if (e.PropertyName == nameof(TrainingPlayerViewModel.IsEditing))
		{
			ApplyActivationStyle();
			// A step answered by typing needs the keyboard: while the player is editing, the
			// window may take focus again, and it is handed it.
			var p = _viewModel.Player;
			if (p is { IsEditing: true }) Activate();
			// Posted at Loaded priority so the fit measures the panel after the new content has
			// been laid out.
			Dispatcher.InvokeAsync(FitCalloutToContent, System.Windows.Threading.DispatcherPriority.Loaded);
			return;
		}
		if (e.PropertyName is nameof(TrainingPlayerViewModel.StepNumber) or nameof(TrainingPlayerViewModel.Transcript))
			Dispatcher.InvokeAsync(FitCalloutToContent, System.Windows.Threading.DispatcherPriority.Loaded);
	}

	void FitCalloutToContent()
	{
		if (!_loaded || !_viewModel.IsCallout || _viewModel.Player == null) return;
		// The height the panel WANTS, with whatever reach the tail needs added. Measured at the
		// width the panel actually HAS, so the words wrap as they do there.
		var reach = Math.Max(0, ActualHeight - CalloutPanel.ActualHeight);
		// When layout has not yet given the panel a width, fall back to the callout width less the
		// 14-DIP body margin on both sides and the panel's 16-DIP margin on both sides (400 - 28 -
		// 32 = 344).
		var width = CalloutPanel.ActualWidth > 0 ? CalloutPanel.ActualWidth : CalloutSize.Width - 28 - 32;
		CalloutPanel.Measure(new Size(width, double.PositiveInfinity));
		// The extra 8 DIPs leave a little space under the last wrapped line.
		var wanted = CalloutPanel.DesiredSize.Height + reach + 8;
		// Never taller than most of the working screen.
		var ceiling = WorkArea.Height * 0.66;
		// Clamp between the minimum height and two thirds of the work area; on a work area shorter
		// than the minimum the ceiling is raised to the minimum so the clamp bounds never cross.
		// Example: on a 1040-DIP work area the ceiling is about 686, so wanted 900 fits at 686 and
		// wanted 250 fits at 300.
		var fit = Math.Clamp(wanted, CalloutSize.Height, Math.Max(CalloutSize.Height, ceiling));
		// A change under 2 DIPs is ignored, so layout rounding cannot make the callout refit and
		// re-place itself repeatedly.
		if (Math.Abs(fit - _calloutHeight) < 2) return;
		_calloutHeight = fit;
		// The window is re-placed exactly as for a new target.
		if (!AnyPopupOpen()) { PlaceCallout(); return; }
		// A popup is open: only resize, so the callout does not slide away from the step.
		Height = fit;
	}

	void OnTargetChanged(Rect? rect)
	{
		// Posted, because the player raises this from inside its own call.
		Dispatcher.InvokeAsync(() =>
		{
			_overlay.SetTarget(rect);
			// A move is any change of target except one where all four of X, Y, Width and Height
			// stay within 2 DIPs, so a null to non-null change always counts as a move.
			var moved = rect != _target && !(rect is { } n && _target is { } o
				&& Math.Abs(n.X - o.X) < 2 && Math.Abs(n.Y - o.Y) < 2
				&& Math.Abs(n.Width - o.Width) < 2 && Math.Abs(n.Height - o.Height) < 2);
			// A target that lies inside this window is left alone: the window must not be
			// re-placed by its own motion.
			if (rect is { } r && new Rect(Left, Top, Width, Height).Contains(r)) return;
			_target = rect;
			if (moved) _calloutUserPlaced = false;   // new step: let the panel decide its own place
			// Jitter under two DIPs is not a move, so it never re-places the callout.
			if (moved && _loaded && _viewModel.IsCallout && !AnyPopupOpen()) PlaceCallout();
		});
	}

	Rect WorkArea => SpotlightOverlay.WorkAreaDips(_main) ?? SystemParameters.WorkArea;

	void ApplyInitialLayout()
	{
		var saved = _layoutStore.Load();
		var work = WorkArea;
		var size = new Size(saved.Width ?? LibraryDefault.Width, saved.Height ?? LibraryDefault.Height);
		_libraryRect = saved.HasPosition
			? TrainingLayoutStore.Clamp(new Rect(saved.Left!.Value, saved.Top!.Value, size.Width, size.Height), work)
			: TrainingLayoutStore.Centre(size, work);
		_libraryUserPlaced = saved.HasPosition;
		_loaded = true;
		TrainingSignals.Trace?.Invoke($"training window work=({work.Left:F0},{work.Top:F0} {work.Width:F0}x{work.Height:F0}) remembered={saved.HasPosition}");
		ApplyMode();
	}

	void ApplyMode()
	{
		// Confirm what the screen actually shows, by reading the window back.
		Dispatcher.InvokeAsync(() => TrainingSignals.Trace?.Invoke(
			$"training window at ({Left:F0},{Top:F0}) {Width:F0}x{Height:F0} mode={(_viewModel.IsCallout ? "callout" : "library")} tail={Tail.Visibility == Visibility.Visible}"),
			System.Windows.Threading.DispatcherPriority.Background);

		if (_viewModel.IsCallout)
		{
			if (!_wasCallout)
			{
				// Where the user left the library IS where the next library opens.
				_libraryRect = new Rect(Left, Top, Width, Height);
				_wasCallout = true;
				_calloutUserPlaced = false;
				_calloutPlaced = false;
			}
			PlaceCallout();
			return;
		}
		_wasCallout = false;
		Tail.Visibility = Visibility.Collapsed;
		Apply(TrainingLayoutStore.Clamp(_libraryRect, WorkArea));
	}

	void Apply(Rect rect)
	{
		Left = rect.Left;
		Top = rect.Top;
		Width = Math.Max(MinWidth, rect.Width);
		Height = Math.Max(MinHeight, rect.Height);
	}

	enum Side { Left, Right, Top, Bottom }

	/// <summary>
	/// Put the callout where it can see what it teaches: beside the target,
	/// its tail pointing at it, on the first side that fits on screen and is
	/// covered by nothing. When every side is covered, the least-covered one
	/// is slid clear without a tail. Once the user has dragged it, it stays
	/// where they put it until the next step.
	/// </summary>
	void PlaceCallout()
	{
		var work = WorkArea;
		var w = CalloutSize.Width;
		var h = _calloutHeight;

		var blockers = Obstacles().ToList();   // every other visible window and open popup

		// Until the user drags it: beside the target, the tail pointing at the middle of it.
		if (_calloutUserPlaced || _target is not { } t)
		{
			Tail.Visibility = Visibility.Collapsed;
			// Once placed, a callout without a target, or one the user dragged, keeps its current
			// place; the first time it is centred on where the library was.
			var fit = _calloutPlaced
				? new Rect(Left, Top, w, h)
				: new Rect(_libraryRect.Left + (_libraryRect.Width - w) / 2,
						   _libraryRect.Top + (_libraryRect.Height - h) / 2, w, h);
			Apply(SlideClear(TrainingLayoutStore.Clamp(fit, work), blockers, work));
			_calloutPlaced = true;
			return;
		}
		// Set before any branch below returns, so later refits grow in place.
		_calloutPlaced = true;
		{

			var cx = t.X + t.Width / 2;
			var cy = t.Y + t.Height / 2;

			// A menu step: no tail, the callout parked at the right edge, level with the menu.
			if (_viewModel.Player?.Current?.Target is { Kind: LessonTargetKind.Menu })
			{
				Tail.Visibility = Visibility.Collapsed;
				Apply(SlideClear(TrainingLayoutStore.Clamp(new Rect(work.Right - w - 8, t.Y, w, h), work), blockers, work));
				return;
			}

			// Right of the target first, then left, below and above.
			var right = new Rect(t.Right + Gap - Shadow, cy - h / 2, w, h);
			var left = new Rect(t.Left - Gap - w + Shadow, cy - h / 2, w, h);
			var below = new Rect(cx - w / 2, t.Bottom + Gap - Shadow, w, h);
			var above = new Rect(cx - w / 2, t.Top - Gap - h + Shadow, w, h);

			// Every candidate, laid out, scored by how much of it is covered. The side named is
			// the panel edge the tail sits on.
			var candidates = new (Rect Rect, Side Side)[]
			{
				(right, Side.Left),       // tail points left at the target
				(left, Side.Right),       // tail points right at the target
				(below, Side.Top),        // tail reaches up
				(above, Side.Bottom),     // tail reaches down
			};
			(Rect Rect, Side Side, double Overlap)? best = null;

			foreach (var (rect, side) in candidates)
			{
				var clamped = TrainingLayoutStore.Clamp(rect, work);
				// A side is refused when clamping had to shift it across the axis that faces the
				// target, because the tail would then no longer meet the target; shifting along
				// the other axis is allowed.
				if (side is Side.Left or Side.Right
						? Math.Abs(clamped.X - rect.X) >= 1 : Math.Abs(clamped.Y - rect.Y) >= 1)
					continue;                        // it would have to run off the screen
				if (clamped.IntersectsWith(t)) continue;   // only on tiny work areas
				var covered = blockers.Sum(o => Overlap(clamped, o));
				// The first uncovered side wins in the order right, left, below, above; the tail
				// point is passed relative to the window.
				if (covered == 0) { Apply(clamped); DrawTail(side, cx - clamped.X, cy - clamped.Y); return; }
				// Ties keep the earlier side, so the preferred order also decides among equally
				// covered places.
				if (best == null || covered < best.Value.Overlap) best = (clamped, side, covered);
			}

			// Everywhere has something in it: no tail, the least-covered place slid clear, else the
			// right edge of the work area.
			Tail.Visibility = Visibility.Collapsed;
			if (best != null) { var b = best.Value; Apply(SlideClear(b.Rect, blockers, work)); return; }
			Apply(SlideClear(TrainingLayoutStore.Clamp(new Rect(work.Right - w, work.Top + (work.Height - h) / 2, w, h), work), blockers, work));
		}
	}

	static double Overlap(Rect a, Rect b)
	{
		var i = Rect.Intersect(a, b);
		return i.IsEmpty ? 0 : i.Width * i.Height;
	}

	IEnumerable<Rect> Obstacles() => ObstaclesWithKind().Select(o => o.Rect);

	/// <summary>Whether a popup (a root that is not a window) is open now.</summary>
	bool AnyPopupOpen() => ObstaclesWithKind().Any(o => o.IsMenu);

	/// <summary>
	/// Rectangles this window should not be drawn on, WITH which of them is a
	/// MENU: every visible root an HwndSource on this thread owns. Other
	/// windows (not this one, the main window or the overlay, and not
	/// minimized) count as plain obstacles; any other root, such as a popup,
	/// counts as a menu.
	/// </summary>
	IEnumerable<(Rect Rect, bool IsMenu)> ObstaclesWithKind()
	{
		foreach (var source in PresentationSource.CurrentSources)
		{
			// Only roots on this window's dispatcher are read, since touching another thread's
			// elements would throw.
			if (source is not HwndSource hs || hs.RootVisual is not UIElement root
				|| !ReferenceEquals(root.Dispatcher, Dispatcher))
				continue;                // another thread's root: not ours to read
			if (root is Window rw)
			{
				if (rw.IsVisible && !ReferenceEquals(rw, this) && !ReferenceEquals(rw, _main)
					&& rw is not SpotlightOverlay && rw.WindowState != WindowState.Minimized)
					yield return (new Rect(rw.Left, rw.Top, rw.ActualWidth, rw.ActualHeight), false);
			}
			else if (root.IsVisible && root.RenderSize.Width >= 1 && root.RenderSize.Height >= 1)
			{
				// A popup: its box on screen, converted to DIPs.
				Rect? box = null;
				try
				{
					// PointToScreen gives device pixels; TransformFromDevice turns them back into
					// DIPs to match the window rectangles.
					var inv = hs.CompositionTarget.TransformFromDevice;
					var p0 = inv.Transform(root.PointToScreen(new Point(0, 0)));
					var p1 = inv.Transform(root.PointToScreen(new Point(root.RenderSize.Width, root.RenderSize.Height)));
					box = new Rect(p0, p1);
				}
				catch (InvalidOperationException) { }  // no presentation target, not yet laid out
				if (box is { } b && b.Width > 1 && b.Height > 1)
					yield return (b, true);
			}
		}
	}

	/// <summary>
	/// Slide a callout rectangle off the first obstacle it covers: to the
	/// right of it, the left, below or above, nearest move first, each
	/// clamped back on-screen; the first that covers nothing wins. When none
	/// does, the rectangle stays where it was.
	/// </summary>
	static Rect SlideClear(Rect rect, IReadOnlyList<Rect> obstacles, Rect work)
	{
		var hit = obstacles.FirstOrDefault(o => Overlap(rect, o) > 0, Rect.Empty);
		if (hit.IsEmpty) return rect;   // nothing in the way: where it wanted to be

		var along = new[]
		{
			(new Rect(hit.Right + 12, rect.Y, rect.Width, rect.Height), hit.Right + 12 - rect.X),
			(new Rect(hit.Left - 12 - rect.Width, rect.Y, rect.Width, rect.Height), rect.X - (hit.Left - 12 - rect.Width)),
			(new Rect(rect.X, hit.Bottom + 12, rect.Width, rect.Height), hit.Bottom + 12 - rect.Y),
			(new Rect(rect.X, hit.Top - 12 - rect.Height, rect.Width, rect.Height), rect.Y - (hit.Top - 12 - rect.Height)),
		};
		// Moves are tried from the shortest distance up, so the callout shifts as little as it
		// can.
		foreach (var (moved, _) in along.OrderBy(m => Math.Abs(m.Item2)))
		{
			var clamped = TrainingLayoutStore.Clamp(moved, work);
			if (obstacles.All(o => Overlap(clamped, o) == 0))
				return clamped;
		}
		return rect;        // no clear place that keeps it on the work area
	}

	string _obstacleKey = "";
	bool _ghosted;

	// Ghost the callout while a popup lies over it, and re-place it once when a newly arrived
	// window covers it.
	void AvoidObstaclesInCallout()
	{
		var obstacles = ObstaclesWithKind().ToList();
		var me = new Rect(Left, Top, ActualWidth, ActualHeight);
		var trapped = obstacles.Any(o => o.IsMenu && Overlap(me, o.Rect) > 0);
		// Opacity and hit testing change only on a change of state, so each state is traced once.
		if (trapped != _ghosted)
		{
			_ghosted = trapped;
			// 12% is as good as out of the way for the menu's duration, and the step is back
			// on screen the instant it closes.
			Opacity = trapped ? 0.12 : 1;
			// A ghosted callout lets clicks through to the menu above it.
			IsHitTestVisible = !trapped;
			TrainingSignals.Trace?.Invoke(trapped ? "callout ghosted under a menu" : "callout restored");
		}
		if (obstacles.Any(o => o.IsMenu)) return;   // nothing moves while a menu is open
		var rects = obstacles.Select(o => o.Rect).ToList();
		// The obstacle key is every rectangle rounded to whole DIPs; a different set or position
		// of windows changes it.
		var key = string.Join("|", rects.Select(o => $"{o.X:F0},{o.Y:F0},{o.Width:F0},{o.Height:F0}"));
		// An unchanged key means nothing arrived or moved, so a window the user deliberately left
		// over the callout does not keep pushing it.
		if (key == _obstacleKey) return;            // only an arriving surface triggers a move
		_obstacleKey = key;
		if (rects.Any(o => Overlap(me, o) > 0))
		{
			TrainingSignals.Trace?.Invoke($"callout covered by {key}; sliding clear");
			PlaceCallout();
		}
	}

	/// <summary>
	/// The tail reaches from the panel edge toward (tx, ty), relative to the
	/// window, on the given side. Its base is drawn just inside the panel
	/// body's 14-DIP margin.
	/// </summary>
	void DrawTail(Side side, double tx, double ty)
	{
		var w = Width;
		var h = Height;

		const double half = 11;   // base half-width along the edge it sits on
		const double len = 34;    // keeps the tail clear of the panel's corners
		// The tail point is clamped 34 DIPs in from each end of the edge, so a target beyond the
		// corner still gets a tail that starts on a straight stretch of the body.
		var x = Math.Clamp(tx, len, w - len);
		var y = Math.Clamp(ty, len, h - len);

		PointCollection pts = side switch
		{
			Side.Left => [new(15, y - half), new(15, y + half), new(2, y)],              // body edge is x = 14
			Side.Right => [new(w - 15, y - half), new(w - 15, y + half), new(w - 2, y)],
			Side.Top => [new(x - half, 15), new(x + half, 15), new(x, 2)],
			_ => [new(x - half, h - 15), new(x + half, h - 15), new(x, h - 2)],
		};

		var figure = new PathFigure(pts[0], [new LineSegment(pts[1], true), new LineSegment(pts[2], true)], true);
		Tail.Data = new PathGeometry([figure]);
		Tail.Visibility = Visibility.Visible;
		TrainingSignals.Trace?.Invoke($"callout tail {side} at ({pts[2].X:F0},{pts[2].Y:F0}) window {w:F0}x{h:F0} actual {Tail.ActualWidth:F0}x{Tail.ActualHeight:F0} bounds={Tail.Data.Bounds}");
	}

	void OnMainMoved(object? sender, EventArgs e)
	{
		if (!_loaded) return;
		// A callout follows its target, so any move of the main window re-places it.
		if (_viewModel.IsCallout) { PlaceCallout(); return; }
		if (!_libraryUserPlaced)
		{
			// Not yet placed by the user: keep centring on the work area as it
			// changes.
			_libraryRect = TrainingLayoutStore.Centre(new Size(Width, Height), WorkArea);
			Apply(_libraryRect);
		}
	}

	void SaveLayout()
	{
		// Only the library face is remembered; a callout's size and place belong to one step.
		if (_viewModel.IsCallout) return;
		var saved = _layoutStore.Load();
		saved.Width = Width;
		saved.Height = Height;
		// Position is saved only after the user has placed it, so an unplaced library keeps
		// centring on the next run.
		if (_libraryUserPlaced) { saved.Left = Left; saved.Top = Top; }
		_layoutStore.Save(saved);
	}

	void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
	{
		if (e.ButtonState != MouseButtonState.Pressed) return;
		var before = new Rect(Left, Top, Width, Height);
		// DragMove throws when the button is no longer down; the drag is then simply skipped.
		try { DragMove(); } catch (InvalidOperationException) { }
		// Under 2 DIPs of travel counts as a click on the header, not a move.
		if (Math.Abs(Left - before.X) < 2 && Math.Abs(Top - before.Y) < 2) return;

		var placed = TrainingLayoutStore.Clamp(new Rect(Left, Top, Width, Height), WorkArea);
		Apply(placed);
		if (_viewModel.IsCallout)
		{
			_calloutUserPlaced = true;          // the user's place wins until the next step; the tail no longer points
			Tail.Visibility = Visibility.Collapsed;
		}
		else
		{
			_libraryUserPlaced = true;
			_movedAside = false;                // the drag IS the end of any nudging it did
			_libraryRect = placed;
			SaveLayout();
		}
		TrainingSignals.Raise("TrainingWindowMoved");
	}

	void Grip_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
	{
		Width = Math.Max(MinWidth, Width + e.HorizontalChange);
		Height = Math.Max(MinHeight, Height + e.VerticalChange);
	}

	void Grip_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
	{
		if (!_viewModel.IsCallout)
		{
			_libraryRect = new Rect(Left, Top, Width, Height);
			SaveLayout();
		}
	}

	void Close_Click(object sender, RoutedEventArgs e)
	{
		_viewModel.Player?.ExitCommand.Execute(null);
		Close();
	}

	void TreeRow_DoubleClick(object sender, MouseButtonEventArgs e)
	{
		if ((sender as FrameworkElement)?.DataContext is LibraryRow row && row.IsLesson)
			row.StartCommand.Execute(null);
	}

	// The lesson-id box: type an id and start that lesson without browsing the tree. Enter
	// starts it too, and what was typed is left selected while nothing was found.
	void LessonId_Click(object sender, RoutedEventArgs e) => StartTypedLesson();
	void LessonId_KeyDown(object sender, KeyEventArgs e)
	{
		if (e.Key != Key.Enter) return;
		StartTypedLesson();
	}
	void StartTypedLesson()
	{
		if (_viewModel.Library.StartById(LessonIdBox.Text)) LessonIdBox.Clear();
		else LessonIdBox.SelectAll();            // nothing by that id: leave it there to fix
	}

	/// <summary>
	/// Keep this window off whatever the app itself has put on screen. In
	/// the library face, the first other visible window that overlaps it
	/// moves it aside, past whichever end of that window has the room; once
	/// nothing overlaps, it goes back where it was.
	/// </summary>
	void AvoidDialogs()
	{
		if (!_loaded) return;
		if (_viewModel.IsCallout) { AvoidObstaclesInCallout(); return; }

		var me = new Rect(Left, Top, ActualWidth, ActualHeight);
		var covers = Application.Current.Windows.OfType<Window>()
			.FirstOrDefault(w => w.IsVisible && !ReferenceEquals(w, this) && !ReferenceEquals(w, _main)
				&& w is not SpotlightOverlay
				&& new Rect(w.Left, w.Top, w.ActualWidth, w.ActualHeight).IntersectsWith(me));

		if (covers is null)
		{
			if (_movedAside) { _movedAside = false; Apply(TrainingLayoutStore.Clamp(_libraryRect, WorkArea)); }
			return;
		}
		// Once moved aside it stays put while any window overlaps, so it does not chase the dialog
		// on every check.
		if (_movedAside) return;

		// Park it past whichever end of the window has the room.
		var work = WorkArea;
		// Room past the right end of the covering window, keeping a 12-DIP gap; the left end is
		// measured the same way, and when neither holds the panel's width it goes to the work
		// area's right edge.
		var aside = work.Right - (covers.Left + covers.ActualWidth + 12);
		var likeThis = covers.Left - 12 - work.Left;
		Apply(TrainingLayoutStore.Clamp(new Rect(
			aside >= ActualWidth ? covers.Left + covers.ActualWidth + 12
			: likeThis >= ActualWidth ? covers.Left - ActualWidth - 12
			: work.Right - ActualWidth, covers.Top, ActualWidth, ActualHeight), work));
		_movedAside = true;
	}
}
