using System;
using System.Security.Cryptography;

namespace FileTransfer
{
	/// <summary>
	/// AES-OCB (RFC 7253) over the state AesOcb's transforms keep: Initialize starts a message (key,
	/// nonce, associated data, tag bits), ProcessBlocks transforms whole blocks, and ProcessFinal transforms the
	/// last part in place and writes the tag (the computed one; AesOcb's decryptor compares it).
	/// </summary>
	internal static class OcbProcessor
	{
		private const int BlockSize = 16;

		/// <summary>
		/// Per-message material kept beside OcbState: both ECB transforms, the direction, the
		/// associated-data sum, and L[i], which is L_$ doubled i+1 times.
		/// </summary>
		private sealed class Keys
		{
			public ICryptoTransform Encrypt;
			public ICryptoTransform Decrypt;
			public bool Encrypting;
			public byte[] HashOfAad;
			/// <summary>
			/// 64 entries are enough, because a positive int counter has at most 30 trailing zero
			/// bits.
			/// </summary>
			public byte[][] L = new byte[64][];
		}

		/// <summary>
		/// Weak keys tie each Keys to the lifetime of its state without adding a field to OcbState;
		/// the entry goes away once the state is collected.
		/// </summary>
		private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<AesOcb.OcbState, Keys> keys =
			new System.Runtime.CompilerServices.ConditionalWeakTable<AesOcb.OcbState, Keys>();

		public static void Initialize(AesOcb.OcbState state, bool encrypt, byte[] key, byte[] nonce, byte[] aad, int tagBits)
		{
			Aes aes = Aes.Create();
			aes.Key = key;
			aes.Mode = CipherMode.ECB;
			aes.Padding = PaddingMode.None;
			Keys k = new Keys { Encrypt = aes.CreateEncryptor(), Decrypt = aes.CreateDecryptor(), Encrypting = encrypt };
			// L_* is AES of the zero block, and L_$ and each L[i] are successive doublings of it.
			state.lStar = Block(k.Encrypt, new byte[BlockSize]);
			state.lDollar = Double(state.lStar);
			k.L[0] = Double(state.lDollar);
			for (int i = 1; i < k.L.Length; i++) k.L[i] = Double(k.L[i - 1]);
			// Whole bytes, so 128 bits gives 16 and 96 gives 12.
			state.tagSize = tagBits / 8;
			// A null nonce counts as empty; a nonce longer than 15 bytes makes InitialOffset
			// throw.
			state.offset = InitialOffset(k.Encrypt, nonce ?? new byte[0], tagBits);
			state.checksum = new byte[BlockSize];
			state.blockCounter = 0;
			// The associated data is hashed once here and cannot be added later; ProcessFinal only
			// XORs this sum into the tag.
			k.HashOfAad = HashAad(k, state, aad ?? new byte[0]);
			state.initialized = true;
			// AddOrUpdate lets the same state start a new message and replaces its old keys.
			keys.AddOrUpdate(state, k);
		}

