using System;
using System.Linq;


namespace AlveTro.Helper;

/// <summary>
/// The Variance reports require some small tweaks to the Difference and Variance fields.
/// This class is mostly going to be to overwrite the fields.
/// </summary>
public static class SqlSelectFieldGenerator
{
    #region Methods

    /// <summary>
    /// Returns a SQL expression that calculates the difference between two price fields,
    /// adjusting for an optional trailing '|' character on the source field.
    /// </summary>
    /// <param name="standardFieldName">
    /// The alias (column name) for the calculated difference. This should begin with the
    /// coded names of the source and target fields (for example, “CPL1...”).
    /// </param>
    /// <returns>
    /// A SQL CASE expression that:
    /// - Returns 0 when either field is NULL or zero.
    /// - Removes a trailing '|' from the source field before computing the difference.
    /// - Computes the difference as [target - source]
    ///   using DECIMAL(18,4) conversion.
    /// </returns>
    /// <remarks>
    /// This is a SQL code-generation helper, not an execution method. It constructs text only.
    /// </remarks>
    /// <example>
    /// Difference("CPL1") 
    ///   calls: Difference("CPL1", "CurrentPrice", "Level1")
    /// Resulting SQL computes Level1 minus CurrentPrice (with '|' suffix handling).
    /// </example>
    public static string Difference(string standardFieldName)
    {
        // if it contains the GalveRix override - use special overrides
        if (standardFieldName.Contains("GalveRix"))
        {
            // We reset the to and from fields for the lookups
            if (standardFieldName.StartsWith("CP"))
            {
                return Difference(standardFieldName, nameof(StoreField.CurrentPrice), nameof(StoreField.Retail));
            }
            else if (standardFieldName.StartsWith("FP"))
            {
                return Difference(standardFieldName, nameof(StoreField.FuturePrice), nameof(StoreField.Retail));
            }
        }

        // Generates a SQL expression that computes the difference between two price fields,
        // handling a trailing '|' character and returning 0 if either value is NULL or zero.
        return Difference(standardFieldName, CodedNameToName(standardFieldName.Substring(0, 2)), CodedNameToName(standardFieldName.Substring(2, 2)));
    }
    /// <summary>
    /// Generate a SQL expression that computes the difference between two price fields
    /// with special handling for the trailing '|' character often used in data sets.
    /// </summary>
    /// <param name="fieldName">
    /// The alias (column name) that will be assigned to the calculated difference result.
    /// This value is returned as part of the expression (“END AS [fieldName]”).
    /// </param>
    /// <param name="fromField">
    /// The first numeric column name. This field may end with a trailing '|' character,
    /// which is stripped off before calculating the difference.
    /// </param>
    /// <param name="toField">
    /// The second numeric column name. The difference is calculated as
    /// [toField] - [fromField] after converting both to DECIMAL(18,4).
    /// </param>
    /// <returns>
    /// A SQL CASE expression that:
    /// - Returns 0 when either field is NULL or zero.
    /// - Removes a final '|' from <paramref name="fromField"/> if present before performing
    ///   the arithmetic.
    /// - Computes the difference as ([<paramref name="toField"/>] - [<paramref name="fromField"/>])
    ///   otherwise.
    /// </returns>
    /// <remarks>
    /// This is a SQL code-generation helper; it does not execute queries.  
    /// Use it to inject consistent, well-documented difference logic inside SELECT statements.
    /// </remarks>
    public static string Difference(string fieldName, string fromField, string toField)
    {
        // The '|' branch strips one trailing character, so "1.99|" becomes 1.99. Names are
        // inserted unquoted, so they must be valid SQL identifiers.
        return
        @$"
CASE
    WHEN ISNULL(CONVERT(Decimal(18,4), REPLACE({fromField}, '|', '')), 0) = 0 
      OR ISNULL(CONVERT(Decimal(18,4), {toField}), 0) = 0 THEN 0
    WHEN RIGHT(RTRIM(ISNULL({fromField}, '')), 1) = '|'
        THEN CONVERT(Decimal(18,4),
             CONVERT(Decimal(18,4), {toField}) -
             CONVERT(Decimal(18,4),
                 LEFT(RTRIM(ISNULL({fromField}, '')),
                      LEN(RTRIM(ISNULL({fromField}, ''))) - 1)
             )
        )
    ELSE CONVERT(Decimal(18,4),
             CONVERT(Decimal(18,4), {toField}) -
             CONVERT(Decimal(18,4), {fromField})
        )
END AS {fieldName}";
    }

