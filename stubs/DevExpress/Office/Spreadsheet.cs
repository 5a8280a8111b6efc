// Compile-only stand-in for the DevExpress suite (DevExpress.Spreadsheet / DevExpress.Docs), not DevExpress: only the names AlveTro's code uses.
// It reads, writes and computes no spreadsheets: those calls throw NotSupportedException; cells and ranges only hold
// the formatting and values the code gives them.
using System.Collections;
using System.Data;
using System.Drawing;
using System.IO;

namespace DevExpress.Spreadsheet
{
    public enum DocumentFormat { Undefined, Xlsx, Csv, OpenXml }
    public enum CellValueType { Empty, Boolean, DateTime, Numeric, Text }
    public enum SpreadsheetHorizontalAlignment { General, Left, Center, Right }
    public enum SpreadsheetVerticalAlignment { Top, Center, Bottom }

    public class CellValue
    {
        readonly object value;
        CellValue(object value) { this.value = value; }

        internal static readonly CellValue Empty = new(null);
        internal static CellValue FromObject(object value) => value is CellValue c ? c : new CellValue(value);

        public CellValueType Type => value switch
        {
            null => CellValueType.Empty,
            bool => CellValueType.Boolean,
            DateTime => CellValueType.DateTime,
            string => CellValueType.Text,
            _ => CellValueType.Numeric,
        };

        public bool IsEmpty => Type == CellValueType.Empty;
        public bool IsText => Type == CellValueType.Text;
        public bool IsNumeric => Type == CellValueType.Numeric;
        public bool IsDateTime => Type == CellValueType.DateTime;
        public string TextValue => value as string;
        public double NumericValue => IsNumeric ? Convert.ToDouble(value) : 0d;
        public DateTime DateTimeValue => value is DateTime d ? d : default;
        public override string ToString() => value?.ToString() ?? string.Empty;

        public static implicit operator CellValue(string value) => new(value);
        public static implicit operator CellValue(double value) => new(value);
        public static implicit operator CellValue(decimal value) => new(value);
        public static implicit operator CellValue(int value) => new(value);
        public static implicit operator CellValue(long value) => new(value);
        public static implicit operator CellValue(bool value) => new(value);
        public static implicit operator CellValue(DateTime value) => new(value);
    }

    public class Alignment
    {
        public SpreadsheetHorizontalAlignment Horizontal { get; set; }
        public SpreadsheetVerticalAlignment Vertical { get; set; }
        public bool WrapText { get; set; }
    }

    public class SpreadsheetFont
    {
        public bool Bold { get; set; }
        public double Size { get; set; }
    }

    public class Fill
    {
        public Color BackgroundColor { get; set; }
    }

    public class CellRange
    {
        internal const int MaxRowIndex = 1048575;
        internal const int MaxColumnIndex = 16383;

        internal CellRange(int top, int left, int bottom, int right)
        {
            TopRowIndex = top; LeftColumnIndex = left; BottomRowIndex = bottom; RightColumnIndex = right;
        }

        public int TopRowIndex { get; }
        public int LeftColumnIndex { get; }
        public int BottomRowIndex { get; }
        public int RightColumnIndex { get; }
        public int RowCount => BottomRowIndex - TopRowIndex + 1;
        public int ColumnCount => RightColumnIndex - LeftColumnIndex + 1;

        public Alignment Alignment { get; } = new();
        public SpreadsheetFont Font { get; } = new();
        public Fill Fill { get; } = new();
        public Color FillColor { get; set; }
        public string NumberFormat { get; set; }
        public double ColumnWidthInCharacters { get; set; }
        public CellValue Value { get; set; } = CellValue.Empty;

        public void SetValue(object value) => Value = CellValue.FromObject(value);
        public void AutoFitColumns() { }
        public void AutoFitRows() { }
    }

    public class Cell : CellRange
    {
        internal Cell(int row, int column) : base(row, column, row, column) { }
    }

    public class CellCollection
    {
        /// <summary>
        /// Each access builds a new cell, so a value or format set through it is lost on the next
        /// lookup. DevExpress returns the worksheet's stored cell.
        /// </summary>
        public Cell this[int rowIndex, int columnIndex] => new(rowIndex, columnIndex);
        public Cell this[string reference] => throw Workbook.NotSupported();
    }

    public class Row : CellRange
    {
        internal Row(int index) : base(index, 0, index, MaxColumnIndex) { }
        public void AutoFit() { }
    }

    public class RowCollection
    {
        public Row this[int index] => new(index);
        public int LastUsedIndex => throw Workbook.NotSupported();
    }

    public class Column : CellRange
    {
        readonly int index;
        internal Column(int index) : base(0, index, MaxRowIndex, index) { this.index = index; }

        // The column's letters: 0 is "A", 26 is "AA".
        public string Heading
        {
            get
            {
                var heading = string.Empty;
                for (int n = index + 1; n > 0; n = (n - 1) / 26) heading = (char)('A' + (n - 1) % 26) + heading;
                return heading;
            }
        }

        public void AutoFit() { }
    }

    public class ColumnCollection
    {
        public Column this[int index] => new(index);
        public int LastUsedIndex => throw Workbook.NotSupported();
        public void AutoFit(int first, int last) { }
    }

    public class RangeAccessor
    {
        public CellRange this[string reference] => throw Workbook.NotSupported();
    }

