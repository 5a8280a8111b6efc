/*
 * Same three fields as Dw_Item_Model_Sql, but marked for FileHelpers as a tab-delimited record.
 */
using FileHelpers;

namespace AlveTro.Common.Models.EpicorCompass
{
    [DelimitedRecord("\t")]
    public class DW_Item_Model_mySql
    {
        public char store { get; set; }
        public string item_number { get; set; }

        public string db_update_datetime { get; set; }
    }
}
