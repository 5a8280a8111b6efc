using System;

namespace AlveTro.Common.Helper;

/// <summary>
/// Decides whether a rule's step writes a raw arithmetic result (cost / margin math)
/// that the caller should round ONCE when material was reinserted — while explicit
/// "set the price to $x" steps keep whatever they write verbatim.
///
/// Pure rule-text inspection, so the classification is unit-testable in isolation and
/// shared by both pricing models. Recognises this action grammar:
///
///   ACTIONLEVEL~removechange   -> removes the old price; computes nothing
///   ACTIONSETPRICE~...         -> sets an explicit value; NOT rounded here
///   ACTIONADDSUBTRACT~...      -> computes by add/subtract; rounded when reinserted
///   ACTIONLEVEL~costbreak|...  -> computes a margin price off cost; rounded when reinserted
/// </summary>
public static class UnroundedPriceStepDetector
{
    private const string ActionLevel = "ACTIONLEVEL~";
    private const string ActionSetPrice = "ACTIONSETPRICE~";
    private const string ActionAddSubtract = "ACTIONADDSUBTRACT~";
    private const string RemoveChange = "REMOVECHANGE";
    private const string CostBreak = "COSTBREAK";
    private const string Margin = "MARGIN";

    /// <summary>
    /// True when the rule computes its new price arithmetically from cost or margin via
    /// add/subtract or margin/cost. False for an explicit set, a pure removechange, or an
    /// empty/unrecognised rule.
    /// </summary>
    public static bool ComputesPriceArithmetically(string? ruleText)
    {
        if (string.IsNullOrWhiteSpace(ruleText))
        {
            return false;
        }

        string? levelAction = null;
        bool hasAddSubtract = false;
        bool hasSetPrice = false;

        // Steps are pipe-separated; when several ACTIONLEVEL steps appear, the last one wins.
        foreach (var rawStep in ruleText.Split('|'))
        {
            if (rawStep.StartsWith(ActionLevel, StringComparison.OrdinalIgnoreCase))
            {
                levelAction = rawStep.Substring(ActionLevel.Length);
            }
            else if (rawStep.StartsWith(ActionSetPrice, StringComparison.OrdinalIgnoreCase))
            {
                hasSetPrice = true;
            }
            else if (rawStep.StartsWith(ActionAddSubtract, StringComparison.OrdinalIgnoreCase))
            {
                hasAddSubtract = true;
            }
        }

        // A removechange level takes precedence over everything else, even when add/subtract steps
        // are present.
        if (levelAction != null && levelAction.Contains(RemoveChange, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // An explicit set-price anywhere in the rule makes the rule non-arithmetic, even alongside
        // a cost or margin level.
        if (hasSetPrice)
        {
            return false;
        }

        // Add/subtract steps count only when an ACTIONLEVEL step is also present;
        // "ACTIONADDSUBTRACT~5" on its own returns false.
        if (levelAction == null)
        {
            return false;
        }

        // Matching is by substring, so any level text containing COSTBREAK or MARGIN anywhere
        // qualifies.
        return levelAction.Contains(CostBreak, StringComparison.OrdinalIgnoreCase)
            || levelAction.Contains(Margin, StringComparison.OrdinalIgnoreCase)
            || hasAddSubtract;
    }

    /// <summary>
    /// True when the resolved price should be written unrounded: rounding produced no
    /// change (no reinserted material) but the step is arithmetic, so the computed
    /// cost/margin result is written at full precision instead of being collapsed to
    /// whole dollars. An explicit set-price step (or a refund/discount change the caller
    /// tracks separately) reports false and is left to the normal rounding-changed path.
    /// </summary>
    public static bool WritesUnroundedComputedPrice(string? ruleText, bool roundingApplied)
    {
        return roundingApplied == false && ComputesPriceArithmetically(ruleText);
    }
}
