/*
 * Parses a PKCS#12 archive. It decodes the outer envelope, walks the safe bags, decrypts encrypted
 * bags with the stored password, and collects certificates and PEM private keys. Certificates are
 * kept in lists that share an index with their local key ids and friendly names, and keys are kept
 * the same way. GetPrivateKeyForSubject joins the two sets of lists by local key id. Decrypt wraps
 * DecryptCore with a retry that swaps an empty password for a single NUL character or back.
 * DecryptCore reads currentPassword, so Load sets it before any bag is decrypted.
 */
using System;

namespace AeadCiphers {
	internal class Pkcs12Archive {
		private const string Pbes2Oid = "1.2.840.113549.1.5.13";

		/// <summary>
		/// Shares its index with localKeyIds and friendlyNames.
		/// </summary>
		public ScpIO.ObjectList certificates = new ScpIO.ObjectList();

		public ScpIO.ObjectList localKeyIds = new ScpIO.ObjectList();

		public ScpIO.ObjectList friendlyNames = new ScpIO.ObjectList();

		/// <summary>
		/// PEM text; shares its index with keyLocalIds and keyFriendlyNames.
		/// </summary>
		public ScpIO.ObjectList privateKeys = new ScpIO.ObjectList();

		public ScpIO.ObjectList keyLocalIds = new ScpIO.ObjectList();

		public ScpIO.ObjectList keyFriendlyNames = new ScpIO.ObjectList();

		public CertificateEntry2 Certificate;

		public KeyHandle Key;

		/// <summary>
		/// Set when any encrypted bag or key names the PBES2 OID; HasLegacyEncryption returns it.
		/// </summary>
		private bool pbes2Encrypted;

		/// <summary>
		/// Binary form of the last loaded archive, after any text decoding.
		/// </summary>
		public byte[] rawArchive = EmptyBytes.Empty;

		/// <summary>
		/// Shared with DecryptCore; Decrypt swaps it during a retry and restores it afterwards.
		/// </summary>
		private string currentPassword = "";

		private string keyAlgorithmOid = "";

		/// <summary>
		/// Null or empty data is ignored. The lists are appended to rather than cleared, so loading
		/// twice accumulates entries.
		/// </summary>
		public void Load(byte[] data, string password) {
			if (data != null && data.Length != 0) {
				// Non-binary input is converted before parsing, and rawArchive keeps the converted
				// bytes.
				if (!BufferHelper.IsBinary(data)) {
					data = BufferHelper.Decode(1, data);
				}
				currentPassword = password;
				Pkcs7Envelope envelope = new Pkcs7Envelope();
				envelope.DecodeExact(data);
				SafeBagCollection bags = new SafeBagCollection();
				// Bags are read only from an Asn1Wrapper. Otherwise no certificate is found and
				// Load throws below.
				if (envelope.EnvelopedContentInfo.Content.Inner is Asn1Wrapper) {
					DerReader reader = new DerReader(((Asn1Wrapper) (envelope.EnvelopedContentInfo.Content.Inner)).content);
					bags.Read(reader);
				}
				for (int i = 0; i < bags.Bags.Count; i++) {
					SafeBag2 bag = bags.Bags[i];
					if (bag.Data != null) {
						ParseSafeContents(bag.Data);
					}
					else if (bag.EncryptedData != null) {
						EncryptedBag2 encryptedBag = bag.EncryptedData;
						if (Pbes2Oid.Equals(encryptedBag.ContentInfo.EncryptionAlgorithm.AlgorithmOid)) {
							pbes2Encrypted = true;
						}
						byte[] contents = Decrypt(encryptedBag.ContentInfo.EncryptedContent.GetBytes(), encryptedBag.ContentInfo.EncryptionAlgorithm);
						ParseSafeContents(contents);
					}
				}
				rawArchive = data;
				// An archive without certificates is rejected even when it holds keys.
				Certificate = ((certificates.Count == 0) ? null : new CertificateEntry2((CertificateParser) (certificates[0])));
				if (Certificate == null) {
					throw new EngineException("error");
				}
				// Loads the key of the first certificate, in archive order, whose local key id
				// matches a stored private key. Later matches are ignored.
				for (int j = 0; j < localKeyIds.Count; j++) {
					if (!BufferHelper.IsEmpty(GetPrivateKeyForSubject((string) (localKeyIds[j])))) {
						Key = new KeyHandle();
						PkcsCertificates.LoadPemKey(Key, GetPrivateKeyForSubject((string) (localKeyIds[j])));
						break;
					}
				}
			}
		}

