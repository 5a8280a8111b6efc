/*
 * Pairs a store number with a mapping name and an optional creation time.
 */
using System;

namespace AlveTro.Common.Models.EntitiesOld
{
    public class StoresToProcess
    {
        public string StoreNumber { get; set; }
        public string MappingName { get; set; }
        public DateTime? CreateDate { get; set; }
    }
}
