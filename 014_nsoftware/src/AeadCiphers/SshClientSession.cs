/*
 * Implements the client side of an SSH session: settings, connecting and logging off, key
 * exchange, host key trust, channel requests and automatic reconnection. Settings arrive through
 * the typed setters or through GetOrSetConfig, and ResetDefaults restores them. SetConnected(true)
 * calls ResetKeyState, which opens the socket and authenticates. During key exchange, ReadKexInit
 * sends the method's init packet and HandleMessage routes replies to HandleKexMessage until
 * KexState reaches 4. VerifyDhReply then decides whether to trust the host key, checks the
 * signature and derives keys. Keep-alive ticks drive reconnection, and events are forwarded to the
 * clientCore and licensedComponent interfaces whenever they are attached.
 */
using nsoftware.RaldaRix;
using ScpIO;
using System;
using System.Collections;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.Runtime.InteropServices.ComTypes;
using System.Text.RegularExpressions;

namespace AeadCiphers
{
  internal partial class SshClientSession : SshSession
  {
    /// <summary>
    /// Comma-separated list of fingerprints the user accepts. VerifyDhReply compares each entry in
    /// both colon hex and Base64 form, first under the configured hash and then under SHA256, SHA1
    /// and MD5.
    /// </summary>
    private string acceptedFingerprints = "";
    /// <summary>
    /// Holds a CA key line in the "type base64 comment" form that ParseCaServerKey expects.
    /// Assigning it through SetCaServerKey also reorders the offered host key algorithms.
    /// </summary>
    private string caServerKey = "";
    private string signedCert = "";
    private string username = "";
    private string password = "";
    private string passwordPrompt = "";
    /// <summary>
    /// Defaults to public key authentication; ResetDefaults and ResetConnectionDefaults both
    /// restore this value.
    /// </summary>
    private int authMode = AuthModePublicKey;
    private bool useNone = true;
    private bool doNotRepeatAuthMethods = true;
    private bool kerberosDelegation = true;
    /// <summary>
    /// Wait between reconnect attempts, in seconds; ReconnectIfNeeded multiplies it by 1000 to get
    /// milliseconds, so the default 5 becomes 5000.
    /// </summary>
    private int retryInterval = 5;
    /// <summary>
    /// When true, StartSession runs the full connect-and-login path; when false, it turns login off
    /// and connects at the base level only.
    /// </summary>
    private bool connectAndLogin = true;
    /// <summary>
    /// Any nonzero value makes fingerprints Base64 instead of colon hex. The default constant has
    /// the value 1, so fingerprints start out as Base64.
    /// </summary>
    private int fingerprintEncoding = DhEncodingAlt;
    /// <summary>
    /// Hash used for the fingerprint passed to OnServerAuthentication and for the first round of
    /// fingerprint matching.
    /// </summary>
    private string fingerprintHashAlgorithm = "SHA256";
    /// <summary>
    /// On logoff, makes SetConnected(false) pump events until every channel is gone before the
    /// socket is dropped.
    /// </summary>
    private bool waitForChannelClose = true;

    private const string PageantWindowName = "Pageant";
    private const int AgentMaxMessageLength = 8192;
    private const int AgentReplyLength = 74;
    private const long AgentCopyDataId = 2152616122L;

    public const int ErrorHostKeyRejected = 1030;
    public const int ErrorHostKeyVerify = 1031;
    public const int ErrorAuthentication = 1032;
    public const int ErrorTerminal = 1033;
    public const int ErrorChannel = 1035;
    public const int ErrorConnect = 1036;
    public const int ErrorReconnect = 1037;
    public const int ErrorKeyExchange = 1038;

    public const int AuthModeNone = 0;
    public const int AuthModePassword = 1;
    public const int AuthModePublicKey = 2;
    public const int AuthModeKeyboard = 3;
    public const int AuthModeHostBased = 4;
    public const int AuthModeGssapi = 5;
    public const int AuthModeCertificate = 6;
    public const int AuthModeAny = 7;
    public const int ChannelRequestWantReply = 99;

    public const int FingerprintEncodingHex = 0;
    public const int FingerprintEncodingBase64 = 1;
    public const int FingerprintEncodingRaw = 2;

    public const int ReconnectNever = 0;
    public const int ReconnectLimit = 5;

    public const int KerberosModeNone = 0;
    public const int KerberosModeTicket = 1;
    public const int KerberosModeDelegate = 2;

    public const int DhEncodingDefault = 0;
    public const int DhEncodingAlt = 1;

    public const int HashDefault = 0;
    public const int HashSha1 = 1;
    public const int HashSha256 = 2;

    const int AgentAttemptState = 2;
    const int AgentBadFormatState = 4;
    const int AgentTypeOffset = 2;
    const int AgentLengthSize = 4;
    const byte AgentRequestIdentities = 11;  //Command SSH_AGENTC_REQUEST_IDENTITIES C->A
    const byte AgentIdentitiesAnswer = 12;  //Command SSH_AGENT_IDENTITIES_ANSWER A->C
    const byte AgentSignRequest = 13;  //Command SSH_AGENTC_SIGN_REQUEST C->A
    const byte AgentSignResponse = 14;  //Command SSH_AGENT_SIGN_RESPONSE A->C

    /// <summary>
    /// Pinned host key. When set and both key infos are readable, a match or mismatch with the
    /// server key decides acceptance and overrides acceptAnyHostKey.
    /// </summary>
    private NativeCertificate trustedHostKey;
    /// <summary>
    /// Starting value of the accept flag in VerifyDhReply; later checks can still turn it off, such
    /// as a pinned key mismatch or a failed X.509 chain.
    /// </summary>
    private bool acceptAnyHostKey;

    /// <summary>
    /// Null until the first key exchange of a connection. Later exchanges must present a key whose
    /// info equals this one, and ResetKeyState clears it for each new connection.
    /// </summary>
    private NativeCertificate serverHostKey;

    private bool disableKeyboardInteractive;

    private string kerberosRealm;
    private bool allowRejectedSignature;
    private int gssapiMechanisms;
    private int autoReconnect;

    private int maxRetryCount;

    /// <summary>
    /// Set just before OnServerAuthentication and cleared after it returns, so the SSHFingerPrint*
    /// config reads return a value only from inside that callback.
    /// </summary>
    private NativeCertificate currentHostKey;
    /// <summary>
    /// Millisecond clock value before which ReconnectIfNeeded will not try again; 0 lets the first
    /// attempt run at once.
    /// </summary>
    private long nextRetryTime;

    /// <summary>
    /// Failed reconnect attempts since the last success; it is compared with MaxRetryCount and used
    /// to compute the attempt number and remaining count.
    /// </summary>
    private int retryAttempt;

    /// <summary>
    /// Set after a successful connect and cleared on logoff, on cancel, on a no-reconnect error or
    /// when the retry limit is hit; keep-alive reconnection runs only while it is true.
    /// </summary>
    private bool reconnectEnabled;
    /// <summary>
    /// Re-entry guard: ReconnectIfNeeded sets it for the whole attempt, so a keep-alive tick that
    /// arrives during an attempt does nothing.
    /// </summary>
    private bool reconnecting;
    private int pageantAuth;

    private bool fallbackKeyboardAuth;
    private bool forceDisconnect;
    private bool waitForServerDisconnect;
    /// <summary>
    /// True only while SetConnected(false) is closing channels and disconnecting; the finally block
    /// clears it even when that step throws.
    /// </summary>
    protected internal bool loggingOff;

    private bool tryAllAuthMethods;
    private bool fallbackPasswordAuth;

    /// <summary>
    /// Receives log, status, server authentication, keyboard-interactive and custom auth events; it
    /// may be null, and each forwarding method checks for that.
    /// </summary>
    private IRuntimeLicensed licensedComponent;
    /// <summary>
    /// Receives connection, error and channel events; it may be null, and each forwarding method
    /// checks for that.
    /// </summary>
    private ISSHClientCore clientCore;

    [DllImport("Kernel32", EntryPoint = "CreateFileMapping")]
    static private extern IntPtr CreateFileMapping(IntPtr fileHandle, uint attributes, uint protect, uint maximumSizeHigh, uint maximumSizeLow, string name);

    [DllImport("Kernel32", EntryPoint = "OpenFileMapping")]
    static private extern IntPtr OpenFileMapping(uint desiredAccess, int inheritHandle, string name);

    [DllImport("Kernel32", EntryPoint = "MapViewOfFile")]
    static private extern IntPtr MapViewOfFile(IntPtr mappingHandle, uint desiredAccess, uint offsetHigh, uint offsetLow, uint bytesToMap);

    [DllImport("Kernel32", EntryPoint = "UnmapViewOfFile")]
    static private extern int UnmapViewOfFile(IntPtr baseAddress);

    [DllImport("Kernel32", EntryPoint = "CloseHandle")]
    static private extern int CloseHandle(IntPtr handle);

    [DllImport("user32", EntryPoint = "FindWindow")]
    static private extern IntPtr FindWindow(string className, string windowName);

    [DllImport("user32", EntryPoint = "SendMessage")]
    static private extern IntPtr SendMessage(IntPtr windowHandle, int message, IntPtr wParam, ref NativeHandleInfo lParam);


    /// <summary>
    /// Binds the component to one or both event interfaces by type test; a component that
    /// implements neither leaves both null and events are dropped. It ends by applying
    /// ResetDefaults.
    /// </summary>
    public SshClientSession(object component, object owner)
      : base(component, null, owner)
    {
      if (component is ISSHClientCore)
      {
        clientCore = (ISSHClientCore)component;
      }
      if (component is IRuntimeLicensed)
      {
        licensedComponent = (IRuntimeLicensed)component;
      }

      ResetDefaults();
    }

    /// <summary>
    /// Returns every setting and reconnect counter to its starting state. ResetSessionState also
    /// calls it, so a session reset drops credentials, trust settings and reconnect progress.
    /// </summary>
    private void ResetDefaults()
    {
      trustedHostKey = null;
      acceptAnyHostKey = false;

      acceptedFingerprints = "";
      caServerKey = "";
      signedCert = "";
      username = "";
      password = "";
      serverHostKey = null;
      passwordPrompt = "";
      authMode = AuthModePublicKey;
      useNone = true;
      doNotRepeatAuthMethods = true;
      disableKeyboardInteractive = false;
      kerberosRealm = null;
      kerberosDelegation = true;
      allowRejectedSignature = false;
      gssapiMechanisms = 0;
      autoReconnect = 0;
      maxRetryCount = 0;
      retryInterval = 5;

      nextRetryTime = 0;
      retryAttempt = 0;
      reconnectEnabled = false;
      reconnecting = false;

      // Identification string sent to the server; the ClientSSHVersion config key can replace it
      // later.
      SetRemoteVersionString("SSH-2.0-RaldaRix Client 2026");
      // InitialWindowSize is the preferred DH group size that SendDhGroupInit sends, and the
      // PreferredDHGroupBits config key reads and sets it.
      InitialWindowSize = 2048;
    }

