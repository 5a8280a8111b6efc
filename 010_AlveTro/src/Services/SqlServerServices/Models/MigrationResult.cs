/*
 * Outcome of a migration: success flag, new instance name, backup paths, error message, failing
 * step (nullable), reboot flag, exit code and setup log path.
 */
namespace AlveTro.Services.SqlServerServices.Models;

public class MigrationResult
{
    public bool         Success           { get; set; }
    public string       NewInstanceName   { get; set; } = string.Empty;
    public List<string> BackupPaths       { get; set; } = new();
    public string       ErrorMessage      { get; set; } = string.Empty;
    public MigrationStep? FailedAtStep    { get; set; }
    public bool         RebootRequired    { get; set; }
    public int          ExitCode          { get; set; }
    public string       SetupLogPath      { get; set; } = string.Empty;
}
