/*
 * Builds T-SQL text that creates SQL Server tables in the dbo schema when they are absent. Nothing
 * here touches a database, so a caller must run the returned string. Each method starts from a
 * fresh StringBuilder or literal, so calls share no state and can run in any order. Methods with a
 * drop flag put the text from DropTableIfExistsSQL ahead of the existence check, so the guarded
 * CREATE then finds no table. CreateAboutTable differs: it keeps an existing About table only if
 * its key matches, and it always ends by deleting some rows.
 */
using System.Text;

namespace AlveTro.DataImport.Helpers;

/// <summary>
/// Repository for cross-database SQL queries
/// </summary>
public static partial class MeltaNex
{
    /// <summary>
    /// Builds the script for the item pricing table. The primary key spans MemberNumber, ItemNumber
    /// and ChangeDate, so one price per member, item and date is stored. With IGNORE_DUP_KEY OFF, a
    /// second insert of the same three values fails rather than being skipped.
    /// </summary>
    public static string Create_DRAVEZAMailBox_ItemPricingTable(string tableName = "DRAVEZAMailBox_ItemPricing", bool dropIfExists = false)
    {
        StringBuilder sb = new();

        // The drop text goes first so that, when the flag is true, the following IF NOT EXISTS
        // finds no table and the CREATE runs with the current column layout.
        if (dropIfExists)
        {
            sb.AppendLine(DropTableIfExistsSQL(tableName));
        }

        // sysobjects with xtype 'U' lists user tables. The same tableName feeds this check and the
        // CREATE, so both refer to one name. Running the script twice without the drop flag leaves
        // the existing table and its rows untouched.
        sb.AppendLine($"IF NOT EXISTS(SELECT * FROM sysobjects WHERE name = '{tableName}' and xtype = 'U') ");
        sb.AppendLine(" BEGIN ");
        sb.AppendLine($" CREATE TABLE [dbo].[{tableName}]( ");
        sb.AppendLine(" 	[MemberNumber] [nvarchar](5) NOT NULL, ");
        sb.AppendLine(" 	[ItemNumber] [nvarchar](6) NOT NULL, ");
        sb.AppendLine(" 	[ChangeDate] [datetime] NOT NULL, ");
        sb.AppendLine(" 	[CurrentPrice] [money] NULL, ");
        // The constraint name follows the table name, e.g. "PK_DRAVEZAMailBox_ItemPricing" for the
        // default. A different tableName therefore gets its own constraint name and does not
        // collide with the default table.
        sb.AppendLine($"  CONSTRAINT [PK_{tableName}] PRIMARY KEY CLUSTERED ");
        sb.AppendLine(" ( ");
        sb.AppendLine(" 	[MemberNumber] ASC, ");
        sb.AppendLine(" 	[ItemNumber] ASC, ");
        sb.AppendLine(" 	[ChangeDate] ASC ");
        sb.AppendLine(" )WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY] ");
        sb.AppendLine(" ) ON [PRIMARY] ");
        sb.AppendLine(" END ");

        return sb.ToString();
    }

    /// <summary>
    /// Builds the script for the reports table, keyed by an IDENTITY(1,1) ID: the first inserted
    /// row gets 1 and each later row the next number. Every other column allows NULL.
    /// </summary>
    public static string Create_DRAVEZAMailBox_ReportsTable(string tableName = "DRAVEZAMailBox_Reports", bool dropIfExists = false)
    {
        StringBuilder sb = new();

        if (dropIfExists)
        {
            sb.AppendLine(DropTableIfExistsSQL(tableName));
        }

        sb.AppendLine($"IF NOT EXISTS(SELECT * FROM sysobjects WHERE name = '{tableName}' and xtype = 'U') ");
        sb.AppendLine(" BEGIN ");
        sb.AppendLine($" CREATE TABLE [dbo].[{tableName}]( ");
        sb.AppendLine(" 	[ID] [int] IDENTITY(1,1) NOT NULL, ");
        sb.AppendLine(" 	[FileType] [nvarchar](7) NULL, ");
        sb.AppendLine(" 	[MemberNumber] [nvarchar](6) NULL, ");
        sb.AppendLine(" 	[HeaderDate] [datetime] NULL, ");
        sb.AppendLine(" 	[Version] [nvarchar](4) NULL, ");
        sb.AppendLine(" 	[ExpectedRecords] [int] NULL, ");
        sb.AppendLine(" 	[ActualRecords] [int] NULL, ");
        sb.AppendLine(" 	[DownloadDate] [datetime] NULL, ");
        sb.AppendLine($"  CONSTRAINT [PK_{tableName}] PRIMARY KEY CLUSTERED ");
        sb.AppendLine(" ( ");
        sb.AppendLine(" 	[ID] ASC ");
        sb.AppendLine(" )WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY] ");
        sb.AppendLine(" ) ON [PRIMARY] ");
        sb.AppendLine(" END ");

        return sb.ToString();
    }