    /// <summary>
    /// Rebinds the event interfaces by type test before passing the component on to the base class,
    /// in the same way as the constructor.
    /// </summary>
    public override void AttachEvents(object component)
    {
      if (component is ISSHClientCore)
      {
        clientCore = (ISSHClientCore)component;
      }
      if (component is IRuntimeLicensed)
      {
        licensedComponent = (IRuntimeLicensed)component;
      }
      base.AttachEvents(component);
    }

    /// <summary>
    /// Clears both event interfaces first, so events raised during base detachment are no longer
    /// forwarded.
    /// </summary>
    public override void DetachEvents()
    {
      clientCore = null;
      licensedComponent = null;
      base.DetachEvents();
    }

    public int GetAutoReconnect()
    {
      return autoReconnect;
    }

    public int GetMaxRetryCount()
    {
      return maxRetryCount;
    }

    public int GetRetryInterval()
    {
      return retryInterval;
    }

    public NativeCertificate GetHostKey2()
    {
      return trustedHostKey;
    }

    public bool IsAcceptingAnyHostKey()
    {
      return acceptAnyHostKey;
    }

    public string GetUsername()
    {
      return username;
    }

    public string GetPassword()
    {
      return password;
    }

    public int GetAuthMode()
    {
      return authMode;
    }

    public int GetGssapiMechanisms()
    {
      return gssapiMechanisms;
    }

    public string GetCaServerKey()
    {
      return caServerKey;
    }

    public void SetAutoReconnect(int value)
    {
      autoReconnect = value;
    }

    public void SetMaxRetryCount(int value)
    {
      maxRetryCount = value;
    }

    public void SetRetryInterval(int value)
    {
      retryInterval = value;
    }

    public void SetHostKey2(NativeCertificate value)
    {
      trustedHostKey = value;
    }

    public void SetAcceptAnyHostKey(bool value)
    {
      acceptAnyHostKey = value;
    }

    public void SetUsername(string value)
    {
      username = value;
    }

    public void SetPassword(string value)
    {
      password = value;
    }

    /// <summary>
    /// Rejects the value 5 on non-Windows systems. The check compares against ReconnectLimit, whose
    /// value 5 is also AuthModeGssapi; any other value is stored without checks.
    /// </summary>
    public void SetAuthMode(int value)
    {
      if (!EmptyBytes.IsWindows() && value == ReconnectLimit)
      {
        throw new EngineException(ErrorUnsupported, "GSSAPIWithMic mode is not supported on this operating system.");
      }
      authMode = value;
    }

    public void SetGssapiMechanisms(int value)
    {
      gssapiMechanisms = value;
    }


    public void SetCaServerKey(string value)
    {
      caServerKey = value;

      string[] algorithms = GetHostKeyList();
      ObjectList list = new ObjectList();
      if (!BufferHelper.IsNullOrEmpty(value))
        list.Add("ssh-rsa-cert-v01@openssh.com");

      // Copies every other algorithm in its original order and skips the certificate type, so it
      // is never listed twice.
      for (int i = 0; i < algorithms.Length; i++)
      {
        if (!BufferHelper.EqualsIgnoreCase(algorithms[i], "ssh-rsa-cert-v01@openssh.com"))
          list.Add(algorithms[i]);
      }
      algorithms = new string[list.Count];
      for (int i = 0; i < list.Count; i++)
      {
        algorithms[i] = (string)list[i];
      }
      SetHostKeyAlgorithms(algorithms);
    }

    public void SetFingerprintHashAlgorithm(String value)
    {
      fingerprintHashAlgorithm = value;
    }

    public string GetFingerprintHashAlgorithm()
    {
      return fingerprintHashAlgorithm;
    }

    /// <summary>
    /// Runs the base reset first and then restores this class's own settings.
    /// </summary>
    public override void ResetSessionState()
    {
      base.ResetSessionState();
      ResetDefaults();
    }

    /// <summary>
    /// Hook raised after a reconnect ends with the session connected.
    /// </summary>
    protected internal virtual void OnReconnected()
    { }

    /// <summary>
    /// Hook raised when a reconnect attempt throws and leaves the session disconnected; remaining
    /// is -1 when the retry count is unlimited.
    /// </summary>
    protected internal virtual void OnReconnectFailed(int code, string message, int attempt, int remaining)
    { }

    /// <summary>
    /// One reconnect attempt. It returns at once if the session is still connected, lets
    /// ConnectToHost veto the attempt, and then reruns the full connect and login.
    /// </summary>
    protected internal virtual void TryReconnect()
    {
      if (IsConnected()) return;

      bool[] cancel = new bool[1];
      // With MaxRetryCount 0 or below, remaining is -1 for unlimited. Otherwise it counts the
      // attempts left after this one: a maximum of 5 at retryAttempt 1 gives 5 - 1 - 1 = 3.
      int remaining = GetMaxRetryCount() <= 0 ? -1 : GetMaxRetryCount() - retryAttempt - 1;
      ConnectToHost(GetLocalHostName(), GetChannelWindowDefault(), retryAttempt + 1, remaining, GetMaxRetryCount(), GetRetryInterval(), 0, 0, cancel);

      // An override of ConnectToHost can set cancel[0]; that turns automatic reconnection off for
      // good instead of only skipping this attempt.
      if (cancel[0])
      {
        reconnectEnabled = false;
        return;
      }

      lock (SyncRoot)
      {
        try
        {
          SetConnected(true);
          // retryAttempt is reset only when SetConnected(true) really left the session connected.
          if (IsConnected())
          {
            retryAttempt = 0;
            OnReconnected();
          }
          return;
        }
        catch (Exception ex)
        {
          // The failure is reported only if the socket is down; in every case it is rethrown
          // wrapped, so ReconnectIfNeeded can count it.
          if (!IsConnected())
          {
            OnError(EngineException.GetErrorCode(ex), EngineException.GetErrorMessage(ex));
            OnReconnectFailed(EngineException.GetErrorCode(ex), EngineException.GetErrorMessage(ex), retryAttempt + 1, remaining);
          }
          throw new EngineException(ex);
        }
      }
    }

    /// <summary>
    /// Applies the retry policy to TryReconnect. It runs only when the limit is unlimited or not
    /// yet reached and the retry interval has passed; every attempt, whether it succeeds or fails,
    /// schedules the next one.
    /// </summary>
    protected internal virtual void ReconnectIfNeeded()
    {
      if (reconnecting) return;

      // With MaxRetryCount 3, attempts run while retryAttempt is 0, 1 or 2; MaxRetryCount 0 or
      // below places no limit.
      if (GetMaxRetryCount() <= 0 || retryAttempt < GetMaxRetryCount())
      {
        if (ArrayHelper.CurrentTimeMillis() >= nextRetryTime)
        {
          try
          {
            reconnecting = true;
            TryReconnect();
            // A successful reconnect resets the failure count.
            retryAttempt = 0;
            return;
          }
          catch (Exception ex)
          {
            // Failures are counted here and not thrown, so a keep-alive tick never fails because
            // of a reconnect error.
            retryAttempt++;
            // A no-reconnect error from the attempt turns reconnection off and resets the counter,
            // so later ticks do not retry.
            if (ex is EngineException && ((EngineException)ex).GetCode() == ErrorNoReconnect)
            {
              reconnectEnabled = false;
              retryAttempt = 0;
            }
            return;
          }
          finally
          {
            // Runs after success and failure alike; once the count reaches the limit, reconnection
            // is turned off and the error is reported only if the session is still down.
            if (reconnectEnabled && GetMaxRetryCount() > 0 && retryAttempt >= GetMaxRetryCount())
            {
              reconnectEnabled = false;
              if (!IsConnected())
              {
                OnError(ErrorReconnect, "Reconnection attempts stopped. MaxRetryCount reached.");
              }
            }
            // With the default 5 seconds, the next attempt cannot start until 5000 ms after this
            // one finished.
            nextRetryTime = ArrayHelper.CurrentTimeMillis() + retryInterval * 1000;
            reconnecting = false;
          }
        }
      }
    }

    /// <summary>
    /// Runs the base keep-alive and catches its failure. When automatic reconnection applies, the
    /// failure is reported, the connection is reset and a reconnect is tried under the session
    /// lock; otherwise the failure is rethrown wrapped.
    /// </summary>
    internal override void OnKeepAliveTick(int ticks)
    {
      Exception failure = null;
      try
      {
        base.OnKeepAliveTick(ticks);
      }
      catch (Exception ex)
      {
        failure = ex;
      }

      // The reconnect path needs AutoReconnect above 0, reconnection enabled and no attempt
      // already running. Even without a failure this tick still calls ReconnectIfNeeded, which
      // returns early while connected.
      if (!reconnecting && reconnectEnabled && GetAutoReconnect() > 0)
      {
        if (failure != null)
        {
          OnError(EngineException.GetErrorCode(failure), EngineException.GetErrorMessage(failure));
          ResetConnection();
        }
        lock (SyncRoot)
        {
          ReconnectIfNeeded();
        }
      }
      else if (failure != null)
      {
        throw new EngineException(failure);
      }
    }

