/*
 * Plain holder of version, computer, database name and last-run date for display.
 */
namespace AlveTro.Models
{
	public class SQLDatabaseAboutModel
	{
		public string ApplicationVersion { get; set; } = string.Empty;
		public string ComputerName { get; set; } = string.Empty;
		public string DatabaseName { get; set; } = string.Empty;
		public DateTime LastRunDate { get; set; }
	}
}
