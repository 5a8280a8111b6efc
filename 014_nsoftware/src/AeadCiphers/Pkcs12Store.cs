/*
 * Loads a PKCS#12 store from bytes or from a file path, putting certificates into the inherited
 * Certificates list and key bags into keys. SendPacket must run first: it decodes the outer PKCS#7
 * content, decrypts password-protected safe contents, and sorts each bag by its type. Key lookups
 * go through FindKey, which matches the localKeyId attribute text and can fall back to the first
 * key. ResolveName, FindReader and GetStatus then decrypt or decode that key only when called. The
 * field keyAlgorithmOid is shared scratch state: each key decode overwrites it and the caller
 * reads it right after. Connect writes a newly built store back to the original file or into
 * RawData.
 */
using System;
using System.Security.Cryptography;
using ScpIO;
namespace AeadCiphers
{
	internal class Pkcs12Store : CertificateProvider
	{
		/// <summary>
		/// When true, FindKey returns the first key whenever no stored LocalKeyId matches the
		/// requested id.
		/// </summary>
		public bool UseFirstKey;

		/// <summary>
		/// Algorithm OID of the most recently decoded private key, written by
		/// ExportDecryptedKeyInfo, GetStatus and FindReader.
		/// </summary>
		private string keyAlgorithmOid = "";

		/// <summary>
		/// KeyBag entries in the order their bags appear in the store; index 0 is the key GetStatus
		/// inspects and the one the UseFirstKey fallback returns.
		/// </summary>
		private ObjectList keys = new ObjectList();

		protected internal Pkcs12Store()
		{
		}

		protected internal Pkcs12Store(bool useFirstKey)
		{
			UseFirstKey = useFirstKey;
		}

		public override byte[] GetRawData()
		{
			return RawData;
		}

		public override void SendPacket(int sourceType, byte[] data, string password)
		{
			// These are stored before any parsing, so RawData keeps the caller's bytes even when
			// parsing later fails or nothing is loaded. When sourceType is 2 those bytes are a
			// file path, not store content.
			Password = password;
			RawData = BufferHelper.Copy(data);
			SourceType = sourceType;
			// Source type 2 means data holds a file path, and the file's contents are parsed
			// instead; a missing or empty file returns quietly with nothing loaded.
			if (sourceType == 2)
			{
				byte[] fileData = PkcsCertificates.ReadAllBytes(BufferHelper.BytesToString(data));
				if (fileData == null || fileData.Length == 0)
				{
					return;
				}
				data = fileData;
			}
			else if (data.Length == 0)
			{
				return;
			}
			// Input that is not binary is first turned into bytes by DecodeText before DER
			// parsing.
			if (!BufferHelper.IsBinary(data))
			{
				data = BufferHelper.DecodeText(1, data);
			}
			try
			{
				ParseStore(data);
			}
			catch (EngineException ex)
			{
				// FIPS errors pass through with their own code. Every other EngineException gets
				// one combined message, because a wrong password and a malformed store surface the
				// same way here. Exceptions of other types are not caught.
				if (ex.GetCode() == FipsError)
				{
					throw;
				}
				throw new EngineException(ex, "Cannot open certificate store: Invalid format or the specified password is not correct.");
			}
		}

		private void ParseStore(byte[] data)
		{
			// The outer structure is decoded strictly. Safe bags are read only when its content is
			// an Asn1Wrapper; otherwise the loop below sees no bags and nothing is added.
			Pkcs7Envelope envelope = new Pkcs7Envelope();
			envelope.DecodeExact(data);
			SafeBagCollection bags = new SafeBagCollection();
			if (envelope.EnvelopedContentInfo.Content.Inner is Asn1Wrapper)
			{
				DerReader reader = new DerReader(((Asn1Wrapper)envelope.EnvelopedContentInfo.Content.Inner).content);
				bags.Read(reader);
			}
			for (int i = 0; i < bags.Bags.Count; i++)
			{
				SafeBag2 bag = bags.Bags[i];
				// Plain data bags are parsed directly, and encrypted-data bags are decrypted with
				// the store password first. A bag with neither is skipped.
				if (bag.Data != null)
				{
					ParseSafeContents(bag.Data);
				}
				else if (bag.EncryptedData != null)
				{
					EncryptedBag2 encryptedBag = bag.EncryptedData;
					byte[] decrypted = DecryptWithPassword(encryptedBag.ContentInfo.EncryptedContent.GetBytes(), encryptedBag.ContentInfo.EncryptionAlgorithm);
					ParseSafeContents(decrypted);
				}
			}
		}

