/*
 * Converts a source stream into yEnc articles, Base32 or Base64 text on a destination stream, and
 * back again, through the Source and Destination streams the codec holds. WriteArticle and
 * DecodeArticle handle the yEnc framing: begin, part and end lines with CRC32 trailers, built
 * around EncodeData on the write side and checked with ParseTrailerValue and VerifyCrc on the read
 * side. The Base32 and Base64 routines read in chunks, turn groups of characters or bytes into
 * their counterparts and report progress as they go. verifyMode decides how strictly the trailing
 * total CRC is checked.
 */
using System;
using System.Text;
using System.IO;
using System.Threading.Tasks;
using CertificateModel;
using ByteAnnotations;
namespace FileTransfer
{
	internal partial class ArticleCodec : CodecBase
	{
		/// <summary>
		/// Splits the output into parts only when the length exceeds a positive partSize. For
		/// example, length 250 with partSize 100 gives part 1 at offset 0 with size 100, part 2 at
		/// 100 with size 100, and part 3 at 200 with size 50. Only the last part's trailer receives
		/// totalCrc. Any failure, including an SshException raised inside, is wrapped in a new
		/// SshException.
		/// </summary>
		internal void WriteArticle()
		{
			try
			{
				long length = Source.GetLength();
				// A null totalCrc (verifyMode 0) means no whole-file checksum is gathered.
				Crc32Hash totalCrc = ((verifyMode == 0) ? null : new Crc32Hash());
				if (length > partSize && partSize > 0)
				{
					long offset = 0L;
					int part = 1;
					while (offset < length)
					{
						Crc32Hash partCrc = new Crc32Hash();
						Destination.PutBytes(TextBytes.GetBytes(BuildBeginLine(part, lineLength, length, fileName) + LineBreak));
						// The last part takes only what remains, so the offsets never run past
						// length.
						long size = ((!(offset + partSize > length)) ? partSize : (length - offset));
						Destination.PutBytes(TextBytes.GetBytes(BuildPartLine(offset, size) + LineBreak));
						EncodeData(size, partCrc, totalCrc);
						string trailer = BuildPartEndLine(part, size, partCrc, (offset + size == length) ? totalCrc : null) + LineBreak;
						Destination.PutBytes(TextBytes.GetBytes(trailer));
						offset += size;
						part++;
					}
				}
				else
				{
					Destination.PutBytes(TextBytes.GetBytes(BuildBeginLine(0, lineLength, length, fileName) + LineBreak));
					EncodeData(length, null, totalCrc);
					string endLine = BuildEndLine(length, totalCrc);
					// Unlike the multi-part trailers, the single-part end line is written without
					// LineBreak.
					Destination.PutBytes(TextBytes.GetBytes(endLine));
				}
			}
			catch (Exception ex)
			{
				throw new SshException(ex);
			}
		}

		/// <summary>
		/// The check ignores case. The keyword includes its trailing space, so a line such as
		/// "=ybeginx" fails.
		/// </summary>
		private void RequireKeyword(string line, string keyword)
		{
			if (!line.StartsWith(keyword, StringComparison.OrdinalIgnoreCase))
			{
				throw new SshException(1, "Protocol error. " + keyword + " not found.");
			}
		}

		/// <summary>
		/// Takes the hex text after key up to the next space, else the next tab, else the end of
		/// the line. For example, " crc32=1a2b3c4d" with key " crc32=" yields 0x1a2b3c4d. A missing
		/// key and a bad number raise different protocol errors.
		/// </summary>
		private int ParseTrailerValue(string line, string key)
		{
			int start = line.IndexOf(key, StringComparison.OrdinalIgnoreCase);
			int end;
			if (start != -1)
			{
				try
				{
					end = line.IndexOf(" ", start + key.Length, StringComparison.OrdinalIgnoreCase);
					if (end == -1)
					{
						end = line.IndexOf("\t", start + key.Length, StringComparison.OrdinalIgnoreCase);
					}
					if (end == -1)
					{
						end = line.Length;
					}
					// yEnc writes CRCs in hex. Parsed as long, then narrowed to int. VerifyCrc also
					// narrows the computed CRC, so values with the high bit set still compare equal.
					return (int)StringHelper.ParseLong(StringHelper.Slice(line, start + key.Length, end), 16);
				}
				catch (Exception)
				{
					throw new SshException(1, "Protocol error. Trailer line contains an invalid " + key + " value.");
				}
			}
			throw new SshException(1, "Protocol error. Trailer line does not contain a " + key + " value.");
		}

