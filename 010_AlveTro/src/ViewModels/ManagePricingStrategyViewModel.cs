/*
 * Drives a WPF window for managing pricing strategies. It lets the user pick, create, copy,
 * rename, delete and save strategies, reorder and focus their steps, open the custom group, SKU
 * level exception and rounding dialogs, and export the active strategy to an Excel workbook.
 * Almost all state lives in the pricing strategy service: the strategy list, step list, dirty flag
 * and active name are read straight from it, and its events are turned into property change
 * notifications here. Progress events pass through a debouncer that sets IsBusy and BusyMessage.
 * The focused step drives a separately loaded step view model, several public fields report the
 * user's choice once the window has closed, and Dispose must run to unhook every event handler.
 */
using DevExpress.Spreadsheet;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.UI;
using DevExpress.Mvvm.POCO;
using AlveTro.Common;
using AlveTro.Common.Enums;
using AlveTro.Common.Helper;
using AlveTro.Common.Models;
using AlveTro.Common.Services;
using AlveTro.Extensions;
using AlveTro.Helper;
using AlveTro.Models;
using AlveTro.Services;
using AlveTro.Services.ConfigurationServices;
using AlveTro.Services.Database;
using AlveTro.ViewModels;
using AlveTro.Views;
using Microsoft.Extensions.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Text;
using System.Text.RegularExpressions;



namespace AlveTro.ViewModels
{
    /// <summary>
    /// DevExpress builds a proxy type for a POCO view model. In that proxy, virtual auto-properties
    /// raise PropertyChanged when set and public methods are exposed as commands, so these features
    /// only work on instances of the generated type.
    /// </summary>
    [POCOViewModel]
    public class ManagePricingStrategyViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// This service is the single source of strategies, steps and unsaved-change state. The
        /// constructor subscribes to six of its events and Dispose removes the same six.
        /// </summary>
        private readonly IPricingStrategyService pricingStrategyService;
        private readonly Dispatcher dispatcher;
        private readonly IGlobalFileConfigService globalFileConfigService;
        private readonly IProgressService progressService;
        private readonly IProgressUpdaterService progressUpdater;
        private readonly ICustomGroupsService customGroupsService;
        private readonly ILogger<ManagePricingStrategyViewModel> logger;
        private readonly ApplicationSettingsService applicationSettingsService;
        /// <summary>
        /// One shared instance is re-initialised before its dialog opens and again before the Excel
        /// export reads its list, so each use works from freshly loaded data.
        /// </summary>
        private readonly SkuLevelExceptionsViewModel skuLevelExceptionsModel;
        /// <summary>
        /// The progress service hands this out paired with progressUpdater. Every progress event is
        /// routed through it before IsBusy or BusyMessage changes.
        /// </summary>
        private readonly Debouncer busyDebouncer;

        /// <summary>
        /// This default text is also the fallback in ShowBusyMessageOnUi when a progress event
        /// carries no status.
        /// </summary>
        public virtual string BusyMessage { get; set; } = "Please wait...";

        #region Selection
        /// <summary>
        /// A value of -1 means nothing is selected. UpdateStrategySelectionIndex writes the field
        /// directly, while the combo box binding writes it through the StrategyListSelectedIndex
        /// setter.
        /// </summary>
        private int _strategyListSelectedIndex = -1; // Track the host ComboBox's selected index
        /// <summary>
        /// LoadSavedSelectionAsync sets this flag together with LoadSavedSelectionName just before
        /// closing. Both are public, so they can still be read from this instance after the window
        /// is gone.
        /// </summary>
        public bool LoadSavedSelectionOnClose = false;
        public virtual string LoadSavedSelectionName { get; set; } = string.Empty; // Optionally track the name of the selected strategy

        /// <summary>
        /// These initial captions and the tooltips below match the default, no-modifier branch of
        /// UpdateButtonText.
        /// </summary>
        public virtual string UpButtonText { get; set; } = "Up 1";
        public virtual string DownButtonText { get; set; } = "Down 1";
        
        public virtual string UpButtonTooltip { get; set; } = "Move up 1 position";
        public virtual string DownButtonTooltip { get; set; } = "Move down 1 position";
        #endregion

