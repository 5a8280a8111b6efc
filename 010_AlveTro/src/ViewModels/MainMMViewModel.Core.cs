/*
 * Runs a one-time startup check that fills in missing global file configuration rows from an
 * embedded JSON resource and a fixed set of name-mapping defaults. It also deletes leftover files
 * from the common application data folder on every call. The help, about and issue commands each
 * get a view model from the DI container, prepare it, show it through a named DevExpress dialog
 * service, and then act on the state the view model holds after the modal dialog closes. The file
 * also builds the main-table WHERE clause from the current filters, and two settings properties
 * read their values on first access and cache them in backing fields.
 */
using System.IO;
using System.Text;
using System.Windows;
using Dapper.FastCrud;
using DevExpress.Mvvm;
using DevExpress.Mvvm.POCO;
using AlveTro.Common;
using AlveTro.Common.Enums;
using AlveTro.Common.Helper;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Extensions;
using AlveTro.Services;
using AlveTro.Services.ConfigurationServices;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace AlveTro.ViewModels;

/// <summary>
/// Partial class containing core MainMMViewModel functionality.
/// Includes initialization, properties, and lifecycle methods.
/// </summary>
public partial class MainMMViewModel : ViewModelBase, IDisposable, IWhatsNewUi
{
    /// <summary>
    /// Validates and ensures proper Global DB Mapping Items Exist
    /// , Checks should not cause issue, but should have
    /// backups of Global File Config and restore or other
    /// mechanism to restore maps and mappings
    /// </summary>
    private async Task VerifyGlobalFileConfigsAsync()
    {
        // The setting defaults to false, so the reconciliation runs until the flag has been stored
        // as true.
        if (!await this.applicationSettingsService.GetValueAsync(ApplicationSettingKey.AutoMappingCheckPass1, false))
        {
            try
            {
                // The flag is written before any work is done. If an insert or update later
                // throws, the exception is swallowed and the check is not retried on the next
                // start.
                await this.applicationSettingsService.SetValueAsync(ApplicationSettingKey.AutoMappingCheckPass1, true.ToString());
                // Only one section is processed, but the loop and the section tests below allow
                // more sections to be added.
                var sectionInstalledVersion = new List<string> { "MMConfig2" };
                foreach (var section in sectionInstalledVersion)
                {
                    // Loads every row already stored for the section. Matches below are made
                    // against this in-memory list rather than by querying once per item.
                    var existingGlobalFileConfigs = (await this.databaseService.FindAsync<GlobalFileConfig>(x => x.Where($"Section=@Section").WithParameters(new { Section = section }))).OrderBy(x => x.Name).ToList();

                    var currentGlobalMMConfigJson = string.Empty;
                    if (section == "MMConfig2")
                    {
                        // The embedded resource is decoded with the system default encoding. Any
                        // section without a resource leaves the JSON empty.
                        currentGlobalMMConfigJson = Encoding.Default.GetString(AlveTro.Properties.Resources.DefaultGlobalMMConfig2);
                    }
                    // Empty or "null" JSON deserializes to null, which the null-coalescing
                    // operator turns into an empty list, so nothing gets inserted.
                    var currentGlobalFileConfigs = JsonConvert.DeserializeObject<List<GlobalFileConfig>>(currentGlobalMMConfigJson) ?? new List<GlobalFileConfig>();
                    foreach (var globalFileConfigItem in currentGlobalFileConfigs)
                    {
                        // A row matches when Section, Name and Key are all equal, ignoring case.
                        // Existing rows are never updated in this pass, only missing ones are
                        // added.
                        var existing = existingGlobalFileConfigs.Where(x => x.Section.Equals(globalFileConfigItem.Section, StringComparison.OrdinalIgnoreCase) && x.Name.Equals(globalFileConfigItem.Name, StringComparison.OrdinalIgnoreCase) && x.Key.Equals(globalFileConfigItem.Key, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                        if (existing == null)
                        {
                            existing = new GlobalFileConfig
                            {
                                Key = globalFileConfigItem.Key,
                                Name = globalFileConfigItem.Name,
                                Section = globalFileConfigItem.Section,
                                Value = globalFileConfigItem.Value
                            };

                            await this.databaseService.InsertAsync(existing);
                            // Adding the new row to the local list means a duplicate entry later
                            // in the resource finds this row and is not inserted a second time.
                            existingGlobalFileConfigs.Add(existing);
                        }
                    }
                    if (section == "MMConfig2")
                    {
                        // Reloads only the User1, User2 and User3 rows whose Name starts with
                        // NameMapping, so the list includes any rows inserted just above.
                        existingGlobalFileConfigs = (await this.databaseService.FindAsync<GlobalFileConfig>(x => x.Where($"Section=@Section AND Name Like 'NameMapping%' AND ([Key] = 'User1' OR [Key] = 'User2' OR [Key] = 'User3')").WithParameters(new { Section = section }))).OrderBy(x => x.Name).ToList();
                        var currentGlobalMMConfigValues = new List<GlobalFileConfig> {
                            new GlobalFileConfig {
                                Key = "User1",
                                Name = "NameMappings-Generic",
                                Value = this.applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.POSOffice ? "User1|RedLabel|RedLabel" : "User1|User1|User1",
                                Section = "MMConfig2"},
                            new GlobalFileConfig {
                                Key = "User2",
                                Name = "NameMappings-Generic",
                                Value = this.applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.POSOffice ? "User2|District|District" : "User2|User2|User2",
                                Section = "MMConfig2"},
                            new GlobalFileConfig {
                                Key = "User3",
                                Name = "NameMappings-Generic",
                                Value = this.applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.POSOffice ? "User3|SybefenStoreNumber|SybefenStoreNumber" : "User3|User3|User3",
                                Section = "MMConfig2"},
                            new GlobalFileConfig { Key = "User1", Name = "NameMappings-Syrelin", Value = "User1|RedLabel|RedLabel", Section = "MMConfig2"},
                            new GlobalFileConfig { Key = "User2", Name = "NameMappings-Syrelin", Value = "User2|District|District", Section = "MMConfig2"},
                            new GlobalFileConfig { Key = "User3", Name = "NameMappings-Syrelin", Value = "User3|SybefenStoreNumber|SybefenStoreNumber", Section = "MMConfig2"}
                        };

                        foreach (var currentValue in currentGlobalMMConfigValues)
                        {
                            var existing = existingGlobalFileConfigs.Where(x => x.Section.Equals(currentValue.Section, StringComparison.OrdinalIgnoreCase) && x.Name.Equals(currentValue.Name, StringComparison.OrdinalIgnoreCase) && x.Key.Equals(currentValue.Key, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                            if (existing == null)
                            {
                                // ID is reset to 0 so the database assigns a new identity on
                                // insert.
                                currentValue.ID = 0;
                                await this.databaseService.InsertAsync(currentValue);
                            }
                            else if (!string.Equals(existing.Value, currentValue.Value, StringComparison.OrdinalIgnoreCase) && string.IsNullOrEmpty(existing.Value))
                            {
                                // This branch is reached only when the stored value is null or
                                // empty and the default is not. A stored non-empty value, even one
                                // that differs from the default, is left as the user set it.
                                existing.Value = currentValue.Value;
                                await this.databaseService.UpdateAsync(existing);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Ignore this error
            }
        }

        // cleanup old files that are specific to the following installer: 20250131-152831-AlveTro5564-Full.exe
        DeleteOldFiles(PathHelper.GetCommonApplicationDataLorraBexPath(), "LabelMaster*.*", SearchOption.TopDirectoryOnly);
        // Each pattern is matched only in the top directory, not subfolders. These deletions run
        // on every call, whether or not the mapping check ran.
        DeleteOldFiles(PathHelper.GetCommonApplicationDataLorraBexPath(), "AlveTroField*.*", SearchOption.TopDirectoryOnly);
        DeleteOldFiles(PathHelper.GetCommonApplicationDataLorraBexPath(), "MMAutoRun*.*", SearchOption.TopDirectoryOnly);
        DeleteOldFiles(PathHelper.GetCommonApplicationDataLorraBexPath(), "RSDataExtractorSettings*.*", SearchOption.TopDirectoryOnly);
        DeleteOldFiles(PathHelper.GetCommonApplicationDataLorraBexPath(), "RSGlobalSettings*.*", SearchOption.TopDirectoryOnly);
        DeleteOldFiles(PathHelper.GetCommonApplicationDataLorraBexPath(), "RSAlveTro2*.*", SearchOption.TopDirectoryOnly);
        DeleteOldFiles(PathHelper.GetCommonApplicationDataLorraBexPath(), "TargetServiceName*.*", SearchOption.TopDirectoryOnly);
        DeleteOldFiles(PathHelper.GetCommonApplicationDataLorraBexPath(), "GlobalData.bak", SearchOption.TopDirectoryOnly);
        DeleteOldFiles(PathHelper.GetCommonApplicationDataLorraBexPath(), "DefaultGlobalMMConfig2.*", SearchOption.TopDirectoryOnly);
        DeleteOldFiles(PathHelper.GetCommonApplicationDataLorraBexPath(), "DEERROR.*", SearchOption.TopDirectoryOnly);
        DeleteOldFiles(PathHelper.GetCommonApplicationDataLorraBexPath(), "Version*.*", SearchOption.TopDirectoryOnly);
        DeleteOldFiles(PathHelper.GetCommonApplicationDataLorraBexPath(), "RunLog*.*", SearchOption.TopDirectoryOnly);
    }

    #region Service Event Handlers


    /// <summary>
    /// Handles property changes from the MarginDataService.
    /// </summary>
    private void OnServicePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
    }
    #endregion

    #region Helper Methods

    /// <summary>
    /// Show the About dialog with application version information
    /// </summary>
    public void About()
    {
        // Every label is padded to 20 characters so the values line up in one column. For example,
        // "Version:" (8 characters) gets 12 trailing spaces.
        System.Text.StringBuilder aboutText = new StringBuilder();

        aboutText.AppendLine("AlveTro:".ToUpper());
        aboutText.AppendLine($"  {"Version:".PadRight(20)}{AlveTroVersionSettings.ProgramVersionSemVer}");        // Add version information
        aboutText.AppendLine($"  {"Build:".PadRight(20)}{AlveTroVersionSettings.ProgramVersion}");        // Add version information
        aboutText.AppendLine($"  {"Date:".PadRight(20)}{AlveTroVersionSettings.ProgramBuildDate}");
        aboutText.AppendLine();

        // Add SQL server information
        aboutText.AppendLine("SQL Server:".ToUpper());
        aboutText.AppendLine($"  {"Version:".PadRight(20)}{databaseService.SQLServerVersionDetails.MajorVersion}");
        aboutText.AppendLine($"  {"Edition:".PadRight(20)}{databaseService.SQLServerVersionDetails.Edition}");
        aboutText.AppendLine($"  {"Product:".PadRight(20)}{databaseService.SQLServerVersionDetails.ProductVersion}");
        aboutText.AppendLine();

        // Add operating system information
        aboutText.AppendLine("Operating System:".ToUpper());
        aboutText.AppendLine($"  {"Name:".PadRight(20)}{WindowsVersionDetail.ProductName}");
        aboutText.AppendLine($"  {"Release:".PadRight(20)}{WindowsVersionDetail.ReleaseId}");
        aboutText.AppendLine($"  {"Build:".PadRight(20)}{WindowsVersionDetail.CurrentBuild}");
        aboutText.AppendLine();

        // Add database information
        aboutText.AppendLine("Current Database:".ToUpper());
        aboutText.AppendLine($"  {"Server:".PadRight(20)}{databaseService.ActiveSqlServerName}");
        aboutText.AppendLine($"  {"Database:".PadRight(20)}{databaseService.ActiveDatabaseName}");

        // The text is shown in a plain information message box with a single OK button.
        MessageBoxService.Show(aboutText.ToString(), "About", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    [DevExpress.Mvvm.DataAnnotations.Command]
    public async Task GetHelpAsync()
    {
        // The view model is told whether support issues exist, which it presumably uses to adjust
        // the actions it offers.
        var viewModel = AlveTro.Extensions.DI.Get<GetHelpViewModel>();
        viewModel.HasOpenIssues = HasOpenSupportIssues;
        viewModel.HasAnyIssues = HasAnySupportIssues;

        var okCommand = new UICommand { Id = MessageBoxResult.Cancel, Caption = "Close", IsCancel = true };
        var dialogService = this.GetService<IDialogService>("GetHelpView");
        // The dialog has only a Close command. The user's choice is read from the view model's
        // SelectedAction after the modal call returns.
        dialogService.ShowDialog([okCommand], "Get Help", viewModel);

        // An action that matches no case does nothing, so closing without choosing anything is
        // harmless.
        switch (viewModel.SelectedAction)
        {
            case GetHelpAction.Documentation:
                OpenDocumentation();
                break;
            case GetHelpAction.AutomatedHelp:
                OpenSupportChat();
                break;
            case GetHelpAction.LiveSupport:
                await LiveSupportAsync();
                break;
            case GetHelpAction.SubmitIssue:
                await SubmitIssueAsync();
                break;
            case GetHelpAction.RequestFollowUp:
                // A follow-up is the ordinary submit flow with the title pre-filled as "Follow-up
                // Request" and no description.
                await SubmitIssueAsync("Follow-up Request");
                break;
            case GetHelpAction.ReviewIssues:
                // Passing null shows the issue list without restricting it to a particular issue.
                await ShowSupportIssuesAsync(null);
                break;
        }
    }

    /// <summary>
    /// The public command opens a blank form by passing null for both the title and the
    /// description.
    /// </summary>
    [DevExpress.Mvvm.DataAnnotations.Command]
    public Task SubmitIssueAsync() => SubmitIssueAsync(null, null);

    private async Task SubmitIssueAsync(string? preFillTitle, string? preFillDescription = null)
    {
        logger.LogInformation("SubmitIssueAsync: Opening issue submission dialog");
        try
        {
            // The view model is disposed when the try block ends, which happens after the modal
            // dialog has closed and its result has been logged.
            using var viewModel = AlveTro.Extensions.DI.Get<SubmitIssueViewModel>();
            viewModel.PreFillTitle = preFillTitle;
            viewModel.PreFillDescription = preFillDescription;
            // The view model is initialized before the dialog opens, so the pre-filled values must
            // already be set by then.
            await viewModel.InitializeAsync();

            var okCommand = new UICommand { Id = MessageBoxResult.Cancel, Caption = "Close", IsCancel = true };
            var dialogService = this.GetService<IDialogService>("SubmitIssueView");
            dialogService.ShowDialog([okCommand], "Submit Issue", viewModel);

            // Brings the main window back to the front after the modal dialog closes.
            BringWindowToFront();

            // Success is only logged. A dialog closed without submitting leaves IsSubmitted false
            // and records nothing.
            if (viewModel.IsSubmitted)
                logger.LogInformation("SubmitIssueAsync: Issue {PublicId} submitted successfully", viewModel.ResultPublicId);
        }
        catch (Exception ex)
        {
            // Any failure while resolving, initializing or showing the dialog is logged and
            // reported to the user rather than thrown to the command's caller.
            logger.LogError(ex, "SubmitIssueAsync: Failed to open issue submission dialog");
            MessageBoxService.Show("Failed to open the issue submission form. Please try again.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    [DevExpress.Mvvm.DataAnnotations.Command]
    public void EditIssueContact()
    {
        var viewModel = AlveTro.Extensions.DI.Get<IssueContactViewModel>();
        // The contact data is loaded before the dialog opens so the fields show the current
        // values.
        viewModel.Initialize();

        var okCommand = new UICommand { Id = MessageBoxResult.OK, Caption = "Save", IsDefault = true };
        var cancelCommand = new UICommand { Id = MessageBoxResult.Cancel, Caption = "Cancel", IsCancel = true };
        var dialogService = this.GetService<IDialogService>("IssueContactView");
        var result = dialogService.ShowDialog(new[] { okCommand, cancelCommand }, "Issue Contact", viewModel);
        // Changes are saved only when the result is OK. Cancel, or a null result from closing the
        // window, discards them.
        if (result?.Id is MessageBoxResult mbr && mbr == MessageBoxResult.OK)
            viewModel.Save();
    }

    [DevExpress.Mvvm.DataAnnotations.Command]
    public async Task UpdateSpecificIssueAsync(string publicId)
    {
        logger.LogInformation("UpdateSpecificIssueAsync: Opening issue update for {PublicId}", publicId);
        try
        {
            using var viewModel = AlveTro.Extensions.DI.Get<SubmitIssueViewModel>();
            // The same submit form is reused. PreSelectPublicId makes InitializeAsync open the
            // given issue instead of starting a new one.
            viewModel.PreSelectPublicId = publicId;
            await viewModel.InitializeAsync();

            var okCommand = new UICommand { Id = MessageBoxResult.Cancel, Caption = "Close", IsCancel = true };
            var dialogService = this.GetService<IDialogService>("SubmitIssueView");
            // The window title includes the issue's public id so the user can see which issue is
            // being updated.
            dialogService.ShowDialog([okCommand], $"Update Issue — {publicId}", viewModel);

            BringWindowToFront();

            if (viewModel.IsSubmitted)
                logger.LogInformation("UpdateSpecificIssueAsync: Issue {PublicId} updated successfully", viewModel.ResultPublicId);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "UpdateSpecificIssueAsync: Failed to open issue update dialog for {PublicId}", publicId);
            MessageBoxService.Show("Failed to open the issue update form. Please try again.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
    #endregion

    #region FilterHelper

    private async Task<string> WhereSqlAsync(string mainTableName)
    {
        await Task.Delay(0);
        // The removal below changes this dictionary in place before it is turned into SQL, so the
        // removal must come first.
        var filters = GetFiltersDictionary();

        // When the POS main table is used, store-routing filters are removed: routing strategies
        // must see the complete vendor dataset regardless of the logged-in store.
        if (applicationSettingsService.PointOfSaleSystem.UsePOSMainTable(applicationSettingsService.StoreNumber))
            databaseService.RemoveStoreRoutingFilters(filters, [mainTableName]);

        // Builds the WHERE clause for the given main table from the filters that remain.
        return selectionService.WhereMainTableSQL(filters, mainTableName);
    }

    /// <summary>
    /// The active strategy name is stored in the global file config service, not in this view
    /// model. Setting it raises a change for StrategyListSelectedIndex so the bound list selection
    /// refreshes.
    /// </summary>
    private string ActiveStrategy
    {
        get { return this.globalFileConfigService.ActiveStrategyName; }
        set
        {
            this.globalFileConfigService.ActiveStrategyName = value;
            RaisePropertyChanged(nameof(StrategyListSelectedIndex));
        }
    }

    private LogFileType LogSplashScreenToLogType { get; set; }

    private MainTableListTypeEnum MainTableListType { get; set; } = MainTableListTypeEnum.Default;

    // Maximum number of records to load; zero or less means no limit
    private int MaximimRecordsToLoad
    {
        get
        {
            // -2 marks that the setting has not been read yet. After the first read, the cached
            // value is returned without another settings lookup.
            if (maximimRecords == -2)
            {
                maximimRecords = applicationSettingsService.GetValue((ApplicationSettingKey.MaximumRecordsToLoadIntoAxGrid), 100000);
                // The default is 100000. A stored value of 0 or -5 is replaced by Int32.MaxValue
                // (2147483647).
                if (maximimRecords <= 0)
                    maximimRecords = Int32.MaxValue;
            }
            return maximimRecords;
        }
    }

    private bool SetFuturePriceOnClick
    {
        get
        {
            // The setting is read once, defaulting to false, and then served from the cached
            // nullable field.
            if (setFuturePriceOnClick == null)
            {
                setFuturePriceOnClick = applicationSettingsService.GetValue((ApplicationSettingKey.SetFuturePriceToCurrentPriceOnClick), false);
            }
            return setFuturePriceOnClick!.Value;
        }
        set
        {
            // The setter changes only the cached field, so later reads return this value instead
            // of the stored setting.
            setFuturePriceOnClick = value;
        }
    }


    private List<string> GetStoreGroupNameList()
    {
        var list = new List<string>();

        // Table names are matched by a case-insensitive "StoreGroup" prefix.
        var stateGroupList = databaseService.MainTableNameList(true).Where(x => x.StartsWith("StoreGroup", StringComparison.OrdinalIgnoreCase)).ToList();
        foreach (var group in stateGroupList)
        {
            try
            {
                // The group name is the second segment after splitting on underscores, so
                // "StoreGroup_North_A" yields "North". A name with no underscore throws on the
                // index, is skipped by the catch, and adds nothing to the list.
                var splitTableName = group.Split('_');
                list.Add(splitTableName[1]);
            }
            catch (Exception)
            {
                // ignored
            }
        }
        return list;
    }
    #endregion

    #region EntityEventHandler

    /// <summary>
    /// This handler and the three below have empty bodies, so strategy, strategy-list and step
    /// notifications have no effect in this class.
    /// </summary>
    private void OnActiveStrategyChanging(object sender, string newStrategy)
    {
    }

    private void OnActiveStrategyChanged(object sender, string newStrategyName)
    {
    }

    private void OnStrategyListChanged(object sender, EventArgs e)
    {
    }

    private void OnStepsChanged(object sender, EventArgs e)
    {
    }
    #endregion
}
