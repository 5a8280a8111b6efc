/*
 * Places one ItemNumber on a shopping list through ShoppingListId.
 */
namespace AlveTro.Common.Models.EpicorCompass;

public partial class pp_ShoppingListItem
{
    public int Id { get; set; }

    public string ItemNumber { get; set; } = null!;

    public int ShoppingListId { get; set; }
}
