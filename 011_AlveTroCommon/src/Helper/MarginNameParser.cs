using System.Globalization;
using System.Text.RegularExpressions;

namespace AlveTro.Common.Helper;

/// <summary>
/// Recognises a plain margin TYPE by its name — "Margin 25%", "Margin 40", … — and reads
/// the intended margin out of that name.
/// </summary>
public static class MarginNameParser
{
    /// <summary>
    /// Any run of digits with an optional decimal part. "Under $40,000" yields two matches,
    /// because the comma is not a decimal point.
    /// </summary>
    private static readonly Regex NumberPattern = new(@"\d+(?:\.\d+)?", RegexOptions.Compiled);

    /// <summary>
    /// True — and <paramref name="percent"/> holds a value above 0 and under 100 — only when
    /// the name says "margin" and carries exactly one number.
    /// </summary>
    public static bool TryParseMarginPercent(string? name, out decimal percent)
    {
        percent = 0;

        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        if (!name.Contains("margin", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // A single match is required, e.g. "Margin 25%" gives 25, while "Margin 20-30" gives two
        // matches and is rejected.
        var matches = NumberPattern.Matches(name);
        if (matches.Count != 1)
        {
            // ZERO numbers — "Margin" by itself — or TWO, such as a range, is not a margin.
            return false;
        }

        // Invariant culture makes "12.5" parse as 12.5 on every locale.
        if (!decimal.TryParse(matches[0].Value, NumberStyles.Any, CultureInfo.InvariantCulture, out var value))
        {
            return false;
        }

        // An impossible margin is not a margin — nothing is derived from it.
        if (value <= 0 || value >= 100)
        {
            return false;
        }

        percent = value;
        return true;
    }
}
