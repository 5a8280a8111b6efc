/*
 * Collects a count and the From, To and Set totals and sums under one scheme name. SchemeName has
 * only a getter, so the constructor is the one place it is set, and every other value is assigned
 * afterwards.
 */
namespace AlveTro.Common.Models.DapperModels
{
    public class RoundingSchemeSummary
    {
        public RoundingSchemeSummary(string schemeName)
        {
            this.SchemeName = schemeName;
        }
        public string SchemeName { get; }
        public int ID { get; set; }
        public int Count { get; set; }
        public decimal FromTotal { get; set; }
        public decimal ToTotal { get; set; }
        public decimal SetTotal { get; set; }
        public decimal FromSum { get; set; }
        public decimal ToSum { get; set; }
        public decimal SetSum { get; set; }
    }
}
