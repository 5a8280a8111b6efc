using System;
using System.Collections;

namespace AeadCiphers
{
	/// <summary>
	/// Names the newer ASN.1 callers use on the DER value classes: Value/RawValue for the
	/// content, Present/IsPresent for an optional part being there, SetTag and SetEncoded(bytes).
	/// </summary>
	internal partial class DerValue
	{
		public byte[] Value
		{
			get { return content; }
			// Null becomes an empty array, and any set turns on the encoded flag that Present
			// reports.
			set { content = value ?? new byte[0]; encoded = true; }
		}

		public byte[] RawValue { get { return content; } }

		/// <summary>
		/// Present, IsPresent and SetPresent all read or write the same encoded flag.
		/// </summary>
		public bool Present { get { return encoded; } set { encoded = value; } }
		public bool IsPresent { get { return encoded; } set { encoded = value; } }
		public void SetPresent(bool value) { encoded = value; }

		public void SetTag(int tag) { expectedTag = tag; }

		public void SetConstructed(bool constructed)
		{
			// 32 (0x20) is the DER constructed bit; for example tag 16 becomes 48 when it is set
			// and goes back to 16 when cleared.
			expectedTag = constructed ? (expectedTag | 32) : (expectedTag & ~32);
		}

		/// <summary>Takes a whole DER element: its tag and content replace this value's.</summary>
		public void SetEncoded(byte[] der)
		{
			int tag, start, length;
			// A null or unreadable element throws code 446 before anything is assigned, so the old
			// tag and content stay as they were.
			if (der == null || !DerTlv.TryRead(der, 0, der.Length, out tag, out start, out length))
			{
				throw new EngineException(446, "Error decoding.");
			}
			expectedTag = tag;
			// Only the content bytes are kept; the tag and length header are not stored.
			content = DerTlv.Slice(der, start, length);
			encoded = true;
		}

		public static string GetOidName(string oid) { return LookupOidName(oid); }

		public byte[] Encode() { return GetEncoding(); }
		/// <summary>
		/// GetBytes and RawValue return the content array itself, so changes made to it show in
		/// this value.
		/// </summary>
		public byte[] GetBytes() { return content; }
	}

	internal partial class Asn1ObjectIdentifier
	{
		public string Oid { get { return oid; } set { oid = value; encoded = true; } }
		/// <summary>
		/// Setting Identifier goes through Oid, so it also marks the value present.
		/// </summary>
		public string Identifier { get { return oid; } set { Oid = value; } }
	}

	internal partial class Asn1Integer2
	{
		public int Number { get { return value; } set { this.value = value; encoded = true; } }
	}

	internal abstract partial class Asn1Constructed
	{
		public void Add(DerValue child)
		{
			AddChild(child);
			// Adding a child marks the constructed value present even if it was absent before.
			encoded = true;
		}

		public IList Items
		{
			get { return children; }
			set
			{
				// Items are copied into a new list, so later changes to the passed list are not
				// seen; null leaves an empty list and does not change the present flag.
				children = new ScpIO.ObjectList();
				if (value != null) foreach (object item in value) children.Add(item);
			}
		}
	}

	internal partial class SafeBag
	{
		public BagTypeIdentifier BagId { get { return BagTypeId; } }
		public Pkcs12AttributeSet Attributes { get { return BagAttributes; } }
	}

	internal partial class Asn1Attribute
	{
		public AttributeTypeOid Type { get { return AttributeOid; } }
		public AttributeValueSet Values { get { return AttributeValues; } }
	}

	internal partial class PbeParameters
	{
		public Asn1OctetString Salt { get { return KeyAlgorithm; } }
		public Asn1Integer2 Iterations { get { return EncryptedKeyData; } }
	}

	internal partial class CertBagInfo
	{
		public CertBagIdentifier CertId { get { return CertBagId; } }
	}

	internal partial class Pkcs7Envelope
	{
		public CertVersion Version { get { return DataContentInfo; } set { DataContentInfo = value; } }
		public ContentInfo AuthSafe { get { return EnvelopedContentInfo; } set { EnvelopedContentInfo = value; } }
		public PfxAttributes MacData { get { return OptionalEncryptedContent; } set { OptionalEncryptedContent = value; } }
	}

	internal partial class PfxAttributes
	{
		public ContentTypeOid Mac { get { return ContentTypeId; } }
		public Asn1OctetString MacSalt { get { return EncryptedBody; } }
		public Asn1Integer2 Iterations { get { return TaggedContent; } }
	}

	internal partial class ValidityPeriod
	{
		/// <summary>
		/// Null is stored as an empty string, and setting marks the value present.
		/// </summary>
		public string Time { get { return time; } set { time = value ?? ""; encoded = true; } }
		public string TimeValue { get { return time; } }

