/*
 * Describes one table column: schema, table, name, data type and optional maximum character
 * length.
 */
namespace AlveTro.Common.Models;

public class SqlColumnInfo
{
    public string TableSchema { get; set; }
    public string TableName { get; set; }
    public string ColumnName { get; set; }
    public string DataType { get; set; }
    public int? CharacterMaximumLength { get; set; }
}
