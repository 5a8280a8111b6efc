/*
 * Moves item data between the Access database file IxvaTec.RS and SQL Server through the ACE OLE
 * DB provider. Import reads every MMExport row and keeps the first row for each upper-case key. It
 * then writes a FileHelpers text copy and drops, recreates and bulk-loads the [IxvaTec] table; the
 * async wrapper runs provider, existence and lock checks first and afterwards reports the row
 * count left in that table. Export keeps rows with a product code and a non-zero FuturePrice, runs
 * file-system checks, then on one open connection runs the database check, empties MMImport and
 * inserts one row per eligible item. Most failures come back as an outcome enum or a Result
 * carrying user text, and blocked exports are logged as a warning plus a diagnostic line.
 */
using FileHelpers;

using AlveTro.Common;
using AlveTro.Common.Models;
using AlveTro.Common.Models.EntitiesOld;
using AlveTro.Common.Services;
using AlveTro.DataImport.Abstractions;
using AlveTro.DataImport.DataMappings.Compiled;
using AlveTro.DataImport.Helpers;

using Microsoft.Data.SqlClient;

using Microsoft.Extensions.Logging;

using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Globalization;
using System.IO;
using System.Security.Principal;

namespace AlveTro.DataImport.Services;

/// <summary>
/// Moves data between the POS Access file IxvaTec.RS and SQL Server. Import reads MMExport into
/// the [IxvaTec] table, and export replaces the rows of MMImport with approved future prices.
/// </summary>
public class IxvaTecImportExportService : IIxvaTecImportExportService
{
    private readonly ILogger<IxvaTecImportExportService> logger;
    /// <summary>
    /// ActiveConnectionString is read each time a SQL connection is opened, so whichever connection
    /// is active at call time receives the data.
    /// </summary>
    private readonly IConnectionStringProvider connectionStringProvider;
    /// <summary>
    /// Used only by ImportIxvaTecOld, to record when the Store table was last filled.
    /// </summary>
    private readonly IGlobalFileConfigService globalFileConfigService;
    /// <summary>
    /// Supplies the folder for IxvaTec.RS when a caller passes no path, and the folder that
    /// receives the text backup.
    /// </summary>
    private readonly IImportSettingsProvider importSettings;
    /// <summary>
    /// Called once per ImportIxvaTecOld run; the writer it returns is disposed when that method
    /// ends.
    /// </summary>
    private readonly Func<IIxvaTecStoreWriter> storeWriterFactory;

    public IxvaTecImportExportService(ILogger<IxvaTecImportExportService> logger,
        IConnectionStringProvider connectionStringProvider,
        IGlobalFileConfigService globalFileConfigService,
        IImportSettingsProvider importSettings,
        Func<IIxvaTecStoreWriter> storeWriterFactory)
    {
        this.storeWriterFactory = storeWriterFactory;
        this.logger = logger;
        this.globalFileConfigService = globalFileConfigService;
        this.importSettings = importSettings;
        this.connectionStringProvider = connectionStringProvider;
    }

    /// <summary>
    /// Raised only when the previous text backup cannot be deleted; the import carries on after
    /// raising it.
    /// </summary>
    public event EventHandler<Exception> OnExceptionNotify;

    /// <summary>
    /// Raised through SetSplashScreenProgress with the current and total MMExport row counts while
    /// the import reads rows.
    /// </summary>
    public event EventHandler<SetSplashScreenProgressEventArgs> OnSetSplashScreenProgress;

