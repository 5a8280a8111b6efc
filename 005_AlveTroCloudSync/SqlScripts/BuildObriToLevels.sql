-- BuildObriToLevels.sql
-- Recalculates dbo.ObriToLevels: the ObriTo variable-pricing levels (Level 1, Level 1.5 and Level 2)
-- of every live Do it Best catalog SKU, per RSC. A SKU's levels come from the most specific live
-- ObriTo pricing rule for its product classification (TVPricingRules.ProductClassificationID matched
-- against the SKU's L4, then L3, L2 and L1 classification in DRAVEZA_Sku_4ClassificationLevel). Each
-- level is the SKU's cost (its highest Classic cost) at the rule's margin for that level
-- (cost / (1 - margin / 100)), moved onto rounding scheme 2 of DRAVEZAPriceLevelRoundingDetails.
-- A SKU with no rule, no cost or a margin of 100 or more has NULL levels, so MMVendorData keeps the
-- Do it Best level for it. TVMatched marks a SKU that has a live ObriTo item number in
-- TVDravezaSkuXref (a converted ObriTo item).
-- The table is dropped and built again every run, so it never carries the inputs fingerprint the
-- builder stamps on it afterwards.
-- Result sets: (1) rows, rows with a Level 1, converted ObriTo items; (2) step name and milliseconds.

SET NOCOUNT ON;

DECLARE @Steps TABLE (Step nvarchar(100) NOT NULL, Ms int NOT NULL);
DECLARE @Started datetime2 = SYSDATETIME();

IF OBJECT_ID(N'dbo.ObriToLevels', N'U') IS NOT NULL
    DROP TABLE [dbo].[ObriToLevels];

CREATE TABLE [dbo].[ObriToLevels] (
    [SKUNum]    nvarchar(25) NOT NULL,
    [RSCNum]    nvarchar(3)  NOT NULL,
    [Level1]    money        NULL,
    [Level15]   money        NULL,
    [Level2]    money        NULL,
    [TVMatched] bit          NOT NULL CONSTRAINT [DF_ObriToLevels_TVMatched] DEFAULT (0)
);

-- Step 1: the most specific live rule of each classified SKU.
IF OBJECT_ID(N'tempdb..#SkuRules') IS NOT NULL DROP TABLE #SkuRules;

SELECT Sku, Level1Margin, Level15Margin, Level2Margin
INTO #SkuRules
FROM (
    SELECT cl.Sku, r.Level1Margin, r.Level15Margin, r.Level2Margin,
           ROW_NUMBER() OVER (
               PARTITION BY cl.Sku
               ORDER BY CASE r.ProductClassificationID
                            WHEN cl.L4_ID THEN 1
                            WHEN cl.L3_ID THEN 2
                            WHEN cl.L2_ID THEN 3
                            ELSE 4
                        END) AS RuleRank
    FROM [dbo].[DRAVEZA_Sku_4ClassificationLevel] cl
    INNER JOIN [dbo].[TVPricingRules] r
        ON r.ProductClassificationID IN (cl.L4_ID, cl.L3_ID, cl.L2_ID, cl.L1_ID)
       AND r.DeleteDate IS NULL
) ranked
WHERE RuleRank = 1;

CREATE CLUSTERED INDEX [IX_SkuRules_Sku] ON #SkuRules (Sku);

INSERT INTO @Steps (Step, Ms) VALUES (N'rules', DATEDIFF(millisecond, @Started, SYSDATETIME()));
SET @Started = SYSDATETIME();

-- Step 2: the levels of every live catalog SKU and RSC (one row each).
INSERT INTO [dbo].[ObriToLevels] ([SKUNum], [RSCNum], [Level1], [Level15], [Level2])
SELECT c.SKUNum, c.RSCNum, r1.Rounded, r15.Rounded, r2.Rounded
FROM (
    SELECT LTRIM(RTRIM(dc.SKUNum)) AS SKUNum,
           LTRIM(RTRIM(ISNULL(dc.RSCNum, N''))) AS RSCNum,
           CASE
               WHEN ISNULL(dc.Classic3Cost, 0) >= ISNULL(dc.Classic1Cost, 0) AND ISNULL(dc.Classic3Cost, 0) >= ISNULL(dc.Classic2Cost, 0) THEN dc.Classic3Cost
               WHEN ISNULL(dc.Classic2Cost, 0) >= ISNULL(dc.Classic1Cost, 0) THEN dc.Classic2Cost
               ELSE dc.Classic1Cost
           END AS Cost,
           ROW_NUMBER() OVER (PARTITION BY LTRIM(RTRIM(dc.SKUNum)), LTRIM(RTRIM(ISNULL(dc.RSCNum, N''))) ORDER BY dc.LastUpdate DESC) AS RowNumber
    FROM [dbo].[DRAVEZACatalogRecords] dc
    WHERE dc.DeleteDate IS NULL
      AND dc.SKUNum IS NOT NULL
) c
LEFT JOIN #SkuRules sr
    ON sr.Sku = c.SKUNum
CROSS APPLY (
    SELECT c.Cost / NULLIF(1 - sr.Level1Margin / 100.0, 0)  AS Raw1,
           c.Cost / NULLIF(1 - sr.Level15Margin / 100.0, 0) AS Raw15,
           c.Cost / NULLIF(1 - sr.Level2Margin / 100.0, 0)  AS Raw2
) raw
OUTER APPLY (
    SELECT TOP (1) d.Rounded FROM [dbo].[DRAVEZAPriceLevelRoundingDetails] d
    WHERE d.SchemeID = 2 AND d.DeleteDate IS NULL AND raw.Raw1 > 0 AND raw.Raw1 BETWEEN d.RangeFrom AND d.RangeTo
    ORDER BY d.RangeFrom DESC
) r1
OUTER APPLY (
    SELECT TOP (1) d.Rounded FROM [dbo].[DRAVEZAPriceLevelRoundingDetails] d
    WHERE d.SchemeID = 2 AND d.DeleteDate IS NULL AND raw.Raw15 > 0 AND raw.Raw15 BETWEEN d.RangeFrom AND d.RangeTo
    ORDER BY d.RangeFrom DESC
) r15
OUTER APPLY (
    SELECT TOP (1) d.Rounded FROM [dbo].[DRAVEZAPriceLevelRoundingDetails] d
    WHERE d.SchemeID = 2 AND d.DeleteDate IS NULL AND raw.Raw2 > 0 AND raw.Raw2 BETWEEN d.RangeFrom AND d.RangeTo
    ORDER BY d.RangeFrom DESC
) r2
WHERE c.RowNumber = 1;

CREATE CLUSTERED INDEX [IX_ObriToLevels_SKUNum_RSCNum] ON [dbo].[ObriToLevels] ([SKUNum], [RSCNum]);

INSERT INTO @Steps (Step, Ms) VALUES (N'levels', DATEDIFF(millisecond, @Started, SYSDATETIME()));
SET @Started = SYSDATETIME();

-- Step 3: converted ObriTo items. The cross-reference may not have synced yet; then no item is marked.
IF OBJECT_ID(N'dbo.TVDravezaSkuXref', N'U') IS NOT NULL
BEGIN
    UPDATE t
    SET [TVMatched] = 1
    FROM [dbo].[ObriToLevels] t
    WHERE EXISTS (SELECT 1 FROM [dbo].[TVDravezaSkuXref] x
                  WHERE LTRIM(RTRIM(x.DravezaSkuNum)) = t.SKUNum AND x.DeleteDate IS NULL);
END

INSERT INTO @Steps (Step, Ms) VALUES (N'matched', DATEDIFF(millisecond, @Started, SYSDATETIME()));

DROP TABLE #SkuRules;

SELECT COUNT(*) AS [Rows],
       SUM(CASE WHEN [Level1] IS NOT NULL THEN 1 ELSE 0 END) AS [WithLevel1],
       SUM(CAST([TVMatched] AS int)) AS [Matched]
FROM [dbo].[ObriToLevels];

SELECT Step, Ms FROM @Steps;
