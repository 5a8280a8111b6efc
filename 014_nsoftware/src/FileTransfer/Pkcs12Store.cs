/*
 * Loads a PKCS#12 store from bytes or a file and decrypts its bags with the store password. It
 * keeps the certificates and private keys it finds, then returns them to callers as PEM text, key
 * objects or algorithm codes. SetChannelInfo must run first: it sets Password and CertificateData
 * and calls ParsePfx, which passes each bag set to ParseSafeContents to fill the inherited
 * Certificates list and keyEntries. Keys stay encrypted until requested; DecryptPrivateKeyInfo and
 * DecryptData decrypt them then and retry an empty password as a single NUL or the reverse.
 * FindKeyEntry looks keys up by the hex local key id, and keyAlgorithmOid holds the algorithm of
 * the key decoded last.
 */
using System;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Text;
using System.Security.Principal;

namespace FileTransfer {
internal class Pkcs12Store : CertificateBase {
	/// <summary>
	/// When set, FindKeyEntry returns the first key entry whenever no entry's local key id matches,
	/// so a key whose id attribute is missing or differs can still be used.
	/// </summary>
	public bool AllowFallbackKey  = false;
	/// <summary>
	/// Object identifier of the last private key decoded by GetDecryptedKeyInfoBytes,
	/// GetChannelCount or GetChannelProvider; ResolveHostName reads it right after
	/// GetDecryptedKeyInfoBytes sets it, so that call order must be kept.
	/// </summary>
	private String keyAlgorithmOid  = "";
	/// <summary>
	/// Pkcs12Entry objects in the order their bags appear in the store; index 0 is the entry
	/// GetChannelCount inspects and the one the fallback returns.
	/// </summary>
	private CertificateModel.AlgorithmList keyEntries  = new CertificateModel.AlgorithmList();

	protected internal Pkcs12Store(){
	}

	protected internal Pkcs12Store(bool allowFallbackKey){
		AllowFallbackKey = allowFallbackKey;
	}

	public override byte[] GetCertificateData() {
		return CertificateData;
	}

	/// <summary>
	/// Password is set before parsing because DecryptData reads it for every encrypted bag. For
	/// storeType 2 the data is a file name (OpenChannel writes back through it) and the bytes come
	/// from LoadStoreData; an empty load or empty in-memory data returns silently with nothing
	/// parsed.
	/// </summary>
	public override void SetChannelInfo(int storeType, byte[] data, String password) {
		Password = password;
		CertificateData = StringHelper.Copy(data);
		StoreType = storeType;
		if(storeType == 2){
			byte[] loaded = CertificateBuilder.LoadStoreData(StringHelper.ToRawString(data));
			if(loaded == null || loaded.Length == 0) return; //cannot decode
			data = loaded;
		}
		else{
			if (data.Length == 0) return;
		}
		// Input that is not DER goes through StringHelper.DecodeData mode 1 before parsing.
		if (!StringHelper.IsDerEncoded(data)) data = StringHelper.DecodeData(1, data);
		try {
			ParsePfx(data);
		}
		catch (SshException se) {
			// Unsupported-algorithm errors pass through with their own code and message; every
			// other parse or decryption error gets one generic message that does not say whether
			// the format or the password was wrong.
			if(se.GetCode() == UnsupportedErrorCode) throw se;
			throw new SshException(se, "Cannot open certificate store: Invalid format or the specified password is not correct.");
		}
	}

	/// <summary>
	/// Only an authenticated-safe content wrapped in an explicit tag is read; any other form leaves
	/// the collection empty, and the store loads with no certificates or keys. Plain items are
	/// parsed directly, and encrypted ones are first decrypted with the store password; an item
	/// with neither is skipped.
	/// </summary>
	private void ParsePfx(byte[] data) {
		Pkcs12Container temp = new Pkcs12Container();
		temp.Decode(data);
		SafeContentsCollection contents = new SafeContentsCollection();
		if(temp.AuthSafe.Content.Value is AsnExplicitTag){
			ByteArrayInput input = new ByteArrayInput(((AsnExplicitTag)temp.AuthSafe.Content.Value).Data);
			contents.Load(input);
		}
		for (int i = 0; i < contents.Items.Count; i++) {
			SafeBag bags = (SafeBag)contents.Items[i];
			if (bags.PlainData != null) {
				ParseSafeContents(bags.PlainData);
			}
			else
				if (bags.EncryptedData != null) {
					EncryptedBag safeBag = bags.EncryptedData;
					byte[] key = DecryptData(safeBag.EncryptedContentInfo.EncryptedContent.GetBytes(), safeBag.EncryptedContentInfo.Algorithm);
					ParseSafeContents(key);
				}
		}
	}

