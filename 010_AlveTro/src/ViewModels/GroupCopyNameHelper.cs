namespace AlveTro.Common.Helper
{
    /// <summary>
    /// Proposes the name for a custom group copied in from another strategy.
    /// </summary>
    public static class GroupCopyNameHelper
    {
        /// <summary>
        /// The group's own name when the target strategy has no group by that name (compared
        /// trimmed, without case); otherwise the first free "name (2)", "name (3)", ...
        /// </summary>
        public static string NextAvailableName(string groupName, IEnumerable<string> takenNames)
        {
            var baseName = (groupName ?? string.Empty).Trim();
            var taken = new HashSet<string>((takenNames ?? []).Select(n => (n ?? string.Empty).Trim()), StringComparer.OrdinalIgnoreCase);

            if (!taken.Contains(baseName))
                return baseName;

            for (int n = 2; ; n++)
            {
                var candidate = $"{baseName} ({n})";
                if (!taken.Contains(candidate))
                    return candidate;
            }
        }
    }
}
