/*
 * Immutable record pairing a SKU with a group and step number.
 */
namespace AlveTro.Common.Helper
{
    public record GroupSkuRow(string? Sku, string? Description, int GroupId, string? GroupName, int StepNumber);
}