		private void VerifyCrc(string line, string key, Crc32Hash crc)
		{
			if (ParseTrailerValue(line, key) != (int)crc.GetValue())
			{
				throw new SshException(1, "Protocol error. Failed CRC32 verification.");
			}
		}

		/// <summary>
		/// Reverses the yEnc transform: byte 61 ('=') marks an escape whose next byte first loses
		/// 64, and every value then loses 42. For example, escaped 125 becomes 61 and then 19,
		/// while plain 114 becomes 72. Each decoded value goes to Destination and into partCrc, and
		/// also into totalCrc when it is present.
		/// </summary>
		private void DecodeBytes(byte[] buffer, int count, Crc32Hash partCrc, Crc32Hash totalCrc)
		{
			for (int i = 0; i < count; i++)
			{
				// An escape marker as the last byte of a line has no byte to escape, so the line
				// is rejected rather than read past its end.
				if (buffer[i] == 61 && i + 1 >= count)
				{
					throw new SshException(1, "Protocol error. Incomplete escape sequence.");
				}
				int value = ((buffer[i] == 61) ? (((int)buffer[++i]) - 64) : buffer[i]);
				try
				{
					value -= 42;
					Destination.PutByte(value);
					partCrc.Update(value);
					if (totalCrc != null)
					{
						totalCrc.Update(value);
					}
				}
				catch (Exception ex)
				{
					throw new SshException(ex);
				}
			}
		}

		/// <summary>
		/// Reads Source byte by byte and gathers lines ended by CR or LF; empty lines are skipped.
		/// Stage 1 expects =ybegin, stage 2 expects =ypart, and stage 3 decodes data lines until
		/// =yend. Stage 2 is entered only when the begin line carries part=. After the loop,
		/// verifyMode 0 skips the total check, mode 1 checks it only when the trailer has a crc32
		/// value, and any other mode requires it.
		/// </summary>
		internal void DecodeArticle()
		{
			int current = 0;
			int stage = 1;
			// The line buffer doubles whenever it fills, so long lines are never cut off.
			byte[] lineBuffer = new byte[4096];
			int lineLengthRead = 0;
			string line;
			string trailer = null;
			Crc32Hash partCrc = new Crc32Hash();
			Crc32Hash totalCrc = ((verifyMode == 0) ? null : new Crc32Hash());
			while (true)
			{
				try
				{
					current = Source.GetByte();
					ReportProgress();
				}
				catch (IOException ex)
				{
					throw new SshException(ex);
				}
				if (current == -1)
				{
					// At end of input, an unterminated last line becomes the trailer. If there is
					// no such line and no =yend was seen, the trailer is set to whatever the
					// buffer holds, possibly an empty string.
					if (lineLengthRead != 0 || trailer == null)
					{
						trailer = StringHelper.GetString(lineBuffer, 0, lineLengthRead);
					}
					break;
				}
				if (current != 13 && current != 10)
				{
					if (lineLengthRead >= lineBuffer.Length)
					{
						Array.Resize(ref lineBuffer, lineBuffer.Length * 2);
					}
					lineBuffer[lineLengthRead++] = (byte)current;
				}
				else if (lineLengthRead != 0)
				{
					line = StringHelper.GetString(lineBuffer, 0, lineLengthRead);
					switch (stage)
					{
					case 1:
					{
						RequireKeyword(line, "=ybegin ");
						int nameIndex = line.IndexOf(" name=", StringComparison.OrdinalIgnoreCase);
						// The name runs to the end of the line, so it may contain spaces.
						fileName = ((nameIndex == -1) ? "" : StringHelper.SubstringFrom(line, nameIndex + 6));
						stage = ((line.IndexOf(" part=", StringComparison.OrdinalIgnoreCase) != -1) ? 2 : 3);
						break;
					}
					case 2:
						RequireKeyword(line, "=ypart ");
						stage = 3;
						break;
					case 3:
						if (line.StartsWith("=yend ", StringComparison.OrdinalIgnoreCase))
						{
							if (line.IndexOf(" part=", StringComparison.OrdinalIgnoreCase) != -1)
							{
								// Only multi-part end lines carry pcrc32. The part CRC is reset
								// after every =yend, so each part is checked on its own bytes.
								VerifyCrc(line, " pcrc32=", partCrc);
							}
							partCrc = new Crc32Hash();
							// The last =yend seen is kept as the trailer for the final crc32
							// check.
							trailer = line;
							stage = 1;
						}
						else
						{
							DecodeBytes(lineBuffer, lineLengthRead, partCrc, totalCrc);
						}
						break;
					}
					lineLengthRead = 0;
				}
			}
			switch (verifyMode)
			{
			case 0:
				return;
			case 1:
				try
				{
					ParseTrailerValue(trailer, " crc32=");
				}
				catch (Exception)
				{
					return;
				}
				break;
			}
			VerifyCrc(trailer, " crc32=", totalCrc);
		}