		private void ParseSafeContents(byte[] data)
		{
			// Each child is a SafeBag. Certificate bags of the X.509 certificate type become
			// CertificateEntry items, the two key bag types become KeyBag items, and any other bag
			// type is ignored.
			Asn1Sequence sequence = new Asn1Sequence();
			sequence.DecodeExact(data);
			for (int i = 0; i < sequence.GetChildCount(); i++)
			{
				SafeBag bag = (SafeBag)sequence.GetChild(i);
				if (bag.BagValue.Inner is CertBagInfo)
				{
					CertBagInfo certBag = (CertBagInfo)bag.BagValue.Inner;
					if (certBag.CertBagId.Identifier.Equals("1.2.840.113549.1.9.22.1"))
					{
						CertificateParser certificate = new CertificateParser();
						certificate.DecodeExact(((CertificateBag)certBag.CertValue.Inner).content);
						CertificateEntry entry = new CertificateEntry();
						// SubjectName receives the localKeyId attribute (9.21) and Source receives
						// the friendlyName (9.20). AddForward later passes SubjectName to
						// HasChannel to pair a certificate with its key.
						entry.SubjectName = GetAttribute(bag.BagAttributes.children, "1.2.840.113549.1.9.21");
						entry.Source = GetAttribute(bag.BagAttributes.children, "1.2.840.113549.1.9.20");
						entry.Certificate = certificate;
						Certificates.Add(entry);
					}
				}
				else if (bag.BagValue.Inner is EncryptedBundle)
				{
					// An EncryptedBundle goes into PlainKey, and every reader sends it through
					// DecryptKey before use.
					KeyBag encryptedKey = new KeyBag();
					encryptedKey.LocalKeyId = GetAttribute(bag.BagAttributes.children, "1.2.840.113549.1.9.21");
					encryptedKey.FriendlyName = GetAttribute(bag.BagAttributes.children, "1.2.840.113549.1.9.20");
					encryptedKey.PlainKey = (EncryptedBundle)bag.BagValue.Inner;
					keys.Add(encryptedKey);
				}
				else if (bag.BagValue.Inner is KeyBag2)
				{
					// A KeyBag2 goes into ShroudedKey and is read later as an already decoded
					// private key structure, with no decryption.
					KeyBag plainKey = new KeyBag();
					plainKey.LocalKeyId = GetAttribute(bag.BagAttributes.children, "1.2.840.113549.1.9.21");
					plainKey.FriendlyName = GetAttribute(bag.BagAttributes.children, "1.2.840.113549.1.9.20");
					plainKey.ShroudedKey = (KeyBag2)bag.BagValue.Inner;
					keys.Add(plainKey);
				}
			}
		}

		private string GetAttribute(ObjectList attributes, string oid)
		{
			// Returns the value of the first attribute with the given OID whose first value also
			// has the expected tag. An attribute with a matching OID but another tag is passed
			// over and the search goes on; "" comes back when nothing qualifies.
			for (int i = 0; i < attributes.Count; i++)
			{
				Asn1Attribute attribute = (Asn1Attribute)attributes[i];
				if (attribute.AttributeOid.Identifier.Equals(oid))
				{
					DerValue value = attribute.AttributeValues.GetChild(0);
					byte[] content = value.content;
					// A localKeyId held as an OCTET STRING (tag 4) is read as a 32-bit integer and
					// returned in decimal, so it becomes a text id that FindKey can compare.
					if (oid.Equals("1.2.840.113549.1.9.21") && value.expectedTag == 4)
					{
						return BufferHelper.ToInt32(content, 0, content.Length).ToString();
					}
					// A friendlyName held as a BMPString (tag 30) is decoded as UTF-16 big-endian,
					// and trailing NUL characters are removed; for example "key\0" becomes "key".
					if (oid.Equals("1.2.840.113549.1.9.20") && value.expectedTag == 30)
					{
						string text = BufferHelper.DecodeString(content, "UTF-16BE");
						while (text.Length > 0 && text[text.Length - 1] == '\0')
						{
							text = BufferHelper.Substring(text, 0, text.Length - 1);
						}
						return text;
					}
				}
			}
			return "";
		}

