/*
 * NULL element (tag 5) whose content must be empty.
 */
namespace AeadCiphers {
internal class Asn1Null : DerValue {
	#region Constructors (1) 

	public Asn1Null()
	{
		this.expectedTag = 5;
	}

	#endregion Constructors 

	#region Methods (2) 


	// Public Methods (1) 

	public override void Encode(DerEncoder encoder)
	{
		encoder.WriteNull(this.expectedTag);
	}


	// Protected Methods (1) 

	protected internal override int ParseContent(byte[] data, int offset)
	{
		// ParseAt already completes a definite zero-length element before this runs, so a nonzero
		// length here is malformed; nothing is read, so the offset is returned unchanged.
		if (this.contentLength != 0)
			throw new EngineException(446,"Error decoding: malformed NULL.");

		return offset;
	}

	#endregion Methods 
}
}
