/*
 * Parses and encodes PKCS#12 SafeBag structures: a bag-type OID, a [0] EXPLICIT value and an
 * optional SET of attributes. ParseContent picks the decoder for the value from the OID: shrouded
 * key bags go to EncryptedBundle, certificate bags to CertBagInfo, key bags to KeyBag2, and any
 * other type is read past without decoding. The other types here wrap a bag's contents: a
 * certificate bag whose value is decoded only for the X.509 certificate ID, a SET of PKCS#12
 * attributes, and an octet-string-plus-integer pair.
 */
using System;

namespace AeadCiphers {
	internal partial class SafeBag : DerValue {
		//SafeBag Structure
		//  SafeBag ::= SEQUENCE {
		//       bagId          BAG-TYPE.&id ({PKCS12BagSet})
		//       bagValue     [0] EXPLICIT BAG-TYPE.&Type({PKCS12BagSet}{@bagId}),
		//       bagAttributes  SET OF PKCS12Attribute OPTIONAL
		//   }

		private bool attributesChecked;

		/// <summary>
		/// Read first, because its value decides how BagValue is decoded.
		/// </summary>
		internal BagTypeIdentifier BagTypeId = new BagTypeIdentifier();  // OID - required
		/// <summary>
		/// 160 (0xA0) is the context-specific constructed [0] tag that wraps the bag value.
		/// </summary>
		internal ContextSpecificContent BagValue = new ContextSpecificContent(160); // value is de-serialized according to OID
		/// <summary>
		/// Optional: encoded only when IsEncoded is set, and detected on parse by a SET tag after
		/// the value.
		/// </summary>
		internal Pkcs12AttributeSet BagAttributes = new Pkcs12AttributeSet();  // optional

		public SafeBag() {
			this.expectedTag = 48;
		}

		public override void Encode(DerEncoder encoder) {
			DerEncoder list = new DerEncoder();
			this.BagTypeId.Encode(list);
			this.BagValue.Encode(list);
			if (this.BagAttributes.IsEncoded()) {  // if we have optionals
				// The attribute set's expected tag is forced to 49 (SET) just before encoding,
				// whatever it held before.
				this.BagAttributes.SetExpectedTag(49); // change type to SET
				this.BagAttributes.Encode(list);
			}
			list.WrapInElement(this.expectedTag);
			encoder.WriteRaw(list.ToArray());
		}

		protected internal override int ParseContent(byte[] inputBuff, int pos) {
			pos = this.BagTypeId.ParseAt(inputBuff, pos);
			if (!this.BagTypeId.isComplete) {
				return pos;
			}
			// Each branch gives ParseInto a new object of the matching type, so a SafeBag instance
			// decodes its value only once.
			if (this.BagTypeId.oid.Equals(OidRegistry.ShroudedKeyBagId))
			{  // PKCS8ShroudedKey bag
				pos = this.BagValue.ParseInto(inputBuff, pos, new EncryptedBundle());
				if (!this.BagValue.isComplete) {
					return pos;
				}
			} else if (BagTypeId.oid.Equals(OidRegistry.CertBagId))
			{  // Certificate bag
				pos = this.BagValue.ParseInto(inputBuff, pos, new CertBagInfo());
				if (!this.BagValue.isComplete) {
					return pos;
				}
			} else if (BagTypeId.oid.Equals(OidRegistry.KeyBagId))
			{  // Key bag
				pos = this.BagValue.ParseInto(inputBuff, pos, new KeyBag2());
				if (!this.BagValue.isComplete) {
					return pos;
				}
			} else {
				// Other bag types (CRL, secret, nested contents) are not decoded; their value is
				// still read past so the next bag starts at the right position, and callers skip them.
				pos = this.BagValue.ParseAt(inputBuff, pos);
				if (!this.BagValue.isComplete) {
					return pos;
				}
			}
			// Attributes are looked for only if bytes remain. A following SafeBag starts with 48,
			// not 49, so it is not taken for attributes.
			if (pos < inputBuff.Length) {
				if (!this.attributesChecked) {
					this.CheckAttributes(inputBuff, pos);
				}
				if (this.BagAttributes.IsEncoded()) {
					pos = this.BagAttributes.ParseAt(inputBuff, pos);
				}
			}
			pos = this.ParseEndOfContent(inputBuff, pos);
			return pos;
		}

