/*
 * Reads and writes SSH signature blobs, exports the key material held by a CertificateHandle, and
 * prepares Diffie-Hellman groups and key pairs for this session. VerifySignature and SignData both
 * turn an algorithm name or key curve into a hash name and hand the work to SignatureProvider. For
 * EC keys they convert between the SSH form, two length-prefixed integers, and a flat
 * concatenation of the two. InitializeGroup sets Prime, Generator and PublicValue from GroupName.
 * ComputeSharedSecret and GetPublicValueHex read that state afterwards, so InitializeGroup has to
 * run first.
 */
namespace FileTransfer {
using System;
using System.Globalization;
using System.Security.Cryptography;

#pragma warning disable 1591

    internal abstract partial class SshSessionBase : SshConnectionBase {

  /// <summary>
  /// Returns SignatureProvider's verdict on data against the signature found in signatureBlob. An
  /// empty algorithm accepts whatever name the blob declares. A non-empty one must match it exactly
  /// or an SshException is thrown.
  /// </summary>
  protected internal bool VerifySignature(CertificateHandle certificate, string algorithm, byte[] signatureBlob,
      byte[] data) {
    Packet reader = new Packet(signatureBlob);
    byte[] signature = null;
    // With IsCompressed set, the whole blob is the raw signature, and no algorithm name is read or
    // checked.
    if (IsCompressed) {
      signature = signatureBlob;
    }
    else {
      string foundAlgorithm = reader.ReadString();
      if (algorithm.Length > 0 && !algorithm.Equals(foundAlgorithm)) {
        string message = "Cannot verify signature: found public key algorithm \"" +
            foundAlgorithm + "\" while parsing signature blob; expected \"" + algorithm +
            "\".";
        throw new SshException(ErrorHostKey, message);
      }
      if (algorithm.Length == 0) {
        algorithm = foundAlgorithm;
      }
      signature = reader.ReadBlob();
    }
    // Only the exact names rsa-sha2-256 and rsa-sha2-512 change the hash. Every other algorithm,
    // including ssh-rsa and ssh-dss, verifies with SHA1 unless the EC branch below overrides it.
    string hashAlgorithm = "SHA1";
    if (algorithm.Equals("rsa-sha2-256")) {
      hashAlgorithm = "SHA256";
    }
    else if (algorithm.Equals("rsa-sha2-512")) {
      hashAlgorithm = "SHA512";
    }

    // For key type 3 the curve id decides the hash, overriding the choice made from the name. The
    // signature holds two length-prefixed blobs. Each is padded with PadTo to curve.GetKeySize()
    // and the two are concatenated. With a key size of 32, a 31-byte and a 32-byte blob become one
    // 64-byte array.
    if (certificate.GetKeyType() == 3) {
      EcCurveKey curve = (EcCurveKey) CertificateBuilder.GetEcParameters(certificate);
      if (curve.CurveId == 0) {
        hashAlgorithm = "SHA256";
      }
      else if (curve.CurveId == 1) {
        hashAlgorithm = "SHA384";
      }
      else if (curve.CurveId == 2) {
        hashAlgorithm = "SHA512";
      }
      Packet signatureReader = new Packet(signature);
      ByteAccumulator accumulator = new ByteAccumulator();
      accumulator.Append(EcCurveKey.PadTo(signatureReader.ReadBlob(), curve.GetKeySize()));
      accumulator.Append(EcCurveKey.PadTo(signatureReader.ReadBlob(), curve.GetKeySize()));
      signature = accumulator.ToArray();
    }

    return SignatureProvider.Verify(certificate, signature, data, hashAlgorithm);
  }

  /// <summary>
  /// Drops at most one leading zero byte from the number's byte form. For example, 00 C3 5A becomes
  /// C3 5A, while C3 5A is returned unchanged. A null number yields null, so absent key parts stay
  /// null in the exported parameters.
  /// </summary>
  private static byte[] StripLeadingZero(BigNumber number) {
    if (number == null) {
      return null;
    }
    byte[] bytes = number.ToByteArray();
    if (bytes[0] == 0) {
      bytes = StringHelper.SubArray(bytes, 1, bytes.Length - 1);
    }
    return bytes;
  }

