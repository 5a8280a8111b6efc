using AlveTro.Common.Models.DTO;
namespace AlveTro.Services;

/// <summary>
/// Supplies the JWT for API calls. Call SetStartupIdentity at startup before any token is
/// requested.
/// </summary>
public interface IApiTokenManager
{
    Task<string> GetTokenAsync();
    /// <summary>
    /// Gets a new token instead of returning the cached one.
    /// </summary>
    Task<string> RefreshTokenAsync();
    bool IsAuthenticated { get; }

    /// <summary>Clears cached + persisted JWT after logout or identity change.</summary>
    void InvalidateToken();

    /// <summary>
    /// Called once at startup with the store/vendor the UI resolved from its startup data context.
    /// </summary>
    void SetStartupIdentity(string storeNumber, int vendorId);
}
