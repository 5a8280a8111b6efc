using AlveTro.ViewModels.OptionViewModels.Base;
using AlveTro.Common.Enums;
using AlveTro.Common.Services;
using AlveTro.Common.Models.DRAVEZA;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DTO;
using AlveTro.Services.ConfigurationServices;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using Microsoft.Extensions.Logging;
using AlveTro.Services;
using System.Collections.ObjectModel;
using System.Windows;
namespace AlveTro.ViewModels.OptionViewModels;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

/// <summary>
/// View model for TorlaTec settings tab.
/// Manages mailbox selection, credentials, and connection testing.
/// </summary>
[POCOViewModel]
public class TorlaTecTabViewModel : OptionsTabViewModelBase, IOptionsTabSettings
{
    #region Fields

    private ILogger<TorlaTecTabViewModel> logger;
    private IGlobalFileConfigService configuration;
    private ApplicationSettingsService applicationSettingsService;
    private IDIBMailboxService dravezaMailboxService;
    private IPosCredentialService posCredentialService;
    private IPosConnectionRestoreCoordinator restoreCoordinator;
    private readonly Dictionary<string, (string Username, string Password)> mailboxKeeper;
    private string _displayedMailbox;

    public TorlaTecTabViewModel(
        ILogger<TorlaTecTabViewModel> logger,
        IGlobalFileConfigService configuration,
        ApplicationSettingsService applicationSettingsService,
        IDIBMailboxService dravezaMailboxService,
        IPosCredentialService posCredentialService,
        IPosConnectionRestoreCoordinator restoreCoordinator)
    {
        this.logger = logger;
        this.configuration = configuration;
        this.applicationSettingsService = applicationSettingsService;
        this.dravezaMailboxService = dravezaMailboxService;
        this.posCredentialService = posCredentialService;
        this.restoreCoordinator = restoreCoordinator;
        mailboxKeeper = new Dictionary<string, (string Username, string Password)>();
    }

    #endregion

    #region Restore from Cloud

    /// <summary>
    /// Indicates whether a cloud restore is currently possible (not while a mailbox test is running).
    /// </summary>
    public bool CanRestoreFromCloud()
    {
        return !IsTestingMailbox;
    }

