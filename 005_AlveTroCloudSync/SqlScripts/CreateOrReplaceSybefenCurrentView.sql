-- CreateOrReplaceSybefenCurrentView.sql
-- Creates or replaces dbo.Sybefen_Current, the Sybefen (VelleRex) catalog the store main tables are
-- built from, as a view over the synced SybefenCatalogRecords and the default zone (99999) of
-- SybefenZoneRecords: one row per live catalog SKU that has live zone-99999 pricing (a SKU without it
-- is left out). Prices (retail, Level1, Level2, MSU retail) come from the zone row, everything else
-- from the catalog; the pending (New) prices equal the current ones. A legacy synced Sybefen_Current
-- table is replaced by the view.
-- The view text runs inside EXEC(N...) because CREATE VIEW must start its own batch; it contains no
-- quote.

IF OBJECT_ID(N'dbo.Sybefen_Current', N'U') IS NOT NULL
    DROP TABLE [dbo].[Sybefen_Current];
IF OBJECT_ID(N'dbo.Sybefen_Current', N'V') IS NOT NULL
    DROP VIEW [dbo].[Sybefen_Current];

EXEC(N'
CREATE VIEW [dbo].[Sybefen_Current]
AS
SELECT
    CAST(cat.SKU AS nvarchar(25))                             AS [SKU],
    CAST(ISNULL(LEFT(cat.ParentRSC, 3), SPACE(0)) AS nvarchar(3)) AS [RSC],
    CAST(LEFT(cat.[Description], 85) AS nvarchar(85))         AS [Description],
    CAST(z.Retail AS money)                                   AS [SybefenRetail],
    CAST(z.Level1 AS money)                                   AS [Level1],
    CAST(z.Level2 AS money)                                   AS [Level2],
    CAST(LEFT(cat.VendorNumber, 10) AS nvarchar(10))          AS [VendorNumber],
    CAST(LEFT(cat.VendorName, 60) AS nvarchar(60))            AS [VendorName],
    CAST(LEFT(cat.Dept, 10) AS nvarchar(10))                  AS [Dept],
    CAST(LEFT(cat.MC, 10) AS nvarchar(10))                    AS [MC],
    CAST(LEFT(cat.PG, 5) AS nvarchar(5))                      AS [PG],
    TRY_CAST(cat.DOM AS float)                                AS [DOM],
    CAST(NULL AS int)                                         AS [RU],
    TRY_CAST(cat.RDOM AS float)                               AS [RDOM],
    CAST(NULL AS float)                                       AS [DealerCost],
    CAST(NULL AS float)                                       AS [HC],
    CAST(NULL AS nvarchar(1))                                 AS [PrivateLabel],
    CAST(LEFT(cat.PS, 5) AS nvarchar(5))                      AS [PS],
    CAST(LEFT(cat.VC, 2) AS nvarchar(2))                      AS [VC],
    CAST(LEFT(cat.Conv, 8) AS nvarchar(8))                    AS [Conv],
    CAST(LEFT(cat.Nbr, 8) AS nvarchar(8))                     AS [Nbr],
    CAST(LEFT(cat.Sup, 8) AS nvarchar(8))                     AS [Sup],
    CAST(LEFT(cat.Ult, 8) AS nvarchar(8))                     AS [Ult],
    CAST(NULL AS nvarchar(24))                                AS [MfgNumber],
    CAST(cat.CreateDate AS date)                              AS [CreateDate],
    CAST(cat.LastUpdate AS date)                              AS [LastUpdate],
    CAST(cat.ChangeDate AS date)                              AS [LastPriceChange],
    CAST(0 AS bit)                                            AS [InUpdate],
    CAST(1 AS bit)                                            AS [Active],
    CAST(1 AS int)                                            AS [RSCCount],
    CAST(LEFT(cat.ParentRSC, 5) AS nvarchar(5))               AS [ParentRSC],
    CAST(NULL AS date)                                        AS [MSUChangeDate],
    CAST(z.MSURetail AS money)                                AS [MSURetail],
    CAST(NULL AS money)                                       AS [MSURetailPrior],
    CAST(z.Retail AS money)                                   AS [SybefenRetailNew],
    CAST(z.Level1 AS money)                                   AS [Level1New],
    CAST(z.Level2 AS money)                                   AS [Level2New],
    CAST(0 AS bit)                                            AS [KVISku],
    CAST(0 AS bit)                                            AS [KVCSku],
    CAST(0 AS bit)                                            AS [Discontinued],
    CAST(NULL AS date)                                        AS [DiscontinuedDate],
    cat.[ROWVERSION]                                          AS [ROWVERSION],
    CAST(0 AS bit)                                            AS [IsDeleted],
    CAST(NULL AS datetime)                                    AS [DeleteDate]
FROM [dbo].[SybefenCatalogRecords] cat
INNER JOIN [dbo].[SybefenZoneRecords] z
    ON z.Sku = cat.SKU
   AND z.Zone = 99999
   AND z.DeleteDate IS NULL
WHERE cat.DeleteDate IS NULL
');
