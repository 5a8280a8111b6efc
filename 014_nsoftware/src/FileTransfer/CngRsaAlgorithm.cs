using System;
using System.Security.Cryptography;

namespace FileTransfer
{
		/// <summary>
		/// A wrapper around the native CNG RSA key functions.
		/// </summary>
		internal partial class CngRsaAlgorithm : AsymmetricAlgorithm, IRsaKeyOps
		{
				/// <summary>
				/// Handle to the native key.
				/// </summary>
				private IntPtr keyHandle = IntPtr.Zero;

				/// <summary>
				/// RSA public and private key container.
				/// </summary>
				private RSAParameters keyParameters;

				/// <summary>
				/// The name of the algorithm to which this abstraction
				/// of RSA applies.
				/// </summary>
				private static string AlgorithmName = "RSA";

				/// <summary>
				/// Releases all resources before the instance is reclaimed by <see cref="GC"/>.
				/// </summary>
				~CngRsaAlgorithm()
				{
						// Runs only from the finalizer, so managed objects may already be
						// collected and only native state should be released here.
						Dispose(false);
				}

				/// <summary>
				/// Associates the provided key data with this algorithm.
				/// </summary>
				/// <param name="parameters">The public/private key data to associate.</param>
				public void ImportKey(RSAParameters parameters)
				{
						// Importing replaces the native key handle and keyParameters.
						ImportNativeKey(parameters);
				}

				/// <summary>
				/// Exports the key data associated with this algorithm.
				/// </summary>
				/// <returns>The structure containing the key data.</returns>
				public RSAParameters ExportKey()
				{
						// Returns the last exported or imported structure without touching the
						// native key, so it can be empty before any export.
						return keyParameters;
				}

				/// <summary>
				/// Creates a key of the given size if none exists and exports it with its private data.
				/// </summary>
				/// <param name="keySize">The key bit length.</param>
				/// <returns>The structure containing the key data.</returns>
				public RSAParameters GenerateKey(int keySize)
				{
						// Creates a key only when no handle exists; an existing key is exported
						// unchanged and keySize is then ignored.
						return ExportParametersCore(keySize, /*includePrivateParameters:*/true);
				}

				/// <summary>
				/// Exports key data associated with this algorithm.
				/// </summary>
				/// <param name="keySize">The key bit length used when a key has to be created.</param>
				/// <param name="includePrivateParameters">
				/// <b>true</b> to include private key data if available; <b>false</b> to export public key data only.
				/// </param>
				/// <returns>The structure containing the public and possibly private key data.</returns>
				public RSAParameters ExportParametersCore(int keySize, bool includePrivateParameters)
				{
						// keySize matters only on this path; with a key already loaded the
						// requested size has no effect.
						if (keyHandle == IntPtr.Zero)
						{
								CreateNativeKey(keySize);
						}

						// Always export public, optionally export private...
						ExportNativeKey(/*pvt:*/includePrivateParameters, /*params*/ref keyParameters);

						return keyParameters;
				}

