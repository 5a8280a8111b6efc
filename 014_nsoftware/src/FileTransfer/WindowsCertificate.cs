/*
 * Opens Windows certificate stores through CAPI and handles store types 0 to 5 here. Store types 6
 * and up go to the base class. Callers set the store type, password and flags, then supply store
 * data; OpenStoreCore turns that into the shared StoreHandle. Lookups (subject thumbprint, issuer
 * and serial, or thumbprint and SKID) keep the found context in _certContext. Key queries,
 * private-key checks, enumeration and certificate signing all read that context later.
 * ConfigureChannel records an issuer so SignCertificate can find the issuer's certificate and
 * private key, then sign a CERT_INFO built from a request.
 */
namespace FileTransfer {
using System;
using CertificateModel;
using FileTransfer;

using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using nsoftware.Sys.Internal.Public;

internal partial class WindowsCertificate :CertificateBase, ISshChannelSession, IDisposable
{
  //////
  // Fields
  //////

  public bool OwnsStoreHandle;
  /// <summary>
  /// Set only by ConfigureChannel. When it is non-null, SignCertificate searches this issuer's
  /// store instead of this object's own store.
  /// </summary>
  private CertificateHandle _certificateManager = null;  // SSH certificate manager
  /// <summary>
  /// ORed into the flags passed to OpenPFXStore, so it only affects store types 2 and 3, and must
  /// be set before the store data is supplied.
  /// </summary>
  private uint _openFlags = 0;     // CAPI certificate flags
  /// <summary>
  /// Set by OpenStoreCore and Zero until a type 0 to 3 store is opened with data.
  /// FindCertificateInStore falls back to _certContext while this is Zero.
  /// </summary>
  protected IntPtr StoreHandle = IntPtr.Zero;  // certificate store handle
  /// <summary>
  /// Holds the result of the latest lookup or of GetNativeHandle. HasChannel, GetKeyAlgorithm,
  /// GetChannelName and CreateChannelHandle all read it.
  /// </summary>
  private IntPtr _certContext = IntPtr.Zero; // certificate context
  internal string StoreName = "";
  private AlgorithmList _extensions = new AlgorithmList();   //extensions
  /// <summary>
  /// When false, OpenStoreCore adds 0x8000 to the PFX open flags.
  /// </summary>
  private bool _userInteractive = true;    // is our app user interactive?

  // constructor 
  public WindowsCertificate()
  {
  }

  //////
  // Methods
  //////

  // disposing of this object, releasing external resources  
  public override void Dispose(bool disposing)
  {
    // Releases the current store only on explicit disposal. OpenStoreCore also calls ResetChannel
    // to drop the previous store.
    if (disposing)
    {
      ResetChannel();
    }
    base.Dispose(disposing);
  }//end Dispose

  public void SetStoreType(int store_type)
  {
    // Accepts 0 to 23 inclusive, so 24 or -1 throws error 202. Setting the type opens nothing; the
    // store is opened once data arrives through SetCertificateSegment.
    if ((store_type<0)||(store_type>=24))
    {
      throw new SshException(202,"Invalid cert store type.");
    }
    WindowsStoreType = store_type;
  }

  public int GetStoreType()
  {
    return WindowsStoreType;
  }

  public void SetCertificateBytes(byte[] cert_store)
  {
    // A null array maps to length 0, so SetCertificateSegment takes its close path rather than
    // indexing into null.
    SetCertificateSegment(cert_store, 0, cert_store == null ? 0 : cert_store.Length);
  }

  public void SetCertificateSegment(byte[] o,int os,int oct)
  {
    // The oct bytes starting at os are copied and stored before the empty check, so the recorded
    // data follows the latest call even when the store is only closed.
    WindowsStoreData = (o == null) ? null : StringHelper.SubArray(o, os, oct);
    int store_type = WindowsStoreType;

    if (o == null || oct == 0)
    {
      ResetChannel(); //if the user sets cert_store = null (or an empty array), they want to close the store, not erase it
      return;
    }

    // Reopens using the current type and password, so SetStoreType and SetAlias must come before
    // the data for them to apply.
    SetChannelInfo(store_type,WindowsStoreData,Password);
  }

  public override byte[] GetCertificateData()
  {
    return WindowsStoreData;
  }

  public void SetAlias(string cert_store_password)
  {
    // The value stored is the store password; GetAlias hands it back and turns null into "".
    Password = cert_store_password;
  }

  public string GetAlias()
  {
    if (Password == null)
    {
      return "";
    }

    return Password;
  }

  public void SetOpenFlags(uint flags)
  {
    _openFlags = flags;
  }

  public uint GetOpenFlags()
  {
    return _openFlags;
  }

  internal IntPtr GetStoreHandle()
  {
    return StoreHandle;
  }

  // open a cert store and make it current 
  public override void SetChannelInfo(int store_type, byte[] o, string store_password)
  {
    // Types 6 and up go to the base class; 0 to 5 are handled here, although SetStoreType accepts
    // values up to 23.
    if (store_type >= 6)
    { //These store types are not implemented in our crypto library
      base.SetChannelInfo(store_type, o, store_password);
    }
    else
    {
      OpenStoreCore(store_type, o, store_password, false);
    }
  }

