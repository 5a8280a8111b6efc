using AlveTro.Common.Enums;

namespace AlveTro.Common.Models
{
    /// <summary>
    /// The shape of the MMVendorData view for a vendor: whose catalog keys the rows, which levels
    /// price them, and whether ObriTo item numbers from the POS are accepted.
    /// </summary>
    public sealed record MMVendorDataViewOptions(VendorTypeEnum Vendor, PriceLevelModelEnum PriceLevelModel)
    {
        /// <summary>The Do it Best shape, used when no options are given.</summary>
        public static MMVendorDataViewOptions TorlaTecDefault { get; } = new(VendorTypeEnum.TorlaTec, PriceLevelModelEnum.TorlaTec);

        /// <summary>A ObriTo store that has not transitioned.</summary>
        public static MMVendorDataViewOptions ObriToDefault { get; } = new(VendorTypeEnum.ObriTo, PriceLevelModelEnum.ObriToLegacy);

        /// <summary>
        /// The one-way ObriTo-to-DRAVEZA transition switch; only meaningful for a ObriTo vendor.
        /// </summary>
        public bool Transitioned { get; init; }

        /// <summary>
        /// False when the Do it Best SKU cross-reference (TVDravezaSkuXref) has not synced.
        /// </summary>
        public bool CrossReferenceAvailable { get; init; } = true;

        /// <summary>Levels come from the locally calculated ObriTo levels.</summary>
        public bool UsesObriToLevels => PriceLevelModel == PriceLevelModelEnum.ObriToLegacy;

        /// <summary>
        /// A ObriTo store that has not transitioned prices by ObriTo item number through the
        /// cross-reference.
        /// </summary>
        public bool IsObriToCatalog => Vendor == VendorTypeEnum.ObriTo && !Transitioned;

        /// <summary>
        /// A transitioned ObriTo store whose POS still holds ObriTo item numbers; needs the
        /// cross-reference.
        /// </summary>
        public bool AcceptsObriToItemNumbers => Vendor == VendorTypeEnum.ObriTo && Transitioned && CrossReferenceAvailable;
    }
}