				/// <summary>
				/// Internal helper to export the native key to a .NET RSAParameters struct.
				/// </summary>
				/// <param name="includePrivate"><b>true</b> to export private key data if available; <b>false</b> to export public key data only.</param>
				/// <param name="parameters">Reference to an RSAParameters struct to populate.</param>
				private void ExportNativeKey(bool includePrivate, ref RSAParameters parameters)
				{
						// NCrypt export follows the two-call pattern: the first call with a null
						// buffer reports the required size, the second fills it.
						uint status = 0;
						int size = 0;
						// The full private blob carries DP, DQ, InverseQ and D besides the primes,
						// which the parsing below relies on.
						String blobType = (includePrivate) ? "RSAFULLPRIVATEBLOB" : "RSAPUBLICBLOB";

						status = NCryptNative.ExportKey(keyHandle, IntPtr.Zero, blobType, IntPtr.Zero, null, 0, out size, 0);
						if (status != 0)
						{
								ThrowOnError(status);
						}

						byte[] blob = new byte[size];
						// size is rewritten here, but the blob keeps its first-call length and all
						// parsing follows the header lengths.
						status = NCryptNative.ExportKey(keyHandle, IntPtr.Zero, blobType, IntPtr.Zero, blob, blob.Length, out size, 0);
						if (status != 0)
						{
								ThrowOnError(status);
						}

						parameters = new RSAParameters();
						// If no magic matches, kind stays empty and the blob is parsed as public
						// data only: exponent then modulus.
						String kind = "";
						int offset = 0;
						//identify the blob type from its magic
						if (ByteAccumulator.AreEqual(blob, 0, ChecksumTypes.FullPrivateMagic, offset, 4))
						{
								//RSAFULLPRIVATEBLOB
								kind = ChecksumTypes.FullPrivateBlobType;
						}
						else if (ByteAccumulator.AreEqual(blob, 0, ChecksumTypes.PrivateMagic, offset, 4))
						{
								//RSAPRIVATEBLOB
								kind = ChecksumTypes.PrivateBlobType;
						}
						else if (ByteAccumulator.AreEqual(blob, 0, ChecksumTypes.PublicMagic, offset, 4))
						{
								//RSAPUBLICBLOB
								kind = ChecksumTypes.PublicBlobType;
						}
						// The header is six little-endian 32-bit fields: magic, bit length,
						// exponent length, modulus length, prime1 length, prime2 length. The prime
						// lengths are also present in public blobs and are skipped by the offset
						// arithmetic for every kind.
						offset += 4;

						//key bit length, not needed
						StringHelper.ToUInt32(blob, offset, 4);
						offset += 4;

						//public exponent length
						int exponentLength = (int)StringHelper.ToUInt32(blob, offset, 4);
						offset += 4;

						//modulus length
						int modulusLength = (int)StringHelper.ToUInt32(blob, offset, 4);
						offset += 4;
						int prime1Length = 0;
						int prime2Length = 0;
						// For a public blob the two prime-length fields are not read, but they
						// are skipped, so the exponent is read from offset 24.
						if (kind == ChecksumTypes.FullPrivateBlobType || kind == ChecksumTypes.PrivateBlobType)
						{
								prime1Length = (int)StringHelper.ToUInt32(blob, offset, 4); //prime1
								offset += 4;
								prime2Length = (int)StringHelper.ToUInt32(blob, offset, 4); //prime2
								offset += 4;
						}
						else
						{
								offset += 8;
						}

						// Data follows the header in the order exponent, modulus, P, Q, DP, DQ,
						// InverseQ, D. Each length must match the header or later fields shift.
						parameters.Exponent = new byte[exponentLength];
						Array.Copy(blob, offset, parameters.Exponent, /*destinationIndex:*/0, exponentLength);
						offset += exponentLength;
						parameters.Modulus = new byte[modulusLength];
						Array.Copy(blob, offset, parameters.Modulus, /*destinationIndex:*/0, modulusLength);
						offset += modulusLength;

						if (kind == ChecksumTypes.FullPrivateBlobType || kind == ChecksumTypes.PrivateBlobType)
						{
								parameters.P = new byte[prime1Length];
								Array.Copy(blob, offset, parameters.P, /*destinationIndex:*/0, prime1Length);
								offset += prime1Length;
								parameters.Q = new byte[prime2Length];
								Array.Copy(blob, offset, parameters.Q, /*destinationIndex:*/0, prime2Length);
								offset += prime2Length;
						}

						//if private
						if (kind == ChecksumTypes.FullPrivateBlobType)
						{
								// DP and InverseQ have prime1's length, DQ has prime2's length and
								// D has the modulus length. For a 2048-bit key with 1024-bit
								// primes that is 128, 128, 128 and 256 bytes.
								parameters.DP = new byte[prime1Length];
								Array.Copy(blob, offset, parameters.DP, /*destinationIndex:*/0, prime1Length);
								offset += prime1Length;
								parameters.DQ = new byte[prime2Length];
								Array.Copy(blob, offset, parameters.DQ, /*destinationIndex:*/0, prime2Length);
								offset += prime2Length;
								parameters.InverseQ = new byte[prime1Length];
								Array.Copy(blob, offset, parameters.InverseQ, /*destinationIndex:*/0, prime1Length);
								offset += prime1Length;
								parameters.D = new byte[modulusLength];
								Array.Copy(blob, offset, parameters.D, /*destinationIndex:*/0, modulusLength);
						}
				}