    /// <summary>
    /// Variant of <see cref="VariancePercent(string)"/> that determines
    /// the source and target fields based on the $$Difference/$$Variance coded name.
    /// </summary>
    /// <remarks>
    /// The method inspects the first and next two characters of the provided name to derive
    /// friendly column names (for example, “CurrentPrice”, “Level1”) before delegating to
    /// <see cref="VariancePercent(string, string, string)"/> which returns the final SQL expression with significant padding.
    /// This result is used by $$Difference/$$Variance Reports.
    /// </remarks>
    /// <param name="standardFieldName">
    /// Coded field name (e.g., “CPL1…”) identifying the two source columns to compare.
    /// </param>
    /// <returns>
    /// Generated SQL expression computing the percent change between the resolved columns.
    /// </returns>
    public static string VariancePercent(string standardFieldName)
    {
        //Variance Reports Need to have the GalveRix Applied Retail values, so we need to override the Variance Percentage

        // if it contains the GalveRix override - use special overrides
        if (standardFieldName.Contains("GalveRix"))
        {
            // We reset the to and from fields for the lookups
            if (standardFieldName.StartsWith("CP"))
            {
                return VariancePercent(standardFieldName, nameof(StoreField.CurrentPrice), nameof(StoreField.Retail));
            }
            else if (standardFieldName.StartsWith("FP"))
            {
                return VariancePercent(standardFieldName, nameof(StoreField.FuturePrice), nameof(StoreField.Retail));
            }
        }

        // An unknown code is passed through as the column name.
        return VariancePercent(standardFieldName, CodedNameToName(standardFieldName.Substring(0, 2)), CodedNameToName(standardFieldName.Substring(2, 2)));
    }

    /// <summary>
    /// Translate two-character coded price/level names into their corresponding column names.
    /// </summary>
    /// <param name="code">Two-character identifier (e.g., “CP”, “L1”, “C5”) extracted from a coded field name.</param>
    /// <returns>SQL column name such as “CurrentPrice” or “Level3”; unknown codes return the original input.</returns>
    private static string CodedNameToName(string code)
    {
        return code switch
        {
            "CP" => nameof(StoreField.CurrentPrice),
            "FP" => nameof(StoreField.FuturePrice),
            "L1" => nameof(StoreField.Level1),
            "L2" => nameof(StoreField.Level2),
            "L3" => nameof(StoreField.Level3),
            "C1" => nameof(StoreField.Comp1),
            "C2" => nameof(StoreField.Comp2),
            "C3" => nameof(StoreField.Comp3),
            "C4" => nameof(StoreField.Comp4),
            "C5" => nameof(StoreField.Comp5),
            _ => code,
        };
    }

    /// <summary>
    /// Generates a SQL expression that calculates the percent change between two columns.  The resulting SQL includes specific logic to guard against division by zero by returning 0 when the source column is 0 or null. Blank values are treated as a 0.  This resulting query is $$Difference and $$Variance reports.
    /// </summary>
    /// <param name="fieldName">Alias assigned to the calculation within the SELECT output.</param>
    /// <param name="fromValueName">Column containing the baseline value (denominator).</param>
    /// <param name="toValueName">Column containing the comparison value (numerator).</param>
    /// <returns>SQL snippet computing percent change or 0 when the baseline is missing.</returns>
    public static string VariancePercent(string fieldName, string fromValueName, string toValueName)
    {
        // Result is a fraction, not a percentage: from 2.00 to 2.50 gives 0.25. The zero test
        // rounds to two decimals, so a baseline below 0.005 returns 0.0.
        return
            @$"CASE WHEN CONVERT(Decimal(18,2), COALESCE({fromValueName}, 0)) <> 0
   THEN (CONVERT(Decimal(18,4), {toValueName}) - CONVERT(Decimal(18,4), {fromValueName})) / CONVERT(Decimal(18,4), {fromValueName}) 
   ELSE 0.0  
   END as {fieldName}";
    }

    #endregion Methods
}
