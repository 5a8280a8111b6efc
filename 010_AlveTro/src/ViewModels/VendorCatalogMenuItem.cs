/*
 * Pairs a vendor with its menu text; as a positional record, equal pairs compare equal.
 */
using AlveTro.Common.Enums;

namespace AlveTro.ViewModels
{
    public sealed record VendorCatalogMenuItem(VendorTypeEnum Vendor, string DisplayText);
}
