/*
 * A flat row for one strategy step with Rounding, FuturePrice, ApplyToSkus and Decreases held as
 * strings. Sequence and SkuCount start at zero and Active starts false.
 */
namespace AlveTro.Common.Models
{
    public class StrategyStepExcelModel
    {
        #region Properties
        public int Sequence { get; set; } = 0;
        public string Name { get; set; }
        public int SkuCount { get; set; } = 0;
        public string Rounding { get; set; }
        public bool Active { get; set; } = false;
        public string FuturePrice { get; set; }
        public string ApplyToSkus { get; set; }
        public string Decreases { get; set; }
        #endregion
    }
}
