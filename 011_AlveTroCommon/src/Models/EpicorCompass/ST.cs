namespace AlveTro.Common.Models.EpicorCompass
{
    /// <summary>
    /// Store data
    /// </summary>
    public class ST
    {
        /// <summary>
        /// Store Number
        /// </summary>
        public string? st_store_number { get; set; }

        /// <summary>
        /// Store Long Name
        /// </summary>
        public string? st_long_name { get; set; }

        /// <summary>
        /// Store Short Name
        /// </summary>
        public string? st_short_name { get; set; }

        /// <summary>
        /// The three address lines are free text with no fixed split into street, city and postal
        /// parts.
        /// </summary>
        public string? st_addr_line1 { get; set; }

        public string? st_addr_line2 { get; set; }

        public string? st_addr_line3 { get; set; }

        public string? st_zone { get; set; } 

        public string? st_area_code { get; set; }

        /// <summary>
        /// Kept apart from st_store_number above. Both are strings, so any leading zeros survive.
        /// </summary>
        public string? st_number { get; set; }

        public string? st_resale_number { get; set; }

        /// <summary>
        /// Flag held as a string, not a bool, so its meaning depends on the values the source
        /// writes.
        /// </summary>
        public string? st_warehouse_ind { get; set; }

        public string? st_default_cust_num { get; set; }
    }
}
