/*
 * Lists the sections a backup or restore can cover, from pricing strategy and steps through views,
 * settings and store match-up configs.
 */
namespace AlveTro.Common.Enums;

public enum BackupRestoreSectionType
{
    PricingStrategy,
    StrategySteps,
    CustomGroups,
    SkuLevelExceptions,
    GlobalFileConfigs,
    StoreGroups,
    ImportProcessing,
    StartupChecks,
    DatabaseConnections,
    RoundingSchemes,
    Views,
    ApplicationSettings,
    CostBreaks,
    MinMaxStrategies,
    MinimumMargins,
    SelectionBoxViews,
    ColumnViews,
    CustomFieldNames,
    CustomSortOrders,
    StoreMatchUps,
    StoreMatchUpConfigs,
}
