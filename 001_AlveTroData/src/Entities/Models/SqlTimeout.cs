/*
 * Entity that pairs a SQL text and its hash code with a command timeout, a timeout count and
 * timestamps.
 */
namespace AlveTro.Data.Entities.Models;

public class SqlTimeout
{
    public string HashCode { get; set; }=null!;
    public string Sql { get; set; } = null!;
    public int CommandTimeout { get; set; }
    public int TimeoutCount { get; set; }
    public DateTime CreateDate { get; set; }
    public DateTime LastUpdate { get; set; }
}
