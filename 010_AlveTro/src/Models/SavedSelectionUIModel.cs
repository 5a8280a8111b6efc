/*
 * Snapshot of future-price selection settings held in public fields, so a selection can be saved
 * and later restored. The constructor sets neutral defaults. AddFuturePriceDetails then copies the
 * current state of a FuturePricePanelViewModel. It turns the panel's selected indexes into groups
 * of mutually exclusive booleans and string rule names.
 */
using System.Collections.ObjectModel;
using DevExpress.Xpf.Core;
using AlveTro.Common.Enums;
using AlveTro.ViewModels;

namespace AlveTro.Models
{
	public class SavedSelectionUIModel
	{
		public bool applyMinMarg;
		public bool centChecked;
		public string? costBreakName;
		public bool dollChecked;
		public bool keepCurrent;
		public string? marginName;
		public MarginCostBasis costBasis;
		public string? marginRule;
		public bool minusChecked;
		public bool noDecreases;
		public bool minMaxEnabled;
		public string minMaxStrategyName;
		public bool noneChecked;
		public bool percChecked;
		public bool plusChecked;
		public bool poinChecked;
		public ObservableCollection<FuturePriceSetToLevel>? priceLevels;
		public int PriceLevelSelectedIndex;
		public string? roundingScheme;
		public ObservableCollection<DXTabItem>? selectionTabs;
		public Dictionary<string, List<string>> selectionTabsList;
		public string? setMargin;
		public string? setPrice;
		public SetToPriceLevelEnum SetToPriceLevelEnum;
		public string? skuName;
		public decimal spinAmount;
		public bool useRounding;
		public string? vendorType;
		public bool plusMinusEnabled;
		public int plusMinusIncrements;
		public int plusMinusUnitTypeIndex;
		public int plusMinusIndex;

		/// <summary>
		/// Defaults: no plus/minus adjustment, no unit selected, zero amount, rounding off, vendor
		/// type "ALL", cost basis vendor-and-labor, price level NotSet, and empty name strings.
		/// </summary>
		public SavedSelectionUIModel()
		{
			selectionTabs = null;
			priceLevels = null;
			selectionTabsList = new Dictionary<string, List<string>>();
			PriceLevelSelectedIndex = 0;
			noneChecked = true;
			minusChecked = false;
			plusChecked = false;
			centChecked = false;
			dollChecked = false;
			percChecked = false;
			poinChecked = false;
			spinAmount = 0.0m;
			useRounding = false;
			noDecreases = false;
			marginRule = "APPLYFIXEDMARGINS";
			roundingScheme = string.Empty;
			applyMinMarg = false;
			keepCurrent = false;
			vendorType = "ALL";
			costBreakName = string.Empty;
			marginName = string.Empty;
			costBasis = MarginCostBasis.VendorAndLabor;
			skuName = string.Empty;
			setPrice = string.Empty;
			setMargin = string.Empty;
			SetToPriceLevelEnum = SetToPriceLevelEnum.NotSet;
			minMaxEnabled = false;
			minMaxStrategyName = string.Empty;
			plusMinusEnabled = false;
			plusMinusIncrements = 0;
			plusMinusUnitTypeIndex = 0;
			plusMinusIndex = 0;
		}

		/// <summary>
		/// Only copies panel values; the fields it never touches, such as roundingScheme,
		/// vendorType, keepCurrent, setMargin, selectionTabs and the plusMinus fields, keep their
		/// defaults or earlier values.
		/// </summary>
		public void AddFuturePriceDetails(FuturePricePanelViewModel futurePricePanel)
		{
			PriceLevelSelectedIndex = futurePricePanel.FuturePriceSetToSelectedIndex;
			SetToPriceLevelEnum = futurePricePanel.SelectedFuturePriceLevel;
			// When margin adjustment is unchecked, applyMinMarg and marginRule are left as they
			// were rather than reset. A selected index outside 0–2 also leaves marginRule
			// unchanged.
			if (futurePricePanel.ApplyMarginAdjustmentIsChecked)
			{
				applyMinMarg = true;
				switch (futurePricePanel.MarginAdjustmentSelectedIndex)
				{
					case 0:
						marginRule = "SETMINIMUMMARGINS";
						break;

					case 1:
						marginRule = "SETFIXEDMARGINS";
						break;

					case 2:
						marginRule = "SETMAXIMUMMARGINS";
						break;
				}
			}

			// Index 0 means none, 1 means plus and 2 means minus. For example, index 1 gives
			// plusChecked true and the other two false. Other values leave the previous flags in
			// place.
			switch (futurePricePanel.PlusOrMinusIndex)
			{
				case 0:
					noneChecked = true;
					plusChecked = false;
					minusChecked = false;
					break;

				case 1:
					noneChecked = false;
					plusChecked = true;
					minusChecked = false;
					break;

				case 2:
					noneChecked = false;
					plusChecked = false;
					minusChecked = true;
					break;
			}

			// Unit index 0 selects percent, 1 poin, 2 cent and 3 doll, with exactly one flag set
			// true. For example, index 2 with PlusMinusUnits 5 stores centChecked true and
			// spinAmount 5.
			switch (futurePricePanel.PlusOrMinusUnitsIndex)
			{
				case 0:
					percChecked = true;
					poinChecked = false;
					centChecked = false;
					dollChecked = false;
					break;

				case 1:
					percChecked = false;
					poinChecked = true;
					centChecked = false;
					dollChecked = false;
					break;

				case 2:
					percChecked = false;
					poinChecked = false;
					centChecked = true;
					dollChecked = false;
					break;

				case 3:
					percChecked = false;
					poinChecked = false;
					centChecked = false;
					dollChecked = true;
					break;
			}

			spinAmount = futurePricePanel.PlusMinusUnits;
			useRounding = futurePricePanel.UseRoundingChecked;
			noDecreases = futurePricePanel.NoDecreasesChecked;
			minMaxEnabled = futurePricePanel.MinMaxEnabled;
			minMaxStrategyName = futurePricePanel.MinMaxStrategyNameSelected;

			// Only the detail that matches the chosen level is copied. Margin copies the margin
			// name and cost basis, CostBreak the cost-break name, Sku the SKU name, and
			// FixedRetail the fixed price. Other levels copy none of these.
			switch (futurePricePanel.SelectedFuturePriceLevel)
			{
				case SetToPriceLevelEnum.Margin:
					marginName = futurePricePanel.FutureSpecificMarginValue;
					costBasis = futurePricePanel.FutureMarginCostBasis;
					break;

				case SetToPriceLevelEnum.CostBreak:
					costBreakName = futurePricePanel.FutureSpecificCostBreakValue;
					break;

				case SetToPriceLevelEnum.Sku:
					skuName = futurePricePanel.FutureSpecificSkuValue;
					break;

				case SetToPriceLevelEnum.FixedRetail:
					setPrice = futurePricePanel.FutureSpecificFixedRetailValue;
					break;
			}
		}
	}
}
