/*
 * Tells a DevExpress tree how to find child rows: a StrategyComparisonTreeNode yields its
 * Children, and anything else, or a node with null Children, yields an empty array.
 */
using System.Collections;
using DevExpress.Xpf.Grid;
using AlveTro.Models;

namespace AlveTro.Views
{
    public sealed class StrategyComparisonChildNodesSelector : IChildNodesSelector
    {
        public IEnumerable SelectChildren(object item)
        {
            return (IEnumerable?)(item as StrategyComparisonTreeNode)?.Children ?? System.Array.Empty<object>();
        }
    }
}
