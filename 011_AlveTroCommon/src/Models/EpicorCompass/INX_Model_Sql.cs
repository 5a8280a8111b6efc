/*
 * Holds an item's closeout flag for one single-character store, as text.
 */
namespace AlveTro.Common.Models.EpicorCompass
{
    public class INX_Model_Sql
    {
        public char inx_store { get; set; }
        public string inx_item_number { get; set; }
        public string inx_store_closeout_flag { get; set; }
    }
}
