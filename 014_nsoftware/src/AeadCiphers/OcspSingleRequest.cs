/*
 * One request entry: a SEQUENCE read as CertId, HashAlgorithm and SerialNumber, with the whole
 * encoding and the CertId's own bytes captured during Decode. Encode replays the captured whole
 * encoding when present and otherwise rebuilds from the fields.
 */
namespace AeadCiphers {
internal class OcspSingleRequest {
	#region Fields (5) 

	public CertificateId CertId = new CertificateId();
	public SignatureInfo HashAlgorithm = new SignatureInfo();
	public byte[] SerialNumber = EmptyBytes.Value;
	public byte[] RawEncoding = EmptyBytes.Value;

	public byte[] IssuerNameHash = EmptyBytes.Value;

	#endregion Fields 

	#region Methods (2) 


	// Public Methods (2) 

	public void Decode(DerReader reader)
	{
		reader.BeginCapture();
		reader.EnterSequence();
		// The nested capture wraps only CertId.Decode.
		reader.BeginCapture();
		this.CertId.Decode(reader);
		// The raw bytes of CertId are what gets stored in IssuerNameHash.
		this.IssuerNameHash = reader.EndCapture();
		this.HashAlgorithm.Decode(reader);
		this.SerialNumber = reader.ReadPrimitiveBytes();
		reader.ExitSequence();
		this.RawEncoding = reader.EndCapture();
	}

	public void Encode(Asn1Writer writer)
	{
		// RawEncoding takes priority, so field edits after Decode do not change the output unless
		// it is set to an empty array.
		if (this.RawEncoding.Length != 0)
		{
			writer.WriteRaw(this.RawEncoding);
		}
		else
		{
			writer.BeginSequence();
			this.CertId.Encode(writer);
			this.HashAlgorithm.Encode(writer);
			writer.WritePrimitiveBytes(this.SerialNumber);
			writer.EndSequence();
		}
	}

	#endregion Methods 
}
}
