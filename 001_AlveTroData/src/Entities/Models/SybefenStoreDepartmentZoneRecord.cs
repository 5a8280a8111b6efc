/*
 * Maps a store number and department to an integer zone, with create, update and optional delete
 * timestamps and a row version.
 */
using System;

namespace AlveTro.Data.Entities.Models
{
    public class SybefenStoreDepartmentZoneRecord
    {
        public string StoreNumber { get; set; } = null!;
        public string Department { get; set; } = null!;
        public int Zone { get; set; }
        public DateTime CreateDate { get; set; }
        public DateTime LastUpdate { get; set; }
        public DateTime? DeleteDate { get; set; }
        public byte[]? RowVersion { get; set; }
    }
}
