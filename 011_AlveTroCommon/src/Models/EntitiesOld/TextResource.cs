/*
 * A named text entry grouped by category, with extra Misc, Detail and ActionLetter strings, a
 * required creation date, an optional last update and a byte-array RowVersion.
 */
using System;

namespace AlveTro.Common.Models.EntitiesOld
{
    public  class TextResource
    {
        public int TextResourceId { get; set; }
        public string Name { get; set; }
        public string Category { get; set; }
        public string Misc { get; set; }
        public string Detail { get; set; }
        public string ActionLetter { get; set; }
        public DateTime? LastUpdate { get; set; }
        public DateTime CreateDate { get; set; }
        public byte[] RowVersion { get; set; }
    }
}
