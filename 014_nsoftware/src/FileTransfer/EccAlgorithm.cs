/*
 * Provides elliptic-curve signing, verification, key agreement and ECIES encryption, all working
 * on the EcCurveKey held in _key. Each operation branches on the key type. Edwards keys go to the
 * Ed25519 and Ed448 routines, X25519 and X448 keys go to EdwardsMath, and other curves use
 * LargeInteger ECDSA and scalar multiplication over one of two field kinds. Key agreement computes
 * a shared secret with DeriveSharedSecret and passes it to a hash or HMAC KDF, a labelled
 * HkdfDerive call, or a one-round concatenation KDF. ECIES keeps state between calls:
 * InitializeEcies runs first, then any number of EncryptBlocks or DecryptBlocks calls, then one
 * FinishEncryption or FinishDecryption. The cipher, HMAC, unprocessed bytes and ephemeral-key
 * header live in fields between those calls, while EncryptData, DecryptData and the XOR mode each
 * handle a whole message in one call.
 */
using System;
using System.Security.Cryptography;


namespace FileTransfer
{
	/// <summary>
	/// Derives from AsymmetricAlgorithm so it can stand where that base type is expected; the XML
	/// overrides do nothing, and key material moves through SetCurve, GetParameters,
	/// ExportParameters and ImportParameters.
	/// </summary>
	internal class EccAlgorithm : System.Security.Cryptography.AsymmetricAlgorithm
	{
		// Factory methods
		//

		public static System.Security.Cryptography.AsymmetricAlgorithm CreateDefault()
		{
			return CreateByName("ECC");
		}

		public static System.Security.Cryptography.AsymmetricAlgorithm CreateByName(string name)
		{
			// The match is exact and case-sensitive, so "ecc" or " ECC" reaches the exception; a
			// null name throws NullReferenceException from Equals before either branch.
			if (name.Equals("ECC") == true)
			{
				return new EccAlgorithm();
			}
			else
			{
				throw new System.Security.Cryptography.CryptographicException("ECC implementation " + name + " is not supported.");
			}
		}
		//

		// Algorithm identifiers
		//
		private const int EncryptionAes = 0;
		/// <summary>
		/// Encryption identifiers taken by the encryptionAlgorithm argument of InitializeEcies: 0
		/// and 1 run CBC with an HMAC, 3 runs AES-GCM whose tag replaces the HMAC, and 2 derives an
		/// XOR key stream exactly as long as the message.
		/// </summary>
		private const int EncryptionTripleDes = 1;
		private const int EncryptionXor = 2;
		private const int EncryptionAesGcm = 3;

		/// <summary>
		/// Hash identifiers used twice: InitializeEcies accepts all six for the HMAC, while
		/// SetupEciesKeys accepts only 0 to 4 for the KDF hash and rejects 5.
		/// </summary>
		private const int HashSha1 = 0;
		private const int HashSha224 = 1;
		private const int HashSha256 = 2;
		private const int HashSha384 = 3;
		private const int HashSha512 = 4;
		private const int HashRipemd160 = 5;

		/// <summary>
		/// kdf values for DeriveKeyP1363: 12 runs the labelled derivation with a 48-byte result, 99
		/// returns the raw shared secret, and any other value goes to Kdf1, where 7 to 11 select a
		/// keyed HMAC.
		/// </summary>
		private const int KdfTls12 = 12;
		private const int KdfNone = 99;

		/// <summary>
		/// Compared with CurveDomain2.FieldType to pick ModularExponentLadder for one field kind
		/// and ModularSequenceSolve for the other; any other value throws "Unsupported field".
		/// </summary>
		private const int FieldTypePrime = 24577;
		private const int FieldTypeBinary = 24578;

		/// <summary>
		/// Byte lengths. GcmTagLength is appended by GCM encryption and is also the default GCM
		/// second key part; Ed25519SignatureLength (64) also serves as the required TLS seed length
		/// and the prehash length in both ph signers and verifiers.
		/// </summary>
		private const int GcmTagLength = 16;
		private const int Ed25519SignatureLength = 64;
		private const int Ed448SignatureLength = 114;
		/// <summary>
		/// Schnorr layout: a 144-byte secret key holds the 56-byte scalar encoding at 0, the
		/// 56-byte public encoding at 56 and the 32-byte seed at SchnorrSeedOffset (112); that
		/// offset is also the minimum signature length, 56 bytes of nonce point plus 56 of
		/// response.
		/// </summary>
		private const int SchnorrPublicKeyLength = 56;
		private const int SchnorrScalarLength = 56;
		private const int SchnorrSecretKeyLength = 144;
		private const int SchnorrSeedOffset = 112;

		/// <summary>
		/// Messages for the length checks in the Edwards and Schnorr routines; each is thrown as a
		/// CryptographicException.
		/// </summary>
		private const string ErrorBadKeyLength = "Bad key parameter length";
		private const string ErrorBadPublicKeyLength = "Bad public key parameter length";
		private const string ErrorBadSecretKeyLength = "Bad secret key parameter length";
		private const string ErrorBadSignatureLength = "Bad signature parameter length";
		private const string ErrorBadMessageHashLength = "Bad message hash length";
		private const string ErrorBadContextLength = "Bad context parameter length";

		// Instance fields
		//

		private EcCurveKey _key = new EcCurveKey();

		/// <summary>
		/// _key (declared above) is the working key that every operation reads. _keySize is in bits
		/// and sets the AES and AES-GCM key length as _keySize / 8, so the default 256 gives 32
		/// bytes; InitializeEcies overwrites it.
		/// </summary>
		private int _keySize = 256;
		/// <summary>
		/// Padding for the CBC ciphers set up in SetupEciesKeys; the GCM cipher is initialized with
		/// PaddingMode.None instead.
		/// </summary>
		private System.Security.Cryptography.PaddingMode _padding = System.Security.Cryptography.PaddingMode.PKCS7;
		/// <summary>
		/// Governs three choices: the ephemeral key is prepended to the shared secret before the
		/// non-GCM KDF, the XOR layout takes the MAC key before the key stream, and ComputeMac
		/// appends the bit length of the shared info.
		/// </summary>
		private bool _standardMode = true;

		/// <summary>
		/// Read only by SignEcdsa: 0 produces raw r followed by s, any other value the
		/// KeyNormalizer encoding.
		/// </summary>
		private int _signatureFormat;
		/// <summary>
		/// Passed to EcCurveKey.IsValid by both ImportParameters and ValidateKey, so one setting
		/// governs import and every later operation.
		/// </summary>
		private bool _validatePrivate;
		/// <summary>
		/// When set, the digest is reduced modulo the order instead of shifted, but only together
		/// with format 1 when signing or a decodable signature when verifying.
		/// </summary>
		private bool _reduceHashModOrder;

		/// <summary>
		/// ECIES settings stored by InitializeEcies and read by SetupEciesKeys, which runs during
		/// initialization when encrypting in a block mode, when the header is complete in
		/// DecryptBlocks, or inside the XOR methods.
		/// </summary>
		private int _kdfHashAlgorithm;
		private int _encryptionAlgorithm;
		private int _macKeyBits;
		private int _kdfCounterStart;
		private bool _useCofactor;
		private byte[] _kdfSharedInfo;
		private byte[] _macSharedInfo;
		private byte[] _iv;
		/// <summary>
		/// Per-message ECIES state. The cipher and HMAC objects and their algorithm names are
		/// created by InitializeEcies and SetupEciesKeys, and dropped by FinishEncryption and the
		/// XOR methods.
		/// </summary>
		private SymmetricCipher _cipher;
		private string _cipherName;
		private HmacHasher _hmac;
		private string _hmacName;
		/// <summary>
		/// Serves two roles. When encrypting, it holds the encoded ephemeral public key until that
		/// key is written as the output header. When decrypting, it accumulates the incoming header
		/// until it reaches _ephemeralKeyLength bytes. _pending carries unprocessed bytes between
		/// block calls.
		/// </summary>
		private byte[] _ephemeralKey;
		private byte[] _pending;
		private int _ephemeralKeyLength;
		/// <summary>
		/// _useAlternateKdf picks Kdf2Modulo over Kdf2 on the non-GCM path; _skipMacKey leaves the
		/// MAC key unfilled from the derived bytes.
		/// </summary>
		private bool _useAlternateKdf;
		private bool _skipMacKey;
		//
		// Public methods
		//

		public EccAlgorithm()
		{
		}

		/// <summary>
		/// VerifyEcdsa ignores this setting and detects the format by trying
		/// KeyNormalizer.TryDecode, falling back to a raw split.
		/// </summary>
		public void SetSignatureFormat(int format)
		{
			_signatureFormat = format;
		}

		public void SetValidatePrivate(bool validate)
		{
			_validatePrivate = validate;
		}

		public bool GetValidatePrivate()
		{
			return _validatePrivate;
		}

		/// <summary>
		/// Changes the curve id of the current key object in place without regenerating its other
		/// parts; ExportParameters generates a key on this curve only when no public key is
		/// present.
		/// </summary>
		public void SetCurve(int curve)
		{
			_key.CurveId = curve;
		}

		public int GetCurve()
		{
			return _key.CurveId;
		}

		// Common ALG methods
		//

		// This is stubbed as it is not used, but it is required to be defined
		//
		public override void FromXmlString(string xmlString)
		{
		}

		// This is stubbed as it is not used, but it is required to be defined
		//
		public override string ToXmlString(bool includePrivateParameters)
		{
			return "";
		}

		// ECC methods
		//

		public EcCurveKey GetParameters()
		{
			// Returns the working key itself, not a copy, so changes made through the returned
			// object change what every later operation uses.
			return _key;
		}

		/// <summary>
		/// Returns a fresh copy. If no public key is set yet, a new key pair is generated on the
		/// current curve and replaces _key, so the first export changes the object's state.
		/// </summary>
		public EcCurveKey ExportParameters(bool includePrivate)
		{
			if (_key.HasPublicKey() == false)
			{
				_key = EcCurveKey.Generate(_key.CurveId);
			}
			EcCurveKey result = new EcCurveKey();
			result.CopyFrom(_key, includePrivate);
			return result;
		}

		public void ImportParameters(EcCurveKey parameters)
		{
			// Whether the private part is checked depends on SetValidatePrivate. CopyFrom with
			// true copies every part into the existing _key object rather than replacing it.
			if (parameters.IsValid(_validatePrivate) == false)
			{
				throw new System.Security.Cryptography.CryptographicException("Specified ECC parameters are invalid.");
			}
			_key.CopyFrom(parameters, true);
		}

		public byte[] SignDataWithHash(byte[] data, string hashAlgorithm)
		{
			// Edwards keys sign the raw data in the pure form with an empty context and ignore
			// hashAlgorithm; other curves hash with HashContext.Compute and sign the digest
			// through SignHash.
			if (_key.IsEdwards() != false)
			{
				return EdDsaSign(data, false, EmptyBytes);
			}
			else
			{
				return SignHash(HashContext.Compute(hashAlgorithm, data));
			}
		}

		public byte[] SignDataSha256(byte[] data)
		{
			if (_key.IsEdwards() != false)
			{
				return EdDsaSign(data, false, EmptyBytes);
			}
			else
			{
				// Same split as SignDataWithHash, with SHA-256 fixed for the non-Edwards path.
				System.Security.Cryptography.HashAlgorithm hasher = new Sha256Hasher();
				return SignHash(hasher.ComputeHash(data));
			}
		}

		public bool VerifyDataSha256(byte[] data, byte[] signature)
		{
			if (_key.IsEdwards() != false)
			{
				return EdDsaVerify(data, signature, false, EmptyBytes);
			}
			else
			{
				System.Security.Cryptography.HashAlgorithm hasher = new Sha256Hasher();
				return VerifyHash(hasher.ComputeHash(data), signature);
			}
		}

		public bool VerifyDataWithHash(byte[] data, byte[] signature, System.Security.Cryptography.HashAlgorithm hasher)
		{
			// Edwards keys are verified over the raw data, as in VerifyDataSha256.
			if (_key.IsEdwards() != false)
			{
				return EdDsaVerify(data, signature, false, EmptyBytes);
			}
			return VerifyHash(hasher.ComputeHash(data), signature);
		}

		public byte[] SignHash(byte[] hash)
		{
			// Edwards keys treat the input as a finished digest and take the prehash variants,
			// which require exactly 64 bytes; the null and key checks below apply only to other
			// curves.
			if (_key.IsEdwards() != false)
			{
				return EdDsaSign(hash, true, EmptyBytes);
			}
			if (hash == null)
			{
				throw new System.ArgumentNullException("rgbHash");
			}
			// X and Y must both be set even though the signature itself is computed from D and the
			// domain; VerifyHash makes the same check.
			if (_key.X == null || _key.Y == null)
			{
				throw new System.Security.Cryptography.CryptographicException("Specified ECC parameters are invalid.");
			}
			if (_key.D == null)
			{
				throw new System.Security.Cryptography.CryptographicException("Cannot sign without a private key.");
			}
			return SignEcdsa(hash);
		}

		public bool VerifyHash(byte[] hash, byte[] signature)
		{
			if (_key.IsEdwards() != false)
			{
				// Edwards verification here also takes the prehash path, so it matches signatures
				// made by SignHash and not those made by SignDataSha256.
				return EdDsaVerify(hash, signature, true, EmptyBytes);
			}
			if (hash == null)
			{
				throw new System.ArgumentNullException("rgbHash");
			}
			if (signature == null)
			{
				throw new System.ArgumentNullException("rgbSignature");
			}
			if (_key.X == null || _key.Y == null)
			{
				throw new System.Security.Cryptography.CryptographicException("Specified ECC parameters are invalid.");
			}
			return VerifyEcdsa(hash, signature);
		}

