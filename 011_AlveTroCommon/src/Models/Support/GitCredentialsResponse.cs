/*
 * Carries two token strings, Token and GhCliToken; neither has a default, so either is null until
 * set.
 */
namespace AlveTro.Common.Models.Support
{
    public class GitCredentialsResponse
    {
        public string Token { get; set; }
        public string GhCliToken { get; set; }
    }
}
