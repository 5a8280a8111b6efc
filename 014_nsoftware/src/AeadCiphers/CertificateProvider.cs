/*
 * Loads a certificate store from bytes, holds its certificates and optional private key, and
 * answers lookups over them. SendPacket records the password and type, then LoadStore decodes PEM
 * input for some type codes, opens a CertificateBundle, and fills Certificates and PrivateKey. If
 * the store has a key but no certificate, it adds a generated placeholder certificate.
 * FindCertificateCore and the other lookups scan Certificates by thumbprint, issuer and serial,
 * subject, or DER bytes, then build a CertificateInfo or return key material. GetHostEntries walks
 * issuer links to produce a PEM chain. CertificateEntry caches each entry's hex thumbprints.
 */
using System;
using System.Collections;

namespace AeadCiphers
{
	/* SSHCertStore */
    internal class CertificateProvider : EmptyBytes, ISshEngine, IDisposable
	{
        /// <summary>
        /// Set from the bundle key on load and replaced when FindCertificateCore selects another
        /// alias; several methods test it for null before anything else.
        /// </summary>
        protected internal KeyPair PrivateKey;
        /// <summary>
        /// The type code given to SendPacket; codes 20 and 23 change how ResolveName and HasChannel
        /// behave.
        /// </summary>
        protected internal int SourceType;
        /// <summary>
        /// Kept after loading so FindCertificateCore can select an alias and re-read that entry's
        /// key; it stays null when LoadStore returns early on empty data.
        /// </summary>
        private CertificateBundle bundle;
        /// <summary>
        /// Passed to PkcsCertificates.CreateKeyPair whenever a key pair is built; an empty value is
        /// what SetSubjectFilter stores for "*".
        /// </summary>
        protected internal string SubjectFilter = "";
        /// <summary>
        /// Holds CertificateEntry items; LoadStore appends to it and does not clear it, so repeated
        /// loads add entries.
        /// </summary>
        protected internal ScpIO.ObjectList Certificates = new ScpIO.ObjectList();
        protected internal string Alias = "";
        /// <summary>
        /// Copy of the bytes exactly as given to SendPacket, before any PEM decoding, returned by
        /// GetRawData.
        /// </summary>
        protected internal byte[] RawData = EmptyBytes.Empty;
        protected internal string Password = "";
        /// <summary>
        /// Encoded public key of a key imported as a certificate; when non-empty,
        /// FindCertificateCore builds its result from this key instead of a matched certificate.
        /// </summary>
        protected internal byte[] PublicKeyBytes = EmptyBytes.Empty;
        /// <summary>
        /// Set from the CertificateInfo produced by each successful lookup.
        /// </summary>
        protected internal byte[] ExportedKey = EmptyBytes.Empty;
        /// <summary>
        /// Key attributes from the bundle, read later for the JWK validity dates and the handle
        /// checked for source types 20 and 23.
        /// </summary>
        protected internal Hashtable Attributes = new Hashtable();

        /* Constructors and Finalizers */
		protected internal CertificateProvider() : base(new object())
		{
		}

        /// <summary>
        /// Trims the filter first, so an input of " * " also ends up as the empty string.
        /// </summary>
        public void SetSubjectFilter(string filter)
		{
			this.SubjectFilter = BufferHelper.TrimText(filter);
			if (this.SubjectFilter.Equals("*"))
			{
				this.SubjectFilter = "";
			}
		}

        public virtual byte[] GetRawData()
		{
			return RawData;
		}

        /* Load */
        public virtual void SendPacket(int type, byte[] data, string password)
		{
			// Password is stored before LoadStore runs because LoadStore reads the field rather
			// than a parameter.
			Password = password;
			SourceType = type;
			RawData = BufferHelper.Copy(data);
			LoadStore(type, data);
		}

        public virtual void Reset()
		{
		}

