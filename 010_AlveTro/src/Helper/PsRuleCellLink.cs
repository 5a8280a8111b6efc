using AlveTro.Services;
using AlveTro.ViewModels;
using System.Globalization;
using System.Windows.Data;

namespace AlveTro.Helper
{
    /// <summary>One clickable rule reference in a row's RuleColumn / PSRuleHistory.</summary>
    public sealed class PsRuleCellLink
    {
        /// <summary>The row's parent ViewModel.</summary>
        public required MainTableViewModel Row { get; init; }
        public required PsRuleReference Reference { get; init; }

        /// <summary>Text shown on the link: the step name for a <c>step:</c> reference, otherwise
        /// the rule name exactly as written.</summary>
        public string Text => Reference.Kind == PsRuleKind.Step
            ? Reference.Name
            : Reference.RawValue.TrimEnd('|');

        /// <summary>", " for every link except the first, and empty for the first.</summary>
        public string Separator { get; init; } = string.Empty;
    }

    /// <summary>
    /// Converts (row, the raw rule/mode string) into the clickable links for the row
    /// grid's PSRule columns.
    /// </summary>
    public class PsRuleLinksConverter : System.Windows.Data.IMultiValueConverter
    {
        /// <summary>
        /// Expects the row view model first and the raw rule text second. Anything else yields no
        /// links, and a non-string raw value is treated as empty.
        /// </summary>
        public object Convert(object?[]? values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values is not { Length: >= 2 } || values[0] is not MainTableViewModel row)
                return Array.Empty<PsRuleCellLink>();
            if (values[1] is not string raw)
                raw = string.Empty;

            // With the "PSRuleHistory" parameter the text is parsed as a list of references;
            // otherwise it is parsed as one reference.
            var isHistory = string.Equals(parameter as string, "PSRuleHistory", StringComparison.OrdinalIgnoreCase);
            IReadOnlyList<PsRuleReference> references = isHistory
                ? PsRuleReference.ParseHistory(raw)
                : [PsRuleReference.Parse(raw)];

            var links = new List<PsRuleCellLink>();
            // References of kind None are dropped before the separators are assigned, so the first
            // visible link never starts with ", ".
            foreach (var reference in references.Where(r => r.Kind != PsRuleKind.None))
                links.Add(new PsRuleCellLink { Row = row, Reference = reference, Separator = links.Count == 0 ? string.Empty : ", " });
            return links;
        }

        public object[] ConvertBack(object? value, Type[] targetTypes, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
