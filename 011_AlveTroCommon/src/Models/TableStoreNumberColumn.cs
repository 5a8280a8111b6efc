/*
 * Holds a table name and a column name as two plain strings.
 */
namespace AlveTro.Common.Models
{
    public class TableStoreNumberColumn
    {
        #region Properties
        public string ColumnName { get; set; }
        public string TableName { get; set; }
        #endregion
    }
}