		/// <summary>
		/// Any EngineException raised while reading the bundle is remapped to a coded error in the
		/// catch below; other exception types pass through unchanged.
		/// </summary>
		private void LoadStore(int type, byte[] data)
		{
			// These type codes carry PEM text, so the bytes are read as a string and replaced with
			// the decoded binary before the bundle sees them.
			switch (type)
			{
				case 6:
				case 8:
				case 13:
				case 14:
				case 16:
				case 18:
				case 21:
					data = PkcsCertificates.DecodePem(BufferHelper.BytesToString(data));
					break;
			}

			// Empty or undecodable input returns without touching the bundle, certificates or key.
			if (data == null || data.Length == 0)
			{
				return;
			}

            // Holds the bundle's last error text so the catch block can choose a more specific
            // error code.
            String laugh = "";
			try
			{
				bundle = new CertificateBundle();
				bundle.Load(data, PkcsCertificates.MapStoreType(type), Password);

				// A bundle that yields no key counts as a failure even if it held certificates,
				// which sends control to the catch with the bundle's error text saved.
				if (bundle.GetKey() == null)
				{
                    laugh = bundle.GetLastError();
					throw new EngineException("Invalid certificate data");
				}

				// Each bundle entry becomes a CertificateEntry whose subject name is computed once
				// here and reused by later lookups.
				ScpIO.ObjectList entries = bundle.GetEntries();
				for (int i = 0; i < entries.Count; i++)
				{
					CertificateEntry2 bundleEntry = (CertificateEntry2)entries[i];
                    CertificateEntry entry = new CertificateEntry();
					entry.Certificate = bundleEntry.Structure;
                    entry.SubjectName = GetSubjectName(bundleEntry.Structure);
					this.Certificates.Add(entry);
				}

				if (bundle.GetKey() != null)
				{
					// The key's attributes are kept alongside the key pair.
					this.PrivateKey = PkcsCertificates.CreateKeyPair(bundle.GetKey(), SubjectFilter);
					this.Attributes = bundle.GetKey().Attributes;

					/* Import a private key as a certificate if requested */
					if (!bundle.GetKey().IsCertificate() && bundle.ImportKeyAsCertificate())
					{
						// The encoded public key is taken directly when available; otherwise it is
						// rebuilt from the PEM export below.
						PublicKeyBytes = bundle.GetKey().GetPublicKeyBytes();
						if (PublicKeyBytes.Length == 0)
						{
							// Removes the PEM header and footer lines and decodes the remaining
							// base64 text to DER.
							string str = PkcsCertificates.ExportPublicKeyPem(bundle.GetKey());
							str = str.Replace("-----BEGIN PUBLIC KEY-----\r\n", "").Replace("-----END PUBLIC KEY-----\r\n", "");
							this.PublicKeyBytes = Convert.FromBase64String(str);
						}
					}
				}
			}
			catch (EngineException ex)
			{
				// An invalid password maps to code 280 and a non-PFX input maps to ErrorNotPfx,
				// both based on the saved bundle error text.
				if (laugh.Contains(PkcsCertificates.InvalidPasswordMessage))
				{
                    throw new EngineException(280, PkcsCertificates.InvalidPasswordMessage);
				}

				if (laugh.Contains(PkcsCertificates.NotPfxMessage))
				{
                    throw new EngineException(ErrorNotPfx, PkcsCertificates.NotPfxMessage);
				}

				// An exception that already carries ErrorNotPfx is thrown again as it is instead
				// of being wrapped.
				if (ex.GetCode() == ErrorNotPfx)
				{
					throw ex;
				}

				// Any other failure becomes code 271, with the original message appended after a
				// fixed prefix.
				string message = "The certificate store could not be opened: " + EngineException.GetMessageText(ex);

                throw new EngineException(271, message);
			}

			// A store holding only a private key gets a generated certificate marked IsKeyOnly, so
			// certificate lookups still find an entry.
			if (this.Certificates.Count == 0 && this.PrivateKey != null && this.PrivateKey.GetPrivateKey() != null)
			{
                CertificateEntry keyEntry = new CertificateEntry();
				keyEntry.Certificate = CreateKeyCertificate(this.PrivateKey);
				BufferHelper.Discard(GetRawCertificate(keyEntry.Certificate));
                keyEntry.SubjectName = GetSubjectName(keyEntry.Certificate);
				keyEntry.IsKeyOnly = true;
				this.Certificates.Add(keyEntry);
			}
		}

