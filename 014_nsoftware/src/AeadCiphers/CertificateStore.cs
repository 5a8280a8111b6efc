/*
 * Wraps a native certificate store: it opens a user or machine system store by name, or a PFX
 * blob, into StoreHandle, and it hands store types 6 and above to the base provider. Lookups by
 * thumbprint, by issuer and serial, or by alias and key data set certHandle. Later calls for key
 * presence, container name, key algorithm, public key, export and signing all read certHandle, so
 * a successful lookup must come first. AddForward walks every certificate in the open store into a
 * sink. Other methods build certificates from requests or from scratch, sign them with an issuer's
 * private key found the same way, and move keys in and out of platform key storage providers.
 */
using System;
using System.ComponentModel;
using ScpIO;
using AeadCiphers;

namespace AeadCiphers
{
	internal partial class CertificateStore : CertificateProvider, ISshEngine, IDisposable
	{
		/// <summary>
		/// Encoding type passed to the native calls below that create, decode or search
		/// certificates.
		/// </summary>
		private const int CertEncodingType = 65537;
		/// <summary>
		/// Location bits for a system store open (user for type 0, machine for type 1); the
		/// read-only bit is added only when OpenStore is asked for it.
		/// </summary>
		private const int UserSystemStoreFlag = 65536;
		private const int MachineSystemStoreFlag = 131072;
		private const int ReadOnlyStoreFlag = 32768;
		/// <summary>
		/// Property id queried with a null buffer; a nonzero size reported back is what HasChannel
		/// returns as true and what AddForward passes to the sink.
		/// </summary>
		private const int KeySpecPropertyId = 6;

		/// <summary>
		/// Set to true only after OpenStore has opened a PFX blob without an exception.
		/// </summary>
		public bool PfxOpened = false;
		/// <summary>
		/// Recorded by ConnectWithOptions; when set, SignCertificate looks for the signing
		/// certificate in this issuer's store instead of in this one.
		/// </summary>
		private NativeCertificate issuerCertificate = null;
		/// <summary>
		/// Caller-supplied bits used when a PFX blob is opened; OpenStore may add one more bit to
		/// them but never removes any.
		/// </summary>
		private uint storeFlags = 0;
		/// <summary>
		/// Native store handle filled by OpenStore. While it is zero, FindInStore falls back to
		/// certHandle alone.
		/// </summary>
		protected IntPtr StoreHandle = IntPtr.Zero;
		/// <summary>
		/// Certificate picked by the last lookup, or built lazily by GetNativeHandle; the key and
		/// container queries below act on it.
		/// </summary>
		private IntPtr certHandle = IntPtr.Zero;

		internal string Description = "";

		private ObjectList certificateList = new ObjectList();

		/// <summary>
		/// When false, OpenStore ORs 32768 into the PFX open flags.
		/// </summary>
		private bool userKeyset = true;

		public CertificateStore() : base()
		{
		}

		/// <summary>
		/// Reset runs only on the disposing path, before the base class releases its own state.
		/// </summary>
		public override void Dispose(bool disposing)
		{
			if (disposing)
			{
			  Reset();
			}
			base.Dispose(disposing);
		}

		public void SetStoreType(int storeType)
		{
			// Accepts 0 through 23; anything else raises error 202 and leaves SourceType
			// unchanged.
			if (storeType < 0 || storeType >= 24)
			{
				throw new EngineException(202, "Invalid cert store type.");
			}
			SourceType = storeType;
		}

		public int GetStoreType()
		{
			return SourceType;
		}

		public void SetCertificateData(byte[] data)
		{
			// Null data becomes length 0, so SetCertificateSegment takes its reset path.
			this.SetCertificateSegment(data, 0, data == null ? 0 : data.Length);
		}

		public void SetCertificateSegment(byte[] data, int offset, int length)
		{
			RawData = (data == null) ? null : BufferHelper.Copy(data, offset, length);

			// Null or empty input resets instead of opening. Otherwise the current SourceType and
			// Password decide how the bytes are opened, so set both before calling this.
			if (data == null || length == 0)
			{
				Reset();
				return;
			}
			
			SendPacket(SourceType, RawData, Password);
			
		}

		public override byte[] GetRawData()
		{
			return RawData; 
		}

		public void SetPassword(string password)
		{
		  Password = password;
		}

		public string GetPassword()
		{
		  // Never returns null; an unset password reads back as an empty string.
		  if (Password == null) return "";
		  return Password;
		}

		public void SetStoreFlags(uint flags)
		{
		  storeFlags = flags;
		}

		public uint GetStoreFlags()
		{
		  return storeFlags;
		}

		internal IntPtr GetStoreHandle()
		{
		  return StoreHandle;
		}
		