		public override string SignDigest(string subject, byte[] certificateData)
		{
			// The loop never stops early, so the last matching entry wins. "*" matches every
			// entry, a subject matches when its normalized form is a substring of the
			// certificate's normalized subject, and an exact byte match on certificateData also
			// selects the entry. With "*" and three certificates, the third one's serial part is
			// returned; with no match the result is "".
			CertificateEntry match = null;
			for (int i = 0; i < Certificates.Count; i++)
			{
				CertificateEntry entry = (CertificateEntry)Certificates[i];
				if (subject.Equals("*"))
				{
					match = entry;
				}
				else if (PkcsCertificates.NormalizeDistinguishedName(CertificateProvider.GetSubjectName(entry.Certificate)).IndexOf(PkcsCertificates.NormalizeDistinguishedName(subject), StringComparison.Ordinal) > -1)
				{
					match = entry;
				}
				if (BufferHelper.BytesEqual(certificateData, GetRawCertificate(entry.Certificate)))
				{
					match = entry;
				}
			}
			if (match == null)
			{
				return "";
			}
			return CertificateProvider.GetSerialPart(match.Certificate);
		}

		private byte[] DecryptWithPassword(byte[] data, SignatureInfo algorithm)
		{
			// Tries the current password first, and with a non-empty password any failure is
			// rethrown unchanged. With an empty password ("" or "\0"), a failed or non-DER result
			// leads to one retry using the other of those two forms, so stores written with either
			// empty-password form can be opened.
			byte[] result = null;
			Exception firstError = null;
			try
			{
				result = Decrypt(data, algorithm);
			}
			catch (Exception ex)
			{
				firstError = ex;
				if (!Password.Equals("") && !Password.Equals("\0"))
				{
					throw;
				}
			}
			if ((Password.Equals("") || Password.Equals("\0")) && (result == null || !DerEncoder.IsValidDer(result)))
			{
				string savedPassword = Password;
				try
				{
					// Example: Password "" whose first attempt throws or gives invalid DER is
					// switched to "\0" for the retry. The retry's output replaces result only when
					// it is valid DER, and the finally block always restores the caller's value.
					Password = (Password.Equals("") ? "\0" : "");
					byte[] retry = Decrypt(data, algorithm);
					if (DerEncoder.IsValidDer(retry))
					{
						result = retry;
					}
				}
				catch (Exception retryError)
				{
					// If the retry throws, the first attempt's error is the one reported, wrapped
					// in EngineException when it is not one already.
					if (firstError == null)
					{
						firstError = retryError;
					}
					if (firstError is EngineException)
					{
						throw (EngineException)firstError;
					}
					throw new EngineException(firstError);
				}
				finally
				{
					Password = savedPassword;
				}
			}
			// This can still be null or non-DER bytes when the retry neither threw nor produced
			// valid DER.
			return result;
		}

