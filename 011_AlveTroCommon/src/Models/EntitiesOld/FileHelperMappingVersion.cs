/*
 * Pairs a map name with a file date and a creation timestamp.
 */
using System;

namespace AlveTro.Common.Models.EntitiesOld
{
    public class FileHelperMappingVersion
    {
        public string MapName { get; set; }
        public DateTime FileDate { get; set; }
        public DateTime CreateDate { get; set; }
    }
}