		public byte[] DeriveKey(EcCurveKey publicKey, int kdf, byte[] label, byte[] seed, byte[] hmacKey)
		{
			return DeriveKeyP1363(publicKey, kdf, label, seed, hmacKey);
		}

		public byte[] DeriveKeyConcat(EcCurveKey publicKey, string hashAlgorithm, byte[] algorithmId, byte[] partyUInfo, byte[] partyVInfo, byte[] suppPubInfo, byte[] suppPrivInfo)
		{
			// A null or empty name falls back to SHA256; any other name goes unchanged to
			// HashContext.SetAlgorithm.
			if (hashAlgorithm == null || hashAlgorithm.Length == 0)
			{
				hashAlgorithm = "SHA256";
			}
			return DeriveKeyConcatInternal(publicKey, hashAlgorithm, algorithmId, partyUInfo, partyVInfo, suppPubInfo, suppPrivInfo);
		}
		//
		// Method overrides and properties
		//

		public override string SignatureAlgorithm
		{
			get
			{
				return "ECDsa";
			}
		}

		public override string KeyExchangeAlgorithm
		{
			get
			{
				return null;
			}
		}

		~EccAlgorithm()
		{
		}

		protected override void Dispose(bool disposing)
		{
		}
		//
		// Private methods
		//

		private void ValidateKey()
		{
			// The curve is checked before the key, so an unknown curve is reported as "Invalid
			// curve parameters" rather than as an invalid key. SignEcdsa, VerifyEcdsa and both
			// key-derivation paths call this before any arithmetic.
			if (_key.GetCurve() == null || _key.GetCurve().IsValid() == false)
			{
				throw new System.Security.Cryptography.CryptographicException("Invalid curve parameters");
			}
			if (_key.IsValid(_validatePrivate) == false)
			{
				throw new System.Security.Cryptography.CryptographicException("The key is invalid");
			}
		}

		// ECDSA/DSA sign and verify
		//
		private byte[] SignEcdsa(byte[] hash)
		{
			// baseXData and baseYData are read from domain.A and domain.B, and coefAData and
			// coefBData from domain.Gx and domain.Gy. The calls below pass them by position, so
			// the argument order in each call decides what the routine receives.
			CurveDomain2 domain = _key.GetCurve();
			byte[] orderData = domain.Order;
			byte[] primeData = domain.Prime;
			byte[] secretData = _key.D;
			byte[] baseXData = domain.A;
			byte[] baseYData = domain.B;
			byte[] coefAData = domain.Gx;
			byte[] coefBData = domain.Gy;
			int curveParam = domain.Degree;
			int fieldType = domain.FieldType;
			// Any null or empty part throws before ValidateKey, so a key without D never reaches
			// the arithmetic.
			if (orderData == null || orderData.Length == 0 || primeData == null || primeData.Length == 0 || secretData == null || secretData.Length == 0 || baseXData == null || baseXData.Length == 0 || baseYData == null || baseYData.Length == 0 || coefAData == null || coefAData.Length == 0 || coefBData == null || coefBData.Length == 0)
			{
				throw new System.Security.Cryptography.CryptographicException("Bad key material.");
			}
			ValidateKey();
			LargeInteger digest = new LargeInteger();
			LargeInteger coefA = new LargeInteger();
			LargeInteger coefB = new LargeInteger();
			LargeInteger baseX = new LargeInteger();
			LargeInteger baseY = new LargeInteger();
			LargeInteger order = new LargeInteger();
			LargeInteger prime = new LargeInteger();
			LargeInteger secret = new LargeInteger();
			LargeInteger r = new LargeInteger();
			LargeInteger s = new LargeInteger();
			LargeInteger pointX = new LargeInteger();
			LargeInteger pointY = new LargeInteger();
			LargeInteger k = new LargeInteger();
			LargeInteger kInverse = new LargeInteger();
			LargeInteger temp = new LargeInteger();
			// load field prime and group order
			LargeInteger.FromByteRange(primeData, 0, primeData.Length, prime);
			LargeInteger.FromByteRange(orderData, 0, orderData.Length, order);
			// load curve coefficients
			CurveDomain2.LoadElement(coefAData, prime, ref coefA);
			CurveDomain2.LoadElement(coefBData, prime, ref coefB);
			// load base point coords
			CurveDomain2.LoadElement(baseXData, prime, ref baseX);
			CurveDomain2.LoadElement(baseYData, prime, ref baseY);
			// Truncate message hash to group order bit length
			// Section 4.1.3 Step 5 of SEC1 v2
			int orderLength = (LargeInteger.BitLength(order) + 7) / 8;
			LargeInteger.FromByteRange(hash, 0, hash.Length, digest);
			LargeInteger.FromByteRange(secretData, 0, secretData.Length, secret);
			byte[] rBytes, sBytes, signature;
			// Format 0 always takes the shift branch. The shift keeps the leftmost order-length
			// bits: a 64-byte digest against a 256-bit order gives 512 - 256 = 256, while a digest
			// shorter than the order gives a negative shift and is used whole.
			if (_signatureFormat == 1 && _reduceHashModOrder)
			{
				if (LargeInteger.IsGreater(digest, order) == true)
				{
					LargeInteger.Remainder(digest, order, ref temp);
					LargeInteger.Assign(ref digest, temp);
				}
			}
			else
			{
				int shift = hash.Length * 8 - LargeInteger.BitLength(order);
				if (shift > 0)
				{
					LargeInteger.ShiftRight(digest, shift);
				}
			}
			// Draw k, reduce it modulo the order, and turn a zero remainder into 1 through AddWord
			// on temp; then multiply and repeat until x mod n is non-zero. FillRandom is asked for
			// (orderLength + 3) / 4 units, so a 32-byte order gives 8.
			do
			{
				LargeInteger.FillRandom(k, (orderLength + 3) / 4);
				LargeInteger.Remainder(k, order, ref temp);
				if (LargeInteger.IsZero(temp) == true)
				{
					LargeInteger.AddWord(temp, 1, k);
				}
				else
				{
					LargeInteger.Assign(ref k, temp);
				}
				// The prime path passes coefA, coefB, prime, baseX and k; the binary path also
				// passes baseY. Both write the resulting coordinates into pointX and pointY.
				if (fieldType == FieldTypePrime)
				{
					BinaryFieldOps.ModularExponentLadder(coefA, coefB, prime, baseX, k, curveParam, ref pointX, ref pointY);
				}
				else if (fieldType == FieldTypeBinary)
				{
					BinaryFieldOps.ModularSequenceSolve(coefA, coefB, baseX, baseY, prime, k, curveParam, ref pointX, ref pointY);
				}
				else
				{
					throw new System.Security.Cryptography.CryptographicException("Unsupported field");
				}
				LargeInteger.Remainder(pointX, order, ref r);
			}
			while (LargeInteger.IsZero(r) == true);
			// s = k^-1 * (e + d * r) mod n
			LargeInteger.ModInverse(k, order, ref temp, ref kInverse);
			// pointY and pointX are reused here as scratch for d·r, e + d·r and the product with
			// k⁻¹, so their point values are gone after this step.
			LargeInteger.Multiply(secret, r, ref pointY);
			LargeInteger.Add(pointY, digest, pointX);
			LargeInteger.Multiply(pointX, kInverse, ref pointY);
			LargeInteger.Remainder(pointY, order, ref s);

			// signature is (r, s) - each one is as long as the group order
			//
			rBytes = BinaryFieldOps.ToFixedLengthBytes(r, orderLength);
			sBytes = BinaryFieldOps.ToFixedLengthBytes(s, orderLength);
			// The raw form is r followed by s, each converted to orderLength bytes, so a 256-bit
			// order gives 32 + 32 bytes; that even split is what VerifyEcdsa's fallback expects.
			if (_signatureFormat == 0)
			{
				// raw format
				signature = new byte[rBytes.Length + sBytes.Length];
				System.Array.Copy(rBytes, 0, signature, 0, rBytes.Length);
				System.Array.Copy(sBytes, 0, signature, rBytes.Length, sBytes.Length);
			}
			else
			{
				// ASN.1 format
				signature = KeyNormalizer.Encode(rBytes, sBytes);
			}
			return signature;
		}

		private bool VerifyEcdsa(byte[] hash, byte[] signature)
		{
			// The format is detected from the bytes rather than from _signatureFormat. If
			// KeyNormalizer.TryDecode fails, the buffer is split in half and the second half takes
			// any odd byte, so 65 bytes give 32 and 33.
			CurveDomain2 domain = _key.GetCurve();
			ValidateKey();
			// convert signature format to 2 BigInt values
			SignatureValues values = new SignatureValues();
			bool isEncoded = KeyNormalizer.TryDecode(signature, values);
			if (isEncoded == false)
			{
				int half = signature.Length / 2;
				int rest = signature.Length - half;
				// Only an empty signature makes rest zero; a 1-byte signature continues with an
				// empty R.
				if (rest <= 0)
				{
					return false;
				}
				values.R = new byte[half];
				values.S = new byte[rest];
				System.Array.Copy(signature, 0, values.R, 0, half);
				System.Array.Copy(signature, half, values.S, 0, rest);
			}
			byte[] orderData = domain.Order;
			byte[] primeData = domain.Prime;
			byte[] baseXData = domain.A;
			byte[] baseYData = domain.B;
			byte[] coefAData = domain.Gx;
			byte[] coefBData = domain.Gy;
			byte[] publicXData = _key.X;
			byte[] publicYData = _key.Y;
			int curveParam = domain.Degree;
			int fieldType = domain.FieldType;
			// validate key material
			if (orderData == null || orderData.Length == 0 || primeData == null || primeData.Length == 0 || baseXData == null || baseXData.Length == 0 || baseYData == null || baseYData.Length == 0 || coefAData == null || coefAData.Length == 0 || coefBData == null || coefBData.Length == 0 || publicXData == null || publicXData.Length == 0 || publicYData == null || publicYData.Length == 0)
			{
				throw new System.Security.Cryptography.CryptographicException("Bad key material.");
			}
			LargeInteger digest = new LargeInteger();
			LargeInteger coefA = new LargeInteger();
			LargeInteger coefB = new LargeInteger();
			LargeInteger baseX = new LargeInteger();
			LargeInteger baseY = new LargeInteger();
			LargeInteger order = new LargeInteger();
			LargeInteger prime = new LargeInteger();
			LargeInteger publicX = new LargeInteger();
			LargeInteger publicY = new LargeInteger();
			LargeInteger r = new LargeInteger();
			LargeInteger s = new LargeInteger();
			LargeInteger w = new LargeInteger();
			LargeInteger x1 = new LargeInteger();
			LargeInteger y1 = new LargeInteger();
			LargeInteger x2 = new LargeInteger();
			LargeInteger y2 = new LargeInteger();
			LargeInteger u1 = new LargeInteger();
			LargeInteger u2 = new LargeInteger();
			LargeInteger temp = new LargeInteger();
			LargeInteger.FromByteRange(primeData, 0, primeData.Length, prime);
			LargeInteger.FromByteRange(orderData, 0, orderData.Length, order);
			CurveDomain2.LoadElement(coefAData, prime, ref coefA);
			CurveDomain2.LoadElement(coefBData, prime, ref coefB);
			CurveDomain2.LoadElement(baseXData, prime, ref baseX);
			CurveDomain2.LoadElement(baseYData, prime, ref baseY);
			// Public coordinates longer than the field's byte length are refused, even when the
			// extra bytes are leading zeros: with a 256-bit prime, fieldLength is 32, so a 33-byte
			// X returns false.
			int fieldLength = (LargeInteger.BitLength(prime) + 7) / 8;
			if (publicXData.Length > fieldLength || publicYData.Length > fieldLength)
			{
				return false;
			}
			CurveDomain2.LoadElement(publicXData, prime, ref publicX);
			CurveDomain2.LoadElement(publicYData, prime, ref publicY);
			// Truncation below follows the signing rule, except that the modulo-order branch
			// depends on whether the signature decoded as encoded, not on _signatureFormat.
			LargeInteger.FromByteRange(hash, 0, hash.Length, digest);
			// R and S come from the decoded or split signature; their byte lengths are not
			// limited, only their values by the range check below, which rejects zero and anything
			// greater than the order.
			LargeInteger.FromByteRange(values.R, 0, values.R.Length, r);
			LargeInteger.FromByteRange(values.S, 0, values.S.Length, s);
			// Truncate hash value to curve order length
			if (isEncoded && _reduceHashModOrder)
			{
				if (LargeInteger.IsGreater(digest, order) == true)
				{
					LargeInteger.Remainder(digest, order, ref temp);
					LargeInteger.Assign(ref digest, temp);
				}
			}
			else
			{
				int shift = hash.Length * 8 - LargeInteger.BitLength(order);
				if (shift > 0)
				{
					LargeInteger.ShiftRight(digest, shift);
				}
			}
			// Verify that r and s are in [1, n-1]. If not, then output "invalid" and stop.
			if (LargeInteger.IsGreater(r, order) || LargeInteger.IsGreater(s, order) || LargeInteger.IsZero(r) || LargeInteger.IsZero(s))
			{
				return false;
			}
			// w = s⁻¹ mod n, u1 = e·w mod n and u2 = r·w mod n; the two scalar multiplications and
			// the combination step use u1 with the domain values and u2 with the public
			// coordinates.
			LargeInteger.ModInverse(s, order, ref temp, ref w);
			LargeInteger.Multiply(w, digest, ref temp);
			LargeInteger.Remainder(temp, order, ref u1);
			LargeInteger.Multiply(w, r, ref temp);
			LargeInteger.Remainder(temp, order, ref u2);
			// the combined point is written back into coefA (x) and coefB (y)
			if (fieldType == FieldTypePrime)
			{
				BinaryFieldOps.ModularExponentLadder(coefA, coefB, prime, baseX, u1, curveParam, ref x1, ref y1);
				BinaryFieldOps.ModularExponentLadder(publicX, publicY, prime, baseX, u2, curveParam, ref x2, ref y2);
				BinaryFieldOps.ModularPairCombine(x1, y1, x2, y2, prime, baseX, curveParam, ref coefA, ref coefB);
			}
			else if (fieldType == FieldTypeBinary)
			{
				BinaryFieldOps.ModularSequenceSolve(coefA, coefB, baseX, baseY, prime, u1, curveParam, ref x1, ref y1);
				BinaryFieldOps.ModularSequenceSolve(publicX, publicY, baseX, baseY, prime, u2, curveParam, ref x2, ref y2);
				BinaryFieldOps.MixedInverseStep(x1, y1, x2, y2, baseX, prime, curveParam, ref coefA, ref coefB);
			}
			else
			{
				throw new System.Security.Cryptography.CryptographicException("Unsupported field");
			}
			// A combined x with no digits is rejected before the final comparison.
			if (coefA.DigitCount == 0)
			{
				return false;
			}
			// compare v and r
			LargeInteger.Remainder(coefA, order, ref temp);
			// The signature is accepted when the combined x, reduced modulo the order, equals r.
			return LargeInteger.AreEqual(temp, r);
		}

