/*
 * Converts key material from CertificateHandle objects into RSAParameters, DSAParameters or
 * EcCurveKey values, writes RSA and DSA keys as XML, and builds ASN.1 PrivateKeyInfo structures
 * for RSA, DSA, ECDSA and Edwards keys. It also decides whether a certificate chain is trusted,
 * using the OS certificate stores or PEM bundle files, and keeps loaded lists in the shared
 * certificateCache. The Get/Convert/Extract methods read both key halves from a handle and null
 * out any half that is absent before calling the matching Build method, so the builders only need
 * to test for null. ValidateChain picks one trust path per platform and reports through bit 32 of
 * status, which CheckTrustedCertificates clears on a match. Other helpers read files, fingerprint
 * data, run password-based ciphers over key blobs and chain key creation, certificate building and
 * export in CreatePrivateKeyBytes.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CertificateModel;

namespace FileTransfer
{

internal partial class CertificateBuilder
{
	/// <summary>
	/// Mixed integer constants covering tag numbers, option levels and flag bits; many values
	/// repeat across groups (ReservedTag, UnsetOption and NoFlags are all 0, and SetOption,
	/// BasicFlag and PrimaryFlag are all 1), so match on the constant's role rather than its value.
	/// The flag constants are distinct powers of two, so they can be OR-combined.
	/// </summary>
	public const int 
		 CustomTag   =  99, 
		 ReservedTag   =  0, 
		 BooleanTag   =  1       ,
		IntegerTag    =  2    ,
		BitStringTag    =  3,
		 OctetStringTag   =  4  , 
		NullTag    =  5     ,
		ObjectIdentifierTag    =  6, 
		ObjectDescriptorTag    =  7       ,
		 ExternalTag   =  8 ,
		 RealTag   =  9             ,
		 EnumeratedTag    =  10  ,
		 Ecdsa256Code   =  11     ,
		Ecdsa384Code    =  12  ,
		 Ecdsa512Code   =  13   ,
		 Ecdsa224Code   =  14 ,
		 SpareTag15   =  15   ,
		 Aes128KeySize   =  16   ,
		 SetTag   =  17   ,
		 NumericStringTag   =  18   ,
		 PrintableStringTag   =  19   ,
		 SaltLength   =  20   ,
		 ShaCode21   =  21   ,
		 Ia5StringTag   =  22   ,
		 Aes256KeySize   =  23   ,
		 GeneralizedTimeTag   =  24   ,
		NoValue    =  -1   ,
		 UnsetOption   =  0  ,
		 SetOption   =  1    ,
		ExtendedOption    =  2    ,
		ThirdOption     =  3     ,
		FourthOption    =  4    ,
		 AllBitsMask   =  255,
		 NoFlags   =  0      ,
		 BasicFlag   =  1     ,
		 PrimaryFlag   =  1   ,
		 SecondaryFlag   =  2   ,
		 TertiaryFlag   =  4     ,
		 QuaternaryFlag   =  8         ;
	/// <summary>
	/// SSH public key type strings and the default CA bundle list, whose entries are separated by
	/// ";" in the same form that LoadCertificatesFromFiles splits.
	/// </summary>
	public const string 
		 EcdsaP256KeyType    =  "ecdsa-sha2-nistp256"   ,
		 EcdsaP384KeyType   =  "ecdsa-sha2-nistp384"   ,
		 EcdsaP521KeyType   =  "ecdsa-sha2-nistp521"   ,
		 RsaKeyType   =  "ssh-rsa"   ,
		 DsaKeyType   =  "ssh-dss"   ,
		 Ed25519KeyType   =  "ssh-ed25519"   ,
		 Ed448KeyType   =  "ssh-ed448"   ,
		 OpenSshKeyV1Header   =  "openssh-key-v1"   ,
		 DefaultCaBundlePaths   =  "/etc/ssl/ca-bundle.pem;/etc/pki/tls/certs/ca-bundle.crt;/etc/ssl/certs/ca-certificates.crt;/etc/pki/tls/cacert.pem";
	/// <summary>
	/// Private hash selector codes from 0 to 5 plus ErrorCodeBase; HashSha1 and HashSha384 are also
	/// among the values IsCharacterStringTag accepts.
	/// </summary>
	private const int 
		 HashNone   =  0   ,
		 HashMd5   =  1   ,
		 HashSha1   =  2   ,
		 HashSha256   =  3     ,
		 HashSha384   =  4 ,
		 HashSha512   =  5    ,
		 ErrorCodeBase   =  100;
	/// <summary>
	/// Returns true for exactly eleven values: 99, 21, 4, 18, 11, 6, 2, 14, 8, 13 and 16. They are
	/// drawn from both the public and private constant groups and two are written as bare literals,
	/// so changing any constant above changes this result.
	/// </summary>
	public static bool IsCharacterStringTag(int tag)
	{
		return tag == CustomTag || tag == ShaCode21 || tag == HashSha384 || tag == NumericStringTag || tag == Ecdsa256Code || tag == 6 || tag == HashSha1 || tag == Ecdsa224Code || tag == 8 || tag == Ecdsa512Code || tag == Aes128KeySize;
	}
	public static ChunkInfo EncodeAsn1String(int tag, string text)
	{
		// The second argument to ChunkInfo.Create is true only when tag equals 23 (Aes256KeySize);
		// every other tag builds with false.
		return ChunkInfo.Create(text, tag == Aes256KeySize).Build();
	}
	public static RdnSequence DecodeBase64Block(string text)
	{
		RdnSequence sequence = new RdnSequence();
		// The text goes through Base64Codec.EncodeName first, and RdnSequence.Decode then parses
		// that result in place on the new sequence.
		sequence.Decode(Base64Codec.EncodeName(text));
		return sequence;
	}
	public static string EncodeBlockText(RdnSequence sequence)
	{
		// Shorthand for EncodeBlock with flag false.
		return EncodeBlock(sequence, false);
	}
	public static string EncodeBlock(RdnSequence sequence, bool flag)
	{
		// EncodeBlock passes the caller's flag as the third argument of DecodeName, whereas
		// EncodeBytes and EncodeBlockWithFlag pass it as the second, so the three are not
		// interchangeable.
		return Base64Codec.DecodeName(sequence.Encode(), false, flag);
	}
	public static string EncodeBytes(byte[] data, bool flag)
	{
		return Base64Codec.DecodeName(data, flag, false);
	}
	public static string EncodeBlockWithFlag(RdnSequence sequence, bool flag)
	{
		return Base64Codec.DecodeName(sequence.Encode(), flag, false);
	}
	/// <summary>
	/// Chooses a text decoding from the element tag: tag 30 is read as UTF-16 big-endian, tag 12
	/// (Ecdsa384Code) as UTF-8, and any other tag through BytesToString.
	/// </summary>
	private static string DecodeAsn1Text(AsnElement element)
	{
		if (element.Tag == 30)
		{
			return StringHelper.DecodeString(element.Value, "UTF-16BE");
		}
		else if (element.Tag == Ecdsa384Code)
		{
			return StringHelper.DecodeUtf8(element.Value);
		}
		else
		{
			return StringHelper.BytesToString(element.Value);
		}
	}
    public static string FormatUtcTime(System.DateTime time, int[] tagOut)
    {
      // Both forms are built up front with the invariant culture so digits and separators do not
      // depend on the thread culture; the DateTime is formatted as given, with "Z" appended.
      string utcTime = time.ToString("yyMMddHHmmss", System.Globalization.DateTimeFormatInfo.InvariantInfo) + "Z";
      string generalizedTime = time.ToString("yyyyMMddHHmmss", System.Globalization.DateTimeFormatInfo.InvariantInfo) + "Z";
      // Years below 2050 use the two-digit-year form and report tag 23; later years use the
      // four-digit form with tag 24. For example, 2049-12-31 23:59:59 gives "491231235959Z" with
      // tag 23, while 2050-01-01 00:00:00 gives "20500101000000Z" with tag 24. tagOut must have at
      // least one element.
      if (time.Year < 2050)
      {
        tagOut[0] = Aes256KeySize;
        return utcTime;
      }
      else
      {
        tagOut[0] = GeneralizedTimeTag;
        return generalizedTime;
      }
    }
	public static object GetRsaParameters(CertificateHandle handle)
	{
		// Includes the private half when the handle has one.
		return ConvertRsaKey(handle, false);
	}
	public static object ConvertRsaKey(CertificateHandle handle, bool publicOnly)
	{
		// When publicOnly is true the private key is never read, so the result carries only the
		// modulus and public exponent.
		IConnectionHandle privateKey = publicOnly ? null : (IConnectionHandle)handle.GetPrivateKey();
		IDirectoryProvider publicKey = (IDirectoryProvider)handle.GetPublicKey();
		// An empty public key blob means the handle has no usable public key, so that half is
		// dropped before building.
		if (handle.GetPublicKeyBytes().Length <= 0)
		{
			publicKey = null;
		}
		if (!handle.HasPrivateKey())
		{
			privateKey = null;
		}
		return BuildRsaParameters(privateKey, publicKey);
	}
	/// <summary>
	/// Returns null only when both halves are null; otherwise it returns a boxed RSAParameters,
	/// which callers must unbox.
	/// </summary>
	public static object BuildRsaParameters(IConnectionHandle privateKey, IDirectoryProvider publicKey)
	{
		if (privateKey == null && publicKey == null)
		{
			return null;
		}
		System.Security.Cryptography.RSAParameters parameters;
		parameters = new System.Security.Cryptography.RSAParameters();
		if (publicKey != null)
		{
			parameters.Modulus = GetBytesOrNull(publicKey.GetDefaultChannel());
			parameters.Exponent = GetBytesOrNull(publicKey.GetDirectoryChannel());
		}
		// The private half is applied after the public half, so its modulus overwrites the public
		// one. The public exponent is replaced only when the private key also implements
		// IChannelProviderSet, which supplies the exponent, primes and CRT values.
		if (privateKey != null)
		{
			parameters.Modulus = GetBytesOrNull(privateKey.GetDefaultChannel());
			parameters.D = GetBytesOrNull(privateKey.GetSessionChannel());
			if (privateKey is IChannelProviderSet)
			{
				IChannelProviderSet crtKey = (IChannelProviderSet)privateKey;
				parameters.Exponent = GetBytesOrNull(crtKey.GetPrimaryChannel());
				parameters.P = GetBytesOrNull(crtKey.GetSecondaryChannel());
				parameters.Q = GetBytesOrNull(crtKey.GetControlChannel());
				parameters.DP = GetBytesOrNull(crtKey.GetDataChannel());
				parameters.DQ = GetBytesOrNull(crtKey.GetStatusChannel());
				parameters.InverseQ = GetBytesOrNull(crtKey.GetErrorChannel());
			}
		}
		return parameters;
	}
	/// <summary>
	/// Unlike the RSA and EC paths there is no public-only variant, so a present private key is
	/// always included.
	/// </summary>
	public static object GetDsaParameters(CertificateHandle handle)
	{
		IRequestProvider privateKey = (IRequestProvider)handle.GetPrivateKey();
		IActiveChannelProvider publicKey = (IActiveChannelProvider)handle.GetPublicKey();
		if (handle.GetPublicKeyBytes().Length <= 0)
		{
			publicKey = null;
		}
		if (!handle.HasPrivateKey())
		{
			privateKey = null;
		}
		return BuildDsaParameters(privateKey, publicKey);
	}
	/// <summary>
	/// Returns null when both halves are null, else a boxed DSAParameters; Y comes from the public
	/// half and X from the private half.
	/// </summary>
	public static object BuildDsaParameters(IRequestProvider privateKey, IActiveChannelProvider publicKey)
	{
		if (privateKey == null && publicKey == null)
		{
			return null;
		}
		System.Security.Cryptography.DSAParameters parameters;
		parameters = new System.Security.Cryptography.DSAParameters();
		IKeyInfo keyInfo = null;
		if (publicKey != null)
		{
			parameters.Y = GetBytesOrNull(publicKey.GetActiveChannel());
			keyInfo = publicKey.GetKeyInfo();
		}
		if (privateKey != null)
		{
			parameters.X = GetBytesOrNull(privateKey.GetRequestChannel());
			// The domain parameters P, G and Q are read from a single IKeyInfo, taken from the
			// private key when present and otherwise from the public key.
			keyInfo = privateKey.GetKeyInfo();
		}
		if (keyInfo != null)
		{
			parameters.P = GetBytesOrNull(keyInfo.GetPublicKeyInfo());
			parameters.G = GetBytesOrNull(keyInfo.GetCertificateInfo());
			parameters.Q = GetBytesOrNull(keyInfo.GetPrivateKeyInfo());
		}
		return parameters;
	}
	public static object GetEcParameters(CertificateHandle handle)
	{
		return ExtractEcKey(handle, false);
	}
	/// <summary>
	/// Same selection rules as ConvertRsaKey: publicOnly skips the private key, an empty public key
	/// blob drops the public half, and HasPrivateKey gates the private half.
	/// </summary>
	public static object ExtractEcKey(CertificateHandle handle, bool publicOnly)
	{
		IAsyncSession privateKey = publicOnly ? null : (IAsyncSession)handle.GetPrivateKey();
		IConnectionStateProvider publicKey = (IConnectionStateProvider)handle.GetPublicKey();
		if (handle.GetPublicKeyBytes().Length <= 0)
		{
			publicKey = null;
		}
		if (!handle.HasPrivateKey())
		{
			privateKey = null;
		}
		return BuildEcKeyBlob(privateKey, publicKey);
	}
	/// <summary>
	/// The curve is resolved from the private key material first and from the public key material
	/// only if still unknown. Every scalar and coordinate is left-padded to the curve's field size
	/// so fixed-width consumers get equal-length values.
	/// </summary>
	public static object BuildEcKeyBlob(IAsyncSession privateKey, IConnectionStateProvider publicKey)
	{
		if (privateKey == null && publicKey == null)
		{
			return null;
		}
		EcCurveKey key = new EcCurveKey();
		AuthKeyMaterial material = null;
		int curve = -1;
		if (privateKey != null)
		{
			material = privateKey.GetKeyHandle();
			curve = EcCurveNames.FromKeyMaterial(material);
			key.PrivateValue = EcCurveKey.PadToLength(GetBytesOrNull(privateKey.GetAsyncState()), EcCurveKey.GetFieldSize(curve));
		}
		if (publicKey != null)
		{
			material = publicKey.GetKeyHandle();
			if (curve == -1)
			{
				curve = EcCurveNames.FromKeyMaterial(material);
			}
			key.PublicX = EcCurveKey.PadToLength(GetBytesOrNull(publicKey.GetConnectionState().GetX()), EcCurveKey.GetFieldSize(curve));
			key.PublicY = EcCurveKey.PadToLength(GetBytesOrNull(publicKey.GetConnectionState().GetY()), EcCurveKey.GetFieldSize(curve));
        }
        // material is non-null whenever either half was present, so an unrecognised curve (still
        // -1) raises SshException 280 instead of returning a key without a curve.
        if (material != null)
        {
            if (curve == -1)
            {
                throw new SshException(280, "Error decoding key: Unsupported EC algorithm.");
            }
            key.CurveId = curve;
        }
		return key;
	}
	public static object GetEdParameters(CertificateHandle handle)
	{
		EdPrivateKey privateKey = (EdPrivateKey)handle.GetPrivateKey();
		EdPublicKey publicKey = (EdPublicKey)handle.GetPublicKey();
		if (handle.GetPublicKeyBytes().Length <= 0)
		{
			publicKey = null;
		}
		if (!handle.HasPrivateKey())
		{
			privateKey = null;
		}
		return BuildEdKeyBlob(privateKey, publicKey);
	}
	/// <summary>
	/// Same precedence as BuildEcKeyBlob: the curve id comes from the private key when present. The
	/// private and public byte arrays are copied into EcCurveKey without padding.
	/// </summary>
	public static object BuildEdKeyBlob(EdPrivateKey privateKey, EdPublicKey publicKey)
	{
		if (privateKey == null && publicKey == null)
		{
			return null;
		}
		EcCurveKey key = new EcCurveKey();
		EdCurveInfo curveInfo = null;
		int curve = -1;
		if (privateKey != null)
		{
			curveInfo = privateKey.GetCurveInfo();
			curve = curveInfo.GetCurveId();
			key.EdPrivateBytes = privateKey.GetPrivateBytes();
		}
		if (publicKey != null)
		{
			curveInfo = publicKey.GetCurveInfo();
			if (curve == -1)
			{
				curve = curveInfo.GetCurveId();
			}
			key.EdPublicBytes = publicKey.GetPublicBytes();
        }
        // Reached only when at least one half was present; a curve id of -1 from GetCurveInfo is
        // rejected with SshException 280.
        if (curve == -1)
        {
            throw new SshException(280, "Error decoding key: Unsupported EdDSA algorithm.");
        }
        key.CurveId = curve;
		return key;
    }
	/// <summary>
	/// Despite its name, it also writes private fields when includePrivate is true. It returns ""
	/// for a null handle, a handle with no usable key halves, or any key algorithm other than 1
	/// (RSA path) or 2 (DSA path).
	/// </summary>
	public static string ExportPublicKeyXml(CertificateHandle handle, bool includePrivate)
	{
		if (handle == null)
		{
			return "";
		}
		if (handle.GetKeyAlgorithm() == 1)
		{
			object rsaParameters = GetRsaParameters(handle);
			if (rsaParameters == null)
			{
				return "";
			}
			return RsaParametersToXml((RSAParameters)rsaParameters, includePrivate);
		}
		else if(handle.GetKeyAlgorithm() == 2)
		{
			object dsaParameters = GetDsaParameters(handle);
			if (dsaParameters == null)
			{
				return "";
			}
			return DsaParametersToXml((DSAParameters)dsaParameters, includePrivate);
		}
		return "";
    }
    // Private keys are inserted into the XML only if 
    // includePrivate = true
    public static string RsaParametersToXml(RSAParameters parameters, bool includePrivate)
    {
		CertificateModel.StringAccumulator xml = new CertificateModel.StringAccumulator();
		// KeyNormalizer.NormalizeRsa runs on this method's own copy of the struct before any
		// element is written, so the caller's RSAParameters value is not changed.
		KeyNormalizer.NormalizeRsa(ref parameters);
        xml.Append("<RSAKeyValue>");
        // Elements are written in a fixed order, and any null or empty field is left out by
        // WriteXmlElement. A public-only key therefore produces just Modulus and Exponent even
        // when includePrivate is true.
        WriteXmlElement(xml, "Modulus", parameters.Modulus);
        WriteXmlElement(xml, "Exponent", parameters.Exponent);
        if (includePrivate)
        {
            WriteXmlElement(xml, "P", parameters.P);
            WriteXmlElement(xml, "Q", parameters.Q);
            WriteXmlElement(xml, "DP", parameters.DP);
            WriteXmlElement(xml, "DQ", parameters.DQ);
            WriteXmlElement(xml, "InverseQ", parameters.InverseQ);
            WriteXmlElement(xml, "D", parameters.D);
        }
        xml.Append("</RSAKeyValue>");
        return xml.GetString();        
    }
    // Private keys are inserted into the XML only if 
    // includePrivate = true
    public static string DsaParametersToXml(DSAParameters parameters, bool includePrivate)
    {
		KeyNormalizer.NormalizeDsa(ref parameters);
		CertificateModel.StringAccumulator xml = new CertificateModel.StringAccumulator();
        xml.Append("<DSAKeyValue>");
        WriteXmlElement(xml, "P", parameters.P);
        WriteXmlElement(xml, "Q", parameters.Q);
        WriteXmlElement(xml, "G", parameters.G);
        WriteXmlElement(xml, "Y", parameters.Y);
        // J is written whenever it is non-empty, independent of includePrivate; only X is gated.
        WriteXmlElement(xml, "J", parameters.J);
        if (includePrivate)
        {
            WriteXmlElement(xml, "X", parameters.X);
        }
        xml.Append("</DSAKeyValue>");
        return xml.GetString();
    }
    /// <summary>
    /// Skips null and zero-length values entirely, so absent key fields produce no element at all
    /// rather than an empty one. Values are Base64-encoded and the element name is inserted without
    /// escaping.
    /// </summary>
    private static void WriteXmlElement(CertificateModel.StringAccumulator xml, string name, byte[] value)
    {
        if (value == null || value.Length == 0)
        {
            return;
        }
        xml.Append("<" + name + ">");
        xml.Append(StringHelper.AsciiToString(StringHelper.EncodeBase64(value, false)));
        xml.Append("</" + name + ">");
    }
	/// <summary>
	/// Carries null through, so a missing key component leaves the matching parameter field null
	/// instead of throwing.
	/// </summary>
	private static byte[] GetBytesOrNull(BigNumber number)
	{
		if (number == null)
		{
			return null;
		}
		return number.ToByteArray();
	}
	/// <summary>
	/// Opens the store read-only and with OpenExistingOnly, so a missing store is not created. Any
	/// exception is swallowed and the certificates collected so far (possibly none) are returned;
	/// the finally block closes the store whether or not it opened.
	/// </summary>
	private static System.Collections.Generic.List<CertificateHandle> LoadCertificatesFromStore(string storeName, StoreLocation location)
	{
		X509Store store = null;
		System.Collections.Generic.List<CertificateHandle> certificates = new System.Collections.Generic.List<CertificateHandle>();
		try
		{
			store = new X509Store(storeName, location);
			store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
			foreach (X509Certificate2 certificate in store.Certificates)
			{
				certificates.Add(new CertificateHandle(certificate.RawData));
			}
		}
		catch (System.Exception)
		{
		}
		finally
		{
			if (store != null)
			{
				store.Close();
			}
		}
		return certificates;
	}
	public static System.Collections.Generic.List<CertificateHandle> GetWindowsIntermediateCas(bool includeMachine)
	{
		// The cache key differs by includeMachine, so the user-only and user-plus-machine lists
		// are cached separately.
		string cacheKey = includeMachine ? "WINDOWS_INTERMEDIATE_CAS_MACHINE" : "WINDOWS_INTERMEDIATE_CAS";
		System.Collections.Generic.List<CertificateHandle> certificates = certificateCache.Get(cacheKey);
		if (certificates != null)
		{
			return certificates;
		}
		// On a cache miss the list is built, then cached even when empty. When IsApplePlatform
		// returns true no store is read and an empty list is cached.
		certificates = new System.Collections.Generic.List<CertificateHandle>();
		if (!LicenseChecker.IsApplePlatform())
		{
			certificates.AddRange(LoadCertificatesFromStore("CA", StoreLocation.CurrentUser));
			if (includeMachine)
			{
				certificates.AddRange(LoadCertificatesFromStore("CA", StoreLocation.LocalMachine));
			}
		}
		certificateCache.Put(cacheKey, certificates);		
		return certificates;
	}
	public static System.Collections.Generic.List<CertificateHandle> GetWindowsTrustedRootCas(bool includeMachine)
	{
		// Same caching scheme as GetWindowsIntermediateCas, but reading the "Root" store.
		string cacheKey = includeMachine ? "WINDOWS_TRUSTED_ROOT_CAS_MACHINE" : "WINDOWS_TRUSTED_ROOT_CAS";
		System.Collections.Generic.List<CertificateHandle> certificates = certificateCache.Get(cacheKey);
		if (certificates != null)
		{
			return certificates;
		}
		certificates = new System.Collections.Generic.List<CertificateHandle>();
		if (!LicenseChecker.IsApplePlatform())
		{
			certificates.AddRange(LoadCertificatesFromStore("Root", StoreLocation.CurrentUser));
			if (includeMachine)
			{
				certificates.AddRange(LoadCertificatesFromStore("Root", StoreLocation.LocalMachine));
			}
		}
		certificateCache.Put(cacheKey, certificates);
		return certificates;
	}
	/// <summary>
	/// The whole method runs under a lock on certificateCache, so concurrent callers load and cache
	/// files one at a time. Files that are missing or fail to parse contribute nothing and are not
	/// cached, so a failing file is retried on the next call.
	/// </summary>
	public static System.Collections.Generic.List<CertificateHandle> LoadCertificatesFromFiles(string paths)
	{
		lock (certificateCache)
		{
			System.Collections.Generic.List<CertificateHandle> certificates = new System.Collections.Generic.List<CertificateHandle>();
			string[] fileNames = StringHelper.Split(paths, ";", true, false);
			// certificateCache.Retain is given the full file list before any lookups happen.
			certificateCache.Retain(fileNames);
			for (int i = 0; i < fileNames.Length; i++)
			{ 
				string fileName = fileNames[i];
				System.IO.FileInfo info = new System.IO.FileInfo(fileName);
				// A symbolic link is followed one level: a relative target is resolved against the
				// link's directory and made absolute. That resolved path is used both to test
				// existence and as the cache key.
				if (!StringHelper.IsNullOrEmpty(info.LinkTarget))
				{
					fileName = System.IO.Path.GetFullPath(System.IO.Path.Combine(info.DirectoryName, info.LinkTarget));
				}
				CertificateModel.FilePath file = new CertificateModel.FilePath(fileName);
				if (!file.Exists())
				{
					continue;
				}
				System.Collections.Generic.List<CertificateHandle> fileCertificates = certificateCache.Get(fileName);
				if (fileCertificates != null)
				{
					certificates.AddRange(fileCertificates);
					continue;
				}
				// Certificates go into a separate list and are cached and merged only after the
				// whole file parsed, so a parse failure midway discards that file's partial
				// results.
				fileCertificates = new System.Collections.Generic.List<CertificateHandle>();
				try
				{
					CertificateFileReader reader = new CertificateFileReader();
					reader.Load(fileName);
					CertificateModel.AlgorithmList entries = reader.GetCertificates();
					for (int j = 0; j < entries.Count(); j++)
					{
						CertificateBagItem item = ((CertificateHolder)entries.Get(j)).Structure;
						fileCertificates.Add(new CertificateHandle(item.GetEncoded()));
					}
					certificateCache.Put(fileName, fileCertificates);
					certificates.AddRange(fileCertificates);
				}
				catch (System.Exception)
				{
				}
			}
			return certificates;
		}
	}
    /// <summary>
    /// Forwards the DER-encoded chain to CFLib.ClientTrustEvaluate; ValidateChain treats results 1
    /// and 4 as success.
    /// </summary>
    internal static int EvaluateClientTrust(byte[][] chain)
    {
      return nsoftware.Sys.Internal.Public.CFLib.ClientTrustEvaluate(chain);
    }
    internal static bool IsCfAvailable()
	{
      return nsoftware.Sys.Internal.Public.CFLib.IsCFAvailable();
    }
    /// <summary>
    /// status[0] starts as 32, meaning not yet trusted, and the method returns true only if it ends
    /// as 0. chain must be non-empty: the leaf chain[0] and the last element are both indexed. When
    /// status or detail is null a local array is used, so the caller gets no code back. Platforms
    /// matching no branch, or Unix with no bundle paths, return false.
    /// </summary>
    public static bool ValidateChain(CertificateHandle[] chain, bool useSystemChain, bool includeMachine, string caBundlePaths, int[] status, int[] detail)
    {
		if (status == null)
		{
			status = new int[1];
		}
		status[0] = 32;
		if (LicenseChecker.IsWindows()) 
		{
			if (useSystemChain)
			{
				if (detail == null)
				{
					detail = new int[1];
				}
				// The system path resets status to 0 and lets VerifyWindowsChain write both the
				// status and the detail code for the leaf certificate.
				status[0] = 0;
				VerifyWindowsChain(chain[0].GetNativeHandle(), ref status[0], ref detail[0]);
			}
			else
			{
				System.Collections.Generic.List<CertificateHandle> roots = GetWindowsTrustedRootCas(includeMachine);
				// Without the system chain, only the last chain element is checked against the
				// trusted root stores.
				CheckTrustedCertificates(chain[chain.Length - 1].GetEncoded(), roots, status);
			}
		}
		else if (LicenseChecker.IsApplePlatform())
		{
			// If CF is unavailable, status stays 32 and validation fails.
			if (IsCfAvailable())
			{
				byte[][] encoded = new byte[chain.Length][];
				for (int i = 0; i < chain.Length; i++) encoded[i] = chain[i].GetEncoded();
				int result = EvaluateClientTrust(encoded);
				// Results 1 and 4 count as trusted; any other value is returned as the status and
				// makes the method return false.
				status[0] = result switch
				{
					1    => 0,
					4    => 0,
					_    => result,
				};
			}
		}
		else if (System.Environment.OSVersion.Platform == System.PlatformID.Unix && !StringHelper.IsNullOrEmpty(caBundlePaths))
		{
			// The bundle files are loaded and cached by LoadCertificatesFromFiles, and the last
			// chain element is matched against them.
			System.Collections.Generic.List<CertificateHandle> bundle = LoadCertificatesFromFiles(caBundlePaths);
			CheckTrustedCertificates(chain[chain.Length - 1].GetEncoded() /* root cert */, bundle, status);
		}
        return status[0] == 0;
    }
	/// <summary>
	/// Only bit 32 of status[0] is cleared on success, and other bits are kept. If nothing matches,
	/// status is left unchanged.
	/// </summary>
	public static void CheckTrustedCertificates(byte[] certificate, System.Collections.Generic.List<CertificateHandle> trusted, int[] status)
	{
		for (int i = 0; i < trusted.Count; i++) 
		{ 
			byte[] trustedBytes = trusted[i].GetEncoded(); // backing bytes
            if (ByteAccumulator.AreEqual(certificate, trustedBytes)) // byte-for-byte identical match
			{
				status[0] &= ~32; // turn bit off
				return;
			}
        }

		CertificateHandle target = new CertificateHandle(certificate); // cert we're looking for 
		// The slower second pass looks for a trusted entry whose subject equals the target's
		// issuer and clears the bit only when VerifyPfxPassword returns true for that pair. An
		// exception there counts as a failure for that candidate, and the search goes on.
		for (int i = 0; i < trusted.Count; i++) 
		{ 
			if (target.GetIssuer().Equals(trusted[i].GetSubject()))
			{ // IMPORTANT NOTE: This is comparing CA's subject to cert's issuer
				bool verified = false;
                try
                {
                  verified = VerifyPfxPassword(certificate, trusted[i].GetEncoded()); // means cert provided is in fact signed by this CA
                }
				catch (System.Exception)
				{
				}
				if (verified)
				{
					status[0] &= ~32; // turn bit off
					return;
				}
			}
		}
	}
    /// <summary>
    /// Opening errors become SshException 303, and read errors or a short read become 305. The
    /// buffer is sized from the file length up front, so a file that shrinks between the length
    /// check and the read ends as an unexpected EOF.
    /// </summary>
    public static byte[] ReadFileBytes(string fileName)
    {
      CertificateModel.LocalFileReader reader = null;
      try
      {
        reader = new CertificateModel.LocalFileReader(fileName);
      }
      catch (System.IO.IOException)
      {
        string msg = "Could not open file (" + fileName + ").";
        throw new SshException(303, msg);
      }

      CertificateModel.FilePath file = new CertificateModel.FilePath(fileName);

      byte[] buffer = new byte[(int)file.Length];
      int len = 0;
      int n = 0;

      try
      {
        // Reads until Read returns 0 or the buffer is full, advancing the offset by each chunk.
        // For example, a 10-byte file read as 6 then 4 bytes leaves n at 10.
        while ((len = reader.Read(buffer, n, buffer.Length - n)) > 0
            && n < buffer.Length)
        {
          n += len;
        }
      }
      catch (System.IO.IOException)
      {
        throw new SshException(305, "Could not read file contents (" + fileName + ").");
      }
      finally
      {
        try
        {
          // A failure while closing is ignored so that it cannot mask the read outcome or the
          // exception already being thrown.
          reader.Close();
        }
        catch (System.IO.IOException) { }
      }

      if (n < buffer.Length)
      {
        string msg = "Could not read file contents: Reached unexpected EOF (" + fileName + ").";
        throw new SshException(305, msg);
      }

      return buffer;
    }
    /// <summary>
    /// Calculates a hash fingerprint of supplied data.
    /// </summary>
    public static string ComputeSignatureText(string algorithm, byte[] data)
    {
      // Null or empty input and a null hash both give "". An exception from ComputeHash is
      // swallowed, and formatting then proceeds with the initial LicenseChecker.EmptyBytes value.
      if (data == null || data.Length == 0)
      {
        return "";
      }

		byte[] hash = LicenseChecker.EmptyBytes;
		try
		{
			hash = CipherTransform.ComputeHash(algorithm, data);
			if (hash == null)
			{
				return "";
			}
        }
        catch (System.Exception)
        {
        }
        return StringHelper.BytesToString(StringHelper.EncodeFingerprint(8, hash, 0, hash.Length));
    }
    /// <summary>
    /// If the bytes parse as PEM, the first decoded body is returned. Otherwise the input is
    /// returned as is, so callers can pass either PEM or raw data.
    /// </summary>
    protected internal static byte[] UnwrapPemContent(byte[] data)
    {
      CertificateModel.AlgorithmList headers = new CertificateModel.AlgorithmList();
      CertificateModel.AlgorithmList fields = new CertificateModel.AlgorithmList();
      CertificateModel.AlgorithmList bodies = new CertificateModel.AlgorithmList();
      if (TryParsePem(StringHelper.AsciiToString(data), headers, fields, bodies))
      {
        return (byte[])bodies[0];
      }
      return data;
    }
    /// <summary>
    /// Data not already starting with zero has one zero byte prepended, as a count of 1 passed to
    /// PrependZeros; data that already starts with zero is returned as the same array.
    /// </summary>
    public static byte[] EnsureLeadingZeroByte(byte[] data)
	{
		if (!StringHelper.StartsWithZero(data))
		{
			data = StringHelper.PrependZeros(1, data);
		}
		return data;
    }
    /// <summary>
    /// Calls EncryptKeyData with no KDF name, zero iterations and no explicit IV, so the derivation
    /// goes through PbeKeyDeriver.
    /// </summary>
    public static byte[] EncryptPrivateKey(byte[] data, string password, string algorithm, byte[] salt, bool deriveIv)
    {
		return EncryptKeyData(data, password, algorithm, salt, deriveIv, null, 0, null);
    }
	/// <summary>
	/// A null algorithm or "none" (case-insensitive) returns the data untouched. Otherwise the
	/// algorithm picks the cipher name, key length and padding, a key is derived from the password,
	/// and the data goes through cipher.Decrypt. Unknown algorithms and cipher failures raise
	/// SshException 271; the FIPS error 9999 is passed through as is.
	/// </summary>
	public static byte[] EncryptKeyData(byte[] data, string password, string algorithm, byte[] salt, bool deriveIv, string kdf, int iterations, byte[] iv)
	{
		if (algorithm != null && !StringHelper.EqualsIgnoreCase(algorithm, "none"))
		{
			CipherTransform cipher = new CipherTransform();
           
			byte[] key = null;
            byte[] derivedIv = null;
            string cipherName = "";
            int keySize = 0;
            bool splitKey = false;
            System.Security.Cryptography.PaddingMode padding = System.Security.Cryptography.PaddingMode.None;
            // The triple-DES names are matched case-sensitively, while the AES, DES and RC2 names
            // are matched case-insensitively. Only DES-EDE3-CBC uses PKCS7 padding among the
            // triple-DES forms; 3des-cbc and DES-EDE3-CFB keep PaddingMode.None.
            if (algorithm.Equals("DES-EDE3-CBC") || algorithm.Equals("3des-cbc") || algorithm.Equals("DES-EDE3-CFB"))
            {
               cipherName = "3des";
               keySize = 24;
               if (algorithm.Equals("DES-EDE3-CBC"))
                  padding = PaddingMode.PKCS7;
            }
            else if (StringHelper.EqualsIgnoreCase(algorithm, "AES-128-CBC"))
            {
               cipherName = "aes";
               keySize = 16;
               padding = PaddingMode.PKCS7;
            }
            else if (StringHelper.EqualsIgnoreCase(algorithm, "AES-256-CBC"))
            {
               cipherName = "aes";
               keySize = 32;
               padding = PaddingMode.PKCS7;
            }
            else if (StringHelper.EqualsIgnoreCase(algorithm, "DES-CBC") || StringHelper.EqualsIgnoreCase(algorithm, "RC2-CBC"))
            {
               cipherName = StringHelper.EqualsIgnoreCase(algorithm, "DES-CBC") ? "des" : "rc2";
               keySize = 16;
               padding = PaddingMode.PKCS7;
               // For DES and RC2, 16 bytes are derived and later split in two, so one derivation
               // yields both the 8-byte key and the 8-byte IV.
               splitKey = true;
            }
            else
            {
				string message = "Cannot open certificate store: Unknown algorithm identifier \"" + algorithm + "\".";
				throw new SshException(271, message);
			}
            key = new byte[keySize];
            if (deriveIv)
            {
               derivedIv = new byte[8];
            }
            try
            {
				byte[] saltBytes = salt;
				byte[] cipherIv;
				// A KDF name containing "hmac" selects PBKDF2 with the full salt and the requested
				// iteration count. For example, AES-256-CBC with such a KDF derives a 32-byte key.
				if (!StringHelper.IsNullOrEmpty(kdf) && kdf.Contains("hmac"))
				{
					key = CipherTransform.DeriveKeyPbkdf2(kdf, StringHelper.GetBytes(password), saltBytes, iterations, key.Length);
				}
				else
				{
					// The non-HMAC route is refused in FIPS mode; the catch block below rethrows
					// this code-9999 error unwrapped.
					if (LicenseChecker.FipsMode)
                     throw new SshException(9999, "PBKDF1 is not supported in FIPS mode");
					// The deriver is given at most the first 8 salt bytes. The full salt still
					// serves as the IV when deriveIv is false.
					if (salt != null && salt.Length > 8)
					{
						saltBytes = StringHelper.SubArray(salt, 0, 8);
					}
					PbeKeyDeriver deriver = new PbeKeyDeriver();
					if (kdf != null)
						deriver.SetHashAlgorithm(kdf);
					deriver.SetPassword(password);
					deriver.SetSalt(saltBytes);
					deriver.DeriveKey(iterations, key, null, deriveIv);
				}
				cipherIv = deriveIv ? derivedIv : salt;
				// An explicit non-empty iv overrides both the derived IV and the salt.
				if (iv != null && iv.Length != 0)
				{
					cipherIv = iv;
				}
				// Runs last, so for DES and RC2 the second half of the derived bytes replaces any
				// IV chosen above.
				if (splitKey) // RC2/DES half IV fix
				{
					cipherIv = StringHelper.SubArray(key, 8, 8);
					key = StringHelper.SubArray(key, 0, 8);
                }
                // Init and Decrypt run under cryptoLock so that calls on different threads do not
                // interleave inside the cipher setup.
                lock (cryptoLock)
                {
                  // The mode is CFB only when the algorithm name ends with "CFB" (ordinal
                  // comparison), and CBC otherwise.
                  cipher.Init(cipherName, key, cipherIv, true, algorithm.EndsWith("CFB", System.StringComparison.Ordinal) ? CipherMode.CFB : CipherMode.CBC, padding);
                  data = cipher.Decrypt(data, 0, data.Length, true);
                }
            }
            catch (System.Exception ex)
            {
               if (ex is SshException && ((SshException)ex).GetCode() == 9999)
                  throw ex;
            
               string msg = "Cannot open certificate store: Could not decrypt data (" + SshException.GetMessage(ex) + ").";
					throw new SshException(ex, 271, msg);
            }
        }
        return data;
    }
    /// <summary>
    /// Derives a 24-byte triple-DES key from the password with iteration count 0, using at most 8
    /// salt bytes. It encrypts in CBC mode with PKCS7 padding, using the salt as IV unless deriveIv
    /// asks for a new 8-byte array. Any failure becomes SshException 271 without the inner
    /// exception attached.
    /// </summary>
    public static byte[] EncryptWith3Des(byte[] data, string password, byte[] salt, bool deriveIv)
    {
      try
      {
        CipherTransform cipher = new CipherTransform();
				// use derivation code
				byte[] key = new byte[24];
				PbeKeyDeriver deriver = new PbeKeyDeriver();
				deriver.SetPassword(password);
				if (salt != null && salt.Length > 8)
				{
					deriver.SetSalt(StringHelper.SubArray(salt, 0, 8));
				}
				else
				{
					deriver.SetSalt(salt);
				}
				deriver.DeriveKey(0, key, null, deriveIv);
				byte[] cipherIv = deriveIv ? new byte[8] : salt;
				cipher.Init("3des", key, cipherIv, false, System.Security.Cryptography.CipherMode.CBC, System.Security.Cryptography.PaddingMode.PKCS7);
				data = cipher.Encrypt(data, 0, data.Length, true);
			}
			catch (System.Exception ex)
			{
				string msg = "Could not encrypt data (" + SshException.GetMessage(ex) + ").";
				throw new SshException(271, msg);
			}
		return data;
    }
    public static byte[] EncodeEncryptedPem(byte[] data, string header, string password)
    {
      // A fresh random 8-byte salt serves as both the key-derivation salt and the CBC IV, since
      // deriveIv is false.
      byte[] salt = CipherTransform.RandomBytes(8);
      byte[] encrypted = EncryptWith3Des(data, password, salt, false);

      // The salt is written in hex into the DEK-Info header because a reader needs it to derive
      // the same key and IV; the blank line ends the header block.
      string headers = "Proc-Type: 4,ENCRYPTED\r\nDEK-Info: DES-EDE3-CBC," + StringHelper.AsciiToString(StringHelper.EncodeHex(8, salt, true)) + "\r\n\r\n";

      return StringHelper.WrapPem(encrypted, header, 5, 64, headers);
    }
    // converts the given C# RSAParameters object to an ASN.1-encoded private key.
    private static PrivateKeyInfo BuildRsaPrivateKeyInfo(RSAParameters parameters)
    {
      RsaKeyStructure rsaKey = new RsaKeyStructure();
      rsaKey.Version.Number = 0;
      rsaKey.Modulus.Value = PadWithLeadingZero(parameters.Modulus);
      rsaKey.PublicExponent.Value = PadWithLeadingZero(parameters.Exponent);
      rsaKey.PrivateExponent.Value = PadWithLeadingZero(parameters.D);
      rsaKey.Prime1.Value = PadWithLeadingZero(parameters.P);
      rsaKey.Prime2.Value = PadWithLeadingZero(parameters.Q);
      rsaKey.Exponent1.Value = PadWithLeadingZero(parameters.DP);
      rsaKey.Exponent2.Value = PadWithLeadingZero(parameters.DQ);
      rsaKey.Coefficient.Value = PadWithLeadingZero(parameters.InverseQ);
      rsaKey.OtherPrimeInfos.IsPresent = false;

	  PrivateKeyInfo keyInfo = new PrivateKeyInfo();
			keyInfo.Version.Number = 0;
			keyInfo.Algorithm.Identifier.Oid = "1.2.840.113549.1.1.1";
			keyInfo.PrivateKey.Value = rsaKey.Encode();
			keyInfo.Attributes.IsPresent = true;
			return keyInfo;
		}
		// converts the given C# DSAParameters object to an ASN.1-encoded private key.
		private static PrivateKeyInfo BuildDsaPrivateKeyInfo(DSAParameters parameters)
		{
			DsaKeyStructure dsaParameters = new DsaKeyStructure();
			dsaParameters.G.Value = PadWithLeadingZero(parameters.G);
			dsaParameters.P.Value = PadWithLeadingZero(parameters.P);
			dsaParameters.Q.Value = PadWithLeadingZero(parameters.Q);
			DsaPrivateValue privateValue = new DsaPrivateValue();
			privateValue.Value = PadWithLeadingZero(parameters.X);

	  PrivateKeyInfo keyInfo = new PrivateKeyInfo();
      keyInfo.Version.Number = 0;
      keyInfo.Algorithm.Identifier.Oid = "1.2.840.10040.4.1";
      keyInfo.Algorithm.Parameters = dsaParameters;
      keyInfo.PrivateKey.Value = privateValue.Encode();
      keyInfo.Attributes.IsPresent = true;
      return keyInfo;
    }
    // Converts ECC private data into an ASN.1-encoded private key.
    private static PrivateKeyInfo BuildEcPrivateKeyInfo(EcCurveKey key)
    {
      PrivateKeyInfo keyInfo = new PrivateKeyInfo();
			keyInfo.Version.Number = 0;

			if (key.IsEd25519() || key.IsEd448() || key.IsX25519())
			{
				AsnWriter writer = new AsnWriter();
				writer.WriteOctetString(key.EdPrivateBytes);
				keyInfo.PrivateKey.Value = writer.ToArray();
				keyInfo.Algorithm.Identifier.Oid = CertificateCallNames.GetCurveOid(key);
				keyInfo.Algorithm.Parameters.IsPresent = false;
				keyInfo.Attributes.IsPresent = false;
				// When the public key is present, the version becomes 1 and the public bytes are
				// stored under the implicit context tag 0x81.
				if (key.HasPublicKey())
				{ 
					keyInfo.Version.Number = 1;
					AsnWriter publicWriter = new AsnWriter();
					publicWriter.WriteTagged(key.EdPublicBytes, 0x81);
					keyInfo.PublicKey = publicWriter.ToArray();
				}
			}
			else // ECDSA
			{
				AsnWriter writer = new AsnWriter();
				writer.BeginSequence();
				writer.WriteInteger(1);
				// The scalar is padded to the curve field size so that keys with leading zero
				// bytes still encode at full width.
				byte[] privateValue = EcCurveKey.PadToLength(key.PrivateValue, EcCurveKey.GetFieldSize(key.CurveId));
				writer.WriteTagged(privateValue, 0x04); // Contains an octet string
				byte[] publicPoint = key.GetPublicPoint(false);
				writer.BeginTag(0xa1); // Explicit [1] tag for public fields
				writer.WriteBits(publicPoint, 0x03);
				writer.EndTag();
				writer.EndSequence();
				keyInfo.PrivateKey.Value = writer.ToArray();
				AsnPrimitive curveOid = new AsnPrimitive();
				curveOid.Oid = CertificateCallNames.GetCurveOid(key);
				keyInfo.Algorithm.Identifier.Oid = "1.2.840.10045.2.1";
				keyInfo.Algorithm.Parameters = curveOid;
				keyInfo.Attributes.IsPresent = true;
			}
			return keyInfo;
				}
				/// <summary>
				/// When no key algorithm is given, it is inferred from the signing certificate's
				/// public key algorithm first, then from certificateInfo, and defaults to RSA. An
				/// explicit "X957_DSA" is renamed to "DSA". The new key handle is used both to
				/// build the certificate and to export it with the password, friendly name and
				/// format.
				/// </summary>
				public static byte[] CreatePrivateKeyBytes(string subject, int serialNumber, string password, int validFrom, int validTo, CertificateHandle signingCertificate, CertificateInfo certificateInfo, AlgorithmList extensions, int keySize, string signatureAlgorithm, string keyAlgorithm, string friendlyName, string exportFormat)
				{
		if (StringHelper.IsNullOrEmpty(keyAlgorithm))
      {
        keyAlgorithm = "RSA"; 
        // A signing certificate with an RSA or unrecognised algorithm does not stop the checks;
        // they go on to certificateInfo before settling on RSA.
        if (signingCertificate != null && signingCertificate.GetPublicKeyAlgorithmName().Equals("X957_DSA")) 
        {
          keyAlgorithm = "DSA";
        }
        else if(signingCertificate != null && signingCertificate.GetPublicKeyAlgorithmName().Equals("IdEcPublicKey")) 
        {
          keyAlgorithm = "ECDSA_P256"; 
        }
        else if (signingCertificate != null && signingCertificate.GetPublicKeyAlgorithmName().Equals("EdDSA")) 
        {
          keyAlgorithm = "Ed25519";
        }
        else if (certificateInfo != null && certificateInfo.GetAlgorithmName().Equals("X957_DSA")) 
        {
          keyAlgorithm = "DSA";
        }
        else if (certificateInfo != null && certificateInfo.GetAlgorithmName().Equals("IdEcPublicKey")) 
        {
          keyAlgorithm = "ECDSA_P256"; 
        }
        else if (certificateInfo != null && certificateInfo.GetAlgorithmName().Equals("EdDSA")) 
        {
          keyAlgorithm = "Ed25519";
        }
      }
		  else if (StringHelper.EqualsIgnoreCase(keyAlgorithm, "X957_DSA"))
		  {
			 keyAlgorithm = "DSA"; 
		  }
      // The same KeyHandle is passed to both BuildCertificate and ExportPfx, so the exported
      // private key matches the certificate's public key.
      KeyHandle algo = CreateKeyHandle(keyAlgorithm, keySize);
      return ExportPfx(BuildCertificate(algo, subject, serialNumber, validFrom, validTo, signingCertificate, extensions, signatureAlgorithm), password, algo, signingCertificate, friendlyName, exportFormat);
		}
    }
}
