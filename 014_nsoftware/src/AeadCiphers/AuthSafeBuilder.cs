//This module contains classes for ASN.1 Sequence Of Objects encapsulation

using System;

namespace AeadCiphers {
	/// <summary>
	/// SEQUENCE whose elements are ContentInfo objects, built by CreateChild when parsing and
	/// checked by type when encoding.
	/// </summary>
	internal class AuthSafeBuilder : Asn1Constructed {
		//ContentInfos ::= SEQUENCE SIZE (1..MAX) OF ContentInfo
		public AuthSafeBuilder() {
			this.expectedTag = 48;
		}

		public override void Encode(DerEncoder encoder) {
			DerEncoder list = new DerEncoder();
			for (int j = 0; j < this.children.Count; j++) {
				// A child of any other type stops encoding with error 222, and nothing is written
				// to the caller's encoder.
				if (!(this.children[j] is ContentInfo)) {
					throw new EngineException(222, "Type validation error in ContentInfos.");
				}
				((ContentInfo)this.children[j]).Encode(list);
			}
			list.WrapInElement(this.expectedTag);
			encoder.WriteRaw(list.ToArray());
		}

		protected internal override DerValue CreateChild() {
			return new ContentInfo();
		}
	}

	internal partial class Asn1Sequence : Asn1Constructed {
		//SafeContents ::= SEQUENCE SIZE (1..MAX) OF SafeBag
		public Asn1Sequence() {
			// A SEQUENCE (tag 48) of SafeBag elements; SafeBag then picks how to decode each bag's
			// value from its type OID.
			this.expectedTag = 48;
		}

		public override void Encode(DerEncoder encoder) {
			DerEncoder list = new DerEncoder();
			for (int j = 0; j < this.children.Count; j++) {
				// Children added by hand must be SafeBag instances, or Encode throws error 222.
				if (!(this.children[j] is SafeBag)) {
					throw new EngineException(222, "Type validation error in SafeContents.");
				}
				((SafeBag)this.children[j]).Encode(list);
			}
			list.WrapInElement(this.expectedTag);
			encoder.WriteRaw(list.ToArray());
		}

		protected internal override DerValue CreateChild() {
			return new SafeBag();
		}
	}
}
