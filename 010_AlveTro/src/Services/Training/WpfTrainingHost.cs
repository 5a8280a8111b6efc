using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using DevExpress.Xpf.Bars;
using DevExpress.Xpf.Core;
using AlveTro.Common.Enums;
using AlveTro.Controls;
using AlveTro.Common.Services;
using AlveTro.Services.ConfigurationServices;
using AlveTro.Services.Screenshots;
using AlveTro.Training.Hosting;
using AlveTro.Training.Lessons;
using AlveTro.ViewModels;
using Serilog;

namespace AlveTro.Services.Training;

/// <summary>
/// The app as a lesson's classroom (F-09-IE.4). It does not re-implement any screen: a
/// command is the very command its menu item runs, a popup is driven through the same
/// link the user would click, and an options tab is the window's own tab list.
/// </summary>
public sealed class WpfTrainingHost : ITrainingHost
{
    private readonly ApplicationSettingsService _settings;
    private readonly List<object> _openedPopups = new List<object>();
    private readonly HashSet<Window> _knownWindows = new HashSet<Window>();
    private readonly Dictionary<string, Window> _openedWindows = new Dictionary<string, Window>(StringComparer.Ordinal);
    private DispatcherTimer? _windowWatcher;
    private bool _menuSignalsWired;
    private bool _traceWired;

    // Options windows, unlike the popup this was first written for, are not instant, so the wait has to
    // be generous; a generic timeout of a second or two gave up on them and fell back to explaining.
    private const int SlowTargetTimeoutMs = 60000;

    public const string MainWindowDocSlug = "getting-started/main-window-orientation";

    public WpfTrainingHost(ApplicationSettingsService settings)
    {
        _settings = settings;
    }

    /// <summary>The store this machine is set up for; values that are not known are left null.</summary>
    public TrainingContext Context
    {
        get
        {
            // The adapter's trace is what the diagnostic records; wiring it here keeps the core free
            // of any logging framework of its own.
            if (!_traceWired)
            {
                // The trace is wired on the first read of Context rather than in the constructor.
                TrainingSignals.Trace = message => Log.Information("Training: {Message}", message);
                _traceWired = true;
            }

            return new TrainingContext(
                _settings.PrimaryVendorType == VendorTypeEnum.Unknown ? null : _settings.PrimaryVendorType.ToString(),
                _settings.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.Unknown ? null : _settings.PointOfSaleSystemType.ToString(),
                string.IsNullOrWhiteSpace(_settings.StoreNumber) ? null : _settings.StoreNumber.TrimStart('0'),
                _settings.OrganizationSettings?.OrganizationId is int id && id > 0 ? id : (int?)null);
        }
    }

    public Window MainWindow =>
        Application.Current.MainWindow ?? throw new InvalidOperationException("The main window is not available.");