  internal void OpenStoreCore(int store_type, byte[] o, string store_password, bool import_to_curuser)
  {
    // Resetting before validation means a rejected type or a failed open leaves no store open.
    ResetChannel(); // release the handle to the old store if any 

    // Types 4 and 5 are rejected with ErrorStoreType even when o is null.
    if (store_type == 0x04 || store_type == 0x05) {
      //MemoryStore and UserDirStore not on Win
      string message = "Functionality not available: cannot open certificate store type \"" + store_type + "\" in Windows.";
      throw new SshException(ErrorStoreType, message);
    }

    // With null data no handle is opened, but type, data and password are still recorded below.
    if (o != null)
    {
      switch (store_type)
      {
        // Types 0 and 1 open a named system store whose name is o read as text. Type 0 sets
        // 0x10000, type 1 sets 0x20000, import_to_curuser adds 0x8000, and OpenExistingFlag is
        // always added. For example, type 1 without import gives 0x20000 | OpenExistingFlag.
        // OwnsStoreHandle is not set on this path.
        case 0x00:
        case 0x01:
          int flags = 0x0;
          if (store_type == 0x00)
            flags |= 0x10000;
          else
            flags |= 0x20000;

          if (import_to_curuser)
            flags |= 0x8000;

          flags |= OpenExistingFlag;

          StoreHandle = NativeCertStore.OpenSystemStore(flags, StringHelper.GetString(o));
          break;
        // Types 2 and 3 open a PFX. For type 2, o is a file path read from disk; for type 3, o
        // holds the PFX bytes themselves.
        case 0x02:
        case 0x03:
          OperatingSystem os_version = Environment.OSVersion;
          // Windows CE below major version 5 is rejected before any data is read.
          if (os_version.Platform == PlatformID.WinCE && os_version.Version.Major < 5)
          {
            string exMessage = "Functionality not available: PFX stores are not supported on Windows CE before version 5.0.";
            throw new SshException(ErrorStoreType, exMessage);
          }

          byte[] bpfx = o;
          if (store_type == 0x02)
            bpfx = CertificateBuilder.ReadFileBytes(StringHelper.GetString(o));

          // Content that StringHelper.IsBinary judges not binary is first converted with
          // StringHelper.Decode(1, ...), so text-encoded PFX data is accepted too.
          if (!StringHelper.IsBinary(bpfx))
            bpfx = StringHelper.Decode(1, bpfx);

          try
          {
            // For example, _openFlags 0 with _userInteractive false gives 0x8000; with
            // _userInteractive true the flags pass through unchanged.
            uint flags2 = _openFlags | (_userInteractive ? 0u : 0x8000u);
            StoreHandle = CertLib.OpenPFXStore(bpfx, store_password, flags2);
          }
          catch (NSSystemException ex)
          {
            // Native failures are rethrown as SshException 271, keeping the original message and
            // inner exception.
            throw new SshException(ex, 271, ex.Message);
          }
          // Only the PFX path marks the handle as owned by this object.
          OwnsStoreHandle = true;
          break;
      }
    }

    // Recorded even when o was null, so WindowsStoreType always reflects the last requested type.
    WindowsStoreType = store_type;
    WindowsStoreData = o;
    Password = store_password;
  }//end OpenStoreCore

  /// <summary>
  /// The subject argument is treated as a hex thumbprint by FindCertificate, which checks it before
  /// issuer and serial.
  /// </summary>
  public override CertificateInfo GetChannelDescriptor(string subject)
  {
    //passing nulls set fields to default values!
    return FindCertificate("", "", "", null, subject);
  }

  public override CertificateInfo CreateDescriptor(string thumbprint, byte[] skid)
  {
    //passing nulls set fields to default values!
    return FindCertificate("", "", thumbprint, skid, null);
  }

  public override CertificateInfo FindDescriptor(string issuer_dn, string serial_number)
  {
    //passing nulls set fields to default values!
    return FindCertificate(issuer_dn, serial_number, "", null, null);
  }

  protected internal override CertificateInfo FindCertificate(string issuer_dn, string serial_number, string thumbprint, byte[] skid, string subject)
  {
    // Alias and SubjectKeyId are overwritten on every lookup, and SignCertificate later searches
    // with them, so the last lookup decides which issuer it finds.
    Alias = thumbprint;
    SubjectKeyId = StringHelper.Copy(skid);

    // Relies on the type recorded by OpenStoreCore, not on whether a handle exists.
    if (WindowsStoreType >= 6)
    {//These store types are not implemented in our crypto library
      return base.FindCertificate(issuer_dn, serial_number, Alias, SubjectKeyId, subject);
    }

    // A non-empty subject is parsed from hex into bytes and matched by thumbprint; it takes
    // priority over every other criterion.
    if (subject != null && subject.Length > 0) {
      byte[] subject_bytes = StringHelper.FromHex(subject);
      _certContext = CertLib.FindCertThumbprint(StoreHandle, subject_bytes);
      // A Zero context yields an empty CertificateInfo rather than an exception.
      return BuildCertificateInfo(_certContext);
    }
    _certContext = FindCertificateHandle(issuer_dn, serial_number, Alias, SubjectKeyId);
    return BuildCertificateInfo(_certContext);
  }//end FindCertificate

