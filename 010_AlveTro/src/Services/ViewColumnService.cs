/*
 * Maps each default view type to an ordered list of main-table columns, and decides whether one
 * column should be shown under the current application settings. The view-to-column map is read
 * from a JSON resource embedded in the executing assembly. It is loaded the first time the
 * ViewDefinitions property is read, and every later lookup reuses it. Column visibility is worked
 * out again on each call from the vendor, catalog and point-of-sale settings, and shares no state
 * with the map.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json;
using AlveTro.Common.Enums;
using AlveTro.Common.Services;
using AlveTro.Services.ConfigurationServices;

namespace AlveTro.Services
{
    public static class ViewColumnService
    {
        /// <summary>
        /// Stays null until ViewDefinitions is first read. After that it holds the parsed map for
        /// the life of the process and is never reloaded.
        /// </summary>
        private static Dictionary<DefaultViewTypeEnum, List<MainTableFieldTypeEnum>>? _viewDefinitions;

        private static Dictionary<DefaultViewTypeEnum, List<MainTableFieldTypeEnum>> ViewDefinitions
        {
            get
            {
                // The first caller pays for reading and parsing the resource. If loading throws,
                // the field stays null, so the next access tries again.
                if (_viewDefinitions is null)
                {
                    _viewDefinitions = LoadViewDefinitions();
                }
                return _viewDefinitions;
            }
        }

        public static List<MainTableFieldTypeEnum> GetColumnsForView(DefaultViewTypeEnum viewType)
        {
            // A view type absent from the JSON, or one whose key did not parse, gets a new empty
            // list rather than null, so callers can iterate without checking.
            if (ViewDefinitions.TryGetValue(viewType, out var columns))
            {
                return columns;
            }
            return new List<MainTableFieldTypeEnum>();
        }

        /// <summary>
        /// Groups the fields by rule. Cost and deal fields need PrimaryVendorType to be
        /// DexFixedPoint. Each of the next two groups defers to its own PriceLevelModelExtensions
        /// check. Point-of-sale fields need one specific PointOfSaleSystemType. Unknown and None
        /// are always hidden, and any field not listed is visible.
        /// </summary>
        public static bool FieldIsVendorVisible(MainTableFieldTypeEnum mainTableFieldEnum, ApplicationSettingsService applicationSettingsService)
        {
            // Read once up front, although only the first arm of the switch uses it.
            var vendor = applicationSettingsService.PrimaryVendorType;
            return mainTableFieldEnum switch
            {
                MainTableFieldTypeEnum.AdditionalCaseCost or MainTableFieldTypeEnum.AdditionalUnitCost
                or MainTableFieldTypeEnum.AverageLineCost or MainTableFieldTypeEnum.AverageLineCostMasterPack
                or MainTableFieldTypeEnum.AverageLineCostSingleUnit or MainTableFieldTypeEnum.BackMargin
                or MainTableFieldTypeEnum.BackMarginAmount or MainTableFieldTypeEnum.BilledCost
                or MainTableFieldTypeEnum.BilledDateTime or MainTableFieldTypeEnum.BilledTotalCost
                or MainTableFieldTypeEnum.BilledUnitCost or MainTableFieldTypeEnum.CalculatedFinalCost
                or MainTableFieldTypeEnum.CurrentCost or MainTableFieldTypeEnum.CurrentCostDateTime
                or MainTableFieldTypeEnum.CurrentCostMasterPack or MainTableFieldTypeEnum.CurrentCostSingleUnit
                or MainTableFieldTypeEnum.CurrentCostUnitCost
                or MainTableFieldTypeEnum.CurrentDeal or MainTableFieldTypeEnum.CurrentDealDateTime
                or MainTableFieldTypeEnum.CurrentDealSingleUnit or MainTableFieldTypeEnum.CurrentDealUnitCost
                or MainTableFieldTypeEnum.CurrentMasterPackDealPrice
                or MainTableFieldTypeEnum.TotalFixedPointDEXCost => vendor == VendorTypeEnum.DexFixedPoint,

                MainTableFieldTypeEnum.DravezaLastSyncedAt or MainTableFieldTypeEnum.DravezaSupplierId
                or MainTableFieldTypeEnum.FirstCaseFreeDRAVEZA or MainTableFieldTypeEnum.IntroductoryDeal
                or MainTableFieldTypeEnum.IntroductoryDealDisplay or MainTableFieldTypeEnum.IntroductoryDealPromotionType
                or MainTableFieldTypeEnum.IntroductoryDiscountDRAVEZA or MainTableFieldTypeEnum.MaximumOrder
                or MainTableFieldTypeEnum.MaximumOrderDisplay or MainTableFieldTypeEnum.MinimumOrder
                or MainTableFieldTypeEnum.MinimumOrderDisplay
                or MainTableFieldTypeEnum.PromoCaseFreeDRAVEZA or MainTableFieldTypeEnum.PromoCost
                or MainTableFieldTypeEnum.PromoCostDisplay
                or MainTableFieldTypeEnum.PromoDiscountDRAVEZA or MainTableFieldTypeEnum.PromotionTypeDRAVEZA
                or MainTableFieldTypeEnum.SpecialCase or MainTableFieldTypeEnum.SuggestedMaxQuantityType
                or MainTableFieldTypeEnum.SuggestedMinQuantityType =>
                    AlveTro.Common.Services.PriceLevelModelExtensions.UsesDravezaCatalog(applicationSettingsService),

                MainTableFieldTypeEnum.CaseUpcDRAVEZA or MainTableFieldTypeEnum.RegionalJumbleCaseUpcDRAVEZA
                or MainTableFieldTypeEnum.RegionalJumbleItemUpcDRAVEZA or MainTableFieldTypeEnum.SkuDRAVEZA
                or MainTableFieldTypeEnum.SkuDRAVEZADisplay
                    => AlveTro.Common.Services.PriceLevelModelExtensions.UsesDravezaSkus(applicationSettingsService),

                MainTableFieldTypeEnum.Unknown or MainTableFieldTypeEnum.None => false,

                MainTableFieldTypeEnum.POSDepartment or MainTableFieldTypeEnum.POSDescription
                or MainTableFieldTypeEnum.POSItem or MainTableFieldTypeEnum.POSPrice
                or MainTableFieldTypeEnum.POSScanCode
                or MainTableFieldTypeEnum.POSCost or MainTableFieldTypeEnum.POSSize
                or MainTableFieldTypeEnum.POSVendor or MainTableFieldTypeEnum.POSQuantityOnHand
                    => applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.POStitution,

                _ => true
            };
        }

        /// <summary>
        /// Expects a root object with a Views property whose members are named after
        /// DefaultViewTypeEnum values and hold arrays of MainTableFieldTypeEnum names as strings.
        /// For example, {"Views": {"X": ["A","B"]}} gives X -&gt; [A, B] when all three names
        /// parse.
        /// </summary>
        private static Dictionary<DefaultViewTypeEnum, List<MainTableFieldTypeEnum>> LoadViewDefinitions()
        {
            var assembly = Assembly.GetExecutingAssembly();
            using var stream = assembly.GetManifestResourceStream("AlveTro.Resources.DefaultColumnViews.json");

            // A missing resource is treated as fatal instead of producing an empty map, so the
            // failure surfaces on first use of ViewDefinitions.
            if (stream is null)
            {
                throw new InvalidOperationException("Embedded resource 'AlveTro.Resources.DefaultColumnViews.json' not found.");
            }

            using var document = JsonDocument.Parse(stream);
            // GetProperty throws if the root has no Views property. The enumerations below throw
            // if Views is not an object or a view's value is not an array.
            var viewsElement = document.RootElement.GetProperty("Views");

            var result = new Dictionary<DefaultViewTypeEnum, List<MainTableFieldTypeEnum>>();

            foreach (var viewProp in viewsElement.EnumerateObject())
            {
                // Unrecognized view names are skipped without error. Enum.TryParse here is
                // case-sensitive and also accepts numeric strings, so a key such as "3" parses
                // even if no member has that value.
                if (!Enum.TryParse<DefaultViewTypeEnum>(viewProp.Name, out var viewType))
                {
                    continue;
                }

                var columns = new List<MainTableFieldTypeEnum>();
                foreach (var columnElement in viewProp.Value.EnumerateArray())
                {
                    // Returns null for a JSON null and throws for non-string elements such as
                    // numbers.
                    var columnName = columnElement.GetString();
                    // Unknown column names are dropped while the rest keep their order, and
                    // duplicates are kept as listed.
                    if (columnName is not null && Enum.TryParse<MainTableFieldTypeEnum>(columnName, out var column))
                    {
                        columns.Add(column);
                    }
                }

                // The indexer assignment means that if two keys parse to the same view type, for
                // example a name and its number, the later one wins instead of throwing.
                result[viewType] = columns;
            }

            return result;
        }
    }
}
