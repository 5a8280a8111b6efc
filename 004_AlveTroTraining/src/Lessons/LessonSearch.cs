using System.Text.RegularExpressions;

namespace AlveTro.Training.Lessons;

/// <summary>
/// The lesson library's filter: a lesson is kept when every term of the query is found in its
/// searchable text, ignoring case.
/// </summary>
public static class LessonSearch
{
    private static readonly Regex Term = new(@"[\p{L}\p{N}]+", RegexOptions.CultureInvariant);

    /// <summary>The query's words (runs of letters and digits), each once; none for a blank query.</summary>
    public static IReadOnlyList<string> ParseTerms(string? query)
    {
        if (string.IsNullOrWhiteSpace(query)) return Array.Empty<string>();
        return Term.Matches(query)
            .Select(m => m.Value)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Everything a lesson can be found by: its catalog text, its series' title and, when the
    /// lesson has been read, what its steps are called and say.
    /// </summary>
    public static string SearchableText(LessonCatalogEntry entry, Lesson? lesson, string? seriesTitle)
    {
        var parts = new List<string?>
        {
            entry.Id, entry.Title, entry.Summary, entry.TopicOrDefault, entry.KindLabel, entry.DocSlug, seriesTitle,
        };
        if (lesson is not null)
        {
            foreach (var step in lesson.Steps)
            {
                parts.Add(step.Title);
                parts.Add(step.Say);
            }
        }

        return string.Join("\n", parts.Where(p => !string.IsNullOrWhiteSpace(p)));
    }

    /// <summary>True when every term is in the text; no terms keep everything.</summary>
    public static bool Matches(string searchableText, IReadOnlyList<string> terms) =>
        terms.All(t => searchableText.Contains(t, StringComparison.OrdinalIgnoreCase));
}
