namespace AlveTro.DiagnosticTool.Services;

/// <summary>
/// Interface for store identity verification and caching.
/// </summary>
public interface IStoreIdentityService
{
    /// <summary>
    /// Gets the current store number if verified.
    /// </summary>
    string? StoreNumber { get; }

    /// <summary>
    /// Gets the vendor ID if verified.
    /// </summary>
    string? VendorId { get; }

    /// <summary>
    /// Gets the vendor name if verified.
    /// </summary>
    string? VendorName { get; }

    /// <summary>
    /// Gets whether the store identity has been verified.
    /// </summary>
    bool IsVerified { get; }

    /// <summary>
    /// Gets the license expiration date if licensed.
    /// </summary>
    DateTime? LicenseExpirationDate { get; }

    /// <summary>
    /// Gets the license store count if licensed.
    /// </summary>
    int LicenseStoreCount { get; }

    /// <summary>
    /// Load cached store identity from existing configuration.
    /// </summary>
    /// <returns>True if cached identity was loaded successfully.</returns>
    Task<bool> TryLoadFromExistingConfigAsync(CancellationToken ct = default);

    /// <summary>
    /// Verify store identity with the server.
    /// </summary>
    /// <param name="storeNumber">Store number to verify.</param>
    /// <param name="vendorId">Vendor ID to verify.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>True if verification succeeded.</returns>
    Task<bool> VerifyAsync(string storeNumber, string vendorId, CancellationToken ct = default);

    /// <summary>
    /// Verify using cached credentials in the background.
    /// </summary>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>True if verification succeeded.</returns>
    Task<bool> VerifyInBackgroundAsync(CancellationToken ct = default);

    /// <summary>
    /// Set store identity from a previously verified license.
    /// </summary>
    /// <param name="license">The software license detail.</param>
    /// <param name="vendorId">The vendor ID.</param>
    void SetFromLicense(AlveTro.Common.Models.DTO.SoftwareLicenseDetailModelDTO license, string vendorId);

    /// <summary>
    /// Save the current identity to the local cache.
    /// </summary>
    void SaveCache();
}
