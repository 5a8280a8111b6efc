/*
 * Reads a password-protected BCFKS key store into certificates and PEM private keys. Load first
 * checks an HMAC over the protected content, then decrypts that content with AES-CCM and walks its
 * entries. ReadEntry sends each entry to ReadPrivateKey, which appends PEM text to PrivateKeys, or
 * to ReadSecretKey, and certificates go to CertificateChain. Every key comes from DeriveKey, which
 * runs PBKDF2 over the password joined with a purpose string, so the MAC, the store and each key
 * type get different keys.
 */
using System;
using System.Security.Cryptography;

namespace AeadCiphers
{
	class BcfksKeyStore
	{
		/// <summary>
		/// Built from the first certificate in CertificateChain after the entries have been read.
		/// </summary>
		public CertificateEntry2 Certificate;
		/// <summary>
		/// Key handle loaded from the PEM text of the first private key.
		/// </summary>
		public KeyHandle LoadedCertificate;

		// ParseBCFKS
		// Parses a PKCS12_BCFKS.
		// Throws EngineException
		public void Load(byte[] data, string password)
		{
			// Null or empty input returns without loading anything or touching the fields.
			if (data == null || data.Length == 0)
				return;

			// Stored before any key is derived, because DeriveKey reads _password on every call.
			_password = password;
			DerEncoder der = new DerEncoder(data);
			der.ParseChildren();

			// The outer sequence must hold the protected content as child 0 and the integrity
			// block as child 1.
			if (der.GetChildCount() < 2)
				throw new EngineException(447, "No more data.");

			der.GetChild(0).ParseChildren();
			if (der.GetChild(0).GetChildCount() != 2)
				throw new EngineException(447, "No more data.");

			AlgorithmIdentifier2 protection = new AlgorithmIdentifier2();
			protection.DecodeExact(der.GetChild(0).GetChild(0).GetEncoded());

			// Only this one protection scheme is accepted, and the same check repeats for each
			// stored key.
			if (!protection.Algorithm.Oid.Equals("1.2.840.113549.1.5.13"))
				throw new EngineException("BCFKS KeyStore cannot recognize protection algorithm.");

			der.GetChild(0).GetChild(1).ParseChildren();
			byte[] encryptedContent = der.GetChild(0).GetChild(1).ReadValue();

			// The integrity block has three parts: the MAC algorithm, the key derivation for the
			// MAC key, and the stored MAC value.
			der.GetChild(1).ParseChildren();
			if (der.GetChild(1).GetChildCount() != 3)
				throw new EngineException(447, "No more data.");

			AlgorithmIdentifier2 macAlgorithm = new AlgorithmIdentifier2();
			macAlgorithm.DecodeExact(der.GetChild(1).GetChild(0).GetEncoded());
			string macOid = macAlgorithm.Algorithm.Oid;

			// The variable is reused: the first decode only yields macOid, and this one yields the
			// derivation parameters passed to CalculateMac.
			macAlgorithm = new AlgorithmIdentifier2();
			macAlgorithm.DecodeExact(der.GetChild(1).GetChild(1).GetEncoded());

			der.GetChild(1).GetChild(2).ParseChildren();
			byte[] storedMac = der.GetChild(1).GetChild(2).ReadValue();

			// The MAC is computed over the _eNe bytes of child 0 and checked before anything is
			// decrypted, so a wrong password or an altered store fails here.
			byte[] calculatedMac = CalculateMac(der.GetChild(0)._eNe, macOid, macAlgorithm);

			if (!BufferHelper.BytesEqual(storedMac, calculatedMac))
				throw new EngineException("BCFKS KeyStore corrupted: MAC calculation failed.");

			// The "STORE_ENCRYPTION" purpose gives the content key, which differs from the
			// per-entry keys.
			byte[] decrypted = Decrypt(encryptedContent, "STORE_ENCRYPTION", protection.Parameters);

			if (decrypted == null)
				throw new EngineException("Decrypted failed.");

			der = new DerEncoder(decrypted);
			der.ParseChildren();
			der.GetChild(0).ReadInteger();
			BufferHelper.GetString(der.GetChild(2).ReadValue());
			BufferHelper.GetString(der.GetChild(3).ReadValue());

			// Child 4 of the decrypted sequence holds the entry list, and each entry is parsed and
			// handed to ReadEntry in order.
			der.GetChild(4).ParseChildren();
			for (int index = 0; index < der.GetChild(4).GetChildCount(); ++index)
			{
				der.GetChild(4).GetChild(index).ParseChildren();
				ReadEntry(der.GetChild(4).GetChild(index));
			}

			// Set only after every entry has parsed, so an exception above leaves the previous
			// value in place.
			SourceBytes = data;
			// The lists are appended to and never cleared, so index 0 is the first certificate and
			// the first key this instance has read.
			Certificate = CertificateChain.Count == 0 ? null : new CertificateEntry2((CertificateParser) CertificateChain[0]);

			if (Certificate == null)
				throw new EngineException("error");

			LoadedCertificate = new KeyHandle();
			PkcsCertificates.LoadPemKey(LoadedCertificate, (string) PrivateKeys[0]);
		} // ParseBCFKS

