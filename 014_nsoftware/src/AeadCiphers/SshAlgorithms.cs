/*
 * Holds SSH message numbers, algorithm names and fixed Diffie-Hellman moduli, and builds the
 * algorithm lists this side will offer or accept. Each Get*Algorithms method builds a new list on
 * every call, and several of them consult AlgorithmSizes checks (FIPS, restricted, SHA-1,
 * per-algorithm support), so a result reflects what those checks return at that moment. Each
 * Parse* method splits a comma-separated string and hands the pieces to a Filter* method. The
 * Filter* methods intersect the pieces with the matching Get* list through FilterAlgorithms, which
 * throws EngineException with Code1005 when nothing matches. Other helpers classify key exchange
 * names case-insensitively, choose a GSSAPI mechanism OID from a bit-flag set, and bound a
 * Diffie-Hellman key size.
 */
using System;

using ScpIO;

namespace AeadCiphers
{
    /// <summary>
    /// Static-only holder: every member is const or static. Static field initializers run in
    /// textual order, so the ordering of the static name fields and arrays further down is
    /// significant.
    /// </summary>
    internal class SshAlgorithms
    {
        public const int AuthStateNone = 0;
        public const int AuthStatePending = 1;
        public const int AuthStateComplete = 2;
        /// <summary>
        /// Numeric codes. Of these, only Code1005 is used inside this class: it is the code every
        /// EngineException thrown here carries, from mechanism parsing, mechanism negotiation and
        /// algorithm filtering alike.
        /// </summary>
        public const int Code1000 = 1000;
        public const int Code1001 = 1001;
        public const int Code1002 = 1002;
        public const int Code1003 = 1003;
        public const int Code1004 = 1004;
        public const int Code1005 = 1005;
        public const int Code1006 = 1006;
        public const int Code1010 = 1010;
        public const int Code1011 = 1011;
        public const int Code1012 = 1012;
        public const int Code1013 = 1013;
        public const int Code1014 = 1014;
        public const int Code1015 = 1015;
        public const int Code1016 = 1016;
        public const int Code1020 = 1020;
        public const int Code1021 = 1021;
        public const int Code1022 = 1022;
        public const int Code1023 = 1023;
        public const int Code1024 = 1024;
        public const int Code1025 = 1025;
        public const int Code1026 = 1026;
        public const int Code1027 = 1027;
        public const int Code1034 = 1034;
        public const int Code1039 = 1039;
        public const int Code1098 = 1098;
        public const int Code1130 = 1130;
        public const int Code1131 = 1131;
        public const int Code1132 = 1132;
        public const int Code1133 = 1133;
        public const int Code1141 = 1141;
        public const int Code1200 = 1200;

        // Transport layer message numbers.
        public const Byte MessageKind1 = 1; // Disconnect
        public const Byte MessageKind2 = 2; // Ignore
        public const Byte MessageKind3 = 3; // Unimplemented
        public const Byte MessageKind4 = 4; // Debug
        public const Byte MessageKind5 = 5; // ServiceRequest
        public const Byte MessageKind6 = 6; // ServiceAccept
        public const Byte MessageKind7 = 7; // ExtInfo

        // Disconnect reason codes.
        public const int Step1 = 1; // HostNotAllowedToConnect
        public const int Step2 = 2; // ProtocolError
        public const int Step3 = 3; // KeyExchangeFailed
        public const int Step4 = 4; // Reserved
        public const int Step5 = 5; // MACError
        public const int Step6 = 6; // CompressionError
        public const int Step7 = 7; // ServiceNotAvailable
        public const int Step8 = 8; // ProtocolVersionNotSupported
        public const int Step9 = 9; // HostKeyNotVerifiable
        public const int Step10 = 10; // ConnectionLost
        public const int Step11 = 11; // ByApplication
        public const int Step12 = 12; // TooManyConnections
        public const int Step13 = 13; // AuthCancelledByUser
        public const int Step14 = 14; // NoMoreAuthMethodsAvailable
        public const int Step15 = 15; // InvalidUserName

        // Key exchange message numbers.
        public const Byte Code20 = 20; // KeyExchangeInit
        public const Byte Code21 = 21; // NewKeys

        /// <summary>
        /// Several constants from here on repeat the same byte values under different names (30
        /// appears as Code30 through Code30E, 31 as Code31 through Code31E, and so on). Because
        /// they compare equal, a switch over message numbers cannot use two of them as separate
        /// case labels.
        /// </summary>
        public const Byte Code30 = 30;
        public const Byte Code31 = 31;

        public const Byte Code30B = 30;

        public const Byte Code31B = 31;

        public const Byte Code30C = 30;

        public const Byte Code31C = 31;

        public const Byte Code30D = 30;

        public const Byte Code31D = 31;

        public const Byte Code32 = 32;

        public const Byte Code33 = 33;

        public const Byte Code34 = 34;

        public const Byte Code40 = 40;

        public const Byte Code41 = 41;

        public const Byte Code30E = 30;

        public const Byte Code34B = 34;
        public const Byte Code31E = 31;
        public const Byte Code32B = 32;
        public const Byte Code33B = 33;

        // User authentication message numbers.
        public const Byte Code50 = 50;
        public const Byte Code51 = 51;
        public const Byte Code52 = 52;
        public const Byte Code53 = 53;

        public const Byte Code60 = 60;

        public const Byte Code60B = 60;
        public const Byte Code60C = 60;

        public const Byte Code61 = 61;

        public const Byte Code60D = 60;
        public const Byte Code61B = 61;

        public const Byte Code63 = 63;

        public const Byte Code64 = 64;

        public const Byte Code65 = 65;

        public const Byte Code66 = 66;

        // Connection protocol message numbers.
        public const Byte Code80 = 80; // GlobalRequest

        public const Byte Code81 = 81; // RequestSuccess

        public const Byte Code82 = 82; // RequestFailure

        public const Byte Code90 = 90; // ChannelOpen

        public const Byte Code91 = 91; // ChannelOpenConfirmation

        public const Byte Code92 = 92; // ChannelOpenFailure

        public const Byte Code93 = 93; // ChannelWindowAdjust

        public const Byte Code94 = 94; // ChannelData

        public const Byte Code95 = 95; // ChannelExtendedData

        public const Byte Code96 = 96; // ChannelEof

        public const Byte Code97 = 97; // ChannelClose

        public const Byte Code98 = 98; // ChannelRequest

        public const Byte Code99 = 99; // ChannelSuccess

        public const Byte Code100 = 100; // ChannelFailure

        /// <summary>
        /// Rank1 and Rank1Alt share the value 1, so they cannot be told apart at run time.
        /// </summary>
        public const int Rank1 = 1;
        public const int Rank1Alt = 1;
        public const int Rank2 = 2;
        public const int Rank3 = 3;
        public const int Rank4 = 4;

