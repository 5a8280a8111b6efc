/*
 * Builds and trims certificate chains, compares certificate identities and byte values, decodes an
 * EC key structure read through AsnWriter, reads RSA/DSA keys and certificates from XML, picks a
 * certificate by subject name and parses PEM text. ExtendChain does the issuer walk for both
 * TryExtendChain and TryExtendOrTrimChain, which run it from the last chain member and append only
 * what it finds after that member. TryParsePem is a line-driven state machine built on
 * ReadPemLine, IsBase64Line, SkipWhitespace and ParseHeaders. It sends a block written on a single
 * line through ExtractPemBody, and GetPemBlock wraps it to fetch one body by label. All members
 * are static, share no state and write their results into lists the caller supplies.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using CertificateModel;

namespace FileTransfer
{
	internal partial class CertificateBuilder
	{
		/// <summary>
		/// Collects the certificate and the certificates from GetChainWithSelf into a chain and
		/// encodes it through ChainEncoder. Each candidate that VerifyPfxPassword accepts against
		/// the current member is inserted at the front, so the starting certificate ends up last
		/// and the last certificate found comes first.
		/// </summary>
		public static byte[] EncodeChain(CertificateHandle certificate)
		{
			ChainEncoder encoder = new ChainEncoder();
			List<CertificateHandle> candidates = new List<CertificateHandle>(certificate.GetChainWithSelf());
			AlgorithmList chain = new AlgorithmList();
			chain.Add(certificate);
			CertificateHandle current = certificate;
			// After every match the scan restarts from index 0 (i = -1 below) and the matched
			// entry is removed, so the loop ends after a full pass finds nothing. A byte-identical
			// candidate is skipped but kept. A CryptographicException stops the whole search and
			// keeps what was found so far.
			for (int i = 0; i < candidates.Count; i++)
			{
				CertificateHandle candidate = candidates[i];
				if (!StringHelper.BytesEqual(current.GetEncoded(), candidate.GetEncoded()))
				{
					try
					{
						if (!VerifyPfxPassword(current.GetEncoded(), candidate.GetEncoded()))
						{
							continue;
						}
					}
					catch (System.Security.Cryptography.CryptographicException)
					{
						break;
					}
					chain.InsertAt(candidate, 0);
					candidates.RemoveAt(i);
					current = candidate;
					i = -1;
				}
			}
			// Each member is re-decoded from its encoding into a CertificateRequest, so the
			// encoder receives the members in chain order.
			for (int j = 0; j < chain.Count; j++)
			{
				CertificateHandle item = (CertificateHandle)chain[j];
				CertificateRequest element = new CertificateRequest();
				element.Decode(item.GetEncoded());
				encoder.Certificates.Add(element);
			}
			return encoder.GetEncoding();
		}

		/// <summary>
		/// Appends start to chain, then keeps appending the candidate whose subject equals the
		/// current member's issuer and which VerifyPfxPassword accepts. It stops at a self-issued
		/// member or when no candidate matches. The search runs on a copy, so the caller's
		/// candidates list is left unchanged.
		/// </summary>
		public static void ExtendChain(CertificateHandle start, List<CertificateHandle> candidates, AlgorithmList chain)
		{
			chain.Add(start);
			if (candidates == null || candidates.Count == 0)
			{
				return;
			}
			List<CertificateHandle> list = new List<CertificateHandle>();
			list.AddRange(candidates);
			CertificateHandle current = start;
			int i;
			while (true)
			{
				if (current.IsSelfIssued())
				{
					break;
				}
				for (i = 0; i < list.Count; i++)
				{
					CertificateHandle candidate = list[i];
					try
					{
						if (EqualsDistinguishedName(candidate.GetSubject(), current.GetIssuer()) && VerifyPfxPassword(current.GetEncoded(), candidate.GetEncoded()))
						{
							current = candidate;
							chain.Add(candidate);
							break;
						}
					}
					catch (System.Security.Cryptography.CryptographicException)
					{
						// Leaves i on the candidate whose check threw, so the removal below drops
						// that candidate and the search repeats for the same current member.
						break;
					}
				}
				// A full pass without a match means the chain cannot grow any further.
				if (i >= list.Count)
				{
					break;
				}
				// Removing the matched or failed candidate shrinks the list every round. This
				// guarantees the outer loop ends and that no certificate is added twice.
				list.RemoveAt(i);
			}
		}

		/// <summary>
		/// Requires a non-empty chain. Returns true only when ExtendChain found at least one
		/// certificate beyond the current last member; those certificates are appended in issuer
		/// order.
		/// </summary>
		public static bool TryExtendChain(List<CertificateHandle> chain, List<CertificateHandle> candidates)
		{
			CertificateHandle last = chain[chain.Count - 1];
			if (candidates == null || candidates.Count == 0 || last.IsSelfIssued())
			{
				return false;
			}
			AlgorithmList extension = new AlgorithmList();
			ExtendChain(last, candidates, extension);
			if (extension.Count > 1)
			{
				// Index 0 of extension holds the existing last member, which ExtendChain adds
				// first, so copying starts at 1.
				for (int i = 1; i < extension.Count; i++)
				{
					chain.Add((CertificateHandle)extension[i]);
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// First tries to extend the chain. If that fails, it walks the chain from the end and cuts
		/// it back to the last member that matches a candidate by issuer, subject and the GetSerialNumber
		/// value. It returns true only if the chain was extended or a match was found. Throws when
		/// candidates is null, unlike TryExtendChain.
		/// </summary>
		public static bool TryExtendOrTrimChain(List<CertificateHandle> chain, List<CertificateHandle> candidates)
		{
			if (candidates.Count == 0)
			{
				return false;
			}
			CertificateHandle last = chain[chain.Count - 1];
			AlgorithmList extension = new AlgorithmList();
			ExtendChain(last, candidates, extension);
			if (extension.Count > 1)
			{
				for (int i = 1; i < extension.Count; i++)
				{
					chain.Add((CertificateHandle)extension[i]);
				}
				return true;
			}
			// The walk starts at the end, so the highest-index match wins. If the last member
			// itself matches, the method returns true without removing anything.
			for (int index = chain.Count - 1; index >= 0; index--)
			{
				CertificateHandle member = chain[index];
				for (int j = 0; j < candidates.Count; j++)
				{
					CertificateHandle candidate = candidates[j];
					if (EqualsDistinguishedName(member.GetSubject(), candidate.GetSubject()) && EqualsDistinguishedName(member.GetIssuer(), candidate.GetIssuer()) && member.GetSerialNumber().Equals(candidate.GetSerialNumber()))
					{
						// Removes entries from the end down to index + 1. For a chain of 4 with a
						// match at index 1, entries 3 and 2 are removed.
						for (int removeIndex = chain.Count - 1; removeIndex > index; removeIndex--)
						{
							chain.RemoveAt(removeIndex);
						}
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Uses the same identity test as the trimming match: serial number, subject and issuer
		/// must all be equal. The encodings themselves are not compared.
		/// </summary>
		public static bool IsSameNode(CertificateHandle first, CertificateHandle second)
		{
			return first.GetSerialNumber().Equals(second.GetSerialNumber()) && EqualsDistinguishedName(first.GetSubject(), second.GetSubject()) && EqualsDistinguishedName(first.GetIssuer(), second.GetIssuer());
		}

		/// <summary>
		/// Left-pads an odd-length string with one '0' so it splits into whole bytes; "abc" becomes
		/// "0abc". Identical strings return true at once, and otherwise the FromHex results are
		/// compared by BytesEqual.
		/// </summary>
		public static bool HexStringsEqual(string first, string second)
		{
			if (first.Length % 2 != 0)
			{
				first = "0" + first;
			}
			if (second.Length % 2 != 0)
			{
				second = "0" + second;
			}
			if (first.Equals(second))
			{
				return true;
			}
			return BytesEqual(StringHelper.FromHex(first), StringHelper.FromHex(second));
		}

		/// <summary>
		/// Two nulls are equal and a single null is not. Otherwise the arrays are compared as
		/// BigNumber values built with sign 1, not element by element.
		/// </summary>
		public static bool BytesEqual(byte[] first, byte[] second)
		{
			if (first == null && second == null)
			{
				return true;
			}
			if (first == null || second == null)
			{
				return false;
			}
			BigNumber firstNumber = new BigNumber(1, first);
			BigNumber secondNumber = new BigNumber(1, second);
			return firstNumber.Equals(secondNumber);
		}

		/// <summary>
		/// Reads the structure in a fixed order: a leading integer and the field's object
		/// identifier are read and discarded. Then come the field value, the two curve values g and
		/// n, an optional bit string, the point, one more value kept as seed, and an optional
		/// cofactor that defaults to 1. Reordering any read misaligns every later one.
		/// </summary>
		public static AuthKeyMaterial DecodeEcPublicKey(byte[] encoded)
		{
			AsnWriter reader = new AsnWriter(encoded);
			reader.ReadInteger();
			AsnWriter fieldReader = new AsnWriter(reader.ReadValue());
			fieldReader.ReadObjectIdentifier();
			FieldElement curve = new FieldElement(new BigNumber(1, fieldReader.ReadValue()));
			AsnWriter curveReader = new AsnWriter(reader.ReadValue());
			BigNumber g = new BigNumber(1, curveReader.ReadValue());
			BigNumber n = new BigNumber(1, curveReader.ReadValue());
			byte[] curveSeed = null;
			// The curve sequence may end after n, in which case curveSeed stays null.
			if (!curveReader.IsAtEnd())
			{
				curveSeed = curveReader.ReadBitString();
			}
			EcCurveParams parameters = new EcCurveParams(curve, g, n, curveSeed);
			byte[] point = reader.ReadValue();
			// Only a point with a leading 4 is accepted, with x and y of equal length after it.
			// For a 65-byte point, size is 32, x is bytes 1..32 and y is bytes 33..64.
			int size = (point.Length - 1) / 2;
			byte[] x = new byte[size];
			byte[] y = new byte[size];
			if (point[0] == 4)
			{
				Array.Copy(point, 1, x, 0, size);
				Array.Copy(point, 1 + size, y, 0, size);
			}
			else
			{
				throw new SshException("Unsupported ECPoint format.");
			}
			EcPoint q = new EcPoint(new BigNumber(1, x), new BigNumber(1, y));
			BigNumber seed = new BigNumber(1, reader.ReadValue());
			int cofactor = 1;
			if (!reader.IsAtEnd())
			{
				cofactor = reader.ReadInteger();
			}
			return new AuthKeyMaterial(parameters, q, seed, cofactor);
		}

		/// <summary>
		/// Parses the text only if it contains one of the three element names (ordinal,
		/// case-sensitive). It throws SshException 271 when none is present or when the walk yields
		/// nothing. Results are appended to the caller's lists, and the final check also counts
		/// entries those lists already held.
		/// </summary>
		public static void ParseXmlKey(string xml, AlgorithmList certificates, AlgorithmList keys)
		{
			if (xml.IndexOf("DSAKeyValue", StringComparison.Ordinal) >= 0 || xml.IndexOf("RSAKeyValue", StringComparison.Ordinal) >= 0 || xml.IndexOf("X509Data", StringComparison.Ordinal) >= 0)
			{
				XmlKeyParser parser = new XmlKeyParser(null, new object());
				parser.SetIgnoreWhitespace(true);
				parser.Parse(xml);
				AlgorithmList pending = new AlgorithmList();
				if (parser.Root != null)
				{
					pending.Add(parser.Root);
				}
				// Depth-first walk that uses pending as a stack. The last entry is popped first,
				// so children pushed in order are visited last to first. Children of X509Data,
				// RSAKeyValue and DSAKeyValue are not descended into.
				while (pending.Count > 0)
				{
					XmlKeyNode node = (XmlKeyNode)pending[pending.Count - 1];
					pending.RemoveAt(pending.Count - 1);
					if (node.IsNamed("X509Data"))
					{
						// Only the child that FindChild returns is used; its text is
						// base64-decoded into a CertificateHolder.
						XmlKeyNode certificateNode = node.FindChild("X509Certificate");
						if (certificateNode != null)
						{
							certificates.Add(new CertificateHolder(StringHelper.FromBase64(certificateNode.GetText())));
						}
					}
					else
					{
						if (node.IsNamed("RSAKeyValue"))
						{
							KeyHandle rsaKey = new KeyHandle();
							rsaKey.KeyType = 1;
							// Unrecognised children are ignored, and a missing child leaves its
							// parameter unset. Each value found is base64-decoded.
							for (int i = 0; i < node.GetChildCount(); i++)
							{
								XmlKeyNode child = node.GetChild(i);
								if (child.IsNamed("Modulus"))
								{
									rsaKey.RsaParameters.Modulus = StringHelper.FromBase64(child.GetText());
								}
								else if (child.IsNamed("Exponent"))
								{
									rsaKey.RsaParameters.Exponent = StringHelper.FromBase64(child.GetText());
								}
								else if (child.IsNamed("D"))
								{
									rsaKey.RsaParameters.D = StringHelper.FromBase64(child.GetText());
								}
								else if (child.IsNamed("P"))
								{
									rsaKey.RsaParameters.P = StringHelper.FromBase64(child.GetText());
								}
								else if (child.IsNamed("Q"))
								{
									rsaKey.RsaParameters.Q = StringHelper.FromBase64(child.GetText());
								}
								else if (child.IsNamed("InverseQ"))
								{
									rsaKey.RsaParameters.InverseQ = StringHelper.FromBase64(child.GetText());
								}
							}
							keys.Add(rsaKey);
						}
						else if (node.IsNamed("DSAKeyValue"))
						{
							KeyHandle dsaKey = new KeyHandle();
							dsaKey.KeyType = 2;
							for (int j = 0; j < node.GetChildCount(); j++)
							{
								XmlKeyNode child = node.GetChild(j);
								if (child.IsNamed("P"))
								{
									dsaKey.DsaParameters.P = StringHelper.FromBase64(child.GetText());
								}
								else if (child.IsNamed("Q"))
								{
									dsaKey.DsaParameters.Q = StringHelper.FromBase64(child.GetText());
								}
								else if (child.IsNamed("G"))
								{
									dsaKey.DsaParameters.G = StringHelper.FromBase64(child.GetText());
								}
								else if (child.IsNamed("Y"))
								{
									dsaKey.DsaParameters.Y = StringHelper.FromBase64(child.GetText());
								}
								else if (child.IsNamed("X"))
								{
									dsaKey.DsaParameters.X = StringHelper.FromBase64(child.GetText());
								}
							}
							keys.Add(dsaKey);
						}
						else
						{
							for (int k = 0; k < node.GetChildCount(); k++)
							{
								pending.Add(node.GetChild(k));
							}
						}
					}
				}
				if (certificates.Count > 0 || keys.Count > 0)
				{
					return;
				}
				throw new SshException(271, "Cannot open certificate store: XML encoding method is unknown.");
			}
			throw new SshException(271, "Cannot open certificate store: XML encoding method is unknown.");
		}

		/// <summary>
		/// Returns the first non-null item whose subject contains pattern as a distinguished name,
		/// either raw or after NormalizeDistinguishedName. A null, empty or "*" pattern returns the
		/// first non-null item. Without such a hit, the first item whose subject contains pattern
		/// as a case-insensitive substring is returned, or -1 if none does. Non-null items must be
		/// CertificateBagItem.
		/// </summary>
		public static int FindIndexByName(AlgorithmList items, string pattern)
		{
			if (items.Count == 0)
			{
				return -1;
			}
			int result = -1;
			for (int i = 0; i < items.Count; i++)
			{
				if (items[i] == null)
				{
					continue;
				}
				string subject = EncodeBlockText(((CertificateBagItem)items[i]).Structure.TbsCertificate.Subject.RdnSequence);
				if (pattern == null || pattern.Length == 0 || pattern.Equals("*"))
				{
					return i;
				}
				if (ContainsDistinguishedName(subject, pattern) || ContainsDistinguishedName(NormalizeDistinguishedName(subject), NormalizeDistinguishedName(pattern)))
				{
					return i;
				}
				// Only the first loose match is kept. Scanning continues because a later item may
				// still give a distinguished-name hit.
				if (result < 0 && (subject.ToLower(CultureInfo.InvariantCulture).Contains(pattern.ToLower(CultureInfo.InvariantCulture)) || NormalizeDistinguishedName(subject).ToLower(CultureInfo.InvariantCulture).Contains(NormalizeDistinguishedName(pattern.ToLower(CultureInfo.InvariantCulture)))))
				{
					result = i;
				}
			}
			return result;
		}

		/// <summary>
		/// Puts the text from start up to the next CR or LF into line[0] and returns where the next
		/// line begins. CRLF counts as one break, and so does a lone CR or LF. For "AB\r\nCD" read
		/// from 0, line[0] is "AB" and 4 is returned. At the end of the text, text.Length is
		/// returned.
		/// </summary>
		private static int ReadPemLine(string text, int start, string[] line)
		{
			line[0] = "";
			int end;
			for (end = start; end < text.Length; end++)
			{
				if (text[end] == '\r' || text[end] == '\n')
				{
					break;
				}
			}
			line[0] = StringHelper.SubstringRange(text, start, end);
			if (end + 1 < text.Length && text[end] == '\r' && text[end + 1] == '\n')
			{
				return end + 2;
			}
			if (end < text.Length)
			{
				return end + 1;
			}
			return end;
		}

		/// <summary>
		/// True when every character is a base64 letter, digit, '+' or '/'. '=' is allowed only as
		/// the last character or as a final "==", so "ab==" is true and "a=b" is false. An empty
		/// line is also true, which lets blank lines pass inside a body.
		/// </summary>
		private static bool IsBase64Line(string line)
		{
			for (int i = 0; i < line.Length; i++)
			{
				char c = line[i];
				if (c != '/' && c != '+' && (c < '0' || c > '9') && (c < 'a' || c > 'z') && (c < 'A' || c > 'Z'))
				{
					if (c == '=' && i + 1 == line.Length)
					{
						return true;
					}
					if (c == '=' && i + 2 == line.Length && line[i + 1] == '=')
					{
						return true;
					}
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Skips spaces, tabs, CR and LF, and returns the first other index or text.Length.
		/// </summary>
		private static int SkipWhitespace(string text, int position)
		{
			while (position < text.Length)
			{
				if (text[position] != ' ' && text[position] != '\t' && text[position] != '\r' && text[position] != '\n')
				{
					break;
				}
				position++;
			}
			return position;
		}

		/// <summary>
		/// Parses "Key: value" lines joined by CRLF into a Hashtable, or returns null when none are
		/// found (including for null or empty text). Keys are taken untrimmed up to the colon, and
		/// leading spaces are dropped from values. A backslash directly before CRLF continues the
		/// value on the next line. For example, "A: 1", backslash, CRLF, "2", CRLF, "B: 3" gives A
		/// = "12" and B = "3".
		/// </summary>
		private static Hashtable ParseHeaders(string text)
		{
			Hashtable headers = new Hashtable();
			if (text != null && text.Length > 0)
			{
				int position = 0;
				while (position < text.Length && text.IndexOf(':', position) > 0)
				{
					string key = "";
					string value = "";
					for (; text[position] != ':'; position++)
					{
						key += text[position];
					}
					position++;
					while (position < text.Length && text[position] == ' ')
					{
						position++;
					}
					while (position < text.Length && text[position] != '\r')
					{
						if (text[position] == '\\' && position + 2 < text.Length && text[position + 1] == '\r' && text[position + 2] == '\n')
						{
							position += 3;
						}
						else
						{
							value += text[position];
							position++;
						}
					}
					// Skips the CRLF after the value. On the last line this moves past the end of
					// the text, which ends the loop.
					position += 2;
					CollectionHelper.Put(headers, key, value);
				}
			}
			if (headers.Count <= 0)
			{
				return null;
			}
			return headers;
		}

		/// <summary>
		/// Re-lays out a block written on one line so that TryParsePem can read it line by line.
		/// The text must begin with "----". The begin marker runs to the next "----", plus one more
		/// dash if present; the body runs to the following "----", and the footer runs to the end.
		/// The label, with dashes, tabs and BEGIN/END removed, must match in both markers, or "" is
		/// returned. "-----BEGIN X----- QUJD -----END X-----" becomes "-----BEGIN X-----", " QUJD "
		/// and "-----END X-----" joined by CRLF.
		/// </summary>
		public static string ExtractPemBody(string text)
		{
			StringAccumulator builder = new StringAccumulator();
			text = text.Trim();
			if (!text.StartsWith("----", StringComparison.Ordinal))
			{
				return "";
			}
			int headerEnd = text.IndexOf("----", 4, StringComparison.Ordinal);
			if (headerEnd < 0)
			{
				return "";
			}
			headerEnd += 4;
			string label = StringHelper.SubstringRange(text, 0, headerEnd).Replace('-', ' ').Replace('\t', ' ').Replace("BEGIN", "")
				.Trim();
			if (headerEnd < text.Length && text[headerEnd] == '-')
			{
				headerEnd++;
			}
			builder.Append(StringHelper.SubstringRange(text, 0, headerEnd)).Append("\r\n");
			int footerStart = text.IndexOf("----", headerEnd, StringComparison.Ordinal);
			if (footerStart < 0)
			{
				return "";
			}
			builder.Append(StringHelper.SubstringRange(text, headerEnd, footerStart)).Append("\r\n");
			string footer = StringHelper.SubstringFrom(text, footerStart);
			if (!footer.EndsWith("----", StringComparison.Ordinal))
			{
				return "";
			}
			if (!label.Equals(footer.Replace('-', ' ').Replace('\t', ' ').Replace("END", "").Trim()))
			{
				return "";
			}
			builder.Append(footer);
			return builder.Build();
		}

		/// <summary>
		/// For each PEM block, appends the label, the header table (null when the block has none)
		/// and the decoded body to the three parallel lists. Text outside blocks is skipped. The
		/// first malformed line stops parsing but keeps the blocks already recorded, and a body
		/// that runs to the end of the text without a footer is not recorded. Returns true if
		/// labels holds any entry, including entries the caller added.
		/// </summary>
		public static bool TryParsePem(string text, AlgorithmList labels, AlgorithmList headerTables, AlgorithmList bodies)
		{
			int position = 0;
			int length = text.Length;
			int state = 0;
			string label = "";
			Hashtable headers = null;
			byte[] body = null;
			string[] line = new string[1] { "" };
			string dashes = "";
			string error = null;
			PlatformKeyContainer accumulator = null;
			// State 5 reads no input, so it must still run when the body's last line reached the
			// end of the text.
			while (position < length || state == 5)
			{
				switch (state)
				{
				case 0:
					label = "";
					dashes = "";
					position = SkipWhitespace(text, position);
					position = ReadPemLine(text, position, line);
					line[0] = line[0].Trim();
					if (line[0].StartsWith("----", StringComparison.Ordinal) && line[0].EndsWith("----", StringComparison.Ordinal))
					{
						// A dashed line that is also the end of the text means the whole block
						// sits on one line. Position is rewound and the state moves to
						// ErrorCodeBase.
						if (position == text.Length)
						{
							position = 0;
							state = ErrorCodeBase;
						}
						else
						{
							state = 1;
						}
					}
					break;
				case 1:
					{
						string begin = line[0];
						for (int i = 0; i < begin.Length && begin[i] == '-'; i++)
						{
							dashes += begin[i];
						}
						// The begin line must start and end with the same run of 4 or 5 dashes.
						// For "-----BEGIN X-----", dashes is "-----" and label is "X".
						if ((dashes.Length == 4 || dashes.Length == 5) && begin.EndsWith(dashes, StringComparison.Ordinal))
						{
							begin = StringHelper.SubstringRange(begin, dashes.Length, begin.Length - dashes.Length).Trim();
							if (begin.StartsWith("BEGIN ", StringComparison.Ordinal))
							{
								label = StringHelper.SubstringFrom(begin, "BEGIN ".Length).Trim();
								state = 2;
								break;
							}
						}
						error = "Invalid begin: " + begin;
						break;
					}
				case 2:
					// Only peeks: the returned position is discarded, so state 3 or 4 reads this
					// line again. A base64 or empty line starts the body, and a line containing a
					// colon starts the headers.
					ReadPemLine(text, position, line);
					line[0] = line[0].Trim();
					accumulator = new PlatformKeyContainer();
					headers = null;
					if (IsBase64Line(line[0]))
					{
						state = 4;
					}
					else if (line[0].Contains(":"))
					{
						state = 3;
					}
					else
					{
						error = "Invalid PEM line: " + line[0];
					}
					break;
				case 3:
					position = ReadPemLine(text, position, line);
					line[0] = line[0].Trim();
					if (line[0].Length > 0)
					{
						// A base64 line ends the headers unless the previous header line ended
						// with a backslash continuation. That base64 line then becomes the first
						// body line.
						if (!accumulator.EndsWith("\\") && IsBase64Line(line[0]))
						{
							headers = ParseHeaders(accumulator.ToText());
							accumulator.SetText(line[0]);
							state = 4;
						}
						else
						{
							if (accumulator.Length() > 0)
							{
								accumulator.Append("\r\n");
							}
							accumulator.Append(line[0]);
						}
					}
					else
					{
						// A blank line also ends the headers.
						headers = ParseHeaders(accumulator.ToText());
						accumulator.Clear();
						state = 4;
					}
					break;
				case 4:
					position = ReadPemLine(text, position, line);
					line[0] = line[0].Trim();
					// The first non-base64 line ends the body and stays in line[0] as the footer
					// for state 5. Blank lines are appended as nothing.
					if (IsBase64Line(line[0]))
					{
						accumulator.Append(line[0]);
					}
					else
					{
						body = StringHelper.FromBase64(accumulator.ToString());
						state = 5;
					}
					break;
				case 5:
					{
						string footer = line[0];
						// The footer must use the same dash run as the begin line and must read
						// exactly "END " plus the label.
						if (footer.StartsWith(dashes, StringComparison.Ordinal) && footer.EndsWith(dashes, StringComparison.Ordinal))
						{
							footer = StringHelper.SubstringRange(footer, dashes.Length, footer.Length - dashes.Length).Trim();
							if (footer.Equals("END " + label))
							{
								labels.Add(label);
								headerTables.Add(headers);
								bodies.Add(body);
								state = 0;
								break;
							}
						}
						error = "Invalid end: " + footer;
						break;
					}
				case 100:
					// After the one-line block is split into CRLF-separated lines, parsing
					// restarts from the top. An invalid block gives "", which ends the loop.
					text = ExtractPemBody(text);
					position = 0;
					length = text.Length;
					state = 0;
					break;
				}
				if (error != null)
				{
					break;
				}
			}
			return labels.Count > 0;
		}

		/// <summary>
		/// Runs a cheap containment check first. It then parses every block and returns the body of
		/// the first block whose label equals label exactly, or null. Blocks parsed before a
		/// malformed one are still searched.
		/// </summary>
		public static byte[] GetPemBlock(string text, string label)
		{
			if (text.Contains("BEGIN " + label) && text.Contains("END " + label))
			{
				AlgorithmList labels = new AlgorithmList();
				AlgorithmList headerTables = new AlgorithmList();
				AlgorithmList bodies = new AlgorithmList();
				if (!TryParsePem(text, labels, headerTables, bodies))
				{
					return null;
				}
				for (int i = 0; i < labels.Count; i++)
				{
					if (label.Equals(labels[i]))
					{
						return (byte[])bodies[i];
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Passes the data and password to LoadCertificateData, with false and null for its
		/// remaining arguments.
		/// </summary>
		public static void StoreCertificate(CertificateFileReader reader, byte[] data, string password)
		{
			LoadCertificateData(reader, data, false, password, null, null, null);
		}
	}
}
