/*
 * Reads PKCS#7 certificate bundles from a file name or raw bytes. It strips either PEM armor
 * style, decodes the SignedData, and appends its certificates to the inherited list ordered as a
 * chain. The subject lookup is overridden to work without a bundle or private key. Static helpers
 * build a SignedData that carries only certificates and append DER certificates to it.
 * GetRootCertificate finds the top of the loaded chain.
 */
using System;
namespace AeadCiphers
{
	/* SSHPkcs7CertStore */
    internal class Pkcs7Store : CertificateProvider, ISshEngine, IDisposable
	{
        /* Constructors and Finalizers */
		protected internal Pkcs7Store() : base()
		{
		}
        /* Public Methods */
		/* Load */
        public override void SendPacket(int type, byte[] data, string password)
		{
            byte[] beginMarker, endMarker;

			// Type 11 means the bytes hold a file name, which is replaced by the file's contents;
			// a missing or unreadable file throws ErrorOpenFile or ErrorReadFile.
			if (type == 11)
			{
				string fileName = BufferHelper.BytesToString(data);
                ScpIO.LocalFileInfo fileInfo = new ScpIO.LocalFileInfo(fileName);
				if (!ThreadWaiter.FileExists(fileName))
				{
                    throw new EngineException(ErrorOpenFile, "Could not open file (" + fileInfo.GetName() + ").");
				}

				try
				{
					data = PkcsCertificates.ReadFile(fileName);
				}
				catch (Exception)
				{
                    throw new EngineException(ErrorReadFile, "Could not read file (" + fileInfo.GetName() + ").");
				}
			}

			/* PEM */
			beginMarker = BufferHelper.StringToBytes("-----BEGIN PKCS7-----");
			endMarker = BufferHelper.StringToBytes("-----END PKCS7-----");


			// The BEGIN PKCS7 marker must start at byte 0 for this branch.
			if (ByteQueue2.RegionEquals(beginMarker, 0, data, 0, beginMarker.Length))
			{
				int start = beginMarker.Length;
				// Skips CR and LF bytes after the marker, so the first base64 character becomes
				// the start.
				while (start < data.Length && (data[start] == 13 || data[start] == 10))
				{
					start++;
				}

				// The END marker is searched over the whole buffer; without it, code 0 is thrown.
				int end = ByteQueue2.IndexOf(data, endMarker);
				if (end < 0)
				{
					throw new EngineException(0, "Cannot find '-----END PKCS7-----' in the P7B file.");
				}

				// Steps back from the first byte of the END marker over trailing CR and LF. For
				// "-----BEGIN PKCS7-----\r\nAAAA\r\n-----END PKCS7-----", start and end bracket
				// exactly the four A characters.
				end--;
				while (end >= 0 && (data[end] == 13 || data[end] == 10))
				{
					end--;
				}

				data = BufferHelper.DecodeBase64(BufferHelper.SubArray(data, start, end - start + 1));
			}
			else if (BufferHelper.IsBase64(data))
			{
				/* if the data is base-64 encoded then we might have the data encoded with PKCS#7 Signed Data PEM */
				string text = BufferHelper.BytesToString(data);
				// Only text that passes the base64 check is searched for the SIGNED DATA markers;
				// when the markers are absent or out of order the data is left as it was.
				int begin = text.IndexOf("-----BEGIN PKCS #7 SIGNED DATA-----", StringComparison.Ordinal);
				if (begin >= 0)
				{
					int finish = text.IndexOf("-----END PKCS #7 SIGNED DATA-----", begin, StringComparison.Ordinal);
					if (finish > begin)
					{
						begin += "-----BEGIN PKCS #7 SIGNED DATA-----".Length;
						text = BufferHelper.Slice(text, begin, finish);
						/* remove carriage returns, line feeds and tabs */
						text = text.Replace("\r", "").Replace("\n", "").Replace("\t", "").Replace(" ", "");
						try
						{
							// If decoding fails, the original bytes go on to ParseBlob unchanged.
							data = BufferHelper.FromBase64(text);
						}
						catch (Exception)
						{
							/* do nothing, it is not base64 data */
						}
					}
				}
			}

			this.ParseBlob(data);
		}

		/// <summary>
		/// Decodes the blob as ContentInfo and throws 271 unless its content is SignedData; each
		/// embedded certificate becomes an entry before the whole list is sorted.
		/// </summary>
		private void ParseBlob(byte[] blob)
		{
            ContentInfo contentInfo = new ContentInfo();
            contentInfo.Decode(blob);
			if (!(contentInfo.Content.Value is SignedData))
			{
                throw new EngineException(271, "Blob is not a correct PKCS7 structure.");
			}

            SignedData signedData = (SignedData)contentInfo.Content.Value;
			for (int i = 0; i < signedData.Certificates.GetCount(); i++)
			{
                CertificateEntry entry = new CertificateEntry();
				entry.Certificate = (CertificateParser)signedData.Certificates.GetAt(i);
				entry.SubjectName = CertificateProvider.GetSubjectName(entry.Certificate);
				Certificates.Add(entry);
			}

			this.SortChain(Certificates);
		}

