/*
 * Accepts a DER element of any type: tag checking is off, and once decoded the tag actually read
 * becomes its own tag.
 */
namespace AeadCiphers {
internal class Asn1AnyNode : DerValue {
	#region Constructors (1) 

	public Asn1AnyNode()
	{
		this.verifyTag = false;
	}

	#endregion Constructors 

	#region Methods (1) 


	// Protected Methods (1) 

	protected internal override void OnDecoded()
	{
		this.AdoptParsedTag();
	}

	#endregion Methods 
}
}
