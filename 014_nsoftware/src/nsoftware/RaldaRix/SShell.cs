/*
 * Wraps an SSH shell engine in a designer-hostable Component. The constructor builds the engine,
 * seeds its defaults and runs one of three license checks. After that, most properties and every
 * method forward to the engine and turn EngineException into the component's own exception, tagged
 * "SShell". Each method call that reaches the engine first passes RTKCheck, which validates the
 * runtime key once per instance; property accessors skip that check. Events flow the other way: a
 * Fire method builds the args, stamps the engine's charset and calls the handler inline or through
 * invoker. A handler failure goes to the engine and, except in FireError, to OnError.
 */
using System;
using System.ComponentModel;
using System.Threading;
using nsoftware.RaldaRix;
using AeadCiphers;

namespace nsoftware.RaldaRix {
  /// <summary>The SShell component exposes an API for connecting to an SSH server and executing shell commands.</summary>
  [System.ComponentModel.DefaultEventAttribute("OnStdout")]
  [LicenseProviderAttribute(typeof(SShellExtraValues))]
  public class SShell : System.ComponentModel.Component, ISShellCore, IRuntimeLicensed {    
    /// <summary>
    /// Engine that holds the connection state. Nearly every property and method forwards here, and
    /// the Fire methods read its charset and report handler failures back to it. It is created in
    /// the constructor and disposed in MyDispose.
    /// </summary>
    private NativeSShellEngine obj;
    /// <summary>
    /// Lock object created before the engine and handed to the engine's constructor; InvokeEvent
    /// holds it while it waits for a marshalled handler to finish.
    /// </summary>
    private object syncObj;
    /// <summary>
    /// When non-null and not the current thread's context, Fire methods route handlers through
    /// InvokeEvent instead of calling them inline; while null, handlers run on whichever thread
    /// calls the Fire method.
    /// </summary>
    private SynchronizationContext invoker;

    /// <summary>
    /// Handler signatures for the events below, one per event; each Fire method passes this
    /// component as sender along with a freshly built args object.
    /// </summary>
    public delegate void OnConnectedHandler(object sender, SShellConnectedEventArgs e);
    public delegate void OnConnectionStatusHandler(object sender, SShellConnectionStatusEventArgs e);
    public delegate void OnDisconnectedHandler(object sender, SShellDisconnectedEventArgs e);
    public delegate void OnErrorHandler(object sender, SShellErrorEventArgs e);
    public delegate void OnLogHandler(object sender, SShellLogEventArgs e);
    public delegate void OnSSHCustomAuthHandler(object sender, SShellSSHCustomAuthEventArgs e);
    public delegate void OnSSHKeyboardInteractiveHandler(object sender, SShellSSHKeyboardInteractiveEventArgs e);
    public delegate void OnSSHServerAuthenticationHandler(object sender, SShellSSHServerAuthenticationEventArgs e);
    public delegate void OnSSHStatusHandler(object sender, SShellSSHStatusEventArgs e);
    public delegate void OnStderrHandler(object sender, SShellStderrEventArgs e);
    public delegate void OnStdoutHandler(object sender, SShellStdoutEventArgs e);

    // license management
    private static readonly object licenseManagerLock = new object();
    /// <summary>
    /// Runtime license key, taken from the constructor, the RuntimeLicense setter or the getter's
    /// lookup. RTKCheck validates it, and Config passes it to the license and FIPS helpers.
    /// </summary>
    private string rtk;
    /// <summary>
    /// Set only after ValidateRuntimeLicense returns without throwing, so RTKCheck validates at
    /// most once per instance; a key assigned after a passing check is not checked again.
    /// </summary>
    private bool rtk_pass = false;
    /// <summary>
    /// License returned by LicenseManager.Validate in the constructor's last branch; MyDispose
    /// disposes and clears it.
    /// </summary>
    private License lob = null;
    /// <summary>
    /// Returns httpCtx, or GetHttpContextBase when httpCtx is null. Any exception from either
    /// becomes null, so the constructor falls through to another license branch instead of failing
    /// here.
    /// </summary>
    private static object GetHttpContext() {
      try {
        return httpCtx ?? GetHttpContextBase();
      }
      catch (Exception) { return null; }
    }

    /// <summary>
    /// Static slot that GetHttpContext reads before it falls back to GetHttpContextBase.
    /// </summary>
    private static object httpCtx = null;
    /// <summary>
    /// Returns null, so GetHttpContext yields null unless httpCtx holds a value.
    /// </summary>
    private static object GetHttpContextBase() {
      return null;
    }

    /// <summary>Create a new SShell component</summary>
    public SShell() : this((IContainer)null, null) {
    }

    /// <summary>Create a new SShell component</summary>
    public SShell(string rtk) : this((IContainer)null, rtk) {
    }

    /// <summary>
    /// Chains to the main constructor with no runtime key, so licensing goes through LicenseManager
    /// instead of RTKCheck.
    /// </summary>
    public SShell(IContainer container) : this(container, null) {
    }

