/*
 * Holds one SKU's pricing, margins, sales history and pricing-strategy rule for display and
 * editing. It is filled either for a single store by InitializeFromMainTable, or as a combined
 * "ALL" row by InitializeFromList from store-level instances that were already initialized.
 * Editing FutureMargin derives FuturePrice, and the FuturePrice setter turns marker values into a
 * visible message and raises change notifications for the dependent margin, variance and dirty
 * flag. IsDirty compares the future price against a baseline captured at initialization and
 * refreshed by UpdateOriginalValuesAfterSave. Rule names come from the pricing strategy service's
 * current step list by one-based index.
 */
using DevExpress.Mvvm.POCO;
using AlveTro.Common.Enums;
using AlveTro.Common.Models.EntitiesOld;
using AlveTro.Common.Services;
using AlveTro.Services;
using AlveTro.Services.ConfigurationServices;
using Microsoft.Extensions.Logging;
using System.ComponentModel;

namespace AlveTro.ViewModels
{
    [DevExpress.Mvvm.DataAnnotations.POCOViewModel]
    public class SkuViewModel : DevExpress.Mvvm.ViewModelBase
    {
        private readonly IFieldSettingsService fieldSettingsService;
        private readonly ApplicationSettingsService applicationSettingsService;
        private readonly IPricingStrategyService pricingStrategyService;

        private decimal currentPrice;

        /// <summary>
        /// Entered future margin as a fraction, read back only while the FutureMargin setter is
        /// running.
        /// </summary>
        private decimal futureMargin;

        private decimal futurePrice;

        /// <summary>
        /// Baseline for IsDirty; set at the end of each initializer and again after a save.
        /// </summary>
        private decimal originalFuturePrice;

        /// <summary>
        /// True only inside the FutureMargin setter, so the FutureMargin notification raised from
        /// the FuturePrice setter reports the margin as entered instead of one recomputed from the
        /// derived price.
        /// </summary>
        private bool settingFutureMargin;

        public virtual string Description { get; set; } = string.Empty;

        public virtual string FuturePriceMessage { get; set; } = string.Empty;

        public virtual List<SkuSalesUnitHistory> History { get; set; } = [];

        public virtual List<NameValue> PlanogramInfo { get; set; } = [];

        public virtual List<NameValue> PricingDetails { get; set; } = [];

        public virtual string PSRule { get; set; } = string.Empty;

        public virtual string PSRuleHistory { get; set; } = string.Empty;

        public virtual string Sku { get; set; } = string.Empty;

        /// <summary>
        /// Read by the FuturePrice setter when the -99.99 marker arrives, so it must be set before
        /// that price is assigned to affect the message.
        /// </summary>
        public string SkuLevelException { get; set; } = string.Empty;

        public virtual string StoreNumber { get; set; } = string.Empty;

        public virtual string StoreVelocity { get; set; } = string.Empty;

        public virtual string VendorName { get; set; } = string.Empty;

        public virtual string VendorNumber { get; set; } = string.Empty;

        public SkuViewModel(ILogger<SkuViewModel> logger, IGlobalFileConfigService globalFileConfigService, IFieldSettingsService fieldSettingsService, IPricingStrategyService pricingStrategyService, ApplicationSettingsService applicationSettingsService)
        {
            this.pricingStrategyService = pricingStrategyService;
            this.applicationSettingsService = applicationSettingsService;
            this.fieldSettingsService = fieldSettingsService;
        }