		private byte[] Decrypt(byte[] data, SignatureInfo algorithm)
		{
			// Two families are handled here. PBES2 (1.2.840.113549.1.5.13) carries its own salt,
			// iteration count, PRF and cipher; the PKCS#12 PBE schemes run from
			// 1.2.840.113549.1.12.1.1 to .6.
			string oid = algorithm.AlgorithmOid;
			if (oid.Equals("1.2.840.113549.1.5.13"))
			{
				Pbes2Parameters pbes2 = (Pbes2Parameters)algorithm.Parameters;
				byte[] salt = pbes2.KeyDerivation.Salt;
				int iterations = pbes2.KeyDerivation.IterationCount;
				string hashName = pbes2.KeyDerivation.Prf.AlgorithmOid;
				string cipherName = pbes2.EncryptionScheme.AlgorithmOid;
				// The cipher parameters are a DER OCTET STRING holding the IV.
				DerEncoder ivReader = new DerEncoder(pbes2.EncryptionScheme.ParameterBytes);
				byte[] iv = ivReader.GetOctets();
				// HMAC-SHA256 is the only PBES2 PRF accepted; any other PRF fails with code 271
				// before any decryption takes place.
				if (hashName.Equals("1.2.840.113549.2.9"))
				{
					hashName = "hmacsha256";
				}
				else
				{
					throw new EngineException(271, "Cannot open certificate store: The specified hash algorithm is not supported for PBES2, oid=" + hashName);
				}
				// Three cipher OIDs are mapped to names the helper accepts, and any other cipher
				// is rejected with code 271.
				if (cipherName.Equals("2.16.840.1.101.3.4.1.42"))
				{
					cipherName = "AES-256-CBC";
				}
				else if (cipherName.Equals("2.16.840.1.101.3.4.1.2"))
				{
					cipherName = "AES-128-CBC";
				}
				else if (cipherName.Equals("1.2.840.113549.3.7"))
				{
					cipherName = "DES-EDE3-CBC";
				}
				else
				{
					throw new EngineException(271, "Cannot open certificate store: The specified encryption algorithm is not supported for PBES2, oid=" + cipherName);
				}
				// The helper's output is returned directly as the decrypted content. Errors from
				// it propagate without the wrapping that the PBES1 branch below applies.
				return PkcsCertificates.EncryptPrivateKeyCore(data, Password, cipherName, salt, false, hashName, iterations, iv);
			}
			// PBES1 schemes are refused in FIPS mode with FipsError, a code that both SendPacket
			// and the catch below let through unchanged.
			if (EmptyBytes.FipsMode)
			{
				throw new EngineException(FipsError, "PBES1 algorithm " + oid + " is not supported in FIPS mode.");
			}
			// Key length in bits for each scheme. An OID outside the six listed keeps 0, and the
			// cipher choice below then returns an empty array.
			int keyBits = 0;
			if (oid.Equals("1.2.840.113549.1.12.1.1"))
			{
				keyBits = 128;
			}
			else if (oid.Equals("1.2.840.113549.1.12.1.2"))
			{
				keyBits = 40;
			}
			else if (oid.Equals("1.2.840.113549.1.12.1.3"))
			{
				keyBits = 192;
			}
			else if (oid.Equals("1.2.840.113549.1.12.1.4"))
			{
				keyBits = 128;
			}
			else if (oid.Equals("1.2.840.113549.1.12.1.5"))
			{
				keyBits = 128;
			}
			else if (oid.Equals("1.2.840.113549.1.12.1.6"))
			{
				keyBits = 40;
			}
			// PKCS#12 key derivation with SHA-1 turns Password and salt into the key and an 8-byte
			// IV. For example, scheme .3 gives keyBits 192, so a 24-byte key is derived and used
			// with tripledes.
			PbeParameters2 pbeParameters = (PbeParameters2)algorithm.Parameters;
			Pkcs12KeyDerivation derivation = new Pkcs12KeyDerivation();
			derivation.SetSalt(pbeParameters.Salt);
			derivation.SetHash("SHA1");
			derivation.SetPassword(Password);
			try
			{
				byte[] key = derivation.DeriveKey(pbeParameters.Iterations, keyBits / 8);
				byte[] iv = derivation.DeriveIv(pbeParameters.Iterations, 8);
				CryptoEngine engine = new CryptoEngine();
				string cipherName = "";
				if (oid.Equals("1.2.840.113549.1.12.1.1") || oid.Equals("1.2.840.113549.1.12.1.2"))
				{
					cipherName = "rc4";
				}
				else if (oid.Equals("1.2.840.113549.1.12.1.3") || oid.Equals("1.2.840.113549.1.12.1.4"))
				{
					cipherName = "tripledes";
				}
				else
				{
					// For an unknown scheme an empty array is returned, which DecryptWithPassword
					// treats as a non-DER result.
					if (!oid.Equals("1.2.840.113549.1.12.1.5") && !oid.Equals("1.2.840.113549.1.12.1.6"))
					{
						return EmptyBytes.Empty;
					}
					cipherName = "rc2";
				}
				// All three ciphers are set up with CBC mode and PKCS7 padding.
				engine.Init(cipherName, key, iv, true, CipherMode.CBC, PaddingMode.PKCS7);
				return engine.Process(data, 0, data.Length, true);
			}
			catch (Exception ex)
			{
				// Any failure here other than a FIPS error is reported as code 271 with a
				// wrong-password message.
				EngineException engineError = ex as EngineException;
				if (engineError != null && engineError.GetCode() == FipsError)
				{
					throw;
				}
				throw new EngineException(ex, 271, "Cannot open certificate store: The specified password is not correct.");
			}
		}

