using System.Globalization;

namespace AlveTro.Common.Services.ObriTo;

/// <summary>
/// Compares two rule texts by their pipe-separated tokens, ignoring token order,
/// "ALL" tokens, letter case and the formatting of numeric values.
/// </summary>
public static class RuleTextEquivalence
{
    public static bool AreEquivalent(string written, string roundTripped)
    {
        // Both sides are already sorted, so an ordered comparison is enough; token multiplicity
        // still matters, so a repeated token makes texts differ.
        return Canonical(written).SequenceEqual(Canonical(roundTripped), StringComparer.OrdinalIgnoreCase);
    }

    public static IReadOnlyList<string> Canonical(string ruleText)
    {
        // Null or empty text gives an empty list, so two empty rules, or one holding only ALL
        // tokens, compare equal.
        var tokens = (ruleText ?? string.Empty)
            .Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(t => !t.Equals("ALL", StringComparison.OrdinalIgnoreCase))
            .Select(Normalise)
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToList();

        return tokens;
    }

    // HistAvgCost~3 read back as 3.00: price formatting is a display choice.
    // Normalise only the segments after the first one of each token.
    private static string Normalise(string token)
    {
        var segments = token.Split('~');
        for (var i = 1; i < segments.Length; i++)
        {
            // Currency signs and thousands separators are stripped first, so $1,234.5 and 1234.50
            // both become 1234.50. Non-numeric segments pass through unchanged.
            if (decimal.TryParse(segments[i].Replace("$", string.Empty).Replace(",", string.Empty).Trim(),
                                 NumberStyles.Number, CultureInfo.InvariantCulture, out var numeric))
                segments[i] = numeric.ToString("0.00##", CultureInfo.InvariantCulture);
        }
        return string.Join('~', segments).ToUpperInvariant();
    }
}
