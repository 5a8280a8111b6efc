/*
 * Builds T-SQL text that recomputes a FuturePrice column from a min/max strategy.
 * GetMinMaxCaseExpression picks the lower or higher of FuturePrice and the chosen price-level
 * column. GetPlusMinusSQL appends a percent, cents or dollar adjustment, and GetRoundingExpression
 * snaps the result to a rounding scheme band; rounding points instead step to a neighbouring band.
 * GetFuturePriceEqualsSQL combines these parts into one expression, which GetUpdateSQL,
 * GetPreviewSQL and GetDetailedPreviewSQL embed. SetToPriceLevelEnum must be set first, and table
 * names, where clauses and row counts are inserted into the text as given.
 */
using AlveTro.Common.Enums;
using System.Text;

namespace AlveTro.Models;

public class MinMaxStrategyModel
{
    public int Sequence { get; set; }
    public string? Name { get; set; }
    /// <summary>
    /// CreateDate and LastUpdate default to the local time at construction.
    /// </summary>
    public DateTime CreateDate { get; set; } = DateTime.Now;
    public DateTime LastUpdate { get; set; } = DateTime.Now;
    public MinMaxType MinMaxType { get; set; }
    public SetToPriceLevelEnum SetToPriceLevelEnum { get; set; }
    public bool ApplyRounding { get; set; }
    public string? RoundingSchemeName { get; set; }
    /// <summary>
    /// PlusMinusUnitTypeIndex selects the adjustment: 0 is percent, 1 is rounding points, 2 is
    /// cents and 3 is dollars. PlusMinusIndex 0 means plus, and any other value means minus.
    /// </summary>
    public int PlusMinusUnitTypeIndex { get; set; }
    public int PlusMinusIncrements { get; set; }
    public int PlusMinusIndex { get; set; }
    public bool PlusMinusEnabled { get; set; }

    private string GetPlusMinusSQL()
    {
        // When plus/minus is disabled or the increment count is zero, the suffix is empty and the
        // min/max result is left unchanged.
        if (!PlusMinusEnabled || PlusMinusIncrements == 0)
            return string.Empty;

        var isPlus = PlusMinusIndex == 0;
        // Decimal division keeps the fraction: 10 increments give 10/100 = 0.1, so percent plus
        // renders " * 1.1" and percent minus renders " * 0.9". Invariant formatting keeps '.' as
        // the decimal separator in any culture.
        var increments = (decimal)PlusMinusIncrements;

        // Cents divide by 100, so 25 gives " + 0.25"; dollars use the count as it is, so 25 gives
        // " + 25". Index 1 returns nothing here because GetRoundingPointsExpression builds
        // rounding points.
        return PlusMinusUnitTypeIndex switch
        {
            0 => isPlus ? FormattableString.Invariant($" * {1 + increments / 100}") : FormattableString.Invariant($" * {1 - increments / 100}"), // Percent
            1 => string.Empty, // Rounding Points
            2 => isPlus ? FormattableString.Invariant($" + {increments / 100}") : FormattableString.Invariant($" - {increments / 100}"), // Cents
            3 => isPlus ? FormattableString.Invariant($" + {increments}") : FormattableString.Invariant($" - {increments}"), // Dollars
            _ => string.Empty
        };
    }