		/// <summary>
		/// Acts only when Load matched no key. It then takes the first private key, whichever
		/// certificate it belongs to.
		/// </summary>
		public void CreateMissingKey() {
			if (Key == null && privateKeys.Count > 0) {
				Key = new KeyHandle();
				PkcsCertificates.LoadPemKey(Key, (string) (privateKeys[0]));
			}
		}

		/// <summary>
		/// Falls back to the first certificate's key handle when no private key was loaded.
		/// </summary>
		public KeyHandle GetKey() {
			if (Key != null) {
				return Key;
			}
			if (Certificate != null) {
				return Certificate.Certificate;
			}
			return null;
		}

		/// <summary>
		/// Only certificate bags with the checked type OID are kept. Key bags are decrypted to PEM
		/// PRIVATE KEY text, with their attributes added to the key lists so the indices stay
		/// aligned.
		/// </summary>
		private void ParseSafeContents(byte[] data) {
			Asn1Sequence sequence = new Asn1Sequence();
			sequence.DecodeExact(data);
			for (int i = 0; i < sequence.GetChildCount(); i++) {
				SafeBag bag = (SafeBag) (sequence.GetChild(i));
				if (bag.BagValue.Inner is CertBagInfo) {
					CertBagInfo certBag = (CertBagInfo) (bag.BagValue.Inner);
					if (certBag.CertBagId.Oid.Equals("1.2.840.113549.1.9.22.1")) {
						CertificateParser parser = new CertificateParser();
						parser.DecodeExact(((CertificateBag) (certBag.CertValue.Inner)).content);
						localKeyIds.Add(GetAttributeValue(bag.BagAttributes.children, "1.2.840.113549.1.9.21"));
						friendlyNames.Add(GetAttributeValue(bag.BagAttributes.children, "1.2.840.113549.1.9.20"));
						certificates.Add(parser);
					}
				}
				else if (bag.BagValue.Inner is EncryptedBundle) {
					EncryptedBundle encryptedKey = (EncryptedBundle) (bag.BagValue.Inner);
					if (Pbes2Oid.Equals(encryptedKey.EncryptionAlgorithm.Algorithm.Oid)) {
						pbes2Encrypted = true;
					}
					keyLocalIds.Add(GetAttributeValue(bag.BagAttributes.children, "1.2.840.113549.1.9.21"));
					keyFriendlyNames.Add(GetAttributeValue(bag.BagAttributes.children, "1.2.840.113549.1.9.20"));
					privateKeys.Add(BufferHelper.GetString(BufferHelper.ToPem(DecryptPrivateKey(bag.BagValue.Inner.GetEncoding()), "PRIVATE KEY")));
				}
			}
		}

		public bool HasLegacyEncryption() {
			return pbes2Encrypted;
		}

		/// <summary>
		/// Reads only the first value of an attribute with the given OID. A local key id with tag 4
		/// goes through ReadBigEndian and is returned as its string form, so certificate and key
		/// ids compare as equal strings. A friendly name with tag 30 is read as UTF-16BE with
		/// trailing NULs trimmed. A missing attribute or any other tag gives an empty string.
		/// </summary>
		private string GetAttributeValue(ScpIO.ObjectList attributes, string oid) {
			for (int i = 0; i < attributes.Count; i++) {
				Asn1Attribute attribute = (Asn1Attribute) (attributes[i]);
				if (attribute.AttributeOid.Oid.Equals(oid)) {
					DerValue value = attribute.AttributeValues.GetChild(0);
					byte[] bytes = value.content;
					if ("1.2.840.113549.1.9.21".Equals(oid) && value.expectedTag == 4) {
						return BufferHelper.ReadBigEndian(bytes, 0, bytes.Length).ToString() ?? "";
					}
					if ("1.2.840.113549.1.9.20".Equals(oid) && value.expectedTag == 30) {
						string name = BufferHelper.GetString(bytes, "UTF-16BE");
						for (; name.Length > 0 && name[name.Length - 1] == '\0'; name = BufferHelper.SubstringRange(name, 0, name.Length - 1)) {
						}
						return name;
					}
				}
			}
			return "";
		}

