/*
 * Backs a SKU detail document. It loads the SKU's rows from one or more main tables into
 * SkuViewModels, one row per store, and puts a combined row at index 0 when there are two or more.
 * It also loads the SKU's custom-group membership and its sku-level exceptions.
 * InitializeSkuDetailViewModelAsync must run first: it fills the rows, groups and store list,
 * creates SkuExceptionsViewModel, and only then builds the strategy text. It sets isLoaded last,
 * so IsDirty writes made earlier are ignored. When the exceptions view model reports a change,
 * SkuExceptionsViewModel_OnIsDirty recomputes preview future prices on the matching store rows and
 * averages them into the ALL row. SaveSkuDetail writes groups, exceptions and dirty future prices
 * back, and is reached from OnClose or SaveButtonClicked.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using AlveTro.Common;
using AlveTro.Common.Enums;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Models.EntitiesOld;
using AlveTro.Common.Services;
using AlveTro.Extensions;
using AlveTro.Helper;
using AlveTro.Services;
using AlveTro.Services.ConfigurationServices;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows;

namespace AlveTro.ViewModels
{
    /// <summary>
    /// The DevExpress POCO attribute has the framework create a subclass at runtime. In it, virtual
    /// properties raise PropertyChanged and public methods become bindable commands, with a
    /// matching CanX method deciding whether each is enabled. This is why the constructor is
    /// protected and most properties are virtual.
    /// </summary>
    [POCOViewModel]
    public class SkuDetailViewModel : ViewModelBase, IDocumentContent
    {
        #region Fields

        private readonly ILogger<SkuDetailViewModel> logger;
        private readonly DatabaseService databaseService;
        private readonly IGlobalFileConfigService globalFileConfigService;
        private readonly ApplicationSettingsService applicationSettingsService;
        private readonly IRoundingSchemeService roundingSchemeService;
        /// <summary>
        /// Filled in the constructor from GetGroupList(false). The GroupList getter queries
        /// StoreGroups itself only when this is still null.
        /// </summary>
        private List<string>? groupList;
        /// <summary>
        /// Captured once from application settings. BuildStrategyHistoryAsync compares its Count
        /// with each step's selected-store count to decide when a step reads "ALL Stores".
        /// </summary>
        private readonly List<string> storeNumberList;
        /// <summary>
        /// Holds only this view model's own flag. The IsDirty getter also reports true when the
        /// exceptions view model or any row is dirty, whatever this field says.
        /// </summary>
        private bool isDirty;
        /// <summary>
        /// Becomes true only at the end of InitializeSkuDetailViewModelAsync. Until then the
        /// IsDirty setter does nothing, so dirty notifications raised while loading are dropped.
        /// </summary>
        private bool isLoaded = false;
        IMessageBoxService messageBoxService;
        /// <summary>
        /// Snapshot of the SKU's group membership from the first LoadCustomGroupsAsync call.
        /// SaveSkuDetail reads it so that removing the SKU from every group still triggers the
        /// delete.
        /// </summary>
        private List<string>? originalCustomGroups;
        /// <summary>
        /// -1 means nothing is selected. The setters of this index and the next one clear each
        /// other, so at most one of the two lists has a selection.
        /// </summary>
        private int selectedCustomGroupIndex = -1;
        private int selectedCustomGroupsAvailableIndex = -1;
        private int selectedStoreIndex;
        /// <summary>
        /// Cached together with the flag below. A separate flag is needed because false is a valid
        /// cached value, and it could not mark "not read yet".
        /// </summary>
        private bool useStoreGrouping;
        private bool useStoreGroupingInitialized;
        #endregion Fields

        #region POCO Properties
        /// <summary>
        /// Names of the active strategy's custom groups that contain the SKU, sorted by name.
        /// AddToGroup and RemoveFromGroup replace the whole collection instead of changing it in
        /// place.
        /// </summary>
        public virtual ObservableCollection<string> CustomGroups { get; set; } = new ObservableCollection<string>();
        /// <summary>
        /// Names of the active strategy's custom groups that do not contain the SKU, as loaded by
        /// LoadCustomGroupsAsync.
        /// </summary>
        public virtual ObservableCollection<string> CustomGroupsAvailable { get; set; } = new ObservableCollection<string>();
        public virtual string InitialStore { get; set; } = string.Empty;
        public virtual string Sku { get; set; } = string.Empty;

        /// <summary>
        /// a list of future pricing based on selected criteria
        /// </summary>
        public virtual List<SkuViewModel> SkuViewModels { get; set; } = new List<SkuViewModel>();

        /// <summary>
        /// StoreNumber of each entry in SkuViewModels, in the same order, taken after the combined
        /// row was inserted. SelectedStoreIndex is an index into this list.
        /// </summary>
        public virtual List<string> StoreAllList { get; set; } = new List<string>();

        /// <summary>
        /// Text built by BuildStrategyHistoryAsync from each distinct ActiveRule, with one line per
        /// strategy step, or "-none-".
        /// </summary>
        public virtual string StrategyRule { get; set; } = string.Empty;

        /// <summary>
        /// Built the same way as StrategyRule, but from each distinct PSRuleHistory value.
        /// </summary>
        public virtual string StrategyRuleHistory { get; set; } = string.Empty;
        #endregion POCO Properties
        #region Constructors

        /// <summary>
        /// Subscribes to the rounding service's change event, which Dispose removes again. It reads
        /// the store number list and group list once, at construction time.
        /// </summary>
        protected SkuDetailViewModel(ILogger<SkuDetailViewModel> logger,
            IBackupService backupService,
            DatabaseService databaseService,
            IRoundingSchemeService roundingSchemeService,
            IGlobalFileConfigService globalFileConfigService,
            ApplicationSettingsService applicationSettingsService)
        {
            this.roundingSchemeService = roundingSchemeService;
            // Dispose removes this handler. Without that, the rounding service would keep this
            // view model reachable after the document closes.
            this.roundingSchemeService.RoundingSchemeChanged += OnRoundingSchemeChanged;

            this.logger = logger;
            this.databaseService = databaseService;
            this.globalFileConfigService = globalFileConfigService;
            this.applicationSettingsService = applicationSettingsService;

            storeNumberList = applicationSettingsService.StoreNumberList;
            // Loading here means the lazy query in GroupList runs only if this call returns null.
            groupList = databaseService.GetGroupList(false);
        }

        private void OnRoundingSchemeChanged(object sender, RoundingSchemeChangedEventArgs e)
        {

        }
        #endregion Constructors
        #region Events

        /// <summary>
        /// Raised by the IsDirty setter after loading, with the combined getter value rather than
        /// the value assigned. Setting false while a row is still dirty therefore reports true.
        /// </summary>
        public event EventHandler<bool> OnIsDirty;

        #endregion Events
        #region Public Methods
        /// <summary>
        /// Order matters. The rows are loaded and the combined row is inserted before StoreAllList
        /// is built, so the indexes agree. SkuExceptionsViewModel is created before
        /// BuildStrategyHistoryAsync, which loads steps through it. isLoaded is set last.
        /// </summary>
        public async Task InitializeSkuDetailViewModelAsync(string sku, string initialStore, IMessageBoxService messageBoxService)
        {
            Sku = sku;
            InitialStore = initialStore;
            // Assigning through the property stores the caller's service, so the lazy GetService
            // fallback in the getter is not used.
            MessageBoxService = messageBoxService;
            SkuViewModels = GetSkuDetails(Sku);
            AddAllStoreSku();
            await LoadCustomGroupsAsync();
            // Built after AddAllStoreSku, so with two or more stores index 0 is the combined row.
            StoreAllList = SkuViewModels.Select(x => x.StoreNumber).ToList();

            if (string.IsNullOrEmpty(InitialStore))
            {
                // With no initial store the first entry is shown, which is the combined row when
                // two or more stores were loaded.
                SelectedStoreIndex = 0;
            }
            else
            {
                // IndexOf gives -1 for a store not in the list. The setter then skips
                // LoadStoreByNumber, and SelectedSkuViewModel stays as it was.
                SelectedStoreIndex = StoreAllList.IndexOf(InitialStore);
            }

            #region Load Sku Level Exceptions

            // The two handlers passed below connect the child to this view model. A dirty change
            // recalculates preview prices, and the "EditRounding" button opens the rounding
            // dialog.
            SkuExceptionsViewModel = DI.Get<SkuLevelExceptionsViewModel>();

            await SkuExceptionsViewModel.InitializeSkuLevelExceptionsModelAsync(Sku, MessageBoxService,
                SkuExceptionsViewModel_OnIsDirty, SkuExceptionsViewModel_OnButtonClicked);

            // The FuturePriceAction of the first filtered exception is copied to every row,
            // including the combined row, as its SkuLevelException.
            if (SkuExceptionsViewModel != null && SkuExceptionsViewModel.FilteredSkuLevelExceptionList != null && SkuExceptionsViewModel.FilteredSkuLevelExceptionList.Count > 0)
            {
                var topSkuLEvel = SkuExceptionsViewModel.FilteredSkuLevelExceptionList.First();
                foreach (var future in SkuViewModels)
                {
                    future.SkuLevelException = topSkuLEvel.FuturePriceAction;
                }
            }

            #endregion Load Sku Level Exceptions

            // Must run after SkuExceptionsViewModel is set, because it loads strategy steps
            // through it.
            await BuildStrategyHistoryAsync();

            // Set only after all loading, so the IsDirty setter ignores every change raised during
            // initialization.
            isLoaded = true;
        }
        /// <summary>
        /// A single query returns every custom group of the active strategy, ordered by name, with
        /// a bit telling whether the SKU is in it. The rows are then split in two. For example,
        /// groups A (member) and B (not) give CustomGroups [A] and CustomGroupsAvailable [B]. A
        /// null result is treated as no groups.
        /// </summary>
        public async Task LoadCustomGroupsAsync()
        {
            const string sql = @"SELECT 
    cg.GroupName, 
    CAST(
        CASE 
            WHEN EXISTS (
                SELECT 1 
                FROM CustomGroupSkus s 
                WHERE s.GroupID = cg.GroupID AND s.SKU = @Sku
            ) THEN 1
            ELSE 0
        END 
    AS BIT) AS SkuExists
FROM CustomGroups cg
WHERE cg.StrategyName = @StrategyName
ORDER BY cg.GroupName;";

            var allGroups = await databaseService.QueryAsync<(string GroupName, bool SkuExists)>(sql,
                new { Sku = Sku, StrategyName = globalFileConfigService.ActiveStrategyName })
                ?? new List<(string, bool)>();

            CustomGroupsAvailable = new ObservableCollection<string>(allGroups.Where(x => x.SkuExists == false)
                .Select(x => x.GroupName).ToList());
            CustomGroups = new ObservableCollection<string>(allGroups.Where(x => x.SkuExists == true)
                .Select(x => x.GroupName).ToList());

            // Only the first load sets the baseline, so reloading later does not replace the
            // membership SaveSkuDetail compares against.
            if (originalCustomGroups == null)
            {
                originalCustomGroups = CustomGroups.ToList();
            }
        }

        /// <summary>
        /// Set by the document host. CancelButtonClicked and SaveButtonClicked close the document
        /// through it.
        /// </summary>
        public IDocumentOwner DocumentOwner { get; set; }

        #endregion Public Methods
        #region Properties & Indexers

        /// <summary>
        /// Falls back to a direct StoreGroups query only when the constructor's GetGroupList call
        /// left the cache null, and then caches the result.
        /// </summary>
        public virtual List<string> GroupList
        {
            get
            {
                if (groupList == null)
                {
                    groupList = databaseService.Query<string>("SELECT GroupName FROM StoreGroups")
                        ?? new List<string>();
                }
                return groupList;
            }
        }

        /// <summary>
        /// The getter checks the exceptions view model first, then each row, and then the local
        /// flag. The setter writes only the local flag and only after loading, and then raises both
        /// PropertyChanged and OnIsDirty.
        /// </summary>
        public virtual bool IsDirty
        {
            get
            {
                if (SkuExceptionsViewModel != null && SkuExceptionsViewModel.IsDirty)
                {
                    return true;
                }

                if (SkuViewModels != null)
                {
                    if (SkuViewModels.Any(x => x.IsDirty))
                    {
                        return true;
                    }
                }

                return isDirty;
            }
            set
            {
                if (isLoaded)
                {
                    isDirty = value;
                    RaisePropertyChanged(nameof(IsDirty));
                    // Passes the getter's combined value, not value, so listeners see the true
                    // overall state.
                    OnIsDirty?.Invoke(this, IsDirty);
                }
            }
        }

        /// <summary>
        /// If no service was assigned, the getter looks one up through GetService the first time
        /// and keeps it.
        /// </summary>
        public IMessageBoxService MessageBoxService
        {
            get
            {
                if (messageBoxService == null)
                {
                    messageBoxService = this.GetService<IMessageBoxService>();
                }
                return messageBoxService;
            }
            set
            {
                messageBoxService = value;
                RaisePropertyChanged(nameof(MessageBoxService));
            }
        }

        /// <summary>
        /// Choosing a group here (value 0 or more) clears any selection in the available list. For
        /// example, an available index of 2 becomes -1. The reset does not recurse, because setting
        /// -1 does not meet the clearing condition.
        /// </summary>
        public virtual int SelectedCustomGroupIndex
        {
            get { return selectedCustomGroupIndex; }
            set
            {
                if (selectedCustomGroupIndex != value)
                {
                    selectedCustomGroupIndex = value;
                    RaisePropertyChanged(nameof(SelectedCustomGroupIndex));
                }
                if (value >= 0 && SelectedCustomGroupsAvailableIndex >= 0)
                {
                    SelectedCustomGroupsAvailableIndex = -1;
                }
            }
        }

        /// <summary>
        /// Mirrors SelectedCustomGroupIndex, so CanAddToGroup and CanRemoveFromGroup are never both
        /// true because of a stale selection.
        /// </summary>
        public virtual int SelectedCustomGroupsAvailableIndex
        {
            get { return selectedCustomGroupsAvailableIndex; }
            set
            {
                if (selectedCustomGroupsAvailableIndex != value)
                {
                    selectedCustomGroupsAvailableIndex = value;
                    RaisePropertyChanged(nameof(SelectedCustomGroupsAvailableIndex));
                }
                if (value >= 0 && SelectedCustomGroupIndex >= 0)
                {
                    SelectedCustomGroupIndex = -1;
                }
            }
        }
        /// <summary>
        /// Set by LoadStoreByNumber to the row of the chosen store, or to the first row when that
        /// store has no row.
        /// </summary>
        public virtual SkuViewModel SelectedSkuViewModel { get; set; }

        /// <summary>
        /// Has no equality check, so each assignment reloads the selected row and raises
        /// notifications again. A negative index skips the lookup. Any other value must be a valid
        /// index into StoreAllList.
        /// </summary>
        public virtual int SelectedStoreIndex
        {
            get { return selectedStoreIndex; }
            set
            {
                selectedStoreIndex = value;
                if (selectedStoreIndex >= 0)
                {
                    string selectedStore = StoreAllList[selectedStoreIndex];
                    LoadStoreByNumber(selectedStore);
                }
                RaisePropertiesChanged();
            }
        }

        /// <summary>
        /// Sku Level Exception
        /// </summary>
        public virtual SkuLevelExceptionsViewModel SkuExceptionsViewModel { get; set; }

        public virtual string StoreGroupHeader
        {
            // Column caption that follows the store-grouping setting.
            get { return UseStoreGrouping ? "Store Group" : "Store"; }
        }

        public object Title
        {
            get
            {
                return "Sku Detail";
            }
        }

        /// <summary>
        /// Read from databaseService once on first access. Later changes to that setting are not
        /// seen by this instance.
        /// </summary>
        public virtual bool UseStoreGrouping
        {
            get
            {
                if(!useStoreGroupingInitialized)
                {
                    useStoreGroupingInitialized = true;
                    useStoreGrouping = databaseService.UseStoreGrouping;
                }
                return useStoreGrouping;
            }
        }

        /// <summary>
        /// Looks up the dialog service registered under the key "RoundingEdit" on every access.
        /// </summary>
        protected IDialogService DialogService_RoundingEdit { get { return GetService<IDialogService>("RoundingEdit"); } }

        #endregion Properties & Indexers
        #region Interface Implementations
        #endregion Interface Implementations
        #region Delegate Commands

        #endregion Delegate Commands
        #region Public Methods

        /// <summary>
        /// Always true, so the generated save command is always enabled.
        /// </summary>
        public bool CanSaveSkuLevelException()
        {
            return true;
        }

        /// <summary>
        /// Saves only the exceptions, not groups or prices. nameof on a member access yields just
        /// the last name, so the notification raised is "FilteredSkuLevelExceptionList" on this
        /// view model.
        /// </summary>
        public void SaveSkuLevelException()
        {
            SkuExceptionsViewModel.SaveChanges();
            RaisePropertiesChanged();
            RaisePropertiesChanged(nameof(SkuExceptionsViewModel.FilteredSkuLevelExceptionList), nameof(CanAddNewSkuLevelException), nameof(CanSaveSkuLevelException));
        }

        /// <summary>
        /// Seeds the new exception from the first row's Sku and Description. That row is the
        /// combined row when two or more stores exist. Any exception is caught, and the
        /// notifications below are raised in either case.
        /// </summary>
        public void AddNewSkuLevelException()
        {
            try
            {
                if (SkuViewModels != null && SkuViewModels.Count > 0)
                {
                    var skuViewModel = SkuViewModels.First();
                    if (SkuExceptionsViewModel != null)
                    {
                        SkuExceptionsViewModel.CreateNew(skuViewModel.Sku, skuViewModel.Description);
                    }
                }
            }
            catch (Exception ex)
            {

            }

            RaisePropertiesChanged();
            RaisePropertiesChanged(nameof(SkuExceptionsViewModel.FilteredSkuLevelExceptionList), nameof(CanAddNewSkuLevelException), nameof(CanSaveSkuLevelException));
        }
        /// <summary>
        /// Needs SelectedCustomGroupsAvailableIndex to be 0 or more, which CanAddToGroup enforces.
        /// The list is copied, the group is added if absent, and the result is sorted. For example,
        /// [B] plus A gives [A, B]. Both selections are then cleared and the view is marked dirty.
        /// </summary>
        public void AddToGroup()
        {
            List<string> selectedGroupList = CustomGroups.ToList();
            List<string> availableGroupList = CustomGroupsAvailable.ToList();
            string addedGroup = CustomGroupsAvailable[SelectedCustomGroupsAvailableIndex].ToString();
            if (!selectedGroupList.Contains(addedGroup))
            {
                selectedGroupList.Add(addedGroup);
            }

            CustomGroups = new ObservableCollection<string>(selectedGroupList.OrderBy(x => x).ToList());
            SelectedCustomGroupsAvailableIndex = -1;
            SelectedCustomGroupIndex = -1;
            IsDirty = true;
            RaisePropertyChanged(nameof(CustomGroupsAvailable));
        }

        public bool CanAddNewSkuLevelException()
        {
            return true;
        }

        /// <summary>
        /// Enables the add command only while an available group is selected.
        /// </summary>
        public virtual bool CanAddToGroup()
        {
            return SelectedCustomGroupsAvailableIndex >= 0;
        }

        /// <summary>
        /// Clears only the local flag. The getter still reports true if the exceptions view model
        /// or a row is dirty.
        /// </summary>
        public void CancelButtonClicked()
        {
            IsDirty = false;
            DocumentOwner.Close(this);
        }

        public virtual bool CanRemoveFromGroup()
        {
            // Enables the remove command only while a member group is selected.
            return SelectedCustomGroupIndex >= 0;
        }

        /// <summary>
        /// Detaches from the rounding service and swaps SkuViewModels for an empty list, so the
        /// view model no longer holds the rows.
        /// </summary>
        public void Dispose()
        {
            roundingSchemeService.RoundingSchemeChanged -= OnRoundingSchemeChanged;

            if (SkuViewModels != null)
            {
                SkuViewModels = new List<SkuViewModel>();
            }
        }
        /// <summary>
        /// Runs only when something is dirty. Cancel sets e.Cancel so the document stays open, No
        /// closes without saving, and Yes saves before the close goes on.
        /// </summary>
        public void OnClose(CancelEventArgs e)
        {
            if (IsDirty == true)
            {
                var result = SaveChangesDialog();
                switch (result)
                {
                    case MessageResult.Cancel : e.Cancel = true;
                        break;
                    case MessageResult.No: // don't save
                        break;
                    case MessageResult.Yes: // save
                        SaveSkuDetail();
                        break;
                }
            }
        }
        public void OnDestroy()
        {
        }

        /// <summary>
        /// Needs SelectedCustomGroupIndex to be 0 or more, which CanRemoveFromGroup enforces.
        /// List.Remove drops the first entry with that name, and the rest is re-sorted before the
        /// selections are cleared.
        /// </summary>
        public void RemoveFromGroup()
        {
            List<string> selectedGroupList = CustomGroups.ToList();
            string removedGroup = CustomGroups[SelectedCustomGroupIndex].ToString();
            selectedGroupList.Remove(removedGroup);

            CustomGroups = new ObservableCollection<string>(selectedGroupList.OrderBy(x => x).ToList());
            SelectedCustomGroupsAvailableIndex = -1;
            SelectedCustomGroupIndex = -1;
            RaisePropertyChanged(nameof(CustomGroupsAvailable));
            IsDirty = true;
        }

        /// <summary>
        /// Builds a RoundingEditViewModel, shows it through the "RoundingEdit" dialog service
        /// titled "Rounding Schemes" with an empty command array, and disposes it after the dialog
        /// returns. Any exception is caught.
        /// </summary>
        public void RoundingEdit()
        {
            try
            {
                RoundingEditViewModel roundingEditViewModel = DI.Get<RoundingEditViewModel>();
                UICommand? okCommand = new UICommand()
                {
                    Caption = "Save",
                    IsCancel = false,
                    IsDefault = true,
                    Command = new DelegateCommand<CancelEventArgs>(
                                                    x => { },
                                                    x => roundingEditViewModel.CanSave())
                };

                UICommand? cancelCommand = new UICommand()
                {
                    Id = MessageBoxResult.Cancel,
                    Caption = "Cancel",
                    IsCancel = true,
                    IsDefault = false
                };

                UICommand? result = DialogService_RoundingEdit.ShowDialog(
                             dialogCommands: Array.Empty<UICommand>(),
                             title: "Rounding Schemes",
                             viewModel: roundingEditViewModel);
                roundingEditViewModel.Dispose();
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Saves only when dirty and closes in either case. SaveSkuDetail resets the row baselines
        /// and the local flag first.
        /// </summary>
        public void SaveButtonClicked()
        {
            if (IsDirty == true)
            {
                SaveSkuDetail();
            }
            DocumentOwner.Close(this);
        }

        #endregion Public Methods
        #region Private Methods
        /// <summary>
        /// Runs only with two or more rows, so a SKU found in one store gets no combined row. The
        /// new row is built from the existing rows and subscribed like them, then placed at index
        /// 0.
        /// </summary>
        private void AddAllStoreSku()
        {
            if (SkuViewModels.Count > 1)
            {
                SkuViewModel allStoreSkuViewModel = DI.Get<SkuViewModel>();
                allStoreSkuViewModel.InitializeFromList(SkuViewModels);
                allStoreSkuViewModel.PropertyChanged += SkuViewModel_PropertyChanged;

                SkuViewModels.Insert(0, allStoreSkuViewModel);
            }
        }

        /// <summary>
        /// Does two passes, one over the distinct ActiveRule values and one over the distinct
        /// PSRuleHistory values. Each rule's steps are loaded through SkuExceptionsViewModel, and
        /// each step becomes one line, for example "Stores 1,2 =&gt; R". When a pass finds no
        /// rules, its text is "-none-". If SkuViewModels is null, neither string changes.
        /// </summary>
        private async Task BuildStrategyHistoryAsync()
        {
            if (SkuViewModels != null)
            {
                var results = new List<string>();

                // Empty rules are skipped and duplicates across stores collapse. For example, rows
                // with R, R and S give [R, S], which falls to the default case.
                var activeRuleList = SkuViewModels.Where(x => !string.IsNullOrEmpty(x.ActiveRule)).Select(x => x.ActiveRule).Distinct().ToList();
                var strategySteps = new List<StrategyStepViewModel>();
                switch (activeRuleList.Count)
                {
                    case 0:
                        results.Add("-none-");
                        break;
                    case 1:
                        var strategyRule = activeRuleList.First();
                        var sku = SkuViewModels.Where(x => x.PSRule == strategyRule).FirstOrDefault();
                        strategySteps = await SkuExceptionsViewModel.LoadStrategySteps(new List<string> { strategyRule });
                        if (strategySteps != null)
                        {
                            foreach (var step in strategySteps)
                            {
                                var line = new StringBuilder();
                                // Compared by count only. A step with 10 stores when 10 stores are
                                // configured prints "ALL Stores ", and with the " => R" suffix
                                // that becomes "ALL Stores  => R".
                                if (step.SelectedStores.Count == storeNumberList.Count)
                                {
                                    line.Append("ALL Stores ");
                                }
                                else if (step.SelectedStores.Count == 1)
                                {
                                    line.Append("Store ");
                                    // string.Join<object> uses each store entry's ToString, giving
                                    // for example "Store 7".
                                    line.Append(string.Join<object>(",", step.SelectedStores));
                                }
                                else
                                {
                                    line.Append("Stores ");
                                    line.Append(string.Join<object>(",", step.SelectedStores));
                                }
                                line.Append($" => {strategyRule}");
                                results.Add(line.ToString());
                            }
                            // The steps are disposed once their lines are built, because nothing
                            // keeps them.
                            strategySteps.ForEach(x => x.Dispose());
                        }
                        break;
                    default:
                        // Rules are handled in order of first appearance among the rows, and each
                        // rule's step lines follow the previous rule's lines.
                        foreach (var strategyActiveRule in activeRuleList)
                        {
                            strategySteps = await SkuExceptionsViewModel.LoadStrategySteps(new List<string> { strategyActiveRule });
                            if (strategySteps != null)
                            {
                                foreach (var step in strategySteps)
                                {
                                    var line = new StringBuilder();
                                    if (step.SelectedStores.Count == storeNumberList.Count)
                                    {
                                        line.Append("ALL Stores ");
                                    }
                                    else if (step.SelectedStores.Count == 1)
                                    {
                                        line.Append("Store ");
                                        line.Append(string.Join<object>(",", step.SelectedStores));
                                    }
                                    else
                                    {
                                        line.Append("Stores ");
                                        line.Append(string.Join<object>(",", step.SelectedStores));
                                    }
                                    line.Append($" => {strategyActiveRule}");
                                    results.Add(line.ToString());
                                }
                                strategySteps.ForEach(x => x.Dispose());
                            }
                        }
                        break;
                }

            var strategyRuleBuilder = new StringBuilder();
            foreach (var result in results)
            {
                // Trailing '|' characters are trimmed from each line, and AppendLine ends each
                // with a newline.
                strategyRuleBuilder.AppendLine(result.TrimEnd('|'));
            }
            StrategyRule = strategyRuleBuilder.ToString();

            // The history lines load the steps of each history rule and dispose them once the
            // lines are built.
            List<string> ruleHistoryList = SkuViewModels
                .Where(x => !string.IsNullOrEmpty(x.PSRuleHistory))
                .Select(x => x.PSRuleHistory)
                .Distinct()
                .ToList();
            var historyResults = new List<string>();

            // Same three-way split as for active rules: "-none-", a single rule, or each rule in
            // turn.
            switch (ruleHistoryList.Count)
            {
                case 0:
                    historyResults.Add("-none-");
                    break;
                case 1:
                    var singleRuleHistory = ruleHistoryList.First();
                    strategySteps = await SkuExceptionsViewModel.LoadStrategySteps(new List<string> { singleRuleHistory });
                    if (strategySteps != null)
                    {
                        foreach (var step in strategySteps)
                        {
                            var line = new StringBuilder();
                            if (step.SelectedStores.Count == storeNumberList.Count)
                            {
                                line.Append("ALL Stores ");
                            }
                            else if (step.SelectedStores.Count == 1)
                            {
                                line.Append("Store ");
                                line.Append(string.Join<object>(",", step.SelectedStores));
                            }
                            else
                            {
                                line.Append("Stores ");
                                line.Append(string.Join<object>(",", step.SelectedStores));
                            }
                            line.Append($" => {singleRuleHistory}");
                            historyResults.Add(line.ToString());
                        }
                        strategySteps.ForEach(x => x.Dispose());
                    }
                    break;
                default:
                    foreach (var history in ruleHistoryList)
                    {
                        strategySteps = await SkuExceptionsViewModel.LoadStrategySteps(new List<string> { history });
                        if (strategySteps != null)
                        {
                            foreach (var step in strategySteps)
                            {
                                var line = new StringBuilder();
                                if (step.SelectedStores.Count == storeNumberList.Count)
                                {
                                    line.Append("ALL Stores ");
                                }
                                else if (step.SelectedStores.Count == 1)
                                {
                                    line.Append("Store ");
                                    line.Append(string.Join<object>(",", step.SelectedStores));
                                }
                                else
                                {
                                    line.Append("Stores ");
                                    line.Append(string.Join<object>(",", step.SelectedStores));
                                }
                                line.Append($" => {history}");
                                historyResults.Add(line.ToString());
                            }
                            strategySteps.ForEach(x => x.Dispose());
                        }
                    }
                    break;
            }

            // The joined history lines become StrategyRuleHistory, with trailing pipes trimmed the
            // same way.
            var historyStringBuilder = new StringBuilder();
                foreach (var result in historyResults)
                {
                    historyStringBuilder.AppendLine(result.TrimEnd('|'));
                }
                StrategyRuleHistory = historyStringBuilder.ToString();
            }
        }
        /// <summary>
        /// Finds the scheme by name and loads its levels ordered by LevelIndex. It takes the first
        /// level whose FromAmount–ToAmount range holds the price. With zero points it returns that
        /// level's SetAmount. Otherwise it shifts LevelIndex by the points and returns that level's
        /// SetAmount. For example, price 1.40 in level 0 with +1 point returns level 1's amount.
        /// Any miss or exception returns initialRetail unchanged.
        /// </summary>
        private decimal GetRoundedRetail(string schemeName, decimal initialRetail, decimal plusMinusRoundingPoints)
        {
            try
            {
                var roundingScheme = databaseService.Query<RoundingSchemeOld>("SELECT * FROM RoundingScheme WHERE SchemeName = @SchemeName",
                        new { SchemeName = schemeName })?.FirstOrDefault();
                if (roundingScheme != null)
                {
                    var roundingSchemeDetails = databaseService.Find<RoundingSchemeDetail>(q =>
                        q.Where($"RoundingScheme_ID = {roundingScheme.ID} ORDER BY LevelIndex"))
                    .ToList();
                    var detail = roundingSchemeDetails
                        .Where(x => (x.FromAmount <= initialRetail) && (x.ToAmount >= initialRetail))
                        .FirstOrDefault();
                    if (detail != null)
                    {
                        if (plusMinusRoundingPoints == 0)
                        {
                            return detail.SetAmount;
                        }
                        else
                        {
                            // Convert.ToInt32 rounds a decimal to the nearest integer, with halves
                            // going to even. So 1.5 points shifts by 2, and 2.5 shifts by 2 as
                            // well.
                            var newIndex = detail.LevelIndex + System.Convert.ToInt32(plusMinusRoundingPoints);
                            var newDetail = roundingSchemeDetails
                                .Where(x => x.LevelIndex == newIndex)
                                .FirstOrDefault();
                            // A shift past the first or last level finds no entry and falls
                            // through to returning the price unchanged.
                            if (newDetail != null)
                            {
                                return newDetail.SetAmount;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {

            }
            return initialRetail;
        }
        /// <summary>
        /// Queries each table from GetTablesToSearch for the SKU. Every matching row becomes a
        /// SkuViewModel that reports its property changes back here. The results keep table order,
        /// then row order.
        /// </summary>
        private List<SkuViewModel> GetSkuDetails(string sku)
        {
            var results = new List<SkuViewModel>();
            var tablesToSearch = GetTablesToSearch();
            foreach (var table in tablesToSearch)
            {
                var index = tablesToSearch.IndexOf(table);
                var count = tablesToSearch.Count;
                var tableName = string.Empty;
                if (table.Contains('_'))
                {
                    var splitTable = table.Split('_');
                    tableName = splitTable[0] == "StoreGroup" ? $"Group {splitTable[1]}" : $"Store {splitTable[1]}";
                }

                // The table name is bracketed so that any name in the list forms a valid
                // identifier. A null query result counts as no rows.
                var dataRows = databaseService.Query<mainTable>($"SELECT * FROM [{table}] WHERE SKU=@Sku", new { Sku = sku })?.ToList() ?? new List<mainTable>();
                foreach (var dataRow in dataRows)
                {
                    var skuViewModel = DI.Get<SkuViewModel>();
                    skuViewModel.InitializeFromMainTable(dataRow);
                    skuViewModel.PropertyChanged += SkuViewModel_PropertyChanged;

                    results.Add(skuViewModel);
                }
            }
            return results;
        }
        /// <summary>
        /// Returns the current price of another SKU in the given store from mainTable. A null
        /// CurrentPrice gives 0, which callers treat as "nothing resolved".
        /// </summary>
        private decimal GetSkuRetail(string sKU, string storeNumber)
        {
            try
            {
                var dataRow = databaseService.Query<mainTable>("SELECT * FROM mainTable WHERE SKU=@Sku AND StoreNumber=@StoreNumber",
                        new { Sku = sKU, StoreNumber = storeNumber })
                    ?.FirstOrDefault();

                if (dataRow != null)
                {
                    return NullableValue(dataRow.CurrentPrice);
                }
            }
            catch(Exception ex)
            {
            }
            return (decimal)-99.99; // -99.99 is a system flag that initiates a check before updating, this retail is a negative value, so it (should) never match on such a test
        }
        private List<string> GetTablesToSearch()
        {
            // There are three sources. With store grouping, every user table named
            // StoreGroup…mainTable is used. If the point-of-sale system uses its own main tables
            // for the configured store, the tables named with its type name followed by …mainTable
            // are used. Otherwise only mainTable is used.
            var tablesToSearch = UseStoreGrouping
                ? databaseService.Query<string>("SELECT name FROM sys.tables WHERE type=N'U' AND Name LIKE 'StoreGroup%mainTable' ")?.ToList() ?? new List<string>()
                : applicationSettingsService.PointOfSaleSystem.UsePOSMainTable(applicationSettingsService.StoreNumber)
                    ? databaseService.Query<string>("SELECT name FROM sys.tables WHERE type=N'U' AND Name LIKE @NamePattern ",
                        new { NamePattern = applicationSettingsService.PointOfSaleSystemTypeName + "%mainTable" })?.ToList() ?? new List<string>()
                    : new List<string> { "mainTable" };

            // ToList copies the matches first. Removing from tablesToSearch while still
            // enumerating a Where over it would throw.
            tablesToSearch.Where(x => x.Contains('*')).ToList().ForEach(x => tablesToSearch.Remove(x));

            return tablesToSearch;
        }
        /// <summary>
        /// Matches StoreNumber by exact text. If no row matches, it falls back to the first row,
        /// which is null when there are no rows.
        /// </summary>
        private void LoadStoreByNumber(string selectedStore)
        {
            var skuViewModel = SkuViewModels.Where(x => x.StoreNumber == selectedStore).FirstOrDefault();
            if (skuViewModel != null)
            {
                SelectedSkuViewModel = skuViewModel;
            }
            else
            {
                SelectedSkuViewModel = SkuViewModels.FirstOrDefault();
            }
            RaisePropertyChanged(nameof(SelectedSkuViewModel));
        }

        /// <summary>
        /// Turns a null amount into 0. Many price lookups below rely on that zero to skip
        /// adjustments.
        /// </summary>
        private decimal NullableValue(decimal? value)
        {
            try
            {
                if (value.HasValue)
                {
                    return value.Value;
                }
            }
            catch (Exception ex)
            {

            }
            return decimal.Zero;
        }
        private MessageResult SaveChangesDialog()
        {
            // Offers Yes, No and Cancel, which OnClose maps to save, discard and stay open.
            var result = MessageBoxService.ShowMessage(
                messageText: "Would you like to save your changes?",
                caption: "Save Changes",
                button: MessageButton.YesNoCancel,
                icon: MessageIcon.Question);

            return result;
        }
        /// <summary>
        /// Set true for the whole of SaveSkuDetail and false at its end.
        /// </summary>
        public virtual bool IsBusy { get; set; }

        /// <summary>
        /// Works in this order: custom groups, then sku-level exceptions, then future prices of
        /// dirty store rows. Last, every row's baseline is reset and the local flag is cleared, so
        /// a later close does not prompt.
        /// </summary>
        private void SaveSkuDetail()
        {
            IsBusy = true;
            #region Save Custom Groups

            // Skipped only when the SKU had no groups at load time and still has none. For
            // example, an original list of [A] and an empty current list still runs, so the delete
            // removes A.
            if (((originalCustomGroups?.Count ?? 0 ) > 0) || CustomGroups.Count > 0)
            {
                var activeStrategyValue = globalFileConfigService.ActiveStrategyName;

                // With no active strategy name, nothing in the group section runs.
                if (!string.IsNullOrEmpty(activeStrategyValue))
                {
                    var editedSQL =
                                        @"DELETE FROM CustomGroupSkus FROM CustomGroups INNER JOIN " +
                                        @"CustomGroupSkus ON CustomGroups.GroupID = CustomGroupSkus.GroupID " +
                                        "WHERE(CustomGroupSkus.SKU = @Sku) AND(CustomGroups.StrategyName = @StrategyName)";

                    // All of the SKU's memberships in the active strategy are deleted, then the
                    // current list is inserted. Membership is replaced rather than compared.
                    databaseService.Execute(editedSQL, new { Sku, StrategyName = activeStrategyValue });

                    // Every table whose name contains "mainTable" has its Lock cleared for this
                    // SKU. A failure on one table is logged, and the loop moves on to the next.
                    var storeTables = databaseService.Query<string>(" SELECT name FROM sys.tables WHERE name Like '%mainTable%'") ?? new List<string>();
                    foreach (var store in storeTables.ToList())
                    {
                        try
                        {
                            databaseService.Execute($"UPDATE [{store}] SET Lock = NULL WHERE SKU = @Sku", new { Sku });
                        }
                        catch (Exception ex)
                        {
                            logger.LogError(ex, MethodHelper.FullMethodName(MethodBase.GetCurrentMethod()));
                        }
                    }

                    // Each name is looked up in the active strategy, and names with no match are
                    // skipped. Each inserted membership sets Lock to 'G' for the SKU in mainTable
                    // only.
                    foreach (string group in CustomGroups)
                    {
                        var customGroup = databaseService.Find<CustomGroup>(x => x.Where($"StrategyName=@StrategyName AND GroupName=@GroupName")
                            .WithParameters(new { StrategyName = activeStrategyValue, GroupName = group })).FirstOrDefault();
                        if (customGroup != null)
                        {
                            var customGroupSku = new CustomGroupSku
                            {
                                GroupID = customGroup.GroupID,
                                Sku = Sku
                            };
                            databaseService.Insert(customGroupSku);
                            databaseService.Execute("UPDATE mainTable SET Lock = 'G' WHERE SKU = @Sku", new { Sku });
                        }
                    }
                }
            }
            #endregion Save Custom Groups
            #region SKU Level Exceptions

            // Called whether or not the exceptions view model is dirty.
            SkuExceptionsViewModel.SaveChanges();

            #endregion SKU Level Exceptions
            #region Save Sku Detail

            // Only rows that are dirty and have a store number are written.
            var skuStoreChanges = SkuViewModels.Where(x => x.IsDirty == true && !string.IsNullOrEmpty(x.StoreNumber)).ToList();
            if (skuStoreChanges.Count > 0)
            {
                var posPrefix = applicationSettingsService.PointOfSaleSystemTypeName;
                foreach (var skuViewModel in skuStoreChanges)
                {
                    var storeNumber = skuViewModel.StoreNumber;
                    // For example, prefix "P" and store "12" give "P_12_mainTable".
                    var storeTableName = posPrefix + "_" + storeNumber + "_mainTable";
                    var skuFuturePrice = skuViewModel.FuturePrice;

                    var editSQL = new StringBuilder();

                    // Sends one batch with three guarded updates. The Store, mainTable and
                    // per-store tables are each updated only if that table exists. The per-store
                    // name is checked as a parameter but written into the last UPDATE as text.
                    editSQL.AppendLine("IF EXISTS (SELECT * FROM sysobjects WHERE name = 'store' and xtype = 'U')");
                    editSQL.AppendLine("   UPDATE Store SET FuturePrice = @FuturePrice WHERE StoreNumber = @StoreNumber AND SKU = @Sku;");

                    editSQL.AppendLine("IF EXISTS (SELECT * FROM sysobjects WHERE name = 'mainTable' and xtype = 'U')");
                    editSQL.AppendLine("   UPDATE mainTable SET FuturePrice = @FuturePrice WHERE StoreNumber = @StoreNumber AND SKU = @Sku;");

                    editSQL.AppendLine("IF EXISTS (SELECT * FROM sysobjects WHERE name = @StoreTableName and xtype = 'U')");
                    editSQL.AppendLine($"   UPDATE {storeTableName} SET FuturePrice = @FuturePrice WHERE StoreNumber = @StoreNumber AND SKU = @Sku;");

                    databaseService.Execute(editSQL.ToString(),
                        new { FuturePrice = skuFuturePrice, StoreNumber = storeNumber, Sku, StoreTableName = storeTableName });
                }
            }
            #endregion Save Sku Detail

            // What was saved is now the baseline, so the close that follows a save does not ask
            // to save it again.
            SkuViewModels.ForEach(x => x.UpdateOriginalValuesAfterSave());
            // Takes effect because isLoaded is true by then.
            IsDirty = false;

            IsBusy = false;
        }

        private void SkuExceptionsViewModel_OnButtonClicked(object sender, string e)
        {
            // Only the "EditRounding" button is handled. Other button names are ignored.
            if (e == "EditRounding")
            {
                RoundingEdit();
            }
        }

        /// <summary>
        /// Resolves the store-specific preview rows that should be refreshed for the currently selected
        /// exception.
        ///
        /// - It normalizes store numbers so values like 1 and 001 match.
        /// - It falls back to all real store rows when the selection contains no usable store numbers,
        ///   or only numbers that do not match any loaded store row.
        /// - It never includes the synthetic ALL aggregate row in the target list; the ALL row is
        ///   recalculated afterward from the selected store rows.
        /// </summary>
        private List<SkuViewModel> ResolvePreviewTargets(IEnumerable<object>? selectedStores)
        {
            var allStoreRows = SkuViewModels
                .Where(x => !string.Equals(x.StoreNumber, "ALL", StringComparison.OrdinalIgnoreCase))
                .ToList();

            // Null entries and entries whose text is blank are dropped. The rest are compared as
            // strings.
            var wanted = (selectedStores ?? Array.Empty<object>())
                .Select(static storeNumber => storeNumber?.ToString() ?? string.Empty)
                .Where(static storeNumber => !string.IsNullOrWhiteSpace(storeNumber))
                .ToList();

            var matched = allStoreRows
                .Where(row => wanted.Any(selected => StoreNumbersMatch(selected, row.StoreNumber)))
                .ToList();

            // For example, a selection of ["007"] against rows "7" and "8" returns only row 7,
            // while ["99"] returns both rows.
            return matched.Count > 0 ? matched : allStoreRows;
        }

        /// <summary>
        /// Both keys are normalized before a case-insensitive comparison. An empty left key never
        /// matches. "012" matches "12", but "0" does not match "000", because an all-zero key keeps
        /// its zeros.
        /// </summary>
        internal static bool StoreNumbersMatch(string? left, string? right)
        {
            var leftNormalized = NormalizeStoreKey(left);
            var rightNormalized = NormalizeStoreKey(right);

            return leftNormalized.Length > 0
                && string.Equals(leftNormalized, rightNormalized, StringComparison.OrdinalIgnoreCase);
        }

        private static decimal MarginCostBasis(SkuViewModel skuViewModel)
        {
            return MarginCostBasis(skuViewModel.MainTableData.StoreCost, skuViewModel.MainTableData.Cost);
        }

        /// <summary>
        /// Uses the store cost when it is not zero, otherwise the cost, otherwise 0.01. For
        /// example, store cost 0 and cost 4 give 4. The floor keeps the basis, and so the margin
        /// price, above zero, which the preview would otherwise read as "unresolved".
        /// </summary>
        internal static decimal MarginCostBasis(object? storeCostValue, object? costValue)
        {
            var storeCost = storeCostValue == null ? 0m : Convert.ToDecimal(storeCostValue);
            if (storeCost != 0m)
            {
                return storeCost;
            }

            var cost = costValue == null ? 0m : Convert.ToDecimal(costValue);
            return cost == 0m ? 0.01m : cost;
        }

        /// <summary>
        /// Warns at most once per exception: the notification flag is set before the box is shown.
        /// The warning appears only when the view is dirty and the exception has no groups (with
        /// grouping) or no stores (without).
        /// </summary>
        private void WarnOnceIfNothingSelected()
        {
            var sle = SkuExceptionsViewModel.SelectedSkuLevelException;
            if (sle == null)
            {
                return;
            }

            var noTargetsSelected = SkuExceptionsViewModel.UseStoreGrouping
                ? (sle.SelectedStoreGroups?.Count ?? 0) == 0
                : (sle.SelectedStores?.Count ?? 0) == 0;

            if (noTargetsSelected && IsDirty && !sle.NoStoresNotificationCompleted)
            {
                sle.NoStoresNotificationCompleted = true;
                MessageBoxService.ShowMessage(
                    messageText: SkuExceptionsViewModel.UseStoreGrouping ? "No Groups are Selected!" : "No Stores are Selected!",
                    caption: "Sku Level Exception",
                    button: MessageButton.OK,
                    icon: MessageIcon.Warning);
            }
        }

        /// <summary>
        /// Propagates the child's dirty state, then recomputes preview future prices when an
        /// exception with a price level is selected. Without grouping, the targets come from the
        /// exception's stores and the ALL row is averaged after each row. With grouping, the
        /// targets come from the stores of the selected groups, and the averaging happens once at
        /// the end.
        /// </summary>
        private void SkuExceptionsViewModel_OnIsDirty(object sender, bool e)
        {
            // Ignored before isLoaded, because the setter checks it.
            IsDirty = e;

            // Filled only by the store-grouping branch, from the selected groups' store lists.
            var storeNumbers = new List<string>();
            if (SkuExceptionsViewModel?.SelectedSkuLevelException != null && SkuExceptionsViewModel.SelectedSkuLevelException.FuturePricePanel.SelectedFuturePriceLevelItem != null)
            {
                WarnOnceIfNothingSelected();

                if (!SkuExceptionsViewModel.UseStoreGrouping)
                {
                    bool futureSpecialMargin = false;
                    // The targets are the rows of the selected stores, or every store row when
                    // none of them match.
                    var preview = ResolvePreviewTargets(SkuExceptionsViewModel.SelectedSkuLevelException.SelectedStores);
                    foreach (var skuViewModel in preview)
                    {
                        decimal parsedFuturePriceRetail = 0.00m;
                        // The chosen price level picks which of the row's main-table amounts
                        // becomes the starting price. Missing amounts become 0 through
                        // NullableValue.
                        switch (SkuExceptionsViewModel.SelectedSkuLevelException.FuturePricePanel.SelectedFuturePriceLevelItem.PriceLevelEnum)
                        {
                            case SetToPriceLevelEnum.Retail:
                                parsedFuturePriceRetail = NullableValue(skuViewModel.MainTableData.Retail);
                                break;
                            case SetToPriceLevelEnum.Level1:
                                parsedFuturePriceRetail = NullableValue(skuViewModel.MainTableData.Level1);
                                break;
                            case SetToPriceLevelEnum.Level2:
                                parsedFuturePriceRetail = NullableValue(skuViewModel.MainTableData.Level2);
                                break;
                            case SetToPriceLevelEnum.Level3:
                                parsedFuturePriceRetail = NullableValue(skuViewModel.MainTableData.Level3);
                                break;
                            case SetToPriceLevelEnum.Level4:
                                parsedFuturePriceRetail = NullableValue(skuViewModel.MainTableData.Level4);
                                break;
                            case SetToPriceLevelEnum.Level5:
                                parsedFuturePriceRetail = NullableValue(skuViewModel.MainTableData.Level5);
                                break;
                            case SetToPriceLevelEnum.RetailZone:
                                parsedFuturePriceRetail = NullableValue(skuViewModel.MainTableData.RetailZone);
                                break;
                            case SetToPriceLevelEnum.Level1Zone:
                                parsedFuturePriceRetail = NullableValue(skuViewModel.MainTableData.Level1Zone);
                                break;
                            case SetToPriceLevelEnum.Level2Zone:
                                parsedFuturePriceRetail = NullableValue(skuViewModel.MainTableData.Level2Zone);
                                break;
                            case SetToPriceLevelEnum.Level3Zone:
                                parsedFuturePriceRetail = NullableValue(skuViewModel.MainTableData.Level3Zone);
                                break;
                            case SetToPriceLevelEnum.Level4Zone:
                                parsedFuturePriceRetail = NullableValue(skuViewModel.MainTableData.Level4Zone);
                                break;
                            case SetToPriceLevelEnum.Level5Zone:
                                parsedFuturePriceRetail = NullableValue(skuViewModel.MainTableData.Level5Zone);
                                break;
                            case SetToPriceLevelEnum.CurrentPrice:
                                parsedFuturePriceRetail = NullableValue(skuViewModel.MainTableData.CurrentPrice);
                                break;
                            case SetToPriceLevelEnum.FuturePrice:
                                parsedFuturePriceRetail = NullableValue(skuViewModel.MainTableData.FuturePrice);
                                break;
                            case SetToPriceLevelEnum.ManualEntry:
                                // Zero here skips every adjustment below, so the preview shows 0.
                                parsedFuturePriceRetail = 0.00m;
                                break;
                            case SetToPriceLevelEnum.Margin:
                                decimal targetMargin;
                                // Price is cost basis ÷ (1 − margin/100). For example, cost 6 with
                                // margin 40 gives 6 ÷ 0.6 = 10. A margin that does not parse, or
                                // is 100 or more, gives -99.97 instead.
                                parsedFuturePriceRetail = decimal.TryParse(SkuExceptionsViewModel.SelectedSkuLevelException.FuturePricePanel.FutureSpecificMarginValue, out targetMargin) && targetMargin < 100 ?
                                        MarginCostBasis(skuViewModel) / (1 - (targetMargin / 100)) :
                                        -99.97m;
                                break;
                            case SetToPriceLevelEnum.SpecialMargin:
                                // Only raises the flag. The price stays 0 until -99.98 is written
                                // below.
                                futureSpecialMargin = true;
                                break;
                            case SetToPriceLevelEnum.StoreCost:
                                parsedFuturePriceRetail = Convert.ToDecimal(skuViewModel.MainTableData.StoreCost);
                                break;
                            case SetToPriceLevelEnum.Comp1:
                                parsedFuturePriceRetail = NullableValue(skuViewModel.MainTableData.Comp1);
                                break;
                            case SetToPriceLevelEnum.Comp2:
                                parsedFuturePriceRetail = NullableValue(skuViewModel.MainTableData.Comp2);
                                break;
                            case SetToPriceLevelEnum.Comp3:
                                parsedFuturePriceRetail = NullableValue(skuViewModel.MainTableData.Comp3);
                                break;
                            case SetToPriceLevelEnum.Comp4:
                                parsedFuturePriceRetail = NullableValue(skuViewModel.MainTableData.Comp4);
                                break;
                            case SetToPriceLevelEnum.Comp5:
                                parsedFuturePriceRetail = NullableValue(skuViewModel.MainTableData.Comp5);
                                break;
                            case SetToPriceLevelEnum.Sybefen_MSURetail:
                                parsedFuturePriceRetail = NullableValue(skuViewModel.MainTableData.Sybefen_MSURetail);
                                break;
                            case SetToPriceLevelEnum.Sku:
                                var futurePricingSKUString = SkuExceptionsViewModel.SelectedSkuLevelException.FuturePricePanel.FutureSpecificSkuValue;
                                if (!string.IsNullOrEmpty(futurePricingSKUString))
                                {
                                    // Takes the other SKU's current price in this row's store. A
                                    // blank SKU leaves the price at 0.
                                    parsedFuturePriceRetail = GetSkuRetail(futurePricingSKUString, skuViewModel.MainTableData.StoreNumber);
                                }
                                break;
                            case SetToPriceLevelEnum.FixedRetail:
                                var futurePricingFixedRetailString = SkuExceptionsViewModel.SelectedSkuLevelException.FuturePricePanel.FutureSpecificFixedRetailValue;
                                if (!string.IsNullOrEmpty(futurePricingFixedRetailString))
                                {
                                    // Text that does not parse leaves the out value at 0, so the
                                    // price stays unresolved.
                                    decimal.TryParse(futurePricingFixedRetailString, out decimal futurePricingFixedRetail);
                                    parsedFuturePriceRetail = futurePricingFixedRetail;
                                }
                                break;
                            case SetToPriceLevelEnum.NotSet:
                                break;
                        }

                        // A zero result means nothing was resolved, for example manual entry,
                        // NotSet, or a missing level. Adjustments, rounding and the no-decrease
                        // floor are then skipped, and zero is written as the preview price.
                        if (parsedFuturePriceRetail != 0.00m)
                        {
                            // build-on formula IF-plus/minus
                            if (SkuExceptionsViewModel.SelectedSkuLevelException.FuturePricePanel.PlusOrMinusIndex != 0 &&
                                SkuExceptionsViewModel.SelectedSkuLevelException.FuturePricePanel.PlusMinusUnits != 0.00m)
                            {
                                // PlusOrMinusIndex 1 adds and any other nonzero index subtracts.
                                // Index 0, or zero units, skips this block entirely.
                                bool isPlus = SkuExceptionsViewModel.SelectedSkuLevelException.FuturePricePanel.PlusOrMinusIndex == 1;
                                switch (SkuExceptionsViewModel.SelectedSkuLevelException.FuturePricePanel.PlusOrMinusUnitsIndex)
                                {
                                    case 0: // %
                                        // For example, price 10 with 15 units gives 11.50 when
                                        // adding and 8.50 when subtracting.
                                        decimal percent = SkuExceptionsViewModel.SelectedSkuLevelException.FuturePricePanel.PlusMinusUnits / 100;
                                        if (isPlus)
                                            parsedFuturePriceRetail *= 1 + percent;
                                        else
                                            parsedFuturePriceRetail -= parsedFuturePriceRetail * percent;
                                        break;
                                    case 1: // Rounding
                                        // Subtracting negates the points, so GetRoundedRetail
                                        // moves to a lower level instead of a higher one.
                                        decimal roundPoints = SkuExceptionsViewModel.SelectedSkuLevelException.FuturePricePanel.PlusMinusUnits;
                                        if (!isPlus)
                                            roundPoints *= -1;
                                        parsedFuturePriceRetail = GetRoundedRetail(SkuExceptionsViewModel.SelectedSkuLevelException.FuturePricePanel.RoundingSchemeNameSelected, parsedFuturePriceRetail, roundPoints);

                                        break;
                                    case 2: // cents
                                        // Units are taken as cents. For example, 25 units change
                                        // the price by 0.25.
                                        decimal cents = SkuExceptionsViewModel.SelectedSkuLevelException.FuturePricePanel.PlusMinusUnits / 100;
                                        if (isPlus)
                                            parsedFuturePriceRetail += cents;
                                        else
                                            parsedFuturePriceRetail -= cents;
                                        break;
                                    case 3: // dollars
                                        // Units are whole currency amounts. For example, 2 units
                                        // change 10 to 12 or to 8.
                                        decimal dollars = SkuExceptionsViewModel.SelectedSkuLevelException.FuturePricePanel.PlusMinusUnits;
                                        if (isPlus)
                                            parsedFuturePriceRetail += dollars;
                                        else
                                            parsedFuturePriceRetail -= dollars;
                                        break;
                                }
                            }

                            // Apply Rounding
                            if (SkuExceptionsViewModel.SelectedSkuLevelException.FuturePricePanel.UseRoundingChecked && SkuExceptionsViewModel.SelectedSkuLevelException.FuturePricePanel.PlusOrMinusUnitsIndex != 1)
                            {
                                // Skipped when the units mode is rounding points (index 1). With
                                // zero points, the price maps to the SetAmount of the level whose
                                // range holds it.
                                parsedFuturePriceRetail = GetRoundedRetail(SkuExceptionsViewModel.SelectedSkuLevelException.FuturePricePanel.RoundingSchemeNameSelected, parsedFuturePriceRetail, 0);
                            }

                            if (SkuExceptionsViewModel.SelectedSkuLevelException.FuturePricePanel.NoDecreasesChecked)
                            {
                                // With no decreases checked, the stored future price acts as a
                                // floor.
                                if (parsedFuturePriceRetail < NullableValue(skuViewModel.MainTableData.FuturePrice))
                                {
                                    // For example, a stored future price of 12 and a computed 11
                                    // give 12.
                                    parsedFuturePriceRetail = NullableValue(skuViewModel.MainTableData.FuturePrice);
                                }
                            }
                        }

                        // Special Marin
                        if (futureSpecialMargin)
                        {
                            // Writes -99.98 whatever was computed above.
                            skuViewModel.FuturePrice = (decimal)-99.98;
                        }
                        else
                        {
                            skuViewModel.FuturePrice = parsedFuturePriceRetail;
                        }

                        // Recomputed after each row. After the last row it is the mean FuturePrice
                        // of all preview rows. For example, rows at 10 and 12 give 11.
                        var skuViewModelAll = SkuViewModels.Where(x => x.StoreNumber == "ALL").FirstOrDefault();
                        if (skuViewModelAll != null)
                        {
                            int storeCount = 0;
                            decimal futurePrice = 0m;
                            foreach (var store in preview)
                            {
                                storeCount++;
                                futurePrice += store.FuturePrice;
                            }

                            if (storeCount != 0)
                            {
                                if (storeCount == 1)
                                {
                                    skuViewModelAll.FuturePrice = futurePrice;
                                }
                                else
                                {
                                    skuViewModelAll.FuturePrice = futurePrice / storeCount;
                                }
                            }
                        }
                    }
                }
                else // StoreGrouping
                {
                    bool futureSpecialMargin = false;
                    // Store numbers of every selected group are merged without duplicates. For
                    // example, East {1,2} and West {2,3} give [1,2,3].
                    foreach (var group in SkuExceptionsViewModel.SelectedSkuLevelException.SelectedStoreGroups)
                    {
                        var sql = "SELECT StoreGroupDetail.StoreNumber FROM StoreGroups INNER JOIN StoreGroupDetail ON StoreGroups.ID = StoreGroupDetail.StoreGroups_ID WHERE(StoreGroups.GroupName = @GroupName)";
                        var results = databaseService.Query<string>(sql, new { GroupName = Convert.ToString(group) }) ?? new List<string>();
                        foreach (var storeNumber in results.ToList())
                        {
                            if (!storeNumbers.Contains(storeNumber))
                            {
                                storeNumbers.Add(storeNumber);
                            }
                        }
                    }

                    // If none of the group stores match a row, every store row is previewed.
                    foreach (var skuViewModel in ResolvePreviewTargets(storeNumbers))
                    {
                        decimal parsedFuturePriceRetail = 0.00m;
                        switch (SkuExceptionsViewModel.SelectedSkuLevelException.FuturePricePanel.SelectedFuturePriceLevelItem.PriceLevelEnum)
                        {
                            case SetToPriceLevelEnum.Retail:
                                parsedFuturePriceRetail = NullableValue(skuViewModel.MainTableData.Retail);
                                break;
                            case SetToPriceLevelEnum.Level1:
                                parsedFuturePriceRetail = NullableValue(skuViewModel.MainTableData.Level1);
                                break;
                            case SetToPriceLevelEnum.Level2:
                                parsedFuturePriceRetail = NullableValue(skuViewModel.MainTableData.Level2);
                                break;
                            case SetToPriceLevelEnum.Level3:
                                parsedFuturePriceRetail = NullableValue(skuViewModel.MainTableData.Level3);
                                break;
                            case SetToPriceLevelEnum.Level4:
                                parsedFuturePriceRetail = NullableValue(skuViewModel.MainTableData.Level4);
                                break;
                            case SetToPriceLevelEnum.Level5:
                                parsedFuturePriceRetail = NullableValue(skuViewModel.MainTableData.Level5);
                                break;
                            case SetToPriceLevelEnum.RetailZone:
                                parsedFuturePriceRetail = NullableValue(skuViewModel.MainTableData.RetailZone);
                                break;
                            case SetToPriceLevelEnum.Level1Zone:
                                parsedFuturePriceRetail = NullableValue(skuViewModel.MainTableData.Level1Zone);
                                break;
                            case SetToPriceLevelEnum.Level2Zone:
                                parsedFuturePriceRetail = NullableValue(skuViewModel.MainTableData.Level2Zone);
                                break;
                            case SetToPriceLevelEnum.Level3Zone:
                                parsedFuturePriceRetail = NullableValue(skuViewModel.MainTableData.Level3Zone);
                                break;
                            case SetToPriceLevelEnum.Level4Zone:
                                parsedFuturePriceRetail = NullableValue(skuViewModel.MainTableData.Level4Zone);
                                break;
                            case SetToPriceLevelEnum.Level5Zone:
                                parsedFuturePriceRetail = NullableValue(skuViewModel.MainTableData.Level5Zone);
                                break;
                            case SetToPriceLevelEnum.CurrentPrice:
                                parsedFuturePriceRetail = NullableValue(skuViewModel.MainTableData.CurrentPrice);
                                break;
                            case SetToPriceLevelEnum.FuturePrice:
                                parsedFuturePriceRetail = NullableValue(skuViewModel.MainTableData.FuturePrice);
                                break;
                            case SetToPriceLevelEnum.ManualEntry:
                                parsedFuturePriceRetail = 0.00m;
                                break;
                            case SetToPriceLevelEnum.Margin:
                                decimal targetMargin;
                                parsedFuturePriceRetail = decimal.TryParse(SkuExceptionsViewModel.SelectedSkuLevelException.FuturePricePanel.FutureSpecificMarginValue, out targetMargin) && targetMargin < 100 ?
                                        MarginCostBasis(skuViewModel) / (1 - (targetMargin / 100)) :
                                        -99.97m;
                                break;
                            case SetToPriceLevelEnum.SpecialMargin:
                                futureSpecialMargin = true;
                                break;
                            case SetToPriceLevelEnum.StoreCost:
                                parsedFuturePriceRetail = Convert.ToDecimal(skuViewModel.MainTableData.StoreCost);
                                break;
                            case SetToPriceLevelEnum.Comp1:
                                parsedFuturePriceRetail = NullableValue(skuViewModel.MainTableData.Comp1);
                                break;
                            case SetToPriceLevelEnum.Comp2:
                                parsedFuturePriceRetail = NullableValue(skuViewModel.MainTableData.Comp2);
                                break;
                            case SetToPriceLevelEnum.Comp3:
                                parsedFuturePriceRetail = NullableValue(skuViewModel.MainTableData.Comp3);
                                break;
                            case SetToPriceLevelEnum.Comp4:
                                parsedFuturePriceRetail = NullableValue(skuViewModel.MainTableData.Comp4);
                                break;
                            case SetToPriceLevelEnum.Comp5:
                                parsedFuturePriceRetail = NullableValue(skuViewModel.MainTableData.Comp5);
                                break;
                            case SetToPriceLevelEnum.Sybefen_MSURetail:
                                parsedFuturePriceRetail = NullableValue(skuViewModel.MainTableData.Sybefen_MSURetail);
                                break;
                            case SetToPriceLevelEnum.Sku:
                                // Here the SKU comes from the instruction set, not from the panel.
                                // It uses the first Level action whose formula contains "~SKU",
                                // with "SKU" removed from its Action. For example, "SKU 12345"
                                // becomes "12345".
                                var strategyAction = SkuExceptionsViewModel.SelectedSkuLevelException.InstructionSet.StrategyActions
                                                .Where(x => x.StrategyActionType == StrategyActionType.Level && x.ActionFormula.Contains("~SKU"))
                                                .FirstOrDefault();
                                if (strategyAction != null)
                                {
                                    string futurePricingSKUString = strategyAction.Action.Replace("SKU", string.Empty).Trim();
                                    parsedFuturePriceRetail = GetSkuRetail(futurePricingSKUString, skuViewModel.MainTableData.StoreNumber);
                                }
                                break;
                            case SetToPriceLevelEnum.FixedRetail:
                                // The retail comes from the first SetPrice action. Text that does
                                // not parse gives 0, which skips the adjustments.
                                var fixedRetailAction = SkuExceptionsViewModel.SelectedSkuLevelException.InstructionSet.StrategyActions
                                                .Where(x => x.StrategyActionType == StrategyActionType.SetPrice)
                                                .FirstOrDefault();
                                if (fixedRetailAction != null)
                                {
                                    decimal.TryParse(fixedRetailAction.Action, out var retail);
                                    parsedFuturePriceRetail = retail;
                                }
                                break;
                            case SetToPriceLevelEnum.NotSet:
                                break;
                        }

                        // Same zero rule as the per-store branch: an unresolved price skips the
                        // adjustments, rounding and floor.
                        if (parsedFuturePriceRetail != 0.00m)
                        {
                            // build-on formula IF-plus/minus
                            if (SkuExceptionsViewModel.SelectedSkuLevelException.FuturePricePanel.PlusOrMinusIndex != 0 &&
                                SkuExceptionsViewModel.SelectedSkuLevelException.FuturePricePanel.PlusMinusUnits != 0.00m)
                            {
                                bool isPlus = SkuExceptionsViewModel.SelectedSkuLevelException.FuturePricePanel.PlusOrMinusIndex == 1;
                                switch (SkuExceptionsViewModel.SelectedSkuLevelException.FuturePricePanel.PlusOrMinusUnitsIndex)
                                {
                                    case 0: // %
                                        decimal percent = SkuExceptionsViewModel.SelectedSkuLevelException.FuturePricePanel.PlusMinusUnits / 100;
                                        if (isPlus)
                                            parsedFuturePriceRetail *= 1 + percent;
                                        else
                                            parsedFuturePriceRetail -= parsedFuturePriceRetail * percent;
                                        break;
                                    case 1: // Rounding
                                        decimal roundPoints = SkuExceptionsViewModel.SelectedSkuLevelException.FuturePricePanel.PlusMinusUnits;
                                        if (!isPlus)
                                            roundPoints *= -1;
                                        parsedFuturePriceRetail = GetRoundedRetail(SkuExceptionsViewModel.SelectedSkuLevelException.FuturePricePanel.RoundingSchemeNameSelected, parsedFuturePriceRetail, roundPoints);

                                        break;
                                    case 2: // cents
                                        decimal cents = SkuExceptionsViewModel.SelectedSkuLevelException.FuturePricePanel.PlusMinusUnits / 100;
                                        if (isPlus)
                                            parsedFuturePriceRetail += cents;
                                        else
                                            parsedFuturePriceRetail -= cents;
                                        break;
                                    case 3: // dollars
                                        decimal dollars = SkuExceptionsViewModel.SelectedSkuLevelException.FuturePricePanel.PlusMinusUnits;
                                        if (isPlus)
                                            parsedFuturePriceRetail += dollars;
                                        else
                                            parsedFuturePriceRetail -= dollars;
                                        break;
                                }
                            }

                            // Apply Rounding
                            if (SkuExceptionsViewModel.SelectedSkuLevelException.FuturePricePanel.UseRoundingChecked && SkuExceptionsViewModel.SelectedSkuLevelException.FuturePricePanel.PlusOrMinusUnitsIndex != 1)
                            {
                                parsedFuturePriceRetail = GetRoundedRetail(SkuExceptionsViewModel.SelectedSkuLevelException.FuturePricePanel.RoundingSchemeNameSelected, parsedFuturePriceRetail, 0);
                            }

                            if (SkuExceptionsViewModel.SelectedSkuLevelException.FuturePricePanel.NoDecreasesChecked)
                            {
                                if (parsedFuturePriceRetail < NullableValue(skuViewModel.MainTableData.FuturePrice))
                                {
                                    parsedFuturePriceRetail = NullableValue(skuViewModel.MainTableData.FuturePrice);
                                }
                            }
                        }

                        // Special Marin
                        if (futureSpecialMargin)
                        {
                            skuViewModel.FuturePrice = (decimal)-99.98;
                        }
                        else
                        {
                            skuViewModel.FuturePrice = parsedFuturePriceRetail;
                        }
                    }

                    // Now perform Average on all
                    var skuViewModelAll = SkuViewModels.Where(x => x.StoreNumber == "ALL").FirstOrDefault();
                    if (skuViewModelAll != null)
                    {
                        int storeCount = 0;
                        decimal futurePrice = 0m;
                        if (SkuExceptionsViewModel.UseStoreGrouping)
                        {
                            foreach (var store in storeNumbers)
                            {
                                var skuViewModel = SkuViewModels.Where(x => x.StoreNumber == store.ToString()).FirstOrDefault();
                                if (skuViewModel != null)
                                {
                                    storeCount++;
                                    futurePrice += skuViewModel.FuturePrice;
                                }
                            }
                        }
                        else
                        {
                            foreach (var store in SkuExceptionsViewModel.SelectedSkuLevelException.SelectedStores ?? new List<object>())
                            {
                                var skuViewModel = SkuViewModels.Where(x => x.StoreNumber == store.ToString()).FirstOrDefault();
                                if (skuViewModel != null)
                                {
                                    storeCount++;
                                    futurePrice += skuViewModel.FuturePrice;
                                }
                            }
                        }

                        if (storeCount != 0)
                        {
                            if (storeCount == 1)
                            {
                                skuViewModelAll.FuturePrice = futurePrice;
                            }
                            else
                            {
                                skuViewModelAll.FuturePrice = futurePrice / storeCount;
                            }
                        }
                    }
                }
            }

            // The names are built as dotted paths, for example
            // "SkuExceptionsViewModel.SelectedSkuLevelException.FuturePrice".
            RaisePropertyChanged($"{nameof(SkuExceptionsViewModel)}.{nameof(SkuExceptionsViewModel.SelectedSkuLevelException)}.FuturePrice");
            RaisePropertyChanged($"{nameof(SkuExceptionsViewModel)}.{nameof(SkuExceptionsViewModel.SelectedSkuLevelException)}.FutureMargin");
            RaisePropertyChanged("FuturePrice");
            RaisePropertyChanged(nameof(CanAddNewSkuLevelException));
        }

        /// <summary>
        /// Forwards a row's IsDirty change as this view model's IsDirty notification, because the
        /// getter reads every row.
        /// </summary>
        private void SkuViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs? e)
        {
            if (e != null)
            {
                switch (e.PropertyName)
                {
                    case nameof(IsDirty):
                        RaisePropertiesChanged(nameof(IsDirty));
                        break;
                }
            }
        }

        /// <summary>
        /// Trims whitespace and strips leading zeros. For example, " 007 " becomes "7". A key made
        /// only of zeros keeps its trimmed form, so "000" stays "000" and null becomes empty.
        /// </summary>
        internal static string NormalizeStoreKey(string? value)
        {
            var normalized = value?.Trim() ?? string.Empty;
            var trimmed = normalized.TrimStart('0');
            return trimmed.Length > 0 ? trimmed : normalized;
        }

        #endregion Private Methods
    }
}
