/*
 * Two-way value converter between a grid column's visible index and the DevExpress GridColumn at
 * that position, using the TableView passed as the converter parameter to reach the grid's
 * columns.
 */
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using DevExpress.Xpf.Grid;

namespace AlveTro.ClassLibraries.ExcelImporter.Helpers;
public class GridColumnToVisibleIndexConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (parameter is TableView view && value != null && view.Grid.Columns != null)
        {
            // The value must be a boxed int, because the cast throws otherwise; an index that no
            // column holds yields null.
            GridColumn? result = view.Grid.Columns.Where(x => x.VisibleIndex ==
                                                              (int)value).FirstOrDefault();
            return result;
        }

        return null;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is GridColumn column)
        {
            return column.VisibleIndex;
        }

        // Anything that is not a GridColumn is passed back unchanged.
        return value;
    }
}