        /// <summary>
        /// Each fixed group is given as a name, a modulus size in bits and the modulus as a
        /// hexadecimal string. The name is what BuildDiffieHellmanName places between
        /// "diffie-hellman-" and the hash name.
        /// </summary>
        public const String GroupOneName = "group1";
        public const int PrimeBits1024 = 1024;
        public const String Prime1024Hex = "FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74020BBEA63B139B22514A08798E3404DDEF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7EDEE386BFB5A899FA5AE9F24117C4B1FE649286651ECE65381FFFFFFFFFFFFFFFF";
        public const String GroupFourteenName = "group14";
        public const int PrimeBits2048 = 2048;
        public const String Prime2048Hex = "FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74020BBEA63B139B22514A08798E3404DDEF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7EDEE386BFB5A899FA5AE9F24117C4B1FE649286651ECE45B3DC2007CB8A163BF0598DA48361C55D39A69163FA8FD24CF5F83655D23DCA3AD961C62F356208552BB9ED529077096966D670C354E4ABC9804F1746C08CA18217C32905E462E36CE3BE39E772C180E86039B2783A2EC07A28FB5C55DF06F4C52C9DE2BCBF6955817183995497CEA956AE515D2261898FA051015728E5A8AACAA68FFFFFFFFFFFFFFFF";
        public const String GroupSixteenName = "group16";
        public const int PrimeBits4096 = 4096;
        public const String Prime4096Hex = "FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74020BBEA63B139B22514A08798E3404DDEF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7EDEE386BFB5A899FA5AE9F24117C4B1FE649286651ECE45B3DC2007CB8A163BF0598DA48361C55D39A69163FA8FD24CF5F83655D23DCA3AD961C62F356208552BB9ED529077096966D670C354E4ABC9804F1746C08CA18217C32905E462E36CE3BE39E772C180E86039B2783A2EC07A28FB5C55DF06F4C52C9DE2BCBF6955817183995497CEA956AE515D2261898FA051015728E5A8AAAC42DAD33170D04507A33A85521ABDF1CBA64ECFB850458DBEF0A8AEA71575D060C7DB3970F85A6E1E4C7ABF5AE8CDB0933D71E8C94E04A25619DCEE3D2261AD2EE6BF12FFA06D98A0864D87602733EC86A64521F2B18177B200CBBE117577A615D6C770988C0BAD946E208E24FA074E5AB3143DB5BFCE0FD108E4B82D120A92108011A723C12A787E6D788719A10BDBA5B2699C327186AF4E23C1A946834B6150BDA2583E9CA2AD44CE8DBBBC2DB04DE8EF92E8EFC141FBECAA6287C59474E6BC05D99B2964FA090C3A2233BA186515BE7ED1F612970CEE2D7AFB81BDD762170481CD0069127D5B05AA993B4EA988D8FDDC186FFB7DC90A6C08F4DF435C934063199FFFFFFFFFFFFFFFF";
        public const String GroupEighteenName = "group18";
        public const int PrimeBits8192 = 8192;
        public const String Prime8192Hex = "FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74020BBEA63B139B22514A08798E3404DDEF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7EDEE386BFB5A899FA5AE9F24117C4B1FE649286651ECE45B3DC2007CB8A163BF0598DA48361C55D39A69163FA8FD24CF5F83655D23DCA3AD961C62F356208552BB9ED529077096966D670C354E4ABC9804F1746C08CA18217C32905E462E36CE3BE39E772C180E86039B2783A2EC07A28FB5C55DF06F4C52C9DE2BCBF6955817183995497CEA956AE515D2261898FA051015728E5A8AAAC42DAD33170D04507A33A85521ABDF1CBA64ECFB850458DBEF0A8AEA71575D060C7DB3970F85A6E1E4C7ABF5AE8CDB0933D71E8C94E04A25619DCEE3D2261AD2EE6BF12FFA06D98A0864D87602733EC86A64521F2B18177B200CBBE117577A615D6C770988C0BAD946E208E24FA074E5AB3143DB5BFCE0FD108E4B82D120A92108011A723C12A787E6D788719A10BDBA5B2699C327186AF4E23C1A946834B6150BDA2583E9CA2AD44CE8DBBBC2DB04DE8EF92E8EFC141FBECAA6287C59474E6BC05D99B2964FA090C3A2233BA186515BE7ED1F612970CEE2D7AFB81BDD762170481CD0069127D5B05AA993B4EA988D8FDDC186FFB7DC90A6C08F4DF435C93402849236C3FAB4D27C7026C1D4DCB2602646DEC9751E763DBA37BDF8FF9406AD9E530EE5DB382F413001AEB06A53ED9027D831179727B0865A8918DA3EDBEBCF9B14ED44CE6CBACED4BB1BDB7F1447E6CC254B332051512BD7AF426FB8F401378CD2BF5983CA01C64B92ECF032EA15D1721D03F482D7CE6E74FEF6D55E702F46980C82B5A84031900B1C9E59E7C97FBEC7E8F323A97A7E36CC88BE0F1D45B7FF585AC54BD407B22B4154AACC8F6D7EBF48E1D814CC5ED20F8037E0A79715EEF29BE32806A1D58BB7C5DA76F550AA3D8A1FBFF0EB19CCB1A313D55CDA56C9EC2EF29632387FE8D76E3C0468043E8F663F4860EE12BF2D5B0B7474D6E694F91E6DBE115974A3926F12FEE5E438777CB6A932DF8CD8BEC4D073B931BA3BC832B68D9DD300741FA7BF8AFC47ED2576F6936BA424663AAB639C5AE4F5683423B4742BF1C978238F16CBE39D652DE3FDB8BEFC848AD922222E04A4037C0713EB57A81A23F0C73473FC646CEA306B4BCBC8862F8385DDFA9D4B7FA2C087E879683303ED5BDD3A062B3CF5B3A278A66D2A13F83F44F82DDF310EE074AB6A364597E899A0255DC164F31CC50846851DF9AB48195DED7EA1B1D510BD7EE74D73FAF36BC31ECFA268359046F4EB879F924009438B481C6CD7889A002ED5EE382BC9190DA6FC026E479558E4475677E9AA9E3050E2765694DFC81F56E880B96E7160C980DD98EDD3DFFFFFFFFFFFFFFFFF";

        /// <summary>
        /// GroupExchangeName feeds the two diffie-hellman-group-exchange names. GexShortName feeds
        /// only the GSS form built by BuildGssName, giving "gss-gex-sha1-" plus its suffix.
        /// </summary>
        public const String GroupExchangeName = "group-exchange";
        public const String GexShortName = "gex";

        /// <summary>
        /// These two short names are used only as the group part of GSS key exchange names built by
        /// BuildGssName.
        /// </summary>
        public const String Nistp256Name = "nistp256";
        public const String Curve25519Name = "curve25519";

        // Hash names used in key exchange names
        public const String Sha1Name = "sha1";
        public const String Sha256Name = "sha256";
        public const String Sha512Name = "sha512";
        public const String Md5Name = "md5";

        // GSSAPI mechanism OIDs
        public const String KerberosOid = "1.2.840.113554.1.2.2";
        /// <summary>
        /// GetGssApiMechanisms and NegotiateGssApiMechanism select KerberosOid with flag bit 1 and
        /// NtlmOid with flag bit 2. Their OID comparisons use String.Equals, so they are exact,
        /// case-sensitive matches, unlike the algorithm name checks in this class.
        /// </summary>
        public const String NtlmOid = "1.3.6.1.4.1.311.2.2.10";

        // Kex algorithm names
        public const String EcdhNistp256Kex = "ecdh-sha2-nistp256";
        public const String EcdhNistp384Kex = "ecdh-sha2-nistp384";
        public const String EcdhNistp521Kex = "ecdh-sha2-nistp521";
        public const String Curve25519Kex = "curve25519-sha256";
        public const String Curve25519LibsshKex = "curve25519-sha256@libssh.org";
        /// <summary>
        /// IsMlKemAlgorithm matches this name. GetKeyExchangeAlgorithms adds it only in its default
        /// branch, so neither FIPS mode nor restricted mode offers it.
        /// </summary>
        public const String MlKem768X25519Kex = "mlkem768x25519-sha256";

