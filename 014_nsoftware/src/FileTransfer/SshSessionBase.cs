/*
 * Holds the per-connection state of an SSH session: algorithm lists, key-exchange material, keys,
 * buffers, counters and socket settings. It exposes getters, setters and async entry points, most
 * of which forward to members of the same partial class or of SshConnectionBase. Construction runs
 * the base constructor, then ResetState, then the OnInitialize hook. ConnectAsync runs ResetState
 * again after the base connect, so most configuration returns to its defaults. Outgoing packets
 * travel SendPacketInternalAsync, then ReadPacketInternalAsync, then ProcessKeyExchangeAsync, then
 * SendPacketCoreAsync. Channel sends look up the channel by name, then write, queue or split the
 * data depending on the remote window.
 */
using System;
using System.Collections;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace FileTransfer {

internal abstract partial class SshSessionBase : SshConnectionBase {

    #region Constants

    /// <summary>
    /// Codes from 1000 upward are the error, state and message numbers of the session.
    /// SetRemoteVersion, for example, raises ErrorVersion (1002) in its SshException.
    /// </summary>
    public const int ErrorProtocol = 1000;
    public const int ErrorKeyExchange = 1001;
    public const int ErrorVersion = 1002;
    public const int ErrorAuthentication = 1003;
    public const int ErrorChannel = 1004;
    public const int ErrorPacket = 1005;
    public const int ErrorGenerateX = 1006;
    public const int ErrorHostKey = 1010;
    public const int ErrorCipher = 1011;
    public const int ErrorMac = 1012;
    public const int ErrorCompression = 1013;
    public const int ErrorRekey = 1014;
    public const int ErrorDisconnect = 1015;
    public const int ErrorUnsupported = 1016;
    public const int StateIdle = 1020;
    public const int InvalidChannelErrorCode = 1021;
    public const int StateAuthenticating = 1022;
    public const int StateConnected = 1023;
    public const int StateClosing = 1024;
    public const int StateClosed = 1025;
    public const int StateFailed = 1026;
    public const int StateReset = 1027;
    public const int ErrorDhGroup = 1034;
    public const int StateDisposed = 1098;
    public const int MsgDisconnect = 1130;
    public const int MsgIgnore = 1131;
    public const int MsgUnimplemented = 1132;
    public const int MsgDebug = 1133;
    public const int MsgServiceRequest = 1141;
    public const int MsgKexInit = 1200;
    /// <summary>
    /// The AuthStep, Compress, KexStep, ClosePhase and Mode groups reuse small numbers, and several
    /// of them equal 1. A value is therefore only meaningful within its own group.
    /// </summary>
    public const int AuthStepNone = 0;
    public const int AuthStepBanner = 1;
    public const int AuthStepPassword = 2;
    public const int AuthStepKey = 3;
    public const int AuthStepDone = 4;
    public const int CompressNone = 0;
    public const int CompressLocal = 1;
    public const int CompressRemote = 2;
    public const int CompressAll = 4;
    public const int KexStepOne = 1;
    public const int KexStepTwo = 2;
    public const int ClosePhaseNone = 0;
    public const int ClosePhaseSent = 1;
    public const int ClosePhaseReceived = 2;
    public const int ClosePhaseDone = 3;
    public const int ModeEnabled = 1;
    public const int ModeDisabled = 0;
    public const int ModeRequired = 1;
    public const int ModePreferred = 2;
    public const int ModeLegacy = 3;
    public const string InfoCategory = "Info";
    private const int DefaultPadding = 4;
    private const int MinPadding = 5;
    private const int BlockSize = 16;
    private const int IvSize = 16;
    private const int MacIndexSize = 8;
    private const int LengthFieldSize = 4;
    private const int ChannelTypeNone = 0;
    private const int ChannelTypeOpen = 1;
    private const int ChannelTypeData = 2;
    private const int ChannelTypeClose = 3;
    private const int ChannelTypeExtended = 4;
    /// <summary>
    /// Same text as the initial value of the VersionPattern field. SetRemoteVersion tests against
    /// VersionPattern, not against this constant.
    /// </summary>
    protected internal const string SupportedVersionPatterns = "*SSH-1.99-*,*SSH-2.0-*";
    private const int LargeBufferSize = 65536;
    private const int SmallBufferSize = 1024;
    protected internal const int DefaultWindowSize = 1024;
    protected internal const int NoLimit = 0;
    protected internal const int MaxAttempts = 5;

    #endregion

    #region Fields

    /// <summary>
    /// SetRemoteVersion assigns this only after the version passes the pattern check. ResetState
    /// clears it to null.
    /// </summary>
    protected internal string RemoteVersion;
    protected internal int ReadTimeout;
    /// <summary>
    /// ResetState sets this to 0. IsKeyExchangeComplete reports true only when it equals exactly 4.
    /// </summary>
    protected internal int State;
    protected internal bool IsRekeying;
    protected internal bool IsClosing;
    private long BytesSent;
    private bool IsStrictMode;
    private CertificateHandle HostCertificate;
    protected internal BigNumber Prime;
    protected internal BigNumber Generator;
    protected internal BigNumber PublicValue;
    protected internal BigNumber ExchangeHash2;
    protected internal BigNumber SendMacKey;
    protected internal BigNumber ReceiveMacKey;
    protected internal BigNumber CompressionState;
    protected internal bool IsEncrypted;
    protected internal CipherTransform DhEngine;
    protected internal byte[] SessionId;
    protected internal byte[] ExchangeHash;
    protected internal byte[] ClientKexInit;
    protected internal byte[] ServerKexInit;
    protected internal byte[] HostKey;
    private bool IsAuthenticated;
    private bool IsHandshakeDone;
    protected internal bool IsCompressionActive;
    protected internal string LocalIdentity;
    protected internal byte[] HostKeyBlob;
    protected internal byte[] SignatureBlob;
    protected internal string UserName;
    protected internal byte[] IvClientToServer;
    protected internal byte[] IvServerToClient;
    protected internal byte[] KeyClientToServer;
    public string BannerText;
    protected internal string ServiceName;
    protected internal byte[] ExchangeK;
    protected internal byte[] ExchangeF;
    protected internal string Password;
    protected internal byte[] PrivateKeyData;
    protected internal EcCurveKey ActiveKeyExchange;
    public string HostName;
    private CipherTransform IncomingPacket;
    private CipherTransform PendingPacket;
    private byte[] ReadBuffer;
    private byte[] WriteBuffer;
    private int ReadOffset;
    private int WriteOffset;
    private int PacketSequence;
    private int ReceiveSequence;
    private int SendSequence;
    private int RekeyCounter;
    private CipherTransform LastPacket;
    private CipherTransform LastReply;
    private CipherTransform PendingReply;
    private CipherTransform ScratchPacket;
    private bool IsPaused;
    private bool IsReadOnly;
    private int ChannelCount;
    private int ChannelIndex;
    private int WindowAdjusts;
    private int PacketsIn;
    private int PacketsOut;
    private Compressor HostKeyInfo;
    private bool IsHostKeyKnown;
    private Decompressor IdleTimer;
    private bool IsDisposed;
    private bool IsCompressed;
    private bool IsEncryptionReady;
    protected internal bool IsConnectedFlag;
    protected internal int ConnectAttempts;
    protected internal bool IsTracing;
    private bool IsKeepAlive;
    private int KeepAliveInterval;
    protected internal long MaxBytes;
    protected internal int MaxPacketSize;
    private bool IsCancelled;
    private int ConnectTimeout;
    private int RetryDelay;
    private bool IsPasswordAuth;
    private bool IsKeyboardAuth;
    protected internal bool IsAgentForwarded;
    protected internal bool IsX11Forwarded;
    private CertificateModel.AlgorithmList SupportedKeys;
    private bool IsDirty;
    protected internal byte[] ClientKexPayload;
    protected internal byte[] ServerKexPayload;
    protected internal byte[] ChallengeData;

    /// <summary>
    /// For each field that ResetState assigns, its initializer here is overwritten during
    /// construction, because the constructor runs ResetState. A default changed here but not there
    /// has no effect.
    /// </summary>
    private CertificateModel.AlgorithmList HostKeyCollection = new CertificateModel.AlgorithmList();
    protected internal bool IsServerMode = true;
    protected internal string GroupName = "";
    protected internal string ClientVersion = "";
    protected internal Hashtable Properties = new Hashtable();
    private int MaxSendBuffer = 2097152;
    private int MaxReceiveBuffer = 32768;
    /// <summary>
    /// 1073741824 is 2^30. The send and receive limits above are 2^21 and 2^15.
    /// </summary>
    private long MaxSessionBytes = 1073741824L;
    private bool UseCompression = true;
    private bool OpenSshCompatible = true;
    /// <summary>
    /// These start as the shared SshAlgorithmLists arrays. Most Apply methods replace the reference
    /// with the caller's own array rather than writing into these.
    /// </summary>
    private string[] KexAlgorithms = SshAlgorithmLists.AllKexAlgorithms;
    private string[] HostKeyAlgorithms = SshAlgorithmLists.HostKeyNames;
    private string[] CipherAlgorithms = SshAlgorithmLists.CipherNames;
    private string[] MacAlgorithms = SshAlgorithmLists.MacNames;
    private string[] CompressionAlgorithms = SshAlgorithmLists.CompressionNames;
    protected internal int InitialWindow = 2048;
    protected internal int MinWindow = 1024;
    protected internal int MaxWindow = 8192;
    protected internal string ExpectedBanner = "";
    protected internal string LocalBanner = "";
    protected internal byte[] EmptyKeyA = LicenseChecker.EmptyBytes;
    protected internal byte[] EmptyKeyB = LicenseChecker.EmptyBytes;
    protected internal byte[] EmptyIvA = LicenseChecker.EmptyBytes;
    protected internal byte[] EmptyIvB = LicenseChecker.EmptyBytes;
    protected internal byte[] EmptyMacA = LicenseChecker.EmptyBytes;
    protected internal byte[] EmptyMacB = LicenseChecker.EmptyBytes;
    protected internal byte[] EmptySecretA = LicenseChecker.EmptyBytes;
    protected internal byte[] EmptySecretB = LicenseChecker.EmptyBytes;
    /// <summary>
    /// Each ResetState allocates a fresh 65536-byte array, so bytes held in the old buffer are not
    /// carried over.
    /// </summary>
    private byte[] ReceiveBuffer = new byte[65536];
    private byte[] ReceiveKeyBuffer = LicenseChecker.EmptyBytes;
    private byte[] SendKeyBuffer = LicenseChecker.EmptyBytes;
    private byte[] SendIvBuffer = LicenseChecker.EmptyBytes;
    private bool IsFirstKex = true;
    private int KeepAliveCountMax = 5;
    private int ChannelBufferSize = 1024;
    private bool ChannelDataAllowed = true;
    private int LogLevelThreshold = 1;
    private int ProtocolMajor = 1;
    /// <summary>
    /// ResetState does not touch these queues, so their contents outlive a ConnectAsync.
    /// </summary>
    private ByteAccumulator OutgoingQueue = new ByteAccumulator();
    private ByteAccumulator IncomingQueue = new ByteAccumulator();
    /// <summary>
    /// Not restored by ResetState, unlike most other settings.
    /// </summary>
    private string VersionPattern = "*SSH-1.99-*,*SSH-2.0-*";
    protected internal string ServerBanner = "";
    protected internal string[] HostKeyAlgorithmList = SshAlgorithmLists.SignatureNames;
    /// <summary>
    /// ResetState leaves these three flags alone, so values set through SetCompressionEnabled and
    /// SetStrictKex survive ConnectAsync.
    /// </summary>
    protected internal bool IsUserAuthEnabled = true;
    protected internal bool IsCompressionEnabled = true;
    protected internal bool IsStrictKex = true;
    protected KerberosAuthenticator ExchangeState = new KerberosAuthenticator();
    /// <summary>
    /// Each semaphore is created with one free slot and a maximum of one, so at most one holder
    /// enters at a time, and callers can wait with WaitAsync.
    /// </summary>
    private SemaphoreSlim SendLock = new SemaphoreSlim(1, 1);
    private SemaphoreSlim ReceiveLock = new SemaphoreSlim(1, 1);
    private SemaphoreSlim RekeyLock = new SemaphoreSlim(1, 1);
    private SemaphoreSlim CloseLock = new SemaphoreSlim(1, 1);

    #endregion

    #region Abstract Members

    /// <summary>
    /// Subclasses supply the wire-level pieces. These are packet reading and writing, picking one
    /// algorithm from a client list and a server list, and the channel, banner and key-exchange
    /// sends.
    /// </summary>
    public abstract void SetPrivateValue(BigNumber value);
    public abstract void SetReceiveCipher(BigNumber value);
    public abstract void SetSendKeys(byte[] keys);
    public abstract void SetReceiveKeys(byte[] keys);
    public abstract void SetLocalVersion(string version);
    public abstract void SetRemoteBanner(string banner);
    public abstract string GetServiceName();
    public abstract void SetSessionId(byte[] id);
    public abstract void SetExchangeHash(byte[] hash);
    public abstract Task SendDisconnectAsync(CancellationToken cancellationToken);
    protected internal abstract Task ReadPacketAsync();
    protected internal abstract Task WritePacketAsync();
    protected internal abstract string NegotiateAlgorithm(string[] clientList, string[] serverList);
    protected internal abstract Task SendMessageAsync(SshChannel2 channel, CancellationToken cancellationToken);
    protected internal abstract Task SendPacketAsync(SshChannel2 channel, Packet packet, CancellationToken cancellationToken);
    protected internal abstract Task SendKeyExchangeAsync(string name, string value, byte[] data, bool[] flags, CancellationToken cancellationToken);
    protected internal abstract Task ReceiveMessageAsync(SshChannel2 channel, CancellationToken cancellationToken);
    protected internal abstract Task ProcessMessageAsync(SshChannel2 channel, string name, Packet packet, bool[] flags, CancellationToken cancellationToken);
    protected internal abstract Task DispatchMessageAsync(SshChannel2 channel, string name, Packet packet, CancellationToken cancellationToken);
    protected internal abstract Task SendBannerAsync(string banner, CancellationToken cancellationToken);

    #endregion

    #region Constructors

    /// <summary>
    /// The cast on null selects the (object, Socket, object) overload, so this constructor builds
    /// the session without a socket.
    /// </summary>
    public SshSessionBase(object owner, object options) : this(owner, (Socket)null, options) {
    }

    /// <summary>
    /// ResetState runs before the virtual OnInitialize, so an override finds every default in place
    /// and may change it. A derived class's field initializers have already run at that point, but
    /// its constructor body has not.
    /// </summary>
    public SshSessionBase(object owner, Socket socket, object options) : base(owner, socket, options) {
        ResetState();
        OnInitialize();
    }

    #endregion

    /// <summary>
    /// Splits the pattern list on commas and returns true at the first pattern MaskMatcher accepts.
    /// It returns false when none match. The default list holds one pattern for SSH-1.99 and one
    /// for SSH-2.0.
    /// </summary>
    public static bool IsVersionMatch(string version, string patterns) {
        string[] patternList = StringHelper.Split(patterns, ",", true);
        foreach (string pattern in patternList) {
            if (MaskMatcher.Matches(version, pattern)) {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Called from the constructor and again after base.ConnectAsync. It clears key-exchange
    /// material, keys, sequence counters and buffers, and restores the algorithm lists, limits,
    /// timeouts and host certificate. Fields it does not assign keep their values, among them
    /// IsPasswordAuth, IsKeyboardAuth, ChannelDataAllowed, ProtocolMajor, IsStrictKex,
    /// IsCompressionEnabled, VersionPattern and the byte queues.
    /// </summary>
    private void ResetState() {
        HostKeyCollection = new CertificateModel.AlgorithmList();
        IsServerMode = true;
        RemoteVersion = null;
        GroupName = "";
        ClientVersion = "";
        // The field initializer makes a plain Hashtable, but this wrapper replaces it during
        // construction. GetProperties therefore always hands out the synchronized table.
        Properties = Hashtable.Synchronized(new Hashtable());
        ReadTimeout = 0;
        MaxSendBuffer = 2097152;
        MaxReceiveBuffer = 32768;
        State = 0;
        IsRekeying = false;
        IsClosing = false;
        MaxSessionBytes = 1073741824L;
        BytesSent = 0L;
        IsStrictMode = false;
        UseCompression = true;
        OpenSshCompatible = true;
        KexAlgorithms = SshAlgorithmLists.AllKexAlgorithms;
        HostKeyAlgorithms = SshAlgorithmLists.HostKeyNames;
        CipherAlgorithms = SshAlgorithmLists.CipherNames;
        MacAlgorithms = SshAlgorithmLists.MacNames;
        CompressionAlgorithms = SshAlgorithmLists.CompressionNames;
        HostKeyAlgorithmList = SshAlgorithmLists.SignatureNames;
        HostCertificate = null;
        // A certificate installed with SetHostCertificate before ConnectAsync is dropped here,
        // together with HostCertificate on the line above.
        SupportedKeys = new CertificateModel.AlgorithmList();

        Prime = null;
        Generator = null;
        PublicValue = null;
        ExchangeHash2 = null;
        SendMacKey = null;
        ReceiveMacKey = null;
        CompressionState = null;
        InitialWindow = 2048;
        MinWindow = 1024;
        MaxWindow = 8192;
        IsEncrypted = false;
        DhEngine = null;
        SessionId = null;
        ExchangeHash = null;
        ExpectedBanner = "";
        LocalBanner = "";
        ClientKexInit = null;
        ServerKexInit = null;
        HostKey = null;
        IsAuthenticated = false;
        IsHandshakeDone = false;
        IsCompressionActive = false;
        LocalIdentity = null;
        HostKeyBlob = null;
        SignatureBlob = null;
        UserName = null;
        IvClientToServer = null;
        IvServerToClient = null;
        KeyClientToServer = null;
        BannerText = null;
        ServiceName = null;
        ExchangeK = null;
        ExchangeF = null;

        EmptyKeyA = LicenseChecker.EmptyBytes;
        EmptyKeyB = LicenseChecker.EmptyBytes;
        EmptyIvA = LicenseChecker.EmptyBytes;
        EmptyIvB = LicenseChecker.EmptyBytes;
        EmptyMacA = LicenseChecker.EmptyBytes;
        EmptyMacB = LicenseChecker.EmptyBytes;
        EmptySecretA = LicenseChecker.EmptyBytes;
        EmptySecretB = LicenseChecker.EmptyBytes;

        Password = null;
        PrivateKeyData = null;
        HostName = null;
        IncomingPacket = null;
        ReadBuffer = null;
        ReadOffset = 0;
        PendingPacket = null;
        WriteBuffer = null;
        WriteOffset = 0;
        ReceiveBuffer = new byte[65536];
        PacketSequence = 0;
        ReceiveSequence = 0;
        SendSequence = 0;
        RekeyCounter = 0;
        LastPacket = null;
        PendingReply = null;
        IsPaused = false;
        IsReadOnly = false;
        ChannelCount = 0;
        ChannelIndex = 0;
        ReceiveKeyBuffer = LicenseChecker.EmptyBytes;
        WindowAdjusts = 0;
        PacketsIn = 0;
        PacketsOut = 0;
        HostKeyInfo = null;
        SendKeyBuffer = LicenseChecker.EmptyBytes;
        IsHostKeyKnown = false;
        IdleTimer = null;
        SendIvBuffer = LicenseChecker.EmptyBytes;
        IsDisposed = false;
        IsCompressed = false;
        IsEncryptionReady = false;
        IsConnectedFlag = false;
        ConnectAttempts = 0;
        IsFirstKex = true;
        IsKeepAlive = false;

        // These calls go to the base connection's socket settings, so every reset also reapplies
        // linger, the 65536-byte buffer size, no-delay, blocking mode and the timeout of 60.
        SetLinger(false);
        SetSocketBufferSize(65536);
        SetNoDelay(false);
        SetBlocking(true);
        SetTimeout(60);

        MaxBytes = 0L;
        KeepAliveInterval = 0;
        KeepAliveCountMax = 5;
        MaxPacketSize = 0;
        IsCancelled = false;
        ChannelBufferSize = 1024;
        ConnectTimeout = 0;
        LogLevelThreshold = 1;
        IsTracing = false;
        IsDirty = false;
    }

    #region Getters

    public int GetKeepAliveInterval() {
        return KeepAliveInterval;
    }

    public int GetKeepAliveCountMax() {
        return KeepAliveCountMax;
    }

    public string GetServiceNameText() {
        return GetServiceText();
    }

    public int GetChannelCount() {
        return CountChannels();
    }

    /// <summary>
    /// The minor protocol number lives in LogLevelThreshold. SetProtocolMinor writes the same
    /// field, and ResetState sets it to 1.
    /// </summary>
    public override int GetProtocolMinor() {
        return LogLevelThreshold;
    }

    /// <summary>
    /// Reads ChannelDataAllowed, which starts true and is not changed by ResetState.
    /// </summary>
    public bool GetIsSessionActive() {
        return ChannelDataAllowed;
    }

    public bool GetIsPasswordAuth() {
        return IsPasswordAuth;
    }

    public bool GetIsStrictMode() {
        return IsStrictMode;
    }

    public bool GetIsTracing() {
        return IsTracing;
    }

    /// <summary>
    /// Each GetAlgorithms method joins the array from the Get list method of the same suffix with
    /// commas. That is the separator the Set list methods split on.
    /// </summary>
    public string GetAlgorithmsKex() {
        return StringHelper.Join(",", GetKexList());
    }

    public string GetAlgorithmsCipher() {
        return StringHelper.Join(",", GetCipherList());
    }

    public string GetAlgorithmsMac() {
        return StringHelper.Join(",", GetMacList());
    }

    public string GetAlgorithmsHostKey() {
        return StringHelper.Join(",", GetHostKeyList());
    }

    public string GetAlgorithmsCompression() {
        return StringHelper.Join(",", GetCompressionList());
    }

    public string GetAlgorithmsServerKey() {
        return StringHelper.Join(",", GetServerKeyList());
    }

    /// <summary>
    /// Returns the stored CompressionAlgorithms array itself, not a filtered result. A caller
    /// writing into it changes the session's list.
    /// </summary>
    public string[] GetKexList() {
        return CompressionAlgorithms;
    }

    /// <summary>
    /// This getter and the ones below run the stored array through a SshAlgorithmLists filter on
    /// every call, so what they return can differ from what was set.
    /// </summary>
    public string[] GetCipherList() {
        return SshAlgorithmLists.FilterCiphers(CipherAlgorithms);
    }

    public string[] GetMacList() {
        return SshAlgorithmLists.FilterKexAlgorithms(KexAlgorithms);
    }

    public string[] GetHostKeyList() {
        return SshAlgorithmLists.FilterMacs(MacAlgorithms);
    }

    public string[] GetCompressionList() {
        return SshAlgorithmLists.FilterPublicKeys(HostKeyAlgorithms);
    }

    public string[] GetServerKeyList() {
        return SshAlgorithmLists.FilterSignatures(HostKeyAlgorithmList);
    }

    public CertificateHandle GetHostCertificate() {
        return HostCertificate;
    }

    public string GetRemoteVersion() {
        return RemoteVersion;
    }

    public Hashtable GetProperties() {
        return Properties;
    }

    public int GetMaxReceiveBuffer() {
        return MaxReceiveBuffer;
    }

    public int GetMaxSendBuffer() {
        return MaxSendBuffer;
    }

    public bool GetOpenSshCompatible() {
        return OpenSshCompatible;
    }

    public bool GetIsAuthenticated() {
        return IsAuthenticated;
    }

    public int GetChannelBufferSize() {
        return ChannelBufferSize;
    }

    public int GetConnectTimeout() {
        return ConnectTimeout;
    }

    public bool GetIsKeyboardAuth() {
        return IsKeyboardAuth;
    }

    public bool GetIsX11Forwarded() {
        return IsX11Forwarded;
    }

    public bool GetIsConnected() {
        return IsConnectedFlag;
    }

    #endregion

    #region Setters

    public void SetMaxReceiveBuffer(int value) {
        MaxReceiveBuffer = value;
    }

    public void SetKeepAliveInterval(int value) {
        KeepAliveInterval = value;
    }

    public void SetKeepAliveCountMax(int value) {
        KeepAliveCountMax = value;
    }

    /// <summary>
    /// Forwards to SetServiceText. The value is read back through GetServiceNameText, which calls
    /// GetServiceText.
    /// </summary>
    public void SetServiceName(string value) {
        SetServiceText(value);
    }

    /// <summary>
    /// Forwards to SetReconnectDelay and does not write the RetryDelay field.
    /// </summary>
    public void SetRetryDelay(int value) {
        SetReconnectDelay(value);
    }

    public override void SetProtocolMinor(int value) {
        LogLevelThreshold = value;
    }

    public void SetIsSessionActive(bool value) {
        ChannelDataAllowed = value;
    }

    public void SetIsPasswordAuth(bool value) {
        IsPasswordAuth = value;
    }

    public void SetIsStrictMode(bool value) {
        IsStrictMode = value;
    }

    public void SetIsKeyboardAuth(bool value) {
        IsKeyboardAuth = value;
    }

    public void SetProtocolMajor(int value) {
        ProtocolMajor = value;
    }

    /// <summary>
    /// The Set list methods take one comma-separated string, for example "a,b" becomes {"a","b"},
    /// and pass the array to the Apply method of the same suffix.
    /// </summary>
    public void SetKexList(string value) {
        ApplyKexList(StringHelper.Split(value, ",", true));
    }

    public void SetCipherList(string value) {
        ApplyCipherList(StringHelper.Split(value, ",", true));
    }

    public void SetMacList(string value) {
        ApplyMacList(StringHelper.Split(value, ",", true));
    }

    public void SetHostKeyList(string value) {
        ApplyHostKeyList(StringHelper.Split(value, ",", true));
    }

    public void SetCompressionList(string value) {
        ApplyCompressionList(StringHelper.Split(value, ",", true));
    }

    public void SetServerKeyList(string value) {
        ApplyServerKeyList(StringHelper.Split(value, ",", true));
    }

    public void SetChannelBufferSize(int value) {
        ChannelBufferSize = value;
    }

    public void SetConnectTimeout(int value) {
        ConnectTimeout = value;
    }

    /// <summary>
    /// Stores the array returned by FilterCompressions, not the caller's array.
    /// </summary>
    public void ApplyKexList(string[] names) {
        CompressionAlgorithms = SshAlgorithmLists.FilterCompressions(names);
    }

    /// <summary>
    /// The filter runs before the assignment, so if it throws, the stored list stays as it was.
    /// Otherwise the caller's own array is kept, and later writes to it show up in the session. The
    /// Apply methods below follow the same pattern.
    /// </summary>
    public void ApplyCipherList(string[] names) {
        SshAlgorithmLists.FilterCiphers(names);
        CipherAlgorithms = names;
    }

    public void ApplyMacList(string[] names) {
        SshAlgorithmLists.FilterKexAlgorithms(names);
        KexAlgorithms = names;
    }

    public void ApplyHostKeyList(string[] names) {
        SshAlgorithmLists.FilterMacs(names);
        MacAlgorithms = names;
    }

    public void ApplyCompressionList(string[] names) {
        SshAlgorithmLists.FilterPublicKeys(names);
        HostKeyAlgorithms = names;
    }

    public void ApplyServerKeyList(string[] names) {
        SshAlgorithmLists.FilterSignatures(names);
        HostKeyAlgorithmList = names;
    }

    public void SetCompressionEnabled(bool value) {
        IsCompressionEnabled = value;
    }

    public void SetStrictKex(bool value) {
        IsStrictKex = value;
    }

    /// <summary>
    /// Error 223 is raised only for a non-null certificate that lacks a private key. A null
    /// argument clears HostCertificate. In every accepted case SupportedKeys is emptied and the
    /// argument is added, so the list ends with exactly that one entry, null included.
    /// </summary>
    public void SetHostCertificate(CertificateHandle certificate) {
        if (certificate != null && !certificate.HasPrivateKey()) {
            throw new SshException(223, "SSHCert must have a private key.");
        }
        HostCertificate = certificate;
        SupportedKeys.Clear();
        SupportedKeys.Add((object)certificate);
    }

    /// <summary>
    /// Keeps the result of keys.Clone() rather than the caller's list. A null argument throws
    /// NullReferenceException.
    /// </summary>
    public void SetSupportedKeys(CertificateModel.AlgorithmList keys) {
        SupportedKeys = (CertificateModel.AlgorithmList)keys.Clone();
    }

    /// <summary>
    /// On a mismatch the exception carries ErrorVersion and the offending text, and RemoteVersion
    /// keeps its previous value.
    /// </summary>
    public void SetRemoteVersion(string version) {
        if (!IsVersionMatch(version, VersionPattern)) {
            throw new SshException(ErrorVersion, "Unrecognized remote SSH version string format: " + version);
        }
        RemoteVersion = version;
    }

    #endregion

    #region Asynchronous Operations

    /// <summary>
    /// ResetState runs only after the base connect completes. If the base connect throws, the reset
    /// is skipped. If it succeeds, settings made before connecting are mostly returned to defaults.
    /// </summary>
    public override async Task ConnectAsync() {
        await base.ConnectAsync().ConfigureAwait(false);
        ResetState();
    }

    internal override async Task ReadAsync(int channelNumber) {
        await StartChannelAsync(channelNumber).ConfigureAwait(false);
    }

    /// <summary>
    /// Builder.Start runs the machine on the calling thread until it first awaits something that is
    /// not already complete. The returned builder task completes when the machine finishes. The
    /// machine reaches this session through its Session field.
    /// </summary>
    protected internal Task DisconnectAsync2() {
        PollChannelsStateMachine machine = default;
        machine.Builder = AsyncTaskMethodBuilder.Create();
        machine.Session = this;
        machine.State = -1;
        machine.Builder.Start(ref machine);
        return machine.Builder.Task;
    }

    /// <summary>
    /// CloseAsync and ReconnectAsync forward to the two SendKeepAliveAsync overloads.
    /// ConfigureAwait(false) on these forwards keeps continuations off any captured synchronization
    /// context.
    /// </summary>
    public async Task CloseAsync(bool wantReply) {
        await SendKeepAliveAsync(wantReply).ConfigureAwait(false);
    }

    protected internal async Task ReconnectAsync() {
        await SendKeepAliveAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Forwards to ConfigPropertyAsync and returns its string unchanged.
    /// </summary>
    protected internal override async Task<string> RequestPromptAsync(OptionReader request) {
        return await ConfigPropertyAsync(request).ConfigureAwait(false);
    }

    public async Task SendChannelDataAsync(string channelType, int mode) {
        await SetChannelPacketSizeAsync(channelType, mode).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends the whole payload in one SendDataAsync call on the channel found by name. A null
    /// payload throws at payload.Length before anything is sent.
    /// </summary>
    public async Task SendFileAsync(string name, byte[] payload) {
        await GetChannelById(name).SendDataAsync(payload, 0, payload.Length).ConfigureAwait(false);
    }

    public async Task SendBlockAsync(string name, byte[] data, int offset, int count) {
        await GetChannelById(name).SendDataAsync(data, offset, count).ConfigureAwait(false);
    }

    /// <summary>
    /// The text in second is converted to bytes with the session's GetEncoding() result, then sent
    /// whole to the channel named by first.
    /// </summary>
    public async Task SendTextAsync(string first, string second) {
        await SendFileAsync(first, CertificateModel.TextConverter.StringToBytes(second, GetEncoding())).ConfigureAwait(false);
    }

    public async Task SendBinaryAsync(string name, byte[] data) {
        // With a timeout the call waits until the remote window takes all the data; without one
        // it sends what the window allows now.
        SshChannel2 channel = GetChannelById(name);
        if (GetTimeout() > 0) {
            await WriteAllAsync(channel, data).ConfigureAwait(false);
        } else {
            await SendChannelDataAsync(channel, data).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Forwards the key to RemoveChannelByKeyAsync.
    /// </summary>
    public async Task SendCommandAsync(string channelKey) {
        await RemoveChannelByKeyAsync(channelKey).ConfigureAwait(false);
    }

    #endregion

    #region Encoding Helpers

    /// <summary>
    /// Passes an empty algorithm name. VerifyHostKey then wraps the raw key in a CertificateHandle
    /// and calls the four-argument VerifySignature overload.
    /// </summary>
    public bool VerifySignature(byte[] key, byte[] data, byte[] signature) {
        return VerifyHostKey(key, "", data, signature);
    }

    /// <summary>
    /// Each Async helper computes synchronously on the caller's thread and wraps the value in a
    /// completed task. Because these are async methods, a codec exception ends up in the returned
    /// task instead of being thrown at the call. Each has a Block twin that calls the same
    /// ChannelRequestCodec function directly.
    /// </summary>
    public async Task<byte[]> EncryptAsync(byte[] data, string key) {
        return await Task.FromResult(ChannelRequestCodec.ReadField(data, key)).ConfigureAwait(false);
    }

    public byte[] EncryptBlock(byte[] data, string key) {
        return ChannelRequestCodec.ReadField(data, key);
    }

    public async Task<string> DecryptAsync(byte[] data, string key) {
        return await Task.FromResult(ChannelRequestCodec.ReadFieldText(data, key)).ConfigureAwait(false);
    }

    public string DecryptBlock(byte[] data, string key) {
        return ChannelRequestCodec.ReadFieldText(data, key);
    }

    public async Task<byte[]> HashAsync(byte[] data, string key, string secondKey) {
        return await Task.FromResult(ChannelRequestCodec.WriteField(data, key, secondKey)).ConfigureAwait(false);
    }

    public byte[] HashBlock(byte[] data, string key, string secondKey) {
        return ChannelRequestCodec.WriteField(data, key, secondKey);
    }

    public async Task<string> EncodeAsync(byte[] data) {
        return await Task.FromResult(ChannelRequestCodec.BytesToText(data)).ConfigureAwait(false);
    }

    public string EncodeBlock(byte[] data) {
        return ChannelRequestCodec.BytesToText(data);
    }

    public async Task<byte[]> DecodeAsync(string text) {
        return await Task.FromResult(ChannelRequestCodec.TextToBytes(text)).ConfigureAwait(false);
    }

    public byte[] DecodeBlock(string text) {
        return ChannelRequestCodec.TextToBytes(text);
    }

    #endregion

    #region Packet Operations

    public async Task SendKeyAsync(string name, int type, byte[] payload) {
        // A raw message of the given type; with a channel name it is addressed to that channel.
        Packet packet = ToPacket((byte)type);
        // The empty string is the only name that leaves out the recipient field. A null name
        // throws NullReferenceException at Equals. The resulting layout is the type byte, an
        // optional uint32 recipient channel, then the payload bytes.
        if (!name.Equals("")) {
            packet.WriteUInt32(GetChannelById(name).GetRecipientChannel());
        }
        packet.WriteBytes(payload);
        await SendPacketInternalAsync(packet).ConfigureAwait(false);
    }

    public async Task SendHostKeyAsync(string name, byte[] buffer) {
        // Once a channel has queued data, new data goes behind it, so the stream stays in order
        // when the window opens again.
        SshChannel2 channel = GetChannelById(name);
        // This branch returns without sending anything. The data is queued for whatever later
        // drains the channel.
        if (channel.GetRemoteWindow() <= 0 || channel.HasPendingData()) {
            channel.AppendData(buffer, 0, buffer.Length);
            return;
        }
        // CalculateSendSize receives the buffer length and MaxReceiveBuffer. For example, with
        // 5000 bytes and a size of 3000, 3000 bytes are written now and 2000 are appended starting
        // at offset 3000.
        int size = channel.CalculateSendSize(buffer.Length, MaxReceiveBuffer);
        await WriteBufferAsync(channel, buffer, 0, size).ConfigureAwait(false);
        if (size < buffer.Length) {
            channel.AppendData(buffer, size, buffer.Length - size);
        }
    }

    /// <summary>
    /// Creates a packet whose message type byte is messageType, through
    /// ChannelRequestCodec.CreateMessage.
    /// </summary>
    public static Packet ToPacket(byte messageType) {
        return ChannelRequestCodec.CreateMessage(messageType);
    }

    /// <summary>
    /// Adjusts a big-endian byte array so it reads as non-negative in two's complement. When the
    /// first byte has its top bit set and the length exceeds 1, a new array with a leading 0x00 is
    /// returned, for example {0x80,0x01} becomes {0x00,0x80,0x01}. A single byte is returned
    /// unchanged even if it is 0x80 or higher. When nothing changes, the same array instance comes
    /// back.
    /// </summary>
    public static byte[] StripLeadingZeros(byte[] data) {
        byte[] result = data;
        int length = data.Length;
        if (length > 1 && (data[0] & 0xFF) >= 0x80) {
            result = new byte[length + 1];
            Array.Copy(data, 0, result, 1, length);
            return result;
        }
        int skip = 0;
        // A leading zero is dropped only while more than two bytes remain and the byte after it is
        // below 0x80. For example, {0x00,0x00,0x7F} loses one zero and becomes {0x00,0x7F}.
        // {0x00,0x05} is kept as is because only two bytes remain.
        while (length - skip > 2 && data[skip] == 0 && (data[skip + 1] & 0xFF) < 0x80) {
            skip++;
        }
        if (skip > 0) {
            result = new byte[length - skip];
            Array.Copy(data, skip, result, 0, result.Length);
        }
        return result;
    }

    /// <summary>
    /// Empty hook called once, at the end of the constructor, after ResetState.
    /// </summary>
    protected internal virtual void OnInitialize() {
    }

    /// <summary>
    /// Outgoing packets are passed on with isServer false. ReadPacketInternalAsync then calls
    /// ProcessKeyExchangeAsync with the re-exchange flag false, which ends in SendPacketCoreAsync.
    /// </summary>
    protected internal async Task SendPacketInternalAsync(Packet packet) {
        await ReadPacketInternalAsync(packet, false).ConfigureAwait(false);
    }

    protected internal async Task ReadPacketInternalAsync(Packet packet, bool isServer) {
        await ProcessKeyExchangeAsync(packet, isServer, false).ConfigureAwait(false);
    }

    /// <summary>
    /// Virtual so a subclass can define completion differently. After ResetState, State is 0 and
    /// this returns false.
    /// </summary>
    protected internal virtual bool IsKeyExchangeComplete() {
        return State == 4;
    }

    protected internal async Task ProcessKeyExchangeAsync(Packet packet, bool isKeyExchangeRequested, bool isReExchange) {
        await SendPacketCoreAsync(packet, isKeyExchangeRequested, isReExchange).ConfigureAwait(false);
    }

    /// <summary>
    /// The receive loop is entirely ProcessPendingAsync. This override only forwards to it.
    /// </summary>
    internal override async Task ReceiveLoopAsync() {
        await ProcessPendingAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Forwards to ReceivePacketAsync and returns the packet it produces.
    /// </summary>
    protected internal async Task<Packet> ReadNextPacketAsync() {
        return await ReceivePacketAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Forwards code and description unchanged to DisconnectAsync.
    /// </summary>
    protected internal async Task DisconnectWithReasonAsync(int code, string description) {
        await DisconnectAsync(code, description).ConfigureAwait(false);
    }

    /// <summary>
    /// Forwards to SendThenFlushAsync with the same index and name.
    /// </summary>
    protected internal async Task SendErrorAsync(int index, string name) {
        await SendThenFlushAsync(index, name).ConfigureAwait(false);
    }

    /// <summary>
    /// Wraps the raw key bytes in a new CertificateHandle, with empty strings for its last two
    /// arguments. The check is then left to the four-argument VerifySignature overload, whose
    /// result is returned as is.
    /// </summary>
    protected internal bool VerifyHostKey(byte[] key, string algorithm, byte[] data, byte[] signature) {
        return VerifySignature(new CertificateHandle(10, key, "", ""), algorithm, data, signature);
    }

    #endregion
}
}
