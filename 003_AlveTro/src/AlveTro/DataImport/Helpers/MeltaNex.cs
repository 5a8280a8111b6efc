/*
 * Builds T-SQL script text for SQL Server and returns it as strings for a caller to execute. One
 * group of methods maps CLR types to column types, deletes store rows, widens a column, updates
 * price variances, and counts the rows of a table that may not exist. The change-summary queries
 * share one column-list fragment from ChangeSummaryMetricsSQL, which is fed twelve monthly unit
 * expressions from MonthlyUnitColumns. Parameters such as @StoreNumber and @GroupName are left in
 * the text for the caller to bind. The mailbox scripts wrap each CREATE in an existence check, and
 * some declare foreign keys, so the tables they reference must be created first.
 */
using AlveTro.Common.Constants;
using System;
using System.Linq;
using System.Text;

namespace AlveTro.DataImport.Helpers
{
    public static partial class MeltaNex
    {
        /// <summary>
        /// Chooses the column type by the CLR type's simple Name, so the namespace is ignored. A
        /// Nullable&lt;int&gt; (whose Name is "Nullable`1") and any unlisted type fall to the
        /// default [nvarchar](MAX). Unsigned types move up one size so their whole range fits a
        /// signed SQL type: UInt16 (up to 65535) becomes [int], UInt32 becomes [bigint], and
        /// UInt64, whose maximum has 20 digits, becomes [decimal](20, 0). A null FieldType throws
        /// NullReferenceException when Name is read.
        /// </summary>
        private static String SQLTypeAsString(Type FieldType)
        {
            switch (FieldType.Name)
            {
                case "Boolean":
                    return "[bit]";
                case "Char":
                    return "[char]";
                case "SByte":
                    return "[tinyint]";
                case "Int16":
                    return "[smallint]";
                case "Int32":
                    return "[int]";
                case "Int64":
                    return "[bigint]";
                case "Byte":
                    return "[tinyint]";
                case "UInt16":
                    return "[int]";
                case "UInt32":
                    return "[bigint]";
                case "UInt64":
                    return "[decimal](20, 0)";
                case "Single":
                    return "[float]";
                case "Double":
                    return "[float]";
                case "Decimal":
                    return "[decimal]";
                case "DateTime":
                    return "[datetime]";
                case "Guid":
                    return "[uniqueidentifier]";
                case "Object":
                    return "[variant]";
                case "String":
                    // String maps to [nvarchar] with no length given, unlike the default branch,
                    // which spells out (MAX).
                    return "[nvarchar]";
                default:
                    return "[nvarchar](MAX)";
            }
        }

        #region Sybefen