        /// <summary>
        /// Copies one store's row into the view model. StoreCost is set before CurrentPrice because
        /// the CurrentPrice setter computes CurrentMargin from StoreCost. History ends up with
        /// twelve monthly rows followed by a Total row, so History[0] to History[11] are always
        /// months.
        /// </summary>
        public void InitializeFromMainTable(mainTable sku)
        {
            MainTableData = sku;
            Sku = sku.SKU;
            StoreNumber = sku.StoreNumber;
            Description = sku.Description;
            VendorNumber = sku.VendorNumber;
            VendorName = sku.VendorName;
            StoreCost = (decimal)(sku.StoreCost ?? 0.0);
            CurrentPrice = sku.CurrentPrice ?? 0m;
            FuturePrice = sku.FuturePrice ?? 0m;
            // Captured after FuturePrice is assigned so IsDirty starts out false.
            originalFuturePrice = FuturePrice;
            CurrentMargin = CalculateMargin(StoreCost, CurrentPrice);
            StoreVelocity = sku.VelocityCode;
            History = new List<SkuSalesUnitHistory>();
            // monthName receives the row count before the add, so History1 is labelled with the
            // month one before the current one and History12 with the month twelve before.
            History.Add(new SkuSalesUnitHistory { MonthName = monthName(History.Count), Units = sku.History1 ?? 0 });
            History.Add(new SkuSalesUnitHistory { MonthName = monthName(History.Count), Units = sku.History2 ?? 0 });
            History.Add(new SkuSalesUnitHistory { MonthName = monthName(History.Count), Units = sku.History3 ?? 0 });
            History.Add(new SkuSalesUnitHistory { MonthName = monthName(History.Count), Units = sku.History4 ?? 0 });
            History.Add(new SkuSalesUnitHistory { MonthName = monthName(History.Count), Units = sku.History5 ?? 0 });
            History.Add(new SkuSalesUnitHistory { MonthName = monthName(History.Count), Units = sku.History6 ?? 0 });
            History.Add(new SkuSalesUnitHistory { MonthName = monthName(History.Count), Units = sku.History7 ?? 0 });
            History.Add(new SkuSalesUnitHistory { MonthName = monthName(History.Count), Units = sku.History8 ?? 0 });
            History.Add(new SkuSalesUnitHistory { MonthName = monthName(History.Count), Units = sku.History9 ?? 0 });
            History.Add(new SkuSalesUnitHistory { MonthName = monthName(History.Count), Units = sku.History10 ?? 0 });
            History.Add(new SkuSalesUnitHistory { MonthName = monthName(History.Count), Units = sku.History11 ?? 0 });
            History.Add(new SkuSalesUnitHistory { MonthName = monthName(History.Count), Units = sku.History12 ?? 0 });
            RecalculateHistory();

            // Added after RecalculateHistory so the Total row is neither counted in Last12 nor
            // given a computed share.
            History.Add(new SkuSalesUnitHistory { MonthName = "Total", Units = this.Last12, Percentage = 1 });

            // The three base price tiers take their labels from the field settings service rather
            // than fixed names.
            PricingDetails =
            [
                NameValue.NameCurrencyValue(fieldSettingsService.NameMapping("Retail").DisplayText, sku.Retail),
                NameValue.NameCurrencyValue(fieldSettingsService.NameMapping("Level1").DisplayText, sku.Level1),
                NameValue.NameCurrencyValue(fieldSettingsService.NameMapping("Level2").DisplayText, sku.Level2),
            ];
            // Zone price tiers exist only for the Sybefen vendor type.
            if (applicationSettingsService.PrimaryVendorType == VendorTypeEnum.Sybefen)
            {
                PricingDetails.Add(NameValue.NameCurrencyValue(fieldSettingsService.NameMapping("RetailZone").DisplayText, sku.RetailZone));
                PricingDetails.Add(NameValue.NameCurrencyValue(fieldSettingsService.NameMapping("Level1Zone").DisplayText, sku.Level1Zone));
                PricingDetails.Add(NameValue.NameCurrencyValue(fieldSettingsService.NameMapping("Level2Zone").DisplayText, sku.Level2Zone));
            }
            // The remaining rows use fixed labels and the row's raw text.
            PricingDetails.Add(new NameValue { Name = "Department", DisplayText = sku.Dept });
            PricingDetails.Add(new NameValue { Name = "Class", DisplayText = sku.Class });
            PricingDetails.Add(new NameValue { Name = "Fineline", DisplayText = sku.ProductGroup });
            PricingDetails.Add(new NameValue { Name = "Velocity Code", DisplayText = sku.VelocityCode });
            PricingDetails.Add(new NameValue { Name = "Pricing Strategy", DisplayText = sku.PricingStrategy });

            // For other vendor types PlanogramInfo and ShowPlanogramInfo keep whatever values they
            // already had.
            if (applicationSettingsService.PrimaryVendorType == VendorTypeEnum.Sybefen)
            {
                PlanogramInfo = new();
                ShowPlanogramInfo = true;
                PlanogramInfo.Add(new NameValue { Name = "Convenience", DisplayText = sku.Sybefen_Conv });
                PlanogramInfo.Add(new NameValue { Name = "Neighborhood", DisplayText = sku.Sybefen_Nbr });
                PlanogramInfo.Add(new NameValue { Name = "Super", DisplayText = sku.Sybefen_Sup });
                PlanogramInfo.Add(new NameValue { Name = "Ultra", DisplayText = sku.Sybefen_Ult });
            }

            PSRule = sku.PSRule ?? "";
            PSRuleHistory = sku.PSRuleHistory ?? "";
        }