	/// <summary>
	/// Walks every bag of one decoded SafeContents. A certificate bag is kept only when its type
	/// matches the one identifier checked, with its attributes stored on the record. Encrypted key
	/// bags and plain private key infos become Pkcs12Entry objects whose keys stay as read until
	/// requested. Bags of any other type are ignored.
	/// </summary>
	private void ParseSafeContents(byte[] data) {
		SafeContents c = new SafeContents();
		c.Decode(data);
		for (int i = 0; i < c.GetCount(); i++) {
			SafeBagEntry ssi = (SafeBagEntry)c.GetItem(i);
			if (ssi.BagValue.Value is CertBag) {
				CertBag b = (CertBag)ssi.BagValue.Value;
				if (b.CertType.Id.Equals("1.2.840.113549.1.9.22.1")) {
					CertificateInfo2 cc = new CertificateInfo2();
					cc.Decode(((OctetString)b.CertValue.Value).Data);
					CertificateRecord cert = new CertificateRecord();
					// Subject receives the same attribute that key entries store as LocalKeyId;
					// SendRequestAsync passes it to HasChannel to tell whether a certificate has a
					// key.
					cert.Subject = GetAttributeValue(ssi.BagAttributes.List, "1.2.840.113549.1.9.21");
					cert.Provider = GetAttributeValue(ssi.BagAttributes.List, "1.2.840.113549.1.9.20");
					cert.Certificate = cc;
					Certificates.Add(cert);
				}
			}
			else
				if (ssi.BagValue.Value is KeyBag) {
					Pkcs12Entry key = new Pkcs12Entry();
					key.LocalKeyId = GetAttributeValue(ssi.BagAttributes.List, "1.2.840.113549.1.9.21");
					key.FriendlyName = GetAttributeValue(ssi.BagAttributes.List, "1.2.840.113549.1.9.20");
					key.EncryptedKey = (KeyBag)ssi.BagValue.Value;
					keyEntries.Add(key);
				}
				else
					if (ssi.BagValue.Value is PlainPrivateKeyInfo) {
						Pkcs12Entry key = new Pkcs12Entry();
						key.LocalKeyId = GetAttributeValue(ssi.BagAttributes.List, "1.2.840.113549.1.9.21");
						key.FriendlyName = GetAttributeValue(ssi.BagAttributes.List, "1.2.840.113549.1.9.20");
						key.PlainKey = (PlainPrivateKeyInfo)(ssi.BagValue.Value);
						keyEntries.Add(key);
					}
		}
	}

	/// <summary>
	/// Returns the first value of the first attribute that has the given identifier and the
	/// expected ASN.1 tag, or an empty string if none does. The 9.21 attribute must be an OCTET
	/// STRING (tag 4) and is returned as hex; the 9.20 attribute must be a BMPString (tag 30),
	/// which is decoded as UTF-16BE with trailing NUL characters removed. For example, bytes 00 61
	/// 00 62 00 00 decode to "ab" plus a NUL, and "ab" is returned.
	/// </summary>
	private string GetAttributeValue(CertificateModel.AlgorithmList attributes, string oid) {
		for (int i = 0; i < attributes.Count; i++) {
			Attribute2 a = (Attribute2)attributes[i];
			if (a.Type.Id.Equals(oid)) {
				AsnElement st = (AsnElement)(a.Values.GetItem(0));
				byte[] v = st.Data;
				if (oid.Equals("1.2.840.113549.1.9.21") && st.Tag == 4) {
					return StringHelper.ToHexString(v, 0, v.Length).ToString() ?? "";
				}
				else
					if (oid.Equals("1.2.840.113549.1.9.20") && st.Tag == 30) {
						string s = StringHelper.GetString(v, "UTF-16BE");
						while (s.Length > 0 && s[s.Length-1]== 0){
							s = StringHelper.Substring(s, 0, s.Length-1);
						}
						return s;
					}
			}
		}
		return "";
	}

