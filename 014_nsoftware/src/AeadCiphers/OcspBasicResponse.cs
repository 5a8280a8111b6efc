/*
 * Reads and writes an OCSP basic response: a SEQUENCE of response data, signature algorithm,
 * signature bytes and an optional [0]-tagged certificate list. Decode captures the whole element
 * into RawEncoding and the response data alone into TbsBytes. Encode writes RawEncoding back when
 * it holds bytes and builds the structure from the fields only when it is empty.
 */
using System.Collections.Generic;

namespace AeadCiphers {
internal class OcspBasicResponse {
	#region Fields (4) 

	public byte[] TbsBytes;
	public OcspResponseData ResponseData = new OcspResponseData();
	public List<CertificateEntry3> Certificates;

	public SignatureInfo SignatureAlgorithm = new SignatureInfo();

	#endregion Fields 

	#region Methods (2) 


	// Public Methods (2) 

	public void Decode(DerReader reader)
	{
		// The outer capture spans the whole element and ends after the final ExitSequence.
		reader.BeginCapture();
		reader.EnterSequence();
		// A nested capture records just the response data's bytes, stored in TbsBytes.
		reader.BeginCapture();
		this.ResponseData.Decode(reader);
		this.TbsBytes = reader.EndCapture();
		this.SignatureAlgorithm.Decode(reader);
		this.Signature = reader.ReadPrimitiveBytes();
		// Anything after the signature is read as the [0] certificate list; Certificates stays
		// null when it is absent, which Encode uses to leave it out.
		if (reader.HasMoreElements())
		{
			reader.EnterTagged(0xA0);
			this.Certificates = new List<CertificateEntry3>();
			reader.EnterSequence();
			while (reader.HasMoreElements())
			{
				CertificateEntry3 certificate = new CertificateEntry3();
				certificate.Decode(reader);
				this.Certificates.Add(certificate);
			}
			reader.ExitSequence();
			reader.ExitTagged();
		}
		reader.ExitSequence();
		this.RawEncoding = reader.EndCapture();
	}

	public void Encode(Asn1Writer writer)
	{
		// A decoded response is replayed byte for byte, so field edits after Decode do not appear
		// in the output.
		if (this.RawEncoding.Length != 0)
		{
			writer.WriteRaw(this.RawEncoding);
		}
		else
		{
			writer.BeginSequence();
			this.ResponseData.Encode(writer);
			this.SignatureAlgorithm.Encode(writer);
			writer.WritePrimitiveBytes(this.Signature);
			if (null != this.Certificates)
			{
				writer.BeginTagged(0xA0);
				writer.BeginSequence();
				for (int i = 0; i < this.Certificates.Count; i++)
				{
					this.Certificates[i].Encode(writer);
				}
				writer.EndSequence();
				writer.EndTagged();
			}
			writer.EndSequence();
		}
	}

	#endregion Methods 

	#region Fields (2) 

	/// <summary>
	/// Empty array by default, not null.
	/// </summary>
	public byte[] Signature = EmptyBytes.Value;

	/// <summary>
	/// Empty until Decode sets it; Encode checks its length to choose replay or rebuild.
	/// </summary>
	public byte[] RawEncoding = EmptyBytes.Value;

	#endregion Fields 
}
}
