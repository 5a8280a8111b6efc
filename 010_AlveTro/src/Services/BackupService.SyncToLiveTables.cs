/*
 * Replaces the live custom-group and SKU-exception rows of each restored strategy with the
 * backup's contents and counts what it writes on the shared BackupRestoreResult. For each
 * strategy, the current rows are deleted by strategy name and the backup's rows are inserted one
 * at a time. A strategy whose backup list is null or empty is skipped with a warning, so its live
 * rows stay as they are. Groups are written before their SKUs because each SKU row needs the
 * GroupID the database assigns to the new group. Any database error is logged and rethrown to the
 * caller.
 */
using Dapper;
using AlveTro.Common.Models;
using AlveTro.DataImport.Services;
using AlveTro.Services.ConfigurationServices;
using AlveTro.Services.Logging;
using Microsoft.Extensions.Logging;

namespace AlveTro.Services;

public partial class BackupService : IBackupService
{
    /// <summary>
    /// Wipes the live CustomGroups/CustomGroupsSkus tables for the restored strategies and rewrites
    /// them from the backup's data. Without this, a backup-restore would leave the runtime-rules
    /// UI pointing at whatever groups were already in the DB. Must run AFTER the strategies rows
    /// are restored, since CustomGroups/CustomGroupSkus have FK references into Strategies.
    /// </summary>
    private async Task SyncCustomGroupsToLiveTableAsync(List<BackupPricingStrategy> strategies, BackupRestoreResult result)
    {
        // Nothing to restore means no deletes either, so the live tables are left exactly as they
        // were.
        if (strategies == null || strategies.Count == 0)
        {
            return;
        }

        try
        {
            foreach (var strategy in strategies)
            {
                var groups = strategy.CustomGroups;
                // Deleting here without replacements would wipe the strategy's groups, so an empty
                // or missing backup list keeps the existing rows.
                if (groups == null || groups.Count == 0)
                {
                    logger.LogWarning(
                        "Skipping custom group restore for strategy '{StrategyName}' — the backup contains no groups for it. " +
                        "Existing groups were left untouched.",
                        strategy.Name);
                    continue;
                }

                // SKU rows go first because they reference CustomGroups through GroupID, which is
                // found with a subquery on the groups still present.
                await databaseService.ExecuteAsync(
                    "DELETE FROM CustomGroupSkus WHERE GroupID IN\r\n" +
                    "                      (SELECT GroupID FROM CustomGroups WHERE StrategyName = @StrategyName)",
                    new { StrategyName = strategy.Name });

                await databaseService.ExecuteAsync(
                    "DELETE FROM CustomGroups WHERE StrategyName = @StrategyName",
                    new { StrategyName = strategy.Name });

                foreach (var group in groups)
                {
                    // Every restored group is written with store number '~' and uses its name as
                    // the description, whatever the backup held for those columns.
                    await databaseService.ExecuteAsync(
                        "INSERT INTO CustomGroups (StrategyName, GroupName, StoreNumber, Active, Description, RuleText, StepNumber)\r\n" +
                        "                          VALUES (@StrategyName, @GroupName, '~', @Active, @Description, @RuleText, @StepNumber)",
                        new
                        {
                            StrategyName = strategy.Name,
                            GroupName = group.Name,
                            Active = group.IsActive,
                            Description = group.Name,
                            RuleText = group.RuleText,
                            StepNumber = group.Sequence
                        });

                    // The count rises as soon as the group row is written, even when its SKUs are
                    // skipped below.
                    result.CustomGroupsRestored++;

                    if (group.Skus == null || group.Skus.Count == 0)
                    {
                        continue;
                    }

                    // The insert returns no identity, so the new GroupID is read back by strategy
                    // and group name; QueryFirstOrDefaultAsync yields 0 when no row matches.
                    var newGroupId = await databaseService.QueryFirstOrDefaultAsync<int>(
                        "SELECT GroupID FROM CustomGroups WHERE StrategyName = @StrategyName AND GroupName = @GroupName",
                        new { StrategyName = strategy.Name, GroupName = group.Name });

                    // A 0 means the group row could not be found, so its SKUs are dropped rather
                    // than inserted under an invalid GroupID.
                    if (newGroupId == 0)
                    {
                        continue;
                    }

                    foreach (var sku in group.Skus)
                    {
                        await databaseService.ExecuteAsync(
                            "INSERT INTO CustomGroupSkus (GroupID, SKU, Description) VALUES (@GroupId, @Sku, @Description)",
                            new
                            {
                                GroupId = newGroupId,
                                Sku = sku.Sku,
                                Description = sku.Description
                            });
                    }
                }

                // Only strategies that were actually rewritten are noted; skipped ones never reach
                // this line.
                result.NoteStrategy(strategy.Name);
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error syncing restored custom groups to live CustomGroups table");
            // Rethrowing lets the restore caller see the failure, and rows already written for
            // earlier strategies stay in place.
            throw;
        }
    }
    /// <summary>
    /// Just like the custom group sync, this function removes the current SkuExceptions, and restores it with the values from the backup.
    /// </summary>
    private async Task SyncSkuExceptionsToLiveTableAsync(List<BackupPricingStrategy> strategies, BackupRestoreResult result)
    {
        if (strategies == null || strategies.Count == 0)
        {
            return;
        }

        try
        {
            foreach (var strategy in strategies)
            {
                var exceptions = strategy.SkuLevelExceptions;
                // As with groups, an empty backup list leaves the strategy's live exceptions
                // untouched instead of clearing them.
                if (exceptions == null || exceptions.Count == 0)
                {
                    logger.LogWarning(
                        "Skipping SKU exception restore for strategy '{StrategyName}' — the backup contains no exceptions for it. " +
                        "Existing exceptions were left untouched.",
                        strategy.Name);
                    continue;
                }

                // Rows whose StoreNumber is 'DUPLICATE' survive the wipe, so they remain alongside
                // the restored exceptions.
                await databaseService.ExecuteAsync(
                    "DELETE FROM SkuExceptions WHERE StrategyName = @StrategyName AND StoreNumber <> 'DUPLICATE'",
                    new { StrategyName = strategy.Name });

                foreach (var skuException in exceptions)
                {
                    // A blank or whitespace store number from the backup is stored as '~', the
                    // same marker written for custom groups.
                    await databaseService.ExecuteAsync(
                        "INSERT INTO SkuExceptions (StrategyName, SKU, StoreNumber, Active, RuleText, Description)\r\n" +
                        "                          VALUES (@StrategyName, @Sku, @StoreNumber, @Active, @RuleText, @Description)",
                        new
                        {
                            StrategyName = strategy.Name,
                            Sku = skuException.Sku,
                            StoreNumber = string.IsNullOrWhiteSpace(skuException.StoreNumber) ? "~" : skuException.StoreNumber,
                            Active = skuException.IsActive,
                            RuleText = skuException.RuleText,
                            Description = skuException.Description
                        });

                    // One count per inserted exception row, summed across all strategies.
                    result.SkuExceptionsRestored++;
                }

                result.NoteStrategy(strategy.Name);
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error syncing restored SKU exceptions to live SkuExceptions table");
            // The error is logged here and rethrown, so the caller decides how the failed restore
            // is reported.
            throw;
        }
    }
}
