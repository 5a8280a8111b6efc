/*
 * Encrypts and decrypts a byte buffer in place by treating it as big-endian 32-bit words. Both
 * directions read the buffer into a word array, run every round over all the words, and write the
 * words back. Key words must be filled first with LoadKeyWords.
 */
using System.Security.Cryptography;
using AeadCiphers;

namespace AeadCiphers {
class BteaCore : TeaAlgorithm
{
	/// <summary>
	/// Joins four bytes starting at offset, most significant first. The array must hold offset + 3.
	/// </summary>
	private static uint ReadUInt32BigEndian(byte[] data, int offset)
	{
		return (((uint)(data[offset])) << 24 & 0xff000000u) | (((uint)(data[offset + 1])) << 16 & 0xff0000u)
			| (((uint)(data[offset + 2])) << 8 & 0xff00u) | (data[offset + 3] & ((uint)0xffL));
	}

	private static void WriteUInt32BigEndian(uint value, byte[] data, int offset)
	{
		data[offset] = (byte)(value >> 24);
		data[offset + 1] = (byte)(value >> 16);
		data[offset + 2] = (byte)(value >> 8);
		data[offset + 3] = (byte)value;
	}

	internal static void LoadKeyWords(byte[] key, uint[] keyWords)
	{
		for (int i = 0; i < 4; i++)
		{
			keyWords[i] = ReadUInt32BigEndian(key, i * 4);
		}
	}

	internal static void EncryptBlock(byte[] data, uint[] key)
	{
		int n = data.Length >> 2;
		// Fewer words get more rounds: 2 words give 52/2 + 6 = 32 rounds, and 4 words give 19. An
		// empty buffer makes n zero, so the division throws.
		int rounds = 52 / n + 6;
		uint delta = (uint)0x9e3779b9L;
		uint sum = 0;
		
		uint[] v = new uint[n];
		
		int p = 0;
		for (; p < v.Length; p++)
		{
			v[p] = ReadUInt32BigEndian(data, p * 4);
		}
		
		uint y = (uint)0;
		uint z = v[n - 1];
		uint keyIndex = (uint)0;
		
		for (; rounds > 0; rounds--)
		{
			sum += delta;
			// Each step XORs the word position's low bits with these two bits of sum. After the
			// inner loop, p equals n - 1, so the last word uses that position.
			keyIndex = sum >> 2 & 3;
			
			p = 0;
			for (; p < n - 1; p++)
			{
				y = v[p + 1];
				v[p] += ((z >> 5 ^ y << 2) + (y >> 3 ^ z << 4) ^ (sum ^ y) + (key[p & 3 ^ keyIndex] ^ z));
				z = v[p];
			}
			y = v[0];
			v[n - 1] += ((z >> 5 ^ y << 2) + (y >> 3 ^ z << 4) ^ (sum ^ y) + (key[p & 3 ^ keyIndex] ^ z));
			z = v[n - 1];
		}
		
		p = 0;
		for (; p < n; p++)
		{
			WriteUInt32BigEndian(v[p], data, p * 4);
		}
	}

	internal static void DecryptBlock(byte[] data, uint[] key)
	{
		int n = data.Length >> 2;
		int rounds = 52 / n + 6;
		uint delta = (uint)0x9e3779b9L;
		// Sum starts at its value after the final encryption round, wrapping modulo 2^32. It steps
		// back by delta until it reaches zero, so the loop repeats the same number of rounds.
		uint sum = (uint)(delta * rounds);

		uint[] v = new uint[n];
		
		int p = 0;
		for (; p < v.Length; p++)
		{
			v[p] = ReadUInt32BigEndian(data, p * 4);
		}

		uint y = v[0];

		while (sum != 0)
		{
			uint z;
			uint keyIndex = sum >> 2 & 3;
			p = n - 1;
			for (; p > 0; p--)
			{
				z = v[p - 1];
				v[p] -= ((z >> 5 ^ y << 2) + (y >> 3 ^ z << 4) ^ ((sum ^ y) + (key[p & 3 ^ keyIndex] ^ z)));
				y = v[p];
			}
			
			z = v[n - 1];
			v[0] -= ((z >> 5 ^ y << 2) + (y >> 3 ^ z << 4) ^ ((sum ^ y) + (key[p & 3 ^ keyIndex] ^ z)));
			y = v[0];
			sum -= delta;
		}

		p = 0;
		for (; p < n; p++)
		{
			WriteUInt32BigEndian(v[p], data, p * 4);
		}
	}
}
}