		/// <summary>
		/// Entry layout: child 0 is the type, children 1 to 3 and an optional child 5 are strings,
		/// and child 4 is the payload. Types 1 and 3 carry an encrypted private key plus its
		/// certificates, types 2 and 4 carry a secret key, and any other type throws.
		/// </summary>
		private void ReadEntry(DerEncoder entry)
		{
			int entryType = entry.GetChild(0).ReadInteger();
			BufferHelper.GetString(entry.GetChild(1).ReadValue());
			BufferHelper.GetString(entry.GetChild(2).ReadValue());
			BufferHelper.GetString(entry.GetChild(3).ReadValue());
			byte[] entryData = entry.GetChild(4).ReadValue();

			if (entry.GetChildCount() == 6)
			{
				BufferHelper.GetString(entry.GetChild(5).ReadValue());
			}

			if (entryType == 1 || entryType == 3)
			{
				DerEncoder der = new DerEncoder(entryData);
				der.ParseChildren();
				der.GetChild(0).ParseChildren();

				ReadPrivateKey(der.GetChild(0));

				der.GetChild(1).ParseChildren();

				// Certificates are appended in their stored order.
				for (int index = 0; index < der.GetChild(1).GetChildCount(); ++index)
				{
					CertificateParser parser = new CertificateParser();
					parser.DecodeExact(der.GetChild(1).GetChild(index).GetEncoded());
					CertificateChain.Add(parser);
				}
			}
			else if (entryType == 2 || entryType == 4)
			{
				DerEncoder der = new DerEncoder(entryData);
				der.ParseChildren();

				ReadSecretKey(der);
			}
			else
			{
				throw new EngineException("BCFKS KeyStore unable to recover secret key: type not recognized");
			}
		}
		
		/// <summary>
		/// Decrypts the secret key with the purpose "SECRET_KEY_ENCRYPTION", so it needs the store
		/// password just like the other entries.
		/// </summary>
		private void ReadSecretKey(DerEncoder entry)
		{
			AlgorithmIdentifier2 protection = new AlgorithmIdentifier2();
			protection.DecodeExact(entry.GetChild(0).GetEncoded());

			if (!protection.Algorithm.Oid.Equals("1.2.840.113549.1.5.13"))
				throw new EngineException("BCFKS KeyStore cannot recognize protection algorithm.");

			byte[] bytes = entry.GetChild(1).ReadValue();

			DerEncoder der = new DerEncoder(Decrypt(bytes, "SECRET_KEY_ENCRYPTION", protection.Parameters));
			der.ParseChildren();
			der.GetChild(0).ReadObjectIdentifier();
			der.GetChild(1).ReadValue();
		}

