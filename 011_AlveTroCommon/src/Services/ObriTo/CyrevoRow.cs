namespace AlveTro.Common.Services.ObriTo;

/// <summary>
/// One SKU row in the CYREVO calc table. Surfaces the columns needed
/// to compute the four candidate prices and to drive rule application
/// downstream. Product classification columns are optional and set
/// through initializers.
/// </summary>
public sealed record CyrevoRow(
    string  Store,
    string  Sku,
    string  Dept,
    string  DeptDesc,
    char    Awareness,
    decimal CurrentPrice,
    decimal Cost,
    decimal Units,
    decimal Retail,
    decimal TvL1,
    decimal TvL15,
    decimal TvL2,
    bool    IsVendor,
    bool    HasTvRow,
    bool?   TvMatched)
{
    // Product classification: code + description pairs.
    public string? Description      { get; init; }
    /// <summary>
    /// Each code below is paired with the description on the next line; all are optional and left
    /// null unless set by an initializer.
    /// </summary>
    public string? Category         { get; init; }
    public string? CategoryDesc     { get; init; }
    public string? SubCategory      { get; init; }
    public string? SubCategoryDesc  { get; init; }
    public string? ProductGroup     { get; init; }
    public string? ProductGroupDesc { get; init; }
}
