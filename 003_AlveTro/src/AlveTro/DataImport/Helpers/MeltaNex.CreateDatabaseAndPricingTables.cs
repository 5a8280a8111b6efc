/*
 * These methods build SQL Server T-SQL scripts as strings and return them without running them, so
 * the caller must execute each one on an open connection. Most wrap their CREATE in an existence
 * check, so running them again leaves an existing object alone. The two competitor-table methods
 * instead rely on an optional drop being prepended. CreateSelectionListForField reads from and
 * writes to SelectionLists, so CreateSelectionListTableIfNotExist has to run first. Table, field,
 * index and database names are pasted straight into the SQL text, so callers pass bare names with
 * no brackets or quotes.
 */
using System.IO;
using System.Text;

namespace AlveTro.DataImport.Helpers;

public static partial class MeltaNex
{
	/// <summary>
	/// Returns an IF OBJECT_ID check followed by a single CREATE TABLE with no BEGIN/END, which
	/// works because the IF governs just that one statement. The check names the table with its dbo
	/// schema, unlike the sysobjects checks elsewhere that match by name alone.
	/// </summary>
	public static string CreateMMVendorDataTable()
	{
		var sb = new StringBuilder();
		sb.AppendLine("IF OBJECT_ID(N'dbo.MMVendorData') IS NULL ");
		sb.AppendLine(" CREATE TABLE [dbo].[MMVendorData]( ");
		sb.AppendLine(" 	[Vendor] [int] NOT NULL, ");
		sb.AppendLine(" 	[RSC] [nvarchar](3) NOT NULL, ");
		sb.AppendLine(" 	[SKU] [nvarchar](25) NOT NULL, ");
		sb.AppendLine(" 	[Description] [nvarchar](85) NULL, ");
		sb.AppendLine(" 	[Retail] [money] NULL, ");
		sb.AppendLine(" 	[Level1] [money] NULL, ");
		sb.AppendLine(" 	[Level2] [money] NULL, ");
		sb.AppendLine(" 	[Level3] [money] NULL, ");
		sb.AppendLine(" 	[Level4] [money] NULL, ");
		sb.AppendLine(" 	[Level5] [money] NULL, ");
		sb.AppendLine(" 	[VendorNumber] [nvarchar](10) NULL, ");
		sb.AppendLine(" 	[VendorName] [nvarchar](60) NULL, ");
		sb.AppendLine(" 		[Dept] [nvarchar](10) NULL, ");
		sb.AppendLine(" 		[Class] [nvarchar](10) NULL, ");
		sb.AppendLine(" 		[ProductGroup] [nvarchar](5) NULL, ");
		sb.AppendLine(" 		[DOM] [float] NULL, ");
		sb.AppendLine(" 		[RU] [int] NULL, ");
		sb.AppendLine(" 		[RDOM] [float] NULL, ");
		sb.AppendLine(" 		[Cost] [float] NULL, ");
		sb.AppendLine(" 		[PrivateLabel] [nvarchar](1) NULL, ");
		sb.AppendLine(" 		[PricingStrategy] [nvarchar](5) NULL, ");
		sb.AppendLine(" 		[VelocityCode] [nvarchar](2) NULL, ");
		sb.AppendLine(" 		[MfgNumber] [nvarchar](35) NULL, ");
		sb.AppendLine(" 		[Sybefen_MSUChangeDate] [date] NULL, ");
		sb.AppendLine(" 		[Sybefen_MSURetail] [money] NULL, ");
		sb.AppendLine(" 		[Sybefen_MSURetailPrior] [money] NULL, ");
		sb.AppendLine(" 		[Sybefen_SybefenRetailNew] [money] NULL, ");
		sb.AppendLine(" 		[Sybefen_KVISku] [bit] NULL, ");
		sb.AppendLine(" 		[Sybefen_KVCSku] [bit] NULL, ");
		sb.AppendLine(" 		[Sybefen_Conv] [nvarchar](8) NULL, ");
		sb.AppendLine(" 		[Sybefen_Nbr] [nvarchar](8) NULL, ");
		sb.AppendLine(" 		[Sybefen_Sup] [nvarchar](8) NULL, ");
		sb.AppendLine(" 		[Sybefen_Ult] [nvarchar](8) NULL, ");
		sb.AppendLine(" 		[DRAVEZA_Classic3Cost] [money] NULL, ");
		sb.AppendLine(" 		[DRAVEZA_Vision1Cost] [money] NULL, ");
		sb.AppendLine(" 		[DRAVEZA_PAR1Cost] [money] NULL, ");
		sb.AppendLine(" 		[DRAVEZA_SuggestedRetail] [money] NULL, ");
		sb.AppendLine(" 		[DRAVEZA_SuggClassicMargin] [decimal](3, 1) NULL, ");
		sb.AppendLine(" 		[DRAVEZA_SuggVisionMargin] [decimal](3, 1) NULL, ");
		sb.AppendLine(" 		[DRAVEZA_SuggPARMargin] [decimal](3, 1) NULL, ");
		sb.AppendLine(" 		[DRAVEZA_SubstituteItem] [nvarchar](6) NULL, ");
		sb.AppendLine(" 		[DRAVEZA_SubstituteItem2] [nvarchar](6) NULL, ");
		sb.AppendLine(" 		[DRAVEZA_StatusCode] [nvarchar](1) NULL, ");
		sb.AppendLine(" 		[DRAVEZA_Taxonomy1] [nvarchar](5) NULL, ");
		sb.AppendLine(" 		[DRAVEZA_Taxonomy2] [nvarchar](5) NULL, ");
		sb.AppendLine(" 		[DRAVEZA_Taxonomy3] [nvarchar](5) NULL, ");
		sb.AppendLine(" 		[DRAVEZA_Taxonomy4] [nvarchar](5) NULL, ");
		sb.AppendLine(" 		[DRAVEZA_Taxonomy1Desc] [nvarchar](50) NULL, ");
		sb.AppendLine(" 		[DRAVEZA_Taxonomy2Desc] [nvarchar](50) NULL, ");
		sb.AppendLine(" 		[DRAVEZA_Taxonomy3Desc] [nvarchar](50) NULL, ");
		sb.AppendLine(" 		[DRAVEZA_Taxonomy4Desc] [nvarchar](50) NULL, ");
		sb.AppendLine(" 		[Discontinued] [bit] NULL, ");
		sb.AppendLine(" 		[DiscontinuedDate] [date] NULL, ");
		sb.AppendLine(" 		[CreateDate] [date] NULL, ");
		sb.AppendLine(" 		[LastUpdate] [date] NULL, ");
		sb.AppendLine(" 		[LastPriceChange] [date] NULL, ");
		// InUpdate and Active are NOT NULL with no default constraint, so every INSERT into this
		// table has to supply both values or it fails.
		sb.AppendLine(" 		[InUpdate] [bit] NOT NULL, ");
		sb.AppendLine(" 		[Active] [bit] NOT NULL, ");
		sb.AppendLine(" 		[DRAVEZA_Mult1] [int] NULL, ");
		sb.AppendLine(" 		[DRAVEZA_Mult2] [int] NULL, ");
		sb.AppendLine(" 		[DRAVEZA_Mult3] [int] NULL, ");
		// The clustered key allows one row per Vendor, RSC and SKU combination. With
		// IGNORE_DUP_KEY OFF, inserting a repeated combination raises an error instead of being
		// silently skipped.
		sb.AppendLine(" 	 CONSTRAINT [PK_MMVendorData] PRIMARY KEY CLUSTERED ");
		sb.AppendLine(" 	( ");
		sb.AppendLine(" 		[Vendor] ASC, ");
		sb.AppendLine(" 		[RSC] ASC, ");
		sb.AppendLine(" 		[SKU] ASC ");
		sb.AppendLine(" 	)WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY] ");
		sb.AppendLine(" 	) ON [PRIMARY] ");

		return sb.ToString();
	}
	/// <summary>
	/// tableName appears in the existence check, the CREATE and the primary-key constraint name, so
	/// each log table gets its own constraint. For example, "StoreLog" gives PK_StoreLog. The
	/// sysobjects check matches only on name and user-table type, not on schema. It is wrapped in
	/// BEGIN/END, although the CREATE is the only statement inside.
	/// </summary>
	public static string CreateMySqlStoreProcessingLogTable(string tableName)
	{
		var sb = new StringBuilder();

		sb.AppendLine($"IF NOT EXISTS(SELECT * FROM sysobjects WHERE name = '{tableName}' and xtype = 'U') ");
		sb.AppendLine("BEGIN ");
		sb.AppendLine($"	CREATE TABLE [dbo].[{tableName}]( ");
		// Rows number themselves from 1 upward, so inserts leave this column out.
		sb.AppendLine("		[MySqlStoreProcessingId] [int] IDENTITY(1,1) NOT NULL, ");
		sb.AppendLine("		[StoreNumber] [nvarchar](10) NULL, ");
		// The case-sensitive collation makes 'a' and 'A' different values in this one-character
		// column, so comparisons and joins on it distinguish case.
		sb.AppendLine("		[EpicorStore] [char](1) COLLATE Latin1_General_CS_AS NULL, ");
		sb.AppendLine("		[EpicorThreeDigitStore] [nvarchar](3) NULL, ");
		sb.AppendLine("		[TotalRecordCount] [int] NOT NULL, ");
		sb.AppendLine("		[CompassINTableName] [nvarchar](50) NOT NULL, ");
		sb.AppendLine("		[ProcessedAt] [datetime] NOT NULL, ");
		sb.AppendLine("		[LastUpdatedPre] [datetime] NOT NULL, ");
		sb.AppendLine("		[LastUpdatedPost] [datetime] NULL, ");
		sb.AppendLine("		[RecordsToUpdate] [int] NOT NULL, ");
		sb.AppendLine("		[BlocksProcessed] [int] NOT NULL, ");
		// time(7) holds a time of day, so a duration stored here must be under 24 hours.
		sb.AppendLine("		[ProcessingTime] [time](7) NULL, ");
		sb.AppendLine("		[Success] [bit] NOT NULL, ");
		sb.AppendLine("		[Memo] [nvarchar](max) NULL, ");
		sb.AppendLine($"	 CONSTRAINT [PK_{tableName}] PRIMARY KEY CLUSTERED ");
		sb.AppendLine("	( ");
		sb.AppendLine("		[MySqlStoreProcessingId] ASC ");
		sb.AppendLine("	)WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY] ");
		sb.AppendLine("	) ON [PRIMARY] ");
		sb.AppendLine("END ");

		return sb.ToString();
	}
	/// <summary>
	/// When path is null or empty, SQL Server places the files in its default location. Otherwise
	/// the data and log files are named after the database inside path. The IF NOT EXISTS guards
	/// only the CREATE statement. Every ALTER DATABASE line after it runs on each execution, so
	/// calling this again on an existing database resets all of these options.
	/// </summary>
	public static string CreateNewDatabaseSQL(string databaseName, string path = "")
	{

		var sb = new StringBuilder();
		sb.AppendLine($"IF NOT EXISTS(select * from sys.databases where name='{databaseName}') ");
		sb.AppendLine($"	CREATE DATABASE [{databaseName}] ");

		// This branch ends the CREATE statement with CONTAINMENT = NONE and a semicolon, and the
		// else branch ends it after LOG ON. Both must close the statement before the ALTERs that
		// follow.
		if (string.IsNullOrEmpty(path))
		{
			sb.AppendLine("	 CONTAINMENT = NONE; ");
		}
		else
		{
			// For example, databaseName "Sales" and path "D:\Data" give D:\Data\Sales.mdf and
			// D:\Data\Sales_log.ldf. Path.Combine uses the separator of the machine running this
			// code, not the one used by the SQL Server host.
			var filename = Path.Combine(path, databaseName + ".mdf");
			var logname = Path.Combine(path, databaseName + "_log.ldf");
			sb.AppendLine("	ON PRIMARY ");
			// Both files start at 8 MB (8192 KB) and grow in 64 MB (65536 KB) steps.
			sb.AppendLine($"	( NAME = N'{databaseName}', FILENAME = N'{filename}' , SIZE = 8192KB , FILEGROWTH = 65536KB ) ");
			sb.AppendLine("	LOG ON ");
			sb.AppendLine($"	( NAME = N'{databaseName}_log', FILENAME = N'{logname}' , SIZE = 8192KB , FILEGROWTH = 65536KB ); ");


		}

		// The server must support compatibility level 140, or this statement fails and the rest of
		// the batch may not run.
		sb.AppendLine($"ALTER DATABASE [{databaseName}] SET COMPATIBILITY_LEVEL = 140; ");

		// The ANSI and QUOTED_IDENTIFIER settings below are database-level defaults. A client
		// connection that sets these options itself overrides them for its session.
		sb.AppendLine($"ALTER DATABASE [{databaseName}] SET ANSI_NULL_DEFAULT OFF; ");

		sb.AppendLine($"ALTER DATABASE [{databaseName}] SET ANSI_NULLS OFF ; ");

		sb.AppendLine($"ALTER DATABASE [{databaseName}] SET ANSI_PADDING OFF; ");

		sb.AppendLine($"ALTER DATABASE[{databaseName}] SET ANSI_WARNINGS OFF; ");

		sb.AppendLine($"ALTER DATABASE[{databaseName}] SET ARITHABORT OFF; ");

		sb.AppendLine($"ALTER DATABASE[{databaseName}] SET AUTO_CLOSE OFF; ");

		sb.AppendLine($"ALTER DATABASE[{databaseName}] SET AUTO_SHRINK OFF; ");

		sb.AppendLine($"ALTER DATABASE[{databaseName}] SET AUTO_CREATE_STATISTICS ON(INCREMENTAL = OFF); ");

		sb.AppendLine($"ALTER DATABASE[{databaseName}] SET AUTO_UPDATE_STATISTICS ON; ");

		sb.AppendLine($"ALTER DATABASE[{databaseName}] SET CURSOR_CLOSE_ON_COMMIT OFF; ");

		sb.AppendLine($"ALTER DATABASE[{databaseName}] SET CURSOR_DEFAULT GLOBAL; ");

		sb.AppendLine($"ALTER DATABASE[{databaseName}] SET CONCAT_NULL_YIELDS_NULL OFF; ");

		sb.AppendLine($"ALTER DATABASE[{databaseName}] SET NUMERIC_ROUNDABORT OFF; ");

		sb.AppendLine($"ALTER DATABASE[{databaseName}] SET QUOTED_IDENTIFIER OFF; ");

		sb.AppendLine($"ALTER DATABASE[{databaseName}] SET RECURSIVE_TRIGGERS OFF; ");

		sb.AppendLine($"ALTER DATABASE[{databaseName}] SET DISABLE_BROKER; ");

		sb.AppendLine($"ALTER DATABASE[{databaseName}] SET AUTO_UPDATE_STATISTICS_ASYNC OFF; ");

		sb.AppendLine($"ALTER DATABASE[{databaseName}] SET DATE_CORRELATION_OPTIMIZATION OFF; ");

		sb.AppendLine($"ALTER DATABASE[{databaseName}] SET PARAMETERIZATION SIMPLE; ");

		sb.AppendLine($"ALTER DATABASE[{databaseName}] SET READ_COMMITTED_SNAPSHOT OFF; ");

		sb.AppendLine($"ALTER DATABASE[{databaseName}] SET READ_WRITE; ");

		// SIMPLE recovery lets the log be truncated at checkpoints, so this database cannot be
		// restored to a point in time from log backups.
		sb.AppendLine($"ALTER DATABASE[{databaseName}] SET RECOVERY SIMPLE; ");

		sb.AppendLine($"ALTER DATABASE[{databaseName}] SET MULTI_USER; ");

		sb.AppendLine($"ALTER DATABASE[{databaseName}] SET PAGE_VERIFY CHECKSUM; ");

		sb.AppendLine($"ALTER DATABASE[{databaseName}] SET TARGET_RECOVERY_TIME = 60 SECONDS; ");

		sb.AppendLine($"ALTER DATABASE[{databaseName}] SET DELAYED_DURABILITY = DISABLED; ");

		return sb.ToString();

	}
	/// <summary>
	/// Returns a verbatim interpolated script. The outer check quietly does nothing when the table
	/// or the column does not exist in dbo. The inner check looks up indexName in sys.indexes
	/// without filtering by table, so an index of that name on any table in the database also stops
	/// creation. Because the column check compares against one name, fieldName must be a single
	/// column. For example, ("PriceTable", "SKU", "IX_PriceTable_SKU") creates IX_PriceTable_SKU on
	/// PriceTable(SKU) once, and later calls do nothing.
	/// </summary>
	public static string CreateNonClusteredIndex(string tableName, string fieldName, string indexName)
	{
		var sql =
			@$"
IF EXISTS(SELECT 1 
   FROM sys.columns 
   WHERE Name = N'{fieldName}' 
   AND Object_ID = Object_ID(N'dbo.{tableName}'))
BEGIN
 IF NOT EXISTS(SELECT name 
     FROM sys.indexes 
     WHERE name = N'{indexName}')
 BEGIN
  CREATE NONCLUSTERED INDEX [{indexName}] 
  ON [dbo].[{tableName}]({fieldName});
 END
END
";
		return sql;
	}
	/// <summary>
	/// The key (StoreNumber, SKU, ChangeDate) uses a date with no time part. A store and SKU can
	/// therefore hold only one price per day, and a second change on the same day violates the
	/// primary key.
	/// </summary>
	public static string CreatePriceTableIfNotExists()
	{
		var sb = new StringBuilder();

		sb.AppendLine("IF NOT EXISTS(SELECT * FROM sysobjects WHERE name = 'PriceTable' and xtype = 'U') ");
		sb.AppendLine(" BEGIN ");
		sb.AppendLine(" CREATE TABLE [dbo].[PriceTable]( ");
		sb.AppendLine(" 	[StoreNumber] [nvarchar](10) NOT NULL, ");
		sb.AppendLine(" 	[SKU] [nvarchar](25) NOT NULL, ");
		sb.AppendLine(" 	[ChangeDate] [date] NOT NULL, ");
		sb.AppendLine(" 	[CurrentPrice] [money] NULL, ");
		sb.AppendLine("  CONSTRAINT [PK_PriceTable] PRIMARY KEY CLUSTERED ");
		sb.AppendLine(" ( ");
		sb.AppendLine(" 	[StoreNumber] ASC, ");
		sb.AppendLine(" 	[SKU] ASC, ");
		sb.AppendLine(" 	[ChangeDate] ASC ");
		sb.AppendLine(" )WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY] ");
		sb.AppendLine(" ) ON [PRIMARY] ");
		sb.AppendLine(" END ");
		return sb.ToString();
	}
	/// <summary>
	/// With dropIfExists true, the script first removes the table named by tableName and then
	/// creates it, which loses all of its rows. With false, the CREATE has no existence check and
	/// fails when the table is already there.
	/// </summary>
	public static string CreateRMCompetitorStorePricingTable(bool dropIfExists, string tableName = "RMCompetitorStorePricings")
	{
		var sb = new StringBuilder();

		if (dropIfExists)
		{
			sb.AppendLine(DropTableIfExistsSQL(tableName));
		}

		sb.AppendLine("CREATE TABLE [dbo].[RMCompetitorStorePricings]( ");
		sb.AppendLine("	[RMCompetitorStorePricingid] [int] IDENTITY(1,1) NOT NULL, ");
		sb.AppendLine("	[UPC] [nvarchar](16) NULL, ");
		sb.AppendLine("	[Price] [decimal](9, 3) NOT NULL, ");
		sb.AppendLine("	[CreateDate] [datetime] NOT NULL, ");
		sb.AppendLine("	[RMCompetitorStoreId] [int] NOT NULL, ");
		sb.AppendLine("	[Sku] [nvarchar](16) NULL, ");
		// The primary key is NONCLUSTERED, and no clustered index is defined, so the rows are
		// stored as a heap. The dot inside the bracketed constraint name is part of the name, not
		// a schema separator.
		sb.AppendLine(" CONSTRAINT [PK_dbo.RMCompetitorStorePricings] PRIMARY KEY NONCLUSTERED ");
		sb.AppendLine("( ");
		sb.AppendLine("	[RMCompetitorStorePricingid] ASC ");
		sb.AppendLine(")WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY] ");
		sb.AppendLine(") ON [PRIMARY] ");

		return sb.ToString();
	}
	/// <summary>
	/// Follows the same drop-then-create pattern as the pricing table above. The keys of the two
	/// tables share the RMCompetitorStoreId column name, but no foreign key constraint is declared
	/// between them.
	/// </summary>
	public static string CreateRMCompetitorStoresTable(bool dropIfExists, string tableName = "RMCompetitorStores")
	{
		var sb = new StringBuilder();

		if (dropIfExists)
		{
			sb.AppendLine(DropTableIfExistsSQL(tableName));
		}

		sb.AppendLine("CREATE TABLE [dbo].[RMCompetitorStores]( ");
		sb.AppendLine("	[RMCompetitorStoreId] [int] IDENTITY(1,1) NOT NULL, ");
		sb.AppendLine("	[RMCompetitorStoreType] [int] NOT NULL, ");
		sb.AppendLine("	[StoreNumber] [nvarchar](12) NULL, ");
		sb.AppendLine("	[Address1] [nvarchar](75) NULL, ");
		sb.AppendLine("	[Address2] [nvarchar](75) NULL, ");
		sb.AppendLine("	[City] [nvarchar](50) NULL, ");
		sb.AppendLine("	[StateID] [nvarchar](3) NULL, ");
		sb.AppendLine("	[Zip] [nvarchar](15) NULL, ");
		sb.AppendLine("	[PhoneNumber] [nvarchar](20) NULL, ");
		sb.AppendLine("	[CountryID] [nvarchar](3) NULL, ");
		sb.AppendLine(" CONSTRAINT [PK_dbo.RMCompetitorStores] PRIMARY KEY NONCLUSTERED ");
		sb.AppendLine("( ");
		sb.AppendLine("	[RMCompetitorStoreId] ASC ");
		sb.AppendLine(")WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY] ");
		sb.AppendLine(") ON [PRIMARY] ");

		return sb.ToString();
	}
	/// <summary>
	/// Adds each distinct non-null value of fieldName in mainTableName that is not yet stored under
	/// the list named fieldName. For example, if Dept holds '10', '10', '20' and NULL, and
	/// SelectionLists already has ('Dept', '10'), one row is inserted: ('Dept', '20', '20', 1, 1).
	/// A repeat run then inserts nothing. DISTINCT keeps a single INSERT from producing two rows
	/// with the same (SelectionListName, ItemText) key.
	/// </summary>
	public static string CreateSelectionListForField(string mainTableName, string fieldName)
	{

		var sb = new StringBuilder();
		sb.AppendLine("INSERT INTO SelectionLists ");
		sb.AppendLine("      (SelectionListName, ItemText, ItemValue, StoreItem, VendorItem) ");
		sb.AppendLine($"SELECT DISTINCT '{fieldName}' as SelectionListName, ");
		sb.AppendLine($"		[{mainTableName}].[{fieldName}] as ItemText, ");
		sb.AppendLine($"			[{mainTableName}].[{fieldName}] as ItemValue, ");
		sb.AppendLine("			1 as StoreItem, ");
		sb.AppendLine("			1 as VendorItem ");
		// The LEFT OUTER JOIN paired with the IS NULL test below is an anti-join. It keeps only
		// source values that have no matching row in this list.
		sb.AppendLine($"FROM   [{mainTableName}] LEFT OUTER JOIN ");
		sb.AppendLine($"       SelectionLists ON [{mainTableName}].[{fieldName}] = SelectionLists.ItemText AND SelectionLists.SelectionListName = '{fieldName}' ");
		// NULLs are excluded because ItemText is NOT NULL and part of the primary key.
		sb.AppendLine($"WHERE  (SelectionLists.ItemText IS NULL) AND ([{mainTableName}].[{fieldName}] IS NOT NULL)");
		sb.AppendLine($"ORDER BY [{mainTableName}].[{fieldName}] ");

		return sb.ToString();

	}
	/// <summary>
	/// The BEGIN/END block covers the CREATE and both ALTERs, so the default constraints are added
	/// only in the run that creates the table. Running the script again does not try to add them
	/// twice, which would fail on their names. StoreItem and VendorItem default to 0 when an insert
	/// omits them.
	/// </summary>
	public static string CreateSelectionListTableIfNotExist()
	{
		var sb = new StringBuilder();
		sb.AppendLine(" IF NOT EXISTS(SELECT * FROM sysobjects WHERE name = 'SelectionLists' and xtype = 'U') ");
		sb.AppendLine(" BEGIN ");
		sb.AppendLine("  CREATE TABLE [dbo].[SelectionLists]( ");
		sb.AppendLine("   [SelectionListName] [nvarchar](50) NOT NULL, ");
		sb.AppendLine("			[ItemText] [nvarchar](50) NOT NULL, ");
		sb.AppendLine("			[ItemValue] [nvarchar](50) NULL, ");
		sb.AppendLine("			[StoreItem] [bit] NOT NULL, ");
		sb.AppendLine("			[VendorItem] [bit] NOT NULL, ");
		sb.AppendLine("		CONSTRAINT [PK_SelectionLists] PRIMARY KEY CLUSTERED ");
		sb.AppendLine("		( ");
		sb.AppendLine("			[SelectionListName] ASC, ");
		sb.AppendLine("			[ItemText] ASC ");
		sb.AppendLine("		)WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY] ");
		sb.AppendLine("		) ON [PRIMARY] ");
		sb.AppendLine(" ");
		sb.AppendLine("		ALTER TABLE [dbo].[SelectionLists] ADD CONSTRAINT [DF_SelectionLists_StoreItem] DEFAULT ((0)) FOR [StoreItem] ");
		sb.AppendLine("		ALTER TABLE [dbo].[SelectionLists] ADD CONSTRAINT [DF_SelectionLists_VendorItem] DEFAULT ((0)) FOR [VendorItem] ");
		sb.AppendLine(" ");
		sb.AppendLine("	END ");
		return sb.ToString();
	}
	/// <summary>
	/// With no BEGIN/END, the IF governs just the CREATE. The key is an identity column, so the
	/// same strategy, SKU and store may appear in several rows. TEXTIMAGE_ON places the
	/// nvarchar(max) RuleText data on PRIMARY.
	/// </summary>
	public static string CreateSkuExceptionsTable()
	{
		var sb = new StringBuilder();
		sb.AppendLine("IF NOT EXISTS(SELECT * FROM sysobjects WHERE name = 'SkuExceptions' and xtype = 'U') ");
		sb.AppendLine(" CREATE TABLE [dbo].[SkuExceptions]( ");
		sb.AppendLine(" 	[ID] [int] IDENTITY(1,1) NOT NULL, ");
		sb.AppendLine(" 	[StrategyName] [nvarchar](50) NOT NULL, ");
		sb.AppendLine(" 	[SKU] [nvarchar](25) NOT NULL, ");
		sb.AppendLine(" 	[StoreNumber] [nvarchar](10) NOT NULL, ");
		sb.AppendLine(" 	[Active] [bit] NOT NULL, ");
		sb.AppendLine(" 	[RuleText] [nvarchar](max) NULL, ");
		sb.AppendLine(" 	[Description] [nvarchar](100) NULL, ");
		sb.AppendLine("  CONSTRAINT [PK_Skuxceptions] PRIMARY KEY CLUSTERED ");
		sb.AppendLine(" ( ");
		sb.AppendLine(" 	[ID] ASC ");
		sb.AppendLine(" )WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY] ");
		sb.AppendLine(" ) ON [PRIMARY] TEXTIMAGE_ON [PRIMARY] ");
		return sb.ToString();
	}
	/// <summary>
	/// The key allows one margin row per strategy, step, store and SKU, so a second snapshot of the
	/// same combination must update or delete the existing row first. CalculatedMargin keeps 8
	/// decimal places, while cost and retail keep 4.
	/// </summary>
	public static string CreateSnapshotMarginsTable()
	{
		var sb = new StringBuilder();
		sb.AppendLine("IF NOT EXISTS(SELECT * FROM sysobjects WHERE name = 'SnapshotMargins' and xtype = 'U') ");
		sb.AppendLine("BEGIN ");
		sb.AppendLine("	CREATE TABLE [dbo].[SnapshotMargins]( ");
		sb.AppendLine("	[StrategyName] [nvarchar](100) NOT NULL, ");
		sb.AppendLine("	[StepName] [nvarchar](100) NOT NULL, ");
		sb.AppendLine("	[StoreNumber] [nvarchar](10) NOT NULL, ");
		sb.AppendLine("	[SKU] [nvarchar](25) NOT NULL, ");
		sb.AppendLine("	[OriginalCost] [decimal](18, 4) NOT NULL, ");
		sb.AppendLine("	[OriginalRetail] [decimal](18, 4) NOT NULL, ");
		sb.AppendLine("	[CalculatedMargin] [decimal](18, 8) NOT NULL, ");
		sb.AppendLine("	[CreateDate] [datetime] NOT NULL, ");
		sb.AppendLine("	CONSTRAINT [PK_SnapshotMargins] PRIMARY KEY CLUSTERED ");
		sb.AppendLine("	( ");
		sb.AppendLine("	[StrategyName] ASC, ");
		sb.AppendLine("	[StepName] ASC, ");
		sb.AppendLine("	[StoreNumber] ASC, ");
		sb.AppendLine("	[SKU] ASC ");
		sb.AppendLine("	)WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON, OPTIMIZE_FOR_SEQUENTIAL_KEY = OFF) ON [PRIMARY] ");
		sb.AppendLine("	) ON [PRIMARY] ");
		sb.AppendLine("END ");
		return sb.ToString();
	}
	/// <summary>
	/// This CREATE gives no WITH options on the key and no TEXTIMAGE_ON, so server defaults apply
	/// to the index and to the nvarchar(max) SQL column.
	/// </summary>
	public static string CreateSQLScriptsTable()
	{
		var sb = new StringBuilder();
		sb.AppendLine("IF NOT EXISTS(SELECT * FROM sysobjects WHERE name = 'SQLScripts' and xtype = 'U') ");
		sb.AppendLine(" CREATE TABLE [dbo].[SQLScripts]( ");
		sb.AppendLine(" 	[SQLScriptId] [int] IDENTITY(1,1) NOT NULL, ");
		sb.AppendLine(" 	[Name] [nvarchar](200) NOT NULL, ");
		sb.AppendLine(" 	[SQL] [nvarchar](max) NOT NULL, ");
		sb.AppendLine(" 	[Description] [nvarchar](255) NULL, ");
		sb.AppendLine(" 	[RunCommands] [nvarchar](255) NULL, ");
		sb.AppendLine(" 	[LastUpdated] [datetime] NOT NULL, ");
		sb.AppendLine(" 	[LastExecuted] [datetime] NULL, ");
		sb.AppendLine("  CONSTRAINT [PK_SQLScripts] PRIMARY KEY CLUSTERED ");
		sb.AppendLine(" ( ");
		sb.AppendLine(" 	[SQLScriptId] ASC ");
		sb.AppendLine(" ) ");
		sb.AppendLine(" ) ON [PRIMARY] ");
		return sb.ToString();
	}
	/// <summary>
	/// HashCode is the only key column, so there is one row per hash string of up to 254
	/// characters. A repeated timeout must update TimeoutCount and LastUpdate on the existing row
	/// instead of inserting a new one.
	/// </summary>
	public static string CreateSqlTimeoutsTable()
	{
		var sb = new StringBuilder();
		sb.AppendLine("IF NOT EXISTS(SELECT * FROM sysobjects WHERE name = 'SqlTimeouts' and xtype = 'U') ");
		sb.AppendLine(" CREATE TABLE [dbo].[SqlTimeouts]( ");
		sb.AppendLine(" 	[HashCode] [nvarchar](254) NOT NULL, ");
		sb.AppendLine(" 	[SQL] [nvarchar](max) NOT NULL, ");
		sb.AppendLine(" 	[CommandTimeout] [int] NOT NULL, ");
		sb.AppendLine(" 	[TimeoutCount] [int] NOT NULL, ");
		sb.AppendLine(" 	[CreateDate] [datetime] NOT NULL, ");
		sb.AppendLine(" 	[LastUpdate] [datetime] NOT NULL, ");
		sb.AppendLine("  CONSTRAINT [PK_SqlTimeouts] PRIMARY KEY CLUSTERED ");
		sb.AppendLine(" ( ");
		sb.AppendLine(" 	[HashCode] ASC ");
		sb.AppendLine(" )WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY] ");
		sb.AppendLine(" ) ON [PRIMARY] TEXTIMAGE_ON [PRIMARY] ");
		return sb.ToString();
	}
	public static string CreateStoreGroupDetailsTable()
	{
		// If the table exists, each missing column is added separately, checked by TABLE_NAME
		// alone in INFORMATION_SCHEMA.COLUMNS, so an older table gains any columns it lacks and is
		// otherwise left unchanged. LastUpdate and the char(1) column are added as NULL, so the
		// ALTER succeeds on a table that already has rows. If the table does not exist, the ELSE
		// branch creates it with all of these columns at once.
		return @"IF EXISTS(SELECT * FROM sysobjects WHERE name = 'StoreGroupDetail' and xtype = 'U')
	BEGIN
		IF NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'StoreGroupDetail' AND COLUMN_NAME = 'POSStoreNumber')
			BEGIN
				ALTER TABLE [dbo].[StoreGroupDetail] ADD [POSStoreNumber] [nvarchar](10);
			END
		IF NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'StoreGroupDetail' AND COLUMN_NAME = 'LastUpdate')
			BEGIN
				ALTER TABLE [dbo].[StoreGroupDetail] ADD [LastUpdate] [datetime] NULL;
			END
		IF NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'StoreGroupDetail' AND COLUMN_NAME = 'EpicorStoreNumber')
			BEGIN
				ALTER TABLE [dbo].[StoreGroupDetail] ADD [EpicorStoreNumber] [CHAR](1) COLLATE Latin1_General_CS_AS NULL;
			END
	END
ELSE
	BEGIN
		CREATE TABLE [dbo].[StoreGroupDetail](
 		[ID] [int] IDENTITY(1,1) NOT NULL,
 		[StoreGroups_ID] [int] NOT NULL,
 		[StoreNumber] [nvarchar](50) NOT NULL,
   [POSStoreNumber] [nvarchar](10) NULL,
   [EpicorStoreNumber] [char](1) COLLATE Latin1_General_CS_AS NULL,
			[FromMMDataExtractorService] [nvarchar](10) NULL, 
			[LastUpdate] [datetime] NULL,
		 CONSTRAINT [PK_StoreGroupDetail] PRIMARY KEY CLUSTERED 
		(
 		[ID] ASC
		)WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]
		) ON [PRIMARY]
	END";
	}
}