		/// <summary>
		/// Types 0 to 5 are opened natively and never read-only on this path. For example, type 3
		/// becomes OpenStore(3, data, password, false), and type 6 goes to the base provider.
		/// </summary>
		public override void SendPacket(int storeType, byte[] data, string password)
		{
			if (storeType >= 6)
			{
			  base.SendPacket(storeType, data, password);
			}
			else
			{
			  OpenStore(storeType, data, password, false);
			}
		}
		
		internal void OpenStore(int storeType, byte[] data, string password, bool readOnly)
		{
			// Reset runs before the type check, so even a rejected type discards whatever Reset
			// clears.
			Reset();

			// SetStoreType accepts types 4 and 5, but they are refused here with ErrorStoreType.
			if (storeType == 4 || storeType == 5)
			{
				String message = "Functionality not available: cannot open certificate store type \"" + storeType.ToString() + "\" in Windows.";
				throw new EngineException(ErrorStoreType, message);
			}

			// With null data nothing is opened, but the type, data and password are still recorded
			// at the end.
			if (data != null)
			{
				switch (storeType)
				{
					case 0:
					case 1:
						{
							// The data bytes are read as the store name. Example: type 1 with
							// readOnly set gives MachineSystemStoreFlag | ReadOnlyStoreFlag |
							// OpenExistingFlag.
							Int32 flags = 0;
							if (storeType == 0)
							{
								flags |= UserSystemStoreFlag; 
							}
							else
							{
								flags |= MachineSystemStoreFlag;
							}
							
							if (readOnly)
							{
								flags |= ReadOnlyStoreFlag;
							}
							
							flags |= OpenExistingFlag;
							StoreHandle = StoreNative.OpenSystemStore(flags, BufferHelper.GetString(data));
						
							break;
						}

					case 2:
					case 3:
						{
							System.OperatingSystem osVersion = System.Environment.OSVersion;

							// PFX opening is refused on Windows CE below major version 5, before
							// the data is examined.
							if ((osVersion.Platform == PlatformID.WinCE)
									&& (osVersion.Version.Major < 5))
							{
								string notSupported = "Functionality not available: PFX stores are not supported on Windows CE before version 5.0.";
								throw new EngineException(ErrorStoreType, notSupported);
							}

							var pfxData = data;
							// Type 2 treats the data as a string that ReadBinaryData turns into
							// PFX bytes; type 3 takes the bytes as given.
							if (storeType == 2)
							{
								pfxData = PkcsCertificates.ReadBinaryData(BufferHelper.GetString(data));
							}
															
							// Content that IsBinary rejects is passed through Decode before the
							// open, so PFX data in a textual form is also accepted.
							if (!BufferHelper.IsBinary(pfxData))
							{
								pfxData = BufferHelper.Decode(0x01, pfxData);
							}
							
							try
							{
								uint flags = storeFlags;
								
								// Only the bit for a non-user keyset is added; every other bit of
								// storeFlags reaches the native call unchanged.
								flags = flags | (!userKeyset ? (uint)32768 : (uint)0);

								StoreHandle = nsoftware.Sys.Internal.Public.CertLib.OpenPFXStore(pfxData, password, flags);
							}
							catch (nsoftware.Sys.Internal.Public.NSSystemException ex)
							{
								// Native failures are rethrown as error 271 and keep the original
								// exception as the inner one.
								throw new EngineException((Exception)ex, 271, ex.Message);
							}

							PfxOpened = true;

							break;
						}

					default:
						break;
				}
			}

			// Stored after the switch so later SendPacket, lookup and export calls see the type
			// this store was opened with.
			SourceType = storeType;
			RawData = data;
			Password = password;
		}

		public override CertificateInfo OpenChannel(string thumbprint)
		{
		  // Thumbprint route. The next two entry points fill the alias and key-data route and the
		  // issuer and serial route of the same core method.
		  return FindCertificateCore("","","",null,thumbprint);
		}

		public override CertificateInfo OpenChannelWithData(string alias, byte[] keyData)
		{
		  return FindCertificateCore("","",alias,keyData,null);
		}

		public override CertificateInfo OpenNamedChannel(string issuer, string serialNumber)
		{
		  return FindCertificateCore(issuer,serialNumber,"",null,null);
		}

		protected internal override CertificateInfo FindCertificateCore(string issuer, string serialNumber, String alias, byte[] keyData, String thumbprint)
		{
			// Alias and ExportedKey are kept on the object because SignCertificate reuses them to
			// find the issuer certificate later.
			Alias = alias;
			ExportedKey = BufferHelper.Copy(keyData);

			if (SourceType >= 6)
			{
				return base.FindCertificateCore(issuer, serialNumber, Alias, ExportedKey, thumbprint);
			}

			// A nonempty thumbprint takes precedence over the other criteria. Both native branches
			// overwrite certHandle even when nothing is found, and a zero handle then yields an
			// empty CertificateInfo.
			if (thumbprint != null && thumbprint.Length > 0)
			{
				// Hex text becomes raw hash bytes, e.g. "0A1B" gives {0x0A, 0x1B}.
				var hash = BufferHelper.FromHex(thumbprint);
				certHandle = nsoftware.Sys.Internal.Public.CertLib.FindCertThumbprint(StoreHandle, hash);
				return ToCertificateInfo(certHandle);
			}

			certHandle = FindCertHandle(issuer, serialNumber, Alias, ExportedKey);

			return ToCertificateInfo(certHandle);

		}

