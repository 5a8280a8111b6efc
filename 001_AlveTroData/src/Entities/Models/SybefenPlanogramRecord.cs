/*
 * Holds one planogram entry as type, code and description strings with create, update and optional
 * delete timestamps and a row version; the null! initializers only silence nullable warnings, so
 * the strings stay null until assigned.
 */
using System;

namespace AlveTro.Data.Entities.Models
{
    public class SybefenPlanogramRecord
    {
        public string PlanogramType { get; set; } = null!;
        public string PlanogramCode { get; set; } = null!;
        public string Description { get; set; } = null!;
        public DateTime CreateDate { get; set; }
        public DateTime LastUpdate { get; set; }
        public DateTime? DeleteDate { get; set; }
        public byte[]? RowVersion { get; set; }
    }
}
