/*
 * SEQUENCE holding up to three optional lists, each inside a context tag: [0] requests, [1]
 * responses and [2] extensions. Decode dispatches on the tag of each child, creating a list the
 * first time its tag appears and appending to it. Encode writes only the non-null lists, in the
 * order [0], [1], [2], whatever order they were read in.
 */
using System.Collections.Generic;

namespace AeadCiphers {
internal class OcspPayload {
	#region Fields (3) 

	public List<OcspSingleRequest> Requests;
	public List<OcspResponse> Responses;
	public List<OcspExtension> Extensions;

	#endregion Fields 

	#region Methods (2) 


	// Public Methods (2) 

	public void Decode(DerReader reader)
	{
		reader.EnterSequence();
		while (reader.HasMoreElements())
		{
			// The tag is looked at first, then entered with EnterTagged in the branch it selects.
			int tag = reader.PeekTag();
			switch (tag)
			{
			case 0xA0:
				// If a tag appears twice, its items are appended to the same list rather than
				// replacing it.
				if (null == this.Requests)
				{
					this.Requests = new List<OcspSingleRequest>();
				}
				reader.EnterTagged(tag);
				reader.EnterSequence();
				while (reader.HasMoreElements())
				{
					OcspSingleRequest request = new OcspSingleRequest();
					request.Decode(reader);
					this.Requests.Add(request);
				}
				reader.ExitSequence();
				// Each case exits only its inner sequence; the tagged wrapper is closed once after
				// the switch.
				break;
			case 0xA1:
				if (null == this.Responses)
				{
					this.Responses = new List<OcspResponse>();
				}
				reader.EnterTagged(tag);
				reader.EnterSequence();
				while (reader.HasMoreElements())
				{
					OcspResponse response = new OcspResponse();
					response.Decode(reader);
					this.Responses.Add(response);
				}
				reader.ExitSequence();
				break;
			case 0xA2:
				if (null == this.Extensions)
				{
					this.Extensions = new List<OcspExtension>();
				}
				reader.EnterTagged(tag);
				reader.EnterSequence();
				while (reader.HasMoreElements())
				{
					OcspExtension extension = new OcspExtension();
					extension.Decode(reader);
					this.Extensions.Add(extension);
				}
				reader.ExitSequence();
				break;
			default:
				// Any other tag stops decoding with an error.
				throw new EngineException(446, "Invalid Asn tag.");
			}
			reader.ExitTagged();
		}
		reader.ExitSequence();
	}

	public void Encode(Asn1Writer writer)
	{
		writer.BeginSequence();
		// A null list is left out, while an empty non-null list still writes its tag around an
		// empty SEQUENCE.
		if (null != this.Requests)
		{
			writer.BeginTagged(0xA0);
			writer.BeginSequence();
			for (int i = 0; i < this.Requests.Count; i++)
			{
				this.Requests[i].Encode(writer);
			}
			writer.EndSequence();
			writer.EndTagged();
		}
		if (null != this.Responses)
		{
			writer.BeginTagged(0xA1);
			writer.BeginSequence();
			for (int i = 0; i < this.Responses.Count; i++)
			{
				this.Responses[i].Encode(writer);
			}
			writer.EndSequence();
			writer.EndTagged();
		}
		if (null != this.Extensions)
		{
			writer.BeginTagged(0xA2);
			writer.BeginSequence();
			for (int i = 0; i < this.Extensions.Count; i++)
			{
				this.Extensions[i].Encode(writer);
			}
			writer.EndSequence();
			writer.EndTagged();
		}
		writer.EndSequence();
	}

	#endregion Methods 
}
}
