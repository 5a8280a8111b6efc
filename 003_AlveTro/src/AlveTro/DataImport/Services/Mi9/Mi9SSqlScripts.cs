/*
 * Produces the SQL Server scripts that drop, create and index a Mi9 point-of-sale table whose name
 * is given at construction, plus a view over the fixed Mi9PointOfSaleData table. The instance
 * properties put tableName into every bracketed identifier, the primary-key constraint name and
 * each index name, so one instance describes one table. The index script needs the table to exist,
 * so it runs after CreateMi9PointOfSaleTable, and the drop script removes an earlier table of the
 * same name first.
 */
namespace AlveTro.DataImport.Services.Mi9
{
    /// <summary>
    /// Centralized SQL DDL for the Mi9 point-of-sale table.
    /// </summary>
    public class Mi9SSqlScripts
    {
        /// <summary>
        /// This name is inserted inside [dbo].[...], so it has to be a bare table name; a value
        /// such as dbo.X would produce [dbo].[dbo.X].
        /// </summary>
        private readonly string tableName;

        public Mi9SSqlScripts(string tableName)
        {
            this.tableName = tableName;
        }

        /// <summary>
        /// The type 'U' filter limits the drop to a user table, so if a view or other object has
        /// this name the condition is false and nothing is dropped.
        /// </summary>
        public string DeleteTableIfExists =>
            $@"
IF EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[{tableName}]') AND type in (N'U'))
DROP TABLE [dbo].[{tableName}]
;";