        public const int Length32 = 32;

        // Cipher algorithm names
        public const String NoneName = "none";
        public const String Aes256CbcName = "aes256-cbc";
        public const String Aes192CbcName = "aes192-cbc";
        public const String Aes128CbcName = "aes128-cbc";
        public const String TripleDesCbcName = "3des-cbc";
        public const String Aes256CtrName = "aes256-ctr";
        public const String Aes192CtrName = "aes192-ctr";
        public const String Aes128CtrName = "aes128-ctr";
        public const String TripleDesCtrName = "3des-ctr";
        public const String Cast128CbcName = "cast128-cbc";
        public const String BlowfishCbcName = "blowfish-cbc";
        public const String ArcfourName = "arcfour";
        public const String Arcfour128Name = "arcfour128";
        public const String Arcfour256Name = "arcfour256";
        public const String Aes128GcmName = "aes128-gcm@openssh.com";
        public const String Aes256GcmName = "aes256-gcm@openssh.com";
        public const String ChaCha20Poly1305Name = "chacha20-poly1305@openssh.com";

        // AEAD Cipher Names
        public const String AeadAes128GcmName = "AEAD_AES_128_GCM";
        public const String AeadAes256GcmName = "AEAD_AES_256_GCM";

        // Compression algorithm names
        public const String ZlibName = "zlib";
        public const String ZlibOpenSshName = "zlib@openssh.com";

        // Mac algorithm names
        public const String HmacSha1Name = "hmac-sha1";
        public const String HmacSha1_96Name = "hmac-sha1-96";
        public const String HmacMd5Name = "hmac-md5";
        public const String HmacMd5_96Name = "hmac-md5-96";
        public const String HmacSha256Name = "hmac-sha2-256";
        public const String HmacSha256_96Name = "hmac-sha2-256-96";
        public const String HmacSha512Name = "hmac-sha2-512";
        public const String HmacSha512_96Name = "hmac-sha2-512-96";
        public const String HmacRipemd160Name = "hmac-ripemd160";
        public const String HmacRipemd160_96Name = "hmac-ripemd160-96";
        public const String Umac64Name = "umac-64@openssh.com";
        public const String Umac64EtmName = "umac-64-etm@openssh.com";
        public const String Umac128Name = "umac-128@openssh.com";
        public const String Umac128EtmName = "umac-128-etm@openssh.com";
        public const String HmacSha256EtmName = "hmac-sha2-256-etm@openssh.com";
        public const String HmacSha512EtmName = "hmac-sha2-512-etm@openssh.com";
        public const String HmacSha256_96EtmName = "hmac-sha2-256-96-etm@openssh.com";
        public const String HmacSha512_96EtmName = "hmac-sha2-512-96-etm@openssh.com";

        // Public key algorithm names
        public const String SshRsaName = "ssh-rsa";
        public const String SshDssName = "ssh-dss";
        /// <summary>
        /// SshRsaCertName is offered by GetHostKeyAlgorithms only when SHA-1 is allowed. It is
        /// absent from HostKeyAlgorithmsAll and from GetSignatureAlgorithms.
        /// </summary>
        public const String SshRsaCertName = "ssh-rsa-cert-v01@openssh.com";
        public const String RsaSha256Name = "rsa-sha2-256";
        public const String RsaSha512Name = "rsa-sha2-512";
        public const String RsaSha256CertName = "rsa-sha2-256-cert-v01@openssh.com";
        public const String RsaSha512CertName = "rsa-sha2-512-cert-v01@openssh.com";
        public const String SshEd25519Name = "ssh-ed25519";
        public const String SshEd448Name = "ssh-ed448";

        public const String X509SignRsaName = "x509v3-sign-rsa";
        public const String X509SignDssName = "x509v3-sign-dss";

        public const String EcdsaSha2Nistp256Name = "ecdsa-sha2-nistp256";
        public const String EcdsaSha2Nistp384Name = "ecdsa-sha2-nistp384";
        public const String EcdsaSha2Nistp521Name = "ecdsa-sha2-nistp521";

        public const String KeepAliveName = "keepalive@openssh.com";

        public const int Constant50 = 50;

        /// <summary>
        /// 262144 is 256 × 1024 bytes.
        /// </summary>
        public const int WindowSizeBytes = 262144;
        /// <summary>
        /// 10485760 is 10 × 1024 × 1024 bytes.
        /// </summary>
        public const int RekeyByteLimit = 10485760;

        // Modulus sizes of the fixed groups
        public const int Bits1024Alt = 1024;        // group1
        public const int Bits8192Alt = 8192;       // group18
        public const int Bits4096 = 4096;       // group16
        public const int Bits2048 = 2048;       // group14

        /// <summary>
        /// Further hexadecimal moduli with no size named beside them. In DhPrimeHexList they take
        /// positions 1, 3, 4, 5 and 6, between Prime1024Hex at 0 and Prime2048Hex at 2.
        /// </summary>
        public const String DhPrimeHexA = "DF09936D6567325CD4EDE975CB3B9BFFB26C5EC31A71ABA0931BE89AEEB81A531708540B7EA03875E5DF4935ED021F3955D5C941BB682DBDA5425F4EF84DD1F42C6DCC5E313D64DE5B658682A51785102358771DDB6C2B86079C3D0A4EB0DA149E7B2CAC0AC254FFBCD82DF11D74A4E0BBE3FA0AD0675B8A3C6E794E943B7F3799BA8C0F80D602F85D3032D206A96EB16DAFD2C036F8D4F3DA1CCDB2178F08BD851D7BB1C2E964F48F91B2546916E76A80D8E16F700E1FC194308DD6AF5B1533";
        public const String DhPrimeHexB = "D3230D237572ECE9F92358715EBAC3A4D89F2D6B4DC39F056450263BEF1665FBD7B93916ABC867B7064802159D273C7EB01C5F9281A3D6DCCB7CF997D385998EC0E1FA3319AFE771A90ADBACEB414A020630D7C7F161FAFEC6C9FC06D3205C712AAE8848A1B2C21DFF301C7FFC0B75D13F060A313C32AFEEAF1493F641760EBEF38829B3371699D2A3264D0ECEB4E5C19581ED8C57699F559B9828BBFE147952E289F0E171C9C60335DD2F492CB409A4DB97BDF86E2DBA605064DB040A3DF5678E24F66718CA115C95C892FF7AEDFAABC2E6414716298CEC1A604270FEADF191B7C8A59C238C395A65442C0B963BF83025BED3951A271B7440EC7687C31DE63355DA7FEAC15DC962C7BF7614EB59B077B9889AD8703DFE98AC99615B722A0ABE89956D1058E025C7733420CB51D7E1608EFF2C0A30C9A5EB77CCA02C6B00CE781B172001C6C458630890062E27CE307D513A7686A69D1D548DE8334B13136D9E842A5E17FD67522C93823E03F08AEE8024AF5D88B2EE01D4D9980084F01CBFBB";

