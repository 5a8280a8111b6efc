/*
 * Expands a secret and seed into a requested number of bytes. The methods cover the P_hash
 * construction with SHA-256 or SHA-384, the TLS 1.0/1.1 MD5/SHA-1 XOR combination, and a
 * label-based MD5/SHA-1 derivation. Each entry point creates its own CryptoEngine instances, so
 * calls share no state.
 */
using System;
using System.Security.Cryptography;

namespace AeadCiphers
{
    internal class HmacHelper
    {
        public static byte[] ComputeHmacSha256(byte[] secret, byte[] seed, int length)
        {
            return ComputePHash("hmacsha256", secret, seed, length);
        }

        public static byte[] ComputeHmacSha384(byte[] secret, byte[] seed, int length)
        {
            return ComputePHash("hmacsha384", secret, seed, length);
        }

        /// <summary>
        /// TLS 1.0/1.1 PRF: XOR of P_MD5 and P_SHA1 over the two halves of the secret; refused when
        /// the FipsMode flag is set.
        /// </summary>
        public static byte[] ComputeMd5Sha1Prf(byte[] secret, byte[] seed, int length)
        {
            if (EmptyBytes.FipsMode)
            {
                throw new CryptographicException("Not supported in FIPS compliance mode.");
            }

            int secretLength = secret.Length;
            // Each half is ceil(n/2) bytes long and is taken from one end, so an odd-length secret
            // shares its middle byte: a 5-byte secret gives bytes 0–2 and bytes 2–4.
            int halfLength = (int)Math.Ceiling(secretLength / 2d);
            byte[] firstHalf = new byte[halfLength];
            byte[] secondHalf = new byte[halfLength];
            Array.Copy(secret, 0, firstHalf, 0, halfLength);
            Array.Copy(secret, secretLength - halfLength, secondHalf, 0, halfLength);
            byte[] md5Output = ComputePHash("hmacmd5", firstHalf, seed, length);
            byte[] sha1Output = ComputePHash("hmacsha1", secondHalf, seed, length);
            // Both outputs are exactly length bytes, so the XOR covers every position.
            byte[] result = new byte[md5Output.Length];

            for (int i = 0; i < result.Length; i++)
            {
                result[i] = (byte)(md5Output[i] ^ sha1Output[i]);
            }
            return result;
        }


        /// <summary>
        /// Each round hashes with SHA-1 the round's letter repeated round-number times ('A', 'BB',
        /// 'CCC' …) followed by the secret and the seed. It then hashes the secret and that digest
        /// with MD5 and appends up to 16 bytes, until length bytes are filled.
        /// </summary>
        public static byte[] DeriveKeyPkcs12(byte[] secret, byte[] seed, int length)
        {
            CryptoEngine md5 = new CryptoEngine();
            md5.SetAlgorithm("MD5");
            CryptoEngine sha1 = new CryptoEngine();
            sha1.SetAlgorithm("SHA1");

            byte label = 0x41;
            byte[] output = new byte[length];
            byte[] labelBuffer = new byte[100];
            int labelLength = 1;
            int remaining = output.Length;
            int offset = 0;

            while (remaining > 0)
            {
                for (int i = 0; i < labelLength; i++)
                {
                    labelBuffer[i] = label;
                }

                sha1.ResetHash();
                sha1.HashUpdateRange(labelBuffer, 0, labelLength, false);
                sha1.HashUpdate(secret, false);
                sha1.HashUpdate(seed, true);
                byte[] sha1Hash = sha1.Finish();

                md5.ResetHash();
                md5.HashUpdate(secret, false);
                md5.HashUpdate(sha1Hash, true);
                byte[] md5Hash = md5.Finish();

                int count = Math.Min(md5Hash.Length, remaining);
                Array.Copy(md5Hash, 0, output, offset, count);
                remaining -= count;
                offset += count;
                labelLength++;
                label++;
            }
            return output;
        }

        /// <summary>
        /// Builds the chain A(1) = HMAC(seed), A(i+1) = HMAC(A(i)), and makes each output block
        /// HMAC(A(i) ‖ seed); the last block is cut to fit length.
        /// </summary>
        private static byte[] ComputePHash(string algorithm, byte[] secret, byte[] seed, int length)
        {
            CryptoEngine hmac = new CryptoEngine();
            hmac.InitHmac(algorithm, secret);

            byte[] output = new byte[length];
            byte[] chain = seed;

            int hashSize = hmac.GetHashLength();

            // The seed is copied once, after a gap of hashSize bytes; each round only overwrites
            // that gap with the new chain value.
            byte[] input = new byte[hashSize + seed.Length];
            Array.Copy(seed, 0, input, hashSize, seed.Length);

            int remaining = length;
            int offset = 0;

            while (remaining > 0)
            {
                hmac.ResetHash();
                hmac.HashUpdate(chain, true);
                byte[] nextChain = (byte[])hmac.GetHashValue().Clone();

                Array.Copy(nextChain, 0, input, 0, nextChain.Length);

                hmac.ResetHash();
                hmac.HashUpdate(input, true);
                byte[] block = (byte[])hmac.GetHashValue().Clone();

                // E.g. length 40 with SHA-256 takes 32 bytes in the first round and 8 in the
                // second.
                int count = Math.Min(block.Length, remaining);

                Array.Copy(block, 0, output, offset, count);

                offset += count;
                remaining -= count;
                chain = nextChain;
            }
            return output;
        }
    }
}
