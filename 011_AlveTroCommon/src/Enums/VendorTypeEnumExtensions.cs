namespace AlveTro.Common.Enums;

public static class VendorTypeEnumExtensions
{
    /// <summary>
    /// Vendors whose items are loaded from the DRAVEZA catalog: the Do it Best family, and ObriTo,
    /// whose MMVendorData view is built on the DRAVEZA catalog through the SKU cross-reference.
    /// </summary>
    public static bool UsesDravezaCatalog(this VendorTypeEnum vendorType) =>
        vendorType is VendorTypeEnum.TorlaTec or VendorTypeEnum.TorlaTecNorthwest or VendorTypeEnum.ObriTo;
}
