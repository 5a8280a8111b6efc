using AlveTro.Common.Enums;

namespace AlveTro.Common.Services.Sync;

/// <summary>
/// One entitled additional vendor whose catalogue we populate from the <b>same connected system</b> — same site, same credentials, so no new
/// connection is minted (see <see cref="VendorCatalogSyncPlan"/>).
/// </summary>
/// <param name="Vendor">The vendor whose catalogue this scope populates.</param>
/// <param name="Family">Which adapter family populates it.</param>
/// <param name="Priority">1 = most-preferred; matches the license entitlement's priority.</param>
/// <param name="Zones">SYBEFEN zones — SYBEFEN/EmeryJensen only; empty for the Do-it-best family.</param>
/// <param name="Rscs">Do-it-best region IDs — Do-it-best only; empty for SYBEFEN.</param>
/// <param name="Tables">The catalogue tables this family populates.</param>
public sealed record AdditionalCatalogSync(
	VendorTypeEnum Vendor,
	VendorCatalogFamily Family,
	int Priority,
	IReadOnlyList<int> Zones,
	IReadOnlyList<string> Rscs,
	IReadOnlyList<string> Tables);

/// <summary>
/// Which extra catalogues a vendor connection is entitled to populate, derived once, up front, from the customer's license.
/// </summary>
/// <remarks>
/// <para>SYBEFEN is keyed on a <i>zone</i> and Do-it-best on an <i>RSC</i>. For an SYBEFEN-connected site every entitled SYBEFEN zone becomes an
/// extra primary zone; otherwise each supported family contributes at most one additional catalog, taken from its highest-priority
/// entitlement.</para>
///
/// <para><b>Only SYBEFEN and Do-it-best.</b> Those are the adapter families in scope; entitlements for any other vendor are ignored.</para>
/// </remarks>
public sealed record VendorCatalogSyncPlan(IReadOnlyList<int> ExtraPrimaryZones, IReadOnlyList<AdditionalCatalogSync> AdditionalCatalogs)
{
	/// <summary>The "no entitlement" plan — indistinguishable from today's behaviour.</summary>
	public static VendorCatalogSyncPlan Empty { get; } = new(Array.Empty<int>(), Array.Empty<AdditionalCatalogSync>());

	/// <summary>True when the license grants nothing beyond the site's own catalog.</summary>
	public bool IsEmpty => ExtraPrimaryZones.Count == 0 && AdditionalCatalogs.Count == 0;

	/// <summary>Emery Jensen's fixed SYBEFEN zone, used when its entitlement names no zone.</summary>
	public const int EmeryJensenZone = 41001;

	/// <summary>The catalog family a vendor's adapter belongs to — the axis along which entitlements combine.</summary>
	public static VendorCatalogFamily FamilyOf(VendorTypeEnum vendor) => vendor switch
	{
		AlveTro.Common.Enums.VendorTypeEnum.VelleRex or AlveTro.Common.Enums.VendorTypeEnum.EmeryJensen => VendorCatalogFamily.Sybefen,
		AlveTro.Common.Enums.VendorTypeEnum.TorlaTec or AlveTro.Common.Enums.VendorTypeEnum.TorlaTecNorthwest => VendorCatalogFamily.TorlaTec,
		_ => VendorCatalogFamily.None,
	};

	/// <summary>Whether a vendor's catalog can be populated by this release's sync steps.</summary>
	public static bool IsSupportedAdditionalVendor(VendorTypeEnum vendor) =>
		vendor is VendorTypeEnum.VelleRex or VendorTypeEnum.TorlaTec or VendorTypeEnum.EmeryJensen;

