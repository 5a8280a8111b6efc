/*
 * Settable record of a database check's outcome, including any failing server name.
 */
namespace AlveTro.Startup.Services;

public class DatabaseValidationResult
{
	public bool IsValid { get; set; }
	public string? ErrorMessage { get; set; }
	public bool HasConnectionFile { get; set; }
	public string? FailedServerName { get; set; }
}
