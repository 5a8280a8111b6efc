/*
 * Builds the text of one T-SQL batch that merges a store's item table into a shared retail main
 * table, matching rows on SKU. A SKU already in the target changes only when the store has a
 * higher current or future price, and then each of the two prices keeps the higher value. A SKU
 * the target lacks is copied across in full under the given store number, with its StoreGroup set
 * to a fixed literal. The batch returns one OUTPUT row for each changed row, then a SELECT of the
 * affected-row count, so whoever runs it gets two result sets. The method only assembles the
 * string and opens no connection.
 */
using System.Text;

namespace AlveTro.DataImport.Helpers;

public static partial class MeltaNex
{
    /// <summary>
    /// Both table names are put into the SQL exactly as given, so each must already be a valid
    /// T-SQL table reference, such as a schema-qualified or bracketed name. The store number is
    /// written as a quoted literal, and it is used only for inserted rows. Matched rows keep their
    /// own StoreNumber. Single quotes in it are doubled, so 12'A becomes '12''A'. A null store
    /// number becomes the empty literal '' rather than SQL NULL, because the null-conditional call
    /// gives null and C# interpolates null as nothing.
    /// </summary>
    public static string MergeMainTableToMaxRetailMainTable(string storeTableName, string maxRetailMainTableName, string maxMainTableStoreNumber)
    {
        // Each fragment goes on its own line, and most also end in a space, so tokens stay
        // separate when the lines are joined into one batch.
        StringBuilder sb = new StringBuilder();

        // The target is the combined table, and the store table is the source. Only these two
        // aliases appear in the rest of the statement.
        sb.AppendLine($"MERGE {maxRetailMainTableName} AS TARGET ");
        sb.AppendLine($"USING {storeTableName} AS SOURCE ");
        // Rows match on SKU alone. If the source holds two rows for a SKU that is already in the
        // target, SQL Server refuses to update the same target row twice and the whole MERGE
        // fails. If those duplicates are for a new SKU, both rows are inserted.
        sb.AppendLine("ON (TARGET.SKU = SOURCE.SKU) ");
        // The update runs only when at least one price would rise. ISNULL counts a NULL price as
        // 0, so a NULL source price never beats a non-negative target price. Matched rows that
        // fail this test are left alone and produce no OUTPUT row.
        sb.AppendLine("WHEN MATCHED AND (ISNULL(TARGET.CurrentPrice,0) < ISNULL(SOURCE.CurrentPrice,0) OR ISNULL(TARGET.FuturePrice,0) < ISNULL(SOURCE.FuturePrice,0)) THEN ");
        sb.AppendLine("UPDATE SET ");
        // The CASE is repeated for each price because the guard passes when either price rises; a
        // plain assignment would overwrite the other price with a lower one. Example: target
        // Current 5.00 and Future NULL, source Current 4.50 and Future 6.00. The guard passes
        // because 0 < 6.00, Current stays 5.00, and Future becomes 6.00.
        sb.AppendLine("TARGET.CurrentPrice = CASE WHEN ISNULL(TARGET.CurrentPrice,0) < ISNULL(SOURCE.CurrentPrice,0) THEN SOURCE.CurrentPrice ELSE TARGET.CurrentPrice END, ");
        sb.AppendLine("TARGET.FuturePrice = CASE WHEN ISNULL(TARGET.FuturePrice,0) < ISNULL(SOURCE.FuturePrice,0) THEN SOURCE.FuturePrice ELSE TARGET.FuturePrice END ");
        // There is no WHEN NOT MATCHED BY SOURCE branch, so target rows whose SKU is missing from
        // the store table are kept unchanged and nothing is deleted.
        sb.AppendLine("WHEN NOT MATCHED BY TARGET THEN ");
        // The column list and the VALUES list below pair up by position only. A column added to
        // one list must be added to the other at the same place, or values land in the wrong
        // columns or the statement fails on a count mismatch. ID is not listed, so its value on
        // insert comes from the target table's own definition.
        sb.AppendLine("INSERT ");
        sb.AppendLine(" ([StoreNumber] ");
        sb.AppendLine("   ,[SKU] ");
        sb.AppendLine("   ,[Dept] ");
        sb.AppendLine("   ,[Dept2] ");
        sb.AppendLine("   ,[Class] ");
        sb.AppendLine("   ,[Class2] ");
        sb.AppendLine("   ,[ProductGroup] ");
        sb.AppendLine("   ,[ProductGroup2] ");
        sb.AppendLine("   ,[Vendor] ");
        sb.AppendLine("   ,[MemberMargin] ");
        sb.AppendLine("   ,[PersonalSKU] ");
        sb.AppendLine("   ,[MemberRetail] ");
        sb.AppendLine("   ,[AltSKU] ");
        sb.AppendLine("   ,[Description] ");
        sb.AppendLine("   ,[Description2] ");
        sb.AppendLine("   ,[Location] ");
        sb.AppendLine("   ,[Retail] ");
        sb.AppendLine("   ,[Level1] ");
        sb.AppendLine("   ,[Level2] ");
        sb.AppendLine("   ,[Level3] ");
        sb.AppendLine("   ,[Level4] ");
        sb.AppendLine("   ,[Level5] ");
        sb.AppendLine("   ,[Sybefen_MSUChangeDate] ");
        sb.AppendLine("   ,[Sybefen_MSURetail] ");
        sb.AppendLine("   ,[Sybefen_MSURetailPrior] ");
        sb.AppendLine("   ,[Sybefen_SybefenRetailNew] ");
        sb.AppendLine("   ,[Sybefen_KVISku] ");
        sb.AppendLine("   ,[Sybefen_KVCSku] ");
        sb.AppendLine("   ,[Sybefen_Conv] ");
        sb.AppendLine("   ,[Sybefen_Nbr] ");
        sb.AppendLine("   ,[Sybefen_Sup] ");
        sb.AppendLine("   ,[Sybefen_Ult] ");
        sb.AppendLine("   ,[Sybefen_MapPriceAmt] ");
        sb.AppendLine("   ,[Sybefen_ImapPriceAmt] ");
        sb.AppendLine("   ,[Sybefen_MapLastUpdate] ");
        sb.AppendLine("   ,[DRAVEZA_Vision1Cost] ");
        sb.AppendLine("   ,[DRAVEZA_Classic3Cost] ");
        sb.AppendLine("   ,[DRAVEZA_PAR1Cost] ");
        sb.AppendLine("   ,[DRAVEZA_SuggestedRetail] ");
        sb.AppendLine("   ,[ListPrice] ");
        sb.AppendLine("   ,[MfgCost] ");
        sb.AppendLine("   ,[DRAVEZA_SuggClassicMargin] ");
        sb.AppendLine("   ,[DRAVEZA_SuggVisionMargin] ");
        sb.AppendLine("   ,[DRAVEZA_SuggPARMargin] ");
        sb.AppendLine("   ,[DRAVEZA_SubstituteItem] ");
        sb.AppendLine("   ,[DRAVEZA_SubstituteItem2] ");
        sb.AppendLine("   ,[DRAVEZA_StatusCode] ");
        sb.AppendLine("   ,[DRAVEZA_Taxonomy1] ");
        sb.AppendLine("   ,[DRAVEZA_Taxonomy2] ");
        sb.AppendLine("   ,[DRAVEZA_Taxonomy3] ");
        sb.AppendLine("   ,[DRAVEZA_Taxonomy4] ");
        sb.AppendLine("   ,[DRAVEZA_Taxonomy1Desc] ");
        sb.AppendLine("   ,[DRAVEZA_Taxonomy2Desc] ");
        sb.AppendLine("   ,[DRAVEZA_Taxonomy3Desc] ");
        sb.AppendLine("   ,[DRAVEZA_Taxonomy4Desc] ");
        sb.AppendLine("   ,[CreateDate] ");
        sb.AppendLine("   ,[LastUpdate] ");
        sb.AppendLine("   ,[LastPriceChange] ");
        sb.AppendLine("   ,[StoreCost] ");
        sb.AppendLine("   ,[Cost] ");
        sb.AppendLine("   ,[Cost2] ");
        sb.AppendLine("   ,[CurrentPrice] ");
        sb.AppendLine("   ,[CMargin] ");
        sb.AppendLine("   ,[FuturePrice] ");
        sb.AppendLine("   ,[FMargin] ");
        sb.AppendLine("   ,[Last12] ");
        sb.AppendLine("   ,[Impact] ");
        sb.AppendLine("   ,[OnHand] ");
        sb.AppendLine("   ,[InvChg] ");
        sb.AppendLine("   ,[sVelocity] ");
        sb.AppendLine("   ,[VelocityCode] ");
        sb.AppendLine("   ,[PricingStrategy] ");
        sb.AppendLine("   ,[DiscoveryC] ");
        sb.AppendLine("   ,[DiscoveryN] ");
        sb.AppendLine("   ,[DiscoveryS] ");
        sb.AppendLine("   ,[DiscoveryU] ");
        sb.AppendLine("   ,[PrimeVendor] ");
        sb.AppendLine("   ,[VendorNumber] ");
        sb.AppendLine("   ,[VendorName] ");
        sb.AppendLine("   ,[MfgNumber] ");
        sb.AppendLine("   ,[HDLChg] ");
        sb.AppendLine("   ,[PrivateLabel] ");
        sb.AppendLine("   ,[Comp1] ");
        sb.AppendLine("   ,[Comp2] ");
        sb.AppendLine("   ,[Comp3] ");
        sb.AppendLine("   ,[Comp4] ");
        sb.AppendLine("   ,[Comp5] ");
        sb.AppendLine("   ,[CompA] ");
        sb.AppendLine("   ,[DOM] ");
        sb.AppendLine("   ,[RDOM] ");
        sb.AppendLine("   ,[PL] ");
        sb.AppendLine("   ,[PLV] ");
        sb.AppendLine("   ,[TaxRate] ");
        sb.AppendLine("   ,[CExTaxRate] ");
        sb.AppendLine("   ,[FExTaxRate] ");
        sb.AppendLine("   ,[History0] ");
        sb.AppendLine("   ,[History1] ");
        sb.AppendLine("   ,[History2] ");
        sb.AppendLine("   ,[History3] ");
        sb.AppendLine("   ,[History4] ");
        sb.AppendLine("   ,[History5] ");
        sb.AppendLine("   ,[History6] ");
        sb.AppendLine("   ,[History7] ");
        sb.AppendLine("   ,[History8] ");
        sb.AppendLine("   ,[History9] ");
        sb.AppendLine("   ,[History10] ");
        sb.AppendLine("   ,[History11] ");
        sb.AppendLine("   ,[History12] ");
        sb.AppendLine("   ,[CompMemo] ");
        sb.AppendLine("   ,[LastVChange] ");
        sb.AppendLine("   ,[LastSChange] ");
        sb.AppendLine("   ,[AVendor] ");
        sb.AppendLine("   ,[OrderMultiple] ");
        sb.AppendLine("   ,[OrderMultipleSKU] ");
        sb.AppendLine("   ,[PSRule] ");
        sb.AppendLine("   ,[PSRuleHistory] ");
        sb.AppendLine("   ,[CPSybefenRetailVar] ");
        sb.AppendLine("   ,[FPSybefenRetailVar] ");
        sb.AppendLine("   ,[CPFPVar] ");
        sb.AppendLine("   ,[CPL1Var] ");
        sb.AppendLine("   ,[FPL1Var] ");
        sb.AppendLine("   ,[CPL2Var] ");
        sb.AppendLine("   ,[FPL2Var] ");
        sb.AppendLine("   ,[C1CPVar] ");
        sb.AppendLine("   ,[C1FPVar] ");
        sb.AppendLine("   ,[C2CPVar] ");
        sb.AppendLine("   ,[C2FPVar] ");
        sb.AppendLine("   ,[C3CPVar] ");
        sb.AppendLine("   ,[C3FPVar] ");
        sb.AppendLine("   ,[C4CPVar] ");
        sb.AppendLine("   ,[C4FPVar] ");
        sb.AppendLine("   ,[C5CPVar] ");
        sb.AppendLine("   ,[C5FPVar] ");
        sb.AppendLine("   ,[User1] ");
        sb.AppendLine("   ,[User2] ");
        sb.AppendLine("   ,[User3] ");
        sb.AppendLine("   ,[User4] ");
        sb.AppendLine("   ,[User5] ");
        sb.AppendLine("   ,[UserM] ");
        sb.AppendLine("   ,[UserS] ");
        sb.AppendLine("   ,[UserO] ");
        sb.AppendLine("   ,[UserP] ");
        sb.AppendLine("   ,[tablememberpurchases] ");
        sb.AppendLine("   ,[ReplacementCost] ");
        sb.AppendLine("   ,[lineitemkeyPH] ");
        sb.AppendLine("   ,[ExceptionIcon] ");
        sb.AppendLine("   ,[filekey] ");
        sb.AppendLine("   ,[costCode] ");
        sb.AppendLine("   ,[UserE1] ");
        sb.AppendLine("   ,[UserE2] ");
        sb.AppendLine("   ,[UserE3] ");
        sb.AppendLine("   ,[UserE4] ");
        sb.AppendLine("   ,[UserE5] ");
        sb.AppendLine("   ,[RetailZone] ");
        sb.AppendLine("   ,[Level1Zone] ");
        sb.AppendLine("   ,[Level2Zone] ");
        sb.AppendLine("   ,[Level3Zone] ");
        sb.AppendLine("   ,[Level4Zone] ");
        sb.AppendLine("   ,[Level5Zone] ");
        sb.AppendLine("   ,[VendorOwned] ");
        sb.AppendLine("   ,[Lock] ");
        sb.AppendLine("   ,[HasZonePricing] ");
        sb.AppendLine("   ,[StoreGroup] ");
        sb.AppendLine("   ,[UPC]) ");
        sb.AppendLine("VALUES ");
        // This is the only insert value not taken from SOURCE. It fills StoreNumber, so every new
        // row is stamped with the caller's store number instead of whatever the store table holds.
        sb.AppendLine($" ('{maxMainTableStoreNumber?.Replace("'", "''")}' ");
        // Each remaining value is copied from the source column of the same name, in the same
        // order as the column list above.
        sb.AppendLine("   ,SOURCE.[SKU] ");
        sb.AppendLine("   ,SOURCE.[Dept] ");
        sb.AppendLine("   ,SOURCE.[Dept2] ");
        sb.AppendLine("   ,SOURCE.[Class] ");
        sb.AppendLine("   ,SOURCE.[Class2] ");
        sb.AppendLine("   ,SOURCE.[ProductGroup] ");
        sb.AppendLine("   ,SOURCE.[ProductGroup2] ");
        sb.AppendLine("   ,SOURCE.[Vendor] ");
        sb.AppendLine("   ,SOURCE.[MemberMargin] ");
        sb.AppendLine("   ,SOURCE.[PersonalSKU] ");
        sb.AppendLine("   ,SOURCE.[MemberRetail] ");
        sb.AppendLine("   ,SOURCE.[AltSKU] ");
        sb.AppendLine("   ,SOURCE.[Description] ");
        sb.AppendLine("   ,SOURCE.[Description2] ");
        sb.AppendLine("   ,SOURCE.[Location] ");
        sb.AppendLine("   ,SOURCE.[Retail] ");
        sb.AppendLine("   ,SOURCE.[Level1] ");
        sb.AppendLine("   ,SOURCE.[Level2] ");
        sb.AppendLine("   ,SOURCE.[Level3] ");
        sb.AppendLine("   ,SOURCE.[Level4] ");
        sb.AppendLine("   ,SOURCE.[Level5] ");
        sb.AppendLine("   ,SOURCE.[Sybefen_MSUChangeDate] ");
        sb.AppendLine("   ,SOURCE.[Sybefen_MSURetail] ");
        sb.AppendLine("   ,SOURCE.[Sybefen_MSURetailPrior] ");
        sb.AppendLine("   ,SOURCE.[Sybefen_SybefenRetailNew] ");
        sb.AppendLine("   ,SOURCE.[Sybefen_KVISku] ");
        sb.AppendLine("   ,SOURCE.[Sybefen_KVCSku] ");
        sb.AppendLine("   ,SOURCE.[Sybefen_Conv] ");
        sb.AppendLine("   ,SOURCE.[Sybefen_Nbr] ");
        sb.AppendLine("   ,SOURCE.[Sybefen_Sup] ");
        sb.AppendLine("   ,SOURCE.[Sybefen_Ult] ");
        sb.AppendLine("   ,SOURCE.[Sybefen_MapPriceAmt] ");
        sb.AppendLine("   ,SOURCE.[Sybefen_ImapPriceAmt] ");
        sb.AppendLine("   ,SOURCE.[Sybefen_MapLastUpdate] ");
        sb.AppendLine("   ,SOURCE.[DRAVEZA_Vision1Cost] ");
        sb.AppendLine("   ,SOURCE.[DRAVEZA_Classic3Cost] ");
        sb.AppendLine("   ,SOURCE.[DRAVEZA_PAR1Cost] ");
        sb.AppendLine("   ,SOURCE.[DRAVEZA_SuggestedRetail] ");
        sb.AppendLine("   ,SOURCE.[ListPrice] ");
        sb.AppendLine("   ,SOURCE.[MfgCost] ");
        sb.AppendLine("   ,SOURCE.[DRAVEZA_SuggClassicMargin] ");
        sb.AppendLine("   ,SOURCE.[DRAVEZA_SuggVisionMargin] ");
        sb.AppendLine("   ,SOURCE.[DRAVEZA_SuggPARMargin] ");
        sb.AppendLine("   ,SOURCE.[DRAVEZA_SubstituteItem] ");
        sb.AppendLine("   ,SOURCE.[DRAVEZA_SubstituteItem2] ");
        sb.AppendLine("   ,SOURCE.[DRAVEZA_StatusCode] ");
        sb.AppendLine("   ,SOURCE.[DRAVEZA_Taxonomy1] ");
        sb.AppendLine("   ,SOURCE.[DRAVEZA_Taxonomy2] ");
        sb.AppendLine("   ,SOURCE.[DRAVEZA_Taxonomy3] ");
        sb.AppendLine("   ,SOURCE.[DRAVEZA_Taxonomy4] ");
        sb.AppendLine("   ,SOURCE.[DRAVEZA_Taxonomy1Desc] ");
        sb.AppendLine("   ,SOURCE.[DRAVEZA_Taxonomy2Desc] ");
        sb.AppendLine("   ,SOURCE.[DRAVEZA_Taxonomy3Desc] ");
        sb.AppendLine("   ,SOURCE.[DRAVEZA_Taxonomy4Desc] ");
        sb.AppendLine("   ,SOURCE.[CreateDate] ");
        sb.AppendLine("   ,SOURCE.[LastUpdate] ");
        sb.AppendLine("   ,SOURCE.[LastPriceChange] ");
        sb.AppendLine("   ,SOURCE.[StoreCost] ");
        sb.AppendLine("   ,SOURCE.[Cost] ");
        sb.AppendLine("   ,SOURCE.[Cost2] ");
        sb.AppendLine("   ,SOURCE.[CurrentPrice] ");
        sb.AppendLine("   ,SOURCE.[CMargin] ");
        sb.AppendLine("   ,SOURCE.[FuturePrice] ");
        sb.AppendLine("   ,SOURCE.[FMargin] ");
        sb.AppendLine("   ,SOURCE.[Last12] ");
        sb.AppendLine("   ,SOURCE.[Impact] ");
        sb.AppendLine("   ,SOURCE.[OnHand] ");
        sb.AppendLine("   ,SOURCE.[InvChg] ");
        sb.AppendLine("   ,SOURCE.[sVelocity] ");
        sb.AppendLine("   ,SOURCE.[VelocityCode] ");
        sb.AppendLine("   ,SOURCE.[PricingStrategy] ");
        sb.AppendLine("   ,SOURCE.[DiscoveryC] ");
        sb.AppendLine("   ,SOURCE.[DiscoveryN] ");
        sb.AppendLine("   ,SOURCE.[DiscoveryS] ");
        sb.AppendLine("   ,SOURCE.[DiscoveryU] ");
        sb.AppendLine("   ,SOURCE.[PrimeVendor] ");
        sb.AppendLine("   ,SOURCE.[VendorNumber] ");
        sb.AppendLine("   ,SOURCE.[VendorName] ");
        sb.AppendLine("   ,SOURCE.[MfgNumber] ");
        sb.AppendLine("   ,SOURCE.[HDLChg] ");
        sb.AppendLine("   ,SOURCE.[PrivateLabel] ");
        sb.AppendLine("   ,SOURCE.[Comp1] ");
        sb.AppendLine("   ,SOURCE.[Comp2] ");
        sb.AppendLine("   ,SOURCE.[Comp3] ");
        sb.AppendLine("   ,SOURCE.[Comp4] ");
        sb.AppendLine("   ,SOURCE.[Comp5] ");
        sb.AppendLine("   ,SOURCE.[CompA] ");
        sb.AppendLine("   ,SOURCE.[DOM] ");
        sb.AppendLine("   ,SOURCE.[RDOM] ");
        sb.AppendLine("   ,SOURCE.[PL] ");
        sb.AppendLine("   ,SOURCE.[PLV] ");
        sb.AppendLine("   ,SOURCE.[TaxRate] ");
        sb.AppendLine("   ,SOURCE.[CExTaxRate] ");
        sb.AppendLine("   ,SOURCE.[FExTaxRate] ");
        sb.AppendLine("   ,SOURCE.[History0] ");
        sb.AppendLine("   ,SOURCE.[History1] ");
        sb.AppendLine("   ,SOURCE.[History2] ");
        sb.AppendLine("   ,SOURCE.[History3] ");
        sb.AppendLine("   ,SOURCE.[History4] ");
        sb.AppendLine("   ,SOURCE.[History5] ");
        sb.AppendLine("   ,SOURCE.[History6] ");
        sb.AppendLine("   ,SOURCE.[History7] ");
        sb.AppendLine("   ,SOURCE.[History8] ");
        sb.AppendLine("   ,SOURCE.[History9] ");
        sb.AppendLine("   ,SOURCE.[History10] ");
        sb.AppendLine("   ,SOURCE.[History11] ");
        sb.AppendLine("   ,SOURCE.[History12] ");
        sb.AppendLine("   ,SOURCE.[CompMemo] ");
        sb.AppendLine("   ,SOURCE.[LastVChange] ");
        sb.AppendLine("   ,SOURCE.[LastSChange] ");
        sb.AppendLine("   ,SOURCE.[AVendor] ");
        sb.AppendLine("   ,SOURCE.[OrderMultiple] ");
        sb.AppendLine("   ,SOURCE.[OrderMultipleSKU] ");
        sb.AppendLine("   ,SOURCE.[PSRule] ");
        sb.AppendLine("   ,SOURCE.[PSRuleHistory] ");
        sb.AppendLine("   ,SOURCE.[CPSybefenRetailVar] ");
        sb.AppendLine("   ,SOURCE.[FPSybefenRetailVar] ");
        sb.AppendLine("   ,SOURCE.[CPFPVar] ");
        sb.AppendLine("   ,SOURCE.[CPL1Var] ");
        sb.AppendLine("   ,SOURCE.[FPL1Var] ");
        sb.AppendLine("   ,SOURCE.[CPL2Var] ");
        sb.AppendLine("   ,SOURCE.[FPL2Var] ");
        sb.AppendLine("   ,SOURCE.[C1CPVar] ");
        sb.AppendLine("   ,SOURCE.[C1FPVar] ");
        sb.AppendLine("   ,SOURCE.[C2CPVar] ");
        sb.AppendLine("   ,SOURCE.[C2FPVar] ");
        sb.AppendLine("   ,SOURCE.[C3CPVar] ");
        sb.AppendLine("   ,SOURCE.[C3FPVar] ");
        sb.AppendLine("   ,SOURCE.[C4CPVar] ");
        sb.AppendLine("   ,SOURCE.[C4FPVar] ");
        sb.AppendLine("   ,SOURCE.[C5CPVar] ");
        sb.AppendLine("   ,SOURCE.[C5FPVar] ");
        sb.AppendLine("   ,SOURCE.[User1] ");
        sb.AppendLine("   ,SOURCE.[User2] ");
        sb.AppendLine("   ,SOURCE.[User3] ");
        sb.AppendLine("   ,SOURCE.[User4] ");
        sb.AppendLine("   ,SOURCE.[User5] ");
        sb.AppendLine("   ,SOURCE.[UserM] ");
        sb.AppendLine("   ,SOURCE.[UserS] ");
        sb.AppendLine("   ,SOURCE.[UserO] ");
        sb.AppendLine("   ,SOURCE.[UserP] ");
        sb.AppendLine("   ,SOURCE.[tablememberpurchases] ");
        sb.AppendLine("   ,SOURCE.[ReplacementCost] ");
        sb.AppendLine("   ,SOURCE.[lineitemkeyPH] ");
        sb.AppendLine("   ,SOURCE.[ExceptionIcon] ");
        sb.AppendLine("   ,SOURCE.[filekey] ");
        sb.AppendLine("   ,SOURCE.[costCode] ");
        sb.AppendLine("   ,SOURCE.[UserE1] ");
        sb.AppendLine("   ,SOURCE.[UserE2] ");
        sb.AppendLine("   ,SOURCE.[UserE3] ");
        sb.AppendLine("   ,SOURCE.[UserE4] ");
        sb.AppendLine("   ,SOURCE.[UserE5] ");
        sb.AppendLine("   ,SOURCE.[RetailZone] ");
        sb.AppendLine("   ,SOURCE.[Level1Zone] ");
        sb.AppendLine("   ,SOURCE.[Level2Zone] ");
        sb.AppendLine("   ,SOURCE.[Level3Zone] ");
        sb.AppendLine("   ,SOURCE.[Level4Zone] ");
        sb.AppendLine("   ,SOURCE.[Level5Zone] ");
        sb.AppendLine("   ,SOURCE.[VendorOwned] ");
        sb.AppendLine("   ,SOURCE.[Lock] ");
        sb.AppendLine("   ,SOURCE.[HasZonePricing] ");
        // This literal fills StoreGroup, the second-to-last column, so every inserted row carries
        // 'CONS' whatever the source row held.
        sb.AppendLine("   ,'CONS' ");
        sb.AppendLine("   ,SOURCE.[UPC]) ");
        // $action yields INSERT or UPDATE for each changed row. For an update, DELETED holds the
        // row before the change and INSERTED holds it after, so both IDs refer to the same target
        // row. For an insert, the DELETED columns are NULL, so a NULL TargetID marks a newly added
        // SKU and SourceID holds the new row's ID.
        sb.AppendLine("OUTPUT $action, ");
        sb.AppendLine("DELETED.ID AS TargetID, ");
        sb.AppendLine("DELETED.SKU AS TargetSKU, ");
        sb.AppendLine("INSERTED.ID AS SourceID, ");
        // The semicolon ends the MERGE, which T-SQL requires as a statement terminator, and it
        // also separates the MERGE from the count query.
        sb.AppendLine("INSERTED.SKU AS SourceSKU; ");
        sb.AppendLine(" ");
        // @@ROWCOUNT here is the number of rows the MERGE inserted or updated, and it equals the
        // number of OUTPUT rows. It must come straight after the MERGE, because any statement
        // placed between them would reset the count.
        sb.AppendLine("SELECT @@ROWCOUNT; ");

        // The whole batch is returned as a single string, so the MERGE and the count query run
        // together in one round trip.
        return sb.ToString();
    }
}
