/*
 * Describes a single grid-column layout change as a field name, a change kind and a numeric value.
 * The two factories set the kind, so each change is built with its matching LayoutChangedType.
 */
using AlveTro.Common.Enums;

namespace AlveTro.Common.Models;

public class ColumnChangeModel
{
    public LayoutChangedType ChangeType { get; set; }
    public string? FieldName { get; set; }
    public double Value { get; set; }

    public static ColumnChangeModel ColumnWidth(string fieldName, double columnWidth)
    {
        return new ColumnChangeModel
        {
            FieldName = fieldName,
            ChangeType = LayoutChangedType.ColumnWidth,
            Value = columnWidth
        };
    }

    /// <summary>
    /// The index travels as a double so that both change kinds can share the single Value property.
    /// </summary>
    public static ColumnChangeModel VisibleIndex(string fieldName, double visibleIndex)
    {
        return new ColumnChangeModel
        {
            FieldName = fieldName,
            ChangeType = LayoutChangedType.ColumnVisibleIndex,
            Value = visibleIndex
        };
    }
}
