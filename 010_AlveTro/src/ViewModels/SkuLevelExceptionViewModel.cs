/*
 * Backs one editable row of a per-SKU exception. It wraps a SkuLevelExceptionModel and keeps a
 * pipe-delimited instruction string in step with both an IInstructionSet built from it and a child
 * FuturePricePanelViewModel. Text comes in through LoadModel or Initialize, is split by
 * ParseRuleTextIntoModel into selections, active flag, rounding and error, and is rebuilt by
 * GetInstructions from the current state. Dirty tracking is gated by isLoaded: every setter calls
 * SetDirty, which does nothing until loading ends and then compares GetInstructions and the store
 * selection with the baseline taken by SetOriginalValues. Panel event handlers are attached when a
 * panel is created or assigned, and detached when it is replaced or in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using DevExpress.Mvvm.DataAnnotations;
using AlveTro.Common.Enums;
using AlveTro.Common.Models.Rounding;
using AlveTro.Extensions;
using AlveTro.Helper;
using AlveTro.Helper.StrategySelections;
using AlveTro.Models;
using AlveTro.Services;
using AlveTro.Services.ConfigurationServices;
using Microsoft.Extensions.Logging;
using AlveTro.Common.Services;

namespace AlveTro.ViewModels;

[POCOViewModel]
public class SkuLevelExceptionViewModel : DevExpress.Mvvm.ViewModelBase, IDisposable
{
    /// <summary>
    /// Holds all editable state. LoadModel copies a given model into it field by field rather than
    /// keeping the caller's reference, and GetModel returns a clone.
    /// </summary>
    private readonly SkuLevelExceptionModel _model;
    private readonly DatabaseService databaseService;
    private readonly ApplicationSettingsService applicationSettingsService;
    private readonly FuturePricePanelViewModelFactoryDelegate futurePricePanelViewModelFactory;
    private readonly IRoundingSchemeService roundingSchemeService;
    private readonly InstructionSetFactoryDelegate instructionSetFactory;
    private readonly ILogger<SkuLevelExceptionViewModel> logger;
    /// <summary>
    /// Stays false while LoadModel or InitializeInternal fills the model. While it is false,
    /// SetDirty does nothing, IsModelDirty reports false and panel value changes are ignored.
    /// </summary>
    private bool isLoaded = false;
    /// <summary>
    /// Baseline store selection taken by SetOriginalValues and UpdateOriginalValuesAfterSave;
    /// IsModelDirty compares the current selection with it.
    /// </summary>
    private List<object>? originalSelectedStores;
    /// <summary>
    /// Baseline instruction text produced by GetInstructions at the last load or save.
    /// ResetOriginalValues re-parses it, and IsModelDirty compares against it ignoring case.
    /// </summary>
    private string originalInstructions = string.Empty;
    /// <summary>
    /// Lazily built cache for RoundingSchemes; setting it to null forces a rebuild on the next
    /// read.
    /// </summary>
    private ObservableCollection<RoundingSchemeModel>? roundingSchemes;
    /// <summary>
    /// Child panel. This class's three handlers are attached whenever a panel is created or
    /// assigned, and detached before it is replaced or disposed.
    /// </summary>
    private FuturePricePanelViewModel? futurePricePanelViewModel;
    private List<FuturePriceSetToLevel> priceLevelList = new();

    public SkuLevelExceptionViewModel(
        ILogger<SkuLevelExceptionViewModel> logger,
        IRoundingSchemeService roundingSchemeService,
        InstructionSetFactoryDelegate instructionSetFactory,
        DatabaseService databaseService,
        FuturePricePanelViewModelFactoryDelegate futurePricePanelViewModelFactory,
        ApplicationSettingsService applicationSettingsService)
    {
        _model = new SkuLevelExceptionModel();
        this.futurePricePanelViewModelFactory = futurePricePanelViewModelFactory;
        this.roundingSchemeService = roundingSchemeService;
        this.databaseService = databaseService;
        this.applicationSettingsService = applicationSettingsService;
        this.instructionSetFactory = instructionSetFactory;
        this.logger = logger;

        // The grouping mode is copied from the database service before the panel is created.
        // LoadModel may later overwrite it from a loaded model.
        _model.UseStoreGrouping = databaseService.UseStoreGrouping;
        
        CreateFuturePricePanel();
    }

    /// <summary>
    /// Store groups offered for selection. Initialize fills it, minus any ALL entry, only in
    /// grouping mode and empties it otherwise. Groups, Stores and GetInstructions compare the
    /// selection with its count to decide whether to show or write ALL.
    /// </summary>
    public virtual ObservableCollection<string> GroupList { get; set; } = new ObservableCollection<string>();

    /// <summary>
    /// Call after the service's rounding schemes change. Dropping the cache and raising
    /// RoundingSchemes makes bindings rebuild the list on their next read, and the panel is asked
    /// to refresh its own display as well.
    /// </summary>
    public void RefreshRoundingSchemeDisplay()
    {
        roundingSchemes = null;
        RaisePropertiesChanged(nameof(RoundingSchemes), nameof(RoundingSchemeNameSelected));
        futurePricePanelViewModel?.RefreshRoundingSchemeDisplay();
    }

    /// <summary>
    /// Store numbers offered for selection, filled only when grouping is off and kept empty
    /// otherwise; its count decides ALL in store-number mode.
    /// </summary>
    public virtual ObservableCollection<string> StoreList { get; set; } = new ObservableCollection<string>();

    #region Events

    /// <summary>
    /// OnButtonClicked forwards panel button names other than EditRounding, OnRoundingEditClick
    /// fires for rounding edits, OnIsDirty reports each recomputed dirty state, and OnLoadingError
    /// relays panel load errors.
    /// </summary>
    public event EventHandler<string>? OnButtonClicked;
    public event EventHandler<bool>? OnIsDirty;
    public event EventHandler<string>? OnRoundingEditClick;
    public event EventHandler<string>? OnLoadingError;

    #endregion

    #region Properties

    public virtual bool Active
    {
        get
        {
            return _model.Active;
        }
        set
        {
            _model.Active = value;

            // The instruction set is kept in step with the row. CanEditSelectionName is raised
            // too, because it simply mirrors Active.
            if (InstructionSet is not null)
            {
                InstructionSet.IsActive = value;
            }

            SetDirty();
            RaisePropertiesChanged(nameof(Active),
                                   nameof(CanEditSelectionName));
        }
    }

    public virtual bool CanEditSelectedStoreGroups
    {
        get
        {
            // True only when there is more than one group to choose from; with zero or one group
            // there is no choice to make.
            if (GroupList is not null && GroupList.Count > 1)
            {
                return true;
            }
            return false;
        }
    }

    public virtual bool CanEditSelectedStores
    {
        get
        {
            // True only when there is more than one store; the same rule as for groups.
            if (StoreList is not null && StoreList.Count > 1)
            {
                return true;
            }
            return false;
        }
    }

    public virtual bool CanEditSelectionName
    {
        get
        {
            return Active;
        }
    }

    public virtual string Description
    {
        get
        {
            return _model.Description;
        }
        set
        {
            _model.Description = value;
            SetDirty();

            RaisePropertiesChanged(nameof(Description));
        }
    }

    public virtual string ErrorMessage
    {
        get
        {
            return _model.ErrorMessage;
        }
        set
        {
            // Neither this setter nor the HasError setter calls SetDirty. Both feed the ERROR
            // entry of GetInstructions, so a change shows up in IsDirty at the next SetDirty call.
            _model.ErrorMessage = value;
            RaisePropertyChanged(nameof(ErrorMessage));
        }
    }

    public virtual string ExceptionType 
    { 
        get
        {
            // Empty until an instruction set has been built by the GroupInstructions setter or
            // LoadModel.
            return InstructionSet?.ExceptionType ?? string.Empty;
        }
    }

    public virtual string FuturePriceAction
    {
        get
        {
            // Example: an instruction set whose Action is X and whose UseRounding is true gives
            // X+R. With no instruction set the column is empty.
            if (InstructionSet is null)
                return string.Empty;

            string action = InstructionSet.Action;

            if (InstructionSet.UseRounding)
            {
                action += "+R";
            }

            return action;
        }
    }

    #endregion

    #region Future Price Panel Events

    private void FuturePricePanel_OnLoadingError(object? sender, string errorMessage)
    {
        // Relays panel load errors to this row's listeners, with this view model as the sender.
        OnLoadingError?.Invoke(this, errorMessage);
    }

    /// <summary>
    /// Creates the FuturePricePanelViewModel with event subscriptions.
    /// Should be called when binding is set or when model needs to be populated.
    /// </summary>
    private void CreateFuturePricePanel()
    {
        // Each caller (constructor, LoadModel and the getter) invokes this only when the field is
        // null, so no earlier panel needs detaching here.
        futurePricePanelViewModel = futurePricePanelViewModelFactory();
        futurePricePanelViewModel.OnFuturePricePanelViewModelButtonClicked += FuturePricePanel_OnButtonClicked;
        futurePricePanelViewModel.OnFuturePricePanelViewModelValueChanged += FuturePricePanel_OnValueChanged;
        futurePricePanelViewModel.OnFuturePricePanelViewModelLoadingError += FuturePricePanel_OnLoadingError;

        // If the model already has Future Price settings, load them
        if (_model.FuturePriceSettings is not null)
        {
            futurePricePanelViewModel.LoadSettings(_model.FuturePriceSettings);
        }
    }

    public virtual FuturePricePanelViewModel FuturePricePanel
    {
        set
        {
            // The old panel is detached and disposed before the swap, so its events no longer
            // reach this row.
            if (futurePricePanelViewModel is not null)
            {
                futurePricePanelViewModel.OnFuturePricePanelViewModelButtonClicked -= FuturePricePanel_OnButtonClicked;
                futurePricePanelViewModel.OnFuturePricePanelViewModelValueChanged -= FuturePricePanel_OnValueChanged;
                futurePricePanelViewModel.OnFuturePricePanelViewModelLoadingError -= FuturePricePanel_OnLoadingError;
                futurePricePanelViewModel.Dispose();
            }

            futurePricePanelViewModel = value;

            if (value is not null)
            {
                futurePricePanelViewModel.OnFuturePricePanelViewModelButtonClicked += FuturePricePanel_OnButtonClicked;
                futurePricePanelViewModel.OnFuturePricePanelViewModelValueChanged += FuturePricePanel_OnValueChanged;
                futurePricePanelViewModel.OnFuturePricePanelViewModelLoadingError += FuturePricePanel_OnLoadingError;
            }

            RaisePropertiesChanged(nameof(FuturePricePanel));
        }
        get
        {
            // Lazily recreates a panel, for example after Dispose has set the field to null.
            if (futurePricePanelViewModel is null)
            {
                CreateFuturePricePanel();
            }

            return futurePricePanelViewModel!;
        }
    }

    public virtual string GroupInstructions 
    {
        get
        {
            return _model.GroupInstructions;
        }
        set
        {
            _model.GroupInstructions = value;
            // Parsing runs before the instruction set is rebuilt, so selections, Active, rounding
            // and error in the model already reflect the new text.
            ParseRuleTextIntoModel(value);

            if (InstructionSet is not null)
            {
                // The ConditionDeleted callback is detached from the old set and attached to the
                // new one below, so deletions are handled only through the current set.
                InstructionSet.RemoveOnConditionDeleted();
            }

            // The result is treated as possibly null, and each later use of InstructionSet checks
            // for that.
            InstructionSet = instructionSetFactory(value);

            if (InstructionSet is not null)
            {
                InstructionSet.AddOnConditionDeleted(ConditionDeleted);
            }

            // Synchronize Future Price Panel with parsed rule text
            futurePricePanelViewModel?.LoadFuturePriceSettingsFromString(GroupInstructions, skipValueChangedEvent: true);

            // Once loaded, this compares the instructions rebuilt from the new text with the
            // baseline; during loading it does nothing.
            SetDirty();
            RaisePropertiesChanged(nameof(GroupInstructions), nameof(FuturePriceAction), nameof(ExceptionType));
        }
    }

    public virtual string Groups
    {
        get 
        {
            // ALL is decided here by count alone. With GroupList [A,B], a selection of [A,B] shows
            // ALL, [A] shows A, and an empty selection shows None.
            if (SelectedStoreGroups is null || SelectedStoreGroups.Count == 0)
            {
                return "None";
            }
            else if (SelectedStoreGroups.Count == GroupList.Count)
            {
                return "ALL";
            }
            else
            {
                return string.Join(",", SelectedStoreGroups);
            }
        }
    }

    public virtual bool HasError
    {
        get
        {
            return _model.HasError;
        }
        set
        {
            _model.HasError = value;
            RaisePropertyChanged(nameof(HasError));
        }
    }

    public virtual int ID
    {
        get
        {
            return _model.ID;
        }
        set
        {
            _model.ID = value;
            SetDirty();

            RaisePropertiesChanged(nameof(ID));
        }
    }

    /// <summary>
    /// Parsed form of GroupInstructions, rebuilt by its setter and by LoadModel. InitializeInternal
    /// may add a store/group condition to it, and ConditionDeleted removes entries from it.
    /// </summary>
    public virtual IInstructionSet? InstructionSet { get; set; }

    /// <summary>
    /// Set by SetDirty from IsModelDirty, and cleared directly by UpdateOriginalValuesAfterSave.
    /// </summary>
    public virtual bool IsDirty { get; set; }

    public virtual bool IsInitialized
    {
        get 
        { 
            return isLoaded; 
        }
    }

    /// <summary>
    /// Within this class it is only set back to false, by the selection setters whenever a
    /// selection becomes empty.
    /// </summary>
    public virtual bool NoStoresNotificationCompleted { get; set; } = false;

    public virtual string OriginalInstructions 
    {
        get
        {
            return originalInstructions ?? string.Empty;
        }
        private set
        {
            originalInstructions = value;
        }
    }

    /// <summary>
    /// Filled by Initialize, or with an empty list when none is passed.
    /// </summary>
    public List<FuturePriceSetToLevel> PriceLevelList
    {
        get 
        { 
            return priceLevelList; 
        }
        private set
        {
            priceLevelList = value;
        }
    }

    public virtual string RoundingSchemeName
    {
        get
        {
            return _model.RoundingSchemeName;
        }
        set
        {
            _model.RoundingSchemeName = value;

            if (InstructionSet is not null)
            {
                InstructionSet.RoundingName = value;
            }

            SetDirty();
            RaisePropertiesChanged(nameof(RoundingSchemeName));
        }
    }

    public virtual string RuleText 
    {
        get
        {
            return _model.RuleText;
        }
        set
        {
            _model.RuleText = value;
            SetDirty();

            RaisePropertiesChanged(nameof(RuleText));
        }
    }

    public virtual List<object> SelectedStoreGroups
    {
        get 
        {
            // Each read returns a new object list copied from the model, so adding to the returned
            // list does not change the selection; assign a new list instead.
            return _model.SelectedStoreGroups.Cast<object>().ToList();    
        }
        set
        {
            // A null value becomes an empty list. Items are cast to string, so a non-string item
            // throws InvalidCastException.
            _model.SelectedStoreGroups = value?.Cast<string>().ToList() ?? new List<string>();

            // Reset notification flag when selections change
            if (_model.SelectedStoreGroups is null || _model.SelectedStoreGroups.Count == 0)
            {
                NoStoresNotificationCompleted = false;
            }

            SetDirty();

            RaisePropertiesChanged(nameof(SelectedStoreGroups), nameof(Groups));
        }
    }

    public virtual List<object> SelectedStores
    {
        get 
        {
            // Like SelectedStoreGroups, each read returns a fresh copy of the model's list.
            return _model.SelectedStores.Cast<object>().ToList();    
        }
        set
        {
            // Same conversion as for groups: null becomes empty, and items must be strings.
            _model.SelectedStores = value?.Cast<string>().ToList() ?? new List<string>();

            // Reset notification flag when selections change
            if (_model.SelectedStores is null || _model.SelectedStores.Count == 0)
            {
                NoStoresNotificationCompleted = false;
            }

            SetDirty();

            RaisePropertiesChanged(nameof(SelectedStores), nameof(Stores));
        }
    }

    public virtual string Sku 
    {
        get
        {
            return _model.Sku;
        }
        set
        {
            _model.Sku = value;
            SetDirty();

            RaisePropertiesChanged(nameof(Sku));
        }
    }

    public virtual string StoreOrGroupHeaderText
    {
        get 
        {
            // Follows the grouping mode fixed at construction or by LoadModel.
            if (UseStoreGrouping)
                return "Groups";

            return "Stores";
        }
    }

    public virtual string Stores
    {
        get
        {
            // Determine if we're using store grouping
            if (UseStoreGrouping)
            {
                // Use store groups
                if (SelectedStoreGroups is null || SelectedStoreGroups.Count == 0)
                {
                    return "None";
                }
                else if (SelectedStoreGroups.Count == GroupList.Count && SelectedStoreGroups.All(sg => GroupList.Contains(sg.ToString()!)))
                {
                    return "ALL";
                }
                else
                {
                    return string.Join(",", SelectedStoreGroups);
                }
            }
            else
            {
                // Use individual store numbers
                if (SelectedStores is null || SelectedStores.Count == 0)
                {
                    return "None";
                }
                else if (SelectedStores.Count == StoreList.Count && SelectedStores.All(s => StoreList.Contains(s.ToString()!)))
                {
                    return "ALL";
                }
                else
                {
                    return string.Join(",", SelectedStores);
                }
            }
        }
    }

    public virtual bool UseRounding
    {
        get { return _model.UseRounding; }
        set
        {
            _model.UseRounding = value;

            if (value == true)
            {
                // If rounding is being turned on, use the selected rounding scheme name
                // or if empty, the active rounding scheme name
                if (string.IsNullOrEmpty(_model.RoundingSchemeName))
                {
                    // Example: turning rounding on with no scheme chosen takes the service's
                    // active scheme name, so the instruction set receives that name instead of an
                    // empty one.
                    _model.RoundingSchemeName = roundingSchemeService.ActiveSchemeName;
                }

                if (InstructionSet is not null)
                {
                    InstructionSet.RoundingName = _model.RoundingSchemeName;
                }
            }
            else
            {
                // If rounding is being turned off, clear the rounding scheme name 
                // and if if the instruction set exists remove its name
                _model.RoundingSchemeName = string.Empty;

                if (InstructionSet is not null)
                {
                    InstructionSet.RoundingName = string.Empty;
                }
            }

            if (InstructionSet != null)
            {
                InstructionSet.UseRounding = value;
            }

            // Sync FuturePricePanel rounding setting
            if (futurePricePanelViewModel is not null)
            {   
                // The panel's settings are copied into the model after the change, so
                // FuturePriceSettings matches the panel state.
                _model.FuturePriceSettings = futurePricePanelViewModel.GetSettings();
            }

            SetDirty();
            // RoundingSchemeName is raised because both branches may have changed it.
            RaisePropertiesChanged(nameof(UseRounding), nameof(RoundingSchemeName));
        }
    }

    public virtual bool UseStoreGrouping 
    { 
        get 
        {
            // Read-only here; it is set from the database service in the constructor or from a
            // model in LoadModel.
            return _model.UseStoreGrouping;
        }
    }

    private string StoreOrGroupSelector
    {
        get
        {
            // The condition name used both to find the store/group condition in the instruction
            // set and as the prefix of name~value instruction entries.
            return _model.StoreOrGroupSelector;
        }
    }

    public virtual ObservableCollection<RoundingSchemeModel> RoundingSchemes
    {
        get
        {
            // The collection is built from the service and cached. RefreshRoundingSchemeDisplay
            // drops the cache so that it is rebuilt on the next read.
            roundingSchemes ??= new ObservableCollection<RoundingSchemeModel>(roundingSchemeService.RoundingSchemes);
            return roundingSchemes;
        }
    }

    public virtual ObservableCollection<string> RoundingSchemeNames
    {
        get 
        { 
            // Unlike RoundingSchemes, a new collection is built from the service on every read.
            return new ObservableCollection<string>(roundingSchemeService.RoundingSchemeNames);
        }
    }

    public virtual string RoundingSchemeNameSelected
    {
        get
        {
            // Returns None only when the name is null; an empty name is returned as it is.
            return _model.RoundingSchemeName ?? "None";
        }
    }

    public virtual bool UseRoundingChecked
    {
        get { return _model.UseRounding; }
        set
        {
            // Only the flag on the model and the instruction set changes. Unlike UseRounding, this
            // leaves the scheme name and the panel snapshot alone and raises only its own name.
            _model.UseRounding = value;

            if (InstructionSet is not null)
            {
                InstructionSet.UseRounding = value;
            }

            SetDirty();
            RaisePropertyChanged(nameof(UseRoundingChecked));
        }
    }
    #endregion

    #region Public Methods

    /// <summary>
    /// Gets a copy of the internal model for persistence or transfer
    /// </summary>
    /// <returns>A clone of the internal SkuLevelExceptionModel</returns>
    public SkuLevelExceptionModel GetModel()
    {
        return _model.Clone();
    }

    /// <summary>
    /// Loads data from a model into this ViewModel
    /// </summary>
    /// <param name="model">The model to load from</param>
    public void LoadModel(SkuLevelExceptionModel model)
    {
        // Temporarily suppress IsDirty calculation during load
        isLoaded = false;

        // Copy all scalar properties from the external model into the internal model
        _model.ID = model.ID;
        // Fields are written straight to _model, bypassing the property setters, so no parsing,
        // instruction-set rebuild or dirty check runs for each field.
        _model.Sku = model.Sku;
        _model.Description = model.Description;
        _model.RuleText = model.RuleText;
        _model.GroupInstructions = model.GroupInstructions;
        _model.Active = model.Active;
        _model.UseRounding = model.UseRounding;
        _model.RoundingSchemeName = model.RoundingSchemeName;
        // Selections are copied with ToList, so later edits here do not change the caller's lists.
        _model.SelectedStores = model.SelectedStores.ToList();
        _model.SelectedStoreGroups = model.SelectedStoreGroups.ToList();
        _model.UseStoreGrouping = model.UseStoreGrouping;
        _model.HasError = model.HasError;
        _model.ErrorMessage = model.ErrorMessage;
        
        // Clone Future Price settings if available
        if (model.FuturePriceSettings is not null)
        {
            _model.FuturePriceSettings = model.FuturePriceSettings.Clone();
        }
        
        // Create or rebuild InstructionSet from group instructions
        if (!string.IsNullOrEmpty(_model.GroupInstructions))
        {
            // An empty GroupInstructions skips this step and leaves any earlier InstructionSet in
            // place.
            InstructionSet = instructionSetFactory(_model.GroupInstructions);

            if (InstructionSet is not null)
            {
                InstructionSet.AddOnConditionDeleted(ConditionDeleted);
            }
        }
        
        // Ensure FuturePriceModel is initialized
        if (futurePricePanelViewModel is null)
        {
            CreateFuturePricePanel();
        }
        
        // Load Future Price settings from rule text or group instructions
        string ruleTextForFuturePrice = !string.IsNullOrEmpty(_model.RuleText) 
            ? _model.RuleText 
            : _model.GroupInstructions;
        
        if (futurePricePanelViewModel is not null && !string.IsNullOrEmpty(ruleTextForFuturePrice))
        {
            // Example: with RuleText empty and GroupInstructions set, the panel loads from
            // GroupInstructions; with both empty, the panel and FuturePriceSettings stay
            // untouched. Reading the settings back makes the model match what the panel parsed.
            futurePricePanelViewModel.LoadFuturePriceSettingsFromString(ruleTextForFuturePrice, skipValueChangedEvent: true);
            _model.FuturePriceSettings = futurePricePanelViewModel.GetSettings();
        }
        
        // This is set before SetOriginalValues so that its SetDirty really compares with the fresh
        // baseline, which gives a clean row unless the panel reports dirty. Because isLoaded is
        // now true, a later Initialize() call returns at once.
        isLoaded = true;

        // Set original values to current state for dirty tracking
        SetOriginalValues();
        
        // Notify UI of all changes
        RaisePropertiesChanged();
    }

    public void Initialize(int id = 0, 
                           string sku = "", 
                           string description = "",
                           string ruleText = "",
                           List<string>? groupList = null,
                           List<FuturePriceSetToLevel>? priceLevelList = null,
                           List<string>? cachedStoreNumbers = null,
                           List<string>? cachedStoreGroups = null)
    {
        // The text goes to RuleText only; InitializeInternal turns it into GroupInstructions and
        // the instruction set. If the row is already loaded, these fields are still overwritten,
        // but InitializeInternal returns immediately.
        _model.ID = id;
        _model.Sku = sku;
        _model.Description = description;
        _model.RuleText = ruleText;

        // Load price level data if provided.
        // This is a list of PriceLevels in the main grid where the remaining column
        // has a future price filled
        PriceLevelList = priceLevelList ?? new List<FuturePriceSetToLevel>();

        // Get Store Group and Store Number list for populating grid.
        // Use cached data when available to avoid N database queries.
        if (UseStoreGrouping)
        {
            // A cached list passed by the caller takes precedence. The database is queried only
            // when that argument is null, so an empty cached list is used as it is.
            var storeGroups = cachedStoreGroups ?? GetStoreGroupsFromDatabase();

            // this will hold the displayed list of store groups for selection
            GroupList = new ObservableCollection<string>(
                storeGroups.Where(x => !x.Equals("ALL", StringComparison.OrdinalIgnoreCase)).ToList());

            // Don't populate StoreList at all
            StoreList = new ObservableCollection<string>();
        }
        else
        {
            // Same precedence for store numbers. ALL is removed and the rest is ordered by
            // StoreListSorter.SortNumericAware.
            var storeNumbers = cachedStoreNumbers ?? GetStoreNumbersFromDatabase();

            // this will hold the displayed list of store numbers for selection
            StoreList = new ObservableCollection<string>(
                StoreListSorter.SortNumericAware(
                    storeNumbers.Where(x => !x.Equals("ALL", StringComparison.OrdinalIgnoreCase))));
                    
            // Don't populate GroupList at all
            GroupList = new ObservableCollection<string>();
        }

        // Load PriceLevel controls from ruleText
        if (futurePricePanelViewModel is not null)
        {
            // ruleText may be empty here; the panel loads from it without raising its
            // value-changed event.
            futurePricePanelViewModel.LoadFuturePriceSettingsFromString(ruleText, skipValueChangedEvent: true);
        }

        InitializeInternal();
    }

    private List<string> GetStoreNumbersFromDatabase()
    {
        // Tries three sources in turn, each only when the previous one gave nothing or only ALL
        // entries: the StoreNumber selection list, distinct store numbers in mainTable, then the
        // settings' StoreNumberList with ALL removed. An exception is logged, and the list
        // gathered so far is returned.
        var allStoreNumbers = new List<string>();
        try
        {
            allStoreNumbers = (databaseService.Query<string>(
                "SELECT [ItemText] FROM [SelectionLists] WHERE SelectionListName = 'StoreNumber'") 
                ?? new List<string>()).ToList();

            // If SelectionLists returned nothing (or just 'ALL'),
            // read the distinct store numbers from mainTable
            if (allStoreNumbers.Count == 0
                || allStoreNumbers.All(x => x.Equals("ALL", StringComparison.OrdinalIgnoreCase)))
            {
                var dbStoreNumbers = (databaseService.Query<string>(
                    "SELECT DISTINCT StoreNumber FROM mainTable WHERE StoreNumber IS NOT NULL") 
                    ?? new List<string>()).ToList();
                if (dbStoreNumbers.Count > 0)
                {
                    allStoreNumbers = dbStoreNumbers;
                }
            }

            // Example: SelectionLists gives only [ALL] and mainTable gives nothing, so the
            // settings list is tried. If that list is also empty after removing ALL, [ALL] is
            // returned, and Initialize filters it out, leaving StoreList empty.
            if (allStoreNumbers.Count == 0
                || allStoreNumbers.All(x => x.Equals("ALL", StringComparison.OrdinalIgnoreCase)))
            {
                var cachedStoreNumbers = applicationSettingsService.StoreNumberList
                    .Where(s => !string.Equals(s, "ALL", StringComparison.OrdinalIgnoreCase))
                    .ToList();
                if (cachedStoreNumbers.Count > 0)
                {
                    allStoreNumbers = cachedStoreNumbers;
                }
            }
        }
        catch (Exception ex)
        {
            logger?.LogError(ex, "Error getting store numbers for SKU exceptions");
        }
        return allStoreNumbers;
    }

    private List<string> GetStoreGroupsFromDatabase()
    {
        // Uses a single source, the StoreGroup selection list. On an exception the error is logged
        // and the initial empty list is returned.
        var allStoreGroups = new List<string>();
        try
        {
            allStoreGroups = (databaseService.Query<string>(
                "SELECT [ItemText] FROM [SelectionLists] WHERE SelectionListName = 'StoreGroup'") 
                ?? new List<string>()).ToList();
        }
        catch (Exception ex)
        {
            logger?.LogError(ex, "Error getting store groups from SelectionLists table");
        }
        return allStoreGroups;
    }

    /// <summary>
    /// Runs only the second half of initialization, using whatever RuleText and lists are already
    /// set; it does nothing once the row is loaded.
    /// </summary>
    public void Initialize()
    {
        InitializeInternal();
    }

    private void InitializeInternal()
    {
        // If already initialized, skip re-initialization
        if (isLoaded) { return; }

        // Only initialize stores/store groups if RuleText is empty or doesn't contain store/group conditions
        // This prevents overwriting existing rule text when loading from database
        string ruleText = _model.RuleText;
        // Read once so that the expanded entries, the condition lookup and any new condition all
        // use the same name.
        string storeOrGroupSelector = StoreOrGroupSelector;
        
        // If the instructions start with ALL, convert them to the active columns
        if (_model.RuleText.StartsWith("ALL|") || _model.RuleText == "ALL")
        {
            // Example with StoreList [1,2] and selector S: ALL|ACTIVE~TRUE becomes
            // ACTIVE~TRUE|S~1|S~2, and a bare ALL becomes |S~1|S~2. The leading pipe does no harm,
            // because parsing drops empty entries. Text that does not start with ALL is used
            // unchanged.
            ruleText = _model.RuleText.StartsWith("ALL|") ? ruleText.Substring(4) : string.Empty;

            if (UseStoreGrouping)
            {
                foreach (string storeGroup in GroupList)
                {
                    if (!ruleText.EndsWith("|"))
                    {
                        ruleText += "|";
                    }
                    ruleText += $"{storeOrGroupSelector}~{storeGroup}";
                }
            }
            else
            {
                foreach (string store in StoreList)
                {
                    if (!ruleText.EndsWith("|"))
                    {
                        ruleText += "|";
                    }
                    ruleText += $"{storeOrGroupSelector}~{store}";
                }
            }
        }

        // Now set again to update instruct sets if there were empty
        GroupInstructions = ruleText;

        // Check if we have store/group conditions in the instruction set
        var storeGroupCondition = InstructionSet?.StrategyConditions
            .Where(x => x.ConditionName == storeOrGroupSelector)
            .FirstOrDefault();

        // If no store/group conditions exist, initialize with all stores/groups
        if (storeGroupCondition is null)
        {
            // When the text named no stores or groups, a condition is built that includes every
            // available entry, so the row starts with all of them selected.
            var allStoresOrGroupsCondition = DI.Get<StrategyCondition>();
            allStoresOrGroupsCondition.Initialize(storeOrGroupSelector , IncludeExclude.Include);

            // Populate the ConditionCollection with all stores/groups
            var conditions = new List<ConditionDetail>();

            if (UseStoreGrouping)
            {
                foreach (string storeGroup in GroupList)
                {
                    conditions.Add(ConditionDetail.Create(storeOrGroupSelector, storeGroup, true));
                }
            }
            else
            {
                foreach (string store in StoreList)
                {
                    conditions.Add(ConditionDetail.Create(storeOrGroupSelector, store, true));
                }
            }

            allStoresOrGroupsCondition.ConditionCollection = new ObservableCollection<ConditionDetail>(conditions);
            // If InstructionSet is null, the new condition is discarded, the lookup below stays
            // null, and the selection is left as parsed.
            InstructionSet?.StrategyConditions.Add(allStoresOrGroupsCondition);

            storeGroupCondition = InstructionSet?.StrategyConditions
                .Where(x => x.ConditionName == storeOrGroupSelector)
                .FirstOrDefault();
        }

        // Update the selected store or group collection
        if (storeGroupCondition is not null)
        {
            if (UseStoreGrouping)
            {
                // Assigning through the setter turns each condition text into the model's string
                // list. Its SetDirty call is a no-op while isLoaded is false.
                SelectedStoreGroups = storeGroupCondition.ConditionCollection
                    .Select(x => (object)x.Text)
                    .ToList();
            }
            else
            {
                SelectedStores = storeGroupCondition.ConditionCollection
                    .Select(x => (object)x.Text)
                    .ToList();

                // Selected store numbers that are no longer available expand the selection to all stores
                if (_model.SelectedStores.Count > 0 && StoreList.Count > 0)
                {
                    // Example: StoreList [1,2,3] with RuleText selecting 2 and 9. Store 9 is
                    // unresolved, so both the model selection and the condition are replaced with
                    // all three stores and a warning is logged. This runs only in store-number
                    // mode and only when both lists are non-empty.
                    var unresolved = _model.SelectedStores.Where(s => !StoreList.Contains(s)).ToList();
                    if (unresolved.Count > 0)
                    {
                        logger.LogWarning("SKU exception: RuleText contains stale store number(s) [{Stale}] not in available stores [{Available}] — expanding to ALL",
                            string.Join(", ", unresolved),
                            string.Join(", ", StoreList));
                        _model.SelectedStores = StoreList.ToList();

                        storeGroupCondition.ConditionCollection.Clear();
                        foreach (var store in StoreList)
                        {
                            storeGroupCondition.ConditionCollection.Add(
                                ConditionDetail.Create(StoreOrGroupSelector, store, true));
                        }
                    }
                }
            }
        }


        // The baseline is taken from the completed selections, before the rounding check and
        // before isLoaded is set, so its own SetDirty does nothing here.
        SetOriginalValues();

        // set the errors to true if the instruction set has an error
        if (_model.RuleText != originalInstructions && _model.RuleText.Contains("ACTIONROUNDING") && InstructionSet is not null)
        {
            // An error is flagged when the text names a rounding action and the service does not
            // know the instruction set's scheme name. This check runs only when RuleText differs
            // from the instruction text just rebuilt by GetInstructions.
            if (!roundingSchemeService.SchemeNameExists(InstructionSet.RoundingName))
            {
                ErrorMessage = $"Unable to load Rounding Scheme: {InstructionSet.RoundingName}";
                HasError = true;
            }
        }

        // Loading ends here, and the next SetDirty gives the first real dirty result. If an error
        // was flagged above, the ERROR entry it adds to GetInstructions makes the row dirty
        // against the baseline.
        isLoaded = true;

        SetDirty();
        RaisePropertiesChanged(nameof(IsDirty));
    }

    private void ParseRuleTextIntoModel(string ruleText)
    {
        // Empty text changes nothing, so the previous rounding, selections, active flag and error
        // all stay in place.
        if (string.IsNullOrEmpty(ruleText))
            return;

        // Unset the model items that have to do with lists or instructions to their defaults.        
        _model.FuturePriceSettings?.Reset();
        // Rounding is reset before the loop, so text without an ACTIONROUNDING entry turns
        // rounding off. Store and group entries are added to the existing selections rather than
        // replacing them; ResetOriginalValues clears both lists beforehand.
        _model.UseRounding = false;
        _model.RoundingSchemeName = string.Empty;

        // Example: ACTIONROUNDING~R1|ACTIVE~true|StoreNumber~5|StoreNumber~5 turns rounding on
        // with scheme R1, sets Active to true, and adds store 5 once.
        var conditions = ruleText.Split('|', StringSplitOptions.RemoveEmptyEntries);

        foreach (var condition in conditions)
        {
            if (condition.StartsWith("ACTIONROUNDING~"))
            {
                _model.UseRounding = true;
                _model.RoundingSchemeName = condition.Substring("ACTIONROUNDING~".Length);
                
                if (_model.FuturePriceSettings is not null)
                {
                    _model.FuturePriceSettings.UseRounding = true;
                    _model.FuturePriceSettings.SelectedRoundingScheme = _model.RoundingSchemeName;
                }
            }
            else if (condition.StartsWith("ACTIVE~"))
            {
                var activeValue = condition.Substring("ACTIVE~".Length);
                // Any value other than TRUE, in any letter case, including an empty value, sets
                // Active to false.
                _model.Active = string.Equals(activeValue, "TRUE", StringComparison.OrdinalIgnoreCase);
            }
            else if (condition.StartsWith("StoreNumber~"))
            {
                string store = condition.Substring("StoreNumber~".Length);

                if (!_model.SelectedStores.Contains(store))
                {
                    _model.SelectedStores.Add(store);
                }
            }
            else if (condition.StartsWith("StoreGroup~"))
            {
                string storeGroup = condition.Substring("StoreGroup~".Length);

                if (!_model.SelectedStoreGroups.Contains(storeGroup))
                {
                    _model.SelectedStoreGroups.Add(storeGroup);
                }
            }
            else if (condition == "ALL")
            {
                // Handle ALL condition based on grouping mode
                if (_model.UseStoreGrouping)
                {
                    // Assign all available store groups
                    _model.SelectedStoreGroups = GroupList?.ToList() ?? new List<string>();
                }
                else
                {
                    // Assign all available stores
                    _model.SelectedStores = StoreList?.ToList() ?? new List<string>();
                }
            }
            else if (condition.StartsWith("ERROR~"))
            {
                // The error text is everything after the prefix. It cannot contain pipes, because
                // the text was split on them first.
                var errorDesc = condition.Substring("ERROR~".Length);
                _model.HasError = true;
                _model.ErrorMessage = errorDesc;
            }
        }
    }

    public void ConditionDeleted(ConditionDetail e)
    {
        // Callback registered on each instruction set built here. It finds the condition with the
        // deleted detail's name, removes that detail's text, and drops the condition once it is
        // empty. Example: deleting the last store removes the store condition, and GetInstructions
        // then writes ALL for the store part.
        if (InstructionSet is null)
            return;

        var condition = InstructionSet.StrategyConditions
            .Where(x => x.ConditionName == e.ConditionName)
            .FirstOrDefault();

        if (condition is not null)
        {
            condition.DeleteCondition(e.Text);

            // Remove the group if it is now empty
            if (condition.ConditionCollection.Count == 0)
            {
                InstructionSet.StrategyConditions.Remove(condition);
            }

            SetDirty();
            RaisePropertiesChanged(nameof(IsDirty));
        }
    }

    public string GetFuturePriceActionInstructions()
    {
        // Goes through the FuturePricePanel getter, which recreates a panel if the field is null,
        // and joins its action entries with pipes.
        if (FuturePricePanel is not null)
        {
            return string.Join('|', FuturePricePanel.GetFuturePriceActionList());
        }

        return string.Empty;
    }

    public string GetInstructions()
    {
        // Builds the text in a fixed order: store or group part, future price actions, ACTIVE~TRUE
        // or ACTIVE~FALSE, then an ERROR entry if needed. SetOriginalValues stores this form and
        // IsModelDirty compares against it, so changing the order or spelling changes dirty
        // results for existing rows.
        var instructions = new StringBuilder();

        // Add store/group selections
        string storeOrStoreGroup = StoreOrGroupSelector;

        var storeOrGroupCondition = InstructionSet?.StrategyConditions
            .Where(x => x.ConditionName == storeOrStoreGroup)
            .FirstOrDefault();

        // The selection lists are used only when the instruction set has a store/group condition;
        // otherwise the store part is ALL. ALL is also written when the selection count equals the
        // available list's count. Example: StoreList [1,2,3] with [1,3] selected gives S~1|S~3,
        // and with all three selected gives ALL.
        if (storeOrGroupCondition is not null)
        {
            if (UseStoreGrouping)
            {
                // Use store groups
                if (SelectedStoreGroups is not null)
                {
                    if (SelectedStoreGroups.Count == GroupList.Count)
                    {
                        if (instructions.Length > 0) { instructions.Append("|"); }
                        instructions.Append("ALL");
                    }
                    else
                    {
                        foreach (var storeGroup in SelectedStoreGroups)
                        {
                            if (instructions.Length > 0) { instructions.Append("|"); }
                            instructions.Append($"{storeOrStoreGroup}~{storeGroup}");
                        }
                    }
                }
                else
                {
                    // Falls back to the condition's own entries when the selection list is null.
                    var selectedStoreGroups = storeOrGroupCondition.ConditionCollection.Select(x => x.Text).ToList();

                    if (selectedStoreGroups.Count == GroupList.Count)
                    {
                        if (instructions.Length > 0) { instructions.Append("|"); }
                        instructions.Append("ALL");
                    }
                    else
                    {
                        foreach (var storeGroup in selectedStoreGroups)
                        {
                            if (instructions.Length > 0) { instructions.Append("|"); }
                            instructions.Append($"{storeOrStoreGroup}~{storeGroup}");
                        }
                    }
                }
            }
            else
            {
                // Use individual store numbers
                if (SelectedStores is not null)
                {
                    // An empty StoreList with an empty selection also counts as equal and gives
                    // ALL.
                    if (SelectedStores.Count == StoreList.Count)
                    {
                        if (instructions.Length > 0) { instructions.Append("|"); }
                        instructions.Append("ALL");
                    }
                    else
                    {
                        foreach (var store in SelectedStores)
                        {
                            if (instructions.Length > 0) { instructions.Append("|"); }
                            instructions.Append($"{storeOrStoreGroup}~{store}");
                        }
                    }
                }
                else
                {
                    var selectedStores = storeOrGroupCondition.ConditionCollection.Select(x => x.Text).ToList();
                
                    if (selectedStores.Count == StoreList.Count)
                    {
                        if (instructions.Length > 0) { instructions.Append("|"); }
                        instructions.Append("ALL");
                    }
                    else
                    {
                        foreach (var store in selectedStores)
                        {
                            if (instructions.Length > 0) { instructions.Append("|"); }
                            instructions.Append($"{storeOrStoreGroup}~{store}");
                        }
                    }
                }
            }
        }
        else
        {
            if (instructions.Length > 0) { instructions.Append("|"); }
            instructions.Append("ALL");
        }

        // Add future price action instructions
        var futureActionInstructions = string.Join("|", FuturePricePanel?.GetFuturePriceActionList() ?? new());
        // Actions are appended only after a non-empty store part. When the store part is empty, as
        // with nothing selected from a non-empty list, the actions are left out and the text
        // starts with ACTIVE.
        if (instructions.Length > 0 && futureActionInstructions.Length > 0)
        {
            instructions.Append("|");
            instructions.Append(futureActionInstructions);
        }

        // Add selection list instructions
        if (instructions.Length > 0)
        {
            instructions.Append("|");
        }

        // Active status condition
        if (Active)
        {
            instructions.Append("ACTIVE~TRUE");
        }
        else
        {
            instructions.Append("ACTIVE~FALSE");
        }

        // ERROR!
        if (HasError || !string.IsNullOrEmpty(ErrorMessage))
        {
            // The entry carries the message when there is one, and ERROR~True when only HasError
            // is set. A message without HasError still writes the entry.
            if (instructions.Length > 0)
                instructions.Append("|");

            if (!string.IsNullOrEmpty(ErrorMessage))
            {
                instructions.Append($"ERROR~{ErrorMessage}");
            }
            else
            {
                instructions.Append($"ERROR~True");
            }
        }

        return instructions.ToString();
    }

    public void RemoveInstructionSetError()
    {
        // Clears the error on both this row and its instruction set. SetDirty is not called here,
        // so IsDirty reflects the removed ERROR entry only at the next SetDirty.
        ErrorMessage = string.Empty;

        if (InstructionSet is not null)
        {
            InstructionSet.ErrorMessage = string.Empty;
        }
            
        HasError = false;
        RaisePropertyChanged(nameof(HasError));
        RaisePropertyChanged(nameof(ErrorMessage));
    }

    public void SetOriginalValues()
    {
        // Takes the current selections and GetInstructions as the new baseline, then recomputes
        // IsDirty, which is false unless the panel reports dirty. While isLoaded is false, the
        // recompute is skipped.
        if (SelectedStores is not null)
        {
            originalSelectedStores = SelectedStores.ToList();
        }

        originalInstructions = GetInstructions();

        SetDirty();
        RaisePropertyChanged(nameof(IsDirty));
    }
    
    public void ResetOriginalValues()
    {
        // The selections are cleared first so that re-parsing the baseline restores exactly its
        // stores and groups. The GroupInstructions setter then checks the model against the baseline.
        _model.SelectedStores = new List<string>();
        _model.SelectedStoreGroups = new List<string>();
        GroupInstructions = originalInstructions;
        SetDirty();

        // FuturePricePanel is raised so that bindings reread the panel after the GroupInstructions
        // setter has reloaded it from the baseline text.
        RaisePropertiesChanged(nameof(FuturePricePanel), nameof(StoreOrGroupHeaderText));
    }

    public void RoundingEdit()
    {
        // The same event that the panel's EditRounding button is routed to; the payload is an
        // empty string.
        OnRoundingEditClick?.Invoke(this, string.Empty);
    }

    public async Task RoundingSchemeSelectedIndexChangedAsync()
    {
        // Calls RaisePropertiesChanged with no names, the same general refresh that LoadModel ends
        // with.
        RaisePropertiesChanged();
    }

    private void FuturePricePanel_OnButtonClicked(object? sender, string e)
    {
        // There are two locations where you can edit the rounding scheme, the tabbed panel, or the futurePricePanel
        // Both send the same message but the handling is different depending on which one was clicked
        if (e == "EditRounding")
        {
            RoundingEdit();
            return;
        }

        // Every other button name is passed on unchanged, with this view model as the sender.
        OnButtonClicked?.Invoke(this, e);
    }

    public void UpdateOriginalValuesAfterSave()
    {
        // Now update instructions from the rules
        if (SelectedStores is not null)
        {
            originalSelectedStores = SelectedStores.ToList();
        }
  
        originalInstructions = GetInstructions();

        // The panel is reloaded from the saved text without raising its value-changed event, so
        // its state matches what was saved.
        futurePricePanelViewModel?.LoadFuturePriceSettingsFromString(originalInstructions, skipValueChangedEvent: true);
        
        // Reset dirty state after successful save
        IsDirty = false;
        RaisePropertiesChanged(nameof(IsDirty), nameof(ExceptionType), nameof(FuturePriceAction));
        // IsDirty was cleared directly, without consulting IsModelDirty, and listeners are told
        // that the row is clean.
        OnIsDirty?.Invoke(this, false);
    }

    private void FuturePricePanel_OnValueChanged(object? sender, EventArgs e)
    {
        // Panel changes made before loading finishes are ignored, so they do not mark the row
        // dirty.
        if (!isLoaded) return;

        // Going through the UseRounding setter updates the scheme name, the instruction set and
        // the settings snapshot, and already runs SetDirty once.
        UseRounding = FuturePricePanel.UseRoundingChecked;

        // Sync with Future Price Panel's settings
        if (futurePricePanelViewModel is not null)
        {   
            _model.FuturePriceSettings = futurePricePanelViewModel.GetSettings();
        }

        // The instruction set receives the panel's current action list, so ExceptionType and
        // FuturePriceAction, raised below, reflect the edit.
        InstructionSet?.UpdateFuturePricePanelSetting(FuturePricePanel.GetFuturePriceActionList());

        RaisePropertyChanged(nameof(FuturePricePanel));

        SetDirty();
        RaisePropertiesChanged(nameof(IsDirty),
                               nameof(HasError),
                               nameof(ExceptionType),
                               nameof(FuturePriceAction));

    }
    
    private bool IsModelDirty()
    {
        // Don't mark as dirty until fully loaded
        if (!isLoaded) return false;

        // Checks run in order: the panel's own dirty flag, then the store selection against the
        // baseline, then the rebuilt instruction text ignoring case. Example: baseline stores
        // [1,2] and current stores [2,1] pass the store check, because only count and membership
        // are compared.
        if (FuturePricePanel?.IsDirty == true) return true;

        // Check if stores have changed
        if (originalSelectedStores is not null)
        {
            if (SelectedStores is null) return true;
            if (SelectedStores.Count != originalSelectedStores.Count) return true;
            
            // The casts rely on the items being strings, which the SelectedStores setter's
            // Cast<string> ensures for the model list.
            var currentStores = SelectedStores.Select(x => (string)x).ToList();
            var originalStores = originalSelectedStores.Select(x => (string)x).ToList();
            
            foreach (var origStore in originalStores)
            {
                if (!currentStores.Contains(origStore))
                {
                    return true;
                }
            }
        }

        // Group selections are covered here as well, since they appear in the instruction text. A
        // difference only in letter case does not count as a change.
        if (!GetInstructions().Equals(originalInstructions, StringComparison.OrdinalIgnoreCase)) return true;

        return false;
    }

    private void SetDirty()
    {
        // only check IsDirty after the initial load
        if (isLoaded)
        {
            // Once loaded, each setter ends up here. IsDirty is recomputed, and its change is
            // raised and reported through OnIsDirty even when the value is unchanged.
            IsDirty = IsModelDirty();
            RaisePropertyChanged(nameof(IsDirty));
            OnIsDirty?.Invoke(this, IsDirty);
        }
    }
    #endregion

    public void Dispose()
    {
        // Detaches and disposes the panel and nulls the field; reading FuturePricePanel afterwards
        // creates a new panel.
        if (futurePricePanelViewModel is not null)
        {
            futurePricePanelViewModel.OnFuturePricePanelViewModelButtonClicked -= FuturePricePanel_OnButtonClicked;
            futurePricePanelViewModel.OnFuturePricePanelViewModelValueChanged -= FuturePricePanel_OnValueChanged;
            futurePricePanelViewModel.OnFuturePricePanelViewModelLoadingError -= FuturePricePanel_OnLoadingError;
            futurePricePanelViewModel.Dispose();
            futurePricePanelViewModel = null;
        }
    }
}
