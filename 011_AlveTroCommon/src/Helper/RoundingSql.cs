using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace AlveTro.Common.Helper;

/// <summary>
/// Builds T-SQL text for the pricing steps. Table names, step names, scheme names and WHERE
/// fragments are spliced in as text, so callers supply them already fit for SQL.
/// </summary>
public class RoundingSql
{
    /// <summary>
    /// The Price > 0 guard for FuturePrice. Appended to the WHERE clause of the FuturePrice-setting
    /// statements so a row whose future price rounds (or computes) to zero or below is not written
    /// and keeps the value it already had.
    /// </summary>
    public static string ZeroPriceGuard(string setFuturePriceSql)
        => $"ROUND({setFuturePriceSql}, 2) > 0";

    /// <summary>
    /// The caller's filter without a leading WHERE keyword (in any case), so it can follow the
    /// statement's own WHERE or AND. A WHERE later in the text, as in a subquery, is kept.
    /// </summary>
    private static string WithoutLeadingWhere(string whereSQL)
        => Regex.Replace(whereSQL, @"^\s*WHERE\b", string.Empty, RegexOptions.IgnoreCase);

    /// <summary>
    /// Escapes Like wildcard characters (%, _, [) so an arbitrary string is compared literally.
    /// The backslash escape character itself is escaped first so it cannot accidentally escape
    /// the wildcards added afterwards. Callers must emit "ESCAPE '\'" alongside these patterns.
    /// </summary>
    public static string EscapeLikePattern(string value)
    {
        // Null and empty input come back unchanged.
        if (string.IsNullOrEmpty(value))
            return value;
        // The backslash goes first. Escaping it after the wildcards would double the backslashes
        // just added in front of them.
        return value.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_").Replace("[", "\\[");
    }

    /// <summary>
    /// Appends a step name to PSRuleHistory (separated by '|') unless the history already ends with it.
    /// Uses Like with an escaped literal, so a step name containing a Like wildcard cannot
    /// false-positive the membership check.
    /// </summary>
    public static string AppendPsRuleHistorySql(string escapedStepName)
    {
        // The pattern gets the Like-escaped form, and the appended text below gets the plain
        // quote-escaped form. So "A_B" is matched as "A\_B" but stored as "A_B|".
        var escaped = EscapeLikePattern(escapedStepName);
        // The Like test only checks the end of the history, so "A|B|" followed by step A still
        // appends to give "A|B|A|". Only a step repeated back to back is skipped.
        return
            "CASE WHEN ISNULL(PSRuleHistory,'') LIKE '%" + escaped + "|' ESCAPE '\\' " +
            "THEN ISNULL(PSRuleHistory,'') " +
            "ELSE ISNULL(PSRuleHistory,'') + '" + escapedStepName + "|' END";
    }

    /// <summary>
    /// Shared predicate for PSRule/PSRuleHistory matching: an exact PSRule match, a plain
    /// PSRuleHistory member ("STEP|"), or an indexed repeat ("STEP+N|" history, "STEP+N" current).
    /// Parameters:
    ///   @Pattern      '%|STEP|%'      Like pattern, PSRuleHistory member
    ///   @MinMaxPattern '%|STEP+%|%'    Like pattern, any indexed ("+N") PSRuleHistory member
    ///   @Step         'STEP'          exact PSRule match
    ///   @MinMaxStep   'STEP+%'        Like pattern, any indexed current PSRule ("STEP+N")
    /// </summary>
    public static string PsRuleTouchedPredicate() =>
        "(\r\n" +
        "       '|' + ISNULL(PSRuleHistory,'') LIKE @Pattern       ESCAPE '\\'\r\n" +
        "    OR '|' + ISNULL(PSRuleHistory,'') LIKE @MinMaxPattern ESCAPE '\\'\r\n" +
        "    OR ISNULL(PSRule,'') = @Step\r\n" +
        "    OR ISNULL(PSRule,'') LIKE @MinMaxStep                 ESCAPE '\\'\r\n" +
        ")";

    /// <summary>
    /// True when no step has ever been recorded in PSRuleHistory for the row.
    /// </summary>
    public static string NoRuleTouchedPredicate() =>
        "ISNULL([PSRuleHistory], '') = ''";

    /// <summary>
    /// The "did not price" condition: the row has no current step (PSRule blank), or its
    /// future price is 0 and it has no cost.
    /// </summary>
    public static string UnpricedPredicate(string safeCostSql) =>
        $"ISNULL([PSRule], '') = '' OR (ISNULL([FuturePrice], 0) = 0 AND {safeCostSql} = 0)";

    /// <summary>
    /// The reason text for a row that satisfies UnpricedPredicate.
    /// </summary>
    public static string UnpricedReasonSql(string safeCostSql) =>
        $"CASE WHEN {NoRuleTouchedPredicate()} AND {safeCostSql} = 0 THEN 'No step selected it, and it has no cost'\r\n" +
        $"     WHEN {NoRuleTouchedPredicate()}                       THEN 'No step selected it'\r\n" +
        "     ELSE 'A step selected it but it has no cost, so no margin price could be calculated'\r\nEND";

    /// <summary>
    /// Parameters for PsRuleTouchedPredicate(), including the "+%"-suffixed step name for the
    /// current-PSRule indexed match.
    /// </summary>
    public static PsRuleTouchedParameters PsRuleTouchedParameterValues(string stepName)
    {
        // Step stays unescaped because it is compared with "=". The other three are Like patterns
        // and need the escaped text.
        var escaped = EscapeLikePattern(stepName);
        return new PsRuleTouchedParameters(
            Pattern: "%|" + escaped + "|%",
            MinMaxPattern: "%|" + escaped + "+%|%",
            Step: stepName,
            MinMaxStep: escaped + "+%");
    }

    /// <summary>
    /// Records the step on rows the zero-price guard rejects. These are the rows a FuturePrice
    /// update would skip, so they still show which step selected them.
    /// </summary>
    public static string StampUnpricedPsRuleSql(string mainTableName, string stepName, string setFuturePriceSql,
        string scopeWhereSql = "")
    {
        // Single quotes are doubled because the step name is embedded as a SQL string literal.
        var escapedStepName = stepName.Replace("'", "''");
        var scopeClause = string.IsNullOrWhiteSpace(scopeWhereSql) ? string.Empty : $" AND ({scopeWhereSql})";
        return $@"UPDATE [{mainTableName}]
SET PSRule = '{escapedStepName}',
    PSRuleHistory = {AppendPsRuleHistorySql(escapedStepName)}
WHERE NOT ({ZeroPriceGuard(setFuturePriceSql)}){scopeClause}";
    }

    public static string Rounding_Increment_old(
        string mainTableName,
        string setFuturePriceSql,
        decimal incrementAmount,
        int incrementRoundingMethodIndex,
        string whereSQL = "",
        string adjustment = "")
    {
        // Clean up input strings
        setFuturePriceSql = setFuturePriceSql.Replace("\r\n", string.Empty);
        // The adjustment is appended straight after the price expression inside ROUND. It must
        // therefore begin with an operator, for example "+0.05".
        adjustment = adjustment.Replace("\r\n", string.Empty);

        // Construct the rounding function call
        var roundingCall = $@"ISNULL(dbo.GetIncrementRoundedValue(
       ROUND({setFuturePriceSql}{adjustment},2), 
       {incrementAmount.ToString(CultureInfo.InvariantCulture)}, 
       {incrementRoundingMethodIndex.ToString(CultureInfo.InvariantCulture)}, 
       0,
       0),0)";

        // Build the SQL string properly
        var sql = new StringBuilder();
        sql.AppendLine($" UPDATE  [{mainTableName}] ");
        sql.AppendLine($" SET   FuturePrice = {roundingCall} ");
        sql.Append(", ");
        sql.Append(SetFuturePriceVariancesSQL(roundingCall, mainTableName));
        sql.AppendLine($" FROM  [{mainTableName}] ");

        if (!string.IsNullOrEmpty(whereSQL))
        {
            // This check is case-sensitive. A lowercase "where" is kept and ends up as "WHERE
            // where ...".
            if (whereSQL.Contains("WHERE"))
            {
                whereSQL = Regex.Replace(whereSQL, @"^\s*WHERE\b", string.Empty);
            }

            sql.AppendLine($" WHERE {whereSQL.Trim()} ");
        }

        return sql.ToString();

    }

