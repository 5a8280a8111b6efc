/*
 * Implements a TEA-family block cipher with big-endian byte-to-word conversion throughout.
 * TeaAlgorithm holds the key size, block size, mode and padding settings and passes them to
 * TeaEncryptor or TeaDecryptor. Each transform loads the 16-byte key into four words once, then
 * runs TeaBlockCipher's XXTEA routine in place on the base class's chainBlock buffer. XXTEA mixes
 * a whole buffer of 32-bit words at once, which is why any block size that is a multiple of 32
 * bits is allowed. TeaCore holds a separate two-word XTEA-style routine with a caller-chosen round
 * count.
 */
using Microsoft.Win32.SafeHandles;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace FileTransfer
{
	internal class TeaCore : TeaPrimitives
	{
		/// <summary>
		/// Combines four bytes from offset o, most significant first: bytes 01 02 03 04 give
		/// 0x01020304. o + 3 must be inside the array.
		/// </summary>
		private static uint ReadUInt32BigEndian(byte[] e, int o) {
			return ((uint)e[o] << 24 & 0xFF000000) | 
			       ((uint)e[o + 1] << 16 & 0x00FF0000) | 
			       ((uint)e[o + 2] << 8 & 0x0000FF00) | 
			       ((uint)e[o + 3] & 0x000000FF);
		}
		
		private static void WriteUInt32BigEndian(uint e, byte[] o, int @as) {
			o[@as] = (byte)(e >> 24);
			o[@as + 1] = (byte)(e >> 16);
			o[@as + 2] = (byte)(e >> 8);
			o[@as + 3] = (byte)e;
		}

		/// <summary>
		/// Fills o[0..3] from the first 16 bytes of e. A shorter key throws
		/// IndexOutOfRangeException.
		/// </summary>
		internal static void KeyToWords(byte[] e, uint[] o) {
			for (int @as = 0; @as < 4; @as++) {
				o[@as] = ReadUInt32BigEndian(e, @as * 4);
			}
		}

		internal static void EncryptBlock(byte[] e, uint[] o, int @as, int by) {
			uint ce = 0x9E3779B9;
			uint num = 0;
			uint num2 = ReadUInt32BigEndian(e, 0);
			uint num3 = ReadUInt32BigEndian(e, 4);
			// by sets how the shift terms group. With 0, (v >> 5) + v is XORed with v << 4.
			// Otherwise (v << 4 ^ v >> 5) + v is formed first. Decryption must use the same by
			// value.
			if (by == 0) {
				for (int i = 0; i < @as; i++) {
					// The first half-round picks its key word from the low two bits of the running
					// sum. The second picks it from bits 11 and 12, after sum has advanced by ce.
					num2 += (num3 << 4 ^ (num3 >> 5) + num3 ^ num + o[(int)num & 3]);
					num += ce;
					num3 += (num2 << 4 ^ (num2 >> 5) + num2 ^ num + o[(int)(num >> 11)&3]);
				}
			}
			else {
				for (int i = 0; i < @as; i++) {
					num2 += ((num3 << 4 ^ num3 >> 5) + num3 ^ num + o[(int)num & 3]);
					num += ce;
					num3 += ((num2 << 4 ^ num2 >> 5) + num2 ^ num + o[(int)(num >> 11)&3]);
				}
			}
			WriteUInt32BigEndian(num2, e, 0);
			WriteUInt32BigEndian(num3, e, 4);
		}

		internal static void DecryptBlock(byte[] e, uint[] o, int @as, int by) {
			uint ce = 0x9E3779B9;
			// Starts sum where encryption ended, at ce times the round count modulo 2^32.
			// 0xC6EF3720 is that product for 32 rounds.
			uint num = ((@as == 32) ? 0xC6EF3720 : (ce * (uint)@as));
			uint num2 = ReadUInt32BigEndian(e, 0);
			uint num3 = ReadUInt32BigEndian(e, 4);
			if (by == 0) {
				for (int i = 0; i < @as; i++) {
					// Undoes the two halves in reverse order: num3 first with the current sum,
					// then num2 after stepping sum back by ce.
					num3 -= (num2 << 4 ^ (num2 >> 5) + num2 ^ num + o[(int)(num >> 11)&3]);
					num -= ce;
					num2 -= (num3 << 4 ^ (num3 >> 5) + num3 ^ num + o[(int)num & 3]);
				}
			}
			else {
				for (int i = 0; i < @as; i++) {
					num3 -= (num2 << 4 ^ num2 >> 5) + num2 ^ num + o[(int)(num >> 11)&3];
					num -= ce;
					num2 -= (num3 << 4 ^ num3 >> 5) + num3 ^ num + o[(int)num & 3];
				}
			}
			WriteUInt32BigEndian(num2, e, 0);
			WriteUInt32BigEndian(num3, e, 4);
		}
	}
	internal class TeaAlgorithm : ICipherCore
	{
		public TeaAlgorithm()
		{
			// Allows one 128-bit key size. Blocks start at 64 bits and grow in 32-bit steps,
			// matching the word-wise XXTEA routine.
			base.LegalKeySizesValue = new KeySizes[] { new KeySizes(128, 128, 0) };
			base.LegalBlockSizesValue = new KeySizes[] { new KeySizes(64, 2147483615, 32) };
			base.BlockSizeValue = 64;
			base.FeedbackSizeValue = 64;
			base.KeySizeValue = 128;
			base.ModeValue = CipherMode.CBC;
			base.PaddingValue = PaddingMode.None;
		}

		public override void GenerateKey()
		{
			// 128 / 8 = 16 random bytes, exactly what LoadKey reads.
			base.SetKey(RandomBytes.GetBytes(this.KeySizeValue / 8));
		}

		public override void GenerateIV()
		{
			// One block's worth of bytes, 8 at the default 64-bit size.
			base.SetIV(RandomBytes.GetBytes(this.BlockSizeValue / 8));
		}

		public override ICryptoTransform CreateEncryptor(byte[] rgbKey, byte[] rgbIV)
		{
			// Block size is passed in bytes, while the feedback size stays in bits.
			return new TeaEncryptor(rgbKey, rgbIV, this.ModeValue, this.PaddingValue, this.BlockSizeValue / 8, this.FeedbackSizeValue);
		}

		public override ICryptoTransform CreateDecryptor(byte[] rgbKey, byte[] rgbIV)
		{
			return new TeaDecryptor(rgbKey, rgbIV, this.ModeValue, this.PaddingValue, this.BlockSizeValue / 8, this.FeedbackSizeValue);
		}
	}
	internal class TeaEncryptor : CipherEncryptorBase
	{
		internal TeaEncryptor(byte[] rgbKey, byte[] rgbIV, CipherMode mode, PaddingMode padding, int _paddingBlockSize, int feedbackSize) : base(rgbIV, _paddingBlockSize, _paddingBlockSize, mode, padding, feedbackSize)
		{
			// Key words are loaded once per transform and reused for every block.
			TeaBlockCipher.LoadKey(rgbKey, this._keyWords);
			base.canReuseTransform = true;
			base.canTransformMultipleBlocks = true;
		}

		protected override void ProcessEncryptBlock()
		{
			// Enciphers the whole chainBlock in place. Its length sets both the word count and the
			// round count.
			TeaBlockCipher.EncryptWords(this.chainBlock, this._keyWords);
		}

		private uint[] _keyWords = new uint[4];
	}
	internal class TeaDecryptor : CipherDecryptorBase
	{
		internal TeaDecryptor(byte[] rgbKey, byte[] rgbIV, CipherMode mode, PaddingMode padding, int _paddingBlockSize, int feedbackSize) : base(rgbIV, _paddingBlockSize, _paddingBlockSize, mode, padding, feedbackSize)
		{
			TeaBlockCipher.LoadKey(rgbKey, this._keyWords);
			base.canReuseTransform = true;
			base.canTransformMultipleBlocks = true;
		}

		protected override void ProcessDecryptBlock()
		{
			// In CFB and OFB the cipher only produces keystream, so decrypting still runs the
			// forward transform.
			if (base.mode == CipherMode.CFB || base.mode == CipherMode.OFB)
			{
				TeaBlockCipher.EncryptWords(this.chainBlock, this._keyWords);
				return;
			}
			TeaBlockCipher.DecryptWords(this.chainBlock, this._keyWords);
		}

		private uint[] _keyWords = new uint[4];
	}
	internal class TeaBlockCipher : TeaAlgorithm
	{
		private static uint ReadUInt32BigEndian(byte[] e, int o) {
			return ((uint)e[o] << 24 & 0xFF000000) | 
			       ((uint)e[o + 1] << 16 & 0x00FF0000) | 
			       ((uint)e[o + 2] << 8 & 0x0000FF00) | 
			       ((uint)e[o + 3] & 0x000000FF);
		}

		private static void WriteUInt32BigEndian(uint e, byte[] o, int @as) {
			o[@as] = (byte)(e >> 24);
			o[@as + 1] = (byte)(e >> 16);
			o[@as + 2] = (byte)(e >> 8);
			o[@as + 3] = (byte)e;
		}

		internal static void LoadKey(byte[] e, uint[] o) {
			for (int @as = 0; @as < 4; @as++) {
				o[@as] = ReadUInt32BigEndian(e, @as * 4);
			}
		}

		// XXTEA encryption over the whole buffer, treated as big-endian 32-bit words
		internal static void EncryptWords(byte[] e, uint[] o) {
			// This is the word count n. Bytes past a multiple of 4 are never touched. Fewer than 4
			// bytes makes n zero, and the next line then throws DivideByZeroException.
			int inBytesLength = e.Length >> 2;
			// 8 bytes give n = 2 and 32 rounds; 16 bytes give n = 4 and 19 rounds.
			int rounds = (52 / inBytesLength) + 6;

			uint DELTA = 0x9E3779B9;
			uint sum = 0;
			uint[] y = new uint[inBytesLength];

			int p;
			for (p = 0; p < y.Length; p++) {
				y[p] = ReadUInt32BigEndian(e, p * 4);
			}

			uint yProg = 0;
			uint z = y[inBytesLength - 1];
			uint mx = 0;

			while (rounds > 0) {
				sum += DELTA;
				// Bits 2 and 3 of sum, XORed with the word index, choose the key word, so the key
				// order shifts every round.
				mx = (sum >> 2) & 3;
				// Each word mixes with its left neighbour z and its right neighbour yProg. For
				// y[0], z starts as the last word.
				for (p = 0; p < inBytesLength - 1; p++) {
					yProg = y[p + 1];
					y[p] += ((z >> 5 ^ yProg << 2) + (yProg >> 3 ^ z << 4)) ^ ((sum ^ yProg) + (o[(p ^ mx) & 3] ^ z));
					z = y[p];
				}

				// The last word wraps around and takes y[0] as its right neighbour. Here p is n -
				// 1, which sets its key index.
				yProg = y[0];
				y[inBytesLength - 1] += ((z >> 5 ^ yProg << 2) + (yProg >> 3 ^ z << 4)) ^ ((sum ^ yProg) + (o[(p ^ mx) & 3] ^ z));
				z = y[inBytesLength - 1];

				rounds--;
			}

			for (p = 0; p < inBytesLength; p++) {
				WriteUInt32BigEndian(y[p], e, p * 4);
			}
		}
		
		// XXTEA decryption over the whole buffer, treated as big-endian 32-bit words
		internal static void DecryptWords(byte[] e, uint[] o) {
			int inBytesLength = e.Length >> 2;
			int rounds = (52 / inBytesLength) + 6;
			uint DELTA = 0x9E3779B9;
			// sum starts at the value encryption finished with and drops by DELTA until it reaches
			// zero, so the loop runs exactly rounds times.
			uint sum = DELTA * (uint)(rounds);
			uint[] y = new uint[inBytesLength];

			int p;
			for (p = 0; p < y.Length; p++) {
				y[p] = ReadUInt32BigEndian(e, p * 4);
			}

			uint yProg = y[0];
			while (sum != 0) {
				uint z;
				uint mx = (sum >> 2) & 3;
				// Restores words from last to first, each using its already-restored right
				// neighbour yProg.
				for (p = inBytesLength - 1; p > 0; p--) {
					z = y[p - 1];
					y[p] -= ((z >> 5 ^ yProg << 2) + (yProg >> 3 ^ z << 4)) ^ ((sum ^ yProg) + (o[(p ^ mx)&3] ^ z));
					yProg = y[p];
				}

				z = y[inBytesLength - 1];
				// p is 0 after the loop, so y[0] uses key index mx and the last word as its left
				// neighbour, undoing the wrap-around step.
				y[0] -= (((z >> 5 ^ yProg << 2) + (yProg >> 3 ^ z << 4)) ^ ((sum ^ yProg) + (o[(p ^ mx)&3] ^ z)));
				yProg = y[0];

				sum -= DELTA;
			}

			for (p = 0; p < inBytesLength; p++) {
				WriteUInt32BigEndian(y[p], e, p * 4);
			}
		}
	}
}