	/// <summary>
	/// Picks a certificate and returns its public key algorithm identifier. Records are tested in
	/// order, and a later match replaces an earlier one. "*" selects every record, so the last one
	/// wins; otherwise the normalized subject must contain the normalized argument as a substring.
	/// A byte-for-byte match with rawCertificate also selects.
	/// </summary>
	public override string EncodeChannelData(string subject, byte[] rawCertificate) {
		CertificateRecord selected = null;
		for (int i = 0; i < Certificates.Count; i++) {
			CertificateRecord c = (CertificateRecord)Certificates[i];
			if (subject.Equals("*")) selected = c;
			else
				if (CertificateBuilder.NormalizeDistinguishedName(CertificateBase.GetSubjectName(c.Certificate)).IndexOf(CertificateBuilder.NormalizeDistinguishedName(subject), StringComparison.Ordinal) > -1)
					selected = c;
			if (StringHelper.ArraysEqual(rawCertificate, GetRawCertificate(c.Certificate))) selected = c;
		}
		return CertificateBase.GetPublicKeyOid(selected.Certificate);
	}

	/// <summary>
	/// Decrypts with the current password and rethrows a failure unless the password is empty or a
	/// single NUL. For those two, a null or non-SEQUENCE result triggers one retry with the other
	/// form. Example: Password "" fails, and the retry uses "\0"; its output is kept only if it is
	/// a valid SEQUENCE, otherwise the first result, possibly null, is returned.
	/// </summary>
	private byte[] DecryptData(byte[] data, AlgorithmIdentifier algorithm) {
		byte[] result = null;
		System.Exception exc = null;
		try {
			result = DecryptWithPassword(data, algorithm);
		}
		catch(System.Exception e) {
			exc = e;
			if (!Password.Equals("") && !Password.Equals("\0")) throw e;
		}
		if (Password.Equals("") || Password.Equals("\0")) {
			if (result == null || !AsnWriter.IsValidSequence(result)) {
				//wrong Password or no Password
				String savedPassword = Password;
				try {
					Password = Password.Equals("") ? "\0" : "";
					byte[] temp = DecryptWithPassword(data, algorithm);
					if (AsnWriter.IsValidSequence(temp)) result = temp;
				}
				catch(System.Exception e) {
					// If the retry throws, the first attempt's exception is reported in preference
					// to the retry's, wrapped as SshException when it is not one already.
					if(exc == null) exc = e;
					if(exc is SshException) throw (SshException)exc;
					throw new SshException(exc);
				}
				finally {
					// Restoring in finally leaves Password unchanged for later bags and keys, even
					// when the retry throws.
					Password = savedPassword;
				}
			}
		}
		return result;
	}

