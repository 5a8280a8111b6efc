using System.Globalization;

namespace AlveTro.Common.Helper;

/// <summary>
/// Spots rule variants that would price an item below its cost — for example a negative
/// margin, or a subtraction taken from a cost-priced level.
/// </summary>
public static class BelowCostPriceDetector
{
    private const string ActionLevel = "ACTIONLEVEL~";
    private const string ActionSetPrice = "ACTIONSETPRICE~";
    private const string ActionAddSubtract = "ACTIONADDSUBTRACT~";
    private const string MarginLevel = "MARGIN";

    /// <summary>
    /// A short reason the rule prices below cost ("its -5% margin prices below cost"), or
    /// null when it doesn't look that way. Judges a MARGIN level with a negative value, a
    /// subtract taken off a cost-priced level, and a set price below
    /// <paramref name="cost"/> when a positive cost is given.
    /// </summary>
    public static string DescribeBelowCostRule(string ruleText, decimal? cost = null)
    {
        if (string.IsNullOrWhiteSpace(ruleText)) return null;
        var tokens = ruleText.Split('|');

        // A MARGIN level decides the outcome on its own. Once one is found, the cost-level and
        // set-price checks are skipped, even when the margin turns out non-negative.
        var marginValue = FindTokenValue(tokens, ActionLevel, MarginLevel);
        if (marginValue is not null)
        {
            // The '%' is trimmed so "-5%" parses as -5. A value that doesn't parse yields null.
            return TryParseDecimal(marginValue.TrimEnd('%'), out var margin) && margin < 0m
                ? $"its {margin:0.##}% margin prices below cost"
                : null;
        }

        // Without a prefix, the whole value of the first ACTIONLEVEL~ token must be exactly
        // STORECOST or MFGCOST. Letter case is ignored.
        if (IsCostLevel(FindTokenValue(tokens, ActionLevel, null)) && SubtractsFromTheLevel(tokens))
            return "it prices from cost and then subtracts";

        var setPriceValue = FindTokenValue(tokens, ActionSetPrice, null);
        // A null or non-positive cost skips this check entirely.
        if (setPriceValue is not null &&
            cost is > 0m &&
            TryParseDecimal(setPriceValue, out var setPrice) &&
            setPrice < cost)
        {
            return $"its {setPrice:C2} retail is below the {cost.Value:C2} cost";
        }

        return null;
    }

    /// <summary>
    /// The value of the first token starting with <paramref name="token"/> (and, when
    /// given, with <paramref name="prefix"/> after it); tokens are compared case-insensitively.
    /// </summary>
    private static string FindTokenValue(string[] tokens, string token, string prefix)
    {
        foreach (var raw in tokens)
        {
            // The first token of this kind whose value also starts with the prefix wins. Tokens of
            // the same kind that lack the prefix are skipped.
            if (!raw.StartsWith(token, StringComparison.OrdinalIgnoreCase)) continue;
            var rest = raw[token.Length..].Trim();
            if (prefix is null) return rest;
            if (rest.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return rest[prefix.Length..].Trim();
        }
        return null;
    }

    private static bool IsCostLevel(string level) =>
        level is not null &&
        (level.Equals("STORECOST", StringComparison.OrdinalIgnoreCase) ||
         level.Equals("MFGCOST", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// True when the item's add/subtract deducts a positive amount from the level (SUB form).
    /// </summary>
    private static bool SubtractsFromTheLevel(string[] tokens)
    {
        var addSubtract = FindTokenValue(tokens, ActionAddSubtract, null);
        // The amount is whatever follows the first seven characters. "Length > 7" guarantees
        // something is left to parse.
        return addSubtract is not null &&
               addSubtract.Length > 7 && // "SUB" + 4-digit amount field
               addSubtract.StartsWith("SUB", StringComparison.OrdinalIgnoreCase) &&
               TryParseDecimal(addSubtract[7..], out var amount) && amount > 0m;
    }

    /// <summary>
    /// NumberStyles.Any with the invariant culture accepts signs, currency symbols and ',' as a
    /// group separator. '.' is the only decimal point.
    /// </summary>
    private static bool TryParseDecimal(string value, out decimal parsed) =>
        decimal.TryParse(value.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out parsed);
}
