/*
 * Base DER element that can both parse and encode. Parsing is resumable: ParseAt reads the header
 * through ParseHeader, checks the tag and then calls ParseContent; when input runs short it
 * returns the offset reached, and headerParsed and isComplete record progress so a later call with
 * more data continues. When an element completes, OnDecoded lets subclasses turn content into
 * typed values. Encoding goes through the overridable Encode into a DerEncoder, and a static table
 * maps some attribute OIDs to short names.
 */
using System.Collections;

namespace AeadCiphers {
internal partial class DerValue {
	/// <summary>
	/// Tag checked on parsing and written on encoding; 5 (NULL) unless a subclass sets another.
	/// </summary>
	internal int expectedTag = 5;
	/// <summary>
	/// Tag plus length-field bytes, set by ParseHeader for definite lengths.
	/// </summary>
	internal int headerLength;
	/// <summary>
	/// Tag byte actually read from input, compared with expectedTag by CheckTag.
	/// </summary>
	internal int rawTag;
	/// <summary>
	/// Offset of the tag byte, used by GetEncodedBytes and HasMoreContent.
	/// </summary>
	private int startOffset;
	internal int contentLength;
	/// <summary>
	/// True when the length octet was 0x80, so the body ends at a 00 00 marker instead of a counted
	/// length.
	/// </summary>
	internal bool isIndefinite;
	internal bool headerParsed;
	internal byte[] content = new byte[0];
	internal bool isComplete;
	/// <summary>
	/// When false, ParseAt skips CheckTag, so any tag is accepted.
	/// </summary>
	internal bool verifyTag = true;
	internal bool encoded = true;
	/// <summary>
	/// Offset just past the element, set by ParseEndOfContent.
	/// </summary>
	private int endOffset;

	public const int TypeMismatchErrorCode = 222;

	/// <summary>
	/// Filled by the static constructor; keys are dotted OID strings like those
	/// Asn1ObjectIdentifier produces.
	/// </summary>
	public static Hashtable OidNames;

	#region Methods (22) 


	// Static Methods (1) 

	public static string LookupOidName(string oid)
	{
		return (string) ThreadWaiter.Get(OidNames, oid);
	}

	// Constructors (1) 

	static DerValue()
	{
		DerValue.OidNames = new Hashtable();
		ThreadWaiter.Put(DerValue.OidNames, "1.2.840.113549.1.9.1", "E");
		ThreadWaiter.Put(DerValue.OidNames, "2.5.4.3", "CN");
		ThreadWaiter.Put(DerValue.OidNames, "2.5.4.6", "C");
		ThreadWaiter.Put(DerValue.OidNames, "2.5.4.7", "L");
		ThreadWaiter.Put(DerValue.OidNames, "2.5.4.8", "S");
		ThreadWaiter.Put(DerValue.OidNames, "2.5.4.9", "STREET");
		ThreadWaiter.Put(DerValue.OidNames, "2.5.4.10", "O");
		ThreadWaiter.Put(DerValue.OidNames, "2.5.4.11", "OU");
		ThreadWaiter.Put(DerValue.OidNames, "2.5.4.12", "T");
		ThreadWaiter.Put(DerValue.OidNames, "2.5.4.17", "PostalCode");
		ThreadWaiter.Put(DerValue.OidNames, "2.5.4.20", "Phone");
		ThreadWaiter.Put(DerValue.OidNames, "2.5.4.4", "SN");
		ThreadWaiter.Put(DerValue.OidNames, "2.5.4.42", "G");
		ThreadWaiter.Put(DerValue.OidNames, "2.5.4.43", "I");
		ThreadWaiter.Put(DerValue.OidNames, "0.9.2342.19200300.100.1.25", "DC");
		ThreadWaiter.Put(DerValue.OidNames, "0.9.2342.19200300.100.1.1", "UID");
		ThreadWaiter.Put(DerValue.OidNames, "2.5.4.5", "SERIALNUMBER");
	}

	// Instance Methods (20) 