		/// <summary>
		/// Builds a new certificate from the key pair's key, with a generated subject of the form
		/// CN=pem_key_ plus a new id.
		/// </summary>
		private static CertificateParser CreateKeyCertificate(KeyPair keyPair)
		{
			CertificateParser parser = new CertificateParser();
			KeyHandle handle = new KeyHandle();
			PkcsCertificates.LoadKey(handle, keyPair);

			try
			{
				// The signature hash is SHA1 when CryptoEngine.UseSha1Signatures() returns true,
				// otherwise SHA256; a CryptographicException is rethrown as an EngineException.
				parser.Structure = PkcsCertificates.CreateCertificate(handle, "CN=pem_key_" + BufferHelper.NewId(), 1, 0, 365, null, null, CryptoEngine.UseSha1Signatures() ? "SHA1" : "SHA256");
			}
			catch (System.Security.Cryptography.CryptographicException ex)
			{
				throw new EngineException(ex);
			}
			return parser;
		}

		public Hashtable GetProperties()
		{
			return Attributes;
		}

		public ScpIO.ObjectList GetCertificates()
		{
			return Certificates;
		}

		public virtual CertificateInfo OpenChannel(string thumbprint)
		{
			// These public lookups pass empty strings for unused text criteria because
			// FindCertificateCore calls Length and Equals on them; only certificate and thumbprint
			// are passed as null.
			return FindCertificateCore("", "", "", null, thumbprint);
		}

		public virtual CertificateInfo OpenNamedChannel(string issuer, string serialNumber)
		{
			return FindCertificateCore(issuer, serialNumber, "", null, null);
		}

		public virtual CertificateInfo OpenChannelWithData(string subject, byte[] certificate)
		{
			return FindCertificateCore("", "", subject, certificate, null);
		}

