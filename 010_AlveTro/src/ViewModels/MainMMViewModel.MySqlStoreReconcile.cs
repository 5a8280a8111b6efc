using DevExpress.Mvvm;

using System;
using AlveTro.Common.Enums;
using AlveTro.Common.Models.EntitiesOld;
using AlveTro.Services;
using AlveTro.Services.ConfigurationServices;
using AlveTro.DataImport.Helpers;
using AlveTro.DataImport.Services;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace AlveTro.ViewModels;

public partial class MainMMViewModel : ViewModelBase, IDisposable, IWhatsNewUi
{
    /// <summary>
    /// Refreshes the live MySQL store models and reconciles the Store Manager rows against their
    /// Windows-1252 store ordinals (<c>PosStoreCharOrdinal</c>).
    /// Stores absent from MySQL are flagged <c>IsNotFound</c>, stores that are back in MySQL have the flag cleared,
    /// and new ordinals are added as stores.
    /// When <paramref name="recordAndPrompt"/> is true the discovery history is recorded and each new store
    /// is prompted for a Vendor Store #.
    /// With <paramref name="importAllEpicorStoreNumbers"/> every live store number is brought into
    /// Store Manager even where Store Manager is not switched on.
    /// </summary>
    private async Task ReconcileStoreManagerWithMySqlAsync(bool recordAndPrompt = false, bool importAllEpicorStoreNumbers = false)
    {
        if (!databaseService.UseStoreManagerInfo && !importAllEpicorStoreNumbers)
            return;

        // A failed refresh ends the reconcile before any row is touched, so stale or partial data
        // never marks stores NotFound.
        var liveRefresh = await epicorStoreNumberService.RefreshStoreModelsAsync();
        if (!liveRefresh.IsSuccess)
        {
            logger.LogWarning(
                "ReconcileStoreManagerWithMySql: could not refresh live MySQL store models — {Error}. Skipping reconcile.",
                liveRefresh.Exceptions?.FirstOrDefault()?.Message);
            return;
        }

        var liveStores = epicorStoreNumberService.StoreModels;
        var liveOrdinalsAll = liveStores
            .Where(m => m.POSStoreNumber_char.HasValue)
            .Select(m => AlveTro.Common.Helper.PosStoreCharHelper.CharToWin1252Ordinal(m.POSStoreNumber_char!.Value))
            .Distinct()
            .ToList();
        // Several live models can share one ordinal, so their SKU counts are summed. For example,
        // two models on ordinal 65 with 100 and 40 SKUs give 140.
        var skuByOrdinal = liveStores
            .Where(m => m.POSStoreNumber_char.HasValue)
            .GroupBy(m => AlveTro.Common.Helper.PosStoreCharHelper.CharToWin1252Ordinal(m.POSStoreNumber_char!.Value))
            .ToDictionary(g => g.Key, g => g.Sum(m => m.SkuCount));

        // A multibyte ordinal means the in_store column is stored as UTF-8 rather than latin1 — a MySQL
        // collation mismatch. Such a store can never import, so it is reported instead of silently dropped.
        var badOrdinals = liveOrdinalsAll.Where(o => o > 255).ToList();
        if (badOrdinals.Count > 0)
        {
            logger.LogWarning(
                "ReconcileStoreManagerWithMySql: ignoring {Count} store ordinal(s) > 255 ({Values}) — the MySQL IN.in_store column appears to be " +
                "UTF-8/multibyte, not latin1. ORD(in_store) will not match a single Windows-1252 byte; the MySQL column collation likely needs to be latin1. " +
                "These stores will not import until resolved.",
                badOrdinals.Count, string.Join(", ", badOrdinals));
        }

        // Ordinal 0 and anything above 255 are dropped here; all later steps use only this 1–255
        // list.
        var liveOrdinals = liveOrdinalsAll.Where(o => o > 0 && o <= 255).ToList();
        // An empty live list would otherwise flag every existing store as NotFound, so the
        // reconcile stops instead.
        if (liveOrdinals.Count == 0)
        {
            logger.LogWarning("ReconcileStoreManagerWithMySql: MySQL returned no usable (1–255) store characters — skipping reconcile to avoid marking stores NotFound.");
            return;
        }

        var liveSet = liveOrdinals.ToHashSet();
        // Only live rows with an ordinal are loaded, which is why the later `!.Value` reads on
        // PosStoreCharOrdinal cannot be null here.
        var existing = (await databaseService.QueryAsync<StoreManagerInfo>(
            "SELECT * FROM StoreManagerInfo WHERE DeleteDate IS NULL AND PosStoreCharOrdinal IS NOT NULL")) ?? new List<StoreManagerInfo>();
        var existingOrdinals = existing.Select(r => r.PosStoreCharOrdinal!.Value).ToHashSet();

        // Snapshot of the existing rows by ordinal, taken before any repair or addition, so the
        // discovery history records what was already known next to what is live now.
        Dictionary<int, StoreManagerInfo>? existingByOrdinalForHistory = null;
        if (recordAndPrompt)
        {
            existingByOrdinalForHistory = existing
                .GroupBy(r => r.PosStoreCharOrdinal!.Value)
                .ToDictionary(g => g.Key, g => g.First());

            // History is written before any repoint, insert or flag change, so it reflects the
            // state as it was found.
            await RecordEpicorStoreDiscoveryHistoryAsync("MySQL", liveOrdinals.Select(o => (
                Ordinal: o,
                SkuCount: skuByOrdinal.TryGetValue(o, out var s) ? (int?)s : null,
                Existing: existingByOrdinalForHistory.TryGetValue(o, out var ex) ? ex : null)));
        }

        // With exactly one live store and exactly one mapped row the target is known, so that row is
        // re-pointed directly to the live ordinal and the reconcile ends here.
        if (liveOrdinals.Count == 1)
        {
            // Reached with one live store whether or not a row already sits on that ordinal; the
            // sole mapped row wins even if a placeholder already holds it.
            var soleOrdinal = liveOrdinals[0];
            var mappedRows = existing
                .Where(r => !r.Excluded && !string.IsNullOrEmpty(r.VendorStoreNumber))
                .ToList();

            // With zero or several mapped rows the target is ambiguous, so the normal insert and
            // NotFound passes below run instead.
            if (mappedRows.Count == 1)
            {
                var soleRow = mappedRows[0];
                if (soleRow.PosStoreCharOrdinal != soleOrdinal || soleRow.IsNotFound)
                {
                    logger.LogInformation(
                        "ReconcileStoreManagerWithMySql: single-store auto-map — re-pointing store '{VSN}' from ordinal {Old} to live MySQL ordinal {New} ({Label})",
                        soleRow.VendorStoreNumber, soleRow.PosStoreCharOrdinal, soleOrdinal, AlveTro.Common.Helper.PosStoreCharHelper.ToDisplayLabel(soleOrdinal));
                    soleRow.PosStoreCharOrdinal = soleOrdinal;
                    soleRow.PosStoreNumber = AlveTro.Common.Helper.PosStoreCharHelper.OrdinalToStoreNumber(soleOrdinal);
                    soleRow.IsNotFound = false;
                    soleRow.LastUpdate = DateTime.Now;
                    databaseService.Update(soleRow);
                }
                // Returns even when no change was needed, so the insert and NotFound passes are
                // skipped whenever exactly one mapped row exists.
                return;
            }
        }

        if (liveOrdinals.Count > 1)
        {
            // SELF-HEAL: with several stores, a mapped store may sit on a stale ordinal that is no longer
            // live in MySQL. The correct ordinal is recovered from its PosStoreNumber and the store is
            // re-pointed. Only mapped (non-excluded, non-deleted, with a Vendor Store #) rows are touched.
            var mapped = existing
                .Where(r => !r.Excluded && !r.DeleteDate.HasValue && !string.IsNullOrEmpty(r.VendorStoreNumber))
                .ToList();
            // Tracks which ordinals are taken by mapped stores so that later iterations of the
            // loop see earlier repoints.
            var mappedOrdinals = mapped.Select(r => r.PosStoreCharOrdinal!.Value).ToHashSet();

            foreach (var store in mapped)
            {
                var staleOrdinal = store.PosStoreCharOrdinal!.Value;
                var candidate = AlveTro.Common.Helper.PosStoreCharHelper.RecoverDriftedOrdinal(store.PosStoreNumber, staleOrdinal, liveSet);
                // A candidate already held by another mapped store is skipped, so two mapped
                // stores never end up on the same ordinal.
                if (candidate is not int candidateOrdinal || mappedOrdinals.Contains(candidateOrdinal))
                    continue;

                logger.LogInformation(
                    "ReconcileStoreManagerWithMySql: multi-store self-heal — re-pointing store '{VSN}' from ordinal {Old} to live MySQL ordinal {New} ({Label}) recovered from PosStoreNumber '{Char}'",
                    store.VendorStoreNumber, staleOrdinal, candidateOrdinal, AlveTro.Common.Helper.PosStoreCharHelper.ToDisplayLabel(candidateOrdinal), store.PosStoreNumber);

                // Soft-delete any unmapped placeholder row on the target ordinal, then move the store
                // there (this also clears IsNotFound and syncs PosStoreNumber to the recovered char).
                foreach (var placeholder in existing.Where(r => !r.DeleteDate.HasValue && string.IsNullOrEmpty(r.VendorStoreNumber) && r.PosStoreCharOrdinal == candidateOrdinal))
                {
                    placeholder.DeleteDate = DateTime.Now;
                    placeholder.LastUpdate = DateTime.Now;
                    databaseService.Update(placeholder);
                }
                store.PosStoreCharOrdinal = candidateOrdinal;
                store.PosStoreNumber = AlveTro.Common.Helper.PosStoreCharHelper.OrdinalToStoreNumber(candidateOrdinal);
                store.IsNotFound = false;
                store.LastUpdate = DateTime.Now;
                databaseService.Update(store);

                // Keep the in-memory membership set consistent with the repoint.
                mappedOrdinals.Remove(staleOrdinal);
                mappedOrdinals.Add(candidateOrdinal);

                // Keep the SETTINGS/STOREMATCHUP entry in sync with the heal
                // ([Key]=VendorStoreNumber, [Value]=PosStoreCharOrdinal).
                await databaseService.ExecuteAsync(
                    "UPDATE GlobalFileConfig SET [Value] = @Value WHERE Section = 'SETTINGS' AND Name = 'STOREMATCHUP' AND [Key] = @Key",
                    new { Value = candidateOrdinal.ToString(), Key = store.VendorStoreNumber },
                    commandTimeout: 300);
            }

            // Re-snapshot the live membership after healing so the insert loop below reflects the
            // repaired ordinals.
            existingOrdinals = existing
                .Where(r => !r.DeleteDate.HasValue && r.PosStoreCharOrdinal.HasValue)
                .Select(r => r.PosStoreCharOrdinal!.Value)
                .ToHashSet();
        }

        var added = new List<string>();
        var notFound = new List<string>();

        foreach (var ordinal in liveOrdinals.OrderBy(o => o))
        {
            // Skips ordinals that already have a row, so a second run does not insert a duplicate.
            if (existingOrdinals.Contains(ordinal)) continue;

            // A new store: the discovery flow (recordAndPrompt) prompts for its Vendor Store #,
            // the launch reconcile inserts it without a prompt.
            if (recordAndPrompt)
            {
                // The prompt runs once per new ordinal, in ascending ordinal order. The SKU count
                // is null when no live model carried it.
                var vendorNumber = PromptForNewEpicorStoreVendorNumber(ordinal, skuByOrdinal.TryGetValue(ordinal, out var liveSku) ? liveSku : (int?)null, "MySQL");
                await InsertNewEpicorStoreAsync(ordinal, vendorNumber, "MySQL");
            }
            else
            {
                // A row inserted without a prompt has no Vendor Store #, so it counts as unmapped
                // and can later be replaced as a placeholder by the self-heal.
                await databaseService.InsertAsync(new StoreManagerInfo
                {
                    PosStoreCharOrdinal = ordinal,
                    PosStoreNumber = AlveTro.Common.Helper.PosStoreCharHelper.OrdinalToStoreNumber(ordinal),
                    CreateDate = DateTime.Now,
                    LastUpdate = DateTime.Now
                });
            }
            added.Add(AlveTro.Common.Helper.PosStoreCharHelper.ToDisplayLabel(ordinal));
            logger.LogInformation("ReconcileStoreManagerWithMySql: added ordinal {Ordinal}", ordinal);
        }

        // Iterates the rows loaded at the start, so rows inserted above are never flagged. Rows
        // healed above are already on a live ordinal and are left unchanged.
        foreach (var row in existing)
        {
            // Excluded stores keep whatever NotFound state they have; only active stores are
            // flagged or restored.
            if (row.Excluded) continue;
            if (row.DeleteDate != null) continue;

            var ordinal = row.PosStoreCharOrdinal!.Value;
            var inMySql = liveSet.Contains(ordinal);

            // The flag is written only when it changes, so repeated runs do not keep bumping
            // LastUpdate.
            if (!inMySql && !row.IsNotFound)
            {
                // Absent from live MySQL: flag the store as NotFound.
                row.IsNotFound = true;
                row.LastUpdate = DateTime.Now;
                databaseService.Update(row);
                notFound.Add(AlveTro.Common.Helper.PosStoreCharHelper.ToDisplayLabel(ordinal));
                logger.LogInformation("ReconcileStoreManagerWithMySql: marked ordinal {Ordinal} as NotFound (absent from live MySQL)", ordinal);
            }
            else if (inMySql && row.IsNotFound)
            {
                // Restored: clear the flag so the store count returns to normal.
                row.IsNotFound = false;
                row.LastUpdate = DateTime.Now;
                databaseService.Update(row);
                logger.LogInformation("ReconcileStoreManagerWithMySql: cleared NotFound for ordinal {Ordinal}", ordinal);
            }
        }

        if (added.Count > 0)
            SetSplashScreenState($"Store Manager: {added.Count} new store(s) added — assign Vendor Store # in Store Manager");
        if (notFound.Count > 0)
            SetSplashScreenState($"Store Manager: {notFound.Count} store(s) not found in MySQL — review in Store Manager");
    }

