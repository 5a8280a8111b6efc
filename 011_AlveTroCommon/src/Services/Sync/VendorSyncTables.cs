using AlveTro.Common.Enums;

namespace AlveTro.Common.Services.Sync;

/// <summary>
/// The vendor catalog tables a store's sync fills: its own vendor's catalog plus each additional
/// catalog its plan adds. The vendor sync fingerprint covers exactly these tables.
/// </summary>
public static class VendorSyncTables
{
	/// <summary>ObriTo's own tables, synced beside the DRAVEZA catalog its view is built on.</summary>
	private static readonly string[] ObriToTables = { "TVPricingRules", "TVDravezaSkuXref" };

	public static IReadOnlyList<string> ForStore(VendorTypeEnum vendor, VendorCatalogSyncPlan? plan)
	{
		var tables = new List<string>();
		if (vendor.UsesDravezaCatalog())
		{
			tables.AddRange(VendorCatalogSyncPlan.AdditionalTorlaTecTables);
			if (vendor == VendorTypeEnum.ObriTo)
			{
				tables.AddRange(ObriToTables);
			}
		}
		else if (VendorCatalogSyncPlan.FamilyOf(vendor) == VendorCatalogFamily.Sybefen)
		{
			tables.AddRange(VendorCatalogSyncPlan.AdditionalSybefenTables);
		}

		foreach (var catalog in plan?.AdditionalCatalogs ?? Array.Empty<AdditionalCatalogSync>())
		{
			tables.AddRange(catalog.Tables);
		}

		return tables.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
	}

	/// <summary>
	/// The DRAVEZA catalog is published Monday to Friday only; a store whose catalogs are all
	/// DRAVEZA ones gets nothing new at the weekend.
	/// </summary>
	public static bool StorePublishesWeekdaysOnly(VendorTypeEnum vendor, VendorCatalogSyncPlan? plan) =>
		vendor.UsesDravezaCatalog()
		&& (plan?.AdditionalCatalogs ?? Array.Empty<AdditionalCatalogSync>()).All(a => a.Family == VendorCatalogFamily.TorlaTec);
}