    /// <summary>
    /// Reads or writes one named setting. A get returns the value as text and a set stores it, then
    /// falls through to return an empty string. Names this class does not handle go to the base
    /// handler.
    /// </summary>
    protected internal override string GetOrSetConfig(ConfigArgs args)
    {
      if (args.Is("UseNone"))
      {
        if (args.IsGet())
          return useNone.ToString() ?? "";
        useNone = args.GetBool();
      }
      else if (args.Is("AcceptAnyServerCert") || args.Is("SSHAcceptAnyServerHostKey"))
      {
        if (args.IsGet())
          return IsAcceptingAnyHostKey().ToString() ?? "";
        SetAcceptAnyHostKey(args.GetBool());
      }
      else if (args.Is("SSHAcceptServerHostKeyFingerPrint"))
      {
        if (args.IsGet())
          return acceptedFingerprints;
        acceptedFingerprints = args.GetValue();
      }
      else if (args.Is("SSHAcceptServerCAKey"))
      {
        if (args.IsGet())
          return GetCaServerKey();
        SetCaServerKey(args.GetValue());
      }
      else if (args.Is("DoNotRepeatAuthMethods"))
      {
        if (args.IsGet())
          return doNotRepeatAuthMethods.ToString() ?? "";
        doNotRepeatAuthMethods = args.GetBool();
      }
      else if (args.Is("DisableKeyboardInteractive"))
      {
        if (args.IsGet())
          return disableKeyboardInteractive.ToString() ?? "";
        disableKeyboardInteractive = args.GetBool();
      }
      else if (args.Is("ClientSSHVersion") || args.Is("ClientSSHVersionString"))
      {
        if (args.IsGet())
          return GetRemoteVersion();
        SetRemoteVersionString(args.GetValue());
      }
      else
      {
        // Only reads are answered here; a set of these names does not match any later branch and
        // ends up at the base handler.
        if (args.Is("ServerSSHVersion") || args.Is("ServerSSHVersionString"))
        {
          if (args.IsGet())
            return GetLocalVersion();
        }
        if (args.Is("KerberosRealm"))
        {
          if (args.IsGet())
            return kerberosRealm;
          kerberosRealm = args.GetValueOrNull();
        }
        else if (args.Is("KerberosDelegation"))
        {
          if (args.IsGet())
            return kerberosDelegation.ToString() ?? "";
          kerberosDelegation = args.GetBool();
        }
        else if (args.Is("GSSAPIMechanisms"))
        {
          if (args.IsGet())
            return GetGssapiMechanisms().ToString() ?? "";
          SetGssapiMechanisms(args.GetInt());
        }
        else if (args.Is("KerberosCacheCredentials"))
        {
          if (!EmptyBytes.IsWindows())
          {
            throw new EngineException(ErrorUnsupported, "KerberosCacheCredentials is not supported on this operating system.");
          }
          // Kerberos credential caching is process-wide in KerberosClient, not per session, and is
          // only available on Windows.
          if (args.IsGet())
            return KerberosClient.GetCacheCredentials().ToString() ?? "";
          KerberosClient.SetCacheCredentials(args.GetBool());
        }
        else if (args.Is("KerberosCacheExpiration"))
        {
          if (!EmptyBytes.IsWindows())
          {
            throw new EngineException(ErrorUnsupported, "KerberosCacheExpiration is not supported on this operating system.");
          }
          if (args.IsGet())
            return KerberosClient.GetCredentialExpiration().ToString() ?? "";
          KerberosClient.SetCredentialExpiration(args.GetInt());
        }
        else if (args.Is("KerberosReleaseCachedCredentials"))
        {
          if (!EmptyBytes.IsWindows())
          {
            throw new EngineException(ErrorUnsupported, "KerberosReleaseCachedCredentials is not supported on this operating system.");
          }
          KerberosClient.ReleaseCachedCredentials();
        }
        else if (args.Is("PreferredDHGroupBits"))
        {
          if (args.IsGet())
            return InitialWindowSize.ToString() ?? "";
          // The requested preferred size is clamped by SshAlgorithms before being stored.
          InitialWindowSize = SshAlgorithms.ClampDhKeySizeDefault(args.GetInt());
        }
        else if (args.Is("MaxDHGroupBits"))
        {
          if (args.IsGet())
            return MaxWindowLimit.ToString() ?? "";
          MaxWindowLimit = SshAlgorithms.ClampDhKeySizeMax(args.GetInt());
        }
        else if (args.Is("AllowRejectedSignature"))
        {
          if (args.IsGet())
            return allowRejectedSignature.ToString() ?? "";
          allowRejectedSignature = args.GetBool();
        }
        else if (args.Is("UpdateTerminalSize") && !args.IsGet())
        {
          // The value must have exactly four comma-separated parts: channel id, width, height, and
          // "true" for pixels. For example, "3,80,24,false" resizes channel 3 to 80 by 24
          // characters, and any other count of parts is ignored.
          string[] parts = BufferHelper.Split(args.GetValue(), ",");
          if (parts.Length == 4)
          {
            ResizeTerminal(GetChannel(parts[0]), (int)BufferHelper.ParseLong(parts[1]), (int)BufferHelper.ParseLong(parts[2]), CompareIgnoreCase(parts[3], "true") == 0);
          }
        }
        else if (args.Is("SignedSSHCert"))
        {
          if (args.IsGet())
            return signedCert ?? "";
          signedCert = args.GetValue();
        }
        else if (args.Is("SSHPubKeyAuthSigAlgorithms"))
        {
          if (args.IsGet())
            return GetSignatureAlgorithms();
          SetSignatureAlgorithms(args.GetValue());
        }
        else if (args.Is("PasswordPrompt"))
        {
          if (args.IsGet())
            return passwordPrompt;
          passwordPrompt = args.GetValue();
        }
        else if (args.Is("AutoReconnect"))
        {
          if (args.IsGet())
            return autoReconnect.ToString() ?? "";
          autoReconnect = args.GetInt();
        }
        else if (args.Is("MaxRetryCount"))
        {
          if (args.IsGet())
            return maxRetryCount.ToString() ?? "";
          maxRetryCount = args.GetInt();
        }
        else if (args.Is("RetryInterval"))
        {
          if (args.IsGet())
            return retryInterval.ToString() ?? "";
          retryInterval = args.GetInt();
        }
        else if (args.Is("SSHFingerprintHashAlgorithm"))
        {
          if (args.IsGet())
            return GetFingerprintHashAlgorithm();
          SetFingerprintHashAlgorithm(args.GetValue());
        }
        else if (args.Is("SSHFingerprintEncoding"))
        {
          if (args.IsGet())
            return fingerprintEncoding.ToString() ?? "";
          fingerprintEncoding = args.GetInt();
        }
        else if (args.Is("EnablePageantAuth"))
        {
          if (args.IsGet())
            return pageantAuth.ToString() ?? "";
          // Only enabling is refused off Windows; setting 0 is allowed everywhere.
          if (!EmptyBytes.IsWindows() && args.GetInt() != 0)
          {
            throw new EngineException(ErrorUnsupported, "EnablePageantAuth is not supported on this operating system.");
          }
          pageantAuth = args.GetInt();
        }
        else if (args.Is("FallbackKeyboardAuth"))
        {
          if (args.IsGet())
            return fallbackKeyboardAuth.ToString() ?? "";
          fallbackKeyboardAuth = args.GetBool();
        }
        else if (args.Is("FallbackPasswordAuth"))
        {
          if (args.IsGet())
            return fallbackPasswordAuth.ToString() ?? "";
          fallbackPasswordAuth = args.GetBool();
        }
        else if (args.Is("WaitForServerDisconnect"))
        {
          if (args.IsGet())
            return waitForServerDisconnect.ToString() ?? "";
          waitForServerDisconnect = args.GetBool();
        }
        else if (args.Is("WaitForChannelClose"))
        {
          if (args.IsGet())
            return waitForChannelClose.ToString() ?? "";
          waitForChannelClose = args.GetBool();
        }
        else if (args.Is("ForceDisconnect"))
        {
          if (args.IsGet())
            return forceDisconnect.ToString() ?? "";
          forceDisconnect = args.GetBool();
        }
        else if (args.Is("TryAllAvailableAuthMethods"))
        {
          if (args.IsGet())
            return tryAllAuthMethods.ToString() ?? "";
          tryAllAuthMethods = args.GetBool();
        }
        else if (args.Is("SSHFingerPrintMD5") && args.IsGet())
        {
          // Outside the server authentication callback currentHostKey is null, so these reads fall
          // through to the final empty string.
          if (currentHostKey != null)
          {
            if (fingerprintEncoding != 0)
            {
              return BufferHelper.ToBase64(BufferHelper.FromHex(currentHostKey.GetFingerprint("MD5").Replace(":", "")));
            }
            return currentHostKey.GetFingerprint("MD5");
          }
        }
        else if (args.Is("SSHFingerPrintSHA1") && args.IsGet())
        {
          if (currentHostKey != null)
          {
            if (fingerprintEncoding != 0)
            {
              return BufferHelper.ToBase64(BufferHelper.FromHex(currentHostKey.GetFingerprint("SHA1").Replace(":", "")));
            }
            return currentHostKey.GetFingerprint("SHA1");
          }
        }
        else if (args.Is("SSHFingerPrintSHA256") && args.IsGet())
        {
          if (currentHostKey != null)
          {
            if (fingerprintEncoding != 0)
            {
              return BufferHelper.ToBase64(BufferHelper.FromHex(currentHostKey.GetFingerprint("SHA256").Replace(":", "")));
            }
            return currentHostKey.GetFingerprint("SHA256");
          }
        }
        else if (args.Is("SendExtInfoC"))
        {
          if (args.IsGet())
            return OfferExtInfo.ToString() ?? "";
          OfferExtInfo = args.GetBool();
        }
        else if (args.Is("ConnectAndLogin"))
        {
          if (args.IsGet())
            return connectAndLogin.ToString() ?? "";
          connectAndLogin = args.GetBool();
        }
        else
        {
          return base.GetOrSetConfig(args);
        }
      }
      // Reached after every set and after reads that found no value.
      return "";
    }

    /// <summary>
    /// Connects to host and port under the session lock. The target is stored only when not
    /// connected or when it differs from the current one, which GetLocalHostName and
    /// GetChannelWindowDefault report.
    /// </summary>
    public virtual void ConnectTo(string host, int port)
    {
      lock (SyncRoot)
      {
        try
        {
          if (!IsConnected() || !GetLocalHostName().Equals(host) || GetChannelWindowDefault() != port)
          {
            SetRemoteVersion2(host);
            SetMaxChannelCountInternal(port);
          }
          SetConnected(true);
          return;
        }
        finally
        {
          // The finally block runs even when the connect throws, so with AutoReconnect 2
          // reconnection is armed after a failed first connect as well.
          if (GetAutoReconnect() == 2)
          {
            reconnectEnabled = true;
          }
          EndWait();
          AfterConnect();
        }
      }
    }

    /// <summary>
    /// Chooses between the full connect with login and a base-level connect with login turned off;
    /// the second path skips this class's ResetKeyState.
    /// </summary>
    public override void StartSession()
    {
      if (connectAndLogin)
      {
        SetConnected(true);
        return;
      }
      SetLoginOnConnect(false);
      base.SetConnected(true);
    }

    /// <summary>
    /// Connecting resets key state and logs in. Disconnecting, when authenticated, closes channels,
    /// sends a disconnect and may wait for channels or the server before the socket drops. An
    /// unauthenticated session is dropped at once.
    /// </summary>
    public override void SetConnected(bool connect)
    {
      lock (SyncRoot)
      {
        if (connect)
        {
          // A second connect is refused only once authentication has finished; a session that is
          // connected but not yet authenticated can be connected again.
          if (IsConnected() && GetAuthenticationComplete())
          {
            const string msg = "Already connected. If you want to reconnect, close the current connection first.";
            throw new EngineException(104, msg);
          }

          try
          {
            ResetKeyState();
            // Reconnection is enabled only after a successful connect and login.
            reconnectEnabled = true;
            return;
          }
          catch (Exception exception)
          {
            base.SetConnected(false);
            if (exception is EngineException)
            {
              // That specific error makes the method call itself, so the whole connect is tried
              // again from the start; any other engine error is rethrown wrapped.
              if (connect && ((EngineException)exception).GetCode() == ErrorKeyLengthMod8)
              {
                SetConnected(true);
                return;
              }
              throw new EngineException(exception);
            }
            else
            {
              // Errors that are not engine errors get the connect error code and a message prefix.
              string msg = "SSH connection failed: " + EngineException.GetErrorMessage(exception);
              throw new EngineException(exception, ErrorConnect, msg);
            }
          }
        }
        else
        {
          if (IsConnected())
          {
            // Without finished authentication there is nothing to close gracefully, so the base
            // connection is dropped directly.
            if (!GetAuthenticationComplete())
            {
              base.SetConnected(false);
              return;
            }

            BeforeLogoff();
            // Turned off before logoff so that keep-alive ticks during or after a deliberate
            // logoff do not reconnect.
            reconnectEnabled = false;
            loggingOff = true;

            try
            {
              // ForceDisconnect skips closing channels and sending a disconnect message and drops
              // the socket at once.
              if (forceDisconnect)
              {
                base.SetConnected(false);
                return;
              }

              // Each channel is closed on its own, and errors are swallowed so that one bad
              // channel does not stop the rest from closing or the disconnect from being sent.
              Hashtable channels = GetChannels();
              IEnumerator enumerator = ThreadWaiter.Keys(channels);
              while (enumerator.MoveNext())
              {
                string key = (string)enumerator.Current;
                try
                {
                  ((SshChannel)ThreadWaiter.Get(channels, key)).Close();
                }
                catch (Exception) { }
              }
              // Reason code 11 is the SSH disconnect-by-application code.
              SendDisconnect(11, "logoff");
              // BeginWait and EndWait bracket the wait loops only in event-driven mode.
              bool waiting = IsEventDriven && (waitForChannelClose || waitForServerDisconnect);
              try
              {
                if (waiting)
                {
                  BeginWait();
                }
                if (waitForChannelClose)
                {
                  // Pumps events until the server confirms every channel close or the connection
                  // drops.
                  while (IsConnected() && ThreadWaiter.Count(channels) > 0)
                  {
                    DoEvents();
                  }
                }
                return;
              }
              finally
              {
                // The channel table is cleared even if waiting throws.
                channels.Clear();
                // Either waits for the server to close the connection or drops it locally; one of
                // the two always happens.
                if (waitForServerDisconnect)
                {
                  while (IsConnected())
                  {
                    DoEvents();
                  }
                }
                else
                {
                  base.SetConnected(false);
                }
                if (waiting)
                {
                  EndWait();
                }
              }
            }
            finally
            {
              loggingOff = false;
            }
          }
        }
      }
    }