    /// <summary>
    /// Adds itself to the container before anything else, so the component stays sited even if a
    /// later step throws. It then builds and seeds the engine and takes one of three license paths.
    /// </summary>
    public SShell(IContainer container, string rtk) {
      //Windows.Forms Forms Designer support
      if (container != null) container.Add(this);

      // Only EngineException is caught here. An engine failure while seeding leaves the remaining
      // defaults unapplied and construction moves on to licensing, while any other exception type
      // leaves the constructor.
      try {
        syncObj = new object();

        // The engine receives this component and syncObj, so syncObj must be created before this
        // line.
        this.obj = new NativeSShellEngine(this, syncObj);
        obj.SetProductName("RaldaRix");
        obj.SetBuildNumber("9786");
        // These seeds match the DefaultValue attributes of the properties that use the same
        // setters: LocalPort 0, the compression and cipher lists, SSHHost, SSHPassword and SSHUser
        // empty, SSHPort 22 and Timeout 0. The designer skips serializing a value equal to its
        // DefaultValue, so changing a seed here needs the matching attribute changed too.
        obj.SetLocalPort(0);
        obj.SetAuthMode(2);
        obj.SetCompressionAlgorithms("none,zlib");
        obj.SetCipherAlgorithms("aes256-ctr,aes192-ctr,aes128-ctr,3des-ctr,aes256-gcm@openssh.com,aes128-gcm@openssh.com,chacha20-poly1305@openssh.com");
        obj.SetRemoteVersion2("");
        obj.SetPassword("");
        obj.SetMaxChannelCountInternal(22);
        obj.SetUsername("");
        obj.SetTimeout(0);
      }
      catch(EngineException e) { }

        // A key passed to the constructor takes precedence: it is stored and validated at once.
        // RTKCheck sits outside any try, so a failed validation throws out of the constructor.
        if (rtk != null)
      {
        this.rtk = rtk;
        RTKCheck();
      }
      else if (GetHttpContext() != null && LicenseManager.CurrentContext.UsageMode == LicenseUsageMode.Runtime)
      {
        // Runtime-mode path. It locks on the LicenseManager type, swaps in a RuntimeLicenseContext
        // and locks that context so nothing else can replace it during Validate. The previous
        // context is restored in finally. Validation failures are swallowed on this path, and the
        // license is not kept in lob.
        lock (typeof(LicenseManager))
        {
          LicenseContext context = LicenseManager.CurrentContext;
          try
          {
            LicenseManager.CurrentContext = new RuntimeLicenseContext();
            LicenseManager.LockContext(licenseManagerLock);
            LicenseManager.Validate(typeof(SShell), this);
          }
          catch (Exception) { }
          finally
          {
            // UnlockContext needs the same object that was passed to LockContext. It must run
            // before the old context is restored, because CurrentContext cannot be assigned while
            // the context is locked.
            LicenseManager.UnlockContext(licenseManagerLock);
            LicenseManager.CurrentContext = context;
          }
        }
      }
      else
      {
        // Default path: LicenseManager.Validate throws LicenseException when no valid license is
        // found, so construction fails here. On success the returned License is kept for
        // MyDispose.
        lob = LicenseManager.Validate(typeof(SShell), this);
      }

    }

    /// <summary>
    /// ParenthesizePropertyName puts the name in parentheses in a property grid, which sorts it to
    /// the top of the list.
    /// </summary>
    [ParenthesizePropertyName(true)]
    [DescriptionAttribute("Information about the component. Click to visit the product web page.")]
    [EditorAttribute("nsoftware.RaldaRix.AboutSShellTypeEditor, nsoftware.RaldaRix.Design, Version=26.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
    [DefaultValue("RaldaRix 2026 - www.nsoftware.com")]
    public string About{
      // Returns a fixed string no matter what has been assigned.
      get {
        return "RaldaRix 2026 [Build 9786]"; 
      }
      // Assignments are discarded, so a designer-serialized value has no effect.
      set {
        
      }
    }

    [DefaultValue("")]
    [CategoryAttribute("SShell")]
    [DescriptionAttribute("Runtime license key (derived automatically from the development license).")]
    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
    public string RuntimeLicense {
      // Returns the cached key when it is non-empty. Otherwise it asks RuntimeLicenseHelper for
      // one, caches whatever comes back (possibly null) and returns an empty string in place of
      // null. Lookup exceptions are swallowed, so a failed lookup yields "" rather than an
      // exception.
      get {
        if (rtk != null && rtk.Length > 0)
          return rtk;
        try {
          int ss = 0;
          rtk = RuntimeLicenseHelper.GetRuntimeLicense(63, typeof(SShell), ref ss);
        }
        catch (System.Exception) { }
        return (rtk != null ? rtk : "");
      }
      set {
        // Null and empty values are ignored and keep the current key. The value "-" clears it: rtk
        // is first set to "-" and then to null, so the next getter read performs a fresh lookup.
        if (value != null && value.Length > 0)
          rtk = value;
        if (value == "-")
          rtk = null;
      }
    }

    /// <summary>
    /// Validates rtk on the first call only. If ValidateRuntimeLicense throws, the exception
    /// propagates to the caller and rtk_pass stays false, so the next method call tries again. rtk
    /// may be null here when no key was supplied.
    /// </summary>
    private void RTKCheck() {
      if (!rtk_pass) {
        RuntimeLicenseHelper.ValidateRuntimeLicense(63, typeof(SShell), rtk);
        rtk_pass = true;
      }
    }

    /// <summary>
    /// Disposes the license and then the engine. lob is nulled so a second Dispose does not dispose
    /// the license again.
    /// </summary>
    private void MyDispose() {
      if (lob != null) {
        lob.Dispose();
        lob = null;
      }
      if (obj != null) obj.Dispose();
    }

    /// <summary>
    /// The finally block makes base Component.Dispose run, which removes the component from its
    /// container and raises Disposed, even when disposing the engine throws.
    /// </summary>
    protected override void Dispose(bool disposing) {
      try {
        MyDispose();
      }
      finally {
        base.Dispose(disposing);
      }
    }


    // events
    
    /// <summary>Fired immediately after a connection completes (or fails).</summary>
    [Description("Fired immediately after a connection completes (or fails).")]
    public event OnConnectedHandler OnConnected;
    /// <summary>
    /// Hidden from editor completion. Args are built only when a handler is attached, so the
    /// engine's charset is read only then. A handler exception is wrapped in an EngineException
    /// with code -1, sent to OnError through ReportEventError and then to the engine's ReportError.
    /// The other Fire methods follow the same pattern.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public void FireConnected(int statusCode, string description) {
      if (OnConnected != null) {
        
        SShellConnectedEventArgs e = new SShellConnectedEventArgs();
        // Charset is read from the engine each time the event fires, so a charset change between
        // events shows up in later args.
        e.Charset = obj.GetCharset();
        e._StatusCode = statusCode;
        e._Description = description;

         try {
          // Marshals through InvokeEvent only when a context is set and it is not the current one;
          // calling it inline from that same context avoids blocking on a post to the thread that
          // is doing the posting.
          if (invoker != null && invoker != SynchronizationContext.Current)
            InvokeEvent(OnConnected, e);
          else
            OnConnected(this, e);
        }
        catch(System.Exception ex) {
          // The handler's message is appended to a fixed prefix: a handler that throws "boom"
          // gives "An unhandled error occurred in the Connected event handler: boom".
          EngineException ce = new EngineException(ex, -1, "An unhandled error occurred in the Connected event handler: " + ex.Message);
          // If an OnError handler throws inside ReportEventError, that exception escapes this
          // catch block and obj.ReportError below is not reached.
          ReportEventError(ce);
          obj.ReportError(ce);
        }
      }
    }

    /// <summary>Fired to indicate changes in the connection state.</summary>
    [Description("Fired to indicate changes in the connection state.")]
    public event OnConnectionStatusHandler OnConnectionStatus;
    /// <summary>
    /// Same pattern as FireConnected, with connectionEvent copied into the args next to the status
    /// code and description.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public void FireConnectionStatus(string connectionEvent, int statusCode, string description) {
      if (OnConnectionStatus != null) {
        
        SShellConnectionStatusEventArgs e = new SShellConnectionStatusEventArgs();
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
        catch(System.Exception ex) {
          EngineException ce = new EngineException(ex, -1, "An unhandled error occurred in the ConnectionStatus event handler: " + ex.Message);
          ReportEventError(ce);
          obj.ReportError(ce);
        }
      }
    }

