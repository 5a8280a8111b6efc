using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlveTro.Common.Models.DapperModels
{
    /// <summary>
    /// A generic store of configuration as Section, Name, Key and Value text; the Dapper view of
    /// the GlobalFileConfig table.
    /// </summary>
    [Table("GlobalFileConfig")]
    public class GlobalFileConfig
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int ID { get; set; }

        public string? Section { get; set; }

        public string? Name { get; set; }

        public string? Key { get; set; }

        public string? Value { get; set; }

        /// <summary>
        /// The row as one text, "Section|Name|Key|Value", for matching on any of its parts.
        /// </summary>
        public string AsString() => $"{Section}|{Name}|{Key}|{Value}";
    }
}