	/// <summary>
	/// Decrypts one blob according to its algorithm identifier. PBES2 reads salt, iteration count,
	/// PRF and cipher from its parameters. It accepts only the HMAC-SHA256 PRF with AES-256-CBC,
	/// AES-128-CBC or DES-EDE3-CBC and hands them to CertificateBuilder.EncryptKeyData; anything
	/// else throws code 271.
	/// </summary>
	private byte[] DecryptWithPassword(byte[] data, AlgorithmIdentifier algorithm) {
		string oid = algorithm.Oid;
		if(oid.Equals("1.2.840.113549.1.5.13")){//PBES2
			PbeParameters pbes2Params = (PbeParameters)algorithm.Parameters;
			byte[] salt = pbes2Params.KeyDerivationFunction.Salt;
			int iterations = pbes2Params.KeyDerivationFunction.IterationCount;
			string hashAlgorithm = pbes2Params.KeyDerivationFunction.Prf.Oid;
			string cipherName = pbes2Params.EncryptionScheme.Oid;
			// The IV is stored in the cipher parameters as a DER OCTET STRING.
			AsnWriter ivReader = new AsnWriter(pbes2Params.EncryptionScheme.ParameterBytes);
			byte[] iv = ivReader.ReadOctetString();
			if(hashAlgorithm.Equals("1.2.840.113549.2.9")){
				hashAlgorithm = "hmacsha256";
			}
			else
			{
				throw new SshException(271, "Cannot open certificate store: The specified hash algorithm is not supported for PBES2, oid=" + hashAlgorithm);
			}
			if(cipherName.Equals("2.16.840.1.101.3.4.1.42")){//AES256-CBC
				cipherName = "AES-256-CBC";
			}
			else if(cipherName.Equals("2.16.840.1.101.3.4.1.2")){//AES128-CBC
				cipherName = "AES-128-CBC";
			}
			else if(cipherName.Equals("1.2.840.113549.3.7")){//3DES-EDE-CBC
				cipherName = "DES-EDE3-CBC";
			}
			else
			{
				throw new SshException(271, "Cannot open certificate store: The specified encryption algorithm is not supported for PBES2, oid=" + cipherName);
			}
			return CertificateBuilder.EncryptKeyData(data, Password, cipherName, salt, false, hashAlgorithm, iterations, iv);
		}
		// Every identifier that is not PBES2 is handled as a PBES1 scheme from here on and is
		// rejected in FIPS mode with UnsupportedErrorCode, which SetChannelInfo passes through
		// unchanged.
		if (LicenseChecker.FipsMode) throw new SshException(UnsupportedErrorCode, "PBES1 algorithm "+oid+" is not supported in FIPS mode.");
		// Key size per identifier: 12.1.1 and 12.1.2 give 128 and 40 bits (rc4), 12.1.3 and 12.1.4
		// give 192 and 128 bits (tripledes), 12.1.5 and 12.1.6 give 128 and 40 bits (rc2). An
		// unknown identifier keeps 0 and leads to an empty result below.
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
		// Key and IV come from the SHA-1 key derivator using the salt and iteration count; keyBits
		// / 8 gives the key length in bytes (192 bits give 24 bytes), while the IV is always 8
		// bytes.
		PbeParams pbeParams = (PbeParams)algorithm.Parameters;
		KeyDerivator derivator = new KeyDerivator();
		derivator.SetIterations(pbeParams.Iterations);
		derivator.SetHashAlgorithm("SHA1");
		derivator.SetPassword(Password);
		try {
			byte[] key = derivator.DeriveKey(pbeParams.Salt, keyBits / 8);
			byte[] iv = derivator.DeriveIv(pbeParams.Salt, 8);
			CipherTransform des = new CipherTransform();
			string cipherAlgorithm = "";
			if (oid.Equals("1.2.840.113549.1.12.1.1") || oid.Equals("1.2.840.113549.1.12.1.2")) {
				cipherAlgorithm = "rc4";
			}
			else if (oid.Equals("1.2.840.113549.1.12.1.3") || oid.Equals("1.2.840.113549.1.12.1.4")) {
				cipherAlgorithm = "tripledes";
			}
			else if (oid.Equals("1.2.840.113549.1.12.1.5") || oid.Equals("1.2.840.113549.1.12.1.6")) {
				cipherAlgorithm = "rc2";
			}
			else {
				// Unknown identifiers return an empty array rather than throwing.
				return LicenseChecker.EmptyBytes;
			}
			des.Init(cipherAlgorithm, key, iv, true, System.Security.Cryptography.CipherMode.CBC, System.Security.Cryptography.PaddingMode.PKCS7);
			return des.Transform(data, 0, data.Length, true);
		}
		catch (System.Exception e) {
			// Every failure other than an unsupported algorithm is reported as a wrong password
			// with code 271, so a padding error caused by a wrong key surfaces as that message.
			if(e is SshException && ((SshException)e).GetCode()== UnsupportedErrorCode) throw (SshException)e;
			throw new SshException(e, 271, "Cannot open certificate store: The specified password is not correct.");
		}
	}

	/// <summary>
	/// Always throws NotImplementedErrorCode.
	/// </summary>
	public override void CloseChannel(String name) {
		throw new SshException(NotImplementedErrorCode, "Not implemented.");
	}

