using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using DevExpress.Xpf.Grid;
using AlveTro.Common;
using AlveTro.Common.Helper;
using AlveTro.Common.Models;
using AlveTro.Common.Services;
using AlveTro.Services.Training;
using AlveTro.Training.Hosting;
using AlveTro.Training.Lessons;
using AlveTro.Training.Player;
using AlveTro.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace AlveTro.Services.Screenshots;

/// <summary>
/// Runs each tour of the interactive lesson player against the demo database and
/// films what it shows: one folder per tour with PNG frames and a timing.json.
///
/// The database is proved synthetic before anything is recorded - recorded video must
/// not carry real store data.
/// </summary>
public static class RecordRunner
{
    #region Cursor

    /// <summary>How often a menu that closed before its frame is opened again.</summary>
    private const int MenuReopenAttempts = 3;

    [DllImport("user32.dll", EntryPoint = "SetCursorPos")]
    private static extern bool SetCursorPos(int x, int y);

    /// <summary>
    /// Parks the mouse near the top of the main window, so nothing under it shows a
    /// hover menu or tooltip in the frame.
    /// </summary>
    private static void ParkCursor(Window mainWindow)
    {
        // PointToScreen must run on the window's own thread, so it runs through the dispatcher.
        mainWindow.Dispatcher.Invoke(
            () =>
            {
                var corner = mainWindow.PointToScreen(
                    new System.Windows.Point(mainWindow.ActualWidth / 2, 12));
                // The casts to int drop the fractional part of the screen coordinates.
                SetCursorPos((int)corner.X, (int)corner.Y);
            });
    }

    #endregion

    #region Run

    /// <summary>How long the main window may take to finish starting.</summary>
    private static readonly TimeSpan StartupTimeout = TimeSpan.FromMinutes(5);

    public static async Task<int> RunAsync(
        MainMMWindow mainWindow,
        RecordOptions options,
        IServiceProvider services)
    {
        var connections = services.GetRequiredService<IConnectionStringProvider>();
        var database = connections.ActiveDatabaseName;
        var connectionString = connections.ActiveConnectionString;

        // The recording gate reads provenance from the database itself, never from an
        // operator-supplied name. A database that will not answer the question is
        // treated as unsafe, not as safe.
        DemoDataProvenanceFacts facts;
        try
        {
            // With no connection string there is nothing to ask, so the policy is handed facts
            // with no version, codes or markers and judges that empty answer like any other,
            // rather than being skipped.
            facts = string.IsNullOrEmpty(connectionString)
                ? new DemoDataProvenanceFacts(
                    database,
                    SyntheticMarker: null,
                    PopulatedSensitiveSettings: Array.Empty<string>(),
                    StrategyNames: Array.Empty<string>(),
                    RawPosStagingTables: Array.Empty<string>(),
                    ForeignPosStoreNumbers: Array.Empty<string>())
                : await DemoDataProvenanceReader.ReadAsync(connectionString);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Recording refused: could not read the provenance of {Database}", database);
            // Exit code 3 means the run was refused before anything was filmed. Exit code 1 is
            // kept for a run that started filming, or tried to start the window, and then failed.
            return 3;
        }

        var verdict = DemoDataProvenancePolicy.Evaluate(facts);
        if (!verdict.IsSafe)
        {
            Log.Error("Recording refused for {Database}. {Verdict}", database, verdict.Describe());
            return 3;
        }

        Log.Information("Recording against synthetic demo database {Database}", database);

        // And no other known connection. File > Recent Databases lists every entry in the
        // connection file by its name, so a file holding a non-demo database would show
        // that database by name in the video.
        try
        {
            var connectionService = services.GetRequiredService<IDatabaseConnectionService>();
            var connectionFile = connectionService.Load();
            IEnumerable<SqlServerDatabase> connectionEntries =
                connectionFile.SqlServers.SelectMany(server => server.SqlServerDatabases);
            // Only the names matter here: every database in the connection file is shown by name
            // under File > Recent Databases, so one non-demo entry refuses the whole run.
            var foreignDatabases = RecordingDatabaseGuard.ForeignKnownDatabases(
                connectionEntries.Select(database => database.DatabaseName));
            if (foreignDatabases.Count > 0)
            {
                Log.Error(
                    "Recording refused: File > Recent Databases would show {Count} non-demo " +
                    "database(s) by name ({Names}). Record through scripts\\Training\\" +
                    "Record-Lesson.ps1, which writes a connection file holding only the demo " +
                    "database.",
                    foreignDatabases.Count,
                    string.Join(", ", foreignDatabases));
                return 3;
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Recording refused: could not read the connection list that File > " +
                          "Recent Databases shows");
            return 3;
        }

        var host = services.GetRequiredService<ITrainingHost>();

        var lessonsFolder = options.LessonsFolder ?? TrainingContentSyncService.ContentFolder;
        Log.Information("Recording lessons from {Folder}", lessonsFolder);
        var catalog = new LessonContent(lessonsFolder).LoadCatalog();
        var content = new LessonContent(lessonsFolder);
        // First pass with no demo context. The vendor and point of sale are not known until the
        // main window has started, so this pass only checks that the named tours exist and are not
        // guides. It refuses early, before the window is shown.
        var targets = ResolveTargets(catalog, options, demo: null);
        if (targets is null)
            return 3;
        if (targets.Count == 0)
        {
            Log.Error("No tour matched --lesson={Lesson}. Pass a lesson id, a number, a comma-separated list, or 'all'.",
                options.LessonId);
            return 3;
        }

        // Refuse to film until the staging file is read and agrees. Refusal is of the
        // whole run, so a half-recorded run never looks complete.
        RecordingStaging staging;
        try
        {
            if (string.IsNullOrWhiteSpace(options.StagingFile))
            {
                Log.Error("Recording refused: no --staging file. Every video is checked before " +
                          "filming; pass training-videos/staging.json (Record-Lesson.ps1 does).");
                return 3;
            }

            staging = RecordingStaging.Load(options.StagingFile);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Recording refused: could not read the staging file {File}",
                options.StagingFile);
            return 3;
        }