  /// <summary>
  /// Writes value as a length-prefixed binary string, with a zero byte prepended when its top bit
  /// is set. For example, 80 01 is written as 00 80 01, so the first byte can no longer be read as
  /// a negative sign.
  /// </summary>
  private static void WriteUnsignedMpint(Packet packet, byte[] value) {
    if (value[0] > 127) {
      byte[] padded = new byte[value.Length + 1];
      Array.Copy(value, 0, padded, 1, value.Length);
      padded[0] = 0;
      value = padded;
    }
    packet.WriteBinaryString(value);
  }

  /// <summary>
  /// Key type 1 is exported as RSAParameters, type 3 through BuildEcKeyBlob, type 4 through
  /// BuildEdKeyBlob, and any other type as DSAParameters. When publicOnly is false, a private key
  /// is required: a failing or null GetPrivateKey returns null. When publicOnly is true, null is
  /// returned only if the public key is also null.
  /// </summary>
  public static object ExportKey(CertificateHandle certificate, bool publicOnly) {
    if (certificate.GetKeyType() == 1) {
      IConnectionHandle privateKey = null;
      if (!publicOnly) {
        try {
          privateKey = (IConnectionHandle) certificate.GetPrivateKey();
        }
        catch (Exception) {
        }
        if (privateKey == null) {
          return null;
        }
      }
      IDirectoryProvider publicKey = (IDirectoryProvider) certificate.GetPublicKey();
      if (privateKey == null && publicKey == null) {
        return null;
      }

      RSAParameters rsaParameters = new RSAParameters();
      if (publicKey != null) {
        rsaParameters.Modulus = StripLeadingZero(publicKey.GetDefaultChannel());
        rsaParameters.Exponent = StripLeadingZero(publicKey.GetDirectoryChannel());
      }

      // Values read from the private key run after the public ones, so its modulus replaces the
      // public modulus. Exponent, P, Q and the CRT values are filled only when the key also
      // implements IChannelProviderSet. Otherwise the exponent comes from the public key alone, or
      // stays null.
      if (privateKey != null) {
        rsaParameters.Modulus = StripLeadingZero(privateKey.GetDefaultChannel());
        rsaParameters.D = StripLeadingZero(privateKey.GetSessionChannel());
        if (privateKey is IChannelProviderSet) {
          IChannelProviderSet fullKey = (IChannelProviderSet) privateKey;
          rsaParameters.Exponent = StripLeadingZero(fullKey.GetPrimaryChannel());
          rsaParameters.P = StripLeadingZero(fullKey.GetSecondaryChannel());
          rsaParameters.Q = StripLeadingZero(fullKey.GetControlChannel());
          rsaParameters.DP = StripLeadingZero(fullKey.GetDataChannel());
          rsaParameters.DQ = StripLeadingZero(fullKey.GetStatusChannel());
          rsaParameters.InverseQ = StripLeadingZero(fullKey.GetErrorChannel());
        }
      }
      return rsaParameters;
    }
    else if (certificate.GetKeyType() == 3) {
      IAsyncSession ecPrivateKey = null;
      if (!publicOnly) {
        try {
          ecPrivateKey = (IAsyncSession) certificate.GetPrivateKey();
        }
        catch (Exception) {
        }
        if (ecPrivateKey == null) {
          return null;
        }
      }
      IConnectionStateProvider ecPublicKey = (IConnectionStateProvider) certificate.GetPublicKey();
      if (ecPrivateKey == null && ecPublicKey == null) {
        return null;
      }

      return CertificateBuilder.BuildEcKeyBlob(ecPrivateKey, ecPublicKey);
    }
    else if (certificate.GetKeyType() == 4) {
      EdPrivateKey edPrivateKey = null;
      if (!publicOnly) {
        try {
          edPrivateKey = (EdPrivateKey) certificate.GetPrivateKey();
        }
        catch (Exception) {
        }
        if (edPrivateKey == null) {
          return null;
        }
      }
      EdPublicKey edPublicKey = (EdPublicKey) certificate.GetPublicKey();
      if (edPrivateKey == null && edPublicKey == null) {
        return null;
      }

      return CertificateBuilder.BuildEdKeyBlob(edPrivateKey, edPublicKey);
    }

