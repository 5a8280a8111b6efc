/*
 * Holds a vendor RSC record and builds a display name whose format depends on the vendor id.
 */
using AlveTro.Common.Extensions;
using Newtonsoft.Json;

namespace AlveTro.Common.Models.DTO
{
    /// <summary>
    /// DTO for (Organization.VendorRSC) record.
    /// </summary>
    public class RSCDTO
    {
        #region Constructors

        public RSCDTO()
        {
        }

        #endregion
        #region Properties

        public int? VendorRSCID { get; set; }
        public int? VendorID { get; set; }
        public string Name { get; set; }
        public string Code { get; set; }
        public string AlternateCode { get; set; }
        public DateTime? CreateDate { get; set; }
        public DateTime? LastUpdate { get; set; }

        #endregion

        #region Calculated Properties

        [JsonIgnore]
        public string DisplayName
        {
            get
            {
                // A null VendorID, or any id other than 1 or 3, falls through to Name alone.
                if (VendorID != null)
                {
                    // The alternate code is wrapped in parentheses only when it is non-empty. For
                    // vendor 1 or 3 with Code "A1", AlternateCode "X" and Name "North", the result
                    // is "A1 (X) - North", or "A1 - North" without the alternate code.
                    var alternateCode = !String.IsNullOrEmpty(AlternateCode) ? " (" + AlternateCode + ")" : "";
                    switch ((int)VendorID)
                    {
                        case 1:
                            return Code + alternateCode + " - " + Name;
                        case 3:
                            return Code + alternateCode + " - " + Name;
                        default:
                            break;
                    }
                }
                return Name;
            }
        }
        #endregion
    }
}
