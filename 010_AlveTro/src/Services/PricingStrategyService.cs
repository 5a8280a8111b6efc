/*
 * Manages pricing strategies and their ordered steps. Steps are stored as GlobalFileConfig rows in
 * the STRATEGIES section, keyed by strategy name, with side tables for SKU exceptions, custom
 * groups, custom group SKUs and snapshot margins. Initialization loads the strategy names,
 * resolves the active one through the global config service, then builds step models for it; a
 * loaded step list ends with a Custom Groups step and a Sku Level Exceptions step, and the delete
 * and move methods refuse to touch those last two. Edits change the in-memory model list and are
 * mirrored into the bound row collection on the dispatcher, while a per-strategy cache of cloned
 * models lets a switch back skip the database. Saving writes the standard steps back by position,
 * runs queued snapshot-margin deletions and resets the dirty state that HasUnsavedChanges reports.
 */
using Dapper.FastCrud;
using DevExpress.Mvvm;
using AlveTro.Common.Enums;
using AlveTro.Common.Helper;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Services;
using AlveTro.Helper;
using AlveTro.Models;
using AlveTro.ViewModels;
using Microsoft.Extensions.Logging;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows.Threading;
using Serilog;

namespace AlveTro.Services
{
    /// <summary>
    /// PropertyChanged is raised for ActiveStrategyName, CurrentStrategySteps and
    /// HasUnsavedChanges; the other events signal list, step and display changes to the UI.
    /// </summary>
    public class PricingStrategyService : IPricingStrategyService, INotifyPropertyChanged, IDisposable
    {
        #region Private Fields
        /// <summary>
        /// Pairs of (strategy name, step name) queued by DeleteStepAsync for steps whose
        /// instructions mention SnapshotMargin. SaveCurrentStrategyAsync deletes the matching
        /// SnapshotMargins rows and only then empties the list, so queued deletions wait until a
        /// save gets that far.
        /// </summary>
        private List<Tuple<string, string>> _deleteSnapshotMarginData;
        /// <summary>
        /// Working copy of the active strategy's steps: standard steps first, in display order,
        /// then the two special steps. Indices here line up one-to-one with CurrentStrategySteps,
        /// which the move methods rely on when they call Move with the same indices on both lists.
        /// </summary>
        private List<StrategyStepModel> _currentStepModels = new List<StrategyStepModel>();
        /// <summary>
        /// Per-strategy lists of cloned step models, keyed case-insensitively.
        /// SetActiveStrategyAsync serves a non-empty entry instead of querying the database;
        /// delete, save, load and single-step reload refresh the entry with fresh clones.
        /// </summary>
        private readonly Dictionary<string, List<StrategyStepModel>> _stepsCache = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Re-entry guard for SetActiveStrategyAsync, set for the whole duration of a switch.
        /// </summary>
        private bool _isSwitchingStrategy;
        /// <summary>
        /// Set when the step list changes in a way per-step dirty flags cannot show, such as a
        /// deletion or a different step count. It keeps HasUnsavedChanges true until a save or a
        /// load clears it.
        /// </summary>
        private bool _hasStructuralChange;
        private readonly DatabaseService databaseService;
        private readonly IGlobalFileConfigService globalFileConfigService;
        private readonly IMinMaxService minMaxService;
        private readonly Dispatcher dispatcher;
        private readonly IAutoStrategyBackupService autoStrategyBackupService;
        private readonly InstructionSetFactoryDelegate instructionSetFactory;
        private readonly ILogger<PricingStrategyService> logger;
        private readonly IPriceLevelListService priceLevelListService;
        private readonly IProgressUpdaterService progressUpdater;
        private readonly IRoundingSchemeService roundingSchemeService;
        private readonly IStrategyStepService stepService;
        private readonly ILogger<StrategyStepViewModel> viewModelLogger;
        /// <summary>
        /// After a load, the Custom Groups and Sku Level Exceptions steps sit at the last two
        /// indices of _currentStepModels, so index limits are computed as Count -
        /// SPECIAL_STEPS_COUNT.
        /// </summary>
        private const int SPECIAL_STEPS_COUNT = 2;
        /// <summary>
        /// While true, OnStepsCollectionChanged ignores collection events, so bulk rebuilds and
        /// direct moves can raise their own notifications once.
        /// </summary>
        private bool _suppressCollectionChanged;
        /// <summary>
        /// Keys of STRATEGIES rows that are not ordinary steps. Save skips all three, load turns
        /// the first two into special step models, and the SQL in GetSavedSelectionNumber excludes
        /// the same three literals.
        /// </summary>
        private const string CUSTOM_GROUPS_KEY = "Custom Groups";
        private const string SKU_LEVEL_EXCEPTIONS_KEY = "Sku Level Exceptions";
        private const string PLACEHOLDER_KEY = "PLACEHOLDER";

        /// <summary>
        /// Last HasUnsavedChanges value announced to listeners; NotifyDirtyStateChanged raises
        /// PropertyChanged only when the recomputed value differs from it.
        /// </summary>
        private bool _previousDirtyState;
        /// <summary>
        /// Shared initialization run. Null means not started, or reset for a new database; a
        /// faulted task may be replaced by StartBackgroundInitialization.
        /// </summary>
        private Task? _initializationTask;
        #endregion

        /// <summary>
        /// Matches a MinMax action token and captures everything after its tilde up to the next
        /// pipe; in 'ACTIONMINMAX~A B|X' group 1 is 'A B'.
        /// </summary>
        private static readonly Regex MinMaxFormatRegex = new Regex(
     @"ACTIONMINMAX~([^|]+)",
     RegexOptions.IgnoreCase | RegexOptions.Compiled);
        #region Constructor
        /// <summary>
        /// Only stores dependencies and creates the collections; nothing is loaded until
        /// StartBackgroundInitialization or EnsureInitializedAsync runs. Without an explicit
        /// dispatcher it takes Dispatcher.CurrentDispatcher, the dispatcher of the constructing
        /// thread, so every later dispatcher call marshals to that thread.
        /// </summary>
        public PricingStrategyService(
            DatabaseService databaseService,
            IProgressService progressService,
            AlveTroDbContextFactory dbContextFactory,
            ILogger<PricingStrategyService> logger,
            IStrategyStepService stepService,
            IMinMaxService minMaxService,
            IPriceLevelListService priceLevelListService,
            IRoundingSchemeService roundingSchemeService,
            IGlobalFileConfigService globalFileConfigService,
            InstructionSetFactoryDelegate instructionSetFactory,
            ILogger<StrategyStepViewModel> viewModelLogger,
            IAutoStrategyBackupService autoStrategyBackupService,
            Dispatcher dispatcher = null)
        {
            this.autoStrategyBackupService = autoStrategyBackupService;
            this.minMaxService = minMaxService;
            this.globalFileConfigService = globalFileConfigService;
            this.databaseService = databaseService;
            this.logger = logger;
            this.stepService = stepService;
            this.priceLevelListService = priceLevelListService;
            this.roundingSchemeService = roundingSchemeService;
            this.instructionSetFactory = instructionSetFactory;
            this.viewModelLogger = viewModelLogger;
            this.dispatcher = dispatcher ?? Dispatcher.CurrentDispatcher;
            AvailableStrategies = new ObservableCollection<string>();
            CurrentStrategySteps = new ObservableCollection<StrategyStepDisplayModel>();
            _deleteSnapshotMarginData = new List<Tuple<string, string>>();
            // Subscribed here and removed in Dispose; it forwards row collection changes as
            // StepsChanged and RefreshDisplayNeeded.
            CurrentStrategySteps.CollectionChanged += OnStepsCollectionChanged;
            // Only the progress updater from the named configuration is kept; the progress service
            // itself is not stored.
            var progressConfig = progressService.GetProgressUpdaterConfiguration("PricingStrategyService");
            this.progressUpdater = progressConfig.progressUpdater;
        }
        #endregion
        #region Public Methods

