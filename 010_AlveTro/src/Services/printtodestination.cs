/*
 * Builds price-change exports from a list of mainTable records in several formats. The formats are
 * a fixed-width header/detail/trailer file in a configured export subfolder, an Excel workbook
 * shaped by the grid's columns, and separator-delimited price lists written to a file (the
 * tab-separated one also goes to the clipboard). Barcodes come from a main database context that
 * each export method creates and disposes through the factory: vendor GTINs, plus store UPCs as a
 * fallback for the list exports. Two reflection helpers turn object lists into tables, and the
 * spreadsheet import uses ConvertToDataTable. Most methods log failures and report them as an
 * "ERROR: " string or a failed Result, but PrintToSyvarix lets exceptions propagate.
 */
using AlveTro.Common.Services;
using AlveTro.Common;
using AlveTro.Common.Enums;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Models.DRAVEZA;
using AlveTro.Common.Models.EntitiesOld;
using Microsoft.Extensions.Logging;
using System.Collections;
using System.Collections.ObjectModel;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using DevExpress.Spreadsheet;
using DevExpress.Xpf.Grid;
using AlveTro.Common.Services;
using AlveTro.Services;
using AlveTro.ViewModels;
using AlveTro.DataContexts;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DRAVEZA;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Models.EntitiesOld;
using AlveTro.Common;
using AlveTro.Helper;
using System.Linq;
using System.Data;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using Path = System.IO.Path;
using File = System.IO.File;
using System;
using System.Threading;
using Microsoft.Extensions.Logging;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Linq.Expressions;
using System.Globalization;
using System.Runtime.InteropServices;
using Dapper;
using AlveTro.Common.Models.DapperModels;
using Dapper.FastCrud;
using DevExpressWorksheet = DevExpress.Spreadsheet.Worksheet;

namespace AlveTro.Services
{
  public static class DatasetListExtensions
  {
    /// <summary>
    /// Builds a DataSet holding one unnamed table with a column for each public property of T, then
    /// one row per list item; an empty list yields the columns with no rows.
    /// </summary>
    public static DataSet ToDataSet<T>(this IList<T> list)
    {
      Type elementType = typeof(T);
      DataSet ds = new DataSet();
      System.Data.DataTable t = new System.Data.DataTable();
      ds.Tables.Add(t);

      //add a column to table for each public property on T
      foreach (var propInfo in elementType.GetProperties())
      {
        // DataTable columns cannot take Nullable<T> types, so the underlying type is used: a
        // decimal? property becomes a decimal column and its nulls are stored as DBNull at the row
        // step.
        Type ColType = Nullable.GetUnderlyingType(propInfo.PropertyType) ?? propInfo.PropertyType;


        t.Columns.Add(propInfo.Name, ColType);
      }

      //go through each property on T and add each value to the table
      foreach (T item in list)
      {
        DataRow row = t.NewRow();

        // Values are assigned by column name, so the row is filled correctly whatever order the
        // properties come back in.
        foreach (var propInfo in elementType.GetProperties())
        {
          row[propInfo.Name] = propInfo.GetValue(item, null) ?? DBNull.Value;
        }
        t.Rows.Add(row);
      }
      return ds;
    }
  }

  public class PrintToDestinationService
  {
    /// <summary>
    /// Shown in place of a barcode by PriceLines when a SKU has neither a vendor GTIN nor a store
    /// UPC.
    /// </summary>
    private const string MissingUpcPlaceholder = "XXXXXXXXXXXXXX";

    private readonly ILogger<PrintToDestinationService> logger;
    private readonly IGlobalFileConfigService globalFileConfigService;
    private readonly IDIBMailboxService draveZaMailboxService;
    private readonly DatabaseService databaseService;
    private readonly AlveTro.Common.Services.ApplicationSettingsService applicationSettingsService;
    /// <summary>
    /// Each export method creates its own database context from this factory and disposes it when
    /// the method ends.
    /// </summary>
    private readonly MainDbDataContextFactory mainDbFactory;