		/// <summary>
		/// Picks one entry by thumbprint, by issuer and serial, or by subject or DER bytes. It then
		/// fills a CertificateInfo from the imported public key if one exists, or else from the
		/// matched certificate. It throws code 272 when neither is available.
		/// </summary>
		protected internal virtual CertificateInfo FindCertificateCore(string issuer, string serialNumber, string subject, byte[] certificate, string thumbprint)
		{
			CertificateEntry found = null;

			if (thumbprint != null)
			{
				// The thumbprint is lowercased before the exact comparison with each entry's
				// cached hex digest below.
				thumbprint = thumbprint.ToLower(System.Globalization.CultureInfo.InvariantCulture);
			}

			CertificateInfo info;
			for (int i = 0; i < Certificates.Count; i++)
			{
				CertificateEntry entry = (CertificateEntry)Certificates[i];
				if (thumbprint != null && thumbprint.Length > 0)
				{
					string hash = "";
					// The digest is chosen by hex length: 32 characters for MD5, 40 for SHA1 and
					// 64 for SHA256; any other non-empty length throws 272 on the first entry.
					if (thumbprint.Length == 32)
					{
						hash = entry.GetMd5Thumbprint();
					}
					else if (thumbprint.Length == 40)
					{
						hash = entry.GetSha1Thumbprint();
					}
					else if (thumbprint.Length == 64)
					{
						hash = entry.GetSha256Thumbprint();
					}
					else
					{
                        throw new EngineException(272, "Unsupported thumbprint hash algorithm.");
					}
					// A non-matching entry skips the remaining criteria, so a thumbprint search
					// never falls through to subject matching.
					if (!hash.Equals(thumbprint))
					{
						continue;
					}
					found = entry;
					break;
				}
				// The issuer must match exactly, while the serial is compared case-insensitively;
				// the scan does not stop, so the last matching entry wins.
				if (issuer.Length > 0 && serialNumber.Length > 0)
				{
					string entryIssuer = GetIssuerName(entry.Certificate);
					string entrySerial = GetSerialNumber(entry.Certificate);
					if (entryIssuer.Equals(issuer) && entrySerial.ToUpper(System.Globalization.CultureInfo.InvariantCulture).Equals(serialNumber.ToUpper(System.Globalization.CultureInfo.InvariantCulture)))
					{
						found = entry;
					}
				}
				else
				{
                    string entrySubject = GetSubjectName(entry.Certificate);
					// "*" or a key-only placeholder is taken at once, ending the scan.
					if (subject.Equals("*") || entry.IsKeyOnly)
					{
						found = entry;
						break;
					}

					// An exact or normalized distinguished-name match, as judged by
					// BufferHelper.SameText, ends the scan; a substring match below is kept only
					// if nothing matched earlier and the scan goes on.
					if (BufferHelper.SameText(entrySubject, subject) || BufferHelper.SameText(PkcsCertificates.NormalizeDistinguishedName(entrySubject), PkcsCertificates.NormalizeDistinguishedName(subject)))
					{
						found = entry;
						break;
					}
					else if (found == null)
					{
						if (entrySubject.ToLower(System.Globalization.CultureInfo.InvariantCulture).IndexOf(subject.ToLower(System.Globalization.CultureInfo.InvariantCulture), StringComparison.Ordinal) > - 1 || PkcsCertificates.NormalizeDistinguishedName(entrySubject).ToLower(System.Globalization.CultureInfo.InvariantCulture).IndexOf(PkcsCertificates.NormalizeDistinguishedName(subject.ToLower(System.Globalization.CultureInfo.InvariantCulture)), StringComparison.Ordinal) > - 1)
						{
							found = entry;
						}
					}

					// A DER byte match overrides any earlier pick but does not stop the scan, so a
					// later subject match can still replace it.
					if (BufferHelper.BytesEqual(PkcsCertificates.ToDer(certificate), this.GetRawCertificate(entry.Certificate)))
					{
						found = entry;
					}
				}
			}

			info = new CertificateInfo();
			// When a key was imported as a certificate, the result describes that key. The
			// algorithm codes 1 to 4 are named here, and any entry found is not used.
			if (PublicKeyBytes != null && PublicKeyBytes.Length != 0)
			{
				info.SetEncoded(PublicKeyBytes);
				if (this.PrivateKey.GetAlgorithm() == 1)
				{
					info.SetKeyAlgorithm("RSA_RSA");
				}
				else if (this.PrivateKey.GetAlgorithm() == 2)
				{
					info.SetKeyAlgorithm("X957_DSA");
				}
				else if (this.PrivateKey.GetAlgorithm() == 3)
				{
					info.SetKeyAlgorithm("IdEcPublicKey");
				}
				else if (this.PrivateKey.GetAlgorithm() == 4)
				{
					info.SetKeyAlgorithm("EdDSA");
				}

                // These thumbprints are taken over the key blob form of the public key, not over a
                // certificate encoding.
                byte[] keyBlob = PkcsCertificates.ToKeyBlob(PublicKeyBytes);

                info.SetMd5Thumbprint(PkcsCertificates.HashHex("MD5", keyBlob)); /* MD5 thumbprint */
                info.SetSha1Thumbprint(PkcsCertificates.HashHex("SHA1", keyBlob)); /* SHA1 thumbprint */
                info.SetSha256Thumbprint(PkcsCertificates.HashHex("SHA256", keyBlob)); /* SHA256 thumbprint */

				if (PrivateKey != null)
				{
                    info.SetKeySize(PrivateKey.GetKeySize());
				}

				// The validity dates come only from JWK attributes when they are present;
				// otherwise they are left unset.
				if (ThreadWaiter.ContainsKey(Attributes, "JWK-NotBefore"))
				{
                    info.SetEffectiveDate((String)ThreadWaiter.GetValue(Attributes, "JWK-NotBefore"));
				}
				if (ThreadWaiter.ContainsKey(Attributes, "JWK-NotAfter"))
				{
					info.SetExpirationDate((String)ThreadWaiter.GetValue(Attributes, "JWK-NotAfter"));
				}
			}
			else if (found != null)
			{
                // Selecting the subject as the bundle alias reloads PrivateKey and Attributes for
                // the matched entry, so later key calls follow the last lookup.
                Alias = GetSubjectName(found.Certificate);
                if (bundle != null)
				{
                    bundle.SelectAlias(Alias);
					PrivateKey = PkcsCertificates.CreateKeyPair(bundle.GetKey(), SubjectFilter);
					Attributes = bundle.GetKey().Attributes;
				}

                byte[] encoded = this.GetRawCertificate(found.Certificate);
				info.SetEncoded(encoded);
				info.SetEffectiveDate(GetNotBeforeText(found.Certificate));
				info.SetExpirationDate(GetNotAfterText(found.Certificate));
				info.SetExtensions(GetExtensions(found.Certificate));
				info.SetIssuer(GetIssuerName(found.Certificate));
				info.SetIssuerX500(GetIssuerX500(found.Certificate));
				info.SetSubject(found.SubjectName);
				info.SetKeyAlgorithm(GetKeyAlgorithm(found.Certificate));
				info.SetKeySize(GetKeySize(found.Certificate));
				info.SetSerialNumber(GetSerialNumber(found.Certificate));
				info.SetSignatureAlgorithm(GetSignatureAlgorithm(found.Certificate));
				info.SetAlias(this.Alias);
				info.SetSubjectX500(GetSubjectX500(found.Certificate));
				info.SetMd5Thumbprint(PkcsCertificates.HashHex("MD5", encoded)); /* MD5 thumbprint */
				info.SetSha1Thumbprint(PkcsCertificates.HashHex("SHA1", encoded)); /* SHA1 thumbprint */
				info.SetSha256Thumbprint(PkcsCertificates.HashHex("SHA256", encoded)); /* SHA256 thumbprint */
				info.SetVersion(GetVersion(found.Certificate));
				info.SetSource(found.Source);
				info.SetKeyOnly(found.IsKeyOnly);
			}
			else
			{
                throw new EngineException(272, "Cannot find specified certificate.");
			}

			// ExportedKey is refreshed on each successful lookup; the thrown path leaves it
			// unchanged.
			ExportedKey = info.ExportKey();
			return info;
		}

