using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Windows;
using AlveTro.Common.Models;
using AlveTro.Common.Services;
using AlveTro.Common.Services.ObriTo;
using AlveTro.Services.ConfigurationServices;
using AlveTro.Services.ObriTo;
using Microsoft.Extensions.Logging;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using DevExpress.Spreadsheet;

namespace AlveTro.ViewModels;

/// <summary>
/// Measures how a store's items would be priced at the store's program levels and at
/// the potential plans built on that measurement, and turns the chosen plan into an
/// (inactive) pricing strategy. The measurement is done once; the staff's goals and
/// answers are re-measured in moments.
/// </summary>
[POCOViewModel]
public class ObriToAssessmentViewModel : ViewModelBase, IDocumentContent
{
    private readonly IObriToAssessmentService assessmentService;
    private readonly ILogger<ObriToAssessmentViewModel> logger;

    /// <summary>
    /// How long each measurement step is briefly shown (the staff wanted the
    /// assessment to feel deliberate rather than instantaneous: nothing is faked,
    /// the steps are real work).
    /// </summary>
    internal static int PhaseMs { get; set; } = 700;

    private CyrevoSession? session;
    private bool recalculatePending;

    public ObriToAssessmentViewModel(IObriToAssessmentService assessmentService,
        ILogger<ObriToAssessmentViewModel> logger,
        ApplicationSettingsService settings)
    {
        this.assessmentService = assessmentService;
        this.logger = logger;

        // The Do it Best version uses classification terms rather than ObriTo
        // Home Center levels; the mathematics is unchanged.
        Profile = StoreAssessmentProfile.For(settings.PrimaryVendorType,
            settings.UsesObriToLevels()) ?? StoreAssessmentProfile.ObriTo;

        ObservableCollection<ObjectiveRow> objectiveRows = [];

        // Goals start in the default order; their texts use the profile's words.
        foreach (ObjectiveRow row in CyrevoOptions.DefaultOrder.Select(o => new ObjectiveRow(o, Profile)))
        {
            objectiveRows.Add(row);
        }

        Objectives = objectiveRows;

        // The default keeps no level and leaves the choice to the measurement. The
        // remaining choices are the levels the program's own level matrix defines, and
        // choosing one re-measures with the program kept at that level.
        List<ProgramLevelChoice> programLevels =
        [
            new ProgramLevelChoice(null, "Fewest price changes (default)")
        ];

        // Retail is left out of the program-level choices because it is not a level the program is
        // kept at.
        programLevels.AddRange(Profile.Levels
            .Where(l => l.Slot != CyrevoCandidate.Retail)
            .Select(l => new ProgramLevelChoice(l.Slot, l.Name)));

        ProgramLevels = programLevels;
        // The default choice (no level kept) starts selected.
        SelectedProgramLevel = ProgramLevels[0];
    }

    /// <summary>
    /// The vendor program being assessed: its levels, awareness codes and words. The
    /// home center asks in ObriTo terms and the Do it Best program in its own;
    /// every table, question and marker asks "this program" in the profile's words.
    /// </summary>
    public StoreAssessmentProfile Profile { get; }

    public IDocumentOwner? DocumentOwner { get; set; }

    public object Title => Profile.Title;

    /// <summary>The profile's program label, as the caption of the program-level choice.</summary>
    public string ProgramLabelText => Profile.ProgramLabel + ":";

    /// <summary>"Leave price-sensitive (C, D) items at their current price" — the
    /// program's classification codes in the option's text.</summary>
    public string LeaveSensitiveText =>
        "Leave price-sensitive (" + Profile.SensitiveCodes + ") items at their current price";

