/*
 * Defines DER containers for attribute and name structures: a set of attribute values, an
 * Attribute that pairs an OID with that set, a set of attributes that also keeps its raw header
 * bytes, a set of AttributeTypeAndValue, a sequence of those sets, and a sequence of
 * AlgorithmIdentifier2. Each Encode writes its children into a temporary DerEncoder, wraps the
 * result with the element's tag and length, and appends it raw to the caller's encoder. During
 * parsing, the base Asn1Constructed asks CreateChild for a fresh object for each element, so
 * CreateChild fixes the element type that is read.
 */
using System;

namespace AeadCiphers {
	internal partial class AttributeValueSet : Asn1Constructed {
		/// <summary>
		/// 49 (0x31) is the DER SET tag, and Encode writes whatever value expectedTag holds.
		/// </summary>
		public AttributeValueSet() {
			this.expectedTag = 49;
		}

		/// <summary>
		/// The children are encoded into a separate list first, so their total length is known
		/// before the SET header is written around them.
		/// </summary>
		public override void Encode(DerEncoder encoder) {
			DerEncoder list = new DerEncoder();
			for (int j = 0; j < this.children.Count; j++) {
				if (!(this.children[j] is DerValue)) {
					// The exception is thrown before anything reaches the caller's encoder, so a
					// rejected child leaves that encoder unchanged.
					throw new EngineException(222, "Type validation error in SetOfAttributeValues.");
				}
				((DerValue)this.children[j]).Encode(list);
			}
			list.WrapInElement(this.expectedTag);
			encoder.WriteRaw(list.ToArray());
		}

		/// <summary>
		/// A plain DerValue is created for each parsed element, so set members of any ASN.1 type
		/// are read without further decoding.
		/// </summary>
		protected internal override DerValue CreateChild() {
			return new DerValue();
		}
	}

	/// <summary>
	/// SEQUENCE of an attribute OID followed by a SET of values; both Encode and ParseContent
	/// handle the two fields in that fixed order.
	/// </summary>
	internal class Attribute : DerValue {
		//Attribute ::= SEQUENCE {
		//     type     Attribute-ID,
		//     values   SET OF Attribute-Value (SIZE(1..MAX))
		// }

		internal AttributeTypeOid AttributeOid = new AttributeTypeOid();  // AttributeType (a.k.a Attribute-ID) ::= OBJECT IDENTIFIER
		internal AttributeValueSet AttributeValues = new AttributeValueSet();   // Attribute-Value (AttributeValue) ::= ANY

		public Attribute() {
			this.expectedTag = 48;
		}

		public override void Encode(DerEncoder encoder) {
			DerEncoder list = new DerEncoder();
			this.AttributeOid.Encode(list);
			this.AttributeValues.Encode(list);
			list.WrapInSequence();
			encoder.WriteRaw(list.ToArray());
		}

		protected internal override int ParseContent(byte[] inputBuff, int pos) {
			// If the OID is not fully read, the method returns at once and the value set is not
			// touched, so the caller sees this object as incomplete.
			pos = this.AttributeOid.ParseAt(inputBuff, pos);
			if (!this.AttributeOid.isComplete) {
				return pos;
			}
			pos = this.AttributeValues.ParseAt(inputBuff, pos);
			if (!this.AttributeValues.isComplete) {
				return pos;
			}
			// This runs only after both fields have parsed completely.
			pos = this.ParseEndOfContent(inputBuff, pos);
			return pos;
		}
	}

	internal class AttributeSet : Asn1Constructed {
		/// <summary>
		/// Raw tag and length bytes of this SET exactly as they appeared in the input, captured on
		/// the first ParseAt whose header has been parsed.
		/// </summary>
		internal byte[] EncodedHeader;

		public AttributeSet() {
			this.expectedTag = 49;
		}

