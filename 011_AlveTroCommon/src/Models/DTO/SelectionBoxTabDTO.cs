/*
 * Describes one tab of selection boxes, linked to its configuration through the GUID string, with
 * an edit flag, alternate vendor names and a sequence.
 */
using System.Collections.Generic;

namespace AlveTro.Common.Models.DTO
{
    public class SelectionBoxTabDTO
    {
        public string SelectionBoxConfigurationGUID { get; set; }

        public string TabName { get; set; }

        public bool AllowEdit { get; set; }

        public List<AlternateVendorName> AlternateVendorNames { get; set; }

        public List<SelectionBoxDTO> SelectionBoxes { get; set; }

        public int Sequence { get; set; }
    }
}
