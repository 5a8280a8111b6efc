/*
 * Holds the SSH algorithm names, numeric codes and Diffie-Hellman group data, and turns
 * comma-separated algorithm lists into lists the library can run. The static constructor builds
 * the composite key-exchange names once, then copies them into fixed arrays. The Supported*
 * methods build a fresh list per algorithm kind from CipherTransform feature checks. The Parse*
 * methods split a comma string and hand it to the matching Filter* method, and FilterAlgorithms
 * keeps only supported names, throwing SshException with ErrorNoAgreement when none remain. The
 * GSSAPI helpers map an AuthList bit mask to Kerberos and NTLM mechanism OIDs, and the two Clamp
 * methods force requested group-exchange sizes back into range.
 */
namespace FileTransfer
{
    using CertificateModel;
    using System;

    /// <summary>
    /// Every member is static, so there is one process-wide set of names and arrays. The array
    /// fields are public, non-readonly statics, so any replacement or element change by a caller is
    /// seen by every later reader.
    /// </summary>
    internal class SshAlgorithmLists
    {
        /// <summary>
        /// Not readonly. PathSeparator is computed from this character once, in the static
        /// constructor, so changing this field afterwards leaves PathSeparator at "/".
        /// </summary>
        public static char PathSeparatorChar = '/';
        /// <summary>
        /// The one-character string form of PathSeparatorChar, set by the static constructor.
        /// </summary>
        public static string PathSeparator;
        public const int ZeroCode = 0;
        public const int OneCode = 1;
        public const int TwoCode = 2;
        /// <summary>
        /// The diffie-hellman-* fields are built by BuildDhKexName in the static constructor; for
        /// example group14 with sha256 gives "diffie-hellman-group14-sha256". They are static
        /// fields rather than consts because their values are produced at run time.
        /// </summary>
        public static string DhGroup1Sha1Kex;
        public static string DhGroup14Sha1Kex;
        public static string DhGroup14Sha256Kex;
        public static string DhGroup16Sha512Kex;
        public static string DhGroup18Sha512Kex;
        public static string DhGroupExchangeSha1Kex;
        public static string DhGroupExchangeSha256Kex;
        /// <summary>
        /// Plain GSS names, assigned as literals in the static constructor. SupportedKexAlgorithms
        /// offers them, but IsGssKex and IsGssEllipticCurveKex compare only against the
        /// OID-suffixed fields below, so these names return false there.
        /// </summary>
        public static string GssGroup14Sha256Kex;
        public static string GssGroup16Sha512Kex;
        public static string GssNistp256Sha256Kex;
        public static string GssCurve25519Sha256Kex;
        public static string GssGroup14Sha1Kex;
        public static string GssGexSha1Kex;
        /// <summary>
        /// OID-suffixed GSS names built by BuildGssKexName from "gss-", the group, the hash and a
        /// suffix, joined by hyphens. All six share the same suffix, so they differ only in the
        /// group and hash parts.
        /// </summary>
        public static string GssGroup14Sha256OidKex;
        public static string GssGroup16Sha512OidKex;
        public static string GssNistp256Sha256OidKex;
        public static string GssCurve25519Sha256OidKex;
        public static string GssGroup14Sha1OidKex;
        public static string GssGexSha1OidKex;
        /// <summary>
        /// Snapshot set in the static constructor: thirteen non-GSS names followed by the six
        /// OID-suffixed GSS names, nineteen in all. Unlike SupportedKexAlgorithms it does not
        /// consult CipherTransform, so it can list names that the current mode rejects.
        /// </summary>
        public static string[] AllKexAlgorithms;
        /// <summary>
        /// The first thirteen entries of AllKexAlgorithms, in the same order, without the GSS
        /// names.
        /// </summary>
        public static string[] KexAlgorithmsNoGss;
        /// <summary>
        /// Each StatusCode constant's value equals the number in its name; for example 0x3e8 is
        /// 1000.
        /// </summary>
        public const int StatusCode1000 = 0x3e8;
        public const int StatusCode1001 = 0x3e9;
        public const int StatusCode1002 = 0x3ea;
        public const int StatusCode1003 = 0x3eb;
        public const int StatusCode1004 = 0x3ec;
        /// <summary>
        /// Value 1005. Every SshException this class throws carries it, both for the GSSAPI
        /// mechanism failures and when FilterAlgorithms finds no known name.
        /// </summary>
        public const int ErrorNoAgreement = 0x3ed;
        public const int StatusCode1006 = 0x3ee;
        public const int StatusCode1010 = 0x3f2;
        public const int StatusCode1011 = 0x3f3;
        public const int StatusCode1012 = 0x3f4;
        public const int StatusCode1013 = 0x3f5;
        public const int StatusCode1014 = 0x3f6;
        public const int StatusCode1015 = 0x3f7;
        public const int StatusCode1016 = 0x3f8;
        public const int StatusCode1020 = 0x3fc;
        public const int StatusCode1021 = 0x3fd;
        public const int StatusCode1022 = 0x3fe;
        public const int StatusCode1023 = 0x3ff;
        public const int StatusCode1024 = 0x400;
        public const int StatusCode1025 = 0x401;
        public const int StatusCode1026 = 0x402;
        public const int StatusCode1027 = 0x403;
        public const int StatusCode1034 = 0x40a;
        public const int StatusCode1039 = 0x40f;
        public const int StatusCode1098 = 0x44a;
        public const int StatusCode1130 = 0x46a;
        public const int StatusCode1131 = 0x46b;
        public const int StatusCode1132 = 0x46c;
        public const int StatusCode1133 = 0x46d;
        public const int StatusCode1141 = 0x475;
        public const int StatusCode1200 = 0x4b0;
        public const byte ByteCodeOne = 1;
        public const byte ByteCodeTwo = 2;
        public const byte ByteCodeThree = 3;
        public const byte ByteCodeFour = 4;
        public const byte ByteCodeFive = 5;
        public const byte ByteCodeSix = 6;
        public const byte ByteCodeSeven = 7;
        public const int ValueOne = 1;
        public const int ValueTwo = 2;
        public const int ValueThree = 3;
        public const int ValueFour = 4;
        public const int ValueFive = 5;
        public const int ValueSix = 6;
        public const int ValueSeven = 7;
        public const int ValueEight = 8;
        public const int ValueNine = 9;
        public const int ValueTen = 10;
        public const int ValueEleven = 11;
        public const int ValueTwelve = 12;
        public const int ValueThirteen = 13;
        public const int ValueFourteen = 14;
        public const int ValueFifteen = 15;
        public const byte ByteCodeTwenty = 20;
        public const byte ByteCodeTwentyOne = 0x15;
        public const byte ByteCodeThirty = 30;
        public const byte ByteCodeThirtyOne = 0x1f;
        public const byte ByteCodeThirtyB = 30;
        public const byte ByteCodeThirtyOneB = 0x1f;
        public const byte ByteCodeThirtyC = 30;
        public const byte ByteCodeThirtyOneC = 0x1f;
        public const byte ByteCodeThirtyD = 30;
        public const byte ByteCodeThirtyOneD = 0x1f;
        public const byte ByteCodeThirtyTwo = 0x20;
        public const byte ByteCodeThirtyThree = 0x21;
        public const byte ByteCodeThirtyFour = 0x22;
        public const byte ByteCodeForty = 40;
        public const byte ByteCodeFortyOne = 0x29;
        public const byte ByteCodeThirtyE = 30;
        public const byte ByteCodeThirtyFourB = 0x22;
        public const byte ByteCodeThirtyOneE = 0x1f;
        public const byte ByteCodeThirtyTwoB = 0x20;
        public const byte ByteCodeThirtyThreeB = 0x21;
        public const byte ByteCodeFifty = 50;
        public const byte ByteCodeFiftyOne = 0x33;
        public const byte ByteCodeFiftyTwo = 0x34;
        public const byte ByteCodeFiftyThree = 0x35;
        public const byte ByteCodeSixty = 60;
        public const byte ByteCodeSixtyB = 60;
        public const byte ByteCodeSixtyC = 60;
        public const byte ByteCodeSixtyOne = 0x3d;
        public const byte ByteCodeSixtyD = 60;
        public const byte ByteCodeSixtyOneB = 0x3d;
        public const byte ByteCodeSixtyThree = 0x3f;
        public const byte ByteCodeSixtyFour = 0x40;
        public const byte ByteCodeSixtyFive = 0x41;
        public const byte ByteCodeSixtySix = 0x42;
        public const byte ByteCodeEighty = 80;
        public const byte ByteCodeEightyOne = 0x51;
        public const byte ByteCodeEightyTwo = 0x52;
        public const byte ByteCodeNinety = 90;
        public const byte ByteCodeNinetyOne = 0x5b;
        public const byte ByteCodeNinetyTwo = 0x5c;
        public const byte ByteCodeNinetyThree = 0x5d;
        public const byte ByteCodeNinetyFour = 0x5e;
        public const byte ByteCodeNinetyFive = 0x5f;
        public const byte ByteCodeNinetySix = 0x60;
        public const byte ByteCodeNinetySeven = 0x61;
        public const byte ByteCodeNinetyEight = 0x62;
        public const byte ByteCodeNinetyNine = 0x63;
        public const byte ByteCodeOneHundred = 100;
        public const int IndexOne = 1;
        public const int IndexOneB = 1;
        public const int IndexTwo = 2;
        public const int IndexThree = 3;
        public const int IndexFour = 4;
        /// <summary>
        /// The static constructor passes equal string literals, not these label constants, to
        /// BuildDhKexName and BuildGssKexName. Editing a label here therefore does not change the
        /// derived key-exchange names.
        /// </summary>
        public const string DhGroup1Name = "group1";
        public const int DhModulusBits1024 = 0x400;
        /// <summary>
        /// Hex literal. DhPrimes[0] holds the same string, and DhGroupSizes[0] equals
        /// DhModulusBits1024.
        /// </summary>
        public const string DhGroup1Prime = "FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74020BBEA63B139B22514A08798E3404DDEF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7EDEE386BFB5A899FA5AE9F24117C4B1FE649286651ECE65381FFFFFFFFFFFFFFFF";
        public const string DhGroup14Name = "group14";
        public const int DhModulusBits2048 = 0x800;
        /// <summary>
        /// Hex literal. DhPrimes[2] holds the same string, and DhGroupSizes[2] equals
        /// DhModulusBits2048.
        /// </summary>
        public const string DhGroup14Prime = "FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74020BBEA63B139B22514A08798E3404DDEF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7EDEE386BFB5A899FA5AE9F24117C4B1FE649286651ECE45B3DC2007CB8A163BF0598DA48361C55D39A69163FA8FD24CF5F83655D23DCA3AD961C62F356208552BB9ED529077096966D670C354E4ABC9804F1746C08CA18217C32905E462E36CE3BE39E772C180E86039B2783A2EC07A28FB5C55DF06F4C52C9DE2BCBF6955817183995497CEA956AE515D2261898FA051015728E5A8AACAA68FFFFFFFFFFFFFFFF";
        public const string DhGroup16Name = "group16";
        public const int DhModulusBits4096 = 0x1000;
        /// <summary>
        /// Hex literal that does not appear in DhPrimes.
        /// </summary>
        public const string DhGroup16Prime = "FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74020BBEA63B139B22514A08798E3404DDEF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7EDEE386BFB5A899FA5AE9F24117C4B1FE649286651ECE45B3DC2007CB8A163BF0598DA48361C55D39A69163FA8FD24CF5F83655D23DCA3AD961C62F356208552BB9ED529077096966D670C354E4ABC9804F1746C08CA18217C32905E462E36CE3BE39E772C180E86039B2783A2EC07A28FB5C55DF06F4C52C9DE2BCBF6955817183995497CEA956AE515D2261898FA051015728E5A8AAAC42DAD33170D04507A33A85521ABDF1CBA64ECFB850458DBEF0A8AEA71575D060C7DB3970F85A6E1E4C7ABF5AE8CDB0933D71E8C94E04A25619DCEE3D2261AD2EE6BF12FFA06D98A0864D87602733EC86A64521F2B18177B200CBBE117577A615D6C770988C0BAD946E208E24FA074E5AB3143DB5BFCE0FD108E4B82D120A92108011A723C12A787E6D788719A10BDBA5B2699C327186AF4E23C1A946834B6150BDA2583E9CA2AD44CE8DBBBC2DB04DE8EF92E8EFC141FBECAA6287C59474E6BC05D99B2964FA090C3A2233BA186515BE7ED1F612970CEE2D7AFB81BDD762170481CD0069127D5B05AA993B4EA988D8FDDC186FFB7DC90A6C08F4DF435C934063199FFFFFFFFFFFFFFFF";
        public const string DhGroup18Name = "group18";
        public const int DhModulusBits8192 = 0x2000;
        /// <summary>
        /// Hex literal that does not appear in DhPrimes.
        /// </summary>
        public const string DhGroup18Prime = "FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74020BBEA63B139B22514A08798E3404DDEF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7EDEE386BFB5A899FA5AE9F24117C4B1FE649286651ECE45B3DC2007CB8A163BF0598DA48361C55D39A69163FA8FD24CF5F83655D23DCA3AD961C62F356208552BB9ED529077096966D670C354E4ABC9804F1746C08CA18217C32905E462E36CE3BE39E772C180E86039B2783A2EC07A28FB5C55DF06F4C52C9DE2BCBF6955817183995497CEA956AE515D2261898FA051015728E5A8AAAC42DAD33170D04507A33A85521ABDF1CBA64ECFB850458DBEF0A8AEA71575D060C7DB3970F85A6E1E4C7ABF5AE8CDB0933D71E8C94E04A25619DCEE3D2261AD2EE6BF12FFA06D98A0864D87602733EC86A64521F2B18177B200CBBE117577A615D6C770988C0BAD946E208E24FA074E5AB3143DB5BFCE0FD108E4B82D120A92108011A723C12A787E6D788719A10BDBA5B2699C327186AF4E23C1A946834B6150BDA2583E9CA2AD44CE8DBBBC2DB04DE8EF92E8EFC141FBECAA6287C59474E6BC05D99B2964FA090C3A2233BA186515BE7ED1F612970CEE2D7AFB81BDD762170481CD0069127D5B05AA993B4EA988D8FDDC186FFB7DC90A6C08F4DF435C93402849236C3FAB4D27C7026C1D4DCB2602646DEC9751E763DBA37BDF8FF9406AD9E530EE5DB382F413001AEB06A53ED9027D831179727B0865A8918DA3EDBEBCF9B14ED44CE6CBACED4BB1BDB7F1447E6CC254B332051512BD7AF426FB8F401378CD2BF5983CA01C64B92ECF032EA15D1721D03F482D7CE6E74FEF6D55E702F46980C82B5A84031900B1C9E59E7C97FBEC7E8F323A97A7E36CC88BE0F1D45B7FF585AC54BD407B22B4154AACC8F6D7EBF48E1D814CC5ED20F8037E0A79715EEF29BE32806A1D58BB7C5DA76F550AA3D8A1FBFF0EB19CCB1A313D55CDA56C9EC2EF29632387FE8D76E3C0468043E8F663F4860EE12BF2D5B0B7474D6E694F91E6DBE115974A3926F12FEE5E438777CB6A932DF8CD8BEC4D073B931BA3BC832B68D9DD300741FA7BF8AFC47ED2576F6936BA424663AAB639C5AE4F5683423B4742BF1C978238F16CBE39D652DE3FDB8BEFC848AD922222E04A4037C0713EB57A81A23F0C73473FC646CEA306B4BCBC8862F8385DDFA9D4B7FA2C087E879683303ED5BDD3A062B3CF5B3A278A66D2A13F83F44F82DDF310EE074AB6A364597E899A0255DC164F31CC50846851DF9AB48195DED7EA1B1D510BD7EE74D73FAF36BC31ECFA268359046F4EB879F924009438B481C6CD7889A002ED5EE382BC9190DA6FC026E479558E4475677E9AA9E3050E2765694DFC81F56E880B96E7160C980DD98EDD3DFFFFFFFFFFFFFFFFF";
        /// <summary>
        /// Group label for the two group-exchange names, "diffie-hellman-group-exchange-sha1" and
        /// "diffie-hellman-group-exchange-sha256". IsGroupExchangeKex matches exactly those two.
        /// </summary>
        public const string DhGroupExchangeName = "group-exchange";
        /// <summary>
        /// Short label used only for the GSS group-exchange name, GssGexSha1OidKex.
        /// </summary>
        public const string GexShortName = "gex";
        public const string Nistp256CurveName = "nistp256";
        public const string Curve25519Name = "curve25519";
        public const string Sha1Name = "sha1";
        public const string Sha256Name = "sha256";
        public const string Sha512Name = "sha512";
        public const string Md5Name = "md5";
        /// <summary>
        /// Name arrays filled once by the static constructor. Their order and contents are fixed,
        /// and they differ from the Supported* methods, which rebuild their lists on each call from
        /// the CipherTransform checks.
        /// </summary>
        public static string[] CipherNames;
        public static string[] CompressionNames;
        public static string[] MacNames;
        public static string[] HostKeyNames;
        public static string[] SignatureNames;
        /// <summary>
        /// Mechanism OID that bit 1 of an AuthList mask selects; it is reported as "Kerberos".
        /// </summary>
        public const string KerberosOid = "1.2.840.113554.1.2.2";
        /// <summary>
        /// Mechanism OID that bit 2 of an AuthList mask selects; it is reported as "NTLM".
        /// </summary>
        public const string NtlmOid = "1.3.6.1.4.1.311.2.2.10";
        /// <summary>
        /// Fixed key-exchange names, used directly without a builder. IsEcdhKex matches the three
        /// NIST curve names and both curve25519 spellings, and IsMlKemKex matches only the ML-KEM
        /// hybrid name.
        /// </summary>
        public const string EcdhNistp256Kex = "ecdh-sha2-nistp256";
        public const string EcdhNistp384Kex = "ecdh-sha2-nistp384";
        public const string EcdhNistp521Kex = "ecdh-sha2-nistp521";
        public const string Curve25519Kex = "curve25519-sha256";
        public const string Curve25519LibsshKex = "curve25519-sha256@libssh.org";
        public const string MlKemX25519Kex = "mlkem768x25519-sha256";
        public const int ShortKeyBytes = 0x20;
        /// <summary>
        /// SupportedCompressions puts this name first, which lets FilterAlgorithms fall back to it
        /// when the requested list is empty.
        /// </summary>
        public const string NoCompressionName = "none";
        /// <summary>
        /// SupportedCiphers always includes the AES CBC and CTR names and all four GCM spellings.
        /// It adds the remaining names only when their CipherTransform check holds.
        /// </summary>
        public const string Aes256CbcName = "aes256-cbc";
        public const string Aes192CbcName = "aes192-cbc";
        public const string Aes128CbcName = "aes128-cbc";
        public const string TripleDesCbcName = "3des-cbc";
        public const string Aes256CtrName = "aes256-ctr";
        public const string Aes192CtrName = "aes192-ctr";
        public const string Aes128CtrName = "aes128-ctr";
        public const string TripleDesCtrName = "3des-ctr";
        public const string Cast128CbcName = "cast128-cbc";
        public const string BlowfishCbcName = "blowfish-cbc";
        public const string ArcfourName = "arcfour";
        public const string Arcfour128Name = "arcfour128";
        public const string Arcfour256Name = "arcfour256";
        public const string Aes128GcmName = "aes128-gcm@openssh.com";
        public const string Aes256GcmName = "aes256-gcm@openssh.com";
        public const string ChaCha20Poly1305Name = "chacha20-poly1305@openssh.com";
        public const string AeadAes128GcmName = "AEAD_AES_128_GCM";
        public const string AeadAes256GcmName = "AEAD_AES_256_GCM";
        /// <summary>
        /// SupportedCompressions offers both zlib spellings, while CompressionNames holds only
        /// "zlib".
        /// </summary>
        public const string ZlibName = "zlib";
        public const string ZlibOpenSshName = "zlib@openssh.com";
        public const string HmacSha1Name = "hmac-sha1";
        public const string HmacSha196Name = "hmac-sha1-96";
        public const string HmacMd5Name = "hmac-md5";
        public const string HmacMd596Name = "hmac-md5-96";
        public const string HmacSha256Name = "hmac-sha2-256";
        public const string HmacSha25696Name = "hmac-sha2-256-96";
        public const string HmacSha512Name = "hmac-sha2-512";
        public const string HmacSha51296Name = "hmac-sha2-512-96";
        public const string HmacRipemd160Name = "hmac-ripemd160";
        public const string HmacRipemd16096Name = "hmac-ripemd160-96";
        public const string Umac64Name = "umac-64@openssh.com";
        public const string Umac64EtmName = "umac-64-etm@openssh.com";
        public const string Umac128Name = "umac-128@openssh.com";
        public const string Umac128EtmName = "umac-128-etm@openssh.com";
        public const string HmacSha256EtmName = "hmac-sha2-256-etm@openssh.com";
        public const string HmacSha512EtmName = "hmac-sha2-512-etm@openssh.com";
        public const string HmacSha25696EtmName = "hmac-sha2-256-96-etm@openssh.com";
        public const string HmacSha51296EtmName = "hmac-sha2-512-96-etm@openssh.com";
        /// <summary>
        /// SupportedHostKeys and SupportedSignatures gate ssh-rsa, ssh-dss and the x509v3 names on
        /// IsSha1Allowed. Only SupportedHostKeys includes the ssh-rsa certificate name.
        /// </summary>
        public const string SshRsaKeyName = "ssh-rsa";
        public const string SshDssKeyName = "ssh-dss";
        public const string SshRsaCertName = "ssh-rsa-cert-v01@openssh.com";
        public const string RsaSha256SigName = "rsa-sha2-256";
        public const string RsaSha512SigName = "rsa-sha2-512";
        public const string RsaSha256CertName = "rsa-sha2-256-cert-v01@openssh.com";
        public const string RsaSha512CertName = "rsa-sha2-512-cert-v01@openssh.com";
        public const string Ed25519KeyName = "ssh-ed25519";
        public const string Ed448KeyName = "ssh-ed448";
        public const string X509RsaSigName = "x509v3-sign-rsa";
        public const string X509DssSigName = "x509v3-sign-dss";
        public const string EcdsaNistp256KeyName = "ecdsa-sha2-nistp256";
        public const string EcdsaNistp384KeyName = "ecdsa-sha2-nistp384";
        public const string EcdsaNistp521KeyName = "ecdsa-sha2-nistp521";
        public const string KeepAliveRequestName = "keepalive@openssh.com";
        public const int PacketCountLimit = 50;
        /// <summary>
        /// 0x40000 is 262144.
        /// </summary>
        public const int WindowSizeLarge = 0x40000;
        /// <summary>
        /// 0xa00000 is 10485760, which is 10 × 1024 × 1024.
        /// </summary>
        public const int MaxRekeyBytes = 0xa00000;
        /// <summary>
        /// Group-exchange size limits in bits: 1024 minimum, 8192 maximum, 4096 reduced maximum and
        /// 2048 default. ClampDhBits and ClampDhMaximumBits use equal numeric literals rather than
        /// these names, so the constants and the methods must be edited together.
        /// </summary>
        public const int DhMinimumBits = 0x400;
        public const int DhMaximumBits = 0x2000;
        public const int DhReducedMaximumBits = 0x1000;
        public const int DhDefaultBits = 0x800;
        /// <summary>
        /// Seven sizes in bits: 1024, 1536, 2048, 3072, 4096, 6144 and 8192.
        /// </summary>
        public static int[] DhGroupSizes;
        /// <summary>
        /// Seven hex strings, the same count as DhGroupSizes. Index 0 is DhGroup1Prime's text and
        /// index 2 is DhGroup14Prime's; indices 1, 3, 4, 5 and 6 are DhPrimeAlpha, Beta, Gamma,
        /// Delta and Epsilon in that order. The static constructor writes them as literals, so
        /// editing a constant does not change this array.
        /// </summary>
        public static string[] DhPrimes;
        /// <summary>
        /// Hex literal, copied verbatim into DhPrimes[1].
        /// </summary>
        public const string DhPrimeAlpha = "DF09936D6567325CD4EDE975CB3B9BFFB26C5EC31A71ABA0931BE89AEEB81A531708540B7EA03875E5DF4935ED021F3955D5C941BB682DBDA5425F4EF84DD1F42C6DCC5E313D64DE5B658682A51785102358771DDB6C2B86079C3D0A4EB0DA149E7B2CAC0AC254FFBCD82DF11D74A4E0BBE3FA0AD0675B8A3C6E794E943B7F3799BA8C0F80D602F85D3032D206A96EB16DAFD2C036F8D4F3DA1CCDB2178F08BD851D7BB1C2E964F48F91B2546916E76A80D8E16F700E1FC194308DD6AF5B1533";
        /// <summary>
        /// Hex literal, copied verbatim into DhPrimes[3].
        /// </summary>
        public const string DhPrimeBeta = "D3230D237572ECE9F92358715EBAC3A4D89F2D6B4DC39F056450263BEF1665FBD7B93916ABC867B7064802159D273C7EB01C5F9281A3D6DCCB7CF997D385998EC0E1FA3319AFE771A90ADBACEB414A020630D7C7F161FAFEC6C9FC06D3205C712AAE8848A1B2C21DFF301C7FFC0B75D13F060A313C32AFEEAF1493F641760EBEF38829B3371699D2A3264D0ECEB4E5C19581ED8C57699F559B9828BBFE147952E289F0E171C9C60335DD2F492CB409A4DB97BDF86E2DBA605064DB040A3DF5678E24F66718CA115C95C892FF7AEDFAABC2E6414716298CEC1A604270FEADF191B7C8A59C238C395A65442C0B963BF83025BED3951A271B7440EC7687C31DE63355DA7FEAC15DC962C7BF7614EB59B077B9889AD8703DFE98AC99615B722A0ABE89956D1058E025C7733420CB51D7E1608EFF2C0A30C9A5EB77CCA02C6B00CE781B172001C6C458630890062E27CE307D513A7686A69D1D548DE8334B13136D9E842A5E17FD67522C93823E03F08AEE8024AF5D88B2EE01D4D9980084F01CBFBB";
        /// <summary>
        /// Hex literal, copied verbatim into DhPrimes[4].
        /// </summary>
        public const string DhPrimeGamma = "DA110847314B537539F2A20681212A0B2ED264BF1F2595B817CC516D5AA4211585948B248F77277B11AB206738C71B5FB2FCC4041927B40B985282795A89EF66BDB111E1D07D790AC487DA5841B66FC407ED5DD8612703136422C442139C12040CE776FEB6C8B59B95408F31FB50073AD54B03F97113E61BE577E76D13AA971BA82CEE621C31C4770A7E076245A16689A9FE3E9190FB617FB330AA70AAC623B447D1858C24993D486C2B9A3C63FFCB3F230E7185F163C1EED434C24EE11EAC5B2369FEAF790523BD8BF7E8F9C87467ED6C89E5596974DCA6960E537259EA3AA587BF5198B26CE37638BC57012851903BB4CC0E2A28EC741EECB6220556EC5C118AE0142E5374AE2A3D1CEF165C09C0988A37877BCA6BBCAE28D52DA6701BF077307195C3618D4CAC58DDF64B6A8C2BF8E2FDCC0840973A8ED1F8413689BE05EA54AB6CD30464F94DD926D8CEC6B56704F534C6D8329A27ECAD9836721BC0C283E63CDA54FCEA851C0203E747BB02B75C92036928EFC201FFCBB747A2E093CCED157C3C3F74258D5607B6B8AA330DECCF42A73A6F81D300BAFCA921BAFF635DFC90824938F7454B258C1967FF90C1D828E028F9FA86AA7B287A87EC750EDCECEEEC223EAEA78511CB3C0130043950478737FDF6D56EA2B705D5E4C57701E955A9C862DBCAF36D0624D2F2C20616AA3E0478A4A722BBA577BC02578EE58DD7278B";
        /// <summary>
        /// Hex literal, copied verbatim into DhPrimes[5].
        /// </summary>
        public const string DhPrimeDelta = "E95A4131F86234D27EE1E51791599559EEDB618912E4FE36B81B80CDA4D497959DBFAEE929317A66BE64A328BAB6183EA5A5CBB3581490B4B613B225ADD00EFD38540356E0F4716229CDDB260283AF044FDAF1EF9248BB0CE9031C117CF15D3259B3E7B0301CA1AAC91AFA7A57CCDEED2DA4EFC2DBC7A9FC53BB4D3CB2D57D209D5DDEF25DE14F8226404296BD504EC14F6340F0AA2A1A943B9552C4B91D3EB48C08A13671C36EE5042857625DD2CB58965C0975EB775057FF82BC2B8B69D0BF26E2F80115B3E1A984D1D73D9D02AD69C3A1AF90EC915DE6FC9F574BD755B2EF6BBE62F3717E128DC797A06FE35C1C28CED57A0F64F61A4439ACFE7A7B95A1A948417A5B8B69916A32989B00E2C3FB7C74139A4DA9E533C439E59FC7C4F90780D2BBCDF012C499C15A1E0B5C318F84FB17DF97AB3EC356FD0072CFA3884EFBED319009DE6DBF2A5C7C87A93DEB04CCD9147EF8C9BEC2FD713793E4F0BF8C4EFCEBFBF95D555E523AB5D742808C4E425979A1C216C8CB2B42C7715B8CA5907E84E6FBC35DA7BFBFC892870B659C882C6E3697E0DCC6C24771F26D51A890786DA516DBC2D161680B134F1715B32F734E667650398EC2241AF78877BB3D61D83D0158DDE894862EE6E1BEE278724EA7B34C74F0A5D6B7F79F1322E20AD5757E11D9AC31BFE27C56ABB23A275130533433DC41DDBA1081E3A018E0D0B55DF33ECAE104909DC74F1CA2256CFD423A859B0AC2112A0AE684396C0029AD07D0D30AC84FFD2C2E80B74DE29310FCAFE7D0CB8864729B6FD1F86052D7DD9A9CB085A186259A67C175B3F81C5DA19AFED1BF9C5C07F40A29ED47ED4F1C7DE878B8411E3239ED15AC0E4CCC1D7F8842E9FD9C989F301E2689F800C3D14A38810906A36EEA34207014E99C843C599D56FCFBC14278A2A009C13B6E4AC7460B54D2C7EF38D72AC450540097D2AF609D3FFF874D14582FA8FF21027DEC92844BD22A9A7EC14C66BCC8DB1E058B95AF87ACB60A5725767A76C9185744E483BCCD9278ED9FF15A04061D0F6E32D98B6853A39AA498673C7DD012982B1913B3C3CE2C7080E809C413";
        /// <summary>
        /// Hex literal, copied verbatim into DhPrimes[6].
        /// </summary>
        public const string DhPrimeEpsilon = "D2D64D8CC6FDFA9897C8AE805EA7CB972D7A10F5A268EB5B33B0CCE2C75E480365A49070185D8B316872BAF0F3AAF94498A8E0007A13D574C905441F19D4B0D55A83E2A70C09F7B3E353DEA76F5FEB4191E31F4A52D0BC643B9FD1959BDF8B99C13F245B5D9E8589D6C18A844814486F25A8E189B964A9E72675DDE4D759C901C09F7C24CB3E939B54D2009AE9331446C1EDE5FA9D0A33B36F6A6C9B55E956A94169FBE9C1A24EC9A3E497371F4131F2B1E4FB25A1BB27B23A6661155F37C6EC913E5CB207AD894C2319852C556CA040C6B72DE6E913BCF419E5914507119F771206FAB25B1D6BAD57AFEAF74D807CC576549CD979B0AAC13F5D2B637CCF4A54D2D903A4B29C16B9E8BEE8AD6200D24E4E3E97EB25B2DD13C31AE2A4F27D6EFBFA113F9334F92204FCFFCAA5EBDCCBA986C5B6E665FE71D6654ACA3C8051424133597FD65A18BB2AA24FFDD8B09A8758D984E09BE1F55B16A37B36B058295B1E9942A89D386D4B4DB58C516429248052D97DE42BFC32AB14F13D7F963E86867B8B7245062061C9F315EA94C38FCC0E118373BEFC41D1004CF0FA6D951E20BAC5D2C15F5796163469B88A75FE5F5D2C69C949DA47DAC75D22869F37FAB2490791FA5A5854360EAA13701CEE40EC371797272A12746ABA9CB303224B82F8CCE3F62C0D3EA0D62BF3B2C387E015B1A96A4C4A2A73ADA521B0536B81A536A5119EC559D524BA7F2B25A094A164A4EEBB8ADA886DCBA9647FC4D2D4A91BA0DB32805EDA75B61E09F44BC49862D70B8F28C8E630CD6F0DF245535D79DCD75ECBDE51B29AA6DD3F59736E5028E3AB1E75CFCDA1FF9E6F8D52027A4BC218FC9A9E660BF7EB14D300F4199C04B24725405AFA6535DF0837FEF33C0F8B57B9BDFFB1D956E7B40E822FF40603FB5417523B115FE5864094001CEF2526395C19532F153C4630B95E9835FAC985E1C9DF62188DBA12D5B8BEEB414FFD90AFEDF8F986DF33EF5BC7F7C16ACDC4D40A00822CE17A9724066EED89127195BB9D037CB7FB74AA7178A1A4CBECC5D9F67747AA74156C70E54BABA8641A55B93637385A0D1D56E5220867B5A11ED44CFC405AC238DC39690A966A2DE238FFA1E3B3C859D988DE14916C32AB2A2CB35C57F3609C34F1E8E4B5FAC2F446E0EB78CFD64DD7A3570677D373E8FEC6FF47D5471577D92F22B115D03F302C8CD1A43FCDCEBBA823EE942D7733FF7F78672BEAACCEA279744CC14D60E3912E81A14421989CF5B2C10FD1CDB6CA95E2CA8C574AA6C4F3856602A0D32A9978697752878C0DCB50EF5463EE61C83F776AB9D8098755AF00D2972D3E5E502C39A9CE52C8588472C1D3242CA658290F472D48CB0876752643C2F63CFEB66DF6E93C8BE2404DFA10AB3D8EEF214C371DC0EC29755C086574B1AA92A892B517F6E01056DD5EFEB2437E23100E4A4C3B0B";

