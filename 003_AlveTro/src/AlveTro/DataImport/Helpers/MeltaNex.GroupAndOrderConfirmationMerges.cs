/*
 * Builds T-SQL batches as strings for three table-maintenance steps: folding one store's item rows
 * into a group-level table keyed by SKU, copying new order-confirmation lines from a staging table
 * into a permanent one, and deleting repeated store/SKU rows from a main table. Each method only
 * assembles and returns text with a StringBuilder; running it and reading its results happen
 * elsewhere. The two MERGE builders end with an OUTPUT clause and then SELECT @@ROWCOUNT, so
 * running either yields one result set of per-row actions followed by a single-value result set
 * with the affected-row count. The methods share no state and none calls another.
 */
using System;
using System.Text;

namespace AlveTro.DataImport.Helpers;

public static partial class MeltaNex
{
    /// <summary>
    /// Returns a MERGE that treats storeTableName as the source and groupMainTableName as the
    /// target, matching rows on SKU alone. A SKU already in the group table has its stock and
    /// history added to and its price narrowed; a SKU not yet there is copied as a new row tagged
    /// with groupName. groupName must not be null, because Replace is called on it directly and
    /// would throw. Both table names are placed into the text exactly as given.
    /// </summary>
    public static string MergeStoreMainTableToGroupTable(string storeTableName, string groupName, string groupMainTableName)
    {
        // Each AppendLine ends its fragment with a newline, so every clause lands on its own line
        // of the batch and no two keywords run together.
        StringBuilder query = new StringBuilder();
        // The target comes first in a MERGE. The aliases TARGET and SOURCE set here are the
        // prefixes that every later column reference in this statement relies on.
        query.AppendLine($"MERGE {groupMainTableName} AS TARGET ");
        query.AppendLine($"USING {storeTableName} AS SOURCE ");
        // Matching on SKU alone folds together rows from different stores. If the store table
        // holds the same SKU twice and the group table already has that SKU, SQL Server rejects
        // the whole MERGE, because one target row cannot be updated by two source rows. Source
        // duplicates with no match are each inserted as separate rows.
        query.AppendLine("ON (TARGET.SKU = SOURCE.SKU) ");
        // The update branch only accumulates quantities and adjusts the price. Descriptive columns
        // such as Description, Vendor and Cost keep whatever the first inserted store supplied.
        query.AppendLine("WHEN MATCHED THEN ");
        query.AppendLine("UPDATE SET ");
        // The quantity is summed. For example, OnHand 4 in the group row plus 6 from the store
        // gives 10. Under T-SQL arithmetic a NULL on either side makes the result NULL.
        query.AppendLine("TARGET.OnHand = TARGET.OnHand + SOURCE.OnHand, ");
        // History0 through History12 are summed column by column, in the same way as OnHand.
        // Running the same store table through this MERGE twice adds its quantities twice.
        query.AppendLine("TARGET.History0 = TARGET.History0 + SOURCE.History0, ");
        query.AppendLine("TARGET.History1 = TARGET.History1 + SOURCE.History1, ");
        query.AppendLine("TARGET.History2 = TARGET.History2 + SOURCE.History2, ");
        query.AppendLine("TARGET.History3 = TARGET.History3 + SOURCE.History3, ");
        query.AppendLine("TARGET.History4 = TARGET.History4 + SOURCE.History4, ");
        query.AppendLine("TARGET.History5 = TARGET.History5 + SOURCE.History5, ");
        query.AppendLine("TARGET.History6 = TARGET.History6 + SOURCE.History6, ");
        query.AppendLine("TARGET.History7 = TARGET.History7 + SOURCE.History7, ");
        query.AppendLine("TARGET.History8 = TARGET.History8 + SOURCE.History8, ");
        query.AppendLine("TARGET.History9 = TARGET.History9 + SOURCE.History9, ");
        query.AppendLine("TARGET.History10 = TARGET.History10 + SOURCE.History10, ");
        query.AppendLine("TARGET.History11 = TARGET.History11 + SOURCE.History11, ");
        query.AppendLine("TARGET.History12 = TARGET.History12 + SOURCE.History12, ");
        // Last12 is increased by the store's History1 through History12 and not by its own Last12
        // or its History0. For example, with twelve monthly values of 1 and a target Last12 of 30,
        // the result is 42. This differs from the insert branch, which copies SOURCE.Last12
        // unchanged.
        query.AppendLine("TARGET.Last12 = TARGET.Last12 + SOURCE.History1 + SOURCE.History2 + SOURCE.History3 + SOURCE.History4 + SOURCE.History5 + SOURCE.History6 + SOURCE.History7 + SOURCE.History8 + SOURCE.History9 + SOURCE.History10 + SOURCE.History11 + SOURCE.History12, ");
        // Keeps the smaller of the two prices, counting a NULL on either side as 0. Target 5 and
        // source 7: 5 < 7, so 5 stays. Target 9 and source 7: 9 is not less than 7, so 7 is taken.
        // Target NULL and source 7: the NULL test is true, so ISNULL yields 0.
        query.AppendLine("TARGET.CurrentPrice = CASE WHEN TARGET.CurrentPrice IS NULL OR TARGET.CurrentPrice < ISNULL(SOURCE.CurrentPrice,0) THEN ISNULL(TARGET.CurrentPrice,0) ELSE ISNULL(SOURCE.CurrentPrice,0) END ");
        // Only the source-side miss is handled. Group rows whose SKU is absent from this store
        // table are left untouched, because there is no WHEN NOT MATCHED BY SOURCE clause.
        query.AppendLine("WHEN NOT MATCHED BY TARGET THEN ");
        query.AppendLine("INSERT ");
        // This column list and the VALUES list below are matched by position. Adding, removing or
        // reordering a column means changing both lists at the same place, or values will shift
        // into the wrong columns or the counts will no longer agree.
        query.AppendLine(" ([StoreNumber] ");
        query.AppendLine("   ,[SKU] ");
        query.AppendLine("   ,[Dept] ");
        query.AppendLine("   ,[Dept2] ");
        query.AppendLine("   ,[Class] ");
        query.AppendLine("   ,[Class2] ");
        query.AppendLine("   ,[ProductGroup] ");
        query.AppendLine("   ,[ProductGroup2] ");
        query.AppendLine("   ,[Vendor] ");
        query.AppendLine("   ,[MemberMargin] ");
        query.AppendLine("   ,[PersonalSKU] ");
        query.AppendLine("   ,[MemberRetail] ");
        query.AppendLine("   ,[AltSKU] ");
        query.AppendLine("   ,[Description] ");
        query.AppendLine("   ,[Description2] ");
        query.AppendLine("   ,[Location] ");
        query.AppendLine("   ,[Retail] ");
        query.AppendLine("   ,[Level1] ");
        query.AppendLine("   ,[Level2] ");
        query.AppendLine("   ,[Level3] ");
        query.AppendLine("   ,[Level4] ");
        query.AppendLine("   ,[Level5] ");
        query.AppendLine("   ,[Sybefen_MSUChangeDate] ");
        query.AppendLine("   ,[Sybefen_MSURetail] ");
        query.AppendLine("   ,[Sybefen_MSURetailPrior] ");
        query.AppendLine("   ,[Sybefen_SybefenRetailNew] ");
        query.AppendLine("   ,[Sybefen_KVISku] ");
        query.AppendLine("   ,[Sybefen_KVCSku] ");
        query.AppendLine("   ,[Sybefen_Conv] ");
        query.AppendLine("   ,[Sybefen_Nbr] ");
        query.AppendLine("   ,[Sybefen_Sup] ");
        query.AppendLine("   ,[Sybefen_Ult] ");
        query.AppendLine("   ,[Sybefen_MapPriceAmt] ");
        query.AppendLine("   ,[Sybefen_ImapPriceAmt] ");
        query.AppendLine("   ,[Sybefen_MapLastUpdate] ");
        query.AppendLine("   ,[DRAVEZA_Vision1Cost] ");
        query.AppendLine("   ,[DRAVEZA_Classic3Cost] ");
        query.AppendLine("   ,[DRAVEZA_PAR1Cost] ");
        query.AppendLine("   ,[DRAVEZA_SuggestedRetail] ");
        query.AppendLine("   ,[ListPrice] ");
        query.AppendLine("   ,[MfgCost] ");
        query.AppendLine("   ,[DRAVEZA_SuggClassicMargin] ");
        query.AppendLine("   ,[DRAVEZA_SuggVisionMargin] ");
        query.AppendLine("   ,[DRAVEZA_SuggPARMargin] ");
        query.AppendLine("   ,[DRAVEZA_SubstituteItem] ");
        query.AppendLine("   ,[DRAVEZA_SubstituteItem2] ");
        query.AppendLine("   ,[DRAVEZA_StatusCode] ");
        query.AppendLine("   ,[DRAVEZA_Taxonomy1] ");
        query.AppendLine("   ,[DRAVEZA_Taxonomy2] ");
        query.AppendLine("   ,[DRAVEZA_Taxonomy3] ");
        query.AppendLine("   ,[DRAVEZA_Taxonomy4] ");
        query.AppendLine("   ,[DRAVEZA_Taxonomy1Desc] ");
        query.AppendLine("   ,[DRAVEZA_Taxonomy2Desc] ");
        query.AppendLine("   ,[DRAVEZA_Taxonomy3Desc] ");
        query.AppendLine("   ,[DRAVEZA_Taxonomy4Desc] ");
        query.AppendLine("   ,[CreateDate] ");
        query.AppendLine("   ,[LastUpdate] ");
        query.AppendLine("   ,[LastPriceChange] ");
        query.AppendLine("   ,[StoreCost] ");
        query.AppendLine("   ,[Cost] ");
        query.AppendLine("   ,[Cost2] ");
        // On insert, CurrentPrice takes the store's value as is, NULL included. The minimum rule
        // above applies only when a later store meets the same SKU.
        query.AppendLine("   ,[CurrentPrice] ");
        query.AppendLine("   ,[CMargin] ");
        query.AppendLine("   ,[FuturePrice] ");
        query.AppendLine("   ,[FMargin] ");
        query.AppendLine("   ,[Last12] ");
        query.AppendLine("   ,[Impact] ");
        // OnHand, History0–History12 and Last12 are copied straight from the first store to bring
        // in the SKU, so later stores add onto these starting values through the update branch.
        query.AppendLine("   ,[OnHand] ");
        query.AppendLine("   ,[InvChg] ");
        query.AppendLine("   ,[sVelocity] ");
        query.AppendLine("   ,[VelocityCode] ");
        query.AppendLine("   ,[PricingStrategy] ");
        query.AppendLine("   ,[DiscoveryC] ");
        query.AppendLine("   ,[DiscoveryN] ");
        query.AppendLine("   ,[DiscoveryS] ");
        query.AppendLine("   ,[DiscoveryU] ");
        query.AppendLine("   ,[PrimeVendor] ");
        query.AppendLine("   ,[VendorNumber] ");
        query.AppendLine("   ,[VendorName] ");
        query.AppendLine("   ,[MfgNumber] ");
        query.AppendLine("   ,[HDLChg] ");
        query.AppendLine("   ,[PrivateLabel] ");
        query.AppendLine("   ,[Comp1] ");
        query.AppendLine("   ,[Comp2] ");
        query.AppendLine("   ,[Comp3] ");
        query.AppendLine("   ,[Comp4] ");
        query.AppendLine("   ,[Comp5] ");
        query.AppendLine("   ,[CompA] ");
        query.AppendLine("   ,[DOM] ");
        query.AppendLine("   ,[RDOM] ");
        query.AppendLine("   ,[PL] ");
        query.AppendLine("   ,[PLV] ");
        query.AppendLine("   ,[TaxRate] ");
        query.AppendLine("   ,[CExTaxRate] ");
        query.AppendLine("   ,[FExTaxRate] ");
        query.AppendLine("   ,[History0] ");
        query.AppendLine("   ,[History1] ");
        query.AppendLine("   ,[History2] ");
        query.AppendLine("   ,[History3] ");
        query.AppendLine("   ,[History4] ");
        query.AppendLine("   ,[History5] ");
        query.AppendLine("   ,[History6] ");
        query.AppendLine("   ,[History7] ");
        query.AppendLine("   ,[History8] ");
        query.AppendLine("   ,[History9] ");
        query.AppendLine("   ,[History10] ");
        query.AppendLine("   ,[History11] ");
        query.AppendLine("   ,[History12] ");
        query.AppendLine("   ,[CompMemo] ");
        query.AppendLine("   ,[LastVChange] ");
        query.AppendLine("   ,[LastSChange] ");
        query.AppendLine("   ,[AVendor] ");
        query.AppendLine("   ,[OrderMultiple] ");
        query.AppendLine("   ,[OrderMultipleSKU] ");
        query.AppendLine("   ,[PSRule] ");
        query.AppendLine("   ,[PSRuleHistory] ");
        query.AppendLine("   ,[CPSybefenRetailVar] ");
        query.AppendLine("   ,[FPSybefenRetailVar] ");
        query.AppendLine("   ,[CPFPVar] ");
        query.AppendLine("   ,[CPL1Var] ");
        query.AppendLine("   ,[FPL1Var] ");
        query.AppendLine("   ,[CPL2Var] ");
        query.AppendLine("   ,[FPL2Var] ");
        query.AppendLine("   ,[C1CPVar] ");
        query.AppendLine("   ,[C1FPVar] ");
        query.AppendLine("   ,[C2CPVar] ");
        query.AppendLine("   ,[C2FPVar] ");
        query.AppendLine("   ,[C3CPVar] ");
        query.AppendLine("   ,[C3FPVar] ");
        query.AppendLine("   ,[C4CPVar] ");
        query.AppendLine("   ,[C4FPVar] ");
        query.AppendLine("   ,[C5CPVar] ");
        query.AppendLine("   ,[C5FPVar] ");
        query.AppendLine("   ,[User1] ");
        query.AppendLine("   ,[User2] ");
        query.AppendLine("   ,[User3] ");
        query.AppendLine("   ,[User4] ");
        query.AppendLine("   ,[User5] ");
        query.AppendLine("   ,[UserM] ");
        query.AppendLine("   ,[UserS] ");
        query.AppendLine("   ,[UserO] ");
        query.AppendLine("   ,[UserP] ");
        query.AppendLine("   ,[tablememberpurchases] ");
        query.AppendLine("   ,[ReplacementCost] ");
        query.AppendLine("   ,[lineitemkeyPH] ");
        query.AppendLine("   ,[ExceptionIcon] ");
        query.AppendLine("   ,[filekey] ");
        query.AppendLine("   ,[costCode] ");
        query.AppendLine("   ,[UserE1] ");
        query.AppendLine("   ,[UserE2] ");
        query.AppendLine("   ,[UserE3] ");
        query.AppendLine("   ,[UserE4] ");
        query.AppendLine("   ,[UserE5] ");
        query.AppendLine("   ,[RetailZone] ");
        query.AppendLine("   ,[Level1Zone] ");
        query.AppendLine("   ,[Level2Zone] ");
        query.AppendLine("   ,[Level3Zone] ");
        query.AppendLine("   ,[Level4Zone] ");
        query.AppendLine("   ,[Level5Zone] ");
        query.AppendLine("   ,[VendorOwned] ");
        query.AppendLine("   ,[Lock] ");
        query.AppendLine("   ,[HasZonePricing] ");
        // StoreGroup is filled from groupName, just as StoreNumber is at the head of the list. An
        // inserted group row therefore carries the group name in both columns.
        query.AppendLine("   ,[StoreGroup] ");
        query.AppendLine("   ,[UPC]) ");
        // Apart from the two groupName literals, every value is the same-named SOURCE column, so
        // the store table must have each of these columns.
        query.AppendLine("VALUES ");
        // groupName is inlined as a string literal, with each single quote doubled so that a name
        // like O'Hara becomes 'O''Hara' and does not end the literal early. This literal fills
        // StoreNumber and replaces the store's own number.
        query.AppendLine($" ('{groupName.Replace("'","''")}' ");
        // From here each SOURCE column lines up one-for-one with the column list above, with SKU
        // in second place after the group name.
        query.AppendLine("   ,SOURCE.[SKU] ");
        query.AppendLine("   ,SOURCE.[Dept] ");
        query.AppendLine("   ,SOURCE.[Dept2] ");
        query.AppendLine("   ,SOURCE.[Class] ");
        query.AppendLine("   ,SOURCE.[Class2] ");
        query.AppendLine("   ,SOURCE.[ProductGroup] ");
        query.AppendLine("   ,SOURCE.[ProductGroup2] ");
        query.AppendLine("   ,SOURCE.[Vendor] ");
        query.AppendLine("   ,SOURCE.[MemberMargin] ");
        query.AppendLine("   ,SOURCE.[PersonalSKU] ");
        query.AppendLine("   ,SOURCE.[MemberRetail] ");
        query.AppendLine("   ,SOURCE.[AltSKU] ");
        query.AppendLine("   ,SOURCE.[Description] ");
        query.AppendLine("   ,SOURCE.[Description2] ");
        query.AppendLine("   ,SOURCE.[Location] ");
        query.AppendLine("   ,SOURCE.[Retail] ");
        query.AppendLine("   ,SOURCE.[Level1] ");
        query.AppendLine("   ,SOURCE.[Level2] ");
        query.AppendLine("   ,SOURCE.[Level3] ");
        query.AppendLine("   ,SOURCE.[Level4] ");
        query.AppendLine("   ,SOURCE.[Level5] ");
        query.AppendLine("   ,SOURCE.[Sybefen_MSUChangeDate] ");
        query.AppendLine("   ,SOURCE.[Sybefen_MSURetail] ");
        query.AppendLine("   ,SOURCE.[Sybefen_MSURetailPrior] ");
        query.AppendLine("   ,SOURCE.[Sybefen_SybefenRetailNew] ");
        query.AppendLine("   ,SOURCE.[Sybefen_KVISku] ");
        query.AppendLine("   ,SOURCE.[Sybefen_KVCSku] ");
        query.AppendLine("   ,SOURCE.[Sybefen_Conv] ");
        query.AppendLine("   ,SOURCE.[Sybefen_Nbr] ");
        query.AppendLine("   ,SOURCE.[Sybefen_Sup] ");
        query.AppendLine("   ,SOURCE.[Sybefen_Ult] ");
        query.AppendLine("   ,SOURCE.[Sybefen_MapPriceAmt] ");
        query.AppendLine("   ,SOURCE.[Sybefen_ImapPriceAmt] ");
        query.AppendLine("   ,SOURCE.[Sybefen_MapLastUpdate] ");
        query.AppendLine("   ,SOURCE.[DRAVEZA_Vision1Cost] ");
        query.AppendLine("   ,SOURCE.[DRAVEZA_Classic3Cost] ");
        query.AppendLine("   ,SOURCE.[DRAVEZA_PAR1Cost] ");
        query.AppendLine("   ,SOURCE.[DRAVEZA_SuggestedRetail] ");
        query.AppendLine("   ,SOURCE.[ListPrice] ");
        query.AppendLine("   ,SOURCE.[MfgCost] ");
        query.AppendLine("   ,SOURCE.[DRAVEZA_SuggClassicMargin] ");
        query.AppendLine("   ,SOURCE.[DRAVEZA_SuggVisionMargin] ");
        query.AppendLine("   ,SOURCE.[DRAVEZA_SuggPARMargin] ");
        query.AppendLine("   ,SOURCE.[DRAVEZA_SubstituteItem] ");
        query.AppendLine("   ,SOURCE.[DRAVEZA_SubstituteItem2] ");
        query.AppendLine("   ,SOURCE.[DRAVEZA_StatusCode] ");
        query.AppendLine("   ,SOURCE.[DRAVEZA_Taxonomy1] ");
        query.AppendLine("   ,SOURCE.[DRAVEZA_Taxonomy2] ");
        query.AppendLine("   ,SOURCE.[DRAVEZA_Taxonomy3] ");
        query.AppendLine("   ,SOURCE.[DRAVEZA_Taxonomy4] ");
        query.AppendLine("   ,SOURCE.[DRAVEZA_Taxonomy1Desc] ");
        query.AppendLine("   ,SOURCE.[DRAVEZA_Taxonomy2Desc] ");
        query.AppendLine("   ,SOURCE.[DRAVEZA_Taxonomy3Desc] ");
        query.AppendLine("   ,SOURCE.[DRAVEZA_Taxonomy4Desc] ");
        query.AppendLine("   ,SOURCE.[CreateDate] ");
        query.AppendLine("   ,SOURCE.[LastUpdate] ");
        query.AppendLine("   ,SOURCE.[LastPriceChange] ");
        query.AppendLine("   ,SOURCE.[StoreCost] ");
        query.AppendLine("   ,SOURCE.[Cost] ");
        query.AppendLine("   ,SOURCE.[Cost2] ");
        query.AppendLine("   ,SOURCE.[CurrentPrice] ");
        query.AppendLine("   ,SOURCE.[CMargin] ");
        query.AppendLine("   ,SOURCE.[FuturePrice] ");
        query.AppendLine("   ,SOURCE.[FMargin] ");
        // The inserted Last12 is the store's own figure. A later update for the same SKU adds that
        // next store's twelve history months instead.
        query.AppendLine("   ,SOURCE.[Last12] ");
        query.AppendLine("   ,SOURCE.[Impact] ");
        query.AppendLine("   ,SOURCE.[OnHand] ");
        query.AppendLine("   ,SOURCE.[InvChg] ");
        query.AppendLine("   ,SOURCE.[sVelocity] ");
        query.AppendLine("   ,SOURCE.[VelocityCode] ");
        query.AppendLine("   ,SOURCE.[PricingStrategy] ");
        query.AppendLine("   ,SOURCE.[DiscoveryC] ");
        query.AppendLine("   ,SOURCE.[DiscoveryN] ");
        query.AppendLine("   ,SOURCE.[DiscoveryS] ");
        query.AppendLine("   ,SOURCE.[DiscoveryU] ");
        query.AppendLine("   ,SOURCE.[PrimeVendor] ");
        query.AppendLine("   ,SOURCE.[VendorNumber] ");
        query.AppendLine("   ,SOURCE.[VendorName] ");
        query.AppendLine("   ,SOURCE.[MfgNumber] ");
        query.AppendLine("   ,SOURCE.[HDLChg] ");
        query.AppendLine("   ,SOURCE.[PrivateLabel] ");
        query.AppendLine("   ,SOURCE.[Comp1] ");
        query.AppendLine("   ,SOURCE.[Comp2] ");
        query.AppendLine("   ,SOURCE.[Comp3] ");
        query.AppendLine("   ,SOURCE.[Comp4] ");
        query.AppendLine("   ,SOURCE.[Comp5] ");
        query.AppendLine("   ,SOURCE.[CompA] ");
        query.AppendLine("   ,SOURCE.[DOM] ");
        query.AppendLine("   ,SOURCE.[RDOM] ");
        query.AppendLine("   ,SOURCE.[PL] ");
        query.AppendLine("   ,SOURCE.[PLV] ");
        query.AppendLine("   ,SOURCE.[TaxRate] ");
        query.AppendLine("   ,SOURCE.[CExTaxRate] ");
        query.AppendLine("   ,SOURCE.[FExTaxRate] ");
        query.AppendLine("   ,SOURCE.[History0] ");
        query.AppendLine("   ,SOURCE.[History1] ");
        query.AppendLine("   ,SOURCE.[History2] ");
        query.AppendLine("   ,SOURCE.[History3] ");
        query.AppendLine("   ,SOURCE.[History4] ");
        query.AppendLine("   ,SOURCE.[History5] ");
        query.AppendLine("   ,SOURCE.[History6] ");
        query.AppendLine("   ,SOURCE.[History7] ");
        query.AppendLine("   ,SOURCE.[History8] ");
        query.AppendLine("   ,SOURCE.[History9] ");
        query.AppendLine("   ,SOURCE.[History10] ");
        query.AppendLine("   ,SOURCE.[History11] ");
        query.AppendLine("   ,SOURCE.[History12] ");
        query.AppendLine("   ,SOURCE.[CompMemo] ");
        query.AppendLine("   ,SOURCE.[LastVChange] ");
        query.AppendLine("   ,SOURCE.[LastSChange] ");
        query.AppendLine("   ,SOURCE.[AVendor] ");
        query.AppendLine("   ,SOURCE.[OrderMultiple] ");
        query.AppendLine("   ,SOURCE.[OrderMultipleSKU] ");
        query.AppendLine("   ,SOURCE.[PSRule] ");
        query.AppendLine("   ,SOURCE.[PSRuleHistory] ");
        query.AppendLine("   ,SOURCE.[CPSybefenRetailVar] ");
        query.AppendLine("   ,SOURCE.[FPSybefenRetailVar] ");
        query.AppendLine("   ,SOURCE.[CPFPVar] ");
        query.AppendLine("   ,SOURCE.[CPL1Var] ");
        query.AppendLine("   ,SOURCE.[FPL1Var] ");
        query.AppendLine("   ,SOURCE.[CPL2Var] ");
        query.AppendLine("   ,SOURCE.[FPL2Var] ");
        query.AppendLine("   ,SOURCE.[C1CPVar] ");
        query.AppendLine("   ,SOURCE.[C1FPVar] ");
        query.AppendLine("   ,SOURCE.[C2CPVar] ");
        query.AppendLine("   ,SOURCE.[C2FPVar] ");
        query.AppendLine("   ,SOURCE.[C3CPVar] ");
        query.AppendLine("   ,SOURCE.[C3FPVar] ");
        query.AppendLine("   ,SOURCE.[C4CPVar] ");
        query.AppendLine("   ,SOURCE.[C4FPVar] ");
        query.AppendLine("   ,SOURCE.[C5CPVar] ");
        query.AppendLine("   ,SOURCE.[C5FPVar] ");
        query.AppendLine("   ,SOURCE.[User1] ");
        query.AppendLine("   ,SOURCE.[User2] ");
        query.AppendLine("   ,SOURCE.[User3] ");
        query.AppendLine("   ,SOURCE.[User4] ");
        query.AppendLine("   ,SOURCE.[User5] ");
        query.AppendLine("   ,SOURCE.[UserM] ");
        query.AppendLine("   ,SOURCE.[UserS] ");
        query.AppendLine("   ,SOURCE.[UserO] ");
        query.AppendLine("   ,SOURCE.[UserP] ");
        query.AppendLine("   ,SOURCE.[tablememberpurchases] ");
        query.AppendLine("   ,SOURCE.[ReplacementCost] ");
        query.AppendLine("   ,SOURCE.[lineitemkeyPH] ");
        query.AppendLine("   ,SOURCE.[ExceptionIcon] ");
        query.AppendLine("   ,SOURCE.[filekey] ");
        query.AppendLine("   ,SOURCE.[costCode] ");
        query.AppendLine("   ,SOURCE.[UserE1] ");
        query.AppendLine("   ,SOURCE.[UserE2] ");
        query.AppendLine("   ,SOURCE.[UserE3] ");
        query.AppendLine("   ,SOURCE.[UserE4] ");
        query.AppendLine("   ,SOURCE.[UserE5] ");
        query.AppendLine("   ,SOURCE.[RetailZone] ");
        query.AppendLine("   ,SOURCE.[Level1Zone] ");
        query.AppendLine("   ,SOURCE.[Level2Zone] ");
        query.AppendLine("   ,SOURCE.[Level3Zone] ");
        query.AppendLine("   ,SOURCE.[Level4Zone] ");
        query.AppendLine("   ,SOURCE.[Level5Zone] ");
        query.AppendLine("   ,SOURCE.[VendorOwned] ");
        query.AppendLine("   ,SOURCE.[Lock] ");
        query.AppendLine("   ,SOURCE.[HasZonePricing] ");
        // This second copy of the escaped groupName sits in the StoreGroup slot, second to last,
        // matching the column list's order.
        query.AppendLine($"   ,'{groupName.Replace("'","''")}' ");
        query.AppendLine("   ,SOURCE.[UPC]) ");
        // OUTPUT emits one row per merged row, with $action set to 'INSERT' or 'UPDATE'. For
        // inserts the DELETED columns are NULL. For updates, DELETED and INSERTED hold the row
        // before and after the change, so both IDs refer to the same group row.
        query.AppendLine("OUTPUT $action, ");
        // TargetID and TargetSKU come from the pre-update image, so they are filled only for
        // UPDATE rows.
        query.AppendLine("DELETED.ID AS TargetID, ");
        query.AppendLine("DELETED.SKU AS TargetSKU, ");
        // SourceID is the group table's ID after the action, not an ID from the store table,
        // despite its alias.
        query.AppendLine("INSERTED.ID AS SourceID, ");
        // The semicolon here terminates the MERGE, which SQL Server requires before the next
        // statement in the batch.
        query.AppendLine("INSERTED.SKU AS SourceSKU; ");
        query.AppendLine(" ");
        // @@ROWCOUNT read immediately after the MERGE gives the number of rows it inserted plus
        // updated. Placing any statement between them would change the value read.
        query.AppendLine("SELECT @@ROWCOUNT; ");

        // The string is returned as built. Nothing here opens a connection or checks that the
        // named tables or columns exist.
        return query.ToString();
    }

    /// <summary>
    /// Returns a MERGE that copies confirmation lines from sourceTableName into targetTableName
    /// only when the same member, billing invoice, page and line are not already present. Existing
    /// target rows are never updated or deleted, so rerunning with the same staging data inserts
    /// nothing the second time. Both names are wrapped as bracketed identifiers.
    /// </summary>
    public static string MergeTempDRAVEZAMailboxOrderConfirmationTableToDRAVEZAMailboxOrderConfirmationTable(string sourceTableName, string targetTableName)
    {
        // Built the same way as the group merge: one clause per line, returned as a single string.
        StringBuilder query = new StringBuilder();


        // Any ] in a name is doubled to ]], so a name such as Conf]Temp becomes [Conf]]Temp] and
        // stays one identifier. With a null name, ?. gives null, which interpolates as nothing and
        // leaves just [].
        query.AppendLine($"MERGE [{targetTableName?.Replace("]", "]]")}] AS TARGET ");
        query.AppendLine($"USING [{sourceTableName?.Replace("]", "]]")}] AS SOURCE ");
        // These four columns together identify a confirmation line. A staging row that agrees with
        // an existing row on all four is skipped, even if its other columns differ. If several
        // staging rows share the same four values and none exists yet, each of them is inserted.
        query.AppendLine("ON (TARGET.MemberNumber = SOURCE.MemberNumber AND TARGET.Billinginvoicenumber = SOURCE.Billinginvoicenumber AND TARGET.Invoicepage = SOURCE.Invoicepage AND TARGET.Invoiceline = SOURCE.Invoiceline) ");
        // This is the only action branch, so OUTPUT rows from this MERGE can only report 'INSERT'.
        query.AppendLine("WHEN NOT MATCHED BY TARGET THEN ");
        // The column list and the VALUES list are paired by position in the same order. ID is not
        // listed, so the target is expected to supply it itself.
        query.AppendLine("INSERT ([Recordcode] ");
        query.AppendLine("  ,[DRAVEZAMailBox_ReportsID] ");
        query.AppendLine("  ,[MemberNumber] ");
        query.AppendLine("  ,[Dept] ");
        query.AppendLine("  ,[Billinginvoicenumber] ");
        query.AppendLine("  ,[Arinvoicedate] ");
        query.AppendLine("  ,[Itemnumber] ");
        query.AppendLine("  ,[Quantityshipped] ");
        query.AppendLine("  ,[Unitshipped] ");
        query.AppendLine("  ,[Itemsubstituted] ");
        query.AppendLine("  ,[Suggestedretail] ");
        query.AppendLine("  ,[Memberretail] ");
        query.AppendLine("  ,[Suggestedauxretail] ");
        query.AppendLine("  ,[Auxquantity] ");
        query.AppendLine("  ,[Auxunit] ");
        query.AppendLine("  ,[Margincode] ");
        query.AppendLine("  ,[Itemmembercost] ");
        query.AppendLine("  ,[Classcode] ");
        query.AppendLine("  ,[Gridnumber] ");
        query.AppendLine("  ,[Promotionalcode] ");
        query.AppendLine("  ,[Daycode] ");
        query.AppendLine("  ,[Statuscode] ");
        query.AppendLine("  ,[Ponumber] ");
        query.AppendLine("  ,[Substitutioninformation] ");
        query.AppendLine("  ,[Shippedproductcode] ");
        query.AppendLine("  ,[Orderedproductcode] ");
        query.AppendLine("  ,[Productorderswitch] ");
        query.AppendLine("  ,[Origincountry] ");
        query.AppendLine("  ,[Mbrpersonalsku] ");
        query.AppendLine("  ,[Invoicepage] ");
        query.AppendLine("  ,[Invoiceline] ");
        query.AppendLine("  ,[Totenumber] ");
        query.AppendLine("  ,[Ordertype] ");
        query.AppendLine("  ,[Picktype] ");
        query.AppendLine("  ,[Upstracking] ");
        query.AppendLine("  ,[Freightbilling] ");
        query.AppendLine("  ,[Torlatecfieldone] ");
        query.AppendLine("  ,[Customerpo] ");
        query.AppendLine("  ,[Torlatecfieldtwo] ");
        query.AppendLine("  ,[Estimatedinstockdate]) ");
        // Every value is the same-named column of the staging row. The bracketed [SOURCE] prefix
        // names the same alias as the unbracketed SOURCE in the ON clause.
        query.AppendLine("VALUES ([SOURCE].[Recordcode] ");
        query.AppendLine("  ,[SOURCE].[DRAVEZAMailBox_ReportsID] ");
        query.AppendLine("  ,[SOURCE].[MemberNumber] ");
        query.AppendLine("  ,[SOURCE].[Dept] ");
        query.AppendLine("  ,[SOURCE].[Billinginvoicenumber] ");
        query.AppendLine("  ,[SOURCE].[Arinvoicedate] ");
        query.AppendLine("  ,[SOURCE].[Itemnumber] ");
        query.AppendLine("  ,[SOURCE].[Quantityshipped] ");
        query.AppendLine("  ,[SOURCE].[Unitshipped] ");
        query.AppendLine("  ,[SOURCE].[Itemsubstituted] ");
        query.AppendLine("  ,[SOURCE].[Suggestedretail] ");
        query.AppendLine("  ,[SOURCE].[Memberretail] ");
        query.AppendLine("  ,[SOURCE].[Suggestedauxretail] ");
        query.AppendLine("  ,[SOURCE].[Auxquantity] ");
        query.AppendLine("  ,[SOURCE].[Auxunit] ");
        query.AppendLine("  ,[SOURCE].[Margincode] ");
        query.AppendLine("  ,[SOURCE].[Itemmembercost] ");
        query.AppendLine("  ,[SOURCE].[Classcode] ");
        query.AppendLine("  ,[SOURCE].[Gridnumber] ");
        query.AppendLine("  ,[SOURCE].[Promotionalcode] ");
        query.AppendLine("  ,[SOURCE].[Daycode] ");
        query.AppendLine("  ,[SOURCE].[Statuscode] ");
        query.AppendLine("  ,[SOURCE].[Ponumber] ");
        query.AppendLine("  ,[SOURCE].[Substitutioninformation] ");
        query.AppendLine("  ,[SOURCE].[Shippedproductcode] ");
        query.AppendLine("  ,[SOURCE].[Orderedproductcode] ");
        query.AppendLine("  ,[SOURCE].[Productorderswitch] ");
        query.AppendLine("  ,[SOURCE].[Origincountry] ");
        query.AppendLine("  ,[SOURCE].[Mbrpersonalsku] ");
        query.AppendLine("  ,[SOURCE].[Invoicepage] ");
        query.AppendLine("  ,[SOURCE].[Invoiceline] ");
        query.AppendLine("  ,[SOURCE].[Totenumber] ");
        query.AppendLine("  ,[SOURCE].[Ordertype] ");
        query.AppendLine("  ,[SOURCE].[Picktype] ");
        query.AppendLine("  ,[SOURCE].[Upstracking] ");
        query.AppendLine("  ,[SOURCE].[Freightbilling] ");
        query.AppendLine("  ,[SOURCE].[Torlatecfieldone] ");
        query.AppendLine("  ,[SOURCE].[Customerpo] ");
        query.AppendLine("  ,[SOURCE].[Torlatecfieldtwo] ");
        query.AppendLine("  ,[SOURCE].[Estimatedinstockdate]) ");
        // Because only inserts occur, DELETED is empty, and TargetID and TargetInvoiceLine come
        // back NULL on every output row.
        query.AppendLine(" OUTPUT $action, ");
        query.AppendLine("   DELETED.ID AS TargetID, ");
        // The + between the two page and line columns follows their SQL types: character columns
        // are joined and numeric ones are added.
        query.AppendLine("   DELETED.Invoicepage + DELETED.Invoiceline AS TargetInvoiceLine, ");
        // SourceID is the ID the target table assigned to the newly inserted row.
        query.AppendLine("   INSERTED.ID AS SourceID, ");
        // This builds a readable label. For character columns holding '2' and '15', it yields
        // Page:2 Line: 15. The trailing semicolon ends the MERGE statement.
        query.AppendLine("   'Page:' + INSERTED.Invoicepage + ' Line: ' + INSERTED.Invoiceline AS INSERTEDInvoiceLine; ");
        // Read straight after the MERGE, the count equals the number of inserted lines, since no
        // other action is possible here.
        query.AppendLine("   SELECT @@ROWCOUNT; ");

        // As with the group merge, the caller receives plain SQL text and runs it on its own
        // connection.
        return query.ToString();
    }

    /// <summary>
    /// Returns a guarded batch that keeps one row per store/SKU pair in mainTableName and deletes
    /// the rest. The guard makes the batch do nothing when no user table of that name exists.
    /// </summary>
    public static string RemoveDuplicatesFromMainTable(string mainTableName)
    {
        // The batch is only an IF with a BEGIN/END block, so it can be sent on its own without any
        // setup statements.
        StringBuilder query = new StringBuilder();

        // OBJECT_ID with type 'U' returns NULL unless a user table of that name exists. The name
        // sits inside an N'' literal here, so both ] and ' are escaped. For example, O'Neil]s
        // becomes N'[O''Neil]]s]'.
        query.AppendLine($"IF OBJECT_ID(N'[{mainTableName?.Replace("]", "]]").Replace("'", "''")}]', 'U') IS NOT NULL ");
        query.AppendLine("BEGIN ");
        // A single-table CTE can be the target of DELETE, and deleting from it removes the
        // matching rows of the underlying table.
        query.AppendLine("WITH CTE AS( ");
        // Leading and trailing spaces are trimmed, so ' 12' and '12 ' count as the same store, and
        // 'A1 ' and 'A1' as the same SKU. Case and interior spaces are compared under the column
        // collation.
        query.AppendLine("SELECT RTRIM(LTRIM(StoreNumber)) as Store, RTRIM(LTRIM(SKU)) as Sku, ");
        // Rows are numbered within each trimmed store/SKU group in ascending ID order, so the
        // lowest ID gets 1. For example, IDs 4 (' 12','A1'), 9 ('12 ','A1 ') and 11 ('12','B2')
        // get RN 1, 2 and 1.
        query.AppendLine("RN = ROW_NUMBER()OVER(PARTITION BY RTRIM(LTRIM(StoreNumber)), RTRIM(LTRIM(SKU)) ORDER BY [ID]) ");
        // Here the name is a bracketed identifier rather than a literal, so only ] is doubled.
        query.AppendLine($"FROM[{mainTableName?.Replace("]", "]]")}]) ");
        // Deletes every row numbered above 1. In the example, ID 9 is removed and IDs 4 and 11
        // remain. Running it again finds no RN above 1 and deletes nothing.
        query.AppendLine("DELETE FROM CTE WHERE RN > 1; ");
        query.AppendLine("END ");

        // No row count is selected afterwards, so the batch returns no result set and reports only
        // the rows the DELETE affected.
        return query.ToString();
    }


}
