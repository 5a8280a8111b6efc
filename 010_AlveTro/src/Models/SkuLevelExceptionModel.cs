/*
 * Editable SKU-level pricing exception with store or store-group targeting, rounding options and
 * nested future-price settings. Validate gathers readable error messages. IsValid and CanSave
 * combine those messages with the separate HasError flag.
 */
using AlveTro.Common.Enums;

namespace AlveTro.Models;

public class SkuLevelExceptionModel
{
	public int ID { get; set; }
	public string Sku { get; set; } = string.Empty;
	public string Description { get; set; } = string.Empty;
	public string RuleText { get; set; } = string.Empty;
	public bool Active { get; set; } = true;
	public string GroupInstructions { get; set; } = string.Empty;
	public bool UseRounding { get; set; }
	public string RoundingSchemeName { get; set; } = string.Empty;
	public List<string> SelectedStores { get; set; } = new();
	public List<string> SelectedStoreGroups { get; set; } = new();
	public bool UseStoreGrouping { get; set; }
	public FuturePriceSettingsModel FuturePriceSettings { get; set; } = new();
	public bool HasError { get; set; }
	public string ErrorMessage { get; set; } = string.Empty;

	/// <summary>
	/// The store lists are copied into new lists, so editing the clone's selections does not change
	/// the original. FuturePriceSettings is copied through its own Clone.
	/// </summary>
	public SkuLevelExceptionModel Clone()
	{
		return new SkuLevelExceptionModel
		{
			ID = ID,
			Sku = Sku,
			Description = Description,
			RuleText = RuleText,
			Active = Active,
			GroupInstructions = GroupInstructions,
			UseRounding = UseRounding,
			RoundingSchemeName = RoundingSchemeName,
			SelectedStores = [.. SelectedStores],
			SelectedStoreGroups = [.. SelectedStoreGroups],
			UseStoreGrouping = UseStoreGrouping,
			FuturePriceSettings = FuturePriceSettings.Clone(),
			HasError = HasError,
			ErrorMessage = ErrorMessage
		};
	}

	/// <summary>
	/// The store lists are cleared in place, so any other holder of the same list instances sees
	/// them emptied too.
	/// </summary>
	public void Reset()
	{
		ID = 0;
		Sku = string.Empty;
		Description = string.Empty;
		RuleText = string.Empty;
		Active = true;
		GroupInstructions = string.Empty;
		UseRounding = false;
		RoundingSchemeName = string.Empty;
		SelectedStores.Clear();
		SelectedStoreGroups.Clear();
		UseStoreGrouping = false;
		FuturePriceSettings.Reset();
		HasError = false;
		ErrorMessage = string.Empty;
	}

	/// <summary>
	/// Yields the column name "StoreNumber" or "StoreGroup", depending on which targeting mode is
	/// active.
	/// </summary>
	public string StoreOrGroupSelector => !UseStoreGrouping ? "StoreNumber" : "StoreGroup";

	/// <summary>
	/// Only the list that matches the targeting mode is checked, so at most one store-related
	/// message appears. For example, an empty Sku with grouping on and no groups yields two
	/// messages, plus any from FuturePriceSettings.
	/// </summary>
	public List<string> Validate()
	{
		List<string> errors = new();
		if (string.IsNullOrWhiteSpace(Sku))
		{
			errors.Add("SKU is required");
		}

		if (UseRounding && string.IsNullOrWhiteSpace(RoundingSchemeName))
		{
			errors.Add("Rounding scheme name is required when rounding is enabled");
		}

		if (UseStoreGrouping && SelectedStoreGroups.Count == 0)
		{
			errors.Add("At least one store group must be selected");
		}
		else if (!UseStoreGrouping && SelectedStores.Count == 0)
		{
			errors.Add("At least one store must be selected");
		}

		List<string> futurePriceErrors = FuturePriceSettings.Validate();
		errors.AddRange(futurePriceErrors);

		return errors;
	}

	/// <summary>
	/// Runs Validate afresh on each call. HasError is not set by Validate, so it must be maintained
	/// by whoever edits the model.
	/// </summary>
	public bool IsValid()
	{
		return !string.IsNullOrEmpty(Sku) && !HasError && Validate().Count == 0;
	}

	public bool CanSave()
	{
		return Validate().Count == 0 && !HasError;
	}
}
