/*
 * Store settings read from or written as JSON by System.Text.Json. The explicit property names
 * keep the JSON keys fixed whatever naming policy the serializer uses.
 */
using System.Text.Json.Serialization;

namespace AlveTro.Common.Models
{

  public class StoreSettings
  {
    [JsonPropertyName("StoreId")]
    public int StoreId { get; set; }

    [JsonPropertyName("StoreNumber")]
    public string StoreNumber { get; set; }

    [JsonPropertyName("VendorId")]
    public int VendorId { get; set; }

    [JsonPropertyName("RSC")]
    public string RSC { get; set; }

    [JsonPropertyName("Primary")]
    public bool Primary { get; set; }

    [JsonPropertyName("OrganizationID")]
    public int OrganizationID { get; set; }

    /// <summary>
    /// Name defaults to an empty string, while the other strings stay null when their key is
    /// absent.
    /// </summary>
    [JsonPropertyName("Name")]
    public string Name { get; set; } = string.Empty;
  }
}
