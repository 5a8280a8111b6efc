/*
 * Pairs a store identifier with its SKU count and a UnicodeNumber value.
 */
namespace AlveTro.Common.Models
{
  public class StoreSkuCount
  {
    public string? Store { get; set; }

    public int SkuCount { get; set; }

    public int UnicodeNumber { get; set; }
  }
}
