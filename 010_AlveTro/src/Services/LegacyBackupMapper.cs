using System;
using System.Collections.Generic;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DapperModels;
using Microsoft.Extensions.Logging;

namespace AlveTro.Services;

/// <summary>
/// Maps V1 BackupDataModel (format version 1) to V2 BackupDataModelV2 (format version 2).
/// Converts flattened V1 records into hierarchical V2 structure.
/// </summary>
public class LegacyBackupMapper : ILegacyBackupMapper
{
    private readonly ILogger<LegacyBackupMapper> _logger;

    public LegacyBackupMapper(ILogger<LegacyBackupMapper> logger)
    {
        _logger = logger;
    }

    /// <summary>
    ///     Maps legacy V1 BackupDataModel to V2 BackupDataModelV2
    /// </summary>
    public BackupDataModelV2 MapToV2(BackupDataModel v1Model)
    {
        _logger.LogInformation("Starting V1 to V2 backup format conversion");

        // Create V2 model
        var v2Model = new BackupDataModelV2
        {
            FormatVersion = 2,
            CreateDate = v1Model.CreateDate,
            CreatedOnComputerName = v1Model.CreatedOnComputerName ?? string.Empty,
            VendorName = v1Model.VendorName ?? string.Empty,
            StoreNumber = v1Model.StoreNumber ?? string.Empty,
            StoreName = v1Model.StoreName ?? string.Empty,
            ApplicationVersion = "Converted from V1"
        };

        // Group V1 data into logical pricing strategies
        v2Model.BackupPricingStrategies = MapPricingStrategies(v1Model);

        // Add global configurations
        var globalConfigs = new List<BackupGlobalFileConfigModel>(v1Model.BackupGlobalFileConfigs ?? []);

        // Also include rounding schemes as global config
        if (v1Model.BackupRoundingSchemes?.Count > 0)
        {
            // Rounding schemes have no separate slot in the V2 model, so they are appended to the
            // global file configs after the V1 global configs, keeping their original order.
            globalConfigs.AddRange(v1Model.BackupRoundingSchemes);
        }

        v2Model.BackupGlobalFileConfigs = globalConfigs;

        // Copy remaining collections that are compatible
        v2Model.BackupStoreGroups = v1Model.BackupStoreGroups;
        // These collections are assigned by reference rather than copied, so the V2 model shares
        // the same list instances as the V1 model, and a null list stays null.
        v2Model.BackupImportProcessings = v1Model.BackupImportProcessings;
        v2Model.BackupStartupChecks = v1Model.BackupStartupChecks;
        v2Model.BackupDatabaseConnections = v1Model.BackupDatabaseConnections;
        v2Model.BackupViews = v1Model.BackupViews;

        _logger.LogInformation("V1 to V2 conversion complete. Mapped {StrategyCount} strategies",
            v2Model.BackupPricingStrategies?.Count ?? 0);

        return v2Model;
    }

    /// <summary>
    ///     Maps V1 flattened data into logical V2 pricing strategies
    /// </summary>
    private List<BackupPricingStrategy> MapPricingStrategies(BackupDataModel v1Model)
    {
        // Group V1 data by strategy name
        var strategiesDict = new Dictionary<string, BackupPricingStrategy>(StringComparer.OrdinalIgnoreCase);

        // Process custom groups
        if (v1Model.BackupCustomGroups != null)
        {
            // Strategy names are matched case-insensitively, so "Retail" and "RETAIL" land in one
            // strategy, and the first spelling seen becomes its Name. A null StrategyName falls
            // into "Default".
            foreach (var customGroup in v1Model.BackupCustomGroups)
            {
                var strategyName = customGroup.StrategyName ?? "Default";

                if (!strategiesDict.TryGetValue(strategyName, out var strategy))
                {
                    strategy = CreateNewPricingStrategy(strategyName);
                    strategiesDict[strategyName] = strategy;
                }

                // Add custom group to strategy
                var v2CustomGroup = MapCustomGroup(customGroup);
                strategy.CustomGroups.Add(v2CustomGroup);
            }
        }

        // Process SKU exceptions
        if (v1Model.BackupSkuLevelExceptions != null)
        {
            // Exceptions whose strategy did not appear among the custom groups create a new
            // strategy here, so a strategy can hold exceptions and no custom groups.
            foreach (var skuException in v1Model.BackupSkuLevelExceptions)
            {
                var strategyName = skuException.StrategyName ?? "Default";

                if (!strategiesDict.TryGetValue(strategyName, out var strategy))
                {
                    strategy = CreateNewPricingStrategy(strategyName);
                    strategiesDict[strategyName] = strategy;
                }

                // Add SKU exception to strategy
                var v2Exception = MapSkuLevelException(skuException);
                strategy.SkuLevelExceptions.Add(v2Exception);
            }
        }

        // Process strategy steps
        if (v1Model.BackupStrategySteps != null)
        {
            // For steps the strategy is keyed by the step config's Name, not a StrategyName field.
            // Steps therefore group by that Name, and a null Name goes to "Default".
            foreach (var stepConfig in v1Model.BackupStrategySteps)
            {
                // Extract strategy name from step name or use Default
                var strategyName = stepConfig.Name ?? "Default";

                if (!strategiesDict.TryGetValue(strategyName, out var strategy))
                {
                    strategy = CreateNewPricingStrategy(strategyName);
                    strategiesDict[strategyName] = strategy;
                }

                // Add step to strategy
                var sequence = strategy.Steps.Count + 1;
                var v2Step = MapStrategyStep(stepConfig, sequence);
                if (v2Step != null) strategy.Steps.Add(v2Step);
            }
        }

        _logger.LogDebug("Mapped {Count} unique pricing strategies from V1 data", strategiesDict.Count);

        // Strategies come out in dictionary enumeration order. Because nothing is removed, this
        // follows the order in which each name was first seen: custom groups, then exceptions,
        // then steps.
        return [.. strategiesDict.Values];
    }

