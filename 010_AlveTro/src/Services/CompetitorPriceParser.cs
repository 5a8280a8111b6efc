namespace AlveTro.Services;

/// <summary>
/// One good SKU row: the SKU and its competitor price slots. A slot is null when no value was
/// given for it.
/// </summary>
internal sealed record CompetitorPriceRow(string Sku, decimal?[] Comp);

/// <summary>
/// One rejected paste row: the row number, the column, the value as pasted and the reason.
/// </summary>
internal sealed record CompetitorPriceIssue(int Row, string Column, string RawValue, string Reason);