		public override void RemoveForward(string name)
		{
			throw new EngineException(UnsupportedError, "Not implemented.");
		}

		private KeyBag FindKey(string localKeyId)
		{
			// An exact LocalKeyId match always wins. Only when none matches does UseFirstKey
			// return keys[0]; otherwise the result is null. Example: with ids "1" and "2" stored,
			// a request for "3" gives null, or the "1" key when UseFirstKey is set.
			for (int i = 0; i < keys.Count; i++)
			{
				KeyBag key = (KeyBag)keys[i];
				if (key.LocalKeyId.Equals(localKeyId))
				{
					return key;
				}
			}
			if (UseFirstKey && keys.Count > 0)
			{
				return (KeyBag)keys[0];
			}
			return null;
		}

		public override string ResolveName(string localKeyId)
		{
			// A missing key and any failure while decoding are both reported as code 289 with the
			// same message.
			KeyBag key = FindKey(localKeyId);
			if (key == null)
			{
				throw new EngineException(289, "Unable to parse private key");
			}
			try
			{
				// PlainKey is decrypted first, while ShroudedKey's encoding is used as already
				// plain. The export call also sets keyAlgorithmOid, which the check below reads,
				// so the call has to come first.
				byte[] keyInfo = key.PlainKey != null ? ExportPrivateKeyInfo(key.PlainKey.GetEncoding()) : ExportDecryptedKeyInfo(key.ShroudedKey.GetEncoding());
				// RSA, DSA, EC, Ed25519 and Ed448 keys come back as PEM text with the "PRIVATE
				// KEY" label. Any other algorithm returns "" rather than throwing.
				if (keyAlgorithmOid.Equals("1.2.840.113549.1.1.1") || keyAlgorithmOid.Equals("1.2.840.10040.4.1") || keyAlgorithmOid.Equals("1.2.840.10045.2.1") || keyAlgorithmOid.Equals("1.3.101.112") || keyAlgorithmOid.Equals("1.3.101.113"))
				{
					return BufferHelper.ToText(BufferHelper.EncodePem(keyInfo, "PRIVATE KEY"));
				}
				return "";
			}
			catch (Exception)
			{
				throw new EngineException(289, "Unable to parse private key");
			}
		}

		private byte[] ExportPrivateKeyInfo(byte[] encryptedKey)
		{
			byte[] decrypted = null;
			// A null input skips decryption and is passed on as null.
			if (encryptedKey != null)
			{
				decrypted = DecryptKey(encryptedKey);
			}
			return ExportDecryptedKeyInfo(decrypted);
		}

