using DevExpress.Xpf.Layout.Core;
using DevExpress.Xpf.Accordion;
using DevExpress.Xpf.LayoutControl;
using DevExpress.Xpf.Docking;
using DevExpress.XtraReports.UI;
using AlveTro.Common.Constants;
using AlveTro.Common.Enums;
using AlveTro.Common.Models;
using AlveTro.Services;
using DevExpress.Mvvm;
using DevExpress.Xpf.Grid;
using Microsoft.Extensions.Logging;
using DevExpress.Xpf.Grid.Themes;
using DevExpress.Docs;
using AlveTro.DataImport.Services;
using AlveTro.DataImport.Models;
using DevExpress.Mvvm.DataAnnotations;
using System.Windows;
using AlveTro.Common.Helper;
using DevExpress.Xpf.Core;
using System.Windows.Controls;
using DevExpress.Xpf.Grid.Native;
using DevExpress.Xpf.Layout.Core.Commands;
using DevExpress.Xpf.Editors;
using System.Diagnostics;
using System.Text.Json.Serialization;
using System.Windows.Threading;
using AlveTro.DataImport.Services.Mi9;
using System.Diagnostics.CodeAnalysis;
using System.ServiceProcess;

using Microsoft.Data.SqlClient;

namespace AlveTro.ViewModels;