		public IntPtr FindCertHandle(String issuer, String serialNumber, String alias, byte[] keyData)
		{
			try
			{
				// Issuer and serial are used only when both are nonempty. Otherwise the alias is
				// used, with any key data first converted to DER, and the last flag is true only
				// for PFX types 2 and 3.
				if (issuer.Length > 0 && serialNumber.Length > 0)
				{
					return nsoftware.Sys.Internal.Public.CertLib.FindCertIssuer(StoreHandle, issuer, serialNumber);
				}
				else
				{
					if(keyData != null && keyData.Length > 0)
					{
					   keyData = PkcsCertificates.ToDer(keyData); 
					}
					
					return nsoftware.Sys.Internal.Public.CertLib.FindCert(StoreHandle, alias, keyData, this.SourceType == 3 || this.SourceType == 2);
				}
			}
			catch (nsoftware.Sys.Internal.Public.NSSystemException ex)
			{
					// Native lookup failures from either branch surface as error 272.
					throw new EngineException((Exception)ex, 272,  ex.Message);
			}
		}

		private static CertificateInfo ToCertificateInfo(IntPtr handle)
		{
			CertificateInfo info = new CertificateInfo();

			// A zero handle gives a default CertificateInfo with no fields set, rather than an
			// exception.
			if (handle == IntPtr.Zero)
			{
				return info;
			}

			byte[] encoded = nsoftware.Sys.Internal.Public.CertLib.GetDEREncoded(handle);

			info.SetEncoded(encoded);
			info.SetEffectiveDate(nsoftware.Sys.Internal.Public.CertLib.GetEffectiveDate(handle));
			info.SetExpirationDate(nsoftware.Sys.Internal.Public.CertLib.GetExpirationDate(handle));
			info.SetExtensions(GetExtensions(handle));
			info.SetIssuer(nsoftware.Sys.Internal.Public.CertLib.GetIssuer(handle));
			info.SetIssuerX500(PkcsCertificates.BytesToText(nsoftware.Sys.Internal.Public.CertLib.GetIssuerAsn(handle), true));
			info.SetKeyAlgorithm(nsoftware.Sys.Internal.Public.CertLib.GetPublicKeyAlgorithm(handle));
			info.SetKeySize(nsoftware.Sys.Internal.Public.CertLib.GetPublicKeyLength(handle));
			info.SetSerialNumber(nsoftware.Sys.Internal.Public.CertLib.GetSerialNumber(handle));
			info.SetSignatureAlgorithm(nsoftware.Sys.Internal.Public.CertLib.GetSignatureAlgorithm(handle));
			info.SetSubject(nsoftware.Sys.Internal.Public.CertLib.GetSubject(handle));
			info.SetSubjectX500(PkcsCertificates.BytesToText(nsoftware.Sys.Internal.Public.CertLib.GetSubjectAsn(handle), true));
			// All three thumbprints are computed locally over the same DER bytes fetched once
			// above, not read from the native side.
			info.SetMd5Thumbprint(PkcsCertificates.HashHex("MD5", encoded));
			info.SetSha1Thumbprint(PkcsCertificates.HashHex("SHA1", encoded));
			info.SetSha256Thumbprint(PkcsCertificates.HashHex("SHA256", encoded));
			info.SetVersion(nsoftware.Sys.Internal.Public.CertLib.GetVersion(handle));
			info.SetFriendlyName(nsoftware.Sys.Internal.Public.CertLib.GetFriendlyName(handle));

			return info;

		}

		public int GetKeyAlgorithmCode()
		{
			return GetAlgorithmCode(certHandle);
		}
		
		private int GetAlgorithmCode(IntPtr handle)
		{
			// The native algorithm name is mapped only when GetStatus returns -1. Null gives 0,
			// RSA 1, DSA 2, EC 3, EdDSA 4, and any other name 255, so "RSA_RSA" yields 1.
			int code = GetStatus();

			if (code == -1)
			{
				string algorithm = nsoftware.Sys.Internal.Public.CertLib.GetPublicKeyAlgorithm(handle);
				
				if (algorithm == null)
				{
					code = 0;
				}
				else if (algorithm.Equals("RSA_RSA"))
				{
					code = 1;
				}
				else if (algorithm.Equals("X957_DSA"))
				{
					code = 2;
				}
				else if (algorithm.Equals("IdEcPublicKey"))
				{
					code = 3;
				}
				else if (algorithm.Equals("EdDSA"))
				{
					code = 4;
				}
				else
				{
					code = 255;
				}
			}
			
			return code;
		}

