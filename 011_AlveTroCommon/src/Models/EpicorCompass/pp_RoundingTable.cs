/*
 * Names a rounding table with an int Id, a required Name and a required Description.
 */
namespace AlveTro.Common.Models.EpicorCompass;

public partial class pp_RoundingTable
{
    public int Id { get; set; }

    public string Name { get; set; } = null!;

    public string Description { get; set; } = null!;
}