    /// <summary>
    /// Returns a fixed script for the About table. If the table exists but PK_About is missing or
    /// is not made of exactly the two columns Setting and ComputerName, the table is dropped and
    /// recreated, losing its rows; if the key matches, the table is kept. A missing table is simply
    /// created. Under every branch the final DELETE runs and removes rows whose Setting starts with
    /// a literal bracket, because '[[]' is a LIKE class holding only '['. For example, '[Foo]' is
    /// deleted while 'Foo' is kept.
    /// </summary>
    public static string CreateAboutTable()
    {    
        return @"
-- First check if the table exists
IF EXISTS (SELECT 1 FROM sys.tables WHERE name = 'About')
BEGIN
 -- Check if existing primary key matches our requirements
 IF NOT EXISTS (
  SELECT 1 
  FROM sys.key_constraints k
  JOIN sys.index_columns ic ON k.parent_object_id = ic.object_id AND k.unique_index_id = ic.index_id
  JOIN sys.columns c ON ic.object_id = c.object_id AND ic.column_id = c.column_id
  WHERE k.type = 'PK' 
   AND OBJECT_NAME(k.parent_object_id) = 'About'
   AND k.name = 'PK_About'
   AND (
    -- Check if exactly 2 columns in PK
    (SELECT COUNT(*) FROM sys.index_columns WHERE object_id = k.parent_object_id AND index_id = k.unique_index_id) = 2
    -- Check if PK contains both Setting and ComputerName
    AND EXISTS (SELECT 1 FROM sys.index_columns ic2 JOIN sys.columns c2 ON ic2.object_id = c2.object_id AND ic2.column_id = c2.column_id 
        WHERE ic2.object_id = k.parent_object_id AND ic2.index_id = k.unique_index_id AND c2.name = 'Setting')
    AND EXISTS (SELECT 1 FROM sys.index_columns ic2 JOIN sys.columns c2 ON ic2.object_id = c2.object_id AND ic2.column_id = c2.column_id 
        WHERE ic2.object_id = k.parent_object_id AND ic2.index_id = k.unique_index_id AND c2.name = 'ComputerName')
    )
 )
 BEGIN
  -- Drop the table if it exists with incorrect constraint
  DROP TABLE [dbo].[About]
  
  -- Create the table with the correct constraint
  CREATE TABLE [dbo].[About](
   [Setting] [nvarchar](100) NOT NULL,
   [ComputerName] [nvarchar](255) NOT NULL,
   [Value] [nvarchar](max) NOT NULL,
   CONSTRAINT [PK_About] PRIMARY KEY CLUSTERED 
  (
   [Setting] ASC,
   [ComputerName] ASC
  )WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON, OPTIMIZE_FOR_SEQUENTIAL_KEY = OFF) ON [PRIMARY]
  ) ON [PRIMARY] TEXTIMAGE_ON [PRIMARY]
 END
END
ELSE
BEGIN
 -- Table doesn't exist, so create it with the correct constraint
 CREATE TABLE [dbo].[About](
  [Setting] [nvarchar](100) NOT NULL,
  [ComputerName] [nvarchar](255) NOT NULL,
  [Value] [nvarchar](max) NOT NULL,
  CONSTRAINT [PK_About] PRIMARY KEY CLUSTERED 
 (
  [Setting] ASC,
  [ComputerName] ASC
 )WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON, OPTIMIZE_FOR_SEQUENTIAL_KEY = OFF) ON [PRIMARY]
 ) ON [PRIMARY] TEXTIMAGE_ON [PRIMARY]