public partial class MainMMViewModel : ViewModelBase, IDisposable, IWhatsNewUi
{
#if ALVETRO_FOREIGN_API
    // Left out of the build: its first-commit callers in MainMMViewModel.AutoUpdateAndFuturePriceActions
    // (ApplyFuturePriceActionsAsync, ApplyFuturePriceSetToSkuAsync) call the overload in
    // MainMMViewModel.ApplyFuturePriceSql instead. It is built on FuturePriceParameterService, PriceInfoQueryService
    // and AuditStep members (BeforeMinMax, BeforeNoDecreases) absent from the tree; GetQuery is not
    // given the step's actions (they reach the SQL only as a list parameter) and CalculateMinMaxSQL
    // is not given the step's min/max strategy.
    private async Task<Result<int>> ApplyFuturePriceSqlAsync(
        string mainTableName,
        Dictionary<string, List<string>> filters,
        List<string> futurePriceActionList,
        string plusminusOption,
        bool applyRounding,
        string roundingName,
        bool noDecreases,
        string lockIcon,
        string stepName,
        MarginSnapshotRequest? marginSnapshotRequest = null)
    {
        if (!executingStrategy)
        {
            SetSplashScreenState("Applying future price...");
        }

        // Apply the future price changes via FuturePriceSqlQueryService
        // Wrap the execution in a performance measurement context
        string whereMainTableSQL = selectionService.WhereMainTableSQL(filters);

        string futurePriceSQL = FuturePriceParameterService.GetQuery(
            mainTableName,
            plusminusOption,
            applyRounding,
            roundingName,
            noDecreases,
            lockIcon,
            stepName,
            whereMainTableSQL,
            marginSnapshotRequest);

        // Audit Step 1: Initial state before formula
        if (AuditFuturePriceSteps())
            await ProcessAuditStepAsync(AuditStep.BeforeStep, mainTableName, whereMainTableSQL, stepName);

        // The action list goes as a parameter so the generated query can use it without inlining.
        // The count returned is the value this method reports, not any later step's count.
        int result = (int)await databaseService.ExecuteAsync(
            futurePriceSQL,
            new { FuturePriceActionList = futurePriceActionList });

        // Audit: after formula
        if (AuditFuturePriceSteps())
            await ProcessAuditStepAsync(AuditStep.AfterStep, mainTableName, whereMainTableSQL, stepName, "AfterStep");

        // The result is captured before the min/max and no-decrease updates, so it reflects only
        // the main formula's row count.
        int impactMarginSqlResult = result;

        // Apply min/max calculations to new columns (MinFuturePrice, MaxFuturePrice, MinMaxFuturePrice)
        // Include whereMainTableSQL so the min/max enforcement only applies to the same filtered scope
        string futurePriceMinMaxSQL = PriceInfoQueryService.CalculateMinMaxSQL(mainTableName, whereMainTableSQL);
        if (!executingStrategy)
        {
            SetSplashScreenState("Applying future price min/max...");
        }

        // This call sends BeforeMinMax, which ProcessAuditStepAsync rejects with an
        // ArgumentException whenever auditing is on.
        if (AuditFuturePriceSteps())
            await ProcessAuditStepAsync(AuditStep.BeforeMinMax, mainTableName, whereMainTableSQL, stepName);

        await databaseService.ExecuteAsync(futurePriceMinMaxSQL);

        // Audit: after min/max
        if (AuditFuturePriceSteps())
            await ProcessAuditStepAsync(AuditStep.AfterMinMax, mainTableName, whereMainTableSQL, stepName, "AfterMinMax");


        // Apply No Decreases calculations to a dedicated NoDecreasesFuturePrice column
        if (noDecreases)
        {
            if (!executingStrategy)
            {
                SetSplashScreenState("Applying future price no decreases...");
            }

            string futurePriceNoDecreasesSQL = PriceInfoQueryService.CalculateNoDecreasesSQL(mainTableName, whereMainTableSQL);

            if (AuditFuturePriceSteps())
                await ProcessAuditStepAsync(AuditStep.BeforeNoDecreases, mainTableName, whereMainTableSQL, stepName);

            await databaseService.ExecuteAsync(futurePriceNoDecreasesSQL);

            // Audit: after no decreases
            if (AuditFuturePriceSteps())
                await ProcessAuditStepAsync(AuditStep.AfterNoDecreases, mainTableName, whereMainTableSQL, stepName, "AfterNoDecreases");

        }

        // Cleanup audit: remove 0 future prices and rows where futureprice didnt change
        if (AuditFuturePriceSteps())
            await ProcessAuditStepAsync(AuditStep.Cleanup, mainTableName, null, stepName);


        // ImpactOnMarginPointsDollars/ImpactOnMarginPointsPercentage are already recalculated by
        // PriceDependentColumnsQueryService as @FuturePrice - CorporateTargetMargin (or legacy
        // @FuturePrice - ProfitFloor when CorporateTargetMargin is NULL). The later
        // PriceInfoQueryService.UpdateCalculateMarginPointsSQL step overwrites these ImpactOnMargin
        // columns with the CorporateTargetMargin-based calculation, which can bypass min/max rules meant
        // to protect the editable remaining values.
        logger.LogTrace($"[FuturePriceService.ApplyFuturePriceAsync] Skipping PriceInfoQueryService.UpdateCalculateMarginPointsSQL after min/max to preserve the min/max-protected ImpactOnMarginPoints calculation");
        // Note: PriceRounding Plus/Minus/Rounding by Major/Minor Category is now applied inside
        // FuturePriceSqlQueryService.GetQuery (as part of FuturePriceSql) so that ALL pricing
        // strategy executions produce rounded FuturePrice values — not just the Update Pricing
        // Grid path, which is the only path that calls this method directly.

        if (!executingStrategy)
        {
            SetSplashScreenState("Calculating margins...");
        }

        // The grid redraw happens once here, after every price update, because drawing is CPU
        // heavy. Impact is calculated afterward, so the grid does not yet show it.
        RefreshGridDataSQL(false); //61856 ms: UI consumes CPU doing grid drawing with new data.. do this once at the end when all calculation for price changes is finsihed.

        await CalculateMi9ImpactAsync(mainTableName, filters);

        return new Result<int>(impactMarginSqlResult);
    }
#endif

