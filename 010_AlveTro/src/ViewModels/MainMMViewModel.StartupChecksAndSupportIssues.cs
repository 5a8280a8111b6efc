/*
 * Runs the startup checks and background upkeep of the main view model: a prompt to install the
 * ACE OLEDB provider, a first-run vendor data sync, a check that main tables still match the
 * vendor catalog, one-time additions of schema columns, and polling of open support issues. The
 * startup checks share the splash screen. Dialogs go through ShowModalAsync and are followed by
 * ResumeSplashScreen. The freshness check shows its own splash only when none is visible, and
 * hides it in finally. Interval timestamps, one-time flags, counters and markers are kept in
 * applicationSettingsService, so skipped or finished work is remembered across restarts. Most
 * checks catch and log their own exceptions, so startup continues after a failure.
 */
using DevExpress.Mvvm;
using DevExpress.Spreadsheet;
using DevExpress.Xpf.Docking;
using DevExpress.Xpf.Grid;
using AlveTro.Common;
using AlveTro.Common.Constants;
using AlveTro.Common.Enums;
using AlveTro.Common.Extensions;
using AlveTro.Common.Helper;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DTO;
using AlveTro.Common.Services;
using AlveTro.Helper;
using AlveTro.Services;
using AlveTro.Models.Menu;
using AlveTro.Services.ConfigurationServices;
using AlveTro.Views;
using System.Data;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using PointOfSaleSystemTypeEnum = AlveTro.Common.Enums.PointOfSaleSystemTypeEnum;

namespace AlveTro.ViewModels;

public partial class MainMMViewModel : ViewModelBase, IDisposable, IWhatsNewUi
{
    #region Startup Tasks