		private byte[] ExportDecryptedKeyInfo(byte[] decrypted)
		{
			// Decodes a PKCS#8 structure and records its algorithm OID in keyAlgorithmOid. It then
			// encodes a fresh structure that takes only the fields set below from the input, and
			// returns null for algorithms it does not handle.
			PrivateKeyInfo2 keyInfo = new PrivateKeyInfo2();
			keyInfo.DecodeExact(decrypted);
			keyAlgorithmOid = keyInfo.AlgorithmId.Algorithm.Identifier;
			if (keyAlgorithmOid.Equals("1.2.840.113549.1.1.1"))
			{
				// For RSA only the OID string is copied into the new algorithm identifier, not the
				// input's parameters.
				byte[] rsaKey = BufferHelper.Copy(keyInfo.PrivateKey.content);
				keyInfo = new PrivateKeyInfo2();
				keyInfo.Version.Number = 0;
				keyInfo.AlgorithmId.Algorithm.Identifier = keyAlgorithmOid;
				keyInfo.PrivateKey.content = rsaKey;
				return BufferHelper.Copy(keyInfo.GetEncoding());
			}
			if (keyAlgorithmOid.Equals("1.2.840.10040.4.1"))
			{
				byte[] dsaKey = BufferHelper.Copy(keyInfo.PrivateKey.content);
				PrivateKeyInfo2 dsaInfo = new PrivateKeyInfo2();
				dsaInfo.Version.Number = 0;
				// DSA reuses the whole algorithm identifier, so its domain parameters travel with
				// it; the EC case below does the same for its curve parameters.
				dsaInfo.AlgorithmId = keyInfo.AlgorithmId;
				dsaInfo.PrivateKey.content = dsaKey;
				return BufferHelper.Copy(dsaInfo.GetEncoding());
			}
			if (keyAlgorithmOid.Equals("1.2.840.10045.2.1"))
			{
				byte[] ecKey = BufferHelper.Copy(keyInfo.PrivateKey.content);
				PrivateKeyInfo2 ecInfo = new PrivateKeyInfo2();
				ecInfo.Version.Number = 0;
				ecInfo.AlgorithmId = keyInfo.AlgorithmId;
				ecInfo.PrivateKey.content = ecKey;
				return BufferHelper.Copy(ecInfo.GetEncoding());
			}
			if (keyAlgorithmOid.Equals("1.3.101.112") || keyAlgorithmOid.Equals("1.3.101.113"))
			{
				byte[] edKey = BufferHelper.Copy(keyInfo.PrivateKey.content);
				PrivateKeyInfo2 edInfo = new PrivateKeyInfo2();
				// Ed25519 and Ed448 are written as version 1 and include a public key field, which
				// the other cases leave out.
				edInfo.Version.Number = 1;
				edInfo.AlgorithmId = keyInfo.AlgorithmId;
				edInfo.PrivateKey.content = edKey;
				// When the input has no public key, one is computed from the private key. The
				// private key content is an inner OCTET STRING whose octets are the raw key, and
				// the result is stored under tag 129 (context-specific [1]). This also fills in
				// the decoded input before it is copied across.
				if (keyInfo.PublicKey == null || keyInfo.PublicKey.Length == 0)
				{
					EcdsaKey curveKey = new EcdsaKey();
					curveKey.SetCurve(keyInfo.AlgorithmId.Algorithm.Identifier);
					DerEncoder keyReader = new DerEncoder(edKey);
					curveKey.PrivateKey = keyReader.GetOctets();
					curveKey.ComputePublicKey();
					DerEncoder publicKeyWriter = new DerEncoder();
					publicKeyWriter.WriteTagged(curveKey.PublicKey, 129);
					keyInfo.PublicKey = publicKeyWriter.ToArray();
				}
				edInfo.PublicKey = keyInfo.PublicKey;
				return BufferHelper.Copy(edInfo.GetEncoding());
			}
			return null;
		}

		private byte[] DecryptKey(byte[] data)
		{
			// Parses the EncryptedPrivateKeyInfo wrapper, then decrypts its data with the same
			// empty-password retry used for safe contents.
			EncryptedPrivateKeyInfo3 encryptedInfo = new EncryptedPrivateKeyInfo3();
			encryptedInfo.Read(new DerReader(data));
			return DecryptWithPassword(encryptedInfo.EncryptedData, encryptedInfo.Algorithm);
		}

		public override bool HasChannel(string localKeyId)
		{
			return FindKey(localKeyId) != null;
		}

		public override string GetChannelName(string localKeyId)
		{
			KeyBag key = FindKey(localKeyId);
			if (key != null)
			{
				return key.FriendlyName;
			}
			return "";
		}

		public override int GetStatus()
		{
			// Looks only at the first key and returns 1 for RSA, 2 for DSA, 3 for EC and 4 for
			// Ed25519 or Ed448. It returns -1 when there are no keys or the algorithm is any
			// other. Decryption and decode failures are not caught here.
			if (keys.Count > 0)
			{
				KeyBag firstBag = (KeyBag)keys[0];
				EncryptedBundle firstKey = firstBag.PlainKey;
				byte[] decrypted = firstKey != null ? DecryptKey(firstKey.GetEncoding()) : firstBag.ShroudedKey.GetEncoding();
				PrivateKeyInfo2 keyInfo = new PrivateKeyInfo2();
				keyInfo.DecodeExact(decrypted);
				keyAlgorithmOid = keyInfo.AlgorithmId.Algorithm.Identifier;
				if (keyAlgorithmOid.Equals("1.2.840.113549.1.1.1"))
				{
					return 1;
				}
				if (keyAlgorithmOid.Equals("1.2.840.10040.4.1"))
				{
					return 2;
				}
				if (keyAlgorithmOid.Equals("1.2.840.10045.2.1"))
				{
					return 3;
				}
				if (keyAlgorithmOid.Equals("1.3.101.112") || keyAlgorithmOid.Equals("1.3.101.113"))
				{
					return 4;
				}
			}
			return -1;
		}

