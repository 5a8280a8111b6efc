/*
 * One backed-up application setting, stored as a string value with an optional type label and
 * creation and update timestamps.
 */
using System;

namespace AlveTro.Common.Models
{
    public class BackupApplicationSetting
    {
        public string Setting { get; set; } = string.Empty;
        public string Value { get; set; } = string.Empty;
        public string? ValueType { get; set; }
        public DateTime CreateDate { get; set; }
        public DateTime LastUpdate { get; set; }
    }
}