		/// <summary>
		/// Collects eight valid symbols per group, skipping bytes outside the lookup range and
		/// those the table marks negative. alphabetOffset picks the second half of the table.
		/// Trailing 99 entries are trimmed, and the remaining count of 2, 4, 5, 7 or 8 gives 1, 2,
		/// 3, 4 or 5 output bytes. A partial group left at end of input produces no output.
		/// </summary>
		private async Task DecodeBase32Async()
		{
			sbyte[] charBuffer = new sbyte[8];
			int alphabetOffset = (UseHexAlphabet() ? HexAlphabetOffset : 0);
			byte[] readBuffer = new byte[65536];
			int readPos = 0;
			int readCount = 0;
			while (true)
			{
				int charCount = 0;
				while (charCount < 8)
				{
					if (readPos >= readCount)
					{
						readPos = 0;
						readCount = await Source.ReadChunkAsync(readBuffer).ConfigureAwait(continueOnCapturedContext: false);
					}
					await CheckProgressAsync().ConfigureAwait(continueOnCapturedContext: false);
					if (readCount <= 0)
					{
						return;
					}
					int value = readBuffer[readPos++];
					if (value < Base32TableSize / 2 && Base32DecodeTable[value + alphabetOffset] >= 0)
					{
						charBuffer[charCount++] = Base32DecodeTable[alphabetOffset + value];
					}
				}
				int count = 8;
				// 99 in the table marks padding, so counting back from the end gives the number of
				// real symbols.
				while (charBuffer[count - 1] == 99)
				{
					count--;
				}
				switch (count)
				{
				case 2:
					Destination.PutByte(((charBuffer[0] << 3) | (charBuffer[1] >> 2)) & 255);
					break;
				case 4:
					Destination.PutByte(((charBuffer[0] << 3) | (charBuffer[1] >> 2)) & 255);
					Destination.PutByte(((charBuffer[1] << 6) | (charBuffer[2] << 1) | (charBuffer[3] >> 4)) & 255);
					break;
				case 5:
					Destination.PutByte(((charBuffer[0] << 3) | (charBuffer[1] >> 2)) & 255);
					Destination.PutByte(((charBuffer[1] << 6) | (charBuffer[2] << 1) | (charBuffer[3] >> 4)) & 255);
					Destination.PutByte(((charBuffer[3] << 4) | (charBuffer[4] >> 1)) & 255);
					break;
				case 7:
					Destination.PutByte(((charBuffer[0] << 3) | (charBuffer[1] >> 2)) & 255);
					Destination.PutByte(((charBuffer[1] << 6) | (charBuffer[2] << 1) | (charBuffer[3] >> 4)) & 255);
					Destination.PutByte(((charBuffer[3] << 4) | (charBuffer[4] >> 1)) & 255);
					Destination.PutByte(((charBuffer[4] << 7) | (charBuffer[5] << 2) | (charBuffer[6] >> 3)) & 255);
					break;
				case 8:
					Destination.PutByte(((charBuffer[0] << 3) | (charBuffer[1] >> 2)) & 255);
					Destination.PutByte(((charBuffer[1] << 6) | (charBuffer[2] << 1) | (charBuffer[3] >> 4)) & 255);
					Destination.PutByte(((charBuffer[3] << 4) | (charBuffer[4] >> 1)) & 255);
					Destination.PutByte(((charBuffer[4] << 7) | (charBuffer[5] << 2) | (charBuffer[6] >> 3)) & 255);
					Destination.PutByte(((charBuffer[6] << 5) | charBuffer[7]) & 255);
					break;
				}
			}
		}

