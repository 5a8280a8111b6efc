using System;
using System.IO;
using System.Windows;
using AlveTro.Training.Lessons;
using AlveTro.Training.Player;
using AlveTro.Training.Speech;

namespace AlveTro.Training.Hosting;

// Owns the training window, the overlay and the active player. One
// player exists at a time, and starting a lesson replaces its
// predecessor: a later "Try this" supersedes an earlier one still in
// progress.
public sealed class TrainingLauncher : ITrainingLauncher
{
    private readonly ITrainingHost _host;
    private readonly INarrator _narrator;
    private readonly LessonProgressStore _progress;
    private readonly TrainingLayoutStore _layout;
    private SpotlightOverlay _overlay;
    private TrainingWindow _window;
    private TrainingWindowViewModel _windowViewModel;
    private bool _trainingMode;
    private bool _introShownThisRun;

    // The introduction lesson, played when a player turns training
    // mode on. Without this lesson in the catalog, nothing happens.
    public const string IntroLessonId = "training-mode";

    private readonly LessonContent _content;
    private readonly LessonEditor _editor;

    public TrainingLauncher(ITrainingHost host, INarrator narrator)
        : this(host, narrator, new LessonProgressStore(), new TrainingLayoutStore())
    {
    }

    public TrainingLauncher(
        ITrainingHost host,
        INarrator narrator,
        LessonProgressStore progress,
        TrainingLayoutStore layout)
    {
        _host = host;
        _narrator = narrator;
        _progress = progress;
        _layout = layout;
        // Edited lesson content lives under the progress folder, so it follows the same
        // per-installation location.
        _content = new(Path.Combine(LessonProgressStore.DefaultFolder, "content"));
        var source = LessonEditor.FindSourceFolder();

        if (source != null)
        {
            _editor = new LessonEditor(source, _content.ContentFolder);
            TrainingSignals.Trace?.Invoke("lesson editing enabled (source " + source + ")");
        }

        // A host that throws while reporting its document still yields a catalog, filtered for
        // TrainingContext.Unknown.
        Catalog = _content.LoadCatalog().For(SafeContext());

        // The spotlight and the training window step back while the
        // application is not in the foreground, and come forward again
        // when it is activated.
        var word = Application.Current;
        if (word != null)
        {
            word.Deactivated += (_, _) =>
            {
                if (_overlay != null) _overlay.Suppressed = true;
                // Dropping topmost keeps the training window from covering other applications
                // while this one is in the background.
                _window?.SetOnTop(false);
            };
            word.Activated += (_, _) =>
            {
                if (_overlay != null) _overlay.Suppressed = false;
                _window?.SetOnTop(true);
            };
        }
    }

    public LessonCatalog Catalog { get; private set; }

    public void ReloadCatalog()
    {
        // Intro playback is retried after a reload because the intro lesson may only now be
        // present in the catalog.
        Catalog = _content.LoadCatalog().For(SafeContext());

        // The library lists lessons at construction: hand it the new
        // catalog so audio backfilled while a window is open shows up
        // without waiting for the window to be reopened.
        if (_windowViewModel != null)
        {
            _windowViewModel.Library = NewLibrary();
        }

        PlayIntroIfPending();
    }

    private TrainingContext SafeContext()
    {
        try
        {
            return _host.Context;
        }
        catch (Exception)
        {
            return TrainingContext.Unknown;
        }
    }

    // The introduction plays the first time training mode is on in
    // this run and the lesson exists in the catalog.
    private void PlayIntroIfPending()
    {
        if (!_trainingMode || _introShownThisRun || Catalog.FindById(IntroLessonId) == null) return;
        // The flag is set before anything else, so the intro is attempted at most once per run
        // even if it is skipped or fails.
        _introShownThisRun = true;

        // Heard within the last day, the introduction is not repeated:
        // the library is shown instead.
        var earlier = _progress.Get(IntroLessonId);
        // UpdatedUtc is compared against UtcNow, so both sides stay in UTC.
        if (earlier != null && DateTime.UtcNow - earlier.UpdatedUtc < TimeSpan.FromDays(1))
        {
            TrainingSignals.Trace?.Invoke($"intro skipped: heard {earlier.UpdatedUtc:u}");
            ShowLessons();
            return;
        }

        // A saved pause from a half-heard intro must not resume
        // where the last listener stopped.
        _progress.Reset(IntroLessonId);
        Start(IntroLessonId);
    }

    public event Action<bool> TrainingModeChanged;

