using System.Data;
using Dapper;
using AlveTro.DataImport.Abstractions;
using Microsoft.Data.SqlClient;
using AlveTro.Common.Services;
using Z.BulkOperations;
using AlveTro.Common.Enums;
using System.Text;

namespace AlveTro.DataImport.Services;

public class NCRCounterpointService(Action showSplashScreen, Action<string> setSplashScreenState, Action<double, double> setSplashScreenProgress)
{

    private INCRConnectionSettings ncrConnectionSettings;
    private readonly Action ShowSplashScreen = showSplashScreen;
    private readonly Action<string> SetSplashScreenState = setSplashScreenState;
    private readonly Action<double, double> SetSplashScreenProgress = setSplashScreenProgress;

    /// <summary>
    /// Performs a full import of store data from an NCR CounterPoint source into the database, using the specified
    /// connection settings.
    /// </summary>
    /// <remarks>This method executes a multi-step import process that includes dropping and recreating the
    /// destination table, updating or creating views, and transferring data in blocks. The operation may take
    /// significant time depending on the size of the dataset and network/database performance. The import process can
    /// be monitored through splash screen callbacks if provided. If an exception occurs, progress is reset and the
    /// exception is rethrown.</remarks>
    /// <param name="settingsProvider">The provider used to retrieve import settings, including connection strings and batch processing options.</param>
    /// <param name="connectionStringProvider">The provider that supplies the active database connection string for the import operation.</param>
    /// <param name="databaseService">The database service responsible for executing SQL commands on the destination database.</param>
    /// <param name="ncrConnectionSettings">The connection settings for the NCR CounterPoint source database, including server and authentication details.</param>
    /// <returns>true if the import completes successfully; otherwise, an exception is thrown.</returns>
    public async Task<bool> ImportStoreDataAsync(IImportSettingsProvider settingsProvider, IConnectionStringProvider connectionStringProvider, IImportDatabaseService databaseService, INCRConnectionSettings ncrConnectionSettings)
    {
        this.ncrConnectionSettings = ncrConnectionSettings;

        // Show the splash screen
        ShowSplashScreen?.Invoke();
        // SetSplashScreenState and SetSplashScreenProgress are invoked without a null check, so
        // callers must pass non-null delegates for these two; only ShowSplashScreen may be null.
        SetSplashScreenState.Invoke("Loading NCRCounterpoint SQL Configuration");
        SetSplashScreenProgress.Invoke(1, 10);

        try
        {
            // The stored setting takes precedence; the connection settings value is only the
            // fallback passed to GetValue.
            string NCRCounterpointConnectionString = settingsProvider.GetValue(ApplicationSettingKey.DefaultNCRConnection, ncrConnectionSettings.DefaultNCRConnection);

            using var mmSqlConnection = new SqlConnection(connectionStringProvider.ActiveConnectionString);
            using var ncrCounterpointSqlConnection = new SqlConnection(NCRCounterpointConnectionString);

            SetSplashScreenState.Invoke("Opening connection to NCRCounterpoint");
            await ncrCounterpointSqlConnection.OpenAsync();

            SetSplashScreenState.Invoke("Connected to NCRCounterpoint");
            // Pauses so the status text stays readable on the splash screen before the next step
            // replaces it.
            await Task.Delay(500);

            // Drop and create destination table NCRCounterpoint
            await databaseService.ExecuteAsync(CreateBulkImportTable(true));

            // Create or alter the source views
            await ncrCounterpointSqlConnection.ExecuteAsync(MM_InventoryView2);
            // The views must be created in this order because MM_AlveTroView2 selects from
            // the other two, and CREATE OR ALTER VIEW fails if a referenced view does not exist
            // yet.
            await ncrCounterpointSqlConnection.ExecuteAsync(MM_SalesHistoryView2);
            await ncrCounterpointSqlConnection.ExecuteAsync(MM_AlveTroView2);

            SetSplashScreenState.Invoke("Getting Record Count");
            // This count comes from MMExport, not from the view that is paged below, so totalRows
            // only sets the scale of the progress bar.
            int totalRows = ncrCounterpointSqlConnection.QuerySingle<int>("SELECT COUNT(*) FROM MMExport", commandTimeout: 300);
            SetSplashScreenState.Invoke($"Found {totalRows:N0} Records");
            await Task.Delay(500);

            int pageSize = 50000;
            int uploadedCount = 0;
            int skip = 0;
            int page = 0;

            // ORDER BY Store, SKU gives OFFSET/FETCH a stable order between pages; without an
            // ORDER BY, SQL Server does not allow OFFSET, and pages could overlap or skip rows.
            string sql = $"SELECT * FROM MM_AlveTroView2 ORDER BY Store, SKU OFFSET @skip ROWS FETCH NEXT @pageSize ROWS ONLY";

            await mmSqlConnection.OpenAsync();
            if (mmSqlConnection.State == System.Data.ConnectionState.Open)
            {
                using var bulk = new BulkOperation<NCRCounterpoint_MMExport>(mmSqlConnection);
                // These settings apply to every BulkInsertAsync call on this operation; BatchSize
                // equals pageSize, so each block is sent as one batch.
                bulk.BatchTimeout = 60000;
                bulk.DestinationTableName = "NCRCounterpoint";
                bulk.BatchSize = pageSize;
                bulk.BatchDelayInterval = 100;
                // The destination primary key is (SKU, Store); a block that holds the same pair
                // twice makes the insert fail, which goes to the catch block.
                bulk.AllowDuplicateKeys = false;
                bulk.AllowUpdatePrimaryKeys = true; // I'm not sure of the best practice here but allow it would allow for updates in destination.
     
                List<NCRCounterpoint_MMExport>? dataBlock;

                do
                {
                    
                    // The text shows the block number and the page size, not the number of rows
                    // actually read.
                    SetSplashScreenState.Invoke($"Reading Block {page + 1} of {pageSize:N0} Records;");           

                    var data = await ncrCounterpointSqlConnection.QueryAsync<NCRCounterpoint_MMExport>(sql, new { skip, pageSize }, commandTimeout: 300);
                    dataBlock = [.. data];
                    // Progress is reported before the block is inserted, so it lags one block
                    // behind; for example 150,000 of 400,000 while block 4 is read.
                    SetSplashScreenProgress.Invoke(uploadedCount, totalRows);

                    if (dataBlock != null && dataBlock.Count > 0)
                    {
                        // Insert 50,000 records at a time
                        await bulk.BulkInsertAsync(dataBlock);

                        // Update progress
                        uploadedCount += dataBlock.Count;
                        page += 1;
                        // Example: after the third full block page is 3 and skip is 150,000. The
                        // loop ends on the first empty read, so a final partial block still costs
                        // one more query.
                        skip = page * pageSize;           
                    }

                } 
                while (dataBlock != null && dataBlock.Count > 0);

            }

            SetSplashScreenState.Invoke($"Imported {uploadedCount:N0} Records");

            return true;
        }
        catch (Exception)
        {
            // Resets the progress bar before rethrowing; the table may already have been dropped
            // and only partly filled.
            SetSplashScreenProgress.Invoke(0, 0);
                throw;
        }
    }