  /// If skid is null or inner length zero, you will match the first cert w/ empty or null skid, 
  /// instead of passing a cert w/ null as a filter
  public IntPtr FindCertificateHandle(string issuer_dn, string serial_number, string thumbprint,
                                 byte[] skid)
  {
    try
    {
      // Issuer and serial are used only when both are non-empty; otherwise the search falls back
      // to thumbprint and SKID.
      if (issuer_dn.Length > 0 && serial_number.Length > 0)
      {
        return CertLib.FindCertIssuer(StoreHandle, issuer_dn, serial_number);
      }
      else
      {
        if (skid != null && skid.Length != 0)
        {
          // PEM armor is stripped from a non-empty SKID so the raw identifier is matched.
          skid = CertificateBuilder.UnwrapPemContent(skid);
        }
        // The last argument is true only for the PFX store types 2 and 3.
        return CertLib.FindCert(StoreHandle, thumbprint,
                  skid, (WindowsStoreType == 0x02 || WindowsStoreType == 0x03));
      }
    }
    catch (NSSystemException ex1)
    {
           // Native failures become SshException 272 with the original message.
           throw new SshException(ex1, 272, ex1.Message);
    }
  }//end FindCertificateHandle

  /// <summary>
  /// Reads the DER encoding once and computes the MD5, SHA1 and SHA256 thumbprints over those
  /// bytes. Alias is filled with the subject name and Source with the friendly name.
  /// </summary>
  private static CertificateInfo BuildCertificateInfo(IntPtr cert)
  {
    CertificateInfo temp_certificate = new CertificateInfo();
    // A Zero context returns the empty object without touching native code.
    if (cert == IntPtr.Zero) 
      return temp_certificate;

    byte[] cert_data = CertLib.GetDEREncoded(cert);

    temp_certificate.SetEncoded(cert_data);
    temp_certificate.SetEffectiveDate(CertLib.GetEffectiveDate(cert));
    temp_certificate.SetExpirationDate(CertLib.GetExpirationDate(cert));
    temp_certificate.SetExtensions(ReadExtensions(cert));
    temp_certificate.SetIssuer(CertLib.GetIssuer(cert));
    // The raw ASN.1 issuer and subject names are passed through CertificateBuilder.EncodeBytes
    // with true before being stored.
    temp_certificate.SetIssuerX500(CertificateBuilder.EncodeBytes(CertLib.GetIssuerAsn(cert), true));
    temp_certificate.SetKeyAlgorithm(CertLib.GetPublicKeyAlgorithm(cert));
    temp_certificate.SetKeySize(CertLib.GetPublicKeyLength(cert));
    temp_certificate.SetSerialNumber(CertLib.GetSerialNumber(cert));
    temp_certificate.SetSignatureAlgorithm(CertLib.GetSignatureAlgorithm(cert));
    temp_certificate.SetAlias(CertLib.GetSubject(cert));
    temp_certificate.SetSubjectX500(CertificateBuilder.EncodeBytes(CertLib.GetSubjectAsn(cert), true));
    temp_certificate.SetMd5Thumbprint(CertificateBuilder.ComputeSignatureText("MD5", cert_data));
    temp_certificate.SetSha1Thumbprint(CertificateBuilder.ComputeSignatureText("SHA1", cert_data));
    temp_certificate.SetSha256Thumbprint(CertificateBuilder.ComputeSignatureText("SHA256", cert_data));
    temp_certificate.SetVersion(CertLib.GetVersion(cert));
    temp_certificate.SetSource(CertLib.GetFriendlyName(cert));

    return temp_certificate;
  }

  public int GetKeyAlgorithm()
  {
    // Uses _certContext, so a lookup must have run first.
    return GetKeyType(_certContext);
  }

  private int GetKeyType(IntPtr cert_context)
  {
    // GetChannelCount's value is kept unless it is -1. Only then is the public-key algorithm name
    // mapped: null gives 0, RSA_RSA 1, X957_DSA 2, IdEcPublicKey 3, EdDSA 4, and any other name
    // 0xFF.
    int key_type = GetChannelCount();
    //if the key container was not found, the type will be -1
    if (key_type == -1)
    {
      string pubkey = CertLib.GetPublicKeyAlgorithm(cert_context);
      if (pubkey == null)
      {
        key_type = 0x00;
      }
      else if (pubkey.Equals("RSA_RSA"))
      {
        key_type =  0x01;
      }
      else if (pubkey.Equals("X957_DSA"))
      {
        key_type =  0x02;
      }
      else if (pubkey.Equals("IdEcPublicKey"))
      {
        key_type = 0x03;
      }
      else if (pubkey.Equals("EdDSA"))
      {
        key_type =  0x04;
      }
      else
      {
        key_type =  0xFF;
      }
    }
    return key_type;
  }

