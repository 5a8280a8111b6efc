/*
 * Loads a Propello spreadsheet export into the SQL Server staging table PropelloImport, rebuilds
 * the Store table from it, then fills one store's main table from the staged rows and enriches
 * that table from vendor catalog tables. LoadPropelloExcel hands the file to the injected file
 * import service with a definition chosen by vendor type and, on success, rebuilds Store; a
 * DevExpress path that checks headers, renames columns and bulk-copies in batches sits beside it.
 * BuildStoreMainTableFromPropello must run after a load, because it probes the staging table's
 * columns, inserts one store's rows with SQL from GetAddToMainTableSQL, and then runs either the
 * Sybefen catalog and zone updates or the DRAVEZA catalog update. Every database step opens its
 * own connection, and most of the writes go through ExecuteWithRetryAsync. Status and progress
 * reach the caller only through the two splash-screen callbacks.
 */
#pragma warning disable CA1416 // Validate platform compatibility

using Dapper;
using DevExpress.DataAccess.Excel;
using DevExpress.Spreadsheet;
using DevExpress.Spreadsheet.Export;
using AlveTro.Common;
using AlveTro.Common.Enums;
using AlveTro.Common.Extensions;
using AlveTro.Common.Helper;
using AlveTro.Common.Models;
using AlveTro.Common.Services;
using AlveTro.Common.Services.Import;
using AlveTro.DataImport.Definitions;
using AlveTro.DataImport.Helpers;
using AlveTro.DataImport.Models.FileImport;
using AlveTro.DataImport.Services;
using AlveTro.Helper;
using AlveTro.Models.Propello;
using AlveTro.Services.ConfigurationServices;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace AlveTro.Services
{
    /// <summary>
    /// Keeps no mutable state beyond the injected services and constants, so separate calls share
    /// nothing but the database tables they read and write, mainly PropelloImport, Store and the
    /// per-store main table.
    /// </summary>
    public class PropelloImportService : IPropelloImportService
    {
        /// <summary>
        /// Supplies the vendor type that picks the header list and the import definition, and also
        /// the primary vendor type and names that pick the main-table SQL, the enrichment branch
        /// and the message text.
        /// </summary>
        private readonly ApplicationSettingsService applicationSettingsService;
        private readonly ILogger<PropelloImportService> logger;
        /// <summary>
        /// Used only by the DRAVEZA enrichment, to look up the store's RSC and to drop the main
        /// table when the RSC gate refuses the build.
        /// </summary>
        private readonly DatabaseService databaseService;
        /// <summary>
        /// Each SQL connection in this class is opened from its ActiveConnectionString, with a
        /// fresh connection for each step.
        /// </summary>
        private readonly IConnectionStringProvider connectionStringProvider;
        /// <summary>
        /// Runs the streaming import behind LoadExcelNewEngine; the staging rows it writes are what
        /// MakeStoreRecordsAsync and the main-table insert read later.
        /// </summary>
        private readonly IFileImportService fileImportService;
        /// <summary>
        /// Receives an Error entry for a store whose main table is dropped by the RSC gate.
        /// </summary>
        private readonly IStoreConfigurationIssueCollector storeConfigurationIssues;
        /// <summary>
        /// Names the staging table for the column probe, the main-table insert and the legacy bulk
        /// copy, while MakeStoreRecordsAsync writes [dbo].[PropelloImport] literally, so the
        /// constant and that text must stay in step.
        /// </summary>
        private const string PropelloTableName = "PropelloImport";
        /// <summary>
        /// Counts total attempts in ExecuteWithRetryAsync, the first one included, not extra tries
        /// after it.
        /// </summary>
        private const int SqlMaxRetries = 3;
        /// <summary>
        /// Passed to Dapper as commandTimeout, which is in seconds, so each attempt of a statement
        /// may run for up to ten minutes.
        /// </summary>
        private const int SqlCommandTimeout = 600;
        /// <summary>
        /// Rows per SqlBulkCopy call in the legacy loader; 25,000 rows go up as 10,000, 10,000 and
        /// 5,000.
        /// </summary>
        private const int BatchSize = 10000;
        /// <summary>
        /// Bulk-copy attempts per batch in the legacy loader, kept separate from SqlMaxRetries,
        /// which governs the SQL statements.
        /// </summary>
        private const int MaxRetries = 3;

        /// <summary>
        /// Only stores the injected services; no database or file work starts until a method is
        /// called.
        /// </summary>
        public PropelloImportService(ILogger<PropelloImportService> logger,
            IConnectionStringProvider connectionStringProvider, DatabaseService databaseService,
            ApplicationSettingsService applicationSettingsService, IFileImportService fileImportService,
            IStoreConfigurationIssueCollector storeConfigurationIssues)
        {
            this.databaseService = databaseService;
            this.logger = logger;
            this.applicationSettingsService = applicationSettingsService;
            this.connectionStringProvider = connectionStringProvider;
            this.fileImportService = fileImportService;
            this.storeConfigurationIssues = storeConfigurationIssues;
        }

        /// <summary>
        /// IsPropelloExcelFormatAsync reads this as its list of expected column titles; the monthly
        /// history titles appear as H0 to H25 because that method renames date-like headers before
        /// it compares them.
        /// </summary>
        private string PropelloHeaderJson
        {
            // The lists differ per vendor, for example "Promo Price" and "Weighable" in DRAVEZA and
            // the Sybefen Discovery columns in Sybefen. Any other vendor type yields an empty string. That
            // deserializes to null, which becomes an empty list, so no header can match and the
            // file is rejected as not Propello.
            get =>
                applicationSettingsService.SkuVendorType() switch
                {
                    VendorTypeEnum.Sybefen => "[\"Store #\",\"Store\",\"Item\",\"Description\",\"Prim Loc\",\"Cap 1\",\"Loc 2\",\"Cap 2\",\"Loc 3\",\"Cap 3\",\"QOH\",\"Avail QOH\",\"Retail\",\"Prior Retail\",\"Last Price Chg Date\",\"Price Mtx 1\",\"Price Mtx 2\",\"Price Mtx 3\",\"Price Mtx 4\",\"Price Mtx 5\",\"Sybefen MSU\",\"Sybefen MSU Sell Mult\",\"Sybefen MSU UOM\",\"Sybefen MSU Price Type\",\"Alt Price 1\",\"Alt Sell Mult 1\",\"Alt Price UOM 1\",\"Alt Price Type 1\",\"Alt Price 2\",\"Alt Sell Mult 2\",\"Alt Price UOM 2\",\"Alt Price Type 2\",\"Alt Price 3\",\"Alt Sell Mult 3\",\"Alt Price UOM 3\",\"Alt Price Type 3\",\"Mfg Part #\",\"Mfg Cost\",\"QOO\",\"FQOO\",\"Cmit Qty\",\"FOQ\",\"Overstock Qty\",\"Sup #\",\"Sup Name\",\"Department\",\"Department Code\",\"Class\",\"Class Code\",\"Fineline\",\"Fineline Code\",\"OP\",\"OP Prot\",\"Min OP\",\"Mfg Sup Name\",\"Discont\",\"Sell UOM\",\"Stk UOM\",\"PUR UOM\",\"Order Multiple\",\"Des GP %\",\"GP %\",\"Rep Cost\",\"Avg Cost\",\"Accept SYBEFEN MSU\",\"Type\",\"Notes\",\"Ext Info\",\"Frac Qty Type\",\"Category\",\"Hgt\",\"Hgt Unit\",\"Wth\",\"Wth Unit\",\"Len\",\"Len Unit\",\"Cub Vol\",\"Cub UOM\",\"Wgt\",\"Wgt Unit\",\"UPC\",\"Cons Brand\",\"Pro Vel\",\"Max Allow\",\"Max Stk\",\"Serial\",\"Level Price Override\",\"Def. Pol\",\"Sup Part #\",\"Purch Cost\",\"Last Cost Chg\",\"Last Purch Date\",\"Prod Source\",\"Last Cnt Date\",\"Last Cnt Time\",\"Date Add\",\"Last Sold Date\",\"Last Ret\",\"Last Rec Date\",\"In Transf Qty\",\"Ret PO Qty\",\"Ship Transf Qty\",\"Tot Def\",\"Avail Def\",\"Def On PO\",\"Track Inv\",\"Discount\",\"Stocked Here\",\"Returnable\",\"Taxable\",\"Sellable\",\"Inc For Loy\",\"Prompt for POS Note\",\"Store Clos\",\"Loading Required\",\"Season\",\"Tax Code\",\"Lab type\",\"# Labels\",\"Min Age Reqd\",\"Price Kept\",\"Last Cost\",\"Rank Units Sold\",\"Rank $ Sold\",\"Rank GP%\",\"Rank GP$\",\"Rank Trans\",\"Over Rank\",\"Rank Units Sold Co\",\"Rank $ Sold Co\",\"Rank GP % Co\",\"Rank GP $ Co\",\"Rank Trans Co\",\"Ov Rank Co\",\"H0\",\"H1\",\"H2\",\"H3\",\"H4\",\"H5\",\"H6\",\"H7\",\"H8\",\"H9\",\"H10\",\"H11\",\"H12\",\"H13\",\"H14\",\"H15\",\"H16\",\"H17\",\"H18\",\"H19\",\"H20\",\"H21\",\"H22\",\"H23\",\"H24\",\"H25\",\"MTD Sales Units\",\"MTD Sales $\",\"MTD Trans #\",\"MTD Profit $\",\"MTD COGS\",\"MTD REC Units\",\"MTD REC $\",\"MTD Pur Units\",\"MTD Pur $\",\"MTD Adj Units\",\"MTD Adj $\",\"MTD Promo Units\",\"MTD Promo $\",\"MTD Transf In Units\",\"MTD Transf In $\",\"MTD Transf Out Units\",\"MTD Transf Out $\",\"YTD Sales Units\",\"YTD Sales $\",\"YTD Trans #\",\"YTD Profit $\",\"YTD GP%\",\"YTD COGS\",\"YTD Rec Units\",\"YTD Rec $\",\"YTD Pur Units\",\"YTD Pur $\",\"YTD Adj Units\",\"YTD Adj $\",\"YTD Promo Units\",\"YTD Promo $\",\"YTD Promo $ - Cost\",\"YTD Transf In Units\",\"YTD Transf In $\",\"YTD Transf Out Units\",\"YTD Trans Out $\",\"LY Sales Units\",\"LY Sales $\",\"LY Trans #\",\"LY Prof $\",\"LY COGS\",\"LY Rec Units\",\"LY Rec $\",\"LY PUR Units\",\"LY PUR $\",\"LY Adj Units\",\"LY Adj $\",\"LY Promo Units\",\"LY Promo $\",\"LY Transf In Units\",\"LY Transf In $\",\"LY Transf Out Units\",\"LY Transf Out $\",\"POS No-charge SKU?\",\"Mango Closeout (COM)\",\"Retail Price Control\",\"Cat D/C\",\"Cat Lev 1 Retail\",\"Cat Lev 2 Retail\",\"Cat Retail\",\"Cat MSU Retail\",\"Sybefen Discovery Express\",\"Sybefen Discovery Conv\",\"Sybefen Discovery Core\",\"Sybefen Discovery Super\",\"Sybefen Discovery Other\"]",
                    VendorTypeEnum.DRAVEZA => "[\"Store #\",\"Store\",\"Item\",\"Description\",\"Prim Loc\",\"Cap 1\",\"Loc 2\",\"Cap 2\",\"Loc 3\",\"Cap 3\",\"QOH\",\"Avail QOH\",\"Retail\",\"Promo Price\",\"Prior Retail\",\"Last Price Chg Date\",\"Price Mtx Code\",\"Price Mtx 1\",\"Price Mtx 2\",\"Price Mtx 3\",\"Price Mtx 4\",\"Price Mtx 5\",\"DRAVEZA MSU\",\"DRAVEZA MSU Sell Mult\",\"DRAVEZA MSU UOM\",\"DRAVEZA MSU Price Type\",\"Alt Price 1\",\"Alt Sell Mult 1\",\"Alt Price UOM 1\",\"Alt Price Type 1\",\"Alt Price 2\",\"Alt Sell Mult 2\",\"Alt Price UOM 2\",\"Alt Price Type 2\",\"Alt Price 3\",\"Alt Sell Mult 3\",\"Alt Price UOM 3\",\"Alt Price Type 3\",\"Mfg Part #\",\"Mfg Cost\",\"QOO\",\"FQOO\",\"Cmit Qty\",\"FOQ\",\"Overstock Qty\",\"Sup #\",\"Sup Name\",\"Department\",\"Department Code\",\"Class\",\"Class Code\",\"Fineline\",\"Fineline Code\",\"OP\",\"OP Prot\",\"Min OP\",\"Mfg Sup Name\",\"Discont\",\"Sell UOM\",\"Stk UOM\",\"PUR UOM\",\"Order Multiple\",\"Des GP %\",\"GP %\",\"Rep Cost\",\"Avg Cost\",\"Accept DRAVEZA MSU\",\"Type\",\"Notes\",\"Ext Info\",\"Frac Qty Type\",\"Category\",\"Hgt\",\"Hgt Unit\",\"Wth\",\"Wth Unit\",\"Len\",\"Len Unit\",\"Cub Vol\",\"Cub UOM\",\"Wgt\",\"Wgt Unit\",\"UPC\",\"Cons Brand\",\"Pro Vel\",\"Max Allow\",\"Max Stk\",\"Serial\",\"Level Price Override\",\"Def. Pol\",\"Sup Part #\",\"Purch Cost\",\"Last Cost Chg\",\"Last Purch Date\",\"Last Cnt Date\",\"Last Cnt Time\",\"Date Add\",\"Last Sold Date\",\"Last Ret\",\"Last Rec Date\",\"In Transf Qty\",\"Ret PO Qty\",\"Ship Transf Qty\",\"Tot Def\",\"Avail Def\",\"Def On PO\",\"Track Inv\",\"Discount\",\"Stocked Here\",\"Returnable\",\"Taxable\",\"Sellable\",\"Inc For Loy\",\"Weighable\",\"Prompt for POS Note\",\"Store Clos\",\"Loading Required\",\"Season\",\"Tax Code\",\"Lab type\",\"# Labels\",\"Min Age Reqd\",\"Price Kept\",\"Last Cost\",\"Rank Units Sold\",\"Rank $ Sold\",\"Rank GP%\",\"Rank GP$\",\"Rank Trans\",\"Over Rank\",\"Rank Units Sold Co\",\"Rank $ Sold Co\",\"Rank GP % Co\",\"Rank GP $ Co\",\"Rank Trans Co\",\"Ov Rank Co\",\"H0\",\"H1\",\"H2\",\"H3\",\"H4\",\"H5\",\"H6\",\"H7\",\"H8\",\"H9\",\"H10\",\"H11\",\"H12\",\"H13\",\"H14\",\"H15\",\"H16\",\"H17\",\"H18\",\"H19\",\"H20\",\"H21\",\"H22\",\"H23\",\"H24\",\"H25\",\"MTD Sales Units\",\"MTD Sales $\",\"MTD Trans #\",\"MTD Profit $\",\"MTD COGS\",\"MTD REC Units\",\"MTD REC $\",\"MTD Pur Units\",\"MTD Pur $\",\"MTD Adj Units\",\"MTD Adj $\",\"MTD Promo Units\",\"MTD Promo $\",\"MTD Transf In Units\",\"MTD Transf In $\",\"MTD Transf Out Units\",\"MTD Transf Out $\",\"YTD Sales Units\",\"YTD Sales $\",\"YTD Trans #\",\"YTD Profit $\",\"YTD GP%\",\"YTD COGS\",\"YTD Rec Units\",\"YTD Rec $\",\"YTD Pur Units\",\"YTD Pur $\",\"YTD Adj Units\",\"YTD Adj $\",\"YTD Promo Units\",\"YTD Promo $\",\"YTD Promo $ - Cost\",\"YTD Transf In Units\",\"YTD Transf In $\",\"YTD Transf Out Units\",\"YTD Trans Out $\",\"LY Sales Units\",\"LY Sales $\",\"LY Trans #\",\"LY Prof $\",\"LY COGS\",\"LY Rec Units\",\"LY Rec $\",\"LY PUR Units\",\"LY PUR $\",\"LY Adj Units\",\"LY Adj $\",\"LY Promo Units\",\"LY Promo $\",\"LY Transf In Units\",\"LY Transf In $\",\"LY Transf Out Units\",\"LY Transf Out $\",\"POS No-charge SKU?\",\"Show In DRAVEZA eStore\",\"Retail Price Control\",\"DRAVEZA D/C\",\"DRAVEZA Sugg Retail\",\"DRAVEZA Aux Retail\"]",
                    _ => string.Empty
                };
        }

        // Execute a SQL command with retry logic for transient errors
        private async Task<int> ExecuteWithRetryAsync(SqlConnection conn, string sql, object? param,
            string operationDescription, Action<string> setSplashScreenState)
        {
            // Attempts are numbered from 1, so the log and splash text read as retry 2/3 and then
            // 3/3.
            int attempt = 1;
            while (attempt <= SqlMaxRetries)
            {
                try
                {
                    // The first attempt runs silently; only later attempts are announced on screen
                    // and in the log.
                    if (attempt > 1)
                    {
                        setSplashScreenState($"{operationDescription} (retry {attempt}/{SqlMaxRetries})...");
                        logger.LogWarning("{Operation} retry {Attempt}/{MaxRetries}", operationDescription, attempt, SqlMaxRetries);
                    }
                    // On success the affected-row count from the server is returned at once and no
                    // further attempt is made.
                    return await conn.ExecuteAsync(sql, param, commandTimeout: SqlCommandTimeout);
                }
                catch (Exception ex) when (attempt < SqlMaxRetries)
                {
                    // The exception filter lets failures on attempts 1 and 2 be caught here; on
                    // attempt 3 the filter is false, so that failure is not caught and passes
                    // straight to the caller.
                    logger.LogWarning(ex, "{Operation} failed on attempt {Attempt}/{MaxRetries}: {Message}", operationDescription, attempt, SqlMaxRetries, ex.Message);
                    setSplashScreenState($"{operationDescription} failed, retrying ({attempt}/{SqlMaxRetries})...");
                    // The back-off grows linearly: 2,000 ms after the first failure and 4,000 ms
                    // after the second, so there are at most six seconds of waiting before the
                    // last try.
                    await Task.Delay(2000 * attempt);
                    // The caller's connection is reused for the next attempt, so it is reopened
                    // here when the failure left it anything other than Open.
                    if (conn.State != ConnectionState.Open)
                    {
                        await conn.OpenAsync();
                    }
                }
                // Increments only after a caught failure, because a success has already returned.
                attempt++;
            }
            // Final attempt — let exception propagate
            return await conn.ExecuteAsync(sql, param, commandTimeout: SqlCommandTimeout);
        }

        /// <summary>
        /// Returns the staging table's column names, which lets GetAddToMainTableSQL work with
        /// files whose category columns carry different names.
        /// </summary>
        private static async Task<HashSet<string>> GetStagingColumnsAsync(SqlConnection conn, string tableName)
        {
            // OBJECT_ID resolves the bare name against the connection's default schema; when no
            // such table exists it yields NULL, no rows come back, the set is empty, and every
            // ResolveSrcCol call then falls back to NULL.
            const string sql = "SELECT c.name FROM sys.columns c WHERE c.object_id = OBJECT_ID(@TableName)";
            // Dapper binds TableName as a parameter here, so this lookup needs no quoting of the
            // name.
            IEnumerable<string> cols = await conn.QueryAsync<string>(sql, new { TableName = tableName });
            // The set ignores case, so a staging column stored as CLASSCODE still matches the
            // candidate ClassCode.
            return new HashSet<string>(cols, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Resolve each main-table column against the staging table actually present:
        /// use the first existing candidate (truncated to maxLen); if none exist, NULL.
        /// </summary>
        private static string ResolveSrcCol(ISet<string> stagingColumns, int maxLen, params string[] candidates)
        {
            // Candidates are tried in the order given, so the first one wins when a table has
            // several; with both ClassCode and CategoryCode present, only ClassCode is read.
            foreach (string candidate in candidates)
            {
                if (stagingColumns.Contains(candidate))
                {
                    // Returns SQL text, not a value: candidate CategoryCode with maxLen 50 gives
                    // LEFT([CategoryCode], 50), which is pasted into the SELECT list.
                    return $"LEFT([{candidate}], {maxLen})";
                }
            }
            // The literal NULL keeps the INSERT and SELECT column counts equal when no candidate
            // exists, so the target column receives NULL and the statement does not fail on an
            // unknown name.
            return "NULL";
        }

        public string GetAddToMainTableSQL(VendorTypeEnum vendorType, string storeMainTableName, ISet<string> stagingColumns)
        {

            // Only the Class and ProductGroup pairs are resolved at run time; every other source
            // column in the SELECT is named directly, so the staging table must contain those or
            // the statement fails when it runs.
            string classSrc = ResolveSrcCol(stagingColumns, 50, "ClassCode", "CategoryCode");
            string class2Src = ResolveSrcCol(stagingColumns, 50, "Class", "Category");
            // Both product-group pairs follow the same pattern as the class pairs: a code column
            // and a name column, each with an older and a newer candidate name and cut to 50
            // characters.
            string productGroupSrc = ResolveSrcCol(stagingColumns, 50, "FinelineCode", "SubCategoryCode");
            string productGroup2Src = ResolveSrcCol(stagingColumns, 50, "Fineline", "SubCategory");

            // Several targets share one source: Vendor and VendorNumber both take SupNumber, at 50
            // and 10 characters, PrimeVendor takes MfgSupName, and StoreCost, Cost and
            // ReplacementCost all take RepCost without conversion, while Cost2 takes AvgCost raw
            // and AverageCost and Comp5 take it converted to decimal.
            string sql;
            // Sybefen gets its own text; every other vendor type gets the second statement,
            // including types that have no enrichment step later.
            if (vendorType == VendorTypeEnum.Sybefen)
            {
                // Each source value is cut with LEFT to its target width, so a 30-character Item
                // keeps its first 25. Numeric text goes through TRY_CONVERT to float and then to
                // decimal(18,2), and a value that will not convert becomes 0: Retail '7.5' gives
                // 7.50 and 'N/A' gives 0. Last12 adds H1 to H12 and leaves H0 out, while History0
                // to History12 copy H0 to H12 one by one. Discontinued is 0 for NULL or for No,
                // False, N or F, and 1 for anything else, such as Yes.
                sql = $@"
INSERT INTO [{storeMainTableName}] (
    {"[StoreNumber]"}
    ,{"[SKU]"}
    ,{"[Dept]"}
    ,{"[Dept2]"}
    ,{"[Class]"}
    ,{"[Class2]"}
    ,{"[ProductGroup]"}
    ,{"[ProductGroup2]"}
    ,{"[Vendor]"}
    --,{"[MemberMargin]"}
    --,{"[PersonalSKU]"}
    --,{"[MemberRetail]"}
    ,{"[AltSKU]"}
    ,{"[Description]"}
    --,{"[Description2]"}
    ,{"[Location]"}
    --,{"[Retail]"}
    --,{"[Level1]"}
    --,{"[Level2]"}
    --,{"[Level3]"}
    --,{"[Level4]"}
    --,{"[Level5]"}
    ,{"[CreateDate]"}
    ,{"[LastUpdate]"}
    ,{"[LastPriceChange]"}
    ,{"[Discontinued]"}
    --,{"[DiscontinuedDate]"}
    ,{"[StoreCost]"}
    ,{"[Cost]"}
    ,{"[Cost2]"}
    ,{"[CurrentPrice]"}
    ,{"[CMargin]"}
    ,{"[FuturePrice]"}
    ,{"[FMargin]"}
    ,{"[Last12]"}
    ,{"[Impact]"}
    ,{"[OnHand]"}
    ,{"[InvChg]"}
    ,{"[sVelocity]"}
    ,{"[VelocityCode]"}
    --,{"[PricingStrategy]"}
    --,{"[DiscoveryC]"}
    --,{"[DiscoveryN]"}
    --,{"[DiscoveryS]"}
    --,{"[DiscoveryU]"}
    ,{"[PrimeVendor]"}
    ,{"[VendorNumber]"}
    ,{"[VendorName]"}
    ,{"[MfgNumber]"}
    --,{"[HDLChg]"}
    --,{"[PrivateLabel]"}
    ,{"[Comp1]"}
    ,{"[Comp2]"}
    ,{"[Comp3]"}
    ,{"[Comp4]"}
    ,{"[Comp5]"}
    --,{"[CompA]"}
    --,{"[DOM]"}
    --,{"[RDOM]"}
    --,{"[PL]"}
    --,{"[PLV]"}
    --,{"[TaxRate]"}
    --,{"[CExTaxRate]"}
    --,{"[FExTaxRate]"}
    ,{"[History0]"}
    ,{"[History1]"}
    ,{"[History2]"}
    ,{"[History3]"}
    ,{"[History4]"}
    ,{"[History5]"}
    ,{"[History6]"}
    ,{"[History7]"}
    ,{"[History8]"}
    ,{"[History9]"}
    ,{"[History10]"}
    ,{"[History11]"}
    ,{"[History12]"}
    --,{"[CompMemo]"}
    --,{"[LastVChange]"}
    --,{"[LastSChange]"}
    --,{"[AVendor]"}
    --,{"[OrderMultiple]"}
    --,{"[OrderMultipleSKU]"}
    --,{"[PSRule]"}
    --,{"[PSRuleHistory]"}
    --,{"[CPSybefenRetailVar]"}
    --,{"[FPSybefenRetailVar]"}
    --,{"[CPFPVar]"}
    --,{"[CPFPDif]"}
    --,{"[CPL1Var]"}
    --,{"[FPL1Var]"}
    --,{"[CPL2Var]"}
    --,{"[FPL2Var]"}
    --,{"[C1CPVar]"}
    --,{"[C1FPVar]"}
    --,{"[C2CPVar]"}
    --,{"[C2FPVar]"}
    --,{"[C3CPVar]"}
    --,{"[C3FPVar]"}
    --,{"[C4CPVar]"}
    --,{"[C4FPVar]"}
    --,{"[C5CPVar]"}
    --,{"[C5FPVar]"}
    --,{"[User1]"}
    --,{"[User2]"}
    --,{"[User3]"}
    --,{"[User4]"}
    --,{"[User5]"}
    --,{"[UserM]"}
    --,{"[UserS]"}
    --,{"[UserO]"}
    --,{"[UserP]"}
    ,{"[ReplacementCost]"}
    ,{"[AverageCost]"}
    --,{"[AverageCostInventoryValue]"}
    --,{"[AverageCostGMROI]"}
    ,{"[ItemWeight]"}
    ,{"[WeightUnit]"}
    --,{"[UserE1]"}
    --,{"[UserE2]"}
    --,{"[UserE3]"}
    --,{"[UserE4]"}
    --,{"[UserE5]"}
    --,{"[Sybefen_MSUChangeDate]"}
    --,{"[Sybefen_MSURetail]"}
    --,{"[Sybefen_MSURetailPrior]"}
    --,{"[Sybefen_SybefenRetailNew]"}
    --,{"[Sybefen_KVISku]"}
    --,{"[Sybefen_KVCSku]"}
    --,{"[Sybefen_Conv]"}
    --,{"[Sybefen_Nbr]"}
    --,{"[Sybefen_Sup]"}
    --,{"[Sybefen_Ult]"}
    --,{"[DRAVEZA_Vision1Cost]"}
    --,{"[DRAVEZA_Classic3Cost]"}
    --,{"[DRAVEZA_PAR1Cost]"}
    --,{"[DRAVEZA_SuggestedRetail]"}
    --,{"[DRAVEZA_SuggClassicMargin]"}
    --,{"[DRAVEZA_SuggVisionMargin]"}
    --,{"[DRAVEZA_SuggPARMargin]"}
    --,{"[DRAVEZA_SubstituteItem]"}
    --,{"[DRAVEZA_SubstituteItem2]"}
    --,{"[DRAVEZA_StatusCode]"}
    --,{"[DRAVEZA_Taxonomy1]"}
    --,{"[DRAVEZA_Taxonomy2]"}
    --,{"[DRAVEZA_Taxonomy3]"}
    --,{"[DRAVEZA_Taxonomy4]"}
    --,{"[DRAVEZA_Taxonomy1Desc]"}
    --,{"[DRAVEZA_Taxonomy2Desc]"}
    --,{"[DRAVEZA_Taxonomy3Desc]"}
    --,{"[DRAVEZA_Taxonomy4Desc]"}
    --,{"[lineitemkeyPH]"}
    --,{"[ExceptionIcon]"}
    --,{"[filekey]"}
    --,{"[tablememberpurchases]"}
    --,{"[costCode]"}
    --,{"[RetailZone]"}
    --,{"[Level1Zone]"}
    --,{"[Level2Zone]"}
    --,{"[Level3Zone]"}
    --,{"[Level4Zone]"}
    --,{"[Level5Zone]"}
    --,{"[VendorOwned]"}
    --,{"[Lock]"}
    --,{"[HasZonePricing]"}
    --,{"[StoreGroup]"}
    ,{"[UPC]"}
    )
SELECT  
    LEFT(StoreNumber, 10) as {"[StoreNumber]"}
    ,LEFT(Item, 25) as {"[SKU]"}
    ,LEFT(DepartmentCode, 50) as {"[Dept]"}
    ,LEFT(Department, 50) as {"[Dept2]"}
    ,{classSrc} as {"[Class]"}
    ,{class2Src} as {"[Class2]"}
    ,{productGroupSrc} as {"[ProductGroup]"}
    ,{productGroup2Src} as {"[ProductGroup2]"}
    ,LEFT(SupNumber, 50) as {"[Vendor]"}
    --,{"[MemberMargin]"}
    --,{"[PersonalSKU]"}
    --,{"[MemberRetail]"}
    ,LEFT(SupPartNumber, 50) as {"[AltSku]"}
    ,LEFT(Description,100) {"[Description]"}
    --,{"[Description2]"}
    ,LEFT(PrimLoc,100) as {"[Location]"}
    --, {"[Retail]"}
    --,{"[Level1]"}
    --,{"[Level2]"}
    --,{"[Level3]"}
    --,{"[Level4]"}
    --,{"[Level5]"}
    ,{"[DateAdd]"} as  {"[CreateDate]"}
    ,LastCostChg as {"[LastUpdate]"}
    ,LastPriceChgDate as  {"[LastPriceChange]"}
    ,CASE 
    WHEN StoreClos IS NULL THEN 0
    WHEN StoreClos IN ('No', 'False', 'N', 'F') THEN 0
    ELSE 1
    END AS {"[Discontinued]"}
    --, {"[DiscontinuedDate]"}
    ,RepCost as {"[StoreCost]"}
    ,RepCost as {"[COST]"}
    ,AvgCost as {"[Cost2]"}
    ,ISNULL(TRY_CONVERT(decimal(18,2), TRY_CONVERT(float, Retail)), 0) as {"[CurrentPrice]"}
    ,0 as {"[CMargin]"}
    ,0 as {"[FuturePrice]"}
    ,0 as {"[FMargin]"}
    ,(
    ISNULL(TRY_CONVERT(decimal(18, 2), H1), 0) +
    ISNULL(TRY_CONVERT(decimal(18, 2), H2), 0) +
    ISNULL(TRY_CONVERT(decimal(18, 2), H3), 0) +
    ISNULL(TRY_CONVERT(decimal(18, 2), H4), 0) +
    ISNULL(TRY_CONVERT(decimal(18, 2), H5), 0) +
    ISNULL(TRY_CONVERT(decimal(18, 2), H6), 0) +
    ISNULL(TRY_CONVERT(decimal(18, 2), H7), 0) +
    ISNULL(TRY_CONVERT(decimal(18, 2), H8), 0) +
    ISNULL(TRY_CONVERT(decimal(18, 2), H9), 0) +
    ISNULL(TRY_CONVERT(decimal(18, 2), H10), 0) +
    ISNULL(TRY_CONVERT(decimal(18, 2), H11), 0) +
    ISNULL(TRY_CONVERT(decimal(18, 2), H12), 0)
    ) AS {"[Last12]"}
    ,0 as {"[Impact]"}
    ,ISNULL(TRY_CONVERT(decimal(18,2), TRY_CONVERT(float, QOH)), 0) as {"[OnHand]"}
    ,0 as {"[InvChg]"}
    ,LEFT(RankUnitsSold,5) as  {"[sVelocity]"}
    ,LEFT(RankDollarsSold,2) as {"[VelocityCode]"}
    --,{"[PricingStrategy]"}
    --,{"[DiscoveryC]"}
    --,{"[DiscoveryN]"}
    --,{"[DiscoveryS]"}
    --,{"[DiscoveryU]"}
    ,LEFT(MfgSupName,50) as {"[PrimeVendor]"}
    ,LEFT(SupNumber,10) as {"[VendorNumber]"}
    ,LEFT(MfgSupName,50) as  {"[VendorName]"}
    ,LEFT(MfgPartNumber,24) as {"[MfgNumber]"}
    --,{"[HDLChg]"}
    --,Labtype  {"[PrivateLabel]"}
    ,ISNULL(TRY_CONVERT(decimal(18,2), TRY_CONVERT(float, AltPrice1)), 0) as {"[Comp1]"}
    ,ISNULL(TRY_CONVERT(decimal(18,2), TRY_CONVERT(float, AltPrice2)), 0) as {"[Comp2]"}
    ,ISNULL(TRY_CONVERT(decimal(18,2), TRY_CONVERT(float, AltPrice3)), 0) as {"[Comp3]"}
    ,ISNULL(TRY_CONVERT(decimal(18,2), TRY_CONVERT(float, MfgCost)), 0) as {"[Comp4]"}
    ,ISNULL(TRY_CONVERT(decimal(18,2), TRY_CONVERT(float, AvgCost)), 0) as {"[Comp5]"}
    --,{"[CompA]"}
    --,{"[DOM]"}
    --,{"[RDOM]"}
    --,{"[PL]"}
    --,{"[PLV]"}
    --,{"[TaxRate]"}
    --,{"[CExTaxRate]"}
    --,{"[FExTaxRate]"}
    ,ISNULL(TRY_CONVERT(decimal(18, 2), H0), 0) AS {"[History0]"}
    ,ISNULL(TRY_CONVERT(decimal(18, 2), H1), 0) AS {"[History1]"}
    ,ISNULL(TRY_CONVERT(decimal(18, 2), H2), 0) AS {"[History2]"}
    ,ISNULL(TRY_CONVERT(decimal(18, 2), H3), 0) AS {"[History3]"}
    ,ISNULL(TRY_CONVERT(decimal(18, 2), H4), 0) AS {"[History4]"}
    ,ISNULL(TRY_CONVERT(decimal(18, 2), H5), 0) AS {"[History5]"}
    ,ISNULL(TRY_CONVERT(decimal(18, 2), H6), 0) AS {"[History6]"}
    ,ISNULL(TRY_CONVERT(decimal(18, 2), H7), 0) AS {"[History7]"}
    ,ISNULL(TRY_CONVERT(decimal(18, 2), H8), 0) AS {"[History8]"}
    ,ISNULL(TRY_CONVERT(decimal(18, 2), H9), 0) AS {"[History9]"}
    ,ISNULL(TRY_CONVERT(decimal(18, 2), H10), 0) AS {"[History10]"}
    ,ISNULL(TRY_CONVERT(decimal(18, 2), H11), 0) AS {"[History11]"}
    ,ISNULL(TRY_CONVERT(decimal(18, 2), H12), 0) AS {"[History12]"}
    --,{"[CompMemo]"}
    --   ,{"[LastVChange]"}
    --   ,{"[LastSChange]"}
    --   ,{"[AVendor]"}
    --   ,{"[OrderMultiple]"}
    --   ,{"[OrderMultipleSKU]"}
    --   ,{"[PSRule]"}
    --   ,{"[PSRuleHistory]"}
    --   ,{"[CPSybefenRetailVar]"}
    --   ,{"[FPSybefenRetailVar]"}
    --   ,{"[CPFPVar]"}
    --   ,{"[CPFPDif]"}
    --   ,{"[CPL1Var]"}
    --   ,{"[FPL1Var]"}
    --   ,{"[CPL2Var]"}
    --   ,{"[FPL2Var]"}
    --   ,{"[C1CPVar]"}
    --   ,{"[C1FPVar]"}
    --   ,{"[C2CPVar]"}
    --   ,{"[C2FPVar]"}
    --   ,{"[C3CPVar]"}
    --   ,{"[C3FPVar]"}
    --   ,{"[C4CPVar]"}
    --   ,{"[C4FPVar]"}
    --   ,{"[C5CPVar]"}
    --   ,{"[C5FPVar]"}
    --   ,{"[User1]"}
    --   ,{"[User2]"}
    --   ,{"[User3]"}
    --   ,{"[User4]"}
    --   ,{"[User5]"}
    --   ,{"[UserM]"}
    --   ,{"[UserS]"}
    --   ,{"[UserO]"}
    --   ,{"[UserP]"}
    ,RepCost as {"[ReplacementCost]"}
    ,ISNULL(TRY_CONVERT(decimal(18,2), TRY_CONVERT(float, AvgCost)), 0) as {"[AverageCost]"}
    --,{"[AverageCostInventoryValue]"}
    --,{"[AverageCostGMROI]"}
    ,ISNULL(TRY_CONVERT(decimal(18,2), TRY_CONVERT(float, Wgt)), 0) as {"[ItemWeight]"}
    ,LEFT(WgtUnit,5) as {"[WeightUnit]"}
    --,{"[UserE1]"}
    --,{"[UserE2]"}
    --,{"[UserE3]"}
    --,{"[UserE4]"}
    --,{"[UserE5]"}
    --,{"[Sybefen_MSUChangeDate]"}
    --,{"[Sybefen_MSURetail]"}
    --,{"[Sybefen_MSURetailPrior]"}
    --,{"[Sybefen_SybefenRetailNew]"}
    --,{"[Sybefen_KVISku]"}
    --,{"[Sybefen_KVCSku]"}
    --,{"[Sybefen_Conv]"}
    --,{"[Sybefen_Nbr]"}
    --,{"[Sybefen_Sup]"}
    --,{"[Sybefen_Ult]"}
    --,{"[DRAVEZA_Vision1Cost]"}
    --,{"[DRAVEZA_Classic3Cost]"}
    --,{"[DRAVEZA_PAR1Cost]"}
    --,{"[DRAVEZA_SuggestedRetail]"}
    --,{"[DRAVEZA_SuggClassicMargin]"}
    --,{"[DRAVEZA_SuggVisionMargin]"}
    --,{"[DRAVEZA_SuggPARMargin]"}
    --,{"[DRAVEZA_SubstituteItem]"}
    --,{"[DRAVEZA_SubstituteItem2]"}
    --,{"[DRAVEZA_StatusCode]"}
    --,{"[DRAVEZA_Taxonomy1]"}
    --,{"[DRAVEZA_Taxonomy2]"}
    --,{"[DRAVEZA_Taxonomy3]"}
    --,{"[DRAVEZA_Taxonomy4]"}
    --,{"[DRAVEZA_Taxonomy1Desc]"}
    --,{"[DRAVEZA_Taxonomy2Desc]"}
    --,{"[DRAVEZA_Taxonomy3Desc]"}
    --,{"[DRAVEZA_Taxonomy4Desc]"}
    --,{"[lineitemkeyPH]"}
    --,{"[ExceptionIcon]"}
    --,{"[filekey]"}
    --,{"[tablememberpurchases]"}
    --,{"[costCode]"}
    --,{"[RetailZone]"}
    --,{"[Level1Zone]"}
    --,{"[Level2Zone]"}
    --,{"[Level3Zone]"}
    --,{"[Level4Zone]"}
    --,{"[Level5Zone]"}
    --,{"[VendorOwned]"}
    --,{"[Lock]"}
    --,{"[HasZonePricing]"}
    --,{"[StoreGroup]"}
    ,LEFT(UPC,25) as {"[UPC]"}
FROM [{PropelloTableName}]
WHERE StoreNumber = @StoreNumber";
            }
            else
            {
                // This non-Sybefen variant mirrors the Sybefen statement. It differs in two places:
                // Location is cut to 50 characters instead of 100, and VendorName comes from
                // SupName rather than MfgSupName.
                sql = $@"
INSERT INTO [{storeMainTableName}] (
    {"[StoreNumber]"}
    ,{"[SKU]"}
    ,{"[Dept]"}
    ,{"[Dept2]"}
    ,{"[Class]"}
    ,{"[Class2]"}
    ,{"[ProductGroup]"}
    ,{"[ProductGroup2]"}
    ,{"[Vendor]"}
    --,{"[MemberMargin]"}
    --,{"[PersonalSKU]"}
    --,{"[MemberRetail]"}
    ,{"[AltSKU]"}
    ,{"[Description]"}
    --,{"[Description2]"}
    ,{"[Location]"}
    --,{"[Retail]"}
    --,{"[Level1]"}
    --,{"[Level2]"}
    --,{"[Level3]"}
    --,{"[Level4]"}
    --,{"[Level5]"}
    ,{"[CreateDate]"}
    ,{"[LastUpdate]"}
    ,{"[LastPriceChange]"}
    ,{"[Discontinued]"}
    --,{"[DiscontinuedDate]"}
    ,{"[StoreCost]"}
    ,{"[Cost]"}
    ,{"[Cost2]"}
    ,{"[CurrentPrice]"}
    ,{"[CMargin]"}
    ,{"[FuturePrice]"}
    ,{"[FMargin]"}
    ,{"[Last12]"}
    ,{"[Impact]"}
    ,{"[OnHand]"}
    ,{"[InvChg]"}
    ,{"[sVelocity]"}
    ,{"[VelocityCode]"}
    --,{"[PricingStrategy]"}
    --,{"[DiscoveryC]"}
    --,{"[DiscoveryN]"}
    --,{"[DiscoveryS]"}
    --,{"[DiscoveryU]"}
    ,{"[PrimeVendor]"}
    ,{"[VendorNumber]"}
    ,{"[VendorName]"}
    ,{"[MfgNumber]"}
    --,{"[HDLChg]"}
    --,{"[PrivateLabel]"}
    ,{"[Comp1]"}
    ,{"[Comp2]"}
    ,{"[Comp3]"}
    ,{"[Comp4]"}
    ,{"[Comp5]"}
    --,{"[CompA]"}
    --,{"[DOM]"}
    --,{"[RDOM]"}
    --,{"[PL]"}
    --,{"[PLV]"}
    --,{"[TaxRate]"}
    --,{"[CExTaxRate]"}
    --,{"[FExTaxRate]"}
    ,{"[History0]"}
    ,{"[History1]"}
    ,{"[History2]"}
    ,{"[History3]"}
    ,{"[History4]"}
    ,{"[History5]"}
    ,{"[History6]"}
    ,{"[History7]"}
    ,{"[History8]"}
    ,{"[History9]"}
    ,{"[History10]"}
    ,{"[History11]"}
    ,{"[History12]"}
    --,{"[CompMemo]"}
    --,{"[LastVChange]"}
    --,{"[LastSChange]"}
    --,{"[AVendor]"}
    --,{"[OrderMultiple]"}
    --,{"[OrderMultipleSKU]"}
    --,{"[PSRule]"}
    --,{"[PSRuleHistory]"}
    --,{"[CPSybefenRetailVar]"}
    --,{"[FPSybefenRetailVar]"}
    --,{"[CPFPVar]"}
    --,{"[CPFPDif]"}
    --,{"[CPL1Var]"}
    --,{"[FPL1Var]"}
    --,{"[CPL2Var]"}
    --,{"[FPL2Var]"}
    --,{"[C1CPVar]"}
    --,{"[C1FPVar]"}
    --,{"[C2CPVar]"}
    --,{"[C2FPVar]"}
    --,{"[C3CPVar]"}
    --,{"[C3FPVar]"}
    --,{"[C4CPVar]"}
    --,{"[C4FPVar]"}
    --,{"[C5CPVar]"}
    --,{"[C5FPVar]"}
    --,{"[User1]"}
    --,{"[User2]"}
    --,{"[User3]"}
    --,{"[User4]"}
    --,{"[User5]"}
    --,{"[UserM]"}
    --,{"[UserS]"}
    --,{"[UserO]"}
    --,{"[UserP]"}
    ,{"[ReplacementCost]"}
    ,{"[AverageCost]"}
    --,{"[AverageCostInventoryValue]"}
    --,{"[AverageCostGMROI]"}
    ,{"[ItemWeight]"}
    ,{"[WeightUnit]"}
    --,{"[UserE1]"}
    --,{"[UserE2]"}
    --,{"[UserE3]"}
    --,{"[UserE4]"}
    --,{"[UserE5]"}
    --,{"[Sybefen_MSUChangeDate]"}
    --,{"[Sybefen_MSURetail]"}
    --,{"[Sybefen_MSURetailPrior]"}
    --,{"[Sybefen_SybefenRetailNew]"}
    --,{"[Sybefen_KVISku]"}
    --,{"[Sybefen_KVCSku]"}
    --,{"[Sybefen_Conv]"}
    --,{"[Sybefen_Nbr]"}
    --,{"[Sybefen_Sup]"}
    --,{"[Sybefen_Ult]"}
    --,{"[DRAVEZA_Vision1Cost]"}
    --,{"[DRAVEZA_Classic3Cost]"}
    --,{"[DRAVEZA_PAR1Cost]"}
    --,{"[DRAVEZA_SuggestedRetail]"}
    --,{"[DRAVEZA_SuggClassicMargin]"}
    --,{"[DRAVEZA_SuggVisionMargin]"}
    --,{"[DRAVEZA_SuggPARMargin]"}
    --,{"[DRAVEZA_SubstituteItem]"}
    --,{"[DRAVEZA_SubstituteItem2]"}
    --,{"[DRAVEZA_StatusCode]"}
    --,{"[DRAVEZA_Taxonomy1]"}
    --,{"[DRAVEZA_Taxonomy2]"}
    --,{"[DRAVEZA_Taxonomy3]"}
    --,{"[DRAVEZA_Taxonomy4]"}
    --,{"[DRAVEZA_Taxonomy1Desc]"}
    --,{"[DRAVEZA_Taxonomy2Desc]"}
    --,{"[DRAVEZA_Taxonomy3Desc]"}
    --,{"[DRAVEZA_Taxonomy4Desc]"}
    --,{"[lineitemkeyPH]"}
    --,{"[ExceptionIcon]"}
    --,{"[filekey]"}
    --,{"[tablememberpurchases]"}
    --,{"[costCode]"}
    --,{"[RetailZone]"}
    --,{"[Level1Zone]"}
    --,{"[Level2Zone]"}
    --,{"[Level3Zone]"}
    --,{"[Level4Zone]"}
    --,{"[Level5Zone]"}
    --,{"[VendorOwned]"}
    --,{"[Lock]"}
    --,{"[HasZonePricing]"}
    --,{"[StoreGroup]"}
    ,{"[UPC]"}
    )
SELECT  
    LEFT(StoreNumber, 10) as {"[StoreNumber]"}
    ,LEFT(Item, 25) as {"[SKU]"}
    ,LEFT(DepartmentCode, 50) as {"[Dept]"}
    ,LEFT(Department, 50) as {"[Dept2]"}
    ,{classSrc} as {"[Class]"}
    ,{class2Src} as {"[Class2]"}
    ,{productGroupSrc} as {"[ProductGroup]"}
    ,{productGroup2Src} as {"[ProductGroup2]"}
    ,LEFT(SupNumber, 50) as {"[Vendor]"}
    --,{"[MemberMargin]"}
    --,{"[PersonalSKU]"}
    --,{"[MemberRetail]"}
    ,LEFT(SupPartNumber, 50) as {"[AltSku]"}
    ,LEFT(Description, 100) as {"[Description]"}
    --,{"[Description2]"}
    ,LEFT(PrimLoc, 50) as {"[Location]"}
    --, {"[Retail]"}
    --,{"[Level1]"}
    --,{"[Level2]"}
    --,{"[Level3]"}
    --,{"[Level4]"}
    --,{"[Level5]"}
    ,{"[DateAdd]"} as  {"[CreateDate]"}
    ,LastCostChg as {"[LastUpdate]"}
    ,LastPriceChgDate as  {"[LastPriceChange]"}
    ,CASE 
    WHEN StoreClos IS NULL THEN 0
    WHEN StoreClos IN ('No', 'False', 'N', 'F') THEN 0
    ELSE 1
    END AS {"[Discontinued]"}
    --, {"[DiscontinuedDate]"}
    ,RepCost as {"[StoreCost]"}
    ,RepCost as {"[COST]"}
    ,AvgCost as {"[Cost2]"}
    ,ISNULL(TRY_CONVERT(decimal(18,2), TRY_CONVERT(float, Retail)), 0) as {"[CurrentPrice]"}
    ,0 as {"[CMargin]"}
    ,0 as {"[FuturePrice]"}
    ,0 as {"[FMargin]"}
    ,(
    ISNULL(TRY_CONVERT(decimal(18, 2), H1), 0) +
    ISNULL(TRY_CONVERT(decimal(18, 2), H2), 0) +
    ISNULL(TRY_CONVERT(decimal(18, 2), H3), 0) +
    ISNULL(TRY_CONVERT(decimal(18, 2), H4), 0) +
    ISNULL(TRY_CONVERT(decimal(18, 2), H5), 0) +
    ISNULL(TRY_CONVERT(decimal(18, 2), H6), 0) +
    ISNULL(TRY_CONVERT(decimal(18, 2), H7), 0) +
    ISNULL(TRY_CONVERT(decimal(18, 2), H8), 0) +
    ISNULL(TRY_CONVERT(decimal(18, 2), H9), 0) +
    ISNULL(TRY_CONVERT(decimal(18, 2), H10), 0) +
    ISNULL(TRY_CONVERT(decimal(18, 2), H11), 0) +
    ISNULL(TRY_CONVERT(decimal(18, 2), H12), 0)
    ) AS {"[Last12]"}
    ,0 as {"[Impact]"}
    ,ISNULL(TRY_CONVERT(decimal(18,2), TRY_CONVERT(float, QOH)), 0) as {"[OnHand]"}
    ,0 as {"[InvChg]"}
    ,LEFT(RankUnitsSold, 5) as  {"[sVelocity]"}
    ,LEFT(RankDollarsSold, 2) as {"[VelocityCode]"}
    --,{"[PricingStrategy]"}
    --,{"[DiscoveryC]"}
    --,{"[DiscoveryN]"}
    --,{"[DiscoveryS]"}
    --,{"[DiscoveryU]"}
    ,LEFT(MfgSupName, 50) as {"[PrimeVendor]"}
    ,LEFT(SupNumber, 10) as {"[VendorNumber]"}
    ,LEFT(SupName, 50) as  {"[VendorName]"}
    ,LEFT(MfgPartNumber, 24) as {"[MfgNumber]"}
    --,{"[HDLChg]"}
    --,Labtype  {"[PrivateLabel]"}
    ,ISNULL(TRY_CONVERT(decimal(18,2), TRY_CONVERT(float, AltPrice1)), 0) as {"[Comp1]"}
    ,ISNULL(TRY_CONVERT(decimal(18,2), TRY_CONVERT(float, AltPrice2)), 0) as {"[Comp2]"}
    ,ISNULL(TRY_CONVERT(decimal(18,2), TRY_CONVERT(float, AltPrice3)), 0) as {"[Comp3]"}
    ,ISNULL(TRY_CONVERT(decimal(18,2), TRY_CONVERT(float, MfgCost)), 0) as {"[Comp4]"}
    ,ISNULL(TRY_CONVERT(decimal(18,2), TRY_CONVERT(float, AvgCost)), 0) as {"[Comp5]"}
    --,{"[CompA]"}
    --,{"[DOM]"}
    --,{"[RDOM]"}
    --,{"[PL]"}
    --,{"[PLV]"}
    --,{"[TaxRate]"}
    --,{"[CExTaxRate]"}
    --,{"[FExTaxRate]"}
    ,ISNULL(TRY_CONVERT(decimal(18, 2), H0), 0) AS {"[History0]"}
    ,ISNULL(TRY_CONVERT(decimal(18, 2), H1), 0) AS {"[History1]"}
    ,ISNULL(TRY_CONVERT(decimal(18, 2), H2), 0) AS {"[History2]"}
    ,ISNULL(TRY_CONVERT(decimal(18, 2), H3), 0) AS {"[History3]"}
    ,ISNULL(TRY_CONVERT(decimal(18, 2), H4), 0) AS {"[History4]"}
    ,ISNULL(TRY_CONVERT(decimal(18, 2), H5), 0) AS {"[History5]"}
    ,ISNULL(TRY_CONVERT(decimal(18, 2), H6), 0) AS {"[History6]"}
    ,ISNULL(TRY_CONVERT(decimal(18, 2), H7), 0) AS {"[History7]"}
    ,ISNULL(TRY_CONVERT(decimal(18, 2), H8), 0) AS {"[History8]"}
    ,ISNULL(TRY_CONVERT(decimal(18, 2), H9), 0) AS {"[History9]"}
    ,ISNULL(TRY_CONVERT(decimal(18, 2), H10), 0) AS {"[History10]"}
    ,ISNULL(TRY_CONVERT(decimal(18, 2), H11), 0) AS {"[History11]"}
    ,ISNULL(TRY_CONVERT(decimal(18, 2), H12), 0) AS {"[History12]"}
    --,{"[CompMemo]"}
    --   ,{"[LastVChange]"}
    --   ,{"[LastSChange]"}
    --   ,{"[AVendor]"}
    --   ,{"[OrderMultiple]"}
    --   ,{"[OrderMultipleSKU]"}
    --   ,{"[PSRule]"}
    --   ,{"[PSRuleHistory]"}
    --   ,{"[CPSybefenRetailVar]"}
    --   ,{"[FPSybefenRetailVar]"}
    --   ,{"[CPFPVar]"}
    --   ,{"[CPFPDif]"}
    --   ,{"[CPL1Var]"}
    --   ,{"[FPL1Var]"}
    --   ,{"[CPL2Var]"}
    --   ,{"[FPL2Var]"}
    --   ,{"[C1CPVar]"}
    --   ,{"[C1FPVar]"}
    --   ,{"[C2CPVar]"}
    --   ,{"[C2FPVar]"}
    --   ,{"[C3CPVar]"}
    --   ,{"[C3FPVar]"}
    --   ,{"[C4CPVar]"}
    --   ,{"[C4FPVar]"}
    --   ,{"[C5CPVar]"}
    --   ,{"[C5FPVar]"}
    --   ,{"[User1]"}
    --   ,{"[User2]"}
    --   ,{"[User3]"}
    --   ,{"[User4]"}
    --   ,{"[User5]"}
    --   ,{"[UserM]"}
    --   ,{"[UserS]"}
    --   ,{"[UserO]"}
    --   ,{"[UserP]"}
    ,RepCost as {"[ReplacementCost]"}
    ,ISNULL(TRY_CONVERT(decimal(18,2), TRY_CONVERT(float, AvgCost)), 0) as {"[AverageCost]"}
    --,{"[AverageCostInventoryValue]"}
    --,{"[AverageCostGMROI]"}
    ,ISNULL(TRY_CONVERT(decimal(18,2), TRY_CONVERT(float, Wgt)), 0) as {"[ItemWeight]"}
    ,LEFT(WgtUnit,5) as {"[WeightUnit]"}
    --,{"[UserE1]"}
    --,{"[UserE2]"}
    --,{"[UserE3]"}
    --,{"[UserE4]"}
    --,{"[UserE5]"}
    --,{"[Sybefen_MSUChangeDate]"}
    --,{"[Sybefen_MSURetail]"}
    --,{"[Sybefen_MSURetailPrior]"}
    --,{"[Sybefen_SybefenRetailNew]"}
    --,{"[Sybefen_KVISku]"}
    --,{"[Sybefen_KVCSku]"}
    --,{"[Sybefen_Conv]"}
    --,{"[Sybefen_Nbr]"}
    --,{"[Sybefen_Sup]"}
    --,{"[Sybefen_Ult]"}
    --,{"[DRAVEZA_Vision1Cost]"}
    --,{"[DRAVEZA_Classic3Cost]"}
    --,{"[DRAVEZA_PAR1Cost]"}
    --,{"[DRAVEZA_SuggestedRetail]"}
    --,{"[DRAVEZA_SuggClassicMargin]"}
    --,{"[DRAVEZA_SuggVisionMargin]"}
    --,{"[DRAVEZA_SuggPARMargin]"}
    --,{"[DRAVEZA_SubstituteItem]"}
    --,{"[DRAVEZA_SubstituteItem2]"}
    --,{"[DRAVEZA_StatusCode]"}
    --,{"[DRAVEZA_Taxonomy1]"}
    --,{"[DRAVEZA_Taxonomy2]"}
    --,{"[DRAVEZA_Taxonomy3]"}
    --,{"[DRAVEZA_Taxonomy4]"}
    --,{"[DRAVEZA_Taxonomy1Desc]"}
    --,{"[DRAVEZA_Taxonomy2Desc]"}
    --,{"[DRAVEZA_Taxonomy3Desc]"}
    --,{"[DRAVEZA_Taxonomy4Desc]"}
    --,{"[lineitemkeyPH]"}
    --,{"[ExceptionIcon]"}
    --,{"[filekey]"}
    --,{"[tablememberpurchases]"}
    --,{"[costCode]"}
    --,{"[RetailZone]"}
    --,{"[Level1Zone]"}
    --,{"[Level2Zone]"}
    --,{"[Level3Zone]"}
    --,{"[Level4Zone]"}
    --,{"[Level5Zone]"}
    --,{"[VendorOwned]"}
    --,{"[Lock]"}
    --,{"[HasZonePricing]"}
    --,{"[StoreGroup]"}
    , LEFT(UPC, 25) as {"[UPC]"}
FROM [{PropelloTableName}]
WHERE StoreNumber = @StoreNumber";
            }
            // The returned text reads only staging rows whose StoreNumber equals the parameter, so
            // rows for other stores in the same staging table stay out of this insert.
            return sql;
        }

        /// <summary>
        /// Decides whether a workbook looks like a Propello export by reading only its header row
        /// and counting how many expected titles it contains; it also returns the file's headers,
        /// with month titles renamed to H0, H1 and so on.
        /// </summary>
        private async Task<PropelloSpreadsheetInfo> IsPropelloExcelFormatAsync(string fileName,
            Action<string> setSplashScreenState)
        {
            // Created before the try, so a failure anywhere still yields an object whose
            // IsPropelloExcelFormat is false.
            var results = new PropelloSpreadsheetInfo(fileName);
            try
            {
                setSplashScreenState($"Inspecting file {Path.GetFileName(fileName)} for Propello format...");
                // The first Fill loads with the data source's default settings; the source options
                // are assigned afterwards and a second fill is made with them.
                using var excelDataSource = new ExcelDataSource();
                excelDataSource.FileName = fileName;
                excelDataSource.Fill();

                // Limits the read to the first worksheet and the range A1:ZZ1, which covers
                // columns A through ZZ (26 + 26 × 26 = 702 columns) of row 1, so only header
                // titles are read however many data rows follow.
                excelDataSource.SourceOptions =
                    new ExcelSourceOptions(new ExcelWorksheetSettings(0, "A1:ZZ1"))
                    {
                        SkipEmptyRows = false,
                        UseFirstRowAsHeader = true
                    };

                setSplashScreenState("Validating Propello file format...");

                // Reloads with the header-only options, which the schema request below reads back
                // from SourceOptions.
                await excelDataSource.FillAsync();

                // Asks the data source's schema provider for the columns as Xlsx; empty titles are
                // dropped, so a blank header cell leaves no entry and every later title moves one
                // position left in Headers.
                List<FieldInfo> fi = ((IExcelSchemaProvider)excelDataSource.GetService(typeof(IExcelSchemaProvider)))!
                    .GetSchema(excelDataSource.FileName, null, ExcelDocumentFormat.Xlsx,
                        excelDataSource.SourceOptions, CancellationToken.None)
                    .Where(x => !string.IsNullOrEmpty(x.Name)).ToList();
                // Counts month headers in the order they appear, so the first date-like title
                // becomes H0, the next H1, and so on.
                var shiftCounter = 0;
                CultureInfo provider = new("en-US");
                // With MMM-yy under en-US a title such as Jan-24 parses and is renamed, while
                // titles such as Jan 2024 or 01-24 do not parse and are kept as written.
                string[] formats = { "MMM-yy" };
                foreach (FieldInfo fieldInfo in fi)
                {
                    if (DateTime.TryParseExact(fieldInfo.Name, formats, provider, DateTimeStyles.None, out _))
                    {
                        var newColumnName = $"H{shiftCounter}";
                        results.Headers.Add(newColumnName);
                        shiftCounter++;
                    }
                    else
                    {
                        results.Headers.Add(fieldInfo.Name);
                    }
                }

                List<string> nonShiftedHeaders = [];
                // The expected list is parsed on every call from the JSON text of
                // PropelloHeaderJson.
                nonShiftedHeaders = (JsonConvert.DeserializeObject<List<string>>(PropelloHeaderJson) ?? []).ToList();
                // Declared outside the inner try, so the count survives a failure while the report
                // is being written.
                var matchingHeaders = 0;
                // This inner try guards the report; if creating the folder fails before the loop,
                // the count stays at 0 and the file is rejected, whereas a failure while writing
                // after the loop keeps the full count.
                try
                {
                    var systemName = new PointOfSaleSystem(PointOfSaleSystemTypeEnum.Propello).PointOfSaleSystemTypeName;
                    // The report goes to a folder named after the Propello point-of-sale system
                    // under the application log path, and the folder is created if it is missing.
                    var logFolder = Path.Combine(PathHelper.GetCommonApplicationDataLorraBexApplicationLogPath(LorraBexApplicationType.AlveTro), systemName);
                    Directory.CreateDirectory(logFolder);
                    var logFile = Path.Combine(logFolder, "PropelloImportColumns.txt");
                    // A copy of the headers, so matched titles can be removed without changing
                    // results.Headers, which callers still need in full.
                    var header = results.Headers.ToList();
                    StringBuilder builder = new();
                    // Each report line pads both titles to 25 characters with a tab between them,
                    // giving an expected-versus-found table.
                    builder.AppendLine($"{"STANDARD".PadLeft(25, ' ')}\t{"IMPORT".PadLeft(25, ' ')}");
                    foreach (string nonShiftedHeader in nonShiftedHeaders)
                    {
                        var upperSTandardColumn = nonShiftedHeader.ToUpper();
                        // The comparison ignores case, so QOH in the list matches qoh in the file;
                        // the first equal title is taken.
                        string? found = header.FirstOrDefault(x => x.Equals(upperSTandardColumn, StringComparison.CurrentCultureIgnoreCase));
                        if (found == null)
                        {
                            builder.AppendLine($"{nonShiftedHeader.PadLeft(25, ' ')}\t{"UNMATCHED".PadLeft(25, ' ')}");
                        }
                        else
                        {
                            builder.AppendLine($"{nonShiftedHeader.PadLeft(25, ' ')}\t{found.PadLeft(25, ' ')}");
                            // Removing the match lets each file column satisfy only one expected
                            // title, and what remains afterwards is exactly the file columns with
                            // no expected counterpart.
                            header.Remove(found);
                            matchingHeaders++;
                        }
                    }
                    // Lists the file's leftover columns in a second table, with UNMATCHED on the
                    // expected side.
                    if (header?.Count > 0)
                    {
                        builder.AppendLine("\nColumn in IMPORT not in STANDARD Column List");
                        builder.AppendLine($"{"STANDARD".PadLeft(25, ' ')}\t{"IMPORT".PadLeft(25, ' ')}");
                        foreach (var item in header)
                        {
                            builder.AppendLine($"{"UNMATCHED".PadLeft(25, ' ')}\t{item.PadLeft(25, ' ')}");
                        }
                    }
                    // Any earlier report is deleted first, so the file always shows the latest
                    // inspection.
                    logFile.TryDelete();
                    File.WriteAllText(logFile, builder.ToString());
                }
                catch (Exception ex)
                {
                    // Report failures are only logged as warnings; the format decision below still
                    // runs with whatever count was reached.
                    logger.LogWarning("Error checking Propello format: " + ex.Message);
                }

                // A file passes only with more than 190 matching titles, so 191 matches accept it
                // and 190 reject it.
                results.IsPropelloExcelFormat = matchingHeaders > 190;
            }
            catch (Exception ex)
            {
                // Any failure to open or read the workbook is treated as not Propello instead of
                // being thrown.
                logger.LogWarning("Error checking Propello format: " + ex.Message);
                results.IsPropelloExcelFormat = false;
            }
            return results;
        }

        /// <summary>
        /// Public entry for loading a workbook; it always takes the streaming engine, and the
        /// result carries any failure in Exception instead of throwing.
        /// </summary>
        public async Task<PropelloImportDataResult> LoadPropelloExcel(string fileName,
            Action<string> setSplashScreenState, Action<SetSplashScreenProgressEventArgs> setSplashScreenProgress)
        {
            return await LoadExcelNewEngine(fileName, setSplashScreenState, setSplashScreenProgress);
        }

        /// <summary>
        /// Imports a Propello workbook via the CSV-streaming pipeline
        /// (<see cref="IFileImportService"/>), then runs <see cref="MakeStoreRecordsAsync"/>.
        /// Replaces the DevExpress ExcelDataSource → DataTable → SqlBulkCopy path.
        /// </summary>
        private async Task<PropelloImportDataResult> LoadExcelNewEngine(string fileName,
            Action<string> setSplashScreenState, Action<SetSplashScreenProgressEventArgs> setSplashScreenProgress)
        {
            // RowsInFile is copied even when the import fails, so callers can still show how much
            // was read.
            var results = new PropelloImportDataResult(fileName);
            try
            {
                // The definition depends on SkuVendorType, the same setting that selects the
                // header list, so both follow the same vendor.
                FileImportDefinition definition =
                    PropelloDefinitions.GetDefinition(applicationSettingsService.SkuVendorType());

                FileImportResult importResult = await fileImportService.ImportFileAsync(
                    definition, fileName, setSplashScreenState, setSplashScreenProgress);

                results.RowsInFile = importResult.RowsInFile;

                // Store is rebuilt only after a successful import; a failed import leaves Store as
                // it was.
                if (importResult.Success)
                {
                    results.RecordsImported = importResult.RecordsImported;

                    // Build and populate the Store table from the imported PropelloImport rows.
                    await MakeStoreRecordsAsync(setSplashScreenState, setSplashScreenProgress);
                }
                else
                {
                    // Supplies a generic exception when the import service reports failure without
                    // one, so a failed result never has a null Exception.
                    results.Exception = importResult.Exception
                        ?? new InvalidOperationException("Import failed with unknown error.");
                }
            }
            catch (Exception ex)
            {
                // Also catches a failure in MakeStoreRecordsAsync; RecordsImported is then already
                // set while Exception reports the Store rebuild problem.
                results.Exception = ex;
            }

            return results;
        }

        /// <summary>
        /// The original DevExpress ExcelDataSource → DataTable → SqlBulkCopy Propello
        /// import, kept for reference. Memory-heavy; not called by the import.
        /// </summary>
        private async Task<PropelloImportDataResult> LoadExcelLegacy(string fileName,
            Action<string> setSplashScreenState, Action<SetSplashScreenProgressEventArgs> setSplashScreenProgress)
        {
            // FileShare.ReadWrite lets the file be read while another program still holds it open
            // for writing.
            await using FileStream fileStream = new(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            try
            {
                // Progress<int> raises this callback on the synchronization context captured at
                // creation, mirroring each load percentage to both the bar and the status text.
                var progress = new Progress<int>(p =>
                {
                    setSplashScreenProgress(new SetSplashScreenProgressEventArgs(p, 100));
                    setSplashScreenState($"Loading file [{p}%]...");
                });

                return await LoadExcelFromStream(fileStream, fileName, setSplashScreenState, setSplashScreenProgress, progress);
            }
            finally
            {
                await fileStream.DisposeAsync();
            }
        }

        /// <summary>
        /// Validates the header row, recreates PropelloImport from the first worksheet, uploads it
        /// in batches and then rebuilds Store.
        /// </summary>
        private async Task<PropelloImportDataResult> LoadExcelFromStream(Stream fileStream, string fileName,
            Action<string> setSplashScreenState, Action<SetSplashScreenProgressEventArgs> setSplashScreenProgress,
            IProgress<int> progress)
        {
            var results = new PropelloImportDataResult(fileName);
            try
            {
                // Validation opens the file by name rather than reading the stream, so the file on
                // disk and the stream must hold the same workbook.
                PropelloSpreadsheetInfo propello = await IsPropelloExcelFormatAsync(fileName, setSplashScreenState);
                if (propello.IsPropelloExcelFormat)
                {
                    // The staging table is dropped before the workbook loads, so PropelloImport is
                    // absent from here until the create below succeeds.
                    await using (SqlConnection? conn = new(connectionStringProvider.ActiveConnectionString))
                    {
                        await conn.OpenAsync();
                        //drop table if it exists
                        await conn.ExecuteAsync(MeltaNex.DropTableIfExistsSQL(PropelloTableName));
                        logger.LogInformation("Dropped TABLE PropelloImport");
                    }

                    setSplashScreenState("Loading Propello file\t" + Path.GetFileName(fileName) + "...");
                    using Workbook? excel = new();
                    // Rewinding makes the workbook load from the first byte whatever position the
                    // stream had when it was passed in.
                    fileStream.Position = 0; // reset the stream to start.
                    await excel.LoadDocumentAsync(fileStream, progress);
                    // Only the first worksheet is used, the same sheet the header check read.
                    Worksheet? worksheet = excel.Worksheets.First();
                    CellRange? usedRange = worksheet.GetUsedRange();
                    // Column types are inferred from the used range with row 1 as header, so the
                    // DataTable columns follow the worksheet's used columns from left to right.
                    DataTable? dataTable =
                        worksheet.CreateDataTable(usedRange, true); // firstRowAsHeader set to true
                    DataTableExporter? dataTableExporter =
                        worksheet.CreateDataTableExporter(usedRange, dataTable,
                            true); // firstRowAsHeader set to true
                    // Empty cells are converted, fully blank rows are not exported, and error
                    // values are not skipped, so they reach the conversion-error handler below.
                    dataTableExporter.Options.ConvertEmptyCells = true;
                    dataTableExporter.Options.SkipEmptyRows = true;
                    dataTableExporter.Options.DefaultCellValueToColumnTypeConverter.SkipErrorValues = false;
                    // Conversion errors are only printed to the console; the export carries on and
                    // the cell is not reported to the user.
                    dataTableExporter.CellValueConversionError +=
                        delegate (object? sender, CellValueConversionErrorEventArgs e)
                        {
                            Console.WriteLine(e.CellValue);
                        };

                    dataTableExporter.Export();
                    // Renamed to the staging table name before the create statement is generated
                    // from this DataTable.
                    dataTable.TableName = PropelloTableName;
                    //ensure column names have no spaces
                    for (var i = 0; i < dataTable.Columns.Count; i++)
                    {
                        // Names come from propello.Headers by position, so column i here must be
                        // the same column as entry i in that list. Characters unsuited to SQL
                        // names are dropped or spelled out: Store # becomes StoreNumber, Rank $
                        // Sold becomes RankDollarsSold, Des GP % becomes DesGPPercent and POS
                        // No-charge SKU? becomes POSNochargeSKU; names such as StoreNumber,
                        // SupNumber and RankDollarsSold are what the main-table SQL reads.
                        var newColumnName = propello.Headers[i].Replace(" ", string.Empty)
                            .Replace("-", string.Empty)
                            .Replace("?", string.Empty)
                            .Replace("#", "Number")
                            .Replace("%", "Percent")
                            .Replace("$", "Dollars");
                        dataTable.Columns[i].ColumnName = newColumnName;
                    }

                    // The CREATE TABLE text is built after renaming, so the staging columns carry
                    // the cleaned names.
                    var createTable = AlveTro.Helper.DataTableSQLHelper.GenerateCreateTableSql(dataTable);
                    results.RowsInFile = dataTable.Rows.Count;
                    await using (SqlConnection? conn = new(connectionStringProvider.ActiveConnectionString))
                    {
                        await conn.OpenAsync();
                        // Dropping again just before the create means the CREATE cannot fail on an
                        // existing PropelloImport, whatever happened since the first drop.
                        await conn.ExecuteAsync(MeltaNex.DropTableIfExistsSQL(PropelloTableName));
                        await conn.ExecuteAsync(createTable);
                        logger.LogInformation("Created TABLE PropelloImport");
                        var totalRows = dataTable.Rows.Count;
                        var processedRows = 0;

                        // The loop runs only while rows remain, so each batch has at least one
                        // row; CopyToDataTable throws on an empty sequence, and this condition
                        // keeps it from getting one.
                        while (processedRows < totalRows)
                        {
                            // Get batch
                            DataTable batch = dataTable.AsEnumerable()
                                .Skip(processedRows).Take(BatchSize)
                                .CopyToDataTable();

                            var batchUploaded = false;
                            var retries = 0;

                            // Allows up to MaxRetries attempts per batch, made back to back with
                            // no delay between them.
                            while (!batchUploaded && retries < MaxRetries)
                            {
                                try
                                {
                                    using SqlBulkCopy bulkCopy = new(conn);
                                    bulkCopy.DestinationTableName = PropelloTableName;
                                    // Each attempt uses a new SqlBulkCopy on the same open
                                    // connection and sends the whole batch again.
                                    await bulkCopy.WriteToServerAsync(batch);
                                    batchUploaded = true; // Exit the retry loop on success
                                }
                                catch (Exception ex)
                                {
                                    retries++;
                                    Console.WriteLine($"Error uploading batch. Retry {retries}/{MaxRetries}: {ex.Message}");

                                    // On the last failed attempt the upload stops: earlier batches
                                    // stay in PropelloImport, Store is not rebuilt, and the result
                                    // carries the wrapped exception after a two-second pause with
                                    // the message on screen.
                                    if (retries == MaxRetries)
                                    {
                                        setSplashScreenState($"Error uploading batch. Retry {retries}/{MaxRetries}: {ex.Message}");
                                        await Task.Delay(2000);
                                        results.Exception = new Exception("Max retries reached. Aborting upload.", ex);
                                        return results;
                                    }
                                }
                            }

                            // Update progress only after successful upload
                            processedRows += batch.Rows.Count;
                            // Progress is counted in rows, so after the first of three batches for
                            // 25,000 rows the bar shows 10,000 of 25,000.
                            setSplashScreenState("Uploading Excel Data to Database...");
                            setSplashScreenProgress(new SetSplashScreenProgressEventArgs(processedRows, totalRows));
                        }
                    }

                    // Counts every DataTable row, since a batch that failed would already have
                    // returned above.
                    results.RecordsImported = dataTable.Rows.Count;
                }
                else
                {
                    // For a rejected file no staging work is done; the table is neither dropped
                    // nor recreated.
                    results.Exception = new Exception("File is not in Propello format.");
                }
                // Reached after either branch; for a rejected file Store is rebuilt from
                // PropelloImport as it already stands, and any error there replaces the format
                // exception.
                await MakeStoreRecordsAsync(setSplashScreenState, setSplashScreenProgress);
            }
            catch (Exception ex)
            {
                // Any exception, including one from the Store rebuild, ends up in the result
                // instead of propagating.
                results.Exception = ex;
            }

            return results;
        }

        /// <summary>
        /// Replaces the contents of Store with one row for each distinct store, SKU and description
        /// in the staging table; it returns true or throws.
        /// </summary>
        private async Task<bool> MakeStoreRecordsAsync(Action<string> setSplashScreenState,
            Action<SetSplashScreenProgressEventArgs> setSplashScreenProgress)
        {
            setSplashScreenState("Building Store records from Propello data...");
            await using (SqlConnection? conn = new(connectionStringProvider.ActiveConnectionString))
            {
                await conn.OpenAsync();
                // TRUNCATE and INSERT run as one batch, so a retry in ExecuteWithRetryAsync
                // empties Store again before inserting. DISTINCT compares the cut values, so two
                // Items that agree in their first 25 characters, with the same store and
                // description, give one row.
                var sql = @"TRUNCATE TABLE [Store];
INSERT INTO [Store] (StoreNumber, SKU, Description)
SELECT DISTINCT StoreNumber, LEFT(Item, 25), LEFT(Description, 100)
FROM [dbo].[PropelloImport];
";
                // The affected-row count is discarded; only success or an exception after the last
                // attempt matters to the caller.
                await ExecuteWithRetryAsync(conn, sql, null, "Build Store records from Propello data", setSplashScreenState);
                return true;
            }
        }

        /// <summary>
        /// Builds one store's main table from the staging table and enriches it from the vendor
        /// catalog; returns true only when the result reports success, and false on any error,
        /// which is logged and left on screen for three seconds.
        /// </summary>
        public async Task<bool> BuildStoreMainTableFromPropello(string storeNumber, string storeMainTableName,
            Action<string> setSplashScreenState, Action<SetSplashScreenProgressEventArgs> setSplashScreenProgress)
        {
            // Collects the counts and any error from each step; Success is judged with the primary
            // vendor type.
            PropelloMainTableBuildResult results = new(storeNumber, storeMainTableName);

            try
            {
                await using (SqlConnection? conn = new(connectionStringProvider.ActiveConnectionString))
                {
                    await conn.OpenAsync();
                    setSplashScreenState($"Inserting Propello data into {storeMainTableName}...");
                    // Progress moves in fixed steps: 10 before the insert, 40 after it, 50 and 70
                    // for the enrichment steps, and 100 at the end.
                    setSplashScreenProgress(new SetSplashScreenProgressEventArgs(10, 100));
                    // Resolve main-table columns against the columns actually present in the staging table.
                    ISet<string> stagingColumns = await GetStagingColumnsAsync(conn, PropelloTableName);
                    // The SQL variant here and the Sybefen branch below follow PrimaryVendorType,
                    // while the DRAVEZA branch follows SkuVendorType.
                    var sql = GetAddToMainTableSQL(applicationSettingsService.PrimaryVendorType, storeMainTableName, stagingColumns);

                    // The server's row count becomes RecordsImportedToMainTable; a failure on the
                    // last attempt throws into the outer catch, and the method returns false
                    // without running any enrichment.
                    var affected = await ExecuteWithRetryAsync(conn, sql, new { StoreNumber = storeNumber },
                        $"Insert Propello data into {storeMainTableName}", setSplashScreenState);

                    results.RecordsImportedToMainTable = affected;
                    logger.LogInformation("Inserted {RecordCount:N0} Propello records into {MainTable}",
                        affected, storeMainTableName);
                    setSplashScreenState($"Inserted {affected:N0} records into {storeMainTableName}");
                    setSplashScreenProgress(new SetSplashScreenProgressEventArgs(40, 100));
                }

                // The short vendor name is used only in status and summary messages.
                var vendorShort = applicationSettingsService.PrimaryVendorNameShort;

                // Update main table with catalog and zone data
                if (applicationSettingsService.PrimaryVendorType == VendorTypeEnum.Sybefen)
                {
                    setSplashScreenState($"Updating {storeMainTableName} from {vendorShort} catalog data...");
                    setSplashScreenProgress(new SetSplashScreenProgressEventArgs(50, 100));
                    // The catalog and zone steps each return -1 on their own failure instead of
                    // throwing, so the method carries on and leaves the verdict to
                    // results.Success.
                    results.RecordsUpdatedFromCatalog = await ProcessVelleRexCatalogDataAsync(
                        storeNumber, storeMainTableName, setSplashScreenState, setSplashScreenProgress);

                    setSplashScreenState($"Updating {storeMainTableName} with zone pricing...");
                    setSplashScreenProgress(new SetSplashScreenProgressEventArgs(70, 100));
                    // Returns 0 when the store has no specific zone, which is a normal outcome and
                    // not an error.
                    results.ZonePricingRecordsUpdated = await ProcessVelleRexZonePricingDataAsync(
                        storeNumber, storeMainTableName, setSplashScreenState, setSplashScreenProgress);
                }
                else if (applicationSettingsService.SkuVendorType() == VendorTypeEnum.DRAVEZA)
                {
                    setSplashScreenState($"Updating {storeMainTableName} from {vendorShort} catalog data...");
                    setSplashScreenProgress(new SetSplashScreenProgressEventArgs(50, 100));
                    // The DRAVEZA flow has no zone step, so ZonePricingRecordsUpdated keeps
                    // whatever value the result object starts with.
                    results.RecordsUpdatedFromCatalog = await ProcessTorlaTecCatalogDataAsync(
                        storeNumber, storeMainTableName, setSplashScreenState, setSplashScreenProgress);
                }
                else
                {
                    // The insert above has already written its rows by the time this branch is
                    // reached, so for an unsupported vendor the main table holds unenriched data.
                    results.Exception = new NotImplementedException(applicationSettingsService.PrimaryVendorName + " is not implemented for Propello Import");
                }

                if (results.Success(applicationSettingsService.PrimaryVendorType))
                {
                    StringBuilder builder = new();
                    builder.AppendLine("Successfully Imported Propello Data:");
                    builder.AppendLine($"\tAdded {results.RecordsImportedToMainTable:N0} Records to the Store Table");
                    builder.AppendLine($"\tUpdated {results.RecordsUpdatedFromCatalog:N0} Records from the {vendorShort} Catalog");
                    // The zone count is shown only for Sybefen, the only vendor whose flow runs
                    // the zone step.
                    if (applicationSettingsService.PrimaryVendorType == VendorTypeEnum.Sybefen)
                    {
                        builder.AppendLine($"\tUpdated {results.ZonePricingRecordsUpdated:N0} Zone Pricing Records");
                    }
                    setSplashScreenProgress(new SetSplashScreenProgressEventArgs(100, 100));
                    setSplashScreenState(builder.ToString());
                    // The summary stays on the splash screen for three seconds before the method
                    // returns.
                    await Task.Delay(3000);
                    return true;
                }

                // Report any failures - be specific about what failed
                if (results.Exception != null)
                {
                    // Only an error recorded in results is shown; when Success is false with no
                    // Exception recorded, nothing is shown and the method just returns false.
                    logger.LogError("Error inserting Propello data to maintable: " + results.Exception.Message);
                    setSplashScreenProgress(new SetSplashScreenProgressEventArgs(100, 100));
                    setSplashScreenState($"Error inserting Propello data to maintable: " + results.Exception.Message);
                    await Task.Delay(3000);
                }
            }
            catch (Exception ex)
            {
                // Catches failures from the insert and from opening its connection; the catalog
                // methods handle their own errors and do not reach this handler.
                logger.LogError(ex, "Error inserting Propello data to maintable for store {StoreNumber}", storeNumber);
                setSplashScreenState($"Error building main table from Propello data: {ex.Message}");
                setSplashScreenProgress(new SetSplashScreenProgressEventArgs(100, 100));
                await Task.Delay(3000);
                return false;
            }

            return false;
        }

        /// <summary>
        /// Update main table with VelleRex catalog data
        /// Joins on main table SKU with Sybefen catalog records to enrich product information
        /// CATEGORIES uses unique keys (Conv, Nbr, Sup, Ult) for lookup
        /// </summary>
        private async Task<int> ProcessVelleRexCatalogDataAsync(string storeNumber, string storeMainTableName,
            Action<string> setSplashScreenState, Action<SetSplashScreenProgressEventArgs> setSplashScreenProgress)
        {
            try
            {
                // Moves progress to 55, inside the 50 to 70 band the caller sets around this step.
                setSplashScreenState($"Updating {storeMainTableName} from Sybefen catalog data...");
                setSplashScreenProgress(new SetSplashScreenProgressEventArgs(55, 100));

                // Bare JOIN on cat.SKU = main.SKU keeps the lookup index-friendly.
                await using SqlConnection conn = new(connectionStringProvider.ActiveConnectionString);
                // If several live catalog rows share a SKU, SQL Server applies just one of them to
                // the main row without saying which, so SKUs are expected to be unique among rows
                // with no DeleteDate.
                await conn.OpenAsync();
                // Every Sybefen catalog update is a single set-based UPDATE joined on SKU. Catalog
                // rows with a DeleteDate are excluded. Zone prices come from the default zone
                // 99999 through a LEFT JOIN, so SKUs with no zone row still update, with Retail,
                // Level1, Level2 and MSURetail set to 0. PricingStrategy keeps only the first
                // character, so 'AB' becomes 'A', and NULL or '' becomes 'X'. CreateDate prefers
                // the catalog date, then the existing value, then a fixed fallback date. The
                // UPDATE does not filter by store number, so it touches every row in the store
                // table that has a live catalog SKU.
                var sql = $@"
UPDATE [{storeMainTableName}]
SET
    Dept2 = ISNULL(cat.Dept, ''),
    Class2 = ISNULL(cat.MC, ''),
    ProductGroup2 = ISNULL(cat.PG, ''),
    Retail = ISNULL(z.Retail, 0),
    Level1 = ISNULL(z.Level1, 0),
    Level2 = ISNULL(z.Level2, 0),
    Sybefen_MSUChangeDate = CONVERT(datetime, '2000-01-01'),
    Sybefen_MSURetail = ISNULL(z.MSURetail, 0),
    Sybefen_MSURetailPrior = 0,
    Sybefen_SybefenRetailNew = ISNULL(z.Retail, 0),
    Sybefen_KVISku = 0,
    Sybefen_KVCSku = 0,
    Sybefen_Conv = ISNULL(cat.Conv, ''),
    Sybefen_Nbr = ISNULL(cat.Nbr, ''),
    Sybefen_Sup = ISNULL(cat.Sup, ''),
    Sybefen_Ult = ISNULL(cat.Ult, ''),
    CMargin = dbo.CalculateMargin([{storeMainTableName}].CurrentPrice, [{storeMainTableName}].Cost, [{storeMainTableName}].TaxRate),
    FuturePrice = 0,
    FMargin = dbo.CalculateFuturePriceMargin([{storeMainTableName}].CurrentPrice, 0, [{storeMainTableName}].Cost, [{storeMainTableName}].TaxRate),
    CreateDate = ISNULL(CAST(cat.CreateDate AS date), ISNULL([{storeMainTableName}].CreateDate, CONVERT(datetime, '2019-01-01'))),
    Last12 = dbo.CalculateLast12([{storeMainTableName}].History1, [{storeMainTableName}].History2, [{storeMainTableName}].History3, [{storeMainTableName}].History4, [{storeMainTableName}].History5, [{storeMainTableName}].History6, [{storeMainTableName}].History7, [{storeMainTableName}].History8, [{storeMainTableName}].History9, [{storeMainTableName}].History10, [{storeMainTableName}].History11, [{storeMainTableName}].History12),
    Impact = dbo.CalculateImpact([{storeMainTableName}].CurrentPrice, 0, dbo.CalculateLast12([{storeMainTableName}].History1, [{storeMainTableName}].History2, [{storeMainTableName}].History3, [{storeMainTableName}].History4, [{storeMainTableName}].History5, [{storeMainTableName}].History6, [{storeMainTableName}].History7, [{storeMainTableName}].History8, [{storeMainTableName}].History9, [{storeMainTableName}].History10, [{storeMainTableName}].History11, [{storeMainTableName}].History12)),
    VelocityCode = ISNULL(cat.VC, 'X'),
    PricingStrategy = ISNULL(CASE WHEN LEN(cat.PS) > 1 THEN SUBSTRING(cat.PS, 1, 1) WHEN cat.PS IS NULL OR cat.PS = '' THEN 'X' ELSE cat.PS END, 'X'),
    DiscoveryC = ISNULL(cat.Conv, ''),
    DiscoveryN = ISNULL(cat.Nbr, ''),
    DiscoveryS = ISNULL(cat.Sup, ''),
    DiscoveryU = ISNULL(cat.Ult, ''),
    VendorNumber = cat.VendorNumber,
    VendorName = cat.VendorName,
    DOM = TRY_CAST(cat.DOM AS float),
    RDOM = TRY_CAST(cat.RDOM AS float),
    VendorOwned = 'VEND'
FROM [SybefenCatalogRecords] cat
INNER JOIN [{storeMainTableName}]
    ON cat.SKU = [{storeMainTableName}].SKU
LEFT JOIN [SybefenZoneRecords] z
    ON z.Sku = cat.SKU
    AND z.Zone = 99999
    AND z.DeleteDate IS NULL
WHERE cat.DeleteDate IS NULL;";

                // Right-hand expressions in an SQL Server UPDATE read each row's values from
                // before the statement, which is why Impact calls CalculateLast12 again instead of
                // reading the Last12 assigned in the same SET.
                var rowsAffected = await ExecuteWithRetryAsync(conn, sql, new { StoreNumber = storeNumber },
                    $"Update {storeMainTableName} from Sybefen catalog", setSplashScreenState);
                logger.LogInformation("Updated {RecordCount:N0} records in {MainTable} from Sybefen catalog",
                    rowsAffected, storeMainTableName);
                setSplashScreenState($"Updated {rowsAffected:N0} records from Sybefen catalog");
                // The server's affected-row count becomes RecordsUpdatedFromCatalog in the caller.
                return rowsAffected;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error updating {MainTable} from Sybefen catalog: {Message}",
                    storeMainTableName, ex.Message);
                setSplashScreenState($"Error updating {storeMainTableName} from Sybefen catalog: {ex.Message}");
            }

            // -1 marks a failure that was logged and shown but not thrown, unlike 0, which means
            // no SKU matched.
            return -1;
        }

        /// <summary>
        /// Update main table with VelleRex zone pricing
        /// Looks up the store-specific zone from SybefenStoreDepartmentZoneRecords using the store number,
        /// then updates main table using SybefenZoneRecords for that zone + item SKU
        /// </summary>
        private async Task<int> ProcessVelleRexZonePricingDataAsync(string storeNumber, string storeMainTableName,
            Action<string> setSplashScreenState, Action<SetSplashScreenProgressEventArgs> setSplashScreenProgress)
        {
            try
            {
                setSplashScreenState($"Updating {storeMainTableName} with Sybefen zone pricing...");
                setSplashScreenProgress(new SetSplashScreenProgressEventArgs(70, 100));

                await using SqlConnection conn = new(connectionStringProvider.ActiveConnectionString);
                await conn.OpenAsync();

                // Look up the store's assigned zone from SybefenStoreDepartmentZoneRecords.
                // Joins source StoreNumber with GlobalFileConfig.Key by matching
                // GlobalFileConfig.Value — the Sybefen store number stored in the store detail config.
                var zone = await conn.ExecuteScalarAsync<string?>(@"SELECT TOP 1 CAST(z.Zone AS varchar(10))
                  FROM SybefenStoreDepartmentZoneRecords z
                  INNER JOIN GlobalFileConfig gfc
                      ON gfc.[Key] = LTRIM(RTRIM(z.StoreNumber))
                      AND gfc.Section = 'SETTINGS'
                      AND gfc.Name = 'STOREMATCHUP'
                  WHERE LTRIM(RTRIM(gfc.Value)) = @StoreNumber
                      AND z.DeleteDate IS NULL
                  ORDER BY z.Department", new { StoreNumber = storeNumber });

                // TOP 1 ordered by Department picks the zone of the lowest-sorting department when
                // a store has several; with department 10 in zone 3 and department 20 in zone 5,
                // zone 3 is used for every SKU. The zone is cast to text, so the test against
                // 99999 is a string comparison.
                if (string.IsNullOrEmpty(zone) || zone == "99999")
                {
                    // Zone 99999 is applied in ProcessVelleRexCatalogDataAsync. No store-specific zone found in
                    // SybefenStoreDepartmentZoneRecords — skip the zone UPDATE.
                    logger.LogInformation("No store-specific zone for {StoreNumber} — zone 99999 applied in catalog step",
                        storeNumber);
                    // Returning 0 means no zone rows were updated, which the caller does not treat
                    // as an error.
                    return 0;
                }

                // The values go into the separate *Zone columns and set HasZonePricing to 'Y'.
                // Sybefen_MSURetail is the exception: it overwrites the value the catalog step took
                // from zone 99999. That is why this step must run after
                // ProcessVelleRexCatalogDataAsync, not before.
                var sql = $@"
UPDATE [{storeMainTableName}]
SET RetailZone = z.Retail,
    Level1Zone = z.Level1,
    Level2Zone = z.Level2,
    Sybefen_MSURetail = z.MSURetail,
    HasZonePricing = 'Y'
FROM [{storeMainTableName}]
INNER JOIN (SELECT Sku, Retail, Level1, Level2, MSURetail
            FROM SybefenZoneRecords
            WHERE Zone = @Zone AND DeleteDate IS NULL) z
    ON [{storeMainTableName}].SKU = z.Sku;";

                // Only SKUs present in the chosen zone are touched; main-table rows with no zone
                // row keep their catalog-step values, and their HasZonePricing is left as it was.
                var rowsAffected = await ExecuteWithRetryAsync(conn, sql, new { Zone = zone },
                    $"Update {storeMainTableName} with Sybefen zone pricing (zone {zone})", setSplashScreenState);
                logger.LogInformation("Updated {RecordCount:N0} zone pricing records in {MainTable}",
                    rowsAffected, storeMainTableName);
                setSplashScreenState($"Updated {rowsAffected:N0} zone pricing records");
                return rowsAffected;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error updating {MainTable} with Sybefen zone pricing: {Message}",
                    storeMainTableName, ex.Message);
                setSplashScreenState($"Error updating {storeMainTableName} with Sybefen zone pricing: {ex.Message}");
            }

            // -1 is returned after a logged and displayed failure, the same convention as the
            // catalog step.
            return -1;
        }

        /// <summary>
        /// Update main table with Do It Best catalog data (MMVendorData populated by
        /// catalog import). Gates on the store's RSC; when the gate fails the main table
        /// is dropped and the issue is reported.
        /// </summary>
        private async Task<int> ProcessTorlaTecCatalogDataAsync(string storeNumber, string storeMainTableName,
            Action<string> setSplashScreenState, Action<SetSplashScreenProgressEventArgs> setSplashScreenProgress)
        {
            try
            {
                setSplashScreenState($"Updating {storeMainTableName} from DRAVEZA catalog (MMVendorData)...");
                setSplashScreenProgress(new SetSplashScreenProgressEventArgs(55, 100));

                // The RSC lookup and the gate decide whether this store may be built at all and,
                // if it may, which RSC filters the catalog rows.
                GetSpecificRSCResponse rscResponse = await databaseService.GetSpecificRSCAsync(storeNumber);
                RscGateResult gate = RscGate.Evaluate(rscResponse);
                if (!gate.CanBuild)
                {
                    logger.LogWarning("Store {Store}: {Detail} Main table {Table} not built.", storeNumber, gate.Detail, storeMainTableName);
                    // When the gate refuses, the main table filled by the insert step is dropped,
                    // and 0 is returned; whether the whole build counts as a success is left to
                    // results.Success.
                    await databaseService.ExecuteAsync(MeltaNex.DropTableIfExistsSQL(storeMainTableName));
                    storeConfigurationIssues.Report(storeNumber, StoreConfigSeverity.Error, gate.Issue, gate.Detail);
                    setSplashScreenState($"Store {storeNumber} not built — {gate.Issue}");
                    return 0;
                }

                // With no FilterRsc, any MMVendorData row whose SKU matches can update the row;
                // with one, only rows of that RSC are used.
                var rscString = gate.FilterRsc == null ? string.Empty : " AND c.RSC = @Rsc";
                await using SqlConnection conn = new(connectionStringProvider.ActiveConnectionString);
                await conn.OpenAsync();
                // Catalog values overwrite the insert's values, including SKU, which equals the
                // join key and so stays the same, and StoreNumber, which is set to the parameter.
                // Dates before 1753-01-01, the lowest value SQL Server's datetime type accepts,
                // become NULL, so a catalog date of 0001-01-01 is stored as NULL.
                var sql = $@"
UPDATE [{storeMainTableName}]
SET 
     [StoreNumber]             = @StoreNumber
    ,[SKU]                     = C.[SKU]
    ,[Dept2]                   = C.[Dept]
    ,[Class2]                  = C.[Class]
    ,[ProductGroup2]           = C.[ProductGroup]
    ,[Description2]            = C.[Description]
    ,[Retail]                  = C.[Retail]
    ,[Level1]                  = C.[Level1]
    ,[Level2]                  = C.[Level2]
    ,[Level3]                  = C.[Level3]
    ,[Level4]                  = C.[Level4]
    ,[Level5]                  = C.[Level5]
    ,[CreateDate]              = 
        CASE 
            WHEN C.[CreateDate] >= '1753-01-01' THEN C.[CreateDate] 
            ELSE NULL 
        END
    ,[LastUpdate]              = 
        CASE 
            WHEN C.[LastUpdate] >= '1753-01-01' THEN C.[LastUpdate] 
            ELSE NULL 
        END
    ,[LastPriceChange]         = 
        CASE 
            WHEN C.[LastPriceChange] >= '1753-01-01' THEN C.[LastPriceChange] 
            ELSE NULL 
        END
    ,[Discontinued]            = C.[Discontinued]
    ,[DiscontinuedDate]        = 
        CASE 
            WHEN C.[DiscontinuedDate] >= '1753-01-01' THEN C.[DiscontinuedDate] 
            ELSE NULL 
        END
    ,[Cost]                    = C.[Cost]
    ,[Cost2]                   = C.[DRAVEZA_Classic3Cost]
    ,[VelocityCode]            = C.[VelocityCode]
    ,[PricingStrategy]         = C.[PricingStrategy]
    ,[VendorNumber]            = C.[VendorNumber]
    ,[VendorName]              = C.[VendorName]
    ,[MfgNumber]               = C.[MfgNumber]
    ,[PrivateLabel]            = C.[PrivateLabel]
    ,[DOM]                     = C.[DOM]
    ,[RDOM]                    = C.[RDOM]
    ,[Sybefen_MSUChangeDate]       = 
        CASE 
            WHEN C.[Sybefen_MSUChangeDate] >= '1753-01-01' THEN C.[Sybefen_MSUChangeDate] 
            ELSE NULL 
        END
    ,[Sybefen_MSURetail]           = C.[Sybefen_MSURetail]
    ,[Sybefen_MSURetailPrior]      = C.[Sybefen_MSURetailPrior]
    ,[Sybefen_SybefenRetailNew]        = C.[Sybefen_SybefenRetailNew]
    ,[Sybefen_KVISku]              = C.[Sybefen_KVISku]
    ,[Sybefen_KVCSku]              = C.[Sybefen_KVCSku]
    ,[Sybefen_Conv]                = C.[Sybefen_Conv]
    ,[Sybefen_Nbr]                 = C.[Sybefen_Nbr]
    ,[Sybefen_Sup]                 = C.[Sybefen_Sup]
    ,[Sybefen_Ult]                 = C.[Sybefen_Ult]
    ,[DRAVEZA_Vision1Cost]         = C.[DRAVEZA_Vision1Cost]
    ,[DRAVEZA_Classic3Cost]        = C.[DRAVEZA_Classic3Cost]
    ,[DRAVEZA_PAR1Cost]            = C.[DRAVEZA_PAR1Cost]
    ,[DRAVEZA_SuggestedRetail]     = C.[DRAVEZA_SuggestedRetail]
    ,[DRAVEZA_SuggClassicMargin]   = C.[DRAVEZA_SuggClassicMargin]
    ,[DRAVEZA_SuggVisionMargin]    = C.[DRAVEZA_SuggVisionMargin]
    ,[DRAVEZA_SuggPARMargin]       = C.[DRAVEZA_SuggPARMargin]
    ,[DRAVEZA_SubstituteItem]      = C.[DRAVEZA_SubstituteItem]
    ,[DRAVEZA_SubstituteItem2]     = C.[DRAVEZA_SubstituteItem2]
    ,[DRAVEZA_StatusCode]          = C.[DRAVEZA_StatusCode]
    ,[DRAVEZA_Taxonomy1]           = C.[DRAVEZA_Taxonomy1]
    ,[DRAVEZA_Taxonomy2]           = C.[DRAVEZA_Taxonomy2]
    ,[DRAVEZA_Taxonomy3]           = C.[DRAVEZA_Taxonomy3]
    ,[DRAVEZA_Taxonomy4]           = C.[DRAVEZA_Taxonomy4]
    ,[DRAVEZA_Taxonomy1Desc]       = C.[DRAVEZA_Taxonomy1Desc]
    ,[DRAVEZA_Taxonomy2Desc]       = C.[DRAVEZA_Taxonomy2Desc]
    ,[DRAVEZA_Taxonomy3Desc]       = C.[DRAVEZA_Taxonomy3Desc]
    ,[DRAVEZA_Taxonomy4Desc]       = C.[DRAVEZA_Taxonomy4Desc]
    ,[VendorOwned]             = 'VEND'
FROM [{storeMainTableName}] p 
INNER JOIN MMVendorData c on c.SKU = p.SKU {rscString};";

                // The RSC is left-padded to two characters, so 7 becomes 07 and 12 stays 12; when
                // FilterRsc is null the Rsc parameter is null and the SQL has no clause that reads
                // it.
                var rowsAffected = await ExecuteWithRetryAsync(conn, sql,
                    new { StoreNumber = storeNumber, Rsc = gate.FilterRsc?.PadLeft(2, '0') },
                    $"Update {storeMainTableName} from DRAVEZA catalog", setSplashScreenState);
                logger.LogInformation("Updated {RecordCount:N0} records in {MainTable} from DRAVEZA catalog",
                    rowsAffected, storeMainTableName);
                setSplashScreenState($"Updated {rowsAffected:N0} records from DRAVEZA catalog");
                // Progress stops at 85 here; the caller moves it to 100 once the outcome is known.
                setSplashScreenProgress(new SetSplashScreenProgressEventArgs(85, 100));
                return rowsAffected;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error updating {MainTable} from DRAVEZA catalog: {Message}",
                    storeMainTableName, ex.Message);
                setSplashScreenState($"Error updating {storeMainTableName} from DRAVEZA catalog: {ex.Message}");
            }

            // -1 signals a logged failure, while 0 comes from the gate refusing the store.
            return -1;
        }
    }
}

#pragma warning restore CA1416
