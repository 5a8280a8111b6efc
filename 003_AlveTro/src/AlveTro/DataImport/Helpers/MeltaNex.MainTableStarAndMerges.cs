/*
 * Builds T-SQL batches as strings for a data import; nothing here opens a connection or runs SQL,
 * and the methods share no state. MainTableStar returns a column list for a main item table. The
 * Merge_ methods each return a MERGE that only inserts source rows whose key is not yet in a
 * target table. Most of them first check that the source table exists, and each ends with OUTPUT
 * $action and SELECT @@ROWCOUNT, so the caller gets one row per insert and then a count.
 * MergeImportToCurrent reads a type's properties by reflection to build a full sync of a _current
 * table from its _import table, with update, insert and delete, and logs and summarizes the run;
 * the caller must declare @CurrentDate.
 */
using AlveTro.Common.Constants;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime;
using System.Security.AccessControl;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using AlveTro.Common;

namespace AlveTro.DataImport.Helpers
{
    public static partial class MeltaNex
    {

        /// <summary>
        /// Returns only bracketed column names: the text starts with [ID], and each later column
        /// sits on its own line behind a leading comma, with no trailing comma and no SELECT or
        /// FROM, so it can be placed wherever a plain column list is expected.
        /// </summary>
        public static string MainTableStar()
        {
            return @"[ID]
  ,[StoreNumber]
  ,[SKU]
  ,[Dept]
  ,[Dept2]
  ,[Class]
  ,[Class2]
  ,[ProductGroup]
  ,[ProductGroup2]
  ,[Vendor]
  ,[MemberMargin]
  ,[PersonalSKU]
  ,[MemberRetail]
  ,[AltSKU]
  ,[Description]
  ,[Description2]
  ,[Location]
  ,[Retail]
  ,[Level1]
  ,[Level2]
  ,[Level3]
  ,[Level4]
  ,[Level5]
  ,[CreateDate]
  ,[LastUpdate]
  ,[LastPriceChange]
  ,[Discontinued]
  ,[DiscontinuedDate]
  ,[StoreCost]
  ,[Cost]
  ,[Cost2]
  ,[CurrentPrice]
  ,[CMargin]
  ,[FuturePrice]
  ,[FMargin]
  ,[Last12]
  ,[Impact]
  ,[OnHand]
  ,[InvChg]
  ,[sVelocity]
  ,[VelocityCode]
  ,[PricingStrategy]
  ,[DiscoveryC]
  ,[DiscoveryN]
  ,[DiscoveryS]
  ,[DiscoveryU]
  ,[PrimeVendor]
  ,[VendorNumber]
  ,[VendorName]
  ,[MfgNumber]
  ,[HDLChg]
  ,[PrivateLabel]
  ,[Comp1]
  ,[Comp2]
  ,[Comp3]
  ,[Comp4]
  ,[Comp5]
  ,[CompA]
  ,[DOM]
  ,[RDOM]
  ,[PL]
  ,[PLV]
  ,[TaxRate]
  ,[CExTaxRate]
  ,[FExTaxRate]
  ,[History0]
  ,[History1]
  ,[History2]
  ,[History3]
  ,[History4]
  ,[History5]
  ,[History6]
  ,[History7]
  ,[History8]
  ,[History9]
  ,[History10]
  ,[History11]
  ,[History12]
  ,[CompMemo]
  ,[LastVChange]
  ,[LastSChange]
  ,[AVendor]
  ,[OrderMultiple]
  ,[OrderMultipleSKU]
  ,[PSRule]
  ,[PSRuleHistory]
  ,[CPSybefenRetailVar]
  ,[FPSybefenRetailVar]
  ,[CPFPVar]
  ,[CPFPDif]
  ,[CPL1Var]
  ,[FPL1Var]
  ,[CPL2Var]
  ,[FPL2Var]
  ,[C1CPVar]
  ,[C1FPVar]
  ,[C2CPVar]
  ,[C2FPVar]
  ,[C3CPVar]
  ,[C3FPVar]
  ,[C4CPVar]
  ,[C4FPVar]
  ,[C5CPVar]
  ,[C5FPVar]
  ,[User1]
  ,[User2]
  ,[User3]
  ,[User4]
  ,[User5]
  ,[UserM]
  ,[UserS]
  ,[UserO]
  ,[UserP]
  ,[ReplacementCost]
  ,[AverageCost]
  ,[AverageCostInventoryValue]
  ,[AverageCostGMROI]
  ,[ItemWeight]
  ,[WeightUnit]
  ,[UserE1]
  ,[UserE2]
  ,[UserE3]
  ,[UserE4]
  ,[UserE5]
  ,[Sybefen_MSUChangeDate]
  ,[Sybefen_MSURetail]
  ,[Sybefen_MSURetailPrior]
  ,[Sybefen_SybefenRetailNew]
  ,[Sybefen_KVISku]
  ,[Sybefen_KVCSku]
  ,[Sybefen_Conv]
  ,[Sybefen_Nbr]
  ,[Sybefen_Sup]
  ,[Sybefen_Ult]
  ,[DRAVEZA_Vision1Cost]
  ,[DRAVEZA_Classic3Cost]
  ,[DRAVEZA_PAR1Cost]
  ,[DRAVEZA_SuggestedRetail]
  ,[ListPrice]
  ,[MfgCost]
  ,[DRAVEZA_SuggClassicMargin]
  ,[DRAVEZA_SuggVisionMargin]
  ,[DRAVEZA_SuggPARMargin]
  ,[DRAVEZA_SubstituteItem]
  ,[DRAVEZA_SubstituteItem2]
  ,[DRAVEZA_StatusCode]
  ,[DRAVEZA_Taxonomy1]
  ,[DRAVEZA_Taxonomy2]
  ,[DRAVEZA_Taxonomy3]
  ,[DRAVEZA_Taxonomy4]
  ,[DRAVEZA_Taxonomy1Desc]
  ,[DRAVEZA_Taxonomy2Desc]
  ,[DRAVEZA_Taxonomy3Desc]
  ,[DRAVEZA_Taxonomy4Desc]
  ,[lineitemkeyPH]
  ,[ExceptionIcon]
  ,[filekey]
  ,[tablememberpurchases]
  ,[costCode]
  ,[RetailZone]
  ,[Level1Zone]
  ,[Level2Zone]
  ,[Level3Zone]
  ,[Level4Zone]
  ,[Level5Zone]
  ,[VendorOwned]
  ,[Lock]
  ,[HasZonePricing]
  ,[StoreGroup]
  ,[UPC]
  ,[UserDatetime1]
  ,[UserDatetime2]
  ,[UserDatetime3]";
        }