  private byte[] GetPrivateKeyBytes(IntPtr cert_context)
  {
    // Starts from LicenseChecker._gtC and switches to the value from ekey._gLe() only when
    // GetPublicKey returns a key.
    byte[] private_key = LicenseChecker._gtC;
    KeyMaterial ekey = GetPublicKey(cert_context);
    if (ekey != null)
      private_key = ekey._gLe();
    return private_key;
  }

  public KeyMaterial GetCurrentCertificateKey()
  {
    return GetPublicKey(_certContext);
  }

  private static AlgorithmList ReadExtensions(IntPtr cert_context)
  {
    AlgorithmList extensions = new AlgorithmList();

    IntPtr extension_pnt = IntPtr.Zero;

    // The count bounds the loop, so a certificate without extensions yields an empty list.
    int num_extensions = CertLib.GetExtensionCount(cert_context);
    for (int i = 0; i < num_extensions; i++)
    {
      // Each call passes the previous pointer back, starting from Zero, to advance to the next
      // extension.
      extension_pnt = CertLib.GetNextExtension(cert_context, extension_pnt);

      string id = CertLib.GetExtensionOid(extension_pnt);
      byte[] val = CertLib.GetExtensionValue(extension_pnt);
      bool critical = CertLib.GetExtensionCritical(extension_pnt);


      extensions.Add(new CertificateExtension(id, val, critical));
    }
    return extensions;
  }

  /// <summary>
  /// Types 6 and up defer to the base class. Otherwise the key from GetChannelProvider is returned
  /// PEM-armored with the PRIVATE KEY label, or LicenseChecker._gtC is armored when no key comes
  /// back.
  /// </summary>
  public override string ResolveHostName(string secret_key_password)
  {
    if (WindowsStoreType >= 6) {//These store types are not implemented in WinSSL (MSCrypto)
      return base.ResolveHostName(secret_key_password); //defer to super, because this function can handle other store types
    }
    byte[] private_key = LicenseChecker._gtC;
    PrivateKeyBlob key = GetChannelProvider(secret_key_password);
    if (key != null)
      private_key = key._gLe();
    return StringHelper.GetString(StringHelper.ToPem(private_key, "PRIVATE KEY"));
  }

  private byte[] ReverseSegment(byte[] pByte, int idx, int length)
  {
    // Copies length bytes starting at idx and reverses only the copy, leaving pByte untouched.
    byte[] ret = StringHelper.SubArray(pByte, idx, length);
    Array.Reverse(ret);
    return ret;
  }

  public bool GetKeysProtected()
  {
    // The same flag that OpenStoreCore reads when opening PFX stores.
    return _userInteractive;
  }

  public void SetKeysProtected(bool are_user_interactive)
  {
    _userInteractive = are_user_interactive;
  }

  /// Check to see if the object has a private key
  public override bool HasChannel(string secret_key_password)
  {
    if (WindowsStoreType >= 6)
    {  // These store types are not supported in WinSSL provider for CAPI 
      return base.HasChannel(secret_key_password); //defer to super, because this function can handle other store types
    }
    // Without a current certificate the answer is false and no native call is made.
    if (_certContext == IntPtr.Zero) {
      return false;
    }
    int need_size = 0;
    // Passing a null buffer asks only for the size of property id 6; any non-zero size counts as
    // present.
    WinSSL.CertGetCertificateContextProperty(_certContext, 6, IntPtr.Zero, ref need_size);
    return (need_size > 0);
  }

  /// Get PrivateKeyContainer
  public override string GetChannelName(string sp)
  {
    if (WindowsStoreType >= 6)
    {//These store types are not implemented in our crypto library
      return base.GetChannelName(sp);
    }
    // Returns the container name recorded on _certContext.
    return CertLib.GetPrivateKeyContainer(_certContext);
  }
  #region store manipulating functions


  internal void AddCertificateToStore(IntPtr cert_ctx, int flags)
  {
    try
    {
      // Store failures are rethrown as SshException 282.
      CertLib.AddCertificateToStore(StoreHandle, cert_ctx, flags);
    }
    catch (NSSystemException ex)
    {
      throw new SshException(ex, 282, ex.Message);
    }
  }//end AddCertificateToStore

  /// Commit the encoded certificate to the cert store
  internal void AddEncodedCertificate(byte[] enc_cert, int flags, ref IntPtr cert_context_pntr)
  {
    try
    {
      // The new context is returned through cert_context_pntr; failures become SshException 282.
      CertLib.AddEncodedCertToStore(StoreHandle, enc_cert, flags, ref cert_context_pntr);
    }
    catch (NSSystemException ex)
    {
      throw new SshException(ex, 282, ex.Message);
    }
  }//end AddEncodedCertificate

