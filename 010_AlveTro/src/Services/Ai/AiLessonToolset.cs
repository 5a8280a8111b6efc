using System.Text.Json;
using System.Text.Json.Nodes;
using AlveTro.Training.Hosting;
using AlveTro.Training.Lessons;
using Microsoft.Extensions.Logging;

namespace AlveTro.Services.Ai;

/// <summary>
/// The tools the support assistant may call about <b>Guided Lessons</b>:
/// <c>find_lessons</c> to search them, and <c>offer_lesson</c> to let the model
/// recommend one in its reply.
///
/// Lessons are searched with <see cref="Rank"/> rather than the wizard's all-terms
/// filter, so a loosely worded query still returns the closest titles. Each result
/// says whether the lesson changes data.
///
/// <para>The catalog is read through <see cref="ITrainingLauncher"/>.</para>
/// </summary>
public sealed class AiLessonToolset(
    ITrainingLauncher launcher,
    ILogger<AiLessonToolset> logger)
{
    private const int MaxResults = 8;

    /// <summary>
    /// The sink is captured by offer_lesson, so offers made during a run land on the sink passed in
    /// here.
    /// </summary>
    public IReadOnlyList<AiTool> GetTools(SupportChatActionSink sink) =>
    [
        new(
            Name: "find_lessons",
            Description:
                "Search the Guided Lessons (interactive walkthroughs that run inside AlveTro and"
                + " point at the real controls). Returns lessonId, title, kind (Lesson or Guide), topic"
                + " and summary. Use short keywords, e.g. 'rounding' or 'import'.",
            InputSchema: new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["query"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["description"] = "Keywords for what the customer wants to learn.",
                    },
                },
                ["required"] = new JsonArray("query"),
            },
            ExecuteAsync: input => Task.FromResult(FindLessons(input["query"]?.ToString()))),

        new(
            Name: "offer_lesson",
            Description:
                "Offer the customer a Guided Lesson. This shows a 'Start lesson' button in the chat;"
                + " the lesson starts only if the customer clicks it, so say you've added the button"
                + " — never claim the lesson has started.",
            InputSchema: new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["lessonId"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["description"] = "The lessonId from find_lessons.",
                    },
                    ["reason"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["description"] = "One short sentence on why this lesson helps.",
                    },
                },
                ["required"] = new JsonArray("lessonId"),
            },
            ExecuteAsync: input => Task.FromResult(
                OfferLesson(sink, input["lessonId"]?.ToString(), input["reason"]?.ToString()))),
    ];

    private string FindLessons(string? query)
    {
        // Any failure reading the catalogue becomes an error object returned to the model, so one
        // failed tool call does not end the assistant run.
        try
        {
            var catalog = launcher.Catalog;
            var results = new JsonArray();
            // Rank already caps the list at MaxResults, so the model never receives more than
            // eight entries.
            foreach (var entry in Rank(catalog, query, MaxResults))
            {
                results.Add(new JsonObject
                {
                    ["lessonId"] = entry.Id,
                    ["title"] = entry.Title,
                    ["kind"] = entry.KindLabel,
                    ["topic"] = entry.TopicOrDefault,
                    ["summary"] = entry.Summary,
                    ["changesData"] = entry.ChangesData,
                });
            }

            var reply = new JsonObject { ["results"] = results };
            // An empty result gets an explicit note so the model moves on to the documentation
            // instead of retrying or inventing a lesson.
            if (results.Count == 0) reply["note"] = "No lesson matches. Answer from the documentation instead.";
            return reply.ToJsonString();
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "find_lessons failed");
            return new JsonObject { ["error"] = "The lesson list is not available right now." }.ToJsonString();
        }
    }

    /// <summary>
    /// Ranks the catalogue against a query: entries matching more of the terms first,
    /// and an entry whose <i>title</i> contains a term above one that mentions it only
    /// somewhere in its description.
    /// </summary>
    /// <remarks>
    /// The wizard's <see cref="LessonSearch.Matches"/> keeps an entry only when <i>every</i>
    /// token is a substring of its searchable text, which is the right behaviour for a box
    /// the customer types into deliberately. A model, though, does not type deliberately: it
    /// often passes a whole sentence, and a single term that is not in one lesson's text is
    /// enough to empty the answer. Ranking keeps everything and lets the order decide.
    /// </remarks>
    public static IReadOnlyList<LessonCatalogEntry> Rank(
        LessonCatalog catalog, string? query, int top)
    {
        // Terms of two characters or fewer are dropped unless they contain a digit, so "to" or "a"
        // in a sentence-long query never counts as a hit, while "2" or "v3" still does.
        var terms = LessonSearch.ParseTerms(query)
            .Where(t => t.Length > 2 || t.Any(char.IsDigit))
            .ToList();
        // A query with no usable terms returns nothing rather than the whole catalogue, since
        // every entry would tie at zero hits.
        if (terms.Count == 0) return [];

        return catalog.Lessons
            .Select(e =>
            {
                // Series entries are searched together with their series title, so a term found
                // only in the series name still counts as a hit.
                var text = LessonSearch.SearchableText(
                    e, lesson: null, e.IsInSeries ? catalog.SeriesTitleOf(e) : null);
                // Hits counts distinct terms found, not occurrences: with terms "rounding",
                // "price", "rule", an entry containing two of them scores 2 however often they
                // repeat.
                var hits = terms.Count(t => text.Contains(t, StringComparison.OrdinalIgnoreCase));
                // InTitle only checks whether any term is in the title; it breaks ties between
                // entries with equal hits and never outranks a higher hit count.
                var inTitle = terms.Any(t =>
                    e.Title.Contains(t, StringComparison.OrdinalIgnoreCase));
                return (Entry: e, Hits: hits, InTitle: inTitle);
            })
            .Where(x => x.Hits > 0)
            .OrderByDescending(x => x.Hits == terms.Count)   // all the terms beat most of them
            .ThenByDescending(x => x.Hits)
            .ThenByDescending(x => x.InTitle)
            .ThenBy(x => x.Entry.Number)
            .Take(top)
            .Select(x => x.Entry)
            .ToList();
    }

    /// <summary>
    /// Records the offer on the <see cref="SupportChatActionSink"/> rather than starting
    /// anything — the chat panel turns it into a "Start lesson" button.
    /// Starting on the model's word would be an AI write action and needs a customer's confirmation.
    /// </summary>
    private string OfferLesson(SupportChatActionSink sink, string? lessonId, string? reason)
    {
        // The lessonId comes from the model and may be null or made up; only an id found in the
        // catalogue is offered.
        var entry = launcher.Catalog.FindById(lessonId);
        if (entry is null)
        {
            // The error repeats the bad id and points back to find_lessons so the model can
            // correct itself in the next call.
            return new JsonObject
            {
                ["error"] = $"No lesson '{lessonId}'. Use a lessonId from find_lessons.",
            }.ToJsonString();
        }

        // A blank reason is stored as null and any other reason is trimmed.
        sink.Add(new LessonOfferAction(
            LessonId: entry.Id,
            Title: entry.Title,
            Reason: string.IsNullOrWhiteSpace(reason) ? null : reason.Trim()));

        // The note tells the model the lesson has not started, so its reply does not claim
        // otherwise.
        return new JsonObject
        {
            ["offered"] = true,
            ["title"] = entry.Title,
            ["note"] = "A 'Start lesson' button is now shown under your reply. The lesson has not started.",
        }.ToJsonString();
    }
}