        public static string SybefenMainTableFromStoreSQL()
        {
            StringBuilder sb = new StringBuilder();
            try
            {
                sb.AppendLine("DELETE FROM [dbo].[Store] WHERE StoreNumber = @StoreNumber ");
            }
            catch (Exception)
            {
                throw;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Widens one column to NVARCHAR(MAX) and keeps it nullable. Both names go inside square
        /// brackets exactly as given, so pass a bare table name: a value like dbo.X would be read
        /// as one identifier.
        /// </summary>
        public static string AlterTableTextColumnToNVarcharMaxSQL(string tablename, string columnname)
        {
            return $"ALTER TABLE [{tablename}] ALTER COLUMN [{columnname}] NVARCHAR(MAX) null";
        }

        /// <summary>
        /// Fills the nine ...Var columns of the table named mainTable, each from
        /// dbo.CalculatePercentVariance with a price column first and FuturePrice second. Only rows
        /// with a nonzero FuturePrice and StoreNumber '100' change. The store is fixed in the text,
        /// so the method takes no arguments and every call returns the same statement.
        /// </summary>
        public static string CalculateVariancesForStoreSkusWithFuturePrice()
        {
            string SQL = @"
UPDATE mainTable
SET
    FPSybefenRetailVar = dbo.CalculatePercentVariance(Retail, FuturePrice),
    FPL1Var = dbo.CalculatePercentVariance(Level1, FuturePrice),
    FPL2Var = dbo.CalculatePercentVariance(Level2, FuturePrice),
    CPFPVar = dbo.CalculatePercentVariance(CurrentPrice, FuturePrice),
    C1FPVar = dbo.CalculatePercentVariance(Comp1, FuturePrice),
    C2FPVar = dbo.CalculatePercentVariance(Comp2, FuturePrice),
    C3FPVar = dbo.CalculatePercentVariance(Comp3, FuturePrice),
    C4FPVar = dbo.CalculatePercentVariance(Comp4, FuturePrice),
    C5FPVar = dbo.CalculatePercentVariance(Comp5, FuturePrice)
WHERE 
    FuturePrice <> 0 
    AND StoreNumber = '100';
";
            return SQL;
        }

        /// <summary>
        /// Expands a format template into exactly twelve column expressions, numbered from
        /// firstMonth. For example, "History{0}" with firstMonth 1 yields History1 through
        /// History12, and "c.[in_sales_units_per_{0}]" with firstMonth 2 yields per_2 through
        /// per_13. The template must contain {0}: without it, all twelve entries equal the
        /// template, and stray braces make string.Format throw FormatException.
        /// </summary>
        public static string[] MonthlyUnitColumns(string columnTemplate, int firstMonth = 1)
        {
            var result = new string[12];
            for (int i = 0; i < 12; i++)
            {
                result[i] = string.Format(columnTemplate, firstMonth + i);
            }
            return result;
        }

        /// <summary>
        /// Builds the SELECT column list shared by the change-summary queries. Every argument is
        /// pasted in as raw SQL, so each must be a valid expression under the aliases of the query
        /// that embeds it. Decreases and Increases count rows where the future value is below or
        /// above the baseline, so rows with equal values count in neither. AvgChg averages the
        /// change.
        /// </summary>
        public static string ChangeSummaryMetricsSQL(
            string baselineExpr, string futureExpr,
            string[] monthlyUnitExprs, string onHandExpr)
        {
            if (monthlyUnitExprs == null || monthlyUnitExprs.Length != 12)
            {
                throw new ArgumentException(
                    "Exactly 12 monthly unit expressions are required, ordered H1 (most recent) through H12.",
                    nameof(monthlyUnitExprs));
            }

            // The parentheses keep the difference whole when it is multiplied below. With baseline
            // 10 and future 12, the delta is 2: a row selling 5 units in the first month adds 2 *
            // 5 = 10 to H1, and 30 units on hand add 60 to InvValue.
            string delta = $"({futureExpr} - {baselineExpr})";

            var list = new StringBuilder();
            list.AppendLine($" SUM(CASE WHEN {futureExpr} < {baselineExpr} THEN 1 ELSE 0 END) as Decreases,");
            list.AppendLine($" SUM(CASE WHEN {futureExpr} > {baselineExpr} THEN 1 ELSE 0 END) as Increases,");
            list.AppendLine($" AVG({delta}) as AvgChg,");
            // Array entry i - 1 becomes column H{i}, so the array order sets the month order: the
            // first expression is reported as H1.
            for (int i = 1; i <= 12; i++)
            {
                list.AppendLine($" SUM({delta} * {monthlyUnitExprs[i - 1]}) as H{i},");
            }
            // This last column has no trailing comma, so the embedding query can put FROM straight
            // after the fragment.
            list.Append($" SUM({onHandExpr} * {delta}) as InvValue");
            return list.ToString();
        }

        public static string ChangeSummarySelectMySqlSingleCompassINTableExpandedSQL(string mainTableName,
            string whereSQL, bool singleTable = false)
        {
            // CurrentPrice is the baseline and FuturePrice the new value. The Compass sales
            // columns per_2 through per_13 fill H1 through H12, so per_2 is reported as H1.
            var changeSummaryMetrics = ChangeSummaryMetricsSQL(
                "mm.[CurrentPrice]",
                "mm.[FuturePrice]",
                MonthlyUnitColumns("c.[in_sales_units_per_{0}]", firstMonth: 2),
                "c.[in_quantity_on_hand]");

            // Rows with FuturePrice 0 are always excluded. A caller's clause is wrapped in
            // parentheses so that an OR inside it cannot bypass that test; for example, "A OR B"
            // becomes "(A OR B) AND [FuturePrice] <> 0".
            var filterWhere = string.IsNullOrEmpty(whereSQL)
                ? "[FuturePrice] <> 0"
                : "(" + whereSQL + ") AND [FuturePrice] <> 0";

            if (singleTable)
            {
                // For a single shared main table, the SingleMainTablePolicy.GrainScopeSql(true,
                // "") condition and a StoreGroup match on @GroupName are both ANDed onto the
                // filter.
                filterWhere +=
                    " AND " + SingleMainTablePolicy.GrainScopeSql(true, "") + " AND [StoreGroup] = @GroupName";
            }

            // Results are grouped per store and sorted by group, then by keys built from
            // VendorStoreNumber: its leading digits as an int (no leading digit sorts last at
            // 2147483647), then its first letter ('Z' if none), then the digits right after that
            // letter, then the raw text. Appending 'A' before PATINDEX guarantees a non-digit is
            // found: "105" becomes "105A", the first non-digit is at position 4, so the key is
            // 105. "12B" gives 12, and "A7" gives the maximum int, then 'A', then 7.
            return $@"
SELECT mysql.GroupName,
  mysql.VendorStoreNumber as StoreNumber,
{changeSummaryMetrics}
 FROM
  (
   SELECT SKU, CurrentPrice, FuturePrice FROM [{mainTableName}] WHERE {filterWhere}
  )
   mm
 INNER JOIN [Compass_IN] c on c.[in_item_number] = mm.[SKU]
	INNER JOIN (
		SELECT mysql.PosStoreCharOrdinal, sg.GroupName, mysql.VendorStoreNumber
		FROM StoreGroups sg
		INNER JOIN StoreManagerInfo mysql on mysql.StoreGroupID = sg.ID
		WHERE sg.GroupName = @GroupName
	) mysql on mysql.PosStoreCharOrdinal = ASCII(c.[in_store])
 GROUP BY mysql.GroupName, c.[in_store], mysql.VendorStoreNumber
	ORDER BY 
 mysql.GroupName,
 CASE 
  WHEN VendorStoreNumber LIKE '[0-9]%'
  THEN CAST(
   SUBSTRING(VendorStoreNumber, 1, 
    PATINDEX('%[^0-9]%', VendorStoreNumber + 'A') - 1
   ) AS INT
  )
  ELSE 2147483647 -- Maximum value for INT
 END,
 CASE 
  WHEN VendorStoreNumber LIKE '[A-Z]%'
  THEN LEFT(VendorStoreNumber, 1)
  ELSE 'Z'
 END,
 CASE 
  WHEN VendorStoreNumber LIKE '[A-Z][0-9]%'
  THEN CAST(
   SUBSTRING(VendorStoreNumber, 2, 
    PATINDEX('%[^0-9]%', SUBSTRING(VendorStoreNumber, 2, LEN(VendorStoreNumber)) + 'A') - 1
   ) AS INT
  )
  ELSE 0
 END,
 VendorStoreNumber";
        }

        /// <summary>
        /// Per-store summary over one main table using History1..History12 as the monthly units and
        /// OnHand as inventory; unlike the Compass variant, this one applies no FuturePrice filter
        /// and has no GROUP BY: the caller appends its WHERE clause and then GROUP BY StoreNumber.
        /// </summary>
        public static string ChangeSummarySelectSQL(string mainTableName)
        {
            // Uses the table's own History1 through History12 as H1 through H12, in that order,
            // and OnHand as inventory, with unqualified names because only one table is read.
            var changeSummaryMetrics = ChangeSummaryMetricsSQL(
                "CurrentPrice",
                "FuturePrice",
                MonthlyUnitColumns("History{0}", firstMonth: 1),
                "OnHand");

            // The table name is bracketed as given. StoreNumber sits beside the aggregates, so the
            // statement becomes valid only once a GROUP BY StoreNumber follows it.
            string SQL = $@"
 SELECT StoreNumber,
{changeSummaryMetrics}
 FROM  [{mainTableName}]
 ";

            return SQL;
        }

        #endregion Sybefen

        /// <summary>
        /// Returns a batch that yields one scalar: the row count of the named user table, or 0 when
        /// no object of that name with xtype 'U' exists. A missing table and an empty one therefore
        /// read the same. The existence test guards the SELECT, because counting an absent table
        /// would raise an error. The name goes both into a quoted literal and into brackets, and
        /// the sysobjects match ignores the schema.
        /// </summary>
        public static string CountTableRecordsIfExistsSQL(string tableName)
        {
            StringBuilder SQL = new StringBuilder();
            SQL.AppendLine("DECLARE @exists int; ");
            SQL.AppendLine("SET @exists = 0; ");
            SQL.AppendLine($"IF EXISTS(SELECT * FROM sysobjects WHERE name = '{tableName}' and xtype = 'U') ");
            SQL.AppendLine("BEGIN ");
            SQL.AppendLine($"\tSELECT @exists = Count(*) FROM [{tableName}]; ");
            SQL.AppendLine("END ");
            SQL.AppendLine("SELECT @exists ");
            return SQL.ToString();
        }

        #region DRAVEZAMailboxTableSQLs
        /// <summary>
        /// Creates the drop-ship item table only when no user table of that name exists; an
        /// existing table keeps its columns. With dropIfExists, the DropTableIfExistsSQL script for
        /// the same name is placed ahead of the check.
        /// </summary>
        public static string Create_DRAVEZAMailBox_DropShipItemsTable(string tableName = "DRAVEZAMailBox_DropShipItems", bool dropIfExists = false)
        {
            StringBuilder SQL = new StringBuilder();
            if (dropIfExists)
            {
                SQL.AppendLine(DropTableIfExistsSQL(tableName));
            }
            SQL.AppendLine($"IF NOT EXISTS(SELECT * FROM sysobjects WHERE name = '{tableName}' and xtype = 'U') ");
            SQL.AppendLine(" BEGIN ");
            SQL.AppendLine($" CREATE TABLE [dbo].[{tableName}]( ");
            SQL.AppendLine(" \t[ID] [int] IDENTITY(1,1) NOT NULL, ");
            SQL.AppendLine(" \t[MemberNumber] [nvarchar](6) NOT NULL, ");
            SQL.AppendLine(" \t[ItemNumber] [nvarchar](6) NULL, ");
            SQL.AppendLine(" \t[CreateDate] [DateTime], ");
            // Key and default constraint names embed tableName because SQL Server constraint names
            // must be unique within a schema; copies of the table under different names would
            // otherwise collide.
            SQL.AppendLine($"  CONSTRAINT [PK_{tableName}] PRIMARY KEY CLUSTERED ");
            SQL.AppendLine(" ( ");
            SQL.AppendLine(" \t[ID] ASC ");
            SQL.AppendLine(" )WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY] ");
            SQL.AppendLine(" ) ON [PRIMARY] ");
            // The getdate() default fills CreateDate when an insert omits it; the column still
            // accepts an explicit NULL.
            SQL.AppendLine($" ALTER TABLE [dbo].[{tableName}] ADD CONSTRAINT [DF_{tableName}_CreateDate] DEFAULT (getdate()) FOR [CreateDate] ");
            SQL.AppendLine(" END ");
            return SQL.ToString();
        }
        /// <summary>
        /// The foreign key points at DRAVEZAMailBox_ExportBatch by its fixed name, so that table must
        /// exist before this script runs, even when a different tableName is passed.
        /// </summary>
        public static string Create_DRAVEZAMailBox_ExportBatchDetailsTable(string tableName = "DRAVEZAMailBox_ExportBatchDetails", bool dropIfExists = false)
        {
            StringBuilder SQL = new StringBuilder();
            if (dropIfExists)
            {
                SQL.AppendLine(DropTableIfExistsSQL(tableName));
            }
            SQL.AppendLine($"IF NOT EXISTS(SELECT * FROM sysobjects WHERE name = '{tableName}' and xtype = 'U') ");
            SQL.AppendLine(" BEGIN ");
            SQL.AppendLine($" CREATE TABLE [dbo].[{tableName}]( ");
            SQL.AppendLine(" \t[ID] [int] IDENTITY(1,1) NOT NULL, ");
            // The batch key column is NOT NULL, so every detail row must name a batch.
            SQL.AppendLine(" \t[DRAVEZAMailBox_ExportBatch_ID] [int] NOT NULL, ");
            SQL.AppendLine(" \t[ItemNumber] [nvarchar](6) NOT NULL, ");
            SQL.AppendLine(" \t[Description] [nvarchar](100) NOT NULL, ");
            SQL.AppendLine(" \t[CurrentPrice] [decimal](18, 2) NULL, ");
            SQL.AppendLine(" \t[FuturePrice] [decimal](18, 2) NULL, ");
            SQL.AppendLine($"  CONSTRAINT [PK_{tableName}] PRIMARY KEY CLUSTERED ");
            SQL.AppendLine(" ( ");
            SQL.AppendLine(" \t[ID] ASC ");
            SQL.AppendLine(" )WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY] ");
            SQL.AppendLine(" ) ON [PRIMARY] ");
            SQL.AppendLine("  ");
            // The constraint gets no explicit name, so SQL Server generates one. WITH CHECK
            // validates existing rows, and there are none here because the table was just created.
            SQL.AppendLine($" ALTER TABLE [dbo].[{tableName}] WITH CHECK ADD FOREIGN KEY([DRAVEZAMailBox_ExportBatch_ID]) ");
            SQL.AppendLine(" REFERENCES [dbo].[DRAVEZAMailBox_ExportBatch] ([ID]) ");
            SQL.AppendLine(" END ");
            return SQL.ToString();
        }
        /// <summary>
        /// When the table already exists, the ELSE branch adds StoreNumber if it is missing. That
        /// ALTER names DRAVEZAMailBox_ExportBatch directly, while the column check uses tableName.
        /// </summary>
        public static string Create_DRAVEZAMailbox_ExportBatchTable(string tableName = "DRAVEZAMailBox_ExportBatch", bool dropIfExists = false)
        {
            StringBuilder SQL = new StringBuilder();
            if (dropIfExists)
            {
                SQL.AppendLine(DropTableIfExistsSQL(tableName));
            }
            // Both defaults are added after CREATE TABLE within the same block: CreateDate takes
            // getdate() and BatchStatus takes 0. Among the NOT NULL columns, an insert therefore
            // needs to supply only MemberNumber.
            SQL.AppendLine($@"IF NOT EXISTS(SELECT * FROM sysobjects WHERE name = '{tableName}' and xtype = 'U')
 BEGIN
 CREATE TABLE [dbo].[{tableName}](
 	[ID] [int] IDENTITY(1,1) NOT NULL,
 	[MemberNumber] [nvarchar](6) NOT NULL,
 	[Description] [nvarchar](255) NULL,
 	[CreateDate] [datetime] NOT NULL,
 	[BatchStatus] [int] NOT NULL,
 	[UploadToMailboxDate] [datetime] NULL,
 	[PrintDate] [datetime] NULL,
 	[StoreNumber] [nvarchar](10) NULL,
  CONSTRAINT [PK_{tableName}] PRIMARY KEY CLUSTERED 
 (
 	[ID] ASC
 )WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]
 ) ON [PRIMARY]
 
 ALTER TABLE [dbo].[{tableName}] ADD CONSTRAINT [DF_{tableName}_CreateDate] DEFAULT (getdate()) FOR [CreateDate]
 
 ALTER TABLE [dbo].[{tableName}] ADD CONSTRAINT [DF_{tableName}_BatchStatus] DEFAULT ((0)) FOR [BatchStatus]
 END
ELSE
BEGIN
 IF NOT EXISTS (SELECT * FROM sys.columns WHERE object_id = OBJECT_ID(N'{tableName}') AND name = 'StoreNumber')
 ALTER TABLE DRAVEZAMailBox_ExportBatch ADD StoreNumber NVARCHAR(10) NULL
END
");
            return SQL.ToString();
        }
        /// <summary>
        /// Takes no name or drop option, and checks sys.tables within the dbo schema rather than
        /// sysobjects. CreateDate is NOT NULL with no default, so every insert must supply it,
        /// while SubmitDate may stay NULL.
        /// </summary>
        public static string Create_DRAVEZAMailbox_DeletedItems()
        {
            return @"IF NOT EXISTS (SELECT * FROM sys.tables WHERE name = 'DRAVEZAMailBox_DeletedItems' AND schema_id = SCHEMA_ID('dbo'))
BEGIN
 CREATE TABLE DRAVEZAMailBox_DeletedItems (
  ID INT PRIMARY KEY IDENTITY(1,1),
  MemberNumber NVARCHAR(MAX),
  ItemNumber NVARCHAR(MAX),
  CreateDate DATETIME NOT NULL,
  SubmitDate DATETIME NULL
 )
END";
        }
        /// <summary>
        /// Unlike the other mailbox tables, this one has no identity column and no primary key, so
        /// duplicate rows are accepted and BatchId is not tied to any batch table by a key. Deleted
        /// is a NOT NULL int without a default, so every insert must give it.
        /// </summary>
        public static string Create_DRAVEZAMailbox_ExportTable(string tableName = "DRAVEZAMailBox_Export", bool dropIfExists = false)
        {
            StringBuilder SQL = new StringBuilder();
            if (dropIfExists)
            {
                SQL.AppendLine(DropTableIfExistsSQL(tableName));
            }
            SQL.AppendLine($"IF NOT EXISTS(SELECT * FROM sysobjects WHERE name = '{tableName}' and xtype = 'U') ");
            SQL.AppendLine(" BEGIN ");
            SQL.AppendLine($" CREATE TABLE [dbo].[{tableName}]( ");
            SQL.AppendLine(" \t[BatchId] [int] NOT NULL, ");
            SQL.AppendLine(" \t[MemberNumber] [nvarchar](10) NOT NULL, ");
            SQL.AppendLine(" \t[ItemNumber] [nvarchar](25) NOT NULL, ");
            SQL.AppendLine(" \t[FuturePrice] [decimal](18, 2) NOT NULL, ");
            SQL.AppendLine(" \t[CurrentPrice] [decimal](18, 2) NULL, ");
            SQL.AppendLine(" \t[PersonalSKU] [nvarchar](50) NULL, ");
            SQL.AppendLine(" \t[Location] [nvarchar](50) NULL, ");
            SQL.AppendLine(" \t[Deleted] [int] NOT NULL, ");
            SQL.AppendLine(" \t[Comment] [nvarchar](100) NULL ");
            SQL.AppendLine(" ) ON [PRIMARY] ");
            SQL.AppendLine(" END ");
            return SQL.ToString();
        }

        /// <summary>
        /// File Process Table
        /// </summary>
        public static string Create_DRAVEZAMailBox_Files()
        {
            // Drops DRAVEZAMailBox_FilesProcessed on every call, then creates DRAVEZAMailboxItems only if
            // that table does not exist yet.
            StringBuilder SQL = new StringBuilder();
            SQL.AppendLine(DropTableIfExistsSQL("DRAVEZAMailBox_FilesProcessed"));
            // Every column except the identity key and MemberNumber allows NULL. A row can
            // therefore be inserted with only a member number, and the remote-file, local-file and
            // processing columns filled in later; LocalFileHash holds at most 32 bytes.
            SQL.AppendLine(@"IF NOT EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'DRAVEZAMailboxItems') AND type in (N'U'))
BEGIN
	CREATE TABLE DRAVEZAMailboxItems (
		DRAVEZAMailboxItemId INT IDENTITY(1,1) PRIMARY KEY,
		MemberNumber NVARCHAR(10) NOT NULL,
		MailboxName NVARCHAR(50) NULL,
		FTPFileName NVARCHAR(255) NULL,
		FTPFileDate DATETIME NULL,
		FTPFileSize BIGINT NULL,
		FTPDiscoverDate DATETIME NULL,
		FTPDownloadDate DATETIME NULL,
		LocalFileHash VARBINARY(32) NULL,
		LocalFileName NVARCHAR(255) NULL,
		LocalFileSize BIGINT NULL,
		LocalFileDate DATETIME NULL,
		MMProcessDate DATETIME NULL
 );
END;");
            return SQL.ToString();
        }
        /// <summary>
        /// The foreign key references DRAVEZAMailBox_Reports, so that table must exist before this
        /// script runs.
        /// </summary>
        public static string Create_DRAVEZAMailbox_IMCTable(string tableName = "DRAVEZAMailBox_IMC", bool dropIfExists = false)
        {
            StringBuilder SQL = new StringBuilder();
            if (dropIfExists)
            {
                SQL.AppendLine(DropTableIfExistsSQL(tableName));
            }
            SQL.AppendLine($"IF NOT EXISTS(SELECT * FROM sysobjects WHERE name = '{tableName}' and xtype = 'U') ");
            SQL.AppendLine(" BEGIN ");
            SQL.AppendLine($" CREATE TABLE [dbo].[{tableName}]( ");
            SQL.AppendLine(" \t[ID] [int] IDENTITY(1,1) NOT NULL, ");
            // The foreign key is declared inline without a name, and the column allows NULL, so an
            // IMC row need not belong to any report.
            SQL.AppendLine(" \t[DRAVEZAMailBox_ReportsID] int FOREIGN KEY REFERENCES DRAVEZAMailBox_Reports(ID) NULL, ");
            SQL.AppendLine(" \t[MemberNumber] [nvarchar](6) NOT NULL, ");
            SQL.AppendLine("  [ItemNumber] [nvarchar](6) NULL, ");
            SQL.AppendLine("  [Vendor] [nvarchar](6) NULL, ");
            SQL.AppendLine("  [Dept] [nvarchar](2) NULL, ");
            // MemberRetail, MemberMargin and OP1 through OQ2 are NOT NULL with no defaults, so
            // every insert must give all six.
            SQL.AppendLine("  [MemberRetail] [decimal](18, 2) NOT NULL, ");
            SQL.AppendLine("  [MemberMargin] [decimal](18, 2) NOT NULL, ");
            SQL.AppendLine("  [PersonalSKU] [nvarchar](9) NULL, ");
            SQL.AppendLine("  [AuxFlag] [nvarchar](1) NULL, ");
            SQL.AppendLine("  [AuxFlag2] [nvarchar](1) NULL, ");
            SQL.AppendLine("  [OP1] [decimal](18, 2) NOT NULL, ");
            SQL.AppendLine("  [OQ1] [decimal](18, 2) NOT NULL, ");
            SQL.AppendLine("  [OP2] [decimal](18, 2) NOT NULL, ");
            SQL.AppendLine("  [OQ2] [decimal](18, 2) NOT NULL, ");
            SQL.AppendLine($"  CONSTRAINT [PK_{tableName}] PRIMARY KEY CLUSTERED ");
            SQL.AppendLine(" ( ");
            SQL.AppendLine(" \t[ID] ASC ");
            SQL.AppendLine(" )WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY] ");
            SQL.AppendLine(" ) ON [PRIMARY] ");
            SQL.AppendLine(" END ");
            return SQL.ToString();
        }
        /// <summary>
        /// Creates an order header table and its _Detail table together, both named from
        /// baseTableName. Only the header's existence is checked, so the detail table is created
        /// only in the same run as the header. There is no drop option.
        /// </summary>
        public static string Create_DRAVEZAMailbox_ORDCNFMTables(string baseTableName = "DRAVEZAMailBox_ORDCNFM")
        {
            StringBuilder SQL = new StringBuilder();
            SQL.AppendLine($"IF NOT EXISTS(SELECT * FROM sysobjects WHERE name = '{baseTableName}' and xtype = 'U') ");
            SQL.AppendLine(" BEGIN ");
            SQL.AppendLine($"CREATE TABLE [dbo].[{baseTableName}]( ");
            SQL.AppendLine("  [OrderID] [int] IDENTITY(1,1) NOT NULL, ");
            SQL.AppendLine("  [OrderDate] [datetime] NULL, ");
            SQL.AppendLine("  [BillingInvoiceNumber] [nvarchar](7) NULL, ");
            SQL.AppendLine("  [TotalAmount] [decimal](18, 2) NULL, ");
            SQL.AppendLine($"  CONSTRAINT [PK_{baseTableName}] PRIMARY KEY CLUSTERED ");
            SQL.AppendLine("  ( ");
            SQL.AppendLine("\t  [OrderID] ASC ");
            SQL.AppendLine("  ) WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY] ");
            SQL.AppendLine(") ON [PRIMARY] ");
            // The detail table is created after the header because its OrderID foreign key
            // references the header's OrderID; the ALTER would fail if the header did not exist
            // yet. The key name ends in _To_ORDCNFM whatever base name is passed. Quantities such
            // as QuantityShipped and AuxQty are stored as text.
            SQL.AppendLine($@"CREATE TABLE [dbo].[{baseTableName}_Detail](
	 [ID] [int] IDENTITY(1,1) NOT NULL,
	 [OrderID] INT NOT NULL,
	 [RecordType] [nvarchar](3) NULL,
  [MemberNumber] [nvarchar](6) NULL,
  [BillingInvoiceNumber] [nvarchar](7) NULL,
  [ARInvoiceDate] [datetime] NULL,
  [ItemNumber] [nvarchar](6) NULL,
  [QuantityShipped] [nvarchar](5) NULL,
  [UnitShipped] [nvarchar](2) NULL,
  [ItemSubstituted] [nvarchar](6) NULL,
  [SuggestedRetail] [decimal](18, 2) NULL,
  [MemberRetail] [decimal](18, 2) NULL,
  [SuggestedAuxRetail] [decimal](18, 2) NULL,
  [AuxQty] [nvarchar](5) NULL,
  [AuxUnit] [nvarchar](2) NULL,
  [MarginCode] [nvarchar](2) NULL,
  [ItemMemberCost] [decimal](18, 2) NULL,
  [ClassCode] [nvarchar](4) NULL,
  [GridNumber] [nvarchar](6) NULL,
  [PromotionalCode] [nvarchar](4) NULL,
  [DayCode] [int] NULL,
  [StatusCode] [nvarchar](1) NULL,
  [PONUMBER] [nvarchar](10) NULL,
  [SubstitutionInformation] [nvarchar](1) NULL,
  [ShippedProductCode_GTIN] [nvarchar](14) NULL,
  [OrderedProductCode_GTIN] [nvarchar](14) NULL,
  [ProductOrderSwitch] [nvarchar](1) NULL,
  [CountryOfOrigin] [nvarchar](3) NULL,
  [MbrPersonalSKU] [nvarchar](9) NULL,
  [InvoicePage] [nvarchar](3) NULL,
  [InvoiceLine] [nvarchar](3) NULL,
  [ToteNumber] [nvarchar](5) NULL,
  [OrderType] [nvarchar](1) NULL,
  [PickType] [nvarchar](1) NULL,
  [SmallParcelTracking] [nvarchar](30) NULL,
  [FreightBilling] [decimal](18, 2) NULL,
  [CustomerPO] [nvarchar](10) NULL,
  [EstimatedInStockDate] [datetime] NULL,


 CONSTRAINT [PK_{baseTableName}_Detail] PRIMARY KEY CLUSTERED 
(
	[ID] ASC
)WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON, OPTIMIZE_FOR_SEQUENTIAL_KEY = OFF) ON [PRIMARY]
) ON [PRIMARY]

ALTER TABLE [dbo].[{baseTableName}_Detail]
ADD CONSTRAINT [FK_{baseTableName}_Detail_To_ORDCNFM]
FOREIGN KEY ([OrderID]) REFERENCES [dbo].[{baseTableName}] ([OrderID]);

");
            // Closes the BEGIN opened by the existence check, so both CREATE statements and the
            // foreign key sit inside one conditional block.
            SQL.AppendLine(" END ");

            return SQL.ToString();
        }
        /// <summary>
        /// The existence check uses tableName, while the CREATE statement and the key name always
        /// use DRAVEZAMailBox_POSLoad.
        /// </summary>
        public static string Create_DRAVEZAMailbox_POSLoadTable(string tableName = "DRAVEZAMailBox_POSLoad")
        {
            StringBuilder SQL = new StringBuilder();
            // There is no drop option here, so this script never replaces an existing table or
            // adds columns to it.
            SQL.AppendLine($"IF NOT EXISTS(SELECT * FROM sysobjects WHERE name = '{tableName}' and xtype = 'U') ");
            SQL.AppendLine(" BEGIN ");
            SQL.AppendLine("CREATE TABLE [dbo].[DRAVEZAMailBox_POSLoad]( ");
            SQL.AppendLine("  [ID] [int] IDENTITY(1,1) NOT NULL, ");
            SQL.AppendLine("  [RecordID] [nvarchar](3) NULL, ");
            SQL.AppendLine("  [MemberNumber] [nvarchar](6) NULL, ");
            SQL.AppendLine("  [RSCNumber] [nvarchar](3) NULL, ");
            SQL.AppendLine("  [SKU] [nvarchar](6) NULL, ");
            SQL.AppendLine("  [ProductCode] [nvarchar](14) NULL, ");
            SQL.AppendLine("  [ManufacturerPartNumber] [nvarchar](24) NULL, ");
            SQL.AppendLine("  [Timestamp] [datetime] NULL, ");
            SQL.AppendLine("  [LoadDate] [datetime] NULL, ");
            SQL.AppendLine("  [Description] [nvarchar](30) NULL, ");
            SQL.AppendLine("  [VendorNumber] [nvarchar](4) NULL, ");
            SQL.AppendLine("  [VendorName] [nvarchar](20) NULL, ");
            SQL.AppendLine("  [Department] [nvarchar](2) NULL, ");
            SQL.AppendLine("  [FineLineClassCode] [nvarchar](4) NULL, ");
            SQL.AppendLine("  [CatalogPageNumber] [nvarchar](6) NULL, ");
            SQL.AppendLine("  [Mult3] [int] NULL, ");
            SQL.AppendLine("  [Mult2] [int] NULL, ");
            SQL.AppendLine("  [Mult1] [int] NULL, ");
            SQL.AppendLine("  [CaseMultCode] [nvarchar](1) NULL, ");
            SQL.AppendLine("  [MemberCostOption] [nvarchar](1) NULL, ");
            // Cost, retail and margin columns are decimal(18, 2), so SQL Server rounds stored
            // values to two decimal places.
            SQL.AppendLine("  [Classic3Cost] [decimal](18, 2) NULL, ");
            SQL.AppendLine("  [Classic2Cost] [decimal](18, 2) NULL, ");
            SQL.AppendLine("  [Classic1Cost] [decimal](18, 2) NULL, ");
            SQL.AppendLine("  [Vision3Cost] [decimal](18, 2) NULL, ");
            SQL.AppendLine("  [Vision2Cost] [decimal](18, 2) NULL, ");
            SQL.AppendLine("  [Vision1Cost] [decimal](18, 2) NULL, ");
            SQL.AppendLine("  [DropShipCost] [decimal](18, 2) NULL, ");
            SQL.AppendLine("  [SuggestedRetail] [decimal](18, 2) NULL, ");
            SQL.AppendLine("  [Unit] [nvarchar](2) NULL, ");
            SQL.AppendLine("  [AuxUnit] [nvarchar](2) NULL, ");
            SQL.AppendLine("  [AuxQuantity] [int] NULL, ");
            SQL.AppendLine("  [SuggestedAuxRetail] [decimal](18, 2) NULL, ");
            SQL.AppendLine("  [GrossMargin] [decimal](18, 2) NULL, ");
            SQL.AppendLine("  [SuggestedAuxMargin] [decimal](18, 2) NULL, ");
            SQL.AppendLine("  [SuggestedClassicMargin] [decimal](18, 2) NULL, ");
            SQL.AppendLine("  [SuggestedVisionMargin] [decimal](18, 2) NULL, ");
            SQL.AppendLine("  [UnitCube] [decimal](18, 2) NULL, ");
            SQL.AppendLine("  [UnitWeight] [decimal](18, 2) NULL, ");
            SQL.AppendLine("  [SubstituteItem] [nvarchar](6) NULL, ");
            SQL.AppendLine("  [SubstituteItem2] [nvarchar](6) NULL, ");
            SQL.AppendLine("  [ItemTypeSwitch] [nvarchar](1) NULL, ");
            SQL.AppendLine("  [NewItemIndicator] [nvarchar](1) NULL, ");
            SQL.AppendLine("  [StatusCode] [nvarchar](1) NULL, ");
            SQL.AppendLine("  [PromoStatusCode] [nvarchar](1) NULL, ");
            SQL.AppendLine("  [ProductCodeIndicator] [nvarchar](1) NULL, ");
            SQL.AppendLine("  [CountryOfOrigin] [nvarchar](3) NULL, ");
            SQL.AppendLine("  [ReturnGoodsCode] [nvarchar](1) NULL, ");
            SQL.AppendLine("  [UPSSwitch] [nvarchar](1) NULL, ");
            SQL.AppendLine("  [CentralStockSwitch] [nvarchar](1) NULL, ");
            SQL.AppendLine("  [CSPrimaryRSC] [nvarchar](2) NULL, ");
            SQL.AppendLine("  [CSSecondaryRSC] [nvarchar](2) NULL, ");
            SQL.AppendLine("  [ExceptionQuantity] [int] NULL, ");
            SQL.AppendLine("  [MaximumQuantity] [int] NULL, ");
            SQL.AppendLine("  [MaxQuantitySwitch] [nvarchar](1) NULL, ");
            SQL.AppendLine("  [PrivateLabel] [nvarchar](1) NULL, ");
            SQL.AppendLine("  [PrivateLabelDescription] [nvarchar](25) NULL, ");
            SQL.AppendLine("  [PriceCode] [nvarchar](1) NULL, ");
            SQL.AppendLine("  [ProductClassificationDepartment] [nvarchar](4) NULL, ");
            SQL.AppendLine("  [ProductGroup] [nvarchar](4) NULL, ");
            SQL.AppendLine(" CONSTRAINT [PK_DRAVEZAMailBox_POSLoad] PRIMARY KEY CLUSTERED ");
            SQL.AppendLine("( ");
            SQL.AppendLine("\t[ID] ASC ");
            SQL.AppendLine(")WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON, OPTIMIZE_FOR_SEQUENTIAL_KEY = OFF) ON [PRIMARY] ");
            SQL.AppendLine(") ON [PRIMARY] ");
            SQL.AppendLine(" END ");
            return SQL.ToString();
        }
        #endregion
    }
}