		/// <summary>
		/// Decrypts the entry with the purpose "PRIVATE_KEY_ENCRYPTION" and decodes it as a private
		/// key structure. It records the algorithm OID and appends the key to PrivateKeys as PEM
		/// text labelled "PRIVATE KEY".
		/// </summary>
		private void ReadPrivateKey(DerEncoder entry)
		{
			AlgorithmIdentifier2 protection = new AlgorithmIdentifier2();
			protection.DecodeExact(entry.GetChild(0).GetEncoded());

			if (!protection.Algorithm.Oid.Equals("1.2.840.113549.1.5.13"))
				throw new EngineException("BCFKS KeyStore cannot recognize protection algorithm.");

			byte[] bytes = entry.GetChild(1).ReadValue();

			byte[] decrypted = Decrypt(bytes, "PRIVATE_KEY_ENCRYPTION", protection.Parameters);

			PrivateKeyInfo2 keyInfo = new PrivateKeyInfo2();
			keyInfo.DecodeExact(decrypted);

			_keyAlgorithmName = keyInfo.AlgorithmId.Algorithm.Oid;
			PrivateKeys.Add(BufferHelper.GetString(BufferHelper.ToPem(keyInfo.GetEncoding(), "PRIVATE KEY")));
		}

		// CalculateMac
		private byte[] CalculateMac(byte[] data, string macOid, AlgorithmIdentifier2 keyDerivation)
		{
			// Reads the salt, iteration count, optional key length and PRF, derives the
			// "INTEGRITY_CHECK" key and returns HMAC-SHA512 over data. A derivation OID other than
			// the accepted one throws. A failure inside the try, including an unsupported MAC OID,
			// yields null instead.
			byte[] salt = null;
			int iterations = 0;
			int keyLength = 0;
			AlgorithmIdentifier2 prf = new AlgorithmIdentifier2();

			if (!keyDerivation.Algorithm.Oid.Equals("1.2.840.113549.1.5.12"))
			{
				throw new EngineException("BCFKS KeyStore: unrecognized MAC PBKD.");
			}

			DerEncoder der = new DerEncoder(keyDerivation.Parameters.GetEncoding());
			der.ParseChildren();
			salt = der.GetChild(0).ReadValue();
			iterations = der.GetChild(1).ReadInteger();

			// With three children the PRF follows the iteration count and keyLength stays 0. With
			// four children an explicit key length comes first, so (salt, 10000, 64, prf) gives
			// keyLength 64.
			if (der.GetChildCount() == 3)
			{
				prf.DecodeExact(der.GetChild(2).GetEncoded());
			}
			else if (der.GetChildCount() == 4)
			{
				keyLength = der.GetChild(2).ReadInteger();
				prf.DecodeExact(der.GetChild(3).GetEncoded());
			}

			try
			{
				if (!macOid.Equals("1.2.840.113549.2.11"))
				{
					throw new EngineException("HMAC algorithm \"" + macOid + "\" is not supported.");
				}

				return CryptoEngine.ComputeHmac("HMACSHA512", DeriveKey("INTEGRITY_CHECK", salt, iterations, keyLength, prf.Algorithm.Oid), data);
			}
			catch (Exception)
			{
			}

			return null;
		}

		private byte[] Decrypt(byte[] data, string purpose, DerValue parameters)
		{
			// Starts from a key length of 32 and an ICV length of 12. Child 0 names the key
			// derivation (salt, iterations, optional key length, PRF) and child 1 names the cipher
			// with its nonce and ICV length. When an OID does not match, those fields keep their
			// defaults and nonce stays null.
			byte[] salt = null;
			int iterations = 0;
			int keyLength = 32;
			AlgorithmIdentifier2 prf = new AlgorithmIdentifier2();
			byte[] nonce = null;
			int icvLength = 12;

			DerEncoder der = new DerEncoder(parameters.GetEncoding());
			der.ParseChildren();

			if(der.GetChild(0).GetChild(0).ReadObjectIdentifier().Equals("1.2.840.113549.1.5.12"))
			{
				salt = der.GetChild(0).GetChild(1).GetChild(0).ReadValue();
				iterations = der.GetChild(0).GetChild(1).GetChild(1).ReadInteger();

				if (der.GetChild(0).GetChild(1).GetChildCount() == 3)
				{
					prf.DecodeExact(der.GetChild(0).GetChild(1).GetChild(2).GetEncoded());
				}
				else if (der.GetChild(0).GetChild(1).GetChildCount() == 4)
				{
					keyLength = der.GetChild(0).GetChild(1).GetChild(2).ReadInteger();
					prf.DecodeExact(der.GetChild(0).GetChild(1).GetChild(3).GetEncoded());
				}
			}

			if(der.GetChild(1).GetChild(0).ReadObjectIdentifier().Equals("2.16.840.1.101.3.4.1.47"))
			{
				nonce = der.GetChild(1).GetChild(1).GetChild(0).ReadValue();
				icvLength = der.GetChild(1).GetChild(1).GetChild(1).ReadInteger();
			}
			byte[] key = DeriveKey(purpose, salt, iterations, keyLength, prf.Algorithm.Oid);

			try 
			{
				CryptoEngine cipher = new CryptoEngine();
				// SetAeadNonce then supplies the nonce and ICV length before Transform runs over
				// the whole input. Any failure returns null, which Load reports as a failed
				// decryption.
				cipher.InitCipher("aes-ccm", key, nonce, true, CipherMode.ECB, PaddingMode.None);
				cipher.SetAeadNonce(nonce, icvLength, new byte[0]);
				return cipher.Transform(data, 0, data.Length, true);
			}
			catch (Exception)
			{
			}

			return null;
		}

