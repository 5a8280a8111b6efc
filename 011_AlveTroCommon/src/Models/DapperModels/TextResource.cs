/*
 * Maps one row of TextResources. The database assigns the identity key, and the short text columns
 * carry length limits.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlveTro.Common.Models.DapperModels
{

    [Table("TextResources")]
    public class TextResource
    {

        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int TextResourceId { get; set; }
        [MaxLength(200)]
        public string? Name { get; set; }
        [MaxLength(100)]
        public string? Category { get; set; }
        [MaxLength(100)]
        public string? Misc { get; set; }
        public string? Detail { get; set; }
        [MaxLength(1)]
        public string? ActionLetter { get; set; }
        /// <summary>
        /// LastUpdate and CreateDate both start at the local time when the object is built.
        /// </summary>
        public DateTime? LastUpdate { get; set; } = DateTime.Now;

        public DateTime CreateDate { get; set; } = DateTime.Now;
        public byte[]? ROWVERSION { get; set; }
    }
}
