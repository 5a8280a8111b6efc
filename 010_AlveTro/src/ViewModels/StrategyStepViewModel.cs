using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using Microsoft.Extensions.Logging;
using AlveTro.Common.Enums;
using AlveTro.Common.Models;
using AlveTro.Common.Models.Rounding;
using AlveTro.Helper;
using AlveTro.Helper.StrategySelections;
using AlveTro.Models; // MinMaxStrategyModel
using AlveTro.Services;

namespace AlveTro.ViewModels;

/// <summary>
/// Wraps one StrategyStepModel for editing. Most properties read and write straight through to the
/// model, so Initialize or SwapModel must run before binding; until then the getters that guard
/// against null return defaults and the setters do nothing.
/// </summary>
[POCOViewModel]
public class StrategyStepViewModel : ViewModelBase
{
    private readonly IStrategyStepService stepService;
    private readonly IMinMaxService minMaxService;
    private readonly IRoundingSchemeService roundingSchemeService;
    private readonly ILogger<StrategyStepViewModel> logger;
    /// <summary>
    /// Called on every read of SelectedStores, Conditions and InstructionSet, so each access parses
    /// the model's current Instructions string again instead of reusing a cached set.
    /// </summary>
    private readonly InstructionSetFactoryDelegate instructionSetFactory;
    private StrategyStepModel model;

    // Raw price levels from IPriceLevelListService
    private readonly List<FuturePriceSetToLevel> priceLevelListRaw;

    // Display configuration (not persisted)
    private StrategyStepDisplayModel displayModel;

    // Min/Max strategy names (loaded from global file)
    private ObservableCollection<string> minMaxStrategyNameList;

    // Rounding scheme backing fields (for POCO ViewModel property tracking)
    private RoundingSchemeModel _roundingSchemeSelected;
    /// <summary>
    /// Filled lazily from the rounding scheme service on first access and never refreshed, so
    /// schemes added later are not seen by this instance.
    /// </summary>
    private ObservableCollection<string> _roundingSchemeNames;
    private ObservableCollection<RoundingSchemeModel> _roundingSchemes;
    
    public virtual string MinMaxHeaderText { get; set; } = "and Minimum/Maximum of Future Price and";

    public StrategyStepViewModel(
        ILogger<StrategyStepViewModel> logger,
        IRoundingSchemeService roundingSchemeService,
        IPriceLevelListService priceLevelListService,
        InstructionSetFactoryDelegate instructionSetFactory,
        IMinMaxService minMaxService,
        IStrategyStepService stepService)
    {
        this.minMaxService = minMaxService;
        this.logger = logger;
        this.roundingSchemeService = roundingSchemeService;
        this.instructionSetFactory = instructionSetFactory;
        this.stepService = stepService;
        // Load price levels once at construction
        priceLevelListRaw = priceLevelListService.GetFuturePriceSetToLevelList();
        // The view model holds its own copy of the price levels, so MinMaxInstructions can resolve
        // a level without calling the service again.
        PriceLevelList = new ObservableCollection<FuturePriceSetToLevel>(priceLevelListRaw);
    }

    #region Initialization

    /// <summary>
    /// Initializes the view model with a step model and configuration.
    /// Call this before binding to the view.
    /// </summary>
    public void Initialize(StrategyStepModel model)
    {
        // The model must be set before LoadMinMaxStrategyNames runs, because that method reads and
        // writes model.MinMaxStrategyName.
        this.model = model;
        // Mark special steps using the enum-backed property used by templates
        IsSpecial = model.StepType != StrategyStepType.Standard;

        // Load Min/Max strategy names
        LoadMinMaxStrategyNames();

        // Subscribe to model changes (if model implements INotifyPropertyChanged)
        if (model is INotifyPropertyChanged npc)
        {
            npc.PropertyChanged += Model_PropertyChanged;
        }
        // Raising with no names refreshes every binding, since each property reads from the model
        // that was just assigned.
        RaisePropertiesChanged();
    }

