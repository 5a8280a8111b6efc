using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlveTro.Common.Models.DapperModels
{

    /// <summary>
    /// Stored T-SQL scripts; Name and Description carry length limits but the SQL text has none.
    /// </summary>
    [Table("SqlScripts")]
    public class SqlScript
    {
        /// <summary>
        /// Primary key for the T-SQL script record.
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int SqlScriptId { get; set; }

        /// <summary>
        /// User-friendly or descriptive name of the script.
        /// </summary>
        [MaxLength(100)]
        public string? Name { get; set; }

        /// <summary>
        /// The actual T-SQL script stored as text. May be large.
        /// </summary>
        public string? SQL { get; set; }

        /// <summary>
        /// Optional free-text description or notes about this script.
        /// </summary>
        [MaxLength(255)]
        public string? Description { get; set; }
        /// <summary>
        /// RunCommands
        /// </summary>
        [MaxLength(255)]
        public string? RunCommands { get; set; }

        /// <summary>
        /// Datetime that Last Executed
        /// </summary>
        public DateTime? LastExecuted { get; set; }

        /// <summary>
        /// Timestamp when this script record was last updated.
        /// Defaults to the current local time.
        /// </summary>
        public DateTime LastUpdated { get; set; } = DateTime.Now;
    }
}
