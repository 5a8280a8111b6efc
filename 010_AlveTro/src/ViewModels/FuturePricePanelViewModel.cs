/*
 * Backs the future-price editing panel. Every user edit lands in one FuturePriceSettingsModel.
 * That model is serialized into a list of ACTION tokens by GetFuturePriceActionList, and it is
 * restored from a parsed rule by LoadFuturePriceSettingsFromString, which hands off to
 * LoadUIFromSavedSelectionModelSelection. Dirty tracking compares the live model with a baseline
 * clone taken at the end of each load or reset; while tracking is suspended or IsLoaded is false,
 * setters change the model without notifying. A raw set-to level list and its observable copy hold
 * the same entries and are kept aligned, and the raw list is also handed to the list service with
 * each per-level detail value. ObserveRoundingSchemeChanges subscribes to the rounding service's
 * change event and Dispose removes that subscription.
 */
#pragma warning disable CA1303 // do not pass literals as localized parameters
#pragma warning disable IDE1006

using DevExpress.Mvvm;
using Dapper;
using AlveTro.Common;
using AlveTro.Common.Enums;
using AlveTro.Common.Models.EntitiesOld;
using AlveTro.Common.Models.Rounding;
using AlveTro.Common.Services;
using AlveTro.Models;
using AlveTro.Services;
using AlveTro.Services.ConfigurationServices;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Threading;
using System.Threading.Tasks;


namespace AlveTro.ViewModels
{
    /// <summary>
    /// Only fields on _model take part in the dirty check; the visibility flags, tab index,
    /// PlusOrMinusSelected and the cached lists do not. IDisposable here only undoes the
    /// rounding-scheme event subscription.
    /// </summary>
    public class FuturePricePanelViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// The live settings that every model-backed property reads and writes. It is created once
        /// and never replaced, so loads copy fields into it instead of swapping the instance.
        /// </summary>
        private readonly FuturePriceSettingsModel _model;
        /// <summary>
        /// Clone of _model taken at the end of LoadSettings,
        /// LoadUIFromSavedSelectionModelSelection, InitializeFuturePricePanelFullAsync and
        /// ResetSelections; IsDirty compares against it. It is null only until the first of these
        /// runs, and the constructor already calls ResetSelections.
        /// </summary>
        private FuturePriceSettingsModel? _baselineModel;

        #region Services / Entities / Enumerables

        private readonly Common.Services.ICostBreakService costBreakService;
        private readonly IMinMaxService minMaxService;
        private readonly ILogger<FuturePricePanelViewModel> logger;

        /// <summary>
        /// The raw set-to list, cached at construction. The observable
        /// <see cref="PriceLevelList"/> is bound directly by the view, so it
        /// must never be swapped wholesale; <see cref="RefreshPriceLevelList"/>
        /// refills it in place and preserves the selection.
        /// </summary>
        private readonly List<FuturePriceSetToLevel> priceLevelListRaw = null!;
        private readonly IPriceLevelListService priceLevelListService;
        /// <summary>
        /// Used only to queue the deferred units reset in ResetPlusOrMinusIndex.
        /// </summary>
        private readonly Dispatcher dispatcher;

        private ObservableCollection<RoundingSchemeModel>? roundingSchemes;
        /// <summary>
        /// Source of the scheme list, the active scheme and the global apply-rounding flag; in
        /// full-round mode this panel writes the active scheme and the flag.
        /// </summary>
        private readonly IRoundingSchemeService roundingSchemeService;
        /// <summary>
        /// Parses saved step lists back into a SavedSelectionUIModel for
        /// LoadFuturePriceSettingsFromString.
        /// </summary>
        private readonly IStrategyFormulaService strategyFormulaService;
        /// <summary>
        /// False while a load or reset is in progress; together with _suspendDirtyTracking it makes
        /// IsDirty read false and makes UpdateDirtyState send nothing.
        /// </summary>
        private bool IsLoaded;

        /// <summary>
        /// Cost break names with ApplicationSettingsService.NewText at index 0. The property getter
        /// builds this list lazily, and LoadCostBreaks replaces it.
        /// </summary>
        private ObservableCollection<String>? futureSpecificValueCostBreakValues;

        /// <summary>
        /// Created once with three entries; MarginAdjustmentItems rewrites their labels on each
        /// read.
        /// </summary>
        private ObservableCollection<string>? marginAdjustmentItems;
        /// <summary>
        /// Set true once a baseline clone exists; IsDirty stays false before that.
        /// </summary>
        private bool _baselineInitialized;
        /// <summary>
        /// Set during the constructor, loads, resets and list refreshes, so the property setters
        /// used there neither mark the panel dirty nor raise the value-changed event through
        /// UpdateDirtyState.
        /// </summary>
        private bool _suspendDirtyTracking;
        private ObservableCollection<MarginCostBasisOption>? marginCostBasisOptions;
        /// <summary>
        /// Null until LoadMinMaxStrategyNames runs; while it is null, the public getter substitutes
        /// a fresh empty collection.
        /// </summary>
        private ObservableCollection<string>? minMaxStrategyNameList;
        private bool hasMinMaxStrategies;
        #endregion Services / Entities / Enumerables
        public FuturePricePanelViewModel(
            ILogger<FuturePricePanelViewModel> logger,
            IRoundingSchemeService roundingSchemeService,
            IPriceLevelListService priceLevelListService,
            AlveTro.Common.Services.IGlobalFileConfigService globalFileConfigService,
            AlveTro.Common.Services.ICostBreakService costBreakService,
            IMinMaxService minMaxService,
            IStrategyFormulaService strategyFormulaService,
            Dispatcher dispatcher)
        {
            // Step 2.1: Initialize critical flags first
            _suspendDirtyTracking = true;
            IsLoaded = false;

            this.dispatcher = dispatcher;
            this.costBreakService = costBreakService;
            this.minMaxService = minMaxService;
            this.logger = logger;
            this.roundingSchemeService = roundingSchemeService;
            this.strategyFormulaService = strategyFormulaService;
            this.priceLevelListService = priceLevelListService;

            // Step 2.2: Initialize model and data sources (no view-bound properties yet)
            _model = new FuturePriceSettingsModel();
            priceLevelListRaw = priceLevelListService.GetFuturePriceSetToLevelList();
            // Both collections start out holding the same item instances in the same order.
            // LoadUIFromSavedSelectionModelSelection and RefreshPriceLevelList depend on that
            // alignment when they insert or refill.
            PriceLevelList = new ObservableCollection<FuturePriceSetToLevel>(priceLevelListRaw);
            // Loaded ahead of ResetSelections, which keeps any MinMaxStrategyName already set and
            // otherwise falls back to the first name in this list.
            LoadMinMaxStrategyNames();

            // Step 2.3: Set initial non-view properties
            SelectedTabIndexFuturePriceRounding = 0;
            FuturePriceSetToSelectedIndex = 0;

            // Step 2.4: Initialize visibility flags (hide sub-panels that need selection)
            FutureSpecificValueSkuVisible = false;
            FutureSpecificValuePercentVisible = false;
            FutureSpecificValueCostBreakVisible = false;
            FutureSpecificValueFixedRetailVisible = false;

            // Step 2.5: Raise change notification for properties with getters that return null
            // This tells WPF "the collections are ready" while SelectedIndex is still 0
            RaisePropertiesChanged(
                nameof(RoundingSchemes),
                nameof(RoundingSchemeSelected),
                nameof(RoundingSchemeNameSelected),
                nameof(PriceLevelList));

            // Step 2.6: Reset dirty tracking so selection doesn't mark dirty
            _suspendDirtyTracking = false;

            // Step 2.7: NOW safe to set selection - collections are ready
            ResetSelections();
        }
        #region Events

        /// <summary>
        /// Raised with the button name for any name ButtonClicked does not handle itself. This
        /// includes "CreateCostBreak" when the new-cost-break entry is picked.
        /// </summary>
        public event EventHandler<string>? OnFuturePricePanelViewModelButtonClicked;

        /// <summary>
        /// Carries user-facing message text for saved rule values that could not be restored, and
        /// for the rounding-points rule in PlusOrMinusUnitsIndex.
        /// </summary>
        public event EventHandler<string>? OnFuturePricePanelViewModelLoadingError;

        /// <summary>
        /// Raised from UpdateDirtyState, and directly by the RoundingSchemeSelected and
        /// UseRoundingChecked setters. LoadFuturePriceSettingsFromString can detach it for the
        /// length of a load.
        /// </summary>
        public event EventHandler? OnFuturePricePanelViewModelValueChanged;

        #endregion
        #region Properties
        public virtual bool IsDirty
        {
            get
            {
                // Only compare after both are initialized, loaded, and not suspended
                if (!IsLoaded || !_baselineInitialized || _suspendDirtyTracking)
                    return false;

                // Equality is whatever FuturePriceSettingsModel.Equals defines between the live
                // model and the baseline clone. The flag check above guarantees that a baseline
                // exists here.
                var currentState = _model;
                var baselineState = _baselineModel;

                var isDirty = !currentState.Equals(baselineState);

                // Diagnostic: Log what's different when IsDirty becomes true
                if (isDirty)
                {
                    // Both models are serialized to JSON at debug level on every read of this
                    // property that finds a difference.
                    logger.LogDebug("IsDirty = TRUE detected!");
                    logger.LogDebug("Current model: {current}",
                        System.Text.Json.JsonSerializer.Serialize(currentState));
                    logger.LogDebug("Baseline model: {baseline}",
                        System.Text.Json.JsonSerializer.Serialize(baselineState));
                }

                return isDirty;
            }
        }