		public virtual void RemoveForward(string name)
		{
			throw new EngineException(ErrorStoreType, "Not implemented.");
		}

		protected internal byte[] GetRawCertificate(CertificateParser certificate)
		{
			return BufferHelper.Copy(certificate.GetEncoded());
		}

		protected internal string GetNotBeforeText(CertificateParser certificate)
		{
			return PkcsCertificates.DecodeTime(certificate.Structure.TbsCertificate.Validity.NotBefore.TimeType, certificate.Structure.TbsCertificate.Validity.NotBefore.TimeValue).Format("dd-MMM-yyyy HH:mm:ss");
		}

		protected internal string GetNotAfterText(CertificateParser certificate)
		{
			return PkcsCertificates.DecodeTime(certificate.Structure.TbsCertificate.Validity.NotAfter.TimeType, certificate.Structure.TbsCertificate.Validity.NotAfter.TimeValue).Format("dd-MMM-yyyy HH:mm:ss");
		}

		/// <summary>
		/// Returns an empty list when the certificate has no extensions field.
		/// </summary>
		protected internal ScpIO.ObjectList GetExtensions(CertificateParser certificate)
		{
			if (certificate.Structure.TbsCertificate.Extensions.IsPresent)
			{
                ExtensionList extensions = new ExtensionList();
				extensions.Decode(certificate.Structure.TbsCertificate.Extensions.RawValue);
                return PkcsCertificates.ListExtensions(extensions);
			}
			return new ScpIO.ObjectList();
		}

		protected internal string GetIssuerName(CertificateParser certificate)
		{
			return PkcsCertificates.NameToString(certificate.Structure.TbsCertificate.Issuer.Name);
		}

		protected internal string GetIssuerX500(CertificateParser certificate)
		{
			return PkcsCertificates.NameToX500(certificate.Structure.TbsCertificate.Issuer.Name, true);
		}

		protected internal static string GetSerialPart(CertificateParser certificate)
		{
			return PkcsCertificates.KeyParameters(certificate.Structure.TbsCertificate.SubjectPublicKeyInfo);
		}

		protected internal string GetKeyAlgorithm(CertificateParser certificate)
		{
			return PkcsCertificates.KeyAlgorithmName(certificate.Structure.TbsCertificate.SubjectPublicKeyInfo);
		}

		protected internal int GetKeySize(CertificateParser certificate)
		{
			return PkcsCertificates.KeySize(certificate.Structure.TbsCertificate.SubjectPublicKeyInfo);
		}

