/*
 * One extension entry: a SEQUENCE of an OID followed by an element kept as raw bytes from
 * ReadElement and written back with WriteRaw, so its inner structure is not interpreted here.
 */
namespace AeadCiphers {
internal class OcspExtension {
	#region Fields (2) 

	public string Oid = "";
	public byte[] Value = EmptyBytes.Value;

	#endregion Fields 

	#region Methods (2) 


	// Public Methods (2) 

	public void Decode(DerReader reader)
	{
		reader.EnterSequence();
		this.Oid = reader.ReadObjectIdentifier();
		this.Value = reader.ReadElement();
		reader.ExitSequence();
	}

	public void Encode(Asn1Writer writer)
	{
		writer.BeginSequence();
		writer.WriteObjectIdentifier(this.Oid);
		writer.WriteRaw(this.Value);
		writer.EndSequence();
	}

	#endregion Methods 
}
}
