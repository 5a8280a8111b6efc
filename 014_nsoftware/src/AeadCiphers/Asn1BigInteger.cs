/*
 * Holds an INTEGER (tag 2) as raw content bytes, written through the encoder's big-integer path;
 * GetBitStringValue passes those bytes with 1 to a new Asn1Integer.
 */
namespace AeadCiphers {
internal class Asn1BigInteger : DerValue {
	#region Methods (1) 


	// Public Methods (1) 

	public Asn1Integer GetBitStringValue()
	{
		return new Asn1Integer(1, this.content);
	}

	#endregion Methods 

	#region Constructors (1) 

	public Asn1BigInteger()
	{
		this.expectedTag = 2;
	}

	public override void Encode(DerEncoder encoder)
	{
		encoder.WriteBigInteger(this.content, this.expectedTag);
	}

	#endregion Constructors 
}
}
