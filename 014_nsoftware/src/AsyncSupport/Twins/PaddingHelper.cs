using ScpIO;
using AeadCiphers;
using System;
using System.Security.Cryptography;

namespace FileTransfer
{
	/// <summary>The names the async half uses for members of PaddingHelper.</summary>
	partial class PaddingHelper
	{
		public static void PadBlock(byte[] buffer, int offset, int count, PaddingMode padding) { AeadCiphers.PaddingHelper.PadBlock(buffer, offset, count, padding); }
		public static byte[] UnpadBlock(byte[] buffer, int offset, int count, PaddingMode padding) { return AeadCiphers.PaddingHelper.UnpadBlock(buffer, offset, count, padding); }
	}
}