		// CalculatePBKD
		private byte[] DeriveKey(string purpose, byte[] salt, int iterations, int keyLength, string prfOid)
		{
			// The PBKDF2 password is the password bytes followed by the purpose bytes, both in
			// GetPasswordBytes form, so "pw" and "AB" give 6 + 6 = 12 bytes. The PRF OID selects
			// HMAC-SHA512 or HMAC-SHA3-512, and any other OID or a failed derivation returns null.
			byte[] b1 = GetPasswordBytes(_password);
			byte[] b2 = GetPasswordBytes(purpose);
			byte[] destinationArray = new byte[b1.Length + b2.Length];
			ScpIO.ArrayHelper.Copy(b1, 0, destinationArray, 0, b1.Length);
			ScpIO.ArrayHelper.Copy(b2, 0, destinationArray, b1.Length, b2.Length);
			
			if (prfOid.Equals("1.2.840.113549.2.11"))
			{
				try
				{
					return CryptoEngine.DeriveKeyPbkdf2("HMACSHA512", destinationArray, salt, iterations, keyLength);
				}
				catch (Exception)
				{

				}
			}
			else if (prfOid.Equals("2.16.840.1.101.3.4.2.16"))
			{
				try
				{
					return CryptoEngine.DeriveKeyPbkdf2("HMACSHA3_512", destinationArray, salt, iterations, keyLength);
				}
				catch (Exception)
				{

				}
			}

			return null;
		}

        // StringToUnicode
        // Convert each character in the input string to it's two-byte unicode equivalent.
        public static byte[] GetPasswordBytes(string text)
		{
			// Each character becomes two bytes, high byte first, followed by two trailing zero
			// bytes, so "ab" gives 00 61 00 62 00 00. An empty string gives an empty array with no
			// trailing zeros.
			if (text.Length > 0)
			{
				byte[] result = new byte[(text.Length + 1) * 2];
				
				for (int index = 0; index != text.Length; ++index)
				{
					result[index * 2] = (byte) ((uint) text[index] >> 8);
					result[index * 2 + 1] = (byte) text[index];
				}
				return result;
			}

			return new byte[0];
		} // StringToUnicode

		/// <summary>
		/// Certificates parsed from the key entries, in the order they were read.
		/// </summary>
		public ScpIO.ObjectList CertificateChain = new ScpIO.ObjectList();

		/// <summary>
		/// PEM text of each decrypted private key, in the order it was read.
		/// </summary>
		public ScpIO.ObjectList PrivateKeys = new ScpIO.ObjectList();

		/// <summary>
		/// The raw input of the last Load that got past entry parsing.
		/// </summary>
		public byte[] SourceBytes = EmptyBytes.Empty;

		private string _password = "";

		/// <summary>
		/// OID of the algorithm of the most recently decoded private key.
		/// </summary>
		private string _keyAlgorithmName = "";
	} // BCFKSParser
}