    private string GetMinMaxCaseExpression(string mainTableName)
    {
        if (SetToPriceLevelEnum == SetToPriceLevelEnum.NotSet)
            throw new InvalidOperationException("SetToPriceLevelEnum must be set before generating SQL.");

        // Every level maps to its own enum name, and that name is used directly as the column
        // name.
        var priceLevelFieldName = SetToPriceLevelEnum switch
        {
            _ => SetToPriceLevelEnum.ToString()
        };

        // A NULL price-level value becomes 0, so the CASE below treats it as a missing price;
        // FuturePrice itself is not wrapped in ISNULL.
        var priceLevelColumn = $"ISNULL([{mainTableName}].[{priceLevelFieldName}], 0)";
        var futurePriceColumn = $"[{mainTableName}].[FuturePrice]";

        // Zero counts as no price: if one side is 0 the other side wins, and the result is 0 only
        // when both are 0. For Min, FuturePrice 12 and level 10 give 10, and FuturePrice 0 and
        // level 10 also give 10. Any MinMaxType other than Min takes the higher-price CASE below.
        if (MinMaxType == MinMaxType.Min)
            return $@"CASE 
            WHEN {futurePriceColumn} = 0 AND {priceLevelColumn} = 0 THEN 0
            WHEN {futurePriceColumn} = 0 THEN {priceLevelColumn}
            WHEN {priceLevelColumn} = 0 THEN {futurePriceColumn}
            WHEN {futurePriceColumn} <= {priceLevelColumn} THEN {futurePriceColumn}
            ELSE {priceLevelColumn}
        END";

        return $@"CASE 
            WHEN {futurePriceColumn} = 0 AND {priceLevelColumn} = 0 THEN 0
            WHEN {futurePriceColumn} = 0 THEN {priceLevelColumn}
            WHEN {priceLevelColumn} = 0 THEN {futurePriceColumn}
            WHEN {futurePriceColumn} >= {priceLevelColumn} THEN {futurePriceColumn}
            ELSE {priceLevelColumn}
        END";
    }