	public void Decode(byte[] data)
	{
		// Takes a whole element in one go without ParseHeader: the first byte becomes the expected
		// tag and the content is everything after the length field.
		this.SetEncoded(true);
		this.SetExpectedTag(data[0] & 255);
		int lengthByte = data[1] & 255;
		if (lengthByte < 128)
		{
			// Short form: content starts at byte 2 and runs to the end of the array; the length
			// value itself is not checked.
			this.content = BufferHelper.CopyRange(data, 2, data.Length - 2);
		}
		else
		{
			// Long form: the low 7 bits count extra length bytes, e.g. 82 01 00 puts content at 2
			// + 2 = 4.
			int lengthBytes = lengthByte & 127;
			this.content = BufferHelper.CopyRange(data, 2 + lengthBytes, data.Length - 2 - lengthBytes);
		}
	}

	public void SetExpectedTag(int tag)
	{
		this.expectedTag = tag;
	}

	public void SetVerifyTag(bool value)
	{
		this.verifyTag = value;
	}

	public void SetEncoded(bool value)
	{
		this.encoded = value;
	}

	public bool IsEncoded()
	{
		return this.encoded;
	}

	public virtual void Encode(DerEncoder encoder)
	{
		encoder.WritePrimitive(this.content, this.expectedTag);
	}

	public void DecodeExact(byte[] data)
	{
		this.ParseAt(data, 0);
		if (!this.isComplete)
		{
			throw new EngineException(447, "No more data.");
		}
	}

	public virtual int ParseAt(byte[] data, int offset)
	{
		// Calls after completion do nothing and consume nothing.
		if (this.isComplete)
		{
			return offset;
		}
		if (!this.headerParsed)
		{
			// startOffset is recorded only before the header is parsed, so a resumed call keeps
			// the original start.
			this.startOffset = offset;
			offset = this.ParseHeader(data, offset);
			// Header not finished: too few bytes, or ParseHeader met a 00 00 pair and already
			// marked the element complete.
			if (!this.headerParsed)
			{
				return offset;
			}
			// A definite zero-length element is finished straight after its header, skipping the
			// tag check, ParseContent and OnDecoded.
			if (!this.isIndefinite && this.contentLength == 0)
			{
				this.isComplete = true;
				return offset;
			}
			if (this.verifyTag)
			{
				this.CheckTag();
			}
		}
		offset = ParseContent(data, offset);
		if (this.isComplete)
		{
			// Runs once, on the call that completes the element.
			this.OnDecoded();
		}
		return offset;
	}

	protected internal virtual int ParseContent(byte[] data, int offset)
	{
		if (this.isIndefinite)
		{
			// The base primitive parser does not read indefinite length; Asn1Constructed overrides
			// this to read children up to a 00 00 marker.
			throw new EngineException(702, "Not implemented.");
		}
		else if (this.headerParsed && (this.contentLength <= data.Length - offset))
		{
			this.content = BufferHelper.CopyRange(data, offset, this.contentLength);
			offset += this.contentLength;
			this.isComplete = true;
		}
		else
		{
			return offset;
		}
		// For definite length this only records endOffset.
		offset = this.ParseEndOfContent(data, offset);
		return offset;
	}

	protected internal virtual void OnDecoded()
	{
	}

	protected internal void AppendContent(byte[] data, int offset, int count)
	{
		// Builds a new array of the old content followed by count bytes from data at offset.
		byte[] combined = new byte[this.content.Length + count];
		ScpIO.ArrayHelper.Copy(this.content, 0, combined, 0, this.content.Length);
		ScpIO.ArrayHelper.Copy(data, offset, combined, this.content.Length, count);
		this.content = combined;
	}

	public byte[] GetEncodedBytes(byte[] data)
	{
		// Slices the element's full encoding from the parsed buffer; endOffset is set by
		// ParseEndOfContent, so the range is meaningful only after that ran on this data.
		return BufferHelper.CopyRange(data, this.startOffset, this.endOffset - this.startOffset);
	}

