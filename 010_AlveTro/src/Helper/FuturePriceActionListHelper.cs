using System.Globalization;

namespace AlveTro.Helper
{
    /// <summary>
    /// Reads a step's future price action list ("ACTIONLEVEL~RETAIL", "ACTIONSETPRICE~4.99",
    /// "ACTIONMINMAX~Name", "ACTIONLOCK~G", ...).
    /// </summary>
    public static class FuturePriceActionListHelper
    {
        private const string MinMaxPrefix = "ACTIONMINMAX";

        /// <summary>
        /// Splits the min/max option out of the list: MinMaxId is the first ACTIONMINMAX entry as
        /// written ("ACTIONMINMAX~Name"), or null when there is none; Actions holds every other
        /// entry, in order.
        /// </summary>
        public static (string? MinMaxId, List<string> Actions) SplitOutMinMaxOption(IEnumerable<string> futurePriceActionList)
        {
            string? minMaxId = null;
            var actions = new List<string>();
            foreach (var action in futurePriceActionList ?? Enumerable.Empty<string>())
            {
                if (action != null && action.StartsWith(MinMaxPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    minMaxId ??= action;
                    continue;
                }
                actions.Add(action!);
            }
            return (minMaxId, actions);
        }

        /// <summary>
        /// True when at least one entry sets a price: a level (ACTIONLEVEL~value), a rounding rule,
        /// or a fixed price or margin whose value is a number. Lock, step-name, min/max, margin-cost,
        /// add/subtract and no-decrease entries alone set nothing, and neither does a fixed retail
        /// with a blank price.
        /// </summary>
        public static bool HasExecutablePricingAction(IEnumerable<string> futurePriceActionList)
        {
            return (futurePriceActionList ?? Enumerable.Empty<string>()).Any(IsExecutablePricingAction);
        }

        private static bool IsExecutablePricingAction(string action)
        {
            if (string.IsNullOrEmpty(action))
                return false;
            var parts = action.Split('~', 2);
            if (parts.Length < 2 || string.IsNullOrWhiteSpace(parts[1]))
                return false;
            switch (parts[0].Trim().ToUpperInvariant())
            {
                case "ACTIONLEVEL":
                case "ACTIONROUNDING":
                    return true;
                case "ACTIONSETPRICE":
                case "ACTIONSETMARGIN":
                    return decimal.TryParse(parts[1], NumberStyles.Any, CultureInfo.InvariantCulture, out _);
                default:
                    return false;
            }
        }
    }
}
