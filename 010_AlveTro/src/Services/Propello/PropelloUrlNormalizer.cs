using System;
using System.Linq;

namespace AlveTro.Services.Propello;

/// <summary>
/// Turns what the user typed into the Propello base URL. Pure (no I/O).
///
/// Accepted forms (Propello's Retail Cloud is <c>{tenant}.epicorretailcloud.com</c>):
/// - full URL:      https://zenrolia.epicorretailcloud.com[/anything]
/// - bare host:     zenrolia.epicorretailcloud.com
/// - tenant prefix: zenrolia            (domain appended)
/// - other domains: acme.somedomain.com  (taken as typed, prefixed with https://)
/// Always returns the portal root — any deep path the admin pasted is discarded.
/// </summary>
public static class PropelloUrlNormalizer
{
    public const string DefaultDomain = "epicorretailcloud.com";

    public static Uri Normalize(string? input)
    {
        var trimmed = (input ?? string.Empty).Trim();
        if (trimmed.Length == 0)
            throw new ArgumentException("Enter the Propello URL or tenant prefix (for example: zenrolia).", nameof(input));

        string host;
        // Any text containing "://" is parsed as an absolute URL, and only its host is kept; the
        // scheme, port and path are all discarded.
        if (trimmed.Contains("://", StringComparison.Ordinal))
        {
            if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var asUri) || string.IsNullOrWhiteSpace(asUri.Host))
                throw new ArgumentException($"'{trimmed}' is not a valid URL.", nameof(input));
            host = asUri.Host;
        }
        else
        {
            // Cut any path/query the admin appended after a bare host.
            var stop = trimmed.IndexOfAny(['/', '#', '?']);
            host = stop >= 0 ? trimmed[..stop] : trimmed;
        }

        host = host.Trim().ToLowerInvariant();
        if (host.StartsWith("www.", StringComparison.Ordinal))
            host = host[4..];

        if (host.Length == 0 || host.Any(char.IsWhiteSpace))
            throw new ArgumentException($"'{trimmed}' is not a valid Propello URL.", nameof(input));

        // Only a host with no dot at all counts as a tenant prefix; anything with a dot is kept as
        // typed.
        if (!host.Contains('.'))
            host += "." + DefaultDomain;

        return new UriBuilder(Uri.UriSchemeHttps, host) { Path = "/" }.Uri;
    }

    /// <summary>Short label for the settings dialog: <c>zenrolia.epicorretailcloud.com</c> → <c>zenrolia</c>.</summary>
    public static string TenantPrefix(Uri url)
    {
        var host = url.Host;
        // A host that starts with a dot, or has none, is returned whole.
        var dot = host.IndexOf('.');
        return dot > 0 ? host[..dot] : host;
    }
}