        /// <summary>
        /// StoreNumber and SKU are NOT NULL because they form the clustered primary key; every
        /// other column is nullable. With IGNORE_DUP_KEY = ON, an inserted row whose StoreNumber
        /// and SKU key already exists is discarded with a warning instead of failing the whole
        /// insert.
        /// </summary>
        public string CreateMi9PointOfSaleTable => $@"
CREATE TABLE [dbo].[{tableName}](
    [StoreNumber] [nvarchar](10) NOT NULL,
    [SKU] [nvarchar](25) NOT NULL,
    [Department] [nvarchar](50) NULL,
    [Class] [nvarchar](50) NULL,
    [ProductGroup] [nvarchar](50) NULL,
    [Vendor] [nvarchar](50) NULL,
    [MemberMargin] [decimal](18, 2) NULL,
    [PersonalSKU] [nvarchar](50) NULL,
    [MemberRetail] [decimal](18, 2) NULL,
    [AltSKU] [nvarchar](50) NULL,
    [Description] [nvarchar](100) NULL,
    [Location] [nvarchar](50) NULL,
    [Retail] [decimal](18, 2) NULL,
    [RetailLevel1] [decimal](18, 2) NULL,
    [RetailLevel2] [decimal](18, 2) NULL,
    [RetailLevel3] [decimal](18, 2) NULL,
    [RetailLevel4] [decimal](18, 2) NULL,
    [RetailLevel5] [decimal](18, 2) NULL,
    [RetailZone] [decimal](18, 2) NULL,
    [Level1Zone] [decimal](18, 2) NULL,
    [Level2Zone] [decimal](18, 2) NULL,
    [Level3Zone] [decimal](18, 2) NULL,
    [Level4Zone] [decimal](18, 2) NULL,
    [Level5Zone] [decimal](18, 2) NULL,
    [createdate] [datetime] NULL,
    [LastUpdate] [datetime] NULL,
    [LastPriceChange] [datetime] NULL,
    [Discontinued] [bit] NULL,
    [DiscontinuedDate] [datetime] NULL,
    [StoreCost] [float] NULL,
    [CurrentPrice] [decimal](18, 2) NULL,
    [FuturePrice] [decimal](18, 2) NULL,
    [OnHand] [decimal](18, 2) NULL,
    [VelocityCode] [nvarchar](2) NULL,
    [PricingStrategy] [nvarchar](5) NULL,
    [DiscoveryC] [nvarchar](50) NULL,
    [DiscoveryN] [nvarchar](50) NULL,
    [DiscoveryS] [nvarchar](50) NULL,
    [DiscoveryU] [nvarchar](50) NULL,
    [PrimeVendor] [nvarchar](50) NULL,
    [VendorNumber] [nvarchar](10) NULL,
    [VendorName] [nvarchar](60) NULL,
    [MfgNumber] [nvarchar](24) NULL,
    [HDLChg] [nvarchar](50) NULL,
    [PrivateLabel] [bit] NULL,
    [Comp1] [decimal](18, 2) NULL,
    [Comp2] [decimal](18, 2) NULL,
    [Comp3] [decimal](18, 2) NULL,
    [Comp4] [decimal](18, 2) NULL,
    [Comp5] [decimal](18, 2) NULL,
    [CompA] [decimal](18, 2) NULL,
    [TaxRate] [decimal](18, 2) NULL,
    [History1] [decimal](18, 2) NULL,
    [History2] [decimal](18, 2) NULL,
    [History3] [decimal](18, 2) NULL,
    [History4] [decimal](18, 2) NULL,
    [History5] [decimal](18, 2) NULL,
    [History6] [decimal](18, 2) NULL,
    [History7] [decimal](18, 2) NULL,
    [History8] [decimal](18, 2) NULL,
    [History9] [decimal](18, 2) NULL,
    [History10] [decimal](18, 2) NULL,
    [History11] [decimal](18, 2) NULL,
    [History12] [decimal](18, 2) NULL,
    [CompMemo] [nvarchar](50) NULL,
    [LastVChange] [datetime] NULL,
    [LastSChange] [datetime] NULL,
    [AVendor] [nvarchar](50) NULL,
    [OrderMultiple] [decimal](18, 2) NULL,
    [OrderMultipleSKU] [nvarchar](50) NULL,
    [Planogram] [nvarchar](50) NULL,
    [P_Vendor] [nvarchar](50) NULL,
    [Buyer] [nvarchar](50) NULL,
    [ProductStatus] [nvarchar](50) NULL,
    [SybefenDiscovery] [nvarchar](50) NULL,
    [SybefenStopItem] [bit] NULL,
    [UserS] [nvarchar](50) NULL,
    [UserO] [nvarchar](50) NULL,
    [UserP] [nvarchar](50) NULL,
    [UserE1] [nvarchar](50) NULL,
    [UserE2] [nvarchar](50) NULL,
    [UserE3] [nvarchar](50) NULL,
    [UserE4] [nvarchar](50) NULL,
    [UserE5] [nvarchar](50) NULL,
    [ReplacementCost] [float] NULL,
    [AVGCost] [decimal](18, 2) NULL,
    [ItemWeight] [decimal](18, 2) NULL,
    [SalesUnits] [nvarchar](5) NULL,
    [VendorOwner] [nvarchar](50) NULL,
    [UPC] [nvarchar](25) NULL,
    [SybefenSku] [nvarchar](25) NULL,
    [Mi9Team] [nvarchar](25) NULL,
    [StoreType] [nvarchar](25) NULL,
    [FuturePriceMain] [decimal](18, 2) NULL,
    [FuturePriceMainDate] [datetime] NULL,
    [FuturePriceLevel2] [decimal](18, 2) NULL,
    [FuturePriceLevel2Date] [datetime] NULL,
    [BlockedAutoChanges] bit NULL,
    [StoreProductStatus] [nvarchar](1) NULL,
    [LastCostChange] [datetime] NULL,

CONSTRAINT [PK_{tableName}] PRIMARY KEY CLUSTERED 
(
    [StoreNumber] ASC,
    [SKU] ASC
)WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = ON, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON, OPTIMIZE_FOR_SEQUENTIAL_KEY = OFF) ON [PRIMARY]
) ON [PRIMARY]
;";

