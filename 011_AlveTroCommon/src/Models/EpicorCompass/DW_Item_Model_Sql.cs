/*
 * Holds one item row: a single-character store, an item number and its update time as text.
 */
using FileHelpers;

namespace AlveTro.Common.Models.EpicorCompass
{
    public class Dw_Item_Model_Sql
    {
        public char store { get; set; }
        public string item_number { get; set; }
        public string db_update_datetime { get; set; }
    }
}