		/// <summary>
		/// Converts the serial to uppercase hex and left-pads it with zeros to two characters per
		/// raw byte. For example, two raw bytes that give "8F" are padded to "008F".
		/// </summary>
		protected internal string GetSerialNumber(CertificateParser certificate)
		{
			byte[] serial = certificate.Structure.TbsCertificate.SerialNumber.RawValue;
            string hex = (new Asn1Integer(1, serial)).ToRadixString(16).ToUpper(System.Globalization.CultureInfo.InvariantCulture);
			for (int i = hex.Length; i < serial.Length * 2; i++)
			{
				hex = "0" + hex;
			}
			return hex;
		}

		protected internal string GetSignatureAlgorithm(CertificateParser certificate)
		{
			return PkcsCertificates.AlgorithmName(certificate.Structure.SignatureInfo.Algorithm.Oid);
		}

		protected internal static string GetSubjectName(CertificateParser certificate)
		{
			return PkcsCertificates.NameToString(certificate.Structure.TbsCertificate.Subject.Name);
		}

		protected internal static string GetSubjectX500(CertificateParser certificate)
		{
			return PkcsCertificates.NameToX500(certificate.Structure.TbsCertificate.Subject.Name, true);
		}

		protected internal string GetVersion(CertificateParser certificate)
		{
			// The stored version number is zero-based, so 0, 1 and 2 map to V1, V2 and V3; other
			// values give an empty string.
			switch (((CertVersion)certificate.Structure.TbsCertificate.Version.Value).Number)
			{
				case 0:
					return "V1";
				case 1:
					return "V2";
				case 2:
					return "V3";
				default:
					return "";
			}
		}

		/// <summary>
		/// The name argument is ignored; the result is the loaded private key, or null without one.
		/// </summary>
		public virtual PrivateKeyInfo FindReader(string name)
		{
			if (this.PrivateKey != null)
			{
				return this.PrivateKey.GetPrivateKey();
			}

			return null;
		}

		/// <summary>
		/// A loaded key pair takes precedence and its public key is returned regardless of subject.
		/// Otherwise the entries are matched case-sensitively, and null is returned when nothing
		/// matches.
		/// </summary>
		public virtual CertificateKeyInfo OpenSubChannel(string subject, byte[] certificate)
		{
			if (this.PrivateKey != null)
			{
				return this.PrivateKey.GetPublicKey();
			}

            CertificateEntry found = null;
			for (int i = 0; i < Certificates.Count; i++)
			{
                CertificateEntry entry = (CertificateEntry)Certificates[i];
				// "*" selects each entry in turn, so the last one wins; an exact subject match
				// always overrides, a substring match only fills an empty slot, and a DER match
				// overrides both.
				if (subject.Equals("*"))
				{
					found = entry;
				}
				else if (GetSubjectName(entry.Certificate).Equals(subject))
				{
					found = entry;
				}
				else if (found == null && GetSubjectName(entry.Certificate).IndexOf(subject, StringComparison.Ordinal) > - 1)
				{
					found = entry;
				}

				if (BufferHelper.BytesEqual(PkcsCertificates.ToDer(certificate), this.GetRawCertificate(entry.Certificate)))
				{
					found = entry;
				}
			}

			if (found == null)
			{
				return null;
			}

			return this.GetKeyOf(found.Certificate);
		}

        protected internal CertificateKeyInfo GetKeyOf(CertificateParser certificate)
		{
			if (certificate == null)
			{
				return null;
			}

            CertificateKeyInfo key = PkcsCertificates.CreatePublicKey(certificate.Structure.TbsCertificate.SubjectPublicKeyInfo);

			return key;
		}

		/// <summary>
		/// Uses the same matching as OpenSubChannel and returns the public key as PEM text. It
		/// prefers the matched certificate's key and falls back to the private key's public key.
		/// </summary>
		public virtual string SignDigest(string subject, byte[] certificate)
		{
			CertificateEntry found = null;
			for (int i = 0; i < Certificates.Count; i++)
			{
                CertificateEntry entry = (CertificateEntry)Certificates[i];
				if (subject.Equals("*"))
				{
					found = entry;
				}
				else if (GetSubjectName(entry.Certificate).Equals(subject))
				{
					found = entry;
				}
				else if (found == null && GetSubjectName(entry.Certificate).IndexOf(subject, StringComparison.Ordinal) > - 1)
				{
					found = entry;
				}

				if (BufferHelper.BytesEqual(PkcsCertificates.ToDer(certificate), this.GetRawCertificate(entry.Certificate)))
				{
					found = entry;
				}
			}

			byte[] encoded = EmptyBytes.Empty;

			CertificateKeyInfo key = null;
			if (found != null && found.Certificate != null)
			{
				key = this.GetKeyOf(found.Certificate);
			}
			else if (PrivateKey != null)
			{
				key = PrivateKey.GetPublicKey();
			}

			// With no match and no key, the empty byte array is still wrapped as a PUBLIC KEY PEM
			// and returned.
			if (key != null)
			{
				encoded = key.GetEncoded();
			}

            string pem = BufferHelper.AsText(BufferHelper.ToPem(encoded, "PUBLIC KEY"));

            return pem;
		}