        /// <summary>
        /// Each of the three indexes is guarded by an IF NOT EXISTS lookup on its name and table,
        /// so the script can run again on an existing table without error. The third index is keyed
        /// on SybefenSku and SKU and includes StoreProductStatus, so queries on those keys can read
        /// that status from the index alone.
        /// </summary>
        public string CreateMi9PointOfSaleNonClusteredIndex => $@"
IF NOT EXISTS (SELECT name FROM sys.indexes WHERE name = N'IX_{tableName}_LastUpdate' AND object_id = OBJECT_ID(N'[dbo].[{tableName}]'))
BEGIN
    CREATE NONCLUSTERED INDEX [IX_{tableName}_LastUpdate] ON [dbo].[{tableName}]
    (
        [LastUpdate] ASC
    )
    WITH (
        PAD_INDEX = OFF,
        STATISTICS_NORECOMPUTE = OFF,
        SORT_IN_TEMPDB = OFF,
        DROP_EXISTING = OFF,
        ONLINE = OFF,
        ALLOW_ROW_LOCKS = ON,
        ALLOW_PAGE_LOCKS = ON,
        OPTIMIZE_FOR_SEQUENTIAL_KEY = OFF
    ) ON [PRIMARY];
END

IF NOT EXISTS (SELECT name FROM sys.indexes WHERE name = N'IX_{tableName}_SybefenSku' AND object_id = OBJECT_ID(N'[dbo].[{tableName}]'))
BEGIN
    CREATE NONCLUSTERED INDEX [IX_{tableName}_SybefenSku] ON [dbo].[{tableName}]
    (
        [SybefenSku] ASC
    )
    WITH (
        PAD_INDEX = OFF,
        STATISTICS_NORECOMPUTE = OFF,
        SORT_IN_TEMPDB = OFF,
        DROP_EXISTING = OFF,
        ONLINE = OFF,
        ALLOW_ROW_LOCKS = ON,
        ALLOW_PAGE_LOCKS = ON,
        OPTIMIZE_FOR_SEQUENTIAL_KEY = OFF
    ) ON [PRIMARY];
END

IF NOT EXISTS (SELECT name FROM sys.indexes WHERE name = N'IX_{tableName}_SybefenSku_SKU' AND object_id = OBJECT_ID(N'[dbo].[{tableName}]'))
BEGIN
    CREATE NONCLUSTERED INDEX [IX_{tableName}_SybefenSku_SKU] ON [dbo].[{tableName}]
    (
        [SybefenSku] ASC,
        [SKU] ASC
    )
    INCLUDE ([StoreProductStatus])
    WITH (
        PAD_INDEX = OFF,
        STATISTICS_NORECOMPUTE = OFF,
        SORT_IN_TEMPDB = OFF,
        DROP_EXISTING = OFF,
        ONLINE = OFF,
        ALLOW_ROW_LOCKS = ON,
        ALLOW_PAGE_LOCKS = ON,
        OPTIMIZE_FOR_SEQUENTIAL_KEY = OFF
    ) ON [PRIMARY];
END
";

        /// <summary>
        /// Static and not tied to tableName: the view always reads dbo.Mi9PointOfSaleData. A
        /// placeholder view is created when none exists so that the following ALTER VIEW always has
        /// a target. Both statements go through EXEC because CREATE VIEW and ALTER VIEW must be
        /// alone in their batch. CurrentPrice takes the first positive level from 3 down to 1; for
        /// example, RetailLevel3 = 0 and RetailLevel2 = 4.99 give 4.99, and the result is NULL when
        /// no level is positive. Last12 adds the twelve History columns, and any NULL among them
        /// makes Last12 NULL.
        /// </summary>
        public static string CreateOrUpdateViewMi9StorePriceWithLast12 = @"
IF OBJECT_ID('dbo.Mi9StorePriceWithLast12', 'V') IS NULL
    EXEC('CREATE VIEW dbo.Mi9StorePriceWithLast12 AS SELECT 1 AS Dummy;'); -- placeholder

EXEC('ALTER VIEW dbo.Mi9StorePriceWithLast12
AS
SELECT 
    StoreNumber,
    SKU,
    CASE 
        WHEN RetailLevel3 > 0 THEN RetailLevel3 
        WHEN RetailLevel2 > 0 THEN RetailLevel2 
        WHEN RetailLevel1 > 0 THEN RetailLevel1 
    END AS CurrentPrice,
    (History1 + History2 + History3 + History4 + History5 + History6 +
     History7 + History8 + History9 + History10 + History11 + History12) AS Last12
FROM dbo.Mi9PointOfSaleData;');
";
    }
}