    /// <summary>
    /// Restores the most recently connected TorlaTec mailbox credentials saved in the cloud and
    /// applies them to the form. The mailbox number, host, username, password and Cost Code are all
    /// repopulated; the operator still needs to run Validate Mailbox to confirm the connection.
    /// </summary>
    [Command]
    public async Task RestoreFromCloud()
    {
        // A null secret means no credential was fetched, and the form is left untouched.
        var secret = await restoreCoordinator.PickAndFetchAsync("TorlaTec");
        if (secret is null) return;

        // While _isLoading is set, the change handlers return early, so each field assignment
        // below does not persist on its own or swap credentials through OnSelectedMailboxChanged.
        _isLoading = true;
        try
        {
            // The mailbox number is stored in DatabaseName so we can pick the right dropdown selection.
            if (!string.IsNullOrEmpty(secret.DatabaseName) && MailboxNumbers.Contains(secret.DatabaseName))
            {
                // A stored mailbox that is not in the current list, for example "MailBox 3" when
                // the store count is 2, is ignored and the current selection stays.
                SelectedMailbox = secret.DatabaseName;
            }

            // A missing server name keeps the host already shown instead of blanking it.
            MailboxHost = secret.ServerName ?? MailboxHost;
            MailboxUsername = secret.Username;
            MailboxPassword = secret.Password;

            // The cost code is only replaced when the cloud record has one, so an older record
            // without it leaves the current code in place.
            var costCode = PosCredentialDescriptor.GetExtra(secret.ExtrasJson, "CostCode");
            if (!string.IsNullOrEmpty(costCode))
            {
                CostCode = costCode;
            }
        }
        finally
        {
            // This sits in finally so a failed assignment can't leave the handlers switched off
            // for good.
            _isLoading = false;
        }

        // Because the handlers were suppressed, the restored username and password must be cached
        // and written out explicitly here.
        SaveCurrentMailboxToCache();
        await PersistCurrentMailboxAsync();

        // Host and cost code are saved directly, since OnMailboxHostChanged and OnCostCodeChanged
        // did not run during the restore.
        await applicationSettingsService
            .SetValueAsync(ApplicationSettingKey.DravezaSftpServer, MailboxHost ?? "ftp.edi.torlateccorp.com");
        await applicationSettingsService
            .SetValueAsync(ApplicationSettingKey.DravezaCostCode, CostCode ?? "BLACKHORSE");

        logger.LogInformation("Restored TorlaTec mailbox connection from cloud (Id={Id})", secret.Id);

        MessageBox.Show(
            "Mailbox connection restored from the cloud. Use Validate Mailbox to verify.",
            "Restore Connection",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    #endregion

    #region Properties

    /// <summary>
    /// Collection of available mailboxes. Count determined by StoreCount setting.
    /// </summary>
    public virtual ObservableCollection<string> MailboxNumbers { get; set; }

    /// <summary>
    /// Selected mailbox key ("MailBox 1", "MailBox 2", etc.).
    /// </summary>
    public virtual string SelectedMailbox { get; set; }

    /// <summary>
    /// Mailbox username.
    /// </summary>
    public virtual string MailboxUsername { get; set; }

    /// <summary>
    /// Mailbox password.
    /// </summary>
    public virtual string MailboxPassword { get; set; }

    /// <summary>
    /// Mailbox FTP host.
    /// </summary>
    public virtual string MailboxHost { get; set; }

    /// <summary>
    /// Cost code (10 characters).
    /// </summary>
    public virtual string CostCode { get; set; }

    /// <summary>
    /// Available cost types.
    /// </summary>
    public virtual List<string> CostTypes { get; }

    /// <summary>
    /// Selected cost type.
    /// </summary>
    public virtual string SelectedCostType { get; set; }

    /// <summary>
    /// Whether to ask for mailbox selection each time.
    /// </summary>
    public virtual bool AskMailbox { get; set; }

    /// <summary>
    /// Whether mailbox upload is enabled.
    /// </summary>
    public virtual bool EnableMailbox { get; set; }

    /// <summary>
    /// Cost code validation error message.
    /// </summary>
    public virtual string CostCodeError { get; set; }

    /// <summary>
    /// Whether testing is in progress.
    /// </summary>
    public virtual bool IsTestingMailbox { get; set; }

    /// <summary>
    /// Called when mailbox username changes.
    /// </summary>
    protected void OnMailboxUsernameChanged()
    {
        // During load or restore the fields are set in bulk, and persisting each one would write
        // half-updated credentials.
        if (_isLoading) return;
        SaveCurrentMailboxToCache();
        // This is not awaited, so the write runs in the background and any failure is not seen
        // here.
        PersistCurrentMailboxAsync();
    }

    /// <summary>
    /// Called when mailbox password changes.
    /// </summary>
    protected void OnMailboxPasswordChanged()
    {
        if (_isLoading) return;
        SaveCurrentMailboxToCache();
        PersistCurrentMailboxAsync();
    }

    /// <summary>
    /// Called when mailbox host changes.
    /// </summary>
    protected void OnMailboxHostChanged()
    {
        if (_isLoading) return;
        // The null fallback matches the default host used by LoadSettingsAsync.
        applicationSettingsService.SetValueAsync(
            ApplicationSettingKey.DravezaSftpServer,
            MailboxHost ?? "ftp.edi.torlateccorp.com").ConfigureAwait(false);
    }

    /// <summary>
    /// Called when cost code changes.
    /// </summary>
    protected void OnCostCodeChanged()
    {
        if (_isLoading) return;
        // Validation only sets CostCodeError for the UI; the value is saved even when it fails the
        // check.
        ValidateCostCode();
        applicationSettingsService.SetValueAsync(
            ApplicationSettingKey.DravezaCostCode,
            CostCode ?? "BLACKHORSE").ConfigureAwait(false);
    }

    /// <summary>
    /// Called when selected cost type changes.
    /// </summary>
    protected void OnSelectedCostTypeChanged()
    {
        if (_isLoading) return;
        applicationSettingsService.SetValueAsync(
            ApplicationSettingKey.DravezaCostType,
            SelectedCostType ?? "Vision").ConfigureAwait(false);
    }

    /// <summary>
    /// Called when AskMailbox toggle changes.
    /// </summary>
    protected void OnAskMailboxChanged()
    {
        if (_isLoading) return;
        applicationSettingsService.SetValueAsync(
            ApplicationSettingKey.DravezaAskMailbox,
            AskMailbox.ToString()).ConfigureAwait(false);
    }

    /// <summary>
    /// Called when EnableMailbox toggle changes.
    /// </summary>
    protected void OnEnableMailboxChanged()
    {
        if (_isLoading) return;
        applicationSettingsService.SetValueAsync(
            ApplicationSettingKey.DravezaEnableUpload,
            EnableMailbox.ToString()).ConfigureAwait(false);
    }

    /// <summary>
    /// Persists the currently edited mailbox credentials to the global file configuration.
    /// </summary>
    private async Task PersistCurrentMailboxAsync()
    {
        // With no mailbox selected there is no key to write under.
        if (string.IsNullOrEmpty(SelectedMailbox)) return;

        if (mailboxKeeper.TryGetValue(SelectedMailbox, out var credentials))
        {
            // The stored form is "username|password". Loading splits at the first '|' only, so a
            // '|' inside the username would move part of it into the password.
            string serialized = $"{credentials.Username}|{credentials.Password}";
            await configuration.SetValueAsync(
                "SETTINGS",
                "MAILBOXES",
                SelectedMailbox,
                serialized);
        }
    }

    #endregion

    #region IOptionsTabSettings Implementation

    /// <summary>
    /// Loads TorlaTec settings.
    /// </summary>
    public async Task LoadSettingsAsync()
    {
        // _isLoading stops the change handlers from writing the values being read back in.
        IsBusy = true;
        _isLoading = true;

        try
        {
            // The store count decides how many mailbox slots exist. With 3 stores the keys are
            // "MailBox 1" to "MailBox 3". A count of 0 or less produces none.
            var storeCount = applicationSettingsService.GetValue<int>(
                ApplicationSettingKey.DatabaseCount, 1);
            // The store number is zero-padded to four characters, so "12" becomes "0012", and it
            // is used as the default username.
            var defaultStoreNum = (applicationSettingsService.StoreNumber ?? "0001")
                .PadLeft(4, '0');

            MailboxNumbers = new ObservableCollection<string>();
            // The cache is rebuilt from storage on every load, so slots above a reduced store
            // count are dropped.
            mailboxKeeper.Clear();

            // One mailbox per store.
            for (var index = 1; index <= storeCount; index++)
            {
                var key = $"MailBox {index}";
                MailboxNumbers.Add(key);

                var serialized = await configuration.GetValueAsync<string>(
                    "SETTINGS",
                    "MAILBOXES",
                    key, string.Empty);

                // A value without '|' is treated as unset and replaced with the defaults rather
                // than parsed.
                if (!string.IsNullOrEmpty(serialized) && serialized.Contains('|'))
                {
                    var parts = serialized.Split('|', 2);
                    mailboxKeeper[key] = (parts[0], parts[1]);
                }
                else
                {
                    // These defaults live in the cache only; they are not written back to storage
                    // until something persists that mailbox.
                    mailboxKeeper[key] = (defaultStoreNum, "pwd");
                }
            }

            // Select first mailbox and load credentials
            if (MailboxNumbers.Count > 0)
            {
                // _isLoading is still true, so OnSelectedMailboxChanged returns early and the
                // credentials are loaded explicitly on the next line.
                SelectedMailbox = MailboxNumbers[0];
                LoadMailboxCredentials(SelectedMailbox);
            }

            // Load settings
            var host = await applicationSettingsService.GetValueAsync(
                ApplicationSettingKey.DravezaSftpServer, "ftp.edi.torlateccorp.com");
            MailboxHost = host;
            // A blank host or the "Moved to SQL" marker falls back to the default host.
            if (string.IsNullOrEmpty(MailboxHost) || MailboxHost == "Moved to SQL")
            {
                MailboxHost = "ftp.edi.torlateccorp.com";
            }

            host = await applicationSettingsService.GetValueAsync(
                ApplicationSettingKey.DravezaCostCode, "BLACKHORSE");
            CostCode = host;

            var dravezaCostType = await applicationSettingsService.GetValueAsync(
                ApplicationSettingKey.DravezaCostType, "Vision");
            // An unknown stored cost type falls back to the first entry in CostTypes.
            SelectedCostType = CostTypes.Contains(dravezaCostType) ? dravezaCostType : CostTypes[0];

            AskMailbox = await applicationSettingsService.GetValueAsync(
                ApplicationSettingKey.DravezaAskMailbox, false);

            // The point-of-sale system's default is used only when no upload setting has been
            // stored.
            var enableMailbox = applicationSettingsService.PointOfSaleSystem.DefaultUploadsToDRAVEZAMailBox;
            EnableMailbox = await applicationSettingsService.GetValueAsync(
                ApplicationSettingKey.DravezaEnableUpload, enableMailbox);

            logger.LogDebug("TorlaTec settings loaded");
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed, so a failed load can leave the form partly filled.
            logger.LogError(ex, "Error loading TorlaTec settings");
        }
        finally
        {
            // Reset in finally so the handlers come back on even after an error.
            _isLoading = false;
            IsBusy = false;
        }
    }

    /// <summary>
    /// Saves TorlaTec settings.
    /// </summary>
    public Task SaveSettingsAsync()
    {
        // Each field is written when it changes, so there is nothing left to save here.
        return Task.CompletedTask;
    }

    #endregion

    #region Helper Methods

    /// <summary>
    /// Called when mailbox selection changes.
    /// </summary>
    public void OnSelectedMailboxChanged()
    {
        if (_isLoading) return;

        // Save current mailbox credentials to the cache and to storage.
        var outgoing = _displayedMailbox;
        // This writes the outgoing mailbox before the selection changes the fields; the write is
        // started but not awaited.
        if (!string.IsNullOrEmpty(outgoing))
        {
            var outgoingCredentials = (Username: MailboxUsername ?? string.Empty, Password: MailboxPassword ?? string.Empty);
            mailboxKeeper[outgoing] = outgoingCredentials;
            _ = configuration.SetValueAsync("SETTINGS", "MAILBOXES", outgoing, $"{outgoingCredentials.Username}|{outgoingCredentials.Password}");
        }

        // Load new mailbox credentials
        _isLoading = true;
        LoadMailboxCredentials(SelectedMailbox);
        _isLoading = false;
    }

    /// <summary>
    /// Saves current mailbox credentials to cache.
    /// </summary>
    private void SaveCurrentMailboxToCache()
    {
        if (!string.IsNullOrEmpty(SelectedMailbox))
        {
            // Nulls become empty strings so the "user|pass" form never has the text "null" in it.
            mailboxKeeper[SelectedMailbox] = (
                MailboxUsername ?? string.Empty,
                MailboxPassword ?? string.Empty);
            _displayedMailbox = SelectedMailbox;
        }
    }

    /// <summary>
    /// Loads credentials for specified mailbox.
    /// </summary>
    private void LoadMailboxCredentials(string mailboxKey)
    {
        // An unknown key leaves the current username and password on screen.
        if (mailboxKey != null && mailboxKeeper.TryGetValue(mailboxKey, out var credentials))
        {
            MailboxUsername = credentials.Username;
            MailboxPassword = credentials.Password;
            _displayedMailbox = mailboxKey;
        }
    }

    /// <summary>
    /// Validates cost code (must be 10 chars, no duplicates).
    /// </summary>
    private bool ValidateCostCode()
    {
        var code = CostCode ?? string.Empty;

        if (code.Length != 10)
        {
            CostCodeError = "Cost code must be exactly 10 characters";
            return false;
        }

        // Ten distinct characters means no letter repeats. For example, "ABCDEFGHIJ" passes, while
        // "AABCDEFGHI" has only 9 distinct characters and fails.
        if (code.Distinct().Count() != 10)
        {
            CostCodeError = "Cost code must not contain duplicate characters";
            return false;
        }

        CostCodeError = null;
        return true;
    }

    /// <summary>
    /// Indicates whether a connection test is currently possible.
    /// </summary>
    public bool CanTestMailboxConnection()
    {
        return !IsTestingMailbox;
    }

    /// <summary>
    /// Tests connection to all configured mailboxes.
    /// </summary>
    [Command]
    public async Task TestMailboxConnection()
    {
        try
        {
            IsTestingMailbox = true;

            // This caches the fields on screen before the mailboxes are fetched from the service.
            SaveCurrentMailboxToCache();

            // Get all configured mailboxes
            var connections = await dravezaMailboxService.GetDRAVEZAMailboxesAsync();
            if (connections == null || connections.Count == 0)
            {
                MessageBox.Show(
                    "No mailboxes found. Please verify mailbox settings.",
                    "Validate Mailbox",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            var result = new System.Text.StringBuilder();
            var icon = MessageBoxImage.Information;
            int successCount = 0;

            foreach (var connection in connections)
            {
                // Each mailbox is tested one after another, with no splash progress callbacks.
                var validationResult = await dravezaMailboxService.ValidateMailboxConnectionAsync(
                    connection.UserName,
                    connection.Password,
                    connection.Host,
                    connection.Port,
                    SetSplashScreenState: null,
                    SetSplashScreenProgress: null);

                if (validationResult.IsSuccess)
                {
                    successCount++;

                    // Report the working credentials so they can be restored later.
                    _ = posCredentialService.ReportConnectionAsync(
                        PosCredentialDescriptor.ForTorlaTecMailbox(
                            host: connection.Host,
                            mailboxNumber: connection.MailboxName,
                            username: connection.UserName,
                            password: connection.Password,
                            costCode: CostCode));
                }

                var status = validationResult.IsSuccess ? "Valid" : "INVALID";
                result.AppendLine($"Mailbox {connection.MailboxName} Connection is {status}");
            }

            // Determine message type based on results
            if (successCount == 0)
            {
                icon = MessageBoxImage.Error;
            }
            else if (successCount < connections.Count)
            {
                icon = MessageBoxImage.Warning;
            }

            MessageBox.Show(result.ToString(), "Validate Mailbox", MessageBoxButton.OK, icon);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error testing mailbox connection");
            MessageBox.Show(
                $"Error testing connection: {ex.Message}",
                "Validate Mailbox",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            // Cleared in finally so the Can* guards enable the test and restore commands again
            // even after an error.
            IsTestingMailbox = false;
        }
    }

    #endregion
}