		/// <summary>
		/// With a password other than "" or "\0", the first failure is rethrown as is.
		/// </summary>
		private byte[] Decrypt(byte[] data, SignatureInfo algorithm) {
			byte[] result = null;
			Exception firstError = null;
			try {
				result = DecryptCore(data, algorithm);
			}
			catch (Exception ex) {
				firstError = ex;
				if (!currentPassword.Equals("") && !currentPassword.Equals("\0")) {
					throw ex;
				}
			}
			// With an empty or NUL password, a failure or non-DER output triggers one retry with
			// the other of the two. The retry's output is used only when it is valid DER,
			// otherwise the first result, possibly null, is returned. Example: "" fails, "\0"
			// yields valid DER, so that output is used.
			if ((currentPassword.Equals("") || currentPassword.Equals("\0")) && (result == null || !DerEncoder.IsValidDer(result))) {
				string savedPassword = currentPassword;
				try {
					currentPassword = (currentPassword.Equals("") ? "\0" : "");
					byte[] retry = DecryptCore(data, algorithm);
					if (DerEncoder.IsValidDer(retry)) {
						result = retry;
					}
				}
				catch (Exception retryError) {
					// A retry exception surfaces the first error, wrapped in EngineException when
					// it is not already one.
					if (firstError == null) {
						firstError = retryError;
					}
					if (firstError is EngineException) {
						throw (EngineException) firstError;
					}
					throw new EngineException(firstError);
				}
				finally {
					currentPassword = savedPassword;
				}
			}
			return result;
		}

		/// <summary>
		/// PBES2 accepts one PRF OID, mapped to hmacsha256, and three cipher OIDs, mapped to
		/// AES-256-CBC, AES-128-CBC and DES-EDE3-CBC. Any other OID throws code 271. The IV is the
		/// value read from the scheme parameters.
		/// </summary>
		private byte[] DecryptCore(byte[] data, SignatureInfo algorithm) {
			string oid = algorithm.AlgorithmOid;
			if (oid.Equals(Pbes2Oid)) {
				Pbes2Parameters parameters = (Pbes2Parameters) (algorithm.Parameters);
				byte[] salt = parameters.KeyDerivationParams.Salt;
				int iterations = parameters.KeyDerivationParams.IterationCount;
				string hashName = parameters.KeyDerivationParams.Prf.AlgorithmOid;
				string cipherName = parameters.EncryptionScheme.AlgorithmOid;
				DerEncoder ivEncoder = new DerEncoder(parameters.EncryptionScheme.ParameterBytes);
				byte[] iv = ivEncoder.ReadValue();
				if (hashName.Equals("1.2.840.113549.2.9")) {
					hashName = "hmacsha256";
				}
				else {
					throw new EngineException(271, "Cannot open certificate store: The specified hash algorithm is not supported for PBES2, oid=" + hashName);
				}
				if (cipherName.Equals("2.16.840.1.101.3.4.1.42")) {
					cipherName = "AES-256-CBC";
				}
				else if (cipherName.Equals("2.16.840.1.101.3.4.1.2")) {
					cipherName = "AES-128-CBC";
				}
				else if (cipherName.Equals("1.2.840.113549.3.7")) {
					cipherName = "DES-EDE3-CBC";
				}
				else {
					throw new EngineException(271, "Cannot open certificate store: The specified encryption algorithm is not supported for PBES2, oid=" + cipherName);
				}
				return PkcsCertificates.EncryptPrivateKeyCore(data, currentPassword, cipherName, salt, false, hashName, iterations, iv);
			}
			// PBES1 schemes are refused in FIPS mode before any key derivation starts.
			if (EmptyBytes.FipsMode) {
				throw new EngineException(9999, "PBES1 algorithm " + oid + " is not supported in FIPS mode.");
			}
			// An OID outside the six leaves keyBits at 0. The cipher selection below then returns
			// an empty array, unless derivation fails first.
			int keyBits = 0;
			if (oid.Equals("1.2.840.113549.1.12.1.1")) {
				keyBits = 128;
			}
			else if (oid.Equals("1.2.840.113549.1.12.1.2")) {
				keyBits = 40;
			}
			else if (oid.Equals("1.2.840.113549.1.12.1.3")) {
				keyBits = 192;
			}
			else if (oid.Equals("1.2.840.113549.1.12.1.4")) {
				keyBits = 128;
			}
			else if (oid.Equals("1.2.840.113549.1.12.1.5")) {
				keyBits = 128;
			}
			else if (oid.Equals("1.2.840.113549.1.12.1.6")) {
				keyBits = 40;
			}
			// Key and IV come from the same salt, SHA1, password and iteration count, and the IV
			// is always 8 bytes. Example: the 1.2.840.113549.1.12.1.3 OID gives keyBits 192, a
			// 24-byte key and tripledes.
			PbeParameters2 pbeParameters = (PbeParameters2) (algorithm.Parameters);
			Pkcs12KeyDerivation keyDerivation = new Pkcs12KeyDerivation();
			keyDerivation.SetSalt(pbeParameters.Salt);
			keyDerivation.SetHash("SHA1");
			keyDerivation.SetPassword(currentPassword);
			try {
				byte[] key = keyDerivation.DeriveKey(pbeParameters.Iterations, keyBits / 8);
				byte[] iv = keyDerivation.DeriveIv(pbeParameters.Iterations, 8);
				CryptoEngine cipher = new CryptoEngine();
				string cipherName = "";
				if (oid.Equals("1.2.840.113549.1.12.1.1") || oid.Equals("1.2.840.113549.1.12.1.2")) {
					cipherName = "rc4";
				}
				else if (oid.Equals("1.2.840.113549.1.12.1.3") || oid.Equals("1.2.840.113549.1.12.1.4")) {
					cipherName = "tripledes";
				}
				else {
					if (!oid.Equals("1.2.840.113549.1.12.1.5") && !oid.Equals("1.2.840.113549.1.12.1.6")) {
						return EmptyBytes.Empty;
					}
					cipherName = "rc2";
				}
				cipher.InitCipher(cipherName, key, iv, true, System.Security.Cryptography.CipherMode.CBC, System.Security.Cryptography.PaddingMode.PKCS7);
				return cipher.Transform(data, 0, data.Length, true);
			}
			catch (Exception ex) {
				if (ex is EngineException && ((EngineException) ex).GetErrorCode() == 9999) {
					throw (EngineException) ex;
				}
				if (ex is System.Security.Cryptography.CryptographicException && ex.Message.Equals("Bad Data.\r\n")) {
					throw new EngineException(500, "Private key could not be parsed.");
				}
				if (ex.InnerException != null && ex.InnerException.Message.Contains("This implementation is not part of the Windows Platform FIPS validated cryptographic algorithms.")) {
					throw new EngineException(9999, "Platform error: " + ex.InnerException.Message);
				}
				throw new EngineException(ex, 271, "Cannot open certificate store: The specified password is not correct.");
			}
		}

