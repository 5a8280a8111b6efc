/*
 * Plain data records for SQL Server instances detected on a machine, and a snapshot grouping those
 * instances with an SSMS detection result that defaults to Unknown.
 */
namespace AlveTro.Startup.Services;

public class DetectedSqlInstance
{
	public string InstanceName { get; init; } = string.Empty;
	public string ServerName { get; init; } = string.Empty;
	/// <summary>
	/// Version and Edition have no initializer, so they stay null unless set.
	/// </summary>
	public string Version { get; init; }
	public int VersionMajor { get; init; }
	public string Edition { get; init; }
	public bool IsExpress { get; init; }
	public InstanceOwnership Ownership { get; init; }
	public string OwnershipDetail { get; init; } = string.Empty;
	public bool IsOnline { get; init; }
}

public class SqlEnvironmentInfo
{
	public List<DetectedSqlInstance> Instances { get; init; } = new();
	public SsmsInfo Ssms { get; init; } = new(SsmsDetectionStatus.Unknown, null, null);
}