        /// <summary>
        /// Builds an "ALL" row from store-level view models, each of which must already hold at
        /// least twelve History rows, as InitializeFromMainTable leaves them. A null or empty list
        /// leaves this instance unchanged.
        /// </summary>
        public void InitializeFromList(List<SkuViewModel> skuViewModels)
        {
            if (skuViewModels != null)
            {
                var first = skuViewModels.FirstOrDefault();
                if (first is not null)
                {
                    Sku = first.Sku;
                    StoreNumber = "ALL";
                    Description = first.Description;
                    VendorNumber = first.VendorNumber;
                    VendorName = first.VendorName;

                    // Cost and current price are plain averages across stores; cost goes first so
                    // the CurrentPrice setter computes the margin from the averaged cost.
                    StoreCost = skuViewModels.Average(x => x.StoreCost);
                    CurrentPrice = skuViewModels.Average(x => x.CurrentPrice);
                    // Only positive future prices count, so zeros and negative markers are left
                    // out: 10, 0 and 12 average to 11. With none positive the result is 0.
                    if (skuViewModels.Any(x => x.FuturePrice > 0))
                    {
                        FuturePrice = skuViewModels.Where(x => x.FuturePrice > 0).Average(x => x.FuturePrice);
                    }
                    else
                    {
                        FuturePrice = 0;
                    }
                    originalFuturePrice = FuturePrice;

                    PSRule = first.PSRule ?? "";
                    PSRuleHistory = first.PSRuleHistory ?? "";

                    History = new List<SkuSalesUnitHistory>();
                    // Each month sums the same index across all stores and takes its label from
                    // the first store.
                    History.Add(new SkuSalesUnitHistory { MonthName = first.History[0].MonthName, Units = skuViewModels.Sum(x => x.History[0].Units) });
                    History.Add(new SkuSalesUnitHistory { MonthName = first.History[1].MonthName, Units = skuViewModels.Sum(x => x.History[1].Units) });
                    History.Add(new SkuSalesUnitHistory { MonthName = first.History[2].MonthName, Units = skuViewModels.Sum(x => x.History[2].Units) });
                    History.Add(new SkuSalesUnitHistory { MonthName = first.History[3].MonthName, Units = skuViewModels.Sum(x => x.History[3].Units) });
                    History.Add(new SkuSalesUnitHistory { MonthName = first.History[4].MonthName, Units = skuViewModels.Sum(x => x.History[4].Units) });
                    History.Add(new SkuSalesUnitHistory { MonthName = first.History[5].MonthName, Units = skuViewModels.Sum(x => x.History[5].Units) });
                    History.Add(new SkuSalesUnitHistory { MonthName = first.History[6].MonthName, Units = skuViewModels.Sum(x => x.History[6].Units) });
                    History.Add(new SkuSalesUnitHistory { MonthName = first.History[7].MonthName, Units = skuViewModels.Sum(x => x.History[7].Units) });
                    History.Add(new SkuSalesUnitHistory { MonthName = first.History[8].MonthName, Units = skuViewModels.Sum(x => x.History[8].Units) });
                    History.Add(new SkuSalesUnitHistory { MonthName = first.History[9].MonthName, Units = skuViewModels.Sum(x => x.History[9].Units) });
                    History.Add(new SkuSalesUnitHistory { MonthName = first.History[10].MonthName, Units = skuViewModels.Sum(x => x.History[10].Units) });
                    History.Add(new SkuSalesUnitHistory { MonthName = first.History[11].MonthName, Units = skuViewModels.Sum(x => x.History[11].Units) });

                    RecalculateHistory();
                    History.Add(new SkuSalesUnitHistory { MonthName = "Total", Units = this.Last12, Percentage = decimal.One});

                    // These are the first store's own list instances, not copies, so a change to
                    // either list shows in both view models.
                    PricingDetails = first.PricingDetails;
                    if (applicationSettingsService.PrimaryVendorType == VendorTypeEnum.Sybefen)
                    {
                        ShowPlanogramInfo = first.ShowPlanogramInfo;
                        PlanogramInfo = first.PlanogramInfo;
                    }
                }
            }
        }

