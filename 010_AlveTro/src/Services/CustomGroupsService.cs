/*
 * Loads, saves, copies and deletes custom SKU groups that belong to a named strategy, using the
 * CustomGroups, CustomGroupSkus and GroupConditions tables. Loading a strategy runs one SKU query
 * for all its groups, then fills blank SKU descriptions by searching the main tables and writes
 * those descriptions back. After that it builds one settings model per group while reporting
 * progress on the splash screen. Saving writes the group row first, because a new group only gets
 * its GroupID from the insert, and then replaces its SKUs and store conditions under that ID.
 */
using Dapper;
using Dapper.FastCrud;
using AlveTro.Common.Helper;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Services;
using AlveTro.Models;
using Microsoft.Extensions.Logging;

namespace AlveTro.Services
{
    /// <summary>
    /// Lightweight count-only group info.
    /// </summary>
    public record GroupSummary(int GroupId, string GroupName, string? Description, int StepNumber, int SkuCount);

    public class CustomGroupsService : ICustomGroupsService
    {
        private readonly DatabaseService databaseService;
        /// <summary>
        /// Splash-screen progress sink taken from the progress service's configuration; loading and
        /// description lookup both report through it.
        /// </summary>
        private readonly IProgressUpdaterService progressUpdater;
        private readonly ILogger<CustomGroupsService> logger;

        public CustomGroupsService(
            ILogger<CustomGroupsService> logger,
            IPriceLevelListService priceLevelListService,
            IRoundingSchemeService roundingSchemeService,
            IProgressService progressService,
            DatabaseService databaseService)
        {
            this.logger = logger;
            this.databaseService = databaseService;
            (progressUpdater, _) = progressService.GetProgressUpdaterConfiguration(nameof(CustomGroupsService));
        }

        public async Task<List<CustomGroupSettingsModel>> GetCustomGroupSettingsAsync(string strategyName)
        {
            try
            {
                var settingsModels = new List<CustomGroupSettingsModel>();
                List<CustomGroup> customGroups = (await databaseService.FindAsync<CustomGroup>(x => x
                    .Where($"StrategyName = @StrategyName ORDER BY StepNumber, GroupName")
                    .WithParameters(new { StrategyName = strategyName }))).ToList();
                int totalGroups = customGroups.Count;

                if (totalGroups == 0)
                {
                    return settingsModels;
                }

                // Progress is reset only after the empty case has returned, so a strategy with no
                // groups never touches the splash screen.
                progressUpdater.SetSplashScreenState($"Loading Custom Groups (0 of {totalGroups:N0})...");
                progressUpdater.SetSplashScreenProgress(0, 100);

                // Pre-fetch all SKUs for this strategy in a single query, then fill descriptions
                // with one lookup per main table keyed by the distinct SKU set.
                var skusByGroup = await GetSkusByGroupAsync(strategyName);
                // Descriptions must be resolved across all groups before the loop, because
                // BuildSkuModels reads from this shared dictionary for every group.
                var resolvedDescriptions = await ResolveMissingDescriptionsAsync(skusByGroup);

                int processedGroups = 0;
                int lastPercent = -1;
                foreach (var customGroup in customGroups)
                {
                    processedGroups++;
                    // Percent is truncated, so with 3 groups the steps are 33, 66 and 100. The
                    // splash screen is updated only when the value changes, so 1,000 groups give
                    // about 100 updates instead of 1,000.
                    int percentComplete = (int)(processedGroups * 100.0 / totalGroups);
                    if (percentComplete != lastPercent)
                    {
                        lastPercent = percentComplete;
                        progressUpdater.SetSplashScreenState($"Loading Custom Groups ({processedGroups:N0} of {totalGroups:N0})...");
                        progressUpdater.SetSplashScreenProgress(percentComplete, 100);
                    }

                    var settingsModel = new CustomGroupSettingsModel
                    {
                        GroupID = customGroup.GroupID,
                        GroupName = customGroup.GroupName,
                        GroupDescription = customGroup.Description,
                        Sequence = customGroup.StepNumber,
                        Active = customGroup.Active,
                        GroupInstructions = customGroup.RuleText,
                        UseStoreGrouping = databaseService.UseStoreGrouping,
                        Skus = BuildSkuModels(skusByGroup.GetValueOrDefault(customGroup.GroupID), resolvedDescriptions)
                    };

                    settingsModels.Add(settingsModel);
                }

                return settingsModels;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error loading custom group settings for strategy {StrategyName}", strategyName);
                throw;
            }
        }

