/*
 * INTEGER element (tag 2) held as a 32-bit int; decoding rejects content longer than 4 bytes and
 * sign-extends from the first byte.
 */
namespace AeadCiphers {
internal partial class Asn1Integer2 : DerValue {
	#region Fields (2) 

	private const int MaxLength = 4;

	internal int value;

	#endregion Fields 

	#region Constructors (1) 

	public Asn1Integer2()
	{
		this.expectedTag = 2;
	}

	#endregion Constructors 

	#region Methods (2) 


	// Public Methods (1) 

	public override void Encode(DerEncoder encoder)
	{
		encoder.WriteInteger(this.value, this.expectedTag);
	}


	// Protected Methods (1) 

	protected internal override void OnDecoded()
	{
		if (this.contentLength > 4)
		{
			throw new EngineException(446, "Error decoding.");
		}
		// Starting at -1 when the top bit is set makes the shifts sign-extend, e.g. content FF 7F
		// gives -1<<8|0xFF = -1, then -1<<8|0x7F = -129.
		this.value = ((this.content[0] & 128) != 0) ? -1 : 0;
		for (int i = 0; i < this.contentLength; i++)
		{
			this.value = (this.value << 8) | (this.content[i] & 255);
		}
	}

	#endregion Methods 
}
}
