using System;
using System.Collections.Generic;

namespace AlveTro.Common.Models.DTO
{
    /// <summary>
    /// Lightweight DTO for release note summary information
    /// </summary>
    public class ReleaseNoteSummaryDTO
    {
        /// <summary>
        /// Semantic version string (e.g., "1.2.3")
        /// </summary>
        public string Version { get; set; } = string.Empty;

        /// <summary>
        /// Title of the release
        /// </summary>
        public string Title { get; set; } = string.Empty;

        /// <summary>
        /// Date the release was published
        /// </summary>
        public DateTime PublishDate { get; set; }

        /// <summary>
        /// Brief summary of the release
        /// </summary>
        public string? Summary { get; set; }

        /// <summary>
        /// Total number of changelog items in this release
        /// </summary>
        public int ItemCount { get; set; }

        /// <summary>
        /// Comma-separated tags (e.g., "breaking,security")
        /// </summary>
        public string? Tags { get; set; }

        /// <summary>
        /// List of POS systems affected by this release (e.g., ["Clover", "RTracker", "Brink"])
        /// </summary>
        public List<string>? AffectedPosSystems { get; set; }

        /// <summary>
        /// List of vendors affected by this release (e.g., ["1", "2", "3"])
        /// </summary>
        public List<string>? AffectedVendors { get; set; }
    }

    /// <summary>
    /// Detailed DTO for release note with full changelog entries
    /// </summary>
    public class ReleaseNoteDetailDTO
    {
        /// <summary>
        /// Semantic version string (e.g., "1.2.3")
        /// </summary>
        public string Version { get; set; } = string.Empty;

        /// <summary>
        /// Title of the release (e.g., "Refactor Release")
        /// </summary>
        public string Title { get; set; } = string.Empty;

        /// <summary>
        /// Summary/description of the entire release
        /// </summary>
        public string? Summary { get; set; }

        /// <summary>
        /// Optional HTML content for rich display
        /// </summary>
        public string? HtmlContent { get; set; }

        /// <summary>
        /// Date the release was published
        /// </summary>
        public DateTime PublishDate { get; set; }

        /// <summary>
        /// Git commit hash associated with this release (for documentation sync)
        /// </summary>
        public string? CommitHash { get; set; }

        /// <summary>
        /// Comma-separated tags (e.g., "breaking,security")
        /// </summary>
        public string? Tags { get; set; }

        /// <summary>
        /// List of POS systems affected by this release (e.g., ["Clover", "RTracker", "Brink"])
        /// </summary>
        public List<string>? AffectedPosSystems { get; set; }

        /// <summary>
        /// List of vendors affected by this release (e.g., ["1", "2", "3"])
        /// </summary>
        public List<string>? AffectedVendors { get; set; }

        /// <summary>
        /// Changelog entries included in this release
        /// </summary>
        public List<ReleaseNoteItemDTO> Items { get; set; } = new();
    }

    /// <summary>
    /// Container for list of release notes with metadata
    /// </summary>
    public class ReleaseNoteListDTO
    {
        /// <summary>
        /// List of release notes
        /// </summary>
        public List<ReleaseNoteSummaryDTO> Releases { get; set; } = new();

        /// <summary>
        /// Total count of releases available
        /// </summary>
        public int TotalCount { get; set; }
    }

    /// <summary>
    /// Container for release notes since a specific version, including pre-computed documentation bundle
    /// </summary>
    public class ReleaseNotesSinceDTO
    {
        /// <summary>
        /// List of releases since the specified version
        /// </summary>
        public List<ReleaseNoteDetailDTO> Releases { get; set; } = new();

        /// <summary>
        /// The current version of the application
        /// </summary>
        public string? CurrentVersion { get; set; }

        /// <summary>
        /// The version the caller requested releases since
        /// </summary>
        public string? SinceVersion { get; set; }

        /// <summary>
        /// Total number of changelog items across all included releases
        /// </summary>
        public int TotalChanges { get; set; }

        /// <summary>
        /// Pre-computed documentation for the current version — saves a separate API call
        /// </summary>
        public DocumentationBundleDTO? Documentation { get; set; }
    }

    /// <summary>
    /// A versioned bundle of documentation files (usually markdown).
    /// </summary>
    public class DocumentationBundleDTO
    {
        /// <summary>
        /// Version of this documentation bundle.
        /// </summary>
        public string Version { get; set; } = string.Empty;

        /// <summary>
        /// Git commit hash this bundle represents (for exact retrieval).
        /// </summary>
        public string? CommitHash { get; set; }

        /// <summary>
        /// Files included in this bundle.
        /// </summary>
        public List<DocumentationFileDTO> Files { get; set; } = new();
    }
}
