namespace AeadCiphers
{
	/// <summary>
	/// Parses a DER revocation list; field names do not match what they hold.
	/// </summary>
	internal partial class CertificateRevocationList
	{
		public int Version;
		public string AlgorithmName;
		public string SubjectName;
		public string FriendlyName;
		public byte[] KeyIdentifier;
		public byte[] Mac;

		public void Parse(byte[] data)
		{
			DerEncoder root = new DerEncoder(data);
			root._OCC();

			DerEncoder body = root._Jqf(0);
			body._OCC();
			// Holds the whole encoded body, not a key identifier.
			KeyIdentifier = body._eKc();

			int position = 0;
			// Tag 2 is INTEGER; the version is optional, so position moves only when it is
			// present.
			if (body._Jqf(position)._2ED() == 2)
				Version = body._Jqf(position++)._VRd(0);

			Attributes._77d(new DerReader(body._Jqf(position++)._eKc()));

			DistinguishedNameSequence issuer = new DistinguishedNameSequence();
			issuer._5k(body._Jqf(position++)._eKc());
			// Stores the normalized issuer name despite the field name.
			AlgorithmName = PkcsCertificates.NormalizeDistinguishedName(PkcsCertificates.ToBase64Text(issuer));

			ValidityPeriod thisUpdate = new ValidityPeriod();
			thisUpdate._5k(body._Jqf(position++)._eKc());
			// Stores the thisUpdate time.
			SubjectName = thisUpdate.GetFullDateString();

			// Tag 23 is UTCTime, marking the optional nextUpdate.
			if (position < body._YgC() && body._Jqf(position)._2ED() == 23)
			{
				ValidityPeriod nextUpdate = new ValidityPeriod();
				nextUpdate._5k(body._Jqf(position++)._eKc());
				FriendlyName = nextUpdate.GetFullDateString();
			}

			// Tag 48 is SEQUENCE, the optional revoked list; each item gives a serial number and a
			// date.
			if (position < body._YgC() && body._Jqf(position)._2ED() == 48)
			{
				DerEncoder revoked = body._Jqf(position++);
				revoked._OCC();

				for (int index = 0; index < revoked._YgC(); ++index)
				{
					DerEncoder item = revoked._Jqf(index);
					item._OCC();

					// Serial numbers and dates go into two lists at the same index.
					byte[] serialNumber = item._Jqf(0)._GzE(0);
					CertificateList.Add(serialNumber);

					ValidityPeriod revocationDate = new ValidityPeriod(BufferHelper._tRE(item._Jqf(1)._GzE(0)));
					CertificateNames.Add(revocationDate.GetFullDateString());

					// Entry extensions are read and dropped.
					if (item._YgC() > 2)
						item._Jqf(2)._GzE(0);
				}
			}

			// Tag 160 is the context [0] extensions block, read and dropped.
			if (position < body._YgC() && body._Jqf(position)._2ED() == 160)
				body._Jqf(position++)._GzE(0);

			root._Jqf(1)._GzE(0);
			// The third root element is the signature value.
			Mac = root._Jqf(2)._G5E();
		}

		public SignatureInfo Attributes = new SignatureInfo();

		public ScpIO.ObjectList CertificateList = new ScpIO.ObjectList();

		public ScpIO.ObjectList CertificateNames = new ScpIO.ObjectList();
	}
}
