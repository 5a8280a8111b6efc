/*
 * Reads and writes a text description of a PKCS#11 token key. The first line is the Cryptoki
 * library path, followed by a PEM block labelled "SECURITY KEY" that holds a DER sequence of slot,
 * token and key attributes. Load fills the Attributes table from that sequence and builds a key
 * handle from the stored PEM text. Export writes the table back in the same field order, so the
 * two must stay in step. The table object is shared with the loaded key handle, so later changes
 * show in both.
 */
using System;

namespace AeadCiphers
{
	internal class Pkcs11Store
	{
		// Symbolic names for PKCS#11 certificate attibutes
		public const string DllPathKey = "PKCS11_DLL_PATH";
		public const string SlotIdKey = "PKCS11_SLOT_ID";
		public const string SlotDescriptionKey = "PKCS11_SLOT_DESC";
		public const string ManufacturerIdKey = "PKCS11_MANUFACTURER_ID";
		public const string HardwareVersionKey = "PKCS11_HARDWARE_VERSION";
		public const string FirmwareVersionKey = "PKCS11_FIRMWARE_VERSION";

		public const string TokenLabelKey = "PKCS11_TOKEN_LABEL";
		public const string TokenManufacturerIdKey = "PKCS11_TOKEN_MANUFACTURER_ID";
		public const string TokenModelKey = "PKCS11_TOKEN_MODEL";
		public const string SerialNumberKey = "PKCS11_SERIAL_NUMBER";
		public const string PublicKeyPemKey = "PKCS11_PUBLIC_KEY_PEM";

		public const string KeyIdKey = "PKCS11_KEY_ID";
		public const string CertSubjectKey = "PKCS11_CERT_SUBJECT";
		public const string CertNameKey = "PKCS11_CERT_NAME";
		public const string PrivateKeyHandleKey = "PKCS11_PRIVATE_KEY_HANDLE";
		public const string PublicKeyHandleKey = "PKCS11_PUBLIC_KEY_HANDLE";

		/// <summary>
		/// Set only when the stored PEM text is a certificate.
		/// </summary>
		public CertificateEntry2 Entry;
		/// <summary>
		/// Key handle built by Load, either from the certificate or from the PEM key.
		/// </summary>
		public KeyHandle LoadedCertificate;

		// InitFromEncodedValue
		public void Load(string encoded, string pin)
		{
			try
			{
				// Every line ending becomes "\n" first, so the first line break is found the same
				// way for CRLF, LF and lone CR text.
				encoded = encoded.Replace("\r\n", "\n").Replace("\r", "\n");
				int lineEnd = encoded.IndexOf("\n", StringComparison.Ordinal);

				// Without a line break there is no library path line, so the value is rejected.
				if (lineEnd < 0)
					throw new EngineException(202, "Invalid PKCS#11 certificate store: PKCS#11 Cryptoki library missed.");

				string dllPath = BufferHelper.SubstringRange(encoded, 0, lineEnd);
				// The text after the first line must hold a "SECURITY KEY" PEM block whose DER
				// sequence has at least 14 children.
				DerEncoder der = new DerEncoder(PkcsCertificates.ExtractPemBlock(BufferHelper.SubstringRange(encoded, lineEnd + 1, encoded.Length), "SECURITY KEY"));
				der.ParseChildren();

				if(der.GetChildCount() < 14)
					throw new EngineException(202, "Invalid PKCS#11 certificate store");

				ThreadWaiter.Put(Attributes, DllPathKey, dllPath);
				// Children 0 to 13 map in fixed order to the keys above, with the slot id stored
				// as an integer and most other fields as raw byte arrays.
				ThreadWaiter.Put(Attributes, SlotIdKey, der.GetChild(0).ReadInteger());
				ThreadWaiter.Put(Attributes, SlotDescriptionKey, der.GetChild(1).ReadValue());
				ThreadWaiter.Put(Attributes, ManufacturerIdKey, der.GetChild(2).ReadValue());
				ThreadWaiter.Put(Attributes, HardwareVersionKey, der.GetChild(3).ReadValue());
				ThreadWaiter.Put(Attributes, FirmwareVersionKey, der.GetChild(4).ReadValue());
				ThreadWaiter.Put(Attributes, TokenLabelKey, der.GetChild(5).ReadValue());
				ThreadWaiter.Put(Attributes, TokenManufacturerIdKey, der.GetChild(6).ReadValue());
				ThreadWaiter.Put(Attributes, TokenModelKey, der.GetChild(7).ReadValue());
				ThreadWaiter.Put(Attributes, SerialNumberKey, der.GetChild(8).ReadValue());

				// The public key PEM and the certificate name are kept as strings.
				string publicKeyPem = BufferHelper.GetString(der.GetChild(9).ReadValue());
				ThreadWaiter.Put(Attributes, PublicKeyPemKey, publicKeyPem);
				ThreadWaiter.Put(Attributes, KeyIdKey, der.GetChild(10).ReadValue());
				ThreadWaiter.Put(Attributes, CertNameKey, BufferHelper.GetString(der.GetChild(11).ReadValue()));
				// Both handles are parsed from decimal text into ulong.
				ThreadWaiter.Put(Attributes, PrivateKeyHandleKey, (ulong) BufferHelper.ParseULong(BufferHelper.GetString(der.GetChild(12).ReadValue())));
				ThreadWaiter.Put(Attributes, PublicKeyHandleKey, (ulong) BufferHelper.ParseULong(BufferHelper.GetString(der.GetChild(13).ReadValue())));

				// Child 14, the certificate subject, is optional.
				if (der.GetChildCount() > 14)
					ThreadWaiter.Put(Attributes, CertSubjectKey, der.GetChild(14).ReadValue());

				// A PEM certificate gives a CertificateEntry2 whose key handle is reused. Any
				// other PEM text is loaded as a key, and Entry stays null.
				if (publicKeyPem.StartsWith("-----BEGIN CERTIFICATE-----", StringComparison.Ordinal))
				{
					Entry = new CertificateEntry2(BufferHelper.Dearmor(BufferHelper.GetBytes(publicKeyPem), "CERTIFICATE"));
					LoadedCertificate = Entry.Certificate;
				}
				else
				{
					LoadedCertificate = new KeyHandle();
					PkcsCertificates.LoadPemKey(LoadedCertificate, publicKeyPem);
				}

				LoadedCertificate.Attributes = Attributes;
			}
			catch (System.Exception ex)
			{
				// Any failure, including the errors thrown above, is rewrapped as error 202 with
				// the inner message.
				throw new EngineException(202, "Failed to parse PKCS11 certificate: " + EngineException.MessageOf(ex));
			}
		}