    /// <summary>Fired when a connection is closed.</summary>
    [Description("Fired when a connection is closed.")]
    public event OnDisconnectedHandler OnDisconnected;
    /// <summary>
    /// Same pattern as FireConnected; statusCode and description are copied unchanged.
    /// </summary>
    [EditorBrowsableAttribute(EditorBrowsableState.Never)]
    public void FireDisconnected(int statusCode, string description) {
      if (OnDisconnected != null) {
        
        SShellDisconnectedEventArgs e = new SShellDisconnectedEventArgs();
        e.Charset = obj.GetCharset();
        e._StatusCode = statusCode;
        e._Description = description;

         try {
          if (invoker != null && invoker != SynchronizationContext.Current)
            InvokeEvent(OnDisconnected, e);
          else
            OnDisconnected(this, e);
        }
        catch(System.Exception ex) {
          EngineException ce = new EngineException(ex, -1, "An unhandled error occurred in the Disconnected event handler: " + ex.Message);
          ReportEventError(ce);
          obj.ReportError(ce);
        }
      }
    }

    /// <summary>Fired when information is available about errors during data delivery.</summary>
    [Description("Fired when information is available about errors during data delivery.")]
    public event OnErrorHandler OnError;
    /// <summary>
    /// Unlike the other Fire methods, a failing handler here is reported only to the engine:
    /// ReportEventError would invoke OnError, the handler that just threw.
    /// </summary>
    [EditorBrowsableAttribute(EditorBrowsableState.Never)]
    public void FireError(int errorCode, string description) {
      if (OnError != null) {
        
        SShellErrorEventArgs e = new SShellErrorEventArgs();
        e.Charset = obj.GetCharset();
        e._ErrorCode = errorCode;
        e._Description = description;

         try {
          if (invoker != null && invoker != SynchronizationContext.Current)
            InvokeEvent(OnError, e);
          else
            OnError(this, e);
        }
        catch(System.Exception ex) {
          EngineException ce = new EngineException(ex, -1, "An unhandled error occurred in the Error event handler: " + ex.Message);
          obj.ReportError(ce);
        }
      }
    }

    /// <summary>Fired once for each log message.</summary>
    [Description("Fired once for each log message.")]
    public event OnLogHandler OnLog;
    /// <summary>
    /// Same pattern; logLevel, message and logType are copied into the args unchanged.
    /// </summary>
    [EditorBrowsableAttribute(EditorBrowsableState.Never)]
    public void FireLog(int logLevel, string message, string logType) {
      if (OnLog != null) {
        
        SShellLogEventArgs e = new SShellLogEventArgs();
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
        catch(System.Exception ex) {
          EngineException ce = new EngineException(ex, -1, "An unhandled error occurred in the Log event handler: " + ex.Message);
          ReportEventError(ce);
          obj.ReportError(ce);
        }
      }
    }

