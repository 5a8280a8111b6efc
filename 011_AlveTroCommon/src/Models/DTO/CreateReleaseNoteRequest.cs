using System;
using System.Collections.Generic;

namespace AlveTro.Common.Models.DTO
{
    /// <summary>
    /// Data Transfer Object for a version history entry
    /// </summary>
    public class VersionHistoryDto
    {
        /// <summary>
        /// Semantic version string (e.g., "1.2.3")
        /// </summary>
        public string Version { get; set; } = string.Empty;

        /// <summary>
        /// Date/time the release was published
        /// </summary>
        public DateTime PublishedAt { get; set; }

        /// <summary>
        /// Brief summary of the release
        /// </summary>
        public string BriefSummary { get; set; } = string.Empty;

        /// <summary>
        /// Public HTML content describing the release
        /// </summary>
        public string? PublicHtml { get; set; }

        /// <summary>
        /// POS systems affected by this release, comma-separated (e.g., "Clover, RTracker, Brink")
        /// </summary>
        public string? PosSystemsAffected { get; set; }

        /// <summary>
        /// Vendors affected by this release, comma-separated (e.g., "1, 2, 3")
        /// </summary>
        public string? VendorsAffected { get; set; }

        /// <summary>
        /// Type of release: BETA, RC, STABLE, HOTFIX
        /// </summary>
        public string? ReleaseType { get; set; }
    }

    /// <summary>
    /// Request DTO for creating a new release note with changelog entries
    /// </summary>
    public class CreateReleaseNoteRequest
    {
        /// <summary>
        /// The app this note applies to (e.g., "POSIntegration").
        /// </summary>
        public string ApplicationId { get; set; } = string.Empty;

        /// <summary>
        /// Semantic version string (e.g., "1.2.3")
        /// </summary>
        public string Version { get; set; } = string.Empty;

        /// <summary>
        /// Title of the release (e.g., "Refactor Release")
        /// </summary>
        public string Title { get; set; } = string.Empty;

        /// <summary>
        /// Optional summary/description for the entire release
        /// </summary>
        public string? Summary { get; set; }

        /// <summary>
        /// Optional HTML content describing the release
        /// </summary>
        public string? HtmlContent { get; set; }

        /// <summary>
        /// Git commit hash associated with this release (for documentation sync).
        /// </summary>
        public string? CommitHash { get; set; }

        /// <summary>
        /// Previous release's commit hash. Used by the Code Changes view to compute
        /// the diff range. If null, the UI treats the code-changes list as empty.
        /// </summary>
        public string? PreviousCommitHash { get; set; }

        /// <summary>
        /// Comma-separated tags for filtering (e.g., "breaking,security")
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
        /// Optional documentation bundle to store with the release.
        /// If the bundle has no version, it will be assigned the release version on save.
        /// </summary>
        public List<DocumentationFileDTO>? DocumentationFiles { get; set; }

        /// <summary>
        /// Changelog items to include in this release
        /// </summary>
        public List<CreateReleaseNoteItemRequest> Items { get; set; } = new();
    }

    /// <summary>
    /// DTO for creating an individual changelog item within a release note
    /// </summary>
    public class CreateReleaseNoteItemRequest
    {
        /// <summary>
        /// Category of the change (Added, Fixed, Changed, Deprecated, Removed, Security)
        /// </summary>
        public string Category { get; set; } = string.Empty;

        /// <summary>
        /// Brief title of the change
        /// </summary>
        public string Title { get; set; } = string.Empty;

        /// <summary>
        /// Optional detailed description
        /// </summary>
        public string? Description { get; set; }

        /// <summary>
        /// Git commit hash associated with this item
        /// </summary>
        public string? CommitHash { get; set; }

        /// <summary>
        /// Display order within the release
        /// </summary>
        public int SortOrder { get; set; }

        /// <summary>
        /// User-facing English description of the change.
        /// </summary>
        public string? UserSummary { get; set; }

        /// <summary>
        /// Technical/code-level description — file paths, type names, schema details.
        /// </summary>
        public string? TechnicalSummary { get; set; }

        /// <summary>
        /// True = backend/internal only, hidden from non-technical users.
        /// </summary>
        public bool IsInternalOnly { get; set; }

        /// <summary>
        /// Optional link to relevant documentation, with optional anchor (FileName#Anchor).
        /// </summary>
        public string? DocumentationUrl { get; set; }
    }
}
