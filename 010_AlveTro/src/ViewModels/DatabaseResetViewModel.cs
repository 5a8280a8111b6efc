/*
 * Lists database tables for a reset screen, grouped as Store, User, Vendor and Zone, and empties
 * them on request. GetTables merges a fixed list with tables found in the sys.tables catalog,
 * attaches a row count to each, and rebuilds the five bound collections sorted by Sequence.
 * ButtonClick refreshes that list, resets one category or all of them with ResetTables, then
 * refreshes again so the counts show the result.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using AlveTro.DataImport.Helpers;
using AlveTro.Services;
using AlveTro.Services.ConfigurationServices;
using Microsoft.Extensions.Logging;
using AlveTro.Common.Services;

namespace AlveTro.ViewModels
{
    /// <summary>
    /// POCOViewModel lets DevExpress raise change notifications for the virtual properties, so
    /// replacing a collection in GetTables updates the bound views.
    /// </summary>
    [POCOViewModel]
    public class DatabaseResetViewModel : ViewModelBase, IDocumentContent
    {
        private readonly DatabaseService databaseService;
        private readonly ApplicationSettingsService applicationSettingsService;

        public virtual ObservableCollection<DatabaseResetTable> StoreTables { get; set; } = new ObservableCollection<DatabaseResetTable>();
        public virtual ObservableCollection<DatabaseResetTable> Tables { get; set; } = new ObservableCollection<DatabaseResetTable>();
        public virtual ObservableCollection<DatabaseResetTable> UserTables { get; set; } = new ObservableCollection<DatabaseResetTable>();
        public virtual ObservableCollection<DatabaseResetTable> VendorTables { get; set; } = new ObservableCollection<DatabaseResetTable>();
        public virtual ObservableCollection<DatabaseResetTable> ZoneTables { get; set; } = new ObservableCollection<DatabaseResetTable>();
        public DatabaseResetViewModel(ILogger<DatabaseResetViewModel> logger, DatabaseService databaseService, ApplicationSettingsService applicationSettingsService)
        {
            this.applicationSettingsService = applicationSettingsService;
            this.databaseService = databaseService;
        }

        /// <summary>
        /// Runs a drop or truncate statement, built by MeltaNex from the table name, for each entry
        /// in list order, which is Sequence order. Each table has its own try block, so one failure
        /// (for example a truncate blocked by a foreign key) does not stop the rest. TableReset
        /// becomes true even for an empty list and is never set back to false here.
        /// </summary>
        private void ResetTables(List<DatabaseResetTable> tables)
        {
            TableReset = true;
            foreach (var table in tables)
            {
                try
                {
                    string sql;
                    if (table.DropTruncate == DropTruncateEnum.Drop)
                    {
                        sql = MeltaNex.DropTableIfExistsSQL(table.TableName);
                    }
                    else
                    {
                        sql = MeltaNex.TruncateTableIfExistsSQL(table.TableName);
                    }
                    databaseService.Execute(sql, null, null, 300);
                }
                catch (Exception)
                {
                    // Eat the exceptions for things like truncation issues because of FKs.
                }
            }
        }

        /// <summary>
        /// Takes the table list from GetTables first, so newly created tables are included before
        /// resetting. "Close" and any unmatched string do no reset and only refresh twice. "All"
        /// uses Tables, which holds SchemaVersions four times, so that statement runs once per
        /// entry.
        /// </summary>
        public void ButtonClick(string button)
        {
            GetTables();
            switch (button)
            {
                case "Store":
                    ResetTables(StoreTables.ToList());
                    break;
                case "Vendor":
                    ResetTables(VendorTables.ToList());
                    break;
                case "User":
                    ResetTables(UserTables.ToList());
                    break;
                case "Zone":
                    ResetTables(ZoneTables.ToList());
                    break;
                case "All":
                    ResetTables(Tables.ToList());
                    break;
                case "Close":
                    break;
            }
            // Second refresh, so the row counts show what is left after the reset.
            GetTables();
        }

        public void Close()
        {
            DocumentOwner.Close(this, true);
        }

        public void GetTables()
        {
            // Fixed entries. Sequence sets the reset order, and SchemaVersions is repeated under
            // every category so that each category's reset includes it.
            List<DatabaseResetTable> lst = new List<DatabaseResetTable>()
            {
                new DatabaseResetTable("SkuExceptions", DropTruncateEnum.Truncate, TableCategory.User, 6),
                new DatabaseResetTable("Store", DropTruncateEnum.Truncate, TableCategory.User, 7),
                new DatabaseResetTable("StoresToProcess", DropTruncateEnum.Truncate, TableCategory.User, 8),
                new DatabaseResetTable("FileHelperMappingVersions", DropTruncateEnum.Truncate, TableCategory.User, 11),
                new DatabaseResetTable("ImportProcessing", DropTruncateEnum.Truncate, TableCategory.User, 12),
                new DatabaseResetTable("LastStepTouch", DropTruncateEnum.Truncate, TableCategory.User, 13),
                new DatabaseResetTable("mainTable", DropTruncateEnum.Truncate, TableCategory.User, 14),
                new DatabaseResetTable("MergeResults", DropTruncateEnum.Truncate, TableCategory.User, 15),
                new DatabaseResetTable("MinimumMargins", DropTruncateEnum.Truncate, TableCategory.User, 16),
                new DatabaseResetTable("PriceTable", DropTruncateEnum.Truncate, TableCategory.User, 17),
                new DatabaseResetTable("ReportOCLineItem", DropTruncateEnum.Truncate, TableCategory.User, 19),
                new DatabaseResetTable("ReportPCLineItem", DropTruncateEnum.Truncate, TableCategory.User, 20),
                new DatabaseResetTable("ReportPHLineItem", DropTruncateEnum.Truncate, TableCategory.User, 21),

                new DatabaseResetTable("Reports", DropTruncateEnum.Truncate, TableCategory.User, 22),
                new DatabaseResetTable("RMCompetitorStorePricings", DropTruncateEnum.Truncate, TableCategory.User, 23),
                new DatabaseResetTable("RMCompetitorStores", DropTruncateEnum.Truncate, TableCategory.User, 24),
                new DatabaseResetTable("RoundingSchemeDetail", DropTruncateEnum.Truncate, TableCategory.User, 25),
                new DatabaseResetTable("RoundingScheme", DropTruncateEnum.Truncate, TableCategory.User, 26),
                new DatabaseResetTable("RWExceptions", DropTruncateEnum.Truncate, TableCategory.User, 27),
                new DatabaseResetTable("SelectionLists", DropTruncateEnum.Truncate, TableCategory.User, 28),
                new DatabaseResetTable("MMVendorData", DropTruncateEnum.Drop, TableCategory.Vendor, 36),
                new DatabaseResetTable("schema_info", DropTruncateEnum.Drop, TableCategory.Zone, 37),
                new DatabaseResetTable("scope_config", DropTruncateEnum.Drop, TableCategory.Zone, 38),
                new DatabaseResetTable("scope_info", DropTruncateEnum.Drop, TableCategory.Zone, 39),
                new DatabaseResetTable("VendorGTIN_tracking", DropTruncateEnum.Drop, TableCategory.Vendor, 41),
                new DatabaseResetTable("SchemaVersions", DropTruncateEnum.Truncate, TableCategory.Store, 40),
                new DatabaseResetTable("SchemaVersions", DropTruncateEnum.Truncate, TableCategory.Vendor, 40),
                new DatabaseResetTable("SchemaVersions", DropTruncateEnum.Truncate, TableCategory.User, 40),
                new DatabaseResetTable("SchemaVersions", DropTruncateEnum.Truncate, TableCategory.Zone, 40)
            };

            // A null query result becomes an empty list, so the filtering below never sees null.
            var tables = (this.databaseService.Query<string>("SELECT name FROM sys.tables WHERE type=N'U'") ?? new List<string>()).ToList();
            // Vendor discovery: tables starting with these prefixes. The match is case-sensitive
            // because StartsWith is given no comparison.
            var vendorTables = tables.Where(x => x.StartsWith("Vendor") || x.StartsWith("Sybefen") || x.StartsWith("DRAVEZA"));
            foreach (var t in vendorTables)
            {
                var tbl = lst.Where(x => x.TableName == t).FirstOrDefault();

                // Skips names already in lst, so fixed entries keep their own settings, and skips
                // VendorGTIN in any letter case.
                if (tbl == null && !t.Equals("VendorGTIN", StringComparison.OrdinalIgnoreCase))
                {
                    // New entries take the current highest Sequence, so they sort last. With the
                    // fixed list the maximum is 41, so the first discovered table gets 41, and
                    // later ones also get 41 because the maximum never grows. lst is never empty
                    // here, so Max cannot throw.
                    var tbl2 = new DatabaseResetTable(t, DropTruncateEnum.Truncate, TableCategory.Vendor, lst.Max(x => x.Sequence));
                    lst.Add(tbl2);
                }
            }

            // Store discovery joins five catalog queries: names ending in mainTable, current or
            // mergeresults, names starting with the configured point-of-sale type name (passed as
            // a parameter), and names starting with Compass. A name matched by more than one query
            // appears more than once in store.
            var store = this.databaseService.Query<string>("SELECT name FROM sys.tables WHERE type=N'U' AND Name LIKE '%mainTable' ") ?? new List<string>();
            store.AddRange(this.databaseService.Query<string>("SELECT name FROM sys.tables WHERE type=N'U' AND Name LIKE '%current' ") ?? new List<string>());
            store.AddRange(this.databaseService.Query<string>("SELECT name FROM sys.tables WHERE type=N'U' AND Name LIKE '%mergeresults' ") ?? new List<string>());
            store.AddRange(this.databaseService.Query<string>("SELECT name FROM sys.tables WHERE type=N'U' AND Name LIKE @prefix + '%' ", new { prefix = applicationSettingsService.PointOfSaleSystemTypeName }) ?? new List<string>());
            store.AddRange(this.databaseService.Query<string>("SELECT name FROM sys.tables WHERE type=N'U' AND Name LIKE 'Compass%' ") ?? new List<string>());

            foreach (var t in store)
            {
                // The lookup also covers entries added earlier in this loop, so a name repeated in
                // store is added only once. Fixed entries such as mainTable also stay as they are.
                var tbl = lst.Where(x => x.TableName == t).FirstOrDefault();

                if (tbl == null)
                {
                    // Discovered store tables are dropped on reset, while discovered vendor tables
                    // are truncated.
                    var tbl2 = new DatabaseResetTable(t, DropTruncateEnum.Drop, TableCategory.Store, lst.Max(x => x.Sequence));
                    lst.Add(tbl2);
                }
            }

            foreach (var tbl in lst)
            {
                // When the count query fails or returns no value, Records is 0.
                var records = 0;
                try
                {
                    var sql = MeltaNex.CountTableRecordsIfExistsSQL(tbl.TableName);
                    // An empty result gives FirstOrDefault's 0, and a null result falls back to 0
                    // through the null-coalescing operator.
                    records = this.databaseService.Query<int>(sql)?.FirstOrDefault() ?? 0;
                }
                catch (Exception)
                {
                }
                tbl.Records = records;
            }
            // OrderBy is a stable sort, so entries with equal Sequence, such as discovered tables
            // at 41, keep the order in which they were added to lst.
            this.Tables = new ObservableCollection<DatabaseResetTable>(lst.OrderBy(x => x.Sequence).ToList());
            this.StoreTables = new ObservableCollection<DatabaseResetTable>(lst.OrderBy(x => x.Sequence).Where(x => x.TableCategory == TableCategory.Store).ToList());
            this.UserTables = new ObservableCollection<DatabaseResetTable>(lst.OrderBy(x => x.Sequence).Where(x => x.TableCategory == TableCategory.User).ToList());
            this.VendorTables = new ObservableCollection<DatabaseResetTable>(lst.OrderBy(x => x.Sequence).Where(x => x.TableCategory == TableCategory.Vendor).ToList());
            this.ZoneTables = new ObservableCollection<DatabaseResetTable>(lst.OrderBy(x => x.Sequence).Where(x => x.TableCategory == TableCategory.Zone).ToList());
        }

        /// <summary>
        /// Fills the collections when the view loads, so ButtonClick is not the only way they get
        /// filled.
        /// </summary>
        public void Loaded()
        {
            GetTables();
        }

        public void OnClose(CancelEventArgs e)
        {
        }

        public void OnDestroy()
        {
        }

        /// <summary>
        /// Assigned by the document host; Close uses it to close this document.
        /// </summary>
        public IDocumentOwner DocumentOwner { get; set; }

        /// <summary>
        /// True once any reset has run during the life of this view model.
        /// </summary>
        public virtual bool TableReset { get; set; }
        /// <summary>
        /// Fixed caption supplied through IDocumentContent.
        /// </summary>
        public object Title => "Database Reset";
    }
}
