-- CreateOrReplaceMMVendorDataView.sql
-- Creates or replaces dbo.MMVendorData, the vendor data every main table is built from, as a view over
-- the synced Do it Best catalog: one row per live catalog SKU and RSC (Vendor 3), its costs, suggested
-- margins and retails, its four-level classification (DRAVEZA_Sku_4ClassificationLevel) and the price
-- levels, each rounded onto rounding scheme 2 of DRAVEZAPriceLevelRoundingDetails:
--   Level1  the Classic 3 cost at the suggested Classic margin (rp.RawPrice1), rounded (rs_rp1)
--   Level2  the Vision 1 cost at the suggested Vision margin (rp.RawPrice2), rounded (rs_rp2)
--   Level3  the suggested auxiliary retail
--   Level4  the suggested retail moved to the next scheme-2 price point at or above it (np.Next2)
--   Level5  the member retail
-- A legacy synced MMVendorData table is replaced by the view (it held the same rows, copied from the
-- cloud). MMVendorDataViewSql rewrites this text for ObriTo stores by exact fragments (the Vendor, SKU,
-- Level1, Level2 and Level4 lines, the FROM line and the WHERE line): keep each of them once, unchanged.
-- The view text runs inside EXEC(N...) because CREATE VIEW must start its own batch; it contains no
-- quote, so text values are built with CHAR, SPACE and REPLICATE.

IF OBJECT_ID(N'dbo.MMVendorData', N'U') IS NOT NULL
    DROP TABLE [dbo].[MMVendorData];
IF OBJECT_ID(N'dbo.MMVendorData', N'V') IS NOT NULL
    DROP VIEW [dbo].[MMVendorData];

