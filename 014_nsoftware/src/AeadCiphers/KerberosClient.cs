/*
 * Forwards Kerberos operations to the Kerberos class from nsoftware.Sys.Internal.Public. Instance
 * methods all go to one object created in the constructor. The static methods call static members
 * of that class, so they are not tied to any KerberosClient instance. CloseKerberos disposes the
 * object, so instance calls belong between construction and that call.
 */
using System;
using nsoftware.Sys.Internal.Public;
namespace AeadCiphers{
	/// <summary>
	/// Kerberos client wrapper.
	/// </summary>
	internal class KerberosClient {
		/// <summary>
		/// Set only in the constructor and used by every instance method.
		/// </summary>
		private Kerberos kerberos;

		public KerberosClient() {
			kerberos = new Kerberos();
		}

		/// <summary>
		/// The field is not cleared afterwards, so later instance calls still reach the disposed
		/// object.
		/// </summary>
		public void CloseKerberos() {
			kerberos.Dispose();
		}

		/// <summary>
		/// Static, so the value goes to the Kerberos class itself rather than to this client's
		/// object.
		/// </summary>
		public static void SetCacheCredentials(bool cache) {
			nsoftware.Sys.Internal.Public.Kerberos.SetCacheCredentials(cache);
		}

		public static bool GetCacheCredentials() {
			return nsoftware.Sys.Internal.Public.Kerberos.GetCacheCredentials();
		}

		public static void ReleaseCachedCredentials() {
			nsoftware.Sys.Internal.Public.Kerberos.ReleaseCachedCredentials();
		}

		public static int GetCredentialExpiration() {
			return nsoftware.Sys.Internal.Public.Kerberos.GetCredentialExpiration();
		}

		public static void SetCredentialExpiration(int expiration) {
			nsoftware.Sys.Internal.Public.Kerberos.SetCredentialExpiration(expiration);
		}

		public bool IsKerberos() {
			return kerberos.IsKerberos();
		}

		public void SetProtocol(String protocol) {
			kerberos.SetProtocol(protocol);
		}

		public void SetCredentials(String user, String password, String domain) {
			kerberos.SetCredentials(user, password, domain);
		}

		public void AcquireCredentials(String principal, bool inbound) {
			kerberos.AcquireCredentials(principal, inbound);
		}

		public String GetUserName() {
			return kerberos.GetUserName();
		}

		public IntPtr GetTokenHandle() {
			return kerberos.GetTokenHandle();
		}

		public void CloseTokenHandle(IntPtr handle) {
			kerberos.CloseTokenHandle(handle);
		}

		/// <summary>
		/// The flags and inputToken are passed on unchanged, and both the result and outputToken
		/// come straight from the shared object.
		/// </summary>
		public bool Authenticate(String target, bool delegate_, bool mutual, byte[] inputToken, out byte[] outputToken) {
			return kerberos.Authenticate(target, delegate_, mutual, inputToken, out outputToken);
		}

		public byte[] Sign(byte[] data) {
			return kerberos.Sign(data);
		}

		public void VerifySignature(byte[] data, byte[] signature) {
			kerberos.VerifySignature(data, signature);
		}

		public String GetDefaultRealm(String host) {
			return kerberos.GetDefaultRealm(host);
		}

	}

}
