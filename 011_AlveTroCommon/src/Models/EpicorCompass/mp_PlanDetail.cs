/*
 * Holds one plan row for a PlanId and Week across six dimension strings: Store, Department, Class,
 * FineLine, Vendor and Manufacturer. It carries eight measures: sales, initial markup, markdown
 * percentage, beginning inventory, ending inventory, shrinkage, spoilage and turns. Each measure
 * has six decimal? variants named Plan, Forecast, Actual, LastYear, 2Year and 3Year, which makes
 * 48 in all. A missing figure therefore stays null instead of reading as 0. Nothing here computes
 * one measure from another, so every value is stored as given.
 */
namespace AlveTro.Common.Models.EpicorCompass;

public partial class mp_PlanDetail
{
    /// <summary>
    /// PlanDetailId and PlanId are plain ints, so both start at 0 until assigned.
    /// </summary>
    public int PlanDetailId { get; set; }

    public int PlanId { get; set; }

    public AlveTro.Models.EpicorCompass.NullableDateTime Week { get; set; }

    /// <summary>
    /// These dimension strings use null!, so they are null at runtime until assigned, despite the
    /// non-nullable declaration.
    /// </summary>
    public string Store { get; set; } = null!;

    public string Department { get; set; } = null!;

    public string Class { get; set; } = null!;

    public string FineLine { get; set; } = null!;

    public string Vendor { get; set; } = null!;

    public string Manufacturer { get; set; } = null!;

    public decimal? SalesPlan { get; set; }

    public decimal? SalesForecast { get; set; }

    public decimal? InitialMarkupPlan { get; set; }

    public decimal? InitialMarkupForecast { get; set; }

    public decimal? MarkdownPctPlan { get; set; }

    public decimal? MarkdownPctForecast { get; set; }

    public decimal? BegInventoryPlan { get; set; }

    public decimal? BegInventoryForecast { get; set; }

    public decimal? EndInventoryPlan { get; set; }

    public decimal? EndInventoryForecast { get; set; }

    public decimal? ShrinkagePlan { get; set; }

    public decimal? ShrinkageForecast { get; set; }

    public decimal? SpoilagePlan { get; set; }

    public decimal? SpoilageForecast { get; set; }

    public decimal? TurnsPlan { get; set; }

    public decimal? TurnsForecast { get; set; }

    public decimal? SalesActual { get; set; }

    public decimal? SalesLastYear { get; set; }

    public decimal? Sales2Year { get; set; }

    public decimal? InitialMarkupActual { get; set; }

    public decimal? InitialMarkupLastYear { get; set; }

    public decimal? InitialMarkup2Year { get; set; }

    public decimal? InitialMarkup3Year { get; set; }

    /// <summary>
    /// Sales3Year is declared among the InitialMarkup columns rather than beside Sales2Year, so
    /// code that relies on declaration order, such as reflection over properties, finds it there.
    /// </summary>
    public decimal? Sales3Year { get; set; }

    public decimal? MarkdownPctActual { get; set; }

    public decimal? MarkdownPctLastYear { get; set; }

    public decimal? MarkdownPct2Year { get; set; }

    public decimal? MarkdownPct3Year { get; set; }

    public decimal? BegInventoryActual { get; set; }

    public decimal? BegInventoryLastYear { get; set; }

    public decimal? BegInventory2Year { get; set; }

    public decimal? BegInventory3Year { get; set; }

    public decimal? EndInventoryActual { get; set; }

    public decimal? EndInventoryLastYear { get; set; }

    public decimal? EndInventory2Year { get; set; }

    public decimal? EndInventory3Year { get; set; }

    public decimal? ShrinkageActual { get; set; }

    public decimal? ShrinkageLastYear { get; set; }

    public decimal? Shrinkage2Year { get; set; }

    public decimal? Shrinkage3Year { get; set; }

    public decimal? SpoilageActual { get; set; }

    public decimal? SpoilageLastYear { get; set; }

    public decimal? Spoilage2Year { get; set; }

    public decimal? Spoilage3Year { get; set; }

    public decimal? TurnsActual { get; set; }

    public decimal? TurnsLastYear { get; set; }

    public decimal? Turns2Year { get; set; }

    public decimal? Turns3Year { get; set; }
}
