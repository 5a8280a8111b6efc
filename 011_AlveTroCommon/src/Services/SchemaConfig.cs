using AlveTro.Common.Enums;
using AlveTro.Data;
using Microsoft.Extensions.Logging;

namespace AlveTro.Common.Services;

/// <summary>
/// Provides database schema configuration for CSV export operations.
/// Determines which tables should be included in export packages based on store configuration.
/// </summary>
public class SchemaConfig(
    ILogger<SchemaConfig> logger,
    IStoreInformationService storeInformationService) : ISchemaConfig
{
    /// <summary>
    /// Returns database entity names that should be included in CSV export operations.
    /// Filtering logic is dictated in SchemaConfig.GetIncludedEntities()
    /// </summary>
    public HashSet<string> GetIncludedEntities()
    {
        // DefaultEntities builds a new set on every read, so adding to this filter never changes
        // the defaults seen by later calls.
        var filter = DefaultEntities;
        filter.UnionWith(GetEntitiesFromConfiguration());
        return filter;
    }

    /// <summary>
    /// Returns database entity names using explicitly provided vendor and POS types.
    /// Use this overload when the caller already has the vendor/POS types resolved, avoiding
    /// the store-info config read.
    /// </summary>
    public HashSet<string> GetIncludedEntities(string? vendorType, string? posType)
    {
        // Same vendor and POS rules as the config path, but store-number and store-grouping rules
        // are not applied here.
        var filter = DefaultEntities;
        var config = new StoreInformationConfig
        {
            VendorType = vendorType,
            PosType = posType
        };
        // VendorType and PosType are the only fields set on this config, so the other rules would
        // add nothing even if called.
        filter.UnionWith(EntitiesByVendorType(config));
        filter.UnionWith(EntitiesByPosType(config));

        logger.LogInformation(
            "GetIncludedEntities with explicit params: vendorType={VendorType}, posType={PosType}, entities={Count}",
            vendorType, posType, filter.Count);

        return filter;
    }

    /// <summary>
    /// Entity names that come from configuration and if present should be included in CSV export operations.
    /// </summary>
    private HashSet<string> GetEntitiesFromConfiguration()
    {
        // Case-insensitive so that entity names match regardless of casing, like the default set.
        var resultFilter = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var storeInformation = storeInformationService.GetStoreInformationConfig();

        // With no store information only the defaults are exported, and the caller still gets an
        // empty set rather than null.
        if (storeInformation == null)
        {
            logger.LogWarning("Store information configuration is null.");
            return resultFilter;
        }

        resultFilter.UnionWith(EntitiesByStoreNumber(storeInformation));
        resultFilter.UnionWith(EntitiesByVendorType(storeInformation));
        resultFilter.UnionWith(EntitiesByPosType(storeInformation));
        resultFilter.UnionWith(EntitiesByUseStoreGrouping(storeInformation));

        return resultFilter;
    }

    /// <summary>
    /// Returns which configuration entities apply to stores that use store grouping.
    /// </summary>
    private HashSet<string> EntitiesByUseStoreGrouping(StoreInformationConfig storeInformation)
    {
        var resultFilter = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // The property pattern also rejects a null config, so this holds for a null argument as
        // well as for a false flag.
        if (storeInformation is not { UseStoreGrouping: true })
            return resultFilter;

        return resultFilter;
    }

    /// <summary>
    /// Returns which configuration entities apply to specific vendor types.
    /// Tables should not be filtered if the logic impacts two or more vendors
    /// Tables should be filtered for one and only one vendor
    /// </summary>
    private HashSet<string> EntitiesByVendorType(
        StoreInformationConfig storeInformation)
    {
        var resultFilter = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // A null config, or a blank or whitespace vendor type, adds no vendor tables.
        if (string.IsNullOrWhiteSpace(storeInformation?.VendorType))
            return resultFilter;

        // The raw string is turned into a vendor enum here; any value that maps to no listed case
        // falls to default and adds nothing.
        var retailerVendor = new LorraBexVendor(storeInformation.VendorType);

        switch (retailerVendor.VendorType)
        {
            // Two vendor types share one table list; per the summary, a table tied to more than
            // one vendor should not be filtered this way.
            case VendorTypeEnum.VelleRex:
            case VendorTypeEnum.NorviNo:
                resultFilter.UnionWith(new[]
                {
                    "SybefenCatalogRecord",
                    "SybefenPlanogramRecord",
                    "SybefenZoneRecord",
                    "SybefenStoreDepartmentZoneRecord",
                    "SybefenTaxonomyRecord",
                    "SybefenMappPricingRecord"
                });
                break;
            case VendorTypeEnum.SyraLix:
            case VendorTypeEnum.TorneLia:
                resultFilter.UnionWith(new[]
                {
                    "DRAVEZAMailboxItemPricing"
                });
                break;

            default:
                break;
        }

        return resultFilter;
    }

    /// <summary>
    /// Returns which configuration entities apply to specific POS types.
    /// No specific configuration needs are tied to POS types, the method is kept in case that changes in the future.
    /// Tables should not be filtered if the logic impacts two or more POS types
    /// Tables should be filtered for one and only one POS type
    /// </summary>
    private HashSet<string> EntitiesByPosType(StoreInformationConfig storeInformation)
    {
        var resultFilter = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A null config, or a blank or whitespace POS type, returns an empty set before
        // PointOfSaleSystem is constructed.
        if (string.IsNullOrWhiteSpace(storeInformation?.PosType))
            return resultFilter;

        var posSystem = new PointOfSaleSystem(storeInformation.PosType);
        // The type is read and discarded, so no POS type adds any tables here.
        _ = posSystem.PointOfSaleSystemType;
        return resultFilter;
    }

    /// <summary>
    /// Adds configuration entities to export filter on store name or number.
    /// For store specific configuration concerns.
    /// </summary>
    private HashSet<string> EntitiesByStoreNumber(StoreInformationConfig storeInformation)
    {
        var resultFilter = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A null config or a blank store number returns an empty set; no other path here adds any
        // tables.
        if (string.IsNullOrWhiteSpace(storeInformation?.StoreNumber))
            return resultFilter;

        var store = storeInformation.StoreNumber;

        return resultFilter;
    }

    /// <summary>
    /// Entity names that should be part of the CSV export operations regardless of store config.
    /// </summary>
    private HashSet<string> DefaultEntities => new(StringComparer.OrdinalIgnoreCase)
    {
        // For Version information screen 
        nameof(About),
        nameof(AlveTro.Data.Entities.Models.ApplicationSetting),
        // Margin Pricing tables
        "CostBreak",
        "CostBreakDetail",
        "CustomGroup",
        "CustomGroupSku",
        "GlobalFileConfig",
        "ImportProcessing",
        nameof(MainTable),
        "ManualCatalogItem",
        nameof(AlveTro.Data.Entities.Models.MarginAnalysis),
        "MinimumMargin",
        "MMVendorData",
        "PriceTable",
        "PricingStrategy",
        "PricingStrategyStep",
        "PricingStrategySkuLevelException",
        "PricingStrategyCustomGroup",
        "PricingStrategyCustomGroupSku",
        "RoundingScheme",
        "RoundingSchemeLegacy",
        "RoundingSchemeLegacyDetail",
        "RoundingIgnoreWholeDollarRule",
        "RoundingIncrementRule",
        "RoundingLeftRule",
        "RoundingLeftValue",
        "RoundingPoint",
        "RoundingRangeRule",
        "RoundingRightRule",
        "RoundingRightValue",
        "RoundingRollbackRule",
        "Rsc",
        "SelectionList",
        nameof(AlveTro.Data.Entities.Models.SqlTimeout),
        "Store",
        "StoreGroup",
        "StoreGroupDetail",
        "Vendor",
        "VendorGTIN"
    };
}