	/// <summary>
	/// Compares LocalKeyId exactly, in the hex form produced by GetAttributeValue, so callers must
	/// pass that form. Without a match it returns the first entry when AllowFallbackKey is set,
	/// otherwise null; with no entries the result is null either way.
	/// </summary>
	private Pkcs12Entry FindKeyEntry(string key) {
		for (int i = 0; i < keyEntries.Count; i++) {
			Pkcs12Entry a = (Pkcs12Entry)keyEntries[i];
			if (a.LocalKeyId.Equals(key)) return a;
		}
		if (AllowFallbackKey && keyEntries.Count > 0) return (Pkcs12Entry)keyEntries[0];
		return null;
	}

	/// <summary>
	/// Returns the selected key as PEM text under a "PRIVATE KEY" label after decrypting it if
	/// needed and rebuilding it in GetDecryptedKeyInfoBytes. The algorithm check reads
	/// keyAlgorithmOid, which that call has just set; other algorithms give an empty string. Any
	/// failure, including decryption, is reported as code 289.
	/// </summary>
	public override string ResolveHostName(string localKeyId) {
		Pkcs12Entry key = FindKeyEntry(localKeyId);
		if (key == null)
			throw new SshException(289, "Unable to parse private key");
		try {
			byte[] keyInfoBytes = key.EncryptedKey != null ? GetPrivateKeyInfoBytes(key.EncryptedKey.Encode()) : GetDecryptedKeyInfoBytes(key.PlainKey.Encode());
			if (keyAlgorithmOid.Equals("1.2.840.113549.1.1.1") || // RSA
			    keyAlgorithmOid.Equals("1.2.840.10040.4.1") || // DSA
			    keyAlgorithmOid.Equals("1.2.840.10045.2.1") || // EC
			    keyAlgorithmOid.Equals("1.3.101.112") || // EDDSA_25519
			    keyAlgorithmOid.Equals("1.3.101.113")) { // EDDSA_448 RFC 8410
				return StringHelper.ToText(StringHelper.ToPem(keyInfoBytes, "PRIVATE KEY"));
			}
			return "";
		}
		catch (System.Exception) {
			throw new SshException(289, "Unable to parse private key");
		}
	}

	/// <summary>
	/// Decrypts an encoded key bag, then rebuilds the result; null data skips decryption and is
	/// passed on as null.
	/// </summary>
	private byte[] GetPrivateKeyInfoBytes(byte[] data) {
		byte[] decrypted = null;
		if (data != null) {
			decrypted = DecryptPrivateKeyInfo(data);
		}
		return GetDecryptedKeyInfoBytes(decrypted);
	}

	/// <summary>
	/// Rebuilds a PrivateKeyInfo from the decoded input, setting only version, algorithm and
	/// private key, and records the algorithm in keyAlgorithmOid. RSA keeps just the algorithm
	/// identifier, without its parameters; DSA and EC keep the whole algorithm element; all three
	/// use version 0. EdDSA uses version 1 and adds the public key. Other algorithms return null,
	/// though keyAlgorithmOid is still updated.
	/// </summary>
	private byte[] GetDecryptedKeyInfoBytes(byte[] decrypted) {
		PrivateKeyInfo py = new PrivateKeyInfo();
		py.Decode(decrypted);
		keyAlgorithmOid = py.PrivateKeyAlgorithm.Algorithm.Id;
		if (keyAlgorithmOid.Equals("1.2.840.113549.1.1.1")) {
			byte[] by = StringHelper.Copy(py.PrivateKey.Data);
			py = new PrivateKeyInfo();
			py.Version.Number = 0;
			py.PrivateKeyAlgorithm.Algorithm.Id = keyAlgorithmOid;
			py.PrivateKey.Data = by;
			return StringHelper.Copy(py.Encode());
		}
		else
			if (keyAlgorithmOid.Equals("1.2.840.10040.4.1")) {
				byte[] by = StringHelper.Copy(py.PrivateKey.Data);
				return StringHelper.Copy((new PrivateKeyInfo() {
					Version = {
						Number = 0
					},
					PrivateKeyAlgorithm = py.PrivateKeyAlgorithm,
					PrivateKey = {
						Data = by
					}
				}.Encode()));
			}
			else
				if (keyAlgorithmOid.Equals("1.2.840.10045.2.1")) {
					byte[] by = StringHelper.Copy(py.PrivateKey.Data);
					return StringHelper.Copy((new PrivateKeyInfo() {
						Version = {
							Number = 0
						},
						PrivateKeyAlgorithm = py.PrivateKeyAlgorithm,
						PrivateKey = {
							Data = by
						}
					}.Encode()));
				} else
					if (keyAlgorithmOid.Equals("1.3.101.112") ||
					    keyAlgorithmOid.Equals("1.3.101.113")) {
						byte[] by = StringHelper.Copy(py.PrivateKey.Data);
						PrivateKeyInfo result = new PrivateKeyInfo() {
							Version = {
								Number = 1
							},
							PrivateKeyAlgorithm = py.PrivateKeyAlgorithm,
							PrivateKey = {
								Data = by
							}
						};
						// When the input has no public key, one is computed: the private key field
						// holds an OCTET STRING with the raw key, the curve is set from the
						// algorithm identifier, and the result is written with tag byte 129
						// (0x81).
						if(py.PublicKey == null || py.PublicKey.Length == 0){
							EcCurveKey curveKey = new EcCurveKey();
							curveKey.SetCurve(py.PrivateKeyAlgorithm.Algorithm.Id);
							AsnWriter keyReader = new AsnWriter(by);
							curveKey.PrivateKey = keyReader.ReadOctetString();
							curveKey.ComputePublicKey();
							AsnWriter publicKeyWriter = new AsnWriter();
							publicKeyWriter.WriteTagged(curveKey.PublicKey, 129);
							py.PublicKey= publicKeyWriter.ToArray();
						}
						result.PublicKey = py.PublicKey;
						return StringHelper.Copy(result.Encode());
					}
		return null;
	}

