using AlveTro.Common.Models;
using AlveTro.ViewModels;
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using AlveTro.Models;

namespace AlveTro.Services
{
    /// <summary>
    /// Holds the single active strategy and its steps. It must be disposed to release what it
    /// holds.
    /// </summary>
    public interface IPricingStrategyService : INotifyPropertyChanged, IDisposable
    {
        // Events for UI to respond to
        event EventHandler<string>? ActiveStrategyChanging;    // Before change
        event EventHandler<string>? ActiveStrategyChanged;     // After change
        event EventHandler? StepsChanged;                      // When steps are added/removed/reordered
        event EventHandler? RefreshDisplayNeeded;              // When display should be refreshed
        event EventHandler? StrategyListChanged;               // When available strategies list changes (for header/list sync)

        // Properties
        bool HasUnsavedChanges { get; }

        // Strategy-level operations
        Task SetActiveStrategyAsync(string strategyName);
        /// <summary>
        /// updateUI is false by default, so a plain revert does not refresh the display.
        /// </summary>
        Task RevertCurrentStrategyChangesAsync(bool updateUI = false);
        Task CreateStrategyAsync(string strategyName);
        Task<bool> StrategyExistsAsync(string strategyName);
        /// <summary>
        /// Adds an existing strategy to the list without creating a new one.
        /// </summary>
        Task RegisterInstalledStrategyAsync(string strategyName);
        Task CopyStrategyAsync(string sourceStrategy, string targetStrategy);
        Task DeleteStrategyAsync(string strategyName);
        Task RenameStrategyAsync(string oldName, string newName);
        Task ReloadCurrentStrategyAsync();

        // Post-DB-change support: reset lazy-init state so next access rebuilds from the
        // newly-active database. Clears the lightweight line cache, resets the initialized flag,
        // clears CurrentStrategySteps on the UI thread so stale rows aren't shown, and fires
        // ActiveStrategyChanged/StepsChanged/StrategyListChanged so no subscriber keeps a
        // dangling reference to a cleared ObservableCollection.
        void ResetForDatabaseChange();

        // Step reordering
        Task MoveStepDownAsync(StrategyStepDisplayModel displayModel, int positions);
        Task MoveStepToBottomAsync(StrategyStepDisplayModel displayModel);
        Task MoveStepToPositionAsync(StrategyStepDisplayModel displayModel, int targetPosition);
        Task MoveStepToTopAsync(StrategyStepDisplayModel displayModel);
        Task MoveStepUpAsync(StrategyStepDisplayModel displayModel, int positions);

        // Synchronous in-memory reorder only (the StrategyInfoWindow's own SaveChanges path
        // handles the DB side)
        void MoveStepDirect(int fromIndex, int toIndex);
        /// <summary>
        /// Replaces the whole step order at once, in the order of the given list.
        /// </summary>
        void ReplaceStepOrder(System.Collections.Generic.List<StrategyStepModel> orderedModels);

        // Rounding-scheme assignment (vendor convenience)
        void SetRoundingForActiveSteps(string roundingSchemeName);

        // Current strategy data access (only current strategy is loaded)
        ObservableCollection<StrategyStepDisplayModel> CurrentStrategySteps { get; }

        // Initialization status (for UI to check if ready)
        bool IsInitialized { get; }
        /// <summary>
        /// Starts loading without waiting. Use EnsureInitializedAsync before reading any steps.
        /// </summary>
        void StartBackgroundInitialization();
        Task EnsureInitializedAsync();
        string ActiveStrategyName { get; }
        ObservableCollection<string> AvailableStrategies { get; }

        // Step management
        StrategyStepModel GetStepModelByName(string name);
        StrategyStepViewModel CreateViewModelForStep(StrategyStepModel model);
        /// <summary>
        /// showSplash is true by default, so a quiet reload has to pass false.
        /// </summary>
        Task ReloadStrategyStepByNameAsync(string stepName, bool showSplash = true);
        Task DeleteStepAsync(StrategyStepDisplayModel displayModel);

        // Save operations
        Task SaveCurrentStrategyAsync();
        /// <summary>
        /// showSplashOnReload is true by default. The Result reports the outcome instead of a bare
        /// bool.
        /// </summary>
        Task<Result<SaveStrategyResult>> SaveOrUpdateStrategyToActiveStrategyAsync(string savedSelectionName, string ruleText, bool showSplashOnReload = true);

		// Bulk actions for current strategy
		void ActivateDeactivateAllSteps(bool activate);
        int GetActiveStepCount();
        int GetTotalSkuCount();
        /// <summary>
        /// A null strategy name is the default for both counts, so a count can be taken without
        /// naming a strategy.
        /// </summary>
        Task<int> GetSkuExceptionCountAsync(string strategyName = null);
        Task<int> GetCustomGroupCountAsync(string strategyName = null);

        // Historical prices via snapshot tables — explicit user-initiated deletion for older dates
        Task DeleteSnapshotMarginDataAsync(List<(string StrategyName, string StepName)> deletions);
	}
}
