/*
 * A named view holding column info, default and visible flags, and column insertion.
 */
using AlveTro.Common.Models;

namespace AlveTro.Helper.Views;

public interface IColumnView
{
    List<ColumnViewInfo> Columns { get; set; }
    bool IsDefault { get; set; }
    string ViewName { get; set; }
    bool Visible { get; set; }

    void InsertNewColumnViewInfo(ColumnViewInfo newColumn);
}
