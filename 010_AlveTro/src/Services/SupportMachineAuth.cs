using System;
using System.Security.Cryptography;
using System.Text;

namespace AlveTro.Services;

/// <summary>
/// Machine-identity check for support-only API calls. Requests carry a salted hash of the
/// machine name.
/// </summary>
public static class SupportMachineAuth
{
  /// <summary>Request header carrying the hash.</summary>
  public const string HeaderName = "X-Machine-Hash";

  /// <summary>Whitelist salt. Must match the constant the API validates against.</summary>
  private const string Salt = "<SUPPORT_MACHINE_SALT>";

  /// <summary>SHA256(salt + UPPERCASE machine name), lowercase hex.</summary>
  public static string Hash(string machineName = null)
  {
    // The machine name is upper-cased, so machine names differing only in case produce the same
    // hash.
    var raw = Salt + (machineName ?? Environment.MachineName).ToUpperInvariant();
    // Gives 64 lowercase hex characters; the API must compare in the same form.
    return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(raw)));
  }

  /// <summary>Stamps the header on a client's default headers, replacing any earlier value.</summary>
  public static void AddTo(System.Net.Http.HttpClient client)
  {
    // Remove before Add avoids duplicate header values when the same client is stamped twice.
    client.DefaultRequestHeaders.Remove(HeaderName);
    client.DefaultRequestHeaders.Add(HeaderName, Hash());
  }
}
