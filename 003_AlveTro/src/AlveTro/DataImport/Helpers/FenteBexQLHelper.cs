/*
 * Builds T-SQL script text for SQL Server tables used during data import: dropping, creating,
 * dropping then recreating, truncating, or indexing StoreNumber. GetSQL is the only public entry
 * point. It settles the table name, normalises the operation through TableOperation, and for
 * creation picks one of four column layouts through TableLayout and Table_Create. Each private
 * builder returns a list of script fragments, and the AppendLines extension writes them one per
 * line into a single StringBuilder, so the returned string is one batch for the caller to run.
 * Nothing is executed here and no state is kept between calls.
 */
using AlveTro.Common.Enums;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace AlveTro.DataImport.Helpers
{
    /// <summary>
    /// Holds no fields; each call builds its own lists and StringBuilder and only returns text.
    /// </summary>
    public static class FenteBexQLHelper
    {

        /// <summary>
        /// Returns the script for one operation on one table. tableName overrides the table's name;
        /// left empty, the enum member's name is used. For example, MM2TableEnum.Store with no name
        /// gives a table called Store, while mmTableEnum still picks the column layout. An
        /// operation that TableOperation does not map to one of the five handled cases yields an
        /// empty string rather than an error.
        /// </summary>
        public static string GetSQL(SQLOperationEnum operation, MM2TableEnum mmTableEnum, string tableName = "" )
        {
            // Collects every fragment in the order the cases append them, so a combined case keeps
            // its statements in that order.
            StringBuilder sb = new StringBuilder();
            // Null and empty both count as no name given, and the enum name then passes through
            // the same character filter below.
            if (string.IsNullOrEmpty(tableName))
                tableName = mmTableEnum.ToString();

            // Table names are placed into the script text, keep identifier characters only
            tableName = Regex.Replace(tableName, @"[^\w]", string.Empty);

            // Each case appends whole statements, so the result can be run as one batch.
            // Table_IndexStoreNumber expects the table to already exist. Callers name an operation
            // by any of its names; TableOperation gives the one the cases read.
            switch (TableOperation(operation))
            {
                // Emits the drop-if-present and create pair for IX_<table>_StoreNumber. With table
                // Store, the index is IX_Store_StoreNumber on dbo.Store.
                case SQLOperationEnum.Table_IndexStoreNumber:
                    sb.AppendLines(StoreNumber_Index(tableName));
                    break;

                // Only the drop. When the table is absent the script does nothing, because the
                // whole drop body sits inside its existence check.
                case SQLOperationEnum.Table_Drop:
                    sb.AppendLines(Table_Drop(tableName));
                    break;

                // Creation is guarded by IF NOT EXISTS, so running it against an existing table
                // leaves that table and its rows as they are, even if its columns differ from the
                // layout.
                case SQLOperationEnum.Table_Create:
                    sb.AppendLines(Table_Create(mmTableEnum, tableName));
                    break;

                // Order matters: drop first, so the create's IF NOT EXISTS then finds no table and
                // builds it fresh. The reverse order would create nothing on an existing table and
                // then drop it. If mmTableEnum maps to no layout, Table_Create returns nothing and
                // this case only drops.
                case SQLOperationEnum.Table_DropAndCreate:
                    sb.AppendLines(Table_Drop(tableName));
                    sb.AppendLines(Table_Create(mmTableEnum, tableName));
                    break;

                // Removes rows but keeps the table's columns, key and indexes.
                case SQLOperationEnum.Table_TruncateTable:
                    sb.AppendLines(Table_Truncate(tableName));
                    break;
            }

            // AppendLine ends every fragment with a newline, so fragments that split one
            // statement, such as the IF and DROP INDEX lines, still read as one statement.
            return sb.ToString();
        }

        /// <summary>
        /// Chooses the layout from the enum value, not from tableName, so a custom name still gets
        /// the columns of mmTableEnum's layout. TableLayout first folds the alternate main-table
        /// names into MainTable or MainTable_v2. Any value left outside the four layouts below gets
        /// an empty list.
        /// </summary>
        static List<string> Table_Create(MM2TableEnum mmTableEnum, string tableName)
        {
            List<string> list = new List<string>();
            // Example: MM2TableEnum.StoreMainTable folds to MainTable and gets Table_mainTable's
            // columns under whatever name was passed in.
            switch (TableLayout(mmTableEnum))
            {
                // Store and Store_v2 share the same columns in the same order; v2 adds an ID
                // identity column and keys on it.
                case MM2TableEnum.Store:
                    list.AddRange(Table_Store(tableName));
                    break;

                case MM2TableEnum.Store_v2:
                    list.AddRange(Table_Store_v2(tableName));
                    break;

                // MainTable keys rows by (SKU, StoreNumber); MainTable_v2 keys them by an ID
                // identity instead.
                case MM2TableEnum.MainTable:
                    list.AddRange(Table_mainTable(tableName));
                    break;
                case MM2TableEnum.MainTable_v2:
                    list.AddRange(Table_mainTable_v2(tableName));
                    break;
            }
            // Empty when no layout matched, in which case GetSQL appends nothing for the create.
            return list;
        }

        /// <summary>
        /// The operation names appended after the first five name those five a second time.
        /// </summary>
        static SQLOperationEnum TableOperation(SQLOperationEnum operation) => operation switch
        {
            SQLOperationEnum.Drop or SQLOperationEnum.drop or SQLOperationEnum.DropTable => SQLOperationEnum.Table_Drop,
            SQLOperationEnum.CreateIfNotExists or SQLOperationEnum.Create or SQLOperationEnum.CreateTable => SQLOperationEnum.Table_Create,
            SQLOperationEnum.DropandCreate or SQLOperationEnum.DropCreate or SQLOperationEnum.DropTableThenCreate => SQLOperationEnum.Table_DropAndCreate,
            SQLOperationEnum.Truncate => SQLOperationEnum.Table_TruncateTable,
            SQLOperationEnum.CreateStoreNumberIndex => SQLOperationEnum.Table_IndexStoreNumber,
            _ => operation,
        };

        /// <summary>
        /// Every table the callers create as a main table, under whichever name, takes the main
        /// table layout.
        /// </summary>
        static MM2TableEnum TableLayout(MM2TableEnum mmTableEnum) => mmTableEnum switch
        {
            MM2TableEnum.mainTable or MM2TableEnum.maintable or MM2TableEnum.MainTable_Table or MM2TableEnum.StoreMainTable
                or MM2TableEnum.MerchGroupMainTable or MM2TableEnum.MainTableTempStoreCatalog => MM2TableEnum.MainTable,
            MM2TableEnum.mainTable_v2 => MM2TableEnum.MainTable_v2,
            _ => mmTableEnum,
        };

        #region Core Func

        /// <summary>
        /// Writes each item as its own line. Taking ICollection lets any list of fragments be
        /// passed, and Convert.ToString turns a null item into an empty line instead of throwing.
        /// </summary>
        static void AppendLines(this StringBuilder builder, ICollection collection)
        {
            foreach (var item in collection)
            {
                builder.AppendLine(Convert.ToString(item));
            }
        }
        #endregion

        #region SQL Builder

        /// <summary>
        /// Builds a script that removes any index named IX_&lt;table&gt;_StoreNumber and then
        /// creates it as a nonclustered index on dbo.&lt;table&gt;(StoreNumber). Only the DROP
        /// INDEX is governed by IF EXISTS; the CREATE runs every time, so rerunning the script
        /// still ends with exactly one such index. The table must already have a StoreNumber
        /// column, which all four layouts provide.
        /// </summary>
        static List<string> StoreNumber_Index(string tableName)
        {
            List<string> data = new List<string>();
            // sys.indexes is searched by index name alone. The N prefix makes the literal Unicode,
            // to match the nvarchar name column.
            data.Add("IF EXISTS(SELECT name FROM sys.indexes ");
            // Index names embed the table name, so each table gets its own index name.
            data.Add("WHERE name = N'IX_" + tableName + "_StoreNumber') ");
            // The semicolon ends the IF-governed statement, so the CREATE on the next line is
            // unconditional.
            data.Add($"DROP INDEX IX_{tableName}_StoreNumber ON dbo.{tableName}; ");
            // Nonclustered, because the table's clustered index is its primary key.
            data.Add("CREATE NONCLUSTERED INDEX IX_" + tableName + "_StoreNumber ");
            // The dbo prefix puts the index on the dbo table whatever the connection's default
            // schema.
            data.Add("ON dbo." + tableName + "(StoreNumber); ");

            return data;
        }

        /// <summary>
        /// Builds the CREATE TABLE for the first main layout inside an IF NOT EXISTS ... BEGIN ...
        /// END block. The primary key is clustered on (SKU, StoreNumber), so a SKU may appear once
        /// per store, and a second insert of the same pair fails because IGNORE_DUP_KEY is OFF.
        /// Prices and margins are decimal(18, 2), so a margin of 0.3456 is stored as 0.35.
        /// </summary>
        static List<string> Table_mainTable(string tableName)
        {
            List<string> data = new List<string>();
            // The existence check looks up sysobjects by name with xtype 'U', meaning a user
            // table, and does not look at the schema, while the CREATE targets dbo.
            data.Add("IF NOT EXISTS(SELECT * FROM sysobjects WHERE name = '" + tableName + "' and xtype = 'U') ");
            data.Add("BEGIN ");
            // tableName has already been reduced to word characters; the square brackets only
            // delimit it.
            data.Add("CREATE TABLE [dbo].[" + tableName + "]( ");
            // StoreNumber and SKU are NOT NULL because they form the primary key. Every other
            // column accepts NULL, so a row can be inserted with these two alone.
            data.Add("[StoreNumber] [nvarchar](10) NOT NULL, ");
            data.Add("[SKU] [nvarchar](25) NOT NULL, ");
            data.Add("[Description] [nvarchar](100) NULL, ");
            data.Add("[Description2] [nvarchar](100) NULL, ");
            data.Add("[Dept] [nvarchar](50) NULL, ");
            data.Add("[Dept2] [nvarchar](50) NULL, ");
            data.Add("[Class] [nvarchar](50) NULL, ");
            data.Add("[Class2] [nvarchar](50) NULL, ");
            data.Add("[ProductGroup] [nvarchar](50) NULL, ");
            data.Add("[ProductGroup2] [nvarchar](50) NULL, ");
            data.Add("[Location] [nvarchar](50) NULL, ");
            data.Add("[Vendor] [nvarchar](50) NULL, ");

            data.Add("[PrimeVendor] [nvarchar](50) NULL, ");
            data.Add("[VendorNumber] [nvarchar](10) NULL, ");
            data.Add("[VendorName] [nvarchar](60) NULL, ");

            data.Add("[AVendor] [nvarchar](50) NULL, ");
            data.Add("[MemberMargin] [decimal](18, 2) NULL, ");
            data.Add("[PersonalSKU] [nvarchar](50) NULL, ");
            data.Add("[MemberRetail] [decimal](18, 2) NULL, ");
            data.Add("[AltSKU] [nvarchar](50) NULL, ");
            data.Add("[Retail] [decimal](18, 2) NULL, ");
            data.Add("[Level1] [decimal](18, 2) NULL, ");
            data.Add("[Level2] [decimal](18, 2) NULL, ");
            data.Add("[Level3] [decimal](18, 2) NULL, ");
            data.Add("[Level4] [decimal](18, 2) NULL, ");
            data.Add("[Level5] [decimal](18, 2) NULL, ");
            data.Add("[CurrentPrice] [decimal](18, 2) NULL, ");
            data.Add("[CMargin] [decimal](18, 2) NULL, ");
            data.Add("[FuturePrice] [decimal](18, 2) NULL, ");
            data.Add("[FMargin] [decimal](18, 2) NULL, ");
            data.Add("[OnHand] [decimal](18, 2) NULL, ");
            data.Add("[History0] [decimal](18, 2) NULL, ");
            data.Add("[History1] [decimal](18, 2) NULL, ");
            data.Add("[History2] [decimal](18, 2) NULL, ");
            data.Add("[History3] [decimal](18, 2) NULL, ");
            data.Add("[History4] [decimal](18, 2) NULL, ");
            data.Add("[History5] [decimal](18, 2) NULL, ");
            data.Add("[History6] [decimal](18, 2) NULL, ");
            data.Add("[History7] [decimal](18, 2) NULL, ");
            data.Add("[History8] [decimal](18, 2) NULL, ");
            data.Add("[History9] [decimal](18, 2) NULL, ");
            data.Add("[History10] [decimal](18, 2) NULL, ");
            data.Add("[History11] [decimal](18, 2) NULL, ");
            data.Add("[History12] [decimal](18, 2) NULL, ");
            data.Add("[Last12] [decimal](18, 2) NULL, ");
            data.Add("[Impact] [decimal](18, 2) NULL, ");
            // StoreCost, Cost, Cost2 and ReplacementCost are float, an approximate type, unlike
            // the decimal(18, 2) columns around them, so values read back can carry binary
            // rounding.
            data.Add("[StoreCost] [float] NULL, ");
            data.Add("[Cost] [float] NULL, ");
            data.Add("[Cost2] [float] NULL, ");
            data.Add("[ReplacementCost] [float] NULL, ");
            data.Add("[AverageCost] [decimal](18, 2) NULL, ");
            data.Add("[AverageCostInventoryValue] [decimal](18, 2) NULL, ");
            data.Add("[AverageCostGMROI] [decimal](18, 2) NULL, ");
            data.Add("[ItemWeight] [decimal](18, 2) NULL, ");
            data.Add("[WeightUnit] [nvarchar](5) NULL, ");
            data.Add("[sVelocity] [nvarchar](5) NULL, ");
            data.Add("[VelocityCode] [nvarchar](2) NULL, ");
            data.Add("[PricingStrategy] [nvarchar](5) NULL, ");
            data.Add("[MfgNumber] [nvarchar](24) NULL, ");
            data.Add("[User1] [nvarchar](50) NULL, ");
            data.Add("[User2] [nvarchar](50) NULL, ");
            data.Add("[User3] [nvarchar](50) NULL, ");
            data.Add("[User4] [nvarchar](50) NULL, ");
            data.Add("[User5] [nvarchar](50) NULL, ");
            data.Add("[UserM] [nvarchar](50) NULL, ");
            data.Add("[UserS] [nvarchar](50) NULL, ");
            data.Add("[UserO] [nvarchar](50) NULL, ");
            data.Add("[UserP] [nvarchar](50) NULL, ");
            data.Add("[UserE1] [nvarchar](50) NULL, ");
            data.Add("[UserE2] [nvarchar](50) NULL, ");
            data.Add("[UserE3] [nvarchar](50) NULL, ");
            data.Add("[UserE4] [nvarchar](50) NULL, ");
            data.Add("[UserE5] [nvarchar](50) NULL, ");
            data.Add("[CreateDate] [datetime] NULL, ");
            data.Add("[LastUpdate] [datetime] NULL, ");
            data.Add("[LastPriceChange] [datetime] NULL, ");
            data.Add("[InvChg] [nvarchar](50) NULL, ");
            data.Add("[DiscoveryC] [nvarchar](50) NULL, ");
            data.Add("[DiscoveryN] [nvarchar](50) NULL, ");
            data.Add("[DiscoveryS] [nvarchar](50) NULL, ");
            data.Add("[DiscoveryU] [nvarchar](50) NULL, ");
            data.Add("[HDLChg] [nvarchar](50) NULL, ");
            data.Add("[PrivateLabel] [nvarchar](1) NULL, ");
            data.Add("[Comp1] [decimal](18, 2) NULL, ");
            data.Add("[Comp2] [decimal](18, 2) NULL, ");
            data.Add("[Comp3] [decimal](18, 2) NULL, ");
            data.Add("[Comp4] [decimal](18, 2) NULL, ");
            data.Add("[Comp5] [decimal](18, 2) NULL, ");
            data.Add("[CompA] [nvarchar](50) NULL, ");
            data.Add("[DOM] [float] NULL, ");
            data.Add("[RDOM] [float] NULL, ");
            data.Add("[PL] [nvarchar](50) NULL, ");
            data.Add("[PLV] [decimal](18, 2) NULL, ");
            data.Add("[TaxRate] [decimal](18, 2) NULL, ");
            data.Add("[CExTaxRate] [decimal](18, 2) NULL, ");
            data.Add("[FExTaxRate] [decimal](18, 2) NULL, ");
            data.Add("[CompMemo] [nvarchar](50) NULL, ");
            data.Add("[LastVChange] [nvarchar](50) NULL, ");
            data.Add("[LastSChange] [nvarchar](50) NULL, ");
            // OrderMultiple is int in this layout but nvarchar(50) in the other three, so code
            // reading it must know which layout the table has.
            data.Add("[OrderMultiple] [int] NULL, ");
            data.Add("[OrderMultipleSKU] [nvarchar](50) NULL, ");
            data.Add("[PSRule] [nvarchar](200) NULL, ");
            // nvarchar(MAX) data is placed in the filegroup named by TEXTIMAGE_ON below.
            data.Add("[PSRuleHistory] [nvarchar](MAX) NULL, ");
            data.Add("[CPSybefenRetailVar] [decimal](18, 2) NULL, ");
            data.Add("[FPSybefenRetailVar] [decimal](18, 2) NULL, ");
            data.Add("[CPFPVar] [decimal](18, 2) NULL, ");
            data.Add("[CPL1Var] [decimal](18, 2) NULL, ");
            data.Add("[FPL1Var] [decimal](18, 2) NULL, ");
            data.Add("[CPL2Var] [decimal](18, 2) NULL, ");
            data.Add("[FPL2Var] [decimal](18, 2) NULL, ");
            data.Add("[C1CPVar] [decimal](18, 2) NULL, ");
            data.Add("[C1FPVar] [decimal](18, 2) NULL, ");
            data.Add("[C2CPVar] [decimal](18, 2) NULL, ");
            data.Add("[C2FPVar] [decimal](18, 2) NULL, ");
            data.Add("[C3CPVar] [decimal](18, 2) NULL, ");
            data.Add("[C3FPVar] [decimal](18, 2) NULL, ");
            data.Add("[C4CPVar] [decimal](18, 2) NULL, ");
            data.Add("[C4FPVar] [decimal](18, 2) NULL, ");
            data.Add("[C5CPVar] [decimal](18, 2) NULL, ");
            data.Add("[C5FPVar] [decimal](18, 2) NULL, ");
            data.Add("[RetailZone] [decimal](18, 2) NULL, ");
            data.Add("[Level1Zone] [decimal](18, 2) NULL, ");
            data.Add("[Level2Zone] [decimal](18, 2) NULL, ");
            data.Add("[Level3Zone] [decimal](18, 2) NULL, ");
            data.Add("[Level4Zone] [decimal](18, 2) NULL, ");
            data.Add("[Level5Zone] [decimal](18, 2) NULL, ");
            data.Add("[HasZonePricing] [nvarchar](1) NULL, ");
            data.Add("[Sybefen_MSUChangeDate] [datetime] NULL, ");
            data.Add("[Sybefen_MSURetail] [decimal](18, 2) NULL, ");
            data.Add("[Sybefen_MSURetailPrior] [decimal](18, 2) NULL, ");
            data.Add("[Sybefen_SybefenRetailNew] [decimal](18, 2) NULL, ");
            data.Add("[Sybefen_KVISku] [bit] NULL, ");
            data.Add("[Sybefen_KVCSku] [bit] NULL, ");
            data.Add("[Sybefen_Conv] [nvarchar](8) NULL, ");
            data.Add("[Sybefen_Nbr] [nvarchar](8) NULL, ");
            data.Add("[Sybefen_Sup] [nvarchar](8) NULL, ");
            data.Add("[Sybefen_Ult] [nvarchar](8) NULL, ");
            data.Add("[Sybefen_MapPriceAmt] [decimal](18, 2) NULL, ");
            data.Add("[Sybefen_ImapPriceAmt] [decimal](18, 2) NULL, ");
            data.Add("[Sybefen_MapLastUpdate] [datetime] NULL, ");
            data.Add("[DRAVEZA_Vision1Cost] [decimal](18, 2) NULL, ");
            data.Add("[DRAVEZA_Classic3Cost] [decimal](18, 2) NULL, ");
            data.Add("[DRAVEZA_PAR1Cost] [decimal](18, 2) NULL, ");
            data.Add("[DRAVEZA_SuggestedRetail] [decimal](18, 2) NULL, ");
            data.Add("[ListPrice] [decimal](18, 2) NULL, ");
            data.Add("[MfgCost] [decimal](18, 2) NULL, ");
            data.Add("[DRAVEZA_SuggClassicMargin] [decimal](18, 2) NULL, ");
            data.Add("[DRAVEZA_SuggVisionMargin] [decimal](18, 2) NULL, ");
            data.Add("[DRAVEZA_SuggPARMargin] [decimal](18, 2) NULL, ");
            data.Add("[DRAVEZA_SubstituteItem] [nvarchar](6) NULL, ");
            data.Add("[DRAVEZA_SubstituteItem2] [nvarchar](6) NULL, ");
            data.Add("[DRAVEZA_StatusCode] [nvarchar](1) NULL, ");
            data.Add("[DRAVEZA_Taxonomy1] [nvarchar](5) NULL, ");
            data.Add("[DRAVEZA_Taxonomy2] [nvarchar](5) NULL, ");
            data.Add("[DRAVEZA_Taxonomy3] [nvarchar](5) NULL, ");
            data.Add("[DRAVEZA_Taxonomy4] [nvarchar](5) NULL, ");
            data.Add("[DRAVEZA_Taxonomy1Desc] [nvarchar](50) NULL, ");
            data.Add("[DRAVEZA_Taxonomy2Desc] [nvarchar](50) NULL, ");
            data.Add("[DRAVEZA_Taxonomy3Desc] [nvarchar](50) NULL, ");
            data.Add("[DRAVEZA_Taxonomy4Desc] [nvarchar](50) NULL, ");
            data.Add("[tablememberpurchases] [nvarchar](384) NULL, ");
            data.Add("[lineitemkeyPH] [int] NULL, ");
            data.Add("[ExceptionIcon] [int] NULL, ");
            data.Add("[filekey] [int] NULL, ");
            data.Add("[costCode] [nvarchar](20) NULL, ");
            data.Add("[Lock] [nvarchar](1) NULL, ");
            data.Add("[VendorOwned] [nvarchar](5) NULL, ");
            // Every column line ends with a comma so this constraint can follow directly. A new
            // column goes before this line, with its own trailing comma.
            data.Add(" CONSTRAINT [PK_" + tableName + "] PRIMARY KEY CLUSTERED  ");
            data.Add("( ");
            data.Add("[SKU] ASC, ");
            data.Add("[StoreNumber] ASC ");
            // Each option written here equals SQL Server's default. ON [PRIMARY] places the key's
            // index on the primary filegroup.
            data.Add(")WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY] ");
            // Closes the column list; both table rows and large-value data go to the PRIMARY
            // filegroup.
            data.Add(") ON [PRIMARY] TEXTIMAGE_ON [PRIMARY] ");
            // Ends the BEGIN block, so the whole CREATE TABLE is skipped when the table exists.
            data.Add("END ");

            return data;
        }


        /// <summary>
        /// Builds the second main layout, also guarded by IF NOT EXISTS. It keys on an ID identity
        /// rather than on (SKU, StoreNumber), so the database does not stop the same SKU and store
        /// from appearing twice. Column order differs from Table_mainTable, and several margin and
        /// variance columns are decimal(18, 4), so 0.3456 is kept as 0.3456 rather than rounded to
        /// 0.35.
        /// </summary>
        static List<string> Table_mainTable_v2(string tableName)
        {
            List<string> data = new List<string>();
            // Same guard as the first layout: an existing table of that name, in whichever layout,
            // is left untouched.
            data.Add("IF NOT EXISTS(SELECT * FROM sysobjects WHERE name = '" + tableName + "' and xtype = 'U') ");
            data.Add("BEGIN ");
            data.Add("CREATE TABLE [dbo].[" + tableName + "]( ");
            // IDENTITY(1,1) gives the first row ID 1 and each later insert the next value, so
            // inserts leave this column out.
            data.Add("[ID] [int] IDENTITY(1,1) NOT NULL, ");
            data.Add("[StoreNumber] [nvarchar](10) NOT NULL, ");
            data.Add("[SKU] [nvarchar](25) NOT NULL, ");
            data.Add("[Dept] [nvarchar](50) NULL, ");
            data.Add("[Dept2] [nvarchar](50) NULL, ");
            data.Add("[Class] [nvarchar](50) NULL, ");
            data.Add("[Class2] [nvarchar](50) NULL, ");
            data.Add("[ProductGroup] [nvarchar](50) NULL, ");
            data.Add("[ProductGroup2] [nvarchar](50) NULL, ");
            data.Add("[Vendor] [nvarchar](50) NULL, ");
            data.Add("[MemberMargin] [decimal](18, 2) NULL, ");
            data.Add("[PersonalSKU] [nvarchar](50) NULL, ");
            data.Add("[MemberRetail] [decimal](18, 2) NULL, ");
            data.Add("[AltSKU] [nvarchar](50) NULL, ");
            data.Add("[Description] [nvarchar](100) NULL, ");
            data.Add("[Description2] [nvarchar](100) NULL, ");
            data.Add("[Location] [nvarchar](50) NULL, ");
            data.Add("[Retail] [decimal](18, 2) NULL, ");
            data.Add("[Level1] [decimal](18, 2) NULL, ");
            data.Add("[Level2] [decimal](18, 2) NULL, ");
            data.Add("[Level3] [decimal](18, 2) NULL, ");
            data.Add("[Level4] [decimal](18, 2) NULL, ");
            data.Add("[Level5] [decimal](18, 2) NULL, ");
            data.Add("[CreateDate] [datetime] NULL, ");
            data.Add("[LastUpdate] [datetime] NULL, ");
            data.Add("[LastPriceChange] [datetime] NULL, ");
            // Discontinued and DiscontinuedDate appear only in this layout among the four.
            data.Add("[Discontinued] [bit] NULL, ");
            data.Add("[DiscontinuedDate] [datetime] NULL, ");
            data.Add("[StoreCost] [float] NULL, ");
            data.Add("[Cost] [float] NULL, ");
            data.Add("[Cost2] [float] NULL, ");
            data.Add("[CurrentPrice] [decimal](18, 2) NULL, ");
            // Four decimal places here against two for CMargin in the first main layout.
            data.Add("[CMargin] [decimal](18, 4) NULL, ");
            data.Add("[FuturePrice] [decimal](18, 2) NULL, ");
            data.Add("[FMargin] [decimal](18, 4) NULL, ");
            data.Add("[Last12] [decimal](18, 2) NULL, ");
            data.Add("[Impact] [decimal](18, 2) NULL, ");
            data.Add("[OnHand] [decimal](18, 2) NULL, ");
            data.Add("[InvChg] [nvarchar](50) NULL, ");
            data.Add("[sVelocity] [nvarchar](5) NULL, ");
            data.Add("[VelocityCode] [nvarchar](2) NULL, ");
            data.Add("[PricingStrategy] [nvarchar](5) NULL, ");
            data.Add("[DiscoveryC] [nvarchar](50) NULL, ");
            data.Add("[DiscoveryN] [nvarchar](50) NULL, ");
            data.Add("[DiscoveryS] [nvarchar](50) NULL, ");
            data.Add("[DiscoveryU] [nvarchar](50) NULL, ");
            data.Add("[PrimeVendor] [nvarchar](50) NULL, ");
            data.Add("[VendorNumber] [nvarchar](10) NULL, ");
            data.Add("[VendorName] [nvarchar](60) NULL, ");
            data.Add("[MfgNumber] [nvarchar](24) NULL, ");
            data.Add("[HDLChg] [nvarchar](50) NULL, ");
            data.Add("[PrivateLabel] [nvarchar](1) NULL, ");
            data.Add("[Comp1] [decimal](18, 2) NULL, ");
            data.Add("[Comp2] [decimal](18, 2) NULL, ");
            data.Add("[Comp3] [decimal](18, 2) NULL, ");
            data.Add("[Comp4] [decimal](18, 2) NULL, ");
            data.Add("[Comp5] [decimal](18, 2) NULL, ");
            data.Add("[CompA] [nvarchar](50) NULL, ");
            data.Add("[DOM] [float] NULL, ");
            data.Add("[RDOM] [float] NULL, ");
            data.Add("[PL] [nvarchar](50) NULL, ");
            data.Add("[PLV] [decimal](18, 2) NULL, ");
            data.Add("[TaxRate] [decimal](18, 2) NULL, ");
            data.Add("[CExTaxRate] [decimal](18, 2) NULL, ");
            data.Add("[FExTaxRate] [decimal](18, 2) NULL, ");
            data.Add("[History0] [decimal](18, 2) NULL, ");
            data.Add("[History1] [decimal](18, 2) NULL, ");
            data.Add("[History2] [decimal](18, 2) NULL, ");
            data.Add("[History3] [decimal](18, 2) NULL, ");
            data.Add("[History4] [decimal](18, 2) NULL, ");
            data.Add("[History5] [decimal](18, 2) NULL, ");
            data.Add("[History6] [decimal](18, 2) NULL, ");
            data.Add("[History7] [decimal](18, 2) NULL, ");
            data.Add("[History8] [decimal](18, 2) NULL, ");
            data.Add("[History9] [decimal](18, 2) NULL, ");
            data.Add("[History10] [decimal](18, 2) NULL, ");
            data.Add("[History11] [decimal](18, 2) NULL, ");
            data.Add("[History12] [decimal](18, 2) NULL, ");
            data.Add("[CompMemo] [nvarchar](50) NULL, ");
            data.Add("[LastVChange] [nvarchar](50) NULL, ");
            data.Add("[LastSChange] [nvarchar](50) NULL, ");
            data.Add("[AVendor] [nvarchar](50) NULL, ");
            // Text here, where Table_mainTable declares it as int.
            data.Add("[OrderMultiple] [nvarchar](50) NULL, ");
            data.Add("[OrderMultipleSKU] [nvarchar](50) NULL, ");
            // DEFAULT 0 fills Formula1 to Formula5 with 0 when an insert omits them. An insert
            // that supplies NULL explicitly still stores NULL.
            data.Add("[Formula1] [decimal](18, 4) NULL DEFAULT 0, ");
            data.Add("[Formula2] [decimal](18, 4) NULL DEFAULT 0, ");
            data.Add("[Formula3] [decimal](18, 4) NULL DEFAULT 0, ");
            data.Add("[Formula4] [decimal](18, 4) NULL DEFAULT 0, ");
            data.Add("[Formula5] [decimal](18, 4) NULL DEFAULT 0, ");
            data.Add("[PSRule] [nvarchar](200) NULL, ");
            data.Add("[PSRuleHistory] [nvarchar](MAX) NULL, ");
            data.Add("[CPSybefenRetailVar] [decimal](18, 2) NULL, ");
            data.Add("[FPSybefenRetailVar] [decimal](18, 2) NULL, ");
            data.Add("[CPFPVar] [decimal](18, 4) NULL, ");
            data.Add("[CPFPDif] [decimal](18, 4) NULL, ");
            data.Add("[CPL1Var] [decimal](18, 4) NULL, ");
            data.Add("[FPL1Var] [decimal](18, 4) NULL, ");
            data.Add("[CPL2Var] [decimal](18, 4) NULL, ");
            data.Add("[FPL2Var] [decimal](18, 4) NULL, ");
            data.Add("[C1CPVar] [decimal](18, 4) NULL, ");
            data.Add("[C1FPVar] [decimal](18, 4) NULL, ");
            data.Add("[C2CPVar] [decimal](18, 4) NULL, ");
            data.Add("[C2FPVar] [decimal](18, 4) NULL, ");
            data.Add("[C3CPVar] [decimal](18, 4) NULL, ");
            data.Add("[C3FPVar] [decimal](18, 4) NULL, ");
            data.Add("[C4CPVar] [decimal](18, 4) NULL, ");
            data.Add("[C4FPVar] [decimal](18, 4) NULL, ");
            data.Add("[C5CPVar] [decimal](18, 4) NULL, ");
            data.Add("[C5FPVar] [decimal](18, 4) NULL, ");
            data.Add("[User1] [nvarchar](50) NULL, ");
            data.Add("[User2] [nvarchar](50) NULL, ");
            data.Add("[User3] [nvarchar](50) NULL, ");
            data.Add("[User4] [nvarchar](50) NULL, ");
            data.Add("[User5] [nvarchar](50) NULL, ");
            data.Add("[UserM] [nvarchar](50) NULL, ");
            data.Add("[UserS] [nvarchar](50) NULL, ");
            data.Add("[UserO] [nvarchar](50) NULL, ");
            data.Add("[UserP] [nvarchar](50) NULL, ");
            data.Add("[ReplacementCost] [float] NULL, ");
            data.Add("[AverageCost] [decimal](18, 2) NULL, ");
            data.Add("[AverageCostInventoryValue] [decimal](18, 2) NULL, ");
            data.Add("[AverageCostGMROI] [decimal](18, 2) NULL, ");
            data.Add("[ItemWeight] [decimal](18, 2) NULL, ");
            data.Add("[WeightUnit] [nvarchar](5) NULL, ");
            data.Add("[UserE1] [nvarchar](50) NULL, ");
            data.Add("[UserE2] [nvarchar](50) NULL, ");
            data.Add("[UserE3] [nvarchar](50) NULL, ");
            data.Add("[UserE4] [nvarchar](50) NULL, ");
            data.Add("[UserE5] [nvarchar](50) NULL, ");
            data.Add("[Sybefen_MSUChangeDate] [datetime] NULL, ");
            data.Add("[Sybefen_MSURetail] [decimal](18, 2) NULL, ");
            data.Add("[Sybefen_MSURetailPrior] [decimal](18, 2) NULL, ");
            data.Add("[Sybefen_SybefenRetailNew] [decimal](18, 2) NULL, ");
            data.Add("[Sybefen_KVISku] [bit] NULL, ");
            data.Add("[Sybefen_KVCSku] [bit] NULL, ");
            data.Add("[Sybefen_Conv] [nvarchar](8) NULL, ");
            data.Add("[Sybefen_Nbr] [nvarchar](8) NULL, ");
            data.Add("[Sybefen_Sup] [nvarchar](8) NULL, ");
            data.Add("[Sybefen_Ult] [nvarchar](8) NULL, ");
            data.Add("[Sybefen_MapPriceAmt] [decimal](18, 2) NULL, ");
            data.Add("[Sybefen_ImapPriceAmt] [decimal](18, 2) NULL, ");
            data.Add("[Sybefen_MapLastUpdate] [datetime] NULL, ");
            data.Add("[DRAVEZA_Vision1Cost] [decimal](18, 2) NULL, ");
            data.Add("[DRAVEZA_Classic3Cost] [decimal](18, 2) NULL, ");
            data.Add("[DRAVEZA_PAR1Cost] [decimal](18, 2) NULL, ");
            data.Add("[DRAVEZA_SuggestedRetail] [decimal](18, 2) NULL, ");
            data.Add("[ListPrice] [decimal](18, 2) NULL, ");
            data.Add("[MfgCost] [decimal](18, 2) NULL, ");
            data.Add("[DRAVEZA_SuggClassicMargin] [decimal](18, 4) NULL, ");
            data.Add("[DRAVEZA_SuggVisionMargin] [decimal](18, 4) NULL, ");
            data.Add("[DRAVEZA_SuggPARMargin] [decimal](18, 4) NULL, ");
            data.Add("[DRAVEZA_SubstituteItem] [nvarchar](6) NULL, ");
            data.Add("[DRAVEZA_SubstituteItem2] [nvarchar](6) NULL, ");
            data.Add("[DRAVEZA_StatusCode] [nvarchar](1) NULL, ");
            data.Add("[DRAVEZA_Taxonomy1] [nvarchar](5) NULL, ");
            data.Add("[DRAVEZA_Taxonomy2] [nvarchar](5) NULL, ");
            data.Add("[DRAVEZA_Taxonomy3] [nvarchar](5) NULL, ");
            data.Add("[DRAVEZA_Taxonomy4] [nvarchar](5) NULL, ");
            data.Add("[DRAVEZA_Taxonomy1Desc] [nvarchar](50) NULL, ");
            data.Add("[DRAVEZA_Taxonomy2Desc] [nvarchar](50) NULL, ");
            data.Add("[DRAVEZA_Taxonomy3Desc] [nvarchar](50) NULL, ");
            data.Add("[DRAVEZA_Taxonomy4Desc] [nvarchar](50) NULL, ");
            data.Add("[lineitemkeyPH] [int] NULL, ");
            data.Add("[ExceptionIcon] [int] NULL, ");
            data.Add("[filekey] [int] NULL, ");
            data.Add("[tablememberpurchases] [nvarchar](384) NULL, ");
            data.Add("[costCode] [nvarchar](20) NULL, ");
            data.Add("[RetailZone] [decimal](18, 2) NULL, ");
            data.Add("[Level1Zone] [decimal](18, 2) NULL, ");
            data.Add("[Level2Zone] [decimal](18, 2) NULL, ");
            data.Add("[Level3Zone] [decimal](18, 2) NULL, ");
            data.Add("[Level4Zone] [decimal](18, 2) NULL, ");
            data.Add("[Level5Zone] [decimal](18, 2) NULL, ");
            data.Add("[VendorOwned] [nvarchar](5) NULL, ");
            data.Add("[Lock] [nvarchar](1) NULL, ");
            data.Add("[HasZonePricing] [nvarchar](1) NULL, ");
            // StoreGroup, UPC, ProductCode and the UserDatetime columns are absent from
            // Table_mainTable.
            data.Add("[StoreGroup] [nvarchar](10) NULL, ");
            data.Add("[UPC] [nvarchar](25) NULL, ");
            data.Add("[ProductCode] [nvarchar](10) NULL, ");
            data.Add("[UserDatetime1] [datetime] NULL, ");
            data.Add("[UserDatetime2] [datetime] NULL, ");
            data.Add("[UserDatetime3] [datetime] NULL, ");

            // The key is named PK_<table>, so two tables built from the same layout do not clash
            // on constraint names.
            data.Add(" CONSTRAINT [PK_" + tableName + "] PRIMARY KEY CLUSTERED  ");
            data.Add("( ");
            data.Add("[ID] ASC ");
            // The omitted options take SQL Server defaults, which equal the values spelled out in
            // the (SKU, StoreNumber) layouts.
            data.Add(")WITH (STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF) ON [PRIMARY] ");
            data.Add(") ON [PRIMARY] TEXTIMAGE_ON [PRIMARY] ");
            data.Add("END ");

            return data;
        }

        /// <summary>
        /// Builds the store layout, guarded by IF NOT EXISTS and clustered on (SKU, StoreNumber)
        /// like Table_mainTable. Price columns here are money, which keeps four decimal places, so
        /// 1.2345 is stored as is, while the decimal(18, 2) columns round it to 1.23.
        /// </summary>
        static List<string> Table_Store(string tableName)
        {
            // Store Table
            List<string> data = new List<string>();
            data.Add("IF NOT EXISTS(SELECT * FROM sysobjects WHERE name = '" + tableName + "' and xtype = 'U') ");
            data.Add("BEGIN ");
            data.Add("CREATE TABLE [dbo].[" + tableName + "]( ");
            // SKU comes before StoreNumber here, the reverse of the main layouts. Only inserts
            // that rely on column position depend on this order.
            data.Add("[SKU] [nvarchar](25) NOT NULL, ");
            data.Add("[StoreNumber] [nvarchar](10) NOT NULL, ");
            data.Add("[Dept] [nvarchar](50) NULL, ");
            data.Add("[Class] [nvarchar](50) NULL, ");
            data.Add("[Description] [nvarchar](100) NULL, ");
            data.Add("[UPC] [nvarchar](25) NULL, ");
            data.Add("[Location] [nvarchar](50) NULL, ");
            data.Add("[CurrentPrice] [money] NULL, ");
            data.Add("[FuturePrice] [money] NULL, ");
            data.Add("[OnHand] [decimal](18, 2) NULL, ");
            data.Add("[ProductGroup] [nvarchar](50) NULL, ");
            // OrderMultiple is text in this layout.
            data.Add("[OrderMultiple] [nvarchar](50) NULL, ");
            data.Add("[RetailUnits] [int] NULL, ");
            data.Add("[History0] [decimal](18, 2) NULL, ");
            data.Add("[History1] [decimal](18, 2) NULL, ");
            data.Add("[History2] [decimal](18, 2) NULL, ");
            data.Add("[History3] [decimal](18, 2) NULL, ");
            data.Add("[History4] [decimal](18, 2) NULL, ");
            data.Add("[History5] [decimal](18, 2) NULL, ");
            data.Add("[History6] [decimal](18, 2) NULL, ");
            data.Add("[History7] [decimal](18, 2) NULL, ");
            data.Add("[History8] [decimal](18, 2) NULL, ");
            data.Add("[History9] [decimal](18, 2) NULL, ");
            data.Add("[History10] [decimal](18, 2) NULL, ");
            data.Add("[History11] [decimal](18, 2) NULL, ");
            data.Add("[History12] [decimal](18, 2) NULL, ");
            data.Add("[sVelocity] [nvarchar](5) NULL, ");
            data.Add("[Locked] [bit] NULL, ");
            data.Add("[StartPrice] [money] NULL, ");
            data.Add("[COST] [float] NULL, ");
            data.Add("[Comp1] [money] NULL, ");
            data.Add("[Comp2] [money] NULL, ");
            data.Add("[Comp3] [money] NULL, ");
            data.Add("[Comp4] [money] NULL, ");
            data.Add("[Comp5] [money] NULL, ");
            data.Add("[YTDPromoU] [int] NULL, ");
            data.Add("[YTDPromoD] [money] NULL, ");
            data.Add("[LYPromoU] [int] NULL, ");
            data.Add("[LYUnits] [int] NULL, ");
            data.Add("[PrimeVendor] [nvarchar](50) NULL, ");
            data.Add("[AVendor] [nvarchar](50) NULL, ");
            data.Add("[CompA] [nvarchar](50) NULL, ");
            data.Add("[Description2] [nvarchar](100) NULL, ");
            data.Add("[InUpdate] [bit] NULL, ");
            data.Add("[CompMemo] [nvarchar](50) NULL, ");
            data.Add("[Plugged] [int] NULL, ");
            data.Add("[PL] [nvarchar](50) NULL, ");
            data.Add("[PLV] [decimal](18, 2) NULL, ");
            data.Add("[PSRule] [nvarchar](50) NULL, ");
            data.Add("[PSRuleHistory] [nvarchar](MAX) NULL, ");
            data.Add("[AltSku] [nvarchar](50) NULL, ");
            // Nine money columns, p2 to p10; there is no p1.
            data.Add("[p2] [money] NULL, ");
            data.Add("[p3] [money] NULL, ");
            data.Add("[p4] [money] NULL, ");
            data.Add("[p5] [money] NULL, ");
            data.Add("[p6] [money] NULL, ");
            data.Add("[p7] [money] NULL, ");
            data.Add("[p8] [money] NULL, ");
            data.Add("[p9] [money] NULL, ");
            data.Add("[p10] [money] NULL, ");
            data.Add("[PlugAmount] [nvarchar](50) NULL, ");
            data.Add("[TaxOver1] [decimal](18, 2) NULL, ");
            data.Add("[LastUpdate] [datetime] NULL, ");
            data.Add("[Created] [datetime] NULL, ");
            data.Add("[OrderMultipleSKU] [nvarchar](50) NULL, ");
            data.Add("[TaxRate] [decimal](18, 2) NULL, ");
            data.Add("[ReplacementCost] [decimal](18, 2) NULL, ");
            data.Add("[ManufacturerCost] [decimal](18, 2) NULL, ");
            data.Add("[AverageCost] [decimal](18, 2) NULL, ");
            data.Add("[User1] [nvarchar](50) NULL, ");
            data.Add("[User2] [nvarchar](50) NULL, ");
            data.Add("[User3] [nvarchar](50) NULL, ");
            data.Add("[User4] [nvarchar](50) NULL, ");
            data.Add("[User5] [nvarchar](50) NULL, ");
            data.Add("[UserM] [nvarchar](50) NULL, ");
            data.Add("[UserS] [nvarchar](50) NULL, ");
            data.Add("[UserO] [nvarchar](50) NULL, ");
            data.Add("[UserP] [nvarchar](50) NULL, ");
            data.Add("[UserE1] [nvarchar](50) NULL, ");
            data.Add("[UserE2] [nvarchar](50) NULL, ");
            data.Add("[UserE3] [nvarchar](50) NULL, ");
            data.Add("[UserE4] [nvarchar](50) NULL, ");
            data.Add("[UserE5] [nvarchar](50) NULL, ");
            data.Add("[RetailZone] [decimal](18, 2) NULL, ");
            data.Add("[Level1Zone] [decimal](18, 2) NULL, ");
            data.Add("[Level2Zone] [decimal](18, 2) NULL, ");
            data.Add("[Level3Zone] [decimal](18, 2) NULL, ");
            data.Add("[Level4Zone] [decimal](18, 2) NULL, ");
            data.Add("[Level5Zone] [decimal](18, 2) NULL, ");

            // With (SKU, StoreNumber) as the key, each SKU can hold only one row per store.
            data.Add(" CONSTRAINT [PK_" + tableName + "] PRIMARY KEY CLUSTERED  ");
            data.Add("( ");
            data.Add("[SKU] ASC, ");
            data.Add("[StoreNumber] ASC ");
            data.Add(")WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY] ");
            data.Add(") ON [PRIMARY] TEXTIMAGE_ON [PRIMARY] ");
            data.Add("END ");

            return data;
        }

        /// <summary>
        /// Same columns and order as Table_Store, with an ID identity first. The key is on ID, so
        /// SKU and store pairs are not forced to be unique. A column added to one store layout has
        /// to be added to the other for the two to stay alike.
        /// </summary>
        static List<string> Table_Store_v2(string tableName)
        {
            // Store Table
            List<string> data = new List<string>();
            data.Add("IF NOT EXISTS(SELECT * FROM sysobjects WHERE name = '" + tableName + "' and xtype = 'U') ");
            data.Add("BEGIN ");
            data.Add("CREATE TABLE [dbo].[" + tableName + "]( ");
            // The first row gets ID 1; after a truncate, the counter starts over at 1.
            data.Add("[ID] [int] IDENTITY(1,1) NOT NULL, ");
            data.Add("[SKU] [nvarchar](25) NOT NULL, ");
            data.Add("[StoreNumber] [nvarchar](10) NOT NULL, ");
            data.Add("[Dept] [nvarchar](50) NULL, ");
            data.Add("[Class] [nvarchar](50) NULL, ");
            data.Add("[Description] [nvarchar](100) NULL, ");
            data.Add("[UPC] [nvarchar](25) NULL, ");
            data.Add("[Location] [nvarchar](50) NULL, ");
            data.Add("[CurrentPrice] [money] NULL, ");
            data.Add("[FuturePrice] [money] NULL, ");
            data.Add("[OnHand] [decimal](18, 2) NULL, ");
            data.Add("[ProductGroup] [nvarchar](50) NULL, ");
            data.Add("[OrderMultiple] [nvarchar](50) NULL, ");
            data.Add("[RetailUnits] [int] NULL, ");
            data.Add("[History0] [decimal](18, 2) NULL, ");
            data.Add("[History1] [decimal](18, 2) NULL, ");
            data.Add("[History2] [decimal](18, 2) NULL, ");
            data.Add("[History3] [decimal](18, 2) NULL, ");
            data.Add("[History4] [decimal](18, 2) NULL, ");
            data.Add("[History5] [decimal](18, 2) NULL, ");
            data.Add("[History6] [decimal](18, 2) NULL, ");
            data.Add("[History7] [decimal](18, 2) NULL, ");
            data.Add("[History8] [decimal](18, 2) NULL, ");
            data.Add("[History9] [decimal](18, 2) NULL, ");
            data.Add("[History10] [decimal](18, 2) NULL, ");
            data.Add("[History11] [decimal](18, 2) NULL, ");
            data.Add("[History12] [decimal](18, 2) NULL, ");
            data.Add("[sVelocity] [nvarchar](5) NULL, ");
            data.Add("[Locked] [bit] NULL, ");
            data.Add("[StartPrice] [money] NULL, ");
            data.Add("[COST] [float] NULL, ");
            data.Add("[Comp1] [money] NULL, ");
            data.Add("[Comp2] [money] NULL, ");
            data.Add("[Comp3] [money] NULL, ");
            data.Add("[Comp4] [money] NULL, ");
            data.Add("[Comp5] [money] NULL, ");
            data.Add("[YTDPromoU] [int] NULL, ");
            data.Add("[YTDPromoD] [money] NULL, ");
            data.Add("[LYPromoU] [int] NULL, ");
            data.Add("[LYUnits] [int] NULL, ");
            data.Add("[PrimeVendor] [nvarchar](50) NULL, ");
            data.Add("[AVendor] [nvarchar](50) NULL, ");
            data.Add("[CompA] [nvarchar](50) NULL, ");
            data.Add("[Description2] [nvarchar](100) NULL, ");
            data.Add("[InUpdate] [bit] NULL, ");
            data.Add("[CompMemo] [nvarchar](50) NULL, ");
            data.Add("[Plugged] [int] NULL, ");
            data.Add("[PL] [nvarchar](50) NULL, ");
            data.Add("[PLV] [decimal](18, 2) NULL, ");
            data.Add("[PSRule] [nvarchar](50) NULL, ");
            data.Add("[PSRuleHistory] [nvarchar](MAX) NULL, ");
            data.Add("[AltSku] [nvarchar](50) NULL, ");
            data.Add("[p2] [money] NULL, ");
            data.Add("[p3] [money] NULL, ");
            data.Add("[p4] [money] NULL, ");
            data.Add("[p5] [money] NULL, ");
            data.Add("[p6] [money] NULL, ");
            data.Add("[p7] [money] NULL, ");
            data.Add("[p8] [money] NULL, ");
            data.Add("[p9] [money] NULL, ");
            data.Add("[p10] [money] NULL, ");
            data.Add("[PlugAmount] [nvarchar](50) NULL, ");
            data.Add("[TaxOver1] [decimal](18, 2) NULL, ");
            data.Add("[LastUpdate] [datetime] NULL, ");
            data.Add("[Created] [datetime] NULL, ");
            data.Add("[OrderMultipleSKU] [nvarchar](50) NULL, ");
            data.Add("[TaxRate] [decimal](18, 2) NULL, ");
            data.Add("[ReplacementCost] [decimal](18, 2) NULL, ");
            data.Add("[ManufacturerCost] [decimal](18, 2) NULL, ");
            data.Add("[AverageCost] [decimal](18, 2) NULL, ");
            data.Add("[User1] [nvarchar](50) NULL, ");
            data.Add("[User2] [nvarchar](50) NULL, ");
            data.Add("[User3] [nvarchar](50) NULL, ");
            data.Add("[User4] [nvarchar](50) NULL, ");
            data.Add("[User5] [nvarchar](50) NULL, ");
            data.Add("[UserM] [nvarchar](50) NULL, ");
            data.Add("[UserS] [nvarchar](50) NULL, ");
            data.Add("[UserO] [nvarchar](50) NULL, ");
            data.Add("[UserP] [nvarchar](50) NULL, ");
            data.Add("[UserE1] [nvarchar](50) NULL, ");
            data.Add("[UserE2] [nvarchar](50) NULL, ");
            data.Add("[UserE3] [nvarchar](50) NULL, ");
            data.Add("[UserE4] [nvarchar](50) NULL, ");
            data.Add("[UserE5] [nvarchar](50) NULL, ");
            data.Add("[RetailZone] [decimal](18, 2) NULL, ");
            data.Add("[Level1Zone] [decimal](18, 2) NULL, ");
            data.Add("[Level2Zone] [decimal](18, 2) NULL, ");
            data.Add("[Level3Zone] [decimal](18, 2) NULL, ");
            data.Add("[Level4Zone] [decimal](18, 2) NULL, ");
            data.Add("[Level5Zone] [decimal](18, 2) NULL, ");

            // Clustered on ID, so rows are stored in insert order rather than by SKU.
            data.Add(" CONSTRAINT [PK_" + tableName + "] PRIMARY KEY CLUSTERED  ");
            data.Add("( ");
            data.Add("[ID] ASC ");
            data.Add(")WITH (STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF) ON [PRIMARY] ");
            data.Add(") ON [PRIMARY] TEXTIMAGE_ON [PRIMARY] ");
            data.Add("END ");

            return data;
        }

        static List<string> Table_Drop(string tableName)
        {
            List<string> data = new List<string>();
            // Drop Table
            data.Add("IF EXISTS(SELECT * FROM sysobjects WHERE name = '" + tableName + "' and xtype = 'U') ");
            // The tabs only indent the generated text; T-SQL ignores them.
            data.Add("\tBEGIN ");
            data.Add("DECLARE @tableName NVARCHAR(200) ");
            // The name is also kept in a variable so the cursor query and the dynamic SQL can use
            // it without further concatenation.
            data.Add("SET @tableName = '" + tableName + "' ");
            data.Add("DECLARE @name NVARCHAR(200); ");
            data.Add("DECLARE @sql NVARCHAR(MAX); ");
            // The cursor lists the names of the indexes on every table called @tableName, taking
            // only type_desc NONCLUSTERED, so the clustered primary key is left to go with the
            // table.
            data.Add("DECLARE cursor_results CURSOR FOR ");
            data.Add("SELECT sys.indexes.name FROM sys.indexes ");
            // Joining on object_id ties each index to its table. The filter is by table name only,
            // not by schema.
            data.Add("INNER JOIN  sys.tables ON sys.tables.object_id = sys.indexes.object_id  ");
            data.Add("WHERE sys.tables.name = @tableName and sys.indexes.type_desc = 'NONCLUSTERED' ");
            data.Add("OPEN cursor_results ");
            // Priming fetch: @@FETCH_STATUS is 0 only while a row was read, so the loop stops
            // after the last index.
            data.Add("FETCH NEXT FROM cursor_results into @name ");
            data.Add("WHILE @@FETCH_STATUS = 0 ");
            data.Add("BEGIN  ");
            // Checks again, by index name, that the index still exists before dropping it.
            data.Add(" IF EXISTS(SELECT name FROM sys.indexes WHERE name = @name)  ");
            data.Add("\tBEGIN ");
            // DROP INDEX cannot take its names from variables, so the statement is built as text
            // and run through sp_executesql, with brackets delimiting the names.
            data.Add("\t\tSET @sql = N'DROP INDEX [' + @name + '] ON [dbo].[' + @tableName + ']' ");
            data.Add("\t\tEXECUTE sp_executesql @sql ");
            data.Add("\tEND ");
            // Fetch at the end of the loop body. Without it, @@FETCH_STATUS would stay 0 and the
            // loop would repeat the same index.
            data.Add("FETCH NEXT FROM cursor_results into @name ");
            data.Add("END ");
            // CLOSE and then DEALLOCATE release the cursor name, so cursor_results can be declared
            // again later on the same connection.
            data.Add("CLOSE cursor_results; ");
            data.Add("DEALLOCATE cursor_results; ");
            // Runs after the nonclustered indexes are gone; the primary key and its clustered
            // index are removed with the table.
            data.Add("DROP TABLE [dbo].[" + tableName + "];");
            data.Add("\tEND ");

            return data;
        }

        /// <summary>
        /// Builds an existence-guarded TRUNCATE TABLE. Without BEGIN/END, the IF governs only the
        /// next statement, which is the TRUNCATE, so a missing table skips it. TRUNCATE removes
        /// every row but keeps columns, key and indexes, and resets an identity column to its seed,
        /// so in the v2 layouts the next ID is 1 again.
        /// </summary>
        static List<string> Table_Truncate(string tableName)
        {
            // Truncate Table
            List<string> data = new List<string>();
            data.Add("IF EXISTS(SELECT * FROM sysobjects WHERE name = '" + tableName + "' and xtype = 'U') ");
            // The trailing semicolon ends the guarded statement.
            data.Add("TRUNCATE TABLE [dbo].[" + tableName + "];");

            return data;
        }

        #endregion


    }
}
