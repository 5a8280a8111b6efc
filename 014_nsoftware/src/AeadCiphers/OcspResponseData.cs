/*
 * Body of an OCSP basic response: an optional [0] version, a responder ID given by name ([1]) or
 * by key hash ([2]), the production time, a SEQUENCE of single responses and optional [1]
 * extensions. Decode walks these in that fixed order, using the tag of the next element to choose
 * among the optional branches. Encode writes them back in the same order, leaving out a zero
 * version and null parts.
 */
using System;
using System.Collections.Generic;

namespace AeadCiphers {
internal class OcspResponseData {
	#region Fields (6) 

	public int Version;
	public ResponderName ResponderName;
	public byte[] ResponderKeyHash;
	public string ProducedAt = "";
	public List<X509Extension> Extensions;
	public List<OcspSingleResponse> Responses = new List<OcspSingleResponse>();
	#endregion Fields 

	#region Methods (2) 


	// Public Methods (2) 

	public void Decode(DerReader reader)
	{
		reader.EnterSequence();
		// The version is present only when the first element is [0]; afterwards tag moves on to
		// the responder ID.
		int tag = reader.PeekTag();
		if (tag == 0xA0)
		{
			reader.EnterTagged(tag);
			this.Version = reader.ReadInteger();
			reader.ExitTagged();
			tag = reader.PeekTag();
		}
		else
		{
			// A missing version is taken as 0, which Encode in turn leaves out.
			this.Version = 0;
		}
		// The responder ID must be [1] or [2]; decoding sets exactly one of ResponderName and
		// ResponderKeyHash.
		if (tag == 0xA1)
		{
			reader.EnterTagged(tag);
			this.ResponderName = new ResponderName();
			this.ResponderName.Decode(reader);
			reader.ExitTagged();
		}
		else if (tag == 0xA2)
		{
			reader.EnterTagged(tag);
			this.ResponderKeyHash = reader.ReadOctetString();
			reader.ExitTagged();
		}
		else
		{
			throw new EngineException(446, "Unsupported ResponderID type: " + tag);
		}
		this.ProducedAt = reader.ReadGeneralizedTime();
		reader.EnterSequence();
		while (reader.HasMoreElements())
		{
			OcspSingleResponse response = new OcspSingleResponse();
			response.Decode(reader);
			this.Responses.Add(response);
		}
		reader.ExitSequence();
		// Extensions use [1] like a by-name responder ID, but their position after the responses
		// tells them apart.
		if (reader.HasMoreElements())
		{
			tag = reader.PeekTag();
			if (tag == 0xA1)
			{
				this.Extensions = new List<X509Extension>();
				reader.EnterTagged(tag);
				X509Extension.DecodeList(reader, this.Extensions);
				reader.ExitTagged();
			}
		}
		reader.ExitSequence();
	}

	public void Encode(Asn1Writer writer)
	{
		writer.BeginSequence();
		// Version 0 is never written, so an explicit [0] 0 read from input is dropped on
		// re-encoding.
		if (0 != this.Version)
		{
			writer.BeginTagged(0xA0);
			writer.WriteInteger(this.Version);
			writer.EndTagged();
		}
		// ResponderName is preferred if both are set; if neither is set no responder ID is
		// written.
		if (null != this.ResponderName)
		{
			writer.BeginTagged(0xA1);
			this.ResponderName.Encode(writer);
			writer.EndTagged();
		}
		else if (null != this.ResponderKeyHash)
		{
			writer.BeginTagged(0xA2);
			writer.WriteOctetString(this.ResponderKeyHash);
			writer.EndTagged();
		}
		writer.WriteGeneralizedTime(this.ProducedAt);
		writer.BeginSequence();
		for (int i = 0; i < this.Responses.Count; i++)
		{
			this.Responses[i].Encode(writer);
		}
		writer.EndSequence();
		if (null != this.Extensions)
		{
			writer.BeginTagged(0xA1);
			X509Extension.EncodeList(this.Extensions, writer);
			writer.EndTagged();
		}
		writer.EndSequence();
	}

	#endregion Methods 
}
}
