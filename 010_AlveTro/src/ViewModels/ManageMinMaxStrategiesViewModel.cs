/*
 * Maintains a list of Min/Max pricing strategies that are stored as JSON entries under the
 * MINMAXSTRATEGIES/MODELS configuration section, keyed by strategy name. The strategies are loaded
 * into an observable collection of MinMaxStrategyViewModel wrappers, and one of them is selected
 * at a time. The selection setter, the new-strategy command, export and closing each ask whether
 * to save, discard or cancel when the selected strategy has unsaved edits. Saving writes the model
 * under its name, deletes the old key after a rename, and clears the min/max service cache for
 * each affected name. Import and export move lists of models through JSON files, and two preview
 * commands render SQL built from the selected model. The isDeleting and isChangingSelection flags
 * are set around direct field and collection changes so that the selection setter skips its save
 * prompt while those changes run.
 */
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Text.Json;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using AlveTro.Common.Enums;
using AlveTro.Common.Models.Rounding;
using AlveTro.Common.Services;
using AlveTro.Models;
using AlveTro.Services;
using AlveTro.Services.ConfigurationServices;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace AlveTro.ViewModels
{
    /// <summary>
    /// Implements IDocumentContent, so the document host supplies DocumentOwner and calls OnClose,
    /// which lets unsaved edits veto closing. UI interaction goes only through services fetched
    /// with GetService: message boxes, file dialogs and the text-input dialog.
    /// </summary>
    [POCOViewModel]
    public class ManageMinMaxStrategiesViewModel : ViewModelBase, IDocumentContent
    {
        /// <summary>
        /// Each service has one job here. The global file config service persists the strategy
        /// JSON. ApplicationSettingsService remembers the import and export folders. The min/max
        /// service has its per-name cache cleared after writes. The database service runs only the
        /// preview queries.
        /// </summary>
        private readonly ILogger<ManageMinMaxStrategiesViewModel> _logger;
        private readonly IGlobalFileConfigService _appSettingsService;
        private readonly ApplicationSettingsService _settingsService;
        private readonly IMinMaxService _minMaxService;
        private readonly IPriceLevelListService _priceLevelListService;
        private readonly IRoundingSchemeService _roundingSchemeService;
        private readonly DatabaseService _databaseService;

        /// <summary>
        /// Only stores the injected services. The strategy collection is filled later by
        /// InitilizeAsync.
        /// </summary>
        public ManageMinMaxStrategiesViewModel(
            ILogger<ManageMinMaxStrategiesViewModel> logger,
            IGlobalFileConfigService appSettingsService,
            ApplicationSettingsService settingsService,
            IMinMaxService minMaxService,
            IPriceLevelListService priceLevelListService,
            IRoundingSchemeService roundingSchemeService,
            DatabaseService databaseService)
        {
            _logger = logger;
            _appSettingsService = appSettingsService;
            _settingsService = settingsService;
            _minMaxService = minMaxService;
            _priceLevelListService = priceLevelListService;
            _roundingSchemeService = roundingSchemeService;
            _databaseService = databaseService;
        }
        /// <summary>
        /// Backing field for the selection. Some paths assign it directly instead of going through
        /// the setter, so they avoid the save prompt, and then raise PropertyChanged themselves.
        /// </summary>
        private MinMaxStrategyViewModel minMaxStrategyViewModelSelected;
        /// <summary>
        /// Price levels that are skipped when choosing the default SetToPriceLevelEnum for a new
        /// strategy in NewMinMaxStrategyAsync. The first level in the service's list that is not in
        /// this set becomes the default.
        /// </summary>
        private static readonly List<SetToPriceLevelEnum> InvalidEnums = [
            SetToPriceLevelEnum.NotSet,
            SetToPriceLevelEnum.ClassForest,
            SetToPriceLevelEnum.ClassForestD,
            SetToPriceLevelEnum.ClassForestPrice,
            SetToPriceLevelEnum.ClassForestPriceD,
            SetToPriceLevelEnum.ClassPrice,
            SetToPriceLevelEnum.AvgUnitsDay
        ];
        /// <summary>
        /// True while DeleteSelectedStrategyAsync runs, so any selection change made during the
        /// delete does not show the unsaved-changes prompt for an item being removed.
        /// </summary>
        private bool isDeleting;
        /// <summary>
        /// True while an unsaved item is being discarded or a new item is being inserted and
        /// selected. The setter checks it so it does not prompt again.
        /// </summary>
        private bool isChangingSelection;

        public IDocumentOwner DocumentOwner { get; set; }

        /// <summary>
        /// Entry point for the host. It loads strategies from configuration and selects the first
        /// one. The method argument does not affect what is loaded.
        /// </summary>
        public async Task InitilizeAsync(ManageMinMaxStrategyMethod method)
        {
            await LoadMinMaxStrategyModelsAsync();
        }
        /// <summary>
        /// Rebuilds the collection from configuration. It reads every entry in the MODELS section,
        /// takes the deserialized value, sorts by Name and wraps each one as an existing (isNew:
        /// false) view model. The first item after sorting is selected through the setter, so an
        /// empty configuration leaves the previous selection field untouched. ImportAsync also
        /// calls this to replace its in-memory additions with the stored, name-sorted list.
        /// </summary>
        private async Task LoadMinMaxStrategyModelsAsync()
        {
            MinMaxStrategyModels.Clear();
            foreach (var strategyModel in (await _appSettingsService.GetGlobalFileConfigItemListPlusJsonAsync<MinMaxStrategyModel>("MINMAXSTRATEGIES", "MODELS")).Select(r => r.Value).ToList().OrderBy(x => x.Name))
            {
                var strategyViewModel = MinMaxStrategyViewModel.Create(strategyModel, _priceLevelListService, _roundingSchemeService, isNew: false);
                MinMaxStrategyModels.Add(strategyViewModel);
            }
            if (MinMaxStrategyModels?.Count > 0)
            {
                MinMaxStrategyViewModelSelected = MinMaxStrategyModels.First();
            }
        }
        /// <summary>
        /// Bound list of strategy wrappers. Names are treated as unique ignoring case:
        /// CanUseMinMaxName, ImportAsync and SetSelectedStrategyName all match with
        /// OrdinalIgnoreCase.
        /// </summary>
        public virtual System.Collections.ObjectModel.ObservableCollection<MinMaxStrategyViewModel> MinMaxStrategyModels { get; set; }
        
        /// <summary>
        /// Selection bound to the view. Setting the same instance does nothing. When the current
        /// item is dirty and neither guard flag is set, the user chooses save, discard or cancel
        /// before the switch happens.
        /// </summary>
        public virtual MinMaxStrategyViewModel MinMaxStrategyViewModelSelected
        {
            get => minMaxStrategyViewModelSelected;
            set
            {
                // Early exit for the same reference, which also stops the PropertyChanged raised
                // below from causing another pass through the prompt when the view writes the
                // value back.
                if (minMaxStrategyViewModelSelected == value)
                    return;
                
                // Skip dirty check if we're deleting or changing selection
                if (!isDeleting && !isChangingSelection && 
                    minMaxStrategyViewModelSelected != null && 
                    minMaxStrategyViewModelSelected.IsDirty)
                {
                    // A false result means the user cancelled. The field keeps the old item, and
                    // raising PropertyChanged makes the bound control read the old value back,
                    // which undoes its visual change.
                    if (!CheckAndHandleDirtyState())
                    {
                        // Revert the selection change
                        RaisePropertyChanged(nameof(MinMaxStrategyViewModelSelected));
                        return;
                    }
                }

                // After a discard of a new item, CheckAndHandleDirtyState has already nulled the
                // field. previousSelection is then null, so the notification below still fires for
                // the incoming value.
                var previousSelection = minMaxStrategyViewModelSelected;
                minMaxStrategyViewModelSelected = value;

                if (previousSelection != value)
                {
                    RaisePropertyChanged(nameof(MinMaxStrategyViewModelSelected));
                    // Asks the newly selected wrapper to re-raise its own properties so the editor
                    // controls show its values.
                    minMaxStrategyViewModelSelected?.RefreshAllProperties();
                }
            }
        }
        /// <summary>
        /// Shows the Yes/No/Cancel save prompt for the selected item and returns true when the
        /// selection may move on. Yes saves synchronously. No discards: a new item is removed from
        /// the list, and an existing item is reset to its original values. Cancel, or any other
        /// result, returns false.
        /// </summary>
        private bool CheckAndHandleDirtyState()
        {
            var result = MessageBoxService.ShowMessage(
                "The current strategy has unsaved changes. Do you want to save them?",
                "Unsaved Changes",
                System.Windows.MessageBoxButton.YesNoCancel,
                System.Windows.MessageBoxImage.Question);

            switch (result)
            {
                case System.Windows.MessageBoxResult.Yes:
                    // Uses the synchronous save because this runs inside a property setter, which
                    // cannot await.
                    SaveSelectedStrategy();
                    return true;
                
                case System.Windows.MessageBoxResult.No:
                    // Reset the current strategy to discard changes
                    // Use flag to prevent re-entrancy during the reset/delete operation
                    isChangingSelection = true;
                    try
                    {
                        if (minMaxStrategyViewModelSelected.IsNew)
                        {
                            // For new items, just remove from collection
                            var itemToRemove = minMaxStrategyViewModelSelected;
                            minMaxStrategyViewModelSelected = null; // Clear first to prevent re-trigger
                            MinMaxStrategyModels.Remove(itemToRemove);
                        }
                        else
                        {
                            // For existing items, reset to original values
                            minMaxStrategyViewModelSelected.Reset();
                        }
                        return true;
                    }
                    finally
                    {
                        isChangingSelection = false;
                    }
                
                case System.Windows.MessageBoxResult.Cancel:
                    return false;
                
                default:
                    return false;
            }
        }

        /// <summary>
        /// Runs the selected model's preview SQL against real data and shows up to five rows in a
        /// message box, then copies the SQL to the clipboard. Exceptions, including an empty
        /// main-table list failing in First(), are logged and shown as an error box.
        /// </summary>
        public async Task PreviewSQLResultsAsync()
        {
            if (MinMaxStrategyViewModelSelected == null)
            {
                MessageBoxService.ShowMessage(
                    "Please select a strategy to test.",
                    "Test SQL Generation",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
                return;
            }

            try
            {
                var model = MinMaxStrategyViewModelSelected.Model;
                // Uses the first main table returned for an empty filter as the table to test
                // against.
                var mainTable = await _databaseService.GetMainTablesToSearchAsync([]);
                var testMainTable = mainTable.First();
                // Picks up to five SKUs whose column named after the selected price-level enum is
                // positive, so the preview covers rows that have a value for that level. A null
                // result becomes an empty array.
                var skus = await _databaseService.QueryAsync<string>($"SELECT TOP 5 SKU FROM {testMainTable} WHERE {model.SetToPriceLevelEnum} > 0;") ?? [];
                // Quotes each SKU and doubles any embedded single quote. For example, SKUs A1 and
                // O'B give the clause SKU IN ('A1', 'O''B').
                var testWhereClause = "SKU IN (" + string.Join(", ", skus.Select(x => $"'{x?.Replace("'", "''")}'")) + ")";

                // Generate preview SQL with top 5 results
                string previewSQL = model.GetDetailedPreviewSQL(testMainTable, testWhereClause, 5);

                // Execute the preview query
                var results = _databaseService.Query<dynamic>(previewSQL) ?? [];

                // An empty result set ends with an information box, and no SQL is copied in that
                // case.
                if (!results.Any())
                {
                    MessageBoxService.ShowMessage(
                        "No results found for the specified criteria.",
                        "Preview Results",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Information);
                    return;
                }

                // Build results summary
                var summary = new System.Text.StringBuilder();
                summary.AppendLine($"Strategy:\t{model.MinMaxType} of {model.SetToPriceLevelEnum}");
                
                if (model.PlusMinusEnabled)
                {
                    // Maps the stored unit index to a label: 0 Percent, 1 Rounding Points, 2
                    // Cents, 3 Dollars, and any other value Unknown. Index 0 in PlusMinusIndex
                    // means Plus, and any other value means Minus.
                    var plusMinusUnitType = model.PlusMinusUnitTypeIndex == 0 ? "Percent" :
                        model.PlusMinusUnitTypeIndex == 1 ? "Rounding Points" :
                        model.PlusMinusUnitTypeIndex == 2 ? "Cents" :
                        model.PlusMinusUnitTypeIndex == 3 ? "Dollars" : "Unknown";
                    var plusOrMinus = model.PlusMinusIndex == 0 ? "Plus" : "Minus";
                    summary.AppendLine($"Plus/Minus:\t{plusOrMinus} {model.PlusMinusIncrements} {plusMinusUnitType}");
                }
                
                if(model.ApplyRounding)
                {
                    summary.AppendLine($"Rounding:\t {model.RoundingSchemeName}");
                }
                
                summary.AppendLine($"\nShowing top {results.Count} results:\n");
                summary.AppendLine(new string('=', 120));

                if (results.Any())
                {
                    // Get column headers from first result
                    var firstResult = (IDictionary<string, object>)results.First();
                    // Column names are sorted alphabetically. Each row below is sorted by key the
                    // same way, so values line up under their headers.
                    var headers = firstResult.Keys.OrderBy(k => k).ToList();
                    summary.AppendLine(string.Join("\t", headers));
                    summary.AppendLine(new string('-', 120));
                }

                foreach (var result in results.Take(5))
                {
                    // Formats each cell in sorted key order. Null prints as NULL, and decimal or
                    // double values use two decimals, so 12.5 prints as 12.50. Other values use
                    // ToString.
                    var values = ((IDictionary<string, object>)result).OrderBy(k => k.Key).Select(kvp => 
                    {
                        if (kvp.Value == null) return "NULL";
                        // Format decimal/double values with 2 decimal places
                        if (kvp.Value is decimal || kvp.Value is double)
                        {
                            return $"{kvp.Value:F2}";
                        }
                        return kvp.Value.ToString();
                    });
                    summary.AppendLine(string.Join("\t", values));
                }

                // The preview query is asked for five rows. If more come back, only the first five
                // are printed and the remainder is counted. For example, 8 rows prints "... and 3
                // more results".
                if (results.Count > 5)
                {
                    summary.AppendLine($"\n... and {results.Count - 5} more results");
                }

                summary.AppendLine("\n" + new string('=', 120));
                // The footer depends on whether the clipboard write succeeded, because another
                // application may hold the clipboard.
                summary.AppendLine(ClipboardHelper.TrySetText(previewSQL)
                    ? "\nSQL is Copied to Clipboard.  Paste in SSMS and execute"
                    : "\nThe SQL could not be copied — the clipboard is in use by another application.");

                MessageBoxService.ShowMessage(
                    summary.ToString(),
                    "Preview",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error previewing SQL results");
                MessageBoxService.ShowMessage(
                    $"An error occurred while previewing results:\n\n{ex.Message}",
                    "Preview Error",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Builds a text report for the selected strategy against fixed test inputs: a hard-coded
        /// table, where clause and SKU. The report lists the strategy settings, the FuturePrice
        /// expression alone and the complete UPDATE statement. Generation errors are logged and
        /// shown with their stack trace.
        /// </summary>
        public async Task TestSQLGenerationAsync()
        {
            if (MinMaxStrategyViewModelSelected == null)
            {
                MessageBoxService.ShowMessage(
                    "Please select a strategy to test.",
                    "Test SQL Generation",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
                return;
            }

            try
            {
                var model = MinMaxStrategyViewModelSelected.Model;

                // Test parameters
                string testMainTable = "StoreGroup_Core_mainTable";
                string testWhereClause = "(Class = '3220')";
                string testSKU = "TEST001";

                // Generate SQL
                var sqlBuilder = new System.Text.StringBuilder();
                sqlBuilder.AppendLine("=== Min/Max Strategy SQL Test ===");
                sqlBuilder.AppendLine($"Strategy Name: {model.Name}");
                sqlBuilder.AppendLine($"Min/Max Type: {model.MinMaxType}");
                sqlBuilder.AppendLine($"Set To Price Level: {model.SetToPriceLevelEnum}");
                sqlBuilder.AppendLine($"Apply Rounding: {model.ApplyRounding}");
                
                if (model.ApplyRounding)
                {
                    sqlBuilder.AppendLine($"Rounding Scheme: {model.RoundingSchemeName}");
                }
                
                sqlBuilder.AppendLine($"Plus/Minus Enabled: {model.PlusMinusEnabled}");
                if (model.PlusMinusEnabled)
                {
                    // Same index-to-label mapping as in the preview: 0 to 3 map to Percent,
                    // Rounding Points, Cents and Dollars, and anything else maps to Unknown.
                    var plusMinusUnitType = model.PlusMinusUnitTypeIndex == 0 ? "Percent" :
                        model.PlusMinusUnitTypeIndex == 1 ? "Rounding Points" :
                        model.PlusMinusUnitTypeIndex == 2 ? "Cents" :
                        model.PlusMinusUnitTypeIndex == 3 ? "Dollars" : "Unknown";
                    var plusOrMinus = model.PlusMinusIndex == 0 ? "Plus" : "Minus";
                    sqlBuilder.AppendLine($"Plus/Minus: {plusOrMinus} {model.PlusMinusIncrements} {plusMinusUnitType}");
                }
                
                sqlBuilder.AppendLine();
                sqlBuilder.AppendLine("=== Generated SQL (FuturePrice Expression Only) ===");
                
                // Just show the FuturePrice expression
                var futurePriceSQL = model.GetFuturePriceEqualsSQL(testMainTable);
                sqlBuilder.AppendLine(futurePriceSQL);
                
                sqlBuilder.AppendLine();
                sqlBuilder.AppendLine("=== Generated SQL (Complete UPDATE) ===");
                
                var generatedSQL = model.GetUpdateSQL(testMainTable, testWhereClause, testSKU);
                sqlBuilder.AppendLine(generatedSQL);

                var result = sqlBuilder.ToString();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error testing SQL generation");
                MessageBoxService.ShowMessage(
                    $"An error occurred while testing SQL generation:\n\n{ex.Message}\n\n{ex.StackTrace}",
                    "Test Error",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Adds a new unsaved strategy and selects it. First it resolves unsaved edits on the
        /// current selection: Cancel aborts, Yes awaits the async save, and No discards. Then it
        /// asks for a unique name and builds a model with defaults. An empty name from the dialog
        /// ends the command after any save or discard has already happened.
        /// </summary>
        public async Task NewMinMaxStrategyAsync()
        {
            _logger.LogInformation($"NewMinMaxStrategyAsync started");
            
            // Check if current selection is dirty, prompt to save before creating new
            if (MinMaxStrategyViewModelSelected != null && MinMaxStrategyViewModelSelected.IsDirty)
            {
                _logger.LogInformation($"Current selection is dirty. IsNew: {MinMaxStrategyViewModelSelected.IsNew}");
                var result = MessageBoxService.ShowMessage(
                    "The current strategy has unsaved changes. Do you want to save them?",
                    "Unsaved Changes",
                    System.Windows.MessageBoxButton.YesNoCancel,
                    System.Windows.MessageBoxImage.Question);
                _logger.LogInformation($"User chose: {result}");

                if (result == System.Windows.MessageBoxResult.Cancel)
                {
                    _logger.LogInformation("User cancelled at save prompt");
                    return; // Abort creating new strategy
                }
                else if (result == System.Windows.MessageBoxResult.Yes)
                {
                    await SaveSelectedStrategyAsync();
                }
                else if (result == System.Windows.MessageBoxResult.No)
                {
                    // Reset changes
                    if (MinMaxStrategyViewModelSelected.IsNew)
                    {
                        // For new items, just remove from collection
                        var itemToRemove = MinMaxStrategyViewModelSelected;
                        // Set before the field is cleared, so any selection the list control
                        // pushes back while the item is removed does not prompt again.
                        isChangingSelection = true; // Flag to prevent infinite recursion
                        try
                        {
                            // Clears the field directly instead of using the setter, which would
                            // otherwise prompt again for this dirty item.
                            minMaxStrategyViewModelSelected = null; // Set directly
                            RaisePropertyChanged(nameof(MinMaxStrategyViewModelSelected));
                            // Yields once so the cleared selection reaches the view before the
                            // item leaves the collection.
                            await Task.Delay(1);
                            var removeResult = MinMaxStrategyModels.Remove(itemToRemove);
                            _logger.LogInformation($"Remove result: {removeResult}, Item: {itemToRemove.Name}, Count now: {MinMaxStrategyModels.Count}");
                            RaisePropertyChanged(nameof(MinMaxStrategyModels));
                        }
                        finally
                        {
                            isChangingSelection = false;
                        }
                    }
                    else
                    {
                        // For existing items, reset to original values
                        MinMaxStrategyViewModelSelected.Reset();
                    }
                }
            }

            _logger.LogInformation($"Passed dirty check, about to call GetMinMaxModelName");
            // Returns an empty string when the dialog is cancelled or left blank. Otherwise it
            // returns the trimmed name, which CanUseMinMaxName has already checked for length and
            // uniqueness.
            var minMaxStrategyModelName = GetMinMaxModelName();
            _logger.LogInformation($"GetMinMaxModelName returned: '{minMaxStrategyModelName}' (IsNullOrEmpty: {string.IsNullOrEmpty(minMaxStrategyModelName)})");

            if (string.IsNullOrEmpty(minMaxStrategyModelName))
            {
                _logger.LogInformation($"Exiting because name is empty");
                return;
            }

            _logger.LogInformation($"Creating new model with name: {minMaxStrategyModelName}");
            // The default price level is the first level that is not in InvalidEnums. If no level
            // qualifies, the enum value 1 is used.
            var defaultPriceLevel = _priceLevelListService.GetFuturePriceSetToLevelList().Where(x => !InvalidEnums.Contains(x.PriceLevelEnum)).FirstOrDefault();
            // The rounding scheme falls back in order: the active scheme's name, then the first
            // scheme's name, then an empty string.
            var defaultRoundingScheme = _roundingSchemeService.ActiveScheme?.SchemeName ?? _roundingSchemeService.RoundingSchemes?.FirstOrDefault()?.SchemeName ?? string.Empty;
            
            // Sequence is one past the current count. For example, 3 strategies gives 4. After a
            // discarded new item has been removed, the count already excludes it. The model is
            // marked isNew, so later saves skip rename handling and a delete only removes it from
            // the list.
            var denShirt = MinMaxStrategyViewModel.Create(new MinMaxStrategyModel()
            {
                Name = minMaxStrategyModelName,
                Sequence = MinMaxStrategyModels.Count + 1,                
                CreateDate = DateTime.Now,
                LastUpdate = DateTime.Now,
                SetToPriceLevelEnum = (SetToPriceLevelEnum)((int?)defaultPriceLevel?.PriceLevelEnum ?? 1), 
                MinMaxType = MinMaxType.Min,               
                ApplyRounding = false,
                RoundingSchemeName = defaultRoundingScheme,
                PlusMinusEnabled = false,
                PlusMinusIndex = 0,
                PlusMinusIncrements = 0,
                PlusMinusUnitTypeIndex = 0
            }, _priceLevelListService, _roundingSchemeService, isNew: true);
            
            // Flag to prevent infinite recursion
            isChangingSelection = true;
            // The item is added before it is selected so the bound control already contains it.
            // The guard flag is reset in finally, even if an exception occurs.
            try
            {
                // Add to collection first
                MinMaxStrategyModels.Add(denShirt);
                
                // Notify view that collection changed
                RaisePropertyChanged(nameof(MinMaxStrategyModels));
                
                // Then select the new strategy - set private field directly to avoid CheckAndHandleDirtyState
                minMaxStrategyViewModelSelected = denShirt;
                RaisePropertyChanged(nameof(MinMaxStrategyViewModelSelected));
                
                _logger.LogInformation($"Added new item: {denShirt.Name}, Count now: {MinMaxStrategyModels.Count}");
            }
            finally
            {
                isChangingSelection = false;
            }
            
            _logger.LogInformation($"NewMinMaxStrategyAsync completed successfully");
        }

        /// <summary>
        /// Dialog services are resolved from the view on each access through GetService.
        /// </summary>
        protected IOpenFileDialogService OpenFileDialogService => this.GetService<IOpenFileDialogService>();
        protected ISaveFileDialogService SaveFileDialogService => this.GetService<ISaveFileDialogService>();


        /// <summary>
        /// Imports strategies from a JSON array file. The start folder comes from the saved import
        /// location, or a MinMaxStrategies subfolder of the default import path, and the chosen
        /// folder is remembered. The user picks whether duplicate names replace or skip. Each
        /// written model is persisted, and the list is then reloaded from configuration. Any
        /// exception is logged and shown.
        /// </summary>
        public async Task ImportAsync()
        {
            OpenFileDialogService.Title = "Import Min/Max Strategies";
            OpenFileDialogService.Filter = "JSON Files (*.json)|*.json|All Files (*.*)|*.*";
            OpenFileDialogService.FilterIndex = 0;
            var savedPath = await _settingsService.GetValueAsync<string>(ApplicationSettingKey.ImportStrategiesFileLocation, Path.Combine(_settingsService.GetDefaultImportPath(), "MinMaxStrategies"));
            // Creates the folder if it is missing, so the dialog can open in it.
            var directory = Directory.CreateDirectory(savedPath);
            ((DevExpress.Mvvm.UI.FileDialogServiceBase)OpenFileDialogService).InitialDirectory = savedPath;

            if (!OpenFileDialogService.ShowDialog())
                return;

            try
            {
                var filePath = OpenFileDialogService.GetFullFileName();
                var directoryPath = Path.GetDirectoryName(filePath);
                if (!string.IsNullOrEmpty(directoryPath))
                {
                    // The folder is stored even when the file turns out to be missing or invalid
                    // below.
                    await _settingsService.SetValueAsync(ApplicationSettingKey.ImportStrategiesFileLocation, directoryPath);
                }

                if (!File.Exists(filePath))
                {
                    MessageBoxService.ShowMessage("The selected file does not exist.", "Import Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    return;
                }

                var jsonContent = await File.ReadAllTextAsync(filePath);
                // A JSON null, or an empty array, ends with a warning. Malformed JSON throws and
                // is handled by the catch.
                var strategies = JsonSerializer.Deserialize<List<MinMaxStrategyModel>>(jsonContent);

                if (strategies == null || strategies.Count == 0)
                {
                    MessageBoxService.ShowMessage("No valid strategies found in the file.", "Import Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    return;
                }

                // Ask user how to handle duplicates
                var result = MessageBoxService.ShowMessage(
                    $"Found {strategies.Count} strateg{(strategies.Count == 1 ? "y" : "ies")} to import.\n\n" +
                    "Would you like to:\n" +
                    "• Yes: Replace existing strategies with the same names\n" +
                    "• No: Skip strategies with duplicate names\n" +
                    "• Cancel: Abort import",
                    "Import Strategies",
                    System.Windows.MessageBoxButton.YesNoCancel,
                    System.Windows.MessageBoxImage.Question);

                if (result == System.Windows.MessageBoxResult.Cancel)
                    return;

                // Yes means replace. No means skip. Cancel has already returned.
                bool replaceExisting = result == System.Windows.MessageBoxResult.Yes;
                int importedCount = 0;
                int skippedCount = 0;
                int replacedCount = 0;

                foreach (var model in strategies)
                {
                    // Matching ignores case and runs against the live collection, which includes
                    // items added earlier in this loop. A name repeated inside the file therefore
                    // replaces or skips its own earlier copy.
                    var existingStrategy = MinMaxStrategyModels.FirstOrDefault(x => x.Name.Equals(model.Name, StringComparison.OrdinalIgnoreCase));

                    if (existingStrategy != null)
                    {
                        if (replaceExisting)
                        {
                            // Replace: delete existing and add new
                            await _appSettingsService.DeleteKeyAsync("MINMAXSTRATEGIES", "MODELS", existingStrategy.Name);
                            MinMaxStrategyModels.Remove(existingStrategy);
                            replacedCount++;
                        }
                        else
                        {
                            // Skip
                            skippedCount++;
                            continue;
                        }
                    }

                    // Update timestamps
                    model.CreateDate = DateTime.Now;
                    model.LastUpdate = DateTime.Now;

                    // Save to config
                    await _appSettingsService.SetJsonValueAsync("MINMAXSTRATEGIES", "MODELS", model.Name ?? string.Empty, model);

                    // Create view model and add to collection
                    var strategyViewModel = MinMaxStrategyViewModel.Create(model, _priceLevelListService, _roundingSchemeService, isNew: false);
                    MinMaxStrategyModels.Add(strategyViewModel);
                    // Replaced items also count as imported. For example, 3 models with 1
                    // duplicate report Imported 3, Replaced 1 when replacing, and Imported 2,
                    // Skipped 1 when skipping.
                    importedCount++;
                }

                // Reloading replaces the wrappers added in the loop with the stored list sorted by
                // name, and selects its first item.
                await LoadMinMaxStrategyModelsAsync();
                var message = $"Import completed:\n\n";
                message += $"• Imported: {importedCount}\n";
                if (replacedCount > 0)
                    message += $"• Replaced: {replacedCount}\n";
                if (skippedCount > 0)
                    message += $"• Skipped: {skippedCount}";

                MessageBoxService.ShowMessage(message, "Import Complete", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error importing strategies");
                MessageBoxService.ShowMessage(
                    $"An error occurred while importing:\n\n{ex.Message}",
                    "Import Error",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Writes strategies to an indented JSON array file. An empty list only shows a warning.
        /// Unsaved edits can be saved first. With more than one strategy and a selection, the user
        /// picks all or just the selected one. The default file name carries a timestamp, and the
        /// folder is remembered like the import folder.
        /// </summary>
        public async Task ExportAsync()
        {
            if (MinMaxStrategyModels == null || MinMaxStrategyModels.Count == 0)
            {
                MessageBoxService.ShowMessage(
                    "There are no strategies to export.",
                    "Export",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
                return;
            }

            // Check if current selection is dirty, prompt to save before exporting
            if (MinMaxStrategyViewModelSelected != null && MinMaxStrategyViewModelSelected.IsDirty)
            {
                var result = MessageBoxService.ShowMessage(
                    "You have unsaved changes. Do you want to save before exporting?",
                    "Unsaved Changes",
                    System.Windows.MessageBoxButton.YesNoCancel,
                    System.Windows.MessageBoxImage.Question);

                // Cancel aborts the export. No continues without saving.
                if (result == System.Windows.MessageBoxResult.Cancel)
                    return;
                if (result == System.Windows.MessageBoxResult.Yes)
                {
                    await SaveSelectedStrategyAsync();
                }
            }

            // Ask user if they want to export all or just the selected one
            bool exportAll = true;
            // The all-or-selected question is only asked when there is a real choice. With one
            // item, or with no selection, exportAll stays true.
            if (MinMaxStrategyModels.Count > 1 && MinMaxStrategyViewModelSelected != null)
            {
                var result = MessageBoxService.ShowMessage(
                    $"Would you like to export:\n\n" +
                    $"• Yes: All strategies ({MinMaxStrategyModels.Count} items)\n" +
                    $"• No: Only the selected strategy ('{MinMaxStrategyViewModelSelected.Name}')\n" +
                    $"• Cancel: Abort export",
                    "Export Options",
                    System.Windows.MessageBoxButton.YesNoCancel,
                    System.Windows.MessageBoxImage.Question);

                if (result == System.Windows.MessageBoxResult.Cancel)
                    return;

                exportAll = result == System.Windows.MessageBoxResult.Yes;
            }

            List<MinMaxStrategyModel> modelsToExport;
            if (exportAll)
            {
                // Exports the Model objects the wrappers currently hold.
                modelsToExport = MinMaxStrategyModels.Select(vm => vm.Model).ToList();
            }
            else
            {
                modelsToExport = new List<MinMaxStrategyModel> { MinMaxStrategyViewModelSelected!.Model };
            }

            SaveFileDialogService.DefaultExt = "json";
            if (exportAll)
            {
                // The timestamp format yyyyMMdd_HHmmss gives names such as
                // MinMaxStrategies_20240131_154501.json.
                SaveFileDialogService.DefaultFileName = $"MinMaxStrategies_{DateTime.Now:yyyyMMdd_HHmmss}.json";
            }
            else
            {
                // Splitting on invalid file-name characters and joining with underscores replaces
                // each such character, so the name A/B becomes A_B.
                var safeName = string.Join("_", MinMaxStrategyViewModelSelected.Name.Split(Path.GetInvalidFileNameChars()));
                SaveFileDialogService.DefaultFileName = $"{safeName}_{DateTime.Now:yyyyMMdd_HHmmss}.json";
            }
            SaveFileDialogService.Title = exportAll ? $"Export All Min/Max Strategies ({modelsToExport.Count} items)" : $"Export '{MinMaxStrategyViewModelSelected.Name}'";
            SaveFileDialogService.Filter = "JSON Files (*.json)|*.json|All Files (*.*)|*.*";
            SaveFileDialogService.FilterIndex = 0;
            var savedPath = await _settingsService.GetValueAsync<string>(ApplicationSettingKey.ExportStrategiesFileLocation, Path.Combine(_settingsService.GetDefaultImportPath(), "MinMaxStrategies"));
            var directory = Directory.CreateDirectory(savedPath);
            ((DevExpress.Mvvm.UI.FileDialogServiceBase)SaveFileDialogService).InitialDirectory = savedPath;

            if (!SaveFileDialogService.ShowDialog())
                return;

            try
            {
                var filePath = SaveFileDialogService.GetFullFileName();
                var directoryPath = Path.GetDirectoryName(filePath);
                if (!string.IsNullOrEmpty(directoryPath))
                {
                    await _settingsService.SetValueAsync(ApplicationSettingKey.ExportStrategiesFileLocation, directoryPath);
                }

                var jsonOptions = new JsonSerializerOptions
                {
                    WriteIndented = true
                };

                var jsonContent = JsonSerializer.Serialize(modelsToExport, jsonOptions);
                await File.WriteAllTextAsync(filePath, jsonContent);

                var message = exportAll
                    ? $"Successfully exported {modelsToExport.Count} strateg{(modelsToExport.Count == 1 ? "y" : "ies")} to:\n\n{filePath}"
                    : $"Successfully exported '{MinMaxStrategyViewModelSelected!.Name}' to:\n\n{filePath}";

                MessageBoxService.ShowMessage(
                    message,
                    "Export Complete",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error exporting strategies");
                MessageBoxService.ShowMessage(
                    $"An error occurred while exporting:\n\n{ex.Message}",
                    "Export Error",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Opens the text-input dialog for a new strategy name and passes the dialog view model the
        /// regex pattern shown. The Save command does nothing when executed. Its CanExecute calls
        /// CanUseMinMaxName, so Save is enabled only for an acceptable name.
        /// </summary>
        private string GetMinMaxModelName()
        {
            var minMaxPropertyText = "Min/Max Model Name";
            var viewmodel = TextInputViewModel.Create("New " + minMaxPropertyText, "enter " + minMaxPropertyText.ToLower(), "RegEx", "[0-9a-zA-Z _-]{3,25}");
            var saveCommand = new UICommand() { Caption = "Save", IsCancel = false, IsDefault = true, Command = new DelegateCommand<CancelEventArgs>((x) => { }, (x) => CanUseMinMaxName(viewmodel)) };
            var saveCancel = new UICommand() { Id = System.Windows.MessageBoxResult.Cancel, Caption = "Cancel", IsCancel = true, IsDefault = false };
            var result = DialogService_TextInputView.ShowDialog([saveCommand, saveCancel], "Enter " + minMaxPropertyText, viewmodel);
            // Compares the result with the Cancel command instance, which identifies which button
            // closed the dialog.
            if (result == saveCancel || string.IsNullOrEmpty(viewmodel.TextValue))
                return string.Empty;
            else
                return viewmodel.TextValue.Trim();
        }
        /// <summary>
        /// Rejects names that are empty or shorter than three characters after trimming. It also
        /// rejects a name that matches an existing strategy ignoring case, so " alpha " clashes
        /// with "Alpha". For a clash it sets the dialog's error text and shows it, and any other
        /// non-short name hides the error.
        /// </summary>
        public bool CanUseMinMaxName(TextInputViewModel textInputViewModel)
        {
            if (string.IsNullOrEmpty(textInputViewModel.TextValue) || textInputViewModel.TextValue.Trim().Length < 3)
                return false;
            else
            {
                var itemNameExists = MinMaxStrategyModels.Any(x => x.Name.Equals(textInputViewModel.TextValue.Trim(), StringComparison.OrdinalIgnoreCase));
                if (itemNameExists)
                {
                    textInputViewModel.ErrorMessage = "Name Exists!";
                    textInputViewModel.ShowErrorMessage = true;
                }
                else
                {
                    textInputViewModel.ShowErrorMessage = false;
                }
                return !itemNameExists;
            }
        }
        /// <summary>
        /// Persists the selected model under its current name. For an existing item whose name
        /// differs from OriginalName, the old key is deleted and its cache cleared first, so
        /// renaming Base to Base2 leaves only Base2 stored. UpdateOriginalValues then records the
        /// saved state for the next rename and dirty comparison.
        /// </summary>
        public async Task SaveSelectedStrategyAsync()
        {
            if (MinMaxStrategyViewModelSelected == null)
                return;
                
            // Check if the name has changed - if so, delete the old entry first
            var originalName = MinMaxStrategyViewModelSelected.OriginalName;
            var currentName = MinMaxStrategyViewModelSelected.Name;
            
            // New items have no stored key to remove. The name comparison is case-sensitive, so
            // changing only the case also deletes and rewrites the entry.
            if (!MinMaxStrategyViewModelSelected.IsNew && !string.IsNullOrEmpty(originalName) && originalName != currentName)
            {
                _logger.LogInformation($"Name changed from '{originalName}' to '{currentName}', deleting old entry");
                await _appSettingsService.DeleteKeyAsync("MINMAXSTRATEGIES", "MODELS", originalName);
                _minMaxService.ClearCache(originalName);
            }
            
            MinMaxStrategyViewModelSelected.Model.LastUpdate = DateTime.Now;
            
            _logger.LogInformation($"Saving: Name = '{currentName}', RoundingSchemeName = '{MinMaxStrategyViewModelSelected.Model.RoundingSchemeName}'");
            await _appSettingsService.SetJsonValueAsync("MINMAXSTRATEGIES", "MODELS", currentName, MinMaxStrategyViewModelSelected.Model);
            
            // Clear cache so the updated strategy is used immediately
            _minMaxService.ClearCache(currentName);
            _logger.LogInformation($"Cache cleared for strategy '{currentName}'");
            
            MinMaxStrategyViewModelSelected.UpdateOriginalValues();
        }
        
        /// <summary>
        /// Mirrors SaveSelectedStrategyAsync step for step, but calls the blocking config methods.
        /// </summary>
        private void SaveSelectedStrategy()
        {
            // Synchronous version for use in the dirty-state prompts
            if (MinMaxStrategyViewModelSelected == null)
                return;
                
            var originalName = MinMaxStrategyViewModelSelected.OriginalName;
            var currentName = MinMaxStrategyViewModelSelected.Name;
            
            if (!MinMaxStrategyViewModelSelected.IsNew && !string.IsNullOrEmpty(originalName) && originalName != currentName)
            {
                _logger.LogInformation($"Name changed from '{originalName}' to '{currentName}', deleting old entry");
                _appSettingsService.DeleteKey("MINMAXSTRATEGIES", "MODELS", originalName);
                _minMaxService.ClearCache(originalName);
            }
            
            MinMaxStrategyViewModelSelected.Model.LastUpdate = DateTime.Now;
            
            _logger.LogInformation($"Saving: Name = '{currentName}', RoundingSchemeName = '{MinMaxStrategyViewModelSelected.Model.RoundingSchemeName}'");
            _appSettingsService.SetJsonValue("MINMAXSTRATEGIES", "MODELS", currentName, MinMaxStrategyViewModelSelected.Model);
            
            // Clear cache so the updated strategy is used immediately
            _minMaxService.ClearCache(currentName);
            
            MinMaxStrategyViewModelSelected.UpdateOriginalValues();
        }

        /// <summary>
        /// Deletes the selected strategy after a Yes/No confirmation whose text and icon depend on
        /// whether it is dirty or new. Stored entries are removed from config and cache. The
        /// wrapper is then removed and the first remaining item is selected, or null when none
        /// remain. isDeleting is reset in finally.
        /// </summary>
        public async Task DeleteSelectedStrategyAsync()
        {
            if (MinMaxStrategyViewModelSelected == null)
                return;

            isDeleting = true;
            try
            {
                var confirmMessage = MinMaxStrategyViewModelSelected.IsDirty 
                    ? MinMaxStrategyViewModelSelected.IsNew 
                        ? $"'{MinMaxStrategyViewModelSelected.Name}' has not been saved yet. Are you sure you want to delete it?"
                        : $"'{MinMaxStrategyViewModelSelected.Name}' has unsaved changes. Are you sure you want to delete it?"
                    : $"Are you sure you want to delete '{MinMaxStrategyViewModelSelected.Name}'?";

                var deleteResult = MessageBoxService.ShowMessage(
                    confirmMessage,
                    "Confirm Delete",
                    System.Windows.MessageBoxButton.YesNo,
                    MinMaxStrategyViewModelSelected.IsDirty ? System.Windows.MessageBoxImage.Warning : System.Windows.MessageBoxImage.Question);

                if (deleteResult == System.Windows.MessageBoxResult.No)
                    return;

                // Uses the stored name. If the item was renamed but not saved, its config key is
                // still OriginalName. For example, Base edited to Base2 deletes the Base entry.
                var strategyName = !string.IsNullOrEmpty(MinMaxStrategyViewModelSelected.OriginalName) ? MinMaxStrategyViewModelSelected.OriginalName : MinMaxStrategyViewModelSelected.Name;
                
                // Only delete from config if it's not a new unsaved item
                if (!MinMaxStrategyViewModelSelected.IsNew)
                {
                    await _appSettingsService.DeleteKeyAsync("MINMAXSTRATEGIES", "MODELS", strategyName);
                    _minMaxService.ClearCache(strategyName);
                    _logger.LogInformation($"Cache cleared for deleted strategy '{strategyName}'");
                }

                MinMaxStrategyModels.Remove(MinMaxStrategyViewModelSelected);
                // Sets the field directly, so the setter's prompt cannot fire for an item that has
                // just been removed.
                minMaxStrategyViewModelSelected = MinMaxStrategyModels.FirstOrDefault();
                RaisePropertyChanged(nameof(MinMaxStrategyViewModelSelected));
            }
            finally
            {
                isDeleting = false;
            }
        }
        public object Title => "Manage Min/Max Strategies";
        protected IDialogService DialogService_TextInputView => this.GetService<IDialogService>("TextInputView");
        protected IMessageBoxService MessageBoxService => this.GetService<IMessageBoxService>();
        /// <summary>
        /// Closes through the document owner only after the unsaved-changes check allows it.
        /// Without an owner nothing closes.
        /// </summary>
        public void Close()
        {
            if (CheckDirtyBeforeClose())
            {
                DocumentOwner?.Close(this, true);
            }
        }

        /// <summary>
        /// Called by the host when the document is closing. Setting Cancel keeps the document open
        /// when the user cancels the prompt.
        /// </summary>
        public void OnClose(CancelEventArgs e)
        {
            if (!CheckDirtyBeforeClose())
            {
                e.Cancel = true;
            }
        }
        /// <summary>
        /// Returns true when closing may continue. A clean selection returns true without a prompt.
        /// Yes saves synchronously. No drops a new item from the list, while an existing item's
        /// edits are left in memory without a reset. Cancel, or any other result, returns false.
        /// </summary>
        private bool CheckDirtyBeforeClose()
        {
            if (MinMaxStrategyViewModelSelected != null && MinMaxStrategyViewModelSelected.IsDirty)
            {
                var result = MessageBoxService.ShowMessage(
                    "There are unsaved changes. Do you want to save before closing?",
                    "Unsaved Changes",
                    System.Windows.MessageBoxButton.YesNoCancel,
                    System.Windows.MessageBoxImage.Question);

                switch (result)
                {
                    case System.Windows.MessageBoxResult.Yes:
                        SaveSelectedStrategy();
                        return true;
                    
                    case System.Windows.MessageBoxResult.No:
                        if (MinMaxStrategyViewModelSelected.IsNew)
                        {
                            MinMaxStrategyModels.Remove(MinMaxStrategyViewModelSelected);
                        }
                        return true;
                    
                    case System.Windows.MessageBoxResult.Cancel:
                        return false;
                    
                    default:
                        return false;
                }
            }
            return true;
        }
        
        public void OnDestroy() { }

        /// <summary>
        /// Selects a strategy by name, ignoring case, through the setter, so the unsaved-changes
        /// prompt still applies. An empty name, a null collection or no match leaves the selection
        /// as it is.
        /// </summary>
        public void SetSelectedStrategyName(string selectedStrategyName)
        {
            if(string.IsNullOrEmpty(selectedStrategyName))
                return;
            var match = MinMaxStrategyModels?.FirstOrDefault(x => x.Name.Equals(selectedStrategyName, StringComparison.OrdinalIgnoreCase));
            if (match != null)
            {
                MinMaxStrategyViewModelSelected = match;
            }
        }
    }
}