    public bool IsTrainingMode
    {
        get => _trainingMode;
        set
        {
            if (_trainingMode == value) return;
            _trainingMode = value;
            // The frame is updated before the window closes and before listeners hear of the
            // change.
            Overlay.SetFrame(value);
            if (!value) CloseWindow();
            TrainingModeChanged?.Invoke(value);
            PlayIntroIfPending();
        }
    }

    private SpotlightOverlay Overlay =>
        _overlay ??= new SpotlightOverlay(_host.MainWindow);

    public bool HasLessonForSlug(string docSlug) => Catalog.FindBySlug(docSlug) != null;

    public void StartForSlug(string docSlug)
    {
        var entry = Catalog.FindBySlug(docSlug);

        if (entry != null) Start(entry.Id);
    }

    public void ShowLessons()
    {
        var vm = EnsureWindow();
        vm.Library.Refresh(vm.Player?.LessonId);

        // If the library is already open, setting the flag would change nothing, so the shown
        // signal is raised directly.
        if (vm.IsLibraryOpen) TrainingSignals.Raise("LessonsShown");
        else vm.IsLibraryOpen = true;
        // Activate is called only here. EnsureWindow leaves the window inactive on purpose.
        _window.Activate();
    }

    public void Start(string lessonId)
    {
        // The catalog is checked first, so an unknown id throws before any window or player is
        // disturbed.
        var entry = Catalog.FindById(lessonId)
            ?? throw new ArgumentException($"No lesson '{lessonId}' in the catalog.", nameof(lessonId));
        var lesson = _content.LoadLesson(entry);
        var vm = EnsureWindow();

        // A later "Try this" supersedes an earlier one: the old
        // player's task subscriptions go first, so their outcomes
        // cannot advance the lesson now in progress.
        var old = vm.Player;
        if (old != null)
        {
            // The slot is cleared before disposal, so the old player's Closed handler sees a
            // mismatch and does nothing.
            vm.Player = null;
            old.Dispose();
        }

        var player = new TrainingPlayerViewModel(lesson, _host, _narrator, _progress, Catalog, _editor);

        // Both handlers are queued on the dispatcher rather than run inline, so a player is never
        // replaced or disposed while it is still raising its own event.
        player.ContinueRequested += next => _host.MainWindow.Dispatcher.InvokeAsync(() => Start(next));
        player.Closed += () => _host.MainWindow.Dispatcher.InvokeAsync(() =>
        {
            // A stale Closed from a superseded player must not tear down its successor.
            if (!ReferenceEquals(vm.Player, player)) return;
            Overlay.BlocksInput = false;
            vm.Player = null;
            player.Dispose();
            vm.Library.Refresh(null);
        });

        // Input is blocked under the overlay unless the lesson is a guide.
        Overlay.BlocksInput = !player.IsGuide;
        vm.Player = player;
        vm.Library.Refresh(entry.Id);
        vm.IsLibraryOpen = false;
        // The start is not awaited: Start returns once the player is wired up and shown.
        player.StartAsync();
    }

    private LessonLibraryViewModel NewLibrary() => new(
        Catalog,
        _progress,
        _host.VisibleDocSlugs,
        _content.LoadLesson,
        Start);

    private TrainingWindowViewModel EnsureWindow()
    {
        if (_window != null && _windowViewModel != null)
        {
            // A hidden window is reshown, but its view model and player are kept.
            if (!_window.IsVisible) _window.Show();
            // Deliberately not activated: the player reads the
            // library without leaving their place in the program.

            return _windowViewModel;
        }

        // The window's replay action always restarts the intro, and it bypasses the once-per-run
        // and one-day checks.
        var vm = new TrainingWindowViewModel(NewLibrary(), () => Start(IntroLessonId));
        vm.LibraryOpened += () => TrainingSignals.Raise("LessonsShown");

        var window = new TrainingWindow(vm, _host.MainWindow, Overlay, _layout);

        window.Closed += (_, _) =>
        {
            // A window that has already been replaced must not
            // disturb the current one.
            if (!ReferenceEquals(_window, window)) return;
            // Closing the window ends any lesson still in progress.
            vm.Player?.Dispose();
            _window = null;
            _windowViewModel = null;
        };

        _window = window;
        _windowViewModel = vm;
        window.Show();

        return vm;
    }

    private void CloseWindow()
    {
        if (_window == null) return;

        Overlay.BlocksInput = false;
        // The player is sent through its own exit path first, so it can finish its own teardown
        // before the window goes.
        _windowViewModel?.Player?.ExitCommand.Execute(null);
        _window.Close();
    }
}
