/*
 * Builds the choices a pricing screen offers: future price "set to" levels and margin cost bases.
 * Which choices appear depends on the fields the current column view and selection-box view show,
 * and on point-of-sale and vendor settings read from ApplicationSettingsService.
 * GetFuturePriceSetToLevelList passes these facts to FuturePriceSetToLevelPolicy for each level
 * and labels the accepted levels through DisplayTextFor, which draws most labels from the field
 * name mappings. The SetFutureSpecific methods then rewrite the label of one entry in a list the
 * caller already holds, so they change nothing unless that list contains the matching level.
 */
using System.Globalization;
using Microsoft.Extensions.Logging;
using AlveTro.Common.Enums;
using AlveTro.Common.Services;
using AlveTro.Helper.Views;
using AlveTro.ViewModels;
using AlveTro.Models;
using AlveTro.Services.ConfigurationServices;

namespace AlveTro.Services;

public class PriceLevelListService : IPriceLevelListService
{
    private readonly ApplicationSettingsService applicationSettingsService;
    private readonly ViewManagerViewModel viewManagerViewModel;
    private readonly IFieldSettingsService fieldSettingsService;

    public PriceLevelListService(
        ILogger<PriceLevelListService> logger,
        ViewManagerViewModel viewManagerViewModel,
        IFieldSettingsService fieldSettingsService,
        ApplicationSettingsService applicationSettingsService)
    {
        this.applicationSettingsService = applicationSettingsService;
        this.viewManagerViewModel = viewManagerViewModel;
        this.fieldSettingsService = fieldSettingsService;
    }

    public List<FuturePriceSetToLevel> GetFuturePriceSetToLevelList()
    {
        List<FuturePriceSetToLevel> levels = new List<FuturePriceSetToLevel>();

        // The shown fields are gathered once per call, so a view change after this point does not
        // affect the list being built.
        IReadOnlySet<MainTableFieldTypeEnum> activeViewFields = GetFieldsInActiveViews();
        // Through the null-conditional chain, a missing settings service or point-of-sale system
        // makes each flag false rather than throwing.
        bool hasVersantPointOfSale = applicationSettingsService?.PointOfSaleSystem?.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.Versant;
        bool hasPrimaryVendor = applicationSettingsService?.PrimaryVendorType == VendorTypeEnum.Primary;
        bool isObriToShop = applicationSettingsService != null
            && AlveTro.Common.Services.PriceLevelModelExtensions.UsesObriToLevels(applicationSettingsService);

        // Enumerate all SetToPriceLevelEnum values and let the policy decide which
        // ones to offer.
        foreach (SetToPriceLevelEnum levelEnum in Enum.GetValues<SetToPriceLevelEnum>())
        {
            // Levels come out in enum declaration order, so reordering SetToPriceLevelEnum
            // reorders the list offered. A second name of a level is left out, so each level is
            // listed once, under its first name.
            if (levelEnum.FirstName() != levelEnum
                || !FuturePriceSetToLevelPolicy.IsOffered(levelEnum, activeViewFields, hasVersantPointOfSale, hasPrimaryVendor, isObriToShop))
            {
                continue;
            }

            // Each offered level is created visible, with its placeholder or mapped label.
            levels.Add(FuturePriceSetToLevel.Create(DisplayTextFor(levelEnum), levelEnum, visible: true));
        }

        return levels;
    }

    public FuturePriceSetToLevel CreateFuturePriceSetToLevel(SetToPriceLevelEnum setToPriceLevel)
    {
        // No policy check is made here, so a level the list would leave out can still be built on
        // its own.
        return FuturePriceSetToLevel.Create(DisplayTextFor(setToPriceLevel), setToPriceLevel, visible: true);
    }

