-- CreateOrReplaceDRAVEZAClassificationView.sql
-- Creates or replaces dbo.DRAVEZA_Sku_4ClassificationLevel: the four-level Do it Best product
-- classification (taxonomy) of every live SKU. A SKU's classification row names the deepest level
-- (L4); L3, L2 and L1 are its parents in DRAVEZAProductClassificationRecords. One row per SKU: when a
-- SKU carries several classification rows, the lowest ProductClassificationID is used, so joins on
-- Sku never multiply rows. MMVendorData and the catalog MERGE read L1_ID..L4_ID and L1_Desc..L4_Desc.
-- CREATE VIEW must start its own batch, so the view text runs through EXEC.

IF OBJECT_ID(N'dbo.DRAVEZA_Sku_4ClassificationLevel', N'V') IS NOT NULL
    DROP VIEW [dbo].[DRAVEZA_Sku_4ClassificationLevel];

EXEC(N'
CREATE VIEW [dbo].[DRAVEZA_Sku_4ClassificationLevel]
AS
SELECT
    s.Sku,
    l1.ID          AS L1_ID,
    l2.ID          AS L2_ID,
    l3.ID          AS L3_ID,
    l4.ID          AS L4_ID,
    l1.Description AS L1_Desc,
    l2.Description AS L2_Desc,
    l3.Description AS L3_Desc,
    l4.Description AS L4_Desc
FROM (
    SELECT LTRIM(RTRIM(sc.Sku)) AS Sku,
           sc.ProductClassificationID,
           ROW_NUMBER() OVER (PARTITION BY LTRIM(RTRIM(sc.Sku)) ORDER BY sc.ProductClassificationID) AS RowNumber
    FROM [dbo].[DRAVEZASkuProductClassificationRecords] sc
    WHERE sc.DeleteDate IS NULL
) s
INNER JOIN [dbo].[DRAVEZAProductClassificationRecords] l4
    ON l4.ID = s.ProductClassificationID
   AND l4.DeleteDate IS NULL
LEFT JOIN [dbo].[DRAVEZAProductClassificationRecords] l3
    ON l3.ID = l4.ParentID
   AND l3.DeleteDate IS NULL
LEFT JOIN [dbo].[DRAVEZAProductClassificationRecords] l2
    ON l2.ID = l3.ParentID
   AND l2.DeleteDate IS NULL
LEFT JOIN [dbo].[DRAVEZAProductClassificationRecords] l1
    ON l1.ID = l2.ParentID
   AND l1.DeleteDate IS NULL
WHERE s.RowNumber = 1
');
