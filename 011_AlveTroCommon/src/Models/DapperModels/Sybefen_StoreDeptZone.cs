/*
 * Maps a store department's zone, with an optional override that takes the zone's place when it is
 * set.
 */
using System;

namespace AlveTro.Common.Models.DapperModels
{
    public class Sybefen_StoreDeptZone
    {
        public int ID { get; set; }

        public string SybefenStoreNumber { get; set; }

        public string Department { get; set; }

        public string MMStoreNumber { get; set; }

        public string Zone { get; set; } = string.Empty;

        private string over = string.Empty;

        public string Override
        {
            get
            {
                // A null or empty override is always read back as an empty string, never as null.
                if(!string.IsNullOrEmpty(over)) { return over; }
                else { return string.Empty; }
            }
            set
            {
                over = value;
            }
        }

        public DateTime CreateDate { get; set; }

        public string ZoneToUse
        {
            get
            {
                // A non-empty Override wins. With Override "B" and Zone "A" the result is "B".
                // With Override null, Zone "A" is used.
                if(!string.IsNullOrEmpty(Override)) { return Override; }
                else { return Zone; }
            }
        }
    }
}
