using DevExpress.Spreadsheet;
using AlveTro.ClassLibraries.ExcelImporter.Helpers;
using System.Collections.Generic;

namespace ExcelImporter.Models
{
	public class SpreadsheetColumnInformation
	{
		public SpreadsheetColumnInformation(ExcelToSqlMappingViewModel m)
		{
			HeaderRowText = m.SqlFieldName;
			Column = m.ColumnIndex;
			ColumnName = m.SqlFieldName;
			// Seeds one counted cell of the mapped type so the inferred Excel type reproduces the
			// saved SQL type.
			CellTypeCounter.Add(GetCellValueTypeForSqlDataType(m.SqlDataType), 1);
			// Text columns restart at 255 whatever SqlPrecision held, so a saved "(1000)" is not
			// restored here.
			MaxLength = GetSpreadhseetMaxLenghtFromSql(m.SqlDataType, m.SqlPrecision);
		}
		public SpreadsheetColumnInformation(string headerRowText, string columnName, int column)
		{
			HeaderRowText = headerRowText;
			Column = column;
			ColumnName = columnName;
		}
		public Dictionary<CellValueType, int> CellTypeCounter { get; set; } = [];
		/// <summary>
		/// -1 means no non-numeric cell seen yet; any text cell, even empty, raises it to at least
		/// 0.
		/// </summary>
		public int MaxLength { get; private set; } = -1;
		public int MaxLengthRow { get; private set; } = -1;
		/// <summary>
		/// Converts the column information to an Import viewmodel
		/// </summary>
		public ExcelToSqlMappingViewModel asExcelToSqlMappingViewModel
		{
			get
			{
				var result = ExcelToSqlMappingViewModel.Create(Column, HeaderRowText, ExcelColumnType.ToString());
				result.SqlFieldName = ColumnName;
				result.SqlDataType = SqlFieldType;
				// Trim removes nothing from these literals; "(18, 2)" keeps its inner space, which
				// still satisfies the comma check.
				result.SqlPrecision = Precision.Trim();
				result.AllowNull = true;
				result.KeyField = false;
				result.MaxStringLength = MaxLength;
				result.SetModelLoadingCompleted();
				return result;
			}
		}
		/// <summary>
		/// The column position for this column. The column position is the same as the spreadsheet column position / index
		/// </summary>
		public int Column { get; private set; }
		/// <summary>
		/// The column name on the data import
		/// </summary>
		public string ColumnName { get; private set; }
		/// <summary>
		/// The header text based on the data import map
		/// </summary>
		public string HeaderRowText { get; private set; }
		/// calculates the proper excel column type based on the cell types seen in the column
		private CellValueType ExcelColumnType
		{
			get
			{
				// Empty cells count as their own type, so a numeric column with any blank becomes
				// Text.
				if (CellTypeCounter.Count > 0)
				{
					// when all excel cell items in this column are numeric
					if (CellTypeCounter.ContainsKey(CellValueType.Numeric) && CellTypeCounter.Count == 1) { return CellValueType.Numeric; }
					// when all excel cell items in this column are date values
					if (CellTypeCounter.ContainsKey(CellValueType.DateTime) && CellTypeCounter.Count == 1) { return CellValueType.DateTime; }
					// when all excel cell items in this column are boolean
					if (CellTypeCounter.ContainsKey(CellValueType.Boolean) && CellTypeCounter.Count == 1) { return CellValueType.Boolean; }
					// if there is a text cell in the column
					if (CellTypeCounter.ContainsKey(CellValueType.Text)) { return CellValueType.Text; }
				}
				// all other cases use CellValueType.Text as cell type
				return CellValueType.Text;
			}
		}
		/// <summary>
		/// Creates the SQL column datatype precision based on the datatype for SqlClient
		/// </summary>
		private string Precision
		{
			get
			{
				switch (ExcelColumnType)
				{
					case CellValueType.Numeric:
						return "(18, 2)";
					case CellValueType.DateTime:
						return "(7)";
					case CellValueType.Boolean:
						return string.Empty;
					default:
						// Never below 255; a longest value of 300 gives "(300)", one of 40 gives
						// "(255)".
						return $"({(MaxLength > 255 ? MaxLength : 255)})";
				}
			}
		}
		private SqlDataType SqlFieldType
		{
			get
			{
				switch (ExcelColumnType)
				{
					case CellValueType.Numeric:
						return SqlDataType.Decimal;
					case CellValueType.DateTime:
						return SqlDataType.DateTime;
					case CellValueType.Boolean:
						return SqlDataType.Bit;
					default:
						return SqlDataType.NVarChar;
				}
			}
		}
		/// <summary>
		/// Creates a new cell stats objects from a proposed header row text and cell
		/// </summary>
		public static SpreadsheetColumnInformation CreateNewColumnCellStats(string headerRowText, string columnName, int row, int column, Cell cell)
		{
			var result = new SpreadsheetColumnInformation(headerRowText, columnName, column);
			result.UpdateColumnCellStats(row, cell);
			return result;
		}
		/// <summary>
		/// Updates the column cell type stats and the largest text cell content length for string columns
		/// </summary>
		public void UpdateColumnCellStats(int row, Cell cell)
		{
			var ct = CorrectedCellValueType(cell);
			if (!CellTypeCounter.TryAdd(ct, 1))
			{
				CellTypeCounter[ct] += 1;
			}
			// Date and boolean cells are not text, so they count as length 0 and only move
			// MaxLength off -1.
			if (!cell.Value.IsNumeric)
			{
				var textLength = cell.Value.IsText ? cell.Value.TextValue.Length : 0;
				if (textLength > MaxLength)
				{
					MaxLength = textLength;
					MaxLengthRow = row;
				}
			}
		}
		/// <summary>
		/// Cleans up notsupported data types by converting them to text
		/// </summary>
		private static CellValueType CorrectedCellValueType(Cell cell) => cell.Value.Type switch
		{
			CellValueType.Boolean => cell.Value.Type,
			CellValueType.DateTime => cell.Value.Type,
			CellValueType.Empty => cell.Value.Type,
			CellValueType.Numeric => cell.Value.Type,
			_ => CellValueType.Text
		};
		private static CellValueType GetCellValueTypeForSqlDataType(SqlDataType sqlDataType) => sqlDataType switch
		{
			SqlDataType.Decimal => CellValueType.Numeric,
			SqlDataType.Integer => CellValueType.Numeric,
			SqlDataType.DateTime => CellValueType.DateTime,
			SqlDataType.Bit => CellValueType.Boolean,
			_ => CellValueType.Text,
		};
		/// <summary>
		/// Text always maps to 255 so the derived Precision yields at least (255).
		/// </summary>
		private static int GetSpreadhseetMaxLenghtFromSql(SqlDataType sqlDataType, string sqlPrecision) => sqlDataType switch
		{
			SqlDataType.Decimal => -1,
			SqlDataType.Integer => -1,
			SqlDataType.DateTime => -1,
			SqlDataType.Bit => -1,
			_ => 255,
		};
	}
}
