/*
 * A backed-up cost break with name, active flag and timestamps. It owns range details, each
 * holding a from/to pair and an optional rounding scheme name; the details list starts empty, not
 * null.
 */
using System;
using System.Collections.Generic;

namespace AlveTro.Common.Models
{
    public class BackupCostBreak
    {
        public string Name { get; set; } = string.Empty;
        public DateTime CreateDate { get; set; }
        public DateTime? LastUpdate { get; set; }
        public bool Active { get; set; }
        public string? RawGfcValue { get; set; }
        public List<BackupCostBreakDetail> Details { get; set; } = new List<BackupCostBreakDetail>();
    }

    public class BackupCostBreakDetail
    {
        public decimal RangeFrom { get; set; }
        public decimal RangeTo { get; set; }
        public bool UseRounding { get; set; }
        public string? RoundingScheme { get; set; }
    }
}
