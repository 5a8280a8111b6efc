/*
 * Holds one row of index metadata: the table, index id and name, a column, the index type and the
 * indexed-column list, all defaulting to empty or zero.
 */
namespace AlveTro.Models;

public class IndexInfo
{

    public string TableName { get; set; } = string.Empty;
    public int IndexId { get; set; } = 0;
    public string IndexName { get; set; } = string.Empty;
    public string ColumnName { get; set; } = string.Empty;
    public string IndexType { get; set; } = string.Empty;
    public string IndexedColumns { get; set; } = string.Empty;
}
