//This module contains class for ASN.1 AttributeTypeAndValue encapsulation


namespace AeadCiphers {
	internal class AttributeTypeOid : Asn1ObjectIdentifier
	{
	}

	/// <summary>
	/// The value may be of ANY type, so tag checking on it is turned off.
	/// </summary>
	internal class AttributeTypeAndValue : DerValue {
		//AttributeTypeAndValue ::= SEQUENCE {
		//            type    AttributeType,
		//            value   AttributeValue }
		internal AttributeTypeOid AttributeType = new AttributeTypeOid();			// AttributeType
		internal DerValue AttributeValue = new DerValue();		// AttributeValue: ANY

		public AttributeTypeAndValue() {
			this.expectedTag = 48;
			this.AttributeValue.SetVerifyTag(false);
		}

		public override void Encode(DerEncoder output) {
			DerEncoder list = new DerEncoder();
			this.AttributeType.Encode(list);
			this.AttributeValue.Encode(list);
			list.WrapInSequence();
			output.WriteRaw(list.ToArray());
		}

		protected internal override int ParseContent(byte[] inputBuff, int pos) {
			pos = this.AttributeType.ParseAt(inputBuff, pos);
			if (!this.AttributeType.isComplete) {
				return pos;
			}
			pos = this.AttributeValue.ParseAt(inputBuff, pos);
			if (!this.AttributeValue.isComplete) {
				return pos;
			}
			// The tag that was actually read is kept, so the value is re-encoded with its own
			// type.
			this.AttributeValue.AdoptParsedTag();	//Value may be any type, but ignore tag.
			pos = this.ParseEndOfContent(inputBuff, pos);
			return pos;
		}
	}
}
