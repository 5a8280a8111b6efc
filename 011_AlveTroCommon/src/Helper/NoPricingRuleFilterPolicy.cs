namespace AlveTro.Common.Helper;

/// <summary>
/// Chooses which imported column the AlveTro matching engine holds parsed No-Pricing
/// Rules in. It lives in Common rather than in either application because the two must agree
/// on the answer: the engine reads the rules from one column, and the manager's Rules filter
/// searches another, and matching only succeeds when both point at the same one.
/// </summary>
public static class NoPricingRuleFilterPolicy
{
    /// <summary>The column names, in order of preference.</summary>
    public static IReadOnlyList<string> BoxPreferenceOrder { get; } = [FieldName, PsRuleFieldName];

    public const string FieldName = "PSRuleHistory";
    public const string PsRuleFieldName = "PSRule";

    /// <summary>
    /// How an operator asks for rows that carry no pricing rule — "BLANK" in PSRuleHistory.
    /// </summary>
    public const string BlankValue = "BLANK";

    /// <summary>
    /// Returns the preferred available column name, or null when the dataset carries neither.
    /// <paramref name="availableBoxNames"/> is any enumerable of available box (column) names.
    /// Case-insensitive membership via HashSet&lt;string&gt;(StringComparer.OrdinalIgnoreCase).
    /// </summary>
    public static string? PreferredBoxName(IEnumerable<string> availableBoxNames)
    {
        if (availableBoxNames is null)
        {
            return null;
        }

        var available = new HashSet<string>(availableBoxNames, StringComparer.OrdinalIgnoreCase);
        // Returns the configured casing, not the dataset's casing, for the chosen column.
        return BoxPreferenceOrder.FirstOrDefault(available.Contains);
    }
}
