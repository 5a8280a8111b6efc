/*
 * A backed-up min/max strategy: sequence, name, type and price-level codes kept as ints, an
 * optional rounding scheme name, timestamps, and the plus/minus adjustment settings.
 */
using System;

namespace AlveTro.Common.Models
{
    public class BackupMinMaxStrategy
    {
        public int Sequence { get; set; }
        public string? Name { get; set; }
        public int MinMaxType { get; set; }
        public int SetToPriceLevelEnum { get; set; }
        public bool ApplyRounding { get; set; }
        public string? RoundingSchemeName { get; set; }
        public DateTime CreateDate { get; set; }
        public DateTime LastUpdate { get; set; }
        public int PlusMinusUnitTypeIndex { get; set; }
        public int PlusMinusIncrements { get; set; }
        public int PlusMinusIndex { get; set; }
        public bool PlusMinusEnabled { get; set; }
    }
}