    public PrintToDestinationService(
      ILogger<PrintToDestinationService> logger,
      DatabaseService databaseService,
      IGlobalFileConfigService globalFileConfigService,
      IConnectionStringProvider connectionStringProvider,
      IDIBMailboxService draveZaMailboxService,
      AlveTro.Common.Services.ApplicationSettingsService applicationSettingsService,
      MainDbDataContextFactory mainDbFactory)
    {
      this.mainDbFactory = mainDbFactory;
      this.applicationSettingsService = applicationSettingsService;
      this.databaseService = databaseService;
      this.draveZaMailboxService = draveZaMailboxService;
      this.logger = logger;
      this.globalFileConfigService = globalFileConfigService;
    }


    /// <summary>
    /// Unlike ToDataSet, columns are added without a data type, so DataTable makes them string
    /// columns and every value is stored as text. The values array is filled from the same
    /// properties array that created the columns, which keeps each value under its own column.
    /// </summary>
    public DataTable ConvertToDataTable<T>(IList<T> items)
    {
      var dataTable = new DataTable(typeof(T).Name);
      PropertyInfo[] properties = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance);

      foreach (var property in properties)
      {
        dataTable.Columns.Add(property.Name);
      }

      foreach (var item in items)
      {
        var values = new object[properties.Length];
        for (int i = 0; i < properties.Length; i++)
        {
          values[i] = properties[i].GetValue(item, null) ?? DBNull.Value;
        }

        dataTable.Rows.Add(values);
      }

      return dataTable;
    }