    /// <summary>
    /// Auditing is on when a debugger is attached or the point-of-sale type is RTT. Every audit
    /// helper and the table creation rely on this same test.
    /// </summary>
    private bool AuditFuturePriceSteps()
    {
        // Only create audit table/columns if in debug
        // or if applicationSettingsService.PointOfSaleSystemType is RTT
        if (Debugger.IsAttached)
        {
            return true;
        }

        if (applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.RTT)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// The drop runs unconditionally, so when auditing is off any earlier audit table is removed
    /// and never recreated. When auditing is on, the table is rebuilt empty with the current
    /// schema.
    /// </summary>
    public async Task InitializeAuditFuturePriceStepsTableAsync()
    {
        // Ensure the table exists with the correct schema & index for audit steps for future price

        // DROP THE EXISTING TABLE.
        // This is in contrast to FuturePriceSqlQueryService.cs which does not drop the table if it exists.
        // I added the "DROP TABLE" code because I couldn't get the "CREATE TABLE" statement to run because
        // the table already existed and it couldn't upgrade it so that it would pick up the latest
        // column configuration.
        await databaseService.ExecuteAsync(
        @"DROP TABLE IF EXISTS dbo.AuditFuturePriceSteps");

        //only create the table (an audit table) if this build has debugger attached or has PointOfSaleSystemType RTT
        if (!AuditFuturePriceSteps())
        {
            return;
        }

        // After the unconditional drop, the IF NOT EXISTS guard only matters if another session
        // creates the table in between.
        await databaseService.ExecuteAsync(
            @"
IF NOT EXISTS (
    SELECT 1
    FROM sys.tables t
    INNER JOIN sys.schemas s ON t.schema_id = s.schema_id
    WHERE t.name = 'AuditFuturePriceSteps' AND s.name = 'dbo'
)
BEGIN
    CREATE TABLE [dbo].[AuditFuturePriceSteps](
        [AuditStepID] [int] IDENTITY(1,1) NOT NULL,
        [StepName] [nvarchar](100) NOT NULL,
        [MainTableName] [nvarchar](100) NOT NULL,
        [SKU] [nvarchar](50) NOT NULL,
        [StoreNumber] [nvarchar](20) NOT NULL,
        [CurrentPrice] [decimal](18, 4) NULL,
        [FuturePrice] [decimal](18, 4) NULL,
        [Retail] [decimal](18, 4) NULL,
        [Level1] [decimal](18, 4) NULL,
        [Level2] [decimal](18, 4) NULL,
        [Comp1] [decimal](18, 4) NULL,
        [Comp2] [decimal](18, 4) NULL,
        [Comp3] [decimal](18, 4) NULL,
        [Comp4] [decimal](18, 4) NULL,
        [Comp5] [decimal](18, 4) NULL,
        [StepFuturePrice] [decimal](18,4) NULL,
        [MinMaxFuturePrice] [decimal](18,4) NULL,
        [NoDecreasesFuturePrice] [decimal](18,4) NULL,
        [ProcessingInfo] [nvarchar](MAX) NULL,
        [StepTimestamp] [datetime] NOT NULL,
        CONSTRAINT [PK_AuditFuturePriceSteps] PRIMARY KEY CLUSTERED 
        (
            [AuditStepID] ASC
        )WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]
    ) ON [PRIMARY];

    -- Index to optimize UPDATE operations
    CREATE NONCLUSTERED INDEX [IX_AuditFuturePriceSteps_StepName_MainTableName_SKU_StoreNumber]
    ON [dbo].[AuditFuturePriceSteps] ([StepName], [MainTableName], [SKU], [StoreNumber]);
END");
    }

    /// <summary>
    /// Checks if the whereSQL contains references to computed columns that are created after UpdateCalculateMarginSQL.
    /// These columns (Formula1, Formula2, etc.) don't exist yet when audit steps run, causing SQL errors.
    /// </summary>
    private bool ContainsComputedColumns(string whereSQL)
    {
        // Null or empty whereSQL counts as having no computed columns, so the audit proceeds.
        if (string.IsNullOrEmpty(whereSQL))
            return false;

        var computedColumns = new List<string>
        {
            "Formula1", "Formula2", "Formula3", "Formula4", "Formula5",
            "Impact", "CPFPVar", "CPFPDif"
        };

        // This is a case-insensitive substring match, so any identifier containing one of these
        // names, such as a column holding "Impact", also triggers the skip.
        return computedColumns.Any(col => whereSQL.Contains(col, StringComparison.OrdinalIgnoreCase));
    }

    public async Task ClearLogFilesAsync()
    {
        await loggingManagementService.ClearLogFileAsync();
    }

    private async Task ProcessAuditStepAsync(
    AuditStep auditStep,
    string mainTableName,
    string whereSQL,
    string stepName,
    string processingInfo = null)
    {
        if (!AuditFuturePriceSteps())
        {
            return;
        }

        // whereSQL is the step's row filter, appended after AND. Any step whose filter mentions
        // Formula1..5, Impact, CPFPVar or CPFPDif is skipped entirely, with only a warning logged.
        if (ContainsComputedColumns(whereSQL))
        {
            logger.LogWarning("Skipping audit for step {StepName} because whereSQL contains computed columns that don't exist in table {MainTableName}", stepName, mainTableName);
            return;
        }

        // Missing step names become "ManualProcess", so audit rows from unnamed runs share one key
        // and overwrite each other.
        if (string.IsNullOrEmpty(stepName))
        {
            stepName = "ManualProcess";
        }
        else
        {
            stepName = SqlIdentifierHelper.SanitizeForSql(stepName, maxLength: 128);
        }

        // mainTableName is checked without a null guard. A null value would throw here and the
        // exception would propagate to the caller.
        if (!ValidSqlIdentifierRegex().IsMatch(mainTableName))
        {
            logger.LogError("Invalid mainTableName: {MainTableName}. Must be a valid SQL identifier.", mainTableName);
            return;
        }

        // Repeated check is needed because SanitizeForSql above can return an empty string, for
        // example for a name made only of stripped characters. Without it, an empty name would
        // reach the regex.
        if (string.IsNullOrEmpty(stepName))
        {
            stepName = "ManualProcess";
        }

        if (!ValidStepNameRegex().IsMatch(stepName))
        {
            logger.LogError("Invalid stepName: {StepName}. Must be a valid SQL identifier.", stepName);
            return;
        }

        // whereSQL MUST remain inline because FuturePriceSqlQueryService.WriteStageSQL loses the
        // leading newline in its WhereSQL parameter.
        if (!string.IsNullOrEmpty(whereSQL) && !SafeWhereSqlRegex().IsMatch(whereSQL))
        {
            logger.LogError("Invalid whereSQL: {WhereSQL}. Contains potentially unsafe characters.", whereSQL);
            return;
        }

        try
        {
            string sql;
            object parameters = new { StepName = stepName, MainTableName = mainTableName, ProcessingInfo = processingInfo ?? string.Empty };
            // Doubling "]" keeps the name a single bracketed identifier inside
            // [{quotedTableName}]. The regex check above has already run, so this is a second
            // guard.
            string quotedTableName = mainTableName.Replace("]", "]]");

            if (auditStep == AuditStep.BeforeStep)
            {
                // Every MERGE here keys on StepName + MainTableName + SKU + StoreNumber, which
                // matches the nonclustered index created at init. A second audit of the same step
                // for the same row updates it in place instead of adding a duplicate. The WHERE
                // FuturePrice > 0 filter means rows with a zero or NULL future price are never
                // captured.
                sql = $@"MERGE INTO AuditFuturePriceSteps AS A
                     USING (
                         SELECT @StepName AS StepName, @MainTableName AS MainTableName, 
                                SKU, StoreNumber, CurrentPrice, FuturePrice,
                                Retail, Level1, Level2, Comp1, Comp2, Comp3, Comp4, Comp5
                         FROM [{quotedTableName}]
                         WHERE FuturePrice > 0
                         {(string.IsNullOrEmpty(whereSQL) ? "" : "AND " + whereSQL)}
                     ) AS M
                     ON A.StepName = M.StepName AND A.MainTableName = M.MainTableName AND A.SKU = M.SKU AND A.StoreNumber = M.StoreNumber
                     WHEN MATCHED THEN
                         UPDATE SET 
                             A.CurrentPrice = M.CurrentPrice,
                             A.FuturePrice = ISNULL(M.FuturePrice,0),
                             A.Retail = M.Retail,
                             A.Level1 = M.Level1,
                             A.Level2 = M.Level2,
                             A.Comp1 = M.Comp1,
                             A.Comp2 = M.Comp2,
                             A.Comp3 = M.Comp3,
                             A.Comp4 = M.Comp4,
                             A.Comp5 = M.Comp5,
                             A.ProcessingInfo = ISNULL(A.ProcessingInfo + ',', '') + @ProcessingInfo,
                             A.StepTimestamp = GETDATE()
                     WHEN NOT MATCHED THEN
                         INSERT (StepName, MainTableName, SKU, StoreNumber, CurrentPrice, FuturePrice, 
                                Retail, Level1, Level2, Comp1, Comp2, Comp3, Comp4, Comp5,
                                ProcessingInfo, StepTimestamp)
                         VALUES (M.StepName, M.MainTableName, M.SKU, M.StoreNumber, M.CurrentPrice, ISNULL(M.FuturePrice,0),
                                M.Retail, M.Level1, M.Level2, M.Comp1, M.Comp2, M.Comp3, M.Comp4, M.Comp5,
                                @ProcessingInfo, GETDATE());";
            }
            else if (auditStep == AuditStep.AfterStep)
            {
                sql = $@"MERGE INTO AuditFuturePriceSteps AS A
                     USING (
                         SELECT @StepName AS StepName, @MainTableName AS MainTableName, 
                                SKU, StoreNumber, CurrentPrice, FuturePrice,
                                Retail, Level1, Level2, Comp1, Comp2, Comp3, Comp4, Comp5
                         FROM [{quotedTableName}]
                         WHERE FuturePrice > 0
                         {(string.IsNullOrEmpty(whereSQL) ? "" : "AND " + whereSQL)}
                     ) AS M
                     ON A.StepName = M.StepName AND A.MainTableName = M.MainTableName AND A.SKU = M.SKU AND A.StoreNumber = M.StoreNumber
                     WHEN MATCHED THEN
                         UPDATE SET 
                             A.CurrentPrice = M.CurrentPrice,
                             A.FuturePrice = ISNULL(M.FuturePrice,0),
                             A.StepFuturePrice = ISNULL(M.FuturePrice,0),
                             A.Retail = M.Retail,
                             A.Level1 = M.Level1,
                             A.Level2 = M.Level2,
                             A.Comp1 = M.Comp1,
                             A.Comp2 = M.Comp2,
                             A.Comp3 = M.Comp3,
                             A.Comp4 = M.Comp4,
                             A.Comp5 = M.Comp5,
                             A.ProcessingInfo = ISNULL(A.ProcessingInfo + ',', '') + @ProcessingInfo,
                             A.StepTimestamp = GETDATE()
                     WHEN NOT MATCHED THEN
                         INSERT (StepName, MainTableName, SKU, StoreNumber, CurrentPrice, FuturePrice, StepFuturePrice,
                                Retail, Level1, Level2, Comp1, Comp2, Comp3, Comp4, Comp5,
                                ProcessingInfo, StepTimestamp)
                         VALUES (M.StepName, M.MainTableName, M.SKU, M.StoreNumber, M.CurrentPrice, ISNULL(M.FuturePrice,0), ISNULL(M.FuturePrice,0),
                                M.Retail, M.Level1, M.Level2, M.Comp1, M.Comp2, M.Comp3, M.Comp4, M.Comp5,
                                @ProcessingInfo, GETDATE());";
            }
            else if (auditStep == AuditStep.AfterMinMax)
            {
                sql = $@"MERGE INTO AuditFuturePriceSteps AS A
                     USING (
                         SELECT @StepName AS StepName, @MainTableName AS MainTableName, 
                                SKU, StoreNumber, CurrentPrice, FuturePrice,
                                Retail, Level1, Level2, Comp1, Comp2, Comp3, Comp4, Comp5
                         FROM [{quotedTableName}]
                         WHERE FuturePrice > 0
                         {(string.IsNullOrEmpty(whereSQL) ? "" : "AND " + whereSQL)}
                     ) AS M
                     ON A.StepName = M.StepName AND A.MainTableName = M.MainTableName AND A.SKU = M.SKU AND A.StoreNumber = M.StoreNumber
                     WHEN MATCHED THEN
                         UPDATE SET 
                             A.CurrentPrice = M.CurrentPrice,
                             A.FuturePrice = ISNULL(M.FuturePrice,0),
                             A.MinMaxFuturePrice = ISNULL(M.FuturePrice,0),
                             A.Retail = M.Retail,
                             A.Level1 = M.Level1,
                             A.Level2 = M.Level2,
                             A.Comp1 = M.Comp1,
                             A.Comp2 = M.Comp2,
                             A.Comp3 = M.Comp3,
                             A.Comp4 = M.Comp4,
                             A.Comp5 = M.Comp5,
                             A.ProcessingInfo = ISNULL(A.ProcessingInfo + ',', '') + @ProcessingInfo,
                             A.StepTimestamp = GETDATE()
                     WHEN NOT MATCHED THEN
                         INSERT (StepName, MainTableName, SKU, StoreNumber, CurrentPrice, FuturePrice, MinMaxFuturePrice,
                                Retail, Level1, Level2, Comp1, Comp2, Comp3, Comp4, Comp5,
                                ProcessingInfo, StepTimestamp)
                         VALUES (M.StepName, M.MainTableName, M.SKU, M.StoreNumber, M.CurrentPrice, ISNULL(M.FuturePrice,0), ISNULL(M.FuturePrice,0),
                                M.Retail, M.Level1, M.Level2, M.Comp1, M.Comp2, M.Comp3, M.Comp4, M.Comp5,
                                @ProcessingInfo, GETDATE());";
            }
            else if (auditStep == AuditStep.AfterNoDecreases)
            {
                sql = $@"MERGE INTO AuditFuturePriceSteps AS A
                     USING (
                         SELECT @StepName AS StepName, @MainTableName AS MainTableName, 
                                SKU, StoreNumber, CurrentPrice, FuturePrice,
                                Retail, Level1, Level2, Comp1, Comp2, Comp3, Comp4, Comp5
                         FROM [{quotedTableName}]
                         WHERE FuturePrice > 0
                         {(string.IsNullOrEmpty(whereSQL) ? "" : "AND " + whereSQL)}
                     ) AS M
                     ON A.StepName = M.StepName AND A.MainTableName = M.MainTableName AND A.SKU = M.SKU AND A.StoreNumber = M.StoreNumber
                     WHEN MATCHED THEN
                         UPDATE SET 
                             A.CurrentPrice = M.CurrentPrice,
                             A.FuturePrice = ISNULL(M.FuturePrice,0),
                             A.NoDecreasesFuturePrice = ISNULL(M.FuturePrice,0),
                             A.Retail = M.Retail,
                             A.Level1 = M.Level1,
                             A.Level2 = M.Level2,
                             A.Comp1 = M.Comp1,
                             A.Comp2 = M.Comp2,
                             A.Comp3 = M.Comp3,
                             A.Comp4 = M.Comp4,
                             A.Comp5 = M.Comp5,
                             A.ProcessingInfo = ISNULL(A.ProcessingInfo + ',', '') + @ProcessingInfo,
                             A.StepTimestamp = GETDATE()
                     WHEN NOT MATCHED THEN
                         INSERT (StepName, MainTableName, SKU, StoreNumber, CurrentPrice, FuturePrice, NoDecreasesFuturePrice,
                                Retail, Level1, Level2, Comp1, Comp2, Comp3, Comp4, Comp5,
                                ProcessingInfo, StepTimestamp)
                         VALUES (M.StepName, M.MainTableName, M.SKU, M.StoreNumber, M.CurrentPrice, ISNULL(M.FuturePrice,0), ISNULL(M.FuturePrice,0),
                                M.Retail, M.Level1, M.Level2, M.Comp1, M.Comp2, M.Comp3, M.Comp4, M.Comp5,
                                @ProcessingInfo, GETDATE());";
            }
            else if (auditStep == AuditStep.Cleanup)
            {
                // Cleanup keeps only rows whose price was actually changed to something nonzero.
                // For example, CurrentPrice 4.99 with FuturePrice 4.99 is deleted, and FuturePrice
                // 0 is deleted. FuturePrice here is the value from the last merge that ran for
                // this step.
                sql = @"DELETE FROM AuditFuturePriceSteps
                      WHERE MainTableName = @MainTableName
                      AND StepName = @StepName AND (FuturePrice = 0 OR FuturePrice = CurrentPrice);";
            }
            else
            {
                logger.LogWarning("Invalid audit step: {AuditStep}", auditStep);
                // BeforeMinMax and BeforeNoDecreases reach this branch, so passing them throws
                // here. These are the only two values besides the handled ones that the caller
                // passes.
                throw new ArgumentException($"Invalid audit step: {auditStep}", nameof(auditStep));
            }

            await databaseService.ExecuteAsync(sql, parameters);
        }
        catch (SqlException ex) when (ex.Number == 207) // Invalid column name
        {
            logger.LogError(ex, "Invalid column name during audit step {AuditStep} for table {MainTableName}, step {StepName}. Error Code: {ErrorCode}",
                auditStep, mainTableName, stepName, ex.Number);

            throw;
        }
        catch (SqlException ex)
        {
            logger.LogError(ex, "SQL error during audit step {AuditStep} for table {MainTableName}, step {StepName}. Error Code: {ErrorCode}",
                auditStep, mainTableName, stepName, ex.Number);

            throw;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Unexpected error during audit step {AuditStep} for table {MainTableName}, step {StepName}",
                auditStep, mainTableName, stepName);

            throw;
        }
    }


