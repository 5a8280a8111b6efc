/*
 * Holds an item's retail price at one store; a null price means no value.
 */
namespace AlveTro.Common.Models.EpicorCompass
{
    public class IN_SKURETAIL_mySql
    {
        public string in_item_number { get; set; }
        public string in_store { get; set; }
        public decimal? in_retail_price { get; set; }
    }
}