    /// <summary>
    /// Writes one fixed-width price-change file for a single store: an 80-character header, one
    /// detail line per record for that store, and an 80-character trailer. It returns "Upload
    /// Successful", or an "ERROR: " message when no mailbox is configured or any step throws.
    /// </summary>
    public string PrintToAlamo(List<mainTable> inRecords)
    {
      using var mainDB = mainDbFactory.Create();
      try
      {
        string SubPath = applicationSettingsService.GetFenteBexubPath("IMCSExports");


        List<DRAVEZAMailboxConnection>? DBMailboxes = draveZaMailboxService.GetDRAVEZAMailboxes();
        DBMailboxes ??= new List<DRAVEZAMailboxConnection>();

        string PointOfsaleSystemType = applicationSettingsService.PointOfSaleSystemTypeName;

        if (DBMailboxes.Count > 0) // POS connection found
        {
          // "20" is used only when the list is empty; the filter below then matches nothing, and
          // the file gets just a header and trailer.
          var posNumberToUse = "20";
          if (inRecords.Count > 0)
            posNumberToUse = inRecords[0].StoreNumber.Trim();
          List<KeyValuePair<String, String>> posStoreList = globalFileConfigService.GetKeyValuePairList("SETTINGS", "STOREMATCHUP", 0);

          string posName = string.Empty;
          // Every pair is scanned, so the last key whose value equals the store number wins; with
          // no match posName stays empty.
          foreach (KeyValuePair<String, String> entry in posStoreList)
          {
            if (entry.Value == posNumberToUse)
            {
              posName = entry.Key;
            }
          }

          #region Create File and download it through POS

          string dateStr = string.Empty;
          string time = string.Empty;

          // Emulate BOE
          DateTime now = System.DateTime.Now;
          // Date and time both come from a single DateTime.Now capture, so the file name, header
          // and trailer carry the same stamp, as yyyyMMdd and HHmmss.
          dateStr += now.Year.ToString().PadLeft(4, '0');
          dateStr += now.Month.ToString().PadLeft(2, '0');
          dateStr += now.Day.ToString().PadLeft(2, '0');
          time += now.Hour.ToString().PadLeft(2, '0');
          time += now.Minute.ToString().PadLeft(2, '0');
          time += now.Second.ToString().PadLeft(2, '0');

          using StreamWriter writer = new StreamWriter(Path.Combine(SubPath, dateStr + "_" + time + "_" + "PRCCHGS_010"), false);
          string Header = string.Empty;
          Header += "H" + "01";
          Header += "PRCCHGS";
          string PaddedPOSNumber = posName;
          // Always six characters for short names: a numeric "7" becomes "00007 " with a trailing
          // space, "AB" becomes "0000AB", and an empty posName fails the parse and becomes
          // "000000".
          if (int.TryParse(PaddedPOSNumber, out int intStoreNumber))
            PaddedPOSNumber = (intStoreNumber.ToString().PadLeft(5, '0') + " ");
          else // pad left up to 6 if not all #'s
            PaddedPOSNumber = PaddedPOSNumber.PadLeft(6, '0');

          // Both the record StoreNumber and posNumberToUse are trimmed, so padded store numbers
          // still match.
          var Records = inRecords.Where(temp2 => temp2.StoreNumber.Trim() == posNumberToUse);

          Header += PaddedPOSNumber;
          Header += (dateStr + time);
          Header += "01.0";
          // The header fields come to 34 characters ("H01PRCCHGS" 10, store 6, stamp 14, "01.0"
          // 4), which are padded with spaces to 80.
          Header = Header.PadRight(80, ' ');
          writer.WriteLine(Header);
          int ping = 0;
          int LineCount = 0;

          foreach (var dr in Records)
          {
            string Line = string.Empty;
            ping++;
            LineCount++;
            if (ping > 999)
              ping = 0;
            Line += ("PC1");
            Line += PaddedPOSNumber;
            // SKUs shorter than six characters get leading zeros, and longer ones are written
            // unchanged.
            Line += dr.SKU.PadLeft(6, '0');

            // One query per record, using the first vendor GTIN row for the SKU; without one, the
            // 14-character barcode field is filled with spaces.
            var gtinItem = mainDB.VendorGTINs.Where(x => x.Sku.Equals(dr.SKU)).FirstOrDefault();
            if (gtinItem != null)
            {
              Line += gtinItem.GTIN.PadLeft(14, '0');
            }
            else
            {
              Line += " ".PadLeft(14, ' ');
            }
            Line += string.Empty.PadLeft(8, '0');
            Line += "  ";
            Line += "I";
            Line += "I";
            Line += dateStr;
            Line += " ";
            Line += string.Empty.PadLeft(24, '0');
            Line += "  ";
            Line += string.Empty.PadLeft(8, '0');

            // The SELLTYPE setting is read for every line: a value starting with V in either case
            // gives "V", anything else, including an empty setting, gives "C".
            if (applicationSettingsService.GetValue<string>(ApplicationSettingKey.SELLTYPE, string.Empty).StartsWith("V", StringComparison.CurrentCultureIgnoreCase))
              Line += "V";
            else
              Line += "C";

            Line += string.Empty.PadLeft(5, '0');
            Line += string.Empty.PadLeft(8, '0');
            Line += string.Empty.PadLeft(5, '0');
            Line += string.Empty.PadLeft(8, '0');
            Line += string.Empty.PadLeft(5, '0');
            Line += string.Empty.PadLeft(8, '0');

            // Prices are written in cents with the fraction dropped: CurrentPrice 12.34 gives
            // "1234", padded to "001234" here (six wide with no POS system) or "0001234" in the
            // seven-wide branches below; a null price gives all zeros.
            if (PointOfsaleSystemType.Equals("NONE", StringComparison.CurrentCultureIgnoreCase)) // No POS system
              Line += ((dr.CurrentPrice ?? 0) * 100).ToString(CultureInfo.InvariantCulture).Split('.')[0].PadLeft(6, '0'); // PLU Price Number of Characters
            else
            {
              // A future price that is set and nonzero takes precedence over the current price.
              if (dr.FuturePrice != null && dr.FuturePrice != 0 && !string.IsNullOrEmpty(dr.FuturePrice.ToString())) // Has Futuer Date
                Line += ((dr.FuturePrice ?? 0) * 100).ToString(CultureInfo.InvariantCulture).Split('.')[0].PadLeft(7, '0'); // PLU Price Number of Characters
              else
                Line += ((dr.CurrentPrice ?? 0) * 100).ToString(CultureInfo.InvariantCulture).Split('.')[0].PadLeft(7, '0'); // PLU Price Number of Characters
            }

            Line += "+";
            Line += string.Empty.PadLeft(4, '0');
            Line += string.Empty.PadLeft(7, '0');
            Line += string.Empty.PadLeft(7, '0');
            Line += "+";
            Line += string.Empty.PadLeft(3, '0');
            Line += string.Empty.PadLeft(7, '0');
            Line += string.Empty.PadLeft(4, '0');
            Line += "N";
            Line += "  ";

            Line += string.Empty.PadLeft(5, '0');
            Line += "N";
            Line += string.Empty.PadLeft(26, ' ');
            writer.WriteLine(Line);
          }

          string Trailer = string.Empty;
          Trailer += "T01";
          Trailer += ("PRCCHGS");
          Trailer += PaddedPOSNumber;
          Trailer += dateStr;
          Trailer += time;
          // The count includes the header and trailer, so three detail lines give "0000005"; with
          // the 43 spaces, the trailer is 80 characters long, like the header.
          Trailer += (LineCount + 2).ToString().PadLeft(7, '0');
          Trailer += string.Empty.PadLeft(43, ' ');
          writer.WriteLine(Trailer);
          writer.Close();
          return "Upload Successful";
          #endregion
        }
        else
        {
          logger.LogInformation("No mailboxes!");
          return "ERROR: No Mailbox!";
        }
      }
      catch (Exception ex)
      {
        // Any failure, such as a missing export folder or a database error, is logged and turned
        // into a returned message rather than thrown.
        logger.LogError(ex, ex.Message);
        return "ERROR: " + ex.Message;
      }
    }