        public const String DhPrimeHexC = "DA110847314B537539F2A20681212A0B2ED264BF1F2595B817CC516D5AA4211585948B248F77277B11AB206738C71B5FB2FCC4041927B40B985282795A89EF66BDB111E1D07D790AC487DA5841B66FC407ED5DD8612703136422C442139C12040CE776FEB6C8B59B95408F31FB50073AD54B03F97113E61BE577E76D13AA971BA82CEE621C31C4770A7E076245A16689A9FE3E9190FB617FB330AA70AAC623B447D1858C24993D486C2B9A3C63FFCB3F230E7185F163C1EED434C24EE11EAC5B2369FEAF790523BD8BF7E8F9C87467ED6C89E5596974DCA6960E537259EA3AA587BF5198B26CE37638BC57012851903BB4CC0E2A28EC741EECB6220556EC5C118AE0142E5374AE2A3D1CEF165C09C0988A37877BCA6BBCAE28D52DA6701BF077307195C3618D4CAC58DDF64B6A8C2BF8E2FDCC0840973A8ED1F8413689BE05EA54AB6CD30464F94DD926D8CEC6B56704F534C6D8329A27ECAD9836721BC0C283E63CDA54FCEA851C0203E747BB02B75C92036928EFC201FFCBB747A2E093CCED157C3C3F74258D5607B6B8AA330DECCF42A73A6F81D300BAFCA921BAFF635DFC90824938F7454B258C1967FF90C1D828E028F9FA86AA7B287A87EC750EDCECEEEC223EAEA78511CB3C0130043950478737FDF6D56EA2B705D5E4C57701E955A9C862DBCAF36D0624D2F2C20616AA3E0478A4A722BBA577BC02578EE58DD7278B";
        public const String DhPrimeHexD = "E95A4131F86234D27EE1E51791599559EEDB618912E4FE36B81B80CDA4D497959DBFAEE929317A66BE64A328BAB6183EA5A5CBB3581490B4B613B225ADD00EFD38540356E0F4716229CDDB260283AF044FDAF1EF9248BB0CE9031C117CF15D3259B3E7B0301CA1AAC91AFA7A57CCDEED2DA4EFC2DBC7A9FC53BB4D3CB2D57D209D5DDEF25DE14F8226404296BD504EC14F6340F0AA2A1A943B9552C4B91D3EB48C08A13671C36EE5042857625DD2CB58965C0975EB775057FF82BC2B8B69D0BF26E2F80115B3E1A984D1D73D9D02AD69C3A1AF90EC915DE6FC9F574BD755B2EF6BBE62F3717E128DC797A06FE35C1C28CED57A0F64F61A4439ACFE7A7B95A1A948417A5B8B69916A32989B00E2C3FB7C74139A4DA9E533C439E59FC7C4F90780D2BBCDF012C499C15A1E0B5C318F84FB17DF97AB3EC356FD0072CFA3884EFBED319009DE6DBF2A5C7C87A93DEB04CCD9147EF8C9BEC2FD713793E4F0BF8C4EFCEBFBF95D555E523AB5D742808C4E425979A1C216C8CB2B42C7715B8CA5907E84E6FBC35DA7BFBFC892870B659C882C6E3697E0DCC6C24771F26D51A890786DA516DBC2D161680B134F1715B32F734E667650398EC2241AF78877BB3D61D83D0158DDE894862EE6E1BEE278724EA7B34C74F0A5D6B7F79F1322E20AD5757E11D9AC31BFE27C56ABB23A275130533433DC41DDBA1081E3A018E0D0B55DF33ECAE104909DC74F1CA2256CFD423A859B0AC2112A0AE684396C0029AD07D0D30AC84FFD2C2E80B74DE29310FCAFE7D0CB8864729B6FD1F86052D7DD9A9CB085A186259A67C175B3F81C5DA19AFED1BF9C5C07F40A29ED47ED4F1C7DE878B8411E3239ED15AC0E4CCC1D7F8842E9FD9C989F301E2689F800C3D14A38810906A36EEA34207014E99C843C599D56FCFBC14278A2A009C13B6E4AC7460B54D2C7EF38D72AC450540097D2AF609D3FFF874D14582FA8FF21027DEC92844BD22A9A7EC14C66BCC8DB1E058B95AF87ACB60A5725767A76C9185744E483BCCD9278ED9FF15A04061D0F6E32D98B6853A39AA498673C7DD012982B1913B3C3CE2C7080E809C413";
        public const String DhPrimeHexE = "D2D64D8CC6FDFA9897C8AE805EA7CB972D7A10F5A268EB5B33B0CCE2C75E480365A49070185D8B316872BAF0F3AAF94498A8E0007A13D574C905441F19D4B0D55A83E2A70C09F7B3E353DEA76F5FEB4191E31F4A52D0BC643B9FD1959BDF8B99C13F245B5D9E8589D6C18A844814486F25A8E189B964A9E72675DDE4D759C901C09F7C24CB3E939B54D2009AE9331446C1EDE5FA9D0A33B36F6A6C9B55E956A94169FBE9C1A24EC9A3E497371F4131F2B1E4FB25A1BB27B23A6661155F37C6EC913E5CB207AD894C2319852C556CA040C6B72DE6E913BCF419E5914507119F771206FAB25B1D6BAD57AFEAF74D807CC576549CD979B0AAC13F5D2B637CCF4A54D2D903A4B29C16B9E8BEE8AD6200D24E4E3E97EB25B2DD13C31AE2A4F27D6EFBFA113F9334F92204FCFFCAA5EBDCCBA986C5B6E665FE71D6654ACA3C8051424133597FD65A18BB2AA24FFDD8B09A8758D984E09BE1F55B16A37B36B058295B1E9942A89D386D4B4DB58C516429248052D97DE42BFC32AB14F13D7F963E86867B8B7245062061C9F315EA94C38FCC0E118373BEFC41D1004CF0FA6D951E20BAC5D2C15F5796163469B88A75FE5F5D2C69C949DA47DAC75D22869F37FAB2490791FA5A5854360EAA13701CEE40EC371797272A12746ABA9CB303224B82F8CCE3F62C0D3EA0D62BF3B2C387E015B1A96A4C4A2A73ADA521B0536B81A536A5119EC559D524BA7F2B25A094A164A4EEBB8ADA886DCBA9647FC4D2D4A91BA0DB32805EDA75B61E09F44BC49862D70B8F28C8E630CD6F0DF245535D79DCD75ECBDE51B29AA6DD3F59736E5028E3AB1E75CFCDA1FF9E6F8D52027A4BC218FC9A9E660BF7EB14D300F4199C04B24725405AFA6535DF0837FEF33C0F8B57B9BDFFB1D956E7B40E822FF40603FB5417523B115FE5864094001CEF2526395C19532F153C4630B95E9835FAC985E1C9DF62188DBA12D5B8BEEB414FFD90AFEDF8F986DF33EF5BC7F7C16ACDC4D40A00822CE17A9724066EED89127195BB9D037CB7FB74AA7178A1A4CBECC5D9F67747AA74156C70E54BABA8641A55B93637385A0D1D56E5220867B5A11ED44CFC405AC238DC39690A966A2DE238FFA1E3B3C859D988DE14916C32AB2A2CB35C57F3609C34F1E8E4B5FAC2F446E0EB78CFD64DD7A3570677D373E8FEC6FF47D5471577D92F22B115D03F302C8CD1A43FCDCEBBA823EE942D7733FF7F78672BEAACCEA279744CC14D60E3912E81A14421989CF5B2C10FD1CDB6CA95E2CA8C574AA6C4F3856602A0D32A9978697752878C0DCB50EF5463EE61C83F776AB9D8098755AF00D2972D3E5E502C39A9CE52C8588472C1D3242CA658290F472D48CB0876752643C2F63CFEB66DF6E93C8BE2404DFA10AB3D8EEF214C371DC0EC29755C086574B1AA92A892B517F6E01056DD5EFEB2437E23100E4A4C3B0B";

