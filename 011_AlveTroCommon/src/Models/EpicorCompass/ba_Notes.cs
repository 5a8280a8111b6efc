/*
 * Holds one store's dated notes and weather text, plus who last updated them and when, as
 * auto-properties with no logic or checks.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass
{
    public class ba_Notes
    {
        public string Store { get; set; }
        public NullableDateTime Date { get; set; }
        public string Notes { get; set; }
        public string Weather { get; set; }
        public string LastUpdateUser { get; set; }
        public NullableDateTime LastUpdateDate { get; set; }
    }
}
