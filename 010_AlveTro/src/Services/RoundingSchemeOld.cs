using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlveTro.Services;

/// <summary>
/// A header row of the legacy RoundingScheme table: the scheme's name, its level count and the
/// totals of its generated bands (compared during validation), and the retail ceiling.
/// The bands themselves are RoundingSchemeDetail rows keyed by RoundingScheme_ID.
/// </summary>
[Table("RoundingScheme")]
public class RoundingSchemeOld
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public int ID { get; set; }

    public string SchemeName { get; set; } = string.Empty;

    public DateTime CreateDate { get; set; }

    public DateTime LastUpdate { get; set; }

    public int Levels { get; set; }

    public decimal FromSum { get; set; }

    public decimal ToSum { get; set; }

    public decimal SetSum { get; set; }

    public decimal UpperLimit { get; set; }
}
