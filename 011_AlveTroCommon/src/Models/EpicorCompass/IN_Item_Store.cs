/*
 * Pairs an item number with a store, both held as strings.
 */
namespace AlveTro.Common.Models.EpicorCompass
{
    public class IN_Item_Store
    {
        public string in_item_number { get; set; }
        public string in_store { get; set; }
    }
}
