/*
 * Encrypts and decrypts one 8-byte block in place as two big-endian words. The caller chooses the
 * number of rounds and a variant number. Decryption runs the rounds in reverse, so both sides need
 * the same key words, rounds and variant.
 */
using System.Security.Cryptography;
using AeadCiphers;

namespace AeadCiphers {
class TeaCore : CoreBase
{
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

	internal static void EncryptBlock(byte[] block, uint[] key, int rounds, int variant)
	{
		uint delta = (uint)0x9e3779b9L;
		uint sum = 0;
		uint v0 = ReadUInt32BigEndian(block, 0);
		uint v1 = ReadUInt32BigEndian(block, 4);
		// In variant 0, (v1 >> 5) + v1 is added before the XOR with v1 << 4. Any other variant
		// XORs the two shifts first and then adds v1, so the variants give different results.
		if (variant == 0)
		{
			for (int i = 0; i < rounds; i++)
			{
				// The first half-round picks its key word from the low two bits of sum. The second
				// half-round picks from bits 11 and 12, after sum has already advanced.
				v0 += ((v1 << 4) ^ (v1 >> 5) + v1) ^ (sum + key[sum & 3]);

				sum += delta;

				v1 += ((v0 << 4) ^ (v0 >> 5) + v0) ^ (sum + key[(sum >> 11) & 3]);
			}
		}
		else
		{
			for (int i = 0; i < rounds; i++)
			{
				v0 += ((v1 << 4) ^ (v1 >> 5)) + v1 ^ (sum + key[sum & 3]);

				sum += delta;

				v1 += ((v0 << 4) ^ (v0 >> 5)) + v0 ^ (sum + key[(sum >> 11) & 3]);
			}
		}

		WriteUInt32BigEndian(v0, block, 0);
		WriteUInt32BigEndian(v1, block, 4);
	}

	internal static void DecryptBlock(byte[] block, uint[] key, int rounds, int variant)
	{
		uint delta = (uint)0x9e3779b9L;
		// Sum starts where encryption ended and goes back by delta each round. A round count of 32
		// uses the fixed value instead of the product.
		uint sum = (uint)(rounds == 32 ? -957401312 : (int)(delta * rounds));
		uint v0 = ReadUInt32BigEndian(block, 0);
		uint v1 = ReadUInt32BigEndian(block, 4);
		if (variant == 0)
		{
			for (int i = 0; i < rounds; i++)
			{
				v1 -= ((v0 << 4) ^ (v0 >> 5) + v0) ^ (sum + key[(sum >> 11) & 3]);

				sum -= delta;

				v0 -= ((v1 << 4) ^ (v1 >> 5) + v1) ^ (sum + key[sum & 3]);
			}
		}
		else
		{
			for (int i = 0; i < rounds; i++)
			{
				v1 -= ((v0 << 4) ^ (v0 >> 5)) + v0 ^ (sum + key[(sum >> 11) & 3]);

				sum -= delta;

				v0 -= ((v1 << 4) ^ (v1 >> 5)) + v1 ^ (sum + key[sum & 3]);
			}
		}

		WriteUInt32BigEndian(v0, block, 0);
		WriteUInt32BigEndian(v1, block, 4);
	}
}
}
