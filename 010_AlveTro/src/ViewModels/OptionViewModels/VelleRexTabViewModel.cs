/*
 * Backs a tab with one customer-specific toggle, ConvertSyviNiaSkus. LoadSettingsAsync reads it
 * from ApplicationSettingsService, defaulting to false. After that, OnConvertSyviNiaSkusChanged
 * writes each user change back at once. The base-class loading flag keeps the hook from writing
 * the value being loaded.
 */
using AlveTro.Common.Enums;
using AlveTro.Services.ConfigurationServices;
using Microsoft.Extensions.Logging;
using AlveTro.ViewModels.OptionViewModels.Base;
using DevExpress.Mvvm.DataAnnotations;
using AlveTro.Common.Services;

namespace AlveTro.ViewModels.OptionViewModels
{
    /// <summary>
    /// ViewModel for VelleRex customer-specific settings.
    /// </summary>
    [POCOViewModel]
    public class VelleRexTabViewModel : OptionsTabViewModelBase, IOptionsTabSettings
    {
        private readonly ILogger<VelleRexTabViewModel> logger;
        private readonly ApplicationSettingsService applicationSettingsService;

        public VelleRexTabViewModel(
            ILogger<VelleRexTabViewModel> logger,
            ApplicationSettingsService applicationSettingsService)
        {
            this.logger = logger;
            this.applicationSettingsService = applicationSettingsService;
        }

        /// <summary>
        /// Gets or sets whether ACD-* SKU bundles should be split into component products.
        /// </summary>
        public virtual bool ConvertSyviNiaSkus { get; set; } = false;

        /// <summary>
        /// DevExpress POCO calls this after the property changes. It stores the bool's ToString
        /// text.
        /// </summary>
        protected void OnConvertSyviNiaSkusChanged()
        {
            if (_isLoading) return;
            applicationSettingsService.SetValueAsync(ApplicationSettingKey.ConvertSyviNiaSkus, ConvertSyviNiaSkus.ToString());
        }

        public async Task LoadSettingsAsync()
        {
            IsBusy = true;
            // Set before the assignment below so its change hook skips the write.
            _isLoading = true;
            try
            {
                ConvertSyviNiaSkus = await applicationSettingsService.GetValueAsync(ApplicationSettingKey.ConvertSyviNiaSkus, false);
                logger.LogDebug("VelleRex settings loaded");
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error loading VelleRex settings");
            }
            finally
            {
                // Cleared in finally, so later toggles persist even if loading failed.
                _isLoading = false;
                IsBusy = false;
            }
        }

        /// <summary>
        /// No-op, because the hook has already saved each change.
        /// </summary>
        public Task SaveSettingsAsync() => Task.CompletedTask;
    }
}