    /// <summary>
    /// Collects the set of MainTableFieldTypeEnum values that are currently on display
    /// through the active ColumnView (grid columns) and every SelectionBoxView tab.
    /// </summary>
    private HashSet<MainTableFieldTypeEnum> GetFieldsInActiveViews()
    {
        HashSet<MainTableFieldTypeEnum> fields = new HashSet<MainTableFieldTypeEnum>();

        // With no current column view, or one whose Columns is null, no grid fields are added.
        List<ColumnViewInfo>? columns = this.viewManagerViewModel.CurrentColumnView?.Columns;
        if (columns is not null)
        {
            foreach (ColumnViewInfo column in columns)
            {
                fields.Add(column.MainTableFieldType);
            }
        }

        // Tabs is cast to the non-generic IEnumerable and filtered with OfType, so a null
        // collection becomes an empty array and items that are not SelectionBoxTab are skipped.
        System.Collections.IEnumerable tabs = this.viewManagerViewModel.CurrentSelectionBoxView?.Tabs
            as System.Collections.IEnumerable
            ?? Array.Empty<SelectionBoxTab>();

        foreach (SelectionBoxTab tab in tabs.OfType<SelectionBoxTab>())
        {
            foreach (MainTableField mainTableField in tab.SelectionBoxTabFields)
            {
                // Tab fields marked None are left out of the set.
                if (mainTableField.MainTableFieldEnum == MainTableFieldTypeEnum.None)
                {
                    continue;
                }
                fields.Add(mainTableField.MainTableFieldEnum);
            }
        }

        return fields;
    }

    /// <summary>
    /// Builds the display text for a given SetToPriceLevelEnum value.
    /// </summary>
    private string DisplayTextFor(SetToPriceLevelEnum setToPriceLevel)
    {
        switch (setToPriceLevel)
        {
            case SetToPriceLevelEnum.NotSet:
                return "Not Set";
            case SetToPriceLevelEnum.RemoveChange:
                // The currency symbol comes from the current culture, so in en-US this reads
                // "$0.00 (Remove Change)".
                return CultureInfo.CurrentCulture.NumberFormat.CurrencySymbol + "0.00 (Remove Change)";
            case SetToPriceLevelEnum.Margin:
                // The "???" in the Margin, CostBreak and FixedRetail labels is placeholder text
                // that the SetFutureSpecific methods below overwrite with the value entered.
                return "??? Margin";
            case SetToPriceLevelEnum.CostBreak:
                return "Cost Break: ???";
            case SetToPriceLevelEnum.FixedRetail:
                return "Fixed Retail: ???";
            case SetToPriceLevelEnum.MarginSnapshot:
                return "Margin Snapshot";
            case SetToPriceLevelEnum.VersantCost:
                // VersantCost is labelled with the RegularCost field's name, and Sku with the UPC
                // field's name.
                return fieldSettingsService.NameMapping(MainTableFieldTypeEnum.RegularCost).DisplayText;
            case SetToPriceLevelEnum.Sku:
                return fieldSettingsService.NameMapping(MainTableFieldTypeEnum.UPC).DisplayText;
            default:
                // Other members take the label of the field whose name matches
                // the member's name.
                MainTableFieldTypeEnum fieldType;
                // The case-sensitive name match is used as is, and if no field has that name,
                // TryParse leaves fieldType at its default value, whose mapping then supplies the
                // label.
                Enum.TryParse(setToPriceLevel.ToString(), out fieldType);
                return fieldSettingsService.NameMapping(fieldType).DisplayText;
        }
    }