        /// <summary>
        /// This orders the list from the top issuer down to the last issued certificate, starting
        /// from whatever entry comes first. Entries that are not linked into that one chain are kept
        /// after it, in their original order. Lists with 0 or 1 entries are left unchanged.
        /// </summary>
        private void SortChain(ScpIO.ObjectList list)
		{
			if (list.Count <= 1)
			{
				return;
			}

            ScpIO.ObjectList sorted = new ScpIO.ObjectList();
            CertificateEntry current = (CertificateEntry)list[0];
			// Removing the start entry from the list ensures the candidate pool only holds
			// unplaced certificates.
			list.RemoveAt(0);
            sorted.Add(current);

			while (true)
			{
                // Each issuer found is moved to the front, so the topmost issuer ends at index 0.
                // For [B issued by A, C issued by B, A], the result so far is [A, B].
                CertificateEntry issuer = FindLinked(current, list, true);
				if (issuer == null)
				{
					break;
				}
				current = issuer;
                sorted.InsertAt(current, 0);
			}

            // The downward walk starts from the last certificate placed so far and appends
            // certificates whose issuer is the current subject.
            current = (CertificateEntry)sorted[sorted.Count - 1];
			while (true)
			{
                // The last element of sorted is still the starting entry, because the upward walk
                // only inserts at index 0. In the example, C, issued by B, is appended to give [A,
                // B, C].
                CertificateEntry issued = FindLinked(current, list, false);
				if (issued == null)
				{
					break;
				}
				current = issued;
				sorted.Add(current);
			}

			// Entries left unlinked keep their original order after the chain.
			for (int i = 0; i < list.Count; i++)
			{
				sorted.Add(list[i]);
			}

			list.Clear();
			for (int i = 0; i < sorted.Count; i++)
			{
				list.Add(sorted[i]);
			}
		}

        /// <summary>
        /// Returns the first candidate in list order that is the entry's issuer or one it issued,
        /// and removes it from the candidates, so no entry is placed twice.
        /// </summary>
        private CertificateEntry FindLinked(CertificateEntry entry, ScpIO.ObjectList candidates, bool findIssuer)
		{
			string subject = CertificateProvider.GetSubjectName(entry.Certificate);
			string issuer = GetIssuerName(entry.Certificate);
			if (findIssuer)
			{
				for (int i = 0; i < candidates.Count; i++)
				{
                    CertificateEntry candidate = (CertificateEntry)candidates[i];
                    string candidateSubject = CertificateProvider.GetSubjectName(candidate.Certificate);
					if (issuer.Equals(candidateSubject))
					{
						candidates.RemoveAt(i);
						return candidate;
					}
				}
			}
			else
			{
				for (int i = 0; i < candidates.Count; i++)
				{
                    CertificateEntry candidate = (CertificateEntry)candidates[i];
					string candidateIssuer = GetIssuerName(candidate.Certificate);
					if (subject.Equals(candidateIssuer))
					{
						candidates.RemoveAt(i);
						return candidate;
					}
				}
			}

			return null;
		}

        /// <summary>
        /// Unlike the base lookup, this ignores key-only entries and any imported public key and
        /// does not reselect a bundle alias. No match stops the scan early, so later matches
        /// override earlier ones.
        /// </summary>
        public override CertificateInfo OpenChannelWithData(string subject, byte[] certificate)
		{
            CertificateEntry found = null;
			for (int i = 0; i < Certificates.Count; i++)
			{
                CertificateEntry entry = (CertificateEntry)Certificates[i];
				string entrySubject = CertificateProvider.GetSubjectName(entry.Certificate);
				// "*" selects each entry in turn, so the last one wins; an exact or normalized
				// match always overrides, and a substring match only fills an empty slot.
				if (subject.Equals("*"))
				{
					found = entry;
				}
				else if (BufferHelper.SameText(entrySubject, subject) || BufferHelper.SameText(PkcsCertificates.NormalizeDistinguishedName(entrySubject), PkcsCertificates.NormalizeDistinguishedName(subject)))
				{
					found = entry;
				}
				else if (found == null)
				{
					if (entrySubject.ToLower(System.Globalization.CultureInfo.InvariantCulture).IndexOf(subject.ToLower(System.Globalization.CultureInfo.InvariantCulture), StringComparison.Ordinal) > - 1 || PkcsCertificates.NormalizeDistinguishedName(entrySubject).ToLower(System.Globalization.CultureInfo.InvariantCulture).IndexOf(PkcsCertificates.NormalizeDistinguishedName(subject.ToLower(System.Globalization.CultureInfo.InvariantCulture)), StringComparison.Ordinal) > - 1)
					{
						found = entry;
					}
				}

				// A DER byte match overrides whatever was chosen for this entry.
				if (BufferHelper.BytesEqual(PkcsCertificates.ToDer(certificate), this.GetRawCertificate(entry.Certificate)))
				{
					found = entry;
				}
			}

            CertificateInfo info = new CertificateInfo();
			if (found != null)
			{
                // Alias is set to the matched subject only; no key is loaded here.
                Alias = GetSubjectName(found.Certificate);
				byte[] encoded = this.GetRawCertificate(found.Certificate);
				info.SetEncoded(encoded);
                info.SetEffectiveDate(GetNotBeforeText(found.Certificate));
				info.SetExpirationDate(GetNotAfterText(found.Certificate));
				info.SetExtensions(GetExtensions(found.Certificate));
				info.SetIssuer(GetIssuerName(found.Certificate));
				info.SetIssuerX500(GetIssuerX500(found.Certificate));
				info.SetSubject(found.SubjectName);
				info.SetKeyAlgorithm(GetKeyAlgorithm(found.Certificate));
				info.SetKeySize(GetKeySize(found.Certificate));
				info.SetSerialNumber(GetSerialNumber(found.Certificate));
				info.SetSignatureAlgorithm(GetSignatureAlgorithm(found.Certificate));
                info.SetAlias(Alias);
                info.SetSubjectX500(GetSubjectX500(found.Certificate));
				info.SetMd5Thumbprint(PkcsCertificates.HashHex("MD5", encoded)); /* MD5 thumbprint */
				info.SetSha1Thumbprint(PkcsCertificates.HashHex("SHA1", encoded)); /* SHA1 thumbprint */
				info.SetSha256Thumbprint(PkcsCertificates.HashHex("SHA256", encoded)); /* SHA256 thumbprint */
				info.SetVersion(GetVersion(found.Certificate));
				info.SetSource(found.Source);
			}
			else
			{
                throw new EngineException(272, "Cannot find specified certificate.");
			}

			ExportedKey = info.ExportKey();
			return info;
		}