        /// <summary>
        /// Runs once, before the static fields are first read. The name fields must be assigned
        /// before AllKexAlgorithms and KexAlgorithmsNoGss, because an array initializer copies each
        /// field's value at that moment. Moving the array assignments earlier would store nulls in
        /// them.
        /// </summary>
        static SshAlgorithmLists()
        {
            // The field initializer has already set PathSeparatorChar to '/' before this body
            // runs, so ToString gives "/".
            PathSeparator = PathSeparatorChar.ToString() ?? "";
            // Each call concatenates "diffie-hellman-", the group, "-" and the hash; for example
            // ("group1", "sha1") gives "diffie-hellman-group1-sha1".
            DhGroup1Sha1Kex = BuildDhKexName("group1", "sha1");
            DhGroup14Sha1Kex = BuildDhKexName("group14", "sha1");
            DhGroup14Sha256Kex = BuildDhKexName("group14", "sha256");
            DhGroup16Sha512Kex = BuildDhKexName("group16", "sha512");
            DhGroup18Sha512Kex = BuildDhKexName("group18", "sha512");
            DhGroupExchangeSha1Kex = BuildDhKexName("group-exchange", "sha1");
            DhGroupExchangeSha256Kex = BuildDhKexName("group-exchange", "sha256");
            // These six plain names are literals with no suffix, unlike the OID-suffixed fields
            // assigned next.
            GssGroup14Sha256Kex = "gss-group14-sha256";
            GssGroup16Sha512Kex = "gss-group16-sha512";
            GssNistp256Sha256Kex = "gss-nistp256-sha256";
            GssCurve25519Sha256Kex = "gss-curve25519-sha256";
            GssGroup14Sha1Kex = "gss-group14-sha1";
            GssGexSha1Kex = "gss-gex-sha1";
            // Every call passes the Kerberos OID string. The result is "gss-group14-sha256-"
            // followed by BuildGssKexName's suffix.
            GssGroup14Sha256OidKex = BuildGssKexName("group14", "sha256", "1.2.840.113554.1.2.2");
            GssGroup16Sha512OidKex = BuildGssKexName("group16", "sha512", "1.2.840.113554.1.2.2");
            GssNistp256Sha256OidKex = BuildGssKexName("nistp256", "sha256", "1.2.840.113554.1.2.2");
            GssCurve25519Sha256OidKex = BuildGssKexName("curve25519", "sha256", "1.2.840.113554.1.2.2");
            GssGroup14Sha1OidKex = BuildGssKexName("group14", "sha1", "1.2.840.113554.1.2.2");
            GssGexSha1OidKex = BuildGssKexName("gex", "sha1", "1.2.840.113554.1.2.2");
            // Reads the DhGroup* and Gss*OidKex fields assigned above. Entry order: both
            // curve25519 names, the SHA-256/512 DH names, the three NIST ECDH curves, ML-KEM, the
            // SHA-1 DH names, then the six OID-suffixed GSS names.
            AllKexAlgorithms = new string[] { "curve25519-sha256", "curve25519-sha256@libssh.org", DhGroupExchangeSha256Kex, DhGroup14Sha256Kex, DhGroup16Sha512Kex, DhGroup18Sha512Kex, "ecdh-sha2-nistp256", "ecdh-sha2-nistp384", "ecdh-sha2-nistp521", "mlkem768x25519-sha256", DhGroupExchangeSha1Kex, DhGroup14Sha1Kex, DhGroup1Sha1Kex, GssGroup14Sha256OidKex, GssGroup16Sha512OidKex, GssNistp256Sha256OidKex, GssCurve25519Sha256OidKex, GssGroup14Sha1OidKex, GssGexSha1OidKex };
            // Equals the first thirteen entries of the array above, so it has to be kept in step
            // by hand when a name is added or removed.
            KexAlgorithmsNoGss = new string[] { "curve25519-sha256", "curve25519-sha256@libssh.org", DhGroupExchangeSha256Kex, DhGroup14Sha256Kex, DhGroup16Sha512Kex, DhGroup18Sha512Kex, "ecdh-sha2-nistp256", "ecdh-sha2-nistp384", "ecdh-sha2-nistp521", "mlkem768x25519-sha256", DhGroupExchangeSha1Kex, DhGroup14Sha1Kex, DhGroup1Sha1Kex };
            // Thirteen names: the three AES CTR names, the three AES CBC names, 3des-ctr,
            // 3des-cbc, blowfish-cbc, cast128-cbc, both AES-GCM names and chacha20-poly1305. There
            // are no arcfour or AEAD_ entries, though SupportedCiphers can offer those.
            CipherNames = new string[] { "aes256-ctr", "aes192-ctr", "aes128-ctr", "aes256-cbc", "aes192-cbc", "aes128-cbc", "3des-ctr", "3des-cbc", "blowfish-cbc", "cast128-cbc", "aes256-gcm@openssh.com", "aes128-gcm@openssh.com", "chacha20-poly1305@openssh.com" };
            CompressionNames = new string[] { "none", "zlib" };
            // Eighteen MAC names, SHA-2 first. Both umac sizes appear with and without -etm, which
            // matches what SupportedMacs offers when IsUmacSupported holds.
            MacNames = new string[] { "hmac-sha2-256", "hmac-sha2-512", "hmac-sha1", "hmac-md5", "hmac-ripemd160", "hmac-sha1-96", "hmac-md5-96", "hmac-sha2-256-96", "hmac-sha2-512-96", "hmac-ripemd160-96", "hmac-sha2-256-etm@openssh.com", "hmac-sha2-512-etm@openssh.com", "hmac-sha2-256-96-etm@openssh.com", "hmac-sha2-512-96-etm@openssh.com", "umac-64@openssh.com", "umac-64-etm@openssh.com", "umac-128@openssh.com", "umac-128-etm@openssh.com" };
            // Eleven host key names with ssh-ed25519 first. There is no ssh-rsa certificate entry,
            // though SupportedHostKeys can add one.
            HostKeyNames = new string[] { "ssh-ed25519", "ecdsa-sha2-nistp256", "ecdsa-sha2-nistp384", "ecdsa-sha2-nistp521", "rsa-sha2-256", "rsa-sha2-512", "ssh-rsa", "ssh-ed448", "ssh-dss", "x509v3-sign-rsa", "x509v3-sign-dss" };
            // Eight signature names. Unlike SupportedSignatures, this array has no x509v3 names.
            SignatureNames = new string[] { "ssh-rsa", "rsa-sha2-256", "rsa-sha2-512", "ssh-dss", "ecdsa-sha2-nistp256", "ecdsa-sha2-nistp384", "ecdsa-sha2-nistp521", "ssh-ed25519" };
            // Seven bit sizes, matching the count of the seven DhPrimes strings set next.
            DhGroupSizes = new int[] { 0x400, 0x600, 0x800, 0xc00, 0x1000, 0x1800, 0x2000 };
            // Written out as literals equal to the prime constants declared above; see DhPrimes
            // for which constant sits at each index.
            DhPrimes = new string[] { "FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74020BBEA63B139B22514A08798E3404DDEF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7EDEE386BFB5A899FA5AE9F24117C4B1FE649286651ECE65381FFFFFFFFFFFFFFFF", "DF09936D6567325CD4EDE975CB3B9BFFB26C5EC31A71ABA0931BE89AEEB81A531708540B7EA03875E5DF4935ED021F3955D5C941BB682DBDA5425F4EF84DD1F42C6DCC5E313D64DE5B658682A51785102358771DDB6C2B86079C3D0A4EB0DA149E7B2CAC0AC254FFBCD82DF11D74A4E0BBE3FA0AD0675B8A3C6E794E943B7F3799BA8C0F80D602F85D3032D206A96EB16DAFD2C036F8D4F3DA1CCDB2178F08BD851D7BB1C2E964F48F91B2546916E76A80D8E16F700E1FC194308DD6AF5B1533", "FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74020BBEA63B139B22514A08798E3404DDEF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7EDEE386BFB5A899FA5AE9F24117C4B1FE649286651ECE45B3DC2007CB8A163BF0598DA48361C55D39A69163FA8FD24CF5F83655D23DCA3AD961C62F356208552BB9ED529077096966D670C354E4ABC9804F1746C08CA18217C32905E462E36CE3BE39E772C180E86039B2783A2EC07A28FB5C55DF06F4C52C9DE2BCBF6955817183995497CEA956AE515D2261898FA051015728E5A8AACAA68FFFFFFFFFFFFFFFF", "D3230D237572ECE9F92358715EBAC3A4D89F2D6B4DC39F056450263BEF1665FBD7B93916ABC867B7064802159D273C7EB01C5F9281A3D6DCCB7CF997D385998EC0E1FA3319AFE771A90ADBACEB414A020630D7C7F161FAFEC6C9FC06D3205C712AAE8848A1B2C21DFF301C7FFC0B75D13F060A313C32AFEEAF1493F641760EBEF38829B3371699D2A3264D0ECEB4E5C19581ED8C57699F559B9828BBFE147952E289F0E171C9C60335DD2F492CB409A4DB97BDF86E2DBA605064DB040A3DF5678E24F66718CA115C95C892FF7AEDFAABC2E6414716298CEC1A604270FEADF191B7C8A59C238C395A65442C0B963BF83025BED3951A271B7440EC7687C31DE63355DA7FEAC15DC962C7BF7614EB59B077B9889AD8703DFE98AC99615B722A0ABE89956D1058E025C7733420CB51D7E1608EFF2C0A30C9A5EB77CCA02C6B00CE781B172001C6C458630890062E27CE307D513A7686A69D1D548DE8334B13136D9E842A5E17FD67522C93823E03F08AEE8024AF5D88B2EE01D4D9980084F01CBFBB", "DA110847314B537539F2A20681212A0B2ED264BF1F2595B817CC516D5AA4211585948B248F77277B11AB206738C71B5FB2FCC4041927B40B985282795A89EF66BDB111E1D07D790AC487DA5841B66FC407ED5DD8612703136422C442139C12040CE776FEB6C8B59B95408F31FB50073AD54B03F97113E61BE577E76D13AA971BA82CEE621C31C4770A7E076245A16689A9FE3E9190FB617FB330AA70AAC623B447D1858C24993D486C2B9A3C63FFCB3F230E7185F163C1EED434C24EE11EAC5B2369FEAF790523BD8BF7E8F9C87467ED6C89E5596974DCA6960E537259EA3AA587BF5198B26CE37638BC57012851903BB4CC0E2A28EC741EECB6220556EC5C118AE0142E5374AE2A3D1CEF165C09C0988A37877BCA6BBCAE28D52DA6701BF077307195C3618D4CAC58DDF64B6A8C2BF8E2FDCC0840973A8ED1F8413689BE05EA54AB6CD30464F94DD926D8CEC6B56704F534C6D8329A27ECAD9836721BC0C283E63CDA54FCEA851C0203E747BB02B75C92036928EFC201FFCBB747A2E093CCED157C3C3F74258D5607B6B8AA330DECCF42A73A6F81D300BAFCA921BAFF635DFC90824938F7454B258C1967FF90C1D828E028F9FA86AA7B287A87EC750EDCECEEEC223EAEA78511CB3C0130043950478737FDF6D56EA2B705D5E4C57701E955A9C862DBCAF36D0624D2F2C20616AA3E0478A4A722BBA577BC02578EE58DD7278B", "E95A4131F86234D27EE1E51791599559EEDB618912E4FE36B81B80CDA4D497959DBFAEE929317A66BE64A328BAB6183EA5A5CBB3581490B4B613B225ADD00EFD38540356E0F4716229CDDB260283AF044FDAF1EF9248BB0CE9031C117CF15D3259B3E7B0301CA1AAC91AFA7A57CCDEED2DA4EFC2DBC7A9FC53BB4D3CB2D57D209D5DDEF25DE14F8226404296BD504EC14F6340F0AA2A1A943B9552C4B91D3EB48C08A13671C36EE5042857625DD2CB58965C0975EB775057FF82BC2B8B69D0BF26E2F80115B3E1A984D1D73D9D02AD69C3A1AF90EC915DE6FC9F574BD755B2EF6BBE62F3717E128DC797A06FE35C1C28CED57A0F64F61A4439ACFE7A7B95A1A948417A5B8B69916A32989B00E2C3FB7C74139A4DA9E533C439E59FC7C4F90780D2BBCDF012C499C15A1E0B5C318F84FB17DF97AB3EC356FD0072CFA3884EFBED319009DE6DBF2A5C7C87A93DEB04CCD9147EF8C9BEC2FD713793E4F0BF8C4EFCEBFBF95D555E523AB5D742808C4E425979A1C216C8CB2B42C7715B8CA5907E84E6FBC35DA7BFBFC892870B659C882C6E3697E0DCC6C24771F26D51A890786DA516DBC2D161680B134F1715B32F734E667650398EC2241AF78877BB3D61D83D0158DDE894862EE6E1BEE278724EA7B34C74F0A5D6B7F79F1322E20AD5757E11D9AC31BFE27C56ABB23A275130533433DC41DDBA1081E3A018E0D0B55DF33ECAE104909DC74F1CA2256CFD423A859B0AC2112A0AE684396C0029AD07D0D30AC84FFD2C2E80B74DE29310FCAFE7D0CB8864729B6FD1F86052D7DD9A9CB085A186259A67C175B3F81C5DA19AFED1BF9C5C07F40A29ED47ED4F1C7DE878B8411E3239ED15AC0E4CCC1D7F8842E9FD9C989F301E2689F800C3D14A38810906A36EEA34207014E99C843C599D56FCFBC14278A2A009C13B6E4AC7460B54D2C7EF38D72AC450540097D2AF609D3FFF874D14582FA8FF21027DEC92844BD22A9A7EC14C66BCC8DB1E058B95AF87ACB60A5725767A76C9185744E483BCCD9278ED9FF15A04061D0F6E32D98B6853A39AA498673C7DD012982B1913B3C3CE2C7080E809C413", "D2D64D8CC6FDFA9897C8AE805EA7CB972D7A10F5A268EB5B33B0CCE2C75E480365A49070185D8B316872BAF0F3AAF94498A8E0007A13D574C905441F19D4B0D55A83E2A70C09F7B3E353DEA76F5FEB4191E31F4A52D0BC643B9FD1959BDF8B99C13F245B5D9E8589D6C18A844814486F25A8E189B964A9E72675DDE4D759C901C09F7C24CB3E939B54D2009AE9331446C1EDE5FA9D0A33B36F6A6C9B55E956A94169FBE9C1A24EC9A3E497371F4131F2B1E4FB25A1BB27B23A6661155F37C6EC913E5CB207AD894C2319852C556CA040C6B72DE6E913BCF419E5914507119F771206FAB25B1D6BAD57AFEAF74D807CC576549CD979B0AAC13F5D2B637CCF4A54D2D903A4B29C16B9E8BEE8AD6200D24E4E3E97EB25B2DD13C31AE2A4F27D6EFBFA113F9334F92204FCFFCAA5EBDCCBA986C5B6E665FE71D6654ACA3C8051424133597FD65A18BB2AA24FFDD8B09A8758D984E09BE1F55B16A37B36B058295B1E9942A89D386D4B4DB58C516429248052D97DE42BFC32AB14F13D7F963E86867B8B7245062061C9F315EA94C38FCC0E118373BEFC41D1004CF0FA6D951E20BAC5D2C15F5796163469B88A75FE5F5D2C69C949DA47DAC75D22869F37FAB2490791FA5A5854360EAA13701CEE40EC371797272A12746ABA9CB303224B82F8CCE3F62C0D3EA0D62BF3B2C387E015B1A96A4C4A2A73ADA521B0536B81A536A5119EC559D524BA7F2B25A094A164A4EEBB8ADA886DCBA9647FC4D2D4A91BA0DB32805EDA75B61E09F44BC49862D70B8F28C8E630CD6F0DF245535D79DCD75ECBDE51B29AA6DD3F59736E5028E3AB1E75CFCDA1FF9E6F8D52027A4BC218FC9A9E660BF7EB14D300F4199C04B24725405AFA6535DF0837FEF33C0F8B57B9BDFFB1D956E7B40E822FF40603FB5417523B115FE5864094001CEF2526395C19532F153C4630B95E9835FAC985E1C9DF62188DBA12D5B8BEEB414FFD90AFEDF8F986DF33EF5BC7F7C16ACDC4D40A00822CE17A9724066EED89127195BB9D037CB7FB74AA7178A1A4CBECC5D9F67747AA74156C70E54BABA8641A55B93637385A0D1D56E5220867B5A11ED44CFC405AC238DC39690A966A2DE238FFA1E3B3C859D988DE14916C32AB2A2CB35C57F3609C34F1E8E4B5FAC2F446E0EB78CFD64DD7A3570677D373E8FEC6FF47D5471577D92F22B115D03F302C8CD1A43FCDCEBBA823EE942D7733FF7F78672BEAACCEA279744CC14D60E3912E81A14421989CF5B2C10FD1CDB6CA95E2CA8C574AA6C4F3856602A0D32A9978697752878C0DCB50EF5463EE61C83F776AB9D8098755AF00D2972D3E5E502C39A9CE52C8588472C1D3242CA658290F472D48CB0876752643C2F63CFEB66DF6E93C8BE2404DFA10AB3D8EEF214C371DC0EC29755C086574B1AA92A892B517F6E01056DD5EFEB2437E23100E4A4C3B0B" };
        }

