using System;
using System.Text;
using System.Threading;
using System.ComponentModel;

namespace nsoftware.RaldaRix {
[DefaultEvent("OnSSHStatus")]
[LicenseProvider(typeof(SSHClientExtraValues))]
public class SSHClient : System.ComponentModel.Component, AeadCiphers.ISSHClientCore, AeadCiphers.IRuntimeLicensed
{
  /// <summary>
  /// Engine session that every property and method forwards to. It is created in the constructor
  /// and is the target of every event's error report.
  /// </summary>
  private AeadCiphers.SshClientSession obj;
  /// <summary>
  /// Static so all instances share the same key when locking the global LicenseManager context.
  /// </summary>
  private static readonly object licenseManagerLock = new object();

  /// <summary>
  /// Runtime license key. It is null until it is passed in, set through RuntimeLicense, or derived
  /// by the RuntimeLicense getter.
  /// </summary>
  private string rtk;
  /// <summary>
  /// Becomes true only after CheckRuntimeKey returns without throwing. Once it is true, later calls
  /// skip the check for the life of this instance.
  /// </summary>
  private bool rtk_pass;
  /// <summary>
  /// License returned by LicenseManager.Validate. It is kept so that MyDispose can release it.
  /// </summary>
  private System.ComponentModel.License lob;
  private static object httpCtx = null;
  /// <summary>
  /// Any exception raised while looking up the context is swallowed and treated as "no context", so
  /// the constructor falls through to the plain Validate branch.
  /// </summary>
  private static object GetHttpContext() {
    try {
      return httpCtx ?? GetHttpContextBase();
    }
    catch {
    	return null;
    }
  }

  private static object GetHttpContextBase() {
                        return null;
            }

  #region Lifecycle

  public SSHClient() : this(null, null) {}
  
  public SSHClient(String rtk) : this(null, rtk) {}
  
  public SSHClient(System.ComponentModel.IContainer container) : this(container, null) {}

  /// <summary>
  /// All other constructors end here. A null container or a null key selects the default behaviour
  /// for that part.
  /// </summary>
  public SSHClient(System.ComponentModel.IContainer container, String rtk) {
    // The container is registered first, so the designer or container owns this component even
    // when the engine setup below fails.
    if( container != null ) {
      container.Add( this );
    }

    try {
      // The sync object must exist before the session is built, because the session receives it
      // and InvokeEvent locks on it.
      syncObj = new Object();
      this.obj = new AeadCiphers.SshClientSession(this, this.syncObj);
      obj.SetProductName("RaldaRix");
      obj.SetBuildNumber("9786");
      // These calls seed the engine with the same defaults that the properties declare through
      // DefaultValue, so designer serialization sees unchanged values as defaults.
      obj.SetLocalPort(0);obj.SetAuthMode(2);obj.SetCompressionAlgorithms("none,zlib");obj.SetCipherAlgorithms("aes256-ctr,aes192-ctr,aes128-ctr,3des-ctr,aes256-gcm@openssh.com,aes128-gcm@openssh.com,chacha20-poly1305@openssh.com");obj.SetRemoteVersion2("");obj.SetKexAlgorithms("curve25519-sha256,curve25519-sha256@libssh.org,diffie-hellman-group-exchange-sha256,diffie-hellman-group14-sha256,diffie-hellman-group16-sha512,diffie-hellman-group18-sha512,ecdh-sha2-nistp256,ecdh-sha2-nistp384,ecdh-sha2-nistp521,mlkem768x25519-sha256,diffie-hellman-group-exchange-sha1,diffie-hellman-group14-sha1,diffie-hellman-group1-sha1,gss-group14-sha256,gss-group16-sha512,gss-nistp256-sha256,gss-curve25519-sha256,gss-group14-sha1,gss-gex-sha1");obj.SetMacAlgorithms("hmac-sha2-256,hmac-sha2-512,hmac-sha1,hmac-md5,hmac-ripemd160,hmac-sha1-96,hmac-md5-96,hmac-sha2-256-96,hmac-sha2-512-96,hmac-ripemd160-96,hmac-sha2-256-etm@openssh.com,hmac-sha2-512-etm@openssh.com,hmac-sha2-256-96-etm@openssh.com,hmac-sha2-512-96-etm@openssh.com,umac-64@openssh.com,umac-64-etm@openssh.com,umac-128@openssh.com,umac-128-etm@openssh.com");obj.SetPassword("");obj.SetMaxChannelCountInternal(22);obj.SetPublicKeyAlgorithms("ssh-ed25519,ecdsa-sha2-nistp256,ecdsa-sha2-nistp384,ecdsa-sha2-nistp521,rsa-sha2-256,rsa-sha2-512,ssh-rsa,ssh-ed448,ssh-dss,x509v3-sign-rsa,x509v3-sign-dss");obj.SetUsername("");obj.SetTimeout(60);
    }
    catch (AeadCiphers.EngineException) {}

    // An explicit key takes priority. It is checked at once, so an invalid key fails construction
    // instead of failing the first method call.
    if (rtk != null) {
      this.rtk = rtk;
      RTKCheck();
    } // If a key was specified in code, use that
    else if (GetHttpContext() != null && System.ComponentModel.LicenseManager.CurrentContext.UsageMode == System.ComponentModel.LicenseUsageMode.Runtime) {
      // LicenseManager.CurrentContext is process-wide. Locking the type keeps other threads from
      // seeing the swapped context.
      lock (typeof(System.ComponentModel.LicenseManager)) {
        System.ComponentModel.LicenseContext savedContext = System.ComponentModel.LicenseManager.CurrentContext;
        try {
          // A custom runtime context is installed only for the duration of this validation.
          System.ComponentModel.LicenseManager.CurrentContext = new AeadCiphers.RuntimeLicenseContext();
          // LockContext stops other code from replacing CurrentContext while Validate runs. It
          // must be paired with the UnlockContext call in finally.
          System.ComponentModel.LicenseManager.LockContext(licenseManagerLock);
          // The returned license is discarded here, and any failure is swallowed by the empty
          // catch below.
          System.ComponentModel.LicenseManager.Validate(typeof(SSHClient), this);
        }
        catch (System.Exception)
        {}
        finally
        {
          // Unlock and restore run in finally, so a failed validation still leaves the global
          // context as it was found.
          System.ComponentModel.LicenseManager.UnlockContext(licenseManagerLock);
          System.ComponentModel.LicenseManager.CurrentContext = savedContext;
        }
      }
    } else {
      // LicenseManager.Validate throws LicenseException when no valid license is found, so in this
      // branch construction fails without one.
      lob = System.ComponentModel.LicenseManager.Validate(typeof(SSHClient), this);
    }
  }

  /// <summary>
  /// The license is nulled after disposal, so a second Dispose call does not release it twice. The
  /// session reference is not cleared, so a repeated Dispose reaches obj.Dispose again.
  /// </summary>
  private void MyDispose() {
    if (lob != null) {
      lob.Dispose();
      lob = null;
    }
    if (obj != null) obj.Dispose();
            }

  /// <summary>
  /// MyDispose runs inside try, so base.Dispose still runs and still removes the component from its
  /// container even if the engine's Dispose throws.
  /// </summary>
  protected override void Dispose(Boolean disposing) {
    try {
      MyDispose();
    }
    finally {
      base.Dispose(disposing);
    }
  }

#endregion

