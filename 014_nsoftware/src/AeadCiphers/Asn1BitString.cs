/*
 * BIT STRING element (tag 3) whose content is written as given, after checking its leading byte.
 */
namespace AeadCiphers {
internal class Asn1BitString : DerValue {
	#region Constructors (2) 

	public Asn1BitString()
	{
		this.expectedTag = 3;
	}

	public Asn1BitString(byte[] value)
	{
		this.expectedTag = 3;
		this.content = value;
	}

	#endregion Constructors 

	#region Methods (1) 

	public override void Encode(DerEncoder encoder)
	{
		// The first content byte counts the unused bits in the last byte, which must be 0–7; empty
		// content has no such byte, so both cases are rejected before writing.
		if ((this.content == null) || (this.content.Length == 0) || (this.content[0] > 7))
		{
			throw new EngineException(445, "Error encoding.");
		}
		encoder.WritePrimitive(this.content, this.expectedTag);
	}

	#endregion Methods 
}
}
