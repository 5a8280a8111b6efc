/*
 * Maps a row of CustomGroupSkus: one SKU and its description, linked to a group through GroupID.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlveTro.Common.Models.DapperModels;

[Table("CustomGroupSkus")]
public class CustomGroupSku
{
    [Key]
    public int GroupID { get; set; }

    public string Sku { get; set; }

    public string Description { get; set; }
}