    public List<MarginCostBasisOption> GetMarginCostBasisList()
    {
        // Regular cost is always the first option and is marked as the default, whatever columns
        // are shown.
        List<MarginCostBasisOption> costBasisList = new List<MarginCostBasisOption>
        {
            MarginCostBasisOption.Create(
                MarginCostBasis.RegularCost,
                $"{fieldSettingsService.NameMapping(MainTableFieldTypeEnum.RegularCost).DisplayText} (Default)")
        };

        // A null column list means no gated option is offered by presence, leaving only the Kurman
        // kit-cost case.
        List<ColumnViewInfo>? columns = this.viewManagerViewModel.CurrentColumnView?.Columns;
        bool isKurman = applicationSettingsService?.PointOfSaleSystem?.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.Kurman;

        // Each entry pairs a cost-basis option with the grid column whose presence
        // gates it.
        (MarginCostBasis basis, MainTableFieldTypeEnum field)[] gatedOptions =
        {
            (MarginCostBasis.MAP, MainTableFieldTypeEnum.MAP),
            (MarginCostBasis.MSRP, MainTableFieldTypeEnum.MSRP),
            (MarginCostBasis.ListCost, MainTableFieldTypeEnum.ListCost),
            (MarginCostBasis.KitCost, MainTableFieldTypeEnum.KitCost),
        };

        foreach ((MarginCostBasis basis, MainTableFieldTypeEnum field) in gatedOptions)
        {
            // Options are added in the array's order, so with MSRP and KitCost columns shown the
            // list is regular cost, MSRP, kit cost.
            bool isFieldPresent = columns is not null && columns.Any(x => x.MainTableFieldType == field);
            // On a Kurman system, kit cost is offered even when no KitCost column is shown.
            bool isKitOnKurman = basis == MarginCostBasis.KitCost && isKurman;
            if (isFieldPresent || isKitOnKurman)
            {
                costBasisList.Add(MarginCostBasisOption.Create(basis, fieldSettingsService.NameMapping(field).DisplayText));
            }
        }

        return costBasisList;
    }

    // Replace the "???" placeholder text of the matching entry with the value entered.
    public void SetFutureSpecificCostBreakValue(List<FuturePriceSetToLevel> list, string futureSpecificCostBreakValue)
    {
        FuturePriceSetToLevel? item = list.FirstOrDefault(x => x.PriceLevelEnum == SetToPriceLevelEnum.CostBreak);
        if (item != null)
        {
            // The entered text is used without checks, so an empty string leaves "Cost Break: "
            // with nothing after it.
            item.DisplayText = "Cost Break: " + futureSpecificCostBreakValue;
        }
    }

    public void SetFutureSpecificFixedRetailValue(List<FuturePriceSetToLevel> list, string futureSpecificFixedRetailValue)
    {
        FuturePriceSetToLevel? item = list.FirstOrDefault(x => x.PriceLevelEnum == SetToPriceLevelEnum.FixedRetail);
        // The value must parse as a decimal under the current culture; if it does not, the entry
        // keeps its earlier label.
        if (item != null && decimal.TryParse(futureSpecificFixedRetailValue, out decimal amount))
        {
            // The c2 format adds the culture's currency symbol and two decimals, so "12.5" in
            // en-US becomes "Fixed Retail: $12.50".
            item.DisplayText = $"Fixed Retail: {amount:c2}";
        }
    }

    public void SetFutureSpecificMarginValue(List<FuturePriceSetToLevel> list, string futureSpecificMarginValue)
    {
        FuturePriceSetToLevel? item = list.FirstOrDefault(x => x.PriceLevelEnum == SetToPriceLevelEnum.Margin);
        if (item != null)
        {
            // The percent sign is appended to the raw text, so "30" becomes "Margin: 30%".
            item.DisplayText = $"Margin: {futureSpecificMarginValue}%";
        }
    }

    public void SetFutureSpecificSkuValue(List<FuturePriceSetToLevel> list, string futureSpecificSkuValue)
    {
        FuturePriceSetToLevel? item = list.FirstOrDefault(x => x.PriceLevelEnum == SetToPriceLevelEnum.Sku);
        if (item != null)
        {
            // The new label begins with the fixed word "Sku" rather than the mapped UPC name used
            // when the entry was created.
            item.DisplayText = $"Sku: {futureSpecificSkuValue}";
        }
    }
}