        // Every target is checked against the staging file before the first frame, so a run that
        // cannot film one tour films none.
        foreach (var target in targets)
        {
            var why = staging.WhyNoStage(target.Id);
            if (why is not null)
            {
                Log.Error("Recording refused: {Lesson} cannot be filmed, {Reason}.", target.Id, why);
                return 3;
            }
        }

        // Pin the window so every frame crops the same region.
        mainWindow.WindowStartupLocation = WindowStartupLocation.Manual;
        mainWindow.Left = 0;
        mainWindow.Top = 0;
        mainWindow.Width = 1600;
        mainWindow.Height = 1000;
        mainWindow.WindowState = WindowState.Normal;
        mainWindow.ShowActivated = true;
        // Continuations run asynchronously, so the code after the await does not run inline inside
        // the view model's OnStartupComplete handler.
        var startupDone = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // When the DataContext is not a MainMMViewModel, nothing completes startupDone. The wait
        // then runs the full StartupTimeout and the run ends with 1.
        if (mainWindow.DataContext is MainMMViewModel startupVm)
            startupVm.OnStartupComplete += (_, _) => startupDone.TrySetResult();
        mainWindow.Show();
        try
        {
            await startupDone.Task.WaitAsync(StartupTimeout);
        }
        catch (TimeoutException)
        {
            Log.Error("Recording aborted: the main window did not finish starting within {Timeout}.",
                StartupTimeout);
            return 1;
        }

        // The settle runs after startup, so whatever the startup event queued has run before the
        // demo context is read.
        await SettleAsync();

        // Now the vendor and point of sale have loaded. Re-resolve before recording so a
        // lesson meant for another demo is skipped rather than filmed against the wrong view.
        var demo = host.Context;
        Log.Information("Recording demo is vendor {Vendor} on point of sale {PointOfSale}",
            demo.Vendor ?? "unknown", demo.PointOfSale ?? "unknown");

        // Second pass, now with the loaded vendor and point of sale. With --lesson=all, tours that
        // do not fit this demo are logged and dropped. A named tour that does not fit refuses the
        // run, because it was asked for by name.
        targets = ResolveTargets(catalog, options, demo);
        if (targets is null)
            return 3;
        if (targets.Count == 0)
        {
            Log.Error("No tour in --lesson={Lesson} can be filmed on this demo database.", options.LessonId);
            return 3;
        }