		// IEEE P1363a methods
		//
		private byte[] DeriveKeyP1363(EcCurveKey publicKey, int kdf, byte[] label, byte[] seed, byte[] hmacKey)
		{
			// With kdf 12, the label and seed are required and the seed must be exactly 64 bytes,
			// the Ed25519SignatureLength constant reused as that size. These checks run before
			// ValidateKey, so argument errors are reported first.
			if (kdf == KdfTls12)
			{
				if (label == null || seed == null || seed.Length == 0 || label.Length == 0)
				{
					throw new System.Security.Cryptography.CryptographicException("TLSSeed and TLSLabel must be set.");
				}
				if (seed.Length != Ed25519SignatureLength)
				{
					throw new System.Security.Cryptography.CryptographicException("TLSSeed must be 64 bytes long.");
				}
				if (label == null || label.Length == 0)
				{
					throw new System.Security.Cryptography.CryptographicException("TLSLabel must be specified.");
				}
			}
			ValidateKey();
			// The peer key is checked against _key before the secret is computed. This path always
			// calls DeriveSharedSecret with useCofactor false.
			_key.CheckPeerKey(publicKey);
			byte[] secret = DeriveSharedSecret(_key.GetPrivateKey(), publicKey, false);
			byte[] result;
			if (kdf == KdfTls12)
			{
				// The labelled path always asks for 48 bytes; the other kdf values return whatever
				// length the raw secret, the hash or the HMAC has.
				result = TlsPrf(secret, label, seed, 48);
			}
			else if (kdf == KdfNone)
			{
				result = secret;
			}
			else
			{
				// Kdf1 takes label as the prefix and seed as the suffix and reads both lengths, so
				// both must be non-null on this path.
				result = Kdf1(kdf, label, secret, seed, hmacKey);
			}
			return result;
		}

		private byte[] DeriveKeyConcatInternal(EcCurveKey publicKey, string hashAlgorithm, byte[] algorithmId, byte[] partyUInfo, byte[] partyVInfo, byte[] suppPubInfo, byte[] suppPrivInfo)
		{
			// Key and peer are checked before the required-argument checks, so a bad key is
			// reported even when arguments are missing. suppPubInfo and suppPrivInfo may be null
			// and go to BuildOtherInfo as they are.
			ValidateKey();
			_key.CheckPeerKey(publicKey);
			if (algorithmId == null)
			{
				throw new System.Security.Cryptography.CryptographicException("AlgorithmID must be specified.");
			}
			if (partyUInfo == null)
			{
				throw new System.Security.Cryptography.CryptographicException("PartyUInfo must be specified.");
			}
			if (partyVInfo == null)
			{
				throw new System.Security.Cryptography.CryptographicException("PartyVInfo  must be specified.");
			}
			byte[] secret = DeriveSharedSecret(_key.GetPrivateKey(), publicKey, false);
			byte[] otherInfo = EcCurveKey.BuildOtherInfo(algorithmId, partyUInfo, partyVInfo, suppPubInfo, suppPrivInfo);
			return ConcatKdf(secret, hashAlgorithm, otherInfo);
		}

		/// <summary>
		/// One round only: hash(counter 1 as 4 bytes, secret, otherInfo). The output is exactly one
		/// digest long, 32 bytes for SHA256, whatever key length the caller needs.
		/// </summary>
		private static byte[] ConcatKdf(byte[] secret, string hashAlgorithm, byte[] otherInfo)
		{
			HashContext hasher = new HashContext();
			hasher.SetAlgorithm(hashAlgorithm);
			if (otherInfo == null)
			{
				otherInfo = EmptyBytes;
			}
			byte[] counter = StringHelper.IntToBytes(1, 4);
			hasher.Update(counter, false);
			hasher.Update(secret, false);
			hasher.Update(otherInfo, true);
			return hasher.GetHash();
		}

		private static byte[] TlsPrf(byte[] secret, byte[] label, byte[] seed, int length)
		{
			// The label and seed are joined only when a label is given, and DeriveKeyP1363 always
			// gives one on this path. For example, a 13-byte label and a 64-byte seed make a
			// 77-byte input for HkdfDerive.Compute.
			byte[] labelSeed = seed;
			if (label != null && label.Length > 0)
			{
				labelSeed = new byte[seed.Length + label.Length];
				System.Array.Copy(label, 0, labelSeed, 0, label.Length);
				System.Array.Copy(seed, 0, labelSeed, label.Length, seed.Length);
			}
			return HkdfDerive.Compute(secret, labelSeed, length);
		}

		public static byte[] DeriveSharedSecret(byte[] privateKey, EcCurveKey publicKey, bool useCofactor)
		{
			// X25519 and X448 keys skip the Weierstrass path. They produce a fixed 32-byte or
			// 56-byte secret from the raw PublicKey bytes.
			if (publicKey.IsX25519())
			{
				byte[] secret25519 = new byte[32];
				EdwardsMath.X25519(privateKey, publicKey.PublicKey, secret25519);
				return secret25519;
			}
			else if (publicKey.IsX448())
			{
				byte[] secret448 = new byte[56];
				EdwardsMath.X448(privateKey, publicKey.PublicKey, secret448);
				return secret448;
			}
			else
			{
				// Other curves return only the first element, the X coordinate, of the pair.
				return DeriveSharedSecretPair(privateKey, publicKey, useCofactor)[0];
			}
		}

		/// <summary>
		/// Multiplies the peer point by the private value and returns X and Y as byte arrays. The
		/// domain comes from the peer key, not from the local key, and every value is loaded with
		/// FromByteRange rather than LoadElement.
		/// </summary>
		public static byte[][] DeriveSharedSecretPair(byte[] privateKey, EcCurveKey publicKey, bool useCofactor)
		{
			CurveDomain2 domain = publicKey.GetCurve();
			byte[] publicXData = publicKey.X;
			byte[] publicYData = publicKey.Y;
			byte[] secretData = privateKey;
			byte[] orderData = domain.Order;
			byte[] primeData = domain.Prime;
			byte[] baseXData = domain.A;
			byte[] baseYData = domain.B;
			int curveParam = domain.Degree;
			int fieldType = domain.FieldType;
			LargeInteger publicX = new LargeInteger();
			LargeInteger publicY = new LargeInteger();
			LargeInteger baseX = new LargeInteger();
			LargeInteger baseY = new LargeInteger();
			LargeInteger order = new LargeInteger();
			LargeInteger prime = new LargeInteger();
			LargeInteger secret = new LargeInteger();
			LargeInteger pointX = new LargeInteger();
			LargeInteger pointY = new LargeInteger();
			LargeInteger.FromByteRange(publicXData, 0, publicXData.Length, publicX);
			LargeInteger.FromByteRange(publicYData, 0, publicYData.Length, publicY);
			LargeInteger.FromByteRange(orderData, 0, orderData.Length, order);
			LargeInteger.FromByteRange(secretData, 0, secretData.Length, secret);
			LargeInteger.FromByteRange(primeData, 0, primeData.Length, prime);
			LargeInteger.FromByteRange(baseXData, 0, baseXData.Length, baseX);
			LargeInteger.FromByteRange(baseYData, 0, baseYData.Length, baseY);
			// With useCofactor, the scalar becomes cofactor times the private value through
			// repeated addition: cofactor 4 adds the original three more times. A cofactor of 1,
			// or useCofactor false, leaves it unchanged.
			if (useCofactor && domain.Cofactor > 1)
			{
				LargeInteger original = new LargeInteger();
				LargeInteger.Assign(ref original, secret);
				int index;
				for (index = 1; index < domain.Cofactor; index++)
				{
					LargeInteger.Add(secret, original, secret);
				}
			}
			if (fieldType == FieldTypePrime)
			{
				BinaryFieldOps.ModularExponentLadder(publicX, publicY, prime, baseX, secret, curveParam, ref pointX, ref pointY);
			}
			else if (fieldType == FieldTypeBinary)
			{
				BinaryFieldOps.ModularSequenceSolve(publicX, publicY, baseX, baseY, prime, secret, curveParam, ref pointX, ref pointY);
			}
			else
			{
				throw new System.Security.Cryptography.CryptographicException("Unsupported field");
			}
			// X is first rendered at DigitCount * 4 bytes, then cut from the front down to the
			// field's byte length when longer: a 521-bit field gives 66, so a 68-byte rendering
			// drops its first two bytes. A shorter rendering is kept as is, while Y always goes
			// through ToFixedLengthBytes with fieldLength.
			int rawLength = pointX.DigitCount * 4;
			byte[] rawX = BinaryFieldOps.ToFixedLengthBytes(pointX, rawLength);
			int fieldLength = domain.GetFieldBits();
			fieldLength = (fieldLength + 7) / 8;
			// Two slots: index 0 holds X and index 1 holds Y.
			byte[][] result = new byte[1 + 1][];
			if (rawX.Length > fieldLength)
			{
				result[0] = new byte[fieldLength];
				System.Array.Copy(rawX, rawX.Length - fieldLength, result[0], 0, fieldLength);
			}
			else
			{
				result[0] = rawX;
			}
			result[1] = BinaryFieldOps.ToFixedLengthBytes(pointY, fieldLength);
			return result;
		}

		// __________________________________________________________________________
		// ECIES
		//
		public void InitializeEcies(byte[] iv, int keySize, int macKeySize, int encryptionAlgorithm, int kdfHashAlgorithm, int hmacAlgorithm, byte[] macSharedInfo, int kdfCounterStart, byte[] kdfSharedInfo, bool useCofactor, bool encrypting, bool useAlternateKdf, bool skipMacKey)
		{
			// Curve25519- and Curve448-family keys are refused. Encryption needs a public key on
			// _key, decryption a private key.
			if (_key.IsCurve25519Family() || _key.IsCurve448Family())
			{
				throw new SshException("ECIES is not supported for this algorithm.");
			}
			if (encrypting && !_key.HasPublicKey())
			{
				throw new SshException("ECC key not set.");
			}
			else if (!encrypting && !_key.HasPrivateKey())
			{
				throw new SshException("ECC key not set.");
			}
			// Every setting is stored before any keys are derived, because SetupEciesKeys reads
			// them from fields. _ephemeralKey is reset so no header from an earlier message is
			// reused; _pending is not touched here.
			_keySize = keySize;
			_macKeyBits = macKeySize;
			_encryptionAlgorithm = encryptionAlgorithm;
			_kdfHashAlgorithm = kdfHashAlgorithm;
			_kdfCounterStart = kdfCounterStart;
			_iv = iv;
			_macSharedInfo = macSharedInfo;
			_kdfSharedInfo = kdfSharedInfo;
			_useCofactor = useCofactor;
			_ephemeralKey = null;
			_useAlternateKdf = useAlternateKdf;
			_skipMacKey = skipMacKey;
			// GCM carries its own tag, so no HMAC is chosen for it; every other mode must name one
			// of the six hash identifiers or initialization throws. The HmacHasher is only created
			// here and is keyed later in SetupEciesKeys.
			if (encryptionAlgorithm != EncryptionAesGcm)
			{
				if (hmacAlgorithm == HashSha1)
				{
					_hmac = new HmacHasher();
					_hmacName = "HMACSHA1";
				}
				else if (hmacAlgorithm == HashSha224)
				{
					_hmac = new HmacHasher();
					_hmacName = "HMACSHA224";
				}
				else if (hmacAlgorithm == HashSha256)
				{
					_hmac = new HmacHasher();
					_hmacName = "HMACSHA256";
				}
				else if (hmacAlgorithm == HashSha384)
				{
					_hmac = new HmacHasher();
					_hmacName = "HMACSHA384";
				}
				else if (hmacAlgorithm == HashSha512)
				{
					_hmac = new HmacHasher();
					_hmacName = "HMACSHA512";
				}
				else if (hmacAlgorithm == HashRipemd160)
				{
					_hmac = new HmacHasher();
					_hmacName = "HMACRIPEMD160";
				}
				else
				{
					throw new SshException("Invalid HMAC algorithm.");
				}
			}
			// In a block mode, encryption generates the ephemeral pair now and keys the cipher and
			// HMAC at once, leaving the encoded ephemeral public key for the first output call to
			// write. XOR waits for EncryptXor, because its key stream must match the message
			// length.
			if (encrypting)
			{
				if (_encryptionAlgorithm != EncryptionXor)
				{
					EcCurveKey ephemeral = EcCurveKey.Generate(_key.CurveId);
					_ephemeralKey = ephemeral.EncodePublicKey(false);
					SetupEciesKeys(ephemeral.D, _key, _ephemeralKey, true, 0);
				}
			}
			else
			{
				// Decryption only computes the expected header length here; keys are derived once
				// DecryptBlocks has collected that many bytes. For the prime kind, 256 bits gives
				// (256 + 7) / 8 * 2 + 1 = 65; the other kind rounds with + 6, so 233 bits gives 29
				// * 2 + 1 = 59.
				CurveDomain2 domain = _key.GetCurve();
				if (domain.FieldType == FieldTypePrime)
				{
					_ephemeralKeyLength = ((CurveDomain2.BitLength(domain.Prime) + 7) / 8 * 2) + 1;
				}
				else
				{
					_ephemeralKeyLength = (((CurveDomain2.BitLength(domain.Prime) + 7 - 1) / 8) * 2) + 1;
				}
			}
		}

