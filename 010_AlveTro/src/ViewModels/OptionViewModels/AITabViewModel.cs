using AlveTro.Common.Enums;
using AlveTro.Services.ConfigurationServices;
using Microsoft.Extensions.Logging;
using DevExpress.Mvvm.DataAnnotations;
using AlveTro.ViewModels.OptionViewModels.Base;
using AlveTro.Common.Services;

namespace AlveTro.ViewModels.OptionViewModels
{
    /// <summary>
    /// ViewModel for AI Services settings with a user-facing toggle to enable or disable AI features.
    /// </summary>
    [POCOViewModel]
    public class AITabViewModel : OptionsTabViewModelBase, IOptionsTabSettings
    {
        private readonly ILogger<AITabViewModel> logger;
        private readonly ApplicationSettingsService applicationSettingsService;

        public AITabViewModel(
            ILogger<AITabViewModel> logger,
            ApplicationSettingsService applicationSettingsService)
        {
            this.logger = logger;
            this.applicationSettingsService = applicationSettingsService;
        }

        /// <summary>
        /// Gets or sets whether AI features are enabled.
        /// </summary>
        public virtual bool IsFeatureEnabled { get; set; }

        /// <summary>
        /// Gets or sets the usage summary text displayed in the options panel.
        /// </summary>
        public virtual string UsageSummaryText { get; set; } = "Token usage and your free monthly allowance will appear here once AI services are in use.";

        /// <summary>
        /// Persists the toggle and then updates the in-memory state.
        /// </summary>
        public async Task SetFeatureEnabledAsync(bool enabled)
        {
            // The setting is written before the property changes, so if the write throws the
            // toggle keeps its old state.
            await applicationSettingsService.SetValueAsync(ApplicationSettingKey.AiServicesEnabled, enabled);
            IsFeatureEnabled = enabled;
        }

        public async Task LoadSettingsAsync()
        {
            _isLoading = true;
            IsBusy = true;
            try
            {
                // AI features stay off until a value has been stored.
                IsFeatureEnabled = await applicationSettingsService.GetValueAsync(ApplicationSettingKey.AiServicesEnabled, false);
                // A freshly loaded state is treated as unchanged.
                IsDirty = false;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error loading AI services settings");
            }
            finally
            {
                _isLoading = false;
                IsBusy = false;
            }
        }

        /// <summary>
        /// Changes are persisted by SetFeatureEnabledAsync, so there is nothing left to save here.
        /// </summary>
        public Task SaveSettingsAsync() => Task.CompletedTask;
    }
}