        /// <summary>
        /// Stays empty unless ShowAffectedItemsAsync ran, which stores the focused step's name here
        /// just before closing.
        /// </summary>
        public string ShowAffectedForStepName = string.Empty; 
        /// <summary>
        /// The progress handler is hooked first. The services are then stored and the service
        /// events subscribed before the initial combo index and SKU view list are computed, so any
        /// change the service reports from then on reaches the bindings.
        /// </summary>
        public ManagePricingStrategyViewModel(
            IPricingStrategyService pricingStrategyService,
            IProgressService progressService,
            ILogger<ManagePricingStrategyViewModel> logger,
            IBackupService backupService,
            Dispatcher dispatcher,
            ICustomGroupsService customGroupsService,
            IGlobalFileConfigService globalFileConfigService,
            IRoundingSchemeService roundingSchemeService,
            IMinMaxService minMaxService,
            SkuLevelExceptionsViewModel skuLevelExceptionsModel,
            ApplicationSettingsService applicationSettingsService)
        {
            this.logger = logger;
            this.globalFileConfigService = globalFileConfigService;

            this.dispatcher = dispatcher;


            // Initialize progress services
            this.progressService = progressService;
            // This subscription is removed again in Dispose. Until then the progress service holds
            // a reference to this view model.
            this.progressService.OnProgressEvent += OnProgressServiceEventHandler;
            (progressUpdater, busyDebouncer) = progressService.GetProgressUpdaterConfiguration(nameof(ManagePricingStrategyViewModel));
            // The four source names are passed as string literals rather than nameof, so they do
            // not follow renames of the corresponding types.
            busyDebouncer.AddSourceListener("PricingStrategyService", "BackupService", "CustomGroupsService", "RoundingSchemeService");

            // Store services
            this.pricingStrategyService = pricingStrategyService;
            this.customGroupsService = customGroupsService;
            this.skuLevelExceptionsModel = skuLevelExceptionsModel;
            this.applicationSettingsService = applicationSettingsService;

            // This assigns the get-only roundingSchemeService property. SetRounding later reads
            // the scheme names and the active scheme from it.
            this.roundingSchemeService = roundingSchemeService;

            // A failure anywhere in this block is logged and swallowed, so construction still
            // succeeds. However, every subscription and setup call after the failing line is
            // skipped.
            try
            {
                // Clear cache used to auto set min max
                minMaxService.ClearCache();

                // Strategy list and selection should not be bound to pricingStrategyService directly.
                // Subscribe to pricingStrategyService events instead.
                this.pricingStrategyService.ActiveStrategyChanging += OnActiveStrategyChanging;
                this.pricingStrategyService.ActiveStrategyChanged += OnActiveStrategyChanged;
                this.pricingStrategyService.StrategyListChanged += OnStrategyListChanged;
                this.pricingStrategyService.StepsChanged += OnStepsChanged;
                this.pricingStrategyService.PropertyChanged += OnPricingStrategyServicePropertyChanged;
                this.pricingStrategyService.RefreshDisplayNeeded += OnRefreshDisplayNeeded;

                // Seeds the combo index from the service's current active strategy, because no
                // ActiveStrategyChanged event has arrived yet.
                UpdateStrategySelectionIndex();
                CreateSkuViewList();

                logger.LogInformation("ManagePricingStrategyViewModel initialized successfully");
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, "Error during ManagePricingStrategyViewModel initialization");
            }
        }

        /// <summary>
        /// IsBusy has two writers: the debounced progress events and the try/finally blocks of the
        /// command methods. Whichever writes last wins.
        /// </summary>
        public virtual bool IsBusy { get; set; }

        /// <summary>
        /// Re-raises only StepList, so bindings re-read the service's collection without any change
        /// of focus or reload of the focused step row.
        /// </summary>
        private void OnRefreshDisplayNeeded(object sender, EventArgs e)
        {
            RaisePropertyChanged(nameof(StepList));
        }

        #region Event Handlers
        /// <summary>
        /// Each progress event is passed to the debouncer along with the dispatcher. The callback
        /// maps Show, Hide and ShowMessage to busy-state changes and ignores any other action.
        /// </summary>
        private void OnProgressServiceEventHandler(object sender, ProgressActionEventArgs e)
        {
            
            busyDebouncer.DebounceUi(dispatcher, e, args =>
            {
                switch (args.Action)
                {
                    case ProgressAction.Show:
                        ShowBusyOnUi(args);
                        break;
                    case ProgressAction.Hide:
                        HideBusyOnUi(args);
                        break;
                    case ProgressAction.ShowMessage:
                        ShowBusyMessageOnUi(args);
                        break;

                }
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
        /// <summary>
        /// A null status falls back to the default text, so this handler never sets BusyMessage to
        /// null.
        /// </summary>
        private void ShowBusyMessageOnUi(ProgressActionEventArgs args)
        {
            BusyMessage = args.Status ?? "Please wait...";
        }

        // When the pricingStrategyService's active strategy is actually switched and the new strategy is loaded,
        // we need to notify this view model to update its properties and UI.
        // Do not update when the service property changes directly (which may be due to combo box selection triggering OnActiveStrategyChanged).
        // Only update when the service signals that the new strategy has been loaded.
        private void OnActiveStrategyChanging(object sender, string newStrategy)
        {
            logger.LogInformation("OnActiveStrategyChanging event fired: {newStrategy}", newStrategy);

            // This handler opens the splash screen with the target strategy name but does not
            // close it. The notifications below let bindings re-read the name, steps and list as
            // they stand while the switch is in progress.
            progressUpdater.ShowSplashScreen();
            progressUpdater.SetSplashScreenState($"Switching to strategy '{newStrategy}'...");

            // Notify the UI to update the current strategy name, step list, and strategy list
            RaisePropertiesChanged(nameof(CurrentStrategyName));
            RaisePropertyChanged(nameof(StepList));
            RaisePropertyChanged(nameof(StrategyList));
        }
        private void OnActiveStrategyChanged(object sender, string newStrategy)
        {
            logger.LogInformation("ActiveStrategyChanged event fired: {newStrategy}", newStrategy);

            // The combo index is realigned before StrategyList is re-announced, so the list
            // binding already finds the index of the newly active name. IsDirty is raised as well
            // because a freshly loaded strategy has its own unsaved-change state.
            UpdateStrategySelectionIndex();

            // Notify the UI to update the current strategy name, step list, and strategy list
            RaisePropertiesChanged(nameof(CurrentStrategyName));
            RaisePropertyChanged(nameof(StepList));
            RaisePropertyChanged(nameof(StrategyList));
            RaisePropertyChanged(nameof(IsDirty));
        }
        private void OnStrategyListChanged(object sender, EventArgs e)
        {
            logger.LogInformation("StrategyListChanged event fired");
            // The index is recomputed first because adding, renaming or deleting a strategy can
            // shift the active name's position. For example, if "B" is active in ["A","B"] and "0"
            // is added to make ["0","A","B"], the index moves from 1 to 2.
            progressUpdater.RunWithSplash(() =>
            {
                UpdateStrategySelectionIndex();
                RaisePropertiesChanged(nameof(CurrentStrategyName));
                RaisePropertyChanged(nameof(StepList));
                RaisePropertyChanged(nameof(StrategyList));
            }, "Updating strategy list...");
        }

        // Update the _strategyListSelectedIndex and notify the UI if the selected index changes
        private void UpdateStrategySelectionIndex()
        {
            // Add defensive checks
            if (logger == null)
            {
                return;
            }

            // Both guards return silently, so an early call leaves the index at its previous
            // value.
            if (pricingStrategyService == null)
            {
                return;
            }

            logger.LogInformation("UpdateStrategySelectionIndex called. CurrentStrategyName: '{CurrentStrategyName}', StrategyList count: {Count}",
                CurrentStrategyName, StrategyList?.Count ?? 0);
            
            // Example: with list ["A","B","C"] and active name "C", the index becomes 2. If the
            // stored index was already 2, nothing is raised. If the name is empty or not in the
            // list, the index keeps its old value and only a log line is written.
            if (!string.IsNullOrEmpty(CurrentStrategyName))
            {
                if (StrategyList?.Contains(CurrentStrategyName) == true)
                {
                    var newIndex = StrategyList.IndexOf(CurrentStrategyName);
                    logger.LogInformation("Setting StrategyListSelectedIndex to {Index}", newIndex);

                    // Writing the field instead of going through the setter, and raising only on a
                    // real change, means an unchanged index produces no notification for the combo
                    // box.
                    if (_strategyListSelectedIndex != newIndex)
                    {
                        _strategyListSelectedIndex = newIndex;
                        RaisePropertyChanged(nameof(StrategyListSelectedIndex));
                    }
                    return;
                }
            }

            logger.LogInformation("Cannot set index - strategy not found or list empty");
        }
        


        // Listen to service step list replacement (e.g., when ReloadStrategyAsync is called)
        // and switch the ViewModel's own StepList to the new collection instance.
        private void OnStepsChanged(object sender, EventArgs e)
        {
      
            // IsDirty is raised alongside StepList because a reload or edit of the steps can
            // change the unsaved-change state.
            RaisePropertyChanged(nameof(StepList));
            RaisePropertyChanged(nameof(IsDirty));

            // The service can replace its step instances, so the focused step is found again by
            // Name in the current list. If found, it is refreshed and reassigned, and the setter
            // reloads FocusedStepRow only when the instance actually differs. If not found, as
            // after a delete, focus moves to the first step, or to null on an empty list, which
            // clears FocusedStepRow.
            if (FocusedStepDisplayModel != null)
            {
                StrategyStepDisplayModel displayModel = StepList?.FirstOrDefault(s => s.Name == FocusedStepDisplayModel.Name);
                if (displayModel != null)
                {
                    displayModel.RefreshDisplay();
                    FocusedStepDisplayModel = displayModel;
                }
                else
                {
                    FocusedStepDisplayModel = StepList?.FirstOrDefault();
                }
            }
            else
            {
                FocusedStepDisplayModel = StepList?.FirstOrDefault();
            }

        }
        #endregion

        #region Lifecycle Methods

        /// <summary>
        /// Sets the initial saved selection by name and triggers navigation to that step asynchronously.
        /// </summary>
        public async Task SetInitialSavedSelectionByNameAsync(string selectionName)
        {
            // The service should already be initialized at this point
            if (!string.IsNullOrEmpty(selectionName))
            {
                // A null or empty name does nothing. Otherwise the step with that exact name is
                // focused, if one exists.
                await SetFocusedStepBySelectionNameAsync(selectionName);
            }
        }

        /// <summary>
        /// Initializes the view model and asynchronously sets the initial saved selection by name.
        /// Should be called after the view model is created.
        /// </summary>
        public async Task InitializeManagePricingStrategyViewModelAsync()
        {
            // Unlike most entry points here, a missing service throws instead of logging and
            // returning. Any initialization failure below is also logged and rethrown, so the
            // caller must handle it.
            if (pricingStrategyService == null)
            {
                var error = "Cannot initialize - PricingStrategyService is null";
                logger?.LogError(error);
                throw new InvalidOperationException(error);
            }

            // EnsureInitializedAsync has to finish before the index is computed, because both the
            // active name and the strategy list come from the service.
            try
            {
                // Ensure the service is initialized and ready
                await pricingStrategyService.EnsureInitializedAsync();

                // Update any UI state that depends on the service
                UpdateStrategySelectionIndex();

                // Raise property changed notifications for any bindings
                RaisePropertiesChanged();

            }
            catch (Exception ex)
            {
                logger?.LogError(ex, "Error initializing ManagePricingStrategyViewModel");
                throw;
            }
        }

        /// <summary>
        /// Locate the step with the given name and set it as the focused step.
        /// </summary>
        private async Task SetFocusedStepBySelectionNameAsync(string selectionName)
        {
            // The search runs on the thread pool while the assignment is marshalled back to the
            // dispatcher with InvokeAsync. That dispatcher operation is not awaited, so the
            // returned task can complete before focus has actually changed.
            await Task.Run(() =>
            {
                var displayModel = StepList?.FirstOrDefault(s => s.Name == selectionName);
                if (displayModel != null)
                {
                    _ = dispatcher.InvokeAsync(() =>
                    {
                        FocusedStepDisplayModel = displayModel;
                        RaisePropertyChanged(nameof(FocusedStepDisplayModel));
                    });
                }
                else
                {
                    logger?.LogWarning($"Could not find step with sequence {selectionName}");
                }
            });
        }

        private void CreateSkuViewList()
        {
            try
            {
                // Defensive check for null applicationSettingsService
                if (applicationSettingsService == null || applicationSettingsService.PrimaryVendorNameShort == null)
                {
                    logger?.LogWarning("ApplicationSettingsService or PrimaryVendorNameShort is null, using default values");
                }

                // When the vendor name is null, the entries read "Primary Skus", "Non-Primary
                // Skus" and "ALL Skus". The values 0, 1 and 2 are the same codes that
                // BuildStrategyStepsWorksheet maps from ApplyToSkusSelectedIndex.
                var primaryVendorName = applicationSettingsService?.PrimaryVendorNameShort ?? "Primary";

                List<VendorSkuTypeItem> list = new List<VendorSkuTypeItem>
                {
                    new VendorSkuTypeItem { Value = 0, DisplayText = $"{primaryVendorName} Skus" },
                    new VendorSkuTypeItem { Value = 1, DisplayText = $"Non-{primaryVendorName} Skus" },
                    new VendorSkuTypeItem { Value = 2, DisplayText = "ALL Skus" }
                };
                // If building the list throws, the catch below still leaves a one-entry list
                // holding only the "ALL Skus" item with value 2.
                SkuViewList = new ObservableCollection<VendorSkuTypeItem>(list);
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, ex.Message);
                // Ensure SkuViewList is never null
                SkuViewList = new ObservableCollection<VendorSkuTypeItem>
                {
                    new VendorSkuTypeItem { Value = 2, DisplayText = "ALL Skus" }
                };
            }
        }


        #endregion

        #region Bindings

        /// <summary>
        /// StrategyList and StepList pass the service's collections straight through and keep
        /// nothing here. Their change notifications therefore come only from the event handlers
        /// above.
        /// </summary>
        public virtual ObservableCollection<string> StrategyList
        {
            get { return pricingStrategyService.AvailableStrategies; }
        }

        public virtual ObservableCollection<StrategyStepDisplayModel> StepList
        {
            get { return pricingStrategyService.CurrentStrategySteps; }
        }


        /// <summary>
        /// Indicates if there are unsaved changes - read-only property for UI binding, no setter
        /// </summary>
        public virtual bool IsDirty
        {
            // This has no backing field. It is announced from
            // OnPricingStrategyServicePropertyChanged, OnStepsChanged and OnActiveStrategyChanged.
            get { return pricingStrategyService.HasUnsavedChanges; }
        }

        /// <summary>
        /// Selected index for the host ComboBox
        /// </summary>
        public virtual int StrategyListSelectedIndex
        {
            get => _strategyListSelectedIndex;
            set
            {
                // The combo box binding writes here. Switching strategy happens only when
                // StrategyListSelectedIndexChangedAsync runs afterwards and reads this value.
                SetProperty(ref _strategyListSelectedIndex, value);
            }
        }



        /// <summary>
        /// Strategy name here for convenience, but let service handle the actual switching logic,
        /// which may include validation for unsaved changes.
        /// </summary>
        public string CurrentStrategyName
        {
            // There is no setter. The name changes only when the service switches strategy, and
            // the view learns of it through the ActiveStrategyChanging and ActiveStrategyChanged
            // handlers.
            get { return pricingStrategyService.ActiveStrategyName; }
        }


        /// <summary>
        /// The currently focused step display model - for wizard navigation
        /// </summary>
        private StrategyStepDisplayModel _focusedStepDisplayModel;
        public virtual StrategyStepDisplayModel FocusedStepDisplayModel
        {
            get => _focusedStepDisplayModel;
            set
            {
                // Uses reference comparison, so assigning the same instance skips both the
                // notification and the reload of FocusedStepRow.
                if (_focusedStepDisplayModel == value)
                    return;

                // The step row load below is started and not awaited, so the setter returns before
                // FocusedStepRow has been updated.
                _focusedStepDisplayModel = value;
                RaisePropertyChanged(nameof(FocusedStepDisplayModel));

                // Load the step asynchronously
                _ = LoadFocusedStepAsync(value);
            }
        }

        private async Task LoadFocusedStepAsync(StrategyStepDisplayModel displayModel)
        {
            // A null focus clears the step row so the detail view shows nothing.
            if (displayModel == null)
            {
                FocusedStepRow = null;
                RaisePropertyChanged(nameof(FocusedStepRow));
                return;
            }

            // Set busy state
            IsBusy = true;
            // The 50 ms delay that follows yields to the dispatcher so the busy message can render
            // before the step view model is built.
            BusyMessage = "Loading step...";

            // Allow the UI to update
            await Task.Delay(50);

            try
            {
                var viewModel = pricingStrategyService.CreateViewModelForStep(displayModel.Model);
                // If the service returns no view model, FocusedStepRow keeps the previous step's
                // row even though focus has moved.
                if (viewModel != null)
                {
                    viewModel.SetDisplayModel(displayModel);
                    FocusedStepRow = viewModel;
                    RaisePropertyChanged(nameof(FocusedStepRow));
                }
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// When the host ComboBox's selected index changes, switch to the corresponding strategy.
        /// </summary>
        public async Task StrategyListSelectedIndexChangedAsync()
        {
            if (pricingStrategyService == null)
            {
                logger?.LogError("PricingStrategyService is null in StrategyListSelectedIndexChangedAsync");
                return;
            }

            if (StrategyList == null)
            {
                logger?.LogWarning("StrategyList is null in StrategyListSelectedIndexChangedAsync");
                return;
            }

            // Example: with three strategies, indexes 0 to 2 switch strategy. An index of -1 (no
            // selection) or 3 is logged and ignored.
            if (StrategyListSelectedIndex < 0 || StrategyListSelectedIndex >= StrategyList.Count)
            {
                logger?.LogWarning("Invalid StrategyListSelectedIndex: {Index}", StrategyListSelectedIndex);
                return;
            }

            // The stopwatch only supplies elapsed times for the log lines.
            var sw = Stopwatch.StartNew();

            logger?.LogInformation("Strategy switch initiated from combo box, index={Index}", StrategyListSelectedIndex);
            IsBusy = true;

            try
            {
                var selectedStrategyName = StrategyList[StrategyListSelectedIndex];
                // The visible refresh comes from the service's ActiveStrategyChanging and
                // ActiveStrategyChanged events, not from this method. A failed switch is only
                // logged, with no message shown to the user.
                await pricingStrategyService.SetActiveStrategyAsync(selectedStrategyName);
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, "Error switching to strategy at index {Index} ({Elapsed}ms)", StrategyListSelectedIndex, sw.ElapsedMilliseconds);
            }
            finally
            {
                IsBusy = false;
                logger?.LogInformation("Strategy switch from combo box completed ({Elapsed}ms)", sw.ElapsedMilliseconds);
            }
        }
        #endregion

        #region Bindings - wizard view

        /// <summary>
        /// Only LoadFocusedStepAsync sets this. It holds the view model the service created for the
        /// focused step's model, with that display model attached.
        /// </summary>
        public virtual StrategyStepViewModel FocusedStepRow { get; set; }

        private int _skuViewIndex;
        /// <summary>
        /// The setter stores the value and raises a notification without range-checking it against
        /// SkuViewList.
        /// </summary>
        public virtual int SkuViewIndex
        {
            get
            {
                return _skuViewIndex;
            }
            set
            {
                try
                {
                    _skuViewIndex = value;
                    RaisePropertyChanged("SkuViewIndex");
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, ex.Message);
                }
            }
        }
        public virtual ObservableCollection<VendorSkuTypeItem> SkuViewList { get; set; }
        public IRoundingSchemeService roundingSchemeService { get; }

        /// <summary>
        /// UseNewView sets this just before closing the window, so it can be read from this
        /// instance afterwards.
        /// </summary>
        public virtual bool SwitchToNewView { get; set; }
        #endregion

        #region StrategyLoadErrorAction RadioButtonList

        private StrategyLoadErrorAction _loadErrorAction;
        private bool _loadErrorActionLoaded;

        /// <summary>
        /// The setting is read once, on first access. Wait is used when the stored value is missing
        /// or its mapping yields null.
        /// </summary>
        private StrategyLoadErrorAction LoadErrorAction
        {
            get
            {
                if (!_loadErrorActionLoaded)
                {
                    _loadErrorAction = applicationSettingsService.GetEnum<StrategyLoadErrorAction>(
                        nameof(StrategyLoadErrorAction),
                        StrategyLoadErrorAction.Wait)?.ToDialogChoice() ?? StrategyLoadErrorAction.Wait;

                    _loadErrorActionLoaded = true;
                }
                   
                return _loadErrorAction;
            }
        }

        /// <summary>
        /// The choice is persisted immediately, and all three radio properties are raised so the
        /// previously checked button turns off.
        /// </summary>
        private void SetLoadErrorAction(StrategyLoadErrorAction action)
        {
            _loadErrorAction = action;
            _loadErrorActionLoaded = true;
            applicationSettingsService.SetEnum(nameof(StrategyLoadErrorAction), action);
            RaisePropertiesChanged(
                nameof(IsLoadErrorIgnore),
                nameof(IsLoadErrorWait),
                nameof(IsLoadErrorAbort));
        }

        /// <summary>
        /// Only a true value changes the setting. A false write, as sent when another radio button
        /// in the group takes over, is ignored.
        /// </summary>
        public virtual bool IsLoadErrorIgnore
        {
            get => LoadErrorAction == StrategyLoadErrorAction.IgnoreAndContinue;
            set { if (value) SetLoadErrorAction(StrategyLoadErrorAction.IgnoreAndContinue); }
        }

        public virtual bool IsLoadErrorWait
        {
            get => LoadErrorAction == StrategyLoadErrorAction.Wait;
            set { if (value) SetLoadErrorAction(StrategyLoadErrorAction.Wait); }
        }

        public virtual bool IsLoadErrorAbort
        {
            get => LoadErrorAction == StrategyLoadErrorAction.Abort;
            set { if (value) SetLoadErrorAction(StrategyLoadErrorAction.Abort); }
        }
        #endregion

        /// <summary>
        /// Null means the setting has not been read yet. The first get loads
        /// AutoApplyTemplateFailures with a default of false, and the setter updates both this
        /// cache and the stored setting.
        /// </summary>
        private bool? _loadErrorAutoApply;

        public virtual bool IsLoadErrorAutoApply
        {
            get
            {
                if (!_loadErrorAutoApply.HasValue)
                {
                    _loadErrorAutoApply = applicationSettingsService.GetValue<bool>(ApplicationSettingKey.AutoApplyTemplateFailures, false);
                }
                return _loadErrorAutoApply.Value;
            }
            set
            {
                _loadErrorAutoApply = value;
                applicationSettingsService.SetValue<bool>(ApplicationSettingKey.AutoApplyTemplateFailures, value);
            }
        }

        #region Commands

        /// <summary>
        /// Each access looks the service up again. The keyed lookups below only find a service
        /// registered under exactly that key string.
        /// </summary>
        protected virtual IMessageBoxService MessageBoxService => GetService<IMessageBoxService>();
        protected virtual ICurrentWindowService WindowService => GetService<ICurrentWindowService>();
        protected virtual IDialogService DialogService => GetService<IDialogService>();
        protected IDialogService DialogService_ManageCustomGroups => GetService<IDialogService>("ManageCustomGroupsView");
        protected IDialogService DialogService_ManageSkuLevelExceptions => GetService<IDialogService>("ManageSkuLevelExceptions");
        protected IDialogService DialogService_RoundingSelectView => GetService<IDialogService>("RoundingSelectView");
        protected ISaveFileDialogService SaveFileDialogService => GetService<ISaveFileDialogService>();
        #endregion

        /// <summary>
        /// Only HasUnsavedChanges is forwarded, as IsDirty. Every other service property change is
        /// ignored here.
        /// </summary>
        private void OnPricingStrategyServicePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(pricingStrategyService.HasUnsavedChanges))
            {
                RaisePropertyChanged(nameof(IsDirty));
            }
        }
        public async Task RefreshStrategyAsync()
        {
            try
            {
                IsBusy = true;
                BusyMessage = "Refreshing Strategy";
                // Any resulting change to the step list reaches the view through the service's
                // events. Only failures are reported here.
                await pricingStrategyService.ReloadCurrentStrategyAsync();
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, "Error refreshing strategy");
                MessageBoxService.ShowMessage($"Error refreshing strategy: {ex.Message}",
                    "Strategy Refresh Error", MessageButton.OK, MessageIcon.Error);
            }
            finally
            {
                IsBusy = false;
            }
        }

        public async Task NewStrategyAsync()
        {
            // GetStrategyName returns an empty string both for cancel and for a blank entry, so
            // cancelling also shows this error.
            string newName = GetStrategyName();

            if (string.IsNullOrEmpty(newName))
            {
                MessageBoxService.ShowMessage("You must enter a valid Strategy Name. Try Again!",
                    "Strategy Creation Error", MessageButton.OK, MessageIcon.Error);
                return;
            }
            try
            {
                IsBusy = true;
                BusyMessage = "Creating Strategy";
                // An InvalidOperationException from the service is reported as a duplicate name.
                // Any other exception shows its own message text.
                await pricingStrategyService.CreateStrategyAsync(newName);
                IsBusy = false;
            }
            catch (InvalidOperationException)
            {
                MessageBoxService.ShowMessage("A strategy with that name already exists. Try Again!",
                    "Strategy Creation Error", MessageButton.OK, MessageIcon.Error);
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, $"Error creating strategy {newName}");
                MessageBoxService.ShowMessage($"Error creating strategy: {ex.Message}",
                    "Strategy Creation Error", MessageButton.OK, MessageIcon.Error);
            }
            finally
            {
                IsBusy = false;
            }
        }

        public async Task CopyStrategyAsync()
        {
            string newName = GetStrategyName();
            if (string.IsNullOrEmpty(newName))
            {
                MessageBoxService.ShowMessage("You must enter a valid Strategy Name. Try Again!",
                    "Strategy Copy Error", MessageButton.OK, MessageIcon.Error);
                return;
            }
            try
            {
                IsBusy = true;
                BusyMessage = "Copying Strategy";
                // The copy source is whichever strategy is active at the moment. The confirmation
                // reads CurrentStrategyName again after the await.
                await pricingStrategyService.CopyStrategyAsync(CurrentStrategyName, newName);
                IsBusy = false;
                MessageBoxService.ShowMessage(String.Format("Strategy '{0}' was copied to '{1}'",
                    CurrentStrategyName, newName), "Strategy Copy", MessageButton.OK, MessageIcon.Information);
            }
            catch (InvalidOperationException)
            {
                MessageBoxService.ShowMessage("A strategy with that name already exists. Try Again!",
                    "Strategy Copy Error", MessageButton.OK, MessageIcon.Error);
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, $"Error copying strategy {CurrentStrategyName} to {newName}");
                MessageBoxService.ShowMessage($"Error copying strategy: {ex.Message}",
                    "Strategy Copy Error", MessageButton.OK, MessageIcon.Error);
            }
            finally
            {
                IsBusy = false;
            }
        }

        public async Task RenameStrategyAsync()
        {
            string newName = GetStrategyName();
            if (string.IsNullOrEmpty(newName))
            {
                MessageBoxService.ShowMessage("You must enter a valid Strategy Name. Try Again!",
                    "Strategy Rename Error", MessageButton.OK, MessageIcon.Error);
                return;
            }

            try
            {
                IsBusy = true;
                BusyMessage = "Renaming Strategy";
                // The old name is captured before the await so the confirmation can still name the
                // strategy as it was before the rename.
                string oldName = CurrentStrategyName;
                await pricingStrategyService.RenameStrategyAsync(oldName, newName);
                IsBusy = false;
                MessageBoxService.ShowMessage(String.Format("Strategy '{0}' was renamed to '{1}'", oldName, newName),
                    "Strategy Rename", MessageButton.OK, MessageIcon.Information);
            }
            catch (InvalidOperationException)
            {
                MessageBoxService.ShowMessage("A strategy with that name already exists. Try Again!",
                    "Strategy Rename Error", MessageButton.OK, MessageIcon.Error);
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, $"Error renaming strategy {CurrentStrategyName} to {newName}");
                MessageBoxService.ShowMessage($"Error renaming strategy: {ex.Message}",
                    "Strategy Rename Error", MessageButton.OK, MessageIcon.Error);
            }
            finally
            {
                IsBusy = false;
            }
        }

        public async Task DeleteStrategyAsync()
        {
            // The name is captured once so both confirmations and the delete refer to the same
            // strategy. Each prompt defaults to Yes, the strategy is deleted only after two Yes
            // answers, and no busy state is shown.
            string strategyName = CurrentStrategyName;
            if (MessageBoxService.ShowMessage("Are you sure you want to delete the strategy '" +
                                              strategyName + "'?",
                    "Delete Strategy", MessageButton.YesNo, MessageIcon.Question, MessageResult.Yes) == MessageResult.Yes)
            {
                if (MessageBoxService.ShowMessage("Are you sure? There is no UNDO option.",
                        "Delete Strategy", MessageButton.YesNo, MessageIcon.Question, MessageResult.Yes) == MessageResult.Yes)
                {
                    try
                    {
                        await pricingStrategyService.DeleteStrategyAsync(strategyName);
                        MessageBoxService.ShowMessage("Strategy '" + strategyName + "' was Deleted!",
                            "Strategy Deleted", MessageButton.OK, MessageIcon.Information);
                    }
                    catch (Exception ex)
                    {
                        logger?.LogError(ex, $"Error deleting strategy {strategyName}");
                        MessageBoxService.ShowMessage($"Error deleting strategy: {ex.Message}",
                            "Delete Strategy Error", MessageButton.OK, MessageIcon.Error);
                    }
                }
            }
        }
        public async Task SaveStrategyAsync()
        {
            try
            {
                IsBusy = true;  
                BusyMessage = "Saving Strategy";
                // Errors are caught and shown here and never reach the caller. This also applies
                // when WindowClosingAsync awaits this method.
                await pricingStrategyService.SaveCurrentStrategyAsync();
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, "Error saving strategy");
                MessageBoxService.ShowMessage($"Error saving strategy: {ex.Message}",
                    "Save Strategy Error", MessageButton.OK, MessageIcon.Error);
            }
            finally
            {
                IsBusy = false;
            }
        }
        
        public async Task DeleteCurrentStepAsync()
        {
            if (FocusedStepDisplayModel != null)
            {
                // There is no confirmation. CanDeleteCurrentStepAsync alone decides whether the
                // command is available.
                await pricingStrategyService.DeleteStepAsync(FocusedStepDisplayModel);
            }
        }

        public async Task MoveCurrentStepUpAsync()
        {
            if (!CanMoveCurrentStepUpAsync()) return;
            if (FocusedStepDisplayModel == null) return;

            string focusedItemName = FocusedStepDisplayModel.Name;

            try
            {
                // Only an exact modifier state matches: Alt alone passes -1, Ctrl alone passes 5,
                // and any other state, including Ctrl+Alt or Shift, passes 1.
                int positionsToMove = Keyboard.Modifiers switch
                {
                    ModifierKeys.Alt => -1,     // To top
                    ModifierKeys.Control => 5, // Up 5
                    _ => 1                     // Default: up 1
                };

                await pricingStrategyService.MoveStepUpAsync(FocusedStepDisplayModel, positionsToMove);

                // Set focused item after move completes
                FocusedStepDisplayModel = StepList.FirstOrDefault(s => s.Name == focusedItemName);
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, "Error moving step up");
                // Reset focused item even if move failed
                FocusedStepDisplayModel = StepList.FirstOrDefault(s => s.Name == focusedItemName);
            }
        }

        public async Task MoveCurrentStepDownAsync()
        {
            if (!CanMoveCurrentStepDownAsync()) return;
            if (FocusedStepDisplayModel == null) return;

            string focusedItemName = FocusedStepDisplayModel.Name;

            try
            {
                // The mapping mirrors the up direction: Alt alone passes -1 (to the bottom), Ctrl
                // alone passes 5, and anything else passes 1.
                int positionsToMove = Keyboard.Modifiers switch
                {
                    ModifierKeys.Alt => -1,     // To bottom
                    ModifierKeys.Control => 5, // Down 5
                    _ => 1                     // Default: down 1
                };

                await pricingStrategyService.MoveStepDownAsync(FocusedStepDisplayModel, positionsToMove);

                // Set focused item after move completes
                FocusedStepDisplayModel = StepList.FirstOrDefault(s => s.Name == focusedItemName);
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, "Error moving step down");
                // Reset focused item even if move failed
                FocusedStepDisplayModel = StepList.FirstOrDefault(s => s.Name == focusedItemName);
            }
        }

        public void ActivateDeactivate(bool activate)
        {
            // The same flag is applied to every step through the service. Nothing is refreshed
            // here.
            pricingStrategyService.ActivateDeactivateAllSteps(activate);
        }

        public void ModifierKeyDown(KeyEventArgs e)
        {
            // The key event arguments are ignored. HandleKeys reads Keyboard.Modifiers at call
            // time, so releasing Ctrl resets the captions to "Up 1" and "Down 1".
            HandleKeys();
        }

        private void HandleKeys()
        {
            // Update button text based on modifier keys
            int actionValue = Keyboard.Modifiers switch
            {
                ModifierKeys.Alt => -1,        // Alt key
                ModifierKeys.Control => 5,     // Ctrl key
                _ => 1                         // No modifier
            };
            
            UpdateButtonText(actionValue);
        }

        public void ModifierKeyUp(KeyEventArgs e)
        {
            HandleKeys();
        }

        private void UpdateButtonText(int value)
        {
            // Single source of truth for button text management
            switch (value)
            {
                // -1, 5 and every other value are the only three cases. Any value other than -1 or
                // 5 falls to the one-position captions.
                case -1: // Alt+Up/Down: Move to top/bottom
                    UpButtonText = "To Top";
                    UpButtonTooltip = "Move to the top of the list";
                    DownButtonText = "To Bottom";
                    DownButtonTooltip = "Move to the bottom of the list";
                    break;
                case 5: // Ctrl+Up/Down: Move 5 positions
                    UpButtonText = "Up 5";
                    UpButtonTooltip = "Move up 5 positions";
                    DownButtonText = "Down 5";
                    DownButtonTooltip = "Move down 5 positions";
                    break;
                default: // Normal Up/Down: Move 1 position
                    UpButtonText = "Up 1";
                    UpButtonTooltip = "Move up 1 position";
                    DownButtonText = "Down 1";
                    DownButtonTooltip = "Move down 1 position";
                    break;
            }

            // Notify property changes
            RaisePropertiesChanged(
                nameof(UpButtonText),
                nameof(UpButtonTooltip),
                nameof(DownButtonText),
                nameof(DownButtonTooltip));
        }

        public bool CanLoadSavedSelectionAsync()
        {
            // The last two steps are excluded. Example: with 10 steps, indexes 0 to 7 return true
            // and indexes 8 and 9 return false.
            return FocusedStepDisplayModel != null &&
                   StepList != null &&
                   StepList.IndexOf(FocusedStepDisplayModel) < StepList.Count - 2;
        }

        public bool CanMoveCurrentStepUpAsync()
        {
            // Example: with 10 steps, indexes 1 to 7 can move up. Index 0 is already at the top,
            // and the last two steps never move.
            return FocusedStepDisplayModel != null &&
                   StepList != null &&
                   StepList.IndexOf(FocusedStepDisplayModel) > 0 &&
                   StepList.IndexOf(FocusedStepDisplayModel) < StepList.Count - 2;
        }

        public bool CanMoveCurrentStepDownAsync()
        {
            // Example: with 10 steps, indexes 0 to 6 can move down. Index 7 is already the lowest
            // position a movable step can take.
            return FocusedStepDisplayModel != null &&
                   StepList != null &&
                   StepList.IndexOf(FocusedStepDisplayModel) < StepList.Count - 3;
        }

        public bool CanDeleteCurrentStepAsync()
        {
            // Uses the same rule as CanLoadSavedSelectionAsync, so the last two steps can never be
            // deleted.
            return FocusedStepDisplayModel != null &&
                   StepList != null &&
                   StepList.IndexOf(FocusedStepDisplayModel) < StepList.Count - 2;
        }

        public string GetStrategyName()
        {
            var vm = TextValueViewModel.Create();
            // The Save button is enabled only when the text is not empty. Whitespace-only text
            // passes that check but is rejected by the IsNullOrWhiteSpace test below.
            UICommand commandSave = new UICommand()
            {
                Caption = "Save",
                IsCancel = false,
                IsDefault = true,
                Command = new DelegateCommand<CancelEventArgs>(
                    x => { },
                    x => !string.IsNullOrEmpty(vm.TextValue)
                ),
            };

            var commandResult = DialogService.ShowDialog(
                new[]
                {
                commandSave,
                new UICommand { Id = MessageBoxResult.Cancel, Caption = "Cancel", IsCancel = true, IsDefault = false }
                },
                "Enter Strategy Name", vm
            );
            // Any result other than Save, including Cancel or closing the dialog, returns an empty
            // string.
            if (commandResult == commandSave && !string.IsNullOrWhiteSpace(vm.TextValue))
            {
                // Trim and remove double spaces
                while (vm.TextValue.Contains("  "))
                    vm.TextValue = vm.TextValue.Replace("  ", " ");
                return vm.TextValue.Trim();
            }
            else
                return string.Empty;
        }

        public void Close()
        {
            // Closing through the window service raises the window's closing event, so
            // WindowClosingAsync still checks for unsaved changes.
            WindowService.Close();
        }

        [
        Command
        ]
        public void UseNewView()
        {
            // The flag is set before closing so it is already true by the time the window is gone.
            SwitchToNewView = true;
            WindowService.Close();
        }

        public async Task LoadSavedSelectionAsync()
        {
            // The name is empty when nothing is focused. The flag is set regardless, before the
            // window closes.
            LoadSavedSelectionName = FocusedStepDisplayModel?.Name ?? string.Empty;
            LoadSavedSelectionOnClose = true;
            Close();
        }
        public async Task ShowAffectedItemsAsync()
        {
            // Only the focused step's name is recorded, and CanShowAffectedItemsAsync applies the
            // same rule as CanLoadSavedSelectionAsync.
            ShowAffectedForStepName = FocusedStepDisplayModel?.Name ?? string.Empty; 

            Close();
        }

        public bool CanShowAffectedItemsAsync()
        {
            return CanLoadSavedSelectionAsync();
        }

        public async void WindowClosingAsync(CancelEventArgs e)
        {
            // Check for unsaved changes before closing
            if (IsDirty)
            {
                // A clean strategy lets the window close with no prompt. The prompt defaults to
                // Yes.
                if (MessageBoxService.ShowMessage("Do you want to Save your changes?", "Save Changes?",
                        MessageButton.YesNo, MessageIcon.Question, MessageResult.Yes) == MessageResult.Yes)
                {
                    // This must be set before the first await. The closing event reads e.Cancel as
                    // soon as this async void handler returns at that await.
                    e.Cancel = true; // Cancel closing while saving
                    try
                    {
                        IsBusy = true;
                        BusyMessage = "Saving changes...";
                        // After the save, closing is requested again through the dispatcher at
                        // Background priority, outside the current closing event. An
                        // InvalidOperationException from that Close is ignored, and the second
                        // pass through this handler closes without prompting only when IsDirty has
                        // become false.
                        await SaveStrategyAsync();
                        // Close the window after saves
                        dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() =>
                        {
                            try
                            {
                                WindowService.Close();
                            }
                            catch (InvalidOperationException)
                            {
                            }
                        }));
                    }
                    catch (Exception ex)
                    {
                        logger?.LogError(ex, "Error saving strategy during window close");
                        MessageBoxService.ShowMessage($"Error saving changes: {ex.Message}",
                            "Save Error", MessageButton.OK, MessageIcon.Error);
                    }
                    finally
                    {
                        IsBusy = false;
                    }
                }
                else
                {
                    // Revert changes and close
                    try
                    {
                        // Here e.Cancel stays false, so the window closes while the revert is
                        // still being awaited. Revert failures are only logged.
                        IsBusy = true;
                        BusyMessage = "Discarding changes...";
                        await pricingStrategyService.RevertCurrentStrategyChangesAsync(false);
                    }
                    catch (Exception ex)
                    {
                        // Just log, don't show message
                        logger?.LogError(ex, "Error reverting strategy after cancel");
                    }
                    finally
                    {
                        IsBusy = false;
                    }
                }
            }
        }

        public async void ButtonClicked(string buttonName)
        {
            // Names are matched case-insensitively, and unknown names do nothing. A null name
            // throws inside the try and is only logged.
            try
            {
                // Process button clicks independent of the service subscription
                if (buttonName.Equals("CustomGroups", StringComparison.OrdinalIgnoreCase))
                    ManageCustomGroups();
                else if (buttonName.Equals("SkuLevelExceptions", StringComparison.OrdinalIgnoreCase))
                    await ManageSkuLevelExceptions();
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, $"Error in ButtonClicked for {buttonName}: {ex.Message}");
            }
        }

        public async void ManageCustomGroups()
        {
            try
            {
                // The dialog's view model gets this instance as its parent before the modal dialog
                // is shown.
                var viewModel = DI.Get<ManageCustomGroupsViewModel>();
                await viewModel.InitializeManageCustomGroupsViewModelAsync(null, false);

                POCOViewModelExtensions.SetParentViewModel(viewModel, this);

                // ShowDialog blocks until the dialog closes, so the reload below always sees the
                // edited custom groups.
                DialogService_ManageCustomGroups.ShowDialog(
                     dialogCommands: Array.Empty<UICommand>(),
                     title: "Manage Custom Groups",
                     documentType: "Dialog",
                     viewModel: viewModel);

                // The step is reloaded by the literal name "Custom Groups". A reload failure is
                // logged separately, so it is not reported as a dialog failure.
                try
                {
                    // Reload 'Custom Groups' step after dialog closes
                    await pricingStrategyService.ReloadStrategyStepByNameAsync("Custom Groups");
                }
                catch (Exception reloadEx)
                {
                    logger?.LogError(reloadEx, "Error reloading Custom Groups step after dialog close");
                }
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, ex.Message);
            }
        }

        public async Task ManageSkuLevelExceptions()
        {
            try
            {
                IsBusy = true;
                BusyMessage = "Loading Sku Level Exceptions...";

                // The shared exceptions model is re-initialised before every opening, so the
                // dialog never shows data left over from an earlier use.
                await skuLevelExceptionsModel.InitializeSkuLevelExceptionsModelAsync();

                DialogService_ManageSkuLevelExceptions.ShowDialog(
                    dialogCommands: Array.Empty<UICommand>(),
                    title: "Manage Sku Level Exceptions",
                    viewModel: skuLevelExceptionsModel);

                // After dialog is closed, always reload the SKU Level Exceptions step
                try
                {
                    // The "Sku Level Exceptions" step is reloaded by name after the modal dialog
                    // closes. A failure here is logged but does not show the outer error message.
                    await pricingStrategyService.ReloadStrategyStepByNameAsync("Sku Level Exceptions");
                }
                catch (Exception reloadEx)
                {
                    logger?.LogError(reloadEx, "Error reloading SKU Level Exceptions step after dialog close");
                }
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, "Error managing SKU level exceptions");
                MessageBoxService.ShowMessage($"Error managing SKU level exceptions: {ex.Message}",
                    "SKU Level Exceptions Error", MessageButton.OK, MessageIcon.Error);
            }
            finally
            {
                IsBusy = false;
            }
        }

        public void SetRounding()
        {
            var viewModel = RoundingSelectViewModel.Create(
                roundingSchemeService.RoundingSchemeNames,
                roundingSchemeService.ActiveSchemeName);
            // The Select button stays disabled until a scheme is clicked, because
            // SchemeNameSelectedIndex is negative until then.
            UICommand commandSelect = new UICommand()
            {
                Caption = "Select",
                IsCancel = false,
                IsDefault = true,
                Command = new DelegateCommand<CancelEventArgs>(
                    x => { },
                    x => viewModel.SchemeNameSelectedIndex >= 0 // can't make selection without actually clicking on the scheme
                )
            };

            var commandResult = DialogService_RoundingSelectView.ShowDialog(
                new[] {
                commandSelect,
                new UICommand { Id = MessageBoxResult.Cancel, Caption = "Cancel", IsCancel = true, IsDefault = false }
                },
                "Choose Rounding Scheme", viewModel
            );
            // Only Select applies the chosen scheme to the active steps. Cancel or closing the
            // dialog leaves every step unchanged.
            if (commandResult == commandSelect)
            {
                var schemeName = viewModel.SchemeNameSelected;
                pricingStrategyService.SetRoundingForActiveSteps(schemeName);
            }
        }

        public async Task ExportToExcel()
        {
            IsBusy = true;
            BusyMessage = "Exporting to Excel - Please Wait...";
            // The one-second delay yields to the dispatcher so the busy overlay and its message
            // are drawn before the workbook is built.
            await Task.Delay(1000);
            
            try
            {
                var strategyStepsWorksheet = "Strategy Steps";
                var customGroupsWorksheet = "Custom Groups";
                var skuLevelExceptionsWorksheet = "Sku Level Exceptions";

                // The workbook is disposed when the using block ends, including on every early
                // return below. Sheet 0 is renamed and the other two sheets are appended after it.
                using (Workbook excel = new Workbook())
                {
                    excel.Options.Cells.AutoFitMergedCellRowHeight = true;
                    excel.Worksheets[0].Name = strategyStepsWorksheet;
                    excel.Worksheets.Add(customGroupsWorksheet);
                    excel.Worksheets.Add(skuLevelExceptionsWorksheet);

                    // Building Strategy Steps worksheet
                    try
                    {
                        // Each builder has its own catch. A failing sheet shows a warning, keeps
                        // whatever it had written, and the export carries on with the remaining
                        // sheets and the save.
                        BuildStrategyStepsWorksheet(excel.Worksheets[0]);
                    }
                    catch (Exception ex)
                    {
                        logger?.LogError(ex, "Error building strategy steps worksheet");
                        MessageBoxService.ShowMessage($"Warning: Could not export strategy steps data. {ex.Message}", 
                            "Export Warning", MessageButton.OK, MessageIcon.Warning);
                    }

                    // Building Custom Groups worksheet
                    try
                    {
                        await BuildCustomGroupsWorksheet(excel.Worksheets[customGroupsWorksheet]);
                    }
                    catch (Exception ex)
                    {
                        logger?.LogError(ex, "Error building custom groups worksheet");
                        MessageBoxService.ShowMessage($"Warning: Could not export custom groups data. {ex.Message}", 
                            "Export Warning", MessageButton.OK, MessageIcon.Warning);
                    }

                    // Building Sku Level Exceptions worksheet
                    try
                    {
                        await BuildSkuLevelExceptionsWorksheet(excel.Worksheets[skuLevelExceptionsWorksheet]);
                    }
                    catch (Exception ex)
                    {
                        logger?.LogError(ex, "Error building SKU level exceptions worksheet");
                        MessageBoxService.ShowMessage($"Warning: Could not export SKU exceptions data. {ex.Message}", 
                            "Export Warning", MessageButton.OK, MessageIcon.Warning);
                    }

                    // Create an excel file path using the global export path configuration
                    var basePath = applicationSettingsService.GetFenteBexubPath("StrategyExports");
                    // The file name follows the pattern "Pricing Strategy-<active
                    // name>-<yyyy-MM-dd>.xlsx", so an export on the same day overwrites the
                    // previous file.
                    var fileName = $"Pricing Strategy-{pricingStrategyService.ActiveStrategyName}-{DateTime.Now:yyyy-MM-dd}.xlsx";
                    var dataFileName = Path.Combine(basePath, fileName);

                    // Test if file is already open
                    bool inUse = true;
                    // Example: the first failed delete raises retryCount to 1, asks about "Attempt
                    // 1 of 3" and waits a second. A second failure does the same for attempt 2. A
                    // third failure reaches 3, shows the final error and returns without saving.
                    int retryCount = 0;

                    while (inUse && retryCount < 3)
                    {
                        try
                        {
                            if (File.Exists(dataFileName))
                                File.Delete(dataFileName);
                            inUse = false;
                        }
                        catch (UnauthorizedAccessException uaEx)
                        {
                            logger?.LogWarning(uaEx, $"File access denied (attempt {retryCount + 1}): {dataFileName}");
                            retryCount++;
                            if (retryCount >= 3)
                            {
                                MessageBoxService.ShowMessage(
                                    $"Cannot save file - access denied after {retryCount} attempts.\n\nPlease close Excel if it has the file open and try again.",
                                    "File Access Error", MessageButton.OK, MessageIcon.Error);
                                return;
                            }
                            var result = MessageBoxService.ShowMessage(
                                $"File is in use or access denied.\n\nAttempt {retryCount} of {3}\n\nClick OK to retry or Cancel to abort.",
                                "File Access Error", MessageButton.OKCancel, MessageIcon.Warning);
                            if (result != MessageResult.OK)
                                return;

                            // OK on the retry prompt waits one second and loops back to attempt
                            // the delete again. Cancel returns without saving.
                            await Task.Delay(1000); // 1 sec delay before retry
                        }
                        catch (IOException ioEx)
                        {
                            // Unlike access denial, any IOException ends the export at once with
                            // no retry.
                            logger?.LogError(ioEx, $"IO error accessing file: {dataFileName}");
                            MessageBoxService.ShowMessage($"File system error: {ioEx.Message}\n\nPlease check the export path and try again.",
                                "File System Error", MessageButton.OK, MessageIcon.Error);
                            return;
                        }
                        catch (Exception ex)
                        {
                            logger?.LogError(ex, $"Unexpected error handling file: {dataFileName}");
                            MessageBoxService.ShowMessage($"Unexpected error: {ex.Message}", "File Error", MessageButton.OK, MessageIcon.Error);
                            return;
                        }
                    }

                    // Save the Excel document
                    try
                    {
                        // Setting the first sheet active makes the saved file open on the Strategy
                        // Steps sheet.
                        excel.Worksheets.ActiveWorksheet = excel.Worksheets[0];
                        excel.SaveDocument(dataFileName);
                    }
                    catch (Exception ex)
                    {
                        logger?.LogError(ex, $"Failed to save Excel document: {dataFileName}");
                        MessageBoxService.ShowMessage($"Failed to save Excel file: {ex.Message}", 
                            "Save Error", MessageButton.OK, MessageIcon.Error);
                        return;
                    }

                    // Verify file was created
                    if (File.Exists(dataFileName))
                    {
                        try
                        {
                            // Show STRONG confirmation that export actually worked
                            var excelType = Type.GetTypeFromProgID("Excel.Application");

                            // GetTypeFromProgID returns null when no Excel COM registration
                            // exists, so the offer to open the file appears only where Excel is
                            // registered. Otherwise a plain confirmation is shown.
                            if (excelType != null)
                            {
                                StringBuilder sb = new StringBuilder();
                                sb.AppendLine($"Exported {pricingStrategyService.ActiveStrategyName} Pricing Strategy to a Microsoft Excel File");
                                sb.AppendLine($"{dataFileName}.");
                                sb.AppendLine(string.Empty);
                                sb.AppendLine("Would you like to open this file in Excel?");

                                if (MessageBoxService.ShowMessage(sb.ToString(), "Exported to Excel", MessageButton.YesNo, MessageIcon.Question) == MessageResult.Yes)
                                {
                                    try
                                    {
                                        Helper.ExcelHelper.TryOpenExcelFile(dataFileName);
                                    }
                                    catch (System.ComponentModel.Win32Exception ex)
                                    {
                                        logger?.LogError(ex, $"Failed to open Excel file: {dataFileName}");
                                        MessageBoxService.ShowMessage($"Could not open file. Please ensure Excel is installed.\n\nError: {ex.Message}", 
                                            "Open File Error", MessageButton.OK, MessageIcon.Warning);
                                    }
                                    catch (Exception ex)
                                    {
                                        logger?.LogError(ex, $"Unexpected error opening Excel file: {dataFileName}");
                                        MessageBoxService.ShowMessage($"Failed to open Excel file: {ex.Message}", 
                                            "Open File Error", MessageButton.OK, MessageIcon.Error);
                                    }
                                }
                            }
                            else
                            {
                                MessageBoxService.ShowMessage($"Exported {pricingStrategyService.ActiveStrategyName} to Excel file:\n{dataFileName}.",
                                    "Exported", MessageButton.OK, MessageIcon.Information);
                            }
                        }
                        catch (Exception ex)
                        {
                            logger?.LogError(ex, "Error in post-export operations");
                            // Don't fail the whole operation just because post-export actions failed
                            MessageBoxService.ShowMessage($"Export completed but encountered an error: {ex.Message}", 
                                "Export Warning", MessageButton.OK, MessageIcon.Warning);
                        }
                    }
                    else
                    {
                        // This message appears only when SaveDocument did not throw but the file
                        // still cannot be found.
                        MessageBoxService.ShowMessage("Export to Excel FAILED - file was not created!",
                            "Export ERROR", MessageButton.OK, MessageIcon.Error);
                    }
                }
            }
            catch (OutOfMemoryException memEx)
            {
                // Out-of-memory failures get their own message. Every other failure falls through
                // to the general catch below.
                logger?.LogError(memEx, "Out of memory during Excel export");
                MessageBoxService.ShowMessage($"Export failed due to insufficient memory. Try closing other applications and try again.", 
                    "Memory Error", MessageButton.OK, MessageIcon.Error);
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, "Unexpected error during Excel export");
                MessageBoxService.ShowMessage($"Export failed with unexpected error: {ex.Message}", 
                    "Export Error", MessageButton.OK, MessageIcon.Error);
            }
            finally
            {
                // Every early return above passes through here, so IsBusy is always cleared when
                // the export ends.
                IsBusy = false;
            }
        }

        private async Task BuildCustomGroupsWorksheet(Worksheet worksheet)
        {
            // The title and date rows take rows 1 and 2, merged across A to K. The Import call
            // below writes the column headers at zero-based row 3, which is row 4, the row the A4
            // ranges style.
            SetHeaderRows(worksheet, "A1:K1");

            try
            {
                // Prepare and import headers for summary data for custom groups.
                string[] values = {
                    "#", "Group Name", "# of Skus", "Rounding", "Active", "Set Future Price To", "Conditions"
                };
                worksheet.Import(values, 3, 0, false);

                CellRange rangeToStyle = worksheet.Range["A4:I4"];
                rangeToStyle.Font.Bold = true;
                rangeToStyle.Alignment.Horizontal = SpreadsheetHorizontalAlignment.Center;

                // Conditions is wider then the other columns so it's merged into three columns here.
                CellRange conditionsRange = worksheet.Range["G4:I4"];
                // The Conditions header is merged across G4 to I4, the same columns where each
                // group's condition rows are later imported.
                worksheet.MergeCells(conditionsRange);
                conditionsRange.Alignment.Horizontal = SpreadsheetHorizontalAlignment.Center;

                // Get the custom group data async
                var groupSteps = await customGroupsService.GetCustomGroupSettingsAsync(pricingStrategyService.ActiveStrategyName);
                
                // A null result leaves the sheet with only its title and header rows.
                if (groupSteps == null)
                {
                    logger?.LogWarning("Custom group settings list is null, skipping custom groups export");
                    return;
                }

                // One ArrayList is reused for the summary row, the condition rows and the SKU
                // rows, and is cleared after each import.
                var listDataSource = new ArrayList();
                // Add custom group summary data to worksheet
                foreach (var step in groupSteps.OrderBy(x => x.Sequence))
                {
                    try
                    {
                        // When the group uses rounding, its scheme name is shown, or "Unknown" if
                        // that is null. Otherwise the scheme is read from the group instructions,
                        // falling back to "No Rounding".
                        var customGroup = new CustomGroupExcelModel()
                        {
                            Sequence = step.Sequence,
                            Name = step.GroupName ?? "Unknown",
                            SkuCount = step.SkuCount,
                            Rounding = step.UseRounding ? step.RoundingSchemeName ?? "Unknown" : 
                                     CustomGroupRuleTextReader.RoundingScheme(step.GroupInstructions) ?? "No Rounding",
                            Active = step.Active,
                            FuturePrice = GetFuturePriceActionFromSettings(step)
                        };
                        listDataSource.Add(customGroup);
                        // The used row count serves as the next free zero-based row, because the
                        // used range starts at the A1 title. Example: after the header in row 4,
                        // RowCount is 4, so the first group is written at index 4, which is row 5.
                        worksheet.Import(listDataSource, worksheet.GetUsedRange().RowCount, 0);
                        listDataSource.Clear();
                        worksheet.Columns.AutoFit(0, worksheet.GetUsedRange().ColumnCount);

                        // Process any conditions (shown in the third column next to the data)
                        if (step.Conditions != null && step.Conditions.Count > 0)
                        {
                            // A missing ConditionDetails list gives an empty value. The regex pads
                            // whole-word "and" or "or" with spaces, so "A-or-B" becomes "A- or
                            // -B", while "10or20" has no word boundary and stays unchanged.
                            step.Conditions.ForEach(condition =>
                            {
                                try
                                {
                                    listDataSource.Add(new StrategyStepDetailConditionModel()
                                    {
                                        Condition = condition.ConditionName ?? string.Empty,
                                        ConditionText = condition.IncludeExclude.ToString(),
                                        Value = Regex.Replace(string.Join(", ", condition.ConditionDetails?.Select(d => d.Text) ?? Array.Empty<string>()),
                                            @"\b(and|or)\b", " $1 ")
                                    });
                                }
                                catch (Exception ex)
                                {
                                    logger?.LogWarning(ex, $"Error processing condition for group {step.GroupName}");
                                }
                            });
                        }

                        // get store limit condition from group instructions
                        var storeLimit = CustomGroupRuleTextReader.StoreLimit(step.GroupInstructions);
                        // A store limit read from the instructions adds one more condition row:
                        // the action name, "is equal to", and the stores joined with commas.
                        if (storeLimit != null)
                        {
                            var (action, stores) = storeLimit.Value;
                            listDataSource.Add(new StrategyStepDetailConditionModel()
                            {
                                Condition = action,
                                ConditionText = "is equal to",
                                Value = string.Join(", ", stores),
                            });
                        }

                        // Example: if the group's summary row went to index 4, RowCount is now 5
                        // and conditionStartRow is 4. The formatting loop then covers A1-notation
                        // rows 5 onward, one row per collected condition.
                        var conditionStartRow = worksheet.GetUsedRange().RowCount - 1;
                        for (int i = conditionStartRow + 1; i <= conditionStartRow + listDataSource.Count; i++)
                        {
                            try
                            {
                                Cell cell = worksheet.Cells[$"I{i}"];
                                cell.Alignment.Horizontal = SpreadsheetHorizontalAlignment.Left;
                                cell.Alignment.Vertical = SpreadsheetVerticalAlignment.Top;
                                Cell cell2 = worksheet.Cells[$"J{i}"];
                                cell2.Alignment.Horizontal = SpreadsheetHorizontalAlignment.Center;
                                cell2.Alignment.Vertical = SpreadsheetVerticalAlignment.Top;
                                Cell cell3 = worksheet.Cells[$"K{i}"];
                                cell3.ColumnWidthInCharacters = 50;
                                cell3.Alignment.WrapText = true;
                                Row row = worksheet.Rows[i];
                                row.AutoFitRows();
                                row.AutoFit();
                            }
                            catch (Exception ex)
                            {
                                logger?.LogWarning(ex, $"Error formatting condition row {i}");
                            }
                        }

                        // The condition list might be longer than the general list, so we might need to export
                        // some cells into A-B column. Note: currently untested in test data because we don't
                        // have such cases
                        if (listDataSource.Count > 0)
                        {
                            // The conditions start on the group's own summary row at column index
                            // 6 (G), under the merged Conditions header.
                            worksheet.Import(listDataSource, conditionStartRow, 6);
                            listDataSource.Clear();
                        }

                        // Process SKUs for the group
                        if (step.Skus != null && step.Skus.Count > 0)
                        {
                            step.Skus.ForEach(sku =>
                            {
                                try
                                {
                                    listDataSource.Add(new CustomGroupSkuDetailExcelModel()
                                    {
                                        Sku = sku.Sku ?? string.Empty,
                                        Description = sku.Description ?? string.Empty
                                    });
                                }
                                catch (Exception ex)
                                {
                                    logger?.LogWarning(ex, $"Error processing SKU for group {step.GroupName}");
                                }
                            });

                            // Similar to conditions, we create a table with Sku and Description - but here
                            // we create the table below the main data.
                            var rowCount = worksheet.GetUsedRange().RowCount;
                            for (int i = rowCount + 1; i <= rowCount + listDataSource.Count; i++)
                            {
                                try
                                {
                                    Row row = worksheet.Rows[i];
                                    row.AutoFitRows();
                                    row.AutoFit();
                                }
                                catch (Exception ex)
                                {
                                    logger?.LogWarning(ex, $"Error formatting SKU row {i}");
                                }
                            }
                            if (listDataSource.Count > 0)
                                worksheet.Import(listDataSource, rowCount, 2);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failing group is logged and skipped, and the loop goes on with the
                        // next group.
                        logger?.LogError(ex, $"Error processing custom group: {step.GroupName}");
                        // Continue with other groups rather than failing completely
                    }
                }
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, "Error building custom groups worksheet");
                // Rethrowing lets ExportToExcel show its warning for this sheet.
                throw; // Re-throw to be handled by caller
            }
        }

        private string GetFuturePriceActionFromSettings(CustomGroupSettingsModel settings)
        {
            try
            {
                // Check if we have FuturePriceSettings with a selected price level
                if (settings.FuturePriceSettings?.SelectedPriceLevel != null)
                {
                    // A selected price level always takes precedence over the instruction text.
                    return settings.FuturePriceSettings.SelectedPriceLevel.ToString();
                }
                
                // Fallback to checking group instructions
                if (!string.IsNullOrEmpty(settings.GroupInstructions))
                {
                    // The tokens are checked with a case-sensitive Contains in this order: RETAIL,
                    // LEVEL1, MARGIN. Text holding both the MARGIN and RETAIL tokens therefore
                    // gives "Retail", and text with none of them gives "Unknown".
                    if (settings.GroupInstructions.Contains("ACTIONLEVEL~RETAIL"))
                        return "Retail";
                    if (settings.GroupInstructions.Contains("ACTIONLEVEL~LEVEL1"))
                        return "Level 1";
                    if (settings.GroupInstructions.Contains("ACTIONLEVEL~MARGIN"))
                        return "Margin";
                }
                
                return "Unknown";
            }
            catch (Exception ex)
            {
                logger?.LogWarning(ex, "Error determining future price action for group {GroupName}", settings.GroupName);
                return "Unknown";
            }
        }

        private async Task BuildSkuLevelExceptionsWorksheet(Worksheet worksheet)
        {
            // The title here is merged across A1 to G1, and SetHeaderRows derives A2 to G2 for the
            // date row.
            SetHeaderRows(worksheet, "A1:G1");

            try
            {
                string[] values1 = new string[] {
                    "#", "Sku", "Description", "Exception Type", "Set Future Price To", "Active", "Rounding", "Stores"
                };
                // The eight column headers start at zero-based row 3, which is row 4, the row
                // styled just below.
                worksheet.Import(values1, 3, 0, false);

                CellRange rangeToStyle = worksheet.Range["A4:I4"];
                rangeToStyle.Font.Bold = true;
                rangeToStyle.Alignment.Horizontal = SpreadsheetHorizontalAlignment.Center;

                // Initialization failure is wrapped in an InvalidOperationException and rethrown
                // by the outer catch, so ExportToExcel shows it as the SKU exceptions warning.
                try
                {
                    // Initialize the SKU level exceptions model
                    await skuLevelExceptionsModel.InitializeSkuLevelExceptionsModelAsync();
                }
                catch (Exception ex)
                {
                    logger?.LogError(ex, "Failed to initialize SKU level exceptions model");
                    throw new InvalidOperationException("Could not initialize SKU exceptions data for export", ex);
                }

                if (skuLevelExceptionsModel.SkuLevelExceptionList != null)
                {
                    foreach (var step in skuLevelExceptionsModel.SkuLevelExceptionList)
                    {
                        try
                        {
                            var listDataSource = new ArrayList();
                            // The sequence number is the item's 1-based position in the list.
                            // Replace removes every "to " in the action, so "to Retail" becomes
                            // "Retail".
                            listDataSource.Add(new SkuLevelExceptionExcelModel()
                            {
                                Sequence = skuLevelExceptionsModel.SkuLevelExceptionList.IndexOf(step) + 1,
                                Sku = step.Sku ?? string.Empty,
                                Description = step.Description ?? string.Empty,
                                ExceptionType = step.ExceptionType ?? string.Empty,
                                FuturePrice = step.InstructionSet?.Action?.Replace("to ", string.Empty) ?? string.Empty,
                                Active = step.Active,
                                Rounding = step.UseRounding ? step.InstructionSet?.RoundingName ?? "Unknown" : "No Rounding",
                                Stores = step.Stores ?? string.Empty
                            });
                            // Each item is imported on its own at the next free row, so a failing
                            // item leaves no gap and the later items still follow.
                            worksheet.Import(listDataSource, worksheet.GetUsedRange().RowCount, 0);
                            listDataSource.Clear();
                        }
                        catch (Exception ex)
                        {
                            logger?.LogError(ex, $"Error processing SKU exception: {step.Sku}");
                            // Continue with other items rather than failing completely
                        }
                    }
                }
                else
                {
                    logger?.LogWarning("SKU level exception list is null, no data to export");
                }

                try
                {
                    // Column auto-fit has its own catch, so a failure here only logs a warning and
                    // keeps the rows already written.
                    worksheet.Columns.AutoFit(0, worksheet.GetUsedRange().ColumnCount);
                }
                catch (Exception ex)
                {
                    logger?.LogWarning(ex, "Error auto-fitting columns in SKU exceptions worksheet");
                }
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, "Error building SKU level exceptions worksheet");
                throw; // Re-throw to be handled by caller
            }
        }
        
        private void BuildStrategyStepsWorksheet(Worksheet worksheet)
        {
            // Uses the default A1:K1 title range. This builder has no catch of its own, so any
            // exception goes straight to ExportToExcel's warning for this sheet.
            SetHeaderRows(worksheet);
            string[] values = new string[] {
                "#", "Name", "# of Skus", "Rounding", "Active", "Set Future Price To", "Type of Skus", "Price Decreases", "Conditions"};
            worksheet.Import(values, 3, 0, false);

            CellRange rangeToStyle = worksheet.Range["A4:I4"];
            rangeToStyle.Font.Bold = true;
            rangeToStyle.Alignment.Horizontal = SpreadsheetHorizontalAlignment.Center;
            // Conditions header is wider than the other columns
            CellRange rangeToMerge = worksheet.Range["I4:K4"];
            // The Conditions header spans I4 to K4, matching column index 8 (I) where each step's
            // condition rows are imported.
            worksheet.MergeCells(rangeToMerge);
            rangeToMerge.Alignment.Horizontal = SpreadsheetHorizontalAlignment.Center;

            // Import SteList to export
            foreach (var step in StepList.Where(x => x.Model.StepType == StrategyStepType.Standard).OrderBy(x => x.Sequence))
            {
                var listDataSource = new ArrayList();
                // Only Standard steps are exported, in Sequence order. The switch below maps 0 and
                // 1 to the vendor-specific texts and any other index to "ALL Skus", using the same
                // codes as SkuViewList.
                var _step = step.Model;
                // Ensure we always have a string value for application type
                var applyTo = _step.ApplyToSkusSelectedIndex switch
                {
                    0 => applicationSettingsService.PrimaryVendorNameShort + " Skus",
                    1 => "Non-" + applicationSettingsService.PrimaryVendorNameShort + " Skus",
                    _ => "ALL Skus",
                };

                // The "to " text is stripped from the future price action, and a missing action
                // becomes an empty string. NoDecreases is shown as either "No Decreases" or
                // "Allowed".
                listDataSource.Add(new StrategyStepExcelModel()
                {
                    Sequence = _step.Sequence,
                    Name = _step.Name,
                    SkuCount = _step.SkuCount,
                    Rounding = _step.UseRounding ? _step.RoundingSchemeName : "No Rounding",
                    Active = _step.Active,
                    FuturePrice = _step.FuturePriceAction?.Replace("to ", string.Empty) ?? string.Empty,
                    ApplyToSkus = applyTo, // Now guaranteed to be a non-null string
                    Decreases = _step.NoDecreases ? "No Decreases" : "Allowed"
                });
                // The step row goes to the next free zero-based row, because the used range starts
                // at the A1 title.
                worksheet.Import(listDataSource, worksheet.GetUsedRange().RowCount, 0);
                listDataSource.Clear();

                if (_step.Conditions != null && _step.Conditions.Count > 0)
                {
                    foreach (var condition in _step.Conditions)
                    {
                        listDataSource.Add(new StrategyStepDetailConditionModel()
                        {
                            Condition = condition.ConditionName,
                            ConditionText = condition.ConditionEquals,
                            Value = Regex.Replace(string.Join(", ", condition.Values),
                            @"\b(and|or)\b", " $1 "),
                        });
                    }
                }
                worksheet.Columns.AutoFit(0, worksheet.GetUsedRange().ColumnCount);
                // This is the zero-based index of the step row just written. The condition rows
                // below start there, on the step's own row.
                var conditionStartRow = worksheet.GetUsedRange().RowCount - 1; 
                for (int i = conditionStartRow + 1; i <= conditionStartRow + listDataSource.Count; i++)
                {
                    Cell cell = worksheet.Cells[$"I{i}"];
                    cell.Alignment.Horizontal = SpreadsheetHorizontalAlignment.Left;
                    cell.Alignment.Vertical = SpreadsheetVerticalAlignment.Top;
                    Cell cell2 = worksheet.Cells[$"J{i}"];
                    cell2.Alignment.Horizontal = SpreadsheetHorizontalAlignment.Center;
                    cell2.Alignment.Vertical = SpreadsheetVerticalAlignment.Top;
                    Cell cell3 = worksheet.Cells[$"K{i}"];
                    // Column K is fixed at 50 characters with wrapping so long condition values
                    // grow the row height instead of the column width.
                    cell3.ColumnWidthInCharacters = 50;
                    cell3.Alignment.WrapText = true;
                    Row row = worksheet.Rows[i];
                    row.AutoFitRows();
                    row.AutoFit();
                }

                // The conditions go to column index 8 (I), beside the step's summary columns.
                if (listDataSource.Count > 0)
                    worksheet.Import(listDataSource, conditionStartRow, 8);
            }
        }
        
        private void SetHeaderRows(Worksheet worksheet, string range = "A1:K1")
        {
            // Row 1 gets a merged, bold, 18-point, centred title.
            CellRange headerRange = worksheet.Range[range];
            headerRange.Font.Bold = true;
            headerRange.Font.Size = 18;
            headerRange.Alignment.Horizontal = SpreadsheetHorizontalAlignment.Center;
            worksheet.MergeCells(headerRange);

            // The date row range is derived by replacing the digit 1 with 2: "A1:K1" becomes
            // "A2:K2" and "A1:G1" becomes "A2:G2".
            worksheet.MergeCells(worksheet.Range[range.Replace("1","2")]);
            worksheet.Range["A2:K2"].Alignment.Horizontal = SpreadsheetHorizontalAlignment.Center;

            // The title combines the global configuration's active strategy name with the sheet
            // name, for example "Base - Custom Groups". Row 2 holds the current short date and
            // short time in the current culture.
            worksheet.Cells["A1"].Value = globalFileConfigService.ActiveStrategyName +" - " + worksheet.Name;
            worksheet.Cells["A2"].Value = $"{DateTime.Now:d} {DateTime.Now:t}";
        }

        public void Dispose()
        {
            // All seven handlers are removed. The publishers keep this instance reachable through
            // their delegates until that happens.
            this.pricingStrategyService.PropertyChanged -= OnPricingStrategyServicePropertyChanged;
            this.pricingStrategyService.ActiveStrategyChanging -= OnActiveStrategyChanging;
            this.pricingStrategyService.ActiveStrategyChanged -= OnActiveStrategyChanged;
            this.pricingStrategyService.StrategyListChanged -= OnStrategyListChanged;
            this.pricingStrategyService.StepsChanged -= OnStepsChanged;
            this.pricingStrategyService.RefreshDisplayNeeded -= OnRefreshDisplayNeeded;
            this.progressService.OnProgressEvent -= OnProgressServiceEventHandler;

            GC.SuppressFinalize(this);
        }
        public async Task MoveStepToPositionAsync(int targetPosition)
        {
            // The target position is zero-based. Focus is restored by name afterwards, both on
            // success and on failure, because the service may have replaced the step instances.
            if (FocusedStepDisplayModel == null || StepList == null)
                return;

            string focusedItemName = FocusedStepDisplayModel.Name;

            // Disable controls while moving
            IsBusy = true;
            BusyMessage = "Moving step...";
            // The short delay yields to the dispatcher so the busy message shows before the move
            // starts.
            await Task.Delay(50);

            try
            {
                await pricingStrategyService.MoveStepToPositionAsync(FocusedStepDisplayModel, targetPosition);

                // Restore focus
                FocusedStepDisplayModel = StepList.FirstOrDefault(s => s.Name == focusedItemName);
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, $"Error moving step to position {targetPosition}");
                MessageBoxService.ShowMessage($"Error moving step: {ex.Message}",
                    "Move Error", MessageButton.OK, MessageIcon.Error);
                FocusedStepDisplayModel = StepList.FirstOrDefault(s => s.Name == focusedItemName);
            }
            finally
            {
                IsBusy = false;
            }
        }

        public async Task MoveStepUpByAsync(int positions)
        {
            // Unlike MoveCurrentStepUpAsync, this checks only for a focused step and leaves limits
            // on the position count to the service.
            if (FocusedStepDisplayModel == null)
                return;

            string focusedItemName = FocusedStepDisplayModel.Name;

            IsBusy = true;
            BusyMessage = "Moving step...";
            await Task.Delay(50);

            try
            {
                await pricingStrategyService.MoveStepUpAsync(FocusedStepDisplayModel, positions);
                FocusedStepDisplayModel = StepList.FirstOrDefault(s => s.Name == focusedItemName);
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, $"Error moving step up by {positions}");
                MessageBoxService.ShowMessage($"Error moving step: {ex.Message}",
                    "Move Error", MessageButton.OK, MessageIcon.Error);
                FocusedStepDisplayModel = StepList.FirstOrDefault(s => s.Name == focusedItemName);
            }
            finally
            {
                IsBusy = false;
            }
        }

        public async Task MoveStepDownByAsync(int positions)
        {
            // Like MoveStepUpByAsync, only a missing focus is rejected here. The position count
            // goes to the service unchecked.
            if (FocusedStepDisplayModel == null)
                return;

            string focusedItemName = FocusedStepDisplayModel.Name;

            IsBusy = true;
            BusyMessage = "Moving step...";
            await Task.Delay(50);

            try
            {
                await pricingStrategyService.MoveStepDownAsync(FocusedStepDisplayModel, positions);
                FocusedStepDisplayModel = StepList.FirstOrDefault(s => s.Name == focusedItemName);
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, $"Error moving step down by {positions}");
                MessageBoxService.ShowMessage($"Error moving step: {ex.Message}",
                    "Move Error", MessageButton.OK, MessageIcon.Error);
                FocusedStepDisplayModel = StepList.FirstOrDefault(s => s.Name == focusedItemName);
            }
            finally
            {
                IsBusy = false;
            }
        }

        public async Task MoveStepToTopAsync()
        {
            if (!CanMoveCurrentStepUpAsync() || FocusedStepDisplayModel == null)
                return;

            // Zero is the first position. CanMoveCurrentStepUpAsync already excludes steps that
            // are at the top or among the last two.
            await MoveStepToPositionAsync(0);
        }

        public async Task MoveStepToBottomAsync()
        {
            if (!CanMoveCurrentStepDownAsync() || FocusedStepDisplayModel == null || StepList == null)
                return;

            // Example: with 10 steps, maxPosition is 7, the last index a movable step may occupy.
            int maxPosition = StepList.Count - 3; // Last valid position (excluding exceptions)
            await MoveStepToPositionAsync(maxPosition);
        }

        public async Task MoveStepToSpecificPositionAsync()
        {
            if (FocusedStepDisplayModel == null || StepList == null)
                return;

            // Example: with 10 steps, positions 1 to 8 are offered and converted to zero-based 0
            // to 7. The current position is shown 1-based as the default input.
            int currentPosition = StepList.IndexOf(FocusedStepDisplayModel) + 1; // Display 1-based
            int maxPosition = StepList.Count - 2; // Last valid position

            // Show input dialog using VB InputBox
            string input = Microsoft.VisualBasic.Interaction.InputBox(
                $"Enter target position (1 to {maxPosition}):\n\nCurrent position: {currentPosition}",
                "Move to Position",
                currentPosition.ToString());

            // InputBox returns an empty string when the user cancels, so cancelling leaves the
            // steps unchanged.
            if (string.IsNullOrWhiteSpace(input))
                return; // User cancelled

            // Text that is not a whole number, or that falls outside 1 to maxPosition, shows a
            // warning and moves nothing.
            if (int.TryParse(input, out int targetPosition) && targetPosition >= 1 && targetPosition <= maxPosition)
            {
                await MoveStepToPositionAsync(targetPosition - 1); // Convert to 0-based
            }
            else
            {
                MessageBoxService.ShowMessage($"Invalid position. Please enter a number between 1 and {maxPosition}.",
                    "Invalid Input", MessageButton.OK, MessageIcon.Warning);
            }
        }
    }
}
