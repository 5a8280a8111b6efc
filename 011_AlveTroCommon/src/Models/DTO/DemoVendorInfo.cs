/*
 * Describes a demo vendor with its key, sort position and demo databases; the strings and the list
 * start empty, not null.
 */
using System.Collections.Generic;

namespace AlveTro.Common.Models.DTO
{
    public class DemoVendorInfo
    {
        public string VendorName { get; set; } = string.Empty;
        public string VendorKey { get; set; } = string.Empty;
        public List<DemoDatabaseInfo> Databases { get; set; } = new();
        public int SortOrder { get; set; }
    }
}