        public async Task SaveCustomGroupSettingsAsync(CustomGroupSettingsModel settings)
        {
            try
            {
                var customGroup = new CustomGroup
                {
                    StrategyName = settings.StrategyName,
                    GroupID = settings.GroupID,
                    GroupName = settings.GroupName,
                    Description = settings.GroupDescription,
                    StepNumber = settings.Sequence,
                    Active = settings.Active,
                    RuleText = settings.GroupInstructions
                };

                // A GroupID of 0 marks a group that has not been saved yet. The generated key is
                // read back from the entity after the insert and stored on settings, so the SKU
                // and condition saves below target the new row.
                if (settings.GroupID == 0)
                {
                    await databaseService.InsertAsync(customGroup);
                    settings.GroupID = customGroup.GroupID;
                }
                else
                {
                    await databaseService.UpdateAsync(customGroup);
                }

                // SKUs and store conditions are saved after the group row so that they always use
                // the final GroupID.
                await SaveGroupSkusAsync(settings.GroupID, settings.Skus);
                await SaveGroupConditionsAsync(settings);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error saving custom group settings for group {GroupID}", settings.GroupID);
                throw;
            }
        }

        public async Task DeleteCustomGroupSettingsAsync(int groupId)
        {
            try
            {
                // Delete SKUs first (child records)
                await databaseService.ExecuteAsync("DELETE FROM CustomGroupSkus WHERE GroupID = @GroupID", new { GroupID = groupId });

                // Delete the group (parent record)
                await databaseService.ExecuteAsync("DELETE FROM CustomGroups WHERE GroupID = @GroupID", new { GroupID = groupId });
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error deleting custom group {GroupID}", groupId);
                throw;
            }
        }

