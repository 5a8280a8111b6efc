/*
 * Backs a window that turns an Excel sheet into a SQL Server table. It loads a workbook or a saved
 * .xlmap map into one shared SpreadsheetStatistics object and builds CREATE TABLE text from that
 * object's column mappings. It can then drop and recreate the table, bulk insert rows and run the
 * map's custom scripts. Most status text goes through StatusMessage, which also writes to a
 * grouped log and blanks itself after 2.5 seconds. Table creation and single-script runs stay
 * refused until the connection test started by Loaded succeeds. Maps are saved as indented JSON
 * and can be applied later to another workbook that matches them.
 */
using Dapper;
using DevExpress.Mvvm;
using DevExpress.Mvvm.POCO;
using DevExpress.Mvvm.UI;
using ExcelImporter.Helpers;
using ExcelImporter.Models;
using AlveTro.ClassLibraries.ExcelImporter.Helpers;
using AlveTro.Common.Enums;
using AlveTro.Common.Extensions;
using AlveTro.Common.Services;
using AlveTro.Helper;
using AlveTro.Services;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using Timer = System.Timers.Timer;

namespace AlveTro.ClassLibraries.ExcelImporter.ViewModels
{
    /// <summary>
    /// The read-only properties that read spreadsheetStatistics have no setters to announce
    /// changes. So every method that swaps or edits that object raises their names itself through
    /// RaisePropertiesChanged.
    /// </summary>
    public class ExcelImportMapMainViewModel : ViewModelBase
    {
        private readonly IApplicationSettingsService applicationSettingsService;
        private readonly IConnectionStringProvider connectionStringProvider;
        private int selectedColumnIndex;
        /// <summary>
        /// The loaded workbook or map that nearly every property and command reads. It is null
        /// until OpenExcel, LoadMapFile or LoadFromStatistics assigns it, and Reset clears it
        /// again.
        /// </summary>
        private SpreadsheetStatistics? spreadsheetStatistics;
        /// <summary>
        /// Created lazily by the first StatusMessage assignment rather than in the constructor.
        /// </summary>
        private Timer? statusMessageTimer;
        private bool canConnectToDatabase;
        /// <summary>
        /// Cache filled from the provider the first time ConnectionString is read and this is still
        /// empty.
        /// </summary>
        private string? connectionString;
        /// <summary>
        /// Empty means not loaded yet; the CustomExcelImportMapPath getter fills it from
        /// application settings on first use.
        /// </summary>
        private string customExcelImportMapPath = string.Empty;
        /// <summary>
        /// Index into the preview choices read by ExcelDataTable: 0 is 10 rows, 1 is 50, 2 is 100
        /// and 3 is all rows. It starts at 1, and Reset returns it there.
        /// </summary>
        private int excelPreviewRowsSelectedIndex = 1;
        private string mapName = string.Empty;

        /// <summary>
        /// Text rebuilt by BuildCreateTableSql. CreateTableAsync executes exactly this text, so it
        /// must be current before a table is created.
        /// </summary>
        public virtual string CreateTableSql { get; set; } = string.Empty;

        public virtual string LogText { get; set; } = string.Empty;

        /// <summary>
        /// Groups of log lines, each LogItem holding a header and its detail lines, filled by the
        /// two AddLogItem overloads.
        /// </summary>
        public virtual ObservableCollection<LogItem> LogItems { get; set; } = new ObservableCollection<LogItem>();

        public ExcelImportMapMainViewModel(ILogger<ExcelImportMapMainViewModel> logger, IApplicationSettingsService applicationSettingsService, IConnectionStringProvider connectionStringProvider)
        {
            this.connectionStringProvider = connectionStringProvider;
            this.applicationSettingsService = applicationSettingsService;
        }

        /// <summary>
        /// Starts a fresh log and, when a path is given, loads that map at once. LoadMapFile lets
        /// its exceptions escape, so an unreadable map throws out of Initialize.
        /// </summary>
        public void Initialize(string mapFileName = "")
        {
            CreateLog();
            if (!string.IsNullOrEmpty(mapFileName))
            {
                LoadMapFile(mapFileName);
            }
        }

        /// <summary>
        /// Raised by the MapName setter on every assignment with the new name, even when the name
        /// is unchanged.
        /// </summary>
        public event EventHandler<string>? OnMapFileNameChanged;

        public event EventHandler? OnWindowClosing;

        public virtual string WaitIndicatorText { get; set; } = string.Empty;

        /// <summary>
        /// Returned as text so the view can show "-" while no file has loaded successfully.
        /// </summary>
        public virtual string ColumnCount
        {
            get
            {
                if (spreadsheetStatistics != null && spreadsheetStatistics.FileLoadSuccess)
                {
                    return spreadsheetStatistics.ColumnCount.ToString();
                }
                return "-";
            }
        }

        /// <summary>
        /// Builds a new collection from the headers on each read, so every change notification
        /// hands the view a fresh copy.
        /// </summary>
        public virtual ObservableCollection<string>? ColumnHeaders
        {
            get
            {
                if (spreadsheetStatistics != null && spreadsheetStatistics.FileLoadSuccess)
                {
                    return new ObservableCollection<string>(spreadsheetStatistics.Headers);
                }
                return null;
            }
        }

        /// <summary>
        /// The table name is escaped twice in different ways: single quotes are doubled for the
        /// string literal, and closing brackets are doubled by EscapeIdentifier for the bracketed
        /// identifier. For a name O'Neil]s the test reads name = 'O''Neil]s' and the drop reads
        /// [O'Neil]]s].
        /// </summary>
        public string DropTableIfExistsSql
        {
            get
            {
                StringBuilder stringBuilder = new StringBuilder();
                stringBuilder.AppendLine($"IF EXISTS (SELECT * FROM sys.Tables WHERE name = '{SqlTableName?.Replace("'", "''")}')");
                stringBuilder.AppendLine($"DROP TABLE [{EscapeIdentifier(SqlTableName)}]");
                return stringBuilder.ToString();
            }
        }

        public virtual DataTable? ExcelDataTable
        {
            get
            {
                // The row-count check matters because CopyToDataTable throws when its sequence
                // holds no rows. Cases 0 to 2 copy the first rows into a new table, case 3 hands
                // back the loaded table itself, and any other index gives null.
                if (spreadsheetStatistics != null && spreadsheetStatistics.FileLoadSuccess && spreadsheetStatistics.DataTable != null && spreadsheetStatistics.DataTable.Rows.Count > 0L)
                {
                    switch (ExcelPreviewRowsSelectedIndex)
                    {
                        case 0:
                            return spreadsheetStatistics.DataTable.Rows.Cast<DataRow>().Take(10).CopyToDataTable();
                        case 1:
                            return spreadsheetStatistics.DataTable.Rows.Cast<DataRow>().Take(50).CopyToDataTable();
                        case 2:
                            return spreadsheetStatistics.DataTable.Rows.Cast<DataRow>().Take(100).CopyToDataTable();
                        case 3:
                            return spreadsheetStatistics.DataTable;
                    }
                }
                return null;
            }
        }

        public virtual int ExcelPreviewRowsSelectedIndex
        {
            get
            {
                return excelPreviewRowsSelectedIndex;
            }
            set
            {
                excelPreviewRowsSelectedIndex = value;
                // ExcelDataTable depends on this index, so both names are raised together to
                // refresh the preview grid.
                RaisePropertiesChanged("ExcelPreviewRowsSelectedIndex", "ExcelDataTable");
            }
        }