		public byte[] EncryptData(byte[] data)
		{
			// XOR goes to its own one-shot method. Other modes run one EncryptBlocks over all the
			// data and then FinishEncryption, and join the two outputs; InitializeEcies must come
			// first.
			if (_encryptionAlgorithm == EncryptionXor)
			{
				return EncryptXor(data);
			}
			byte[] body = EncryptBlocks(data, 0, data.Length);
			byte[] tail = FinishEncryption();
			return StringHelper.Concat(body, tail);
		}

		public byte[] DecryptData(byte[] data)
		{
			if (_encryptionAlgorithm == EncryptionXor)
			{
				return DecryptXor(data);
			}
			// FinishDecryption checks the MAC or GCM tag and throws on a mismatch, so no plaintext
			// is returned from a bad message; an empty tail returns the body without joining.
			byte[] body = DecryptBlocks(data, 0, data.Length);
			byte[] tail = FinishDecryption();
			if (tail == null || tail.Length == 0)
			{
				return body;
			}
			return StringHelper.Concat(body, tail);
		}

		public byte[] EncryptBlocks(byte[] data, int offset, int count)
		{
			bool hasHeader = false;
			// _cipher is null before InitializeEcies and after FinishEncryption, so this also
			// rejects calls after a message has been finished.
			if (_cipher == null)
			{
				throw new SshException("ECIES not initialized.");
			}
			// A non-null _ephemeralKey means the header is still unwritten. It goes in front of
			// the first output and the field is then cleared, so even an empty first call returns
			// the header.
			if (_ephemeralKey != null)
			{
				hasHeader = true;
			}
			if (hasHeader == false && count == 0)
			{
				return EmptyBytes;
			}
			bool isGcm = (_encryptionAlgorithm == EncryptionAesGcm);
			int blockSize = (CipherTransform.GetBlockSize(_cipherName) / 8);
			int pendingLength = (_pending == null) ? (0) : (_pending.Length);
			int outputLength;
			// Only whole blocks are counted. With 16-byte blocks, a first call with 40 bytes
			// yields the header plus 32 bytes and keeps 8 pending; a later call adding 30 bytes
			// gives 38, so 32 go out and 6 are kept.
			if (hasHeader != false)
			{
				outputLength = (_ephemeralKey.Length + (count / blockSize) * blockSize);
			}
			else
			{
				outputLength = ((count + pendingLength) / blockSize) * blockSize;
			}
			byte[] output = new byte[outputLength];
			int position = 0;
			if (hasHeader != false)
			{
				System.Array.Copy(_ephemeralKey, 0, output, position, _ephemeralKey.Length);
				position += _ephemeralKey.Length;
				_ephemeralKey = null;
			}
			int processed;
			byte[] input;
			int inputOffset;
			int remaining;
			if (pendingLength > 0)
			{
				remaining = pendingLength + count;
				inputOffset = 0;
				input = new byte[remaining];
				System.Array.Copy(_pending, 0, input, 0, pendingLength);
				System.Array.Copy(data, offset, input, pendingLength, count);
				_pending = null;
			}
			else
			{
				input = data;
				inputOffset = offset;
				remaining = count;
			}
			// Each pass encrypts every whole block at once. The offsets advance by the returned
			// length, which requires the cipher to return as many bytes as it was given for
			// non-final data. In CBC mode the HMAC takes the ciphertext just written, so the MAC
			// covers ciphertext but not the header.
			while ((remaining / blockSize) > 0)
			{
				try
				{
					byte[] encrypted;
					if (isGcm == true)
					{
						encrypted = _cipher.EncryptAead(input, inputOffset, (remaining / blockSize) * blockSize, false);
					}
					else
					{
						encrypted = _cipher.Encrypt(input, inputOffset, (remaining / blockSize) * blockSize, false);
					}
					System.Array.Copy(encrypted, 0, output, position, encrypted.Length);
					processed = encrypted.Length;
				}
				catch (System.Exception ex)
				{
					throw new System.Security.Cryptography.CryptographicException(ex.Message);
				}
				if (isGcm == false)
				{
					_hmac.Update(output, position, processed, false);
				}
				position += processed;
				inputOffset += processed;
				remaining -= processed;
			}
			// The leftover partial block is copied out, since input may be the caller's array.
			if (remaining > 0)
			{
				_pending = new byte[remaining];
				System.Array.Copy(input, inputOffset, _pending, 0, remaining);
			}
			return output;
		}

		public byte[] FinishEncryption()
		{
			// Still set only when EncryptBlocks was never called for this message; in that case
			// the header leads this output.
			bool hasHeader = (_ephemeralKey != null);
			int blockSize = (CipherTransform.GetBlockSize(_cipherName) / 8);
			int pendingLength = (_pending == null) ? (0) : (_pending.Length);
			bool isGcm = (_encryptionAlgorithm == EncryptionAesGcm);
			int outputLength;
			// GCM needs the pending bytes plus the 16-byte tag. CBC reserves one block for the
			// padded last block plus the MAC size, for example 16 + m bytes for AES with an m-byte
			// MAC.
			if (isGcm != false)
			{
				outputLength = pendingLength + GcmTagLength;
			}
			else
			{
				outputLength = blockSize + CipherTransform.GetMacSize(_hmacName);
			}
			if (hasHeader != false)
			{
				outputLength += (_ephemeralKey.Length);
			}
			byte[] output = new byte[outputLength];
			int position = 0;
			if (hasHeader != false)
			{
				System.Array.Copy(_ephemeralKey, 0, output, position, _ephemeralKey.Length);
				position += _ephemeralKey.Length;
			}
			if (_pending == null)
			{
				_pending = EmptyBytes;
			}
			byte[] lastBlock;
			try
			{
				if (isGcm != false)
				{
					lastBlock = _cipher.EncryptAead(_pending, 0, pendingLength, true);
				}
				else
				{
					lastBlock = _cipher.Encrypt(_pending, 0, pendingLength, true);
				}
			}
			catch (System.Exception ex)
			{
				throw new System.Security.Cryptography.CryptographicException(ex.Message);
			}
			System.Array.Copy(lastBlock, 0, output, position, lastBlock.Length);
			position += lastBlock.Length;
			// In CBC mode, the last block joins the MAC input. ComputeMac then adds the shared
			// info and, in standard mode, its bit length, and the tag goes after the ciphertext.
			if (isGcm == false)
			{
				_hmac.Update(lastBlock, false);
				byte[] mac = ComputeMac(_hmac, _macSharedInfo, _standardMode);
				System.Array.Copy(mac, 0, output, position, mac.Length);
			}
			// Everything is dropped, so the next message needs a new InitializeEcies;
			// EncryptBlocks called before that throws "ECIES not initialized."
			_cipher = null;
			_cipherName = null;
			_hmac = null;
			_hmacName = null;
			_pending = null;
			return output;
		}

		public byte[] DecryptBlocks(byte[] data, int offset, int count)
		{
			// Empty input returns nothing and leaves both _pending and the header untouched.
			if (count == 0)
			{
				return EmptyBytes;
			}
			int used;
			int available, position;
			byte[] buffer;
			// Header phase: bytes are taken only until _ephemeralKeyLength is reached, and may
			// arrive over several calls. With a 65-byte header, a 40-byte call stores 40; a
			// following 100-byte call takes 25, completes the header and leaves 75 for the body.
			if (_ephemeralKey == null || _ephemeralKey.Length < _ephemeralKeyLength)
			{
				int have = (_ephemeralKey == null) ? (0) : (_ephemeralKey.Length);
				used = System.Math.Min(count, _ephemeralKeyLength - have);
				byte[] header = new byte[used + have];
				if (have > 0)
				{
					System.Array.Copy(_ephemeralKey, 0, header, 0, have);
				}
				System.Array.Copy(data, offset, header, have, used);
				offset += used;
				_ephemeralKey = header;
				// Once the header is complete, its first byte must be 4 and XOR is refused on this
				// streaming path. The sender's public key is then decoded and used with _key.D to
				// key the cipher and the MAC.
				if (_ephemeralKeyLength == _ephemeralKey.Length)
				{
					if (_ephemeralKey[0] != 4)
					{
						throw new SshException("Public key not found");
					}
					if (_encryptionAlgorithm == EncryptionXor)
					{
						throw new SshException("Stream mode is not supported for XOR.");
					}
					EcCurveKey senderKey = new EcCurveKey();
					senderKey.CurveId = _key.CurveId;
					senderKey.DecodePublicKey(_ephemeralKey);
					SetupEciesKeys(_key.D, senderKey, _ephemeralKey, false, 0);
				}
				// Bytes after the header become _pending and go on to the body step; a call that
				// ends inside the header returns nothing yet.
				used = count - used;
				if (used > 0)
				{
					_pending = new byte[used];
					System.Array.Copy(data, offset, _pending, 0, used);
					buffer = _pending;
					position = 0;
					available = used;
				}
				else
				{
					return EmptyBytes;
				}
			}
			else
			{
				// After the header, pending bytes are joined to the new data, so decryption
				// resumes exactly where the last call stopped.
				int pendingLength = (_pending == null) ? (0) : (_pending.Length);
				if (pendingLength > 0)
				{
					available = pendingLength + count;
					position = 0;
					buffer = new byte[available];
					System.Array.Copy(_pending, 0, buffer, 0, pendingLength);
					System.Array.Copy(data, offset, buffer, pendingLength, count);
				}
				else
				{
					buffer = data;
					position = offset;
					available = count;
				}
			}
			bool isGcm = (_encryptionAlgorithm == EncryptionAesGcm);
			int tagLength = (isGcm != false) ? (GcmTagLength) : (CipherTransform.GetMacSize(_hmacName));
			byte[] output = EmptyBytes;
			// Decryption holds back the tag plus one extra block for FinishDecryption. With
			// 16-byte blocks, a 32-byte tag and 100 bytes available, 68 remain, 68 / 16 - 1 = 3
			// blocks (48 bytes) are decrypted, and 52 bytes stay pending.
			if (available > tagLength)
			{
				int remaining = available - tagLength;
				int blockSize = (CipherTransform.GetBlockSize(_cipherName) / 8);
				int blocks = remaining / blockSize - 1;
				if (blocks > 0)
				{
					output = new byte[blocks * blockSize];
					int written = 0;
					if (isGcm == false)
					{
						// The HMAC is updated over the ciphertext before it is decrypted, matching
						// the encrypt side, which MACs what it outputs.
						_hmac.Update(buffer, position, output.Length, false);
					}
					// blocks is recomputed after each pass; the first pass consumes every counted
					// block, so one pass normally ends the loop.
					while (blocks > 0)
					{
						try
						{
							byte[] plain;
							if (isGcm == true)
							{
								plain = _cipher.DecryptAead(buffer, position, output.Length, false);
							}
							else
							{
								plain = _cipher.Decrypt(buffer, position, output.Length, false);
							}
							System.Array.Copy(plain, 0, output, written, plain.Length);
							used = plain.Length;
						}
						catch (System.Exception ex)
						{
							throw new System.Security.Cryptography.CryptographicException(ex.Message);
						}
						written += used;
						position += used;
						available -= used;
						remaining -= used;
						blocks = remaining / blockSize - 1;
					}
				}
			}
			// All unprocessed bytes, including the held-back block and the tag, are copied into a
			// new array, so the caller's buffer is never kept.
			_pending = new byte[available];
			System.Array.Copy(buffer, position, _pending, 0, available);
			return output;
		}

		public byte[] FinishDecryption()
		{
			// The pending bytes must hold at least a full tag; fewer throw "Invalid cipher.", as
			// does a CBC call without an HMAC.
			bool isGcm = (_encryptionAlgorithm == EncryptionAesGcm);
			if (isGcm == false && _hmac == null)
			{
				throw new System.Security.Cryptography.CryptographicException("Invalid cipher.");
			}
			int tagLength = (isGcm != false) ? (GcmTagLength) : (CipherTransform.GetMacSize(_hmacName));
			if (_pending == null || _pending.Length < tagLength)
			{
				throw new System.Security.Cryptography.CryptographicException("Invalid cipher.");
			}
			int bodyLength = _pending.Length - tagLength;
			byte[] result;
			if (isGcm != false)
			{
				try
				{
					// GCM gives ciphertext and tag together as the final call; any cipher
					// exception surfaces as a CryptographicException with its message.
					result = _cipher.DecryptAead(_pending, 0, _pending.Length, true);
				}
				catch (System.Exception ex)
				{
					throw new System.Security.Cryptography.CryptographicException(ex.Message);
				}
			}
			else
			{
				// CBC decrypts and MACs the body, then compares the computed MAC with the trailing
				// bytes; the plaintext is returned only if they match. An empty body skips
				// decryption and checks the MAC alone.
				byte[] plain = EmptyBytes;
				if (bodyLength > 0)
				{
					try
					{
						plain = _cipher.Decrypt(_pending, 0, bodyLength, true);
					}
					catch (System.Exception ex)
					{
						throw new System.Security.Cryptography.CryptographicException(ex.Message);
					}
					_hmac.Update(_pending, 0, bodyLength, false);
				}
				byte[] mac = ComputeMac(_hmac, _macSharedInfo, _standardMode);
				if (MacEquals(mac, _pending, bodyLength, mac.Length) == false)
				{
					throw new System.Security.Cryptography.CryptographicException("Failed to decrypt.");
				}
				return plain;
			}
			return result;
		}

