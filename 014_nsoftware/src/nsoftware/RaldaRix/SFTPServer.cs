/*
 * Wraps an SFTP server engine (the SftpSubsystem held in obj) as a designer-friendly .NET
 * component. The constructor seeds the engine with defaults and runs a license check. Properties
 * and methods forward to the engine and turn its EngineException into the component's public
 * exception type. Each Fire method copies its scalar arguments and the first element of each array
 * argument into a fresh event args object, then calls the subscribed handler, either directly or
 * through a SynchronizationContext post. After the handler returns, the Fire method writes its
 * changes back into those array slots, and a handler exception is reported through OnError and
 * stored on the engine rather than escaping. Public methods and most Config keys run a one-time
 * runtime license check before touching the engine.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Threading;

using nsoftware.RaldaRix;

namespace nsoftware.RaldaRix {
  /// <summary>
  /// Facade over the engine: every setting lives in obj, and this class forwards calls, converts
  /// errors and raises events. The attributes make OnSSHUserAuthRequest the designer's default
  /// event and tie LicenseManager validation to the SFTPServerExtraValues provider.
  /// </summary>
  [DefaultEvent("OnSSHUserAuthRequest")]
  [LicenseProvider(typeof(SFTPServerExtraValues))]
  public class SFTPServer : System.ComponentModel.Component, AeadCiphers.IProtocolServer {

    /// <summary>
    /// Key passed to LicenseManager.LockContext and UnlockContext. It is static, so every instance
    /// uses the same key, and UnlockContext must receive the same object that LockContext got.
    /// </summary>
    private static readonly object licenseManagerLock = new object();
    /// <summary>
    /// Static cache read first by GetHttpContext; while it is null, the lookup falls through to
    /// GetHttpContextBase.
    /// </summary>
    private static object httpCtx = null;

    /// <summary>
    /// Engine holding the server state. It is created in the constructor with this component and
    /// syncObj, and every property, public method and Fire method (GetCharset, SetEventError) goes
    /// through it.
    /// </summary>
    private AeadCiphers.SftpSubsystem obj;
    /// <summary>
    /// Lock object created before the engine and handed to it, so the engine receives the same
    /// object that InvokeEvent locks and waits on.
    /// </summary>
    private object syncObj;
    /// <summary>
    /// Target context for raising events. When it is non-null and is not the calling thread's
    /// current context, Fire methods route the handler call through InvokeEvent instead of calling
    /// it directly.
    /// </summary>
    private SynchronizationContext invoker;

    /// <summary>
    /// Returns httpCtx if set, otherwise GetHttpContextBase's result. Any exception becomes null,
    /// which sends the constructor down the plain LicenseManager.Validate path.
    /// </summary>
    static object GetHttpContext() {
      try {
        return httpCtx ?? (GetHttpContextBase());
      } catch {
        return null;
      }
    }

    /// <summary>
    /// Returns null, so GetHttpContext yields null unless httpCtx holds a value.
    /// </summary>
    static object GetHttpContextBase() {
      return null;
    }

    /// <summary>
    /// All shorter constructors chain to the (container, rtk) overload, so setup and licensing
    /// happen in one place.
    /// </summary>
    public SFTPServer() : this(null, null) { }
    public SFTPServer(string rtk) : this(null, rtk) { }
    public SFTPServer(IContainer container) : this(container, null) { }
    public SFTPServer(IContainer container, string rtk){
      // The component joins the container before any license check, so it is already registered
      // there even if the constructor later throws.
      if (container != null) container.Add(this);
      // Any EngineException from the setup calls is swallowed. The first failure skips the
      // remaining setters, which leaves those settings at whatever the engine starts with.
      try {
        syncObj = new object();
        obj = new AeadCiphers.SftpSubsystem(this, syncObj);
        obj.SetProductName("RaldaRix");
        obj.SetBuildNumber("9786");
        // These values match the DefaultValue attributes on DefaultAuthMethods, DefaultTimeout,
        // KeyboardInteractiveMessage, LocalPort, RootDirectory, SSHCompressionAlgorithms and
        // SSHEncryptionAlgorithms. The designer skips serializing a property whose value equals
        // its DefaultValue, so changing one side without the other changes what gets persisted.
        obj.SetAuthMethods("password,publickey");
        obj.SetDefaultTimeout(60);
        obj.SetKeyboardInteractiveMessage("");
        obj.SetLocalPort(22);
        obj.SetRootDirectory("");
        obj.SetCompressionAlgorithms("none,zlib");
        obj.SetEncryptionAlgorithms("aes256-ctr,aes192-ctr,aes128-ctr,3des-ctr,aes256-gcm@openssh.com,aes128-gcm@openssh.com,chacha20-poly1305@openssh.com");
      } catch(AeadCiphers.EngineException) { }
      // An explicit runtime key is stored and checked at once. RTKCheck is outside any try here,
      // so a rejected key throws out of the constructor.
      if(rtk != null) { this.rtk = rtk; RTKCheck(); }
      else if(GetHttpContext() != null && (LicenseManager.CurrentContext.UsageMode == LicenseUsageMode.Runtime)) {
        // Locking on typeof(LicenseManager) serializes this save, swap and restore of the
        // process-wide CurrentContext against other threads that do the same.
        lock (typeof(LicenseManager)) {
          // Saved so the finally block can put the caller's context back.
          LicenseContext lc = LicenseManager.CurrentContext;
          try {
            LicenseManager.CurrentContext = new AeadCiphers.RuntimeLicenseContext();
            // While the context is locked, other code cannot replace CurrentContext without this
            // key.
            LicenseManager.LockContext(licenseManagerLock);
            // The returned License is not kept on this path, so MyDispose has nothing to release
            // for it.
            LicenseManager.Validate(typeof(SFTPServer), this);
          } catch (Exception) { 
          } finally {
           // The unlock must come before the restore, because LicenseManager refuses to set
           // CurrentContext while the context is locked.
           LicenseManager.UnlockContext(licenseManagerLock);
           LicenseManager.CurrentContext = lc;
          }
        }
      } else lob = LicenseManager.Validate(typeof(SFTPServer), this);
    }

    [ParenthesizePropertyName(true)]
    [Editor("nsoftware.RaldaRix.AboutSFTPServerTypeEditor, nsoftware.RaldaRix.Design, Version=26.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
    [Description("Information about the component. Click to visit the product web page.")]
    [DefaultValue("RaldaRix 2026 - www.nsoftware.com")]
    public string About {
      // The getter returns a fixed string whatever the DefaultValue attribute says, and the empty
      // setter discards assignments, so About never changes.
      get { return "RaldaRix 2026 [Build 9786]"; }
      set { }
    }


    [Category("SFTPServer")]

  [DefaultValue("")]
    [Description("Runtime license key (derived automatically from the development license).")]
    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
    public string RuntimeLicense {
      // Returns the stored key if it is non-empty. Otherwise it asks the helper to derive one and
      // caches the result in rtk, so later reads, RTKCheck and Config use it. Helper exceptions
      // are swallowed, and an empty string is returned when nothing was found.
      get {
        if (rtk != null && rtk.Length > 0) return rtk;
        try {
          int c = 0;
          rtk = AeadCiphers.RuntimeLicenseHelper.GetRuntimeLicense(74, typeof(SFTPServer), ref c);
        } catch(Exception) { }
        if (rtk == null)
          return "";
        return rtk;
      }
      // Null and empty values are ignored and the current key is kept. "-" is non-empty, so it is
      // first stored and then cleared by the next line. For example, value "-" leaves rtk null, so
      // the next getter call asks the helper again.
      set {
        if (value != null && value.Length > 0) rtk = value;
        if (value == "-") rtk = null;
      }
    }

    /// <summary>
    /// Runtime key, null when there is none. It is set by the constructor or the setter, or cached
    /// by the getter. It is read by RTKCheck, by Config for LicenseInfo, and when enabling FIPS.
    /// </summary>
    private string rtk;
    /// <summary>
    /// True once CheckRuntimeLicense has returned without throwing for this instance.
    /// </summary>
    private bool rtk_pass;

    /// <summary>
    /// rtk_pass is set only after the helper returns, so a check that throws is retried on the next
    /// public call. After one pass, every later call costs only this flag test, and a key assigned
    /// afterwards is not checked again.
    /// </summary>
    private void RTKCheck() {
      if (!rtk_pass) { AeadCiphers.RuntimeLicenseHelper.CheckRuntimeLicense(74, typeof(SFTPServer), rtk); rtk_pass = true; }
    }


    /// <summary>
    /// License returned by LicenseManager.Validate on the plain constructor path; it is null on the
    /// explicit-key and HTTP-context paths.
    /// </summary>
    private System.ComponentModel.License lob;

    /// <summary>
    /// Releases the license first and clears lob so a repeated dispose skips it, then disposes the
    /// engine.
    /// </summary>
    private void MyDispose() {
      if(lob != null) {
        lob.Dispose();
        lob = null;
      }
      if(obj != null) {
        obj.Dispose();
      }
    }

    /// <summary>
    /// base.Dispose runs in the finally block, so Component's own teardown (container removal,
    /// Disposed event) still happens if releasing the license or the engine throws.
    /// </summary>
    protected override void Dispose(bool disposing) {
      try {
        MyDispose();
      } finally {
        base.Dispose(disposing);
      }
    }
   // begin events
    [Description("Fired immediately after a connection completes (or fails).")]
    public event OnConnectedHandler OnConnected;
    public delegate void OnConnectedHandler(object sender, SFTPServerConnectedEventArgs e);

    /// <summary>
    /// Raises OnConnected. The four cert arrays are in/out slots: element 0 seeds the args and
    /// receives the handler's value afterwards. Each array needs at least one element, because a
    /// null or empty array throws at its read below, outside the try, and that exception reaches
    /// the caller. With no subscriber, nothing is read or written, and the arrays keep their
    /// values.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    public void FireConnected(string connectionId, int statusCode, string description, int[] certStoreType, string[] certStore, string[] certPassword, string[] certSubject) {
      // The args are built only when a handler is attached.
      if (OnConnected != null) {
        SFTPServerConnectedEventArgs e = new SFTPServerConnectedEventArgs();
        // Each args object is given the engine's current charset at the time of the raise.
        e.Charset = obj.GetCharset();
        e._ConnectionId = connectionId;
        e._StatusCode = statusCode;
        e._Description = description;
        e._CertStoreType = certStoreType[0];
        e._CertStore = certStore[0];
        e._CertPassword = certPassword[0];
        e._CertSubject = certSubject[0];
        try {
          // Marshal only when an invoker is set and differs from the current context. This avoids
          // posting to, and then waiting on, the context this thread is already running; with a
          // single-threaded context that wait could not finish.
          if (invoker != null && !object.ReferenceEquals(invoker, SynchronizationContext.Current))
              InvokeEvent(OnConnected, e);
          else
            OnConnected(this, e);
        } catch(Exception E) {
          // A handler exception is wrapped with code -1 and its message, and it never escapes the
          // Fire method. The copy-back below still runs and passes on whatever the handler set
          // before it threw.
          AeadCiphers.EngineException ce = new AeadCiphers.EngineException(E, -1, "An unhandled error occurred in the Connected event handler: " + E.Message);
          // OnError subscribers hear about the failure first, then the engine stores the exception
          // through SetEventError.
          ReportEventError(ce);
          obj.SetEventError(ce);
        }
        // The copy-back into the caller's arrays is how the handler's choices reach the caller.
        certStoreType[0] = e._CertStoreType;
        certStore[0] = e._CertStore;
        certPassword[0] = e._CertPassword;
        certSubject[0] = e._CertSubject;
      }
    }

    [Description("This event is fired when a request for connection comes from a remote host.")]
    public event OnConnectionRequestHandler OnConnectionRequest;
    public delegate void OnConnectionRequestHandler(object sender, SFTPServerConnectionRequestEventArgs e);

    /// <summary>
    /// accept[0] is both the proposed answer and the result. If the handler leaves _Accept
    /// unchanged, the incoming value is written back as it was; if the handler sets it to false,
    /// accept[0] becomes false.
    /// </summary>
    [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
    public void FireConnectionRequest(string address, int port, bool[] accept) {
      if (OnConnectionRequest != null) {
        SFTPServerConnectionRequestEventArgs e = new SFTPServerConnectionRequestEventArgs();
        e.Charset = obj.GetCharset();
        e._Address = address;
        e._Port = port;
        e._Accept = accept[0];
        try {
          if (invoker != null && !object.ReferenceEquals(invoker, SynchronizationContext.Current))
              InvokeEvent(OnConnectionRequest, e);
          else
            OnConnectionRequest(this, e);
        } catch(Exception E) {
          AeadCiphers.EngineException ce = new AeadCiphers.EngineException(E, -1, "An unhandled error occurred in the ConnectionRequest event handler: " + E.Message);
          ReportEventError(ce);
          obj.SetEventError(ce);
        }
        accept[0] = e._Accept;
      }
    }

    [Description("Fired when a client wants to create a new directory.")]
    public event OnDirCreateHandler OnDirCreate;
    public delegate void OnDirCreateHandler(object sender, SFTPServerDirCreateEventArgs e);

    /// <summary>
    /// All file attributes go in by value, so handler edits to them are not returned; statusCode[0]
    /// is the only value copied back. beforeExec is passed through as given.
    /// </summary>
    [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
    public void FireDirCreate(string connectionId, string user, string path, int fileType, long fileSize, string fileOwner, string fileGroup, int filePermissions, long fileATime, long fileCreateTime, long fileMTime, int fileAttribBits, int fileAttribBitsValid, string otherAttributes, bool beforeExec, int[] statusCode) {
      if (OnDirCreate != null) {
        SFTPServerDirCreateEventArgs e = new SFTPServerDirCreateEventArgs();
        e.Charset = obj.GetCharset();
        e._ConnectionId = connectionId;
        e._User = user;
        e._Path = path;
        e._FileType = fileType;
        e._FileSize = fileSize;
        e._FileOwner = fileOwner;
        e._FileGroup = fileGroup;
        e._FilePermissions = filePermissions;
        e._FileATime = fileATime;
        e._FileCreateTime = fileCreateTime;
        e._FileMTime = fileMTime;
        e._FileAttribBits = fileAttribBits;
        e._FileAttribBitsValid = fileAttribBitsValid;
        e._OtherAttributes = otherAttributes;
        e._BeforeExec = beforeExec;
        e._StatusCode = statusCode[0];
        try {
          if (invoker != null && !object.ReferenceEquals(invoker, SynchronizationContext.Current))
              InvokeEvent(OnDirCreate, e);
          else
            OnDirCreate(this, e);
        } catch(Exception E) {
          AeadCiphers.EngineException ce = new AeadCiphers.EngineException(E, -1, "An unhandled error occurred in the DirCreate event handler: " + E.Message);
          ReportEventError(ce);
          obj.SetEventError(ce);
        }
        statusCode[0] = e._StatusCode;
      }
    }

    [Description("Fired when a client attempts to open a directory for listing.")]
    public event OnDirListHandler OnDirList;
    public delegate void OnDirListHandler(object sender, SFTPServerDirListEventArgs e);

    /// <summary>
    /// statusCode[0] is the only in/out slot; the handler sees the connection, user, path and
    /// beforeExec flag.
    /// </summary>
    [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
    public void FireDirList(string connectionId, string user, string path, bool beforeExec, int[] statusCode) {
      if (OnDirList != null) {
        SFTPServerDirListEventArgs e = new SFTPServerDirListEventArgs();
        e.Charset = obj.GetCharset();
        e._ConnectionId = connectionId;
        e._User = user;
        e._Path = path;
        e._BeforeExec = beforeExec;
        e._StatusCode = statusCode[0];
        try {
          if (invoker != null && !object.ReferenceEquals(invoker, SynchronizationContext.Current))
              InvokeEvent(OnDirList, e);
          else
            OnDirList(this, e);
        } catch(Exception E) {
          AeadCiphers.EngineException ce = new AeadCiphers.EngineException(E, -1, "An unhandled error occurred in the DirList event handler: " + E.Message);
          ReportEventError(ce);
          obj.SetEventError(ce);
        }
        statusCode[0] = e._StatusCode;
      }
    }

    [Description("Fired when a client wants to delete a directory.")]
    public event OnDirRemoveHandler OnDirRemove;
    public delegate void OnDirRemoveHandler(object sender, SFTPServerDirRemoveEventArgs e);

    /// <summary>
    /// Same shape as FireDirList: statusCode[0] seeds the args and receives the handler's value.
    /// </summary>
    [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
    public void FireDirRemove(string connectionId, string user, string path, bool beforeExec, int[] statusCode) {
      if (OnDirRemove != null) {
        SFTPServerDirRemoveEventArgs e = new SFTPServerDirRemoveEventArgs();
        e.Charset = obj.GetCharset();
        e._ConnectionId = connectionId;
        e._User = user;
        e._Path = path;
        e._BeforeExec = beforeExec;
        e._StatusCode = statusCode[0];
        try {
          if (invoker != null && !object.ReferenceEquals(invoker, SynchronizationContext.Current))
              InvokeEvent(OnDirRemove, e);
          else
            OnDirRemove(this, e);
        } catch(Exception E) {
          AeadCiphers.EngineException ce = new AeadCiphers.EngineException(E, -1, "An unhandled error occurred in the DirRemove event handler: " + E.Message);
          ReportEventError(ce);
          obj.SetEventError(ce);
        }
        statusCode[0] = e._StatusCode;
      }
    }

    [Description("This event is fired when a connection is closed.")]
    public event OnDisconnectedHandler OnDisconnected;
    public delegate void OnDisconnectedHandler(object sender, SFTPServerDisconnectedEventArgs e);

    /// <summary>
    /// There are no array parameters, so nothing flows back; statusCode and description are inputs
    /// only.
    /// </summary>
    [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
    public void FireDisconnected(string connectionId, int statusCode, string description) {
      if (OnDisconnected != null) {
        SFTPServerDisconnectedEventArgs e = new SFTPServerDisconnectedEventArgs();
        e.Charset = obj.GetCharset();
        e._ConnectionId = connectionId;
        e._StatusCode = statusCode;
        e._Description = description;
        try {
          if (invoker != null && !object.ReferenceEquals(invoker, SynchronizationContext.Current))
              InvokeEvent(OnDisconnected, e);
          else
            OnDisconnected(this, e);
        } catch(Exception E) {
          AeadCiphers.EngineException ce = new AeadCiphers.EngineException(E, -1, "An unhandled error occurred in the Disconnected event handler: " + E.Message);
          ReportEventError(ce);
          obj.SetEventError(ce);
        }
      }
    }

    [Description("Fired when errors occur during data delivery.")]
    public event OnErrorHandler OnError;
    public delegate void OnErrorHandler(object sender, SFTPServerErrorEventArgs e);

    /// <summary>
    /// Raised for the error passed in. Failures of other events' handlers reach OnError through
    /// ReportEventError instead.
    /// </summary>
    [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
    public void FireError(string connectionId, int errorCode, string description) {
      if (OnError != null) {
        SFTPServerErrorEventArgs e = new SFTPServerErrorEventArgs();
        e.Charset = obj.GetCharset();
        e._ConnectionId = connectionId;
        e._ErrorCode = errorCode;
        e._Description = description;
        try {
          if (invoker != null && !object.ReferenceEquals(invoker, SynchronizationContext.Current))
              InvokeEvent(OnError, e);
          else
            OnError(this, e);
        } catch(Exception E) {
          AeadCiphers.EngineException ce = new AeadCiphers.EngineException(E, -1, "An unhandled error occurred in the Error event handler: " + E.Message);
          // No ReportEventError call here, because it would call OnError again for a failure
          // inside OnError itself. The wrapped exception goes only to SetEventError.
          obj.SetEventError(ce);
        }
      }
    }

    [Description("Fired when a client attempts to close an open file or directory handle.")]
    public event OnFileCloseHandler OnFileClose;
    public delegate void OnFileCloseHandler(object sender, SFTPServerFileCloseEventArgs e);

    /// <summary>
    /// statusCode[0] is the only in/out slot; path and handle are inputs.
    /// </summary>
    [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
    public void FireFileClose(string connectionId, string user, string path, string handle, int[] statusCode) {
      if (OnFileClose != null) {
        SFTPServerFileCloseEventArgs e = new SFTPServerFileCloseEventArgs();
        e.Charset = obj.GetCharset();
        e._ConnectionId = connectionId;
        e._User = user;
        e._Path = path;
        e._Handle = handle;
        e._StatusCode = statusCode[0];
        try {
          if (invoker != null && !object.ReferenceEquals(invoker, SynchronizationContext.Current))
              InvokeEvent(OnFileClose, e);
          else
            OnFileClose(this, e);
        } catch(Exception E) {
          AeadCiphers.EngineException ce = new AeadCiphers.EngineException(E, -1, "An unhandled error occurred in the FileClose event handler: " + E.Message);
          ReportEventError(ce);
          obj.SetEventError(ce);
        }
        statusCode[0] = e._StatusCode;
      }
    }

    [Description("Fired when a client wants to open or create a file.")]
    public event OnFileOpenHandler OnFileOpen;
    public delegate void OnFileOpenHandler(object sender, SFTPServerFileOpenEventArgs e);

    /// <summary>
    /// There are two in/out slots, handle[0] and statusCode[0], so a handler can supply or replace
    /// the handle string here. FireFileRead, FireFileWrite and FireFileClose later receive a handle
    /// as a plain input and cannot change it.
    /// </summary>
    [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
    public void FireFileOpen(string connectionId, string user, string path, int desiredAccess, int flags, int fileType, long fileSize, string fileOwner, string fileGroup, int filePermissions, long fileATime, long fileCreateTime, long fileMTime, int fileAttribBits, int fileAttribBitsValid, string otherAttributes, string[] handle, bool beforeExec, int[] statusCode) {
      if (OnFileOpen != null) {
        SFTPServerFileOpenEventArgs e = new SFTPServerFileOpenEventArgs();
        e.Charset = obj.GetCharset();
        e._ConnectionId = connectionId;
        e._User = user;
        e._Path = path;
        e._DesiredAccess = desiredAccess;
        e._Flags = flags;
        e._FileType = fileType;
        e._FileSize = fileSize;
        e._FileOwner = fileOwner;
        e._FileGroup = fileGroup;
        e._FilePermissions = filePermissions;
        e._FileATime = fileATime;
        e._FileCreateTime = fileCreateTime;
        e._FileMTime = fileMTime;
        e._FileAttribBits = fileAttribBits;
        e._FileAttribBitsValid = fileAttribBitsValid;
        e._OtherAttributes = otherAttributes;
        e._Handle = handle[0];
        e._BeforeExec = beforeExec;
        e._StatusCode = statusCode[0];
        try {
          if (invoker != null && !object.ReferenceEquals(invoker, SynchronizationContext.Current))
              InvokeEvent(OnFileOpen, e);
          else
            OnFileOpen(this, e);
        } catch(Exception E) {
          AeadCiphers.EngineException ce = new AeadCiphers.EngineException(E, -1, "An unhandled error occurred in the FileOpen event handler: " + E.Message);
          ReportEventError(ce);
          obj.SetEventError(ce);
        }
        // handle[0] is copied back before statusCode[0], and both are written even if the handler
        // threw.
        handle[0] = e._Handle;
        statusCode[0] = e._StatusCode;
      }
    }

    [Description("Fired when a client wants to read from an open file.")]
    public event OnFileReadHandler OnFileRead;
    public delegate void OnFileReadHandler(object sender, SFTPServerFileReadEventArgs e);

    /// <summary>
    /// fileOffset and length arrive by value, and no data buffer passes through these args.
    /// statusCode[0] is the only value returned.
    /// </summary>
    [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
    public void FireFileRead(string connectionId, string user, string handle, long fileOffset, int length, int[] statusCode) {
      if (OnFileRead != null) {
        SFTPServerFileReadEventArgs e = new SFTPServerFileReadEventArgs();
        e.Charset = obj.GetCharset();
        e._ConnectionId = connectionId;
        e._User = user;
        e._Handle = handle;
        e._FileOffset = fileOffset;
        e._Length = length;
        e._StatusCode = statusCode[0];
        try {
          if (invoker != null && !object.ReferenceEquals(invoker, SynchronizationContext.Current))
              InvokeEvent(OnFileRead, e);
          else
            OnFileRead(this, e);
        } catch(Exception E) {
          AeadCiphers.EngineException ce = new AeadCiphers.EngineException(E, -1, "An unhandled error occurred in the FileRead event handler: " + E.Message);
          ReportEventError(ce);
          obj.SetEventError(ce);
        }
        statusCode[0] = e._StatusCode;
      }
    }

    [Description("Fired when a client wants to delete a file.")]
    public event OnFileRemoveHandler OnFileRemove;
    public delegate void OnFileRemoveHandler(object sender, SFTPServerFileRemoveEventArgs e);

    /// <summary>
    /// Same shape as FireDirRemove, with statusCode[0] as the only in/out slot.
    /// </summary>
    [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
    public void FireFileRemove(string connectionId, string user, string path, bool beforeExec, int[] statusCode) {
      if (OnFileRemove != null) {
        SFTPServerFileRemoveEventArgs e = new SFTPServerFileRemoveEventArgs();
        e.Charset = obj.GetCharset();
        e._ConnectionId = connectionId;
        e._User = user;
        e._Path = path;
        e._BeforeExec = beforeExec;
        e._StatusCode = statusCode[0];
        try {
          if (invoker != null && !object.ReferenceEquals(invoker, SynchronizationContext.Current))
              InvokeEvent(OnFileRemove, e);
          else
            OnFileRemove(this, e);
        } catch(Exception E) {
          AeadCiphers.EngineException ce = new AeadCiphers.EngineException(E, -1, "An unhandled error occurred in the FileRemove event handler: " + E.Message);
          ReportEventError(ce);
          obj.SetEventError(ce);
        }
        statusCode[0] = e._StatusCode;
      }
    }

    [Description("Fired when a client wants to rename a file.")]
    public event OnFileRenameHandler OnFileRename;
    public delegate void OnFileRenameHandler(object sender, SFTPServerFileRenameEventArgs e);

    /// <summary>
    /// newPath and flags are inputs; only statusCode[0] is returned.
    /// </summary>
    [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
    public void FireFileRename(string connectionId, string user, string path, string newPath, int flags, bool beforeExec, int[] statusCode) {
      if (OnFileRename != null) {
        SFTPServerFileRenameEventArgs e = new SFTPServerFileRenameEventArgs();
        e.Charset = obj.GetCharset();
        e._ConnectionId = connectionId;
        e._User = user;
        e._Path = path;
        e._NewPath = newPath;
        e._Flags = flags;
        e._BeforeExec = beforeExec;
        e._StatusCode = statusCode[0];
        try {
          if (invoker != null && !object.ReferenceEquals(invoker, SynchronizationContext.Current))
              InvokeEvent(OnFileRename, e);
          else
            OnFileRename(this, e);
        } catch(Exception E) {
          AeadCiphers.EngineException ce = new AeadCiphers.EngineException(E, -1, "An unhandled error occurred in the FileRename event handler: " + E.Message);
          ReportEventError(ce);
          obj.SetEventError(ce);
        }
        statusCode[0] = e._StatusCode;
      }
    }

    [Description("Fired when a client wants to write to an open file.")]
    public event OnFileWriteHandler OnFileWrite;
    public delegate void OnFileWriteHandler(object sender, SFTPServerFileWriteEventArgs e);

    /// <summary>
    /// Unlike FireFileRead there is no length argument. handle, fileOffset and beforeExec are
    /// inputs, and statusCode[0] is returned.
    /// </summary>
    [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
    public void FireFileWrite(string connectionId, string user, string handle, long fileOffset, bool beforeExec, int[] statusCode) {
      if (OnFileWrite != null) {
        SFTPServerFileWriteEventArgs e = new SFTPServerFileWriteEventArgs();
        e.Charset = obj.GetCharset();
        e._ConnectionId = connectionId;
        e._User = user;
        e._Handle = handle;
        e._FileOffset = fileOffset;
        e._BeforeExec = beforeExec;
        e._StatusCode = statusCode[0];
        try {
          if (invoker != null && !object.ReferenceEquals(invoker, SynchronizationContext.Current))
              InvokeEvent(OnFileWrite, e);
          else
            OnFileWrite(this, e);
        } catch(Exception E) {
          AeadCiphers.EngineException ce = new AeadCiphers.EngineException(E, -1, "An unhandled error occurred in the FileWrite event handler: " + E.Message);
          ReportEventError(ce);
          obj.SetEventError(ce);
        }
        statusCode[0] = e._StatusCode;
      }
    }

    [Description("Fired when a client needs to get file information.")]
    public event OnGetAttributesHandler OnGetAttributes;
    public delegate void OnGetAttributesHandler(object sender, SFTPServerGetAttributesEventArgs e);

    /// <summary>
    /// Every attribute is an in/out slot: element 0 of each array seeds the args. After the
    /// handler, all eleven attribute values plus statusCode are written back, which lets a handler
    /// supply the attributes for path. flags arrives by value.
    /// </summary>
    [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
    public void FireGetAttributes(string connectionId, string user, string path, int flags, int[] fileType, long[] fileSize, string[] fileOwner, string[] fileGroup, int[] filePermissions, long[] fileATime, long[] fileCreateTime, long[] fileMTime, int[] fileAttribBits, int[] fileAttribBitsValid, string[] otherAttributes, int[] statusCode) {
      if (OnGetAttributes != null) {
        SFTPServerGetAttributesEventArgs e = new SFTPServerGetAttributesEventArgs();
        e.Charset = obj.GetCharset();
        e._ConnectionId = connectionId;
        e._User = user;
        e._Path = path;
        e._Flags = flags;
        e._FileType = fileType[0];
        e._FileSize = fileSize[0];
        e._FileOwner = fileOwner[0];
        e._FileGroup = fileGroup[0];
        e._FilePermissions = filePermissions[0];
        e._FileATime = fileATime[0];
        e._FileCreateTime = fileCreateTime[0];
        e._FileMTime = fileMTime[0];
        e._FileAttribBits = fileAttribBits[0];
        e._FileAttribBitsValid = fileAttribBitsValid[0];
        e._OtherAttributes = otherAttributes[0];
        e._StatusCode = statusCode[0];
        try {
          if (invoker != null && !object.ReferenceEquals(invoker, SynchronizationContext.Current))
              InvokeEvent(OnGetAttributes, e);
          else
            OnGetAttributes(this, e);
        } catch(Exception E) {
          AeadCiphers.EngineException ce = new AeadCiphers.EngineException(E, -1, "An unhandled error occurred in the GetAttributes event handler: " + E.Message);
          ReportEventError(ce);
          obj.SetEventError(ce);
        }
        // Written back even when the handler threw, so any values it set before failing are
        // returned.
        fileType[0] = e._FileType;
        fileSize[0] = e._FileSize;
        fileOwner[0] = e._FileOwner;
        fileGroup[0] = e._FileGroup;
        filePermissions[0] = e._FilePermissions;
        fileATime[0] = e._FileATime;
        fileCreateTime[0] = e._FileCreateTime;
        fileMTime[0] = e._FileMTime;
        fileAttribBits[0] = e._FileAttribBits;
        fileAttribBitsValid[0] = e._FileAttribBitsValid;
        otherAttributes[0] = e._OtherAttributes;
        statusCode[0] = e._StatusCode;
      }
    }

    [Description("Fired once for each log message.")]
    public event OnLogHandler OnLog;
    public delegate void OnLogHandler(object sender, SFTPServerLogEventArgs e);

    /// <summary>
    /// Inputs only, and nothing is returned. A failing log handler still goes through
    /// ReportEventError, so OnError hears about it.
    /// </summary>
    [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
    public void FireLog(string connectionId, int logLevel, string message, string logType) {
      if (OnLog != null) {
        SFTPServerLogEventArgs e = new SFTPServerLogEventArgs();
        e.Charset = obj.GetCharset();
        e._ConnectionId = connectionId;
        e._LogLevel = logLevel;
        e._Message = message;
        e._LogType = logType;
        try {
          if (invoker != null && !object.ReferenceEquals(invoker, SynchronizationContext.Current))
              InvokeEvent(OnLog, e);
          else
            OnLog(this, e);
        } catch(Exception E) {
          AeadCiphers.EngineException ce = new AeadCiphers.EngineException(E, -1, "An unhandled error occurred in the Log event handler: " + E.Message);
          ReportEventError(ce);
          obj.SetEventError(ce);
        }
      }
    }

    [Description("Fired when a client attempts to canonicalize a path.")]
    public event OnResolvePathHandler OnResolvePath;
    public delegate void OnResolvePathHandler(object sender, SFTPServerResolvePathEventArgs e);

    /// <summary>
    /// realPath[0] and statusCode[0] are in/out; originalPath and controlFlags are inputs. For
    /// example, if realPath[0] arrives holding a path and the handler does not touch it, that same
    /// value is written back.
    /// </summary>
    [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
    public void FireResolvePath(string connectionId, string user, string originalPath, int controlFlags, string[] realPath, int[] statusCode) {
      if (OnResolvePath != null) {
        SFTPServerResolvePathEventArgs e = new SFTPServerResolvePathEventArgs();
        e.Charset = obj.GetCharset();
        e._ConnectionId = connectionId;
        e._User = user;
        e._OriginalPath = originalPath;
        e._ControlFlags = controlFlags;
        e._RealPath = realPath[0];
        e._StatusCode = statusCode[0];
        try {
          if (invoker != null && !object.ReferenceEquals(invoker, SynchronizationContext.Current))
              InvokeEvent(OnResolvePath, e);
          else
            OnResolvePath(this, e);
        } catch(Exception E) {
          AeadCiphers.EngineException ce = new AeadCiphers.EngineException(E, -1, "An unhandled error occurred in the ResolvePath event handler: " + E.Message);
          ReportEventError(ce);
          obj.SetEventError(ce);
        }
        realPath[0] = e._RealPath;
        statusCode[0] = e._StatusCode;
      }
    }

    [Description("Fired when a client attempts to set file or directory attributes.")]
    public event OnSetAttributesHandler OnSetAttributes;
    public delegate void OnSetAttributesHandler(object sender, SFTPServerSetAttributesEventArgs e);

    /// <summary>
    /// Mirrors FireDirCreate: the new attribute values arrive by value, and only statusCode[0] is
    /// returned.
    /// </summary>
    [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
    public void FireSetAttributes(string connectionId, string user, string path, int fileType, long fileSize, string fileOwner, string fileGroup, int filePermissions, long fileATime, long fileCreateTime, long fileMTime, int fileAttribBits, int fileAttribBitsValid, string otherAttributes, bool beforeExec, int[] statusCode) {
      if (OnSetAttributes != null) {
        SFTPServerSetAttributesEventArgs e = new SFTPServerSetAttributesEventArgs();
        e.Charset = obj.GetCharset();
        e._ConnectionId = connectionId;
        e._User = user;
        e._Path = path;
        e._FileType = fileType;
        e._FileSize = fileSize;
        e._FileOwner = fileOwner;
        e._FileGroup = fileGroup;
        e._FilePermissions = filePermissions;
        e._FileATime = fileATime;
        e._FileCreateTime = fileCreateTime;
        e._FileMTime = fileMTime;
        e._FileAttribBits = fileAttribBits;
        e._FileAttribBitsValid = fileAttribBitsValid;
        e._OtherAttributes = otherAttributes;
        e._BeforeExec = beforeExec;
        e._StatusCode = statusCode[0];
        try {
          if (invoker != null && !object.ReferenceEquals(invoker, SynchronizationContext.Current))
              InvokeEvent(OnSetAttributes, e);
          else
            OnSetAttributes(this, e);
        } catch(Exception E) {
          AeadCiphers.EngineException ce = new AeadCiphers.EngineException(E, -1, "An unhandled error occurred in the SetAttributes event handler: " + E.Message);
          ReportEventError(ce);
          obj.SetEventError(ce);
        }
        statusCode[0] = e._StatusCode;
      }
    }

    [Description("Fired to track the progress of the secure connection.")]
    public event OnSSHStatusHandler OnSSHStatus;
    public delegate void OnSSHStatusHandler(object sender, SFTPServerSSHStatusEventArgs e);

    /// <summary>
    /// Inputs only; nothing is copied back.
    /// </summary>
    [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
    public void FireSSHStatus(string connectionId, string message) {
      if (OnSSHStatus != null) {
        SFTPServerSSHStatusEventArgs e = new SFTPServerSSHStatusEventArgs();
        e.Charset = obj.GetCharset();
        e._ConnectionId = connectionId;
        e._Message = message;
        try {
          if (invoker != null && !object.ReferenceEquals(invoker, SynchronizationContext.Current))
              InvokeEvent(OnSSHStatus, e);
          else
            OnSSHStatus(this, e);
        } catch(Exception E) {
          AeadCiphers.EngineException ce = new AeadCiphers.EngineException(E, -1, "An unhandled error occurred in the SSHStatus event handler: " + E.Message);
          ReportEventError(ce);
          obj.SetEventError(ce);
        }
      }
    }

    [Description("Fired when a client attempts to authenticate a connection.")]
    public event OnSSHUserAuthRequestHandler OnSSHUserAuthRequest;
    public delegate void OnSSHUserAuthRequestHandler(object sender, SFTPServerSSHUserAuthRequestEventArgs e);

    /// <summary>
    /// There are four in/out slots: accept, partialSuccess, availableMethods and homeDir.
    /// keyAlgorithm and the other strings are inputs. All four slots are copied back after the
    /// handler, even if it threw.
    /// </summary>
    [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
    public void FireSSHUserAuthRequest(string connectionId, string user, string service, string authMethod, string authParam, bool[] accept, bool[] partialSuccess, string[] availableMethods, string[] homeDir, string keyAlgorithm) {
      if (OnSSHUserAuthRequest != null) {
        SFTPServerSSHUserAuthRequestEventArgs e = new SFTPServerSSHUserAuthRequestEventArgs();
        e.Charset = obj.GetCharset();
        e._ConnectionId = connectionId;
        e._User = user;
        e._Service = service;
        e._AuthMethod = authMethod;
        e._AuthParam = authParam;
        e._Accept = accept[0];
        e._PartialSuccess = partialSuccess[0];
        e._AvailableMethods = availableMethods[0];
        e._HomeDir = homeDir[0];
        e._KeyAlgorithm = keyAlgorithm;
        try {
          if (invoker != null && !object.ReferenceEquals(invoker, SynchronizationContext.Current))
              InvokeEvent(OnSSHUserAuthRequest, e);
          else
            OnSSHUserAuthRequest(this, e);
        } catch(Exception E) {
          AeadCiphers.EngineException ce = new AeadCiphers.EngineException(E, -1, "An unhandled error occurred in the SSHUserAuthRequest event handler: " + E.Message);
          ReportEventError(ce);
          obj.SetEventError(ce);
        }
        accept[0] = e._Accept;
        partialSuccess[0] = e._PartialSuccess;
        availableMethods[0] = e._AvailableMethods;
        homeDir[0] = e._HomeDir;
      }
    }


    // end events


    private void ReportEventError(AeadCiphers.EngineException ce) {
      // Calls OnError synchronously on the current thread, with no invoker check, no ConnectionId
      // and no Charset. There is also no try, so an exception from an OnError handler here leaves
      // the Fire method's catch block and reaches its caller, skipping SetEventError and the
      // copy-back.
      if (OnError != null) {
        SFTPServerErrorEventArgs e = new SFTPServerErrorEventArgs();
        e._ErrorCode = ce.GetCode();
        e._Description = ce.GetDescription();
        OnError(this, e);
      }
    }


    /// <summary>If set to a valid Control, all event calls are synchronized through it.</summary>
    [Description("If set to a valid Control, all event calls are synchronized through it.")]
    [DefaultValue(null)]
    [Browsable(true)]

    public SynchronizationContext InvokeThrough {
      // Both accessors throw unconditionally, so no event context can be set or read through this
      // property on this target.
      get { throw new RaldaRixException("InvokeThrough is not supported in net6.0", null, "SFTPServer"); }
      set { throw new RaldaRixException("InvokeThrough is not supported in net6.0", null, "SFTPServer"); }
    }

    /// <summary>
    /// Posts the handler call to invoker and blocks the calling thread, holding syncObj, until the
    /// posted callback sets finished. The finally block sets the flag even when the handler throws,
    /// so the wait still ends. That exception, wrapped by DynamicInvoke in
    /// TargetInvocationException, is raised on the invoker's side and does not come back here, so
    /// the Fire method's catch never sees it.
    /// </summary>
    private void InvokeEvent(Delegate onEventDelegate, object onEventArgs) {
      bool finished = false;
      lock (syncObj) {
        invoker.Post((obj) => {
          try {
            onEventDelegate.DynamicInvoke(new object[] { this, onEventArgs });
          } finally {
            finished = true;
          }
        }, null);
        // Polls the flag, calling ThreadWaiter.Wait on syncObj with 10 between checks. The Fire
        // method reads the args only after this loop, so it sees what the handler wrote.
        while (!finished)
          AeadCiphers.ThreadWaiter.Wait(syncObj, 10);
      }
    }

    /// <summary>Gets or sets an object that can be used to synchronize access to this component.</summary>
    [Description("Gets or sets an object that can be used to synchronize access to this component.")]
    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public object SyncRoot {
      // Unlike the other properties, engine exceptions here are not converted to the public
      // exception type.
      get {
        return obj.GetSyncRoot();
      }
      set {
        obj.SetSyncRoot(value);
      }
    }


/// <summary>
/// This property includes the maximum number of pending connections maintained by the Transmission Control Protocol (TCP)/IP subsystem.
/// </summary>
    [Category("SFTPServer")]
    [Description("This property includes the maximum number of pending connections maintained by the Transmission Control Protocol (TCP)/IP subsystem.")]
    [DefaultValue(5)]
    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int ConnectionBacklog {
      // Each accessor converts EngineException to RaldaRixException, so callers see only the
      // public exception type.
      get {
        try {
          return obj.GetConnectionBacklog();
        }
        catch(AeadCiphers.EngineException e) {
          throw new RaldaRixException(e, "SFTPServer");
        }
      }
      set {
        try {
          obj.SetConnectionBacklog(value);
        }
        catch(AeadCiphers.EngineException e) {
          throw new RaldaRixException(e, "SFTPServer");
        }
      }
    }

/// <summary>
/// The collection of currently connected secure file transfer protocol (SFTP) clients.
/// </summary>
    [Category("SFTPServer")]
    [Description("The collection of currently connected secure file transfer protocol (SFTP) clients.")]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    [Browsable(true)]
    public SFTPConnectionMap Connections {
      get {
        try {
          // Every read builds a new SFTPConnectionMap wrapper around the engine's connections.
          return new SFTPConnectionMap(obj.GetConnections());
        }
        catch(AeadCiphers.EngineException e) {
          throw new RaldaRixException(e, "SFTPServer");
        }
      }
    }

/// <summary>
/// The supported authentication methods.
/// </summary>
    [Category("SFTPServer")]
    [Description("The supported authentication methods.")]
    [DefaultValue("password,publickey")]
    [Browsable(true)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    public string DefaultAuthMethods {
      get {
        try {
          return obj.GetAuthMethods();
        }
        catch(AeadCiphers.EngineException e) {
          throw new RaldaRixException(e, "SFTPServer");
        }
      }
      set {
        try {
          obj.SetAuthMethods(value);
        }
        catch(AeadCiphers.EngineException e) {
          throw new RaldaRixException(e, "SFTPServer");
        }
      }
    }

/// <summary>
/// The initial timeout value to be used by incoming connections.
/// </summary>
    [Category("SFTPServer")]
    [Description("The initial timeout value to be used by incoming connections.")]
    [DefaultValue(60)]
    [Browsable(true)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    public int DefaultTimeout {
      get {
        try {
          return obj.GetDefaultTimeout();
        }
        catch(AeadCiphers.EngineException e) {
          throw new RaldaRixException(e, "SFTPServer");
        }
      }
      set {
        try {
          obj.SetDefaultTimeout(value);
        }
        catch(AeadCiphers.EngineException e) {
          throw new RaldaRixException(e, "SFTPServer");
        }
      }
    }

/// <summary>
/// The instructions to send to the client during keyboard-interactive authentication.
/// </summary>
    [Category("SFTPServer")]
    [Description("The instructions to send to the client during keyboard-interactive authentication.")]
    [DefaultValue("")]
    [Browsable(true)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    public string KeyboardInteractiveMessage {
      get {
        try {
          return obj.GetKeyboardInteractiveMessage();
        }
        catch(AeadCiphers.EngineException e) {
          throw new RaldaRixException(e, "SFTPServer");
        }
      }
      set {
        try {
          obj.SetKeyboardInteractiveMessage(value);
        }
        catch(AeadCiphers.EngineException e) {
          throw new RaldaRixException(e, "SFTPServer");
        }
      }
    }

/// <summary>
/// A collection of prompts to present to the user during keyboard-interactive authentication.
/// </summary>
    [Category("SFTPServer")]
    [Description("A collection of prompts to present to the user during keyboard-interactive authentication.")]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
    [Browsable(true)]
    public SSHPromptList KeyboardInteractivePrompts {
      get {
        try {
          return new SSHPromptList(obj.GetSessionList(), false);
        }
        catch(AeadCiphers.EngineException e) {
          throw new RaldaRixException(e, "SFTPServer");
        }
      }
    }

/// <summary>
/// This property indicates whether the component is listening for incoming connections on LocalPort.
/// </summary>
    [Category("SFTPServer")]
    [Description("This property indicates whether the component is listening for incoming connections on LocalPort.")]
    [DefaultValue(false)]
    [ReadOnly(true)]
    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool Listening {
      get {
        try {
          // Read-only: each read asks the engine for its current state, and there is no setter.
          return obj.IsListening();
        }
        catch(AeadCiphers.EngineException e) {
          throw new RaldaRixException(e, "SFTPServer");
        }
      }
    }

/// <summary>
/// The name of the local host or user-assigned IP interface through which connections are initiated or accepted.
/// </summary>
    [Category("SFTPServer")]
    [Description("The name of the local host or user-assigned IP interface through which connections are initiated or accepted.")]
    [DefaultValue("")]
    [Browsable(true)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string LocalHost {
      get {
        try {
          return obj.GetLocalHost();
        }
        catch(AeadCiphers.EngineException e) {
          throw new RaldaRixException(e, "SFTPServer");
        }
      }
      set {
        try {
          obj.SetLocalHost(value);
        }
        catch(AeadCiphers.EngineException e) {
          throw new RaldaRixException(e, "SFTPServer");
        }
      }
    }

/// <summary>
/// The Transmission Control Protocol (TCP) port in the local host where the component listens.
/// </summary>
    [Category("SFTPServer")]
    [Description("The Transmission Control Protocol (TCP) port in the local host where the component listens.")]
    [DefaultValue(22)]
    [Browsable(true)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    public int LocalPort {
      get {
        try {
          return obj.GetLocalPort();
        }
        catch(AeadCiphers.EngineException e) {
          throw new RaldaRixException(e, "SFTPServer");
        }
      }
      set {
        try {
          obj.SetLocalPort(value);
        }
        catch(AeadCiphers.EngineException e) {
          throw new RaldaRixException(e, "SFTPServer");
        }
      }
    }

/// <summary>
/// The root directory for the entire secure file transfer protocol (SFTP) server.
/// </summary>
    [Category("SFTPServer")]
    [Description("The root directory for the entire secure file transfer protocol (SFTP) server.")]
    [DefaultValue("")]
    [Browsable(true)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    public string RootDirectory {
      get {
        try {
          return obj.GetRootDirectory();
        }
        catch(AeadCiphers.EngineException e) {
          throw new RaldaRixException(e, "SFTPServer");
        }
      }
      set {
        try {
          obj.SetRootDirectory(value);
        }
        catch(AeadCiphers.EngineException e) {
          throw new RaldaRixException(e, "SFTPServer");
        }
      }
    }

/// <summary>
/// The certificate(s) to be used during Secure Shell (SSH) negotiation.
/// </summary>
    [Category("SFTPServer")]
    [Description("The certificate(s) to be used during Secure Shell (SSH) negotiation.")]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
    [Browsable(true)]
    public CertificateList SSHCert {
      get {
        try {
          // Like Connections, every read builds a new wrapper from the engine.
          return new CertificateList(obj.GetAltCertificates(), false);
        }
        catch(AeadCiphers.EngineException e) {
          throw new RaldaRixException(e, "SFTPServer");
        }
      }
    }

/// <summary>
/// The comma-separated list containing all allowable compression algorithms.
/// </summary>
    [Category("SFTPServer")]
    [Description("The comma-separated list containing all allowable compression algorithms.")]
    [DefaultValue("none,zlib")]
    [Browsable(true)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    public string SSHCompressionAlgorithms {
      get {
        try {
          return obj.GetCompressionAlgorithmsString();
        }
        catch(AeadCiphers.EngineException e) {
          throw new RaldaRixException(e, "SFTPServer");
        }
      }
      set {
        try {
          obj.SetCompressionAlgorithms(value);
        }
        catch(AeadCiphers.EngineException e) {
          throw new RaldaRixException(e, "SFTPServer");
        }
      }
    }

/// <summary>
/// The comma-separated list containing all allowable encryption algorithms.
/// </summary>
    [Category("SFTPServer")]
    [Description("The comma-separated list containing all allowable encryption algorithms.")]
    [DefaultValue("aes256-ctr,aes192-ctr,aes128-ctr,3des-ctr,aes256-gcm@openssh.com,aes128-gcm@openssh.com,chacha20-poly1305@openssh.com")]
    [Browsable(true)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    public string SSHEncryptionAlgorithms {
      get {
        try {
          return obj.GetEncryptionAlgorithmsString();
        }
        catch(AeadCiphers.EngineException e) {
          throw new RaldaRixException(e, "SFTPServer");
        }
      }
      set {
        try {
          obj.SetEncryptionAlgorithms(value);
        }
        catch(AeadCiphers.EngineException e) {
          throw new RaldaRixException(e, "SFTPServer");
        }
      }
    }


    /// <summary>
    /// Some keys are answered locally and return before RTKCheck, so they work without a passing
    /// runtime license check: NodeID, BuildInfo, MajorVersion, LicenseInfo and any
    /// SetEditionAndPlat= setting. Every other key, including UseFIPSCompliantAPI settings, goes
    /// through RTKCheck and then to the engine.
    /// </summary>
    public string Config(string configurationString) {
      // These are exact, case-sensitive matches. A null argument passes these four tests and then
      // throws NullReferenceException at the StartsWith call below.
      if (configurationString == "NodeID") return AeadCiphers.MachineIdentity.GetNodeId();
      if (configurationString == "BuildInfo") return "26.0.9786";
      if (configurationString == "MajorVersion") return "26";
      if (configurationString == "LicenseInfo") return AeadCiphers.RuntimeLicenseHelper.GetLicenseInfo(74, typeof(SFTPServer), rtk, "");
      // The text after the prefix goes to the helper and an empty string is returned. For example,
      // "SetEditionAndPlat=X" passes "X".
      if (configurationString.StartsWith("SetEditionAndPlat=", StringComparison.InvariantCulture)) { AeadCiphers.RuntimeLicenseHelper.SetEditionAndPlatform(configurationString.Substring("SetEditionAndPlat=".Length)); return ""; }
      // A trimmed, case-insensitive prefix test, plus an '=' after position 0 of the untrimmed
      // string. For example, " usefipscompliantapi=true" enables FIPS with the current rtk.
      // Because there is no return, it then falls through to RTKCheck and the engine.
      if (configurationString != null && configurationString.Trim().StartsWith("UseFIPSCompliantAPI", StringComparison.CurrentCultureIgnoreCase) 
        && configurationString.IndexOf('=') > 0) { AeadCiphers.RuntimeLicenseHelper.EnableFips(rtk); }
      // Reached by every key not answered above. A failing check throws here without being
      // wrapped.
      RTKCheck();
      try {
        // Engine failures surface as RaldaRixException tagged with the component name, as in
        // every property and method.
        return obj.Config(configurationString);
      }
      catch(AeadCiphers.EngineException e) {
        throw new RaldaRixException(e, "SFTPServer");
      }
    }


//	methods
    
/// <summary>
///  Disconnects a client.
/// </summary>
    public void Disconnect(string connectionId){
      // In every method RTKCheck sits outside the try, so a failing license check escapes as the
      // helper's own exception, not the component's wrapped one. After the first pass it costs
      // only a flag test.
      RTKCheck();
      try {
        obj.Disconnect(connectionId);
      }
      catch(AeadCiphers.EngineException e) {
        throw new RaldaRixException(e, "SFTPServer");
      }
    }

    
/// <summary>
///  This method processes events from the internal message queue.
/// </summary>
    public void DoEvents(){
      RTKCheck();
      try {
        obj.DoEvents();
      }
      catch(AeadCiphers.EngineException e) {
        throw new RaldaRixException(e, "SFTPServer");
      }
    }

    
/// <summary>
///  Exchanges keys with the remote host.
/// </summary>
    public void ExchangeKeys(string connectionId){
      RTKCheck();
      try {
        obj.DisconnectConnection(connectionId);
      }
      catch(AeadCiphers.EngineException e) {
        throw new RaldaRixException(e, "SFTPServer");
      }
    }

    
/// <summary>
///  Reset all values to their defaults.
/// </summary>
    public void Reset(){
      RTKCheck();
      try {
        obj.ResetServer();
      }
      catch(AeadCiphers.EngineException e) {
        throw new RaldaRixException(e, "SFTPServer");
      }
    }

    
/// <summary>
///  Sets the list of downloadable files.
/// </summary>
    public void SetFileList(string connectionId, string[] list){
      RTKCheck();
      try {
        obj.SetUserKeys(connectionId, list);
      }
      catch(AeadCiphers.EngineException e) {
        throw new RaldaRixException(e, "SFTPServer");
      }
    }

    
/// <summary>
///  Stops listening for connections on all ports that are currently listening.
/// </summary>
    public void Shutdown(){
      RTKCheck();
      try {
        obj.Shutdown();
      }
      catch(AeadCiphers.EngineException e) {
        throw new RaldaRixException(e, "SFTPServer");
      }
    }

    
/// <summary>
///  Tells the component to start listening for incoming connections.
/// </summary>
    public void StartListening(){
      RTKCheck();
      try {
        obj.StartListening();
      }
      catch(AeadCiphers.EngineException e) {
        throw new RaldaRixException(e, "SFTPServer");
      }
    }

    
/// <summary>
///  Tells the component to stop listening.
/// </summary>
    public void StopListening(){
      RTKCheck();
      try {
        obj.StopListening();
      }
      catch(AeadCiphers.EngineException e) {
        throw new RaldaRixException(e, "SFTPServer");
      }
    }


  }

}
