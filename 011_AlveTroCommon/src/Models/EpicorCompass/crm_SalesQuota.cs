/*
 * Holds one quota amount per salesperson, year and month; Year and Month are unchecked ints that
 * default to 0.
 */
namespace AlveTro.Common.Models.EpicorCompass
{
    public class crm_SalesQuota
    {
        public string SalespersonId { get; set; }
        public int Year { get; set; }
        public int Month { get; set; }
        public decimal? QuotaAmount { get; set; }
    }
}
