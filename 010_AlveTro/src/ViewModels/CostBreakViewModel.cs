/*
 * Lets a person split item costs into consecutive price bands ("levels"), then shows SKU counts,
 * sales and cost of goods for each band, summed over every main table being searched.
 * InitilizeAsync must run first: it creates the two debounce timers, stores the tables and
 * selection filters, and calls ControlLoaded. ControlLoaded either loads saved band sets from the
 * global file config store under COSTBREAKVIEW/MODELS, or runs one aggregate query per table and
 * generates bands from the chosen break type. Editing a band edge marks that level and its
 * neighbour dirty and restarts a 1.5 second timer, which re-queries only the marked levels.
 * Changing the break type or count restarts a second timer that regenerates every band. Band sets
 * are saved as JSON, and both the displayed rows and all saved sets can be exported as xlsx
 * workbooks.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using DevExpress.Spreadsheet;
using AlveTro.Common.Constants;
using AlveTro.Common.Enums;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Services;
using AlveTro.DXSplashScreen;
using AlveTro.Helper;
using AlveTro.Models;
using AlveTro.Services;
using AlveTro.Services.ConfigurationServices;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace AlveTro.ViewModels
{
    /// <summary>
    /// The DevExpress POCO proxy raises change notification for the virtual auto-properties, such
    /// as IsBusy, BusyMessage and CostBreakModelSelected, and turns public methods into commands,
    /// using the matching CanX methods as their CanExecute.
    /// </summary>
    [POCOViewModel]
    public class CostBreakViewModel : ViewModelBase, IDocumentContent
    {
        private readonly ILogger<CostBreakViewModel> _logger;
        private readonly IGlobalFileConfigService _globalFileConfigService;
        private readonly ICostBreakService _costBreakService;
        private readonly DatabaseService _databaseService;
        private readonly ISelectionService _selectionService;
        /// <summary>
        /// Both debounce timers tick on this dispatcher, and SetIsBusy sets IsBusy through its
        /// Invoke.
        /// </summary>
        private readonly Dispatcher _dispatcher;
        private readonly ApplicationSettingsService _applicationSettingsService;

        public CostBreakViewModel(
            ILogger<CostBreakViewModel> logger,
            IGlobalFileConfigService globalFileConfigService,
            ICostBreakService costBreakService,
            DatabaseService databaseService,
            ISelectionService selectionService,
            Dispatcher dispatcher,
            ApplicationSettingsService applicationSettingsService)
        {
            _logger = logger;
            _globalFileConfigService = globalFileConfigService;
            _costBreakService = costBreakService;
            _databaseService = databaseService;
            _selectionService = selectionService;
            _dispatcher = dispatcher;
            _applicationSettingsService = applicationSettingsService;
        }

        /// <summary>
        /// Backing store for BreakType. While it is null or empty, the getter reads the saved
        /// default, which falls back to "Simple-10".
        /// </summary>
        public string breakType;
        /// <summary>
        /// Used only by the "Manual" break type, as the number of bands to cut the largest cost
        /// into.
        /// </summary>
        private decimal breakCount;
        /// <summary>
        /// Built once on first read: "Manual" first, then whatever DefaultBreakTypes holds at that
        /// moment.
        /// </summary>
        private List<string> breakTypes;
        /// <summary>
        /// Totals across all tables from BuildCostBreakModelAsync. Only the Manual break type reads
        /// it, dividing its MaximumCost by BreakCount. While it is null, Manual yields no bands.
        /// </summary>
        private CostBreakSqlResult CostBreakSqlResults;
        /// <summary>
        /// Cached SQL expression for the rounded cost column. It is built on first use from the
        /// DefaultCostFieldName setting.
        /// </summary>
        private string costField;
        private readonly List<string> DefaultBreakTypes = new List<string>();
        /// <summary>
        /// Each table here is queried once per band. While this is null, every query loop is
        /// skipped.
        /// </summary>
        private List<string> MainTableNamesToSearch;
        /// <summary>
        /// Turned into a WHERE fragment by the selection service on every query, so changes to this
        /// dictionary affect later queries.
        /// </summary>
        private Dictionary<string, List<string>> SelectionFiltersDictionary;
        private ISplashScreenManagerService splashScreenService;

        /// <summary>
        /// Level numbers whose SKU figures are stale. Edits add to it, and
        /// UpdateCostBreakLevelsAsync queries these levels and then empties it.
        /// </summary>
        private List<int> CostBreakLevelsToUpdate;
        /// <summary>
        /// Fires after edits to BreakType or BreakCount pause, and regenerates every band from
        /// scratch.
        /// </summary>
        private DispatcherTimer rebuildTimer;
        /// <summary>
        /// Fires after band edge edits pause, and re-queries only the levels listed in
        /// CostBreakLevelsToUpdate.
        /// </summary>
        private DispatcherTimer updateSkuDataTimer;

        /// <summary>
        /// While true, CostBreakLevel_PropertyChanged ignores row changes. This stops changes made
        /// by code (editability flags, query results) from being treated as edits.
        /// </summary>
        private bool isApplyingSqlResults = false;
        /// <summary>
        /// Model name to select when ControlLoaded runs in ViewCostBreakOptions mode. When it is
        /// empty, the first model is selected.
        /// </summary>
        private string initialCostBreakName;
        private ObservableCollection<CostBreakLevelViewModel> costBreakLevelViewModels;
        /// <summary>
        /// Nullable so the saved setting is read only once. After that the cached value is used
        /// until the setter replaces it.
        /// </summary>
        private bool? costBreakAutoRebuildChecked;
        private bool? costBreakUpdateSkuDataOnRangeChangeChecked;
        /// <summary>
        /// False until the first model selection has loaded its SKU data. That first load always
        /// queries, whatever the update-on-change checkbox says.
        /// </summary>
        private bool initialLoadCompleted;

        /// <summary>
        /// Upper edge given to the last band by Validate, InsertBelow and the break type
        /// generators.
        /// </summary>
        private decimal maxValue => _applicationSettingsService.MaximumRetailValue;

        public virtual ManageCostBreakMethod ManageCostBreakMethod { get; set; }

        /// <summary>
        /// Order matters here. The timers must exist before ControlLoaded, because loading a model
        /// calls ResetUpdateSkuDataTimer. IsBusy is cleared in finally, even if loading throws.
        /// </summary>
        public async Task InitilizeAsync(ManageCostBreakMethod method, List<string> mainTableNames, Dictionary<string, List<string>> currentSelectionFilters, string costBreakName = "")
        {
            initialCostBreakName = costBreakName;

            SetIsBusy();
            try
            {
                ManageCostBreakMethod = method;

                MainTableNamesToSearch = mainTableNames;
                // Each timer waits 1500 ms, so a burst of edits produces one query pass once the
                // edits stop.
                rebuildTimer = new DispatcherTimer(DispatcherPriority.Normal, _dispatcher) { Interval = TimeSpan.FromMilliseconds(1500) };
                updateSkuDataTimer = new DispatcherTimer(DispatcherPriority.Normal, _dispatcher) { Interval = TimeSpan.FromMilliseconds(1500) };
                rebuildTimer.Tick += RebuildTimer_Elapsed;
                updateSkuDataTimer.Tick += UpdateSkuDataTimer_Elapsed;

                SelectionFiltersDictionary = currentSelectionFilters;
                // For any point-of-sale type other than Olr, the database service removes
                // store-routing filters from the stored selection filters before any WHERE clause
                // is built from them.
                if (_applicationSettingsService.PointOfSaleSystemType != PointOfSaleSystemTypeEnum.Olr)
                {
                    _databaseService.RemoveStoreRoutingFilters(SelectionFiltersDictionary, mainTableNames);
                };


                // ControlLoaded does nothing if Loaded is already true. That is why NewCostBreak
                // clears Loaded before calling it again.
                await ControlLoaded();
            }
            finally
            {
                IsBusy = false;
            }
        }

        public virtual void Close() => this.DocumentOwner.Close(this);

        /// <summary>
        /// Clears Loaded and the selection so ControlLoaded runs again in the current mode. In view
        /// mode it reselects initialCostBreakName, or the first model. Because the method is async
        /// void, exceptions are logged here and not passed to the caller.
        /// </summary>
        public virtual async void NewCostBreak()
        {
            try
            {
                Loaded = false;
                CostBreakModelSelected = null;
                await ControlLoaded();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in NewCostBreak method");
            }
        }


        /// <summary>
        /// Uses the selected model's name, or prompts for one when nothing is selected, then
        /// prompts for the new name. An empty result from either dialog aborts. The stored JSON is
        /// rewritten with the new Name and LastUpdate, the record's Key is set to the new name, and
        /// the record is saved. On success the model list is reloaded and the renamed model is
        /// reselected.
        /// </summary>
        public virtual async void RenameCostBreak()
        {
            try
            {
                var name = CostBreakModelSelected?.Name ?? GetCostBreakModelName();
                if (string.IsNullOrEmpty(name)) return;

                var newName = GetCostBreakModelName();
                if (string.IsNullOrEmpty(newName)) return;

                var globalFileConfig = await _globalFileConfigService.GetGlobalFileConfigAsync("COSTBREAKVIEW", "MODELS", name);
                // A missing record, or one with no JSON value, ends the rename without changes.
                if (globalFileConfig?.Value == null) return;

                var costBreakJSONModel = JsonConvert.DeserializeObject<CostBreakJSONModel>(globalFileConfig.Value);
                if (costBreakJSONModel == null) return;

                // Modify the model
                costBreakJSONModel.Name = newName;
                costBreakJSONModel.LastUpdate = DateTime.Now;

                // Save back to DB
                globalFileConfig.Key = newName;  // If name key changed
                globalFileConfig.Value = JsonConvert.SerializeObject(costBreakJSONModel, Newtonsoft.Json.Formatting.None);

                var success = await _databaseService.UpdateAsync<GlobalFileConfig>(globalFileConfig);

                if (success)
                {
                    CostBreakModelSelected = null;
                    CostBreakModels = new ObservableCollection<CostBreakModel>();
                    CostBreakModels = new ObservableCollection<CostBreakModel>(GetCostBreakModels());
                    RaisePropertyChanged(nameof(CostBreakModels));

                    if (CostBreakModels != null)
                    {
                        // The reload is sorted by name, so the renamed model is found by its new
                        // name rather than by its old position.
                        CostBreakModelSelected = CostBreakModels.FirstOrDefault(x => x.Name == newName);
                        RaisePropertiesChanged(nameof(CostBreakModels), nameof(CostBreakModelSelected), "Name");
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error renaming Cost Break");
            }
        }               

        /// <summary>
        /// Saves the displayed rows under the selected name, or under a name prompted for when
        /// nothing is selected. An existing record is overwritten only after a Yes answer, and
        /// keeps its CreateDate. A first save creates a new model stamped with the current time.
        /// After saving, the names cache is invalidated and the list is reloaded so the saved model
        /// can be reselected.
        /// </summary>
        public virtual async void SaveCostBreak()
        {
            try
            {
                var costBreakName = CostBreakModelSelected?.Name ?? GetCostBreakModelName();
                if (string.IsNullOrEmpty(costBreakName)) return;

                Console.WriteLine(costBreakName);

                var result = await _globalFileConfigService.GetGlobalFileConfigItemPlusJsonAsync<CostBreakJSONModel>("COSTBREAKVIEW", "MODELS", costBreakName);
                var existingModel = result?.Value;

                CostBreakJSONModel costBreakModel;
                if (existingModel != null)
                {
                    var existingMessage = $"Would you like to Update this Cost Break?";
                    var name = $"Cost Break Name";
                    // Answering No returns before IsBusy is set. The finally block still clears
                    // IsBusy, which has no visible effect at that point.
                    if ((MessageBoxService.ShowMessage(existingMessage, name, MessageButton.YesNo, MessageIcon.Question) == MessageResult.Yes))
                    {
                        costBreakModel = existingModel;                            
                    }
                    else
                        return; // User cancelled
                }
                else
                {
                    // 🔵 First-time save => no warnings
                    costBreakModel = new()
                    {
                        Name = costBreakName,
                        CreateDate = DateTime.Now
                    };
                }

                // 🔵 Perform Saving
                SetIsBusy();
                BusyMessage = "Saving Cost Break Model...";

                // Only band edges and pricing choices are stored. The SKU counts, sales and
                // margins on each row are recomputed from the database whenever the model is
                // loaded. A null row collection throws here; the exception is logged and nothing
                // is saved.
                costBreakModel.Levels = CostBreakLevelViewModels.Select(x => new CostBreakFromToModel
                {
                    Level = x.Level,
                    FromAmount = x.FromAmount,
                    ToAmount = x.ToAmount,
                    TargetMargin = x.TargetMargin,
                    UseFixedPrice = x.UseFixedPrice,
                    FixedPrice = x.FixedPrice
                }).ToList();

                costBreakModel.LastUpdate = DateTime.Now;

                var success = await _globalFileConfigService.SetJsonValueAsync<CostBreakJSONModel>("COSTBREAKVIEW", "MODELS", costBreakName, costBreakModel);
                if (success)
                {
                    // Invalidating the cache keeps other users of the cost break service from
                    // seeing a stale list of names after the new save.
                    _costBreakService.InvalidateNamesCache();
                    CostBreakModels = new ObservableCollection<CostBreakModel>(GetCostBreakModels());

                    if (CostBreakModels != null)
                    {
                        CostBreakModelSelected = CostBreakModels.FirstOrDefault(x => x.Name == costBreakName);
                    }
                    else
                    {
                        CostBreakModelSelected = null;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error saving Cost Break Model");
            }
            finally
            {
                IsBusy = false;
            }
        }
        /// <summary>
        /// CanExecute for the DeleteCostBreak command, so deleting is offered only while a model is
        /// selected.
        /// </summary>
        public bool CanDeleteCostBreak() => CostBreakModelSelected != null;
        /// <summary>
        /// Deletes the selected model's record, then stops both timers so a pending debounced query
        /// cannot run against the cleared rows. Rows and dirty levels are emptied. If other models
        /// remain, the first is selected and its levels are loaded and queried. A missing record
        /// leaves everything as it was.
        /// </summary>
        public virtual async Task DeleteCostBreak()
        {
            try
            {
                SetIsBusy();
                BusyMessage = "Deleting Cost Break Model...";

                var costBreakName = CostBreakModelSelected?.Name ?? GetCostBreakModelName();
                // When nothing is selected, an empty name from the prompt returns here. The
                // finally block still clears the busy state set above.
                if (string.IsNullOrEmpty(costBreakName)) return;
                Console.WriteLine(costBreakName);

                var result = await _globalFileConfigService.GetGlobalFileConfigItemPlusJsonAsync<CostBreakJSONModel>("COSTBREAKVIEW", "MODELS", costBreakName);
                var existingModel = result?.Value;
                if (existingModel != null)
                {
                    if (await _globalFileConfigService.DeleteKeyAsync("COSTBREAKVIEW", "MODELS", costBreakName))
                    {
                        _costBreakService.InvalidateNamesCache();
                        updateSkuDataTimer.Stop();
                        rebuildTimer.Stop();
                        CostBreakLevelViewModels = new ObservableCollection<CostBreakLevelViewModel>();
                        CostBreakLevelsToUpdate = new List<int>();
                        CostBreakModelSelected = null;


                        var costBreakModels = GetCostBreakModels();

                        // Guards against a null list so Count can be read below.
                        CostBreakModels = new ObservableCollection<CostBreakModel>(costBreakModels ?? new List<CostBreakModel>());
                        if (CostBreakModels.Count > 0)
                        {
                            CostBreakModelSelected = CostBreakModels.First();
                            await CostBreakModelSelectedIndexChanged();
                        }
                        else
                        {
                            // With no models left there is no selection change to refresh the
                            // view, so the empty list is announced here.
                            RaisePropertyChanged(nameof(CostBreakModels));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deleting Cost Break Model");
            }
            finally
            {
                IsBusy = false;
            }
        }
        protected IDialogService DialogService_TextInputView { get { return this.GetService<IDialogService>("TextInputView"); } }
        /// <summary>
        /// Shows a text input dialog limited by the regular expression to 3–25 letters, digits,
        /// spaces, underscores or hyphens. Returns the trimmed text, or an empty string on cancel
        /// or blank input. Every caller treats the empty string as "abort".
        /// </summary>
        private string GetCostBreakModelName()
        {
            var name = "Cost Break Name";
            var textInputViewModel = TextInputViewModel.Create("New " +  name, "enter " + name.ToLower(), "RegEx", "[0-9a-zA-Z _-]{3,25}");
            var saveCommand = new UICommand()
            {
                Caption = "Save",
                IsCancel = false,  
                IsDefault = true,
                Command = new DelegateCommand<System.ComponentModel.CancelEventArgs>((x) => { }, (x) => CanUseCostBreakName(textInputViewModel))
            };
            var cancelCommand = new UICommand()
            {
                Id = MessageBoxResult.Cancel,
                Caption = "Cancel",
                IsCancel = true,
                IsDefault = false
            };

            var dialogService = DialogService_TextInputView;

            var result = dialogService.ShowDialog(
                dialogCommands: new[] { saveCommand, cancelCommand },
                title: "Enter " + name,
                viewModel: textInputViewModel);

            // ShowDialog returns the command that closed the dialog, so comparing it with
            // cancelCommand detects a cancel.
            if (result == cancelCommand || string.IsNullOrEmpty(textInputViewModel.TextValue))
                return string.Empty;

            return textInputViewModel.TextValue.Trim();
        }

        /// <summary>
        /// Accepts names of at least 3 characters after trimming that do not already exist among
        /// the loaded models, compared without regard to case. For example, "  ab " trims to length
        /// 2 and is refused without changing the error display. "retail" is refused while "Retail"
        /// exists, and the dialog shows "Name Exists!".
        /// </summary>
        private bool CanUseCostBreakName(TextInputViewModel textInputViewModel)
        {
            if (string.IsNullOrEmpty(textInputViewModel?.TextValue) || textInputViewModel.TextValue.Trim().Length < 3)
            {
                return false;
            }

            // Check for duplicate names
            if (CostBreakModels is null || !CostBreakModels.Any())
            {
                // No existing strategies, OK to create
                textInputViewModel.ShowErrorMessage = false;
                return true;
            }

            bool exists = CostBreakModels.Any(x => x.Name.Equals(textInputViewModel.TextValue.Trim(), StringComparison.OrdinalIgnoreCase));

            if (exists)
            {
                textInputViewModel.ErrorMessage = $"Name Exists!";
                textInputViewModel.ShowErrorMessage = true;
            }
            else
            {
                textInputViewModel.ShowErrorMessage = false;
            }

            return !exists;
        }

        /// <summary>
        /// Each change restarts the rebuild debounce, so typing a multi-digit count regenerates the
        /// bands once, after typing stops.
        /// </summary>
        public virtual decimal BreakCount
        {
            get { return breakCount; }
            set {
                breakCount = value;
                RaisePropertyChanged(nameof(BreakCount));
                ResetRebuildTimer();
            }
        }
        /// <summary>
        /// Stopping before starting restarts the full 1500 ms wait, so each edit pushes the query
        /// further out. With the checkbox off the timer stays stopped, and dirty levels wait until
        /// a full refresh.
        /// </summary>
        private void ResetUpdateSkuDataTimer()
        {
            updateSkuDataTimer.Stop();
            if (CostBreakUpdateSkuDataOnRangeChangeChecked)
                updateSkuDataTimer.Start();
        }
        /// <summary>
        /// Same debounce as ResetUpdateSkuDataTimer, but for full regeneration. With auto-rebuild
        /// off, only the Rebuild command regenerates the bands.
        /// </summary>
        private void ResetRebuildTimer()
        {
            rebuildTimer.Stop();
            if (CostBreakAutoRebuildChecked)
                rebuildTimer.Start();
        }
        /// <summary>
        /// The setter stores the chosen break type as the saved default, so the next session starts
        /// with it, and then schedules a regeneration.
        /// </summary>
        public virtual string BreakType
        {
            get
            {
                if (string.IsNullOrEmpty(breakType))
                    breakType = _applicationSettingsService.GetValue<string>(ApplicationSettingKey.CostBreakDefaultBreakType, "Simple-10");
                return breakType;
            }
            set
            {
                _applicationSettingsService.SetValue(ApplicationSettingKey.CostBreakDefaultBreakType, value);
                breakType = value;
                RaisePropertyChanged(nameof(BreakType));
                ResetRebuildTimer();
            }
        }
        public virtual List<string> BreakTypes
        {
            get
            {
                if (breakTypes == null)
                {
                    breakTypes = new List<string> { "Manual" };
                    if (DefaultBreakTypes != null)
                        breakTypes.AddRange(DefaultBreakTypes);
                }
                return breakTypes;
            }
        }
        /// <summary>
        /// Replacing the rows moves the PropertyChanged subscription from the old rows to the new
        /// ones. All edges are made editable except the first row's FromAmount and the last row's
        /// ToAmount, which Validate pins to 0.01 and maxValue.
        /// </summary>
        public virtual ObservableCollection<CostBreakLevelViewModel> CostBreakLevelViewModels
        {
            get { return costBreakLevelViewModels; }
            set
            {
                // Unsubscribe from old instances
                if (costBreakLevelViewModels != null)
                {
                    foreach (var oldItem in costBreakLevelViewModels)
                    {
                        oldItem.PropertyChanged -= CostBreakLevel_PropertyChanged;
                    }
                }

                costBreakLevelViewModels = value;
                // Subscribe to new instances
                var previous = isApplyingSqlResults;
                // The flag is raised while editability is set so those property changes are not
                // treated as edits. It is restored to its previous value, not to false, so a
                // caller that already raised it stays guarded.
                isApplyingSqlResults = true;
                try
                {
                    if (costBreakLevelViewModels != null)
                    {
                        foreach (var newItem in costBreakLevelViewModels)
                        {
                            newItem.PropertyChanged += CostBreakLevel_PropertyChanged;
                            newItem.CanEditFromAmount = true;
                            newItem.CanEditToAmount = true;
                        }

                        if (costBreakLevelViewModels.Count > 0)
                        {
                            // First row: disable FromAmount editing
                            costBreakLevelViewModels[0].CanEditFromAmount = false;

                            // Last row: disable ToAmount editing
                            costBreakLevelViewModels[costBreakLevelViewModels.Count - 1].CanEditToAmount = false;
                        }
                    }
                }
                finally
                {
                    isApplyingSqlResults = previous;
                }

                //Optionally, notify the view that the collection itself has changed
                RaisePropertiesChanged(nameof(CostBreakLevelViewModels));
            }
        }
        public IDocumentOwner DocumentOwner { get; set; }
        /// <summary>
        /// Read from settings on every access, with a default of 0.95. Items whose margin
        /// (CurrentPrice − cost) / CurrentPrice is above it are left out of every query. For
        /// example, price 10.00 and cost 0.20 give 0.98, so that item is excluded. Changing the
        /// value does not trigger a recalculation.
        /// </summary>
        public virtual decimal ExcludeMarginsAbove
        {
            get { return _applicationSettingsService.GetValue<decimal>(ApplicationSettingKey.CostBreakExcludeMarginsAbove, 0.95m); }
            set
            {
                _applicationSettingsService.SetValue(ApplicationSettingKey.CostBreakExcludeMarginsAbove, value);
                RaisePropertyChanged(nameof(ExcludeMarginsAbove));
            }
        }
        /// <summary>
        /// Lower margin bound, with a default of 0.05. For example, price 10.00 and cost 9.80 give
        /// a margin of 0.02, which is below the bound, so the item is excluded from all band
        /// figures.
        /// </summary>
        public virtual decimal ExcludeMarginsBelow
        {
            get { return _applicationSettingsService.GetValue<decimal>(ApplicationSettingKey.CostBreakExcludeMarginsBelow, 0.05m); }
            set
            {
                _applicationSettingsService.SetValue(ApplicationSettingKey.CostBreakExcludeMarginsBelow, value);
                RaisePropertyChanged(nameof(ExcludeMarginsBelow));
            }
        }
        /// <summary>
        /// Read once from settings, with a default of true, then cached. When false, edits to
        /// BreakType or BreakCount no longer start the rebuild timer.
        /// </summary>
        public virtual bool CostBreakAutoRebuildChecked
        {
            get
            {
                if (costBreakAutoRebuildChecked == null)
                    costBreakAutoRebuildChecked = _applicationSettingsService.GetValue<bool>(ApplicationSettingKey.CostBreakAutoRebuildChecked, true);
                return costBreakAutoRebuildChecked.Value;
            }
            set
            {
                costBreakAutoRebuildChecked = value;
                _applicationSettingsService.SetValue(ApplicationSettingKey.CostBreakAutoRebuildChecked, value);
                RaisePropertyChanged(nameof(CostBreakAutoRebuildChecked));
            }
        }
        /// <summary>
        /// Read once from settings, with a default of true, then cached. When false, edge edits
        /// still mark levels dirty but no timed re-query runs. Loading a model after the first load
        /// then skips its query as well.
        /// </summary>
        public virtual bool CostBreakUpdateSkuDataOnRangeChangeChecked
        {
            get
            {
                if (costBreakUpdateSkuDataOnRangeChangeChecked == null)
                    costBreakUpdateSkuDataOnRangeChangeChecked = _applicationSettingsService.GetValue<bool>(ApplicationSettingKey.CostBreakUpdateSkuDataOnRangeChange, true);
                return costBreakUpdateSkuDataOnRangeChangeChecked.Value;
            }
            set
            {
                costBreakUpdateSkuDataOnRangeChangeChecked = value;
                _applicationSettingsService.SetValue(ApplicationSettingKey.CostBreakUpdateSkuDataOnRangeChange, value);
                RaisePropertyChanged(nameof(CostBreakUpdateSkuDataOnRangeChangeChecked));
            }
        }
        public virtual bool HoldSplashScreen { get; set; }
        public virtual bool IsBusy { get; set; }
        public virtual string BusyMessage { get; set; }
        /// <summary>
        /// Once true, ControlLoaded returns at once. NewCostBreak resets it to allow another load.
        /// </summary>
        public bool Loaded { get; set; }
        public IMessageBoxService MessageBoxService { get { return this.GetService<IMessageBoxService>(); } }
        public object Title => "Manage Cost Breaks";
        public string ExportPath => _applicationSettingsService.GetDefaultExportPath();
        public string ImportPath => _applicationSettingsService.GetDefaultImportPath();
        protected IDispatcherService DispatcherService { get { return this.GetService<IDispatcherService>(); } }
        protected IOpenFileDialogService OpenFileDialogService { get { return GetService<IOpenFileDialogService>(); } }
        protected ISaveFileDialogService SaveFileDialogService { get { return GetService<ISaveFileDialogService>(); } }
        /// <summary>
        /// Resolved on first access and given a fresh splash view model. Any exception is swallowed
        /// and null is returned. Because the field stays null after a failure, the next access
        /// tries again.
        /// </summary>
        protected ISplashScreenManagerService SplashScreenService
        {
            get
            {
                if (splashScreenService == null)
                {
                    try
                    {
                        splashScreenService = GetService<ISplashScreenManagerService>();
                        splashScreenService?.ViewModel = new DXSplashScreenViewModelEx();
                    }
                    catch (Exception) { }
                }
                return splashScreenService;
            }
        }

        /// <summary>
        /// Reads every saved model under COSTBREAKVIEW/MODELS synchronously, converts each JSON
        /// model for display, and sorts them by name. The sort order is what makes "first model"
        /// mean the alphabetically first.
        /// </summary>
        private List<CostBreakModel> GetCostBreakModels()
        { 
            var costBreakModels = _globalFileConfigService.GetGlobalFileConfigItemListPlusJson<CostBreakJSONModel>("COSTBREAKVIEW", "MODELS")
                .Select(r => r.Value).ToList()
                .Select(x => x.AsCostBreakModel())
                .OrderBy(x => x.Name)
                .ToList();
            return costBreakModels ?? new List<CostBreakModel>();
        }

        public virtual ObservableCollection<CostBreakModel> CostBreakModels
        {
            get; set;
        }

        /// <summary>
        /// Finds the selected model by name, ignoring case, and builds one row per saved level with
        /// no SKU figures. Every level is then marked dirty. The query runs at once on the first
        /// load, or whenever update-on-change is on. Otherwise the marked levels wait for a later
        /// update.
        /// </summary>
        public async Task CostBreakModelSelectedIndexChanged()
        {
            if (CostBreakModelSelected != null)
            {
                var foundModel = CostBreakModels.FirstOrDefault(x => x.Name.Equals(CostBreakModelSelected.Name, StringComparison.OrdinalIgnoreCase));
                if (foundModel != null)
                {
                    var costBreakModels = foundModel.Levels.Select(z => CostBreakLevelViewModel.Create(z)).ToList();
                    CostBreakLevelViewModels = new ObservableCollection<CostBreakLevelViewModel>(costBreakModels);

                    CostBreakLevelsToUpdate = CostBreakLevelViewModels.Select(x => x.Level).ToList();
                    // The first load always queries, so the first model shown is never displayed
                    // without figures.
                    if (!initialLoadCompleted || CostBreakUpdateSkuDataOnRangeChangeChecked)
                    {
                        BusyMessage = "Updating Cost Break Data";
                        SetIsBusy();
                        await UpdateCostBreakLevelsAsync();
                        // The dirty list was just emptied, so if this timer expires with no
                        // further edits, it issues no queries.
                        ResetUpdateSkuDataTimer();
                        initialLoadCompleted = true;
                    }  
                }
            }
        }
        public virtual CostBreakModel CostBreakModelSelected { get; set; }
        /// <summary>
        /// Wraps the configured column so a null cost counts as 0 and costs compare at cent
        /// precision. For example, the default column "Cost" gives ROUND(ISNULL(Cost, 0),2).
        /// </summary>
        private string CostField
        {
            get
            {
                if (string.IsNullOrEmpty(costField))
                {
                    var costFieldName = _applicationSettingsService.GetValue<string>(ApplicationSettingKey.DefaultCostFieldName, "Cost");
                    costField = $"ROUND(ISNULL({costFieldName}, 0),2)";
                }
                return costField;
            }
        }
        public void Cancel() => this.DocumentOwner.Close(this);
        /// <summary>
        /// The parameter is ignored. Both export kinds are allowed only while at least one row is
        /// displayed.
        /// </summary>
        public bool CanExport(string commandParam)
        {
            if (CostBreakLevelViewModels is not null && CostBreakLevelViewModels.Count > 0) return true;
            return false;
        }

        protected IDialogService DialogService_GetInputView { get { return this.GetService<IDialogService>("GetInputView"); } }
        /// <summary>
        /// Generic prompt whose Enter button is enabled only while the value is non-empty. It
        /// returns that value, or an empty string when the dialog is closed any other way.
        /// </summary>
        public string GetInputText(string textLabel, string maskType = "None", string mask = "", string initialValue = "", string nullText = "", string instructionText = "")
        {
            var getInputViewModel = GetInputViewModel.Create(textLabel, maskType, mask, initialValue, nullText, instructionText);
            var enterCommand = new UICommand()
            {
                Caption = "Enter",
                IsCancel = false,  // No need since async would get cancelled
                IsDefault = true,
                Command = new DelegateCommand<System.ComponentModel.CancelEventArgs>((x) => { }, (x) => !string.IsNullOrEmpty(getInputViewModel.Value))
            };
            var cancelCommand = new UICommand()
            {
                Id = MessageBoxResult.Cancel,
                Caption = "Cancel",
                IsCancel = true,
                IsDefault = false
            };

            var dialogService = DialogService_GetInputView;
            var title = "Input: " + textLabel;

            var result = dialogService.ShowDialog(
                dialogCommands: new[] { enterCommand, cancelCommand },
                title: title,
                viewModel: getInputViewModel);
            if (result == enterCommand)
                return getInputViewModel.Value;
            else
                return string.Empty;
        }
        /// <summary>
        /// Runs once per Loaded cycle and keeps the busy indicator up for the whole load. Errors
        /// are logged, not rethrown. ViewCostBreakOptions loads saved models and selects one.
        /// BuildCostBreakModel queries the tables and generates bands for the current BreakType.
        /// </summary>
        public async Task ControlLoaded()
        {
            if (!Loaded)
            {
                Loaded = true;

                SetIsBusy();
                try
                {
                    switch (ManageCostBreakMethod)
                    {
                        case ManageCostBreakMethod.ViewCostBreakOptions:
                            BusyMessage = "Loading Cost Break Models";
                            var costBreakModels = GetCostBreakModels();

                            CostBreakModels = new ObservableCollection<CostBreakModel>(costBreakModels ?? new List<CostBreakModel>());

                            if (CostBreakModels.Count > 0)
                            {
                                // Try to select the requested cost break name
                                if (string.IsNullOrEmpty(initialCostBreakName))
                                {
                                    CostBreakModelSelected = CostBreakModels.First();
                                }
                                else
                                {
                                    // A requested name that matches no model leaves the selection
                                    // null. CostBreakModelSelectedIndexChanged then does nothing,
                                    // and no rows are shown.
                                    CostBreakModelSelected = CostBreakModels.FirstOrDefault(x => x.Name.Equals(initialCostBreakName, StringComparison.OrdinalIgnoreCase));
                                }
                                await CostBreakModelSelectedIndexChanged();
                            }
                            else
                            {
                                CostBreakModelSelected = null;
                            }
                            break;

                        case ManageCostBreakMethod.BuildCostBreakModel:
                            BusyMessage = "Building Cost Break Model";
                            await BuildCostBreakModelAsync();
                            break;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error during ControlLoaded initialization");
                }
                finally
                {
                    IsBusy = false;
                }
            }
        }
        /// <summary>
        /// Stops any pending timed rebuild so it cannot run a second time, then regenerates every
        /// band from BreakType. Any edge edits are replaced in the process.
        /// </summary>
        public async Task Rebuild()
        {
            try
            {
                rebuildTimer?.Stop();
                await CalculateCostBreakLevelsAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error rebuilding cost break levels");
            }
        }
        /// <summary>
        /// "Current" exports the displayed rows with their figures. "All" exports the saved edges
        /// of every loaded model. Any other value does nothing.
        /// </summary>
        public async Task Export(string type)
        {
            if (CanExport(type))
            {
                if (type == "Current")
                {
                    await ExportDisplayedToExcelAsync();
                }
                else if (type == "All")
                {
                    await ExportAllToExcelAsync();
                }
            }
        }
        /// <summary>
        /// Writes one sheet listing each loaded model's saved levels in level order. The model name
        /// appears only on its first level row, and a blank row separates models. The data comes
        /// from CostBreakModels, so unsaved edits on screen are not included. Any error is shown in
        /// a message box instead of being thrown.
        /// </summary>
        public async Task ExportAllToExcelAsync()
        {
            try
            {
                using Workbook excel = new Workbook();

                Worksheet worksheet = excel.Worksheets[0];
                worksheet.Name = "Cost Break Strategies";

                // Add headers
                var headerStyle = worksheet.Range["A1:E1"];
                headerStyle.Font.Bold = true;
                headerStyle.Fill.BackgroundColor = System.Drawing.Color.LightGray;

                worksheet.Cells["A1"].Value = "Strategy Name";
                worksheet.Cells["B1"].Value = "Level";
                worksheet.Cells["C1"].Value = "From Amount";
                worksheet.Cells["D1"].Value = "To Amount";
                worksheet.Cells["E1"].Value = "Target Margin %";

                int row = 2;

                foreach (var strategy in CostBreakModels)
                {
                    // A model with no levels still gets one row, so it is not silently missing
                    // from the export.
                    if (strategy.Levels == null || strategy.Levels.Count == 0)
                    {
                        worksheet.Cells[$"A{row}"].Value = strategy.Name;
                        worksheet.Cells[$"B{row}"].Value = "No levels defined";
                        row++;
                    }
                    else
                    {
                        bool isFirstLevel = true;
                        foreach (var level in strategy.Levels.OrderBy(l => l.Level))
                        {
                            if (isFirstLevel)
                            {
                                worksheet.Cells[$"A{row}"].Value = strategy.Name;
                                isFirstLevel = false;
                            }
                            else
                            {
                                worksheet.Cells[$"A{row}"].Value = string.Empty; // Leave Strategy Name blank for subsequent levels
                            }

                            worksheet.Cells[$"B{row}"].Value = level.Level;
                            worksheet.Cells[$"C{row}"].Value = level.FromAmount;
                            worksheet.Cells[$"D{row}"].Value = level.ToAmount;
                            worksheet.Cells[$"E{row}"].Value = level.TargetMargin;

                            // Format numbers
                            worksheet.Cells[$"C{row}"].NumberFormat = "$#,##0.00";
                            worksheet.Cells[$"D{row}"].NumberFormat = "$#,##0.00";
                            // Excel's percent format multiplies by 100, so a stored 0.35 displays
                            // as 35.00%.
                            worksheet.Cells[$"E{row}"].NumberFormat = "0.00%";

                            row++;
                        }
                        // This runs only after models that have levels. A model with no levels is
                        // followed directly by the next one.
                        row++; // Leave an empty row between strategies
                    }
                }

                // Auto-fit columns
                for (int col = 0; col < 5; col++)
                {
                    worksheet.Columns[col].AutoFit();
                }

                // Exports go to a "CostBreakExports" location given by the settings service. The
                // file name carries a timestamp down to the second.
                var filePath = _applicationSettingsService.GetFenteBexubPath("CostBreakExports");
                var fileName = $"CostBreaks_{DateTime.Now:yyyy-MM-dd-HHmmss}.xlsx";

                filePath = System.IO.Path.Combine(filePath, fileName);

                // An older file with exactly the same name is deleted, so a second export within
                // the same second replaces the first.
                if (System.IO.File.Exists(filePath))
                    System.IO.File.Delete(filePath);

                await excel.SaveDocumentAsync(filePath);

                var messageText = $"Cost Break data Exported to file:\n{filePath}\n\nWould you like to open this file in Excel?";
                // Answering Yes opens the saved file with its associated program.
                if ((MessageBoxService.ShowMessage(messageText, "Cost Break Excel Export", MessageButton.YesNo, MessageIcon.Information) == MessageResult.Yes))
                    ProcessHelper.StartProcess(filePath, "");
            }
            catch (Exception ex)
            {
                var message = ex.Message;
                MessageBoxService.ShowMessage(message, "Excel Export ERROR", MessageButton.OK, MessageIcon.Error);
            }
        }
        /// <summary>
        /// Writes the displayed rows, with their queried figures, to a sheet named after the
        /// selected model. The cell indexer takes row and column indexes: the title is at index
        /// (1,1), the headers are on row index 2, and there is one row per level from row index 3,
        /// in header order.
        /// </summary>
        public async Task ExportDisplayedToExcelAsync()
        {
            try
            {
                using Workbook excel = new Workbook();

                Worksheet worksheet = excel.Worksheets[0];
                worksheet.Name = CostBreakModelSelected?.Name ?? "Cost Breaks";

                // Add a title at the top
                worksheet.Cells[1, 1].Value = $"Cost Break: {CostBreakModelSelected?.Name ?? "Unknown"}";
                worksheet.Cells[1, 1].Font.Bold = true;
                worksheet.Cells[1, 1].Font.Size = 14;

                // Add headers (row below title)
                var headers = new[]
                {
                    "Level", "FromAmount", "ToAmount", "Sales", "COGS", "Gross", "SittingMargin", "TargetMargin", "ActiveSkus", "ZeroSalesSkus"
                };

                for (int i = 0; i < headers.Length; i++)
                {
                    var cell = worksheet.Cells[2, i + 1];
                    cell.Value = headers[i];
                    cell.Font.Bold = true;
                    cell.Fill.BackgroundColor = System.Drawing.Color.LightGray;
                }

                // Add rows (starting below the headers)
                int row = 3;
                foreach (var levelVm in CostBreakLevelViewModels)
                {
                    worksheet.Cells[row, 1].Value = levelVm.Level;
                    worksheet.Cells[row, 2].Value = levelVm.FromAmount;
                    worksheet.Cells[row, 3].Value = levelVm.ToAmount;
                    worksheet.Cells[row, 4].Value = levelVm.Sales;
                    worksheet.Cells[row, 5].Value = levelVm.COGS;
                    worksheet.Cells[row, 6].Value = levelVm.Gross;
                    worksheet.Cells[row, 7].Value = levelVm.SittingMargin;
                    worksheet.Cells[row, 8].Value = levelVm.TargetMargin;
                    worksheet.Cells[row, 9].Value = levelVm.ActiveSkus;
                    worksheet.Cells[row, 10].Value = levelVm.ZeroSalesSkus;

                    // Format numbers
                    worksheet.Cells[row, 2].NumberFormat = "$#,##0.00";
                    worksheet.Cells[row, 3].NumberFormat = "$#,##0.00";
                    worksheet.Cells[row, 4].NumberFormat = "$#,##0.00";
                    worksheet.Cells[row, 5].NumberFormat = "$#,##0.00";
                    worksheet.Cells[row, 6].NumberFormat = "$#,##0.00";
                    // Both margins use Excel's percent format, so the stored fractions are shown
                    // multiplied by 100.
                    worksheet.Cells[row, 7].NumberFormat = "0.00%";
                    worksheet.Cells[row, 8].NumberFormat = "0.00%";
                    worksheet.Cells[row, 9].NumberFormat = "#,##0";
                    worksheet.Cells[row, 10].NumberFormat = "#,##0";
                    row++;
                }

                // Auto-fit columns
                for (int col = 0; col < headers.Length; col++)
                {
                    worksheet.Columns[col].AutoFit();
                }

                var filePath = _applicationSettingsService.GetFenteBexubPath("CostBreakExports");
                // The model name goes into the file name, so exports of different models saved in
                // the same second do not overwrite each other.
                var fileName = $"{CostBreakModelSelected?.Name ?? "CostBreak"}_CostBreak_{DateTime.Now:yyyy-MM-dd-HHmmss}.xlsx";

                filePath = System.IO.Path.Combine(filePath, fileName);

                if (System.IO.File.Exists(filePath))
                    System.IO.File.Delete(filePath);

                await excel.SaveDocumentAsync(filePath);

                var messageText = $"Cost Break data Exported to file:\n{filePath}\n\nWould you like to open this file in Excel?";
                if ((MessageBoxService.ShowMessage(messageText, "Cost Break Excel Export", MessageButton.YesNo, MessageIcon.Information) == MessageResult.Yes))
                    ProcessHelper.StartProcess(filePath, "");
            }
            catch (Exception ex)
            {
                var message = ex.Message;
                MessageBoxService.ShowMessage(message, "Excel Export ERROR", MessageButton.OK, MessageIcon.Error);
            }
        }
        /// <summary>
        /// Empty handler, so closing this document is never cancelled.
        /// </summary>
        public void OnClose(CancelEventArgs e)
        {   }
        public void OnDestroy()
        {
            StopTimers();
        }
        /// <summary>
        /// Stops both timers and detaches their handlers so no query runs after the document is
        /// destroyed. It also unsubscribes every row so their changes no longer call back into this
        /// view model.
        /// </summary>
        public void StopTimers()
        {
            if (rebuildTimer != null)
            {
                rebuildTimer.Stop();
                rebuildTimer.Tick -= RebuildTimer_Elapsed;
            }
            if (updateSkuDataTimer != null)
            {
                updateSkuDataTimer.Stop();
                updateSkuDataTimer.Tick -= UpdateSkuDataTimer_Elapsed;
            }

            if (CostBreakLevelViewModels != null)
            {
                foreach (var oldItem in CostBreakLevelViewModels)
                {
                    oldItem.PropertyChanged -= CostBreakLevel_PropertyChanged;
                }
            }
        }

        /// <summary>
        /// Runs one aggregate query per table over all items that pass the selection and margin
        /// filters, with no cost band limits. The per-table results are combined: largest
        /// MaximumCost, smallest MinimumCost, and summed counts, sales and COGS. These become
        /// CostBreakSqlResults before the bands are generated. If no table returns a row, neither
        /// the totals nor the displayed rows change.
        /// </summary>
        private async Task BuildCostBreakModelAsync()
        {
            List<CostBreakSqlResult> storeTotals = new List<CostBreakSqlResult>();

            if (MainTableNamesToSearch != null)
            {
                SetIsBusy();
                BusyMessage = $"Calculating Cost Break Data...";
                try
                { 
                    foreach (string mainTableName in MainTableNamesToSearch)
                    {
                        try
                        {
                            // For example, "StoreGroup_3" gives the label "Group 3" and the store
                            // number "3". The label appears only in the busy message; the number
                            // is embedded in the query as StoreNumber.
                            string storeorGroup = GetStoreOrGroupTabNameFromTableName(mainTableName);
                            string storeNumber = GetStoreOrGroupNumberFromTableName(mainTableName);
                            BusyMessage = $"Loading from {storeorGroup}";
                            StringBuilder sql = new();


                            sql.AppendLine($"SELECT ");
                            // Single quotes are doubled so the value stays one SQL string literal.
                            sql.AppendLine($"		'{storeNumber.Replace("'", "''")}' as StoreNumber ");
                            sql.AppendLine($"		,COUNT(*) as TotalSkuCount ");
                            // An item counts as having sales when its twelve History columns sum
                            // to non-zero. Otherwise it counts toward NoSaleSkuCount, so the two
                            // counts together equal TotalSkuCount.
                            sql.AppendLine($"		,SUM(CASE WHEN (History1+History2+History3+History4+History5+History6+History7+History8+History9+History10+History11+History12) = 0 THEN ");
                            sql.AppendLine($"			0 ");
                            sql.AppendLine($"		ELSE  ");
                            sql.AppendLine($"			1 ");
                            sql.AppendLine($"		END) as SalesSkuCount ");
                            sql.AppendLine($"		,SUM(CASE WHEN (History1+History2+History3+History4+History5+History6+History7+History8+History9+History10+History11+History12) = 0 THEN ");
                            sql.AppendLine($"			1 ");
                            sql.AppendLine($"		ELSE  ");
                            sql.AppendLine($"			0 ");
                            sql.AppendLine($"		END) as NoSaleSkuCount ");
                            sql.AppendLine($"		, MAX({CostField}) as MaximumCost, Min({CostField}) as MinimumCost ");
                            // Sales and COGS both multiply the same twelve-column History sum, by
                            // CurrentPrice and by the rounded cost respectively.
                            sql.AppendLine($"		, Sum((History1+History2+History3+History4+History5+History6+History7+History8+History9+History10+History11+History12) * CurrentPrice) as TotalSales ");
                            sql.AppendLine($"		, Sum((History1+History2+History3+History4+History5+History6+History7+History8+History9+History10+History11+History12) * {CostField}) as COGS ");
                            // Closing brackets in the table name are doubled so the name stays
                            // inside one bracketed identifier.
                            sql.AppendLine($"FROM [dbo].[{mainTableName.Replace("]", "]]")}]  ");

                            var whereSelections = _selectionService.WhereMainTableSQL(SelectionFiltersDictionary);
                            // CurrentPrice > 0 comes first so the margin division never sees zero.
                            // With the default bounds, price 20.00 and cost 12.00 give a margin of
                            // 0.40, which is kept. Bounds are formatted with the invariant culture
                            // so the decimal separator is always a dot.
                            if(whereSelections.Length > 0)
                                sql.AppendLine($"WHERE ({whereSelections}) AND (CurrentPrice > 0 AND (CurrentPrice - {CostField}) / CurrentPrice <= {ExcludeMarginsAbove.ToString(CultureInfo.InvariantCulture)} AND (CurrentPrice - {CostField}) / CurrentPrice >= {ExcludeMarginsBelow.ToString(CultureInfo.InvariantCulture)})");
                            else
                                sql.AppendLine($"WHERE (CurrentPrice > 0 AND (CurrentPrice - {CostField}) / CurrentPrice <= {ExcludeMarginsAbove.ToString(CultureInfo.InvariantCulture)} AND (CurrentPrice - {CostField}) / CurrentPrice >= {ExcludeMarginsBelow.ToString(CultureInfo.InvariantCulture)})");

                            string filterSQL = sql.ToString();
                            try
                            {

                                var storeTotal = await _databaseService.QueryFirstOrDefaultAsync<CostBreakSqlResult>(filterSQL, null, 600);
                                if (storeTotal != null)
                                {
                                    BusyMessage = $"Calculating for {storeorGroup}";
                                    storeTotals.Add(storeTotal);
                                    continue;
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failed query is logged twice, once with the SQL text and once
                                // without. That table then adds nothing to the totals.
                                _logger.LogError(ex, MethodHelper.FullMethodName(MethodBase.GetCurrentMethod()) + "\nSQL ERROR:\n" + filterSQL);
                                _logger.LogError(ex, MethodHelper.FullMethodName(MethodBase.GetCurrentMethod()));
                            }

                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, ex.Message);
                        }
                    }
                }
                finally
                {
                    IsBusy = false;
                }
            }

            if (storeTotals.Count > 0)
            {
                // StoreNumber "Total" marks this as the figure combined over all tables, not a
                // single store.
                CostBreakSqlResults = new CostBreakSqlResult()
                {
                    MaximumCost = storeTotals.Max(x => x.MaximumCost),
                    MinimumCost = storeTotals.Min(x => x.MinimumCost),
                    NoSaleSkuCount = storeTotals.Sum(x => x.NoSaleSkuCount),
                    SalesSkuCount = storeTotals.Sum(x => x.SalesSkuCount),
                    TotalSales = storeTotals.Sum(x => x.TotalSales),
                    COGS = storeTotals.Sum(x => x.COGS),
                    TotalSkuCount = storeTotals.Sum(x => x.TotalSkuCount),
                    StoreNumber = "Total"
                };

                await CalculateCostBreakLevelsAsync();
            }
        }

        /// <summary>
        /// Halves the gap between two amounts and rounds to cents using decimal.Round's default
        /// round-half-to-even. For example, 0.01 to 10.00 gives a gap of 9.99; half is 4.995, which
        /// rounds to 5.00, so the result is 5.01.
        /// </summary>
        private decimal MidPoint(decimal from, decimal to)
        {
            decimal diff = to - from;
            decimal midpoint_diff = decimal.Round(diff / 2, 2);
            return from + midpoint_diff;
        }

        /// <summary>
        /// Sorts by FromAmount and renumbers levels 1..n. Level numbers therefore always equal
        /// 1-based position, which CostBreakLevel_PropertyChanged relies on to find neighbours.
        /// Only the outer edges are forced: the first starts at 0.01 and the last ends at maxValue.
        /// Interior edges are kept as given.
        /// </summary>
        private List<CostBreakFromToModel> Validate(List<CostBreakFromToModel> fromToList)
        {
            int levelNo = 1;
            List<CostBreakFromToModel> newList = fromToList.OrderBy(x => x.FromAmount).ToList();
            foreach (CostBreakFromToModel fromTo in newList)
            {
                fromTo.Level = levelNo;
                if (levelNo == 1 && fromTo.FromAmount != 0.01m)
                    fromTo.FromAmount = 0.01m;
                if (levelNo == fromToList.Count && fromTo.ToAmount != maxValue)
                    fromTo.ToAmount = maxValue;
                levelNo++;
            }
            return newList;
        }
        /// <summary>
        /// Copies the rows into plain band models, which drops their figures, and inserts a new
        /// band just below the given level's range. The new band inherits that level's target
        /// margin and fixed price settings. The result is renumbered by Validate, replaces all
        /// rows, and every row is re-queried. A level that is not found changes nothing.
        /// </summary>
        public async Task InsertAbove(int level)
        {
            try
            {
                List<CostBreakFromToModel> levels = CostBreakLevelViewModels.Select(x => new CostBreakFromToModel
                {
                    Level = x.Level,
                    FromAmount = x.FromAmount,
                    ToAmount = x.ToAmount,
                    TargetMargin = x.TargetMargin,
                    UseFixedPrice = x.UseFixedPrice,
                    FixedPrice = x.FixedPrice
                }).OrderBy(x => x.Level).ToList();
                var currentModel = levels.FirstOrDefault(x => x.Level == level);
                if (currentModel != null)
                {
                    var iof = levels.IndexOf(currentModel);
                    CostBreakFromToModel aboveModel = iof > 0 ? levels[iof - 1] : null;
                    if (aboveModel is null) //insert above first model
                    {
                        // Example: level 1 is 0.01–10.00. The midpoint is 5.01, so the new band is
                        // 0.01–5.01 and level 1 becomes 5.02–10.00. Level 0 is only a placeholder;
                        // Validate's sort puts the new band first and numbers it 1.
                        CostBreakFromToModel newModel = new CostBreakFromToModel()
                        {
                            Level = 0,
                            FromAmount = 0.01m,
                            ToAmount = MidPoint(currentModel.FromAmount, currentModel.ToAmount),
                            TargetMargin = currentModel.TargetMargin,
                            UseFixedPrice = currentModel.UseFixedPrice,
                            FixedPrice = currentModel.FixedPrice
                        };
                        currentModel.FromAmount = newModel.ToAmount + 0.01m;
                        levels.Add(newModel);
                    }
                    else //insert above not first model
                    {
                        // For a later level, the band above is halved and the new band takes the
                        // upper part up to one cent below the current level's FromAmount.
                        aboveModel.ToAmount = MidPoint(aboveModel.FromAmount, aboveModel.ToAmount);
                        // Example: the band above is 10.01–25.00 and the current level starts at
                        // 25.01. The band above shrinks to 10.01–17.51 and the new band covers
                        // 17.52–25.00.
                        CostBreakFromToModel newModel = new CostBreakFromToModel()
                        {
                            Level = 0,
                            FromAmount = aboveModel.ToAmount + 0.01m,
                            ToAmount = currentModel.FromAmount - 0.01m,
                            TargetMargin = currentModel.TargetMargin,
                            UseFixedPrice = currentModel.UseFixedPrice,
                            FixedPrice = currentModel.FixedPrice
                        };
                        levels.Add(newModel);
                    }
                    var newFromToList = Validate(levels);
                    var costBreakModels = newFromToList.Select(z => CostBreakLevelViewModel.Create(z)).ToList();
                    CostBreakLevelViewModels = new ObservableCollection<CostBreakLevelViewModel>(costBreakModels);
                    await UpdateCostBreakLevelsAsync(true);
                }
            }
            catch (Exception ex)
            {
                // Errors here are written to the console only, not to the logger, and the rows
                // stay as they were if the failure happens before they are replaced.
                Console.WriteLine(ex.Message);
            }
        }
        /// <summary>
        /// Mirror of InsertAbove. It inserts a new band just above the given level's range, copying
        /// its target margin and fixed price settings, then renumbers, replaces all rows and
        /// re-queries them all.
        /// </summary>
        public async Task InsertBelow(int level)
        {
            try
            {
                List<CostBreakFromToModel> levels = CostBreakLevelViewModels.Select(x => new CostBreakFromToModel
                {
                    Level = x.Level,
                    FromAmount = x.FromAmount,
                    ToAmount = x.ToAmount,
                    TargetMargin = x.TargetMargin,
                    UseFixedPrice = x.UseFixedPrice,
                    FixedPrice = x.FixedPrice
                }).OrderBy(x => x.Level).ToList();
                var currentModel = levels.FirstOrDefault(x => x.Level == level);
                if (currentModel != null)
                {
                    var iof = levels.IndexOf(currentModel);
                    CostBreakFromToModel belowModel = iof < levels.Count - 1 ? levels[iof + 1] : null;
                    if (belowModel is null) //insert below last model
                    {
                        // Example: the last band is 0.01–10.00. It shrinks to 0.01–5.01, and the
                        // new last band runs from 5.02 to maxValue.
                        currentModel.ToAmount = MidPoint(currentModel.FromAmount, currentModel.ToAmount);
                        CostBreakFromToModel newModel = new CostBreakFromToModel()
                        {
                            Level = 0,
                            FromAmount = currentModel.ToAmount + 0.01m,
                            ToAmount = maxValue,
                            TargetMargin = currentModel.TargetMargin,
                            UseFixedPrice = currentModel.UseFixedPrice,
                            FixedPrice = currentModel.FixedPrice
                        };
                        levels.Add(newModel);
                    }
                    else //insert below not last model
                    {
                        // Example: the current level is 0.01–10.00 and the next is 10.01–25.00.
                        // The next band moves up to 17.51–25.00, and the new band takes
                        // 10.01–17.50.
                        belowModel.FromAmount = MidPoint(belowModel.FromAmount, belowModel.ToAmount);
                        CostBreakFromToModel newModel = new CostBreakFromToModel()
                        {
                            Level = 0,
                            FromAmount = currentModel.ToAmount + 0.01m,
                            ToAmount = belowModel.FromAmount - 0.01m,
                            TargetMargin = currentModel.TargetMargin,
                            UseFixedPrice = currentModel.UseFixedPrice,
                            FixedPrice = currentModel.FixedPrice
                        };
                        levels.Add(newModel);
                    }
                    var newFromToList = Validate(levels);
                    var costBreakModels = newFromToList.Select(z => CostBreakLevelViewModel.Create(z)).ToList();
                    CostBreakLevelViewModels = new ObservableCollection<CostBreakLevelViewModel>(costBreakModels);
                    await UpdateCostBreakLevelsAsync(true);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }
        /// <summary>
        /// Removes the level and renumbers the rest. Validate resets only the first FromAmount and
        /// the last ToAmount, so the edges of the bands next to the removed one keep their values.
        /// All remaining rows are re-queried.
        /// </summary>
        public async Task DeleteLevel(int level)
        {
            try
            {
                List<CostBreakFromToModel> levels = CostBreakLevelViewModels.Where(x => x.Level != level)
                    .Select(x => new CostBreakFromToModel
                    {
                        Level = x.Level,
                        FromAmount = x.FromAmount,
                        ToAmount = x.ToAmount,
                        TargetMargin = x.TargetMargin,
                        UseFixedPrice = x.UseFixedPrice,
                        FixedPrice = x.FixedPrice
                    })
                    .OrderBy(x => x.Level).ToList();
                var newFromToList = Validate(levels);
                var costBreakModels = newFromToList.Select(z => CostBreakLevelViewModel.Create(z)).ToList();
                CostBreakLevelViewModels = new ObservableCollection<CostBreakLevelViewModel>(costBreakModels);
                await UpdateCostBreakLevelsAsync(true);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Invoke runs synchronously on the dispatcher thread, so IsBusy is already true when this
        /// returns.
        /// </summary>
        private void SetIsBusy()
        {
            _dispatcher.Invoke(() => IsBusy = true);
            Task.Delay(200);
        }
        private async Task CalculateCostBreakLevelsAsync()
        {
            SetIsBusy();
            BusyMessage = $"Calculating Cost Break Levels...";
            try
            {
                var costBreakModels = GetCostBreakLevelsForBreakType(BreakType);

                List<CostBreakSqlResult> storeTotals = new List<CostBreakSqlResult>();
                if (costBreakModels.Count > 0 && MainTableNamesToSearch != null)
                {
                    foreach (string mainTableName in MainTableNamesToSearch)
                    {
                        foreach (CostBreakFromToModel costBreakModel in costBreakModels)
                        {
                            try
                            {
                                string storeorGroup = GetStoreOrGroupTabNameFromTableName(mainTableName);
                                string storeNumber = GetStoreOrGroupNumberFromTableName(mainTableName);
                                SetIsBusy();
                                BusyMessage = $"Calculating {storeorGroup} ({costBreakModel.FromAmount:c2} to {costBreakModel.ToAmount:c2})";
                                StringBuilder sql = new();

                                sql.AppendLine($"SELECT ");
                                sql.AppendLine($"		'{storeNumber.Replace("'", "''")}' as StoreNumber ");
                                sql.AppendLine($"		,{costBreakModel.Level} as Level ");
                                sql.AppendLine($"		,{costBreakModel.FromAmount.ToString(CultureInfo.InvariantCulture)} as FromAmount ");
                                sql.AppendLine($"		,{costBreakModel.ToAmount.ToString(CultureInfo.InvariantCulture)} as ToAmount ");
                                sql.AppendLine($"		,COUNT(*) as TotalSkuCount ");
                                sql.AppendLine($"		,SUM(CASE WHEN (History1+History2+History3+History4+History5+History6+History7+History8+History9+History10+History11+History12) = 0 THEN ");
                                sql.AppendLine($"			0 ");
                                sql.AppendLine($"		ELSE  ");
                                sql.AppendLine($"			1 ");
                                sql.AppendLine($"		END) as SalesSkuCount ");
                                sql.AppendLine($"		,SUM(CASE WHEN (History1+History2+History3+History4+History5+History6+History7+History8+History9+History10+History11+History12) = 0 THEN ");
                                sql.AppendLine($"			1 ");
                                sql.AppendLine($"		ELSE  ");
                                sql.AppendLine($"			0 ");
                                sql.AppendLine($"		END) as NoSaleSkuCount ");
                                sql.AppendLine($"		, MAX({CostField}) as MaximumCost, Min({CostField}) as MinimumCost ");
                                sql.AppendLine($"		, Sum((History1+History2+History3+History4+History5+History6+History7+History8+History9+History10+History11+History12) * CurrentPrice) as TotalSales ");
                                sql.AppendLine($"		, Sum((History1+History2+History3+History4+History5+History6+History7+History8+History9+History10+History11+History12) * {CostField}) as COGS ");
                                sql.AppendLine($"FROM [dbo].[{mainTableName.Replace("]", "]]")}]  ");

                                var whereSelections = _selectionService.WhereMainTableSQL(SelectionFiltersDictionary);
                                if (whereSelections.Length > 0)
                                    sql.AppendLine($"WHERE ({whereSelections}) AND (CurrentPrice > 0 AND {CostField} >= ROUND(@FromAmount,2) AND {CostField} <= ROUND(@ToAmount,2) AND (CurrentPrice - {CostField}) / CurrentPrice <= {ExcludeMarginsAbove.ToString(CultureInfo.InvariantCulture)} AND (CurrentPrice - {CostField}) / CurrentPrice >= {ExcludeMarginsBelow.ToString(CultureInfo.InvariantCulture)})");
                                else
                                    sql.AppendLine($"WHERE (CurrentPrice > 0 AND {CostField} >= ROUND(@FromAmount,2) AND {CostField} <= ROUND(@ToAmount,2) AND (CurrentPrice - {CostField}) / CurrentPrice <= {ExcludeMarginsAbove.ToString(CultureInfo.InvariantCulture)} AND (CurrentPrice - {CostField}) / CurrentPrice >= {ExcludeMarginsBelow.ToString(CultureInfo.InvariantCulture)})");
                                string filterSQL = sql.ToString();
                                try
                                {

                                    var storeTotal = await _databaseService.QueryFirstOrDefaultAsync<CostBreakSqlResult>(filterSQL, new { costBreakModel.FromAmount, costBreakModel.ToAmount }, 600);
                                    // When a query returns no row, a zero-figure row with the
                                    // band's edges is added, so the level still appears.
                                    if (storeTotal != null)
                                        storeTotals.Add(storeTotal);
                                    else
                                        storeTotals.Add(new CostBreakSqlResult() { FromAmount = costBreakModel.FromAmount, ToAmount = costBreakModel.ToAmount, Level = costBreakModel.Level });
                                }
                                catch (Exception ex)
                                {
                                    _logger.LogError(ex, MethodHelper.FullMethodName(MethodBase.GetCurrentMethod()) + "\nSQL ERROR:\n" + filterSQL);
                                    _logger.LogError(ex, MethodHelper.FullMethodName(MethodBase.GetCurrentMethod()));
                                }

                            }
                            catch (Exception ex)
                            {
                                _logger.LogError(ex, ex.Message);
                            }
                        }
                    }
                }
                if (storeTotals.Count > 0)
                {
                    // Edges are taken from the first entry, since every table used the same band.
                    // Counts, sales and COGS are summed, and min/max cost use min and max. For
                    // example, a level with 40 selling SKUs in one store and 25 in another shows
                    // 65.
                    var combined = storeTotals
                    .GroupBy(l => l.Level)
                    .Select(cl => new CostBreakSqlResult
                    {
                        Level = cl.First().Level,
                        FromAmount = cl.First().FromAmount,
                        ToAmount = cl.First().ToAmount,
                        MinimumCost = cl.Min(x => x.MinimumCost),
                        MaximumCost = cl.Max(x => x.MaximumCost),
                        NoSaleSkuCount = cl.Sum(x => x.NoSaleSkuCount),
                        SalesSkuCount = cl.Sum(x => x.SalesSkuCount),
                        TotalSales = cl.Sum(x => x.TotalSales),
                        COGS = cl.Sum(x => x.COGS),
                        TotalSkuCount = cl.Sum(x => x.TotalSkuCount),
                        StoreNumber = "Total"
                    })
                    .OrderBy(x => x.Level)
                    .ToList();
                    List<CostBreakLevelViewModel> newCostBreakModels = new List<CostBreakLevelViewModel>();
                    foreach (CostBreakSqlResult db in combined)
                    {
                        // Only counts, edges, sales and COGS are passed to the row. Minimum and
                        // maximum cost are not carried into it.
                        CostBreakLevelViewModel cbl = CostBreakLevelViewModel.Create(db.Level, db.NoSaleSkuCount, db.SalesSkuCount, db.FromAmount, db.ToAmount, db.TotalSales, db.COGS);
                        newCostBreakModels.Add(cbl);
                    }

                    if (newCostBreakModels.Count > 0)
                    {
                        newCostBreakModels[0].CanEditFromAmount = false;
                        newCostBreakModels[newCostBreakModels.Count - 1].CanEditToAmount = false;
                    }


                    CostBreakLevelViewModels = new ObservableCollection<CostBreakLevelViewModel>(newCostBreakModels);
                }
                else
                {
                    CostBreakLevelViewModels = new ObservableCollection<CostBreakLevelViewModel>();
                }
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Reacts to edge edits on a row and keeps neighbouring bands touching. The edited level is
        /// marked dirty, a FromAmount change pulls the previous band's ToAmount to one cent below
        /// it, and a ToAmount change pushes the next band's FromAmount to one cent above.
        /// Neighbours are found by treating Level as a 1-based index, which holds because Validate
        /// renumbers by position. Changes to margin, level or fixed price settings do not change
        /// band membership, so they are ignored.
        /// </summary>
        private void CostBreakLevel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Changes made while rows are built or filled from query results are not edits, so
            // they are ignored.
            if (isApplyingSqlResults)
                return;

            if ("TargetMargin".Equals(e.PropertyName) ||
                "Level".Equals(e.PropertyName) ||
                "UseFixedPrice".Equals(e.PropertyName) ||
                "FixedPrice".Equals(e.PropertyName))
            {
                return;
            }

            if (CostBreakLevelsToUpdate == null)
                CostBreakLevelsToUpdate = new List<int>();

            // With no rows there are no neighbours to adjust.
            if (CostBreakLevelViewModels.Count == 0)
                return;

            // Cast to expected type
            if (sender is CostBreakLevelViewModel item)
            {
                CostBreakLevelViewModel previousItem = null;
                CostBreakLevelViewModel nextItem = null;

                if (!CostBreakLevelsToUpdate.Contains(item.Level))
                {
                    CostBreakLevelsToUpdate.Add(item.Level);
                }

                // Level 1 has no previous row (index −1), and the last level has no next row,
                // because its index equals Count.
                int prevIndex = item.Level - 2;
                if (prevIndex >= 0 && prevIndex < CostBreakLevelViewModels.Count)
                {
                    previousItem = CostBreakLevelViewModels[prevIndex];
                }

                int nextIndex = item.Level;
                if (nextIndex >= 0 && nextIndex < CostBreakLevelViewModels.Count)
                {
                    nextItem = CostBreakLevelViewModels[nextIndex];
                }
                // Keeps every band at least one cent wide. For example, setting FromAmount to
                // 30.00 on a band ending at 25.00 moves its ToAmount to 30.01.
                if (item.FromAmount >= item.ToAmount)
                {
                    item.ToAmount = item.FromAmount + 0.01m;
                }
                if (item.ToAmount <= item.FromAmount)
                {
                    item.FromAmount = item.ToAmount - 0.01m;
                }
                // Now process based on which property triggered
                switch (e.PropertyName)
                {
                    case "FromAmount":
                        if (previousItem != null && previousItem.ToAmount != item.FromAmount - 0.01m)
                        {
                            // This assignment raises PropertyChanged on the neighbour and
                            // re-enters this handler for it. Example: level 3 changes FromAmount
                            // to 30.01, so level 2's ToAmount becomes 30.00 and level 2 is marked.
                            // The nested call for level 2 finds level 3 already at 30.01 and
                            // stops.
                            previousItem.ToAmount = item.FromAmount - 0.01m;
                            if (!CostBreakLevelsToUpdate.Contains(previousItem.Level))
                                CostBreakLevelsToUpdate.Add(previousItem.Level);
                        }
                        break;

                    case "ToAmount":
                        if (nextItem != null && nextItem.FromAmount != item.ToAmount + 0.01m)
                        {
                            nextItem.FromAmount = item.ToAmount + 0.01m;
                            if (!CostBreakLevelsToUpdate.Contains(nextItem.Level))
                                CostBreakLevelsToUpdate.Add(nextItem.Level);
                        }
                        break;
                }
                // Every edge edit restarts the debounce, so the marked levels are re-queried once,
                // after edits pause.
                ResetUpdateSkuDataTimer();
            }
        }

        /// <summary>
        /// Turns a break type name into band edges. "Manual" divides the largest cost found by
        /// BreakCount, floors it, and rounds it to the nearest ten to get the band width, with the
        /// last band ending at maxValue. For example, a largest cost of 537.40 with 4 breaks gives
        /// 134.35, then 134, then 130: bands 0.01–130.00, 130.01–260.00, 260.01–390.00, and 390.01
        /// to maxValue. Unknown names fall through to Simple-10.
        /// </summary>
        private List<CostBreakFromToModel> GetCostBreakLevelsForBreakType(string breakType)
        {
            decimal maxValue = _applicationSettingsService.MaximumRetailValue;


            switch (breakType)
            {
                case "Manual":
                    List<CostBreakFromToModel> costBreakModels = new List<CostBreakFromToModel>();
                    if (CostBreakSqlResults != null && BreakCount > 0)
                    {
                        var breakAmount = CostBreakSqlResults.MaximumCost / BreakCount;
                        var roundOff = RoundOff((int)Math.Floor(breakAmount), 10);
                        decimal fromAmount = 0.01m, toAmount = 0.00m;
                        for (int i = 1; i <= BreakCount; i++)
                        {
                            if (i < BreakCount)
                                toAmount += roundOff;
                            else
                                toAmount = maxValue;
                            costBreakModels.Add(new CostBreakFromToModel() { Level = i, FromAmount = fromAmount, ToAmount = toAmount });
                            fromAmount += roundOff;
                        }
                    }
                    return costBreakModels;
                case "TELDAVIK":
                    // 16 upper edges, giving 16 bands, with maxValue as the last.
                    var list1 = new decimal[] { 1, 2.5m, 5, 7.5m, 10, 15, 20, 35, 50, 75, 100, 150, 200, 350, 500, maxValue };
                    return BuildCostBreakModelsFromBreakPoints(list1);
                    
                case "Simple-13":
                    // 13 upper edges, matching the "13" in the type name.
                    var list2 = new decimal[] { 1, 2.5m, 5, 7.5m, 10, 15, 20, 35, 50, 75, 100, 150, maxValue };
                    return BuildCostBreakModelsFromBreakPoints(list2);
                case "Simple-10":
                default:
                    // 10 upper edges, matching the "10" in the type name.
                    var list3 = new decimal[] { 2.5m, 5, 10, 25, 50, 75, 100, 250, 500, maxValue };
                    return BuildCostBreakModelsFromBreakPoints(list3);
                    
            }
        }

        /// <summary>
        /// Each break point is a band's upper edge, and the next band starts one cent above it. For
        /// example, {2.5, 5, …} gives 0.01–2.50, then 2.51–5.00, and so on. Fewer than two points
        /// give a fixed pair of bands split at 10.00.
        /// </summary>
        private List<CostBreakFromToModel> BuildCostBreakModelsFromBreakPoints(decimal[] breakPoints)
        {
            List<CostBreakFromToModel> costBreakModels = new List<CostBreakFromToModel>(); 
            if (breakPoints.Length < 2)
            {
                costBreakModels.Add(new CostBreakFromToModel() { Level = 1, FromAmount = 0.01m, ToAmount = 10.00m });
                costBreakModels.Add(new CostBreakFromToModel() { Level = 2, FromAmount = 10.01m, ToAmount = maxValue });
            }
            else
            {
                decimal fromAmount = 0.01m;
                for(int j = 0; j <= breakPoints.Length - 1; j++)
                {
                    costBreakModels.Add(new CostBreakFromToModel() { Level = j + 1, FromAmount = fromAmount, ToAmount = breakPoints[j] });
                    fromAmount = breakPoints[j] + 0.01m;
                }
            }
            return costBreakModels;
        }
        /// <summary>
        /// Gives the part after the first underscore, for example "StoreGroup_3" becomes "3". A
        /// name with no underscore is returned whole, and the single main table maps to "ALL".
        /// </summary>
        private string GetStoreOrGroupNumberFromTableName(string mainTableName)
        {
            if (SingleMainTablePolicy.IsSingleMainTable(mainTableName))
                return "ALL";

            if (mainTableName.Contains('_'))
                return mainTableName.Split('_')[1] ?? "";
            return mainTableName;
        }
        /// <summary>
        /// Builds the busy message label. A "StoreGroup" prefix gives "Group N", any other prefix
        /// before the underscore gives "Store N", and the single main table gives "All Stores".
        /// </summary>
        private string GetStoreOrGroupTabNameFromTableName(string mainTableName)
        {
            if (SingleMainTablePolicy.IsSingleMainTable(mainTableName))
                return "All Stores";

            if (mainTableName.Contains('_'))
            {
                var splitTable = mainTableName.Split('_');
                if (splitTable[0] == "StoreGroup")
                    return "Group " + splitTable[1];
                else
                    return "Store " + splitTable[1];
            }
            return mainTableName;
        }
        /// <summary>
        /// Rounds to the nearest multiple of interval, with exact halves going up. For example,
        /// with interval 10, 134 has remainder 4, which is below 5, so it gives 130. 135 has
        /// remainder 5, which is not below 5, so it gives 140.
        /// </summary>
        private int RoundOff(int number, int interval)
        {
            int remain = number % interval;
            number += (remain < interval / 2) ? -remain : (interval - remain);
            return number;
        }
        /// <summary>
        /// Re-queries only the dirty levels, or every row when allRows is true, for each table. The
        /// combined figures are written into the existing rows in place instead of replacing them.
        /// Unlike the build queries, band edges are embedded as invariant-culture literals rather
        /// than parameters, and the price filter is CurrentPrice &lt;&gt; 0 rather than &gt; 0.
        /// </summary>
        private async Task UpdateCostBreakLevelsAsync(bool allRows = false)
        {
            if (CostBreakLevelViewModels == null || CostBreakLevelViewModels.Count == 0)
                return;

            SetIsBusy();
            try
            {
                if (allRows)
                {
                    // Every row is about to be queried, so a pending timed update would only
                    // repeat the work.
                    updateSkuDataTimer.Stop();
                    // Request the SKU Counts, Costs, Totals, etc for all currently displayed rows
                    CostBreakLevelsToUpdate = CostBreakLevelViewModels.Select(x => x.Level).ToList();
                }
                List<CostBreakSqlResult> storeTotals = new List<CostBreakSqlResult>();
                if (CostBreakLevelsToUpdate.Count > 0 && MainTableNamesToSearch != null)
                {
                    foreach (string mainTableName in MainTableNamesToSearch)
                    {
                        foreach (int costBreakLevel in CostBreakLevelsToUpdate)
                        {
                            try
                            {
                                // Find costBreakModel using the level number
                                var costBreakModel = CostBreakLevelViewModels.FirstOrDefault(x => x.Level == costBreakLevel);
                                // A level removed since it was marked is skipped.
                                if (costBreakModel is null)
                                    continue;
                                string storeorGroup = GetStoreOrGroupTabNameFromTableName(mainTableName);

                                string storeNumber = GetStoreOrGroupNumberFromTableName(mainTableName);
                                SetIsBusy();
                                BusyMessage = $"Re-Calculating {storeorGroup} ({costBreakModel.FromAmount:c2} to {costBreakModel.ToAmount:c2})";
                                StringBuilder sql = new();

                                sql.AppendLine($"SELECT ");
                                sql.AppendLine($"		'{storeNumber.Replace("'", "''")}' as StoreNumber ");
                                sql.AppendLine($"		,{costBreakModel.Level} as Level ");
                                sql.AppendLine($"		,{costBreakModel.FromAmount.ToString(CultureInfo.InvariantCulture)} as FromAmount ");
                                sql.AppendLine($"		,{costBreakModel.ToAmount.ToString(CultureInfo.InvariantCulture)} as ToAmount ");
                                sql.AppendLine($"		,COUNT(*) as TotalSkuCount ");
                                sql.AppendLine($"		,SUM(CASE WHEN (History1+History2+History3+History4+History5+History6+History7+History8+History9+History10+History11+History12) = 0 THEN ");
                                sql.AppendLine($"			0 ");
                                sql.AppendLine($"		ELSE  ");
                                sql.AppendLine($"			1 ");
                                sql.AppendLine($"		END) as SalesSkuCount ");
                                sql.AppendLine($"		,SUM(CASE WHEN (History1+History2+History3+History4+History5+History6+History7+History8+History9+History10+History11+History12) = 0 THEN ");
                                sql.AppendLine($"			1 ");
                                sql.AppendLine($"		ELSE  ");
                                sql.AppendLine($"			0 ");
                                sql.AppendLine($"		END) as NoSaleSkuCount ");
                                sql.AppendLine($"		, MAX({CostField}) as MaximumCost, Min({CostField}) as MinimumCost ");
                                sql.AppendLine($"		, Sum((History1+History2+History3+History4+History5+History6+History7+History8+History9+History10+History11+History12) * CurrentPrice) as TotalSales ");
                                sql.AppendLine($"		, Sum((History1+History2+History3+History4+History5+History6+History7+History8+History9+History10+History11+History12) * {CostField}) as COGS ");
                                sql.AppendLine($"FROM [dbo].[{mainTableName.Replace("]", "]]")}]  ");

                                var whereSelections = _selectionService.WhereMainTableSQL(SelectionFiltersDictionary);
                                // Like the level build queries, this one filters on cost between the
                                // band edges inclusive. Because edges differ by one cent and costs
                                // are rounded to cents, each cost falls into exactly one band.
                                if (whereSelections.Length > 0)
                                    sql.AppendLine($"WHERE ({whereSelections}) AND (CurrentPrice <> 0 AND {CostField} >= ROUND({costBreakModel.FromAmount.ToString(CultureInfo.InvariantCulture)},2) AND {CostField} <= ROUND({costBreakModel.ToAmount.ToString(CultureInfo.InvariantCulture)},2) AND (CurrentPrice - {CostField}) / CurrentPrice <= {ExcludeMarginsAbove.ToString(CultureInfo.InvariantCulture)} AND (CurrentPrice - {CostField}) / CurrentPrice >= {ExcludeMarginsBelow.ToString(CultureInfo.InvariantCulture)})");
                                else
                                    sql.AppendLine($"WHERE (CurrentPrice <> 0 AND {CostField} >= ROUND({costBreakModel.FromAmount.ToString(CultureInfo.InvariantCulture)},2) AND {CostField} <= ROUND({costBreakModel.ToAmount.ToString(CultureInfo.InvariantCulture)},2) AND (CurrentPrice - {CostField}) / CurrentPrice <= {ExcludeMarginsAbove.ToString(CultureInfo.InvariantCulture)} AND (CurrentPrice - {CostField}) / CurrentPrice >= {ExcludeMarginsBelow.ToString(CultureInfo.InvariantCulture)})");
                                string filterSQL = sql.ToString();
                                try
                                {

                                    var storeTotal = await _databaseService.QueryFirstOrDefaultAsync<CostBreakSqlResult>(filterSQL, null, 600);
                                    if (storeTotal != null)
                                        storeTotals.Add(storeTotal);
                                    else
                                        storeTotals.Add(new CostBreakSqlResult() { FromAmount = costBreakModel.FromAmount, ToAmount = costBreakModel.ToAmount, Level = costBreakModel.Level });
                                }
                                catch (Exception ex)
                                {
                                    _logger.LogError(ex, MethodHelper.FullMethodName(MethodBase.GetCurrentMethod()) + "\nSQL ERROR:\n" + filterSQL);
                                    _logger.LogError(ex, MethodHelper.FullMethodName(MethodBase.GetCurrentMethod()));
                                }

                            }
                            catch (Exception ex)
                            {
                                _logger.LogError(ex, ex.Message);
                            }
                        }
                    }
                }

                if (storeTotals.Count > 0)
                {
                    var combined = storeTotals
                    .GroupBy(l => l.Level)
                    .Select(cl => new CostBreakSqlResult
                    {
                        Level = cl.First().Level,
                        FromAmount = cl.First().FromAmount,
                        ToAmount = cl.First().ToAmount,
                        MinimumCost = cl.Min(x => x.MinimumCost),
                        MaximumCost = cl.Max(x => x.MaximumCost),
                        NoSaleSkuCount = cl.Sum(x => x.NoSaleSkuCount),
                        SalesSkuCount = cl.Sum(x => x.SalesSkuCount),
                        TotalSales = cl.Sum(x => x.TotalSales),
                        COGS = cl.Sum(x => x.COGS),
                        TotalSkuCount = cl.Sum(x => x.TotalSkuCount),
                        StoreNumber = "Total"
                    })
                    .OrderBy(x => x.Level)
                    .ToList();

                    // Writing results into a row raises its PropertyChanged. Without the guard,
                    // those changes would mark levels dirty again and restart the update timer.
                    isApplyingSqlResults = true;
                    try
                    {
                        foreach (var costBreakSqlResult in combined)
                        {
                            var foundLevelViewModel = CostBreakLevelViewModels.FirstOrDefault(x => x.Level == costBreakSqlResult.Level);
                            foundLevelViewModel?.UpdateFromCostBreakSqlResult(costBreakSqlResult);
                        }
                    }
                    finally
                    {
                        isApplyingSqlResults = false;
                    }
                }
                // The list is emptied even when some queries failed, so those levels are not
                // retried until they are edited again or a full refresh runs.
                CostBreakLevelsToUpdate = new List<int>();
            }
            finally
            {
                IsBusy = false;
            }
        }
        /// <summary>
        /// A DispatcherTimer keeps repeating, so it is stopped first to make each burst of edits
        /// produce one update. As an async void handler it logs its own exceptions.
        /// </summary>
        private async void UpdateSkuDataTimer_Elapsed(object sender, EventArgs e)
        {
            try
            {
                updateSkuDataTimer.Stop();
                // Update SKU Counts, Costs, Totals, etc for the currently displayed rows currently marked for update
                await UpdateCostBreakLevelsAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error in UpdateSkuDataTimer_Elapsed");
            }
        }
        /// <summary>
        /// Stops the repeating timer, then regenerates every band from BreakType. Any edited edges
        /// and their figures are replaced.
        /// </summary>
        private async void RebuildTimer_Elapsed(object sender, EventArgs e)
        {
            try
            {
                rebuildTimer.Stop();
                await CalculateCostBreakLevelsAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error in RebuildTimer_Elapsed");
            }
        }
    }
}
