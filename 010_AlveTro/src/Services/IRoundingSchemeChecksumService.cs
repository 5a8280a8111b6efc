using AlveTro.Common.Models;
using System.Threading.Tasks;

namespace AlveTro.Services;

/// <summary>
/// Service for managing rounding scheme checksums in the database.
/// Handles storage, retrieval, and validation of checksum data.
/// </summary>
public interface IRoundingSchemeChecksumService
{
    /// <summary>
    /// Retrieves the checksum for a specific rounding scheme from the database.
    /// </summary>
    /// <param name="schemeName">The name of the rounding scheme.</param>
    /// <returns>The RoundingSchemeChecksum if found, null otherwise.</returns>
    Task<RoundingSchemeChecksum> GetChecksumAsync(string schemeName);

    /// <summary>
    /// Stores or updates a checksum in the database.
    /// If a checksum already exists for the scheme, it will be updated.
    /// Otherwise, a new checksum record will be created.
    /// </summary>
    /// <param name="checksum">The checksum to store.</param>
    /// <returns>True if the operation was successful.</returns>
    Task<bool> StoreChecksumAsync(RoundingSchemeChecksum checksum);

    /// <summary>
    /// Deletes a checksum from the database.
    /// </summary>
    /// <param name="schemeName">The name of the rounding scheme.</param>
    /// <returns>True if the operation was successful.</returns>
    Task<bool> DeleteChecksumAsync(string schemeName);

    /// <summary>
    /// Updates the checksum for a rounding scheme with new values.
    /// </summary>
    /// <param name="schemeName">The name of the rounding scheme.</param>
    /// <param name="checksum">The updated checksum values.</param>
    /// <returns>True if the operation was successful.</returns>
    Task<bool> UpdateChecksumAsync(string schemeName, RoundingSchemeChecksum checksum);
}