	public int ParseHeader(byte[] data, int offset)
	{
		// Needs at least the tag and one length byte; otherwise nothing is consumed.
		if (data.Length - offset < 2)
		{
			return offset;
		}
		this.rawTag = this.ReadByte(data, offset++);
		int length = 1;
		// Low five bits all set would mean a multi-byte tag, which is refused.
		if ((this.rawTag & 31) == 31)
		{
			throw new EngineException(305, "Unsupported version.");
		}
		int lengthByte = this.ReadByte(data, offset++);
		length++;
		// Tag and length bytes that are zero apart from bit 0x20 are read as an end-of-contents
		// pair, so the element is complete with nothing more to read.
		this.isComplete = ((this.rawTag & ~32) == 0) && ((lengthByte & ~32) == 0);
		if (this.isComplete)
		{
			return offset;
		}
		// High bit set is the long form: the low seven bits give how many length bytes follow,
		// with 0 meaning indefinite length.
		if ((lengthByte & 128) > 0)
		{
			lengthByte = (byte) (lengthByte & ~128);
			this.isIndefinite = lengthByte == 0;
			if (this.isIndefinite)
			{
				this.headerParsed = true;
				return offset;
			}
			else
			{
				// At most four length bytes are accepted so the value fits in an int.
				if (lengthByte > 4)
				{
					throw new EngineException(446, "Error decoding.");
				}
				this.contentLength = 0;
				if ((offset + lengthByte) > data.Length)
				{
					// Length bytes not all present yet: backs up past the tag and first length
					// byte so the whole header is re-read later.
					return offset - 2;
				}
				for (int i = 0; i < lengthByte; i++)
				{
					// Big-endian, e.g. 82 01 F4 gives (1<<8)|0xF4 = 500 and a headerLength of 4.
					this.contentLength = (this.contentLength << 8) | this.ReadByte(data, offset++);
					length++;
				}
				// A four-byte length with its top bit set comes out negative and is rejected.
				if (this.contentLength < 0)
				{
					throw new EngineException(446, "Error decoding.");
				}
			}
		}
		else
		{
			this.contentLength = lengthByte;
		}
		this.headerParsed = true;
		this.headerLength = length;
		return offset;
	}

	protected internal int ReadByte(byte[] data, int offset)
	{
		int value = data[offset] & 255;
		return value;
	}

	public virtual byte[] GetEncoding()
	{
		return this.BuildEncoding().Bytes;
	}

	public Asn1Encoding BuildEncoding()
	{
		DerEncoder encoder = new DerEncoder();
		this.Encode(encoder);
		return encoder.GetEncoding();
	}

	protected internal void CheckTag()
	{
		// Bit 0x20 (constructed) is ignored, so e.g. tags 0x10 and 0x30 match.
		if ((this.rawTag & ~32) != (this.expectedTag & ~32))
		{
			throw new EngineException(TypeMismatchErrorCode, "ASN type mismatch. Expected: " + this.expectedTag + " Found: " + this.rawTag);
		}
	}

	public void AdoptParsedTag()
	{
		// Lets re-encoding reuse the tag read from input.
		this.expectedTag = this.rawTag;
	}

	public int ParseEndOfContent(byte[] data, int offset)
	{
		if (this.isIndefinite)
		{
			// With fewer than two bytes left the element stays incomplete and the offset is
			// unchanged.
			if (offset + 1 >= data.Length)
			{
				return offset;
			}
			// Those two bytes must be 00 00, or decoding fails.
			if ((this.ReadByte(data, offset) == 0) && (this.ReadByte(data, offset + 1) == 0))
			{
				offset += 2;
			}
			else
			{
				throw new EngineException(446, "Error decoding.");
			}
		}
		this.isComplete = true;
		this.endOffset = offset;
		return offset;
	}

	public bool HasMoreContent(byte[] data, int offset)
	{
		// Indefinite: more content follows unless the next two bytes are the 00 00 marker; with
		// fewer than two bytes left it reports none.
		if (this.isIndefinite)
		{
			if ((offset + 1) >= data.Length)
			{
				return false;
			}
			return !(((data[offset] & 255) == 0) && ((data[offset + 1] & 255) == 0));
		}
		// Definite: more content while offset is before start + header + content, e.g. start 10,
		// header 2 and length 5 give an end of 17.
		return offset < ((this.startOffset + this.headerLength) + this.contentLength);
	}

	#endregion Methods 
}
}