		/// <summary>
		/// Matches against keyLocalIds and returns the first key whose id is equal, or an empty
		/// string.
		/// </summary>
		public string GetPrivateKeyForSubject(string localKeyId) {
			for (int i = 0; i < keyLocalIds.Count; i++) {
				if (((string) (keyLocalIds[i])).Equals(localKeyId)) {
					return (string) (privateKeys[i]);
				}
			}
			return "";
		}

		/// <summary>
		/// Decrypts an encrypted private key with the archive password, then re-encodes it as a new
		/// PrivateKeyInfo holding the version, algorithm and key bytes. A decode failure of the
		/// decrypted bytes becomes code 500.
		/// </summary>
		private byte[] DecryptPrivateKey(byte[] data) {
			byte[] decrypted = null;
			if (data != null) {
				EncryptedPrivateKeyInfo3 encryptedInfo = new EncryptedPrivateKeyInfo3();
				DerReader reader = new DerReader(data);
				encryptedInfo.Read(reader);
				decrypted = Decrypt(encryptedInfo.EncryptedData, encryptedInfo.Algorithm);
			}
			PrivateKeyInfo2 keyInfo = new PrivateKeyInfo2();
			try {
				keyInfo.DecodeExact(decrypted);
			}
			catch (Exception) {
				throw new EngineException(500, "Private key could not be parsed.");
			}
			keyAlgorithmOid = keyInfo.AlgorithmId.Algorithm.Oid;
			// This branch sets only the OID on the rebuilt AlgorithmId, while the next two
			// branches reuse the decoded AlgorithmId as is.
			if (keyAlgorithmOid.Equals("1.2.840.113549.1.1.1")) {
				byte[] keyData = BufferHelper.Copy(keyInfo.PrivateKey.content);
				PrivateKeyInfo2 rebuilt = new PrivateKeyInfo2();
				rebuilt.Version.Number = 0;
				rebuilt.AlgorithmId.Algorithm.Oid = keyAlgorithmOid;
				rebuilt.PrivateKey.content = keyData;
				return BufferHelper.Copy(rebuilt.GetEncoding());
			}
			if (keyAlgorithmOid.Equals("1.2.840.10040.4.1")) {
				byte[] keyData = BufferHelper.Copy(keyInfo.PrivateKey.content);
				PrivateKeyInfo2 rebuilt = new PrivateKeyInfo2();
				rebuilt.Version.Number = 0;
				rebuilt.AlgorithmId = keyInfo.AlgorithmId;
				rebuilt.PrivateKey.content = keyData;
				return BufferHelper.Copy(rebuilt.GetEncoding());
			}
			if (keyAlgorithmOid.Equals("1.2.840.10045.2.1")) {
				byte[] keyData = BufferHelper.Copy(keyInfo.PrivateKey.content);
				PrivateKeyInfo2 rebuilt = new PrivateKeyInfo2();
				rebuilt.Version.Number = 0;
				rebuilt.AlgorithmId = keyInfo.AlgorithmId;
				rebuilt.PrivateKey.content = keyData;
				return BufferHelper.Copy(rebuilt.GetEncoding());
			}
			// These OIDs use version 1 and carry a public key. When the decoded key has none, it
			// is computed from the private value and written with tag 129 into both keyInfo and
			// the rebuilt key.
			if (keyAlgorithmOid.Equals("1.3.101.112") || keyAlgorithmOid.Equals("1.3.101.113")) {
				byte[] keyData = BufferHelper.Copy(keyInfo.PrivateKey.content);
				PrivateKeyInfo2 rebuilt = new PrivateKeyInfo2();
				rebuilt.Version.Number = 1;
				rebuilt.AlgorithmId = keyInfo.AlgorithmId;
				rebuilt.PrivateKey.content = keyData;
				if (keyInfo.PublicKey == null || keyInfo.PublicKey.Length == 0) {
					EcdsaKey edKey = new EcdsaKey();
					edKey.SetCurve(keyInfo.AlgorithmId.Algorithm.Oid);
					DerEncoder privateEncoder = new DerEncoder(keyData);
					edKey.PrivateKey = privateEncoder.ReadValue();
					edKey.ComputePublicKey();
					DerEncoder publicEncoder = new DerEncoder();
					publicEncoder.WritePrimitive(edKey.PublicKey, 129);
					keyInfo.PublicKey = publicEncoder.ToArray();
				}
				rebuilt.PublicKey = keyInfo.PublicKey;
				return BufferHelper.Copy(rebuilt.GetEncoding());
			}
			// Same handling as above for the second pair of OIDs.
			if (keyAlgorithmOid.Equals("1.3.101.110") || keyAlgorithmOid.Equals("1.3.101.111")) {
				byte[] keyData = BufferHelper.Copy(keyInfo.PrivateKey.content);
				PrivateKeyInfo2 rebuilt = new PrivateKeyInfo2();
				rebuilt.Version.Number = 1;
				rebuilt.AlgorithmId = keyInfo.AlgorithmId;
				rebuilt.PrivateKey.content = keyData;
				if (keyInfo.PublicKey == null || keyInfo.PublicKey.Length == 0) {
					EcdsaKey edKey = new EcdsaKey();
					edKey.SetCurve(keyInfo.AlgorithmId.Algorithm.Oid);
					DerEncoder privateEncoder = new DerEncoder(keyData);
					edKey.PrivateKey = privateEncoder.ReadValue();
					edKey.ComputePublicKey();
					DerEncoder publicEncoder = new DerEncoder();
					publicEncoder.WritePrimitive(edKey.PublicKey, 129);
					keyInfo.PublicKey = publicEncoder.ToArray();
				}
				rebuilt.PublicKey = keyInfo.PublicKey;
				return BufferHelper.Copy(rebuilt.GetEncoding());
			}
			// Unrecognised algorithms give null, and ParseSafeContents passes that on to ToPem.
			return null;
		}
	}
}
