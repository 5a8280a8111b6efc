/*
 * Carries a database's application version, host computer, name and last run date.
 */
namespace AlveTro.Common.Models;

public class SQLDatabaseAboutModel
{
    public string ApplicationVersion { get; set; }
    public string ComputerName { get; set; }
    public string DatabaseName { get; set; }
    public DateTime LastRunDate { get; set; }
}