        /// <summary>
        /// Removes a standard step, renumbers the rest, refreshes the cache, rebuilds the rows and
        /// saves at once. Errors, including save failures, are logged and swallowed, so callers
        /// never get an exception from here.
        /// </summary>
        public async Task DeleteStepAsync(StrategyStepDisplayModel displayModel)
        {
            try
            {
                if (displayModel == null || CurrentStrategySteps == null)
                    return;

                var stepModel = displayModel.Model;

                // can't delete special steps (last 2)
                if (_currentStepModels.IndexOf(stepModel) >= _currentStepModels.Count - SPECIAL_STEPS_COUNT)
                    return;

                // Marks the strategy dirty even when no remaining step is dirty, so the
                // SaveCurrentStrategyAsync call below does not return early through its
                // HasUnsavedChanges check.
                _hasStructuralChange = true;
                // Track snapshot deletion
                if (stepModel.Instructions.Contains("SnapshotMargin"))
                {
                    if (_deleteSnapshotMarginData == null)
                        _deleteSnapshotMarginData = new List<Tuple<string, string>>();
                    // Recorded under the current strategy name before the model is removed; the
                    // SnapshotMargins rows themselves are only deleted when the save runs.
                    _deleteSnapshotMarginData.Add(new Tuple<string, string>(this.ActiveStrategyName, stepModel.Name));
                }

                // Remove from data models
                _currentStepModels.Remove(stepModel);

                // Closes the gap left by the removal: with standard steps numbered 1..5 and step 3
                // deleted, the old 4 and 5 become 3 and 4.
                UpdateSequencesInModels();
                // The cache receives clones so later edits to the working models do not change it.
                _stepsCache[ActiveStrategyName] = _currentStepModels
                    .Select(m => m.Clone()).ToList();
                await UpdateUIFromModels();

                // Save changes
                await SaveCurrentStrategyAsync();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, $"Error deleting step: {ex.Message}");
            }
        }
        /// <summary>
        /// Returns without touching the database when no strategy is active or nothing is dirty.
        /// Otherwise it maps the standard steps onto the existing STRATEGIES rows by position in Id
        /// order, so the row order in the table becomes the step order. Failures are logged and
        /// rethrown, and the splash screen is hidden either way.
        /// </summary>
        public async Task SaveCurrentStrategyAsync()
        {
            if (string.IsNullOrEmpty(ActiveStrategyName) || !HasUnsavedChanges)
            {
                return;
            }

            progressUpdater.ShowSplashScreen();
            try
            {
                progressUpdater.SetSplashScreenState("Saving strategy...", "");
                progressUpdater.SetSplashScreenProgress(10, 100);

                logger.LogInformation("Saving strategy: {Strategy}", ActiveStrategyName); 

            // Rows are read in Id order because the i-th row is reused for the i-th standard step
            // below.
            var stepsInDatabase = (await databaseService.FindAsync<GlobalFileConfig>(x => x
            .Where($"Section='STRATEGIES' AND Name=@StrategyName ORDER BY Id")
            .WithParameters(new { StrategyName = ActiveStrategyName })))
            .ToList();
            // Special and placeholder rows keep their own rows and take no part in the positional
            // mapping.
            stepsInDatabase.RemoveAll(x => x.Key == CUSTOM_GROUPS_KEY || x.Key == SKU_LEVEL_EXCEPTIONS_KEY || x.Key == PLACEHOLDER_KEY);
            // Split models
            var standardModels = _currentStepModels
                .Where(x => x.StepType == StrategyStepType.Standard)
                .ToList();

            progressUpdater.SetSplashScreenState("Updating strategy steps...", "");
            progressUpdater.SetSplashScreenProgress(30, 100);

            // Trim extra DB rows
            while (stepsInDatabase.Count > standardModels.Count)
            {
                // Deletes surplus rows from the end: 7 rows and 5 standard steps removes the two
                // highest-Id rows, and the remaining rows are then overwritten in order.
                var last = stepsInDatabase[^1];
                await databaseService.DeleteAsync(last);
                stepsInDatabase.Remove(last);
            }

            // Save only dirty steps
            var modifiedStepNames = new List<string>();
                // Progress moves from 30 to 70 across the loop but is only pushed in jumps of at
                // least 10 points.
                int lastReportedProgress = 30;

                // Save only standard steps
                for (int i = 0; i < standardModels.Count; i++)
                {
                    var model = standardModels[i];
                    // With 8 steps, i=0 gives 35 (not reported), i=1 gives 40 (reported), i=2
                    // gives 45 (not reported), i=3 gives 50, and the last step gives 70.
                    int currentProgress = 30 + (int)(((double)(i + 1) / standardModels.Count) * 40);
                    if (currentProgress >= lastReportedProgress + 10)
                    {
                        progressUpdater.SetSplashScreenProgress(currentProgress, 100);
                        lastReportedProgress = currentProgress;
                    }

                    // The instruction text is regenerated from the model, so what is compared and
                    // written is the step service's serialized form, not OriginalRuleText.
                    var instrText = stepService.GetInstructionsTextFromModel(model);
                    bool stepModified = false;

                // The ordinal comparison means a case-only rename or any text change rewrites the
                // row, while identical rows cause no database write.
                if (i < stepsInDatabase.Count)
                    {
                        var rule = stepsInDatabase[i];

                        // Only update if something actually changed
                        if (!string.Equals(rule.Key, model.Name, StringComparison.Ordinal) ||
                            !string.Equals(rule.Value, instrText, StringComparison.Ordinal))
                        {
                            rule.Key = model.Name;
                            rule.Value = instrText;
                            await databaseService.UpdateAsync(rule);
                            stepModified = true;
                        }
                    }
                    else
                    {
                        // Steps beyond the existing rows are inserted as new rows; these get
                        // higher Ids and therefore load after the updated ones.
                        var config = new GlobalFileConfig
                        {
                            Section = "STRATEGIES",
                            Name = ActiveStrategyName,
                            Key = model.Name,
                            Value = instrText
                        };
                        await databaseService.InsertAsync(config);
                        stepModified = true;
                    }
                    if (stepModified)
                    {
                        modifiedStepNames.Add(model.Name);
                    }

                }

                progressUpdater.SetSplashScreenProgress(70, 100);

                logger.LogInformation(
                    $"Save complete. Modified {modifiedStepNames.Count} steps: " +
                    $"{string.Join(", ", modifiedStepNames)}"
                );

                // Cleanup snapshot margins
                progressUpdater.SetSplashScreenState("Cleaning up snapshot margins...", "");
                // Each queued pair runs its own DELETE, and the list is cleared only after all of
                // them succeed, so a failure leaves the queued deletions in place.
                if (_deleteSnapshotMarginData != null && _deleteSnapshotMarginData.Count > 0)
                {
                    foreach (var (strategyName, stepName) in _deleteSnapshotMarginData)
                    {
                        await databaseService.ExecuteAsync(
                            "DELETE FROM [SnapshotMargins] WHERE [StrategyName] = @StrategyName AND [StepName] = @StepName",
                            new { StrategyName = strategyName, StepName = stepName }
                        );
                    }
                    _deleteSnapshotMarginData.Clear();
                }

                // Fix sequences & cleanup dirty flags
                foreach (var model in standardModels)
                {
                    // IndexOf on the same list gives the 1-based position, so sequences match the
                    // order in which the rows were just written.
                    int index = standardModels.IndexOf(model) + 1;
                    model.Sequence = index;
                    stepService.MarkStepAsClean(model);
                }

                // Special steps are not written by this method but are still marked clean so they
                // stop counting toward HasUnsavedChanges.
                foreach (var special in _currentStepModels.Where(m => m.StepType != StrategyStepType.Standard))
                {
                    stepService.MarkStepAsClean(special);
                }

                // All dirty sources are reset before the notifications, so listeners read
                // HasUnsavedChanges as false.
                _previousDirtyState = false;
                _hasStructuralChange = false;
                _stepsCache[ActiveStrategyName] = _currentStepModels.Select(m => m.Clone()).ToList();

                OnPropertyChanged(nameof(HasUnsavedChanges));
                StepsChanged?.Invoke(this, EventArgs.Empty);
                logger.LogInformation("Successfully saved strategy: {Strategy}", ActiveStrategyName);
                // Automatic strategy config snapshot — never blocks the save.
                autoStrategyBackupService?.TriggerBackup("strategy-save");
            }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Failed to save strategy: {Strategy}", ActiveStrategyName);
                    throw;
                }
                finally
                {
                    progressUpdater.HideSplashScreen();
                }

            }
        #endregion

        #region Public Properties

        // The config owns the actual value; this notifies the UI and the
        // strategy-changed listeners on real changes.
        public string ActiveStrategyName
        {
            // Reads through to the config service on every access; the stored value lives there,
            // not in this class.
            get => globalFileConfigService.ActiveStrategyName;
            // Changes come only from this class's strategy operations, and ActiveStrategyChanged
            // fires only when the name really differs by ordinal comparison.
            private set
            {
                if (globalFileConfigService.ActiveStrategyName != value)
                {
                    var oldValue = globalFileConfigService.ActiveStrategyName;
                    globalFileConfigService.ActiveStrategyName = value;
                    logger.LogInformation($"ActiveStrategyName changing from '{oldValue}' to '{value}'");
                    OnPropertyChanged();
                    // Raised after the config value is updated, so handlers see the new name
                    // through ActiveStrategyName.
                    ActiveStrategyChanged?.Invoke(this, value);
                }
            }
        }

        public ObservableCollection<string> AvailableStrategies { get; }
        public ObservableCollection<StrategyStepDisplayModel> CurrentStrategySteps { get; }
        /// <summary>
        /// True after a structural change or while the step service reports any working model
        /// dirty; an empty or null model list counts as clean.
        /// </summary>
        public bool HasUnsavedChanges => _hasStructuralChange || (_currentStepModels?.Any(m => stepService.IsStepDirty(m)) ?? false);
        #endregion

        #region Events
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Raised by SetActiveStrategyAsync with the requested name, before the old strategy is
        /// saved or the name changes.
        /// </summary>
        public event EventHandler<string>? ActiveStrategyChanging;
        public event EventHandler<string>? ActiveStrategyChanged;
        public event EventHandler? StrategyListChanged;
        public event EventHandler? StepsChanged;
        public event EventHandler? RefreshDisplayNeeded;
        #endregion

        #region Protected Methods
        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Forwards row collection changes that do not come from a suppressed rebuild or direct
        /// move, raising StepsChanged, a CurrentStrategySteps change and RefreshDisplayNeeded in
        /// that order.
        /// </summary>
        private void OnStepsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (_suppressCollectionChanged) return;
            StepsChanged?.Invoke(this, EventArgs.Empty);
            OnPropertyChanged(nameof(CurrentStrategySteps));
            RefreshDisplayNeeded?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Raises HasUnsavedChanges only on a transition such as clean to dirty, so repeated edits
        /// to an already dirty strategy add no extra notifications.
        /// </summary>
        private void NotifyDirtyStateChanged()
        {
            var currentDirty = HasUnsavedChanges;
            if (currentDirty != _previousDirtyState)
            {
                _previousDirtyState = currentDirty;
                OnPropertyChanged(nameof(HasUnsavedChanges));
            }
        }

        /// <summary>
        /// Builds a view model for one step and wires two handlers: the model's OnDirty refreshes
        /// the display model's indicator, and IsDirty changes on the view model re-evaluate the
        /// service-level dirty state. The display model made here is new, not one of the rows in
        /// CurrentStrategySteps. A null model returns null.
        /// </summary>
        public StrategyStepViewModel CreateViewModelForStep(StrategyStepModel model)
        {
            if (model == null) return null;

            var viewModel = new StrategyStepViewModel(
                 viewModelLogger,
                roundingSchemeService,
                priceLevelListService,
                instructionSetFactory,
                minMaxService, 
                stepService);

            // Initialize runs before the handlers below are attached, so changes it causes do not
            // reach NotifyDirtyStateChanged.
            viewModel.Initialize(model);

            // attach display model early
            var displayModel = new StrategyStepDisplayModel(model);
            viewModel.SetDisplayModel(displayModel);

            // hook model dirty → update indicator
            model.OnDirty += (s, e) => displayModel.RefreshDirty();

            // hook VM dirty → update dirty state
            viewModel.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(StrategyStepViewModel.IsDirty))
                {
                    NotifyDirtyStateChanged();
                }


            };

            return viewModel;
        }

      

        // Find step by name
        public StrategyStepModel GetStepModelByName(string name)
        {
            // Case-insensitive match on step name; returns null when nothing matches or the list
            // is null.
            return _currentStepModels?.FirstOrDefault(m => m.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Only a successfully completed run counts; a running or faulted task reports false.
        /// </summary>
        public bool IsInitialized => _initializationTask?.IsCompletedSuccessfully == true;
        /// <summary>
        /// Starts InitializeCoreAsync once. A call made while a task exists and has not faulted is
        /// ignored, whereas a faulted task is replaced with a new attempt.
        /// </summary>
        public void StartBackgroundInitialization()
        {
            if (_initializationTask != null && _initializationTask.IsFaulted == false)
                return;

            _initializationTask = InitializeCoreAsync();
        }
        /// <summary>
        /// Starts initialization if needed, returns at once if it already succeeded, and otherwise
        /// waits for it under a splash screen.
        /// </summary>
        public async Task EnsureInitializedAsync()
        {
            if (_initializationTask == null)
            {
                StartBackgroundInitialization();
            }

            if (_initializationTask.IsCompletedSuccessfully)
                return;

            await progressUpdater.RunWithSplashAsync(async () =>
            {
                progressUpdater.SetSplashScreenState("Loading Pricing Strategies...", "");
                await _initializationTask;
            }, "Loading Pricing Strategies...");

            // The closing await makes the caller observe the task's own outcome, including its
            // exception when it faulted.
            await _initializationTask;
        }

        /// <summary>
        /// Drops the loaded strategies, steps and cache so the next EnsureInitializedAsync reloads
        /// from the newly selected database; the bound collections are cleared on the dispatcher.
        /// </summary>
        public void ResetForDatabaseChange()
        {
            logger.LogInformation("Resetting PricingStrategyService for database change");

            // Nulling the task, rather than waiting on it, makes the next EnsureInitializedAsync
            // start a fresh run.
            _initializationTask = null;

            _stepsCache.Clear();
            _currentStepModels.Clear();

            dispatcher.Invoke(() =>
            {
                AvailableStrategies.Clear();
                CurrentStrategySteps.Clear();
            });

            // Reset cached config values so they are re-read on demand.
            globalFileConfigService.ResetCachedProperties();

            logger.LogInformation("PricingStrategyService reset completed");
        }

        /// <summary>
        /// Order matters: strategy names must be loaded before the active name is resolved against
        /// them, and steps load only once a name is active. Exceptions are logged and rethrown,
        /// which faults _initializationTask.
        /// </summary>
        private async Task InitializeCoreAsync()
        {
            try
            {
                logger.LogInformation("Initializing PricingStrategyService (background)");

                await LoadAvailableStrategiesAsync();
                await LoadActiveStrategyFromDatabaseAsync();

                if (!string.IsNullOrEmpty(ActiveStrategyName))
                {
                    await LoadCurrentStrategyStepsAsync();
                }

                logger.LogInformation(
                    "PricingStrategyService initialized with {Count} strategies",
                    AvailableStrategies.Count);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to initialize PricingStrategyService");
                throw;
            }
        }

        private async Task LoadAvailableStrategiesAsync()
        {
            // Removes STRATEGIES rows with an empty name, as matched by this WHERE clause, before
            // the names are read.
            await databaseService.ExecuteAsync(
               "DELETE FROM GlobalFileConfig WHERE Section = @Section AND Name <> @Name AND (Name IS NULL OR LEN(Name) = 0)", new { Section = "STRATEGIES", Name = "SKUCOUNTS" });


            // Distinct non-empty names other than SKUCOUNTS form the strategy list, so a strategy
            // is listed only while it has at least one STRATEGIES row; CreateStrategyAsync writes
            // a placeholder row for that reason.
            var dbStrategies = await databaseService.QueryAsync<string>(
              "SELECT DISTINCT Name FROM GlobalFileConfig WHERE Section = @Section AND Name <> @Name AND LEN(Name) > 0", new { Section = "STRATEGIES", Name = "SKUCOUNTS" });

            var strategies = dbStrategies ?? new List<string>();

            // The bound collection is rebuilt on the dispatcher, sorted with the default string
            // ordering.
            await dispatcher.InvokeAsync(() =>
            {
                AvailableStrategies.Clear();
                foreach (var strategy in strategies.OrderBy(s => s))
                    AvailableStrategies.Add(strategy);
            });

            StrategyListChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Resolves the stored active name against the loaded list with trimmed, case-insensitive
        /// matching, so ' retail ' selects 'Retail'. With no match it falls back to the first
        /// listed strategy, and with no strategies at all it creates a default one.
        /// </summary>
        private async Task LoadActiveStrategyFromDatabaseAsync()
        {
            var activeName = globalFileConfigService.ActiveStrategyName;

            // Match the stored strategy name against the available strategies.
            var stored = string.IsNullOrWhiteSpace(activeName)
                ? null
                : AvailableStrategies.FirstOrDefault(s => string.Equals(s?.Trim(), activeName.Trim(), StringComparison.OrdinalIgnoreCase));

            if (stored != null)
            {
                // Assigning the listed spelling fires ActiveStrategyChanged only if it differs
                // from the stored value, for example in casing or surrounding spaces.
                ActiveStrategyName = stored;
            }
            else if (AvailableStrategies.Count > 0)
            {
                logger.LogWarning(
                    "Active strategy '{Requested}' was not found among the {Count} available strategies ({Available}) — " +
                    "falling back to '{Selected}'. The requested strategy's pricing rules will not run.",
                    activeName, AvailableStrategies.Count, string.Join(", ", AvailableStrategies),
                    AvailableStrategies[0]);
                ActiveStrategyName = AvailableStrategies[0];
            }
            else
            {
                logger.LogWarning(
                    "No pricing strategies exist in this database (active strategy was '{Requested}') — " +
                    "creating an empty default strategy. Any previously configured pricing rules are missing.", activeName);
                // Creating the default strategy also switches to it, which loads its steps.
                await CreateDefaultStrategyAsync();
            }
        }

        /// <summary>
        /// Validates the name against the in-memory list with an exact, case-sensitive Contains,
        /// then ignores a switch to the current strategy or a re-entrant call. Otherwise it saves
        /// the outgoing strategy if dirty, sets the name and loads the steps from cache or
        /// database. An unknown or empty name throws ArgumentException.
        /// </summary>
        public async Task SetActiveStrategyAsync(string strategyName)
        {
            if (string.IsNullOrEmpty(strategyName) || !AvailableStrategies.Contains(strategyName))
                throw new ArgumentException($"Strategy '{strategyName}' does not exist");

            if (ActiveStrategyName == strategyName)
                return;

            if (_isSwitchingStrategy)
            {
                logger.LogWarning(
                    "SetActiveStrategyAsync re-entered while already switching — ignoring '{Strategy}'",
                    strategyName);
                return;
            }

            // Set before any await so a second call arriving while this one waits is rejected; the
            // finally block clears it on every exit.
            _isSwitchingStrategy = true;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            logger.LogInformation(
                "Strategy switch starting: '{Old}' → '{New}'", ActiveStrategyName, strategyName);

            try
            {
                ActiveStrategyChanging?.Invoke(this, strategyName);
                logger.LogInformation(
                    "Strategy switch: ActiveStrategyChanging event completed ({Elapsed}ms)", sw.ElapsedMilliseconds);

                // The save must run while ActiveStrategyName still names the outgoing strategy,
                // because it writes rows under that name.
                if (HasUnsavedChanges && !string.IsNullOrEmpty(ActiveStrategyName))
                {
                    logger.LogInformation(
                        "Strategy switch: saving dirty strategy before switch ({Elapsed}ms)", sw.ElapsedMilliseconds);
                    await SaveCurrentStrategyAsync();
                    logger.LogInformation(
                        "Strategy switch: dirty strategy saved ({Elapsed}ms)", sw.ElapsedMilliseconds);
                }

                // ActiveStrategyChanged handlers run here, before the new steps are loaded, so
                // they still see the previous strategy's rows in CurrentStrategySteps.
                ActiveStrategyName = strategyName;
                logger.LogInformation(
                    "Strategy switch: ActiveStrategyName set + ActiveStrategyChanged fired ({Elapsed}ms)", sw.ElapsedMilliseconds);

                // An empty cached list is treated as a miss and reloaded from the database.
                if (_stepsCache.TryGetValue(strategyName, out var cached) && cached?.Count > 0)
                {
                    await ApplyStepsFromCacheAsync(strategyName, cached);
                    logger.LogInformation(
                        "Strategy switch completed (cache hit) in {Elapsed}ms", sw.ElapsedMilliseconds);
                }
                else
                {
                    await LoadCurrentStrategyStepsAsync();
                    logger.LogInformation(
                        "Strategy switch completed (DB load) in {Elapsed}ms", sw.ElapsedMilliseconds);
                }
            }
            finally
            {
                _isSwitchingStrategy = false;
                progressUpdater.HideSplashScreen();
            }
        }

        /// <summary>
        /// Refuses a listed name, writes a PLACEHOLDER row so the strategy appears in the
        /// distinct-name query, adds it to the list and switches to it. A later load removes the
        /// placeholder once the strategy has other rows.
        /// </summary>
        public async Task CreateStrategyAsync(string strategyName)
        {
            if (await StrategyExistsAsync(strategyName))
                throw new InvalidOperationException($"Strategy '{strategyName}' already exists");

            var placeholder = new GlobalFileConfig
            {
                Section = "STRATEGIES",
                Name = strategyName,
                Key = PLACEHOLDER_KEY,
                Value = $"Added as part of new Strategy {strategyName}"
            };
            await databaseService.InsertAsync(placeholder);

            await dispatcher.InvokeAsync(() => AvailableStrategies.Add(strategyName));

            StrategyListChanged?.Invoke(this, EventArgs.Empty);
            // Switching loads the new strategy, and that load inserts the two special step rows
            // through CreateStrategyPlaceHolderAsync.
            await SetActiveStrategyAsync(strategyName);
        }

        /// <summary>
        /// Copies the STRATEGIES rows, SKU exceptions, custom groups and custom group SKUs from
        /// source to target, then switches to the target. Validation errors throw before anything
        /// is written, and only the STRATEGIES section of GlobalFileConfig is copied.
        /// </summary>
        public async Task CopyStrategyAsync(string sourceStrategy, string targetStrategy)
        {
            progressUpdater.ShowSplashScreen();
            try
            {
                progressUpdater.SetSplashScreenState("Validating strategy names...", "");
                progressUpdater.SetSplashScreenProgress(0, 100);

                if (!await StrategyExistsAsync(sourceStrategy))
                    throw new ArgumentException($"Source strategy '{sourceStrategy}' does not exist");

                if (await StrategyExistsAsync(targetStrategy))
                    throw new InvalidOperationException($"Target strategy '{targetStrategy}' already exists");

                progressUpdater.SetSplashScreenState("Copying main strategy configurations...", "");
                progressUpdater.SetSplashScreenProgress(20, 100);

                // Placeholder and special rows are part of this result and are copied along with
                // the steps.
                var sourceConfigs = await databaseService.FindAsync<GlobalFileConfig>(x => x
                    .Where($"Section='STRATEGIES' AND Name=@StrategyName")
                    .WithParameters(new { StrategyName = sourceStrategy }));

                foreach (var config in sourceConfigs)
                {
                    // Zeroing the ID makes each fetched row insert as a new row carrying the
                    // target name; the source rows are not updated.
                    config.ID = 0;
                    config.Name = targetStrategy;
                    await databaseService.InsertAsync(config);
                }

                progressUpdater.SetSplashScreenState("Copying SKU exceptions...", "");
                progressUpdater.SetSplashScreenProgress(40, 100);
                await CopySkuExceptionsAsync(sourceStrategy, targetStrategy);

                progressUpdater.SetSplashScreenState("Copying custom groups...", "");
                progressUpdater.SetSplashScreenProgress(60, 100);
                await CopyCustomGroupsAsync(sourceStrategy, targetStrategy);

                progressUpdater.SetSplashScreenState("Copying custom group SKUs...", "");
                progressUpdater.SetSplashScreenProgress(80, 100);
                // Runs after CopyCustomGroupsAsync because it pairs the source groups with the
                // target groups that step just created.
                await CopyCustomGroupSkusAsync(sourceStrategy, targetStrategy);

                progressUpdater.SetSplashScreenState("Finalizing copy operation...", "");
                progressUpdater.SetSplashScreenProgress(90, 100);

                await dispatcher.InvokeAsync(() => AvailableStrategies.Add(targetStrategy));

                // Clones the source's cached steps under the target name so the switch below can
                // hit the cache; without a source entry the target loads from the database.
                if (_stepsCache.TryGetValue(sourceStrategy, out var cachedSteps))
                {
                    _stepsCache[targetStrategy] = cachedSteps.Select(m => m.Clone()).ToList();
                }

                StrategyListChanged?.Invoke(this, EventArgs.Empty);
                await SetActiveStrategyAsync(targetStrategy);

                progressUpdater.SetSplashScreenState("Copy completed successfully", "");
                progressUpdater.SetSplashScreenProgress(100, 100);
                // Keeps the completion message on screen for half a second before the splash is
                // hidden.
                await Task.Delay(500);
            }
            finally
            {
                progressUpdater.HideSplashScreen();
            }
        }

        /// <summary>
        /// Renames the strategy in its STRATEGIES rows, SkuExceptions and CustomGroups, then
        /// updates the list entry, cache key and active name in memory. Both names are checked
        /// against the in-memory list first.
        /// </summary>
        public async Task RenameStrategyAsync(string oldName, string newName)
        {
            progressUpdater.ShowSplashScreen();
            try
            {
                progressUpdater.SetSplashScreenState("Validating strategy names...", "");
                progressUpdater.SetSplashScreenProgress(10, 100);

                if (!await StrategyExistsAsync(oldName))
                    throw new ArgumentException($"Strategy '{oldName}' does not exist");

                if (await StrategyExistsAsync(newName))
                    throw new InvalidOperationException($"Strategy '{newName}' already exists");

                progressUpdater.SetSplashScreenState("Updating main strategy configurations...", "");
                progressUpdater.SetSplashScreenProgress(30, 100);

                var configs = await databaseService.FindAsync<GlobalFileConfig>(x => x
                    .Where($"Section='STRATEGIES' AND Name=@StrategyName")
                    .WithParameters(new { StrategyName = oldName }));

                // Each row is updated separately; only the name changes, so Ids and therefore step
                // order stay as they were.
                foreach (var config in configs)
                {
                    config.Name = newName;
                    await databaseService.UpdateAsync(config);
                }

                progressUpdater.SetSplashScreenState("Updating SKU exceptions...", "");
                progressUpdater.SetSplashScreenProgress(50, 100);
                await databaseService.ExecuteAsync(
                    "UPDATE [SkuExceptions] SET [StrategyName] = @NewName WHERE [StrategyName] = @OldName",
                    new { NewName = newName, OldName = oldName });

                progressUpdater.SetSplashScreenState("Updating custom groups...", "");
                progressUpdater.SetSplashScreenProgress(70, 100);
                await databaseService.ExecuteAsync(
                    "UPDATE [CustomGroups] SET [StrategyName] = @NewName WHERE [StrategyName] = @OldName",
                    new { NewName = newName, OldName = oldName });

                progressUpdater.SetSplashScreenState("Updating in-memory collections...", "");
                progressUpdater.SetSplashScreenProgress(90, 100);

                var index = AvailableStrategies.IndexOf(oldName);
                if (index >= 0)
                {
                    // Replacing in place keeps the strategy at its position in the list.
                    AvailableStrategies[index] = newName;
                    StrategyListChanged?.Invoke(this, EventArgs.Empty);
                }

                if (_stepsCache.TryGetValue(oldName, out var cachedSteps))
                {
                    // The cached list moves to the new key as it is, without cloning.
                    _stepsCache.Remove(oldName);
                    _stepsCache[newName] = cachedSteps;
                }

                // Assigning through the setter updates the config service and fires
                // ActiveStrategyChanged with the new name.
                if (ActiveStrategyName == oldName)
                    ActiveStrategyName = newName;

                progressUpdater.SetSplashScreenState("Rename completed successfully", "");
                progressUpdater.SetSplashScreenProgress(100, 100);
            }
            finally
            {
                progressUpdater.HideSplashScreen();
            }
        }

        /// <summary>
        /// Deletes the strategy's STRATEGIES and STRATEGYCOUNTS rows, SKU exceptions and custom
        /// groups, then moves the active selection elsewhere if it pointed at the deleted strategy.
        /// When no other strategy remains, a default one is created.
        /// </summary>
        public async Task DeleteStrategyAsync(string strategyName)
        {
            progressUpdater.ShowSplashScreen();
            try
            {
                progressUpdater.SetSplashScreenState("Validating strategy...", "");
                progressUpdater.SetSplashScreenProgress(10, 100);

                if (!await StrategyExistsAsync(strategyName))
                    throw new ArgumentException($"Strategy '{strategyName}' does not exist");

                progressUpdater.SetSplashScreenState("Deleting main strategy configurations...", "");
                progressUpdater.SetSplashScreenProgress(30, 100);

                var configs = await databaseService.FindAsync<GlobalFileConfig>(x => x
                    .Where($"(Section='STRATEGIES' OR Section='STRATEGYCOUNTS') AND Name=@StrategyName")
                    .WithParameters(new { StrategyName = strategyName }));

                foreach (var config in configs)
                {
                    await databaseService.DeleteAsync(config);
                }

                progressUpdater.SetSplashScreenState("Deleting SKU exceptions...", "");
                progressUpdater.SetSplashScreenProgress(50, 100);
                await databaseService.ExecuteAsync(
                    "DELETE FROM [SkuExceptions] WHERE [StrategyName] = @StrategyName",
                    new { StrategyName = strategyName });

                progressUpdater.SetSplashScreenState("Deleting custom groups...", "");
                progressUpdater.SetSplashScreenProgress(70, 100);
                await databaseService.ExecuteAsync(
                    "DELETE FROM [CustomGroups] WHERE [StrategyName] = @StrategyName",
                    new { StrategyName = strategyName });

                progressUpdater.SetSplashScreenState("Updating strategy list...", "");
                progressUpdater.SetSplashScreenProgress(90, 100);

                if (ActiveStrategyName == strategyName)
                {
                    // The next strategy is the first listed one whose name differs, compared
                    // case-insensitively.
                    var nextStrategy = AvailableStrategies
                        .FirstOrDefault(s => !s.Equals(strategyName, StringComparison.OrdinalIgnoreCase));

                    if (nextStrategy != null)
                    {
                        // The deleted strategy's steps are dropped so the switch has nothing to save under its name.
                        _currentStepModels.Clear();
                        _hasStructuralChange = false;
                        // The switch happens while the deleted name is still in
                        // AvailableStrategies; it is removed from the list after the switch.
                        await SetActiveStrategyAsync(nextStrategy);
                    }
                    else
                    {
                        // Removing the name first matters when the deleted strategy was itself
                        // 'Default Strategy', because CreateStrategyAsync rejects names still in
                        // the list.
                        AvailableStrategies.Remove(strategyName);
                        _stepsCache.Remove(strategyName);
                        await CreateDefaultStrategyAsync();
                        StrategyListChanged?.Invoke(this, EventArgs.Empty);
                        // Returns early, so the completion progress below is not shown on this
                        // path.
                        return;
                    }
                }

                AvailableStrategies.Remove(strategyName);
                _stepsCache.Remove(strategyName);
                StrategyListChanged?.Invoke(this, EventArgs.Empty);

                progressUpdater.SetSplashScreenState("Delete completed successfully", "");
                progressUpdater.SetSplashScreenProgress(100, 100);
            }
            finally
            {
                progressUpdater.HideSplashScreen();
            }
        }

        /// <summary>
        /// Checks only the in-memory list with exact string equality and makes no database query,
        /// so the answer is as current as the last load or in-memory update.
        /// </summary>
        public Task<bool> StrategyExistsAsync(string strategyName)
        {
            return Task.FromResult(AvailableStrategies.Contains(strategyName));
        }

        /// <summary>
        /// Adds a name already written to the database elsewhere, skipping it if listed, and
        /// announces the list change; it neither switches to nor loads the strategy.
        /// </summary>
        public async Task RegisterInstalledStrategyAsync(string strategyName)
        {
            if (AvailableStrategies.Contains(strategyName))
                return;

            await dispatcher.InvokeAsync(() => AvailableStrategies.Add(strategyName));
            StrategyListChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Rebuilds _currentStepModels from the database for the active strategy. It reads step
        /// rows, SKU counts and change counts, cleans up placeholder and legacy rows, builds
        /// standard models in row order and appends the Custom Groups and Sku Level Exceptions
        /// models last. The cache entry and rows are then replaced, and the finally block clears
        /// both dirty flags whether the load succeeded or not.
        /// </summary>
        private async Task LoadCurrentStrategyStepsAsync()
        {
            var activeStrategyName = ActiveStrategyName;

            if (string.IsNullOrEmpty(activeStrategyName))
            {
                logger.LogWarning("LoadCurrentStrategyStepsAsync called but ActiveStrategyName is empty");

                // With no active strategy the step list and rows are emptied and no splash screen
                // is shown.
                _currentStepModels.Clear();

                await dispatcher.InvokeAsync(() => CurrentStrategySteps.Clear());

                return;
            }

            progressUpdater.ShowSplashScreen();
            try
            {
                progressUpdater.SetSplashScreenState("Loading strategy configuration...", "");
                progressUpdater.SetSplashScreenProgress(5, 100);

                // Id order defines step order, matching the positional mapping used when saving.
                var strategySteps = await databaseService.FindAsync<GlobalFileConfig>(x => x
                          .Where($"Section='STRATEGIES' and Name=@StrategyName ORDER BY Id")
                          .WithParameters(new { StrategyName = ActiveStrategyName }));
                var stepList = strategySteps.ToList();

                // Load step SKU counts
                var counts = await databaseService.FindAsync<GlobalFileConfig>(x => x
                     .Where($"Section='STRATEGYCOUNTS' and Name=@StrategyName")
                     .WithParameters(new { StrategyName = ActiveStrategyName }));
                var countsList = counts.ToList();

                // Known change counts; malformed values are skipped by TryParse.
                var strategyChanges = await databaseService.FindAsync<GlobalFileConfig>(x => x
                    .Where($"Section='STRATEGYCHANGES' and Name=@StrategyName")
                    .WithParameters(new { StrategyName = ActiveStrategyName }));
                // Change counts are keyed by step name, ignoring case; a row whose value does not
                // parse is left out, so that step gets no counts.
                var changeCounts = new Dictionary<string, (int Increases, int Decreases)>(
                    StringComparer.OrdinalIgnoreCase);
                foreach (var changeConfig in strategyChanges)
                {
                    if (StrategyChangeCounts.TryParse(changeConfig.Value, out var parsed))
                        changeCounts[changeConfig.Key] = parsed;
                }

                // Awaiting an empty dispatcher operation lets the UI thread process queued work,
                // such as splash updates, before the next database step.
                await dispatcher.InvokeAsync(() => { });

                var placeholder = stepList
                    .FirstOrDefault(x => x.Key == PLACEHOLDER_KEY);

                // The placeholder row is removed only when the strategy has at least one other
                // row, so a brand-new strategy keeps a row and stays listed. It is deleted in the
                // database but stays in stepList and is filtered out below.
                if (placeholder != null && stepList.Count > 1)
                {
                    await databaseService.DeleteAsync(placeholder);
                    progressUpdater.SetSplashScreenProgress(15, 100);

                    await dispatcher.InvokeAsync(() => { });
                }

                // Legacy rows are those whose key contains the canonical key without being exactly
                // it, such as 'Old Sku Level Exceptions'.
                var legacyStepsSkuExceptions = stepList.Where(x => x.Key != SKU_LEVEL_EXCEPTIONS_KEY && x.Key.Contains(SKU_LEVEL_EXCEPTIONS_KEY, StringComparison.OrdinalIgnoreCase)).ToList();
                if (legacyStepsSkuExceptions.Count > 0)
                {
                    // Only the first legacy row is promoted when no canonical row exists; the flag
                    // then flips and the rest are deleted. With two legacy rows and no canonical
                    // one, the first is renamed and given the fixed rule text, and the second is
                    // deleted.
                    bool hasCanonicalKey = stepList.Any(x => x.Key == SKU_LEVEL_EXCEPTIONS_KEY);
                    foreach (var legacyStep in legacyStepsSkuExceptions)
                    {
                        if (hasCanonicalKey)
                        {
                            logger.LogInformation("🛠 Removing legacy SKU Level Exceptions step '{Key}' — canonical key already exists", legacyStep.Key);
                            await databaseService.DeleteAsync(legacyStep);
                        }
                        else
                        {
                            logger.LogInformation("🛠 Migrating legacy SKU Level Exceptions step '{Key}' → '{CanonicalKey}'", legacyStep.Key, SKU_LEVEL_EXCEPTIONS_KEY);
                            legacyStep.Key = SKU_LEVEL_EXCEPTIONS_KEY;
                            legacyStep.Value = "ACTIONSKULEVELEXCEPTIONS~SKULEVELEXCEPTIONS|ACTIVE~TRUE";
                            await databaseService.UpdateAsync(legacyStep);
                            hasCanonicalKey = true;
                        }
                        // Promoted and deleted rows both leave stepList. A promoted row is
                        // therefore not found when LoadSpecialStepModelAsync searches stepList,
                        // and CreateStrategyPlaceHolderAsync then finds it in the database under
                        // its new key.
                        stepList.Remove(legacyStep);
                    }
                    progressUpdater.SetSplashScreenProgress(20, 100);
                    await dispatcher.InvokeAsync(() => { });
                }

                // fix custom groups with static Key.
                var legacyStepsCustomGroups = stepList.Where(x => x.Key != CUSTOM_GROUPS_KEY && x.Key.Contains(CUSTOM_GROUPS_KEY, StringComparison.OrdinalIgnoreCase)).ToList();
                // The same promote-or-delete pass as above, applied to Custom Groups keys.
                if (legacyStepsCustomGroups.Count > 0)
                {
                    bool hasCanonicalKey = stepList.Any(x => x.Key == CUSTOM_GROUPS_KEY);
                    foreach (var legacyStep in legacyStepsCustomGroups)
                    {
                        if (hasCanonicalKey)
                        {
                            logger.LogInformation("🛠 Removing legacy Custom Groups step '{Key}' — canonical key already exists", legacyStep.Key);
                            await databaseService.DeleteAsync(legacyStep);
                        }
                        else
                        {
                            logger.LogInformation("🛠 Migrating legacy Custom Groups step '{Key}' → '{CanonicalKey}'", legacyStep.Key, CUSTOM_GROUPS_KEY);
                            legacyStep.Key = CUSTOM_GROUPS_KEY;
                            legacyStep.Value = "ACTIONCustom Groups~Custom Groups|ACTIVE~TRUE";
                            await databaseService.UpdateAsync(legacyStep);
                            hasCanonicalKey = true;
                        }
                        stepList.Remove(legacyStep);
                    }
                    progressUpdater.SetSplashScreenProgress(25, 100);
                    await dispatcher.InvokeAsync(() => { });
                }


                 //Normal steps
                var stepsToDisplay = stepList
                    .Where(x => x.Key != PLACEHOLDER_KEY 
                    && x.Key != SKU_LEVEL_EXCEPTIONS_KEY 
                    && x.Key != CUSTOM_GROUPS_KEY)
                    .ToList();

                progressUpdater.SetSplashScreenState($"Loading {stepsToDisplay.Count} steps...", "");
                progressUpdater.SetSplashScreenProgress(30, 100);

                var modelsFromDb = new List<StrategyStepModel>();
                int stepNumber = 1;
                const int PROGRESS_UPDATE_FREQUENCY = 10;
                // Starts at 25 so the first step is reported once progress reaches 35 or more.
                int lastProgressUpdate = 25;
                int totalSteps = stepsToDisplay.Count + SPECIAL_STEPS_COUNT; // +1 for custom groups, +1 for SKU exceptions

                // Always create fresh models for the current strategy 
                foreach (var s in stepsToDisplay)
                {
                    // A missing or unparsable count row gives 0.
                    int skuCount = GetSkuCountFromList(s.Key, countsList);
                    
                    // Update progress every N steps instead of every step
                    int progress = 30 + (int)(((double)stepNumber / totalSteps) * 60);
                    // Progress spans 30 to 90 over all steps, the two special ones included. With
                    // 8 standard steps (total 10), step 1 gives 36 and is reported, step 2 gives
                    // 42 and is not, and step 3 gives 48 and is.
                    if (progress - lastProgressUpdate >= PROGRESS_UPDATE_FREQUENCY || stepNumber == totalSteps)
                    {
                        progressUpdater.SetSplashScreenState($"Loading Strategy Step {stepNumber} of {totalSteps}: {s.Key.Replace("_", " ")}", "");
                        progressUpdater.SetSplashScreenProgress(progress, 100);
                        lastProgressUpdate = progress;
                    }

                    // The sequence comes from stepNumber, so standard steps are numbered 1..n in
                    // row order.
                    var model = stepService.BuildStrategyStepModel(s, stepNumber, skuCount, StrategyStepType.Standard);
                    (model.Increases, model.Decreases) = Split(StrategyChangeCounts.ForStep(
                        changeCounts, s.Key, StrategyStepType.Standard));

                    // Fix legacy MinMax format (tabs as separators instead of ~)
                    if (!string.IsNullOrEmpty(model.OriginalRuleText) &&
                        model.OriginalRuleText.Contains("ACTIONMINMAX") &&
                        (model.OriginalRuleText.Contains("\t") ||
                         Regex.IsMatch(model.OriginalRuleText, @"ACTIONMINMAX~\w+\s+\w+")))
                    {
                        // The database row is rewritten only when the normalized text differs from
                        // what was loaded.
                        var fixedRule = FixMinMaxFormat(model.OriginalRuleText);
                        if (fixedRule != model.OriginalRuleText)
                        {
                            logger.LogInformation("🛠 Fixing legacy MinMax format for {StepName}", model.Name);
                            model.OriginalRuleText = fixedRule;
                            model.Instructions = fixedRule;
                            model.GlobalFileConfig.Value = fixedRule;
                            await databaseService.UpdateAsync(model.GlobalFileConfig);
                        }
                    }

                    modelsFromDb.Add(model);
                    stepNumber++;
                }

                // Special models take the next numbers, n+1 and n+2, and are appended after the
                // standard ones, which puts them at the last two indices that the delete and move
                // guards rely on.
                var customGroupModel = await LoadSpecialStepModelAsync(CUSTOM_GROUPS_KEY, StrategyStepType.CustomGroup, 80, stepList, modelsFromDb.Count + 1,
                    () => GetCustomGroupCountAsync());
                (customGroupModel.Increases, customGroupModel.Decreases) = Split(StrategyChangeCounts.ForStep(
                    changeCounts, CUSTOM_GROUPS_KEY, StrategyStepType.CustomGroup));
                modelsFromDb.Add(customGroupModel);

                var skuExceptionsModel = await LoadSpecialStepModelAsync(SKU_LEVEL_EXCEPTIONS_KEY, StrategyStepType.SkuLevelException, 90, stepList, modelsFromDb.Count + 1,
                    () => GetSkuExceptionCountAsync());
                (skuExceptionsModel.Increases, skuExceptionsModel.Decreases) = Split(StrategyChangeCounts.ForStep(
                    changeCounts, SKU_LEVEL_EXCEPTIONS_KEY, StrategyStepType.SkuLevelException));
                modelsFromDb.Add(skuExceptionsModel);

                // Replaces the list instance rather than filling the old one.
                _currentStepModels = modelsFromDb;

                _stepsCache[ActiveStrategyName] = _currentStepModels
                    .Select(m => m.Clone())
                    .ToList();

                progressUpdater.SetSplashScreenState($"Updating display ({modelsFromDb.Count} steps)...", "");
                progressUpdater.SetSplashScreenProgress(95, 100);

                await UpdateUIFromModels();
                progressUpdater.SetSplashScreenState($"Strategy loading completed", "");
                progressUpdater.SetSplashScreenProgress(100, 100);
            }
            catch (Exception ex)
            {
                CurrentStrategySteps.Clear();
                logger.LogError(ex, $"Failed to load steps for strategy: {ActiveStrategyName}");
                throw;
            }
            finally
            {
                progressUpdater.HideSplashScreen();
                // Both flags are reset even after a failed load.
                _previousDirtyState = false;
                _hasStructuralChange = false;
            }
        }

        /// <summary>
        /// Clones the cached models so edits to the working list leave the cache unchanged.
        /// </summary>
        private async Task ApplyStepsFromCacheAsync(string strategyName, List<StrategyStepModel> cached)
        {
            _currentStepModels = cached.Select(m => m.Clone()).ToList();
            await UpdateUIFromModels();
        }

        /// <summary>
        /// Display models are built before switching to the UI thread. The rebuild inside the
        /// dispatcher suppresses per-item events, then raises StepsChanged, the property change and
        /// RefreshDisplayNeeded once, after the flag is cleared.
        /// </summary>
        private async Task UpdateUIFromModels()
        {
            var displayModels = _currentStepModels
                .Select(m => new StrategyStepDisplayModel(m))
                .ToList();

            await dispatcher.InvokeAsync(() =>
            {
                _suppressCollectionChanged = true;
                try
                {
                    CurrentStrategySteps.Clear();
                    foreach (var displayModel in displayModels)
                        CurrentStrategySteps.Add(displayModel);
                }
                finally
                {
                    _suppressCollectionChanged = false;
                }
                StepsChanged?.Invoke(this, EventArgs.Empty);
                OnPropertyChanged(nameof(CurrentStrategySteps));
                RefreshDisplayNeeded?.Invoke(this, EventArgs.Empty);
            });
        }

        /// <summary>
        /// Drops the cache entry first so the load below reads the database and discards unsaved
        /// edits; does nothing when no strategy is active.
        /// </summary>
        public async Task ReloadCurrentStrategyAsync()
        {
            if (!string.IsNullOrEmpty(ActiveStrategyName))
            {
                if (_stepsCache.ContainsKey(ActiveStrategyName))
                    _stepsCache.Remove(ActiveStrategyName);

                await LoadCurrentStrategyStepsAsync();
            }
        }

        // Reload a specific step from database
        public async Task ReloadStrategyStepByNameAsync(string stepName, bool showSplash = true)
        {
            // Rebuilds one step from its database row and puts it in place of the existing model
            // with that name, or inserts it before the special steps when it is new. Early returns
            // and exceptions still pass through the finally block, which hides the splash only
            // when showSplash was set.
            try
            {
                if (string.IsNullOrEmpty(stepName) || string.IsNullOrEmpty(ActiveStrategyName))
                {
                    logger.LogWarning($"Cannot reload step: stepName='{stepName}', activeStrategy='{ActiveStrategyName}'");
                    return;
                }

                if (showSplash)
                {
                    progressUpdater.ShowSplashScreen();
                    progressUpdater.SetSplashScreenState($"Reloading step: {stepName}", "");
                    progressUpdater.SetSplashScreenProgress(20, 100);
                }

                // Get the step from database
                var steps = await databaseService.FindAsync<GlobalFileConfig>(x => x
                    .Where($"Section='STRATEGIES' AND Name=@StrategyName AND [Key]=@StepName")
                    .WithParameters(new { StrategyName = ActiveStrategyName, StepName = stepName }));

                var step = steps.FirstOrDefault();
                if (step == null)
                {
                    logger.LogWarning($"Step '{stepName}' not found in database");
                    return;
                }

                if (showSplash)
                    progressUpdater.SetSplashScreenProgress(50, 100);

                var existingModel = _currentStepModels.FirstOrDefault(s => s.Name.Equals(stepName, StringComparison.OrdinalIgnoreCase));

                // An existing step keeps its sequence and type; a new one is numbered after the
                // current standard steps, so 5 standard steps gives sequence 6.
                var sequence = existingModel?.Sequence ?? _currentStepModels.Count(s => s.StepType == StrategyStepType.Standard) + 1;
                var stepType = existingModel?.StepType ?? StrategyStepType.Standard;

                // The SKU count source depends on the step type: table counts for the two special
                // steps, the step service for standard steps.
                int skuCount = stepType switch
                {
                    StrategyStepType.CustomGroup => await GetCustomGroupCountAsync(),
                    StrategyStepType.SkuLevelException => await GetSkuExceptionCountAsync(),
                    _ => await stepService.GetSkuCountAsync(ActiveStrategyName, stepName)
                };

                if (showSplash)
                    progressUpdater.SetSplashScreenProgress(70, 100);

                var refreshedModel = stepService.BuildStrategyStepModel(step, sequence, skuCount, stepType);

                if (showSplash)
                    progressUpdater.SetSplashScreenProgress(90, 100);

                // Compares row and model counts before either list changes. When they are equal
                // the rows are patched one at a time below; otherwise the whole row collection is
                // rebuilt at the end.
                bool alreadyDisposed = CurrentStrategySteps.Count == _currentStepModels.Count;

                if (existingModel != null)
                {
                    int index = _currentStepModels.IndexOf(existingModel);
                    _currentStepModels[index] = refreshedModel;

                    if (alreadyDisposed)
                    {
                        await dispatcher.InvokeAsync(() =>
                            StrategyStepRows.TryReplace(
                                CurrentStrategySteps,
                                row => row.Model,
                                existingModel,
                                new StrategyStepDisplayModel(refreshedModel)));
                    }
                }
                else
                {
                    // Inserting before the two special steps keeps them last, and Math.Max keeps
                    // the index at 0 when fewer than two models exist. With 7 models the new step
                    // goes to index 5.
                    var insertIndex = Math.Max(_currentStepModels.Count - SPECIAL_STEPS_COUNT, 0);

                    _currentStepModels.Insert(insertIndex, refreshedModel);

                    if (alreadyDisposed)
                    {
                        await dispatcher.InvokeAsync(() =>
                            StrategyStepRows.TryInsert(
                                CurrentStrategySteps,
                                insertIndex,
                                new StrategyStepDisplayModel(refreshedModel)));
                    }
                }

                // When rows were patched individually, only rows whose sequence changed are
                // refreshed; otherwise all rows are, ahead of the full rebuild.
                UpdateSequencesInModels(refreshAllRows: !alreadyDisposed);
                _stepsCache[ActiveStrategyName] = _currentStepModels
                    .Select(m => m.Clone()).ToList();

                if (!alreadyDisposed)
                {
                    await UpdateUIFromModels();
                }

                logger.LogInformation($"Successfully reloaded step '{stepName}'");

                if (showSplash)
                {
                    progressUpdater.SetSplashScreenState("Step reloaded successfully", "");
                    progressUpdater.SetSplashScreenProgress(100, 100);
                }

                StepsChanged?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, $"Failed to reload step '{stepName}'");
                throw;
            }
            finally
            {
                if (showSplash)
                    progressUpdater.HideSplashScreen();
            }
        }

        /// <summary>
        /// Moves a standard step toward the top by the given number of positions, or to the very
        /// top when positions is -1. Changes stay in memory, with no save and no cache update, and
        /// errors are logged rather than thrown.
        /// </summary>
        public async Task MoveStepUpAsync(StrategyStepDisplayModel displayModel, int positions)
        {
            if (displayModel == null)
                return;

            var stepModel = displayModel.Model;
            int currentIndex = _currentStepModels.IndexOf(stepModel);
            if (currentIndex < 0)
                return;

            // The last index a standard step may occupy; with 10 models it is 7, because indices 8
            // and 9 hold the special steps.
            int maxStepIndex = _currentStepModels.Count - SPECIAL_STEPS_COUNT - 1;
            if (currentIndex > maxStepIndex)
                return;

            // Index 4 moved up 2 gives 2; moved up 9, the move is capped at 4 positions and gives
            // 0.
            int targetIndex = positions == -1
                ? 0
                : Math.Max(0, currentIndex - Math.Min(positions, currentIndex));

            if (targetIndex == currentIndex)
                return;


            try
            {
                // Removing and then inserting at the target index does what
                // ObservableCollection.Move does, so the model list and the rows keep the same
                // order.
                _currentStepModels.RemoveAt(currentIndex);
                _currentStepModels.Insert(targetIndex, stepModel);

                UpdateSequencesInModels(refreshAllRows: true);

                // The row move raises CollectionChanged, which OnStepsCollectionChanged forwards
                // as StepsChanged and RefreshDisplayNeeded.
                await dispatcher.InvokeAsync(() =>
                    CurrentStrategySteps.Move(currentIndex, targetIndex));

                NotifyDirtyStateChanged();
                StepsChanged?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, $"Error moving step up: {ex.Message}");
            }
        }

        /// <summary>
        /// Mirror of MoveStepUpAsync, bounded above by the last standard index; positions -1 moves
        /// the step to the bottom of the standard steps.
        /// </summary>
        public async Task MoveStepDownAsync(StrategyStepDisplayModel displayModel, int positions)
        {
            if (displayModel == null)
                return;

            var stepModel = displayModel.Model;
            int currentIndex = _currentStepModels.IndexOf(stepModel);
            if (currentIndex < 0)
                return;

            int maxStepIndex = _currentStepModels.Count - SPECIAL_STEPS_COUNT - 1;
            if (currentIndex > maxStepIndex)
                return;

            // With 10 models (maxStepIndex 7), index 5 moved down 4 is capped at 2 positions and
            // lands on 7.
            int targetIndex = positions == -1
                ? maxStepIndex
                : Math.Min(maxStepIndex, currentIndex + Math.Min(positions, maxStepIndex - currentIndex));

            if (targetIndex == currentIndex)
                return;

            try
            {
                _currentStepModels.RemoveAt(currentIndex);
                _currentStepModels.Insert(targetIndex, stepModel);

                UpdateSequencesInModels(refreshAllRows: true);

                await dispatcher.InvokeAsync(() =>
                    CurrentStrategySteps.Move(currentIndex, targetIndex));

                NotifyDirtyStateChanged();
                StepsChanged?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, $"Error moving step down: {ex.Message}");
            }
        }


        /// <summary>
        /// Passing -1 selects the move-to-top branch of MoveStepUpAsync.
        /// </summary>
        public async Task MoveStepToTopAsync(StrategyStepDisplayModel displayModel)
        {
            await MoveStepUpAsync(displayModel, -1);
        }

        /// <summary>
        /// Passing -1 selects the move-to-bottom branch of MoveStepDownAsync.
        /// </summary>
        public async Task MoveStepToBottomAsync(StrategyStepDisplayModel displayModel)
        {
            await MoveStepDownAsync(displayModel, -1);
        }

        /// <summary>
        /// Moves a standard step to a zero-based index clamped to the standard range; with
        /// maxStepIndex 7, a target of 12 becomes 7 and -3 becomes 0.
        /// </summary>
        public async Task MoveStepToPositionAsync(StrategyStepDisplayModel displayModel, int targetPosition)
        {
            if (displayModel == null || _currentStepModels == null)
                return;

            var stepModel = displayModel.Model;
            int currentIndex = _currentStepModels.IndexOf(stepModel);
            if (currentIndex < 0)
                return;


            int maxStepIndex = _currentStepModels.Count - SPECIAL_STEPS_COUNT - 1;
            if (currentIndex > maxStepIndex)
                return;

            targetPosition = Math.Max(0, Math.Min(targetPosition, maxStepIndex));

            if (targetPosition == currentIndex)
                return;

            try
            {
                _currentStepModels.RemoveAt(currentIndex);
                _currentStepModels.Insert(targetPosition, stepModel);

                UpdateSequencesInModels(refreshAllRows: true);

                await dispatcher.InvokeAsync(() =>
                    CurrentStrategySteps.Move(currentIndex, targetPosition));

                NotifyDirtyStateChanged();
                StepsChanged?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, $"Error moving step to position {targetPosition}: {ex.Message}");
            }
        }


        /// <summary>
        /// Reverts only by reloading from the database; with updateUI false it does nothing.
        /// </summary>
        public async Task RevertCurrentStrategyChangesAsync(bool updateUI = true)
        {
            if (updateUI)
            {
                await ReloadCurrentStrategyAsync();
            }
        }

        /// <summary>
        /// Renumbers standard steps 1..n in list order, skipping the special steps, then refreshes
        /// either all rows or only those whose model changed. Reference equality makes the changed
        /// set track model instances rather than models that compare equal.
        /// </summary>
        private void UpdateSequencesInModels(bool refreshAllRows = true)
        {
            int seq = 1;
            var changed = new HashSet<StrategyStepModel>(ReferenceEqualityComparer.Instance);

            foreach (var m in _currentStepModels.Where(m => m.StepType == StrategyStepType.Standard))
            {
                if (m.Sequence != seq)
                {
                    m.Sequence = seq;
                    changed.Add(m);
                }
                seq++;
            }

            foreach (var row in CurrentStrategySteps)
            {
                if (refreshAllRows || changed.Contains(row.Model))
                    row.RefreshDirty();
            }
        }

        /// <summary>
        /// Synchronous move of a standard step by index that updates the models and the row
        /// collection directly, without the dispatcher, and refreshes only the moved row. Equal
        /// indices, negative indices or indices outside the standard range leave everything
        /// unchanged.
        /// </summary>
        public void MoveStepDirect(int fromIndex, int toIndex)
        {
            if (fromIndex == toIndex || fromIndex < 0 || toIndex < 0)
                return;

            int maxStepIndex = _currentStepModels.Count - SPECIAL_STEPS_COUNT - 1;
            if (fromIndex > maxStepIndex || toIndex > maxStepIndex)
                return;

            var step = _currentStepModels[fromIndex];
            _currentStepModels.RemoveAt(fromIndex);
            _currentStepModels.Insert(toIndex, step);

            // Renumbers all standard steps in list order; moving index 0 to 2 gives the former
            // second and third steps sequences 1 and 2 and the moved step 3.
            int seq = 1;
            foreach (var m in _currentStepModels)
                if (m.StepType == StrategyStepType.Standard)
                    m.Sequence = seq++;

            // Suppressed so the move does not raise StepsChanged or RefreshDisplayNeeded through
            // the collection handler.
            _suppressCollectionChanged = true;
            try
            {
                CurrentStrategySteps.Move(fromIndex, toIndex);
            }
            finally
            {
                _suppressCollectionChanged = false;
            }

            CurrentStrategySteps[toIndex].RefreshDisplay();

            // no UI rebuild needed
            _previousDirtyState = true;
            // Announces HasUnsavedChanges after recording a dirty state directly, without
            // recomputing it.
            OnPropertyChanged(nameof(HasUnsavedChanges));
        }

        /// <summary>
        /// Adopts the caller's models in the given order, copied into the existing list instance;
        /// the row collection is only refreshed here, not rebuilt.
        /// </summary>
        public void ReplaceStepOrder(List<StrategyStepModel> orderedModels)
        {
            // A different step count is a structural change.
            if (_currentStepModels.Count != orderedModels.Count)
                _hasStructuralChange = true;

            _currentStepModels.Clear();
            _currentStepModels.AddRange(orderedModels);
            UpdateSequencesInModels(refreshAllRows: true);
        }

        /// <summary>
        /// Finds the row for a special key under the strategy, or inserts one whose value is built
        /// from the key; 'Custom Groups' yields 'ACTIONCustom Groups~Custom Groups|ACTIVE~TRUE',
        /// the same text the legacy migration writes.
        /// </summary>
        private async Task<GlobalFileConfig?> CreateStrategyPlaceHolderAsync(string strategyName, string placeholderName)
        {
            var strategy = (await databaseService.FindAsync<GlobalFileConfig>(x => x
           .Where($"Section='STRATEGIES' and Name=@StrategyName AND [Key]=@PlaceholderName")
           .WithParameters(new { StrategyName = strategyName, PlaceholderName = placeholderName }))).FirstOrDefault();

            if (strategy == null)
            {
                strategy = new GlobalFileConfig
                {
                    Section = "STRATEGIES",
                    Name = strategyName,
                    Key = placeholderName,
                    Value = $"ACTION{placeholderName}~{placeholderName}|ACTIVE~TRUE"
                };
                await databaseService.InsertAsync(strategy);
            }
            return strategy;
        }

        /// <summary>
        /// A single INSERT ... SELECT that duplicates the source strategy's exceptions under the
        /// target name, leaving out rows whose StoreNumber is 'DUPLICATE'.
        /// </summary>
        private async Task CopySkuExceptionsAsync(string sourceStrategy, string targetStrategy)
        {
            var sql = @"
            INSERT INTO [SkuExceptions]
                ([StrategyName], [SKU], [StoreNumber], [Active], [RuleText], [Description])
            SELECT @TargetStrategy, [SKU], [StoreNumber], [Active], [RuleText], [Description]
            FROM [SkuExceptions]
            WHERE [StrategyName] = @SourceStrategy
              AND [StoreNumber] <> 'DUPLICATE'";

            await databaseService.ExecuteAsync(sql, new
            {
                SourceStrategy = sourceStrategy,
                TargetStrategy = targetStrategy
            });
        }

        /// <summary>
        /// Duplicates every custom group row under the target name in one statement; the new rows
        /// get new GroupIDs, which CopyCustomGroupSkusAsync then pairs with the old ones.
        /// </summary>
        private async Task CopyCustomGroupsAsync(string sourceStrategy, string targetStrategy)
        {
            var sql = @"
                INSERT INTO [CustomGroups] 
                    ([StrategyName], [GroupName], [StoreNumber], [Active], [Description], [RuleText], [StepNumber])
                SELECT @TargetStrategy, [GroupName], [StoreNumber], [Active], [Description], [RuleText], [StepNumber]
                FROM [CustomGroups] 
                WHERE [StrategyName] = @SourceStrategy";

            await databaseService.ExecuteAsync(sql, new
            {
                SourceStrategy = sourceStrategy,
                TargetStrategy = targetStrategy
            });
        }
        /// <summary>
        /// Pairs source and target groups by ascending GroupID and copies each source group's SKUs
        /// to its partner. Pairing stops at the shorter list, and a pair whose names differ is
        /// skipped with a warning. For example, source groups 5 'A' and 9 'B' with target groups 20
        /// 'A' and 21 'B' copy SKUs from 5 to 20 and from 9 to 21.
        /// </summary>
        private async Task CopyCustomGroupSkusAsync(string sourceStrategy, string targetStrategy)
        {
            // Load groups of both strategies; they are paired by GroupID order
            var oldGroups = await databaseService.FindAsync<CustomGroup>(x => x
                .Where($"StrategyName=@StrategyName")
                .WithParameters(new { StrategyName = sourceStrategy }));

            var newGroups = await databaseService.FindAsync<CustomGroup>(x => x
                .Where($"StrategyName=@StrategyName")
                .WithParameters(new { StrategyName = targetStrategy }));

            var oldOrdered = oldGroups.OrderBy(x => x.GroupID).ToList();
            var newOrdered = newGroups.OrderBy(x => x.GroupID).ToList();

            for (int i = 0; i < oldOrdered.Count && i < newOrdered.Count; i++)
            {
                var old = oldOrdered[i];
                var curr = newOrdered[i];

                // Guard against a misaligned paired list — copying SKUs across mismatched groups
                // would attach SKUs to a group they were never part of.
                if (!string.Equals(old.GroupName, curr.GroupName, StringComparison.OrdinalIgnoreCase))
                {
                    logger.LogWarning(
                        "Custom group copy alignment mismatch at index {Index}: source '{Source}' vs target '{Target}'. " +
                        "Skipping SKUs for this group to avoid attaching them to the wrong group.",
                        i, old.GroupName, curr.GroupName);
                    continue;
                }

                var sql = @"
                INSERT INTO [CustomGroupSkus] ([GroupID], [SKU], [Description])
                SELECT @NewGroupID, [SKU], [Description]
                FROM [CustomGroupSkus]
                WHERE [GroupID] = @OldGroupID";

                await databaseService.ExecuteAsync(sql, new
                {
                    NewGroupID = curr.GroupID,
                    OldGroupID = old.GroupID
                });
            }
        }



        /// <summary>
        /// Going through CreateStrategyAsync makes the default strategy active and loads its steps;
        /// it throws if 'Default Strategy' is already listed.
        /// </summary>
        private async Task CreateDefaultStrategyAsync()
        {
            await CreateStrategyAsync("Default Strategy");
        }

        #endregion

        #region Public Strategy Management Methods
        /// <summary>
        /// Counts CustomGroups rows for the given strategy, or for the active one when null; an
        /// empty name returns 0 without a query.
        /// </summary>
        public async Task<int> GetCustomGroupCountAsync(string? strategyName = null)
        {

            strategyName ??= ActiveStrategyName;

            if (string.IsNullOrEmpty(strategyName))
                return 0;

            var count = await databaseService.QueryFirstOrDefaultAsync<int>(
                "SELECT COUNT(*) FROM CustomGroups WHERE StrategyName = @StrategyName",
                new { StrategyName = strategyName }
            );

            return count;
        }
        /// <summary>
        /// Same pattern as GetCustomGroupCountAsync, applied to the SkuExceptions table.
        /// </summary>
        public async Task<int> GetSkuExceptionCountAsync(string? strategyName = null)
        {
            // Use ActiveStrategyName if strategyName is null
            strategyName ??= ActiveStrategyName;

            if (string.IsNullOrEmpty(strategyName))
                return 0;

            var count = await databaseService.QueryFirstOrDefaultAsync<int>(
               "SELECT COUNT(*) FROM SkuExceptions WHERE StrategyName = @StrategyName",
                 new {StrategyName = strategyName}
            );

            return count;
        }

      
        /// <summary>
        /// Deletes the snapshot margin rows for each pair immediately and logs the affected counts;
        /// unlike DeleteStepAsync it does not use the list that a save works through.
        /// </summary>
        public async Task DeleteSnapshotMarginDataAsync(List<(string StrategyName, string StepName)> deletions)
        {
            foreach (var (strategyName, stepName) in deletions)
            {
                var rowsAffected = await databaseService.ExecuteAsync(
                    "DELETE FROM [SnapshotMargins] WHERE [StrategyName] = @StrategyName AND [StepName] = @StepName",
                    new { StrategyName = strategyName, StepName = stepName }
                );

                logger.LogInformation($"Deleted {rowsAffected} snapshot margin records for {strategyName}/{stepName}");
            }
        }


        /// <summary>
        /// Sets Active on every model, special steps included, assigning only where the value
        /// differs, then refreshes every row and re-evaluates the dirty state.
        /// </summary>
        public void ActivateDeactivateAllSteps(bool activate)
        {
            foreach (var model in _currentStepModels)
            {
                if (model.Active != activate)
                    model.Active = activate;
            }

            foreach (var displayModel in CurrentStrategySteps)
                displayModel.RefreshDisplay();

            NotifyDirtyStateChanged();
        }


        /// <summary>
        /// Applies one rounding scheme to active steps only; a blank name turns UseRounding off
        /// while the name itself is still stored as given.
        /// </summary>
        public void SetRoundingForActiveSteps(string roundingSchemeName)
        {
            var hasRounding = !string.IsNullOrWhiteSpace(roundingSchemeName);

            foreach (var model in _currentStepModels.Where(x => x.Active))
            {
                if (model.RoundingSchemeName != roundingSchemeName)
                    model.RoundingSchemeName = roundingSchemeName;

                if (model.UseRounding != hasRounding)
                    model.UseRounding = hasRounding;
            }

            foreach (var displayModel in CurrentStrategySteps)
                displayModel.RefreshDisplay();

            NotifyDirtyStateChanged();
        }



        /// <summary>
        /// Counts active models, the two special steps included; returns 0 when the list is null.
        /// </summary>
        public int GetActiveStepCount()
        {
            return _currentStepModels?.Count(x => x.Active) ?? 0;
        }

        /// <summary>
        /// Sums SkuCount over all models, so the special steps add their custom group and SKU
        /// exception counts.
        /// </summary>
        public int GetTotalSkuCount()
        {
            return _currentStepModels?.Sum(x => x.SkuCount) ?? 0;
        }

        /// <summary>
        /// Writes the step row through UpsertGlobalFileConfigAsync under the active strategy,
        /// computes its display number and refreshes that one step in memory. A failed reload is
        /// only logged, so the result reports success once the database write succeeded; other
        /// exceptions become a failed Result.
        /// </summary>
        public async Task<Result<SaveStrategyResult>> SaveOrUpdateStrategyToActiveStrategyAsync(string savedSelectionName, string ruleText, bool showSplashOnReload = true)
        {
            try
            {
                var configSection = "STRATEGIES";

                if (string.IsNullOrEmpty(savedSelectionName))
                {
                    return Result<SaveStrategyResult>.Failure("No active strategy selected");
                }

                var result = await databaseService.UpsertGlobalFileConfigAsync(
                    configSection,
                    ActiveStrategyName,
                    savedSelectionName,
                    ruleText);

                if (!result.IsSuccess)
                {
                    return Result<SaveStrategyResult>.Failure(result.ErrorMessage);
                }

                // The number is read from the database rows before the reload, so it reflects the
                // saved row's position by Id.
                var selectionNumber = await GetSavedSelectionNumber(ActiveStrategyName, savedSelectionName);

                try
                {
                    await ReloadStrategyStepByNameAsync(savedSelectionName, showSplashOnReload);
                }
                catch (Exception reloadEx)
                {
                    logger.LogWarning(reloadEx,
                        "Failed to reload step '{Name}' after save, but save was successful",
                        savedSelectionName);
                }

                var saveResult = new SaveStrategyResult(ActiveStrategyName, savedSelectionName, ruleText, selectionNumber);
                return Result<SaveStrategyResult>.Success(saveResult);
            }
            catch (Exception ex)
            {
                logger.LogError(ex,
                    "Failed to save strategy step '{Name}' to '{Strategy}'",
                    savedSelectionName,
                    ActiveStrategyName);
                return Result<SaveStrategyResult>.Failure(ex);
            }
        }

        /// <summary>
        /// Returns '#n', where n is the 1-based position by ID among the strategy's non-special
        /// rows. With IDs 10, 12 (Custom Groups) and 15, the row with ID 15 gets '#2'. Blank input,
        /// special steps and missing rows give an empty string.
        /// </summary>
        private async Task<string> GetSavedSelectionNumber(string strategyName, string stepName)
        {
            if (string.IsNullOrEmpty(strategyName) || string.IsNullOrEmpty(stepName))
                return string.Empty;

            // Load the 1-based step number for the given strategy step.
            var stepNumber = await databaseService.QueryFirstOrDefaultAsync<int?>(@"
        WITH NumberedSteps AS (
            SELECT 
                [Key],
                ROW_NUMBER() OVER (ORDER BY ID) AS RowNum
            FROM GlobalFileConfig 
            WHERE Section = 'STRATEGIES' 
              AND Name = @StrategyName
              AND [Key] NOT IN ('Custom Groups', 'Sku Level Exceptions', 'PLACEHOLDER')
        )
        SELECT RowNum
        FROM NumberedSteps
        WHERE [Key] = @StepName",
             new { StrategyName = strategyName, StepName = stepName });

            // Non-standard steps (custom groups / SKU exceptions) aren't numbered.
            return stepNumber.HasValue ? $"#{stepNumber.Value}" : string.Empty;
        }

      

        #endregion

        #region IDisposable Implementation
        private bool _disposed = false;

        /// <summary>
        /// Only the first call does work; later calls find _disposed set and return.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Clears in-memory state and detaches the collection handler; database rows and
        /// AvailableStrategies are not touched.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    // Unsubscribe from events
                    CurrentStrategySteps.CollectionChanged -= OnStepsCollectionChanged;

                    // Clear cache
                    _stepsCache.Clear();

                    // Clear current steps
                    _currentStepModels.Clear();

                    // Clear pending deletions
                    _deleteSnapshotMarginData?.Clear();
                }

                _disposed = true;
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Rewrites the captured part of each MinMax token, turning each run of tabs or spaces into
        /// one tilde, so 'ACTIONMINMAX~A B\tC|X' becomes 'ACTIONMINMAX~A~B~C|X'. The prefix is
        /// rebuilt in upper case because the regex matches regardless of case.
        /// </summary>
        private static string FixMinMaxFormat(string ruleText)
        {
            if (string.IsNullOrEmpty(ruleText))
                return ruleText;

            return MinMaxFormatRegex.Replace(ruleText, match =>
            {
                // Normalise whitespace before tilde
                string fixedInner = Regex.Replace(match.Groups[1].Value, @"[\t ]+", "~");

                // Always rebuild canonical form
                return $"ACTIONMINMAX~{fixedInner}";
            });
        }


        /// <summary>
        /// Builds one special step model. It reports progress at progressPercent, takes the row for
        /// the key from stepList or finds or creates it in the database, and loads the count. It
        /// then reports progressPercent + 5 (80 to 85 for Custom Groups, 90 to 95 for exceptions)
        /// and builds the model with the given step number.
        /// </summary>
        private async Task<StrategyStepModel> LoadSpecialStepModelAsync(
          string key,
          StrategyStepType type,
          int progressPercent,
          List<GlobalFileConfig> stepList,
          int stepNumber,                   
          Func<Task<int>> countLoader)
        {
            string stepLabel = key.Replace("_", " ");

            progressUpdater.SetSplashScreenState(
                $"Loading Strategy Step {stepNumber}: {stepLabel}", "");

            progressUpdater.SetSplashScreenProgress(progressPercent, 100);
            // Background priority lets pending rendering and input run before the database work
            // starts.
            await dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);

            var config = stepList.FirstOrDefault(x => x.Key == key)
                         ?? await CreateStrategyPlaceHolderAsync(ActiveStrategyName, key);

            int count = await countLoader();

            await dispatcher.InvokeAsync(() => { });

            progressUpdater.SetSplashScreenState(
                $"Loaded {stepLabel} ({count:N0} items)", "");

            progressUpdater.SetSplashScreenProgress(progressPercent + 5, 100);

            return stepService.BuildStrategyStepModel(config, stepNumber, count, type);
        }

        /// <summary>
        /// Spreads an optional count pair into two nullable values; a missing pair gives (null,
        /// null).
        /// </summary>
        private static (int? increases, int? decreases) Split((int Inc, int Dec)? counts) => (counts?.Inc, counts?.Dec);

        /// <summary>
        /// Takes the first count row with exactly this key and returns its parsed value, or 0 when
        /// the row is absent or its value is not an integer.
        /// </summary>
        private int GetSkuCountFromList(string stepKey, List<GlobalFileConfig> countsList)
        {
            var countResult = countsList.FirstOrDefault(x => x.Key == stepKey);
            if (countResult != null && int.TryParse(countResult.Value, out var count))
                return count;
            return 0;
        }
        #endregion
    }
}
