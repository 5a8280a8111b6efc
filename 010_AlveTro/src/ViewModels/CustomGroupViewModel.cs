/*
 * Backs the editor for one custom pricing group. It keeps a CustomGroupSettingsModel and turns the
 * group's pipe-delimited instruction text into several parts: store or store-group selections,
 * future-price settings and an instruction set. It can also write that state back out as
 * instruction text. LoadModel and Initialize read the store or group list from the SelectionLists
 * table, expand a leading "ALL|" into one entry per item, parse the text and add a selection
 * condition if none exists. A lazily created future price panel owns the price and rounding
 * settings, and its value-changed events are copied back into the model and the instruction set.
 * Dirty tracking compares current state with a baseline taken by SetOriginalValues or
 * UpdateOriginalValuesAfterSave, and the IsLoaded flag mutes it while a load or reset is running.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Xpf.Grid;
using AlveTro.Common.Enums;
using AlveTro.Common.Models.Rounding;
using AlveTro.Common.Services;
using AlveTro.Helper;
using AlveTro.Helper.StrategySelections;
using AlveTro.Models;
using AlveTro.Services;
using AlveTro.Services.ConfigurationServices;
using Microsoft.Extensions.Logging;

namespace AlveTro.ViewModels
{
    /// <summary>
    /// Raises OnIsDirty, OnLoadingError, OnRoundingEditClick and OnGroupImportExportDelete for the
    /// hosting view, and owns the future price panel and the instruction set, releasing both in
    /// Dispose.
    /// </summary>
    [POCOViewModel()]
    public class CustomGroupViewModel : ViewModelBase, IDisposable
    {
        #region Fields

        /// <summary>
        /// Holds nearly every bound value; GetModel returns a clone of it rather than this
        /// instance, and ToModel builds a fresh model from the properties.
        /// </summary>
        private readonly CustomGroupSettingsModel _model;
        private readonly DatabaseService databaseService;
        private readonly FuturePricePanelViewModelFactoryDelegate futurePricePanelViewModelFactory;
        private readonly StrategyConditionFactoryDelegate strategyConditionFactory;
        private readonly InstructionSetFactoryDelegate instructionSetFactory;
        private readonly ILogger<CustomGroupViewModel> logger;
        private readonly IRoundingSchemeService roundingSchemeService;
        /// <summary>
        /// Read only by IsModelDirty here: once the view model is loaded, a true value makes the
        /// group report dirty whatever else has changed.
        /// </summary>
        public bool BadRoundingScheme = false;
        /// <summary>
        /// Gates SetDirty and the panel's value-changed handler; loads and resets set it to false
        /// so the many property writes they make are not treated as user edits.
        /// </summary>
        private bool IsLoaded = false;
        /// <summary>
        /// Together with the other original* fields, this is the baseline that IsModelDirty
        /// compares against; it is refreshed by SetOriginalValues and
        /// UpdateOriginalValuesAfterSave.
        /// </summary>
        private List<object>? originalSelectedStores;
        private int originalSequence = 0;
        private int originalSkuCount = 0;
        /// <summary>
        /// Filled once, on first read of RoundingSchemes, by copying the service's list into a new
        /// collection, so later changes to the service's list are not picked up here.
        /// </summary>
        private ObservableCollection<RoundingSchemeModel> roundingSchemes;
        private FuturePricePanelViewModel futurePricePanelViewModel;
        /// <summary>
        /// Cache behind RoundingSchemeSelected; FuturePricePanel_OnValueChanged overwrites it
        /// directly so the getter does not look the scheme up again.
        /// </summary>
        private RoundingSchemeModel roundingSchemeSelected;
        private string originalGroupName = string.Empty;
        /// <summary>
        /// SKU list captured at load or save; SkusChanged and ResetOriginalValues use it, while
        /// IsModelDirty only compares the SKU count.
        /// </summary>
        private List<CustomGroupSkuViewModel> originalGroupSkus = new List<CustomGroupSkuViewModel>();
        private string originalInstructions = string.Empty;
        /// <summary>
        /// The SKU rows shown in the grid; _model.Skus is kept in step with it by the Skus setter,
        /// LoadModel, DeleteGroupSku and ResetOriginalValues.
        /// </summary>
        private ObservableCollection<CustomGroupSkuViewModel> skuViewModels = new ObservableCollection<CustomGroupSkuViewModel>();

        #endregion Fields

        #region Properties

        /// <summary>
        /// Every store group read from the database when store grouping is on, and empty otherwise;
        /// it is the source for "ALL" expansion and for the all-selected check in GetInstructions.
        /// </summary>
        public virtual ObservableCollection<string> GroupList { get; set; } = new ObservableCollection<string>();

        /// <summary>
        /// Every store number, sorted by StoreListSorter.SortNumericAware, when store grouping is
        /// off, and empty otherwise; it plays the same role as GroupList for stores.
        /// </summary>
        public virtual ObservableCollection<string> StoreList { get; set; } = new ObservableCollection<string>();

        #endregion Properties

        #region Constructors

        /// <summary>
        /// Stores the factories and services; the grouping mode is copied from the database service
        /// here, and LoadModel can later replace it with the saved model's own value.
        /// </summary>
        public CustomGroupViewModel(
           ILogger<CustomGroupViewModel> logger,
           IPriceLevelListService priceLevelListService,
           IRoundingSchemeService roundingSchemeService,
           IGlobalFileConfigService globalFileConfigService,
           DatabaseService databaseService,
           InstructionSetFactoryDelegate instructionSetFactory,
           ApplicationSettingsService applicationSettingsService,
           FuturePricePanelViewModelFactoryDelegate futurePricePanelViewModelFactory,
           StrategyConditionFactoryDelegate strategyConditionFactory)
        {
            _model = new CustomGroupSettingsModel();
            this.futurePricePanelViewModelFactory = futurePricePanelViewModelFactory;
            this.roundingSchemeService = roundingSchemeService;
            this.databaseService = databaseService;
            this.strategyConditionFactory = strategyConditionFactory;
            this.logger = logger;
            this.instructionSetFactory = instructionSetFactory;
            _model.UseStoreGrouping = databaseService.UseStoreGrouping;
        }

        #endregion Constructors

        #region Events

        public event EventHandler<string> OnGroupImportExportDelete;

        public event EventHandler<bool> OnIsDirty;

        public event EventHandler<string> OnRoundingEditClick;

        public event EventHandler<string> OnLoadingError;

        #endregion Events

        #region Public Properties

        /// <summary>
        /// Also pushes the flag into the instruction set if one exists; CanEditSelectionName is
        /// derived from Active, so both names are raised together.
        /// </summary>
        public virtual bool Active
        {
            get => _model.Active;
            set
            {
                _model.Active = value;
                InstructionSet?.IsActive = value;
                SetDirty();
                RaisePropertiesChanged("Active", "CanEditSelectionName");
            }
        }

        /// <summary>
        /// True only when there are at least two groups to pick from; with zero or one group there
        /// is no choice to edit.
        /// </summary>
        public virtual bool CanEditSelectedGroups
        {
            get
            {
                if (GroupList != null && GroupList.Count > 1)
                    return true;
                return false;
            }
        }

        /// <summary>
        /// Same rule as CanEditSelectedGroups, applied to StoreList.
        /// </summary>
        public virtual bool CanEditSelectedStores
        {
            get
            {
                if (StoreList != null && StoreList.Count > 1)
                    return true;
                return false;
            }
        }

        public virtual bool CanEditSelectionName
        {
            get
            {
                if (Active)
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Returns a new collection on every read, so adding to or removing from the result does
        /// not change the instruction set.
        /// </summary>
        public virtual ObservableCollection<StrategyCondition> ConditionCollectionDisplay
        {
            get
            {
                return new ObservableCollection<StrategyCondition>(InstructionSet.StrategyConditions);
            }
        }

        /// <summary>
        /// The getter hands out a copy like ConditionCollectionDisplay; only assigning through the
        /// setter replaces the instruction set's condition list and updates the dirty state.
        /// </summary>
        public virtual ObservableCollection<StrategyCondition> Conditions //Set from strategy Selection Grid
        {
            get => new ObservableCollection<StrategyCondition>(InstructionSet.StrategyConditions);
            set
            {
                InstructionSet.StrategyConditions = value.ToList();
                SetDirty();
                RaisePropertiesChanged("Conditions");
            }
        }

        /// <summary>
        /// Changing the message raises a notification but does not touch the dirty state.
        /// </summary>
        public virtual string ErrorMessage
        {
            get => _model.ErrorMessage;
            set
            {
                _model.ErrorMessage = value;
                RaisePropertyChanged("ErrorMessage");
            }
        }

        /// <summary>
        /// Subscribes to the panel's events before loading the model's settings into it; any
        /// value-changed event raised during that load is ignored by
        /// FuturePricePanel_OnValueChanged while IsLoaded is false.
        /// </summary>
        private void CreateFuturePricePanel()
        {
            futurePricePanelViewModel = futurePricePanelViewModelFactory();
            futurePricePanelViewModel.ObserveRoundingSchemeChanges();
            futurePricePanelViewModel.OnFuturePricePanelViewModelButtonClicked += FuturePricePanel_OnButtonClicked;
            futurePricePanelViewModel.OnFuturePricePanelViewModelValueChanged += FuturePricePanel_OnValueChanged;
            futurePricePanelViewModel.OnFuturePricePanelViewModelLoadingError += FuturePricePanel_OnLoadingError;

            futurePricePanelViewModel.LoadSettings(_model.FuturePriceSettings);
        }

        /// <summary>
        /// Relays the panel's loading error to this view model's own subscribers, with this view
        /// model as the sender.
        /// </summary>
        private void FuturePricePanel_OnLoadingError(object sender, string errorMessage)
        {
            OnLoadingError?.Invoke(this, errorMessage);
        }
        /// <summary>
        /// Reading the property creates the panel on first use, so callers such as GetInstructions
        /// and the UseRounding setter never see it as null.
        /// </summary>
        public virtual FuturePricePanelViewModel FuturePricePanelViewModel
        {
            get
            {
                if (futurePricePanelViewModel == null)
                {
                    CreateFuturePricePanel();
                }

                return futurePricePanelViewModel;
            }
            // Detaches and disposes the old panel before taking the new one, so a replaced panel
            // cannot keep raising events into this view model.
            set
            {
                if (futurePricePanelViewModel != null)
                {
                    futurePricePanelViewModel.OnFuturePricePanelViewModelButtonClicked -= FuturePricePanel_OnButtonClicked;
                    futurePricePanelViewModel.OnFuturePricePanelViewModelValueChanged -= FuturePricePanel_OnValueChanged;
                    futurePricePanelViewModel.OnFuturePricePanelViewModelLoadingError -= FuturePricePanel_OnLoadingError;
                    futurePricePanelViewModel.Dispose();
                }
                futurePricePanelViewModel = value;

                if (value != null)
                {
                    futurePricePanelViewModel.OnFuturePricePanelViewModelButtonClicked +=
                        FuturePricePanel_OnButtonClicked;
                    futurePricePanelViewModel.OnFuturePricePanelViewModelValueChanged +=
                        FuturePricePanel_OnValueChanged;
                    futurePricePanelViewModel.OnFuturePricePanelViewModelLoadingError += FuturePricePanel_OnLoadingError;
                }
                RaisePropertiesChanged("FuturePricePanelViewModel");
            }
        }
        /// <summary>
        /// Works on the field, not the property, so it does nothing when no panel has been created
        /// yet.
        /// </summary>
        public void RefreshFuturePriceSettings()
        {
            futurePricePanelViewModel?.LoadSettings(_model.FuturePriceSettings);
        }
        /// <summary>
        /// GroupDescription and GroupID pass straight through to the model with no dirty check and
        /// no change notification.
        /// </summary>
        public virtual string GroupDescription
        {
            get => _model.GroupDescription;
            set => _model.GroupDescription = value;
        }

        public virtual int GroupID
        {
            get => _model.GroupID;
            set => _model.GroupID = value;
        }

        /// <summary>
        /// Setting the text runs the whole rebuild: parse into the model, detach from the old
        /// instruction set, build a new one from the factory, reload the panel from the text, then
        /// recheck dirty.
        /// </summary>
        public virtual string GroupInstructions
        {
            get { return _model.GroupInstructions; }
            set
            {
                _model.GroupInstructions = value;
                // Parsing runs before the factory call, so the store and group selections and the
                // price settings reflect the new text by the time the instruction set is rebuilt.
                ParseRuleTextIntoModel(value);
                // Detaching first stops the old instruction set from calling ConditionDeleted
                // after it has been replaced.
                InstructionSet?.RemoveOnConditionDeleted();
                InstructionSet = instructionSetFactory(value);
                // The factory's result is used without a null check, so it has to return an
                // instance even for empty text.
                InstructionSet.AddOnConditionDeleted(ConditionDeleted);
                FuturePricePanelViewModel.LoadFuturePriceSettingsFromString(GroupInstructions, true);
                SetDirty();
                RaisePropertiesChanged("FuturePriceSetToSelectedIndex");
            }
        }

        /// <summary>
        /// Matching is exact and case sensitive, so "level1" is not recognised. The three prefixed
        /// forms keep the rest of the text as the value: "SKU123" gives "123", "MARGIN35" gives
        /// "35" and "COSTBREAK2" gives "2". An unknown value sets the level to NotSet and logs a
        /// warning rather than failing the load.
        /// </summary>
        private void ParsePriceLevelIntoSettings(string levelValue)
        {
            // Map string values back to enum
            if (levelValue == "REMOVECHANGE")
                _model.FuturePriceSettings.SelectedPriceLevel = SetToPriceLevelEnum.RemoveChange;
            else if (levelValue == "RETAIL")
                _model.FuturePriceSettings.SelectedPriceLevel = SetToPriceLevelEnum.Retail;
            else if (levelValue == "LEVEL1")
                _model.FuturePriceSettings.SelectedPriceLevel = SetToPriceLevelEnum.Level1;
            else if (levelValue == "LEVEL2")
                _model.FuturePriceSettings.SelectedPriceLevel = SetToPriceLevelEnum.Level2;
            else if (levelValue == "LEVEL3")
                _model.FuturePriceSettings.SelectedPriceLevel = SetToPriceLevelEnum.Level3;
            else if (levelValue == "LEVEL4")
                _model.FuturePriceSettings.SelectedPriceLevel = SetToPriceLevelEnum.Level4;
            else if (levelValue == "LEVEL5")
                _model.FuturePriceSettings.SelectedPriceLevel = SetToPriceLevelEnum.Level5;
            else if (levelValue == "RETAILZONE")
                _model.FuturePriceSettings.SelectedPriceLevel = SetToPriceLevelEnum.RetailZone;
            else if (levelValue == "LEVEL1ZONE")
                _model.FuturePriceSettings.SelectedPriceLevel = SetToPriceLevelEnum.Level1Zone;
            else if (levelValue == "LEVEL2ZONE")
                _model.FuturePriceSettings.SelectedPriceLevel = SetToPriceLevelEnum.Level2Zone;
            else if (levelValue == "LEVEL3ZONE")
                _model.FuturePriceSettings.SelectedPriceLevel = SetToPriceLevelEnum.Level3Zone;
            else if (levelValue == "LEVEL4ZONE")
                _model.FuturePriceSettings.SelectedPriceLevel = SetToPriceLevelEnum.Level4Zone;
            else if (levelValue == "LEVEL5ZONE")
                _model.FuturePriceSettings.SelectedPriceLevel = SetToPriceLevelEnum.Level5Zone;
            else if (levelValue == "CURRENTPRICE")
                _model.FuturePriceSettings.SelectedPriceLevel = SetToPriceLevelEnum.CurrentPrice;
            else if (levelValue == "FUTUREPRICE")
                _model.FuturePriceSettings.SelectedPriceLevel = SetToPriceLevelEnum.FuturePrice;
            else if (levelValue == "STORECOST")
                _model.FuturePriceSettings.SelectedPriceLevel = SetToPriceLevelEnum.StoreCost;
            else if (levelValue.StartsWith("SKU"))
            {
                // Exact tokens are tested before the prefix forms; a bare "SKU" selects Sku with
                // an empty specific value, and the same holds for a bare "MARGIN" or "COSTBREAK".
                _model.FuturePriceSettings.SelectedPriceLevel = SetToPriceLevelEnum.Sku;
                _model.FuturePriceSettings.SpecificSkuValue = levelValue.Substring(3);
            }
            else if (levelValue.StartsWith("MARGIN"))
            {
                _model.FuturePriceSettings.SelectedPriceLevel = SetToPriceLevelEnum.Margin;
                _model.FuturePriceSettings.SpecificMarginValue = levelValue.Substring(6);
            }
            else if (levelValue.StartsWith("COSTBREAK"))
            {
                _model.FuturePriceSettings.SelectedPriceLevel = SetToPriceLevelEnum.CostBreak;
                _model.FuturePriceSettings.SpecificCostBreakValue = levelValue.Substring(9);
            }
            else if (levelValue == "Comp1")
                _model.FuturePriceSettings.SelectedPriceLevel = SetToPriceLevelEnum.Comp1;
            else if (levelValue == "Comp2")
                _model.FuturePriceSettings.SelectedPriceLevel = SetToPriceLevelEnum.Comp2;
            else if (levelValue == "Comp3")
                _model.FuturePriceSettings.SelectedPriceLevel = SetToPriceLevelEnum.Comp3;
            else if (levelValue == "Comp4")
                _model.FuturePriceSettings.SelectedPriceLevel = SetToPriceLevelEnum.Comp4;
            else if (levelValue == "Comp5")
                _model.FuturePriceSettings.SelectedPriceLevel = SetToPriceLevelEnum.Comp5;
            else if (levelValue == "Sybefen_MSURetail")
                _model.FuturePriceSettings.SelectedPriceLevel = SetToPriceLevelEnum.Sybefen_MSURetail;
            else if (levelValue == "Sybefen_MapPriceAmt")
                _model.FuturePriceSettings.SelectedPriceLevel = SetToPriceLevelEnum.Sybefen_MapPriceAmt;
            else if (levelValue == "Sybefen_ImapPriceAmt")
                _model.FuturePriceSettings.SelectedPriceLevel = SetToPriceLevelEnum.Sybefen_ImapPriceAmt;
            else if (levelValue == "SnapshotMargin")
                _model.FuturePriceSettings.SelectedPriceLevel = SetToPriceLevelEnum.MarginSnapshot;
            else if (levelValue == "LISTPRICE")
                _model.FuturePriceSettings.SelectedPriceLevel = SetToPriceLevelEnum.ListPrice;
            else if (levelValue == "MFGCOST")
                _model.FuturePriceSettings.SelectedPriceLevel = SetToPriceLevelEnum.MfgCost;
            else
            {
                _model.FuturePriceSettings.SelectedPriceLevel = SetToPriceLevelEnum.NotSet;
                logger.LogWarning($"Unknown price level value: {levelValue}");
            }
        }

        /// <summary>
        /// Splits the text on '|', dropping empty pieces, and applies each piece to the model by
        /// prefix, in order, so a later piece overrides an earlier one. For example,
        /// "ACTIONLEVEL~LEVEL2|ACTIONSETPRICE~9.99" ends with FixedRetail at 9.99. Pieces that
        /// match no prefix are skipped without a message. SelectedStores and SelectedGroups are not
        /// cleared first: new entries are added only if missing, and "ALL" replaces the whole list.
        /// </summary>
        private void ParseRuleTextIntoModel(string ruleText)
        {
            // Null or empty text returns before the reset, so the existing price and rounding
            // settings stay as they were.
            if (string.IsNullOrEmpty(ruleText))
                return;

            // Reset settings first
            _model.FuturePriceSettings.Reset();
            // The rounding flag and scheme name are cleared alongside the panel settings so that
            // text without an ACTIONROUNDING~ piece turns rounding off.
            _model.UseRounding = false;
            _model.RoundingSchemeName = string.Empty;

            // Split by pipe delimiter
            var parts = ruleText.Split('|', StringSplitOptions.RemoveEmptyEntries);

            // Pieces are not trimmed, so a piece with a leading space matches none of the prefixes
            // and is ignored.
            foreach (var part in parts)
            {
                // Check for ROUNDING first before general ACTION check
                if (part.StartsWith("ACTIONROUNDING~"))
                {
                    // The rounding state is written to both the group model and the future price
                    // settings so that the panel and the instruction set agree.
                    _model.UseRounding = true;
                    _model.RoundingSchemeName = part.Substring("ACTIONROUNDING~".Length);
                    _model.FuturePriceSettings.UseRounding = true;
                    _model.FuturePriceSettings.SelectedRoundingScheme = _model.RoundingSchemeName;
                    continue;
                }

                // Check for ACTIVE~
                if (part.StartsWith("ACTIVE~"))
                {
                    var activeValue = part.Substring("ACTIVE~".Length);

                    // Only "TRUE", in any letter case, activates the group; "ACTIVE~1",
                    // "ACTIVE~yes" or an empty value all give false.
                    _model.Active = string.Equals(activeValue, "TRUE", StringComparison.OrdinalIgnoreCase);
                    continue;
                }

                // Level actions start with "ACTIONLEVEL~"
                if (part.StartsWith("ACTIONLEVEL~"))
                {
                    var levelValue = part.Substring("ACTIONLEVEL~".Length);
                    // The text after the tilde is passed on unchanged, for example
                    // "ACTIONLEVEL~MARGIN35" sets Margin with the value "35".
                    ParsePriceLevelIntoSettings(levelValue);
                    continue;
                }

                // Margin cost basis: ACTIONMARGINCOST~<token>
                if (part.StartsWith("ACTIONMARGINCOST~"))
                {
                    // The conversion of the token is left entirely to
                    // MarginCostBasisExtensions.FromToken.
                    _model.FuturePriceSettings.MarginCostBasis =
                        MarginCostBasisExtensions.FromToken(part.Substring("ACTIONMARGINCOST~".Length));
                    continue;
                }

                // Set price action: ACTIONSETPRICE~<FixedRetailValue>
                if (part.StartsWith("ACTIONSETPRICE~"))
                {
                    var priceValue = part.Substring("ACTIONSETPRICE~".Length);
                    // Sets the level as well as the value, so it overrides any ACTIONLEVEL~ piece
                    // that came earlier in the text.
                    _model.FuturePriceSettings.SelectedPriceLevel = SetToPriceLevelEnum.FixedRetail;
                    _model.FuturePriceSettings.SpecificFixedRetailValue = priceValue;
                    continue;
                }

                // No decreases: ACTIONNODECREASES~
                if (part.StartsWith("ACTIONNODECREASES"))
                {
                    // Matched without a tilde, so both "ACTIONNODECREASES" and
                    // "ACTIONNODECREASES~" turn the option on; nothing in the text can turn it off
                    // after the reset.
                    _model.FuturePriceSettings.NoDecreasesAllowed = true;
                    continue;
                }

                // Min/Max: ACTIONMINMAX~StrategyName
                if (part.StartsWith("ACTIONMINMAX~"))
                {
                    // Everything after the tilde becomes the strategy name, including any spaces.
                    _model.FuturePriceSettings.MinMaxEnabled = true;
                    _model.FuturePriceSettings.MinMaxStrategyName = part.Substring("ACTIONMINMAX~".Length);
                    continue;
                }

                // Plus/Minus: ACTIONADDSUBTRACT~PlusMinusType Amount
                if (part.StartsWith("ACTIONADDSUBTRACT~"))
                {
                    // The whole piece, prefix included, is passed on because ParsePlusMinusActions
                    // looks for its markers in the full text.
                    ParsePlusMinusActions(part);
                    continue;
                }

                // Locks: ACTIONLOCK~ entries are dropped on read
                if (part.StartsWith("ACTIONLOCK~"))
                {
                    continue;
                }

                // Store Selections
                if (part.StartsWith("StoreNumber~"))
                {
                    // Only the prefix is removed; the store value is kept exactly, so
                    // "StoreNumber~5" and "StoreNumber~ 5" count as different stores.
                    var storeValue = part.Substring("StoreNumber~".Length);
                    // The duplicate check is exact and case sensitive because the list holds
                    // objects compared with string equality.
                    if (!_model.SelectedStores.Contains(storeValue))
                        _model.SelectedStores.Add(storeValue);
                    continue;
                }

                // Store Group Selections
                if (part.StartsWith("StoreGroup~"))
                {
                    var groupValue = part.Substring("StoreGroup~".Length);
                    if (!_model.SelectedGroups.Contains(groupValue))
                        _model.SelectedGroups.Add(groupValue);
                    continue;
                }

                //Full list - select stores back into grid
                if (part == "ALL")
                {
                    // A bare "ALL", or an "ALL" piece not at the start of the text, copies
                    // whichever full list matches the grouping mode; an empty or null list gives
                    // an empty selection.
                    if (_model.UseStoreGrouping)
                        _model.SelectedGroups =
                            GroupList?.Cast<object>().ToList() ?? new();
                    else
                        _model.SelectedStores =
                            StoreList?.Cast<object>().ToList() ?? new();
                    continue;
                }

                // Margin Adjustment Types
                if (part.StartsWith("APPLYMINIMUMMARGINS"))
                {
                    // The three margin adjustment pieces share one type field, so the last of them
                    // in the text decides the type.
                    _model.FuturePriceSettings.ApplyMarginAdjustment = true;
                    _model.FuturePriceSettings.MarginAdjustmentType = MarginAdjustmentType.ApplyMinimumMargins;
                    continue;
                }

                if (part.StartsWith("APPLYFIXEDMARGINS"))
                {
                    _model.FuturePriceSettings.ApplyMarginAdjustment = true;
                    _model.FuturePriceSettings.MarginAdjustmentType = MarginAdjustmentType.ApplyFixedMargins;
                    continue;

                }

                if (part.StartsWith("APPLYMAXIMUMMARGINS"))
                {
                    _model.FuturePriceSettings.ApplyMarginAdjustment = true;
                    _model.FuturePriceSettings.MarginAdjustmentType = MarginAdjustmentType.ApplyMaximumMargins;
                    continue;
                }
            }
        }

        /// <summary>
        /// Reads add or subtract and the unit from one piece. Tracing
        /// "ACTIONADDSUBTRACT~ADDPERC0.05": the text after the tilde starts with "ADD", so the type
        /// is Add; "PERC" is present, so the unit is Percentage; ExtractNumericValue returns 0.05;
        /// and the stored value is 0.05 × 100 = 5. When the text after the tilde starts with
        /// neither ADD nor SUB, the type keeps its reset value. The unit markers are matched case
        /// sensitively and are tested in the order PERC, POIN, CENT, DOLL, so the first one found
        /// wins.
        /// </summary>
        private void ParsePlusMinusActions(string actionPart)
        {
            // Extract type: PlusMinusType
            var typePart = actionPart.Contains('~') ? actionPart.Substring(actionPart.IndexOf('~') + 1) : actionPart;

            // The type test ignores case, while the unit tests below do not, so "sub" is read as
            // Subtract but "subcent" sets no unit.
            if (typePart.StartsWith("ADD", StringComparison.OrdinalIgnoreCase))
                _model.FuturePriceSettings.PlusMinusType = PlusMinusType.Add;
            else if (typePart.StartsWith("SUB", StringComparison.OrdinalIgnoreCase))
                _model.FuturePriceSettings.PlusMinusType = PlusMinusType.Subtract;

            // Determine the units type and value
            if (actionPart.Contains("PERC"))
            {
                // Percentages are stored scaled by 100, so a text fraction of 0.05 becomes a value
                // of 5; the other units are stored as read.
                _model.FuturePriceSettings.UnitsType = PlusMinusUnitsType.Percentage;
                var numericPart = ExtractNumericValue(actionPart);
                _model.FuturePriceSettings.UnitsValue = numericPart * 100;
                return;
            }

            if (actionPart.Contains("POIN"))
            {
                _model.FuturePriceSettings.UnitsType = PlusMinusUnitsType.Point;
                _model.FuturePriceSettings.UnitsValue = ExtractNumericValue(actionPart);
                return;
            }

            if (actionPart.Contains("CENT"))
            {
                _model.FuturePriceSettings.UnitsType = PlusMinusUnitsType.Cents;
                _model.FuturePriceSettings.UnitsValue = ExtractNumericValue(actionPart);
                return;
            }

            if (actionPart.Contains("DOLL"))
            {
                _model.FuturePriceSettings.UnitsType = PlusMinusUnitsType.Dollars;
                _model.FuturePriceSettings.UnitsValue = ExtractNumericValue(actionPart);
            }
        }

        /// <summary>
        /// The text after the first known prefix that both appears and parses is used. Parsing uses
        /// decimal.TryParse with the invariant culture, as the panel writes the amount. No number,
        /// an empty tail or a tail that does not parse gives 0, for example "ADDCENT" alone gives 0.
        /// </summary>
        private decimal ExtractNumericValue(string actionPart)
        {
            // Adding and subtracting share this list, so a value is found whichever type marker
            // appears; if a prefix's tail does not parse, the loop moves on to the next prefix.
            var prefixes = new[] { "ADDPERC", "SUBPERC", "ADDPOIN", "SUBPOIN", "ADDCENT", "SUBCENT", "ADDDOLL", "SUBDOLL" };

            foreach (var prefix in prefixes)
            {
                if (actionPart.Contains(prefix))
                {
                    var startIndex = actionPart.IndexOf(prefix) + prefix.Length;
                    if (startIndex < actionPart.Length)
                    {
                        if (decimal.TryParse(actionPart.Substring(startIndex), NumberStyles.Any, CultureInfo.InvariantCulture, out var result))
                            return result;
                    }
                }
            }

            return 0m;
        }

        /// <summary>
        /// A query failure is logged and gives an empty list rather than an exception, and a null
        /// result also becomes empty; an empty list then makes "ALL" expand to nothing.
        /// </summary>
        private List<string> GetStoreNumbersFromDatabase()
        {
            List<string> storeNumbers = new();
            try
            {
                storeNumbers = (databaseService.Query<string>(
                "SELECT [ItemText] FROM [SelectionLists] WHERE SelectionListName = 'StoreNumber'"
                ) ?? new List<string>()).ToList();
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, "Error getting store numbers from SelectionLists table");
            }
            return storeNumbers;
        }
        /// <summary>
        /// Same pattern as GetStoreNumbersFromDatabase, reading the StoreGroup selection list.
        /// </summary>
        private List<string> GetStoreGroupsFromDatabase()
        {
            List<string> groups = new();
            try
            {
                groups = (databaseService.Query<string>(
                "SELECT [ItemText] FROM [SelectionLists] WHERE SelectionListName = 'StoreGroup'"
                ) ?? new List<string>()).ToList();
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, "Error getting store groups from SelectionLists table");
            }
            return groups;
        }

        /// <summary>
        /// Compares two lists as sets after trimming, ignoring letter case, and treating a null
        /// entry as an empty string. For example, selected {" 1", "2", "2"} against all {"1", "2"}
        /// gives true, because duplicates collapse; selected {"1"} against {"1", "2"} gives false;
        /// and a selected value missing from all also gives false. Two empty lists compare as
        /// equal, so with no stores loaded an empty selection counts as everything.
        /// </summary>
        internal static bool SelectsEvery(IEnumerable<object>? selected, IEnumerable<string> all)
        {
            var sel = new HashSet<string>(
                selected.Select(x => x?.ToString()?.Trim() ?? string.Empty),
                StringComparer.OrdinalIgnoreCase);
            var src = new HashSet<string>(
                all.Select(x => x?.Trim() ?? string.Empty),
                StringComparer.OrdinalIgnoreCase);
            return sel.SetEquals(src);
        }

        /// <summary>
        /// GroupName is also the first check in IsModelDirty, so a rename counts as dirty even
        /// before IsLoaded is set.
        /// </summary>
        public virtual string GroupName
        {
            get => _model.GroupName;
            set
            {
                _model.GroupName = value;
                SetDirty();
                RaisePropertiesChanged("GroupName");
            }
        }

        public virtual string StrategyName
        {
            get => _model.StrategyName;
            set
            {
                _model.StrategyName = value;
                SetDirty();
                RaisePropertiesChanged("StrategyName");
            }
        }

        /// <summary>
        /// Like ErrorMessage, HasError raises a notification without changing the dirty state.
        /// </summary>
        public virtual bool HasError
        {
            get => _model.HasError;
            set
            {
                _model.HasError = value;
                RaisePropertyChanged("HasError");
            }
        }

        /// <summary>
        /// Replaced by the GroupInstructions setter and by LoadModel; it stays null until one of
        /// them runs with usable text, and several members dereference it without a check.
        /// </summary>
        public virtual IInstructionSet InstructionSet { get; set; }

        /// <summary>
        /// Set by SetDirty from a full comparison, but also set directly by UseRoundingChecked,
        /// DeleteGroupSku and the baseline methods.
        /// </summary>
        public virtual bool IsDirty { get; set; }

        /// <summary>
        /// Each read returns a new list, so changing the result does not change the model; only
        /// assigning the property records a new selection.
        /// </summary>
        public virtual List<object> SelectedGroups
        {
            get => _model.SelectedGroups.Cast<object>().ToList();
            set
            {
                // A null selection is stored as an empty list, so the model's list is never left
                // null by this setter.
                _model.SelectedGroups = value?.Cast<object>().ToList() ?? new();
                SetDirty();
                RaisePropertiesChanged("SelectedGroups");
            }
        }

        public virtual List<object> SelectedStores
        {
            get => _model.SelectedStores.Cast<object>().ToList();
            set
            {
                _model.SelectedStores = value?.Cast<object>().ToList() ?? new();
                SetDirty();
                RaisePropertiesChanged("SelectedStores");
            }
        }

        public virtual int Sequence
        {
            get => _model.Sequence;
            set
            {
                _model.Sequence = value;
                SetDirty();
                RaisePropertiesChanged("Sequence");
            }
        }

        /// <summary>
        /// Counts the model's SKU list, which stays in step with the grid rows because every SKU
        /// change updates both.
        /// </summary>
        public virtual int SkuCount => _model.SkuCount;

        /// <summary>
        /// Rebuilds _model.Skus from the new rows, keeping only SKU, description and the active
        /// flag, and raises SkuCount too because it is derived from that list.
        /// </summary>
        public virtual ObservableCollection<CustomGroupSkuViewModel> Skus
        {
            get => skuViewModels;
            set
            {
                skuViewModels = value;
                if (value != null)
                {
                    _model.Skus = value.Select(ConvertSkuViewModelToModel).ToList();
                }
                else
                {
                    _model.Skus = new List<CustomGroupSkuModel>();
                }
                RaisePropertiesChanged("Skus", "SkuCount");
            }
        }

        /// <summary>
        /// Only the grid header text changes with the grouping mode.
        /// </summary>
        public virtual string StoreOrGroupHeaderText
        {
            get
            {
                if (UseStoreGrouping)
                {
                    return "Store Groups";
                }

                return "Stores";
            }
        }

        /// <summary>
        /// Turning rounding on with no scheme name falls back to the rounding service's active
        /// scheme, while turning it off clears the name. The instruction set is then updated, and
        /// the model's price settings are taken again from the panel, so the panel remains their
        /// source. The setter assumes an instruction set already exists.
        /// </summary>
        public virtual bool UseRounding
        {
            get => _model.UseRounding;
            set
            {
                _model.UseRounding = value;

                if (value)
                {
                    if (string.IsNullOrEmpty(_model.RoundingSchemeName))
                    {
                        _model.RoundingSchemeName = roundingSchemeService.ActiveSchemeName;
                    }

                    InstructionSet.RoundingName = _model.RoundingSchemeName;
                }
                else
                {
                    _model.RoundingSchemeName = string.Empty;
                    InstructionSet.RoundingName = string.Empty;
                }

                InstructionSet.UseRounding = value;
                _model.FuturePriceSettings = FuturePricePanelViewModel.GetSettings();
                SetDirty();
                RaisePropertiesChanged("UseRounding", "RoundingSchemeName");
            }
        }

        /// <summary>
        /// Lazily copies the service's schemes on first access; later reads reuse that copy.
        /// </summary>
        public virtual ObservableCollection<RoundingSchemeModel> RoundingSchemes
        {
            get
            {
                if (roundingSchemes == null)
                {
                    roundingSchemes = new ObservableCollection<RoundingSchemeModel>(
                                        roundingSchemeService.RoundingSchemes);
                }
                return roundingSchemes;
            }
        }

        /// <summary>
        /// Looks the scheme up by name, ignoring case, on first read and caches it; if no scheme
        /// matches, the result is null and the lookup runs again on the next read.
        /// </summary>
        public virtual RoundingSchemeModel RoundingSchemeSelected
        {
            get
            {
                if (roundingSchemeSelected == null)
                {
                    roundingSchemeSelected = RoundingSchemes.Where(x => x.SchemeName.Equals(RoundingSchemeName, StringComparison.OrdinalIgnoreCase))
                        .FirstOrDefault();
                }

                return roundingSchemeSelected;
            }
            // A new scheme updates the name, then takes the panel's current settings and loads
            // them back into the panel so the panel shows the new selection. Assigning the same
            // scheme again only raises the notification.
            set
            {
                if (value != roundingSchemeSelected)
                {
                    roundingSchemeSelected = value;
                    RoundingSchemeName = value?.SchemeName ?? string.Empty;
                    _model.FuturePriceSettings = FuturePricePanelViewModel.GetSettings();
                    FuturePricePanelViewModel?.LoadSettings(_model.FuturePriceSettings);
                    SetDirty();
                }
                RaisePropertiesChanged("RoundingSchemeSelected");
            }
        }

        /// <summary>
        /// This setter does not update the dirty state; callers such as RoundingSchemeSelected and
        /// UseRounding do that themselves.
        /// </summary>
        public virtual string RoundingSchemeName
        {
            get => _model.RoundingSchemeName;
            set
            {
                _model.RoundingSchemeName = value;
                InstructionSet?.RoundingName = value;
                RaisePropertiesChanged("RoundingSchemeName");
            }
        }

        /// <summary>
        /// Marks the group dirty outright rather than comparing with the baseline, and raises
        /// neither the IsDirty notification nor OnIsDirty.
        /// </summary>
        public virtual bool UseRoundingChecked
        {
            get => _model.UseRounding;
            set
            {
                _model.UseRounding = value;
                RaisePropertyChanged("UseRoundingChecked");
                IsDirty = true;
            }
        }

        /// <summary>
        /// Read from the model, so it follows the constructor's value until LoadModel copies in a
        /// saved one.
        /// </summary>
        public virtual bool UseStoreGrouping => _model.UseStoreGrouping;
        private string StoreOrGroupSelector => _model.StoreOrGroupSelector;

        /// <summary>
        /// Reading this creates the panel if needed; the fallback of 0 applies only if the panel
        /// property itself comes back null.
        /// </summary>
        public virtual int FuturePriceSetToSelectedIndex => FuturePricePanelViewModel?.FuturePriceSetToSelectedIndex ?? 0;

        #endregion Public Properties

        #region Public Methods

        /// <summary>
        /// Callers get a deep copy, so editing the returned model does not affect this view model.
        /// </summary>
        public CustomGroupSettingsModel GetModel()
        {
            return _model.Clone();
        }

        /// <summary>
        /// Loads a saved group in a fixed order. It copies the scalar fields, parses the
        /// instruction text, reads the store or group list, rebuilds the SKUs and expands a leading
        /// "ALL|". It then rebuilds the instruction set, makes sure a selection condition exists
        /// and copies its entries into the selection. Finally it loads the panel and takes the
        /// baseline.
        /// </summary>
        public void LoadModel(CustomGroupSettingsModel model)
        {
            // Dirty tracking stays off for the whole load so that the property writes below do not
            // mark the group as changed.
            IsLoaded = false;
            _model.GroupID = model.GroupID;
            _model.StrategyName = model.StrategyName;
            _model.GroupName = model.GroupName;
            _model.GroupDescription = model.GroupDescription;
            _model.Sequence = model.Sequence;
            _model.Active = model.Active;
            _model.GroupInstructions = model.GroupInstructions;
            _model.UseRounding = model.UseRounding;
            _model.RoundingSchemeName = model.RoundingSchemeName;
            // Copies the incoming lists so later edits here do not change the caller's model.
            _model.SelectedStores = model.SelectedStores.ToList();
            _model.SelectedGroups = model.SelectedGroups.ToList();
            _model.UseStoreGrouping = model.UseStoreGrouping;
            _model.HasError = model.HasError;
            _model.ErrorMessage = model.ErrorMessage;
            _model.LoadedFromSavedSelection = model.LoadedFromSavedSelection;

            // Parsing runs before the store or group list is read below, so the full lists seen by
            // an "ALL" piece here are the ones already held.
            ParseRuleTextIntoModel(_model.GroupInstructions);
            // Flags the price settings as coming from a saved selection before they are handed to
            // the panel below.
            _model.FuturePriceSettings.LoadedFromSavedSelection = true;

            if (UseStoreGrouping)
            {
                GroupList = new ObservableCollection<string>(GetStoreGroupsFromDatabase());
                StoreList = new ObservableCollection<string>();
            }
            else
            {
                // sort to Store # order for the full-list (ALL) flow
                StoreList = new ObservableCollection<string>(StoreListSorter.SortNumericAware(GetStoreNumbersFromDatabase()));
                GroupList = new ObservableCollection<string>();
            }

            // Grid rows are created as active, while the model keeps clones of the saved SKUs so
            // pricing fields survive in the model list.
            skuViewModels = new ObservableCollection<CustomGroupSkuViewModel>(model.Skus.Select(ConvertSkuModelToViewModel));
            _model.Skus = model.Skus.Select(s => s.Clone()).ToList();

            var instructions = _model.GroupInstructions;

            // Only a leading "ALL|" is expanded. For example, "ALL|ACTIONLEVEL~RETAIL|ACTIVE~TRUE"
            // with stores "1" and "2" becomes "ACTIONLEVEL~RETAIL|ACTIVE~TRUE|" + selector + "~1|"
            // + selector + "~2".
            if (!string.IsNullOrEmpty(instructions) && instructions.StartsWith("ALL|"))
            {
                // Removes the four characters of "ALL|"; a pipe is added back only if the
                // remaining text does not already end with one.
                instructions = instructions.Substring(4);

                if (UseStoreGrouping)
                {
                    foreach (var group in GroupList)
                    {
                        if (!instructions.EndsWith('|'))
                        {
                            instructions += "|";
                        }

                        instructions += (StoreOrGroupSelector + "~" + group);
                    }
                }
                else
                {
                    foreach (var store in StoreList)
                    {
                        if (!instructions.EndsWith('|'))
                        {
                            instructions += "|";
                        }

                        instructions += (StoreOrGroupSelector + "~" + store);
                    }
                }

                _model.GroupInstructions = instructions;
            }

            // Empty instructions leave the previous instruction set in place, which may be null;
            // the code below allows for that.
            if (!string.IsNullOrEmpty(_model.GroupInstructions))
            {
                InstructionSet = instructionSetFactory(_model.GroupInstructions);
                InstructionSet?.AddOnConditionDeleted(ConditionDeleted);
            }

            // The selection condition is the one named by the model's StoreOrGroupSelector; it
            // holds the chosen stores or groups.
            var strategyCondition = InstructionSet?.StrategyConditions
                .Where(x => x.ConditionName == StoreOrGroupSelector)
                .FirstOrDefault();

            //This happens when someone creates a custom group, but doesnt
            //choose any stores or groups.
            if (strategyCondition == null && InstructionSet != null)
            {
                // The new condition includes every loaded store or group, so a group saved with no
                // selection loads as fully selected.
                var sc = strategyConditionFactory(StoreOrGroupSelector, IncludeExclude.Include);

                var list = new List<ConditionDetail>();

                if (UseStoreGrouping)
                {
                    foreach (var group in GroupList)
                    {
                        list.Add(ConditionDetail.Create(StoreOrGroupSelector, group, true));
                    }
                }
                else
                {
                    foreach (var store in StoreList)
                    {
                        list.Add(ConditionDetail.Create(StoreOrGroupSelector, store, true));
                    }
                }

                sc.ConditionCollection = new ObservableCollection<ConditionDetail>(list);

                InstructionSet.StrategyConditions.Add(sc);

                strategyCondition = InstructionSet.StrategyConditions
               .Where(x => x.ConditionName == StoreOrGroupSelector)
               .FirstOrDefault();
            }

            // These setters run while IsLoaded is false, so they update the model without changing
            // the dirty state.
            if (strategyCondition != null)
            {
                if (UseStoreGrouping)
                {
                    SelectedGroups = strategyCondition.ConditionCollection.Select(x => (object)x.Text).ToList();
                }
                else
                {
                    SelectedStores = strategyCondition.ConditionCollection.Select(x => (object)x.Text).ToList();
                }
            }

            // The panel is created only if it does not exist yet; either way it is then reloaded
            // with the settings parsed above.
            if (futurePricePanelViewModel == null)
            {
                CreateFuturePricePanel();
            }

            futurePricePanelViewModel?.LoadSettings(_model.FuturePriceSettings);
            // Stores the same rows as the grid in a new list, so later deletions from the grid do
            // not change the baseline.
            originalGroupSkus = skuViewModels.ToList();

            // IsLoaded is set before SetOriginalValues, which turns it off while it captures the
            // baseline and then restores it, so tracking is live afterwards.
            IsLoaded = true;
            SetOriginalValues();
            RaisePropertiesChanged();
        }

        /// <summary>
        /// Only SKU and description reach the row, and the row is always created as active.
        /// </summary>
        private CustomGroupSkuViewModel ConvertSkuModelToViewModel(CustomGroupSkuModel model)
        {
            return CustomGroupSkuViewModel.Create(
                model.Sku,
                model.Description,
                true);
        }

        /// <summary>
        /// A round trip through a row keeps SKU, description and the active flag; cost, prices,
        /// category and vendor come back as zero or empty.
        /// </summary>
        private CustomGroupSkuModel ConvertSkuViewModelToModel(CustomGroupSkuViewModel viewModel)
        {
            // Convert CustomGroupSkuViewModel to CustomGroupSkuModel
            return new CustomGroupSkuModel
            {
                Sku = viewModel.Sku,
                Description = viewModel.Description,
                Cost = 0m, // Default value
                CurrentPrice = 0m, // Default value
                FuturePrice = 0m, // Default value
                IsSelected = viewModel.IsActive,
                Category = string.Empty, // Default value
                Vendor = string.Empty // Default value
            };
        }

        public CustomGroupSettingsModel ToModel()
        {
            // Builds a separate snapshot from the public properties. The instructions are
            // generated again by GetInstructions rather than copied from the model, the price
            // settings come from the panel, and each condition detail's CanDelete value becomes
            // its IsSelected flag. Null strings become empty strings.
            var model = new CustomGroupSettingsModel
            {
                GroupID = GroupID,
                StrategyName = StrategyName ?? string.Empty,
                GroupName = GroupName ?? string.Empty,
                GroupDescription = GroupDescription ?? string.Empty,
                Sequence = Sequence,
                Active = Active,
                GroupInstructions = GetInstructions(),
                UseRounding = UseRounding,
                RoundingSchemeName = RoundingSchemeName ?? string.Empty,
                SelectedStores = SelectedStores?.ToList() ?? new(),
                SelectedGroups = SelectedGroups?.ToList() ?? new(),
                Skus = Skus?.Select(sku => new CustomGroupSkuModel
                {
                    Sku = sku.Sku ?? string.Empty,
                    Description = sku.Description ?? string.Empty
                }).ToList() ?? new(),
                Conditions = Conditions?.Select(c => new AlveTro.Models.StrategyConditionModel
                {
                    ConditionName = c.ConditionName ?? string.Empty,
                    IncludeExclude = c.IncludeExclude,
                    ConditionDetails = c.ConditionCollection?.Select(cd => new AlveTro.Models.ConditionDetailModel
                    {
                        ConditionName = cd.ConditionName ?? string.Empty,
                        Text = cd.Text ?? string.Empty,
                        IsSelected = cd.CanDelete
                    }).ToList() ?? new()
                }).ToList() ?? new(),
                FuturePriceSettings = FuturePricePanelViewModel?.GetSettings()
                ?? new FuturePriceSettingsModel(),
                HasError = HasError,
                ErrorMessage = ErrorMessage ?? string.Empty
            };

            return model;
        }

        /// <summary>
        /// Sets up a group from raw parts in this order: it reads the store or group list, expands
        /// a leading "ALL|", applies the text through the GroupInstructions setter, sets the SKUs,
        /// makes sure a selection condition exists and then takes the baseline. It ends by checking
        /// that a referenced rounding scheme exists and by reporting the dirty state.
        /// </summary>
        public void Initialize(int groupId, string name, string description, int sequence, string instructions, List<CustomGroupSkuViewModel> groupSkus)
        {

            // The lists are read first because both the "ALL|" expansion below and the parse
            // inside the GroupInstructions setter depend on them.
            if (UseStoreGrouping)
            {
                GroupList = new ObservableCollection<string>(GetStoreGroupsFromDatabase());
                StoreList = new ObservableCollection<string>();
            }
            else
            {
                // sort to Store # order for the full-list (ALL) flow
                StoreList = new ObservableCollection<string>(StoreListSorter.SortNumericAware(GetStoreNumbersFromDatabase()));
                GroupList = new ObservableCollection<string>();
            }

            var strInstructions = instructions;

            _model.GroupID = groupId;
            _model.GroupName = name;
            _model.GroupDescription = description;
            _model.Sequence = sequence;

            // Text that is exactly "ALL", with no pipe, is not expanded here; the parser then
            // copies the whole list for that piece instead.
            if (instructions.StartsWith("ALL|"))
            {
                strInstructions = strInstructions.Substring(4);

                if (UseStoreGrouping)
                {
                    foreach (var group in GroupList)
                    {
                        if (!strInstructions.EndsWith('|'))
                        {
                            strInstructions = strInstructions + "|";
                        }

                        strInstructions = strInstructions + (StoreOrGroupSelector + "~" + group);
                    }
                }
                else
                {
                    foreach (var store in StoreList)
                    {
                        if (!strInstructions.EndsWith('|'))
                        {
                            strInstructions = strInstructions + "|";
                        }

                        strInstructions = strInstructions + (StoreOrGroupSelector + "~" + store);
                    }
                }
            }

            // The caller's list becomes the SKU baseline as is, while the grid gets its own
            // collection copied from it.
            originalGroupSkus = groupSkus;
            originalInstructions = strInstructions;
            // Going through the setter parses the text, builds the instruction set and loads the
            // panel; the InstructionSet use below relies on this.
            GroupInstructions = strInstructions;
            Skus = new ObservableCollection<CustomGroupSkuViewModel>(groupSkus);

            var strategyCondition = InstructionSet.StrategyConditions
                .Where(x => x.ConditionName == StoreOrGroupSelector)
                .FirstOrDefault();

            // The same fallback as in LoadModel: a missing selection condition is created with
            // every loaded store or group included.
            if (strategyCondition == null)
            {
                var sc = strategyConditionFactory(StoreOrGroupSelector, IncludeExclude.Include);

                var list = new List<ConditionDetail>();

                if (UseStoreGrouping)
                {
                    foreach (var group in GroupList)
                    {
                        list.Add(ConditionDetail.Create(StoreOrGroupSelector, group, true));
                    }
                }
                else
                {
                    foreach (var store in StoreList)
                    {
                        list.Add(ConditionDetail.Create(StoreOrGroupSelector, store, true));
                    }
                }

                sc.ConditionCollection = new ObservableCollection<ConditionDetail>(list);

                InstructionSet.StrategyConditions.Add(sc);

                strategyCondition = InstructionSet.StrategyConditions
               .Where(x => x.ConditionName == StoreOrGroupSelector)
               .FirstOrDefault();
            }

            if (UseStoreGrouping)
            {
                SelectedGroups = strategyCondition.ConditionCollection.Select(x => (object)x.Text).ToList();
            }
            else
            {
                SelectedStores = strategyCondition.ConditionCollection.Select(x => (object)x.Text).ToList();
            }
            // The baseline replaces originalInstructions with text from GetInstructions, which may
            // be written differently from the input text; for example, every store selected is
            // written back as "ALL".
            SetOriginalValues();
            // The rounding scheme is checked only when the regenerated text differs from the input
            // and the input contains a rounding piece; the scheme must be among the service's
            // names, ignoring case.
            if (instructions != originalInstructions)
            {
                if (instructions.Contains("ACTIONROUNDING"))
                {
                    if (!roundingSchemeService.RoundingSchemeNames.Any(x => x.Equals(InstructionSet.RoundingName, StringComparison.OrdinalIgnoreCase)))
                    {
                        ErrorMessage = $"Unable to load Rounding Scheme: {InstructionSet.RoundingName}";
                        HasError = true;
                    }
                }
            }
            // Tracking is switched on at the end, and subscribers are told the current dirty
            // state, which SetOriginalValues has just cleared.
            IsLoaded = true;
            RaisePropertiesChanged("IsDirty");
            OnIsDirty?.Invoke(this, this.IsDirty);
        }

        /// <summary>
        /// Handler registered on each instruction set; it removes one entry from the condition of
        /// the same name and drops the whole condition once it has no entries left.
        /// </summary>
        public void ConditionDeleted(ConditionDetail e)
        {
            if (InstructionSet == null)
                return;
            var strategyCondition = InstructionSet.StrategyConditions
                .Where(x => x.ConditionName == e.ConditionName)
                .FirstOrDefault();

            if (strategyCondition != null)
            {
                strategyCondition.DeleteCondition(e.Text);
                // Removing an empty condition makes GetInstructions write "ALL" on the next save,
                // because it no longer finds a selection condition.
                if (strategyCondition.ConditionCollection.Count == 0)
                    InstructionSet.StrategyConditions.Remove(strategyCondition);

                SetDirty();
                RaisePropertiesChanged("IsDirty", "Conditions");
                OnIsDirty?.Invoke(this, this.IsDirty);
            }
        }

        /// <summary>
        /// Removes only the first row whose SKU matches exactly, from both the grid and the model,
        /// and marks the group dirty outright instead of comparing with the baseline.
        /// </summary>
        public void DeleteGroupSku(string Sku)
        {
            var skuToRemove = Skus.Where(x => x.Sku == Sku).FirstOrDefault();

            if (skuToRemove != null)
            {
                Skus.Remove(skuToRemove);
                _model.RemoveSku(Sku);
                IsDirty = true;
            }

            // Notifications are sent even when no SKU matched, so the view refreshes either way.
            RaisePropertiesChanged("Skus", "SkuCount", "IsDirty");
            OnIsDirty?.Invoke(this, this.IsDirty);
        }

        /// <summary>
        /// Deletion, export and import are handed to whoever handles OnGroupImportExportDelete,
        /// with the string telling the handler which action to take.
        /// </summary>
        public void DeleteGroupSkus()
        {
            OnGroupImportExportDelete?.Invoke(this, "DeleteSkus");
            RaisePropertiesChanged("Skus", "SkuCount", "IsDirty");
        }

        public void ExportGroupSkus()
        {
            OnGroupImportExportDelete?.Invoke(this, "ExportSkus");
        }

        /// <summary>
        /// Builds the text that the parser reads back. The selection part comes first: "ALL" when
        /// the selection covers the full list, otherwise one "StoreNumber~x" or "StoreGroup~x"
        /// piece per entry. The panel's price actions follow, then "ACTIVE~TRUE" or "ACTIVE~FALSE".
        /// For example, stores {"1", "2", "3"} with "1" and "3" selected and no price actions give
        /// "StoreNumber~1|StoreNumber~3|ACTIVE~TRUE".
        /// </summary>
        public string GetInstructions()
        {
            var sb = new StringBuilder();
            var storeOrStoreGroup = string.Empty;

            // The condition name is fixed here as "StoreGroup" or "StoreNumber", matching the
            // prefixes the parser recognises.
            if (UseStoreGrouping)
                storeOrStoreGroup = "StoreGroup";
            else
                storeOrStoreGroup = "StoreNumber";

            var strategyCondition = InstructionSet?.StrategyConditions
                .Where(x => x.ConditionName == storeOrStoreGroup)
                .FirstOrDefault();

            // With no selection condition at all, the text falls back to "ALL", so a group whose
            // last store was deleted selects every store.
            if (strategyCondition != null)
            {
                if (UseStoreGrouping)
                {
                    if (SelectedGroups != null)
                    {
                        // Selecting every available group collapses to the full-list "ALL"
                        // entry; a partial selection keeps per-group entries.
                        if (SelectsEvery(SelectedGroups, GroupList))
                        {
                            if (sb.Length > 0) sb.Append('|');
                            sb.Append("ALL");
                        }
                        else
                        {
                            foreach (var group in SelectedGroups)
                            {
                                if (sb.Length > 0) sb.Append('|');
                                sb.Append($"{storeOrStoreGroup}~{group}");
                            }
                        }
                    }
                    else
                    {
                        // Used only when the selection property is null, and then takes the
                        // entries from the condition instead.
                        var selectedList = strategyCondition.ConditionCollection.Select(x => (object)x.Text).ToList();
                        if (SelectsEvery(selectedList, GroupList))
                        {
                            if (sb.Length > 0) sb.Append('|');
                            sb.Append("ALL");
                        }
                        else
                        {
                            foreach (var group in selectedList)
                            {
                                if (sb.Length > 0) sb.Append('|');
                                sb.Append($"{storeOrStoreGroup}~{group}");
                            }
                        }
                    }
                }
                else
                {
                    if (SelectedStores != null)
                    {
                        // see StoreGroup branch above
                        if (SelectsEvery(SelectedStores, StoreList))
                        {
                            if (sb.Length > 0) sb.Append('|');
                            sb.Append("ALL");
                        }
                        else
                        {
                            foreach (var group in SelectedStores)
                            {
                                if (sb.Length > 0) sb.Append('|');
                                sb.Append($"{storeOrStoreGroup}~{group}");
                            }
                        }
                    }
                    else
                    {
                        var selectedList = strategyCondition.ConditionCollection.Select(x => (object)x.Text).ToList();
                        if (SelectsEvery(selectedList, StoreList))
                        {
                            if (sb.Length > 0) sb.Append('|');
                            sb.Append("ALL");
                        }
                        else
                        {
                            foreach (var store in selectedList)
                            {
                                if (sb.Length > 0) sb.Append('|');
                                sb.Append($"{storeOrStoreGroup}~{store}");
                            }
                        }
                    }
                }
            }
            else
            {
                if (sb.Length > 0)
                {
                    sb.Append('|');
                }

                sb.Append("ALL");
            }

            // The panel's action strings are joined with pipes in the order the panel returns
            // them.
            var priceInfo = string.Join("|", FuturePricePanelViewModel.GetFuturePriceActionList());

            if (sb.Length > 0 && priceInfo.Length > 0)
            {
                sb.Append('|');
                sb.Append(priceInfo);
            }

            // Adds the pipe that separates the text so far from the final ACTIVE~ piece.
            if (sb.Length > 0)
            {
                sb.Append('|');
            }

            // The active flag is always the last piece, so the text always ends with ACTIVE~TRUE
            // or ACTIVE~FALSE.
            if (Active)
            {
                sb.Append("ACTIVE~TRUE");
            }
            else
            {
                sb.Append("ACTIVE~FALSE");
            }

            return sb.ToString();
        }

        public void ImportGroupSkus()
        {
            OnGroupImportExportDelete?.Invoke(this, "ImportSkus");
        }

        /// <summary>
        /// Takes the current state as the new baseline after a save, including a fresh copy of the
        /// SKU rows, then clears the dirty state and tells OnIsDirty subscribers it is false.
        /// </summary>
        public void UpdateOriginalValuesAfterSave()
        {
            // IsLoaded is switched off during the capture so that any panel events raised by
            // GetInstructions are ignored, and it is then restored to its earlier value.
            var load = IsLoaded;
            IsLoaded = false;
            originalSkuCount = Skus?.Count ?? 0;
            originalSequence = _model.Sequence;
            originalGroupName = _model.GroupName;
            if (SelectedStores != null)
            {
                originalSelectedStores = SelectedStores.ToList();
            }
            originalGroupSkus = (Skus ?? new ObservableCollection<CustomGroupSkuViewModel>()).ToList();
            // Regenerating the text makes the baseline match exactly what IsModelDirty will
            // produce later, so an unchanged group compares equal.
            originalInstructions = GetInstructions();
            IsLoaded = load;
            IsDirty = false;
            RaisePropertyChanged("IsDirty");
            OnIsDirty?.Invoke(this, false);
        }

        /// <summary>
        /// Puts the group back to its baseline. It clears the selections and re-applies the
        /// original text, which re-parses the stores or groups, rebuilds the instruction set and
        /// reloads the panel. It then restores the SKU rows and clears the dirty state.
        /// </summary>
        public void ResetOriginalValues()
        {
            var load = IsLoaded;
            IsLoaded = false;

            // The lists are cleared first because the parse only adds missing entries; without
            // this, stores added since the baseline would remain selected.
            _model.SelectedStores = new();
            _model.SelectedGroups = new();
            GroupInstructions = originalInstructions;

            // Restore Skus collection from originalGroupSkus
            if (originalGroupSkus?.Count > 0)
            {
                // Creates a new collection, so the baseline list is not changed by later edits.
                Skus = new ObservableCollection<CustomGroupSkuViewModel>(originalGroupSkus);
                _model.Skus = originalGroupSkus.Select(ConvertSkuViewModelToModel).ToList();
            }
            else
            {
                Skus = new ObservableCollection<CustomGroupSkuViewModel>();
                _model.Skus = new List<CustomGroupSkuModel>();
            }

            // Asks the rounding service to make its default scheme active again.
            roundingSchemeService.SetActiveSchemeNameAsync(roundingSchemeService.DefaultRoundingSchemeName, false);

            IsLoaded = load;
            IsDirty = false;
            RaisePropertiesChanged("FuturePricePanelViewModel", "StoreOrGroupHeaderText", "Skus", "SkuCount", "IsDirty");
        }

        public void RoundingEdit()
        {
            OnRoundingEditClick?.Invoke(this, null);
        }
        /// <summary>
        /// Takes the baseline used by IsModelDirty; unlike UpdateOriginalValuesAfterSave it keeps
        /// the existing SKU baseline and does not raise OnIsDirty.
        /// </summary>
        public void SetOriginalValues()
        {
            var load = IsLoaded;
            IsLoaded = false;
            originalSkuCount = Skus?.Count ?? 0;
            originalSequence = _model.Sequence;
            originalGroupName = _model.GroupName;
            if (SelectedStores != null)
            {
                originalSelectedStores = SelectedStores.ToList();
            }

            // Regenerated rather than copied from the model so that later comparisons in
            // IsModelDirty use the same output form.
            originalInstructions = GetInstructions();

            IsLoaded = load;

            IsDirty = false;
            RaisePropertiesChanged("FuturePricePanelViewModel", "StoreOrGroupHeaderText", "IsDirty");
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Of the panel's button events, only "EditRounding" is acted on; it is forwarded through
        /// OnRoundingEditClick.
        /// </summary>
        private void FuturePricePanel_OnButtonClicked(object? sender, string e)
        {
            if (e == "EditRounding")
            {
                RoundingEdit();
            }
        }

        public async Task RoundingSchemeSelectedIndexChangedAsync()
        {
            RaisePropertiesChanged();
        }

        /// <summary>
        /// Copies the panel's rounding choice and actions into the model, the scheme cache and the
        /// instruction set, then takes the panel's full settings and rechecks the dirty state.
        /// </summary>
        private void FuturePricePanel_OnValueChanged(object? sender, EventArgs e)
        {
            // Changes made while loading or resetting are ignored here, so they are not recorded
            // as edits.
            if (!IsLoaded)
                return;

            var fpp = FuturePricePanelViewModel;
            var schemeName = fpp.RoundingSchemeSelected?.SchemeName ?? string.Empty;
            _model.UseRounding = fpp.UseRoundingChecked;
            _model.RoundingSchemeName = schemeName;
            // Writes the cache field directly rather than going through RoundingSchemeSelected,
            // which would push settings back into the panel.
            roundingSchemeSelected = RoundingSchemes.FirstOrDefault(x =>
            x.SchemeName.Equals(schemeName, StringComparison.OrdinalIgnoreCase));
            if (InstructionSet != null)
            {
                InstructionSet.UseRounding = _model.UseRounding;
                InstructionSet.RoundingName = schemeName;
                // Keeps the instruction set's price actions in step with the panel, so ToModel and
                // the conditions reflect the latest edit.
                InstructionSet.UpdateFuturePricePanelSetting(fpp.GetFuturePriceActionList());
            }

            _model.FuturePriceSettings = fpp.GetSettings();
            SetDirty();
            RaisePropertiesChanged("FuturePricePanelViewModel", "UseRounding", "RoundingSchemeName", "RoundingSchemeSelected", "HasError");
        }

        /// <summary>
        /// True if the SKUs have changed
        /// </summary>
        public bool SkusChanged
        {
            // Different counts mean a change; two empty lists mean none. Otherwise the result is
            // true only if some current SKU is missing from the original set. For example,
            // original {A, B} against current {A, C} gives true, while original {A, B} against
            // current {A, A} gives false because both A rows are found.
            get
            {
                if (originalGroupSkus?.Count != Skus?.Count)
                {
                    return true;
                }

                if (Skus?.Count == 0)
                {
                    return false;
                }

                var originalSkus = new HashSet<string>();
                foreach (var sku in originalGroupSkus!.Select(x => x.Sku))
                {
                    originalSkus.Add(sku);
                }

                return Skus!.Any(x => !originalSkus.Contains(x.Sku));
            }
        }

        /// <summary>
        /// Checks in a fixed order and stops at the first difference: name, then (only once loaded)
        /// panel dirty, SKU count, bad rounding flag, sequence, store selection, and last the
        /// regenerated instruction text compared with the baseline, ignoring case.
        /// </summary>
        private bool IsModelDirty()
        {
            if (originalGroupName != GroupName)
            {
                return true;
            }

            // Before loading finishes, only a renamed group counts as dirty.
            if (!IsLoaded)
                return false;

            if (FuturePricePanelViewModel?.IsDirty ?? false)
            {
                return true;
            }

            if (originalSkuCount != Skus.Count)
            {
                return true;
            }

            if (BadRoundingScheme)
            {
                return true;
            }
            if (originalSequence != Sequence)
            {
                return true;
            }

            if (originalSelectedStores != null)
            {
                if (SelectedStores == null)
                {
                    return true;
                }

                if (SelectedStores.Count != originalSelectedStores.Count)
                {
                    return true;
                }

                // The selection entries are cast to string, so every entry has to be a string;
                // order does not matter, but duplicates can hide a change when the counts match.
                var newStores = SelectedStores.Select(x => (string)x).ToList();

                foreach (var store in originalSelectedStores.Select(x => (string)x).ToList())
                {
                    if (!newStores.Contains(store))
                        return true;
                }
            }

            // The text comparison also covers group selections and price actions, which have no
            // separate check above.
            if (GetInstructions().Equals(originalInstructions, StringComparison.OrdinalIgnoreCase) == false)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Does nothing until IsLoaded is true; after that, every change through a setter
        /// recomputes the dirty state from scratch and reports it.
        /// </summary>
        private void SetDirty()
        {
            if (IsLoaded)
            {
                IsDirty = IsModelDirty();
                RaisePropertyChanged("IsDirty");
                OnIsDirty?.Invoke(this, this.IsDirty);
            }
        }

        #endregion Private Methods

        /// <summary>
        /// Detaches from the panel before disposing it, clears the field so the property would
        /// build a new panel if read again, and disposes the instruction set.
        /// </summary>
        public void Dispose()
        {
            if (futurePricePanelViewModel != null)
            {
                futurePricePanelViewModel.OnFuturePricePanelViewModelButtonClicked -= FuturePricePanel_OnButtonClicked;
                futurePricePanelViewModel.OnFuturePricePanelViewModelValueChanged -= FuturePricePanel_OnValueChanged;
                futurePricePanelViewModel.OnFuturePricePanelViewModelLoadingError -= FuturePricePanel_OnLoadingError;
                futurePricePanelViewModel.Dispose();
                futurePricePanelViewModel = null!;
            }
            InstructionSet?.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}