				/// <summary>
				/// Signs a hash using the key stored in this instance.
				/// </summary>
				/// <param name="hash">The hash to sign.</param>
				/// <param name="hashAlgorithm">The hash algorithm name.</param>
				/// <param name="usePss"><b>true</b> to use PSS padding, <b>false</b> to use PKCS#1 v1.5 padding.</param>
				/// <param name="padding">Not used.</param>
				/// <param name="saltLength">The PSS salt length, or -1 for the hash length.</param>
				/// <param name="includeAlgorithmId"><b>true</b> to pass the hash algorithm to the padding.</param>
				/// <returns>The signature.</returns>
				public byte[] RsaSign(byte[] hash, String hashAlgorithm, bool usePss, String padding, int saltLength, bool includeAlgorithmId)
				{
						byte[] signature = null;
						uint status = 0;
						int size = 0;

						// Signing needs a loaded native key; call ImportKey or GenerateKey first.
						if (keyHandle == IntPtr.Zero)
						{
								throw new SshException("Specified RSA keys are invalid.");
						}

						if (usePss)
						{
								ChecksumTypes.PssPaddingInfo pssInfo;
								pssInfo = new ChecksumTypes.PssPaddingInfo();
								// A salt length of -1 means the salt equals the hash length, for
								// example 32 bytes for a SHA-256 hash.
								if (saltLength == -1)
								{
										saltLength = hash.Length;
								}

								pssInfo.SaltLength = saltLength;
								// A null algorithm id signs the raw hash with no hash identifier
								// in the padding.
								pssInfo.AlgorithmId = (includeAlgorithmId) ? NormalizeHashAlgorithm(hashAlgorithm) : null;

								//invoke once to get the output buffer length
								status = NCryptNative.SignHashPss(keyHandle, ref pssInfo, hash, hash.Length, null, 0, out size,
									NCryptNative.PadPss);
								if (status != 0)
								{
										ThrowOnError(status);
								}

								//allocate output buffer
								signature = new byte[size];

								status = NCryptNative.SignHashPss(keyHandle, ref pssInfo, hash, hash.Length, signature, signature.Length, out size,
									NCryptNative.PadPss);

								if (status != 0)
								{
										ThrowOnError(status);
								}
						}
						else
						{
								// This padding-info struct carries only the algorithm id and is
								// used for PKCS#1 v1.5 signing.
								ChecksumTypes.Pkcs1PaddingInfo pkcsInfo;
								pkcsInfo = new ChecksumTypes.Pkcs1PaddingInfo();
								pkcsInfo.AlgorithmId = (includeAlgorithmId) ? NormalizeHashAlgorithm(hashAlgorithm) : null;
								status = NCryptNative.SignHashPkcs1(keyHandle, ref pkcsInfo, hash, hash.Length, null, 0, out size,
									NCryptNative.PadPkcs1);
								if (status != 0)
								{
										ThrowOnError(status);
								}

								//allocate output buffer
								signature = new byte[size];

								status = NCryptNative.SignHashPkcs1(keyHandle, ref pkcsInfo, hash, hash.Length, signature, signature.Length, out size,
									NCryptNative.PadPkcs1);

								if (status != 0)
								{
										ThrowOnError(status);
								}
						}

						return signature;
				}

				/// <summary>
				/// Validates a signature over a hash using the key stored in this instance.
				/// </summary>
				/// <param name="signature">Signature to verify.</param>
				/// <param name="hash">The signed hash.</param>
				/// <param name="hashAlgorithm">Name of the hash algorithm used.</param>
				/// <param name="usePss"><b>true</b> for PSS padding, <b>false</b> for PKCS#1 v1.5 padding.</param>
				/// <param name="padding">Not used.</param>
				/// <param name="saltLength">The PSS salt length, or -1 for the hash length.</param>
				/// <param name="includeAlgorithmId"><b>true</b> to pass the hash algorithm to the padding.</param>
				/// <returns><b>true</b> if the signature is valid; otherwise <b>false</b>.</returns>
				public bool RsaVerify(byte[] signature, byte[] hash, String hashAlgorithm, bool usePss, String padding, int saltLength, bool includeAlgorithmId)
				{
						if (keyHandle == IntPtr.Zero)
						{
								throw new SshException("Specified ECC keys are invalid.");
						}

						uint status = 0;
						if (usePss)
						{
								ChecksumTypes.PssPaddingInfo pssInfo;
								pssInfo = new ChecksumTypes.PssPaddingInfo();
								if (saltLength == -1)
								{
										saltLength = hash.Length;
								}

								pssInfo.SaltLength = saltLength;
								pssInfo.AlgorithmId = (includeAlgorithmId) ? NormalizeHashAlgorithm(hashAlgorithm) : null;

								// A nonzero status of any kind, not only a bad signature, makes
								// this method return false rather than throw.
								status = NCryptNative.VerifySignaturePss(keyHandle, ref pssInfo, hash, hash.Length, signature, signature.Length,
									NCryptNative.PadPss);
						}
						else
						{
								ChecksumTypes.Pkcs1PaddingInfo pkcsInfo;
								pkcsInfo = new ChecksumTypes.Pkcs1PaddingInfo();
								pkcsInfo.AlgorithmId = (includeAlgorithmId) ? NormalizeHashAlgorithm(hashAlgorithm) : null;

								status = NCryptNative.VerifySignaturePkcs1(keyHandle, ref pkcsInfo, hash, hash.Length, signature, signature.Length,
									NCryptNative.PadPkcs1);
						}

						return status == 0;
				}