    /// <summary>
    /// Checks for required Microsoft.ACE.OLEDB.12.0 provider in background for POS systems that require it.
    /// Shows warning dialog with user privileges explanation before launching elevated installer.
    /// </summary>
    private async Task CheckForOLEDB12InBackgroundAsync()
    {
        // Any exception from settings access, the provider probe, dialogs or the installer ends up
        // in the catch below and is logged as a warning, so startup is never interrupted here.
        try
        {
            var testing = false;
            // Runs at most once per day and only for IxvaTec. The testing flag bypasses both the
            // interval and the installed or hidden checks.
            if ((applicationSettingsService.OptionNeedsToRunAfterIntervalExceeds(ApplicationSettingKey.ShowMicrosoftAceOleDbMissingWarning, TimeSpan.FromDays(1))
                && applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.IxvaTec) || testing)
            {
                // This flag is written only by the 'stop seeing this warning' answer further down.
                // Once it is true, the prompt never appears again, even if the provider is still
                // missing.
                var warningHidden = await applicationSettingsService.GetValueAsync<bool>(ApplicationSettingKey.OLEDB_12_WarningsHidden, false);
                var installed = await IsMicrosoftAceOleDb12InstalledAsync();

                if (testing || (!installed && !warningHidden))
                {
                    // The decline counter lives under a plain string key and is stored as text,
                    // unlike the typed ApplicationSettingKey values used around it.
                    const string key = "OLEDB_12_WarningsShown";
                    // Number of 'No' answers since the counter was last reset. It defaults to 0 on
                    // first use.
                    var warningsShown = await applicationSettingsService.GetValueAsync<int>(key, 0);
                    // Show the dialog as a modal in front of the splash screen,
                    // then bring the splash screen back once it closes.
                    var result = MessageBoxResult.None;
                    // The answer is captured by the closure into result. ConfigureAwait(true)
                    // resumes on the captured context, so the following MessageBoxService and
                    // splash calls run where the dialog ran.
                    await ShowModalAsync("Microsoft.ACE.OLEDB.12.0 Not Found", () =>
                    {
                        const string msg = "Integration with IxvaTec requires the Microsoft.ACE.OLEDB.12.0 Driver to be installed. Importing and exporting data will not function correctly without this driver.\n\nClick 'Yes' to automatically download and install this driver (requires administrator permissions), or 'No' to skip. You can also do this later from Tools > Options > IxvaTec > Install OLEDB Driver.";
                        result = MessageBoxService.Show(msg, "Microsoft.ACE.OLEDB.12.0 Not Found", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                    }).ConfigureAwait(true);
                    ResumeSplashScreen();

                    // Only an explicit Yes starts the install. Any other answer counts as a
                    // decline in the else branch.
                    if (result == MessageBoxResult.Yes)
                    {
                        // A false result covers both failure and user cancellation. Either way,
                        // the manual-download fallback below runs.
                        if (!await TryDownloadAndInstallOleDbAsync())
                        {
                            try
                            {
                                await ShowModalAsync("Manual Installation Required", () =>
                                {
                                    MessageBoxService.Show("Automatic installation was not successful. Opening the download page in your browser.\n\nDownload and run the 64-bit 'AccessDatabaseEngine_X64.exe' installer, then restart AlveTro. Tools > Options > IxvaTec > Verify OLEDB Driver confirms the installation.", "Manual Installation Required", MessageBoxButton.OK, MessageBoxImage.Information);
                                }).ConfigureAwait(true);
                                ResumeSplashScreen();
                                // UseShellExecute = true is needed for Process.Start to open a web
                                // address in the default browser. Without it, the address would be
                                // treated as an executable path and the call would throw.
                                Process.Start(new ProcessStartInfo("https://www.microsoft.com/en-us/download/details.aspx?id=54920") { UseShellExecute = true });
                            }
                            catch (Exception ex)
                            {
                                // A browser launch failure is only logged. The user already has
                                // the manual instructions from the dialog above.
                                logger.LogError(ex, "Failed to open OLEDB download page in browser");
                            }
                        }
                    }
                    else
                    {
                        // Each decline bumps the counter and saves it before the threshold test,
                        // so the count survives a restart between prompts.
                        warningsShown++;
                        await applicationSettingsService.SetValueAsync(key, warningsShown.ToString());

                        // For example, after four earlier declines the counter goes from 4 to 5
                        // here, and the user is asked whether to stop the warnings.
                        if (warningsShown >= 5)
                        {
                            var result2 = MessageBoxResult.None;
                            await ShowModalAsync("Microsoft.ACE.OLEDB.12.0 Missing", () =>
                            {
                                result2 = MessageBoxService.Show("Would you like to STOP seeing this warning?", "Microsoft.ACE.OLEDB.12.0 Missing", MessageBoxButton.YesNo, MessageBoxImage.Question);
                            }).ConfigureAwait(true);
                            ResumeSplashScreen();
                            if (result2 == MessageBoxResult.Yes)
                            {
                                // Saving the hidden flag makes the warningHidden check at the top
                                // skip every later prompt.
                                await applicationSettingsService.SetValueAsync(ApplicationSettingKey.OLEDB_12_WarningsHidden, true.ToString());
                            }
                            else
                            {
                                // Resetting to 0 means the 'stop seeing this warning' question
                                // returns only after five more declines.
                                await applicationSettingsService.SetValueAsync(key, "0");
                            }
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Background OLEDB check encountered an error");
        }
    }

    /// <summary>
    /// Installs the Microsoft Access Database Engine (ACE.OLEDB.12.0) through the OLEDB driver service
    /// and reports the outcome to the user.
    /// </summary>
    private async Task<bool> TryDownloadAndInstallOleDbAsync()
    {
        // The driver service is resolved at call time. SetSplashScreenState is passed as a
        // callback, so the service can update the splash text while it downloads and installs.
        var outcome = await serviceProvider.GetRequiredService<IOleDbDriverService>().InstallAsync(SetSplashScreenState);

        // The result dialog is marshalled through DispatcherService.Invoke, so it is shown on the
        // UI thread whichever thread the awaited install resumed on.
        DispatcherService.Invoke(() =>
        {
            // On success, RebootRequired only changes the title. The message body comes from the
            // service.
            if (outcome.Success)
            {
                MessageBoxService.Show(
                    outcome.Message,
                    outcome.RebootRequired ? "Restart May Be Required" : "Installation Complete",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                // A cancelled install and a failed install share this branch and differ only in
                // the title.
                MessageBoxService.Show(
                    outcome.Message,
                    outcome.Cancelled ? "Installation Cancelled" : "Installation Failed",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        });

        // Cancellation also returns false here, so the caller goes on to show the
        // manual-installation dialog and browser page.
        return outcome.Success;
    }

    /// <summary>
    /// Checks if vendor data tables are populated. If the vendor catalog is empty, runs the
    /// first-run vendor sync and builds the main tables.
    /// </summary>
    private async Task CheckVendorDataAvailabilityAsync()
    {
        try
        {
            // Demo mode never downloads vendor data.
            if (IsDemoMode)
                return;

            // When CanUpdateVendorData refuses, the method returns before the catalog query, so no
            // sync is attempted.
            if (!CanUpdateVendorData())
                return;

            if (await HasVendorDataAsync())
            {
                // Vendor catalog present. Main-table freshness is verified separately on every
                // startup — see VerifyMainTableFreshnessAsync.
                logger.LogInformation("Vendor data present at startup — skipping first-run download; main-table freshness verified separately.");
                return;
            }

            // The null-conditional falls back to "Vendor" if either the settings service or its
            // PrimaryVendorName is null, so the splash text is always readable.
            var vendorName = applicationSettingsService?.PrimaryVendorName ?? "Vendor";
            logger.LogInformation("No {Vendor} catalog data at startup — running the first-run vendor sync automatically (MM-1423)", vendorName);
            SetSplashScreenState($"No {vendorName} data found — updating your vendor data now…");

            // The sync must finish before post-processing runs, because the main tables are built
            // from the catalog this call downloads.
            await SyncVendorData();

            // Fresh install just downloaded the vendor catalog — build the main tables now.
            logger.LogInformation("Fresh-install vendor data downloaded — draining post-processing queue to build main tables.");
            // Any steps queued by the sync are executed here. Without this, a fresh install would
            // keep empty main tables until some later update ran the queue.
            await ProcessStepsAfterPopulateMainDataset();
        }
        catch (Exception ex)
        {
            // Don't block initialization, but log as warning since this could leave prices empty.
            logger.LogWarning(ex, "Vendor data availability check encountered an error");
        }
    }

    /// <summary>
    /// Main-table freshness verification (runs every startup, after vendor data is confirmed
    /// present). Skips the scan while the vendor catalog is unchanged; otherwise looks for a
    /// main table whose Cost2 values drift from the vendor catalog and schedules a rebuild.
    /// </summary>
    private async Task VerifyMainTableFreshnessAsync()
    {
        // True only when this method opened the splash, so the finally block never hides a splash
        // owned by the caller.
        var ownsSplash = false;
        try
        {
            if (IsDemoMode)
                return;

            // With no vendor data there is nothing to compare against.
            // CheckVendorDataAvailabilityAsync handles that case.
            if (!await HasVendorDataAsync())
                return;

            var forcedRepair = false;

            // MM-1341: one-time forced repair for DRAVEZA retail, which an earlier build may have written
            // from the wrong RSC. This fires ONCE per database so those rows get re-priced from the
            // store's own file.
            if (applicationSettingsService.PrimaryVendorType == VendorTypeEnum.DRAVEZA &&
                !applicationSettingsService.GetValue<bool>(ApplicationSettingKey.DravezaRetailOwnRscRepairDone, false))
            {
                // The flag is saved before the rebuild, so the repair is attempted at most once
                // per database even if the rebuild below throws.
                await applicationSettingsService.SetValueAsync(ApplicationSettingKey.DravezaRetailOwnRscRepairDone, true.ToString());
                forcedRepair = true;
                logger.LogWarning("MM-1341 one-time repair: DRAVEZA retail may have been written from the wrong RSC by an earlier build. Forcing a main-table rebuild to re-price from this store's own RSC.");
            }

            // Change-detection: skip the cross-table scan if the vendor catalog is unchanged.
            var catalogTable = applicationSettingsService.CatalogVendorType() switch
            {
                VendorTypeEnum.DRAVEZA => "DRAVEZACatalogRecords",
                VendorTypeEnum.Ace or VendorTypeEnum.AceNet => "AceCatalogRecords",
                _ => null
            };

            // Vendor types outside the switch leave catalogTable null, which skips the marker
            // shortcut, so those stores scan every startup.
            var currentMarker = string.Empty;
            if (catalogTable is not null)
            {
                // The marker is the highest RowVersion of the catalog table as text, so any change
                // that raises it forces a new scan. An empty table gives NULL, which becomes
                // string.Empty. The 600-second timeout covers large catalogs.
                currentMarker = await databaseService.QueryFirstOrDefaultAsync<string>(
                    $"SELECT CONVERT(varchar(30), MAX(CONVERT(bigint, RowVersion))) FROM [{catalogTable}]", commandTimeout: 600) ?? string.Empty;

                var lastMarker = applicationSettingsService.GetValue<string>("MainTableFreshnessVendorMarker", string.Empty);
                // An empty marker never counts as a match, and a forced repair ignores the marker,
                // so in both cases the code continues to the scan or rebuild.
                if (!forcedRepair && !string.IsNullOrEmpty(currentMarker) && currentMarker == lastMarker)
                {
                    logger.LogInformation("Main-table freshness: vendor catalog unchanged since last verify (marker {Marker}); skipping scan.", currentMarker);
                    return;
                }
            }

            // The status text is set before the splash is shown, and ShowSplashScreenImmediate
            // repeats it, so the label is correct whether or not a splash was already up.
            SetSplashScreenState("Verifying pricing data...");

            // Keep the splash up and status-labelled for the entire check.
            if (!_splashVisible)
            {
                ShowSplashScreenImmediate("Verifying pricing data...");
                ownsSplash = true;
            }

            // The scan builds #vd from the vendor catalog once, then runs under SET NOCOUNT ON so
            // the caller receives only the first drifting table name, or NULL when none drifts.
            var scanSql = @"
SET NOCOUNT ON;
IF OBJECT_ID('tempdb..#vd') IS NOT NULL DROP TABLE #vd;
SELECT SKU, Cost INTO #vd FROM MMVendorData WHERE Cost > 0;
CREATE INDEX IX_vd_sku ON #vd (SKU) INCLUDE (Cost);

DECLARE @t sysname, @firstDrift sysname = NULL, @driftRows int, @cmpRows int, @sql nvarchar(max);
DECLARE tbls CURSOR LOCAL FAST_FORWARD FOR
    SELECT name FROM sys.tables WHERE type = N'U' AND (name = 'mainTable' OR name LIKE '%_mainTable');
OPEN tbls;
FETCH NEXT FROM tbls INTO @t;
WHILE @@FETCH_STATUS = 0 AND @firstDrift IS NULL
BEGIN
    -- The drift flag is a per-row EXISTS subquery, so it must be computed in a derived table:
    -- SQL Server forbids a subquery inside an aggregate (SUM(CASE WHEN EXISTS(...))).
    SET @sql = N'SELECT @cmp = COUNT(*), @drift = ISNULL(SUM(x.isDrift), 0)
        FROM (
            SELECT CASE WHEN NOT EXISTS (SELECT 1 FROM #vd v WHERE v.SKU = m.SKU AND ABS(m.Cost2 - v.Cost) <= 0.005) THEN 1 ELSE 0 END AS isDrift
            FROM [' + @t + N'] m
            WHERE NULLIF(m.Cost2, 0) IS NOT NULL
              AND EXISTS (SELECT 1 FROM #vd v WHERE v.SKU = m.SKU)
        ) x';
    EXEC sp_executesql @sql, N'@cmp int OUTPUT, @drift int OUTPUT', @cmp = @cmpRows OUTPUT, @drift = @driftRows OUTPUT;
    IF @driftRows >= 50 AND @cmpRows > 0 AND (@driftRows * 100.0 / @cmpRows) >= 5
        SET @firstDrift = @t;
    FETCH NEXT FROM tbls INTO @t;
END
CLOSE tbls;
DEALLOCATE tbls;
DROP TABLE #vd;
SELECT @firstDrift;";

            // A forced repair skips the scan and goes straight to the rebuild. In the scan, a
            // compared row has a non-zero Cost2 and a SKU present in the priced vendor data. It
            // drifts when no vendor cost for that SKU lies within 0.005. A table is reported only
            // when at least 50 rows drift and they are at least 5% of those compared. For example,
            // 60 of 1,000 (6%) triggers a rebuild, while 80 of 2,000 (4%) does not. Tables are
            // visited in cursor order and the loop stops at the first hit.
            if (!forcedRepair)
            {
                // The scan walks the mainTable-shaped tables and stops at the first one that drifts.
                var driftedTable = await databaseService.QueryFirstOrDefaultAsync<string>(scanSql, commandTimeout: 600);

                // NULL from the scan means no table passed both thresholds.
                if (string.IsNullOrEmpty(driftedTable))
                {
                    // Saving the marker only after a clean scan lets the next startup skip the
                    // scan until the catalog changes.
                    if (catalogTable is not null && !string.IsNullOrEmpty(currentMarker))
                    {
                        await applicationSettingsService.SetValueAsync("MainTableFreshnessVendorMarker", currentMarker);
                    }

                    logger.LogInformation("Main-table freshness check: no drift detected.");
                    return;
                }

                logger.LogWarning(
                    "Main-table drift detected in [{Table}] (Cost2 matches no priced MMVendorData row) — forcing rebuild to self-heal.",
                    driftedTable);
            }

            // The rest of the method queues post-update steps and then runs them. Each
            // PostUpdateProcessingStep call with AddRemoveType.Add registers one step for
            // ProcessStepsAfterPopulateMainDataset.
            SetSplashScreenState("Refreshing pricing data...");

            PostUpdateProcessingStep(
                new PostUpdateProcessingAddRemoveEventArg(
                    PostUpdateProcessingStepType.RepopulateMainTables,
                    PostUpdateProcessingAddRemoveEventArg.AddRemoveType.Add));

            // Schedule the POS main-file step as well, as a POS main-file change would.
            PostUpdateProcessingStep(
                new PostUpdateProcessingAddRemoveEventArg(
                    PostUpdateProcessingStepType.POSMainFile,
                    PostUpdateProcessingAddRemoveEventArg.AddRemoveType.Add));

            // Additional steps for POS databases that use the POS main table.
            if (applicationSettingsService.PointOfSaleSystem
                .UsePOSMainTable(applicationSettingsService.StoreNumber))
            {
                // The MMMainTableUpdated step is left out for the ProCount and ProCounterCloud
                // point-of-sale types. The other three steps are queued for every system that uses
                // the POS main table.
                if (applicationSettingsService.PointOfSaleSystemType !=
                    PointOfSaleSystemTypeEnum.ProCount &&
                    applicationSettingsService.PointOfSaleSystemType !=
                    PointOfSaleSystemTypeEnum.ProCounterCloud)
                {
                    PostUpdateProcessingStep(
                        new PostUpdateProcessingAddRemoveEventArg(
                            PostUpdateProcessingStepType.MMMainTableUpdated,
                            PostUpdateProcessingAddRemoveEventArg.AddRemoveType.Add));
                }

                PostUpdateProcessingStep(
                    new PostUpdateProcessingAddRemoveEventArg(
                        PostUpdateProcessingStepType.ItemQuantPrice,
                        PostUpdateProcessingAddRemoveEventArg.AddRemoveType.Add));
                PostUpdateProcessingStep(
                    new PostUpdateProcessingAddRemoveEventArg(
                        PostUpdateProcessingStepType.ItemList,
                        PostUpdateProcessingAddRemoveEventArg.AddRemoveType.Add));
                PostUpdateProcessingStep(
                    new PostUpdateProcessingAddRemoveEventArg(
                        PostUpdateProcessingStepType.POSMainFile,
                        PostUpdateProcessingAddRemoveEventArg.AddRemoveType.Add));
            }

            // The queued steps run here, while the splash still shows 'Refreshing pricing
            // data...'.
            await ProcessStepsAfterPopulateMainDataset();

            // The marker is saved only after the rebuild finishes. If anything above throws, the
            // catch skips this line and the next startup checks again.
            if (catalogTable is not null && !string.IsNullOrEmpty(currentMarker))
            {
                await applicationSettingsService.SetValueAsync("MainTableFreshnessVendorMarker", currentMarker);
            }

            logger.LogInformation("Main-table drift self-heal complete.");
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Main-table freshness check encountered an error");
        }
        finally
        {
            // Runs on every exit path, including the early returns after the splash was shown, so
            // a splash this method opened never stays up.
            if (ownsSplash)
                HideSplashScreenImmediate();
        }
    }

    #endregion

    #region Support Issues Menu

    private async Task CheckOpenSupportIssuesAsync()
    {
        // Refreshing once before the timer starts lets the menu show issues right away instead of
        // after the first 30-minute interval.
        await RefreshOpenSupportIssuesAsync();
        StartIssuePollingTimer();
    }

    private void StartIssuePollingTimer()
    {
        // DispatcherTimer raises Tick on the dispatcher thread, so each poll starts on the UI
        // thread.
        _issuePollingTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(30) };
        // The async handler cannot surface exceptions to the timer. RefreshOpenSupportIssuesAsync
        // catches its own failures, so a failed poll leaves the timer running.
        _issuePollingTimer.Tick += async (_, _) => await RefreshOpenSupportIssuesAsync();
        _issuePollingTimer.Start();
    }

    private async Task RefreshOpenSupportIssuesAsync()
    {
        try
        {
            var storeNumber = applicationSettingsService.StoreNumber;
            var vendorId = applicationSettingsService.PrimaryVendorId;
            // Without a store number and a positive vendor id the API is not called, and every
            // bound property keeps its previous value.
            if (string.IsNullOrEmpty(storeNumber) || vendorId <= 0)
                return;

            var response = await apiClientService.GetOpenIssuesForStoreAsync(storeNumber, vendorId);
            // A null response or null Issues list becomes an empty list. Issues whose Status is
            // Closed, Resolved or ClosedResolved are dropped. A null Status passes the filter and
            // counts as open.
            var issues = (response?.Issues ?? [])
                .Where(i => i.Status is not ("Closed" or "Resolved" or "ClosedResolved"))
                .ToList();
            var count = issues.Count;

            // All bound properties and collections are updated inside one dispatcher call, so the
            // UI never sees the counts and the lists out of step.
            await dispatcher.InvokeAsync(() =>
            {
                HasOpenSupportIssues = count > 0;
                // This flag counts the unfiltered list, closed issues included. A null response
                // makes the comparison false.
                HasAnySupportIssues = response?.Issues?.Count > 0;
                HasSingleOpenIssue = count == 1;
                HasMultipleOpenIssues = count > 1;
                OpenSupportIssueCount = count;

                // The pill shows the most urgent status present, in the order New, then
                // InProgress. ReadyForTesting is the fallback, including when no issue is open or
                // the statuses are something else.
                OpenIssuesPillStatus = issues.Any(i => i.Status == "New") ? "New"
                    : issues.Any(i => i.Status == "InProgress") ? "InProgress"
                    : "ReadyForTesting";

                // With zero issues the join is empty, so the tooltip is just the two newlines and
                // 'Click to view'. With two issues it reads '#1 title (id)', a newline, '#2 title
                // (id)', then the click hint.
                OpenSupportIssuesTooltip = count == 1
                    ? $"{issues[0].Title} ({issues[0].PublicId}) — click to view"
                    : string.Join("\n", issues.Select((iss, idx) => $"#{idx + 1} {iss.Title} ({iss.PublicId})"))
                      + "\n\nClick to view";

                // A count of zero yields '0 Support Issues'. Only exactly one issue switches to
                // showing its PublicId.
                OpenSupportIssuesPillText = count == 1
                    ? $"Support Issue {issues[0].PublicId}"
                    : $"{count} Support Issues";

                SupportIssuesMenuHeader = count == 1 ? "Support Issue" : "Support Issues";

                // All three collections are cleared and rebuilt on every poll, so issues closed
                // since the last refresh disappear from the menu.
                OpenSupportIssues.Clear();
                ReadyForTestingIssues.Clear();
                SupportIssueMenuItems.Clear();

                for (var i = 0; i < issues.Count; i++)
                {
                    var issue = issues[i];
                    OpenSupportIssues.Add(issue);
                    if (issue.Status == "ReadyForTesting")
                        ReadyForTestingIssues.Add(issue);

                    // One command per issue is shared by its three sub-items.
                    // ExecuteIssueMenuActionAsync tells them apart by the ActionKey on the item it
                    // receives.
                    var cmd = new DelegateCommand<SupportIssueMenuItem>(
                        action => ExecuteIssueMenuActionAsync(action));

                    // The null-forgiving PublicId is copied into the issue entry and into all
                    // three sub-items.
                    SupportIssueMenuItems.Add(new SupportIssueMenuItem
                    {
                        DisplayName = $"#{i + 1} - {issue.Title} ({issue.PublicId})",
                        Description = TrimIssueDescription(issue.Description),
                        PublicId = issue.PublicId!,
                        SupportIssueMenuItems =
                        [
                            new() { Caption = "View Details Online", ActionKey = "view", PublicId = issue.PublicId!, Command = cmd },
                            new() { Caption = "Update Issue",        ActionKey = "update", PublicId = issue.PublicId!, Command = cmd },
                            new() { Caption = "Mark Issue Resolved", ActionKey = "resolve", PublicId = issue.PublicId!, Command = cmd }
                        ]
                    });
                }
            });
        }
        catch (Exception ex)
        {
            // Poll failures are logged only at debug level, and the previous menu state stays on
            // screen.
            logger.LogDebug(ex, "Open support issues check failed");
        }
    }

    private static string TrimIssueDescription(string? description)
    {
        // Null, empty and whitespace-only descriptions all collapse to an empty string.
        if (string.IsNullOrWhiteSpace(description))
            return "";
        var idx = description.IndexOf("System Information", StringComparison.OrdinalIgnoreCase);
        // Text from the 'System Information' heading onward is cut off. When the heading is at
        // index 0, the whole description is kept.
        if (idx > 0) description = description[..idx];
        // Lines are trimmed, which also strips a trailing '\r', and blank lines are dropped. For
        // example, "Printer jams\r\n\r\nafter update\nthird" gives three parts and returns
        // "Printer jams\nafter update".
        var parts = description.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return parts switch
        {
            [] => "",
            [var a] => a,
            [var a, var b, ..] => a + "\n" + b
        };
    }

    #endregion

    #region Post Initialization Tasks

    private async Task PerformPostInitializationTasksAsync()
    {
        // Menu visibility is refreshed before the window is raised, so the user first sees the
        // menus already in their final state.
        await RaiseMenuItemVisibilityAsync();

        BringWindowToFront();
    }

    /// <summary>
    /// Every five days, for DRAVEZA stores, grants directory permissions on the mailbox files folder.
    /// </summary>
    private async Task ProcessTorlaTecMaintenanceAsync()
    {
        // Runs at most once every five days. The interval check comes before the DRAVEZA and
        // store-number checks.
        if (!applicationSettingsService.OptionNeedsToRunAfterIntervalExceeds(
                ApplicationSettingKey.DRAVEZA_Last_Music_Matching_Download, TimeSpan.FromDays(5)))
        {
            // Once this check passes, the remaining tests can still return without granting
            // permissions.
            return;
        }

        // This gate uses SkuVendorType, not PrimaryVendorType as the other checks in this file do,
        // and it also requires a store number.
        if (applicationSettingsService.SkuVendorType() != VendorTypeEnum.DRAVEZA ||
            string.IsNullOrEmpty(applicationSettingsService.StoreNumber))
        {
            return;
        }

        // Permissions are granted on the MailBoxFiles subfolder of the licensing area under common
        // application data.
        DirectoryPermissionsHelper.GrantDirectoryPermissions(PathHelper.GetCommonApplicationDataLorraBexApplicationSubPath(LorraBexApplicationType.Licensing, "MailBoxFiles"));
        logger.LogDebug("DRAVEZA Mailbox cleanup completed");
    }

    /// <summary>
    /// Ensures MAP columns exist on all main tables for Ace vendor
    /// </summary>
    private async Task UpdateAceMainTableColumnsAsync()
    {
        // Only the Ace and AceNet primary vendor types get the MAP columns. All other vendors
        // return before the settings read.
        if (applicationSettingsService.PrimaryVendorType != VendorTypeEnum.Ace && applicationSettingsService.PrimaryVendorType != VendorTypeEnum.AceNet)
            return;

        // This flag read sits outside the try block, so a failure here propagates to the caller.
        var alreadyDone = await applicationSettingsService.GetValueAsync<bool>(ApplicationSettingKey.AceMapColumnsOnMainTablesUpdated, false);
        if (alreadyDone) return;

        try
        {
            var mainTableNames = await databaseService.GetMainTablesToSearchAsync(new Dictionary<string, List<string>>());
            // The base mainTable is always added. The case-insensitive Contains stops a second
            // entry when the list already holds it in any casing.
            if (!mainTableNames.Contains("mainTable", StringComparer.OrdinalIgnoreCase))
                mainTableNames.Add("mainTable");

            var columns = new[]
            {
                ("Ace_MapPriceAmt", "decimal(18,2)"),
                ("Ace_ImapPriceAmt", "decimal(18,2)"),
                ("Ace_MapLastUpdate", "datetime")
            };

            foreach (var table in mainTableNames)
            {
                // The literal form doubles single quotes for use inside '...' strings, and the
                // identifier form doubles ']' for use inside [...]. For example, O'Brien becomes
                // 'O''Brien'.
                var tableLiteral = table.Replace("'", "''");
                var tableIdentifier = table.Replace("]", "]]");
                foreach (var (colName, colType) in columns)
                {
                    // Each statement checks that the table exists and the column is missing, so
                    // missing tables are skipped and a repeated run changes nothing.
                    await databaseService.ExecuteAsync(
                        $"IF EXISTS (SELECT * FROM sysobjects WHERE name = '{tableLiteral}' and xtype = 'U') " +
                        $"AND NOT EXISTS (SELECT * FROM sys.columns WHERE object_id = OBJECT_ID(N'{tableLiteral}') AND name = '{colName}') " +
                        $"ALTER TABLE [{tableIdentifier}] ADD [{colName}] {colType} NULL;", commandTimeout: 300);
                }
            }

            // The done flag is saved only after every table succeeds. An exception skips it, so
            // the whole pass is retried on the next start.
            await applicationSettingsService.SetValueAsync(ApplicationSettingKey.AceMapColumnsOnMainTablesUpdated, "true");
            // The logged count covers every table name visited, including tables that were absent
            // or already had the columns.
            logger.LogInformation("Ace MAP columns added to {Count} main tables", mainTableNames.Count);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Error adding Ace MAP columns to main tables");
        }
    }

    /// <summary>
    /// Ensures ListPrice column exists on all main tables
    /// </summary>
    private async Task EnsureListPriceColumnAsync()
    {
        // This one-time flag is checked for every vendor type, unlike the Ace MAP columns, which
        // are limited to Ace vendors.
        var alreadyDone = await applicationSettingsService.GetValueAsync<bool>(ApplicationSettingKey.ListPriceColumnOnMainTablesUpdated, false);
        if (alreadyDone) return;

        try
        {
            // The table list, escaping and existence guards follow the same pattern as
            // UpdateAceMainTableColumnsAsync, adding the single ListPrice column.
            var mainTableNames = await databaseService.GetMainTablesToSearchAsync(new Dictionary<string, List<string>>());
            if (!mainTableNames.Contains("mainTable", StringComparer.OrdinalIgnoreCase))
                mainTableNames.Add("mainTable");

            foreach (var table in mainTableNames)
            {
                var tableLiteral = table.Replace("'", "''");
                var tableIdentifier = table.Replace("]", "]]");
                await databaseService.ExecuteAsync(
                    $"IF EXISTS (SELECT * FROM sysobjects WHERE name = '{tableLiteral}' and xtype = 'U') " +
                    $"AND NOT EXISTS (SELECT * FROM sys.columns WHERE object_id = OBJECT_ID(N'{tableLiteral}') AND name = 'ListPrice') " +
                    $"ALTER TABLE [{tableIdentifier}] ADD [ListPrice] decimal(18,2) NULL;", commandTimeout: 300);
            }

            // As with the MAP columns, the flag is written only after all tables are processed, so
            // a failure means a full retry on the next start.
            await applicationSettingsService.SetValueAsync(ApplicationSettingKey.ListPriceColumnOnMainTablesUpdated, "true");
            logger.LogInformation("ListPrice column added to {Count} main tables", mainTableNames.Count);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Error adding ListPrice column to main tables");
        }
    }

    #endregion
}