		private byte[] SetupEciesKeys(byte[] privateKey, EcCurveKey publicKey, byte[] ephemeralKey, bool encrypting, int xorLength)
		{
			// Maps the KDF hash identifier to a name; unlike the HMAC choice, identifier 5 is not
			// accepted here.
			string hashName;
			if (_kdfHashAlgorithm == HashSha1)
			{
				hashName = "SHA1";
			}
			else if (_kdfHashAlgorithm == HashSha224)
			{
				hashName = "SHA224";
			}
			else if (_kdfHashAlgorithm == HashSha256)
			{
				hashName = "SHA256";
			}
			else if (_kdfHashAlgorithm == HashSha384)
			{
				hashName = "SHA384";
			}
			else if (_kdfHashAlgorithm == HashSha512)
			{
				hashName = "SHA512";
			}
			else
			{
				throw new SshException("Invalid hash algorithm.");
			}
			int keyLength;
			// Key length per cipher: 3DES takes 24 bytes, AES and AES-GCM take _keySize / 8 (256
			// gives 32), and XOR takes xorLength, the message length.
			if (_encryptionAlgorithm == EncryptionTripleDes)
			{
				_cipher = new SymmetricCipher();
				_cipherName = "3DES";
				keyLength = 24;
			}
			else if (_encryptionAlgorithm == EncryptionAes)
			{
				_cipher = new SymmetricCipher();
				_cipherName = "AES";
				keyLength = (_keySize / 8);
			}
			else if (_encryptionAlgorithm == EncryptionAesGcm)
			{
				_cipher = new SymmetricCipher();
				_cipherName = "aes-gcm";
				keyLength = (_keySize / 8);
			}
			else if (_encryptionAlgorithm == EncryptionXor)
			{
				_cipher = null;
				_cipherName = null;
				keyLength = xorLength;
			}
			else
			{
				throw new SshException("Unsupported encryption algorithm.");
			}
			int macKeyLength;
			// MAC key length: _macKeyBits / 8 when set (256 gives 32), otherwise 16 for GCM,
			// otherwise the MAC size of the chosen HMAC.
			if (_macKeyBits > 0)
			{
				macKeyLength = _macKeyBits / 8;
			}
			else if (_encryptionAlgorithm == EncryptionAesGcm)
			{
				macKeyLength = GcmTagLength;
			}
			else
			{
				macKeyLength = CipherTransform.GetMacSize(_hmacName);
			}
			byte[] derived;
			byte[] secret = DeriveSharedSecret(privateKey, publicKey, _useCofactor);
			// GCM uses the encoded ephemeral key as KDF shared info and ignores _kdfSharedInfo and
			// the standard-mode prefix. Other modes use _kdfSharedInfo, and in standard mode hash
			// the ephemeral key followed by the secret, so a 65-byte key and a 32-byte secret give
			// 97 bytes of input.
			if (_encryptionAlgorithm == EncryptionAesGcm)
			{
				derived = Kdf2(secret, ephemeralKey, hashName, keyLength + macKeyLength, _kdfCounterStart);
			}
			else
			{
				if (_standardMode != false)
				{
					derived = new byte[ephemeralKey.Length + secret.Length];
					System.Array.Copy(ephemeralKey, 0, derived, 0, ephemeralKey.Length);
					System.Array.Copy(secret, 0, derived, ephemeralKey.Length, secret.Length);
					secret = derived;
				}
				if (_useAlternateKdf != false)
				{
					derived = Kdf2Modulo(secret, _kdfSharedInfo, hashName, keyLength + macKeyLength, _kdfCounterStart);
				}
				else
				{
					derived = Kdf2(secret, _kdfSharedInfo, hashName, keyLength + macKeyLength, _kdfCounterStart);
				}
			}
			// The derived bytes are split into the two keys. AES with _keySize 256 and _macKeyBits
			// 256 derives 64 bytes: bytes 0 to 31 key the cipher and 32 to 63 the MAC. XOR in
			// standard mode reverses the order, MAC key first.
			byte[] encryptionKey = new byte[keyLength];
			byte[] macKey = new byte[macKeyLength];
			if (_encryptionAlgorithm == EncryptionXor)
			{
				if (_standardMode != false)
				{
					System.Array.Copy(derived, 0, macKey, 0, macKeyLength);
					System.Array.Copy(derived, macKeyLength, encryptionKey, 0, keyLength);
				}
				else
				{
					System.Array.Copy(derived, 0, encryptionKey, 0, keyLength);
					System.Array.Copy(derived, keyLength, macKey, 0, macKeyLength);
				}
			}
			else
			{
				System.Array.Copy(derived, 0, encryptionKey, 0, keyLength);
				// With _skipMacKey the MAC key stays as allocated and is not taken from the
				// derived bytes.
				if (_skipMacKey == false)
				{
					System.Array.Copy(derived, keyLength, macKey, 0, macKeyLength);
				}
			}
			if (_encryptionAlgorithm == EncryptionAesGcm)
			{
				// For GCM the second derived part is passed where the CBC path passes the IV, and
				// it also goes to SetAeadParameters along with the 16-byte tag length.
				_cipher.Initialize(_cipherName, encryptionKey, macKey, !encrypting, System.Security.Cryptography.CipherMode.CBC, System.Security.Cryptography.PaddingMode.None, "");
				_cipher.SetAeadParameters(macKey, GcmTagLength, new byte[0], false);
			}
			else if (_encryptionAlgorithm == EncryptionXor)
			{
				_hmac.Initialize(_hmacName, macKey);
				// XOR returns the encryption key for the caller to use as the key stream; the
				// other modes key _cipher and return null.
				return encryptionKey;
			}
			else
			{
				_hmac.Initialize(_hmacName, macKey);
				byte[] iv;
				// A caller-supplied IV is used when it is non-empty; otherwise a new one-block
				// array is used, the same on both sides.
				if (_iv != null && _iv.Length > 0)
				{
					iv = _iv;
				}
				else
				{
					iv = new byte[CipherTransform.GetBlockSize(_cipherName) / 8];
				}
				// !encrypting selects decryption; the mode is always CBC with _padding.
				_cipher.Initialize(_cipherName, encryptionKey, iv, !encrypting, System.Security.Cryptography.CipherMode.CBC, _padding, "");
			}
			return null;
		}

		private byte[] EncryptXor(byte[] data)
		{
			// One-shot XOR: a fresh ephemeral key pair per call, a key stream exactly as long as
			// the data, and output laid out as header, XORed data, MAC. The MAC covers only the
			// XORed bytes; a 65-byte header, 10-byte message and 32-byte MAC give 107 bytes.
			int length = data.Length;
			EcCurveKey ephemeral = EcCurveKey.Generate(_key.CurveId);
			_ephemeralKey = ephemeral.EncodePublicKey(false);
			_ephemeralKeyLength = _ephemeralKey.Length;
			byte[] keyStream = SetupEciesKeys(ephemeral.D, _key, _ephemeralKey, true, length);
			int macLength = CipherTransform.GetMacSize(_hmacName);
			byte[] output = new byte[(_ephemeralKeyLength + length + macLength)];
			int position = 0;
			System.Array.Copy(_ephemeralKey, 0, output, position, _ephemeralKeyLength);
			position += _ephemeralKeyLength;
			for (int index = 0; index < length; index++)
			{
				output[position++] = (byte)((int)((data[index] ^ keyStream[index]) & 255));
			}
			_hmac.Update(output, _ephemeralKeyLength, length, false);
			byte[] mac = ComputeMac(_hmac, _macSharedInfo, _standardMode);
			System.Array.Copy(mac, 0, output, position, mac.Length);
			// The ephemeral key object is cleared and the ECIES state dropped, so the next message
			// needs InitializeEcies again, which also re-creates the HMAC.
			ephemeral.Clear();
			_ephemeralKey = null;
			_cipher = null;
			_cipherName = null;
			_hmac = null;
			_hmacName = null;
			return output;
		}

		private byte[] DecryptXor(byte[] data)
		{
			// Splits the input into header, body and MAC using the header length computed by
			// InitializeEcies; input shorter than header plus MAC throws. The key stream comes
			// from the sender's header and _key.D, and the MAC over the body must match before the
			// output is returned.
			int macLength = CipherTransform.GetMacSize(_hmacName);
			int length = data.Length - _ephemeralKeyLength - macLength;
			if (length < 0)
			{
				throw new SshException("Invalid cipher.");
			}
			_ephemeralKey = StringHelper.SubArray(data, 0, _ephemeralKeyLength);
			EcCurveKey senderKey = new EcCurveKey();
			senderKey.CurveId = _key.CurveId;
			senderKey.DecodePublicKey(_ephemeralKey);
			byte[] keyStream = SetupEciesKeys(_key.D, senderKey, _ephemeralKey, false, length);
			byte[] output = new byte[length];
			for (int index = 0; index < length; index++)
			{
				output[index] = (byte)((int)((keyStream[index] ^ data[_ephemeralKeyLength + index]) & 255));
			}
			_hmac.Update(data, _ephemeralKeyLength, length, false);
			byte[] mac = ComputeMac(_hmac, _macSharedInfo, _standardMode);
			if (MacEquals(mac, data, _ephemeralKeyLength + length, macLength) == false)
			{
				throw new System.Security.Cryptography.CryptographicException("Failed to decrypt.");
			}
			return output;
		}

		public byte[] EdDsaSign(byte[] data, bool prehashed, byte[] context)
		{
			// Both raw keys must be set and equal in length; the routines below then require 32
			// bytes for Ed25519 and 57 for Ed448.
			if (_key.PrivateKey == null || _key.PublicKey == null || _key.PrivateKey.Length != _key.PublicKey.Length)
			{
				throw new System.Security.Cryptography.CryptographicException("Bad key material.");
			}
			byte[] signature;
			// Ed25519 has three forms: prehashed input goes to the ph variant, an empty context to
			// the plain one, and a non-empty context to the ctx one. Ed448 always binds the
			// context, empty or not, so it has only plain and ph forms. Any other key type throws.
			if (_key.IsEd25519())
			{
				signature = new byte[Ed25519SignatureLength];
				if (prehashed)
				{
					Ed25519phSign(data, 0, data.Length, true, context, _key.PublicKey, _key.PrivateKey, signature);
				}
				else
				{
					if (context == null || context.Length == 0)
					{
						Ed25519Sign(data, 0, data.Length, _key.PublicKey, _key.PrivateKey, signature);
					}
					else
					{
						Ed25519ctxSign(data, 0, data.Length, context, _key.PublicKey, _key.PrivateKey, signature);
					}
				}
			}
			else if (_key.IsEd448())
			{
				signature = new byte[Ed448SignatureLength];
				if (prehashed)
				{
					Ed448phSign(data, 0, data.Length, true, context, _key.PublicKey, _key.PrivateKey, signature);
				}
				else
				{
					Ed448Sign(data, 0, data.Length, context, _key.PublicKey, _key.PrivateKey, signature);
				}
			}
			else
			{
				throw new System.Security.Cryptography.CryptographicException("Bad key material.");
			}
			return signature;
		}

		public bool EdDsaVerify(byte[] data, byte[] signature, bool prehashed, byte[] context)
		{
			// The public key length is checked against GetKeySize and the signature length against
			// the curve's fixed size, both returning false rather than throwing. A key that is
			// neither Ed25519 nor Ed448 also returns false.
			if (_key.PublicKey == null || _key.PublicKey.Length != _key.GetKeySize())
			{
				return false;
			}
			if (_key.IsEd25519())
			{
				if (signature.Length != Ed25519SignatureLength)
				{
					return false;
				}
				if (prehashed)
				{
					return Ed25519phVerify(data, 0, data.Length, true, context, _key.PublicKey, signature);
				}
				else
				{
					if (context == null || context.Length == 0)
					{
						return Ed25519Verify(data, 0, data.Length, _key.PublicKey, signature);
					}
					else
					{
						return Ed25519ctxVerify(data, 0, data.Length, context, _key.PublicKey, signature);
					}
				}
			}
			else if (_key.IsEd448())
			{
				if (signature.Length != Ed448SignatureLength)
				{
					return false;
				}
				if (prehashed)
				{
					return Ed448phVerify(data, 0, data.Length, true, context, _key.PublicKey, signature);
				}
				else
				{
					return Ed448Verify(data, 0, data.Length, context, _key.PublicKey, signature);
				}
			}
			return false;
		}
		//
		// Private helpers
		//
		// MAC over the ciphertext and the shared info
		//
		private static byte[] ComputeMac(HmacHasher hmac, byte[] sharedInfo, bool appendLength)
		{
			// Shared info is added only when it is non-empty. With appendLength, an 8-byte
			// encoding of its length in bits follows, so 20 bytes gives 160 and no shared info
			// gives eight zero bytes. The final empty Update closes the input before GetMac.
			if (sharedInfo != null && sharedInfo.Length > 0)
			{
				hmac.Update(sharedInfo, false);
			}
			if (appendLength != false)
			{
				byte[] lengthBytes;
				if (sharedInfo != null && sharedInfo.Length > 0)
				{
					lengthBytes = StringHelper.LongToBytes(sharedInfo.Length * (long)8, 8);
				}
				else
				{
					lengthBytes = new byte[8];
				}
				hmac.Update(lengthBytes, false);
			}
			hmac.Update(EmptyBytes, true);
			return hmac.GetMac();
		}

		// Compares a MAC in time independent of the position of any difference
		//
		private static bool MacEquals(byte[] expected, byte[] data, int offset, int length)
		{
			// expected must hold at least length bytes and data must hold offset + length; the
			// ECIES callers pass the computed MAC and the position of the received tag.
			int difference = 0;
			for (int index = 0; index < length; index++)
			{
				difference |= expected[index] ^ data[offset + index];
			}
			return difference == 0;
		}