    /// <summary>
    /// Exports the records to a timestamped .xlsx in inPath. Columns are kept, renamed and ordered
    /// from the planned grid columns, and the splash-screen callbacks are updated around the save;
    /// the result holds the saved path and row count.
    /// </summary>
    public Result<PrintExportResult> PrintToExcel(
           List<mainTable> inRecords,
           ObservableCollection<GridColumn> inColumnList,
           String inPath,
           Action<string> SetSplashScreenState,
           Action<SetSplashScreenProgressEventArgs>? SetSplashScreenProgress)
    {
      try
      {
        // The extra text listing is written only when both database flags are set. Its failure is
        // logged and does not stop the Excel export.
        if ((this.databaseService.UseMySqlImportManager) && this.databaseService.UseStoreGrouping)
          if ((inRecords != null) && (inRecords.Count > 0))
          {
            try
            {

              var FileTitle = "Excel_ExportList.txt";
              var saveFilePath = Path.Combine(inPath, FileTitle);
              logger.LogInformation("Export Excel Listing to " + saveFilePath);

              if (File.Exists(saveFilePath))
              {
                File.Delete(saveFilePath);
              }

              // N2 uses the current culture, so 1234.5 becomes "1,234.50" under en-US; a null
              // future price leaves an empty field.
              var lines = inRecords.Select(x => $"{x.SKU}\t{x.Description}\t{x.CurrentPrice:N2}\t{x.FuturePrice:N2}").ToList();
              File.WriteAllLines(saveFilePath, lines);
            }
            catch (Exception ex)
            {
              logger.LogError(ex, "Error Exporting to Text File");
            }
          }

        using Workbook WorkBook =
          new();

        var plannedColumns = ExcelExportColumnPlanner.Plan(
          inColumnList.Select(c => new ExportGridColumn(
            c.FieldName,
            c.Header,
            c.Visible,
            c.VisibleIndex)));

        var sheet = WorkBook.Worksheets[0];

        // A null list still gives a table with every property column and no rows, so the workbook
        // gets only a header row.
        var recordsToPrint = ConvertToDataTable(inRecords ?? new List<mainTable>());

        //Create Column List from recordsToPrint to make renames easier
        var columnsToRemove = new List<string>();
        foreach (DataColumn DC in recordsToPrint.Columns)
        {
          try
          {
            // A column whose property name matches no planned FieldName is queued for removal.
            PlannedExportColumn? plannedColumn = plannedColumns.FirstOrDefault(x => x.FieldName == DC.ColumnName);

            if (plannedColumn == null)
            {
              columnsToRemove.Add(DC.ColumnName);
            }
            else
            {
              string header = plannedColumn.Header;

              if (DC.ColumnName == header)
              {
                continue;
              }

              // A column is renamed to its header only when no other column already has that name;
              // otherwise it is dropped, since a DataTable cannot hold two columns with the same
              // name.
              if (!recordsToPrint.Columns.Contains(header))
              {
                DC.ColumnName = header;
              }
              else
              {
                columnsToRemove.Add(DC.ColumnName);
              }
            }
          }
          catch (Exception ex)
          {
            logger.LogError(ex, "Error Identifying Columns");
          }
        }

        // Removal waits until the loop ends, because removing columns from the collection while it
        // is being enumerated would throw.
        columnsToRemove.ForEach(x => recordsToPrint.Columns.Remove(x));

        var currentOrdinal = 0;
        var setOrdinalColumns =
          new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Columns are placed in plan order: for a plan [Price, SKU], Price gets ordinal 0 and SKU
        // gets 1. The set makes a header that appears twice in the plan take only one position.
        for (var index = 0; index < plannedColumns.Count; index++)
        {
          try
          {
            var header = plannedColumns[index].Header;

            if (recordsToPrint.Columns.Contains(header) &&
                setOrdinalColumns.Add(header))
            {
              recordsToPrint.Columns[header].SetOrdinal(currentOrdinal);
              currentOrdinal++;
            }
          }
          catch (Exception ex)
          {
            logger.LogError(ex, "Error Setting Column Ordinals");
          }
        }

        // The column names become the first sheet row at cell A1, with the data rows below.
        sheet.Import(recordsToPrint, true, 0, 0);
        var fileTitle = $"ExcelExport_{DateTime.Now:yyyyMMddHHmmss}.xlsx";
        var savePath = Path.Combine(inPath, fileTitle);
        SetSplashScreenState.Invoke("Saving Excel file " + fileTitle + "...");
        WorkBook.SaveDocument(savePath);
        SetSplashScreenProgress?.Invoke(new SetSplashScreenProgressEventArgs(100, 100));
        SetSplashScreenState.Invoke("File Saved Successfully");
        // The final splash text stays up for 1.5 seconds while the calling thread blocks, before
        // the result is returned.
        Thread.Sleep(1500);
        return Result<PrintExportResult>.Success(
          new PrintExportResult
          {
            FileName = savePath,
            RecordCount = recordsToPrint.Rows?.Count ?? 0
          });
      }
      catch (Exception ex)
      {
        logger.LogError(ex, MethodHelper.FullMethodName(MethodBase.GetCurrentMethod()!));
        return Result<PrintExportResult>.Failure(ex);
      }
    }