    /// <summary>
    /// Generates the SQL definition for bulk importing store and product data from NCR CounterPoint, with an option to
    /// drop the table if it exists.
    /// </summary>
    /// <remarks>The method constructs a SQL script that defines the NCRCounterpoint table with columns for
    /// product details, pricing, inventory, and related metrics. The primary key consists of SKU and Store, ensuring
    /// unique records per store and product. This script is intended for use in bulk import operations where schema
    /// customization is required.</remarks>
    /// <param name="dropIfExists">true to include a statement that drops the NCRCounterpoint table if it already exists; otherwise, false.</param>
    /// <returns>A string containing the SQL statement to create the NCRCounterpoint table. If dropIfExists is true, the statement
    /// will also drop the table if it is present.</returns>
    public static string CreateBulkImportTable(bool dropIfExists)
    {
        // The returned script is meant to be run as one batch: the optional drop goes first, then
        // the CREATE TABLE.
        StringBuilder sb = new StringBuilder();
        if (dropIfExists)
        {
            sb.AppendLine(
                "IF  EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[NCRCounterpoint]') AND type in (N'U')) ");
            sb.AppendLine("    DROP TABLE [dbo].[NCRCounterpoint]; ");
        }

        // CompA, CompMemo and SVelocity are NOT NULL here, as are SKU and Store, so the source
        // rows must supply values for them or the insert fails.
        sb.Append($"""

                       CREATE TABLE [dbo].[NCRCounterpoint](
                           [SKU] [nvarchar](25) NOT NULL,
                           [Store] [nvarchar](10) NOT NULL,
                           [Department] [nvarchar](50) NULL,
                           [Class] [nvarchar](50) NULL,
                           [Description] [nvarchar](100) NULL,
                           [Desc2] [nvarchar](100) NULL,
                           [Location] [nvarchar](50) NULL,
                           [CurrentPrice] [decimal](18, 2) NULL,
                           [OnHand] [decimal](18, 2) NULL,
                           [PrimeVendor] [nvarchar](50) NULL,
                           [AVendor] [nvarchar](50) NULL,
                           [PG] [nvarchar](50) NULL,
                           [OM] [numeric](12, 1) NULL,
                           [RU] [numeric](12, 1) NULL,
                           [H0] [decimal](38, 2) NULL,
                           [H1] [decimal](38, 2) NULL,
                           [H2] [decimal](38, 2) NULL,
                           [H3] [decimal](38, 2) NULL,
                           [H4] [decimal](38, 2) NULL,
                           [H5] [decimal](38, 2) NULL,
                           [H6] [decimal](38, 2) NULL,
                           [H7] [decimal](38, 2) NULL,
                           [H8] [decimal](38, 2) NULL,
                           [H9] [decimal](38, 2) NULL,
                           [H10] [decimal](38, 2) NULL,
                           [H11] [decimal](38, 2) NULL,
                           [H12] [decimal](38, 2) NULL,
                           [COST] [decimal](15, 4) NULL,
                           [Comp1] [numeric](20, 4) NULL,
                           [Comp2] [numeric](16, 4) NULL,
                           [Comp3] [numeric](16, 4) NULL,
                           [Comp4] [numeric](16, 4) NULL,
                           [Comp5] [numeric](16, 4) NULL,
                           [CompA] [varchar](10) NOT NULL,
                           [CompMemo] [varchar](39) NOT NULL,
                           [SVelocity] [varchar](5) NOT NULL,
                           [P2] [money] NULL,
                           [P3] [money] NULL,
                           [P4] [money] NULL,
                           [P5] [money] NULL,
                           [P6] [money] NULL,
                           PRIMARY KEY (SKU, Store)
                       ) ON [PRIMARY]
                   """);

        return sb.ToString();
    }

