/*
 * A flat row for one custom group. Sequence and SkuCount start at zero and Active starts false,
 * while the text fields start null.
 */
namespace AlveTro.Common.Models
{
    public class CustomGroupExcelModel
    {
        #region Properties
        public int Sequence { get; set; } = 0;
        public string Name { get; set; }
        public int SkuCount { get; set; } = 0;
        public string Rounding { get; set; }
        public bool Active { get; set; } = false;
        public string FuturePrice { get; set; }
        #endregion
    }
}
