/*
 * Init-only outcome of an instance migration, with backup path and source-drop flag.
 */
namespace AlveTro.Startup.Services;

public class InstanceMigrationResult
{
	public bool Success { get; init; }
	public string? ErrorMessage { get; init; }
	public string? BackupFilePath { get; init; }
	public bool SourceDropped { get; init; }
	public int? CompatibilityLevelSet { get; init; }
}