		public override PrivateKeyInfo FindReader(string localKeyId)
		{
			// A missing key is reported with code 289, the same as any decoding failure below.
			KeyBag key = FindKey(localKeyId);
			if (key == null)
			{
				throw new EngineException(289, "Unable to parse private key");
			}
			try
			{
				byte[] decrypted = null;
				PrivateKeyInfo2 keyInfo = null;
				// PlainKey needs decrypting. ShroudedKey already is the decoded structure and is
				// used as is, with its encoding kept for the import calls below.
				if (key.PlainKey != null)
				{
					decrypted = DecryptKey(key.PlainKey.GetEncoding());
				}
				else if (key.ShroudedKey != null)
				{
					keyInfo = key.ShroudedKey;
					decrypted = keyInfo.GetEncoding();
				}
				if (keyInfo == null)
				{
					keyInfo = new PrivateKeyInfo2();
					keyInfo.DecodeExact(decrypted);
				}
				keyAlgorithmOid = keyInfo.AlgorithmId.Algorithm.Identifier;
				if (keyAlgorithmOid.Equals("1.2.840.113549.1.1.1"))
				{
					// RSA: the inner RSAPrivateKey is decoded, and its eight integers are each
					// wrapped the same way and handed to the RSA key factory.
					PrivateKeyInfoBuilder rsaKey = new PrivateKeyInfoBuilder();
					rsaKey.DecodeExact(keyInfo.PrivateKey.content);
					Asn1Integer modulus = new Asn1Integer(1, rsaKey.Modulus.content);
					Asn1Integer publicExponent = new Asn1Integer(1, rsaKey.PublicExponent.content);
					Asn1Integer privateExponent = new Asn1Integer(1, rsaKey.PrivateExponent.content);
					Asn1Integer prime1 = new Asn1Integer(1, rsaKey.Prime1.content);
					Asn1Integer prime2 = new Asn1Integer(1, rsaKey.Prime2.content);
					Asn1Integer exponent1 = new Asn1Integer(1, rsaKey.Exponent1.content);
					Asn1Integer exponent2 = new Asn1Integer(1, rsaKey.Exponent2.content);
					Asn1Integer coefficient = new Asn1Integer(1, rsaKey.Coefficient.content);
					EdDsaKeyBase rsaParameters = new RsaKeyParameters2(modulus, publicExponent, privateExponent, prime1, prime2, exponent1, exponent2, coefficient);
					return PkcsCertificates.GetKeyFactory("RSA").CreatePrivateKey(rsaParameters);
				}
				if (keyAlgorithmOid.Equals("1.2.840.10040.4.1"))
				{
					// DSA: p, q and g come from the algorithm identifier's parameters, and x comes
					// from the private key content.
					DsaParameterBuilder dsaParameters = new DsaParameterBuilder();
					dsaParameters.DecodeExact(keyInfo.AlgorithmId.Parameters.GetEncoding());
					DsaPrivateValue2 dsaValue = new DsaPrivateValue2();
					dsaValue.DecodeExact(keyInfo.PrivateKey.content);
					Asn1Integer x = new Asn1Integer(1, dsaValue.content);
					Asn1Integer p = new Asn1Integer(1, dsaParameters.P.content);
					Asn1Integer q = new Asn1Integer(1, dsaParameters.Q.content);
					Asn1Integer g = new Asn1Integer(1, dsaParameters.G.content);
					EdDsaKeyBase dsaKey = new DsaKeyParameters(x, p, q, g);
					return PkcsCertificates.GetKeyFactory("DSA").CreatePrivateKey(dsaKey);
				}
				if (keyAlgorithmOid.Equals("1.2.840.10045.2.1"))
				{
					// EC keys are imported from the whole decrypted PKCS#8 encoding as type 3 and
					// loaded through SubjectFilter.
					KeyHandle ecHandle = new KeyHandle();
					PkcsCertificates.ImportKey(ecHandle, 3, decrypted);
					return PkcsCertificates.LoadKey(ecHandle, SubjectFilter).ToKeyInfo();
				}
				// Ed25519 and Ed448 here, and X25519 and X448 below, are all imported as type 4.
				if (keyAlgorithmOid.Equals("1.3.101.112") || keyAlgorithmOid.Equals("1.3.101.113"))
				{
					KeyHandle edHandle = new KeyHandle();
					PkcsCertificates.ImportKey(edHandle, 4, decrypted);
					return PkcsCertificates.LoadKey(edHandle, SubjectFilter).ToKeyInfo();
				}
				if (keyAlgorithmOid.Equals("1.3.101.110") || keyAlgorithmOid.Equals("1.3.101.111"))
				{
					KeyHandle xHandle = new KeyHandle();
					PkcsCertificates.ImportKey(xHandle, 4, decrypted);
					return PkcsCertificates.LoadKey(xHandle, SubjectFilter).ToKeyInfo();
				}
				// Any other algorithm yields null instead of an error.
				return null;
			}
			catch (Exception)
			{
				throw new EngineException(289, "Unable to parse private key");
			}
		}

