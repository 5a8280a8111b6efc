/*
 * Records one member's price for an item as of a change date. The price itself may be null.
 */
namespace AlveTro.Data.Entities.Models
{
    public class DRAVEZAMailboxItemPricing
    {
        public string MemberNumber { get; set; }
        public string ItemNumber { get; set; }
        public DateTime ChangeDate { get; set; }
        public decimal? CurrentPrice { get; set; }
    }
}
