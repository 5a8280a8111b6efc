using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlveTro.Common.Models.DapperModels
{
    /// <summary>
    /// One generated band of a rounding scheme: prices from FromAmount to ToAmount round to
    /// SetAmount. LevelIndex orders the bands of one scheme.
    /// </summary>
    [Table("RoundingSchemeDetail")]
    public class RoundingSchemeDetail
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int ID { get; set; }

        public int RoundingScheme_ID { get; set; }

        public int LevelIndex { get; set; }

        public decimal FromAmount { get; set; }

        public decimal ToAmount { get; set; }

        public decimal SetAmount { get; set; }
    }
}
