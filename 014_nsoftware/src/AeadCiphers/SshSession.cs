/*
 * Implements the transport layer of an SSH session on top of ConnectionBase: it exchanges
 * identification lines, negotiates algorithms, builds the exchange hash, derives keys, frames
 * packets with encryption, MAC and zlib compression, and multiplexes channels. Outgoing packets
 * pass through SendPacketInternal, which waits for any send in progress and, unless the packet
 * belongs to key exchange, for KexState to reach 4; it then compresses, pads, encrypts, adds a MAC
 * and writes. Incoming bytes enter ReceiveBytes, a state machine that reassembles, decrypts and
 * verifies each packet and hands it to HandleMessage. Packets HandleMessage declines go into
 * PacketQueue for ReadPacket and WaitForResponse. Shared state is guarded by SyncRoot, and
 * ThreadWaiter.NotifyAll wakes threads blocked in WaitForEvent. Subclasses supply the key-exchange
 * steps and the channel notifications through the abstract members.
 */
using System;
using System.Collections;
using System.Text;
using System.Security.Cryptography;
using System.Globalization;
using System.Net.Sockets;

using nsoftware.RaldaRix;

namespace AeadCiphers {
internal abstract partial class SshSession : ConnectionBase {
/// <summary>
/// Error codes carried by EngineException. The send paths also use code 135 for a write that would
/// block: SendChannelDataCore turns ErrorKeyReexchangeBlocked and ErrorOperationWouldBlock into 135
/// after recording the cause in the channel's block flags. The strict-kex check in HandleMessage
/// throws the literal 1024, which equals ErrorStrictKexViolation.
/// </summary>
public const int ErrorSendFailed = 1000;
public const int ErrorDisconnected = 1001;
public const int ErrorVersionFormat = 1002;
public const int ErrorNegotiation = 1003;
public const int ErrorHostKeyInvalid = 1004;
public const int ErrorHostKeyRejected = 1005;
public const int ErrorKeySetup = 1006;
public const int ErrorSignatureMismatch = 1010;
public const int ErrorExchangeHash = 1011;
public const int ErrorKeyDerivation = 1012;
public const int ErrorSigning = 1013;
public const int ErrorPacketEncrypt = 1014;
public const int ErrorPacketDecrypt = 1015;
public const int ErrorDataFormat = 1016;
public const int ErrorChannelOpen = 1020;
public const int ErrorInvalidChannelId = 1021;
public const int ErrorChannelClosed = 1022;
public const int ErrorInvalidChannelMessage = 1023;
public const int ErrorStrictKexViolation = 1024;
public const int ErrorChannelRequest = 1025;
public const int ErrorChannelData = 1026;
public const int ErrorChannelWindow = 1027;
public const int ErrorDhGroup = 1034;
public const int ErrorInvalidPacketLength = 1098;
public const int ErrorOperationWouldBlock = 1130;
public const int ErrorReadWouldBlock = 1131;
public const int ErrorWriteWouldBlock = 1132;
public const int ErrorKeyReexchangeBlocked = 1133;
public const int ErrorTimeout = 1141;

/// <summary>
/// Raised by the client side of ComputeExchangeHashFull when the byte length of the computed shared
/// secret leaves remainder 7 when divided by 8.
/// </summary>
public const int ErrorKeyLengthMod8 = 1200;


/// <summary>
/// Transport message numbers. HandleMessage and DescribePacket switch on literal values instead;
/// for example, 2 and 4 share one case there.
/// </summary>
public const int MsgNone = 0;
public const int MsgDisconnect = 1;
public const int MsgIgnore = 2;
public const int MsgUnimplemented = 3;
public const int MsgDebug = 4;


/// <summary>
/// Bit flags OR-ed into a channel's block flags to record why sending stalled. ResumeChannels
/// clears BlockSend with "&amp; -5" in mode 1 and BlockKex with "&amp; -3" in mode 2.
/// HandleChannelWindowAdjust clears BlockWindow with "&amp; -2", so each mask removes exactly one
/// bit.
/// </summary>
public const int BlockNone = 0;
public const int BlockWindow = 1;
public const int BlockKex = 2;
public const int BlockSend = 4;


public const int SendModeBlocking = 1;
public const int SendModeNonBlocking = 2;


public const int ChannelEventNone = 0;
public const int ChannelEventTimeout = 1;
public const int ChannelEventClosed = 2;
public const int ChannelEventError = 3;


public const int ExtendedDataStderr = 1;


/// <summary>
/// Values for StrictKexMode. With 0, no strict-kex marker is offered. When the peer does not offer
/// the marker, mode 2 rejects only the ChaCha20-Poly1305 cipher and the listed encrypt-then-MAC
/// MACs, and mode 3 rejects the peer outright. Mode 1 only logs the outcome.
/// </summary>
public const int StrictKexDisabled = 0;
public const int StrictKexEnabled = 1;
public const int StrictKexRequiredForVulnerable = 2;
public const int StrictKexRequired = 3;

public const string InfoCategory = "Info";

private const int MinPaddingLength = 4;
/// <summary>
/// Four-byte length field plus one-byte padding length. Outgoing DataEventArgs packets reserve
/// these five bytes before the message type, which is why payload copies in SendPacketInternal
/// start at offset 5.
/// </summary>
private const int PacketHeaderSize = 5;

private const int AeadTagSize = 16;
private const int CookieSize = 16;
private const int MinBlockSize = 8;
private const int LengthFieldSize = 4;

/// <summary>
/// States of the ReceiveBytes parser. Start resets the per-packet counters and moves to EtmHeader
/// when InEtm is set, because the length then arrives in clear and feeds the MAC; otherwise it
/// moves to Header. Body collects the rest of the packet, and Mac collects the trailing tag.
/// </summary>
private const int ReadStateStart = 0;
private const int ReadStateHeader = 1;
private const int ReadStateBody = 2;
private const int ReadStateMac = 3;
private const int ReadStateEtmHeader = 4;

/// <summary>
/// Two-byte zlib stream header copied into DeflateBuffer ahead of the first compressed payload once
/// compression starts. The receive path checks an equivalent header at the start of the first
/// payload it inflates.
/// </summary>
private static byte[] ZlibHeader = new byte[]{120, 156};
/// <summary>
/// Comma-separated wildcard patterns for the peer's identification line; IsRemoteVersionValid
/// accepts a line that matches any one of them.
/// </summary>
protected internal const string DefaultRemoteVersionPattern = "*SSH-1.99-*,*SSH-2.0-*";
/// <summary>
/// Initial size and growth step for InBuffer, DeflateBuffer and InflateBuffer, and the cap on
/// identification text gathered by ExchangeVersions.
/// </summary>
private const int BufferChunkSize = 65536;
private const int DefaultMaxChannels = 1024;

protected internal const int DefaultPacketChunk = 1024;
protected internal const int KexNotStarted = 0;
/// <summary>
/// RequestService also uses this value as the message number of the service request it sends.
/// </summary>
protected internal const int KexStartCount = 5;



/// <summary>
/// ExchangeVersions writes this string as the identification line sent to the peer.
/// SetRemoteVersionString checks it against VersionPattern before storing it.
/// </summary>
protected internal string RemoteVersion;


/// <summary>
/// Starting point of the circular search for a free channel id in CreateChannel and
/// HandleChannelOpen. After a search it holds the id just chosen, which CloseCurrentChannel and the
/// channel-open case of HandleMessage look up.
/// </summary>
protected internal int NextChannelIndex;
/// <summary>
/// Key-exchange progress. SendKexInit sets 0, reading the peer's KEXINIT sets 1, and handling
/// NEWKEYS sets 4. HandleMessage refuses NEWKEYS unless the value is 3. IsKexComplete tests for 4,
/// and most data paths wait on that test.
/// </summary>
protected internal int KexState;
/// <summary>
/// When true, HandleMessage sends our NEWKEYS only after it has processed the peer's NEWKEYS.
/// </summary>
protected internal bool SendLocalKeysAfterRemote;
/// <summary>
/// Set by ReadKexInit when the peer announces that a guessed key-exchange packet follows and the
/// guessed kex or host key algorithm differs from the negotiated one.
/// </summary>
protected internal bool AlgorithmMismatch;
/// <summary>
/// Bytes sent and received since the last completed exchange; counted only while KexState is 4.
/// ReceiveBytes compares it with KeyRenegotiationThreshold.
/// </summary>
private long BytesSinceKex;
private bool LogDebugEnabled;

/// <summary>
/// Key used by SignData and GetHostKeyType. SetHostKey replaces it, and SelectHostKey replaces it
/// when a matching candidate is found.
/// </summary>
private NativeCertificate HostKeyCertificate;
protected internal Asn1Integer DhPrime;
protected internal Asn1Integer DhGenerator;
protected internal Asn1Integer DhPrivateValue;
/// <summary>
/// Holds the shared secret. Both exchange-hash builders write it last in the DH and ECDH branches,
/// and DeriveKeyBytes prefixes it to every key derivation unless an ML-KEM algorithm is in use.
/// </summary>
protected internal Asn1Integer SessionId;
protected internal Asn1Integer ClientDhPublic;
protected internal Asn1Integer ServerDhPublic;
protected internal Asn1Integer ExtraDhValue;

/// <summary>
/// When true, group-exchange hashing writes only InitialWindowSize, omitting MinWindowSize and
/// MaxWindowLimit.
/// </summary>
protected internal bool UseFixedWindow;
/// <summary>
/// Hash engine for the exchange hash and key derivation. ResetKeyState creates a new one, and
/// GenerateDhKeys sets its algorithm from the negotiated kex name.
/// </summary>
protected internal CryptoEngine ExchangeHasher;
protected internal byte[] ExchangeHash;
/// <summary>
/// First exchange hash computed since the last reset. Later exchanges do not replace it; only
/// ResetKeyState and ResetFields clear it. DeriveKeyBytes feeds it after the key letter in every
/// derivation.
/// </summary>
protected internal byte[] FirstExchangeHash;

/// <summary>
/// Raw KEXINIT payloads and the host key blob, written as blobs into the exchange hash in that
/// order after the two version strings. For GSS algorithms a null HostKeyBlob is written as an
/// empty blob.
/// </summary>
protected internal byte[] LocalKexInit;
protected internal byte[] RemoteKexInit;
protected internal byte[] HostKeyBlob;



/// <summary>
/// True while one thread encodes and writes a packet. Other senders wait for it to clear,
/// ReceiveBytes will not start a volume-triggered rekey while it is set, and
/// GetKeyExchangeInProgress returns it.
/// </summary>
private bool Sending;
/// <summary>
/// True while WaitForResponse is looping; InterruptSession waits until both this and Sending are
/// false.
/// </summary>
private bool WaitingForResponse;
protected internal bool InterruptPending;
protected internal string ClientCipherName;
/// <summary>
/// DeriveKeys stores the 'A' bytes, sized to the cipher block, in ClientIvHash and the 'C' bytes,
/// sized to the cipher key, in ClientIvCipher; the 'B' and 'D' bytes go to the server fields.
/// </summary>
protected internal byte[] ClientIvCipher;
protected internal byte[] ClientIvHash;
protected internal string ClientMacName;
protected internal byte[] ClientMacKey;
/// <summary>
/// ClientCipherKeyIn is the sending direction's counter or nonce: a copy of the IV for CTR and GCM,
/// or a value built from the sequence number for ChaCha20. ClientCipherKeyOut is the receiving one.
/// Both are null for CBC and stream ciphers, which makes CipherBlockTransform call the cipher
/// directly.
/// </summary>
protected internal byte[] ClientCipherKeyOut;
protected internal byte[] ClientCipherKeyIn;
public string ClientCompressionName;
protected internal string ServerCipherName;
protected internal byte[] ServerIvCipher;
protected internal byte[] ServerIvHash;
protected internal string ServerMacName;
protected internal byte[] ServerMacKey;
protected internal EcdsaKey HostKeyAlgorithm;
public string ServerCompressionName;



/// <summary>
/// Received packets that HandleMessage declined, in arrival order. ReadPacket and
/// ProcessQueuedPackets take them from the head.
/// </summary>
private ScpIO.ObjectList PacketQueue = new ScpIO.ObjectList();
private CryptoEngine OutCipher;
private CryptoEngine InCipher;

/// <summary>
/// Second 32 bytes of a 64-byte ChaCha20 key. ChachaLength uses them only to encrypt or decrypt the
/// four-byte packet length.
/// </summary>
private byte[] OutChachaHeaderKey;
private byte[] InChachaHeaderKey;

/// <summary>
/// Cipher block sizes in bytes, taken from the cipher's block bits divided by 8. ResetKeyState sets
/// both to MinBlockSize (8), so the first packets before new keys are aligned to 8 bytes.
/// </summary>
private int OutBlockSize;
private int InBlockSize;

/// <summary>
/// ReceiveBytes counters. InPacketLength is the full packet size including the length field and,
/// for AEAD, the tag, but not a separate MAC. InRead counts bytes buffered in InBuffer, and
/// InDecrypted counts how many of them are already plaintext.
/// </summary>
private int ReadState;
private int InPacketLength;
private int InRead;
private int InDecrypted;

private CryptoEngine OutHmac;
private CryptoEngine OutUmac;
private CryptoEngine InHmac;
private CryptoEngine InUmac;
/// <summary>
/// Encrypt-then-MAC flags: the MAC covers the ciphertext, and the length field is sent unencrypted.
/// OutMacLength and InMacLength are tag sizes in bytes once setup has divided them by 8.
/// </summary>
private bool OutEtm;
private bool InEtm;
private int OutMacLength;
private int InMacLength;

/// <summary>
/// Number of received MAC bytes copied into InMac so far for the current packet.
/// </summary>
private int InMacIndex;

/// <summary>
/// Packet counters mixed into every MAC and into the ChaCha20 nonce. They increase once per packet.
/// ResetKeyState zeroes them, and, with strict kex, so does installing new keys.
/// </summary>
private int OutSequence;
private int InSequence;

private ZlibDeflater Deflater;
private bool DeflateHeaderSent;

private ZlibInflater Inflater;
private bool InflateHeaderRead;

/// <summary>
/// When true, VerifySignatureBlob uses the signature bytes as the raw signature instead of
/// unwrapping an algorithm name and length-prefixed blob.
/// </summary>
private bool ExpectRawSignature;
/// <summary>
/// Passed to AlgorithmSizes.GetMacSize when DeriveKeys sizes the MAC keys.
/// </summary>
private bool UseBugCompatibleHmac;

/// <summary>
/// Set when ReceiveBytes starts a rekey after the byte threshold. While it is set,
/// SendPacketInternal blocks ordinary packets, and HandleMessage declines everything except
/// KEXINIT.
/// </summary>
protected internal bool RenegotiationPending;
/// <summary>
/// Number of completed key exchanges. The strict-kex marker is offered and checked only while it is
/// 0.
/// </summary>
protected internal int KexCount;

protected internal bool AuthenticationComplete;

/// <summary>
/// When true, GetChannelFromMessage returns null for an unknown channel id instead of throwing, and
/// callers skip the message.
/// </summary>
private bool IgnoreInvalidPackets;
private int KeepAliveInterval;
protected internal long NextKeepAliveTime;
/// <summary>
/// Keepalives sent since the last incoming packet; HandleMessage resets it to 0 for every packet it
/// sees.
/// </summary>
protected internal int KeepAliveSent;

private bool SendingKeepAlive;

/// <summary>
/// Seconds of idle time applied to channels the peer opens. It is multiplied by MillisPerSecond to
/// form the idle deadline that CheckKeepAlives enforces.
/// </summary>
private int DefaultChannelIdleTimeout;

/// <summary>
/// Byte length of the DH shared secret when the FIPS path computes it locally. That path writes the
/// length in place of the secret and lets FipsKeyAgreement hash the secret itself.
/// </summary>
private int SharedSecretLength;
private bool LogSftpFileData;
private bool IgnoreInvalid;
/// <summary>
/// Set when the peer's kex list contains "ext-info-c". When offering, SendKexInit adds that marker
/// only on the client side.
/// </summary>
protected internal bool ExtInfoSupported;
protected internal bool StrictKexRemote;
/// <summary>
/// Candidate host keys that SelectHostKey chooses from when the host key algorithm is known.
/// </summary>
private ScpIO.ObjectList HostKeyCertificates;

/// <summary>
/// GSS tokens passed between the two sides by AuthenticateKerberos, and the message integrity
/// value; ResetKerberos clears the tokens before each KEXINIT.
/// </summary>
protected internal byte[] KerberosClientToken;
protected internal byte[] KerberosServerToken;
protected internal byte[] KerberosMic;

/// <summary>
/// Restores every field to its default, matching the field initializers, then applies settings held
/// by the base class such as buffer size, a 60 timeout and keepalive enabled. It replaces
/// ChannelTable with an empty table without closing the channels in the old one. Called from the
/// constructor and from ResetSessionState.
/// </summary>
private void ResetFields() {
PacketQueue = new ScpIO.ObjectList();
FailOnBadVersion = true;
RemoteVersion = null;
KexAlgorithmName = "";
ServerHostKeyName = "";
ChannelTable = new Hashtable();
NextChannelIndex = 0;
// A channel's local window is set to MaxWindowSize and topped back up to it by SendWindowAdjust;
// MaxPacketSize caps the data sent in one channel packet.
MaxWindowSize = 2097152;
MaxPacketSize = 32768;

KexState = 0;
SendLocalKeysAfterRemote = false;
AlgorithmMismatch = false;
// 1073741824 bytes is 1 GiB. BytesSinceKex is compared with it, and a value of 0 turns off
// volume-triggered rekeying.
KeyRenegotiationThreshold = 1073741824L;
BytesSinceKex = 0;
LogDebugEnabled = false;

PuttyCompatible = true;
OpenSshCompatible = true;
KexAlgorithms = SshAlgorithms.KeyExchangeAlgorithmsAll;
PublicKeyAlgorithms = SshAlgorithms.HostKeyAlgorithmsAll;
CipherAlgorithms = SshAlgorithms.CipherAlgorithmsAll;
MacAlgorithms = SshAlgorithms.MacAlgorithmsAll;
CompressionAlgorithms = SshAlgorithms.CompressionAlgorithmsAll;
MacAlgorithmList = SshAlgorithms.SignatureAlgorithmsAll;

HostKeyCertificate = null;
HostKeyCertificates = new ScpIO.ObjectList();

DhPrime = null;
DhGenerator = null;
DhPrivateValue = null;
SessionId = null;
ClientDhPublic = null;
ServerDhPublic = null;
ExtraDhValue = null;

InitialWindowSize = 2048;
MinWindowSize = 1024;
MaxWindowLimit = 8192;
UseFixedWindow = false;
ExchangeHasher = null;
ExchangeHash = null;
FirstExchangeHash = null;
LocalVersion = "";
LocalVersionSuffix = "";

LocalKexInit = null;
RemoteKexInit = null;
HostKeyBlob = null;

Sending = false;
WaitingForResponse = false;
InterruptPending = false;
ClientCipherName = null;
ClientIvCipher = null;
ClientIvHash = null;
ClientMacName = null;
ClientMacKey = null;
ClientCipherKeyOut = null;
ClientCipherKeyIn = null;
ClientCompressionName = null;
ServerCipherName = null;
ServerIvCipher = null;
ServerIvHash = null;
ServerEcdhPublic = EmptyBytes.Empty;
ClientEcdhPublic = EmptyBytes.Empty;
EcdhPrivateKey = EmptyBytes.Empty;
EcdhSharedSecret = EmptyBytes.Empty;
KemPrivateKey = EmptyBytes.Empty;
KemClientPublic = EmptyBytes.Empty;
KemServerPublic = EmptyBytes.Empty;
KemSharedSecret = EmptyBytes.Empty;
ServerMacName = null;
ServerMacKey = null;
ServerCompressionName = null;
OutCipher = null;
OutChachaHeaderKey = null;
OutBlockSize = 0;
InCipher = null;
InChachaHeaderKey = null;
InBlockSize = 0;

// Receive buffer; ReceiveBytes replaces it with a larger array when a packet exceeds its length.
InBuffer = new byte[65536];
ReadState = 0;
InPacketLength = 0;
InRead = 0;
InDecrypted = 0;
OutHmac = null;
InHmac = null;
OutEtm = false;
InEtm = false;
OutMacLength = 0;
InMacLength = 0;
InMac = EmptyBytes.Empty;

InMacIndex = 0;

OutSequence = 0;
InSequence = 0;
Deflater = null;
DeflateBuffer = EmptyBytes.Empty;
DeflateHeaderSent = false;
Inflater = null;
InflateBuffer = EmptyBytes.Empty;
InflateHeaderRead = false;
ExpectRawSignature = false;
UseBugCompatibleHmac = false;
RenegotiationPending = false;
KexCount = 0;

SendEofBeforeClose = true;
IgnoreInvalidPackets = false;

SetSingleLineMode(false);
SetBufferSize(65536);
SetReceiving(false);
SetKeepAliveEnabled(true);
SetTimeout(60);
NextKeepAliveTime = 0;
KeepAliveInterval = 0;
KeepAliveCountMax = 5;
KeepAliveSent = 0;
SendingKeepAlive = false;
MaxChannelCount = 1024;

DefaultChannelIdleTimeout = 0;

// Level 1 logs informational messages. Levels above 1 also log each packet, and level 3 adds a hex
// dump of its bytes.
LogLevel = 1;
AuthenticationComplete = false;
}

/// <summary>
/// When false, ExchangeVersions reports a bad identification line through ReportError and continues
/// instead of throwing.
/// </summary>
protected internal bool FailOnBadVersion = true;

protected internal string KexAlgorithmName = "";

protected internal string ServerHostKeyName = "";

/// <summary>
/// Open channels keyed by local id as a decimal string, for example "0" or "17".
/// </summary>
protected internal Hashtable ChannelTable = new Hashtable();




private int MaxWindowSize = 2097152;
private int MaxPacketSize = 32768;

/// <summary>
/// Default rekey threshold in bytes. The "KeyRenegotiationThreshold" config key reads and writes
/// it, and a window-adjust channel request in compatibility mode sets it to 0.
/// </summary>
private long KeyRenegotiationThreshold = 1073741824;





/// <summary>
/// When true, HandleMessage treats a specific window-adjust channel request name by setting
/// KeyRenegotiationThreshold to 0 instead of passing the request on.
/// </summary>
private bool PuttyCompatible = true;
private bool OpenSshCompatible = true;
private string[] KexAlgorithms = SshAlgorithms.KeyExchangeAlgorithmsAll;
private string[] PublicKeyAlgorithms = SshAlgorithms.HostKeyAlgorithmsAll;
private string[] CipherAlgorithms = SshAlgorithms.CipherAlgorithmsAll;
private string[] MacAlgorithms = SshAlgorithms.MacAlgorithmsAll;
private string[] CompressionAlgorithms = SshAlgorithms.CompressionAlgorithmsAll;
/// <summary>
/// In group exchange these act as DH group sizes in bits. GenerateDhKeys picks the first DhKeySizes
/// entry at least InitialWindowSize, and both exchange-hash builders write the three values. In
/// FIPS mode ResetKeyState lowers MaxWindowLimit to 4096.
/// </summary>
protected internal int InitialWindowSize = 2048;
protected internal int MinWindowSize = 1024;
protected internal int MaxWindowLimit = 8192;
/// <summary>
/// Identification strings written first into the exchange hash after StripVersionPrefix removes
/// anything before "SSH-". ResetKeyState empties them, and ExchangeVersions passes the received
/// text to SetLocalVersion.
/// </summary>
protected internal string LocalVersion = "";
protected internal string LocalVersionSuffix = "";

/// <summary>
/// Public values and secrets for ECDH and ML-KEM exchanges. The exchange hash writes them as blobs,
/// and for ML-KEM, KemSharedSecret also replaces SessionId as the derivation secret.
/// </summary>
protected internal byte[] ServerEcdhPublic = EmptyBytes.Empty;
protected internal byte[] ClientEcdhPublic = EmptyBytes.Empty;
protected internal byte[] EcdhPrivateKey = EmptyBytes.Empty;
protected internal byte[] EcdhSharedSecret = EmptyBytes.Empty;
protected internal byte[] KemPrivateKey = EmptyBytes.Empty;
protected internal byte[] KemClientPublic = EmptyBytes.Empty;
protected internal byte[] KemServerPublic = EmptyBytes.Empty;
protected internal byte[] KemSharedSecret = EmptyBytes.Empty;



/// <summary>
/// Holds the bytes of the packet being assembled, starting with its length field.
/// </summary>
private byte[] InBuffer = new byte[BufferChunkSize];
private byte[] InMac = EmptyBytes.Empty;
private byte[] DeflateBuffer = EmptyBytes.Empty;
private byte[] InflateBuffer = EmptyBytes.Empty;


/// <summary>
/// When true, CloseChannelInternal sends EOF on the channel before closing it.
/// </summary>
private bool SendEofBeforeClose = true;



/// <summary>
/// Keepalives that may go unanswered. TrySendKeepAlive closes the connection when KeepAliveSent
/// exceeds it, and a value of 0 removes the limit.
/// </summary>
private int KeepAliveCountMax = 5;
/// <summary>
/// Channel ids run from 0 to this value minus 1, because the free-id search wraps modulo it.
/// </summary>
private int MaxChannelCount = DefaultMaxChannels;
private bool LogSshPackets = true;
private int LogLevel = 1;
/// <summary>
/// Default 1 offers strict kex and logs whether the peer supports it without rejecting the peer.
/// </summary>
private int StrictKexMode = 1;
/// <summary>
/// PendingOutput holds encrypted bytes a non-blocking write could not finish; they go out before
/// the next packet. PendingInput holds received bytes held back until delayed compression is
/// switched on.
/// </summary>
private ByteQueue2 PendingOutput = new ByteQueue2();
private ByteQueue2 PendingInput = new ByteQueue2();
private string VersionPattern = DefaultRemoteVersionPattern;
/// <summary>
/// Value of the "server-sig-algs" extension from the peer's EXT_INFO message, comma-separated.
/// </summary>
protected internal string ServerSignatureAlgorithms = "";
/// <summary>
/// Holds the signature algorithm list that GetPublicKeyList filters and GetSignatureAlgorithms
/// reports.
/// </summary>
protected internal string[] MacAlgorithmList = SshAlgorithms.SignatureAlgorithmsAll;
/// <summary>
/// When true, a client adds "ext-info-c" to its KEXINIT kex list.
/// </summary>
protected internal bool OfferExtInfo = true;
protected internal bool ValidateHostKeys = true;
/// <summary>
/// When true, DescribePacket masks the key string of messages 31 and 33 before logging them.
/// </summary>
protected internal bool MaskPublicKeys = true;

protected KerberosClient KerberosState = new KerberosClient();

/// <summary>
/// Hooks the key-exchange subclass provides. The exchange-hash builders read SessionId, or the ECDH
/// and KEM fields, right after calling ComputeKeyExchangeResult, and SetClientKexInit and
/// SetServerKexInit receive the raw KEXINIT payloads.
/// </summary>
public abstract void SetSharedKey(Asn1Integer value);
public abstract void SetHostKey(Asn1Integer value);
public abstract void SetServerPublicKey(byte[] value);
public abstract void SetPeerPublicValue(byte[] value);
public abstract void SetRemoteVersion(string value);
public abstract void SetLocalVersion(string value);
public abstract string GetLocalVersion();
public abstract void SetClientKexInit(byte[] value);
public abstract void SetServerKexInit(byte[] value);
public abstract void ComputeKeyExchangeResult();
protected internal abstract void SendNewKeys();
protected internal abstract void HandleNewKeys();
/// <summary>
/// Expected to return null when no algorithm is common; NegotiateOrFail turns that into
/// ErrorNegotiation. FindCommonAlgorithm is a static helper that follows local preference order.
/// </summary>
protected internal abstract string NegotiateAlgorithm(string[] local, string[] remote);
protected internal abstract void NotifyChannelClosed(SshChannel channel);
protected internal abstract void NotifyChannelRequest(SshChannel channel, DataEventArgs packet);
protected internal abstract void CheckChannelOpen(string channelId, string channelType, byte[] data, bool[] accept);
protected internal abstract void NotifyChannelOpened(SshChannel channel);
protected internal abstract void NotifyChannelEvent(SshChannel channel, string requestType, DataEventArgs packet, bool[] success);
protected internal abstract void NotifyChannelNotice(SshChannel channel, string requestType, DataEventArgs packet);
protected internal abstract void NotifyServiceRequest(string message);

/// <summary>
/// Splits the pattern list on commas and returns true on the first wildcard match. For example,
/// "SSH-2.0-x" matches "*SSH-2.0-*" in the default pattern. An empty list gives false.
/// </summary>
public static bool IsRemoteVersionValid(string version, string patterns) {
string[] patternList = BufferHelper.Split(patterns, ",", true);
for (int i = 0; i < patternList.Length; i++) {
if (FileMaskMatcher.IsMatch(version, patternList[i])) {
return true;
}
}
return false;
}


public SshSession(object owner, object context)
: this(owner, null, context) {
}

/// <summary>
/// ResetFields runs before the virtual InitializeSession, so an override sees the default field
/// values.
/// </summary>
public SshSession(object owner, Socket socket, object context)
: base(owner, socket, context) {
ResetFields();
InitializeSession();
}

public int GetKeepAliveInterval() {
return KeepAliveInterval;
}

public int GetKeepAliveCountMax() {
return KeepAliveCountMax;
}

/// <summary>
/// Returns the remote host name; AuthenticateKerberos builds its default service principal from it.
/// </summary>
public string GetLocalHostName() {
return GetRemoteHost();
}

public int GetChannelWindowDefault() {
return GetDefaultWindow();
}

public override int GetLogLevel() {
return LogLevel;
}

public bool GetLogSshPackets() {
return LogSshPackets;
}

public bool GetLogSftpFileData() {
return LogSftpFileData;
}

public bool GetLogDebug() {
return LogDebugEnabled;
}

public bool GetAuthenticationComplete() {
return AuthenticationComplete;
}



/// <summary>
/// Each getter joins the list with commas. All but compression re-filter the stored list through
/// SshAlgorithms first, so the result may be shorter than what was set.
/// </summary>
public string GetCompressionAlgorithms() {
return BufferHelper.Join(",", GetCompressionList());
}

public string GetCipherAlgorithms() {
return BufferHelper.Join(",", GetCipherList());
}

public string GetKexAlgorithms() {
return BufferHelper.Join(",", GetKexList());
}

public string GetMacAlgorithms() {
return BufferHelper.Join(",", GetMacList());
}

public string GetPublicKeyAlgorithms() {
return BufferHelper.Join(",", GetHostKeyList());
}

public string GetSignatureAlgorithms() {
return BufferHelper.Join(",", GetPublicKeyList());
}

public string[] GetCompressionList() {
return CompressionAlgorithms;
}

/// <summary>
/// Filtered on every call; the stored array keeps whatever the setter received.
/// </summary>
public string[] GetCipherList() {
return SshAlgorithms.FilterCipherAlgorithms(CipherAlgorithms);
}

public string[] GetKexList() {
return SshAlgorithms.FilterKeyExchangeAlgorithms(KexAlgorithms);
}

public string[] GetMacList() {
return SshAlgorithms.FilterMacAlgorithms(MacAlgorithms);
}

public string[] GetHostKeyList() {
return SshAlgorithms.FilterHostKeyAlgorithms(PublicKeyAlgorithms);
}

public string[] GetPublicKeyList() {
return SshAlgorithms.FilterSignatureAlgorithms(MacAlgorithmList);
}

public NativeCertificate GetHostKey() {
return HostKeyCertificate;
}

public string GetRemoteVersion() {
return RemoteVersion;
}

public Hashtable GetChannels() {
return ChannelTable;
}

public int GetMaxPacketSize() {
return MaxPacketSize;
}

public int GetMaxWindowSize() {
return MaxWindowSize;
}

public bool GetOpenSshCompatible() {
return OpenSshCompatible;
}

/// <summary>
/// Returns the Sending flag, which is true while a packet is being encoded and written.
/// </summary>
public bool GetKeyExchangeInProgress() {
return Sending;
}

public int GetMaxChannelCount() {
return MaxChannelCount;
}

public int GetDefaultChannelIdleTimeout() {
return DefaultChannelIdleTimeout;
}

public bool GetIgnoreInvalid() {
return IgnoreInvalid;
}
public bool GetStrictKexNegotiated() {
return StrictKexRemote;
}

public void SetMaxPacketSize(int value) {
MaxPacketSize = value;
}

public void SetKeepAliveInterval(int value) {
KeepAliveInterval = value;
}

public void SetKeepAliveCountMax(int value) {
KeepAliveCountMax = value;
}

public void SetRemoteVersion2(string value) {
SetVersionCore(value);
}

public void SetMaxChannelCountInternal(int value) {
SetMaxChannels(value);
}

public override void SetLogLevel(int value) {
LogLevel = value;
}

public void SetLogSshPackets(bool value) {
LogSshPackets = value;
}

public void SetLogSftpFileData(bool value) {
LogSftpFileData = value;
}

public void SetLogDebug(bool value) {
LogDebugEnabled = value;
}

public void SetIgnoreInvalid(bool value) {
IgnoreInvalid = value;
}

public void SetStrictKexMode(int value) {
StrictKexMode = value;
}

/// <summary>
/// Each string setter splits on commas and passes the parts to the array setter.
/// </summary>
public void SetCompressionAlgorithms(string value) {
SetCompressionList(BufferHelper.Split(value, ",", true));
}

public void SetCipherAlgorithms(string value) {
SetCipherList(BufferHelper.Split(value, ",", true));
}

public void SetKexAlgorithms(string value) {
SetKexList(BufferHelper.Split(value, ",", true));
}

public void SetMacAlgorithms(string value) {
SetMacList(BufferHelper.Split(value, ",", true));
}

public void SetPublicKeyAlgorithms(string value) {
SetPublicKeyList(BufferHelper.Split(value, ",", true));
}

public void SetSignatureAlgorithms(string value) {
SetSignatureList(BufferHelper.Split(value, ",", true));
}

public void SetMaxChannelCount(int value) {
MaxChannelCount = value;
}

public void SetDefaultChannelIdleTimeout(int value) {
DefaultChannelIdleTimeout = value;
}

/// <summary>
/// Only the compression setter stores the filtered list. The other list setters call the filter and
/// then store the caller's array itself, and the matching Get*List call filters again when read.
/// </summary>
public void SetCompressionList(string[] value) {
CompressionAlgorithms = SshAlgorithms.FilterCompressionAlgorithms(value);
}

public void SetCipherList(string[] value) {
SshAlgorithms.FilterCipherAlgorithms(value);
CipherAlgorithms = value;
}

public void SetKexList(string[] value) {
SshAlgorithms.FilterKeyExchangeAlgorithms(value);
KexAlgorithms = value;
}

public void SetMacList(string[] value) {
SshAlgorithms.FilterMacAlgorithms(value);
MacAlgorithms = value;
}

public void SetPublicKeyList(string[] value) {
SshAlgorithms.FilterHostKeyAlgorithms(value);
PublicKeyAlgorithms = value;
}

public void SetSignatureList(string[] value) {
SshAlgorithms.FilterSignatureAlgorithms(value);
MacAlgorithmList = value;
}

public void SetValidateHostKeys(bool value) {
ValidateHostKeys = value;
}

public void SetMaskPublicKeys(bool value) {
MaskPublicKeys = value;
}

/// <summary>
/// Requires a private key because SignData signs with this key. A null certificate is accepted and
/// leaves a one-item candidate list holding null.
/// </summary>
public void SetHostKey(NativeCertificate certificate) {
if (certificate != null && !certificate.HasPrivateKey()) {
throw new EngineException(223, "SSHCert must have a private key.");
}
HostKeyCertificate = certificate;
HostKeyCertificates.Clear();
HostKeyCertificates.Add(certificate);
}

/// <summary>
/// Replaces the candidate list with a clone. HostKeyCertificate stays unchanged until SelectHostKey
/// picks from the new list.
/// </summary>
public void SetHostKeyList(ScpIO.ObjectList certificates) {
HostKeyCertificates = (ScpIO.ObjectList)certificates.Clone();
}

/// <summary>
/// Validates against the current VersionPattern and throws ErrorVersionFormat without changing
/// RemoteVersion when no pattern matches.
/// </summary>
public void SetRemoteVersionString(string version) {
if (!IsRemoteVersionValid(version, VersionPattern)) {
string message = "Unrecognized remote SSH version string format: " + version;
throw new EngineException(ErrorVersionFormat, message);
}
RemoteVersion = version;
}

public bool IsRenegotiating() {
return RenegotiationPending;
}

/// <summary>
/// Clears base-class state first, then this class's fields.
/// </summary>
public override void ResetSessionState() {
base.ResetSessionState();
ResetFields();
}

internal override void OnKeepAliveTick(int value) {
base.OnKeepAliveTick(value);
CheckKeepAlives();
}

/// <summary>
/// Works only after key exchange, while no packet is being sent and while connected. It sends a
/// keepalive when an interval is set, then closes each channel whose idle deadline has passed.
/// Expired channels are collected before any is closed, so no close runs while the table is being
/// enumerated. A failure on one channel is reported, and the rest are still closed.
/// </summary>
protected internal void CheckKeepAlives() {
if (IsKexComplete() && !Sending && IsConnected()) {
if (GetKeepAliveInterval() > 0) {
lock (SyncRoot) {
TrySendKeepAlive();
}
}
lock (SyncRoot) {
IEnumerator keys = ThreadWaiter.Keys(ChannelTable);
ScpIO.ObjectList expired = new ScpIO.ObjectList();
long now = ScpIO.ArrayHelper.NowMillis();
while (keys.MoveNext()) {
SshChannel channel = (SshChannel)ThreadWaiter.Get(ChannelTable, keys.Current);
// A channel expires only when it has a positive idle timeout, a deadline has been set, and the
// current time is past that deadline.
if (channel != null && channel.GetIdleTimeout() > 0 && channel.GetIdleDeadline() > 0 && now > channel.GetIdleDeadline()) {
expired.Add(channel);
}
}
for (int i = 0; i < expired.Count; i++) {
try {
CloseChannelInternal((SshChannel)expired[i]);
}
catch (EngineException ex) {
ReportError(ex);
}
}
}
}
}

/// <summary>
/// Builds a global request (80) carrying the keepalive name and the want-reply flag. It goes
/// through SendPacket, so it waits for any key exchange to finish.
/// </summary>
public void SendKeepAlive(bool wantReply) {
DataEventArgs packet = NewPacket(80);
packet.WriteString("keepalive@openssh.com");
packet.WriteBoolean(wantReply);
SendPacket(packet);
}

/// <summary>
/// Sends at most once per interval: with a 30-second interval the next send is allowed 30000 ms
/// later. KeepAliveSent counts sends since the last incoming packet. With KeepAliveCountMax 5, the
/// sixth attempt raises error 1039 and closes the connection. Errors are reported through FireError
/// rather than thrown, and SendingKeepAlive blocks re-entry.
/// </summary>
protected internal void TrySendKeepAlive() {
if (!SendingKeepAlive && ScpIO.ArrayHelper.NowMillis() > NextKeepAliveTime) {
NextKeepAliveTime = ScpIO.ArrayHelper.NowMillis() + GetKeepAliveInterval() * 1000;
SendingKeepAlive = true;
KeepAliveSent++;
try {
if (GetKeepAliveCountMax() > 0 && KeepAliveSent > GetKeepAliveCountMax()) {
FireError(1039, "SSH keep alive limit reached.");
Close(false, false);
}
else {
LogDebugMessage("Begin to send keepAlive packet", "KeepAlive");
SendKeepAlive(true);
}
} catch (Exception ex) {
FireError(EngineException.CodeOf(ex), EngineException.MessageOf(ex));
}
finally {
SendingKeepAlive = false;
}
}
}

/// <summary>
/// Reads when IsGet is true and returns the text; otherwise writes and falls through to return "".
/// Some keys act only as commands on a get, such as "SSHKeyRenegotiate" and "Interrupt". Unknown
/// keys go to the base class.
/// </summary>
protected internal override string GetOrSetConfig(ConfigArgs args) {
if (args.Is("X")) {
if (args.IsGet()) {
// The "X" key exposes DhPrivateValue as hex, and setting it recomputes the value passed to
// SetSharedKey.
return GetDhPublicString();
}
SetDhPublicFromString(args.GetValue());
}
else if (args.Is("SendLocalKeysAfterRemoteKeys")) {
if (args.IsGet()) {
return GetSendLocalKeysAfterRemote().ToString() ?? "";
}
SetSendLocalKeysAfterRemote(args.GetBool());
}
else if (args.Is("FailOnBadSSHVersion")) {
if (args.IsGet()) {
return FailOnBadVersion.ToString() ?? "";
}
FailOnBadVersion = args.GetBool();
}
else if (args.Is("SSHVersion")) {
if (args.IsGet()) {
return GetRemoteVersion();
}
SetRemoteVersionString(args.GetValue());
}
else if (args.Is("KeyRenegotiationThreshold")) {
if (args.IsGet()) {
return GetKeyRenegotiationThreshold().ToString() ?? "";
}
SetKeyRenegotiationThreshold(args.GetLong());
}
else if (args.Is("MaxWindowSize")) {
if (args.IsGet()) {
return MaxWindowSize.ToString() ?? "";
}
MaxWindowSize = args.GetInt();
}
else if (args.Is("MaxPacketSize")) {
if (args.IsGet()) {
return MaxPacketSize.ToString() ?? "";
}
MaxPacketSize = args.GetInt();
}
else if (args.Is("SSHKeyRenegotiate") && args.IsGet()) {
RenegotiateKeys();
}
else if (args.Is("SSHEncryptionAlgorithms")) {
if (args.IsGet()) {
return GetCipherAlgorithms();
}
SetCipherAlgorithms(args.GetValue());
}
else if (args.Is("SSHMacAlgorithms")) {
if (args.IsGet()) {
return GetMacAlgorithms();
}
SetMacAlgorithms(args.GetValue());
}
else if (args.Is("SSHCompressionAlgorithms")) {
if (args.IsGet()) {
return GetCompressionAlgorithms();
}
SetCompressionAlgorithms(args.GetValue());
}
else if (args.Is("SSHKeyExchangeAlgorithms")) {
if (args.IsGet()) {
return GetKexAlgorithms();
}
SetKexAlgorithms(args.GetValue());
}
else if (args.Is("SSHPublicKeyAlgorithms")) {
if (args.IsGet()) {
return GetPublicKeyAlgorithms();
}
SetPublicKeyAlgorithms(args.GetValue());
}
else if (args.Is("PuttyCompatible")) {
if (args.IsGet()) {
return PuttyCompatible.ToString() ?? "";
}
PuttyCompatible = args.GetBool();
}
else if (args.Is("OpenSSHCompatible")) {
if (args.IsGet()) {
return OpenSshCompatible.ToString() ?? "";
}
OpenSshCompatible = args.GetBool();
}
else if (args.Is("LogSSHPackets")) {
if (args.IsGet()) {
// Reading reports true when LogLevel is above 1. Writing true raises the level to 3, and writing
// false lowers it to at most 1.
return (LogLevel > 1).ToString() ?? "";
}
if (args.GetBool()) {
LogLevel = 3;
}
else {
// Equivalent to min(LogLevel, 1), so a level already at 0 stays at 0.
LogLevel = LogLevel < 1 ? LogLevel : 1;
}
}
else if (args.Is("LogSSHPacketsBytes")) {
if (args.IsGet()) {
return (LogLevel > 2).ToString() ?? "";
}
if (args.GetBool()) {
LogLevel = 3;
}
else {
// Writing false keeps packet headers, capping the level at 2 so hex dumps stop.
LogLevel = LogLevel < 2 ? LogLevel : 2;
}
}
else if (args.Is("LogSFTPPackets")) {
if (args.IsGet()) {
return (LogLevel > 1).ToString() ?? "";
}
if (args.GetBool()) {
LogLevel = 3;
}
else {
LogLevel = LogLevel < 1 ? LogLevel : 1;
}
}
else if (args.Is("LogSFTPFileData")) {
if (args.IsGet()) {
return LogSftpFileData.ToString() ?? "";
}
LogSftpFileData = args.GetBool();
}
else if (args.Is("LogDebug")) {
if (args.IsGet()) {
return GetLogDebug().ToString() ?? "";
}
SetLogDebug(args.GetBool());
}
else if (args.Is("ExpectRawSignature")) {
if (args.IsGet()) {
return ExpectRawSignature.ToString() ?? "";
}
ExpectRawSignature = args.GetBool();
}
else if (args.Is("UseBugCompatibleHMAC")) {
if (args.IsGet()) {
return UseBugCompatibleHmac.ToString() ?? "";
}
UseBugCompatibleHmac = args.GetBool();
}
else if (args.Is("SSHHostIP") && args.IsGet()) {
return GetRemoteHostIP();
}
else if (args.Is("SendEOFBeforeCloseChannel")) {
if (args.IsGet()) {
return SendEofBeforeClose.ToString() ?? "";
}
SendEofBeforeClose = args.GetBool();
}
else if (args.Is("IgnoreInvalidPackets")) {
if (args.IsGet()) {
return IgnoreInvalidPackets.ToString() ?? "";
}
IgnoreInvalidPackets = args.GetBool();
}
else if (args.Is("SSHKeepAliveInterval")) {
if (args.IsGet()) {
return KeepAliveInterval.ToString() ?? "";
}
KeepAliveInterval = args.GetInt();
}
else if (args.Is("SSHKeepAliveCountMax")) {
if (args.IsGet()) {
return KeepAliveCountMax.ToString() ?? "";
}
KeepAliveCountMax = args.GetInt();
}
else if (args.Is("MaxChannelCount")) {
if (args.IsGet()) {
return MaxChannelCount.ToString() ?? "";
}
MaxChannelCount = args.GetInt();
}
else if (args.Is("DefaultChannelIdleTimeout")) {
if (args.IsGet()) {
return DefaultChannelIdleTimeout.ToString() ?? "";
}
DefaultChannelIdleTimeout = args.GetInt();
}
else if (args.Is("LogLevel")) {
if (args.IsGet()) {
return LogLevel.ToString() ?? "";
}
LogLevel = args.GetInt();
}
else if (args.Is("AcceptData") && !BufferHelper.IsNullOrEmpty(args.GetIndex())) {
if (args.IsGet()) {
return GetChannel(args.GetIndex()).GetAcceptData().ToString() ?? "";
}
GetChannel(args.GetIndex()).SetAcceptData(args.GetBool());
}
else if (args.Is("SSHVersionPattern")) {
if (args.IsGet()) {
return VersionPattern;
}
// Stores the raw value without further handling; it is split on commas only when matched.
VersionPattern = args.GetRawValue();
}
else if (args.Is("MaxChannelDataLength") && !BufferHelper.IsNullOrEmpty(args.GetIndex())) {
if (args.IsGet()) {
return GetChannel(args.GetIndex()).GetMaxDataLength().ToString() ?? "";
}
GetChannel(args.GetIndex()).SetMaxDataLength(args.GetInt());
}
else if (args.Is("ChannelDataEOL") && !BufferHelper.IsNullOrEmpty(args.GetIndex())) {
if (args.IsGet()) {
return GetChannel(args.GetIndex()).GetDataEol();
}
GetChannel(args.GetIndex()).SetDataEol(args.GetValue());
}
else if (args.Is("ChannelDataEOLFound") && !BufferHelper.IsNullOrEmpty(args.GetIndex()) && args.IsGet()) {
return GetChannel(args.GetIndex()).GetDataEolFound().ToString() ?? "";
}
else if (args.Is("UseStrictKeyExchange")) {
if (args.IsGet()) {
return StrictKexMode.ToString() ?? "";
}
StrictKexMode = args.GetInt();
}
else if (args.Is("NegotiatedStrictKex") && args.IsGet()) {
return GetStrictKexNegotiated().ToString() ?? "";
}
else if (args.Is("MaskPublicKeys")) {
if (args.IsGet()) {
return MaskPublicKeys ? "True" : "False";
}
MaskPublicKeys = args.GetBool();
}
else if (args.Is("Interrupt") && args.IsGet()) {
InterruptSession();
}
else {
return base.GetOrSetConfig(args);
}
return "";
}

public void SetChannelRemoteId(string channelId, int remoteId) {
GetChannel(channelId).SetRemoteId(remoteId);
}

public void SendChannelData(string channelId, byte[] data) {
GetChannel(channelId).SendData(data);
}

public void SendChannelDataRange(string channelId, byte[] data, int offset, int length) {
GetChannel(channelId).SendDataRange(data, offset, length);
}

public void SendChannelString(string channelId, string text) {
SendChannelData(channelId, BufferHelper.GetBytes(text, GetEncoding()));
}

/// <summary>
/// With a positive timeout it blocks until the remote window allows all data to go out. With
/// timeout 0 it uses the non-blocking path, which throws 135 when it cannot progress.
/// </summary>
public void SendChannelDataWindowed(string channelId, byte[] data) {
SshChannel channel = GetChannel(channelId);
if (GetTimeout() > 0) {
SendChannelDataAll(channel, data);
}
else {
SendChannelDataSimple(channel, data);
}
}

public void CloseChannel(string channelId) {
CloseChannelInternal(GetChannel(channelId));
}

public bool VerifySignature(byte[] publicKey, byte[] signature, byte[] data) {
return VerifyPublicKeySignature(publicKey, "", signature, data);
}

public byte[] EncryptBytes(byte[] data, string algorithm) {
return CryptoHelper.Encrypt(data, algorithm);
}

public string DecryptToString(byte[] data, string algorithm) {
return CryptoHelper.DecryptString(data, algorithm);
}

public byte[] HashBytes(byte[] data, string algorithm, string key) {
return CryptoHelper.Hash(data, algorithm, key);
}

public string ToHexString(byte[] data) {
return CryptoHelper.ToHex(data);
}

public byte[] FromHexString(string hex) {
return CryptoHelper.FromHex(hex);
}

/// <summary>
/// An empty channel id sends the payload without a recipient field, for messages not bound to a
/// channel.
/// </summary>
public void SendRequest(string channelId, int messageType, byte[] payload) {
DataEventArgs packet = NewPacket((byte)messageType);
if (!channelId.Equals("")) {
SshChannel channel = GetChannel(channelId);
packet.WriteInt(channel.GetRemoteId());
}
packet.WriteBytes(payload);
SendPacket(packet);
}

/// <summary>
/// Queues all data when the window is exhausted or earlier data is still queued, so bytes stay in
/// order. Otherwise it sends one chunk and queues the rest. For example, 50000 bytes with a chunk
/// of 32768 sends 32768 and queues 17232.
/// </summary>
public void SendChannelPacket(string channelId, byte[] data) {
SshChannel channel = GetChannel(channelId);
if (channel.GetRemoteWindow() <= 0 || channel.HasQueuedData()) {
channel.QueueData(data, 0, data.Length);
return;
}
int size = channel.GetSendSize(data.Length, MaxPacketSize);
SendChannelDataChunk(channel, data, 0, size);
if (size < data.Length) {
channel.QueueData(data, size, data.Length - size);
}
}

public static DataEventArgs NewPacket(byte messageType) {
return CryptoHelper.CreatePacket(messageType);
}

/// <summary>
/// Two fixes for the SSH multiple-precision encoding. An input of more than one byte whose top bit
/// is set gains a leading zero: {0x80,0x01} becomes {0x00,0x80,0x01}. Otherwise, redundant leading
/// zeros are dropped while at least two bytes remain: {0,0,0x12,0x34} becomes {0x12,0x34}. A zero
/// stays before a byte of 0x80 or more, as in {0,0x85,0x01}.
/// </summary>
public static byte[] EncodeMpint(byte[] value) {
byte[] result = value;
int length = value.Length;
if (length > 1 && (value[0] & 255) >= 128) {
result = new byte[length + 1];
ScpIO.ArrayHelper.Copy(value, 0, result, 1, length);
return result;
}
int skip = 0;
for (; length - skip > 2 && value[skip] == 0 && (value[skip + 1] & 255) < 128; skip++) {}
if (skip > 0) {
result = new byte[length - skip];
ScpIO.ArrayHelper.Copy(value, skip, result, 0, result.Length);
}
return result;
}

/// <summary>
/// Hook for subclasses, run once at the end of construction.
/// </summary>
protected internal virtual void InitializeSession() {
}

protected internal void SendPacket(DataEventArgs packet) {
SendPacketEx(packet, false);
}

/// <summary>
/// Pass true for key-exchange messages, which must go out while KexState is below 4.
/// </summary>
protected internal void SendPacketEx(DataEventArgs packet, bool duringKex) {
SendPacketInternal(packet, duringKex, false);
}

protected internal virtual bool IsKexComplete() {
return KexState == 4;
}

/// <summary>
/// Packet data starts at offset 5 of the packet buffer, and GetLength counts those five reserved
/// bytes as part of payloadLength.
/// </summary>
protected internal void SendPacketInternal(DataEventArgs packet, bool duringKex, bool nonBlocking) {
lock (SyncRoot) {
// Only one packet is encoded at a time; a waiter relies on the NotifyAll issued when the previous
// send clears Sending.
while (Sending) {
WaitForEvent();
}
if (!duringKex) {
while (!IsKexComplete() || RenegotiationPending) {
// A non-blocking caller gets ErrorKeyReexchangeBlocked instead of waiting for the exchange to
// finish.
if (nonBlocking) {
throw new EngineException(ErrorKeyReexchangeBlocked, "would block, reason: key reExchange");
}
WaitForEvent();
if (!IsConnected()) {
throw new EngineException(ErrorDisconnected, "Encountered error while waiting for keyexchange done: remote end disconnected.");
}
}
}
// Sending is set under the lock, but encoding below runs outside it, so the flag alone keeps other
// senders out.
Sending = true;
}
try {
// Unwritten bytes from an earlier packet go out first so the byte stream stays in order. A failure
// clears Sending and rethrows.
FlushPendingOutput(nonBlocking);
}
catch (EngineException ex) {
Sending = false;
throw ex;
}
// Logged before compression and encryption, so the log shows the plaintext packet.
LogPacket(packet, true);
byte[] buffer = null;
int payloadLength = packet.GetLength();
int totalLength = 0;
int paddingLength = 0;
try {
// Compresses the payload after the five reserved bytes in pieces of at most 65530 bytes, deflating
// each piece until the deflater needs input, then finishing it. DeflateBuffer grows by 65536 bytes
// whenever it is full. The result is measured like the uncompressed payload, including the five
// reserved bytes.
if (Deflater != null) {
int compressed = 0;
if (!DeflateHeaderSent) {
ScpIO.ArrayHelper.Copy(ZlibHeader, 0, DeflateBuffer, 0, ZlibHeader.Length);
compressed += ZlibHeader.Length;
DeflateHeaderSent = true;
}
byte[] data = packet.GetBuffer();
int offset = 5;
int chunk = 0;
while (offset < payloadLength) {
Deflater.BeginChunk();
chunk = payloadLength - offset < 65530 ? payloadLength - offset : 65530;
Deflater.SetInput(data, offset, chunk);
do {
if (DeflateBuffer.Length == compressed) {
byte[] grown = new byte[compressed + BufferChunkSize];
ScpIO.ArrayHelper.Copy(DeflateBuffer, 0, grown, 0, compressed);
DeflateBuffer = grown;
}
Deflater.Deflate();
compressed += Deflater.ReadOutput(DeflateBuffer, compressed, DeflateBuffer.Length - compressed);
} while (!Deflater.NeedsInput());
compressed += Deflater.Finish(DeflateBuffer, compressed, DeflateBuffer.Length - compressed);
offset += chunk;
}
payloadLength = 5 + compressed;
}
// AEAD layout: length, padding length, payload and padding, then a 16-byte tag. The length field
// excludes itself and the tag. For a 37-byte payloadLength with 16-byte blocks, RoundUp(41,16)=48,
// so totalLength is 68, padding is 15 and the length field is 48. The added 4 keeps padding at
// least 4 bytes.
if (IsOutAead()) {
totalLength = 4 + BufferHelper.RoundUp(Math.Max(payloadLength + 4, 16), OutBlockSize) + 16;
paddingLength = totalLength - payloadLength - 16;
buffer = new byte[totalLength];
BufferHelper.WriteUInt32(totalLength - 4 - 16, buffer, 0, 4);
buffer[4] = (byte)paddingLength;
if (Deflater != null) {
ScpIO.ArrayHelper.Copy(DeflateBuffer, 0, buffer, 5, payloadLength - 5);
}
else {
packet.CopyTo(5, payloadLength - 5, buffer, 5);
}
// Padding bytes are random; they start right after the payload and stop before the tag.
CryptoEngine.FillRandom(buffer, totalLength - paddingLength - 16, paddingLength);
try {
// For cipher id 16 the four length bytes are encrypted in place by ChachaLength with the header
// key.
if (OutCipher.GetAlgorithmId() == 16) {
ChachaLength(buffer, 0, ClientCipherKeyIn, buffer, 0, false);
}
// For cipher id 15 the encrypted portion must be a whole number of 16-byte blocks.
if (OutCipher.GetAlgorithmId() == 15 && (totalLength - 4 - 16) % 16 != 0) {
throw new EngineException(ErrorPacketEncrypt, "Invalid packet.");
}
byte[] lengthBytes = new byte[4];
ScpIO.ArrayHelper.Copy(buffer, 0, lengthBytes, 0, 4);
// The four length bytes, as they stand in the buffer, and the current nonce are handed to the
// cipher before the body is encrypted. The result is copied back from offset 4, and the nonce is
// advanced afterward, so no two packets share a nonce value.
OutCipher.SetAeadNonce(ClientCipherKeyIn, 16, lengthBytes, true);
byte[] encrypted = OutCipher.EncryptAead(buffer, 4, totalLength - 4 - 16, true);
ScpIO.ArrayHelper.Copy(encrypted, 0, buffer, 4, encrypted.Length);
IncrementCounter(ClientCipherKeyIn);
}
catch (Exception ex) {
string message = "Packet encryption failed: " + EngineException.MessageOf(ex);
throw new EngineException(ErrorPacketEncrypt, message);
}
}
else {
// Encrypt-then-MAC pads so that everything after the length field is block aligned: for
// payloadLength 37, RoundUp(37,16)+4=52, giving padding 15. Otherwise the whole packet is aligned:
// RoundUp(41,16)=48 gives padding 11. In both cases the padding is at least 4 bytes.
if (OutEtm) {
totalLength = BufferHelper.RoundUp(Math.Max(payloadLength - 4 + 4, 12), OutBlockSize) + 4;
}
else {
totalLength = BufferHelper.RoundUp(Math.Max(payloadLength + 4, 16), OutBlockSize);
}
paddingLength = totalLength - payloadLength;
// Room for the MAC after the packet; its bytes are written only when a MAC is active.
buffer = new byte[totalLength + OutMacLength];
BufferHelper.WriteUInt32(totalLength - 4, buffer, 0, 4);
buffer[4] = (byte)paddingLength;
if (Deflater != null) {
ScpIO.ArrayHelper.Copy(DeflateBuffer, 0, buffer, 5, payloadLength - 5);
}
else {
packet.CopyTo(5, payloadLength - 5, buffer, 5);
}
CryptoEngine.FillRandom(buffer, totalLength - paddingLength, paddingLength);
// With encrypt-then-MAC the body is encrypted first, so the MAC below covers the clear length plus
// ciphertext.
if (OutCipher != null && OutEtm) {
CipherBlockTransform(ClientCipherKeyIn, buffer, 4, totalLength - 4, buffer, 4, false);
}
if (OutHmac != null) {
OutHmac.ResetHash();
// The HMAC input is the 4-byte sequence number followed by the packet bytes. UMAC instead uses the
// sequence number as an 8-byte nonce.
byte[] sequence = BufferHelper.IntToBytes(OutSequence);
OutHmac.HashUpdate(sequence, false);
OutHmac.HashUpdateRange(buffer, 0, totalLength, true);
ScpIO.ArrayHelper.Copy(OutHmac.GetHashValue(), 0, buffer, totalLength, OutMacLength);
}
else if (OutUmac != null) {
OutUmac.UmacUpdate(buffer, 0, totalLength);
OutUmac.UmacFinish(BufferHelper.LongToBytes(OutSequence));
ScpIO.ArrayHelper.Copy(OutUmac.GetUmacTag(), 0, buffer, totalLength, OutMacLength);
}
// Without encrypt-then-MAC the MAC covers plaintext, and the whole packet, including the length
// field, is encrypted afterward.
if (OutCipher != null && !OutEtm) {
CipherBlockTransform(ClientCipherKeyIn, buffer, 0, totalLength, buffer, 0, false);
}
}
}
catch (Exception ex) {
string message = "Error encrypting packet: " + EngineException.MessageOf(ex);
try {
Close(false, false);
}
finally {
lock (SyncRoot) {
Sending = false;
ThreadWaiter.NotifyAll(SyncRoot);
}
}
throw new EngineException(ex, ErrorPacketEncrypt, message);
}
// The write runs under the lock, so packets leave in sequence-number order.
lock (SyncRoot) {
EngineException wouldBlock = null;
try {
if (nonBlocking) {
SendRawPacket(buffer, totalLength + OutMacLength);
}
else {
WriteData(buffer, 0, totalLength + OutMacLength, 1);
}
}
catch (Exception ex) {
// Code 135 means SendRawPacket has already saved the unwritten tail in PendingOutput. The packet
// therefore counts as sent, and the error is rethrown only after the bookkeeping below.
if (ex is EngineException && ((EngineException)ex).ErrorCode() == 135) {
wouldBlock = (EngineException)ex;
}
else {
try {
Close(false, false);
}
finally {
Sending = false;
}
string message = "Error sending packet: " + EngineException.MessageOf(ex);
throw new EngineException(ex, ErrorSendFailed, message);
}
}
// Incremented once per packet even when the write would block, keeping the count equal to the
// peer's receive counter.
OutSequence++;
Sending = false;
// Only traffic after key exchange counts toward the rekey threshold; ReceiveBytes adds the
// incoming bytes.
if (KexState == 4) {
BytesSinceKex += totalLength;
}
if (wouldBlock != null) {
throw wouldBlock;
}
ThreadWaiter.NotifyAll(SyncRoot);
}
}

/// <summary>
/// The first caller sets InterruptPending and waits until no packet is being sent and no response
/// is awaited, then interrupts the connection. A caller arriving while an interrupt is pending
/// skips the wait.
/// </summary>
internal override void InterruptSession() {
if (!IsConnected()) {
return;
}
lock (SyncRoot) {
if (!InterruptPending) {
InterruptPending = true;
while (Sending || WaitingForResponse) {
WaitForEvent();
}
}
base.InterruptSession();
InterruptPending = false;
ThreadWaiter.NotifyAll(SyncRoot);
}
}

/// <summary>
/// Blocks until a declined packet is queued and returns the oldest. It throws ErrorDisconnected if
/// the connection drops while waiting. The finally block removes the head after the return value
/// has been read.
/// </summary>
protected internal DataEventArgs ReadPacket() {
lock (SyncRoot) {
while (PacketQueue.Count == 0) {
WaitForEvent();
if (!IsConnected()) {
string message = "Encountered error while waiting for packet: remote end disconnected.";
throw new EngineException(ErrorDisconnected, message);
}
}
try {
return (DataEventArgs)PacketQueue[0];
}
finally {
PacketQueue.RemoveAt(0);
}
}
}

/// <summary>
/// Disconnect payload: reason code, description and an empty language tag. It is sent with
/// SendPacket, so it waits for any key exchange in progress.
/// </summary>
protected internal void SendDisconnect(int reason, string description) {
LogInfo("Disconnecting: [" + reason.ToString() + "] " + description);
DataEventArgs packet = NewPacket(1);
packet.WriteInt(reason);
packet.WriteString(description);
packet.WriteString("");
SendPacket(packet);
}

protected internal void DisconnectAndClose(int reason, string description) {
SendDisconnect(reason, description);
Close(false, false);
}

/// <summary>
/// Wraps the public key blob in a NativeCertificate and delegates. An empty algorithm accepts
/// whichever name the signature carries.
/// </summary>
protected internal bool VerifyPublicKeySignature(byte[] publicKey, string algorithm, byte[] signature, byte[] data) {
return VerifySignatureBlob(new NativeCertificate(10, publicKey, "", ""), algorithm, signature, data);
}

/// <summary>
/// Unwraps an algorithm name and signature blob unless ExpectRawSignature is set. A given algorithm
/// must match the name found, or ErrorSignatureMismatch is thrown. SHA-1 is the default hash, and
/// the rsa-sha2 names choose SHA-256 or SHA-512.
/// </summary>
protected internal bool VerifySignatureBlob(NativeCertificate certificate, string algorithm, byte[] signature, byte[] data) {
DataEventArgs reader = new DataEventArgs(signature);
byte[] rawSignature = null;
string hashName;
if (ExpectRawSignature) {
rawSignature = signature;
}
else {
string found = reader.ReadString();
if (algorithm.Length > 0 && !algorithm.Equals(found)) {
string message = "Cannot verify signature: found public key algorithm \"" + found + "\" while parsing signature blob; expected \"" + algorithm + "\".";
throw new EngineException(ErrorSignatureMismatch, message);
}
if (algorithm.Length == 0) {
algorithm = found;
}
rawSignature = reader.ReadBytes();
}
hashName = "SHA1";
if (algorithm.Equals("rsa-sha2-256")) {
hashName = "SHA256";
}
else if (algorithm.Equals("rsa-sha2-512")) {
hashName = "SHA512";
}
// For key type 3 the hash follows the curve id. The two length-prefixed integers in the signature
// are each left-padded to the key size and concatenated, giving the fixed-width form
// CertSigner.Verify receives.
if (certificate.GetKeyType() == 3) {
EcdsaKey key = (EcdsaKey)PkcsCertificates.GetEcKey(certificate);
if (key.CurveId == 0) {
hashName = "SHA256";
}
else if (key.CurveId == 1) {
hashName = "SHA384";
}
else if (key.CurveId == 2) {
hashName = "SHA512";
}
DataEventArgs parts = new DataEventArgs(rawSignature);
ByteQueue2 joined = new ByteQueue2();
joined.Append(EcdsaKey.PadTo(parts.ReadBytes(), key.GetKeySize()));
joined.Append(EcdsaKey.PadTo(parts.ReadBytes(), key.GetKeySize()));
rawSignature = joined.ToArray();
}
return CertSigner.Verify(certificate, rawSignature, data, hashName);
}

/// <summary>
/// Drops one leading zero sign byte: {0x00,0xC3} becomes {0xC3}. Null gives null, and only the
/// first byte is checked.
/// </summary>
private static byte[] ToUnsignedBytes(Asn1Integer value) {
if (value == null) {
return null;
}
byte[] bytes = value.ToByteArray();
if (bytes[0] == 0) {
bytes = BufferHelper.SubArray(bytes, 1, bytes.Length - 1);
}
return bytes;
}

/// <summary>
/// Prepends a zero when the top bit is set, so the value reads as positive: {0x80} becomes
/// {0x00,0x80}.
/// </summary>
private static void WriteMpint(DataEventArgs packet, byte[] value) {
if (value[0] > 127) {
byte[] padded = new byte[value.Length + 1];
ScpIO.ArrayHelper.Copy(value, 0, padded, 1, value.Length);
padded[0] = 0;
value = padded;
}
packet.WriteBlob(value);
}

/// <summary>
/// Converts a key to library parameters: RSAParameters for type 1, an EC key object for type 3, an
/// Edwards key for type 4 and DSAParameters otherwise. When publicOnly is false, an unavailable
/// private key, including one whose getter throws, yields null. Null is also returned when neither
/// half exists.
/// </summary>
public static object ToAsymmetricParameters(NativeCertificate certificate, bool publicOnly) {
if (certificate.GetKeyType() == 1) {
IChannelBinding privateKey = null;
if (!publicOnly) {
try {
privateKey = (IChannelBinding)certificate.GetPrivateKey();
}
catch(Exception) {}
if (privateKey == null) {
return null;
}
}
IHostKeyProvider publicKey = (IHostKeyProvider)certificate.GetPublicKey();
if (privateKey == null && publicKey == null) {
return null;
}
RSAParameters parameters = default(RSAParameters);
if (publicKey != null) {
parameters.Modulus = ToUnsignedBytes(publicKey.GetModulus());
parameters.Exponent = ToUnsignedBytes(publicKey.GetPublicExponent());
}
// Private-key values override the public modulus, and the CRT fields are filled only when the
// private key exposes them.
if (privateKey != null) {
parameters.Modulus = ToUnsignedBytes(privateKey.GetModulus());
parameters.D = ToUnsignedBytes(privateKey.GetPrivateExponent());
if (privateKey is IPacketChannel) {
IPacketChannel fullKey = (IPacketChannel)privateKey;
parameters.Exponent = ToUnsignedBytes(fullKey.GetPublicExponent());
parameters.P = ToUnsignedBytes(fullKey.GetPrimeP());
parameters.Q = ToUnsignedBytes(fullKey.GetPrimeQ());
parameters.DP = ToUnsignedBytes(fullKey.GetPrimeExponentP());
parameters.DQ = ToUnsignedBytes(fullKey.GetPrimeExponentQ());
parameters.InverseQ = ToUnsignedBytes(fullKey.GetCrtCoefficient());
}
}
return parameters;
}
if (certificate.GetKeyType() == 3) {
IKeyPairProvider ecPrivate = null;
if (!publicOnly) {
try {
ecPrivate = (IKeyPairProvider)certificate.GetPrivateKey();
}
catch(Exception) {}
if (ecPrivate == null) {
return null;
}
}
ISshSession ecPublic = (ISshSession)certificate.GetPublicKey();
if (ecPrivate == null && ecPublic == null) {
return null;
}
return PkcsCertificates.ToEcKey(ecPrivate, ecPublic);
}
if (certificate.GetKeyType() == 4) {
EdwardsPrivateKey edPrivate = null;
if (!publicOnly) {
try {
edPrivate = (EdwardsPrivateKey)certificate.GetPrivateKey();
}
catch(Exception) {}
if (edPrivate == null) {
return null;
}
}
EdwardsPublicKey edPublic = (EdwardsPublicKey)certificate.GetPublicKey();
if (edPrivate == null && edPublic == null) {
return null;
}
return PkcsCertificates.ToEdKey(edPrivate, edPublic);
}
IKeyProvider dsaPrivate = null;
if (!publicOnly) {
try {
dsaPrivate = (IKeyProvider)certificate.GetPrivateKey();
}
catch(Exception) {}
if (dsaPrivate == null) {
return null;
}
}
IKeyMaterialProvider dsaPublic = (IKeyMaterialProvider)certificate.GetPublicKey();
if (dsaPrivate == null && dsaPublic == null) {
return null;
}
DSAParameters dsaParameters;
dsaParameters = default(DSAParameters);
IResourceProvider domain = null;
if (dsaPublic != null) {
dsaParameters.Y = ToUnsignedBytes(dsaPublic.GetY());
domain = dsaPublic.GetParams();
}
if (dsaPrivate != null) {
dsaParameters.X = ToUnsignedBytes(dsaPrivate.GetX());
if (dsaPublic == null) {
domain = dsaPrivate.GetParams();
}
}
// Domain parameters come from the public key when present, otherwise from the private key.
if (domain != null) {
dsaParameters.P = ToUnsignedBytes(domain.GetP());
dsaParameters.G = ToUnsignedBytes(domain.GetG());
dsaParameters.Q = ToUnsignedBytes(domain.GetQ());
}
return dsaParameters;
}

/// <summary>
/// Signs data with HostKeyCertificate and writes a length-prefixed signature. Certificate algorithm
/// names are reduced to their base names, and RSA uses SHA-256 or SHA-512 when asked. Elliptic keys
/// take their name and hash from the curve id. Any failure becomes ErrorSigning.
/// </summary>
protected internal void SignData(DataEventArgs packet, byte[] data, string algorithm) {
try {
byte[] signature = null;
string hashName = "SHA1";
if (algorithm.Equals("ssh-rsa-cert-v01@openssh.com")) {
algorithm = "ssh-rsa";
}
else if (algorithm.Equals("rsa-sha2-256-cert-v01@openssh.com") || algorithm.Equals("rsa-sha2-256")) {
hashName = "SHA256";
algorithm = "rsa-sha2-256";
}
else if (algorithm.Equals("rsa-sha2-512-cert-v01@openssh.com") || algorithm.Equals("rsa-sha2-512")) {
hashName = "SHA512";
algorithm = "rsa-sha2-512";
}
string signatureName = "";
if (HostKeyCertificate.GetKeyType() == 1) {
if (!BufferHelper.IsNullOrEmpty(algorithm)) {
signatureName = algorithm;
}
else {
signatureName = "ssh-rsa";
}
}
else if (HostKeyCertificate.GetKeyType() == 3 || HostKeyCertificate.GetKeyType() == 4) {
EcdsaKey key;
if (HostKeyCertificate.GetKeyType() == 3) {
key = (EcdsaKey)PkcsCertificates.GetEcKey(HostKeyCertificate);
}
else {
key = (EcdsaKey)PkcsCertificates.GetEdKey(HostKeyCertificate);
}
if (key.CurveId == 0) {
signatureName = "ecdsa-sha2-nistp256";
hashName = "SHA256";
}
else if (key.CurveId == 1) {
signatureName = "ecdsa-sha2-nistp384";
hashName = "SHA384";
}
else if (key.CurveId == 2) {
signatureName = "ecdsa-sha2-nistp521";
hashName = "SHA512";
}
else if (key.CurveId == 3) {
signatureName = "ssh-ed25519";
}
else if (key.CurveId == 4) {
signatureName = "ssh-ed448";
}
}
else if (!BufferHelper.IsNullOrEmpty(algorithm)) {
signatureName = algorithm;
}
else {
signatureName = "ssh-dss";
}
signature = CertSigner.Sign(HostKeyCertificate, data, hashName);
// For key type 3 the raw signature is split into two equal halves, and each is encoded as a
// multiple-precision integer.
if (HostKeyCertificate.GetKeyType() == 3) {
DataEventArgs parts = new DataEventArgs();
int half = signature.Length / 2;
parts.WriteBlob(EncodeMpint(BufferHelper.SubArray(signature, 0, half)));
parts.WriteBlob(EncodeMpint(BufferHelper.SubArray(signature, half, half)));
signature = parts.ToArray();
}
// Outer length equals the name length plus the signature length plus 8 for the two inner length
// prefixes. With "rsa-sha2-256" and a 256-byte signature it is 12+256+8=276.
packet.WriteInt(signatureName.Length + signature.Length + 8);
packet.WriteString(signatureName);
packet.WriteBlob(signature);
}
catch (Exception ex) {
string message = "Cannot sign data: " + EngineException.MessageOf(ex);
throw new EngineException(ErrorSigning, message);
}
}

/// <summary>
/// Data message 94 carries the recipient id and the data as a length-prefixed string. The remote
/// window is reduced only after the send succeeds, and activity pushes back the idle deadline.
/// </summary>
protected internal virtual void SendChannelDataChunk(SshChannel channel, byte[] data, int offset, int length) {
DataEventArgs packet = NewPacket(94);
packet.WriteInt(channel.GetRemoteId());
packet.WriteBlobRange(data, offset, length);
SendPacket(packet);
channel.ConsumeRemoteWindow(length);
if (channel.GetIdleTimeout() > 0) {
channel.SetIdleDeadline(ScpIO.ArrayHelper.NowMillis() + channel.GetIdleTimeout() * MillisPerSecond);
}
}

/// <summary>
/// Blocking sender. It waits while the remote window is 0 and throws ErrorDisconnected if the
/// connection or channel closes meanwhile. Each chunk is sized and sent under the lock, and the
/// loop stops once every byte has been sent.
/// </summary>
protected internal virtual void SendChannelDataWindow(SshChannel channel, byte[] data, int offset, int length) {
int sent = 0;
int size = 0;
while (sent < length) {
while (channel.GetRemoteWindow() == 0) {
WaitForEvent();
if (!IsConnected() || channel.IsClosed()) {
string message = "Cannot send channel data: remote end disconnected before adjusting window.";
throw new EngineException(ErrorDisconnected, message);
}
}
lock (SyncRoot) {
size = channel.GetSendSize(length - sent, MaxPacketSize);
SendChannelDataChunk(channel, data, offset + sent, size);
sent += size;
}
}
}

protected internal void SendChannelDataAll(SshChannel channel, byte[] data) {
SendChannelDataWindow(channel, data, 0, data.Length);
}

protected internal void SendChannelDataSimple(SshChannel channel, byte[] data) {
SendChannelDataCore(channel, data, 0, data.Length);
}

/// <summary>
/// Non-blocking sender. Progress is kept in the channel's BytesSent, so after a 135 the caller can
/// see how much went out. It raises 135 with BlockKex during key exchange, with BlockWindow when
/// the window is 0, and with BlockSend when the socket would block.
/// </summary>
protected internal void SendChannelDataCore(SshChannel channel, byte[] data, int offset, int length) {
channel.SetBytesSent(0);
if (!channel.IsWritable()) {
throw new EngineException(135, "The channel is blocked. Please try to send later.");
}
while (channel.GetBytesSent() < length) {
if (!IsKexComplete()) {
channel.SetBlockFlags(channel.GetBlockFlags() | BlockKex);
throw new EngineException(135, "The channel key-reexchange is started. Please try to send later.");
}
if (channel.GetRemoteWindow() == 0) {
channel.SetBlockFlags(channel.GetBlockFlags() | BlockWindow);
throw new EngineException(135, "The channel's remote window is 0. Please try to send later.");
}
int size = channel.GetSendSize(length - channel.GetBytesSent(), MaxPacketSize);
DataEventArgs packet = NewPacket(94);
packet.WriteInt(channel.GetRemoteId());
packet.WriteBlobRange(data, offset + channel.GetBytesSent(), size);
try {
SendPacketInternal(packet, false, true);
}
catch (EngineException ex) {
// On 135 the packet already sits in PendingOutput, so its bytes count as sent before the error is
// rethrown.
if (ex.ErrorCode() == 135) {
channel.ConsumeRemoteWindow(size);
channel.SetBytesSent(channel.GetBytesSent() + size);
channel.SetBlockFlags(channel.GetBlockFlags() | BlockSend);
}
else {
if (ex.ErrorCode() == ErrorKeyReexchangeBlocked) {
channel.SetBlockFlags(channel.GetBlockFlags() | BlockKex);
throw new EngineException(135, "Operation would block");
}
if (ex.ErrorCode() == ErrorOperationWouldBlock) {
channel.SetBlockFlags(channel.GetBlockFlags() | BlockSend);
throw new EngineException(135, "Operation would block.");
}
}
throw ex;
}
channel.ConsumeRemoteWindow(size);
channel.SetBytesSent(channel.GetBytesSent() + size);
}
}

/// <summary>
/// Writes directly to the socket. On a would-block error it marks every channel BlockSend and saves
/// the unwritten tail, starting at GetBytesWritten, in PendingOutput before rethrowing.
/// </summary>
protected internal void SendRawPacket(byte[] buffer, int length) {
try {
Write(buffer, 0, length);
}
catch (EngineException ex) {
if (ex.ErrorCode() == 135) {
IEnumerator keys = ThreadWaiter.Keys(ChannelTable);
while (keys.MoveNext()) {
SshChannel channel = (SshChannel)ThreadWaiter.Get(ChannelTable, keys.Current);
channel.SetBlockFlags(channel.GetBlockFlags() | BlockSend);
}
PendingOutput.AppendRange(buffer, GetBytesWritten(), length - GetBytesWritten());
}
throw ex;
}
}

/// <summary>
/// Reads packets until one has a type in types. Any other packet goes to HandleMessage, and an
/// empty types array returns the first packet read. The finally block clears WaitingForResponse and
/// wakes waiters such as InterruptSession, even when ReadPacket throws.
/// </summary>
protected internal DataEventArgs WaitForResponse(byte[] types) {
WaitingForResponse = true;
DataEventArgs packet = null;
lock (SyncRoot) {
try {
while (WaitingForResponse) {
packet = ReadPacket();
if (packet != null) {
for (int i = 0; i < types.Length && WaitingForResponse; i++) {
WaitingForResponse = !(GetMessageType(packet) == types[i]);
}
if (types.Length == 0) {
WaitingForResponse = false;
}
if (WaitingForResponse) {
HandleMessage(packet);
}
}
}
} finally {
WaitingForResponse = false;
ThreadWaiter.NotifyAll(SyncRoot);
}
}
return packet;
}

protected internal DataEventArgs WaitForByte(byte type) {
return WaitForResponse(new byte[]{type});
}

protected internal DataEventArgs SendAndWait(DataEventArgs packet, byte type) {
return SendAndWaitBytes(packet, new byte[]{type});
}

/// <summary>
/// Sending and waiting happen under the same lock acquisition.
/// </summary>
protected internal DataEventArgs SendAndWaitBytes(DataEventArgs packet, byte[] types) {
lock (SyncRoot) {
SendPacket(packet);
return WaitForResponse(types);
}
}

/// <summary>
/// Starts the connection over. It clears ciphers, MACs, compression, sequence numbers, exchange
/// values, channels and queued packets, then connects, exchanges version lines and runs a full key
/// exchange. Version lines must come before any binary packet, which sets that order.
/// </summary>
protected internal virtual void ResetKeyState() {
AuthenticationComplete = false;
if (EmptyBytes.FipsMode && MaxWindowLimit > 4096) {
MaxWindowLimit = 4096;
}
OutSequence = 0;
InSequence = 0;
OutCipher = null;
InCipher = null;
OutChachaHeaderKey = null;
InChachaHeaderKey = null;
OutHmac = null;
InHmac = null;
InEtm = false;
OutEtm = false;
OutMacLength = 0;
InMacLength = 0;
InMacIndex = 0;
DeflateBuffer = EmptyBytes.Empty;
InflateBuffer = EmptyBytes.Empty;
InMac = EmptyBytes.Empty;
Deflater = null;
Inflater = null;
DeflateHeaderSent = false;
InflateHeaderRead = false;
ReadState = 0;
InPacketLength = 0;
InRead = 0;
InDecrypted = 0;
OutBlockSize = MinBlockSize;
InBlockSize = MinBlockSize;
DhPrime = null;
DhGenerator = null;
DhPrivateValue = null;
ClientDhPublic = null;
ServerDhPublic = null;
SessionId = null;
ExchangeHasher = new CryptoEngine();
ExchangeHash = null;
FirstExchangeHash = null;
LocalVersion = "";
LocalVersionSuffix = "";
LocalKexInit = null;
RemoteKexInit = null;
HostKeyBlob = null;
NextChannelIndex = 0;
ChannelTable.Clear();
PacketQueue.Clear();
KexCount = 0;
ServerSignatureAlgorithms = "";
ExtInfoSupported = false;

StartConnection();
ExchangeVersions();
RenegotiateKeys();
}

/// <summary>
/// Sends our line, then reads lines until one starts with "SSH-" or 65536 characters have built up.
/// Earlier lines are kept with their line endings and passed along with the last line to
/// SetLocalVersion. Only the last line is checked against VersionPattern. Line mode is then
/// switched off so binary packets can be parsed.
/// </summary>
protected internal void ExchangeVersions() {
SetRemoteVersion(RemoteVersion);
LogInfo("Sending local version: \"" + RemoteVersion + "\".");
WriteLine(RemoteVersion);
string line = null;
string received = "";
while (true) {
line = ReadLine(DefaultPacketChunk);
received += line;
if (line.StartsWith("SSH-", StringComparison.Ordinal) || received.Length >= BufferChunkSize) {
break;
}
received += LineEnding;
}
if (!IsRemoteVersionValid(line, VersionPattern)) {
string message = "Unrecognized remote SSH version string format: " + line;
EngineException error = new EngineException(ErrorVersionFormat, message);
if (FailOnBadVersion) {
throw error;
}
ReportError(error);
}
LogInfo("Read remote version string: \"" + line + "\".");
SetLocalVersion(received);
SetLineMode(false);
SetLineTerminator(EmptyBytes.Empty);
}

/// <summary>
/// Builds KEXINIT: 16 random cookie bytes, the kex and host key lists, then the same cipher, MAC
/// and compression lists for both directions. Two empty language lists, a false guessed-packet flag
/// and a zero reserved field follow. The payload from offset 5 is recorded for the exchange hash,
/// and KexState returns to 0.
/// </summary>
protected internal void SendKexInit() {
LogInfo("Preparing algorithm negotiation.");
ResetKerberos();
string kexList = GetKexListString() + (IsClient() && OfferExtInfo ? ",ext-info-c" : "");
// The strict-kex marker is offered only on the first exchange and only when the mode is not 0.
if (KexCount == 0 && StrictKexMode != 0) {
kexList += IsClient() ? ",kex-strict-c-v00@openssh.com" : ",kex-strict-s-v00@openssh.com";
}
string hostKeyList = GetPublicKeyAlgorithms();
string cipherList = GetCipherAlgorithms();
string macList = GetMacAlgorithms();
DataEventArgs packet = NewPacket(20);
packet.WriteRandomBytes(16);
packet.WriteString(kexList);
packet.WriteString(hostKeyList);
packet.WriteString(cipherList);
packet.WriteString(cipherList);
packet.WriteString(macList);
packet.WriteString(macList);
packet.WriteString(BufferHelper.JoinArray(CompressionAlgorithms, ","));
packet.WriteString(BufferHelper.JoinArray(CompressionAlgorithms, ","));
packet.WriteString("");
packet.WriteString("");
packet.WriteBoolean(false);
packet.WriteBlob(EmptyBytes.Empty);
SetClientKexInit(packet.ToArrayFrom(5));
KexState = 0;
LogInfo("Sending local enabled algorithm list.");
LogAlgorithms(true, BufferHelper.Split(kexList, ",", true), BufferHelper.Split(hostKeyList, ",", true), BufferHelper.Split(cipherList, ",", true), BufferHelper.Split(macList, ",", true), CompressionAlgorithms);
SendPacketEx(packet, true);
}

/// <summary>
/// Disposes the previous GSS context and starts a fresh one, so tokens from an earlier exchange are
/// not reused.
/// </summary>
private void ResetKerberos() {
KerberosClientToken = null;
KerberosServerToken = null;
if (KerberosState != null) {
KerberosState.CloseKerberos();
KerberosState = new KerberosClient();
}
}

/// <summary>
/// Stores the bytes as HostKeyBlob, the value the exchange hash writes after the two KEXINIT
/// payloads.
/// </summary>
public void SetSessionIdBytes(byte[] value) {
HostKeyBlob = value;
}

public Asn1Integer GetDhPrivate() {
return ClientDhPublic;
}

public Asn1Integer GetDhServerPublic() {
return ServerDhPublic;
}

public Asn1Integer GetSessionIdValue() {
return SessionId;
}

/// <summary>
/// Parses hex into DhPrivateValue and recomputes the value passed to SetSharedKey. DhGenerator and
/// DhPrime must already be set.
/// </summary>
public void SetDhPublicFromString(string hex) {
SetDhPublicValue(new Asn1Integer(hex, 16));
}

public string GetDhPublicString() {
if (DhPrivateValue == null) {
return "";
}
return DhPrivateValue.ToRadixString(16);
}

/// <summary>
/// Picks the DH group and exchange-hash algorithm from the negotiated kex name, generates a key
/// pair of keyBits size, stores the first element as DhPrivateValue and passes the second to
/// SetSharedKey. Cryptographic failures become ErrorKeySetup.
/// </summary>
public void GenerateDhKeys() {
int keyBits = 0;
try {
if (KexAlgorithmName.Equals(SshAlgorithms.GroupOneSha1Kex)) {
// Fixed prime for this named group, with generator 2, a 1024-bit size and SHA-1 hashing.
DhPrime = new Asn1Integer("FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74020BBEA63B139B22514A08798E3404DDEF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7EDEE386BFB5A899FA5AE9F24117C4B1FE649286651ECE65381FFFFFFFFFFFFFFFF", 16);
DhGenerator = new Asn1Integer("2", 10);
keyBits = 1024;
ExchangeHasher.SetHashAlgorithm("SHA1");
}
else if (KexAlgorithmName.Equals(SshAlgorithms.GroupFourteenSha1Kex) || KexAlgorithmName.Equals(SshAlgorithms.GssGroup14Sha1WithOid)) {
// Fixed 2048-bit prime shared by the plain and GSS names of this group, hashed with SHA-1.
DhPrime = new Asn1Integer("FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74020BBEA63B139B22514A08798E3404DDEF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7EDEE386BFB5A899FA5AE9F24117C4B1FE649286651ECE45B3DC2007CB8A163BF0598DA48361C55D39A69163FA8FD24CF5F83655D23DCA3AD961C62F356208552BB9ED529077096966D670C354E4ABC9804F1746C08CA18217C32905E462E36CE3BE39E772C180E86039B2783A2EC07A28FB5C55DF06F4C52C9DE2BCBF6955817183995497CEA956AE515D2261898FA051015728E5A8AACAA68FFFFFFFFFFFFFFFF", 16);
DhGenerator = new Asn1Integer("2", 10);
keyBits = 2048;
ExchangeHasher.SetHashAlgorithm("SHA1");
}
else if (KexAlgorithmName.Equals(SshAlgorithms.GroupFourteenSha256Kex) || KexAlgorithmName.Equals(SshAlgorithms.GssGroup14Sha256WithOid)) {
// Same prime as the SHA-1 variant, with SHA-256 hashing.
DhPrime = new Asn1Integer("FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74020BBEA63B139B22514A08798E3404DDEF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7EDEE386BFB5A899FA5AE9F24117C4B1FE649286651ECE45B3DC2007CB8A163BF0598DA48361C55D39A69163FA8FD24CF5F83655D23DCA3AD961C62F356208552BB9ED529077096966D670C354E4ABC9804F1746C08CA18217C32905E462E36CE3BE39E772C180E86039B2783A2EC07A28FB5C55DF06F4C52C9DE2BCBF6955817183995497CEA956AE515D2261898FA051015728E5A8AACAA68FFFFFFFFFFFFFFFF", 16);
DhGenerator = new Asn1Integer("2", 10);
keyBits = 2048;
ExchangeHasher.SetHashAlgorithm("SHA256");
}
else if (KexAlgorithmName.Equals(SshAlgorithms.GroupSixteenSha512Kex) || KexAlgorithmName.Equals(SshAlgorithms.GssGroup16Sha512WithOid)) {
// Fixed 4096-bit prime, used for both the plain and GSS names, hashed with SHA-512.
DhPrime = new Asn1Integer("FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74020BBEA63B139B22514A08798E3404DDEF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7EDEE386BFB5A899FA5AE9F24117C4B1FE649286651ECE45B3DC2007CB8A163BF0598DA48361C55D39A69163FA8FD24CF5F83655D23DCA3AD961C62F356208552BB9ED529077096966D670C354E4ABC9804F1746C08CA18217C32905E462E36CE3BE39E772C180E86039B2783A2EC07A28FB5C55DF06F4C52C9DE2BCBF6955817183995497CEA956AE515D2261898FA051015728E5A8AAAC42DAD33170D04507A33A85521ABDF1CBA64ECFB850458DBEF0A8AEA71575D060C7DB3970F85A6E1E4C7ABF5AE8CDB0933D71E8C94E04A25619DCEE3D2261AD2EE6BF12FFA06D98A0864D87602733EC86A64521F2B18177B200CBBE117577A615D6C770988C0BAD946E208E24FA074E5AB3143DB5BFCE0FD108E4B82D120A92108011A723C12A787E6D788719A10BDBA5B2699C327186AF4E23C1A946834B6150BDA2583E9CA2AD44CE8DBBBC2DB04DE8EF92E8EFC141FBECAA6287C59474E6BC05D99B2964FA090C3A2233BA186515BE7ED1F612970CEE2D7AFB81BDD762170481CD0069127D5B05AA993B4EA988D8FDDC186FFB7DC90A6C08F4DF435C934063199FFFFFFFFFFFFFFFF", 16);
DhGenerator = new Asn1Integer("2", 10);
keyBits = 4096;
ExchangeHasher.SetHashAlgorithm("SHA512");
}
else if (KexAlgorithmName.Equals(SshAlgorithms.GroupEighteenSha512Kex)) {
// Fixed 8192-bit prime hashed with SHA-512.
DhPrime = new Asn1Integer("FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74020BBEA63B139B22514A08798E3404DDEF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7EDEE386BFB5A899FA5AE9F24117C4B1FE649286651ECE45B3DC2007CB8A163BF0598DA48361C55D39A69163FA8FD24CF5F83655D23DCA3AD961C62F356208552BB9ED529077096966D670C354E4ABC9804F1746C08CA18217C32905E462E36CE3BE39E772C180E86039B2783A2EC07A28FB5C55DF06F4C52C9DE2BCBF6955817183995497CEA956AE515D2261898FA051015728E5A8AAAC42DAD33170D04507A33A85521ABDF1CBA64ECFB850458DBEF0A8AEA71575D060C7DB3970F85A6E1E4C7ABF5AE8CDB0933D71E8C94E04A25619DCEE3D2261AD2EE6BF12FFA06D98A0864D87602733EC86A64521F2B18177B200CBBE117577A615D6C770988C0BAD946E208E24FA074E5AB3143DB5BFCE0FD108E4B82D120A92108011A723C12A787E6D788719A10BDBA5B2699C327186AF4E23C1A946834B6150BDA2583E9CA2AD44CE8DBBBC2DB04DE8EF92E8EFC141FBECAA6287C59474E6BC05D99B2964FA090C3A2233BA186515BE7ED1F612970CEE2D7AFB81BDD762170481CD0069127D5B05AA993B4EA988D8FDDC186FFB7DC90A6C08F4DF435C93402849236C3FAB4D27C7026C1D4DCB2602646DEC9751E763DBA37BDF8FF9406AD9E530EE5DB382F413001AEB06A53ED9027D831179727B0865A8918DA3EDBEBCF9B14ED44CE6CBACED4BB1BDB7F1447E6CC254B332051512BD7AF426FB8F401378CD2BF5983CA01C64B92ECF032EA15D1721D03F482D7CE6E74FEF6D55E702F46980C82B5A84031900B1C9E59E7C97FBEC7E8F323A97A7E36CC88BE0F1D45B7FF585AC54BD407B22B4154AACC8F6D7EBF48E1D814CC5ED20F8037E0A79715EEF29BE32806A1D58BB7C5DA76F550AA3D8A1FBFF0EB19CCB1A313D55CDA56C9EC2EF29632387FE8D76E3C0468043E8F663F4860EE12BF2D5B0B7474D6E694F91E6DBE115974A3926F12FEE5E438777CB6A932DF8CD8BEC4D073B931BA3BC832B68D9DD300741FA7BF8AFC47ED2576F6936BA424663AAB639C5AE4F5683423B4742BF1C978238F16CBE39D652DE3FDB8BEFC848AD922222E04A4037C0713EB57A81A23F0C73473FC646CEA306B4BCBC8862F8385DDFA9D4B7FA2C087E879683303ED5BDD3A062B3CF5B3A278A66D2A13F83F44F82DDF310EE074AB6A364597E899A0255DC164F31CC50846851DF9AB48195DED7EA1B1D510BD7EE74D73FAF36BC31ECFA268359046F4EB879F924009438B481C6CD7889A002ED5EE382BC9190DA6FC026E479558E4475677E9AA9E3050E2765694DFC81F56E880B96E7160C980DD98EDD3DFFFFFFFFFFFFFFFFF", 16);
DhGenerator = new Asn1Integer("2", 10);
keyBits = 8192;
ExchangeHasher.SetHashAlgorithm("SHA512");
}
else if (KexAlgorithmName.Equals(SshAlgorithms.GexSha1Kex) || KexAlgorithmName.Equals(SshAlgorithms.GexSha256Kex) || KexAlgorithmName.Equals(SshAlgorithms.GssGexSha1WithOid)) {
// Group exchange picks the first DhKeySizes entry at least InitialWindowSize; with the default
// 2048, that is the first entry of 2048 or more. If none qualifies, a request below 1024 takes the
// first entry and anything else takes the last. FIPS mode then steps down until the size is at
// most 4096.
int groupIndex = -1;
for (int i = 0; i < SshAlgorithms.DhKeySizes.Length; i++) {
if (SshAlgorithms.DhKeySizes[i] >= InitialWindowSize) {
groupIndex = i;
break;
}
}
if (groupIndex < 0) {
if (InitialWindowSize < 1024) {
groupIndex = 0;
}
else {
groupIndex = SshAlgorithms.DhKeySizes.Length - 1;
}
}
while (EmptyBytes.FipsMode && SshAlgorithms.DhKeySizes[groupIndex] > 4096) {
groupIndex -= 1;
}
DhPrime = new Asn1Integer(SshAlgorithms.DhPrimeHexList[groupIndex], 16);
DhGenerator = new Asn1Integer("2", 10);
keyBits = DhPrime.BitLength();
try {
if (KexAlgorithmName.Equals(SshAlgorithms.GexSha256Kex)) {
ExchangeHasher.SetHashAlgorithm("SHA256");
}
else {
ExchangeHasher.SetHashAlgorithm("SHA1");
}
}
catch (CryptographicException ex) {
string message = "Cannot set diffie-hellman group: " + EngineException.MessageOf(ex);
throw new EngineException(ErrorDhGroup, message);
}
}
Asn1Integer[] keyPair = CryptoEngine.GenerateDhKeyPair(DhGenerator, DhPrime, keyBits);
DhPrivateValue = keyPair[0];
SetSharedKey(keyPair[1]);
}
catch (CryptographicException ex) {
string message = "Cannot generate X: " + EngineException.MessageOf(ex);
throw new EngineException(ErrorKeySetup, message);
}
}

public void SetDhPublicValue(Asn1Integer value) {
DhPrivateValue = value;
SetSharedKey(DhGenerator.ModPow(DhPrivateValue, DhPrime));
}

/// <summary>
/// Records the peer's raw KEXINIT, skips the 16-byte cookie, and reads eight name lists. It
/// negotiates each category with local preference first, throwing ErrorNegotiation when one has no
/// match. AEAD ciphers skip MAC negotiation and use "none". The two language lists are read and
/// ignored.
/// </summary>
protected internal virtual void ReadKexInit(DataEventArgs packet) {
LogInfo("Reading remote enabled algorithm list.");
SetServerKexInit(packet.ToArray());
packet.Skip(16);
string[] kexList = BufferHelper.SplitList(packet.ReadString(), ",");
string[] hostKeyList = BufferHelper.SplitList(packet.ReadString(), ",");
string[] clientCiphers = BufferHelper.SplitList(packet.ReadString(), ",");
string[] serverCiphers = BufferHelper.SplitList(packet.ReadString(), ",");
string[] clientMacs = BufferHelper.SplitList(packet.ReadString(), ",");
string[] serverMacs = BufferHelper.SplitList(packet.ReadString(), ",");
string[] clientCompression = BufferHelper.SplitList(packet.ReadString(), ",");
string[] serverCompression = BufferHelper.SplitList(packet.ReadString(), ",");
// Only the client-to-server lists are logged.
LogAlgorithms(false, kexList, hostKeyList, clientCiphers, clientMacs, clientCompression);
ExtInfoSupported = BufferHelper.ContainsItem(kexList, "ext-info-c");
KexAlgorithmName = NegotiateOrFail(BufferHelper.SplitList(GetKexListString(), ","), kexList, "key exchange");
ServerHostKeyName = NegotiateOrFail(GetHostKeyList(), hostKeyList, "server host key");
ClientCipherName = NegotiateOrFail(GetCipherList(), clientCiphers, "client encryption");
ServerCipherName = NegotiateOrFail(GetCipherList(), serverCiphers, "server encryption");
if (IsAeadCipher(ClientCipherName)) {
ClientMacName = "none";
}
else {
ClientMacName = NegotiateOrFail(GetMacList(), clientMacs, "client MAC");
}
if (IsAeadCipher(ServerCipherName)) {
ServerMacName = "none";
}
else {
ServerMacName = NegotiateOrFail(GetMacList(), serverMacs, "server MAC");
}
ClientCompressionName = NegotiateOrFail(CompressionAlgorithms, clientCompression, "client compression");
ServerCompressionName = NegotiateOrFail(CompressionAlgorithms, serverCompression, "server compression");
// On the first exchange, records whether the peer offered the opposite role's strict-kex marker
// and applies StrictKexMode. For the client, mode 2 checks the server-side cipher and MAC names;
// for the server, it checks the client-side ones.
if (KexCount == 0 && StrictKexMode != 0) {
StrictKexRemote = BufferHelper.ContainsItem(kexList, IsClient() ? "kex-strict-s-v00@openssh.com" : "kex-strict-c-v00@openssh.com");
if (StrictKexRemote) {
LogInfo("Remote host supports strict kex.");
}
else {
LogInfo("Remote host does not support strict kex.");
if (StrictKexMode == 2) {
string cipher = IsClient() ? ServerCipherName : ClientCipherName;
string mac = IsClient() ? ServerMacName : ClientMacName;
if (cipher.Equals("chacha20-poly1305@openssh.com")) {
throw new EngineException(ErrorDisconnected, "Remote host does not support strict kex and the selected encryption algorithm '" + cipher + "' is not allowed by the current UseStrictKeyExchange setting.");
}
if (mac.Equals("umac-64-etm@openssh.com") || mac.Equals("umac-128-etm@openssh.com") || mac.Equals("hmac-sha2-256-etm@openssh.com") || mac.Equals("hmac-sha2-512-etm@openssh.com") || mac.Equals("hmac-sha2-256-96-etm@openssh.com") || mac.Equals("hmac-sha2-512-96-etm@openssh.com")) {
throw new EngineException(ErrorDisconnected, "Remote host does not support strict kex and the selected MAC algorithm '" + mac + "' is not allowed by the current UseStrictKeyExchange setting.");
}
}
else if (StrictKexMode == 3) {
throw new EngineException(ErrorDisconnected, "Remote host does not support strict kex.");
}
}
}
packet.ReadString();
packet.ReadString();
AlgorithmMismatch = false;
// When the peer announces a guessed packet, AlgorithmMismatch is set if the negotiated kex or host
// key differs from the peer's first choice.
if (packet.ReadBoolean()) {
if (!BufferHelper.AlgorithmEquals(KexAlgorithmName, kexList[0]) || !BufferHelper.AlgorithmEquals(ServerHostKeyName, hostKeyList[0])) {
AlgorithmMismatch = true;
}
}
LogInfo("Algorithm negotiation complete.");
}

public void SetSendLocalKeysAfterRemote(bool value) {
SendLocalKeysAfterRemote = value;
}

public bool GetSendLocalKeysAfterRemote() {
return SendLocalKeysAfterRemote;
}

public void SetKeyRenegotiationThreshold(long value) {
KeyRenegotiationThreshold = value;
}

public long GetKeyRenegotiationThreshold() {
return KeyRenegotiationThreshold;
}

/// <summary>
/// Sends KEXINIT, turns receiving on and holds SyncRoot until HandleMessage reaches KexState 4. It
/// throws ErrorDisconnected before starting or during the wait if the connection is gone.
/// </summary>
protected internal void RenegotiateKeys() {
if (!IsConnected()) {
throw new EngineException(ErrorDisconnected, "Action impossible while not connected.");
}
lock (SyncRoot) {
LogInfo("Beginning key exchange.");
SendKexInit();
SetReceiving(true);
while (KexState != 4) {
if (!IsConnected()) {
string message = "Other end disconnected during key negotiation.";
throw new EngineException(ErrorDisconnected, message);
}
WaitForEvent();
}
}
}

/// <summary>
/// Drops any text before the first "SSH-", matched case-insensitively: "banner\r\nSSH-2.0-x"
/// becomes "SSH-2.0-x". A string that starts with it, or lacks it, is returned as is.
/// </summary>
private string StripVersionPrefix(string version) {
int index = version.ToUpper(CultureInfo.InvariantCulture).IndexOf("SSH-", StringComparison.Ordinal);
if (index > 0) {
return BufferHelper.SubstringFrom(version, index);
}
return version;
}

/// <summary>
/// FIPS variant of the exchange hash. For DH, if ComputeKeyExchangeResult throws, the shared secret
/// is computed here only to learn its byte length. The hash then writes that length, plus a zero
/// byte when the length leaves remainder 1 when divided by 8, and FipsKeyAgreement.DeriveHash
/// supplies the secret itself.
/// </summary>
protected internal void ComputeExchangeHashFull() {
bool isEcdh = SshAlgorithms.IsEcdhAlgorithm(KexAlgorithmName) || SshAlgorithms.IsGssNistOrCurveAlgorithm(KexAlgorithmName);
bool haveSecret = true;
if (isEcdh) {
ComputeKeyExchangeResult();
}
else {
try {
ComputeKeyExchangeResult();
}
catch {
haveSecret = false;
}
if (!haveSecret) {
Asn1Integer shared;
if (IsClient()) {
shared = ServerDhPublic.ModPow(DhPrivateValue, DhPrime);
SharedSecretLength = shared.ToByteArray().Length;
// The client cannot change keys here, so it fails. The server below generates new DH keys until
// the remainder is no longer 7.
if (SharedSecretLength % 8 == 7) {
throw new EngineException(ErrorKeyLengthMod8, "key length mod 8 equals 7");
}
}
else {
shared = ClientDhPublic.ModPow(DhPrivateValue, DhPrime);
SharedSecretLength = shared.ToByteArray().Length;
while (SharedSecretLength % 8 == 7) {
GenerateDhKeys();
shared = ClientDhPublic.ModPow(DhPrivateValue, DhPrime);
SharedSecretLength = shared.ToByteArray().Length;
}
}
}
}
DataEventArgs hashInput = new DataEventArgs();
hashInput.WriteString(StripVersionPrefix(LocalVersion));
hashInput.WriteString(StripVersionPrefix(LocalVersionSuffix));
hashInput.WriteBlob(LocalKexInit);
hashInput.WriteBlob(RemoteKexInit);
if (SshAlgorithms.IsGssAlgorithm(KexAlgorithmName) && HostKeyBlob == null) {
hashInput.WriteBlob(EmptyBytes.Empty);
}
else {
hashInput.WriteBlob(HostKeyBlob);
}
if (SshAlgorithms.IsGroupExchangeAlgorithm(KexAlgorithmName)) {
if (!UseFixedWindow) {
hashInput.WriteInt(MinWindowSize);
}
hashInput.WriteInt(InitialWindowSize);
if (!UseFixedWindow) {
hashInput.WriteInt(MaxWindowLimit);
}
hashInput.WriteBlob(DhPrime.ToByteArray());
hashInput.WriteBlob(DhGenerator.ToByteArray());
hashInput.WriteBlob(ClientDhPublic.ToByteArray());
hashInput.WriteBlob(ServerDhPublic.ToByteArray());
if (haveSecret) {
hashInput.WriteBlob(SessionId.ToByteArray());
}
else {
hashInput.WriteInt(SharedSecretLength);
if (SharedSecretLength % 8 == 1) {
hashInput.WriteByteValue(0);
}
}
}
else if (isEcdh) {
hashInput.WriteBlob(ClientEcdhPublic);
hashInput.WriteBlob(ServerEcdhPublic);
hashInput.WriteBlob(SessionId.ToByteArray());
}
else {
hashInput.WriteBlob(ClientDhPublic.ToByteArray());
hashInput.WriteBlob(ServerDhPublic.ToByteArray());
if (haveSecret) {
hashInput.WriteBlob(SessionId.ToByteArray());
}
else {
hashInput.WriteInt(SharedSecretLength);
if (SharedSecretLength % 8 == 1) {
hashInput.WriteByteValue(0);
}
}
}
try {
// With a usable secret the hash is computed directly. Otherwise the key agreement computes it from
// both public values and the private value, with the order of the two public values depending on
// the role.
if (isEcdh | haveSecret) {
ExchangeHash = ExchangeHasher.ComputeHash(hashInput.ToArray());
}
else if (IsClient()) {
ExchangeHash = FipsKeyAgreement.DeriveHash(ServerDhPublic, ClientDhPublic, DhPrivateValue, DhPrime, DhGenerator, BCryptNative.DhAlgorithmId, GetHashName(ExchangeHasher), hashInput.ToArray(), null);
}
else {
ExchangeHash = FipsKeyAgreement.DeriveHash(ClientDhPublic, ServerDhPublic, DhPrivateValue, DhPrime, DhGenerator, BCryptNative.DhAlgorithmId, GetHashName(ExchangeHasher), hashInput.ToArray(), null);
}
}
catch (CryptographicException ex) {
string message = "Failed to generate exchange hash: " + EngineException.MessageOf(ex);
throw new EngineException(ErrorExchangeHash, message);
}
if (FirstExchangeHash == null) {
FirstExchangeHash = ExchangeHash;
}
}

/// <summary>
/// Maps the hash engine's algorithm id to the name FipsKeyAgreement takes; other ids yield
/// "UNKNOWN".
/// </summary>
private string GetHashName(CryptoEngine engine) {
if (engine.GetAlgorithmId() == 23) {
return "SHA1";
}
if (engine.GetAlgorithmId() == 25) {
return "SHA256";
}
if (engine.GetAlgorithmId() == 30) {
return "SHA384";
}
if (engine.GetAlgorithmId() == 27) {
return "SHA512";
}
return "UNKNOWN";
}

/// <summary>
/// Builds the exchange-hash input: both version strings, both KEXINIT payloads and the host key
/// blob, then the values specific to the kex family. For group exchange those are the sizes, prime,
/// generator, both public values and the secret; for ECDH, both points and the secret; for ML-KEM,
/// both public values and the shared secret; otherwise both DH publics and the secret. FIPS mode
/// uses ComputeExchangeHashFull instead.
/// </summary>
protected internal void ComputeExchangeHash() {
if (EmptyBytes.FipsMode) {
ComputeExchangeHashFull();
return;
}
ComputeKeyExchangeResult();
DataEventArgs hashInput = new DataEventArgs();
hashInput.WriteString(StripVersionPrefix(LocalVersion));
hashInput.WriteString(StripVersionPrefix(LocalVersionSuffix));
hashInput.WriteBlob(LocalKexInit);
hashInput.WriteBlob(RemoteKexInit);
if (SshAlgorithms.IsGssAlgorithm(KexAlgorithmName) && HostKeyBlob == null) {
hashInput.WriteBlob(EmptyBytes.Empty);
}
else {
hashInput.WriteBlob(HostKeyBlob);
}
if (SshAlgorithms.IsGroupExchangeAlgorithm(KexAlgorithmName)) {
if (!UseFixedWindow) {
hashInput.WriteInt(MinWindowSize);
}
hashInput.WriteInt(InitialWindowSize);
if (!UseFixedWindow) {
hashInput.WriteInt(MaxWindowLimit);
}
hashInput.WriteBlob(DhPrime.ToByteArray());
hashInput.WriteBlob(DhGenerator.ToByteArray());
hashInput.WriteBlob(ClientDhPublic.ToByteArray());
hashInput.WriteBlob(ServerDhPublic.ToByteArray());
hashInput.WriteBlob(SessionId.ToByteArray());
}
else if (SshAlgorithms.IsEcdhAlgorithm(KexAlgorithmName) || SshAlgorithms.IsGssNistOrCurveAlgorithm(KexAlgorithmName)) {
hashInput.WriteBlob(ClientEcdhPublic);
hashInput.WriteBlob(ServerEcdhPublic);
hashInput.WriteBlob(SessionId.ToByteArray());
}
else if (SshAlgorithms.IsMlKemAlgorithm(KexAlgorithmName)) {
hashInput.WriteBlob(KemClientPublic);
hashInput.WriteBlob(KemServerPublic);
hashInput.WriteBlob(KemSharedSecret);
}
else {
hashInput.WriteBlob(ClientDhPublic.ToByteArray());
hashInput.WriteBlob(ServerDhPublic.ToByteArray());
hashInput.WriteBlob(SessionId.ToByteArray());
}
try {
ExchangeHash = ExchangeHasher.ComputeHash(hashInput.ToArray());
}
catch (CryptographicException ex) {
string message = "Failed to generate exchange hash: " + EngineException.MessageOf(ex);
throw new EngineException(ErrorExchangeHash, message);
}
// Only the first hash since reset is kept as FirstExchangeHash.
if (FirstExchangeHash == null) {
FirstExchangeHash = ExchangeHash;
}
}

/// <summary>
/// Computes the hash on first use; later calls return the stored value until a reset or a new
/// exchange replaces it.
/// </summary>
public byte[] GetExchangeHash() {
if (ExchangeHash == null) {
ComputeExchangeHash();
}
return ExchangeHash;
}

public byte[] GetFirstExchangeHash() {
if (FirstExchangeHash == null) {
ComputeExchangeHash();
}
return FirstExchangeHash;
}

public byte[] GetHostKeyBlob() {
return HostKeyBlob;
}

/// <summary>
/// Derives keys with letters A to F. The client gets A (IV, cipher block size), C (cipher key) and
/// E (MAC key), and the server gets B, D and F. MAC keys are not derived for AEAD ciphers, so the
/// MAC key fields keep their earlier values.
/// </summary>
protected internal void DeriveKeys() {
ClientIvHash = DeriveKeyBytes('A', AlgorithmSizes.GetCipherBlockSize(ClientCipherName));
ClientIvCipher = DeriveKeyBytes('C', AlgorithmSizes.GetCipherKeySize(ClientCipherName));
if (!IsAeadCipher(ClientCipherName)) {
ClientMacKey = DeriveKeyBytes('E', AlgorithmSizes.GetMacSize(ClientMacName, UseBugCompatibleHmac));
}
ServerIvHash = DeriveKeyBytes('B', AlgorithmSizes.GetCipherBlockSize(ServerCipherName));
ServerIvCipher = DeriveKeyBytes('D', AlgorithmSizes.GetCipherKeySize(ServerCipherName));
if (!IsAeadCipher(ServerCipherName)) {
ServerMacKey = DeriveKeyBytes('F', AlgorithmSizes.GetMacSize(ServerMacName, UseBugCompatibleHmac));
}
}

/// <summary>
/// Same shape as DeriveKeyBytes. When SessionId is null, each step goes through
/// FipsKeyAgreement.DeriveHash, with the secret-length info as its prefix input, instead of hashing
/// a held secret.
/// </summary>
private byte[] DeriveKeyBytesFips(char letter, int size) {
bool haveSecret = SessionId != null;
byte[] secret = null;
DataEventArgs secretInfo = new DataEventArgs();
try {
byte[] result = new byte[size];
byte[] hash = GetExchangeHash();
DataEventArgs input = new DataEventArgs();
if (haveSecret) {
secret = SessionId.ToByteArray();
input.WriteBlob(secret);
}
else {
secretInfo.WriteInt(SharedSecretLength);
if (SharedSecretLength % 8 == 1) {
secretInfo.WriteByteValue(0);
}
}
input.WriteBytes(hash);
input.WriteByte((byte)letter);
input.WriteBytes(FirstExchangeHash);
byte[] digest = null;
if (haveSecret) {
digest = ExchangeHasher.ComputeHash(input.ToArray());
}
else if (IsClient()) {
digest = FipsKeyAgreement.DeriveHash(ServerDhPublic, ClientDhPublic, DhPrivateValue, DhPrime, DhGenerator, BCryptNative.DhAlgorithmId, GetHashName(ExchangeHasher), secretInfo.ToArray(), input.ToArray());
}
else {
digest = FipsKeyAgreement.DeriveHash(ClientDhPublic, ServerDhPublic, DhPrivateValue, DhPrime, DhGenerator, BCryptNative.DhAlgorithmId, GetHashName(ExchangeHasher), secretInfo.ToArray(), input.ToArray());
}
int filled = Math.Min(digest.Length, size);
ScpIO.ArrayHelper.Copy(digest, 0, result, 0, filled);
while (filled < result.Length) {
input = new DataEventArgs();
if (haveSecret) {
input.WriteBlob(secret);
}
input.WriteBytes(hash);
input.WriteBytesRange(result, 0, filled);
if (haveSecret) {
digest = ExchangeHasher.ComputeHash(input.ToArray());
}
else if (IsClient()) {
digest = FipsKeyAgreement.DeriveHash(ServerDhPublic, ClientDhPublic, DhPrivateValue, DhPrime, DhGenerator, BCryptNative.DhAlgorithmId, GetHashName(ExchangeHasher), secretInfo.ToArray(), input.ToArray());
}
else {
digest = FipsKeyAgreement.DeriveHash(ClientDhPublic, ServerDhPublic, DhPrivateValue, DhPrime, DhGenerator, BCryptNative.DhAlgorithmId, GetHashName(ExchangeHasher), secretInfo.ToArray(), input.ToArray());
}
ScpIO.ArrayHelper.Copy(digest, 0, result, filled, Math.Min(size - filled, digest.Length));
filled += digest.Length;
}
return result;
} catch (CryptographicException ex) {
string message = "Failed to calculate key '" + letter + "': " + EngineException.MessageOf(ex);
throw new EngineException(ErrorKeyDerivation, message);
}
}

/// <summary>
/// First block: hash of the secret blob, exchange hash, key letter and FirstExchangeHash. Extension
/// blocks hash the secret, the exchange hash and all output so far. With SHA-256 and size 64, the
/// first digest fills bytes 0 to 31 and one more fills 32 to 63; with size 20 the first digest is
/// cut to 20 bytes.
/// </summary>
public byte[] DeriveKeyBytes(char letter, int size) {
if (EmptyBytes.FipsMode && !SshAlgorithms.IsEcdhAlgorithm(KexAlgorithmName)) {
return DeriveKeyBytesFips(letter, size);
}
try {
byte[] result = new byte[size];
byte[] hash = GetExchangeHash();
byte[] secret = SshAlgorithms.IsMlKemAlgorithm(KexAlgorithmName) ? KemSharedSecret : SessionId.ToByteArray();
DataEventArgs input = new DataEventArgs();
input.WriteBlob(secret);
input.WriteBytes(hash);
input.WriteByte((byte)letter);
input.WriteBytes(FirstExchangeHash);
byte[] digest = ExchangeHasher.ComputeHash(input.ToArray());
int filled = Math.Min(digest.Length, size);
ScpIO.ArrayHelper.Copy(digest, 0, result, 0, filled);
while (filled < result.Length) {
input = new DataEventArgs();
input.WriteBlob(secret);
input.WriteBytes(hash);
input.WriteBytesRange(result, 0, filled);
digest = ExchangeHasher.ComputeHash(input.ToArray());
ScpIO.ArrayHelper.Copy(digest, 0, result, filled, Math.Min(size - filled, digest.Length));
filled += digest.Length;
}
return result;
} catch (CryptographicException ex) {
string message = "Failed to calculate key '" + letter + "': " + EngineException.MessageOf(ex);
throw new EngineException(ErrorKeyDerivation, message);
}
}

/// <summary>
/// Configures the sending direction: OutCipher, OutHmac or OutUmac, and the Deflater. With strict
/// kex, OutSequence restarts at 0 when the keys are installed. Arcfour128 and arcfour256 discard
/// 1536 bytes of keystream first.
/// </summary>
protected internal void SetupInboundKeys(string cipherName, byte[] iv, byte[] key, string macName, byte[] macKey, string compression) {
try {
if (StrictKexRemote) {
OutSequence = 0;
}
ClientCipherKeyIn = null;
CreateCipher(cipherName, false, key, iv);
OutBlockSize = CryptoEngine.GetBlockBits(OutCipher.GetAlgorithmId()) / 8;
if (cipherName.Equals("arcfour128") || cipherName.Equals("arcfour256")) {
try {
OutCipher.Encrypt(new byte[1536], 0, 1536, false);
}
catch(Exception) {}
}
if (macName.Equals("none")) {
OutHmac = null;
OutMacLength = 0;
}
else {
string[] parts = BufferHelper.SplitList(macName, "-");
string hashName = BufferHelper.JoinRange("", parts, 0, 2);
if (hashName.Equals("hmacsha2")) {
if (parts.Length < 3 || parts[2].Equals("256")) {
hashName = "hmacsha256";
}
else {
hashName = "hmacsha" + parts[2];
}
}
OutEtm = parts[parts.Length - 1].Equals("etm@openssh.com");
OutHmac = null;
OutUmac = null;
if (hashName.StartsWith("umac", StringComparison.Ordinal)) {
if (EmptyBytes.FipsMode) {
throw new CryptographicException("UMAC algorithm is not supported in FIPS compliant mode.");
}
OutMacLength = hashName.StartsWith("umac64", StringComparison.Ordinal) ? 64 : 128;
OutUmac = new CryptoEngine();
OutUmac.InitUmac(macKey, OutMacLength);
}
else {
OutHmac = new CryptoEngine();
OutHmac.InitHmac(hashName, macKey);
OutMacLength = 8 * OutHmac.GetHashLength();
}
if (macName.IndexOf("-96", StringComparison.Ordinal) > -1) {
OutMacLength = 96;
}
OutMacLength /= 8;
}
// Only "zlib" starts compression immediately. The delayed variant waits for EnableCompression
// after authentication.
if (compression.Equals("zlib")) {
Deflater = new ZlibDeflater();
DeflateBuffer = new byte[BufferChunkSize];
}
else {
Deflater = null;
DeflateBuffer = null;
}
DeflateHeaderSent = false;
}
catch (CryptographicException ex) {
string message = "Error calculating encryption keyset: " + EngineException.MessageOf(ex);
throw new EngineException(ErrorKeySetup, message);
}
}

/// <summary>
/// Creates the cipher for one direction and sets its counter or nonce. GCM keeps a copy of the IV
/// as nonce. ChaCha20 splits a 64-byte key into a 32-byte main key and a 32-byte header key and
/// builds its nonce from the sequence number. CTR runs the block cipher in ECB mode with a copy of
/// the IV as counter. Other names are trimmed of "-cbc" and run in CBC mode with no counter.
/// </summary>
protected internal void CreateCipher(string cipherName, bool inbound, byte[] key, byte[] iv) {
if (inbound) {
InCipher = new CryptoEngine();
}
else {
OutCipher = new CryptoEngine();
}
if (cipherName.EndsWith("-gcm@openssh.com", StringComparison.Ordinal) && cipherName.StartsWith("aes", StringComparison.Ordinal) || cipherName.EndsWith("_GCM", StringComparison.Ordinal) && cipherName.StartsWith("AEAD_AES_", StringComparison.Ordinal)) {
if (inbound) {
ClientCipherKeyOut = (byte[])iv.Clone();
InCipher.InitCipher("aes-gcm", key, iv, true, CipherMode.CBC, PaddingMode.None);
}
else{
ClientCipherKeyIn = (byte[])iv.Clone();
OutCipher.InitCipher("aes-gcm", key, iv, false, CipherMode.CBC, PaddingMode.None);
}
}
else if(cipherName.ToLower(CultureInfo.InvariantCulture).Equals("chacha20-poly1305@openssh.com")) {
if (EmptyBytes.FipsMode) {
throw new EngineException(ErrorUnsupported, "Could not create symmetric algorithm: " + cipherName + ". Not supported in FIPS mode.");
}
byte[] mainKey = new byte[32];
ScpIO.ArrayHelper.Copy(key, 0, mainKey, 0, 32);
if(inbound){
// Masking with uint.MaxValue widens the int to its unsigned 32-bit value, so a sequence of -1
// becomes 4294967295.
ClientCipherKeyOut = BufferHelper.LongToBytes(InSequence & uint.MaxValue);
InCipher.InitCipher("chacha20-poly1305", mainKey, iv, true, CipherMode.CBC, PaddingMode.None);
InChachaHeaderKey = BufferHelper.SubArray(key, 32, 32);
}
else{
ClientCipherKeyIn = BufferHelper.LongToBytes(OutSequence & uint.MaxValue);
OutCipher.InitCipher("chacha20-poly1305", mainKey, iv, false, CipherMode.CBC, PaddingMode.None);
OutChachaHeaderKey = BufferHelper.SubArray(key, 32, 32);
}
}
else if(cipherName.EndsWith("-ctr", StringComparison.Ordinal)){
cipherName = BufferHelper.SubstringRange(cipherName, 0, cipherName.Length - 4);
if (cipherName.StartsWith("aes", StringComparison.Ordinal)) {
cipherName = "aes";
}
if(inbound){
ClientCipherKeyOut = (byte[])iv.Clone();
InCipher.InitCipher(cipherName, key, EmptyBytes.Empty, false, CipherMode.ECB, PaddingMode.None);
}
else{
ClientCipherKeyIn = (byte[])iv.Clone();
OutCipher.InitCipher(cipherName, key, EmptyBytes.Empty, false, CipherMode.ECB, PaddingMode.None);
}
}
else{
if (cipherName.EndsWith("-cbc", StringComparison.Ordinal)) {
cipherName = BufferHelper.SubstringRange(cipherName, 0, cipherName.Length - 4);
}
if (cipherName.StartsWith("aes", StringComparison.Ordinal)) {
cipherName = "aes";
}
if (cipherName.StartsWith("arcfour", StringComparison.Ordinal)) {
cipherName = "arcfour";
}
if(inbound){
ClientCipherKeyOut = null;
InCipher.InitCipher(cipherName, key, iv, true, CipherMode.CBC, PaddingMode.None);
}
else{
ClientCipherKeyIn = null;
OutCipher.InitCipher(cipherName, key, iv, false, CipherMode.CBC, PaddingMode.None);
}
}
}

/// <summary>
/// Configures the receiving direction: InCipher, InHmac or InUmac, InMac and the Inflater. With
/// strict kex, InSequence restarts at 0. MAC names are parsed the same way as for the sending
/// direction.
/// </summary>
protected internal void SetupOutboundKeys(string cipherName, byte[] iv, byte[] key, string macName, byte[] macKey, string compression) {
try {
if (StrictKexRemote) {
InSequence = 0;
}
ClientCipherKeyOut = null;
CreateCipher(cipherName, true, key, iv);
InBlockSize = CryptoEngine.GetBlockBits(InCipher.GetAlgorithmId()) / 8;
if (cipherName.Equals("arcfour128") || cipherName.Equals("arcfour256")) {
try {
InCipher.Decrypt(new byte[1536], 0, 1536, false);
}
catch(Exception) {}
}
if (macName.Equals("none")) {
InHmac = null;
InMacLength = 0;
}
else {
string[] parts = BufferHelper.SplitList(macName, "-");
string hashName = BufferHelper.JoinRange("", parts, 0, 2);
if (hashName.Equals("hmacsha2")) {
if (parts.Length < 3 || parts[2].Equals("256")) {
hashName = "hmacsha256";
}
else{
hashName = "hmacsha" + parts[2];
}
}
InEtm = parts[parts.Length - 1].Equals("etm@openssh.com");
InHmac = null;
InUmac = null;
if (hashName.StartsWith("umac", StringComparison.Ordinal)) {
if (EmptyBytes.FipsMode) {
throw new CryptographicException("UMAC algorithm is not supported in FIPS compliant mode.");
}
InMacLength = hashName.StartsWith("umac64", StringComparison.Ordinal) ? 64 : 128;
InUmac = new CryptoEngine();
InUmac.InitUmac(macKey, InMacLength);
}
else {
InHmac = new CryptoEngine();
InHmac.InitHmac(hashName, macKey);
InMacLength = 8 * InHmac.GetHashLength();
}
if (macName.IndexOf("-96", StringComparison.Ordinal) > -1) {
InMacLength = 96;
}
InMacLength /= 8;
}
InMac = new byte[InMacLength];
if (compression.Equals("zlib")) {
Inflater = new ZlibInflater();
InflateBuffer = new byte[BufferChunkSize];
}
else {
Inflater = null;
InflateBuffer = null;
}
InflateHeaderRead = false;
}
catch (CryptographicException ex) {
string message = "Error calculating decryption keyset: " + EngineException.MessageOf(ex);
throw new EngineException(ErrorKeySetup, message);
}
}

/// <summary>
/// Counter mode builds one keystream block per counter value, advancing the counter each time, runs
/// the blocks through the cipher and XORs the result with the input. For length 40 and 16-byte
/// blocks it makes 3 blocks, uses 40 bytes and advances the counter by 3. Unused keystream is
/// discarded, and DecryptInput passes only whole blocks. Without a counter the cipher transforms
/// the bytes directly.
/// </summary>
protected internal int CipherBlockTransform(byte[] counter, byte[] input, int inputOffset, int length, byte[] output, int outputOffset, bool decrypt) {
if (counter != null) {
int blocks = (length + counter.Length - 1) / counter.Length;
byte[] keyStream = new byte[blocks * counter.Length];
for (int i = 0; i < blocks; i++) {
ScpIO.ArrayHelper.Copy(counter, 0, keyStream, counter.Length * i, counter.Length);
IncrementCounter(counter);
}
if (decrypt) {
keyStream = InCipher.Decrypt(keyStream, 0, keyStream.Length, false);
}
else {
keyStream = OutCipher.Encrypt(keyStream, 0, keyStream.Length, false);
}
for (int i = 0; i < length; i++) {
output[outputOffset + i] = (byte)(keyStream[i] ^ input[inputOffset + i]);
}
return length;
}
byte[] transformed;
if (decrypt) {
transformed = InCipher.Decrypt(input, inputOffset, length, false);
}
else {
transformed = OutCipher.Encrypt(input, inputOffset, length, false);
}
ScpIO.ArrayHelper.Copy(transformed, 0, output, outputOffset, transformed.Length);
return transformed.Length;
}

/// <summary>
/// Big-endian increment with carry: {0x00,0xFF} becomes {0x01,0x00}. An all-0xFF counter wraps to
/// zeros.
/// </summary>
public static void IncrementCounter(byte[] counter) {
for (int i = counter.Length - 1; i >= 0; i--) {
if ((counter[i] & 255) == 255) {
counter[i] = 0;
}
else {
counter[i] = (byte)(counter[i] + 1);
return;
}
}
}

/// <summary>
/// Returns 0 when no host key is set or the key lacks a private part.
/// </summary>
protected internal int GetHostKeyType() {
if (HostKeyCertificate == null || !HostKeyCertificate.HasPrivateKey()) {
return 0;
}
return HostKeyCertificate.GetKeyType();
}

/// <summary>
/// Encodes a public key blob from the key's public parameters. RSA gives name, exponent and
/// modulus. Edwards keys give name and key bytes. ECDSA gives name, curve name and uncompressed
/// point. DSA gives p, q, g and y. Integers are converted as positive values before blob encoding.
/// </summary>
protected internal byte[] GetPublicKeyBlob(NativeCertificate certificate) {
DataEventArgs blob = new DataEventArgs();
object parameters = ToAsymmetricParameters(certificate, true);
if (parameters is RSAParameters) {
RSAParameters rsa = (RSAParameters)parameters;
blob.WriteString("ssh-rsa");
blob.WriteBlob(new Asn1Integer(1, rsa.Exponent).ToByteArray());
blob.WriteBlob(new Asn1Integer(1, rsa.Modulus).ToByteArray());
}
else if (parameters is EcdsaKey) {
if (((EcdsaKey)parameters).IsEdwards()) {
EcdsaKey edKey = (EcdsaKey)parameters;
blob.WriteString(edKey.CurveId == 3 ? "ssh-ed25519" : "ssh-ed448");
blob.WriteBlob(edKey.PublicKey);
}
else {
EcdsaKey ecKey = (EcdsaKey)parameters;
string curveName = CurveNames.GetName(ecKey.CurveId);
blob.WriteString("ecdsa-sha2-" + curveName);
blob.WriteString(curveName);
blob.WriteBlob(ecKey.EncodePoint(false));
}
}
else {
DSAParameters dsa = (DSAParameters)parameters;
blob.WriteString("ssh-dss");
blob.WriteBlob(new Asn1Integer(1, dsa.P).ToByteArray());
blob.WriteBlob(new Asn1Integer(1, dsa.Q).ToByteArray());
blob.WriteBlob(new Asn1Integer(1, dsa.G).ToByteArray());
blob.WriteBlob(new Asn1Integer(1, dsa.Y).ToByteArray());
}
return blob.ToArray();
}

/// <summary>
/// Scans HostKeyCertificates for the first key whose type fits the algorithm. RSA keys fit the
/// ssh-rsa and rsa-sha2 names, EC keys the nistp names, and Edwards keys the ed25519 and ed448
/// names. If nothing fits, HostKeyCertificate stays as it was. Plain RSA and DSA names and elliptic
/// host keys return a freshly built blob; other cases return the certificate's own public key
/// bytes.
/// </summary>
protected internal byte[] SelectHostKey(string algorithm) {
int i = 0;
NativeCertificate candidate = null;
for (; i < HostKeyCertificates.Count; i++) {
candidate = (NativeCertificate)HostKeyCertificates[i];
if (candidate.GetKeyType() == 1) {
if (algorithm.Equals("ssh-rsa") || algorithm.Equals("rsa-sha2-256") || algorithm.Equals("rsa-sha2-512")) {
break;
}
if (candidate.IsX509() || !algorithm.Equals("x509v3-sign-rsa")) {
candidate = null;
continue;
}
break;
}
if (candidate.GetKeyType() == 3) {
if (algorithm.Equals("ecdsa-sha2-nistp256") || algorithm.Equals("ecdsa-sha2-nistp384")) {
break;
}
if (!algorithm.Equals("ecdsa-sha2-nistp521")) {
candidate = null;
continue;
}
break;
}
if (candidate.GetKeyType() == 4) {
if (algorithm.Equals("ssh-ed25519")) {
break;
}
if (!algorithm.Equals("ssh-ed448")) {
candidate = null;
continue;
}
break;
}
if (algorithm.Equals("ssh-dss") || !candidate.IsX509() && algorithm.Equals("x509v3-sign-dss")) {
break;
}
candidate = null;
}
if (candidate != null) {
HostKeyCertificate = candidate;
}
if (BufferHelper.AlgorithmEquals("ssh-rsa", algorithm) || BufferHelper.AlgorithmEquals("rsa-sha2-256", algorithm) || BufferHelper.AlgorithmEquals("rsa-sha2-512", algorithm) || BufferHelper.AlgorithmEquals("rsa-sha2-256-cert-v01@openssh.com", algorithm) || BufferHelper.AlgorithmEquals("rsa-sha2-512-cert-v01@openssh.com", algorithm) || BufferHelper.AlgorithmEquals("ssh-dss", algorithm) || GetHostKeyType() == 3 || GetHostKeyType() == 4) {
return GetPublicKeyBlob(HostKeyCertificate);
}
return GetHostKey().GetPublicKeyBytes();
}

public SshChannel OpenChannel(string host, int port, string originHost, int originPort) {
SshChannel channel = CreateDirectTcpChannel();
OpenTcpChannel(channel, host, port, originHost, originPort);
return channel;
}

public void OpenTcpChannel(SshChannel channel, string host, int port, string originHost, int originPort) {
Object[] args = new Object[]{host, port, originHost, originPort};
OpenChannelRequest(channel, args);
}

public void OpenStreamLocalChannel(SshChannel channel, string socketPath, string originHost, int originPort) {
Object[] args = new Object[]{socketPath, originHost, originPort};
OpenChannelRequest(channel, args);
}

protected internal SshChannel CreateChannelByName(string channelType) {
return CreateChannelWithArgs(channelType, null);
}

protected internal SshChannel CreateChannelWithArgs(string channelType, Object[] args) {
SshChannel channel = CreateChannel(channelType);
OpenChannelRequest(channel, args);
return channel;
}

/// <summary>
/// Sends CHANNEL_OPEN with type, local id, window and packet size, then any type-specific fields
/// from args in order; the TCP and stream-local types need args. On confirmation the peer's id,
/// window and packet size are recorded. On failure the channel is removed and ErrorChannelOpen is
/// thrown.
/// </summary>
public void OpenChannelRequest(SshChannel channel, Object[] args) {
if (!IsConnected()) {
throw new EngineException(ErrorDisconnected, "Action impossible while not connected.");
}
string channelType = channel.GetChannelType();
DataEventArgs request = NewPacket(90);
request.WriteString(channelType);
request.WriteInt(channel.GetLocalId());
request.WriteInt(channel.GetLocalWindow());
request.WriteInt(channel.GetLocalMaxPacket());
if (BufferHelper.AlgorithmEquals(channelType, "direct-tcpip") || BufferHelper.AlgorithmEquals(channelType, "forwarded-tcpip")) {
request.WriteString((string)args[0]);
request.WriteInt((int)args[1]);
request.WriteString((string)args[2]);
request.WriteInt((int)args[3]);
}
if (BufferHelper.AlgorithmEquals(channelType, "direct-streamlocal@openssh.com")) {
request.WriteString((string)args[0]);
request.WriteString((string)args[1]);
request.WriteInt((int)args[2]);
}
DataEventArgs response = SendAndWaitBytes(request, new byte[]{91, 92});
switch (GetMessageType(response)) {
case 91 : {
channel = GetChannelFromMessage(response, false);
if (channel == null) {
return;
}
channel.SetRemoteInfo(response.ReadInt(), response.ReadUnsigned(4), response.ReadInt());
LogInfo("Successfully opened \"" + channel.GetChannelType() + "\" channel [" + channel.GetId() + "].");
NotifyChannelOpened(channel);
OnChannelReady(channel);
break;
}
case 92 : {
channel = GetChannelFromMessage(response, false);
if (channel == null) {
return;
}
ChannelTable.Remove(channel.GetId());
throw new EngineException(ErrorChannelOpen, "Could not open channel.");
}
}
}

public SshChannel CreateDirectTcpChannel() {
return CreateChannel("direct-tcpip");
}

public SshChannel CreateDirectStreamChannel() {
return CreateChannel("direct-streamlocal@openssh.com");
}

/// <summary>
/// Needs completed authentication. The search for a free id starts at NextChannelIndex and wraps
/// modulo MaxChannelCount: from 1022 with 1024 allowed and ids 1022 and 1023 taken, it picks 0. A
/// full circle throws "No channels available". The channel is registered under its id string.
/// </summary>
public virtual SshChannel CreateChannel(string channelType) {
if (!AuthenticationComplete) {
throw new EngineException(ErrorChannelOpen, "Cannot create an SSH channel before authentication is complete.");
}
int index = NextChannelIndex;
while (ThreadWaiter.Get(ChannelTable, index.ToString() ?? "") != null) {
index = (index + 1) % GetMaxChannelCount();
if (index == NextChannelIndex) {
throw new EngineException(ErrorChannelOpen, "No channels available.");
}
}
NextChannelIndex = index;
LogInfo("Attempting to open \"" + channelType + "\" channel [" + index.ToString() + "].");
SshChannel channel = CreateChannelObject(this, channelType, index.ToString() ?? "");
channel.Initialize(index, GetMaxWindowSize(), GetMaxPacketSize());
ThreadWaiter.Put(ChannelTable, index.ToString() ?? "", channel);
return channel;
}

/// <summary>
/// Handles a peer's CHANNEL_OPEN. It finds a free id the same way, reads type, sender id, window
/// and packet size, and passes the rest to CheckChannelOpen. Rejection sends OPEN_FAILURE with
/// reason code 2 and does not register a channel. Acceptance registers it, notifies, and sends a
/// confirmation with both ids, our window and packet size.
/// </summary>
protected internal virtual void HandleChannelOpen(DataEventArgs packet) {
int index = NextChannelIndex;
while (ThreadWaiter.Get(ChannelTable, index.ToString() ?? "") != null) {
index = (index + 1) % GetMaxChannelCount();
if (index == NextChannelIndex) {
throw new EngineException(ErrorChannelOpen, "No channels available.");
}
}
NextChannelIndex = index;
string channelType = packet.ReadString();
int remoteId = packet.ReadInt();
long remoteWindow = packet.ReadInt();
int remoteMaxPacket = packet.ReadInt();
byte[] extra = packet.GetRange(packet.GetPosition(), packet.GetLength() - packet.GetPosition());
bool[] accept = new bool[1];
CheckChannelOpen(index.ToString() ?? "", channelType, extra, accept);
if (!accept[0]) {
packet = NewPacket(92);
packet.WriteInt(remoteId);
packet.WriteInt(BlockKex);
packet.WriteString("Connection denied by software.");
packet.WriteString("");
}
else {
SshChannel channel = CreateChannelObject(this, channelType, index.ToString() ?? "");
channel.Initialize(index, GetMaxWindowSize(), GetMaxPacketSize());
channel.SetRemoteInfo(remoteId, remoteWindow, remoteMaxPacket);
ThreadWaiter.Put(ChannelTable, index.ToString() ?? "", channel);
packet = NewPacket(91);
packet.WriteInt(channel.GetRemoteId());
packet.WriteInt(channel.GetLocalId());
packet.WriteInt(channel.GetLocalWindow());
packet.WriteInt(channel.GetLocalMaxPacket());
NotifyChannelOpened(channel);
}
SendPacket(packet);
}

protected internal virtual SshChannel CreateChannelObject(SshSession session, string channelType, string channelId) {
return new SshChannel(session, channelType, channelId ?? "");
}

protected internal SshChannel GetChannel(string channelId) {
if (!ChannelTable.ContainsKey(channelId)) {
throw new EngineException(ErrorInvalidChannelId, "Invalid channel id.");
}
return (SshChannel)ThreadWaiter.Get(ChannelTable, channelId);
}

/// <summary>
/// Reads the recipient id that follows the message type. For data messages the local window is
/// charged the data length: packet length minus 9 for type, id and string length. For a 100-byte
/// data message that is 109-9=100. Extended data subtracts 4 more for its type code. Once the
/// window falls to half of MaxWindowSize, a window adjust is sent unless a rekey is pending or the
/// channel refuses data.
/// </summary>
protected internal SshChannel GetChannelFromMessage(DataEventArgs packet, bool hasData) {
string channelId = packet.ReadInt().ToString() ?? "";
SshChannel channel;
if (!ChannelTable.ContainsKey(channelId)) {
if (IgnoreInvalidPackets) {
return null;
}
string message = "Received channel message with an invalid channel id.";
throw new EngineException(ErrorInvalidChannelMessage, message);
}
channel = (SshChannel)ThreadWaiter.Get(ChannelTable, channelId);
if (hasData) {
int dataLength = packet.GetLength() - 5 - 4;
if (packet.GetByteAt(0) == 95) {
dataLength -= 4;
}
channel.ConsumeLocalWindow(dataLength);
if (channel.GetLocalWindow() <= GetMaxWindowSize() / 2 && !RenegotiationPending && IsKexComplete() && channel.GetAcceptData()) {
SendWindowAdjust(channel);
}
}
return channel;
}

/// <summary>
/// Tops the window back up to MaxWindowSize: with 2097152 and 1000000 left, the increment is
/// 1097152.
/// </summary>
protected internal void SendWindowAdjust(SshChannel channel) {
int increment = MaxWindowSize - (int)channel.GetLocalWindow();
DataEventArgs packet = NewPacket(93);
packet.WriteInt(channel.GetRemoteId());
packet.WriteInt(increment);
SendPacket(packet);
channel.AddLocalWindow(increment);
}

/// <summary>
/// Closes the channel whose id equals NextChannelIndex, the id most recently assigned.
/// </summary>
public void CloseCurrentChannel() {
CloseChannelInternal(GetChannel(NextChannelIndex.ToString() ?? ""));
}

public void CloseChannelInternal(SshChannel channel) {
if (SendEofBeforeClose) {
channel.SendEof();
}
channel.Close();
}

/// <summary>
/// Sends a service request (message 5) and blocks until a service accept (6) arrives, handling
/// other packets meanwhile.
/// </summary>
protected internal void RequestService(string serviceName) {
LogInfo("Requesting service: \"" + serviceName + "\".");
DataEventArgs packet = NewPacket(KexStartCount);
packet.WriteString(serviceName);
SendAndWait(packet, 6);
LogInfo("Service request \"" + serviceName + "\" accepted.");
}

protected internal void AuthenticateKerberos(bool isServer, bool mutual, string user, string password, string realm, string servicePrincipal) {
if (KerberosState == null) {
KerberosState = new KerberosClient();
}
bool isKerberos = true;
string effectiveRealm = realm;
KerberosState.SetProtocol("Kerberos");
isKerberos = KerberosState.IsKerberos();
bool hasPassword = password != null && password.Length > 0;
if (isKerberos) {
if (effectiveRealm == null || effectiveRealm.Length == 0) {
if (((GetSshUser() == null || GetSshUser().Length == 0) | hasPassword)) {
LogInfo("Looking up default Kerberos Realm.");
effectiveRealm = KerberosState.GetDefaultRealm(null);
}
}
}
if (effectiveRealm != null && effectiveRealm.Length != 0) {
LogInfo("Using Kerberos Realm '" + effectiveRealm + "'.");
}
if (hasPassword) {
KerberosState.SetCredentials(user + (isKerberos ? "@" + effectiveRealm : ""), null, password);
}
string principal = servicePrincipal;
if (isKerberos) {
if (principal == null || principal.Length == 0) {
principal = "host/" + GetLocalHostName() + "@" + effectiveRealm;
}
}
if (isKerberos) {
LogInfo("Acquiring client Kerberos credentials with service principal '" + principal + "'.");
}
KerberosState.AcquireCredentials(principal, isServer);
if (isServer) {
KerberosServerToken = null;
LogInfo("Calling AcceptSecurityContext." + (((KerberosClientToken == null)) ? ("") : (" Client Token has " + KerberosClientToken.Length.ToString() + " bytes.")));
KerberosState.Authenticate(principal, mutual, isServer, KerberosClientToken, out KerberosServerToken);
}
else {
KerberosClientToken = null;
LogInfo("Calling InitializeSecurityContext." + (((KerberosServerToken == null)) ? ("") : (" Server Token has " + KerberosServerToken.Length.ToString() + " bytes.")));
KerberosState.Authenticate(principal, mutual, isServer, KerberosServerToken, out KerberosClientToken);
}
LogInfo("Authenticating with username '" + KerberosState.GetUserName() + "'.");
}

private string NegotiateOrFail(string[] local, string[] remote, string description) {
string selected = NegotiateAlgorithm(local, remote);
if (selected == null) {
string message = "Could not negotiate " + description + " algorithm. Remote host supports the following algorithms: \"" + BufferHelper.JoinArray(remote, ",") + "\".";
throw new EngineException(ErrorNegotiation, message);
}
LogInfo("Selected " + description + " algorithm: \"" + selected + "\".");
return selected;
}

/// <summary>
/// Local order wins: local {a,b} and remote {b,a} give a. No match gives null.
/// </summary>
protected internal static string FindCommonAlgorithm(string[] local, string[] remote) {
for (int i = 0; i < local.Length; i++) {
for (int j = 0; j < remote.Length; j++) {
if (BufferHelper.AlgorithmEquals(local[i], remote[j])) {
return local[i];
}
}
}
return null;
}

/// <summary>
/// Byte 0 of the payload is the message type; reading fields does not move it.
/// </summary>
public static int GetMessageType(DataEventArgs packet) {
return packet.GetByteAt(0);
}

/// <summary>
/// Adds to the remote window and first sends data queued while the window was exhausted. In
/// non-blocking mode (timeout 0) it then clears BlockWindow and signals a writable channel.
/// </summary>
protected internal virtual void HandleChannelWindowAdjust(SshChannel channel, long increment) {
channel.AddRemoteWindow(increment);
FlushPendingChannelData(channel);
if (channel.GetRemoteWindow() > 0 && GetTimeout() == 0) {
channel.SetBlockFlags(channel.GetBlockFlags() & -2);
if (channel.IsWritable()) {
OnChannelReady(channel);
}
}
}

/// <summary>
/// Sends queued channel data in chunks sized by the window and MaxPacketSize until the chunk size
/// is 0, then drops the bytes that were sent.
/// </summary>
private void FlushPendingChannelData(SshChannel channel) {
int sent = 0;
while (sent <= channel.GetPendingLength()) {
int size = channel.GetSendSize(channel.GetPendingLength() - sent, MaxPacketSize);
if (size <= 0) {
break;
}
SendChannelDataChunk(channel, channel.GetPendingData(), sent, size);
sent += size;
}
if (sent > 0) {
channel.RemovePending(sent);
}
}

/// <summary>
/// The non-blocking path hands all pending bytes to SendRawPacket, which re-queues any unwritten
/// tail; the resulting 135 becomes ErrorOperationWouldBlock. The blocking path writes everything
/// and then clears the queue.
/// </summary>
private void FlushPendingOutput(bool nonBlocking) {
if (PendingOutput.GetLength() > 0) {
if (nonBlocking) {
try {
byte[] pending = PendingOutput.ToArray();
PendingOutput.Clear();
SendRawPacket(pending, pending.Length);
}
catch (EngineException ex) {
if (ex.ErrorCode() == 135) {
throw new EngineException(ErrorOperationWouldBlock, "operation would block");
}
throw ex;
}
}
else {
WriteQueued(PendingOutput.ToArray(), 1);
PendingOutput.Clear();
}
}
}

/// <summary>
/// Tries to flush PendingOutput and returns quietly if the socket would still block. Otherwise it
/// clears BlockSend (mode 1) or BlockKex (mode 2) on every channel and signals each that is now
/// writable.
/// </summary>
internal void ResumeChannels(int mode) {
try {
FlushPendingOutput(true);
}
catch (EngineException ex) {
if (ex.ErrorCode() == 135) {
return;
}
throw ex;
}
IEnumerator keys = ThreadWaiter.Keys(ChannelTable);
while (keys.MoveNext()) {
SshChannel channel = (SshChannel)ThreadWaiter.Get(ChannelTable, keys.Current);
if (mode == 1) {
channel.SetBlockFlags(channel.GetBlockFlags() & -5);
}
else if (mode == 2) {
channel.SetBlockFlags(channel.GetBlockFlags() & -3);
}
if (channel.IsWritable()) {
OnChannelReady(channel);
}
}
}

/// <summary>
/// Returns true when the message was consumed and false to leave it for a queue reader. Every
/// incoming packet resets the keepalive timer and counter. While a rekey is pending only KEXINIT is
/// processed, resetting KexState to 0, and everything else is declined until ProcessQueuedPackets
/// runs after NEWKEYS.
/// </summary>
protected internal virtual bool HandleMessage(DataEventArgs packet) {
SshChannel channel = null;
NextKeepAliveTime = ScpIO.ArrayHelper.NowMillis() + GetKeepAliveInterval() * 1000;
KeepAliveSent = 0;
if (RenegotiationPending && GetMessageType(packet) == 20) {
KexState = 0;
RenegotiationPending = false;
}
else if (RenegotiationPending) {
return false;
}
switch (GetMessageType(packet)) {
// Data before key exchange completes is declined. Otherwise it goes to the channel's raw handler,
// line handler or forwarding handler, whichever applies first, or else to NotifyChannelRequest.
case 94 : {
if (KexState != 4) {
return false;
}
channel = GetChannelFromMessage(packet, true);
if (channel != null) {
if (channel.GetIdleTimeout() > 0) {
channel.SetIdleDeadline(ScpIO.ArrayHelper.NowMillis() + channel.GetIdleTimeout() * MillisPerSecond);
}
if (channel.GetRawMode() > 0) {
channel.OnRawData(packet.ReadBytes());
}
else if (channel.GetMaxDataLength() > 0 || channel.GetDataEol().Length > 0) {
channel.OnLineData(packet.ReadBytes());
}
else if (channel.IsForwarded) {
channel.OnForwardedData(packet);
}
else {
NotifyChannelRequest(channel, packet);
}
}
break;
}
case 93 : {
channel = GetChannelFromMessage(packet, false);
if (channel != null) {
HandleChannelWindowAdjust(channel, packet.ReadUnsigned(4));
}
break;
}
// Keepalive requests succeed without consulting the subclass, and the window-adjust request in
// compatibility mode only zeroes the rekey threshold. Others go to NotifyChannelEvent. A success
// or failure reply follows when asked for, and NotifyChannelNotice runs after a success unless the
// request was a keepalive.
case 98 : {
channel = GetChannelFromMessage(packet, false);
if (channel != null) {
string requestType = packet.ReadString();
bool wantReply = packet.ReadBoolean();
bool[] success = new bool[1];
bool isKeepAlive = BufferHelper.AlgorithmEquals(requestType, "keepalive@openssh.com");
if (PuttyCompatible && BufferHelper.AlgorithmEquals(requestType, "winadj@putty.projects.tartarus.org")) {
KeyRenegotiationThreshold = 0;
}
else if (isKeepAlive) {
success[0] = true;
}
else {
NotifyChannelEvent(channel, requestType, packet, success);
}
if (wantReply) {
DataEventArgs reply = null;
if (success[0]) {
reply = NewPacket(99);
}
else {
reply = NewPacket(100);
}
reply.WriteInt(channel.GetRemoteId());
channel.SendReply(reply);
}
if (success[0] && !isKeepAlive) {
NotifyChannelNotice(channel, requestType, packet);
}
}
break;
}
case 95 : {
channel = GetChannelFromMessage(packet, true);
if (channel != null) {
OnChannelExtendedData(channel, packet);
}
break;
}
case 96 : {
channel = GetChannelFromMessage(packet, false);
if (channel != null) {
LogInfo("Reached end of data channel [" + channel.GetId() + "].");
OnChannelEof(channel);
}
break;
}
// A KEXINIT after completion is a peer-started rekey, so ours is sent first. One that arrives
// mid-exchange with KexState not 0 is an error. After our own volume-triggered rekey, SendKexInit
// has already set KexState to 0, so the packet is simply read.
case 20 : {
if (KexState == 4) {
LogInfo("Server requested renegotiation of SSH session keys. Beginning key exchange.");
SendKexInit();
}
else if (KexState != 0) {
string message = "Received unexpected message SSH_MSG_KEXINIT during kex exchange.";
throw new EngineException(ErrorUnexpectedMessage, message);
}
ReadKexInit(packet);
KexState = 1;
break;
}
// Completes an exchange. It installs the peer's keys, sends ours if deferred, enables delayed
// compression once authenticated, and marks the exchange done. It then unblocks channels held for
// the exchange, tops up windows skipped during it, and replays queued packets.
case 21 : {
if (KexState != 3) {
string message = "Received unexpected message SSH_MSG_NEWKEYS.";
throw new EngineException(ErrorUnexpectedMessage, message);
}
HandleNewKeys();
if (SendLocalKeysAfterRemote) {
SendNewKeys();
}
LogInfo("Key exchange complete.");
if (AuthenticationComplete && ServerCompressionName.Equals("zlib@openssh.com")) {
EnableCompression();
}
KexCount++;
KexState = 4;
BytesSinceKex = 0;
ResumeChannels(2);
IEnumerator channels = ThreadWaiter.Enumerate(ChannelTable.Values);
while (channels.MoveNext()) {
SshChannel openChannel = (SshChannel)channels.Current;
if (openChannel.GetLocalWindow() <= GetMaxWindowSize() / 2) {
SendWindowAdjust(openChannel);
}
}
ProcessQueuedPackets();
break;
}
// Closes our side, which may send EOF first, removes the channel and notifies the subclass.
case 97 : {
channel = GetChannelFromMessage(packet, false);
if (channel != null) {
CloseChannelInternal(channel);
ChannelTable.Remove(channel.GetLocalId().ToString() ?? "");
LogInfo("SSH channel [" + channel.GetId() + "] closed.");
NotifyChannelClosed(channel);
}
break;
}
case 1 : {
int reasonCode = packet.ReadInt();
string description = packet.ReadString();
packet.ReadString();
LogInfo("Disconnected: [" + reasonCode.ToString() + "] " + description);
Close(false, false);
break;
}
// Channel opens are declined before authentication. After HandleChannelOpen, the new channel is
// found at NextChannelIndex. After a rejection no channel exists, so the lookup error is reported
// and the channel stays null.
case 90 : {
if (!AuthenticationComplete) {
return false;
}
HandleChannelOpen(packet);
try {
channel = GetChannel(NextChannelIndex.ToString() ?? "");
if (GetDefaultChannelIdleTimeout() > 0) {
channel.SetIdleTimeout(GetDefaultChannelIdleTimeout());
channel.SetIdleDeadline(ScpIO.ArrayHelper.NowMillis() + channel.GetIdleTimeout() * MillisPerSecond);
}
}
catch (EngineException ex) {
ReportError(ex);
}
if (channel != null) {
OnChannelReady(channel);
}
break;
}
// During the first exchange with strict kex, IGNORE and DEBUG are violations: a server closes the
// connection, and both sides throw code 1024. Otherwise they are dropped.
case 2 :
case 4 : {
if (StrictKexRemote && KexCount == 0 && KexState != 4) {
if (!IsClient()) {
LogInfoMessage("Received unexpected message SSH_MSG_IGNORE during key exchange, disconnecting the connection.");
Close(false, false);
}
string message = "Received unexpected message SSH_MSG_IGNORE.";
throw new EngineException(1024, message);
}
break;
}
// A keepalive global request is answered with REQUEST_FAILURE (82) when a reply is wanted. Other
// requests get their read position restored and are declined for a queue reader.
case 80 : {
int position = packet.GetPosition();
string globalRequest = packet.ReadString();
bool replyWanted = packet.ReadBoolean();
if (BufferHelper.AlgorithmEquals(globalRequest, "keepalive@openssh.com")) {
if (replyWanted) {
DataEventArgs failure = NewPacket(82);
SendPacket(failure);
}
} else {
packet.SetPosition(position);
return false;
}
break;
}
// EXT_INFO is refused before key exchange completes. Each name and value pair is read, and only
// "server-sig-algs" is kept.
case 7 : {
if (KexState != 4) {
string message = "Received unexpected message SSH_MSG_EXT_INFO.";
throw new EngineException(ErrorUnexpectedMessage, message);
}
int extensionCount = packet.ReadInt();
for (int i = 0; i < extensionCount; i++) {
string extensionName = packet.ReadString();
string extensionValue = packet.ReadString();
if (extensionName.Equals("server-sig-algs")) {
ServerSignatureAlgorithms = extensionValue;
if (LogLevel >= 2) {
string[] algorithms = BufferHelper.Split(ServerSignatureAlgorithms, ",", true);
LogLevelMessage(2, "Reading remote enabled public key signature algorithms: \r\n        " + BufferHelper.JoinArray(algorithms, ",\r\n        "));
}
}
}
break;
}
default : {
return false;
}
}
return true;
}

/// <summary>
/// Replays queued packets in order. The head is removed in every case, including the declined
/// packet at which processing stops. A declined REQUEST_FAILURE (82) does not stop the loop.
/// </summary>
private void ProcessQueuedPackets() {
lock (SyncRoot) {
while (PacketQueue.Count > 0) {
try {
DataEventArgs packet = (DataEventArgs)PacketQueue[0];
if (!HandleMessage(packet) && GetMessageType(packet) != 82) {
return;
}
}
finally {
PacketQueue.RemoveAt(0);
}
}
}
}

/// <summary>
/// Starts delayed compression in both directions. Bytes held back after authentication success are
/// fed back through ReceiveBytes now that an inflater exists, and receiving resumes.
/// </summary>
protected internal void EnableCompression() {
Inflater = new ZlibInflater();
InflateBuffer = new byte[BufferChunkSize];
InflateHeaderRead = false;
Deflater = new ZlibDeflater();
DeflateBuffer = new byte[BufferChunkSize];
DeflateHeaderSent = false;
if (PendingInput.GetLength() > 0) {
ReceiveBytes(PendingInput.ToArray(), false);
PendingInput.Clear();
}
SetReceiving(true);
}

/// <summary>
/// Encrypts the four length bytes with the header key and the given nonce, which, as with any
/// stream cipher, also decrypts them. With an output array the result is written there and 0
/// returned; without one, the decoded length is returned.
/// </summary>
private int ChachaLength(byte[] source, int offset, byte[] nonce, byte[] output, int outputOffset, bool inbound) {
if (EmptyBytes.FipsMode) {
throw new EngineException("Chacha is not supported in FIPS compliance mode.");
}
byte[] lengthBytes = BufferHelper.SubArray(source, offset, LengthFieldSize);
CryptoEngine headerCipher = new CryptoEngine();
headerCipher.InitCipher("chacha20", inbound ? InChachaHeaderKey : OutChachaHeaderKey, nonce, false, CipherMode.CBC, PaddingMode.None);
lengthBytes = headerCipher.Encrypt(lengthBytes, 0, LengthFieldSize, true);
if (output != null) {
ScpIO.ArrayHelper.Copy(lengthBytes, 0, output, outputOffset, LengthFieldSize);
return 0;
}
return BufferHelper.ReadIntBytes(lengthBytes, 0, LengthFieldSize);
}

/// <summary>
/// Copies into InBuffer at InRead; an out-of-range copy becomes ErrorPacketDecrypt.
/// </summary>
private void AppendInput(byte[] data, int offset, int length) {
try {
ScpIO.ArrayHelper.Copy(data, offset, InBuffer, InRead, length);
} catch (Exception ex) {
string message = "Packet processing failed: " + EngineException.MessageOf(ex);
throw new EngineException(ex, ErrorPacketDecrypt, message);
}
InRead += length;
}

/// <summary>
/// AEAD input is decrypted in one call once the whole packet, including its tag, is buffered. The
/// plaintext is written back after the length field, and the nonce is advanced. Other ciphers
/// decrypt only whole blocks: with InRead 40, InDecrypted 16 and 16-byte blocks, 16 more bytes are
/// decrypted and the partial tail waits.
/// </summary>
private void DecryptInput() {
if (IsInAead()) {
if (InRead >= InPacketLength) {
try {
if (InCipher.GetAlgorithmId() == 15 && (InPacketLength - 4 - 16) % 16 != 0) {
throw new EngineException(ErrorPacketEncrypt, "Invalid packet.");
}
byte[] lengthBytes = new byte[LengthFieldSize];
ScpIO.ArrayHelper.Copy(InBuffer, 0, lengthBytes, 0, lengthBytes.Length);
InCipher.SetAeadNonce(ClientCipherKeyOut, 16, lengthBytes, true);
byte[] plain = InCipher.DecryptAead(InBuffer, LengthFieldSize, InRead - InDecrypted - LengthFieldSize, true);
ScpIO.ArrayHelper.Copy(plain, 0, InBuffer, InDecrypted + LengthFieldSize, plain.Length);
IncrementCounter(ClientCipherKeyOut);
InDecrypted += plain.Length;
}
catch (Exception ex) {
string message = "Packet decryption failed: " + EngineException.MessageOf(ex);
throw new EngineException(ErrorPacketDecrypt, message);
}
}
return;
}
if (InCipher != null && !InCipher.IsNoneCipher()) {
int blockBytes = (InRead - InDecrypted) / InBlockSize * InBlockSize;
if (blockBytes > 0) {
try {
InDecrypted += CipherBlockTransform(ClientCipherKeyOut, InBuffer, InDecrypted, blockBytes, InBuffer, InDecrypted, true);
}
catch (Exception ex) {
string message = "Packet decryption failed: " + EngineException.MessageOf(ex);
throw new EngineException(ErrorPacketDecrypt, message);
}
}
}
}

/// <summary>
/// Consumes received bytes through the read states, possibly completing several packets or only
/// part of one per call; a state that lacks bytes continues the loop and resumes on the next call.
/// Errors go to HandleError instead of propagating. In single-line mode the bytes are left to the
/// line reader.
/// </summary>
public override void ReceiveBytes(byte[] data, bool flag) {
try {
if (LogDebugEnabled) {
LogDebugData("Received " + data.Length.ToString() + " bytes:\r\n" + HexDump(data));
LogDebugData("Parameters:\r\n" + "  SingleLineMode:  " + IsSingleLineMode().ToString() + "\r\n" + "  ProcessState:    " + ReadState.ToString() + "\r\n" + "  InRead:          " + InRead.ToString() + "\r\n" + "  InDecrypted:     " + InDecrypted.ToString() + "\r\n" + "  InPacketLength:  " + InPacketLength.ToString() + "\r\n" + "  BlockSize:       " + InBlockSize.ToString() + "\r\n" + "  InMacLength:     " + InMacLength.ToString() + "\r\n" + "  InMacIndex:      " + InMacIndex.ToString() + LineEnding);
}
if (IsSingleLineMode()) {
return;
}
int remaining = data.Length;
int offset = 0;
while (remaining > 0) {
int count = 0;
if (ReadState == ReadStateStart) {
// Each packet starts with cleared counters. With encrypt-then-MAC the HMAC starts over from the
// sequence number, because the clear length is part of the MAC input.
InPacketLength = InRead = InDecrypted = InMacIndex = 0;
if (InEtm) {
if (InHmac != null) {
InHmac.ResetHash();
byte[] sequence = BufferHelper.IntToBytes(InSequence);
InHmac.HashUpdate(sequence, false);
}
ReadState = ReadStateEtmHeader;
}
else {
ReadState = ReadStateHeader;
}
}
// The clear length field is fed to the MAC and counted as already decrypted.
if (ReadState == ReadStateEtmHeader) {
int headerBytes = Math.Min(LengthFieldSize - InRead, remaining);
if (InUmac != null) {
InUmac.UmacUpdate(data, offset, headerBytes);
ScpIO.ArrayHelper.Copy(data, offset, InBuffer, InRead, headerBytes);
} else if (InHmac != null) {
InHmac.HashUpdateRange(data, offset, headerBytes, false);
ScpIO.ArrayHelper.Copy(data, offset, InBuffer, InRead, headerBytes);
}
InRead += headerBytes;
InDecrypted += headerBytes;
remaining -= headerBytes;
offset += headerBytes;
if (InRead < LengthFieldSize) {
continue;
}
// The packet length covers the length field itself. Negative values, values above
// MaxPreAuthPacketLength before authentication, and values above 10485760 (10 MiB) are rejected
// before any buffer is allocated.
InPacketLength = BufferHelper.ReadInt32(InBuffer, 0) + LengthFieldSize;
if (LogDebugEnabled) {
LogDebugData("ETM Header Read(" + InRead.ToString() + ") bytes, Packet Length: " + InPacketLength.ToString());
}
if (InPacketLength < 0 || !AuthenticationComplete && InPacketLength > MaxPreAuthPacketLength || InPacketLength > 10485760) {
throw new EngineException(ErrorInvalidPacketLength, "Invalid SSH packet length.");
}
if (InPacketLength > InBuffer.Length) {
byte[] grown = new byte[InPacketLength];
ScpIO.ArrayHelper.Copy(InBuffer, 0, grown, 0, LengthFieldSize);
InBuffer = grown;
}
ReadState = ReadStateBody;
}
else if (ReadState == ReadStateHeader) {
// AEAD reads only the four length bytes, which ChaCha20 decrypts with the header key, then adds
// the field itself and the 16-byte tag. A length field of 48 gives InPacketLength 68.
if (IsInAead()) {
int headerBytes = Math.Min(remaining, LengthFieldSize - InRead);
AppendInput(data, offset, headerBytes);
offset += headerBytes;
remaining -= headerBytes;
if (InRead < LengthFieldSize) {
continue;
}
if (InCipher.GetAlgorithmId() == 16) {
InPacketLength = LengthFieldSize + ChachaLength(InBuffer, 0, ClientCipherKeyOut, null, 0, true) + 16;
}
else {
InPacketLength = LengthFieldSize + BufferHelper.ReadIntBytes(InBuffer, 0, LengthFieldSize) + 16;
}
}
else {
// Other ciphers need the first block decrypted to read the length. With 16-byte blocks and a
// length field of 44, InPacketLength is 48, leaving 32 body bytes, which is block aligned.
int headerBytes = Math.Min(remaining, InBlockSize - InRead);
AppendInput(data, offset, headerBytes);
offset += headerBytes;
remaining -= headerBytes;
if (InRead < InBlockSize) {
continue;
}
if (InCipher != null) {
DecryptInput();
}
InPacketLength = BufferHelper.ReadInt32(InBuffer, 0) + LengthFieldSize;
}
if (LogDebugEnabled) {
LogDebugData("Header Read(" + InRead.ToString() + ") bytes, Decrypted(" + InDecrypted.ToString() + ") bytes:\r\n" + HexDumpRange(InBuffer, 0, InRead) + "\r\nPacket Length: " + InPacketLength.ToString());
}
if (InPacketLength < 0 || !AuthenticationComplete && InPacketLength > MaxPreAuthPacketLength || InPacketLength > 10485760) {
throw new EngineException(ErrorInvalidPacketLength, "Invalid SSH packet length.");
}
if (!IsInAead()) {
// The rest of a non-AEAD packet must be a whole number of blocks, or it is rejected as misaligned.
int blockSize = InBlockSize > 0 ? InBlockSize : MinBlockSize;
int bodyLength = InPacketLength - InRead;
if (bodyLength < 0 || bodyLength % blockSize != 0) {
throw new EngineException(ErrorInvalidPacketLength, "Invalid SSH packet alignment.");
}
}
if (InPacketLength > InBuffer.Length) {
byte[] grown = new byte[InPacketLength];
ScpIO.ArrayHelper.Copy(InBuffer, 0, grown, 0, InRead);
InBuffer = grown;
}
ReadState = ReadStateBody;
}
// With encrypt-then-MAC, ciphertext is fed to the MAC as it arrives, then each chunk is decrypted
// as whole blocks allow.
if (ReadState == ReadStateBody) {
count = Math.Min(remaining, InPacketLength - InRead);
if (InEtm) {
if (InUmac != null) {
InUmac.UmacUpdate(data, offset, count);
} else if (InHmac != null) {
InHmac.HashUpdateRange(data, offset, count, false);
}
}
AppendInput(data, offset, count);
if (InCipher != null) {
DecryptInput();
}
offset += count;
remaining -= count;
if (LogDebugEnabled) {
LogDebugData("Body Read(" + InRead.ToString() + ") bytes, Decrypted(" + InDecrypted.ToString() + ") bytes:\r\n" + HexDumpRange(InBuffer, 0, InRead));
}
if (InRead < InPacketLength) {
continue;
}
ReadState = ReadStateMac;
}
if (InMacLength > 0) {
count = Math.Min(remaining, InMacLength - InMacIndex);
ScpIO.ArrayHelper.Copy(data, offset, InMac, InMacIndex, count);
InMacIndex += count;
offset += count;
remaining -= count;
}
// Checks the tag once it is complete. Without encrypt-then-MAC, the MAC is computed over sequence
// number plus decrypted packet. UMAC finishes with the 8-byte sequence nonce, and HMAC compares
// only the first InMacLength bytes, so truncated variants check 12 bytes.
if (InMacIndex >= InMacLength) {
if (InUmac != null) {
if (!InEtm) {
InUmac.UmacUpdate(InBuffer, 0, InPacketLength);
}
InUmac.UmacFinish(BufferHelper.LongToBytes(InSequence));
if (!ByteQueue2.BytesEqual(InUmac.GetUmacTag(), InMac)) {
string message = "SSH packet verification failed: UMAC mismatch (sequence number " + InSequence.ToString() + ").";
throw new EngineException(ErrorPacketDecrypt, message);
}
} else if (InHmac != null) {
if (!InEtm) {
InHmac.ResetHash();
byte[] sequence = BufferHelper.IntToBytes(InSequence);
InHmac.HashUpdate(sequence, false);
InHmac.HashUpdateRange(InBuffer, 0, InPacketLength, false);
}
InHmac.HashUpdate(EmptyBytes.Empty, true);
byte[] expected = InHmac.GetHashValue();
for (int i = 0; i < InMacLength; i++) {
if (expected[i] != InMac[i]) {
string message = "SSH packet verification failed: HMAC mismatch (sequence number " + InSequence.ToString() + ").";
throw new EngineException(ErrorPacketDecrypt, message);
}
}
}
// Counted for every packet, including those before the first keys, matching the sender's
// OutSequence.
InSequence++;
if (InPacketLength < PacketHeaderSize) {
throw new EngineException(ErrorInvalidPacketLength, "Invalid SSH packet length.");
}
// Payload equals total minus the 5 header bytes, the padding and any AEAD tag: 48 total with 11
// padding leaves 32, and 68 with 15 padding and a tag leaves 32. The payload begins with the
// message type.
int payloadLength = InPacketLength - PacketHeaderSize - (InBuffer[LengthFieldSize] & 255) - (IsInAead() ? 16 : 0);
if (payloadLength < 0) {
throw new EngineException(ErrorInvalidPacketLength, "Invalid SSH packet padding length.");
}
byte[] payload = BufferHelper.SubArray(InBuffer, PacketHeaderSize, payloadLength);
int payloadOffset = 0;
// The first compressed payload must start with a zlib header; the error messages below name each
// rule it checks. The inflater then runs until its input is consumed, growing InflateBuffer by
// 65536 bytes when full.
if (Inflater != null) {
if (!InflateHeaderRead) {
string error = null;
int cmf = payload[payloadOffset++] & 255;
int flags = payload[payloadOffset++] & 255;
if ((cmf & 15) != MinBlockSize) {
error = "Unsupported compression algorithm, or stream is not in zlib format.";
}
else if (cmf > 127) {
error = "Unsupported LZ77 window size.";
}
else if ((flags & 32) == 32) {
error = "Dictionaries are not supported.";
}
else if (((cmf << 8) + flags) % 31 != 0) {
error = "FCHECK value is incorrect.";
}
if (error != null) {
throw new EngineException(ErrorDataFormat, error);
}
InflateHeaderRead = true;
}
Inflater.SetInput(payload, payloadOffset, payload.Length - payloadOffset);
int inflated = 0;
do {
if (InflateBuffer.Length == inflated) {
byte[] grown = new byte[inflated + BufferChunkSize];
ScpIO.ArrayHelper.Copy(InflateBuffer, 0, grown, 0, inflated);
InflateBuffer = grown;
}
inflated += Inflater.Inflate(InflateBuffer, inflated, InflateBuffer.Length - inflated);
} while (Inflater.AvailableInput() > 0);
payload = BufferHelper.SubArray(InflateBuffer, 0, inflated);
}
// The state is reset before dispatch so the next packet starts clean even if a handler throws.
ReadState = ReadStateStart;
DataEventArgs packet = new DataEventArgs(payload);
// Skips the type byte so handlers read fields directly; GetMessageType still reads byte 0.
packet.ReadByte();
LogPacket(packet, false);
if (!HandleMessage(packet)) {
PacketQueue.Add(packet);
}
ThreadWaiter.NotifyAll(SyncRoot);
// After a queued USERAUTH_SUCCESS (52) with delayed zlib, the bytes that follow are compressed.
// They are saved in PendingInput, and receiving stops until EnableCompression replays them.
if (PacketQueue.Count > 0 && ServerCompressionName.Equals("zlib@openssh.com") && GetMessageType(packet) == 52) {
if (remaining > 0) {
PendingInput.AppendSegment(data, offset, remaining);
}
SetReceiving(false);
return;
}
// With the default 1 GiB threshold, once received plus sent bytes reach 1073741824, a rekey starts
// unless one is pending or a packet is being sent. A threshold of 0 disables it.
if (KexState == 4) {
BytesSinceKex += InPacketLength;
if (BytesSinceKex >= KeyRenegotiationThreshold && KeyRenegotiationThreshold > 0 && !RenegotiationPending && !Sending) {
RenegotiationPending = true;
KexState = 4;
LogInfo("Key renegotiation threshold exceeded. Beginning key renegotiation.");
SendKexInit();
}
}
}
}
} catch (Exception ex) {
HandleError(ex is EngineException ? (EngineException)ex : new EngineException(ex));
}
}
private bool IsOutAead() {
return OutCipher != null && OutCipher.IsAead();
}

private bool IsInAead() {
return InCipher != null && InCipher.IsAead();
}

/// <summary>
/// Chooses by name, so DeriveKeys and ReadKexInit can skip MAC handling before any cipher object
/// exists.
/// </summary>
private bool IsAeadCipher(string cipherName) {
return cipherName.Equals("aes128-gcm@openssh.com") || cipherName.Equals("aes256-gcm@openssh.com") || cipherName.Equals("AEAD_AES_128_GCM") || cipherName.Equals("AEAD_AES_256_GCM") || cipherName.Equals("chacha20-poly1305@openssh.com");
}

/// <summary>
/// Returns a copy with secrets replaced by '*' (42). For a USERAUTH_REQUEST using the password
/// method, it masks the password and, when changing, the new password; other methods return the
/// input array unchanged. For message 61 it masks each response, and for 31 and 33 the first
/// string.
/// </summary>
private byte[] MaskSensitiveData(byte[] data, int offset) {
byte[] copy = new byte[data.Length];
ScpIO.ArrayHelper.Copy(data, 0, copy, 0, copy.Length);
DataEventArgs reader = new DataEventArgs(copy);
reader.Skip(offset);
byte type = reader.ReadByte();
if (type == 50) {
reader.ReadString();
reader.ReadString();
if (!reader.ReadString().Equals("password")) {
return data;
}
bool changing = reader.ReadBoolean();
int passwordLength = reader.ReadInt();
for (int i = 0; i < passwordLength; i++) {
copy[reader.GetPosition() + i] = 42;
}
if (changing) {
reader.Skip(passwordLength);
int newPasswordLength = reader.ReadInt();
for (int i = 0; i < newPasswordLength; i++) {
copy[reader.GetPosition() + i] = 42;
}
}
}
else if (type == 61) {
int responseCount = reader.ReadInt();
for (int i = 0; i < responseCount; i++) {
int responseLength = reader.ReadInt();
for (int j = 0; j < responseLength; j++) {
copy[reader.GetPosition() + j] = 42;
}
reader.Skip(responseLength);
}
}
else if (type == 31 || type == 33) {
int keyLength = reader.ReadInt();
for (int i = 0; i < keyLength; i++) {
copy[reader.GetPosition() + i] = 42;
}
}
return copy;
}

/// <summary>
/// Packets are logged only above level 1, with hex bytes at level 3.
/// </summary>
private void LogPacket(DataEventArgs packet, bool outgoing) {
if (LogLevel > 1) {
WriteLog(LogLevel, DescribePacket(packet, outgoing, LogLevel == 3), InfoCategory);
}
}

private void LogAlgorithms(bool local, string[] kexList, string[] hostKeyList, string[] cipherList, string[] macList, string[] compressionList) {
if (LogLevel >= 2) {
string text = local ? "Local Algorithms: " : "Remote Algorithms: ";
text = text + "\r\n    Key exchange algorithms: \r\n        " + BufferHelper.JoinArray(kexList, ",\r\n        ");
text = text + "\r\n    Server host key algorithms: \r\n        " + BufferHelper.JoinArray(hostKeyList, ",\r\n        ");
text = text + "\r\n    Encryption algorithms: \r\n        " + BufferHelper.JoinArray(cipherList, ",\r\n        ");
text = text + "\r\n    MAC algorithms: \r\n        " + BufferHelper.JoinArray(macList, ",\r\n        ");
text = text + "\r\n    Compression algorithms: \r\n        " + BufferHelper.JoinArray(compressionList, ",\r\n        ");
if (local) {
string[] signatureList = BufferHelper.SplitList(GetSignatureAlgorithms(), ",");
text = text + "\r\n    Public key signature algorithms: \r\n        " + BufferHelper.JoinArray(signatureList, ",\r\n        ");
}
LogLevelMessage(2, text);
}
}

/// <summary>
/// Outgoing packets keep five reserved bytes before the type, so the type is read at offset 5;
/// incoming payloads start with it. Secrets and keys are masked as configured. GSS kex algorithms
/// rename types 30 to 34, 40 and 41. Data packets omit hex bytes when LogSshPackets is false. The
/// spacing aligns names after one-, two- and three-digit types.
/// </summary>
private string DescribePacket(DataEventArgs packet, bool outgoing, bool includeBytes) {
DnReader writer = new DnReader();
int typeIndex = outgoing ? PacketHeaderSize : 0;
byte[] bytes = packet.GetBuffer();
if (ShouldMaskPasswords()) {
if (bytes[typeIndex] == 50 || bytes[typeIndex] == 61) {
bytes = MaskSensitiveData(bytes, typeIndex);
}
}
if (MaskPublicKeys) {
if (bytes[typeIndex] == 31 || bytes[typeIndex] == 33) {
bytes = MaskSensitiveData(bytes, typeIndex);
}
}
string name = "Unknown";
switch (bytes[typeIndex]) {
case 1: name = "SSH_MSG_DISCONNECT"; break;
case 2: name = "SSH_MSG_IGNORE"; break;
case 3: name = "SSH_MSG_UNIMPLEMENTED"; break;
case 4: name = "SSH_MSG_DEBUG"; break;
case 5: name = "SSH_MSG_SERVICE_REQUEST"; break;
case 6: name = "SSH_MSG_SERVICE_ACCEPT"; break;
case 7: name = "SSH_MSG_EXT_INFO"; break;
case 20: name = "SSH_MSG_KEXINIT"; break;
case 21: name = "SSH_MSG_NEWKEYS"; break;
case 30: name = "SSH_MSG_KEXDH_INIT"; break;
case 31: name = "SSH_MSG_KEXDH_REPLY"; break;
case 32: name = "SSH_MSG_KEX_DH_GEX_INIT"; break;
case 33: name = "SSH_MSG_KEX_DH_GEX_REPLY"; break;
case 34: name = "SSH_MSG_KEX_DH_GEX_REQUEST"; break;
case 50: name = "SSH_MSG_USERAUTH_REQUEST"; break;
case 51: name = "SSH_MSG_USERAUTH_FAILURE"; break;
case 52: name = "SSH_MSG_USERAUTH_SUCCESS"; break;
case 53: name = "SSH_MSG_USERAUTH_BANNER"; break;
case 60: name = "SSH_MSG_USERAUTH_PK_OK (or SSH_MSG_USERAUTH_INFO_REQUEST)"; break;
case 61: name = "SSH_MSG_USERAUTH_INFO_RESPONSE"; break;
case 63: name = "SSH_MSG_USERAUTH_GSSAPI_EXCHANGE_COMPLETE"; break;
case 64: name = "SSH_MSG_USERAUTH_GSSAPI_ERROR"; break;
case 65: name = "SSH_MSG_USERAUTH_GSSAPI_ERRTOK"; break;
case 66: name = "SSH_MSG_USERAUTH_GSSAPI_MIC"; break;
case 80: name = "SSH_MSG_GLOBAL_REQUEST"; break;
case 81: name = "SSH_MSG_REQUEST_SUCCESS"; break;
case 82: name = "SSH_MSG_REQUEST_FAILURE"; break;
case 90: name = "SSH_MSG_CHANNEL_OPEN"; break;
case 91: name = "SSH_MSG_CHANNEL_OPEN_CONFIRMATION"; break;
case 92: name = "SSH_MSG_CHANNEL_OPEN_FAILURE"; break;
case 93: name = "SSH_MSG_CHANNEL_WINDOW_ADJUST"; break;
case 94: name = "SSH_MSG_CHANNEL_DATA"; break;
case 95: name = "SSH_MSG_CHANNEL_EXTENDED_DATA"; break;
case 96: name = "SSH_MSG_CHANNEL_EOF"; break;
case 97: name = "SSH_MSG_CHANNEL_CLOSE"; break;
case 98: name = "SSH_MSG_CHANNEL_REQUEST"; break;
case 99: name = "SSH_MSG_CHANNEL_SUCCESS"; break;
case 100: name = "SSH_MSG_CHANNEL_FAILURE"; break;
}
if (KexAlgorithmName.Length > 0 && SshAlgorithms.IsGssAlgorithm(KexAlgorithmName)) {
switch (bytes[typeIndex]) {
case 30: name = "SSH_MSG_KEXGSS_INIT"; break;
case 31: name = "SSH_MSG_KEXGSS_CONTINUE"; break;
case 32: name = "SSH_MSG_KEXGSS_COMPLETE"; break;
case 33: name = "SSH_MSG_KEXGSS_HOSTKEY"; break;
case 34: name = "SSH_MSG_KEXGSS_ERROR"; break;
case 40: name = "SSH_MSG_KEXGSS_GROUPREQ"; break;
case 41: name = "SSH_MSG_KEXGSS_GROUP"; break;
default: break;
}
}
if (bytes[typeIndex] == 94 && !LogSshPackets) {
includeBytes = false;
}
string spacing = bytes[typeIndex] >= 100 ? "" : bytes[typeIndex] >= 10 ? " " : "  ";
writer.AppendFormat("[SSH] %s packet type (%d)%s%s.", new object[]{outgoing ? "Outgoing" : "Incoming", bytes[typeIndex], spacing, name});
if (includeBytes) {
writer.Append(LineEnding);
writer.AppendHexDump(bytes, typeIndex, bytes.Length - typeIndex);
}
return writer.ToText();
}

/// <summary>
/// Adds a trailing line ending when missing and routes the text through NotifyServiceRequest with a
/// "[Debug]" prefix.
/// </summary>
private void LogDebugData(string text) {
if (LogDebugEnabled) {
if (!text.EndsWith(LineEnding, StringComparison.Ordinal)) {
text += LineEnding;
}
NotifyServiceRequest("[Debug] " + text);
}
}

private string HexDump(byte[] data) {
return HexDumpRange(data, 0, data.Length);
}

/// <summary>
/// Writes 16 hex bytes per line, each followed by a space.
/// </summary>
private string HexDumpRange(byte[] data, int offset, int length) {
ScpIO.HexDumpBuilder builder = new ScpIO.HexDumpBuilder();
int index = offset;
int end = Math.Min(data.Length, offset + length);
while (index < end) {
for (int column = 0; column < 16 && index < data.Length; column++, index++) {
builder.Append(BufferHelper.ToHex(data[index], 1, true));
builder.Append(" ");
}
builder.Append(LineEnding);
}
return builder.ToText();
}

/// <summary>
/// Rewrites GSS kex names in the array GetKexList returns to their forms with the mechanism id
/// appended, then joins them with commas.
/// </summary>
private string GetKexListString() {
string[] kexList = GetKexList();
for (int i = 0; i < kexList.Length; i++) {
if (kexList[i].Equals(SshAlgorithms.GssGroup14Sha256Kex)) {
kexList[i] = SshAlgorithms.GssGroup14Sha256WithOid;
}
else if (kexList[i].Equals(SshAlgorithms.GssGroup16Sha512Kex)) {
kexList[i] = SshAlgorithms.GssGroup16Sha512WithOid;
}
else if (kexList[i].Equals(SshAlgorithms.GssNistp256Sha256Kex)) {
kexList[i] = SshAlgorithms.GssNistp256Sha256WithOid;
}
else if (kexList[i].Equals(SshAlgorithms.GssCurve25519Sha256Kex)) {
kexList[i] = SshAlgorithms.GssCurve25519Sha256WithOid;
}
else if (kexList[i].Equals(SshAlgorithms.GssGroup14Sha1Kex)) {
kexList[i] = SshAlgorithms.GssGroup14Sha1WithOid;
}
else if (kexList[i].Equals(SshAlgorithms.GssGexSha1Kex)) {
kexList[i] = SshAlgorithms.GssGexSha1WithOid;
}
}
return BufferHelper.JoinArray(kexList, ",");
}

public void LogInfo(string message) {
LogLevelMessage(1, message);
}

/// <summary>
/// Forwards the message to NotifyServiceRequest whatever the level, while LogAtLevel writes it only
/// when the level allows. LogInfoMessage skips the notification.
/// </summary>
public void LogLevelMessage(int level, string message) {
LogAtLevel(level, message, InfoCategory);
NotifyServiceRequest(message);
}

public void LogInfoMessage(string message) {
LogAtLevel(1, message, InfoCategory);
}

public void LogTrace(string message, string category) {
LogAtLevel(3, message, category);
}

public void LogDebugMessage(string message, string category) {
LogAtLevel(2, message, category);
}

public void LogAtLevel(int level, string message, string category) {
if (level > LogLevel) {
return;
}
WriteLog(level, message, category);
}

/// <summary>
/// True only for the two X.509 host key names, compared with AlgorithmEquals.
/// </summary>
protected internal static bool IsCertificateAlgorithm(string algorithm) {
if (BufferHelper.IsNullOrEmpty(algorithm)) {
return false;
}
return BufferHelper.AlgorithmEquals(algorithm, "x509v3-sign-rsa") || BufferHelper.AlgorithmEquals(algorithm, "x509v3-sign-dss");
}

/// <summary>
/// Resetting KexState makes IsKexComplete false, so senders waiting for key exchange stop passing
/// the check.
/// </summary>
public override void OnDisconnectReceived(int code, string description) {
base.OnDisconnectReceived(code, description);
KeepAliveSent = 0;
KexState = 0;
}

public override void OnCloseReceived(int code, string description) {
base.OnCloseReceived(code, description);
KeepAliveSent = 0;
}

/// <summary>
/// Clears BlockSend on all channels and signals those that are writable.
/// </summary>
public override void OnConnectionLost() {
ResumeChannels(1);
}

/// <summary>
/// Hooks for subclasses; empty here.
/// </summary>
protected internal virtual void OnChannelEof(SshChannel channel) {
}

protected internal virtual void OnChannelExtendedData(SshChannel channel, DataEventArgs packet) {
}

protected internal virtual void OnChannelReady(SshChannel channel) {
}
}
}
