/*
 * Holds one spreadsheet column's mapping to a SQL table column as a DevExpress POCO view model,
 * with a plain serializable twin for saving it. The mapping setters raise change notifications and
 * call FieldModified, which fires OnSqlCreateFieldModified only once SetModelLoadingCompleted has
 * run, so filling in a new instance stays silent. SqlCreateField builds a bracketed column
 * definition from the name, type, precision and nullability. SqlPrecision and MaxStringLength both
 * depend on SqlDataType. The POCO property copies fields into ExcelToSqlMappingViewModelPOCO, and
 * AsSpreadsheetStatistic builds a view model back from it.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using AlveTro.ClassLibraries.ExcelImporter.Helpers;
using Newtonsoft.Json;

namespace ExcelImporter.Models
{
	[POCOViewModel]
	public class ExcelToSqlMappingViewModel : ViewModelBase
	{
		/// <summary>
		/// Raised by FieldModified with ColumnIndex as the argument, so a listener can tell which
		/// column changed.
		/// </summary>
		public event EventHandler<int> OnSqlCreateFieldModified;
		/// <summary>
		/// Protected so that instances come through Create, where ViewModelSource builds the POCO
		/// proxy around this constructor.
		/// </summary>
		protected ExcelToSqlMappingViewModel(int columnIndex, string rawHeaderText, string excelColumnType)
		{
			ColumnIndex = columnIndex;
			RawHeaderText = rawHeaderText;
			ExcelColumnType = excelColumnType;
		}
		public virtual string PostImportSql { get; set; } = string.Empty;

		public virtual bool AllowNull
		{
			get { return allowNull; }
			// Like the other mapping setters, this one notifies and then calls FieldModified,
			// which reports nothing until loading is completed.
			set { allowNull = value; RaisePropertiesChanged(nameof(AllowNull)); FieldModified(); }
		}
		public virtual int ColumnIndex { get; set; }
		public virtual string ExcelColumnType { get; set; }
		public virtual bool IgnoreField
		{
			get { return ignoreField; }
			set { ignoreField = value; RaisePropertiesChanged(nameof(IgnoreField)); FieldModified(); }
		}
		public virtual bool KeyField
		{
			get { return keyField; }
			// Acts only on a real change, and also notifies SqlCreateField because a key field
			// always gets NOT NULL there.
			set { if (keyField != value) { keyField = value; RaisePropertiesChanged(nameof(KeyField), nameof(SqlCreateField)); FieldModified(); } }
		}
		public virtual int MaxStringLength
		{
			get
			{
				// For Decimal, Integer, Bit and DateTime this returns 0, the int default, whatever
				// was stored. The setter does not call FieldModified.
				switch (SqlDataType)
				{
					case SqlDataType.Decimal:
					case SqlDataType.Integer:
					case SqlDataType.Bit:
					case SqlDataType.DateTime:
						return default;
					default:
						return maxStringLength;
				}
			}
			set { maxStringLength = value; RaisePropertyChanged(nameof(MaxStringLength)); }
		}
		/// <summary>
		/// Returns the serializable POCO of this viewmodel.
		/// </summary>
		public ExcelToSqlMappingViewModelPOCO POCO
		{
			get
			{
				return new()
				{
					AllowNull = AllowNull,
					ColumnIndex = ColumnIndex,
					ExcelColumnType = ExcelColumnType,
					IgnoreField = IgnoreField,
					KeyField = KeyField,
					PostImportSql = PostImportSql,
					SqlDataType = SqlDataType,
					SqlFieldName = SqlFieldName,
					SqlPrecision = SqlPrecision
				};
			}
		}
		public virtual string RawHeaderText { get; set; }
		public virtual string SqlCreateField
		{
			get
			{
				if (IgnoreField)
				{
					// An ignored field is always written as NVARCHAR(255) NULL whatever its type.
					// A ']' in the name is doubled to stay inside the brackets, so a]b gives
					// [a]]b] [NVARCHAR] (255) NULL.
					return "[" + SqlFieldName?.Replace("]", "]]") + "] [NVARCHAR] (255) NULL";
				}
				else
				{
					// For example, Amount, Decimal, "(18,2)", not a key, AllowNull false gives
					// "[Amount] [Decimal] (18,2) NOT NULL". The type part is the enum member name.
					return $"[{SqlFieldName?.Replace("]", "]]")}] [{SqlDataType}] {SqlPrecision}{((KeyField || !AllowNull) ? " NOT NULL" : " NULL")}";
				}
			}
		}
		public virtual SqlDataType SqlDataType
		{
			get { return sqlDataType; }
			// Also notifies SqlPrecision and SqlPrecisionCanEdit, because both are computed from
			// the type.
			set { sqlDataType = value; RaisePropertiesChanged(nameof(SqlDataType), nameof(SqlPrecision), nameof(SqlPrecisionCanEdit)); FieldModified(); }
		}
		public virtual string SqlFieldName
		{
			get { return sqlFieldName; }
			set { sqlFieldName = value; RaisePropertiesChanged(nameof(SqlFieldName)); FieldModified(); }
		}
		public virtual string SqlPrecision
		{
			get
			{
				switch (SqlDataType)
				{
					case SqlDataType.Decimal:
						if (sqlPrecision.Contains(','))
						{
							return sqlPrecision;
						}
						// The getter rewrites the stored value without raising any notification,
						// so a Decimal whose precision has no comma, such as "(255)", becomes
						// "(18,2)".
						sqlPrecision = "(18,2)"; return sqlPrecision;
					case SqlDataType.Integer:
					case SqlDataType.DateTime:
					case SqlDataType.Bit:
						return string.Empty;
					default: // NVARCHAR and other text
						// A value left over from Decimal, such as "(18,2)", turns into "(255)"
						// once the type is switched to text.
						if (sqlPrecision.Contains(',') || string.IsNullOrEmpty(sqlPrecision))
						{ // I use integers for the string lengths. If there is a comma it is something else
							// if empty modify the precision to (255)
							sqlPrecision = "(255)"; return sqlPrecision;
						}
						return sqlPrecision;
				}
			}
			set { sqlPrecision = value; RaisePropertiesChanged(nameof(SqlPrecision)); FieldModified(); }
		}
		/// <summary>
		/// False for exactly the types whose SqlPrecision is empty.
		/// </summary>
		public bool SqlPrecisionCanEdit
		{
			get
			{
				switch (SqlDataType)
				{
					case SqlDataType.Integer:
					case SqlDataType.DateTime:
					case SqlDataType.Bit:
						return false;
					default:
						return true;
				}
			}
		}
		/// <summary>
		/// Factory method responsible for creating new instances of the 'ExcelToSqlMappingViewModel' type.
		/// </summary>
		public static ExcelToSqlMappingViewModel Create(int columnIndex, string rawHeaderText, string excelColumnType)
		{
			return ViewModelSource.Create(() => new ExcelToSqlMappingViewModel(columnIndex, rawHeaderText, excelColumnType));
		}
		/// <summary>
		/// Call this after the initial values are set. It fires the event once right away, so
		/// listeners see the starting state.
		/// </summary>
		public void SetModelLoadingCompleted()
		{
			modelLoadingCompleted = true;
			FieldModified();
		}
		private void FieldModified()
		{
			if (modelLoadingCompleted)
			{
				OnSqlCreateFieldModified?.Invoke(this, ColumnIndex);
			}
		}
		private bool allowNull;
		private bool ignoreField;
		private bool keyField;
		private int maxStringLength;
		private bool modelLoadingCompleted;
		private SqlDataType sqlDataType;
		private string sqlFieldName = string.Empty;
		private string sqlPrecision = string.Empty;
	}
	/// <summary>
	/// Plain property bag for Json.NET to serialize in place of the view model.
	/// </summary>
	public class ExcelToSqlMappingViewModelPOCO
	{
		/// <summary>
		/// Returns the POCO as a POCO viewmodel
		/// </summary>
		[JsonIgnore]
		public ExcelToSqlMappingViewModel AsSpreadsheetStatistic
		{
			get
			{
				// RawHeaderText receives SqlFieldName here. SetModelLoadingCompleted is never
				// called on this instance, so the setters below raise no OnSqlCreateFieldModified.
				var result = ExcelToSqlMappingViewModel.Create(ColumnIndex, SqlFieldName, ExcelColumnType);
				result.AllowNull = AllowNull;
				result.IgnoreField = IgnoreField;
				result.KeyField = KeyField;
				result.PostImportSql = PostImportSql;
				result.SqlDataType = SqlDataType;
				result.SqlFieldName = SqlFieldName;
				result.SqlPrecision = SqlPrecision;
				return result;
			}
		}
		public bool AllowNull { get; set; }
		public int ColumnIndex { get; set; }
		public string ExcelColumnType { get; set; } = string.Empty;
		public bool IgnoreField { get; set; }
		public bool KeyField { get; set; }
		public string PostImportSql { get; set; } = string.Empty;
		public SqlDataType SqlDataType { get; set; }
		public string SqlFieldName { get; set; } = string.Empty;
		public string SqlPrecision { get; set; } = string.Empty;
	}
}
