/*
 * OCTET STRING element (tag 4) whose content bytes are written as they are; the byte-array
 * constructor takes the given array as content.
 */
namespace AeadCiphers {
internal partial class Asn1OctetString : DerValue {
	#region Constructors (2) 

	public Asn1OctetString()
	{
		this.expectedTag = 4;
	}

	public Asn1OctetString(byte[] value)
	{
		this.expectedTag = 4;
		this.content = value;
	}

	public override void Encode(DerEncoder encoder)
	{
		encoder.WritePrimitive(this.content, this.expectedTag);
	}
	#endregion Constructors 
}
}