        /// <summary>
        /// Name of the strategy step whose one-based index is stored in PSRule, or empty when it
        /// cannot be resolved.
        /// </summary>
        public virtual string ActiveRule => GetRuleNameFromIndex(PSRule);

        public virtual decimal? CPFPVar => CalculateCPFPVar(futurePrice);

        public virtual decimal CurrentMargin { get; set; }

        public virtual decimal CurrentPrice
        {
            get => currentPrice;
            set
            {
                currentPrice = value;
                CurrentMargin = CalculateMargin(StoreCost, currentPrice);
                // CPFPVar divides by CurrentPrice, so it is raised here along with the other
                // dependents.
                RaisePropertiesChanged(nameof(CurrentPrice), nameof(FutureMargin), nameof(CPFPVar), nameof(IsDirty));
            }
        }

        /// <summary>
        /// The setter takes a percentage and derives FuturePrice as cost over one minus margin: 25
        /// becomes 0.25, and a cost of 7.50 gives 7.50 / 0.75 = 10.00. Outside the setter, the
        /// getter returns the fraction computed from StoreCost and the future price.
        /// </summary>
        public virtual decimal FutureMargin
        {
            get
            {
                if (settingFutureMargin) return Math.Round(futureMargin, 4);
                else return CalculateMargin(StoreCost, futurePrice);
            }
            set
            {
                settingFutureMargin = true;
                futureMargin = value / 100m;
                // A margin of 100% or more has no finite price, so the -99.97 marker is stored
                // instead and FuturePrice shows its message.
                if (futureMargin >= 1)
                {
                    FuturePrice = -99.97m;
                }
                else if (StoreCost != 0)
                {
                    FuturePrice = StoreCost / (1 - futureMargin);
                }
                else
                {
                    // With no cost there is nothing to mark up, so the price is cleared.
                    FuturePrice = 0;
                }
                settingFutureMargin = false;
            }
        }

        /// <summary>
        /// Three negative values act as markers that switch on FuturePriceMessage instead of being
        /// prices. Any other value hides the message, though the previous text stays in
        /// FuturePriceMessage.
        /// </summary>
        public virtual decimal FuturePrice
        {
            get => futurePrice;
            set
            {
                futurePrice = value;
                if (futurePrice == -99.99m)
                {
                    if (!string.IsNullOrEmpty(SkuLevelException))
                    {
                        FuturePriceMessage = SkuLevelException;
                    }
                    else
                    {
                        FuturePriceMessage = "Sku Not Found!";
                    }
                    ShowFuturePriceMessage = true;
                }
                else if (futurePrice == -99.98m)
                {
                    FuturePriceMessage = "Cost Break Coming Soon!";
                    ShowFuturePriceMessage = true;
                }
                else if (futurePrice == -99.97m)
                {
                    FuturePriceMessage = "Margin Must be Less than 100%";
                    ShowFuturePriceMessage = true;
                }
                else
                {
                    ShowFuturePriceMessage = false;
                }
                // Raised on every assignment, markers included, so margin, variance and dirty
                // state refresh together.
                RaisePropertiesChanged(nameof(FuturePrice), nameof(FutureMargin), nameof(CPFPVar), nameof(IsDirty));
            }
        }