    /// <summary>
    /// Reads MMExport and replaces [IxvaTec] in SQL Server, returning Imported, NoItems (nothing
    /// sent to SQL) or Failed for any exception reaching the outer handler. It runs synchronously;
    /// CreateIxvaTecDataFileFromMSAccessAsync calls it on a worker thread.
    /// </summary>
    public IxvaTecExtractOutcome CreateIxvaTecDataFileFromMSAccess(string inPath)
    {
        try
        {
            // A null or empty path falls back to the configured folder.
            if (string.IsNullOrEmpty(inPath))
            {
                inPath = importSettings.GetAlveTroFolder();
            }
            var dbfile = Path.Combine(inPath, "IxvaTec.RS");
            // The backup always goes to the default import path, not to the folder that holds
            // IxvaTec.RS.
            var backupFile = Path.Combine(importSettings.GetDefaultImportPath(), "IxvaTecData.txt");
            try
            {
                // Deleting the previous backup first means a run that fails before writing a new
                // one leaves no backup from an earlier run; a delete failure is only reported
                // through OnExceptionNotify.
                if (File.Exists(backupFile))
                {
                    File.Delete(backupFile);
                }
            }
            catch (Exception ex)
            {
                OnExceptionNotify?.Invoke(this, ex);
            }

            using (var connection = new OleDbConnection(IxvaTecExportPreflight.BuildAceConnectionString(dbfile)))
            {
                connection.Open();

                using (var countCommand = new OleDbCommand("SELECT COUNT(*) from MMExport", connection))
                {
                    int totalRecords = (int)countCommand.ExecuteScalar();
                    // The bar starts at 0 with the counted total as its maximum; that total is
                    // also logged if no usable rows are found.
                    SetSplashScreenProgress(0, totalRecords);

                    // Large tables get about 100 updates: 50,000 rows give a divisor of 500. At
                    // 1,000 rows or fewer the divisor is 1,000, so with 800 rows no update fires
                    // after the initial 0, and with exactly 1,000 rows one fires on the last row.
                    int divisor = totalRecords > 1000 ? totalRecords / 100 : 1000;

                    using (var command = new OleDbCommand("Select * from MMExport", connection))
                    {
                        using (OleDbDataReader rdr = command.ExecuteReader())
                        {
                            List<string> used = [];
                            List<IxvaTec> EFUsed = [];
                            int progressCount = 0;
                            int recordCount = 0;

                            // The reader is enumerated as a DbDataReader, giving each row as an
                            // IDataRecord; columns are read by position 0 to 24, so MMExport's
                            // column order must match these indexes.
                            foreach (IDataRecord record in rdr as DbDataReader)
                            {
                                ++progressCount;
                                ++recordCount;

                                // The recordCount check stops updates if the reader yields more
                                // rows than the earlier count, so progress never passes its
                                // maximum.
                                if (progressCount >= divisor && recordCount <= totalRecords)
                                {
                                    SetSplashScreenProgress(recordCount, totalRecords);
                                    progressCount = 0;
                                }

                                // Any exception while reading a row drops that row without logging
                                // and the loop moves to the next row.
                                try
                                {
                                    // Column 9 is the key, trimmed and upper-cased in the
                                    // invariant culture so case and surrounding spaces do not
                                    // create separate keys.
                                    var resultX = (record.GetValue(9).ToString() ?? string.Empty).ToUpper(CultureInfo.InvariantCulture).Trim();
                                    var productCodeValue = record.GetValue(0).ToString() ?? string.Empty;
                                    var descriptionValue = record.GetValue(1).ToString() ?? string.Empty;

                                    // With no key but a description, the product code becomes the
                                    // key as it stands, untrimmed and not upper-cased. Example:
                                    // key "", code "ab1", description "Widget" stores Sku "ab1"
                                    // and marks "AB1" as used. A row with neither key nor
                                    // description is skipped.
                                    if (string.IsNullOrEmpty(resultX) && !string.IsNullOrEmpty(descriptionValue))
                                    {
                                        resultX = productCodeValue;
                                    }

                                    // Keys are compared upper-cased; the first row seen for a key
                                    // wins and later rows with the same key are skipped. The
                                    // lookup in a List is linear, so cost grows with the square of
                                    // the number of distinct keys.
                                    var resultU = resultX.ToUpper(CultureInfo.InvariantCulture);
                                    if (!string.IsNullOrEmpty(resultX) && !used.Contains(resultU))
                                    {
                                        var store = new IxvaTec();
                                        used.Add(resultU);
                                        store.Sku = resultX;
                                        store.ProductCode = productCodeValue;
                                        store.Description = descriptionValue;
                                        // GetDecimal turns null, DBNull and unparsable values into
                                        // 0 and rounds the rest to 3 places.
                                        store.AverageCost = GetDecimal(record.GetValue(2));
                                        store.Retail = GetDecimal(record.GetValue(3));
                                        // A failure reading column 4 sets Inventory to 0 instead
                                        // of dropping the row.
                                        try
                                        {
                                            store.Inventory = GetDecimal(record.GetValue(4));
                                        }
                                        catch (Exception)
                                        {
                                            store.Inventory = 0;
                                        }

                                        // These text columns keep the provider value's ToString
                                        // result; a database null becomes an empty string.
                                        store.Department = record.GetValue(5).ToString();
                                        store.Class = record.GetValue(6).ToString();
                                        store.SubClass = record.GetValue(7).ToString();
                                        store.Location = record.GetValue(8).ToString();
                                        store.QuantityRank = record.GetValue(10).ToString();
                                        store.Store = record.GetValue(11).ToString();
                                        // Columns 12 through 24 go into H0 through H12 in order,
                                        // each through GetDecimal.
                                        store.H0 = GetDecimal(record.GetValue(12));
                                        store.H1 = GetDecimal(record.GetValue(13));
                                        store.H2 = GetDecimal(record.GetValue(14));
                                        store.H3 = GetDecimal(record.GetValue(15));
                                        store.H4 = GetDecimal(record.GetValue(16));
                                        store.H5 = GetDecimal(record.GetValue(17));
                                        store.H6 = GetDecimal(record.GetValue(18));
                                        store.H7 = GetDecimal(record.GetValue(19));
                                        store.H8 = GetDecimal(record.GetValue(20));
                                        store.H9 = GetDecimal(record.GetValue(21));
                                        store.H10 = GetDecimal(record.GetValue(22));
                                        store.H11 = GetDecimal(record.GetValue(23));
                                        store.H12 = GetDecimal(record.GetValue(24));

                                        EFUsed.Add(store);
                                    }
                                }
                                catch (Exception)
                                {
                                }
                            }

                            try
                            {
                                // The backup is written from the same list before SQL is touched;
                                // a write failure only logs a warning and the SQL import still
                                // runs.
                                new FileHelperEngine<IxvaTec>().WriteFile(backupFile, EFUsed);
                            }
                            catch (Exception exBackup)
                            {
                                logger.LogWarning(exBackup, "Failed to write backup text file {File}, continuing with direct SQL import", backupFile);
                            }

                            // Returning here leaves [IxvaTec] untouched instead of dropping it
                            // and replacing it with an empty table.
                            if (EFUsed.Count == 0)
                            {
                                logger.LogWarning("IxvaTec import: no items in MMExport ({RowCount} rows) in {File}; [IxvaTec] left unchanged", totalRecords, dbfile);
                                return IxvaTecExtractOutcome.NoItems;
                            }

                            // Direct SQL approach: Write directly to AlveTro's IxvaTec table using SqlBulkCopy
                            logger.LogInformation("IxvaTec direct import: writing {Count} records to [IxvaTec] table via SqlBulkCopy", EFUsed.Count);
                            
                            // Drop, create and bulk copy share one connection and no transaction
                            // is opened here, so an exception after the drop reaches the outer
                            // catch and returns Failed with [IxvaTec] already dropped or
                            // recreated.
                            using (var sqlConn = new SqlConnection(connectionStringProvider.ActiveConnectionString))
                            {
                                sqlConn.Open();
                                
                                // Drop and recreate IxvaTec table
                                using (var dropCmd = new SqlCommand(MeltaNex.DropTableIfExistsSQL("IxvaTec"), sqlConn))
                                {
                                    dropCmd.ExecuteNonQuery();
                                }
                                
                                // The CREATE statement is built from typeof(IxvaTec), while the
                                // DataTable columns below are listed by hand, so a property added
                                // to IxvaTec is only loaded once a matching column and value are
                                // added here too.
                                using (var createCmd = new SqlCommand(MeltaNex.CreateImportTableFromTypeSQL(typeof(IxvaTec), "IxvaTec"), sqlConn))
                                {
                                    createCmd.ExecuteNonQuery();
                                }
                                
                                // Convert EFUsed to DataTable for SqlBulkCopy
                                var dataTable = new DataTable();
                                // Columns are listed alphabetically, with H10 to H12 right after
                                // H1. Rows.Add below passes values by position, so its argument
                                // order must stay aligned with this list exactly.
                                dataTable.Columns.Add("AverageCost", typeof(decimal));
                                dataTable.Columns.Add("Class", typeof(string));
                                dataTable.Columns.Add("Department", typeof(string));
                                dataTable.Columns.Add("Description", typeof(string));
                                dataTable.Columns.Add("H0", typeof(decimal));
                                dataTable.Columns.Add("H1", typeof(decimal));
                                dataTable.Columns.Add("H10", typeof(decimal));
                                dataTable.Columns.Add("H11", typeof(decimal));
                                dataTable.Columns.Add("H12", typeof(decimal));
                                dataTable.Columns.Add("H2", typeof(decimal));
                                dataTable.Columns.Add("H3", typeof(decimal));
                                dataTable.Columns.Add("H4", typeof(decimal));
                                dataTable.Columns.Add("H5", typeof(decimal));
                                dataTable.Columns.Add("H6", typeof(decimal));
                                dataTable.Columns.Add("H7", typeof(decimal));
                                dataTable.Columns.Add("H8", typeof(decimal));
                                dataTable.Columns.Add("H9", typeof(decimal));
                                dataTable.Columns.Add("Inventory", typeof(decimal));
                                dataTable.Columns.Add("Location", typeof(string));
                                dataTable.Columns.Add("ProductCode", typeof(string));
                                dataTable.Columns.Add("QuantityRank", typeof(string));
                                dataTable.Columns.Add("Retail", typeof(decimal));
                                dataTable.Columns.Add("Sku", typeof(string));
                                dataTable.Columns.Add("Store", typeof(string));
                                dataTable.Columns.Add("SubClass", typeof(string));
                                
                                foreach (var item in EFUsed)
                                {
                                    // Normalize store to match array-id numeric format
                                    var storeNormalized = string.IsNullOrEmpty(item.Store) ? "0" : item.Store.TrimStart('0').PadLeft(1, '0');
                                    
                                    // Arguments follow the column order above one for one, from
                                    // AverageCost first to SubClass last, with the normalized
                                    // store in the Store slot.
                                    dataTable.Rows.Add(
                                        item.AverageCost,
                                        item.Class,
                                        item.Department,
                                        item.Description,
                                        item.H0,
                                        item.H1,
                                        item.H10,
                                        item.H11,
                                        item.H12,
                                        item.H2,
                                        item.H3,
                                        item.H4,
                                        item.H5,
                                        item.H6,
                                        item.H7,
                                        item.H8,
                                        item.H9,
                                        item.Inventory,
                                        item.Location,
                                        item.ProductCode,
                                        item.QuantityRank,
                                        item.Retail,
                                        item.Sku,
                                        storeNormalized,
                                        item.SubClass);
                                }
                                
                                // Bulk copy to SQL Server
                                using (var bulkCopy = new SqlBulkCopy(sqlConn))
                                {
                                    bulkCopy.DestinationTableName = "[dbo].[IxvaTec]";
                                    // Rows go to the server in batches of 10,000, and the copy
                                    // must finish within 120 seconds or it throws into the outer
                                    // catch.
                                    bulkCopy.BatchSize = 10000;
                                    bulkCopy.BulkCopyTimeout = 120;
                                    
                                    // Column mappings
                                    foreach (DataColumn dc in dataTable.Columns)
                                    {
                                        bulkCopy.ColumnMappings.Add(dc.ColumnName, dc.ColumnName);
                                    }
                                    
                                    bulkCopy.WriteToServer(dataTable);
                                }
                                
                                logger.LogInformation("IxvaTec direct import: successfully wrote {Count} records to [IxvaTec] table", EFUsed.Count);
                            }

                            return IxvaTecExtractOutcome.Imported;
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception, from opening the Access file through the bulk copy, ends here as
            // Failed, with its message logged.
            logger.LogError(ex, ex.Message);
            return IxvaTecExtractOutcome.Failed;
        }
    }

    /// <summary>
    /// Exports price change data to IxvaTec.RS database.
    /// </summary>
    /// <param name="inTable">List of records with price changes to export</param>
    /// <param name="inPath">Path to IxvaTec export folder</param>
    /// <returns>Result with number of records exported, or error message</returns>
    /// <remarks>
    /// Export requirements:
    /// 1. Verify IxvaTec.RS is in the export folder and can be written
    /// 2. Filter records: FuturePrice is set and non-zero AND (AltSKU or SKU is not empty)
    /// 3. Delete all rows in MMImport
    /// 4. Insert Product Code (AltSKU coalesce SKU), Retail (formatted FuturePrice), Store Number
    /// </remarks>
    public async Task<Result<int>> ExportIxvaTecAsync(List<mainTable> inTable, string inPath)
    {
        // Held outside the try so the error handlers can say which file was being written
        string probeStoreNumber;
        // It starts empty, so a failure before the path is built reports an empty path.
        string rsFilePath = string.Empty;
        try
        {
            // The provider check comes first because every later step that touches the file goes
            // through ACE OLE DB.
            if (!IsOleDbProviderInstalled())
            {
                var missingMessage = "The Microsoft Access Database Engine (ACE OLEDB 12.0) is not installed.\n\n" +
                    "Please install the Microsoft Access Database Engine from:\n" +
                    "https://www.microsoft.com/en-us/download/details.aspx?id=54920\n\n" +
                    "Make sure to install the same bitness (32-bit or 64-bit) as AlveTro.";
                logger.LogError("OLEDB provider Microsoft.ACE.OLEDB.12.0 is not registered on this machine");
                return Result<int>.Failure(missingMessage);
            }

            // Determine IxvaTec.RS path
            if (string.IsNullOrEmpty(inPath))
            {
                inPath = importSettings.GetAlveTroFolder();
            }
            else if (!inPath.EndsWith("\\"))
            {
                // Adding the separator lets the file name be joined by plain concatenation below.
                inPath += "\\";
            }

            rsFilePath = inPath + "IxvaTec.RS";

            // File system checks run before any connection is opened
            var fileWrite = IxvaTecExportPreflight.CheckFileSystem(rsFilePath);
            // A blocked file-system check logs its details and returns the user message without
            // any connection having been opened.
            if (!fileWrite.CanProceed)
            {
                LogBlocked(fileWrite);
                return Result<int>.Failure(IxvaTecExportPreflight.ToUserMessage(fileWrite));
            }

            // Filter eligible records: valid product identifier (AltSKU or SKU) AND non-zero Retail (FuturePrice)
            int eligibleCount = inTable.Count(r => (!string.IsNullOrEmpty(r.AltSKU ?? r.SKU)) && (r.FuturePrice != null && r.FuturePrice != 0));
            int skippedCount = inTable.Count - eligibleCount;

            logger.LogInformation("IxvaTec export: {Total} total records, {Eligible} eligible for export, {Skipped} skipped (no product identifier or zero FuturePrice)",
                inTable.Count, eligibleCount, skippedCount);

            // Guard: do not delete-all on an empty eligible set
            if (eligibleCount == 0)
            {
                logger.LogWarning("IxvaTec export aborted: 0 of {Total} records have a non-zero Future Price and valid product identifier. The IxvaTec.RS file was NOT modified. Ensure you have executed a pricing strategy and that your current view includes records with price changes.", inTable.Count);
                return Result<int>.Failure("No records are eligible for export to IxvaTec.\n\n" +
                    $"All {inTable.Count} records in your current view have a Future Price of $0.00 or are missing a Product Code/SKU.\n\n" +
                    "Please verify:\n" +
                    "• You have executed a pricing strategy\n" +
                    "• Your grid filter includes records with price changes (Future Price > $0.00)\n\n" +
                    "The IxvaTec.RS file was not modified.");
            }

            // The first non-empty StoreNumber is passed on to the database check; if no row has
            // one, an empty string is passed.
            probeStoreNumber = inTable.FirstOrDefault(r => !string.IsNullOrEmpty(r.StoreNumber))?.StoreNumber ?? string.Empty;
            // The OLE DB work runs on a thread-pool thread; WriteMMImport filters the full list
            // again itself instead of taking eligibleCount from here.
            var outcome = await Task.Run(() => WriteMMImport(rsFilePath, inTable, probeStoreNumber));

            // A database-level block arrives here with MMImport untouched, because WriteMMImport
            // returns before its DELETE.
            if (!outcome.Block.CanProceed)
            {
                LogBlocked(outcome.Block);
                return Result<int>.Failure(IxvaTecExportPreflight.ToUserMessage(outcome.Block));
            }

            logger.LogInformation("IxvaTec export completed: {ExportedCount} records written to MMImport", outcome.Written);
            // Written counts only inserts that completed.
            return Result<int>.Success(outcome.Written);
        }
        catch (IxvaTecPartialExportException partial)
        {
            // The delete already ran, so MMImport now holds only part of the eligible rows.
            logger.LogError(partial.InnerException ?? partial, "IxvaTec export failed after writing {Written} of {Eligible} rows to MMImport at {Path}",
                partial.Written, partial.Eligible, rsFilePath);
            // Each run starts by deleting every MMImport row, so a later successful run replaces
            // the partial set entirely, which is what this message tells the user.
            return Result<int>.Failure(
                $"The export to IxvaTec stopped part-way through:\n{rsFilePath}\n\n" +
                $"{partial.InnerException?.Message ?? partial.Message}\n\n" +
                $"MMImport now holds only {partial.Written} of {partial.Eligible} price changes, so IxvaTec would " +
                $"apply an incomplete set. Run the export again once the cause is resolved; a successful run replaces the table completely.");
        }
        catch (Exception ex)
        {
            // Any other failure ends here, including one from opening the connection, the database
            // check or the DELETE, since none of these is inside the partial-export wrapper.
            logger.LogError(ex, "IxvaTec export failed");
            return Result<int>.Failure(
                "Failed to export price changes to IxvaTec.RS.\n\n" +
                $"{ex.Message}\n\n" +
                "The file may be locked by another application. Please close IxvaTec POS and try again.");
        }
    }

    /// <summary>
    /// Connects, checks the database, and writes MMImport if that database is writable.
    /// </summary>
    /// <remarks>
    /// The database check runs on the live connection before DELETE, so a database that cannot be written
    /// is reported without emptying MMImport.
    /// </remarks>
    private ExportOutcome WriteMMImport(string rsFilePath, List<mainTable> inTable, string probeStoreNumber)
    {
        // One connection serves the check, the delete and all inserts, so the database that passed
        // the check is the same open database that gets written.
        using var connection = new OleDbConnection(IxvaTecExportPreflight.BuildAceConnectionString(rsFilePath));
        connection.Open();

        var databaseCheck = IxvaTecExportPreflight.CheckDatabase(connection, rsFilePath, probeStoreNumber);
        if (!databaseCheck.CanProceed)
        {
            // Returning here keeps Written at 0 and leaves MMImport unchanged.
            return new ExportOutcome(databaseCheck, 0);
        }

        // Every existing row is removed before any insert; no transaction wraps the delete and the
        // inserts, so rows written before a failure stay in the table.
        using (var deleteCommand = new OleDbCommand("DELETE from MMImport", connection))
        {
            deleteCommand.ExecuteNonQuery();
        }

        // One parameterized command is prepared once and reused; SetInsertValues replaces its
        // values for each row.
        using var insertCommand = IxvaTecExportPreflight.CreateInsertCommand(connection, null);
        insertCommand.Prepare();

        int successCount = 0;
        int totalEligibleRows = 0;
        try
        {
            foreach (mainTable? item in inTable)
            {
                // This test matches the one in ExportIxvaTecAsync and CountEligible; they must
                // stay identical or the counts shown to the user will not match what is written.
                string? productCode = item.AltSKU ?? item.SKU;

                if (!string.IsNullOrEmpty(productCode) && item.FuturePrice != null && item.FuturePrice != 0)
                {
                    totalEligibleRows++;
                    // FuturePrice is passed through FormatRetail before the insert, while
                    // StoreNumber goes in as the item holds it.
                    IxvaTecExportPreflight.SetInsertValues(insertCommand, productCode, IxvaTecExportPreflight.FormatRetail(item.FuturePrice.Value), item.StoreNumber);
                    insertCommand.ExecuteNonQuery();
                    // Incremented only after ExecuteNonQuery returns, so an insert that throws is
                    // not counted.
                    successCount++;
                }
            }
        }
        catch (Exception ex)
        {
            // The first failing insert is wrapped with the rows written so far and the full
            // eligible count. Example: a failure on the 41st of 100 eligible rows reports 40 of
            // 100.
            throw new IxvaTecPartialExportException(successCount, CountEligible(inTable), ex);
        }

        // An Ok result marks the export as not blocked and carries the written count.
        return new ExportOutcome(IxvaTecExportPreflightResult.Ok(rsFilePath), successCount);
    }

    /// <summary>
    /// Recounts eligible rows for the partial-failure message, using the same test as the insert
    /// loop.
    /// </summary>
    private static int CountEligible(List<mainTable> inTable)
    {
        return inTable.Count(r => !string.IsNullOrEmpty(r.AltSKU ?? r.SKU) && r.FuturePrice != null && r.FuturePrice != 0);
    }

    /// <summary>
    /// Writes the operator's log for a blocked export, followed by a diagnostic line.
    /// </summary>
    private void LogBlocked(IxvaTecExportPreflightResult result)
    {
        string export = result.FilePath;
        // The folder form is used only in the folder-not-writable message; when no directory can
        // be taken from the path, the full path stands in.
        string folder = Path.GetDirectoryName(export) ?? export;

        // Each known blocker gets its own warning text; any other value falls to the generic
        // message with Detail.
        switch (result.Blocker)
        {
            case IxvaTecExportBlocker.FileMissing:
                logger.LogWarning("IxvaTec export blocked: IxvaTec.RS not found at the export path {Path}", export);
                break;
            case IxvaTecExportBlocker.ReadOnlyAttribute:
                logger.LogWarning("IxvaTec export blocked: IxvaTec.RS has the read-only file attribute set at {Path}", export);
                break;
            case IxvaTecExportBlocker.NoWritePermission:
                logger.LogWarning("IxvaTec export blocked: no write permission on IxvaTec.RS at {Path}. {Detail}", export, result.Detail);
                break;
            case IxvaTecExportBlocker.LockedByAnotherProcess:
                logger.LogWarning("IxvaTec export blocked: IxvaTec.RS is opened exclusively by another process at {Path}. {Detail}", export, result.Detail);
                break;
            case IxvaTecExportBlocker.FolderNotWritable:
                logger.LogWarning("IxvaTec export blocked: cannot create files in {Folder}, so ACE cannot create the .ldb lock file. {Detail}", folder, result.Detail);
                break;
            case IxvaTecExportBlocker.MMImportMissing:
                logger.LogWarning("IxvaTec export blocked: table MMImport does not exist in {Path}", export);
                break;
            case IxvaTecExportBlocker.MMImportNotUpdatable:
                // For this blocker, Detail holds the table type that was found, and it is logged
                // as TableType.
                logger.LogWarning("IxvaTec export blocked: MMImport is not an updatable base table (TABLE_TYPE={TableType}) in {Path}", result.Detail, export);
                break;
            case IxvaTecExportBlocker.DatabaseOpenedReadOnly:
                logger.LogWarning("IxvaTec export blocked: ACE opened the database read-only, write probe failed before DELETE at {Path}. Provider said: {ProviderMessage}", export, result.Detail);
                break;
            default:
                logger.LogWarning("IxvaTec export blocked at {Path}. {Detail}", export, result.Detail);
                break;
        }

        // Record the inputs the checks judged
        logger.LogInformation("IxvaTec export diagnostics: path={Path}, lockFilePresent={LockFile}, elevated={Elevated}",
            export, IxvaTecExportPreflight.LockFileExists(export), IsProcessElevated());
    }

    /// <summary>
    /// Reports whether the current Windows identity is in the Administrators role; any exception
    /// gives false, so logging a blocked export cannot itself throw here.
    /// </summary>
    private static bool IsProcessElevated()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Legacy import method for backward compatibility.
    /// Use CreateIxvaTecDataFileFromMSAccessAsync for new code.
    /// </summary>
    public bool ImportIxvaTecOld(string inPath)
    {

        // The writer from the factory lives for the whole method and is disposed at its end, after
        // the final save.
        using var stores = storeWriterFactory();
        // The Store table is truncated before the try, so a SQL failure here reaches the caller as
        // an exception, while any later failure returns false with Store already emptied.
        using (var connection = new SqlConnection(connectionStringProvider.ActiveConnectionString))
        {
            connection.Open();
            using (var command = (DbCommand)connection.CreateCommand())
            {
                command.CommandText = "TRUNCATE TABLE Store";
                command.ExecuteNonQuery();
            }
            connection.Close();
        }
        try
        {
            // A null or empty path falls back to the configured folder, as in the other import.
            if (string.IsNullOrEmpty(inPath))
            {
                inPath = importSettings.GetAlveTroFolder();
            }
            string connectionString = IxvaTecExportPreflight.BuildAceConnectionString(Path.Combine(inPath, "IxvaTec.RS"));
            using (var connection = new OleDbConnection(connectionString))
            {
                connection.Open();

                using (var command = new OleDbCommand("Select * from MMExport", connection))
                {

                    using (OleDbDataReader rdr = command.ExecuteReader())
                    {
                        List<string> used = [];
                        List<Store> EFUsed = [];
                        // Rows are read by the same column positions as
                        // CreateIxvaTecDataFileFromMSAccess, and the first row for each upper-case
                        // key wins.
                        foreach (IDataRecord record in rdr as DbDataReader)
                        {
                            // The key is handled the same way as in
                            // CreateIxvaTecDataFileFromMSAccess, but this method has no fallback
                            // to the product code. A row with no key is skipped.
                            var resultX = (record.GetValue(9).ToString() ?? string.Empty).ToUpper(CultureInfo.InvariantCulture).Trim();
                            var resultU = resultX.ToUpper(CultureInfo.InvariantCulture);
                            if (!string.IsNullOrEmpty(resultX) && !used.Contains(resultU))
                            {
                                var store = new Store();
                                used.Add(resultU);
                                store.SKU = resultX;
                                store.AltSku = record.GetValue(0).ToString();
                                store.Description = record.GetValue(1).ToString();
                                // Cost and current price use double.Parse and decimal.Parse with
                                // the current culture and no fallback, so an empty or malformed
                                // value throws into the outer catch and ends the run with false,
                                // after any earlier batches were saved.
                                store.COST = double.Parse(record.GetValue(2).ToString());
                                store.CurrentPrice = decimal.Parse(record.GetValue(3).ToString());
                                try
                                {
                                    // OnHand alone among these first numbers falls back to 0 on
                                    // any parse failure.
                                    store.OnHand = decimal.Parse(record.GetValue(4).ToString());
                                }
                                catch (Exception)
                                {
                                    store.OnHand = 0;
                                }

                                store.Dept = record.GetValue(5).ToString();
                                store.Class = record.GetValue(6).ToString();
                                store.ProductGroup = record.GetValue(7).ToString();
                                store.Location = record.GetValue(8).ToString();
                                store.sVelocity = record.GetValue(10).ToString();
                                store.StoreNumber = record.GetValue(11).ToString();
                                try
                                {
                                    // GetValue returns DBNull rather than null for a database
                                    // null, so the null test passes and DBNull's empty text fails
                                    // decimal.Parse, reaching the catch; either way an empty
                                    // history cell becomes 0. The same holds for each History
                                    // field below.
                                    store.History0 = (record.GetValue(12) != null) ? decimal.Parse(record.GetValue(12).ToString()) : 0;
                                }
                                catch
                                {
                                    store.History0 = 0;
                                }

                                try
                                {
                                    store.History1 = (record.GetValue(13) != null) ? decimal.Parse(record.GetValue(13).ToString()) : 0;
                                }
                                catch
                                {
                                    store.History1 = 0;
                                }

                                try
                                {
                                    store.History2 = (record.GetValue(14) != null) ? decimal.Parse(record.GetValue(14).ToString()) : 0;
                                }
                                catch
                                {
                                    store.History2 = 0;
                                }

                                try
                                {
                                    store.History3 = (record.GetValue(15) != null) ? decimal.Parse(record.GetValue(15).ToString()) : 0;
                                }
                                catch
                                {
                                    store.History3 = 0;
                                }

                                try
                                {
                                    store.History4 = (record.GetValue(16) != null) ? decimal.Parse(record.GetValue(16).ToString()) : 0;
                                }
                                catch
                                {
                                    store.History4 = 0;
                                }

                                try
                                {
                                    store.History5 = (record.GetValue(17) != null) ? decimal.Parse(record.GetValue(17).ToString()) : 0;
                                }
                                catch
                                {
                                    store.History5 = 0;
                                }

                                try
                                {
                                    store.History6 = (record.GetValue(18) != null) ? decimal.Parse(record.GetValue(18).ToString()) : 0;
                                }
                                catch
                                {
                                    store.History6 = 0;
                                }

                                try
                                {
                                    store.History7 = (record.GetValue(19) != null) ? decimal.Parse(record.GetValue(19).ToString()) : 0;
                                }
                                catch
                                {
                                    store.History7 = 0;
                                }

                                try
                                {
                                    store.History8 = (record.GetValue(20) != null) ? decimal.Parse(record.GetValue(20).ToString()) : 0;
                                }
                                catch
                                {
                                    store.History8 = 0;
                                }

                                try
                                {
                                    store.History9 = (record.GetValue(21) != null) ? decimal.Parse(record.GetValue(21).ToString()) : 0;
                                }
                                catch
                                {
                                    store.History9 = 0;
                                }

                                try
                                {
                                    store.History10 = (record.GetValue(22) != null) ? decimal.Parse(record.GetValue(22).ToString()) : 0;
                                }
                                catch
                                {
                                    store.History10 = 0;
                                }

                                try
                                {
                                    store.History11 = (record.GetValue(23) != null) ? decimal.Parse(record.GetValue(23).ToString()) : 0;
                                }
                                catch
                                {
                                    store.History11 = 0;
                                }

                                try
                                {
                                    store.History12 = (record.GetValue(24) != null) ? decimal.Parse(record.GetValue(24).ToString()) : 0;
                                }
                                catch
                                {
                                    store.History12 = 0;
                                }

                                EFUsed.Add(store);
                            }
                            // This check runs on every row, so each time 1,000 stores gather they
                            // are added, saved and a new list started. Example: 2,500 new stores
                            // are saved as 1,000, 1,000, then 500 after the loop.
                            if (EFUsed.Count >= 1000)
                            {
                                stores.AddStores(EFUsed);
                                stores.SaveChanges();
                                EFUsed = [];
                            }
                        }
                        // Flushes whatever remains, which may be an empty list.
                        stores.AddStores(EFUsed);
                        stores.SaveChanges();
                        // Records the completion time under DATA/DATES/STORE as local time,
                        // formatted with the current culture.
                        globalFileConfigService.SetValue("DATA", "DATES", "STORE", DateTime.Now.ToString());

                        return true;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Wraps the synchronous import with up-front checks and turns its outcome into a Result
    /// carrying the row count now in [IxvaTec].
    /// </summary>
    public async Task<Result<int>> CreateIxvaTecDataFileFromMSAccessAsync(string inPath)
    {
        try
        {
            // Same provider check as the export path, so a missing ACE provider gives the same
            // install message.
            if (!IsOleDbProviderInstalled())
            {
                var missingMessage = "The Microsoft Access Database Engine (ACE OLEDB 12.0) is not installed.\n\n" +
                    "Please install the Microsoft Access Database Engine from:\n" +
                    "https://www.microsoft.com/en-us/download/details.aspx?id=54920\n\n" +
                    "Make sure to install the same bitness (32-bit or 64-bit) as AlveTro.";
                logger.LogError("OLEDB provider Microsoft.ACE.OLEDB.12.0 is not registered on this machine");
                return Result<int>.Failure(missingMessage);
            }

            if (string.IsNullOrEmpty(inPath))
            {
                inPath = importSettings.GetAlveTroFolder();
            }

            var ixvaTecDatabaseFile = Path.Combine(inPath, "IxvaTec.RS");
            // A missing file returns a Failure built from an IxvaTecFileNotUsableException that
            // carries the path, instead of throwing.
            if (!File.Exists(ixvaTecDatabaseFile))
            {
                logger.LogWarning("IxvaTec.RS file not found at {Path}", ixvaTecDatabaseFile);
                var notFoundException = new IxvaTecFileNotUsableException(
                    IxvaTecImportMessages.NotFound(ixvaTecDatabaseFile), ixvaTecDatabaseFile);
                return Result<int>.Failure(notFoundException);
            }

            // Fail fast if the file is locked by another process (e.g. IxvaTec POS holds it open).
            try
            {
                // Opening for read with FileShare.ReadWrite fails with IOException when another
                // handle holds the file with sharing that excludes readers, and that is reported
                // as a lock. The handle is closed at once, so the file can still become locked
                // before the OLE DB connection opens.
                using (File.Open(ixvaTecDatabaseFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // Successfully opened and closed - file is not locked exclusively.
                }
            }
            catch (IOException ioex)
            {
                var lockedMessage = "IxvaTec.RS file is locked by another application:\n" +
                    $"{ixvaTecDatabaseFile}\n\n" +
                    "Please close IxvaTec POS or any other program using the file and try again.";
                logger.LogError(ioex, "IxvaTec.RS file is locked at {Path}", ixvaTecDatabaseFile);
                return Result<int>.Failure(lockedMessage);
            }

            // Move the entire OLEDB extraction to a background thread to avoid blocking the UI
            using (var cts = new CancellationTokenSource(TimeSpan.FromMinutes(5)))
            {
                IxvaTecExtractOutcome outcome;
                try
                {
                    // ConfigureAwait(false) lets the rest of the method continue on a pool thread
                    // rather than the caller's context.
                    outcome = await Task.Run(() => CreateIxvaTecDataFileFromMSAccess(inPath), cts.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    logger.LogError("IxvaTec OLEDB extraction timed out after 5 minutes for {Path}", ixvaTecDatabaseFile);
                    return Result<int>.Failure("IxvaTec import timed out after 5 minutes.\n\nThe file may be too large, corrupted, or locked by another application.\nPlease close any programs using the IxvaTec.RS file and try again.");
                }

                // NoItems means MMExport gave no usable keys and [IxvaTec] was left unchanged.
                // The file's last write time is included to help judge whether the export is
                // stale.
                if (outcome == IxvaTecExtractOutcome.NoItems)
                {
                    var lastWrite = File.GetLastWriteTime(ixvaTecDatabaseFile);
                    var emptyException = new IxvaTecFileNotUsableException(
                        IxvaTecImportMessages.NoItems(ixvaTecDatabaseFile, lastWrite), ixvaTecDatabaseFile);
                    return Result<int>.Failure(emptyException);
                }

                // Failed carries no detail; the cause is in the error the synchronous method
                // logged.
                if (outcome == IxvaTecExtractOutcome.Failed)
                {
                    return Result<int>.Failure("Failed to extract data from IxvaTec.RS.\n\nThe file may be corrupted, locked by another application, or the database password may have changed.\nPlease close any programs that may be using the file and try again.");
                }

                // Get actual record count from IxvaTec table
                int recordCount = 0;
                // The count is read back from SQL rather than taken from the extraction; if this
                // query fails the method still succeeds, with a count of 0.
                try
                {
                    using (var sqlConn = new SqlConnection(connectionStringProvider.ActiveConnectionString))
                    {
                        await sqlConn.OpenAsync();
                        using (var cmd = new SqlCommand("SELECT COUNT(*) FROM [IxvaTec]", sqlConn))
                        {
                            var count = await cmd.ExecuteScalarAsync();
                            // count ?? 0 covers a null scalar; the cast expects the Int32 that SQL
                            // Server's COUNT(*) returns.
                            recordCount = (int)(count ?? 0);
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, "Failed to query IxvaTec record count after import");
                }

                // Data is now in IxvaTec table and ready for MergeIxvaTec
                return Result<int>.Success(recordCount);
            }
        }
        catch (Exception ex)
        {
            // Exceptions not handled above, such as one from File.Exists or the last-write-time
            // lookup, end here.
            logger.LogError(ex, "IxvaTec async extraction failed");
            return Result<int>.Failure($"IxvaTec import error: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns true when either registry key exists; any exception, such as denied registry access,
    /// gives false, which both callers report as a missing provider.
    /// </summary>
    private static bool IsOleDbProviderInstalled()
    {
        // Looks for the Access Connectivity Engine install root, then for the ACE OLEDB provider's CLSID.
        try
        {
            using var hklm = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                "SOFTWARE\\Microsoft\\Office\\14.0\\Access Connectivity Engine\\InstallRoot");
            if (hklm != null)
            {
                return true;
            }

            using var hkcr = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey("Microsoft.ACE.OLEDB.12.0\\CLSID");
            return hkcr != null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Computes decimal value from OLEDB record, rounded to 3 decimal places.
    /// </summary>
    private static decimal GetDecimal(object? value)
    {
        // A null value gives 0, and so does text that does not parse in the current culture,
        // including DBNull's empty text. Parsed values are rounded to 3 places with
        // decimal.Round's default to-even midpoint rule: "12.34567" gives 12.346 and "2.0005"
        // gives 2.000.
        if (value == null) return 0m;
        if (decimal.TryParse(value.ToString(), out decimal result))
        {
            return decimal.Round(result, 3);
        }
        return 0m;
    }

    /// <summary>
    /// Raises the event only when something is subscribed; both arguments are row counts passed as
    /// doubles.
    /// </summary>
    private void SetSplashScreenProgress(double progress, double maxProgress)
    {
        OnSetSplashScreenProgress?.Invoke(this, new SetSplashScreenProgressEventArgs(progress, maxProgress));
    }

    /// <summary>
    /// Pairs the preflight result with the rows written; when Block.CanProceed is false, nothing
    /// was deleted and Written is 0.
    /// </summary>
    private sealed record ExportOutcome(IxvaTecExportPreflightResult Block, int Written);

    /// <summary>
    /// The export failed after the delete of MMImport but before every eligible row was written.
    /// </summary>
    private sealed class IxvaTecPartialExportException : Exception
    {
        /// <summary>
        /// Written and Eligible are kept as properties so the catch in ExportIxvaTecAsync can build
        /// its message, with the provider's exception kept as the inner exception.
        /// </summary>
        public IxvaTecPartialExportException(int written, int eligible, Exception innerException)
            : base($"The IxvaTec export stopped after writing {written} of {eligible} rows.", innerException)
        {
            Written = written;
            Eligible = eligible;
        }

        public int Written { get; }

        public int Eligible { get; }
    }
}