        /// <summary>
        /// Adds a default DRAVEZAMailBox_IMC row for each MemberNumber and ItemNumber pair in tableName
        /// that is not there yet. Existing rows are never changed.
        /// </summary>
        public static string Merge_MailboxTable_DRAVEZAMailBox_IMC(string tableName)
        {

            // tableName is interpolated verbatim, so it must already be a valid table name or
            // bracketed reference; it must have MemberNumber and ItemNumber columns.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(" MERGE [DRAVEZAMailBox_IMC] as TARGET ");
            // Every column except the two keys is a constant literal, so each new row gets the
            // same defaults. The GROUP BY below collapses repeated MemberNumber/ItemNumber pairs
            // into one source row; without it, a pair listed twice in tableName would be inserted
            // twice.
            sb.AppendLine(" USING (SELECT MemberNumber, ItemNumber, '' AS Vendor, 'Y' AS Dept, 0 AS MemberRetail, 0 AS MemberMargin, 'N' AS AuxFlag, 'N' AS AuxFlag2, 0 AS OP1, 0 AS OQ1, 0 AS OP2, 0 AS OQ2 ");
            sb.AppendLine($"   FROM {tableName} ");
            sb.AppendLine(" GROUP BY MemberNumber, ItemNumber) as SOURCE ");
            sb.AppendLine(" ON (TARGET.MemberNumber = SOURCE.MemberNumber AND TARGET.ItemNumber = SOURCE.ItemNumber) ");
            sb.AppendLine(" WHEN NOT MATCHED BY TARGET THEN ");
            sb.AppendLine("  INSERT ");
            sb.AppendLine("  ([MemberNumber] ,[ItemNumber], [Vendor], [Dept], [MemberRetail], [MemberMargin], [AuxFlag], [AuxFlag2], [OP1], [OQ1], [OP2], [OQ2]) ");
            sb.AppendLine("  VALUES ");
            sb.AppendLine("  (SOURCE.[MemberNumber], SOURCE.[ItemNumber], SOURCE.[Vendor], SOURCE.[Dept], SOURCE.[MemberRetail], SOURCE.[MemberMargin], SOURCE.[AuxFlag], SOURCE.[AuxFlag2], SOURCE.[OP1], SOURCE.[OQ1], SOURCE.[OP2], SOURCE.[OQ2]) ");
            // Only an INSERT clause exists, so every OUTPUT row reads INSERT, and the following
            // @@ROWCOUNT gives the number of rows the MERGE inserted.
            sb.AppendLine(" OUTPUT $action; ");
            sb.AppendLine(" SELECT @@ROWCOUNT; ");

            return sb.ToString();
        }
        
