/*
 * Decodes a DER certificate revocation list into its issuer, update times, revoked serial numbers
 * with their dates, and signature. Parse walks the signed body with a moving position and matches
 * optional fields by DER tag, so an absent field is skipped without shifting the fields after it.
 */
namespace AeadCiphers
{
	/// <summary>
	/// Parses a DER revocation list.
	/// </summary>
	internal partial class CertificateRevocationList
	{
		public int Version;
		public string IssuerName;
		public string ThisUpdate;
		public string NextUpdate;
		public byte[] SignedBody;
		public byte[] SignatureValue;

		public void Parse(byte[] data)
		{
			DerEncoder root = new DerEncoder(data);
			root.ParseChildren();

			DerEncoder body = root.GetChild(0);
			body.ParseChildren();
			// Holds the whole encoded body.
			SignedBody = body.GetEncoded();

			// Optional fields are recognized by tag: 2 (INTEGER) for the version, 23 (UTCTime) for
			// the next update, 48 (SEQUENCE) for the revoked list and 160 ([0] constructed) for
			// extensions. In a list without a version, the signature algorithm sits at position 0.
			int position = 0;
			if (body.GetChild(position).GetTag() == 2)
				Version = body.GetChild(position++).GetInteger(0);

			SignatureAlgorithm.Decode(new DerReader(body.GetChild(position++).GetEncoded()));

			DistinguishedNameSequence issuer = new DistinguishedNameSequence();
			issuer.DecodeExact(body.GetChild(position++).GetEncoded());
			// Stores the normalized issuer name.
			IssuerName = PkcsCertificates.NormalizeDistinguishedName(PkcsCertificates.ToBase64Text(issuer));

			ValidityPeriod thisUpdate = new ValidityPeriod();
			thisUpdate.DecodeExact(body.GetChild(position++).GetEncoded());
			ThisUpdate = thisUpdate.GetFullDateString();

			// Only tag 23 is taken as nextUpdate, otherwise NextUpdate stays null.
			if (position < body.GetChildCount() && body.GetChild(position).GetTag() == 23)
			{
				ValidityPeriod nextUpdate = new ValidityPeriod();
				nextUpdate.DecodeExact(body.GetChild(position++).GetEncoded());
				NextUpdate = nextUpdate.GetFullDateString();
			}

			if (position < body.GetChildCount() && body.GetChild(position).GetTag() == 48)
			{
				DerEncoder revoked = body.GetChild(position++);
				revoked.ParseChildren();

				// Serial numbers and dates are added in pairs, so the same index in
				// RevokedSerialNumbers and RevocationDates refers to one revoked certificate.
				for (int index = 0; index < revoked.GetChildCount(); ++index)
				{
					DerEncoder item = revoked.GetChild(index);
					item.ParseChildren();

					byte[] serialNumber = item.GetChild(0).GetContent(0);
					RevokedSerialNumbers.Add(serialNumber);

					ValidityPeriod revocationDate = new ValidityPeriod(BufferHelper.GetString(item.GetChild(1).GetContent(0)));
					RevocationDates.Add(revocationDate.GetFullDateString());

					if (item.GetChildCount() > 2)
						item.GetChild(2).GetContent(0);
				}
			}

			if (position < body.GetChildCount() && body.GetChild(position).GetTag() == 160)
				body.GetChild(position++).GetContent(0);

			root.GetChild(1).GetContent(0);
			// Root child 2 is the signature bit string, and SignatureAlgorithm holds the copy
			// taken from the body.
			SignatureValue = root.GetChild(2).ReadBitString();
		}

		public SignatureInfo SignatureAlgorithm = new SignatureInfo();

		public ScpIO.ObjectList RevokedSerialNumbers = new ScpIO.ObjectList();

		public ScpIO.ObjectList RevocationDates = new ScpIO.ObjectList();
	}
}
