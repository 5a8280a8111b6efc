/*
 * OCSP response envelope: a SEQUENCE of an ENUMERATED status followed by optional [0]-tagged
 * response bytes. Decode captures the raw encoding and leaves ResponseBytes null when the [0] part
 * is missing. Encode always rebuilds from the fields, and GetStatusText turns the status code into
 * a message.
 */
namespace AeadCiphers {
internal class OcspResponse {
	#region Fields (3) 

	/// <summary>
	/// -1 marks that no status has been decoded; GetStatusText reports it as unknown.
	/// </summary>
	public int Status = -1;
	public OcspResponseBytes ResponseBytes;
	public byte[] RawEncoding = EmptyBytes.Value;

	#endregion Fields 

	#region Methods (3) 


	// Public Methods (3) 

	public void Decode(DerReader reader)
	{
		reader.BeginCapture();
		reader.EnterSequence();
		this.Status = reader.ReadEnumerated();
		if (reader.HasMoreElements())
		{
			int tag = reader.PeekTag();
			// Only a [0]-tagged element is read after the status; any other tag is left unread.
			if (tag == 0xA0)
			{
				reader.EnterTagged(tag);
				this.ResponseBytes = new OcspResponseBytes();
				this.ResponseBytes.Decode(reader);
				reader.ExitTagged();
			}
		}
		reader.ExitSequence();
		this.RawEncoding = reader.EndCapture();
	}

	/// <summary>
	/// Unlike OcspBasicResponse and OcspSingleRequest, RawEncoding is not replayed here; the output
	/// is always rebuilt.
	/// </summary>
	public void Encode(Asn1Writer writer)
	{
		writer.BeginSequence();
		writer.WriteEnumerated(this.Status);
		if (null != this.ResponseBytes)
		{
			writer.BeginTagged(0xA0);
			this.ResponseBytes.Encode(writer);
			writer.EndTagged();
		}
		writer.EndSequence();
	}

	public string GetStatusText()
	{
		// Code 4 has no message and falls to the default, giving "Unknown response status: 4".
		switch (this.Status)
		{
		case 0:
			return "OK";
		case 1:
			return "Illegal confirmation request";
		case 2:
			return "Internal error in issuer";
		case 3:
			return "Try again later";
		case 5:
			return "Must sign the request";
		case 6:
			return "Request unauthorized";
		default:
			return "Unknown response status: " + this.Status;
		}
	}

	#endregion Methods 
}
}
