/*
 * Defines the persisted license validation fields for System.Text.Json: timestamps for online
 * validation and application start, a sequence number, a vendor id, a cached expiry, a store
 * number, a signature and a server time offset. JsonPropertyName pins each stored key, so renaming
 * a property does not change the saved format.
 */
using System.Text.Json.Serialization;
using AlveTro.Common.JsonConverters;

namespace AlveTro.Common.Models;

/// <summary>
/// Persisted license validation state.
///
/// Each numeric and timestamp field is serialized with <see cref="EncryptedIntConverter"/>
/// or <see cref="EncryptedDateTimeConverter"/>.
/// </summary>
public class LicenseValidationState
{
    /// <summary>
    /// Defaults to DateTime.MinValue, so a fresh state reads as never validated online.
    /// </summary>
    [JsonConverter(typeof(EncryptedDateTimeConverter))]
    [JsonPropertyName("LastOnlineValidationUtc")]
    public DateTime LastOnlineValidationUtc { get; set; } = DateTime.MinValue;

    [JsonConverter(typeof(EncryptedDateTimeConverter))]
    [JsonPropertyName("LastApplicationStartUtc")]
    public DateTime LastApplicationStartUtc { get; set; } = DateTime.MinValue;

    [JsonConverter(typeof(EncryptedIntConverter))]
    [JsonPropertyName("ValidationSequenceNumber")]
    public int ValidationSequenceNumber { get; set; }

    [JsonConverter(typeof(EncryptedIntConverter))]
    [JsonPropertyName("VendorId")]
    public int VendorId { get; set; }

    [JsonConverter(typeof(EncryptedDateTimeConverter))]
    [JsonPropertyName("CachedExpirationDate")]
    public DateTime CachedExpirationDate { get; set; } = DateTime.MinValue;

    /// <summary>
    /// StoreNumber and HmacSignature have no converter, so they are written as plain strings.
    /// </summary>
    [JsonPropertyName("StoreNumber")]
    public string StoreNumber { get; set; } = string.Empty;

    [JsonPropertyName("HmacSignature")]
    public string HmacSignature { get; set; } = string.Empty;

    [JsonConverter(typeof(EncryptedIntConverter))]
    [JsonPropertyName("ServerTimeOffsetSeconds")]
    public int ServerTimeOffsetSeconds { get; set; }
}