        /// <summary>
        /// Copies ReportIMCLineItem rows into DRAVEZAMailBox_IMC when their store and SKU pair is
        /// missing there; StoreNumber maps to MemberNumber and SKU to ItemNumber. The method takes
        /// no parameters, so the whole source table is considered on each call.
        /// </summary>
        public static string Merge_ReportIMCLineItem_DRAVEZAMailBox_IMC()
        {
            StringBuilder sb = new StringBuilder();
            // A sysobjects row with xtype 'U' means a user table of that name exists; when it does
            // not, the batch does nothing and returns no result sets.
            sb.AppendLine("IF EXISTS(SELECT * FROM sysobjects WHERE name = 'ReportIMCLineItem' and xtype = 'U') ");
            sb.AppendLine(" BEGIN ");
            sb.AppendLine(" MERGE [DRAVEZAMailBox_IMC] as TARGET ");
            sb.AppendLine(" USING [ReportIMCLineItem] as SOURCE ");
            sb.AppendLine(" ON (TARGET.MemberNumber = SOURCE.StoreNumber AND TARGET.ItemNumber = SOURCE.SKU) ");
            sb.AppendLine(" WHEN NOT MATCHED BY TARGET THEN ");
            sb.AppendLine("  INSERT ");
            sb.AppendLine("  (MemberNumber, ItemNumber, Vendor, Dept, MemberRetail, MemberMargin, PersonalSKU, AuxFlag, AuxFlag2, OP1, OQ1, OP2, OQ2) ");
            sb.AppendLine("  VALUES ");
            // ISNULL turns a null MemberMargin, OP1, OQ1, OP2 or OQ2 into 0, while the other
            // columns are copied as they are, nulls included. There is no GROUP BY here, so a
            // store and SKU pair that appears twice in the source is inserted twice.
            sb.AppendLine("  (SOURCE.StoreNumber, SOURCE.SKU, SOURCE.Vendor, SOURCE.Dept, SOURCE.MemberRetail, ISNULL(SOURCE.MemberMargin, 0), SOURCE.PersonalSKU, SOURCE.AuxFlag, SOURCE.AuxFlag2, ISNULL(SOURCE.OP1, 0), ISNULL(SOURCE.OQ1,0), ISNULL(SOURCE.OP2,0), ISNULL(SOURCE.OQ2,0)) ");
            sb.AppendLine(" OUTPUT $action; ");
            sb.AppendLine(" SELECT @@ROWCOUNT; ");
            sb.AppendLine(" END ");

            return sb.ToString();
        }

