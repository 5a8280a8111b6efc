/*
 * Links a clerk code and store to a full name and salesperson value, all as strings.
 */
namespace AlveTro.Common.Models.EpicorCompass
{
    public class dw_clerk
    {
        public string dwus_clerk { get; set; }

        public string dwus_store { get; set; }

        public string dwus_full_name { get; set; }

        public string dwus_salesperson { get; set; }
    }
}
