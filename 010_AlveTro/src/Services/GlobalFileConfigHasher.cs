using System.Security.Cryptography;
using System.Text;
using AlveTro.Common.Models.DapperModels;

namespace AlveTro.Common.Helper;

/// <summary>
/// Identities and hashes of GlobalFileConfig rows: a row's identity is its Section, Name, Key and
/// Value (not its ID), so the same content reads the same in any database.
/// </summary>
public static class GlobalFileConfigHasher
{
    /// <summary>Separates the fields; a control character no setting text contains.</summary>
    private const char FieldSeparator = '\u001F';

    /// <summary>
    /// The row's content as one string. A null field and an empty one read the same, so a null Name
    /// matches the empty Name a restore writes.
    /// </summary>
    public static string RowIdentity(string? section, string? name, string? key, string? value)
    {
        return string.Join(FieldSeparator, section ?? string.Empty, name ?? string.Empty, key ?? string.Empty, value ?? string.Empty);
    }

    /// <summary>
    /// SHA-256 (hex) over the identities of the rows in ID order, since the order of a strategy's
    /// rows is its step order. Any added, removed, renamed, edited or reordered row changes the
    /// hash; an empty set hashes to a fixed value.
    /// </summary>
    public static string HashRows(IEnumerable<GlobalFileConfig> rows)
    {
        var text = new StringBuilder();
        foreach (var row in rows.OrderBy(r => r.ID))
        {
            text.Append(RowIdentity(row.Section, row.Name, row.Key, row.Value)).Append('\n');
        }

        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString())));
    }
}
