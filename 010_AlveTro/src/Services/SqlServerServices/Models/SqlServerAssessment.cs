using AlveTro.Common.Constants;

namespace AlveTro.Services.SqlServerServices.Models;

/// <summary>
/// Snapshot of one local SQL Server instance; the ownership properties below are derived from the
/// lists, so fill DatabasesOnInstance and AlveTroDatabases before reading them.
/// </summary>
public class SqlServerAssessment
{
    /// <summary>
    /// When false, IsAlveTroOwnedInstance is false regardless of the database lists.
    /// </summary>
    public bool AnySqlServerInstalled { get; set; }
    public bool SqlExpressInstalled { get; set; }

    /// <summary>
    /// Version string like "Microsoft SQL Server 2022 (16.0.x.x)"
    /// </summary>
    public string InstalledVersion { get; set; } = string.Empty;

    /// <summary>
    /// Product version number, e.g. "16.0.4165.1"
    /// </summary>
    public string InstalledProductVersion { get; set; } = string.Empty;

    /// <summary>
    /// Reports service state only; it does not feed IsAlveTroOwnedInstance.
    /// </summary>
    public bool IsRunning { get; set; }

    /// <summary>
    /// The SQL Server instance name, e.g. "SQLEXPRESS" or "MSSQLSERVER".
    /// </summary>
    public string InstanceName { get; set; } = string.Empty;

    /// <summary>
    /// True if this is an Express edition instance.
    /// </summary>
    public bool IsExpressEdition { get; set; }

    /// <summary>
    /// True if installed version meets the minimum.
    /// </summary>
    public bool MeetsMinimumVersion { get; set; }

    /// <summary>
    /// False when enumerating this instance's databases failed. In that case
    /// the ownership check below cannot be evaluated from
    /// <see cref="DatabasesOnInstance"/> — treat the databases as unknown,
    /// never as "none present".
    /// </summary>
    public bool DatabaseEnumerationSucceeded { get; set; }

    /// <summary>
    /// All user database names found on this instance.
    /// </summary>
    public List<string> DatabasesOnInstance { get; set; } = new();

    /// <summary>
    /// Those databases on this instance that have the AlveTro structural
    /// signature — the databases the migration will carry over.
    /// </summary>
    public List<string> AlveTroDatabases { get; set; } = new();

    /// <summary>
    /// True if this instance holds any user database that is neither a
    /// AlveTro database nor one of the ownership-neutral databases.
    /// </summary>
    public bool HasNonAlveTroDatabases
        => DatabasesOnInstance
            .Except(AlveTroDatabases, StringComparer.OrdinalIgnoreCase)
            .Except(AlveTroDatabaseSignature.OwnershipNeutralDatabases, StringComparer.OrdinalIgnoreCase)
            .Any();

    /// <summary>
    /// True when the instance is unambiguously AlveTro-owned: its
    /// databases were enumerated successfully, at least one of them carries
    /// the AlveTro structural signature, and nothing else user-level is
    /// on it.
    /// </summary>
    public bool IsAlveTroOwnedInstance
        => AnySqlServerInstalled
        && DatabaseEnumerationSucceeded
        && AlveTroDatabases.Count > 0
        && !HasNonAlveTroDatabases;

    /// <summary>
    /// Chosen from the fields above; RecommendationMessage carries the matching text for display.
    /// </summary>
    public SqlInstallRecommendation Recommendation { get; set; }

    /// <summary>
    /// Human-readable explanation of what we found and what you should do.
    /// </summary>
    public string RecommendationMessage { get; set; } = string.Empty;
}
