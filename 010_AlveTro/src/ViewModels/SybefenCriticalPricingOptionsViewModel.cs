/*
 * Holds the choices of the critical pricing panel and turns them into pricing strategy steps.
 * Three include flags select the cost, MAP and IMAP checks, each with its own comparison option,
 * and UseFuturePrice switches both the price column and the labels. BuildStrategySteps emits one
 * (Document, Definition) pair per included check, in cost, MAP, IMAP order.
 */
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using System.Collections.Generic;

namespace AlveTro.ViewModels;

/// <summary>
/// Bundles one comparison's enum value with its display text, SQL operator and strategy word;
/// ToString returns the display text, so a list bound without a display member shows it.
/// </summary>
public class CriticalPricingComparisonOption
{
    public CriticalPricingComparisonOption(CriticalPricingComparison value, string displayName, string sqlOperator, string strategyWord)
    {
        Value = value;
        DisplayName = displayName;
        SqlOperator = sqlOperator;
        StrategyWord = strategyWord;
    }

    public CriticalPricingComparison Value { get; }

    public string DisplayName { get; }

    public string SqlOperator { get; }

    /// <summary>Word used in the Definition text.</summary>
    public string StrategyWord { get; }

    public override string ToString() => DisplayName;
}

[POCOViewModel]
public class SybefenCriticalPricingOptionsViewModel
{
    /// <summary>
    /// These are shared static instances. The first entry, Less Than, is the default for all three
    /// comparison properties, so reordering the list changes the defaults.
    /// </summary>
    public static readonly List<CriticalPricingComparisonOption> ComparisonOptions = new()
    {
        new(CriticalPricingComparison.Below, "Less Than", "<", "LESS"),
        new(CriticalPricingComparison.Above, "Greater Than", ">", "GREATER"),
        new(CriticalPricingComparison.NotEqualTo, "Not Equal To", "<>", "NOTEQUAL"),
        new(CriticalPricingComparison.EqualTo, "Equal To", "=", "EQUAL"),
    };

    private static CriticalPricingComparisonOption DefaultComparison => ComparisonOptions[0];

    public virtual bool IncludeCost { get; set; } = true;
    public virtual bool IncludeMap { get; set; } = true;
    public virtual bool IncludeImap { get; set; } = true;

    public virtual bool UseFuturePrice { get; set; } = false;

    /// <summary>The pricing zone the rules are for.</summary>
    public virtual string Zone { get; set; } = string.Empty;
    /// <summary>The manufacturers the rules are for.</summary>
    public virtual string ManufacturerList { get; set; } = string.Empty;
    /// <summary>The rules are for the other vendors.</summary>
    public virtual bool OtherVendors { get; set; }

    public virtual CriticalPricingComparisonOption CostComparison { get; set; } = DefaultComparison;
    public virtual CriticalPricingComparisonOption MapComparison { get; set; } = DefaultComparison;
    public virtual CriticalPricingComparisonOption ImapComparison { get; set; } = DefaultComparison;

    public string PriceLabel => UseFuturePrice ? "Future Price" : "Current Price";
    public string CostLabel => PriceLabel + " vs Cost";
    public string MapLabel => PriceLabel + " vs MAP Price";
    public string ImapLabel => PriceLabel + " vs IMAP Price";

    /// <summary>
    /// DevExpress POCO calls On&lt;Property&gt;Changed after the virtual UseFuturePrice changes;
    /// the label properties are plain getters and would not refresh without these notifications.
    /// </summary>
    protected void OnUseFuturePriceChanged()
    {
        this.RaisePropertyChanged(x => x.PriceLabel);
        this.RaisePropertyChanged(x => x.CostLabel);
        this.RaisePropertyChanged(x => x.MapLabel);
        this.RaisePropertyChanged(x => x.ImapLabel);
    }

    /// <summary>
    /// False only when all three checks are off, which is also when BuildStrategySteps returns an
    /// empty list.
    /// </summary>
    public bool HasSelection => IncludeCost || IncludeMap || IncludeImap;

    // Build the steps produced by the Critical Pricing panel in pricing strategies.
    // Each step is a (Document, Definition) tuple.
    public List<(string Document, string Definition)> BuildStrategySteps()
    {
        List<(string Document, string Definition)> steps = new();
        string priceColumn = UseFuturePrice ? "FuturePrice" : "CurrentPrice";
        string prefix = UseFuturePrice ? "FP" : "CP"; // The prefix used in step names
        if (IncludeCost)
        {
            steps.Add(BuildStep(prefix, CostComparison, priceColumn, "Cost", "Cost", "MARGIN40"));
        }
        if (IncludeMap)
        {
            // For MAP and IMAP, the short name in Document differs from the column in Definition,
            // and the action level is the column itself.
            steps.Add(BuildStep(prefix, MapComparison, priceColumn, "Sybefen_MapPriceAmt", "MAP", "Sybefen_MapPriceAmt"));
        }
        if (IncludeImap)
        {
            steps.Add(BuildStep(prefix, ImapComparison, priceColumn, "Sybefen_ImapPriceAmt", "IMAP", "Sybefen_ImapPriceAmt"));
        }
        return steps;
    }

    // Builds one (Document, Definition) tuple for a single price-vs-level step.
    private static (string Document, string Definition) BuildStep(string prefix, CriticalPricingComparisonOption comparison, string priceColumn, string levelColumn, string levelShortName, string actionLevel)
    {
        // With current price, Below and the cost check, Document is "CP<Cost" and Definition is
        // "CurrentPrice~LESS~Cost|ACTIONLEVEL~MARGIN40|ACTIONVENDORTYPE~VEND|ACTIVE~TRUE": pairs
        // are split by '|', and key and value by '~'.
        string Document = prefix + comparison.SqlOperator + levelShortName;
        string Definition =
            $"{priceColumn}~{comparison.StrategyWord}~{levelColumn}|ACTIONLEVEL~{actionLevel}|ACTIONVENDORTYPE~VEND|ACTIVE~TRUE";

        return (Document, Definition);
    }
}