  /// Return a handle to Find a certificate in the cert store that matches certain properties.  
  internal IntPtr FindCertificateInStore(int encoding_type, int find_flags, IntPtr last_found)
  {
    // Without an open store, enumeration yields _certContext exactly once. The first call with
    // Zero returns _certContext, and the next call with last_found equal to it returns Zero. If
    // _certContext is itself Zero, the first call already ends the loop.
    if (StoreHandle == IntPtr.Zero)
    {
      return last_found != _certContext ? _certContext : IntPtr.Zero; //once a cert is found return null on the next iteration to stop looking
    }

    // Native enumeration resumes after last_found, so callers pass back the previous result to
    // advance.
    return WinSSL.CertFindCertificateInStore(
        StoreHandle,
        encoding_type, 0,
        find_flags,
        IntPtr.Zero,
        last_found);
  }//end FindCertificateInStore

  /// Delete a certificate from a store.  
  internal void DeleteCertificate(IntPtr _certContext)
  {
    // A false return becomes SshException 0x11F.
    if (!WinSSL.CertDeleteCertificateFromStore(_certContext))
    {
      throw new SshException(0x11F, "Can't delete certificate.");
    }
  }

  /// <summary>
  /// Walks every certificate in the current store, or the single current context when no store is
  /// open. Each one goes to the callback as PEM with subject, issuer, serial, and whether property
  /// id 6 exists.
  /// </summary>
  public async override Task SendRequestAsync(CertificateSink callback, CancellationToken token)
  {
    if (WindowsStoreType >= 6)
    {//Other providers
      await base.SendRequestAsync(callback, token);
      return;
    }
    // Clears any error left from an earlier run so it does not abort this enumeration.
    SetPendingEventError(null);
    int encoding_type = 65537;
    IntPtr cert_accessor = IntPtr.Zero;
    IntPtr previous_cert_accessor = IntPtr.Zero;
    while (true)
    {
      // Errors raised by earlier callbacks are rethrown before each step, which stops the loop.
      ThrowPendingEventError();
      cert_accessor = FindCertificateInStore(encoding_type, 0, previous_cert_accessor);
      // Updated before the break check so the next search resumes after this certificate.
      previous_cert_accessor = cert_accessor;
      if (cert_accessor == IntPtr.Zero)
        break;

      ThrowPendingEventError();
      string subjectDN = CertLib.GetSubject(cert_accessor);
      string issuerDN = CertLib.GetIssuer(cert_accessor);
      string serialNumber = CertLib.GetSerialNumber(cert_accessor);
      int matchedPrivateKey = 0;
      // The reported property size doubles as the private-key flag passed to the callback.
      WinSSL.CertGetCertificateContextProperty(cert_accessor, 6, IntPtr.Zero, ref matchedPrivateKey);

      byte[] pem_cert = CertLib.GetDEREncoded(cert_accessor);
      pem_cert = StringHelper.ToPem(pem_cert, "CERTIFICATE");
      // Callbacks are awaited one at a time, so certificates arrive in store order; the token is
      // only forwarded to the callback.
      await callback.AddCertificateAsync(pem_cert, subjectDN, issuerDN, serialNumber, matchedPrivateKey > 0, token);
    }
  }//end SendRequestAsync

  public override byte[] GetChannelData(string hashAlgorithm)
  {
    // Delegates with false as ExportCertificate's second argument.
    return ExportCertificate(hashAlgorithm, false);
  }

  public byte[] CreateSignedRequest(string hashAlgorithm)
  {
    //get the cert in DER format (this SDK's required format as input)
    CertificateRequest request = new CertificateRequest();
    // GetNativeHandle may build the context lazily for types 6 and up.
    byte[] der_cert = CertLib.GetDEREncoded(GetNativeHandle());
    request.Decode(der_cert);
    string private_key_container = GetChannelName("");
    byte[] private_key_blob = LicenseChecker._gtC;
    try
    {
      CertificateBuilder.GetKeyAlgorithmName(GetKeyAlgorithm());
      // Exports the key from the current container through the software key storage provider,
      // using the algorithm name from GetKeyAlgorithm.
      private_key_blob = KeyProvider.ExportKey(private_key_container, "Microsoft Software Key Storage Provider", CertificateBuilder.GetKeyAlgorithmName(GetKeyAlgorithm()), "");
    }
    catch (Exception)
    {
      // Any export failure still produces a PFX, just without a private key.
      return CertificateBuilder.ExportPfx(request, hashAlgorithm, null, null, "2.16.840.1.101.3.4.1.42", "2.16.840.1.101.3.4.1.42");
    }
    // The exported PKCS#8 blob is parsed so the key pair goes into the PFX with the request.
    KeyHandle key_pair = CertificateBuilder.FromPkcs8(private_key_blob);
    return CertificateBuilder.ExportPfx(request, hashAlgorithm, key_pair, null, "2.16.840.1.101.3.4.1.42", "2.16.840.1.101.3.4.1.42");
  }