    /// <summary>
    /// The final two arguments to GetIncrementRoundedValue are always 0. The increment and method
    /// index are written with the invariant culture, without group separators or rounding.
    /// </summary>
    public static string Rounding_Increment(
        string mainTableName,
        string setFuturePriceSql,
        decimal incrementAmount,
        int incrementRoundingMethodIndex,
        string whereSQL = "",
        string adjustment = "")
    {
        // Clean up input strings
        setFuturePriceSql = setFuturePriceSql.Replace("\r\n", string.Empty);
        adjustment = adjustment.Replace("\r\n", string.Empty);

        // Construct the rounding function call
        var roundingCall = $@"ISNULL(dbo.GetIncrementRoundedValue(
           ROUND({setFuturePriceSql}{adjustment},2), 
           {incrementAmount.ToString(CultureInfo.InvariantCulture)}, 
           {incrementRoundingMethodIndex.ToString(CultureInfo.InvariantCulture)}, 
           0,
           0),0)";

        var whereClause = string.Empty;

        if (!string.IsNullOrEmpty(whereSQL))
        {
            // This check ignores case, unlike the older overload, so "where" is stripped too.
            if (whereSQL.Contains("WHERE", StringComparison.OrdinalIgnoreCase))
            {
                whereSQL = WithoutLeadingWhere(whereSQL);
            }

            whereClause = "WHERE " + whereSQL.Trim();
        }

        // Build the SQL string directly with formatting
        return $@" UPDATE [{mainTableName}]
 SET   FuturePrice = {roundingCall},
 {SetFuturePriceVariancesSQL(roundingCall, mainTableName)}
 FROM  [{mainTableName}]
 {whereClause}";
    }

    public static string Rounding_Basic(
        string mainTableName,
        string setFuturePriceSql,
        string roundingSchemeName,
        string whereSQL = "",
        bool noDecreases = false)
    {
        // Outside the no-decreases path, the variance columns always use this expression, the same
        // one written to FuturePrice.
        var setExprUpperLimit =
            "CASE WHEN @upperLimit > 0 AND ISNULL(OriginalRounding.SetAmount, 0) >= @upperLimit " +
            "THEN ROUND(" + setFuturePriceSql + ", 2) " +
            "ELSE ISNULL(OriginalRounding.SetAmount, 0) END";
        // Raising to CurrentPrice applies only inside the scheme's limit. At or above @upperLimit
        // the row's own rounded price is used, even if it is lower.
        var setExprNoDecreases = $@"CASE
    WHEN @upperLimit > 0 AND ISNULL(OriginalRounding.SetAmount, 0) >= @upperLimit
        THEN ROUND({setFuturePriceSql}, 2)
    WHEN ISNULL(OriginalRounding.SetAmount, 0) < ISNULL([{mainTableName}].CurrentPrice, 0)
        THEN ISNULL([{mainTableName}].CurrentPrice, 0)
    ELSE ISNULL(OriginalRounding.SetAmount, 0)
END";
        // @upperLimit (RoundingScheme.UpperLimit) = 0 means "unlimited"; otherwise, when the scheme's
        // set amount reaches it, the row's own price rounded to two decimals is used instead.

        var roundingCall = noDecreases ? setExprNoDecreases : setExprUpperLimit;

        // Unlike the increment overloads, this call is not null-checked, so a null whereSQL throws
        // here.
        if (whereSQL.Contains("WHERE", StringComparison.OrdinalIgnoreCase))
        {
            whereSQL = WithoutLeadingWhere(whereSQL);
        }

        // The guard keeps rows whose source price rounds to 0 or below untouched.
        // StampUnpricedPsRuleSql marks those rows instead.
        var priceGuard = ZeroPriceGuard(setFuturePriceSql);
        var whereClause = string.IsNullOrEmpty(whereSQL)
            ? "WHERE " + priceGuard
            : "WHERE " + whereSQL.Trim() + " AND " + priceGuard;

        // If no scheme name matches, @roundingSchemeID stays NULL and the join finds no detail
        // rows. Every guarded row then gets FuturePrice 0, or CurrentPrice when noDecreases is
        // set.
        return $@"DECLARE @roundingSchemeID int
DECLARE @upperLimit decimal(18,2) = 0
SELECT @roundingSchemeID = ID, @upperLimit = ISNULL(UpperLimit, 0)
FROM RoundingScheme
WHERE LTRIM(RTRIM(SchemeName)) = LTRIM(RTRIM('{roundingSchemeName.Replace("'", "''")}'))

UPDATE [{mainTableName}]
SET   FuturePrice = {roundingCall},
{SetFuturePriceVariancesSQL(roundingCall, mainTableName)}
FROM  [{mainTableName}]
LEFT OUTER JOIN (
    SELECT LevelIndex, FromAmount, ToAmount, SetAmount
    FROM RoundingSchemeDetail
    WHERE RoundingScheme_ID = @roundingSchemeID
) AS OriginalRounding
    ON ROUND({setFuturePriceSql},2) >= OriginalRounding.FromAmount
   AND ROUND({setFuturePriceSql},2) <= OriginalRounding.ToAmount
{whereClause}";
    }

    /// <summary>
    /// The option is "prefix~CODEnnn". The first 7 characters choose the action and the rest is the
    /// unit count. For example "x~ADDPOIN2" means move up two scheme levels.
    /// </summary>
    public static string GetPlusMinusOptionSQL(
    string mainTableName,
    string plusminusOption,
    string setFuturePriceEquals,      // FuturePrice = ...
    string roundingName,
    string whereSQL,
    bool noDecreases)
    {
        string action = null;
        decimal? units = null;

        var parts = plusminusOption?.Split('~');
        if (parts != null && parts.Length > 1)
        {
            var code = parts[1];
            // A code shorter than 7 characters, an unknown action, or unparsable units all give an
            // empty string, meaning no SQL.
            if (code.Length >= 7)
            {
                action = code.Substring(0, 7);
                if (decimal.TryParse(code.Substring(7), out var val))
                    units = val;
            }
        }

        if (string.IsNullOrEmpty(action))
            return string.Empty;

        switch (action)
        {
            // Points (index-based, RoundingSchemeDetail rows ordered by LevelIndex)
            case "ADDPOIN":
                // Units are parsed with the current culture, so "1,5" and "1.5" can read
                // differently between locales.
                if (units != null)
                    return Rounding_PlusMinus_RoundingPoints(
                        mainTableName, setFuturePriceEquals, roundingName,
                        whereSQL, units.Value, noDecreases);
                break;
            case "SUBPOIN":
                if (units != null)
                    return Rounding_PlusMinus_RoundingPoints(
                        mainTableName, setFuturePriceEquals, roundingName,
                        whereSQL, units.Value * -1, noDecreases);
                break;

            // Percent / Dollar / Cent options apply the scheme's basic rounding only.
            case "ADDPERC":
                if (units != null)
                    return Rounding_Basic(mainTableName, setFuturePriceEquals,
                        roundingName, whereSQL, noDecreases);
                break;
            case "SUBPERC":
                if (units != null)
                    return Rounding_Basic(mainTableName, setFuturePriceEquals,
                        roundingName, whereSQL, noDecreases);
                break;
            case "ADDDOLL":
                if (units != null)
                    return Rounding_Basic(mainTableName, setFuturePriceEquals,
                        roundingName, whereSQL, noDecreases);
                break;
            case "SUBDOLL":
                if (units != null)
                    return Rounding_Basic(mainTableName, setFuturePriceEquals,
                        roundingName, whereSQL, noDecreases);
                break;
            case "ADDCENT":
                if (units != null)
                    return Rounding_Basic(mainTableName, setFuturePriceEquals,
                        roundingName, whereSQL, noDecreases);
                break;
            case "SUBCENT":
                if (units != null)
                    return Rounding_Basic(mainTableName, setFuturePriceEquals,
                        roundingName, whereSQL, noDecreases);
                break;
        }
        return string.Empty;
    }
    /// <summary>
    /// Finds the scheme level the price falls in, then takes SetAmount from the level
    /// plusMinusUnits away, clamped to between 1 and the highest LevelIndex. For example, at level
    /// 3 with +2 and a maximum of 4, level 4 is used.
    /// </summary>
    public static string Rounding_PlusMinus_RoundingPoints(
    string mainTableName,
    string setFuturePriceSql,
    string roundingSchemeName,
    string whereSQL,
    decimal plusMinusUnits,
    bool noDecreases)
    {

        // Simplify if no adjustment is needed
        if (plusMinusUnits == 0)
            return Rounding_Basic(mainTableName, setFuturePriceSql, roundingSchemeName, whereSQL, noDecreases);

        // Strip leading WHERE so it can be appended after AND
        if (!string.IsNullOrEmpty(whereSQL) && whereSQL.Contains("WHERE", StringComparison.OrdinalIgnoreCase))
            whereSQL = WithoutLeadingWhere(whereSQL);

        // Rows with no matching level survive the RIGHT OUTER JOIN with a NULL NewRounding, so
        // they get FuturePrice 0 unless noDecreases lifts them to CurrentPrice.
        var priceGuard = ZeroPriceGuard(setFuturePriceSql);
        var whereClause = string.IsNullOrEmpty(whereSQL)
            ? " WHERE " + priceGuard
            : " WHERE " + whereSQL.Trim() + " AND " + priceGuard;

        var setExpr = noDecreases
            ? $@"CASE
    WHEN ISNULL(NewRounding.SetAmount,0) < ISNULL([{mainTableName}].CurrentPrice,0)
         THEN ISNULL([{mainTableName}].CurrentPrice,0)
    ELSE ISNULL(NewRounding.SetAmount,0)
END"
            : "ISNULL(NewRounding.SetAmount,0)";

        // @plusMinus is an int, so fractional units are truncated when the SET converts them. Here
        // the price is matched against FromAmount..ToAmount.
        return $@"DECLARE @plusMinus int;
DECLARE @roundingSchemeID int;
DECLARE @maxIndex int;
DECLARE @maxAmount decimal(18,2);

SET @plusMinus = {plusMinusUnits};
SELECT @roundingSchemeID = ID 
FROM RoundingScheme 
WHERE LTRIM(RTRIM(SchemeName)) = LTRIM(RTRIM('{roundingSchemeName.Replace("'", "''")}'));

SELECT @MaxIndex = MAX(LevelIndex) 
FROM RoundingSchemeDetail 
WHERE RoundingScheme_ID = @roundingSchemeID;

SELECT @maxAmount = MAX(ToAmount) 
FROM RoundingSchemeDetail 
WHERE RoundingScheme_ID = @roundingSchemeID;

UPDATE [{mainTableName}]
SET FuturePrice = {setExpr},
{SetFuturePriceVariancesSQL(setExpr, mainTableName)}
FROM (
    SELECT LevelIndex as OriginalIndex, FromAmount, ToAmount, SetAmount
    FROM RoundingSchemeDetail AS RoundingSchemeDetail_1
    WHERE RoundingScheme_ID = @roundingSchemeID
) AS NewRounding
INNER JOIN (
    SELECT LevelIndex, FromAmount, ToAmount, SetAmount
    FROM RoundingSchemeDetail
    WHERE RoundingScheme_ID = @roundingSchemeID
) AS OriginalRounding
    ON NewRounding.OriginalIndex = 
        CASE 
            WHEN (OriginalRounding.LevelIndex + @plusMinus) < 1 THEN 1
            WHEN (OriginalRounding.LevelIndex + @plusMinus) > @maxIndex THEN @maxIndex
            ELSE (OriginalRounding.LevelIndex + @plusMinus)
        END
RIGHT OUTER JOIN [{mainTableName}]
    ON ROUND({setFuturePriceSql},2) >= OriginalRounding.FromAmount 
   AND ROUND({setFuturePriceSql},2) <= OriginalRounding.ToAmount
{whereClause}";
    }

    /// <summary>
    /// The price is tax-inclusive, so it is divided by the tax rate first. A NULL rate counts as 1
    /// and a zero rate makes the result NULL. A zero price yields 0.99. Example: price 11, rate 1.1
    /// and cost 6 give 1 - 6/10 = 0.4.
    /// </summary>
    public static string InlineMargin(string priceSql, string costSql, string taxRateSql) =>
$@"CONVERT(DECIMAL(18,4), CASE WHEN COALESCE(CONVERT(DECIMAL(18,2), {priceSql}), 0) <> 0 " +
$"THEN 1 - (ISNULL(CONVERT(DECIMAL(18,2), {costSql}), 0) / (COALESCE(CONVERT(DECIMAL(18,2), {priceSql}), 0) / NULLIF(ISNULL(CONVERT(DECIMAL(18,4), {taxRateSql}), 1), 0))) " +
$"ELSE 0.9900 END)";

    /// <summary>
    /// A zero or NULL future price falls back to the current price, so a cleared row reports the
    /// current margin.
    /// </summary>
    public static string InlineFuturePriceMargin(string currentPriceSql, string futurePriceSql, string costSql, string taxRateSql) =>
        InlineMargin($"CASE WHEN COALESCE(CONVERT(DECIMAL(18,2), {futurePriceSql}), 0) <> 0 THEN CONVERT(DECIMAL(18,2), {futurePriceSql}) ELSE CONVERT(DECIMAL(18,2), {currentPriceSql}) END",
            costSql,
            taxRateSql);

    public static string InlineLast12(string table) =>
        "CONVERT(DECIMAL(18,2), " + string.Join(" + ", Enumerable.Range(1, 12).Select(i => $"ISNULL(CONVERT(DECIMAL(18,2), [{table}].History{i}), 0)")) + ")";

    /// <summary>
    /// "Impact" = (FuturePrice - CurrentPrice) * Last12.
    /// </summary>
    public static string InlineImpact(string currentSql, string futureSql, string last12Sql) =>
        $"CONVERT(DECIMAL(18,2), CASE WHEN CONVERT(DECIMAL(18,2), {currentSql}) IS NULL OR CONVERT(DECIMAL(18,2), {futureSql}) IS NULL OR CONVERT(DECIMAL(18,2), {last12Sql}) IS NULL " +
        $"OR CONVERT(DECIMAL(18,2), {currentSql}) = 0 OR CONVERT(DECIMAL(18,2), {futureSql}) = 0 OR CONVERT(DECIMAL(18,2), {last12Sql}) = 0 THEN 0 " +
        $"ELSE (CONVERT(DECIMAL(18,2), {futureSql}) - CONVERT(DECIMAL(18,2), {currentSql})) * CONVERT(DECIMAL(18,2), {last12Sql}) END)";

    /// <summary>
    /// Gives a percentage. Going from 10 to 12 gives 20.0000, and either side being zero gives 0.
    /// </summary>
    public static string InlinePercentVariance(string fromSql, string toSql) =>
        $"CONVERT(DECIMAL(18,4), CASE WHEN COALESCE(CONVERT(DECIMAL(18,2), {fromSql}), 0) <> 0 AND COALESCE(CONVERT(DECIMAL(18,2), {toSql}), 0) <> 0 " +
        $"THEN ((CONVERT(DECIMAL(18,4), CONVERT(DECIMAL(18,2), {toSql})) - CONVERT(DECIMAL(18,4), CONVERT(DECIMAL(18,2), {fromSql}))) / CONVERT(DECIMAL(18,4), CONVERT(DECIMAL(18,2), {fromSql}))) * 100 " +
        $"ELSE 0.0000 END)";

    /// <summary>
    /// Gives a fraction, not a percentage. Going from 10 to 12 gives 0.2000.
    /// </summary>
    public static string InlineVariance(string fromSql, string toSql) =>
        $"CONVERT(DECIMAL(18,4), CASE WHEN COALESCE(CONVERT(DECIMAL(18,2), {fromSql}), 0) <> 0 " +
        $"THEN (CONVERT(DECIMAL(18,4), CONVERT(DECIMAL(18,2), {toSql})) - CONVERT(DECIMAL(18,4), CONVERT(DECIMAL(18,2), {fromSql}))) / CONVERT(DECIMAL(18,4), CONVERT(DECIMAL(18,2), {fromSql})) " +
        $"ELSE 0.0000 END)";
    /// <summary>
    /// Produces only the SET assignments after FuturePrice, without a leading comma. The expression
    /// is repeated in every column, so it is re-evaluated per column.
    /// </summary>
    public static string SetFuturePriceVariancesSQL(string futurePriceSetTo, string mainTableName)
    {
        var table = mainTableName;
        var setExpr = "(" + futurePriceSetTo + ")";
        var cur = $"[{table}].CurrentPrice";
        var last12 = InlineLast12(table);

        // Every staging-table computed column is written inline rather than
        // through database scalar functions.
        return
$@" FMargin = {InlineFuturePriceMargin(cur, setExpr, $"[{table}].Cost", $"[{table}].TaxRate")},

 CMargin = {InlineMargin(cur, $"[{table}].Cost", $"[{table}].TaxRate")},

 Last12 = {last12},

 Impact = {InlineImpact(cur, setExpr, last12)},

 CPFPVar = {InlinePercentVariance(cur, setExpr)},

 CPFPDif = CONVERT(Decimal(18,4), {futurePriceSetTo}) - CONVERT(Decimal(18,4), [{table}].CurrentPrice),

 FPSybefenRetailVar = {InlinePercentVariance($"[{table}].Retail", setExpr)},

 C1FPVar = {InlinePercentVariance($"[{table}].Comp1", setExpr)},
 C2FPVar = {InlinePercentVariance($"[{table}].Comp2", setExpr)},
 C3FPVar = {InlinePercentVariance($"[{table}].Comp3", setExpr)},
 C4FPVar = {InlinePercentVariance($"[{table}].Comp4", setExpr)},
 C5FPVar = {InlinePercentVariance($"[{table}].Comp5", setExpr)},

 FPL1Var = {InlineVariance(setExpr, $"[{table}].Level1")},
 FPL2Var = {InlineVariance(setExpr, $"[{table}].Level2")}";
    }

    public static string Rounding_Increment(
        string mainTableName,
        bool noDecreases,
        string whereSQL = "")
    {
        // Normalise WHERE coming from callers
        if (!string.IsNullOrEmpty(whereSQL) &&
            whereSQL.Contains("WHERE", StringComparison.OrdinalIgnoreCase))
        {
            whereSQL = WithoutLeadingWhere(whereSQL)
                               .Trim();
        }

        // Extra conditions from the caller's WHERE
        var extraConditions = string.IsNullOrEmpty(whereSQL)
            ? string.Empty
            : "\n  AND " + whereSQL;

        // Final assignment expression for FuturePrice
        var newFuturePriceExpr = noDecreases
            ? @"
    CASE
        WHEN D.Rounded = A.Curr
            THEN CAST(0 AS DECIMAL(19,4))  -- no change vs current -> clear future price
        WHEN D.Rounded < A.Curr
            THEN A.Curr                   -- enforce no decreases
        ELSE D.Rounded
    END"
            : @"
    CASE
        WHEN D.Rounded = A.Curr
            THEN CAST(0 AS DECIMAL(19,4))  -- no change vs current -> clear future price
        ELSE D.Rounded
    END";

        // Example: Base 4.37, @Increment 0.25 and method 2 give Q 17.48, which rounds up to 18.
        // With @PlusMinus 0 and @Offset -0.01 the result is 4.49.
        return $@"
UPDATE T
SET FuturePrice = {newFuturePriceExpr}
FROM [{mainTableName}] AS T
CROSS APPLY (
    SELECT
        Base = CAST(T.FuturePrice AS DECIMAL(19,4)),
        Curr = CAST(T.CurrentPrice AS DECIMAL(19,4))
) A
CROSS APPLY (
    SELECT Q = CAST(A.Base / NULLIF(@Increment, 0) AS DECIMAL(38,10))  -- how many increments?
) B
CROSS APPLY (
    SELECT UnitsRounded =
        CASE @RoundingMethod
            WHEN 1 THEN FLOOR(B.Q)          -- Down
            WHEN 2 THEN CEILING(B.Q)        -- Up
            ELSE       ROUND(B.Q, 0)        -- Nearest (ties away from zero)
        END
) C
CROSS APPLY (
    SELECT Rounded =
        CAST(@Increment * (C.UnitsRounded + CAST(@PlusMinus AS DECIMAL(38,0))) + @Offset AS DECIMAL(19,4))
) D
WHERE @Increment > 0
  AND T.FuturePrice > 0  -- Don't override intentionally-zeroed prices (e.g. REMOVECHANGE)
  AND A.Base IS NOT NULL
  AND A.Base > @AboveAmount
  -- Optional: avoid writing unchanged values
  AND (T.FuturePrice <> {newFuturePriceExpr}
       OR T.FuturePrice IS NULL){extraConditions};
";
    }

    /// <summary>
    /// Copies the source price directly with no rounding and recalculates the variance columns,
    /// guarded the same way as Rounding_Basic.
    /// </summary>
    public static string Rounding_IncrementOnly_SetSourcePrice(
        string mainTableName,
        string setFuturePriceSql,
        string whereSQL = "")
    {
        // Normalise WHERE coming from callers
        if (!string.IsNullOrEmpty(whereSQL) &&
            whereSQL.Contains("WHERE", StringComparison.OrdinalIgnoreCase))
        {
            whereSQL = WithoutLeadingWhere(whereSQL)
                               .Trim();
        }

        var priceGuard = ZeroPriceGuard(setFuturePriceSql);
        var whereClause = string.IsNullOrEmpty(whereSQL)
            ? "WHERE " + priceGuard
            : "WHERE " + whereSQL.Trim() + " AND " + priceGuard;

        return $@"UPDATE [{mainTableName}]
SET  FuturePrice = {setFuturePriceSql},
{SetFuturePriceVariancesSQL(setFuturePriceSql, mainTableName)}
FROM [{mainTableName}]
{whereClause}";
    }
}
