using System.Globalization;

namespace AlveTro.Common.Helper;

/// <summary>Spots serialized rule text that names no price level — a wire shape operators cannot run.</summary>
public static class MissingPriceLevelDetector
{
    private const string ActionLevel = "ACTIONLEVEL~";
    private const string ActionSetPrice = "ACTIONSETPRICE~";
    private const string MarginLevel = "MARGIN";

    /// <summary>True when the serialized rule text names a real price level, e.g. "ACTIONLEVEL~Margin25|…" or "ACTIONSETPRICE~Retail|…".</summary>
    public static bool CarriesPriceLevel(string? ruleText)
    {
        if (string.IsNullOrWhiteSpace(ruleText))
        {
            return false;
        }

        foreach (var part in ruleText.Split('|'))
        {
            var isAction = part.StartsWith(ActionLevel, StringComparison.OrdinalIgnoreCase)
                        || part.StartsWith(ActionSetPrice, StringComparison.OrdinalIgnoreCase);
            if (!isAction)
            {
                continue;
            }

            var separator = part.IndexOf('~');
            // The separator must have text after it: "ACTIONLEVEL~" with nothing following does
            // not count as a level.
            if (separator >= 0 && separator < part.Length - 1)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Explains WHY a rule has no price level, from the name of the level that was selected.
    /// </summary>
    public static string ExplainMissingLevel(string? selectedLevelName)
    {
        if (string.IsNullOrWhiteSpace(selectedLevelName) || selectedLevelName.Equals("NotSet", StringComparison.OrdinalIgnoreCase))
        {
            return "no price level is selected";
        }

        // Level names here are matched case-sensitively, unlike the "NotSet" check above; any
        // other name falls through to the generic message.
        return selectedLevelName switch
        {
            "Margin" => "the Margin % is blank",
            "FixedRetail" => "the Retail price is blank",
            "CostBreak" => "no cost break is selected",
            "Sku" => "no SKU is entered",
            _ => "the " + selectedLevelName + " price level did not save",
        };
    }

    /// <summary>
    /// Names the reason a rule cannot run — or <c>null</c> when there is none.
    ///
    /// <see cref="CarriesPriceLevel"/> alone is not enough: "ACTIONLEVEL~Margin" clears it,
    /// and so does a blank "ACTIONLEVEL~SKU". A rule is also caught when it is a blank
    /// Set-to-SKU rule, or a Margin rule whose percentage is blank, unreadable, zero, or
    /// 100% and over.
    /// </summary>
    public static string? DescribeUnrunnableRule(string? ruleText)
    {
        if (!CarriesPriceLevel(ruleText))
        {
            return "no price level is set";
        }

        // Runs before the margin check; a blank SKU rule has no Margin part, so it would otherwise
        // pass as runnable.
        if (IsBlankSetToSku(ruleText))
        {
            return "it is a Set-to-SKU rule with no SKU entered";
        }

        // "ACTIONLEVEL~Margin100" names a level, yet no margin of 100% or over can be used.
        var margin = FindMarginValue(ruleText);
        // A null result means the rule is not a margin rule, so none of the percentage checks
        // apply.
        if (margin is null)
        {
            return null;
        }

        if (string.IsNullOrWhiteSpace(margin))
        {
            return "it is a Margin rule with no margin percentage";
        }

        if (!TryParseMarginPercent(margin, out var percent))
        {
            return $"its margin \"{margin}\" is not a valid percentage";
        }

        // A negative value such as "-5" parses and fails neither this check nor the next one, so
        // it is reported as runnable.
        if (percent == 0)
        {
            return $"its margin is {percent:0.##}%";
        }

        if (percent >= 100)
        {
            return $"its margin of {percent:0.##}% is not usable — it must be under 100%";
        }

        return null;
    }

    /// <summary>
    /// A "Set to SKU" rule with the SKU left blank, which must not be recorded as running.
    /// </summary>
    private static bool IsBlankSetToSku(string ruleText)
    {
        foreach (var part in ruleText.Split('|'))
        {
            if (part.StartsWith(ActionLevel, StringComparison.OrdinalIgnoreCase) &&
                part[ActionLevel.Length..].Trim().Equals("SKU", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>The text after "Margin" in the rule's margin part, or <c>null</c> when the
    /// rule is not a margin rule.</summary>
    private static string? FindMarginValue(string ruleText)
    {
        foreach (var part in ruleText.Split('|'))
        {
            if (!part.StartsWith(ActionLevel, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var value = part[ActionLevel.Length..];
            if (value.StartsWith(MarginLevel, StringComparison.OrdinalIgnoreCase))
            {
                // "ACTIONLEVEL~Margin25" yields "25", and "ACTIONLEVEL~Margin" yields "" (blank,
                // not null).
                return value[MarginLevel.Length..].Trim();
            }
        }

        return null;
    }

    /// <summary>Parses a margin percentage, ignoring trailing percent signs.</summary>
    private static bool TryParseMarginPercent(string value, out decimal percent)
        => decimal.TryParse(value.Trim().TrimEnd('%').Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out percent);
}