    private void BeforeLogoff()
    {
    }

    /// <summary>
    /// Prepares a fresh exchange: the old host key is forgotten so the new connection runs the full
    /// trust check, the socket is opened if needed, and the user is authenticated for the
    /// connection service.
    /// </summary>
    protected internal override void ResetKeyState()
    {
      ResetConnection();

      serverHostKey = null;

      SetReceiveBuffer(EmptyBytes.DefaultBuffer);
      SetBlockingMode(true);
      if (!IsConnected())
      {
        base.OpenConnection(true, true);
      }
      base.ResetKeyState();
      AuthenticateUser("ssh-connection");
      // Ends the wait state once authentication has returned.
      EndWait();
    }

    private void AfterConnect()
    {
    }

    /// <summary>
    /// Logs the start of logoff, then runs the graceful disconnect path of SetConnected(false).
    /// </summary>
    public virtual void Logoff()
    {
      OnLog(1, "Starting SSH client logoff", InfoCategory);
      SetConnected(false);
    }

    /// <summary>
    /// Sends no separate keep-alive packet; it starts a key renegotiation instead.
    /// </summary>
    public void SendHeartbeat()
    {
      RenegotiateKeys();
    }

    /// <summary>
    /// Opens a channel of the given type and returns its local id as text.
    /// </summary>
    public string GetSettingValue(string channelType)
    {
      return CreateChannelWithArgs(channelType, null).GetChannelId().ToString() ?? "";
    }

    /// <summary>
    /// Opens a channel aimed at host and port that names the given origin, and returns its local id
    /// as text.
    /// </summary>
    public string GetSettingValueAt(string host, int port, string originHost, int originPort)
    {
      return OpenChannel(host, port, originHost, originPort).GetChannelId().ToString() ?? "";
    }

    public void OpenTerminal(string channelId, string terminal, int width, int height, bool inPixels, string modes)
    {
      OpenTerminalChannel(GetChannel(channelId), terminal, width, height, inPixels, modes);
    }

    public void StartService(string channelId, string service, string parameter)
    {
      StartChannelService(GetChannel(channelId), service, parameter);
    }

    /// <summary>
    /// Clears credentials and trust state and restores connection defaults: no timeout, empty host,
    /// 22 through SetMaxChannelCountInternal, no host key, aes256-ctr and no proxy.
    /// </summary>
    protected internal void ResetConnectionDefaults()
    {
      username = "";
      password = "";
      serverHostKey = null;
      authMode = AuthModePublicKey;
      trustedHostKey = null;
      SetTimeout(0);
      SetLocalHost("");
      SetRemoteVersion2("");
      SetMaxChannelCountInternal(22);
      SetHostKey((NativeCertificate)null);
      SetCipherAlgorithms("aes256-ctr");
      SetProxy(null);
    }

    protected internal override void InitializeSession()
    {
      SetDefaultPort(22);
    }
    /// <summary>
    /// Delegates to SshSession.FindCommonAlgorithm.
    /// </summary>
    protected internal override string NegotiateAlgorithm(string[] clientAlgorithms, string[] serverAlgorithms)
    {
      return SshSession.FindCommonAlgorithm(clientAlgorithms, serverAlgorithms);
    }

    /// <summary>
    /// These setters map the names used by the base class onto this class's properties:
    /// ClientDhPublic is sent in ProcessDhGroup, ServerDhPublic feeds the DH secret, and the two
    /// ephemeral keys feed the ECDH secret.
    /// </summary>
    public override void SetSharedKey(Asn1Integer value)
    {
      ClientDhPublic = value;
    }
    public override void SetHostKey(Asn1Integer value)
    {
      ServerDhPublic = value;
    }
    public override void SetServerPublicKey(byte[] value)
    {
      ClientEphemeralKey = value;
    }
    public override void SetPeerPublicValue(byte[] value)
    {
      ServerEphemeralKey = value;
    }

    /// <summary>
    /// Computes the shared secret from the negotiated method. ECDH and GSS curve methods use the
    /// ECDH secret, ML-KEM hybrids hash both secrets, and the rest use classic DH. Each failure is
    /// reported with OnError and then thrown.
    /// </summary>
    public override void ComputeKeyExchangeResult()
    {
      if (SshAlgorithms.IsEcdhAlgorithm(KexAlgorithmName) || SshAlgorithms.IsGssNistOrCurveAlgorithm(KexAlgorithmName))
      {
        byte[] secret = null;
        try
        {
          secret = CryptoEngine.ComputeEcdhSecret(HostKeyAlgorithm, new EcdsaKey(HostKeyAlgorithm.Curve, ServerEphemeralKey));
        }
        catch (Exception ex)
        {
          OnError(ErrorKeyExchange, EngineException.GetErrorMessage(ex));
          throw new EngineException(ErrorKeyExchange, EngineException.GetErrorMessage(ex));
        }
        // The ECDH secret is stored as a positive big integer in SessionId, the same property the
        // DH branch fills.
        SessionId = new Asn1Integer(1, secret);
        return;
      }

      // The ML-KEM branch uses its own ECDH step, because ServerEphemeralKey here holds only the
      // curve half of the server reply.
      if (SshAlgorithms.IsMlKemAlgorithm(KexAlgorithmName))
      {
        byte[] curveSecret = null;
        try
        {
          curveSecret = CryptoEngine.ComputeEcdhSecret(HostKeyAlgorithm, new EcdsaKey(HostKeyAlgorithm.Curve, ServerEphemeralKey));
        }
        catch (Exception ex)
        {
          OnError(ErrorKeyExchange, EngineException.GetErrorMessage(ex));
          throw new EngineException(ErrorKeyExchange, EngineException.GetErrorMessage(ex));
        }
        // The hybrid secret is SHA-256 over the ML-KEM secret followed by the curve secret;
        // reversing the two updates changes every derived key.
        CryptoEngine hasher = new CryptoEngine();
        try
        {
          hasher.SetAlgorithm("SHA256");
          hasher.Update(MlKemSharedSecret, false);
          hasher.Update(curveSecret, true);
        }
        catch (Exception ex)
        {
          throw new EngineException(ex);
        }
        HybridSharedSecret = hasher.Finish();
        return;
      }

      // Classic DH uses ServerDhPublic from the reply together with the private value, prime and
      // generator from the earlier steps.
      try
      {
        SessionId = CryptoEngine.ComputeDhSecret(ServerDhPublic, DhPrivateValue, DhPrime, DhGenerator);
      }
      catch (Exception ex)
      {
        OnError(ErrorDhGroup, EngineException.GetErrorMessage(ex));
        throw new EngineException(ErrorDhGroup, EngineException.GetErrorMessage(ex));
      }
    }

    /// <summary>
    /// These overrides map the base version setters onto LocalVersion and LocalVersionSuffix; the
    /// ServerSSHVersion config read returns LocalVersionSuffix through GetLocalVersion.
    /// </summary>
    public override void SetRemoteVersion(string value)
    {
      LocalVersion = value;
    }

    public override void SetLocalVersion(string value)
    {
      LocalVersionSuffix = value;
    }
    public override string GetLocalVersion()
    {
      return LocalVersionSuffix;
    }

    public override void SetClientKexInit(byte[] value)
    {
      LocalKexInit = value;
    }

    public override void SetServerKexInit(byte[] value)
    {
      RemoteKexInit = value;
    }

    /// <summary>
    /// After the base class has parsed the server's KEXINIT and chosen a method, this sends the
    /// matching first client packet: a group request, an ECDH init, a GSS init carrying a Kerberos
    /// token, a hybrid init, or a plain DH init.
    /// </summary>
    protected internal override void ReadKexInit(DataEventArgs packet)
    {
      base.ReadKexInit(packet);

      if (SshAlgorithms.IsGroupExchangeAlgorithm(KexAlgorithmName))
      {
        SendDhGroupInit();
      }
      else if (SshAlgorithms.IsEcdhAlgorithm(KexAlgorithmName))
      {
        SendEcdhInit();
      }
      else if (SshAlgorithms.IsGssAlgorithm(KexAlgorithmName))
      {
        // In GSS exchange the public value goes in the same packet as the token, so the ECDH init
        // is built without being sent.
        byte[] publicValue = EmptyBytes.Value;
        if (SshAlgorithms.IsGssNistOrCurveAlgorithm(KexAlgorithmName))
        {
          SendEcdhInit();
          publicValue = ClientEphemeralKey;
        }
        else
        {
          GenerateDhKeys();
          publicValue = GetDhPrivate().ToByteArray();
        }

        // The first Kerberos token must exist before the packet is built, because it is written
        // first.
        AuthenticateKerberos(false, kerberosDelegation, GetUsername(), GetPassword(), kerberosRealm, GetServicePrincipal());

        // Message 30 is SSH_MSG_KEXGSS_INIT here: the client token, then the public value.
        packet = SshSession.NewPacket(30);
        packet.WriteBlob(KerberosClientToken);
        packet.WriteBlob(publicValue);
        SendPacketEx(packet, true);
      }
      else if (SshAlgorithms.IsMlKemAlgorithm(KexAlgorithmName))
      {
        SendPostQuantumInit();
      }
      else
      {
        // Fallback for fixed-group DH: a key pair is generated and the value returned by
        // GetDhPrivate is sent in message 30.
        GenerateDhKeys();
        LogInfo("Sending Diffie-Hellman key exchange initialization request.");

        packet = SshSession.NewPacket(30);
        packet.WriteBlob(GetDhPrivate().ToByteArray());
        SendPacketEx(packet, true);
      }
    }