    /// <summary>Fired when the component is doing a custom authentication.</summary>
    [Description("Fired when the component is doing a custom authentication.")]
    public event OnSSHCustomAuthHandler OnSSHCustomAuth;
    /// <summary>
    /// packet is a one-element array used as an in/out slot: element 0 goes to the handler, and
    /// whatever the handler leaves in e._Packet is written back. Nothing is read or written when no
    /// handler is attached. The array is read outside the try, so a null or empty array throws to
    /// the caller.
    /// </summary>
    [EditorBrowsableAttribute(EditorBrowsableState.Never)]
    public void FireSSHCustomAuth(string[] packet) {
      if (OnSSHCustomAuth != null) {
        
        SShellSSHCustomAuthEventArgs e = new SShellSSHCustomAuthEventArgs();
        e.Charset = obj.GetCharset();
        e._Packet = packet[0];

         try {
          if (invoker != null && invoker != SynchronizationContext.Current)
            InvokeEvent(OnSSHCustomAuth, e);
          else
            OnSSHCustomAuth(this, e);
        }
        catch(System.Exception ex) {
          EngineException ce = new EngineException(ex, -1, "An unhandled error occurred in the SSHCustomAuth event handler: " + ex.Message);
          ReportEventError(ce);
          obj.ReportError(ce);
        }
        // The write-back follows the catch, so a handler that changed the packet and then threw
        // still has its change returned.
        packet[0] = e._Packet;
      }
    }

    /// <summary>Fired when the component receives a request for user input from the server.</summary>
    [Description("Fired when the component receives a request for user input from the server.")]
    public event OnSSHKeyboardInteractiveHandler OnSSHKeyboardInteractive;
    /// <summary>
    /// response uses the same one-element in/out slot as the SSHCustomAuth packet; echoResponse
    /// goes to the handler but is not returned.
    /// </summary>
    [EditorBrowsableAttribute(EditorBrowsableState.Never)]
    public void FireSSHKeyboardInteractive(string name, string instructions, string prompt, string[] response, bool echoResponse) {
      if (OnSSHKeyboardInteractive != null) {
        
        SShellSSHKeyboardInteractiveEventArgs e = new SShellSSHKeyboardInteractiveEventArgs();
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
        catch(System.Exception ex) {
          EngineException ce = new EngineException(ex, -1, "An unhandled error occurred in the SSHKeyboardInteractive event handler: " + ex.Message);
          ReportEventError(ce);
          obj.ReportError(ce);
        }
        // Copied back even when the handler threw, because this line follows the catch.
        response[0] = e._Response;
      }
    }

    /// <summary>Fired after the server presents its public key to the client.</summary>
    [Description("Fired after the server presents its public key to the client.")]
    public event OnSSHServerAuthenticationHandler OnSSHServerAuthentication;
    /// <summary>
    /// accept is a one-element in/out slot: accept[0] seeds e._Accept, and the handler's final
    /// choice is written back for the caller to read. With no handler attached, accept[0] is left
    /// as given.
    /// </summary>
    [EditorBrowsableAttribute(EditorBrowsableState.Never)]
    public void FireSSHServerAuthentication(byte[] hostKey, string fingerprint, string keyAlgorithm, string certSubject, string certIssuer, string status, bool[] accept) {
      if (OnSSHServerAuthentication != null) {
        
        SShellSSHServerAuthenticationEventArgs e = new SShellSSHServerAuthenticationEventArgs();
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
        catch(System.Exception ex) {
          EngineException ce = new EngineException(ex, -1, "An unhandled error occurred in the SSHServerAuthentication event handler: " + ex.Message);
          ReportEventError(ce);
          obj.ReportError(ce);
        }
        // Runs after the catch, so a handler that set Accept and then threw still has its choice
        // returned.
        accept[0] = e._Accept;
      }
    }

    /// <summary>Fired to track the progress of the secure connection.</summary>
    [Description("Fired to track the progress of the secure connection.")]
    public event OnSSHStatusHandler OnSSHStatus;
    /// <summary>
    /// Same pattern with a single message field.
    /// </summary>
    [EditorBrowsableAttribute(EditorBrowsableState.Never)]
    public void FireSSHStatus(string message) {
      if (OnSSHStatus != null) {
        
        SShellSSHStatusEventArgs e = new SShellSSHStatusEventArgs();
        e.Charset = obj.GetCharset();
        e._Message = message;

         try {
          if (invoker != null && invoker != SynchronizationContext.Current)
            InvokeEvent(OnSSHStatus, e);
          else
            OnSSHStatus(this, e);
        }
        catch(System.Exception ex) {
          EngineException ce = new EngineException(ex, -1, "An unhandled error occurred in the SSHStatus event handler: " + ex.Message);
          ReportEventError(ce);
          obj.ReportError(ce);
        }
      }
    }

    /// <summary>Fired when data (complete lines) come in through stderr.</summary>
    [Description("Fired when data (complete lines) come in through stderr.")]
    public event OnStderrHandler OnStderr;
    /// <summary>
    /// The byte array goes into the args as received; the dispatch and error handling match
    /// FireStdout.
    /// </summary>
    [EditorBrowsableAttribute(EditorBrowsableState.Never)]
    public void FireStderr(byte[] text) {
      if (OnStderr != null) {
        
        SShellStderrEventArgs e = new SShellStderrEventArgs();
        e.Charset = obj.GetCharset();
        e._TextB = text;

         try {
          if (invoker != null && invoker != SynchronizationContext.Current)
            InvokeEvent(OnStderr, e);
          else
            OnStderr(this, e);
        }
        catch(System.Exception ex) {
          EngineException ce = new EngineException(ex, -1, "An unhandled error occurred in the Stderr event handler: " + ex.Message);
          ReportEventError(ce);
          obj.ReportError(ce);
        }
      }
    }

