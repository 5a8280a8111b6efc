/*
 * Turns a Pricing Strategy history string into typed rule references for display. ParseHistory
 * splits the string on '|' and hands each segment to Parse. It keeps the first of each distinct
 * kind-and-name pair, in the order they appear. Parse removes a trailing '+digits' suffix and
 * classifies the segment by prefix or exact code; anything unmatched becomes a plain step.
 * DisplayName and Explanation then map each kind to user-facing text.
 */
using DevExpress.Mvvm;
using DevExpress.Xpf.Core;
using AlveTro.Common.Enums;

namespace AlveTro.Services
{
    /// <summary>
    /// Identifies why a Pricing Strategy run set a given item's Future Price. Derived from the
    /// runtime-calculated PSHistory string (e.g. "Step-1|CustomGroup-Summer|SkuException-2").
    /// </summary>
    public sealed record PsRuleReference(PsRuleKind Kind, string Name, string RawValue)
    {
        /// <summary>Prefix of a Custom Group entry in the history string.</summary>
        public const string CustomGroupPrefix = "CustomGroup-";

        /// <summary>
        /// Matches one '+' followed by digits at the very end of a segment, such as the '+3' in
        /// 'Step-1+3'.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex MinMaxSuffix =
            new(@"\+\d+$", System.Text.RegularExpressions.RegexOptions.Compiled);

        public static PsRuleReference Parse(string value)
        {
            var raw = (value ?? string.Empty).Trim();
            var name = raw.TrimEnd('|').Trim();
            // Example: ' Step-2+5| ' trims to 'Step-2+5', and the regex removes '+5' to give
            // 'Step-2'. A bare trailing '+', as in 'Step-2+', has no digits, so TrimEnd removes it
            // instead.
            name = MinMaxSuffix.Replace(name, string.Empty).TrimEnd('+').Trim();
            // Blank or separator-only input yields None, which ParseHistory drops; RawValue still
            // keeps the trimmed original text, suffix included.
            if (name.Length == 0) return new PsRuleReference(PsRuleKind.None, string.Empty, raw);
            // The prefix is cut off, so 'CustomGroup-Summer' gives Name 'Summer'.
            if (name.StartsWith(CustomGroupPrefix, StringComparison.OrdinalIgnoreCase))
                return new PsRuleReference(PsRuleKind.CustomGroup, name[CustomGroupPrefix.Length..], raw);
            if (name.Equals("SkuExceptions", StringComparison.OrdinalIgnoreCase) ||
                name.StartsWith("SkuException-", StringComparison.OrdinalIgnoreCase))
                return new PsRuleReference(PsRuleKind.SkuException, name, raw);
            // These two checks are ordinal and case-sensitive, unlike the prefix checks above, so
            // 'me' or 'gi' falls through to Step.
            if (name == "ME") return new PsRuleReference(PsRuleKind.ManualEdit, name, raw);
            if (name == "GI") return new PsRuleReference(PsRuleKind.GroupInconsistency, name, raw);
            return new PsRuleReference(PsRuleKind.Step, name, raw);
        }

        public static IReadOnlyList<PsRuleReference> ParseHistory(string? history)
        {
            var rules = new List<PsRuleReference>();
            if (string.IsNullOrWhiteSpace(history)) return rules;
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var part in history.Split('|'))
            {
                var r = Parse(part);
                if (r.Kind == PsRuleKind.None) continue;
                // The key ignores case, so 'Step-1|step-1+2' yields one Step entry.
                // 'SkuException-1' and 'SkuException-2' stay separate entries even though both
                // show the same DisplayName.
                if (seen.Add($"{r.Kind}:{r.Name}")) rules.Add(r);
            }
            return rules;
        }

        public string DisplayName => Kind switch
        {
            PsRuleKind.CustomGroup => "Custom Group: " + Name,
            PsRuleKind.SkuException => "Sku Level Exception",
            PsRuleKind.ManualEdit => "Edited by hand",
            PsRuleKind.GroupInconsistency => "Group inconsistency",
            _ => Name,
        };

        /// <summary>
        /// Returns null for Step and None kinds, so callers must handle a rule with no explanation.
        /// </summary>
        public string? Explanation => Kind switch
        {
            PsRuleKind.CustomGroup =>
                "This price was set by the Custom Group '" + Name +
                "'. Items in a Custom Group are locked to the group's price.",
            PsRuleKind.SkuException =>
                "This price was set by a Sku Level Exception. Sku Level Exceptions are always the " +
                "last step applied in a Pricing Strategy.",
            PsRuleKind.ManualEdit =>
                "This Future Price was edited by hand in the main grid.",
            PsRuleKind.GroupInconsistency =>
                "This item's Future Price was set back to its Current Price because the stores in " +
                "its group did not agree on a price.",
            _ => null,
        };
    }
}
