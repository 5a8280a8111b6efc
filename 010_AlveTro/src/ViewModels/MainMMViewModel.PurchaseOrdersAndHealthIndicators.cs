using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Xpf.Core;
using AlveTro.Common;
using AlveTro.Common.Enums;
using AlveTro.Common.Models;
using AlveTro.Common.Services;
using AlveTro.Services.ConfigurationServices;
using AlveTro.DataImport.Helpers;
using AlveTro.DataImport.Services;
using AlveTro.Database.Extensions;
using AlveTro.Extensions;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using AlveTro.Helper.Views;
using AlveTro.Services;
using AlveTro.Startup.Services;
using AlveTro.Views;
using System.Windows;
using AlveTro.Common.Helper;
using AlveTro.Services.Screenshots;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace AlveTro.ViewModels;

public partial class MainMMViewModel : ViewModelBase, IDisposable, IWhatsNewUi
{
    #region Targeted instance declarations

    /// <summary>
    /// Build and apply the purchase-order (PO) labels — one yard's file per label. Each file's item SKUs
    /// are tagged with its label, one number per yard, so every pricing strategy's PO Number list offers
    /// those numbers and live repricing focuses on just that order's items. An item the yard's file
    /// doesn't carry but that is in the Do it Best catalog is added — through the same ADD process Add
    /// Items uses — and tagged. Best effort: never abandons the import.
    /// </summary>
    private async Task<PurchaseOrderProcessingResult> ProcessBisTrackPurchaseOrdersAsync()
    {
        try
        {
            if (applicationSettingsService.PointOfSaleSystemType != PointOfSaleSystemTypeEnum.BisTrack)
            {
                logger.LogInformation("Purchase orders: skipped — the point of sale resolved as {PosType}, and PO files are BisTrack-only.", applicationSettingsService.PointOfSaleSystemType);
                return PurchaseOrderProcessingResult.None;
            }

            var importFolder = applicationSettingsService.GetDefaultImportPath();
            if (string.IsNullOrWhiteSpace(importFolder) || !Directory.Exists(importFolder))
            {
                logger.LogWarning("Purchase orders: import folder '{Folder}' is not set or does not exist — no PO files could be read.", importFolder ?? "(not set)");
                return PurchaseOrderProcessingResult.None;
            }

            var poFiles = RSImportFileHelperService.FindPurchaseOrderFiles(importFolder);
            if (poFiles.Length == 0)
            {
                // Say that one was looked for — a customer who expects a PO file and sees nothing must be
                // able to tell "no files" apart from a per-file read failure.
                logger.LogInformation(
                    "Purchase orders: no PO*.csv found in '{Folder}' or its subfolders.",
                    importFolder);
            }
            else
            {
                logger.LogInformation(
                    "Purchase orders: found {Count} PO file(s) under '{Folder}': {Files}",
                    poFiles.Length, importFolder,
                    string.Join(", ", poFiles.Select(f => Path.GetRelativePath(importFolder, f))));
            }

            var posName = applicationSettingsService.PointOfSaleSystemTypeName;
            var poCount = 0;
            var taggedTotal = 0;
            var addedTotal = 0;
            var notInCatalogTotal = 0;
            var failedTagBatches = 0;
            var skippedNoBranch = new List<PurchaseOrderReadinessItem>();

            // Which PO labels each yard's data now carries — fed to the cleanup below.
            var appliedLabelsByTable = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

            foreach (var file in poFiles)
            {
                var po = rsImportFileHelperService.ReadPurchaseOrderFile(file);
                if (po is null || po.Skus.Count == 0)
                {
                    logger.LogWarning("Purchase orders: '{File}' could not be read as a BisTrack PO — skipping.", Path.GetFileName(file));
                    continue;
                }

                // The Store column is the authority for which yard a PO is for. Without one the order
                // cannot be tagged.
                if (po.Branch is "0" or "")
                {
                    logger.LogWarning(
                        "Purchase orders: '{File}' has no usable Store column, so its yard is unknown (PO {PoNumber}, {Count} item(s)) — skipping. The PO export must include the Store column.",
                        Path.GetFileName(file), po.PoNumber, po.Skus.Count);
                    continue;
                }

                // One PO per yard: tag that yard's items with the order's number, into the same
                // <POS>_<yard>_mainTable the import built.
                var mainTable = posName + "_" + po.Branch + "_mainTable";

                // No table for this yard → nothing to tag, and cheaper to say so up front than to let the
                // PO-Number list (built per table) stay empty with no explanation. Logged once per PO.
                if (!await databaseService.TableExistsAsync(mainTable))
                {
                    logger.LogWarning(
                        "PO {Label}: yard {Branch} has no data in AlveTro ([{Table}] does not exist), so its {Count} item(s) cannot be tagged — import that yard's file first.",
                        po.Label, po.Branch, mainTable, po.Skus.Count);
                    skippedNoBranch.Add(new PurchaseOrderReadinessItem(po.Label, po.Branch, po.Skus.Count, YardHasData: false));
                    continue;
                }

                poCount++;
                SetSplashScreenState($"Processing PO {po.Label} ({po.Skus.Count} items)");

                if (!appliedLabelsByTable.TryGetValue(mainTable, out var labels))
                {
                    appliedLabelsByTable[mainTable] = labels = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                }
                labels.Add(po.Label);

                // Which of the PO's SKUs this yard's file already carries (chunked to stay well under the
                // SQL parameter limit). The yard comes from the file, so the table name is quoted.
                var quotedTable = "[" + mainTable.Replace("]", "]]") + "]";
                var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Chunks of 1000 SKUs keep each IN list far below SQL Server's limit of about 2100
                // parameters per command. A PO with 2,500 SKUs runs three queries: 1000, 1000 and
                // 500.
                foreach (var chunk in po.Skus.Chunk(1000))
                {
                    var rows = await databaseService.QueryAsync<string>(
                        "SELECT SKU FROM " + quotedTable + " WHERE SKU IN @skus",
                        new { skus = chunk }, 600, false);
                    foreach (var s in rows ?? [])
                    {
                        if (!string.IsNullOrWhiteSpace(s))
                        {
                            // SKUs are trimmed and compared ignoring case, so "ab12 " in the table
                            // matches "AB12" in the PO file. A SKU that differs only by padding
                            // still counts as present and is not sent to the catalog add.
                            existing.Add(s.Trim());
                        }
                    }
                }

                // Add the missing ones through the same ADD process Add Items uses. Anything the catalog
                // can't resolve is counted and logged for the closeout.
                var addedHere = 0;
                var notFoundHere = 0;
                // Only SKUs the yard's table lacks go to the catalog add. Those that exist are
                // tagged by the UPDATE below without being added again.
                var missing = po.Skus.Where(s => !existing.Contains(s))
                                     .Select(s => new CatalogAddItemSkuDetail { SKU = s, Store = po.Branch })
                                     .ToList();
                if (missing.Count > 0)
                {
                    var results = new List<CatalogImportSkuResult>();
                    await AddCatalogItemsToStore(missing, parallelMode: true, results);
                    // Only results whose Status is exactly "Added" count as added. Any other
                    // status falls into the not-in-catalog count, because notFoundHere is missing
                    // minus added.
                    var addedSkus = new HashSet<string>(
                        results.Where(r => r.Status == "Added").Select(r => r.SKU),
                        StringComparer.OrdinalIgnoreCase);

                    // Finish each added item exactly as Add Items does, so the item is tracked rather
                    // than silently new in every strategy's repricing.
                    var addedMissing = missing.Where(m => addedSkus.Contains(m.SKU)).ToList();
                    if (addedMissing.Count > 0)
                    {
                        await TrackManualCatalogItemsAsync(addedMissing);
                    }

                    addedHere = addedSkus.Count;
                    addedTotal += addedHere;
                    // Worked example: 40 missing SKUs with 31 added gives 9 not in catalog. The
                    // log lists at most 25 of the unresolved SKUs, so a large PO does not flood
                    // one log line.
                    notFoundHere = missing.Count - addedHere;
                    if (notFoundHere > 0)
                    {
                        notInCatalogTotal += notFoundHere;
                        logger.LogWarning(
                            "PO {Label}: {Count} item(s) are neither in yard {Branch} nor the Do it Best catalog and were not added: {Skus}",
                            po.Label, notFoundHere, po.Branch,
                            string.Join(", ", missing.Select(m => m.SKU).Where(s => !addedSkus.Contains(s)).Take(25)));
                    }
                }

                // A batch whose update fails (negative count) is counted and logged, so the closeout
                // never silently reports a wrong count.
                var taggedHere = 0;
                // Tagging covers every SKU in the PO, both existing and just added, so the add
                // step must finish first. Otherwise new rows would not exist yet for the UPDATE to
                // tag.
                foreach (var chunk in po.Skus.Chunk(1000))
                {
                    var n = await databaseService.ExecuteAsync(
                        "UPDATE " + quotedTable + " SET User1 = @label WHERE SKU IN @skus",
                        new { label = po.Label, skus = chunk }, commandTimeout: 300);
                    // A negative count is the failure signal from ExecuteAsync. Adding it to
                    // taggedHere would shrink the reported total, so it is counted apart and
                    // skipped.
                    if (n < 0)
                    {
                        failedTagBatches++;
                        logger.LogWarning(
                            "PO {Label}: a tag batch of {Count} SKU(s) failed against [{Table}] — see the SQL error logged above.",
                            po.Label, chunk.Length, mainTable);
                        continue;
                    }
                    // taggedHere counts rows updated, not distinct SKUs. A SKU on several rows of
                    // the table adds more than one to the count.
                    taggedHere += n;
                }
                taggedTotal += taggedHere;
                logger.LogInformation(
                    "PO {Label}: tagged {Count} of {Listed} item(s) ({New} added new, {NotFound} not in catalog) in [{Table}]",
                    po.Label, taggedHere, po.Skus.Count, addedHere, notFoundHere, mainTable);
            }

            // Clear labels the refreshed PO files no longer carry — without it a processed order's stale
            // numbers linger in the PO Number lists.
            var clearedPOs = await ClearStalePurchaseOrderTagsAsync(posName, appliedLabelsByTable);

            if (poCount > 0)
            {
                logger.LogInformation(
                    "BisTrack PO processing: {POs} PO file(s), {Tagged} tag update(s), {Added} new item(s) added, {NotFound} not in catalog, {Failed} failed tag batch(es), {Cleared} closed PO(s) cleared.",
                    poCount, taggedTotal, addedTotal, notInCatalogTotal, failedTagBatches, clearedPOs);
                // The field is surfaced only when at least one PO was applied. A run that only
                // cleared labels leaves the view as it is.
                await EnsureTagFieldIsUsableAsync("User1", "PO Number");
            }
            return new PurchaseOrderProcessingResult(
                Ran: true,
                FilesFound: poFiles.Length,
                POsApplied: poCount,
                TaggedItems: taggedTotal,
                AddedItems: addedTotal,
                NotInCatalog: notInCatalogTotal,
                SkippedNoBranch: skippedNoBranch,
                SearchedFolder: importFolder,
                FailedTagBatches: failedTagBatches,
                ClearedPOs: clearedPOs);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "ProcessBisTrackPurchaseOrdersAsync failed");
            NotifyImportError("Purchase-order files could not be processed. The import itself completed normally.", "Purchase Orders", ex);
            return PurchaseOrderProcessingResult.None;
        }
    }

    /// <summary>
    /// Clears PO labels from this point of sale's yard tables that no current PO file carries any more.
    /// Returns the number of distinct labels cleared. Best effort: failures are logged and skipped.
    /// </summary>
    private async Task<int> ClearStalePurchaseOrderTagsAsync(string posName, Dictionary<string, HashSet<string>> appliedLabelsByTable)
    {
        var cleared = 0;
        try
        {
            var prefix = posName + "_";
            var yardTables = databaseService.MainTableNameList(false)
                .Where(t => t.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && t.EndsWith("_mainTable", StringComparison.OrdinalIgnoreCase));

            foreach (var mainTable in yardTables)
            {
                // A table with no current PO gets an empty keep list. The filter then drops the
                // NOT IN clause, because "NOT IN" with an empty list is not valid SQL.
                var keep = appliedLabelsByTable.TryGetValue(mainTable, out var labels) ? labels.ToArray() : Array.Empty<string>();
                var filter = keep.Length != 0
                    ? "User1 IS NOT NULL AND User1 <> '' AND User1 NOT IN @keep"
                    : "User1 IS NOT NULL AND User1 <> ''";

                // The stale labels are read first so that a table with nothing stale skips the
                // UPDATE. The distinct labels also give the count reported as cleared.
                var stale = await databaseService.QueryAsync<string>(
                    "SELECT DISTINCT User1 FROM [" + mainTable + "] WHERE " + filter,
                    new { keep }, 600, false) ?? new List<string>();
                if (stale.Count == 0)
                {
                    continue;
                }

                // The UPDATE uses the same filter as the SELECT, so it clears exactly the labels
                // just counted. One bad table is logged, and the remaining tables are still
                // processed.
                var rows = await databaseService.ExecuteAsync(
                    "UPDATE [" + mainTable + "] SET User1 = NULL WHERE " + filter,
                    new { keep }, commandTimeout: 300);
                if (rows < 0)
                {
                    logger.LogWarning(
                        "Purchase orders: could not clear {Count} closed PO label(s) from [{Table}] — see the SQL error logged above.",
                        stale.Count, mainTable);
                }
                else
                {
                    // cleared sums distinct labels per table. A label present in two yard tables
                    // is counted twice.
                    cleared += stale.Count;
                    logger.LogInformation(
                        "Purchase orders: cleared closed PO label(s) {Labels} from {Rows} row(s) in [{Table}] (no PO file carries them any more).",
                        string.Join(", ", stale), rows, mainTable);
                }
            }
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Purchase orders: could not clear closed PO labels");
        }
        return cleared;
    }

    /// <summary>
    /// Makes sure the given tag field is offered in the current selection box view: when a non-default
    /// view carries it on none of its tabs, it is added to the first visible tab.
    /// </summary>
    private async Task EnsureTagFieldIsUsableAsync(string field, string displayName)
    {
        try
        {
            var cache = AlveTro.Extensions.DI.Get<ISelectionListCache>();
            // Dummy items for this field are removed from the selection-list cache before the view
            // is checked.
            if (cache != null) await cache.DeleteDummyItemsAsync(field);

            var activeView = viewManagerViewModel.CurrentSelectionBoxView;
            // The default view is never changed. Fields are added only to a custom view the user
            // has chosen.
            if (activeView is null || activeView.IsDefault) return;

            // Already surfaced somewhere in this View (any tab) — leave it alone.
            if (activeView.Tabs.Any(t => t.Fields.Contains(field, StringComparer.OrdinalIgnoreCase))) return;

            // "First visible" means the lowest VisibleIndex. An empty Tabs list leaves the field
            // unsurfaced with no log entry.
            var visibleTab = activeView.Tabs.OrderBy(t => t.VisibleIndex).FirstOrDefault();
            if (visibleTab is null) return;

            visibleTab.AddSelectionBoxTabField(new MainTableField(field));
            logger.LogInformation("Added the {Field} field to selection box view '{View}' (tab '{Tab}').", displayName, activeView.ViewName, visibleTab.TabName);

            // Assigning CurrentSelectionBoxView is what actually makes the tab render its fields.
            viewManagerViewModel.CurrentSelectionBoxView = activeView;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Could not surface the {Field} selection box", displayName);
        }
    }

    private void ReportPurchaseOrderOutcome(PurchaseOrderProcessingResult po)
    {
        // Nothing to say when no PO file exists anywhere and nothing was cleared — quiet for every
        // non-PO-based customer.
        if (!po.Ran || (po.FilesFound == 0 && po.ClearedPOs == 0))
        {
            return;
        }

        var lines = new List<string>();
        if (po.ClearedPOs > 0)
        {
            lines.Add($"{po.ClearedPOs} closed purchase order(s) removed from the PO Number list (their PO files are gone).");
        }
        if (po.POsApplied > 0)
        {
            lines.Add($"Applied {po.POsApplied} purchase order(s): {po.TaggedItems} item(s) tagged, {po.AddedItems} new item(s) added.");
            if (po.NotInCatalog > 0)
            {
                lines.Add($"{po.NotInCatalog} item(s) are not in the Do it Best catalog and could not be added — see the log for the SKUs.");
            }
            if (po.FailedTagBatches > 0)
            {
                lines.Add($"{po.FailedTagBatches} batch(es) of items could not be tagged because the database update failed — see the log. Those items will not appear under their PO Number.");
            }
            if (po.TaggedItems > 0)
            {
                lines.Add("Select the PO Number to price just that order's items.");
            }
            else
            {
                lines.Add("None of these items could be tagged, so the order will not appear in the PO Number list. Its items are in neither the yard's data nor the Do it Best catalog — check the log for the SKUs.");
            }
        }

        lines.AddRange(PurchaseOrderReadiness.BuildYardHasNoDataLines(po.SkippedNoBranch));

        // This fires only when files existed but each was unreadable or lacked a Store column.
        // Yards with no data have their own lines above, so they are excluded here.
        if (po.FilesFound > 0 && po.POsApplied == 0 && po.SkippedNoBranch.Count == 0)
        {
            lines.Add($"{po.FilesFound} purchase-order file(s) were found but none could be read. See the log for details.");
        }
        if (lines.Count == 0)
        {
            return;
        }
        // The splash is hidden before the modal box is shown, so the message is not left behind
        // it.
        HideSplashScreen();
        MessageBoxService.ShowMessage(string.Join("\n\n", lines), "Purchase Orders", MessageButton.OK, MessageIcon.Information);
    }
    #endregion

    #region Startup performance and events

    /// <summary>
    /// True while the runtime repair service reports the .NET 10 Desktop Runtime on this PC as damaged.
    /// Drives the title-bar indicator's visibility. Disappears by itself once a repair run comes back clean.
    /// </summary>
    public virtual bool RuntimeDamagedVisible { get; set; }

    /// <summary>
    /// Lazily resolves the runtime-repair service — null when the host has no DI registration for it,
    /// which simply disables the indicator.
    /// </summary>
    private IRuntimeRepairService? RuntimeRepair => _runtimeRepairService
        ??= AlveTro.Extensions.DI.Get<IRuntimeRepairService>();

    private void StartRuntimeHealthIndicator()
    {
        var service = RuntimeRepair;
        if (service is null)
        {
            return;
        }

        if (!_runtimeHealthSubscribed)
        {
            // The subscription is guarded by a flag, so calling Start again only refreshes the
            // indicator. It never adds a second handler.
            service.StateChanged += (_, _) =>
            {
                // StateChanged may fire off the main thread — hop to the dispatcher before touching the
                // bound property.
                ExecuteOnDispatcher(RefreshRuntimeHealthIndicator, System.Windows.Threading.DispatcherPriority.Normal);
            };
            _runtimeHealthSubscribed = true;
        }

        RefreshRuntimeHealthIndicator();
    }

    private void RefreshRuntimeHealthIndicator()
    {
        var service = RuntimeRepair;
        // A missing service counts as not damaged, so the badge stays hidden.
        var damaged = service?.IsDamaged == true;
        RuntimeDamagedVisible = damaged;
        RuntimeDamagedTooltip = damaged
            ? "The .NET 10 Desktop Runtime on this PC is damaged — missing: "
              + string.Join(", ", service!.MissingFiles)
              + ".\nClick to run the repair script."
            : string.Empty;
    }

    /// <summary>
    /// The runtime-health badge: opens the repair window, then refreshes the indicator.
    /// </summary>
    [Command]
    public async Task RuntimeRepairBadgeClicked()
    {
        var service = RuntimeRepair;
        if (service is null)
        {
            return;
        }

        await service.ShowRepairDialogAsync();

        RefreshRuntimeHealthIndicator();
    }

    /// <summary>
    /// True while write access to the settings folder is blocked (see
    /// <see cref="ISettingsFolderRepairService"/>). Drives the title-bar indicator's visibility.
    /// Disappears by itself once a repair succeeds.
    /// </summary>
    public virtual bool SettingsBlockedVisible { get; set; }

    private ISettingsFolderRepairService? SettingsFolderRepair => _settingsFolderRepairService
        ??= AlveTro.Extensions.DI.Get<ISettingsFolderRepairService>();

    private void StartSettingsHealthIndicator()
    {
        var service = SettingsFolderRepair;
        if (service is null)
        {
            return;
        }

        if (!_settingsHealthSubscribed)
        {
            service.StateChanged += (_, _) =>
                ExecuteOnDispatcher(RefreshSettingsHealthIndicator, System.Windows.Threading.DispatcherPriority.Normal);
            _settingsHealthSubscribed = true;
        }

        RefreshSettingsHealthIndicator();
    }

    private void RefreshSettingsHealthIndicator()
    {
        var service = SettingsFolderRepair;
        var blocked = service?.IsBlocked == true;
        SettingsBlockedVisible = blocked;
        if (!blocked)
        {
            SettingsBlockedTooltip = string.Empty;
            return;
        }

        var sets = service!.LastReport;
        // Problems with no file name are shown as "the folder itself". Without a report, the
        // folder path is repeated in the text.
        var folder = sets is null ? service.SettingsFolderPath : string.Join(", ", sets.CriticalProblems.Select(p => p.FileName ?? "the folder itself"));

        SettingsBlockedTooltip = $"Windows is blocking AlveTro from saving to {service.SettingsFolderPath} — {folder}.\n" +
                                 "Your settings and database connection changes are not being saved.\nClick to fix it.";
    }

    /// <summary>
    /// The settings-access badge: opens the repair window, then refreshes the indicator.
    /// </summary>
    [Command]
    public async Task SettingsRepairBadgeClicked()
    {
        var service = SettingsFolderRepair;
        if (service is null)
        {
            return;
        }

        await service.ShowRepairDialogAsync();

        // Refresh now rather than waiting for the next state change.
        RefreshSettingsHealthIndicator();
    }

    /// <summary>
    /// Total startup time in seconds, set once the initial skeleton UI is usable
    /// (see <see cref="SetStartupCompleted"/>). Exposed for UI display / diagnostics.
    /// </summary>
    public virtual double StartupDuration { get; set; }

    /// <summary>Marks the initial startup pass complete and records the elapsed startup time.</summary>
    public void SetStartupCompleted(DateTime startTime)
    {
        StartupDuration = (DateTime.Now - startTime).TotalSeconds;
        logger.LogInformation("Startup completed in {Duration:F2} seconds", StartupDuration);
    }
    #endregion

    #region Database folder selection and import folder setup

    private async Task<bool> IsMicrosoftSybefenOleDb12InstalledAsync()
    {
        var ole = serviceProvider.GetRequiredService<IOleDbDriverService>();
        var result = await ole.CheckAsync();
        return result.Installed;
    }

    /// <summary>
    /// Performs all post-show startup work that should never be the blocking path for showing the main
    /// window: splash and lightweight local data first, then license checks, and the deferred work and
    /// startup prompts once the skeleton is ready.
    /// </summary>
    public async Task ProcessPostStartupAsync()
    {
        // Once the first pass has finished, later calls only run the post-initialization tasks and
        // skip the whole startup sequence.
        if (initialLoadCompleted)
        {
            await PerformPostInitializationTasksAsync();
            return;
        }

        // This guard stops a second call made while the first is still awaiting from running
        // startup twice. It is reset only near the end of the finally block.
        if (_isProcessingStartup)
        {
            logger.LogDebug("ProcessPostStartupAsync already in progress, skipping duplicate call");
            return;
        }

        _isProcessingStartup = true;
        var startTime = DateTime.Now;
        TopLoadingIsBusy = true;

        try
        {
            ShowSplashScreen();
            SetSplashScreenState("AlveTro is Starting");
            // Let the native splash and first shell frame paint before any work below can block the
            // dispatcher.
            await Task.Yield();
            await ValidateDemoModeStateOnStartupAsync();
            await DispatcherService.BeginInvoke(() =>
            {
                SaveApplicationVersion();
                SetMainWindowTitle();
            });

            // Load the up-front data the UI needs.
            await LoadApplicationDataAsync();

            // Process license/activation checks.
            await ProcessApplicationLicenseAsync();

            // Ensure the SKU exception table exists.
            try
            {
                // Failing to create the table is only logged, so startup continues without it.
                await databaseService.ExecuteAsync(MeltaNex.CreateSkuExceptionsTable(), commandTimeout: 300);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Unable to ensure SkuExceptions table");
            }

            pricingStrategyService.StartBackgroundInitialization();

            // Check access to the Backup folder.
            try
            {
                var backupAccess = serviceProvider.GetService<IBackupFolderAccessService>();
                if (backupAccess is not null)
                {
                    await backupAccess.EnsureAccessAsync();
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Backup folder ACL check failed during startup");
            }

            await CheckIsSupportMachineAsync();

            // An open support issue (filed by the operator from the Help panel) is surfaced during
            // startup.
            await CheckOpenSupportIssuesAsync();

            await RaiseMenuItemVisibilityAsync();
        }
        catch (Microsoft.Data.SqlClient.SqlException sqlEx)
        {
            HandleSqlException(sqlEx);
            logger.LogError(sqlEx, sqlEx.Message);
        }
        catch (Exception ex)
        {
            // Settings-file problems are handled upstream, before this runs — so anything reaching here
            // is a genuine startup failure.
            HideSplashScreen();

            MessageBoxService.Show(ex.Message, "Initialization Error", MessageBoxButton.OK, MessageBoxImage.Error);
            logger.LogError(ex, ex.Message);
        }
        finally
        {
            TopLoadingIsBusy = false;
            // The finally block runs even after a startup error, so the deferred work, timers and
            // indicators still start. initialLoadCompleted is set here, so a later call will not
            // retry the full startup.
            initialLoadCompleted = true;

            await ProcessDeferredStartupWorkAsync();
            await EnsureSplashClosedAsync("ProcessPostStartupAsync").ConfigureAwait(true);

            // Record the skeleton-ready time BEFORE the optional startup pop-ups, so the startup-time
            // diagnostics measure the app's own startup work — not however long the user leaves a
            // dialog sitting on screen.
            SetStartupCompleted(startTime);

            await NotifyBackgroundUpdateOnStartupAsync();
            _isProcessingStartup = false;
            await DispatcherService.BeginInvoke(() =>
            {
                OnStartupComplete?.Invoke(this, EventArgs.Empty);

            });
            // Refresh the training-materials catalog in the background once startup has completed.
            if (!ScreenshotMode.IsActive)
            {
                // This is fire-and-forget and is not awaited, so it never holds up the prompts
                // below.
                RefreshTrainingContentInBackgroundAsync();
            }

            if (!Debugger.IsAttached && !IsAutoUpdateTimerRunning && !ScreenshotMode.IsActive)
            {
                // Auto-update polling is hourly. It is never started under a debugger or in
                // screenshot mode, and the running check prevents a second timer.
                StartAutoUpdateTimer(TimeSpan.FromHours(1));
            }

            // Aging gate first — it can replace the window, so the other startup prompts below run
            // only after it.
            bool suppressStartupPrompts = ScreenshotMode.IsActive;
            // The aging pop-up is shown only when it is enabled, allowed, and more than a day has
            // passed since the last processed import.
            if (!suppressStartupPrompts && CanShowDataAgingView &&
                applicationSettingsService.OptionNeedsToRunAfterIntervalExceeds(ApplicationSettingKey.DateImportProcessed, TimeSpan.FromDays(1)) &&
                applicationSettingsService.GetValue(ApplicationSettingKey.DataRecentImportalertIsActive, true))
            {
                await ShowDataAgingViewAsync();
            }

            // Load context only after the aging pop-up is out of the way.
            RefreshDataAgingIndicatorAsync();

            // Keep the title-bar data-age indicator current from here on — the pop-up above is the
            // interactive variant, which returns on Keep Working without updating the indicator.
            StartDataAgingTimer();

            StartRuntimeHealthIndicator();
            StartSettingsHealthIndicator();
            StartStoreIdentityHealthIndicator();
            // The store-identity recheck runs on a pool thread, and the null check keeps a missing
            // registration from throwing.
            _ = Task.Run(async () =>
            {
                var storeIdentityHealth = AlveTro.Extensions.DI.Get<IStoreIdentityHealthService>();
                if (storeIdentityHealth is not null)
                {
                    await storeIdentityHealth.RecheckAsync();
                }
            });

            // "What's new", update-problem and database-rename prompts are evaluated only after the
            // skeleton is ready.
            if (!suppressStartupPrompts)
            {
                ShowWhatsNewAtStartup = applicationSettingsService.GetValue(ApplicationSettingKey.ShowWhatsNewAtStartup, false);
                CheckAndShowWhatsNewThenOfferServiceInstallAsync();
                CheckAndShowUpdateProblemAsync();
                CheckAndPromptDatabaseRenameAsync();
            }

            // Forward user notifications to the notification path.
            IUserNotificationService? userNotifier = serviceProvider.GetService<IUserNotificationService>();
            if (userNotifier is not null)
            {
                // The lambda is attached each time this block runs. It is reached once per full
                // startup because of the guards above.
                userNotifier.NotificationRequested += (header, line1, line2) =>
                    ShowNotification(header, line1, line2);
            }

            // Start post-startup SKU exception validation as a low-priority fire-and-forget task.
            if (!suppressStartupPrompts)
            {
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // Waiting 30 seconds keeps the validation from competing with startup
                        // work. The backup below runs even if the validation throws.
                        await Task.Delay(TimeSpan.FromSeconds(30)); // Let the app fully settle first
                        await ValidateSkuExceptionDescriptionsAsync();
                    }
                    catch (Exception ex)
                    {
                        logger.LogWarning(ex, "Post-startup SKU exception description validation failed - non-critical");
                    }

                    serviceProvider.GetService<IAutoStrategyBackupService>()?.TriggerBackup("startup");
                });
            }
        }
    }
    #endregion
}
