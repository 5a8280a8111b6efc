using System.Collections.Generic;

namespace AlveTro.DataImport.Models.FileImport;

/// <summary>
/// Controls how a raw file column name is converted into a valid SQL column name.
/// </summary>
public class ColumnCleaningRules
{
    /// <summary>
    /// Ordered list of (oldValue, newValue) string replacements applied in order.
    /// </summary>
    public List<(string OldValue, string NewValue)> Replacements { get; init; } = [];

    /// <summary>
    /// Apply all replacements to a raw column name.
    /// </summary>
    public string Clean(string rawName)
    {
        // Replacements run in list order, so an earlier one can change text a later one matches;
        // an empty list returns the name unchanged.
        var cleaned = rawName;
        foreach (var (oldValue, newValue) in Replacements)
            cleaned = cleaned.Replace(oldValue, newValue);
        return cleaned;
    }

    /// <summary>
    /// Returns a new instance with no replacements on every call.
    /// </summary>
    public static ColumnCleaningRules Default => new();
}