		private byte[] GetPublicKeyBytes(IntPtr handle)
		{
			// Callers get an empty array, never null, when no public key info is available.
			byte[] result = EmptyBytes.Empty;

			CertificateKeyInfo keyInfo = GetPublicKeyOf(handle);
			
			if (keyInfo != null)
			{
				result = keyInfo.GetEncoded();
			}
			
			return result;
		}

		public CertificateKeyInfo GetKeyInfo()
		{
			return GetPublicKeyOf(certHandle);
		}

		private static ObjectList GetExtensions(IntPtr handle)
		{
			ObjectList extensions = new ObjectList();

			IntPtr extension = IntPtr.Zero;

			// The count is read once, and each native call takes the previous extension pointer,
			// starting from zero, so exactly count entries are appended in native order.
			int count = nsoftware.Sys.Internal.Public.CertLib.GetExtensionCount(handle);
			
			for (int i = 0; i < count; i++)
			{
				extension = nsoftware.Sys.Internal.Public.CertLib.GetNextExtension(handle, extension);
				string oid = nsoftware.Sys.Internal.Public.CertLib.GetExtensionOid(extension);
				byte[] value = nsoftware.Sys.Internal.Public.CertLib.GetExtensionValue(extension);
				bool critical = nsoftware.Sys.Internal.Public.CertLib.GetExtensionCritical(extension);
				extensions.Add(new CertificateExtension(oid, value, critical));
			}

			return extensions;
		}

		public override string ResolveName(string name)
		{
			if (SourceType >= 6)
			{
				return base.ResolveName(name);
			}

			// For native store types this returns PEM text labelled PRIVATE KEY. When FindReader
			// finds nothing, the PEM wraps an empty byte array.
			byte[] keyBytes = EmptyBytes.Empty;

			PrivateKeyInfo keyInfo = FindReader(name);

			if (keyInfo != null)
			{
				keyBytes = keyInfo.GetEncoded();
			}

			return BufferHelper.GetString(BufferHelper.ToPem(keyBytes, "PRIVATE KEY"));
		}

		private byte[] CopyReversed(byte[] data, int offset, int length)
		{
			// Copies a slice and reverses it, e.g. {1,2,3,4} with offset 1 and length 2 gives
			// {3,2}.
			byte[] copy = BufferHelper.Copy(data, offset, length);
			Array.Reverse(copy);
			return copy;
		}

		public bool GetUserKeyset()
		{
			return userKeyset;
		}
		
		public void SetUserKeyset(bool value)
		{
			userKeyset = value;
		}

		public override bool HasChannel(string name)
		{
			if (SourceType >= 6)
			{
				return base.HasChannel(name);
			}

			// Without a prior successful lookup there is no certificate to ask, so the answer is
			// false.
			if (certHandle == IntPtr.Zero)
			{
				return false;
			}
			
			int size = 0;
			nsoftware.Sys.Internal.Public.WinSSL.CertGetCertificateContextProperty(certHandle, KeySpecPropertyId, IntPtr.Zero, ref size);
			
			return size > 0;
		}

		public override string GetChannelName(string name)
		{
			if (SourceType >= 6)
			{
				return base.GetChannelName(name);
			}

			// Returns the private key container of certHandle; SignWithKeyStorage and
			// CreateCertificateResult pass it to the key storage provider.
			return nsoftware.Sys.Internal.Public.CertLib.GetPrivateKeyContainer(certHandle);
		}

		internal void AddCertToStore(IntPtr cert, int disposition)
		{
			// Add the cert to an opened cert store
			try
			{
				// The disposition goes to the native add unchanged; failures become error 282.
				nsoftware.Sys.Internal.Public.CertLib.AddCertificateToStore(StoreHandle, cert, disposition);
			}
			catch (nsoftware.Sys.Internal.Public.NSSystemException ex)
			{
				throw new EngineException((Exception)ex, 282, ex.Message);
			}
		}

		internal void AddEncodedCertToStore(byte[] encoded, int disposition, ref IntPtr cert)
		{
			// Add the cert to an opened cert store
			try
			{
				// The native call may set cert to the added context through the ref parameter;
				// failures become error 282.
				nsoftware.Sys.Internal.Public.CertLib.AddEncodedCertToStore(StoreHandle, encoded, disposition, ref cert);
			}
			catch (nsoftware.Sys.Internal.Public.NSSystemException ex)
			{
				throw new EngineException((Exception)ex, 282, ex.Message);
			}
		}