		public override void AddForward(CertificateSink sink)
		{
			// Each certificate is sent as PEM together with its subject, issuer and serial. The
			// last argument tells whether a key exists for the entry's SubjectName, which holds
			// the localKeyId text set in ParseSafeContents. With UseFirstKey set and at least one
			// key, that flag is true for every certificate.
			for (int i = 0; i < Certificates.Count; i++)
			{
				CertificateParser certificate = ((CertificateEntry)Certificates[i]).Certificate;
				sink.AddCertificate(BufferHelper.EncodePem(GetRawCertificate(certificate), "CERTIFICATE"), CertificateProvider.GetSubjectName(certificate), GetIssuerName(certificate), GetSerialNumber(certificate), HasChannel(((CertificateEntry)Certificates[i]).SubjectName));
			}
		}

		public override CertificateKeyInfo OpenSubChannel(string subject, byte[] certificateData)
		{
			CertificateEntry match = null;
			// Sorting happens in place, so the order of Certificates changes for every later call.
			// Matching then works as in SignDigest, where the last matching entry wins, and null
			// is returned when nothing matches.
			PkcsCertificates.SortCertificates(Certificates);
			for (int i = 0; i < Certificates.Count; i++)
			{
				CertificateEntry entry = (CertificateEntry)Certificates[i];
				if (subject.Equals("*"))
				{
					match = entry;
				}
				else if (PkcsCertificates.NormalizeDistinguishedName(CertificateProvider.GetSubjectName(entry.Certificate)).IndexOf(PkcsCertificates.NormalizeDistinguishedName(subject), StringComparison.Ordinal) > -1)
				{
					match = entry;
				}
				if (BufferHelper.BytesEqual(certificateData, GetRawCertificate(entry.Certificate)))
				{
					match = entry;
				}
			}
			if (match == null)
			{
				return null;
			}
			return GetKeyOf(match.Certificate);
		}

		public override void Connect(string subject, int keyBits, int validDays, int options, NativeCertificate nativeCertificate, CertificateInfo certificateInfo, ObjectList extensions, string unusedName, int serial, string hashAlgorithm, string issuerName, string keyUsage, string friendlyName)
		{
			try
			{
				// Builds a new store protected with the current Password, using the given
				// certificate settings.
				byte[] exported = PkcsCertificates.ExportPrivateKeyBlob(subject, keyBits, Password, validDays, options, nativeCertificate, certificateInfo, extensions, serial, hashAlgorithm, issuerName, keyUsage, friendlyName);
				// For a file source RawData holds the path, so the output replaces that file;
				// otherwise RawData itself is replaced. Certificates and keys are not reparsed
				// here, so SendPacket must run again before the new contents can be read.
				if (SourceType == 2)
				{
					WriteFileStream output = new WriteFileStream(BufferHelper.BytesToString(RawData));
					output.Write(exported);
					output.Close();
				}
				else
				{
					RawData = BufferHelper.Copy(exported);
				}
			}
			catch (Exception ex)
			{
				// Any failure, file errors included, is reported as code 291 with a description of
				// its cause.
				throw new EngineException(291, EngineException.DescribeError(ex));
			}
		}
	}
}
