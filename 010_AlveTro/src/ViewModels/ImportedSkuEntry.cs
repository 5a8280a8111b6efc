/*
 * Pairs an imported SKU with its store as a positional record.
 */
namespace AlveTro.ViewModels;

internal record ImportedSkuEntry(string Sku, string Store);
