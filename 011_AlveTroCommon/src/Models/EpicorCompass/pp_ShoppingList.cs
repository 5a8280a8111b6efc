/*
 * Names a shopping list and records when it was last used and by whom.
 */
namespace AlveTro.Common.Models.EpicorCompass;

public partial class pp_ShoppingList
{
    public int Id { get; set; }

    public string Name { get; set; } = null!;

    public AlveTro.Models.EpicorCompass.NullableDateTime LastUsedDate { get; set; }

    public string? LastUser { get; set; }
}