		internal IntPtr FindInStore(int encoding, int findType, IntPtr previous)
		{
			// With no store open this yields certHandle once and then zero. Passing zero returns
			// certHandle, and passing certHandle returns zero, so AddForward still visits the
			// single current certificate. If certHandle is zero, the walk ends at once.
			if (StoreHandle == IntPtr.Zero)
			{
				if (previous == certHandle)
				{
					return IntPtr.Zero;
				}
				return certHandle;
			}
			return nsoftware.Sys.Internal.Public.WinSSL.CertFindCertificateInStore(StoreHandle, encoding, 0, findType, IntPtr.Zero, previous);
		}

		internal void DeleteCertificate(IntPtr cert)
		{
		  if (!nsoftware.Sys.Internal.Public.WinSSL.CertDeleteCertificateFromStore(cert))
		  {
		    // A false result from the native delete becomes error 287.
		    throw new EngineException(287, "Can't delete certificate.");
		  }
		}

		public override void AddForward(CertificateSink sink)
		{
		  if (SourceType >= 6)
		  {
		    base.AddForward(sink);
		    return;
		  }
		  // Pending event errors are cleared first and checked before and after each step, so an
		  // error raised inside the sink ends the walk on the next check.
		  SetPendingEventError(null);

		  int encoding = CertEncodingType;
		  IntPtr cert = IntPtr.Zero;
		  IntPtr previous = IntPtr.Zero;

		  while (true)
		  {
		    ThrowPendingEventError();

		    // Each result is fed back as previous, which advances the native enumeration until it
		    // returns zero.
		    cert = FindInStore(encoding, 0, previous);

		    previous = cert;

		    if (cert == IntPtr.Zero) break;

		    ThrowPendingEventError();

		    String subject = nsoftware.Sys.Internal.Public.CertLib.GetSubject(cert);
		    String issuer = nsoftware.Sys.Internal.Public.CertLib.GetIssuer(cert);
		    String serialNumber = nsoftware.Sys.Internal.Public.CertLib.GetSerialNumber(cert);

		    int size = 0;
		    nsoftware.Sys.Internal.Public.WinSSL.CertGetCertificateContextProperty(cert, KeySpecPropertyId, IntPtr.Zero, ref size);

		    byte[] encoded = nsoftware.Sys.Internal.Public.CertLib.GetDEREncoded(cert);
		    // Each certificate goes to the sink as PEM, along with its subject, issuer, serial and
		    // whether the key-spec property has a size.
		    encoded = BufferHelper.ToPem(encoded, "CERTIFICATE");
		    sink.AddCertificate(encoded, subject, issuer, serialNumber, size > 0);
		  }
		}

		public override byte[] GetChannelBytes(string name)
		{
			return ExportStoreCertificate(name, false);
		}

		public byte[] SignWithKeyStorage(string password)
		{
			// Builds a PKCS#12 from the current native certificate. If exporting the key from the
			// software key storage provider throws anything, the result holds the certificate
			// without a key.
			byte[] encoded = nsoftware.Sys.Internal.Public.CertLib.GetDEREncoded(GetNativeHandle());

			CertificateWrapper wrapper = new CertificateWrapper();
			wrapper.DecodeExact(encoded);

			String container = GetChannelName("");
			byte[] keyBlob = EmptyBytes.Empty;
			try
			{
				PkcsCertificates.GetKeyTypeName(GetKeyAlgorithmCode());
				keyBlob = KeyProviderHelper.ExportKey(container, "Microsoft Software Key Storage Provider", PkcsCertificates.GetKeyTypeName(GetKeyAlgorithmCode()), "");
			}
			catch (Exception)
			{
				return PkcsCertificates.CreatePkcs12(wrapper, password, null, null, "2.16.840.1.101.3.4.1.42", "2.16.840.1.101.3.4.1.42");
			}

			KeyHandle key = PkcsCertificates.KeyFromPkcs8(keyBlob);

			return PkcsCertificates.CreatePkcs12(wrapper, password, key, null, "2.16.840.1.101.3.4.1.42", "2.16.840.1.101.3.4.1.42");
		}

		public void ImportToPlatformStore(KeyHandle key, byte[] certData, int disposition, string password)
		{
			string provider = "Microsoft Platform Crypto Provider";
			byte[] keyBlob = PkcsCertificates.KeyToPkcs8(key);

			// Machine stores (type 1) store the key with flag 32, and others with 0. EC keys use
			// key spec 2, and all other keys use 1.
			uint keyFlags = (uint)(SourceType == 1 ? 32 : 0);
			int keySpec = key.IsEc() ? 2 : 1;

			IntPtr cert = nsoftware.Sys.Internal.Public.WinSSL.CertCreateCertificateContext(CertEncodingType, certData, certData.Length);

			DnReader containerName = new DnReader();
			// The container name is 16 random bytes written as 32 uppercase hex characters, so
			// each import gets its own container.
			byte[] randomBytes = CryptoEngine.RandomBytes(16);
			containerName.AppendHex(randomBytes);
			containerName.MakeUpperCase();

			// The certificate is linked to the container before the key is stored there and before
			// the certificate is added to the store.
			nsoftware.Sys.Internal.Public.CertMgrLib.CertSetCertificateContextProperty(
				containerName.ToText(), provider, 0u, 0, cert);

			KeyProviderHelper.StoreKey(containerName.ToText(), keyBlob, keyFlags, keySpec, provider, PkcsCertificates.GetKeyTypeName(key.KeyType), password);

			AddCertToStore(cert, disposition);
		}

