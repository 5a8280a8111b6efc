using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using AlveTro.Services;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using DevExpress.Data.Mask;
using Microsoft.Data.SqlClient;

namespace AlveTro.ViewModels
{
    /// <summary>
    /// ViewModel for the pricing strategy selection combobox control.
    /// Allows users to select and switch between global and local store-specific pricing strategies.
    /// Integrates with PricingStrategyService for strategy management.
    /// </summary>
    [POCOViewModel]
    public class PricingStrategySelectionComboBoxEditControlViewModel : ViewModelBase
    {
        private readonly ILogger<PricingStrategySelectionComboBoxEditControlViewModel> _logger;
        private readonly IPricingStrategyService _pricingStrategyService;
        /// <summary>
        /// Set while the index is updated from a service event, so the resulting index change does
        /// not ask the service to switch again.
        /// </summary>
        private bool _suppressIndexChanged;
        private int _strategyListSelectedIndex = -1;

        public PricingStrategySelectionComboBoxEditControlViewModel(
            ILogger<PricingStrategySelectionComboBoxEditControlViewModel> logger,
            IPricingStrategyService pricingStrategyService)
        {
            _logger = logger;
            _pricingStrategyService = pricingStrategyService;

            // Subscribe to strategy change events to keep UI in sync
            _pricingStrategyService.ActiveStrategyChanged += OnActiveStrategyChanged;
            // Handlers stay attached for the life of the service; nothing here detaches them.
            _pricingStrategyService.StrategyListChanged += OnStrategyListChanged;

            // Initialize the selected index based on current strategy
            UpdateStrategySelectionIndex();
        }

        /// <summary>
        /// Name of the currently active pricing strategy
        /// </summary>
        public string CurrentStrategyName => _pricingStrategyService.ActiveStrategyName;

        /// <summary>
        /// Handle strategy changed events from the service
        /// </summary>
        private void OnActiveStrategyChanged(object sender, string newStrategy)
        {
            _logger.LogInformation("ActiveStrategyChanged event fired: {NewStrategy}", newStrategy);
            // Suppress index-change handling so the service is not asked to switch again
            _suppressIndexChanged = true;
            try
            {
                UpdateStrategySelectionIndex();
                RaisePropertiesChanged(nameof(CurrentStrategyName));
            }
            finally
            {
                _suppressIndexChanged = false;
            }
        }

        /// <summary>
        /// Indicates whether a strategy change operation is in progress
        /// </summary>
        public virtual bool IsChangingStrategy { get; set; }

        /// <summary>
        /// List of available pricing strategies (local + global).
        /// </summary>
        public virtual ObservableCollection<string> StrategyList => _pricingStrategyService.AvailableStrategies;

        /// <summary>
        /// Currently selected index in the StrategyList combobox
        /// </summary>
        public virtual int StrategyListSelectedIndex
        {
            get => _strategyListSelectedIndex;
            // SetProperty raises change notification only when the value actually differs.
            set => SetProperty(ref _strategyListSelectedIndex, value, nameof(StrategyListSelectedIndex));
        }

        /// <summary>
        /// Handle strategy list changed events from the service
        /// </summary>
        private void OnStrategyListChanged(object sender, EventArgs e)
        {
            UpdateStrategySelectionIndex();
            RaisePropertyChanged(nameof(StrategyList));
            RaisePropertiesChanged(nameof(CurrentStrategyName));
        }

        /// <summary>
        /// Updates the StrategyListSelectedIndex based on current strategy
        /// </summary>
        private void UpdateStrategySelectionIndex()
        {
            // Guards calls that arrive before the fields are assigned.
            if (_logger == null || _pricingStrategyService == null)
                return;

            _logger.LogInformation("UpdateStrategySelectionIndex called. CurrentStrategyName: '{CurrentStrategyName}', StrategyList count: {StrategyListCount}",
                CurrentStrategyName, StrategyList?.Count ?? 0);

            // When the active strategy is empty or missing from the list, the previous index is
            // kept rather than reset to -1.
            if (!string.IsNullOrEmpty(CurrentStrategyName) && StrategyList?.Contains(CurrentStrategyName) == true)
            {
                var newIndex = StrategyList.IndexOf(CurrentStrategyName);
                _logger.LogInformation("Setting StrategyListSelectedIndex to {NewIndex}", newIndex);
                if (_strategyListSelectedIndex != newIndex)
                {
                    // The backing field is written directly, so the SetProperty path of the setter
                    // is bypassed.
                    _strategyListSelectedIndex = newIndex;
                    RaisePropertyChanged(nameof(StrategyListSelectedIndex));
                }
            }
            else
            {
                _logger.LogInformation("Cannot set index - strategy not found or list empty");
            }
        }

        /// <summary>
        /// Handles index changes on the StrategyList combobox.
        /// </summary>
        public async Task StrategyListSelectedIndexChangedAsync()
        {
            if (_suppressIndexChanged)
                return;
            if (_pricingStrategyService == null)
            {
                _logger?.LogError("PricingStrategyService is null in StrategyListSelectedIndexChangedAsync");
                return;
            }

            if (StrategyList == null)
            {
                _logger?.LogWarning("StrategyList is null in StrategyListSelectedIndexChangedAsync");
                return;
            }

            // Guards against -1 (no selection) and an index left over from a list that has since
            // shrunk.
            if (StrategyListSelectedIndex < 0 || StrategyListSelectedIndex >= StrategyList.Count)
            {
                _logger?.LogWarning("Invalid StrategyListSelectedIndex: {StrategyListSelectedIndex}", StrategyListSelectedIndex);
                return;
            }

            IsChangingStrategy = true;
            try
            {
                var newStrategy = StrategyList[StrategyListSelectedIndex];
                // A failed switch is only logged; the combobox index is not rolled back.
                await _pricingStrategyService.SetActiveStrategyAsync(newStrategy);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error switching to strategy at index {Index}", StrategyListSelectedIndex);
            }
            finally
            {
                IsChangingStrategy = false;
            }
        }
    }
}
