/*
 * Pairs a column's field name with its string header, immutably.
 */
namespace AlveTro.Services;

public sealed record PlannedExportColumn(string FieldName, string Header);
