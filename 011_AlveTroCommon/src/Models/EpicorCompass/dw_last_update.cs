/*
 * Pairs a string type label with a NullableDateTime date taken from the imported namespace.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass
{
    public class dw_last_update
    {
        public string dwlu_type { get; set; }
        public NullableDateTime dwlu_date { get; set; }
    }
}
