/*
 * Describes one database index row: the table, the index name and id, a column, the index type and
 * the indexed columns.
 */
namespace AlveTro.Common.Models
{
    public class IndexInfo
    {
        public string TableName { get; set; }

        public string IndexName { get; set; }

        public string ColumnName { get; set; }

        public int IndexId { get; set; }

        public string IndexType { get; set; }

        public string IndexedColumns { get; set; }
    }
}
