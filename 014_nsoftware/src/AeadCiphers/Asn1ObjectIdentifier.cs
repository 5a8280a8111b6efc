/*
 * OBJECT IDENTIFIER element (tag 6) held as a dotted string. Decoding reads base-128
 * subidentifiers from the content, splits the first one into the first two arcs and joins all arcs
 * with dots; encoding hands the string to the encoder.
 */
using System.Text;

namespace AeadCiphers {
internal partial class Asn1ObjectIdentifier : DerValue {
	#region Fields (1) 

	internal string oid;

	#endregion Fields 

	#region Constructors (1) 

	public Asn1ObjectIdentifier()
	{
		this.expectedTag = 6;
	}

	#endregion Constructors 

	#region Methods (4) 


	// Public Methods (1) 

	public override void Encode(DerEncoder encoder)
	{
		encoder.WriteObjectIdentifier(this.oid, this.expectedTag);
	}


	// Protected Methods (1) 

	protected internal override void OnDecoded()
	{
		this.oid = FormatOid(this.DecodeSubidentifiers());
	}


	// Private Methods (2) 

	private int[] DecodeSubidentifiers()
	{
		int subId;
		// Slot 0 is left free so the first subidentifier, stored in slot 1, can later be split
		// into two arcs in slots 0 and 1.
		int count = 1;
		int[] buffer = new int[255];
		if (this.contentLength == 0)
		{
			throw new EngineException(446, "Error decoding.");
		}
		int position = 0;
		int remaining = this.contentLength;
		int[] result;
		while (remaining > 0)
		{
			subId = 0;
			int current;
			do
			{
				current = this.content[position++] & 255;
				// Refuses another 7-bit shift once the value is large enough to overflow 32 bits.
				if ((subId & 4261412864L) != 0)
				{
					throw new EngineException(446, "Error decoding: subidentifier too long.");
				}
				// Each byte adds its low 7 bits and a set high bit means more bytes follow, e.g.
				// bytes 86 48 give (6<<7)+72 = 840.
				subId = (subId << 7) + (current & ~128);
				remaining--;
			} while ((current & 128) != 0);
            // The buffer holds 255 entries, so a full buffer stops decoding with an error.
            if(count == 255) {
            	throw new EngineException(446, "Error decoding: MaxObjID value (" + 255 + ") has been reached.");
            }
			buffer[count++] = subId;
		}
		result = new int[count];
		ScpIO.ArrayHelper.Copy(buffer, 0, result, 0, count);
		// The first value packs the first two arcs as 40*X+Y, e.g. 42 splits into 1 and 2.
		subId = result[1];
		result[0] = subId/40;
		result[1] = subId%40;
		return result;
	}

	private static string FormatOid(int[] parts)
	{
		StringBuilder builder = new StringBuilder();
		for (int count = parts.Length, i = 0; i < count; i++)
		{
			// Masking widens to long so each arc prints as an unsigned number.
			builder.Append(0xFFFFFFFFL & parts[i]);
			if (i < (count - 1))
			{
				builder.Append('.');
			}
		}
		return builder.ToString();
	}

	#endregion Methods 
}
}