  #region Properties
  /// <summary>Information about the component. Click to visit the product web page.</summary>
  [ParenthesizePropertyName(true)]
  [Editor("nsoftware.RaldaRix.AboutSSHClientTypeEditor, nsoftware.RaldaRix.Design, Version=26.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
  [Description("Information about the component. Click to visit the product web page.")]
  [DefaultValue("RaldaRix 2026 - www.nsoftware.com")]
  public string About {
    get { return "RaldaRix 2026 [Build 9786]"; }
    // Assignments are ignored, so that designer-serialized values for this property load without
    // error.
    set {}
  }

  /// <summary>Runtime license key (derived automatically from the development license).</summary>
  [DefaultValue("")]
  [Category("SSHClient")]
  [Description("Runtime license key (derived automatically from the development license).")]
  [Browsable(false)]
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
  public string RuntimeLicense {
    // Once a key is set, the getter returns it. Otherwise it tries to derive a key and caches the
    // result in rtk.
    get {
      if (rtk != null && rtk.Length > 0) return rtk;
      try {
        int __retVal = 0;
        // If derivation throws, rtk keeps its previous value, and the getter then returns "" when
        // that value is null.
        rtk = AeadCiphers.RuntimeLicenseHelper.GetRuntimeKey(92, typeof(SSHClient), ref __retVal);
      }
      catch (Exception) {}
      return (rtk == null) ? "" : rtk;
    }
    // Null and empty assignments are ignored, so serializing an empty value cannot erase a key
    // that was set in code.
    set {
      if ((value != null) && (value.Length > 0)) rtk = value;
      // "-" clears the key. The line above has briefly stored "-", and this line replaces it with
      // null.
      if (value == "-") rtk = null;
    }
  }

  /// <summary>
  /// Every public method calls this before touching the engine. A key that fails the check throws
  /// and leaves rtk_pass false, so the next call checks again.
  /// </summary>
  private void RTKCheck() {
    if (!rtk_pass) {
      AeadCiphers.RuntimeLicenseHelper.CheckRuntimeKey(92, typeof(SSHClient), rtk);
      rtk_pass = true;
    }
  }
  #endregion

  #region Events
  /// <summary>
  ///   Fired immediately after a connection completes (or fails).
  /// </summary>
  [Description("Fired immediately after a connection completes (or fails).")]
  public event OnConnectedHandler OnConnected;
  public delegate void OnConnectedHandler(object sender, SSHClientConnectedEventArgs e);
  [EditorBrowsable(EditorBrowsableState.Never)]
  public void FireConnected(int statusCode, string description) {
    if (OnConnected != null) {
      SSHClientConnectedEventArgs e = new SSHClientConnectedEventArgs();
      e.Charset = obj.GetCharset();
      e._StatusCode = statusCode;
      e._Description = description;

      try {
        // The handler is marshalled through InvokeEvent only when a context is set and differs
        // from the caller's current context. In every other case it runs on the engine's calling
        // thread.
        if (invoker != null && invoker != SynchronizationContext.Current)
          InvokeEvent(OnConnected, e);
        else
          OnConnected(this, e);
      }
      catch (System.Exception _ex) {
        // A handler exception does not propagate into the engine. It is wrapped with code -1 and
        // reported both to OnError and to the engine.
        AeadCiphers.EngineException _ce = new AeadCiphers.EngineException(_ex, -1, "An unhandled error occurred in the Connected event handler: " + _ex.Message);
        ReportEventError(_ce);
        obj.ReportError(_ce);
      }
    }
  }

  /// <summary>
  ///   Fired to indicate changes in the connection state.
  /// </summary>
  [Description("Fired to indicate changes in the connection state.")]
  public event OnConnectionStatusHandler OnConnectionStatus;
  public delegate void OnConnectionStatusHandler(object sender, SSHClientConnectionStatusEventArgs e);
  [EditorBrowsable(EditorBrowsableState.Never)]
  public void FireConnectionStatus(string connectionEvent, int statusCode, string description) {
    if (OnConnectionStatus != null) {
      SSHClientConnectionStatusEventArgs e = new SSHClientConnectionStatusEventArgs();
      e.Charset = obj.GetCharset();
      e._ConnectionEvent = connectionEvent;
      e._StatusCode = statusCode;
      e._Description = description;

      try {
        if (invoker != null && invoker != SynchronizationContext.Current)
          InvokeEvent(OnConnectionStatus, e);
        else
          OnConnectionStatus(this, e);
      }
      catch (System.Exception _ex) {
        AeadCiphers.EngineException _ce = new AeadCiphers.EngineException(_ex, -1, "An unhandled error occurred in the ConnectionStatus event handler: " + _ex.Message);
        ReportEventError(_ce);
        obj.ReportError(_ce);
      }
    }
  }

  /// <summary>
  ///   Fired when a connection is closed.
  /// </summary>
  [Description("Fired when a connection is closed.")]
  public event OnDisconnectedHandler OnDisconnected;
  public delegate void OnDisconnectedHandler(object sender, SSHClientDisconnectedEventArgs e);
  [EditorBrowsable(EditorBrowsableState.Never)]
  public void FireDisconnected(int statusCode, string description) {
    if (OnDisconnected != null) {
      SSHClientDisconnectedEventArgs e = new SSHClientDisconnectedEventArgs();
      e.Charset = obj.GetCharset();
      e._StatusCode = statusCode;
      e._Description = description;

      try {
        if (invoker != null && invoker != SynchronizationContext.Current)
          InvokeEvent(OnDisconnected, e);
        else
          OnDisconnected(this, e);
      }
      catch (System.Exception _ex) {
        AeadCiphers.EngineException _ce = new AeadCiphers.EngineException(_ex, -1, "An unhandled error occurred in the Disconnected event handler: " + _ex.Message);
        ReportEventError(_ce);
        obj.ReportError(_ce);
      }
    }
  }

  /// <summary>
  ///   Fired when information is available about errors during data delivery.
  /// </summary>
  [Description("Fired when information is available about errors during data delivery.")]
  public event OnErrorHandler OnError;
  public delegate void OnErrorHandler(object sender, SSHClientErrorEventArgs e);
  [EditorBrowsable(EditorBrowsableState.Never)]
  public void FireError(int errorCode, string description) {
    // Unlike the other Fire methods, a failure here is not passed to ReportEventError, so an
    // OnError handler that throws is not invoked again for its own exception.
    if (OnError != null) {
      SSHClientErrorEventArgs e = new SSHClientErrorEventArgs();
      e.Charset = obj.GetCharset();
      e._ErrorCode = errorCode;
      e._Description = description;

      try {
        if (invoker != null && invoker != SynchronizationContext.Current)
          InvokeEvent(OnError, e);
        else
          OnError(this, e);
      }
      catch (System.Exception _ex) {
        AeadCiphers.EngineException _ce = new AeadCiphers.EngineException(_ex, -1, "An unhandled error occurred in the Error event handler: " + _ex.Message);
        obj.ReportError(_ce);
      }
    }
  }

  /// <summary>
  ///   Fired once for each log message.
  /// </summary>
  [Description("Fired once for each log message.")]
  public event OnLogHandler OnLog;
  public delegate void OnLogHandler(object sender, SSHClientLogEventArgs e);
  [EditorBrowsable(EditorBrowsableState.Never)]
  public void FireLog(int logLevel, string message, string logType) {
    if (OnLog != null) {
      SSHClientLogEventArgs e = new SSHClientLogEventArgs();
      e.Charset = obj.GetCharset();
      e._LogLevel = logLevel;
      e._Message = message;
      e._LogType = logType;

      try {
        if (invoker != null && invoker != SynchronizationContext.Current)
          InvokeEvent(OnLog, e);
        else
          OnLog(this, e);
      }
      catch (System.Exception _ex) {
        AeadCiphers.EngineException _ce = new AeadCiphers.EngineException(_ex, -1, "An unhandled error occurred in the Log event handler: " + _ex.Message);
        ReportEventError(_ce);
        obj.ReportError(_ce);
      }
    }
  }

  /// <summary>
  ///   Fired when a channel is closed.
  /// </summary>
  [Description("Fired when a channel is closed.")]
  public event OnSSHChannelClosedHandler OnSSHChannelClosed;
  public delegate void OnSSHChannelClosedHandler(object sender, SSHClientSSHChannelClosedEventArgs e);
  [EditorBrowsable(EditorBrowsableState.Never)]
  public void FireSSHChannelClosed(string channelId) {
    if (OnSSHChannelClosed != null) {
      SSHClientSSHChannelClosedEventArgs e = new SSHClientSSHChannelClosedEventArgs();
      e.Charset = obj.GetCharset();
      e._ChannelId = channelId;

      try {
        if (invoker != null && invoker != SynchronizationContext.Current)
          InvokeEvent(OnSSHChannelClosed, e);
        else
          OnSSHChannelClosed(this, e);
      }
      catch (System.Exception _ex) {
        AeadCiphers.EngineException _ce = new AeadCiphers.EngineException(_ex, -1, "An unhandled error occurred in the SSHChannelClosed event handler: " + _ex.Message);
        ReportEventError(_ce);
        obj.ReportError(_ce);
      }
    }
  }

  /// <summary>
  ///   Fired when the SSHHost sends channel data to the client.
  /// </summary>
  [Description("Fired when the SSHHost sends channel data to the client.")]
  public event OnSSHChannelDataHandler OnSSHChannelData;
  public delegate void OnSSHChannelDataHandler(object sender, SSHClientSSHChannelDataEventArgs e);
  [EditorBrowsable(EditorBrowsableState.Never)]
  public void FireSSHChannelData(string channelId, byte[] channelData, bool channelDataEOLFound) {
    if (OnSSHChannelData != null) {
      SSHClientSSHChannelDataEventArgs e = new SSHClientSSHChannelDataEventArgs();
      e.Charset = obj.GetCharset();
      e._ChannelId = channelId;
      e._ChannelDataB = channelData;
      e._ChannelDataEOLFound = channelDataEOLFound;

      try {
        if (invoker != null && invoker != SynchronizationContext.Current)
          InvokeEvent(OnSSHChannelData, e);
        else
          OnSSHChannelData(this, e);
      }
      catch (System.Exception _ex) {
        AeadCiphers.EngineException _ce = new AeadCiphers.EngineException(_ex, -1, "An unhandled error occurred in the SSHChannelData event handler: " + _ex.Message);
        ReportEventError(_ce);
        obj.ReportError(_ce);
      }
    }
  }

  /// <summary>
  ///   Fired when the remote peer signals the end of the data stream for the channel.
  /// </summary>
  [Description("Fired when the remote peer signals the end of the data stream for the channel.")]
  public event OnSSHChannelEOFHandler OnSSHChannelEOF;
  public delegate void OnSSHChannelEOFHandler(object sender, SSHClientSSHChannelEOFEventArgs e);
  [EditorBrowsable(EditorBrowsableState.Never)]
  public void FireSSHChannelEOF(string channelId) {
    if (OnSSHChannelEOF != null) {
      SSHClientSSHChannelEOFEventArgs e = new SSHClientSSHChannelEOFEventArgs();
      e.Charset = obj.GetCharset();
      e._ChannelId = channelId;

      try {
        if (invoker != null && invoker != SynchronizationContext.Current)
          InvokeEvent(OnSSHChannelEOF, e);
        else
          OnSSHChannelEOF(this, e);
      }
      catch (System.Exception _ex) {
        AeadCiphers.EngineException _ce = new AeadCiphers.EngineException(_ex, -1, "An unhandled error occurred in the SSHChannelEOF event handler: " + _ex.Message);
        ReportEventError(_ce);
        obj.ReportError(_ce);
      }
    }
  }

  /// <summary>
  ///   Fired when a channel is successfully opened.
  /// </summary>
  [Description("Fired when a channel is successfully opened.")]
  public event OnSSHChannelOpenedHandler OnSSHChannelOpened;
  public delegate void OnSSHChannelOpenedHandler(object sender, SSHClientSSHChannelOpenedEventArgs e);
  [EditorBrowsable(EditorBrowsableState.Never)]
  public void FireSSHChannelOpened(string channelId) {
    if (OnSSHChannelOpened != null) {
      SSHClientSSHChannelOpenedEventArgs e = new SSHClientSSHChannelOpenedEventArgs();
      e.Charset = obj.GetCharset();
      e._ChannelId = channelId;

      try {
        if (invoker != null && invoker != SynchronizationContext.Current)
          InvokeEvent(OnSSHChannelOpened, e);
        else
          OnSSHChannelOpened(this, e);
      }
      catch (System.Exception _ex) {
        AeadCiphers.EngineException _ce = new AeadCiphers.EngineException(_ex, -1, "An unhandled error occurred in the SSHChannelOpened event handler: " + _ex.Message);
        ReportEventError(_ce);
        obj.ReportError(_ce);
      }
    }
  }

  /// <summary>
  ///   Fired when a host attempts to open a new channel.
  /// </summary>
  [Description("Fired when a host attempts to open a new channel.")]
  public event OnSSHChannelOpenRequestHandler OnSSHChannelOpenRequest;
  public delegate void OnSSHChannelOpenRequestHandler(object sender, SSHClientSSHChannelOpenRequestEventArgs e);
  [EditorBrowsable(EditorBrowsableState.Never)]
  public void FireSSHChannelOpenRequest(string channelId, string service, byte[] parameters, bool[] accept) {
    if (OnSSHChannelOpenRequest != null) {
      SSHClientSSHChannelOpenRequestEventArgs e = new SSHClientSSHChannelOpenRequestEventArgs();
      e.Charset = obj.GetCharset();
      e._ChannelId = channelId;
      e._Service = service;
      e._ParametersB = parameters;
      e._Accept = accept[0];

      try {
        if (invoker != null && invoker != SynchronizationContext.Current)
          InvokeEvent(OnSSHChannelOpenRequest, e);
        else
          OnSSHChannelOpenRequest(this, e);
      }
      catch (System.Exception _ex) {
        AeadCiphers.EngineException _ce = new AeadCiphers.EngineException(_ex, -1, "An unhandled error occurred in the SSHChannelOpenRequest event handler: " + _ex.Message);
        ReportEventError(_ce);
        obj.ReportError(_ce);
      }
      // This copy runs even when the handler threw, so any value the handler set on Accept before
      // failing is still returned.
      accept[0] = e._Accept;
    }
  }

  /// <summary>
  ///   Fired when the component is ready to send data.
  /// </summary>
  [Description("Fired when the component is ready to send data.")]
  public event OnSSHChannelReadyToSendHandler OnSSHChannelReadyToSend;
  public delegate void OnSSHChannelReadyToSendHandler(object sender, SSHClientSSHChannelReadyToSendEventArgs e);
  [EditorBrowsable(EditorBrowsableState.Never)]
  public void FireSSHChannelReadyToSend(string channelId) {
    if (OnSSHChannelReadyToSend != null) {
      SSHClientSSHChannelReadyToSendEventArgs e = new SSHClientSSHChannelReadyToSendEventArgs();
      e.Charset = obj.GetCharset();
      e._ChannelId = channelId;

      try {
        if (invoker != null && invoker != SynchronizationContext.Current)
          InvokeEvent(OnSSHChannelReadyToSend, e);
        else
          OnSSHChannelReadyToSend(this, e);
      }
      catch (System.Exception _ex) {
        AeadCiphers.EngineException _ce = new AeadCiphers.EngineException(_ex, -1, "An unhandled error occurred in the SSHChannelReadyToSend event handler: " + _ex.Message);
        ReportEventError(_ce);
        obj.ReportError(_ce);
      }
    }
  }

  /// <summary>
  ///   Fired when the SSHHost sends a channel request to the client.
  /// </summary>
  [Description("Fired when the SSHHost sends a channel request to the client.")]
  public event OnSSHChannelRequestHandler OnSSHChannelRequest;
  public delegate void OnSSHChannelRequestHandler(object sender, SSHClientSSHChannelRequestEventArgs e);
  [EditorBrowsable(EditorBrowsableState.Never)]
  public void FireSSHChannelRequest(string channelId, string requestType, byte[] packet, bool[] success) {
    if (OnSSHChannelRequest != null) {
      SSHClientSSHChannelRequestEventArgs e = new SSHClientSSHChannelRequestEventArgs();
      e.Charset = obj.GetCharset();
      e._ChannelId = channelId;
      e._RequestType = requestType;
      e._PacketB = packet;
      e._Success = success[0];

      try {
        if (invoker != null && invoker != SynchronizationContext.Current)
          InvokeEvent(OnSSHChannelRequest, e);
        else
          OnSSHChannelRequest(this, e);
      }
      catch (System.Exception _ex) {
        AeadCiphers.EngineException _ce = new AeadCiphers.EngineException(_ex, -1, "An unhandled error occurred in the SSHChannelRequest event handler: " + _ex.Message);
        ReportEventError(_ce);
        obj.ReportError(_ce);
      }
      success[0] = e._Success;
    }
  }

  /// <summary>
  ///   Fired if the SSHChannelRequest was successful; any further processing for the channel request should be done here.
  /// </summary>
  [Description("Fired if the SSHChannelRequest was successful; any further processing for the channel request should be done here.")]
  public event OnSSHChannelRequestedHandler OnSSHChannelRequested;
  public delegate void OnSSHChannelRequestedHandler(object sender, SSHClientSSHChannelRequestedEventArgs e);
  [EditorBrowsable(EditorBrowsableState.Never)]
  public void FireSSHChannelRequested(string channelId, string requestType, byte[] packet) {
    if (OnSSHChannelRequested != null) {
      SSHClientSSHChannelRequestedEventArgs e = new SSHClientSSHChannelRequestedEventArgs();
      e.Charset = obj.GetCharset();
      e._ChannelId = channelId;
      e._RequestType = requestType;
      e._PacketB = packet;

      try {
        if (invoker != null && invoker != SynchronizationContext.Current)
          InvokeEvent(OnSSHChannelRequested, e);
        else
          OnSSHChannelRequested(this, e);
      }
      catch (System.Exception _ex) {
        AeadCiphers.EngineException _ce = new AeadCiphers.EngineException(_ex, -1, "An unhandled error occurred in the SSHChannelRequested event handler: " + _ex.Message);
        ReportEventError(_ce);
        obj.ReportError(_ce);
      }
    }
  }

  /// <summary>
  ///   Fired when the component is doing a custom authentication.
  /// </summary>
  [Description("Fired when the component is doing a custom authentication.")]
  public event OnSSHCustomAuthHandler OnSSHCustomAuth;
  public delegate void OnSSHCustomAuthHandler(object sender, SSHClientSSHCustomAuthEventArgs e);
  [EditorBrowsable(EditorBrowsableState.Never)]
  public void FireSSHCustomAuth(string[] packet) {
    if (OnSSHCustomAuth != null) {
      SSHClientSSHCustomAuthEventArgs e = new SSHClientSSHCustomAuthEventArgs();
      e.Charset = obj.GetCharset();
      e._Packet = packet[0];

      try {
        if (invoker != null && invoker != SynchronizationContext.Current)
          InvokeEvent(OnSSHCustomAuth, e);
        else
          OnSSHCustomAuth(this, e);
      }
      catch (System.Exception _ex) {
        AeadCiphers.EngineException _ce = new AeadCiphers.EngineException(_ex, -1, "An unhandled error occurred in the SSHCustomAuth event handler: " + _ex.Message);
        ReportEventError(_ce);
        obj.ReportError(_ce);
      }
      packet[0] = e._Packet;
    }
  }

  /// <summary>
  ///   Fired when the component receives a request for user input from the server.
  /// </summary>
  [Description("Fired when the component receives a request for user input from the server.")]
  public event OnSSHKeyboardInteractiveHandler OnSSHKeyboardInteractive;
  public delegate void OnSSHKeyboardInteractiveHandler(object sender, SSHClientSSHKeyboardInteractiveEventArgs e);
  [EditorBrowsable(EditorBrowsableState.Never)]
  public void FireSSHKeyboardInteractive(string name, string instructions, string prompt, string[] response, bool echoResponse) {
    if (OnSSHKeyboardInteractive != null) {
      SSHClientSSHKeyboardInteractiveEventArgs e = new SSHClientSSHKeyboardInteractiveEventArgs();
      e.Charset = obj.GetCharset();
      e._Name = name;
      e._Instructions = instructions;
      e._Prompt = prompt;
      e._Response = response[0];
      e._EchoResponse = echoResponse;

      try {
        if (invoker != null && invoker != SynchronizationContext.Current)
          InvokeEvent(OnSSHKeyboardInteractive, e);
        else
          OnSSHKeyboardInteractive(this, e);
      }
      catch (System.Exception _ex) {
        AeadCiphers.EngineException _ce = new AeadCiphers.EngineException(_ex, -1, "An unhandled error occurred in the SSHKeyboardInteractive event handler: " + _ex.Message);
        ReportEventError(_ce);
        obj.ReportError(_ce);
      }
      response[0] = e._Response;
    }
  }

  /// <summary>
  ///   Fired after the server presents its public key to the client.
  /// </summary>
  [Description("Fired after the server presents its public key to the client.")]
  public event OnSSHServerAuthenticationHandler OnSSHServerAuthentication;
  public delegate void OnSSHServerAuthenticationHandler(object sender, SSHClientSSHServerAuthenticationEventArgs e);
  [EditorBrowsable(EditorBrowsableState.Never)]
  public void FireSSHServerAuthentication(byte[] hostKey, string fingerprint, string keyAlgorithm, string certSubject, string certIssuer, string status, bool[] accept) {
    if (OnSSHServerAuthentication != null) {
      SSHClientSSHServerAuthenticationEventArgs e = new SSHClientSSHServerAuthenticationEventArgs();
      e.Charset = obj.GetCharset();
      e._HostKeyB = hostKey;
      e._Fingerprint = fingerprint;
      e._KeyAlgorithm = keyAlgorithm;
      e._CertSubject = certSubject;
      e._CertIssuer = certIssuer;
      e._Status = status;
      e._Accept = accept[0];

      try {
        if (invoker != null && invoker != SynchronizationContext.Current)
          InvokeEvent(OnSSHServerAuthentication, e);
        else
          OnSSHServerAuthentication(this, e);
      }
      catch (System.Exception _ex) {
        AeadCiphers.EngineException _ce = new AeadCiphers.EngineException(_ex, -1, "An unhandled error occurred in the SSHServerAuthentication event handler: " + _ex.Message);
        ReportEventError(_ce);
        obj.ReportError(_ce);
      }
      accept[0] = e._Accept;
    }
  }

  /// <summary>
  ///   Fired to track the progress of the secure connection.
  /// </summary>
  [Description("Fired to track the progress of the secure connection.")]
  public event OnSSHStatusHandler OnSSHStatus;
  public delegate void OnSSHStatusHandler(object sender, SSHClientSSHStatusEventArgs e);
  [EditorBrowsable(EditorBrowsableState.Never)]
  public void FireSSHStatus(string message) {
    if (OnSSHStatus != null) {
      SSHClientSSHStatusEventArgs e = new SSHClientSSHStatusEventArgs();
      e.Charset = obj.GetCharset();
      e._Message = message;

      try {
        if (invoker != null && invoker != SynchronizationContext.Current)
          InvokeEvent(OnSSHStatus, e);
        else
          OnSSHStatus(this, e);
      }
      catch (System.Exception _ex) {
        AeadCiphers.EngineException _ce = new AeadCiphers.EngineException(_ex, -1, "An unhandled error occurred in the SSHStatus event handler: " + _ex.Message);
        ReportEventError(_ce);
        obj.ReportError(_ce);
      }
    }
  }

        /// <summary>
        /// This calls OnError directly on the current thread, without InvokeEvent. Charset is not
        /// set, so the arguments keep their UTF-8 default.
        /// </summary>
        private void ReportEventError(AeadCiphers.EngineException ce) {
            if(OnError != null) {
              SSHClientErrorEventArgs e = new SSHClientErrorEventArgs();

              e._ErrorCode = ce.GetErrorCode();
              e._Description = ce.GetErrorMessage();
              OnError(this, e);
            }
        }


  /// <summary>
  ///   If set to a valid Control, all event calls are synchronized through it.
  /// </summary>
  [DefaultValue((String)null)]
  [Description("If set to a valid Control, all event calls are synchronized through it.")]
  [Browsable(true)]
  public SynchronizationContext InvokeThrough {
    // Both accessors always throw on this target, and nothing shown here assigns invoker.
    get {
        throw new RaldaRixException("InvokeThrough is not supported in net6.0", null, "SSHClient");
    }
    set {
        throw new RaldaRixException("InvokeThrough is not supported in net6.0", null, "SSHClient");
    }
  }

  SynchronizationContext invoker;

  private object syncObj;

  /// <summary>
  /// The post and the wait happen under syncObj, so event deliveries from different engine threads
  /// are serialized. The caller blocks until the posted handler has finished.
  /// </summary>
  private void InvokeEvent(Delegate onEventDelegate, object onEventArgs) {
      lock(syncObj) {
        bool finished = false;
        // The lambda parameter shadows the field obj and is not used. The delegate runs on
        // whatever thread the context chooses.
        invoker.Post((obj) => {
          try {
            onEventDelegate.DynamicInvoke(this, onEventArgs);
          }
          finally {
            // finished is set in finally, so an exception in the handler still ends the wait loop
            // below.
            finished = true;
          }
        },
        null);
        // The wait polls in 10 ms slices instead of waiting for a signal. If the context never
        // runs the posted callback, this loop does not end.
        while(!finished)
          AeadCiphers.ThreadWaiter.Wait(syncObj, 10);
      }
  }

  /// <summary>
  ///   Gets or sets an object that can be used to synchronize access to this component.
  /// </summary>
  [Description("Gets or sets an object that can be used to synchronize access to this component.")]
  [Browsable(false)]
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
  public object SyncRoot {
    get { return obj.GetSyncRoot(); }
    set { obj.SetSyncRoot(value); }
  }
  #endregion

  #region Methods

  /// <summary>
  ///   The collection of currently open channels.
  /// </summary>
  [Category("SSHClient")]
  [Description("The collection of currently open channels.")]
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
  [Browsable(true)]
  public SSHChannelMap Channels
  {
    get{
      try {
        // Each read returns a new wrapper around the engine's current channel collection.
        return new SSHChannelMap(obj.GetChannels());
      }
      catch (AeadCiphers.EngineException e) { throw new RaldaRixException(e, "SSHClient"); }
    }
  }

  /// <summary>
  ///   Whether the component is connected.
  /// </summary>
  [Category("SSHClient")]
  [Description("Whether the component is connected.")]
  [DefaultValue(false)]
  [ReadOnly(true)]
  [Browsable(false)]
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
  public bool Connected
  {
    get{
      try {
        return obj.IsConnected();
      }
      catch (AeadCiphers.EngineException e) { throw new RaldaRixException(e, "SSHClient"); }
    }
  }

  /// <summary>
  ///   A set of properties related to firewall access.
  /// </summary>
  [Category("SSHClient")]
  [Description("A set of properties related to firewall access.")]
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
  [Browsable(true)]
  public Firewall Firewall
  {
    get{
      try {
        AeadCiphers.NativeFirewall val = obj.GetFirewall();
        // A null engine value is returned as null instead of as an empty wrapper.
        return (val != null) ? new Firewall(val) : null;
      }
      catch (AeadCiphers.EngineException e) { throw new RaldaRixException(e, "SSHClient"); }
    }
    set{
      try {
        // Null is passed to the engine unchanged, and any other value is unwrapped to its native
        // form.
        obj.SetFirewall((value == null) ? null : value.Unwrap());
      }
      catch (AeadCiphers.EngineException e) { throw new RaldaRixException(e, "SSHClient"); }
    }
  }

  /// <summary>
  /// Found by name through reflection by the designer serializer. The firewall is written only when
  /// one is set.
  /// </summary>
  [EditorBrowsable(EditorBrowsableState.Never)]
  private bool ShouldSerializeFirewall() { return this.Firewall != null; }

  /// <summary>
  ///   The name of the local host or user-assigned IP interface through which connections are initiated or accepted.
  /// </summary>
  [Category("SSHClient")]
  [Description("The name of the local host or user-assigned IP interface through which connections are initiated or accepted.")]
  [DefaultValue("")]
  [Browsable(true)]
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
  public string LocalHost
  {
    get{
      try {
        return obj.GetLocalHost();
      }
      catch (AeadCiphers.EngineException e) { throw new RaldaRixException(e, "SSHClient"); }
    }
    set{
      try {
        obj.SetLocalHost(value);
      }
      catch (AeadCiphers.EngineException e) { throw new RaldaRixException(e, "SSHClient"); }
    }
  }

  /// <summary>
  ///   The TCP port in the local host where the component binds.
  /// </summary>
  [Category("SSHClient")]
  [Description("The TCP port in the local host where the component binds.")]
  [DefaultValue(0)]
  [Browsable(true)]
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
  public int LocalPort
  {
    get{
      try {
        return obj.GetLocalPort();
      }
      catch (AeadCiphers.EngineException e) { throw new RaldaRixException(e, "SSHClient"); }
    }
    set{
      try {
        obj.SetLocalPort(value);
      }
      catch (AeadCiphers.EngineException e) { throw new RaldaRixException(e, "SSHClient"); }
    }
  }

  /// <summary>
  ///   Instructs the component to accept the server host key that matches the supplied key.
  /// </summary>
  [Category("SSHClient")]
  [Description("Instructs the component to accept the server host key that matches the supplied key.")]
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
  [Browsable(true)]
  [Editor("nsoftware.RaldaRix.CertificateUITypeEditor, nsoftware.RaldaRix.Design, Version=26.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
  public Certificate SSHAcceptServerHostKey
  {
    get{
      try {
        AeadCiphers.NativeCertificate val = obj.GetHostKey2();
        return (val != null) ? new Certificate(val) : null;
      }
      catch (AeadCiphers.EngineException e) { throw new RaldaRixException(e, "SSHClient"); }
    }
    set{
      try {
        obj.SetHostKey2((value == null) ? null : value.Unwrap());
      }
      catch (AeadCiphers.EngineException e) { throw new RaldaRixException(e, "SSHClient"); }
    }
  }

  [EditorBrowsable(EditorBrowsableState.Never)]
  private bool ShouldSerializeSSHAcceptServerHostKey() { return this.SSHAcceptServerHostKey != null; }

  /// <summary>
  ///   The authentication method to be used with the component when calling SSHLogon .
  /// </summary>
  [Category("SSHClient")]
  [Description("The authentication method to be used with the component when calling SSHLogon .")]
  [DefaultValue(SSHClientSSHAuthModes.amPassword)]
  [Browsable(true)]
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
  public SSHClientSSHAuthModes SSHAuthMode
  {
    get{
      try {
        // The engine's integer is cast to the enum without any range check. Values outside the
        // enum's defined members pass through as they are.
        return (SSHClientSSHAuthModes)obj.GetAuthMode();
      }
      catch (AeadCiphers.EngineException e) { throw new RaldaRixException(e, "SSHClient"); }
    }
    set{
      try {
        obj.SetAuthMode((int)value);
      }
      catch (AeadCiphers.EngineException e) { throw new RaldaRixException(e, "SSHClient"); }
    }
  }

  /// <summary>
  ///   A certificate to be used for authenticating the SSHUser .
  /// </summary>
  [Category("SSHClient")]
  [Description("A certificate to be used for authenticating the SSHUser .")]
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
  [Browsable(true)]
  [Editor("nsoftware.RaldaRix.CertificateUITypeEditor, nsoftware.RaldaRix.Design, Version=26.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
  public Certificate SSHCert
  {
    get{
      try {
        AeadCiphers.NativeCertificate val = obj.GetHostKey();
        return (val != null) ? new Certificate(val) : null;
      }
      catch (AeadCiphers.EngineException e) { throw new RaldaRixException(e, "SSHClient"); }
    }
    set{
      try {
        obj.SetHostKey((value == null) ? null : value.Unwrap());
      }
      catch (AeadCiphers.EngineException e) { throw new RaldaRixException(e, "SSHClient"); }
    }
  }

  [EditorBrowsable(EditorBrowsableState.Never)]
  private bool ShouldSerializeSSHCert() { return this.SSHCert != null; }

  /// <summary>
  ///   The comma-separated list containing all allowable compression algorithms.
  /// </summary>
  [Category("SSHClient")]
  [Description("The comma-separated list containing all allowable compression algorithms.")]
  [DefaultValue("none,zlib")]
  [Browsable(true)]
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
  public string SSHCompressionAlgorithms
  {
    get{
      try {
        return obj.GetCompressionAlgorithms();
      }
      catch (AeadCiphers.EngineException e) { throw new RaldaRixException(e, "SSHClient"); }
    }
    set{
      try {
        obj.SetCompressionAlgorithms(value);
      }
      catch (AeadCiphers.EngineException e) { throw new RaldaRixException(e, "SSHClient"); }
    }
  }

  /// <summary>
  ///   The comma-separated list containing all allowable encryption algorithms.
  /// </summary>
  [Category("SSHClient")]
  [Description("The comma-separated list containing all allowable encryption algorithms.")]
  [DefaultValue("aes256-ctr,aes192-ctr,aes128-ctr,3des-ctr,aes256-gcm@openssh.com,aes128-gcm@openssh.com,chacha20-poly1305@openssh.com")]
  [Browsable(true)]
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
  public string SSHEncryptionAlgorithms
  {
    get{
      try {
        return obj.GetCipherAlgorithms();
      }
      catch (AeadCiphers.EngineException e) { throw new RaldaRixException(e, "SSHClient"); }
    }
    set{
      try {
        obj.SetCipherAlgorithms(value);
      }
      catch (AeadCiphers.EngineException e) { throw new RaldaRixException(e, "SSHClient"); }
    }
  }

  /// <summary>
  ///   The address of the Secure Shell (SSH) host.
  /// </summary>
  [Category("SSHClient")]
  [Description("The address of the Secure Shell (SSH) host.")]
  [DefaultValue("")]
  [Browsable(true)]
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
  public string SSHHost
  {
    get{
      try {
        return obj.GetLocalHostName();
      }
      catch (AeadCiphers.EngineException e) { throw new RaldaRixException(e, "SSHClient"); }
    }
    set{
      try {
        obj.SetRemoteVersion2(value);
      }
      catch (AeadCiphers.EngineException e) { throw new RaldaRixException(e, "SSHClient"); }
    }
  }

  /// <summary>
  ///   The comma-separated list containing all allowable key exchange algorithms.
  /// </summary>
  [Category("SSHClient")]
  [Description("The comma-separated list containing all allowable key exchange algorithms.")]
  [DefaultValue("curve25519-sha256,curve25519-sha256@libssh.org,diffie-hellman-group-exchange-sha256,diffie-hellman-group14-sha256,diffie-hellman-group16-sha512,diffie-hellman-group18-sha512,ecdh-sha2-nistp256,ecdh-sha2-nistp384,ecdh-sha2-nistp521,mlkem768x25519-sha256,diffie-hellman-group-exchange-sha1,diffie-hellman-group14-sha1,diffie-hellman-group1-sha1,gss-group14-sha256,gss-group16-sha512,gss-nistp256-sha256,gss-curve25519-sha256,gss-group14-sha1,gss-gex-sha1")]
  [Browsable(true)]
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
  public string SSHKeyExchangeAlgorithms
  {
    get{
      try {
        return obj.GetKexAlgorithms();
      }
      catch (AeadCiphers.EngineException e) { throw new RaldaRixException(e, "SSHClient"); }
    }
    set{
      try {
        obj.SetKexAlgorithms(value);
      }
      catch (AeadCiphers.EngineException e) { throw new RaldaRixException(e, "SSHClient"); }
    }
  }

  /// <summary>
  ///   The comma-separated list containing all allowable message authentication algorithms.
  /// </summary>
  [Category("SSHClient")]
  [Description("The comma-separated list containing all allowable message authentication algorithms.")]
  [DefaultValue("hmac-sha2-256,hmac-sha2-512,hmac-sha1,hmac-md5,hmac-ripemd160,hmac-sha1-96,hmac-md5-96,hmac-sha2-256-96,hmac-sha2-512-96,hmac-ripemd160-96,hmac-sha2-256-etm@openssh.com,hmac-sha2-512-etm@openssh.com,hmac-sha2-256-96-etm@openssh.com,hmac-sha2-512-96-etm@openssh.com,umac-64@openssh.com,umac-64-etm@openssh.com,umac-128@openssh.com,umac-128-etm@openssh.com")]
  [Browsable(true)]
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
  public string SSHMacAlgorithms
  {
    get{
      try {
        return obj.GetMacAlgorithms();
      }
      catch (AeadCiphers.EngineException e) { throw new RaldaRixException(e, "SSHClient"); }
    }
    set{
      try {
        obj.SetMacAlgorithms(value);
      }
      catch (AeadCiphers.EngineException e) { throw new RaldaRixException(e, "SSHClient"); }
    }
  }

  /// <summary>
  ///   The password for Secure Shell (SSH) password-based authentication.
  /// </summary>
  [Category("SSHClient")]
  [Description("The password for Secure Shell (SSH) password-based authentication.")]
  [DefaultValue("")]
  [Browsable(true)]
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
  public string SSHPassword
  {
    get{
      try {
        return obj.GetPassword();
      }
      catch (AeadCiphers.EngineException e) { throw new RaldaRixException(e, "SSHClient"); }
    }
    set{
      try {
        obj.SetPassword(value);
      }
      catch (AeadCiphers.EngineException e) { throw new RaldaRixException(e, "SSHClient"); }
    }
  }

  /// <summary>
  ///   The port on the Secure Shell (SSH) server where the SSH service is running; by default, 22.
  /// </summary>
  [Category("SSHClient")]
  [Description("The port on the Secure Shell (SSH) server where the SSH service is running; by default, 22.")]
  [DefaultValue(22)]
  [Browsable(true)]
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
  public int SSHPort
  {
    get{
      try {
        return obj.GetChannelWindowDefault();
      }
      catch (AeadCiphers.EngineException e) { throw new RaldaRixException(e, "SSHClient"); }
    }
    set{
      try {
        obj.SetMaxChannelCountInternal(value);
      }
      catch (AeadCiphers.EngineException e) { throw new RaldaRixException(e, "SSHClient"); }
    }
  }

  /// <summary>
  ///   The comma-separated list containing all allowable public key algorithms for the Secure Shell (SSH) server's public key.
  /// </summary>
  [Category("SSHClient")]
  [Description("The comma-separated list containing all allowable public key algorithms for the Secure Shell (SSH) server's public key.")]
  [DefaultValue("ssh-ed25519,ecdsa-sha2-nistp256,ecdsa-sha2-nistp384,ecdsa-sha2-nistp521,rsa-sha2-256,rsa-sha2-512,ssh-rsa,ssh-ed448,ssh-dss,x509v3-sign-rsa,x509v3-sign-dss")]
  [Browsable(true)]
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
  public string SSHPublicKeyAlgorithms
  {
    get{
      try {
        return obj.GetPublicKeyAlgorithms();
      }
      catch (AeadCiphers.EngineException e) { throw new RaldaRixException(e, "SSHClient"); }
    }
    set{
      try {
        obj.SetPublicKeyAlgorithms(value);
      }
      catch (AeadCiphers.EngineException e) { throw new RaldaRixException(e, "SSHClient"); }
    }
  }

  /// <summary>
  ///   The username for Secure Shell (SSH) authentication.
  /// </summary>
  [Category("SSHClient")]
  [Description("The username for Secure Shell (SSH) authentication.")]
  [DefaultValue("")]
  [Browsable(true)]
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
  public string SSHUser
  {
    get{
      try {
        return obj.GetUsername();
      }
      catch (AeadCiphers.EngineException e) { throw new RaldaRixException(e, "SSHClient"); }
    }
    set{
      try {
        obj.SetUsername(value);
      }
      catch (AeadCiphers.EngineException e) { throw new RaldaRixException(e, "SSHClient"); }
    }
  }

  /// <summary>
  ///   This property includes the timeout for the component.
  /// </summary>
  [Category("SSHClient")]
  [Description("This property includes the timeout for the component.")]
  [DefaultValue(60)]
  [Browsable(true)]
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
  public int Timeout
  {
    get{
      try {
        return obj.GetTimeout();
      }
      catch (AeadCiphers.EngineException e) { throw new RaldaRixException(e, "SSHClient"); }
    }
    set{
      try {
        obj.SetTimeout(value);
      }
      catch (AeadCiphers.EngineException e) { throw new RaldaRixException(e, "SSHClient"); }
    }
  }

  /// <summary>
  /// Like every method below, this runs RTKCheck first and then turns engine errors into
  /// RaldaRixException tagged "SSHClient".
  /// </summary>
  public void ChangeRecordLength(string channelId, int recordLength) {
    RTKCheck();
    try {
      obj.SetChannelRemoteId(channelId, recordLength);
    }
    catch (AeadCiphers.EngineException e) { throw new RaldaRixException(e, "SSHClient"); }
  }

  public void CloseChannel(string channelId) {
    RTKCheck();
    try {
      obj.CloseChannel(channelId);
    }
    catch (AeadCiphers.EngineException e) { throw new RaldaRixException(e, "SSHClient"); }
  }

  /// <summary>
  /// Informational and licensing keys are answered before RTKCheck, so they work even when no
  /// runtime key has passed. The FIPS key is matched after trimming and without regard to case,
  /// needs an '=' after its first character, and is still passed on to the engine.
  /// </summary>
  public string Config(string configurationString) {    if (configurationString == "NodeID") return AeadCiphers.MachineIdentity.GetNodeId();     if (configurationString == "BuildInfo") return "26.0.9786";     if (configurationString == "MajorVersion") return "26";     if (configurationString == "LicenseInfo") return AeadCiphers.RuntimeLicenseHelper.GetLicenseInfo(92, typeof(SSHClient), rtk, "");                if (configurationString.StartsWith("SetEditionAndPlat=", StringComparison.Ordinal)) { AeadCiphers.RuntimeLicenseHelper.SetEditionAndPlatform(configurationString.Substring("SetEditionAndPlat=".Length));      return ""; }                if (configurationString != null && (configurationString.Trim()).StartsWith("UseFIPSCompliantAPI", StringComparison.OrdinalIgnoreCase) && configurationString.IndexOf('=') > 0) { AeadCiphers.RuntimeLicenseHelper.EnableFipsMode(rtk);}    RTKCheck();    try {      return obj.Config(configurationString);    }    catch (AeadCiphers.EngineException e) { throw new RaldaRixException(e, "SSHClient"); }  }

  /// <summary>
  ///   Initiates a Secure Shell (SSH) connection to the specified SSH host and port.
  /// </summary>
  public void Connect() {
    RTKCheck();
    try {
      obj.StartSession();
    }
    catch (AeadCiphers.EngineException e) { throw new RaldaRixException(e, "SSHClient"); }
  }

  /// <summary>
  ///   Deserializes a string into an SSH2 packet.
  /// </summary>
  /// <remarks>
  ///   This method takes in an encoded SSH2 packet and deserializes it into a byte array representing the original packet.
  /// </remarks>
  public byte[] DecodePacket(string encodedPacket) {
    RTKCheck();
    try {
      return obj.FromHexString(encodedPacket);
    }
    catch (AeadCiphers.EngineException e) { throw new RaldaRixException(e, "SSHClient"); }
  }

  /// <summary>
  ///   Disconnects from the SSH host.
  /// </summary>
  /// <remarks>
  ///   Calling this method will attempt to cleanly terminate a connection already established via a call to SSHLogon .
  /// </remarks>
  public void Disconnect() {
    RTKCheck();
    try {
      obj.Disconnect();
    }
    catch (AeadCiphers.EngineException e) { throw new RaldaRixException(e, "SSHClient"); }
  }

  /// <summary>
  ///   Processes events from the internal message queue.
  /// </summary>
  /// <remarks>
  ///   This method processes events in the queue by firing the appropriate events.
  /// </remarks>
  public void DoEvents() {
    RTKCheck();
    try {
      obj.DoEvents();
    }
    catch (AeadCiphers.EngineException e) { throw new RaldaRixException(e, "SSHClient"); }
  }

  /// <summary>
  ///   Serializes a byte array (that represents an SSH2 packet) into a string containing Base64 data.
  /// </summary>
  /// <remarks>
  ///   This method takes a byte array representing an SSH2 packet and serializes it into a string containing Base64 data. This may be useful for serializing packets via SSH2 channels.
  /// </remarks>
  public string EncodePacket(byte[] packet) {
    RTKCheck();
    try {
      return obj.ToHexString(packet);
    }
    catch (AeadCiphers.EngineException e) { throw new RaldaRixException(e, "SSHClient"); }
  }

  /// <summary>
  ///   Sends the key exchange initialization packet to the host.
  /// </summary>
  public void ExchangeKeys() {
    RTKCheck();
    try {
      obj.SendHeartbeat();
    }
    catch (AeadCiphers.EngineException e) { throw new RaldaRixException(e, "SSHClient"); }
  }

  /// <summary>
  ///   Gets a string parameter from an SSH packet.
  /// </summary>
  /// <remarks>
  ///   This method returns a string for a specified field from a given SSH packet in the form of the payload byte array.
  /// </remarks>
  public string GetSSHParam(byte[] payload, string field) {
    RTKCheck();
    try {
      return obj.DecryptToString(payload, field);
    }
    catch (AeadCiphers.EngineException e) { throw new RaldaRixException(e, "SSHClient"); }
  }

  /// <summary>
  ///   Gets a byte parameter from an SSH packet.
  /// </summary>
  /// <remarks>
  ///   This method returns a byte array for a specified field from a given SSH packet in the form of the payload byte array.
  /// </remarks>
  public byte[] GetSSHParamBytes(byte[] payload, string field) {
    RTKCheck();
    try {
      return obj.EncryptBytes(payload, field);
    }
    catch (AeadCiphers.EngineException e) { throw new RaldaRixException(e, "SSHClient"); }
  }

  /// <summary>
  ///   Interrupt any current operations.
  /// </summary>
  /// <remarks>
  ///   This method interrupts any operation in progress.
  /// </remarks>
  public void Interrupt() {
    RTKCheck();
    try {
      obj.Interrupt();
    }
    catch (AeadCiphers.EngineException e) { throw new RaldaRixException(e, "SSHClient"); }
  }

  /// <summary>
  ///   Initiate a channel request.
  /// </summary>
  public string OpenChannel(string channelType) {
    RTKCheck();
    try {
      return obj.GetSettingValue(channelType);
    }
    catch (AeadCiphers.EngineException e) { throw new RaldaRixException(e, "SSHClient"); }
  }

  /// <summary>
  ///   Open a new channel to forward a TCP/IP connection over.
  /// </summary>
  public string OpenTcpIpChannel(string destHost, int destPort, string srcHost, int srcPort) {
    RTKCheck();
    try {
      return obj.GetSettingValueAt(destHost, destPort, srcHost, srcPort);
    }
    catch (AeadCiphers.EngineException e) { throw new RaldaRixException(e, "SSHClient"); }
  }

  /// <summary>
  ///   Open a terminal local to the SSH host.
  /// </summary>
  /// <remarks>
  ///   This method connects to a terminal local to the SSH host. This is only applicable if an existing channel has been established.
  /// </remarks>
  public void OpenTerminal(string channelId, string terminalType, int width, int height, bool usePixels, string modes) {
    RTKCheck();
    try {
      obj.OpenTerminal(channelId, terminalType, width, height, usePixels, modes);
    }
    catch (AeadCiphers.EngineException e) { throw new RaldaRixException(e, "SSHClient"); }
  }

  /// <summary>
  ///   Resets the component to its initial state.
  /// </summary>
  /// <remarks>
  ///   This method resets the component to a mostly uninitialized state. Any user settings are reset and cached information such as open sockets and security credentials are freed.
  /// </remarks>
  public void Reset() {
    RTKCheck();
    try {
      obj.ResetSessionState();
    }
    catch (AeadCiphers.EngineException e) { throw new RaldaRixException(e, "SSHClient"); }
  }

  public void SendBytes(string channelId, byte[] data) {
    RTKCheck();
    try {
      obj.SendChannelData(channelId, data);
    }
    catch (AeadCiphers.EngineException e) { throw new RaldaRixException(e, "SSHClient"); }
  }

  /// <summary>
  /// Only the lenData bytes starting at offset are handed to the engine, as a separate slice.
  /// </summary>
  public void SendBytes(string channelId, byte[] data, int offset, int lenData) {
    RTKCheck();
    try {
      obj.SendChannelData(channelId, AeadCiphers.BufferHelper.Slice(data, offset, lenData));
    }
    catch (AeadCiphers.EngineException e) { throw new RaldaRixException(e, "SSHClient"); }
  }

  /// <summary>
  ///   Send data over a channel.
  /// </summary>
  /// <remarks>
  ///   This method sends data over the specified channel ID's connection to the SSH host.
  /// </remarks>
  public void SendChannelData(string channelId, byte[] data) {
    RTKCheck();
    try {
      obj.SendChannelDataWindowed(channelId, data);
    }
    catch (AeadCiphers.EngineException e) { throw new RaldaRixException(e, "SSHClient"); }
  }

  /// <summary>
  ///   Builds and sends an SSH packet to the host.
  /// </summary>
  /// <remarks>
  ///   This method defines a new SSH packet and sends it to the SSH host. The type of the packet is specified by the 'PacketType' parameter and the data for the packet is specified by the 'Payload' parameter.
  /// </remarks>
  public void SendSSHPacket(string channelId, int packetType, byte[] payload) {
    RTKCheck();
    try {
      obj.SendRequest(channelId, packetType, payload);
    }
    catch (AeadCiphers.EngineException e) { throw new RaldaRixException(e, "SSHClient"); }
  }

  /// <summary>
  ///   Send text over a channel.
  /// </summary>
  /// <remarks>
  ///   This method sends text over the specified channel ID's connection to the SSH host.
  /// </remarks>
  public void SendText(string channelId, string text) {
    RTKCheck();
    try {
      obj.SendChannelString(channelId, text);
    }
    catch (AeadCiphers.EngineException e) { throw new RaldaRixException(e, "SSHClient"); }
  }

  /// <summary>
  ///   Sets a parameter within an SSH packet.
  /// </summary>
  /// <remarks>
  ///   This method returns a byte array with the updated field from a given SSH packet in the form of the payload byte array.
  /// </remarks>
  public byte[] SetSSHParam(byte[] payload, string fieldType, string fieldValue) {
    RTKCheck();
    try {
      return obj.HashBytes(payload, fieldType, fieldValue);
    }
    catch (AeadCiphers.EngineException e) { throw new RaldaRixException(e, "SSHClient"); }
  }

  /// <summary>
  ///   Disconnects an active SSH session.
  /// </summary>
  /// <remarks>
  ///   This method is called to disconnect an active Secure Shell (SSH) session.
  /// </remarks>
  public void SSHLogoff() {
    RTKCheck();
    try {
      obj.Logoff();
    }
    catch (AeadCiphers.EngineException e) { throw new RaldaRixException(e, "SSHClient"); }
  }

  /// <summary>
  ///   Initiates an SSH session.
  /// </summary>
  /// <remarks>
  ///   This method will connect to the server with a given SSH Host and port.
  /// </remarks>
  public void SSHLogon(string SSHHost, int SSHPort) {
    RTKCheck();
    try {
      obj.ConnectTo(SSHHost, SSHPort);
    }
    catch (AeadCiphers.EngineException e) { throw new RaldaRixException(e, "SSHClient"); }
  }

  /// <summary>
  ///   Establish a channel over which a subsystem service is provided.  Each subsystem service provides various functions that can be employed to send/receive data to and from the SSH host.
  /// </summary>
  /// <remarks>
  ///   This method establishes a channel over which a subsystem service is provided.  Depending on the service type being utilized, various functions can be employed upon successfully establishing a channel to send/receive data to/from the SSH host.
  /// </remarks>
  public void StartService(string channelId, string service, string parameter) {
    RTKCheck();
    try {
      obj.StartService(channelId, service, parameter);
    }
    catch (AeadCiphers.EngineException e) { throw new RaldaRixException(e, "SSHClient"); }
  }
  #endregion

 }

}