END
DELETE FROM [dbo].[About] WHERE [Setting] LIKE '[[]%'";
    }

    /// <summary>
    /// Builds the script for CompassSkuRetail with fixed settings. The drop flag is the local value
    /// 1 and makeIndex is true, so the output always drops the table first and always includes the
    /// key.
    /// </summary>
    public static string CreateCompassSkuRetailTable()
    {
        int dropIfExists = 1; // Equivalent to vbTrue
        bool makeIndex = true;
        string tableName = "CompassSkuRetail";
        
        StringBuilder sb = new();

        // Add SQL to drop the table if the Boolean argument is set to True.
        if (dropIfExists != 0) // dropIfExists == vbTrue
        {
            sb.AppendLine(DropTableIfExistsSQL(tableName));
        }
        
        // OBJECT_ID with type 'U' returns NULL when no user table of that name exists in dbo,
        // which is what lets the CREATE run.
        sb.AppendLine($"IF OBJECT_ID('dbo.{tableName}', 'U') IS NULL ");
        sb.AppendLine("BEGIN");
        // The column list ends with a comma because either the constraint text or the closing
        // parenthesis is appended next. in_store uses a case- and accent-sensitive collation, so
        // store codes 'a' and 'A' are different values.
        sb.AppendLine($@"CREATE TABLE [dbo].[{tableName}](
	      [in_item_number] [nvarchar](14) NOT NULL,
	      [in_store] [char](1) COLLATE Latin1_General_CS_AS NOT NULL,
	      [in_retail_price] [decimal](17, 6) NULL, ");
        
        // With IGNORE_DUP_KEY ON, an insert repeating an existing in_item_number and in_store pair
        // is dropped with a warning rather than failing the whole statement. A bulk load therefore
        // keeps the first row it stores for each pair.
        if (makeIndex)
        {
            sb.AppendLine($@"CONSTRAINT [PK_{tableName}] PRIMARY KEY CLUSTERED 
          ([in_item_number] ASC,[in_store] ASC) WITH 
         (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = ON, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY] ");
        }
        
        // Closes the column list opened by the CREATE, whether or not the constraint was appended.
        sb.AppendLine(") ON [PRIMARY]");
        sb.AppendLine("END");

        return sb.ToString();
    }

    /// <summary>
    /// Builds a table under the caller-supplied name, with no drop option, so an existing table of
    /// that name is left as it is. IDENTITY without arguments starts at 1 and steps by 1. The
    /// unnamed PRIMARY KEY gets a system-generated constraint name, so several tables built by this
    /// method do not clash on key names.
    /// </summary>
    public static string CreateCompassSTEXTTable(string tableName)
    {
        StringBuilder sb = new();
        
        sb.AppendLine($"IF NOT EXISTS(SELECT * FROM sysobjects WHERE name = '{tableName}' and xtype = 'U') ");
        sb.AppendLine("BEGIN ");
        sb.AppendLine($"\tCREATE TABLE [dbo].[{tableName}]( ");
        sb.AppendLine("\t\t[ID] int IDENTITY, ");
        sb.AppendLine("\t\t[st_store_number] [char](1) COLLATE Latin1_General_CS_AS NULL, ");
        sb.AppendLine("\t [stext_ext_2] [nvarchar](255), ");
        sb.AppendLine("\t [stext_ext_3] [nvarchar](255), ");
        sb.AppendLine(" PRIMARY KEY CLUSTERED ");
        sb.AppendLine(" ( ");
        sb.AppendLine(" [ID] ASC ");
        sb.AppendLine(" )WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY] ");
        sb.AppendLine(" ) ON [PRIMARY] ");
        sb.AppendLine("END ");

        return sb.ToString();
    }

    /// <summary>
    /// Builds the fixed-name CompassStores table. Its key is the integer StoreNumber_Unicode, not
    /// the one-character Store_Number. The key has no WITH clause, so server defaults apply.
    /// Store_Number is case-sensitive, so 'a' and 'A' count as distinct.
    /// </summary>
    public static string CreateCompassStoresTable()
    {
        StringBuilder sb = new();
        
        sb.AppendLine(@"IF NOT EXISTS(SELECT * FROM sysobjects WHERE name = 'CompassStores' and xtype = 'U') ");
        sb.AppendLine(@"BEGIN ");
        sb.AppendLine(@"	CREATE TABLE [dbo].[CompassStores]( ");
        sb.AppendLine(@"		[StoreNumber_Unicode] [int] NOT NULL, ");
        sb.AppendLine(@"		[Store_Number] [char](1) COLLATE Latin1_General_CS_AS NOT NULL, ");
        sb.AppendLine(@"		[VendorStoreNumber] [nvarchar](10) NULL, ");
        sb.AppendLine(@"		[TheeDigitStoreNumber] [int] NULL, ");
        sb.AppendLine(@"		[StoreNameLong] [nvarchar](50) NULL, ");
        sb.AppendLine(@"		[StoreNameShort] [nvarchar](30) NULL, ");
        sb.AppendLine(@"		[Address1] [nvarchar](32) NULL, ");
        sb.AppendLine(@"		[Address2] [nvarchar](32) NULL, ");
        sb.AppendLine(@"		[Address3] [nvarchar](32) NULL, ");
        sb.AppendLine(@"		[CreateDate] [datetime] NULL, ");
        sb.AppendLine(@"		[LastUpdate] [datetime] NULL, ");
        sb.AppendLine(@"		[GroupID] [int] NULL, ");
        sb.AppendLine(@"		[Ignore] [bit] NULL, ");
        sb.AppendLine(@"	PRIMARY KEY CLUSTERED ");
        sb.AppendLine(@"	( ");
        sb.AppendLine(@"		[StoreNumber_Unicode] ASC ");
        sb.AppendLine(@"	)) ON [PRIMARY] ");
        sb.AppendLine(@"END ");

        return sb.ToString();
    }

    /// <summary>
    /// Follows the same pattern as the text table builder: a caller-chosen name, an identity key
    /// and no drop. Group is bracketed because GROUP is a reserved word in T-SQL. The other columns
    /// give no NULL or NOT NULL, so their nullability follows the connection's ANSI null default
    /// setting.
    /// </summary>
    public static string CreateCompassSTRGRPSTTable(string tableName)
    {
        StringBuilder sb = new();
        
        sb.AppendLine($"IF NOT EXISTS(SELECT * FROM sysobjects WHERE name = '{tableName}' and xtype = 'U') ");
        sb.AppendLine("BEGIN ");
        sb.AppendLine($"\tCREATE TABLE [dbo].[{tableName}]( ");
        sb.AppendLine("\t\t[ID] int IDENTITY, ");
        sb.AppendLine("\t\t[SortKey] [nvarchar](4), ");
        sb.AppendLine("\t [Sequence] [int], ");
        sb.AppendLine("\t [Group] [nvarchar](3), ");
        sb.AppendLine("\t [GroupName] [nvarchar](50), ");
        sb.AppendLine("\t [store] [char](1) COLLATE Latin1_General_CS_AS, ");
        sb.AppendLine(" PRIMARY KEY CLUSTERED ");
        sb.AppendLine(" ( ");
        sb.AppendLine(" [ID] ASC ");
        sb.AppendLine(" )WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY] ");
        sb.AppendLine(" ) ON [PRIMARY] ");
        sb.AppendLine("END ");

        return sb.ToString();
    }

    /// <summary>
    /// Builds a store detail table under the caller's name. Only the identity ID and
    /// st_store_number are NOT NULL. Because the key is the identity ID, the same store number can
    /// appear in many rows.
    /// </summary>
    public static string CreateCompassSTTable(string tableName)
    {
        StringBuilder sb = new();
        
        sb.AppendLine($"IF NOT EXISTS(SELECT * FROM sysobjects WHERE name = '{tableName}' and xtype = 'U') ");
        sb.AppendLine("BEGIN ");
        sb.AppendLine($"\tCREATE TABLE [dbo].[{tableName}]( ");
        sb.AppendLine("\t\t[ID] int IDENTITY, ");
        sb.AppendLine("\t\t[st_store_number] [char](1) COLLATE Latin1_General_CS_AS NOT NULL, ");
        sb.AppendLine("\t\t[st_long_name] [nvarchar](50) NULL, ");
        sb.AppendLine("\t\t[st_short_name] [nvarchar](30) NULL, ");
        sb.AppendLine("\t\t[st_addr_line1] [nvarchar](32) NULL, ");
        sb.AppendLine("\t\t[st_addr_line2] [nvarchar](32) NULL, ");
        sb.AppendLine("\t\t[st_addr_line3] [nvarchar](32) NULL, ");
        sb.AppendLine("\t\t[st_zone] [nvarchar](1) NULL, ");
        sb.AppendLine("\t\t[st_area_code] [nvarchar](3) NULL, ");
        sb.AppendLine("\t\t[st_number] [nvarchar](7) NULL, ");
        sb.AppendLine("\t\t[st_resale_number] [nvarchar](20) NULL, ");
        sb.AppendLine("\t\t[st_warehouse_ind] [nvarchar](1) NULL, ");
        sb.AppendLine("\t\t[st_default_cust_num] [nvarchar](6) NULL, ");
        sb.AppendLine("\t\t[st_db_update_datetime] [datetime] NULL, ");
        sb.AppendLine("\tPRIMARY KEY CLUSTERED ");
        sb.AppendLine("\t( ");
        sb.AppendLine("\t\t[ID] ASC ");
        sb.AppendLine("\t)WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY] ");
        sb.AppendLine("\t) ON [PRIMARY] ");
        sb.AppendLine("END ");

        return sb.ToString();
    }

    /// <summary>
    /// The IF guards a single statement here, so no BEGIN END block is needed. A second statement
    /// added after the CREATE would run regardless of the check unless a block is added.
    /// </summary>
    public static string CreateCustomGroupSkusTable()
    {
        StringBuilder sb = new();
        
        sb.AppendLine($"IF NOT EXISTS(SELECT * FROM sysobjects WHERE name = 'CustomGroupSkus' and xtype = 'U') ");
        sb.AppendLine($" CREATE TABLE [dbo].[CustomGroupSkus]( ");
        sb.AppendLine($" 	[GroupID] [int] NOT NULL, ");
        sb.AppendLine($" 	[SKU] [nvarchar](25) NOT NULL, ");
        sb.AppendLine($"  CONSTRAINT [PK_CustomGroupSkus] PRIMARY KEY CLUSTERED ");
        sb.AppendLine($" ( ");
        sb.AppendLine($" 	[GroupID] ASC, ");
        sb.AppendLine($" 	[SKU] ASC ");
        sb.AppendLine($" )WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY] ");
        sb.AppendLine($" ) ON [PRIMARY] ");

        return sb.ToString();
    }

    /// <summary>
    /// GroupID is IDENTITY(1,1), so inserts leave it out. StrategyName, GroupName, StoreNumber,
    /// Active and StepNumber are NOT NULL and must be supplied.
    /// </summary>
    public static string CreateCustomGroupsTable()
    {
        StringBuilder sb = new();
        
        sb.AppendLine($"IF NOT EXISTS(SELECT * FROM sysobjects WHERE name = 'CustomGroups' and xtype = 'U') ");
        sb.AppendLine($" CREATE TABLE [dbo].[CustomGroups]( ");
        sb.AppendLine($" 	[GroupID] [int] IDENTITY(1,1) NOT NULL, ");
        sb.AppendLine($" 	[StrategyName] [nvarchar](50) NOT NULL, ");
        sb.AppendLine($" 	[GroupName] [nvarchar](50) NOT NULL, ");
        sb.AppendLine($" 	[StoreNumber] [nvarchar](10) NOT NULL, ");
        sb.AppendLine($" 	[Active] [bit] NOT NULL, ");
        sb.AppendLine($" 	[Description] [nvarchar](50) NULL, ");
        sb.AppendLine($" 	[RuleText] [nvarchar](max) NULL, ");
        sb.AppendLine($" 	[StepNumber] [int] NOT NULL, ");
        sb.AppendLine($"  CONSTRAINT [PK_CustomGroups] PRIMARY KEY CLUSTERED ");
        sb.AppendLine($" ( ");
        sb.AppendLine($" 	[GroupID] ASC ");
        sb.AppendLine($" )WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY] ");
        sb.AppendLine($" ) ON [PRIMARY] ");

        return sb.ToString();
    }

    /// <summary>
    /// Builds the fixed-name DataExtractorStoreInfo table, guarded by a single-statement IF like
    /// the custom group tables. Every column except the identity ID accepts NULL.
    /// </summary>
    public static string CreateDataExtractorStoreInfoTable()
    {
        StringBuilder sb = new();
        
        sb.AppendLine($"IF NOT EXISTS(SELECT * FROM sysobjects WHERE name = 'DataExtractorStoreInfo' and xtype = 'U') ");
        sb.AppendLine($" CREATE TABLE [dbo].[DataExtractorStoreInfo]( ");
        sb.AppendLine($" 	[ID] [int] IDENTITY(1,1) NOT NULL, ");
        sb.AppendLine($" 	[BlocksToProcess] [int] NULL, ");
        sb.AppendLine($" 	[Excluded] [bit] NULL, ");
        sb.AppendLine($" 	[FileName] [nvarchar](200) NULL, ");
        sb.AppendLine($" 	[Success] [bit] NULL, ");
        sb.AppendLine($" 	[LastDateUpdated] [datetime] NULL, ");
        sb.AppendLine($" 	[PriorLastUpdate] [datetime] NULL, ");
        sb.AppendLine($" 	[ProcessDeletedItems] [bit] NULL, ");
        sb.AppendLine($" 	[StoreMySqlTableName] [nvarchar](100) NULL, ");
        sb.AppendLine($" 	[StoreNumber] [nvarchar](20) NULL, ");
        sb.AppendLine($" 	[SkusToProcessCount] [int] NULL ");
        sb.AppendLine($"  CONSTRAINT [PK_DataExtractorStoreInfo] PRIMARY KEY CLUSTERED ");
        sb.AppendLine($" ( ");
        sb.AppendLine($" 	[ID] ASC ");
        sb.AppendLine($" )WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY] ");
        sb.AppendLine($" ) ON [PRIMARY] ");

        return sb.ToString();
    }

    /// <summary>
    /// Both the drop and the key are left to the caller. When makeIndex is false, the table has no
    /// primary key and repeated store and item_number pairs can be stored. When it is true, the key
    /// orders by item_number then store, and IGNORE_DUP_KEY ON drops repeated pairs with a warning.
    /// The default name yields the constraint PK_Compass_dw_item.
    /// </summary>
    public static string CreateEpicorDwItemTable(bool dropifExists, bool makeIndex, string tableName = "Compass_dw_item")
    {
        StringBuilder sb = new();

        // Add SQL to drop the table if the Boolean argument is set to True.
        if (dropifExists)
        {
            sb.AppendLine(DropTableIfExistsSQL(tableName));
        }
        
        // Uses the same dbo existence check as the retail table, so with the drop flag false an
        // existing table keeps its columns and rows.
        sb.AppendLine($"IF OBJECT_ID('dbo.{tableName}', 'U') IS NULL ");
        sb.AppendLine("BEGIN");
        sb.AppendLine($@"CREATE TABLE [dbo].[{tableName}](
	      [store] [char](1) COLLATE Latin1_General_CS_AS NOT NULL,
       [item_number] [nvarchar](14) NOT NULL,
	      [db_update_datetime] [datetime] NULL, ");
        
        if (makeIndex)
        {
            sb.AppendLine($@"CONSTRAINT [PK_{tableName}] PRIMARY KEY CLUSTERED 
          ([item_number] ASC,[store] ASC) WITH 
         (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = ON, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY] ");
        }
        
        sb.AppendLine(") ON [PRIMARY]");
        sb.AppendLine("END");

        return sb.ToString();
    }
}
