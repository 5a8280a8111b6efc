/*
 * Pairs a discovered database's name with whether it is an AlveTro database.
 */
namespace AlveTro.Common.Models;


public class SqlDatabaseDiscoveryModel
{
    public string DatabaseName { get; set; }
    public bool IsAlveTroDatabase { get; set; }
}
