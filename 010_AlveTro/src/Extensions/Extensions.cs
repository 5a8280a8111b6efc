/*
 * Builds a new T from a DataRow by matching each column name to a public property of T, or failing
 * that a public field, and converting the cell with Convert.ChangeType.
 */
using System.Data;
using System.Reflection;

namespace AlveTro.Extensions;

public static class Extensions
{
    public static T ToObject<T>(this DataRow dataRow) where T : new()
    {
        var item = new T();
        foreach (DataColumn column in dataRow.Table.Columns)
        {
            // DBNull cells are skipped, so their members keep the default values given by new T().
            if (dataRow[column] != DBNull.Value)
            {
                var property = item.GetType().GetProperty(column.ColumnName);
                if (property != null)
                {
                    var typedValue = Convert.ChangeType(dataRow[column], property.PropertyType);
                    property.SetValue(item, typedValue, null);
                }
                else
                {
                    // A column with neither a matching property nor a matching field is ignored
                    // without error.
                    var field = item.GetType().GetField(column.ColumnName);
                    if (field != null)
                    {
                        var typedValue = Convert.ChangeType(dataRow[column], field.FieldType);
                        field.SetValue(item, typedValue);
                    }
                }
            }
        }
        return item;
    }
}