        // Captured once and written into every timing.json, so each tour's frames name the
        // database, marker and demo that produced them.
        var source = new RecordingSource(database, facts.SyntheticMarker, demo);

        await LoadDataAsync(mainWindow);

        var overlay = new SpotlightOverlay(mainWindow)
        {
            DimsOutsideTarget = false,
            PulsesOutline = false
        };

        // One failing tour is counted and the loop moves on. The run still returns 1 at the end,
        // so a partial run is never reported as 0.
        var failures = 0;
        foreach (var target in targets)
        {
            try
            {
                await StageAndRecordLessonAsync(
                    target, staging.For(target.Id), content, host, overlay, mainWindow,
                    options, source);
            }
            catch (Exception ex)
            {
                failures++;
                Log.Error(ex, "Recording lesson {Lesson} failed", target.Id);
            }
        }

        // Clears the outline so the window is left without a leftover spotlight.
        overlay.SetTarget(null);
        return failures == 0 ? 0 : 1;
    }

    /// <summary>
    /// The tours to film. Everything except <c>--lesson=all</c> is resolved against the
    /// catalog and refused by name, so a misspelling fails here. The global list drops
    /// tours that cannot be filmed on this vendor's demo: they are not failures.
    /// </summary>
    private static List<LessonCatalogEntry>? ResolveTargets(
        LessonCatalog catalog, RecordOptions options, TrainingContext? demo)
    {
        if (options.IsAll)
        {
            var all = new List<LessonCatalogEntry>();
            foreach (var lesson in catalog.Lessons
                         .Where(l => !l.IsGuide)
                         .OrderBy(l => l.Number))
            {
                var why = demo is null
                    ? null
                    : LessonRecordingPolicy.WhyNotRecordable(lesson, demo);
                if (why is null)
                {
                    all.Add(lesson);
                }
                else
                {
                    Log.Information("Skipping {Lesson}: {Reason}", lesson.Id, why);
                }
            }
            return all;
        }

        var named = new List<LessonCatalogEntry>();
        foreach (var id in options.LessonIds)
        {
            var lesson = catalog.FindById(id);
            if (lesson is null)
            {
                Log.Error("Recording refused: no catalog entry '{Lesson}'.", id);
                return null;
            }

            var why = demo is null
                ? lesson.IsGuide
                    ? "it is a guide. A guide is performed by the user, and the recorder only films tours"
                    : null
                : LessonRecordingPolicy.WhyNotRecordable(lesson, demo);

            if (why is not null)
            {
                Log.Error("Recording refused: {Lesson} cannot be filmed here, {Reason}.",
                    lesson.Id, why);
                return null;
            }
            named.Add(lesson);
        }
        return named;
    }

    /// <summary>
    /// Puts the demo screen into the state the lesson's staging asks for, checks it,
    /// films the lesson, then restores the Set Future Price to level and the SKU view.
    /// </summary>
    private static async Task StageAndRecordLessonAsync(
        LessonCatalogEntry entry,
        RecordingStage stage,
        LessonContent content,
        ITrainingHost host,
        SpotlightOverlay overlay,
        MainMMWindow mainWindow,
        RecordOptions options,
        RecordingSource source)
    {
        var viewModel = mainWindow.DataContext as MainMMViewModel;
        // These stay null unless this method actually changed the setting. The finally block only
        // restores what was changed, and it puts back the exact index that was showing before.
        int? restoreSkuView = null;
        int? restoreSetTo = null;
        try
        {
            if (!string.IsNullOrWhiteSpace(stage.FuturePriceSetTo))
            {
                var panel = viewModel?.FuturePricePanel;
                if (panel is not null)
                {
                    // The lookup and the change run in one dispatcher call, so the index returned
                    // is the one that was selected just before this lesson's value was set.
                    restoreSetTo = mainWindow.Dispatcher.Invoke(() =>
                    {
                        var levels = panel.PriceLevelList.ToList();
                        // The match ignores case and surrounding spaces on both sides, so " Zone A
                        // " in staging.json matches a level shown as "zone a".
                        var index = levels.FindIndex(level => string.Equals(
                                level.DisplayText?.Trim(),
                                stage.FuturePriceSetTo.Trim(),
                                StringComparison.OrdinalIgnoreCase));
                        if (index < 0)
                        {
                            throw new InvalidOperationException(
                                $"Lesson '{entry.Id}': staging.json futurePriceSetTo '{stage.FuturePriceSetTo}' " +
                                $"is not a Set Future Price to level here " +
                                $"({string.Join(", ", panel.PriceLevelList.Select(level => level.DisplayText))}).");
                        }
                        var previous = panel.FuturePriceSetToSelectedIndex;
                        panel.FuturePriceSetToSelectedIndex = index;
                        return previous;
                    });
                    await SettleAsync();
                }
            }

            if (stage.SkuViewIndex is { } wantedView && viewModel is not null)
            {
                // The current view is read on the UI thread. It is only switched, and only
                // restored later, when it differs from the wanted view.
                var current = mainWindow.Dispatcher.Invoke(() => viewModel.VendorSkuTypeSelectedIndex);
                if (current != wantedView)
                {
                    restoreSkuView = current;
                    await SetSkuViewAsync(mainWindow, viewModel, wantedView);
                }
            }

            var problem = mainWindow.Dispatcher.Invoke(() =>
                RecordingStageCheck.WhyNotReady(
                    stage,
                    ReadFirstRows(mainWindow, Math.Max(1, stage.FirstRows))));
            if (problem is not null)
            {
                // Name the data to fix, in the data's own terms - never a grid row index,
                // because sorting and grouping move those.
                throw new InvalidOperationException(
                    $"Lesson '{entry.Id}' was not filmed: its screen does not show what " +
                    $"staging.json requires. Fix the demo data, not the lesson: {problem}.");
            }

            Log.Information("Stage checked for {Lesson}: {Stage}",
                entry.Id,
                stage.HasRequirements
                    ? $"view {stage.SkuView ?? "unchanged"}, locked>={stage.MinLocked}, zone>={stage.MinZonePriced}, " +
                      $"future>={stage.MinFuturePriced}, moving>={stage.MinMoving}, map>={stage.MinMapPriced} " +
                      $"in the first {stage.FirstRows} rows"
                    : $"populated grid ({stage.Reason})");

            try
            {
                await RecordLessonAsync(
                    entry, content, host, overlay, mainWindow, options, source);
            }
            catch
            {
                // Remove what was filmed before the failure, so a half-recorded tour is
                // not taken for a finished one.
                var partial = Path.Combine(options.OutputFolder, entry.Id, "frames");
                if (Directory.Exists(partial))
                    Directory.Delete(partial, recursive: true);
                throw;
            }
        }
        finally
        {
            // Restores run in reverse order of staging: the Set Future Price to level first, then
            // the SKU view.
            if (restoreSetTo is { } setTo)
            {
                var panel = viewModel?.FuturePricePanel;
                if (panel is not null)
                    mainWindow.Dispatcher.Invoke(() => panel.FuturePriceSetToSelectedIndex = setTo);
            }
            if (restoreSkuView is { } view && viewModel is not null)
                await SetSkuViewAsync(mainWindow, viewModel, view);
        }
    }

    /// <summary>
    /// Asks the grid for a SKU view, applies the filters on the UI thread and waits for
    /// the screen to settle.
    /// </summary>
    private static async Task SetSkuViewAsync(MainMMWindow mainWindow, MainMMViewModel viewModel, int index)
    {
        await mainWindow.Dispatcher.InvokeAsync(async () =>
            {
                // The suppress flag wraps only the assignment, and the finally resets it even when
                // the setter throws, so the flag is never left on. The filters are then applied
                // once, explicitly.
                viewModel.SuppressSkuViewIndex = true;
                try { viewModel.VendorSkuTypeSelectedIndex = index; }
                finally { viewModel.SuppressSkuViewIndex = false; }
                await viewModel.ApplyFiltersAsync();
            })
            .Task.Unwrap();
        await SettleAsync();
        Log.Information("Recording: SKU view set to {Index}", index);
    }

    /// <summary>
    /// The rows the main grid shows, top to bottom, as far as the count runs. Group rows
    /// are skipped.
    /// </summary>
    private static List<StagedRow> ReadFirstRows(MainMMWindow mainWindow, int count)
    {
        var rows = new List<StagedRow>();
        // Tries the name scope first. If the grid is not registered there, the code falls back to
        // searching the visual tree for an element named gcMain.
        var grid = mainWindow.FindName("gcMain") as GridControl
                   ?? FindDescendant<GridControl>(mainWindow, g => g.Name == "gcMain");
        // When the grid cannot be found, an empty list is returned and RecordingStageCheck judges
        // an empty screen.
        if (grid is null)
            return rows;

        // Stops at count data rows or at the end of the visible rows, whichever comes first. A
        // short grid yields fewer rows than asked for, and group rows do not count toward the
        // total.
        for (var index = 0; rows.Count < count && index < grid.VisibleRowCount; index++)
        {
            var rowHandle = grid.GetRowHandleByVisibleIndex(index);
            if (grid.IsGroupRowHandle(rowHandle))
                continue;

            if (grid.GetRow(rowHandle) is not MainTableViewModel row)
                continue;

            rows.Add(new StagedRow(row.Lock, row.HasZonePricing, row.VendorOwned,
                row.FuturePrice, row.FuturePriceChangeDirection, row.Sybefen_MapPriceAmt));
        }
        return rows;
    }

    private static T? FindDescendant<T>(DependencyObject root, Func<T, bool> match)
        where T : DependencyObject
    {
        // Breadth-first search, so the match nearest the root wins when several elements qualify.
        var queue = new Queue<DependencyObject>([root]);
        while (queue.Count > 0)
        {
            var element = queue.Dequeue();
            if (element is T typed && match(typed))
                return typed;

            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
                queue.Enqueue(VisualTreeHelper.GetChild(element, i));
        }
        return null;
    }

    private static async Task RecordLessonAsync(
        LessonCatalogEntry entry,
        LessonContent content,
        ITrainingHost host,
        SpotlightOverlay overlay,
        MainMMWindow mainWindow,
        RecordOptions options,
        RecordingSource source)
    {
        var lesson = content.LoadLesson(entry);

        var lessonFolder = Path.Combine(options.OutputFolder, entry.Id);
        var framesFolder = Path.Combine(lessonFolder, "frames");
        // Frames from an earlier recording of this tour are removed first, so old and new frames
        // never share a folder.
        if (Directory.Exists(framesFolder))
            Directory.Delete(framesFolder, recursive: true);
        Directory.CreateDirectory(framesFolder);

        Log.Information("Recording {Number} {Id} — {Steps} steps",
            entry.Number, entry.Id, lesson.Steps.Count);

        var timings = new List<object>();

        // Activate the main window once, before the first frame.
        mainWindow.Dispatcher.Invoke(mainWindow.Activate);

        for (var stepIndex = 0; stepIndex < lesson.Steps.Count; stepIndex++)
        {
            var step = lesson.Steps[stepIndex];
            var stepNumber = stepIndex + 1;

            // A menu closes when anything else takes the focus; it is filmed only while
            // it stays open, and opened again when it closed under the frame.
            async Task CaptureStepFrameAsync(string path)
            {
                var target = step.Target;
                if (target is null || target.Kind != LessonTargetKind.Menu)
                {
                    await CaptureFrameAsync(mainWindow, path, options.Height);
                    return;
                }

                // A menu frame is kept only when the menu is located both before and after the
                // capture, at the same place. If the bounds differ, the menu moved or closed
                // during the shot. The third failed attempt throws, so a menu is reopened at most
                // twice.
                for (var attempt = 1; ; attempt++)
                {
                    var before = host.Locate(target);
                    if (before.HasValue)
                    {
                        await CaptureFrameAsync(mainWindow, path, options.Height);
                        if (host.Locate(target) == before)
                            return;
                    }

                    if (attempt == MenuReopenAttempts)
                        throw new InvalidOperationException(
                            $"Lesson '{entry.Id}' step {stepNumber}: the menu for {target} closed before it could be filmed ({attempt} tries).");

                    Log.Warning("Recording {Id} step {Step}: menu {Target} closed before the frame; opening it again (try {Attempt})",
                        entry.Id, stepNumber, target, attempt + 1);
                    // Activated again first, because the menu closes when anything else has the
                    // focus.
                    mainWindow.Dispatcher.Invoke(mainWindow.Activate);
                    await host.MainWindow.Dispatcher
                        .InvokeAsync(() => host.PerformAsync(target))
                        .Task.Unwrap();
                    await SettleAsync();
                    overlay.SetTarget(host.Locate(target));
                    await SettleAsync();
                }
            }

            await host.MainWindow.Dispatcher
                .InvokeAsync(async () =>
                {
                    if (step.Target is not null)
                    {
                        await host.PerformAsync(step.Target);

                        // Only a menu-item step can open another window. That window is fitted
                        // inside the main window so it falls within the cropped region.
                        if (step.Target.Kind == LessonTargetKind.MenuItem)
                        {
                            // Fit whatever window the menu item opened inside the main window.
                            if (host is WpfTrainingHost wpf && wpf.LastOpenedWindow is { } opened)
                                FitInside(opened, mainWindow);
                        }
                    }

                    // ChooseAsync is only attempted on a WpfTrainingHost. On another host, a
                    // step's Choose is passed over without an error.
                    if (step.Choose is { } choose && host is WpfTrainingHost chooser
                        && !await chooser.ChooseAsync(choose.Element, choose.Item))
                    {
                        throw new InvalidOperationException(
                            $"Lesson '{entry.Id}' step {stepNumber}: could not choose '{choose.Item}' in {choose.Element}.");
                    }
                })
                .Task.Unwrap();

            // Park the cursor so no hover menu or tooltip is filmed.
            ParkCursor(mainWindow);
            await SettleAsync();
            var located = step.Target is null ? null : host.Locate(step.Target);
            // Key targets are not required to have a screen position. Any other target that cannot
            // be located fails the tour, rather than being filmed without its outline.
            if (step.Target is not null && located is null && step.Target.Kind != LessonTargetKind.Key)
                throw new InvalidOperationException(
                    $"Lesson '{entry.Id}' step {stepNumber} targets {step.Target} but it could not be located on screen.");
            overlay.SetTarget(located);

            // The action frames film the screen after the step; the hold frame is the last.
            await SettleAsync();
            var actionFrames = options.ActionFrames;
            // Integer milliseconds per frame. At 30 fps this is 1000 / 30 = 33 ms. Above 1000 fps
            // the division gives 0, which is raised to 1.
            var frameDelayMs = Math.Max(1, 1000 / options.Fps);
            for (var af = 0; af < actionFrames; af++)
            {
                await CaptureStepFrameAsync(
                    Path.Combine(framesFolder, $"{stepNumber:D3}-a{af:D3}.png"));
                await Task.Delay(frameDelayMs);
            }
            await CaptureStepFrameAsync(Path.Combine(framesFolder, $"{stepNumber:D3}-hold.png"));

            var callouts = new List<object>();
            foreach (var callout in step.Callouts ?? [])
            {
                // Located against the screen as it was just filmed, so the picture and
                // the box agree.
                var box = mainWindow.Dispatcher.Invoke(() => CalloutLocator.Resolve(
                    mainWindow, host, callout, options.Height));
                // A callout that cannot be placed fails the tour, so timing.json never holds a box
                // with no position.
                if (box is null)
                    throw new InvalidOperationException(
                        $"Lesson '{entry.Id}' step {stepNumber}: callout {callout} (\"{callout.At}\") is not on screen.");

                callouts.Add(new
                {
                    name = callout.ToString(),
                    at = callout.At,
                    seconds = callout.Seconds,
                    x = box.Value.X,
                    y = box.Value.Y,
                    width = box.Value.Width,
                    height = box.Value.Height
                });
            }

            object? opens = null;
            if (step.Opens is { } opened2)
            {
                opens = await RecordOpenedScreenAsync(
                    entry, stepNumber, opened2, host, overlay, mainWindow, framesFolder, options);
            }

            timings.Add(new
            {
                step = stepNumber,
                title = step.Title,
                say = step.Say,
                audio = step.Audio is null ? null : "audio/" + Path.GetFileName(step.Audio),
                target = step.Target?.ToString(),
                callouts,
                opens,
                actionFrames,
                fps = options.Fps
            });

            // Clears what the step did on the host, and its outline, before the next step is
            // performed, so nothing carries into the next frame.
            host.Cleanup();
            overlay.SetTarget(null);
            await SettleAsync();
        }

        // Close whatever windows the steps opened, so none is left over the next tour.
        if (host is WpfTrainingHost wpfHost)
        {
            // Opened windows are closed on the UI thread, and the screen is settled before the
            // next tour starts.
            mainWindow.Dispatcher.Invoke(wpfHost.CloseOpenedWindows);
            await SettleAsync();
        }

        var timing = new
        {
            id = entry.Id,
            number = entry.Number,
            title = entry.Title,
            summary = entry.Summary,
            series = entry.Series,
            part = entry.Part,
            recordedAtUtc = DateTime.UtcNow.ToString("O"),
            database = source.Database,
            syntheticMarker = source.SyntheticMarker,
            vendor = source.Demo.Vendor,
            pointOfSale = source.Demo.PointOfSale,
            appVersion = AlveTroVersionSettings.ProgramVersionSemVer,
            fps = options.Fps,
            height = options.Height,
            steps = timings
        };

        // timing.json is written only after every step has been filmed, so a tour that throws
        // partway never gets a new timing.json.
        File.WriteAllText(
            Path.Combine(lessonFolder, "timing.json"),
            JsonSerializer.Serialize(timing, new JsonSerializerOptions { WriteIndented = true }));

        Log.Information("Recorded {Id}: {Frames} frames",
            entry.Id, Directory.GetFiles(framesFolder, "*.png").Length);
    }

    /// <summary>
    /// Shows the second screen a step opens and films it. The step's command opens a
    /// dialog on the UI thread; WhileDialogOpenAsync films it while it is open.
    /// </summary>
    private static async Task<object> RecordOpenedScreenAsync(
        LessonCatalogEntry entry,
        int stepNumber,
        LessonOpens opens,
        ITrainingHost host,
        SpotlightOverlay overlay,
        MainMMWindow mainWindow,
        string framesFolder,
        RecordOptions options)
    {
        var why = ScreenPreviewPolicy.WhyNotAllowed(opens);
        if (why is not null)
            throw new InvalidOperationException(
                $"Lesson '{entry.Id}' step {stepNumber} cannot open a screen: {why}.");

        // Whatever the step aimed at is not part of the screen being filmed; the
        // second screen is alone in the frame.
        host.Cleanup();
        overlay.SetTarget(null);
        await SettleAsync();

        var frameDelayMs = Math.Max(1, 1000 / options.Fps);
        // WhileDialogOpenAsync is started on the UI thread, and Unwrap waits until the filming
        // callback has finished.
        await mainWindow.Dispatcher.InvokeAsync(
                () => ScreenshotRunner.WhileDialogOpenAsync(
                    mainWindow,
                    () => ScreenshotRunner.InvokeAsync(
                        mainWindow.DataContext, opens.Command, null),
                    async dialog =>
                    {
                        // Compared without regard to case. If the command opened a different
                        // dialog than the one the lesson expects, the tour fails instead of
                        // filming the wrong screen.
                        if (!dialog.Title.Equals(opens.Dialog, StringComparison.OrdinalIgnoreCase))
                            throw new InvalidOperationException(
                                $"Lesson '{entry.Id}' step {stepNumber}: {opens.Command} opened " +
                                $"'{dialog.Title}', not '{opens.Dialog}'.");

                        FitInside(dialog, mainWindow);
                        await SettleAsync();

                        for (var af = 0; af < options.ActionFrames; af++)
                        {
                            await CaptureFrameAsync(mainWindow,
                                Path.Combine(framesFolder, $"{stepNumber:D3}-o{af:D3}.png"),
                                options.Height);
                            await Task.Delay(frameDelayMs);
                        }
                        await CaptureFrameAsync(mainWindow,
                            Path.Combine(framesFolder, $"{stepNumber:D3}-open.png"),
                            options.Height);
                    }))
            .Task.Unwrap();

        await SettleAsync();
        Log.Information("Recording: step {Step} showed '{Dialog}'", stepNumber, opens.Dialog);

        return new
        {
            at = opens.At,
            dialog = opens.Dialog,
            name = opens.Name,
            search = opens.Search,
            frames = options.ActionFrames
        };
    }

    /// <summary>
    /// Sizes a dialog to fit inside the main window, with a 24 px margin on each side,
    /// and centers it there.
    /// </summary>
    private static void FitInside(Window dialog, Window mainWindow)
    {
        dialog.WindowState = WindowState.Normal;
        // Shrinks the dialog but never enlarges it. For example, with the main window at 1600 x
        // 1000 and a dialog 1800 wide, the width becomes 1552, and Left becomes 0 + (1600 - 1552)
        // / 2 = 24.
        dialog.Width = Math.Min(dialog.ActualWidth, mainWindow.ActualWidth - 48);
        dialog.Height = Math.Min(dialog.ActualHeight, mainWindow.ActualHeight - 48);
        dialog.Left = mainWindow.Left + (mainWindow.ActualWidth - dialog.Width) / 2;
        dialog.Top = mainWindow.Top + (mainWindow.ActualHeight - dialog.Height) / 2;
    }

    /// <summary>How long a frame may stay covered before filming fails.</summary>
    private static readonly TimeSpan CoveredTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Saves a frame of the screen. A frame covered by something else is taken again
    /// once it clears, and a screen that stays covered past the limit fails the lesson.
    /// </summary>
    private static async Task CaptureFrameAsync(MainMMWindow mainWindow, string path, int height)
    {
        // The 30-second deadline covers the whole retry loop, not each attempt. Attempts run every
        // 500 ms.
        var deadline = DateTime.UtcNow + CoveredTimeout;
        var warned = false;
        while (true)
        {
            var got = mainWindow.Dispatcher.Invoke(() =>
            {
                var why = ScreenOwnership.WhyNotOwned(mainWindow);
                if (why is null)
                {
                    VisualCapture.SaveScreenFrame(mainWindow, path, height);
                    // Ownership is checked again after saving, because something can cover the
                    // window while the frame is being taken.
                    why = ScreenOwnership.WhyNotOwned(mainWindow);
                }

                // A frame that was covered is deleted, so no defective PNG is kept.
                if (why is not null)
                    File.Delete(path);
                return why;
            });

            if (got is null)
            {
                if (warned)
                    Log.Information("Recording: screen clear again; frame {Frame} retaken",
                        Path.GetFileName(path));
                return;
            }

            // The deadline is checked only after a failed attempt, so one last attempt is always
            // made before giving up.
            if (DateTime.UtcNow >= deadline)
                throw new InvalidOperationException(
                    $"Frame {Path.GetFileName(path)} was not kept: {got}.");

            if (!warned)
            {
                Log.Warning("Recording: frame {Frame} covered ({Why}); waiting up to {Timeout} for the screen to " +
                            "clear", Path.GetFileName(path), got, CoveredTimeout);
                warned = true;
            }
            await Task.Delay(500);
        }
    }

    private static async Task LoadDataAsync(MainMMWindow mainWindow)
    {
        try
        {
            if (mainWindow.DataContext is null)
                return;

            // The refresh is invoked by name. Any failure here only logs a warning, and filming
            // goes on with whatever the grid already shows.
            await ScreenshotRunner.InvokeAsync(mainWindow.DataContext, "RefreshDataAsync", null);
            await SettleAsync();
            Log.Information("Recording: main grid refreshed");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Recording: could not refresh the main grid; continuing with what is on screen");
        }
    }

    /// <summary>How long the screen is given to settle after an action.</summary>
    private static readonly TimeSpan SettleDelay = TimeSpan.FromMilliseconds(400);

    /// <summary>
    /// Everything that decides what a frame shows, captured once at startup: the database
    /// actually opened and what the product read from the demo, so a lesson's timing.json
    /// records which data produced the frames next to it.
    /// </summary>
    private sealed record RecordingSource(
        string Database,
        string SyntheticMarker,
        TrainingContext Demo);

    /// <summary>
    /// Waits the settle delay, then until the dispatcher has run everything above
    /// context-idle priority.
    /// </summary>
    private static async Task SettleAsync()
    {
        await Task.Delay(SettleDelay);
        // Yielding at ContextIdle lets queued layout, render and data-binding work run before the
        // caller continues.
        await Dispatcher.Yield(DispatcherPriority.ContextIdle);
    }

    #endregion
}
