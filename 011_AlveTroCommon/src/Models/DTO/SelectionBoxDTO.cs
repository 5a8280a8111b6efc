/*
 * Describes one selection box by display name, field name, table name and type enum, plus optional
 * per-vendor alternate names and a sequence.
 */
using System.Collections.Generic;

namespace AlveTro.Common.Models.DTO
{
    public class SelectionBoxDTO
    {
        public string SelectionBoxName { get; set; }

        public string SelectionBoxFieldName { get; set; }

        public string SelectionBoxTableName { get; set; }

        public SelectionBoxTypeEnum SelectionBoxType { get; set; }

        /// <summary>
        /// Null unless assigned, with no initializer.
        /// </summary>
        public List<AlternateVendorName> AlternateVendorNames { get; set; }

        public int Sequence { get; set; }
    }

    public class AlternateVendorName
    {
        public int VendorId { get; set; }

        public string Name { get; set; }
    }
}