        /// <summary>
        /// Builds a map from strategy name to group count. Lookups on the map ignore case.
        /// </summary>
        public async Task<Dictionary<string, int>> GetGroupCountsByStrategyAsync()
        {
            var rows = await databaseService.QueryAsync<(string StrategyName, int GroupCount)>(
                "SELECT StrategyName, COUNT(*) AS GroupCount FROM CustomGroups GROUP BY StrategyName")
                ?? [];

            return rows.ToDictionary(x => x.StrategyName, x => x.GroupCount, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The LEFT JOIN keeps groups that have no SKUs. COUNT(s.SKU) skips the null SKU those
        /// groups produce, so they report a SkuCount of 0 instead of 1.
        /// </summary>
        public async Task<List<GroupSummary>> GetGroupsWithSkuCountsAsync(string strategyName)
        {
            return await databaseService.QueryAsync<GroupSummary>(@"
            SELECT g.GroupID AS GroupId, g.GroupName, g.Description, g.StepNumber, COUNT(s.SKU) AS SkuCount
            FROM CustomGroups g
            LEFT JOIN CustomGroupSkus s ON s.GroupID = g.GroupID
            WHERE g.StrategyName = @StrategyName
            GROUP BY g.GroupID, g.GroupName, g.Description, g.StepNumber
            ORDER BY g.StepNumber, g.GroupName",
                new { StrategyName = strategyName })
                ?? [];
        }

        public async Task<int> CopyGroupToStrategyAsync(int sourceGroupId, string targetStrategy, string newName, int stepNumber)
        {
            // Single round-trip: the existing group metadata is re-used without a C# read + write.
            int newGroupId = await databaseService.QueryFirstOrDefaultAsync<int>(@"
            SET XACT_ABORT ON;
            BEGIN TRAN;
            INSERT INTO CustomGroups (StrategyName, GroupName, StoreNumber, Active, Description, RuleText, StepNumber)
            SELECT @TargetStrategy, @NewName, StoreNumber, Active, Description, RuleText, @StepNumber
            FROM CustomGroups WHERE GroupID = @SourceGroupID;
            DECLARE @NewGroupID int = SCOPE_IDENTITY();
            INSERT INTO CustomGroupSkus (GroupID, SKU, Description)
            SELECT @NewGroupID, SKU, Description FROM CustomGroupSkus WHERE GroupID = @SourceGroupID;
            COMMIT;
            SELECT @NewGroupID;",
                new { SourceGroupID = sourceGroupId, TargetStrategy = targetStrategy, NewName = newName, StepNumber = stepNumber });

            logger.LogInformation("Copied custom group {SourceGroupID} to strategy {TargetStrategy} as '{NewName}' (new GroupID {NewGroupID})",
                sourceGroupId, targetStrategy, newName, newGroupId);
            return newGroupId;
        }

        public async Task<List<GroupSkuRow>> GetGroupSkuRowsAsync(string strategyName)
        {
            // Returns only SKUs that sit in more than one group of the strategy, with one row per
            // group. For example, a SKU in groups 4 and 9 gives two rows, and a SKU in group 4
            // alone gives none. Rows are ordered by SKU and then by step.
            return await databaseService.QueryAsync<GroupSkuRow>(@"
            SELECT s.SKU AS Sku, s.Description, g.GroupID AS GroupId, g.GroupName, g.StepNumber
            FROM CustomGroupSkus s
            INNER JOIN CustomGroups g ON g.GroupID = s.GroupID
            WHERE g.StrategyName = @StrategyName
              AND s.SKU IN (SELECT s2.SKU FROM CustomGroupSkus s2
                            INNER JOIN CustomGroups g2 ON g2.GroupID = s2.GroupID
                            WHERE g2.StrategyName = @StrategyName
                            GROUP BY s2.SKU HAVING COUNT(DISTINCT s2.GroupID) > 1)
            ORDER BY s.SKU, g.StepNumber",
                new { StrategyName = strategyName })
                ?? [];
        }

        public async Task RemoveSkuFromGroupAsync(int groupId, string sku)
        {
            await databaseService.ExecuteAsync(
                "DELETE FROM CustomGroupSkus WHERE GroupID = @GroupID AND SKU = @Sku",
                new { GroupID = groupId, Sku = sku });
        }

        /// <summary>
        /// One query that brings back every SKU for every group in the given strategy. The
        /// caller partitions the results by GroupID, avoiding the N+1 per-group round trip.
        /// </summary>
        private async Task<Dictionary<int, List<CustomGroupSku>>> GetSkusByGroupAsync(string strategyName)
        {
            // The join on CustomGroups limits the result to SKUs whose group belongs to this
            // strategy.
            var rows = await databaseService.QueryAsync<CustomGroupSku>(@"
            SELECT s.GroupID, s.SKU, s.Description
            FROM CustomGroupSkus s
            INNER JOIN CustomGroups g ON g.GroupID = s.GroupID
            WHERE g.StrategyName = @StrategyName", new { StrategyName = strategyName });

            if (rows == null || rows.Count == 0)
            {
                return new Dictionary<int, List<CustomGroupSku>>();
            }

            return rows
                .GroupBy(x => x.GroupID)
                .ToDictionary(g => g.Key, g => g.ToList());
        }

        /// <summary>
        /// Resolves missing descriptions by querying each main table once for the distinct set of
        /// SKUs needed across all groups. The resolved descriptions are persisted back to
        /// CustomGroupSkus so future loads return them directly.
        /// </summary>
        private async Task<Dictionary<string, string>> ResolveMissingDescriptionsAsync(Dictionary<int, List<CustomGroupSku>> skusByGroup)
        {
            // Keys ignore case, so a SKU returned in different casing by a main table still
            // matches in BuildSkuModels.
            var resolved = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // Collect distinct SKUs that have no stored description.
            var distinctSkusNeedingLookup = skusByGroup.Values
                .SelectMany(x => x)
                .Where(x => string.IsNullOrEmpty(x.Description))
                .Select(x => x.Sku);

            // The HashSet removes duplicates, so a SKU with a blank description in several groups
            // is looked up only once.
            var remaining = new HashSet<string>(distinctSkusNeedingLookup);
            if (remaining.Count == 0)
            {
                return resolved;
            }

            int totalToResolve = remaining.Count;
            logger.LogDebug("Resolving descriptions for {Count} custom group SKUs", totalToResolve);

            // The main tables are searched in the order returned here. The first table that gives
            // a non-empty description for a SKU wins, because later tables only query the SKUs
            // still left in remaining.
            var mainTables = await databaseService.GetMainTablesToSearchAsync(new Dictionary<string, List<string>>());

            foreach (var mainTableName in mainTables)
            {
                if (remaining.Count == 0)
                {
                    break;
                }

                // Chunk the SKU list to stay well under SQL Server's 2100-parameter limit.
                foreach (var chunk in remaining.Chunk(500))
                {
                    progressUpdater.SetSplashScreenState($"Looking up SKU descriptions ({resolved.Count:N0} of {totalToResolve:N0})...");
                    // MAX(Description) reduces several rows for one SKU to a single value.
                    // Doubling any closing bracket keeps the table name inside its bracket
                    // quoting.
                    string sql = $"SELECT Sku, MAX(Description) AS Description FROM [{mainTableName.Replace("]", "]]")}] WHERE Sku IN @Skus GROUP BY Sku";

                    // Each chunk of up to 500 SKUs is expanded by Dapper into one parameter per
                    // SKU in the IN list. For example, 1,200 SKUs become chunks of 500, 500 and
                    // 200.
                    var rows = await databaseService.QueryAsync<CustomGroupSku>(sql, new { Skus = chunk });
                    if (rows == null)
                    {
                        continue;
                    }

                    // Empty descriptions are skipped so that the SKU stays in remaining and the
                    // next table can still supply one.
                    foreach (var row in rows.Where(x => !string.IsNullOrEmpty(x.Description)))
                    {
                        resolved[row.Sku] = row.Description!;
                    }
                }

                // Drop every SKU the current table resolved so later tables don't re-query them.
                remaining.ExceptWith(resolved.Keys);
            }

            await PersistResolvedDescriptionsAsync(resolved);

            return resolved;
        }

