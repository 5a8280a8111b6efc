using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using AlveTro.Training.Hosting;
using AlveTro.Training.Lessons;
using AlveTro.Training.Speech;

namespace AlveTro.Training.Player;

public sealed class TrainingPlayerViewModel : INotifyPropertyChanged, IDisposable
{
    private readonly Lesson _lesson;
    private readonly ITrainingHost _host;
    private readonly INarrator _narrator;
    private readonly LessonProgressStore _progress;
    private readonly LessonCatalog _catalog;
    private readonly LessonCatalogEntry? _entry;
    private readonly DispatcherTimer _relocate;
    private CancellationTokenSource? _speech;
    private int _index = -1;
    private bool _satisfied;
    private bool _disposed;

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>The teacher moved — or from an empty room to a Margin window.</summary>
    public event Action<Rect?>? TargetChanged;
    /// <summary>The guide is over; the teacher should go.</summary>
    public event Action? Closed;
    /// <summary>Continue on to another lesson — the niche shell decides how.</summary>
    public event Action<string>? ContinueRequested;

    public TrainingPlayerViewModel(Lesson lesson, ITrainingHost host, INarrator narrator, LessonProgressStore progress, LessonCatalog catalog, LessonEditor? editor = null)
    {
        _editor = editor;
        // The edit commands are created first, before any other field is assigned.
        BeginEditCommand = new RelayCommand(BeginEdit, () => IsEditable && !IsEditing);
        PreviewEditCommand = new RelayCommand(() => _ = PreviewEditAsync(), () => IsEditing && !IsSaving && EditSay.Trim().Length > 0);
        ApproveEditCommand = new RelayCommand(() => _ = ApproveEditAsync(), () => IsEditing && !IsSaving && CanApprove);
        CancelEditCommand = new RelayCommand(CancelEdit, () => IsEditing && !IsSaving);
        _lesson = lesson;
        _host = host;
        _narrator = narrator;
        _progress = progress;
        _catalog = catalog;
        _entry = catalog.FindById(lesson.Id);
        NextCommand = new RelayCommand(() => _ = NextAsync(), () => CanNext);
        BackCommand = new RelayCommand(() => _ = GoToStepAsync(_index - 1), () => _index > 0);
        ReplayCommand = new RelayCommand(() => _ = SpeakCurrentAsync());
        ShowMeCommand = new RelayCommand(() => _ = ShowMeAsync(), () => Current?.Target is not null && !IsGuide);
        ExitCommand = new RelayCommand(Exit);
        ContinueCommand = new RelayCommand(
            () => { if (NextLessonId is { } id) ContinueRequested?.Invoke(id); },
            () => NextLessonId is not null);
        PreviousLessonCommand = new RelayCommand(
            () => { if (PreviousLessonId is { } id) ContinueRequested?.Invoke(id); },
            () => PreviousLessonId is not null);
        // A static event holds this instance until Dispose unsubscribes, so every player must be
        // disposed.
        TrainingSignals.Raised += OnSignal;

        // Background priority, ticking every 300 ms, so the highlight follows a target that moves
        // or resizes without competing with input and rendering.
        _relocate = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(300) };
        _relocate.Tick += (_, _) => PublishTarget();
    }

    // ── What the window shows ────────────────────────────────────────────────

    public string LessonTitle => _lesson.Title;
    public int StepCount => _lesson.Steps.Count;
    public int StepNumber => _index + 1;
    /// <summary>
    /// Null before StartAsync, when the index is still -1, and for a lesson with no steps.
    /// </summary>
    public LessonStep? Current => _index < 0 || _index >= _lesson.Steps.Count ? null : _lesson.Steps[_index];
    public string StepTitle => Current?.Title ?? string.Empty;
    public string Transcript => Current?.Say ?? string.Empty;
    public bool IsLastStep => _index == _lesson.Steps.Count - 1;
    public string NextLabel => IsLastStep ? "Finish" : "Next";

    // A guide's step never waits for what the teacher does — the teacher does it.
    private string? WaitForKey => IsGuide ? Current?.WaitFor : null;

    /// <summary>The step is waiting for the student, and says what it is waiting for.</summary>
    public bool IsWaiting => WaitForKey is not null && !_satisfied;
    public string StatusText => IsWaiting
        ? "Waiting for you to do this step…"
        : _satisfied && WaitForKey is not null ? "Done — nice." : string.Empty;
    /// <summary>
    /// A guide step with a WaitFor key blocks Next until the matching signal arrives; steps that
    /// are not guide steps never wait.
    /// </summary>
    public bool CanNext => Current is not null && (WaitForKey is null || _satisfied);

    /// <summary>The lesson that FOLLOWS this one, on this program's path — null when a niche has no path.</summary>
    public string? NextLessonId
    {
        get
        {
            var explicitNext = _lesson.NextLesson;
            // An explicit NextLesson on the lesson wins over the catalog order, so it can point
            // outside the series or past a lesson.
            return explicitNext ?? (_entry is null ? null : _catalog.Next(_entry)?.Id);
        }
    }

    /// <summary>Its title, for the button — e.g. &quot;Continue to Part 3: The SmartView&quot;.</summary>
    public string? NextLessonTitle => NextLessonId is { } id ? _catalog.FindById(id)?.Title : null;

    /// <summary>The lesson that comes BEFORE this one, on the path — null at the start.</summary>
    public string? PreviousLessonId => _entry is null ? null : _catalog.Previous(_entry)?.Id;
    public string? PreviousLessonTitle => PreviousLessonId is { } id ? _catalog.FindById(id)?.Title : null;

    /// <summary>Part 2 of 9 — drawn from the series' own manifest. Null for a standalone guide.</summary>
    public string? PartLabel => _entry is { IsInSeries: true } ? $"Part {_entry.Part} of {_catalog.SeriesOf(_entry).Count}" : null;

    /// <summary>The series' title — drawn from the series manifest. Null for a standalone guide.</summary>
    public string? SeriesTitle => _entry is null ? null : _catalog.SeriesTitleOf(_entry);
    public string LessonId => _lesson.Id;

    /// <summary>A guide is about THE APP'S OWN SCREEN, always — never the student's document too,
    /// never a tip balloon. <see cref="CanShowMe"/> is off, so the command is disabled outright.</summary>
    public bool IsGuide => _entry?.IsGuide ?? false;

    public bool CanShowMe => !IsGuide;

    /// <summary>The 'real data' notice a program guide shows on its first step — empty otherwise.</summary>
    public string GuideNotice => IsGuide && (_entry?.ChangesData ?? false) && _index == 0
        ? "This guide makes real changes to your data. Follow each step yourself; press End at any time to stop."
        : string.Empty;

    /// <summary>
    /// Rebuilt on every read; RaiseAll raises it on each step change so the strip redraws. Done
    /// dots are blue, the current dot is white and twice as wide, and later dots are faint.
    /// </summary>
    public IReadOnlyList<StepDot> StepDots => _lesson.Steps.Select((_, i) => new StepDot(
        Width: i == _index ? 28 : 14,
        Brush: i < _index ? "#FF4FC3F7" : i == _index ? "#FFFFFFFF" : "#40FFFFFF")).ToList();

    public RelayCommand NextCommand { get; }
    public RelayCommand BackCommand { get; }
    public RelayCommand ReplayCommand { get; }
    public RelayCommand ShowMeCommand { get; }
    public RelayCommand ExitCommand { get; }
    public RelayCommand ContinueCommand { get; }
    public RelayCommand PreviousLessonCommand { get; }

    // ── Edit a step: type the new wording, have it read back, approve ────────
    //
    // Worth doing inside a long lesson: the teacher hears an idea worded a different way,
    // rewrites the step to say it its own way — INTO ITS OWN FILE, live — approves the
    // reading, and the lesson carries on from there, mid step, mid second, with the new
    // rendering already cached. Nothing else changes: the brief, the markup, the built
    // Help still hold the original, because the approved text no longer matches — so the
    // next build says so, instead of shipping a teacher that contradicts its own docs.

    private readonly LessonEditor? _editor;
    private string? _previewMp3;
    private string? _previewedSay;
    private int _editIndex = -1;

    /// <summary>May this teacher's steps be edited here? Only when a preview service is wired in.</summary>
    public bool IsEditable => _editor is not null && _entry is not null;

    private bool _isEditing;
    /// <summary>While true the window shows a box for the words, not a caption of them.</summary>
    public bool IsEditing
    {
        get => _isEditing;
        private set { _isEditing = value; OnPropertyChanged(); OnPropertyChanged(nameof(IsShowingTranscript)); RaiseEditCommands(); }
    }
    public bool IsShowingTranscript => !_isEditing;

    private bool _isSaving;
    /// <summary>A read-back in progress — the controls wait it out rather than race it.</summary>
    public bool IsSaving
    {
        get => _isSaving;
        private set { _isSaving = value; OnPropertyChanged(); RaiseEditCommands(); }
    }

    private string _editTitle = string.Empty;
    public string EditTitle { get => _editTitle; set { _editTitle = value; OnPropertyChanged(); } }

    private string _editSay = string.Empty;
    public string EditSay { get => _editSay; set { _editSay = value; OnPropertyChanged(); OnPropertyChanged(nameof(CanApprove)); RaiseEditCommands(); } }

    private string _editError = string.Empty;
    public string EditError { get => _editError; private set { _editError = value; OnPropertyChanged(); } }

    private string _editStatus = string.Empty;
    public string EditStatus { get => _editStatus; private set { _editStatus = value; OnPropertyChanged(); } }

    /// <summary>Only what the teacher has just HEARD can be approved — the reading must match the wording.</summary>
    public bool CanApprove => _previewMp3 is not null && string.Equals(_previewedSay, EditSay.Trim(), StringComparison.Ordinal);

    public RelayCommand BeginEditCommand { get; }
    public RelayCommand PreviewEditCommand { get; }
    public RelayCommand ApproveEditCommand { get; }
    public RelayCommand CancelEditCommand { get; }

    private void BeginEdit()
    {
        if (Current is not { } step) return;
        // Cancelling the token as well as stopping the narrator keeps a pending SpeakCurrentAsync
        // from reporting as anything but cancelled.
        _speech?.Cancel();
        _narrator.Stop();
        EditTitle = step.Title ?? string.Empty;
        EditSay = step.Say ?? string.Empty;
        EditError = string.Empty;
        EditStatus = "Change the wording, then have it read back to you.";
        // An earlier preview must not carry over, or Approve could publish audio for different
        // words.
        _previewMp3 = null;
        _previewedSay = null;
        _editIndex = _index;
        IsEditing = true;
    }

    private void CancelEdit()
    {
        _narrator.Stop();
        IsEditing = false;
        // Back into the lesson — where the teacher was, said the way it was said.
        _ = SpeakCurrentAsync();
    }

    private async Task PreviewEditAsync()
    {
        if (_editor is null) return;
        IsSaving = true;
        EditError = string.Empty;
        EditStatus = "Rendering…";
        try
        {
            _narrator.Stop();
            var say = EditSay.Trim();
            // The rendered file and the wording it was made from are stored together; CanApprove
            // compares them, so any edit after this point disables Approve until the text is read
            // back again.
            _previewMp3 = await _editor.PreviewAsync(say, CancellationToken.None);
            _previewedSay = say;
            OnPropertyChanged(nameof(CanApprove));
            EditStatus = "Reading it back… approve if it sounds right, or change the text and read it back again.";
            // Cleared before playback so the author can edit or approve while the read-back is
            // still playing; the finally block clears it again on failure.
            IsSaving = false;
            await _narrator.SpeakAsync(say, _previewMp3, CancellationToken.None);
        }
        catch (Exception e)
        {
            EditError = e.Message;
            EditStatus = string.Empty;
            TrainingSignals.Trace?.Invoke($"lesson {_lesson.Id}: preview failed: {e.Message}");
        }
        finally
        {
            IsSaving = false;
        }
    }

    private async Task ApproveEditAsync()
    {
        // Approve does nothing without a rendered preview.
        if (_editor is null || _entry is null || _editIndex < 0 || _editIndex >= _lesson.Steps.Count || _previewMp3 is null) return;
        var editIndex = _editIndex;
        var step = _lesson.Steps[editIndex];
        IsSaving = true;
        EditError = string.Empty;
        EditStatus = "Saving and publishing…";
        try
        {
            _narrator.Stop();
            var preview = _previewMp3;
            // The untrimmed text goes to the editor while the in-memory step below gets the
            // trimmed text, and CanApprove compared against the trimmed form.
            var url = await _editor.ApproveAsync(_entry.File, editIndex, EditTitle, EditSay, preview, CancellationToken.None);
            // Here and now too: overwrite the step, so it says what was heard.
            step.Title = EditTitle.Trim();
            step.Say = EditSay.Trim();
            // Play the very bytes that were approved — never the web copy, which may still be coming.
            step.Audio = File.Exists(preview) ? preview : url;
            TrainingSignals.Trace?.Invoke($"lesson {_lesson.Id}: step {editIndex + 1} re-worded, rendered and published");
            IsEditing = false;
            RaiseAll();
            await SpeakCurrentAsync();
        }
        catch (Exception e)
        {
            EditError = e.Message;
            EditStatus = string.Empty;
            TrainingSignals.Trace?.Invoke($"lesson {_lesson.Id}: approve failed: {e.Message}");
        }
        finally
        {
            IsSaving = false;
        }
    }

    private void RaiseEditCommands()
    {
        BeginEditCommand.RaiseCanExecuteChanged();
        PreviewEditCommand.RaiseCanExecuteChanged();
        ApproveEditCommand.RaiseCanExecuteChanged();
        CancelEditCommand.RaiseCanExecuteChanged();
    }

    // ── The drive ────────────────────────────────────────────────────────────

    public Task StartAsync()
    {
        _relocate.Start();
        return GoToStepAsync(0);
    }

    public async Task GoToStepAsync(int index)
    {
        // An out-of-range index is ignored, so Back on the first step and Next past the end do
        // nothing here.
        if (index < 0 || index >= _lesson.Steps.Count) return;

        // Cleanup runs before the index changes, so whatever the previous step set up is cleared
        // before the new step's target is performed or located.
        _host.Cleanup();
        _index = index;
        _satisfied = false;
        // Progress is saved as soon as a step is entered, before it is performed or spoken, so a
        // crash mid-step resumes at this step.
        _progress.SaveStep(_lesson.Id, _index);

        var step = _lesson.Steps[_index];
        TrainingSignals.Trace?.Invoke($"lesson {_lesson.Id}: step {_index + 1}/{_lesson.Steps.Count} '{step.Title}' waitFor={step.WaitFor ?? "-"}");
        RaiseAll();

        // A guide never performs the step for the student — THE audit behind the
        // principle: SimulateClick on SaveDocument publishes, with no prompt, a
        // worksheet that replaces the committed one. The step is pointed at and SAID;
        // the student clicks. (A lesson's target is a NICETY — inert unless it is
        // visible; a guide's is the UI being taught.)
        if (!IsGuide && step.Target is { } t)
        {
            // A failure is only traced and the step still continues, because a lesson's target is
            // optional decoration.
            try { await _host.PerformAsync(t); }
            catch (Exception e) { TrainingSignals.Trace?.Invoke($"lesson {_lesson.Id}: perform failed for {t}: {e.Message}"); }
        }
        PublishTarget();
        await SpeakCurrentAsync();
    }

    private async Task NextAsync()
    {
        if (!CanNext) return;
        // Only the last step marks the lesson done; exiting early leaves just the saved step
        // position.
        if (IsLastStep) { _progress.MarkDone(_lesson.Id); Finish(); return; }
        await GoToStepAsync(_index + 1);
    }

    /// <summary>Show me — point again and ask again, without losing your place.</summary>
    private async Task ShowMeAsync()
    {
        if (Current?.Target is not { } t) return;
        // Failures are swallowed and the target is still republished, so Show me never throws out
        // of the command.
        try { await _host.PerformAsync(t); } catch { /* best effort */ }
        PublishTarget();
    }

    private async Task SpeakCurrentAsync()
    {
        // Cancelling the previous token first means an older narration that is still awaiting ends
        // in OperationCanceledException instead of talking over this one.
        _speech?.Cancel();
        _speech = new CancellationTokenSource();
        var token = _speech.Token;

        // The new token source is created before this check, so even with no current step any
        // earlier narration is cancelled.
        if (Current is not { } step) return;
        try
        {
            // Cached audio when we shipped it, otherwise the system voice reads the transcript.
            await _narrator.SpeakAsync(step.Say, step.Audio, token);
        }
        catch (OperationCanceledException) { /* a new step replaced this one */ }
    }

    // ── The event bus ────────────────────────────────────────────────────────

    private void OnSignal(string key)
    {
        // Matching is case-insensitive and ignores steps with no WaitFor, and a step that is
        // already satisfied ignores repeats of the same signal.
        if (Current is not { WaitFor: { } waitFor } step || _satisfied) return;
        if (!string.Equals(waitFor, key, StringComparison.OrdinalIgnoreCase)) return;

        // Events surface from the AutomationElement tree; the VM lives on the UI thread.
        Application.Current?.Dispatcher.InvokeAsync(async () =>
        {
            // The step is captured before the hop to the UI thread, so a signal that arrives after
            // the learner moved to another step is dropped here rather than satisfying the new
            // step.
            if (!ReferenceEquals(Current, step) || _satisfied) return; // the student moved on
            _satisfied = true;
            TrainingSignals.Trace?.Invoke($"lesson {_lesson.Id}: step {_index + 1} satisfied by {key}");
            RaiseAll();
            if (step.AutoAdvance)
            {
                // A beat, so the 'done' state is actually seen before the page turns.
                await Task.Delay(400);
                // The learner may press Next or Back during the 400 ms pause; advancing only while
                // the same step is still current keeps the page from turning twice.
                if (ReferenceEquals(Current, step)) await NextAsync();
            }
        });
    }

    // ── Pointing ─────────────────────────────────────────────────────────────

    private void PublishTarget()
    {
        Rect? rect = null;
        if (Current?.Target is { } t)
        {
            // Locate may throw while the host is clearing up; the highlight is then cleared rather
            // than left stale.
            try { rect = _host.Locate(t); }
            catch (Exception) { /* the host is mid-cleanup — leave it unpointed */ }
        }
        TargetChanged?.Invoke(rect);
    }

    private void Finish()
    {
        // The lesson is over — LEAVE, don't grade. The CONTINUE button stays put: the
        // student lands there with a "Watch Part 2?" button they press only when ready,
        // NOT a hour-and-a-half tour ending on "would you like to watch Part 2 now?"
        // five minutes after Part 1.
        Exit();
    }

    /// <summary>
    /// Exit leaves the signal subscription in place; only Dispose removes it.
    /// </summary>
    private void Exit()
    {
        _relocate.Stop();
        _speech?.Cancel();
        _narrator.Stop();
        _host.Cleanup();
        // Clears the highlight before Closed, so listeners stop pointing before the window goes
        // away.
        TargetChanged?.Invoke(null);
        Closed?.Invoke();
    }

    private void RaiseAll()
    {
        foreach (var p in new[] { nameof(StepNumber), nameof(Current), nameof(StepTitle), nameof(Transcript),
            nameof(IsLastStep), nameof(NextLabel), nameof(IsWaiting), nameof(StatusText), nameof(CanNext),
            nameof(NextLessonTitle), nameof(StepDots), nameof(GuideNotice) })
            OnPropertyChanged(p);
        RaiseEditCommands();
        NextCommand.RaiseCanExecuteChanged();
        BackCommand.RaiseCanExecuteChanged();
        ShowMeCommand.RaiseCanExecuteChanged();
        ContinueCommand.RaiseCanExecuteChanged();
    }

    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>
    /// Dispose does not raise Closed or clean up the host; Exit does that. Calling it twice is
    /// harmless.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        TrainingSignals.Raised -= OnSignal;
        _relocate.Stop();
        _speech?.Cancel();
    }
}

/// <summary>One dot in the progress strip and what it should look like.</summary>
public sealed record StepDot(double Width, string Brush);
