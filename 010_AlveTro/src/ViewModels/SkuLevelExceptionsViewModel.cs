/*
 * Backs a document that lists, filters, edits and saves SKU-level price exceptions for the active
 * pricing strategy, reading and writing the SkuExceptions table through DatabaseService. Loading
 * starts from InitializeSkuLevelExceptionsModelAsync or a strategy-change event.
 * LoadSkuLevelExceptionsAsync reads the rows, repairs blank descriptions, wraps '~' rows in
 * SkuLevelExceptionViewModel items, and rewrites older per-store rows in the database, logging
 * each rewrite to a text file. Edits, deletions and the bulk Resolve Unassigned actions stay in
 * memory in SkuLevelExceptionList and DeletedSkuLevelExceptionList until SaveChanges runs the
 * no-price-level and below-cost warnings and then writes. FilteredSkuLevelExceptionList is a
 * lazily built cache that the list and filter setters clear, and progress events reach the UI
 * through a debouncer and the dispatcher.
 */
using Dapper.FastCrud;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using DevExpress.Spreadsheet;
using AlveTro.Common;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Models.Rounding;
using AlveTro.Common.Services;
using AlveTro.Common.Extensions;
using AlveTro.Extensions;
using AlveTro.Models;
using AlveTro.Services;
using AlveTro.Services.ConfigurationServices;
using AlveTro.ViewModels;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace AlveTro.ViewModels
{
    /// <summary>
    /// With the DevExpress POCO view model generator, virtual auto-properties such as IsBusy,
    /// BusyMessage and HasUnassigned get change notification, and public methods such as
    /// SaveChanges are exposed as commands. RefreshSaveAvailability relies on that command to
    /// re-query whether saving is allowed.
    /// </summary>
    [POCOViewModel]
    public class SkuLevelExceptionsViewModel : ViewModelBase, IDocumentContent, IDisposable
    {
        private readonly StrategyStepViewModelFromModelDelegate strategyStepViewModelFromModelDelegate;
        private readonly IStrategyStepService stepService;
        private readonly Dispatcher dispatcher;
        private readonly IRoundingSchemeService roundingSchemeService;
        private readonly IProgressService progressService;
        private readonly IPricingStrategyService _pricingStrategyService;
        private readonly ApplicationSettingsService applicationSettingsService;
        private readonly ILogger<SkuLevelExceptionsViewModel> logger;
        private readonly IPriceLevelListService priceLevelListService;
        private readonly DatabaseService databaseService;
        private readonly IGlobalFileConfigService globalFileConfigService;
        private readonly IAutoStrategyBackupService autoStrategyBackupService;
        private readonly IProgressUpdaterService progressUpdater;
        /// <summary>
        /// Cache behind FilteredSkuLevelExceptionList. While it holds null, the next read of the
        /// property rebuilds it from SkuLevelExceptionList and the two filter indexes.
        /// </summary>
        private ObservableCollection<SkuLevelExceptionViewModel> filteredSkuLevelExceptionList;
        /// <summary>
        /// The constructor fills only one of groupList and storeNumberList, chosen by
        /// UseStoreGrouping, and leaves the other empty. CreateNew and CanCreateNew pick between
        /// them with the same flag.
        /// </summary>
        private List<string> groupList;
        private List<string> storeNumberList;
        /// <summary>
        /// Main table names from GetMainTablesToSearchAsync. The field stays null until
        /// InitializeSkuLevelExceptionsModelAsync runs, and LoadSkuLevelExceptionsAsync returns at
        /// once while it is null, so strategy-change events that arrive before initialization load
        /// nothing. The description repair and GetCostsForSkus also read these tables.
        /// </summary>
        private List<string> MainTableNamesToSearch;
        private IMessageBoxService messageBoxService;
        private SkuLevelExceptionViewModel selectedSkuLevelException;
        private int skuLevelExceptionStatusSelectedIndex;
        private int skuLevelExceptionTypeSelectedIndex;
        /// <summary>
        /// When this is non-empty, loading keeps only rows whose Sku equals this value exactly.
        /// </summary>
        private string SpecificSku;
        /// <summary>
        /// Shared debouncer from the progress service. BusyChanged and
        /// OnProgressServiceEventHandler send their UI updates through it, so a burst of progress
        /// events collapses before it reaches the dispatcher.
        /// </summary>
        private readonly Common.Helper.Debouncer busyDebouncer;
        /// <summary>
        /// Owner callbacks stored by InitializeSkuLevelExceptionsModelAsync. Row events are passed
        /// on through them with this view model as the sender.
        /// </summary>
        private Action<object, string> OnButtonClicked;
        private Action<object, bool> OnIsDirty;
        private ObservableCollection<SkuLevelExceptionViewModel> skuLevelExceptionList;
        private ObservableCollection<RoundingSchemeModel> roundingSchemes;
        /// <summary>
        /// Store value that means every store. Blank StoreNumber values are normalized to it on
        /// load, and comparisons with it ignore case.
        /// </summary>
        internal const string AllStoresScope = "ALL";
        /// <summary>
        /// Minimum gap between progress reports in the row-building loop. At 100 ms this gives at
        /// most about ten reports a second, plus the reports for the first and last row.
        /// </summary>
        private const int ProgressIntervalMs = 100;
        /// <summary>
        /// Set by ViewLoadedAsync. Once it is true, ShowSplashScreen and SetSplashScreenState drive
        /// the inline IsBusy and BusyMessage instead of the splash screen.
        /// </summary>
        private bool Loaded;
        public virtual string BusyMessage { get; set; } = "Please wait...";
        public virtual string ResolveUnassignedHeader { get; set; } = "Resolve Unassigned";
        /// <summary>
        /// Name of the strategy whose rows are currently in the list. When it matches
        /// ActiveStrategyName, loads return early; setting it to an empty string forces the next
        /// load to run.
        /// </summary>
        private string LoadedStrategy = "";

        /// <summary>
        /// Subscribes to the rounding, progress and active-strategy events, which Dispose removes
        /// again, and reads the store or group list once from the database. The backup service is
        /// optional, and SaveChanges skips the backup when it is null.
        /// </summary>
        public SkuLevelExceptionsViewModel(
            ILogger<SkuLevelExceptionsViewModel> logger,
            IBackupService backupService,
            IRoundingSchemeService roundingSchemeService,
            IPriceLevelListService priceLevelListService,
            DatabaseService databaseService,
            IGlobalFileConfigService globalFileConfigService,
            Dispatcher dispatcher,
            IPricingStrategyService pricingStrategyService,
            StrategyStepViewModelFromModelDelegate strategyStepViewModelFromModelDelegate,
            IProgressService progressService,
            IStrategyStepService stepService,
            ApplicationSettingsService applicationSettingsService,
            StrategyStepViewModel strategyStepViewModel,
            IAutoStrategyBackupService autoStrategyBackupService = null)
        {
            this.autoStrategyBackupService = autoStrategyBackupService;
            this.stepService = stepService;
            this.strategyStepViewModelFromModelDelegate = strategyStepViewModelFromModelDelegate;
            this.dispatcher = dispatcher;
            this.roundingSchemeService = roundingSchemeService;
            roundingSchemeService.RoundingSchemeChanged += OnRoundingSchemeChanged;
            this.progressService = progressService;
            this._pricingStrategyService = pricingStrategyService;
            this.logger = logger;
            this.applicationSettingsService = applicationSettingsService;
            this.priceLevelListService = priceLevelListService;
            this.databaseService = databaseService;
            this.globalFileConfigService = globalFileConfigService;
            // Store grouping is decided once here. A later change to UseStoreGrouping does not
            // refill these two lists, although UseStoreGrouping itself is read live.
            if (databaseService.UseStoreGrouping)
            {
                groupList = GetStoreGroupsFromDatabase();
                storeNumberList = new List<string>();
            }
            else
            {
                storeNumberList = GetStoreNumbersFromDatabase();
                groupList = new List<string>();
            }
            this.progressService = progressService;
            progressService.OnProgressEvent += OnProgressServiceEventHandler;
            (progressUpdater, busyDebouncer) = progressService.GetProgressUpdaterConfiguration(nameof(SkuLevelExceptionsViewModel));
            busyDebouncer.AddSourceListener(nameof(RoundingSchemeService));
            this._pricingStrategyService.ActiveStrategyChanged += OnActiveStrategyChanged;

        }
        /// <summary>
        /// Returns store numbers from three sources in turn, moving to the next source while the
        /// result is empty or holds only 'ALL' in any case. The sources are the SelectionLists
        /// 'StoreNumber' entries, then the distinct non-null StoreNumber values in mainTable, then
        /// the configured StoreNumberList without 'ALL'. For example, a SelectionLists result of
        /// just 'all', with mainTable holding 01 and 02, yields 01 and 02. A query error is logged,
        /// and whatever list was built before it is returned.
        /// </summary>
        private List<string> GetStoreNumbersFromDatabase()
        {
            var storeNumbers = new List<string>();
            try
            {
                // A null query result is treated as an empty list, so the fallbacks below still
                // run.
                storeNumbers = (databaseService.Query<string>("SELECT [ItemText] FROM [SelectionLists] WHERE SelectionListName = 'StoreNumber'") ?? new List<string>()).ToList();

                if (storeNumbers.Count == 0 || storeNumbers.All(x => x.Equals(AllStoresScope, StringComparison.OrdinalIgnoreCase)))
                {
                    var detected = (databaseService.Query<string>(
                        "SELECT DISTINCT StoreNumber FROM mainTable WHERE StoreNumber IS NOT NULL") ?? new List<string>()).ToList();
                    if (detected.Count > 0)
                    {
                        storeNumbers = detected;
                    }
                }

                // The same test is repeated because mainTable may also have returned nothing. In
                // that case the earlier result is kept unless the settings supply at least one
                // store other than 'ALL'.
                if (storeNumbers.Count == 0 || storeNumbers.All(x => x.Equals(AllStoresScope, StringComparison.OrdinalIgnoreCase)))
                {
                    var configured = applicationSettingsService.StoreNumberList
                        .Where(s => !string.Equals(s, AllStoresScope, StringComparison.OrdinalIgnoreCase))
                        .ToList();
                    if (configured.Count > 0)
                    {
                        storeNumbers = configured;
                    }
                }
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, "Error getting store numbers from SelectionLists table");
            }

            return storeNumbers;
        }
        /// <summary>
        /// Reads the 'StoreGroup' entries with no fallback source. An error is logged and yields an
        /// empty list.
        /// </summary>
        private List<string> GetStoreGroupsFromDatabase()
        {
            var storeGroups = new List<string>();
            try
            {
                storeGroups = (databaseService.Query<string>("SELECT [ItemText] FROM [SelectionLists] WHERE SelectionListName = 'StoreGroup'") ?? new List<string>()).ToList();
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, "Error getting store groups from SelectionLists table");
            }

            return storeGroups;
        }
        /// <summary>
        /// Raises change notification for every property, since the scheme names and the active
        /// scheme may have changed. It then has each row refresh its own rounding display, treating
        /// a null list as empty.
        /// </summary>
        private void OnRoundingSchemeChanged(object sender, RoundingSchemeChangedEventArgs e)
        {
            RaisePropertiesChanged();
            foreach (var sku in SkuLevelExceptionList ?? new ObservableCollection<SkuLevelExceptionViewModel>())
            {
                sku.RefreshRoundingSchemeDisplay();
            }
        }
        public virtual bool IsBusy { get; set; }

        /// <summary>
        /// Turns the flag into a Visible or Hide action and sends it through the debouncer. The
        /// IsBusy change happens later through BeginInvoke on the dispatcher, so it is not yet
        /// applied when this returns, and nothing is shown when the dispatcher is null.
        /// </summary>
        public void BusyChanged(bool busy)
        {
            var action = busy ? ProgressAction.Visible : ProgressAction.Hide;
            var progressEventArgs = new ProgressActionEventArgs(nameof(MainMMViewModel), action);
            busyDebouncer.Debounce(progressEventArgs, (a) =>
            {
                dispatcher?.BeginInvoke((Action)(() =>
                {

                    if (a.Action == ProgressAction.Visible)
                    {
                        ShowBusyOnUi(a);
                    }
                    else
                    {
                        HideBusyOnUi(a);
                    }
                }));
            });
        }

        /// <summary>
        /// Handles events from the shared progress service. Hide and Visible toggle IsBusy,
        /// BusyMessage replaces the text, and any other action is ignored.
        /// </summary>
        private void OnProgressServiceEventHandler(object sender, ProgressActionEventArgs e)
        {
            busyDebouncer.Debounce(e, (args) =>
            {
                // Slowing what gets sent to UI Dispatcher with Debouncer.  Prevents UI Thread from redrawing with every ProgressService Update
                dispatcher?.BeginInvoke((Action)(() =>
                {
                    switch (args.Action)
                    {
                        case ProgressAction.Hide:
                            HideBusyOnUi(args);
                            break;
                        case ProgressAction.Visible:
                            ShowBusyOnUi(args);
                            break;
                        case ProgressAction.BusyMessage:
                            ShowBusyMessageOnUi(args);
                            break;
                        default:
                            break;
                    }
                }));
            });
        }
        private void ShowBusyOnUi(ProgressActionEventArgs args)
        {
            IsBusy = true;
        }

        private void HideBusyOnUi(ProgressActionEventArgs args)
        {
            IsBusy = false;
        }

        private void ShowBusyMessageOnUi(ProgressActionEventArgs args)
        {
            // A null status falls back to the default wait text.
            BusyMessage = args.Status ?? "Please wait...";
        }

        /// <summary>
        /// Runs as async void from the event, so it catches and logs its own errors instead of
        /// letting them escape. The name notification comes first, so ActiveStrategyName updates
        /// even when the load then returns early because the strategy is already loaded.
        /// </summary>
        private async void OnActiveStrategyChanged(object sender, string newStrategy)
        {
            logger.LogInformation("ActiveStrategyChanged event fired for SKU exceptions: {Strategy}", newStrategy);
            RaisePropertiesChanged(nameof(ActiveStrategyName));
            try
            {
                // Yield once so an in-flight explicit strategy selection can finish first; the load
                // itself is skipped when this strategy is already loaded.
                await Task.Yield();
                await LoadSkuLevelExceptionsAsync();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error loading SKU exceptions after strategy change to '{Strategy}'", newStrategy);
            }
        }




        /// <summary>
        /// Must run before any load can happen. It sets MainTableNamesToSearch, which
        /// LoadSkuLevelExceptionsAsync requires, stores the SKU filter and the two callbacks, and
        /// then loads. An empty specificSku loads every SKU in the strategy.
        /// </summary>
        public async Task InitializeSkuLevelExceptionsModelAsync(string specificSku = "", IMessageBoxService messageBoxService = null, Action<object, bool> onIsDirty = null, Action<object, string> onButtonClicked = null)
        {

            MainTableNamesToSearch = await databaseService.GetMainTablesToSearchAsync(new Dictionary<string, List<string>>());
            SpecificSku = specificSku;
            messageBoxService ??= GetService<IMessageBoxService>();

            OnIsDirty = onIsDirty;
            OnButtonClicked = onButtonClicked;
            await LoadSkuLevelExceptionsAsync();

        }
        /// <summary>
        /// Editing is enabled only while a row is selected. Callers must raise the notification, as
        /// the SelectedSkuLevelException setter does.
        /// </summary>
        public virtual bool AllowEdit => SelectedSkuLevelException != null;

        public virtual ObservableCollection<SkuLevelExceptionViewModel> DeletedSkuLevelExceptionList { get; set; }

        [ServiceProperty(Key = "schemeName")]
        public virtual IDialogService DialogServiceSchemeName => GetService<IDialogService>();

        public IDocumentOwner DocumentOwner { get; set; }
        public bool ExecutingStrategy { get; set; }

        /// <summary>
        /// Evaluated on every read. SkuLevelExceptionDirectory may create a SkuLevelExceptions
        /// folder under the default export path and falls back as described at that method.
        /// LoadSkuLevelExceptionsAsync writes its update log here.
        /// </summary>
        public virtual string ExportPath { get => SkuLevelExceptionDirectory(applicationSettingsService.GetDefaultExportPath()); }

        /// <summary>
        /// Returns null while SkuLevelExceptionList is null, and the cached list when one exists.
        /// Otherwise it rebuilds the list by applying the type filter and then the status filter. A
        /// rebuild also changes SelectedSkuLevelException, selecting the first visible row or
        /// clearing the selection when nothing remains, and it toggles IsBusy.
        /// </summary>
        public virtual ObservableCollection<SkuLevelExceptionViewModel> FilteredSkuLevelExceptionList
        {
            get
            {
                if (SkuLevelExceptionList != null)
                {
                    if (filteredSkuLevelExceptionList != null)
                    {
                        return filteredSkuLevelExceptionList;
                    }
                    else
                    {
                        IsBusy = true;
                        BusyMessage = "Applying Filters...";

                        List<SkuLevelExceptionViewModel> filtered = SkuLevelExceptionList.ToList();

                        // Type indexes 1 to 5 keep rows whose ExceptionType is R, M, D, S or C, in
                        // that order, and index 0 or any other value keeps every type. For
                        // example, type index 3 with status index 1 keeps only active rows of type
                        // D.
                        switch (SkuLevelExceptionTypeSelectedIndex)
                        {
                            case 1:
                                filtered = filtered.Where(x => x.ExceptionType == "R").ToList();
                                break;
                            case 2:
                                filtered = filtered.Where(x => x.ExceptionType == "M").ToList();
                                break;
                            case 3:
                                filtered = filtered.Where(x => x.ExceptionType == "D").ToList();
                                break;
                            case 4:
                                filtered = filtered.Where(x => x.ExceptionType == "S").ToList();
                                break;
                            case 5:
                                filtered = filtered.Where(x => x.ExceptionType == "C").ToList();
                                break;
                            case 0:
                            default:
                                // No filter - display all Sku Level Exceptions
                                break;
                        }

                        // Status index 1 keeps active rows, 2 keeps inactive rows, 3 keeps rows
                        // with HasError, and 4 keeps active rows that the detector describes as
                        // unrunnable. Any other value keeps every row.
                        switch (SkuLevelExceptionStatusSelectedIndex)
                        {
                            case 1:
                                filtered = filtered.Where(x => x.Active).ToList();
                                break;
                            case 2:
                                filtered = filtered.Where(x => !x.Active).ToList();
                                break;
                            case 3:
                                filtered = filtered.Where(x => x.HasError).ToList();
                                break;
                            case 4: // Unrunnable: Active with instructions that can never produce a run-time price
                                filtered = filtered.Where(x => x.Active &&
                                    Common.Helper.MissingPriceLevelDetector.DescribeUnrunnableRule(x.GetInstructions()) != null).ToList();
                                break;
                            case 0:
                            default:
                                // No filter - display all Sku Level Exceptions
                                break;
                        }

                        // The cache is a separate collection. The delete methods therefore remove
                        // a row from both SkuLevelExceptionList and this list to keep the grid in
                        // step.
                        filteredSkuLevelExceptionList = new ObservableCollection<SkuLevelExceptionViewModel>(filtered);
                        if (filteredSkuLevelExceptionList.Count > 0)
                        {
                            SelectedSkuLevelException = filteredSkuLevelExceptionList.First();
                        }
                        else
                        {
                            SelectedSkuLevelException = null;
                        }
                        IsBusy = false;
                        return filteredSkuLevelExceptionList;
                    }
                }
                else
                {
                    return null;
                }
            }
            // The list and filter setters assign null here, which only drops the cache and
            // notifies. The rebuild happens on the next read.
            set
            {
                filteredSkuLevelExceptionList = value;
                RaisePropertiesChanged(nameof(FilteredSkuLevelExceptionList));
            }
        }

        public virtual string ImportPath { get => SkuLevelExceptionDirectory(applicationSettingsService.GetDefaultImportPath()); }

        /// <summary>
        /// Always derived from state, never stored: the view is dirty while
        /// DeletedSkuLevelExceptionList has entries or while any row reports IsDirty.
        /// </summary>
        public virtual bool IsDirty
        {
            get
            {
                if (DeletedSkuLevelExceptionList != null && DeletedSkuLevelExceptionList.Count > 0)
                {
                    // If any items in Sku Level Exceptions have been deleted, then the SkuLevelExceptionsViewModel is dirty
                    return true;
                }
                if (SkuLevelExceptionList != null)
                {
                    if (SkuLevelExceptionList.Where(x => x.IsDirty).Count() > 0)
                    {
                        return true;
                    }
                }
                return false;
            }
            // Assigning any value only raises change notification and passes the recomputed getter
            // result, not the assigned value, to the owner's OnIsDirty callback.
            set
            {
                RaisePropertyChanged(nameof(IsDirty));
                OnIsDirty?.Invoke(this, IsDirty);
            }
        }

        /// <summary>
        /// Resolved from the view's services on the first read when no instance was set, and cached
        /// after that. Several confirm methods treat a null result as permission to go ahead.
        /// </summary>
        public IMessageBoxService MessageBoxService
        {
            get
            {
                if (messageBoxService == null)
                {
                    messageBoxService = GetService<IMessageBoxService>();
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
        /// Builds a new collection on every read. A missing service or name list gives an empty
        /// collection.
        /// </summary>
        public virtual ObservableCollection<string> RoundingSchemeNames => new(roundingSchemeService?.RoundingSchemeNames ?? Enumerable.Empty<string>());

        /// <summary>
        /// A row is initialized lazily the first time it is selected, so rows that are never
        /// selected can stay uninitialized. Notifications, including the nested FuturePricePanel
        /// path names the bindings use, are raised only for a non-null value.
        /// </summary>
        public virtual SkuLevelExceptionViewModel SelectedSkuLevelException
        {
            get => selectedSkuLevelException;
            set
            {
                selectedSkuLevelException = value;
                if (selectedSkuLevelException != null)
                {
                    if (!selectedSkuLevelException.IsInitialized)
                    {
                        selectedSkuLevelException.Initialize();
                    }
                    RaisePropertiesChanged(nameof(SelectedSkuLevelException), nameof(SelectedSkuLevelException.Active), nameof(AllowEdit), "FuturePricePanel.PriceLevelList", nameof(SelectedSkuLevelException.PriceLevelList), nameof(SelectedSkuLevelException.FuturePricePanel));
                }

            }
        }

        /// <summary>
        /// Replacing the collection drops the filter cache, so the filtered view is rebuilt from
        /// the new rows when it is next read.
        /// </summary>
        public virtual ObservableCollection<SkuLevelExceptionViewModel> SkuLevelExceptionList
        {
            get => skuLevelExceptionList;
            set
            {
                skuLevelExceptionList = value;
                FilteredSkuLevelExceptionList = null;
                RaisePropertiesChanged(nameof(SkuLevelExceptionList), nameof(FilteredSkuLevelExceptionList));
            }
        }

        /// <summary>
        /// Changing a status filter drops the filter cache and notifies both properties, so the
        /// grid reads the rebuilt list.
        /// </summary>
        public virtual int SkuLevelExceptionStatusSelectedIndex
        {
            get => skuLevelExceptionStatusSelectedIndex;
            set
            {
                skuLevelExceptionStatusSelectedIndex = value;
                FilteredSkuLevelExceptionList = null;
                RaisePropertiesChanged(nameof(SkuLevelExceptionStatusSelectedIndex), nameof(FilteredSkuLevelExceptionList));
            }
        }
        /// <summary>
        /// Changing a type filter drops the filter cache and notifies both properties, so the grid
        /// reads the rebuilt list.
        /// </summary>
        public virtual int SkuLevelExceptionTypeSelectedIndex
        {
            get => skuLevelExceptionTypeSelectedIndex;
            set
            {
                skuLevelExceptionTypeSelectedIndex = value;
                FilteredSkuLevelExceptionList = null;
                RaisePropertiesChanged(nameof(SkuLevelExceptionTypeSelectedIndex), nameof(FilteredSkuLevelExceptionList));
            }
        }
        public virtual string StoreOrGroupHeaderText { get => UseStoreGrouping ? "Groups" : "Stores"; }

        public virtual ObservableCollection<string> StrategyList { get; set; }

        public object Title => "Sku Level Exceptions";

        /// <summary>
        /// Read live from databaseService on every access. groupList and storeNumberList were fixed
        /// in the constructor.
        /// </summary>
        public virtual bool UseStoreGrouping { get => databaseService.UseStoreGrouping; }
        /// <summary>
        /// Each dialog service is looked up by key on every access, so the view must register
        /// services under these exact names.
        /// </summary>
        protected IDialogService DialogService_RoundingEdit { get => GetService<IDialogService>("RoundingEdit"); }
        protected IDialogService DialogService_RoundingSelectView { get => GetService<IDialogService>("RoundingSelectView"); }
        protected IDialogService DialogService_StrategySelectView => GetService<IDialogService>("StrategySelectView");

        protected IDialogService DialogService_PriceLevelSelectView => GetService<IDialogService>("PriceLevelSelectView");
        protected IOpenFileDialogService OpenFileDialogService { get => GetService<IOpenFileDialogService>(); }

        protected ISaveFileDialogService SaveFileDialogService { get => GetService<ISaveFileDialogService>(); }

        /// <summary>
        /// Public entry for a reload after a strategy change. It discards any exception from the
        /// load, and it does nothing when the active strategy is already the loaded one.
        /// </summary>
        public async void ActiveStrategyChanged()
        {
            try
            {
                await LoadSkuLevelExceptionsForStrategyAsync();
            }
            catch
            {
            }
        }

        public virtual string ActiveStrategyName => _pricingStrategyService.ActiveStrategyName;

        /// <summary>
        /// Sets Active on each row visible under the current filters. Rows already in the requested
        /// state are skipped so they raise no change, and hidden rows are untouched. The unassigned
        /// count is refreshed afterwards, because only active rows can count as unassigned.
        /// </summary>
        public void ActivateDeactivate(bool activate)
        {
            foreach (var skuException in FilteredSkuLevelExceptionList ?? new ObservableCollection<SkuLevelExceptionViewModel>())
            {
                if (skuException.Active != activate)
                {
                    skuException.Active = activate;
                }
            }
            RefreshUnassignedState();
        }

        public bool CanClose()
        {
            return true;
        }

        /// <summary>
        /// A store or group counts as used when a row visible under the current filters selects it,
        /// so rules hidden by a filter do not use up stores here.
        /// </summary>
        public bool CanCreateNew()
        {
            // With no rules a new one can always be created; otherwise creation is only allowed
            // while some store (or group, with store grouping) is not yet used by a shown rule.
            if (SkuLevelExceptionList == null || SkuLevelExceptionList.Count == 0)
            {
                return true;
            }

            // Starts from a copy of the store or group list and strikes off each value that a
            // filtered row uses. For example, stores 01, 02 and 03 with visible rules on 01 and 02
            // leave 03, so creation is allowed; if all three are used it is not. Each store is
            // compared by its ToString text.
            var unusedStoreNumbers = (UseStoreGrouping ? groupList : storeNumberList).ToList();
            foreach (var skuException in (FilteredSkuLevelExceptionList ?? new ObservableCollection<SkuLevelExceptionViewModel>()).Where(x => x.SelectedStores != null))
            {
                foreach (var store in UseStoreGrouping ? skuException.SelectedStoreGroups : skuException.SelectedStores)
                {
                    var storeString = store.ToString() ?? string.Empty;
                    if (unusedStoreNumbers.Contains(storeString))
                    {
                        unusedStoreNumbers.Remove(storeString);
                    }
                }
            }

            return unusedStoreNumbers.Count > 0;
        }

        /// <summary>
        /// Same test as the IsDirty getter. The generated SaveChanges command uses it as its
        /// can-execute check.
        /// </summary>
        public bool CanSaveChanges()
        {
            if (DeletedSkuLevelExceptionList != null && DeletedSkuLevelExceptionList.Count > 0) { return true; }
            if (SkuLevelExceptionList != null)
            {
                if (SkuLevelExceptionList.Where(x => x.IsDirty).Count() > 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Asks to save when the view is dirty. Cancel keeps the document open, Yes saves before
        /// closing, and No closes and drops the in-memory edits. Unlike OnClose, it shows no
        /// warning about exceptions that cannot price.
        /// </summary>
        public void Close()
        {
            if (IsDirty)
            {
                var m = SaveChangesDialog();
                if (m == MessageResult.Cancel) { return; }
                else if (m == MessageResult.Yes) { SaveChanges(); }
            }
            DocumentOwner.Close(this, true);
        }

        /// <summary>
        /// Adds an unsaved row with ID -1 for the given SKU. It reaches the database only when
        /// SaveChanges runs, which inserts any row whose ID is not positive.
        /// </summary>
        public void CreateNew(string sku, string description)
        {
            var priceLevelList = priceLevelListService.GetFuturePriceSetToLevelList();
            var ruleText = string.Empty;

            // The first rule in an empty list covers all stores, sets no price level, and uses the
            // default rounding scheme, or else the active one, or else no rounding part. With a
            // default scheme named X, the rule text is 'ALL|ACTIONLEVEL~NOTSET|ACTIONROUNDING~X'.
            if (SkuLevelExceptionList == null || SkuLevelExceptionList.Count == 0)
            {
                if (!string.IsNullOrEmpty(roundingSchemeService.DefaultRoundingSchemeName))
                {
                    ruleText = "ALL" + "|" + "ACTIONLEVEL~NOTSET" + "|" + "ACTIONROUNDING~" + roundingSchemeService.DefaultRoundingSchemeName;
                }
                else if (!string.IsNullOrEmpty(roundingSchemeService.ActiveSchemeName))
                {
                    ruleText = "ALL" + "|" + "ACTIONLEVEL~NOTSET" + "|" + "ACTIONROUNDING~" + roundingSchemeService.ActiveSchemeName;
                }
                else
                {
                    ruleText = "ALL" + "|" + "ACTIONLEVEL~NOTSET";
                }
            }
            else
            {
                // Later rules start with every store or group selected, one 'StoreNumber~' or
                // 'StoreGroup~' part each, joined by '|'. Stores 01 and 02 give
                // 'StoreNumber~01|StoreNumber~02', and an empty store list gives an empty rule
                // text.
                var storeNumberListForCreation = (UseStoreGrouping ? groupList : storeNumberList).ToList();
                if (storeNumberListForCreation.Count == 1)
                {
                    if (UseStoreGrouping)
                    {
                        ruleText = "StoreGroup~" + storeNumberListForCreation[0];
                    }
                    else
                    {
                        ruleText = "StoreNumber~" + storeNumberListForCreation[0];
                    }
                }
                else
                {
                    var storeList = new List<string>();
                    foreach (var store in storeNumberListForCreation)
                    {
                        if (UseStoreGrouping)
                        {
                            storeList.Add("StoreGroup~" + store);
                        }
                        else
                        {
                            storeList.Add("StoreNumber~" + store);
                        }
                    }
                    ruleText = string.Join("|", storeList);

                }
            }

            // A new collection is built and assigned, so the setter drops the filter cache and the
            // grid sees the added row.
            var currentSkuExceptions = SkuLevelExceptionList != null ? SkuLevelExceptionList.ToList() : new List<SkuLevelExceptionViewModel>();
            var skuLevelExceptionVM = DI.Get<SkuLevelExceptionViewModel>();
            skuLevelExceptionVM.Initialize(-1, sku, description, ruleText, groupList, priceLevelList);

            currentSkuExceptions.Add(skuLevelExceptionVM);
            // Row events are wired the same way as during loading. Dispose unhooks them for rows
            // still in the list.
            skuLevelExceptionVM.OnIsDirty += SkuLevelExceptionViewModel_OnIsDirty;
            skuLevelExceptionVM.OnRoundingEditClick += SkuLevelExceptionViewModel_OnRoundingEditClick;
            skuLevelExceptionVM.OnButtonClicked += SkuLevelExceptionViewModel_OnButtonClicked;
            skuLevelExceptionVM.OnLoadingError += SkuLevelExceptionViewModel_OnLoadingError;

            SkuLevelExceptionList = new(currentSkuExceptions);
        }

        /// <summary>
        /// Moves the selected row to DeletedSkuLevelExceptionList, so the database delete waits for
        /// SaveChanges. The row is found by equal Sku, Stores and FuturePriceAction, and the first
        /// row in the list that matches is the one moved.
        /// </summary>
        public void DeleteSelectedSku(object row)
        {
            if (DeletedSkuLevelExceptionList == null)
            {
                DeletedSkuLevelExceptionList = new();
            }

            if (SelectedSkuLevelException != null)
            {
                // Move the selected SKU to the deleted list.
                var skuToRemove = (SkuLevelExceptionList ?? new ObservableCollection<SkuLevelExceptionViewModel>()).Where(x => x.Sku == SelectedSkuLevelException.Sku && x.Stores == SelectedSkuLevelException.Stores && x.FuturePriceAction == SelectedSkuLevelException.FuturePriceAction).FirstOrDefault();
                if (skuToRemove != null)
                {
                    DeletedSkuLevelExceptionList?.Add(skuToRemove);
                    SkuLevelExceptionList?.Remove(skuToRemove);
                    RefreshSaveAvailability();
                }


                // Then select the replacement item in the filtered list.
                IsBusy = true;
                BusyMessage = "Deleting Sku Level Exception...";
                try
                {
                    var filteredList = FilteredSkuLevelExceptionList;
                    if (filteredList == null)
                    {
                        SelectedSkuLevelException = null;
                    }
                    else
                    {
                        // After removal, the row that slides into the removed index is selected.
                        // When the removed row was first or last, or was not in the filtered list,
                        // the first remaining row is selected instead. Indexing an empty list
                        // throws, and the catch turns that into a cleared selection.
                        var selectedIndex = filteredList.IndexOf(SelectedSkuLevelException);
                        filteredList.Remove(SelectedSkuLevelException);

                        if (selectedIndex > 0 && selectedIndex < filteredList.Count && filteredList.Count > 0)
                        {
                            SelectedSkuLevelException = filteredList[selectedIndex];
                        }
                        else
                        {
                            SelectedSkuLevelException = filteredList[0];
                        }
                    }
                }
                catch (Exception ex)
                {
                    SelectedSkuLevelException = null;
                }
                finally
                {
                    IsBusy = false;
                }

                RaisePropertiesChanged(nameof(FilteredSkuLevelExceptionList), nameof(IsDirty));
            }
        }

        public void DeleteSkuLevelExceptions()
        {
            // Only inactive rows visible under the current filters are candidates. An empty
            // candidate list gets an information message instead of a confirmation.
            var skuExceptionsToRemove = (FilteredSkuLevelExceptionList ?? new ObservableCollection<SkuLevelExceptionViewModel>()).Where(x => x.Active == false).ToList();

            if (skuExceptionsToRemove.Count == 0)
            {
                var builder = new StringBuilder();
                builder.AppendLine("Nothing to Delete!");
                builder.AppendLine(string.Empty);
                builder.AppendLine("Remember!  Only Inactive Skus can be deleted.");
                MessageBoxService.ShowMessage(builder.ToString(), "Delete Sku Exceptions", MessageButton.OK, MessageIcon.Information);
            }
            else if (MessageBoxService.ShowMessage($"Are you sure you want to remove {skuExceptionsToRemove.Count} Sku Level Exceptions?", "Confirm Delete", MessageButton.YesNo, MessageIcon.Question) == MessageResult.Yes)
            {
                if (DeletedSkuLevelExceptionList == null)
                {
                    DeletedSkuLevelExceptionList = new();
                }

                foreach (var skuToRemove in skuExceptionsToRemove.ToList())
                {
                    // Remove the Sku from the list.
                    var linkedSkuToRemove = (SkuLevelExceptionList ?? new ObservableCollection<SkuLevelExceptionViewModel>()).Where(x => x.Sku == skuToRemove.Sku && x.Stores == skuToRemove.Stores && x.FuturePriceAction == skuToRemove.FuturePriceAction).FirstOrDefault();

                    if (linkedSkuToRemove != null)
                    {
                        DeletedSkuLevelExceptionList.Add(linkedSkuToRemove);
                        SkuLevelExceptionList?.Remove(linkedSkuToRemove);

                        try
                        {
                            var filteredList = FilteredSkuLevelExceptionList;
                            var selectedIndex = -1;

                            if (filteredList != null)
                            {
                                // Same reselection rule as DeleteSelectedSku: the next row at the
                                // removed index, otherwise the first remaining row, otherwise
                                // nothing.
                                selectedIndex = filteredList.IndexOf(skuToRemove);
                                filteredList.Remove(skuToRemove);
                            }

                            if (filteredList != null && selectedIndex > 0 && selectedIndex < filteredList.Count && filteredList.Count > 0)
                            {
                                SelectedSkuLevelException = filteredList[selectedIndex];
                            }
                            else
                            {
                                SelectedSkuLevelException = filteredList != null && filteredList.Count > 0 ? filteredList[0] : null;
                            }
                        }
                        catch (Exception ex)
                        {
                            SelectedSkuLevelException = null;
                        }
                    }
                }


                RaisePropertiesChanged(nameof(FilteredSkuLevelExceptionList), nameof(IsDirty));
            }
        }

        /// <summary>
        /// Removes the three service subscriptions and each listed row's four event handlers, then
        /// disposes each listed row. The row handlers must be removed before Dispose so that later
        /// row events no longer reach this view model.
        /// </summary>
        public void Dispose()
        {
            this._pricingStrategyService.ActiveStrategyChanged -= OnActiveStrategyChanged;
            roundingSchemeService.RoundingSchemeChanged -= OnRoundingSchemeChanged;
            progressService.OnProgressEvent -= OnProgressServiceEventHandler;
            SkuLevelExceptionList?.ToList().ForEach(x =>
            {
                x.OnIsDirty -= SkuLevelExceptionViewModel_OnIsDirty;
                x.OnRoundingEditClick -= SkuLevelExceptionViewModel_OnRoundingEditClick;
                x.OnButtonClicked -= SkuLevelExceptionViewModel_OnButtonClicked;
                x.OnLoadingError -= SkuLevelExceptionViewModel_OnLoadingError;
                x.Dispose();
            });
        }

        /// <summary>
        /// Writes the active strategy's stored rows, not the in-memory edits, to
        /// SKUExceptions_Export.xlsx: a header row with one exception per row below it. Apostrophes
        /// and line breaks are removed from every value. An existing file with the same name is
        /// deleted first, and any failure shows the exception message.
        /// </summary>
        public void ExportToExcel()
        {

            try
            {
                using (Workbook workbook = new())
                {
                    // Create a new Worksheet loaded with Active Strategy Header Rows
                    List<string[]> spreadsheetHeaders = new()
                        {
                            new string[] { "StrategyName", "SKU", "RuleText", "ID", "Description" }
                        };

                    Worksheet spreadsheetWorksheet = workbook.Worksheets[0];
                    spreadsheetWorksheet.Import(spreadsheetHeaders, 1, 1);

                    // Append Active Strategy Table Rows to the Spreadsheet beginning in column 1
                    var skuExceptionList = (databaseService.Query<SkuLevelException>("SELECT * FROM SkuExceptions WHERE StrategyName=@StrategyName AND StoreNumber <> 'DUPLICATE' ORDER BY SKU, StoreNumber", new { StrategyName = ActiveStrategyName }) ?? new List<SkuLevelException>()).ToList();
                    var spreadsheetData = new List<object[]>();
                    foreach (var skuException in skuExceptionList)
                    {

                        string[] row = new string[]
                        {
                                skuException.StrategyName == null? string.Empty:skuException.StrategyName.ToString().Replace("'",string.Empty).Replace(Environment.NewLine, string.Empty),
                                skuException.Sku == null? string.Empty : skuException.Sku.ToString().Replace("'",string.Empty).Replace(Environment.NewLine, string.Empty),
                                skuException.RuleText == null? string.Empty : skuException.RuleText.ToString().Replace("'",string.Empty).Replace(Environment.NewLine, string.Empty),
                                skuException.ID.ToString().Replace("'",string.Empty).Replace(Environment.NewLine, string.Empty),
                                skuException.Description == null? string.Empty : skuException.Description.ToString().Replace("'",string.Empty).Replace(Environment.NewLine, string.Empty)
                        };
                        spreadsheetData.Add(row);
                    }

                    // Data is imported one row below the header row and in the same column, so the
                    // values line up under the headers.
                    spreadsheetWorksheet.Import(spreadsheetData, 2, 1);

                    // Save the current worksheet to SkuLevelExceptions/SKUExceptions_Export.xlsx in the AlveTro subfolder.
                    string directory = applicationSettingsService.GetFenteBexubPath("SkuLevelExceptions");
                    string filename = "SKUExceptions_Export.xlsx";
                    string fileWithPath = Path.Combine(directory, filename);
                    if (File.Exists(fileWithPath))
                    {
                        File.Delete(fileWithPath);
                    }

                    workbook.SaveDocument(fileWithPath);

                    if (string.IsNullOrEmpty(fileWithPath))
                    {
                        MessageBoxService.ShowMessage("Export to Excel FAILED!", "Export ERROR", MessageButton.OK, MessageIcon.Warning);
                    }
                    else if (Type.GetTypeFromProgID("Excel.Application") != null)
                    {
                        StringBuilder builder = new();
                        builder.AppendLine($"Exported {skuExceptionList.Count} Sku Level Exceptions to Microsoft Excel File");
                        builder.AppendLine($"{fileWithPath}.");
                        builder.AppendLine(string.Empty);
                        builder.AppendLine("Would you like to open this file in Excel?");
                        var result = MessageBoxService.ShowMessage(builder.ToString(), "Exported to Excel", MessageButton.YesNo, MessageIcon.Information);

                        if (result == MessageResult.Yes)
                        {
                            // UseShellExecute lets the shell open the file with the application
                            // associated with .xlsx.
                            Process.Start(new ProcessStartInfo(fileWithPath) { UseShellExecute = true });
                        }
                    }
                    else
                    {
                        MessageBoxService.ShowMessage("Exported to Excel " + fileWithPath, "Exported", MessageButton.OK, MessageIcon.Information);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBoxService.ShowMessage("Exported to Excel Filed: \n" + ex.Message, "Exported", MessageButton.OK, MessageIcon.Error);
            }
        }

        /// <summary>
        /// Records whether a strategy run is in progress, which turns off description repair and
        /// the rule rewrites during the load and, before the view is loaded, the splash output. It
        /// reloads only when the active strategy differs from LoadedStrategy, clearing the list
        /// first so the grid empties while the load runs.
        /// </summary>
        public async Task LoadSkuLevelExceptionsForStrategyAsync(bool executingStrategy = false)
        {
            ExecutingStrategy = executingStrategy;
            if (ActiveStrategyName == LoadedStrategy)
            {
                return; // Already loaded for this strategy.
            }
            else
            {
                SkuLevelExceptionList = null;
                await LoadSkuLevelExceptionsAsync();
            }
        }

        /// <summary>
        /// Synchronous reader of distinct strategy names from GlobalFileConfig that leaves out the
        /// SKUCOUNTS entry. Errors are logged and leave StrategyList as it was.
        /// </summary>
        public void LoadStrategyNames()
        {
            try
            {
                var configList = (databaseService.Query<string>(
                    "SELECT DISTINCT [Name] FROM GlobalFileConfig WHERE Section = 'STRATEGIES' and [Name] <> 'SKUCOUNTS';", null, 600, false) ?? new List<string>()).ToList();
                StrategyList = new(configList);
                RaisePropertyChanged(nameof(ActiveStrategyName));
            }
            catch (Exception ex)
            {
                logger.LogError(ex, ex.Message);
            }
        }
        /// <summary>
        /// Same result as LoadStrategyNames, read through globalFileConfigService instead, with
        /// duplicates removed and SKUCOUNTS excluded afterwards.
        /// </summary>
        public async Task LoadStrategyNamesAsync()
        {
            try
            {
                var configList = await globalFileConfigService.GetNameListForSectionAsync(GlobalFilesSection.STRATEGIES.ToString(), 0); StrategyList = new(configList.Distinct().Where(x => x != "SKUCOUNTS"));
            }
            catch (Exception ex)
            {
                logger.LogError(ex, ex.Message);
            }
        }
        /// <summary>
        /// Builds one step view model for each name that has a STRATEGIES config row with that Key,
        /// numbering steps 1, 2, 3 in build order. A name without a row is skipped and uses up no
        /// number. On error, the failure is logged and the steps built so far are returned.
        /// </summary>
        public async Task<List<StrategyStepViewModel>> LoadStrategySteps(List<string> stepNames)
        {
            var strategyStepVMs = new List<StrategyStepViewModel>();
            try
            {
                foreach (var stepName in stepNames)
                {
                    var strategyStepCfg = databaseService.Find<GlobalFileConfig>(x => x.Where($"Section = 'STRATEGIES' and Name <> 'SKUCOUNTS' and [Key] = @StepName").WithParameters(new { StepName = stepName })).FirstOrDefault();
                    if (strategyStepCfg != null)
                    {
                        // The position passed is the number of steps already built plus one, so
                        // positions stay consecutive even when names are skipped.
                        var strategyStep = stepService.BuildStrategyStepModel(strategyStepCfg, strategyStepVMs.Count + 1, 0, Common.Enums.StrategyStepType.Any);
                        var stepVM = strategyStepViewModelFromModelDelegate.Invoke(strategyStep);
                        strategyStepVMs.Add(stepVM);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, ex.Message);
            }
            return strategyStepVMs;
        }
        /// <summary>
        /// Runs on a close request. The save prompt can cancel the close or save first. After that,
        /// the unrunnable-exception warning can still keep the document open, even right after a
        /// successful save.
        /// </summary>
        public void OnClose(CancelEventArgs e)
        {
            if (IsDirty)
            {
                var result = SaveChangesDialog();
                if (result == MessageResult.Cancel)
                {
                    e.Cancel = true;
                    return;
                }
                else if (result == MessageResult.Yes)
                {
                    SaveChanges();
                }
            }

            if (!ConfirmCloseWithExceptionsThatCannotPrice())
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Warns on close about active SKU exceptions that carry no price level and will be skipped
        /// when the strategy runs.
        /// </summary>
        private bool ConfirmCloseWithExceptionsThatCannotPrice()
        {
            // With no rows loaded there is nothing to warn about, so closing goes ahead.
            if (SkuLevelExceptionList == null)
            {
                return true;
            }

            var unrunnable = SkuLevelExceptionList
                .Where(x => x.Active && !Common.Helper.MissingPriceLevelDetector.CarriesPriceLevel(x.GetInstructions()))
                .Select(x => x.Sku + " — " + Common.Helper.MissingPriceLevelDetector.ExplainMissingLevel(x.FuturePricePanel?.SelectedFuturePriceLevel.ToString()))
                .ToList();

            // Closing goes ahead without a prompt when no active row lacks a price level, or when
            // no message service is available.
            if (unrunnable.Count == 0 || MessageBoxService == null)
            {
                return true;
            }

            StringBuilder builder = new();
            builder.AppendLine(unrunnable.Count == 1
                ? "1 active SKU exception will not price anything:\n"
                : $"{unrunnable.Count} active SKU exceptions will not price anything:\n");

            // At most 15 offending SKUs are listed. For example, 20 rows give 15 lines followed by
            // '...and 5 more.'
            foreach (var line in unrunnable.Take(15))
            {
                builder.AppendLine($"   • {line}");
            }

            if (unrunnable.Count > 15)
            {
                builder.AppendLine($"   ...and {unrunnable.Count - 15} more.");
            }

            builder.AppendLine();
            builder.AppendLine(unrunnable.Count == 1
                ? "It will be skipped when the strategy runs."
                : "They will be skipped when the strategy runs.");
            builder.AppendLine();
            builder.AppendLine("Close anyway?\n\nNo — stay here and fix them");

            // Yes allows the close, and No keeps the document open so the rows can be fixed.
            return MessageBoxService.ShowMessage(builder.ToString(), "SKU Exceptions That Will Not Price", MessageButton.YesNo, MessageIcon.Warning) == MessageResult.Yes;
        }

        /// <summary>
        /// Nothing to release here. Event unhooking happens in Dispose.
        /// </summary>
        public void OnDestroy()
        {
        }

        /// <summary>
        /// Candidates are rows visible under the current filters whose Description equals 'Not in
        /// Database' in any case, whether active or not; the load also flags such rows with
        /// HasError. Confirmed rows go to the deleted list and leave both lists, and then the first
        /// remaining visible row is selected.
        /// </summary>
        public void RemoveNotInDatabase()
        {
            var skuExceptionsToRemove = (FilteredSkuLevelExceptionList ?? new ObservableCollection<SkuLevelExceptionViewModel>())
                .Where(x => x.Description.Equals("Not in Database", StringComparison.OrdinalIgnoreCase)).ToList();


            if (skuExceptionsToRemove.Count == 0)
            {
                var builder = new StringBuilder();
                builder.AppendLine("Nothing to Delete!");
                builder.AppendLine(string.Empty);
                builder.AppendLine("Remember!  Only Inactive Skus can be deleted.");
                MessageBoxService.ShowMessage(builder.ToString(), "Delete Sku Exceptions", MessageButton.OK, MessageIcon.Information);
            }
            else if (MessageBoxService.ShowMessage($"Are you sure you want to remove {skuExceptionsToRemove.Count} Sku Level Exceptions?", "Confirm Delete", MessageButton.YesNo, MessageIcon.Question) == MessageResult.Yes)
            {
                if (DeletedSkuLevelExceptionList == null)
                {
                    DeletedSkuLevelExceptionList = new ObservableCollection<SkuLevelExceptionViewModel>();
                }

                foreach (var skuToRemove in skuExceptionsToRemove.ToList())
                {
                    // Rows are matched on Sku, Stores and FuturePriceAction, the same key the
                    // other delete paths use.
                    var linkedSkuToRemove = (SkuLevelExceptionList ?? new ObservableCollection<SkuLevelExceptionViewModel>()).Where(x => x.Sku == skuToRemove.Sku && x.Stores == skuToRemove.Stores && x.FuturePriceAction == skuToRemove.FuturePriceAction).FirstOrDefault();
                    if (linkedSkuToRemove != null)
                    {
                        DeletedSkuLevelExceptionList.Add(linkedSkuToRemove);
                        SkuLevelExceptionList?.Remove(linkedSkuToRemove);

                        try
                        {
                            FilteredSkuLevelExceptionList?.Remove(linkedSkuToRemove);
                        }
                        catch (Exception ex)
                        {
                            logger.LogError(ex, ex.Message);
                        }
                    }
                }
                try
                {

                    if (FilteredSkuLevelExceptionList?.Count > 0)
                    {
                        SelectedSkuLevelException = FilteredSkuLevelExceptionList[0];
                    }
                    else
                    {
                        SelectedSkuLevelException = null;
                    }
                }
                catch (Exception ex)
                {
                    SelectedSkuLevelException = null;
                }
                RaisePropertiesChanged(nameof(FilteredSkuLevelExceptionList), nameof(IsDirty));
            }
        }

        /// <summary>
        /// Shows the rounding scheme editor modally with this view model as its parent and disposes
        /// the editor after the dialog closes. Each row's OnRoundingEditClick also leads here.
        /// Errors are logged, not shown.
        /// </summary>
        public void RoundingEdit()
        {
            try
            {
                var viewModel = DI.Get<RoundingEditViewModel>();
                viewModel.SetParentViewModel(this);
                DialogService_RoundingEdit.ShowDialog(dialogCommands: [], title: "Rounding Schemes", viewModel);
                viewModel.SetParentViewModel(this);
                viewModel.Dispose();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, ex.Message);
            }
        }

        /// <summary>
        /// Checks the changed rows that are active, or new with an ID below zero (as from
        /// CreateNew) even when inactive. It returns true when no such row lacks a price level,
        /// when no message service exists, or when the user answers Yes. Every offending SKU is
        /// listed, with no 15-line limit.
        /// </summary>
        private bool ConfirmSaveOfExceptionsWithNoPriceLevel(List<SkuLevelExceptionViewModel> changedExceptions)
        {
            // Warn-and-proceed, not a hard block.

            var noPriceLevel = changedExceptions
                .Where(x => (x.Active || x.ID < 0) && !Common.Helper.MissingPriceLevelDetector.CarriesPriceLevel(x.GetInstructions()))
                .Select(x => x.Sku + " — " + Common.Helper.MissingPriceLevelDetector.ExplainMissingLevel(x.FuturePricePanel?.SelectedFuturePriceLevel.ToString()))
                .ToList();

            if (noPriceLevel.Count == 0 || MessageBoxService == null)
            {
                return true;
            }

            // Each offending SKU goes on its own bulleted line. For SKUs A and B the body reads '
            // • A — reason' followed by '   • B — reason'.
            var skus = string.Join("\n   • ", noPriceLevel);
            var willOrWill = noPriceLevel.Count == 1 ? "This SKU exception has" : "These SKU exceptions have";
            var thisOrThese = noPriceLevel.Count == 1 ? "It will be skipped" : "They will be skipped";

            return MessageBoxService.ShowMessage(
                $"{willOrWill} nothing to price from:\n\n   • {skus}\n\n{thisOrThese} when the strategy runs, so nothing will be priced.\n\n" +
                "Save anyway?",
                "SKU Exception Has No Price Level",
                MessageButton.YesNo,
                MessageIcon.Warning) == MessageResult.Yes;
        }

        /// <summary>
        /// Main-table cost range per SKU, ignoring $0 costs.
        /// </summary>
        private Dictionary<string, (decimal Low, decimal High)> GetCostsForSkus(List<string> skus)
        {
            var costs = new Dictionary<string, (decimal Low, decimal High)>();
            if (skus.Count == 0 || MainTableNamesToSearch == null || MainTableNamesToSearch.Count == 0)
            {
                return costs;
            }

            try
            {
                var skuList = string.Join(",", skus.Select(x => "'" + x.Replace("'", "''") + "'"));
                // Each main table contributes SKU and StoreCost, with Cost used where StoreCost is
                // zero or null. For example, StoreCost 0 with Cost 2.50 yields 2.50, and StoreCost
                // 3.00 yields 3.00.
                var union = string.Join("\nUNION ALL\n", MainTableNamesToSearch.Select(table =>
                    "SELECT SKU, COALESCE(NULLIF(StoreCost, 0), Cost) AS Cost FROM [" + table + "] WHERE SKU IN (" + skuList + ")"));

                // Rows with a cost of zero or less are dropped before grouping. Taking the two
                // examples above as rows of one SKU across tables gives Low 2.50 and High 3.00.
                var ranges = databaseService.Query<SkuCostRange>(
                    "SELECT SKU, MIN(Cost) AS Low, MAX(Cost) AS High FROM (\n" + union + "\n) c WHERE Cost > 0 GROUP BY SKU") ?? new List<SkuCostRange>();

                foreach (var range in ranges)
                {
                    if (!string.IsNullOrEmpty(range.Sku))
                    {
                        // A SKU returned twice overwrites its earlier entry, and blank SKUs are
                        // ignored.
                        costs[range.Sku] = (range.Low, range.High);
                    }
                }
            }
            catch (Exception ex)
            {
                // Best-effort: without costs the check falls back to rule shape alone.
                logger.LogWarning(ex, "Could not read costs for {Count} SKU exception(s); the below-cost warning will fall back to rule shape alone", skus.Count);
            }

            return costs;
        }

        /// <summary>
        /// Holds one row of the grouped cost query. Its property names match the query's column
        /// aliases SKU, Low and High.
        /// </summary>
        private sealed class SkuCostRange
        {
            public string Sku { get; set; } = string.Empty;
            public decimal Low { get; set; }
            public decimal High { get; set; }
        }
        /// <summary>
        /// Checks the changed rows that are active or new. It returns true when none prices below
        /// cost, when there is no message service, or when the user answers Yes.
        /// </summary>
        private bool ConfirmSaveOfBelowCostExceptions(List<SkuLevelExceptionViewModel> changedExceptions)
        {
            var priced = changedExceptions.Where(x => x.Active || x.ID < 0).ToList();
            if (priced.Count == 0 || MessageBoxService == null)
            {
                return true;
            }

            // Costs are fetched once for the distinct non-empty SKUs rather than once per row.
            var costsBySku = GetCostsForSkus(priced.Select(x => x.Sku).Where(x => !string.IsNullOrEmpty(x)).Distinct().ToList());
            var belowCost = new List<string>();
            foreach (var exception in priced)
            {
                var hasCost = costsBySku.TryGetValue(exception.Sku ?? string.Empty, out var costRange);
                var ruleText = exception.GetInstructions();
                // The rule is first tested against the lowest cost, or against no cost when the
                // SKU has none. Only if that finds nothing, and the costs differ, is it tested
                // against the highest cost. For example, with costs 2.00 to 3.00, a rule that
                // passes at 2.00 but is flagged at 3.00 is reported as below cost in some stores.
                var reason = Common.Helper.BelowCostPriceDetector.DescribeBelowCostRule(ruleText, hasCost ? costRange.Low : (decimal?)null)
                    // The rule is not below the lowest cost but can be below cost in the stores
                    // with the highest cost.
                    ?? (hasCost && costRange.High > costRange.Low && Common.Helper.BelowCostPriceDetector.DescribeBelowCostRule(ruleText, costRange.High) != null
                        ? $"it is below cost in some stores (cost {costRange.Low:C2}–{costRange.High:C2})"
                        : null);
                if (reason != null)
                {
                    belowCost.Add($"{exception.Sku} — {reason}");
                }
            }

            if (belowCost.Count == 0)
            {
                return true;
            }

            StringBuilder builder = new();
            builder.AppendLine(belowCost.Count == 1
                ? "This SKU exception prices below cost:\n"
                : $"These {belowCost.Count} SKU exceptions price below cost:\n");

            // Lists at most 15 SKUs, as the close warning does, and summarizes the rest in one
            // line.
            foreach (var line in belowCost.Take(15))
            {
                builder.AppendLine($"   • {line}");
            }

            if (belowCost.Count > 15)
            {
                builder.AppendLine($"   ...and {belowCost.Count - 15} more.");
            }

            builder.AppendLine();
            builder.AppendLine(belowCost.Count == 1
                ? "It will be applied as written when the strategy runs, at a negative margin."
                : "They will be applied as written when the strategy runs, at a negative margin.");
            builder.AppendLine();
            builder.AppendLine("Save anyway?");

            return MessageBoxService.ShowMessage(builder.ToString(), "SKU Exception Prices Below Cost", MessageButton.YesNo, MessageIcon.Warning) == MessageResult.Yes;
        }

        /// <summary>
        /// Writes every dirty row and then every pending deletion. It returns without writing
        /// anything when either warning is declined. Any exception is logged and leaves the
        /// remaining work undone.
        /// </summary>
        public void SaveChanges()
        {
            try
            {
                List<string> skuErrors = new();
                if (SkuLevelExceptionList != null)
                {
                    var skuExceptionsToChange = SkuLevelExceptionList.Where(x => x.IsDirty).ToList();

                    if (!ConfirmSaveOfExceptionsWithNoPriceLevel(skuExceptionsToChange))
                    {
                        return;
                    }

                    if (!ConfirmSaveOfBelowCostExceptions(skuExceptionsToChange))
                    {
                        return;
                    }

                    foreach (var sku in skuExceptionsToChange)
                    {
                        // A new inactive row prompts whether to activate it. Only Yes changes it;
                        // No and Cancel both still save the row as inactive.
                        if (sku.ID < 0 && !sku.Active)
                        {
                            var msg2 = $"Would you like to make the new Sku Level Exception\nActive for Sku: {sku.Sku}?";
                            if (MessageBoxService?.ShowMessage(msg2, "Activate Sku Level Exception", MessageButton.YesNoCancel, MessageIcon.Question) == MessageResult.Yes)
                            {
                                sku.Active = true;
                            }
                        }
                        var update = new SavedSelectionUIModel();
                        update.AddFuturePriceDetails(sku.FuturePricePanel);
                        update.roundingScheme = roundingSchemeService.ActiveSchemeName;

                        var instructions = sku.GetInstructions();
                        int rowsAffected;
                        // ID > 0 is an existing row to update; any other ID, including the -1 set
                        // by CreateNew, inserts a new '~' row and takes that row's new ID.
                        if (sku.ID > 0)
                        {
                            // An update also sets StoreNumber to '~', the marker the loader uses
                            // for rows it builds directly.
                            string skuText = "UPDATE [SkuExceptions] SET RuleText = @RuleText, Active = @Active, StoreNumber='~' WHERE ID = @ID";
                            rowsAffected = databaseService.Execute(skuText, new { RuleText = instructions, Active = sku.Active, ID = sku.ID }, null, 300, null);
                        }
                        else
                        {
                            // SCOPE_IDENTITY returns the ID generated by this insert. It is
                            // written back to the row so that the next save updates the row
                            // instead of inserting it again.
                            string newSkuText = "INSERT INTO [SkuExceptions] ([StrategyName], [SKU], [StoreNumber], [Active], [RuleText], [Description]) VALUES (@ActiveStrategy, @Sku, '~', @Active, @RuleText, @Description); SELECT CAST(SCOPE_IDENTITY() AS int);";
                            int newId = databaseService.ExecuteScalar<int>(newSkuText, new { ActiveStrategy = ActiveStrategyName, Sku = sku.Sku, Active = sku.Active, RuleText = instructions, Description = sku.Description });
                            if (newId > 0)
                            {
                                sku.ID = newId;
                            }
                            // An insert that returned an ID counts as one affected row. Otherwise
                            // the result is -1, so the SKU is added to skuErrors.
                            rowsAffected = newId > 0 ? 1 : -1;
                        }

                        if (rowsAffected <= 0)
                        {
                            // No row matched. For an existing exception that is a real failure (e.g. the ID
                            // no longer resolves) — never report success while leaving it dirty.
                            skuErrors.Add(sku.Sku);
                        }
                        else
                        {
                            // Resets the row's baseline, so the row stops reporting IsDirty.
                            sku.UpdateOriginalValuesAfterSave();
                        }
                    }

                    if (skuErrors.Count > 0)
                    {
                        MessageBoxService?.ShowMessage(
                            $"The following Sku Level Exceptions could not be saved:\n{string.Join(", ", skuErrors)}\n\nThey remain marked as changed. Please try saving again.",
                            "Save Failed",
                            MessageButton.OK,
                            MessageIcon.Error);
                        logger.LogError("SaveChanges: {Count} SKU exception(s) failed to persist: {Skus}", skuErrors.Count, string.Join(",", skuErrors));
                    }
                }

                if (DeletedSkuLevelExceptionList != null)
                {
                    // Only rows with a database ID are deleted. Rows that were created and deleted
                    // before any save simply drop out when the list is cleared.
                    var existingDeletedExceptions = DeletedSkuLevelExceptionList.Where(x => x.ID > 0).Select(x => x.ID).ToList();

                    foreach (var deletedException in existingDeletedExceptions)
                    {
                        string skuText = $"DELETE FROM [SkuExceptions] WHERE ID = {deletedException}";
                        databaseService.Execute(skuText);
                    }
                    DeletedSkuLevelExceptionList.Clear();
                }

                // Requests a backup after every save attempt that reaches this line, including one
                // with failed rows. It is skipped when no backup service was injected.
                autoStrategyBackupService?.TriggerBackup("sku-exceptions");

                // Cleared only when every change actually persisted — never paired with an error popup.
                IsDirty = skuErrors.Count > 0;

                // Re-queries the Save command's availability and the unassigned count, since both
                // depend on what was just written.
                RefreshSaveAvailability();
                RefreshUnassignedState();

                if (SkuLevelExceptionTypeSelectedIndex != 0 || SkuLevelExceptionStatusSelectedIndex == 3 || SkuLevelExceptionStatusSelectedIndex == 4)
                {
                    // If a Type filter, or the in error / unrunnable Status filter, is active, refresh the list so this is updated.
                    filteredSkuLevelExceptionList = null;
                    RaisePropertiesChanged(nameof(FilteredSkuLevelExceptionList));
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, ex.Message);
            }
        }
        /// <summary>
        /// Drives the Resolve Unassigned commands. It is recomputed by RefreshUnassignedState after
        /// loads, saves, activation changes and each resolve action.
        /// </summary>
        public virtual bool HasUnassigned { get; set; }

        /// <summary>
        /// Active rows whose rule text can never produce a run-time price.
        /// </summary>
        private List<SkuLevelExceptionViewModel> GetUnassignedExceptions()
        {
            // Works on the full list rather than the filtered view, so the count covers rows
            // hidden by filters as well.
            return (SkuLevelExceptionList ?? new ObservableCollection<SkuLevelExceptionViewModel>())
                .Where(x => x.Active &&
                    Common.Helper.MissingPriceLevelDetector.DescribeUnrunnableRule(x.GetInstructions()) != null)
                .ToList();
        }

        /// <summary>
        /// Updates the flag and the header together. For example, 1234 unassigned rows show as
        /// 'Resolve Unassigned (1,234)' under an English culture, since N0 formats for the current
        /// culture.
        /// </summary>
        private void RefreshUnassignedState()
        {
            var count = GetUnassignedExceptions().Count;
            HasUnassigned = count > 0;
            ResolveUnassignedHeader = $"Resolve Unassigned ({count:N0})";
        }

        /// <summary>
        /// Deletes every unassigned exception. Removal goes through the same
        /// DeletedSkuLevelExceptionList bookkeeping as the grid's Delete Inactive command, so the
        /// database row is removed only when Save Changes is clicked.
        /// </summary>
        public void ResolveUnassignedDeleteAll()
        {
            var unassigned = GetUnassignedExceptions();
            if (unassigned.Count == 0)
            {
                // Nothing to resolve, but the header is still refreshed in case it was stale.
                RefreshUnassignedState();
                return;
            }

            if (MessageBoxService.ShowMessage(
                    $"Delete {unassigned.Count:N0} unassigned Sku Level Exception(s)?\n\n" +
                    "These exceptions have no price level, so they never price anything.\n\n" +
                    "The deletions are applied when you Save Changes.",
                    "Resolve Unassigned — Delete All", MessageButton.YesNo, MessageIcon.Question) != MessageResult.Yes)
            {
                return;
            }

            // Rows move straight to the deleted list whether or not they have a database ID;
            // SaveChanges later deletes only those that do.
            DeletedSkuLevelExceptionList ??= new ObservableCollection<SkuLevelExceptionViewModel>();
            foreach (var skuException in unassigned)
            {
                DeletedSkuLevelExceptionList.Add(skuException);
                SkuLevelExceptionList?.Remove(skuException);
            }

            // The cache field is cleared directly, and the notification makes the grid rebuild the
            // filtered view.
            filteredSkuLevelExceptionList = null;
            RaisePropertiesChanged(nameof(FilteredSkuLevelExceptionList), nameof(IsDirty));
            RefreshUnassignedState();
        }

        /// <summary>
        /// The alternative to deleting: keep each exception in the list but turn it off, which removes
        /// it from the pre-flight warning. Idempotent - already-inactive rows are never in the list.
        /// </summary>
        public void ResolveUnassignedInactivateAll()
        {
            var unassigned = GetUnassignedExceptions();
            if (unassigned.Count == 0)
            {
                RefreshUnassignedState();
                return;
            }

            if (MessageBoxService.ShowMessage(
                    $"Inactivate {unassigned.Count:N0} unassigned Sku Level Exception(s)?\n\n" +
                    "These exceptions have no price level, so they never price anything. " +
                    "Inactivating them keeps them in the list but removes them from the strategy pre-flight warning.\n\n" +
                    "The changes are applied when you Save Changes.",
                    "Resolve Unassigned — Inactivate All", MessageButton.YesNo, MessageIcon.Question) != MessageResult.Yes)
            {
                return;
            }

            // Setting Active on each row marks it dirty through the row's own logic, so
            // SaveChanges picks these rows up.
            foreach (var skuException in unassigned)
            {
                skuException.Active = false;
            }

            filteredSkuLevelExceptionList = null;
            RaisePropertiesChanged(nameof(FilteredSkuLevelExceptionList), nameof(IsDirty));
            RefreshUnassignedState();
        }

        /// <summary>
        /// Picks one bulk-assignable Future Price level and sets it on every unassigned exception.
        /// </summary>
        public void ResolveUnassignedAssignLevel()
        {
            var unassigned = GetUnassignedExceptions();
            if (unassigned.Count == 0)
            {
                RefreshUnassignedState();
                return;
            }

            // Only levels that BulkAssignableLevelPolicy accepts are offered. If there are none,
            // the method returns without any message.
            var bulkAssignableLevels = priceLevelListService.GetFuturePriceSetToLevelList()
                .Where(x => Common.Helper.BulkAssignableLevelPolicy.IsBulkAssignable(x.PriceLevelEnum))
                .ToList();
            if (bulkAssignableLevels.Count == 0)
            {
                return;
            }

            var priceLevelSelectViewModel = PriceLevelSelectViewModel.Create(bulkAssignableLevels);
            priceLevelSelectViewModel.SetParentViewModel(this);

            // The Assign command's action does nothing. Its can-execute test keeps the button
            // disabled until a level is chosen, and ShowDialog returns whichever command was
            // clicked.
            var assignCommand = new UICommand { Caption = "Assign", IsCancel = false, IsDefault = true, Command = new DelegateCommand<CancelEventArgs>((x) => { }, (x) => priceLevelSelectViewModel.PriceLevelSelectedIndex >= 0) };
            var cancelCommand = new UICommand { Id = MessageBoxResult.Cancel, Caption = "Cancel", IsCancel = true, IsDefault = false };

            if (DialogService_PriceLevelSelectView.ShowDialog([assignCommand, cancelCommand], $"Assign Price Level to {unassigned.Count:N0} Unassigned Exception(s)", priceLevelSelectViewModel) != assignCommand
                || priceLevelSelectViewModel.PriceLevelSelected == null)
            {
                return;
            }

            var chosenLevel = priceLevelSelectViewModel.PriceLevelSelected.PriceLevelEnum;
            var assigned = 0;
            foreach (var skuException in unassigned)
            {
                var panel = skuException.FuturePricePanel;
                // Each row is given the chosen level from its own PriceLevelList, matched by enum.
                // Rows whose list lacks that level are left unchanged and are not counted, so with
                // 5 unassigned rows of which 4 offer the level, the message reports 4.
                var match = panel.PriceLevelList.FirstOrDefault(x => x.PriceLevelEnum == chosenLevel);
                if (match != null)
                {
                    // Setting the panel's selected index is what changes the row's instructions
                    // and dirty state.
                    panel.FuturePriceSetToSelectedIndex = panel.PriceLevelList.IndexOf(match);
                    assigned++;
                }
            }

            filteredSkuLevelExceptionList = null;
            RaisePropertiesChanged(nameof(FilteredSkuLevelExceptionList), nameof(IsDirty));
            RefreshUnassignedState();

            MessageBoxService.ShowMessage(
                $"{assigned:N0} exception(s) set to {priceLevelSelectViewModel.PriceLevelSelected.DisplayText}.\n\n" +
                "Click Save Changes to apply.",
                "Resolve Unassigned", MessageButton.OK, MessageIcon.Information);
        }
        /// <summary>
        /// Makes the chosen scheme the active one through the shared service, then marks each
        /// active row whose own selected scheme differs as dirty, so a save rewrites it. Inactive
        /// rows are not touched. Cancelling the dialog changes nothing.
        /// </summary>
        public async Task SetRounding()
        {
            var viewModel = RoundingSelectViewModel.Create(roundingSchemeService.RoundingSchemeNames, "");
            viewModel.SetParentViewModel(this);

            UICommand selectCommand = new() { Caption = "Select", IsCancel = false, IsDefault = true, Command = new DelegateCommand<CancelEventArgs>((x) => { }, (x) => viewModel.SchemeNameSelectedIndex >= 0) };
            UICommand cancelCommand = new() { Id = MessageBoxResult.Cancel, Caption = "Cancel", IsCancel = true, IsDefault = false };

            var result = DialogService_RoundingSelectView.ShowDialog([selectCommand, cancelCommand], "Choose Rounding Scheme", viewModel);

            if (result == selectCommand)
            {
                await roundingSchemeService.SetActiveSchemeNameAsync(viewModel.SchemeNameSelected);
                foreach (var sku in SkuLevelExceptionList?.Where(x => x.Active).ToList() ?? [])
                {
                    if (sku.RoundingSchemeNameSelected != roundingSchemeService.ActiveSchemeName)
                    {
                        // nameof yields "RoundingSchemeNameSelected", which is raised on this view
                        // model, whose property of that name reads the service's active scheme.
                        RaisePropertyChanged(nameof(sku.RoundingSchemeNameSelected));
                        sku.IsDirty = true;
                    }
                }
                RefreshSaveAvailability();
            }
        }
        [Command]
        public async Task ImportSkuLevelExceptions()
        {
            try
            {
                // The check compares names ignoring case, so the active strategy never counts as
                // another strategy here.
                var otherStrategies = _pricingStrategyService.AvailableStrategies
                    .Where(s => !string.Equals(s, ActiveStrategyName, StringComparison.OrdinalIgnoreCase))
                    .ToList();

                if (otherStrategies.Count == 0)
                {
                    MessageBoxService.ShowMessage("No other strategies found in the database.", "Import Sku Level Exceptions", MessageButton.OK, MessageIcon.Information);
                    return;
                }

                var viewModel = StrategySelectViewModel.Create(_pricingStrategyService.AvailableStrategies, ActiveStrategyName);
                viewModel.SetParentViewModel(this);

                UICommand importCommand = new() { Caption = "Import", IsCancel = false, IsDefault = true, Command = new DelegateCommand<CancelEventArgs>((x) => { }, (x) => viewModel.StrategyNameSelectedIndex >= 0) };
                UICommand cancelCommand = new() { Id = MessageBoxResult.Cancel, Caption = "Cancel", IsCancel = true, IsDefault = false };

                var result = DialogService_StrategySelectView.ShowDialog([importCommand, cancelCommand], "Import Sku Level Exceptions from Strategy", viewModel);

                if (result == importCommand)
                {
                    var sourceStrategy = viewModel.StrategyNameSelected;
                    var targetStrategy = ActiveStrategyName;

                    // Copies the source strategy's rows into the active strategy, skipping
                    // 'DUPLICATE' rows and any SKU that already has a row in the target. A SKU
                    // present in the target for even one store is therefore not imported at all,
                    // and store values and rule text are copied unchanged.
                    var insertSql = @"
                    INSERT INTO [SkuExceptions] ([StrategyName], [SKU], [StoreNumber], [Active], [RuleText], [Description])
                    SELECT @TargetStrategy, [SKU], [StoreNumber], [Active], [RuleText], [Description]
                    FROM [SkuExceptions]
                    WHERE [StrategyName] = @SourceStrategy
                      AND [StoreNumber] <> 'DUPLICATE'
                      AND [SKU] NOT IN (
                          SELECT [SKU] FROM [SkuExceptions]
                          WHERE [StrategyName] = @TargetStrategy
                            AND [StoreNumber] <> 'DUPLICATE'
                      )";

                    var rowsInserted = await databaseService.ExecuteAsync(insertSql, new { SourceStrategy = sourceStrategy, TargetStrategy = targetStrategy });

                    MessageBoxService.ShowMessage($"Imported {rowsInserted} Sku Level Exception(s) from '{sourceStrategy}'.\nDuplicate SKUs were skipped.", "Import Complete", MessageButton.OK, MessageIcon.Information);

                    // Clearing LoadedStrategy defeats the already-loaded check, so the inserted
                    // rows are read back. Any unsaved in-memory edits are replaced by the reload.
                    LoadedStrategy = "";
                    SkuLevelExceptionList = null;
                    filteredSkuLevelExceptionList = null;
                    await LoadSkuLevelExceptionsAsync();
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error importing Sku Level Exceptions");
                MessageBoxService.ShowMessage($"Error importing Sku Level Exceptions:\n{ex.Message}", "Import Error", MessageButton.OK, MessageIcon.Error);
            }
        }

        public virtual ObservableCollection<RoundingSchemeModel> RoundingSchemes { get => roundingSchemes ?? (roundingSchemes = new(roundingSchemeService.RoundingSchemes)); }

        public virtual string RoundingSchemeNameSelected => roundingSchemeService.ActiveSchemeName;

        /// <summary>
        /// Normalizes blank StoreNumber values to the 'ALL' all-store marker.
        /// </summary>
        internal static void NormalizeStoreScope(List<SkuLevelException> skuExceptions)
        {
            foreach (var skuException in skuExceptions)
            {
                if (string.IsNullOrWhiteSpace(skuException.StoreNumber))
                {
                    skuException.StoreNumber = AllStoresScope;
                }
            }
        }

        /// <summary>
        /// Reports progress as a whole percent and, once more than 50 rows are done, adds a time
        /// estimate projected from the rate so far. For example, row 100 of 400 after 2000 ms gives
        /// 25 percent, an estimated total of 8000 ms, and about 6000 ms remaining. A total of zero
        /// or less reports nothing.
        /// </summary>
        private void ReportLoadProgress(int index, int total, TimeSpan elapsed)
        {
            if (total <= 0)
            {
                return;
            }

            var fraction = (double)index / total;
            var percent = (int)Math.Floor(fraction * 100);
            var status = $"Loading SKU exception {index:N0} of {total:N0} ({percent}%)";

            if (index > 50 && fraction > 0)
            {
                // Project remaining time from the observed rate so far.
                var estimatedTotalMs = elapsed.TotalMilliseconds / fraction;
                var remainingMs = estimatedTotalMs - elapsed.TotalMilliseconds;
                if (remainingMs > 0)
                {
                    status += "\nAbout " + TimeSpan.FromMilliseconds(remainingMs).ToHumanReadableString() + " remaining";
                }
            }

            progressUpdater.SetSplashScreenProgress(percent, 100);
            progressUpdater.SetSplashScreenState(status, "");
        }

        /// <summary>
        /// Reads the strategy's rows, repairs descriptions, builds view models for rows already
        /// scoped with '~', and then rewrites older rows in the database. It finishes by replacing
        /// SkuLevelExceptionList and refreshing the unassigned state.
        /// </summary>
        private async Task LoadSkuLevelExceptionsAsync()
        {
            // Returns without touching the list when no strategy is active, when this strategy is
            // already loaded, or before InitializeSkuLevelExceptionsModelAsync has set the main
            // table names.
            if (_pricingStrategyService.ActiveStrategyName == null || LoadedStrategy == ActiveStrategyName || MainTableNamesToSearch == null)
            {
                return;
            }
            // The name is captured once, so a strategy change during the awaits below does not mix
            // two strategies in one load.
            string strategyName = ActiveStrategyName;
            var skuLevelExceptions = new List<SkuLevelExceptionViewModel>();

            try
            {
                // The body runs inside the progress updater's splash wrapper. Exceptions propagate
                // out of it to the catch below.
                await progressUpdater.RunWithSplashAsync(async () =>
                {
                    ShowSplashScreen();
                    SetSplashScreenState($"Loading Sku Level Exceptions in {strategyName}");
                    var dbEx = await databaseService.QueryAsync<SkuLevelException>("SELECT * FROM SkuExceptions WHERE StrategyName=@StrategyName AND StoreNumber <> 'DUPLICATE' ORDER BY SKU, StoreNumber", new { StrategyName = strategyName }) ?? new List<SkuLevelException>();
                    // The in-memory order, by StoreNumber and then HasRoundingScheme, is the order
                    // in which rows are built and rewritten, so it decides which row of a SKU is
                    // met first.
                    var dbex = dbEx.Where(x => x != null).OrderBy(x => x.StoreNumber).ThenBy(x => x.HasRoundingScheme).ToList();
                    NormalizeStoreScope(dbex);

                    SetSplashScreenState($"Loading {dbex.Count} Sku Level Exceptions in {strategyName}");

                    // The SKU filter is applied after the count message, so the splash text shows
                    // the strategy-wide count.
                    if (!string.IsNullOrEmpty(SpecificSku))
                    {
                        dbex = dbex.Where(x => x.Sku == SpecificSku).ToList();
                    }

                    // Description repair writes to the database and is skipped while a strategy is
                    // executing.
                    if (!ExecutingStrategy)
                    {
                        var missingDescCount = dbex.Count(x => string.IsNullOrEmpty(x.Description) || x.Description == "Not in Database");
                        if (missingDescCount > 0)
                        {
                            SetSplashScreenState($"Updating descriptions for {missingDescCount} SKU exceptions...");
                            var tableNames = MainTableNamesToSearch.ToList();
                            var totalUpdated = 0;

                            foreach (var tableName in tableNames)
                            {
                                // Copies the description from each main table into blank or 'Not
                                // in Database' rows of this strategy. Tables are processed in
                                // order, so a SKU found in an earlier table is no longer blank
                                // when later tables run.
                                var updateDescSql = $@"
                                UPDATE se
                                SET se.[Description] = mt.[Description]
                                FROM [SkuExceptions] se
                                INNER JOIN [{tableName}] mt ON mt.[SKU] = se.[SKU]
                                WHERE se.[StrategyName] = @StrategyName
                                  AND se.[StoreNumber] <> 'DUPLICATE'
                                  AND (se.[Description] IS NULL OR se.[Description] = '' OR se.[Description] = 'Not in Database')";
                                var updated = await databaseService.ExecuteAsync(updateDescSql, new { StrategyName = strategyName }, commandTimeout: 60);
                                if (updated > 0)
                                {
                                    totalUpdated += updated;
                                }
                            }

                            // SKUs not found in any main table keep the "Not in Database" sentinel so the
                            // grid can show the explicit error.
                            var fallbackSql = $@"
                            UPDATE se
                            SET se.[Description] = 'Not in Database'
                            FROM [SkuExceptions] se
                            WHERE se.[StrategyName] = @StrategyName
                              AND se.[StoreNumber] <> 'DUPLICATE'
                              AND (se.[Description] IS NULL OR se.[Description] = '')";
                            await databaseService.ExecuteAsync(fallbackSql, new { StrategyName = strategyName }, commandTimeout: 60);

                            logger.LogInformation("Batch updated {Count} SKU exception descriptions across {Tables} table(s)", totalUpdated, tableNames.Count);

                            // Re-reads the descriptions only when some row changed, then copies
                            // them into the rows already in memory.
                            if (totalUpdated > 0)
                            {
                                // Bring the updated descriptions into the rows already read.
                                var refreshedDescriptions = await databaseService.QueryAsync<SkuLevelException>("SELECT SKU, Description FROM SkuExceptions WHERE StrategyName = @StrategyName AND StoreNumber <> 'DUPLICATE'", new { StrategyName = strategyName });
                                if (refreshedDescriptions != null)
                                {
                                    // ToLookup groups the re-read rows by Sku. The first
                                    // description found for a SKU is applied to every in-memory
                                    // row of that SKU.
                                    var descriptionsBySku = refreshedDescriptions.ToLookup(x => x.Sku);
                                    foreach (var skuException in dbex)
                                    {
                                        var refreshed = descriptionsBySku[skuException.Sku].FirstOrDefault();
                                        if (refreshed != null)
                                        {
                                            skuException.Description = refreshed.Description;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        logger.LogInformation("Skipping SKU exception description fixing during strategy execution ({Count} exceptions)", dbex.Count);
                    }

                    var priceLevelList = priceLevelListService.GetFuturePriceSetToLevelList();
                    // Log of upgraded exceptions in the SkuLevelExceptions export folder, one file per load.
                    string skuExceptionDirectory = ExportPath;
                    // One log file name per load, stamped with the current local time.
                    // File.AppendAllLines creates the file only when a rewrite writes something.
                    var fileName = $"SkuLevelExceptionUpdateLog_{DateTime.Now:yyyyMMddHHmmsstt}.txt";
                    var logPath = Path.Combine(skuExceptionDirectory, fileName);

                    // Pre-fetch store list ONCE before loop
                    List<string> cachedStoreNumberList = null;
                    List<string> cachedStoreGroupList = null;
                    try
                    {
                        if (UseStoreGrouping)
                        {
                            cachedStoreGroupList = GetStoreGroupsFromDatabase();
                        }
                        else
                        {
                            cachedStoreNumberList = GetStoreNumbersFromDatabase();
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.LogWarning(ex, "Failed to pre-load store list for SKU exceptions, will fall back to per-exception queries");
                    }

                    // Rules already scoped with '~' load as they are; the others are upgraded below.
                    var allStoresExceptions = dbex.Where(x => x.StoreNumber == "~").ToList();
                    var skipExceptionList = dbex.Where(x => x.StoreNumber != "~").ToList();

                    // ExecutingStrategy is cleared while rows are built and restored afterwards,
                    // so the rewrite check below still sees the caller's value.
                    var executingStrategyySes = ExecutingStrategy;
                    ExecutingStrategy = false;
                    ShowSplashScreen();
                    var total = allStoresExceptions.Count;
                    var loaded = 0;
                    var progressWatcher = Stopwatch.StartNew();

                    // Time the load itself.
                    var loadStopwatch = Stopwatch.StartNew();
                    foreach (var skuException in allStoresExceptions)
                    {
                        try
                        {
                            loaded++;
                            // Reports on the first row, the last row, and whenever at least
                            // ProgressIntervalMs has passed since the previous report. The
                            // stopwatch restarts each time, so a steady load reports about ten
                            // times a second.
                            if (loaded == 1 || loaded == total || progressWatcher.ElapsedMilliseconds >= ProgressIntervalMs)
                            {
                                progressWatcher.Restart();
                                ReportLoadProgress(loaded, total, loadStopwatch.Elapsed);
                            }

                            var skuExceptionVM = DI.Get<SkuLevelExceptionViewModel>();

                            // groupList comes from the constructor, while the store and group
                            // lists are the ones cached for this load.
                            skuExceptionVM.Initialize(skuException.ID, skuException.Sku, skuException.Description, skuException.RuleText, groupList, priceLevelList, cachedStoreNumberList, cachedStoreGroupList);

                            // Rows that the description repair could not resolve are flagged as
                            // errors, which the status filter and RemoveNotInDatabase use.
                            if (skuException.Description == "Not in Database")
                            {
                                skuExceptionVM.HasError = true;
                                skuExceptionVM.ErrorMessage = "Not in Database";
                            }

                            skuExceptionVM.OnIsDirty += SkuLevelExceptionViewModel_OnIsDirty;
                            skuExceptionVM.OnRoundingEditClick += SkuLevelExceptionViewModel_OnRoundingEditClick;
                            skuExceptionVM.OnButtonClicked += SkuLevelExceptionViewModel_OnButtonClicked;
                            skuExceptionVM.OnLoadingError += SkuLevelExceptionViewModel_OnLoadingError;
                            skuLevelExceptions.Add(skuExceptionVM);
                        }
                        catch (Exception ex)
                        {
                            logger.LogError(ex, "Error loading SkuLevelExcelption {Sku} for Store {Store}", skuException.Sku, skuException.StoreNumber);
                        }
                        // Yield every 50 items so the UI stays responsive.
                        if (loaded % 50 == 0)
                        {
                            await Task.Yield();
                        }
                    }
                    loadStopwatch.Stop();
                    logger.LogInformation("Loaded {Rows:N0} SKU-level exceptions in {Elapsed}", loaded, loadStopwatch.Elapsed.ToHumanReadableString());
                    ExecutingStrategy = executingStrategyySes;
                    // The rewrite changes database rows, so it runs only when not executing a
                    // strategy and when there is at least one non-'~' row.
                    if (skipExceptionList.Count > 0 && !ExecutingStrategy)
                    {
                        // All-store rules are upgraded first, then single-store rules.
                        var allStoresSkipList = skipExceptionList.Where(x => string.Equals(x.StoreNumber, AllStoresScope, StringComparison.OrdinalIgnoreCase)).ToList();
                        var singleStoreSkipList = skipExceptionList.Where(x => !string.Equals(x.StoreNumber, AllStoresScope, StringComparison.OrdinalIgnoreCase) && !string.Equals(x.StoreNumber, "~", StringComparison.OrdinalIgnoreCase)).ToList();

                        foreach (var upgradeList in new List<List<SkuLevelException>> { allStoresSkipList, singleStoreSkipList })
                        {
                            progressUpdater.SetSplashScreenState($"Updating {upgradeList.Count} Old Sku Level Exceptions in {strategyName}", "");

                            foreach (var skuException in upgradeList)
                            {
                                // Progress for the rewrite is shown against the current sublist,
                                // and the state text uses the row's position in the full read.
                                progressUpdater.SetSplashScreenProgress(new SetSplashScreenProgressEventArgs(upgradeList.IndexOf(skuException), upgradeList.Count));
                                progressUpdater.SetSplashScreenState($"Updating Sku Exception {dbex?.IndexOf(skuException) ?? 0} of {dbex?.Count ?? 0}");

                                if (skuException.RuleText == null) { skuException.RuleText = string.Empty; }
                                // Older rule text without an ACTIVE~ part gets one from the row's
                                // Active column, joined with '|' when the text is non-empty. For
                                // example, 'StoreNumber~12' on an active row becomes
                                // 'StoreNumber~12|ACTIVE~TRUE', and empty text on an inactive row
                                // becomes 'ACTIVE~FALSE'.
                                if (!skuException.RuleText.Contains("ACTIVE~"))
                                {
                                    if (skuException.RuleText.Length > 0 && !skuException.RuleText.EndsWith("|")) { skuException.RuleText = skuException.RuleText + "|"; }
                                    skuException.RuleText = skuException.RuleText + "ACTIVE~" + skuException.Active.ToString().ToUpper(System.Globalization.CultureInfo.InvariantCulture);
                                }

                                var skuExceptionVM = DI.Get<SkuLevelExceptionViewModel>();

                                skuExceptionVM.Initialize(skuException.ID, skuException.Sku, skuException.Description, skuException.RuleText, groupList, priceLevelList, cachedStoreNumberList, cachedStoreGroupList);
                                skuExceptionVM.OnIsDirty += SkuLevelExceptionViewModel_OnIsDirty;
                                skuExceptionVM.OnRoundingEditClick += SkuLevelExceptionViewModel_OnRoundingEditClick;
                                skuExceptionVM.OnButtonClicked += SkuLevelExceptionViewModel_OnButtonClicked;
                                skuExceptionVM.OnLoadingError += SkuLevelExceptionViewModel_OnLoadingError;

                                // Matches are searched among the rows built so far, including
                                // those added by earlier rewrites in this pass.
                                var matches = skuLevelExceptions.Where(x => x.Sku == skuException.Sku).ToList();
                                if (matches.Count > 0)
                                {
                                    // STORE REPRESENTED BY MULTIPLE EXCEPTIONS
                                    foreach (var match in matches.OrderBy(m => m.GetFuturePriceActionInstructions() == skuExceptionVM.GetFuturePriceActionInstructions() ? 0 : 1))
                                    {
                                        var matchInstructions = match.GetFuturePriceActionInstructions();
                                        if (skuExceptionVM.GetFuturePriceActionInstructions() == matchInstructions)
                                        {
                                            // The same price action already covers this store. The
                                            // row is logged and deleted by strategy, SKU and
                                            // store, which removes every row with those three
                                            // values.
                                            if (match.SelectedStores.Contains(skuException.StoreNumber))
                                            {
                                                // Same price action already covers this store: the exception is a duplicate.
                                                var duplicateJson = JsonConvert.SerializeObject(skuException);
                                                List<string> actionLog = new() { "DELETED SLE\tFROM\t" + duplicateJson + "\tREASON\tWas a duplicate" };
                                                File.AppendAllLines(logPath, actionLog);
                                                var deleteQuery = "DELETE FROM SkuExceptions WHERE StrategyName = @StrategyName AND SKU = @Sku AND StoreNumber = @StoreNumber";
                                                await databaseService.ExecuteAsync(deleteQuery,
                                                                            new { StrategyName = skuException.StrategyName, Sku = skuException.Sku, StoreNumber = skuException.StoreNumber },
                                                                            commandTimeout: 300);
                                            }
                                            else
                                            {
                                                // Same price action: add this store to the existing rule and delete this exception.
                                                var updatedException = new SkuLevelException
                                                {
                                                    Active = match.Active,
                                                    RuleText = match.GetInstructions(),
                                                    Sku = match.Sku,
                                                    StoreNumber = "~",
                                                    StrategyName = skuException.StrategyName
                                                };
                                                var mainSkuExceptionJson = JsonConvert.SerializeObject(updatedException);
                                                var existingRuleText = match.GetInstructions();
                                                // Adding the store changes the matched row in
                                                // memory, so the grid shows the merged rule without
                                                // a reload.
                                                match.SelectedStores.Add(skuException.StoreNumber);
                                                var newInstructions = match.GetInstructions();
                                                updatedException.RuleText = newInstructions;
                                                // The RuleText guard updates only the '~' row whose
                                                // text is still the old one, leaving other '~' rules
                                                // for the same SKU alone.
                                                var updateQuery = "UPDATE SkuExceptions SET RuleText = @NewInstructions WHERE StrategyName = @StrategyName AND SKU = @Sku AND StoreNumber='~' AND RuleText = @ExistingRuleText";
                                                List<string> actionLog = new();
                                                await databaseService.ExecuteAsync(updateQuery,
                                                                            new { NewInstructions = newInstructions, StrategyName = skuException.StrategyName, Sku = match.Sku, ExistingRuleText = existingRuleText },
                                                                            commandTimeout: 300);
                                                var updatedToNewInstructions = JsonConvert.SerializeObject(updatedException);
                                                actionLog.Add("UPDATED SLE\tFROM\t" + mainSkuExceptionJson + "\tTO\t" + updatedToNewInstructions);
                                                actionLog.Add("DELETED SLE\tFROM\t" + JsonConvert.SerializeObject(skuException) + "\tREASON\tAdded store to another rule");
                                                File.AppendAllLines(logPath, actionLog);
                                                var deleteQuery = "DELETE FROM SkuExceptions WHERE StrategyName = @StrategyName AND SKU = @Sku AND StoreNumber = @StoreNumber";
                                                await databaseService.ExecuteAsync(deleteQuery,
                                                                            new { StrategyName = skuException.StrategyName, Sku = match.Sku, StoreNumber = skuException.StoreNumber },
                                                                            commandTimeout: 300);
                                            }
                                        }
                                        else
                                        {
                                            // Different price action: convert this exception to its own '~' rule.
                                            if (string.Equals(skuException.StoreNumber, AllStoresScope, StringComparison.OrdinalIgnoreCase) || storeNumberList.Count == 1)
                                            {
                                                if (skuExceptionVM.SelectedStores.Count != storeNumberList.Count)
                                                {
                                                    foreach (string store in storeNumberList)
                                                    {
                                                        if (!skuExceptionVM.SelectedStores.Contains(store))
                                                        {
                                                            skuExceptionVM.SelectedStores.Add(store);
                                                        }
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                skuExceptionVM.SelectedStores = new List<object> { skuException.StoreNumber };
                                            }

                                            var newSkuExceptionInstructions = skuExceptionVM.GetInstructions();
                                            var mainSkuExceptionJson = JsonConvert.SerializeObject(skuException);
                                            // The in-memory row is changed to match what is
                                            // written, so the 'TO' side of the log shows the new
                                            // state.
                                            skuException.StoreNumber = "~";
                                            skuException.RuleText = newSkuExceptionInstructions;
                                            var updatedToNewInstructions = JsonConvert.SerializeObject(skuException);
                                            try
                                            {
                                                var updateQuery = "UPDATE SkuExceptions SET StoreNumber='~', RuleText = @RuleText WHERE ID = @ID";
                                                await databaseService.ExecuteAsync(updateQuery,
                                                                            new { RuleText = newSkuExceptionInstructions, ID = skuException.ID },
                                                                            commandTimeout: 300);
                                                // The row is shown only when the database update
                                                // succeeds. A failure is recorded in the log file
                                                // and the row is left out of the grid.
                                                skuLevelExceptions.Add(skuExceptionVM);
                                                List<string> actionLog = new() { $"UPDATED SLE ID: {skuException.ID}\tFROM\t{mainSkuExceptionJson}\tTO\t{updatedToNewInstructions}" };
                                                File.AppendAllLines(logPath, actionLog);
                                            }
                                            catch (Exception)
                                            {
                                                List<string> actionLog = new() { $"ERROR UPDATING SLE ID: {skuException.ID}\tFROM\t{mainSkuExceptionJson}\tTO\t{updatedToNewInstructions}" };
                                                File.AppendAllLines(logPath, actionLog);
                                            }
                                        }
                                        break;
                                    }
                                }
                                else
                                {
                                    // No existing exceptions for the SKU for the store Number, we can proceed.
                                    if (string.Equals(skuException.StoreNumber, AllStoresScope, StringComparison.OrdinalIgnoreCase) || storeNumberList.Count == 1)
                                    {
                                        if (skuExceptionVM.SelectedStores.Count != storeNumberList.Count)
                                        {
                                            foreach (string store in storeNumberList)
                                            {
                                                if (!skuExceptionVM.SelectedStores.Contains(store))
                                                {
                                                    skuExceptionVM.SelectedStores.Add(store);
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // A single-store row is limited to its own store.
                                        skuExceptionVM.SelectedStores = new List<object> { skuException.StoreNumber };
                                    }

                                    var newSkuExceptionInstructions = skuExceptionVM.GetInstructions();
                                    // The new row is added before the search, and the ID condition
                                    // below keeps it from matching itself.
                                    skuLevelExceptions.Add(skuExceptionVM);

                                    var mainSkuExceptionJson = JsonConvert.SerializeObject(skuException);
                                    var updatedToNewInstructions = JsonConvert.SerializeObject(skuException);
                                    // Another row for the SKU conflicts when it lists this store,
                                    // lists 'ALL', or lists as many stores as storeNumberList,
                                    // meaning all of them.
                                    var existingMatch = skuLevelExceptions.Where(x => x.Sku == skuException.Sku).FirstOrDefault(x => (x.StoreList.Contains(skuException.StoreNumber) || x.StoreList.Contains(AllStoresScope) ||
                                        x.StoreList.Count == storeNumberList.Count) && x.ID != skuException.ID);

                                    // With no conflict, the row becomes a '~' rule in place.
                                    if (existingMatch == null)
                                    {
                                        List<string> actionLog = new() { "UPDATED SLE\tFROM\t" + mainSkuExceptionJson + "\tTO\t" + updatedToNewInstructions };
                                        File.AppendAllLines(logPath, actionLog);
                                        skuException.StoreNumber = "~";
                                        skuException.RuleText = newSkuExceptionInstructions;
                                        var updateQuery = "UPDATE SkuExceptions SET StoreNumber='~', RuleText = @RuleText WHERE ID = @ID";
                                        await databaseService.ExecuteAsync(updateQuery,
                                                                    new { RuleText = newSkuExceptionInstructions, ID = skuException.ID },
                                                                    commandTimeout: 300);
                                    }
                                    else
                                    {
                                        // We found an existing exception, so this one is marked as a duplicate and logged.
                                        // The existing exception is left to pick up the price on the next load!
                                        List<string> actionLog = new();

                                        // 24.1.1573 Setting Store Number to Duplicate will insure this is not possible.
                                        var updateToDuplicateQuery = "UPDATE SkuExceptions SET StoreNumber='DUPLICATE' WHERE ID = @ID";
                                        await databaseService.ExecuteAsync(updateToDuplicateQuery,
                                                                        new { ID = skuException.ID },
                                                                        commandTimeout: 300);
                                        actionLog.Add("ERROR: ALREADY EXISTS SLE\t\t" + mainSkuExceptionJson);
                                        File.AppendAllLines(logPath, actionLog);
                                    }
                                }
                            }
                        }
                    }
                    // Remember the loaded strategy so the same strategy is not loaded again.
                    LoadedStrategy = strategyName;
                }, "Loading Sku Level Exceptions in " + strategyName);
            }
            catch (Exception ex)
            {
                // Trigger points are fire-and-forget, so log which strategy failed to load.
                logger.LogError(ex, "Failed to load SKU level exceptions for strategy '{Strategy}'{Sku} — {Loaded} of them had loaded. The grid will be empty.",
                    strategyName, string.IsNullOrEmpty(SpecificSku) ? string.Empty : " (SKU " + SpecificSku + ")", skuLevelExceptions.Count);
            }
            // Before the view is loaded the splash screen is used instead, so IsBusy is reset only
            // in the loaded case.
            if (Loaded)
            {
                IsBusy = false;
            }
            // Assigned even after a failure, with whatever rows were built, and this drops the
            // filter cache for the grid.
            SkuLevelExceptionList = new ObservableCollection<SkuLevelExceptionViewModel>(skuLevelExceptions);
            RefreshUnassignedState();
        }

        /// <summary>
        /// Marks the view as loaded, after which progress is shown through IsBusy and BusyMessage
        /// instead of the splash screen.
        /// </summary>
        public async void ViewLoadedAsync()
        {
            try
            {
                Loaded = true;
                await Task.Delay(0);
            }
            catch (Exception)
            {
            }
        }

        protected IDispatcherService DispatcherService { get => GetService<IDispatcherService>(); }
        protected ISplashScreenManagerService SplashScreenService { get => GetService<ISplashScreenManagerService>(); }
        /// <summary>
        /// Shared by Close and OnClose. Yes, No and Cancel are all possible answers.
        /// </summary>
        private MessageResult SaveChangesDialog()
        {
            return MessageBoxService.ShowMessage("Would you like to save your changes?", "Save Changes", MessageButton.YesNoCancel, MessageIcon.Question);
        }
        /// <summary>
        /// After the view has loaded the text goes to BusyMessage. Before that it goes to the
        /// splash screen, unless a strategy is executing.
        /// </summary>
        private void SetSplashScreenState(string state)
        {
            if (Loaded)
            {
                BusyMessage = state;
            }
            else
            {
                if (!ExecutingStrategy) { progressUpdater.SetSplashScreenState(state, ""); }
            }
        }

        /// <summary>
        /// Same split as SetSplashScreenState: the inline busy indicator after load, the splash
        /// screen before it, and nothing before load during strategy execution.
        /// </summary>
        private void ShowSplashScreen()
        {
            if (Loaded)
            {
                IsBusy = true;
            }
            else
            {
                if (!ExecutingStrategy) { progressUpdater.ShowSplashScreen(); }
            }
        }
        /// <summary>
        /// Returns a SkuLevelExceptions subfolder of the base directory, creating it if needed. If
        /// that fails it returns the base directory itself, and if that also fails it returns the
        /// root of drive C. Each failure is logged.
        /// </summary>
        private string SkuLevelExceptionDirectory(string baseDirectory)
        {
            // Try a new folder in the supplied baseDirectory
            string folder = Path.Combine(baseDirectory, "SkuLevelExceptions");
            try
            {
                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }

                return folder;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, ex.Message);
            }

            // Try the supplied baseDirectory
            try
            {
                if (!Directory.Exists(baseDirectory))
                {
                    Directory.CreateDirectory(baseDirectory);
                }

                return baseDirectory;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, ex.Message);
            }
            return "C:\\";
        }


        /// <summary>
        /// Passes the row's button text on to the owner with this view model as the sender.
        /// </summary>
        private void SkuLevelExceptionViewModel_OnButtonClicked(object sender, string e)
        {
            OnButtonClicked?.Invoke(this, e);
        }

        /// <summary>
        /// The IsDirty setter passes the view-wide value to OnIsDirty, and the next line passes the
        /// row's own flag. The Save command's availability is then re-queried.
        /// </summary>
        private void SkuLevelExceptionViewModel_OnIsDirty(object sender, bool e)
        {
            IsDirty = e;
            OnIsDirty?.Invoke(this, e);
            RefreshSaveAvailability();
        }

        /// <summary>
        /// Asks the generated SaveChanges command to re-evaluate CanSaveChanges, enabling or
        /// disabling Save.
        /// </summary>
        private void RefreshSaveAvailability()
        {
            this.RaiseCanExecuteChanged(x => x.SaveChanges());
        }

        private void SkuLevelExceptionViewModel_OnRoundingEditClick(object sender, string e)
        {
            RoundingEdit();
        }
        /// <summary>
        /// A row's loading error is shown at once in a warning dialog. The row stays in the list.
        /// </summary>
        private void SkuLevelExceptionViewModel_OnLoadingError(object sender, string errorMessage)
        {
            MessageBoxService.ShowMessage(errorMessage, "Loading Error", MessageButton.OK, MessageIcon.Warning);
        }
    }
}
