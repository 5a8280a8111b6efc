namespace AlveTro.Services.SqlServerServices.Models;

/// <summary>
/// Installer links for each supported Express release; IssuedAtUtc lets callers tell how old the
/// links are.
/// </summary>
public class SqlExpressDownloadUrlResponse
{
    /// <summary>URL for the SQL 2025 Express installer.</summary>
    public string Sql2025Url { get; set; } = string.Empty;

    /// <summary>URL for the SQL 2022 Express installer.</summary>
    public string Sql2022Url { get; set; } = string.Empty;

    /// <summary>The recommended version.</summary>
    public string RecommendedVersion { get; set; } = string.Empty;

    /// <summary>When the URLs were issued (UTC).</summary>
    public DateTime IssuedAtUtc { get; set; }
}
