/*
 * Backs the pricing-strategy editor window. It mirrors the pricing strategy service's strategy
 * list and live step collection, and lets the user reorder, delete and condition-edit steps and
 * save them. It also runs strategy-level commands, shared-strategy publishing and an Excel export.
 * Service events feed handlers that raise property changes, keep the combo-box index aligned and
 * maintain the header dirty flag. Step moves change only the displayed collection until
 * SyncStepOrderToService pushes them during a save. The _savingInProgress, _isClosing and
 * _suppressStepsChanged flags gate those handlers, and Dispose removes every subscription the
 * constructor made.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using DevExpress.Spreadsheet;
using AlveTro.Common.Enums;
using AlveTro.Common.Helper;
using AlveTro.Common.Models;
using AlveTro.Common.Models.Rounding;
using AlveTro.Common.Services;
using AlveTro.Extensions;
using AlveTro.Helper;
using AlveTro.Models;
using AlveTro.Services;
using AlveTro.Services.ConfigurationServices;
using AlveTro.Services.SharedStrategies;
using Microsoft.Extensions.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using AlveTro.Common;

namespace AlveTro.ViewModels
{
    /// <summary>
    /// The last two rows of StepList are treated as fixed throughout: delete and move guards stop
    /// before index Count - 2, and the lowest reachable index is Count - 3. With 10 rows, indices 0
    /// to 7 can be moved or deleted, while 8 and 9 cannot.
    /// </summary>
    [POCOViewModel]
    public class ManagePricingStrategyV2ViewModel : ViewModelBase, IDocumentContent, IDisposable
    {
        // Services
        private readonly IPricingStrategyService pricingStrategyService;
        private readonly IProgressService progressService;
        /// <summary>
        /// Assigned together with busyDebouncer from
        /// progressService.GetProgressUpdaterConfiguration in the constructor. It drives the splash
        /// screen shown while the active strategy switches or the strategy list changes.
        /// </summary>
        private readonly IProgressUpdaterService progressUpdater;
        /// <summary>
        /// Coalesces progress events onto the dispatcher. The constructor registers the service
        /// source names it listens to.
        /// </summary>
        private readonly Debouncer busyDebouncer;
        private readonly Dispatcher dispatcher;
        private readonly ICustomGroupsService customGroupsService;
        private readonly IGlobalFileConfigService globalFileConfigService;
        private readonly IRoundingSchemeService roundingSchemeService;
        private readonly IMinMaxService minMaxService;
        private readonly SkuLevelExceptionsViewModel skuLevelExceptionsModel;
        private readonly ApplicationSettingsService applicationSettingsService;
        private readonly ILogger<ManagePricingStrategyV2ViewModel> logger;
        private readonly InstructionSetFactoryDelegate instructionSetFactory;
        private readonly IStrategyStepService stepService;
        private readonly ISharedStrategyPublishService sharedStrategyPublishService;
        private readonly ISharedStrategyInstallService sharedStrategyInstallService;
        /// <summary>
        /// Set around local removals and moves of StepList, so that OnStepsChanged ignores a
        /// StepsChanged event raised while this class edits the collection itself.
        /// </summary>
        private bool _suppressStepsChanged;
        /// <summary>
        /// True while StepList holds an order or removal the service has not seen yet.
        /// SyncStepOrderToService pushes it on save, and it keeps IsDirty true even when the
        /// service reports no unsaved changes.
        /// </summary>
        private bool _hasPendingMoveChanges;
        /// <summary>
        /// Set by the deferred save and discard close flows. While true, service and row events
        /// stop touching dirty or busy state, and HandleClosing lets the next close through.
        /// </summary>
        private bool _isClosing;
        private bool _isBusy;
        private string _busyMessage = "Please wait...";
        /// <summary>
        /// True during a save. Progress events and row IsDirty changes are ignored meanwhile, so
        /// the MarkClean calls and the service's own progress do not overwrite the flags the save
        /// manages.
        /// </summary>
        private bool _savingInProgress;
        private bool _isDirty;
        /// <summary>
        /// -1 means nothing is selected. UpdateStrategySelectionIndex writes this field directly,
        /// and the public setter writes it through SetProperty.
        /// </summary>
        private int _strategyListSelectedIndex = -1;
        private StrategyStepDisplayModel _focusedStepDisplayModel;

        /// <summary>
        /// LoadSavedSelectionName, LoadSavedSelectionOnClose and ShowAffectedForStepName are filled
        /// just before Close by LoadSavedSelectionAsync and ShowAffectedItemsAsync. They are
        /// public, so the values remain readable after the window closes.
        /// </summary>
        public virtual string LoadSavedSelectionName { get; set; } = string.Empty;
        public bool LoadSavedSelectionOnClose = false;
        public string ShowAffectedForStepName = string.Empty;
        public virtual string SharedStrategyBanner { get; set; } = "";

        /// <summary>
        /// These captions and tooltips are switched by UpdateButtonText as Alt or Control is held.
        /// They match the move distances used by MoveCurrentStepUp and MoveCurrentStepDown.
        /// </summary>
        public virtual string UpButtonText { get; set; } = "Up 1";
        public virtual string DownButtonText { get; set; } = "Down 1";
        public virtual string UpButtonTooltip { get; set; } = "Move up 1 position";
        public virtual string DownButtonTooltip { get; set; } = "Move down 1 position";

        public ManagePricingStrategyV2ViewModel(
            ILogger<ManagePricingStrategyV2ViewModel> logger,
            IPricingStrategyService pricingStrategyService,
            IProgressService progressService,
            Dispatcher dispatcher,
            ICustomGroupsService customGroupsService,
            IGlobalFileConfigService globalFileConfigService,
            IRoundingSchemeService roundingSchemeService,
            IMinMaxService minMaxService,
            SkuLevelExceptionsViewModel skuLevelExceptionsModel,
            ApplicationSettingsService applicationSettingsService,
            InstructionSetFactoryDelegate instructionSetFactory,
            IStrategyStepService stepService,
            ISharedStrategyPublishService sharedStrategyPublishService,
            ISharedStrategyInstallService sharedStrategyInstallService)
        {
            // The constructor only stores the injected services here. All wiring happens inside
            // the try below, so a failure there is logged and leaves the view model constructed
            // but only partly subscribed.
            this.logger = logger;
            this.pricingStrategyService = pricingStrategyService;
            this.progressService = progressService;
            this.dispatcher = dispatcher;
            this.customGroupsService = customGroupsService;
            this.globalFileConfigService = globalFileConfigService;
            this.roundingSchemeService = roundingSchemeService;
            this.minMaxService = minMaxService;
            this.skuLevelExceptionsModel = skuLevelExceptionsModel;
            this.applicationSettingsService = applicationSettingsService;
            this.instructionSetFactory = instructionSetFactory;
            this.stepService = stepService;
            this.sharedStrategyPublishService = sharedStrategyPublishService;
            this.sharedStrategyInstallService = sharedStrategyInstallService;

            try
            {
                // Cleared before any min/max lookup that this view model makes.
                minMaxService.ClearCache();

                progressService.OnProgressEvent += OnProgressServiceEventHandler;

                (progressUpdater, busyDebouncer) =
                    progressService.GetProgressUpdaterConfiguration(nameof(ManagePricingStrategyV2ViewModel));
                // Registers the progress sources, by class name, that the debouncer listens to.
                busyDebouncer.AddSourceListener(
                        nameof(PricingStrategyService),
                        nameof(BackupService),
                        nameof(CustomGroupsService),
                        nameof(RoundingSchemeService));

                pricingStrategyService.ActiveStrategyChanging += OnActiveStrategyChanging;
                pricingStrategyService.ActiveStrategyChanged += OnActiveStrategyChanged;
                pricingStrategyService.StrategyListChanged += OnStrategyListChanged;
                pricingStrategyService.StepsChanged += OnStepsChanged;
                pricingStrategyService.PropertyChanged += OnPricingStrategyServicePropertyChanged;
                pricingStrategyService.RefreshDisplayNeeded += OnRefreshDisplayNeeded;

                // CollectionChanged reports only later changes, so rows already in the collection
                // are wired directly here. OnStepRowsCollectionChanged handles everything after
                // this point.
                pricingStrategyService.CurrentStrategySteps.CollectionChanged += OnStepRowsCollectionChanged;
                WireStepRows(pricingStrategyService.CurrentStrategySteps);

                UpdateStrategySelectionIndex();
                CreateSkuViewList();
                // Started without awaiting. The method catches its own exceptions and sets the
                // shared-strategy flag and banner when the lookup finishes.
                RefreshSharedStrategyStateAsync();

                // Shows the busy overlay during the first render. ClearBusyAfterRenderAsync clears
                // it once the dispatcher reaches Loaded-priority work, which runs after the render
                // and layout work already queued.
                IsBusy = true;
                BusyMessage = "Loading strategy steps...";
                _ = ClearBusyAfterRenderAsync();

                logger.LogInformation("ManagePricingStrategyV2ViewModel initialized successfully");
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error during ManagePricingStrategyV2ViewModel initialization");
            }
        }

        /// <summary>
        /// A change is raised only on a real transition, so repeated Start events or a second true
        /// assignment send no notification.
        /// </summary>
        public virtual bool IsBusy
        {
            get { return _isBusy; }
            set
            {
                if (_isBusy != value)
                {
                    _isBusy = value;
                    RaisePropertyChanged(nameof(IsBusy));
                }
            }
        }

        /// <summary>
        /// Unlike IsBusy, this setter always raises a change, even when the text is the same.
        /// </summary>
        public virtual string BusyMessage
        {
            get { return _busyMessage; }
            set
            {
                _busyMessage = value;
                RaisePropertyChanged(nameof(BusyMessage));
            }
        }

        /// <summary>
        /// Awaiting an empty callback at Loaded priority lets higher-priority dispatcher work,
        /// including rendering, run first. IsBusy is cleared only after that round completes.
        /// </summary>
        private async Task ClearBusyAfterRenderAsync()
        {
            await dispatcher.InvokeAsync(() => { }, DispatcherPriority.Loaded);
            IsBusy = false;
        }

        /// <summary>
        /// The step collection object itself does not change. Re-raising StepList makes bindings
        /// read it again.
        /// </summary>
        private void OnRefreshDisplayNeeded(object? sender, EventArgs e)
        {
            RaisePropertyChanged(nameof(StepList));
        }

        /// <summary>
        /// Progress events are debounced onto the dispatcher. Start and End toggle IsBusy, and
        /// Update replaces BusyMessage, falling back to the default text when Status is null.
        /// </summary>
        private void OnProgressServiceEventHandler(object? sender, ProgressActionEventArgs e)
        {
            busyDebouncer.DebounceUi(dispatcher, e, args =>
            {
                // Saving and closing own the busy state.
                if (_savingInProgress || _isClosing)
                {
                    return;
                }

                switch (args.Action)
                {
                    case ProgressAction.Start:
                        IsBusy = true;
                        break;
                    case ProgressAction.End:
                        IsBusy = false;
                        break;
                    case ProgressAction.Update:
                        BusyMessage = args.Status ?? "Please wait...";
                        break;
                }
            });
        }

        /// <summary>
        /// Both properties are pass-throughs to the service, so every read goes back to the
        /// service's property.
        /// </summary>
        public virtual ObservableCollection<string> StrategyList => pricingStrategyService.AvailableStrategies;

        public virtual ObservableCollection<StrategyStepDisplayModel> StepList => pricingStrategyService.CurrentStrategySteps;

        /// <summary>
        /// The header dirty flag. It is set by row edits, local moves, condition removal and
        /// service unsaved-change notices, and cleared on a strategy switch and after a save.
        /// </summary>
        public virtual bool IsDirty
        {
            get { return _isDirty; }
            private set
            {
                if (_isDirty != value)
                {
                    _isDirty = value;
                    RaisePropertyChanged(nameof(IsDirty));
                }
            }
        }

        /// <summary>
        /// Changing the index does not switch strategy by itself.
        /// StrategyListSelectedIndexChangedAsync reads it to pick the strategy name.
        /// </summary>
        public virtual int StrategyListSelectedIndex
        {
            get { return _strategyListSelectedIndex; }
            set
            {
                SetProperty(ref _strategyListSelectedIndex, value, nameof(StrategyListSelectedIndex));
            }
        }

        public string CurrentStrategyName => pricingStrategyService.ActiveStrategyName;

        /// <summary>
        /// Focusing a step also refreshes the properties derived from it: whether the name can be
        /// edited, the rounding label and the min/max text.
        /// </summary>
        public virtual StrategyStepDisplayModel FocusedStepDisplayModel
        {
            get { return _focusedStepDisplayModel; }
            set
            {
                if (_focusedStepDisplayModel == value) return;
                _focusedStepDisplayModel = value;
                RaisePropertyChanged(nameof(FocusedStepDisplayModel));
                RaisePropertyChanged(nameof(CanEditStepName));
                RaisePropertyChanged(nameof(ApplyRoundingLabel));
                RaisePropertyChanged(nameof(MinMaxInstructions));
            }
        }

        [Command]
        public async Task StrategyListSelectedIndexChangedAsync()
        {
            // Returns early when nothing is selected (-1) or the index points past the end, which
            // also covers an index left over from a list that has since shrunk.
            if (pricingStrategyService == null || StrategyList == null)
            {
                return;
            }

            if (StrategyListSelectedIndex < 0 || StrategyListSelectedIndex >= StrategyList.Count)
            {
                return;
            }

            var sw = Stopwatch.StartNew();
            logger.LogInformation("Strategy switch initiated from combo box, index={Index}", StrategyListSelectedIndex);

            // Errors are only logged. The finally block clears busy and logs the elapsed time in
            // every case.
            IsBusy = true;
            try
            {
                var selectedStrategyName = StrategyList[StrategyListSelectedIndex];
                await pricingStrategyService.SetActiveStrategyAsync(selectedStrategyName);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error switching to strategy at index {Index} ({Elapsed}ms)",
                    StrategyListSelectedIndex, sw.ElapsedMilliseconds);
            }
            finally
            {
                IsBusy = false;
                logger.LogInformation("Strategy switch from combo box completed ({Elapsed}ms)", sw.ElapsedMilliseconds);
            }
        }

        /// <summary>
        /// Holds the choices 0, 1 and 2 built by CreateSkuViewList. The Excel export maps the same
        /// numbers to primary, non-primary and all SKUs.
        /// </summary>
        public virtual ObservableCollection<AlveTro.Common.Models.VendorSkuTypeItem>? SkuViewList { get; set; }
        /// <summary>
        /// Set just before UseLegacyView closes the document.
        /// </summary>
        public virtual bool SwitchToLegacy { get; set; } = false;

        public List<string> RoundingSchemeNames => roundingSchemeService.RoundingSchemeNames;

        private List<string>? _minMaxStrategyNames;
        /// <summary>
        /// Fetched from the global file on first read and cached for the life of this view model. A
        /// null result is fetched again on the next read, because ??= assigns only when the field
        /// is null.
        /// </summary>
        public List<string>? MinMaxStrategyNameList => _minMaxStrategyNames ??= minMaxService.GetMinMaxStrategyModelNamesFromGlobalFile();

        /// <summary>
        /// True only for an active step of Standard type. With no focused step it is false.
        /// </summary>
        public bool CanEditStepName => FocusedStepDisplayModel?.Active == true && FocusedStepDisplayModel?.Model?.StepType == StrategyStepType.Standard;

        /// <summary>
        /// Built from the focused step's UseRounding, where a missing step counts as rounding off.
        /// </summary>
        public string ApplyRoundingLabel => StrategyStepSummaryText.RoundingLabel(FocusedStepDisplayModel?.UseRounding == true);

        public string MinMaxInstructions
        {
            get
            {
                // Returns "Not Set" when the step has no min/max strategy name. A failed lookup
                // passes null to MinMaxSentence instead of throwing.
                var name = FocusedStepDisplayModel?.MinMaxStrategyName;
                if (string.IsNullOrEmpty(name))
                {
                    return "Not Set";
                }

                var strategyResult = minMaxService.GetMinMaxStrategyModel(name);
                return StrategyStepSummaryText.MinMaxSentence(strategyResult.IsSuccess ? strategyResult.Value : null);
            }
        }

        [Command]
        public async Task TestBusyAsync()
        {
            logger.LogInformation("TestBusy: Setting IsBusy=true");
            IsBusy = true;
            BusyMessage = "Test busy indicator — 5 seconds...";
            logger.LogInformation("TestBusy: IsBusy={IsBusy}, BusyMessage={BusyMessage}", IsBusy, BusyMessage);
            await Task.Delay(5000);
            IsBusy = false;
            logger.LogInformation("TestBusy: Cleared IsBusy");
        }

        [Command]
        public void CopyInstructionsToClipboard()
        {
            // Nothing is copied when no step is focused or its instructions are empty.
            var instructions = FocusedStepDisplayModel?.Instructions;
            if (!string.IsNullOrEmpty(instructions))
            {
                ClipboardHelper.TrySetText(instructions);
            }
        }

        #region Editing condition

        /// <summary>
        /// The condition shown in the editor popup. Null means the editor is closed.
        /// </summary>
        private StrategyStepConditionModel? _editingCondition;
        /// <summary>
        /// A snapshot of the focused step's rule text, taken when the editor opens.
        /// ResetConditionEditor restores it and then takes a new snapshot.
        /// </summary>
        private string? _instructionsBeforeEdit;

        public virtual StrategyStepConditionModel? EditingCondition
        {
            get { return _editingCondition; }
            set
            {
                _editingCondition = value;
                RaisePropertyChanged(nameof(EditingCondition));
                RaisePropertyChanged(nameof(IsConditionEditorOpen));
            }
        }

        /// <summary>
        /// Derived from EditingCondition. Setting true does nothing, while setting false closes the
        /// editor by clearing EditingCondition, which raises both properties.
        /// </summary>
        public virtual bool IsConditionEditorOpen
        {
            get { return EditingCondition != null; }
            set
            {
                if (!value)
                {
                    EditingCondition = null;
                }
            }
        }

        [Command]
        public void OpenConditionEditor(StrategyStepConditionModel? condition)
        {
            // The snapshot is taken before the editor opens, so later removals can be undone. With
            // no focused model, the previous snapshot is kept.
            if (FocusedStepDisplayModel?.Model is not null)
            {
                _instructionsBeforeEdit = FocusedStepDisplayModel.Model.Instructions;
            }

            EditingCondition = condition;
        }

        [Command]
        public void ResetConditionEditor()
        {
            // Does nothing without a focused model, or before any snapshot exists, which is the
            // state before the editor has first opened on a step.
            if (FocusedStepDisplayModel?.Model is not { } model
                || _instructionsBeforeEdit is null)
            {
                return;
            }

            // The name is read before the conditions are rebuilt. The rebuilt list holds new
            // objects, so the editor has to be pointed at the matching one by name.
            var conditionName = EditingCondition?.ConditionName;

            model.Instructions = _instructionsBeforeEdit;

            // Re-parses the restored rule text so that the displayed conditions match it.
            var instructionSet = instructionSetFactory(model.Instructions);
            FocusedStepDisplayModel.Conditions = stepService.ConvertConditions(instructionSet.StrategyConditions);

            if (conditionName != null)
            {
                var refreshed = FocusedStepDisplayModel.Conditions!
                    .FirstOrDefault(c => c.ConditionName == conditionName);
                // If the restored text has no condition with that name, EditingCondition becomes
                // null and the editor closes.
                EditingCondition = refreshed;
            }

            // The row's dirty state is recomputed only when rule text, name and sequence all equal
            // their originals. Otherwise it stays as it was.
            if (model.Instructions == model.OriginalRuleText
                && model.Name == model.OriginalName
                && model.Sequence == model.OriginalSequence)
            {
                FocusedStepDisplayModel.RefreshDirty();
            }

            // The restored text becomes the new snapshot, so a second reset restores the same
            // text.
            _instructionsBeforeEdit = model.Instructions;

            logger.LogInformation("Reset condition editor for '{Condition}' — restored original values", conditionName);
        }

        [Command]
        public void CloseConditionEditor()
        {
            EditingCondition = null;
        }

        [Command]
        public void RemoveConditionValue(string value)
        {
            // Needs both an open editor and a focused step model, and is ignored otherwise.
            if (EditingCondition is null || FocusedStepDisplayModel?.Model is not { } model)
            {
                return;
            }

            var conditionName = EditingCondition.ConditionName;

            try
            {
                // Works on a freshly parsed instruction set rather than on the displayed
                // conditions, then writes the result back as rule text.
                var instructionSet = instructionSetFactory(model.Instructions);
                var condition = instructionSet.StrategyConditions
                    .FirstOrDefault(c => c.ConditionName == conditionName);

                if (condition is null)
                {
                    return;
                }

                // The value is removed first. A condition left with no values is then dropped from
                // the set, so the rule text keeps no empty condition.
                condition.DeleteCondition(value);

                if (condition.ConditionCollection is null || condition.ConditionCollection.Count == 0)
                {
                    instructionSet.StrategyConditions.Remove(condition);
                }

                // The step model stores rule text, so the edited set is serialised back with
                // GetRuleText.
                model.Instructions = instructionSet.GetRuleText();

                // Parsing the stored text again yields display conditions that match exactly what
                // was saved. For example, removing the last value of condition X drops X, so the
                // lookup below finds nothing, EditingCondition becomes null and the editor closes.
                var refreshedSet = instructionSetFactory(model.Instructions);
                var refreshedConditions = stepService.ConvertConditions(refreshedSet.StrategyConditions);

                FocusedStepDisplayModel.Conditions = refreshedConditions;

                var refreshed = refreshedConditions
                    .FirstOrDefault(c => c.ConditionName == conditionName);
                EditingCondition = refreshed;

                // Marks the row dirty and also sets the header flag directly.
                FocusedStepDisplayModel.MarkDirty();
                IsDirty = true;

                logger.LogInformation("Removed condition value '{Value}' from '{Condition}'. Remaining: {Count}",
                    value, conditionName, refreshed?.Values?.Count ?? 0);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error removing condition value '{Value}' from '{Condition}'", value, conditionName);
            }
        }

        #endregion

        #region Load error action (Strategy menu)

        /// <summary>
        /// A cached copy of the StrategyLoadErrorAction setting. _loadErrorActionLoaded records
        /// whether it has been read yet.
        /// </summary>
        private StrategyLoadErrorAction _loadErrorAction;
        private bool _loadErrorActionLoaded;

        private StrategyLoadErrorAction LoadErrorAction
        {
            get
            {
                // Read from settings once and passed through ToDialogChoice. A missing setting
                // falls back to Wait.
                if (!_loadErrorActionLoaded)
                {
                    _loadErrorAction = applicationSettingsService.GetEnum<StrategyLoadErrorAction>(
                        "StrategyLoadErrorAction", null)?.ToDialogChoice() ?? StrategyLoadErrorAction.Wait;
                    _loadErrorActionLoaded = true;
                }
                return _loadErrorAction;
            }
        }

        /// <summary>
        /// Updates the cache and the stored setting, then raises all three option flags so the
        /// radio-style menu items refresh together.
        /// </summary>
        private void SetLoadErrorAction(StrategyLoadErrorAction action)
        {
            _loadErrorAction = action;
            _loadErrorActionLoaded = true;
            applicationSettingsService.SetEnum("StrategyLoadErrorAction", action);
            RaisePropertiesChanged(
                nameof(IsLoadErrorIgnore), nameof(IsLoadErrorWait), nameof(IsLoadErrorAbort));
        }

        /// <summary>
        /// Each of the three flags is true for exactly one action. Their setters act only on true,
        /// so unchecking an item does nothing and the item being checked decides the value.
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

        /// <summary>
        /// Null until the first read. The getter then loads the setting, defaulting to false, and
        /// caches it, while the setter updates cache and setting together.
        /// </summary>
        private bool? _loadErrorAutoApply;

        public virtual bool IsLoadErrorAutoApply
        {
            get => _loadErrorAutoApply ?? (_loadErrorAutoApply = applicationSettingsService.GetValue(ApplicationSettingKey.StrategyLoadErrorAutoApply, false)).Value;
            set { _loadErrorAutoApply = value; applicationSettingsService.SetValue(ApplicationSettingKey.StrategyLoadErrorAutoApply, value); }
        }

        #endregion

        #region AI review

        /// <summary>
        /// Read from settings on every access, not cached.
        /// </summary>
        public bool AiEnabled => applicationSettingsService.GetValue(ApplicationSettingKey.PricingStrategyAi, false);
        public bool ReviewRequestedOnClose { get; private set; }

        [Command]
        public void ReviewWithAi()
        {
            // The flag is set before the document is closed, so it is already true when the window
            // goes away.
            ReviewRequestedOnClose = true;
            DocumentOwner?.Close(this, true);
        }

        /// <summary>
        /// The Can-method for ReviewWithAi, which keeps the command disabled while the AI setting
        /// is off.
        /// </summary>
        public bool CanReviewWithAi() => AiEnabled;

        #endregion

        #region Premade strategies (shared-strategy catalog)

        [Command]
        public void ShowSharedStrategyCatalog()
        {
            try
            {
                // LoadAsync is started without awaiting, so the dialog opens while the catalog is
                // still loading. The dialog's single Close button acts as both default and cancel.
                var catalog = DI.Get<SharedStrategyCatalogViewModel>();
                catalog.LoadAsync();

                var closeCommand = new UICommand { Caption = "Close", IsCancel = true, IsDefault = true };
                DialogService_SharedStrategyCatalog.ShowDialog(new[] { closeCommand }, "Get Premade Strategies", catalog);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error opening the shared strategy catalog");
                MessageBoxService.ShowMessage(
                    "Error opening the premade strategy catalog: " + ex.Message,
                    "Get Premade Strategies",
                    MessageButton.OK,
                    MessageIcon.Error);
            }
        }

        #endregion

        /// <summary>
        /// These services come from those registered with the view. The keyed dialog services
        /// return the dialog registered under each name.
        /// </summary>
        protected virtual IMessageBoxService MessageBoxService => this.GetService<IMessageBoxService>();
        protected virtual IDialogService DialogService => this.GetService<IDialogService>();
        protected IDialogService DialogService_ManageCustomGroups => this.GetService<IDialogService>("ManageCustomGroupsView");
        protected IDialogService DialogService_ManageSkuLevelExceptions => this.GetService<IDialogService>("ManageSkuLevelExceptions");
        protected IDialogService DialogService_RoundingSelectView => this.GetService<IDialogService>("RoundingSelectView");
        protected IDialogService DialogService_SharedStrategyCatalog => this.GetService<IDialogService>("SharedStrategyCatalogView");
        protected ISaveFileDialogService SaveFileDialogService => this.GetService<ISaveFileDialogService>();

        private void OnPricingStrategyServicePropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Ignored during a close, so the save and discard flows are not marked dirty again.
            if (_isClosing) return;

            if (e.PropertyName == nameof(PricingStrategyService.HasUnsavedChanges))
            {
                // The header stays dirty while local moves are pending, even if the service
                // reports nothing unsaved, because moves reach the service only on save.
                IsDirty = _hasPendingMoveChanges || pricingStrategyService.HasUnsavedChanges;
            }
        }

        private void OnActiveStrategyChanging(object? sender, string newStrategy)
        {
            logger.LogInformation("OnActiveStrategyChanging event fired: {Strategy}", newStrategy);
            // Shows the splash with the target strategy name and refreshes the name, step and list
            // bindings as the switch begins.
            progressUpdater.ShowSplashScreen();
            progressUpdater.SetSplashScreenState($"Switching to strategy '{newStrategy}'...");

            RaisePropertiesChanged(nameof(CurrentStrategyName));
            RaisePropertyChanged(nameof(StepList));
            RaisePropertyChanged(nameof(StrategyList));
        }

        private void OnActiveStrategyChanged(object? sender, string newStrategy)
        {
            logger.LogInformation("ActiveStrategyChanged event fired: {Strategy}", newStrategy);
            // Realigns the combo-box index with the new active strategy before the bindings
            // refresh.
            UpdateStrategySelectionIndex();

            RaisePropertiesChanged(nameof(CurrentStrategyName));
            RaisePropertyChanged(nameof(StepList));
            RaisePropertyChanged(nameof(StrategyList));

            // Pending moves and dirty state belonged to the previous strategy and are dropped
            // without being saved.
            _hasPendingMoveChanges = false;
            IsDirty = false;

            RefreshSharedStrategyStateAsync();
        }

        /// <summary>
        /// Set by RefreshSharedStrategyStateAsync. BlockIfShared reads it to refuse renaming,
        /// deleting, saving and step deletion.
        /// </summary>
        public virtual bool IsCurrentStrategyShared { get; set; }

        public bool IsSupportMachine => applicationSettingsService.IsSupportMachine;

        private async Task RefreshSharedStrategyStateAsync()
        {
            try
            {
                // A non-null origin marks the strategy as shared, and its Version is shown in the
                // banner.
                var origin = await sharedStrategyInstallService.GetOriginAsync(CurrentStrategyName);

                // Both properties are set in one dispatcher call, so the flag and the banner
                // change together.
                await dispatcher.InvokeAsync(() =>
                {
                    IsCurrentStrategyShared = origin != null;
                    SharedStrategyBanner = origin == null
                        ? ""
                        : $"Shared strategy v{origin.Version} — read-only. Use 'Copy Current Strategy' to make an editable copy.";
                });
            }
            catch (Exception ex)
            {
                // A failed check is logged as a warning and leaves the previous shared flag and
                // banner in place.
                logger.LogWarning(ex, "Shared-strategy state check failed for {Strategy}", CurrentStrategyName);
            }
        }

        /// <summary>
        /// Returns true, after informing the user, when the current strategy is shared. The
        /// operation word completes the sentence, so "deleted" produces "cannot be deleted
        /// locally".
        /// </summary>
        private bool BlockIfShared(string operation)
        {
            if (!IsCurrentStrategyShared)
            {
                return false;
            }

            MessageBoxService.ShowMessage(
                $"'{CurrentStrategyName}' is a shared strategy and cannot be {operation} locally.\n\n" +
                "Use 'Copy Current Strategy' to make an editable copy, or manage it from Strategy > Get Premade Strategies.",
                "Shared Strategy (Read-Only)",
                MessageButton.OK,
                MessageIcon.Information);
            return true;
        }

        [Command]
        public async Task PublishSharedStrategyAsync()
        {
            try
            {
                // Busy covers only the build and publish calls. It is cleared before each message
                // box so the overlay does not sit over the prompt, and cleared again in finally
                // for early returns and exceptions.
                IsBusy = true;
                BusyMessage = "Preparing shared strategy...";

                var build = await sharedStrategyPublishService.BuildDefinitionAsync(CurrentStrategyName);
                IsBusy = false;

                if (!build.IsSuccess)
                {
                    MessageBoxService.ShowMessage(build.ErrorMessage, "Publish Shared Strategy", MessageButton.OK, MessageIcon.Error);
                    return;
                }

                var definition = build.Value.Definition;
                // The definition is stamped with this machine's primary vendor id before it is
                // summarised and published.
                definition.VendorType = applicationSettingsService.PrimaryVendorId;

                var summary = new StringBuilder();
                summary.AppendLine($"Publish '{definition.Name}' as a shared strategy?");
                summary.AppendLine();
                summary.AppendLine($"Key: {definition.TemplateKey}");
                summary.AppendLine($"Steps: {definition.Steps.Count}");
                if (definition.RoundingSchemes.Count > 0)
                {
                    summary.AppendLine($"Bundled rounding schemes: {string.Join(", ", definition.RoundingSchemes.Select(s => s.SchemeName))}");
                }
                if (build.Value.Warnings.Count > 0)
                {
                    summary.AppendLine();
                    summary.AppendLine("Warnings:");
                    foreach (var warning in build.Value.Warnings)
                    {
                        summary.AppendLine($"• {warning}");
                    }
                }
                summary.AppendLine();
                summary.AppendLine("Publishing to an existing key updates it for every store.");

                // The confirmation defaults to No, so accepting the default does not publish.
                var confirm = MessageBoxService.ShowMessage(
                    summary.ToString(),
                    "Update or Create Shared Strategy",
                    MessageButton.YesNo,
                    MessageIcon.Question,
                    MessageResult.No);

                if (confirm != MessageResult.Yes)
                {
                    return;
                }

                IsBusy = true;
                BusyMessage = "Publishing shared strategy...";

                // On success, the message shows the version returned by the publish call. A failed
                // result shows its ErrorMessage instead.
                var result = await sharedStrategyPublishService.PublishAsync(definition);

                IsBusy = false;

                if (result.IsSuccess)
                {
                    MessageBoxService.ShowMessage(
                        $"'{definition.Name}' published as version {result.Value.Version}.",
                        "Shared Strategy Published",
                        MessageButton.OK,
                        MessageIcon.Information);
                }
                else
                {
                    MessageBoxService.ShowMessage(result.ErrorMessage, "Publish Shared Strategy", MessageButton.OK, MessageIcon.Error);
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error publishing shared strategy {Name}", CurrentStrategyName);
                MessageBoxService.ShowMessage(
                    "Error publishing shared strategy: " + ex.Message,
                    "Publish Shared Strategy",
                    MessageButton.OK,
                    MessageIcon.Error);
            }
            finally
            {
                IsBusy = false;
            }
        }

        private void OnStrategyListChanged(object? sender, EventArgs e)
        {
            logger.LogInformation("StrategyListChanged event fired");

            // The index update and binding refreshes run under a splash screen that shows an
            // update message.
            progressUpdater.RunWithSplash(() =>
            {
                UpdateStrategySelectionIndex();
                RaisePropertiesChanged(nameof(CurrentStrategyName));
                RaisePropertyChanged(nameof(StepList));
                RaisePropertyChanged(nameof(StrategyList));
            }, "Updating strategy list...");
        }

        /// <summary>
        /// Leaves the index unchanged when there is no active name or the name is not in the list.
        /// It writes the backing field and raises the change itself instead of using the setter.
        /// For example, list [A, B, C] with B active gives index 1.
        /// </summary>
        private void UpdateStrategySelectionIndex()
        {
            if (pricingStrategyService == null) return;

            if (!string.IsNullOrEmpty(CurrentStrategyName))
            {
                if (StrategyList?.Contains(CurrentStrategyName) == true)
                {
                    var newIndex = StrategyList.IndexOf(CurrentStrategyName);
                    if (_strategyListSelectedIndex != newIndex)
                    {
                        _strategyListSelectedIndex = newIndex;
                        RaisePropertyChanged(nameof(StrategyListSelectedIndex));
                    }
                }
            }
        }

        /// <summary>
        /// False until the first StepsChanged after construction. That first event is the initial
        /// load and must not mark the strategy dirty.
        /// </summary>
        private bool _initialLoadLogged;

        private void OnStepsChanged(object? sender, EventArgs e)
        {
            // Ignored during local removals and moves, and while closing.
            if (_suppressStepsChanged || _isClosing)
                return;

            RaisePropertyChanged(nameof(StepList));

            // The first event only logs the loaded order. Every later event sets the header dirty.
            if (!_initialLoadLogged)
            {
                _initialLoadLogged = true;
                LogStepOrder("INITIAL-LOAD");
            }
            else
            {
                IsDirty = true;
            }

            // Focus is looked up again by name, because the collection may now hold different row
            // objects. If the name is gone, focus falls back to the first row, or to null when
            // there are no rows.
            if (FocusedStepDisplayModel != null)
            {
                var refreshed = StepList?.FirstOrDefault(s => s.Name == FocusedStepDisplayModel.Name);
                if (refreshed != null)
                {
                    refreshed.RefreshDisplay();
                    FocusedStepDisplayModel = refreshed;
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

        #region Step row wiring

        /// <summary>
        /// Tracks the rows whose PropertyChanged is handled here, so each row is subscribed at most
        /// once and every subscription can be removed on Reset or Dispose.
        /// </summary>
        private readonly List<StrategyStepDisplayModel> _wiredStepRows = new List<StrategyStepDisplayModel>(128);

        private void OnStepRowsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // A Reset carries no removed items. Every tracked row is therefore unsubscribed, and
            // the collection's current rows are wired from scratch.
            if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                UnwireAllStepRows();
                WireStepRows(pricingStrategyService.CurrentStrategySteps);
                return;
            }

            // Remove and Replace supply OldItems, while Add and Replace supply NewItems. A Move
            // lists the same row in both, so that row is unwired and then wired again.
            if (e.OldItems != null)
            {
                foreach (var row in e.OldItems.OfType<StrategyStepDisplayModel>())
                {
                    UnwireStepRow(row);
                }
            }

            if (e.NewItems != null)
            {
                WireStepRows(e.NewItems.OfType<StrategyStepDisplayModel>());
            }
        }

        /// <summary>
        /// Skips rows already in _wiredStepRows, so passing the whole collection twice never
        /// double-subscribes.
        /// </summary>
        private void WireStepRows(IEnumerable<StrategyStepDisplayModel> rows)
        {
            foreach (var row in rows)
            {
                if (!_wiredStepRows.Contains(row))
                {
                    row.PropertyChanged += OnStepRowPropertyChanged;
                    _wiredStepRows.Add(row);
                }
            }
        }

        /// <summary>
        /// Unsubscribes only when the row was being tracked, which keeps the list and the
        /// subscriptions in step.
        /// </summary>
        private void UnwireStepRow(StrategyStepDisplayModel row)
        {
            if (_wiredStepRows.Remove(row))
            {
                row.PropertyChanged -= OnStepRowPropertyChanged;
            }
        }

        /// <summary>
        /// Unsubscribes every tracked row before clearing the list.
        /// </summary>
        private void UnwireAllStepRows()
        {
            foreach (var row in _wiredStepRows)
            {
                row.PropertyChanged -= OnStepRowPropertyChanged;
            }

            _wiredStepRows.Clear();
        }

        /// <summary>
        /// Bridges step row edits to the header's dirty flag.
        /// </summary>
        private void OnStepRowPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // During a save, MarkClean changes each row's dirty state. Ignoring those events keeps
            // them from touching the header flag.
            if (_savingInProgress || _isClosing)
            {
                return;
            }

            if (sender is not StrategyStepDisplayModel row)
            {
                return;
            }

            // Enabling rounding without a scheme picks the default scheme
            if (e.PropertyName == nameof(StrategyStepDisplayModel.UseRounding) && row.UseRounding
                && string.IsNullOrWhiteSpace(row.RoundingSchemeName))
            {
                row.RoundingSchemeName = roundingSchemeService.DefaultRoundingSchemeName;
                return;
            }

            // Only a row's IsDirty property feeds the header flag. All other properties stop here.
            if (e.PropertyName != nameof(StrategyStepDisplayModel.IsDirty))
            {
                return;
            }

            // A row turning dirty sets the header dirty. A row turning clean never clears it,
            // since other rows or local moves may still be pending.
            if (row.IsDirty)
            {
                IsDirty = true;
            }
        }

        #endregion

        /// <summary>
        /// Waits for the service's own initialisation, realigns the selection and raises change
        /// notification for every property. Errors are logged and rethrown to the caller.
        /// </summary>
        public async Task InitializeAsync()
        {
            if (pricingStrategyService == null)
            {
                throw new InvalidOperationException("Cannot initialize - PricingStrategyService is null");
            }

            try
            {
                await pricingStrategyService.EnsureInitializedAsync();
                UpdateStrategySelectionIndex();
                RaisePropertiesChanged();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error initializing ManagePricingStrategyV2ViewModel");
                throw;
            }
        }

        /// <summary>
        /// An empty name leaves the current focus as it is.
        /// </summary>
        public async Task SetInitialSavedSelectionByNameAsync(string selectionName)
        {
            if (!string.IsNullOrEmpty(selectionName))
            {
                await SetFocusedStepBySelectionNameAsync(selectionName);
            }
        }

        /// <summary>
        /// The search runs on a thread-pool thread, and the focus change is posted to the
        /// dispatcher without waiting for it, so the returned task can finish before focus moves. A
        /// name that is not found is logged as a warning.
        /// </summary>
        private async Task SetFocusedStepBySelectionNameAsync(string selectionName)
        {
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
                    logger.LogWarning("Could not find step with name {Name}", selectionName);
                }
            });
        }

        /// <summary>
        /// Builds the three SKU filter choices, labelled with the primary vendor's short name or
        /// "Primary" when that is null. If building fails, only the "ALL Skus" choice is offered.
        /// </summary>
        private void CreateSkuViewList()
        {
            try
            {
                var primaryVendorName = applicationSettingsService?.PrimaryVendorNameShort ?? "Primary";
                SkuViewList = new ObservableCollection<VendorSkuTypeItem>([
                    new VendorSkuTypeItem { Value = 0, DisplayText = $"{primaryVendorName} Skus" },
                    new VendorSkuTypeItem { Value = 1, DisplayText = $"Non-{primaryVendorName} Skus" },
                    new VendorSkuTypeItem { Value = 2, DisplayText = "ALL Skus" }
                ]);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error creating SKU view list");
                SkuViewList = new ObservableCollection<VendorSkuTypeItem>
                {
                    new VendorSkuTypeItem { Value = 2, DisplayText = "ALL Skus" }
                };
            }
        }

        [Command]
        public async Task RefreshStrategyAsync()
        {
            try
            {
                // Any reload error is shown to the user, and busy is cleared in finally.
                IsBusy = true;
                BusyMessage = "Refreshing Strategy";
                await pricingStrategyService.ReloadCurrentStrategyAsync();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error refreshing strategy");
                MessageBoxService.ShowMessage("Error refreshing strategy: " + ex.Message, "Strategy Refresh Error", MessageButton.OK, MessageIcon.Error);
            }
            finally
            {
                IsBusy = false;
            }
        }

        [Command]
        public async Task NewStrategyAsync()
        {
            // An empty result means the dialog was cancelled or left blank. Both cases get the
            // same message.
            string newName = GetStrategyName();

            if (string.IsNullOrEmpty(newName))
            {
                MessageBoxService.ShowMessage("You must enter a valid Strategy Name. Try Again!", "Strategy Creation Error", MessageButton.OK, MessageIcon.Error);
                return;
            }

            try
            {
                IsBusy = true;
                BusyMessage = "Creating Strategy";
                await pricingStrategyService.CreateStrategyAsync(newName);
            }
            catch (InvalidOperationException)
            {
                // An InvalidOperationException from the service is reported as a duplicate name.
                // Any other exception is logged and shown with its message.
                MessageBoxService.ShowMessage("A strategy with that name already exists. Try Again!", "Strategy Creation Error", MessageButton.OK, MessageIcon.Error);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error creating strategy {Name}", newName);
                MessageBoxService.ShowMessage("Error creating strategy: " + ex.Message, "Strategy Creation Error", MessageButton.OK, MessageIcon.Error);
            }
            finally
            {
                IsBusy = false;
            }
        }

        [Command]
        public async Task CopyStrategyAsync()
        {
            string newName = GetStrategyName();

            if (string.IsNullOrEmpty(newName))
            {
                MessageBoxService.ShowMessage("You must enter a valid Strategy Name. Try Again!", "Strategy Copy Error", MessageButton.OK, MessageIcon.Error);
                return;
            }

            try
            {
                IsBusy = true;
                BusyMessage = "Copying Strategy";
                // Busy is cleared before the success message so the overlay does not cover it. The
                // finally block clears it again on failure.
                await pricingStrategyService.CopyStrategyAsync(CurrentStrategyName, newName);
                IsBusy = false;
                MessageBoxService.ShowMessage($"Strategy '{CurrentStrategyName}' was copied to '{newName}'", "Strategy Copy", MessageButton.OK, MessageIcon.Information);
            }
            catch (InvalidOperationException)
            {
                MessageBoxService.ShowMessage("A strategy with that name already exists. Try Again!", "Strategy Copy Error", MessageButton.OK, MessageIcon.Error);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error copying strategy {Source} to {Target}", CurrentStrategyName, newName);
                MessageBoxService.ShowMessage("Error copying strategy: " + ex.Message, "Strategy Copy Error", MessageButton.OK, MessageIcon.Error);
            }
            finally
            {
                IsBusy = false;
            }
        }

        [Command]
        public async Task RenameStrategyAsync()
        {
            // Shared strategies cannot be renamed, and BlockIfShared has already told the user.
            if (BlockIfShared("renamed"))
            {
                return;
            }

            string newName = GetStrategyName();

            if (string.IsNullOrEmpty(newName))
            {
                MessageBoxService.ShowMessage("You must enter a valid Strategy Name. Try Again!", "Strategy Rename Error", MessageButton.OK, MessageIcon.Error);
                return;
            }

            try
            {
                IsBusy = true;
                BusyMessage = "Renaming Strategy";
                // The old name is captured before the call, so the message still shows it even if
                // the active name changes with the rename.
                string oldName = CurrentStrategyName;
                await pricingStrategyService.RenameStrategyAsync(oldName, newName);
                IsBusy = false;
                MessageBoxService.ShowMessage($"Strategy '{oldName}' was renamed to '{newName}'", "Strategy Rename", MessageButton.OK, MessageIcon.Information);
            }
            catch (InvalidOperationException)
            {
                MessageBoxService.ShowMessage("A strategy with that name already exists. Try Again!", "Strategy Rename Error", MessageButton.OK, MessageIcon.Error);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error renaming strategy {Name} to {NewName}", CurrentStrategyName, newName);
                MessageBoxService.ShowMessage("Error renaming strategy: " + ex.Message, "Strategy Rename Error", MessageButton.OK, MessageIcon.Error);
            }
            finally
            {
                IsBusy = false;
            }
        }

        [Command]
        public async Task DeleteStrategyAsync()
        {
            if (BlockIfShared("deleted"))
            {
                return;
            }

            // Captured first, so both prompts and the result messages name the strategy the user
            // was asked about.
            string strategyName = CurrentStrategyName;

            // Two confirmations are required, and both default to Yes. No busy indicator is shown
            // during the delete.
            if (MessageBoxService.ShowMessage(
                    "Are you sure you want to delete the strategy '" + strategyName + "'?", "Delete Strategy",
                    MessageButton.YesNo,
                    MessageIcon.Question,
                    MessageResult.Yes) == MessageResult.Yes)
            {
                if (MessageBoxService.ShowMessage("Are you sure? There is no UNDO option.", "Delete Strategy",
                        MessageButton.YesNo,
                        MessageIcon.Question,
                        MessageResult.Yes) == MessageResult.Yes)
                {
                    try
                    {
                        await pricingStrategyService.DeleteStrategyAsync(strategyName);
                        MessageBoxService.ShowMessage("Strategy '" + strategyName + "' was Deleted!", "Strategy Deleted",
                            MessageButton.OK, MessageIcon.Information);
                    }
                    catch (Exception ex)
                    {
                        logger.LogError(ex, "Error deleting strategy {Name}", strategyName);
                        MessageBoxService.ShowMessage("Error deleting strategy: " + ex.Message, "Delete Strategy Error", MessageButton.OK, MessageIcon.Error);
                    }
                }
            }
        }

        [Command]
        public async Task SaveStrategyAsync()
        {
            if (BlockIfShared("edited"))
            {
                return;
            }

            // Set before anything else, so progress events and row dirty changes caused by the
            // save are ignored until finally.
            _savingInProgress = true;
            try
            {
                IsBusy = true;
                BusyMessage = "Saving Strategy...";
                // Two empty dispatcher rounds, at Render and then Loaded priority, let the busy
                // overlay draw before the save work starts.
                await dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);
                await dispatcher.InvokeAsync(() => { }, DispatcherPriority.Loaded);

                LogStepOrder("PRE-SAVE");
                // Pending local moves are pushed into the service first, so the saved strategy has
                // the order shown on screen.
                SyncStepOrderToService();

                await pricingStrategyService.SaveCurrentStrategyAsync();
                // Only a successful save clears the pending-move and header flags and marks every
                // row clean. An exception skips all of this and leaves the strategy dirty.
                _hasPendingMoveChanges = false;
                IsDirty = false;

                if (StepList != null)
                {
                    foreach (var step in StepList)
                    {
                        step.MarkClean();
                    }
                }

                LogStepOrder("POST-SAVE");
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error saving strategy");
                MessageBoxService.ShowMessage("Error saving strategy: " + ex.Message, "Save Strategy Error", MessageButton.OK, MessageIcon.Error);
            }
            finally
            {
                _savingInProgress = false;
                IsBusy = false;
            }
        }

        [Command]
        public void DeleteCurrentStep()
        {
            if (BlockIfShared("edited"))
            {
                return;
            }

            // Needs a focused row inside the movable range, because the two fixed rows at the end
            // cannot be deleted.
            if (FocusedStepDisplayModel == null || StepList == null) return;

            int currentIndex = StepList.IndexOf(FocusedStepDisplayModel);
            if (currentIndex < 0 || currentIndex >= StepList.Count - 2) return;

            // StepsChanged is suppressed during the removal, so OnStepsChanged neither moves focus
            // nor sets dirty on its own.
            _suppressStepsChanged = true;
            StepList.RemoveAt(currentIndex);
            _suppressStepsChanged = false;

            // Standard steps are renumbered to their 1-based position. Other step types keep their
            // sequence but still take up a position. For example, removing the second row of [S1,
            // S2, S3] renumbers S3 to 2.
            for (int i = 0; i < StepList.Count; i++)
            {
                var step = StepList[i];
                if (step.Model.StepType == StrategyStepType.Standard)
                {
                    step.Sequence = i + 1;
                }
            }

            // The removal exists only in StepList until save, when SyncStepOrderToService hands
            // the new list to the service.
            _hasPendingMoveChanges = true;
            IsDirty = true;

            if (StepList.Count > 0)
            {
                // Focus stays at the same index, capped at the last movable row. For example,
                // deleting index 7 of 10 rows leaves 9 rows, and min(7, 6) gives index 6.
                int newFocusIndex = Math.Min(currentIndex, StepList.Count - 3);
                if (newFocusIndex < 0) newFocusIndex = 0;
                FocusedStepDisplayModel = StepList[newFocusIndex];
            }
        }

        [Command]
        public void MoveCurrentStepUp()
        {
            // The guard includes the movable-range check, so the fixed last two rows are never
            // moved.
            if (!CanMoveCurrentStepUp() || FocusedStepDisplayModel == null) return;

            int index = StepList!.IndexOf(FocusedStepDisplayModel);

            // Alt moves to the top and Control moves up to five places. Any other modifier state,
            // including both keys together, moves one place. For example, index 3 with Control
            // moves min(5, 3) = 3 places, to index 0.
            int moveAmount = Keyboard.Modifiers switch
            {
                ModifierKeys.Alt => index,
                ModifierKeys.Control => Math.Min(5, index),
                _ => 1
            };

            int newIndex = Math.Max(0, index - moveAmount);
            MoveStepLocal(index, newIndex);
        }

        [Command]
        public void MoveCurrentStepDown()
        {
            if (!CanMoveCurrentStepDown() || FocusedStepDisplayModel == null) return;

            int index = StepList!.IndexOf(FocusedStepDisplayModel);
            // The lowest reachable index, just above the two fixed rows. For example, 10 rows give
            // 7, and from index 4 Control moves min(5, 3) = 3 places, to 7.
            int maxIndex = StepList.Count - 3;

            int moveAmount = Keyboard.Modifiers switch
            {
                ModifierKeys.Alt => maxIndex - index,
                ModifierKeys.Control => Math.Min(5, maxIndex - index),
                _ => 1
            };

            int newIndex = Math.Min(maxIndex, index + moveAmount);
            MoveStepLocal(index, newIndex);
        }

        private void MoveStepLocal(int fromIndex, int toIndex)
        {
            // Moves within StepList only, then renumbers and marks the affected steps dirty. The
            // service learns the new order on save.
            if (fromIndex == toIndex) return;

            // Suppressed for the same reason as in DeleteCurrentStep: the move must not trigger
            // the StepsChanged handling.
            _suppressStepsChanged = true;
            StepList!.Move(fromIndex, toIndex);
            _suppressStepsChanged = false;

            // Only rows between the two indexes change position, so only they are renumbered. For
            // example, moving index 5 to 2 renumbers indexes 2 to 5 as sequences 3 to 6.
            int lo = Math.Min(fromIndex, toIndex);
            int hi = Math.Max(fromIndex, toIndex);
            for (int i = lo; i <= hi; i++)
            {
                var step = StepList[i];
                if (step.Model.StepType == StrategyStepType.Standard)
                {
                    step.Sequence = i + 1;
                    step.MarkDirty();
                }
            }

            _hasPendingMoveChanges = true;
            IsDirty = true;
        }

        private void SyncStepOrderToService()
        {
            // With no pending moves, the service's own order already matches StepList, so nothing
            // is sent.
            if (!_hasPendingMoveChanges) return;

            var modelList = StepList!.Select(dm => dm.Model).ToList();
            pricingStrategyService.ReplaceStepOrder(modelList);

            _hasPendingMoveChanges = false;
        }

        [Command]
        public void MoveStepUpBy(int positions)
        {
            // The count comes from the command parameter, and the target is clamped at index 0.
            if (!CanMoveCurrentStepUp() || FocusedStepDisplayModel == null || StepList == null) return;
            int index = StepList.IndexOf(FocusedStepDisplayModel);
            MoveStepLocal(index, Math.Max(0, index - positions));
        }

        [Command]
        public void MoveStepDownBy(int positions)
        {
            if (!CanMoveCurrentStepDown() || FocusedStepDisplayModel == null || StepList == null) return;
            int index = StepList.IndexOf(FocusedStepDisplayModel);
            // Clamped to Count - 3, so a large count stops just above the fixed rows.
            MoveStepLocal(index, Math.Min(StepList.Count - 3, index + positions));
        }

        [Command]
        public void MoveStepToTop()
        {
            // Jumps straight to index 0, using the same guard as a one-place move up.
            if (!CanMoveCurrentStepUp() || FocusedStepDisplayModel == null) return;
            MoveStepLocal(StepList!.IndexOf(FocusedStepDisplayModel), 0);
        }

        [Command]
        public void MoveStepToBottom()
        {
            if (!CanMoveCurrentStepDown() || FocusedStepDisplayModel == null || StepList == null) return;
            // Jumps to Count - 3, the last movable index.
            MoveStepLocal(StepList.IndexOf(FocusedStepDisplayModel), StepList.Count - 3);
        }

        [Command]
        public void MoveStepToSpecificPosition()
        {
            if (FocusedStepDisplayModel == null || StepList == null) return;

            // Positions are shown 1-based, and the highest is Count - 2, the number of movable
            // rows. For example, 10 rows allow positions 1 to 8.
            int currentPosition = StepList.IndexOf(FocusedStepDisplayModel) + 1;
            int maxPosition = StepList.Count - 2;

            string? input = Microsoft.VisualBasic.Interaction.InputBox(
                $"Enter target position (1 to {maxPosition}):\n\nCurrent position: {currentPosition}",
                "Move to Position",
                currentPosition.ToString());

            // Cancelling the input box returns an empty string, which ends the command silently.
            if (string.IsNullOrWhiteSpace(input))
            {
                return;
            }

            // A valid 1-based entry moves the step to index position - 1. Non-numeric and
            // out-of-range entries show a warning instead.
            if (int.TryParse(input, out int position) && position >= 1 && position <= maxPosition)
            {
                MoveStepLocal(StepList.IndexOf(FocusedStepDisplayModel), position - 1);
            }
            else
            {
                MessageBoxService.ShowMessage($"Invalid position. Please enter a number between 1 and {maxPosition}.", "Invalid Input", MessageButton.OK, MessageIcon.Warning);
            }
        }

        [Command]
        public void ActivateDeactivate(bool activate)
        {
            // Delegates to the service for all steps at once.
            pricingStrategyService.ActivateDeactivateAllSteps(activate);
        }

        /// <summary>
        /// Both key down and key up re-read the current modifiers, so the captions follow whichever
        /// keys are still held after each press or release.
        /// </summary>
        [Command]
        public void ModifierKeyDown(KeyEventArgs e) => HandleKeys();

        [Command]
        public void ModifierKeyUp(KeyEventArgs e) => HandleKeys();

        private void HandleKeys()
        {
            // -1 stands for the Alt "to top/bottom" mode. Control gives 5 and no modifier gives 1,
            // mirroring the distances in MoveCurrentStepUp and MoveCurrentStepDown.
            int moveValue = Keyboard.Modifiers switch
            {
                ModifierKeys.Alt => -1,
                ModifierKeys.Control => 5,
                _ => 1
            };

            UpdateButtonText(moveValue);
        }

        private void UpdateButtonText(int value)
        {
            switch (value)
            {
                case -1:
                    UpButtonText = "To Top";
                    UpButtonTooltip = "Move to the top of the list";
                    DownButtonText = "To Bottom";
                    DownButtonTooltip = "Move to the bottom of the list";
                    break;
                case 5:
                    UpButtonText = "Up 5";
                    UpButtonTooltip = "Move up 5 positions";
                    DownButtonText = "Down 5";
                    DownButtonTooltip = "Move down 5 positions";
                    break;
                default:
                    UpButtonText = "Up 1";
                    UpButtonTooltip = "Move up 1 position";
                    DownButtonText = "Down 1";
                    DownButtonTooltip = "Move down 1 position";
                    break;
            }

            // All four captions and tooltips are raised together after the switch.
            RaisePropertiesChanged(nameof(UpButtonText), nameof(UpButtonTooltip), nameof(DownButtonText), nameof(DownButtonTooltip));
        }

        public bool CanLoadSavedSelectionAsync()
        {
            // True when a step is focused and sits in the movable range, before the last two rows.
            return FocusedStepDisplayModel != null && StepList != null && StepList.IndexOf(FocusedStepDisplayModel) < StepList.Count - 2;
        }

        public bool CanMoveCurrentStepUp()
        {
            // Moving up needs an index above 0, and the upper limit excludes the fixed last two
            // rows.
            return FocusedStepDisplayModel != null && StepList != null &&
                   StepList.IndexOf(FocusedStepDisplayModel) > 0 &&
                   StepList.IndexOf(FocusedStepDisplayModel) < StepList.Count - 2;
        }

        /// <summary>
        /// The Async-named Can-methods return the same answers as their plain counterparts.
        /// </summary>
        public bool CanMoveCurrentStepUpAsync()
        {
            return CanMoveCurrentStepUp();
        }

        public bool CanMoveCurrentStepDown()
        {
            // Moving down needs an index below Count - 3, the last movable index.
            return FocusedStepDisplayModel != null && StepList != null &&
                   StepList.IndexOf(FocusedStepDisplayModel) < StepList.Count - 3;
        }

        public bool CanMoveCurrentStepDownAsync()
        {
            return CanMoveCurrentStepDown();
        }

        public bool CanDeleteCurrentStep()
        {
            // Uses the same range as the guard inside DeleteCurrentStep.
            return FocusedStepDisplayModel != null && StepList != null && StepList.IndexOf(FocusedStepDisplayModel) < StepList.Count - 2;
        }

        [Command]
        public void UseLegacyView()
        {
            // The flag is set before the document is closed, so it is already true when the window
            // goes away.
            SwitchToLegacy = true;
            DocumentOwner?.Close(this, true);
        }

        [Command]
        public void Close()
        {
            // LoadSavedSelectionAsync and ShowAffectedItemsAsync also end by calling this.
            WindowService.Close();
        }

        [Command]
        public async Task LoadSavedSelectionAsync()
        {
            // Records the focused step's name (or an empty string) and the load flag before
            // closing, so both are set when the window goes away.
            LoadSavedSelectionName = FocusedStepDisplayModel?.Name ?? string.Empty;
            LoadSavedSelectionOnClose = true;
            Close();
        }

        [Command]
        public async Task ShowAffectedItemsAsync()
        {
            // Records the focused step's name before closing. Unlike LoadSavedSelectionAsync, it
            // sets no flag.
            ShowAffectedForStepName = FocusedStepDisplayModel?.Name ?? string.Empty;
            Close();
        }

        public bool CanShowAffectedItemsAsync()
        {
            // Uses the same condition as loading the saved selection.
            return CanLoadSavedSelectionAsync();
        }

        public string GetStrategyName()
        {
            // Save is enabled only while the text is non-empty. Cancel, or text that is only
            // whitespace, returns an empty string.
            var viewModel = TextValueViewModel.Create();

            var saveCommand = new UICommand
            {
                Caption = "Save",
                IsCancel = false,
                IsDefault = true,
                Command = new DelegateCommand<CancelEventArgs>(x => { }, x => !string.IsNullOrEmpty(viewModel.TextValue))
            };

            var cancelCommand = new UICommand
            {
                Id = MessageBoxResult.Cancel,
                Caption = "Cancel",
                IsCancel = true,
                IsDefault = false
            };

            var result = DialogService.ShowDialog([saveCommand, cancelCommand], "Enter Strategy Name", viewModel);
            if (result == saveCommand && !string.IsNullOrWhiteSpace(viewModel.TextValue))
            {
                // Collapses runs of spaces to one and trims the ends. For example, "  Fall   Sale
                // " becomes " Fall  Sale ", then " Fall Sale ", then "Fall Sale".
                while (viewModel.TextValue.Contains("  "))
                    viewModel.TextValue = viewModel.TextValue.Replace("  ", " ");

                return viewModel.TextValue.Trim();
            }

            return string.Empty;
        }

        [Command]
        public async void ButtonClicked(string buttonName)
        {
            try
            {
                // Routes by button name, ignoring case, and unknown names do nothing. As an async
                // void method, it catches its own exceptions because no caller can observe them.
                if (buttonName.Equals("CustomGroups", StringComparison.OrdinalIgnoreCase))
                {
                    ManageCustomGroups();
                    return;
                }

                if (buttonName.Equals("SkuLevelExceptions", StringComparison.OrdinalIgnoreCase))
                {
                    await ManageSkuLevelExceptions();
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error in ButtonClicked for {ButtonName}", buttonName);
            }
        }

        /// <summary>
        /// The dialog is modal, so the step reload runs after the user closes it. A reload failure
        /// is logged separately, so it is not reported as a dialog failure.
        /// </summary>
        public async void ManageCustomGroups()
        {
            try
            {
                var vm = DI.Get<ManageCustomGroupsViewModel>();
                await vm.InitializeManageCustomGroupsViewModelAsync();
                vm.SetParentViewModel(this);
                DialogService_ManageCustomGroups.ShowDialog(Array.Empty<UICommand>(), "Manage Custom Groups", "Dialog", vm);

                try
                {
                    await pricingStrategyService.ReloadStrategyStepByNameAsync("Custom Groups");
                }
                catch (Exception reloadEx)
                {
                    logger.LogError(reloadEx, "Error reloading Custom Groups step after dialog close");
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error managing custom groups");
            }
        }

        public async Task ManageSkuLevelExceptions()
        {
            try
            {
                // The busy flag stays set across the modal dialog and the step reload, and is
                // cleared in finally.
                IsBusy = true;
                BusyMessage = "Loading Sku Level Exceptions...";
                await skuLevelExceptionsModel!.InitializeSkuLevelExceptionsModelAsync();
                DialogService_ManageSkuLevelExceptions.ShowDialog(Array.Empty<UICommand>(), "Manage Sku Level Exceptions", skuLevelExceptionsModel);

                try
                {
                    await pricingStrategyService.ReloadStrategyStepByNameAsync("Sku Level Exceptions");
                }
                catch (Exception reloadEx)
                {
                    logger.LogError(reloadEx, "Error reloading SKU Level Exceptions step after dialog close");
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error managing SKU level exceptions");
                MessageBoxService.ShowMessage("Error managing SKU level exceptions: " + ex.Message, "SKU Level Exceptions Error", MessageButton.OK, MessageIcon.Error);
            }
            finally
            {
                IsBusy = false;
            }
        }

        [Command]
        public void SetRounding()
        {
            // The dialog opens on the active scheme, and Select is enabled only while a scheme is
            // selected.
            var viewModel = RoundingSelectViewModel.Create(roundingSchemeService.RoundingSchemeNames, roundingSchemeService.ActiveSchemeName);

            var selectCommand = new UICommand
            {
                Caption = "Select",
                IsCancel = false,
                IsDefault = true,
                Command = new DelegateCommand<CancelEventArgs>(x => { }, x => viewModel.SchemeNameSelectedIndex >= 0)
            };

            var cancelCommand = new UICommand
            {
                Id = MessageBoxResult.Cancel,
                Caption = "Cancel",
                IsCancel = true,
                IsDefault = false
            };

            var result = DialogService_RoundingSelectView.ShowDialog([selectCommand, cancelCommand], "Choose Rounding Scheme", viewModel);
            // Only the Select button applies the chosen scheme.
            if (result == selectCommand)
            {
                string selectedScheme = viewModel.SchemeNameSelected!;
                // The chosen scheme name is handed to the service for the active steps.
                pricingStrategyService.SetRoundingForActiveSteps(selectedScheme);
            }
        }

        [Command]
        public async Task ExportToExcel()
        {
            // Waits one second with the busy message showing before the workbook work begins.
            IsBusy = true;
            BusyMessage = "Exporting to Excel - Please Wait...";
            await Task.Delay(1000);

            try
            {
                string stepWorksheet = "Strategy Steps";
                string customGroupsWorksheet = "Custom Groups";
                string skuLevelExceptionsWorksheet = "Sku Level Exceptions";

                // The workbook is disposed when this block ends, including on the early returns
                // below. The outer finally clears busy in every case.
                using (Workbook excel = new())
                {
                    excel.Options.Cells.AutoFitMergedCellRowHeight = true;
                    excel.Worksheets[0].Name = stepWorksheet;
                    excel.Worksheets.Add(customGroupsWorksheet);
                    excel.Worksheets.Add(skuLevelExceptionsWorksheet);

                    // Each sheet is built in its own try. A failure leaves that sheet with
                    // whatever it already had, shows a warning, and lets the export continue.
                    try
                    {
                        BuildStrategyStepsWorksheet(excel.Worksheets[0]);
                    }
                    catch (Exception ex)
                    {
                        logger.LogError(ex, "Error building strategy steps worksheet");
                        MessageBoxService.ShowMessage("Warning: Could not export strategy steps data. " + ex.Message, "Export Warning", MessageButton.OK, MessageIcon.Warning);
                    }

                    try
                    {
                        await BuildCustomGroupsWorksheet(excel.Worksheets[customGroupsWorksheet]);
                    }
                    catch (Exception ex)
                    {
                        logger.LogError(ex, "Error building custom groups worksheet");
                        MessageBoxService.ShowMessage("Warning: Could not export custom groups data. " + ex.Message, "Export Warning", MessageButton.OK, MessageIcon.Warning);
                    }

                    try
                    {
                        await BuildSkuLevelExceptionsWorksheet(excel.Worksheets[skuLevelExceptionsWorksheet]);
                    }
                    catch (Exception ex)
                    {
                        logger.LogError(ex, "Error building SKU level exceptions worksheet");
                        MessageBoxService.ShowMessage("Warning: Could not export SKU exceptions data. " + ex.Message, "Export Warning", MessageButton.OK, MessageIcon.Warning);
                    }

                    // The file goes into the StrategyExports folder from GetFenteBexubPath and is
                    // named after the active strategy and today's date in yyyy-MM-dd form. A
                    // second export of the same strategy on the same day therefore replaces the
                    // first.
                    string exportsFolder = applicationSettingsService!.GetFenteBexubPath("StrategyExports");
                    string fileName = $"Pricing Strategy-{pricingStrategyService.ActiveStrategyName}-{DateTime.Now:yyyy-MM-dd}.xlsx";
                    string dataFileName = Path.Combine(exportsFolder, fileName);

                    // Any existing file is deleted before saving. Access-denied errors allow three
                    // attempts: after the first and second the user may retry after a one-second
                    // pause or cancel, and a third failure ends the export. Any other I/O error
                    // ends it at once.
                    bool inUse = true;
                    int retryCount = 0;

                    while (inUse && retryCount < 3)
                    {
                        try
                        {
                            if (File.Exists(dataFileName))
                            {
                                File.Delete(dataFileName);
                            }
                            inUse = false;
                        }
                        catch (UnauthorizedAccessException uaEx)
                        {
                            logger.LogWarning(uaEx, "File access denied (attempt {Attempt}): {File}", retryCount + 1, dataFileName);
                            retryCount++;

                            if (retryCount >= 3)
                            {
                                MessageBoxService.ShowMessage(
                                    $"Cannot save file - access denied after {retryCount} attempts.\n\n" +
                                    "Please close Excel if it has the file open and try again.",
                                    "File Access Error",
                                    MessageButton.OK,
                                    MessageIcon.Error);
                                return;
                            }
                            else
                            {
                                var result = MessageBoxService.ShowMessage(
                                    $"File is in use or access denied.\n\nAttempt {retryCount} of {3}\n\nClick OK to retry or Cancel to abort.",
                                    "File Access Error",
                                    MessageButton.OKCancel,
                                    MessageIcon.Warning);

                                if (result != MessageResult.OK)
                                {
                                    return;
                                }

                                await Task.Delay(1000);
                            }
                        }
                        catch (IOException ioEx)
                        {
                            logger.LogError(ioEx, "IO error accessing file: {File}", dataFileName);
                            MessageBoxService.ShowMessage(
                                "File system error: " + ioEx.Message + "\n\nPlease check the export path and try again.",
                                "File System Error",
                                MessageButton.OK,
                                MessageIcon.Error);
                            return;
                        }
                    }

                    try
                    {
                        // The first sheet is made active, so the saved file opens on the strategy
                        // steps.
                        excel.Worksheets.ActiveWorksheet = excel.Worksheets[0];
                        excel.SaveDocument(dataFileName);
                    }
                    catch (Exception ex)
                    {
                        logger.LogError(ex, "Failed to save Excel document: {File}", dataFileName);
                        MessageBoxService.ShowMessage("Failed to save Excel file: " + ex.Message, "Save Error", MessageButton.OK, MessageIcon.Error);
                        return;
                    }

                    // Confirms the save actually produced a file before reporting success.
                    if (File.Exists(dataFileName))
                    {
                        try
                        {
                            // Whether the "Excel.Application" COM class is registered decides the
                            // prompt. If it is, the user is offered to open the file; if not, only
                            // the path is shown.
                            if (Type.GetTypeFromProgID("Excel.Application") != null)
                            {
                                var sb = new StringBuilder();
                                sb.AppendLine($"Exported {pricingStrategyService.ActiveStrategyName} Pricing Strategy to a Microsoft Excel File");
                                sb.AppendLine($"{dataFileName}.");
                                sb.AppendLine(string.Empty);
                                sb.AppendLine("Would you like to open this file in Excel?");
                                var r = MessageBoxService.ShowMessage(sb.ToString(), "Exported to Excel",
                                    MessageButton.YesNo,
                                    MessageIcon.Information);
                                if (r == MessageResult.Yes)
                                {
                                    try
                                    {
                                        ExcelHelper.TryOpenExcelFile(dataFileName);
                                    }
                                    catch (Exception ex)
                                    {
                                        logger.LogError(ex, "Failed to open Excel file");
                                    }
                                }
                            }
                            else
                            {
                                MessageBoxService.ShowMessage($"Exported {pricingStrategyService.ActiveStrategyName} to Excel file:\n{dataFileName}.", "Exported",
                                    MessageButton.OK,
                                    MessageIcon.Information);
                            }
                        }
                        catch (Exception ex)
                        {
                            logger.LogError(ex, "Error in post-export operations");
                        }
                    }
                    else
                    {
                        MessageBoxService.ShowMessage("Export to Excel FAILED - file was not created!", "Export ERROR", MessageButton.OK, MessageIcon.Error);
                    }
                }
            }
            catch (OutOfMemoryException oomEx)
            {
                logger.LogError(oomEx, "Out of memory during Excel export");
                MessageBoxService.ShowMessage("Export failed due to insufficient memory.", "Memory Error", MessageButton.OK, MessageIcon.Error);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Unexpected error during Excel export");
                MessageBoxService.ShowMessage("Export failed: " + ex.Message, "Export Error", MessageButton.OK, MessageIcon.Error);
            }
            finally
            {
                IsBusy = false;
            }
        }

        private void BuildStrategyStepsWorksheet(Worksheet worksheet)
        {
            // Rows 1 and 2 hold the title and timestamp, and row 3 stays empty. The column titles
            // are imported horizontally into row 4, which is zero-based index 3.
            SetHeaderRows(worksheet);

            var columns = new[] { "#", "Name", "# of Skus", "Rounding", "Active", "Set Future Price To", "Type of Skus", "Price Decreases", "Conditions" };
            worksheet.Import(columns, 3, 0, false);

            var range = worksheet.Range["A4:I4"];
            range.Font.Bold = true;
            range.Alignment.Horizontal = SpreadsheetHorizontalAlignment.Center;
            var cell = worksheet.Range["I4:K4"];
            worksheet.MergeCells(cell);
            cell.Alignment.Horizontal = SpreadsheetHorizontalAlignment.Center;

            // Only Standard steps are exported, in Sequence order rather than list order.
            foreach (var s in StepList.Where(x => x.Model.StepType == StrategyStepType.Standard)
                .OrderBy(x => x.Sequence))
            {
                var strategyData = new ArrayList();
                var model = s.Model;
                // Index 0 means primary-vendor SKUs, 1 means non-primary, and any other value
                // means all SKUs, matching SkuViewList.
                string skuText = model.ApplyToSkusSelectedIndex switch
                {
                    0 => $"{applicationSettingsService.PrimaryVendorNameShort} Skus",
                    1 => $"Non-{applicationSettingsService.PrimaryVendorNameShort} Skus",
                    _ => "ALL Skus"
                };
                // Every "to " is stripped from the future-price action, so "to Retail" becomes
                // "Retail". Rounding shows the scheme name or "No Rounding".
                var excelModel = new StrategyStepExcelModel
                {
                    Sequence = model.Sequence,
                    Name = model.Name,
                    SkuCount = model.SkuCount,
                    Rounding = model.UseRounding ? model.RoundingSchemeName! : "No Rounding",
                    Active = model.Active,
                    FuturePrice = model.FuturePriceAction?.Replace("to ", string.Empty) ?? "",
                    ApplyToSkus = skuText,
                    Decreases = model.NoDecreases ? "No Decreases" : "Allowed"
                };

                strategyData.Add(excelModel);
                // The used range starts at A1, so its RowCount is the zero-based index of the next
                // empty row, and each step is appended below the last.
                worksheet.Import(strategyData, (worksheet.GetUsedRange()!).RowCount, 0);
                strategyData.Clear();

                if (model.Conditions != null && model.Conditions.Count > 0)
                {
                    foreach (var condition in model.Conditions)
                    {
                        // Values are joined with commas, and every whole-word "and" or "or" gets
                        // an extra space on each side. For example, ["A and B", "C"] becomes "A
                        // and  B, C".
                        strategyData.Add(new StrategyStepDetailConditionModel
                        {
                            Condition = condition.ConditionName,
                            ConditionText = condition.ConditionEquals,
                            Value = Regex.Replace(string.Join(", ", condition.Values), @"\b(and|or)\b", " $1 ")
                        });
                    }
                }

                worksheet.Columns.AutoFit(0, (worksheet.GetUsedRange()!).ColumnCount);

                // lastRow is the zero-based index of the step row just written, which is row
                // lastRow + 1 in A1 notation. The loop formats one such row per condition,
                // starting there.
                int lastRow = (worksheet.GetUsedRange()!).RowCount - 1;
                for (int i = lastRow + 1; i <= lastRow + strategyData.Count; i++)
                {
                    var c = worksheet.Cells[$"I{i}"];
                    c.Alignment.Horizontal = SpreadsheetHorizontalAlignment.Right;
                    c.Alignment.Vertical = SpreadsheetVerticalAlignment.Top;
                    var v = worksheet.Cells[$"J{i}"];
                    v.Alignment.Horizontal = SpreadsheetHorizontalAlignment.Center;
                    v.Alignment.Vertical = SpreadsheetVerticalAlignment.Top;
                    var c3 = worksheet.Cells[$"K{i}"];
                    c3.ColumnWidthInCharacters = 50;
                    c3.Alignment.WrapText = true;
                    worksheet.Rows[i].AutoFitRows();
                    worksheet.Rows[i].AutoFit();
                }

                if (strategyData.Count > 0)
                {
                    // Conditions start in column I (index 8) on the step's own row, with further
                    // ones running down below it. For example, a step at zero-based row 5 with two
                    // conditions fills I6:K7.
                    worksheet.Import(strategyData, lastRow, 8);
                }
            }
        }

        private async Task BuildCustomGroupsWorksheet(Worksheet worksheet)
        {
            SetHeaderRows(worksheet);

            var columns = new[] { "#", "Group Name", "# of Skus", "Rounding", "Active", "Set Future Price To", "Conditions" };
            worksheet.Import(columns, 3, 0, false);

            var columnRange = worksheet.Range["A4:I4"];
            columnRange.Font.Bold = true;
            columnRange.Alignment.Horizontal = SpreadsheetHorizontalAlignment.Center;

            var cell = worksheet.Range["G4:I4"];
            worksheet.MergeCells(cell);
            cell.Alignment.Horizontal = SpreadsheetHorizontalAlignment.Center;

            // Custom groups are read for the active strategy. A null result leaves the sheet with
            // headers only.
            var customGroupSettings = await customGroupsService.GetCustomGroupSettingsAsync(pricingStrategyService.ActiveStrategyName);
            if (customGroupSettings == null)
            {
                logger.LogWarning("Custom group settings list is null, skipping custom groups export");
                return;
            }

            var listDataSource = new ArrayList();

            // Each group is handled in its own try, so one bad group is logged and the rest are
            // still exported.
            foreach (var step in customGroupSettings.OrderBy(x => x.Sequence))
            {
                try
                {
                    // Rounding shows the scheme name when the group's UseRounding is set.
                    // Otherwise it shows what CustomGroupRuleTextReader finds in the instructions,
                    // or "No Rounding" when it finds nothing.
                    listDataSource.Add(new CustomGroupExcelModel
                    {
                        Sequence = step.Sequence,
                        Name = step.GroupName ?? "Unknown",
                        SkuCount = step.SkuCount,
                        Rounding = step.UseRounding ? step.RoundingSchemeName ?? "Unknown" : CustomGroupRuleTextReader.RoundingScheme(step.GroupInstructions) ?? "No Rounding",
                        Active = step.Active,
                        FuturePrice = GetFuturePriceActionFromSettings(step)
                    });

                    // The group's summary row is appended at the next empty row.
                    worksheet.Import(listDataSource, worksheet.GetUsedRange().RowCount, 0);
                    listDataSource.Clear();
                    worksheet.Columns.AutoFit(0, worksheet.GetUsedRange().ColumnCount);

                    if (step.Conditions != null && step.Conditions.Count > 0)
                    {
                        // A condition that fails to convert is logged and skipped without dropping
                        // the others.
                        step.Conditions.ForEach(condition =>
                        {
                            try
                            {
                                listDataSource.Add(new StrategyStepDetailConditionModel
                                {
                                    Condition = condition.ConditionName ?? string.Empty,
                                    ConditionText = condition.IncludeExclude.ToString(),
                                    Value = Regex.Replace(string.Join(", ", condition.ConditionDetails?.Select(d => d.Text) ?? []), @"\b(and|or)\b", " $1 ")
                                });
                            }
                            catch (Exception ex)
                            {
                                logger.LogWarning(ex, "Error processing condition for group {Group}", step.GroupName);
                            }
                        });
                    }

                    // When the instructions carry a store limit, it is exported as one more
                    // condition whose values are joined with commas.
                    var limitEx = CustomGroupRuleTextReader.StoreLimit(step.GroupInstructions);
                    if (limitEx != null)
                    {
                        var limitControlField = limitEx.Value;

                        listDataSource.Add(new StrategyStepDetailConditionModel
                        {
                            Condition = limitControlField.Item1,
                            ConditionText = "is equal to",
                            Value = string.Join(", ", limitControlField.Item2)
                        });
                    }

                    int lastRow = worksheet.GetUsedRange().RowCount - 1;
                    for (int i = lastRow + 1; i <= lastRow + listDataSource.Count; i++)
                    {
                        var c = worksheet.Cells[$"I{i}"];
                        c.Alignment.Horizontal = SpreadsheetHorizontalAlignment.Right;
                        c.Alignment.Vertical = SpreadsheetVerticalAlignment.Top;
                        var v = worksheet.Cells[$"J{i}"];
                        v.Alignment.Horizontal = SpreadsheetHorizontalAlignment.Center;
                        v.Alignment.Vertical = SpreadsheetVerticalAlignment.Top;
                        var c3 = worksheet.Cells[$"K{i}"];
                        c3.ColumnWidthInCharacters = 50;
                        c3.Alignment.WrapText = true;
                        worksheet.Rows[i].AutoFitRows();
                        worksheet.Rows[i].AutoFit();
                    }

                    if (listDataSource.Count > 0)
                    {
                        // Conditions start in column G (index 6) on the group's own row, under the
                        // merged header G4:I4.
                        worksheet.Import(listDataSource, lastRow, 6);
                        listDataSource.Clear();
                    }

                    // The group's SKUs follow as sku and description pairs, starting at column C
                    // (index 2) on the next empty row.
                    if (step.Skus != null && step.Skus.Count > 0)
                    {
                        step.Skus.ForEach(sku =>
                        {
                            listDataSource.Add(new CustomGroupSkuDetailExcelModel
                            {
                                Sku = sku.Sku ?? string.Empty,
                                Description = sku.Description ?? string.Empty
                            });
                        });

                        int skuLastRow = worksheet.GetUsedRange().RowCount;
                        if (listDataSource.Count > 0)
                        {
                            worksheet.Import(listDataSource, skuLastRow, 2);
                        }
                        listDataSource.Clear();
                    }
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Error processing custom group: {Group}", step.GroupName);
                }
            }
        }

        private async Task BuildSkuLevelExceptionsWorksheet(Worksheet worksheet)
        {
            // This sheet's title and timestamp are merged across A to G instead of A to K.
            SetHeaderRows(worksheet, "A1:G1");

            var columns = new[] { "#", "Sku", "Description", "Exception Type", "Set Future Price To", "Active", "Rounding", "Stores" };
            worksheet.Import(columns, 3, 0, false);

            var range = worksheet.Range["A4:I4"];
            range.Font.Bold = true;
            range.Alignment.Horizontal = SpreadsheetHorizontalAlignment.Center;

            // The exceptions model is initialised again before its list is read.
            await skuLevelExceptionsModel.InitializeSkuLevelExceptionsModelAsync();

            if (skuLevelExceptionsModel.SkuLevelExceptionList != null)
            {
                foreach (var exception in skuLevelExceptionsModel.SkuLevelExceptionList)
                {
                    try
                    {
                        var exceptionData = new ArrayList();
                        // Sequence is the exception's 1-based position in the list. Rounding shows
                        // the instruction set's rounding name, "Unknown" when that is missing, or
                        // "No Rounding".
                        var excelModel = new SkuLevelExceptionExcelModel
                        {
                            Sequence = skuLevelExceptionsModel.SkuLevelExceptionList.IndexOf(exception) + 1,
                            Sku = exception.Sku ?? string.Empty,
                            Description = exception.Description ?? string.Empty,
                            ExceptionType = exception.ExceptionType ?? string.Empty,
                            FuturePrice = exception.InstructionSet?.Action?.Replace("to ", string.Empty) ?? string.Empty,
                            Active = exception.Active,
                            Rounding = exception.UseRounding ? exception.InstructionSet?.RoundingName ?? "Unknown" : "No Rounding",
                            Stores = exception.Stores ?? string.Empty
                        };

                        exceptionData.Add(excelModel);
                        // Each exception is appended at the next empty row, and one that fails is
                        // logged and skipped.
                        worksheet.Import(exceptionData, worksheet.GetUsedRange().RowCount, 0);
                    }
                    catch (Exception ex)
                    {
                        logger.LogError(ex, "Error processing SKU exception: {Sku}", exception.Sku);
                    }
                }
            }

            worksheet.Columns.AutoFit(0, worksheet.GetUsedRange().ColumnCount);
        }

        /// <summary>
        /// A selected price level wins. Otherwise the instructions are checked for the RETAIL,
        /// LEVEL1 and MARGIN action markers in that order, the first match decides, and with none
        /// found the result is "Unknown".
        /// </summary>
        private string GetFuturePriceActionFromSettings(CustomGroupSettingsModel settings)
        {
            try
            {
                if (settings.FuturePriceSettings?.SelectedPriceLevel != null)
                {
                    return settings.FuturePriceSettings.SelectedPriceLevel.ToString();
                }

                if (!string.IsNullOrEmpty(settings.GroupInstructions))
                {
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
                logger.LogWarning(ex, "Error determining future price action for group {Group}", settings.GroupName);
                return "Unknown";
            }
        }

        /// <summary>
        /// The range defaults to A1:K1. The row-2 range is made by turning every "1" into "2", so
        /// "A1:G1" becomes "A2:G2".
        /// </summary>
        private void SetHeaderRows(Worksheet worksheet, string range = "A1:K1")
        {
            var row1 = worksheet.Range[range];
            row1.Font.Bold = true;
            row1.Font.Size = 18;
            row1.Alignment.Horizontal = SpreadsheetHorizontalAlignment.Center;
            worksheet.MergeCells(row1);

            var row2 = worksheet.Range[range.Replace("1", "2")];
            worksheet.MergeCells(row2);
            // The row-2 alignment is applied across A2:K2, whatever range was passed in.
            worksheet.Range["A2:K2"].Alignment.Horizontal = SpreadsheetHorizontalAlignment.Center;

            // The title combines the global file config's active strategy name with the sheet
            // name. Row 2 gets the current date and time in the culture's short patterns.
            worksheet.Cells["A1"].Value = globalFileConfigService.ActiveStrategyName + " - " + worksheet.Name;
            worksheet.Cells["A2"].Value = $"{DateTime.Now:d} {DateTime.Now:t}";
        }

        public DevExpress.Mvvm.IDocumentOwner? DocumentOwner { get; set; }

        public object Title => "Manage Pricing Strategies";

        protected virtual ICurrentWindowService WindowService => this.GetService<ICurrentWindowService>();

        public void OnClose(CancelEventArgs e)
        {
            // Called as the document closes. It may cancel the close so the changes can be saved
            // or discarded first.
            HandleClosing(e);
        }

        private void HandleClosing(CancelEventArgs e)
        {
            // A clean editor, or a close already started by one of the deferred flows, closes
            // immediately.
            if (_isClosing || !IsDirty)
            {
                return;
            }

            var result = MessageBoxService.ShowMessage(
                "Do you want to Save your changes?",
                "Save Changes?",
                MessageButton.YesNo,
                MessageIcon.Question,
                MessageResult.Yes);

            // Both answers cancel this close and start an async flow that saves or reloads first
            // and then closes the window itself. By then _isClosing is set, so that second close
            // passes straight through.
            if (result == MessageResult.Yes)
            {
                e.Cancel = true;
                _ = SaveAndDeferredCloseAsync();
            }
            else
            {
                e.Cancel = true;
                _ = DiscardAndDeferredCloseAsync();
            }
        }

        private async Task DiscardAndDeferredCloseAsync()
        {
            // Set first, so the StepsChanged and property events caused by the reload do not mark
            // the strategy dirty again.
            _isClosing = true;

            try
            {
                IsBusy = true;
                BusyMessage = "Discarding changes...";
                _hasPendingMoveChanges = false;
                // The backing field is cleared without a change notification.
                _isDirty = false;
                // Reloading the strategy from storage drops the unsaved edits the service holds.
                await pricingStrategyService.ReloadCurrentStrategyAsync();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error reloading strategy after discard");
            }
            finally
            {
                IsBusy = false;
            }

            // The close is posted at Background priority, so it runs after the busy change and
            // other queued UI work. An InvalidOperationException from Close is ignored.
            dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
            {
                try
                {
                    WindowService.Close();
                }
                catch (InvalidOperationException)
                {
                }
            });
        }

        /// <summary>
        /// Saves the strategy behind the busy indicator, then closes the window once the
        /// save has finished.
        /// </summary>
        private async Task SaveAndDeferredCloseAsync()
        {
            _isClosing = true;
            // Both flags are set before saving, so HandleClosing lets the later close through and
            // progress and row events are ignored meanwhile.
            _savingInProgress = true;
            try
            {
                IsBusy = true;
                BusyMessage = "Saving changes...";
                await dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);
                await dispatcher.InvokeAsync(() => { }, DispatcherPriority.Loaded);

                LogStepOrder("PRE-SAVE (close)");
                SyncStepOrderToService();

                await pricingStrategyService.SaveCurrentStrategyAsync();
                _hasPendingMoveChanges = false;
                _isDirty = false;

                if (StepList != null)
                {
                    foreach (var step in StepList)
                    {
                        step.MarkClean();
                    }
                }

                LogStepOrder("POST-SAVE (close)");

                // The window is closed only after a successful save.
                dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
                {
                    try
                    {
                        WindowService.Close();
                    }
                    catch (InvalidOperationException)
                    {
                    }
                });
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error saving strategy during window close");
                // On failure both flags are reset, so the window stays open with its dirty state
                // intact and the next close asks again.
                _isClosing = false;
                _savingInProgress = false;
                MessageBoxService.ShowMessage("Error saving changes: " + ex.Message, "Save Error", MessageButton.OK, MessageIcon.Error);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Disposes the view model when its view is destroyed.
        /// </summary>
        public void OnDestroy()
        {
            Dispose();
        }

        private void LogStepOrder(string label)
        {
            // Logs each Standard step's sequence, name, rounding and active flags and rule text,
            // tagged with a label such as PRE-SAVE.
            if (StepList == null) return;
            var steps = StepList
                .Where(s => s.Model.StepType == StrategyStepType.Standard)
                .Select(s => $"  {s.Sequence}: {s.Name} [Rnd={s.UseRounding}, Act={s.Active}]\n    RuleText: {s.Model.Instructions}")
                .ToList();
            logger.LogInformation("V2 Step Order [{Label}] ({Count} steps):\n{Steps}",
                label, steps.Count, string.Join("\n", steps));
        }

        public void Dispose()
        {
            // Removes every subscription the constructor made, including the per-row handlers, so
            // the service's events no longer reference this view model.
            pricingStrategyService.PropertyChanged -= OnPricingStrategyServicePropertyChanged;
            pricingStrategyService.ActiveStrategyChanging -= OnActiveStrategyChanging;
            pricingStrategyService.ActiveStrategyChanged -= OnActiveStrategyChanged;
            pricingStrategyService.StrategyListChanged -= OnStrategyListChanged;
            pricingStrategyService.StepsChanged -= OnStepsChanged;
            pricingStrategyService.RefreshDisplayNeeded -= OnRefreshDisplayNeeded;
            pricingStrategyService.CurrentStrategySteps.CollectionChanged -= OnStepRowsCollectionChanged;
            UnwireAllStepRows();
            progressService.OnProgressEvent -= OnProgressServiceEventHandler;

            GC.SuppressFinalize(this);
        }
    }
}