		//
		// Key derivation function
		//
		private static byte[] Kdf2(byte[] secret, byte[] sharedInfo, string hashName, int length, int counterStart)
		{
			// Each block hashes the secret, a 4-byte counter and the shared info. lastCounter
			// counts blocks: 48 bytes from a 32-byte hash gives (47 / 32) + 1 = 2. counterStart 0
			// runs counters 0 and 1; any other value runs 1 and 2.
			int hashLength = CipherTransform.GetHashSize(hashName);
			int lastCounter = ((length - 1) / hashLength) + 1;
			int counter;
			if (counterStart == 0)
			{
				counter = 0;
				lastCounter--;
			}
			else
			{
				counter = 1;
			}
			if (sharedInfo == null)
			{
				sharedInfo = EmptyBytes;
			}
			byte[] output = new byte[length];
			int position = 0;
			HashContext hasher = new HashContext();
			hasher.SetAlgorithm(hashName);
			while (counter <= lastCounter)
			{
				byte[] counterBytes = StringHelper.IntToBytes(counter, 4);
				hasher.Reset();
				hasher.Update(secret, false);
				hasher.Update(counterBytes, false);
				hasher.Update(sharedInfo, true);
				byte[] digest = hasher.GetHash();
				// The last block copies only the bytes still missing, so length need not be a
				// multiple of the hash size.
				if (counter == lastCounter)
				{
					System.Array.Copy(digest, 0, output, position, length - position);
				}
				else
				{
					System.Array.Copy(digest, 0, output, position, hashLength);
				}
				position += hashLength;
				counter++;
			}
			return output;
		}

		private static byte[] Kdf2Modulo(byte[] secret, byte[] sharedInfo, string hashName, int length, int counterStart)
		{
			// Same counter and block layout as Kdf2; SetupEciesKeys calls this one instead when
			// _useAlternateKdf is set.
			int hashLength = CipherTransform.GetHashSize(hashName);
			int lastCounter = ((length - 1) / hashLength) + 1;
			int counter;
			if (counterStart == 0)
			{
				counter = 0;
				lastCounter--;
			}
			else
			{
				counter = 1;
			}
			if (sharedInfo == null)
			{
				sharedInfo = EmptyBytes;
			}
			byte[] output = new byte[length];
			int position = 0;
			HashContext hasher = new HashContext();
			hasher.SetAlgorithm(hashName);
			while (counter <= lastCounter)
			{
				byte[] counterBytes = StringHelper.IntToBytes(counter, 4);
				hasher.Reset();
				hasher.Update(secret, false);
				hasher.Update(counterBytes, false);
				hasher.Update(sharedInfo, true);
				byte[] digest = hasher.GetHash();
				if (counter == lastCounter)
				{
					// The last block copies only the bytes still needed. With 48 and 32 that
					// is 16.
					System.Array.Copy(digest, 0, output, position, length - position);
				}
				else
				{
					System.Array.Copy(digest, 0, output, position, hashLength);
				}
				position += hashLength;
				counter++;
			}
			return output;
		}

		//
		// Hash or HMAC based key derivation
		//
		private static byte[] Kdf1(int kdf, byte[] prefix, byte[] secret, byte[] suffix, byte[] hmacKey)
		{
			// A single hash over prefix, secret and suffix, with no counter, so the result is one
			// digest long. kdf 7 to 11 select an HMAC keyed with hmacKey; any other value gets a
			// plain hash. EcCurveKey.GetHashName maps the identifier to the algorithm name in both
			// cases.
			string hmacName;
			if (kdf >= 7 && kdf <= 11)
			{
				HmacHasher hmac = new HmacHasher();
				hmacName = EcCurveKey.GetHashName(kdf);
				hmac.Initialize(hmacName, hmacKey);
				hmac.Update(prefix, 0, prefix.Length, false);
				hmac.Update(secret, 0, secret.Length, false);
				hmac.Update(suffix, 0, suffix.Length, true);
				return hmac.GetMac();
			}
			HashContext hasher = new HashContext();
			string hashName = EcCurveKey.GetHashName(kdf);
			hasher.SetAlgorithm(hashName);
			hasher.Update(prefix, 0, prefix.Length, false);
			hasher.Update(secret, 0, secret.Length, false);
			hasher.Update(suffix, 0, suffix.Length, true);
			return hasher.GetHash();
		}

		/// <summary>
		/// SHA-512 expands the 32-byte private key. The expansion is clamped: the low three bits of
		/// byte 0 are cleared, and byte 31 keeps its low six bits with bit 6 set. The nonce hashes
		/// the upper 32 bytes with the message, and its point is encoded into signature bytes 0 to
		/// 31. The challenge hashes that point, the public key and the message, and
		/// ComputeSignatureScalar writes the response at offset 32.
		/// </summary>
		private static void Ed25519Sign(byte[] message, int offset, int length, byte[] publicKey, byte[] privateKey, byte[] signature)
		{
			if (privateKey.Length != 32 || publicKey.Length != 32)
			{
				throw new System.Security.Cryptography.CryptographicException(ErrorBadKeyLength);
			}
			if (signature.Length < Ed25519SignatureLength)
			{
				throw new System.Security.Cryptography.CryptographicException(ErrorBadSignatureLength);
			}
			ExpandedSecret noncePoint = new ExpandedSecret();
			HashContext hasher = new HashContext();
			hasher.SetAlgorithm("SHA512");
			byte[] expanded = hasher.ComputeHash(privateKey);
			expanded[0] = (byte)(expanded[0] & 248);
			expanded[31] = (byte)((expanded[31] & 63) | 64);
			hasher.Reset();
			hasher.Update(expanded, 32, 32, false);
			hasher.Update(message, offset, length, true);
			byte[] nonce = hasher.GetHash();
			EdwardsMath.ReduceScalar(nonce);
			EdwardsMath.ScalarMultBase(ref noncePoint, nonce);
			EdwardsMath.EncodePoint(signature, noncePoint);
			hasher.Reset();
			hasher.Update(signature, 0, 32, false);
			hasher.Update(publicKey, 0, 32, false);
			hasher.Update(message, offset, length, true);
			byte[] challenge = hasher.GetHash();
			EdwardsMath.ReduceScalar(challenge);
			EdwardsMath.ComputeSignatureScalar(signature, 32, challenge, expanded, nonce);
		}

		/// <summary>
		/// Same as Ed25519Sign, except that both hashes start with Ed25519ContextPrefix, the
		/// encoded context length and the context itself, which must be 1 to 255 bytes.
		/// </summary>
		private static void Ed25519ctxSign(byte[] message, int offset, int length, byte[] context, byte[] publicKey, byte[] privateKey, byte[] signature)
		{
			if (privateKey.Length != 32 || publicKey.Length != 32)
			{
				throw new System.Security.Cryptography.CryptographicException(ErrorBadKeyLength);
			}
			if (context.Length == 0 || context.Length > 255)
			{
				throw new System.Security.Cryptography.CryptographicException(ErrorBadContextLength);
			}
			if (signature.Length < Ed25519SignatureLength)
			{
				throw new System.Security.Cryptography.CryptographicException(ErrorBadSignatureLength);
			}
			ExpandedSecret noncePoint = new ExpandedSecret();
			HashContext hasher = new HashContext();
			hasher.SetAlgorithm("SHA512");
			byte[] expanded = hasher.ComputeHash(privateKey);
			expanded[0] = (byte)(expanded[0] & 248);
			expanded[31] = (byte)((expanded[31] & 63) | 64);
			hasher.Reset();
			hasher.Update(Ed25519ContextPrefix, 0, Ed25519ContextPrefix.Length, false);
			byte[] nonce;
			byte[] domain = StringHelper.EncodeLength(context.Length);
			hasher.Update(domain, 0, domain.Length, false);
			hasher.Update(context, 0, context.Length, false);
			hasher.Update(expanded, 32, 32, false);
			hasher.Update(message, offset, length, true);
			nonce = hasher.GetHash();
			EdwardsMath.ReduceScalar(nonce);
			EdwardsMath.ScalarMultBase(ref noncePoint, nonce);
			EdwardsMath.EncodePoint(signature, noncePoint);
			hasher.Reset();
			hasher.Update(Ed25519ContextPrefix, 0, Ed25519ContextPrefix.Length, false);
			hasher.Update(domain, 0, domain.Length, false);
			hasher.Update(context, 0, context.Length, false);
			hasher.Update(signature, 0, 32, false);
			hasher.Update(publicKey, 0, 32, false);
			hasher.Update(message, offset, length, true);
			byte[] challenge = hasher.GetHash();
			EdwardsMath.ReduceScalar(challenge);
			EdwardsMath.ComputeSignatureScalar(signature, 32, challenge, expanded, nonce);
		}

		/// <summary>
		/// A prehashed input must be exactly 64 bytes; otherwise the data is first reduced to its
		/// SHA-512 digest. The digest replaces the message in both hashes under Ed25519PhPrefix,
		/// and an empty context is allowed here.
		/// </summary>
		private static void Ed25519phSign(byte[] message, int offset, int length, bool prehashed, byte[] context, byte[] publicKey, byte[] privateKey, byte[] signature)
		{
			if (privateKey.Length != 32 || publicKey.Length != 32)
			{
				throw new System.Security.Cryptography.CryptographicException(ErrorBadKeyLength);
			}
			if (context.Length > 255)
			{
				throw new System.Security.Cryptography.CryptographicException(ErrorBadContextLength);
			}
			if (signature.Length < Ed25519SignatureLength)
			{
				throw new System.Security.Cryptography.CryptographicException(ErrorBadSignatureLength);
			}
			ExpandedSecret noncePoint = new ExpandedSecret();
			HashContext hasher = new HashContext();
			hasher.SetAlgorithm("SHA512");
			byte[] expanded, nonce, domain, digest, challenge;
			if (prehashed == true)
			{
				if (length != Ed25519SignatureLength)
				{
					throw new System.Security.Cryptography.CryptographicException(ErrorBadMessageHashLength);
				}
				digest = new byte[length];
				System.Array.Copy(message, offset, digest, 0, length);
			}
			else
			{
				hasher.Update(message, offset, length, true);
				digest = hasher.GetHash();
				hasher.Reset();
			}
			expanded = hasher.ComputeHash(privateKey);
			expanded[0] = (byte)(expanded[0] & 248);
			expanded[31] = (byte)((expanded[31] & 63) | 64);
			hasher.Reset();
			hasher.Update(Ed25519PhPrefix, 0, Ed25519PhPrefix.Length, false);
			domain = StringHelper.EncodeLength(context.Length);
			hasher.Update(domain, 0, domain.Length, false);
			hasher.Update(context, 0, context.Length, false);
			hasher.Update(expanded, 32, 32, false);
			hasher.Update(digest, 0, digest.Length, true);
			nonce = hasher.GetHash();
			EdwardsMath.ReduceScalar(nonce);
			EdwardsMath.ScalarMultBase(ref noncePoint, nonce);
			EdwardsMath.EncodePoint(signature, noncePoint);
			hasher.Reset();
			hasher.Update(Ed25519PhPrefix, 0, Ed25519PhPrefix.Length, false);
			hasher.Update(domain, 0, domain.Length, false);
			hasher.Update(context, 0, context.Length, false);
			hasher.Update(signature, 0, 32, false);
			hasher.Update(publicKey, 0, 32, false);
			hasher.Update(digest, 0, digest.Length, true);
			challenge = hasher.GetHash();
			EdwardsMath.ReduceScalar(challenge);
			EdwardsMath.ComputeSignatureScalar(signature, 32, challenge, expanded, nonce);
		}