    /// <summary>
    /// Sends SSH_MSG_KEX_DH_GEX_REQUEST with minimum 1024, preferred InitialWindowSize and maximum
    /// MaxWindowLimit; with defaults the preferred size is 2048.
    /// </summary>
    protected internal void SendDhGroupInit()
    {
      LogInfo("Sending Diffie-Hellman Group key exchange initialization request.");

      // When the library limits group size, a preferred size above 4096 is refused before anything
      // is sent.
      if (EmptyBytes.LimitDhGroupSize)
      {
        if (InitialWindowSize > 4096)
          throw new EngineException(ErrorDhGroup, "The DH key size should less than or equal to 4096 bits.");
      }
      DataEventArgs packet = SshSession.NewPacket(34);
      packet.WriteInt(1024);
      packet.WriteInt(InitialWindowSize);
      packet.WriteInt(MaxWindowLimit);
      SendPacketEx(packet, true);
    }

    /// <summary>
    /// Creates the ephemeral key for the negotiated curve and sets the matching exchange hash:
    /// SHA256 for nistp256 and curve25519, SHA384 for nistp384, SHA512 for nistp521. The key is
    /// stored as ClientEphemeralKey.
    /// </summary>
    protected internal void SendEcdhInit()
    {
      LogInfo("Sending ECDH key exchange initialization request.");

      try
      {
        DataEventArgs packet = SshSession.NewPacket(30);

        if (KexAlgorithmName.Equals("ecdh-sha2-nistp256") || KexAlgorithmName.Equals(SshAlgorithms.GssNistp256Sha256WithOid))
        {
          HostKeyAlgorithm = CryptoEngine.CreateEcKey(0);
          ExchangeHasher.SetAlgorithm("SHA256");
        }
        else if (KexAlgorithmName.Equals("ecdh-sha2-nistp384"))
        {
          HostKeyAlgorithm = CryptoEngine.CreateEcKey(1);
          ExchangeHasher.SetAlgorithm("SHA384");
        }
        else if (KexAlgorithmName.Equals("ecdh-sha2-nistp521"))
        {
          HostKeyAlgorithm = CryptoEngine.CreateEcKey(2);
          ExchangeHasher.SetAlgorithm("SHA512");
        }
        else if (KexAlgorithmName.Equals("curve25519-sha256") || KexAlgorithmName.Equals("curve25519-sha256@libssh.org") || KexAlgorithmName.Equals(SshAlgorithms.GssCurve25519Sha256WithOid))
        {
          HostKeyAlgorithm = CryptoEngine.CreateEcKey(5);
          ExchangeHasher.SetAlgorithm("SHA256");
        }

        // Curve25519 sends its raw public key; the NIST curves send an encoded point from
        // EncodePublicPoint.
        byte[] publicKey = EmptyBytes.Value;
        if (KexAlgorithmName.Equals("curve25519-sha256") || KexAlgorithmName.Equals("curve25519-sha256@libssh.org") || KexAlgorithmName.Equals(SshAlgorithms.GssCurve25519Sha256WithOid))
          publicKey = HostKeyAlgorithm.PublicKey;
        else
          publicKey = HostKeyAlgorithm.EncodePublicPoint(false);
        SetServerPublicKey(publicKey);

        // GSS variants only prepare the key here; ReadKexInit sends it with the Kerberos token.
        if (!SshAlgorithms.IsGssAlgorithm(KexAlgorithmName))
        {
          packet.WriteBlob(publicKey);
          SendPacketEx(packet, true);
        }
      }
      catch (CryptographicException ex)
      {
        throw new EngineException(ErrorKeyExchange, EngineException.GetErrorMessage(ex));
      }
    }

    /// <summary>
    /// Builds the hybrid client value for mlkem768x25519-sha256: a fresh ML-KEM-768 key pair plus
    /// an X25519 key. The concatenation is sent in message 30.
    /// </summary>
    protected internal void SendPostQuantumInit()
    {
      LogInfo("Sending Post-Quantum Traditional key exchange initialization request.");

      try
      {
        DataEventArgs packet = SshSession.NewPacket(30);

        if (KexAlgorithmName.Equals("mlkem768x25519-sha256"))
        {
          HostKeyAlgorithm = CryptoEngine.CreateEcKey(5);
          ExchangeHasher.SetAlgorithm("SHA256");
          byte[][] keyPair = CryptoEngine.GenerateMlKemKeyPair(768);
          MlKemPrivateKey = keyPair[0];
          MlKemPublicKey = keyPair[1];
        }

        // The ML-KEM public key comes first and the X25519 key follows; VerifyDhReply expects the
        // server's reply in the same ciphertext-then-curve order.
        ClientHybridPublic = new byte[MlKemPublicKey.Length + HostKeyAlgorithm.PublicKey.Length];

        Array.Copy(MlKemPublicKey, 0, ClientHybridPublic, 0, MlKemPublicKey.Length);
        Array.Copy(HostKeyAlgorithm.PublicKey, 0, ClientHybridPublic, MlKemPublicKey.Length, HostKeyAlgorithm.PublicKey.Length);

        SetServerPublicKey(HostKeyAlgorithm.PublicKey);

        packet.WriteBlob(ClientHybridPublic);
        SendPacketEx(packet, true);
      }
      catch (CryptographicException ex)
      {
        throw new EngineException(ErrorKeyExchange, EngineException.GetErrorMessage(ex));
      }
    }

    /// <summary>
    /// Handles SSH_MSG_KEX_DH_GEX_GROUP: stores the server's prime and generator, picks SHA256 or
    /// SHA1 for the exchange hash, generates a key pair of the prime's size and sends the public
    /// value in SSH_MSG_KEX_DH_GEX_INIT (32).
    /// </summary>
    protected internal void ProcessDhGroup(DataEventArgs packet)
    {
      DhPrime = new Asn1Integer(1, packet.ReadBlob());
      DhGenerator = new Asn1Integer(1, packet.ReadBlob());

      // The private value is sized from the server's prime, so a 2048-bit prime yields a 2048-bit
      // key pair.
      int bitSize = DhPrime.BitLength();

      try
      {
        if (KexAlgorithmName.Equals(SshAlgorithms.GexSha256Kex))
        {
          ExchangeHasher.SetAlgorithm("SHA256");
        }
        else
        {
          ExchangeHasher.SetAlgorithm("SHA1");
        }

        Asn1Integer[] dhOutput = CryptoEngine.GenerateDhKeyPair(DhGenerator, DhPrime, bitSize);

        DhPrivateValue = dhOutput[0];
        SetSharedKey(dhOutput[1]);
      }
      catch (CryptographicException exception)
      {
        string msg3 = "Cannot set diffie-hellman group: " + EngineException.GetErrorMessage(exception);
        throw new EngineException(ErrorDhGroup, msg3);
      }

      LogInfo("Sending Diffie-Hellman group exchange init message. Server selected safe prime with order of " + bitSize.ToString() + " bits.");

      packet = SshSession.NewPacket(32);
      packet.WriteBlob(ClientDhPublic.ToByteArray());
      SendPacketEx(packet, true);
    }