        /// <summary>
        /// Writes back descriptions resolved from the main tables so subsequent loads pick them up
        /// directly through the CustomGroupSkus join, avoiding the extra lookup tier.
        /// </summary>
        private async Task PersistResolvedDescriptionsAsync(Dictionary<string, string> resolved)
        {
            if (resolved.Count == 0)
            {
                return;
            }

            // ExecuteAsync accepts a list of parameter objects so Dapper runs the statement
            // for each row.
            var updateParams = resolved.Select(kv => new { Description = kv.Value, Sku = kv.Key }).ToList<object>();

            // The UPDATE matches on SKU alone, so it fills the blank description in every group,
            // in any strategy, that holds that SKU. Rows that already have a description are left
            // unchanged.
            await databaseService.ExecuteAsync(
                "UPDATE CustomGroupSkus SET [Description] = @Description WHERE [SKU] = @Sku AND ([Description] IS NULL OR [Description] = '')",
                updateParams);
        }

        /// <summary>
        /// A stored description is used as-is. A blank one falls back to the resolved value, and
        /// then to the text "Not in Database" when no main table had it.
        /// </summary>
        private List<CustomGroupSkuModel> BuildSkuModels(List<CustomGroupSku>? groupSkus, Dictionary<string, string> resolvedDescriptions)
        {
            if (groupSkus == null || groupSkus.Count == 0)
            {
                return [];
            }

            var skus = new List<CustomGroupSkuModel>(groupSkus.Count);
            foreach (var groupSku in groupSkus)
            {
                string description = groupSku.Description;
                if (string.IsNullOrEmpty(description))
                {
                    description = resolvedDescriptions.GetValueOrDefault(groupSku.Sku, "Not in Database");
                }

                skus.Add(CreateSkuModel(groupSku.Sku, description));
            }

            return skus;
        }