    IRequestProvider dsaPrivateKey = null;
    if (!publicOnly) {
      try {
        dsaPrivateKey = (IRequestProvider) certificate.GetPrivateKey();
      }
      catch (Exception) {
      }
      if (dsaPrivateKey == null) {
        return null;
      }
    }
    IActiveChannelProvider dsaPublicKey = (IActiveChannelProvider) certificate.GetPublicKey();
    if (dsaPrivateKey == null && dsaPublicKey == null) {
      return null;
    }

    DSAParameters dsaParameters;
    dsaParameters = new DSAParameters();
    // The public key's key info is preferred. The private key's key info is consulted only when
    // there is no public key, so P, G and Q come from a single source.
    IKeyInfo keyInfo = null;
    if (dsaPublicKey != null) {
      dsaParameters.Y = StripLeadingZero(dsaPublicKey.GetActiveChannel());
      keyInfo = dsaPublicKey.GetKeyInfo();
    }
    if (dsaPrivateKey != null) {
      dsaParameters.X = StripLeadingZero(dsaPrivateKey.GetRequestChannel());
      if (dsaPublicKey == null) {
        keyInfo = dsaPrivateKey.GetKeyInfo();
      }
    }
    if (keyInfo != null) {
      dsaParameters.P = StripLeadingZero(keyInfo.GetPublicKeyInfo());
      dsaParameters.G = StripLeadingZero(keyInfo.GetCertificateInfo());
      dsaParameters.Q = StripLeadingZero(keyInfo.GetPrivateKeyInfo());
    }
    return dsaParameters;
  }

  protected internal void SignData(Packet packet, byte[] data, string algorithm) {
    try {
      byte[] signature = null;
      string hashAlgorithm = "SHA1";
      if (algorithm.Equals("ssh-rsa-cert-v01@openssh.com")) {
        algorithm = "ssh-rsa";
      }
      else if (algorithm.Equals("rsa-sha2-256-cert-v01@openssh.com") ||
          algorithm.Equals("rsa-sha2-256")) {
        hashAlgorithm = "SHA256";
        algorithm = "rsa-sha2-256";
      }
      else if (algorithm.Equals("rsa-sha2-512-cert-v01@openssh.com") ||
          algorithm.Equals("rsa-sha2-512")) {
        hashAlgorithm = "SHA512";
        algorithm = "rsa-sha2-512";
      }

      string keyAlgorithm = "";
      // For key type 1 the name chosen above is sent, or ssh-rsa when none was given. For types 3
      // and 4 the curve id decides both name and hash. Curve ids 3 and 4 leave the hash as chosen
      // above. Any other key type sends the given name, or ssh-dss when empty.
      if (HostCertificate.GetKeyType() == 1) {
        if (!StringHelper.IsEmpty(algorithm)) {
          keyAlgorithm = algorithm;
        }
        else {
          keyAlgorithm = "ssh-rsa";
        }
      }
      else if (HostCertificate.GetKeyType() == 3 ||
          HostCertificate.GetKeyType() == 4) {
        EcCurveKey curve;
        if (HostCertificate.GetKeyType() == 3) {
          curve = (EcCurveKey) CertificateBuilder.GetEcParameters(HostCertificate);
        }
        else {
          curve = (EcCurveKey) CertificateBuilder.GetEdParameters(HostCertificate);
        }
        if (curve.CurveId == 0) {
          keyAlgorithm = "ecdsa-sha2-nistp256";
          hashAlgorithm = "SHA256";
        }
        else if (curve.CurveId == 1) {
          keyAlgorithm = "ecdsa-sha2-nistp384";
          hashAlgorithm = "SHA384";
        }
        else if (curve.CurveId == 2) {
          keyAlgorithm = "ecdsa-sha2-nistp521";
          hashAlgorithm = "SHA512";
        }
        else if (curve.CurveId == 3) {
          keyAlgorithm = "ssh-ed25519";
        }
        else if (curve.CurveId == 4) {
          keyAlgorithm = "ssh-ed448";
        }
      }
      else if (!StringHelper.IsEmpty(algorithm)) {
        keyAlgorithm = algorithm;
      }
      else {
        keyAlgorithm = "ssh-dss";
      }

      signature = SignatureProvider.Sign(HostCertificate, data, hashAlgorithm);

      // For key type 3 the flat signature is split into two equal halves, for example 64 bytes
      // into two 32-byte halves. Each half is passed through StripLeadingZeros and written as its
      // own binary string, giving the nested blob that VerifySignature expects.
      if (HostCertificate.GetKeyType() == 3) {
        Packet blob = new Packet();
        int half = signature.Length / 2;
        blob.WriteBinaryString(StripLeadingZeros(StringHelper.SubArray(signature, 0, half)));
        blob.WriteBinaryString(StripLeadingZeros(StringHelper.SubArray(signature, half, half)));
        signature = blob.ToArray();
      }

      // The length counts both strings plus 8 for their two 4-byte length fields. For example,
      // ssh-rsa with a 256-byte signature gives 7 + 256 + 8 = 271.
      packet.WriteInt(keyAlgorithm.Length + signature.Length + 8);
      packet.WriteString(keyAlgorithm);
      packet.WriteBinaryString(signature);
    }
    catch (Exception ex) {
      string message = "Cannot sign data: " + SshException.GetMessage(ex);
      throw new SshException(ErrorCompression, message);
    }
  }