    /// <summary>
    /// Handles the server's key exchange reply: parses the host key, decides whether to trust it on
    /// the first exchange or checks that it is unchanged on later ones, reads the server's public
    /// value, verifies the signature over the exchange hash and derives keys.
    /// </summary>
    protected internal void VerifyDhReply(DataEventArgs packet)
    {
      LogInfo("Verifying server's Diffie-Hellman key exchange response.");

      byte[] hostKeyBlob = packet.ReadBlob();      // get server host key
      // The raw blob is stored as received, before any certificate unwrapping.
      SetSessionIdBytes(hostKeyBlob);

      byte[] caKey = EmptyBytes.Value;
      bool signedKeyValid = false;

      string subject = "";
      string issuer = "";

      NativeCertificate hostKey = null;
      // For RSA certificates, trust checks use the inner plain RSA key; the CA key and signature
      // result are kept for the CA check below.
      if (BufferHelper.EqualsIgnoreCase(ServerHostKeyName, "ssh-rsa-cert-v01@openssh.com"))
      {
        System.Collections.Hashtable parsed = ParseSignedHostKey(hostKeyBlob);
        hostKey = new NativeCertificate(10, (byte[])ThreadWaiter.Get(parsed, "HostKey"), "", "");
        caKey = (byte[])ThreadWaiter.Get(parsed, "CAKey");
        signedKeyValid = BufferHelper.EqualsIgnoreCase("true", (string)ThreadWaiter.Get(parsed, "Result"));
      }
      else if (SshSession.IsCertificateAlgorithm(ServerHostKeyName))
      {
        hostKey = new NativeCertificate(hostKeyBlob);
        subject = hostKey.GetSubject();
        issuer = hostKey.GetIssuer();
      }
      else
      {
        hostKey = new NativeCertificate(10, hostKeyBlob, "", "");
      }

      // Null means this is the first exchange on the connection, so the full trust decision runs.
      if (serverHostKey == null)
      {
        serverHostKey = hostKey;

        bool[] accept = new bool[] { acceptAnyHostKey };
        // A pinned key decides by key info equality, overriding acceptAnyHostKey in both
        // directions; if either key info cannot be read, the starting value stands.
        if (trustedHostKey != null)
        {
          CertificateKeyInfo trustedInfo = trustedHostKey.GetKeyInfo();
          CertificateKeyInfo serverInfo = serverHostKey.GetKeyInfo();
          if (trustedInfo != null && serverInfo != null)
          {
            accept[0] = trustedInfo.Equals(serverInfo);
          }
        }

        // The fingerprint given to the callback uses the configured hash and encoding; the Base64
        // form strips colons so the hex parses, then encodes the bytes.
        string fingerprint = fingerprintEncoding == FingerprintEncodingHex ? serverHostKey.GetFingerprint(GetFingerprintHashAlgorithm()) : BufferHelper.ToBase64(BufferHelper.FromHex(serverHostKey.GetFingerprint(GetFingerprintHashAlgorithm()).Replace(":", "")));
        if (acceptedFingerprints != null && acceptedFingerprints.Length > 0)
        {
          string[] fingerprints = BufferHelper.SplitList(acceptedFingerprints, ",", true, false);
          if (fingerprints != null && fingerprints.Length != 0)
          {
            // First pass: each entry is compared with both forms of the configured-hash
            // fingerprint and the pass stops at the first match.
            for (int i = 0; !accept[0] && i < fingerprints.Length; i++)
            {
              if (BufferHelper.EqualsIgnoreCase(fingerprints[i], serverHostKey.GetFingerprint(GetFingerprintHashAlgorithm()))
                || BufferHelper.EqualsIgnoreCase(fingerprints[i], BufferHelper.ToBase64(BufferHelper.FromHex(serverHostKey.GetFingerprint(GetFingerprintHashAlgorithm()).Replace(":", "")))))
              {
                accept[0] = true;
              }
            }
            // Second pass tries the other hashes in the order SHA256, SHA1, MD5, skipping the
            // configured one. For example, with SHA256 configured and an entry holding the MD5
            // colon hex, SHA1 is tried first and MD5 then matches.
            if (!accept[0])
            {
              string[] hashAlgorithms = new string[3] { "SHA256", "SHA1", "MD5" };
              for (int i = 0; i < hashAlgorithms.Length; i++)
              {
                if (BufferHelper.EqualsIgnoreCase(hashAlgorithms[i], GetFingerprintHashAlgorithm()))
                  continue;
                for (int j = 0; !accept[0] && j < fingerprints.Length; j++)
                {
                  if (BufferHelper.EqualsIgnoreCase(fingerprints[j], serverHostKey.GetFingerprint(hashAlgorithms[i]))
                    || BufferHelper.EqualsIgnoreCase(fingerprints[j], BufferHelper.ToBase64(BufferHelper.FromHex(serverHostKey.GetFingerprint(hashAlgorithms[i]).Replace(":", "")))))
                  {
                    accept[0] = true;
                  }
                }
                if (accept[0])
                  break;
              }
            }
          }
        }

        // CA trust applies only when nothing has accepted the key yet, the certificate's dates and
        // signature checked out, and the certificate's CA key equals the decoded configured CA key
        // byte for byte.
        if (!accept[0] & signedKeyValid)
        {
          if (caKey.Length != 0 && !BufferHelper.IsNullOrEmpty(caServerKey))
          {
            if (BufferHelper.BytesEqual(caKey, ParseCaServerKey(caServerKey, null)))
            {
              accept[0] = true;
            }
          }
        }

        string validationMessage = "";
        // For X.509 host keys the chain result replaces every earlier decision: a failed or
        // throwing validation leaves status nonzero, and any
        // nonzero status rejects even a pinned or fingerprint-matched key before the event runs.
        if (SshSession.IsCertificateAlgorithm(ServerHostKeyName))
        {
          string[] chainInfo = new string[1];
          string[] chainErrors = new string[1];
          uint status = 0;
          try
          {
            status = PkcsCertificates.ValidateChain(serverHostKey, "", "", "", 0, chainInfo, chainErrors);
          }
          catch (Exception)
          {
            status = uint.MaxValue;
          }
          accept[0] = status == 0;  // success
          if (!BufferHelper.IsNullOrEmpty(chainErrors[0]))
          {
            validationMessage = chainErrors[0];
          }
        }
        // The key is exposed to config reads during the callback, and the accept array lets the
        // handler overturn the decision either way.
        currentHostKey = serverHostKey;
        OnServerAuthentication(hostKeyBlob, fingerprint, ServerHostKeyName, subject, issuer, validationMessage, accept);
        currentHostKey = null;
        if (!accept[0])
        {
          throw new EngineException(ErrorHostKeyRejected, "Server's host key has been rejected by user.");
        }
      }
      else
      {
        // On renegotiation no callback or fingerprint check runs; only equality with the first key
        // is required.
        LogInfo("Verifying that server's host key matches original.");

        CertificateKeyInfo newInfo = hostKey.GetKeyInfo();
        CertificateKeyInfo originalInfo = serverHostKey.GetKeyInfo();
        bool matches = false;
        if (newInfo != null && originalInfo != null)
        {
          matches = newInfo.Equals(originalInfo);
        }
        if (!matches)
        {
          throw new EngineException(ErrorHostKeyRejected, "Server's host key was different during key renegotiation.");
        }

        LogInfo("Verified server's host key matched original.");
      }

      // The server's public value is stored where ComputeKeyExchangeResult expects it for the
      // negotiated method.
      if (SshAlgorithms.IsEcdhAlgorithm(KexAlgorithmName))
      {
        SetPeerPublicValue(packet.ReadBlob());
      }
      else if (SshAlgorithms.IsMlKemAlgorithm(KexAlgorithmName))
      {
        // The hybrid reply is split into the ML-KEM ciphertext followed by the server's X25519
        // key, and the ciphertext is decapsulated with the stored private key.
        ServerHybridReply = packet.ReadBlob();
        byte[] encappedKey = new byte[CryptoEngine.MLKEM768_CIPHERTEXT_SIZE];
        byte[] x25519PubKey = new byte[CryptoEngine.X25519_PK_SIZE];

        Array.Copy(ServerHybridReply, 0, encappedKey, 0, CryptoEngine.MLKEM768_CIPHERTEXT_SIZE);
        Array.Copy(ServerHybridReply, CryptoEngine.MLKEM768_CIPHERTEXT_SIZE, x25519PubKey, 0, CryptoEngine.X25519_PK_SIZE);

        SetPeerPublicValue(x25519PubKey);
        try
        {
          MlKemSharedSecret = CryptoEngine.MlKemDecapsulate(MlKemPrivateKey, encappedKey);
        }
        catch (Exception ex)
        {
          throw new EngineException(ErrorKeyExchange, EngineException.GetErrorMessage(ex));
        }
      }
      else
      {
        // For DH methods the server's value is stored as a positive integer in ServerDhPublic
        // through SetHostKey.
        SetHostKey(new Asn1Integer(1, packet.ReadBlob()));
      }

      byte[] signature = packet.ReadBlob();    // get server signature
      // The exchange hash has to be computed after all public values are stored, because it covers
      // them.
      ComputeExchangeHash();

      // For RSA certificates the signature is checked as plain ssh-rsa against the unwrapped key
      // held in serverHostKey.
      string hostKeyAlg = ServerHostKeyName.Equals("ssh-rsa-cert-v01@openssh.com") ? "ssh-rsa" : ServerHostKeyName;
      if (!VerifySignatureBlob(serverHostKey, hostKeyAlg, signature, GetExchangeHash()))
      {
        throw new EngineException(ErrorHostKeyVerify, "Cannot verify server host key.");
      }

      LogInfo("Diffie-Hellman key exchange complete. Calculating key sets.");
      DeriveKeys();
      // When the flag is set, SendNewKeys is held back and runs later, after the server's NEWKEYS
      // arrives.
      if (!SendLocalKeysAfterRemote)
        SendNewKeys();
    }

    /// <summary>
    /// Sends SSH_MSG_NEWKEYS (21), then installs the inbound keys from the Client* values.
    /// </summary>
    protected internal override void SendNewKeys()
    {
      LogInfo("Sending new key packet to server. Setting client keys.");

      SendPacketEx(SshSession.NewPacket(21), true);

      SetupInboundKeys(ClientCipherName, ClientIvHash, ClientIvCipher, ClientMacName, ClientMacKey, ClientCompressionName);
    }

    /// <summary>
    /// Runs on the server's NEWKEYS and installs the outbound keys from the Server* values.
    /// </summary>
    protected internal override void HandleNewKeys()
    {
      LogInfo("Received new key packet from server. Setting server keys.");

      SetupOutboundKeys(ServerCipherName, ServerIvHash, ServerIvCipher, ServerMacName, ServerMacKey, ServerCompressionName);
    }

    /// <summary>
    /// Picks the public-key signature algorithm for the client key, walking the configured list in
    /// order and branching on GetHostKeyType. When the configured list is empty, the key type's
    /// default is returned; when nothing fits, it throws with a message that depends on whether a
    /// list was configured.
    /// </summary>
    private string SelectSignatureAlgorithm()
    {
      // The list always ends in a comma, so a null configuration splits the same way as an empty
      // one.
      string list = ",";

      string configured = GetSignatureAlgorithms();
      if (configured != null)
        list = configured + list;
      string[] clientAlgorithms = BufferHelper.SplitList(list, ",", true, true);
      string[] serverAlgorithms = ServerSigAlgs.Length > 0 ? BufferHelper.SplitList(ServerSigAlgs, ",", true, true) : null;
      for (int i = 0; i < clientAlgorithms.Length; i++)
      {
        string algorithm = clientAlgorithms[i].Trim();

        // For key type 1, rsa-sha2-256 and then rsa-sha2-512 win whenever both sides list them,
        // whatever the order. For example, a configuration of "ssh-rsa,rsa-sha2-512" with a server
        // offering rsa-sha2-512 returns rsa-sha2-512.
        if (GetHostKeyType() == KerberosModeTicket)
        {
          if (serverAlgorithms != null)
          {
            if (BufferHelper.Contains(clientAlgorithms, "rsa-sha2-256") && BufferHelper.Contains(serverAlgorithms, "rsa-sha2-256"))
              return "rsa-sha2-256";
            if (BufferHelper.Contains(clientAlgorithms, "rsa-sha2-512") && BufferHelper.Contains(serverAlgorithms, "rsa-sha2-512"))
              return "rsa-sha2-512";
          }
          if (BufferHelper.IsNullOrEmpty(configured) || BufferHelper.EqualsIgnoreCase(algorithm, "ssh-rsa")) return "ssh-rsa";
          if (BufferHelper.EqualsIgnoreCase(algorithm, "rsa-sha2-256")) return "rsa-sha2-256";
          if (BufferHelper.EqualsIgnoreCase(algorithm, "rsa-sha2-512")) return "rsa-sha2-512";
          if (BufferHelper.EqualsIgnoreCase(algorithm, "rsa-sha2-256-cert-v01@openssh.com")) return "rsa-sha2-256-cert-v01@openssh.com";
          if (BufferHelper.EqualsIgnoreCase(algorithm, "rsa-sha2-512-cert-v01@openssh.com")) return "rsa-sha2-512-cert-v01@openssh.com";
        }

        if (GetHostKeyType() == KerberosModeDelegate)
        {
          if (BufferHelper.IsNullOrEmpty(configured) || BufferHelper.EqualsIgnoreCase(algorithm, "ssh-dss")) return "ssh-dss";
        }

        // For key type 3 the name is read from the key's own public blob, so the key's curve
        // decides the algorithm.
        if (GetHostKeyType() == AuthModeKeyboard)
        {
          if (BufferHelper.IsNullOrEmpty(configured) || BufferHelper.EqualsIgnoreCase(algorithm, "ecdsa-sha2-nistp256") || BufferHelper.EqualsIgnoreCase(algorithm, "ecdsa-sha2-nistp384") || BufferHelper.EqualsIgnoreCase(algorithm, "ecdsa-sha2-nistp521"))
          {
            DataEventArgs keyBlob = new DataEventArgs(GetPublicKeyBlob(GetHostKey()));
            return keyBlob.ReadString();
          }
        }

        // Key type 4 splits on the key's curve id: 4 gives ssh-ed448 and 3 gives ssh-ed25519.
        if (GetHostKeyType() == 4 && ((EcdsaKey)PkcsCertificates.GetEdKey(GetHostKey())).CurveId == 4)
        {
          if (BufferHelper.IsNullOrEmpty(configured) || BufferHelper.EqualsIgnoreCase(algorithm, "ssh-ed448")) return "ssh-ed448";
        }

        if (GetHostKeyType() == 4 && ((EcdsaKey)PkcsCertificates.GetEdKey(GetHostKey())).CurveId == 3)
        {
          if (BufferHelper.IsNullOrEmpty(configured) || BufferHelper.EqualsIgnoreCase(algorithm, "ssh-ed25519")) return "ssh-ed25519";
        }

        // The X.509 signing names are chosen only when the key comes with a certificate and not as
        // a bare key.
        if (GetHostKeyType() == KerberosModeTicket)
        {
          if (!GetHostKey().IsKeyOnly())
            if (BufferHelper.EqualsIgnoreCase(algorithm, "x509v3-sign-rsa")) return "x509v3-sign-rsa";
        }

        if (GetHostKeyType() == KerberosModeDelegate)
        {
          if (!GetHostKey().IsKeyOnly())
            if (BufferHelper.EqualsIgnoreCase(algorithm, "x509v3-sign-dss")) return "x509v3-sign-dss";
        }
      }
      if (BufferHelper.IsNullOrEmpty(configured))
      {
        string msg = "Cannot find a valid client signing algorithm.";
        throw new EngineException(ErrorAuthentication, msg);
      }
      else
      {
        string msg = "The client signing algorithm is not available: " + configured;
        throw new EngineException(ErrorAuthentication, msg);
      }
    }

