/*
 * Backs the auto-update options tab. LoadSettingsAsync reads three stored settings into bindable
 * properties. Afterwards, each user change is written back to ApplicationSettingsService at once
 * through the DevExpress POCO OnXChanged hooks. The loading flag from the base class stops those
 * hooks from writing while LoadSettingsAsync assigns the properties. LoadSettingsAsync must run
 * before the controls show stored values. The idle-delay dropdown is enabled only while updates
 * are on and approval is not required.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using AlveTro.Common.Enums;
using AlveTro.Models;
using AlveTro.Services.ConfigurationServices;
using Microsoft.Extensions.Logging;
using DevExpress.Mvvm.DataAnnotations;
using AlveTro.ViewModels.OptionViewModels.Base;
using AlveTro.Common.Services;

namespace AlveTro.ViewModels.OptionViewModels
{
    /// <summary>
    /// ViewModel for Auto Update settings.
    /// </summary>
    [POCOViewModel]
    public class AutoUpdateTabViewModel : OptionsTabViewModelBase, IOptionsTabSettings
    {
        private const string HelpUrl = "https://www.alvetro.example/documents/getting-started/auto-updates";
        /// <summary>
        /// This is the stored default when no delay is saved, and the fallback option. It must
        /// equal the Value of an entry in IdleDelayOptions, or the First call in LoadSettingsAsync
        /// throws.
        /// </summary>
        private const string DefaultDelay = "30Minutes";

        private readonly ILogger<AutoUpdateTabViewModel> logger;
        private readonly ApplicationSettingsService applicationSettingsService;

        public AutoUpdateTabViewModel(
            ILogger<AutoUpdateTabViewModel> logger,
            ApplicationSettingsService applicationSettingsService)
        {
            this.logger = logger;
            this.applicationSettingsService = applicationSettingsService;

            // List order is dropdown order. Only the Value strings are stored under
            // UpdateIdleDelay, and LoadSettingsAsync matches the stored string against them
            // exactly.
            IdleDelayOptions = new ObservableCollection<AutoUpdateDelayOption>
            {
                new AutoUpdateDelayOption { Label = "Never", Value = "Never" },
                new AutoUpdateDelayOption { Label = "1 Minute", Value = "1Minute" },
                new AutoUpdateDelayOption { Label = "5 Minutes", Value = "5Minutes" },
                new AutoUpdateDelayOption { Label = "30 Minutes", Value = DefaultDelay },
                new AutoUpdateDelayOption { Label = "1 Hour", Value = "1Hour" },
                new AutoUpdateDelayOption { Label = "Update on Shutdown", Value = "OnShutdown" }
            };
        }

        /// <summary>
        /// Gets or sets whether automatic updates are enabled.
        /// </summary>
        public virtual bool AutoUpdateEnabled { get; set; } = true;

        /// <summary>
        /// Gets or sets whether updates require admin approval in the Update Center.
        /// </summary>
        public virtual bool RequireApproval { get; set; }

        /// <summary>
        /// Gets whether the idle delay selector should be enabled.
        /// </summary>
        public virtual bool IsIdleDelayEnabled { get; set; } = true;

        /// <summary>
        /// Gets the delay options for the dropdown.
        /// </summary>
        public virtual ObservableCollection<AutoUpdateDelayOption> IdleDelayOptions { get; set; }

        /// <summary>
        /// Gets or sets the selected idle delay option.
        /// </summary>
        public virtual AutoUpdateDelayOption SelectedIdleDelay { get; set; }

        /// <summary>
        /// Recomputes the dropdown state even during load so it follows the loaded values. It
        /// persists only outside load, storing the bool's ToString text ("True" or "False").
        /// </summary>
        protected void OnAutoUpdateEnabledChanged()
        {
            RefreshIdleDelayEnabled();
            if (_isLoading) return;
            applicationSettingsService.SetValueAsync(ApplicationSettingKey.AutoUpdateEnabled, AutoUpdateEnabled.ToString());
        }

        /// <summary>
        /// Approval changes the dropdown state the same way as the enabled toggle, so both hooks
        /// refresh before persisting.
        /// </summary>
        protected void OnRequireApprovalChanged()
        {
            RefreshIdleDelayEnabled();
            if (_isLoading) return;
            applicationSettingsService.SetValueAsync(ApplicationSettingKey.RequireApproval, RequireApproval.ToString());
        }

        /// <summary>
        /// A null selection is never written, so clearing the selection leaves the stored delay
        /// unchanged.
        /// </summary>
        protected void OnSelectedIdleDelayChanged()
        {
            if (_isLoading || SelectedIdleDelay == null) return;
            applicationSettingsService.SetValueAsync(ApplicationSettingKey.UpdateIdleDelay, SelectedIdleDelay.Value);
        }

        /// <summary>
        /// For example, AutoUpdateEnabled true with RequireApproval true gives false. Only true
        /// with false enables the dropdown.
        /// </summary>
        private void RefreshIdleDelayEnabled()
        {
            // Disable idle dropdown when updates are disabled or require approval
            IsIdleDelayEnabled = AutoUpdateEnabled && !RequireApproval;
        }

        public void OpenHelp()
        {
            try
            {
                // UseShellExecute lets the operating system open the address with its default
                // handler instead of treating it as an executable.
                System.Diagnostics.Process.Start(new ProcessStartInfo(HelpUrl) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // A failure to open the page is only logged. The tab keeps working.
                logger.LogWarning(ex, "Failed to open auto-update help page");
            }
        }

        public async Task LoadSettingsAsync()
        {
            IsBusy = true;
            // The flag is set before the first assignment so the change hooks skip writing values
            // just read back from storage.
            _isLoading = true;
            try
            {
                AutoUpdateEnabled = await applicationSettingsService.GetValueAsync(ApplicationSettingKey.AutoUpdateEnabled, true);
                RequireApproval = await applicationSettingsService.GetValueAsync(ApplicationSettingKey.RequireApproval, false);
                var savedDelay = await applicationSettingsService.GetValueAsync(ApplicationSettingKey.UpdateIdleDelay, DefaultDelay);

                // For example, a saved "1Hour" selects the "1 Hour" option. A saved value matching
                // no option, such as "2Hours", falls back to the "30 Minutes" option.
                SelectedIdleDelay = IdleDelayOptions.FirstOrDefault(o => o.Value == savedDelay)
                                    ?? IdleDelayOptions.First(o => o.Value == DefaultDelay);

                // Recomputed here as well, so the result does not depend on whether a change hook
                // fired for the loaded values.
                RefreshIdleDelayEnabled();
                logger.LogDebug("Auto Update settings loaded");
            }
            catch (Exception ex)
            {
                // After an error, settings read before it keep their loaded values, and the others
                // keep their previous values.
                logger.LogError(ex, "Error loading Auto Update settings");
            }
            finally
            {
                // Cleared even after an error, so later user edits are persisted.
                _isLoading = false;
                IsBusy = false;
            }
        }

        /// <summary>
        /// Nothing to save here, since each change was already written by its hook.
        /// </summary>
        public Task SaveSettingsAsync() => Task.CompletedTask;
    }
}
