/*
 * Builds a list of per-table diagnostic entries once, in the constructor, and exposes two summary
 * entries picked from that list. GetTableStatuses decides which tables to inspect. The vendor
 * table is chosen by the primary vendor type, and the store tables are found by querying
 * sys.tables, with a different name pattern depending on whether the store uses POS main tables.
 * Each table passes through GetDiagnosticStartupDetailForTable, which records the latest database
 * date, a date from the global file configuration and a row count. StoreUpdateDetail and
 * VendorUpdateDetail read only the stored list, and both fall back to a fixed date when nothing
 * matches or a lookup throws.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Runtime.ConstrainedExecution;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using AlveTro.Common.Services;
using AlveTro.Services;
using AlveTro.Common.Enums;
using Microsoft.Extensions.Logging;
using AlveTro.Services.ConfigurationServices;

namespace AlveTro.ViewModels
{
    [POCOViewModel]
    public class DataDiagnosticsViewModel : ViewModelBase
    {
        private readonly ILogger<DataDiagnosticsViewModel> logger;
        private readonly DatabaseService databaseService;
        private readonly IGlobalFileConfigService globalFileConfigService;
        private readonly ApplicationSettingsService applicationSettingsService;

        public DataDiagnosticsViewModel(ILogger<DataDiagnosticsViewModel> logger, DatabaseService databaseService, IGlobalFileConfigService globalFileConfigService, ApplicationSettingsService applicationSettingsService)
        {
            this.applicationSettingsService = applicationSettingsService;
            this.logger = logger;
            this.databaseService = databaseService;
            this.globalFileConfigService = globalFileConfigService;
            // Every database and configuration query runs here, synchronously, so construction
            // blocks until all tables are read; the services must be assigned above before this
            // call.
            DiagnosticDetails = new System.Collections.ObjectModel.ObservableCollection<DiagnosticStartupDetail>(GetTableStatuses());
        }

        /// <summary>
        /// Virtual so the POCO view model proxy can raise change notifications; the list is filled
        /// only once, in the constructor.
        /// </summary>
        public virtual ObservableCollection<DiagnosticStartupDetail> DiagnosticDetails { get; set; }

        /// <summary>
        /// Summarises the store tables as a new entry that carries only LastDate, the latest
        /// configured date among the store entries; Name, Records and LastDateDB stay unset.
        /// </summary>
        public DiagnosticStartupDetail StoreUpdateDetail
        {
            get
            {
                try
                {
                    if (DiagnosticDetails != null)
                    {
                        // Uses the same main-table test as GetTableStatuses, so the branch taken
                        // here matches the set of store tables that was loaded.
                        if (applicationSettingsService.PointOfSaleSystem.UsePOSMainTable(applicationSettingsService.StoreNumber))
                        {
                            // The case-insensitive "ainTable" suffix matches both the plain
                            // mainTable and any prefixed name ending in MainTable.
                            var maintables = DiagnosticDetails.Where(x => x.Name.EndsWith("ainTable", StringComparison.OrdinalIgnoreCase)).ToList();
                            if (maintables.Count > 0)
                            {
                                // Every store entry read its LastDate from the same STORE key, so
                                // the maximum equals that value unless a lookup for one table
                                // failed and left its date unset.
                                var maintableDate = maintables.Max(x => x.LastDate);
                                return new DiagnosticStartupDetail
                                {
                                    LastDate = maintableDate,
                                };
                            }
                        }
                        else
                        {
                            // In this branch the store entries come from tables whose names begin
                            // with Store, so the Stor prefix selects them and skips the vendor
                            // entry.
                            var storeTables = DiagnosticDetails.Where(x => x.Name.StartsWith("Stor", StringComparison.OrdinalIgnoreCase)).ToList();
                            if (storeTables.Count > 0)
                            {
                                var storeDate = storeTables.Max(x => x.LastDate);
                                return new DiagnosticStartupDetail
                                {
                                    LastDate = storeDate,
                                };
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                }
                // Reached when the list is null, no entry matches, or the lookup throws.
                return new DiagnosticStartupDetail
                {
                    LastDate = DateTime.Parse("2000-01-01")
                };
            }
        }

        /// <summary>
        /// Unlike the store summary, this returns the vendor entry itself, so its Name, Records and
        /// LastDateDB are also available.
        /// </summary>
        public DiagnosticStartupDetail VendorUpdateDetail
        {
            get
            {
                try
                {
                    if (DiagnosticDetails != null)
                    {
                        // The vendor type decides which single table name to look for, matching
                        // the table GetTableStatuses added for that type.
                        if (applicationSettingsService.PrimaryVendorType == VendorTypeEnum.DirectBuy)
                        {
                            var directBuy = DiagnosticDetails.Where(x => x.Name.Equals("SybefenCatalogRecords", StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                            if (directBuy != null)
                            {
                                return directBuy;
                            }
                        }
                        else
                        {
                            var vendors = DiagnosticDetails.Where(x => x.Name.Equals("MMVendorData", StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                            if (vendors != null)
                            {
                                return vendors;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                }
                return new DiagnosticStartupDetail
                {
                    LastDate = DateTime.Parse("2000-01-01")
                };
            }
        }

        /// <summary>
        /// Returns an entry that is always named, even on failure; the date lookup and the record
        /// count sit in separate try blocks, so a failing date query still lets the count run.
        /// </summary>
        private DiagnosticStartupDetail GetDiagnosticStartupDetailForTable(string tableName, string dateColumn1 = "", string dateColumn2 = "", string globalDateName = "")
        {
            DiagnosticStartupDetail result = new DiagnosticStartupDetail { Name = tableName };
            try
            {
                // The cutoff is midnight one year before today; it is used both as the SQL
                // fallback and as the default for the configured date.
                var minDate = DateTime.Now.Date.AddYears(-1);
                // The database date is read only when at least the first date column is given.
                if (!string.IsNullOrEmpty(dateColumn1))
                {
                    string sql = string.Empty;
                    // Doubling closing brackets keeps the name inside the bracket quoting, so a]b
                    // becomes [a]]b].
                    var safeTableName = tableName?.Replace("]", "]]");
                    if (!string.IsNullOrEmpty(dateColumn2))
                    {
                        // Each ISNULL replaces an empty maximum (no rows, or only nulls) with the
                        // cutoff date written as a yyyy-MM-dd literal.
                        sql = $"SELECT COALESCE(ISNULL(MAX({dateColumn1}), CONVERT(date, '{minDate:yyyy-MM-dd}')), ISNULL(MAX({dateColumn2}), CONVERT(date, '{minDate:yyyy-MM-dd}')),CONVERT(date, '{minDate:yyyy-MM-dd}')) FROM [{safeTableName}]";
                    }
                    else
                    {
                        sql = $"SELECT COALESCE(ISNULL(MAX({dateColumn1}), CONVERT(date, '{minDate:yyyy-MM-dd}')), CONVERT(date, '{minDate:yyyy-MM-dd}')) FROM [{safeTableName}]";
                    }

                    // Takes the first row of the single-value result, or leaves LastDateDB null
                    // when the query returns no list.
                    result.LastDateDB = databaseService.Query<DateTime>(sql, null, 600, false)?.FirstOrDefault();
                }

                if (!string.IsNullOrEmpty(globalDateName))
                {
                    // Reads the value under DATA, DATES and the given key, returning the one-year
                    // cutoff when it is absent.
                    result.LastDate = globalFileConfigService.GetValue<DateTime>("DATA", "DATES", globalDateName, minDate);
                }
            }
            catch (Exception ex)
            {
            }

            try
            {
                // The count SQL comes from the helper for this table name; a null result gives
                // zero records.
                result.Records = databaseService.Query<int>(DataImport.Helpers.MeltaNex.GetRecordCountForTable(tableName), null, 600, false)?.FirstOrDefault() ?? 0;
            }
            catch (Exception ex)
            {
            }
            return result;
        }

        /// <summary>
        /// Returns the vendor entry first, then the store entries; on an error it logs and returns
        /// whatever was collected so far.
        /// </summary>
        private List<DiagnosticStartupDetail> GetTableStatuses()
        {
            List<DiagnosticStartupDetail> returnTableDates = new List<DiagnosticStartupDetail>();
            try
            {
                
             
                {
                    if (applicationSettingsService.PrimaryVendorType == VendorTypeEnum.DirectBuy)
                    {
                        returnTableDates.Add(GetDiagnosticStartupDetailForTable("SybefenCatalogRecords", "LastUpdate", "ChangeDate", "VENDOR"));
                    }
                    else
                    {
                        returnTableDates.Add(GetDiagnosticStartupDetailForTable("MMVendorData", "LastUpdate", "LastPriceChange", "VENDOR"));
                    }

                    /// store data
                    if (applicationSettingsService.PointOfSaleSystem.UsePOSMainTable(applicationSettingsService.StoreNumber))
                    {
                        // Matches tables named after the POS system type with any middle part
                        // ending in mainTable, or exactly mainTable; single quotes in the type
                        // name are doubled for the SQL literal, and a null type name concatenates
                        // as empty, giving the pattern %mainTable.
                        string sql = "SELECT name FROM sys.tables WHERE type=N'U' AND (Name LIKE '" + applicationSettingsService.PointOfSaleSystemTypeName?.Replace("'", "''") + "%mainTable' OR Name = 'mainTable') ";

                        var mainTables = databaseService.Query<string>(sql, null, 600, false) ?? new List<string>();


                        foreach (var m in mainTables.ToList())
                        {
                            // Main tables use LastPriceChange as the second date column and the
                            // STORE configuration key.
                            var newItem = GetDiagnosticStartupDetailForTable(m, "LastUpdate", "LastPriceChange", "STORE");
                            returnTableDates.Add(newItem);
                        }
                    }
                    else
                    {
                        // tables that begin with store, but are not store groups


                        if (!(applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.SIS_IPOSPOS && applicationSettingsService.PrimaryVendorType.UsesDravezaCatalog()))
                        {
                            // The Store% pattern also covers the exact name Store; StoreGroups and
                            // StoreGroupDetail are excluded by name.
                            string sql = "SELECT name FROM sys.tables WHERE type=N'U' AND (Name LIKE 'Store%' OR Name = 'Store') AND (Name <> 'StoreGroups' AND Name <> 'StoreGroupDetail' ) ";

                            var storeTablesfromd = databaseService.Query<string>(sql, null, 600, false) ?? new List<string>();
                            foreach (string st in storeTablesfromd.ToList())
                            {
                                // Store tables use Created rather than LastPriceChange as the
                                // second date column.
                                var newItem = GetDiagnosticStartupDetailForTable(st, "LastUpdate", "Created", "STORE");
                                returnTableDates.Add(newItem);
                            }

                        }

                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, ex.Message);
            }
            return returnTableDates;
        }
    }

    /// <summary>
    /// A plain name and date pair; Name starts as an empty string rather than null.
    /// </summary>
    public class DiagnosticDateModel
    {
        public string Name { get; set; } = string.Empty;
        public DateTime Date { get; set; }
    }
}
