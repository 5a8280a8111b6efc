/*
 * Plain result holder for server major version, database compatibility level and their comparison
 * flags.
 */
namespace AlveTro.Models
{
	public class SqlServerVersionInfoResult
	{
		public int ServerVersionMajor { get; set; }
		public string DatabaseName { get; set; } = string.Empty;
		public int CompatibilityLevel { get; set; }
		public bool IsVersionLessThan16 { get; set; }
		public bool IsCompatLessThan160 { get; set; }
	}
}