		public static void ProcessBlocks(AesOcb.OcbState state, byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
		{
			// Only the last part may be partial, because it alone takes the L_* padding path in
			// ProcessFinal.
			if (count % BlockSize != 0) throw new CryptographicException("OCB input before the final block must be whole blocks.");
			Keys k = Get(state);
			for (int done = 0; done < count; done += BlockSize)
			{
				ProcessBlock(k, state, input, inputOffset + done, output, outputOffset + done);
			}
		}

		public static void ProcessFinal(AesOcb.OcbState state, byte[] data, byte[] tag)
		{
			Keys k = Get(state);
			// For example, 37 bytes gives full 32, so two whole blocks, then rest 5.
			int full = data.Length / BlockSize * BlockSize;
			for (int done = 0; done < full; done += BlockSize)
			{
				ProcessBlock(k, state, data, done, data, done);
			}
			int rest = data.Length - full;
			if (rest > 0)
			{
				Xor(state.offset, state.lStar);
				byte[] pad = Block(k.Encrypt, state.offset);
				byte[] plain = new byte[BlockSize];
				for (int i = 0; i < rest; i++)
				{
					byte inByte = data[full + i];
					data[full + i] = (byte)(inByte ^ pad[i]);
					// The checksum always covers plaintext: the input when encrypting and the
					// output when decrypting.
					plain[i] = k.Encrypting ? inByte : data[full + i];
				}
				// Pads with 0x80 and then zeros; rest is below 16, so the index stays inside the
				// block.
				plain[rest] = 0x80;
				Xor(state.checksum, plain);
			}
			// Tag = AES(checksum ^ offset ^ L_$) ^ the associated-data sum, cut to the length of
			// tag.
			byte[] t = (byte[])state.checksum.Clone();
			Xor(t, state.offset);
			Xor(t, state.lDollar);
			t = Block(k.Encrypt, t);
			Xor(t, k.HashOfAad);
			Array.Copy(t, tag, Math.Min(tag.Length, t.Length));
		}

		private static Keys Get(AesOcb.OcbState state)
		{
			Keys k;
			if (!state.initialized || !keys.TryGetValue(state, out k)) throw new CryptographicException("OCB is not initialized.");
			return k;
		}

		private static void ProcessBlock(Keys k, AesOcb.OcbState state, byte[] input, int inputOffset, byte[] output, int outputOffset)
		{
			// The counter is raised first, so the first block uses ntz(1) = 0, which is L[0].
			state.blockCounter++;
			Xor(state.offset, k.L[Ntz(state.blockCounter)]);
			byte[] block = new byte[BlockSize];
			Array.Copy(input, inputOffset, block, 0, BlockSize);
			if (k.Encrypting) Xor(state.checksum, block);
			Xor(block, state.offset);
			block = Block(k.Encrypting ? k.Encrypt : k.Decrypt, block);
			Xor(block, state.offset);
			if (!k.Encrypting) Xor(state.checksum, block);
			Array.Copy(block, 0, output, outputOffset, BlockSize);
		}

		private static byte[] HashAad(Keys k, AesOcb.OcbState state, byte[] aad)
		{
			byte[] sum = new byte[BlockSize];
			byte[] offset = new byte[BlockSize];
			int full = aad.Length / BlockSize;
			// Counting from 1 gives offsets L[0], L[1], L[0], L[2] for blocks 1 to 4.
			for (int i = 1; i <= full; i++)
			{
				Xor(offset, k.L[Ntz(i)]);
				byte[] block = new byte[BlockSize];
				Array.Copy(aad, (i - 1) * BlockSize, block, 0, BlockSize);
				Xor(block, offset);
				Xor(sum, Block(k.Encrypt, block));
			}
			int rest = aad.Length - full * BlockSize;
			if (rest > 0)
			{
				Xor(offset, state.lStar);
				byte[] block = new byte[BlockSize];
				Array.Copy(aad, full * BlockSize, block, 0, rest);
				block[rest] = 0x80;
				Xor(block, offset);
				Xor(sum, Block(k.Encrypt, block));
			}
			return sum;
		}

		private static byte[] InitialOffset(ICryptoTransform encrypt, byte[] nonce, int tagBits)
		{
			byte[] n = new byte[BlockSize];
			Array.Copy(nonce, 0, n, BlockSize - nonce.Length, nonce.Length);
			// The tag length mod 128 is shifted left by one into the top bits, so a 128-bit tag
			// puts 0 there.
			n[0] = (byte)((tagBits % 128) << 1);
			// Marks where the nonce begins; a 12-byte nonce sets the low bit of byte 3.
			n[BlockSize - 1 - nonce.Length] |= 1;
			// The low 6 bits choose a 0-63 bit shift into the stretch, and they are cleared before
			// encryption.
			int bottom = n[BlockSize - 1] & 0x3F;
			n[BlockSize - 1] &= 0xC0;
			byte[] ktop = Block(encrypt, n);
			byte[] stretch = new byte[24];
			Array.Copy(ktop, stretch, BlockSize);
			// The stretch is Ktop plus Ktop[i]^Ktop[i+1] for 8 bytes, 24 in all, so the largest
			// read, 7 + 15 + 1 = 23, stays in range.
			for (int i = 0; i < 8; i++) stretch[BlockSize + i] = (byte)(ktop[i] ^ ktop[i + 1]);
			byte[] offset = new byte[BlockSize];
			int byteShift = bottom / 8, bitShift = bottom % 8;
			for (int i = 0; i < BlockSize; i++)
			{
				int v = stretch[i + byteShift] << bitShift;
				if (bitShift > 0) v |= stretch[i + byteShift + 1] >> (8 - bitShift);
				offset[i] = (byte)v;
			}
			return offset;
		}

		private static byte[] Block(ICryptoTransform transform, byte[] block)
		{
			byte[] output = new byte[BlockSize];
			transform.TransformBlock(block, 0, BlockSize, output, 0);
			return output;
		}

		private static byte[] Double(byte[] block)
		{
			byte[] result = new byte[BlockSize];
			int carry = 0;
			for (int i = BlockSize - 1; i >= 0; i--)
			{
				result[i] = (byte)((block[i] << 1) | carry);
				carry = block[i] >> 7;
			}
			// When the top bit is shifted out, the last byte is reduced with 0x87.
			if ((block[0] & 0x80) != 0) result[BlockSize - 1] ^= 0x87;
			return result;
		}

		private static int Ntz(int value)
		{
			int n = 0;
			// Never ends for 0; every caller passes a counter of 1 or more.
			while ((value & 1) == 0) { value >>= 1; n++; }
			return n;
		}

		private static void Xor(byte[] target, byte[] value)
		{
			for (int i = 0; i < BlockSize; i++) target[i] ^= value[i];
		}
	}
}
