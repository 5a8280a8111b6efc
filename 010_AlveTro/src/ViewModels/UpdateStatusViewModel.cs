/*
 * A dialog for the manual-update snooze setting. LoadCurrentSnooze reads the stored choice into
 * SelectedSnoozeInterval, the user picks one of SnoozeOptions, and Close saves that choice with a
 * timestamp before closing the window. Both settings steps do nothing when
 * ApplicationSettingsService is unset.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using AlveTro.Common.Enums;
using AlveTro.Common.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace AlveTro.ViewModels
{
    /// <summary>
    /// Value is what gets stored in settings; DisplayName is the label the user sees.
    /// </summary>
    public record SnoozeOption(string Value, string DisplayName);

    [POCOViewModel]
    public class UpdateStatusViewModel : ViewModelBase, IDocumentContent
    {
        public virtual string StatusMessage { get; set; }

        public virtual string SelectedSnoozeInterval { get; set; }

        public List<SnoozeOption> SnoozeOptions { get; } = new()
        {
            new SnoozeOption("None", "Never"),
            new SnoozeOption("1Hour", "1 Hour"),
            new SnoozeOption("1Day", "1 Day"),
            new SnoozeOption("1Week", "1 Week")
        };

        public IApplicationSettingsService? ApplicationSettingsService { get; set; }

        protected ICurrentWindowService CurrentWindowService => this.GetService<ICurrentWindowService>();

        public void LoadCurrentSnooze()
        {
            if (ApplicationSettingsService == null) return;

            string savedSnooze = ApplicationSettingsService.GetValue<string>(ApplicationSettingKey.ManualUpdateSnoozeUntil, "None");
            // An empty stored value is treated as "None", so the selection always matches an
            // option.
            SelectedSnoozeInterval = string.IsNullOrEmpty(savedSnooze) ? "None" : savedSnooze;
        }

        public void Close()
        {
            // Saving happens only through this method; closing the window any other way runs the
            // empty OnClose and saves nothing.
            SaveSnoozeInterval();
            CurrentWindowService?.Close();
        }

        private void SaveSnoozeInterval()
        {
            if (ApplicationSettingsService == null) return;

            ApplicationSettingsService.SetValue(ApplicationSettingKey.ManualUpdateSnoozeUntil, SelectedSnoozeInterval);
            // The "o" format writes a round-trip ISO 8601 timestamp of local time when the prompt
            // was last shown.
            ApplicationSettingsService.SetValue(ApplicationSettingKey.ManualUpdatePromptLastShown, DateTime.Now.ToString("o"));
        }

        public IDocumentOwner? DocumentOwner { get; set; }

        public object? Title => "AlveTro Update";

        public void OnClose(CancelEventArgs e) { }

        public void OnDestroy() { }
    }
}
