/*
 * Lists the tables that can be synced. Each member carries its schema-qualified SQL Server name in
 * a Description attribute, so the name can be read from the member's metadata rather than from its
 * identifier.
 */
using System.ComponentModel;

namespace AlveTro.CloudSync.Models;

/// <summary>
/// Enumeration of syncable tables with their SQL schema/table names.
/// </summary>
public enum SyncableTable
{
    /// <summary>
    /// No member sets an explicit value, so the numeric values run from zero in declaration order.
    /// Inserting a member in the middle shifts every later value.
    /// </summary>
    [Description("dbo.SybefenCatalogRecords")]
    SybefenCatalogRecords,
    [Description("dbo.SybefenPlanogramRecords")]
    SybefenPlanogramRecords,
    [Description("dbo.SybefenZoneRecords")]
    SybefenZoneRecords,
    [Description("dbo.SybefenStoreDepartmentZoneRecords")]
    SybefenStoreDepartmentZoneRecords,
    [Description("dbo.SybefenTaxonomyRecords")]
    SybefenTaxonomyRecords,
    [Description("dbo.SybefenMappPricingRecords")]
    SybefenMappPricingRecords,
    [Description("dbo.DRAVEZACatalogRecords")]
    DRAVEZACatalogRecords,
    [Description("dbo.DRAVEZAPriceLevelRoundingDetails")]
    DRAVEZAPriceLevelRoundingDetails,
    [Description("dbo.DRAVEZASkuProductClassificationRecords")]
    DRAVEZASkuProductClassificationRecords,
    [Description("dbo.DRAVEZAProductClassificationRecords")]
    DRAVEZAProductClassificationRecords,
    [Description("dbo.VendorGTIN")]
    VendorGTIN,
    [Description("dbo.TVCatalogRecords")]
    TVCatalogRecords,
    [Description("dbo.TVPriceLevels")]
    TVPriceLevels,
    [Description("dbo.TVDravezaSkuXref")]
    TVDravezaSkuXref,
    [Description("dbo.TVPricingRules")]
    TVPricingRules,
}
