using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlveTro.Common.Models.DapperModels
{

    /// <summary>
    /// One row per query hash; HashCode is the key and is not database-generated, so the caller
    /// supplies it and the same hash updates one row.
    /// </summary>
    [Table("SqlTimeouts")]
    public class SqlTimeouts
    {
        /// <summary>
        /// Hash code identifying the SQL query.
        /// </summary>
        [Key]
        public string HashCode { get; set; }

        /// <summary>
        /// The raw SQL query content that triggered a timeout.
        /// </summary>
        public string SQL { get; set; }

        /// <summary>
        /// The command timeout duration in seconds applied to this query.
        /// </summary>
        public int CommandTimeout { get; set; }

        /// <summary>
        /// Cumulative count of how many times this specific SQL hash has timed out.
        /// </summary>
        public int TimeoutCount { get; set; }

        /// <summary>
        /// The timestamp when this timeout record was first logged (UTC).
        /// Defaults to the current UTC time at row creation.
        /// </summary>
        public DateTime CreateDate { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// The timestamp when this timeout record was last updated (UTC).
        /// Updated each time the timeout count is incremented.
        /// </summary>
        public DateTime LastUpdate { get; set; } = DateTime.UtcNow;
    }
}