		/// <summary>23 UTCTime, 24 GeneralizedTime.</summary>
		public int TimeType { get { return expectedTag; } set { expectedTag = value; } }
	}

	internal partial class CryptoHelper
	{
		public static byte[] Encrypt(byte[] packet, string name) { return GetParameter(packet, name); }
		public static string DecryptString(byte[] packet, string name) { return GetParameterString(packet, name); }
		public static byte[] Hash(byte[] packet, string type, string value) { return AppendParameter(packet, type, value); }
		public static string ToHex(byte[] packet) { return PacketToString(packet); }
		public static byte[] FromHex(string text) { return StringToPacket(text); }
		/// <summary>
		/// The cast picks the byte overload, without which this method would call itself; only the
		/// low 8 bits pass on, so 300 becomes 44.
		/// </summary>
		public static DataEventArgs CreatePacket(int code) { return CreatePacket((byte)code); }
	}

	/// <summary>Certificate details filled in by the stores.</summary>
	internal partial class CertificateInfo
	{
		/// <summary>
		/// Every field starts non-null and each setter below turns null into empty, so the field
		/// getters never return null.
		/// </summary>
		private byte[] encodedValue = new byte[0];
		private string effectiveDate = "";
		private string expirationDate = "";
		private ScpIO.ObjectList extensions = new ScpIO.ObjectList();
		private string issuerX500 = "";
		private string subjectX500 = "";
		private string keyAlgorithm = "";
		private int keySize;
		private string md5Thumbprint = "";
		private string sha1Thumbprint = "";
		private string sha256Thumbprint = "";
		private string version = "";
		private string source = "";
		private bool keyOnly;
		private string friendlyName = "";

		/// <summary>
		/// Keeps the given array and not a copy; GetEncoded and ExportKey return that same array.
		/// </summary>
		public void SetEncoded(byte[] value) { encodedValue = value ?? new byte[0]; }
		public byte[] GetEncoded() { return encodedValue; }
		public void SetEffectiveDate(string value) { effectiveDate = value ?? ""; }
		public string GetEffectiveDate() { return effectiveDate; }
		public void SetExpirationDate(string value) { expirationDate = value ?? ""; }
		public string GetExpirationDate() { return expirationDate; }
		public void SetExtensions(ScpIO.ObjectList value) { extensions = value ?? new ScpIO.ObjectList(); }
		public ScpIO.ObjectList GetExtensions() { return extensions; }
		/// <summary>
		/// SetIssuer and SetSubject go to the name setters, not to the X500 fields, which have
		/// their own setters.
		/// </summary>
		public void SetIssuer(string value) { SetIssuerName(value ?? ""); }
		public string GetIssuer() { return GetIssuerName(); }
		public void SetIssuerX500(string value) { issuerX500 = value ?? ""; }
		public string GetIssuerX500() { return issuerX500; }
		public void SetSubject(string value) { SetSubjectName(value ?? ""); }
		public string GetSubject() { return GetSubjectName(); }
		public void SetSubjectX500(string value) { subjectX500 = value ?? ""; }
		public string GetSubjectX500() { return subjectX500; }
		public void SetKeyAlgorithm(string value) { keyAlgorithm = value ?? ""; }
		public string GetKeyAlgorithm() { return keyAlgorithm; }
		public void SetKeySize(int value) { keySize = value; }
		public int GetKeySize() { return keySize; }
		public void SetMd5Thumbprint(string value) { md5Thumbprint = value ?? ""; }
		public string GetMd5Thumbprint() { return md5Thumbprint; }
		public void SetSha1Thumbprint(string value) { sha1Thumbprint = value ?? ""; }
		public string GetSha1Thumbprint() { return sha1Thumbprint; }
		public void SetSha256Thumbprint(string value) { sha256Thumbprint = value ?? ""; }
		public string GetSha256Thumbprint() { return sha256Thumbprint; }
		public void SetVersion(string value) { version = value ?? ""; }
		/// <summary>
		/// The invariant culture keeps plain digits whatever the thread culture is, so 3 is stored
		/// as "3".
		/// </summary>
		public void SetVersion(int value) { version = value.ToString(System.Globalization.CultureInfo.InvariantCulture); }
		public string GetVersion() { return version; }
		public void SetSource(string value) { source = value ?? ""; }
		public string GetSource() { return source; }
		public void SetKeyOnly(bool value) { keyOnly = value; }
		public bool GetKeyOnly() { return keyOnly; }
		public void SetFriendlyName(string value) { friendlyName = value ?? ""; }
		public string GetFriendlyName() { return friendlyName; }

		/// <summary>The encoded certificate (or key blob) this info describes.</summary>
		public byte[] ExportKey() { return encodedValue; }

	}
}