        /// <summary>
        /// filekey and DRAVEZAMailBox_ReportsID are ints written into the SQL as literals. Only
        /// ReportOCLineItem rows with that filekey are read, and each one carries the given report
        /// ID as an extra column, so the inserted rows are tied to one DRAVEZAMailBox_Reports row.
        /// </summary>
        public static string Merge_ReportOCLineItem_DRAVEZAMailBox_OrderConfirmations(int filekey, int DRAVEZAMailBox_ReportsID)
        {
            StringBuilder sb = new();
            sb.AppendLine("IF EXISTS(SELECT * FROM sysobjects WHERE name = 'ReportOCLineItem' and xtype = 'U') ");
            sb.AppendLine(" BEGIN ");
            sb.AppendLine(" MERGE [DRAVEZAMailBox_OrderConfirmations] as TARGET ");
            sb.AppendLine($" USING (SELECT *, {DRAVEZAMailBox_ReportsID} as DRAVEZAMailBox_ReportsID FROM [ReportOCLineItem] WHERE filekey = {filekey}) as SOURCE ");
            // The key is member, AR invoice date, invoice page and invoice line. A line already
            // present with those four values is skipped, even when it came from another file or
            // report ID.
            sb.AppendLine(" ON (TARGET.MemberNumber = SOURCE.membernumber AND TARGET.Arinvoicedate = SOURCE.arinvoicedate AND TARGET.Invoicepage = SOURCE.invoicepage AND TARGET.Invoiceline = SOURCE.invoiceline) ");
            sb.AppendLine(" WHEN NOT MATCHED BY TARGET THEN ");
            sb.AppendLine("  INSERT ");
            sb.AppendLine("  (DRAVEZAMailBox_ReportsID, Recordcode, MemberNumber, Dept, Billinginvoicenumber, Arinvoicedate, Itemnumber, Quantityshipped, Unitshipped, Itemsubstituted, Suggestedretail, Memberretail, Suggestedauxretail, Auxquantity, Auxunit, Margincode, ");
            sb.AppendLine("  Itemmembercost, Classcode, Gridnumber, Promotionalcode, Daycode, Statuscode, Ponumber, Substitutioninformation, Shippedproductcode, Orderedproductcode, Productorderswitch, Origincountry, Mbrpersonalsku, Invoicepage, ");
            sb.AppendLine("  Invoiceline, Totenumber, Ordertype, Picktype, Upstracking, Freightbilling, Customerpo, Estimatedinstockdate, Torlatecfieldone, Torlatecfieldtwo) ");
            sb.AppendLine("  VALUES ");
            sb.AppendLine("  (SOURCE.DRAVEZAMailBox_ReportsID, SOURCE.recordcode, SOURCE.membernumber, SOURCE.dept, SOURCE.billinginvoicenumber, SOURCE.arinvoicedate, SOURCE.itemnumber, SOURCE.quantityshipped, SOURCE.unitshipped, SOURCE.itemsubstituted, SOURCE.suggestedretail, SOURCE.memberretail, SOURCE.suggestedauxretail, SOURCE.auxquantity, SOURCE.auxunit, SOURCE.margincode, ");
            sb.AppendLine("  SOURCE.itemmembercost, SOURCE.classcode, SOURCE.gridnumber, SOURCE.promotionalcode, SOURCE.daycode, SOURCE.statuscode, SOURCE.ponumber, SOURCE.substitutioninformation, SOURCE.shippedproductcode, SOURCE.orderedproductcode, SOURCE.productorderswitch, SOURCE.origincountry, SOURCE.mbrpersonalsku, SOURCE.invoicepage, ");
            sb.AppendLine("  SOURCE.invoiceline, SOURCE.totenumber, SOURCE.ordertype, SOURCE.picktype, SOURCE.upstracking, SOURCE.freightbilling, SOURCE.customerpo, SOURCE.estimatedinstockdate, SOURCE.torlatecfieldone, SOURCE.torlatecfieldtwo) ");
            sb.AppendLine(" OUTPUT $action; ");
            sb.AppendLine(" SELECT @@ROWCOUNT; ");
            sb.AppendLine(" END ");

            return sb.ToString();
        }

