/*
 * Tracks one SQL text by its hash string, with its command timeout, a timeout count, and creation
 * and update times.
 */
namespace AlveTro.Common.Models.EntitiesOld;

public class SqlTimeout
{
    public string HashCode { get; set; }
    public string Sql { get; set; }
    public int CommandTimeout { get; set; }
    public int TimeoutCount { get; set; }
    public DateTime CreateDate { get; set; }
    public DateTime LastUpdate { get; set; }
}
