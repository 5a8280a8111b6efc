using System;

namespace AlveTro.Common.Models
{
    /// <summary>
    /// Summary of SYBEFEN data by zone
    /// </summary>
    public class SybefenZoneSummary
    {
        public int Zone { get; set; }
        public int RecordCount { get; set; }
        public DateTime LastUpdate { get; set; }

        /// <summary>
        /// Display name for the zone in the UI
        /// </summary>
        public string DisplayName
        {
            get
            {
                // Zone 99999 is the national zone and is labelled that way; every other zone
                // number shows as "Zone N", for example "Zone 12".
                return Zone == 99999 ? $"National (99999)" : $"Zone {Zone}";
            }
        }
    }
}