    public async Task PerformAsync(LessonTarget target)
    {
        EnsureWired();

        switch (target.Kind)
        {
            case LessonTargetKind.MenuPath:
                // The menu path is the visible lesson, so any window an earlier step opened is the
                // previous step's work, not this one's, and is closed before the menu is opened.
                if (_openedWindows.Count > 0)
                {
                    CloseOpenedWindows();
                    // Let the owner's close settle before the next open: a window's place is read from
                    // the window that owns it, so showing the next one straight away is showing it in
                    // relation to one that is already on its way out.
                    await Task.Delay(250);
                }
                foreach (var part in Segments(target.Menu))
                {
                    // Submenus are opened one level at a time; the first segment that is not a
                    // submenu ends the walk, leaving that command shown rather than run.
                    if (FindBarItem(part) is not BarSubItem)
                    {
                        break;            // the "or its first command" the LessonTarget contract allows
                    }

                    var item = ScreenshotRunner.FindMenuLink(MainWindow, part);

                    // The popup is opened through the link's own view model, as a click would, and
                    // remembered so Cleanup can close it again.
                    ScreenshotRunner.InvokeOnViewModel(item, "ShowPopup");
                    _openedPopups.Add(item);
                    await Task.Delay(250);
                }
                break;

            case LessonTargetKind.MainWindowCommand:
                await ScreenshotRunner.InvokeAsync(MainWindow.DataContext, target.Command!);
                break;

            case LessonTargetKind.OptionsTab:
                {
                    var tabs = FindOptionsViewModel();
                    if (tabs is not null)
                    {
                        var tabsProperty = tabs.GetType().GetProperty("Tabs")!;
                        var selected = tabs.GetType().GetProperty("SelectedTab")!;
                        // Tabs are matched by header text, case-insensitive; when nothing matches,
                        // the current selection stays as it is.
                        var match = ((System.Collections.IEnumerable?)tabsProperty.GetValue(tabs))?.Cast<object>()
                            .FirstOrDefault(t => string.Equals(
                                t.GetType().GetProperty("TabHeader")?.GetValue(t) as string, target.OptionsTab,
                                StringComparison.OrdinalIgnoreCase));
                        if (match is not null)
                        {
                            selected.SetValue(tabs, match);
                        }
                    }
                    break;
                }

            case LessonTargetKind.NamedElement:
                // A window that has just opened may not have built the element yet, so it is waited for.
                await WaitForAsync(() => FindElementByName(target.Element!) is not null);
                // Opening a tab does not scroll it, and an element out of view cannot be measured.
                FindElementByName(target.Element!)?.BringIntoView();
                await Task.Delay(150);
                break;

            case LessonTargetKind.OptionsTabHeader:
                await WaitForAsync(() => FindTab(target) is not null);
                {
                    var found = FindTab(target);
                    if (found is { } hit)
                    {
                        hit.Control.SelectTabItem(hit.Index);
                        await Task.Delay(250);
                    }
                    break;
                }

            case LessonTargetKind.WindowCommand:
            {
                await OpenWindowAsync(target.Window!);

                // An element name, when given, is what the step waits for; otherwise an options header.
                var name = target.Element;
                if (name is { Length: > 0 })
                {
                    await WaitForAsync(
                        () => FindElementByName(name) is { IsVisible: true },
                        SlowTargetTimeoutMs);
                }
                else
                {
                    var header = target.OptionsTab;
                    if (header is { Length: > 0 })
                    {
                        await WaitForAsync(() => FindTextInOptionsWindow(header) is not null, SlowTargetTimeoutMs);
                    }
                }
                break;
            }

            case LessonTargetKind.ListItem:
                await WaitForAsync(() => FindElementByName(target.Select!) is not null);
                // A list item is chosen by checking its toggle button; an element of any other
                // type is left untouched.
                if (FindElementByName(target.Select!) is ToggleButton toggle)
                {
                    toggle.IsChecked = true;
                    await Task.Delay(250);
                }
                break;
        }
    }

    /// <summary>
    /// Waits, up to <paramref name="timeoutMs"/>, for the target to appear. A window that never
    /// opened is not an error here: the step then degrades to the sentence alone rather than
    /// capturing whatever happens to be frontmost.
    /// </summary>
    private async Task WaitForAsync(Func<bool> ready, int timeoutMs = SlowTargetTimeoutMs)
    {
        // With no window opened by a lesson step there is nothing to wait for at the long timeout.
        if (_openedWindows.Count == 0 && timeoutMs == SlowTargetTimeoutMs)
        {
            return;
        }

        var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        // The condition is checked before the deadline, so a target that is already present
        // returns at once, even with a zero timeout.
        while (!ready() && DateTime.UtcNow < until)
        {
            await Task.Delay(200);
        }
    }

    public Window? LastOpenedWindow { get; private set; }

