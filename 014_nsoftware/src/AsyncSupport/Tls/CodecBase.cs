using System;
using System.Text;
using System.Threading.Tasks;

namespace FileTransfer
{
	/// <summary>
	/// Settings, alphabets and writers shared by the text codecs (ArticleCodec): the streams read
	/// and written, yEnc article lines and data, and Base64 of a whole stream. The alphabet and
	/// reverse tables are filled by ArticleCodec.InitializeTables.
	/// </summary>
	internal abstract class CodecBase
	{
		/// <summary>Base64 output in one run, with no line breaks.</summary>
		public const int SingleLineMode = 0;
		/// <summary>Base64 output broken into lines of lineLength characters.</summary>
		public const int LineMode = 1;

		protected const string LineBreak = "\r\n";
		protected const int Base64TableSize = 123;
		protected const int Base32TableSize = 256;
		/// <summary>Where the Base32-hex half of Base32DecodeTable starts.</summary>
		protected const int HexAlphabetOffset = 128;
		protected const int HighBitMask = 16;
		protected const int LowNibbleMask = 15;
		/// <summary>The base64url character that stands for '+' (value 62).</summary>
		protected const int PlusChar = '-';
		protected const int PadChar = '=';

		/// <summary>The Base64 alphabet.</summary>
		protected static readonly char[] Base64Alphabet = new char[64];
		/// <summary>Base64 reverse table by character code; -1 invalid, 99 padding.</summary>
		protected static readonly sbyte[] Base64DecodeTable = new sbyte[Base64TableSize];
		/// <summary>The Base32 alphabet, then the Base32-hex alphabet.</summary>
		protected static readonly char[] Base32Alphabet = new char[64];
		/// <summary>Base32 reverse table, then the Base32-hex one at HexAlphabetOffset.</summary>
		protected static readonly sbyte[] Base32DecodeTable = new sbyte[Base32TableSize];
		protected static readonly Encoding TextBytes = new UTF8Encoding(false);

		protected internal LocalFileStream Source;
		protected internal LocalFileStream Destination;
		/// <summary>Line layout of EncodeStreamAsync: SingleLineMode or LineMode.</summary>
		protected internal int encodeMode;
		/// <summary>yEnc total CRC: 0 none, 1 checked when the trailer has one, else required.</summary>
		protected internal int verifyMode;
		/// <summary>yEnc part size in bytes; 0 writes one part.</summary>
		protected internal long partSize;
		/// <summary>Characters per encoded line.</summary>
		protected internal int lineLength = 128;
		protected internal string fileName = "";
		protected internal bool useHexAlphabet;
		protected internal bool strict;
		/// <summary>Told the percentage of Source read each time it changes; may be null.</summary>
		protected internal Func<int, Task> ProgressHandler;
		private int lastPercent = -1;

		protected bool UseHexAlphabet()
		{
			return useHexAlphabet;
		}

		protected internal bool IsStrict()
		{
			return strict;
		}

		/// <summary>Tells ProgressHandler the percentage of Source read when it has changed.</summary>
		protected internal async Task CheckProgressAsync()
		{
			long length = Source.GetLength();
			int percent = length <= 0 ? 0 : (int)(Source.GetPosition() * 100 / length);
			if (percent == lastPercent)
			{
				return;
			}
			lastPercent = percent;
			if (ProgressHandler != null)
			{
				await ProgressHandler(percent).ConfigureAwait(false);
			}
		}

		protected void ReportProgress()
		{
			CertificateModel.TaskHelper.RunSync(CheckProgressAsync());
		}

		protected static string BuildBeginLine(int part, int lineLength, long length, string fileName)
		{
			return "=ybegin " + (part > 0 ? "part=" + part + " " : "") + "line=" + lineLength + " size=" + length + " name=" + fileName;
		}