        /// <summary>
        /// PathSeparator is computed once from PathSeparatorChar when the class initializes.
        /// Assigning PathSeparatorChar later leaves PathSeparator unchanged.
        /// </summary>
        public static char PathSeparatorChar = '/';
        public static String PathSeparator = PathSeparatorChar.ToString();
        /// <summary>
        /// Each name is assembled at class initialization. For example, GroupFourteenSha256Kex is
        /// "diffie-hellman-group14-sha256" and GexSha256Kex is
        /// "diffie-hellman-group-exchange-sha256". These are static fields, not constants, so the
        /// arrays that read them must stay below them or they would capture nulls.
        /// </summary>
        public static String GroupOneSha1Kex = BuildDiffieHellmanName(GroupOneName, Sha1Name);
        public static String GroupFourteenSha1Kex = BuildDiffieHellmanName(GroupFourteenName, Sha1Name);
        public static String GroupFourteenSha256Kex = BuildDiffieHellmanName(GroupFourteenName, Sha256Name);
        public static String GroupSixteenSha512Kex = BuildDiffieHellmanName(GroupSixteenName, Sha512Name);
        public static String GroupEighteenSha512Kex = BuildDiffieHellmanName(GroupEighteenName, Sha512Name);
        public static String GexSha1Kex = BuildDiffieHellmanName(GroupExchangeName, Sha1Name);
        public static String GexSha256Kex = BuildDiffieHellmanName(GroupExchangeName, Sha256Name);

        /// <summary>
        /// Plain literal GSS names with no suffix. They differ from the *WithOid names below, and
        /// IsGssAlgorithm and IsGssNistOrCurveAlgorithm recognise only the *WithOid forms, so these
        /// plain names return false from both.
        /// </summary>
        public static String GssGroup14Sha256Kex = "gss-group14-sha256";
        public static String GssGroup16Sha512Kex = "gss-group16-sha512";
        public static String GssNistp256Sha256Kex = "gss-nistp256-sha256";
        public static String GssCurve25519Sha256Kex = "gss-curve25519-sha256";
        public static String GssGroup14Sha1Kex = "gss-group14-sha1";
        public static String GssGexSha1Kex = "gss-gex-sha1";

        /// <summary>
        /// Each is "gss-", the group, "-", the hash, "-" and the fixed suffix inside BuildGssName.
        /// For example, GssGroup14Sha256WithOid starts "gss-group14-sha256-".
        /// </summary>
        public static String GssGroup14Sha256WithOid = BuildGssName(GroupFourteenName, Sha256Name, KerberosOid);
        public static String GssGroup16Sha512WithOid = BuildGssName(GroupSixteenName, Sha512Name, KerberosOid);
        public static String GssNistp256Sha256WithOid = BuildGssName(Nistp256Name, Sha256Name, KerberosOid);
        public static String GssCurve25519Sha256WithOid = BuildGssName(Curve25519Name, Sha256Name, KerberosOid);
        public static String GssGroup14Sha1WithOid = BuildGssName(GroupFourteenName, Sha1Name, KerberosOid);
        public static String GssGexSha1WithOid = BuildGssName(GexShortName, Sha1Name, KerberosOid);

        /// <summary>
        /// Nineteen entries: ten modern names, three SHA-1 names, then the six *WithOid GSS names.
        /// KeyExchangeAlgorithmsNoGss repeats the first thirteen in the same order. Both arrays
        /// read static name fields declared above, so they rely on textual initialization order.
        /// </summary>
        public static String[] KeyExchangeAlgorithmsAll = new String[] { Curve25519Kex, Curve25519LibsshKex, GexSha256Kex, GroupFourteenSha256Kex, GroupSixteenSha512Kex, GroupEighteenSha512Kex, EcdhNistp256Kex, EcdhNistp384Kex, EcdhNistp521Kex, MlKem768X25519Kex, GexSha1Kex, GroupFourteenSha1Kex, GroupOneSha1Kex, GssGroup14Sha256WithOid, GssGroup16Sha512WithOid, GssNistp256Sha256WithOid, GssCurve25519Sha256WithOid, GssGroup14Sha1WithOid, GssGexSha1WithOid };
        public static String[] KeyExchangeAlgorithmsNoGss = new String[] { Curve25519Kex, Curve25519LibsshKex, GexSha256Kex, GroupFourteenSha256Kex, GroupSixteenSha512Kex, GroupEighteenSha512Kex, EcdhNistp256Kex, EcdhNistp384Kex, EcdhNistp521Kex, MlKem768X25519Kex, GexSha1Kex, GroupFourteenSha1Kex, GroupOneSha1Kex };
        /// <summary>
        /// Thirteen cipher names. Arcfour names and the AEAD_AES_* names are not in this array,
        /// although GetCipherAlgorithms can return them.
        /// </summary>
        public static String[] CipherAlgorithmsAll = new String[] { Aes256CtrName, Aes192CtrName, Aes128CtrName, Aes256CbcName, Aes192CbcName, Aes128CbcName, TripleDesCtrName, TripleDesCbcName, BlowfishCbcName, Cast128CbcName, Aes256GcmName, Aes128GcmName, ChaCha20Poly1305Name };
        public static String[] CompressionAlgorithmsAll = new String[] { NoneName, ZlibName };
        public static String[] MacAlgorithmsAll = new String[] { HmacSha256Name, HmacSha512Name, HmacSha1Name, HmacMd5Name, HmacRipemd160Name, HmacSha1_96Name, HmacMd5_96Name, HmacSha256_96Name, HmacSha512_96Name, HmacRipemd160_96Name, HmacSha256EtmName, HmacSha512EtmName, HmacSha256_96EtmName, HmacSha512_96EtmName, Umac64Name, Umac64EtmName, Umac128Name, Umac128EtmName };
        public static String[] HostKeyAlgorithmsAll = new String[] { SshEd25519Name, EcdsaSha2Nistp256Name, EcdsaSha2Nistp384Name, EcdsaSha2Nistp521Name, RsaSha256Name, RsaSha512Name, SshRsaName, SshEd448Name, SshDssName, X509SignRsaName, X509SignDssName };
        public static String[] SignatureAlgorithmsAll = new String[] { SshRsaName, RsaSha256Name, RsaSha512Name, SshDssName, EcdsaSha2Nistp256Name, EcdsaSha2Nistp384Name, EcdsaSha2Nistp521Name, SshEd25519Name };
        /// <summary>
        /// Seven ascending sizes, three of them (1536, 3072, 6144) written as literals.
        /// DhPrimeHexList below also has seven entries, and at the same indexes Prime1024Hex sits
        /// beside PrimeBits1024 and Prime2048Hex beside Bits2048.
        /// </summary>
        public static int[] DhKeySizes = new int[] { PrimeBits1024, 1536, Bits2048, 3072, Bits4096, 6144, Bits8192Alt };
        public static String[] DhPrimeHexList = new String[] { Prime1024Hex, DhPrimeHexA, Prime2048Hex, DhPrimeHexB, DhPrimeHexC, DhPrimeHexD, DhPrimeHexE };

