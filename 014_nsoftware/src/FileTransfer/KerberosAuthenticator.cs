/*
 * Wraps one Kerberos object behind a thin facade: each instance method passes its arguments
 * unchanged to the object created in the constructor and returns its result. The static methods
 * pass through to static Kerberos members, so those settings are shared by all instances rather
 * than held per object.
 */
using System;
using nsoftware.Sys.Internal.Public;

namespace FileTransfer {
  internal partial class KerberosAuthenticator {
    /// <summary>
    /// Created once per wrapper and owned by it; Close disposes it.
    /// </summary>
    private Kerberos kerberos;

    public KerberosAuthenticator() {
      kerberos = new Kerberos();
    }

    public void Close() {
      kerberos.Dispose();
    }

    public static void ConfigureCacheCredentials(bool enabled) {
      Kerberos.SetCacheCredentials(enabled);
    }

    public static bool GetCacheCredentials() {
      return Kerberos.GetCacheCredentials();
    }

    public static void ReleaseCachedCredentials() {
      Kerberos.ReleaseCachedCredentials();
    }

    public static int GetCredentialExpiration() {
      return Kerberos.GetCredentialExpiration();
    }

    public static void SetCredentialExpiration(int expiration) {
      Kerberos.SetCredentialExpiration(expiration);
    }

    public bool IsKerberos() {
      return kerberos.IsKerberos();
    }

    public void SetProtocol(string protocol) {
      kerberos.SetProtocol(protocol);
    }

    public void SetCredentials(string user, string password, string domain) {
      kerberos.SetCredentials(user, password, domain);
    }

    public void AcquireCredentials(string principal, bool inbound) {
      kerberos.AcquireCredentials(principal, inbound);
    }

    public string GetUserName() {
      return kerberos.GetUserName();
    }

    public IntPtr GetTokenHandle() {
      return kerberos.GetTokenHandle();
    }

    public void CloseTokenHandle(IntPtr handle) {
      kerberos.CloseTokenHandle(handle);
    }

    /// <summary>
    /// The output token comes back through the out parameter straight from Kerberos.Authenticate,
    /// and the returned bool is passed through unchanged.
    /// </summary>
    public bool Authenticate(string hostname, bool exchangeOnly, bool confidentiality, byte[] inToken, out byte[] outToken) {
      return kerberos.Authenticate(hostname, exchangeOnly, confidentiality, inToken, out outToken);
    }

    public byte[] SignData(byte[] msg) {
      return kerberos.Sign(msg);
    }

    /// <summary>
    /// Returns nothing, so the result of the check is reported only by whatever
    /// Kerberos.VerifySignature itself does.
    /// </summary>
    public void VerifySignature(byte[] msg, byte[] signature) {
      kerberos.VerifySignature(msg, signature);
    }

    public string GetDefaultRealm(string spn) {
      return kerberos.GetDefaultRealm(spn);
    }
  }
}