        public virtual ExcelToSqlMappingViewModel? ExcelToSqlMappingViewModelSelected
        {
            get
            {
                if (spreadsheetStatistics != null && spreadsheetStatistics.FileLoadSuccess && spreadsheetStatistics.ExcelToSqlMappings != null)
                {
                    // Looks the mapping up by its ColumnIndex value, not by its position in the
                    // collection; the result is null when no mapping has that index.
                    return Enumerable.FirstOrDefault(Enumerable.Where(spreadsheetStatistics.ExcelToSqlMappings, (ExcelToSqlMappingViewModel x) => x.ColumnIndex == SelectedColumnIndex));
                }
                return null;
            }
        }

        public virtual int SelectedColumnIndex
        {
            get
            {
                return selectedColumnIndex;
            }
            set
            {
                selectedColumnIndex = value;
                // The selected mapping is derived from this index, so it is announced along with
                // it.
                RaisePropertiesChanged("SelectedColumnIndex", "ExcelToSqlMappingViewModelSelected");
            }
        }

        /// <summary>
        /// Each assignment appends the text to the last log group and then restarts a 2.5 second
        /// timer whose handler blanks the message. A new message set before the timer fires stops
        /// and restarts it, so the newest text always gets the full 2.5 seconds.
        /// </summary>
        public virtual string StatusMessage
        {
            get
            {
                return statusMessage;
            }
            set
            {
                if (statusMessageTimer == null)
                {
                    // A System.Timers timer raises Elapsed on a pool thread, which is why
                    // StatusMessageTimer_Elapsed goes through the dispatcher.
                    statusMessageTimer = new System.Timers.Timer(2500.0);
                    statusMessageTimer.Elapsed += StatusMessageTimer_Elapsed;
                }
                statusMessage = value;
                statusMessageTimer.Stop();
                // AddLogItem(string) only appends to an existing group, so a message set before
                // any group exists is shown but not logged.
                AddLogItem(statusMessage);
                RaisePropertyChanged("StatusMessage");
                statusMessageTimer.Start();
            }
        }

        /// <summary>
        /// Initial text shown until Loaded sets its own message.
        /// </summary>
        private string statusMessage = "Loading...";

        public virtual string Title
        {
            get
            {
                // For MapName Sales.xlmap the title is "Excel SQL Mapper - Sales.xlmap"; a null or
                // empty name leaves only the base text.
                return "Excel SQL Mapper" + (string.IsNullOrEmpty(MapName) ? string.Empty : " - " + MapName);
            }
        }

        /// <summary>
        /// This and the other service properties look the service up again on every access instead
        /// of caching it.
        /// </summary>
        protected IDispatcherService DispatcherService => GetService<IDispatcherService>();

        protected IMessageBoxService MessageBoxService => GetService<IMessageBoxService>();

        protected IOpenFileDialogService OpenFileDialogService => GetService<IOpenFileDialogService>();

        protected ISaveFileDialogService SaveFileDialogService => GetService<ISaveFileDialogService>();

        /// <summary>
        /// Copying is enabled only once BuildCreateTableSql has produced text.
        /// </summary>
        public bool CanCopyCreateTableScript()
        {
            return !string.IsNullOrEmpty(CreateTableSql);
        }

        public bool CanCopyLogText()
        {
            return !string.IsNullOrEmpty(CreateTableSql);
        }

        public bool CanEditMapOptions()
        {
            return EditingFile && spreadsheetStatistics != null;
        }

        /// <summary>
        /// Puts the drop-if-exists guard before the CREATE TABLE text, so the copied script removes
        /// an existing table of that name before creating it. Here the drop line is indented and
        /// followed by an extra blank line, unlike DropTableIfExistsSql.
        /// </summary>
        public void CopyCreateTableScript()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.AppendLine($"IF EXISTS (SELECT * FROM sys.Tables WHERE name = '{SqlTableName?.Replace("'", "''")}')");
            stringBuilder.AppendLine($"\tDROP TABLE [{EscapeIdentifier(SqlTableName)}]\n");
            stringBuilder.AppendLine(CreateTableSql);
            // The boolean result of TrySetText decides which of the two messages the user sees.
            bool copied = AlveTro.Services.ClipboardHelper.TrySetText(stringBuilder.ToString(), null);
            MessageBoxService.ShowMessage(copied ? "Script Copied to Clipboard" : "Could not copy — the clipboard is in use by another application.");
        }

        /// <summary>
        /// Flattens the log into text: each group header on its own line, followed by one
        /// tab-indented line per detail holding its time and message.
        /// </summary>
        public void CopyLogText()
        {
            StringBuilder stringBuilder = new StringBuilder();
            foreach (LogItem logItem in LogItems)
            {
                stringBuilder.AppendLine(logItem.HeaderText);
                foreach (LogItemDetail logItemDetail in logItem.LogItemDetails)
                {
                    stringBuilder.AppendLine($"\t{logItemDetail.Time}\t{logItemDetail.Message}");
                }
            }
            bool copied = AlveTro.Services.ClipboardHelper.TrySetText(stringBuilder.ToString(), null);
            MessageBoxService.ShowMessage(copied ? "Log Copied to Clipboard" : "Could not copy — the clipboard is in use by another application.");
        }

        /// <summary>
        /// Shows the options dialog over a view model built from the current map options. It does
        /// nothing while no file is loaded.
        /// </summary>
        public void EditMapOptions()
        {
            if (spreadsheetStatistics == null)
            {
                return;
            }
            // Held in a local so the Save callback works on the object that was open when the
            // dialog appeared, even if the field changes meanwhile.
            var statistics = spreadsheetStatistics;
            var excelImportMapOptionsViewModel = ExcelImportMapOptionsViewModel.Create(statistics.MapOptions);
            UICommand save = new UICommand(null, "Save", new DelegateCommand<CancelEventArgs>(delegate (CancelEventArgs cancelArgs)
            {
                try
                {
                    List<string> filePatternMatches = statistics.MapOptions.FilePatternMatches;
                    List<string> currPatterns = excelImportMapOptionsViewModel.FilePatternMatches.Select((PatternData x) => x.Pattern).ToList();
                    List<string> alternateDirectories = statistics.MapOptions.AlternateDirectories;
                    List<string> currAlternateDirectories = excelImportMapOptionsViewModel.AlternateDirectories.Select((PatternData x) => x.Pattern).ToList();
                    // SequenceEqual also compares order, so reordering the same patterns counts as
                    // a change. Both lists are replaced together whenever either of them differs.
                    if (!filePatternMatches.SequenceEqual(currPatterns) || !alternateDirectories.SequenceEqual(currAlternateDirectories))
                    {
                        statistics.MapOptions.FilePatternMatches = currPatterns;
                        statistics.MapOptions.AlternateDirectories = currAlternateDirectories;
                    }
                    // Copied on every save, whether or not the pattern lists changed.
                    statistics.MapOptions.RequireColumnCountMatch = excelImportMapOptionsViewModel.RequireColumnCountMatch;
                }
                catch (Exception ex)
                {
                    GetService<IMessageBoxService>().ShowMessage(ex.Message, "Error", MessageButton.OK);
                    // Setting Cancel on the event arguments keeps the dialog open after the error
                    // is shown, so the user can correct the input.
                    cancelArgs.Cancel = true;
                }
            }), true, false);
            UICommand cancel = new UICommand(MessageBoxResult.Cancel, "Cancel", (ICommand<CancelEventArgs>?)null, false, true);
            DialogService.ShowDialog([save, cancel], "Edit Map Options", excelImportMapOptionsViewModel);
        }

