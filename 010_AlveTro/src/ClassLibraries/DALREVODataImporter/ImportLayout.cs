/*
 * Holds the settings for one named import: its description, the delimiter, check-line values, a
 * required column count, flags for adding records and deleting the table, a start row, and
 * collections of column descriptions, file extensions and named data tables. Callers fill the
 * public fields after construction.
 */
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.Data;
using AlveTro.Services;

namespace AlveTro.ClassLibraries.DALREVODataImporter
{
    public class ImportLayout
    {
        public Dictionary<string, DataTable> ImportLayoutDataTables = new Dictionary<string, DataTable>();
        public List<DataColumnDescription> ColumnDescriptions = new List<DataColumnDescription>();
        public List<string> FileExtensions = new List<string>();

        public string ImportName = string.Empty;
        public string ImportDescription = string.Empty;
        public string Delimiter = string.Empty;
        public string CheckLineNumber = string.Empty;
        public string CheckLineText100 = string.Empty;
        public int MustHaveColumnCount = 0;
        public bool AddNewRecords = false;
        public bool DeleteTable = false;
        public int StartImportRow;

        /// <summary>
        /// Stores only the import name, and every other field keeps its default until a caller sets
        /// it.
        /// </summary>
        public ImportLayout(ILogger<ImportLayout> logger, DatabaseService databaseService, string inImportName)
        {
            ImportName = inImportName;
        }
    }
}
