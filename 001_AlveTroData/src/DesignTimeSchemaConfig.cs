using System;
using System.Collections.Generic;

namespace AlveTro.Data
{
    public class DesignTimeSchemaConfig : ISchemaConfig
    {
        /// <summary>
        /// Reports the default SQL Server schema name.
        /// </summary>
        public string DefaultSchema => "dbo";

        public string ConnectionString =>
            "Server=.;Database=AlveTro;Trusted_Connection=true;TrustServerCertificate=true;";

        /// <summary>
        /// Entity names are matched case-insensitively against CLR type names; any configured
        /// entity missing here is ignored by the model.
        /// </summary>
        public HashSet<string> GetIncludedEntities()
        {
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "About", "ApplicationSetting", "CostBreak", "CostBreakDetail",
                "GlobalFileConfig", "ImportProcessing", "MainTable",
                "MarginAnalysis", "MinimumMargin", "MMVendorData", "PriceTable",
                "PricingStrategy", "PricingStrategyStep",
                "RoundingScheme", "RoundingSchemeLegacy",
                "RoundingSchemeLegacyDetail",
                "RoundingIgnoreWholeDollarRule", "RoundingIncrementRule",
                "RoundingLeftRule", "RoundingLeftValue", "RoundingPoint",
                "RoundingRangeRule", "RoundingRightRule", "RoundingRightValue",
                "RoundingRollbackRule",
                "Rsc", "SelectionList", "SqlTimeout", "Store", "StoreGroup",
                "StoreGroupDetail", "Vendor", "VendorGTIN"
            };
        }

        /// <summary>
        /// vendorType and posType have no effect here; every mode gets the full list.
        /// </summary>
        public HashSet<string> GetIncludedEntities(string vendorType, string posType)
        {
            return GetIncludedEntities(); // delegate to main list
        }
    }
}
