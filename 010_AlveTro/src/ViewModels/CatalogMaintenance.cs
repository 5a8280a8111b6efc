/*
 * Plain data holders for catalog maintenance: result rows written back by mass jobs, a SKU's
 * catalog detail, its per-zone and MAP pricing, and rows of the add-item search dropdown. Only
 * HasObriToItemNumber and DisplayText compute anything; the other members are settable properties,
 * and the non-nullable strings default to empty.
 */
namespace AlveTro.ViewModels;
// One result row written back by a mass-change / mass-add job.
public class CatalogImportSkuResult
{
	public string SKU { get; set; } = "";
	public string Description { get; set; } = "";
	public string Status { get; set; } = "";
	public string StoresAdded { get; set; } = "";
	public string StoresExisted { get; set; } = "";
}

public class CatalogDetailRecord
{
	public string Sku { get; set; } = "";
	public string? Description { get; set; }
	public string? VendorNumber { get; set; }
	public string? VendorName { get; set; }
	public string? Department { get; set; }
	public string? Status { get; set; }
	public DateTime? LastUpdate { get; set; }
	public string? PG { get; set; }
	public string? MC { get; set; }
	public string? PricingStrategy { get; set; }
	public string? DOM { get; set; }
	public string? RDOM { get; set; }
	public string? RSC { get; set; }
	public string? ObriToItemNumber { get; set; }
	/// <summary>
	/// True for any non-blank ObriToItemNumber, whitespace-only counting as absent.
	/// </summary>
	public bool HasObriToItemNumber => !string.IsNullOrWhiteSpace(ObriToItemNumber);
	public decimal? SuggestedRetail { get; set; }
	public string? Unit { get; set; }
	public string? ProductGroup { get; set; }
	public string? StatusCode { get; set; }
	public bool? Discontinued { get; set; }
	public bool IsSybefen { get; set; }
}
/// <summary>
/// Holds one SKU's prices for one numbered zone.
/// </summary>
public class CatalogZonePricing
{
	public string Sku { get; set; } = "";
	public int Zone { get; set; }
	public decimal? Retail { get; set; }
	public decimal? Level1 { get; set; }
	public decimal? Level2 { get; set; }
	public decimal? MSURetail { get; set; }
	public DateTime? LastUpdate { get; set; }
}
/// <summary>
/// It carries no SKU, so the holder must keep track of which item it belongs to.
/// </summary>
public class CatalogMappPricing
{
	public decimal? MapPrice { get; set; }
	public decimal? ImapPrice { get; set; }
	public DateTime? LastUpdate { get; set; }
}

// One row of the add-item search dropdown.
public class CatalogSearchResultItem
{
	public string Sku { get; set; } = "";
	public string? Description { get; set; }
	public string? ObriToItemNumber { get; set; }
	/// <summary>
	/// Trims each part and appends the description after " - " when it is not blank; Sku " 42 ",
	/// ObriToItemNumber "7" and Description "Bolt" give "ObriTo 7 = 42 - Bolt", while a blank
	/// ObriToItemNumber and Description give "42".
	/// </summary>
	public string DisplayText
	{
		get
		{
			// A blank ObriToItemNumber shows the bare SKU; otherwise "ObriTo 123 = ABC".
			var skuPart = string.IsNullOrWhiteSpace(ObriToItemNumber)
				? Sku.Trim()
				: $"ObriTo {ObriToItemNumber.Trim()} = {Sku.Trim()}";
			return string.IsNullOrWhiteSpace(Description) ? skuPart : $"{skuPart} - {Description.Trim()}";
		}
	}
}
