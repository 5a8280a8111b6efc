/*
 * Internal record holding one column's name, data type and nullability.
 */
namespace AlveTro.Database.Models
{
    internal record ColumnInfo(
        string ColumnName,
        string DataType,
        bool IsNullable);
}