		public virtual string ResolveName(string name)
		{
			// Source types 20 and 23 refuse export with code 288 before any key is read.
			if (SourceType == 20 || SourceType == 23)
			{
				throw new EngineException(288, "PKCS#11 private key cannot be exported");
			}

			try
			{
				// No key pair gives null, a key pair without a private key gives the PEM of an
				// empty encoding, and any exception is swallowed and also gives null.
				if (this.PrivateKey == null)
				{
					return null;
				}
				PrivateKeyInfo privateKey = this.PrivateKey.GetPrivateKey();
				byte[] encoded = Empty;
				if (privateKey != null)
				{
                    encoded = privateKey.GetEncoded();
				}

				string pem = BufferHelper.AsText(BufferHelper.ToPem(encoded, "PRIVATE KEY"));

				return pem;
			}
			catch (Exception)
			{
			}
			return null;
		}

		public virtual bool HasChannel(string name)
		{
			try
			{
				// For source types 20 and 23, key presence comes from a non-zero handle attribute;
				// any exception, such as a failed cast, yields false.
				if (SourceType == 20 || SourceType == 23)
				{
					return (ulong)ThreadWaiter.GetValue(Attributes, "PKCS11_PRIVATE_KEY_HANDLE") != 0;
				}
				if (PrivateKey == null)
				{
					return false;
				}
				return PrivateKey.GetPrivateKey() != null;
			}
			catch (Exception)
			{
			}
			return false;
		}

		public virtual string GetChannelName(string name)
		{
			return "";
		}

		public virtual int GetStatus()
		{
			// Returns 0 for an empty store, -1 for certificates without a key, and otherwise the
			// key's algorithm code, the same codes FindCertificateCore names.
			if (PrivateKey == null)
			{
				if (this.Certificates.Count > 0)
				{
					return -1;
				}
				return 0;
			}
			return PrivateKey.GetAlgorithm();
		}

		/// <summary>
		/// Takes the last entry whose subject equals the argument exactly, or else the first entry.
		/// It returns that certificate as PEM followed by its issuers in order; an empty store
		/// gives an empty array.
		/// </summary>
		public virtual NativeCertificate[] GetHostEntries(string subject)
		{
			ScpIO.ObjectList chain = new ScpIO.ObjectList();

            CertificateParser selected = null;
			for (int i = 0; i < Certificates.Count; i++)
			{
                CertificateEntry entry = (CertificateEntry)Certificates[i];
				if (entry.SubjectName.Equals(subject))
				{
					selected = entry.Certificate;
				}
			}

			if (selected == null && Certificates.Count > 0)
			{
				selected = ((CertificateEntry)Certificates[0]).Certificate;
			}

			if (selected != null)
			{
                chain.Add(new NativeCertificate(BufferHelper.ToPem(GetRawCertificate(selected), "CERTIFICATE")));
                AddIssuerChain(selected, chain);
			}

			return PkcsCertificates.ToCertificateArray(chain);
		}

