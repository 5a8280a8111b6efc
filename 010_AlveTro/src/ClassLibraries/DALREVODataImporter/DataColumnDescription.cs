/*
 * Holds one column mapping for an import: a table and column name, an integer that maps to a
 * column of the import file, and two free-text fields. Fields are public, and the strings start
 * empty.
 */
namespace AlveTro.ClassLibraries.DALREVODataImporter
{
    public class DataColumnDescription
    {
        public string TableName = string.Empty;
        public string ColumnName = string.Empty;
        public int ImportFileColumnMap;
        public string ExtraInfo = string.Empty;
        public string ExtraInfo2 = string.Empty;

        public DataColumnDescription()
        {
            return;
        }

        /// <summary>
        /// Copies each argument into the matching field without checks, so a null argument replaces
        /// the empty-string default.
        /// </summary>
        public DataColumnDescription(string inTableName, string inColumnName, int inImportFileColumnMap, string inExtraInfo, string inExtraInfo2)
        {
            TableName = inTableName;
            ColumnName = inColumnName;
            ImportFileColumnMap = inImportFileColumnMap;
            ExtraInfo = inExtraInfo;
            ExtraInfo2 = inExtraInfo2;
        }
    }
}