        /// <summary>
        /// Returns the key exchange names allowed under the current mode. The FIPS branch is
        /// checked first, so restricted mode has no effect while FIPS mode is on.
        /// FilterKeyExchangeAlgorithms uses this list as its supported set.
        /// </summary>
        public static String[] GetKeyExchangeAlgorithms()
        {
            // A new list is built per call, so callers may keep or change the returned array
            // without affecting later calls.
            ObjectList list = new ObjectList();

            // FIPS branch: twelve SHA-2 Diffie-Hellman, NIST ECDH and GSS names, with no
            // curve25519 or group18 names, then three SHA-1 names appended only if SHA-1 is
            // allowed.
            if (AlgorithmSizes.IsFipsMode())
            {
                // add compatible Diffie-Hellman algorithms.
                list.Add(GroupFourteenSha256Kex);
                list.Add(GexSha256Kex);
                list.Add(GroupSixteenSha512Kex);
                list.Add(EcdhNistp256Kex);
                list.Add(EcdhNistp384Kex);
                list.Add(EcdhNistp521Kex);
                list.Add(GssGroup14Sha256WithOid);
                list.Add(GssGroup16Sha512WithOid);
                list.Add(GssNistp256Sha256WithOid);
                list.Add(GssGroup14Sha256Kex);
                list.Add(GssGroup16Sha512Kex);
                list.Add(GssNistp256Sha256Kex);

                // add remaining Diffie-Hellman algorithms
                if (AlgorithmSizes.IsSha1Allowed())
                {
                    // Reached only in FIPS mode with SHA-1 allowed. For example, with SHA-1
                    // disallowed the FIPS list has twelve entries; with it allowed, fifteen.
                    list.Add(GroupFourteenSha1Kex);
                    list.Add(GroupOneSha1Kex);
                    list.Add(GexSha1Kex);
                }
            }
            else
            {
                // Restricted branch: nine names, with no curve25519, group18, GSS or ML-KEM
                // entries.
                if (AlgorithmSizes.IsRestrictedMode())
                {
                    list.Add(GroupFourteenSha1Kex);
                    list.Add(GroupFourteenSha256Kex);
                    list.Add(GroupOneSha1Kex);
                    list.Add(GexSha1Kex);
                    list.Add(GexSha256Kex);
                    list.Add(GroupSixteenSha512Kex);
                    list.Add(EcdhNistp256Kex);
                    list.Add(EcdhNistp384Kex);
                    list.Add(EcdhNistp521Kex);
                }
                else
                {
                    // Default branch: twenty-five names, including both the OID-suffixed and the
                    // plain GSS names, with ML-KEM last.
                    list.Add(Curve25519Kex);
                    list.Add(Curve25519LibsshKex);
                    list.Add(GroupFourteenSha1Kex);
                    list.Add(GroupFourteenSha256Kex);
                    list.Add(GroupOneSha1Kex);
                    list.Add(GexSha1Kex);
                    list.Add(GexSha256Kex);
                    list.Add(GroupSixteenSha512Kex);
                    list.Add(GroupEighteenSha512Kex);
                    list.Add(EcdhNistp256Kex);
                    list.Add(EcdhNistp384Kex);
                    list.Add(EcdhNistp521Kex);
                    list.Add(GssGroup14Sha256WithOid);
                    list.Add(GssGroup16Sha512WithOid);
                    list.Add(GssNistp256Sha256WithOid);
                    list.Add(GssCurve25519Sha256WithOid);
                    list.Add(GssGroup14Sha1WithOid);
                    list.Add(GssGexSha1WithOid);
                    list.Add(GssGroup14Sha256Kex);
                    list.Add(GssGroup16Sha512Kex);
                    list.Add(GssNistp256Sha256Kex);
                    list.Add(GssCurve25519Sha256Kex);
                    list.Add(GssGroup14Sha1Kex);
                    list.Add(GssGexSha1Kex);
                    list.Add(MlKem768X25519Kex);
                }
            }

            return StringUtil2.ToStringArray(list);
        }

        /// <summary>
        /// Case-insensitive match against the two group-exchange names. For example,
        /// "DIFFIE-HELLMAN-GROUP-EXCHANGE-SHA1" returns true, while "gss-gex-sha1" returns false.
        /// </summary>
        public static bool IsGroupExchangeAlgorithm(String algorithm)
        {
            return StringUtil2.EqualsIgnoreCase(algorithm, GexSha1Kex) || StringUtil2.EqualsIgnoreCase(algorithm, GexSha256Kex);
        }

        /// <summary>
        /// Counts the three NIST ECDH names and both curve25519 names as ECDH. The ML-KEM hybrid
        /// and the GSS nistp256 and curve25519 names return false here.
        /// </summary>
        public static bool IsEcdhAlgorithm(String algorithm)
        {
            return StringUtil2.EqualsIgnoreCase(algorithm, EcdhNistp256Kex) ||
                StringUtil2.EqualsIgnoreCase(algorithm, EcdhNistp384Kex) ||
                StringUtil2.EqualsIgnoreCase(algorithm, EcdhNistp521Kex) ||
                StringUtil2.EqualsIgnoreCase(algorithm, Curve25519Kex) ||
                StringUtil2.EqualsIgnoreCase(algorithm, Curve25519LibsshKex);
        }

        /// <summary>
        /// Matches only the OID-suffixed GSS forms for nistp256 and curve25519. The plain
        /// "gss-nistp256-sha256" returns false.
        /// </summary>
        public static bool IsGssNistOrCurveAlgorithm(String algorithm)
        {
            return StringUtil2.EqualsIgnoreCase(algorithm, GssNistp256Sha256WithOid) || StringUtil2.EqualsIgnoreCase(algorithm, GssCurve25519Sha256WithOid);
        }

        /// <summary>
        /// True for the six OID-suffixed GSS names only, compared case-insensitively. The six plain
        /// Gss*Kex literals return false.
        /// </summary>
        public static bool IsGssAlgorithm(String algorithm)
        {
            return StringUtil2.EqualsIgnoreCase(algorithm, GssGroup14Sha256WithOid) ||
                StringUtil2.EqualsIgnoreCase(algorithm, GssGroup16Sha512WithOid) ||
                StringUtil2.EqualsIgnoreCase(algorithm, GssNistp256Sha256WithOid) ||
                StringUtil2.EqualsIgnoreCase(algorithm, GssCurve25519Sha256WithOid) ||
                StringUtil2.EqualsIgnoreCase(algorithm, GssGroup14Sha1WithOid) ||
                StringUtil2.EqualsIgnoreCase(algorithm, GssGexSha1WithOid);
        }

        /// <summary>
        /// A single case-insensitive comparison against the ML-KEM hybrid name.
        /// </summary>
        public static bool IsMlKemAlgorithm(String algorithm)
        {
            return StringUtil2.EqualsIgnoreCase(algorithm, MlKem768X25519Kex);
        }

