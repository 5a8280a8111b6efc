/*
 * Reads settings from rule text made of '|'-separated Key~value parts, which Parts splits and
 * trims. StoreLimit collects store values without case-insensitive duplicates, and RoundingScheme
 * reads one rounding value.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlveTro.Common.Helper
{
    public static class CustomGroupRuleTextReader
    {
        public static (string Field, List<string> Values)? StoreLimit(string? ruleText)
        {
            var storeGroups = new List<string>();
            var storeNumbers = new List<string>();

            foreach (var part in Parts(ruleText))
            {
                if (part.StartsWith("StoreGroup~", StringComparison.OrdinalIgnoreCase))
                {
                    // 11 is the length of "StoreGroup~". The 12 and 15 used below match their
                    // prefixes in the same way.
                    AddDistinct(storeGroups, part[11..]);
                }
                else if (part.StartsWith("StoreNumber~", StringComparison.OrdinalIgnoreCase))
                {
                    AddDistinct(storeNumbers, part[12..]);
                }
            }

            // Store groups take precedence. "StoreGroup~ East|StoreNumber~12|storegroup~east"
            // yields ("StoreGroup", ["East"]), and the numbers are dropped. The result is null
            // when no value is non-blank.
            if (storeGroups.Count > 0) return ("StoreGroup", storeGroups);
            if (storeNumbers.Count > 0) return ("StoreNumber", storeNumbers);
            return null;
        }

        public static string? RoundingScheme(string? ruleText)
        {
            foreach (var part in Parts(ruleText))
            {
                if (!part.StartsWith("ACTIONROUNDING~", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var value = part[15..].Trim();
                // Only the first ACTIONROUNDING part counts. A blank value there gives null, and
                // later parts are not checked.
                return value.Length > 0 ? value : null;
            }

            return null;
        }

        private static IEnumerable<string> Parts(string? ruleText)
        {
            return (ruleText ?? string.Empty).Split('|', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        }

        private static void AddDistinct(List<string> list, string value)
        {
            value = value.Trim();
            if (value.Length > 0 && !list.Contains(value, StringComparer.OrdinalIgnoreCase))
            {
                list.Add(value);
            }
        }

    }
}
