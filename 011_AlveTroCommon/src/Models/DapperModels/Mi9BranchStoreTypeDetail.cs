/*
 * Pairs a branch code with its Mi9StoreType and CalculatedStoreType values, plus a SKU count and a
 * free-text comment. The class holds no logic.
 */
namespace AlveTro.Common.Models.DapperModels
{
    public class Mi9BranchStoreTypeDetail
    {
        public string? BranchCode { get; set; }
        public string? Mi9StoreType { get; set; }
        public string? CalculatedStoreType { get; set; }
        public int SkuCount { get; set; }
        public string? Comment { get; set; }
    }
}
