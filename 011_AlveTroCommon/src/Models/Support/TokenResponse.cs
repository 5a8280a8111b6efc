/*
 * Access token payload with TokenType defaulting to Bearer, an ExpiresIn count and an absolute
 * ExpiresAt time.
 */
namespace AlveTro.Common.Models.Support;

public class TokenResponse
{
    public string AccessToken { get; set; } = string.Empty;

    public string TokenType { get; set; } = "Bearer";

    public int ExpiresIn { get; set; }

    public DateTime ExpiresAt { get; set; }
}
