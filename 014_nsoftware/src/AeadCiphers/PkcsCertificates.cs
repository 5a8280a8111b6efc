/*
 * Turns certificate keys into .NET RSA and DSA parameter structs or curve key objects, writes them
 * as XML or PKCS#8 private-key structures, and encrypts or wraps private-key bytes with
 * password-derived keys. It also gathers trust anchors from the Windows certificate stores or from
 * PEM bundle files and checks a chain against them, with a separate path for each platform. Each
 * Get*Key method reads both halves of a certificate's key, drops whichever half is absent, and
 * hands the rest to the matching Build* method, which merges them and returns null when both are
 * missing. CertificateCache is shared by the store and file loaders and is also the lock around
 * file loading. CipherLock serializes cipher setup and transform.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ScpIO;

namespace AeadCiphers {
  internal partial class PkcsCertificates {
    /// <summary>
    /// Tag and size constants shared with the rest of the partial class. IsStringTag,
    /// CreateEncodedString and FormatAsn1Time compare against these values by number, so changing a
    /// value changes which tags those methods accept or emit.
    /// </summary>
    public const int UnsupportedTag = 99;
    public const int TagNone = 0;
    public const int TagBoolean = 1;
    public const int TagInteger = 2;
    public const int TagBitString = 3;
    public const int TagOctetString = 4;
    public const int TagNull = 5;
    public const int TagObjectIdentifier = 6;
    public const int TagObjectDescriptor = 7;
    public const int TagExternal = 8;
    public const int TagReal = 9;
    public const int TagEnumerated = 10;
    public const int Rsa2048KeySize = 11;
    public const int ShortKeyTypeId = 12;
    public const int MidKeyTypeId = 13;
    public const int EcKeyTypeId = 14;
    public const int TagReserved = 15;
    public const int AesBlockSize = 16;
    public const int TagSet = 17;
    public const int RandomPasswordLength = 18;
    public const int ChecksumKeyTypeId = 19;
    public const int SaltLength = 20;
    public const int LargeKeyTypeId = 21;
    public const int TagIa5String = 22;
    public const int Sha384KeyTypeId = 23;
    public const int TripleDesKeyLength = 24;
    public const int InvalidIndex = -1;

    /// <summary>
    /// Result codes, format selectors and bit flags used by callers elsewhere in the partial class.
    /// </summary>
    public const int CodeSuccess = 0;
    public const int CodeOne = 1;
    public const int CodeTwo = 2;
    public const int CodeThree = 3;
    public const int CodeFour = 4;
    public const int MaxByteValue = 255;

    public const int FormatZero = 0;
    public const int FormatOne = 1;

    public const int FlagOne = 1;
    public const int FlagTwo = 2;
    public const int FlagFour = 4;
    public const int FlagEight = 8;

    public const string EcdsaP256KeyType = "ecdsa-sha2-nistp256";
    public const string EcdsaP384KeyType = "ecdsa-sha2-nistp384";
    public const string EcdsaP521KeyType = "ecdsa-sha2-nistp521";

    public const string RsaKeyType = "ssh-rsa";
    public const string DssKeyType = "ssh-dss";
    public const string Ed25519KeyType = "ssh-ed25519";
    public const string Ed448KeyType = "ssh-ed448";
    public const string OpensshKeyV1Magic = "openssh-key-v1";
    /// <summary>
    /// Semicolon-separated list of bundle file locations, in the same format that
    /// LoadCertificatesFromFiles splits on ";".
    /// </summary>
    public const string CaBundlePaths = "/etc/ssl/ca-bundle.pem;/etc/pki/tls/certs/ca-bundle.crt;/etc/ssl/certs/ca-certificates.crt;/etc/pki/tls/cacert.pem";

    
    private const int LevelZero = 0;
    private const int LevelOne = 1;
    private const int LevelTwo = 2;
    private const int LevelThree = 3;
    private const int LevelFour = 4;
    private const int LevelFive = 5;
    private const int DefaultIterations = 100;

    /// <summary>
    /// True only for tag numbers in the set {2, 4, 6, 8, 11, 13, 14, 16, 18, 21, 99}, whether
    /// written as a named constant or as a literal. For example, 16 (AesBlockSize) returns true and
    /// 12 (ShortKeyTypeId) returns false.
    /// </summary>
    public static bool IsStringTag(int tag) {
      return (tag == UnsupportedTag || tag == LargeKeyTypeId || tag == 4 || tag == RandomPasswordLength || tag == Rsa2048KeySize || tag == 6 || tag == 2 || tag == EcKeyTypeId || tag == 8 || tag == MidKeyTypeId || tag == AesBlockSize);
    }

    /// <summary>
    /// The flag passed to the parser is true only when the tag is 23. FormatAsn1Time also emits 23
    /// for the two-digit-year form, so the two methods agree on which textual time layout the tag
    /// stands for.
    /// </summary>
    public static DateFormatter CreateEncodedString(int tag, string value) {
      return DateFormatter.ParseAsn1Time(value, tag == Sha384KeyTypeId).AsUtc();
    }

    /// <summary>
    /// Builds the sequence by passing the bytes that Base64Codec2.EncodeName produces from the text
    /// to DecodeExact.
    /// </summary>
    public static DistinguishedNameSequence DecodeBase64Buffer(string text) {
      DistinguishedNameSequence sequence = new DistinguishedNameSequence();
      sequence.DecodeExact(Base64Codec2.EncodeName(text));
      return sequence;
    }

    public static string ToBase64Text(DistinguishedNameSequence sequence) {
      return ToEncodedText(sequence, false);
    }

    /// <summary>
    /// ToBase64Text and BufferToText are thin wrappers around Base64Codec2.DecodeName. They differ
    /// only in which of DecodeName's two flags receives the caller's option.
    /// </summary>
    public static string ToEncodedText(DistinguishedNameSequence sequence, bool option) {
      return Base64Codec2.DecodeName(sequence.GetEncoding(), false, option);
    }

    /// <summary>
    /// Same conversion as BufferToText, but it starts from raw bytes instead of a sequence's
    /// encoding.
    /// </summary>
    public static string BytesToText(byte[] data, bool option) {
      return Base64Codec2.DecodeName(data, option, false);
    }

    public static string BufferToText(DistinguishedNameSequence sequence, bool option) {
      return Base64Codec2.DecodeName(sequence.GetEncoding(), option, false);
    }

    /// <summary>
    /// Tag 30 is the ASN.1 BMPString type, whose content is big-endian UTF-16. Every other tag goes
    /// through BufferHelper's default string decoding.
    /// </summary>
    private static string ReadStringValue(DerValue value) {
      if (value.expectedTag == 30) {
        return BufferHelper.GetString(value.content, "UTF-16BE");
      } else if (value.expectedTag == ShortKeyTypeId) {
        return BufferHelper.GetString(value.content);
      } else {
        return BufferHelper.GetString(value.content);
      }
    }

    /// <summary>
    /// Uses a two-digit-year layout for years before 2050 and a four-digit one from 2050 on, and
    /// reports the choice through tag[0]. Example: 2030-05-01 12:00:00 gives "300501120000Z" with
    /// tag 23, while 2050-01-01 00:00:00 gives "20500101000000Z" with tag 24. The DateTime is
    /// formatted as given, followed by Z. The tag array must have at least one element.
    /// </summary>
    public static string FormatAsn1Time(DateTime time, int[] tag) {
      string utcTime = time.ToString("yyMMddHHmmss", System.Globalization.DateTimeFormatInfo.InvariantInfo) + "Z";
      string generalizedTime = time.ToString("yyyyMMddHHmmss", System.Globalization.DateTimeFormatInfo.InvariantInfo) + "Z";
      if (time.Year < 2050) {
        tag[0] = Sha384KeyTypeId;
        return utcTime;
      }
      tag[0] = TripleDesKeyLength;
      return generalizedTime;
    }

    public static object GetRsaKeyParameters(NativeCertificate certificate) {
      return GetRsaKeyParametersCore(certificate, false);
    }

    /// <summary>
    /// When publicOnly is true the private key is never fetched, so the result holds only the
    /// public modulus and exponent.
    /// </summary>
    public static object GetRsaKeyParametersCore(NativeCertificate certificate, bool publicOnly) {
      IChannelBinding privateKey = (publicOnly) ? null : (IChannelBinding)certificate.GetPrivateKey();
      IHostKeyProvider publicKey = (IHostKeyProvider)certificate.GetPublicKey();

      // A certificate with no SubjectPublicKeyInfo bytes contributes no public half, even if
      // GetPublicKey returned an object.
      if (certificate.GetSubjectPublicKeyInfo().Length <= 0) {
        publicKey = null;
      }

      if (!certificate.HasPrivateKey()) {
        privateKey = null;
      }

      return BuildRsaParameters(privateKey, publicKey);
    }

    /// <summary>
    /// Returns a boxed RSAParameters, or null when neither half is present. The public half sets
    /// Modulus and Exponent. A private half then overwrites Modulus and adds D. Only a private key
    /// that is also an IPacketChannel supplies Exponent and the CRT fields P, Q, DP, DQ and
    /// InverseQ.
    /// </summary>
    public static object BuildRsaParameters(IChannelBinding privateKey, IHostKeyProvider publicKey) {
      if (privateKey == null && publicKey == null) {
        return null;
      }

      RSAParameters rSAParameters = new RSAParameters();
      
      if (publicKey != null) {
        rSAParameters.Modulus = ToByteArray(publicKey.GetModulus());
        rSAParameters.Exponent = ToByteArray(publicKey.GetPublicExponent());
      }
      // This block runs after the public one, so when both halves are present the private key's
      // modulus is the one kept.
      if (privateKey != null) {
        rSAParameters.Modulus = ToByteArray(privateKey.GetModulus());
        rSAParameters.D = ToByteArray(privateKey.GetPrivateExponent());
        // A private key without this interface yields parameters with only Modulus and D from the
        // private side. Exponent is then set only if a public half was also given.
        if (privateKey is IPacketChannel) {
          IPacketChannel fullKey = (IPacketChannel)privateKey;
          rSAParameters.Exponent = ToByteArray(fullKey.GetPublicExponent());
          rSAParameters.P = ToByteArray(fullKey.GetPrimeP());
          rSAParameters.Q = ToByteArray(fullKey.GetPrimeQ());
          rSAParameters.DP = ToByteArray(fullKey.GetPrimeExponentP());
          rSAParameters.DQ = ToByteArray(fullKey.GetPrimeExponentQ());
          rSAParameters.InverseQ = ToByteArray(fullKey.GetCrtCoefficient());
        }
      }
      return rSAParameters;
    }

    /// <summary>
    /// Same filtering as the RSA path: the public half is dropped when the SubjectPublicKeyInfo is
    /// empty, and the private half is dropped when the certificate reports no private key.
    /// </summary>
    public static object GetDsaKeyObject(NativeCertificate certificate) {
      IKeyProvider pri = (IKeyProvider)certificate.GetPrivateKey();
      IKeyMaterialProvider pub = (IKeyMaterialProvider)certificate.GetPublicKey();

      if (certificate.GetSubjectPublicKeyInfo().Length <= 0) {
        pub = null;
      }

      if (!certificate.HasPrivateKey()) {
        pri = null;
      }

      return BuildDsaParameters(pri, pub);
    }

    /// <summary>
    /// Returns a boxed DSAParameters, or null when both halves are missing. Y comes from the public
    /// half and X from the private half. P, G and Q come from whichever half supplied domain
    /// parameters last.
    /// </summary>
    public static object BuildDsaParameters(IKeyProvider privateKey, IKeyMaterialProvider publicKey) {
      if (privateKey == null && publicKey == null) {
        return null;
      }

      DSAParameters dSAParameters = new DSAParameters();
      IResourceProvider domain = null;

      if (publicKey != null) {
        dSAParameters.Y = ToByteArray(publicKey.GetY());
        domain = publicKey.GetParams();
      }
      // Checked after the public half, so the private key's domain parameters take precedence when
      // both are present.
      if (privateKey != null) {
        dSAParameters.X = ToByteArray(privateKey.GetX());
        domain = privateKey.GetParams();
      }
      // If neither half returned domain parameters, P, G and Q stay null. The XML writer then
      // omits them because it skips null values.
      if (domain != null) {
        dSAParameters.P = ToByteArray(domain.GetP());
        dSAParameters.G = ToByteArray(domain.GetG());
        dSAParameters.Q = ToByteArray(domain.GetQ());
      }
      
      return dSAParameters;
    }

    public static object GetEcKeyObject(NativeCertificate certificate) {
      return GetEcKeyObjectCore(certificate, false);
    }

    /// <summary>
    /// publicOnly works as in GetRsaKeyParametersCore: the private key is not read at all.
    /// </summary>
    public static object GetEcKeyObjectCore(NativeCertificate certificate, bool publicOnly) {
      IKeyPairProvider privateKey = (publicOnly) ? null : (IKeyPairProvider)certificate.GetPrivateKey();
      ISshSession publicKey = (ISshSession)certificate.GetPublicKey();

      if (certificate.GetSubjectPublicKeyInfo().Length <= 0) {
        publicKey = null;
      }

      if (!certificate.HasPrivateKey()) {
        privateKey = null;
      }

      return BuildEcParameters(privateKey, publicKey);
    }

    /// <summary>
    /// Builds an EcdsaKey from a private scalar, a public point or both. Each value is padded to
    /// the curve's field size, so big-endian integers that lost leading zero bytes regain a fixed
    /// length.
    /// </summary>
    public static object BuildEcParameters(IKeyPairProvider privateKey, ISshSession publicKey) {
      if (privateKey == null && publicKey == null) {
        return null;
      }

      EcdsaKey oSKeyProp = new EcdsaKey();
      KeyPairInfo keyPairInfo = null;
      // -1 marks "curve not identified yet". The private key's parameters are tried first, and the
      // public key's only if that fails.
      int eCAlgorithm = -1;

      if (privateKey != null) {
        keyPairInfo = privateKey.GetKeyInfo();
        eCAlgorithm = EcKeyData.GetCurveIdFromParameters(keyPairInfo);
        oSKeyProp.PrivateKey = EcdsaKey.PadTo(ToByteArray(privateKey.GetKeyPair()), EcdsaKey.GetFieldSize(eCAlgorithm));
      }

      if (publicKey != null) {
        keyPairInfo = publicKey.GetKeyInfo();
        if (eCAlgorithm == -1) {
          eCAlgorithm = EcKeyData.GetCurveIdFromParameters(keyPairInfo);
        }

        oSKeyProp.X = EcdsaKey.PadTo(ToByteArray(publicKey.GetSessionState().GetX()), EcdsaKey.GetFieldSize(eCAlgorithm));
        oSKeyProp.Y = EcdsaKey.PadTo(ToByteArray(publicKey.GetSessionState().GetY()), EcdsaKey.GetFieldSize(eCAlgorithm));
      }
      // keyPairInfo is non-null whenever either half was present, so an unrecognized curve always
      // ends in error 280 instead of returning a key without a CurveId.
      if (keyPairInfo != null) {
        if (eCAlgorithm == -1) {
          throw new EngineException(280, "Error decoding key: Unsupported EC algorithm.");
        }
        oSKeyProp.CurveId = eCAlgorithm;
      }
      return oSKeyProp;
    }

    public static object GetEdKeyObject(NativeCertificate certificate) {
      EdDsaPrivateKey pri = (EdDsaPrivateKey)certificate.GetPrivateKey();
      EdDsaPublicKey pub = (EdDsaPublicKey)certificate.GetPublicKey();

      if (certificate.GetSubjectPublicKeyInfo().Length <= 0) {
        pub = null;
      }

      if (!certificate.HasPrivateKey()) {
        pri = null;
      }

      return BuildEdParameters(pri, pub);
    }

    /// <summary>
    /// For EdDSA keys the private and public bytes are copied as returned, with no padding. The
    /// curve id comes from the private key if present, otherwise from the public key.
    /// </summary>
    public static object BuildEdParameters(EdDsaPrivateKey privateKey, EdDsaPublicKey publicKey) {
      if (privateKey == null && publicKey == null) {
        return null;
      }

      EcdsaKey oSKeyProp = new EcdsaKey();
      EdDsaCurve algorithm = null;
      int eCAlgorithm = -1;

      if (privateKey != null) {
        algorithm = privateKey.GetCurve();
        eCAlgorithm = algorithm.GetCurveId();
        oSKeyProp.PrivateKey = privateKey.GetPrivateBytes();
      }

      if (publicKey != null) {
        algorithm = publicKey.GetCurve();
        if(eCAlgorithm == -1) {
          eCAlgorithm = algorithm.GetCurveId();
        }        
        oSKeyProp.PublicKey = publicKey.GetKeyBytes();
      }

      // Reached when neither curve reported an id. An unknown curve is an error here instead of
      // producing a key with CurveId -1.
      if (eCAlgorithm == -1) {
        throw new EngineException(280, "Error decoding key: Unsupported EdDSA algorithm.");
      }
      oSKeyProp.CurveId = eCAlgorithm;

      return oSKeyProp;
    }

    /// <summary>
    /// Returns an empty string for a null certificate, for key types other than 1 (RSA) and 2
    /// (DSA), and when the certificate has neither key half.
    /// </summary>
    public static string ExportKeyXml(NativeCertificate certificate, bool includePrivate) {
      if (certificate == null) {
        return "";
      }
      // GetRsaKeyParameters passes publicOnly = false, so the private key is read even when
      // includePrivate is false. The XML writer then leaves those fields out.
      if (certificate.GetKeyType() == 1) {
        object rSAParameters = GetRsaKeyParameters(certificate);
        if (rSAParameters == null) {
          return "";
        } else {
          return RsaToXmlString((RSAParameters)rSAParameters, includePrivate);
        }
      }
      if (certificate.GetKeyType() == 2) {
        object dSAParameters = GetDsaKeyObject(certificate);
        if (dSAParameters == null) {
          return "";
        } else {
          return DsaToXmlString((DSAParameters)dSAParameters, includePrivate);
        }
      }
      return "";
    }

    /// <summary>
    /// The parameters are normalized through SignatureCodec before writing. Elements follow the
    /// .NET RSAKeyValue order (Modulus, Exponent, then P, Q, DP, DQ, InverseQ, D), and the private
    /// elements appear only when includePrivate is true.
    /// </summary>
    public static string RsaToXmlString(RSAParameters parameters, bool includePrivate) {
      HexDumpBuilder builder = new HexDumpBuilder();
      SignatureCodec.NormalizeRsa(ref parameters);
      builder.Append("<RSAKeyValue>");
      AppendXmlElement(builder, "Modulus", parameters.Modulus);
      AppendXmlElement(builder, "Exponent", parameters.Exponent);
      if (includePrivate) {
        AppendXmlElement(builder, "P", parameters.P);
        AppendXmlElement(builder, "Q", parameters.Q);
        AppendXmlElement(builder, "DP", parameters.DP);
        AppendXmlElement(builder, "DQ", parameters.DQ);
        AppendXmlElement(builder, "InverseQ", parameters.InverseQ);
        AppendXmlElement(builder, "D", parameters.D);
      }
      builder.Append("</RSAKeyValue>");
      return builder.Build();
    }

    /// <summary>
    /// Writes P, Q, G, Y and J, and X only when includePrivate is true. Any field that is null or
    /// empty after normalization is left out entirely instead of written as an empty element.
    /// </summary>
    public static string DsaToXmlString(DSAParameters parameters, bool includePrivate) {
      SignatureCodec.NormalizeDsa(ref parameters);
      HexDumpBuilder builder = new HexDumpBuilder();
      builder.Append("<DSAKeyValue>");
      AppendXmlElement(builder, "P", parameters.P);
      AppendXmlElement(builder, "Q", parameters.Q);
      AppendXmlElement(builder, "G", parameters.G);
      AppendXmlElement(builder, "Y", parameters.Y);
      AppendXmlElement(builder, "J", parameters.J);
      if (includePrivate) {
        AppendXmlElement(builder, "X", parameters.X);
      }
      builder.Append("</DSAKeyValue>");
      return builder.Build();
    }

    /// <summary>
    /// Skipping null and zero-length values is what lets partial parameter sets (public only, or
    /// DSA without J) produce valid XML.
    /// </summary>
    private static void AppendXmlElement(HexDumpBuilder builder, string name, byte[] value) {
      if (value != null && value.Length != 0) {
        builder.Append("<" + name + ">");
        builder.Append(BufferHelper.GetString(BufferHelper.EncodeBase64(value, false)));
        builder.Append("</" + name + ">");
      }
    }
    /// <summary>
    /// Passes null through, so a key component that is absent stays null in the resulting parameter
    /// struct.
    /// </summary>
    private static byte[] ToByteArray(Asn1Integer value) {
      if (value == null) {
        return null;
      }
      return value.ToByteArray();
    }

    /// <summary>
    /// Copies each certificate's raw DER into a NativeCertificate. Any exception is swallowed, so a
    /// store that cannot be opened gives an empty list. A failure partway through keeps the
    /// certificates already added. The finally block closes the store whenever it was created.
    /// </summary>
    private static List<NativeCertificate> LoadCertificatesFromStore(string storeName, StoreLocation location) {
      X509Store x509Store = null;
      List<NativeCertificate> list = new List<NativeCertificate>();
      try
      {
        x509Store = new X509Store(storeName, location);
        // Read-only access is enough here, because the store is only enumerated.
        x509Store.Open(OpenFlags.ReadOnly);
        X509Certificate2Collection certificates = x509Store.Certificates;
        foreach (X509Certificate2 item in certificates)
        {
          list.Add(new NativeCertificate(item.RawData));
        }
      }
      catch (Exception)
      {
      }
      finally
      {
        x509Store?.Close();
      }
      return list;
    }

    /// <summary>
    /// Results are cached under a separate key for each includeMachineStore value, so the two
    /// variants never share a list. After the first call, the cached list is returned as is.
    /// </summary>
    public static List<NativeCertificate> GetWindowsIntermediateCas(bool includeMachineStore) {
      string cacheKey = includeMachineStore ? "WINDOWS_INTERMEDIATE_CAS_MACHINE" : "WINDOWS_INTERMEDIATE_CAS";
      List<NativeCertificate> list = CertificateCache.Lookup(cacheKey);
      if (list != null) {
        return list;
      }
      list = new List<NativeCertificate>();
      // On macOS nothing is loaded, but the empty list is still stored, so later calls return it
      // from the cache without trying again.
      if (!EmptyBytes.IsMacOS()) {
        list.AddRange(LoadCertificatesFromStore("CA", StoreLocation.CurrentUser));
        if (includeMachineStore) {
          // Current-user certificates come first, then machine ones. A certificate present in both
          // stores appears twice.
          list.AddRange(LoadCertificatesFromStore("CA", StoreLocation.LocalMachine));
        }
      }
      CertificateCache.Store(cacheKey, list);
      return list;
    }

    /// <summary>
    /// Same caching and platform rules as GetWindowsIntermediateCas, but reading the "Root" stores.
    /// </summary>
    public static List<NativeCertificate> GetWindowsTrustedRootCas(bool includeMachineStore) {
      string cacheKey = includeMachineStore ? "WINDOWS_TRUSTED_ROOT_CAS_MACHINE" : "WINDOWS_TRUSTED_ROOT_CAS";
      List<NativeCertificate> list = CertificateCache.Lookup(cacheKey);
      if (list != null) {
        return list;
      }
      list = new List<NativeCertificate>();
      if (!EmptyBytes.IsMacOS()) {
        list.AddRange(LoadCertificatesFromStore("Root", StoreLocation.CurrentUser));
        if (includeMachineStore) {
          list.AddRange(LoadCertificatesFromStore("Root", StoreLocation.LocalMachine));
        }
      }
      CertificateCache.Store(cacheKey, list);
      return list;
    }

    /// <summary>
    /// Loads every certificate from each file in a semicolon-separated list and returns them
    /// concatenated in file order. Missing files and files that fail to parse add nothing.
    /// </summary>
    public static List<NativeCertificate> LoadCertificatesFromFiles(string fileList) {
      // Holding the cache object as a lock keeps removal, lookup and storing for one call from
      // interleaving with another call.
      lock (CertificateCache) {
        List<NativeCertificate> list = new List<NativeCertificate>();
        string[] paths = BufferHelper.SplitList(fileList, ";", true, false);
        // Cache entries are removed under the names as listed. After link resolution below, the
        // lookups and stores use the resolved path.
        CertificateCache.Remove(paths);
        for (int i = 0; i < paths.Length; i++) {
          string path = paths[i];

          FileInfo fileInfo = new FileInfo(path);
          // For a symbolic link, the target is joined with the link's directory. Path.Combine
          // returns the target unchanged when it is already rooted, so absolute targets are kept
          // as they are.
          if (!BufferHelper.IsEmpty(fileInfo.LinkTarget)) {
            path = Path.Combine(fileInfo.DirectoryName ?? "", fileInfo.LinkTarget);
          }

          LocalFileInfo localFile = new LocalFileInfo(path);
          if (!localFile.Exists()) {
            continue;
          }
          // A cache hit reuses the certificates parsed earlier for this path instead of reading
          // the file again.
          List<NativeCertificate> cached = CertificateCache.Lookup(path);
          if (cached != null)
          {
            list.AddRange(cached);
          }
          else
          {
            // The list is stored only after every entry parses. If parsing throws, nothing is
            // cached for this path and the file is read again on the next call.
            cached = new List<NativeCertificate>();
            try
            {
              CertificateBundle bundle = new CertificateBundle();
              bundle.LoadFromBase64(path);
              ObjectList entries = bundle.GetAllCertificates();
              for (int j = 0; j < entries.GetCount(); j++)
              {
                CertificateParser certificate = ((CertificateEntry2)entries.GetAt(j)).Structure;
                cached.Add(new NativeCertificate(certificate.GetEncoded()));
              }
              CertificateCache.Store(path, cached);
              list.AddRange(cached);
            }
            catch (Exception)
            {
            }
          }
        }
        return list;
      }
    }
    
    /// <summary>
    /// Passes the encoded chain to CFLib.ClientTrustEvaluate and returns its code unchanged.
    /// ValidateCertificateChain treats 1 and 4 as trusted.
    /// </summary>
    internal static int EvaluateClientTrust(byte[][] chain) {
      return nsoftware.Sys.Internal.Public.CFLib.ClientTrustEvaluate(chain);
    }

    internal static bool IsCfAvailable() {
      return nsoftware.Sys.Internal.Public.CFLib.IsCFAvailable();
    }
    /// <summary>
    /// Returns true only when status[0] ends at 0. Arrays passed as null are replaced with local
    /// ones, so the caller sees no codes in that case. The chain must contain at least one
    /// certificate, because index 0 or the last index is read without a length check.
    /// </summary>
    public static bool ValidateCertificateChain(NativeCertificate[] chain, bool useNativeValidation, bool includeMachineStore, string caFiles, int[] status, int[] nativeStatus) {
      if (status == null) {
        status = new int[1];
      }

      // Marks the chain as untrusted up front. Each platform branch has to clear this value, and
      // on any platform where no branch applies the method returns false.
      status[0] = 32;

      if (EmptyBytes.IsWindows()) {
        if (useNativeValidation) {
          if (nativeStatus == null) {
            nativeStatus = new int[1];
          }
          // With native validation the status is reset to 0 and CheckPlatformChain alone decides
          // it, starting from the leaf certificate at index 0.
          status[0] = 0;

          CheckPlatformChain(chain[0].GetEncoded(), ref status[0], ref nativeStatus[0]);
        } else {
          // Without native validation only the last certificate in the chain is compared with the
          // trusted roots. Earlier links are not examined here.
          List<NativeCertificate> roots = GetWindowsTrustedRootCas(includeMachineStore);
          CheckTrustAnchor(chain[chain.Length - 1].GetEncoded(), roots, status);
        }
      } else if (EmptyBytes.IsMacOS()) {
        // If this check fails, status stays at 32 and the method returns false.
        if (IsCfAvailable()) {
          byte[][] encoded = new byte[chain.Length][];
          int result;
          for (result = TagNone; result < chain.Length; result++) {
            encoded[result] = chain[result].GetEncoded();
          }
          result = EvaluateClientTrust(encoded);
          // Result codes 1 and 4 become 0, which means trusted. Any other code is stored as the
          // status. For example, a result of 5 leaves status[0] = 5 and returns false.
          status[TagNone] = ((result == LevelOne || result == LevelFour) ? TagNone : result);
        }
      } else if (System.Environment.OSVersion.Platform == PlatformID.Unix && !BufferHelper.IsEmpty(caFiles)) {
        // Reached only on Unix with a non-empty caFiles list. Unix with no list keeps the initial
        // 32 and fails.
        List<NativeCertificate> anchors = LoadCertificatesFromFiles(caFiles);
        CheckTrustAnchor(chain[chain.Length - 1].GetEncoded(), anchors, status);
      }
      return status[TagNone] == TagNone;
    }

    /// <summary>
    /// Clears the untrusted bit when certificateData either equals an anchor byte for byte or is
    /// issued by an anchor whose signature over it verifies. Otherwise status is left as it was.
    /// </summary>
    public static void CheckTrustAnchor(byte[] certificateData, List<NativeCertificate> anchors, int[] status) {
      for (int i = 0; i < anchors.Count; i++) {
        byte[] value = anchors[i].GetEncoded();
        if (ByteQueue2.BytesEqual(certificateData, value)) {
          // -33 is the bitwise complement of 32, so this clears only that bit. For a status of 32
          // the result is 32 & -33 = 0.
          status[TagNone] &= -33;
          return;
        }
      }
      // Parsed only after no exact match is found, so identical anchors skip both parsing and
      // signature work.
      NativeCertificate certificate = new NativeCertificate(certificateData);
      for (int j = 0; j < anchors.Count; j++) {
        // The name match only narrows the candidates. Trust is granted only after the signature
        // check succeeds, and several anchors with the same subject are tried in turn.
        if (certificate.GetIssuer().Equals(anchors[j].GetSubject())) {
          bool verified = false;
          try {
            // An exception during verification counts as not verified, and the loop moves on to
            // the next anchor.
            verified = VerifyCertificateSignature(certificateData, anchors[j].GetEncoded());
          } catch (Exception) {
          }
          if (verified) {
            status[TagNone] &= -33;
            return;
          }
        }
      }
    }

    /// <summary>
    /// Reads a whole file into a buffer sized from its length. An open failure is reported as error
    /// 303. Read failures and short reads are reported as error 305.
    /// </summary>
    public static byte[] ReadFileBytes(string path) {
      ReadOnlyFileStream stream = null;
      try {
        stream = new ReadOnlyFileStream(path);
      } catch (IOException) {
        string message = "Could not open file (" + path + ").";
        throw new EngineException(303, message);
      }
      LocalFileInfo fileInfo = new LocalFileInfo(path);
      // A zero-length file gives an empty buffer. Read is then called with a count of 0, returns
      // 0, and the method returns the empty array.
      byte[] buffer = new byte[(int)fileInfo.Length];
      int read = TagNone;
      int offset = TagNone;
      try {
        // Stops when Read returns 0. That happens either at end of file or once offset reaches the
        // buffer length, because the remaining count is then 0.
        while ((read = stream.Read(buffer, offset, buffer.Length - offset)) > 0 && offset < buffer.Length) {
          offset += read;
        }
      } catch (IOException) {
        throw new EngineException(305, "Could not read file contents (" + path + ").");
      }
      finally {
        try {
          stream.Close();
        } catch (IOException) {
        }
      }
      // A file that shrank after its length was taken leaves offset short of the buffer length,
      // and that is reported as unexpected EOF.
      if (offset < buffer.Length) {
        string message = "Could not read file contents: Reached unexpected EOF (" + path + ").";
        throw new EngineException(305, message);
      }
      return buffer;
    }

    /// <summary>
    /// Hashes the data with the named algorithm and returns the digest text-encoded through
    /// BufferHelper.Encode with mode 8. Null or empty input and a null digest both return an empty
    /// string.
    /// </summary>
    public static string DecryptKeyData(string algorithm, byte[] data) {
      if (data == null || data.Length == 0) {
        return "";
      }
      // If Hash throws, the exception is swallowed and this initial value is what gets encoded
      // below.
      byte[] digest = EmptyBytes.Empty;
      try {
        digest = CryptoEngine.Hash(algorithm, data);
        if (digest == null) {
          return "";
        }
      } catch (Exception) {
      }
      return BufferHelper.GetString(BufferHelper.Encode(8, digest, TagNone, digest.Length));
    }

    /// <summary>
    /// Used for input that may or may not be PEM-armored: the first PEM block's bytes are returned
    /// when parsing succeeds, and the input is returned unchanged when it does not.
    /// </summary>
    protected internal static byte[] UnwrapEnvelope(byte[] data) {
      ObjectList headers = new ObjectList();
      ObjectList labels = new ObjectList();
      ObjectList blocks = new ObjectList();
      if (ParsePemBlocks(BufferHelper.GetString(data), headers, labels, blocks)) {
        return (byte[])blocks[0];
      }
      return data;
    }

    /// <summary>
    /// Input that BufferHelper.IsBinary rejects is decoded with BufferHelper.Decode mode 1. Binary
    /// input is returned as is.
    /// </summary>
    public static byte[] EnsureSignedInteger(byte[] value) {
      if (!BufferHelper.IsBinary(value)) {
        value = BufferHelper.Decode(LevelOne, value);
      }
      return value;
    }

    public static byte[] EncryptPrivateKey(byte[] data, string password, string algorithm, byte[] salt, bool zeroIv) {
      return EncryptPrivateKeyCore(data, password, algorithm, salt, zeroIv, null, TagNone, null);
    }

    /// <summary>
    /// A null algorithm or "none" returns data untouched. Otherwise the cipher and key length
    /// follow from the name, the key is derived from the password, and the data is transformed in
    /// place of the original. All failures except FIPS error 9999 are rethrown as error 271.
    /// </summary>
    public static byte[] EncryptPrivateKeyCore(byte[] data, string password, string algorithm, byte[] salt, bool zeroIv, string kdfName, int iterations, byte[] iv) {
      if (algorithm != null && !BufferHelper.EqualsIgnoreCase(algorithm, "none")) {
        CryptoEngine engine = new CryptoEngine();
        byte[] key = null;
        byte[] zeroIvBytes = null;
        string cipherName = "";
        int keyLength = TagNone;
        bool splitKey = false;
        PaddingMode padding = PaddingMode.None;
        // These three 3DES names are compared case-sensitively, while the AES, DES and RC2 names
        // ignore case. Only DES-EDE3-CBC uses PKCS7 padding; 3des-cbc and the CFB variant use
        // none.
        if (algorithm.Equals("DES-EDE3-CBC") || algorithm.Equals("3des-cbc") || algorithm.Equals("DES-EDE3-CFB")) {
          cipherName = "3des";
          keyLength = TripleDesKeyLength;
          if (algorithm.Equals("DES-EDE3-CBC")) {
            padding = PaddingMode.PKCS7;
          }
        } else if (BufferHelper.EqualsIgnoreCase(algorithm, "AES-128-CBC")) {
          cipherName = "aes";
          keyLength = AesBlockSize;
          padding = PaddingMode.PKCS7;
        } else if (BufferHelper.EqualsIgnoreCase(algorithm, "AES-256-CBC")) {
          cipherName = "aes";
          keyLength = 32;
          padding = PaddingMode.PKCS7;
        } else if (BufferHelper.EqualsIgnoreCase(algorithm, "DES-CBC") || BufferHelper.EqualsIgnoreCase(algorithm, "RC2-CBC")) {
          cipherName = (BufferHelper.EqualsIgnoreCase(algorithm, "DES-CBC") ? "des" : "rc2");
          keyLength = AesBlockSize;
          padding = PaddingMode.PKCS7;
          splitKey = true;
        } else {
          string message = "Cannot open certificate store: Unknown algorithm identifier \"" + algorithm + "\".";
          throw new EngineException(271, message);
        }
        key = new byte[keyLength];
        // The zero IV is 8 bytes, the 3DES and DES block size.
        if (zeroIv) {
          zeroIvBytes = new byte[8];
        }
        try {
          byte[] saltBytes = salt;
          // A KDF name containing "hmac" selects PBKDF2 with the given iterations and the full
          // salt. Any other name, or none, falls back to the PbkdfDeriver path, which is refused
          // in FIPS mode.
          if (!BufferHelper.IsEmpty(kdfName) && kdfName.Contains("hmac")) {
            key = CryptoEngine.DeriveKeyPbkdf2(kdfName, BufferHelper.GetBytes(password), saltBytes, iterations, key.Length);
          } else {
            if (EmptyBytes.FipsMode) {
              throw new EngineException(9999, "PBKDF1 is not supported in FIPS mode");
            }

            // Only the first 8 salt bytes feed the deriver. The untruncated salt can still serve
            // as the IV below.
            if (salt != null && salt.Length > 8) {
              saltBytes = BufferHelper.Copy(salt, TagNone, 8);
            }
            PbkdfDeriver deriver = new PbkdfDeriver();
            if (kdfName != null) {
              deriver.SetHashAlgorithm(kdfName);
            }
            deriver.SetPassword(password);
            deriver.SetSalt(saltBytes);
            deriver.DeriveKey(iterations, key, null, zeroIv);
          }
          // Precedence for the IV, lowest first: zero or salt, then an explicit non-empty iv
          // argument, then the split key for DES and RC2.
          byte[] ivBytes = zeroIv ? zeroIvBytes : salt;
          if (iv != null && iv.Length != 0) {
            ivBytes = iv;
          }
          // Example for DES-CBC: 16 derived bytes d[0..15] give key d[0..7] and IV d[8..15],
          // replacing any IV chosen above.
          if (splitKey) {
            ivBytes = BufferHelper.Copy(key, 8, 8);
            key = BufferHelper.Copy(key, TagNone, 8);
          }
          // Cipher setup and transform run under CipherLock, so calls from different threads do
          // not overlap inside the crypto engine.
          lock (CipherLock) {            
            engine.InitCipher(cipherName, key, ivBytes, true, algorithm.EndsWith("CFB", StringComparison.OrdinalIgnoreCase) ? CipherMode.CFB : CipherMode.CBC, padding);
            data = engine.Transform(data, TagNone, data.Length, true);
          }
        } catch (Exception ex) {
          // The FIPS refusal keeps its own code so callers can tell it apart. Every other
          // exception is wrapped with the original as the inner exception.
          if (ex is EngineException && ((EngineException)ex).GetErrorCode() == 9999) {
            throw (EngineException)ex;
          }
          string message = "Cannot open certificate store: Could not decrypt data (" + EngineException.MessageOf(ex) + ").";
          throw new EngineException(ex, 271, message);
        }
      }
      return data;
    }

    /// <summary>
    /// Derives a 24-byte 3DES key from the password and at most the first 8 salt bytes, then runs a
    /// CBC/PKCS7 transform with the encrypt flag set to false. Any failure becomes error 271, and
    /// the original exception is not kept.
    /// </summary>
    public static byte[] EncryptWith3Des(byte[] data, string password, byte[] salt, bool zeroIv) {
      try {
        CryptoEngine engine = new CryptoEngine();
        byte[] key = new byte[TripleDesKeyLength];
        PbkdfDeriver deriver = new PbkdfDeriver();
        deriver.SetPassword(password);
        if (salt != null && salt.Length > 8) {
          deriver.SetSalt(BufferHelper.Copy(salt, TagNone, 8));
        } else {
          deriver.SetSalt(salt);
        }
        // The iteration argument is TagNone (0) here, unlike the caller-supplied count in
        // EncryptPrivateKeyCore.
        deriver.DeriveKey(TagNone, key, null, zeroIv);
        // Without zeroIv the full salt becomes the IV. With the 8-byte salt from WrapPemEncrypted,
        // salt and IV are the same bytes.
        byte[] iv = zeroIv ? new byte[8] : salt;
        engine.InitCipher("3des", key, iv, false, CipherMode.CBC, PaddingMode.PKCS7);
        data = engine.Transform(data, TagNone, data.Length, true);
      } catch (Exception ex) {
        string message = "Could not encrypt data (" + EngineException.MessageOf(ex) + ").";
        throw new EngineException(271, message);
      }
      return data;
    }

    /// <summary>
    /// Encrypts with a fresh random salt and writes that salt into the DEK-Info header, so a reader
    /// can rebuild both the key and the IV from the password and the header alone.
    /// </summary>
    public static byte[] WrapPemEncrypted(byte[] data, string label, string password) {
      byte[] salt = CryptoEngine.RandomBytes(8);
      byte[] encrypted = EncryptWith3Des(data, password, salt, false);
      // The blank line after the headers separates them from the armored body.
      string headers = "Proc-Type: 4,ENCRYPTED\r\nDEK-Info: DES-EDE3-CBC," + BufferHelper.GetString(BufferHelper.Encode(8, salt, true)) + "\r\n\r\n";
      return BufferHelper.Armor(encrypted, label, 5, 64, headers);
    }

    /// <summary>
    /// Builds an RSA private key (version 0, nine integers, no other-prime list) and places its DER
    /// encoding inside a PKCS#8 wrapper tagged with the rsaEncryption OID.
    /// </summary>
    private static PrivateKeyInfo2 RsaToAsnKeyInfo(RSAParameters parameters) {
      PrivateKeyInfoBuilder builder = new PrivateKeyInfoBuilder();
      // Each integer goes through PadPositiveInteger before encoding, so the values are treated as
      // unsigned magnitudes.
      builder.Version.Number = TagNone;
      builder.Modulus.Value = PadPositiveInteger(parameters.Modulus);
      builder.PublicExponent.Value = PadPositiveInteger(parameters.Exponent);
      builder.PrivateExponent.Value = PadPositiveInteger(parameters.D);
      builder.Prime1.Value = PadPositiveInteger(parameters.P);
      builder.Prime2.Value = PadPositiveInteger(parameters.Q);
      builder.Exponent1.Value = PadPositiveInteger(parameters.DP);
      builder.Exponent2.Value = PadPositiveInteger(parameters.DQ);
      builder.Coefficient.Value = PadPositiveInteger(parameters.InverseQ);
      builder.OtherPrimeInfos.encoded = false;
      return new PrivateKeyInfo2 {
        Version = {
          Number = TagNone
        },
        AlgorithmId = {
          Algorithm = {
            Oid = "1.2.840.113549.1.1.1"
          }
        },
        PrivateKey = {
          Value = builder.GetEncoding()
        },
        Attributes = {
          encoded = true
        }
      };
    }

    /// <summary>
    /// DSA domain parameters (P, Q, G) go into the algorithm identifier, and only the private value
    /// X is encoded as the key payload.
    /// </summary>
    private static PrivateKeyInfo2 DsaToAsnKeyInfo(DSAParameters parameters) {
      DsaParameterBuilder domain = new DsaParameterBuilder();
      domain.G.Value = PadPositiveInteger(parameters.G);
      domain.P.Value = PadPositiveInteger(parameters.P);
      domain.Q.Value = PadPositiveInteger(parameters.Q);
      DsaPrivateValue2 privateValue = new DsaPrivateValue2();
      privateValue.Value = PadPositiveInteger(parameters.X);
      return new PrivateKeyInfo2 {
        Version = {
          Number = TagNone
        },
        AlgorithmId = {
          Algorithm = {
            Oid = "1.2.840.10040.4.1"
          },
          Parameters = domain
        },
        PrivateKey = {
          Value = privateValue.GetEncoding()
        },
        Attributes = {
          encoded = true
        }
      };
    }

    /// <summary>
    /// Produces PKCS#8 in two shapes. Edwards, X25519 and X448 keys carry the raw private bytes in
    /// an OCTET STRING under the curve's own OID. Other curves carry an EC private key structure
    /// under id-ecPublicKey, with the curve OID as the parameters.
    /// </summary>
    private static PrivateKeyInfo2 EcToAsnKeyInfo(EcdsaKey key) {
      PrivateKeyInfo2 keyInfo = new PrivateKeyInfo2();
      keyInfo.Version.Number = TagNone;
      if (key.IsEdwards() || key.IsX25519() || key.IsX448()) {
        DerEncoder encoder = new DerEncoder();
        encoder.WriteOctetString(key.PrivateKey);
        keyInfo.PrivateKey.Value = encoder.ToArray();

        keyInfo.AlgorithmId.Algorithm.Oid = key.GetCurveOid();
        keyInfo.AlgorithmId.Parameters.encoded = false;
        keyInfo.Attributes.encoded = false;

        // When a public key is present the version is raised to 1 and the key is added as a
        // context-tagged value (tag 129, context-specific [1] primitive).
        if (key.HasPublicKey()) {
          keyInfo.Version.Number = LevelOne;
          DerEncoder publicEncoder = new DerEncoder();
          publicEncoder.WritePrimitive(key.PublicKey, 129);
          keyInfo.PublicKey = publicEncoder.ToArray();
        }
      } else {
        // The structure written here is a sequence of version 1, the private scalar as an OCTET
        // STRING (tag 4), and the uncompressed public point inside the [1] constructed wrapper
        // (tag 161).
        DerEncoder encoder = new DerEncoder();
        encoder.BeginSequence();
        encoder.WriteInteger(LevelOne);
        // Padding to the field size gives the scalar a fixed length whatever its leading zeros.
        byte[] privateValue = EcdsaKey.PadTo(key.PrivateKey, EcdsaKey.GetFieldSize(key.GetCurveId()));
        encoder.WritePrimitive(privateValue, LevelFour);
        byte[] publicValue = key.EncodePoint(false);
        encoder.BeginConstructed(161);
        encoder.WriteBits(publicValue, 3);
        encoder.EndConstructed();
        encoder.EndConstructed();
        keyInfo.PrivateKey.Value = encoder.ToArray();
        Asn1ObjectIdentifier curveOid = new Asn1ObjectIdentifier();
        curveOid.oid = key.GetCurveOid();
        keyInfo.AlgorithmId.Algorithm.Oid = "1.2.840.10045.2.1";
        keyInfo.AlgorithmId.Parameters = curveOid;
        keyInfo.Attributes.encoded = true;
      }
      return keyInfo;
    }

    /// <summary>
    /// Picks a key algorithm, generates a key of keySize, creates a certificate for it, and
    /// packages certificate and key with CreatePkcs12 under the password.
    /// </summary>
    public static byte[] ExportPrivateKeyBlob(string subject, int serialNumber, string password, int validFrom, int validTo, NativeCertificate issuer, CertificateInfo issuerInfo, ObjectList extensions, int keySize, string signatureAlgorithm, string keyAlgorithm, string certType, string algo) {
      // With no algorithm given, RSA is the default. It is then replaced based on the issuer
      // certificate's public-key algorithm, and failing that the issuerInfo description. Any EC
      // issuer maps to ECDSA_P256 and any EdDSA issuer maps to Ed25519.
      if (BufferHelper.IsEmpty(keyAlgorithm)) {
        keyAlgorithm = "RSA";
        if (issuer != null && issuer.GetPublicKeyAlgorithmName().Equals("X957_DSA")) {
          keyAlgorithm = "DSA";
        } else if (issuer != null && issuer.GetPublicKeyAlgorithmName().Equals("IdEcPublicKey")) {
          keyAlgorithm = "ECDSA_P256";
        } else if (issuer != null && issuer.GetPublicKeyAlgorithmName().Equals("EdDSA")) {
          keyAlgorithm = "Ed25519";
        } else if (issuerInfo != null && issuerInfo.GetDescription().Equals("X957_DSA")) {
          keyAlgorithm = "DSA";
        } else if (issuerInfo != null && issuerInfo.GetDescription().Equals("IdEcPublicKey")) {
          keyAlgorithm = "ECDSA_P256";
        } else if (issuerInfo != null && issuerInfo.GetDescription().Equals("EdDSA")) {
          keyAlgorithm = "Ed25519";
        }
      } else if (BufferHelper.EqualsIgnoreCase(keyAlgorithm, "X957_DSA")) {
        keyAlgorithm = "DSA";
      }
      KeyHandle keyHandle = GenerateKey(keyAlgorithm, keySize);
      return CreatePkcs12(CreateCertificate(keyHandle, subject, serialNumber, validFrom, validTo, issuer, extensions, signatureAlgorithm), password, keyHandle, issuer, certType, algo);
    }
  }
}
