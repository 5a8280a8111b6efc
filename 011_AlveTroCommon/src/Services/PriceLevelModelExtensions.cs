using AlveTro.Common.Enums;
using AlveTro.Common.Models;

namespace AlveTro.Common.Services
{
	public static class PriceLevelModelExtensions
	{
		/// <summary>
		/// Only ObriTo maps to the legacy model; every other vendor, including None, gets
		/// TorlaTec levels.
		/// </summary>
		public static PriceLevelModelEnum GetEffectivePriceLevelModel(this IApplicationSettingsService svc) =>
			svc.LorraBexVendor.VendorType == VendorTypeEnum.ObriTo
				? PriceLevelModelEnum.ObriToLegacy
				: PriceLevelModelEnum.TorlaTec;

		public static bool UsesObriToLevels(this IApplicationSettingsService svc) =>
			svc.GetEffectivePriceLevelModel() == PriceLevelModelEnum.ObriToLegacy;

		/// <summary>
		/// One-way ObriTo-to-DRAVEZA transition switch. Only meaningful when the
		/// configured vendor is ObriTo; ALWAYS false for non-ObriTo vendors.
		/// </summary>
		public static bool IsObriToTransitioned(this IApplicationSettingsService svc) =>
			svc.LorraBexVendor.VendorType == VendorTypeEnum.ObriTo
			&& svc.GetValue<bool>(ApplicationSettingKey.ObriToTransitioned, false);

		public static void SetObriToTransitioned(this IApplicationSettingsService svc, bool transitioned) =>
			svc.SetValue(ApplicationSettingKey.ObriToTransitioned, transitioned);

		/// <summary>
		/// Does the SKU namespace use DRAVEZA part numbers? Follows the transition
		/// switch: a transitioned ObriTo install uses DRAVEZA SKUs.
		/// </summary>
		public static bool UsesDravezaSkus(this IApplicationSettingsService svc) =>
			svc.SkuVendorType() == VendorTypeEnum.TorlaTec;

		/// <summary>
		/// The vendor that owns the current SKU namespace. TorlaTec after a
		/// ObriTo transition, otherwise the configured vendor unchanged.
		/// </summary>
		public static VendorTypeEnum SkuVendorType(this IApplicationSettingsService svc) =>
			svc.IsObriToTransitioned()
				? VendorTypeEnum.TorlaTec
				: svc.LorraBexVendor?.VendorType ?? VendorTypeEnum.None;

		/// <summary>
		/// Is this install loading the DRAVEZA catalog? Delegates to the shared helper.
		/// </summary>
		public static bool UsesDravezaCatalog(this IApplicationSettingsService svc) =>
			(svc.LorraBexVendor?.VendorType ?? VendorTypeEnum.None).UsesDravezaCatalog();

		/// <summary>
		/// The CSV/column naming key for the loader - TorlaTec when the DRAVEZA
		/// catalog is in use, otherwise the configured vendor unchanged.
		/// </summary>
		public static VendorTypeEnum CatalogVendorType(this IApplicationSettingsService svc) =>
			svc.UsesDravezaCatalog() ? VendorTypeEnum.TorlaTec
				: svc.LorraBexVendor?.VendorType ?? VendorTypeEnum.None;

		/// <summary>
		/// Builds the main-table view options from the effective price-level
		/// model and the transition switch.
		/// </summary>
		public static MMVendorDataViewOptions GetMMVendorDataViewOptions(this IApplicationSettingsService svc) =>
			new(svc.LorraBexVendor.VendorType, svc.GetEffectivePriceLevelModel())
			{
				Transitioned = svc.IsObriToTransitioned()
			};

		/// <summary>
		/// Startup migration: a stored ObriToLegacy PriceLevelModel setting on a
		/// TorlaTec vendor is converted, once, to the ObriTo vendor plus the
		/// transition switch. Any non-empty stored value is then cleared; empty
		/// values are left untouched.
		/// </summary>
		/// <returns>True only when the legacy combination was converted.</returns>
		public static bool MigrateTransitionedObriToStore(this IApplicationSettingsService svc)
		{
			// An empty or whitespace stored value means the migration has already run or was never
			// needed, and nothing is written.
			string raw = svc.GetValue<string>(ApplicationSettingKey.PriceLevelModel, string.Empty);
			if (string.IsNullOrWhiteSpace(raw))
				return false;

			// An unparsable value is not converted but is still cleared below.
			bool converted = Enum.TryParse(raw, ignoreCase: true, out PriceLevelModelEnum parsed)
				&& parsed == PriceLevelModelEnum.ObriToLegacy
				&& svc.LorraBexVendor.VendorType == VendorTypeEnum.TorlaTec;
			if (converted)
			{
				// The vendor is switched before the flag is set, because IsObriToTransitioned
				// reads only ObriTo vendors.
				svc.LorraBexVendor = new LorraBexVendor(VendorTypeEnum.ObriTo);
				svc.SetObriToTransitioned(true);
			}

			// Clearing the value makes the migration one-shot, because the next run returns early.
			svc.SetValue(ApplicationSettingKey.PriceLevelModel, string.Empty);
			return converted;
		}
	}
}
