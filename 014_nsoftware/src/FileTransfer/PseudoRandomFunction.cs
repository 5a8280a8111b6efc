using System;
using System.Security.Cryptography;

namespace FileTransfer
{
	/// <summary>
	/// Key expansion functions based on iterated hashes and HMACs, as
	/// used by the SSL/TLS key derivation.
	/// </summary>
	internal class PseudoRandomFunction
	{
		/// <summary>
		/// This function will generate an SHA256-HMAC (Hashed-Message
		/// Authentication Code) given the initial key, the HMAC key,
		/// and the length (in bytes) of the final MAC to be returned.
		/// </summary>
		/// <param name="key">The key used to
		/// initialize the HMAC</param>
		/// <param name="hmacKey">The seed that is expanded</param>
		/// <param name="length">The length of the returned MAC, in bytes.</param>
		public static byte[] PrfSha256(byte[] key, byte[] hmacKey, int length)
		{
			return ExpandWithHmac("hmacsha256", key, hmacKey, length);
		}

		/// <summary>
		/// This function will generate an SHA384-HMAC (Hashed-Message
		/// Authentication Code) given the initial key, the HMAC key,
		/// and the length (in bytes) of the final MAC to be returned.
		/// </summary>
		/// <param name="key">The key used to
		/// initialize the HMAC</param>
		/// <param name="hmacKey">The seed that is expanded</param>
		/// <param name="length">The length of the returned MAC, in bytes.</param>
		public static byte[] PrfSha384(byte[] key, byte[] hmacKey, int length)
		{
			return ExpandWithHmac("hmacsha384", key, hmacKey, length);
		}

		/// <summary>
		/// This function will generate the HMAC used in SSL/TLS 1.0, given the
		/// initial key, the HMAC key, and the required length. This algorithm is
		/// the XOR of the HMAC-MD5 of the first half of the key, and the HMAC-SHA1
		/// of the second half of the key. Note that this function cannot be used
		/// in FIPS compliance mode.
		/// </summary>
		/// <param name="key">The key that is split in two halves to
		/// initialize the HMACs</param>
		/// <param name="hmacKey">The seed that is expanded</param>
		/// <param name="length">The length of the returned MAC, in bytes.</param>
		public static byte[] PrfMd5Sha1(byte[] key, byte[] hmacKey, int length)
		{
			// HMAC-MD5 is not FIPS-approved, so this path is refused in that mode.
			if (LicenseChecker._Kqf)
			{
				throw new CryptographicException("Not supported in FIPS compliance mode.");
			}
			int keyLength, halfLength, index, end;
			byte[] firstHalf, secondHalf, md5Output, sha1Output, result, target;
			keyLength = key.Length;
			// Split the secret into two.
			halfLength = (int)Math.Ceiling(keyLength/(double)2);
			firstHalf = new byte[halfLength];
			secondHalf = new byte[halfLength];
			// For odd lengths the halves share the middle byte. Length 5 gives halfLength 3: bytes
			// 0 to 2 and bytes 2 to 4.
			Array.Copy(key, 0, firstHalf, 0, halfLength);
			Array.Copy(key, keyLength-halfLength, secondHalf, 0, halfLength);
			// Create the modified keys.
			md5Output = ExpandWithHmac("hmacmd5", firstHalf, hmacKey, length);
			sha1Output = ExpandWithHmac("hmacsha1", secondHalf, hmacKey, length);
			// Create the result.
			result=new byte[md5Output.Length];
			// The index decrements before the right side is read, so both sides use the same
			// position. Bytes are combined from last to first.
			for (target = result, index = 0, end = result.Length; index < end; target[--end] = (byte) (md5Output[end] ^ sha1Output[end]))
			{}
			return result;
		}
		
		/// <summary>
		/// This function will generate an SSL 3.0 style key expansion using MD5
		/// and SHA1 with repeated letter labels and no HMAC.
		/// </summary>
		/// <param name="secret">The secret for expansion</param>
		/// <param name="seed">The seed mixed into the SHA1 step</param>
		/// <param name="length">The length of the key required to be returned</param>
		/// <returns></returns>
		public static byte[] DeriveByIteratedHash(byte[] secret, byte[] seed, int length)
		{
			// Each round hashes the label, secret and seed with SHA-1, then secret and that digest
			// with MD5. Labels run "A", "BB", "CCC" and so on.
			CipherTransform md5 = new CipherTransform();
			md5.SetHashAlgorithm("MD5");
			CipherTransform sha1 = new CipherTransform();
			sha1.SetHashAlgorithm("SHA1");

			byte label = 65;
			byte[] output = new byte[length];
			// Holds labels up to 100 bytes. At 16 bytes of MD5 output per round, length must not
			// exceed 1600.
			byte[] labelBytes = new byte[100];
			int labelLength = 1;
			int remaining = output.Length;
			int outputOffset = 0;
			while (remaining>0)
			{
				int i;
				for (i = 0; i < labelLength; i++)
				{
					labelBytes[i] = label;
				}
				sha1.ResetHash();
				sha1.HashUpdateRange(labelBytes, 0, labelLength, false);
				sha1.HashUpdate(secret, false);
				sha1.HashUpdate(seed, true);
				byte[] innerDigest = sha1.Finish();
				md5.ResetHash();
				md5.HashUpdate(secret, false);
				md5.HashUpdate(innerDigest, true);
				byte[] outerDigest = md5.Finish();
				int copyLength = Math.Min(outerDigest.Length, remaining);
				Array.Copy(outerDigest, 0, output, outputOffset, copyLength);
				remaining -= copyLength;
				outputOffset += copyLength;
				labelLength++;
				label++;
			}
			return output;
		}
		
		/// <summary>
		/// This method expands the seed with the named HMAC ("hmacmd5" where
		/// "md5" represents the hash algorithm to use), chaining each HMAC
		/// output into the next round.
		/// </summary>
		private static byte[] ExpandWithHmac(string algorithm, byte[] key, byte[] seed, int length)
		{
			// Each round, A(i) = HMAC(A(i - 1)) starting from the seed, and the output block is
			// HMAC(A(i) || seed). Example: with SHA-256 and length 48, two rounds run and the
			// second block is cut to 16 bytes. Length 0 returns an empty array.
			CipherTransform hmac = new CipherTransform();
			hmac.InitHmac(algorithm, key);
			
			byte[] output = new byte[length];
			byte[] chain = seed;
			
			int hashSize = hmac.GetHashLength();
			// The first hashSize bytes are rewritten with A(i) each round. The seed after them
			// stays fixed.
			byte[] input = new byte[hashSize + seed.Length];
			Array.Copy(seed, 0, input, hashSize, seed.Length);
			
			int remaining = length;
			int outputOffset = 0;
			while (remaining>0)
			{
				hmac.ResetHash();
				hmac.HashUpdate(chain, true);
				var nextChain = (byte[]) hmac.GetHashValue().Clone();
				
				Array.Copy(nextChain, 0, input, 0, nextChain.Length);
				
				hmac.ResetHash();
				hmac.HashUpdate(input, true);
				var block = (byte[]) hmac.GetHashValue().Clone();
				
				int count = Math.Min(block.Length, remaining);
				Array.Copy(block, 0, output, outputOffset, count);
				outputOffset += count;
				remaining -= count;
				
				chain = nextChain;
			}
			return output;
		}
	}
}