EXEC(N'
CREATE VIEW [dbo].[MMVendorData]
AS
SELECT
    3                                           AS [Vendor],
    CAST(LTRIM(RTRIM(dc.RSCNum)) AS nvarchar(3)) AS [RSC],
    LTRIM(RTRIM(dc.SKUNum))                     AS [SKU],
    CAST(LEFT(dc.[Description], 85) AS nvarchar(85)) AS [Description],
    CAST(dc.SuggestedRetail AS money)           AS [Retail],
    CAST(rs_rp1.Rounded AS money)               AS [Level1],
    CAST(rs_rp2.Rounded AS money)               AS [Level2],
    CAST(dc.SuggAuxRetail AS money)             AS [Level3],
    CAST(np.Next2 AS money)                     AS [Level4],
    CAST(dc.RetailMember AS money)              AS [Level5],
    CAST(LEFT(dc.VendorNum, 10) AS nvarchar(10)) AS [VendorNumber],
    CAST(LEFT(dc.VendorName, 60) AS nvarchar(60)) AS [VendorName],
    CAST(LEFT(dc.Department, 10) AS nvarchar(10)) AS [Dept],
    CAST(LEFT(dc.FineLineClassCode, 10) AS nvarchar(10)) AS [Class],
    CAST(LEFT(dc.ProductGroup, 5) AS nvarchar(5)) AS [ProductGroup],
    CAST(NULL AS float)                         AS [DOM],
    CAST(NULL AS int)                           AS [RU],
    CAST(NULL AS float)                         AS [RDOM],
    CAST(rp.Cost AS float)                      AS [Cost],
    CAST(LEFT(dc.PrivateLabel, 1) AS nvarchar(1)) AS [PrivateLabel],
    CAST(LEFT(ISNULL(NULLIF(LTRIM(RTRIM(dc.PriceCode)), SPACE(0)), CHAR(88)), 1) AS nvarchar(5)) AS [PricingStrategy],
    CAST(NULL AS nvarchar(2))                   AS [VelocityCode],
    CAST(LEFT(dc.ManufacturerPart, 35) AS nvarchar(35)) AS [MfgNumber],
    CAST(NULL AS date)                          AS [Sybefen_MSUChangeDate],
    CAST(NULL AS money)                         AS [Sybefen_MSURetail],
    CAST(NULL AS money)                         AS [Sybefen_MSURetailPrior],
    CAST(NULL AS money)                         AS [Sybefen_SybefenRetailNew],
    CAST(NULL AS bit)                           AS [Sybefen_KVISku],
    CAST(NULL AS bit)                           AS [Sybefen_KVCSku],
    CAST(NULL AS nvarchar(8))                   AS [Sybefen_Conv],
    CAST(NULL AS nvarchar(8))                   AS [Sybefen_Nbr],
    CAST(NULL AS nvarchar(8))                   AS [Sybefen_Sup],
    CAST(NULL AS nvarchar(8))                   AS [Sybefen_Ult],
    CAST(dc.Classic3Cost AS money)              AS [DRAVEZA_Classic3Cost],
    CAST(dc.Vision1Cost AS money)               AS [DRAVEZA_Vision1Cost],
    CAST(dc.PAR1Cost AS money)                  AS [DRAVEZA_PAR1Cost],
    CAST(dc.SuggestedRetail AS money)           AS [DRAVEZA_SuggestedRetail],
    TRY_CAST(dc.SuggClassicMargin AS decimal(3, 1)) AS [DRAVEZA_SuggClassicMargin],
    TRY_CAST(dc.SuggVisionMargin AS decimal(3, 1)) AS [DRAVEZA_SuggVisionMargin],
    TRY_CAST(dc.SuggPARMargin AS decimal(3, 1)) AS [DRAVEZA_SuggPARMargin],
    CAST(NULLIF(dc.SubstituteItem, REPLICATE(CHAR(48), 6)) AS nvarchar(6)) AS [DRAVEZA_SubstituteItem],
    CAST(NULLIF(dc.SubstituteItem2, REPLICATE(CHAR(48), 6)) AS nvarchar(6)) AS [DRAVEZA_SubstituteItem2],
    CAST(LEFT(dc.StatusCode, 1) AS nvarchar(1)) AS [DRAVEZA_StatusCode],
    CAST(LEFT(cl.L1_ID, 5) AS nvarchar(5))      AS [DRAVEZA_Taxonomy1],
    CAST(LEFT(cl.L2_ID, 5) AS nvarchar(5))      AS [DRAVEZA_Taxonomy2],
    CAST(LEFT(cl.L3_ID, 5) AS nvarchar(5))      AS [DRAVEZA_Taxonomy3],
    CAST(LEFT(cl.L4_ID, 5) AS nvarchar(5))      AS [DRAVEZA_Taxonomy4],
    CAST(LEFT(cl.L1_Desc, 50) AS nvarchar(50))  AS [DRAVEZA_Taxonomy1Desc],
    CAST(LEFT(cl.L2_Desc, 50) AS nvarchar(50))  AS [DRAVEZA_Taxonomy2Desc],
    CAST(LEFT(cl.L3_Desc, 50) AS nvarchar(50))  AS [DRAVEZA_Taxonomy3Desc],
    CAST(LEFT(cl.L4_Desc, 50) AS nvarchar(50))  AS [DRAVEZA_Taxonomy4Desc],
    CAST(ISNULL(dc.Discontinued, 0) AS bit)     AS [Discontinued],
    CAST(dc.DiscontinuedDate AS date)           AS [DiscontinuedDate],
    CAST(dc.CreateDate AS date)                 AS [CreateDate],
    CAST(dc.LastUpdate AS date)                 AS [LastUpdate],
    CAST(dc.LastPriceChange AS date)            AS [LastPriceChange],
    CAST(0 AS bit)                              AS [InUpdate],
    CAST(ISNULL(dc.Active, 1) AS bit)           AS [Active],
    dc.Mult1                                    AS [DRAVEZA_Mult1],
    dc.Mult2                                    AS [DRAVEZA_Mult2],
    dc.Mult3                                    AS [DRAVEZA_Mult3],
    dc.[ROWVERSION]                             AS [ROWVERSION]
FROM [dbo].[DRAVEZACatalogRecords] dc
-- The four-level classification, one row per SKU
LEFT JOIN [dbo].[DRAVEZA_Sku_4ClassificationLevel] cl
    ON cl.Sku = LTRIM(RTRIM(dc.SKUNum))
-- Cost (the highest Classic cost) and the unrounded Level1 and Level2 prices: cost over (1 - margin).
-- A missing cost, or a margin of 100 or more, leaves the raw price NULL.
CROSS APPLY (
    SELECT
        CASE
            WHEN ISNULL(dc.Classic3Cost, 0) >= ISNULL(dc.Classic1Cost, 0) AND ISNULL(dc.Classic3Cost, 0) >= ISNULL(dc.Classic2Cost, 0) THEN dc.Classic3Cost
            WHEN ISNULL(dc.Classic2Cost, 0) >= ISNULL(dc.Classic1Cost, 0) THEN dc.Classic2Cost
            ELSE dc.Classic1Cost
        END AS Cost,
        dc.Classic3Cost / NULLIF(1 - ISNULL(dc.SuggClassicMargin, 0) / 100.0, 0) AS RawPrice1,
        dc.Vision1Cost / NULLIF(1 - ISNULL(dc.SuggVisionMargin, 0) / 100.0, 0) AS RawPrice2
) rp
-- The scheme-2 rounding range RawPrice1 falls in gives rs_rp1.Rounded
OUTER APPLY (
    SELECT TOP (1) r.Rounded
    FROM [dbo].[DRAVEZAPriceLevelRoundingDetails] r
    WHERE r.SchemeID = 2 AND r.DeleteDate IS NULL
      AND rp.RawPrice1 > 0 AND rp.RawPrice1 BETWEEN r.RangeFrom AND r.RangeTo
    ORDER BY r.RangeFrom DESC
) rs_rp1
-- The scheme-2 rounding range RawPrice2 falls in gives rs_rp2.Rounded
OUTER APPLY (
    SELECT TOP (1) r.Rounded
    FROM [dbo].[DRAVEZAPriceLevelRoundingDetails] r
    WHERE r.SchemeID = 2 AND r.DeleteDate IS NULL
      AND rp.RawPrice2 > 0 AND rp.RawPrice2 BETWEEN r.RangeFrom AND r.RangeTo
    ORDER BY r.RangeFrom DESC
) rs_rp2
-- The next scheme-2 price point at or above the suggested retail
OUTER APPLY (
    SELECT MIN(r.Rounded) AS Next2
    FROM [dbo].[DRAVEZAPriceLevelRoundingDetails] r
    WHERE r.SchemeID = 2 AND r.DeleteDate IS NULL
      AND dc.SuggestedRetail > 0 AND r.Rounded >= dc.SuggestedRetail
) np
WHERE dc.DeleteDate IS NULL
');
