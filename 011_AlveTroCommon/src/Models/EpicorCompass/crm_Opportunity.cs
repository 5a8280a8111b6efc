/*
 * Holds one opportunity as auto-properties with no logic: its value, dates, quote, customer, job,
 * status, activity and salesperson fields. Only OpportunityId is a non-nullable int, so it reads 0
 * when unset, while every other number reads null.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass
{
    public class crm_Opportunity
    {
        public int OpportunityId { get; set; }
        public string Description { get; set; }
        public string OwnerId { get; set; }
        public decimal? Value { get; set; }
        public NullableDateTime CloseDate { get; set; }
        public string Competition { get; set; }
        public NullableDateTime CreateDate { get; set; }
        public int? QuoteNumber { get; set; }
        public string QuoteStore { get; set; }
        public string CustomerId { get; set; }
        public int? JobId { get; set; }
        public int? StatusId { get; set; }
        public int? ActivityId { get; set; }
        public string Category { get; set; }
        public string Source { get; set; }
        /// <summary>
        /// Probability is a string, not a number, so any arithmetic on it needs parsing first.
        /// </summary>
        public string Probability { get; set; }
        public string SalespersonId { get; set; }
        public int? ActivityTypeId { get; set; }
        public NullableDateTime LastActionDate { get; set; }
        public NullableDateTime LastActionTime { get; set; }
    }
}