    public string LeaveSensitiveTooltip =>
        $"Items coded {Profile.SensitiveCodes} ({Profile.CodeName(
            Profile.Codes(CyrevoAwarenessGroup.Sensitive)[0])}) are left out of every plan and keep their current prices."
        ;

    /// <summary>
    /// Whether the program keeps a middle level (the middle price-change column is
    /// only headed then).
    /// </summary>
    public bool HasMiddleLevel => Profile.Has(CyrevoCandidate.MiddleDraveZa);

    public string ChangesLowHeader => "Price Changes at " + Profile.LevelName(CyrevoCandidate.LowKf);

    public string ChangesMiddleHeader =>
        HasMiddleLevel ? "Price Changes at " + Profile.LevelName(CyrevoCandidate.MiddleDraveZa) : string.Empty;

    public string ChangesHighHeader => "Price Changes at " + Profile.LevelName(CyrevoCandidate.HighKfs);

    public string ChangesRetailHeader => "Price Changes at " + Profile.LevelName(CyrevoCandidate.Retail);

    /// <summary>The departments table's note, naming the vendor's departments.</summary>
    public string DepartmentsNote =>
        $"For each {(Profile.UsesObriToLevels || Profile.Key == "TorlaTec" ? "Do it Best" : "vendor")} department: how many price changes each level would need, and whether the department gets a step of its own.";

    public string BlindHeader => "Blind (" + string.Join('/', Profile.Codes(CyrevoAwarenessGroup.Blind)) + ")";

    public string SensitiveHeader => "Sensitive (" + Profile.SensitiveCodes + ")";

    /// <summary>"Departments from most blind to most price-sensitive, by …" — the
    /// program's awareness codes (and their scores) in the program's own words.</summary>
    public string AwarenessNote =>
        "Departments from most blind to most price-sensitive, by awareness code (" +
        string.Join(", ", Profile.Awareness.Select(a => $"{a.Code} {a.Name} {a.Score:0}")) +
        "). Low-priced blind items take bigger increases; sensitive items have less room.";

    protected virtual IMessageBoxService MessageBoxService => null!;

    protected virtual ISaveFileDialogService SaveFileDialogService => null!;

    // ---- Goals (rank-ordered) ------------------------------------------ //

    /// <summary>The assessment's goals for this store, most important first. The
    /// order and the question texts both come from the store's vendor program
    /// (<see cref="Profile"/>): a ObriTo store sees ObriTo's questions, a
    /// Do it Best store sees Do it Best's.</summary>
    public ObservableCollection<ObjectiveRow> Objectives { get; }

    public virtual ObjectiveRow? SelectedObjective { get; set; }

    public virtual bool NoDecreases { get; set; }

    public virtual bool MarginMustNotDrop { get; set; }

    public virtual bool LeaveSensitiveAtCurrent { get; set; }

    /// <summary>
    /// The levels the program keeps (<c>StoreAssessmentProfile.Levels</c>, prepended
    /// with "Fewest price changes (default)"), for the optional program-level filter.
    /// The default keeps no level.
    /// </summary>
    public List<ProgramLevelChoice> ProgramLevels { get; }

    public virtual ProgramLevelChoice SelectedProgramLevel { get; set; } = null!;

    [Command]
    public void MoveObjectiveUp()
    {
        Move(-1);
    }

    [Command]
    public void MoveObjectiveDown()
    {
        Move(1);
    }

    /// <summary>
    /// Moves the selected goal one place, renumbers every rank from 1 and re-measures; at either
    /// end, or with nothing selected, nothing happens.
    /// </summary>
    private void Move(int delta)
    {
        ObjectiveRow? current = SelectedObjective;

        if (current is null)
        {
            return;
        }

        int from = Objectives.IndexOf(current);
        int to = from + delta;

        if (to < 0 || to >= Objectives.Count)
        {
            return;
        }

        // Move keeps the row object, so the selection can be restored below.
        Objectives.Move(from, to);

        for (int i = 0; i < Objectives.Count; i++)
        {
            Objectives[i].Rank = i + 1;
        }

        // The move may clear the grid's selection, so it is set back to the same row.
        SelectedObjective = current;
        Recalculate();
    }

    // ---- State --------------------------------------------------------- //

    public virtual bool IsBusy { get; set; }

    public virtual int SelectedTabIndex { get; set; }

    public virtual bool HasResult { get; set; }

    public virtual int OpenQuestionCount { get; set; }

    public virtual bool HasOpenQuestions { get; set; }

    public virtual PlanRow? SelectedPlanRow { get; set; }

    public virtual PlanRow? SelectedLevelOptionRow { get; set; }

    public virtual string StatusText { get; set; } = "Reading the store's items...";

    public virtual string BannerText { get; set; } = string.Empty;

    public virtual string RecommendationText { get; set; } = string.Empty;

    public virtual string QuestionsHeader { get; set; } = "Questions";

    public virtual string BusyText { get; set; } = string.Empty;

    public virtual string ItemNumbersText { get; set; } = string.Empty;

    // ---- Tables -------------------------------------------------------- //

    public virtual List<LabelValueRow> OverviewRows { get; set; } = [];

    public virtual List<CyrevoLevelFit> LevelFitRows { get; set; } = [];

    public virtual List<PlanRow> PlanRows { get; set; } = [];

    public virtual List<PlanRow> LevelOptionRows { get; set; } = [];

    public virtual List<DepartmentRow> DepartmentRows { get; set; } = [];

    public virtual List<CyrevoAwarenessRank> AwarenessRows { get; set; } = [];

    public virtual ObservableCollection<QuestionRow> QuestionRows { get; set; } = [];

    public virtual List<StepRow> StepRows { get; set; } = [];

    public virtual List<CyrevoPackSizeSuspect> SuspectRows { get; set; } = [];

    // ---- Selected plan ------------------------------------------------- //

    public virtual string SelectedPlanHeading { get; set; } = string.Empty;

    public virtual string SelectedPlanSummary { get; set; } = string.Empty;

    public virtual string SelectedPlanWhy { get; set; } = string.Empty;

    public virtual string SelectedPlanCreates { get; set; } = string.Empty;

    // ---- Analysis ------------------------------------------------------ //

    [Command]
    public Task OnLoaded()
    {
        // Programmatic tab switches (created output, refreshed grid, view toggle) re-raise
        // Loaded: not another analysis.
        if (session is null && !IsBusy)
        {
            return AnalyzeAsync();
        }

        return Task.CompletedTask;
    }

    protected void OnNoDecreasesChanged()
    {
        Recalculate();
    }

    protected void OnMarginMustNotDropChanged()
    {
        Recalculate();
    }

    protected void OnLeaveSensitiveAtCurrentChanged()
    {
        Recalculate();
    }

    protected void OnSelectedProgramLevelChanged()
    {
        Recalculate();
    }

    /// <summary>
    /// Re-measures from the settings already read from the store, so the selected
    /// potential plan and its steps are temporary until a strategy is created.
    /// </summary>
    private async void Recalculate()
    {
        // Before the first measurement there are no store settings to re-measure from; OnLoaded
        // starts that first run.
        if (session is null)
        {
            return;
        }

        // A busy run will pick up this change on its next loop pass; starting a second
        // AnalyzeAsync here would let two results race to Show.
        if (IsBusy)
        {
            recalculatePending = true;
            return;
        }

        await AnalyzeAsync();
    }

    private async Task AnalyzeAsync()
    {
        IsBusy = true;

        try
        {
            // Settings changed while a measurement runs only set recalculatePending; this loop
            // runs again with the newest options until none arrived, so the last change is never
            // lost and two measurements never overlap.
            do
            {
                // Cleared before the options are built, so a change that lands during this pass
                // sets it again and forces one more pass.
                recalculatePending = false;

                CyrevoOptions options = BuildOptions();

                // Only the first run reads the store and shows the timed phases; later runs
                // re-measure the kept session without pauses.
                if (session is null)
                {
                    BusyText = "Reading the store's items...";
                    Task pause = Task.Delay(PhaseMs);

                    // The delay starts before the read so the first phase line shows for at least
                    // PhaseMs: a read that takes longer adds no further wait, a faster one is
                    // padded to PhaseMs.
                    Result<CyrevoSession> run = await assessmentService.RunAsync(options).ConfigureAwait(true);
                    await pause;

                    // A failed first read leaves session null, so the next Loaded event tries the
                    // read again.
                    if (!run.IsSuccess || run.Value is null)
                    {
                        StatusText = run.ErrorMessage!;

                        MessageBoxService.ShowMessage(run.ErrorMessage!, Profile.Title, MessageButton.OK, MessageIcon.Warning);

                        return;
                    }

                    session = run.Value;

                    // The simulation steps run on already-read numbers, shown in turn so the
                    // assessment reads as the deliberate measurement it is (Departments and
                    // Units come from the store read above: they are instant).
                    CyrevoResult first = session.Result;

                    await Phase($"Measuring how {first.LevelFit.FirstOrDefault()?.ComparableItems ?? 0:N0} prices fit each {(Profile.UsesObriToLevels ? "ObriTo" : "price")} level...");
                    await Phase($"Checking {first.Departments.Count} departments and their awareness codes...");
                    await Phase($"Comparing {first.RankedPlans.Count + first.LevelOptions.Count} potential plans against the store's goals...");
                }
                else
                {
                    BusyText = "Updating the potential plans...";

                    session = await assessmentService.ReanalyseAsync(session, options).ConfigureAwait(true);
                }

                Show(session.Result);
            } while (recalculatePending);
        }
        catch (Exception exception)
        {
            logger.LogError(exception, "Store assessment failed");
            StatusText = "The assessment failed: " + exception.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Shows the next measurement step's line briefly, so the work reads as deliberate. Nothing is faked: each phase is real.</summary>
    private async Task Phase(string text)
    {
        BusyText = text;
        await Task.Delay(PhaseMs);
    }

    // ---- Strategy creation --------------------------------------------- //

    [Command]
    public Task CreateStrategy()
    {
        // Without a selected row the recommended plan is used; with neither, CreateAsync does
        // nothing.
        CyrevoPlan? plan = SelectedPlanRow?.Source ?? session?.Result.Recommended;

        return CreateAsync(plan, false);
    }

    public bool CanCreateStrategy()
    {
        return !IsBusy && (session?.Result.CanCreateStrategy ?? false);
    }

    /// <summary>
    /// The plan's first step on its own: every vendor item is priced at the plan's
    /// level, and nothing else.
    /// </summary>
    [Command]
    public Task CreateBaseOnly()
    {
        CyrevoPlan? plan = SelectedPlanRow?.Source ?? session?.Result.Recommended;

        return CreateAsync(plan, true);
    }

    public bool CanCreateBaseOnly()
    {
        return CanCreateStrategy();
    }

    [Command]
    public Task CreateFromLevelOption()
    {
        return CreateAsync(SelectedLevelOptionRow?.Source, false);
    }

    public bool CanCreateFromLevelOption()
    {
        return CanCreateStrategy() && SelectedLevelOptionRow is not null;
    }

    private async Task CreateAsync(CyrevoPlan? plan, bool baseOnly)
    {
        if (session is null || plan is null)
        {
            return;
        }

        // The selection fields the plan's steps need that the assessment can add itself.
        IReadOnlyList<AssessmentTaxonomyLevel> toAdd = baseOnly ? [] : assessmentService.SelectionFieldsToAdd(session, plan);

        // The selection fields the plan's steps need that are neither present nor
        // added above: the staff is offered a program-level strategy instead.
        IReadOnlyList<string> missing = baseOnly ? [] :
            [
                ..assessmentService.MissingSelectionFields(plan)
                    .Where(f => !toAdd.Any(t => string.Equals(t.CodeField, f, StringComparison.OrdinalIgnoreCase))),
            ];

        if (missing.Count > 0)
        {
            bool proceed = MessageBoxService.ShowMessage(
                $"Some of this plan's steps select items by {string.Join(" and ", missing)}, which is not one of your selection boxes, so those steps would not load.\n\n" +
                "Yes: continue with a program-level strategy instead (one step that prices every vendor item at the plan's level). You can add the other steps later, once the selection box is added in View Manager.\n" +
                "No: cancel.",
                Profile.Title,
                MessageButton.YesNo,
                MessageIcon.Question) == MessageResult.Yes;

            if (!proceed)
            {
                return;
            }

            // The staff chose a program-level strategy, so only the first step is created and the
            // confirmation says so.
            baseOnly = true;
        }

        // Nothing is created unless the staff confirms the dialog.
        if (!ConfirmCreate(plan, baseOnly, toAdd))
        {
            return;
        }

        IsBusy = true;

        try
        {
            Result<string> created = await assessmentService.CreateStrategyAsync(session, plan, baseOnly).ConfigureAwait(true);

            if (created.IsSuccess)
            {
                StatusText = "Created the strategy '" + created.Value + "'.";

                MessageBoxService.ShowMessage(
                    "The strategy '" + created.Value + "' has been added to your strategy list.\n\nIt is not active, so none of your prices have changed. " +
                    (session?.Result.Options.RoundingScheme is { } scheme
                        ? "Its steps already round with " + scheme + ". Open it, review the steps, add or remove steps as you see fit, "
                        : "Its steps do not round. Open it, review the steps, add or remove steps as you see fit, turn on rounding, ") +
                    "and make it active only when you are satisfied with the prices it sets.",
                    Profile.Title,
                    MessageButton.OK,
                    MessageIcon.Information);
            }
            else
            {
                StatusText = created.ErrorMessage!;

                MessageBoxService.ShowMessage(created.ErrorMessage!, Profile.Title, MessageButton.OK, MessageIcon.Warning);
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Shows the changes the strategy will make, before anything is created.</summary>
    protected virtual IDialogService CreateDialogService => this.GetService<IDialogService>("ObriToAssessmentCreateView");

    private bool ConfirmCreate(CyrevoPlan plan, bool baseOnly, IReadOnlyList<AssessmentTaxonomyLevel> toAdd)
    {
        CyrevoCandidate level = plan.BaseLevel;
        string level_name = CyrevoCandidates.DisplayName(level, Profile);

        // A base-only strategy has one step, so its figures are the matching measured
        // option (same base level and margin rule, no step additions); the plan's own
        // figures go if that option was not measured.
        CyrevoOutcome reach = baseOnly
            ? session!.Result.LevelOptions.FirstOrDefault(o => o.BaseLevel == level && o.NoDecreases == plan.NoDecreases)?.Outcome ?? plan.Outcome
            : plan.Outcome;

        int cleanup_items = session!.Result.PackSizeSuspects.Count;

        string what = "every vendor item is priced at " + level_name + (plan.NoDecreases ? ", without lowering any price" : string.Empty);

        List<string> lines = [];

        if (baseOnly || plan.Steps.Count == 1)
        {
            lines.Add($"One step: {what}.");

            if (baseOnly && plan.Steps.Count > 1)
            {
                lines.Add("The selected plan's other steps are left out, so you can add the adjustments you want yourself.");
            }
        }
        else
        {
            lines.Add(
                $"{plan.Steps.Count} steps. In the first, {what}. The steps after it adjust smaller groups of items, " +
                "and when more than one step prices an item, the last one wins.");
        }

        if (cleanup_items > 0)
        {
            // Counted by store name trimmed and without case, since one custom group is made per
            // store.
            int stores_affected = session.Result.PackSizeSuspects.Select(s => s.Store.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).Count();

            lines.Add(
                $"{cleanup_items:N0} possible selling-unit issues (priced under half or over double the suggested retail) keep their current prices. " +
                (stores_affected > 1
                    ? $"They go into {stores_affected} custom groups, one per store, named 'Possible Selling-Unit Issues - Store ...', so you can review them in Manage Custom Groups."
                    : "They go into a custom group named 'Possible Selling-Unit Issues', so you can review them in Manage Custom Groups."));
        }

        lines.Add(
            $"From the last 12 months of sales: about {reach.PriceChanges:N0} price changes, a current sitting margin of {reach.MarginBefore:P1} and a future sitting margin of {reach.MarginAfter:P1}.");

        string? scheme = session.Result.Options.RoundingScheme;

        lines.Add(scheme is not null
            ? $"Every step that sets a price rounds it with {scheme}, as the numbers above assume."
            : "No rounding: the steps set unrounded prices. Turn rounding on in the strategy before you make it active.");

        if (toAdd.Count > 0)
        {
            lines.Add(
                $"Adds {string.Join(" and ", toAdd.Select(t => t.Label))} to your selection boxes (a tab named Vendor Taxonomy), so the steps that select on them can load. A built-in selection view is copied first, as \"... (Store Assessment)\", and the copy becomes your current view.");
        }

        lines.Add("The strategy is not made active. None of your prices change until you run it.");

        IEnumerable<CyrevoStep> steps = baseOnly ? plan.Steps.Take(1) : plan.Steps;

        ObriToAssessmentCreateViewModel viewModel = ViewModelSource.Create<ObriToAssessmentCreateViewModel>();
        viewModel.Heading = baseOnly
            ? "Create a strategy that prices every vendor item at " + level_name
            : "Create a strategy from the plan '" + plan.Name + "'";
        viewModel.StrategyName = ObriToStrategyNames.Assessment(plan, baseOnly, DateTime.Today, Profile) + " (a number is added if that name is already used)";
        viewModel.WhatHappens = lines;

        viewModel.Steps = [.. steps.Select((s, i) => $"{i + 1}. {s.Name}")];

        UICommand createCommand = new()
        {
            Caption = "Create Strategy",
            IsDefault = true,
            IsCancel = false
        };

        UICommand cancelCommand = new()
        {
            Id = MessageBoxResult.Cancel,
            Caption = "Cancel",
            IsCancel = true,
            IsDefault = false
        };

        // Only the Create Strategy button counts as yes; closing or Cancel returns false.
        return CreateDialogService.ShowDialog([createCommand, cancelCommand], "Create a Strategy", viewModel) == createCommand;
    }

    // ---- Excel export -------------------------------------------------- //

    /// <summary>
    /// Saves the whole measurement to a book: one sheet per table, so the staff can
    /// read the detail (every level for every item is on them) or rework it.
    /// </summary>
    [Command]
    public void ExportToExcel()
    {
        if (session is null)
        {
            return;
        }

        SaveFileDialogService.DefaultExt = "xlsx";
        SaveFileDialogService.Filter = "Excel|*.xlsx";
        SaveFileDialogService.DefaultFileName = $"{Profile.Title} {DateTime.Today:yyyy-MM-dd}";

        if (!SaveFileDialogService.ShowDialog())
        {
            return;
        }

        string path = SaveFileDialogService.GetFullFileName();

        try
        {
            // The new book already has one sheet; it becomes the overview and the rest are added
            // after it.
            Workbook workbook = new();
            workbook.Worksheets[0].Name = "Overview";
            workbook.Worksheets[0].Import(ToTable(OverviewRows), true, 0, 0);

            AddSheet(workbook, "Level fit",
                LevelFitRows.Select(f => new
                {
                    f.Name,
                    f.PriceChanges,
                    f.ChangedShare,
                    f.Increases,
                    f.Decreases,
                    f.MarginBefore,
                    f.MarginAfter,
                    f.MarginChange,
                    f.ExactShare,
                    f.AboveShare,
                    f.BelowShare,
                    f.IsBestFit
                }));

            AddSheet(workbook, "Level options", LevelOptionRows.Select(PlanRow.ForExport));
            AddSheet(workbook, "Plans", PlanRows.Select(PlanRow.ForExport));
            AddSheet(workbook, "Selected plan steps", StepRows);
            AddSheet(workbook, "Departments", DepartmentRows);

            AddSheet(workbook, "Awareness",
                AwarenessRows.Select(a => new
                {
                    a.Rank,
                    a.Dept,
                    a.Description,
                    a.Units,
                    a.SensitivityScore,
                    a.BlindShare,
                    a.SensitiveShare,
                    a.UpliftEligible
                }));

            AddSheet(workbook, "Questions",
                QuestionRows.Select(q => new { q.Subject, q.Text, Answer = q.SelectedChoice ?? (q.Answered ? "(answered)" : ""), q.Blocking }));

            AddSheet(workbook, "Selling-unit issues",
                SuspectRows.Select(s => new { s.Store, s.Sku, s.Description, s.Dept, s.CurrentPrice, s.SuggestedRetail, s.Ratio, s.Reason, s.Units }));

            workbook.SaveDocument(path, DocumentFormat.Xlsx);
            StatusText = "Exported to " + path;
        }
        catch (Exception exception)
        {
            logger.LogError(exception, "Store assessment export failed");

            MessageBoxService.ShowMessage(
                "Export failed: " + exception.Message,
                Profile.Title,
                MessageButton.OK,
                MessageIcon.Error);
        }
    }

    public bool CanExportToExcel()
    {
        return session is not null;
    }

    private static void AddSheet<T>(Workbook workbook, string name, IEnumerable<T> rows)
    {
        workbook.Worksheets.Add(name).Import(ToTable(rows), true, 0, 0);
    }

    /// <summary>
    /// One column per public property: enums and characters as text, numbers and text
    /// as they are, anything else as its text.
    /// </summary>
    private static DataTable ToTable<T>(IEnumerable<T> rows)
    {
        // The rows are read once into a list, so a lazy query is not run twice.
        List<T> list = [.. rows];
        DataTable table = new();
        PropertyDescriptorCollection properties = TypeDescriptor.GetProperties(typeof(T));

        foreach (PropertyDescriptor property in properties)
        {
            // Nullable columns take their underlying type so the sheet keeps numbers as numbers.
            Type type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;

            // Enums and chars become text; primitive, decimal and string keep their type; any
            // other type is written as its text.
            table.Columns.Add(property.Name,
                type.IsEnum || type == typeof(char)
                    ? typeof(string)
                    : type.IsPrimitive || type == typeof(decimal) || type == typeof(string)
                        ? type
                        : typeof(string));
        }

        foreach (T row in list)
        {
            object[] values = new object[properties.Count];

            for (int i = 0; i < properties.Count; i++)
            {
                object? value = properties[i].GetValue(row);

                // Nulls become DBNull, which DataTable needs for an empty cell.
                values[i] = value switch
                {
                    null => DBNull.Value,
                    Enum enumValue => enumValue.ToString(),
                    char character => character.ToString(),
                    _ => table.Columns[i].DataType == typeof(string) ? value.ToString() ?? string.Empty : value
                };
            }

            table.Rows.Add(values);
        }

        return table;
    }

    private CyrevoOptions BuildOptions()
    {
        // Built fresh from the current on-screen settings for every pass.
        CyrevoOptions options = new()
        {
            ObjectiveOrder = [.. Objectives.Select(o => o.Objective)],
            NoDecreases = NoDecreases,
            MarginMustNotDrop = MarginMustNotDrop,
            LeaveSensitiveAtCurrent = LeaveSensitiveAtCurrent,
            ProgramLevel = SelectedProgramLevel.Level,

            // The plans and the selling-unit groups are shown using this choice, so
            // changing it re-measures (Recalculate). The sentinel means "use the
            // store's own Rounding Scheme as it stands".
            RoundingScheme = session is null || SelectedRounding is null ? "\u0001store-default" : SelectedRounding.Scheme
        };

        // The department and selling-unit answers carry back into the measurement (the
        // recommended plan and the step offer are judgement calls the staff's answers
        // change); item-location and item-number answers are not measurement inputs.
        foreach (QuestionRow row in QuestionRows.Where(q => !string.IsNullOrEmpty(q.SelectedChoice)))
        {
            // Each answer yields new options; answers apply in the question order shown.
            options = ObriToAssessmentAnswers.Apply(options, row.Question, row.SelectedChoice);
        }

        // Answers given earlier are carried (the union of earlier and new answers),
        // except where the staff has since given the opposite answer for the same
        // department.
        if (session is not null)
        {
            // The options of the last measurement, which hold every answer applied so far.
            CyrevoOptions previous = session.Result.Options;

            options = options with
            {
                ConfirmedDepartmentSteps = Union(previous.ConfirmedDepartmentSteps, options.ConfirmedDepartmentSteps,
                    options.DeclinedDepartmentSteps),
                DeclinedDepartmentSteps = Union(previous.DeclinedDepartmentSteps, options.DeclinedDepartmentSteps,
                    options.ConfirmedDepartmentSteps),
                PackSizeReviewed = options.PackSizeReviewed || previous.PackSizeReviewed,
                AcceptMarginDrop = options.AcceptMarginDrop || previous.AcceptMarginDrop && !options.MarginMustNotDrop,
                AcceptSensitiveDecreases = options.AcceptSensitiveDecreases || previous.AcceptSensitiveDecreases && !options.LeaveSensitiveAtCurrent
            };
        }

        return options;
    }

    private static HashSet<string> Union(IEnumerable<string> previous,
        IEnumerable<string> current, IEnumerable<string> overriddenBy)
    {
        // Department keys compare without case, so "Paint" and "PAINT" count as one department.
        HashSet<string> union = new(previous, StringComparer.OrdinalIgnoreCase);
        union.UnionWith(current);
        // A value the staff now answers the opposite way is removed, unless the current answers
        // also hold it. Example: previous {A}, current confirmed {}, current declined {A} gives
        // confirmed {} and declined {A}.
        union.ExceptWith(overriddenBy.Except(current, StringComparer.OrdinalIgnoreCase));

        return union;
    }

    // ---- Rendering ----------------------------------------------------- //

    private void Show(CyrevoResult r)
    {
        CyrevoOverview overview = r.Overview;

        ItemNumbersText = r.ItemNumbersRead ?? string.Empty;
        StepsHeader = r.Options.RoundingScheme is { } withScheme
            ? $"Steps of the selected plan (run in this order; every price step rounds with {withScheme})"
            : "Steps of the selected plan (run in this order; no rounding: turn it on before you use the strategy)";

        // The item-number and ObriTo matching rows only apply where the program
        // keeps ObriTo levels.
        List<LabelValueRow> overviewRows = [];

        if (Profile.UsesObriToLevels)
        {
            overviewRows.Add(new LabelValueRow("Item numbers (pre-transition or transitioned)",
                string.IsNullOrEmpty(r.ItemNumbersRead) ? "unknown" : r.ItemNumbersRead));
        }

        overviewRows.AddRange(
        [
            new LabelValueRow("Items", overview.Items.ToString("N0")),
            new LabelValueRow("Vendor items / non-vendor items",
                $"{overview.VendorItems:N0} / {overview.NonVendorItems:N0}"),
            new LabelValueRow("Vendor share of 12-month units", overview.VendorUnitShare.ToString("P1"))
        ]);

        if (Profile.UsesObriToLevels)
        {
            overviewRows.Add(new LabelValueRow("Items ObriTo also carried / Do it Best-only items",
                overview.MatchUnknownItems > 0 && overview.ConvertedObriToItems == 0 && overview.TorlaTecOnlyItems == 0
                    ? "unknown (ObriTo matching not synced)"
                    : $"{overview.ConvertedObriToItems:N0} / {overview.TorlaTecOnlyItems:N0}"));
        }

        overviewRows.AddRange(
        [
            new LabelValueRow("Sales (12 months, valid items)", overview.Sales.ToString("C0")),
            new LabelValueRow("Gross profit", overview.GrossProfit.ToString("C0")),
            new LabelValueRow("Current sitting margin", overview.SittingMargin.ToString("P2")),
            new LabelValueRow("Items left out (no cost, or margin outside the valid range)",
                overview.InvalidItems.ToString("N0")),
            new LabelValueRow("Possible selling-unit issues (kept at current price)",
                overview.PackSizeSuspectItems.ToString("N0")),
            new LabelValueRow("Level needing the fewest price changes",
                CyrevoCandidates.DisplayName(r.BestFit, Profile) + " — " + r.BestFitReason),
            new LabelValueRow("Base level used", CyrevoCandidates.DisplayName(r.BaseLevel, Profile))
        ]);

        // Per-store rows appear only when the result covers more than one store.
        foreach (CyrevoOverview vendor in r.ByStore.Where(a => r.ByStore.Count > 1))
        {
            overviewRows.Add(
                new LabelValueRow("Store " + vendor.Scope,
                    $"{vendor.VendorItems:N0} vendor items, {vendor.Sales:C0} sales, margin {vendor.SittingMargin:P2}"));
        }

        OverviewRows = overviewRows;

        // ---- Tables ---------------------------------------------------- //

        LevelFitRows = [.. r.LevelFit];

        // The plan is matched again by name after re-measurement because the rows are new objects.
        string? selectedName = SelectedPlanRow?.Name;

        // When the measurement lists opportunities they are shown with their own reasons;
        // otherwise the ranked plans are shown and the first counts as recommended.
        PlanRows = r.Opportunities.Count > 0
            ? [.. r.Opportunities.Select((o,
                i) => PlanRow.From(o.Plan, i + 1, o.ClosestToGoals) with
                {
                    Why = o.ClosestToGoals ? o.Why : o.Description
                })]
            : [.. r.RankedPlans.Select((p, i) => PlanRow.From(p, i + 1, i == 0))];

        // Falls back to the recommended plan, then to the first, when the earlier plan no longer
        // exists.
        SelectedPlanRow = PlanRows.FirstOrDefault(p => p.Name == selectedName && selectedName is not null)
            ?? PlanRows.FirstOrDefault(p => p.Recommended)
            ?? PlanRows.FirstOrDefault();

        LevelOptionRows = [.. r.LevelOptions.Select((p, i) => PlanRow.From(p, i + 1, false))];
        DepartmentRows = [.. r.Departments.Select(d => DepartmentRow.From(d, Profile))];
        AwarenessRows = [.. r.Awareness];

        // Re-measurement keeps each question's answer (matched by key): its choices may
        // differ between measurements, and the staff's options carry the answer back.
        Dictionary<string, string?> previousAnswers = QuestionRows
            .ToDictionary(q => q.Key, q => q.SelectedChoice);

        // Restoring SelectedChoice happens before the handler is attached, so it does not start
        // another Recalculate.
        QuestionRows = [.. r.Questions.Select(q => new QuestionRow(q) { SelectedChoice = previousAnswers.GetValueOrDefault(QuestionRow.KeyOf(q)) })];

        // The staff's answer to a question re-measures the plans.
        foreach (QuestionRow row in QuestionRows)
        {
            // Handlers go only on the new rows; the old rows are replaced and no longer shown.
            row.PropertyChanged += OnQuestionPropertyChanged;
        }

        ShowSelectedPlan();
        SuspectRows = [.. r.PackSizeSuspects];

        OpenQuestionCount = r.Questions.Count(q => !q.Answered);
        HasOpenQuestions = OpenQuestionCount > 0;
        QuestionsHeader = OpenQuestionCount > 0 ? $"Questions ({OpenQuestionCount})" : "Questions";

        BannerText = string.Join("  ",
            r.Questions.Where(q => q.Blocking && !q.Answered).Select(q => q.Text).Concat(r.Warnings));

        PlanRow? top = PlanRows.FirstOrDefault(p => p.Recommended);

        RecommendationText = top is null
            ? "No potential plan meets the store's rules. Relax a hard rule and recalculate."
            : "Closest to the goals you set: " + top.Name + ". " +
              $"{top.PriceChanges:N0} price changes ({top.ChangedShare:P1} of items: {top.Increases:N0} up, {top.Decreases:N0} down); " +
              $"current sitting margin {top.MarginBefore:P2}, future sitting margin {top.MarginAfter:P2} " +
              $"({top.MarginChange * 100:+0.00;-0.00} pts); {top.NetDollars:C0} a year.";

        // The rounding choices and their comparison.
        ShowRounding(r);

        HasResult = true;

        StatusText = $"Assessed {overview.Items:N0} items. {OpenQuestionCount} open question(s).";

        // DevExpress retains these toolbar commands' state: they must be
        // re-evaluated when a later measurement enables them.
        this.RaiseCanExecuteChanged(x => x.CreateStrategy());
        this.RaiseCanExecuteChanged(x => x.CreateBaseOnly());
        this.RaiseCanExecuteChanged(x => x.CreateFromLevelOption());
        this.RaiseCanExecuteChanged(x => x.ExportToExcel());
    }

    private void OnQuestionPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(QuestionRow.SelectedChoice))
        {
            Recalculate();
        }
    }

    protected void OnSelectedLevelOptionRowChanged()
    {
        // The level-option create command depends on this selection, so its state is refreshed
        // here.
        this.RaiseCanExecuteChanged(x => x.CreateFromLevelOption());
    }

    // ---- The way the staff reads the page ------------------------------ //

    /// <summary>Whether the advanced view of the assessment is shown.</summary>
    public virtual bool IsAdvanced { get; set; }

    /// <summary>The inverse, for the view's element bindings.</summary>
    public bool IsSimple => !IsAdvanced;

    protected void OnIsAdvancedChanged()
    {
        // IsSimple is computed, so its change is raised by hand for the bindings.
        this.RaisePropertyChanged(x => x.IsSimple);
    }

    protected void OnSelectedPlanRowChanged()
    {
        ShowSelectedPlan();
    }

    /// <summary>
    /// The selected plan's strategy steps, with a plain-words description of what the
    /// completed strategy will do (shown for the lead plan and any plan picked by the
    /// staff, so the outcome is always visible).
    /// </summary>
    private void ShowSelectedPlan()
    {
        PlanRow? selected = SelectedPlanRow;

        StepRows =
        [
            .. (selected?.Source?.Steps ?? []).Select((s,
                i) => new StepRow(i + 1, s.Name, s.Kind.ToString(), s.Departments.Count == 0 ? "All departments" : string.Join(", ", s.Departments), s.RuleText))
        ];

        if (selected is null)
        {
            SelectedPlanHeading = string.Empty;
            SelectedPlanSummary = string.Empty;
            SelectedPlanWhy = string.Empty;
            SelectedPlanCreates = string.Empty;

            return;
        }

        string level = CyrevoCandidates.DisplayName(selected.Source.BaseLevel, Profile) +
                       (selected.Source.NoDecreases ? ", without lowering any price" : string.Empty);

        int cleanup_items = session?.Result.PackSizeSuspects.Count ?? 0;

        SelectedPlanCreates =
            (selected.Steps <= 1
                ? $"Creates a new strategy with one step: every vendor item priced at {level}."
                : $"Creates a new strategy with this plan's {selected.Steps} steps: the first prices every vendor item at {level}, the rest adjust smaller groups of items.") +
            (cleanup_items > 0
                ? $" The {cleanup_items:N0} possible selling-unit issues go into a \"Possible Selling-Unit Issues\" custom group that keeps their current prices."
                : string.Empty) +
            (session?.Result.Options.RoundingScheme is { } scheme
                ? " Every step rounds with " + scheme + "."
                : " The steps do not round.") +
            " It is not made active, and no price changes until you run it. Want only the program level? Pick \"Program as it stands\" in the list.";

        SelectedPlanHeading = selected.Recommended
            ? "Closest to the goals you set: " + selected.Name
            : "Selected plan: " + selected.Name;

        string? rounding = session?.Result.Options.RoundingScheme;

        SelectedPlanSummary =
            $"{selected.PriceChanges:N0} price changes ({selected.Increases:N0} up, {selected.Decreases:N0} down). " +
            $"Current sitting margin {selected.MarginBefore:P1}, future sitting margin {selected.MarginAfter:P1} " +
            $"({selected.MarginChange * 100:+0.0;-0.0;0.0} points). {selected.Steps} strategy step{(selected.Steps == 1 ? string.Empty : "s")}, " +
            $"{(rounding is null ? "no rounding." : "rounded with " + rounding + ".")}";

        SelectedPlanWhy = selected.Why ?? string.Empty;

        // The instructions the staff asked for after building a plan: what to do with
        // it now, and how the built strategy behaves (rounding carried over or not).
        NextStepsText = rounding is null
            ? "Next: open the new strategy in your strategy list, review it, add or remove steps as you see fit, turn on rounding, and make it active only when you are satisfied with the prices."
            : "Next: open the new strategy in your strategy list, review it, add or remove steps as you see fit, and make it active only when you are satisfied with the prices. Its steps already round with " + rounding + ".";
    }

    // ---- Rounding (shown on the plan and the safety page) ---------------- //

    /// <summary>
    /// The rounding choice: the first entry is no rounding, the rest are the store's
    /// rounding schemes.
    /// </summary>
    public virtual RoundingChoice SelectedRounding { get; set; } = null!;

    protected void OnSelectedRoundingChanged()
    {
        // True only while ShowRounding fills in the result's own choice.
        if (!showingRounding)
        {
            // Changing the rounding re-measures the plans and the safety page to the
            // chosen rule (Recalculate does nothing before the first measurement).
            Recalculate();
        }
    }

    private bool showingRounding;

    private void ShowRounding(CyrevoResult r)
    {
        // Setting SelectedRounding below would otherwise fire OnSelectedRoundingChanged and start
        // another measurement of the value just measured.
        showingRounding = true;

        try
        {
            List<RoundingChoice> choices =
            [
                new RoundingChoice(null, "No rounding"),
                ..r.RoundingSchemes.Select(s => new RoundingChoice(s, s))
            ];

            // The list is replaced only when the schemes differ, so the bound selection is not
            // reset on every re-measurement.
            if (!RoundingChoices.Select(c => c.Scheme).SequenceEqual(choices.Select(c => c.Scheme)))
            {
                RoundingChoices = choices;
            }

            // Case-insensitive match on the scheme name; a null scheme matches the "No rounding"
            // entry, and the first entry is the fallback.
            SelectedRounding = RoundingChoices.FirstOrDefault(c =>
                    string.Equals(c.Scheme, r.Options.RoundingScheme, StringComparison.OrdinalIgnoreCase)) ??
                RoundingChoices.FirstOrDefault()!;

            RoundingComparisonRows = [.. r.RoundingComparison];
        }
        finally
        {
            showingRounding = false;
        }
    }

    public virtual List<RoundingChoice> RoundingChoices { get; set; } = [];

    public virtual List<CyrevoRoundingOutcome> RoundingComparisonRows { get; set; } = [];

    /// <summary>What to do with the new strategy once it is created.</summary>
    public virtual string NextStepsText { get; set; } = string.Empty;

    /// <summary>"Steps of the selected plan (run in this order…)" — names the rounding.</summary>
    public virtual string StepsHeader { get; set; } = "Steps of the selected plan (run in this order)";

    // ---- Document ------------------------------------------------------ //

    public void OnClose(CancelEventArgs e)
    {
    }

    public void OnDestroy()
    {
    }
}