        /// <summary>
        /// The list depends on feature checks in CipherTransform. When IsFipsMode holds, the list leaves
        /// out the curve25519, group18 and ML-KEM methods, and SHA-1 methods are added only if IsSha1Allowed
        /// also holds. When IsRestrictedMode holds instead, the list has no GSS methods at all. Otherwise every
        /// method is offered. FilterKexAlgorithms rejects any name this list leaves out.
        /// </summary>
        public static string[] SupportedKexAlgorithms()
        {
            // Each branch adds its names in a fixed order and returns a new array. Callers
            // therefore get a fresh list on every call that reflects the CipherTransform checks at
            // that moment.
            AlgorithmList algorithms = new AlgorithmList();
            // The FIPS check is tested first, so it wins when IsRestrictedMode also holds. In this
            // branch the SHA-1 names come last, after the GSS names.
            if (CipherTransform.IsFipsMode())
            {
                algorithms.Add(DhGroup14Sha256Kex);
                algorithms.Add(DhGroupExchangeSha256Kex);
                algorithms.Add(DhGroup16Sha512Kex);
                algorithms.Add(EcdhNistp256Kex);
                algorithms.Add(EcdhNistp384Kex);
                algorithms.Add(EcdhNistp521Kex);
                // Both the OID-suffixed and the plain GSS spellings are listed, so
                // FilterKexAlgorithms accepts either form.
                algorithms.Add(GssGroup14Sha256OidKex);
                algorithms.Add(GssGroup16Sha512OidKex);
                algorithms.Add(GssNistp256Sha256OidKex);
                algorithms.Add(GssGroup14Sha256Kex);
                algorithms.Add(GssGroup16Sha512Kex);
                algorithms.Add(GssNistp256Sha256Kex);
                // When IsSha1Allowed is false, a request that names only SHA-1 methods leaves
                // FilterKexAlgorithms with no match, and it throws.
                if (CipherTransform.IsSha1Allowed())
                {
                    algorithms.Add(DhGroup14Sha1Kex);
                    algorithms.Add(DhGroup1Sha1Kex);
                    algorithms.Add(DhGroupExchangeSha1Kex);
                }
            }
            else if (CipherTransform.IsRestrictedMode())
            {
                // This branch adds the SHA-1 DH names without checking IsSha1Allowed.
                algorithms.Add(DhGroup14Sha1Kex);
                algorithms.Add(DhGroup14Sha256Kex);
                algorithms.Add(DhGroup1Sha1Kex);
                algorithms.Add(DhGroupExchangeSha1Kex);
                algorithms.Add(DhGroupExchangeSha256Kex);
                algorithms.Add(DhGroup16Sha512Kex);
                algorithms.Add(EcdhNistp256Kex);
                algorithms.Add(EcdhNistp384Kex);
                algorithms.Add(EcdhNistp521Kex);
            }
            else
            {
                // Twenty-five names in all, with ML-KEM added last.
                algorithms.Add(Curve25519Kex);
                algorithms.Add(Curve25519LibsshKex);
                algorithms.Add(DhGroup14Sha1Kex);
                algorithms.Add(DhGroup14Sha256Kex);
                algorithms.Add(DhGroup1Sha1Kex);
                algorithms.Add(DhGroupExchangeSha1Kex);
                algorithms.Add(DhGroupExchangeSha256Kex);
                algorithms.Add(DhGroup16Sha512Kex);
                algorithms.Add(DhGroup18Sha512Kex);
                algorithms.Add(EcdhNistp256Kex);
                algorithms.Add(EcdhNistp384Kex);
                algorithms.Add(EcdhNistp521Kex);
                algorithms.Add(GssGroup14Sha256OidKex);
                algorithms.Add(GssGroup16Sha512OidKex);
                algorithms.Add(GssNistp256Sha256OidKex);
                algorithms.Add(GssCurve25519Sha256OidKex);
                algorithms.Add(GssGroup14Sha1OidKex);
                algorithms.Add(GssGexSha1OidKex);
                algorithms.Add(GssGroup14Sha256Kex);
                algorithms.Add(GssGroup16Sha512Kex);
                algorithms.Add(GssNistp256Sha256Kex);
                algorithms.Add(GssCurve25519Sha256Kex);
                algorithms.Add(GssGroup14Sha1Kex);
                algorithms.Add(GssGexSha1Kex);
                algorithms.Add(MlKemX25519Kex);
            }
            // FilterKexAlgorithms compares requested names against this array.
            return StringHelper.ToStringArray(algorithms);
        }