	/// <summary>
	/// Reads an EncryptedPrivateKeyInfo from the encoded key bag and decrypts its data with the
	/// same empty-password handling used for the store's bags.
	/// </summary>
	private byte[] DecryptPrivateKeyInfo(byte[] data) {
		EncryptedPrivateKeyInfo encryptedInfo = new EncryptedPrivateKeyInfo();
		encryptedInfo.Read(new ByteArrayInput(data));
		return DecryptData(encryptedInfo.EncryptedData, encryptedInfo.EncryptionAlgorithm);
	}

	public override bool HasChannel(string localKeyId) {
		// With AllowFallbackKey set, this is true for any id once at least one key exists.
		return FindKeyEntry(localKeyId) != null;
	}

	public override string GetChannelName(string localKeyId) {
		// Friendly name of the matched or fallback entry, or an empty string when there is none.
		Pkcs12Entry entry = FindKeyEntry(localKeyId);
		if (entry != null)
			return entry.FriendlyName;
		else return "";
	}

	/// <summary>
	/// Reports the key type of the first key entry only: 1 RSA, 2 DSA, 3 EC, 4 EdDSA, and -1 when
	/// there are no entries or the algorithm is none of these. The key is decrypted on every call
	/// and keyAlgorithmOid is set; decryption errors propagate as thrown, whereas the key accessors
	/// rewrap them as code 289.
	/// </summary>
	public override int GetChannelCount(){
		if (keyEntries.Count > 0) {
			Pkcs12Entry firstEntry = (Pkcs12Entry)keyEntries[0];
			KeyBag keyBag = firstEntry.EncryptedKey;
			// A plain entry is encoded as it is, without rebuilding, since only its algorithm
			// identifier is read.
			byte[] keyInfoBytes = keyBag != null ? DecryptPrivateKeyInfo(keyBag.Encode()) : firstEntry.PlainKey.Encode();
			PrivateKeyInfo keyInfo = new PrivateKeyInfo();
			keyInfo.Decode(keyInfoBytes);
			keyAlgorithmOid = keyInfo.PrivateKeyAlgorithm.Algorithm.Id;
			if (keyAlgorithmOid.Equals("1.2.840.113549.1.1.1")) {
				//RSA
				return 1;
			}
			else
				if (keyAlgorithmOid.Equals("1.2.840.10040.4.1")) {
								//DSA
								return 2;
				}
				else
					if (keyAlgorithmOid.Equals("1.2.840.10045.2.1")) {
									//ECDSA
									return 3;
					}
					else
						if (keyAlgorithmOid.Equals("1.3.101.112") || keyAlgorithmOid.Equals("1.3.101.113")){
										//EDDSA
										return 4;
						}
		}
		return -1;
	}

