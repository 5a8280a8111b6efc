/*
 * Attaches lat and lng, kept as strings, to a customer and job number pair.
 */
namespace AlveTro.Common.Models.EpicorCompass
{
    public class dw_customer_zenvotec
    {
        public string customerid { get; set; }

        public int job_number { get; set; }

        public string lat { get; set; }

        public string lng { get; set; }
    }
}