        /// <summary>
        /// Case-insensitive match against the two group-exchange names only. For example
        /// "DIFFIE-HELLMAN-GROUP-EXCHANGE-SHA256" returns true, while the GSS gex name returns
        /// false.
        /// </summary>
        public static bool IsGroupExchangeKex(string name)
        {
            return StringHelper.EqualsIgnoreCase(name, DhGroupExchangeSha1Kex) || StringHelper.EqualsIgnoreCase(name, DhGroupExchangeSha256Kex);
        }

        /// <summary>
        /// True for the three ecdh-sha2-nistp names and both curve25519 spellings. The ML-KEM
        /// hybrid name and the GSS curve names return false here and are recognised only by
        /// IsMlKemKex, IsGssKex or IsGssEllipticCurveKex.
        /// </summary>
        public static bool IsEcdhKex(string name)
        {
            return StringHelper.EqualsIgnoreCase(name, EcdhNistp256Kex) || StringHelper.EqualsIgnoreCase(name, EcdhNistp384Kex) || StringHelper.EqualsIgnoreCase(name, EcdhNistp521Kex) || StringHelper.EqualsIgnoreCase(name, Curve25519Kex) || StringHelper.EqualsIgnoreCase(name, Curve25519LibsshKex);
        }

        /// <summary>
        /// Matches only the OID-suffixed nistp256 and curve25519 GSS names, a subset of what
        /// IsGssKex accepts. The plain "gss-nistp256-sha256" form returns false.
        /// </summary>
        public static bool IsGssEllipticCurveKex(string name)
        {
            return StringHelper.EqualsIgnoreCase(name, GssNistp256Sha256OidKex) || StringHelper.EqualsIgnoreCase(name, GssCurve25519Sha256OidKex);
        }