    /// <summary>
    /// The inventory join is INNER, so an item without stock rows is left out; the SKU join takes
    /// one SKU row per item, so an item with several SKU rows does not repeat its inventory rows.
    /// </summary>
    public static string MM_InventoryView2 = """

                    CREATE OR ALTER VIEW [dbo].[MM_InventoryView2] AS
                    
                    SELECT
                        i.ITEM_NO AS [SKU],
                        i.DESCR AS [Description],
                        i.LONG_DESCR AS [Desc2],
                        i.ITEM_TYP,
                        ISNULL(i.CATEG_COD, '') AS [Department],
                        ISNULL(i.SUBCAT_COD, '') AS [Class],
                        i.ACCT_COD,
                        i.STK_UNIT,
                        i.ITEM_VEND_NO AS [PrimeVendor],
                        i.BARCOD,
                        i.IS_ECOMM_ITEM,
                        i.ROW_TS,
                        i.LST_COST,
                        ISNULL(i.REG_PRC, i.PRC_1) AS [CurrentPrice],
                        i.PRC_1,
                        i.PREF_UNIT_NUMER AS [OM],
                        i.PREF_UNIT_NUMER AS [RU],
                        i.CATEG_COD AS [PG],
                
                        sku.SKU_ID,
                
                        inv.LOC_ID AS [Location],
                        inv.QTY_ON_HND AS [OnHand],
                        inv.LST_AVG_COST,
                        inv.AVG_COST AS [COST],
                        inv.LST_MAINT_DT,
                        inv.LST_SAL_DAT,
                
                        inv.LOC_ID AS [STR_ID]
                
                    FROM
                        [dbo].[IM_ITEM] i
                    INNER JOIN
                        [dbo].[IM_INV] inv ON i.ITEM_NO = inv.ITEM_NO
                    LEFT JOIN
                        (SELECT ITEM_NO, MIN(SKU_ID) AS SKU_ID FROM [dbo].[IM_SKU] GROUP BY ITEM_NO) sku ON i.ITEM_NO = sku.ITEM_NO

                """;