        /// <summary>
        /// Builds the accepted cipher list. The ten AES entries are always present, and the other
        /// entries depend on AlgorithmSizes checks. FilterCipherAlgorithms uses this as its
        /// supported set.
        /// </summary>
        public static String[] GetCipherAlgorithms()
        {
            ObjectList list = new ObjectList();

            // always compatible: AES CTR, CBC and GCM ciphers
            list.Add(Aes256CtrName);
            list.Add(Aes256CbcName);
            list.Add(Aes192CtrName);
            list.Add(Aes192CbcName);
            list.Add(Aes128CtrName);
            list.Add(Aes128CbcName);
            list.Add(Aes128GcmName);
            list.Add(Aes256GcmName);
            // The AEAD_AES_* names join the SSH-style GCM names unconditionally.
            list.Add(AeadAes128GcmName);
            list.Add(AeadAes256GcmName);

            // Each optional family is added as a block in a fixed position, so the list order does
            // not depend on which checks pass. For example, with every check true the list has
            // eighteen entries; with none, ten.
            if (AlgorithmSizes.IsTripleDesSupported())
            {
                list.Add(TripleDesCtrName);
                list.Add(TripleDesCbcName);
            }

            if (AlgorithmSizes.IsCast128Supported())
                list.Add(Cast128CbcName);

            if (AlgorithmSizes.IsBlowfishSupported())
                list.Add(BlowfishCbcName);

            if (AlgorithmSizes.IsArcfourSupported())
            {
                list.Add(ArcfourName);
                list.Add(Arcfour128Name);
                list.Add(Arcfour256Name);
            }

            if (AlgorithmSizes.IsChaCha20Supported())
                list.Add(ChaCha20Poly1305Name);

            return StringUtil2.ToStringArray(list);
        }

        /// <summary>
        /// Builds the host key list. The two rsa-sha2 names and three ECDSA names are always
        /// present, five RSA/DSS/X.509 names depend on IsSha1Allowed, and two EdDSA names depend on
        /// IsEdDsaSupported. For example, with both checks true there are twelve entries; with both
        /// false, five.
        /// </summary>
        public static String[] GetHostKeyAlgorithms()
        {
            ObjectList list = new ObjectList();

            // always compatible: rsa-sha2-256 rsa-sha2-512
            list.Add(RsaSha256Name);
            list.Add(RsaSha512Name);

            if (AlgorithmSizes.IsSha1Allowed())
            {
                list.Add(SshRsaName);
                list.Add(SshRsaCertName);
                list.Add(X509SignRsaName);   // x509
                list.Add(SshDssName);
                list.Add(X509SignDssName);   // x509
            }

            list.Add(EcdsaSha2Nistp256Name);
            list.Add(EcdsaSha2Nistp384Name);
            list.Add(EcdsaSha2Nistp521Name);

            if (AlgorithmSizes.IsEdDsaSupported())
            {
                list.Add(SshEd25519Name);
                list.Add(SshEd448Name);
            }

            return StringUtil2.ToStringArray(list);
        }

        /// <summary>
        /// Fixed three-entry list, independent of any AlgorithmSizes check. NoneName must stay
        /// first because FilterAlgorithms returns "none" for an empty request only when
        /// supported[0] is "none".
        /// </summary>
        public static String[] GetCompressionAlgorithms()
        {
            ObjectList list = new ObjectList();
            list.Add(NoneName);
            list.Add(ZlibName);
            list.Add(ZlibOpenSshName);

            return StringUtil2.ToStringArray(list);
        }

        /// <summary>
        /// The two SHA-1 MACs are added without consulting IsSha1Allowed. The eight SHA-2 MACs are
        /// always added. MD5, RIPEMD-160 and UMAC entries depend on their own checks, giving ten to
        /// eighteen entries.
        /// </summary>
        public static String[] GetMacAlgorithms()
        {
            ObjectList list = new ObjectList();

            // always compatible: SHA-1 and SHA-2 based MACs
            list.Add(HmacSha1_96Name);
            list.Add(HmacSha1Name);

            if (AlgorithmSizes.IsMd5Supported())
            {
                list.Add(HmacMd5Name);
                list.Add(HmacMd5_96Name);
            }

            list.Add(HmacSha256Name);
            list.Add(HmacSha256_96Name);
            list.Add(HmacSha256EtmName);
            list.Add(HmacSha256_96EtmName);
            list.Add(HmacSha512Name);
            list.Add(HmacSha512_96Name);
            list.Add(HmacSha512EtmName);
            list.Add(HmacSha512_96EtmName);

            if (AlgorithmSizes.IsRipemd160Supported())
            {
                list.Add(HmacRipemd160Name);
                list.Add(HmacRipemd160_96Name);
            }

            if (AlgorithmSizes.IsUmacSupported())
            {
                list.Add(Umac64Name);
                list.Add(Umac64EtmName);
                list.Add(Umac128Name);
                list.Add(Umac128EtmName);
            }

            return StringUtil2.ToStringArray(list);
        }

        /// <summary>
        /// Maps a flag set to mechanism OIDs: bit 1 gives Kerberos and bit 2 gives NTLM, in that
        /// order. For example, flags 2 yields only NtlmOid, and flags 4 yields an empty array
        /// without throwing.
        /// </summary>
        public static String[] GetGssApiMechanisms(int flags)
        {
            ObjectList result = new ObjectList();

            // Zero is treated as 255, which sets both bits, so an unset flag value selects every
            // mechanism.
            if (flags == 0) // All clear flag.
                flags = 255;

            if ((flags & 1) != 0)
                result.Add(KerberosOid);

            if ((flags & 2) != 0)
                result.Add(NtlmOid);

            return StringUtil2.ToStringArray(result);
        }

        /// <summary>
        /// Reads the mechanism OID from one GSSAPI token and returns "Kerberos" or "NTLM". The OID
        /// comparisons are exact and case-sensitive.
        /// </summary>
        public static String ParseGssApiMechanism(byte[] tokenBytes)
        {
            GssApiToken token = new GssApiToken(tokenBytes);
            String oid = token.GetMechanismOid();

            // Kerberos
            if (KerberosOid.Equals(oid))
                return "Kerberos";

            // NTLM
            if (NtlmOid.Equals(oid))
                return "NTLM";

            // Any other OID, including a null one, falls through to this EngineException, whose
            // message carries the OID.
            throw new EngineException(Code1005, "Unknown GSSAPI Mechanism: " + oid);
        }

        /// <summary>
        /// Reads a count followed by that many tokens from the packet and returns the first
        /// mechanism that is both offered and enabled by flags. The peer's order decides which
        /// mechanism wins when both are offered.
        /// </summary>
        public static String NegotiateGssApiMechanism(DataEventArgs packet, int flags)
        {
            // The count comes from the packet itself, and the loop reads exactly this many binary
            // strings unless a match returns early.
            int count = packet.ReadUInt32();

            if (flags == 0) // All clear flag.
                flags = 255;

            // On a match the method returns immediately, so any tokens after the matching one are
            // left unread in the packet.
            for (int i = 0; i < count; i++)
            {
                GssApiToken token = new GssApiToken(packet.ReadBinaryString());
                String oid = token.GetMechanismOid();

                // GSS-API over Kerberos
                if ((flags & 1) != 0 && oid.Equals(KerberosOid))
                    return "Kerberos";

                // GSS-API over NTLM
                if ((flags & 2) != 0 && oid.Equals(NtlmOid))
                    return "NTLM";
            }

            // Reached when the count is zero or no token's OID is enabled. For example, an
            // NTLM-only offer with flags 1 ends here.
            throw new EngineException(Code1005, "Could not agree on GSSAPI Mechanism.");
        }