        /// <summary>
        /// True for the six OID-suffixed GSS names, compared case-insensitively. The six plain
        /// gss-* names, which SupportedKexAlgorithms also offers, return false.
        /// </summary>
        public static bool IsGssKex(string name)
        {
            return StringHelper.EqualsIgnoreCase(name, GssGroup14Sha256OidKex) || StringHelper.EqualsIgnoreCase(name, GssGroup16Sha512OidKex) || StringHelper.EqualsIgnoreCase(name, GssNistp256Sha256OidKex) || StringHelper.EqualsIgnoreCase(name, GssCurve25519Sha256OidKex) || StringHelper.EqualsIgnoreCase(name, GssGroup14Sha1OidKex) || StringHelper.EqualsIgnoreCase(name, GssGexSha1OidKex);
        }

        public static bool IsMlKemKex(string name)
        {
            return StringHelper.EqualsIgnoreCase(name, MlKemX25519Kex);
        }

        /// <summary>
        /// The AES CBC and CTR names for each key size and all four GCM spellings are always
        /// present. The rest are appended only when their CipherTransform check holds, so the array
        /// has between 10 and 18 entries.
        /// </summary>
        public static string[] SupportedCiphers()
        {
            AlgorithmList algorithms = new AlgorithmList();
            algorithms.Add(Aes256CtrName);
            algorithms.Add(Aes256CbcName);
            algorithms.Add(Aes192CtrName);
            algorithms.Add(Aes192CbcName);
            algorithms.Add(Aes128CtrName);
            algorithms.Add(Aes128CbcName);
            algorithms.Add(Aes128GcmName);
            algorithms.Add(Aes256GcmName);
            algorithms.Add(AeadAes128GcmName);
            algorithms.Add(AeadAes256GcmName);
            // Both 3DES modes share one check, so they are offered or withheld together.
            if (CipherTransform.IsTripleDesSupported())
            {
                algorithms.Add(TripleDesCtrName);
                algorithms.Add(TripleDesCbcName);
            }
            if (CipherTransform.IsCast128Supported())
            {
                algorithms.Add(Cast128CbcName);
            }
            if (CipherTransform.IsBlowfishSupported())
            {
                algorithms.Add(BlowfishCbcName);
            }
            // The arcfour names appear here but not in CipherNames.
            if (CipherTransform.IsArcfourSupported())
            {
                algorithms.Add(ArcfourName);
                algorithms.Add(Arcfour128Name);
                algorithms.Add(Arcfour256Name);
            }
            if (CipherTransform.IsChaCha20Supported())
            {
                algorithms.Add(ChaCha20Poly1305Name);
            }
            return StringHelper.ToStringArray(algorithms);
        }

