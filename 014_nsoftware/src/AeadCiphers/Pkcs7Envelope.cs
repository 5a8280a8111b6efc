/*
 * Two DER SEQUENCE types that each read two required fields and then an optional trailing one,
 * deciding whether the optional field is present from the tag byte at the current position.
 * Pkcs7Envelope expects a CertVersion, a ContentInfo and an optional PfxAttributes. PfxAttributes
 * expects an OID, an octet string and an optional INTEGER. Encode writes an optional field only
 * when its IsEncoded flag is set, whether by the parse-time check or by a caller, so a round trip
 * keeps the presence of the field.
 */
namespace AeadCiphers {
	internal partial class Pkcs7Envelope : DerValue {
		/// <summary>
		/// Set once the presence test has run, so a later ParseContent call on the same object does
		/// not test again.
		/// </summary>
		private bool optionalChecked;

		internal CertVersion DataContentInfo = new CertVersion();
		internal ContentInfo EnvelopedContentInfo = new ContentInfo();
		internal PfxAttributes OptionalEncryptedContent = new PfxAttributes();  // optional

		public Pkcs7Envelope() {
			this.expectedTag = 48;
		}

		public override void Encode(DerEncoder encoder) {
			DerEncoder list = new DerEncoder();
			this.DataContentInfo.Encode(list);
			this.EnvelopedContentInfo.Encode(list);
			// The optional field is left out entirely unless it has been marked as encoded.
			if (this.OptionalEncryptedContent.IsEncoded()) {
				this.OptionalEncryptedContent.Encode(list);
			}

			list.WrapInElement(this.expectedTag);
			encoder.WriteRaw(list.ToArray());
		}

		protected internal override int ParseContent(byte[] inputBuff, int pos) {
			pos = this.DataContentInfo.ParseAt(inputBuff, pos);
			if (!this.DataContentInfo.isComplete) {
				return pos;
			}
			pos = this.EnvelopedContentInfo.ParseAt(inputBuff, pos);
			if (!this.EnvelopedContentInfo.isComplete) {
				return pos;
			}
			if (!this.optionalChecked) {
				// When the buffer ends right after the required fields, the optional field is
				// marked absent without reading past the end.
				if (pos >= inputBuff.Length) {
					this.OptionalEncryptedContent.SetEncoded(false);
				} else {
					this.CheckOptional(inputBuff, pos);
				}
			}
			if (this.OptionalEncryptedContent.IsEncoded()) {
				pos = this.OptionalEncryptedContent.ParseAt(inputBuff, pos);
			}
			pos = this.ParseEndOfContent(inputBuff, pos);
			return pos;
		}

		private void CheckOptional(byte[] dataIn, int index) {
			// Only a SEQUENCE tag (48) marks the optional structure as present; any other byte
			// leaves its flag as it was.
			if (ReadByte(dataIn, index) == 48) {
				this.OptionalEncryptedContent.SetEncoded(true);
			}
			this.optionalChecked = true;
		}
	}

	internal partial class PfxAttributes : DerValue {
		private bool optionalChecked;

		internal ContentTypeOid ContentTypeId = new ContentTypeOid();
		internal Asn1OctetString EncryptedBody = new Asn1OctetString();
		/// <summary>
		/// Present only when the byte after the octet string is an INTEGER tag (2).
		/// </summary>
		internal Asn1Integer2 TaggedContent = new Asn1Integer2(); // optional

		public PfxAttributes() {
			this.expectedTag = 48;
		}

		public override void Encode(DerEncoder encoder) {
			DerEncoder list = new DerEncoder();
			this.ContentTypeId.Encode(list);
			this.EncryptedBody.Encode(list);
			if (this.TaggedContent.IsEncoded()) {
				this.TaggedContent.Encode(list);
			}

			list.WrapInElement(this.expectedTag);
			encoder.WriteRaw(list.ToArray());
		}

		protected internal override int ParseContent(byte[] inputBuff, int pos) {
			pos = this.ContentTypeId.ParseAt(inputBuff, pos);
			if (!this.ContentTypeId.isComplete) {
				return pos;
			}
			pos = this.EncryptedBody.ParseAt(inputBuff, pos);
			if (!this.EncryptedBody.isComplete) {
				return pos;
			}
			if (!this.optionalChecked) {
				// At the end of the buffer this returns before ParseEndOfContent and before the
				// optional check is recorded.
				if (pos >= inputBuff.Length) {
					return pos;
				} else {
					this.CheckOptional(inputBuff, pos);
				}
			}
			if (this.TaggedContent.IsEncoded()) {
				pos = this.TaggedContent.ParseAt(inputBuff, pos);
			}
			pos = this.ParseEndOfContent(inputBuff, pos);
			return pos;
		}

		private void CheckOptional(byte[] dataIn, int index) {
			// Unlike the envelope's check, this sets the flag to false as well as true, based on
			// the tag byte alone.
			this.TaggedContent.SetEncoded(ReadByte(dataIn, index) == 2);
			this.optionalChecked = true;
		}
	}
}
