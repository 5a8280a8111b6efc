// ReSharper disable once CheckNamespace
namespace AlveTro.Helper.StrategySelections
{
    /// <summary>
    /// Identifies the subset of vendor SKUs to include in a Strategy Selections export
    /// </summary>
    public enum StrategyVendorSkuType
    {
        /// <summary>
        /// All is the default, so an unset filter exports every SKU.
        /// </summary>
        All,
        Vendor,
        NonVendor,
        ALL,
        NON,
        VEND,
    }
}
