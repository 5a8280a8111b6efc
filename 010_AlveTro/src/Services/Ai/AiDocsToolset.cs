using System.Text.Json.Nodes;

namespace AlveTro.Services.Ai;

/// <summary>
/// Tools that let the assistant read the AlveTro documentation for how-to questions ("where is X",
/// "how do I import a POS feed") instead of guessing. Both tools resolve against
/// <see cref="DocsLibrary"/>; the assistant cites page URLs back to the customer.
/// </summary>
public sealed class AiDocsToolset
{
    private readonly DocsLibrary _library;

    /// <summary>Hard cap on returned markdown.</summary>
    private const int MaxDocChars = 12_000;

    public AiDocsToolset(DocsLibrary library)
    {
        _library = library;
    }

    /// <summary>The docs tools for this turn (always both; empty index simply returns no hits).</summary>
    public IReadOnlyList<AiTool> GetTools() =>
    [
        new AiTool(
            "search_docs",
            "Search the AlveTro documentation (how-to guides for every screen). Returns the best-matching " +
            "pages with slug, title, url and a short summary. Use short keyword queries (e.g. 'rounding scheme', " +
            "'import POS data'). Then call read_doc on the most relevant slug before answering, and cite its url.",
            QuerySchema("query", "Keywords describing what the customer wants to do or know."),
            input => Task.FromResult(SearchDocs(input["query"]?.ToString()))),
        new AiTool(
            "read_doc",
            "Read one documentation page as markdown (by the slug returned from search_docs). Use its exact " +
            "field, button and menu names in your answer — never invent UI labels — and cite the url.",
            QuerySchema("slug", "The page slug from search_docs, e.g. 'pricing/rounding-schemes'."),
            input => Task.FromResult(ReadDoc(input["slug"]?.ToString())))
    ];

    /// <summary>Searches the docs library and returns up to six hits.</summary>
    public string SearchDocs(string? query)
    {
        // A missing query key makes the input value null, so that case also comes back as an error
        // payload instead of an exception.
        if (string.IsNullOrWhiteSpace(query))
        {
            return Error("query is required.");
        }

        var results = new JsonArray();
        // At most six hits are returned, in the order the library yields them.
        foreach (var hit in _library.Search(query, 6))
        {
            results.Add(new JsonObject
            {
                ["slug"] = hit.Entry.Id,
                ["title"] = hit.Entry.Title,
                ["url"] = DocsLibrary.UrlFor(hit.Entry.Id),
                ["category"] = hit.Entry.Category,
                ["summary"] = hit.Entry.BodyExcerpt
            });
        }

        var root = new JsonObject { ["results"] = results };
        // The results array is always present, even when empty. The retry note is added only when
        // nothing matched, to steer the model toward new keywords.
        if (results.Count == 0)
        {
            root["note"] = "No matching pages. Try different or fewer keywords.";
        }

        return root.ToJsonString();
    }

    /// <summary>Returns one page as markdown, capped at <see cref="MaxDocChars"/>; unknown slugs return an error.</summary>
    public string ReadDoc(string? slug)
    {
        var entry = _library.Find(slug);
        if (entry is null)
        {
            // A null slug shows as empty quotes in this message. The wording points the model back
            // to the slugs that search_docs returned.
            return Error($"No documentation page '{slug}'. Use a slug returned by search_docs.");
        }

        // The length cap is applied by the library. A null result means the page is indexed but
        // has no content, which is handled below.
        var markdown = _library.ReadMarkdown(entry, MaxDocChars);
        if (markdown is null)
        {
            // The index knows the page but the library has no content for it — point at the live docs.
            return Error($"The page '{entry.Id}' is not available offline. Link the customer to {DocsLibrary.UrlFor(entry.Id)}.");
        }

        return new JsonObject
        {
            ["slug"] = entry.Id,
            ["title"] = entry.Title,
            ["url"] = DocsLibrary.UrlFor(entry.Id),
            ["markdown"] = markdown
        }.ToJsonString();
    }

    /// <summary>
    /// Tool failures reach the model as an {"error": ...} JSON string, not as a thrown exception.
    /// </summary>
    private static string Error(string message) => new JsonObject { ["error"] = message }.ToJsonString();

    /// <summary>Builds a one-required-string JSON Schema for search_docs (query) and read_doc (slug).</summary>
    private static JsonObject QuerySchema(string name, string description) => new()
    {
        ["type"] = "object",
        ["properties"] = new JsonObject
        {
            [name] = new JsonObject { ["type"] = "string", ["description"] = description }
        },
        ["required"] = new JsonArray(name)
    };
}