    /// <summary>
    /// Invokes the command on the main window's view model, then waits for the window it raises,
    /// so that whatever follows works with that window rather than the one that was there before.
    /// </summary>
    private async Task OpenWindowAsync(string command)
    {
        var refusal = LessonWindowPolicy.WhyNotAllowed(command);
        if (refusal is not null)
        {
            throw new InvalidOperationException($"A lesson cannot open a window: {refusal}.");
        }

        // A window this lesson already opened and that is still showing is reused.
        if (_openedWindows.TryGetValue(command, out var existing) && existing.IsVisible)
        {
            LastOpenedWindow = existing;
            return;
        }

        var before = new HashSet<Window>();
        foreach (var window in Application.Current.Windows.OfType<Window>())
        {
            before.Add(window);
        }

        var viewModel = MainWindow.DataContext;
        // The command is queued on the dispatcher rather than awaited, so a command that shows a
        // modal dialog cannot block this method; the new window is instead found by polling below.
        _ = MainWindow.Dispatcher.BeginInvoke(async () =>
        {
            try
            {
                await ScreenshotRunner.InvokeAsync(viewModel, command);
            }
            catch (Exception ex)
            {
                // A failing command is only logged here; the missing window then surfaces as the
                // exception thrown below.
                Log.Warning(ex, "Training: window command {Command} failed", command);
            }
        });

        Window? opened = null;
        await WaitForAsync(() =>
        {
            opened = Application.Current.Windows.OfType<Window>()
                .FirstOrDefault(w => w.IsVisible && !before.Contains(w) && !IsTrainingWindow(w));
            return opened is not null;
        }, 15000);

        if (opened is null)
        {
            throw new InvalidOperationException($"'{command}' did not open a window.");
        }

        _openedWindows[command] = opened;
        LastOpenedWindow = opened;
        // The entry is removed once the window closes, so the visibility check above is not the
        // only thing keeping a closed window from being reused.
        opened.Closed += (_, _) => _openedWindows.Remove(command);

        // One short settle, so the window has painted before anything measures it.
        await Task.Delay(250);
    }

    /// <summary>
    /// Closes every window a lesson step opened, so a lesson leaves the program the way it found it.
    /// </summary>
    public void CloseOpenedWindows()
    {
        // The values are copied first because each Close raises the Closed handler, which removes
        // the entry from the dictionary while it is being walked.
        foreach (var window in _openedWindows.Values.ToList())
        {
            try
            {
                window.Close();
            }
            catch (InvalidOperationException)
            {
                // A window already in the middle of closing refuses a second close; either way it is going.
            }
        }

        _openedWindows.Clear();
        LastOpenedWindow = null;
    }

