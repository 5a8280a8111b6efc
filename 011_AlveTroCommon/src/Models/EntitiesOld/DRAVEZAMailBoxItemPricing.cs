/*
 * Holds a member's price for an item as of a change date; the price may be null.
 */
using System;

namespace AlveTro.Common.Models.EntitiesOld
{
    public class DRAVEZAMailBoxItemPricing
    {
        public String MemberNumber { get; set; }
        public String ItemNumber { get; set; }
        public DateTime ChangeDate { get; set; }
        public Decimal? CurrentPrice { get; set; }
    }
}