        public virtual bool IsDirty
        {
            get
            {
                if (originalFuturePrice != FuturePrice)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Call after the future price has been persisted so IsDirty becomes false until the next
        /// edit.
        /// </summary>
        public void UpdateOriginalValuesAfterSave()
        {
            originalFuturePrice = FuturePrice;
            RaisePropertiesChanged(nameof(IsDirty));
        }

        public virtual decimal Last12 { get; set; }

        public mainTable MainTableData { get; set; }

        /// <summary>
        /// Also carries the markers of manual price changes the SKU detail dialog hands back (99, 999, 888).
        /// </summary>
        public virtual decimal PackCost { get; set; }

        /// <summary>
        /// PSRuleHistory is a pipe-separated list of one-based step indexes; for example "2|5|"
        /// gives the names of steps 2 and 5. Empty segments are skipped, but a segment that does
        /// not resolve still adds an empty string.
        /// </summary>
        public virtual List<string> RuleHistory
        {
            get
            {
                List<string> ruleHistory = new();
                if (!string.IsNullOrEmpty(PSRuleHistory))
                {
                    foreach (var item in PSRuleHistory.Split('|'))
                    {
                        if (!string.IsNullOrEmpty(item))
                        {
                            string rule = GetRuleNameFromIndex(item);
                            ruleHistory.Add(rule);
                        }
                    }
                }
                return ruleHistory;
            }
        }

        public virtual bool ShowFuturePriceMessage { get; set; }

        public virtual bool ShowPlanogramInfo { get; set; }

        public virtual decimal StoreCost { get; set; }

        /// <summary>
        /// Relative change from current to future price: current 10 and future 11 give 0.1. Returns
        /// null when there is no future price or the current price is zero, so no division by zero
        /// occurs.
        /// </summary>
        private decimal? CalculateCPFPVar(decimal futurePrice)
        {
            if (futurePrice == 0)
            {
                return null;
            }
            if (futurePrice == CurrentPrice)
            {
                return 0;
            }
            return CurrentPrice != 0 ? (futurePrice - CurrentPrice) / CurrentPrice : null;
        }

        /// <summary>
        /// Margin as a fraction of price, rounded to four places: cost 7.5 and price 10 give 0.25.
        /// A zero price gives 0 instead of dividing by zero.
        /// </summary>
        private decimal CalculateMargin(decimal cost, decimal price)
        {
            return price != 0 ? Math.Round((price - cost) / price, 4) : 0;
        }

        /// <summary>
        /// Turns a one-based step index string into that step's name, so "1" gives the first step.
        /// A non-number, an index with no matching step, or a missing service or step list all
        /// return an empty string; the catch absorbs the out-of-range case.
        /// </summary>
        private string GetRuleNameFromIndex(string strategyIndex)
        {
            if (!string.IsNullOrEmpty(strategyIndex) && int.TryParse(strategyIndex, out int index))
            {
                if (index >= 0)
                {
                    if (pricingStrategyService?.CurrentStrategySteps != null)
                    {
                        try
                        {
                            return pricingStrategyService.CurrentStrategySteps[index - 1].Name;
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            return string.Empty;
        }

        private string monthName(int ago) //used to generate history month names
        {
            var MonthNumber = 1 + ago; //this +1 here because we are count the current month as well
            var date = DateTime.Now.AddMonths(MonthNumber * -1);
            // The abbreviation follows the current culture's month names.
            return date.ToString("MMM");
        }

        /// <summary>
        /// Sums the twelve monthly rows into Last12 and gives each row its share of that total; 30
        /// and 70 units give 0.3 and 0.7. With a zero total the percentages keep their existing
        /// values. Must run before the Total row is added, or the total would count itself.
        /// </summary>
        private void RecalculateHistory()
        {
            Last12 = History.Sum(x => x.Units);
            foreach (SkuSalesUnitHistory historyItem in History)
            {
                if (this.Last12 != 0)
                {
                    historyItem.Percentage = historyItem.Units / Last12;
                }
            }
        }
    }
}