		/// <summary>The part's first and last byte, counted from 1.</summary>
		protected static string BuildPartLine(long offset, long size)
		{
			return "=ypart begin=" + (offset + 1) + " end=" + (offset + size);
		}

		protected static string BuildPartEndLine(int part, long size, Crc32Hash partCrc, Crc32Hash totalCrc)
		{
			return "=yend size=" + size + " part=" + part + " pcrc32=" + partCrc.GetValue().ToString("x8") + (totalCrc != null ? " crc32=" + totalCrc.GetValue().ToString("x8") : "");
		}

		protected static string BuildEndLine(long length, Crc32Hash totalCrc)
		{
			return "=yend size=" + length + (totalCrc != null ? " crc32=" + totalCrc.GetValue().ToString("x8") : "");
		}

		/// <summary>
		/// yEnc-encodes the next size bytes of Source into lines of lineLength characters. Each
		/// byte is raised by 42; NUL, LF, CR and '=' are escaped everywhere, TAB and space at either
		/// end of a line and '.' at its start. Both CRCs (when given) take the plain bytes.
		/// </summary>
		protected void EncodeData(long size, Crc32Hash partCrc, Crc32Hash totalCrc)
		{
			int column = 0;
			for (long i = 0; i < size; i++)
			{
				int value = Source.GetByte();
				if (value == -1)
				{
					throw new SshException(1, "Unexpected end of data.");
				}
				ReportProgress();
				if (partCrc != null)
				{
					partCrc.Update(value);
				}
				if (totalCrc != null)
				{
					totalCrc.Update(value);
				}
				int encoded = (value + 42) & 255;
				bool lineEdge = column == 0 || column >= lineLength - 1;
				if (encoded == 0 || encoded == 10 || encoded == 13 || encoded == 61 || ((encoded == 9 || encoded == 32) && lineEdge) || (encoded == 46 && column == 0))
				{
					Destination.PutByte(61);
					encoded = (encoded + 64) & 255;
					column++;
				}
				Destination.PutByte(encoded);
				column++;
				if (column >= lineLength)
				{
					Destination.PutBytes(TextBytes.GetBytes(LineBreak));
					column = 0;
				}
			}
			if (column > 0)
			{
				Destination.PutBytes(TextBytes.GetBytes(LineBreak));
			}
		}

		/// <summary>
		/// Base64 of the whole source. pad fills the last group up to four characters with '=';
		/// urlSafe writes '-' and '_' for the values 62 and 63. In LineMode a line break follows
		/// every lineLength characters and the last line.
		/// </summary>
		protected async Task EncodeStreamAsync(LocalFileStream source, LocalFileStream destination, int mode, bool pad, bool urlSafe)
		{
			byte[] group = new byte[3];
			int column = 0;
			while (true)
			{
				Array.Clear(group, 0, group.Length);
				int count = await source.ReadChunkAsync(group).ConfigureAwait(false);
				if (source == Source && destination == Destination)
				{
					await CheckProgressAsync().ConfigureAwait(false);
				}
				if (count <= 0)
				{
					break;
				}
				int[] values = new int[] { group[0] >> 2, ((group[0] & 3) << 4) | (group[1] >> 4), ((group[1] & 15) << 2) | (group[2] >> 6), group[2] & 63 };
				int characters = pad ? 4 : count + 1;
				for (int i = 0; i < characters; i++)
				{
					char c = i <= count ? Base64Alphabet[values[i]] : (char)PadChar;
					if (urlSafe && c == '+')
					{
						c = (char)PlusChar;
					}
					else if (urlSafe && c == '/')
					{
						c = '_';
					}
					destination.PutChar(c);
					column++;
					if (mode == LineMode && column >= lineLength)
					{
						destination.PutBytes(TextBytes.GetBytes(LineBreak));
						column = 0;
					}
				}
			}
			if (mode == LineMode && column > 0)
			{
				destination.PutBytes(TextBytes.GetBytes(LineBreak));
			}
		}
	}
}