		/// <summary>
		/// Reads up to five bytes at a time and writes eight characters, padding with '=' for short
		/// groups. For a single byte 102, the indexes are (102&gt;&gt;3)&amp;31 = 12 and
		/// (102&lt;&lt;2)&amp;28 = 24, followed by six '='. A read of -1 ends encoding; other
		/// counts outside 1 to 5 are ignored.
		/// </summary>
		private async Task EncodeBase32Async()
		{
			byte[] groupBuffer = new byte[5];
			int readCount = 0;
			int alphabetOffset = (UseHexAlphabet() ? 32 : 0);
			while (true)
			{
				readCount = await Source.ReadChunkAsync(groupBuffer).ConfigureAwait(continueOnCapturedContext: false);
				await CheckProgressAsync().ConfigureAwait(continueOnCapturedContext: false);
				switch (readCount)
				{
				case -1:
					return;
				case 1:
					Destination.PutChar(Base32Alphabet[((groupBuffer[0] >> 3) & 31) + alphabetOffset]);
					Destination.PutChar(Base32Alphabet[((groupBuffer[0] << 2) & 28) + alphabetOffset]);
					Destination.PutChar('=');
					Destination.PutChar('=');
					Destination.PutChar('=');
					Destination.PutChar('=');
					Destination.PutChar('=');
					Destination.PutChar('=');
					continue;
				case 2:
					Destination.PutChar(Base32Alphabet[((groupBuffer[0] >> 3) & 31) + alphabetOffset]);
					Destination.PutChar(Base32Alphabet[((groupBuffer[0] << 2) & 28) + ((groupBuffer[1] >> 6) & 3) + alphabetOffset]);
					Destination.PutChar(Base32Alphabet[((groupBuffer[1] >> 1) & 31) + alphabetOffset]);
					Destination.PutChar(Base32Alphabet[((groupBuffer[1] << 4) & HighBitMask) + alphabetOffset]);
					Destination.PutChar('=');
					Destination.PutChar('=');
					Destination.PutChar('=');
					Destination.PutChar('=');
					continue;
				case 3:
					Destination.PutChar(Base32Alphabet[((groupBuffer[0] >> 3) & 31) + alphabetOffset]);
					Destination.PutChar(Base32Alphabet[((groupBuffer[0] << 2) & 28) + ((groupBuffer[1] >> 6) & 3) + alphabetOffset]);
					Destination.PutChar(Base32Alphabet[((groupBuffer[1] >> 1) & 31) + alphabetOffset]);
					Destination.PutChar(Base32Alphabet[((groupBuffer[1] << 4) & HighBitMask) + ((groupBuffer[2] >> 4) & LowNibbleMask) + alphabetOffset]);
					Destination.PutChar(Base32Alphabet[((groupBuffer[2] << 1) & 30) + alphabetOffset]);
					Destination.PutChar('=');
					Destination.PutChar('=');
					Destination.PutChar('=');
					continue;
				case 4:
					Destination.PutChar(Base32Alphabet[((groupBuffer[0] >> 3) & 31) + alphabetOffset]);
					Destination.PutChar(Base32Alphabet[((groupBuffer[0] << 2) & 28) + ((groupBuffer[1] >> 6) & 3) + alphabetOffset]);
					Destination.PutChar(Base32Alphabet[((groupBuffer[1] >> 1) & 31) + alphabetOffset]);
					Destination.PutChar(Base32Alphabet[((groupBuffer[1] << 4) & HighBitMask) + ((groupBuffer[2] >> 4) & LowNibbleMask) + alphabetOffset]);
					Destination.PutChar(Base32Alphabet[((groupBuffer[2] << 1) & 30) + ((groupBuffer[3] >> 7) & 1) + alphabetOffset]);
					Destination.PutChar(Base32Alphabet[((groupBuffer[3] >> 2) & 31) + alphabetOffset]);
					Destination.PutChar(Base32Alphabet[((groupBuffer[3] << 3) & 24) + alphabetOffset]);
					Destination.PutChar('=');
					continue;
				case 5:
					Destination.PutChar(Base32Alphabet[((groupBuffer[0] >> 3) & 31) + alphabetOffset]);
					Destination.PutChar(Base32Alphabet[((groupBuffer[0] << 2) & 28) + ((groupBuffer[1] >> 6) & 3) + alphabetOffset]);
					Destination.PutChar(Base32Alphabet[((groupBuffer[1] >> 1) & 31) + alphabetOffset]);
					Destination.PutChar(Base32Alphabet[((groupBuffer[1] << 4) & HighBitMask) + ((groupBuffer[2] >> 4) & LowNibbleMask) + alphabetOffset]);
					Destination.PutChar(Base32Alphabet[((groupBuffer[2] << 1) & 30) + ((groupBuffer[3] >> 7) & 1) + alphabetOffset]);
					Destination.PutChar(Base32Alphabet[((groupBuffer[3] >> 2) & 31) + alphabetOffset]);
					Destination.PutChar(Base32Alphabet[((groupBuffer[3] << 3) & 24) + ((groupBuffer[4] >> 5) & 7) + alphabetOffset]);
					Destination.PutChar(Base32Alphabet[(groupBuffer[4] & 31) + alphabetOffset]);
					continue;
				default:
					continue;
				}
			}
		}

