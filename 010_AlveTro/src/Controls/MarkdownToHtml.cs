using Markdig;

namespace AlveTro.Controls;

/// <summary>
/// Turns markdown (AI results) into a complete HTML page for the WebBrowser control
/// (<see cref="WebBrowserHelper"/>) and for opening in the default browser.
/// </summary>
public static class MarkdownToHtml
{
    private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder().UseAdvancedExtensions().Build();

    private const string Css = @"body { font-family: 'Segoe UI', Tahoma, sans-serif; font-size: 13px; color: #333; margin: 8px; line-height: 1.45; }
table { border-collapse: collapse; margin: 8px 0; }
th, td { border: 1px solid #ccc; padding: 4px 8px; }
th { background: #f2f2f2; }
pre, code { font-family: Consolas, monospace; background: #f6f6f6; }
pre { padding: 8px; overflow-x: auto; }";

    /// <summary>
    /// Null or blank markdown gives an empty page.
    /// </summary>
    public static string ToDocument(string? markdown)
    {
        string body = string.IsNullOrWhiteSpace(markdown) ? string.Empty : Markdown.ToHtml(markdown, Pipeline);

        return $@"<!DOCTYPE html>
<html>
<head>
<meta http-equiv=""X-UA-Compatible"" content=""IE=edge"">
<meta charset=""utf-8"">
<style>{Css}</style>
</head>
<body>{body}</body>
</html>";
    }
}