        /// <summary>
        /// The RSA SHA-2 signatures and ECDSA are always present. Plain ssh-rsa, its certificate
        /// form, DSS and the x509v3 names depend on IsSha1Allowed. Ed25519 and Ed448 depend on IsEdDsaSupported.
        /// </summary>
        public static string[] SupportedHostKeys()
        {
            // With IsSha1Allowed and IsEdDsaSupported both false, the list has five names: the two
            // RSA SHA-2 signatures and the three ECDSA curves. With both true it has twelve.
            AlgorithmList algorithms = new AlgorithmList();
            algorithms.Add(RsaSha256SigName);
            algorithms.Add(RsaSha512SigName);
            if (CipherTransform.IsSha1Allowed())
            {
                algorithms.Add(SshRsaKeyName);
                algorithms.Add(SshRsaCertName);
                algorithms.Add(X509RsaSigName);
                algorithms.Add(SshDssKeyName);
                algorithms.Add(X509DssSigName);
            }
            algorithms.Add(EcdsaNistp256KeyName);
            algorithms.Add(EcdsaNistp384KeyName);
            algorithms.Add(EcdsaNistp521KeyName);
            if (CipherTransform.IsEdDsaSupported())
            {
                algorithms.Add(Ed25519KeyName);
                algorithms.Add(Ed448KeyName);
            }
            return StringHelper.ToStringArray(algorithms);
        }

