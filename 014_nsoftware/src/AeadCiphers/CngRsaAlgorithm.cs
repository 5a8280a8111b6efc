/*
 * Implements RSA key handling, signing and verification on a native CNG key handle.
 * ExportParameters creates a key if no handle exists yet, then exports it as a public or full
 * private blob. It parses the blob's little-endian header and fields into RSAParameters and also
 * stores the result in rsaParameters. SignRsa and VerifyRsa choose PSS or PKCS#1 padding and pass
 * the hash directly to the provider. EnsurePrivateParameters fills in missing private values by
 * importing the parameters and exporting them back, and CheckStatus turns nonzero native status
 * codes into EngineException messages.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace AeadCiphers 
{
	internal partial class CngRsaAlgorithm : AsymmetricAlgorithm, IRsaProvider 
	{
		private RSAParameters rsaParameters;
		private IntPtr keyHandle = IntPtr.Zero;
		
	
		~CngRsaAlgorithm() 
		{
			Dispose(false);
		}

		public void SetRsaParameters(RSAParameters parameters) 
		{
			ImportRsaParameters(parameters);
		}

		public RSAParameters GetRsaParameters() 
		{
			return rsaParameters;
		}

		public RSAParameters GenerateRsaParameters(int keySize) 
		{
			return ExportParameters(keySize, true);
		}

		public RSAParameters ExportParameters(int keySize, bool includePrivate) 
		{
			// keySize is used only when no key handle exists yet. If a key is already present, it
			// is exported whatever size is passed.
			if (keyHandle == IntPtr.Zero) 
			{
				CreateKey(keySize);
			}
			ExportKeyBlob(includePrivate, ref rsaParameters);
			return rsaParameters;
		}

		private void ExportKeyBlob(bool includePrivate, ref RSAParameters parameters) 
		{
			uint status = 0;
			int blobLength = 0;
			string blobType = (includePrivate ? "RSAFULLPRIVATEBLOB" : "RSAPUBLICBLOB");

			// The first call passes no buffer to learn the blob length, and the second fills a
			// buffer of exactly that size.
			status = BCryptNative2.ExportKey(keyHandle, IntPtr.Zero, blobType, IntPtr.Zero, null, 0, out blobLength, 0);
			if (status != 0) 
			{
				CheckStatus(status);
			}

			byte[] blob = new byte[blobLength];
			status = BCryptNative2.ExportKey(keyHandle, IntPtr.Zero, blobType, IntPtr.Zero, blob, blob.Length, out blobLength, 0);
			if (status != 0) 
			{
				CheckStatus(status);
			}
        
			parameters = default(RSAParameters);
			string keyType = "";
			int offset = 0;

			// The first four bytes identify the blob kind. They are followed by little-endian
			// 32-bit fields for the bit length (read and discarded), exponent length, modulus
			// length and two prime lengths.
			if (ByteQueue2.RangeEquals(blob, 0, BCryptNative.RsaFullPrivateMagic, offset, 4)) 
			{
				keyType = BCryptNative.FullPrivateBlob;
			} 
			else if (ByteQueue2.RangeEquals(blob, 0, BCryptNative.RsaPrivateMagic, offset, 4)) 
			{
				keyType = BCryptNative.PrivateBlob;
			} 
			else if (ByteQueue2.RangeEquals(blob, 0, BCryptNative.RsaPublicMagic, offset, 4)) 
			{
				keyType = BCryptNative.PublicBlob;
			}
        
			offset += 4;
			BufferHelper.ReadLittleEndian(blob, offset, 4);
			offset += 4;

			int exponentLength = (int) BufferHelper.ReadLittleEndian(blob, offset, 4);
			offset += 4;

			int modulusLength = (int) BufferHelper.ReadLittleEndian(blob, offset, 4);
			offset += 4;

			int prime1Length = 0;
			int prime2Length = 0;
			if (keyType == BCryptNative.FullPrivateBlob || keyType == BCryptNative.PrivateBlob) 
			{
				prime1Length = (int)BufferHelper.ReadLittleEndian(blob, offset, 4);
				offset += 4;
            
				prime2Length = (int) BufferHelper.ReadLittleEndian(blob, offset, 4);
				offset += 4;
			}
			else
			{
				// Public blobs still carry the two prime-length fields, so they are skipped to
				// reach the exponent at offset 24.
				offset += 8;
			}

			// Fields follow the header back to back. For example, a 2048-bit key with a 3-byte
			// exponent puts the exponent at bytes 24 to 26 and the 256-byte modulus from byte 27.
			parameters.Exponent = new byte[exponentLength];
			System.Array.Copy(blob, offset, parameters.Exponent, 0, exponentLength);
			offset += exponentLength;
        
			parameters.Modulus = new byte[modulusLength];
			System.Array.Copy(blob, offset, parameters.Modulus, 0, modulusLength);
			offset += modulusLength;

			if (keyType == BCryptNative.FullPrivateBlob || keyType == BCryptNative.PrivateBlob) 
			{
				parameters.P = new byte[prime1Length];
				System.Array.Copy(blob, offset, parameters.P, 0, prime1Length);
				offset += prime1Length;

				parameters.Q = new byte[prime2Length];
				System.Array.Copy(blob, offset, parameters.Q, 0, prime2Length);
				offset += prime2Length;

				if (keyType == BCryptNative.FullPrivateBlob) 
				{
					// In a full private blob DP and InverseQ take the first prime's length, DQ
					// takes the second's, and D is as long as the modulus.
					parameters.DP = new byte[prime1Length];
					System.Array.Copy(blob, offset, parameters.DP, 0, prime1Length);
					offset += prime1Length;

					parameters.DQ = new byte[prime2Length];
					System.Array.Copy(blob, offset, parameters.DQ, 0, prime2Length);
					offset += prime2Length;

					parameters.InverseQ = new byte[prime1Length];
					System.Array.Copy(blob, offset, parameters.InverseQ, 0, prime1Length);
					offset += prime1Length;

					parameters.D = new byte[modulusLength];
					System.Array.Copy(blob, offset, parameters.D, 0, modulusLength);
				}
			}
		}

		public byte[] SignRsa(byte[] hash, string hashAlgorithm, bool usePss, string reserved, int saltLength, bool includeAlgorithm) 
		{
			byte[] signature = null;
			uint status = 0;
			int signatureLength = 0;
        
			if (keyHandle == IntPtr.Zero) 
			{
				throw new EngineException("Specified RSA keys are invalid.");
			}
        
			if (usePss) 
			{
				BCryptNative.PssPaddingInfo pssInfo = default(BCryptNative.PssPaddingInfo);
				// A salt length of -1 means the salt matches the hash length; for example, a
				// 32-byte SHA-256 hash gives a 32-byte salt.
				if (saltLength == -1) 
				{
					saltLength = hash.Length;
				}
				pssInfo.SaltSize = saltLength;
				// With includeAlgorithm false the padding info carries no hash algorithm name.
				pssInfo.AlgorithmId = includeAlgorithm ? NormalizeHashAlgorithm(hashAlgorithm) : null;
            
				// As with export, the first call only sizes the signature and the second writes
				// it.
				status = BCryptNative2.SignHashPss(keyHandle, ref pssInfo, hash, hash.Length, null, 0, out signatureLength, BCryptNative2.PadPss);

				if (status != 0u) 
				{
					CheckStatus(status);
				}

				signature = new byte[signatureLength];

				status = BCryptNative2.SignHashPss(keyHandle, ref pssInfo, hash, hash.Length, signature, signature.Length, out signatureLength, BCryptNative2.PadPss);
				if (status != 0u) 
				{
					CheckStatus(status);
				}
			} 
			else 
			{
				BCryptNative.Pkcs1PaddingInfo pkcs1Info = default(BCryptNative.Pkcs1PaddingInfo);
				pkcs1Info.AlgorithmId = includeAlgorithm ? NormalizeHashAlgorithm(hashAlgorithm) : null;

				status = BCryptNative2.SignHashPkcs1(keyHandle, ref pkcs1Info, hash, hash.Length, null, 0, out signatureLength, BCryptNative2.PadPkcs1);
				if (status != 0u) 
				{
					CheckStatus(status);
				}

				signature = new byte[signatureLength];
				status = BCryptNative2.SignHashPkcs1(keyHandle, ref pkcs1Info, hash, hash.Length, signature, signature.Length, out signatureLength, BCryptNative2.PadPkcs1);
				if (status != 0u) 
				{
					CheckStatus(status);
				}
			}

			return signature;

		}

		public bool VerifyRsa(byte[] signature, byte[] hash, string hashAlgorithm, bool usePss, string reserved, int saltLength, bool includeAlgorithm) 
		{
			if (keyHandle == IntPtr.Zero) 
			{
				throw new EngineException("Specified ECC keys are invalid.");
			}

			uint status = 0;

			if (usePss) 
			{
				BCryptNative.PssPaddingInfo pssInfo = default(BCryptNative.PssPaddingInfo);
				if (saltLength == -1) 
				{
					saltLength = hash.Length;
				}
				pssInfo.SaltSize = saltLength;

				pssInfo.AlgorithmId = includeAlgorithm ? NormalizeHashAlgorithm(hashAlgorithm) : null;
				status = BCryptNative2.VerifySignaturePss(keyHandle, ref pssInfo, hash, hash.Length, signature, signature.Length, BCryptNative2.PadPss);
			} 
			else 
			{
				BCryptNative.Pkcs1PaddingInfo pkcs1Info = default(BCryptNative.Pkcs1PaddingInfo);
				pkcs1Info.AlgorithmId = includeAlgorithm ? NormalizeHashAlgorithm(hashAlgorithm) : null;
            
				status = BCryptNative2.VerifySignaturePkcs1(keyHandle, ref pkcs1Info, hash, hash.Length, signature, signature.Length, BCryptNative2.PadPkcs1);
			}

			// Any nonzero status is reported as false rather than thrown.
			if (status == 0u) 
			{
				return true;
			}

			return false;
		}

		public string NormalizeHashAlgorithm(string name) 
		{
			// A null or empty name defaults to SHA1. Other names are upper-cased and matched
			// exactly, so "sha256" gives SHA256, while an unmatched name such as "SHA-256" gives
			// an empty string.
			if (BufferHelper.IsNullOrEmpty(name)) 
			{
				//empty
				return "SHA1";
			}

			name = name.ToUpper();
			if (name.Equals("SHA1")) 
			{
				return "SHA1";
			}
			if (name.Equals("SHA256")) 
			{
				return "SHA256";
			}
			if (name.Equals("SHA384")) 
			{
				return "SHA384";
			}
			if (name.Equals("SHA512")) 
			{
				return "SHA512";
			}
			if (name.Equals("MD2")) 
			{
				return "MD2";
			}
			if (name.Equals("MD4")) 
			{
				return "MD4";
			}
			if (name.Equals("MD5")) 
			{
				return "MD5";
			}
			return "";
		}

		private static string SignatureAlgorithmName = "RSA";

		public CngRsaAlgorithm() 
		{
			
		}

		public void EnsurePrivateParameters(ref RSAParameters parameters) 
		{
			// Nothing is done unless exponent, modulus, P and Q are all present. It also returns
			// early when D, DP, DQ and InverseQ are all present already.
			if (parameters.Exponent == null || parameters.Exponent.Length == 0 || parameters.Modulus == null || parameters.Modulus.Length == 0 || parameters.P == null || parameters.P.Length == 0 || parameters.Q == null || parameters.Q.Length == 0) 
			{
				return;
			}

			if (parameters.D != null && parameters.D.Length != 0 && parameters.DP != null && parameters.DP.Length != 0 && parameters.DQ != null && parameters.DQ.Length != 0 && parameters.InverseQ != null && parameters.InverseQ.Length != 0) 
			{
				return;
			}

			ImportRsaParameters(parameters);
			uint status = 0;

			byte[] exportPolicy = BitConverter.GetBytes(BCryptNative2.AllowPlaintextExportFlag);
			// The key must allow plaintext export before its full private blob can be read back
			// with the missing fields.
			status = BCryptNative2.SetProperty(keyHandle, "Export Policy", exportPolicy, exportPolicy.Length, 0x80000000u);
			if (status != 0u) 
			{
				CheckStatus(status);
			}

			// Overwrites the caller's parameters with everything parsed from the exported full
			// private blob.
			ExportKeyBlob(true, ref parameters);
		}

		private void CheckStatus(uint status) 
		{
			// Maps the listed status values to their messages and any other nonzero value to
			// lowercase hex, e.g. 0x1F becomes "Inner Error: 0x1f".
			if (status == 0) 
			{
				return;
			}
			if (status == 0x80090026u) 
			{
				throw new EngineException("Inner Error: The supplied handle is invalid.");
			}
			if (status == 0x80090028u) 
			{
				throw new EngineException("Inner Error: The buffer supplied to a function was too small.");
			}
			if (status == 0x80090029u) 
			{
				throw new EngineException("Inner Error: The requested operation is not supported.");
			}
        
			if (status == 0x80090027u) 
			{
				throw new EngineException("Inner Error: The parameter is incorrect.");
			}

			if (status == 0x8010006Eu) 
			{
				throw new EngineException("Inner Error: The action was canceled by the user.");
			}
			throw new EngineException("Inner Error: 0x" + Convert.ToString(status, 16));
		}

		public override string SignatureAlgorithm 
		{
			get 
			{
				return SignatureAlgorithmName;
			}
		}

		public override string KeyExchangeAlgorithm 
		{
			get 
			{
				return null;
			}
		}

		public override void FromXmlString(string xmlString) 
		{
		}

		public override string ToXmlString(bool includePrivateParameters) 
		{
			return "";
		}
	}
}
