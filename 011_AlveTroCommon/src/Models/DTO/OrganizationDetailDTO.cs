/*
 * Groups an organization's contacts, stores and POS details under its id; all three start null
 * until they are filled in.
 */
using System.Collections.Generic;

namespace AlveTro.Common.Models.DTO
{
    public class OrganizationDetailDTO
    {
        public int OrganizationId { get; set; }

        public List<ContactDTO>? ContactDTOs { get; set; } = null;
        public List<StoreDTO> StoreDTOs { get; set; } = null;
        public POSDTO? POSDTO { get; set; } = null;
        
    }
}
