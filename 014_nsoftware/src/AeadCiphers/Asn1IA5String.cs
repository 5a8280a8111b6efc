/*
 * Reuses octet-string content handling under tag 22 (IA5String).
 */
namespace AeadCiphers {
internal class Asn1IA5String : Asn1OctetString {
	#region Constructors (1) 

	public Asn1IA5String()
	{
		this.expectedTag = 22;
	}

	#endregion Constructors 
}
}
