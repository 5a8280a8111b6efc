namespace AlveTro.Common.Enums;

public static class VendorTypeEnumSyncExtensions
{
    /// <summary>
    /// Primary vendors whose catalog comes down through the modern (RowVersion) multi-table cloud sync:
    /// Sybefen (with Zepf), TorlaTec and ObriTo (see SyncVendorDataModernAsync).
    /// </summary>
    public static bool UsesModernCloudSync(this VendorTypeEnum vendorType) =>
        vendorType is VendorTypeEnum.Sybefen or VendorTypeEnum.Zepf or VendorTypeEnum.TorlaTec or VendorTypeEnum.ObriTo;
}
