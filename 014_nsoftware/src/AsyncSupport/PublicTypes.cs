using System.Collections;

namespace nsoftware.@async.RaldaRix
{
	/// <summary>
	/// A certificate or key as the async components expose it: the sync components' Certificate,
	/// with this namespace's CertStoreTypes.
	/// </summary>
	public class Certificate : nsoftware.RaldaRix.Certificate
	{
		internal Certificate(AeadCiphers.NativeCertificate certificate) : base(certificate) { }

		/// <summary>An empty certificate.</summary>
		public Certificate() { }

		/// <summary>A certificate (DER or PEM) or public key (SSH blob or text) from its encoding.</summary>
		public Certificate(byte[] encoded) : base(encoded) { }

		/// <summary>A certificate from a store: its type, name, password and subject ("*" for the first).</summary>
		public Certificate(CertStoreTypes storeType, string store, string storePassword, string subject)
			: base((nsoftware.RaldaRix.CertStoreTypes)storeType, store, storePassword, subject) { }

		public Certificate(CertStoreTypes storeType, byte[] store, string storePassword, string subject)
			: base((nsoftware.RaldaRix.CertStoreTypes)storeType, store, storePassword, subject) { }

		public new CertStoreTypes StoreType { get { return (CertStoreTypes)base.StoreType; } }
	}

	/// <summary>
	/// The firewall (proxy) an async component connects through: the sync components' Firewall,
	/// with this namespace's FirewallTypes.
	/// </summary>
	public class Firewall : nsoftware.RaldaRix.Firewall
	{
		public Firewall() { }

		internal Firewall(AeadCiphers.NativeFirewall obj) : base(obj) { }

		public new FirewallTypes FirewallType
		{
			get { return (FirewallTypes)base.FirewallType; }
			set { base.FirewallType = (nsoftware.RaldaRix.FirewallTypes)value; }
		}
	}

	/// <summary>List of certificates (the engine list holds NativeCertificate).</summary>
	public class CertificateList : nsoftware.RaldaRix.CertificateList
	{
		internal CertificateList(IList list, bool readOnly) : base(list, readOnly) { }
	}

	/// <summary>List of certificate extensions.</summary>
	public class CertExtensionList : nsoftware.RaldaRix.CertExtensionList
	{
		internal CertExtensionList(IList list, bool readOnly) : base(list, readOnly) { }
	}

	/// <summary>The entries of the last directory listing (read-only).</summary>
	public class DirEntryList : nsoftware.RaldaRix.DirEntryList
	{
		internal DirEntryList(ScpIO.ObjectList entries, bool readOnly) : base(entries, readOnly) { }
	}
}