        /// <summary>
        /// Recursion stops at a certificate whose subject equals its issuer. Otherwise the first
        /// same-named entry whose signature check succeeds is appended and followed upward.
        /// </summary>
        private void AddIssuerChain(CertificateParser certificate, ScpIO.ObjectList chain)
		{
			string subject = GetSubjectName(certificate);
			string issuer = GetIssuerName(certificate);
			if (subject.Equals(issuer))
			{
				return;
			}

			for (int i = 0; i < Certificates.Count; i++)
			{
                CertificateEntry entry = (CertificateEntry)Certificates[i];
                string entrySubject = GetSubjectName(entry.Certificate);
				if (issuer.Equals(entrySubject))
				{
					NativeCertificate issuerCertificate = new NativeCertificate(BufferHelper.ToPem(GetRawCertificate(entry.Certificate), "CERTIFICATE"));
					// A CryptographicException during verification skips this candidate, and the
					// next entry with the same subject is tried.
					try
					{
						if (PkcsCertificates.VerifySignedCertificate(certificate.Structure, issuerCertificate))
						{
							chain.Add(issuerCertificate);
							AddIssuerChain(entry.Certificate, chain);
							break;
						}
					}
					catch (System.Security.Cryptography.CryptographicException)
					{
					}
				}
			}
		}

		/// <summary>
		/// Every entry, including a key-only placeholder, is passed to the sink as PEM with its
		/// subject, issuer and hex serial, and the last argument is always false.
		/// </summary>
		public virtual void AddForward(CertificateSink sink)
		{
			for (int i = 0; i < Certificates.Count; i++)
			{
				CertificateParser certificate = ((CertificateEntry)Certificates[i]).Certificate;
				sink.AddCertificate(BufferHelper.ToPem(GetRawCertificate(certificate), "CERTIFICATE"), GetSubjectName(certificate), GetIssuerName(certificate), GetSerialNumber(certificate), false);
			}
		}

		public virtual void Connect(string name, int keyType, int flags, int validity, NativeCertificate issuer, CertificateInfo info, ScpIO.ObjectList extensions, string algorithm, int keySize, string subject, string serialNumber, string keyUsage, string password)
		{
            throw new EngineException(ErrorStoreType, "Functionality not available");
		}

		public virtual byte[] GetChannelBytes(string name)
		{
            throw new EngineException(ErrorStoreType, "Functionality not available");
		}

		public virtual void SendKeyData(byte[] data, string name, string password, int flags)
		{
            throw new EngineException(ErrorStoreType, "Functionality not available");
		}

		public virtual void ConnectWithOptions(string name, int keyType, int flags, int validity, NativeCertificate issuer, CertificateInfo info, ScpIO.ObjectList extensions, string algorithm, int keySize, string subject, string serialNumber, string keyUsage)
		{
            throw new EngineException(ErrorStoreType, "Functionality not available");
		}

		public virtual string FormatPayload(byte[] data, int offset, int length, int flags, string algorithm)
		{
            throw new EngineException(ErrorStoreType, "Functionality not available");
		}

		public virtual IntPtr GetNativeHandle()
		{
			return IntPtr.Zero;
		}

		public virtual void ReleaseNative(IntPtr handle)
		{
            throw new EngineException(ErrorStoreType, "Functionality not available");
		}
	}

	/// <summary>
	/// Stores one certificate with its subject name, its origin text and whether it is a generated
	/// placeholder for a bare key.
	/// </summary>
	internal class CertificateEntry
	{
		internal CertificateParser Certificate;
		internal string SubjectName = "";
		internal bool IsKeyOnly = false;
		internal string Source = "";
		/// <summary>
		/// The empty string means "not computed yet", so each digest is calculated at most once per
		/// entry while a certificate is set.
		/// </summary>
		internal string md5Cache = "";
		internal string sha1Cache = "";
		internal string sha256Cache = "";

        public string GetMd5Thumbprint()
		{
			// With no certificate the cache stays empty and an empty string is returned, which
			// never equals a 32, 40 or 64 character thumbprint.
			if (md5Cache.Length == 0 && Certificate != null)
			{
				md5Cache = PkcsCertificates.HashHex("MD5", Certificate.GetEncoded());
			}

			return md5Cache;
		}

		public string GetSha1Thumbprint()
		{
			if (sha1Cache.Length == 0 && Certificate != null)
			{
				sha1Cache = PkcsCertificates.HashHex("SHA1", Certificate.GetEncoded());
			}

			return sha1Cache;
		}

		public string GetSha256Thumbprint()
		{
			if (sha256Cache.Length == 0 && Certificate != null)
			{
				sha256Cache = PkcsCertificates.HashHex("SHA256", Certificate.GetEncoded());
			}

			return sha256Cache;
		}

		public CertificateEntry()
		{
		}
	}
}