  public void CreatePlatformCertificate(KeyHandle kp, byte[] certBytes, int storeType, string certStorePassword)
  {
    string curKeyStorageProv = "Microsoft Platform Crypto Provider";
    /* convert to csp format */
    byte[] key_blob = CertificateBuilder.ToPkcs8(kp);
    // Key storage flags are 32 only when the current store type is 1, otherwise 0.
    uint flags = (this.WindowsStoreType == 1) ? 32u : 0u;
    // EC keys use usage 2, and every other key uses 1.
    int keyUsage = kp.IsEc() ? 2 : 1;
    IntPtr certContext = WinSSL.CertCreateCertificateContext(65537, certBytes, certBytes.Length);
    PlatformKeyContainer props = new PlatformKeyContainer();
    // 16 random bytes become a 32-character uppercase hex name. This name is set on the
    // certificate context and also used when storing the key, tying the two together.
    byte[] keyName = CipherTransform.RandomBytes(16);
    props.AppendHex(keyName);
    props.MakeUpperCase();
    CertMgrLib.CertSetCertificateContextProperty(props.ToText(), curKeyStorageProv, 0, 0, certContext);
    KeyProvider.StoreKey(props.ToText(), key_blob, flags, keyUsage, curKeyStorageProv, CertificateBuilder.GetKeyAlgorithmName(kp.KeyType), certStorePassword);
    // storeType is passed through as the add flags of AddCertificateToStore.
    AddCertificateToStore(certContext, storeType);
  }

  public CertificateFileReader CreateRequestResult(CertificateRequest request, string hashAlgorithm, string keyAlgorithm, string keyPassword, string encryptionAlgorithm, string macAlgorithm)
  {
    string curKeyStorageProv = "Microsoft Platform Crypto Provider";
    // Exports the key from the current container in the platform provider using the caller's
    // algorithm and password.
    KeyHandle key_pair = CertificateBuilder.FromPkcs8(KeyProvider.ExportKey(GetChannelName(""), curKeyStorageProv, keyAlgorithm, keyPassword));
    byte[] pfx = CertificateBuilder.ExportPfx(request, hashAlgorithm, key_pair, null, encryptionAlgorithm, macAlgorithm);
    CertificateFileReader result = new CertificateFileReader();
    // The PFX is loaded into a new CertificateFileReader, which is returned.
    CertificateBuilder.StoreCertificate(result, pfx, hashAlgorithm);
    return result;
  }

  public override void OpenChannel(string subject, int serial_number, int not_before, int valid_days, CertificateHandle issuer, CertificateInfo issuer_info, AlgorithmList extensions, string hash_algorithm, int key_length, string key_algorithm, string option1, string option2, string option3)
  {
    // issuer, issuer_info, extensions and the three options are ignored. CreateCertificate gets
    // true here, where ConfigureChannel passes false.
    CreateCertificate(subject, serial_number, not_before, valid_days, hash_algorithm, key_length, true, key_algorithm);
  }

  public override void ConfigureChannel(string subject, int serial_number, int not_before, int valid_days, CertificateHandle issuer, CertificateInfo issuer_info, AlgorithmList extensions, string hash_algorithm, int key_length, string key_algorithm, string option1, string option2)
  {
    // Records the issuer's subject in Alias and its PEM in SubjectKeyId, and keeps the handle, so
    // SignCertificate can locate the issuer certificate and key.
    Alias = issuer.GetSubject();
    SubjectKeyId = issuer.ToPem();
    _certificateManager = issuer;
    CreateCertificate(subject, serial_number, not_before, valid_days, hash_algorithm, key_length, false, key_algorithm);
  }

  private CERT_INFO CreateDefaultCertInfo(CRYPT_BLOB cert_blob, int serial_number, int not_before, int not_after)
  {
    // Same as CreateCertInfo with 1.2.840.113549.1.1.5 as the signature algorithm.
    return CreateCertInfo(cert_blob, serial_number, not_before, not_after, "1.2.840.113549.1.1.5"); //default to old behavior
  }

  private CERT_INFO CreateCertInfo(CRYPT_BLOB cert_blob, int serial_number, int not_before, int not_after, string signature_algorithm_oid)
  {
    CERT_INFO ci = new CERT_INFO();
    ci.dwVersion = 2;
    // Zero extensions are set, so certificates built from this structure carry none.
    ci.cExtension = 0x00000000;
    ci.Subject = cert_blob;
    //Fill in serial number
    if (serial_number == 0)
      serial_number = (int)DateTime.Now.Ticks;
    // The serial becomes the 4 bytes of an int in machine byte order. A zero serial is first
    // replaced by the current tick count truncated to int.
    byte[] sn = BitConverter.GetBytes(serial_number);
    ci.SerialNumber.pbData = Marshal.AllocHGlobal(sn.Length);
    Marshal.Copy(sn, 0, ci.SerialNumber.pbData, sn.Length);
    ci.SerialNumber.cbData = sn.Length;

    // The OID is passed NUL-terminated.
    CertMgrLib.SetCertInfoSignatureAlg(StringHelper.GetBytes(signature_algorithm_oid+'\0'), ref ci);

    // from Calendar to NotBefore
    DateTime d = (DateTime.UtcNow).AddDays(not_before);
    MYFILETIME ft = new MYFILETIME();
    SYSTEMTIME st = new SYSTEMTIME();
    st.wYear = (short)d.Year;
    st.wMonth = (short)d.Month;
    st.wDay = (short)d.Day;
    st.wHour = (short)d.Hour;
    st.wMinute = (short)d.Minute;
    st.wSecond = (short)d.Second;
    st.wMilliseconds = (short)d.Millisecond;
    st.wDayOfWeek = (short)d.DayOfWeek;
    // st and ft are reused for NotAfter, so NotBefore must be copied into ci before they are
    // overwritten.
    RtlLib.SystemTimeToFileTime(ref st, ref ft);
    ci.NotBefore = ft;

    // from Calendar to NotAfter
    DateTime d2 = d.AddDays(not_after);
    st.wYear = (short)d2.Year;
    st.wMonth = (short)d2.Month;
    st.wDay = (short)d2.Day;
    st.wHour = (short)d2.Hour;
    st.wMinute = (short)d2.Minute;
    st.wSecond = (short)d2.Second;
    st.wMilliseconds = (short)d2.Millisecond;
    st.wDayOfWeek = (short)d2.DayOfWeek;
    RtlLib.SystemTimeToFileTime(ref st, ref ft);
    ci.NotAfter = ft;

    return ci;
  }