    /// <summary>Fired when data (complete lines) come in through stdout.</summary>
    [Description("Fired when data (complete lines) come in through stdout.")]
    public event OnStdoutHandler OnStdout;
    /// <summary>
    /// OnStdout is the class's default event, the one a designer wires when the component is
    /// double-clicked.
    /// </summary>
    [EditorBrowsableAttribute(EditorBrowsableState.Never)]
    public void FireStdout(byte[] text) {
      if (OnStdout != null) {
        
        SShellStdoutEventArgs e = new SShellStdoutEventArgs();
        e.Charset = obj.GetCharset();
        e._TextB = text;

         try {
          if (invoker != null && invoker != SynchronizationContext.Current)
            InvokeEvent(OnStdout, e);
          else
            OnStdout(this, e);
        }
        catch(System.Exception ex) {
          EngineException ce = new EngineException(ex, -1, "An unhandled error occurred in the Stdout event handler: " + ex.Message);
          ReportEventError(ce);
          obj.ReportError(ce);
        }
      }
    }

    /// <summary>
    /// Raises OnError directly on the current thread, bypassing invoker, using the code and
    /// description held by the EngineException. It does nothing when no OnError handler is
    /// attached.
    /// </summary>
    private void ReportEventError(EngineException ce) {
       if (this.OnError != null) {
        SShellErrorEventArgs e = new SShellErrorEventArgs();
                e._ErrorCode = ce.GetCode();
        e._Description = ce.GetDescription();

        OnError(this, e);
      }
    }

    // client invoker support
    [DescriptionAttribute("If set to a valid Control, all event calls are synchronized through it.")]
    [DefaultValueAttribute(null)]
    [BrowsableAttribute(true)]
    public SynchronizationContext InvokeThrough
    {
      // Both accessors throw on this target, so invoker cannot be assigned through this property.
      get { throw new RaldaRixException("InvokeThrough is not supported in net6.0", null, "SShell"); }
      set { throw new RaldaRixException("InvokeThrough is not supported in net6.0", null, "SShell"); }
    }

    /// <summary>
    /// Posts the handler to invoker and blocks until it has run. finished is a local captured by
    /// the lambda, and the finally block sets it even if the handler throws, so the wait loop below
    /// ends. syncObj stays locked for the whole wait.
    /// </summary>
    private void InvokeEvent(Delegate onEventDelegate, object onEventArgs)
    {
      bool finished = false;
      lock (syncObj)
      {
        finished = false;
        invoker.Post(obj => 
        {
          try
          {
            // DynamicInvoke calls the delegate with this component as sender; an exception from
            // the handler arrives wrapped in TargetInvocationException.
            onEventDelegate.DynamicInvoke(new object[] {this, onEventArgs});
          }
          finally
          {
            finished = true;
          }
        }, null);
          
        // Re-checks finished, calling ThreadWaiter.Wait with syncObj and 10 between checks, while
        // this thread still owns the lock taken above.
        while (!finished)
        {
          ThreadWaiter.Wait(syncObj, 10);
        }
      }
    }