    /// <summary>Rebuild each store's import main table, then queue the follow-up processing steps.</summary>
    private async Task ProcessImport_MySqlImportManagerAsync()
    {
        // When store grouping is on, this per-store rebuild is skipped entirely.
        if (databaseService.UseStoreGrouping) return;
        ShowSplashScreen();
        SetSplashScreenState("Rebuilding store data…");

        // Every non-excluded, found store with a store key is rebuilt.
        var allMySqlStores = await databaseService.QueryAsync<StoreManagerInfo>(
            "SELECT * FROM StoreManagerInfo WHERE DeleteDate IS NULL");
        // NotFound and excluded stores are never rebuilt, even if they were picked for a partial
        // import.
        var mySqlStoreManagerInfoViewModels = (allMySqlStores ?? new List<StoreManagerInfo>())
            .Where(x => !x.Excluded && !x.IsNotFound && x.EffectiveStoreKey.Length > 0).ToList();

        // Partial import: when a subset was selected, narrow the rebuild to exactly those stores.
        if (ProcessMySqlStoreManagerInfoViewModels != null)
        {
            // Selection is matched by EffectiveStoreKey. Blank keys are ignored, so a picked store
            // without a key is never rebuilt.
            var pickedStoreNumbers = new HashSet<string>(
                ProcessMySqlStoreManagerInfoViewModels.Select(s => s.EffectiveStoreKey).Where(k => k.Length > 0));
            mySqlStoreManagerInfoViewModels = mySqlStoreManagerInfoViewModels
                .Where(x => pickedStoreNumbers.Contains(x.EffectiveStoreKey)).ToList();
            logger.LogInformation("Partial import: rebuilding {Count} selected store(s) only", mySqlStoreManagerInfoViewModels.Count);
        }

        foreach (var mySqlStoreManagerInfoViewModel in mySqlStoreManagerInfoViewModels)
        {
            var storeKey = mySqlStoreManagerInfoViewModel.EffectiveStoreKey;
            try
            {
                ShowSplashScreen();
                SetSplashScreenState($"Processing Store {storeKey} Data  [{mySqlStoreManagerInfoViewModels.IndexOf(mySqlStoreManagerInfoViewModel) + 1} of {mySqlStoreManagerInfoViewModels.Count}]");
                // The total is Count + 1, so the bar never reaches full inside the loop. For
                // example, with 3 stores the last store shows 3 of 4.
                SetSplashScreenProgress(mySqlStoreManagerInfoViewModels.IndexOf(mySqlStoreManagerInfoViewModel) + 1, mySqlStoreManagerInfoViewModels.Count + 1);

                // The name is built from the POS type name, the store key and a suffix. For
                // example, type "X" and key "12" give "X_12_mainTable".
                string storemainTableName = applicationSettingsService.PointOfSaleSystemTypeName + $"_{storeKey}" + "_mainTable";

                // Remove the duplicated SKUs in the ManTable
                await databaseService.ExecuteAsync(MeltaNex.MainTableRemoveDuplicates(storemainTableName), commandTimeout: 300);

                // Runs after duplicate removal, so the import works on a table with unique SKUs.
                await ProcessMySqlCompassImportDataAsync(mySqlStoreManagerInfoViewModel, storemainTableName, mySqlStoreManagerInfoViewModels.IndexOf(mySqlStoreManagerInfoViewModel) + 1, mySqlStoreManagerInfoViewModels.Count);
                // Queued once per successfully processed store. A store that throws is logged and
                // skipped, and the loop moves on to the next store.
                PostUpdateProcessingStep(new PostUpdateProcessingAddRemoveEventArg(PostUpdateProcessingStepType.ProcessingImport_MySqlProcessingAllStoresDataSQL));
            }
            catch (Exception er)
            {
                // Per-store failures are swallowed so the remaining stores and the final steps
                // still run.
                logger.LogError(er, er.Message);
            }
        }

        // Drop the main tables of previously excluded stores, with a confirmation prompt.
        await PromptAndDropExcludedStoreMainTablesAsync(applicationSettingsService.PointOfSaleSystemTypeName);

        // The final steps are queued only after every store has been processed and excluded tables
        // dropped. They are queued in this order even when no store was rebuilt.
        PostUpdateProcessingStep(new PostUpdateProcessingAddRemoveEventArg(PostUpdateProcessingStepType.ProcessingImport_MySqlFinalSteps));
        PostUpdateProcessingStep(new PostUpdateProcessingAddRemoveEventArg(PostUpdateProcessingStepType.ProcessingImport_MySqlCleanUpOldDataMainTables));
        PostUpdateProcessingStep(new PostUpdateProcessingAddRemoveEventArg(PostUpdateProcessingStepType.PostUpdateProcessing_EnableCompassMarginToolAsync));
        PostUpdateProcessingStep(new PostUpdateProcessingAddRemoveEventArg(PostUpdateProcessingStepType.PostUpdateProcessing_EnableProductCostSyncToolAsync));
        PostUpdateProcessingStep(new PostUpdateProcessingAddRemoveEventArg(PostUpdateProcessingStepType.PostUpdateProcessingSync_FinishedClosingUpAsync));
    }
}