    /// <summary>
    /// Month 0 is the current calendar month up to its last day; every other sale in the past year
    /// is bucketed by calendar month number. So the part of the current month a year ago falls into
    /// the same month number as older sales; for example, on 10 May, sales from 10–31 May of last
    /// year go to h5.
    /// </summary>
    public static string MM_SalesHistoryView2 = """
                
                CREATE OR ALTER VIEW [dbo].[MM_SalesHistoryView2] AS
                SELECT
                    STR_ID AS [STR_ID],
                    ITEM_NO AS [SKU],
                    ISNULL([0], 0) AS [h0],
                    ISNULL([1], 0) AS [h1],
                    ISNULL([2], 0) AS [h2],
                    ISNULL([3], 0) AS [h3],
                    ISNULL([4], 0) AS [h4],
                    ISNULL([5], 0) AS [h5],
                    ISNULL([6], 0) AS [h6],
                    ISNULL([7], 0) AS [h7],
                    ISNULL([8], 0) AS [h8],
                    ISNULL([9], 0) AS [h9],
                    ISNULL([10], 0) AS [h10],
                    ISNULL([11], 0) AS [h11],
                    ISNULL([12], 0) AS [h12]
                FROM
                (
                    SELECT
                        h.STR_ID,
                        d.ITEM_NO,
                        SUM(d.QTY_SOLD_STK_UNIT) as SALES,
                        CASE
                            WHEN d.TKT_DAT > EOMONTH(GETDATE(), -1) AND d.TKT_DAT <= EOMONTH(GETDATE()) THEN 0
                            ELSE MONTH(d.TKT_DAT)
                        END AS MonthNumber
                    FROM
                        VI_PS_TKT_HIST_LIN d
                        INNER JOIN VI_PS_TKT_HIST h ON h.DOC_ID = d.DOC_ID
                    WHERE
                        d.TKT_DAT >= DATEADD(YEAR, -1, GETDATE())
                    GROUP BY
                        h.STR_ID, d.ITEM_NO,
                        CASE
                            WHEN d.TKT_DAT > EOMONTH(GETDATE(), -1) AND d.TKT_DAT <= EOMONTH(GETDATE()) THEN 0
                            ELSE MONTH(d.TKT_DAT)
                        END
                ) AS SourceTable
                PIVOT
                (
                    SUM(SALES)
                    FOR MonthNumber IN ([0], [1], [2], [3], [4], [5], [6], [7], [8], [9], [10], [11], [12])
                ) AS PivotTable

                """;


    /// <summary>
    /// Rows are keyed on SKU and STR_ID; STR_ID comes from the inventory rows that the inventory
    /// view joins with INNER JOIN, and becomes Store. AVendor uses TOP 1 without an ORDER BY,
    /// so when several alternate vendors exist, the one returned is not fixed.
    /// </summary>
    public static string MM_AlveTroView2 = """

                    CREATE OR ALTER VIEW [dbo].[MM_AlveTroView2] AS

                    SELECT
                        iv.[SKU],
                        iv.[STR_ID] AS [Store],
                        iv.[Department],
                        iv.[Class],
                        iv.[Description],
                        iv.[Desc2],
                        iv.[Location],
                        iv.[CurrentPrice],
                        iv.[OnHand],
                        iv.[PrimeVendor],
                        (SELECT TOP 1 v.VEND_NO
                         FROM PO_VEND_ITEM v
                         WHERE v.ITEM_NO = iv.[SKU] AND v.VEND_NO <> iv.[PrimeVendor]
                        ) AS [AVendor],
                        iv.[PG],
                        iv.[OM],
                        iv.[RU],
                        ISNULL(sh.[h0], 0) AS [h0],
                        ISNULL(sh.[h1], 0) AS [h1],
                        ISNULL(sh.[h2], 0) AS [h2],
                        ISNULL(sh.[h3], 0) AS [h3],
                        ISNULL(sh.[h4], 0) AS [h4],
                        ISNULL(sh.[h5], 0) AS [h5],
                        ISNULL(sh.[h6], 0) AS [h6],
                        ISNULL(sh.[h7], 0) AS [h7],
                        ISNULL(sh.[h8], 0) AS [h8],
                        ISNULL(sh.[h9], 0) AS [h9],
                        ISNULL(sh.[h10], 0) AS [h10],
                        ISNULL(sh.[h11], 0) AS [h11],
                        ISNULL(sh.[h12], 0) AS [h12],
                        iv.[COST],
                        iv.[CurrentPrice] + 0.15 AS [Comp1],
                        ISNULL(p.PRC_2, 0) - 0.75 AS [Comp2],
                        ISNULL(p.PRC_3, 0) + 1.2 AS [Comp3],
                        ISNULL(p.PRC_4, 0) - 0.3 AS [Comp4],
                        ISNULL(p.PRC_5, 0) + 0.6 AS [Comp5],
                        'HardwareCo' AS [CompA],
                        'These prices are just for demonstration' AS [CompMemo],
                        'SVCod' AS [SVelocity],
                        ISNULL(p.PRC_2, 0) AS [P2],
                        ISNULL(p.PRC_3, 0) AS [P3],
                        ISNULL(p.PRC_4, 0) AS [P4],
                        ISNULL(p.PRC_5, 0) AS [P5],
                        ISNULL(p.PRC_6, 0) AS [P6]

                    FROM MM_InventoryView2 iv
                    LEFT JOIN [MM_SalesHistoryView2] sh ON sh.[SKU] = iv.[SKU] AND sh.[STR_ID] = iv.[STR_ID]
                    LEFT JOIN VI_IM_PRC_CELL p ON iv.[SKU] = p.ITEM_NO
                        AND iv.[STR_ID] = p.LOC_ID

                """;

}