		// ProduceEncodedValue
		public string Export(string pin)
		{
			// Every value is cast back to the type Load stored: int for the slot id, byte arrays,
			// strings for the PEM text and name, and ulong for the handles.
			string encodedValue = (string) ThreadWaiter.Get(Attributes, DllPathKey);

			DerEncoder der = new DerEncoder();
			der.BeginSequence();
			der.WriteInteger((int) ThreadWaiter.Get(Attributes, SlotIdKey));
			der.WriteOctetString((byte[]) ThreadWaiter.Get(Attributes, SlotDescriptionKey));
			der.WriteOctetString((byte[]) ThreadWaiter.Get(Attributes, ManufacturerIdKey));
			der.WriteOctetString((byte[]) ThreadWaiter.Get(Attributes, HardwareVersionKey));
			der.WriteOctetString((byte[]) ThreadWaiter.Get(Attributes, FirmwareVersionKey));
			der.WriteOctetString((byte[]) ThreadWaiter.Get(Attributes, TokenLabelKey));
			der.WriteOctetString((byte[]) ThreadWaiter.Get(Attributes, TokenManufacturerIdKey));
			der.WriteOctetString((byte[]) ThreadWaiter.Get(Attributes, TokenModelKey));
			der.WriteOctetString((byte[]) ThreadWaiter.Get(Attributes, SerialNumberKey));
			der.WriteOctetString(BufferHelper.GetBytes((string) ThreadWaiter.Get(Attributes, PublicKeyPemKey)));
			der.WriteOctetString((byte[]) ThreadWaiter.Get(Attributes, KeyIdKey));
			der.WriteOctetString(BufferHelper.GetBytes((string) ThreadWaiter.Get(Attributes, CertNameKey)));
			// Handles are written as decimal text, the form Load parses back, so handle 42 becomes
			// the bytes of "42".
			der.WriteOctetString(BufferHelper.GetBytes(((ulong) ThreadWaiter.Get(Attributes, PrivateKeyHandleKey)).ToString()));
			der.WriteOctetString(BufferHelper.GetBytes(((ulong) ThreadWaiter.Get(Attributes, PublicKeyHandleKey)).ToString()));
			// Export always writes 15 children, the subject included.
			der.WriteOctetString((byte[]) ThreadWaiter.Get(Attributes, CertSubjectKey));
			der.EndConstructed();

			// The output is the library path line followed by the PEM block, which Load splits at
			// the first line break.
			return encodedValue + "\n-----BEGIN SECURITY KEY-----\n" + BufferHelper.ToBase64(der.ToArray()) + "\n-----END SECURITY KEY-----";
		}

		/// <summary>
		/// Filled by Load and read by Export, and also attached to LoadedCertificate.
		/// </summary>
		public System.Collections.Hashtable Attributes = new System.Collections.Hashtable();
	} // PKCS11Attributes
}