    #region PrintStoreGroup
    /// <summary>
    /// Writes the price changes as a tab-separated list (barcode, SKU, description, price) to a
    /// text file in <paramref name="exportPath"/> and puts the same text on the clipboard. The
    /// price is the future price when one is set, else the current price; a SKU with no GTIN or
    /// store UPC shows the missing-barcode placeholder. Returns the message to show, or one
    /// starting with "ERROR: " when the export failed; empty when there was nothing to export.
    /// </summary>
    public async Task<string> PrintToText(List<mainTable> inRecords, string exportPath)
    {
      try
      {
        if (inRecords == null || inRecords.Count == 0)
          return string.Empty;

        // PriceLines runs its database lookups on a thread-pool thread instead of the caller's.
        var lines = await Task.Run(() => PriceLines(inRecords, "\t"));
        var text = string.Join(Environment.NewLine, lines);

        Directory.CreateDirectory(exportPath);
        var fileName = Path.Combine(exportPath, $"PriceChanges_{DateTime.Now:yyyyMMdd_HHmmss}.txt");
        await File.WriteAllTextAsync(fileName, text);

        // The clipboard is set through the WPF dispatcher; when no WPF Application exists, that
        // step is skipped and only the file is written.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher != null)
          await dispatcher.InvokeAsync(() => System.Windows.Clipboard.SetText(text));

        logger.LogInformation("Exported {Count} price changes to {File} and the clipboard", lines.Count, fileName);
        return $"Exported {lines.Count} price changes to the clipboard and to {fileName}.";
      }
      catch (Exception ex)
      {
        logger.LogError(ex, MethodHelper.FullMethodName(MethodBase.GetCurrentMethod()!));
        return "ERROR: " + ex.Message;
      }
    }

