namespace AlveTro.Common.Helper
{
    /// <summary>
    /// Explains why a successful strategy run changed no prices (for the execution summary and the
    /// strategy log), and names the other strategies that do have rules.
    /// </summary>
    public static class EmptyStrategyRunNotice
    {
        /// <summary>
        /// Empty when the run changed prices: some SKUs were affected and the net priced count is not
        /// 0 (-1 = no net count).
        /// </summary>
        public static string Describe(string? strategyName, int ruleStepCount, int totalSkusAffected,
            IReadOnlyList<string>? otherStrategiesWithRules, int pricedSkuCount)
        {
            if (totalSkusAffected > 0 && pricedSkuCount != 0)
                return string.Empty;

            var name = string.IsNullOrWhiteSpace(strategyName) ? "The active strategy" : $"Strategy '{strategyName}'";
            string reason;
            if (ruleStepCount <= 0)
                reason = $"{name} has no pricing rule steps, so there was nothing to apply.";
            else if (totalSkusAffected == 0)
                reason = $"{name} ran {ruleStepCount} rule step{(ruleStepCount == 1 ? "" : "s")}, but none of them selected any SKUs.";
            else
                reason = $"{name} selected {totalSkusAffected:N0} SKU{(totalSkusAffected == 1 ? "" : "s")}, but every new price equals the current price.";

            if (otherStrategiesWithRules is { Count: > 0 })
                reason += $" Strategies that have rules: {string.Join(", ", otherStrategiesWithRules)}.";

            return reason;
        }
    }
}
