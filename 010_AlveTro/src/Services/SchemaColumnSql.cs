using System.Text.RegularExpressions;

namespace AlveTro.Services;

/// <summary>
/// Pure helpers for the schema-aware column alter path. Kept free of any DAL/SQL-client dependency
/// so it can be unit tested without a connection string or physical SQL Server instance.
/// </summary>
public static partial class SchemaColumnSql
{
    /// <summary>
    /// Computes a clause suffix for ADD/ALTER COLUMN statements based on the model's desired
    /// nullability, falling back to the column's existing DB nullability when the model is silent.
    /// </summary>
    /// <returns>Either "NOT NULL" or "NULL".</returns>
    public static string NullabilityClause(bool? modelIsNullable, bool? databaseIsNullable)
    {
        // The model wins when it states a value; when both are null the column is treated as
        // nullable.
        var effective = modelIsNullable ?? databaseIsNullable;
        return effective is false ? "NOT NULL" : "NULL";
    }

    /// <summary>
    /// Returns an "UPDATE ... SET col = default WHERE col IS NULL" statement when the model demands
    /// NOT NULL but the column currently allows NULLs. The default value is type-aware so the
    /// caller can run this against a live row set (NOT NULL ALTERs reject existing nulls).
    /// </summary>
    /// <returns>The scrub SQL string, or null when no scrub is needed.</returns>
    public static string? NullScrubStatement(
        string tableName,
        string columnName,
        string currentColumnType,
        bool? modelIsNullable,
        bool? databaseIsNullable)
    {
        // A scrub is needed only when the model demands NOT NULL and the database is nullable or
        // unknown.
        var needsScrub = modelIsNullable is false && databaseIsNullable is not false;
        if (!needsScrub)
        {
            return null;
        }

        var defaultLiteral = DefaultLiteralForType(currentColumnType);
        // Closing brackets are doubled so names can sit inside square-bracket quoting.
        var quotedTable = tableName?.Replace("]", "]]");
        var quotedColumn = columnName?.Replace("]", "]]");
        return $"UPDATE [{quotedTable}] SET [{quotedColumn}] = {defaultLiteral} WHERE [{quotedColumn}] IS NULL;";
    }

    /// <summary>
    /// Extracts the target object name from an ALTER TABLE or UPDATE statement, used by the catch path
    /// to name the object whose error was reported.
    /// </summary>
    public static string? TryGetCommandTargetObject(string sqlCommand)
    {
        if (string.IsNullOrWhiteSpace(sqlCommand))
        {
            return null;
        }

        var match = AlterOrUpdateRegex().Match(sqlCommand);
        // The captured name may keep its brackets and schema prefix, for example [dbo].[Items].
        return match.Success ? match.Groups["name"].Value.Trim() : null;
    }

    /// <summary>
    /// Type-safe default used by the NOT NULL scrub for rows that pre-date the nullability flip.
    /// Strings get an empty string, numerics a zero, dates a safe lower bound, and unknown types
    /// fall back to an empty string (safe for the typical string-column case).
    /// </summary>
    public static string DefaultLiteralForType(string? sqlType)
    {
        var normalized = (sqlType ?? string.Empty).ToLowerInvariant();

        // Prefix checks let sized types such as nvarchar(50) or decimal(18,2) match.
        if (normalized.StartsWith("nvarchar") ||
            normalized.StartsWith("varchar") ||
            normalized.StartsWith("char") ||
            normalized.StartsWith("nchar"))
        {
            return "''";
        }

        // Whole-name matches here so bigint does not fall under other prefixes; types not listed
        // get an empty string literal.
        if (normalized is "int" or "bigint" or "smallint" or "tinyint" or "bit" ||
            normalized.StartsWith("decimal") ||
            normalized.StartsWith("numeric") ||
            normalized.StartsWith("float") ||
            normalized.StartsWith("real") ||
            normalized.StartsWith("money") ||
            normalized.StartsWith("smallmoney"))
        {
            return "0";
        }

        if (normalized.StartsWith("datetime") || normalized == "date" || normalized == "time")
        {
            return "'1900-01-01'";
        }

        return "''";
    }

    [GeneratedRegex(@"^\s*(?:ALTER\s+TABLE|UPDATE)\s+(?<name>\[?[\w\.\[\]]+\]?)", RegexOptions.IgnoreCase)]
    private static partial Regex AlterOrUpdateRegex();
}