    /// <summary>
    /// Sends a pty-req with want-reply on the channel's remote id and waits for success (99) or
    /// failure (100); failure throws.
    /// </summary>
    protected internal void OpenTerminalChannel(SshChannel channel, string terminal, int width, int height, bool inPixels, string modes)
    {
      int channelId = channel.GetChannelId();
      LogInfo("Attempting to open " + terminal + " terminal for channel [" + channelId.ToString() + "].");

      DataEventArgs request = SshSession.NewPacket(98);
      request.WriteInt(channel.GetRemoteChannelId());
      request.WriteString("pty-req");
      request.WriteBool(true);
      request.WriteString(terminal);
      // Size goes either in characters or in pixels, and the other pair is zero: 80 by 24
      // characters is sent as 80, 24, 0, 0.
      request.WriteInt(inPixels ? 0 : width);
      request.WriteInt(inPixels ? 0 : height);
      request.WriteInt(inPixels ? width : 0);
      request.WriteInt(inPixels ? height : 0);
      request.WriteBlob(BufferHelper.ToBytes(modes));

      if (SshSession.GetMessageType(SendAndWaitBytes(request, new byte[] { 99, 100 })) == 100)
      {
        string msg = "Could not open " + terminal + " terminal for channel [" + channelId.ToString() + "].";
        throw new EngineException(ErrorTerminal, msg);
      }

      LogInfo("Successfully opened " + terminal + " terminal for channel [" + channelId.ToString() + "].");
    }

    /// <summary>
    /// Sends a window-change request for the channel with the same size layout as pty-req; no reply
    /// is asked for, so nothing is awaited.
    /// </summary>
    protected internal void ResizeTerminal(SshChannel channel, int width, int height, bool inPixels)
    {
      int channelId = channel.GetChannelId();
      LogInfo("Attempting to update terminal size for channel [" + channelId.ToString() + "].");

      DataEventArgs request = SshSession.NewPacket(98);
      request.WriteInt(channel.GetRemoteChannelId());
      request.WriteString("window-change");
      request.WriteBool(false);
      request.WriteInt(inPixels ? 0 : width);
      request.WriteInt(inPixels ? 0 : height);
      request.WriteInt(inPixels ? width : 0);
      request.WriteInt(inPixels ? height : 0);
      SendPacket(request);

      LogInfo("Successfully update terminal size for channel [" + channelId.ToString() + "].");
    }

    /// <summary>
    /// Sends a channel request for the named service with want-reply, with the parameter as encoded
    /// text when it is not empty; a failure reply throws.
    /// </summary>
    protected internal void StartChannelService(SshChannel channel, string service, string parameter)
    {
      string description = "";
      // For subsystems the log text puts the parameter first, so parameter "x" gives "x
      // subsystem".
      if (BufferHelper.EqualsIgnoreCase(service, "subsystem"))
      {
        if (parameter != null && parameter.Length > 0)
          description = description + parameter + " ";
      }
      description += service;
      int channelId = channel.GetChannelId();
      LogInfo("Attempting to start service \"" + description + "\" on channel [" + channelId.ToString() + "].");

      DataEventArgs request = SshSession.NewPacket(98);
      request.WriteInt(channel.GetRemoteChannelId());
      request.WriteString(service);
      request.WriteBool(true);
      if (parameter != null && parameter.Length > 0)
        request.WriteText(parameter, GetEncoding());

      if (SshSession.GetMessageType(SendAndWaitBytes(request, new byte[] { 99, 100 })) == 100)
      {
        string msg = "Channel request failed: could not start \"" + description + "\".";
        throw new EngineException(ErrorTerminal, msg);
      }

      LogInfo("Successfully started service \"" + description + "\" on channel [" + channelId.ToString() + "].");
    }

    /// <summary>
    /// Until KexState is 4 every packet goes to the key exchange handler. After that, banners are
    /// logged, message 64 is reported as an authentication error, and the rest go to the base
    /// class.
    /// </summary>
    protected internal override bool HandleMessage(DataEventArgs packet)
    {
      if (KexState != 4)
      {
        return HandleKexMessage(packet);
      }
      switch (SshSession.GetMessageType(packet))
      {
        case 53:
          LogInfo("Userauth banner: " + packet.ReadText("UTF-8"));
          break;
        // The report reads two integers and a UTF-8 text and formats them as "(a.b) text", for
        // example "(3.7) text".
        case 64:
          string msg = "(" + packet.ReadInt() + "." + packet.ReadInt() + ") " + packet.ReadText("UTF-8");
          OnError(ErrorAuthentication, msg);
          break;
        default:
          return base.HandleMessage(packet);
      }
      return true;
    }

    /// <summary>
    /// Decodes a "type base64 comment" line into key bytes and optionally returns the type through
    /// keyType[0]. Empty input, any other part count or a decoding error returns an empty array, so
    /// a two-part line without a comment matches no CA key.
    /// </summary>
    protected internal byte[] ParseCaServerKey(string key, string[] keyType)
    {
      try
      {
        if (BufferHelper.IsNullOrEmpty(key))
        {
          return EmptyBytes.Value;
        }
        string[] parts = BufferHelper.SplitList(key, " ", true, false);
        if (parts.Length != 3)
        {
          return EmptyBytes.Value;
        }
        if (keyType != null && keyType.Length != 0)
        {
          keyType[0] = parts[0];
        }
        return BufferHelper.FromBase64(parts[1]);
      }
      catch (Exception)
      {
        return EmptyBytes.Value;
      }
    }



    /// <summary>
    /// Sets up Kerberos credentials and context and returns the GSSAPI signature over data. When no
    /// realm is set, the default realm is looked up if there is no service principal or there is a
    /// password.
    /// </summary>
    private byte[] GetGssapiMic(byte[] data)
    {
      bool isKerberos = true;
      string realm = kerberosRealm;
      isKerberos = KerberosState.IsKerberos();
      bool hasPassword = GetPassword() != null && GetPassword().Length > 0;

      if (isKerberos)
      {
        if (realm == null || realm.Length == 0)
        {
          if ((GetServicePrincipal() == null || GetServicePrincipal().Length == 0) | hasPassword)
          {
            LogInfo("Looking up default Kerberos Realm.");
            realm = KerberosState.GetDefaultRealm(null);
          }
        }
      }
      if (realm != null && realm.Length != 0)
      {
        LogInfo("Using Kerberos Realm '" + realm + "'.");
      }
      if (hasPassword)
      {
        // A username given with a password becomes "user@realm" under Kerberos and stays bare
        // otherwise.
        KerberosState.SetCredentials(GetUsername() + (isKerberos ? "@" + realm : ""), null, GetPassword());
      }

      string principal = GetServicePrincipal();
      if (isKerberos)
      {
        if (principal == null || principal.Length == 0)
        {
          // With no configured principal, Kerberos uses "host/" plus the value of GetLocalHostName
          // and the realm.
          principal = "host/" + GetLocalHostName() + "@" + realm;
        }
      }
      if (isKerberos)
      {
        LogInfo("Acquiring client Kerberos credentials with service principal '" + principal + "'.");
      }

      KerberosState.AcquireCredentials(principal, false);

      LogInfo("Calling InitializeSecurityContext." + ((KerberosServerToken != null) ? " Server Token has " + KerberosServerToken.Length.ToString() + " bytes." : ""));

      KerberosState.Authenticate(principal, kerberosDelegation, false, KerberosServerToken, out KerberosClientToken);

      LogInfo("Authenticating with username '" + KerberosState.GetUserName() + "'.");
      LogInfo("Signing GSSAPI MIC packet.");

      return KerberosState.Sign(data);
    }

    /// <summary>
    /// Turns Unix seconds into a UTC "yyyy-MM-dd HH:mm:ss" string; the value is cast to int before
    /// it is added.
    /// </summary>
    private string FormatUnixTime(long seconds)
    {
      return new DateFormatter("19700101000000+00:00").AddSeconds((int)seconds).Format("yyyy-MM-dd HH:mm:ss");
    }

    /// <summary>
    /// Parses an RSA certificate host key. It returns the CA key, a validity result, and the inner
    /// RSA key rebuilt as a plain ssh-rsa blob.
    /// </summary>
    protected internal Hashtable ParseSignedHostKey(byte[] blob)
    {
      Hashtable result = new Hashtable();
      // Defaults are set first: the original blob, no CA key and a "True" result; these stand if
      // parsing fails early.
      ThreadWaiter.Put(result, "HostKey", blob);
      ThreadWaiter.Put(result, "CAKey", EmptyBytes.Value);
      ThreadWaiter.Put(result, "Result", "True");

      try
      {
        DataEventArgs reader = new DataEventArgs(blob);

        reader.ReadString();    // "ssh-rsa-cert-v01@openssh.com"
        reader.ReadBlob();    // nonce
        byte[] exponent = reader.ReadBlob();    // e
        byte[] modulus = reader.ReadBlob();    //n
        reader.ReadRaw(8);  // serial
        reader.ReadInt();  // key type
        reader.ReadString();  // key id
        reader.ReadBlob();  // list of principals
        long validAfter = reader.ReadUInt64();  // valid after
        long validBefore = reader.ReadUInt64();  // valid before
        reader.ReadBlob();  // critical options
        reader.ReadBlob();  // extensions
        reader.ReadBlob();  // reserved
        byte[] signatureKey = reader.ReadBlob();  // signature key

        DataEventArgs keyReader = new DataEventArgs(signatureKey);
        keyReader.ReadString();   // ssh-rsa type
        byte[] caExponent = keyReader.ReadBlob();  // e
        byte[] caModulus = keyReader.ReadBlob();  // n
        long now = BufferHelper.UnixTimeNow();  // current time
        // Both bounds are inclusive, so a time equal to validBefore still passes; a key outside
        // them is marked invalid and its signature is not checked.
        if (now < validAfter || now > validBefore)
        {
          LogInfo("The server host key is expired.(valid after: " + FormatUnixTime(validAfter) + "  valid before: " + FormatUnixTime(validBefore) + ").");
          ThreadWaiter.Put(result, "Result", "False");
        }
        else
        {
          // After the signature key is read, the position marks the end of the signed part;
          // rewinding and reading that many bytes yields exactly the bytes the authority signed,
          // and the signature blob follows.
          int signedLength = reader.GetPosition();  // length of the signed part
          reader.Rewind();
          byte[] signedData = reader.ReadRaw(signedLength);  // signed part
          DataEventArgs signatureReader = new DataEventArgs(reader.ReadBlob());
          string signatureType = signatureReader.ReadString();  // ssh-rsa type
          byte[] signature = signatureReader.ReadBlob();    // signature
          // The authority signature is checked with the hash named by its type over the signed part.
          string hashName = BufferHelper.EqualsIgnoreCase(signatureType, "rsa-sha2-512") ? "SHA512" : (BufferHelper.EqualsIgnoreCase(signatureType, "rsa-sha2-256") ? "SHA256" : "SHA1");
          byte[] hash = CryptoEngine.Hash(hashName, signedData);
          RSAParameters rsap;
          rsap = new RSAParameters();
          rsap.Exponent = caExponent;
          rsap.Modulus = caModulus;
          CryptoEngine verifier = new CryptoEngine();
          verifier.ImportParameters(rsap);
          if (!verifier.VerifyHash(signature, hash, hashName))
          {
            LogInfo("Failed to verify signed host key.");
            ThreadWaiter.Put(result, "Result", "False");
          }
        }

        // The host key result is replaced with a plain ssh-rsa blob even when validation failed,
        // so the fingerprint and pinning checks still see the inner key.
        DataEventArgs hostKey = new DataEventArgs();
        hostKey.WriteString("ssh-rsa");
        hostKey.WriteBlob(exponent);
        hostKey.WriteBlob(modulus);
        ThreadWaiter.Put(result, "HostKey", hostKey.ToArray());
        ThreadWaiter.Put(result, "CAKey", signatureKey);
      }
      catch (Exception ex)
      {
        // A parse failure marks the result invalid but keeps whatever entries were stored so far.
        LogInfo("Failed to parse signed host key: " + EngineException.GetErrorMessage(ex));
        ThreadWaiter.Put(result, "Result", "False");
      }
      return result;
    }