  /// <summary>
  /// Drops both key-exchange payloads. ExchangeState is closed and replaced with a fresh
  /// KerberosAuthenticator only if one was present, so a null state stays null.
  /// </summary>
  private void ResetKeyState() {
    ClientKexPayload = null;
    ServerKexPayload = null;
    if (ExchangeState != null) {
      ExchangeState.Close();
      ExchangeState = new KerberosAuthenticator();
    }
  }

  public void SetHostKey(byte[] key) {
    HostKey = key;
  }

  public BigNumber GetSharedSecret() {
    return SendMacKey;
  }

  public BigNumber GetSessionId() {
    return ReceiveMacKey;
  }

  public BigNumber GetExchangeHash() {
    return ExchangeHash2;
  }

  /// <summary>
  /// Parses hex as base 16 and passes it to ComputeSharedSecret.
  /// </summary>
  public void SetPeerPublicHex(string hex) {
    ComputeSharedSecret(new BigNumber(hex, 16));
  }

  /// <summary>
  /// Returns an empty string until PublicValue has been set by InitializeGroup or
  /// ComputeSharedSecret. After that, it returns PublicValue in base 16.
  /// </summary>
  public string GetPublicValueHex() {
    if (PublicValue == null) {
      return "";
    }
    return PublicValue.ToRadixString(16);
  }