  /// <summary>
  ///   Creates the certificate.
  /// </summary>
  /// <param name="csr">DER encoded csr to sign</param>
  public override string DecodeChannelData(byte[] csr, int serial_number, int not_before, int valid_days, string hash_algorithm)
  {
    //Allocate the csr to an intermediate buffer for un-serializing.  
    byte[] csr_bytes;
    // Tries the NEW CERTIFICATE REQUEST label first and falls back to CERTIFICATE REQUEST if that
    // throws.
    try
    {
      csr_bytes = StringHelper.Dearmor(csr, "NEW CERTIFICATE REQUEST");
    }
    catch
    {
      csr_bytes = StringHelper.Dearmor(csr, "CERTIFICATE REQUEST");
    }
    // Decodes into a fixed 0x800-byte buffer; refSize is passed by reference and a decode failure
    // throws CSystemException.
    int refSize = 0x800;
    byte[] decoded = new byte[refSize];
    if (!WinSSL.CryptDecodeObject(65537, 4, csr_bytes, decoded.Length, 0, decoded, ref refSize))
    {
      throw new CSystemException();
    }

    CERT_REQUEST_INFO certificateRequestInfo = CertMgrLib.SetCSR(decoded);
    // Matching is case-insensitive: md2, md5, sha1, sha256, sha384 and sha512 each select their
    // OID, and any other name keeps this default.
    string signatureAlgOid = "1.2.840.113549.1.1.5";  //Default to older string values for compatibility
    //sigAlgOid is optional
    if (hash_algorithm.ToLower().Equals("md2"))
    {
      signatureAlgOid = "1.2.840.113549.1.1.2";
    }
    else if (hash_algorithm.ToLower().Equals("md5"))
    {
      signatureAlgOid = "1.2.840.113549.1.1.4";
    }
    else if (hash_algorithm.ToLower().Equals("sha1"))
    {
      signatureAlgOid = "1.2.840.113549.1.1.5";
    }
    else if (hash_algorithm.ToLower().Equals("sha256"))
    {
      signatureAlgOid = "1.2.840.113549.1.1.11";
    }
    else if (hash_algorithm.ToLower().Equals("sha384"))
    {
      signatureAlgOid = "1.2.840.113549.1.1.12";
    }
    else if (hash_algorithm.ToLower().Equals("sha512"))
    {
      signatureAlgOid = "1.2.840.113549.1.1.13";
    }

    //Sign the CSR  
    CERT_INFO cert_info = CreateCertInfo(certificateRequestInfo.Subject, serial_number, not_before, valid_days, signatureAlgOid);

    // Copy the Public Key info from the cert request to the cert_info structure
    cert_info.SubjectPublicKeyInfo = certificateRequestInfo.SubjectPublicKeyInfo;
    // The signed DER is returned as PEM text with the CERTIFICATE label.
    return StringHelper.GetString(StringHelper.ToPem(SignCertificate(cert_info), "CERTIFICATE"));
  }