	/// <summary>
	/// Builds a private key object for the matched entry: a plain entry is used directly, an
	/// encrypted one is decrypted and decoded. RSA fields and DSA values are turned into numbers
	/// with sign 1 from each field's bytes. EC uses loader type 3, and the EdDSA and EDDH
	/// identifiers use type 4, each with the full PKCS#8 bytes. Unknown algorithms return null, and
	/// any error becomes code 289.
	/// </summary>
	public override PrivateKeyBlob GetChannelProvider(string localKeyId) {
		Pkcs12Entry entry = FindKeyEntry(localKeyId);
		if (entry == null)
			throw new SshException(289, "Unable to parse private key");
		try {
			byte[] keyInfoBytes = null;
			PrivateKeyInfo keyInfo = null;
			if (entry.EncryptedKey != null) {
				keyInfoBytes = DecryptPrivateKeyInfo(entry.EncryptedKey.Encode());
			}
			else if (entry.PlainKey != null) {
				keyInfo = entry.PlainKey;
				keyInfoBytes = keyInfo.Encode();
			}
			if(keyInfo == null){
				keyInfo = new PrivateKeyInfo();
				keyInfo.Decode(keyInfoBytes);
			}
			keyAlgorithmOid = keyInfo.PrivateKeyAlgorithm.Algorithm.Id;
			if (keyAlgorithmOid.Equals("1.2.840.113549.1.1.1")) { // RSA
				RsaKeyStructure rsaKey = new RsaKeyStructure();
				rsaKey.Decode(keyInfo.PrivateKey.Data);
				KeyParameters rsaParams = new RsaKeyParameters(new BigNumber(1, rsaKey.Modulus.Data), new BigNumber(1, rsaKey.PublicExponent.Data), new BigNumber(1, rsaKey.PrivateExponent.Data), new BigNumber(1, rsaKey.Prime1.Data), new BigNumber(1, rsaKey.Prime2.Data), new BigNumber(1, rsaKey.Exponent1.Data), new BigNumber(1, rsaKey.Exponent2.Data), new BigNumber(1, rsaKey.Coefficient.Data));
				return CertificateBuilder.GetKeyFactory("RSA").GeneratePrivate(rsaParams);
			}
			else
				if (keyAlgorithmOid.Equals("1.2.840.10040.4.1")) { // DSA
					DsaKeyStructure dsaKey = new DsaKeyStructure();
					// DSA domain parameters P, Q and G come from the algorithm parameters; the
					// private value comes from the private key field.
					dsaKey.Decode(keyInfo.PrivateKeyAlgorithm.Parameters.Encode());
					DsaPrivateValue privateValue = new DsaPrivateValue();
					privateValue.Decode(keyInfo.PrivateKey.Data);

					// Arguments are passed in the order private value, P, G, Q.
					KeyParameters dsaParams = new DsaKeyParameters2(new BigNumber(1, privateValue.Data),
					                                                new BigNumber(1, dsaKey.P.Data),
					                                                new BigNumber(1, dsaKey.G.Data),
					                                                new BigNumber(1, dsaKey.Q.Data));
					return CertificateBuilder.GetKeyFactory("DSA").GeneratePrivate(dsaParams);
				}
				else
					if (keyAlgorithmOid.Equals("1.2.840.10045.2.1")) { // EC
						KeyHandle keyHandle = new KeyHandle();
						CertificateBuilder.LoadKey(keyHandle, (byte)3, keyInfoBytes);
						return CertificateBuilder.CreateKey(keyHandle, Filter).ToPrivateKey();
					}
					else
						if (keyAlgorithmOid.Equals("1.3.101.112") || keyAlgorithmOid.Equals("1.3.101.113")) {//EDDSA_25519 or EDDSA_448
							KeyHandle keyHandle = new KeyHandle();
							CertificateBuilder.LoadKey(keyHandle, (byte)4, keyInfoBytes);
							return CertificateBuilder.CreateKey(keyHandle, Filter).ToPrivateKey();
						}
						else
							if (keyAlgorithmOid.Equals("1.3.101.110") || keyAlgorithmOid.Equals("1.3.101.111")) {//EDDH_25519 or EDDH_448
								KeyHandle keyHandle = new KeyHandle();
								CertificateBuilder.LoadKey(keyHandle, (byte)4, keyInfoBytes);
								return CertificateBuilder.CreateKey(keyHandle, Filter).ToPrivateKey();
							}
			return null;
		}
		catch (System.Exception) {
			throw new SshException(289, "Unable to parse private key");
		}
	}