    /// <summary>
    ///     Creates a new V2 pricing strategy with default values
    /// </summary>
    private static BackupPricingStrategy CreateNewPricingStrategy(string name)
    {
        return new BackupPricingStrategy
        {
            Name = name,
            Created = DateTime.Now,
            Updated = null,
            DeleteDate = null,
            Steps = [],
            CustomGroups = [],
            SkuLevelExceptions = []
        };
    }

    /// <summary>
    ///     Maps V1 custom group to V2 custom group
    /// </summary>
    private BackupPricingStrategyCustomGroup MapCustomGroup(BackupCustomGroupModel v1Group)
    {
        var v2Group = new BackupPricingStrategyCustomGroup
        {
            Name = v1Group.GroupName ?? $"Group_{v1Group.GroupID}",
            RuleText = v1Group.RuleText ?? string.Empty,
            Sql = null, // V1 doesn't have inline SQL
            Sequence = v1Group.StepNumber,
            IsActive = v1Group.Active,
            Created = DateTime.Now,
            Updated = null,
            LastExecution = null,
            DeleteDate = null,
            ChangeCount = null,
            Skus = []
        };

        // Map SKUs
        if (v1Group.BackupCustomGroupSkus != null)
        {
            foreach (var v1Sku in v1Group.BackupCustomGroupSkus)
            {
                var v2Sku = new BackupPricingStrategyCustomGroupSku
                {
                    Sku = v1Sku.Sku ?? string.Empty,
                    Description = v1Sku.Description,
                    IsActive = true,
                    Created = DateTime.Now,
                    Updated = null,
                    LastExecution = null,
                    DeleteDate = null
                };
                v2Group.Skus.Add(v2Sku);
            }
        }

        _logger.LogDebug("Mapped custom group '{GroupName}' with {SkuCount} SKUs", v2Group.Name, v2Group.Skus.Count);

        return v2Group;
    }

    /// <summary>
    ///     Maps V1 SKU level exception to V2 SKU level exception
    /// </summary>
    private BackupPricingStrategySkuLevelException MapSkuLevelException(SkuLevelException v1Exception)
    {
        return new BackupPricingStrategySkuLevelException
        {
            Sku = v1Exception.Sku ?? string.Empty,
            Description = v1Exception.Description,
            RuleText = v1Exception.RuleText ?? string.Empty,
            Sql = null, // V1 doesn't have inline SQL
            IsActive = v1Exception.Active,
            Created = DateTime.Now,
            Updated = null,
            LastExecution = null,
            DeleteDate = null
        };
    }

    /// <summary>
    ///     Maps V1 strategy step config to V2 strategy step
    /// </summary>
    private BackupPricingStrategyStep? MapStrategyStep(BackupGlobalFileConfigModel stepConfig, int sequence)
    {
        // A step with no Key cannot be named, so the caller drops it and it uses up no sequence
        // number.
        if (string.IsNullOrEmpty(stepConfig.Key))
            return null;

        // Extract ACTIVE flag from Value (V1 format: "ACTIVE~TRUE|RULE~...")
        var isActive = true;
        if (!string.IsNullOrEmpty(stepConfig.Value))
        {
            var pairs = ParseKeyValuePairs(stepConfig.Value);
            if (pairs.TryGetValue("ACTIVE", out var activeStr))
            {
                isActive = activeStr.Equals("TRUE", StringComparison.OrdinalIgnoreCase) || activeStr == "1";
            }
        }

        return new BackupPricingStrategyStep
        {
            Name = stepConfig.Key,
            RuleText = stepConfig.Value ?? string.Empty, // Full V1 format for reference
            Sql = null,
            Sequence = sequence,
            IsActive = isActive,
            Created = DateTime.Now,
            Updated = null,
            LastExecution = null,
            DeleteDate = null,
            ChangeCount = null
        };
    }

    /// <summary>
    ///     Parse V1 KEY~VALUE|KEY~VALUE format into dictionary
    ///     Example: "ACTIVE~TRUE|RULE~COST IS NOT NULL" → {"ACTIVE": "TRUE", "RULE": "COST IS NOT NULL"}
    /// </summary>
    private static Dictionary<string, string> ParseKeyValuePairs(string value)
    {
        // Keys match case-insensitively, so "active~1" is found by a lookup of "ACTIVE". When a
        // key repeats, the last occurrence wins.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        if (string.IsNullOrEmpty(value))
            return result;

        var pairs = value.Split('|');
        foreach (var pair in pairs)
        {
            // Only the first two '~' segments are used, so "RULE~A~B" yields "A" and drops "~B". A
            // value that contains '|' is cut at that character. A segment with no '~' maps its key
            // to an empty string.
            var parts = pair.Split('~');
            // String.Split always returns at least one element, so this check always holds.
            if (parts.Length >= 1)
            {
                var key = parts[0].Trim();
                var val = parts.Length >= 2 ? parts[1].Trim() : string.Empty;

                // Segments with empty or whitespace-only keys are skipped; for example, the
                // trailing empty piece from "A~1|" is ignored.
                if (!string.IsNullOrEmpty(key))
                {
                    result[key] = val;
                }
            }
        }

        return result;
    }
}