    public async Task<bool> ChooseAsync(string element, string item)
    {
        EnsureWired();

        var control = FindElementByName(element);
        if (control is null)
        {
            return false;
        }

        // Matching is by the start of the visible text, case-insensitive, so a short name picks
        // the first visible item that begins with it; hidden items are skipped.
        foreach (var container in Descendants(control).OfType<ListBoxItem>().Where(i => i.IsVisible))
        {
            var text = string.Join(" ",
                Descendants(container).OfType<TextBlock>().Where(t => t.IsVisible).Select(t => t.Text)).Trim();

            if (!text.StartsWith(item, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Selecting the container, not hunting for an inner control: a styled container can
            // leave a static inside whose own click does nothing.
            container.IsSelected = true;
            await Task.Delay(250);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Finds the visible tab whose text (or, when it shows none, its header) starts with the
    /// header the target names.
    /// </summary>
    private (DXTabControl Control, int Index, DXTabItem Tab)? FindTab(LessonTarget target)
    {
        var (tabsName, header) = target.TabParts;
        if (FindElementByName(tabsName) is not DXTabControl tabs)
        {
            return null;
        }

        for (var i = 0; i < tabs.Items.Count; i++)
        {
            var tab = tabs.GetTabItem(i);
            if (tab is not null && tab.IsVisible)
            {
                var found = string.Join(" ",
                    Descendants(tab).OfType<TextBlock>().Where(t => t.IsVisible).Select(t => t.Text)).Trim();
                // A tab that draws no text blocks of its own falls back to its plain string
                // header, so the prefix test still has something to match.
                if (found.Length == 0 && tab.Header is string headerText)
                {
                    found = headerText;
                }

                // An empty header matches the first visible tab, since every string starts with
                // the empty string.
                if (found.StartsWith(header, StringComparison.OrdinalIgnoreCase))
                {
                    return (tabs, i, tab);
                }
            }
        }

        return null;
    }

    /// <summary>Where on the screen the target currently is, or null when it is not showing.</summary>
    public Rect? Locate(LessonTarget target)
    {
        EnsureWired();

        FrameworkElement? element;
        switch (target.Kind)
        {
            case LessonTargetKind.MenuPath:
                // For a menu path only the last segment is measured: the item the lesson points
                // at, not the menus leading to it.
                element = LinkElement(Segments(target.Menu).Last());
                break;

            case LessonTargetKind.OptionsTab:
                element = FindTextInOptionsWindow(target.OptionsTab!);
                break;

            case LessonTargetKind.NamedElement:
                element = FindElementByName(target.Element!);
                break;

            case LessonTargetKind.OptionsTabHeader:
                element = FindTab(target)?.Tab;
                break;

            case LessonTargetKind.ListItem:
                element = FindElementByName(target.Select!);
                break;

            case LessonTargetKind.WindowCommand:
                if (target.Element is { Length: > 0 } name)
                {
                    element = FindElementByName(name);
                }
                else if (target.OptionsTab is { Length: > 0 } header)
                {
                    element = FindTextInOptionsWindow(header);
                }
                else
                {
                    // With neither an element nor an options header named, the window the command
                    // opened is itself the target, and only while it is still showing.
                    var window = _openedWindows.GetValueOrDefault(target.Window!);
                    element = window is { IsVisible: true } ? window : null;
                }
                break;

            default:
                element = null;
                break;
        }

        return element is null ? null : ScreenBounds(element);
    }

    /// <summary>Closes the menu popups a lesson opened, the most recent first.</summary>
    public void Cleanup()
    {
        // Popups are closed in reverse order, so nested submenus close before the menus that
        // contain them.
        for (var i = _openedPopups.Count - 1; i >= 0; i--)
        {
            try
            {
                ScreenshotRunner.InvokeOnViewModel(_openedPopups[i], "ClosePopup");
            }
            catch (Exception)
            {
                // A popup the user already closed needs no closing.
            }
        }

        _openedPopups.Clear();
    }

    /// <summary>
    /// The help topics the frontmost dialog offers, or the main window's orientation topic when
    /// no dialog is open.
    /// </summary>
    public IReadOnlyList<string> VisibleDocSlugs()
    {
        // The last visible window in the application's list is taken as the frontmost dialog; the
        // main window and training windows never count.
        var window = Application.Current.Windows.OfType<Window>()
            .LastOrDefault(w => w.IsVisible && w != MainWindow && !IsTrainingWindow(w));
        if (window is null)
        {
            return [MainWindowDocSlug];
        }

        return Descendants(window).OfType<HelpButton>()
            .Where(h => h.IsVisible && !string.IsNullOrWhiteSpace(h.DocSlug))
            .Select(h => h.DocSlug!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static bool IsTrainingWindow(Window window) =>
        window.GetType().Namespace?.StartsWith("AlveTro.Training", StringComparison.Ordinal) ?? false;

    /// <summary>
    /// Raises a training signal when a main menu opens or a new titled dialog appears.
    /// </summary>
    private void EnsureWired()
    {
        // Wiring happens at most once, and is put off until the bar manager can be found, so a
        // call made before the menu is built simply tries again next time.
        if (_menuSignalsWired || MainWindow.FindName("BarManager1") is not BarManager manager)
        {
            return;
        }

        foreach (var subItem in manager.Items.OfType<BarSubItem>())
        {
            var name = subItem.Name;
            // The name is copied into a local so each handler raises the signal for its own
            // submenu.
            subItem.Popup += (_, _) => TrainingSignals.Raise("Menu:" + name);
        }

        // Windows already open when wiring starts are recorded as known, so only dialogs appearing
        // afterwards raise a signal.
        foreach (var window in Application.Current.Windows.OfType<Window>())
        {
            _knownWindows.Add(window);
        }

        _windowWatcher = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(250) };
        _windowWatcher.Tick += (_, _) =>
        {
            foreach (var window in Application.Current.Windows.OfType<Window>())
            {
                // Add returns false for a window already known, so each dialog raises its signal
                // once; untitled windows are still recorded and never signal later.
                if (_knownWindows.Add(window) && window.IsVisible && !IsTrainingWindow(window)
                    && !string.IsNullOrWhiteSpace(window.Title))
                {
                    TrainingSignals.Raise("Dialog:" + window.Title);
                    // Removing the window on close lets the same dialog signal again the next time
                    // it opens.
                    window.Closed += (_, _) => _knownWindows.Remove(window);
                }
            }
        };
        _windowWatcher.Start();
        _menuSignalsWired = true;
    }

    private static IEnumerable<string> Segments(string path) =>
        path.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// A bar item by name: among the bar manager's items, then inside its submenus, then on any
    /// toolbar in the main window.
    /// </summary>
    private BarItem? FindBarItem(string name)
    {
        var item = (MainWindow.FindName("BarManager1") as BarManager)?.Items.OfType<BarItem>()
            .FirstOrDefault(i => i.Name == name);

        item ??= (MainWindow.FindName("BarManager1") as BarManager)?.Items.OfType<BarSubItem>()
            .SelectMany(s => s.Items.OfType<BarItem>())
            .FirstOrDefault(i => i.Name == name);

        item ??= Descendants(MainWindow).OfType<ToolBarControlBase>()
            .SelectMany(t => t.Items.OfType<BarItem>())
            .FirstOrDefault(i => i.Name == name);

        return item;
    }

    private FrameworkElement? LinkElement(string name)
    {
        var item = FindBarItem(name);
        if (item is null)
        {
            return null;
        }

        return item.Links
            .Select(l => l.LinkControl as FrameworkElement)
            .FirstOrDefault(e => e is not null && e.IsVisible);
    }

    /// <summary>
    /// A visible element by name, searching the most recently opened windows first, then the
    /// main window's bars, then its menu links.
    /// </summary>
    private FrameworkElement? FindElementByName(string name)
    {
        // Visible windows are searched newest first, so an element in a freshly opened dialog wins
        // over one with the same name further back.
        foreach (var window in Application.Current.Windows.OfType<Window>().Where(w => w.IsVisible).Reverse())
        {
            var found = Descendants(window).OfType<FrameworkElement>().FirstOrDefault(e => e.Name == name && e.IsVisible);
            if (found is not null)
            {
                return found;
            }
        }

        if (MainWindow.FindName("BarManager1") is BarManager manager)
        {
            // A bar is named on the bar manager, not in the visual tree, so its docked container
            // stands in for it on screen.
            var container = manager.Bars.FirstOrDefault(b => b.Name == name)?.DockInfo?.Container;
            if (container is not null && container.IsVisible)
            {
                return container;
            }
        }

        return LinkElement(name);
    }

    private object? FindOptionsViewModel() =>
        Application.Current.Windows.OfType<Window>()
            .Where(w => w.IsVisible && w != MainWindow)
            .Select(w => w.DataContext ?? (w.Content as FrameworkElement)?.DataContext)
            .FirstOrDefault(vm => vm is OptionsViewModel);

    private FrameworkElement? FindTextInOptionsWindow(string header)
    {
        var window = Application.Current.Windows.OfType<Window>().FirstOrDefault(w =>
        {
            if (w.IsVisible && w != MainWindow)
            {
                var context = w.DataContext ?? (w.Content as FrameworkElement)?.DataContext;
                return context is OptionsViewModel;
            }

            return false;
        });

        if (window is not null)
        {
            return Descendants(window).OfType<TextBlock>()
                .FirstOrDefault(t => t.IsVisible && string.Equals(t.Text, header, StringComparison.OrdinalIgnoreCase));
        }

        return null;
    }

    private static IEnumerable<DependencyObject> Descendants(DependencyObject root)
    {
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            yield return child;
            foreach (var descendant in Descendants(child))
            {
                yield return descendant;
            }
        }
    }

    /// <summary>The element's bounds on the screen, in device-independent units.</summary>
    private static Rect? ScreenBounds(FrameworkElement element)
    {
        // A zero-width element, or one no longer connected to a presentation source, has no place
        // on the screen, and PointToScreen throws without a source, so both answer null.
        if (!element.IsVisible || element.ActualWidth <= 0 || PresentationSource.FromVisual(element) is not { } source)
        {
            return null;
        }

        var topLeft = element.PointToScreen(new Point(0, 0));
        var bottomRight = element.PointToScreen(new Point(element.ActualWidth, element.ActualHeight));
        var fromDevice = source.CompositionTarget.TransformFromDevice;
        // PointToScreen returns device pixels; the composition target's inverse transform turns
        // them back into device-independent units. For example, at 150% scaling a corner at pixel
        // 300,150 becomes 200,100.
        return new Rect(fromDevice.Transform(topLeft), fromDevice.Transform(bottomRight));
    }
}