    private async Task CalculateMi9ImpactAsync(string mainTableName, Dictionary<string, List<string>> filters)
    {
        if (!executingStrategy)
        {
            SetSplashScreenState("Calculating Impact...");
        }

        // filter the IC data on the selected category
        string whereMainTableSQL = selectionService.WhereMainTableSQL(filters, "mm");

        var isSingleMainTable = SingleMainTablePolicy.IsSingleMainTable(mainTableName);
        // In aggregate mode all groups share one table, so each group runs separately with
        // @GroupName applied to both the mm rows and the g history rows. An empty group list runs
        // nothing.
        if (isSingleMainTable && databaseService.UseStoreGrouping)
        {
            // Single-main-table (aggregate) mode still has multiple store groups inside one
            // table — run the impact calc once per group with a @GroupName parameter scoping both
            // the margin history and today's price rows to that group (see
            // Mi9DataService.GetCalculateImpactSql). Do NOT pass an empty where/groupName pair.
            string groupWhereSQL = SingleMainTablePolicy.GrainScopeSql(true, "mm.") + " AND mm.StoreGroup = @GroupName";
            // The user filter is wrapped in parentheses so any OR inside it cannot escape the
            // group restriction. For example, group AND (a OR b) rather than group AND a OR b.
            string combinedWhereSQL = string.IsNullOrWhiteSpace(whereMainTableSQL)
                ? groupWhereSQL
                : groupWhereSQL + " AND (" + whereMainTableSQL + ")";
            string perGroupSQL = Mi9DataService.GetCalculateImpactSql(mainTableName, combinedWhereSQL, singleTable: false, groupRowsFilter: SingleMainTablePolicy.GrainScopeSql(true, "g.") + " AND g.StoreGroup = @GroupName");
            var storeGroups = await GetStoreGroupNamesAsync();
            foreach (var group in storeGroups)
            {
                await databaseService.ExecuteAsync(perGroupSQL, new { GroupName = group }, commandTimeout: PricingStepCommandTimeout);
            }
        }
        else
        {
            // In per-store or per-group table mode, the group name comes from the table name, and
            // one statement covers the whole table.
            string getCalculateImpactSQL = Mi9DataService.GetCalculateImpactSql(mainTableName, whereMainTableSQL, isSingleMainTable);
            string groupName = databaseService.GetStoreOrGroupNameFromTableName(mainTableName);
            await databaseService.ExecuteAsync(getCalculateImpactSQL, new { GroupName = groupName }, commandTimeout: PricingStepCommandTimeout);
        }
    }

    private async Task<List<string>> GetStoreGroupNamesAsync()
    {
        return await databaseService.GetStoreGroupNamesAsync();
    }

    private void BringWindowToFront()
    {
        // Headless runs have no window, so the event is never raised.
        if (IsHeadless) return;

        // BeginInvoke queues the raise on the UI dispatcher without waiting for it.
        DispatcherService.BeginInvoke(() =>
        {
            OnBringWindowToFront?.Invoke(this, EventArgs.Empty);
        });
    }
}
