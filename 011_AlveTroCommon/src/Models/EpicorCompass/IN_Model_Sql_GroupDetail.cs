/*
 * Adds table, group and store number text to a full IN item row.
 */
namespace AlveTro.Common.Models.EpicorCompass
{
    public class IN_Model_Sql_GroupDetail: IN_Model_Sql
    {
        public string TableName { get; set; }
        public string Group { get; set; }
        public string StoreNumber { get; set; }
    }
}