	/// <summary>
	/// Sends each certificate to the sink in list order as PEM, with subject, issuer and serial
	/// number. The key flag is HasChannel of the record's Subject, which holds the local key id
	/// attribute, so it is true when a key with that id exists, or when any key exists while
	/// AllowFallbackKey is set.
	/// </summary>
	public override async System.Threading.Tasks.Task SendRequestAsync(CertificateSink sink, System.Threading.CancellationToken cancellationToken) {
		for (int i = 0; i < Certificates.Count; i++) {
            CertificateInfo2 certificate  = ((CertificateRecord)Certificates[i]).Certificate;
			var pem  = StringHelper.ToPem(GetRawCertificate(certificate), "CERTIFICATE");
			await sink.AddCertificateAsync(pem, CertificateBase.GetSubjectName(certificate), GetIssuerName(certificate), GetSerialNumber(certificate), HasChannel(((CertificateRecord)Certificates[i]).Subject), cancellationToken).ConfigureAwait(false);
		}
	}

	/// <summary>
	/// Uses the same selection rule as EncodeChannelData but first sorts the shared Certificates
	/// list in place, which also changes the order SendRequestAsync later uses. Returns null when
	/// nothing matches, otherwise the key material that GetCertificateKey gives for the selected
	/// certificate.
	/// </summary>
	public override KeyMaterial CreateChannelHandle(string subject, Byte[] rawCertificate) {
		CertificateRecord selected = null;
		CertificateBuilder.SortCertificates(Certificates); // Sort cert
		for (int i = 0; i < Certificates.Count; i++) {
			CertificateRecord c = (CertificateRecord)Certificates[i];
			if (subject.Equals("*")) selected = c;
			else
				if (CertificateBuilder.NormalizeDistinguishedName(CertificateBase.GetSubjectName(c.Certificate)).IndexOf(CertificateBuilder.NormalizeDistinguishedName(subject), StringComparison.Ordinal) > -1)
					selected = c;
			if (StringHelper.ArraysEqual(rawCertificate, GetRawCertificate(c.Certificate))) selected = c;
		}
		if(selected == null) return null;
		return GetCertificateKey(selected.Certificate);
	}

	/// <summary>
	/// Creates a new store from the arguments and the current Password. For StoreType 2,
	/// CertificateData holds the file name bytes from SetChannelInfo and the store is written to
	/// that file; otherwise it replaces CertificateData in memory. Parsed certificates and keys are
	/// not reloaded here. Any failure is rethrown as code 291 with the original message.
	/// </summary>
	public override void OpenChannel(string subject, int keyType, int serialNumber, int validity, CertificateHandle issuer, CertificateInfo issuerInfo, CertificateModel.AlgorithmList extensions, string reserved, int flags, string setting1, string setting2, string setting3, string setting4) {
		try {
			byte[] storeBytes = CertificateBuilder.CreatePrivateKeyBytes(subject,
			                        keyType,
			                        Password,
			                        serialNumber,
			                        validity,
			                        issuer,
			                        issuerInfo,
			                        extensions,
			                        flags,
			                        setting1,
			                        setting2,
			                        setting3,
			                        setting4);
			if(StoreType == 2){
				CertificateModel.LocalFileWriter writer = new CertificateModel.LocalFileWriter(StringHelper.ToRawString(CertificateData));
				writer.Write(storeBytes);
				writer.Close();
			}
			else {
				CertificateData= StringHelper.Copy(storeBytes);
			}
		}
		catch (System.Exception e) {
			throw new SshException(291, SshException.GetMessage(e));
		}
	}

} //Pkcs12Store
} //FileTransfer