        /// <summary>
        /// Saving requires a set-to level to be selected and, for the
        /// "Cost Break" level, an actual cost break to be chosen.
        /// </summary>
        public virtual bool CanSave
        {
            // Index 0 is read back both for NotSet and for a model level missing from
            // PriceLevelList, so either case blocks saving. Example: with Cost Break selected and
            // the value still equal to NewText, this returns false until a real name is chosen.
            get
            {
                // No set-to level selected yet
                if (this.FuturePriceSetToSelectedIndex == 0)
                    return false;

                // "Cost Break" set-to requires an actual cost break to be chosen.
                if (PriceLevelList[this.FuturePriceSetToSelectedIndex].PriceLevelEnum == SetToPriceLevelEnum.CostBreak
                    && !IsCostBreakModelChosen(this.FutureSpecificCostBreakValue))
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// The "create a new cost break" combo item, and the stale value a
        /// brand-new rule carries before any real choice, are not a usable
        /// cost break name.
        /// </summary>
        internal static bool IsCostBreakModelChosen(string? value)
        {
            // Example: null, "" or "  " gives false; NewText gives false; any other name gives
            // true.
            return !string.IsNullOrWhiteSpace(value)
                && value != ApplicationSettingsService.NewText;
        }

        /// <summary>
        /// Recomputes IsDirty, CanSave, and notifies the change handler. Every
        /// model setter-backed property routes through here instead of calling
        /// the handler directly, so suspended tracking and CanSave recomputation
        /// are consistent across every editor control.
        /// </summary>
        private void UpdateDirtyState()
        {
            // IsLoaded false, or suspension on, means a load, reset or refresh is writing the
            // model. The notifications and the event are skipped then, and the final state is
            // captured as the new baseline instead.
            if (IsLoaded && !_suspendDirtyTracking)
            {
                RaisePropertyChanged(nameof(IsDirty));
                RaisePropertyChanged(nameof(CanSave));
                OnFuturePricePanelViewModelValueChanged?.Invoke(this, new EventArgs());
            }
        }

        public virtual Boolean ApplyMarginAdjustmentIsChecked
        {
            get { return _model.ApplyMarginAdjustment; }
            set
            {
                // Like the other model-backed setters below, this writes only on a real change. It
                // raises its own notification before UpdateDirtyState, so IsDirty and CanSave are
                // recomputed against the new value.
                if (_model.ApplyMarginAdjustment != value)
                {
                    _model.ApplyMarginAdjustment = value;
                    RaisePropertyChanged(nameof(ApplyMarginAdjustmentIsChecked));
                    UpdateDirtyState();
                }
            }
        }

        public virtual Boolean CanEditPlusMinus
        {
            get
            {
                // NotSet, RemoveChange and MarginSnapshot take no plus/minus amount, so the amount
                // controls are disabled for them.
                if (this.PriceLevelList[this.FuturePriceSetToSelectedIndex].PriceLevelEnum == SetToPriceLevelEnum.NotSet
                    || this.PriceLevelList[this.FuturePriceSetToSelectedIndex].PriceLevelEnum == SetToPriceLevelEnum.RemoveChange
                    || this.PriceLevelList[this.FuturePriceSetToSelectedIndex].PriceLevelEnum == SetToPriceLevelEnum.MarginSnapshot)
                    return false;
                else
                    return true;
            }
        }

        public virtual Boolean FullRounding
        {
            // Plain pass-through with no notification and no dirty update. It decides whether
            // rounding edits go to the service's global active scheme and flag, or stay on this
            // rule's model.
            get { return _model.FullRounding; }
            set { _model.FullRounding = value; }
        }

        public virtual int FuturePriceSetToSelectedIndex
        {
            get
            {
                // The index is derived from the model's level on every read; it is never stored.
                // NotSet, or a level not present in PriceLevelList, both read back as 0.
                if (_model.SelectedPriceLevel == SetToPriceLevelEnum.NotSet)
                    return 0;
                var index = PriceLevelList.FirstOrDefault(x => x.PriceLevelEnum == _model.SelectedPriceLevel);
                return index == null ? 0 : PriceLevelList.IndexOf(index);
            }
            set
            {
                // Negative values, such as -1 from a control with no selection, are ignored, as
                // are indexes past the end of PriceLevelList.
                if (value < 0) return;

                if (value < PriceLevelList.Count)
                {
                    var priceLevel = PriceLevelList[value].PriceLevelEnum;
                    // Only a level change writes the model, and what is stored is the level enum,
                    // not the index. Example: value 2 stores PriceLevelList[2].PriceLevelEnum and
                    // shows that level's detail sub-panel.
                    if (_model.SelectedPriceLevel != priceLevel)
                    {
                        _model.SelectedPriceLevel = priceLevel;
                        UpdateVisibilityForSelection(_model.SelectedPriceLevel);
                        RaisePropertyChanged(nameof(FuturePriceSetToSelectedIndex));
                        // CanEditPlusMinus depends on the selected level, so it is re-raised here.
                        RaisePropertiesChanged(nameof(CanEditPlusMinus));
                        UpdateDirtyState();
                    }
                }
            }
        }

        /// <summary>
        /// Enabled only in full-round mode with a non-empty cost break value; a null value makes
        /// the ?. comparison false.
        /// </summary>
        public virtual Boolean CanEditFutureSpecificCostBreakValue => FullRounding && FutureSpecificCostBreakValue?.Length > 0;

        public void EditFutureSpecificCostBreakValue()
        {
            // Forwarded through ButtonClicked, which raises
            // OnFuturePricePanelViewModelButtonClicked with this name.
            ButtonClicked("EditFutureSpecificCostBreakValue");
        }

        public virtual String? FutureSpecificCostBreakValue
        {
            get { return _model.SpecificCostBreakValue; }
            set
            {
                if (_model.SpecificCostBreakValue != value)
                {
                    // Verify the value exists in the list before setting
                    if (value != null && futureSpecificValueCostBreakValues != null)
                    {
                        // A name missing from the cached list is only logged; the value is still
                        // stored.
                        if (!futureSpecificValueCostBreakValues.Contains(value))
                        {
                            logger.LogError("❌ CostBreak '{Value}' NOT FOUND in cached list", value);
                        }
                    }

                    // Null is stored as an empty string, so the getter returns "" rather than null
                    // after this setter receives null.
                    _model.SpecificCostBreakValue = value ?? string.Empty;
                    // Keep the raw list (used for rule-text generation) in sync with the model so the
                    // saved selection text reflects the chosen cost break rather than a stale one.
                    priceLevelListService.SetFutureSpecificCostBreakValue(priceLevelListRaw, value ?? string.Empty);
                    RaisePropertiesChanged(nameof(FutureSpecificCostBreakValue));

                    // Picking the NewText entry stores it as the value and asks the host, through
                    // the button event, to create a cost break. IsCostBreakModelChosen keeps
                    // CanSave false in the meantime.
                    if (value == ApplicationSettingsService.NewText)
                        ButtonClicked("CreateCostBreak");

                    UpdateDirtyState();
                }
            }
        }

        public virtual String? FutureSpecificFixedRetailValue
        {
            get { return _model.SpecificFixedRetailValue; }
            set
            {
                if (_model.SpecificFixedRetailValue != value)
                {
                    _model.SpecificFixedRetailValue = value;
                    // Passed to the list service with the raw list, as the other per-level values
                    // are, so that list stays in step with the model.
                    priceLevelListService.SetFutureSpecificFixedRetailValue(priceLevelListRaw, value);
                    RaisePropertyChanged(nameof(FutureSpecificFixedRetailValue));
                    UpdateDirtyState();
                }
            }
        }

        public virtual String? FutureSpecificMarginValue
        {
            get
            {
                // This getter has a side effect. It sets the Margin entry's DisplayText to
                // "Margin: {value}%" (for example "Margin: 25%") and raises PriceLevelList
                // whenever that text differs, so a read of the value refreshes the combo label.
                var setMarginPrice = PriceLevelList
                    .Where(x => x.PriceLevelEnum == SetToPriceLevelEnum.Margin).FirstOrDefault();
                var name = $"""Margin: {_model.SpecificMarginValue}%""";
                if (setMarginPrice != null && setMarginPrice.DisplayText != name)
                {
                    setMarginPrice.DisplayText = name;
                    RaisePropertiesChanged(nameof(PriceLevelList));
                }
                return _model.SpecificMarginValue;
            }
            set
            {
                if (_model.SpecificMarginValue != value)
                {
                    _model.SpecificMarginValue = value;
                    priceLevelListService.SetFutureSpecificMarginValue(priceLevelListRaw, value);
                    RaisePropertiesChanged(nameof(FutureSpecificMarginValue), nameof(PriceLevelList));
                    UpdateDirtyState();
                }
            }
        }

        public virtual ObservableCollection<MarginCostBasisOption> MarginCostBasisOptions =>
            this.marginCostBasisOptions ??= new ObservableCollection<MarginCostBasisOption>(priceLevelListService.GetMarginCostBasisList());

        public virtual MarginCostBasis FutureMarginCostBasis
        {
            get { return _model.MarginCostBasis; }
            set
            {
                if (_model.MarginCostBasis != value)
                {
                    _model.MarginCostBasis = value;
                    RaisePropertyChanged(nameof(FutureMarginCostBasis));
                    UpdateDirtyState();
                }
            }
        }

        public virtual String? FutureSpecificSkuValue
        {
            get { return _model.SpecificSkuValue; }
            set
            {
                if (_model.SpecificSkuValue != value)
                {
                    _model.SpecificSkuValue = value;
                    priceLevelListService.SetFutureSpecificSkuValue(priceLevelListRaw, value);
                    RaisePropertiesChanged(nameof(FutureSpecificSkuValue), nameof(PriceLevelList));
                    UpdateDirtyState();
                }
            }
        }

        public virtual ObservableCollection<String>? FutureSpecificValueCostBreakValues
        {
            get
            {
                // Fetched on first read; LoadCostBreaks later replaces the list with a freshly
                // built one.
                if (futureSpecificValueCostBreakValues == null)
                {
                    futureSpecificValueCostBreakValues = GetCostBreakValues();
                    RaisePropertyChanged(nameof(FutureSpecificValueCostBreakValues));
                }
                return futureSpecificValueCostBreakValues;
            }
        }

        private ObservableCollection<String> GetCostBreakValues()
        {
            // Example: service names [A, B] become [NewText, A, B]. The insert happens on the list
            // the service returns, before it is wrapped.
            var costBreakNames = costBreakService.GetCostBreakNamesFromGlobalFile();
            costBreakNames.Insert(0, ApplicationSettingsService.NewText);

            return new ObservableCollection<String>(costBreakNames);
        }

        /// <summary>
        /// UpdateVisibilityForSelection sets exactly one of these four flags for Margin,
        /// FixedRetail, CostBreak and Sku, and clears all four for every other level.
        /// </summary>
        public virtual Boolean FutureSpecificValueCostBreakVisible { get; set; }

        public virtual Boolean FutureSpecificValueFixedRetailVisible { get; set; }

        public virtual Boolean FutureSpecificValuePercentVisible { get; set; }

        public virtual Boolean FutureSpecificValueSkuVisible { get; set; }

        public virtual Boolean LoadedFromSavedSelection
        {
            get { return _model.LoadedFromSavedSelection; }
            set
            {
                // Also re-raises MarginAdjustmentItems, because its labels depend on this flag;
                // this setter does not mark the panel dirty.
                if (_model.LoadedFromSavedSelection != value)
                {
                    _model.LoadedFromSavedSelection = value;
                    RaisePropertiesChanged(nameof(LoadedFromSavedSelection), nameof(MarginAdjustmentItems));
                }
            }
        }

        public virtual ObservableCollection<mainTable> MainTableList { get; set; } = null!;

        /// <summary>
        /// The margin adjustment choices; their labels read "Apply" once the
        /// panel was loaded from a saved selection, otherwise "Set/Apply".
        /// </summary>
        public virtual ObservableCollection<String>? MarginAdjustmentItems
        {
            get
            {
                marginAdjustmentItems ??= new ObservableCollection<String>(new List<String>(3)
                {
                    "Minimum Margins",
                    "Fixed Margins",
                    "Maximum Margins"
                });

                // Labels are rewritten in place on every read instead of replacing the collection,
                // so a bound control keeps the same instance. Example: after a saved-selection
                // load the second item reads "Apply Fixed Margins"; for a new rule it reads
                // "Set/Apply Fixed Margins".
                var verb = LoadedFromSavedSelection ? "Apply" : "Set/Apply";
                marginAdjustmentItems[0] = $"{verb} Minimum Margins";
                marginAdjustmentItems[1] = $"{verb} Fixed Margins";
                marginAdjustmentItems[2] = $"{verb} Maximum Margins";

                return marginAdjustmentItems;
            }
        }

        /// <summary>
        /// Index of the margin adjustment type (0 = Minimum, 1 = Fixed,
        /// 2 = Maximum), stored directly on the model.
        /// </summary>
        public virtual Int32 MarginAdjustmentSelectedIndex
        {
            get { return (int)_model.MarginAdjustmentType; }
            set
            {
                // Out-of-range input, such as -1 when a combo is cleared, is rejected. The change
                // is raised anyway so the binding reads the unchanged model value back into the
                // control.
                if (value < 0 || value > 2)
                {
                    RaisePropertyChanged(nameof(MarginAdjustmentSelectedIndex));
                    return;
                }

                if ((int)_model.MarginAdjustmentType != value)
                {
                    _model.MarginAdjustmentType = (MarginAdjustmentType)value;
                    RaisePropertyChanged(nameof(MarginAdjustmentSelectedIndex));
                    UpdateDirtyState();
                }
            }
        }

        /// <summary>
        /// Resolved from the DevExpress service container on every access; ButtonClicked uses it
        /// for the two information dialogs.
        /// </summary>
        public IMessageBoxService? MessageBoxService => this.GetService<IMessageBoxService>();

        public virtual Boolean NoDecreasesChecked
        {
            get { return _model.NoDecreasesAllowed; }
            set
            {
                if (_model.NoDecreasesAllowed != value)
                {
                    _model.NoDecreasesAllowed = value;
                    RaisePropertyChanged(nameof(NoDecreasesChecked));
                    UpdateDirtyState();
                }
            }
        }

        #region MinMax Properties

        /// <summary>
        /// While the field is null, this returns a new empty collection on each read rather than a
        /// cached one.
        /// </summary>
        public virtual ObservableCollection<String>? MinMaxStrategyNameList => this.minMaxStrategyNameList ?? new ObservableCollection<string>();

        public virtual String? MinMaxStrategyNameSelected
        {
            get { return _model.MinMaxStrategyName; }
            set
            {
                if (_model.MinMaxStrategyName != value)
                {
                    _model.MinMaxStrategyName = value;
                    RaisePropertyChanged(nameof(MinMaxStrategyNameSelected));
                    // MinMaxInstructions is derived from the selected name, so it is re-raised
                    // along with it.
                    RaisePropertyChanged(nameof(MinMaxInstructions));
                    UpdateDirtyState();
                }
            }
        }

        /// <summary>
        /// Builds a one- or two-line description from the strategy model the service returns for
        /// the selected name; an empty name or a failed lookup gives "Not Set". Example: a Max
        /// strategy targeting a level shown as "Retail", with plus/minus enabled, index 0, 5
        /// increments and unit index 0, yields "Maximum of Future Price and 'Retail' Plus 5%".
        /// </summary>
        public virtual string? MinMaxInstructions
        {
            get
            {
                if (string.IsNullOrEmpty(this.MinMaxStrategyNameSelected))
                    return "Not Set";

                var result = this.minMaxService.GetMinMaxStrategyModel(this.MinMaxStrategyNameSelected);
                if (result.IsSuccess)
                {
                    var setTo = new StringBuilder();
                    setTo.Append(result.Value!.MinMaxType == MinMaxType.Max ? "Maximum" : "Minimum");
                    // A strategy level missing from PriceLevelList falls back to the list's first
                    // entry in the text.
                    var level = PriceLevelList.FirstOrDefault(x => x.PriceLevelEnum == result.Value.SetToPriceLevelEnum)
                        ?? PriceLevelList.FirstOrDefault();
                    setTo.Append($""" of Future Price and '{level?.DisplayText}'""");

                    if (result.Value.PlusMinusEnabled)
                    {
                        if (result.Value!.PlusMinusIndex == 0)
                            setTo.Append($""" Plus {result.Value.PlusMinusIncrements}""");
                        else
                            setTo.Append($""" Minus {result.Value.PlusMinusIncrements}""");

                        // Unit indexes 0 to 3 map to %, rounding points, cents and dollars. Cents
                        // and dollars use the singular only when the increment equals 1, and any
                        // other index adds no unit.
                        if (result.Value!.PlusMinusUnitTypeIndex == 0)
                            setTo.Append('%');
                        else if (result.Value!.PlusMinusUnitTypeIndex == 1)
                            setTo.Append(result.Value!.PlusMinusIncrements == 1 ? " Rounding Point" : " Rounding Point");
                        else if (result.Value!.PlusMinusUnitTypeIndex == 2)
                            setTo.Append(result.Value!.PlusMinusIncrements == 1 ? " Cent" : " Cents");
                        else if (result.Value!.PlusMinusUnitTypeIndex == 3)
                            setTo.Append(result.Value!.PlusMinusIncrements == 1 ? " Dollar" : " Dollars");
                    }

                    // Rounding is described on a second line, after a newline.
                    if (result.Value.ApplyRounding)
                    {
                        setTo.Append($"\nwith {result.Value.RoundingSchemeName} rounding.");
                    }

                    return setTo.ToString();
                }
                else
                    return "Not Set";
            }
        }

        public void LoadMinMaxStrategyNames()
        {
            // Remembers the caller's suspension state and suspends and restores only when it was
            // off. Calling this from inside an already suspended load therefore does not switch
            // tracking back on early.
            var originalDirtyState = _suspendDirtyTracking;
            if (!originalDirtyState)
                _suspendDirtyTracking = true;

            try
            {
                var minMaxStr = minMaxService.GetMinMaxStrategyModelNamesFromGlobalFile();
                minMaxStrategyNameList = new ObservableCollection<string>(minMaxStr);
                RaisePropertyChanged(nameof(MinMaxStrategyNameList));

                // Follows the list size, so an empty global file leaves HasMinMaxStrategies false.
                HasMinMaxStrategies = minMaxStrategyNameList.Count > 0;

                // Only an empty selection is defaulted to the first name. A selection already held
                // is kept, even one no longer in the list.
                if (minMaxStrategyNameList.Count > 0 && string.IsNullOrEmpty(MinMaxStrategyNameSelected))
                {
                    var firstItem = minMaxStrategyNameList[0];
                    MinMaxStrategyNameSelected = firstItem;
                    _model.MinMaxStrategyName = firstItem;
                }
            }
            finally
            {
                if (!originalDirtyState)
                    _suspendDirtyTracking = false;
            }
        }

        public virtual bool MinMaxEnabled
        {
            get { return _model.MinMaxEnabled; }
            set
            {
                if (_model.MinMaxEnabled != value)
                {
                    _model.MinMaxEnabled = value;
                    RaisePropertyChanged(nameof(MinMaxEnabled));
                    UpdateDirtyState();
                }
            }
        }


        public virtual bool HasMinMaxStrategies
        {
            // Not stored on the model, so it never affects IsDirty.
            get => hasMinMaxStrategies;
            set
            {
                if (hasMinMaxStrategies != value)
                {
                    hasMinMaxStrategies = value;
                    RaisePropertyChanged(nameof(HasMinMaxStrategies));
                }
            }
        }

        #endregion

        public virtual Decimal PlusMinusUnits
        {
            get { return _model.UnitsValue; }
            set
            {
                if (_model.UnitsValue != value)
                {
                    _model.UnitsValue = value;
                    RaisePropertyChanged(nameof(PlusMinusUnits));
                    UpdateDirtyState();
                }
            }
        }

        /// <summary>
        /// Whether the plus/minus rule is Add or Subtract, indexed against its
        /// radio buttons (0 = None). A direct pass-through to the model.
        /// </summary>
        public virtual Int32 PlusOrMinusIndex
        {
            get { return (int)_model.PlusMinusType; }
            set
            {
                // The int is cast to the enum without a range check. GetPlusMinusActions treats 1
                // as Add and 2 as Subtract, and emits nothing for other values.
                if ((int)_model.PlusMinusType != value)
                {
                    _model.PlusMinusType = (PlusMinusType)value;
                    RaisePropertyChanged(nameof(PlusOrMinusIndex));
                    // Keeps PlusOrMinusSelected in step before the dirty state is recomputed.
                    PlusOrMinusSelectionChanged();
                    UpdateDirtyState();
                }
            }
        }

        /// <summary>
        /// Not stored on the model. PlusOrMinusSelectionChanged sets it from PlusOrMinusIndex: 0
        /// gives false, 1 or 2 gives true.
        /// </summary>
        public virtual Boolean PlusOrMinusSelected { get; set; }

        /// <summary>
        /// Unit for the Amount field (% / Rounding Point (basis) / ¢ / $),
        /// indexed against its radio buttons (0 = Percentage). A direct
        /// pass-through to the model.
        /// </summary>
        public virtual Int32 PlusOrMinusUnitsIndex
        {
            get { return (int)_model.UnitsType; }
            set
            {
                if ((int)_model.UnitsType != value)
                {
                    _model.UnitsType = (PlusMinusUnitsType)value;
                    RaisePropertyChanged(nameof(PlusOrMinusUnitsIndex));
                    // The display format and the maximum both depend on the unit type, so they are
                    // re-raised with it.
                    RaisePropertiesChanged(nameof(PlusMinusDisplayFormat), nameof(PlusMinusMaxValue));
                    UpdateDirtyState();

                    // Index 1 (rounding points) needs rounding on. The new value is kept and
                    // reported dirty first; then the error event explains why, and
                    // ResetPlusOrMinusIndex queues a switch back to 0 (Percentage). The message
                    // says Add when PlusOrMinusIndex is 1 and Subtract for any other value.
                    if (value == 1 && !UseRoundingChecked)
                    {
                        var message = PlusOrMinusIndex == 1
                            ? "Rounding is not enabled.  Unable to Add 'Rounding Points' unless rounding is selected and enabled."
                            : "Rounding is not enabled.  Unable to Subtract 'Rounding Points' unless rounding is selected and enabled.";
                        OnFuturePricePanelViewModelLoadingError?.Invoke(this, message);
                        ResetPlusOrMinusIndex();
                    }
                }
            }
        }

        /// <summary>
        /// Custom numeric format strings with quoted literal text. Example: 10 as Dollar shows
        /// "$10.00", and 10 as Basis shows "10 RP".
        /// </summary>
        public string PlusMinusDisplayFormat => _model.UnitsType switch
        {
            PlusMinusUnitsType.Percentage => "#0'%'",               // 10%
            PlusMinusUnitsType.Cents      => "#0'¢'",               // 10¢
            PlusMinusUnitsType.Dollar     => "'$'#0.00",            // $10.00
            PlusMinusUnitsType.Basis      => "#0' RP'",             // 10 RP
            _                             => "#0"                   // default
        };

        public decimal PlusMinusIncrement => 1m;

        /// <summary>
        /// Cents stop at 99; every other unit stops at 999.
        /// </summary>
        public decimal PlusMinusMaxValue => _model.UnitsType == PlusMinusUnitsType.Cents
            ? 99
            : 999;

        /// <summary>
        /// Within this class it is assigned only in the constructor; afterwards it is refilled or
        /// inserted into in place.
        /// </summary>
        public virtual ObservableCollection<FuturePriceSetToLevel> PriceLevelList { get; set; } = null!;

        public virtual string? RoundingSchemeNameSelected
        {
            get
            {
                // An empty model value falls back to the service's active scheme name, or to
                // "None" when there is no active scheme, and GetRoundingActions emits whichever
                // name this returns. Example: rounding on, no scheme saved, active scheme S gives
                // "ACTIONROUNDING~S".
                if (string.IsNullOrEmpty(_model.SelectedRoundingScheme))
                    return roundingSchemeService?.ActiveScheme?.SchemeName ?? "None";

                return _model.SelectedRoundingScheme;
            }
            set
            {
                if (_model.SelectedRoundingScheme != value)
                {
                    _model.SelectedRoundingScheme = value;
                    RaisePropertiesChanged(nameof(RoundingSchemeNameSelected));
                    UpdateDirtyState();
                }
            }
        }

        public virtual ObservableCollection<RoundingSchemeModel>? RoundingSchemes 
        { 
            get 
            {
                // Built lazily from the service. ReloadRoundingSchemes and
                // InitializeFuturePricePanelFullAsync null the field to force a rebuild on the
                // next read.
                if (roundingSchemes == null)
                    roundingSchemes = new ObservableCollection<RoundingSchemeModel>(roundingSchemeService.RoundingSchemes);
                
                return roundingSchemes;
            }
        }

        /// <summary>
        /// A new list on every read; rule loads use it for a case-insensitive existence check.
        /// </summary>
        public virtual List<String> RoundingSchemeNames => RoundingSchemes.Select(x => x.SchemeName).ToList();

        public void ReloadRoundingSchemes()
        {
            // Only drops the cache and notifies; the bound control's next read of RoundingSchemes
            // rebuilds it.
            this.roundingSchemes = null;
            RaisePropertiesChanged(nameof(RoundingSchemes), nameof(RoundingSchemeSelected), nameof(RoundingSchemeNames));
        }

        public virtual RoundingSchemeModel? RoundingSchemeSelected
        {
            get
            {
                // FullRounding tracks the active scheme globally via the service. Otherwise resolve the
                // configured rule scheme by name; the model keeps that selection independent of activation.
                if (FullRounding)
                    return roundingSchemeService.ActiveScheme;

                return RoundingSchemes.FirstOrDefault(x => x.SchemeName.Equals(RoundingSchemeNameSelected, System.StringComparison.OrdinalIgnoreCase));
            }
            set
            {
                // Null and the service's current active scheme are ignored. Otherwise the name
                // goes onto the model, and in full-round mode the choice also becomes the
                // service's active scheme. The value-changed event is raised here directly, in
                // addition to any dirty update done by the name setter.
                if (value != null && value != roundingSchemeService.ActiveScheme)
                {
                    RoundingSchemeNameSelected = value.SchemeName;

                    if (FullRounding)
                        roundingSchemeService.ActiveScheme = value;

                    OnFuturePricePanelViewModelValueChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public virtual Boolean UseRoundingChecked
        {
            get { return _model.UseRounding; }
            set
            {
                if (_model.UseRounding != value)
                {
                    _model.UseRounding = value;

                    // Only a full round switches the service's global rounding flag
                    if (FullRounding)
                        roundingSchemeService.ApplyRoundingScheme = value;

                    RaisePropertyChanged(nameof(UseRoundingChecked));
                    UpdateDirtyState();
                    // Raised outside UpdateDirtyState, so it fires even while dirty tracking is
                    // suspended. This is why LoadFuturePriceSettingsFromString can detach handlers
                    // for the length of a load.
                    OnFuturePricePanelViewModelValueChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Selects the Margin set-to level with the given percent as its
        /// margin value.
        /// </summary>
        public void SetMarginPercent(decimal percent)
        {
            // Writes the level straight to the model, bypassing the index setter, so no
            // PriceLevelList lookup is needed; the index-derived properties are re-raised below.
            _model.SelectedPriceLevel = SetToPriceLevelEnum.Margin;
            UpdateVisibilityForSelection(SetToPriceLevelEnum.Margin);
            // Formatted with "0.##" under invariant culture: 12.5m gives "12.5", 20.00m gives
            // "20", and 33.333m gives "33.33". The margin setter then updates the raw list and the
            // combo label.
            FutureSpecificMarginValue = percent.ToString("0.##", CultureInfo.InvariantCulture);
            RaisePropertiesChanged(
                nameof(FuturePriceSetToSelectedIndex),
                nameof(SelectedFuturePriceLevel),
                nameof(SelectedFuturePriceLevelItem),
                nameof(CanEditPlusMinus));
            UpdateDirtyState();
        }

        /// <summary>The FuturePriceSetToLevel object associated with the current index.</summary>
        public virtual FuturePriceSetToLevel? SelectedFuturePriceLevelItem
        {
            get
            {
                // The index getter yields 0 or the index of an item actually found in the list, so
                // this indexes the list directly; an empty PriceLevelList throws here.
                if (FuturePriceSetToSelectedIndex >= 0)
                    return PriceLevelList[FuturePriceSetToSelectedIndex];
                return null;
            }
        }

        public virtual Int32 SelectedTabIndexFuturePriceRounding { get; set; }

        public virtual Boolean ShowButtons { get; set; }

        /// <summary>
        /// Current panel state as the one typed model that feeds both the rule
        /// text generator and persistence, so the two can never diverge. No
        /// validation happens here - call sites decide what is required.
        /// </summary>
        public FuturePriceSettingsModel GetSettings()
        {
            // Returns the model's Clone() rather than the live instance. GetFuturePriceActionList
            // builds the rule text from the same _model fields.
            return _model.Clone();
        }

        /// <summary>
        /// Copies each listed field onto the existing model instance, then takes the baseline from
        /// the result, so a freshly loaded state reads as not dirty. It writes fields directly, so
        /// no setter side effects run: no raw-list updates, no visibility changes and no validation
        /// events.
        /// </summary>
        public void LoadSettings(FuturePriceSettingsModel settings)
        {
            _suspendDirtyTracking = true;
            IsLoaded = false;

            try
            {
                _model.SelectedPriceLevel = settings.SelectedPriceLevel;

                _model.PlusMinusType = settings.PlusMinusType;
                _model.UnitsType = settings.UnitsType;
                _model.UnitsValue = settings.UnitsValue;

                _model.SpecificMarginValue = settings.SpecificMarginValue;
                _model.MarginCostBasis = settings.MarginCostBasis;
                _model.SpecificCostBreakValue = settings.SpecificCostBreakValue;
                _model.SpecificSkuValue = settings.SpecificSkuValue;
                _model.SpecificFixedRetailValue = settings.SpecificFixedRetailValue;

                _model.UseRounding = settings.UseRounding;
                _model.SelectedRoundingScheme = settings.SelectedRoundingScheme;

                _model.ApplyMarginAdjustment = settings.ApplyMarginAdjustment;
                _model.MarginAdjustmentType = settings.MarginAdjustmentType;

                _model.NoDecreasesAllowed = settings.NoDecreasesAllowed;
                _model.LoadedFromSavedSelection = settings.LoadedFromSavedSelection;
                _model.FullRounding = settings.FullRounding;
                _model.AllowCreateCostBreaks = settings.AllowCreateCostBreaks;
                _model.MinMaxEnabled = settings.MinMaxEnabled;
                _model.MinMaxStrategyName = settings.MinMaxStrategyName;

                // The baseline is taken after every copy and before IsLoaded turns true. The
                // finally block then re-enables tracking and re-raises IsDirty, which compares
                // against this baseline.
                _baselineModel = _model.Clone();
                _baselineInitialized = true;
                IsLoaded = true;
                RaisePropertiesChanged();
            }
            finally
            {
                _suspendDirtyTracking = false;
                RaisePropertyChanged(nameof(IsDirty));
            }
        }

        /// <summary>
        /// Called wherever the selected level changes: the index setter, SetMarginPercent and the
        /// level restore in RefreshPriceLevelList.
        /// </summary>
        private void UpdateVisibilityForSelection(SetToPriceLevelEnum priceLevel)
        {
            switch (priceLevel)
            {
                case SetToPriceLevelEnum.Margin:
                    FutureSpecificValueSkuVisible = false;
                    FutureSpecificValuePercentVisible = true;
                    FutureSpecificValueCostBreakVisible = false;
                    FutureSpecificValueFixedRetailVisible = false;
                    break;
                case SetToPriceLevelEnum.FixedRetail:
                    FutureSpecificValueSkuVisible = false;
                    FutureSpecificValuePercentVisible = false;
                    FutureSpecificValueCostBreakVisible = false;
                    FutureSpecificValueFixedRetailVisible = true;
                    break;
                case SetToPriceLevelEnum.CostBreak:
                    FutureSpecificValueSkuVisible = false;
                    FutureSpecificValuePercentVisible = false;
                    FutureSpecificValueCostBreakVisible = true;
                    FutureSpecificValueFixedRetailVisible = false;
                    break;
                case SetToPriceLevelEnum.Sku:
                    FutureSpecificValueSkuVisible = true;
                    FutureSpecificValuePercentVisible = false;
                    FutureSpecificValueCostBreakVisible = false;
                    FutureSpecificValueFixedRetailVisible = false;
                    break;
                default:
                    FutureSpecificValueSkuVisible = false;
                    FutureSpecificValuePercentVisible = false;
                    FutureSpecificValueCostBreakVisible = false;
                    FutureSpecificValueFixedRetailVisible = false;
                    break;
            }
        }

        /// <summary>
        /// The set-to level to serialize: the level the UI resolved from the
        /// index, unless that resolves to NotSet while the model holds a level,
        /// in which case fall back to the model so a level that's active on
        /// the model never silently drops from the generated rule text.
        /// </summary>
        private SetToPriceLevelEnum ResolveLevelToSerialize()
        {
            // FuturePriceSetToSelectedIndex returns 0 when the model's level is missing from the
            // list. Entry 0 resolves to NotSet, which is what triggers the model fallback below.
            var resolved = PriceLevelList[FuturePriceSetToSelectedIndex].PriceLevelEnum;
            // Example: the model holds Comp3 but this machine's list lacks it. The index reads 0,
            // entry 0 is NotSet, and Comp3 is returned with a warning instead of producing no
            // level token.
            if (resolved == SetToPriceLevelEnum.NotSet && _model.SelectedPriceLevel != SetToPriceLevelEnum.NotSet)
            {
                logger.LogWarning(
                    "Price level {Level} is not in this machine's price level list; serializing it from the model rather than dropping it.",
                    _model.SelectedPriceLevel);
                return _model.SelectedPriceLevel;
            }
            return resolved;
        }

        /// <summary>
        /// Refills <see cref="PriceLevelList"/> in place from a freshly loaded
        /// raw list and keeps the selected level.
        /// </summary>
        public void RefreshPriceLevelList()
        {
            // The previous suspension state is saved and put back in finally, so a caller that had
            // already suspended tracking stays suspended.
            var originalDirtyState = _suspendDirtyTracking;
            _suspendDirtyTracking = true;
            var rememberedLevel = _model.SelectedPriceLevel;
            try
            {
                // Cleared and refilled as the same List instance, because the field is readonly
                // and this instance is the one handed to the list service for per-level values.
                priceLevelListRaw.Clear();
                priceLevelListRaw.AddRange(priceLevelListService.GetFuturePriceSetToLevelList());

                // The raw list also backs rule-text generation, so the
                // per-level detail values (e.g. the Cost Break name) must be
                // written here too, not only on the observable copy.
                priceLevelListService.SetFutureSpecificCostBreakValue(priceLevelListRaw, _model.SpecificCostBreakValue ?? string.Empty);
                priceLevelListService.SetFutureSpecificFixedRetailValue(priceLevelListRaw, _model.SpecificFixedRetailValue ?? string.Empty);
                priceLevelListService.SetFutureSpecificMarginValue(priceLevelListRaw, _model.SpecificMarginValue ?? string.Empty);
                priceLevelListService.SetFutureSpecificSkuValue(priceLevelListRaw, _model.SpecificSkuValue ?? string.Empty);

                // After this loop both lists again hold the same items in the same order, which
                // the insert in LoadUIFromSavedSelectionModelSelection relies on.
                PriceLevelList.Clear();
                foreach (var item in priceLevelListRaw)
                    PriceLevelList.Add(item);
            }
            finally
            {
                // Clearing and refilling the bound list can reset the selection;
                // restore the remembered level and its visibility flags.
                if (_model.SelectedPriceLevel != rememberedLevel)
                {
                    _model.SelectedPriceLevel = rememberedLevel;
                    UpdateVisibilityForSelection(rememberedLevel);
                }
                _suspendDirtyTracking = originalDirtyState;
            }

            // Raised after suspension is restored. The index is re-derived from the restored level
            // against the new list, so it may differ from the index shown before.
            RaisePropertiesChanged(nameof(PriceLevelList), nameof(FuturePriceSetToSelectedIndex),
                                   nameof(SelectedFuturePriceLevelItem), nameof(CanEditPlusMinus), nameof(CanSave));
        }

        /// <summary>
        /// The set-to level half of the strategy string, switched off the typed
        /// model rather than a string control name, so the generated rule text
        /// is byte-identical no matter how the user selected the level.
        /// </summary>
        private List<String> GetLevelSelectionActions()
        {
            var actions = new List<String>();

            try
            {
                // Adds at most two tokens. A level without a case (NotSet among them), or Sku,
                // Margin or CostBreak whose guard fails, adds no token. Example: Sku "12345" gives
                // "ACTIONLEVEL~SKU12345", with the value appended right after the keyword.
                switch (ResolveLevelToSerialize())
                {
                    case SetToPriceLevelEnum.Retail:
                        actions.Add("ACTIONLEVEL~RETAIL");
                        break;
                    case SetToPriceLevelEnum.Level1:
                        actions.Add("ACTIONLEVEL~LEVEL1");
                        break;
                    case SetToPriceLevelEnum.Level2:
                        actions.Add("ACTIONLEVEL~LEVEL2");
                        break;
                    case SetToPriceLevelEnum.Level3:
                        actions.Add("ACTIONLEVEL~LEVEL3");
                        break;
                    case SetToPriceLevelEnum.Level4:
                        actions.Add("ACTIONLEVEL~LEVEL4");
                        break;
                    case SetToPriceLevelEnum.Level5:
                        actions.Add("ACTIONLEVEL~LEVEL5");
                        break;
                    case SetToPriceLevelEnum.RetailZone:
                        actions.Add("ACTIONLEVEL~RETAILZONE");
                        break;
                    case SetToPriceLevelEnum.Level1Zone:
                        actions.Add("ACTIONLEVEL~LEVEL1ZONE");
                        break;
                    case SetToPriceLevelEnum.Level2Zone:
                        actions.Add("ACTIONLEVEL~LEVEL2ZONE");
                        break;
                    case SetToPriceLevelEnum.Level3Zone:
                        actions.Add("ACTIONLEVEL~LEVEL3ZONE");
                        break;
                    case SetToPriceLevelEnum.Level4Zone:
                        actions.Add("ACTIONLEVEL~LEVEL4ZONE");
                        break;
                    case SetToPriceLevelEnum.Level5Zone:
                        actions.Add("ACTIONLEVEL~LEVEL5ZONE");
                        break;
                    case SetToPriceLevelEnum.CurrentPrice:
                        actions.Add("ACTIONLEVEL~CURRENTPRICE");
                        break;
                    case SetToPriceLevelEnum.FuturePrice:
                        actions.Add("ACTIONLEVEL~FUTUREPRICE");
                        break;
                    case SetToPriceLevelEnum.RemoveChange:
                        actions.Add("ACTIONLEVEL~REMOVECHANGE");
                        break;
                    case SetToPriceLevelEnum.StoreCost:
                        actions.Add("ACTIONLEVEL~STORECOST");
                        break;
                    case SetToPriceLevelEnum.Sku when !string.IsNullOrWhiteSpace(FutureSpecificSkuValue):
                        actions.Add("ACTIONLEVEL~SKU" + FutureSpecificSkuValue);
                        break;
                    // Example: margin "25" on a non-default basis adds "ACTIONLEVEL~MARGIN25",
                    // then "ACTIONMARGINCOST~" followed by the basis token from ToToken().
                    case SetToPriceLevelEnum.Margin when !string.IsNullOrWhiteSpace(FutureSpecificMarginValue):
                        actions.Add("ACTIONLEVEL~MARGIN" + FutureSpecificMarginValue);

                        // Product Cost is the default margin cost basis; any
                        // other basis adds an ACTIONMARGINCOST token.
                        if (FutureMarginCostBasis != MarginCostBasis.ProductCost)
                            actions.Add("ACTIONMARGINCOST~" + FutureMarginCostBasis.ToToken());
                        break;
                    case SetToPriceLevelEnum.FixedRetail:
                        // The value is normalised on the model itself: null becomes empty and the
                        // "ACTIONVENDORTYPE~VEND" text is removed. Building the action list can
                        // therefore change _model, and so what IsDirty compares. An empty result
                        // adds no token.
                        if (FutureSpecificFixedRetailValue == null)
                            _model.SpecificFixedRetailValue = string.Empty;
                        else if (FutureSpecificFixedRetailValue.Contains("ACTIONVENDORTYPE~VEND"))
                            _model.SpecificFixedRetailValue = FutureSpecificFixedRetailValue.Replace("ACTIONVENDORTYPE~VEND", string.Empty);

                        if (!string.IsNullOrWhiteSpace(FutureSpecificFixedRetailValue))
                            actions.Add("ACTIONSETPRICE~" + FutureSpecificFixedRetailValue);
                        break;
                    // A real cost break name adds the level token followed by "ACTIONLOCK~C".
                    // NewText or a blank name adds neither, matching the CanSave rule.
                    case SetToPriceLevelEnum.CostBreak when IsCostBreakModelChosen(FutureSpecificCostBreakValue):
                        actions.Add("ACTIONLEVEL~COSTBREAK" + FutureSpecificCostBreakValue);
                        actions.Add("ACTIONLOCK~C");
                        break;
                    case SetToPriceLevelEnum.Comp1:
                        actions.Add("ACTIONLEVEL~Comp1");
                        break;
                    case SetToPriceLevelEnum.Comp2:
                        actions.Add("ACTIONLEVEL~Comp2");
                        break;
                    case SetToPriceLevelEnum.Comp3:
                        actions.Add("ACTIONLEVEL~Comp3");
                        break;
                    case SetToPriceLevelEnum.Comp4:
                        actions.Add("ACTIONLEVEL~Comp4");
                        break;
                    case SetToPriceLevelEnum.Comp5:
                        actions.Add("ACTIONLEVEL~Comp5");
                        break;
                    case SetToPriceLevelEnum.Sybefen_MSURetail:
                        actions.Add("ACTIONLEVEL~Sybefen_MSURetail");
                        break;
                    case SetToPriceLevelEnum.Sybefen_MapPriceAmt:
                        actions.Add("ACTIONLEVEL~Sybefen_MapPriceAmt");
                        break;
                    case SetToPriceLevelEnum.Sybefen_ImapPriceAmt:
                        actions.Add("ACTIONLEVEL~Sybefen_ImapPriceAmt");
                        break;
                    case SetToPriceLevelEnum.ListPrice:
                        actions.Add("ACTIONLEVEL~LISTPRICE");
                        break;
                    case SetToPriceLevelEnum.MfgCost:
                        actions.Add("ACTIONLEVEL~MFGCOST");
                        break;
                    case SetToPriceLevelEnum.MarginSnapshot:
                        actions.Add("ACTIONLEVEL~SnapshotMargin");
                        break;
                }
            }
            catch (Exception excp)
            {
                // Any exception is logged, and the tokens added before it are still returned.
                logger.LogError(excp, excp.Message);
            }

            return actions;
        }

        private List<String> GetMinMaxActions()
        {
            var actions = new List<String>();
            try
            {
                // The name is appended as is; a null name yields just "ACTIONMINMAX~".
                if (MinMaxEnabled)
                    actions.Add("ACTIONMINMAX~" + MinMaxStrategyNameSelected);

                return actions;
            }
            catch (Exception)
            {
                return actions;
            }
        }

        /// <summary>
        /// The plus/minus amount half of the strategy string. Percentages are
        /// written as fractions of one.
        /// </summary>
        private List<String> GetPlusMinusActions()
        {
            var actions = new List<String>();
            try
            {
                var action = string.Empty;

                // Example: Add, Percentage, 15 gives "ACTIONADDSUBTRACT~ADDPERC0.15"; Subtract,
                // Cents, 25 gives "ACTIONADDSUBTRACT~SUBCENT25". Invariant culture keeps "." as
                // the decimal separator whatever the machine settings.
                switch (PlusOrMinusIndex)
                {
                    case 1:
                        action += "ACTIONADDSUBTRACT~ADD";
                        break;
                    case 2:
                        action += "ACTIONADDSUBTRACT~SUB";
                        break;
                    default:
                        break;
                }

                // With PlusOrMinusIndex 0 (None) nothing is emitted, even if an amount was
                // entered. A units index outside 0 to 3 also emits nothing.
                if (!string.IsNullOrEmpty(action))
                {
                    switch (PlusOrMinusUnitsIndex)
                    {
                        case 0:
                            action += "PERC";
                            actions.Add(action + (PlusMinusUnits / 100).ToString(CultureInfo.InvariantCulture));
                            break;
                        case 1:
                            action += "POIN";
                            actions.Add(action + PlusMinusUnits.ToString(CultureInfo.InvariantCulture));
                            break;
                        case 2:
                            action += "CENT";
                            actions.Add(action + PlusMinusUnits.ToString(CultureInfo.InvariantCulture));
                            break;
                        case 3:
                            action += "DOLL";
                            actions.Add(action + PlusMinusUnits.ToString(CultureInfo.InvariantCulture));
                            break;
                    }
                }

                return actions;
            }
            catch (Exception)
            {
                return actions;
            }
        }

        /// <summary>
        /// The model's level as stored, with no PriceLevelList lookup; SetMarginPercent re-raises
        /// it.
        /// </summary>
        public virtual SetToPriceLevelEnum SelectedFuturePriceLevel => _model.SelectedPriceLevel;


        private List<String> GetRoundingActions()
        {
            var actions = new List<String>();
            try
            {
                // Uses RoundingSchemeNameSelected, so an empty model scheme emits the active
                // scheme's name or "None".
                if (UseRoundingChecked)
                {
                    actions.Add($"ACTIONROUNDING~{RoundingSchemeNameSelected}");
                }

                return actions;
            }
            catch (Exception)
            {
                return actions;
            }
        }

        private bool observingRoundingSchemeChanges = false;
        public void ObserveRoundingSchemeChanges()
        {
            // The flag makes repeated calls add the handler only once; Dispose removes the handler
            // and clears the flag.
            if (this.observingRoundingSchemeChanges)
                return;
            this.roundingSchemeService.RoundingSchemeChanged += OnRoundingSchemeChanged;
            this.observingRoundingSchemeChanges = true;
        }

        /// <summary>
        /// Rebuilds the observable rounding-scheme list and re-notifies the
        /// rounding display surfaces after a scheme change, so the dropdown
        /// never keeps showing a stale list.
        /// </summary>
        public void RefreshRoundingSchemeDisplay()
        {
            ReloadRoundingSchemes();

            // Only full-round mode shows the service's active scheme, so only then does the name
            // need re-raising after a scheme change.
            if (FullRounding)
                RaisePropertiesChanged(nameof(RoundingSchemeNameSelected));
        }

        private void OnRoundingSchemeChanged(object? sender, AlveTro.Common.RoundingSchemeChangedEventArgs e)
        {
            RefreshRoundingSchemeDisplay();
        }

        private void PlusOrMinusSelectionChanged()
        {
            try
            {
                // Values other than 0, 1 and 2 leave PlusOrMinusSelected unchanged.
                switch (PlusOrMinusIndex)
                {
                    case 0:
                        PlusOrMinusSelected = false;
                        break;
                    case 1:
                        PlusOrMinusSelected = true;
                        break;
                    case 2:
                        PlusOrMinusSelected = true;
                        break;
                    default:
                        break;
                }
            }
            catch (Exception)
            {
            }
        }

        private void ResetPlusOrMinusIndex()
        {
            // Queued at Background priority, so it runs only after the current setter call and
            // pending higher-priority dispatcher work have finished. Setting 0 re-runs the setter
            // with Percentage, which passes the rounding check.
            dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
            {
                this.PlusOrMinusUnitsIndex = 0;
            });
        }

        public void ButtonClicked(String buttonName)
        {
            // Two names are handled here with an information dialog from MessageBoxService. Every
            // other name, including those sent by EditFutureSpecificCostBreakValue and the cost
            // break setter, goes to OnFuturePricePanelViewModelButtonClicked.
            if (buttonName == "NoDecreasesInfo")
            {
                StringBuilder content = new StringBuilder();
                content.Append("Although there are legitimate reasons to disallow price ");
                content.Append("decreases, doing so has inherent risks.  It is strongly ");
                content.Append("suggested that rules blocking any price decrease should ");
                content.Append("be periodically reviewed to make sure no pricing errors ");
                content.Append("are introduced over time.");

                MessageBoxService.ShowMessage(content.ToString(), "No Decreases Information",
                    MessageButton.OK, MessageIcon.Question);
            }
            else if (buttonName == "MarginControlInfo")
            {
                StringBuilder content = new StringBuilder();
                content.Append("Establishing Margin Controls is a time specific event.  Capturing minimum/maximum ");
                content.Append("margins is done at rule creation/save time.  Subsequent execution will enforce ");
                content.Append("the margins calculated when the rule was saved.  Therefore, it is important to ");
                content.Append("periodically review the calculated margins and their results to ensure no ");
                content.Append("undesired results.");
                content.AppendLine(string.Empty);
                content.AppendLine(string.Empty);
                content.Append("To recalculate min/max margins, load saved selection, and re-save the selections.");

                MessageBoxService.ShowMessage(content.ToString(), "Margin Control Information",
                    MessageButton.OK, MessageIcon.Question);
            }
            else
            {
                this.OnFuturePricePanelViewModelButtonClicked?.Invoke(this, buttonName);
            }
        }

        public void Dispose()
        {
            // Removes the handler only if ObserveRoundingSchemeChanges added it, so a second
            // Dispose, or one without observing, has no further effect on the service.
            if (observingRoundingSchemeChanges)
            {
                roundingSchemeService.RoundingSchemeChanged -= OnRoundingSchemeChanged;
                observingRoundingSchemeChanges = false;
            }
            GC.SuppressFinalize(this);
        }

        public void EditRounding()
        {
        }

        public List<String> GetFuturePriceActionList()
        {
            // Prepare the action list return value.
            var actions = new List<String>();
            // Token order is fixed: level tokens, plus/minus, rounding, min/max, then
            // ACTIONNODECREASES last. Example: Retail, Add 10%, rounding with scheme S, min/max
            // off and no decreases gives ["ACTIONLEVEL~RETAIL", "ACTIONADDSUBTRACT~ADDPERC0.1",
            // "ACTIONROUNDING~S", "ACTIONNODECREASES"].
            actions.AddRange(GetLevelSelectionActions());
            actions.AddRange(GetPlusMinusActions());
            actions.AddRange(GetRoundingActions());
            actions.AddRange(GetMinMaxActions());
            var list = actions;

            if (this.NoDecreasesChecked)
                list.Add("ACTIONNODECREASES");

            return list;
        }

        /// <summary>
        /// Operator-level (full round) re-initialisation: sets the full-round
        /// flags, refreshes the rounding-scheme cache and reloads the min/max
        /// strategy names, then resets the selections.
        /// </summary>
        public async Task InitializeFuturePricePanelFullAsync()
        {
            _suspendDirtyTracking = true;
            IsLoaded = false;
            try
            {
                // ResetSelections in finally does not touch FullRounding and
                // AllowCreateCostBreaks, so they survive it. UseRounding is taken from the service
                // flag here, and the reset recomputes it the same way.
                _model.AllowCreateCostBreaks = true;
                _model.FullRounding = true;
                _model.UseRounding = roundingSchemeService.ApplyRoundingScheme;

                // Refresh the rounding-scheme cache, then drop the panel's
                // observable collections so the next getters rebuild straight
                // from the freshly-refreshed services.
                await roundingSchemeService.RefreshSchemeCacheAsync();
                this.roundingSchemes = null;
                this.marginCostBasisOptions = null;

                LoadMinMaxStrategyNames();

                RaisePropertiesChanged(
                    nameof(RoundingSchemes),
                    nameof(RoundingSchemeSelected),
                    nameof(RoundingSchemeNameSelected),
                    nameof(PriceLevelList),
                    nameof(MinMaxStrategyNameList),
                    nameof(MinMaxEnabled),
                    nameof(MarginCostBasisOptions));

                // Superseded by the baseline ResetSelections takes in finally.
                _baselineModel = _model.Clone();
                _baselineInitialized = true;
                IsLoaded = true;
            }
            finally
            {
                _suspendDirtyTracking = false;
                ResetSelections();
            }
        }

        public void LoadCostBreaks()
        {
            // Builds a new collection rather than refilling the old one. The rule load uses this
            // to retry a cost break name missing from the cached list.
            this.futureSpecificValueCostBreakValues = GetCostBreakValues();
            RaisePropertyChanged(nameof(this.FutureSpecificValueCostBreakValues));
        }

        /// <summary>
        /// Applies a parsed rule to the panel: every field is read off the
        /// saved selection and pushed through the public properties, so each
        /// one takes the same raise / cascade path as manual input does. This
        /// is the load counterpart of <see cref="GetFuturePriceActionList"/>.
        /// </summary>
        public bool LoadUIFromSavedSelectionModelSelection(SavedSelectionUIModel savedSelectionUI)
        {
            // With tracking suspended and IsLoaded false, the public setters used below update the
            // model, raw list and visibility but skip UpdateDirtyState. The finally block takes
            // the baseline from whatever state was reached, whether the load succeeded or threw.
            _suspendDirtyTracking = true;
            IsLoaded = false;
            try
            {
                // Set first so the margin adjustment labels read "Apply ..." for a loaded rule.
                this.LoadedFromSavedSelection = true;

                var savedLevel = this.PriceLevelList.Where(x => x.PriceLevelEnum == savedSelectionUI.SetToPriceLevelEnum).FirstOrDefault();
                if (savedLevel != null)
                {
                    this.FuturePriceSetToSelectedIndex = this.PriceLevelList.IndexOf(savedLevel);
                }
                else if (savedSelectionUI.SetToPriceLevelEnum != SetToPriceLevelEnum.NotSet)
                {
                    // A saved level that is not in this machine's offered set-to list
                    // is restored as an ad-hoc entry in enum order so the rule stays editable.
                    var restored = priceLevelListService.CreateFuturePriceSetToLevel(savedSelectionUI.SetToPriceLevelEnum);
                    // The insert index is the first entry whose enum value is not below the saved
                    // one. Example: list enum values 0, 1, 2, 5 and saved value 3 give index 3,
                    // between 2 and 5. This relies on the list being ordered by enum value.
                    var insertIndex = 0;
                    while (insertIndex < this.PriceLevelList.Count
                        && this.PriceLevelList[insertIndex].PriceLevelEnum < savedSelectionUI.SetToPriceLevelEnum)
                        insertIndex++;

                    // Keep the raw list in step so rule text generation
                    // sees the restored level too.
                    this.priceLevelListRaw.Insert(insertIndex, restored);
                    // Both lists get the same item at the same index, so they stay aligned.
                    this.PriceLevelList.Insert(insertIndex, restored);
                    this.FuturePriceSetToSelectedIndex = insertIndex;
                    logger.LogInformation(
                        "Price level '{PriceLevel}' from rule text is not in the offered set-to list; restored it for this rule.",
                        savedSelectionUI.SetToPriceLevelEnum);
                }

                var selectedLevel = this.PriceLevelList[this.FuturePriceSetToSelectedIndex];
                if (selectedLevel.PriceLevelEnum == SetToPriceLevelEnum.Margin)
                {
                    this.FutureSpecificMarginValue = savedSelectionUI.marginName;
                    this.FutureMarginCostBasis = savedSelectionUI.costBasis;
                    // This label uses the "{value}% Margin" form; the FutureSpecificMarginValue
                    // getter replaces it with the "Margin: {value}%" form on its next read.
                    selectedLevel.DisplayText = $"{savedSelectionUI.marginName}% Margin";
                    RaisePropertiesChanged(Array.Empty<string>());
                }
                else if (selectedLevel.PriceLevelEnum == SetToPriceLevelEnum.CostBreak)
                {
                    // The name is first checked against the cached list. Only a miss reloads the
                    // names from the global file, and if the name is still missing a loading error
                    // is raised and the value is left as it was.
                    if (!string.IsNullOrEmpty(savedSelectionUI.costBreakName) && this.FutureSpecificValueCostBreakValues.Contains(savedSelectionUI.costBreakName))
                    {
                        this.FutureSpecificCostBreakValue = savedSelectionUI.costBreakName;
                    }
                    else if (!string.IsNullOrEmpty(savedSelectionUI.costBreakName))
                    {
                        // Refresh the cost break list
                        this.LoadCostBreaks();

                        if (this.FutureSpecificValueCostBreakValues.Contains(savedSelectionUI.costBreakName))
                        {
                            this.FutureSpecificCostBreakValue = savedSelectionUI.costBreakName;
                        }
                        else
                        {
                            var message = $"The cost break '{savedSelectionUI.costBreakName}' specified in the rule text was not found. Please select a valid cost break.";
                            OnFuturePricePanelViewModelLoadingError?.Invoke(this, message);
                            logger.LogWarning("CostBreak '{Name}' not found in available cost breaks even after refresh", savedSelectionUI.costBreakName);
                        }
                    }
                }
                else if (selectedLevel.PriceLevelEnum == SetToPriceLevelEnum.Sku)
                {
                    this.FutureSpecificSkuValue = savedSelectionUI.skuName;
                }
                else if (selectedLevel.PriceLevelEnum == SetToPriceLevelEnum.FixedRetail)
                {
                    this.FutureSpecificFixedRetailValue = savedSelectionUI.setPrice;
                    // Parsed with the current culture and shown with the "c2" currency format.
                    // Example: 4.99 under en-US gives "Fixed Retail: $4.99". An unparseable value
                    // keeps the existing label.
                    if (decimal.TryParse(this.FutureSpecificFixedRetailValue, out var priceValue))
                    {
                        selectedLevel.DisplayText = $"Fixed Retail: {priceValue:c2}";
                    }
                    RaisePropertiesChanged(Array.Empty<string>());
                }

                // There are two selection checkboxes, "Plus" or "Minus".
                if (savedSelectionUI.plusChecked)
                {
                    this.PlusOrMinusIndex = 1;
                }
                else if (savedSelectionUI.minusChecked)
                {
                    this.PlusOrMinusIndex = 2;
                }
                else
                {
                    this.PlusOrMinusIndex = 0;
                }

                // The "Amount" control is a number spin edit with percentage
                // on or off.
                if (decimal.TryParse(savedSelectionUI.spinAmount.ToString(), out decimal numberValue))
                {
                    this.PlusMinusUnits = numberValue;
                }

                // Set the apply Minimum, Maximum, and Fixed margins indicator.
                this.ApplyMarginAdjustmentIsChecked = savedSelectionUI.applyMinMarg;

                if (savedSelectionUI.applyMinMarg)
                {
                    // An unrecognised marginRule leaves the adjustment index as it was.
                    switch (savedSelectionUI.marginRule)
                    {
                        case "APPLYMINIMUMMARGINS":
                            this.MarginAdjustmentSelectedIndex = 0;
                            break;
                        case "APPLYFIXEDMARGINS":
                            this.MarginAdjustmentSelectedIndex = 1;
                            break;
                        case "APPLYMAXIMUMMARGINS":
                            this.MarginAdjustmentSelectedIndex = 2;
                            break;
                    }
                }

                // Set the indicator to No Decreases.
                this.NoDecreasesChecked = savedSelectionUI.noDecreases;

                // Validate rounding scheme exists before setting the checked state
                if (savedSelectionUI.useRounding && !string.IsNullOrEmpty(savedSelectionUI.roundingScheme))
                {
                    // Check if the scheme exists in available schemes (case-insensitive)
                    if (roundingSchemeService.SchemeNameExists(savedSelectionUI.roundingScheme) &&
                        this.RoundingSchemeNames.Contains(savedSelectionUI.roundingScheme, StringComparer.OrdinalIgnoreCase))
                    {
                        // Reached only when the name passes both the service's SchemeNameExists
                        // and a case-insensitive match in RoundingSchemeNames.
                        this.UseRoundingChecked = true;

                        // Only switch the global active scheme when this is a full round.
                        // For item-level rules the configured scheme lives in the rule text.
                        if (FullRounding)
                        {
                            roundingSchemeService.SetActiveSchemeNameAsync(savedSelectionUI.roundingScheme, false);
                        }
                        else
                        {
                            this.RoundingSchemeNameSelected = savedSelectionUI.roundingScheme;
                        }
                    }
                    else
                    {
                        // Scheme not found in available schemes - disable rounding
                        this.UseRoundingChecked = false;

                        var message = $"The rounding scheme '{savedSelectionUI.roundingScheme}' specified in the rule text was not found. Rounding has been disabled for this item.";
                        OnFuturePricePanelViewModelLoadingError?.Invoke(this, message);
                        logger.LogWarning("Rounding scheme '{SchemeName}' not found in available schemes", savedSelectionUI.roundingScheme);
                    }
                }
                else
                {
                    // No rounding or no scheme name specified
                    this.UseRoundingChecked = savedSelectionUI.useRounding;
                }

                // There are radio buttons that decide what type of value is
                // being displayed in the Amount.
                if (savedSelectionUI.percChecked)
                {
                    this.PlusOrMinusUnitsIndex = 0;
                }
                else if (savedSelectionUI.poinChecked)
                {
                    // If using points, then force rounding true.
                    savedSelectionUI.useRounding = true;
                    // Rounding is forced on before the units index is set to 1, because the
                    // PlusOrMinusUnitsIndex setter rejects rounding points while rounding is off.
                    // This overrides a rounding-disabled result from the scheme check above.
                    this.UseRoundingChecked = true;
                    this.PlusOrMinusUnitsIndex = 1;
                }
                else if (savedSelectionUI.centChecked)
                {
                    this.PlusOrMinusUnitsIndex = 2;
                }
                else if (savedSelectionUI.dollChecked)
                {
                    this.PlusOrMinusUnitsIndex = 3;
                }

                // Set the Min/Max controls if relevant and the min/max strategy
                // is in the existing list.
                if (savedSelectionUI.minMaxEnabled)
                {
                    // A name found in the list enables min/max with that name. A missing name
                    // disables min/max and raises a loading error. An enabled flag with no name
                    // turns min/max on and keeps the current selection.
                    if (!string.IsNullOrEmpty(savedSelectionUI.minMaxStrategyName) &&
                        this.MinMaxStrategyNameList != null &&
                        this.MinMaxStrategyNameList.Contains(savedSelectionUI.minMaxStrategyName))
                    {
                        // Min/Max strategy is valid - enable it
                        this.MinMaxEnabled = true;
                        this.MinMaxStrategyNameSelected = savedSelectionUI.minMaxStrategyName;
                    }
                    else if (!string.IsNullOrEmpty(savedSelectionUI.minMaxStrategyName))
                    {
                        // Min/Max strategy not found - disable it and notify user
                        this.MinMaxEnabled = false;

                        var message = $"The min/max strategy '{savedSelectionUI.minMaxStrategyName}' specified in the rule text was not found. Min/Max has been disabled for this item.";
                        OnFuturePricePanelViewModelLoadingError?.Invoke(this, message);
                        logger.LogWarning("MinMax strategy '{StrategyName}' not found in available strategies", savedSelectionUI.minMaxStrategyName);
                    }
                    else
                    {
                        // No strategy name specified but MinMax is enabled - just enable without selecting a strategy
                        this.MinMaxEnabled = true;
                    }
                }
                else
                {
                    this.MinMaxEnabled = false;
                }

                logger.LogDebug("LoadUIFromSavedSelection: PriceLevel={PriceLevel}, PlusOrMinusIndex={PlusOrMinusIndex}, PlusMinusUnits={PlusMinusUnits}, UnitsType={UnitsType} (from plusChecked={Plus}, minusChecked={Minus}, spinAmount={Spin}, percChecked={Perc}, poinChecked={Poin}, centChecked={Cent}, dollChecked={Doll})",
                    _model.SelectedPriceLevel, this.PlusOrMinusIndex, this.PlusMinusUnits, _model.UnitsType,
                    savedSelectionUI.plusChecked, savedSelectionUI.minusChecked, savedSelectionUI.spinAmount,
                    savedSelectionUI.percChecked, savedSelectionUI.poinChecked, savedSelectionUI.centChecked, savedSelectionUI.dollChecked);

                return true;
            }
            catch (Exception excp)
            {
                // Returns false on any exception. Fields set before the failure stay applied and
                // become part of the baseline in finally.
                logger.LogError(excp, "LoadUIFromSavedSelection failed");
                return false;
            }
            finally
            {
                _baselineModel = _model.Clone();
                _baselineInitialized = true;
                IsLoaded = true;
                _suspendDirtyTracking = false;
                RaisePropertyChanged(nameof(IsDirty));
            }
        }

        /// <summary>
        /// Parses the step list through the strategy formula service and applies the result. It
        /// returns false when the parse yields null or anything throws, and the exception is
        /// discarded without logging.
        /// </summary>
        public bool LoadFuturePriceSettingsFromString(string stepList, bool isCustomGroupOrSkuLevelException = false, bool skipValueChangedEvent = false)
        {
            // With skipValueChangedEvent the value-changed handlers are detached for the load, so
            // none of them runs while the panel fills.
            var valueChanged = OnFuturePricePanelViewModelValueChanged;
            // Suspended dirty tracking alone does not silence this event, because
            // UseRoundingChecked and RoundingSchemeSelected raise it directly; the saved delegate
            // is put back in finally.
            if (skipValueChangedEvent)
                OnFuturePricePanelViewModelValueChanged = null;
            try
            {
                var settings = this.strategyFormulaService.GetUIFromStrategyString(stepList, isCustomGroupOrSkuLevelException);
                if (settings == null)
                    return false;

                return this.LoadUIFromSavedSelectionModelSelection(settings!);
            }
            catch (Exception)
            {
            }
            finally
            {
                if (skipValueChangedEvent)
                    OnFuturePricePanelViewModelValueChanged = valueChanged;
            }

            return false;
        }

        public void ResetSelections()
        {
            // Restores defaults field by field. FullRounding and AllowCreateCostBreaks are not
            // touched, so a full-round panel stays full-round after a reset.
            _suspendDirtyTracking = true;
            IsLoaded = false;

            try
            {
                _model.SelectedPriceLevel = SetToPriceLevelEnum.NotSet;
                _model.PlusMinusType = PlusMinusType.None;
                _model.UnitsType = PlusMinusUnitsType.Percentage;
                _model.UnitsValue = 0m;
                _model.SpecificMarginValue = string.Empty;
                _model.MarginCostBasis = MarginCostBasis.ProductCost;
                _model.SpecificCostBreakValue = string.Empty;
                _model.SpecificSkuValue = string.Empty;
                _model.SpecificFixedRetailValue = string.Empty;
                // Rounding defaults to on only in full-round mode, and only when the service's
                // global rounding flag is on.
                _model.UseRounding = FullRounding && roundingSchemeService.ApplyRoundingScheme;
                _model.SelectedRoundingScheme = string.Empty;
                _model.ApplyMarginAdjustment = false;
                _model.MarginAdjustmentType = MarginAdjustmentType.Minimum;
                _model.NoDecreasesAllowed = false;
                _model.LoadedFromSavedSelection = false;
                _model.MinMaxEnabled = false;

                // A strategy name already on the model is kept; otherwise the first listed name,
                // if there is one, is taken, as LoadMinMaxStrategyNames also does.
                if (string.IsNullOrEmpty(_model.MinMaxStrategyName))
                {
                    if (MinMaxStrategyNameList?.Count > 0)
                    {
                        _model.MinMaxStrategyName = MinMaxStrategyNameList.First();
                    }
                }

                SelectedTabIndexFuturePriceRounding = 0;
                // With PlusMinusType now None, this sets PlusOrMinusSelected to false.
                this.PlusOrMinusSelectionChanged();

                // The baseline is taken from the defaults, so a freshly reset panel is not dirty.
                _baselineModel = _model.Clone();
                _baselineInitialized = true;
                IsLoaded = true;
                RaisePropertiesChanged();
            }
            finally
            {
                _suspendDirtyTracking = false;
                RaisePropertyChanged(nameof(IsDirty));
            }
        }

        public async Task RoundingSchemeSelectedIndexChangedAsync()
        {
            // In full-round mode the current selection is awaited into the service as the active
            // scheme; in either mode both rounding properties are re-raised afterwards.
            if (RoundingSchemeSelected is not null && this.FullRounding)
            {
                await roundingSchemeService.SetActiveSchemeNameAsync(RoundingSchemeSelected.SchemeName, false);
            }
            RaisePropertiesChanged(nameof(RoundingSchemeSelected), nameof(RoundingSchemeNameSelected));
        }

        /// <summary>
        /// Raises change notifications for the Min/Max properties so that
        /// MinMaxInstructions reflects the current loaded settings.
        /// </summary>
        public void RaiseMinMaxPropertiesChanged()
        {
            RaisePropertiesChanged(nameof(MinMaxEnabled), nameof(MinMaxStrategyNameSelected), nameof(MinMaxInstructions));
        }

        #endregion
    }
}