		public override int ParseAt(byte[] dataIn, int index) {
			int pos = base.ParseAt(dataIn, index);
			// The byte after the tag is the first length byte. If its high bit is set, the low 7
			// bits count the length bytes that follow. For example, 31 82 01 00 gives len 2 and a
			// 4-byte header, while 31 0A gives a 2-byte header. A one-byte tag is assumed.
			if (this.headerParsed && (this.EncodedHeader == null)) {
				int len = (dataIn[index + 1] & 255);
				if ((len & 128) > 0) {
					len = len & (~128);
					this.EncodedHeader = new byte[2 + len];
					for (int j = 0; j < this.EncodedHeader.Length; j++) {
						this.EncodedHeader[j] = dataIn[index + j];
					}
				} else {
					this.EncodedHeader = new byte[] { dataIn[index], dataIn[index + 1] };
				}
			}
			return pos;
		}

		public override void Encode(DerEncoder encoder) {
			DerEncoder list = new DerEncoder();
			for (int j = 0; j < this.children.Count; j++) {
				if (!(this.children[j] is Attribute)) {
					throw new EngineException(222, "Type validation error in SetOfAttributeValues.");
				}
				((Attribute)this.children[j]).Encode(list);
			}
			list.WrapInElement(this.expectedTag);
			encoder.WriteRaw(list.ToArray());
		}

		protected internal override int ParseContent(byte[] inputBuff, int pos) {
			// The whole content is copied before the base class splits it into Attribute children,
			// so the bytes stay available as one block.
			this.content = BufferHelper.Copy(inputBuff, pos, this.contentLength);
			return base.ParseContent(inputBuff, pos);
		}

		protected internal override DerValue CreateChild() {
			return new Attribute();
		}
	}

	/// <summary>
	/// Elements are always AttributeTypeAndValue, both when encoding and when parsing through
	/// CreateChild.
	/// </summary>
	internal class AttributeTypeAndValueSet : Asn1Constructed {
		//RelativeDistinguishedName ::= SET SIZE (1..MAX) OF AttributeTypeAndValue
		public AttributeTypeAndValueSet() {
			this.expectedTag = 49;
		}

		public override void Encode(DerEncoder encoder) {
			DerEncoder list = new DerEncoder();
			for (int j = 0; j < this.children.Count; j++) {
				if (!(this.children[j] is AttributeTypeAndValue)) {
					throw new EngineException(222, "Type validation error in RDNSequence.");
				}
				((AttributeTypeAndValue)this.children[j]).Encode(list);
			}
			list.WrapInElement(this.expectedTag);
			encoder.WriteRaw(list.ToArray());
		}

		protected internal override DerValue CreateChild() {
			return new AttributeTypeAndValue();
		}
	}

	/// <summary>
	/// A SEQUENCE (tag 48) whose elements are each an AttributeTypeAndValueSet.
	/// </summary>
	internal class DistinguishedNameSequence : Asn1Constructed {
		//RDNSequence ::= SEQUENCE OF RelativeDistinguishedName
		public DistinguishedNameSequence() {
			this.expectedTag = 48;
		}

		public override void Encode(DerEncoder encoder) {
			DerEncoder list = new DerEncoder();
			for (int j = 0; j < this.children.Count; j++) {
				if (!(this.children[j] is AttributeTypeAndValueSet)) {
					throw new EngineException(222, "Type validation error in RDNSequence.");
				}
				((AttributeTypeAndValueSet)this.children[j]).Encode(list);
			}
			list.WrapInElement(this.expectedTag);
			encoder.WriteRaw(list.ToArray());
		}

		protected internal override DerValue CreateChild() {
			return new AttributeTypeAndValueSet();
		}
	}

	internal class RdnSequenceCollection : Asn1Constructed {
		public RdnSequenceCollection() {
			this.expectedTag = 48;
		}

		public override void Encode(DerEncoder encoder) {
			DerEncoder list = new DerEncoder();
			for (int j = 0; j < this.children.Count; j++) {
				// Elements must be AlgorithmIdentifier2, which matches the type CreateChild
				// produces while parsing.
				if (!(this.children[j] is AlgorithmIdentifier2)) {
					throw new EngineException(222, "Type validation error in RDNSequence.");
				}
				((AlgorithmIdentifier2)this.children[j]).Encode(list);
			}
			list.WrapInElement(this.expectedTag);
			encoder.WriteRaw(list.ToArray());
		}

		protected internal override DerValue CreateChild() {
			return new AlgorithmIdentifier2();
		}
	}
}
