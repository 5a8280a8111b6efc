/*
 * Writes each file in a documentation bundle below a root folder that the path service resolves,
 * and creates subfolders when they are needed. Entries are skipped when their path or content is
 * blank, or when their path is rooted or contains "..". An exception on one file is logged and
 * counted, and the loop moves on. A closing log line reports how many files were saved and how
 * many failed.
 */
using Microsoft.Extensions.Logging;
using AlveTro.Common;
using AlveTro.Common.Enums;
using AlveTro.Common.Models.DTO;

namespace AlveTro.Services;

/// <summary>
/// Client service that saves release documentation files to the local application data folder
/// under <c>Documentation</c>.
/// </summary>
public class DocumentationSyncService : IDocumentationSyncService
{
    private readonly ILogger<DocumentationSyncService> _logger;
    private readonly IPathService _pathService;

    private const string DocumentationSubFolder = "Documentation";

    public DocumentationSyncService(
        ILogger<DocumentationSyncService> logger,
        IPathService pathService)
    {
        _logger = logger;
        _pathService = pathService;
    }

    /// <inheritdoc />
    public string GetDocumentationRootPath()
    {
        // The root is the "Documentation" subfolder of the common application-data path for the
        // LorraBex application type, and SaveDocumentationBundleAsync resolves it once per call.
        return _pathService.GetCommonApplicationDataLorraBexApplicationSubPath(
            LorraBexApplicationType.LorraBex,
            DocumentationSubFolder);
    }

    /// <inheritdoc />
    public async Task SaveDocumentationBundleAsync(DocumentationBundleDTO documentation)
    {
        // A null bundle, a null Files list or an empty list returns before any folder is touched.
        if (documentation?.Files == null || documentation.Files.Count == 0)
        {
            _logger.LogDebug("No documentation files to save");
            return;
        }

        var docsRoot = GetDocumentationRootPath();
        _logger.LogInformation(
            "Saving {Count} documentation files for version {Version} to {Path}",
            documentation.Files.Count,
            documentation.Version,
            docsRoot);

        var saved = 0;
        var failed = 0;

        foreach (var file in documentation.Files)
        {
            try
            {
                // Whitespace-only content counts as empty, so such a file is never written as
                // blank.
                if (string.IsNullOrWhiteSpace(file.Path) || string.IsNullOrWhiteSpace(file.Content))
                {
                    _logger.LogWarning("Skipping documentation file with empty path or content");
                    continue;
                }

                // Normalize path to forward slashes
                var normalizedPath = file.Path.Replace('\\', '/');

                // Security: prevent path traversal
                if (normalizedPath.Contains("..") || Path.IsPathRooted(normalizedPath))
                {
                    // The test runs on the normalized path, so any name that contains two dots,
                    // such as "v1..2.md", is also skipped.
                    _logger.LogWarning("Skipping documentation file with suspicious path: {Path}", file.Path);
                    continue;
                }

                // For example, "guides/setup.md" becomes docsRoot\guides\setup.md on Windows.
                var targetPath = Path.Combine(docsRoot, normalizedPath.Replace('/', Path.DirectorySeparatorChar));
                var directory = Path.GetDirectoryName(targetPath);

                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    // CreateDirectory also creates any missing parent folders.
                    Directory.CreateDirectory(directory);
                }

                // An existing file at the target path is overwritten.
                await File.WriteAllTextAsync(targetPath, file.Content);
                saved++;
            }
            catch (Exception ex)
            {
                // The failure is counted and logged, and the remaining files are still written.
                _logger.LogWarning(ex, "Failed to save documentation file: {Path}", file.Path);
                failed++;
            }
        }

        _logger.LogInformation(
            "Documentation sync complete: {Saved} saved, {Failed} failed",
            saved,
            failed);
    }
}