		public CertificateBundle CreateCertificateResult(CertificateWrapper wrapper, string password, string algorithm, string option, string certEncryptionOid, string keyEncryptionOid)
		{
			string provider = "Microsoft Platform Crypto Provider";

			// Exports the key from the container of the current certificate and wraps it with the
			// certificate into a PFX. The PFX is then loaded back through LoadBundle to form the
			// returned bundle.
			KeyHandle key = PkcsCertificates.KeyFromPkcs8(KeyProviderHelper.ExportKey(GetChannelName(""),
				provider, algorithm, option));

			byte[] pfx = PkcsCertificates.CreatePkcs12(wrapper, password, key, null, certEncryptionOid, keyEncryptionOid);

			CertificateBundle bundle = new CertificateBundle();
			PkcsCertificates.LoadBundle(bundle, pfx, password);

			return bundle;
		}

		public override void Connect(string subject, int serialNumber, int startDays, int validityDays, NativeCertificate issuer, CertificateInfo template, ObjectList extensions, string algorithm, int keySize, string option, string extra1, string extra2, string extra3)
		{
		  // Passes true to CreateStoreCertificate, whereas ConnectWithOptions passes false after
		  // recording its issuer.
		  CreateStoreCertificate(subject, serialNumber, startDays, validityDays, algorithm, keySize, true, option);
		}

		public override void ConnectWithOptions(string subject, int serialNumber, int startDays, int validityDays, NativeCertificate issuer, CertificateInfo template, ObjectList extensions, string algorithm, int keySize, string option, string extra1, string extra2)
		{
			// The issuer's subject and PEM become the Alias and ExportedKey that SignCertificate
			// later uses to find the signing certificate.
			Alias = issuer.GetSubject();

			ExportedKey = issuer.ToPem();
			issuerCertificate = issuer;
			
			CreateStoreCertificate(subject, serialNumber, startDays, validityDays, algorithm, keySize, false, option);	
			
		}

		private nsoftware.Sys.Internal.Public.CERT_INFO CreateCertInfo(nsoftware.Sys.Internal.Public.CRYPT_BLOB subject, int serialNumber, int startDays, int validityDays)
		{
			// Uses the same signature OID that FormatPayload chooses for sha1 and for unrecognized
			// hash names.
			return BuildCertInfo(subject, serialNumber, startDays, validityDays, "1.2.840.113549.1.1.5");
		}

		private nsoftware.Sys.Internal.Public.CERT_INFO BuildCertInfo(nsoftware.Sys.Internal.Public.CRYPT_BLOB subject, int serialNumber, int startDays, int validityDays, String signatureOid)
		{
			nsoftware.Sys.Internal.Public.CERT_INFO info = new nsoftware.Sys.Internal.Public.CERT_INFO();
			// The version field is 2, and no extensions are included.
			info.dwVersion = 2u;
			info.cExtension = 0;
			info.Subject = subject;

			if(serialNumber == 0)
			{
				// A zero serial is replaced by the low 32 bits of the current clock ticks.
				serialNumber = (int)DateTime.Now.Ticks;
			}
			// The serial is written as 4 bytes in BitConverter's platform byte order, e.g. 1 gives
			// {01,00,00,00} on little-endian machines.
			byte[] serialBytes = BitConverter.GetBytes(serialNumber);
			info.SerialNumber.pbData = System.Runtime.InteropServices.Marshal.AllocHGlobal(serialBytes.Length);
			System.Runtime.InteropServices.Marshal.Copy(serialBytes, 0, info.SerialNumber.pbData, serialBytes.Length);
			info.SerialNumber.cbData = serialBytes.Length;
			nsoftware.Sys.Internal.Public.CertMgrLib.SetCertInfoSignatureAlg(BufferHelper.GetBytes(signatureOid+"\0"), ref info);

			// Validity starts startDays from now in UTC and ends validityDays after that start.
			// For example, -1 and 365 give yesterday until 364 days from now.
			DateTime notBefore = DateTime.UtcNow.AddDays(startDays);
			nsoftware.Sys.Internal.Public.MYFILETIME fileTime = new nsoftware.Sys.Internal.Public.MYFILETIME();
			nsoftware.Sys.Internal.Public.SYSTEMTIME systemTime = new nsoftware.Sys.Internal.Public.SYSTEMTIME();
			systemTime.wYear = (short)notBefore.Year;
			systemTime.wMonth = (short)notBefore.Month;
			systemTime.wDay = (short)notBefore.Day;
			systemTime.wHour = (short)notBefore.Hour;
			systemTime.wMinute = (short)notBefore.Minute;
			systemTime.wSecond = (short)notBefore.Second;
			systemTime.wMilliseconds = (short)notBefore.Millisecond;
			systemTime.wDayOfWeek = (short)notBefore.DayOfWeek;
			nsoftware.Sys.Internal.Public.RtlLib.SystemTimeToFileTime(ref systemTime, ref fileTime);
			info.NotBefore = fileTime;
			DateTime notAfter = notBefore.AddDays(validityDays);
			// The same SYSTEMTIME is reused, with every field overwritten, before the second
			// conversion.
			systemTime.wYear = (short)notAfter.Year;
			systemTime.wMonth = (short)notAfter.Month;
			systemTime.wDay = (short)notAfter.Day;
			systemTime.wHour = (short)notAfter.Hour;
			systemTime.wMinute = (short)notAfter.Minute;
			systemTime.wSecond = (short)notAfter.Second;
			systemTime.wMilliseconds = (short)notAfter.Millisecond;
			systemTime.wDayOfWeek = (short)notAfter.DayOfWeek;
			nsoftware.Sys.Internal.Public.RtlLib.SystemTimeToFileTime(ref systemTime, ref fileTime);
			info.NotAfter = fileTime;
			return info;
		}

