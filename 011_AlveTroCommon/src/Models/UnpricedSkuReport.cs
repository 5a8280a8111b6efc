using System.Collections.Generic;
using System.Linq;

namespace AlveTro.Common.Models
{
    /// <summary>
    /// Represents unpriced SKU counts for a specific table
    /// </summary>
    public sealed class UnpricedSkuTableCount
    {
        public UnpricedSkuTableCount(string tableName, int unpriced, int noCost, int noRule)
        {
            TableName = tableName;
            Unpriced = unpriced;
            NoCost = noCost;
            NoRule = noRule;
        }

        public string TableName { get; }
        public int Unpriced { get; }
        public int NoCost { get; }
        public int NoRule { get; }
    }

    /// <summary>
    /// Represents the report of unpriced SKUs with breakdown by table
    /// </summary>
    public sealed class UnpricedSkuReport
    {
        public List<UnpricedSkuTableCount> Tables { get; } = new();

        /// <summary>
        /// Totals are summed again on every read. An empty report gives 0.
        /// </summary>
        public int TotalUnpriced => Tables.Sum(t => t.Unpriced);
        public int NoCostCount => Tables.Sum(t => t.NoCost);
        /// <summary>
        /// 10 unpriced and 3 without cost give 7. NoRule is not subtracted.
        /// </summary>
        public int MatchedNoStepCount => TotalUnpriced - NoCostCount;
        public int NoRuleCount => Tables.Sum(t => t.NoRule);
        public bool HasUnpricedSkus => TotalUnpriced > 0;
    }
}