    /// <summary>
    /// Forwards the model's property names unchanged, so they only reach the view when they match a
    /// property name on this view model.
    /// </summary>
    private void Model_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Forward change notifications from the model
        RaisePropertyChanged(e.PropertyName);
        // The display model may not be set yet, because SetDisplayModel is a separate call.
        displayModel?.RefreshDisplay();
    }

    /// <summary>
    /// Creates and returns a StrategyStepDisplayModel configured for UI display.
    /// The caller owns the returned instance and should pass it to SetDisplayModel if needed.
    /// </summary>
    public StrategyStepDisplayModel BuildDisplayModel(StrategyStepModel model)
    {
        // The dirty handler captures this instance and is never removed, so the model keeps it
        // alive and keeps refreshing it even after SetDisplayModel or SwapModel replace it.
        var displayModel = new StrategyStepDisplayModel(model);

        // Forward model dirty events to display model
        model.OnDirty += (s, e) => displayModel.RefreshDirty();

        return displayModel;
    }

    /// <summary>
    /// Sets the display model for this view model.
    /// </summary>
    public void SetDisplayModel(StrategyStepDisplayModel displayModel)
    {
        this.displayModel = displayModel;
    }

    /// <summary>
    /// Loads Min/Max strategy names from the global file.
    /// </summary>
    public void LoadMinMaxStrategyNames()
    {
        // A failure is logged and the list is left as it was, so the chooser stays empty or stale
        // rather than failing initialization.
        try
        {
            var names = minMaxService.GetMinMaxStrategyModelNamesFromGlobalFile();
            minMaxStrategyNameList = new ObservableCollection<string>(names);
            RaisePropertyChanged(nameof(MinMaxStrategyNameList));

            // Select first non-empty item if available
            if (minMaxStrategyNameList.Count > 0 && string.IsNullOrEmpty(MinMaxStrategyNameSelected))
            {
                // With two or more names the second one is chosen; with a single name that one is
                // used. Example: for ["", "Default", "Aggressive"] the pick is "Default".
                var defaultSelection = minMaxStrategyNameList.Count > 1
                    ? minMaxStrategyNameList[1]
                    : minMaxStrategyNameList[0];

                MinMaxStrategyNameSelected = defaultSelection;
                // Writes the default straight to the model as well, so the step's instructions
                // text is rebuilt by MarkDirty before the direct write lands and does not reflect
                // it.
                model.MinMaxStrategyName = defaultSelection;
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error loading Min/Max Strategy Names");
        }
    }

    #endregion

    #region Min/Max UI Properties

    /// <summary>
    /// Whether Min/Max Strategy is enabled on this step.
    /// </summary>
    public virtual bool MinMaxEnabled
    {
        // Unlike the other properties this does not guard against null, so it throws if read
        // before Initialize.
        get => model.MinMaxEnabled;
        set
        {
            if (model.MinMaxEnabled != value)
            {
                model.MinMaxEnabled = value;
                // The instructions text depends on these settings, so it is raised together with
                // the property.
                RaisePropertyChanged(nameof(MinMaxEnabled));
                RaisePropertyChanged(nameof(MinMaxInstructions));
                // MarkDirty rebuilds model.Instructions, so it runs after the model value is
                // updated.
                MarkDirty();
            }
        }
    }

    /// <summary>
    /// List of available Min/Max strategy names.
    /// </summary>
    public virtual ObservableCollection<string> MinMaxStrategyNameList => minMaxStrategyNameList ?? [];

    /// <summary>
    /// Currently selected Min/Max strategy name.
    /// </summary>
    public virtual string MinMaxStrategyNameSelected
    {
        get => model.MinMaxStrategyName;
        set
        {
            if (model.MinMaxStrategyName != value)
            {
                model.MinMaxStrategyName = value;
                RaisePropertyChanged(nameof(MinMaxStrategyNameSelected));
                RaisePropertyChanged(nameof(MinMaxInstructions));
                MarkDirty();
            }
        }
    }

    /// <summary>
    /// Generated instructions text for the selected Min/Max strategy.
    /// </summary>
    public virtual string MinMaxInstructions
    {
        get
        {
            if (string.IsNullOrEmpty(MinMaxStrategyNameSelected))
                return "Not Set";

            // This looks up the strategy on every read of the property, and a failed lookup shows
            // the same "Not Set" as an empty selection.
            var minMaxResult = minMaxService.GetMinMaxStrategyModel(MinMaxStrategyNameSelected);

            if (!minMaxResult.IsSuccess)
                return "Not Set";

            var sb = new StringBuilder();
            sb.Append(minMaxResult.Value.MinMaxType == MinMaxType.Max ? "Maximum" : "Minimum");
            // If the level is not found, the first entry is used; if the list is empty, the text
            // ends with a blank level name.
            var priceLevel = PriceLevelList
                .FirstOrDefault(x => x.PriceLevelEnum == minMaxResult.Value.SetToPriceLevelEnum) ??
                PriceLevelList.FirstOrDefault();
            sb.Append($" of Future Price and {priceLevel?.DisplayText}");

            if (minMaxResult.Value.PlusMinusEnabled)
            {
                // Index 0 means Plus and any other index means Minus.
                if (minMaxResult.Value.PlusMinusIndex == 0)
                    sb.Append($" Plus {minMaxResult.Value.PlusMinusIncrements}");
                else
                    sb.Append($" Minus {minMaxResult.Value.PlusMinusIncrements}");

                // Unit index 0 is percent, 1 rounding points, 2 cents and 3 dollars; any other
                // index adds no unit. Singular only when the increment is exactly 1, e.g. "Minus 1
                // Cent", "Plus 5%".
                if (minMaxResult.Value.PlusMinusUnitTypeIndex == 0)
                    sb.Append("%");
                else if (minMaxResult.Value.PlusMinusUnitTypeIndex == 1)
                    sb.Append(minMaxResult.Value.PlusMinusIncrements == 1 ? " Rounding Point" : " Rounding Points");
                else if (minMaxResult.Value.PlusMinusUnitTypeIndex == 2)
                    sb.Append(minMaxResult.Value.PlusMinusIncrements == 1 ? " Cent" : " Cents");
                else if (minMaxResult.Value.PlusMinusUnitTypeIndex == 3)
                    sb.Append(minMaxResult.Value.PlusMinusIncrements == 1 ? " Dollar" : " Dollars");
            }

            if (minMaxResult.Value.ApplyRounding)
            {
                // The rounding line starts on a new line, so the bound text control needs to show
                // more than one line.
                sb.Append($"\nwith {minMaxResult.Value.RoundingSchemeName} rounding.");
            }

            return sb.ToString();
        }
    }

    /// <summary>
    /// List of available price level options for Min/Max.
    /// </summary>
    public virtual ObservableCollection<FuturePriceSetToLevel> PriceLevelList { get; set; }

    #endregion
    #region Properties

    /// <summary>
    /// Position in the order ladder.
    /// </summary>
    public virtual int Sequence
    {
        // Returns 0 when no model is set, so steps that have no model yet sort to the front.
        get => model?.Sequence ?? 0;
        set
        {
            if (model != null && model.Sequence != value)
            {
                model.Sequence = value;
                RaisePropertiesChanged(nameof(Sequence), nameof(IsDirty));
                MarkDirty();
            }
        }
    }

    /// <summary>
    /// Marks the step as dirty and raises change notification.
    /// </summary>
    private void MarkDirty()
    {
        if (model == null) return;
        // The instructions are rebuilt from the model before dirty is raised, so listeners see
        // text that matches the new values.
        model.Instructions = stepService.GetInstructionsTextFromModel(model);
        RaisePropertiesChanged(nameof(IsDirty));
        // This raises the model's OnDirty event, which the display model built by
        // BuildDisplayModel listens to.
        model.RaiseDirty();
    }

    /// <summary>
    /// Gets or sets whether the StrategyStep originally had Min/Max settings.
    /// Used for dirty tracking when Min/Max is imported from a different file.
    /// </summary>
    public bool OriginalHasMinMaxSettings { get; set; }

    /// <summary>
    /// Name of the strategy step.
    /// </summary>
    public virtual string Name
    {
        get => model?.Name ?? string.Empty;
        set
        {
            if (model != null && model.Name != value)
            {
                model.Name = value;
                RaisePropertiesChanged(nameof(Name), nameof(IsDirty));
                MarkDirty();
            }
        }
    }

    /// <summary>
    /// List of selected stores (for multi-select editor).
    /// </summary>
    public virtual List<object> SelectedStores
    {
        get
        {
            if (model?.Instructions == null)
                return [];

            // Reads go through a freshly parsed instruction set; entries come back as objects for
            // the multi-select editor.
            var instructionSet = instructionSetFactory(model.Instructions);
            return instructionSet.SelectedStores()?.Cast<object>().ToList() ?? [];
        }
        set
        {
            if (model != null)
            {
                // Works on a new instruction set parsed from the current text, and each item is
                // turned into a string with ToString. Its rule text is written back to the model,
                // which MarkDirty rebuilds from. No equality check, so every set marks the step
                // dirty.
                var instructionSet = instructionSetFactory(model.Instructions);
                instructionSet.SetSelectedStores(value?.Select(x => x.ToString() ?? string.Empty).ToList() ?? []);
                model.Instructions = instructionSet.GetRuleText();
                RaisePropertiesChanged(nameof(SelectedStores), nameof(IsDirty));
                MarkDirty();
            }
        }
    }

    /// <summary>
    /// Whether this step is active.
    /// </summary>
    public virtual bool Active
    {
        get => model?.Active ?? false;
        set
        {
            if (model != null && model.Active != value)
            {
                model.Active = value;
                displayModel?.RefreshDisplay();
                // CanEditSelectionName depends on Active, so it is raised here.
                RaisePropertiesChanged(nameof(Active), nameof(IsDirty), nameof(CanEditSelectionName));
                MarkDirty();
            }
        }
    }

    /// <summary>
    /// Whether to use rounding scheme.
    /// </summary>
    public virtual bool UseRounding
    {
        get => model?.UseRounding ?? false;
        set
        {
            if (model != null && model.UseRounding != value)
            {
                model.UseRounding = value;
                displayModel?.RefreshDisplay();
                RaisePropertiesChanged(nameof(UseRounding), nameof(ApplyRoundingLabel), nameof(IsDirty));
                MarkDirty();
            }
        }
    }

    /// <summary>
    /// Selected rounding scheme model.
    /// </summary>
    public virtual RoundingSchemeModel RoundingSchemeSelected
    {
        get
        {
            // The lookup ignores case and the result is cached; it stays null when the name does
            // not match any scheme, and in that case a later read looks it up again.
            _roundingSchemeSelected ??= string.IsNullOrEmpty(RoundingSchemeName)
                ? null
                : RoundingSchemes.FirstOrDefault(x =>
                    x.SchemeName.Equals(RoundingSchemeName, StringComparison.OrdinalIgnoreCase));
            return _roundingSchemeSelected;
        }
        set
        {
            // Null is ignored so a cleared combo box does not wipe the model's scheme. The cache
            // is updated even when the name does not change.
            if (value != null && model != null)
            {
                _roundingSchemeSelected = value;
                if (model.RoundingSchemeName != value.SchemeName)
                {
                    model.RoundingSchemeName = value.SchemeName;
                    displayModel?.RefreshDisplay();
                    RaisePropertiesChanged(nameof(RoundingSchemeSelected), nameof(RoundingSchemeName), nameof(IsDirty));
                    MarkDirty();
                }
            }
        }
    }

    /// <summary>
    /// Selected rounding scheme name.
    /// </summary>
    public virtual string RoundingSchemeName
    {
        get => model?.RoundingSchemeName ?? string.Empty;
        set
        {
            if (model != null && model.RoundingSchemeName != value)
            {
                model.RoundingSchemeName = value;
                // The cache is cleared so RoundingSchemeSelected looks the scheme up again from
                // the new name.
                _roundingSchemeSelected = null;
                displayModel?.RefreshDisplay();
                RaisePropertiesChanged(nameof(RoundingSchemeName), nameof(RoundingSchemeSelected), nameof(IsDirty));
                MarkDirty();
            }
        }
    }

    /// <summary>
    /// Whether to prevent price decreases.
    /// </summary>
    public virtual bool NoDecreases
    {
        get => model?.NoDecreases ?? false;
        set
        {
            if (model != null && model.NoDecreases != value)
            {
                model.NoDecreases = value;
                displayModel?.RefreshDisplay();
                RaisePropertiesChanged(nameof(NoDecreases), nameof(IsDirty));
                MarkDirty();
            }
        }
    }

    /// <summary>
    /// Number of SKUs affected by this step.
    /// </summary>
    public virtual int SkuCount => model?.SkuCount ?? 0;

    /// <summary>
    /// Type of strategy step.
    /// </summary>
    public virtual StrategyStepType StepType => model?.StepType ?? StrategyStepType.Standard;

    /// <summary>
    /// Indicates if this is a special step (FinalRow or PriceChangeFollowup).
    /// </summary>
    public virtual bool IsSpecial { get; set; }

    /// <summary>
    /// Indicates if this step has unsaved changes.
    /// </summary>
    public virtual bool IsDirty => model != null && stepService.IsStepDirty(model);

    /// <summary>
    /// Raw instructions string from the model.
    /// </summary>
    public virtual string Instructions => model?.Instructions ?? string.Empty;

    /// <summary>
    /// Future price projection text from the model.
    /// </summary>
    public virtual string FuturePriceAction => model?.FuturePriceAction ?? string.Empty;

    /// <summary>
    /// Index of ApplyToSkus radio selection (0=LikeSKUs, 1=NotSKUs, 2=None).
    /// </summary>
    public virtual int ApplyToSkusSelectedIndex
    {
        // Index 0 is LikeSKUs, 1 is NotSKUs and 2 is None.
        get => model?.ApplyToSkusSelectedIndex ?? 0;
        set
        {
            if (model != null && model.ApplyToSkusSelectedIndex != value)
            {
                model.ApplyToSkusSelectedIndex = value;
                RaisePropertiesChanged(nameof(ApplyToSkusSelectedIndex), nameof(IsDirty));
                MarkDirty();
            }
        }
    }

    /// <summary>
    /// Display text for the ApplyRounding label based on UseRounding state.
    /// </summary>
    public virtual string ApplyRoundingLabel => UseRounding ? "and Apply Rounding:" : "but do NOT Apply Rounding:";

    /// <summary>
    /// Determines if the strategy selection name can be edited.
    /// </summary>
    public virtual bool CanEditSelectionName => Active && StepType == StrategyStepType.Standard;

    /// <summary>
    /// List of available rounding scheme names.
    /// </summary>
    public virtual ObservableCollection<string> RoundingSchemeNames =>
        _roundingSchemeNames ??= new ObservableCollection<string>(roundingSchemeService.RoundingSchemeNames);

    /// <summary>
    /// List of available rounding schemes.
    /// </summary>
    public virtual ObservableCollection<RoundingSchemeModel> RoundingSchemes =>
        _roundingSchemes ??= new ObservableCollection<RoundingSchemeModel>(roundingSchemeService.RoundingSchemes);

    /// <summary>
    /// Strategy conditions parsed from instructions.
    /// </summary>
    public virtual ObservableCollection<StrategyCondition> Conditions
    {
        get
        {
            // This checks model.Conditions but builds the result by parsing Instructions.
            if (model?.Conditions == null)
                return [];

            var instructionSet = instructionSetFactory(model.Instructions);

            return new ObservableCollection<StrategyCondition>(instructionSet.StrategyConditions);
        }
    }

    /// <summary>
    /// Gets the instruction set for accessing parsed instruction details.
    /// </summary>
    public virtual IInstructionSet InstructionSet => model != null ? instructionSetFactory(model.Instructions) : null;

    #endregion

    #region Methods

    public StrategyStepModel GetModel() => model;

    public string GetRuleText()
    {
        if (model == null)
            return string.Empty;

        return stepService.GetInstructionsTextFromModel(model);
    }

    /// <summary>
    /// Updates original values to current (call after save).
    /// </summary>
    public void UpdateOriginalValues()
    {
        if (model != null)
        {
            // The service decides what counts as clean; IsDirty asks it again, so the notification
            // is raised after the step is marked clean.
            stepService.MarkStepAsClean(model);
            RaisePropertiesChanged(nameof(IsDirty));
            displayModel?.RefreshDirty();
        }
    }

    /// <summary>
    /// Copies instructions text to clipboard.
    /// </summary>
    public void CopyInstructionsToClipboard()
    {
        if (!string.IsNullOrEmpty(Instructions))
        {
            ClipboardHelper.TrySetText(Instructions);
        }
    }

    /// <summary>
    /// Swaps the underlying model and display model with new instances.
    /// Triggers a full property refresh so all bindings update.
    /// </summary>
    public void SwapModel(StrategyStepModel newModel, StrategyStepDisplayModel newDisplayModel)
    {
        // Unsubscribe from old model
        if (model is INotifyPropertyChanged oldNpc)
        {
            oldNpc.PropertyChanged -= Model_PropertyChanged;
        }

        model = newModel;
        displayModel = newDisplayModel;
        // The cached rounding scheme belongs to the old model's scheme name, so it is cleared
        // here.
        IsSpecial = newModel.StepType != StrategyStepType.Standard;

        // Clear the cached rounding scheme selection so it resolves on next access
        _roundingSchemeSelected = null;

        // Subscribe to new model
        if (newModel is INotifyPropertyChanged newNpc)
        {
            newNpc.PropertyChanged += Model_PropertyChanged;
        }

        RaisePropertiesChanged();
    }

    /// <summary>
    /// Cleanup method.
    /// </summary>
    public void Dispose()
    {
        // Not an IDisposable implementation; callers must call this themselves to detach from the
        // model.
        if (model is INotifyPropertyChanged npc)
        {
            npc.PropertyChanged -= Model_PropertyChanged;
        }
    }

    #endregion
}
