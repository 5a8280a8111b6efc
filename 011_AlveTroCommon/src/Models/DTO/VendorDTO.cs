/*
 * Vendor data whose type information comes from a LorraBexVendor built from the vendor id.
 */
using System;
using AlveTro.Common.Enums;

namespace AlveTro.Common.Models.DTO
{
    public class VendorDTO
    {
        public int? VendorID { get; set; }
        public string? Name { get; set; }
        public string? NameShort { get; set; }
        public string? NameLong { get; set; }
        public int? RSVendorID { get; set; }
        public string? Icon80x80URL { get; set; }
        public int? MMID { get; set; }
        public DateTime? CreateDate { get; set; }
        public DateTime? LastUpDate { get; set; }
        /// <summary>
        /// A new LorraBexVendor is built on every access, from VendorID or from the constant 12
        /// when it is null; VendorTypeName and VendorType each build one.
        /// </summary>
        public LorraBexVendor LorraBexVendor => VendorID == null
            ? new LorraBexVendor(12)
            : new LorraBexVendor(VendorID.Value);
        public string VendorTypeName => this.LorraBexVendor.VendorTypeName;
        public VendorTypeEnum VendorType => this.LorraBexVendor.VendorType;
    }
}
