/*
 * Pairs a response-type OID with an encapsulated response. Only the OID in BasicResponseOid is
 * decoded, into BasicResponse, and any other type is rejected.
 */
using System;

namespace AeadCiphers {
internal class OcspResponseBytes {
	#region Fields (3) 

	public const string BasicResponseOid = "1.3.6.1.5.5.7.48.1.1";
	public string ResponseType = "";
	
	public OcspBasicResponse BasicResponse = new OcspBasicResponse();

	#endregion Fields 

	#region Methods (2) 


	// Public Methods (2) 

	public void Decode(DerReader reader)
	{
		reader.EnterSequence();
		this.ResponseType = reader.ReadObjectIdentifier();
		if (this.ResponseType.Equals(OcspResponseBytes.BasicResponseOid))
		{
			// Tag 4 (OCTET STRING) is entered as a wrapper, so the basic response is parsed from
			// inside the octet string's content.
			reader.EnterTagged(4);
			this.BasicResponse.Decode(reader);
			reader.ExitTagged();
		}
		else
		{
			throw new EngineException(446, "Unsupported OCSP response type: " + this.ResponseType);
		}
		reader.ExitSequence();
	}

	public void Encode(Asn1Writer writer)
	{
		writer.BeginSequence();
		// Whatever ResponseType holds is written, but BasicResponse is always encoded as the
		// payload.
		writer.WriteObjectIdentifier(this.ResponseType);
		writer.BeginTagged(4);
		this.BasicResponse.Encode(writer);
		writer.EndTagged();
		writer.EndSequence();
	}

	#endregion Methods 
}
}
