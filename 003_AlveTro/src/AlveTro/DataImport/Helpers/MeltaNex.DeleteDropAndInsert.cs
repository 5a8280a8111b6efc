/*
 * Builds T-SQL text for SQL Server as plain strings that callers execute: idempotent table
 * creation; drops of indexes, procedures, types, tables and views; per-store delete and insert
 * statements shaped by reflection over import record types; and read queries for store lists,
 * configuration backup, row counts and server details. The class keeps no state, and each method
 * returns a new string. Statements that filter by store need the caller to bind @StoreNumber, and
 * the import insert also needs @CurrentDate. Where a caller's name goes into a string literal or a
 * bracketed identifier, the two private escape helpers at the end double the quote or closing
 * bracket first.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;

namespace AlveTro.DataImport.Helpers
{
    // Some helper functions to build appropriate SQL Queries by class type

    public static partial class MeltaNex
    {
        /// <summary>
        /// Returns a script that can be run any number of times. It creates StoreGroups when
        /// absent, then adds LastUpdate, FromMMDataExtractorService and Active when an older table
        /// lacks them, then makes the two flag columns NOT NULL. Added columns start out nullable,
        /// so each flag's NULLs are set to 0 before the ALTER, because the change to NOT NULL fails
        /// while any NULL remains. LastUpdate stays nullable.
        /// </summary>
        public static string CreateStoreGroupsTableScript()
        {
            var sqlString = 
@"IF NOT EXISTS(SELECT * FROM sysobjects WHERE name = 'StoreGroups' and xtype = 'U')
	BEGIN
		CREATE TABLE [dbo].[StoreGroups](
 		[ID] [int] IDENTITY(1,1) NOT NULL,
 		[GroupName] [nvarchar](10) NULL,
			[Active] [bit] NOT NULL,
			[FromMMDataExtractorService] [bit] NOT NULL,
 		[CreateDate] [datetime] NOT NULL,
		 CONSTRAINT [PK_StoreGroups] PRIMARY KEY CLUSTERED 
		(
 		[ID] ASC
		)WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]
		) ON [PRIMARY]
	END;

IF NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'StoreGroups' AND COLUMN_NAME = 'LastUpdate')
		ALTER TABLE [dbo].[StoreGroups] ADD [LastUpdate] [datetime] NULL;

IF NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'StoreGroups' AND COLUMN_NAME = 'FromMMDataExtractorService')
		ALTER TABLE [dbo].[StoreGroups] ADD [FromMMDataExtractorService] [bit] ;

IF NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'StoreGroups' AND COLUMN_NAME = 'Active')
		ALTER TABLE [dbo].[StoreGroups] ADD [Active] [bit] ;

IF EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = N'StoreGroups' AND COLUMN_NAME = N'FromMMDataExtractorService' and IS_NULLABLE = 'YES')
	BEGIN
		UPDATE [dbo].[StoreGroups] SET [FromMMDataExtractorService] = 0 WHERE [FromMMDataExtractorService] IS NULL;
		ALTER TABLE [dbo].[StoreGroups] ALTER COLUMN [FromMMDataExtractorService] [bit] NOT NULL;
	END;

IF EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = N'StoreGroups' AND COLUMN_NAME = N'Active' and IS_NULLABLE = 'YES')
	BEGIN
		UPDATE [dbo].[StoreGroups] SET [Active] = 0 WHERE [Active] IS NULL;
		ALTER TABLE [dbo].[StoreGroups] ALTER COLUMN [Active] [bit] NOT NULL;
	END;";
            return sqlString;
        }

        /// <summary>
        /// Without BEGIN/END, the IF guards only the single CREATE statement. A table made here has
        /// just ID, GroupName and CreateDate. CreateStoreGroupsTableScript adds the missing columns
        /// if it is run afterwards.
        /// </summary>
        public static string CreateStoreGroupsTable()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("IF NOT EXISTS(SELECT * FROM sysobjects WHERE name = 'StoreGroups' and xtype = 'U') ");
            sb.AppendLine(" CREATE TABLE [dbo].[StoreGroups]( ");
            sb.AppendLine(" \t[ID] [int] IDENTITY(1,1) NOT NULL, ");
            sb.AppendLine(" \t[GroupName] [nvarchar](10) NULL, ");
            sb.AppendLine(" \t[CreateDate] [datetime] NOT NULL, ");
            sb.AppendLine("  CONSTRAINT [PK_StoreGroups] PRIMARY KEY CLUSTERED ");
            sb.AppendLine(" ( ");
            sb.AppendLine(" \t[ID] ASC ");
            sb.AppendLine(" )WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY] ");
            sb.AppendLine(" ) ON [PRIMARY] ");

            return sb.ToString();
        }

        /// <summary>
        /// Creates TextResources only when no user table of that name exists, so a rerun leaves
        /// existing rows alone. ROWVERSION is declared as plain binary(8) rather than the
        /// rowversion type, so the server neither fills nor updates it.
        /// </summary>
        public static string CreateTextResourcesTableIfNotExists()
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("IF NOT EXISTS(SELECT * FROM sysobjects WHERE name = 'TextResources' and xtype = 'U') ");
            sb.AppendLine(" BEGIN ");
            sb.AppendLine("  CREATE TABLE [dbo].[TextResources]( ");
            sb.AppendLine(" \t[TextResourceId] [int] IDENTITY(1,1) NOT NULL, ");
            sb.AppendLine(" \t[Name] [nvarchar](200) NULL, ");
            sb.AppendLine(" \t[Category] [nvarchar](100) NULL, ");
            sb.AppendLine(" \t[Misc] [nvarchar](100) NULL, ");
            sb.AppendLine(" \t[Detail] [nvarchar](max) NULL, ");
            sb.AppendLine(" \t[ActionLetter] [nvarchar](1) NULL, ");
            sb.AppendLine(" \t[LastUpdate] [datetime] NULL, ");
            sb.AppendLine(" \t[CreateDate] [datetime] NOT NULL, ");
            sb.AppendLine(" \t[ROWVERSION] [binary](8) NULL, ");
            sb.AppendLine("  CONSTRAINT [PK_dbo.TextResources] PRIMARY KEY CLUSTERED ");
            sb.AppendLine(" ( ");
            sb.AppendLine(" \t[TextResourceId] ASC ");
            sb.AppendLine(" )WITH (STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF) ON [PRIMARY] ");
            sb.AppendLine(" ) ON [PRIMARY] TEXTIMAGE_ON [PRIMARY] ");
            sb.AppendLine(" END ");
            return sb.ToString();
        }

        /// <summary>
        /// The key is the pair of item number and store, so an item appears at most once per store.
        /// inx_store is one character under a case-sensitive collation, so stores 'a' and 'A' are
        /// separate keys.
        /// </summary>
        public static string CreateSyrelinRedTable() 
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("IF NOT EXISTS(SELECT * FROM sysobjects WHERE name = 'Syrelin_RED' and xtype = 'U') ");
            sb.AppendLine("BEGIN ");
            sb.AppendLine("\tCREATE TABLE [dbo].[Syrelin_RED]( ");
            sb.AppendLine("\t\t[inx_item_number] [nvarchar](25) NOT NULL, ");
            sb.AppendLine("\t\t[inx_store] [char](1) COLLATE Latin1_General_CS_AS NOT NULL, ");
            sb.AppendLine("\t\t[ConvertedStoreNumber] [nvarchar](25) NULL, ");
            sb.AppendLine("\t\t[CreateDate] [datetime] NULL, ");
            sb.AppendLine("\t CONSTRAINT [PK_Syrelin_RED] PRIMARY KEY CLUSTERED ");
            sb.AppendLine("\t( ");
            sb.AppendLine("\t\t[inx_item_number] ASC, ");
            sb.AppendLine("\t\t[inx_store] ASC ");
            sb.AppendLine("\t)WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY] ");
            sb.AppendLine("\t) ON [PRIMARY]; ");
            sb.AppendLine("END ");

            return sb.ToString();
        }

        /// <summary>
        /// Prepares SQL string for deleting from import. The store is passed as the @StoreNumber parameter,
        /// so that each store group can be processed in turn.
        /// </summary>
        public static string DeleteFromImportSQL(Type type)
        {
            StringBuilder sb = new();
            try
            {
                var properties = type.GetProperties();

                // The table is the type's bare Name, with no schema or brackets. For example, a
                // type named X gives DELETE FROM X WHERE (Store = @StoreNumber), so the import
                // table must share the type's name and have a Store column.
                sb.AppendLine("DELETE ");
                sb.AppendLine($"FROM {type.Name} ");
                sb.AppendLine("WHERE (Store = @StoreNumber)");
            }
            catch (Exception)
            {
                throw;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Produces the same statement as DeleteStoreTableStoreRecordsSQL. A number that matches no
        /// row deletes nothing.
        /// </summary>
        public static string DeleteMainTableStoreRecordsSQL()
        {
            StringBuilder sb = new();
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

        public static string DeleteStoreTableStoreRecordsSQL()
        {
            StringBuilder sb = new();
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
        /// Walks every nonclustered index on tables with this name and drops each one through
        /// sp_executesql, because DROP INDEX cannot take an index name from a variable. The
        /// clustered primary key is not NONCLUSTERED, so it stays. The table is matched by name
        /// alone in sys.tables, while the drop names the dbo schema. With no matching indexes the
        /// loop body never runs.
        /// </summary>
        public static string DropAllNonClusteredIndexes(string tableName)
        {
            StringBuilder sb = new();

            sb.AppendLine("DECLARE @tableName NVARCHAR(200) ");
            sb.AppendLine($"SET @tableName = '{EscapeSqlLiteral(tableName)}' ");
            sb.AppendLine("DECLARE @name NVARCHAR(200); ");
            sb.AppendLine("DECLARE @sql NVARCHAR(MAX); ");
            sb.AppendLine("DECLARE cursor_results CURSOR FOR ");
            sb.AppendLine("SELECT sys.indexes.name FROM sys.indexes ");
            sb.AppendLine("INNER JOIN sys.tables ON sys.tables.object_id = sys.indexes.object_id ");
            sb.AppendLine("WHERE sys.tables.name = @tableName and sys.indexes.type_desc = 'NONCLUSTERED' ");
            sb.AppendLine("OPEN cursor_results ");
            sb.AppendLine("FETCH NEXT FROM cursor_results into @name ");
            sb.AppendLine("WHILE @@FETCH_STATUS = 0 ");
            sb.AppendLine("BEGIN ");
            sb.AppendLine(" IF EXISTS(SELECT name FROM sys.indexes WHERE name = @name) ");
            sb.AppendLine("\tBEGIN ");
            sb.AppendLine("\t\tSET @sql = N'DROP INDEX [' + @name + '] ON [dbo].[' + @tableName + ']'");
            sb.AppendLine("\t\tEXECUTE sp_executesql @sql ");
            sb.AppendLine("\tEND ");
            sb.AppendLine("FETCH NEXT FROM cursor_results into @name ");
            sb.AppendLine("END ");
            // Closing and deallocating frees the cursor name, so the batch can run again on the
            // same connection.
            sb.AppendLine("CLOSE cursor_results; ");
            sb.AppendLine("DEALLOCATE cursor_results; ");

            return sb.ToString();
        }

		/// <summary>
		/// Drops a non-clustered index from a table if it exists.
		/// </summary>
		/// <param name="tableName">The name of the table containing the index.</param>
		/// <param name="indexName">The name of the non-clustered index to drop.</param>
		/// <returns>SQL string to drop the specified non-clustered index if it exists.</returns>
		public static string DropNonClusteredIndex(string tableName, string indexName)
		{
			// The index name is used in two places. Inside N'...' its quotes are doubled, and
			// inside [...] its closing brackets are doubled. For example, a]b'c becomes N'a]b''c'
			// in the check and [a]]b'c] in the drop. The EXISTS test looks across sys.indexes
			// without filtering by table.
			StringBuilder sb = new();

			sb.AppendLine($"IF EXISTS(SELECT name FROM sys.indexes WHERE name = N'{EscapeSqlLiteral(indexName)}') ");
			sb.AppendLine($"  DROP INDEX [{EscapeSqlIdentifier(indexName)}] ON [dbo].[{EscapeSqlIdentifier(tableName)}]; ");

			return sb.ToString();
		}

		/// <summary>
		/// OBJECT_ID with type 'P' is NULL unless a stored procedure of that name exists, so the
		/// DROP runs only for an existing procedure. For example, Stock_insert checks
		/// 'dbo.Stock_insert' and then drops [dbo].[Stock_insert].
		/// </summary>
		public static string DropProcedureIfExistsSQL(string procedureName)
        {
            StringBuilder sb = new();

            sb.AppendLine($"IF OBJECT_ID('dbo.{EscapeSqlLiteral(procedureName)}', 'P') IS NOT NULL ");
            sb.AppendLine($"DROP PROCEDURE [dbo].[{EscapeSqlIdentifier(procedureName)}]; ");

            return sb.ToString();
        }

        /// <summary>
        /// Emits one guarded drop for each of eleven names, built by appending a suffix to the
        /// table name. Absent procedures are skipped and the others still drop. For table Stock the
        /// names run from Stock_bulkdelete to Stock_updatemetadata, and escaping happens after the
        /// suffix is added.
        /// </summary>
        public static string DropSyncProceduresByTable(string tableName)
        {
            StringBuilder sb = new();

            sb.AppendLine($"{MeltaNex.DropProcedureIfExistsSQL(tableName + "_bulkdelete")}");
            sb.AppendLine($"{MeltaNex.DropProcedureIfExistsSQL(tableName + "_bulkinsert")}");
            sb.AppendLine($"{MeltaNex.DropProcedureIfExistsSQL(tableName + "_bulkupdate")}");
            sb.AppendLine($"{MeltaNex.DropProcedureIfExistsSQL(tableName + "_delete")}");
            sb.AppendLine($"{MeltaNex.DropProcedureIfExistsSQL(tableName + "_deletemetadata")}");
            sb.AppendLine($"{MeltaNex.DropProcedureIfExistsSQL(tableName + "_insert")}");
            sb.AppendLine($"{MeltaNex.DropProcedureIfExistsSQL(tableName + "_insertmetadata")}");
            sb.AppendLine($"{MeltaNex.DropProcedureIfExistsSQL(tableName + "_selectchanges")}");
            sb.AppendLine($"{MeltaNex.DropProcedureIfExistsSQL(tableName + "_selectrow")}");
            sb.AppendLine($"{MeltaNex.DropProcedureIfExistsSQL(tableName + "_update")}");
            sb.AppendLine($"{MeltaNex.DropProcedureIfExistsSQL(tableName + "_updatemetadata")}");

            return sb.ToString();
        }

        /// <summary>
        /// Drops every table and every view with this name, in any schema. Each SELECT assignment
        /// concatenates one DROP per matching catalog row, with QUOTENAME bracketing the names. The
        /// IF skips execution when nothing matched.
        /// </summary>
        public static string DropTableIfExistsSQL(string tableName)
        {
            // The name sits in a literal nested inside another literal, so quotes are doubled twice.
            var escapedTableName = EscapeSqlLiteral(EscapeSqlLiteral(tableName));
            // For example, x'y is escaped to x''''y. The outer N'...' reads that as x''y, which
            // the inner literal reads as x'y.
            return $@"
EXEC sp_executesql N'
DECLARE @dropTableSql NVARCHAR(MAX) = N'''';
SELECT @dropTableSql = @dropTableSql + N''DROP TABLE '' + QUOTENAME(s.name) + N''.'' + QUOTENAME(t.name) + N''; ''
FROM sys.tables t
JOIN sys.schemas s ON t.schema_id = s.schema_id
WHERE t.name = N''{escapedTableName}'';
IF @dropTableSql <> N'''' EXEC sp_executesql @dropTableSql;

DECLARE @dropViewSql NVARCHAR(MAX) = N'''';
SELECT @dropViewSql = @dropViewSql + N''DROP VIEW '' + QUOTENAME(s.name) + N''.'' + QUOTENAME(v.name) + N''; ''
FROM sys.views v
JOIN sys.schemas s ON v.schema_id = s.schema_id
WHERE v.name = N''{escapedTableName}'';
IF @dropViewSql <> N'''' EXEC sp_executesql @dropViewSql;';";
        }

		/// <summary>
		/// Drops each table whose name matches the LIKE pattern, one at a time through a cursor.
		/// Only quotes are doubled, so % and _ remain wildcards: "Imp_%" matches Imp_Stock and also
		/// ImpXStock. Each name is joined to DROP TABLE without schema or brackets.
		/// </summary>
		public static string DropAllTablesLikeIfExistsSQL(string like)
        {
			return @"
      DECLARE @TableName NVARCHAR(255)
      DECLARE @SQL NVARCHAR(MAX)
      DECLARE table_cursor CURSOR FOR
      SELECT TABLE_NAME
      FROM INFORMATION_SCHEMA.TABLES
      WHERE TABLE_NAME LIKE '" + EscapeSqlLiteral(like) + @"';

      OPEN table_cursor;
      FETCH NEXT FROM table_cursor INTO @TableName;

      WHILE @@FETCH_STATUS = 0
      BEGIN
       SET @SQL = 'DROP TABLE ' + @TableName;
       EXEC sp_executesql @SQL;
       FETCH NEXT FROM table_cursor INTO @TableName;
      END;

      CLOSE table_cursor;
      DEALLOCATE table_cursor;
     ";
		}

        /// <summary>
        /// type_id receives a bracketed name inside a string literal, so the name is
        /// bracket-escaped first and then quote-escaped. DROP TYPE gets only the bracket escaping.
        /// For example, t]'x gives type_id('[dbo].[t]]''x]') and DROP TYPE [dbo].[t]]'x].
        /// </summary>
        public static string DropTypeIfExistsSQL(string typeName)
        {
            StringBuilder sb = new();

            sb.AppendLine($"IF type_id('[dbo].[{EscapeSqlLiteral(EscapeSqlIdentifier(typeName))}]') IS NOT NULL ");
            sb.AppendLine($"DROP TYPE [dbo].[{EscapeSqlIdentifier(typeName)}]; ");

            return sb.ToString();
        }


        /// <summary>
        /// Sorts rows by VendorStoreNumber read as an integer. A NULL becomes '99999', and text
        /// that TRY_CONVERT cannot read becomes 99999, so those rows come after real numbers up to
        /// 99999. For example, '7', '12', 'A1' and NULL sort as 7, 12, 99999, 99999.
        /// </summary>
        public static string GetCompassStores()
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("SELECT [StoreNumber_Unicode] ");
            sb.AppendLine(" ,[Store_Number] ");
            sb.AppendLine(" ,ISNULL([VendorStoreNumber], 'none') as VendorStoreNumber ");
            sb.AppendLine(" ,[TheeDigitStoreNumber] ");
            sb.AppendLine(" ,[StoreNameLong] ");
            sb.AppendLine(" ,[StoreNameShort] ");
            sb.AppendLine(" ,ISNULL([Address1], '') as Address1 ");
            sb.AppendLine(" ,ISNULL([Address2], '') as Address2 ");
            sb.AppendLine(" ,ISNULL([Address3], '') as Address3 ");
            sb.AppendLine(" ,[CreateDate] ");
            sb.AppendLine(" ,[LastUpdate] ");
            sb.AppendLine(" ,[GroupID] ");
            sb.AppendLine(" ,[Ignore] ");
            sb.AppendLine("FROM [dbo].[CompassStores] ");
            sb.AppendLine("ORDER BY CASE WHEN TRY_CONVERT(int, ISNULL([VendorStoreNumber], '99999')) IS NULL ");
            sb.AppendLine("\t\t\tTHEN 99999 ");
            sb.AppendLine("\t\t\tELSE TRY_CONVERT(int, ISNULL([VendorStoreNumber], '99999')) END ");

            return sb.ToString();
        }

        /// <summary>
        /// The column aliases use the same names that GetCompassStores reads from CompassStores,
        /// including TheeDigitStoreNumber.
        /// </summary>
        public static string GetCompassStoreSummary()
        {
            StringBuilder sb = new StringBuilder();

            // The store count must reconcile with the epicor summary data; this query can reconcile the data.
            sb.AppendLine("SELECT UNICODE(CONVERT(CHAR ,st.st_store_number)) as StoreNumber_Unicode, ");
            sb.AppendLine(" ext.st_store_number as Store_Number, ");
            sb.AppendLine(" ext.stext_ext_2 as VendorStoreNumber, ");
            sb.AppendLine(" ext.stext_ext_3 as TheeDigitStoreNumber, ");
            sb.AppendLine(" st.st_long_name as StoreNameLong, ");
            sb.AppendLine(" st.st_short_name as StoreNameShort, ");
            sb.AppendLine(" st.st_addr_line1 as Address1, ");
            sb.AppendLine(" st.st_addr_line2 as Address2, ");
            sb.AppendLine(" st.st_addr_line3 as Address3 ");
            sb.AppendLine(" FROM [dbo].[Compass_ST_EXT] ext ");
            // Pairs the two tables by the code point of the first character of each store number.
            // CONVERT to CHAR without a length pads to 30 characters, and UNICODE reads only the
            // first one. Comparing code points keeps 'a' and 'A' apart under any collation. A
            // store missing from either table is left out by the INNER JOIN.
            sb.AppendLine(" INNER JOIN Compass_ST st ON UNICODE(CONVERT(CHAR, st.st_store_number)) = UNICODE(CONVERT(CHAR, ext.st_store_number)) ");

            return sb.ToString();
        }

        /// <summary>
        /// Joins stores to their extension rows by ID and left-joins groups by the store
        /// character's code point. A store with no group still appears, with NULL group columns,
        /// and those rows sort first because SQL Server orders NULLs before values when ascending.
        /// A store in several groups appears once per group.
        /// </summary>
        public static string GetEpicorStoreDetails()
        {
            return @"SELECT 
		 st.[ID]
		 ,st.[st_store_number] as EpicorStoreCHAR
		 ,UNICODE(st.st_store_number) as EpicorStoreUnicode
		 ,ASCII(st.st_store_number) as EpicorStoreASCII
		 ,ext.stext_ext_2 as VendorStoreNumber
		 ,ext.stext_ext_3 as ThreeDigitStoreNumber
		 ,g.[Group] as GroupNameShort
		 ,g.GroupName
		 ,st.[st_long_name]
		 ,st.[st_short_name]
		 ,st.[st_addr_line1]
		 ,st.[st_addr_line2]
		 ,st.[st_addr_line3]
		 ,st.[st_zone]
		 ,st.[st_area_code]
		 ,st.[st_number]
		 ,st.[st_resale_number]
		 ,st.[st_warehouse_ind]
		 ,st.[st_default_cust_num]
		 ,st.[st_db_update_datetime]
	 FROM Compass_ST st
	 INNER JOIN Compass_ST_EXT ext on st.id = ext.ID
	 LEFT OUTER JOIN Compass_STRGRP_ST g
	 ON UNICODE(g.store) = UNICODE(st.[st_store_number])
	 ORDER BY UNICODE(g.store)
";
        }

        /// <summary>
        /// Returns whole rows for the listed sections. DATA, VIEWMANAGER, SETTINGS, STRATEGIES and
        /// COSTBREAKVIEW come in full, while FIELDVIEW, VIEWS, NONE and ROUNDING leave out the
        /// names listed beside them. A NULL Name fails every &lt;&gt; test, so those four sections
        /// return no rows that have a NULL Name.
        /// </summary>
        public static string GetGlobalFileConfigsForBackup()
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine(" SELECT * ");
            sb.AppendLine(" FROM GlobalFileConfig ");
            sb.AppendLine(" WHERE ");
            sb.AppendLine(" \t(Section = 'FIELDVIEW' AND Name <> 'SYBEFEN-STANDARD' AND Name <> 'DEFAULTMM' AND Name <> 'DIBNOPOS' AND Name <> 'MMVIEW') ");
            sb.AppendLine(" \tOR ");
            sb.AppendLine(" \t(Section = 'VIEWS' AND Name <> 'SYBEFEN STANDARD COLUMNS' AND Name <> 'DEFAULTALL' AND Name <> 'DEFAULTIRELAND' AND Name <> 'DEFAULTMM' AND Name <> 'DIBNOPOS') ");
            sb.AppendLine(" \tOR ");
            sb.AppendLine(" \t(SECTION = 'NONE' AND NAME <> 'ORDCNFM' AND NAME <> 'PRCCNGS') ");
            sb.AppendLine(" \tOR ");
            sb.AppendLine(" \t(SECTION = 'DATA') OR (SECTION = 'VIEWMANAGER') ");
            sb.AppendLine(" \tOR ");
            sb.AppendLine(" \t(SECTION = 'SETTINGS') ");
            sb.AppendLine(" \tOR ");
            sb.AppendLine(" \t(Section = 'ROUNDING' AND Name <> 'AF-1' AND Name <> 'AF-2' AND Name <> 'MM 2003' AND Name <> 'MM 2012' AND Name <> 'DRAVEZA-1' AND Name <> 'SYBEFEN-1' AND Name <> 'MM-1' AND Name <> 'TV-1') ");
            sb.AppendLine(" \tOR ");
            sb.AppendLine(" \t(SECTION = 'STRATEGIES') ");
            sb.AppendLine(" \tOR ");
            sb.AppendLine(" \t(SECTION = 'COSTBREAKVIEW') ");

            return sb.ToString();
        }

        /// <summary>
        /// Always yields one row with a single RecordCount column. It is 0 when no user table has
        /// the name, so the caller reads a scalar either way.
        /// </summary>
        public static string GetRecordCountForTable(string tableName)
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine($" If EXISTS(SELECT * FROM sysobjects WHERE name = '{EscapeSqlLiteral(tableName)}' and xtype = 'U') ");
            sb.AppendLine(" \tBEGIN ");
            sb.AppendLine($" \t\tSELECT COUNT(*) as RecordCount FROM [{EscapeSqlIdentifier(tableName)}] ");
            sb.AppendLine(" \tEND ");
            sb.AppendLine(" ELSE ");
            sb.AppendLine(" \tBEGIN ");
            sb.AppendLine(" \t\tSELECT 0 as RecordCount ");
            sb.AppendLine(" \tEND ");

            return sb.ToString();
        }

        /// <summary>
        /// Returns one row about the connected server. The EngineEdition tests for 5 and 8 come
        /// first, so those engines are labelled by edition before any version-prefix test. Each
        /// LIKE checks the leading characters of ProductVersion: a string starting "15." gives 2019
        /// and 15.
        /// </summary>
        public static string GetSQLServerVersionDetailsSql()
        {
            // ProductVersionBase mixes 10.5 with integers, so the column comes back as a decimal
            // type. DatabaseSizeBytes sums sizes in 8 KB pages of type 0 (data files, not log).
            // The BIGINT cast keeps the sum from overflowing int. For example, 1280 pages gives
            // 10,485,760 bytes.
            string result =
@"SELECT
 CASE
  WHEN CAST(SERVERPROPERTY('EngineEdition') AS INT) = 5 THEN 'Azure SQL'
  WHEN CAST(SERVERPROPERTY('EngineEdition') AS INT) = 8 THEN 'Azure SQL MI'
  WHEN CONVERT(VARCHAR(128), SERVERPROPERTY ('productversion')) like '8%' THEN '2000'
  WHEN CONVERT(VARCHAR(128), SERVERPROPERTY ('productversion')) like '9%' THEN '2005'
  WHEN CONVERT(VARCHAR(128), SERVERPROPERTY ('productversion')) like '10.0%' THEN '2008'
  WHEN CONVERT(VARCHAR(128), SERVERPROPERTY ('productversion')) like '10.5%' THEN '2008 R2'
  WHEN CONVERT(VARCHAR(128), SERVERPROPERTY ('productversion')) like '11%' THEN '2012'
  WHEN CONVERT(VARCHAR(128), SERVERPROPERTY ('productversion')) like '12%' THEN '2014'
  WHEN CONVERT(VARCHAR(128), SERVERPROPERTY ('productversion')) like '13%' THEN '2016'
  WHEN CONVERT(VARCHAR(128), SERVERPROPERTY ('productversion')) like '14%' THEN '2017' 
  WHEN CONVERT(VARCHAR(128), SERVERPROPERTY ('productversion')) like '15%' THEN '2019' 
  WHEN CONVERT(VARCHAR(128), SERVERPROPERTY ('productversion')) like '16%' THEN '2022'
  WHEN CONVERT(VARCHAR(128), SERVERPROPERTY ('productversion')) like '17%' THEN '2025'
  ELSE 'unknown'
 END AS MajorVersion,
 SERVERPROPERTY('ProductLevel') AS ProductLevel,
 SERVERPROPERTY('Edition') AS Edition,
 SERVERPROPERTY('ProductVersion') AS ProductVersion,
 CAST(SERVERPROPERTY('EngineEdition') AS INT) AS EngineEdition,
  CASE 
  WHEN CONVERT(VARCHAR(128), SERVERPROPERTY ('productversion')) like '8%' THEN 8
  WHEN CONVERT(VARCHAR(128), SERVERPROPERTY ('productversion')) like '9%' THEN 9
  WHEN CONVERT(VARCHAR(128), SERVERPROPERTY ('productversion')) like '10.0%' THEN 10
  WHEN CONVERT(VARCHAR(128), SERVERPROPERTY ('productversion')) like '10.5%' THEN 10.5
  WHEN CONVERT(VARCHAR(128), SERVERPROPERTY ('productversion')) like '11%' THEN 11
  WHEN CONVERT(VARCHAR(128), SERVERPROPERTY ('productversion')) like '12%' THEN 12
  WHEN CONVERT(VARCHAR(128), SERVERPROPERTY ('productversion')) like '13%' THEN 13
  WHEN CONVERT(VARCHAR(128), SERVERPROPERTY ('productversion')) like '14%' THEN 14
  WHEN CONVERT(VARCHAR(128), SERVERPROPERTY ('productversion')) like '15%' THEN 15
  WHEN CONVERT(VARCHAR(128), SERVERPROPERTY ('productversion')) like '16%' THEN 16
  WHEN CONVERT(VARCHAR(128), SERVERPROPERTY ('productversion')) like '17%' THEN 17
  ELSE 0
 END AS ProductVersionBase,
 (SELECT SUM(CAST(size AS BIGINT)) * 8192 FROM sys.database_files WHERE type = 0) AS DatabaseSizeBytes";

            return result;
        }

        /// <summary>
        /// Prepares SQL string for inserting an import record into the production (actual) POS table
        /// for a specific store, passed as the @StoreNumber parameter, so that each store group can be processed in turn.
        /// </summary>
        /// <param name="type">The import record type whose properties give the columns.</param>
        /// <param name="sourceTableName">The import table to read from.</param>
        /// <param name="targetTableName">The table to insert into.</param>
        public static string InsertInto_pos_store_ImportFROMImportTableSQL(Type type, string sourceTableName, string targetTableName)
        {
            StringBuilder sb = new();
            try
            {
                var properties = type.GetProperties();
                bool firstColumn = true;

                // The INSERT has no column list, so the target must match by position. It needs
                // one column per property, in the order GetProperties returns them, then two
                // columns that both receive @CurrentDate. For example, properties Store and Sku
                // give SELECT [Store], [Sku], @CurrentDate, @CurrentDate FROM source WHERE (Store
                // = @StoreNumber).
                sb.AppendLine($"INSERT INTO {targetTableName} ");
                sb.Append($"SELECT ");
                foreach (PropertyInfo pi in properties)
                {
                    if (firstColumn)
                    {
                        firstColumn = false;
                    }
                    else
                    {
                        sb.Append($" ,");
                    }

                    sb.AppendLine($"[{pi.Name}] ");
                }
                sb.Append(" ,");
                sb.AppendLine("@CurrentDate ");
                sb.Append(" ,");
                sb.AppendLine("@CurrentDate ");
                sb.AppendLine($"FROM {sourceTableName} ");
                sb.AppendLine("WHERE (Store = @StoreNumber)");
            }
            catch (Exception)
            {
                throw;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Prepares SQL string for inserting an import record into the production (actual) store table
        /// </summary>
        public static string InsertInto_pos_store_StoreFromPOS_store_CurrentSQL(Type type, string storeTableName, string sourceTableName)
        {
            StringBuilder sb = new();
            try
            {
                var properties = type.GetProperties();
                // Both methods are invoked with a null target, so they must be public static and
                // take a property name. IgnoreField is optional, and when it is absent no property
                // is skipped. StoreFieldName is called for every kept property.
                var storeFieldNameMethod = type.GetMethod("StoreFieldName");
                var ignoreFieldMethod = type.GetMethod("IgnoreField");
                bool firstColumn = true;

                sb.AppendLine($"INSERT INTO[dbo].[{storeTableName}] ");
                sb.AppendLine(" (");
                foreach (PropertyInfo pi in properties)
                {
                    bool ignoreField = false;
                    if (ignoreFieldMethod != null)
                    {
                        ignoreField = Convert.ToBoolean(ignoreFieldMethod.Invoke(null, new object[] { pi.Name }));
                    }

                    if (!ignoreField)
                    {
                        if (firstColumn)
                        {
                            firstColumn = false;
                        }
                        else
                        {
                            sb.Append($" ,");
                        }

                        // Maps a property to its store-table column, and a null or empty answer
                        // keeps the property name. For example, if RetailPrice maps to Price, the
                        // target list gets [store].[Price] while the SELECT still reads
                        // [RetailPrice].
                        string storeFieldName = Convert.ToString(storeFieldNameMethod.Invoke(null, new object[] { pi.Name }));
                        if (string.IsNullOrEmpty(storeFieldName))
                        {
                            storeFieldName = pi.Name;
                        }
                        sb.AppendLine($"[{storeTableName}].[{storeFieldName}]");
                    }
                }
                // Created and LastUpdate are filled from the source's CreateDate and LastUpdate,
                // so both lists end with two entries in matching order.
                sb.AppendLine($" ,[{storeTableName}].[Created]");
                sb.AppendLine($" ,[{storeTableName}].[LastUpdate]");
                sb.AppendLine(" )");
                sb.AppendLine("SELECT");
                // This second pass repeats the IgnoreField test, so the SELECT has the same count
                // and order as the target list. Changing one loop without the other would shift
                // values into the wrong columns.
                firstColumn = true;
                foreach (PropertyInfo pi in properties)
                {
                    bool ignoreField = false;
                    if (ignoreFieldMethod != null)
                    {
                        ignoreField = Convert.ToBoolean(ignoreFieldMethod.Invoke(null, new object[] { pi.Name }));
                    }

                    if (!ignoreField)
                    {
                        if (firstColumn)
                        {
                            firstColumn = false;
                        }
                        else
                        {
                            sb.Append($" ,");
                        }

                        // The source is the given name plus "_current": pos_store reads from
                        // [pos_store_current].
                        sb.AppendLine($"[{sourceTableName}_current].[{pi.Name}]");
                    }

                }
                sb.AppendLine($" ,[{sourceTableName}_current].[CreateDate] ");
                sb.AppendLine($" ,[{sourceTableName}_current].[LastUpdate] ");
                sb.AppendLine($"FROM [{sourceTableName}_current] ");
            }
            catch (Exception)
            {
                throw;
            }
            return sb.ToString();
        }

		/// <summary>
		/// One column list serves both the INSERT and the SELECT, so each column copies into the
		/// column of the same name. For example, columns A and B give "A" and then ", B" on
		/// separate lines in both places. The where text is appended verbatim, so it must include
		/// its own WHERE keyword, and a null or empty value adds nothing.
		/// </summary>
		public static string InsertIntoTableFromTable( string sourceTableName, 
            string destinationTableName, List<string> columns, string where = "")
        {
            StringBuilder sb = new StringBuilder();

            foreach (var column in columns)
            {
                // The builder is empty only before the first column, so its length decides whether
                // a comma is needed.
                if (sb.Length > 0)
                {
                    sb.Append(", ");
                }
                sb.AppendLine($"{column}");
            }

            StringBuilder result = new StringBuilder();
            result.AppendLine($" INSERT INTO {destinationTableName} ");
            result.AppendLine("( ");
            result.AppendLine($"{sb.ToString()}");
            result.AppendLine(") ");
            result.AppendLine("SELECT ");
            result.AppendLine($"{sb.ToString()}");
            result.AppendLine($" FROM   {sourceTableName} ");
            if (!string.IsNullOrEmpty(where))
            {
                result.AppendLine(@where);
            }
            return result.ToString();
        }

        /// <summary>
        /// Doubles single quotes so the value can sit inside a '...' literal, as in it's becoming
        /// it''s. A null stays null, which string interpolation writes as nothing.
        /// </summary>
        private static string EscapeSqlLiteral(string value)
        {
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// Doubles closing brackets so the value can sit inside [...], as in a]b becoming a]]b.
        /// Quotes pass through unchanged.
        /// </summary>
        private static string EscapeSqlIdentifier(string value)
        {
            return value?.Replace("]", "]]");
        }
    }
}