	/// <summary>
	/// Divides a site's entitlements into extra SYBEFEN zones (when the connected vendor is in the SYBEFEN family) and one catalog sync per additional family.
	/// </summary>
	public static VendorCatalogSyncPlan For(AlveTro.Common.Enums.VendorTypeEnum primary, IEnumerable<VendorCatalogEntitlement>? entitlements)
	{
		if (entitlements is null)
		{
			return Empty;
		}

		var primaryFamily = FamilyOf(primary);
		var extraZones = new List<int>();
		var additional = new List<AdditionalCatalogSync>();

		// Ordering by priority first means the first entitlement seen in a family is its
		// highest-priority one, which is the one the "one per family" checks below keep.
		foreach (var entitlement in entitlements.OrderBy(static x => x.Priority))
		{
			// The connected vendor is its own catalog — never re-sync it as an "additional" one.
			if (entitlement.Vendor == primary || !IsSupportedAdditionalVendor(entitlement.Vendor))
				continue;

			var family = FamilyOf(entitlement.Vendor);
			if (family == VendorCatalogFamily.Sybefen)
			{
				var zone = entitlement.Zone;
				// An Emery Jensen entitlement with no zone falls back to the fixed zone; any other
				// SYBEFEN-family entitlement with no zone is skipped.
				if (zone is null && entitlement.Vendor == AlveTro.Common.Enums.VendorTypeEnum.EmeryJensen)
				{
					zone = EmeryJensenZone;
				}

				// This drops both a null zone and a zero or negative one.
				if (zone is not > 0)
				{
					continue;
				}

				// An SYBEFEN-connected site takes every entitled SYBEFEN zone as an extra primary zone,
				// with duplicates collapsed. Entitlements for zones 5, 7 and 5 give extra zones 5
				// and 7.
				if (primaryFamily == VendorCatalogFamily.Sybefen)
				{
					if (!extraZones.Contains(zone.Value))
					{
						extraZones.Add(zone.Value);
					}
				}
				else if (!additional.Any(a => a.Family == family))
				{
					additional.Add(new AdditionalCatalogSync(entitlement.Vendor, family, entitlement.Priority, new[] { zone.Value }, Array.Empty<string>(),
						AdditionalSybefenTables));
				}
				// An SYBEFEN-family entitlement never reaches the Do-it-best branch below.
				continue;
			}

			// RSC-keyed: one region per sync, one file → one set of tables.
			if (family == VendorCatalogFamily.TorlaTec && primaryFamily != VendorCatalogFamily.TorlaTec
				&& !string.IsNullOrWhiteSpace(entitlement.Rsc)
				&& !additional.Any(a => a.Family == family))
			{
				// The RSC is trimmed so " R12 " and "R12" give the same region ID.
				additional.Add(new AdditionalCatalogSync(entitlement.Vendor, family, entitlement.Priority, Array.Empty<int>(), new[] { entitlement.Rsc!.Trim() },
					AdditionalTorlaTecTables));
			}
		}

		// Returning the shared Empty instance keeps IsEmpty true and avoids allocating an empty
		// plan.
		return extraZones.Count == 0 && additional.Count == 0 ? Empty : new VendorCatalogSyncPlan(extraZones, additional);
	}

	/// <summary>The tables each additional family populates.</summary>
	public static IReadOnlyList<string> AdditionalSybefenTables { get; } = new[] { "SybefenCatalogRecords", "SybefenZoneRecords", "SybefenTaxonomyRecords", "SybefenMappPricingRecords" };
	public static IReadOnlyList<string> AdditionalTorlaTecTables { get; } = new[]
	{
		"DRAVEZACatalogRecords", "DRAVEZAPriceLevelRoundingDetails", "DRAVEZASkuProductClassificationRecords", "DRAVEZAProductClassificationRecords", "VendorGTIN",
	};

	/// <summary>The vendors a client's catalog should credit, <b>in priority order</b> — primary first, then entitled families by their entitlement priority (each family once).</summary>
	public IReadOnlyList<AlveTro.Common.Enums.VendorTypeEnum> VendorsToOffer(AlveTro.Common.Enums.VendorTypeEnum primary)
	{
		// The primary is always first and always present, even when the plan is empty. The
		// additional vendors follow in the order For added them, which is entitlement priority.
		var vendors = new List<AlveTro.Common.Enums.VendorTypeEnum> { primary };
		vendors.AddRange(AdditionalCatalogs.Select(a => a.Vendor));
		return vendors.AsReadOnly();
	}
}