	  public override string FormatPayload(byte[] request, int serialNumber, int startDays, int validityDays, string hashAlgorithm)
	  {
	    byte[] requestDer;

	    try
	    {
	      // Any failure with the NEW CERTIFICATE REQUEST label falls back to the plain CERTIFICATE
	      // REQUEST label.
	      requestDer = BufferHelper.Dearmor(request, "NEW CERTIFICATE REQUEST");
	    }
	    catch
	    {
	      requestDer = BufferHelper.Dearmor(request, "CERTIFICATE REQUEST");
	    }

	    int size = 2048;
	    byte[] buffer = new byte[size];
	    // The request is decoded into a fixed 2048-byte buffer; a false result throws the native
	    // system exception.
	    if (!nsoftware.Sys.Internal.Public.WinSSL.CryptDecodeObject(CertEncodingType,
	      4,
	      requestDer, buffer.Length, 0, buffer, ref size))
	    {
				throw new nsoftware.Sys.Internal.Public.CSystemException();
	    }

	    nsoftware.Sys.Internal.Public.CERT_REQUEST_INFO requestInfo = nsoftware.Sys.Internal.Public.CertMgrLib.SetCSR(buffer);

	    String signatureOid = "1.2.840.113549.1.1.5";
	    // The hash name is matched case-insensitively, and any unlisted name keeps the default OID
	    // set above.
	    if (hashAlgorithm.ToLower().Equals("md2"))
	    {
	      signatureOid = "1.2.840.113549.1.1.2";
	    }
	    else if (hashAlgorithm.ToLower().Equals("md5"))
	    {
	      signatureOid = "1.2.840.113549.1.1.4";
	    }
	    else if (hashAlgorithm.ToLower().Equals("sha1"))
	    {
	      signatureOid = "1.2.840.113549.1.1.5";
	    }
	    else if (hashAlgorithm.ToLower().Equals("sha256"))
	    {
	      signatureOid = "1.2.840.113549.1.1.11";
	    }
	    else if (hashAlgorithm.ToLower().Equals("sha384"))
	    {
	      signatureOid = "1.2.840.113549.1.1.12";
	    }
	    else if (hashAlgorithm.ToLower().Equals("sha512"))
	    {
	      signatureOid = "1.2.840.113549.1.1.13";
	    }

	    nsoftware.Sys.Internal.Public.CERT_INFO certInfo = BuildCertInfo(requestInfo.Subject, serialNumber, startDays, validityDays, signatureOid);

	    // Subject and public key come from the request, while serial, validity and signature
	    // algorithm come from the arguments.
	    certInfo.SubjectPublicKeyInfo = requestInfo.SubjectPublicKeyInfo;

	    return BufferHelper.GetString(BufferHelper.ToPem(SignCertificate(certInfo), "CERTIFICATE"));
	  }