  /// <summary>
  /// GroupName selects the prime, generator 2, a bit size and DhEngine's hash. If no case matches,
  /// Prime and Generator keep their previous values and keySize stays 0. GenerateDhKeyPair returns
  /// the public value at index 0 and the private value at index 1.
  /// </summary>
  public void InitializeGroup() {
    int keySize = 0;
    try {
      BigNumber[] keyPair;
      if (GroupName.Equals(SshAlgorithmLists.DhGroup1Sha1Kex)) {
        Prime = new BigNumber("FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74020BBEA63B139B22514A08798E3404DDEF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7EDEE386BFB5A899FA5AE9F24117C4B1FE649286651ECE65381FFFFFFFFFFFFFFFF", 16);
        Generator = new BigNumber("2", 10);
        keySize = 1024;
        DhEngine.SetHashAlgorithm("SHA1");
      }
      else if (GroupName.Equals(SshAlgorithmLists.DhGroup14Sha1Kex) ||
          GroupName.Equals(SshAlgorithmLists.GssGroup14Sha1OidKex)) {
        Prime = new BigNumber("FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74020BBEA63B139B22514A08798E3404DDEF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7EDEE386BFB5A899FA5AE9F24117C4B1FE649286651ECE45B3DC2007CB8A163BF0598DA48361C55D39A69163FA8FD24CF5F83655D23DCA3AD961C62F356208552BB9ED529077096966D670C354E4ABC9804F1746C08CA18217C32905E462E36CE3BE39E772C180E86039B2783A2EC07A28FB5C55DF06F4C52C9DE2BCBF6955817183995497CEA956AE515D2261898FA051015728E5A8AACAA68FFFFFFFFFFFFFFFF", 16);
        Generator = new BigNumber("2", 10);
        keySize = 2048;
        DhEngine.SetHashAlgorithm("SHA1");
      }
      else if (GroupName.Equals(SshAlgorithmLists.DhGroup14Sha256Kex) ||
          GroupName.Equals(SshAlgorithmLists.GssGroup14Sha256OidKex)) {
        Prime = new BigNumber("FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74020BBEA63B139B22514A08798E3404DDEF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7EDEE386BFB5A899FA5AE9F24117C4B1FE649286651ECE45B3DC2007CB8A163BF0598DA48361C55D39A69163FA8FD24CF5F83655D23DCA3AD961C62F356208552BB9ED529077096966D670C354E4ABC9804F1746C08CA18217C32905E462E36CE3BE39E772C180E86039B2783A2EC07A28FB5C55DF06F4C52C9DE2BCBF6955817183995497CEA956AE515D2261898FA051015728E5A8AACAA68FFFFFFFFFFFFFFFF", 16);
        Generator = new BigNumber("2", 10);
        keySize = 2048;
        DhEngine.SetHashAlgorithm("SHA256");
      }
      else if (GroupName.Equals(SshAlgorithmLists.DhGroup16Sha512Kex) ||
          GroupName.Equals(SshAlgorithmLists.GssGroup16Sha512OidKex)) {
        Prime = new BigNumber("FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74020BBEA63B139B22514A08798E3404DDEF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7EDEE386BFB5A899FA5AE9F24117C4B1FE649286651ECE45B3DC2007CB8A163BF0598DA48361C55D39A69163FA8FD24CF5F83655D23DCA3AD961C62F356208552BB9ED529077096966D670C354E4ABC9804F1746C08CA18217C32905E462E36CE3BE39E772C180E86039B2783A2EC07A28FB5C55DF06F4C52C9DE2BCBF6955817183995497CEA956AE515D2261898FA051015728E5A8AAAC42DAD33170D04507A33A85521ABDF1CBA64ECFB850458DBEF0A8AEA71575D060C7DB3970F85A6E1E4C7ABF5AE8CDB0933D71E8C94E04A25619DCEE3D2261AD2EE6BF12FFA06D98A0864D87602733EC86A64521F2B18177B200CBBE117577A615D6C770988C0BAD946E208E24FA074E5AB3143DB5BFCE0FD108E4B82D120A92108011A723C12A787E6D788719A10BDBA5B2699C327186AF4E23C1A946834B6150BDA2583E9CA2AD44CE8DBBBC2DB04DE8EF92E8EFC141FBECAA6287C59474E6BC05D99B2964FA090C3A2233BA186515BE7ED1F612970CEE2D7AFB81BDD762170481CD0069127D5B05AA993B4EA988D8FDDC186FFB7DC90A6C08F4DF435C934063199FFFFFFFFFFFFFFFF", 16);
        Generator = new BigNumber("2", 10);
        keySize = 4096;
        DhEngine.SetHashAlgorithm("SHA512");
      }
      else if (GroupName.Equals(SshAlgorithmLists.DhGroup18Sha512Kex)) {
        Prime = new BigNumber("FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74020BBEA63B139B22514A08798E3404DDEF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7EDEE386BFB5A899FA5AE9F24117C4B1FE649286651ECE45B3DC2007CB8A163BF0598DA48361C55D39A69163FA8FD24CF5F83655D23DCA3AD961C62F356208552BB9ED529077096966D670C354E4ABC9804F1746C08CA18217C32905E462E36CE3BE39E772C180E86039B2783A2EC07A28FB5C55DF06F4C52C9DE2BCBF6955817183995497CEA956AE515D2261898FA051015728E5A8AAAC42DAD33170D04507A33A85521ABDF1CBA64ECFB850458DBEF0A8AEA71575D060C7DB3970F85A6E1E4C7ABF5AE8CDB0933D71E8C94E04A25619DCEE3D2261AD2EE6BF12FFA06D98A0864D87602733EC86A64521F2B18177B200CBBE117577A615D6C770988C0BAD946E208E24FA074E5AB3143DB5BFCE0FD108E4B82D120A92108011A723C12A787E6D788719A10BDBA5B2699C327186AF4E23C1A946834B6150BDA2583E9CA2AD44CE8DBBBC2DB04DE8EF92E8EFC141FBECAA6287C59474E6BC05D99B2964FA090C3A2233BA186515BE7ED1F612970CEE2D7AFB81BDD762170481CD0069127D5B05AA993B4EA988D8FDDC186FFB7DC90A6C08F4DF435C93402849236C3FAB4D27C7026C1D4DCB2602646DEC9751E763DBA37BDF8FF9406AD9E530EE5DB382F413001AEB06A53ED9027D831179727B0865A8918DA3EDBEBCF9B14ED44CE6CBACED4BB1BDB7F1447E6CC254B332051512BD7AF426FB8F401378CD2BF5983CA01C64B92ECF032EA15D1721D03F482D7CE6E74FEF6D55E702F46980C82B5A84031900B1C9E59E7C97FBEC7E8F323A97A7E36CC88BE0F1D45B7FF585AC54BD407B22B4154AACC8F6D7EBF48E1D814CC5ED20F8037E0A79715EEF29BE32806A1D58BB7C5DA76F550AA3D8A1FBFF0EB19CCB1A313D55CDA56C9EC2EF29632387FE8D76E3C0468043E8F663F4860EE12BF2D5B0B7474D6E694F91E6DBE115974A3926F12FEE5E438777CB6A932DF8CD8BEC4D073B931BA3BC832B68D9DD300741FA7BF8AFC47ED2576F6936BA424663AAB639C5AE4F5683423B4742BF1C978238F16CBE39D652DE3FDB8BEFC848AD922222E04A4037C0713EB57A81A23F0C73473FC646CEA306B4BCBC8862F8385DDFA9D4B7FA2C087E879683303ED5BDD3A062B3CF5B3A278A66D2A13F83F44F82DDF310EE074AB6A364597E899A0255DC164F31CC50846851DF9AB48195DED7EA1B1D510BD7EE74D73FAF36BC31ECFA268359046F4EB879F924009438B481C6CD7889A002ED5EE382BC9190DA6FC026E479558E4475677E9AA9E3050E2765694DFC81F56E880B96E7160C980DD98EDD3DFFFFFFFFFFFFFFFFF", 16);
        Generator = new BigNumber("2", 10);
        keySize = 8192;
        DhEngine.SetHashAlgorithm("SHA512");
      }
      else if (GroupName.Equals(SshAlgorithmLists.DhGroupExchangeSha1Kex) ||
          GroupName.Equals(SshAlgorithmLists.DhGroupExchangeSha256Kex) ||
          GroupName.Equals(SshAlgorithmLists.GssGexSha1OidKex)) {
        // Takes the first entry of DhGroupSizes that is at least InitialWindow, and uses the prime
        // at the same index of DhPrimes. With sizes 1024, 2048, 4096 and 8192, an InitialWindow of
        // 3000 picks 4096. When no size is large enough, the last entry is used, unless
        // InitialWindow is below 1024, which picks the first.
        int groupIndex = -1;
        for (int i = 0; i < SshAlgorithmLists.DhGroupSizes.Length; i++) {
          if (SshAlgorithmLists.DhGroupSizes[i] >= InitialWindow) {
            groupIndex = i;
            break;
          }
        }
        if (groupIndex < 0) {
          if (InitialWindow < 1024) {
            groupIndex = 0;
          }
          else {
            groupIndex = SshAlgorithmLists.DhGroupSizes.Length - 1;
          }
        }
        // While LicenseChecker._Kqf is true, the index steps down until the chosen size is at most
        // 4096. In the example above, a pick of 8192 falls back to 4096.
        while (LicenseChecker._Kqf && SshAlgorithmLists.DhGroupSizes[groupIndex] > 4096) {
          groupIndex--;
        }
        Prime = new BigNumber(SshAlgorithmLists.DhPrimes[groupIndex], 16);
        Generator = new BigNumber("2", 10);
        // The bit size is measured from the chosen prime rather than taken from DhGroupSizes.
        keySize = Prime.BitLength();
        try {
          if (GroupName.Equals(SshAlgorithmLists.DhGroupExchangeSha256Kex)) {
            DhEngine.SetHashAlgorithm("SHA256");
          }
          else {
            DhEngine.SetHashAlgorithm("SHA1");
          }
        }
        catch (CryptographicException ex) {
          string message = "Cannot set diffie-hellman group: " + SshException.GetMessage(ex);
          throw new SshException(ErrorDhGroup, message);
        }
      }
      keyPair = CipherTransform.GenerateDhKeyPair(Generator, Prime, keySize);
      PublicValue = keyPair[0];
      SetPrivateValue(keyPair[1]);
    }
    catch (CryptographicException ex) {
      string message = "Cannot generate X: " + SshException.GetMessage(ex);
      throw new SshException(ErrorGenerateX, message);
    }
  }