        /// <summary>
        /// Reads a workbook behind a busy indicator and returns its statistics only when the load
        /// reports success. An exception or a failed load gives null. It writes the statusMessage
        /// field directly, so these texts are not logged, announced or timed out. The result is not
        /// stored; each caller decides whether it replaces the current map.
        /// </summary>
        public async Task<SpreadsheetStatistics?> GetSpreadsheetStatisticsForExcelFile(string excelFileName)
        {
            try
            {
                using (new BusyIndicator(ShowWaitIndicator, HideWaitIndicator, "Loading Excel File"))
                {
                    statusMessage = "Reading Excel File: " + Path.GetFileName(excelFileName);
                    SpreadsheetStatistics? spreadsheetStatistics = await SpreadsheetStatistics.CreateFromExcelFileAsync(excelFileName);
                    if (spreadsheetStatistics != null)
                    {
                        // Keeps CreateTableSql in step when a mapping's SQL field definition is
                        // edited later. The handler is attached before the success check, so it is
                        // also attached to statistics that are then discarded.
                        spreadsheetStatistics.OnSqlCreateFieldModified += SpreadsheetStatistics_OnSqlCreateFieldModified;
                        if (spreadsheetStatistics.FileLoadSuccess)
                        {
                            return spreadsheetStatistics;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                statusMessage = ex.Message;
            }
            return null;
        }

        /// <summary>
        /// Called once the view has loaded. It probes the database behind a busy indicator, and
        /// that probe decides whether table creation is enabled.
        /// </summary>
        public void Loaded()
        {
            using (new BusyIndicator(ShowWaitIndicator, HideWaitIndicator, "Startup"))
            {
                // Opening the Startup group first matters because StatusMessage only appends to an
                // existing group.
                AddLogItem("Startup", "Application Starting");
                StatusMessage = "Loading...";
                TestDatabaseConnection();
            }
        }

        public void WindowClosing()
        {
            OnWindowClosing?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Clears the current map before another one is loaded. The two index fields are written
        /// directly to bypass their setters, and all dependent names are then announced in a single
        /// call.
        /// </summary>
        private void Reset()
        {
            spreadsheetStatistics = null;
            ActiveMapFile = null;
            selectedColumnIndex = 0;
            CreateTableSql = string.Empty;
            excelPreviewRowsSelectedIndex = 1;
            RaisePropertiesChanged("ExcelDataTable", "ColumnCount", "ColumnHeaders", "SelectedColumnIndex", "ExcelToSqlMappingViewModelSelected", "SqlTableName", "CustomScripts", "SelectedCustomScript");
        }

        private void SpreadsheetStatistics_OnSqlCreateFieldModified(object? sender, int e)
        {
            BuildCreateTableSql();
        }

        /// <summary>
        /// Runs on a timer thread, so the field write and change notification are marshalled to the
        /// UI thread. The timer is stopped afterwards because it would otherwise fire again every
        /// 2.5 seconds.
        /// </summary>
        private void StatusMessageTimer_Elapsed(object? sender, ElapsedEventArgs e)
        {
            DispatcherService?.Invoke(delegate
            {
                statusMessage = string.Empty;
                RaisePropertyChanged("StatusMessage");
            });
            statusMessageTimer?.Stop();
        }

        /// <summary>
        /// Asks for a name and stores it with the .xlmap extension, so Sales becomes Sales.xlmap.
        /// Editing mode is switched on even when the dialog is cancelled.
        /// </summary>
        public async Task CreateNewMap()
        {
            AddLogItem("Create New Map", "Resetting Values");
            if (GetName("Enter New Map Name", "Map Name:", out var name))
            {
                MapName = name + ".xlmap";
                RaisePropertyChanged("MapName");
            }
            await Task.Delay(0);
            EditingFile = true;
        }

        public virtual bool EditingFile { get; set; }

        /// <summary>
        /// This and ShowWaitIndicator are the callbacks handed to BusyIndicator in Loaded and
        /// GetSpreadsheetStatisticsForExcelFile.
        /// </summary>
        private void HideWaitIndicator()
        {
            IsWaitIndicatorVisible = false;
            WaitIndicatorText = string.Empty;
        }

        private void ShowWaitIndicator(string text)
        {
            IsWaitIndicatorVisible = true;
            WaitIndicatorText = text;
        }

        public virtual bool IsWaitIndicatorVisible { get; set; }

        /// <summary>
        /// The setter also raises the name CanExecuteCreateTableSql, the check that depends on this
        /// flag.
        /// </summary>
        public bool CanConnectToDatabase
        {
            get
            {
                return canConnectToDatabase;
            }
            set
            {
                canConnectToDatabase = value;
                RaisePropertiesChanged("CanConnectToDatabase", "CanExecuteCreateTableSql");
            }
        }

        /// <summary>
        /// Asks the provider only while the cache is empty. Once a non-empty string has been read,
        /// later changes to the provider's active connection are not seen here.
        /// </summary>
        private string? ConnectionString
        {
            get
            {
                if (string.IsNullOrEmpty(connectionString))
                {
                    connectionString = connectionStringProvider.ActiveConnectionString;
                }
                return connectionString;
            }
        }

        /// <summary>
        /// Sets the flag to false before trying, so every failure path leaves table creation
        /// disabled; only a successful Open sets it true. The using block closes the test
        /// connection again at once.
        /// </summary>
        private void TestDatabaseConnection()
        {
            try
            {
                CanConnectToDatabase = false;
                if (!string.IsNullOrEmpty(ConnectionString))
                {
                    StatusMessage = "Checking Database Connection...";
                    using (SqlConnection sqlConnection = new SqlConnection(ConnectionString))
                    {
                        sqlConnection.Open();
                        CanConnectToDatabase = true;
                        StatusMessage = "Database Connection is Available";
                    }
                }
                else
                {
                    StatusMessage = "No Connection String Found";
                }
            }
            catch (Exception ex)
            {
                StatusMessage = "Unable to connect to Database\n\t" + ex.Message;
                // The error is shown and not rethrown, so Loaded completes with table creation
                // left disabled.
            }
        }

        public FileInfo? ActiveMapFile { get; set; }

        public virtual string? MapName
        {
            get
            {
                return mapName;
            }
            set
            {
                // The title text includes this name, so Title is raised along with MapName.
                mapName = value;
                OnMapFileNameChanged?.Invoke(this, mapName);
                RaisePropertiesChanged("MapName", "Title");
            }
        }

        /// <summary>
        /// Shows a name prompt whose OK button is enabled only while the entered name is non-empty.
        /// It returns true with that name only when the dialog result is the OK command; cancelling
        /// or closing gives false and an empty string.
        /// </summary>
        public bool GetName(string title, string fieldName, out string name)
        {
            var getNameViewModel = GetNameViewModel.Create(fieldName, string.Empty);
            string text = "Ok";
            // The OK action itself does nothing; the name is read from the view model after the
            // dialog closes.
            Action<CancelEventArgs> execute = delegate (CancelEventArgs cancelArgs)
            {
            };
            UICommand save = new UICommand(null, text, new DelegateCommand<CancelEventArgs>(execute, delegate (CancelEventArgs cancelArgs)
            {
                return !string.IsNullOrEmpty(getNameViewModel.Name);
            }), true, false);
            UICommand cancel = new UICommand(MessageBoxResult.Cancel, "Cancel", (ICommand<CancelEventArgs>?)null, false, true);
            if (DialogService.ShowDialog([save, cancel], title, getNameViewModel) == save)
            {
                name = getNameViewModel.Name;
                return true;
            }
            name = string.Empty;
            return false;
        }

        public async Task ConnectToDatabase()
        {
            await Task.Delay(0);
        }

        protected IDialogService DialogService => GetService<IDialogService>();

        /// <summary>
        /// Reads and writes go to the loaded statistics. With nothing loaded, the getter gives an
        /// empty string and the setter does nothing. A rename rebuilds CreateTableSql so the script
        /// follows the new name.
        /// </summary>
        public virtual string? SqlTableName
        {
            get
            {
                if (spreadsheetStatistics != null)
                {
                    return spreadsheetStatistics.SqlTableName;
                }
                return string.Empty;
            }
            set
            {
                if (spreadsheetStatistics != null)
                {
                    spreadsheetStatistics.SqlTableName = value;
                    BuildCreateTableSql();
                }
            }
        }

        /// <summary>
        /// Doubles each closing bracket so the name cannot end a bracketed identifier early: a]b
        /// becomes a]]b, and null becomes an empty name.
        /// </summary>
        private static string EscapeIdentifier(string? name)
        {
            return (name ?? string.Empty).Replace("]", "]]");
        }

        /// <summary>
        /// Builds the script from the mappings in collection order: one SqlCreateField line each,
        /// then a primary key over every mapping flagged KeyField. It returns an empty string when
        /// there are no mappings. The table name comes from the SqlTableName property, which reads
        /// this view model's loaded statistics rather than the argument.
        /// </summary>
        public string GetCreateTableSql(SpreadsheetStatistics spreadsheetStatistics)
        {
            if (spreadsheetStatistics != null && spreadsheetStatistics.ExcelToSqlMappings.Count > 0)
            {
                List<string> columnNamesUsed = new List<string>();
                StringBuilder stringBuilder = new StringBuilder();
                ObservableCollection<ExcelToSqlMappingViewModel> excelToSqlMappings = spreadsheetStatistics.ExcelToSqlMappings;
                bool hasKeyField = excelToSqlMappings.Where(delegate (ExcelToSqlMappingViewModel x)
                {
                    return x.KeyField;
                }).Any();
                stringBuilder.AppendLine($"CREATE TABLE [{EscapeIdentifier(SqlTableName)}]");
                stringBuilder.AppendLine(" (");
                foreach (ExcelToSqlMappingViewModel item in excelToSqlMappings)
                {
                    // Every column line gets a trailing comma except the last, and with a key the
                    // last gets one too because the constraint follows. With three columns and no
                    // key the lines end comma, comma, nothing; with a key, all three end in a
                    // comma.
                    string separator = ((excelToSqlMappings.IndexOf(item) < excelToSqlMappings.Count - 1) | hasKeyField ? "," : string.Empty);
                    columnNamesUsed.Add(item.SqlFieldName);
                    stringBuilder.AppendLine($"\t{item.SqlCreateField}{separator}");
                }
                if (hasKeyField)
                {
                    stringBuilder.AppendLine($" CONSTRAINT [PK_{EscapeIdentifier(SqlTableName)}] PRIMARY KEY");
                    stringBuilder.AppendLine("\t(");
                    string keyColumns = string.Join(",", excelToSqlMappings.Where(delegate (ExcelToSqlMappingViewModel x)
                    {
                        return x.KeyField;
                    }).Select(delegate (ExcelToSqlMappingViewModel x)
                    {
                        // Finds each key column's name by using its ColumnIndex as a position in
                        // the names collected above. This relies on ColumnIndex matching the
                        // mapping's position: with mappings at indexes 0, 1 and 2 and a key on
                        // index 2, the name is columnNamesUsed[2].
                        return "[" + columnNamesUsed[x.ColumnIndex] + "] ASC";
                    })
                        .ToList());
                    stringBuilder.AppendLine($"\t\t{keyColumns}");
                    stringBuilder.AppendLine(" \t)");
                }
                // Places the table on the PRIMARY filegroup.
                stringBuilder.AppendLine(" ) ON [PRIMARY]");
                return stringBuilder.ToString();
            }
            return string.Empty;
        }

        /// <summary>
        /// Called after loads, renames and field edits. With no statistics or no mappings it does
        /// nothing, so CreateTableSql keeps its previous text.
        /// </summary>
        public void BuildCreateTableSql()
        {
            if (spreadsheetStatistics != null && spreadsheetStatistics.ExcelToSqlMappings.Count > 0)
            {
                AddLogItem("Create Sql to Create Table", "Rebuilding Create Table Sql");
                CreateTableSql = GetCreateTableSql(spreadsheetStatistics);
                AddLogItem("Sql Created");
            }
        }

        /// <summary>
        /// Inserts every row of the given table into the table named by SqlTableName, then confirms
        /// the upload by counting that table's rows. A null table gives false, and an empty
        /// connection string falls back to the cached ConnectionString.
        /// </summary>
        public async Task<bool> BulkUpload(DataTable? data, string? connectionString)
        {
            if (data == null)
            {
                return false;
            }
            if (string.IsNullOrEmpty(connectionString))
            {
                connectionString = ConnectionString;
            }

            try
            {
                StatusMessage = "Beginning Bulk Upload";
                using SqlConnection sqlConnection = new SqlConnection(connectionString);
                using Z.BulkOperations.BulkOperation bulk = new Z.BulkOperations.BulkOperation(sqlConnection);
                await sqlConnection.OpenAsync();
                // Gives up with false if the connection is not open after OpenAsync.
                if (sqlConnection.State != System.Data.ConnectionState.Open)
                {
                    StatusMessage = "\tFailed to Bulk Upload of any Records";
                    return false;
                }
                try
                {
                    // Rows are sent 50000 per batch with BatchDelayInterval between batches, and
                    // duplicate keys are not allowed.
                    bulk.BatchTimeout = 10000;
                    bulk.DestinationTableName = SqlTableName;
                    bulk.BatchSize = 50000;
                    bulk.BatchDelayInterval = 100;
                    bulk.AllowDuplicateKeys = false;
                    StatusMessage = $"\tBulk Upload of {data.Rows.Count} Records";
                    await bulk.BulkInsertAsync(data);
                    StatusMessage = $"\tSuccessfully Uploaded {data.Rows.Count} Records";
                    // The count covers the whole table, so the check passes only when the table
                    // holds nothing but the uploaded rows: a 1200 row sheet needs COUNT(*) to be
                    // 1200. In the import path, CreateTableAsync drops and recreates the table
                    // before this runs.
                    int databaseRowCount = await sqlConnection.QueryFirstOrDefaultAsync<int>("SELECT COUNT(*) FROM [" + EscapeIdentifier(SqlTableName) + "];");
                    if (databaseRowCount == data.Rows.Count)
                    {
                        StatusMessage = "\tDatabase Record Count Confirmed.  Matches Spreadsheet row count.";
                        return true;
                    }
                    StatusMessage = $"\tDatabase Record Count Failed Confirmed.\n\t ## Database has {databaseRowCount} Records.  Spreadsheet has {data.Rows.Count}. ##";
                }
                catch (Exception ex)
                {
                    // Errors from the insert or the count are reported, followed by a 2.5 second
                    // wait (the span the status timer uses) before returning false.
                    StatusMessage = "EXCEPTION\n\t" + ex.Message;
                    await Task.Delay(2500);
                }
            }
            catch (Exception)
            {
            }
            // Errors outside the inner block, such as a failed connection open, are swallowed
            // without a message and also end here with false.
            return false;
        }

        /// <summary>
        /// Table creation needs a map being edited or a saved map open, a passed connection test,
        /// non-empty CREATE TABLE text and loaded row data.
        /// </summary>
        public bool CanExecuteCreateTableSql()
        {
            if (!EditingFile && ActiveMapFile == null)
            {
                return false;
            }
            if (CanConnectToDatabase && !string.IsNullOrEmpty(CreateTableSql))
            {
                return spreadsheetStatistics?.DataTable != null;
            }
            return false;
        }

        /// <summary>
        /// Drops any existing table of the same name and then runs CreateTableSql, refusing when
        /// the last connection test failed. The existence check passes the name as a parameter,
        /// while the drop builds it into the text through EscapeIdentifier. Failures are reported
        /// through StatusMessage and give false instead of throwing.
        /// </summary>
        private async Task<bool> CreateTableAsync(string? connectionString)
        {
            if (string.IsNullOrEmpty(connectionString))
            {
                connectionString = ConnectionString;
            }

            StatusMessage = "Creating Table: " + SqlTableName;
            if (!canConnectToDatabase)
            {
                StatusMessage = "\tDatabase Connection unavailable";
                return false;
            }
            try
            {
                if (!string.IsNullOrEmpty(connectionString))
                {
                    StatusMessage = "\tOpening Database";
                    using SqlConnection connection = new SqlConnection(connectionString);
                    try
                    {
                        connection.Open();
                        if (await connection.QueryFirstOrDefaultAsync<string>("SELECT name FROM sys.Tables WHERE name = @tableName", new
                        {
                            tableName = SqlTableName
                        }, null, null, null) != null)
                        {
                            StatusMessage = "\tTable " + SqlTableName + " Found";
                            await connection.ExecuteAsync("DROP TABLE [" + EscapeIdentifier(SqlTableName) + "]", null, null, null, null);
                            StatusMessage = "\tTable " + SqlTableName + " Dropped";
                        }
                        StatusMessage = "\tCreating Table " + SqlTableName;
                        // Runs whatever CreateTableSql holds at this moment, so any table name or
                        // mapping edit must already have rebuilt it.
                        await connection.ExecuteAsync(CreateTableSql, null, null, null, null);
                        StatusMessage = "\tTable " + SqlTableName + " Created";
                        return true;
                    }
                    catch (Exception ex)
                    {
                        StatusMessage = "\t" + ex.Message;
                    }
                }
                else
                {
                    StatusMessage = "\tNo Connection String Found";
                }
            }
            catch (Exception ex2)
            {
                StatusMessage = "\tUnable to connect to Database\n\t" + ex2.Message;
            }
            return false;
        }

        /// <summary>
        /// Creates the table and, when asked, fills it with the loaded map's own rows. If creation
        /// fails the upload is skipped and the result is false.
        /// </summary>
        public async Task<bool> ExecuteCreateTableSql(string? connectionString, bool bulkUpload)
        {
            AddLogItem("Create Sql Table", "Excecuting Create Table Sql");
            if (await CreateTableAsync(connectionString))
            {
                if (bulkUpload)
                {
                    AddLogItem("Bulk Upload", "Upload Data to SQL Server");
                    return await BulkUpload(spreadsheetStatistics?.DataTable, connectionString);
                }
                return true;
            }
            return false;
        }

        public bool CanOpenExcel() => true;

        public bool CanTestExcel()
        {
            return EditingFile || ActiveMapFile != null;
        }

        /// <summary>
        /// Browsing for a script file is offered only when the selected script is flagged as file
        /// based.
        /// </summary>
        public bool CanGetScriptFile()
        {
            if (SelectedCustomScript != null && SelectedCustomScript.IsFileName)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Lets the user pick a .sql file and stores its full path on the selected script. The
        /// dialog starts in the last Excel folder from the registry, or in the program's folder
        /// when none is stored.
        /// </summary>
        public void GetScriptFile()
        {
            OpenFileDialogService.Multiselect = false;
            OpenFileDialogService.Title = "Choose Script File";
            OpenFileDialogService.Filter = "SQL Script (sql)|*.sql|All Files (*.*)|*.*";
            OpenFileDialogService.FilterIndex = 1;
            ((FileDialogServiceBase)OpenFileDialogService).InitialDirectory = RegistryHelper.GetValue("ExcelDirectory", ApplicationDirectory);
            bool dialogResult = OpenFileDialogService.ShowDialog();
            if (dialogResult)
            {
                IFileInfo first = OpenFileDialogService.Files.First();
                if (SelectedCustomScript != null)
                {
                    SelectedCustomScript.FileName = first.GetFullName();
                }
            }
        }

        /// <summary>
        /// Applies the loaded map to another workbook. It loads the workbook and compares it with
        /// the map; on a match it runs BeforeImport scripts, recreates the table, uploads that
        /// workbook's rows and runs AfterImport scripts. Each step runs only if the one before
        /// succeeded. Step messages go to result.Log and a failure is recorded in result.Exception.
        /// The loaded map itself is not replaced.
        /// </summary>
        public async Task<ExcelFileMapProcessingResult> ProcessExcelFileUsingMap(string excelFileName)
        {
            var result = new ExcelFileMapProcessingResult(excelFileName);
            StatusMessage = "\tOpening File: " + Path.GetFileName(excelFileName);
            result.Log.AppendLine(StatusMessage);
            SpreadsheetStatistics? comparisonFileStatistics = await GetSpreadsheetStatisticsForExcelFile(excelFileName);
            if (comparisonFileStatistics != null && comparisonFileStatistics.DataTable != null)
            {
                StatusMessage = "\tFile Opened Successfully";
                result.Log.AppendLine(StatusMessage);
                // Equals on SpreadsheetStatistics decides whether the file fits the map; on a
                // mismatch the message shows both header lists as JSON.
                bool matchesMap = comparisonFileStatistics.Equals(spreadsheetStatistics);
                // Header problems are only reported here and do not stop the import.
                if (!comparisonFileStatistics.ColumnHeadersAreOk(out string exceptionMessage))
                {
                    string divider = new string('#', 40);
                    StatusMessage = $"{divider}\n\t{exceptionMessage}\n{divider}";
                    result.Log.AppendLine(StatusMessage);
                }
                if (matchesMap)
                {
                    StatusMessage = "\tExcel File Matches Map File";
                    result.Log.AppendLine(StatusMessage);
                    if (await ExecuteScripts(ScriptRunTime.BeforeImport))
                    {
                        // The map's CREATE TABLE text is used, with bulkUpload false because the
                        // rows come from the compared workbook, not from the map.
                        if (await ExecuteCreateTableSql(connectionStringProvider.ActiveConnectionString, bulkUpload: false))
                        {
                            if (await BulkUpload(comparisonFileStatistics.DataTable, connectionStringProvider.ActiveConnectionString))
                            {
                                StatusMessage = "\tBulk Upload Success";
                                if (await ExecuteScripts(ScriptRunTime.AfterImport))
                                {
                                    StatusMessage = "\tImport Process Successful";
                                    result.Log.AppendLine(StatusMessage);
                                }
                                else
                                {
                                    StatusMessage = "\tImport Process UnSuccessful";
                                    result.Log.AppendLine(StatusMessage);
                                    result.Exception = new Exception(StatusMessage);
                                }
                            }
                            else
                            {
                                StatusMessage = "\tBulk Upload Failed";
                                result.Log.AppendLine(StatusMessage);
                                result.Exception = new Exception(StatusMessage);
                            }
                        }
                        else
                        {
                            StatusMessage = "\tCreate Table Failed";
                            result.Log.AppendLine(StatusMessage);
                            result.Exception = new Exception(StatusMessage);
                        }
                    }
                }
                else
                {
                    StatusMessage = "\tFile DOES NOT Match the Map\n" + $"\tMapped Headers:\n{spreadsheetStatistics?.HeadersJson}\n" + $"\tComparison File Headers:\n{comparisonFileStatistics.HeadersJson}";
                    result.Log.AppendLine(StatusMessage);
                    result.Exception = new Exception(StatusMessage);
                }
            }
            else
            {
                StatusMessage = "\tExcel Load Failed";
                result.Log.AppendLine(StatusMessage);
                result.Exception = new Exception(StatusMessage);
            }
            return result;
        }

        /// <summary>
        /// Picks a workbook and runs ProcessExcelFileUsingMap on it. The log is first replaced with
        /// an empty collection, so only this run's lines remain. The chosen folder is stored in the
        /// registry under ExcelDirectory for the next dialog.
        /// </summary>
        public async Task TestExcelImport()
        {
            LogItems = new ObservableCollection<LogItem>();
            AddLogItem("Testing Excel File", "Get Excel File Name");
            try
            {
                OpenFileDialogService.Multiselect = false;
                OpenFileDialogService.Title = "Open Excel File to Test";
                OpenFileDialogService.Filter = "Excel Files (xls)|*.xls|Excel Files (xlsx)|*.xlsx|All Files (*.*)|*.*";
                OpenFileDialogService.FilterIndex = 2;
                ((FileDialogServiceBase)OpenFileDialogService).InitialDirectory = RegistryHelper.GetValue("ExcelDirectory", ApplicationDirectory);
                bool dialogResult = OpenFileDialogService.ShowDialog();
                if (dialogResult)
                {
                    IFileInfo firstOrDefault = OpenFileDialogService.Files.FirstOrDefault();
                    if (firstOrDefault != null)
                    {
                        string? directoryName = Path.GetDirectoryName(firstOrDefault.GetFullName());
                        RegistryHelper.SetValue("ExcelDirectory", directoryName ?? string.Empty);
                        await ProcessExcelFileUsingMap(firstOrDefault.GetFullName());
                    }
                }
                else
                {
                    StatusMessage = "\tOperation Cancelled";
                }
            }
            catch (Exception ex)
            {
                StatusMessage = "EXCEPTION\n\t" + ex.Message;
            }
            AddLogItem("Testing Completed");
        }

        /// <summary>
        /// Runs every custom script tagged with the given run time, in the order of CustomScripts,
        /// which CustomScriptUp and CustomScriptDown change. Having no matching scripts counts as
        /// success. A failing script is reported and the rest still run, but the result becomes
        /// false. The connection string is the cached ConnectionString.
        /// </summary>
        public async Task<bool> ExecuteScripts(ScriptRunTime scriptRunTime)
        {
            StatusMessage = $"Executing {scriptRunTime} Scripts";
            if (CustomScripts != null && Enumerable.Where(CustomScripts, (CustomScriptViewModel x) => x.ScriptRunTime == scriptRunTime).ToList().Count > 0)
            {
                List<CustomScriptViewModel> scriptsToRun = Enumerable.Where(CustomScripts, (CustomScriptViewModel x) => x.ScriptRunTime == scriptRunTime).ToList();
                StatusMessage = $"\tThere {((scriptsToRun.Count == 1) ? "is" : "are")} {scriptsToRun.Count} {scriptRunTime} SQL {((scriptsToRun.Count == 1) ? "Script" : "Scripts")}.";
                bool success = true;
                try
                {
                    using (SqlConnection sqlConnection = new SqlConnection(ConnectionString))
                    {
                        StatusMessage = "\tOpening Sql Connection";
                        await sqlConnection.OpenAsync();
                        foreach (CustomScriptViewModel customScriptViewModel in scriptsToRun)
                        {
                            try
                            {
                                StatusMessage = "\tExecuting Script: " + customScriptViewModel.Title;
                                int rowsAffected = await sqlConnection.ExecuteAsync(customScriptViewModel.Script, null, null, null, null);
                                StatusMessage = $"\t\tResult: {rowsAffected}";
                            }
                            catch (Exception ex)
                            {
                                success = false;
                                StatusMessage = "\tEXCEPTION\n" + ex.Message;
                            }
                        }
                    }
                }
                catch (Exception ex2)
                {
                    success = false;
                    StatusMessage = "\tEXCEPTION\n" + ex2.Message;
                }
                return success;
            }
            StatusMessage = $"\tThere are NO {scriptRunTime} Scripts.";
            return true;
        }

        /// <summary>
        /// Loads a workbook as a new map: it clears the current one, reads the file, adds a pattern
        /// for the file's extension and switches to editing. For Sales.xlsx the pattern added is
        /// *.xlsx and MapName becomes Sales.xlsx.
        /// </summary>
        public async Task OpenExcel()
        {
            await Task.Delay(0);
            AddLogItem("Open Excel File", "Get File Name");
            StatusMessage = "Opening Excel File";
            OpenFileDialogService.Multiselect = false;
            OpenFileDialogService.Title = "Open Excel Map File";
            OpenFileDialogService.Filter = "Excel Files (xls)|*.xls|Excel Files (xlsx)|*.xlsx|All Files (*.*)|*.*";
            OpenFileDialogService.FilterIndex = 2;
            ((FileDialogServiceBase)OpenFileDialogService).InitialDirectory = RegistryHelper.GetValue("ExcelDirectory", ApplicationDirectory);
            bool DialogResult = OpenFileDialogService.ShowDialog();
            if (DialogResult)
            {
                IFileInfo fullFileName = OpenFileDialogService.Files.FirstOrDefault();
                if (fullFileName != null)
                {
                    string? directoryName = Path.GetDirectoryName(fullFileName.GetFullName());
                    RegistryHelper.SetValue("ExcelDirectory", directoryName ?? string.Empty);
                    StatusMessage = "Opening File: " + Path.GetFileName(fullFileName.GetFullName());
                    // Reset runs before reading, so a failed load leaves no map loaded rather than
                    // keeping the previous one.
                    Reset();
                    SpreadsheetStatistics? spreadsheetStatistics = await GetSpreadsheetStatisticsForExcelFile(fullFileName.GetFullName());
                    if (spreadsheetStatistics != null)
                    {
                        if (!spreadsheetStatistics.ColumnHeadersAreOk(out string exceptionMessage))
                        {
                            string divider = new string('#', 40);
                            StatusMessage = $"{divider}\n\t{exceptionMessage}\n{divider}";
                        }
                        spreadsheetStatistics.AddStarDotFileExtension("*" + Path.GetExtension(fullFileName.GetFullName()));
                        this.spreadsheetStatistics = spreadsheetStatistics;
                        StatusMessage = "File Opened Successfully";
                        EditingFile = true;
                        MapName = Path.GetFileName(fullFileName.GetFullName());
                    }
                    else
                    {
                        StatusMessage = "Excel Load Failed";
                    }
                }
            }
            else
            {
                StatusMessage = "Operation Cancelled";
            }
            // Announced on every path, including cancel, so the view always re-reads its data
            // after the attempt.
            RaisePropertiesChanged("ExcelDataTable", "ColumnCount", "ColumnHeaders", "SelectedColumnIndex", "ExcelToSqlMappingViewModelSelected", "SqlTableName");
            if (DialogResult)
            {
                // Rebuilds whenever a file was chosen; after a failed load the field is null and
                // the call does nothing.
                BuildCreateTableSql();
            }
        }

        /// <summary>
        /// Adopts statistics built elsewhere as the current map. MapName takes the table name, and
        /// ActiveMapFile is cleared, so a later save goes through SaveAsMap.
        /// </summary>
        public bool LoadFromStatistics(SpreadsheetStatistics spreadsheetStatistics)
        {
            this.spreadsheetStatistics = spreadsheetStatistics;
            EditingFile = true;
            RaisePropertiesChanged("ExcelDataTable", "ColumnCount", "ColumnHeaders", "SelectedColumnIndex", "ExcelToSqlMappingViewModelSelected", "SqlTableName", "CustomScripts", "SelectedCustomScript");
            StatusMessage = "File Opened Successfully";
            MapName = spreadsheetStatistics.SqlTableName;
            ActiveMapFile = null;
            BuildCreateTableSql();
            return true;
        }

        /// <summary>
        /// Loads a saved map and makes it the file SaveMap overwrites. Its folder is stored as
        /// CustomExcelImportMapPath before loading, so the folder is remembered even if loading
        /// throws. Exceptions from reading the map reach the caller.
        /// </summary>
        public bool LoadMapFile(string fileName)
        {
            string? directoryName = Path.GetDirectoryName(fileName);
            StatusMessage = "Opening File: " + Path.GetFileName(fileName);
            CustomExcelImportMapPath = ((directoryName) ?? (string.Empty));
            try
            {
                Reset();
                spreadsheetStatistics = SpreadsheetStatistics.CreateFromMapFile(fileName);
                if (spreadsheetStatistics != null)
                {
                    spreadsheetStatistics.OnSqlCreateFieldModified += SpreadsheetStatistics_OnSqlCreateFieldModified;
                }
                EditingFile = true;
                RaisePropertiesChanged("ExcelDataTable", "ColumnCount", "ColumnHeaders", "SelectedColumnIndex", "ExcelToSqlMappingViewModelSelected", "SqlTableName", "CustomScripts", "SelectedCustomScript");
            }
            catch (Exception)
            {
                throw;
            }
            StatusMessage = "File Opened Successfully";
            MapName = Path.GetFileName(fileName);
            ActiveMapFile = new FileInfo(fileName);
            BuildCreateTableSql();
            return true;
        }

        /// <summary>
        /// Lets the user pick a .xlmap file, starting in the stored map folder, and loads it
        /// through LoadMapFile.
        /// </summary>
        public async Task OpenMap()
        {
            await Task.Delay(0);
            AddLogItem("Open xmmap File", "Getting File name");
            OpenFileDialogService.Multiselect = false;
            OpenFileDialogService.Title = "Open Excep Map File";
            OpenFileDialogService.Filter = "Excel Map Files (*.xlmap)|*.xlmap|All Files (*.*)|*.*";
            OpenFileDialogService.FilterIndex = 1;
            ((FileDialogServiceBase)OpenFileDialogService).InitialDirectory = CustomExcelImportMapPath;
            if (OpenFileDialogService.ShowDialog())
            {
                IFileInfo cfileName = OpenFileDialogService.Files.FirstOrDefault();
                if (cfileName != null)
                {
                    LoadMapFile(cfileName.GetFullName());
                }
            }
            else
            {
                StatusMessage = "Operation Cancelled";
            }
        }

        /// <summary>
        /// Folder of the running executable, used as the fallback start folder for the Excel and
        /// script dialogs.
        /// </summary>
        private string ApplicationDirectory
        {
            get
            {
                string fileName = Process.GetCurrentProcess().MainModule.FileName;
                return Path.GetDirectoryName(fileName) ?? string.Empty;
            }
        }

        public bool CanSaveMap()
        {
            return ActiveMapFile != null;
        }

        /// <summary>
        /// Overwrites the active map file with the current map as indented JSON, or asks for a name
        /// through SaveAsMap when no map file is active. The file's folder is also stored as the
        /// map folder.
        /// </summary>
        public async Task SaveMap()
        {
            await Task.Delay(0);
            if (ActiveMapFile == null)
            {
                await SaveAsMap();
                return;
            }
            if (spreadsheetStatistics != null)
            {
                if (ActiveMapFile != null)
                {
                    string? directoryName = Path.GetDirectoryName(ActiveMapFile.FullName);
                    MapName = Path.GetFileName(ActiveMapFile.FullName);
                    CustomExcelImportMapPath = (directoryName ?? string.Empty);
                    string json = JsonConvert.SerializeObject(spreadsheetStatistics.SpreadsheetStatisticsAsPOCO(), Formatting.Indented);
                    // The old file is removed before the new text is written.
                    if (File.Exists(ActiveMapFile.FullName))
                    {
                        FileExtension.TryDelete(ActiveMapFile.FullName);
                    }
                    File.WriteAllText(ActiveMapFile.FullName, json);
                    ActiveMapFile = new FileInfo(ActiveMapFile.FullName);
                }
                MessageBoxService.ShowMessage("Saved", string.Empty, MessageButton.OK, MessageIcon.Information);
            }
        }

        /// <summary>
        /// On first read, takes the folder from application settings, defaulting to
        /// GetFenteBexubPath("CustomExcelImportMaps"), and creates it if it is missing. Setting it
        /// saves the value to application settings at once.
        /// </summary>
        private string CustomExcelImportMapPath
        {
            get
            {
                if (string.IsNullOrEmpty(customExcelImportMapPath))
                {
                    customExcelImportMapPath = applicationSettingsService.GetValue(ApplicationSettingKey.CustomExcelImportMapPath, applicationSettingsService.GetFenteBexubPath("CustomExcelImportMaps"));
                    if (!Directory.Exists(customExcelImportMapPath))
                    {
                        Directory.CreateDirectory(customExcelImportMapPath);
                    }
                }
                return customExcelImportMapPath;
            }
            set
            {
                customExcelImportMapPath = value;
                applicationSettingsService.SetValue(ApplicationSettingKey.CustomExcelImportMapPath, customExcelImportMapPath);
                RaisePropertyChanged("CustomExcelImportMapPath");
            }
        }

        /// <summary>
        /// Asks where to save, writes the map there as indented JSON and makes that file the active
        /// map. The suggested name replaces the extension of MapName, so Sales.xlsx is offered as
        /// Sales.xlmap.
        /// </summary>
        public async Task SaveAsMap()
        {
            await Task.Delay(0);
            if (spreadsheetStatistics == null)
            {
                return;
            }
            AddLogItem("Save Map File", "Getting Save As File Name");
            SaveFileDialogService.Title = "Save as Excel Map File";
            SaveFileDialogService.DefaultExt = "xlmap";
            SaveFileDialogService.DefaultFileName = Path.GetFileNameWithoutExtension(MapName) + ".xlmap";
            ((FileDialogServiceBase)SaveFileDialogService).InitialDirectory = CustomExcelImportMapPath;
            SaveFileDialogService.Filter = "Excel Map Files (*.xlmap)|*.xlmap|All Files (*.*)|*.*";
            SaveFileDialogService.FilterIndex = 1;
            if (SaveFileDialogService.ShowDialog(null, null))
            {
                IFileInfo cfileName = SaveFileDialogService.File;
                if (cfileName != null)
                {
                    string? directoryName = Path.GetDirectoryName(cfileName.GetFullName());
                    MapName = Path.GetFileName(cfileName.GetFullName());
                    CustomExcelImportMapPath = ((directoryName) ?? (string.Empty));
                    string json = JsonConvert.SerializeObject(spreadsheetStatistics.SpreadsheetStatisticsAsPOCO(), Formatting.Indented);
                    FileExtension.TryDelete(cfileName.GetFullName());
                    File.WriteAllText(cfileName.GetFullName(), json);
                    StatusMessage = "Map File Saved: " + cfileName.GetFullName();
                    ActiveMapFile = new FileInfo(cfileName.GetFullName());
                }
                MessageBoxService.ShowMessage("Saved", string.Empty, MessageButton.OK, MessageIcon.Information);
            }
            else
            {
                StatusMessage = "Operation Cancelled";
            }
        }

        /// <summary>
        /// Appends a line under a header. If the last group has the same header, ignoring case, the
        /// line joins it; otherwise a new group starts. Startup followed by startup gives one
        /// group, while Startup, Open, Startup gives three. Exceptions inside, for example from the
        /// list box service lookup, are swallowed.
        /// </summary>
        public void AddLogItem(string header, string message)
        {
            try
            {
                LogItem? logItem = LogItems.LastOrDefault();
                if (logItem == null || !logItem.HeaderText.Equals(header, StringComparison.OrdinalIgnoreCase))
                {
                    LogItem newLogItem = LogItem.Create(header);
                    newLogItem.AddLogItemDetail(message);
                    LogItems.Add(newLogItem);
                    RaisePropertyChanged("LogItems");
                    IListBoxService? requiredService = this.GetRequiredService<IListBoxService>();
                    requiredService?.ScrollToItem(newLogItem);
                }
                else
                {
                    logItem.AddLogItemDetail(message);
                    RaisePropertyChanged("LogItems");
                    IListBoxService? requiredService2 = this.GetRequiredService<IListBoxService>();
                    requiredService2?.ScrollToItem(logItem);
                }
            }
            catch (Exception)
            {
            }
            RaisePropertyChanged("LogItems");
        }

        /// <summary>
        /// Appends to the last group only; with no group yet, the message is dropped.
        /// </summary>
        public void AddLogItem(string message)
        {
            try
            {
                LogItem? lastItem = LogItems.LastOrDefault();
                if (lastItem != null)
                {
                    lastItem.AddLogItemDetail(message);
                    RaisePropertyChanged("LogItems");
                    IListBoxService? requiredService = this.GetRequiredService<IListBoxService>();
                    requiredService?.ScrollToItem(lastItem);
                }
                RaisePropertyChanged("LogItems");
            }
            catch (Exception)
            {
            }
        }

        private void CreateLog()
        {
            LogItems = new ObservableCollection<LogItem>();
        }

        public virtual CustomScriptViewModel? SelectedCustomScript { get; set; }

        /// <summary>
        /// Lives on the loaded statistics, so it is null with no map and is saved with the map.
        /// Assigning null leaves the list unchanged.
        /// </summary>
        public virtual ObservableCollection<CustomScriptViewModel>? CustomScripts
        {
            get
            {
                if (spreadsheetStatistics != null)
                {
                    return spreadsheetStatistics.CustomScripts;
                }
                return null;
            }
            set
            {
                if (spreadsheetStatistics != null && value != null)
                {
                    spreadsheetStatistics.CustomScripts = value;
                }
                RaisePropertyChanged("CustomScripts");
            }
        }

        public bool CanDeleteCustomScript() => SelectedCustomScript != null;

        public void DeleteCustomScript()
        {
        }

        /// <summary>
        /// Creates the script list if needed, then adds a new script with placeholder text at the
        /// end of the list and selects it. Cancelling the name prompt only logs the cancel.
        /// </summary>
        public void NewPostImportSql()
        {
            if (spreadsheetStatistics == null)
            {
                return;
            }
            AddLogItem("Create new Post SQL Script", "Getting Script Name");
            spreadsheetStatistics.CustomScripts ??= new ObservableCollection<CustomScriptViewModel>();
            if (GetName("Enter Script Name", "Script Name:", out var name))
            {
                CustomScriptViewModel customScriptViewModel = CustomScriptViewModel.Create(name);
                customScriptViewModel.Script = "Enter Script Here";
                spreadsheetStatistics.CustomScripts.Add(customScriptViewModel);
                RaisePropertyChanged("CustomScripts");
                SelectedCustomScript = customScriptViewModel;
                IListBoxService? requiredService = this.GetRequiredService<IListBoxService>();
                requiredService?.ScrollToItem(customScriptViewModel);
                AddLogItem("New Script " + customScriptViewModel.Title + " Created");
            }
            else
            {
                AddLogItem("Operation Cancelled.");
            }
        }

        public bool CanCopyCustomScript()
        {
            return SelectedCustomScript != null;
        }

        public void CopyCustomScript()
        {
            if (SelectedCustomScript != null)
            {
                AlveTro.Services.ClipboardHelper.TrySetText(SelectedCustomScript.Script, null);
            }
        }

        /// <summary>
        /// A script marked as a file name is runnable only while that path exists; otherwise any
        /// non-empty script text is enough.
        /// </summary>
        public bool CanExecutePostImportSql()
        {
            if (SelectedCustomScript != null && !string.IsNullOrEmpty(SelectedCustomScript.Script))
            {
                if (SelectedCustomScript.IsFileName && !File.Exists(SelectedCustomScript.Script))
                {
                    return false;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Runs the selected script once on a new connection, whatever its run time. It needs a
        /// passed connection test, and errors are reported through StatusMessage instead of being
        /// thrown.
        /// </summary>
        public async Task ExecutePostImportSql()
        {
            await Task.Delay(0);
            if (SelectedCustomScript == null)
            {
                return;
            }
            // Held in a local so the awaits below keep using the same script even if the selection
            // changes.
            CustomScriptViewModel selectedCustomScript = SelectedCustomScript;
            AddLogItem("Run Post Import Script", "Excecuting Sql script " + selectedCustomScript.Title);
            if (!canConnectToDatabase)
            {
                StatusMessage = "Database Connection unavailable";
                return;
            }
            try
            {
                if (!string.IsNullOrEmpty(ConnectionString))
                {
                    StatusMessage = "\tOpening Database";
                    using SqlConnection connection = new SqlConnection(ConnectionString);
                    try
                    {
                        connection.Open();
                        StatusMessage = "\tExecuting Script";
                        await connection.ExecuteAsync(selectedCustomScript.Script, null, null, null, null);
                        StatusMessage = "\tScript Success";
                    }
                    catch (Exception ex)
                    {
                        StatusMessage = "\t" + ex.Message;
                    }
                }
                else
                {
                    StatusMessage = "No Connection String Found";
                }
            }
            catch (Exception ex2)
            {
                StatusMessage = "Unable to connect to Database\n\t" + ex2.Message;
            }
        }

        public bool CanCustomScriptUp()
        {
            // Up is offered only when the script is not already first.
            return spreadsheetStatistics != null && SelectedCustomScript != null && spreadsheetStatistics.CustomScripts.IndexOf(SelectedCustomScript) > 0;
        }

        /// <summary>
        /// Removes the script and reinserts it one place earlier: c at index 2 in a, b, c goes to
        /// index 1, giving a, c, b.
        /// </summary>
        public void CustomScriptUp()
        {
            if (spreadsheetStatistics == null || SelectedCustomScript == null)
            {
                return;
            }
            CustomScriptViewModel selectedCustomScript = SelectedCustomScript;
            int index = spreadsheetStatistics.CustomScripts.IndexOf(selectedCustomScript);
            spreadsheetStatistics.CustomScripts.Remove(selectedCustomScript);
            spreadsheetStatistics.CustomScripts.Insert(index - 1, selectedCustomScript);
            AddLogItem("Move Up.");
            RaisePropertyChanged("CustomScripts");
        }

        public bool CanCustomScriptDown()
        {
            // Down is offered only when the script is not already last.
            return spreadsheetStatistics != null && SelectedCustomScript != null && spreadsheetStatistics.CustomScripts.IndexOf(SelectedCustomScript) < spreadsheetStatistics.CustomScripts.Count - 1;
        }

        /// <summary>
        /// After the removal the list is one shorter, so inserting at index + 1 moves the script
        /// one place later: b at index 1 in a, b, c gives a, c, b.
        /// </summary>
        public void CustomScriptDown()
        {
            if (spreadsheetStatistics == null || SelectedCustomScript == null)
            {
                return;
            }
            CustomScriptViewModel selectedCustomScript = SelectedCustomScript;
            int index = spreadsheetStatistics.CustomScripts.IndexOf(selectedCustomScript);
            spreadsheetStatistics.CustomScripts.Remove(selectedCustomScript);
            spreadsheetStatistics.CustomScripts.Insert(index + 1, selectedCustomScript);
            AddLogItem("Move Down.");
            RaisePropertyChanged("CustomScripts");
        }
    }

}
