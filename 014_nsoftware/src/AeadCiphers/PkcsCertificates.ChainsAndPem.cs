/*
 * Static certificate helpers that map key OIDs to numeric codes, build issuer chains, decode
 * explicit EC domain parameters, read keys and certificates from XML key values, pick a
 * certificate by subject, and parse PEM text. ExtendChain is the shared chain walker:
 * TryExtendChain and TryCompleteChain call it and copy back only the entries after the starting
 * certificate. The PEM reader is a line-driven state machine built on ReadPemLine, IsBase64Line
 * and ParsePemHeaders. It falls back to NormalizePem when a whole block sits on one line, and
 * ExtractPemBlock runs on top of it.
 */
namespace AeadCiphers
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.Security.Cryptography.X509Certificates;
	using System.Security.Cryptography;

	internal partial class PkcsCertificates
	{
		public static int AlgorithmFromOid(string oid)
		{
			int algorithm = 0;
			if (oid.Equals("1.2.840.113549.1.1.1") || oid.Equals("1.2.840.113549.1.1.10"))
			{
				algorithm = 1;
			}
			else if (oid.Equals("1.2.840.10040.4.1"))
			{
				algorithm = 2;
			}
			else if (oid.Equals("1.2.840.10045.2.1"))
			{
				algorithm = 3;
			}
			else if (oid.Equals("1.3.101.112") || oid.Equals("1.3.101.113"))
			{
				algorithm = 4;
			}
			else if (oid.Equals("1.3.101.110") || oid.Equals("1.3.101.111"))
			{
				algorithm = 4;
			}
			else
			{
				algorithm = 0;
			}
			return algorithm;
		}

		/// <summary>
		/// Decodes an encoded certificate list and emits each entry as PEM text followed by CRLF.
		/// Entries are written in reverse of their stored order, so the last decoded certificate
		/// comes first.
		/// </summary>
		public static string ToPemChain(byte[] data)
		{
			System.Text.StringBuilder result = new System.Text.StringBuilder();
			ChainBuilder chain = new ChainBuilder();
			chain.Decode(data);
			ScpIO.ObjectList entries = chain.Certificates;
			for (int i = entries.Count - 1; i >= 0; i--)
			{
				// Each entry is re-parsed from its own encoding, so the PEM is produced by
				// NativeCertificate rather than the wrapper.
				NativeCertificate certificate = new NativeCertificate(((CertificateWrapper)entries[i]).GetEncoding());
				result.Append(BufferHelper.GetString(certificate.ToPem()) + "\r\n");
			}
			return result.ToString();
		}

		/// <summary>
		/// Grows a chain upward from the certificate using its own chain candidates and returns the
		/// encoded list. Each accepted issuer is inserted at the front, so the topmost certificate
		/// found ends up first and the starting certificate ends up last.
		/// </summary>
		public static byte[] BuildChain(NativeCertificate certificate)
		{
			ChainBuilder builder = new ChainBuilder();
			List<NativeCertificate> candidates = new List<NativeCertificate>(certificate.GetChainWithSelf());
			ScpIO.ObjectList chain = new ScpIO.ObjectList();
			chain.Add(certificate);
			NativeCertificate current = certificate;
			for (int i = 0; i < candidates.Count; i++)
			{
				NativeCertificate candidate = candidates[i];
				// A candidate byte-identical to the current certificate is skipped, so a
				// self-signed certificate is not re-added as its own issuer.
				if (!BufferHelper.BytesEqual(current.GetEncoded(), candidate.GetEncoded()))
				{
					try
					{
						if (VerifyCertificateSignature(current.GetEncoded(), candidate.GetEncoded()))
						{
							chain.InsertAt(candidate, 0);
							// The accepted issuer is removed so it cannot be chosen twice. Setting
							// i to -1 restarts the scan at index 0 for the new current certificate
							// after the loop increment.
							candidates.RemoveAt(i);
							current = candidate;
							i = -1;
						}
					}
					catch (CryptographicException)
					{
						// A failing signature check ends the search, and the chain found so far is
						// still encoded.
						break;
					}
				}
			}
			for (int j = 0; j < chain.Count; j++)
			{
				NativeCertificate item = (NativeCertificate)chain[j];
				CertificateWrapper wrapper = new CertificateWrapper();
				wrapper.DecodeExact(item.GetEncoded());
				builder.Certificates.Add(wrapper);
			}
			return builder.GetEncoding();
		}

		/// <summary>
		/// Appends start and then each issuer found among the candidates to chain, stopping at a
		/// self-issued certificate or when no candidate matches. Works on a copy of the candidates,
		/// so the caller's list is left as it was.
		/// </summary>
		public static void ExtendChain(NativeCertificate start, List<NativeCertificate> candidates, ScpIO.ObjectList chain)
		{
			chain.Add(start);
			if (candidates == null || candidates.Count == 0)
			{
				return;
			}
			List<NativeCertificate> remaining = new List<NativeCertificate>();
			remaining.AddRange(candidates);
			int index;
			NativeCertificate current = start;
			while (true)
			{
				if (current.IsSelfIssued())
				{
					break;
				}
				index = 0;
				for (; index < remaining.Count; index++)
				{
					NativeCertificate candidate = remaining[index];
					try
					{
						// A candidate must both have a subject equal to the current issuer name
						// and pass the signature check before it is accepted.
						if (EqualsDistinguishedName(candidate.GetSubject(), current.GetIssuer()) && VerifyCertificateSignature(current.GetEncoded(), candidate.GetEncoded()))
						{
							current = candidate;
							chain.Add(candidate);
							break;
						}
					}
					catch (CryptographicException)
					{
						// On an exception, index stays below remaining.Count, so the outer loop
						// does not stop. The offending candidate is removed below, and the search
						// repeats for the same current certificate.
						break;
					}
				}
				if (index >= remaining.Count)
				{
					break;
				}
				// Removing each accepted issuer means a certificate can appear only once, which
				// also stops a loop of cross-issued certificates.
				remaining.RemoveAt(index);
			}
		}

		/// <summary>
		/// Extends a non-empty chain from its last certificate. Returns false if there are no
		/// candidates, if the last certificate is already self-issued, or if no issuer was found.
		/// </summary>
		public static bool TryExtendChain(List<NativeCertificate> chain, List<NativeCertificate> candidates)
		{
			NativeCertificate last = chain[chain.Count - 1];
			if (candidates == null || candidates.Count == 0 || last.IsSelfIssued())
			{
				return false;
			}
			ScpIO.ObjectList extension = new ScpIO.ObjectList();
			ExtendChain(last, candidates, extension);
			if (extension.Count > 1)
			{
				// Index 0 of the extension is the chain's own last certificate, which ExtendChain
				// always adds first, so copying starts at 1.
				for (int i = 1; i < extension.Count; i++)
				{
					chain.Add((NativeCertificate)extension[i]);
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// First tries to extend the chain like TryExtendChain. If that fails, it searches from the
		/// end of the chain for a member whose subject, issuer and serial all match a candidate. It
		/// then truncates the chain right after that member and returns true, even when the member
		/// was already last and nothing is removed.
		/// </summary>
		public static bool TryCompleteChain(List<NativeCertificate> chain, List<NativeCertificate> candidates)
		{
			if (candidates.Count == 0)
			{
				return false;
			}
			NativeCertificate last = chain[chain.Count - 1];
			ScpIO.ObjectList extension = new ScpIO.ObjectList();
			ExtendChain(last, candidates, extension);
			if (extension.Count > 1)
			{
				for (int i = 1; i < extension.Count; i++)
				{
					chain.Add((NativeCertificate)extension[i]);
				}
				return true;
			}
			for (int position = chain.Count - 1; position >= 0; position--)
			{
				NativeCertificate member = chain[position];
				for (int j = 0; j < candidates.Count; j++)
				{
					NativeCertificate candidate = candidates[j];
					if (EqualsDistinguishedName(member.GetSubject(), candidate.GetSubject()) && EqualsDistinguishedName(member.GetIssuer(), candidate.GetIssuer()) && member.GetSerialNumber().Equals(candidate.GetSerialNumber()))
					{
						for (int k = chain.Count - 1; k > position; k--)
						{
							chain.RemoveAt(k);
						}
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Treats two certificates as the same identity when serial number, subject and issuer all
		/// match. Encodings and keys are not compared.
		/// </summary>
		public static bool IsSameIdentity(NativeCertificate first, NativeCertificate second)
		{
			return first.GetSerialNumber().Equals(second.GetSerialNumber()) && EqualsDistinguishedName(first.GetSubject(), second.GetSubject()) && EqualsDistinguishedName(first.GetIssuer(), second.GetIssuer());
		}

		/// <summary>
		/// Odd-length hex is left-padded with one zero so FromHex sees whole bytes; for example,
		/// "abc" becomes "0abc". Equal strings short-circuit, and otherwise the decoded bytes are
		/// compared as Asn1Integer values.
		/// </summary>
		public static bool AreEqualHexIntegers(string first, string second)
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
			return AreEqualIntegers(BufferHelper.FromHex(first), BufferHelper.FromHex(second));
		}

		/// <summary>
		/// Two nulls compare equal; a single null compares unequal.
		/// </summary>
		public static bool AreEqualIntegers(byte[] first, byte[] second)
		{
			if (first == null && second == null)
			{
				return true;
			}
			if (first == null || second == null)
			{
				return false;
			}
			Asn1Integer left = new Asn1Integer(1, first);
			Asn1Integer right = new Asn1Integer(1, second);
			return left.Equals(right);
		}

		/// <summary>
		/// Reads explicit EC domain parameters in order: version (discarded), field ID (type OID,
		/// then prime), curve (a, b, optional seed bit string), base point, order, and optional
		/// cofactor.
		/// </summary>
		public static KeyPairInfo DecodeEcKeyParams(byte[] data)
		{
			DerEncoder reader = new DerEncoder(data);
			reader.ReadInteger();
			DerEncoder fieldReader = new DerEncoder(reader.ReadValue());
			fieldReader.ReadObjectIdentifier();
			EcCurve curve = new EcCurve(new Asn1Integer(1, fieldReader.ReadValue()));
			DerEncoder curveReader = new DerEncoder(reader.ReadValue());
			Asn1Integer a = new Asn1Integer(1, curveReader.ReadValue());
			Asn1Integer b = new Asn1Integer(1, curveReader.ReadValue());
			byte[] seed = null;
			if (!curveReader.IsAtEnd())
			{
				seed = curveReader.ReadBitString();
			}
			EcCurveField field = new EcCurveField(curve, a, b, seed);
			byte[] point = reader.ReadValue();
			// The point must be uncompressed, a 0x04 byte followed by X and Y of equal length. For
			// example, a 65-byte point gives two 32-byte coordinates.
			int coordinateLength = (point.Length - 1) / 2;
			byte[] x = new byte[coordinateLength];
			byte[] y = new byte[coordinateLength];
			if (point[0] == 4)
			{
				ScpIO.ArrayHelper.Copy(point, 1, x, 0, coordinateLength);
				ScpIO.ArrayHelper.Copy(point, 1 + coordinateLength, y, 0, coordinateLength);
			}
			else
			{
				throw new EngineException("Unsupported ECPoint format.");
			}
			SessionState generator = new SessionState(new Asn1Integer(1, x), new Asn1Integer(1, y));
			Asn1Integer order = new Asn1Integer(1, reader.ReadValue());
			// The cofactor defaults to 1 when the sequence ends after the order.
			int cofactor = 1;
			if (!reader.IsAtEnd())
			{
				cofactor = reader.ReadInteger();
			}
			return new KeyPairInfo(field, generator, order, cofactor);
		}

		/// <summary>
		/// Only strings containing one of the three element names are parsed; anything else throws
		/// error 271. The tree is walked with an explicit stack, so siblings are visited
		/// last-first. A matched X509Data, RSAKeyValue or DSAKeyValue node is consumed without
		/// descending into its children.
		/// </summary>
		public static void ParseXmlKeyValue(string xml, ScpIO.ObjectList certificates, ScpIO.ObjectList keys)
		{
			if (xml.IndexOf("DSAKeyValue", StringComparison.Ordinal) >= 0 || xml.IndexOf("RSAKeyValue", StringComparison.Ordinal) >= 0 || xml.IndexOf("X509Data", StringComparison.Ordinal) >= 0)
			{
				StoreContext document = new StoreContext(null, new object());
				document.SetIgnoreWhitespace(true);
				document.Parse(xml);
				ScpIO.ObjectList pending = new ScpIO.ObjectList();
				if (document.Root != null)
				{
					pending.Add(document.Root);
				}
				while (pending.Count > 0)
				{
					StoreNode node = (StoreNode)pending[pending.Count - 1];
					pending.RemoveAt(pending.Count - 1);
					if (node.IsNamed("X509Data"))
					{
						// Only the first X509Certificate child of each X509Data is read.
						StoreNode certificateNode = node.FindChild("X509Certificate");
						if (certificateNode != null)
						{
							certificates.Add(new CertificateEntry2(BufferHelper.FromBase64(certificateNode.GetText())));
						}
						continue;
					}
					if (node.IsNamed("RSAKeyValue"))
					{
						KeyHandle rsaKey = new KeyHandle();
						// KeyType 1 for RSA and 2 for DSA match the codes AlgorithmFromOid returns
						// for those OIDs. Child elements with other names are ignored, and absent
						// ones leave their parameter unset.
						rsaKey.KeyType = 1;
						for (int i = 0; i < node.GetChildCount(); i++)
						{
							StoreNode child = node.GetChild(i);
							if (child.IsNamed("Modulus"))
							{
								rsaKey.RsaParameters.Modulus = BufferHelper.FromBase64(child.GetText());
							}
							else if (child.IsNamed("Exponent"))
							{
								rsaKey.RsaParameters.Exponent = BufferHelper.FromBase64(child.GetText());
							}
							else if (child.IsNamed("D"))
							{
								rsaKey.RsaParameters.D = BufferHelper.FromBase64(child.GetText());
							}
							else if (child.IsNamed("P"))
							{
								rsaKey.RsaParameters.P = BufferHelper.FromBase64(child.GetText());
							}
							else if (child.IsNamed("Q"))
							{
								rsaKey.RsaParameters.Q = BufferHelper.FromBase64(child.GetText());
							}
							else if (child.IsNamed("InverseQ"))
							{
								rsaKey.RsaParameters.InverseQ = BufferHelper.FromBase64(child.GetText());
							}
						}
						keys.Add(rsaKey);
						continue;
					}
					if (node.IsNamed("DSAKeyValue"))
					{
						KeyHandle dsaKey = new KeyHandle();
						dsaKey.KeyType = 2;
						for (int j = 0; j < node.GetChildCount(); j++)
						{
							StoreNode child = node.GetChild(j);
							if (child.IsNamed("P"))
							{
								dsaKey.DsaParameters.P = BufferHelper.FromBase64(child.GetText());
							}
							else if (child.IsNamed("Q"))
							{
								dsaKey.DsaParameters.Q = BufferHelper.FromBase64(child.GetText());
							}
							else if (child.IsNamed("G"))
							{
								dsaKey.DsaParameters.G = BufferHelper.FromBase64(child.GetText());
							}
							else if (child.IsNamed("Y"))
							{
								dsaKey.DsaParameters.Y = BufferHelper.FromBase64(child.GetText());
							}
							else if (child.IsNamed("X"))
							{
								dsaKey.DsaParameters.X = BufferHelper.FromBase64(child.GetText());
							}
						}
						keys.Add(dsaKey);
						continue;
					}
					for (int k = 0; k < node.GetChildCount(); k++)
					{
						pending.Add(node.GetChild(k));
					}
				}
				// This tests the list totals, so entries the caller passed in before the call also
				// prevent the error.
				if (certificates.Count <= 0 && keys.Count <= 0)
				{
					throw new EngineException(271, "Cannot open certificate store: XML encoding method is unknown.");
				}
				return;
			}
			throw new EngineException(271, "Cannot open certificate store: XML encoding method is unknown.");
		}

		/// <summary>
		/// Returns the index of the first non-null certificate when subject is null, empty or "*".
		/// Otherwise returns the first full distinguished-name match, checked raw and then
		/// normalized. Failing that, it returns the first case-insensitive substring match, or -1.
		/// </summary>
		public static int FindCertificateIndex(ScpIO.ObjectList certificates, string subject)
		{
			if (certificates.Count == 0)
			{
				return -1;
			}
			int partialMatch = -1;
			for (int i = 0; i < certificates.Count; i++)
			{
				if (certificates[i] != null)
				{
					string name = ToBase64Text(((CertificateParser)certificates[i]).Structure.TbsCertificate.Subject.RdnSequence);
					if (subject == null || subject.Length == 0 || subject.Equals("*"))
					{
						return i;
					}
					if (ContainsDistinguishedName(name, subject) || ContainsDistinguishedName(NormalizeDistinguishedName(name), NormalizeDistinguishedName(subject)))
					{
						return i;
					}
					if (partialMatch < 0 && (name.ToLower(CultureInfo.InvariantCulture).Contains(subject.ToLower(CultureInfo.InvariantCulture)) || NormalizeDistinguishedName(name).ToLower(CultureInfo.InvariantCulture).Contains(NormalizeDistinguishedName(subject.ToLower(CultureInfo.InvariantCulture)))))
					{
						partialMatch = i;
					}
				}
			}
			return partialMatch;
		}

		/// <summary>
		/// Copies the text from start up to the next CR or LF into line[0] and returns the index
		/// just past the terminator. CRLF, a lone CR and a lone LF are all accepted. For example,
		/// "AB\r\nCD" from 0 yields "AB" and returns 4.
		/// </summary>
		private static int ReadPemLine(string text, int start, string[] line)
		{
			line[0] = "";
			int end;
			for (end = start; end < text.Length && (text[end] != '\r' && text[end] != '\n'); end++)
			{
			}
			line[0] = BufferHelper.SubstringRange(text, start, end);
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
		/// Accepts only base64 alphabet characters, with '=' allowed only as the last one or two
		/// characters; for example, "ab=c" is rejected. An empty line counts as base64, which lets
		/// blank lines pass through the body states of ParsePemBlocks.
		/// </summary>
		private static bool IsBase64Line(string line)
		{
			for (int i = 0; i < line.Length; i++)
			{
				char c = line[i];
				if (c != '/' && c != '+')
				{
					if (c < '0' || c > '9')
					{
						if (c < 'a' || c > 'z')
						{
							if (c < 'A' || c > 'Z')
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
					}
				}
			}
			return true;
		}

		private static int SkipWhitespace(string text, int position)
		{
			for (; position < text.Length && (text[position] == ' ' || text[position] == '\t' || text[position] == '\r' || text[position] == '\n'); position++)
			{
			}
			return position;
		}

		/// <summary>
		/// Parses "Key: value" header lines separated by CRLF into a table stored via
		/// ThreadWaiter.Put. A backslash followed by CRLF joins the next line onto the value.
		/// Returns null when no header was read.
		/// </summary>
		private static System.Collections.Hashtable ParsePemHeaders(string text)
		{
			System.Collections.Hashtable result = new System.Collections.Hashtable();
			if (text != null && text.Length > 0)
			{
				int position = 0;
				while (position < text.Length && text.IndexOf(':', position) > 0)
				{
					string key = "";
					string value = "";
					while (text[position] != ':')
					{
						key += text[position].ToString();
						position++;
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
							continue;
						}
						value += text[position].ToString();
						position++;
					}
					// Skipping two characters assumes CRLF, which is how state 3 of ParsePemBlocks
					// joins header lines.
					position += 2;
					key = key.Trim();
					value = value.Trim();
					ThreadWaiter.Put(result, key, value);
				}
			}
			if (result.Count <= 0)
			{
				return null;
			}
			return result;
		}

		/// <summary>
		/// Splits a PEM block written on one line into begin line, body and end line joined by
		/// CRLF. Returns an empty string if a marker is missing or the labels differ.
		/// </summary>
		public static string NormalizePem(string text)
		{
			ScpIO.HexDumpBuilder result = new ScpIO.HexDumpBuilder();
			text = text.Trim();
			if (!text.StartsWith("----", StringComparison.Ordinal))
			{
				return "";
			}
			int position = text.IndexOf("----", 4, StringComparison.Ordinal);
			if (position < 0)
			{
				return "";
			}
			position += 4;
			// For "-----BEGIN X-----MII...-----END X-----", the second "----" is found at index
			// 12, so position becomes 16 and the label reduces to "X".
			string beginLabel = BufferHelper.SubstringRange(text, 0, position).Replace('-', ' ').Replace('\t', ' ').Replace("BEGIN", "").Trim();
			// With five-dash markers this takes in the fifth dash, so the begin line ends at 17.
			if (position < text.Length && text[position] == '-')
			{
				position++;
			}
			result.Append(BufferHelper.SubstringRange(text, 0, position)).Append("\r\n");
			int endStart = text.IndexOf("----", position, StringComparison.Ordinal);
			if (endStart < 0)
			{
				return "";
			}
			result.Append(BufferHelper.SubstringRange(text, position, endStart)).Append("\r\n");
			string endLine = BufferHelper.SubstringFrom(text, endStart);
			if (!endLine.EndsWith("----", StringComparison.Ordinal))
			{
				return "";
			}
			if (!beginLabel.Equals(endLine.Replace('-', ' ').Replace('\t', ' ').Replace("END", "").Trim()))
			{
				return "";
			}
			result.Append(endLine);
			return result.Build();
		}

		/// <summary>
		/// State machine that reads every PEM block into the three parallel output lists. The
		/// states are: 0 finds a dashed line, 1 checks BEGIN and the label, 2 peeks at the first
		/// body line, 3 gathers headers, 4 gathers base64, and 5 checks the matching END. Parsing
		/// stops at the first error. Blocks read before the error stay in the lists, and the result
		/// is true if any block was read.
		/// </summary>
		public static bool ParsePemBlocks(string text, ScpIO.ObjectList labels, ScpIO.ObjectList headerList, ScpIO.ObjectList contents)
		{
			int position = 0;
			int length = text.Length;
			int state = 0;
			string label = "";
			System.Collections.Hashtable headers = null;
			byte[] content = null;
			string[] line = new string[]
			{
				""
			};
			string dashes = "";
			string error = null;
			DnReader buffer = null;
			while (position < length)
			{
				if (state == 0)
				{
					label = "";
					dashes = "";
					position = SkipWhitespace(text, position);
					position = ReadPemLine(text, position, line);
					line[0] = line[0].Trim();
					if (!line[0].StartsWith("----", StringComparison.Ordinal) || !line[0].EndsWith("----", StringComparison.Ordinal))
					{
						continue;
					}
					// A begin line that ended exactly at the end of text means the block was on
					// one line, so the text is normalized through the DefaultIterations state and
					// reread from 0.
					if (position == text.Length)
					{
						position = 0;
						state = DefaultIterations;
						continue;
					}
					state = 1;
				}
				if (state == 1)
				{
					string begin = line[0];
					for (int i = 0; i < begin.Length && begin[i] == '-'; i++)
					{
						dashes += begin[i].ToString();
					}
					// The begin marker must open and close with the same run of four or five
					// dashes; state 5 requires that same run on the END line.
					if ((dashes.Length == 4 || dashes.Length == 5) && begin.EndsWith(dashes, StringComparison.Ordinal))
					{
						begin = BufferHelper.SubstringRange(begin, dashes.Length, begin.Length - dashes.Length).Trim();
						if (begin.StartsWith("BEGIN ", StringComparison.Ordinal))
						{
							label = BufferHelper.SubstringFrom(begin, "BEGIN ".Length).Trim();
							state = 2;
							continue;
						}
					}
					error = "Invalid begin: " + begin;
				}
				else if (state == 2)
				{
					// The returned position is discarded, so this line is only peeked at and is
					// read again by state 3 or 4.
					ReadPemLine(text, position, line);
					line[0] = line[0].Trim();
					buffer = new DnReader();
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
				}
				else if (state == 3)
				{
					position = ReadPemLine(text, position, line);
					line[0] = line[0].Trim();
					if (line[0].Length <= 0)
					{
						headers = ParsePemHeaders(buffer.ToText());
						buffer.Clear();
						state = 4;
					}
					else if (!buffer.EndsWith("\\") && IsBase64Line(line[0]))
					{
						headers = ParsePemHeaders(buffer.ToText());
						buffer.SetText(line[0]);
						state = 4;
					}
					else
					{
						if (buffer.Length() > 0)
						{
							buffer.Append("\r\n");
						}
						buffer.Append(line[0]);
					}
				}
				else if (state == 4)
				{
					position = ReadPemLine(text, position, line);
					line[0] = line[0].Trim();
					if (IsBase64Line(line[0]))
					{
						buffer.Append(line[0]);
					}
					else
					{
						// The first non-base64 line is taken as the END line and is checked in the
						// same pass by state 5.
						content = BufferHelper.FromBase64(buffer.ToString());
						state = 5;
					}
				}
				else if (state == DefaultIterations)
				{
					// If normalizing fails it returns an empty string, length becomes 0, and the
					// loop ends with whatever blocks were already read.
					text = NormalizePem(text);
					position = 0;
					length = text.Length;
					state = 0;
				}
				if (state == 5)
				{
					string end = line[0];
					if (end.StartsWith(dashes, StringComparison.Ordinal) && end.EndsWith(dashes, StringComparison.Ordinal))
					{
						end = BufferHelper.SubstringRange(end, dashes.Length, end.Length - dashes.Length).Trim();
						if (end.Equals("END " + label))
						{
							labels.Add(label);
							headerList.Add(headers);
							contents.Add(content);
							state = 0;
							continue;
						}
					}
					error = "Invalid end: " + end;
				}
				if (error != null)
				{
					break;
				}
			}
			return labels.Count > 0;
		}

		/// <summary>
		/// The cheap Contains check avoids a full parse when either marker is absent. Returns the
		/// content of the first block whose label matches exactly, or null.
		/// </summary>
		public static byte[] ExtractPemBlock(string text, string label)
		{
			if (text.Contains("BEGIN " + label) && text.Contains("END " + label))
			{
				ScpIO.ObjectList labels = new ScpIO.ObjectList();
				ScpIO.ObjectList headerList = new ScpIO.ObjectList();
				ScpIO.ObjectList contents = new ScpIO.ObjectList();
				if (!ParsePemBlocks(text, labels, headerList, contents))
				{
					return null;
				}
				for (int i = 0; i < labels.Count; i++)
				{
					if (label.Equals(labels[i]))
					{
						return (byte[])contents[i];
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Passes the data to LoadStoreData with the false flag and null for the three remaining
		/// arguments.
		/// </summary>
		public static void AddCertificate(CertificateBundle bundle, byte[] data, string name)
		{
			LoadStoreData(bundle, data, false, name, null, null, null);
		}
	}
}