        /// <summary>
        /// Reads only ReportPCLineItem rows for the given filekey and stamps each with the given
        /// report ID, as the order-confirmation merge does; FileKey is copied too.
        /// </summary>
        public static string Merge_ReportPCLineItem_DRAVEZAMailBox_PC(int filekey, int DRAVEZAMailBox_ReportsID)
        {
            StringBuilder sb = new();
            sb.AppendLine("IF EXISTS(SELECT * FROM sysobjects WHERE name = 'ReportPCLineItem' and xtype = 'U') ");
            sb.AppendLine(" BEGIN ");
            sb.AppendLine(" MERGE [DRAVEZAMailBox_PC] as TARGET ");
            sb.AppendLine($" USING (SELECT *, {DRAVEZAMailBox_ReportsID} as DRAVEZAMailBox_ReportsID FROM [ReportPCLineItem] WHERE filekey = {filekey}) as SOURCE ");
            // Matching uses only member and item, so once a member and item pair is in
            // DRAVEZAMailBox_PC, later files never insert it again, whatever their effective or
            // sale dates.
            sb.AppendLine(" ON (TARGET.MemberNumber = SOURCE.membernumber AND TARGET.ItemNumber = SOURCE.itemnumber) ");
            sb.AppendLine(" WHEN NOT MATCHED BY TARGET THEN ");
            sb.AppendLine("  INSERT ");
            sb.AppendLine("  (DRAVEZAMailBox_ReportsID, FileKey, RecordCode, MemberNumber, ItemNumber, Productcodegtin, Itempricechange, Unitofmeasure, Itemtype, Pricestatuscode, Effectivedate, Promostatuscode, Reorderstartdate, Reorderenddate, ");
            sb.AppendLine("  Salestartdate, Salecode, Saleenddate, Mbrcostoption, Ordermult3, Smallestordermulticost, Ordermult2, Secondlargestmulticost, Ordermult1, Largestmulticost, Memberretail, Grossmargin, Torlatecsuggestedretail, ");
            sb.AppendLine("  Torlatecsuggestedauxretail, Torlatecsuggestedmargin, Suggestedmvpretail, Suggestedmvpmargin, Mbrauxretailswitch, Auxunit, Auxqty, Statuscode, Personalsku) ");
            sb.AppendLine("  VALUES ");
            sb.AppendLine("  (SOURCE.DRAVEZAMailBox_ReportsID, SOURCE.filekey, SOURCE.recordcode, SOURCE.membernumber, SOURCE.itemnumber, SOURCE.productcodegtin, SOURCE.itempricechange, SOURCE.unitofmeasure, SOURCE.itemtype, SOURCE.pricestatuscode, SOURCE.effectivedate, SOURCE.promostatuscode, SOURCE.reorderstartdate, SOURCE.reorderenddate, SOURCE.salestartdate, ");
            sb.AppendLine("  SOURCE.salecode, SOURCE.saleenddate, SOURCE.mbrcostoption, SOURCE.ordermult3, SOURCE.smallestordermulticost, SOURCE.ordermult2, SOURCE.secondlargestmulticost, SOURCE.ordermult1, SOURCE.largestmulticost, SOURCE.memberretail, SOURCE.grossmargin, SOURCE.torlatecsuggestedretail, SOURCE.torlatecsuggestedauxretail, ");
            sb.AppendLine("  SOURCE.torlatecsuggestedmargin, SOURCE.suggestedmvpretail, SOURCE.suggestedmvpmargin, SOURCE.mbrauxretailswitch, SOURCE.auxunit, SOURCE.auxqty, SOURCE.statuscode, SOURCE.personalsku) ");
            sb.AppendLine(" OUTPUT $action; ");
            sb.AppendLine(" SELECT @@ROWCOUNT; ");
            sb.AppendLine(" END ");

            return sb.ToString();
        }

        /// <summary>
        /// Copies the whole Reports table into DRAVEZAMailBox_Reports, skipping any row whose
        /// member, file type and date already exist there. That makes a re-imported report header a
        /// no-op.
        /// </summary>
        public static string Merge_Reports_DRAVEZAMailBox_Reports()
        {
            StringBuilder sb = new();
            sb.AppendLine("IF EXISTS(SELECT * FROM sysobjects WHERE name = 'Reports' and xtype = 'U') ");
            sb.AppendLine(" BEGIN ");
            sb.AppendLine(" MERGE [DRAVEZAMailBox_Reports] as TARGET ");
            sb.AppendLine(" USING [Reports] as SOURCE ");
            sb.AppendLine(" ON (TARGET.MemberNumber = SOURCE.membernumber AND TARGET.Filetype = SOURCE.filetype AND TARGET.Date = SOURCE.date) ");
            sb.AppendLine(" WHEN NOT MATCHED BY TARGET THEN ");
            sb.AppendLine("  INSERT ");
            sb.AppendLine("  (Filetype, MemberNumber, Date, Version, Expectedrecords, Downloaddate) ");
            sb.AppendLine("  VALUES ");
            sb.AppendLine("  (SOURCE.filetype, SOURCE.membernumber, SOURCE.date, SOURCE.version, SOURCE.expectedrecords, SOURCE.downloaddate) ");
            sb.AppendLine(" OUTPUT $action; ");
            sb.AppendLine(" SELECT @@ROWCOUNT; ");
            sb.AppendLine(" END ");

            return sb.ToString();
        }