        public static string[] SupportedCompressions()
        {
            // No feature check, so the result is always these three names with "none" first.
            // FilterAlgorithms relies on that first entry to return "none" for an empty or null
            // compression request.
            AlgorithmList algorithms = new AlgorithmList();
            algorithms.Add(NoCompressionName);
            algorithms.Add(ZlibName);
            algorithms.Add(ZlibOpenSshName);
            return StringHelper.ToStringArray(algorithms);
        }

        /// <summary>
        /// MD5 depends on IsMd5Supported, RIPEMD-160 on IsRipemd160Supported and UMAC on IsUmacSupported. The SHA-1 and SHA-2 integrity
        /// checks are always offered.
        /// </summary>
        public static string[] SupportedMacs()
        {
            // Ten names are always present. MD5 adds two, RIPEMD-160 two and UMAC four, for at
            // most eighteen.
            AlgorithmList algorithms = new AlgorithmList();
            algorithms.Add(HmacSha196Name);
            algorithms.Add(HmacSha1Name);
            if (CipherTransform.IsMd5Supported())
            {
                algorithms.Add(HmacMd5Name);
                algorithms.Add(HmacMd596Name);
            }
            algorithms.Add(HmacSha256Name);
            algorithms.Add(HmacSha25696Name);
            algorithms.Add(HmacSha256EtmName);
            algorithms.Add(HmacSha25696EtmName);
            algorithms.Add(HmacSha512Name);
            algorithms.Add(HmacSha51296Name);
            algorithms.Add(HmacSha512EtmName);
            algorithms.Add(HmacSha51296EtmName);
            if (CipherTransform.IsRipemd160Supported())
            {
                algorithms.Add(HmacRipemd160Name);
                algorithms.Add(HmacRipemd16096Name);
            }
            if (CipherTransform.IsUmacSupported())
            {
                algorithms.Add(Umac64Name);
                algorithms.Add(Umac64EtmName);
                algorithms.Add(Umac128Name);
                algorithms.Add(Umac128EtmName);
            }
            return StringHelper.ToStringArray(algorithms);
        }

        /// <summary>
        /// Builds the GSSAPI mechanism OID list from a bit mask: bit 1 adds the Kerberos OID and
        /// bit 2 the NTLM OID, in that order. Other bits are ignored.
        /// </summary>
        public static string[] GssapiMechanisms(int AuthList)
        {
            AlgorithmList mechanisms = new AlgorithmList();
            // Zero is turned into 0xff, which sets both bits, so the result is Kerberos then NTLM.
            // A non-zero mask with neither bit set, such as 4, yields an empty array rather than
            // an exception.
            if (AuthList == 0)
            {
                AuthList = 0xff;
            }
            if ((AuthList & 1) != 0)
            {
                mechanisms.Add(KerberosOid);
            }
            if ((2 & AuthList) != 0)
            {
                mechanisms.Add(NtlmOid);
            }
            return StringHelper.ToStringArray(mechanisms);
        }

