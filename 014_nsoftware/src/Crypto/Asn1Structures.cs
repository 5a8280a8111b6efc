using System;
using System.Collections;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace AeadCiphers
{
	/// <summary>
	/// A DER structure that is read and written whole with System.Formats.Asn1 while taking part
	/// in the incremental DerValue parsers (ParseAt reports the same lengths and completion).
	/// </summary>
	internal abstract class Asn1Record : DerValue
	{
		protected Asn1Record(int tag)
		{
			expectedTag = tag;
		}

		/// <summary>Reads the whole element (tag, length and content).</summary>
		protected abstract void Read(byte[] element);

		protected abstract void Write(AsnWriter writer);

		public override int ParseAt(byte[] data, int offset)
		{
			if (isComplete) return offset;
			int tag, start, length;
			if (!DerTlv.TryRead(data, offset, data.Length, out tag, out start, out length)) return offset;
			rawTag = tag;
			headerLength = start - offset;
			contentLength = length;
			headerParsed = true;
			content = DerTlv.Slice(data, start, length);
			try
			{
				Read(DerTlv.Slice(data, offset, start + length - offset));
			}
			catch (AsnContentException ex)
			{
				throw new EngineException(446, "Error decoding: " + ex.Message);
			}
			isComplete = true;
			encoded = true;
			return start + length;
		}

		public override void Encode(DerEncoder encoder)
		{
			AsnWriter writer = new AsnWriter(AsnEncodingRules.DER);
			Write(writer);
			encoder.WriteRaw(writer.Encode());
		}

		public new void Decode(byte[] data) { DecodeExact(data); }

		internal static void WriteRaw(AsnWriter writer, DerValue value)
		{
			writer.WriteEncodedValue(value.GetEncoding());
		}

		internal static void WriteInteger(AsnWriter writer, byte[] twosComplement)
		{
			writer.WriteInteger(twosComplement == null || twosComplement.Length == 0 ? new byte[] { 0 } : twosComplement);
		}

		internal static DerValue RawElement(ReadOnlyMemory<byte> encoded)
		{
			DerValue value = new DerValue();
			value.SetEncoded(encoded.ToArray());
			return value;
		}
	}

	/// <summary>X.509 AlgorithmIdentifier: Algorithm and optional Parameters.</summary>
	internal partial class AlgorithmIdentifier2 : Asn1Record
	{
		public Asn1ObjectIdentifier Algorithm = new Asn1ObjectIdentifier();
		public DerValue Parameters = new Asn1Null();

		public AlgorithmIdentifier2() : base(0x30) { }

		protected override void Read(byte[] element)
		{
			AsnReader seq = new AsnReader(element, AsnEncodingRules.BER).ReadSequence();
			Algorithm.Oid = seq.ReadObjectIdentifier();
			if (seq.HasData)
			{
				Parameters = RawElement(seq.ReadEncodedValue());
			}
			else
			{
				Parameters = new DerValue();
				Parameters.SetPresent(false);
			}
		}

		protected override void Write(AsnWriter writer)
		{
			writer.PushSequence();
			writer.WriteObjectIdentifier(Algorithm.Oid ?? "");
			if (Parameters is Asn1Null && Parameters.content != null && Parameters.content.Length > 0)
			{
				// Parameters given as a whole encoding (SetEncoded) on the default NULL value.
				writer.WriteEncodedValue(DerTlv.Encode(Parameters.expectedTag, Parameters.content));
			}
			else if (Parameters != null && Parameters.IsEncoded())
			{
				WriteRaw(writer, Parameters);
			}
			writer.PopSequence();
		}
	}

	/// <summary>OCTET STRING content of a PKCS#7 data ContentInfo.</summary>
	internal class Asn1Wrapper : Asn1OctetString
	{
	}

	/// <summary>The version INTEGER of several PKCS structures.</summary>
	internal class CertVersion : Asn1Integer2
	{
	}

	/// <summary>DigestInfo: DigestAlgorithm and Digest (the MAC of PFX MacData).</summary>
	internal class ContentTypeOid : Asn1Record
	{
		public AlgorithmIdentifier2 DigestAlgorithm = new AlgorithmIdentifier2();
		public Asn1OctetString Digest = new Asn1OctetString();

		public ContentTypeOid() : base(0x30) { }

		protected override void Read(byte[] element)
		{
			AsnReader seq = new AsnReader(element, AsnEncodingRules.BER).ReadSequence();
			DigestAlgorithm.DecodeExact(seq.ReadEncodedValue().ToArray());
			Digest.Value = seq.ReadOctetString();
		}

		protected override void Write(AsnWriter writer)
		{
			writer.PushSequence();
			WriteRaw(writer, DigestAlgorithm);
			writer.WriteOctetString(Digest.Value);
			writer.PopSequence();
		}
	}

	/// <summary>
	/// An explicitly tagged value ([0] by default): Inner (also Value) holds the
	/// decoded contents.
	/// </summary>
	internal partial class ContextSpecificContent : DerValue
	{
		public DerValue Inner;

		public ContextSpecificContent(int tag)
		{
			expectedTag = tag;
		}

		public ContextSpecificContent() : this(0xA0) { }

		public new DerValue Value { get { return Inner; } set { Inner = value; encoded = true; } }

		/// <summary>Parses the tagged element at pos into holder.</summary>
		public int ParseInto(byte[] data, int pos, DerValue holder)
		{
			if (isComplete) return pos;
			int tag, start, length;
			if (!DerTlv.TryRead(data, pos, data.Length, out tag, out start, out length)) return pos;
			rawTag = tag;
			headerLength = start - pos;
			contentLength = length;
			headerParsed = true;
			content = DerTlv.Slice(data, start, length);
			holder.DecodeExact(content);
			Inner = holder;
			isComplete = true;
			encoded = true;
			return start + length;
		}

		public override int ParseAt(byte[] data, int offset)
		{
			return ParseInto(data, offset, new DerValue { verifyTag = false });
		}

		public override void Encode(DerEncoder encoder)
		{
			encoder.WritePrimitive(Inner == null ? new byte[0] : Inner.GetEncoding(), expectedTag);
		}
	}

	/// <summary>[0] EXPLICIT content of a ContentInfo; Value is the decoded content.</summary>
	internal class ContentBody : ContextSpecificContent
	{
		public ContentBody() : base(0xA0) { }

		public new DerValue Value { get { return Inner; } set { Inner = value; encoded = true; } }
	}

	/// <summary>PKCS#7 ContentInfo: ContentType and Content, decoded by type (data, signedData, encryptedData).</summary>
	internal partial class ContentInfo : Asn1Record
	{
		public Asn1ObjectIdentifier ContentType = new Asn1ObjectIdentifier();
		public ContentBody Content = new ContentBody();

		public ContentInfo() : base(0x30) { }

		protected override void Read(byte[] element)
		{
			AsnReader seq = new AsnReader(element, AsnEncodingRules.BER).ReadSequence();
			ContentType.Oid = seq.ReadObjectIdentifier();
			Content = new ContentBody();
			if (!seq.HasData)
			{
				Content.SetPresent(false);
				return;
			}
			AsnReader explicitContent = seq.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0));
			byte[] inner = explicitContent.ReadEncodedValue().ToArray();
			DerValue value;
			switch (ContentType.Oid)
			{
				case "1.2.840.113549.1.7.1": value = new Asn1Wrapper(); break;
				case "1.2.840.113549.1.7.2": value = new SignedData(); break;
				case "1.2.840.113549.1.7.6": value = new SignedDataContent(); break;
				default: value = new DerValue { verifyTag = false }; break;
			}
			value.DecodeExact(inner);
			Content.Value = value;
		}

		protected override void Write(AsnWriter writer)
		{
			writer.PushSequence();
			writer.WriteObjectIdentifier(ContentType.Oid ?? "1.2.840.113549.1.7.1");
			if (Content != null && Content.IsEncoded() && Content.Inner != null)
			{
				writer.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 0));
				WriteRaw(writer, Content.Inner);
				writer.PopSequence(new Asn1Tag(TagClass.ContextSpecific, 0));
			}
			writer.PopSequence();
		}
	}

	/// <summary>EncapsulatedContentInfo of SignedData.</summary>
	internal partial class EncapsulatedContentInfo
	{
		public Asn1ObjectIdentifier ContentType = new Asn1ObjectIdentifier();
		public DerValue Content = new DerValue();
	}

	/// <summary>List of certificates held by SignedData.</summary>
	internal partial class CertificateSet
	{
		private readonly List<CertificateParser> items = new List<CertificateParser>();

		public int GetCount() { return items.Count; }
		public CertificateParser GetAt(int index) { return items[index]; }
		public void Append(CertificateParser certificate) { items.Add(certificate); }
		public int GetChildCount() { return items.Count; }
		public CertificateParser GetChild(int index) { return items[index]; }
	}

	/// <summary>PKCS#7 SignedData as used for certificate bundles (no signer infos are created).</summary>
	internal partial class SignedData : Asn1Record
	{
		public int Version = 1;
		public List<byte[]> DigestAlgorithms = new List<byte[]>();
		public EncapsulatedContentInfo EncapsulatedContent = new EncapsulatedContentInfo();
		public CertificateSet Certificates = new CertificateSet();
		public List<byte[]> SignerInfos = new List<byte[]>();

		public SignedData() : base(0x30) { }

		protected override void Read(byte[] element)
		{
			AsnReader seq = new AsnReader(element, AsnEncodingRules.BER).ReadSequence();
			Version = (int)seq.ReadInteger();
			AsnReader digests = seq.ReadSetOf();
			while (digests.HasData) DigestAlgorithms.Add(digests.ReadEncodedValue().ToArray());
			AsnReader encap = seq.ReadSequence();
			EncapsulatedContent.ContentType.Oid = encap.ReadObjectIdentifier();
			if (encap.HasData) EncapsulatedContent.Content.SetEncoded(encap.ReadEncodedValue().ToArray());
			else EncapsulatedContent.Content.SetPresent(false);
			while (seq.HasData)
			{
				Asn1Tag tag = seq.PeekTag();
				if (tag.HasSameClassAndValue(new Asn1Tag(TagClass.ContextSpecific, 0)))
				{
					AsnReader certs = seq.ReadSetOf(new Asn1Tag(TagClass.ContextSpecific, 0));
					while (certs.HasData)
					{
						CertificateParser parser = new CertificateParser();
						parser.DecodeExact(certs.ReadEncodedValue().ToArray());
						Certificates.Append(parser);
					}
				}
				else if (tag.HasSameClassAndValue(new Asn1Tag(TagClass.ContextSpecific, 1)))
				{
					seq.ReadEncodedValue();
				}
				else
				{
					AsnReader signers = seq.ReadSetOf();
					while (signers.HasData) SignerInfos.Add(signers.ReadEncodedValue().ToArray());
				}
			}
		}

		protected override void Write(AsnWriter writer)
		{
			writer.PushSequence();
			writer.WriteInteger(Version);
			writer.PushSetOf();
			foreach (byte[] d in DigestAlgorithms) writer.WriteEncodedValue(d);
			writer.PopSetOf();
			writer.PushSequence();
			writer.WriteObjectIdentifier(EncapsulatedContent.ContentType.Oid ?? "1.2.840.113549.1.7.1");
			if (EncapsulatedContent.Content.IsEncoded() && EncapsulatedContent.Content.GetBytes().Length > 0)
			{
				WriteRaw(writer, EncapsulatedContent.Content);
			}
			writer.PopSequence();
			if (Certificates.GetCount() > 0)
			{
				writer.PushSetOf(new Asn1Tag(TagClass.ContextSpecific, 0));
				for (int i = 0; i < Certificates.GetCount(); i++) writer.WriteEncodedValue(Certificates.GetAt(i).GetEncoded());
				writer.PopSetOf(new Asn1Tag(TagClass.ContextSpecific, 0));
			}
			writer.PushSetOf();
			foreach (byte[] s in SignerInfos) writer.WriteEncodedValue(s);
			writer.PopSetOf();
			writer.PopSequence();
		}
	}

	/// <summary>SignedData as read by the P7B store (Certificates is the certificate set).</summary>
	internal class SignedDataStructure : SignedData
	{
	}

	/// <summary>EncryptedContentInfo of PKCS#7 EncryptedData.</summary>
	internal class EncryptedContentInfo2
	{
		public Asn1ObjectIdentifier ContentType = new Asn1ObjectIdentifier();
		public AlgorithmIdentifier2 ContentEncryptionAlgorithm = new AlgorithmIdentifier2();
		public DerValue EncryptedContent = new DerValue();
	}

	/// <summary>PKCS#7 EncryptedData (version and EncryptedContentInfo).</summary>
	internal class SignedDataContent : Asn1Record
	{
		public CertVersion Version = new CertVersion();
		public EncryptedContentInfo2 EncryptedContentInfo = new EncryptedContentInfo2();

		public SignedDataContent() : base(0x30) { }

		protected override void Read(byte[] element)
		{
			AsnReader seq = new AsnReader(element, AsnEncodingRules.BER).ReadSequence();
			Version.Number = (int)seq.ReadInteger();
			AsnReader info = seq.ReadSequence();
			EncryptedContentInfo.ContentType.Oid = info.ReadObjectIdentifier();
			EncryptedContentInfo.ContentEncryptionAlgorithm.DecodeExact(info.ReadEncodedValue().ToArray());
			if (info.HasData) EncryptedContentInfo.EncryptedContent.Value = info.ReadOctetString(new Asn1Tag(TagClass.ContextSpecific, 0));
		}

		protected override void Write(AsnWriter writer)
		{
			writer.PushSequence();
			writer.WriteInteger(Version.Number);
			writer.PushSequence();
			writer.WriteObjectIdentifier(EncryptedContentInfo.ContentType.Oid ?? "1.2.840.113549.1.7.1");
			WriteRaw(writer, EncryptedContentInfo.ContentEncryptionAlgorithm);
			writer.WriteOctetString(EncryptedContentInfo.EncryptedContent.Value, new Asn1Tag(TagClass.ContextSpecific, 0));
			writer.PopSequence();
			writer.PopSequence();
		}
	}

	/// <summary>PKCS#8 PrivateKeyInfo (OneAsymmetricKey).</summary>
	internal partial class PrivateKeyInfo2 : Asn1Record
	{
		public CertVersion Version = new CertVersion();
		public AlgorithmIdentifier2 AlgorithmId = new AlgorithmIdentifier2();
		public Asn1OctetString PrivateKey = new Asn1OctetString();
		public DerValue Attributes = new DerValue();
		/// <summary>The whole [1] publicKey element, empty when absent.</summary>
		public byte[] PublicKey = new byte[0];

		public PrivateKeyInfo2() : base(0x30)
		{
			Attributes.SetTag(0xA0);
			Attributes.SetPresent(false);
		}

		protected override void Read(byte[] element)
		{
			AsnReader seq = new AsnReader(element, AsnEncodingRules.BER).ReadSequence();
			Version.Number = (int)seq.ReadInteger();
			AlgorithmId.DecodeExact(seq.ReadEncodedValue().ToArray());
			PrivateKey.Value = seq.ReadOctetString();
			while (seq.HasData)
			{
				Asn1Tag tag = seq.PeekTag();
				byte[] raw = seq.ReadEncodedValue().ToArray();
				if (tag.TagClass == TagClass.ContextSpecific && tag.TagValue == 0) Attributes.SetEncoded(raw);
				else PublicKey = raw;
			}
		}

		protected override void Write(AsnWriter writer)
		{
			writer.PushSequence();
			writer.WriteInteger(Version.Number);
			WriteRaw(writer, AlgorithmId);
			writer.WriteOctetString(PrivateKey.Value);
			if (Attributes.IsEncoded()) writer.WriteEncodedValue(DerTlv.Encode(0xA0, Attributes.GetBytes()));
			if (PublicKey != null && PublicKey.Length > 0) writer.WriteEncodedValue(PublicKey);
			writer.PopSequence();
		}
	}

	/// <summary>An INTEGER kept as its two's-complement content.</summary>
	internal partial class IntegerValue : DerValue
	{
		public IntegerValue() { expectedTag = 2; }
	}

	/// <summary>PKCS#1 RSAPrivateKey.</summary>
	internal partial class PrivateKeyInfoBuilder : Asn1Record
	{
		public Asn1Integer2 Version = new Asn1Integer2();
		public IntegerValue Modulus = new IntegerValue(), PublicExponent = new IntegerValue(), PrivateExponent = new IntegerValue(),
			Prime1 = new IntegerValue(), Prime2 = new IntegerValue(), Exponent1 = new IntegerValue(), Exponent2 = new IntegerValue(), Coefficient = new IntegerValue();
		public DerValue OtherPrimeInfos = new DerValue();

		public PrivateKeyInfoBuilder() : base(0x30) { OtherPrimeInfos.SetPresent(false); }

		private IntegerValue[] Values() { return new[] { Modulus, PublicExponent, PrivateExponent, Prime1, Prime2, Exponent1, Exponent2, Coefficient }; }

		protected override void Read(byte[] element)
		{
			AsnReader seq = new AsnReader(element, AsnEncodingRules.BER).ReadSequence();
			Version.Number = (int)seq.ReadInteger();
			foreach (IntegerValue v in Values()) v.Value = seq.ReadIntegerBytes().ToArray();
		}

		protected override void Write(AsnWriter writer)
		{
			writer.PushSequence();
			writer.WriteInteger(Version.Number);
			foreach (IntegerValue v in Values()) WriteInteger(writer, v.Value);
			writer.PopSequence();
		}
	}

	/// <summary>DSA private value x (an INTEGER).</summary>
	internal class DsaPrivateValue2 : IntegerValue
	{
	}

	/// <summary>Dss-Parms: P, Q, G.</summary>
	internal class DsaParameterBuilder : Asn1Record
	{
		public IntegerValue P = new IntegerValue(), Q = new IntegerValue(), G = new IntegerValue();

		public DsaParameterBuilder() : base(0x30) { }

		protected override void Read(byte[] element)
		{
			AsnReader seq = new AsnReader(element, AsnEncodingRules.BER).ReadSequence();
			P.Value = seq.ReadIntegerBytes().ToArray();
			Q.Value = seq.ReadIntegerBytes().ToArray();
			G.Value = seq.ReadIntegerBytes().ToArray();
		}

		protected override void Write(AsnWriter writer)
		{
			writer.PushSequence();
			WriteInteger(writer, P.Value);
			WriteInteger(writer, Q.Value);
			WriteInteger(writer, G.Value);
			writer.PopSequence();
		}
	}

	/// <summary>PKCS#8 EncryptedPrivateKeyInfo.</summary>
	internal class EncryptedPrivateKeyInfo2 : Asn1Record
	{
		public AlgorithmIdentifier2 EncryptionAlgorithm = new AlgorithmIdentifier2();
		public Asn1OctetString EncryptedData = new Asn1OctetString();

		public EncryptedPrivateKeyInfo2() : base(0x30) { }

		protected override void Read(byte[] element)
		{
			AsnReader seq = new AsnReader(element, AsnEncodingRules.BER).ReadSequence();
			EncryptionAlgorithm.DecodeExact(seq.ReadEncodedValue().ToArray());
			EncryptedData.Value = seq.ReadOctetString();
		}

		protected override void Write(AsnWriter writer)
		{
			writer.PushSequence();
			WriteRaw(writer, EncryptionAlgorithm);
			writer.WriteOctetString(EncryptedData.Value);
			writer.PopSequence();
		}
	}

	/// <summary>X.509 Name: Rdns (X500DistinguishedName) and its text (Name).</summary>
	internal partial class X509NameValue : Asn1Record
	{
		public X500DistinguishedName Rdns = new X500DistinguishedName(new byte[] { 0x30, 0x00 });

		public X509NameValue() : base(0x30) { }

		public string Name { get { return Rdns.Name; } }

		/// <summary>The name as the engine's RDN sequence.</summary>
		public DistinguishedNameSequence RdnSequence
		{
			get
			{
				DistinguishedNameSequence sequence = new DistinguishedNameSequence();
				sequence.DecodeExact(Rdns.RawData);
				return sequence;
			}
		}

		protected override void Read(byte[] element) { Rdns = new X500DistinguishedName(element); }
		protected override void Write(AsnWriter writer) { writer.WriteEncodedValue(Rdns.RawData); }
	}

	/// <summary>SubjectPublicKeyInfo kept as its encoding (EncodedSpki).</summary>
	internal class PublicKeyInfoValue : Asn1Record
	{
		public byte[] EncodedSpki = new byte[0];

		public PublicKeyInfoValue() : base(0x30) { }

		public PublicKeyInfoValue(byte[] spki) : base(0x30) { EncodedSpki = spki; }

		protected override void Read(byte[] element) { EncodedSpki = element; }
		protected override void Write(AsnWriter writer) { writer.WriteEncodedValue(EncodedSpki); }
	}

	/// <summary>Validity: NotBefore and NotAfter.</summary>
	internal class ValidityValue
	{
		public ValidityPeriod NotBefore = new ValidityPeriod();
		public ValidityPeriod NotAfter = new ValidityPeriod();
	}

	/// <summary>X.509 TBSCertificate.</summary>
	internal partial class TbsCertificateValue : Asn1Record
	{
		public ContextSpecificContent VersionTag = new ContextSpecificContent(0xA0);
		public IntegerValue SerialNumber = new IntegerValue();
		public AlgorithmIdentifier2 Signature = new AlgorithmIdentifier2();
		public X509NameValue Issuer = new X509NameValue();
		public ValidityValue Validity = new ValidityValue();
		public X509NameValue Subject = new X509NameValue();
		public PublicKeyInfoValue SubjectPublicKeyInfo = new PublicKeyInfoValue();
		public DerValue Extensions = new DerValue();

		public TbsCertificateValue() : base(0x30)
		{
			Extensions.SetTag(0xA3);
			Extensions.SetPresent(false);
		}

		public ContextSpecificContent Version { get { return VersionTag; } }
		public PublicKeyInfoValue PublicKeyInfo { get { return SubjectPublicKeyInfo; } set { SubjectPublicKeyInfo = value; } }

		private static ValidityPeriod ReadTime(AsnReader reader)
		{
			Asn1Tag tag = reader.PeekTag();
			ValidityPeriod period = new ValidityPeriod();
			period.TimeType = tag.TagValue;
			byte[] element = reader.ReadEncodedValue().ToArray();
			int t, start, length;
			DerTlv.TryRead(element, 0, element.Length, out t, out start, out length);
			period.Time = Encoding.ASCII.GetString(element, start, length);
			return period;
		}

		protected override void Read(byte[] element)
		{
			AsnReader seq = new AsnReader(element, AsnEncodingRules.BER).ReadSequence();
			CertVersion version = new CertVersion();
			if (seq.PeekTag().HasSameClassAndValue(new Asn1Tag(TagClass.ContextSpecific, 0)))
			{
				AsnReader v = seq.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0));
				version.Number = (int)v.ReadInteger();
			}
			VersionTag.Inner = version;
			SerialNumber.Value = seq.ReadIntegerBytes().ToArray();
			Signature.DecodeExact(seq.ReadEncodedValue().ToArray());
			Issuer.DecodeExact(seq.ReadEncodedValue().ToArray());
			AsnReader validity = seq.ReadSequence();
			Validity.NotBefore = ReadTime(validity);
			Validity.NotAfter = ReadTime(validity);
			Subject.DecodeExact(seq.ReadEncodedValue().ToArray());
			SubjectPublicKeyInfo = new PublicKeyInfoValue(seq.ReadEncodedValue().ToArray());
			while (seq.HasData)
			{
				Asn1Tag tag = seq.PeekTag();
				if (tag.TagClass == TagClass.ContextSpecific && tag.TagValue == 3)
				{
					AsnReader ext = seq.ReadSequence(tag);
					Extensions.Value = ext.ReadEncodedValue().ToArray();
				}
				else
				{
					seq.ReadEncodedValue();
				}
			}
		}

		protected override void Write(AsnWriter writer)
		{
			writer.PushSequence();
			CertVersion version = VersionTag.Inner as CertVersion;
			if (version != null && version.Number != 0)
			{
				writer.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 0));
				writer.WriteInteger(version.Number);
				writer.PopSequence(new Asn1Tag(TagClass.ContextSpecific, 0));
			}
			WriteInteger(writer, SerialNumber.Value);
			WriteRaw(writer, Signature);
			WriteRaw(writer, Issuer);
			writer.PushSequence();
			writer.WriteEncodedValue(DerTlv.Encode(Validity.NotBefore.TimeType == 24 ? 24 : 23, Encoding.ASCII.GetBytes(Validity.NotBefore.Time)));
			writer.WriteEncodedValue(DerTlv.Encode(Validity.NotAfter.TimeType == 24 ? 24 : 23, Encoding.ASCII.GetBytes(Validity.NotAfter.Time)));
			writer.PopSequence();
			WriteRaw(writer, Subject);
			writer.WriteEncodedValue(SubjectPublicKeyInfo.EncodedSpki);
			if (Extensions.IsEncoded() && Extensions.Value.Length > 0)
			{
				writer.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 3));
				writer.WriteEncodedValue(Extensions.Value);
				writer.PopSequence(new Asn1Tag(TagClass.ContextSpecific, 3));
			}
			writer.PopSequence();
		}
	}

	/// <summary>X.509 Certificate: TbsCertificate, SignatureAlgorithm and SignatureValue (bit string content).</summary>
	internal partial class CertificateWrapper : Asn1Record
	{
		public TbsCertificateValue TbsCertificate = new TbsCertificateValue();
		public AlgorithmIdentifier2 SignatureAlgorithm = new AlgorithmIdentifier2();
		public DerValue SignatureValue = new DerValue();

		public CertificateWrapper() : base(0x30) { SignatureValue.SetTag(3); }

		public AlgorithmIdentifier2 SignatureInfo { get { return SignatureAlgorithm; } }

		protected override void Read(byte[] element)
		{
			AsnReader seq = new AsnReader(element, AsnEncodingRules.BER).ReadSequence();
			TbsCertificate.DecodeExact(seq.ReadEncodedValue().ToArray());
			SignatureAlgorithm.DecodeExact(seq.ReadEncodedValue().ToArray());
			int unused;
			byte[] bits = seq.ReadBitString(out unused);
			byte[] value = new byte[bits.Length + 1];
			value[0] = (byte)unused;
			Array.Copy(bits, 0, value, 1, bits.Length);
			SignatureValue.Value = value;
		}

		protected override void Write(AsnWriter writer)
		{
			writer.PushSequence();
			WriteRaw(writer, TbsCertificate);
			WriteRaw(writer, SignatureAlgorithm);
			writer.WriteEncodedValue(DerTlv.Encode(3, SignatureValue.Value));
			writer.PopSequence();
		}
	}

	/// <summary>A parsed certificate (Structure, also Certificate).</summary>
	internal partial class CertificateParser : DerValue
	{
		public CertificateWrapper Structure = new CertificateWrapper();

		public CertificateParser() { expectedTag = 0x30; }

		public CertificateWrapper Certificate { get { return Structure; } set { Structure = value; } }

		public override int ParseAt(byte[] data, int offset)
		{
			Structure = new CertificateWrapper();
			int end = Structure.ParseAt(data, offset);
			isComplete = Structure.isComplete;
			headerLength = Structure.headerLength;
			contentLength = Structure.contentLength;
			content = Structure.content;
			return end;
		}

		public override void Encode(DerEncoder encoder) { Structure.Encode(encoder); }
		public new void Decode(byte[] data) { DecodeExact(data); }
		public byte[] GetEncoded() { return Structure.GetEncoding(); }
	}

	/// <summary>Attributes of a certification request ([0] IMPLICIT SET OF Attribute).</summary>
	internal class RequestAttributes : DerValue
	{
		public IList Items = new ScpIO.ObjectList();

		public RequestAttributes() { expectedTag = 0xA0; encoded = false; }
	}

	/// <summary>CertificationRequestInfo.</summary>
	internal class RequestInfoValue : Asn1Record
	{
		public Asn1Integer2 Version = new Asn1Integer2();
		public X509NameValue Subject = new X509NameValue();
		public PublicKeyInfoValue PublicKeyInfo = new PublicKeyInfoValue();
		public RequestAttributes Attributes = new RequestAttributes();

		public RequestInfoValue() : base(0x30) { }

		protected override void Read(byte[] element)
		{
			AsnReader seq = new AsnReader(element, AsnEncodingRules.BER).ReadSequence();
			Version.Number = (int)seq.ReadInteger();
			Subject.DecodeExact(seq.ReadEncodedValue().ToArray());
			PublicKeyInfo = new PublicKeyInfoValue(seq.ReadEncodedValue().ToArray());
			Attributes = new RequestAttributes();
			if (seq.HasData)
			{
				Attributes.Present = true;
				AsnReader attributes = seq.ReadSetOf(new Asn1Tag(TagClass.ContextSpecific, 0));
				while (attributes.HasData) Attributes.Items.Add(attributes.ReadEncodedValue().ToArray());
			}
		}

		protected override void Write(AsnWriter writer)
		{
			writer.PushSequence();
			writer.WriteInteger(Version.Number);
			WriteRaw(writer, Subject);
			writer.WriteEncodedValue(PublicKeyInfo.EncodedSpki);
			writer.PushSetOf(new Asn1Tag(TagClass.ContextSpecific, 0));
			if (Attributes.Present)
			{
				foreach (object item in Attributes.Items)
				{
					byte[] raw = item as byte[];
					DerValue value = item as DerValue;
					if (raw == null && value != null) raw = value.GetEncoding();
					if (raw != null) writer.WriteEncodedValue(raw);
				}
			}
			writer.PopSetOf(new Asn1Tag(TagClass.ContextSpecific, 0));
			writer.PopSequence();
		}
	}

	/// <summary>PKCS#10 CertificationRequest.</summary>
	internal class CertificateRequest : Asn1Record
	{
		public RequestInfoValue Info = new RequestInfoValue();
		public AlgorithmIdentifier2 SignatureAlgorithm = new AlgorithmIdentifier2();
		public DerValue SignatureValue = new DerValue();

		public CertificateRequest() : base(0x30) { SignatureValue.SetTag(3); }

		protected override void Read(byte[] element)
		{
			AsnReader seq = new AsnReader(element, AsnEncodingRules.BER).ReadSequence();
			Info.DecodeExact(seq.ReadEncodedValue().ToArray());
			SignatureAlgorithm.DecodeExact(seq.ReadEncodedValue().ToArray());
			int unused;
			byte[] bits = seq.ReadBitString(out unused);
			byte[] value = new byte[bits.Length + 1];
			value[0] = (byte)unused;
			Array.Copy(bits, 0, value, 1, bits.Length);
			SignatureValue.Value = value;
		}

		protected override void Write(AsnWriter writer)
		{
			writer.PushSequence();
			WriteRaw(writer, Info);
			WriteRaw(writer, SignatureAlgorithm);
			writer.WriteEncodedValue(DerTlv.Encode(3, SignatureValue.Value));
			writer.PopSequence();
		}
	}

	/// <summary>X.509 Extension: ExtensionId, Critical (BOOLEAN, optional) and ExtensionValue.</summary>
	internal class Asn1Extension : Asn1Record
	{
		public Asn1ObjectIdentifier ExtensionId = new Asn1ObjectIdentifier();
		public DerValue Critical = new DerValue();
		public Asn1OctetString ExtensionValue = new Asn1OctetString();

		public Asn1Extension() : base(0x30)
		{
			Critical.SetTag(1);
			Critical.SetPresent(false);
		}

		protected override void Read(byte[] element)
		{
			AsnReader seq = new AsnReader(element, AsnEncodingRules.BER).ReadSequence();
			ExtensionId.Oid = seq.ReadObjectIdentifier();
			if (seq.PeekTag().HasSameClassAndValue(Asn1Tag.Boolean))
			{
				Critical.Value = new byte[] { (byte)(seq.ReadBoolean() ? 0xFF : 0) };
			}
			ExtensionValue.Value = seq.ReadOctetString();
		}

		protected override void Write(AsnWriter writer)
		{
			writer.PushSequence();
			writer.WriteObjectIdentifier(ExtensionId.Oid);
			if (Critical.Present && Critical.Value.Length > 0 && Critical.Value[0] != 0) writer.WriteBoolean(true);
			writer.WriteOctetString(ExtensionValue.Value);
			writer.PopSequence();
		}
	}

	/// <summary>Extensions: SEQUENCE OF Extension.</summary>
	internal class ExtensionList : Asn1Record
	{
		public List<Asn1Extension> Extensions = new List<Asn1Extension>();

		public ExtensionList() : base(0x30) { }

		public void Add(Asn1Extension extension) { Extensions.Add(extension); }
		public int Count { get { return Extensions.Count; } }
		public Asn1Extension this[int index] { get { return Extensions[index]; } }

		protected override void Read(byte[] element)
		{
			Extensions.Clear();
			AsnReader seq = new AsnReader(element, AsnEncodingRules.BER).ReadSequence();
			while (seq.HasData)
			{
				Asn1Extension extension = new Asn1Extension();
				extension.DecodeExact(seq.ReadEncodedValue().ToArray());
				Extensions.Add(extension);
			}
		}

		protected override void Write(AsnWriter writer)
		{
			writer.PushSequence();
			foreach (Asn1Extension e in Extensions) WriteRaw(writer, e);
			writer.PopSequence();
		}
	}

	/// <summary>AlgorithmIdentifier read with DerReader: AlgorithmOid, ParameterBytes and Parameters decoded by OID.</summary>
	internal partial class SignatureInfo
	{
		public string AlgorithmOid = "";
		public byte[] ParameterBytes = new byte[0];
		public object Parameters;

		public void Decode(DerReader reader)
		{
			reader.EnterSequence();
			AlgorithmOid = reader.ReadObjectIdentifier();
			ParameterBytes = reader.HasMoreElements() ? reader.ReadElement() : new byte[0];
			reader.ExitSequence();
			Parameters = null;
			if (ParameterBytes.Length > 0 && ParameterBytes[0] == 0x30)
			{
				if (AlgorithmOid == "1.2.840.113549.1.5.13")
				{
					Pbes2Parameters p = new Pbes2Parameters();
					p.Read(new DerReader(ParameterBytes));
					Parameters = p;
				}
				else if (AlgorithmOid.StartsWith("1.2.840.113549.1.12.1.", StringComparison.Ordinal))
				{
					PbeParameters2 p = new PbeParameters2();
					p.Read(new DerReader(ParameterBytes));
					Parameters = p;
				}
				else if (AlgorithmOid == "1.2.840.113549.1.1.10")
				{
					PssParameters p = new PssParameters();
					p.Read(new DerReader(ParameterBytes));
					Parameters = p;
				}
			}
		}

		public void Encode(Asn1Writer writer)
		{
			writer.BeginSequence();
			writer.WriteObjectIdentifier(AlgorithmOid);
			if (ParameterBytes != null && ParameterBytes.Length > 0) writer.WriteRaw(ParameterBytes);
			else writer.WriteRaw(new byte[] { 5, 0 });
			writer.EndSequence();
		}
	}

	/// <summary>PBKDF2-params: Salt, IterationCount, KeyLength, Prf.</summary>
	internal class Pbes2Derivation
	{
		public byte[] Salt = new byte[0];
		public int IterationCount;
		public int KeyLength;
		public SignatureInfo Prf = new SignatureInfo { AlgorithmOid = "1.2.840.113549.2.7" };

		public void Read(DerReader reader)
		{
			reader.EnterSequence();
			Salt = reader.ReadOctetString();
			IterationCount = reader.ReadInteger();
			if (reader.HasMoreElements() && reader.PeekTag() == 2) KeyLength = reader.ReadInteger();
			if (reader.HasMoreElements()) Prf.Decode(reader);
			reader.ExitSequence();
		}

		public void WriteTo(Asn1Writer writer)
		{
			writer.BeginSequence();
			writer.WriteOctetString(Salt);
			writer.WriteInteger(IterationCount);
			if (KeyLength > 0) writer.WriteInteger(KeyLength);
			if (Prf.AlgorithmOid != "1.2.840.113549.2.7") Prf.Encode(writer);
			writer.EndSequence();
		}
	}

	/// <summary>PBES2-params: KeyDerivationFunc with KeyDerivationParams, EncryptionScheme.</summary>
	internal partial class Pbes2Parameters
	{
		public SignatureInfo KeyDerivationFunc = new SignatureInfo { AlgorithmOid = "1.2.840.113549.1.5.12" };
		public Pbes2Derivation KeyDerivationParams = new Pbes2Derivation();
		public SignatureInfo EncryptionScheme = new SignatureInfo();

		public Pbes2Derivation KeyDerivation { get { return KeyDerivationParams; } set { KeyDerivationParams = value; } }

		public void Read(DerReader reader)
		{
			reader.EnterSequence();
			reader.EnterSequence();
			KeyDerivationFunc.AlgorithmOid = reader.ReadObjectIdentifier();
			KeyDerivationParams.Read(reader);
			reader.ExitSequence();
			EncryptionScheme.Decode(reader);
			reader.ExitSequence();
		}

		public void WriteTo(Asn1Writer writer)
		{
			writer.BeginSequence();
			writer.BeginSequence();
			writer.WriteObjectIdentifier(KeyDerivationFunc.AlgorithmOid);
			KeyDerivationParams.WriteTo(writer);
			writer.EndSequence();
			EncryptionScheme.Encode(writer);
			writer.EndSequence();
		}
	}

	/// <summary>PKCS#12 PBE parameters: Salt and Iterations.</summary>
	internal class PbeParameters2
	{
		public byte[] Salt = new byte[0];
		public int Iterations;

		public void Read(DerReader reader)
		{
			reader.EnterSequence();
			Salt = reader.ReadOctetString();
			Iterations = reader.ReadInteger();
			reader.ExitSequence();
		}
	}

	/// <summary>RSASSA-PSS parameters: hash, MaskHash (the MGF1 hash) and SaltLength.</summary>
	internal class PssParameters
	{
		public SignatureInfo HashAlgorithm = new SignatureInfo { AlgorithmOid = "1.3.14.3.2.26" };
		public SignatureInfo MaskHash = new SignatureInfo { AlgorithmOid = "1.3.14.3.2.26" };
		public int SaltLength = 20;

		public void Read(DerReader reader)
		{
			reader.EnterSequence();
			while (reader.HasMoreElements())
			{
				int tag = reader.PeekTag();
				reader.EnterTagged(tag);
				if (tag == 0xA0)
				{
					HashAlgorithm.Decode(reader);
				}
				else if (tag == 0xA1)
				{
					SignatureInfo mgf = new SignatureInfo();
					mgf.Decode(reader);
					SignatureInfo hash = new SignatureInfo();
					hash.Decode(new DerReader(mgf.ParameterBytes));
					MaskHash = hash;
				}
				else if (tag == 0xA2)
				{
					SaltLength = reader.ReadInteger();
				}
				else
				{
					reader.ReadElement();
				}
				reader.ExitTagged();
			}
			reader.ExitSequence();
		}
	}

	/// <summary>EncryptedPrivateKeyInfo read with DerReader: Algorithm and EncryptedData.</summary>
	internal partial class EncryptedPrivateKeyInfo3
	{
		public SignatureInfo Algorithm = new SignatureInfo();
		public byte[] EncryptedData = new byte[0];

		public void Read(DerReader reader)
		{
			reader.EnterSequence();
			Algorithm.Decode(reader);
			EncryptedData = reader.ReadOctetString();
			reader.ExitSequence();
		}

	}

	/// <summary>EncryptedContentInfo read with DerReader: EncryptionAlgorithm, EncryptedContent.</summary>
	internal partial class EncryptedContentInfo3
	{
		public string ContentType = "";
		public SignatureInfo EncryptionAlgorithm = new SignatureInfo();
		public DerValue EncryptedContent = new DerValue();

	}

	/// <summary>PKCS#7 EncryptedData inside an authenticated safe (ContentInfo).</summary>
	internal partial class EncryptedBag2
	{
		public int Version;
		public EncryptedContentInfo3 ContentInfo = new EncryptedContentInfo3();

		public void Read(DerReader reader)
		{
			reader.EnterSequence();
			Version = reader.ReadInteger();
			reader.EnterSequence();
			ContentInfo.ContentType = reader.ReadObjectIdentifier();
			ContentInfo.EncryptionAlgorithm.Decode(reader);
			if (reader.HasMoreElements())
			{
				byte[] element = reader.ReadElement();
				int tag, start, length;
				if (DerTlv.TryRead(element, 0, element.Length, out tag, out start, out length))
				{
					byte[] value = DerTlv.Slice(element, start, length);
					if ((tag & 0x20) != 0)
					{
						// Constructed (BER) octet string: concatenate the segments.
						System.IO.MemoryStream joined = new System.IO.MemoryStream();
						int p = 0;
						while (p < value.Length && DerTlv.TryRead(value, p, value.Length, out tag, out start, out length))
						{
							joined.Write(value, start, length);
							p = start + length;
						}
						value = joined.ToArray();
					}
					ContentInfo.EncryptedContent.Value = value;
				}
			}
			reader.ExitSequence();
			reader.ExitSequence();
		}
	}

	/// <summary>One ContentInfo of an authenticated safe: plain Data or EncryptedData.</summary>
	internal partial class SafeBag2
	{
		public byte[] Data;
		public EncryptedBag2 EncryptedData;

	}

	/// <summary>AuthenticatedSafe: SEQUENCE OF ContentInfo (Bags).</summary>
	internal partial class SafeBagCollection
	{
		public List<SafeBag2> Bags = new List<SafeBag2>();

		public void Read(DerReader reader)
		{
			reader.EnterSequence();
			while (reader.HasMoreElements())
			{
				reader.EnterSequence();
				string type = reader.ReadObjectIdentifier();
				SafeBag2 bag = new SafeBag2();
				if (reader.HasMoreElements())
				{
					reader.EnterTagged(0xA0);
					if (type == "1.2.840.113549.1.7.1")
					{
						bag.Data = reader.ReadOctetString();
					}
					else if (type == "1.2.840.113549.1.7.6")
					{
						bag.EncryptedData = new EncryptedBag2();
						bag.EncryptedData.Read(reader);
					}
					else
					{
						reader.ReadElement();
					}
					reader.ExitTagged();
				}
				reader.ExitSequence();
				Bags.Add(bag);
			}
			reader.ExitSequence();
		}

	}

	/// <summary>X.509 extension in the OCSP structures (raw encoding kept).</summary>
	internal class X509Extension
	{
		public string Oid = "";
		public bool Critical;
		public byte[] Value = new byte[0];

		public static void DecodeList(DerReader reader, List<X509Extension> list)
		{
			reader.EnterSequence();
			while (reader.HasMoreElements())
			{
				Asn1Extension e = new Asn1Extension();
				e.DecodeExact(reader.ReadElement());
				list.Add(new X509Extension { Oid = e.ExtensionId.Oid, Critical = e.Critical.Present, Value = e.ExtensionValue.Value });
			}
			reader.ExitSequence();
		}

		public static void EncodeList(List<X509Extension> list, Asn1Writer writer)
		{
			writer.BeginSequence();
			foreach (X509Extension x in list)
			{
				Asn1Extension e = new Asn1Extension();
				e.ExtensionId.Oid = x.Oid;
				if (x.Critical) e.Critical.Value = new byte[] { 0xFF };
				e.ExtensionValue.Value = x.Value;
				writer.WriteRaw(e.GetEncoding());
			}
			writer.EndSequence();
		}
	}

	/// <summary>OCSP CertID.</summary>
	internal class CertificateId
	{
		public SignatureInfo HashAlgorithm = new SignatureInfo { AlgorithmOid = "1.3.14.3.2.26" };
		public byte[] IssuerNameHash = new byte[0];
		public byte[] IssuerKeyHash = new byte[0];
		public byte[] SerialNumber = new byte[0];

		public void Decode(DerReader reader)
		{
			reader.EnterSequence();
			HashAlgorithm.Decode(reader);
			IssuerNameHash = reader.ReadOctetString();
			IssuerKeyHash = reader.ReadOctetString();
			SerialNumber = reader.ReadPrimitiveBytes();
			reader.ExitSequence();
		}

		public void Encode(Asn1Writer writer)
		{
			writer.BeginSequence();
			HashAlgorithm.Encode(writer);
			writer.WriteOctetString(IssuerNameHash);
			writer.WriteOctetString(IssuerKeyHash);
			writer.WritePrimitiveBytes(SerialNumber);
			writer.EndSequence();
		}
	}

	/// <summary>A certificate carried in an OCSP response (raw encoding).</summary>
	internal class CertificateEntry3
	{
		public byte[] Encoded = new byte[0];

		public void Decode(DerReader reader) { Encoded = reader.ReadElement(); }
		public void Encode(Asn1Writer writer) { writer.WriteRaw(Encoded); }
	}

	/// <summary>ResponderID byName.</summary>
	internal class ResponderName
	{
		public byte[] Name = new byte[0];

		public void Decode(DerReader reader) { Name = reader.ReadElement(); }
		public void Encode(Asn1Writer writer) { writer.WriteRaw(Name); }
	}

	/// <summary>RevokedInfo: revocation time (RevocationTime) and reason (RevocationReason).</summary>
	internal partial class RevokedInfo
	{
		public string RevocationTime = "";
		public int RevocationReason;
	}

	/// <summary>OCSP SingleResponse: CertId, status (CertStatus: 0 good, 1 revoked, 2 unknown), revocation info (Revocation), thisUpdate, nextUpdate.</summary>
	internal partial class OcspSingleResponse
	{
		public CertificateId CertId = new CertificateId();
		public int CertStatus;
		public RevokedInfo Revocation = new RevokedInfo();
		public string ThisUpdate = "";
		public string NextUpdate = "";
		public byte[] RawEncoding = new byte[0];

		public void Decode(DerReader reader)
		{
			reader.BeginCapture();
			reader.EnterSequence();
			CertId.Decode(reader);
			int tag = reader.PeekTag();
			if (tag == 0x80)
			{
				CertStatus = 0;
				reader.ReadElement();
			}
			else if (tag == 0xA1)
			{
				CertStatus = 1;
				reader.EnterTagged(tag);
				Revocation.RevocationTime = reader.ReadGeneralizedTime();
				if (reader.HasMoreElements())
				{
					reader.EnterTagged(0xA0);
					Revocation.RevocationReason = reader.ReadEnumerated();
					reader.ExitTagged();
				}
				reader.ExitTagged();
			}
			else
			{
				CertStatus = 2;
				reader.ReadElement();
			}
			ThisUpdate = reader.ReadGeneralizedTime();
			while (reader.HasMoreElements())
			{
				int t = reader.PeekTag();
				if (t == 0xA0)
				{
					reader.EnterTagged(t);
					NextUpdate = reader.ReadGeneralizedTime();
					reader.ExitTagged();
				}
				else
				{
					reader.ReadElement();
				}
			}
			reader.ExitSequence();
			RawEncoding = reader.EndCapture();
		}

		public void Encode(Asn1Writer writer)
		{
			writer.WriteRaw(RawEncoding);
		}
	}

	/// <summary>
	/// An OCSP request for one certificate (SetIssuer, SetCertificate and SetProxy give the issuer,
	/// the certificate and the proxy) and its response (ParseResponse parses it, GetResponses returns
	/// the single responses).
	/// </summary>
	internal partial class OcspRequest
	{
		private byte[] issuer;
		private byte[] certificate;
		private string proxy = "";
		private List<OcspSingleResponse> responses = new List<OcspSingleResponse>();

		public void SetIssuer(byte[] issuerDer) { issuer = issuerDer; }
		public void SetCertificate(byte[] certificateDer) { certificate = certificateDer; }
		public void SetProxy(string proxyAddress) { proxy = proxyAddress ?? ""; }
		public string GetProxy() { return proxy; }

		/// <summary>DER OCSPRequest with a SHA-1 CertID.</summary>
		public byte[] EncodeRequest()
		{
			X509Certificate2 issuerCert = X509CertificateLoader.LoadCertificate(issuer);
			X509Certificate2 cert = X509CertificateLoader.LoadCertificate(certificate);
			CertificateId id = new CertificateId();
			id.IssuerNameHash = SHA1.HashData(issuerCert.SubjectName.RawData);
			id.IssuerKeyHash = SHA1.HashData(issuerCert.PublicKey.EncodedKeyValue.RawData);
			id.SerialNumber = DerTlv.Encode(2, cert.GetSerialNumber().Reverse().ToArray());
			Asn1Writer writer = new Asn1Writer();
			writer.BeginSequence();
			writer.BeginSequence();
			writer.BeginSequence();
			writer.BeginSequence();
			id.Encode(writer);
			writer.EndSequence();
			writer.EndSequence();
			writer.EndSequence();
			writer.EndSequence();
			return writer.ToArray();
		}

		public void ParseResponse(byte[] responseData)
		{
			OcspResponse response = new OcspResponse();
			response.Decode(new DerReader(responseData));
			if (response.Status != 0 || response.ResponseBytes == null)
			{
				throw new EngineException(280, "OCSP request failed: " + response.GetStatusText());
			}
			responses = response.ResponseBytes.BasicResponse.ResponseData.Responses;
		}

		public List<OcspSingleResponse> GetResponses() { return responses; }
	}

	/// <summary>A certificate chain as DER: SEQUENCE OF Certificate (Certificates holds CertificateWrapper entries).</summary>
	internal partial class ChainBuilder
	{
		public ScpIO.ObjectList Certificates = new ScpIO.ObjectList();

		public void Decode(byte[] data)
		{
			Certificates.Clear();
			AsnReader reader = new AsnReader(data, AsnEncodingRules.BER);
			AsnReader seq = reader.ReadSequence();
			while (seq.HasData)
			{
				CertificateWrapper wrapper = new CertificateWrapper();
				wrapper.DecodeExact(seq.ReadEncodedValue().ToArray());
				Certificates.Add(wrapper);
			}
		}

		public byte[] GetEncoding()
		{
			AsnWriter writer = new AsnWriter(AsnEncodingRules.DER);
			writer.PushSequence();
			foreach (object item in Certificates) writer.WriteEncodedValue(((CertificateWrapper)item).GetEncoding());
			writer.PopSequence();
			return writer.Encode();
		}
	}

	/// <summary>Chain validation status codes.</summary>
	internal static partial class ChainStatus
	{
		/// <summary>The chain is valid.</summary>
		public const uint ChainValid = 0;
		/// <summary>The chain could not be built to a trusted root.</summary>
		public const uint ChainNotTrusted = 0x800B010A;
		/// <summary>A certificate of the chain is not within its validity period (the value is CRYPT_E_REVOKED).</summary>
		public const uint ChainNotTimeValid = 0x80092010;
	}

	/// <summary>Named certificate lists loaded from the platform stores or files, kept per process.</summary>
	internal sealed partial class CertificateCache
	{
		private static readonly Dictionary<string, List<NativeCertificate>> cache = new Dictionary<string, List<NativeCertificate>>();

		public static List<NativeCertificate> Lookup(string name)
		{
			lock (cache)
			{
				List<NativeCertificate> list;
				return cache.TryGetValue(name, out list) ? list : null;
			}
		}

		public static void Store(string name, List<NativeCertificate> list)
		{
			lock (cache) { cache[name] = list; }
		}

		/// <summary>Drops the cached lists of these names.</summary>
		public static void Remove(string[] names)
		{
			lock (cache)
			{
				foreach (string name in names) cache.Remove(name);
			}
		}
	}

	/// <summary>
	/// Distinguished names between their text form and their DER encoding (X500DistinguishedName).
	/// </summary>
	internal static class Base64Codec2
	{
		/// <summary>DER encoding of a distinguished name given as text ("CN=a, O=b").</summary>
		public static byte[] EncodeName(string text)
		{
			return PkcsCertificates.ParseDistinguishedName(text).RawData;
		}

		/// <summary>
		/// Text of a DER distinguished name. forward lists the RDNs in encoding order (most
		/// general first) instead of the usual most-specific-first order; semicolons separates
		/// them with ";" instead of ", ".
		/// </summary>
		public static string DecodeName(byte[] data, bool forward, bool semicolons)
		{
			if (data == null || data.Length == 0) return "";
			X500DistinguishedName name = new X500DistinguishedName(data);
			X500DistinguishedNameFlags flags = forward ? X500DistinguishedNameFlags.None : X500DistinguishedNameFlags.Reversed;
			if (semicolons) flags |= X500DistinguishedNameFlags.UseSemicolons;
			return name.Decode(flags);
		}
	}

	/// <summary>OpenSSL's legacy PEM key derivation (EVP_BytesToKey) with MD5 or another named hash.</summary>
	internal partial class PbkdfDeriver
	{
		private string hashName = "MD5";
		private byte[] password = new byte[0];
		private byte[] salt = new byte[0];

		public void SetHashAlgorithm(string name) { if (!string.IsNullOrEmpty(name)) hashName = name; }
		public void SetPassword(string value) { password = Encoding.UTF8.GetBytes(value ?? ""); }
		public void SetSalt(byte[] value) { salt = value ?? new byte[0]; }

		/// <summary>Fills key (and iv when given); iterations below 1 mean one hash round.</summary>
		public void DeriveKey(int iterations, byte[] key, byte[] iv, bool zeroIv)
		{
			int needed = key.Length + (iv == null ? 0 : iv.Length);
			byte[] output = new byte[needed];
			byte[] previous = new byte[0];
			int filled = 0;
			while (filled < needed)
			{
				HashCalculator h = HashCalculator.Create(hashName, null);
				h.Update(previous, 0, previous.Length);
				h.Update(password, 0, password.Length);
				h.Update(salt, 0, salt.Length);
				byte[] block = h.Finish();
				for (int i = 1; i < Math.Max(1, iterations); i++)
				{
					block = HashCalculator.Compute(hashName, block);
				}
				int n = Math.Min(block.Length, needed - filled);
				Array.Copy(block, 0, output, filled, n);
				filled += n;
				previous = block;
			}
			Array.Copy(output, key, key.Length);
			if (iv != null) Array.Copy(output, key.Length, iv, 0, iv.Length);
		}
	}

	/// <summary>PKCS#12 key derivation (RFC 7292 appendix B): key (ID 1), IV (ID 2) and MAC key (ID 3).</summary>
	internal partial class Pkcs12KeyDerivation
	{
		private byte[] salt = new byte[0];
		private string hashName = "SHA1";
		private byte[] password = new byte[2];

		public void SetSalt(byte[] value) { salt = value ?? new byte[0]; }
		public void SetHash(string name) { hashName = name; }

		/// <summary>The password as BMPString with two trailing zero bytes.</summary>
		public void SetPassword(string value)
		{
			string text = value ?? "";
			password = new byte[(text.Length + 1) * 2];
			Encoding.BigEndianUnicode.GetBytes(text, 0, text.Length, password, 0);
		}

		public byte[] DeriveKey(int iterations, int length) { return Derive(1, iterations, length); }
		public byte[] DeriveIv(int iterations, int length) { return Derive(2, iterations, length); }
		public byte[] DeriveMacKey(int iterations, int length) { return Derive(3, iterations, length); }

		private byte[] Derive(byte id, int iterations, int length)
		{
			int u = HashCalculator.Create(hashName, null).Length;
			int v = u <= 32 ? 64 : 128;
			byte[] d = new byte[v];
			for (int i = 0; i < v; i++) d[i] = id;
			byte[] s = Repeat(salt, v);
			byte[] p = Repeat(password, v);
			byte[] input = new byte[s.Length + p.Length];
			Array.Copy(s, input, s.Length);
			Array.Copy(p, 0, input, s.Length, p.Length);
			byte[] result = new byte[length];
			int filled = 0;
			while (true)
			{
				HashCalculator h = HashCalculator.Create(hashName, null);
				h.Update(d, 0, d.Length);
				h.Update(input, 0, input.Length);
				byte[] a = h.Finish();
				for (int i = 1; i < iterations; i++) a = HashCalculator.Compute(hashName, a);
				int n = Math.Min(a.Length, length - filled);
				Array.Copy(a, 0, result, filled, n);
				filled += n;
				if (filled >= length) return result;
				byte[] b = Repeat(a, v);
				for (int j = 0; j < input.Length / v; j++)
				{
					int carry = 1;
					for (int k = v - 1; k >= 0; k--)
					{
						int sum = (input[j * v + k] & 0xFF) + (b[k] & 0xFF) + carry;
						input[j * v + k] = (byte)sum;
						carry = sum >> 8;
					}
				}
			}
		}

		private static byte[] Repeat(byte[] data, int v)
		{
			if (data.Length == 0) return new byte[0];
			int length = v * ((data.Length + v - 1) / v);
			byte[] result = new byte[length];
			for (int i = 0; i < length; i++) result[i] = data[i % data.Length];
			return result;
		}
	}
}