  /// <summary>
  /// Sign the CERT_INFO and return final bytes
  /// </summary>
  /// <param name="ci">The Info to be encoded in the certificate</param>
  /// <returns>DER encoded certificate</returns>
  private byte[] SignCertificate(CERT_INFO ci)
  {
    // Sized at 3000 bytes; the signing call updates the length in place, and the result is trimmed
    // to it below.
    int resultCertLength = 3000; // Expected return length
    byte[] resultCert = new byte[resultCertLength];

    //Find the issuer certificate based on the thumbprint or SKID

    WindowsCertificate issuer_store = (_certificateManager != null ? _certificateManager.GetCertificateStore() as WindowsCertificate : this);
    IntPtr issuer_context = IntPtr.Zero;
    if (issuer_store != null) 
      issuer_context = issuer_store.FindCertificateHandle("", "", this.Alias, this.SubjectKeyId);

    if (issuer_context == IntPtr.Zero || CertMgrLib.GetCertInfo(issuer_context) == IntPtr.Zero)
    {
      throw new SshException(144, "Can't find Issuer certificate.");
    }
    // The issuer name comes from the issuer certificate, not from the request.
    ci.Issuer = CertMgrLib.GetIssuerBlob(issuer_context);

    IntPtr provider_handle = IntPtr.Zero;
    int key_spec = 0;
    bool caller_free = false;
    // Acquires the issuer's private key; failure leads to SshException 0x11E below.
    bool result = WinSSL.CryptAcquireCertificatePrivateKey(issuer_context, // certificate context
                                1,
                                ref provider_handle,      // handle to cryptographic service provider (CSP)
                                ref key_spec,
                                ref caller_free
                            );
    string error_message = "Cannot acquire Issuer private key.";


    if (result)
    {
      try
      {
        CertMgrLib.CryptSignAndEncodeCertificate(
            provider_handle,
            key_spec,
            ci,
            ci.SignatureAlgorithm,
            resultCert,
            ref resultCertLength);
      }
      catch (NSSystemException ex)
      {
        // Signing failures become SshException 283.
        throw new SshException(ex, 283, ex.Message);
      }
      byte[] result_cert = new byte[resultCertLength];
      Array.Copy(resultCert, 0, result_cert, 0, resultCertLength);
      return result_cert;
    }
    else
    {
      // The issuer does not have a privateKey!
      throw new SshException(0x11E, error_message);
    }
  }

  // overloaded function to export and encrypt the secret key 
  public override KeyMaterial CreateChannelHandle(string secret_key_password, byte[] encryption_key)
  {
    // For types below 6, the password and encryption key are ignored and GetPublicKey is called on
    // the current context.
    if (WindowsStoreType >= 6)
    {//These store types are not implemented in WinSSL provider for CAPI 
      return base.CreateChannelHandle(secret_key_password, encryption_key);
    }
    return GetPublicKey(_certContext);
  }

  #endregion store manipulating functions

  protected internal static IntPtr DecodeCertificateHandle(String cert)
  {
    // Reads the file at the given path, then decodes it as below.
    return CreateCertificateContext(CertificateBuilder.ReadFileBytes(cert));
  }

  protected internal static IntPtr CreateCertificateContext(byte[] cert)
  {
    // Empty or null input throws 0x118 before native code is called.
    if (cert == null || cert.Length == 0)
    {
      string message = "The certificate could not be decoded: certificate data is empty.";
      throw new SshException(0x118, message);
    }
    // PEM armor is removed so the native call receives DER.
    cert = CertificateBuilder.UnwrapPemContent(cert);
    IntPtr retVal = WinSSL.CertCreateCertificateContext(65537, cert, cert.Length);
    if (retVal == IntPtr.Zero)
    {
      // The last native error text is appended to the 0x118 message.
      String message = "The certificate could not be decoded: " + NSSystem.FormatLastError();
      throw new SshException(0x118, message);
    }
    return retVal;
  }//end CreateCertificateContext

  /// <summary>
  /// Gets the certificate context handle.
  /// </summary>
  /// <returns>The handle of the current certificate context.</returns>
  public override IntPtr GetNativeHandle()
  {
    // Only for types 6 and up with no cached context. The first record whose subject name equals
    // Alias is converted into a native context and cached, and the native handle is set from the
    // same subject. Without a match Zero is returned.
    if (this._certContext == IntPtr.Zero && this.WindowsStoreType >= 6)
    { //These store types are not implemented in our crypto lib
        CertificateRecord match = null;
        for (int i = 0; i < this.Certificates.Count; i++) 
        {
            CertificateRecord record = (CertificateRecord)this.Certificates.GetAt(i);
            string thumbprint = CertificateBase.GetSubjectName(record.Certificate);
            if (thumbprint.Equals(this.Alias))
            {
                match = record;
                break;
            }
        }

        if (match != null)
        {
          this._certContext = CreateCertificateContext(this.GetRawCertificate(match.Certificate));
          this.SetNativeHandle(this.FindHandleBySubject(CertificateBase.GetSubjectName(match.Certificate)));
        }
    }

    return this._certContext;
  }


  private void WritePadded(ByteAccumulator os,byte[] b, int index, int wLen)
  {
    // Writes wLen bytes from index and pads any shortfall with zeros. For example, a 10-byte array
    // with index 8 and wLen 5 copies 2 bytes and appends 3 zeros.
    int togo = 0;
    if (b.Length - index < wLen)
    {
      togo = wLen - (b.Length - index);
      wLen -= togo;
    }

    os.Append(b, index, wLen);
    for (int i = 0; i < togo; i++)
    {
      os.AppendByte(0);
    }
  }//end WritePadded

  private static byte[] ReverseBytes(byte[] source_array)
  {
    // Reverses in place and returns the same array, so the caller's data is changed.
    Array.Reverse(source_array, 0, source_array.Length);
    return source_array;
  }

}//end WindowsCertificate

} //end FileTransfer
