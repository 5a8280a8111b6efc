/*
 * Holds a salesperson's number, name and territory, all as strings.
 */
namespace AlveTro.Common.Models.EpicorCompass
{
    public class dw_salesperson
    {
        public string dwsl_salesperson_no { get; set; }
        public string dwsl_salesperson_name { get; set; }
        public string dwsl_territory { get; set; }
    }
}