		private byte[] SignCertificate(nsoftware.Sys.Internal.Public.CERT_INFO info)
		{
			int size = 3000;
			byte[] buffer = new byte[size];

			// The issuer is searched in the recorded issuer's store when there is one, and
			// otherwise in this store, using Alias and ExportedKey.
			CertificateStore issuerStore = null;
			if (this.issuerCertificate !=null)
			{
				issuerStore = this.issuerCertificate.GetCertificateStore() as CertificateStore;
			}
			else
			{
				issuerStore = this;
			}
			IntPtr issuerCert = IntPtr.Zero;
			if (issuerStore != null)
			{
				issuerCert = issuerStore.FindCertHandle("", "", Alias, ExportedKey);
			}

			// No issuer handle, or one without certificate info, raises error 144 before any key
			// is touched.
			if (issuerCert == IntPtr.Zero || nsoftware.Sys.Internal.Public.CertMgrLib.GetCertInfo(issuerCert) == IntPtr.Zero)
			{
				throw new EngineException(144, "Can't find Issuer certificate.");
			}

			info.Issuer = nsoftware.Sys.Internal.Public.CertMgrLib.GetIssuerBlob(issuerCert);

			IntPtr keyProvider = IntPtr.Zero;
			int keySpec = 0;
			bool callerFree = false;
			// Failure to get the issuer's private key raises error 286.
			if (!nsoftware.Sys.Internal.Public.WinSSL.CryptAcquireCertificatePrivateKey(issuerCert, 1, ref keyProvider, ref keySpec, ref callerFree))
			{
				string message = "Cannot acquire Issuer private key.";
				throw new EngineException(286, message);
			}

			try
			{
				// The result is encoded into a 3000-byte buffer, and size is updated to the bytes
				// actually written, which are then copied out; native failures become error 283.
				nsoftware.Sys.Internal.Public.CertMgrLib.CryptSignAndEncodeCertificate(keyProvider, keySpec, info, info.SignatureAlgorithm, buffer, ref size);
			}
			catch (nsoftware.Sys.Internal.Public.NSSystemException ex)
			{
				throw new EngineException((Exception)ex, 283, ex.Message);
			}

			byte[] signed = new byte[size];
			Array.Copy(buffer, 0, signed, 0, size);

			return signed;
		}

		public override CertificateKeyInfo OpenSubChannel(string name, byte[] data)
		{
			if (SourceType >= 6)
			{
				return base.OpenSubChannel(name, data);
			}

			// Native store types answer from certHandle, whatever name or data is passed.
			return GetPublicKeyOf(certHandle);
		}

		protected internal static IntPtr DecodeCertificate(string certificate)
		{
			// Text input is turned into bytes by ReadBinaryData and then into a native context.
			return CreateCertContext(PkcsCertificates.ReadBinaryData(certificate));
		}

		protected internal static IntPtr CreateCertContext(byte[] encoded)
		{
			// Empty or null input and a failed native decode both raise error 280; the latter
			// includes the last native error text.
			if (encoded == null || encoded.Length == 0)
			{
				string emptyMessage = "The certificate could not be decoded: certificate data is empty.";
				throw new EngineException(280, emptyMessage);
			}
			
			encoded = PkcsCertificates.ToDer(encoded);
			
			IntPtr context = nsoftware.Sys.Internal.Public.WinSSL.CertCreateCertificateContext(CertEncodingType, encoded, encoded.Length);
			if (context == IntPtr.Zero)
			{
				String message = "The certificate could not be decoded: " + nsoftware.Sys.Internal.Public.NSSystem.FormatLastError();
				throw new EngineException(280, message);
			}

			return context;
		}
		
		public override IntPtr GetNativeHandle()
		{
			// Provider-backed types build a handle only once. The first entry whose subject equals
			// Alias is turned into a native context and cached in certHandle, so later calls
			// return it directly.
			if (certHandle == IntPtr.Zero && SourceType >= 6)
			{
				CertificateEntry found = null;

				var count = this.Certificates.Count;
				for (int index = 0; index < count; index++)
				{
					CertificateEntry entry = (CertificateEntry)Certificates.GetAt(index);
					if (GetSubjectName(entry.Certificate).Equals(Alias))
					{
						found = entry;
						break;
					}
				}

				if (found != null)
				{
					certHandle = CreateCertContext(GetRawCertificate(found.Certificate));

					ReleaseNative(FindCertificateHandle(GetSubjectName(found.Certificate)));
				}
			}

			return certHandle;
		}
		
		private void AppendPadded(ByteQueue2 queue, byte[] data, int offset, int length)
		{
			int padding = 0;
			// Pads with zeros when the data runs short. Example: data length 5, offset 2, length 6
			// gives 3 available bytes, so it writes 3 bytes followed by 3 zeros.
			if (data.Length - offset < length)
			{
				padding = length - (data.Length - offset);
				length = length - padding;
			}
			queue.Write(data, offset, length);
			for (int i = 0; i < padding; i++)
			{
				queue.AppendByte(0x00);
			}
		}

		private static byte[] ReverseInPlace(byte[] data)
		{
			// Reverses the given array itself and returns that same array.
			Array.Reverse(data, 0, data.Length);
			return data;
		}
	}
}