        private CustomGroupSkuModel CreateSkuModel(string sku, string description)
        {
            // Only Sku and Description are filled in. Cost and price fields are set to zero,
            // selection to false, and category and vendor to empty strings.
            return new CustomGroupSkuModel
            {
                Sku = sku,
                Description = description,
                Cost = 0m,
                CurrentPrice = 0m,
                FuturePrice = 0m,
                IsSelected = false,
                Category = string.Empty,
                Vendor = string.Empty,
            };
        }

        /// <summary>
        /// Replaces all SKUs for a group. Deletes the existing rows, then inserts the
        /// replacement set in batches of 500 to stay under SQL Server's 2100-parameter limit.
        /// </summary>
        private async Task SaveGroupSkusAsync(int groupId, List<CustomGroupSkuModel> skus)
        {
            try
            {
                // The existing SKUs are deleted even when the new list is empty, so saving an
                // empty list clears the group.
                await databaseService.ExecuteAsync("DELETE FROM CustomGroupSkus WHERE GroupID = @GroupID", new { GroupID = groupId });

                if (skus.Count == 0)
                {
                    return;
                }

                // Each batch holds 500 rows of two parameters each, plus the shared GroupID, which
                // makes 1,001 parameters. That stays under SQL Server's 2,100-parameter limit.
                const int maxParametersPerBatch = 500;
                for (int offset = 0; offset < skus.Count; offset += maxParametersPerBatch)
                {
                    int count = Math.Min(maxParametersPerBatch, skus.Count - offset);
                    var values = new List<string>(count);
                    // A new DynamicParameters is created for each batch, so the names SKU0,
                    // Description0 and so on start again from 0 in every batch without clashing.
                    var parameters = new DynamicParameters();
                    parameters.Add("GroupID", groupId);

                    for (int i = 0; i < count; i++)
                    {
                        var sku = skus[offset + i];
                        // Each row gets its own numbered placeholders, while all rows share the
                        // single @GroupID parameter.
                        values.Add($"(@GroupID, @SKU{i}, @Description{i})");
                        parameters.Add($"SKU{i}", sku.Sku);
                        parameters.Add($"Description{i}", sku.Description);
                    }

                    string sql = $"INSERT INTO CustomGroupSkus (GroupID, SKU, Description) VALUES {string.Join(", ", values)}";
                    await databaseService.ExecuteAsync(sql, parameters);
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error saving SKUs for group {GroupID}", groupId);
                throw;
            }
        }

        private async Task SaveGroupConditionsAsync(CustomGroupSettingsModel settings)
        {
            try
            {
                // Delete existing conditions
                await databaseService.ExecuteAsync("DELETE FROM GroupConditions WHERE GroupID = @GroupID AND ConditionType = 'Store'",
                                new { GroupID = settings.GroupID });

                // Insert new store conditions
                foreach (var store in settings.SelectedStores)
                {
                    // One INSERT is run for each selected store. An empty SelectedStores list
                    // leaves the group with no store conditions.
                    await databaseService.ExecuteAsync("INSERT INTO GroupConditions (GroupID, ConditionType, Value) VALUES (@GroupID, 'Store', @Value)",
                                    new { GroupID = settings.GroupID, Value = store });
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error saving group conditions for group {GroupID}", settings.GroupID);
                throw;
            }
        }
    }
}
