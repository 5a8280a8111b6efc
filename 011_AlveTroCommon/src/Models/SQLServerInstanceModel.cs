/*
 * Plain data holder for one discovered SQL Server instance: nullable name and version fields plus
 * local and clustered flags, with no behavior.
 */
using System;

namespace AlveTro.Common.Models
{
    public class SQLServerInstanceModel
    {
        public string? Name { get; set; }
        public string? ServerName { get; set; }
        public string? InstanceName { get; set; }
        public bool IsClustered { get; set; }
        public string? Version { get; set; }
        public bool IsLocal { get; set; }
    }
}
