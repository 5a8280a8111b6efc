/*
 * Builds SQL text for the import's main-table steps and returns it as strings; nothing here opens
 * a connection or runs a query. One method copies every listed column from one main table into
 * another. Another builds a per-store insert from a temp table, left-joined to MMVendorData and,
 * when it exists at run time, DRAVEZAMailBox_ItemPricing. The others upsert a mapping-version row
 * and delete duplicate StoreNumber/SKU rows. StoreCostExpression supplies the cost fallback used
 * by the per-store insert. Callers must supply the @StoreNumber, @MapFileName and @MapFileDate
 * parameters these statements reference.
 */
using AlveTro.Common.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace AlveTro.DataImport.Helpers
{
    public static partial class MeltaNex
    {
        #region public methods
        /// <summary>
        /// Produces "INSERT INTO target (columns) SELECT columns FROM source". Both table names are
        /// inserted exactly as given, without brackets, so the caller passes names that are already
        /// valid in SQL.
        /// </summary>
        public static string InsertSourceMainTableIntoTargetMainTable(string sourceTableName, string targetTableName)
        {
            // The column list carries its own parentheses. INSERT ... SELECT pairs columns by
            // position, so this list and SelectListOfFileds must hold the same columns in the same
            // order. A column added to one and not the other shifts every later value into the
            // wrong column or fails on count.
            var ListOfFileds = "(StoreNumber, SKU, Dept, Dept2, Class, Class2, ProductGroup, ProductGroup2, Vendor, MemberMargin, PersonalSKU, MemberRetail, AltSKU, Description, Description2, Location, Retail, Level1, Level2, Level3, Level4, Level5, ";
            ListOfFileds += "Sybefen_MSUChangeDate, Sybefen_MSURetail, Sybefen_MSURetailPrior, Sybefen_SybefenRetailNew, Sybefen_KVISku, Sybefen_KVCSku, Sybefen_Conv, Sybefen_Nbr, Sybefen_Sup, Sybefen_Ult, DRAVEZA_Vision1Cost, DRAVEZA_Classic3Cost, DRAVEZA_PAR1Cost, DRAVEZA_SuggestedRetail, ListPrice, MfgCost,";
            ListOfFileds += "DRAVEZA_SuggClassicMargin, DRAVEZA_SuggVisionMargin, DRAVEZA_SuggPARMargin, DRAVEZA_SubstituteItem, DRAVEZA_SubstituteItem2, DRAVEZA_StatusCode, DRAVEZA_Taxonomy1, DRAVEZA_Taxonomy2, DRAVEZA_Taxonomy3, DRAVEZA_Taxonomy4, DRAVEZA_Taxonomy1Desc, ";
            ListOfFileds += "DRAVEZA_Taxonomy2Desc, DRAVEZA_Taxonomy3Desc, DRAVEZA_Taxonomy4Desc, CreateDate, LastUpdate, LastPriceChange, StoreCost, Cost, Cost2, CurrentPrice, CMargin, FuturePrice, FMargin, Last12, Impact, OnHand, InvChg, sVelocity, ";
            ListOfFileds += "VelocityCode, PricingStrategy, DiscoveryC, DiscoveryN, DiscoveryS, DiscoveryU, PrimeVendor, VendorNumber, VendorName, MfgNumber, HDLChg, PrivateLabel, Comp1, Comp2, Comp3, Comp4, Comp5, CompA, DOM, RDOM, ";
            ListOfFileds += "PL, PLV, TaxRate, CExTaxRate, FExTaxRate, History0, History1, History2, History3, History4, History5, History6, History7, History8, History9, History10, History11, History12, CompMemo, LastVChange, LastSChange, AVendor, ";
            ListOfFileds += "OrderMultiple, OrderMultipleSKU, PSRule, PSRuleHistory, CPSybefenRetailVar, FPSybefenRetailVar, CPFPVar, CPL1Var, FPL1Var, CPL2Var, FPL2Var, C1CPVar, C1FPVar, C2CPVar, C2FPVar, C3CPVar, C3FPVar, C4CPVar, C4FPVar, ";
            ListOfFileds += "C5CPVar, C5FPVar, User1, User2, User3, User4, User5, UserM, UserS, UserO, UserP, tablememberpurchases, ReplacementCost, lineitemkeyPH, ExceptionIcon, filekey, costCode, UserE1, UserE2, UserE3, UserE4, UserE5, ";
            ListOfFileds += "RetailZone, Level1Zone, Level2Zone, Level3Zone, Level4Zone, Level5Zone, VendorOwned, Lock, HasZonePricing, StoreGroup, UPC, AverageCost, AverageCostInventoryValue, AverageCostGMROI, ItemWeight, WeightUnit, ";
            ListOfFileds += "UserDatetime1, UserDatetime2, UserDatetime3) ";

            // Mirrors the insert list one for one, except that PricingStrategy is wrapped in
            // ISNULL(..., 'X'). A null strategy in the source therefore arrives as 'X' in the
            // target.
            var SelectListOfFileds = "StoreNumber, SKU, Dept, Dept2, Class, Class2, ProductGroup, ProductGroup2, Vendor, MemberMargin, PersonalSKU, MemberRetail, AltSKU, Description, Description2, Location, Retail, Level1, Level2, Level3, Level4, Level5, ";
            SelectListOfFileds += "Sybefen_MSUChangeDate, Sybefen_MSURetail, Sybefen_MSURetailPrior, Sybefen_SybefenRetailNew, Sybefen_KVISku, Sybefen_KVCSku, Sybefen_Conv, Sybefen_Nbr, Sybefen_Sup, Sybefen_Ult, DRAVEZA_Vision1Cost, DRAVEZA_Classic3Cost, DRAVEZA_PAR1Cost, DRAVEZA_SuggestedRetail, ListPrice, MfgCost,";
            SelectListOfFileds += "DRAVEZA_SuggClassicMargin, DRAVEZA_SuggVisionMargin, DRAVEZA_SuggPARMargin, DRAVEZA_SubstituteItem, DRAVEZA_SubstituteItem2, DRAVEZA_StatusCode, DRAVEZA_Taxonomy1, DRAVEZA_Taxonomy2, DRAVEZA_Taxonomy3, DRAVEZA_Taxonomy4, DRAVEZA_Taxonomy1Desc, ";
            SelectListOfFileds += "DRAVEZA_Taxonomy2Desc, DRAVEZA_Taxonomy3Desc, DRAVEZA_Taxonomy4Desc, CreateDate, LastUpdate, LastPriceChange, StoreCost, Cost, Cost2, CurrentPrice, CMargin, FuturePrice, FMargin, Last12, Impact, OnHand, InvChg, sVelocity, ";
            SelectListOfFileds += "VelocityCode, ISNULL(PricingStrategy, 'X'), DiscoveryC, DiscoveryN, DiscoveryS, DiscoveryU, PrimeVendor, VendorNumber, VendorName, MfgNumber, HDLChg, PrivateLabel, Comp1, Comp2, Comp3, Comp4, Comp5, CompA, DOM, RDOM, ";
            SelectListOfFileds += "PL, PLV, TaxRate, CExTaxRate, FExTaxRate, History0, History1, History2, History3, History4, History5, History6, History7, History8, History9, History10, History11, History12, CompMemo, LastVChange, LastSChange, AVendor, ";
            SelectListOfFileds += "OrderMultiple, OrderMultipleSKU, PSRule, PSRuleHistory, CPSybefenRetailVar, FPSybefenRetailVar, CPFPVar, CPL1Var, FPL1Var, CPL2Var, FPL2Var, C1CPVar, C1FPVar, C2CPVar, C2FPVar, C3CPVar, C3FPVar, C4CPVar, C4FPVar, ";
            SelectListOfFileds += "C5CPVar, C5FPVar, User1, User2, User3, User4, User5, UserM, UserS, UserO, UserP, tablememberpurchases, ReplacementCost, lineitemkeyPH, ExceptionIcon, filekey, costCode, UserE1, UserE2, UserE3, UserE4, UserE5, ";
            SelectListOfFileds += "RetailZone, Level1Zone, Level2Zone, Level3Zone, Level4Zone, Level5Zone, VendorOwned, Lock, HasZonePricing, StoreGroup, UPC, AverageCost, AverageCostInventoryValue, AverageCostGMROI, ItemWeight, WeightUnit, ";
            SelectListOfFileds += "UserDatetime1, UserDatetime2, UserDatetime3 ";

            StringBuilder s = new StringBuilder();
            s.AppendLine($" INSERT INTO {targetTableName} ");
            s.AppendLine($"        {ListOfFileds}");
            s.AppendLine($" SELECT  {SelectListOfFileds}");
            s.AppendLine($" FROM   {sourceTableName} ");
            return s.ToString();
        }
        /// <summary>
        /// Picks the first non-null cost. By default the order is ReplacementCost, then COST, then
        /// 0. With useAverageCost, AverageCost is tried first, but NULLIF turns an average of 0
        /// into NULL so it falls through. For example, AverageCost 0, ReplacementCost NULL and COST
        /// 4.50 gives 4.50. The name is bracketed here, so pass it without brackets.
        /// </summary>
        public static string StoreCostExpression(string tempTableName, bool useAverageCost = false)
        {
            if (!useAverageCost)
                return $"COALESCE([{tempTableName}].[ReplacementCost], [{tempTableName}].[COST], 0)";

            return $"COALESCE(NULLIF([{tempTableName}].[AverageCost], 0), [{tempTableName}].[ReplacementCost], [{tempTableName}].[COST], 0)";
        }

        /// <summary>
        /// Copies the store's rows of the temp table into the main table; with useNoLock the temp
        /// table is read WITH (NOLOCK).
        /// </summary>
        public static string InsertStoreTempToMainTableSQL(string tempTableName, string tempmainTableName = "mainTable", bool useAverageCost = false, bool useNoLock = false)
        {
            // One entry per target column. This single list drives both the INSERT column list and
            // the SELECT list, so they can't drift out of order. The loops below use Field as the
            // target column and Value as the source. A Value flagged FixBrackets is treated as a
            // table.column reference to re-bracket; any other Value is emitted verbatim as a SQL
            // expression. The 121 is only the initial capacity.
            var InsertFieldList = new List<SqlInsertField>(121)
            {
                new("StoreNumber", $"{tempTableName}.StoreNumber", true),
                new("SKU", $"{tempTableName}.Sku", true),
                new("Dept", $"{tempTableName}.Dept", true),
                new("Dept2", $"MMVendorData.Dept", true),
                new("Class", $"{tempTableName}.Class", true),
                new("Class2", $"MMVendorData.Class", true),
                new("ProductGroup", $"{tempTableName}.ProductGroup", true),
                new("ProductGroup2", $"MMVendorData.ProductGroup", true),
                new("Vendor", $"{tempTableName}.PrimeVendor", true),
                new("AltSKU", $"{tempTableName}.AltSku", true),
                new("Description", $"{tempTableName}.Description", true),
                new("Description2", $"{tempTableName}.Description2", true),
                new("Location", $"{tempTableName}.Location", true),
                new("Retail", "CAST(ISNULL([MMVendorData].[Retail],0) as Decimal(18,2))"),
                new("Level1", "CAST(ISNULL([MMVendorData].[Level1],0) as Decimal(18,2))"),
                new("Level2", "CAST(ISNULL([MMVendorData].[Level2],0) as Decimal(18,2))"),
                new("Level3", "CAST(ISNULL([MMVendorData].[Level3],0) as Decimal(18,2))"),
                new("Level4", "CAST(ISNULL([MMVendorData].[Level4],0) as Decimal(18,2))"),
                new("Level5", "CAST(ISNULL([MMVendorData].[Level5],0) as Decimal(18,2))"),
                new("Sybefen_MSURetail", "MMVendorData.Sybefen_MSURetail", true),
                new("Sybefen_MSURetailPrior", "MMVendorData.Sybefen_MSURetailPrior", true),
                new("Sybefen_SybefenRetailNew", "MMVendorData.Sybefen_SybefenRetailNew", true),
                new("Sybefen_KVISku", "MMVendorData.Sybefen_KVISku", true),
                new("Sybefen_KVCSku", "MMVendorData.Sybefen_KVCSku", true),
                new("Sybefen_Conv", "MMVendorData.Sybefen_Conv", true),
                new("Sybefen_Nbr", "MMVendorData.Sybefen_Nbr", true),
                new("Sybefen_Sup", "MMVendorData.Sybefen_Sup", true),
                new("Sybefen_Ult", "MMVendorData.Sybefen_Ult", true),
                new("DRAVEZA_Vision1Cost", "CAST(ISNULL([MMVendorData].[DRAVEZA_Vision1Cost],0) as Decimal(18,2))"),
                new("DRAVEZA_Classic3Cost", "CAST(ISNULL([MMVendorData].[DRAVEZA_Classic3Cost],0) as Decimal(18,2))"),
                new("DRAVEZA_PAR1Cost", "CAST(ISNULL([MMVendorData].[DRAVEZA_PAR1Cost],0) as Decimal(18,2))"),
                new("DRAVEZA_SuggestedRetail", "CAST(ISNULL([MMVendorData].[DRAVEZA_SuggestedRetail],0) as Decimal(18,2))"),
                new("DRAVEZA_SuggClassicMargin", "MMVendorData.DRAVEZA_SuggClassicMargin", true),
                new("DRAVEZA_SuggVisionMargin", "MMVendorData.DRAVEZA_SuggVisionMargin", true),
                new("DRAVEZA_SuggPARMargin", "MMVendorData.DRAVEZA_SuggPARMargin", true),
                new("DRAVEZA_SubstituteItem", "MMVendorData.DRAVEZA_SubstituteItem", true),
                new("DRAVEZA_SubstituteItem2", "MMVendorData.DRAVEZA_SubstituteItem2", true),
                new("DRAVEZA_StatusCode", "MMVendorData.DRAVEZA_StatusCode", true),
                new("DRAVEZA_Taxonomy1", "MMVendorData.DRAVEZA_Taxonomy1", true),
                new("DRAVEZA_Taxonomy2", "MMVendorData.DRAVEZA_Taxonomy2", true),
                new("DRAVEZA_Taxonomy3", "MMVendorData.DRAVEZA_Taxonomy3", true),
                new("DRAVEZA_Taxonomy4", "MMVendorData.DRAVEZA_Taxonomy4", true),
                new("DRAVEZA_Taxonomy1Desc", "MMVendorData.DRAVEZA_Taxonomy1Desc", true),
                new("DRAVEZA_Taxonomy2Desc", "MMVendorData.DRAVEZA_Taxonomy2Desc", true),
                new("DRAVEZA_Taxonomy3Desc", "MMVendorData.DRAVEZA_Taxonomy3Desc", true),
                new("DRAVEZA_Taxonomy4Desc", "MMVendorData.DRAVEZA_Taxonomy4Desc", true),
                new("CreateDate", "MMVendorData.CreateDate", true),
                new("LastUpdate", $"{tempTableName}.LastUpdate", true),
                // to hangle DBNull here
                new("LastPriceChange", "CASE WHEN ISDATE(CONVERT(char, [LastPriceChange])) = 1 THEN [LastPriceChange] ELSE NULL END"),
                new("StoreCost", StoreCostExpression(tempTableName, useAverageCost)),
                new("Cost", StoreCostExpression(tempTableName, useAverageCost)),
                new("Cost2", "COALESCE([MMVendorData].[Cost],0)"),
                // "Critical" stored procedures expectations
                new("CurrentPrice", $"CONVERT(Decimal(18,2), COALESCE([DRAVEZAMailBox_ItemPricing].[CurrentPrice], [{tempTableName}].[CurrentPrice], 0))"),
                new("CMargin", $"CASE WHEN CONVERT(Decimal(18,2), COALESCE([DRAVEZAMailBox_ItemPricing].[CurrentPrice], [{tempTableName}].[CurrentPrice], 0)) <> 0 THEN (1-(CONVERT(Decimal(18,4),ISNULL([{tempTableName}].[COST],0))/(CONVERT(Decimal(18,4),COALESCE([DRAVEZAMailBox_ItemPricing].[CurrentPrice], [{tempTableName}].[CurrentPrice], 0))/(CONVERT(Decimal(18,4),ISNULL(NULLIF([{tempTableName}].[TaxRate],0),1)))))) ELSE 0.99 END"),
                new("FuturePrice", "0"),
                new("FMargin", $"CASE WHEN CONVERT(Decimal(18,2), COALESCE([DRAVEZAMailBox_ItemPricing].[CurrentPrice], [{tempTableName}].[CurrentPrice], 0)) <> 0 THEN (1-(CONVERT(Decimal(18,4),ISNULL([{tempTableName}].[COST],0))/(CONVERT(Decimal(18,4),COALESCE([DRAVEZAMailBox_ItemPricing].[CurrentPrice], [{tempTableName}].[CurrentPrice], 0))/(CONVERT(Decimal(18,4),ISNULL(NULLIF([{tempTableName}].[TaxRate],0),1)))))) ELSE 0.99 END"),
                new("Last12", $"ISNULL([{tempTableName}].[History1], 0) + ISNULL([{tempTableName}].[History2], 0) + ISNULL([{tempTableName}].[History3], 0) + ISNULL([{tempTableName}].[History4], 0) + ISNULL([{tempTableName}].[History5], 0) + ISNULL([{tempTableName}].[History6], 0) + ISNULL([{tempTableName}].[History7], 0) + ISNULL([{tempTableName}].[History8], 0) + ISNULL([{tempTableName}].[History9], 0) + ISNULL([{tempTableName}].[History10], 0) + ISNULL([{tempTableName}].[History11], 0) + ISNULL([{tempTableName}].[History12], 0)"),
                new("Impact", "0"),
                new("OnHand", $"{tempTableName}.OnHand", true),
                new("InvChg", "0"),
                new("sVelocity", $"{tempTableName}.sVelocity", true),
                new("VelocityCode", "MMVendorData.VelocityCode", true),
                new("PricingStrategy", "COALESCE([MMVendorData].[PricingStrategy], [" + tempTableName + "].[sVelocity], [MMVendorData].[VelocityCode], 'Z')"),
                new("PrimeVendor", $"{tempTableName}.PrimeVendor", true),
                new("VendorNumber", "MMVendorData.VendorNumber", true),
                new("VendorName", "MMVendorData.VendorName", true),
                new("MfgNumber", "MMVendorData.MfgNumber", true),
                new("PrivateLabel", "MMVendorData.PrivateLabel", true),
                new("Comp1", $"{tempTableName}.Comp1", true),
                new("Comp2", $"{tempTableName}.Comp2", true),
                new("Comp3", $"{tempTableName}.Comp3", true),
                new("Comp4", $"{tempTableName}.Comp4", true),
                new("Comp5", $"{tempTableName}.Comp5", true),
                new("CompA", $"{tempTableName}.CompA", true),
                new("DOM", "MMVendorData.DOM", true),
                new("RDOM", "MMVendorData.RDOM", true),
                new("PL", $"{tempTableName}.PL", true),
                new("PLV", $"{tempTableName}.PLV", true),
                new("History0", $"ISNULL([{tempTableName}].[History0], 0)"),
                new("History1", $"ISNULL([{tempTableName}].[History1], 0)"),
                new("History2", $"ISNULL([{tempTableName}].[History2], 0)"),
                new("History3", $"ISNULL([{tempTableName}].[History3], 0)"),
                new("History4", $"ISNULL([{tempTableName}].[History4], 0)"),
                new("History5", $"ISNULL([{tempTableName}].[History5], 0)"),
                new("History6", $"ISNULL([{tempTableName}].[History6], 0)"),
                new("History7", $"ISNULL([{tempTableName}].[History7], 0)"),
                new("History8", $"ISNULL([{tempTableName}].[History8], 0)"),
                new("History9", $"ISNULL([{tempTableName}].[History9], 0)"),
                new("History10", $"ISNULL([{tempTableName}].[History10], 0)"),
                new("History11", $"ISNULL([{tempTableName}].[History11], 0)"),
                new("History12", $"ISNULL([{tempTableName}].[History12], 0)"),
                new("CompMemo", $"{tempTableName}.CompMemo", true),
                new("AVendor", $"{tempTableName}.AVendor", true),
                new("OrderMultiple", $"{tempTableName}.OrderMultiple", true),
                new("OrderMultipleSKU", "CONVERT(nvarchar, ISNULL([MMVendorData].[DRAVEZA_Mult3], '')) + '|' + CONVERT(nvarchar, ISNULL([MMVendorData].[DRAVEZA_Mult2], '')) + '|' + CONVERT(nvarchar, ISNULL([MMVendorData].[DRAVEZA_Mult1], ''))"),
                new("User1", $"{tempTableName}.User1", true),
                new("User2", $"{tempTableName}.User2", true),
                new("User3", $"{tempTableName}.User3", true),
                new("User4", $"{tempTableName}.User4", true),
                new("User5", $"{tempTableName}.User5", true),
                new("UserM", $"{tempTableName}.UserM", true),
                new("UserS", $"{tempTableName}.UserS", true),
                new("UserO", $"{tempTableName}.UserO", true),
                new("UserP", $"{tempTableName}.UserP", true),
                new("ReplacementCost", $"CAST(ISNULL([{tempTableName}].[ReplacementCost], [{tempTableName}].[COST]) as float)"),
                new("costCode", "'00000'"),
                new("UserE1", $"{tempTableName}.UserE1", true),
                new("UserE2", $"{tempTableName}.UserE2", true),
                new("UserE3", $"{tempTableName}.UserE3", true),
                new("UserE4", $"{tempTableName}.UserE4", true),
                new("UserE5", $"{tempTableName}.UserE5", true),
                new("RetailZone", $"MMVendorData.Retail", true),
                new("Level1Zone", $"MMVendorData.Level1", true),
                new("Level2Zone", $"MMVendorData.Level2", true),
                new("Level3Zone", $"MMVendorData.Level3", true),
                new("Level4Zone", $"MMVendorData.Level4", true),
                new("Level5Zone", $"MMVendorData.Level5", true),
                new("VendorOwned", "CASE WHEN [MMVendorData].[SKU] IS NULL THEN 'NON' ELSE 'VEND' END"),
                new("UserDatetime1", "NULL"),
                new("UserDatetime2", "NULL"),
                new("UserDatetime3", "NULL")
            };
            // sbValues collects the bracketed target columns, sbJoins collects the SELECT, FROM,
            // JOIN and WHERE text, and sb joins both into the final INSERT.
            var sb = new StringBuilder();
            var sbValues = new StringBuilder();
            var sbJoins = new StringBuilder();
            try
            {
                //Build sql INSERT INTO SQL statement for your items
                sbValues.Append("(\n");
                // isFirst puts a plain tab before the first column and a tab plus comma before
                // each later one, so the list has no leading or trailing comma.
                var isFirst = true;
                foreach (var sv in InsertFieldList)
                {
                    sbValues.AppendLine($"{(isFirst ? "\t" : "\t,")}[{sv.Field}]");
                    if (isFirst)
                        isFirst = false;
                }
                sbValues.Append(')');

                // build joins
                isFirst = true;
                // For FixBrackets entries, the Value is split on '.'. Exactly two parts become
                // [table].[column], so "MMVendorData.Dept" turns into "[MMVendorData].[Dept] as
                // [Dept2]". Any other part count, for example a table name that itself contains a
                // dot, brackets the whole Value as one identifier. Unflagged entries keep their
                // expressions as written, which already bracket their own names.
                foreach (var each in InsertFieldList)
                {
                    var prefix = isFirst ? "SELECT\t" : "\t,";
                    if (each.FixBrackets)
                    {
                        var eachField = each.Value.Split('.');
                        if (eachField.Length == 2)
                            sbJoins.AppendLine($"{prefix}[{eachField[0]}].[{eachField[1]}] as [{each.Field}]");
                        else
                            sbJoins.AppendLine($"{prefix}[{each.Value}] as [{each.Field}]");
                    }
                    else
                        sbJoins.AppendLine($"{prefix}{each.Value} as [{each.Field}]");
                    if (isFirst)
                        isFirst = false;
                }
                // The temp table is the driving table, and every result row starts from one of its
                // rows; useNoLock only adds the table hint.
                sbJoins.AppendLine($"FROM [{tempTableName}]{(useNoLock ? " WITH (NOLOCK)" : string.Empty)}");
                // A LEFT JOIN keeps temp rows that have no vendor match, and their MMVendorData
                // columns come back NULL. The ISNULL and COALESCE wrappers in the list above, and
                // the VendorOwned test, rely on that. A SKU with several MMVendorData rows repeats
                // the temp row once per match.
                sbJoins.AppendLine($"LEFT JOIN [MMVendorData] ON [MMVendorData].[SKU] = [{tempTableName}].[SKU]");
                // Matches on both item and store, so the CurrentPrice taken from this table is the
                // store's own price for that SKU.
                sbJoins.AppendLine($"LEFT JOIN [DRAVEZAMailBox_ItemPricing] ON [DRAVEZAMailBox_ItemPricing].[ItemNumber] = [{tempTableName}].[SKU] AND [DRAVEZAMailBox_ItemPricing].[MemberNumber] = [{tempTableName}].[StoreNumber]");
                // Only one store's rows are copied per execution; the caller binds @StoreNumber.
                sbJoins.AppendLine($"WHERE [{tempTableName}].[StoreNumber] = @StoreNumber");

                // The target is always in the dbo schema, and tempmainTableName is bracketed here,
                // so pass a bare name.
                sb.AppendLine($"INSERT INTO [dbo].[{tempmainTableName}]");
                sb.AppendLine(sbValues.ToString());
                sb.AppendLine(sbJoins.ToString());
                var storedProcedure = sb.ToString();

                var newLine = System.Environment.NewLine;
                // Second variant for when DRAVEZAMailBox_ItemPricing does not exist: drops the
                // member price join and every "[DRAVEZAMailBox_ItemPricing].[CurrentPrice], "
                // argument, so CurrentPrice, CMargin and FMargin fall back to the temp table
                // price. The join text must match the line appended above exactly, newline
                // included, or the replace finds nothing and the query references a missing table.
                var noDRAVEZAPricingSProc =
                    storedProcedure
                        .Replace($"LEFT JOIN [DRAVEZAMailBox_ItemPricing] ON [DRAVEZAMailBox_ItemPricing].[ItemNumber] = [{tempTableName}].[SKU] AND [DRAVEZAMailBox_ItemPricing].[MemberNumber] = [{tempTableName}].[StoreNumber]{newLine}", "")
                        .Replace("[DRAVEZAMailBox_ItemPricing].[CurrentPrice], ", "");
                // The table check runs when the batch executes, not when the string is built, so
                // one string serves databases with or without the pricing table. storedProcedure
                // ends in a newline from AppendLine, which keeps END on its own line.
                return $"IF OBJECT_ID('DRAVEZAMailBox_ItemPricing','U') IS NOT NULL{newLine}BEGIN{newLine}{storedProcedure}END{newLine}ELSE{newLine}BEGIN{newLine}{noDRAVEZAPricingSProc}END";
            }
            catch (Exception)
            {
                throw;
            }

        }

        public static string InsertUpdateFileHelperMappingVersion()
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine($"	UPDATE [dbo].[FileHelperMappingVersions] ");
            sb.AppendLine($"	SET [FileDate] = @MapFileDate, ");
            sb.AppendLine($"		[CreateDate] = GetDate() ");
            sb.AppendLine($"	WHERE [MapName] = @MapFileName ");
            sb.AppendLine($" IF @@ROWCOUNT = 0 ");
            sb.AppendLine($"	BEGIN ");
            sb.AppendLine($"		INSERT INTO [dbo].[FileHelperMappingVersions] ");
            sb.AppendLine($"   ([MapName] ");
            sb.AppendLine($"   ,[FileDate] ");
            sb.AppendLine($"   ,[CreateDate]) ");
            sb.AppendLine($"		VALUES ");
            sb.AppendLine($"   (@MapFileName ");
            sb.AppendLine($"   ,@MapFileDate ");
            sb.AppendLine($"   ,GetDate() ) ");
            sb.AppendLine($"	END ");

            return sb.ToString();
        }

        /// <summary>
        /// Removes duplicate StoreNumber/SKU rows from the named table, and does nothing if no user
        /// table of that name exists. The name is escaped twice: quotes are doubled for the
        /// sysobjects string literal, and ']' is doubled for the bracketed identifier.
        /// </summary>
        public static string MainTableRemoveDuplicates(string mainTableName)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"IF EXISTS (SELECT * FROM sysobjects WHERE name = '{mainTableName?.Replace("'", "''")}' and xtype = 'U') ");
            sb.AppendLine("BEGIN ");

            // ROW_NUMBER numbers the rows within each StoreNumber/SKU group, and deleting through
            // the CTE deletes the underlying rows. For example, three rows for store 5 and one SKU
            // get RN 1, 2 and 3, and two are deleted. The ORDER BY uses only the partition
            // columns, so which copy survives is not determined by this statement.
            sb.AppendLine($" WITH CTE AS(SELECT [StoreNumber], [SKU], RN = ROW_NUMBER() OVER(PARTITION BY [StoreNumber], [SKU] ORDER BY [StoreNumber], [SKU]) FROM [{mainTableName?.Replace("]", "]]")}]) DELETE FROM CTE WHERE RN > 1");

            sb.AppendLine("END ");
            return sb.ToString();
        }
        #endregion
    }
}
