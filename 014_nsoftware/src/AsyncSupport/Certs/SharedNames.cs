using System;
using System.IO;
using AeadCiphers;
using CertificateModel;

namespace FileTransfer
{
	/// <summary>
	/// Instance names the async certificate and file code calls on helpers it shares with the rest
	/// of the async half (buffers, DER writer, keys, option entries, local files). They are
	/// extension methods, each forwarding to the sync member of the same role, so that members the
	/// other parts of the async half add to these classes take precedence over them.
	/// </summary>
	internal static class CertificateCallNames
	{
		// ---------- keys ----------

		public static byte[] _gLe(this CertificateKeyInfo key) { return key.GetEncoded(); }
		public static byte[] _gLe(this PrivateKeyBlob key) { return key.GetEncoded(); }
		public static EdDsaCurve GetCurveInfo(this EdwardsPrivateKey key) { return key.GetCurve(); }
		public static EdDsaCurve GetCurveInfo(this EdwardsPublicKey key) { return key.GetCurve(); }
		public static byte[] GetPublicBytes(this EdwardsPublicKey key) { return key.GetKeyBytes(); }
		public static string GetCurveOid(this EcdsaKey key) { return key.GetCurveOid(); }
		public static byte[] GetPublicPoint(this EcdsaKey key, bool compressed) { return key.EncodePoint(compressed); }
		public static string ToString(this Asn1Integer number, int radix) { return number.ToRadixString(radix); }

		// ---------- DER writer ----------

		public static void EndSequence(this AsnWriter writer) { writer.EndConstructed(); }
		public static void BeginTag(this AsnWriter writer, int tagValue) { writer.BeginConstructed(tagValue); }
		public static void EndTag(this AsnWriter writer) { writer.EndConstructed(); }

		// ---------- buffers and hashes ----------

		public static void Append(this ByteAccumulator buffer, byte value) { buffer.Add(value); }
		public static int ReadByteAt(this Packet packet, int index) { return packet.GetByte(index); }
		public static void Finish(this CipherTransform digest, byte[] data, bool final) { digest.UpdateFinal(data, final); }
		public static byte[] GetHash(this CipherTransform digest) { return digest.GetDigest(); }

		/// <summary>The count of an untyped list (its Count).</summary>
		public static int Count(this AlgorithmList list) { return list.Count; }

		// ---------- option entries and dates ----------

		public static bool IsNamed(this OptionReader option, string candidate) { return option.NameEquals(candidate); }
		public static string GetStringValue(this OptionReader option) { return option.GetString(); }
		public static long GetLongValue(this OptionReader option) { return option.GetLong(); }
		public static ChunkInfo Adjust(this ChunkInfo date) { return date.AsUtc(); }
		public static ChunkInfo Build(this ChunkInfo date) { return date.AsUtc(); }

		// ---------- local files ----------

		public static void WriteBytes(this LocalFileStream stream, byte[] data) { stream.Write(data); }

		/// <summary>Whether the path is a symbolic link or other reparse point.</summary>
		public static bool IsValid(this FilePath file) { return file.IsConnected(); }

		/// <summary>Whether the file can be opened for reading, or the directory listed.</summary>
		public static bool CanRead(this FilePath file)
		{
			try
			{
				if (file.IsDirectory())
				{
					Directory.EnumerateFileSystemEntries(file.GetPath()).GetEnumerator().Dispose();
				}
				else
				{
					using (File.OpenRead(file.GetPath())) { }
				}
				return true;
			}
			catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
			{
				return false;
			}
		}
	}
}