    /// <summary>
    /// Runs the per-method key exchange state machine. Group exchange needs KexState 1 before the
    /// group and 2 before the reply. GSS handles continue, host key, complete and error. Other
    /// methods need KexState 1 before the reply, and finished exchanges set KexState to 3.
    /// </summary>
    private bool HandleKexMessage(DataEventArgs packet)
    {
      if (SshAlgorithms.IsGroupExchangeAlgorithm(KexAlgorithmName))
      {
        switch (SshSession.GetMessageType(packet))
        {
          case 31:
            // SSH_MSG_KEX_DH_GEX_GROUP is accepted only in state 1, and processing it moves the
            // state to 2.
            if (KexState != 1)
            {
              string msg = "Received unexpected message SSH_MSG_KEX_DH_GEX_GROUP from server.";
              throw new EngineException(ErrorKexMessage, msg);
            }
            ProcessDhGroup(packet);
            KexState = 2;
            break;
          case 33:
            if (KexState != AuthModePublicKey)
            {
              string msg = "Received unexpected message SSH_MSG_KEX_DH_GEX_REPLY from server.";
              throw new EngineException(ErrorKexMessage, msg);
            }
            VerifyDhReply(packet);
            KexState = AuthModeKeyboard;
            break;
          default:
            return base.HandleMessage(packet);
        }
      }
      else if (SshAlgorithms.IsGssAlgorithm(KexAlgorithmName))
      {
        switch (SshSession.GetMessageType(packet))
        {
          // SSH_MSG_KEXGSS_CONTINUE: the server token is stored, the context advanced, and the new
          // client token sent back with the same message number.
          case 31:
            KerberosServerToken = packet.ReadBlob();
            AuthenticateKerberos(false, kerberosDelegation, GetUsername(), GetPassword(), kerberosRealm, GetServicePrincipal());

            packet = SshSession.NewPacket(31);
            packet.WriteBlob(KerberosClientToken);
            SendPacketEx(packet, true);
            break;
          // SSH_MSG_KEXGSS_HOSTKEY: the blob is only stored.
          case 33:
            HostKeyBlob = packet.ReadBlob();
            break;
          case 32:
            // SSH_MSG_KEXGSS_COMPLETE carries the server's public value, MIC and optional final
            // token.
            if (SshAlgorithms.IsGssNistOrCurveAlgorithm(KexAlgorithmName))
            {
              SetPeerPublicValue(packet.ReadBlob());
            }
            else
            {
              SetHostKey(new Asn1Integer(1, packet.ReadBlob()));
            }
            byte[] mic = packet.ReadBlob();
            // The server's completion message may carry a final token.
            if (packet.ReadBool())
              KerberosServerToken = packet.ReadBlob();

            // The server's MIC over the exchange hash is what authenticates it in GSS exchange;
            // keys are derived only once it verifies.
            byte[] exchangeHash = GetExchangeHash();
            try
            {
              KerberosState.VerifySignature(exchangeHash, mic);
            }
            catch (Exception)
            {
              throw new EngineException(ErrorHostKeyVerify, "Cannot verify the server's GSSAPI MIC.");
            }
            // The state moves to 3 before keys are derived.
            KexState = AuthModeKeyboard;
            DeriveKeys();
            if (SendLocalKeysAfterRemote)
              break;
            SendNewKeys();
            break;
          // SSH_MSG_KEXGSS_ERROR: the two status codes and the language tag are read past, and
          // only the message text goes into the thrown error.
          case 34:
            packet.ReadInt();
            packet.ReadInt();
            string msg2 = packet.ReadString();
            packet.ReadString();
            throw new EngineException(ErrorKexMessage, "GSS Key exchange error: " + msg2);
          default:
            return base.HandleMessage(packet);
        }
      }
      else
      {
        if (SshSession.GetMessageType(packet) == 31)
        {
          // A reply outside state 1 is a protocol error.
          if (KexState != AuthModePassword)
          {
            string msg = "Received unexpected message SSH_MSG_KEXDH_REPLY from server.";
            throw new EngineException(ErrorKexMessage, msg);
          }
          VerifyDhReply(packet);
          KexState = AuthModeKeyboard;
        }
        else
        {
          return base.HandleMessage(packet);
        }
      }

      return true;
    }

    /// <summary>
    /// Hook called before each reconnect attempt with the target, the attempt number, the remaining
    /// count, the limits and a cancel flag; its body is empty here, so nothing cancels.
    /// </summary>
    protected internal virtual void ConnectToHost(string host, int port, int attempt, int remaining, int maxRetries, int interval, int reserved1, int reserved2, bool[] cancel)
    {
    }

    static private Byte[] SingleByteMarker = new Byte[] { 42 };

    /// <summary>
    /// Runs the base handling first, then forwards the code and text to FireConnected.
    /// </summary>
    public override void OnCloseReceived(int code, string description)
    {
      base.OnCloseReceived(code, description);
      if (clientCore != null)
      {
        clientCore.FireConnected(code, description);
      }
    }
    /// <summary>
    /// Only the event name, code and description are forwarded; the detail argument is not passed
    /// on.
    /// </summary>
    public override void OnConnectionStatus(String connectionEvent, int code, String description, String detail)
    {
      if (clientCore != null)
      {
        clientCore.FireConnectionStatus(connectionEvent, code, description);
      }
    }
    /// <summary>
    /// Forwards the disconnect, then marks authentication as not complete and removes every channel
    /// entry from the table.
    /// </summary>
    public override void OnDisconnectReceived(int code, string description)
    {
      base.OnDisconnectReceived(code, description);
      if (clientCore != null)
      {
        clientCore.FireDisconnected(code, description);
      }
      AuthenticationComplete = false;

      Hashtable channels = GetChannels();
      for (IEnumerator keys = ThreadWaiter.Keys(channels); keys.MoveNext(); )
      {
        string key = (string)keys.Current;
        channels.Remove(key);
      }
    }
    /// <summary>
    /// Forwards errors to the client interface only; nothing is logged here.
    /// </summary>
    public override void OnError(int code, string description)
    {
      if (clientCore != null)
      {
        clientCore.FireError(code, description);
      }
    }
    protected internal override void NotifyChannelOpened(SshChannel channel)
    {
      if (clientCore != null)
      {
        clientCore.FireSSHChannelOpened(channel.GetChannelId().ToString() ?? "");
      }
    }
    protected internal override void NotifyChannelClosed(SshChannel channel)
    {
      if (clientCore != null)
      {
        clientCore.FireSSHChannelClosed(channel.GetChannelId().ToString() ?? "");
      }
    }

    protected internal override void OnChannelEof(SshChannel channel)
    {
      if (clientCore != null)
      {
        clientCore.FireSSHChannelEOF(channel.GetChannelId().ToString() ?? "");
      }
    }

    /// <summary>
    /// Reads the next blob from the packet as channel data and fires it with the channel's data
    /// type.
    /// </summary>
    protected internal override void NotifyChannelRequest(SshChannel channel, DataEventArgs packet)
    {
      if (clientCore != null)
      {
        clientCore.FireSSHChannelData(channel.GetChannelIdString(), packet.ReadBlob(), channel.GetDataType());
      }
    }

    /// <summary>
    /// The success array is passed through, so the handler can set the result of the request.
    /// </summary>
    protected internal override void NotifyChannelEvent(SshChannel channel, string requestType, DataEventArgs packet, bool[] success)
    {
      if (clientCore != null)
      {
        clientCore.FireSSHChannelRequest(channel.GetChannelIdString(), requestType, packet.ToArray(), success);
      }
    }

    protected internal override void NotifyChannelNotice(SshChannel channel, string requestType, DataEventArgs packet)
    {
      if (clientCore != null)
      {
        clientCore.FireSSHChannelRequested(channel.GetChannelIdString(), requestType, packet.ToArray());
      }
    }

    protected internal override void OnChannelReady(SshChannel channel)
    {
      if (clientCore != null)
      {
        clientCore.FireSSHChannelReadyToSend(channel.GetChannelIdString());
      }
    }

    protected internal virtual void OnCustomAuth(string[] packet)
    {
      if (licensedComponent != null)
      {
        licensedComponent.FireSSHCustomAuth(packet);
      }
    }
    /// <summary>
    /// The accept array is passed by reference, so the handler's choice is what VerifyDhReply reads
    /// afterwards; without a handler the computed decision stands.
    /// </summary>
    protected internal virtual void OnServerAuthentication(byte[] hostKey, string fingerprint, string keyAlgorithm, string certSubject, string certIssuer, string status, bool[] accept)
    {
      if (licensedComponent != null)
      {
        licensedComponent.FireSSHServerAuthentication(hostKey, fingerprint, keyAlgorithm, certSubject, certIssuer, status, accept);
      }
    }
    protected internal override void NotifyServiceRequest(string message)
    {
      if (licensedComponent != null)
      {
        licensedComponent.FireSSHStatus(message);
      }
    }
    public override void OnLog(int level, string message, string logType)
    {
      if (licensedComponent != null)
      {
        licensedComponent.FireLog(level, message, logType);
      }
    }
    protected internal virtual void OnKeyboardInteractive(string name, string instructions, string prompt, string[] response, bool echoResponse)
    {
      if (licensedComponent != null)
      {
        licensedComponent.FireSSHKeyboardInteractive(name, instructions, prompt, response, echoResponse);
      }
    }
    protected internal override void CheckChannelOpen(string channelType, string channelId, byte[] data, bool[] accept)
    {
      if (clientCore != null)
      {
        clientCore.FireSSHChannelOpenRequest(channelType, channelId, data, accept);
      }
    }
  }
}
