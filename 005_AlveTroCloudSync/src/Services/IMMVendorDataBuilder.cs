using AlveTro.Common.Models;

namespace AlveTro.CloudSync.Services;

/// <summary>
/// Interface for building MMVendorData views from local tables.
/// </summary>
public interface IMMVendorDataBuilder
{
    /// <summary>
    /// Options and the state callback are optional; callers may pass neither.
    /// </summary>
    Task BuildMMVendorDataViewAsync(
        string localConnectionString,
        Action<string>? onStateChanged = null,
        MMVendorDataViewOptions? options = null,
        CancellationToken cancellationToken = default);
}
