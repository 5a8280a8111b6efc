/*
 * Builds SQL WHERE fragments whose values are carried as SqlParameter objects rather than written
 * into the text. Static factories produce an equality or IN test on one bracketed column. And/Or
 * merge two filters into a new instance by wrapping both fragments in parentheses and joining
 * their parameter lists.
 */
using System.Data;
using Microsoft.Data.SqlClient;

namespace AlveTro.CloudSync.Helpers;

/// <summary>
/// Parameterized WHERE fragment for sync extractors.
/// </summary>
public sealed class SyncFilter
{
    public string WhereSql { get; init; } = string.Empty;
    public List<SqlParameter> Parameters { get; init; } = new();

    // ----------------------------
    // Factory helpers (values are always passed as parameters)
    // ----------------------------

    public static SyncFilter Eq(string column, object? value, SqlDbType? type = null)
    {
        // The parameter is named "@p_" plus the column, so column Id gives @p_Id, and a null value
        // is bound as DBNull.Value.
        var p = new SqlParameter("@p_" + column, value ?? DBNull.Value);
        if (type != null) p.SqlDbType = type.Value;
        return new SyncFilter { WhereSql = "[" + column + "] = " + p.ParameterName, Parameters = new List<SqlParameter> { p } };
    }

    public static SyncFilter In<T>(string column, IEnumerable<T> values, SqlDbType dbType)
    {
        var list = values?.ToList() ?? new List<T>();
        // A null or empty value list returns "1=0", which matches no rows and carries no
        // parameters.
        if (list.Count == 0)
            return new SyncFilter { WhereSql = "1=0" }; // safe no-match

        var ps = new List<SqlParameter>(list.Count);
        var names = new List<string>(list.Count);

        for (int i = 0; i < list.Count; i++)
        {
            // The index suffix keeps names distinct within one list: column Kode with three values
            // gives @p_Kode_0, @p_Kode_1 and @p_Kode_2.
            var pName = "@p_" + column + "_" + i;
            names.Add(pName);
            ps.Add(new SqlParameter(pName, (object?)list[i] ?? DBNull.Value) { SqlDbType = dbType });
        }

        return new SyncFilter
        {
            WhereSql = "[" + column + "] IN (" + string.Join(", ", names) + ")",
            Parameters = ps
        };
    }

    /// <summary>
    /// Same as <see cref="In{T}"/> but applies a database expression to the column for semantic matching
    /// (e.g., LEFT(KodeBarangStr,7)). Keep transforms minimal and deterministic.
    /// </summary>
    public static SyncFilter InWithTransform<T>(string column, IEnumerable<T> values, SqlDbType dbType, string columnTransform)
    {
        var list = values?.ToList() ?? new List<T>();
        if (list.Count == 0)
            return new SyncFilter { WhereSql = "1=0" };

        var ps = new List<SqlParameter>(list.Count);
        var names = new List<string>(list.Count);

        for (int i = 0; i < list.Count; i++)
        {
            var pName = "@p_" + column + "_" + i;
            names.Add(pName);
            ps.Add(new SqlParameter(pName, (object?)list[i] ?? DBNull.Value) { SqlDbType = dbType });
        }

        // columnTransform is a format string whose {0} receives the bracketed column, so
        // "LEFT({0},7)" with column X gives LEFT([X],7).
        string expr = string.Format(columnTransform, "[" + column + "]");
        return new SyncFilter
        {
            WhereSql = expr + " IN (" + string.Join(", ", names) + ")",
            Parameters = ps
        };
    }

    public SyncFilter And(SyncFilter other) => Combine(this, other, "AND");
    public SyncFilter Or(SyncFilter other) => Combine(this, other, "OR");

    private static SyncFilter Combine(SyncFilter a, SyncFilter b, string op)
    {
        // An empty or whitespace side is dropped so the other stands alone; with "A" and "B" and
        // AND the result is "(A) AND (B)".
        var wa = string.IsNullOrWhiteSpace(a.WhereSql) ? b.WhereSql : (string.IsNullOrWhiteSpace(b.WhereSql) ? a.WhereSql : "(" + a.WhereSql + ") " + op + " (" + b.WhereSql + ")");
        var all = new List<SqlParameter>(a.Parameters.Count + b.Parameters.Count);
        // Parameters of a come before those of b.
        all.AddRange(a.Parameters);
        all.AddRange(b.Parameters);
        return new SyncFilter { WhereSql = wa, Parameters = all };
    }
}
