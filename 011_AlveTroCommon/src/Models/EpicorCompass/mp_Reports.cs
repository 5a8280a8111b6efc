/*
 * Stores one report's settings: a date range, a selected value for each of six dimensions, a
 * GroupBy code and fifteen measures. Each measure has three bool? switches named Show,
 * CompareToForecast and IncludeLastYear, which makes 45 switches in all. Because every switch is
 * nullable, a report can leave any of them unset, and readers must decide how to treat null. The
 * class only holds these values, and no rendering or validation happens here.
 */
namespace AlveTro.Common.Models.EpicorCompass;

public partial class mp_Reports
{
    public int ReportId { get; set; }

    public string? ReportDescription { get; set; }

    /// <summary>
    /// This is int?, so a report need not point at a plan, and nothing here checks that a given id
    /// exists.
    /// </summary>
    public int? PlanId { get; set; }

    public bool? SalesShow { get; set; }

    public bool? SalesCompareToForecast { get; set; }

    public bool? SalesIncludeLastYear { get; set; }

    public bool? InitialMarkupPercentShow { get; set; }

    public bool? InitialMarkupPercentCompareToForecast { get; set; }

    public bool? InitialMarkupPercentIncludeLastYear { get; set; }

    public bool? MarkdownAmountShow { get; set; }

    public bool? MarkdownAmountCompareToForecast { get; set; }

    public bool? MarkdownAmountIncludeLastYear { get; set; }

    public bool? MarkdownPercentShow { get; set; }

    public bool? MarkdownPercentCompareToForecast { get; set; }

    public bool? MarkdownPercentIncludeLastYear { get; set; }

    public bool? GrossMarginAmountShow { get; set; }

    public bool? GrossMarginAmountCompareToForecast { get; set; }

    public bool? GrossMarginAmountIncludeLastYear { get; set; }

    public bool? GrossMarginPercentShow { get; set; }

    public bool? GrossMarginPercentCompareToForecast { get; set; }

    public bool? GrossMarginPercentIncludeLastYear { get; set; }

    public bool? NetMarginAmountShow { get; set; }

    public bool? NetMarginAmountCompareToForecast { get; set; }

    public bool? NetMarginAmountIncludeLastYear { get; set; }

    public bool? NetMarginPercentShow { get; set; }

    public bool? NetMarginPercentCompareToForecast { get; set; }

    public bool? NetMarginPercentIncludeLastYear { get; set; }

    public bool? RetailPurchasesShow { get; set; }

    public bool? RetailPurchasesCompareToForecast { get; set; }

    public bool? RetailPurchasesIncludeLastYear { get; set; }

    /// <summary>
    /// The Begining spelling is part of these property names, so any mapping or lookup by name must
    /// use it as written.
    /// </summary>
    public bool? RetailBeginingInventoryShow { get; set; }

    public bool? RetailBeginingInventoryCompareToForecast { get; set; }

    public bool? RetailBeginingInventoryIncludeLastYear { get; set; }

    public bool? RetailEndingInventoryShow { get; set; }

    public bool? RetailEndingInventoryCompareToForecast { get; set; }

    public bool? RetailEndingInventoryIncludeLastYear { get; set; }

    public bool? CostOfSalesShow { get; set; }

    public bool? CostOfSalesCompareToForecast { get; set; }

    public bool? CostOfSalesIncludeLastYear { get; set; }

    public bool? TurnsShow { get; set; }

    public bool? TurnsCompareToForecast { get; set; }

    public bool? TurnsIncludeLastYear { get; set; }

    public bool? SpoilageShow { get; set; }

    public bool? SpoilageCompareToForecast { get; set; }

    public bool? SpoilageIncludeLastYear { get; set; }

    public bool? ShrinkageShow { get; set; }

    public bool? ShrinkageCompareToForecast { get; set; }

    public bool? ShrinkageIncludeLastYear { get; set; }

    /// <summary>
    /// ReportStartDate and ReportEndDate are set independently, with no ordering check in this
    /// class.
    /// </summary>
    public AlveTro.Models.EpicorCompass.NullableDateTime ReportStartDate { get; set; }

    public AlveTro.Models.EpicorCompass.NullableDateTime ReportEndDate { get; set; }

    public string? SelectedStoreGroup { get; set; }

    public string? SelectedDepartment { get; set; }

    public string? SelectedClass { get; set; }

    public string? SelectedFineline { get; set; }

    public string? SelectedVendor { get; set; }

    public string? SelectedManufacturer { get; set; }

    /// <summary>
    /// This is a bare int?, and the values it may hold are not listed here.
    /// </summary>
    public int? GroupBy { get; set; }
}
