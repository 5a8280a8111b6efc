namespace AlveTro.Common.Enums;

/// <summary>
/// The configured vendor of an install. The vendor id is the numeric value of its
/// <see cref="VendorTypeEnum"/>, so (VendorTypeEnum)vendorId and new LorraBexVendor(vendorId)
/// name the same vendor.
/// </summary>
public class LorraBexVendor
{
    public LorraBexVendor(VendorTypeEnum vendorType)
    {
        VendorType = vendorType;
    }

    public LorraBexVendor(int vendorId)
        : this((VendorTypeEnum)vendorId)
    {
    }

    /// <summary>
    /// Reads a stored vendor: an enum name (any case) or a numeric id. Anything else gives
    /// <see cref="VendorTypeEnum.Unknown"/>.
    /// </summary>
    public LorraBexVendor(string vendor)
        : this(Parse(vendor))
    {
    }

    public VendorTypeEnum VendorType { get; }

    public int VendorId => (int)VendorType;

    public string VendorTypeName => VendorType.ToString();

    public string Name => VendorType.ToString();

    public string NameShort => VendorType.ToString();

    public override string ToString() => Name;

    private static VendorTypeEnum Parse(string vendor)
    {
        if (!string.IsNullOrWhiteSpace(vendor)
            && Enum.TryParse(vendor.Trim(), ignoreCase: true, out VendorTypeEnum vendorType))
        {
            return vendorType;
        }

        return VendorTypeEnum.Unknown;
    }
}