    /// <summary>
    /// The Syvarix custom text file: one comma-separated line per price change (barcode, SKU,
    /// price), written to the default export folder.
    /// </summary>
    public void PrintToSyvarix(List<mainTable> inRecords)
    {
      // The settings call is awaited synchronously, which blocks the calling thread until the
      // export path is known.
      var exportPath = applicationSettingsService.GetDefaultExportPathAsync().GetAwaiter().GetResult();
      Directory.CreateDirectory(exportPath);
      var fileName = Path.Combine(exportPath, $"Syvarix_{DateTime.Now:yyyyMMdd_HHmmss}.txt");
      // A null list becomes an empty list, so an empty file is still created. The method has no
      // catch, so I/O and database errors reach the caller.
      var lines = PriceLines(inRecords ?? new List<mainTable>(), ",", includeDescription: false);
      File.WriteAllLines(fileName, lines);
      logger.LogInformation("Exported {Count} price changes to the Syvarix file {File}", lines.Count, fileName);
    }

    /// <summary>
    /// Returns one line per record in input order, with duplicates kept. The price is the future
    /// price when non-null and nonzero, else the current price, else 0, and is written with a dot
    /// decimal separator. For example, Future 0 and Current 3.5 give "3.50", so a tab-separated
    /// line reads barcode, SKU, description, 3.50.
    /// </summary>
    private List<string> PriceLines(List<mainTable> inRecords, string separator, bool includeDescription = true)
    {
      using var mainDB = mainDbFactory.Create();
      var upcBySku = BuildUpcLookup(mainDB, inRecords);
      return inRecords
        .Select(r =>
        {
          var upc = !string.IsNullOrEmpty(r.SKU) && upcBySku.TryGetValue(r.SKU, out var code) ? code : MissingUpcPlaceholder;
          var price = r.FuturePrice is { } future && future != 0 ? future : r.CurrentPrice ?? 0;
          var fields = includeDescription
            ? new[] { upc, r.SKU ?? string.Empty, r.Description ?? string.Empty, price.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) }
            : new[] { upc, r.SKU ?? string.Empty, price.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) };
          return string.Join(separator, fields);
        })
        .ToList();
    }

    private static Dictionary<string, string> BuildUpcLookup(mainDBDataContext mainDB, List<mainTable> inRecords)
    {
      // The case-insensitive comparer lets a record's SKU find a code stored under the database's
      // casing of the same SKU.
      var upcBySku = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

      // 1) Vendor GTIN first (chunked)
      var skus = inRecords.Select(r => r.SKU).Where(s => !string.IsNullOrEmpty(s)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

      // Chunk to avoid oversized IN (...) expressions
      foreach (var chunk in skus.Chunk(1000))
      {
        var vendorRows = mainDB.VendorGTINs
            .Where(g => chunk.Contains(g.Sku))
            .Select(g => new { g.Sku, g.GTIN })
            .ToList();

        foreach (var v in vendorRows)
        {
          // TryAdd keeps the first non-blank GTIN found for a SKU. A blank GTIN adds nothing, so
          // that SKU falls through to the store lookup.
          var code = v.GTIN?.Trim();
          if (!string.IsNullOrEmpty(code))
            upcBySku.TryAdd(v.Sku, code);
        }
      }

      // 2) Fallback to Store UPCs for SKUs still missing
      foreach (var chunk in skus.Where(s => !upcBySku.ContainsKey(s)).Chunk(1000))
      {
        var storeRows = mainDB.Stores
            .Where(s => chunk.Contains(s.SKU) && s.UPC != null && s.UPC != "")
            .Select(s => new { s.SKU, s.UPC })
            .ToList();

        foreach (var s in storeRows)
        {
          // Store UPCs are trimmed, and the first non-blank one per SKU wins; SKUs found in
          // neither source stay out of the dictionary.
          var code = s.UPC?.Trim();
          if (!string.IsNullOrEmpty(code))
            upcBySku.TryAdd(s.SKU, code);
        }
      }

      return upcBySku;
    }

    #endregion
  }
}
