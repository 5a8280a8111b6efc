/*
 * UTF8String element (tag 12) whose content bytes are kept and written unchanged, with no
 * conversion to text.
 */
namespace AeadCiphers {
internal class Asn1Utf8String : DerValue {
	#region Constructors (2) 

	public Asn1Utf8String()
	{
		this.expectedTag = 12;
	}

	public Asn1Utf8String(byte[] value)
	{
		this.expectedTag = 12;
		this.content = value;
	}

	public override void Encode(DerEncoder encoder)
	{
		encoder.WritePrimitive(this.content, this.expectedTag);
	}
	#endregion Constructors 
}
}