		/// <summary>
		/// Builds an empty PKCS#7 signed-data ContentInfo whose inner data content type and content
		/// are both marked absent.
		/// </summary>
		public static ContentInfo CreateSignedData()
		{
            ContentInfo contentInfo = new ContentInfo()
            {
                Content = new ContentBody()
            };

            SignedData signedData = new SignedData();
			contentInfo.Content.Value = signedData;
			signedData.EncapsulatedContent.ContentType.Oid = "1.2.840.113549.1.7.1";
			signedData.EncapsulatedContent.ContentType.SetPresent(false);
			signedData.EncapsulatedContent.Content.SetPresent(false);
			contentInfo.ContentType.Oid = "1.2.840.113549.1.7.2";
			return contentInfo;
		}

        public static void AddCertificateToBlob(ContentInfo contentInfo, byte[] certificate)
		{
			if (contentInfo.Content == null)
			{
				contentInfo.Content = new ContentBody();
			}

            // A missing SignedData is created with the same inner settings as CreateSignedData, so
            // this also works on a fresh ContentInfo.
            SignedData signedData = (SignedData)contentInfo.Content.Value;
			if (signedData == null)
			{
				signedData = new SignedData();
                contentInfo.Content.Value = signedData;
				signedData.EncapsulatedContent.ContentType.Oid = "1.2.840.113549.1.7.1";
				signedData.EncapsulatedContent.ContentType.SetPresent(false);
				signedData.EncapsulatedContent.Content.SetPresent(false);
			}

			CertificateParser parser = new CertificateParser();
			CertificateWrapper wrapper = new CertificateWrapper();
			// The bytes are decoded as a DER certificate before being appended; the decode happens
			// before the append, so a decode failure adds nothing.
			wrapper.Decode(certificate);
			parser.Structure = wrapper;
			signedData.Certificates.Append(parser);
		}

		/// <summary>
		/// This returns the first certificate whose issuer is not among the others and which issues
		/// at least one of them. It returns null for an empty store, for a single certificate, when none
		/// qualifies, or on any exception.
		/// </summary>
		public byte[] GetRootCertificate()
		{
			if (Certificates.Count == 0)
			{
				return null;
			}

			try
			{
				// Names are computed once per entry so the pairwise checks below do not reparse
				// certificates.
				string[] issuers = new string[Certificates.Count];
				string[] subjects = new string[Certificates.Count];

				for (int i = 0; i < Certificates.Count; i++)
				{
                    issuers[i] = GetIssuerName(((CertificateEntry)Certificates[i]).Certificate);
                    subjects[i] = CertificateProvider.GetSubjectName(((CertificateEntry)Certificates[i]).Certificate);
				}

				for (int candidate = 0; candidate < Certificates.Count; candidate++)
				{
					bool issuerPresent = false;
					bool issuesOthers = false;
					for (int other = 0; other < Certificates.Count; other++)
					{
						// A certificate is not compared with itself, so a self-signed root still
						// counts as having no issuer present.
						if (other != candidate)
						{
							if (!issuerPresent && issuers[candidate].Equals(subjects[other]))
							{
								issuerPresent = true;
							}

							if (!issuesOthers && subjects[candidate].Equals(issuers[other]))
							{
								issuesOthers = true;
							}
						}
					}

					if (!issuerPresent && issuesOthers)
					{
						return GetRawCertificate(((CertificateEntry)Certificates[candidate]).Certificate);
					}
				}
			}
			catch (Exception)
			{
			}

			return null;
		}
	}
}
