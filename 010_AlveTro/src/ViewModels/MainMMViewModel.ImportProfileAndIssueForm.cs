using System;
using System.Collections.ObjectModel;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using DevExpress.Xpf.Grid;
using AlveTro.Common;
using AlveTro.Common.Constants;
using AlveTro.Common.Enums;
using AlveTro.Common.Extensions;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DTO;
using AlveTro.Common.Services;
using AlveTro.DataImport.Abstractions;
using AlveTro.Extensions;
using AlveTro.Models;
using AlveTro.Services;
using AlveTro.Services.AutoUpdate;
using AlveTro.Services.Propello;
using AlveTro.Views;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace AlveTro.ViewModels;
public partial class MainMMViewModel
    : ViewModelBase,
      IDisposable,
      IWhatsNewUi
{
    private async Task<PosImportPath> ResolveActiveImportProfileAsync(
        ModifierKeys? modifierKeys)
    {
        var posType = applicationSettingsService.PointOfSaleSystemType;
        if (posType == PointOfSaleSystemTypeEnum.Epicor)
        {
            // Compass selects MySQL transport; otherwise the Epicor import uses FTP.
            bool compass = await UseMySqlCompassImportAsync();
            return CreateImportPath(
                posType,
                SourceLabel: compass ? "MySQL-Compass" : "FTP INFILE",
                Qualifier : "n/a",
                Label     : compass ? "EpicorMySqlCompass" : "EpicorINFILE",
                RunAsync  : progress => RunCompassImportViaServiceAsync(progress, modifierKeys,
                    transport: compass ? EpicorTransportKind.MySql : EpicorTransportKind.Ftp));
        }

        if (posType == PointOfSaleSystemTypeEnum.Mi9DataService)
        {
            return CreateImportPath(
                posType,
                SourceLabel: "Files",
                Qualifier : "n/a",
                Label     : "Mi9DataService",
                RunAsync  : progress => RunMi9ImportViaServiceAsync(progress, modifierKeys));
        }

        if (posType == PointOfSaleSystemTypeEnum.FalconDirect)
        {
            return CreateImportPath(
                posType,
                SourceLabel: "auto",
                Qualifier : ".csv/.xlsx",
                Label     : "FalconDirect",
                RunAsync  : progress => RunFalconImportViaServiceAsync(progress, modifierKeys),
                PostProcessing: PostProcessingProfile.FullExplicit);
        }

        if (posType == PointOfSaleSystemTypeEnum.IxvaTecExport)
        {
            return CreateImportPath(
                posType,
                SourceLabel: "MS-Access/OLEDB",
                Qualifier : "n/a",
                Label     : "IxvaTecImportExport",
                RunAsync  : progress => RunAccessImportViaServiceAsync(progress, modifierKeys),
                PostProcessing: PostProcessingProfile.FullExplicit);
        }

        if (posType == PointOfSaleSystemTypeEnum.IxvaTecMAX
            || posType == PointOfSaleSystemTypeEnum.R14MultiScreenMax)
        {
            // IxvaTecMax and R14MultiScreenMax share the SprucewareNetIxvaTecMax route.
            return CreateImportPath(
                posType,
                SourceLabel: "SQL view",
                Qualifier : "n/a",
                Label     : "SprucewareNetIxvaTecMax",
                RunAsync  : progress => RunIxvaTecMaxViaServiceAsync(progress, modifierKeys));
        }

        if (posType == PointOfSaleSystemTypeEnum.BloomRetail)
        {
            // The route keeps BloomRetail selectable but every run reports a failed import, with
            // no post-processing and no sample use.
            return CreateImportPath(
                posType,
                SourceLabel: "disabled",
                Qualifier : "n/a",
                Label     : "BloomRetail(disabled)",
                RunAsync  : _ => FailNoRouteImportResult(PointOfSaleSystemTypeEnum.BloomRetail),
                PostProcessing: PostProcessingProfile.None);
        }

        // BisTrack takes the direct SQL route only when both the native and direct-connect
        // settings are true; otherwise it falls through to the legacy file pipeline at the end.
        if (posType == PointOfSaleSystemTypeEnum.BisTrack
            && applicationSettingsService.GetValue<bool>(ApplicationSettingKey.BisTrackIsNative, false)
            && applicationSettingsService.GetValue<bool>(ApplicationSettingKey.BisTrackIsDirectConnect, false))
        {
            return CreateImportPath(
                posType,
                SourceLabel: "Direct SQL",
                Qualifier : "n/a",
                Label     : "BisTrackDirectConnect",
                RunAsync  : progress => RunBisTrackDc7ImportViaServiceAsync(progress, modifierKeys),
                trackedDataFlag: true);
        }

        if (posType == PointOfSaleSystemTypeEnum.NCRCounterpoint)
        {
            return CreateImportPath(
                posType,
                SourceLabel: "Direct SQL",
                Qualifier : "n/a",
                Label     : "NCRCounterpoint",
                RunAsync  : progress => RunNcrCounterpointImportViaServiceAsync(progress, modifierKeys));
        }

        if (posType == PointOfSaleSystemTypeEnum.Propello)
        {
            var propello = Extensions.DI.Get<IPropelloConnectionService>();
            // A missing Propello service or unconfigured settings are passed as not configured,
            // and a null service is treated as unavailable; the resolved route is shown as the
            // qualifier.
            var (_, propelloEffectiveRoute) = PropelloDirectIntegrationPolicy.ResolveImportRoute(
                propello != null && propello.GetSettings().IsConfigured, propello?.GetAvailability() ?? PropelloDirectAvailability.Unavailable);
            return CreateImportPath(
                posType,
                SourceLabel: applicationSettingsService.SkuVendorType() == VendorTypeEnum.TorlaTec ? "DRAVEZA" : "Sybefen",
                Qualifier : propelloEffectiveRoute,
                Label     : "Propello",
                RunAsync  : progress => RunPropelloImportAsync(progress, modifierKeys));
        }

        // Member-retail is only routed for the DRAVEZA vendor type.
        if (posType == PointOfSaleSystemTypeEnum.MemberRetail
            && applicationSettingsService.SkuVendorType() == VendorTypeEnum.TorlaTec)
        {
            return CreateImportPath(
                posType,
                SourceLabel: "DRAVEZA member-retail",
                Qualifier : "mbr*.csv",
                Label     : "DRAVEZAMemberRetail",
                RunAsync  : progress => RunMemberRetailImportViaServiceAsync(progress));
        }

        // Any type not matched above, including BisTrack without direct connect, uses the legacy
        // file pipeline, labelled with the enum name.
        return CreateImportPath(
            posType,
            SourceLabel: "file",
            Qualifier : "legacy BCP",
            Label     : "LegacyFilePipeline",
            RunAsync  : progress => RunLegacyFileImportPipelineAsync(
                progress, modifierKeys, sourceName: posType.ToString()));
    }

#if ALVETRO_FOREIGN_API
    // Left out of the build: uncalled; it reads about 80 company-profile members (CompanyName,
    // EdiStore, RsGroup1..5, IsCurrent, DatabaseMenuItemKey, ...) that DatabaseMenuItem,
    // DatabaseMenuItemViewModel and ApplicationSettingsService do not have. SetDatabaseMenuItems
    // (MainMMViewModel.SelectionSortAndDispatcher) rebuilds the database menu.
    private async Task PopulateDatabaseMenuItems()
    {
        await Task.Delay(0);
        var items = applicationSettingsService.GetDatabaseMenuItems();
        // Stamps the current item before ordering so it also ranks as the most recent connection.
        var current = items.FirstOrDefault(i => i.IsCurrent);
        if (current != null) current.LastConnected = DateTime.Now;

        // Keeps the first entry for each key from DatabaseMenuItemKey, so duplicate saved
        // connections show once, in their original order.
        var deduped = items.GroupBy(i => applicationSettingsService.DatabaseMenuItemKey(i))
            .Select(g => g.First()).ToList();

        // With more than five entries, the current database is listed first and the rest by most
        // recent connection, then cut to five. With five or fewer, the deduplicated order is kept
        // unchanged.
        var topItems = deduped.Count > 5
            ? deduped.OrderByDescending(i => i.IsCurrent).ThenByDescending(i => i.LastConnected).Take(5).ToList()
            : deduped;

        var menuItems = topItems.Select(item => new DatabaseMenuItemViewModel(this)
        {
            CompanyName = item.CompanyName,
            PosType = item.PosType,
            Server = item.Server,
            StoreNumber = item.StoreNumber,
            VendorType = item.VendorType,
            CompanyAddress = item.CompanyAddress,
            CompanyAddress2 = item.CompanyAddress2,
            CompanyCity = item.CompanyCity,
            CompanyContactName = item.CompanyContactName,
            CompanyPhone = item.CompanyPhone,
            CompanyState = item.CompanyState,
            CompanyZip = item.CompanyZip,
            CompanyEmail = item.CompanyEmail,
            DateFormat = item.DateFormat,
            EdiStore = item.EdiStore,
            EdiStoreToConvert = item.EdiStoreToConvert,
            EdiVendor = item.EdiVendor,
            EdiVendorToConvert = item.EdiVendorToConvert,
            EmailServer = item.EmailServer,
            EmailServerPassword = item.EmailServerPassword,
            EmailServerUsername = item.EmailServerUsername,
            EmailUseSsl = item.EmailUseSsl,
            PriceZone = item.PriceZone,
            PricingCost = item.PricingCost,
            PricingCostMultiple = item.PricingCostMultiple,
            PricingDiscount = item.PricingDiscount,
            PricingDiscountMultiple = item.PricingDiscountMultiple,
            PricingMinimum = item.PricingMinimum,
            PricingMinimumMultiple = item.PricingMinimumMultiple,
            PricingRetail = item.PricingRetail,
            PricingRetailMultiple = item.PricingRetailMultiple,
            RsGroup1 = item.RsGroup1,
            RsGroup1Secondary = item.RsGroup1Secondary,
            RsGroup2 = item.RsGroup2,
            RsGroup2Secondary = item.RsGroup2Secondary,
            RsGroup3 = item.RsGroup3,
            RsGroup3Secondary = item.RsGroup3Secondary,
            RsGroup4 = item.RsGroup4,
            RsGroup4Secondary = item.RsGroup4Secondary,
            RsGroup5 = item.RsGroup5,
            RsGroup5Secondary = item.RsGroup5Secondary,
            StoreCenter = item.StoreCenter,
            RegionCode = item.RegionCode,
            MasterAccessLocation = item.MasterAccessLocation,
            WeeklyAccessLocation = item.WeeklyAccessLocation,
            WeeklyAccessStoreLocationEnabled = item.WeeklyAccessStoreLocationEnabled,
            ReportsEmailServer = item.ReportsEmailServer,
            ReportsEmailServerPassword = item.ReportsEmailServerPassword,
            ReportsEmailServerUsername = item.ReportsEmailServerUsername,
            RpLogoPath = item.RpLogoPath,
            RunmasterFolder = item.RunmasterFolder,
            MasterRecordsFolder = item.MasterRecordsFolder,
            AlveTroUserFolder = item.AlveTroUserFolder,
            FtpOutDirectory = item.FtpOutDirectory,
            SqlServerDatabase = item.SqlServerDatabase,
            SqlServerDatabasePassword = item.SqlServerDatabasePassword,
            SqlServerDatabaseUsername = item.SqlServerDatabaseUsername,
            SubrootFolder = item.SubrootFolder,
            SubrootFolderName = item.SubrootFolderName,
            FtpPassword = item.FtpPassword,
            FtpServerAddress = item.FtpServerAddress,
            FtpUser = item.FtpUser,
            FtpOutServerAddress = item.FtpOutServerAddress,
            FtpInCommand = item.FtpInCommand,
            FtpInCommandEncrypted = item.FtpInCommandEncrypted,
            AutoUpdateEmailGroup = item.AutoUpdateEmailGroup,
            PreventMdbUpdates = item.PreventMdbUpdates,
            AboutFileAccessLocation = item.AboutFileAccessLocation,

            CustomerId = item.CustomerId,
            CustomerName = item.CustomerName,
            TrackingDataFlag = item.TrackingDataFlag,
            PosVersion = item.PosVersion,
            PersistStoreCenterInDatabase = item.PersistStoreCenterInDatabase,
            PersistDatabasePasswordInDatabase = item.PersistDatabasePasswordInDatabase,
            BisTrackIsNative = item.BisTrackIsNative,
            BisTrackIsDirectConnect = item.BisTrackIsDirectConnect,
            BisTrackDatabase = item.BisTrackDatabase,
            BisTrackUsername = item.BisTrackUsername,
            BisTrackPassword = item.BisTrackPassword,
            RegularRetailPricingColumn = item.RegularRetailPricingColumn,
            ProPricingColumn = item.ProPricingColumn,
            EnableColorPricing = item.EnableColorPricing,
            UseColorAsSearch = item.UseColorAsSearch,
            PointOfSaleSystemApiKey = item.PointOfSaleSystemApiKey,
            PosImportPathOrBaseUrl = item.PosImportPathOrBaseUrl,
        }).ToList();

        DatabaseMenuItems = new ObservableCollection<DatabaseMenuItemViewModel>(menuItems);
    }
#endif

    /// <summary>
    /// Seeds default settings once per install. A flag prevents overwriting the
    /// values after the user has had a chance to edit them.
    /// </summary>
    private async Task EnsureUserDefaultsAsync()
    {
        // An account connection string is never a valid Update Center folder;
        // clear one that was persisted to this setting.
        try
        {
            // Reads with an empty default so Contains never runs on null when the setting is
            // unset.
            if (applicationSettingsService.GetValue(ApplicationSettingKey.UpdateCenterFolderPath, string.Empty)
                .Contains("AccountKey=", StringComparison.OrdinalIgnoreCase))
            {
                applicationSettingsService.SetValue(ApplicationSettingKey.UpdateCenterFolderPath, string.Empty);
            }
        }
        catch (Exception legacyClearEx)
        {
            logger.LogWarning(legacyClearEx, "Could not clear the legacy storage connection setting");
        }

        // Seeding runs at most once per install; later calls return here once the flag is true.
        var alreadySeeded = applicationSettingsService.GetValue(ApplicationSettingKey.FtpDefaultsSeeded, false);
        if (alreadySeeded)
            return;

        // The flag is written before the defaults, so a failure while seeding is not retried on a
        // later start; values already set are kept by SetDefaultIfEmpty either way.
        applicationSettingsService.SetValue(ApplicationSettingKey.FtpDefaultsSeeded, "True");

        try
        {
            SetDefaultIfEmpty(ApplicationSettingKey.LabelOptions, "LabelOption1|LabelOption2");
            SetDefaultIfEmpty(ApplicationSettingKey.FtpServerAddress, "10.196.132.4");
            SetDefaultIfEmpty(ApplicationSettingKey.FtpUser, "test");
            SetDefaultIfEmpty(ApplicationSettingKey.FtpPassword, "ENCRYPTED_FTP_PASSWORD_PLACEHOLDER");
            SetDefaultIfEmpty(ApplicationSettingKey.FtpInDirectory, "10021");
            SetDefaultIfEmpty(ApplicationSettingKey.FtpOutServerAddress, "ftp.edi.torlateccorp.com");
            SetDefaultIfEmpty(ApplicationSettingKey.FtpOutUser, "000000");
            SetDefaultIfEmpty(ApplicationSettingKey.FtpOutPassword, "000000");
            SetDefaultIfEmpty(ApplicationSettingKey.FtpOutDirectory, "10021");
            SetDefaultIfEmpty(ApplicationSettingKey.FtpOutTransferType, "L");
            SetDefaultIfEmpty(ApplicationSettingKey.StoreCenter, "BLACKHORSE");
        }
        catch
        {
            // Seeding defaults is best-effort.
        }
    }

    private async Task OpenIssueForm(string preSelectPublicId)
    {
        try
        {
            // Clears the activity indicator as soon as the form is opened, before the dialog is
            // shown.
            HasNewIssueActivity = false;
            // The view model is disposed when this block exits, after the modal dialog has closed.
            using var vm = Extensions.DI.Get<SupportIssuesViewModel>();
            vm.PreSelectPublicId = preSelectPublicId;
            DialogService_SupportIssuesView.ShowDialog(null, "Support Issues", vm);
            BringWindowToFront();
            // The refresh is started without being awaited, so the handler returns straight after
            // the dialog closes.
            _ = RefreshOpenSupportIssuesAsync();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to open Support Issues screen");
            MessageBoxService.Show("Failed to open Support Issues. Please try again.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Shows the Update Now/Ignore dialog after a Velopack download, respecting the
    /// user's update snooze interval setting.
    /// </summary>
    private async Task ShowSnoozeUpdateDialog(IAutoUpdateService autoUpdateService, Result<CheckForUpdatesResult> checkForUpdateResult, string version)
    {
        try
        {
            var snoozeInterval = applicationSettingsService.GetValue<string>(ApplicationSettingKey.UpdateSnoozeInterval, "30Minutes");

            if (snoozeInterval == "OnShutdown")
            {
                // OnShutdown defers the install to the application's Exit event instead of showing
                // a dialog. The handler runs the install on a background task and waits for it,
                // with no observer UI, and restarts the app when it finishes. The dispatcher keeps
                // running while it waits, since the install calls back to the UI thread.
                Application.Current.Exit += (s, e) =>
                {
                    var install = Task.Run(async () =>
                    {
                        await ProcessAutoUpdateInstallationAsync(
                            showSplash: false,
                            showDialog: false,
                            forceUpdate: true,
                            autoUpdateService: autoUpdateService,
                            checkForUpdateResult: checkForUpdateResult).ConfigureAwait(false);
                    });
                    var frame = new System.Windows.Threading.DispatcherFrame();
                    install.ContinueWith(_ => frame.Continue = false, TaskScheduler.Default);
                    System.Windows.Threading.Dispatcher.PushFrame(frame);
                };

                ShowNotification(
                    "Update Ready",
                    $"AlveTro {version} will install when you close the app.",
                    "To update sooner, go to Help → Check for Updates.");
                return;
            }

            var vm = ViewModelSource.Create<UpdateSnoozeViewModel>();
            vm.Version = version;
            vm.WhatsNewUrl = whatsNewCoordinator.BuildWhatsNewUrl();
            // Maps the saved interval to the dialog's idle delay in minutes. "Never" gives null;
            // any other value not listed here, including the "1Day" and "1Week" values the snooze
            // choices below save, falls back to 30.
            vm.IdleDelayMinutes = snoozeInterval switch
            {
                "Never" => null,
                "1Minute" => 1,
                "5Minutes" => 5,
                "30Minutes" => 30,
                "1Hour" => 60,
                _ => 30,
            };

            await ShowModalAsync("AlveTro Update",
                () => new UpdateSnoozeView { DataContext = vm }).ConfigureAwait(true);

            switch (vm.Result)
            {
                case UpdateSnoozeResult.UpdateNow:
                    await ProcessAutoUpdateInstallationAsync(
                        showSplash: true,
                        showDialog: false,
                        forceUpdate: true,
                        autoUpdateService: autoUpdateService,
                        checkForUpdateResult: checkForUpdateResult);
                    break;
                // Snoozing only rewrites the saved interval setting; the switch does not start or
                // schedule an install here.
                case UpdateSnoozeResult.Snooze1Hour:
                    SaveSnoozeInterval("1Hour");
                    break;
                case UpdateSnoozeResult.Snooze1Day:
                    SaveSnoozeInterval("1Day");
                    break;
                case UpdateSnoozeResult.Snooze1Week:
                    SaveSnoozeInterval("1Week");
                    break;
                case UpdateSnoozeResult.Dismissed:
                    break;
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error showing update snooze dialog");
        }
    }

    private async Task OpenIssueResolvedByUser(object? _)
    {
        try
        {
            var storeNumber = applicationSettingsService.StoreNumber;
            var vendorNumber = applicationSettingsService.PrimaryVendorId;
            var response = await apiClientService.GetOpenIssuesForStoreAsync(storeNumber, vendorNumber);
            // A null response or null issue list is handled the same as an empty list.
            var issues = response?.Issues?.ToList();
            if (issues == null || issues.Count == 0)
            {
                MessageBoxService.Show("There are no open issues at this time.", "No Open Issues",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // A single open issue skips the selection dialog.
            if (issues.Count == 1)
            {
                var issue = issues[0];
                ShowUserResolveDialog(issue.IssueId, issue.PublicId, issue.Title);
                return;
            }

            var vm = Extensions.DI.Get<SelectIssueToConfirmViewModel>();
            foreach (var issue in issues)
                vm.Issues.Add(issue);

            DialogService_SelectIssueToConfirmView.ShowDialog(null, "Select Issue to Resolve", vm);
            // ChosenIssue stays null when the user closes the selection dialog without choosing,
            // so nothing is resolved.
            if (vm.ChosenIssue != null)
                ShowUserResolveDialog(vm.ChosenIssue.IssueId, vm.ChosenIssue.PublicId, vm.ChosenIssue.Title);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to submit issue resolved by user");
            // The exception message is shown to the user as well as logged.
            MessageBoxService.Show($"An error occurred: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
