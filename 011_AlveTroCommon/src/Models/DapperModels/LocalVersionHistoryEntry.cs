namespace AlveTro.Common.Models.DapperModels;

public class LocalVersionHistoryEntry
{
	public int LocalVersionHistoryId { get; set; }

	public string Version { get; set; } = string.Empty;

	public DateTime PublishedAt { get; set; }

	public string? BriefSummary { get; set; }

	public string? PublicHtml { get; set; }

	/// <summary>When this build was installed on this PC; null if never installed here.</summary>
	public DateTime? InstalledAt { get; set; }

	public DateTime SyncedAt { get; set; }

	/// <summary>
	/// True exactly when InstalledAt has a value.
	/// </summary>
	public bool IsInstalledLocally => this.InstalledAt is not null;
}
