/*
 * Builds an in-memory backup of every pricing strategy, collecting names from the STRATEGIES
 * section of GlobalFileConfig and from the PricingStrategies table, then loading each strategy's
 * steps, custom groups with their SKUs, and SKU-level exceptions. Each child section is read only
 * when the options allow it, and a null options object includes all three. Steps come from
 * GlobalFileConfig first, and the PricingStrategySteps table is read only when that returns
 * nothing. All timestamps are left at placeholder values, so the result carries names, rule text,
 * order and active flags but no dates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Dapper;
using Dapper.FastCrud;
using AlveTro.Common.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace AlveTro.Services
{
    /// <summary>
    /// Service for backing up and restoring database data to/from JSON files.
    /// </summary>
    public partial class BackupService : IBackupService
    {
        #region Backup Methods

        /// <summary>
        /// Backs up pricing strategies and all related child tables.
        /// </summary>
        private async Task<List<BackupPricingStrategy>> BackupPricingStrategiesAsync(BackupRestoreOptions? options)
        {
            // Collects one entry per strategy name, in the order the names are gathered below.
            var strategies = new List<BackupPricingStrategy>();
            // Names in the STRATEGIES section, excluding blank names and the SKUCOUNTS entry; a
            // null query result becomes an empty list so the merge below can still run.
            var strategyNames = await databaseService.QueryAsync<string>(
                @"SELECT DISTINCT Name FROM GlobalFileConfig
              WHERE Section = 'STRATEGIES' AND LEN(ISNULL(Name, '')) > 0 AND Name <> 'SKUCOUNTS'
              ORDER BY Name") 
                ?? new List<string>();

            // Adds strategies that exist only in the table: not soft-deleted, with at least one
            // live step, and not already named in GlobalFileConfig.
            var postgresGlobalFileConfigNames = await databaseService.QueryAsync<string>(
                @"SELECT DISTINCT ps.Name
              FROM PricingStrategies ps
              INNER JOIN PricingStrategySteps pss ON pss.PricingStrategyId = ps.PricingStrategyId
              WHERE ps.DeleteDate IS NULL AND pss.DeleteDate IS NULL
                AND ps.Name NOT IN (
                    SELECT DISTINCT Name FROM GlobalFileConfig
                    WHERE Section = 'STRATEGIES' AND LEN(ISNULL(Name, '')) > 0 AND Name <> 'SKUCOUNTS'
                )
              ORDER BY ps.Name") ?? new List<string>();
            // Appended names follow the GlobalFileConfig names and the combined list is not
            // re-sorted, so the final order is config names, then table-only names.
            foreach (var strategyName in postgresGlobalFileConfigNames)
            {
                // The check ignores case, so a name that differs only in case from one already
                // present is not added twice; for example, with "Retail" present, "RETAIL" is
                // skipped.
                if (!strategyNames.Contains(strategyName, StringComparer.OrdinalIgnoreCase))
                {
                    strategyNames.Add(strategyName);
                }
            }

            foreach (var strategyName in strategyNames)
            {
                // Only the name is carried over; the dates are fixed placeholders, and each child
                // list is filled below only if its option flag allows it.
                var backupStrategy = new BackupPricingStrategy
                {
                    Name = strategyName,
                    Created = DateTime.MinValue,
                    Updated = null,
                    DeleteDate = null
                };

                // Backup strategy steps (default on unless opted out)
                if (options == null || options.ProcessStrategySteps)
                {
                    // Step rows come from the strategy's GlobalFileConfig keys, leaving out the
                    // reserved keys for the placeholder, custom groups and SKU exceptions, in
                    // insertion (Id) order.
                    var steps = await databaseService.QueryAsync<dynamic>(
                        @"SELECT [Key] AS StepName, [Value] AS StepValue
                      FROM GlobalFileConfig
                      WHERE Section = 'STRATEGIES' AND Name = @StrategyName
                        AND [Key] NOT IN ('PLACEHOLDER', 'Custom Groups', 'Sku Level Exceptions')
                      ORDER BY Id",
                        new { StrategyName = strategyName }) ?? new List<dynamic>();

                    // Any config rows take priority, and the table is consulted only when this
                    // strategy has none.
                    if (steps.Count > 0)
                    {
                        // Config rows have no stored sequence, so one is assigned by position:
                        // three rows in Id order get 1, 2 and 3.
                        int seq = 1;
                        foreach (var step in steps)
                        {
                            // A null value becomes empty so the Contains call below does not fail,
                            // and the step is then stored as inactive.
                            string ruleText = step.StepValue ?? string.Empty;
                            // A step counts as active only when its rule text contains ACTIVE~TRUE
                            // in any letter case.
                            backupStrategy.Steps.Add(new BackupPricingStrategyStep
                            {
                                Name = step.StepName,
                                RuleText = ruleText,
                                Sql = null,
                                Sequence = seq++,
                                IsActive = ruleText.Contains("ACTIVE~TRUE", StringComparison.OrdinalIgnoreCase),
                                Created = DateTime.MinValue,
                                Updated = null,
                                LastExecution = null,
                                DeleteDate = null,
                                ChangeCount = 0
                            });
                        }
                    }
                    else
                    {
                        // This fallback keeps the stored Sequence and IsActive values as they are,
                        // and skips soft-deleted steps. It also skips steps of a soft-deleted
                        // strategy.
                        var stepRows = await databaseService.QueryAsync<dynamic>(
                            @"SELECT pss.Name AS StepName, pss.RuleText AS StepValue, pss.Sequence, pss.IsActive
                          FROM PricingStrategySteps pss
                          INNER JOIN PricingStrategies ps ON ps.PricingStrategyId = pss.PricingStrategyId
                          WHERE ps.Name = @StrategyName AND ps.DeleteDate IS NULL AND pss.DeleteDate IS NULL
                          ORDER BY pss.Sequence",
                            new { StrategyName = strategyName }) ?? new List<dynamic>();
                        foreach (var row in stepRows)
                        {
                            backupStrategy.Steps.Add(new BackupPricingStrategyStep
                            {
                                Name = row.StepName,
                                RuleText = row.StepValue ?? string.Empty,
                                Sql = null,
                                Sequence = row.Sequence,
                                IsActive = row.IsActive,
                                Created = DateTime.MinValue,
                                Updated = null,
                                LastExecution = null,
                                DeleteDate = null,
                                ChangeCount = 0
                            });
                        }
                    }
                }

                // Backup custom groups with SKUs (default on unless opted out)
                if (options == null || options.ProcessCustomGroups)
                {
                    // Unlike the step queries, this result is used without a null fallback, and
                    // groups are kept in StepNumber order.
                    var customGroups = await databaseService.QueryAsync<dynamic>(
                        @"SELECT GroupID, GroupName, RuleText, StepNumber, Active
                      FROM CustomGroups WHERE StrategyName = @StrategyName ORDER BY StepNumber",
                        new { StrategyName = strategyName });

                    foreach (var cg in customGroups)
                    {
                        // The group's StepNumber becomes its Sequence, and its Active column
                        // becomes IsActive directly.
                        var backupGroup = new BackupPricingStrategyCustomGroup
                        {
                            Name = cg.GroupName,
                            RuleText = cg.RuleText ?? string.Empty,
                            Sql = null,
                            Sequence = cg.StepNumber,
                            IsActive = cg.Active,
                            Created = DateTime.MinValue,
                            Updated = null,
                            LastExecution = null,
                            DeleteDate = null,
                            ChangeCount = 0
                        };

                        // Backup SKUs for this custom group (one level deep)
                        var skus = await databaseService.QueryAsync<dynamic>(
                            "SELECT SKU, Description FROM CustomGroupSkus WHERE GroupID = @GroupId",
                            new { GroupId = (int)cg.GroupID });
                        // SKUs are fetched with one query per group, keyed by the group's id
                        // converted to int.
                        foreach (var sku in skus)
                        {
                            // The SKU query reads no active column, so every backed-up SKU is
                            // marked active.
                            backupGroup.Skus.Add(new BackupPricingStrategyCustomGroupSku
                            {
                                Sku = sku.SKU,
                                Description = sku.Description,
                                IsActive = true,
                                Created = DateTime.MinValue,
                                Updated = null,
                                LastExecution = null,
                                DeleteDate = null
                            });
                        }

                        backupStrategy.CustomGroups.Add(backupGroup);
                    }
                }

                // Backup SKU-level exceptions (default on unless opted out)
                if (options == null || options.ProcessSkuLevelExceptions)
                {
                    // Rows whose StoreNumber is the literal DUPLICATE are left out; all other
                    // store values are kept, including each row's own StoreNumber.
                    var exceptions = await databaseService.QueryAsync<dynamic>(
                        @"SELECT SKU, Description, RuleText, Active, StoreNumber
                      FROM SkuExceptions
                      WHERE StrategyName = @StrategyName AND StoreNumber <> 'DUPLICATE'",
                        new { StrategyName = strategyName });
                    foreach (var ex in exceptions)
                    {
                        // Null rule text is stored as empty, while the SKU, description and active
                        // flag are copied as read.
                        backupStrategy.SkuLevelExceptions.Add(new BackupPricingStrategySkuLevelException
                        {
                            Sku = ex.SKU,
                            Description = ex.Description,
                            RuleText = ex.RuleText ?? string.Empty,
                            Sql = null,
                            IsActive = ex.Active,
                            StoreNumber = ex.StoreNumber,
                            Created = DateTime.MinValue,
                            Updated = null,
                            LastExecution = null,
                            DeleteDate = null
                        });
                    }
                }

                // A strategy is added even when every section is switched off, in which case it
                // holds only its name.
                strategies.Add(backupStrategy);
            }

            // The guard skips building the log message when debug logging is off.
            if (logger.IsEnabled(LogLevel.Debug))
                logger.LogDebug("Backed up {Count} pricing strategies", strategies.Count);

            // Returns one entry per merged name, possibly an empty list when neither source has
            // any strategies.
            return strategies;
        }

        #endregion
    }
}