        /// <summary>
        /// Assembles a diffie-hellman name. For example, ("group16", "sha512") gives
        /// "diffie-hellman-group16-sha512".
        /// </summary>
        private static String BuildDiffieHellmanName(String group, String hash)
        {
            return String.Concat("diffie-hellman-", group, "-", hash);
        }

        /// <summary>
        /// Builds "gss-", group, "-", hash, "-" and the fixed suffix below. The result depends only
        /// on group and hash.
        /// </summary>
        private static String BuildGssName(String group, String hash, String oid)
        {
            String suffix = "toWM5Slw5Ew8Mqkay+al2g==";
            return String.Concat("gss-", group, "-", hash, "-", suffix);
        }

        /// <summary>
        /// Each Parse* method splits the string on commas and filters the pieces, so the result can
        /// depend on the current AlgorithmSizes checks, and an input with no supported name throws
        /// EngineException.
        /// </summary>
        public static String[] ParseCompressionAlgorithms(String algorithms)
        {
            return FilterCompressionAlgorithms(StringUtil2.Split(algorithms, ",", true));
        }

        public static String[] ParseCipherAlgorithms(String algorithms)
        {
            return FilterCipherAlgorithms(StringUtil2.Split(algorithms, ",", true));
        }

        public static String[] ParseKeyExchangeAlgorithms(String algorithms)
        {
            return FilterKeyExchangeAlgorithms(StringUtil2.Split(algorithms, ",", true));
        }

        public static String[] ParseMacAlgorithms(String algorithms)
        {
            return FilterMacAlgorithms(StringUtil2.Split(algorithms, ",", true));
        }

        public static String[] ParseHostKeyAlgorithms(String algorithms)
        {
            return FilterHostKeyAlgorithms(StringUtil2.Split(algorithms, ",", true));
        }

        /// <summary>
        /// The kind text in each Filter* method appears only in the error message when no requested
        /// name is supported.
        /// </summary>
        public static String[] FilterCompressionAlgorithms(String[] requested)
        {
            return FilterAlgorithms(requested, "compression", GetCompressionAlgorithms());
        }

        public static String[] FilterCipherAlgorithms(String[] requested)
        {
            return FilterAlgorithms(requested, "cipher", GetCipherAlgorithms());
        }

        public static String[] FilterKeyExchangeAlgorithms(String[] requested)
        {
            return FilterAlgorithms(requested, "key exchange", GetKeyExchangeAlgorithms());
        }

        public static String[] FilterMacAlgorithms(String[] requested)
        {
            return FilterAlgorithms(requested, "message authentication code", GetMacAlgorithms());
        }

        public static String[] FilterHostKeyAlgorithms(String[] requested)
        {
            return FilterAlgorithms(requested, "public key", GetHostKeyAlgorithms());
        }

        /// <summary>
        /// Filters against GetSignatureAlgorithms rather than the host key list, so Ed448 and the
        /// certificate name are rejected here.
        /// </summary>
        public static String[] FilterSignatureAlgorithms(String[] requested)
        {
            return FilterAlgorithms(requested, "public key authentication signature", GetSignatureAlgorithms());
        }

        /// <summary>
        /// Builds the signature list. It differs from the host key list in leaving out Ed448 and
        /// SshRsaCertName.
        /// </summary>
        public static String[] GetSignatureAlgorithms()
        {
            ObjectList list = new ObjectList();

            // always compatible: rsa-sha2-256 rsa-sha2-512
            list.Add(RsaSha256Name);
            list.Add(RsaSha512Name);

            if (AlgorithmSizes.IsSha1Allowed())
            {
                list.Add(SshRsaName);
                list.Add(X509SignRsaName); // x509
            }

            // This repeats the check above, so the RSA pair and the DSS pair are either both added
            // or both left out.
            if (AlgorithmSizes.IsSha1Allowed())
            {
                list.Add(SshDssName);
                list.Add(X509SignDssName); // x509
            }

            list.Add(EcdsaSha2Nistp256Name);
            list.Add(EcdsaSha2Nistp384Name);
            list.Add(EcdsaSha2Nistp521Name);

            // Only Ed25519 is added here. Ed448, which GetHostKeyAlgorithms can offer, is never in
            // this list.
            if (AlgorithmSizes.IsEdDsaSupported())
                list.Add(SshEd25519Name);

            return StringUtil2.ToStringArray(list);
        }

        /// <summary>
        /// Keeps each requested name that matches a supported name case-insensitively, in the
        /// requested order, and throws EngineException with Code1005 when nothing matches.
        /// supported must be non-empty, because supported[0] is read when requested is null or
        /// empty.
        /// </summary>
        public static String[] FilterAlgorithms(String[] requested, String kind, String[] supported)
        {
            ObjectList result = new ObjectList();

            if (requested != null && requested.Length != 0)
            {
                // Output order follows requested, not supported, and a name requested twice
                // appears twice. For example, {"AES128-CTR", "foo", "aes128-ctr"} against the
                // cipher list gives {"aes128-ctr", "aes128-ctr"}.
                for (int i = 0; i < requested.Length; i++)
                {
                    String name = requested[i];
                    for (int j = 0; j < supported.Length; j++)
                    {
                        if (StringUtil2.EqualsIgnoreCase(name, supported[j]))
                        {
                            // The supported spelling is stored, not the caller's, so the result
                            // always carries the canonical case.
                            result.Add(supported[j]);
                            break;
                        }
                    }
                }
            }
            else
            {
                // An empty request succeeds only for a list whose first entry is "none", as in the
                // compression list, and then yields {"none"}. For every other list it falls
                // through to the exception below.
                if (StringUtil2.EqualsIgnoreCase(NoneName, supported[0]))
                    result.Add(NoneName);
            }

            if (result.Count == 0)
            {
                // The message lists the requested names and every supported name, each joined with
                // commas, so the caller can see the valid choices.
                String message = "There were no known " +
                    kind +
                    " algorithms in algorithm list " +
                    "\"" + StringUtil2.Join(requested, ",") + "\"" +
                    ". Please use one of the following algorithms: " +
                    "\"" + StringUtil2.Join(supported, ",") + "\"" + ".";
                throw new EngineException(Code1005, message);
            }
            return StringUtil2.ToStringArray(result);
        }

        /// <summary>
        /// Returns keySize unchanged when it lies within 1024 to 8192, or within 1024 to 4096 under
        /// LargeKeyPolicy.Restricted; otherwise it returns 2048. For example, 512 gives 2048, and
        /// 6144 gives 6144 normally but 2048 when restricted. In-range sizes not in DhKeySizes,
        /// such as 1500, pass through unchanged.
        /// </summary>
        public static int ClampDhKeySizeDefault(int keySize)
        {
            if (keySize < PrimeBits1024 || keySize > Bits8192Alt || (LargeKeyPolicy.Restricted && keySize > Bits4096))
                keySize = Bits2048;

            return keySize;
        }

        /// <summary>
        /// Same range test as ClampDhKeySizeDefault, but an out-of-range value becomes the largest
        /// permitted size instead. For example, 512 gives 8192 normally and 4096 when restricted,
        /// and 9000 when restricted also gives 4096.
        /// </summary>
        public static int ClampDhKeySizeMax(int keySize)
        {
            if (keySize < PrimeBits1024 || keySize > Bits8192Alt || (LargeKeyPolicy.Restricted && keySize > Bits4096))
                keySize = LargeKeyPolicy.Restricted ? Bits4096 : Bits8192Alt;

            return keySize;
        }
    }

}