		/// <summary>
		/// The result is stored in attributesChecked, so the tag test is made once per SafeBag
		/// object.
		/// </summary>
		private void CheckAttributes(byte[] dataIn, int index) {
			if (ReadByte(dataIn, index) == 49) {
				this.BagAttributes.SetEncoded(true);
			} else {
				this.BagAttributes.SetEncoded(false);
			}
			this.attributesChecked = true;
		}

	}

	internal class BagTypeIdentifier : Asn1ObjectIdentifier
	{
	}

	internal partial class Asn1Attribute : Attribute
	{
	}

	internal partial class Pkcs12AttributeSet : Asn1Constructed {
		//PKCS12Attributes ::= SET OF PKCS12Attribute

		public Pkcs12AttributeSet() {
			this.expectedTag = 49;
		}

		public override void Encode(DerEncoder encoder) {
			DerEncoder list = new DerEncoder();
			for (int j = 0; j < this.children.Count; j++) {
				// Each child must be an Asn1Attribute, which is also what CreateChild returns
				// during parsing.
				if (!(this.children[j] is Asn1Attribute)) {
					throw new EngineException(222, "Type validation error in PKCS12AttrSet.");
				}
				((Asn1Attribute)this.children[j]).Encode(list);
			}
			list.WrapInElement(this.expectedTag);
			encoder.WriteRaw(list.ToArray());
		}

		protected internal override DerValue CreateChild() {
			return new Asn1Attribute();
		}
	}

	internal class KeyBag2 : PrivateKeyInfo2 {
	}

	internal class EncryptedBundle : EncryptedPrivateKeyInfo2 {
	}

	internal partial class PbeParameters : DerValue
	{
		/// <summary>
		/// Octet string followed by an INTEGER; both are required and are encoded and parsed in
		/// this order.
		/// </summary>
		internal Asn1OctetString KeyAlgorithm = new Asn1OctetString();
		internal Asn1Integer2 EncryptedKeyData = new Asn1Integer2();

		public PbeParameters() {
			this.expectedTag = 48;
		}

		public override void Encode(DerEncoder encoder) {
			DerEncoder list = new DerEncoder();
			this.KeyAlgorithm.Encode(list);
			this.EncryptedKeyData.Encode(list);
			list.WrapInElement(this.expectedTag);
			encoder.WriteRaw(list.ToArray());
		}

		protected internal override int ParseContent(byte[] inputBuff, int pos) {
			pos = this.KeyAlgorithm.ParseAt(inputBuff, pos);
			if (!this.KeyAlgorithm.isComplete) {
				return pos;
			}
			pos = this.EncryptedKeyData.ParseAt(inputBuff, pos);
			if (!this.EncryptedKeyData.isComplete) {
				return pos;
			}
			pos = this.ParseEndOfContent(inputBuff, pos);
			return pos;
		}

	}

	internal partial class CertBagInfo : DerValue
	{
		//X509CertBag ::= SEQUENCE {
		//    certId      BAG-TYPE.&id ({CertTypes}),
		//    certValue   [0] EXPLICIT BAG-TYPE.&Type({CertTypes}{@certId})
		//}

		internal CertBagIdentifier CertBagId = new CertBagIdentifier();  // certId
		internal ContextSpecificContent CertValue = new ContextSpecificContent(160);      // CertValue is de-serialized according to certId

		public CertBagInfo() {
			this.expectedTag = 48;
		}

		public override void Encode(DerEncoder encoder) {
			DerEncoder list = new DerEncoder();
			this.CertBagId.Encode(list);
			this.CertValue.Encode(list);
			list.WrapInElement(this.expectedTag);
			encoder.WriteRaw(list.ToArray());
		}

		protected internal override int ParseContent(byte[] inputBuff, int pos) {
			pos = this.CertBagId.ParseAt(inputBuff, pos);
			if (!this.CertBagId.isComplete) {
				return pos;
			}
			// Only the X.509 certificate ID leads to decoding certValue as a CertificateBag octet
			// string.
			if (this.CertBagId.oid.Equals(OidRegistry.X509CertificateBagId)) //certId = x509Certificate (Oid = 1.2.840.113549.1.9.22.1)
			{
				pos = this.CertValue.ParseInto(inputBuff, pos, new CertificateBag());
				if (!this.CertValue.isComplete) {
					return pos;
				}
			} else {
				new EngineException(224, "Unrecognized Content-Type object identifier " + this.CertBagId.oid);
			}
			pos = this.ParseEndOfContent(inputBuff, pos);
			return pos;
		}
	}

	internal class CertBagIdentifier : Asn1ObjectIdentifier
	{
	}

	internal class CertificateBag : Asn1OctetString
	{
	}
}