				/// <summary>
				/// Maps a name case-insensitively to the CNG hash identifier. A null or empty name
				/// defaults to SHA1, and an unknown name gives an empty string.
				/// </summary>
				public String NormalizeHashAlgorithm(String name)
				{
						if (StringHelper.IsNullOrEmpty(name))
						{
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

				/// <summary>
				/// Given a partially filled structure, uses native methods
				/// to create the remaining required private parameters.
				/// </summary>
				/// <param name="parameters">The portion of a private key.</param>
				public void CompletePrivateParameters(ref RSAParameters parameters)
				{
						//requires Exponent, Modulus, P, Q
						if (parameters.Exponent == null || parameters.Exponent.Length == 0 ||
						    parameters.Modulus == null || parameters.Modulus.Length == 0 ||
						    parameters.P == null || parameters.P.Length == 0 ||
						    parameters.Q == null || parameters.Q.Length == 0)
						{
								// Without the public values and both primes nothing can be
								// derived, so the structure is returned unchanged.
								return;
						}

						//nothing to do if D, DP, DQ, InverseQ are present
						if (parameters.D != null && parameters.D.Length != 0 &&
						    parameters.DP != null && parameters.DP.Length != 0 &&
						    parameters.DQ != null && parameters.DQ.Length != 0 &&
						    parameters.InverseQ != null && parameters.InverseQ.Length != 0)
						{
								return;
						}


						// Importing loads the partial key into CNG, which derives the missing CRT
						// values; the full private blob export then reads them back.
						ImportNativeKey(parameters);
						uint status = 0;
						byte[] policy = BitConverter.GetBytes(NCryptNative.AllowPlaintextExport);
						// Plaintext export must be allowed before a full private blob can be
						// exported; the last argument is the flag passed with this property.
						status = NCryptNative.SetProperty(keyHandle, "Export Policy", policy, policy.Length,
							0x80000000u);
						if (status != 0)
						{
								ThrowOnError(status);
						}

						ExportNativeKey(true, /*ref*/ref parameters);
				}

				/// <summary>
				/// Throws a <see cref="SshException"/> for the specified error code.
				/// </summary>
				/// <param name="status">The error code.</param>
				private void ThrowOnError(uint status)
				{
						if (status == 0)
						{
								return;
						}

						if (status == 0x80090026)
						{
								throw new SshException("Inner Error: The supplied handle is invalid.");
						}
						if (status == 0x80090028)
						{
								throw
										new SshException("Inner Error: The buffer supplied to a function was too small.");
						}
						if (status == 0x80090029)
						{
								throw new SshException("Inner Error: The requested operation is not supported.");
						}
						if (status == 0x80090027)
						{
								throw new SshException("Inner Error: The parameter is incorrect.");
						}
						if (status == 0x8010006E)
						{
								throw new SshException("Inner Error: The action was canceled by the user.");
						}
						// Unknown codes are shown in hexadecimal, for example 0x80090009 as
						// "80090009".
						throw new SshException("Inner Error: 0x" + Convert.ToString(status, 16));
				}


				//Overrides AsymmetricAlgorithm.SignatureAlgorithm
				public override String SignatureAlgorithm
				{
						get
						{
								return AlgorithmName;
						}
				}

				/// <summary>
				/// Gets the key exchange algorithm, always <b>null</b>.
				/// </summary>
				public override String KeyExchangeAlgorithm
				{
						// This class signs and verifies only, so no key exchange algorithm is
						// reported.
						get { return null; }
				}

				/// <summary>
				/// XML import and export are not supported: FromXmlString ignores its input and
				/// ToXmlString returns an empty string.
				/// </summary>
				public override void FromXmlString(String xmlString)
				{
				}
				public override String ToXmlString(bool includePrivateParameters)
				{
						return "";
				}
		}
}
