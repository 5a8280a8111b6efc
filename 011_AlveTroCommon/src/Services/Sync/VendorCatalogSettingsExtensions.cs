using AlveTro.Common.Enums;

namespace AlveTro.Common.Services.Sync;

/// <summary>Placing what we read about a site's license on the settings service it was read from — keeping the accessor and its parse together.</summary>
public static class VendorCatalogSettingsExtensions
{
	/// <summary>The vendor catalog entitlements listed in this site's license (empty when none are listed).</summary>
	public static IReadOnlyList<VendorCatalogEntitlement> GetVendorCatalogEntitlements(this IApplicationSettingsService settings) =>
		VendorCatalogLicenseOption.Parse(settings.ApplicationLicense?.OptionValue("VendorCatalogs"));

	/// <summary>The sync plan this site's license yields for the given connected vendor.</summary>
	public static VendorCatalogSyncPlan GetVendorCatalogSyncPlan(this IApplicationSettingsService settings, VendorTypeEnum primary) =>
		VendorCatalogSyncPlan.For(primary, settings.GetVendorCatalogEntitlements());
}