    public class ExternalDataSourceOptions
    {
        public bool ImportHeaders { get; set; }
    }

    public class WorksheetDataBinding
    {
        public CellRange Range { get; }
    }

    public class WorksheetDataBindingCollection
    {
        public WorksheetDataBinding BindToDataSource(object dataSource, int rowIndex, int columnIndex, ExternalDataSourceOptions options)
            => throw Workbook.NotSupported();
    }

    public class Worksheet
    {
        internal Worksheet(string name) { Name = name; }

        public string Name { get; set; }
        public CellCollection Cells { get; } = new();
        public RowCollection Rows { get; } = new();
        public ColumnCollection Columns { get; } = new();
        public RangeAccessor Range { get; } = new();
        public WorksheetDataBindingCollection DataBindings { get; } = new();
        public Cell this[int rowIndex, int columnIndex] => Cells[rowIndex, columnIndex];

        public CellRange GetUsedRange() => throw Workbook.NotSupported();
        public void Import(IEnumerable source, int firstRowIndex, int firstColumnIndex, bool isVertical = true) => throw Workbook.NotSupported();
        public void Import(object dataSource, bool addHeader, int firstRowIndex, int firstColumnIndex) => throw Workbook.NotSupported();
        /// <summary>
        /// This stub merges nothing. DevExpress joins the range into one cell.
        /// </summary>
        public void MergeCells(CellRange range) { }
        public void FreezeRows(int rowOffset) { }
        public DataTable CreateDataTable(CellRange range, bool rangeHasHeaders) => throw Workbook.NotSupported();
        public Export.DataTableExporter CreateDataTableExporter(CellRange range, DataTable dataTable, bool rangeHasHeaders) => throw Workbook.NotSupported();
    }

    public class WorksheetCollection : IEnumerable<Worksheet>
    {
        readonly List<Worksheet> sheets = new() { new Worksheet("Sheet1") };

        public Worksheet this[int index] => sheets[index];
        public Worksheet this[string name] => sheets.First(s => s.Name == name);
        /// <summary>
        /// This starts as null in this stub. In a DevExpress workbook the first sheet is active by
        /// default.
        /// </summary>
        public Worksheet ActiveWorksheet { get; set; }

        public Worksheet Add() => Add("Sheet" + (sheets.Count + 1));
        public Worksheet Add(string name)
        {
            var sheet = new Worksheet(name);
            sheets.Add(sheet);
            return sheet;
        }
        public int IndexOf(Worksheet worksheet) => sheets.IndexOf(worksheet);

        public IEnumerator<Worksheet> GetEnumerator() => sheets.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class WorkbookCellsOptions
    {
        public bool AutoFitMergedCellRowHeight { get; set; }
    }

    public class WorkbookOptions
    {
        public WorkbookCellsOptions Cells { get; } = new();
    }

    public class BeforeImportEventArgs : EventArgs { }

    public delegate void BeforeImportEventHandler(object sender, BeforeImportEventArgs e);

    public class Workbook : IDisposable
    {
        internal static NotSupportedException NotSupported() => new("The DevExpress stand-in reads, writes and computes no spreadsheets.");

        public WorksheetCollection Worksheets { get; } = new();
        public WorkbookOptions Options { get; } = new();
        public event BeforeImportEventHandler BeforeImport { add { } remove { } }

        public void CreateNewDocument() { }
        public void BeginUpdate() { }
        public void EndUpdate() { }

        public bool LoadDocument(string fileName) => throw NotSupported();
        public Task<bool> LoadDocumentAsync(string fileName) => throw NotSupported();
        public Task<bool> LoadDocumentAsync(Stream stream) => throw NotSupported();
        public Task<bool> LoadDocumentAsync(string fileName, IProgress<int> progress) => throw NotSupported();
        public Task<bool> LoadDocumentAsync(Stream stream, IProgress<int> progress) => throw NotSupported();

        public void SaveDocument(string fileName) => throw NotSupported();
        public void SaveDocument(string fileName, DocumentFormat format) => throw NotSupported();
        public void SaveDocument(Stream stream, DocumentFormat format) => throw NotSupported();
        public Task SaveDocumentAsync(string fileName) => throw NotSupported();
        public Task SaveDocumentAsync(string fileName, DocumentFormat format) => throw NotSupported();

        public void Dispose() { }
    }
}

namespace DevExpress.Spreadsheet.Export
{
    using DevExpress.Spreadsheet;

    public enum DataTableExporterAction { Continue, SkipRow }

    public class CellValueConversionErrorEventArgs : EventArgs
    {
        public CellValue CellValue { get; set; }
        public object DataTableValue { get; set; }
        public DataTableExporterAction Action { get; set; }
    }

    public delegate void CellValueConversionErrorEventHandler(object sender, CellValueConversionErrorEventArgs e);

    public class CellValueToColumnTypeConverter
    {
        public bool SkipErrorValues { get; set; }
    }

    public class DataTableExporterOptions
    {
        public bool SkipEmptyRows { get; set; } = true;
        public bool ConvertEmptyCells { get; set; }
        public CellValueToColumnTypeConverter DefaultCellValueToColumnTypeConverter { get; } = new();
    }

    public class DataTableExporter
    {
        public DataTableExporterOptions Options { get; } = new();
        public event CellValueConversionErrorEventHandler CellValueConversionError { add { } remove { } }
        public void Export() => throw Workbook.NotSupported();
    }
}