        public static string MergeImportToCurrent(Type type, string baseTableName)
        {
            StringBuilder query = new();
            StringBuilder onText = new();
            // Single quotes are doubled where the name sits inside a string literal, as in the
            // sysobjects lookup and the TableName value, so a'b becomes a''b; the raw name is used
            // where it is an identifier. A null name stays null and interpolates as empty text.
            string baseTableNameLiteral = baseTableName?.Replace("'", "''");

            try
            {

                PropertyInfo[] properties = type.GetProperties();
                // Both helpers are found by name and invoked with a null target and the property
                // name as their only argument, so they must be public static methods taking one
                // string. When one is absent, no property is treated as a key or as ignored, and
                // each result goes through Convert.ToBoolean.
                var isKeyField = type.GetMethod("IsKeyField");
                var ignoreField = type.GetMethod("IgnoreField");
                List<string> keys = new();

                // The first pass only builds the ON clause, joining one equality per key property
                // with AND; keys SKU and StoreNumber give two S/T equalities. At least one key
                // property is needed for the ON clause to hold a condition.
                foreach (PropertyInfo prop in properties)
                {
                    bool isKey = false;

                    if (isKeyField != null)
                    {
                        isKey = Convert.ToBoolean(isKeyField.Invoke(null, new object[] { prop.Name }));
                    }

                    if (isKey)
                    {
                        keys.Add(prop.Name);

                        if (onText.Length > 0)
                        {
                            onText.Append("AND ");
                        }
                        onText.Append($"S.[{prop.Name}] = T.[{prop.Name}]");
                    }
                }

                // The per-table log is created on first use; its column order matters because the
                // OUTPUT ... INTO clause below fills it by position.
                query.AppendLine($"IF NOT EXISTS(SELECT * FROM sysobjects WHERE name = '{baseTableNameLiteral}_mergeresults' and xtype = 'U') ");
                query.AppendLine($" CREATE table {baseTableName}_mergeresults ");
                query.AppendLine("  (MergeAction VARCHAR(100), ");
                query.AppendLine("   Inserted NVARCHAR(25), ");
                query.AppendLine("   Deleted NVARCHAR(25), ");
                query.AppendLine("   MergeDate DATETIME NOT NULL DEFAULT(GETDATE()) ) ");
                query.AppendLine(" ");
                // MergeResults is one shared summary table for all base tables, told apart by
                // TableName and MergeDate.
                query.AppendLine("IF NOT EXISTS(SELECT * FROM sysobjects WHERE name = 'MergeResults' and xtype = 'U') ");
                query.AppendLine(" CREATE table MergeResults ");
                query.AppendLine("  (TableName VARCHAR(100), ");
                query.AppendLine("   Inserted int, ");
                query.AppendLine("   Updated int, ");
                query.AppendLine("   Deleted int, ");
                query.AppendLine("   MergeDate DATETIME NOT NULL DEFAULT(GETDATE()) ) ");
                query.AppendLine(" ");
                query.AppendLine($"MERGE {baseTableName}_current T ");
                query.AppendLine($"USING {baseTableName}_import S ");
                query.AppendLine($"ON( {onText} ) ");
                // A matched row is updated only when some non-key, non-ignored column differs, so
                // unchanged rows are not counted as UPDATE. EXCEPT treats two NULLs as equal and
                // NULL against a value as different, so a change to or from NULL also updates.
                query.AppendLine("WHEN MATCHED AND ");
                query.AppendLine(" ( ");

                // The second pass fills four lists at once: query gets the change test, sb2 the
                // SET list, sb3 the INSERT columns and sb4 the VALUES. Ignored properties go
                // nowhere, and keys go only into the insert lists, since they never change on a
                // match. first places the OR and comma separators for the non-key lists; sb3 and
                // sb4 check their length instead because they also hold keys.
                bool first = true;
                StringBuilder sb2 = new StringBuilder();
                StringBuilder sb3 = new StringBuilder();
                StringBuilder sb4 = new StringBuilder();

                foreach (PropertyInfo p in properties)
                {
                    bool isKey = false;

                    if (isKeyField != null)
                    {
                        isKey = Convert.ToBoolean(isKeyField.Invoke(null, new object[] { p.Name }));
                    }

                    bool ignore = false;

                    if (ignoreField != null)
                    {
                        ignore = Convert.ToBoolean(ignoreField.Invoke(null, new object[] { p.Name }));
                    }

                    if (!ignore)
                    {
                        if (!isKey)
                        {
                            if (first)
                            {
                                first = false;
                            }
                            else
                            {
                                sb2.Append(", ");
                                query.Append("OR ");
                            }
                            query.AppendLine($" EXISTS (SELECT T.[{p.Name}] EXCEPT SELECT S.[{p.Name}]) ");
                            sb2.AppendLine($" T.[{p.Name}] = S.[{p.Name}] ");
                        }

                        if (sb3.Length > 0)
                        {
                            sb3.Append(", ");
                        }
                        sb3.AppendLine($"[{p.Name}]");

                        if (sb4.Length > 0)
                        {
                            sb4.Append(", ");
                        }
                        sb4.AppendLine($"S.[{p.Name}]");
                    }
                }

                // LastUpdate is always set on update, and CreateDate and LastUpdate are always
                // inserted, on top of the property columns. So the type must not expose them
                // unless IgnoreField excludes them, or a column is listed twice. LastUpdate is
                // also left out of the change test, so a row differing only in LastUpdate is not
                // updated. The leading commas assume at least one non-key, non-ignored column.
                sb2.Append(", ");
                sb2.AppendLine(" T.[LastUpdate] = S.[LastUpdate] ");
                sb3.Append(", ");
                sb3.AppendLine("[CreateDate]");
                sb3.Append(", ");
                sb3.AppendLine("[LastUpdate]");
                sb4.Append(", ");
                sb4.AppendLine("S.[CreateDate]");
                sb4.Append(", ");
                sb4.AppendLine("S.[LastUpdate]");

                query.AppendLine(" ) ");
                query.AppendLine("THEN UPDATE ");
                query.AppendLine($"SET {sb2} ");
                query.AppendLine("WHEN NOT MATCHED BY TARGET ");
                query.AppendLine($"THEN INSERT({sb3}) ");
                query.AppendLine($"VALUES({sb4}) ");
                // Rows in _current with no match in _import are deleted, so _import must hold the
                // complete data set, not just changed rows.
                query.AppendLine("WHEN NOT MATCHED BY SOURCE ");
                query.AppendLine("THEN DELETE ");
                // Each affected row writes its action, the new and old Sku, and @CurrentDate into
                // the log's four columns in order. An insert has a null Deleted and a delete a
                // null Inserted, and both tables need a Sku column.
                query.AppendLine($"OUTPUT $action, inserted.Sku as Inserted, deleted.Sku as Deleted, @CurrentDate into {baseTableName}_mergeresults; ");
                query.AppendLine(" ");
                // The PIVOT turns this run's log rows into one row of counts per action. For
                // example, three INSERT rows and one UPDATE row at @CurrentDate give Inserted 3,
                // Updated 1, Deleted 0. The MergeDate filter keeps earlier runs out; if the merge
                // touched no rows, the PIVOT yields no row and nothing is added.
                query.AppendLine("INSERT INTO MergeResults(MergeDate, TableName, Inserted, Updated, Deleted) ");
                query.AppendLine($" SELECT MergeDate AS MergeDate, '{baseTableNameLiteral}' as TableName, ");
                query.AppendLine("  [INSERT] as Inserted, [UPDATE] as Updated, [DELETE] as Deleted ");
                query.AppendLine("FROM ");
                query.AppendLine("(SELECT MergeDate, MergeAction ");
                query.AppendLine($"FROM {baseTableName}_mergeresults ");
                query.AppendLine("WHERE MergeDate = @CurrentDate) AS SourceTable ");
                query.AppendLine(" PIVOT ");
                query.AppendLine("( ");
                query.AppendLine("COUNT(MergeAction) ");
                query.AppendLine("FOR MergeAction IN ([INSERT], [UPDATE], [DELETE]) ");
                query.AppendLine(") AS PivotTable; ");
                query.AppendLine(" ");
                // Returns the summary row, or rows if @CurrentDate was reused, for this table and
                // run as the batch's final result set.
                query.AppendLine($"SELECT * FROM MergeResults WHERE TableName = '{baseTableNameLiteral}' AND MergeDate = @CurrentDate ;");
            }
            catch (Exception)
            {
                throw;
            }

            return query.ToString();
        }
    }

}