		/// <summary>
		/// Static, so it can decode streams other than the owner's. Progress is reported only when
		/// both streams are the owner's.
		/// </summary>
		private static async Task DecodeBase64Async(LocalFileStream source, ArticleCodec owner, LocalFileStream destination, bool padIncomplete)
		{
			sbyte[] charBuffer = new sbyte[4];
			byte[] readBuffer = new byte[65536];
			int readPos = 0;
			int readCount = 0;
			while (true)
			{
				int charCount = 0;
				while (charCount < 4)
				{
					if (readPos >= readCount)
					{
						readPos = 0;
						readCount = await source.ReadChunkAsync(readBuffer).ConfigureAwait(continueOnCapturedContext: false);
					}
					if (source == owner.Source && destination == owner.Destination)
					{
						await owner.CheckProgressAsync().ConfigureAwait(continueOnCapturedContext: false);
					}
					if (readCount <= 0)
					{
						// With padIncomplete, a final partial group is padded with 99 markers and
						// still decoded. For example, "Zg" at end of input becomes 25, 32, 99, 99,
						// giving count 1 and the byte (25<<2)|(32>>4) = 102.
						if (padIncomplete && charCount > 0)
						{
							while (charCount < 4)
							{
								charBuffer[charCount++] = 99;
							}
							break;
						}
						return;
					}
					int value = readBuffer[readPos++];
					if (value < Base64TableSize && Base64DecodeTable[value] >= 0)
					{
						charBuffer[charCount++] = Base64DecodeTable[value];
						continue;
					}
					// In this mode '-' and byte 95 ('_') are also accepted as values 62 and 63.
					if (padIncomplete && (value == PlusChar || value == 95))
					{
						if (value == PlusChar)
						{
							charBuffer[charCount++] = 62;
						}
						else
						{
							charBuffer[charCount++] = 63;
						}
						continue;
					}
					// In strict mode only the pad character, LF, space and tab may be skipped
					// silently; any other unknown byte is an error.
					if (owner.IsStrict() && value != PadChar && value != 10 && value != 32 && value != 9)
					{
						throw new SshException(26, "Invalid character in base64 data.");
					}
				}
				// Two trailing markers leave one byte, one marker leaves two, and none leaves
				// three.
				int count = ((charBuffer[3] == 99) ? ((charBuffer[2] == 99) ? 1 : 2) : 3);
				// A marker in either of the first two slots leaves too few bits for a byte, so the
				// group yields nothing unless strict mode rejects it.
				if (charBuffer[0] == 99 || charBuffer[1] == 99)
				{
					if (owner.IsStrict())
					{
						throw new SshException(26, "Invalid character in base64 data.");
					}
					count = 0;
				}
				switch (count)
				{
				case 1:
					destination.PutByte(((charBuffer[0] << 2) | (charBuffer[1] >> 4)) & 255);
					break;
				case 2:
					destination.PutByte(((charBuffer[0] << 2) | (charBuffer[1] >> 4)) & 255);
					destination.PutByte(((charBuffer[1] << 4) | (charBuffer[2] >> 2)) & 255);
					break;
				case 3:
					destination.PutByte(((charBuffer[0] << 2) | (charBuffer[1] >> 4)) & 255);
					destination.PutByte(((charBuffer[1] << 4) | (charBuffer[2] >> 2)) & 255);
					destination.PutByte(((charBuffer[2] << 6) | charBuffer[3]) & 255);
					break;
				}
				// Only a negative read count stops the outer loop here. On a zero count, the next
				// pass finds no data and returns.
				if (readCount < 0)
				{
					break;
				}
			}
		}

		/// <summary>
		/// Hands the whole job to EncodeStreamAsync, passing encodeMode with the flags true and
		/// false.
		/// </summary>
		private async Task EncodeDataAsync()
		{
			await EncodeStreamAsync(Source, Destination, encodeMode, true, false).ConfigureAwait(continueOnCapturedContext: false);
		}

		/// <summary>
		/// Decodes the whole Source into Destination through DecodeStreamAsync with the flag false.
		/// </summary>
		private async Task TransferAsync()
		{
			await DecodeStreamAsync(Source, Destination, false).ConfigureAwait(continueOnCapturedContext: false);
		}
	}
}
