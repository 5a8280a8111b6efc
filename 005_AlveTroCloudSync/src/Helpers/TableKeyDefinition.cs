/*
 * TableKeyDefinition describes one index: its name, whether it is the primary key, its columns and
 * an identity flag. TableName splits a schema-qualified name into parts, with "dbo" as the default
 * schema, and rebuilds the bracketed form.
 */
namespace AlveTro.CloudSync.Helpers;

public sealed record TableKeyDefinition(
    string IndexName,
    bool IsPrimaryKey,
    string[] Columns,
    bool AnyIdentity
);

// Helper to handle "[Schema].[Table]" vs "Table"
public sealed class TableName
{
    public string Schema { get; }
    public string Name   { get; }
    public TableName(string twoPart)
    {
        // Only the first dot splits, so "Sales.Order.Lines" gives schema "Sales" and name
        // "Order.Lines".
        var parts = twoPart.Split('.', 2, StringSplitOptions.TrimEntries);
        Schema = parts.Length == 2 ? Unbracket(parts[0]) : "dbo";
        Name   = Unbracket(parts.Length == 2 ? parts[1] : parts[0]);
    }
    public string Bracketed => Bracket(Schema) + "." + Bracket(Name);
    /// <summary>
    /// A closing bracket is doubled, so "a]b" becomes "[a]]b]"; Unbracket reverses this only when
    /// both end brackets are present.
    /// </summary>
    public static string Bracket(string s)   => "[" + s.Replace("]", "]]") + "]";
    public static string Unbracket(string s) => s.StartsWith('[') && s.EndsWith(']') ? s[1..^1].Replace("]]", "]") : s;
}