		/// <summary>
		/// Rejects a signature whose last byte has any of its top three bits set, and a public key
		/// that does not decode. The challenge is rebuilt from the first 32 signature bytes, the
		/// public key and the message, then combined with the public point and the response by
		/// DoubleScalarMult. The result is accepted only if its 32-byte encoding equals the
		/// signature's first 32 bytes.
		/// </summary>
		private static bool Ed25519Verify(byte[] message, int offset, int length, byte[] publicKey, byte[] signature)
		{
			if (publicKey.Length != 32)
			{
				throw new System.Security.Cryptography.CryptographicException(ErrorBadPublicKeyLength);
			}
			if (signature.Length != Ed25519SignatureLength)
			{
				throw new System.Security.Cryptography.CryptographicException(ErrorBadSignatureLength);
			}
			ExpandedSecret publicPoint = new ExpandedSecret();
			SignatureScalar result = new SignatureScalar();
			byte[] response, encoded;
			byte[] challenge;
			HashContext hasher = new HashContext();
			hasher.SetAlgorithm("SHA512");
			if ((signature[63] & 224) != 0 || EdwardsMath.DecodePoint(ref publicPoint, publicKey) == false)
			{
				return false;
			}
			response = new byte[32];
			System.Array.Copy(signature, 32, response, 0, 32);
			hasher.Update(signature, 0, 32, false);
			hasher.Update(publicKey, 0, 32, false);
			hasher.Update(message, offset, length, true);
			challenge = hasher.GetHash();
			EdwardsMath.ReduceScalar(challenge);
			EdwardsMath.DoubleScalarMult(ref result, challenge, publicPoint, response);
			encoded = new byte[32];
			EdwardsMath.EncodeScalarValue(encoded, result);
			for (int index = 0; index < 32; index++)
			{
				if (encoded[index] != signature[index])
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Context form of Ed25519Verify, using the same prefix and length encoding as
		/// Ed25519ctxSign; a context outside 1 to 255 bytes throws instead of returning false.
		/// </summary>
		private static bool Ed25519ctxVerify(byte[] message, int offset, int length, byte[] context, byte[] publicKey, byte[] signature)
		{
			if (publicKey.Length != 32)
			{
				throw new System.Security.Cryptography.CryptographicException(ErrorBadPublicKeyLength);
			}
			if (signature.Length != Ed25519SignatureLength)
			{
				throw new System.Security.Cryptography.CryptographicException(ErrorBadSignatureLength);
			}
			if (context.Length == 0 || context.Length > 255)
			{
				throw new System.Security.Cryptography.CryptographicException(ErrorBadContextLength);
			}
			ExpandedSecret publicPoint = new ExpandedSecret();
			SignatureScalar result = new SignatureScalar();
			byte[] response, encoded;
			byte[] challenge;
			HashContext hasher = new HashContext();
			hasher.SetAlgorithm("SHA512");
			if ((signature[63] & 224) != 0 || EdwardsMath.DecodePoint(ref publicPoint, publicKey) == false)
			{
				return false;
			}
			response = new byte[32];
			System.Array.Copy(signature, 32, response, 0, 32);
			byte[] domain = StringHelper.EncodeLength(context.Length);
			hasher.Update(Ed25519ContextPrefix, 0, Ed25519ContextPrefix.Length, false);
			hasher.Update(domain, 0, domain.Length, false);
			hasher.Update(context, 0, context.Length, false);
			hasher.Update(signature, 0, 32, false);
			hasher.Update(publicKey, 0, 32, false);
			hasher.Update(message, offset, length, true);
			challenge = hasher.GetHash();
			EdwardsMath.ReduceScalar(challenge);
			EdwardsMath.DoubleScalarMult(ref result, challenge, publicPoint, response);
			encoded = new byte[32];
			EdwardsMath.EncodeScalarValue(encoded, result);
			for (int index = 0; index < 32; index++)
			{
				if (encoded[index] != signature[index])
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// The point and signature-byte checks run before the prehash length check, so a malformed
		/// signature returns false even when the digest length is wrong; otherwise this mirrors
		/// Ed25519phSign.
		/// </summary>
		private static bool Ed25519phVerify(byte[] message, int offset, int length, bool prehashed, byte[] context, byte[] publicKey, byte[] signature)
		{
			if (publicKey.Length != 32)
			{
				throw new System.Security.Cryptography.CryptographicException(ErrorBadPublicKeyLength);
			}
			if (signature.Length != Ed25519SignatureLength)
			{
				throw new System.Security.Cryptography.CryptographicException(ErrorBadSignatureLength);
			}
			if (context.Length > 255)
			{
				throw new System.Security.Cryptography.CryptographicException(ErrorBadContextLength);
			}
			ExpandedSecret publicPoint = new ExpandedSecret();
			SignatureScalar result = new SignatureScalar();
			if ((signature[63] & 224) != 0 || EdwardsMath.DecodePoint(ref publicPoint, publicKey) == false)
			{
				return false;
			}
			byte[] response, encoded, challenge, digest;
			HashContext hasher = new HashContext();
			hasher.SetAlgorithm("SHA512");
			if (prehashed == true)
			{
				if (length != Ed25519SignatureLength)
				{
					throw new System.Security.Cryptography.CryptographicException(ErrorBadMessageHashLength);
				}
				digest = new byte[length];
				System.Array.Copy(message, offset, digest, 0, length);
			}
			else
			{
				hasher.Update(message, offset, length, true);
				digest = hasher.GetHash();
				hasher.Reset();
			}
			response = new byte[32];
			System.Array.Copy(signature, 32, response, 0, 32);
			byte[] domain = StringHelper.EncodeLength(context.Length);
			hasher.Update(Ed25519PhPrefix, 0, Ed25519PhPrefix.Length, false);
			hasher.Update(domain, 0, domain.Length, false);
			hasher.Update(context, 0, context.Length, false);
			hasher.Update(signature, 0, 32, false);
			hasher.Update(publicKey, 0, 32, false);
			hasher.Update(digest, 0, digest.Length, true);
			challenge = hasher.GetHash();
			EdwardsMath.ReduceScalar(challenge);
			EdwardsMath.DoubleScalarMult(ref result, challenge, publicPoint, response);
			encoded = new byte[32];
			EdwardsMath.EncodeScalarValue(encoded, result);
			for (int index = 0; index < 32; index++)
			{
				if (encoded[index] != signature[index])
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// SHAKE with 912 output bits (114 bytes) expands the 57-byte private key; byte 0 loses its
		/// low two bits and byte 55 gets its top bit set. The nonce hashes the prefix, the encoded
		/// context length, the context, expanded bytes 57 to 113 and the message. The nonce point
		/// fills signature bytes 0 to 56, the 56-byte response fills 57 to 112, and byte 113 is set
		/// to zero.
		/// </summary>
		private static void Ed448Sign(byte[] message, int offset, int length, byte[] context, byte[] publicKey, byte[] privateKey, byte[] signature)
		{
			if (privateKey.Length != 57 || publicKey.Length != 57)
			{
				throw new System.Security.Cryptography.CryptographicException(ErrorBadKeyLength);
			}
			if (context.Length > 255)
			{
				throw new System.Security.Cryptography.CryptographicException(ErrorBadContextLength);
			}
			if (signature.Length != Ed448SignatureLength)
			{
				throw new System.Security.Cryptography.CryptographicException(ErrorBadSignatureLength);
			}
			uint[] secretScalar, challengeScalar, nonceScalar;
			EdwardsPoint noncePoint = new EdwardsPoint();
			ShakeHash shake = new ShakeHash();
			shake.SetOutputBits(912);
			byte[] expanded = shake.ComputeHash(privateKey, 0, 57);
			expanded[0] = (byte)(expanded[0] & 252);
			expanded[55] = (byte)(expanded[55] | 128);
			secretScalar = new uint[14];
			EdwardsMath.DecodeScalar448(ref secretScalar, expanded);
			// The SHAKE object is re-initialized and its output size set again before each of the
			// three hashes.
			shake.Initialize();
			shake.SetOutputBits(912);
			shake.TransformBlock(Ed448ContextPrefix, 0, Ed448ContextPrefix.Length, null, 0);
			byte[] nonceHash;
			byte[] domain = StringHelper.EncodeLength(context.Length);
			shake.TransformBlock(domain, 0, domain.Length, domain, 0);
			shake.TransformBlock(context, 0, context.Length, context, 0);
			shake.TransformBlock(expanded, 57, 57, expanded, 57);
			shake.TransformFinalBlock(message, offset, length);
			nonceHash = shake.Hash;
			nonceScalar = new uint[14];
			EdwardsMath.ReduceWide448(ref nonceScalar, nonceHash, nonceHash.Length);
			EdwardsMath.ScalarMultBase448(noncePoint, nonceScalar);
			EdwardsMath.EncodePoint448(signature, noncePoint);
			shake.Initialize();
			shake.SetOutputBits(912);
			shake.TransformBlock(Ed448ContextPrefix, 0, Ed448ContextPrefix.Length, null, 0);
			shake.TransformBlock(domain, 0, domain.Length, domain, 0);
			shake.TransformBlock(context, 0, context.Length, context, 0);
			shake.TransformBlock(signature, 0, 57, signature, 0);
			shake.TransformBlock(publicKey, 0, 57, publicKey, 0);
			shake.TransformFinalBlock(message, offset, length);
			byte[] challengeHash = shake.Hash;
			challengeScalar = new uint[14];
			EdwardsMath.ReduceWide448(ref challengeScalar, challengeHash, challengeHash.Length);
			// MultiplyAdd448 combines the nonce, challenge and secret scalars, each a 14-element
			// uint array, and writes the response back into nonceScalar.
			EdwardsMath.MultiplyAdd448(ref nonceScalar, 14, challengeScalar, 14, secretScalar, 14, -1);
			byte[] encoded = new byte[56];
			EdwardsMath.EncodeScalar448(ref encoded, nonceScalar, 56);
			System.Array.Copy(encoded, 0, signature, 57, 56);
			signature[113] = 0;
		}

		/// <summary>
		/// A prehashed input must be 64 bytes; otherwise SHAKE with 512 output bits produces the
		/// 64-byte digest. The digest replaces the message in both hashes, under Ed448PhPrefix.
		/// </summary>
		private static void Ed448phSign(byte[] message, int offset, int length, bool prehashed, byte[] context, byte[] publicKey, byte[] privateKey, byte[] signature)
		{
			if (privateKey.Length != 57 || publicKey.Length != 57)
			{
				throw new System.Security.Cryptography.CryptographicException(ErrorBadKeyLength);
			}
			if (context.Length > 255)
			{
				throw new System.Security.Cryptography.CryptographicException(ErrorBadContextLength);
			}
			if (signature.Length != Ed448SignatureLength)
			{
				throw new System.Security.Cryptography.CryptographicException(ErrorBadSignatureLength);
			}
			uint[] secretScalar, challengeScalar, nonceScalar;
			EdwardsPoint noncePoint = new EdwardsPoint();
			byte[] expanded, nonceHash, challengeHash, encoded, domain, digest;
			ShakeHash shake = new ShakeHash();
			if (prehashed == true)
			{
				if (length != Ed25519SignatureLength)
				{
					throw new System.Security.Cryptography.CryptographicException(ErrorBadMessageHashLength);
				}
				digest = new byte[length];
				System.Array.Copy(message, offset, digest, 0, length);
			}
			else
			{
				shake.SetOutputBits(512);
				digest = shake.ComputeHash(message, offset, length);
			}
			shake.Initialize();
			shake.SetOutputBits(912);
			expanded = shake.ComputeHash(privateKey, 0, 57);
			expanded[0] = (byte)(expanded[0] & 252);
			expanded[55] = (byte)(expanded[55] | 128);
			secretScalar = new uint[14];
			EdwardsMath.DecodeScalar448(ref secretScalar, expanded);
			shake.Initialize();
			shake.SetOutputBits(912);
			shake.TransformBlock(Ed448PhPrefix, 0, Ed448PhPrefix.Length, null, 0);
			domain = StringHelper.EncodeLength(context.Length);
			shake.TransformBlock(domain, 0, domain.Length, domain, 0);
			shake.TransformBlock(context, 0, context.Length, context, 0);
			shake.TransformBlock(expanded, 57, 57, expanded, 57);
			shake.TransformFinalBlock(digest, 0, digest.Length);
			nonceHash = shake.Hash;
			nonceScalar = new uint[14];
			EdwardsMath.ReduceWide448(ref nonceScalar, nonceHash, nonceHash.Length);
			EdwardsMath.ScalarMultBase448(noncePoint, nonceScalar);
			EdwardsMath.EncodePoint448(signature, noncePoint);
			shake.Initialize();
			shake.SetOutputBits(912);
			shake.TransformBlock(Ed448PhPrefix, 0, Ed448PhPrefix.Length, null, 0);
			shake.TransformBlock(domain, 0, domain.Length, domain, 0);
			shake.TransformBlock(context, 0, context.Length, context, 0);
			shake.TransformBlock(signature, 0, 57, signature, 0);
			shake.TransformBlock(publicKey, 0, 57, publicKey, 0);
			shake.TransformFinalBlock(digest, 0, digest.Length);
			challengeHash = shake.Hash;
			challengeScalar = new uint[14];
			EdwardsMath.ReduceWide448(ref challengeScalar, challengeHash, challengeHash.Length);
			EdwardsMath.MultiplyAdd448(ref nonceScalar, 14, challengeScalar, 14, secretScalar, 14, -1);
			encoded = new byte[56];
			EdwardsMath.EncodeScalar448(ref encoded, nonceScalar, 56);
			System.Array.Copy(encoded, 0, signature, 57, 56);
			signature[113] = 0;
		}

		/// <summary>
		/// Length errors throw, but the following all return false: a non-zero byte 113, a public
		/// key or nonce point that does not decode, and a response that DecodeScalar448 refuses by
		/// returning 0. The public point is scaled by the rebuilt challenge and added to the nonce
		/// point. The result must equal the point that ScalarToField builds from the response.
		/// </summary>
		private static bool Ed448Verify(byte[] message, int offset, int length, byte[] context, byte[] publicKey, byte[] signature)
		{
			if (publicKey.Length != 57)
			{
				throw new System.Security.Cryptography.CryptographicException(ErrorBadPublicKeyLength);
			}
			if (signature.Length != Ed448SignatureLength)
			{
				throw new System.Security.Cryptography.CryptographicException(ErrorBadSignatureLength);
			}
			if (context.Length > 255)
			{
				throw new System.Security.Cryptography.CryptographicException(ErrorBadContextLength);
			}
			BigScalar combined = new BigScalar();
			BigScalar nonceProjective = new BigScalar();
			BigScalar responseBase = new BigScalar();
			ProjectivePoint nonceCached = new ProjectivePoint();
			EdwardsPoint publicPoint = new EdwardsPoint();
			EdwardsPoint noncePoint = new EdwardsPoint();
			if (signature[113] != 0 || EdwardsMath.DecodePoint448(ref publicPoint, publicKey) == false || EdwardsMath.DecodePoint448(ref noncePoint, signature) == false)
			{
				return false;
			}
			uint[] nonceScalar, challengeScalar, responseScalar;
			byte[] response = new byte[57];
			responseScalar = new uint[14];
			System.Array.Copy(signature, 57, response, 0, 57);
			if (EdwardsMath.DecodeScalar448(ref responseScalar, response) == 0)
			{
				return false;
			}
			ShakeHash shake = new ShakeHash();
			shake.SetOutputBits(912);
			shake.TransformBlock(Ed448ContextPrefix, 0, Ed448ContextPrefix.Length, null, 0);
			byte[] challengeHash;
			byte[] domain = StringHelper.EncodeLength(context.Length);
			shake.TransformBlock(domain, 0, domain.Length, domain, 0);
			shake.TransformBlock(context, 0, context.Length, context, 0);
			shake.TransformBlock(signature, 0, 57, signature, 0);
			shake.TransformBlock(publicKey, 0, 57, publicKey, 0);
			shake.TransformFinalBlock(message, offset, length);
			challengeHash = shake.Hash;
			challengeScalar = new uint[14];
			EdwardsMath.ReduceWide448(ref challengeScalar, challengeHash, challengeHash.Length);
			nonceScalar = new uint[14];
			EdwardsMath.DecodeScalar448(ref nonceScalar, signature);
			EdwardsMath.ScalarToField(ref responseBase, responseScalar, 448);
			EdwardsMath.LoadPoint(ref combined, publicPoint);
			EdwardsMath.MultiplyPoint(ref combined, challengeScalar);
			EdwardsMath.LoadPoint(ref nonceProjective, noncePoint);
			EdwardsMath.ToContext(ref nonceCached, nonceProjective);
			EdwardsMath.AddPoint(ref combined, nonceCached);
			EdwardsMath.Normalize(responseBase);
			EdwardsMath.Normalize(combined);
			return EdwardsMath.PointsEqual(combined, responseBase);
		}

		/// <summary>
		/// Prehash form of Ed448Verify with the same rejections. The digest is taken as given (64
		/// bytes) or made with 512-bit SHAKE, then hashed under Ed448PhPrefix.
		/// </summary>
		private static bool Ed448phVerify(byte[] message, int offset, int length, bool prehashed, byte[] context, byte[] publicKey, byte[] signature)
		{
			if (publicKey.Length != 57)
			{
				throw new System.Security.Cryptography.CryptographicException(ErrorBadPublicKeyLength);
			}
			if (signature.Length != Ed448SignatureLength)
			{
				throw new System.Security.Cryptography.CryptographicException(ErrorBadSignatureLength);
			}
			if (context.Length > 255)
			{
				throw new System.Security.Cryptography.CryptographicException(ErrorBadContextLength);
			}
			BigScalar combined = new BigScalar();
			BigScalar nonceProjective = new BigScalar();
			BigScalar responseBase = new BigScalar();
			ProjectivePoint nonceCached = new ProjectivePoint();
			EdwardsPoint publicPoint = new EdwardsPoint();
			EdwardsPoint noncePoint = new EdwardsPoint();
			if (signature[113] != 0 || EdwardsMath.DecodePoint448(ref publicPoint, publicKey) == false || EdwardsMath.DecodePoint448(ref noncePoint, signature) == false)
			{
				return false;
			}
			uint[] nonceScalar, challengeScalar, responseScalar;
			byte[] response = new byte[57];
			responseScalar = new uint[14];
			System.Array.Copy(signature, 57, response, 0, 57);
			if (EdwardsMath.DecodeScalar448(ref responseScalar, response) == 0)
			{
				return false;
			}
			byte[] challengeHash, domain, digest;
			ShakeHash shake = new ShakeHash();
			if (prehashed == true)
			{
				if (length != Ed25519SignatureLength)
				{
					throw new System.Security.Cryptography.CryptographicException(ErrorBadMessageHashLength);
				}
				digest = new byte[length];
				System.Array.Copy(message, offset, digest, 0, length);
			}
			else
			{
				shake.SetOutputBits(512);
				digest = shake.ComputeHash(message, offset, length);
			}
			shake.Initialize();
			shake.SetOutputBits(912);
			shake.TransformBlock(Ed448PhPrefix, 0, Ed448PhPrefix.Length, null, 0);
			domain = StringHelper.EncodeLength(context.Length);
			shake.TransformBlock(domain, 0, domain.Length, domain, 0);
			shake.TransformBlock(context, 0, context.Length, context, 0);
			shake.TransformBlock(signature, 0, 57, signature, 0);
			shake.TransformBlock(publicKey, 0, 57, publicKey, 0);
			shake.TransformFinalBlock(digest, 0, digest.Length);
			challengeHash = shake.Hash;
			challengeScalar = new uint[14];
			nonceScalar = new uint[14];
			EdwardsMath.ReduceWide448(ref challengeScalar, challengeHash, challengeHash.Length);
			EdwardsMath.DecodeScalar448(ref nonceScalar, signature);
			EdwardsMath.ScalarToField(ref responseBase, responseScalar, 448);
			EdwardsMath.LoadPoint(ref combined, publicPoint);
			EdwardsMath.MultiplyPoint(ref combined, challengeScalar);
			EdwardsMath.LoadPoint(ref nonceProjective, noncePoint);
			EdwardsMath.ToContext(ref nonceCached, nonceProjective);
			EdwardsMath.AddPoint(ref combined, nonceCached);
			EdwardsMath.Normalize(responseBase);
			EdwardsMath.Normalize(combined);
			return EdwardsMath.PointsEqual(combined, responseBase);
		}

		/// <summary>
		/// Fills the 144-byte secret key from a 32-byte seed. The seed goes to offset 112. SHA-512
		/// over DerivePublicKeyLabel and the seed is reduced to the scalar written at offset 0. The
		/// encoded point built from that scalar goes to offset 56.
		/// </summary>
		private static void DeriveSchnorrSecretKey(byte[] seed, byte[] secretKey)
		{
			if (seed.Length != 32 || secretKey.Length != SchnorrSecretKeyLength)
			{
				throw new System.Security.Cryptography.CryptographicException(ErrorBadKeyLength);
			}
			byte[] digest;
			BigScalar secretPoint = new BigScalar();
			ScalarInteger publicPoint = new ScalarInteger();
			System.Array.Copy(seed, 0, secretKey, SchnorrSeedOffset, 32);
			HashContext hasher = new HashContext();
			hasher.SetAlgorithm("SHA512");
			hasher.Update(DerivePublicKeyLabel, 0, DerivePublicKeyLabel.Length, false);
			hasher.Update(seed, 0, seed.Length, true);
			digest = hasher.GetHash();
			uint[] secretScalar = new uint[14];
			EdwardsMath.ReduceWide448(ref secretScalar, digest, digest.Length);
			EdwardsMath.EncodeScalar448(ref secretKey, secretScalar, 56);
			EdwardsMath.ScalarToField(ref secretPoint, secretScalar, 448);
			EdwardsMath.StorePoint(ref publicPoint, secretPoint);
			byte[] encoded = new byte[56];
			EdwardsMath.EncodePoint56(encoded, publicPoint);
			System.Array.Copy(encoded, 0, secretKey, 56, 56);
		}

		/// <summary>
		/// The public key is just bytes 56 to 111 of the secret key; nothing is computed.
		/// </summary>
		private static void GetSchnorrPublicKey(byte[] secretKey, byte[] publicKey)
		{
			if (secretKey.Length != SchnorrSecretKeyLength)
			{
				throw new System.Security.Cryptography.CryptographicException(ErrorBadSecretKeyLength);
			}
			if (publicKey.Length != 56)
			{
				throw new System.Security.Cryptography.CryptographicException(ErrorBadPublicKeyLength);
			}
			System.Array.Copy(secretKey, 56, publicKey, 0, 56);
		}

		/// <summary>
		/// The nonce hashes SignNonceLabel, the seed, the message and the seed again, and its
		/// encoded point fills signature bytes 0 to 55. The challenge hashes the stored public key,
		/// that point and the message, and is reduced twice. It is combined with the nonce and
		/// secret scalars, then FinalReduce448 runs and AddOrderOnBorrow448 uses the carry it
		/// returns. The response fills bytes 56 to 111; any bytes past 112 are left alone.
		/// </summary>
		private static void SchnorrSign(byte[] message, int offset, int length, byte[] secretKey, byte[] signature)
		{
			if (secretKey.Length != SchnorrSecretKeyLength)
			{
				throw new System.Security.Cryptography.CryptographicException(ErrorBadSecretKeyLength);
			}
			if (signature.Length < SchnorrSeedOffset)
			{
				throw new System.Security.Cryptography.CryptographicException(ErrorBadSignatureLength);
			}
			byte[] digest;
			BigScalar nonce = new BigScalar();
			ScalarInteger noncePoint = new ScalarInteger();
			HashContext hasher = new HashContext();
			hasher.SetAlgorithm("SHA512");
			uint carry;
			uint[] secretScalar = new uint[14];
			uint[] nonceScalar = new uint[14];
			uint[] challenge = new uint[14];
			if (EdwardsMath.DecodeScalar448(ref secretScalar, secretKey) == 0)
			{
				throw new System.Security.Cryptography.CryptographicException("Invalid secret key");
			}
			hasher.Update(SignNonceLabel, 0, SignNonceLabel.Length, false);
			hasher.Update(secretKey, SchnorrSeedOffset, 32, false);
			hasher.Update(message, offset, length, false);
			hasher.Update(secretKey, SchnorrSeedOffset, 32, true);
			digest = hasher.GetHash();
			EdwardsMath.ReduceWide448(ref nonceScalar, digest, digest.Length);
			EdwardsMath.ScalarToField(ref nonce, nonceScalar, 448);
			EdwardsMath.Normalize(nonce);
			EdwardsMath.StorePoint(ref noncePoint, nonce);
			byte[] encoded = new byte[56];
			EdwardsMath.EncodePoint56(encoded, noncePoint);
			hasher.Reset();
			hasher.Update(secretKey, 56, 56, false);
			hasher.Update(encoded, 0, encoded.Length, false);
			hasher.Update(message, offset, length, true);
			digest = hasher.GetHash();
			EdwardsMath.ReduceWide448(ref challenge, digest, digest.Length);
			EdwardsMath.ReduceScalar448(ref challenge, 14);
			EdwardsMath.MultiplyAdd448(ref nonceScalar, 14, challenge, 14, secretScalar, 14, -1);
			carry = (uint)EdwardsMath.FinalReduce448(ref nonceScalar, nonceScalar, 14, nonceScalar, 0, 14, -1);
			EdwardsMath.AddOrderOnBorrow448(ref nonceScalar, 14, carry);
			System.Array.Copy(encoded, 0, signature, 0, 56);
			EdwardsMath.EncodeScalar448(ref encoded, nonceScalar, 56);
			System.Array.Copy(encoded, 0, signature, 56, 56);
		}

		/// <summary>
		/// Rejects a public key or nonce point that does not decode, and a response that
		/// DecodeScalar448 refuses. The challenge hashes the public key, the first 56 signature
		/// bytes and the message. SchnorrCheck combines the public point, challenge and response,
		/// both at 446 bits, into a point whose encoding must match the signature's nonce point.
		/// </summary>
		private static bool SchnorrVerify(byte[] message, int offset, int length, byte[] publicKey, byte[] signature)
		{
			if (publicKey.Length != 56)
			{
				throw new System.Security.Cryptography.CryptographicException(ErrorBadPublicKeyLength);
			}
			if (signature.Length < SchnorrSeedOffset)
			{
				throw new System.Security.Cryptography.CryptographicException(ErrorBadSignatureLength);
			}
			ScalarInteger publicPoint = new ScalarInteger();
			ScalarInteger noncePoint = new ScalarInteger();
			byte[] digest;
			BigScalar combined = new BigScalar();
			HashContext hasher = new HashContext();
			hasher.SetAlgorithm("SHA512");
			if (EdwardsMath.DecodePoint56(ref publicPoint, publicKey) == false)
			{
				return false;
			}
			uint[] responseScalar = new uint[14];
			uint[] challenge = new uint[14];
			byte[] response = new byte[56];
			System.Array.Copy(signature, 56, response, 0, 56);
			if (EdwardsMath.DecodeScalar448(ref responseScalar, response) == 0)
			{
				return false;
			}
			hasher.Update(publicKey, 0, publicKey.Length, false);
			hasher.Update(signature, 0, 56, false);
			hasher.Update(message, offset, length, true);
			digest = hasher.GetHash();
			EdwardsMath.ReduceWide448(ref challenge, digest, digest.Length);
			if (EdwardsMath.DecodePoint56(ref noncePoint, signature) == false)
			{
				return false;
			}
			if (EdwardsMath.TryLoadPoint(ref combined, publicPoint) == 0)
			{
				return false;
			}
			EdwardsMath.SchnorrCheck(combined, challenge, 446, responseScalar, 446);
			EdwardsMath.StorePoint(ref publicPoint, combined);
			return EdwardsMath.PointEncodingsEqual(noncePoint, publicPoint) != 0;
		}

		// ---------------------------------------
		// STATIC DATA
		//
		private static byte[] EmptyBytes = new byte[0];
		//
		// SIGNED/VERIFY
		//
		private static byte[] Ed25519ContextPrefix = new byte[] {83, 105, 103, 69, 100, 50, 53, 53, 49, 57, 32, 110, 111, 32, 69, 100, 50, 53, 53, 49, 57, 32, 99, 111, 108, 108, 105, 115, 105, 111, 110, 115, 0};
		/// <summary>
		/// Domain prefixes: the two Ed25519 tables feed the ctx and ph routines, and the two Ed448
		/// tables the plain and ph Ed448 routines; each pair differs only in its final byte.
		/// </summary>
		private static byte[] Ed25519PhPrefix = new byte[] {83, 105, 103, 69, 100, 50, 53, 53, 49, 57, 32, 110, 111, 32, 69, 100, 50, 53, 53, 49, 57, 32, 99, 111, 108, 108, 105, 115, 105, 111, 110, 115, 1};
		private static byte[] Ed448ContextPrefix = new byte[] {83, 105, 103, 69, 100, 52, 52, 56, 0};
		private static byte[] Ed448PhPrefix = new byte[] {83, 105, 103, 69, 100, 52, 52, 56, 1};
		/// <summary>
		/// Labels hashed ahead of the seed: DerivePublicKeyLabel in DeriveSchnorrSecretKey and
		/// SignNonceLabel in SchnorrSign.
		/// </summary>
		private static byte[] DerivePublicKeyLabel = new byte[] {100, 101, 114, 105, 118, 101, 112, 107};
		private static byte[] SignNonceLabel = new byte[] {115, 105, 103, 110, 111, 110, 99, 101};
	}
}