  /// <summary>
  /// Stores value as PublicValue, then passes Generator.ModPow(PublicValue, Prime) to
  /// SetPrivateValue. Generator and Prime must already be set by InitializeGroup.
  /// </summary>
  public void ComputeSharedSecret(BigNumber value) {
    PublicValue = value;
    SetPrivateValue(Generator.ModPow(PublicValue, Prime));
  }

  public void SetStrictKex2(bool value) {
    IsRekeying = value;
  }

  public bool GetStrictKex() {
    return IsRekeying;
  }

  public void SetSequenceNumber(long value) {
    MaxSessionBytes = value;
  }

  public long GetSequenceNumber() {
    return MaxSessionBytes;
  }

  /// <summary>
  /// Finds "SSH-" case-insensitively by upper-casing with the invariant culture, and cuts off any
  /// text before it. For example, "banner SSH-2.0-x" becomes "SSH-2.0-x". If the match is at
  /// position 0 or there is none, the line is returned unchanged.
  /// </summary>
  private string ExtractVersionString(string line) {
    int index = line.ToUpper(CultureInfo.InvariantCulture).IndexOf("SSH-", StringComparison.Ordinal);
    if (index > 0) {
      return StringHelper.SubstringFrom(line, index);
    }
    return line;
  }

  /// <summary>
  /// Maps four specific algorithm ids of the cipher to hash names. Any other id yields the string
  /// "UNKNOWN" rather than an exception.
  /// </summary>
  private string GetHashName(CipherTransform cipher) {
    if (cipher.GetAlgorithmId() == 23) {
      return "SHA1";
    }
    if (cipher.GetAlgorithmId() == 25) {
      return "SHA256";
    }
    if (cipher.GetAlgorithmId() == 30) {
      return "SHA384";
    }
    if (cipher.GetAlgorithmId() == 27) {
      return "SHA512";
    }
    return "UNKNOWN";
  }

  public byte[] GetHostKey() {
    return HostKey;
  }


        #pragma warning restore 1591
    }
}