        /// <summary>
        /// Reads one mechanism OID from the element bytes through AsnWriter.GetMechanismOid and
        /// maps it to a display name. No AuthList mask is involved here.
        /// </summary>
        public static string ParseGssapiMechanism(byte[] elementValue)
        {
            AsnWriter reader = new AsnWriter(elementValue);
            string oid = reader.GetMechanismOid();
            // These comparisons use string.Equals, which is case-sensitive and ordinal, unlike the
            // EqualsIgnoreCase checks used for algorithm names.
            if (KerberosOid.Equals(oid))
            {
                return "Kerberos";
            }
            if (NtlmOid.Equals(oid))
            {
                return "NTLM";
            }
            // Any other OID is reported with code ErrorNoAgreement, and the OID text is included
            // in the message.
            throw new SshException(ErrorNoAgreement, "Unknown GSSAPI Mechanism: " + oid);
        }

        /// <summary>
        /// Walks the peer's mechanism list in the peer's order and returns the first mechanism the
        /// mask permits. The peer's ordering, not the local bit order, therefore decides between
        /// Kerberos and NTLM.
        /// </summary>
        public static string NegotiateGssapiMechanism(Packet ids, int AuthList)
        {
            // Reads a 32-bit count, then that many blobs. A count of zero or below skips the loop
            // and ends in the exception.
            int count = ids.ReadInt32();
            // Same zero-means-both rule as GssapiMechanisms.
            if (AuthList == 0)
            {
                AuthList = 0xff;
            }
            for (int i = 0; i < count; i++)
            {
                // Each iteration consumes one blob from the packet. Returning early leaves the
                // remaining blobs unread.
                AsnWriter reader = new AsnWriter(ids.ReadBlob());
                string oid = reader.GetMechanismOid();
                // Example: the peer sends [NTLM, Kerberos] with AuthList 3, so the first blob
                // passes the NTLM test and "NTLM" is returned. With AuthList 1 the NTLM blob is
                // skipped and the second blob returns "Kerberos".
                if ((AuthList & 1) != 0 && oid.Equals(KerberosOid))
                {
                    return "Kerberos";
                }
                if ((2 & AuthList) != 0 && oid.Equals(NtlmOid))
                {
                    return "NTLM";
                }
            }
            // Reached when no blob's OID is both known and allowed by the mask.
            throw new SshException(ErrorNoAgreement, "Could not agree on GSSAPI Mechanism.");
        }

        /// <summary>
        /// Neither part is checked; an empty hash gives a name that ends in a hyphen.
        /// </summary>
        private static string BuildDhKexName(string group, string hash)
        {
            return "diffie-hellman-" + group + "-" + hash;
        }

        /// <summary>
        /// Joins "gss-", the group, the hash and a constant suffix with hyphens. The suffix is the
        /// same literal on every call.
        /// </summary>
        private static string BuildGssKexName(string group, string hash, string oid)
        {
            string encodedMechanism = "toWM5Slw5Ew8Mqkay+al2g==";
            return "gss-" + group + "-" + hash + "-" + encodedMechanism;
        }

        /// <summary>
        /// Splits the comma-separated string with StringHelper.Split and passes the pieces to
        /// FilterCompressions. Each Parse* method below follows this pattern with its own Filter*
        /// method.
        /// </summary>
        public static string[] ParseCompressions(string list)
        {
            return FilterCompressions(StringHelper.Split(list, ",", true));
        }

        public static string[] ParseCiphers(string list)
        {
            return FilterCiphers(StringHelper.Split(list, ",", true));
        }

        public static string[] ParseKexAlgorithms(string list)
        {
            return FilterKexAlgorithms(StringHelper.Split(list, ",", true));
        }

        public static string[] ParseMacs(string list)
        {
            return FilterMacs(StringHelper.Split(list, ",", true));
        }

        /// <summary>
        /// Public key names are checked against SupportedHostKeys, not SupportedSignatures.
        /// </summary>
        public static string[] ParsePublicKeys(string list)
        {
            return FilterPublicKeys(StringHelper.Split(list, ",", true));
        }

        /// <summary>
        /// Each Filter* method only supplies a kind label for the error message and a freshly built
        /// Supported* list to FilterAlgorithms.
        /// </summary>
        public static string[] FilterCompressions(string[] list)
        {
            return FilterAlgorithms(list, "compression", SupportedCompressions());
        }

        public static string[] FilterCiphers(string[] list)
        {
            return FilterAlgorithms(list, "cipher", SupportedCiphers());
        }

        /// <summary>
        /// Uses SupportedKexAlgorithms, so the result depends on FIPS and restricted mode at the
        /// time of the call.
        /// </summary>
        public static string[] FilterKexAlgorithms(string[] list)
        {
            return FilterAlgorithms(list, "key exchange", SupportedKexAlgorithms());
        }

        public static string[] FilterMacs(string[] list)
        {
            return FilterAlgorithms(list, "message authentication code", SupportedMacs());
        }

        public static string[] FilterPublicKeys(string[] list)
        {
            return FilterAlgorithms(list, "public key", SupportedHostKeys());
        }

        /// <summary>
        /// Checks against SupportedSignatures, which lacks Ed448 and the RSA certificate name.
        /// Those names are dropped here even though FilterPublicKeys accepts them.
        /// </summary>
        public static string[] FilterSignatures(string[] list)
        {
            return FilterAlgorithms(list, "public key authentication signature", SupportedSignatures());
        }

        /// <summary>
        /// Both IsSha1Allowed checks gate the same condition, so plain ssh-rsa, x509v3-sign-rsa and the DSS
        /// names are either all present or all absent. Unlike SupportedHostKeys, this list has no
        /// Ed448 and no RSA certificate name.
        /// </summary>
        public static string[] SupportedSignatures()
        {
            // The RSA SHA-2 names and the three ECDSA curves are always present, and ssh-ed25519
            // is added last when IsEdDsaSupported holds.
            AlgorithmList algorithms = new AlgorithmList();
            algorithms.Add(RsaSha256SigName);
            algorithms.Add(RsaSha512SigName);
            if (CipherTransform.IsSha1Allowed())
            {
                algorithms.Add(SshRsaKeyName);
                algorithms.Add(X509RsaSigName);
            }
            if (CipherTransform.IsSha1Allowed())
            {
                algorithms.Add(SshDssKeyName);
                algorithms.Add(X509DssSigName);
            }
            algorithms.Add(EcdsaNistp256KeyName);
            algorithms.Add(EcdsaNistp384KeyName);
            algorithms.Add(EcdsaNistp521KeyName);
            if (CipherTransform.IsEdDsaSupported())
            {
                algorithms.Add(Ed25519KeyName);
            }
            return StringHelper.ToStringArray(algorithms);
        }

        /// <summary>
        /// Keeps each requested name that matches a supported one, ignoring case, in the requested
        /// order, using the supported list's spelling. Example with the cipher list: ["foo",
        /// "AES128-CTR", "aes256-ctr"] gives ["aes128-ctr", "aes256-ctr"], and "foo" is dropped
        /// without error. The supported list's own order shows up only in the error text.
        /// </summary>
        public static string[] FilterAlgorithms(string[] list, string kind, string[] supported)
        {
            AlgorithmList result = new AlgorithmList();
            // A null or empty request skips the loop and takes the "none" fallback below.
            if (list != null && list.Length != 0)
            {
                foreach (string requested in list)
                {
                    // Linear scan. The break stops at the first match, so each requested entry
                    // adds at most one name; a name requested twice is passed to Add twice.
                    for (int j = 0; j < supported.Length; j++)
                    {
                        if (StringHelper.EqualsIgnoreCase(requested, supported[j]))
                        {
                            // Adding supported[j] rather than the requested string puts the name
                            // in the supported list's spelling and case.
                            result.Add(supported[j]);
                            break;
                        }
                    }
                }
            }
            else if (StringHelper.EqualsIgnoreCase("none", supported[0]))
            {
                // Of the Supported* methods, only SupportedCompressions begins with "none". An
                // empty compression request therefore yields ["none"], and every other kind falls
                // through to the exception.
                result.Add("none");
            }
            // An empty result throws instead of returning an empty array, so a normal return
            // always holds at least one name.
            if (result.Count == 0)
            {
                string message = "There were no known " + kind + " algorithms in algorithm list \"" + StringHelper.Join(list, ",") + "\". Please use one of the following algorithms: \"" + StringHelper.Join(supported, ",") + "\".";
                throw new SshException(ErrorNoAgreement, message);
            }
            return StringHelper.ToStringArray(result);
        }

        /// <summary>
        /// Keeps a requested group size within 1024 to 8192 bits, or within 1024 to 4096 when
        /// LicenseChecker._Kqf is set; anything outside becomes 2048. Values in range pass through
        /// unchanged even if they are not in DhGroupSizes. For example 3000 stays 3000, 512 becomes
        /// 2048, and with _Kqf set 6144 becomes 2048.
        /// </summary>
        public static int ClampDhBits(int bits)
        {
            if (bits < 0x400 || bits > 0x2000 || (LicenseChecker._Kqf && bits > 0x1000))
            {
                bits = 0x800;
            }
            return bits;
        }

        /// <summary>
        /// Same range test as ClampDhBits, but an out-of-range value becomes the highest permitted
        /// size: 4096 when _Kqf is set, otherwise 8192. For example, with _Kqf clear both 512 and
        /// 16384 become 8192; with _Kqf set, 8192 becomes 4096.
        /// </summary>
        public static int ClampDhMaximumBits(int bits)
        {
            if (bits < 0x400 || bits > 0x2000 || (LicenseChecker._Kqf && bits > 0x1000))
            {
                bits = LicenseChecker._Kqf ? 0x1000 : 0x2000;
            }
            return bits;
        }
    }
}