    /// <summary>Gets or sets an object that can be used to synchronize access to this component.</summary>
    [DescriptionAttribute("Gets or sets an object that can be used to synchronize access to this component.")]
    [BrowsableAttribute(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public object SyncRoot {
      // Forwards to the engine without the EngineException wrapping that the other properties use.
      get { return this.obj.GetSyncRoot(); }
      set { this.obj.SetSyncRoot(value); }
    }

// properties

    /// <summary>Whether the component is connected.</summary>
    [CategoryAttribute("SShell")]
    [DescriptionAttribute("Whether the component is connected.")]
    [DefaultValueAttribute(false)]
    [ReadOnlyAttribute(true)]
    [BrowsableAttribute(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool Connected {
      get {
        try {
          // Like the other engine-backed properties, engine errors surface as the component
          // exception tagged "SShell"; property access does not pass RTKCheck.
          return obj.IsConnected();
        } catch(EngineException e) {
          throw new RaldaRixException(e, "SShell");
        }
      }
    }

    /// <summary>The error message that is returned when any of the steps before command execution fail.</summary>
    [CategoryAttribute("SShell")]
    [DescriptionAttribute("This property includes the error message that is returned when any of the steps before command execution fail.")]
    [DefaultValueAttribute("")]
    [ReadOnlyAttribute(true)]
    [BrowsableAttribute(true)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string ErrorMessage {
      get {
        try {
          return obj.GetExitSignal();
        } catch(EngineException e) {
          throw new RaldaRixException(e, "SShell");
        }
      }
    }

    /// <summary>A set of properties related to firewall access.</summary>
    [CategoryAttribute("SShell")]
    [DescriptionAttribute("A set of properties related to firewall access.")]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
    [BrowsableAttribute(true)]
    public Firewall Firewall { 
      get { 
        try {
          // Each read wraps the engine's current firewall in a new Firewall object, so two reads
          // give distinct wrappers; a null engine value yields null.
          NativeFirewall retVal = obj.GetFirewall();
          return (retVal != null ? new Firewall(retVal) : null); 
        } catch(EngineException e) {
          throw new RaldaRixException(e, "SShell");
        }
      }
      set { 
        try {
          // Null clears the engine's firewall; otherwise the wrapper's underlying native object is
          // handed to the engine.
          obj.SetFirewall(value != null ? value.Unwrap() : null);
        } catch(EngineException e) {
          throw new RaldaRixException(e, "SShell");
        }
      }
    }

    /// <summary>
    /// Found by name through the designer's serialization convention. It reads the property, so it
    /// goes through the engine and can throw the wrapped exception.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    private bool ShouldSerializeFirewall() { return this.Firewall != null; }

    /// <summary>Local host name or IP address for TCP connections.</summary>
    [CategoryAttribute("SShell")]
    [DescriptionAttribute("The name of the local host or user-assigned IP interface through which connections are initiated or accepted.")]
    [DefaultValueAttribute("")]
    [BrowsableAttribute(true)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string LocalHost {
      get {
        try {
          return obj.GetLocalHost();
        } catch(EngineException e) {
          throw new RaldaRixException(e, "SShell");
        }
      }
      set {
        try {
          obj.SetLocalHost(value);
        } catch(EngineException e) {
          throw new RaldaRixException(e, "SShell");
        }
      }
    }

    /// <summary>TCP port for TCP connections.</summary>
    [CategoryAttribute("SShell")]
    [DescriptionAttribute("The TCP port in the local host where the component binds.")]
    [DefaultValueAttribute(0)]
    [BrowsableAttribute(true)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    public int LocalPort {
      get {
        try {
          return obj.GetLocalPort();
        } catch(EngineException e) {
          throw new RaldaRixException(e, "SShell");
        }
      }
      set {
        try {
          obj.SetLocalPort(value);
        } catch(EngineException e) {
          throw new RaldaRixException(e, "SShell");
        }
      }
    }

    /// <summary>Instructs the component to accept the server host key that matches the supplied key.</summary>
    [CategoryAttribute("SShell")]
    [DescriptionAttribute("Instructs the component to accept the server host key that matches the supplied key.")]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
    [BrowsableAttribute(true)]
    [EditorAttribute("nsoftware.RaldaRix.CertificateUITypeEditor, nsoftware.RaldaRix.Design, Version=26.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
    public Certificate SSHAcceptServerHostKey { 
      get { 
        try {
          // Same wrapping as Firewall: a fresh Certificate around the engine's native certificate,
          // or null when the engine has none.
          NativeCertificate retVal = obj.GetHostKey2();
          return (retVal != null ? new Certificate(retVal) : null); 
        } catch(EngineException e) {
          throw new RaldaRixException(e, "SShell");
        }
      }
      set { 
        try {
          obj.SetHostKey2(value != null ? value.Unwrap() : null);
        } catch(EngineException e) {
          throw new RaldaRixException(e, "SShell");
        }
      }
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    private bool ShouldSerializeSSHAcceptServerHostKey() { return this.SSHAcceptServerHostKey != null; }

    /// <summary>The authentication method to be used with the component when calling SSHLogon.</summary>
    [CategoryAttribute("SShell")]
    [DescriptionAttribute("The authentication method to be used with the component when calling SSHLogon .")]
    [DefaultValueAttribute(SShellSSHAuthModes.amPassword)]
    [BrowsableAttribute(true)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    public SShellSSHAuthModes SSHAuthMode {
      get {
        try {
          // The engine's int is cast to the enum without a range check, so an unknown value comes
          // back as an undefined SShellSSHAuthModes; the setter passes any cast value through the
          // same way.
          return (SShellSSHAuthModes) obj.GetAuthMode();
        } catch(EngineException e) {
          throw new RaldaRixException(e, "SShell");
        }
      }
      set {
        try {
          obj.SetAuthMode((int) value);
        } catch(EngineException e) {
          throw new RaldaRixException(e, "SShell");
        }
      }
    }

    /// <summary>A certificate to be used for authenticating the SSHUser.</summary>
    [CategoryAttribute("SShell")]
    [DescriptionAttribute("A certificate to be used for authenticating the SSHUser .")]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
    [BrowsableAttribute(true)]
    [EditorAttribute("nsoftware.RaldaRix.CertificateUITypeEditor, nsoftware.RaldaRix.Design, Version=26.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
    public Certificate SSHCert { 
      get { 
        try {
          NativeCertificate retVal = obj.GetHostKey();
          return (retVal != null ? new Certificate(retVal) : null); 
        } catch(EngineException e) {
          throw new RaldaRixException(e, "SShell");
        }
      }
      set { 
        try {
          obj.SetHostKey(value != null ? value.Unwrap() : null);
        } catch(EngineException e) {
          throw new RaldaRixException(e, "SShell");
        }
      }
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    private bool ShouldSerializeSSHCert() { return this.SSHCert != null; }

    /// <summary>The comma-separated list containing all allowable compression algorithms.</summary>
    [CategoryAttribute("SShell")]
    [DescriptionAttribute("The comma-separated list containing all allowable compression algorithms.")]
    [DefaultValueAttribute("none,zlib")]
    [BrowsableAttribute(true)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    public string SSHCompressionAlgorithms {
      get {
        try {
          // A comma-separated list such as the seeded "none,zlib"; it is passed to the engine
          // unparsed.
          return obj.GetCompressionAlgorithms();
        } catch(EngineException e) {
          throw new RaldaRixException(e, "SShell");
        }
      }
      set {
        try {
          obj.SetCompressionAlgorithms(value);
        } catch(EngineException e) {
          throw new RaldaRixException(e, "SShell");
        }
      }
    }

    /// <summary>The comma-separated list containing all allowable encryption algorithms.</summary>
    [CategoryAttribute("SShell")]
    [DescriptionAttribute("The comma-separated list containing all allowable encryption algorithms.")]
    [DefaultValueAttribute("aes256-ctr,aes192-ctr,aes128-ctr,3des-ctr,aes256-gcm@openssh.com,aes128-gcm@openssh.com,chacha20-poly1305@openssh.com")]
    [BrowsableAttribute(true)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    public string SSHEncryptionAlgorithms {
      get {
        try {
          // Passed to the engine as one unparsed string; the seeded list begins
          // "aes256-ctr,aes192-ctr,...".
          return obj.GetCipherAlgorithms();
        } catch(EngineException e) {
          throw new RaldaRixException(e, "SShell");
        }
      }
      set {
        try {
          obj.SetCipherAlgorithms(value);
        } catch(EngineException e) {
          throw new RaldaRixException(e, "SShell");
        }
      }
    }

    /// <summary>The hostname or IP address of the Secure Shell (SSH) host providing the SSH service.</summary>
    [CategoryAttribute("SShell")]
    [DescriptionAttribute("The address of the Secure Shell (SSH) host.")]
    [DefaultValueAttribute("")]
    [BrowsableAttribute(true)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    public string SSHHost {
      get {
        try {
          return obj.GetLocalHostName();
        } catch(EngineException e) {
          throw new RaldaRixException(e, "SShell");
        }
      }
      set {
        try {
          obj.SetRemoteVersion2(value);
        } catch(EngineException e) {
          throw new RaldaRixException(e, "SShell");
        }
      }
    }

    /// <summary>The password for Secure Shell (SSH) password-based authentication.</summary>
    [CategoryAttribute("SShell")]
    [DescriptionAttribute("The password for Secure Shell (SSH) password-based authentication.")]
    [DefaultValueAttribute("")]
    [BrowsableAttribute(true)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    public string SSHPassword {
      get {
        try {
          return obj.GetPassword();
        } catch(EngineException e) {
          throw new RaldaRixException(e, "SShell");
        }
      }
      set {
        try {
          obj.SetPassword(value);
        } catch(EngineException e) {
          throw new RaldaRixException(e, "SShell");
        }
      }
    }

    /// <summary>The TCP/IP port for the Secure Shell (SSH) service. The customary port is 22, which is the default value.</summary>
    [CategoryAttribute("SShell")]
    [DescriptionAttribute("The port on the Secure Shell (SSH) server where the SSH service is running; by default, 22.")]
    [DefaultValueAttribute(22)]
    [BrowsableAttribute(true)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    public int SSHPort {
      get {
        try {
          return obj.GetChannelWindowDefault();
        } catch(EngineException e) {
          throw new RaldaRixException(e, "SShell");
        }
      }
      set {
        try {
          // Goes through SetMaxChannelCountInternal, the same call the constructor seeds with 22,
          // which matches DefaultValue(22).
          obj.SetMaxChannelCountInternal(value);
        } catch(EngineException e) {
          throw new RaldaRixException(e, "SShell");
        }
      }
    }

    /// <summary>The username for Secure Shell (SSH) authentication.</summary>
    [CategoryAttribute("SShell")]
    [DescriptionAttribute("The username for Secure Shell (SSH) authentication.")]
    [DefaultValueAttribute("")]
    [BrowsableAttribute(true)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    public string SSHUser {
      get {
        try {
          return obj.GetUsername();
        } catch(EngineException e) {
          throw new RaldaRixException(e, "SShell");
        }
      }
      set {
        try {
          obj.SetUsername(value);
        } catch(EngineException e) {
          throw new RaldaRixException(e, "SShell");
        }
      }
    }

    /// <summary>The timeout for the component.</summary>
    [CategoryAttribute("SShell")]
    [DescriptionAttribute("This property specifies the timeout for the component.")]
    [DefaultValueAttribute(0)]
    [BrowsableAttribute(true)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    public int Timeout {
      get {
        try {
          // 0 is both the seeded value and the DefaultValue; what 0 means is decided inside the
          // engine.
          return obj.GetTimeout();
        } catch(EngineException e) {
          throw new RaldaRixException(e, "SShell");
        }
      }
      set {
        try {
          obj.SetTimeout(value);
        } catch(EngineException e) {
          throw new RaldaRixException(e, "SShell");
        }
      }
    }


// methods
    /// <summary>Gets/sets values according to the configuration string.</summary>
    public string Config(string configurationString) {
      // The first four keys are exact, case-sensitive matches answered here, without RTKCheck or
      // the engine, so they return their fixed results even when the runtime key is invalid.
      if (configurationString == "NodeID")
        return MachineIdentity.GetNodeId();
      if (configurationString == "BuildInfo")
        return "26.0.9786";
      if (configurationString == "MajorVersion")
        return "26";
      if (configurationString == "LicenseInfo")
        return RuntimeLicenseHelper.GetLicenseInfo(63, typeof(SShell), rtk, "");
      // Uses an ordinal comparison and no null check. A null argument throws
      // NullReferenceException from StartsWith here, before the later null check, and not an
      // RaldaRixException.
      if (configurationString.StartsWith("SetEditionAndPlat=", StringComparison.Ordinal)) {
        // Everything after the prefix is passed on: "SetEditionAndPlat=abc" hands "abc" to the
        // helper and returns "", again without RTKCheck.
        RuntimeLicenseHelper.SetEditionAndPlatform(configurationString.Substring("SetEditionAndPlat=".Length));
        return "";
      }
      // Matches case-insensitively after trimming and only when an '=' appears past index 0. "
      // useFIPSCompliantAPI=true" enables FIPS mode with rtk, while a bare "UseFIPSCompliantAPI"
      // does not. Either way the untrimmed string continues to RTKCheck and the engine.
      if (configurationString != null && configurationString.Trim().StartsWith("UseFIPSCompliantAPI", StringComparison.OrdinalIgnoreCase) && configurationString.IndexOf('=') > 0)
        RuntimeLicenseHelper.EnableFipsMode(rtk);
      // Every other key needs a valid runtime key before it reaches the engine.
      RTKCheck();
      try {
        return obj.Config(configurationString);
      } catch(EngineException e) {
        throw new RaldaRixException(e, "SShell");
      }
    }

    /// <summary>Establishes the connection.</summary>
    public void Connect() {
      // Like every method below, this validates the runtime key first. RTKCheck is outside the
      // try, so a license failure throws unconverted, before the engine is touched.
      RTKCheck();
      try {
        obj.StartSession();
      } catch(EngineException e) {
        throw new RaldaRixException(e, "SShell");
      }
    }

    /// <summary>Decodes an encoded packet.</summary>
    public byte[] DecodePacket(string encodedPacket) {
      RTKCheck();
      try {
        // Pairs with EncodePacket, which calls the engine's ToHexString.
        return obj.FromHexString(encodedPacket);
      } catch(EngineException e) {
        throw new RaldaRixException(e, "SShell");
      }
    }

    /// <summary>Closes the connection.</summary>
    public void Disconnect() {
      RTKCheck();
      try {
        obj.Disconnect();
      } catch(EngineException e) {
        throw new RaldaRixException(e, "SShell");
      }
    }

    /// <summary>Processes pending events.</summary>
    public void DoEvents() {
      RTKCheck();
      try {
        obj.DoEvents();
      } catch(EngineException e) {
        throw new RaldaRixException(e, "SShell");
      }
    }

    /// <summary>Encodes a packet.</summary>
    public string EncodePacket(byte[] packet) {
      RTKCheck();
      try {
        return obj.ToHexString(packet);
      } catch(EngineException e) {
        throw new RaldaRixException(e, "SShell");
      }
    }

    /// <summary>Executes a remote command.</summary>
    public void Execute(string command) {
      RTKCheck();
      try {
        obj.SendText(command);
      } catch(EngineException e) {
        throw new RaldaRixException(e, "SShell");
      }
    }

    /// <summary>Parses the field value from the SSH bytes provided.</summary>
    public string GetSSHParam(byte[] payload, string field) {
      RTKCheck();
      try {
        // GetSSHParam and GetSSHParamBytes take the same payload and field arguments; one returns
        // the field as a string, the other as bytes.
        return obj.DecryptToString(payload, field);
      } catch(EngineException e) {
        throw new RaldaRixException(e, "SShell");
      }
    }

    /// <summary>Parses the field bytes value from the SSH bytes provided.</summary>
    public byte[] GetSSHParamBytes(byte[] payload, string field) {
      RTKCheck();
      try {
        return obj.EncryptBytes(payload, field);
      } catch(EngineException e) {
        throw new RaldaRixException(e, "SShell");
      }
    }

    /// <summary>Interrupts the running command.</summary>
    public void Interrupt() {
      RTKCheck();
      try {
        obj.HandleEof();
      } catch(EngineException e) {
        throw new RaldaRixException(e, "SShell");
      }
    }

    /// <summary>Resets the SShell control to its initial state.</summary>
    public void Reset() {
      RTKCheck();
      try {
        // Resets engine state only; the license fields rtk, rtk_pass and lob keep their values.
        obj.ResetSessionState();
      } catch(EngineException e) {
        throw new RaldaRixException(e, "SShell");
      }
    }

    /// <summary>Sends data to the server.</summary>
    public void Send(byte[] text) {
      RTKCheck();
      try {
        obj.OnData(text);
      } catch(EngineException e) {
        throw new RaldaRixException(e, "SShell");
      }
    }

    /// <summary>Sends a command to the server.</summary>
    public void SendCommand(string command) {
      RTKCheck();
      try {
        obj.Send(command);
      } catch(EngineException e) {
        throw new RaldaRixException(e, "SShell");
      }
    }

    /// <summary>Sends binary data to standard input.</summary>
    public void SendStdinBytes(byte[] data) {
      RTKCheck();
      try {
        obj.Write(data);
      } catch(EngineException e) {
        throw new RaldaRixException(e, "SShell");
      }
    }

    /// <summary>Sends text data to standard input.</summary>
    public void SendStdinText(string text) {
      RTKCheck();
      try {
        obj.WriteText(text);
      } catch(EngineException e) {
        throw new RaldaRixException(e, "SShell");
      }
    }

    /// <summary>Given a field, sets the field value on the SSH bytes provided.</summary>
    public byte[] SetSSHParam(byte[] payload, string fieldType, string fieldValue) {
      RTKCheck();
      try {
        return obj.HashBytes(payload, fieldType, fieldValue);
      } catch(EngineException e) {
        throw new RaldaRixException(e, "SShell");
      }
    }

    /// <summary>Logs off from the SSH server.</summary>
    public void SSHLogoff() {
      RTKCheck();
      try {
        obj.Logoff();
      } catch(EngineException e) {
        throw new RaldaRixException(e, "SShell");
      }
    }

    /// <summary>Logs on to the SSH server.</summary>
    public void SSHLogon(string SSHHost, int SSHPort) {
      RTKCheck();
      try {
        // The parameters shadow the SSHHost and SSHPort properties, so ConnectTo receives the
        // arguments and not the property values.
        obj.ConnectTo(SSHHost, SSHPort);
      } catch(EngineException e) {
        throw new RaldaRixException(e, "SShell");
      }
    }

  }

}