    private string GetRoundingExpression(string priceExpression)
    {
        // Rounds the price to two places, then takes SetAmount from the matching scheme detail
        // with the lowest FromAmount whose range contains that price. If no row matches, ISNULL
        // keeps the rounded price. Apostrophes in the scheme name are doubled so the name stays a
        // single string literal.
        return $@"(
        SELECT ISNULL(rd.SetAmount, calc.RoundedPrice)
        FROM (
            SELECT ROUND({priceExpression}, 2) AS RoundedPrice
        ) calc
        OUTER APPLY (
            SELECT TOP 1 rd.SetAmount
            FROM RoundingScheme rs
            INNER JOIN RoundingSchemeDetail rd 
                ON rd.RoundingScheme_ID = rs.ID
            WHERE rs.SchemeName = '{RoundingSchemeName?.Replace("'", "''")}'
              AND calc.RoundedPrice BETWEEN rd.FromAmount AND rd.ToAmount
            ORDER BY rd.FromAmount
        ) rd
    )";
    }

    private string GetRoundingPointsExpression(string mainTableName)
    {
        // Rounding points skip the plus/minus suffix. The min/max price finds its band r1, and the
        // result is the SetAmount of band r2, whose LevelIndex is r1's plus or minus
        // PlusMinusIncrements. For example, a price of 10.37 in LevelIndex 5 with plus 2 returns
        // the SetAmount of LevelIndex 7. If no such band exists, the rounded price is kept.
        var direction = PlusMinusIndex == 0 ? "+" : "-";
        var priceExpression = GetMinMaxCaseExpression(mainTableName);

        return $@"(
        SELECT ISNULL(r2.SetAmount, calc.RoundedPrice)
        FROM (
            SELECT ROUND({priceExpression}, 2) AS RoundedPrice
        ) calc
        OUTER APPLY (
            SELECT TOP 1 r2.SetAmount
            FROM RoundingScheme rs
            INNER JOIN RoundingSchemeDetail r1 
                ON r1.RoundingScheme_ID = rs.ID
            INNER JOIN RoundingSchemeDetail r2 
                ON r2.RoundingScheme_ID = rs.ID
                AND r2.LevelIndex = r1.LevelIndex {direction} {PlusMinusIncrements}
            WHERE rs.SchemeName = '{RoundingSchemeName?.Replace("'", "''")}'
              AND calc.RoundedPrice BETWEEN r1.FromAmount AND r1.ToAmount
            ORDER BY r1.FromAmount
        ) r2
    )";
    }

    public string GetFuturePriceEqualsSQL(string mainTableName)
    {
        // A null or empty table name throws ArgumentNullException; this also applies to
        // GetUpdateSQL, which calls this method first.
        if (string.IsNullOrEmpty(mainTableName))
            throw new ArgumentNullException(nameof(mainTableName));

        if (SetToPriceLevelEnum == SetToPriceLevelEnum.NotSet)
            throw new InvalidOperationException("SetToPriceLevelEnum must be set before generating SQL.");

        // Handle Rounding Points separately
        var hasRoundingPoints = PlusMinusEnabled && PlusMinusUnitTypeIndex == 1;
        // Rounding points need PlusMinusEnabled with unit type 1 and also a selected scheme,
        // because the step moves between that scheme's bands.
        if (hasRoundingPoints)
        {
            if (!ApplyRounding || string.IsNullOrEmpty(RoundingSchemeName))
                throw new InvalidOperationException("Rounding Points requires a Rounding Scheme to be selected.");

            return GetRoundingPointsExpression(mainTableName);
        }

        // Build the FuturePrice calculation expression
        var minMaxCaseExpression = GetMinMaxCaseExpression(mainTableName);
        var plusMinusPart = GetPlusMinusSQL();

        // Build the pricing expression (priceExpression)
        string priceExpression;
        // With rounding, the order is min/max, then the adjustment, then the scheme lookup. For
        // example, a min/max price of 10 with plus 10 percent becomes ROUND(10 * 1.1, 2) = 11.00
        // before the band lookup.
        if (ApplyRounding && !string.IsNullOrEmpty(RoundingSchemeName))
        {
            // Construct the inner arithmetic for the rounding expression (without outer brackets)
            var innerExpression = string.IsNullOrEmpty(plusMinusPart)
                ? minMaxCaseExpression
                : $"({minMaxCaseExpression}{plusMinusPart})";

            priceExpression = GetRoundingExpression(innerExpression);
        }
        else
        {
            // No rounding — just apply plus/minus when present
            priceExpression = string.IsNullOrEmpty(plusMinusPart)
                ? $"({minMaxCaseExpression})"
                : $"({minMaxCaseExpression}{plusMinusPart})";
        }

        return priceExpression;
    }

    public string GetUpdateSQL(string mainTableName, string whereClause, string? loadedSavedSelectionNumber = null)
    {
        // Apostrophes in loadedSavedSelectionNumber are doubled before the value is spliced into
        // string literals; whereClause is appended as given.
        var calculatedFuturePrice = GetFuturePriceEqualsSQL(mainTableName);
        loadedSavedSelectionNumber = loadedSavedSelectionNumber?.Replace("'", "''");

        // Build the optional column updates
        var extraColumnsSQL = string.IsNullOrEmpty(loadedSavedSelectionNumber)
            ? string.Empty
            : $", \r\n            PSRule =  CASE \r\n        WHEN RIGHT(RTRIM(ISNULL(PSRule, '')), LEN('+{loadedSavedSelectionNumber}|')) = '+{loadedSavedSelectionNumber}|'\r\n            THEN PSRule\r\n        ELSE \r\n            LTRIM(RTRIM(\r\n                CASE \r\n                    WHEN RIGHT(RTRIM(ISNULL(PSRule, '')), 1) IN ('|', '+')\r\n                        THEN LEFT(RTRIM(ISNULL(PSRule, '')), LEN(RTRIM(ISNULL(PSRule, ''))) - 1)\r\n                    ELSE ISNULL(PSRule, '')\r\n                END\r\n            )) +\r\n            CASE \r\n                WHEN LEN(LTRIM(RTRIM(\r\n                    CASE \r\n                        WHEN RIGHT(RTRIM(ISNULL(PSRule, '')), 1) IN ('|', '+')\r\n                            THEN LEFT(RTRIM(ISNULL(PSRule, '')), LEN(RTRIM(ISNULL(PSRule, ''))) - 1)\r\n                        ELSE ISNULL(PSRule, '')\r\n                    END\r\n                ))) = 0 THEN ''\r\n                ELSE ''\r\n            END + '+{loadedSavedSelectionNumber}|'\r\n            END,\r\n            PSRuleHistory = CASE \r\n        WHEN RIGHT(RTRIM(ISNULL(PSRuleHistory, '')), LEN('+{loadedSavedSelectionNumber}|')) = '+{loadedSavedSelectionNumber}|'\r\n            THEN PSRuleHistory\r\n        ELSE \r\n            -- Compute trimmed base\r\n            LTRIM(RTRIM(\r\n                CASE \r\n                    WHEN RIGHT(RTRIM(ISNULL(PSRuleHistory, '')), 1) = '|'\r\n                        THEN LEFT(RTRIM(ISNULL(PSRuleHistory, '')), LEN(RTRIM(ISNULL(PSRuleHistory, ''))) - 1)\r\n                    ELSE ISNULL(PSRuleHistory, '')\r\n                END\r\n            )) +\r\n            CASE \r\n                WHEN LEN(LTRIM(RTRIM(\r\n                    CASE \r\n                        WHEN RIGHT(RTRIM(ISNULL(PSRuleHistory, '')), 1) = '|'\r\n                            THEN LEFT(RTRIM(ISNULL(PSRuleHistory, '')), LEN(RTRIM(ISNULL(PSRuleHistory, ''))) - 1)\r\n                        ELSE ISNULL(PSRuleHistory, '')\r\n                    END\r\n                ))) = 0 THEN ''\r\n                ELSE ''\r\n            END +\r\n            '+{loadedSavedSelectionNumber}|'\r\n    END";


        var sql = new StringBuilder();
        sql.AppendLine($"UPDATE [{mainTableName}]");
        // With a selection number N, PSRule and PSRuleHistory get "+N|" appended unless they
        // already end with it. Before appending, PSRule drops one trailing '|' or '+', while
        // PSRuleHistory drops only a trailing '|'. For example, with N = 5, "A+3|" becomes
        // "A+3+5|", and "A+5|" stays as it is.
        sql.AppendLine($"SET FuturePrice = {calculatedFuturePrice}{extraColumnsSQL}");

        // An empty where clause leaves the UPDATE without a WHERE, so it covers every row of the
        // table.
        if (!string.IsNullOrEmpty(whereClause))
            sql.AppendLine($"WHERE {whereClause}");

        return sql.ToString();
    }

    public string GetPreviewSQL(string mainTableName, string whereClause, int topN = 100)
    {
        if (string.IsNullOrEmpty(mainTableName))
            throw new ArgumentNullException(nameof(mainTableName));

        if (SetToPriceLevelEnum == SetToPriceLevelEnum.NotSet)
            throw new InvalidOperationException("SetToPriceLevelEnum must be set before generating SQL.");

        var calculatedFuturePrice = GetFuturePriceEqualsSQL(mainTableName);
        var sql = new StringBuilder();

        // The level column alias is named after SetToPriceLevelEnum, so the Margin level gives
        // [Margin_Price].
        sql.AppendLine($"SELECT TOP {topN}");
        sql.AppendLine($"    [{mainTableName}].[SKU],");
        sql.AppendLine($"    [{mainTableName}].[Description],");
        sql.AppendLine($"    [{mainTableName}].[CurrentPrice] AS [Current_Price],");
        sql.AppendLine($"    [{mainTableName}].[FuturePrice] AS [Old_Future_Price],");
        sql.AppendLine($"    [{mainTableName}].[{SetToPriceLevelEnum}] AS [{SetToPriceLevelEnum}_Price],");
        sql.AppendLine($"    {calculatedFuturePrice} AS [New_Future_Price],");
        sql.AppendLine($"    CAST({calculatedFuturePrice} - [{mainTableName}].[FuturePrice] AS DECIMAL(18,2)) AS [Amount_Change],");
        sql.AppendLine("    CASE ");
        // A zero old FuturePrice reports 0.00 percent instead of dividing by zero. Otherwise, an
        // old price of 10 and a new price of 11 give (11 − 10) / 10 × 100 = 10.00.
        sql.AppendLine($"        WHEN [{mainTableName}].[FuturePrice] = 0 THEN 0.00");
        sql.AppendLine($"        ELSE CAST(ROUND((CAST({calculatedFuturePrice} AS DECIMAL(18,2)) - CAST([{mainTableName}].[FuturePrice] AS DECIMAL(18,2))) / CAST([{mainTableName}].[FuturePrice] AS DECIMAL(18,2)) * 100, 2) AS DECIMAL(18,2))");
        sql.AppendLine("    END AS [Percent_Change],");
        // The strategy name has its apostrophes doubled so it reads as a single literal.
        sql.AppendLine($"    '{Name?.Replace("'", "''")}' AS [Strategy_Name],");
        sql.AppendLine($"    '{MinMaxType}' AS [Min_Max_Type]");
        sql.AppendLine($"FROM [{mainTableName}]");

        if (!string.IsNullOrEmpty(whereClause))
            sql.AppendLine($"WHERE {whereClause}");

        sql.AppendLine($"ORDER BY [{mainTableName}].[SKU]");

        return sql.ToString();
    }

    public string GetDetailedPreviewSQL(string mainTableName, string whereClause, int topN = 5)
    {
        if (string.IsNullOrEmpty(mainTableName))
            throw new ArgumentNullException(nameof(mainTableName));

        if (SetToPriceLevelEnum == SetToPriceLevelEnum.NotSet)
            throw new InvalidOperationException("SetToPriceLevelEnum must be set before generating SQL.");

        // The min/max, plus/minus and final expressions each become their own column, so each step
        // of the calculation can be read side by side.
        var minMaxResult = GetMinMaxCaseExpression(mainTableName);
        var plusMinusPart = GetPlusMinusSQL();
        var finalResult = GetFuturePriceEqualsSQL(mainTableName);

        var hasRoundingPoints = PlusMinusEnabled && PlusMinusUnitTypeIndex == 1;
        var hasRounding = ApplyRounding && !string.IsNullOrEmpty(RoundingSchemeName);

        var sql = new StringBuilder();
        sql.AppendLine($"SELECT TOP {topN}");
        sql.AppendLine($"    [{mainTableName}].[SKU],");
        sql.AppendLine($"    [{mainTableName}].[Description],");
        sql.AppendLine($"    [{mainTableName}].[CurrentPrice] AS [1_Current_Price],");
        sql.AppendLine($"    [{mainTableName}].[FuturePrice] AS [2_Old_Future_Price],");
        sql.AppendLine($"    [{mainTableName}].[{SetToPriceLevelEnum}] AS [3_{SetToPriceLevelEnum}],");
        sql.AppendLine($"    {minMaxResult} AS [4_MinMax_Result],");

        // Column 5 appears only for percent, cents or dollar adjustments, and with zero increments
        // it repeats the min/max result. For example, plus 10 percent gives the alias
        // [5_After_Plus_10_Percent].
        if (PlusMinusEnabled && !hasRoundingPoints)
        {
            var preRoundingComplete = string.IsNullOrEmpty(plusMinusPart)
                ? minMaxResult
                : $"({minMaxResult}{plusMinusPart})";

            var unitType = PlusMinusUnitTypeIndex switch
            {
                0 => "Percent",
                2 => "Cents",
                3 => "Dollars",
                _ => "Unknown"
            };

            sql.AppendLine($"    {preRoundingComplete} AS [5_After_{(PlusMinusIndex == 0 ? "Plus" : "Minus")}_{PlusMinusIncrements}_{unitType}],");
        }

        // Exactly one final-price column is added: 6_After_Rounding, 6_Final_Price, or
        // 5_After_Rounding_Points for rounding points.
        if (hasRounding && !hasRoundingPoints)
        {
            sql.AppendLine($"    {finalResult} AS [6_After_Rounding],");
        }
        else if (!hasRounding && !hasRoundingPoints)
        {
            sql.AppendLine($"    {finalResult} AS [6_Final_Price],");
        }

        // Special case for Rounding Points — show the final result once
        if (hasRoundingPoints)
        {
            sql.AppendLine($"    {finalResult} AS [5_After_Rounding_Points],");
        }

        sql.AppendLine($"    CAST({finalResult} - [{mainTableName}].[FuturePrice] AS DECIMAL(18,2)) AS [Amount_Change],");
        sql.AppendLine("    CASE ");
        sql.AppendLine($"        WHEN [{mainTableName}].[FuturePrice] = 0 THEN 0.00");
        sql.AppendLine($"        ELSE CAST(ROUND((CAST({finalResult} AS DECIMAL(18,2)) - CAST([{mainTableName}].[FuturePrice] AS DECIMAL(18,2))) / CAST([{mainTableName}].[FuturePrice] AS DECIMAL(18,2)) * 100, 2) AS DECIMAL(18,2))");
        sql.AppendLine("    END AS [Percent_Change]");
        sql.AppendLine($"FROM [{mainTableName}]");

        if (!string.IsNullOrEmpty(whereClause))
        {
            sql.AppendLine($"--Customize this WHERE Clause for Specific Results");
            sql.AppendLine($"WHERE {whereClause}");
        }


        // Rows with the largest absolute change from the old FuturePrice come first.
        sql.AppendLine($"ORDER BY ABS({finalResult} - [{mainTableName}].[FuturePrice]) DESC");

        return sql.ToString();
    }
}
