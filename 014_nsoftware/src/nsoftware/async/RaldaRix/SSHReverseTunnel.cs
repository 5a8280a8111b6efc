/*
 * Wraps a TunnelSession in a designer-friendly Component: SSH reverse-tunnel settings are exposed
 * as properties, session operations as awaitable methods, and session callbacks as async events.
 * Properties pass values straight to the session and turn SshException into RaldaRixException.
 * Most public methods check disposal and the runtime key, try to enter the shared AsyncLock, give
 * the caller's CancellationToken to the session for the length of the call and put None back
 * afterwards. The session calls back through the Fire methods. These run the subscribed handlers
 * one at a time inside the same lock's event-handler bracket, optionally marshal them through
 * InvokeThrough, and copy handler answers back into one-element arrays. Licensing is settled in
 * the constructor and rechecked through RTKCheck before each operation.
 */
using System;
using System.ComponentModel;
using FileTransfer;

namespace nsoftware.@async.RaldaRix {
  using System.Threading;
  using System.Threading.Tasks;

  /// <summary>
  /// LicenseManager.Validate, called in the constructor, reads this attribute to find the provider
  /// it asks for a license for this type. DefaultEvent picks the event a designer opens first.
  /// </summary>
  [LicenseProvider(typeof(SSHReverseTunnelExtraValues))]
  [DefaultEvent("OnSSHStatus")]
  public class SSHReverseTunnel : Component, ISSHTunnelComponent, IAsyncComponent {

    /// <summary>
    /// Does all the protocol work, and every property and method of this class forwards to it. It
    /// is created once in the constructor. MyDispose disposes it but does not replace it.
    /// </summary>
    private TunnelSession obj;
    /// <summary>
    /// Shared by two groups. The public methods try to enter it around each session call, and the
    /// Fire methods bracket handler runs with EnterEventHandler and ExitEventHandler. The SyncGate
    /// also receives it at construction.
    /// </summary>
    private readonly AsyncLock objLock = new AsyncLock();
    /// <summary>
    /// This gate is built over objLock and linked to the session in both directions: the session
    /// takes it in its constructor, and the gate is given the session afterwards.
    /// </summary>
    private SyncGate syncObj;

    /// <summary>
    /// Set by Dispose. Every public operation checks it first, and their finally blocks check it
    /// again before touching the session's token.
    /// </summary>
    private bool disposed = false;
    /// <summary>
    /// Runtime license key. It comes from the constructor, the RuntimeLicense setter, or the
    /// RuntimeLicense getter's derivation. Null means no key is held.
    /// </summary>
    private string rtk = null;
    /// <summary>
    /// Becomes true once licensing has passed, either through LicenseChecker.IsLicensed in the
    /// constructor or through a successful RTKCheck. While it is true, RTKCheck does nothing.
    /// </summary>
    private bool rtk_pass = false;
    /// <summary>
    /// Holds the license returned by LicenseManager.Validate in the constructor's last branch.
    /// MyDispose disposes it and clears it to null.
    /// </summary>
    private System.ComponentModel.License lob = null;

    /// <summary>
    /// The same object is passed to LicenseManager.LockContext and UnlockContext, because the
    /// manager unlocks only with the object that locked it.
    /// </summary>
    private static readonly object licenseManagerLock = new object();

    /// <summary>
    /// Backs InvokeThrough. While it is null, handlers run on whatever thread raised the event.
    /// </summary>
    private SynchronizationContext invoker = null;

    #region Exception Helpers

    /// <summary>
    /// Rethrows the first TaskCanceledException found along the InnerException chain, so
    /// cancellation reaches the caller as itself and not inside an RaldaRixException. If the
    /// chain holds no such exception, the method returns and the caller wraps the original error.
    /// </summary>
    private void CheckCancelException(Exception e) {
      while (e != null) {
        if (e is System.Threading.Tasks.TaskCanceledException) {
          throw e;
        }
        // Walks inward one level at a time. For example, an SshException wrapping an exception
        // that wraps a TaskCanceledException causes that innermost exception to be rethrown.
        // Because it is rethrown with throw e, its stack trace restarts at this method.
        e = e.InnerException;
      }
    }

    #endregion

    #region HTTP Context Helper


    private static object httpCtx = null;

    /// <summary>
    /// Returns httpCtx when it is set, and otherwise the result of GetHttpContextBase. Any
    /// exception becomes null, so the constructor's licensing test only ever sees an object or
    /// null.
    /// </summary>
    private static object GetHttpContext()
    {
      try
      {
        return httpCtx ?? GetHttpContextBase();
      }
      catch
      {
        return null;
      }
    }

    private static object GetHttpContextBase()
    {
      return null;
    }


    #endregion

    #region Constructors and Destructors

    /// <summary>
    /// Every constructor funnels into the (container, rtk) overload. Null stands for no container
    /// and no runtime key.
    /// </summary>
    public SSHReverseTunnel() : this(null, null) { }

    public SSHReverseTunnel(string rtk) : this(null, rtk) { }

    public SSHReverseTunnel(IContainer container) : this(container, null) { }

    /// <summary>
    /// First the session is built and given its defaults, then licensing is settled in priority
    /// order: an existing global license, a supplied runtime key, runtime-mode validation with a
    /// swapped license context, and otherwise a plain LicenseManager.Validate whose license is
    /// kept.
    /// </summary>
    public SSHReverseTunnel(IContainer container, string rtk)
    {
      if (container != null)
      {
        // Adding the component to the container lets the container dispose it along with its other
        // members. This happens before the session exists, so the container holds a component
        // whose setup may still fail.
        container.Add(this);
      }

      try {
        // The order is required: the gate needs objLock, the session needs the gate, and the gate
        // can only be handed the session once the session exists.
        syncObj = new SyncGate(objLock);
        obj = new TunnelSession(this, syncObj);
        syncObj.Session = obj;

        // Identification strings passed into the session. Config answers BuildInfo from its own
        // literal and does not read this value back.
        obj.SetProductName("RaldaRix");
        obj.SetBuildNumber("9786");

        // Initializing default values
        obj.SetLocalPort(0);
        // The SSHAuthMode getter casts this number back to SSHReverseTunnelSSHAuthModes, so the
        // initial mode is whatever enum member has the value 2.
        obj.SetGssapiMode(2);
        // These defaults, along with LocalPort 0 above, equal the DefaultValue attributes on the
        // matching properties. So a designer treats an untouched component as all-default and
        // writes none of them out.
        obj.SetCompressionAlgorithms((@"none,zlib"));
        obj.SetEncryptionAlgorithms((@"aes256-ctr,aes192-ctr,aes128-ctr,3des-ctr,aes256-gcm@openssh.com,aes128-gcm@openssh.com,chacha20-poly1305@openssh.com"));
        obj.SetHost((@""));
        obj.SetPassword((@""));
        obj.SetPort(22);
        obj.SetUsername((@""));
        obj.SetTimeout(60);

      }catch(SshException e) {
      }
      // A global license short-circuits everything else. With rtk_pass set here, RTKCheck never
      // looks at a key for this instance, even if one is supplied later through RuntimeLicense.
      if(LicenseChecker.IsLicensed()) {
        rtk_pass = true;
      }
      else if(rtk != null) {
        // The key is stored before RTKCheck because the check reads the field. Any exception from
        // the check propagates out of the constructor after the session has already been built.
        this.rtk = rtk;
        RTKCheck();
      }
      else if(GetHttpContext() != null && System.ComponentModel.LicenseManager.CurrentContext.UsageMode == System.ComponentModel.LicenseUsageMode.Runtime) {
        // Locking on the LicenseManager type serializes this context swap against any other code
        // taking the same lock, so two components cannot interleave their swap and restore.
        lock(typeof(System.ComponentModel.LicenseManager)) {
          // To prevent the LicenseContext from propagating to any child controls this control may have,
          // set the current context to one with no key before calling Validate. 
          System.ComponentModel.LicenseContext currentContext = System.ComponentModel.LicenseManager.CurrentContext;
          try {
            System.ComponentModel.LicenseManager.CurrentContext = new RuntimeLicenseContext();
            System.ComponentModel.LicenseManager.LockContext(licenseManagerLock);
            // The license returned here is discarded, so lob stays null on this path and MyDispose
            // has nothing to release. Exceptions from Validate are ignored, so construction
            // continues even without a valid license.
            System.ComponentModel.LicenseManager.Validate(typeof(SSHReverseTunnel), this);
          } catch(System.Exception) {
            // Ignore invalid license exceptions.
          } finally {
            // Unlocking must come before restoring, because LicenseManager rejects any change to
            // CurrentContext while the context is locked.
            System.ComponentModel.LicenseManager.UnlockContext(licenseManagerLock);
            System.ComponentModel.LicenseManager.CurrentContext = currentContext;
          }
        }
      }
      else {
        // LicenseManager.Validate throws LicenseException when the provider grants no license, and
        // that exception ends construction. A granted license is kept in lob until MyDispose.
        lob = System.ComponentModel.LicenseManager.Validate(typeof(SSHReverseTunnel), this);
      }
    }

    #endregion

    [DescriptionAttribute("Information about the component. Click to visit the product web page.")]
    [ParenthesizePropertyName(true)]
    [EditorAttribute("nsoftware.async.RaldaRix.AboutSSHReverseTunnelTypeEditor, nsoftware.RaldaRix.Design, Version=26.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
    [DefaultValue("RaldaRix 2026 - www.nsoftware.com")]		
	public string About {
		// The getter ignores all state and returns fixed text, and the setter discards whatever it
		// is given.
		get{ return ("RaldaRix 2026 [Build 9786]");}
		set{ }
	}

    [BrowsableAttribute(false)]
	[DefaultValueAttribute("")]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
    [CategoryAttribute("SSHReverseTunnel")]
    [DescriptionAttribute("Runtime license key (derived automatically from the development license).")]
    public string RuntimeLicense {
			// A stored non-empty key is returned first. Otherwise a key is derived through
			// LicenseHelper and cached in rtk. If derivation fails, rtk is left as it was, and an
			// empty string counts as no key.
			get {
				if (this.rtk != null && this.rtk.Length > 0) {
					return this.rtk;
				} 

				try {
                    // The value passed back through _retVal is not examined.
                    int _retVal = 0;
                    this.rtk = LicenseHelper.GetRuntimeKey(19, typeof(SSHReverseTunnel), ref _retVal);
				} catch (System.Exception) {
				}

				// Null is turned into an empty string, so callers of the getter never receive
				// null.
				return this.rtk == null ? "" : this.rtk;
			}
			// Null and empty values are ignored and leave the current key in place. The single
			// character "-" is first stored and then cleared to null, so it works as a reset. For
			// example, setting "-" leaves rtk null, and the next read tries derivation again.
			set {
				if (value != null && value.Length > 0) {
					this.rtk = value;
				}
				if (value == "-") {
					this.rtk = null;
				}
			}
	}
    		
	/// <summary>
	/// Runs the key check only until it first succeeds. If CheckRuntimeKey throws, rtk_pass stays
	/// false and the next call checks again. Concurrent callers are not serialized, so two first
	/// calls may both check.
	/// </summary>
	private void RTKCheck() {
		if (!rtk_pass) {
			LicenseHelper.CheckRuntimeKey(19, typeof(SSHReverseTunnel), rtk);
			rtk_pass = true;
		}
	}

    /// <summary>
    /// Releases the license first and then the session. lob is cleared so that a repeated call
    /// skips the license.
    /// </summary>
    private void MyDispose() {
      if (lob != null) { lob.Dispose(); lob = null; }
      if (this.obj != null) { this.obj.Dispose(); }
    }

    /// <summary>
    /// MyDispose runs before the flag is set. base.Dispose sits in finally so Component still
    /// removes itself from its container and raises Disposed even if disposing the session throws.
    /// </summary>
    protected override void Dispose(bool disposing) {
      try {
        MyDispose();
        if (!disposed) {
          this.disposed = true;
        }
      }
      finally {
        base.Dispose(disposing);
      }
    }

    #region Events
    /// <summary>
    /// Handlers return Task so each Fire method can await one before starting the next. A handler
    /// with only synchronous work can return a completed task.
    /// </summary>
    public delegate Task AsyncEventHandler<TEventArgs>(object sender, TEventArgs e);

    /// <summary>
    /// Fired immediately after a connection completes (or fails).
    /// 
    /// </summary>
    [DescriptionAttribute("Fired immediately after a connection completes (or fails).")]
    public event AsyncEventHandler<SSHReverseTunnelConnectedEventArgs> OnConnected;

    [EditorBrowsable(EditorBrowsableState.Never)]
    public async Task FireConnected(int statusCode, string description, CancellationToken cancellationToken) {
      // Called by the session. With no subscribers nothing is built and the lock is not touched,
      // so unobserved events cost only this null check.
      if (OnConnected != null) {
        SSHReverseTunnelConnectedEventArgs e = new SSHReverseTunnelConnectedEventArgs(cancellationToken);
        // Each firing copies the session's current charset into the args at that moment, so a
        // charset change applies from the next firing on.
        e.Charset = this.obj.GetCharset();

          e._StatusCode = statusCode;
          e._Description = description;
        // Entering here and exiting in finally keeps the pair balanced when a handler throws or
        // the token is cancelled mid-loop.
        this.objLock.EnterEventHandler();
        try {
          // The invocation list is a snapshot. Handlers added or removed while the loop runs take
          // effect at the next firing, not this one.
          Delegate[] oDelegates = OnConnected.GetInvocationList();
          for (int i = 0; i < oDelegates.Length; i++) {
            AsyncEventHandler<SSHReverseTunnelConnectedEventArgs> handler = (AsyncEventHandler<SSHReverseTunnelConnectedEventArgs>) oDelegates[i];
            // Checked before each handler. Once the token is cancelled, no further handler starts,
            // and the OperationCanceledException reaches the catch below like any handler failure.
            e.CancellationToken.ThrowIfCancellationRequested();
              await InvokeHandler(() => handler(this, e));
          }
        }
        catch (System.Exception ex) {
          // A handler failure is wrapped with code -1 and the event's name. It is then offered to
          // OnError subscribers and handed to the session, instead of being rethrown here.
          SshException _ex = new SshException(ex, -1, "An unhandled error occurred in the Connected event handler: " + ex.Message);    
          await ReportEventError(_ex, cancellationToken);
          this.obj.ReportError(_ex);
        } finally {
          this.objLock.ExitEventHandler();
        }
      }
    }

    /// <summary>
    /// Fired to indicate changes in the connection state.
    /// 
    /// </summary>
    [DescriptionAttribute("Fired to indicate changes in the connection state.")]
    public event AsyncEventHandler<SSHReverseTunnelConnectionStatusEventArgs> OnConnectionStatus;

    [EditorBrowsable(EditorBrowsableState.Never)]
    public async Task FireConnectionStatus(string connectionEvent, int statusCode, string description, CancellationToken cancellationToken) {
      // Same flow as FireConnected, with the connection event name added to the status code and
      // description.
      if (OnConnectionStatus != null) {
        SSHReverseTunnelConnectionStatusEventArgs e = new SSHReverseTunnelConnectionStatusEventArgs(cancellationToken);
        e.Charset = this.obj.GetCharset();

          // All fields are written before the lock is entered, so even the first handler receives
          // fully populated args. The same args object then passes through every handler in turn.
          e._ConnectionEvent = connectionEvent;
          e._StatusCode = statusCode;
          e._Description = description;
        this.objLock.EnterEventHandler();
        try {
          Delegate[] oDelegates = OnConnectionStatus.GetInvocationList();
          for (int i = 0; i < oDelegates.Length; i++) {
            AsyncEventHandler<SSHReverseTunnelConnectionStatusEventArgs> handler = (AsyncEventHandler<SSHReverseTunnelConnectionStatusEventArgs>) oDelegates[i];
            e.CancellationToken.ThrowIfCancellationRequested();
              // Each handler is awaited, which may mean a trip through InvokeThrough, before the
              // next one in the list starts.
              await InvokeHandler(() => handler(this, e));
          }
        }
        catch (System.Exception ex) {
          // The message names ConnectionStatus so that OnError subscribers can tell which event's
          // handler failed.
          SshException _ex = new SshException(ex, -1, "An unhandled error occurred in the ConnectionStatus event handler: " + ex.Message);    
          await ReportEventError(_ex, cancellationToken);
          this.obj.ReportError(_ex);
        } finally {
          this.objLock.ExitEventHandler();
        }
      }
    }

    /// <summary>
    /// Fired when a connection is closed.
    /// 
    /// </summary>
    [DescriptionAttribute("Fired when a connection is closed.")]
    public event AsyncEventHandler<SSHReverseTunnelDisconnectedEventArgs> OnDisconnected;

    [EditorBrowsable(EditorBrowsableState.Never)]
    public async Task FireDisconnected(int statusCode, string description, CancellationToken cancellationToken) {
      // Same flow as FireConnected. The status code and description are copied into the args
      // unchanged.
      if (OnDisconnected != null) {
        SSHReverseTunnelDisconnectedEventArgs e = new SSHReverseTunnelDisconnectedEventArgs(cancellationToken);
        e.Charset = this.obj.GetCharset();

          e._StatusCode = statusCode;
          e._Description = description;
        this.objLock.EnterEventHandler();
        try {
          Delegate[] oDelegates = OnDisconnected.GetInvocationList();
          for (int i = 0; i < oDelegates.Length; i++) {
            AsyncEventHandler<SSHReverseTunnelDisconnectedEventArgs> handler = (AsyncEventHandler<SSHReverseTunnelDisconnectedEventArgs>) oDelegates[i];
            e.CancellationToken.ThrowIfCancellationRequested();
              // Handlers run strictly in list order. This Task completes only after the last one
              // finishes or one fails.
              await InvokeHandler(() => handler(this, e));
          }
        }
        catch (System.Exception ex) {
          SshException _ex = new SshException(ex, -1, "An unhandled error occurred in the Disconnected event handler: " + ex.Message);    
          await ReportEventError(_ex, cancellationToken);
          this.obj.ReportError(_ex);
        } finally {
          this.objLock.ExitEventHandler();
        }
      }
    }

    /// <summary>
    /// Fired when information is available about errors during data delivery.
    /// 
    /// </summary>
    [DescriptionAttribute("Fired when information is available about errors during data delivery.")]
    public event AsyncEventHandler<SSHReverseTunnelErrorEventArgs> OnError;

    [EditorBrowsable(EditorBrowsableState.Never)]
    public async Task FireError(int errorCode, string description, CancellationToken cancellationToken) {
      // Reports errors from the session to OnError subscribers. Its failure path differs from the
      // other Fire methods.
      if (OnError != null) {
        SSHReverseTunnelErrorEventArgs e = new SSHReverseTunnelErrorEventArgs(cancellationToken);
        e.Charset = this.obj.GetCharset();

          e._ErrorCode = errorCode;
          e._Description = description;
        this.objLock.EnterEventHandler();
        try {
          Delegate[] oDelegates = OnError.GetInvocationList();
          for (int i = 0; i < oDelegates.Length; i++) {
            AsyncEventHandler<SSHReverseTunnelErrorEventArgs> handler = (AsyncEventHandler<SSHReverseTunnelErrorEventArgs>) oDelegates[i];
            e.CancellationToken.ThrowIfCancellationRequested();
              // Each error handler receives the same args object in turn.
              await InvokeHandler(() => handler(this, e));
          }
        }
        catch (System.Exception ex) {
          // The failure came from an OnError handler, so it goes only to the session and is not
          // fed back into OnError through ReportEventError.
          SshException _ex = new SshException(ex, -1, "An unhandled error occurred in the Error event handler: " + ex.Message);
          this.obj.ReportError(_ex);
        } finally {
          this.objLock.ExitEventHandler();
        }
      }
    }

    /// <summary>
    /// Fired once for each log message.
    /// 
    /// </summary>
    [DescriptionAttribute("Fired once for each log message.")]
    public event AsyncEventHandler<SSHReverseTunnelLogEventArgs> OnLog;

    [EditorBrowsable(EditorBrowsableState.Never)]
    public async Task FireLog(int logLevel, string message, string logType, CancellationToken cancellationToken) {
      // Copies three values, level, message and log type, into the args.
      if (OnLog != null) {
        SSHReverseTunnelLogEventArgs e = new SSHReverseTunnelLogEventArgs(cancellationToken);
        e.Charset = this.obj.GetCharset();

          e._LogLevel = logLevel;
          e._Message = message;
          e._LogType = logType;
        this.objLock.EnterEventHandler();
        try {
          Delegate[] oDelegates = OnLog.GetInvocationList();
          for (int i = 0; i < oDelegates.Length; i++) {
            AsyncEventHandler<SSHReverseTunnelLogEventArgs> handler = (AsyncEventHandler<SSHReverseTunnelLogEventArgs>) oDelegates[i];
            e.CancellationToken.ThrowIfCancellationRequested();
              // A slow log handler holds up this Task, and the event-handler bracket stays entered
              // until it returns.
              await InvokeHandler(() => handler(this, e));
          }
        }
        catch (System.Exception ex) {
          SshException _ex = new SshException(ex, -1, "An unhandled error occurred in the Log event handler: " + ex.Message);    
          await ReportEventError(_ex, cancellationToken);
          this.obj.ReportError(_ex);
        } finally {
          this.objLock.ExitEventHandler();
        }
      }
    }

    /// <summary>
    /// Fired when attempting to reconnect.
    /// 
    /// </summary>
    [DescriptionAttribute("Fired when attempting to reconnect.")]
    public event AsyncEventHandler<SSHReverseTunnelReconnectAttemptEventArgs> OnReconnectAttempt;

    [EditorBrowsable(EditorBrowsableState.Never)]
    public async Task FireReconnectAttempt(string host, int port, int retryCount, int retriesRemaining, int maxRetryCount, int retryInterval, int retryType, int remoteListeningPort, bool[] cancel, CancellationToken cancellationToken) {
      // cancel is a one-element in/out slot. An empty array would throw IndexOutOfRangeException
      // when it is read below, and with no subscribers it is never read or written.
      if (OnReconnectAttempt != null) {
        SSHReverseTunnelReconnectAttemptEventArgs e = new SSHReverseTunnelReconnectAttemptEventArgs(cancellationToken);
        e.Charset = this.obj.GetCharset();

          e._Host = host;
          e._Port = port;
          e._RetryCount = retryCount;
          e._RetriesRemaining = retriesRemaining;
          e._MaxRetryCount = maxRetryCount;
          e._RetryInterval = retryInterval;
          e._RetryType = retryType;
          e._RemoteListeningPort = remoteListeningPort;
          // Handlers start from the session's own cancel value. Each one sees the value left by
          // the handler before it, and the last write wins.
          e._Cancel = cancel[0];
        this.objLock.EnterEventHandler();
        try {
          Delegate[] oDelegates = OnReconnectAttempt.GetInvocationList();
          for (int i = 0; i < oDelegates.Length; i++) {
            AsyncEventHandler<SSHReverseTunnelReconnectAttemptEventArgs> handler = (AsyncEventHandler<SSHReverseTunnelReconnectAttemptEventArgs>) oDelegates[i];
            e.CancellationToken.ThrowIfCancellationRequested();
              await InvokeHandler(() => handler(this, e));
          }
        }
        catch (System.Exception ex) {
          SshException _ex = new SshException(ex, -1, "An unhandled error occurred in the ReconnectAttempt event handler: " + ex.Message);    
          await ReportEventError(_ex, cancellationToken);
          this.obj.ReportError(_ex);
        } finally {
          this.objLock.ExitEventHandler();
        }
        // Written back after the finally block, so a Cancel set by an earlier handler still
        // reaches the session when a later handler throws.
        cancel[0] = e._Cancel;

      }
    }

    /// <summary>
    /// Fired when a channel is closed.
    /// </summary>
    [DescriptionAttribute("Fired when a channel is closed.")]
    public event AsyncEventHandler<SSHReverseTunnelSSHChannelClosedEventArgs> OnSSHChannelClosed;

    [EditorBrowsable(EditorBrowsableState.Never)]
    public async Task FireSSHChannelClosed(string channelId, CancellationToken cancellationToken) {
      // Carries only the channel id of the closed channel.
      if (OnSSHChannelClosed != null) {
        SSHReverseTunnelSSHChannelClosedEventArgs e = new SSHReverseTunnelSSHChannelClosedEventArgs(cancellationToken);
        e.Charset = this.obj.GetCharset();

          e._ChannelId = channelId;
        this.objLock.EnterEventHandler();
        try {
          Delegate[] oDelegates = OnSSHChannelClosed.GetInvocationList();
          for (int i = 0; i < oDelegates.Length; i++) {
            AsyncEventHandler<SSHReverseTunnelSSHChannelClosedEventArgs> handler = (AsyncEventHandler<SSHReverseTunnelSSHChannelClosedEventArgs>) oDelegates[i];
            e.CancellationToken.ThrowIfCancellationRequested();
              // Handlers for one close run one after another. Nothing else in this method waits on
              // them.
              await InvokeHandler(() => handler(this, e));
          }
        }
        catch (System.Exception ex) {
          SshException _ex = new SshException(ex, -1, "An unhandled error occurred in the SSHChannelClosed event handler: " + ex.Message);    
          await ReportEventError(_ex, cancellationToken);
          this.obj.ReportError(_ex);
        } finally {
          this.objLock.ExitEventHandler();
        }
      }
    }

    /// <summary>
    /// Fired when the SSHHost sends channel data to the client.
    /// </summary>
    [DescriptionAttribute("Fired when the SSHHost sends channel data to the client.")]
    public event AsyncEventHandler<SSHReverseTunnelSSHChannelDataEventArgs> OnSSHChannelData;

    [EditorBrowsable(EditorBrowsableState.Never)]
    public async Task FireSSHChannelData(string channelId, byte[] channelData, bool channelDataEOLFound, CancellationToken cancellationToken) {
      // The data array is assigned, not copied, so the args field refers to the same array object
      // the session passed. The EOL flag is passed through unchanged.
      if (OnSSHChannelData != null) {
        SSHReverseTunnelSSHChannelDataEventArgs e = new SSHReverseTunnelSSHChannelDataEventArgs(cancellationToken);
        e.Charset = this.obj.GetCharset();

          e._ChannelId = channelId;
          e._ChannelDataB = channelData;
          e._ChannelDataEOLFound = channelDataEOLFound;
        this.objLock.EnterEventHandler();
        try {
          Delegate[] oDelegates = OnSSHChannelData.GetInvocationList();
          for (int i = 0; i < oDelegates.Length; i++) {
            AsyncEventHandler<SSHReverseTunnelSSHChannelDataEventArgs> handler = (AsyncEventHandler<SSHReverseTunnelSSHChannelDataEventArgs>) oDelegates[i];
            e.CancellationToken.ThrowIfCancellationRequested();
              // The same args, and so the same array, reaches every handler. A change to the bytes
              // made by one handler is visible to the next.
              await InvokeHandler(() => handler(this, e));
          }
        }
        catch (System.Exception ex) {
          SshException _ex = new SshException(ex, -1, "An unhandled error occurred in the SSHChannelData event handler: " + ex.Message);    
          await ReportEventError(_ex, cancellationToken);
          this.obj.ReportError(_ex);
        } finally {
          this.objLock.ExitEventHandler();
        }
      }
    }

    /// <summary>
    /// Fired when the remote peer signals the end of the data stream for the channel.
    /// </summary>
    [DescriptionAttribute("Fired when the remote peer signals the end of the data stream for the channel.")]
    public event AsyncEventHandler<SSHReverseTunnelSSHChannelEOFEventArgs> OnSSHChannelEOF;

    [EditorBrowsable(EditorBrowsableState.Never)]
    public async Task FireSSHChannelEOF(string channelId, CancellationToken cancellationToken) {
      // Carries only the channel id whose peer ended its data stream.
      if (OnSSHChannelEOF != null) {
        SSHReverseTunnelSSHChannelEOFEventArgs e = new SSHReverseTunnelSSHChannelEOFEventArgs(cancellationToken);
        e.Charset = this.obj.GetCharset();

          e._ChannelId = channelId;
        this.objLock.EnterEventHandler();
        try {
          Delegate[] oDelegates = OnSSHChannelEOF.GetInvocationList();
          for (int i = 0; i < oDelegates.Length; i++) {
            AsyncEventHandler<SSHReverseTunnelSSHChannelEOFEventArgs> handler = (AsyncEventHandler<SSHReverseTunnelSSHChannelEOFEventArgs>) oDelegates[i];
            e.CancellationToken.ThrowIfCancellationRequested();
              await InvokeHandler(() => handler(this, e));
          }
        }
        catch (System.Exception ex) {
          SshException _ex = new SshException(ex, -1, "An unhandled error occurred in the SSHChannelEOF event handler: " + ex.Message);    
          await ReportEventError(_ex, cancellationToken);
          this.obj.ReportError(_ex);
        } finally {
          this.objLock.ExitEventHandler();
        }
      }
    }

    /// <summary>
    /// Fired when a channel is successfully opened.
    /// </summary>
    [DescriptionAttribute("Fired when a channel is successfully opened.")]
    public event AsyncEventHandler<SSHReverseTunnelSSHChannelOpenedEventArgs> OnSSHChannelOpened;

    [EditorBrowsable(EditorBrowsableState.Never)]
    public async Task FireSSHChannelOpened(string channelId, CancellationToken cancellationToken) {
      // Carries only the id of the newly opened channel.
      if (OnSSHChannelOpened != null) {
        SSHReverseTunnelSSHChannelOpenedEventArgs e = new SSHReverseTunnelSSHChannelOpenedEventArgs(cancellationToken);
        e.Charset = this.obj.GetCharset();

          e._ChannelId = channelId;
        this.objLock.EnterEventHandler();
        try {
          Delegate[] oDelegates = OnSSHChannelOpened.GetInvocationList();
          for (int i = 0; i < oDelegates.Length; i++) {
            AsyncEventHandler<SSHReverseTunnelSSHChannelOpenedEventArgs> handler = (AsyncEventHandler<SSHReverseTunnelSSHChannelOpenedEventArgs>) oDelegates[i];
            e.CancellationToken.ThrowIfCancellationRequested();
              await InvokeHandler(() => handler(this, e));
          }
        }
        catch (System.Exception ex) {
          SshException _ex = new SshException(ex, -1, "An unhandled error occurred in the SSHChannelOpened event handler: " + ex.Message);    
          await ReportEventError(_ex, cancellationToken);
          this.obj.ReportError(_ex);
        } finally {
          this.objLock.ExitEventHandler();
        }
      }
    }

    /// <summary>
    /// Fired when the peer attempts to open a new channel.
    /// </summary>
    [DescriptionAttribute("Fired when the peer attempts to open a new channel.")]
    public event AsyncEventHandler<SSHReverseTunnelSSHChannelOpenRequestEventArgs> OnSSHChannelOpenRequest;

    [EditorBrowsable(EditorBrowsableState.Never)]
    public async Task FireSSHChannelOpenRequest(string channelId, string service, string connectedAddress, int connectedPort, string originAddress, int originPort, bool[] accept, CancellationToken cancellationToken) {
      // accept is a one-element in/out slot holding the session's proposed answer. With no
      // subscribers the slot is left untouched.
      if (OnSSHChannelOpenRequest != null) {
        SSHReverseTunnelSSHChannelOpenRequestEventArgs e = new SSHReverseTunnelSSHChannelOpenRequestEventArgs(cancellationToken);
        e.Charset = this.obj.GetCharset();

          e._ChannelId = channelId;
          e._Service = service;
          e._ConnectedAddress = connectedAddress;
          e._ConnectedPort = connectedPort;
          e._OriginAddress = originAddress;
          e._OriginPort = originPort;
          // Handlers start from the session's proposed accept value. Any handler may change it,
          // and the last write is returned.
          e._Accept = accept[0];
        this.objLock.EnterEventHandler();
        try {
          Delegate[] oDelegates = OnSSHChannelOpenRequest.GetInvocationList();
          for (int i = 0; i < oDelegates.Length; i++) {
            AsyncEventHandler<SSHReverseTunnelSSHChannelOpenRequestEventArgs> handler = (AsyncEventHandler<SSHReverseTunnelSSHChannelOpenRequestEventArgs>) oDelegates[i];
            e.CancellationToken.ThrowIfCancellationRequested();
              await InvokeHandler(() => handler(this, e));
          }
        }
        catch (System.Exception ex) {
          SshException _ex = new SshException(ex, -1, "An unhandled error occurred in the SSHChannelOpenRequest event handler: " + ex.Message);    
          await ReportEventError(_ex, cancellationToken);
          this.obj.ReportError(_ex);
        } finally {
          this.objLock.ExitEventHandler();
        }
        // Copied back after the finally block, so a handler's decision survives a later handler's
        // failure.
        accept[0] = e._Accept;

      }
    }

    /// <summary>
    /// Fired when the component is ready to send data.
    /// </summary>
    [DescriptionAttribute("Fired when the component is ready to send data.")]
    public event AsyncEventHandler<SSHReverseTunnelSSHChannelReadyToSendEventArgs> OnSSHChannelReadyToSend;

    [EditorBrowsable(EditorBrowsableState.Never)]
    public async Task FireSSHChannelReadyToSend(string channelId, CancellationToken cancellationToken) {
      // Carries only the channel id that is ready for more data.
      if (OnSSHChannelReadyToSend != null) {
        SSHReverseTunnelSSHChannelReadyToSendEventArgs e = new SSHReverseTunnelSSHChannelReadyToSendEventArgs(cancellationToken);
        e.Charset = this.obj.GetCharset();

          e._ChannelId = channelId;
        this.objLock.EnterEventHandler();
        try {
          Delegate[] oDelegates = OnSSHChannelReadyToSend.GetInvocationList();
          for (int i = 0; i < oDelegates.Length; i++) {
            AsyncEventHandler<SSHReverseTunnelSSHChannelReadyToSendEventArgs> handler = (AsyncEventHandler<SSHReverseTunnelSSHChannelReadyToSendEventArgs>) oDelegates[i];
            e.CancellationToken.ThrowIfCancellationRequested();
              await InvokeHandler(() => handler(this, e));
          }
        }
        catch (System.Exception ex) {
          SshException _ex = new SshException(ex, -1, "An unhandled error occurred in the SSHChannelReadyToSend event handler: " + ex.Message);    
          await ReportEventError(_ex, cancellationToken);
          this.obj.ReportError(_ex);
        } finally {
          this.objLock.ExitEventHandler();
        }
      }
    }

    /// <summary>
    /// Fired when the SSHHost sends a channel request to the client.
    /// </summary>
    [DescriptionAttribute("Fired when the SSHHost sends a channel request to the client.")]
    public event AsyncEventHandler<SSHReverseTunnelSSHChannelRequestEventArgs> OnSSHChannelRequest;

    [EditorBrowsable(EditorBrowsableState.Never)]
    public async Task FireSSHChannelRequest(string channelId, string requestType, byte[] packet, bool[] success, CancellationToken cancellationToken) {
      // success is a one-element in/out slot. The packet array is handed over by reference, not
      // copied.
      if (OnSSHChannelRequest != null) {
        SSHReverseTunnelSSHChannelRequestEventArgs e = new SSHReverseTunnelSSHChannelRequestEventArgs(cancellationToken);
        e.Charset = this.obj.GetCharset();

          e._ChannelId = channelId;
          e._RequestType = requestType;
          e._PacketB = packet;
          // Handlers see the session's proposed success value and may overwrite it.
          e._Success = success[0];
        this.objLock.EnterEventHandler();
        try {
          Delegate[] oDelegates = OnSSHChannelRequest.GetInvocationList();
          for (int i = 0; i < oDelegates.Length; i++) {
            AsyncEventHandler<SSHReverseTunnelSSHChannelRequestEventArgs> handler = (AsyncEventHandler<SSHReverseTunnelSSHChannelRequestEventArgs>) oDelegates[i];
            e.CancellationToken.ThrowIfCancellationRequested();
              await InvokeHandler(() => handler(this, e));
          }
        }
        catch (System.Exception ex) {
          SshException _ex = new SshException(ex, -1, "An unhandled error occurred in the SSHChannelRequest event handler: " + ex.Message);    
          await ReportEventError(_ex, cancellationToken);
          this.obj.ReportError(_ex);
        } finally {
          this.objLock.ExitEventHandler();
        }
        // The final success value is returned to the session through the array element after all
        // handlers have run or one has failed.
        success[0] = e._Success;

      }
    }

    /// <summary>
    /// Fired if the SSHChannelRequest was successful; any further processing for the channel request should be done here.
    /// </summary>
    [DescriptionAttribute("Fired if the SSHChannelRequest was successful; any further processing for the channel request should be done here.")]
    public event AsyncEventHandler<SSHReverseTunnelSSHChannelRequestedEventArgs> OnSSHChannelRequested;

    [EditorBrowsable(EditorBrowsableState.Never)]
    public async Task FireSSHChannelRequested(string channelId, string requestType, byte[] packet, CancellationToken cancellationToken) {
      // Same flow as FireSSHChannelRequest but with no answer slot, so handlers can only observe.
      if (OnSSHChannelRequested != null) {
        SSHReverseTunnelSSHChannelRequestedEventArgs e = new SSHReverseTunnelSSHChannelRequestedEventArgs(cancellationToken);
        e.Charset = this.obj.GetCharset();

          e._ChannelId = channelId;
          e._RequestType = requestType;
          e._PacketB = packet;
        this.objLock.EnterEventHandler();
        try {
          Delegate[] oDelegates = OnSSHChannelRequested.GetInvocationList();
          for (int i = 0; i < oDelegates.Length; i++) {
            AsyncEventHandler<SSHReverseTunnelSSHChannelRequestedEventArgs> handler = (AsyncEventHandler<SSHReverseTunnelSSHChannelRequestedEventArgs>) oDelegates[i];
            e.CancellationToken.ThrowIfCancellationRequested();
              await InvokeHandler(() => handler(this, e));
          }
        }
        catch (System.Exception ex) {
          SshException _ex = new SshException(ex, -1, "An unhandled error occurred in the SSHChannelRequested event handler: " + ex.Message);    
          await ReportEventError(_ex, cancellationToken);
          this.obj.ReportError(_ex);
        } finally {
          this.objLock.ExitEventHandler();
        }
      }
    }

    /// <summary>
    /// Fired when the component is doing a custom authentication.
    /// </summary>
    [DescriptionAttribute("Fired when the component is doing a custom authentication.")]
    public event AsyncEventHandler<SSHReverseTunnelSSHCustomAuthEventArgs> OnSSHCustomAuth;

    [EditorBrowsable(EditorBrowsableState.Never)]
    public async Task FireSSHCustomAuth(string[] packet, CancellationToken cancellationToken) {
      // packet is a one-element in/out slot holding a string. Handlers read packet[0] through the
      // args and may replace it.
      if (OnSSHCustomAuth != null) {
        SSHReverseTunnelSSHCustomAuthEventArgs e = new SSHReverseTunnelSSHCustomAuthEventArgs(cancellationToken);
        e.Charset = this.obj.GetCharset();

          // An empty packet array throws here, before any handler runs and before the lock is
          // entered.
          e._Packet = packet[0];
        this.objLock.EnterEventHandler();
        try {
          Delegate[] oDelegates = OnSSHCustomAuth.GetInvocationList();
          for (int i = 0; i < oDelegates.Length; i++) {
            AsyncEventHandler<SSHReverseTunnelSSHCustomAuthEventArgs> handler = (AsyncEventHandler<SSHReverseTunnelSSHCustomAuthEventArgs>) oDelegates[i];
            e.CancellationToken.ThrowIfCancellationRequested();
              await InvokeHandler(() => handler(this, e));
          }
        }
        catch (System.Exception ex) {
          SshException _ex = new SshException(ex, -1, "An unhandled error occurred in the SSHCustomAuth event handler: " + ex.Message);    
          await ReportEventError(_ex, cancellationToken);
          this.obj.ReportError(_ex);
        } finally {
          this.objLock.ExitEventHandler();
        }
        // Whatever packet the last writing handler left is copied back for the session to use.
        packet[0] = e._Packet;

      }
    }

    /// <summary>
    /// Fired when the component receives a request for user input from the server.
    /// </summary>
    [DescriptionAttribute("Fired when the component receives a request for user input from the server.")]
    public event AsyncEventHandler<SSHReverseTunnelSSHKeyboardInteractiveEventArgs> OnSSHKeyboardInteractive;

    [EditorBrowsable(EditorBrowsableState.Never)]
    public async Task FireSSHKeyboardInteractive(string name, string instructions, string prompt, string[] response, bool echoResponse, CancellationToken cancellationToken) {
      // response is an in/out slot, while echoResponse is passed in only. A handler's answer goes
      // back through response[0].
      if (OnSSHKeyboardInteractive != null) {
        SSHReverseTunnelSSHKeyboardInteractiveEventArgs e = new SSHReverseTunnelSSHKeyboardInteractiveEventArgs(cancellationToken);
        e.Charset = this.obj.GetCharset();

          e._Name = name;
          e._Instructions = instructions;
          e._Prompt = prompt;
          // Handlers start from the session's current response value, which may be null.
          e._Response = response[0];
          e._EchoResponse = echoResponse;
        this.objLock.EnterEventHandler();
        try {
          Delegate[] oDelegates = OnSSHKeyboardInteractive.GetInvocationList();
          for (int i = 0; i < oDelegates.Length; i++) {
            AsyncEventHandler<SSHReverseTunnelSSHKeyboardInteractiveEventArgs> handler = (AsyncEventHandler<SSHReverseTunnelSSHKeyboardInteractiveEventArgs>) oDelegates[i];
            e.CancellationToken.ThrowIfCancellationRequested();
              await InvokeHandler(() => handler(this, e));
          }
        }
        catch (System.Exception ex) {
          SshException _ex = new SshException(ex, -1, "An unhandled error occurred in the SSHKeyboardInteractive event handler: " + ex.Message);    
          await ReportEventError(_ex, cancellationToken);
          this.obj.ReportError(_ex);
        } finally {
          this.objLock.ExitEventHandler();
        }
        // The response is copied back even if a later handler failed, so one that answered before
        // the failure is not lost.
        response[0] = e._Response;

      }
    }

    /// <summary>
    /// Fired after the server presents its public key to the client.
    /// </summary>
    [DescriptionAttribute("Fired after the server presents its public key to the client.")]
    public event AsyncEventHandler<SSHReverseTunnelSSHServerAuthenticationEventArgs> OnSSHServerAuthentication;

    [EditorBrowsable(EditorBrowsableState.Never)]
    public async Task FireSSHServerAuthentication(byte[] hostKey, string fingerprint, string keyAlgorithm, string certSubject, string certIssuer, string status, bool[] accept, CancellationToken cancellationToken) {
      // accept is an in/out slot holding the session's own verdict on the presented key. The key
      // bytes and certificate fields are passed as given.
      if (OnSSHServerAuthentication != null) {
        SSHReverseTunnelSSHServerAuthenticationEventArgs e = new SSHReverseTunnelSSHServerAuthenticationEventArgs(cancellationToken);
        e.Charset = this.obj.GetCharset();

          e._HostKeyB = hostKey;
          e._Fingerprint = fingerprint;
          e._KeyAlgorithm = keyAlgorithm;
          e._CertSubject = certSubject;
          e._CertIssuer = certIssuer;
          e._Status = status;
          // Without subscribers accept[0] keeps the session's verdict. With subscribers, the last
          // handler to set Accept decides.
          e._Accept = accept[0];
        this.objLock.EnterEventHandler();
        try {
          Delegate[] oDelegates = OnSSHServerAuthentication.GetInvocationList();
          for (int i = 0; i < oDelegates.Length; i++) {
            AsyncEventHandler<SSHReverseTunnelSSHServerAuthenticationEventArgs> handler = (AsyncEventHandler<SSHReverseTunnelSSHServerAuthenticationEventArgs>) oDelegates[i];
            e.CancellationToken.ThrowIfCancellationRequested();
              await InvokeHandler(() => handler(this, e));
          }
        }
        catch (System.Exception ex) {
          SshException _ex = new SshException(ex, -1, "An unhandled error occurred in the SSHServerAuthentication event handler: " + ex.Message);    
          await ReportEventError(_ex, cancellationToken);
          this.obj.ReportError(_ex);
        } finally {
          this.objLock.ExitEventHandler();
        }
        // The final verdict is written back for the session after the finally block.
        accept[0] = e._Accept;

      }
    }

    /// <summary>
    /// Fired to track the progress of the secure connection.
    /// </summary>
    [DescriptionAttribute("Fired to track the progress of the secure connection.")]
    public event AsyncEventHandler<SSHReverseTunnelSSHStatusEventArgs> OnSSHStatus;

    [EditorBrowsable(EditorBrowsableState.Never)]
    public async Task FireSSHStatus(string message, CancellationToken cancellationToken) {
      // Carries only a status message string.
      if (OnSSHStatus != null) {
        SSHReverseTunnelSSHStatusEventArgs e = new SSHReverseTunnelSSHStatusEventArgs(cancellationToken);
        e.Charset = this.obj.GetCharset();

          e._Message = message;
        this.objLock.EnterEventHandler();
        try {
          Delegate[] oDelegates = OnSSHStatus.GetInvocationList();
          for (int i = 0; i < oDelegates.Length; i++) {
            AsyncEventHandler<SSHReverseTunnelSSHStatusEventArgs> handler = (AsyncEventHandler<SSHReverseTunnelSSHStatusEventArgs>) oDelegates[i];
            e.CancellationToken.ThrowIfCancellationRequested();
              // Status handlers run in sequence like all the others, and none can return a value
              // to the session.
              await InvokeHandler(() => handler(this, e));
          }
        }
        catch (System.Exception ex) {
          SshException _ex = new SshException(ex, -1, "An unhandled error occurred in the SSHStatus event handler: " + ex.Message);    
          await ReportEventError(_ex, cancellationToken);
          this.obj.ReportError(_ex);
        } finally {
          this.objLock.ExitEventHandler();
        }
      }
    }
    #endregion

    /*
     * This helper method reports an exception encountered while firing an event
     * back to the component's OnError event. If OnError is unhandled, nothing happens.
    */
    private async Task ReportEventError(SshException ce, CancellationToken cancellationToken) {
      // Runs OnError handlers directly. It sets no charset on the args, does not enter the
      // event-handler bracket and checks no cancellation between handlers. It is called only from
      // inside another Fire method's bracket.
      if (OnError != null) {
      SSHReverseTunnelErrorEventArgs args = new SSHReverseTunnelErrorEventArgs(cancellationToken);
      // The code and description come from the wrapper built by the calling Fire method: code -1
      // and the unhandled-error text.
      args._ErrorCode = ce.GetCode();
      args._Description = ce.GetDescription();
      	try {
        	Delegate[] oDelegates = OnError.GetInvocationList();
        	for (int i = 0; i < oDelegates.Length; i++) {
          		AsyncEventHandler<SSHReverseTunnelErrorEventArgs> handler = (AsyncEventHandler<SSHReverseTunnelErrorEventArgs>) oDelegates[i];
          		await InvokeHandler(() => handler(this, args));
        	}
        }
        catch (System.Exception) {
          /* ignore any exceptions originating from OnError */
        }
      }
    }

		[DescriptionAttribute("If set to a valid Control, all event calls are synchronized through it.")]
		[BrowsableAttribute(true)]
		[DefaultValue(null)]
		public SynchronizationContext InvokeThrough {
			get { return invoker;}
			set { invoker = value;}
		}

		private async Task InvokeHandler(Func<Task> invoke) {
			// InvokeThrough is read once into a local so a concurrent change cannot switch
			// contexts between the check and the Post.
			SynchronizationContext c = invoker;
			// With no context set, or when already running on it, the handler is started inline on
			// the current thread without posting.
			if (c != null && c != SynchronizationContext.Current) {
        // The TaskCompletionSource carries the handler's own Task out of the posted callback.
        // RunContinuationsAsynchronously keeps the awaiting code from resuming inline inside the
        // target context's callback.
        var posted = new TaskCompletionSource<Task>(TaskCreationOptions.RunContinuationsAsynchronously);
        c.Post(state => {
          // runs on target sync context/thread
          try {
            // invoke() starts the handler on the target context. A synchronous throw before it
            // returns a Task becomes a faulted outer task instead of escaping into the context.
            posted.TrySetResult(invoke());
          }
          catch (Exception ex) {
            posted.TrySetException(ex);
          }
        }, null);
        // The outer await waits until the posted callback has started the handler, and the inner
        // await waits for the handler to finish. Both synchronous and asynchronous handler
        // failures surface here.
        await (await posted.Task);
      }
			else {
				await invoke();
			}
		}



    #region Properties

    /// <include file='raldarixnetframework_async/doc/raldarixnetframework_async.xml' path='//SSHReverseTunnel/props[@name="SyncRoot"]/*' />
    [DescriptionAttribute("Gets or sets an object that can be used to synchronize access to this component.")]
    [BrowsableAttribute(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public object SyncRoot {
      // Passed straight to and from the session, with no SshException wrapping, unlike the
      // properties below.
      get { return obj.GetSyncRoot(); }
      set { obj.SetSyncRoot(value); }
    }

    [CategoryAttribute("SSHReverseTunnel")]
    [BrowsableAttribute(true)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    [DescriptionAttribute("A collection of currently open channels.")]
    public SSHRTChannelMap Channels {
      get {
        try {
          // Each read builds a fresh SSHRTChannelMap over the session's collection, so the map
          // reflects the collection rather than a copy taken earlier.
          ChannelCollection retVal = obj.GetChannels();
          return new SSHRTChannelMap(retVal);
        }
        catch (SshException ex) {
          // The component name is attached so a caller catching RaldaRixException can tell which
          // component failed. The original SshException is kept inside.
          throw new RaldaRixException(ex, "SSHReverseTunnel");
        }
      }
    }
    /// <include file='raldarixnetframework_async/doc/raldarixnetframework_async.xml' path='//SSHReverseTunnel/props[@name="Connected"]/*' />
    [BrowsableAttribute(false)]
    [ReadOnlyAttribute(true)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    [DefaultValueAttribute(false)]
    [CategoryAttribute("SSHReverseTunnel")]
    [DescriptionAttribute("The component to be connected.")]		
		public bool Connected {
      get {
        try
        {
          // State is asked of the session on every read. Nothing is cached in this class.
          return obj.IsConnected();
        }
        catch(SshException ex)
        {
          throw new RaldaRixException(ex, "SSHReverseTunnel");
        }
      }
		}

    /// <include file='raldarixnetframework_async/doc/raldarixnetframework_async.xml' path='//SSHReverseTunnel/props[@name="Firewall"]/*' />
    [BrowsableAttribute(true)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
    [CategoryAttribute("SSHReverseTunnel")]
    [DescriptionAttribute("A set of properties related to firewall access.")]		
		public Firewall Firewall {
      get {
        try
        {
          // Null from the session stays null. Otherwise each read returns a new Firewall wrapper,
          // so two reads give two different wrapper objects over the session's settings.
          FirewallSettings retVal = obj.GetFirewall();
          return retVal == null ? null : new Firewall(retVal);
        }
        catch(SshException ex)
        {
          throw new RaldaRixException(ex, "SSHReverseTunnel");
        }
      }
      set {
        try
        {
          // The setter unwraps to the session's own type, and a null value passes through to the
          // session as null.
          obj.SetFirewall(value == null ? null : value.Unwrap());
        }
        catch(SshException ex)
        {
          throw new RaldaRixException(ex, "SSHReverseTunnel");
        }
      }
		}

    [EditorBrowsable(EditorBrowsableState.Never)]
    private bool ShouldSerializeFirewall() 
		{
			// Designer hook: the Firewall is written only when the getter returns non-null. A
			// getter failure surfaces here as RaldaRixException.
			return (this.Firewall != null);
		}
    
    /// <include file='raldarixnetframework_async/doc/raldarixnetframework_async.xml' path='//SSHReverseTunnel/props[@name="LocalHost"]/*' />
    [BrowsableAttribute(true)]
    [DefaultValueAttribute("")]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    [CategoryAttribute("SSHReverseTunnel")]
    [DescriptionAttribute("The name of the local host or user-assigned IP interface through which connections are initiated or accepted.")]		
		public string LocalHost {
      get {
        try
        {
          // With a DefaultValue of an empty string and Hidden serialization visibility, this
          // property is never written by a designer.
          return obj.GetLocalHost();
        }
        catch(SshException ex)
        {
          throw new RaldaRixException(ex, "SSHReverseTunnel");
        }
      }
      set {
        try
        {
          obj.SetLocalHost(value);
        }
        catch(SshException ex)
        {
          throw new RaldaRixException(ex, "SSHReverseTunnel");
        }
      }
		}

    /// <include file='raldarixnetframework_async/doc/raldarixnetframework_async.xml' path='//SSHReverseTunnel/props[@name="LocalPort"]/*' />
    [BrowsableAttribute(true)]
    [DefaultValueAttribute(0)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    [CategoryAttribute("SSHReverseTunnel")]
    [DescriptionAttribute("The TCP port in the local host where the component binds.")]		
		public int LocalPort {
      get {
        try
        {
          // The constructor sets this to 0, which equals the DefaultValue.
          return obj.GetLocalPort();
        }
        catch(SshException ex)
        {
          throw new RaldaRixException(ex, "SSHReverseTunnel");
        }
      }
      set {
        try
        {
          obj.SetLocalPort(value);
        }
        catch(SshException ex)
        {
          throw new RaldaRixException(ex, "SSHReverseTunnel");
        }
      }
		}

    /// <include file='raldarixnetframework_async/doc/raldarixnetframework_async.xml' path='//SSHReverseTunnel/props[@name="SSHAcceptServerHostKey"]/*' />
    [BrowsableAttribute(true)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
    [EditorAttribute("nsoftware.async.RaldaRix.CertificateUITypeEditor, nsoftware.RaldaRix.Design, Version=26.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
    [CategoryAttribute("SSHReverseTunnel")]
    [DescriptionAttribute("Instructs the component to accept the server host key that matches the supplied key.")]		
		public Certificate SSHAcceptServerHostKey {
      get {
        try
        {
          // Kept in the session through GetCertificate and SetCertificate. This is a separate slot
          // from the client certificate behind SSHCert.
          CertificateHandle retVal = obj.GetCertificate();
          return retVal == null ? null : new Certificate(retVal);
        }
        catch(SshException ex)
        {
          throw new RaldaRixException(ex, "SSHReverseTunnel");
        }
      }
      set {
        try
        {
          // Null passes through to the session, and a non-null Certificate is unwrapped to the
          // session's handle type.
          obj.SetCertificate(value == null ? null : value.Unwrap());
        }
        catch(SshException ex)
        {
          throw new RaldaRixException(ex, "SSHReverseTunnel");
        }
      }
		}

    [EditorBrowsable(EditorBrowsableState.Never)]
    private bool ShouldSerializeSSHAcceptServerHostKey() 
		{
			// Serialized only while a host key certificate is set. Reading it goes through the
			// wrapped getter.
			return (this.SSHAcceptServerHostKey != null);
		}
    
    /// <include file='raldarixnetframework_async/doc/raldarixnetframework_async.xml' path='//SSHReverseTunnel/props[@name="SSHAuthMode"]/*' />
    [BrowsableAttribute(true)]
    [DefaultValueAttribute(SSHReverseTunnelSSHAuthModes.amPassword)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    [CategoryAttribute("SSHReverseTunnel")]
    [DescriptionAttribute("The authentication method to be used with the component when calling SSHLogon .")]		
		public SSHReverseTunnelSSHAuthModes SSHAuthMode {
      get {
        try
        {
          // Kept in the session as an int. The cast is unchecked, so a number outside the enum
          // comes back as that raw number.
          return (SSHReverseTunnelSSHAuthModes) obj.GetGssapiMode();
        }
        catch(SshException ex)
        {
          throw new RaldaRixException(ex, "SSHReverseTunnel");
        }
      }
      set {
        try
        {
          // The cast stores the enum member's underlying number, so any int-valued enum value,
          // defined or not, reaches the session.
          obj.SetGssapiMode((int) value);
        }
        catch(SshException ex)
        {
          throw new RaldaRixException(ex, "SSHReverseTunnel");
        }
      }
		}

    /// <include file='raldarixnetframework_async/doc/raldarixnetframework_async.xml' path='//SSHReverseTunnel/props[@name="SSHCert"]/*' />
    [BrowsableAttribute(true)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
    [EditorAttribute("nsoftware.async.RaldaRix.CertificateUITypeEditor, nsoftware.RaldaRix.Design, Version=26.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
    [CategoryAttribute("SSHReverseTunnel")]
    [DescriptionAttribute("A certificate to be used for authenticating the SSHUser .")]		
		public Certificate SSHCert {
      get {
        try
        {
          // Client-side certificate read from the session. It is separate from
          // SSHAcceptServerHostKey.
          CertificateHandle retVal = obj.GetClientCertificate();
          return retVal == null ? null : new Certificate(retVal);
        }
        catch(SshException ex)
        {
          throw new RaldaRixException(ex, "SSHReverseTunnel");
        }
      }
      set {
        try
        {
          // Null clears the session's client certificate, and a non-null value is unwrapped first.
          obj.SetClientCertificate(value == null ? null : value.Unwrap());
        }
        catch(SshException ex)
        {
          throw new RaldaRixException(ex, "SSHReverseTunnel");
        }
      }
		}

    [EditorBrowsable(EditorBrowsableState.Never)]
    private bool ShouldSerializeSSHCert() 
		{
			// Serialized only while a client certificate is set.
			return (this.SSHCert != null);
		}
    
    /// <include file='raldarixnetframework_async/doc/raldarixnetframework_async.xml' path='//SSHReverseTunnel/props[@name="SSHCompressionAlgorithms"]/*' />
    [BrowsableAttribute(true)]
    [DefaultValueAttribute("none,zlib")]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    [CategoryAttribute("SSHReverseTunnel")]
    [DescriptionAttribute("The comma-separated list containing all allowable compression algorithms.")]		
		public string SSHCompressionAlgorithms {
      get {
        try
        {
          // The comma-separated list is returned exactly as the session holds it.
          return obj.GetCompressionAlgorithms();
        }
        catch(SshException ex)
        {
          throw new RaldaRixException(ex, "SSHReverseTunnel");
        }
      }
      set {
        try
        {
          // This wrapper neither parses nor checks the list, and any SshException from the session
          // comes back as RaldaRixException.
          obj.SetCompressionAlgorithms(value);
        }
        catch(SshException ex)
        {
          throw new RaldaRixException(ex, "SSHReverseTunnel");
        }
      }
		}

    /// <include file='raldarixnetframework_async/doc/raldarixnetframework_async.xml' path='//SSHReverseTunnel/props[@name="SSHEncryptionAlgorithms"]/*' />
    [BrowsableAttribute(true)]
    [DefaultValueAttribute("aes256-ctr,aes192-ctr,aes128-ctr,3des-ctr,aes256-gcm@openssh.com,aes128-gcm@openssh.com,chacha20-poly1305@openssh.com")]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    [CategoryAttribute("SSHReverseTunnel")]
    [DescriptionAttribute("The comma-separated list containing all allowable encryption algorithms.")]		
		public string SSHEncryptionAlgorithms {
      get {
        try
        {
          return obj.GetEncryptionAlgorithms();
        }
        catch(SshException ex)
        {
          throw new RaldaRixException(ex, "SSHReverseTunnel");
        }
      }
      set {
        try
        {
          // Passed to the session unchanged, and the constructor's list is replaced as a whole.
          obj.SetEncryptionAlgorithms(value);
        }
        catch(SshException ex)
        {
          throw new RaldaRixException(ex, "SSHReverseTunnel");
        }
      }
		}

    /// <include file='raldarixnetframework_async/doc/raldarixnetframework_async.xml' path='//SSHReverseTunnel/props[@name="SSHHost"]/*' />
    [BrowsableAttribute(true)]
    [DefaultValueAttribute("")]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    [CategoryAttribute("SSHReverseTunnel")]
    [DescriptionAttribute("The address of the Secure Shell (SSH) host.")]		
		public string SSHHost {
      get {
        try
        {
          // Empty by default from the constructor.
          return obj.GetHost();
        }
        catch(SshException ex)
        {
          throw new RaldaRixException(ex, "SSHReverseTunnel");
        }
      }
      set {
        try
        {
          // Stored in the session. The SSHLogon overloads do not read this property and take their
          // own host argument.
          obj.SetHost(value);
        }
        catch(SshException ex)
        {
          throw new RaldaRixException(ex, "SSHReverseTunnel");
        }
      }
		}

    /// <include file='raldarixnetframework_async/doc/raldarixnetframework_async.xml' path='//SSHReverseTunnel/props[@name="SSHPassword"]/*' />
    [BrowsableAttribute(true)]
    [DefaultValueAttribute("")]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    [CategoryAttribute("SSHReverseTunnel")]
    [DescriptionAttribute("The password for Secure Shell (SSH) password-based authentication.")]		
		public string SSHPassword {
      get {
        try
        {
          return obj.GetPassword();
        }
        catch(SshException ex)
        {
          throw new RaldaRixException(ex, "SSHReverseTunnel");
        }
      }
      set {
        try
        {
          obj.SetPassword(value);
        }
        catch(SshException ex)
        {
          throw new RaldaRixException(ex, "SSHReverseTunnel");
        }
      }
		}

    /// <include file='raldarixnetframework_async/doc/raldarixnetframework_async.xml' path='//SSHReverseTunnel/props[@name="SSHPort"]/*' />
    [BrowsableAttribute(true)]
    [DefaultValueAttribute(22)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    [CategoryAttribute("SSHReverseTunnel")]
    [DescriptionAttribute("The port on the Secure Shell (SSH) server where the SSH service is running; by default, 22.")]		
		public int SSHPort {
      get {
        try
        {
          return obj.GetPort();
        }
        catch(SshException ex)
        {
          throw new RaldaRixException(ex, "SSHReverseTunnel");
        }
      }
      set {
        try
        {
          // The constructor sets 22 here, which equals the DefaultValue.
          obj.SetPort(value);
        }
        catch(SshException ex)
        {
          throw new RaldaRixException(ex, "SSHReverseTunnel");
        }
      }
		}

    /// <include file='raldarixnetframework_async/doc/raldarixnetframework_async.xml' path='//SSHReverseTunnel/props[@name="SSHUser"]/*' />
    [BrowsableAttribute(true)]
    [DefaultValueAttribute("")]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    [CategoryAttribute("SSHReverseTunnel")]
    [DescriptionAttribute("The username for Secure Shell (SSH) authentication.")]		
		public string SSHUser {
      get {
        try
        {
          return obj.GetUsername();
        }
        catch(SshException ex)
        {
          throw new RaldaRixException(ex, "SSHReverseTunnel");
        }
      }
      set {
        try
        {
          // Stored in the session as given, with no trimming or null handling here.
          obj.SetUsername(value);
        }
        catch(SshException ex)
        {
          throw new RaldaRixException(ex, "SSHReverseTunnel");
        }
      }
		}

    /// <include file='raldarixnetframework_async/doc/raldarixnetframework_async.xml' path='//SSHReverseTunnel/props[@name="Timeout"]/*' />
    [BrowsableAttribute(true)]
    [DefaultValueAttribute(60)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    [CategoryAttribute("SSHReverseTunnel")]
    [DescriptionAttribute("This property includes the timeout for the component.")]		
		public int Timeout {
      get {
        try
        {
          // The constructor sets 60, which equals the DefaultValue.
          return obj.GetTimeout();
        }
        catch(SshException ex)
        {
          throw new RaldaRixException(ex, "SSHReverseTunnel");
        }
      }
      set {
        try
        {
          // Validation of the value, for example negative or zero, is left to the session. Its
          // error comes back as RaldaRixException.
          obj.SetTimeout(value);
        }
        catch(SshException ex)
        {
          // Rejection by the session reaches the caller as RaldaRixException tagged with the
          // component name.
          throw new RaldaRixException(ex, "SSHReverseTunnel");
        }
      }
		}
    #endregion  

    #region Methods

    /// <include file='raldarixnetframework_async/doc/raldarixnetframework_async.xml' path='//SSHReverseTunnel/methods[@name="CancelForwarding(string,int)" and count(params/param[(position() = 1 or position() = 2) and not(@direction) or @direction="in"]) = 2]/*' />
  public Task CancelForwarding(string address, int port) {
    // Convenience overload. CancellationToken.None gives the session a token that never cancels
    // for this call.
    return CancelForwarding(address, port, CancellationToken.None);
  }

  /// <include file='raldarixnetframework_async/doc/raldarixnetframework_async.xml' path='//SSHReverseTunnel/methods[@name="CancelForwarding(string,int,CancellationToken)" and count(params/param[(position() = 1 or position() = 2) and not(@direction) or @direction="in"]) = 2]/*' />
  public async Task CancelForwarding(string address, int port, CancellationToken cancellationToken) {
    // Disposal is checked before anything else, so a disposed component reports
    // ObjectDisposedException before any license or argument handling.
    if (disposed) {
      throw new System.ObjectDisposedException("SSHReverseTunnel");
    }
    // Copied to a local so the whole call uses one session reference. obj is null only if the
    // session failed to build, because the constructor continues past an SshException; that case
    // is reported as disposed too.
    TunnelSession localObj = obj;
    if (localObj == null) {
      throw new System.ObjectDisposedException("SSHReverseTunnel");
    }
    // The license check runs before waiting for the lock, so an unlicensed call fails without
    // queuing behind other calls.
    RTKCheck();
    // TryEnterAsync may complete with false. The call still goes ahead, but without BeginCall and
    // without installing its token, and EndCall is told that nothing was entered.
    bool entered = await objLock.TryEnterAsync(cancellationToken);
    if(entered) {
      objLock.BeginCall();
    }
    try {
      if (entered) {
        // The token is installed only while the lock is held, so two overlapping callers that both
        // entered cannot overwrite each other's token during the call.
        localObj.SetCancellationToken(cancellationToken);
      }

      // The address and port should match an earlier RequestForwarding pair.
      await localObj.CancelForwardAsync(address, port);
	}catch(SshException ex){
	  // A cancellation buried in the SshException chain is rethrown as TaskCanceledException. Any
	  // other failure becomes RaldaRixException carrying the component name.
	  CheckCancelException(ex);
	  throw new RaldaRixException(ex, "SSHReverseTunnel");
	}
finally {
      // Putting None back stops a later call from inheriting this call's token. It is skipped
      // after disposal so a disposed session is left alone.
      if ((entered) && !disposed) {
        localObj.SetCancellationToken(CancellationToken.None);
      }
      // Runs whether or not the lock was entered. The flag tells EndCall which case applies, so
      // release stays balanced with the earlier enter.
      objLock.EndCall(entered);
    }
  }

    /// <include file='raldarixnetframework_async/doc/raldarixnetframework_async.xml' path='//SSHReverseTunnel/methods[@name="CloseChannel(string)" and count(params/param[(position() = 1) and not(@direction) or @direction="in"]) = 1]/*' />
  public Task CloseChannel(string channelId) {
    // Convenience overload with a token that never cancels.
    return CloseChannel(channelId, CancellationToken.None);
  }

  /// <include file='raldarixnetframework_async/doc/raldarixnetframework_async.xml' path='//SSHReverseTunnel/methods[@name="CloseChannel(string,CancellationToken)" and count(params/param[(position() = 1) and not(@direction) or @direction="in"]) = 1]/*' />
  public async Task CloseChannel(string channelId, CancellationToken cancellationToken) {
    // Same guard order as the other operations: disposal, then the session reference, then the
    // license, then the lock.
    if (disposed) {
      throw new System.ObjectDisposedException("SSHReverseTunnel");
    }
    TunnelSession localObj = obj;
    if (localObj == null) {
      throw new System.ObjectDisposedException("SSHReverseTunnel");
    }
    RTKCheck();
    bool entered = await objLock.TryEnterAsync(cancellationToken);
    if(entered) {
      objLock.BeginCall();
    }
    try {
      if (entered) {
        localObj.SetCancellationToken(cancellationToken);
      }

      // The id is passed through unchanged. The same kind of id string reaches handlers through
      // the SSHChannel events.
      await localObj.CloseChannelAsync(channelId);
	}catch(SshException ex){
	  CheckCancelException(ex);
	  throw new RaldaRixException(ex, "SSHReverseTunnel");
	}
finally {
      if ((entered) && !disposed) {
        localObj.SetCancellationToken(CancellationToken.None);
      }
      // Released on every path, including an SshException that was turned into RaldaRixException.
      objLock.EndCall(entered);
    }
  }

    /// <include file='raldarixnetframework_async/doc/raldarixnetframework_async.xml' path='//SSHReverseTunnel/methods[@name="Config(string)" and count(params/param[(position() = 1) and not(@direction) or @direction="in"]) = 1]/*' />
  public Task<string> Config(string configurationString) {
    // Convenience overload. The returned task yields the configuration answer string.
    return Config(configurationString, CancellationToken.None);
  }

  /// <include file='raldarixnetframework_async/doc/raldarixnetframework_async.xml' path='//SSHReverseTunnel/methods[@name="Config(string,CancellationToken)" and count(params/param[(position() = 1) and not(@direction) or @direction="in"]) = 1]/*' />
  public async Task<string> Config(string configurationString, CancellationToken cancellationToken) {
    if (disposed) {
      throw new System.ObjectDisposedException("SSHReverseTunnel");
    }
    TunnelSession localObj = obj;
    if (localObj == null) {
      throw new System.ObjectDisposedException("SSHReverseTunnel");
    }
    // These four keys are answered here without the runtime key check, the lock or the session, so
    // they work even before licensing passes. The comparisons are exact and case-sensitive, so
    // "nodeid" goes on to the session.
    if (configurationString == "NodeID") {
      return NodeIdProvider.GetNodeId();
    }
    if (configurationString == "BuildInfo") {
      // BuildInfo and MajorVersion are literals and are not read back from the build number given
      // to the session in the constructor.
      return "26.0.9786";
    }
    if (configurationString == "MajorVersion") {
      return "26";
    }
    if (configurationString == "LicenseInfo") {
      // Uses rtk as it stands, which may be null when no key was supplied or derived.
      return LicenseHelper.GetLicenseInfo(19, typeof(SSHReverseTunnel), rtk, "");
    }
    // For example, " usefipscompliantapi=true" is trimmed to "usefipscompliantapi=true", matches
    // the prefix ignoring case, and has '=' after position 0, so FIPS is enabled. A bare
    // "UseFIPSCompliantAPI" has no '=' and is left to the session alone.
    if (configurationString != null && configurationString.Trim().StartsWith("UseFIPSCompliantAPI", StringComparison.CurrentCultureIgnoreCase) && configurationString.IndexOf('=') > 0){
      // FIPS is switched on first, and the same string still continues to the session below.
      LicenseHelper.EnableFips(rtk);
    }
    RTKCheck();
    bool entered = await objLock.TryEnterAsync(cancellationToken);
    if(entered) {
      objLock.BeginCall();
    }
    try {
      if (entered) {
        localObj.SetCancellationToken(cancellationToken);
      }

      // Every other string, null included, reaches the session's ConfigAsync, and its string
      // result is returned as is.
      return await localObj.ConfigAsync(configurationString);
	}catch(SshException ex){
	  CheckCancelException(ex);
	  throw new RaldaRixException(ex, "SSHReverseTunnel");
	}
finally {
      if ((entered) && !disposed) {
        localObj.SetCancellationToken(CancellationToken.None);
      }
      objLock.EndCall(entered);
    }
  }

    /// <include file='raldarixnetframework_async/doc/raldarixnetframework_async.xml' path='//SSHReverseTunnel/methods[@name="DecodePacket(string)" and count(params/param[(position() = 1) and not(@direction) or @direction="in"]) = 1]/*' />
  public Task<byte[]> DecodePacket(string encodedPacket) {
    // Convenience overload. The result is the decoded bytes.
    return DecodePacket(encodedPacket, CancellationToken.None);
  }

  /// <include file='raldarixnetframework_async/doc/raldarixnetframework_async.xml' path='//SSHReverseTunnel/methods[@name="DecodePacket(string,CancellationToken)" and count(params/param[(position() = 1) and not(@direction) or @direction="in"]) = 1]/*' />
  public async Task<byte[]> DecodePacket(string encodedPacket, CancellationToken cancellationToken) {
    if (disposed) {
      throw new System.ObjectDisposedException("SSHReverseTunnel");
    }
    TunnelSession localObj = obj;
    if (localObj == null) {
      throw new System.ObjectDisposedException("SSHReverseTunnel");
    }
    RTKCheck();
    bool entered = await objLock.TryEnterAsync(cancellationToken);
    if(entered) {
      objLock.BeginCall();
    }
    try {
      if (entered) {
        localObj.SetCancellationToken(cancellationToken);
      }

      // The string goes in and bytes come out. EncodePacket is the opposite direction.
      return await localObj.DecodePacketAsync(encodedPacket);
	}catch(SshException ex){
	  CheckCancelException(ex);
	  throw new RaldaRixException(ex, "SSHReverseTunnel");
	}
finally {
      if ((entered) && !disposed) {
        localObj.SetCancellationToken(CancellationToken.None);
      }
      objLock.EndCall(entered);
    }
  }

    /// <include file='raldarixnetframework_async/doc/raldarixnetframework_async.xml' path='//SSHReverseTunnel/methods[@name="DoEvents()" and count(params/param[(position() = 1) and not(@direction) or @direction="in"]) = 0]/*' />
  public Task DoEvents() {
    // Convenience overload with a token that never cancels.
    return DoEvents(CancellationToken.None);
  }

  /// <include file='raldarixnetframework_async/doc/raldarixnetframework_async.xml' path='//SSHReverseTunnel/methods[@name="DoEvents(CancellationToken)" and count(params/param[(position() = 1) and not(@direction) or @direction="in"]) = 0]/*' />
  public async Task DoEvents(CancellationToken cancellationToken) {
    if (disposed) {
      throw new System.ObjectDisposedException("SSHReverseTunnel");
    }
    TunnelSession localObj = obj;
    if (localObj == null) {
      throw new System.ObjectDisposedException("SSHReverseTunnel");
    }
    RTKCheck();
    bool entered = await objLock.TryEnterAsync(cancellationToken);
    if(entered) {
      objLock.BeginCall();
    }
    try {
      if (entered) {
        localObj.SetCancellationToken(cancellationToken);
      }

      // The lock, if entered, is held until the session's call completes, and the caller's token
      // stays installed for that whole time.
      await localObj.DoEventsAsync();
	}catch(SshException ex){
	  CheckCancelException(ex);
	  throw new RaldaRixException(ex, "SSHReverseTunnel");
	}
finally {
      if ((entered) && !disposed) {
        localObj.SetCancellationToken(CancellationToken.None);
      }
      objLock.EndCall(entered);
    }
  }

    /// <include file='raldarixnetframework_async/doc/raldarixnetframework_async.xml' path='//SSHReverseTunnel/methods[@name="EncodePacket(byte[])" and count(params/param[(position() = 1) and not(@direction) or @direction="in"]) = 1]/*' />
  public Task<string> EncodePacket(byte[] packet) {
    // Convenience overload. The result is the encoded string.
    return EncodePacket(packet, CancellationToken.None);
  }

  /// <include file='raldarixnetframework_async/doc/raldarixnetframework_async.xml' path='//SSHReverseTunnel/methods[@name="EncodePacket(byte[],CancellationToken)" and count(params/param[(position() = 1) and not(@direction) or @direction="in"]) = 1]/*' />
  public async Task<string> EncodePacket(byte[] packet, CancellationToken cancellationToken) {
    if (disposed) {
      throw new System.ObjectDisposedException("SSHReverseTunnel");
    }
    TunnelSession localObj = obj;
    if (localObj == null) {
      throw new System.ObjectDisposedException("SSHReverseTunnel");
    }
    RTKCheck();
    bool entered = await objLock.TryEnterAsync(cancellationToken);
    if(entered) {
      objLock.BeginCall();
    }
    try {
      if (entered) {
        localObj.SetCancellationToken(cancellationToken);
      }

      // Bytes go in and a string comes out. The array is passed by reference, not copied.
      return await localObj.EncodePacketAsync(packet);
	}catch(SshException ex){
	  CheckCancelException(ex);
	  throw new RaldaRixException(ex, "SSHReverseTunnel");
	}
finally {
      if ((entered) && !disposed) {
        localObj.SetCancellationToken(CancellationToken.None);
      }
      objLock.EndCall(entered);
    }
  }

    /// <include file='raldarixnetframework_async/doc/raldarixnetframework_async.xml' path='//SSHReverseTunnel/methods[@name="ExchangeKeys()" and count(params/param[(position() = 1) and not(@direction) or @direction="in"]) = 0]/*' />
  public Task ExchangeKeys() {
    // Convenience overload with a token that never cancels.
    return ExchangeKeys(CancellationToken.None);
  }

  /// <include file='raldarixnetframework_async/doc/raldarixnetframework_async.xml' path='//SSHReverseTunnel/methods[@name="ExchangeKeys(CancellationToken)" and count(params/param[(position() = 1) and not(@direction) or @direction="in"]) = 0]/*' />
  public async Task ExchangeKeys(CancellationToken cancellationToken) {
    // Same guard sequence as the other operations. A cancelled token surfaces as
    // TaskCanceledException rather than as RaldaRixException.
    if (disposed) {
      throw new System.ObjectDisposedException("SSHReverseTunnel");
    }
    TunnelSession localObj = obj;
    if (localObj == null) {
      throw new System.ObjectDisposedException("SSHReverseTunnel");
    }
    RTKCheck();
    bool entered = await objLock.TryEnterAsync(cancellationToken);
    if(entered) {
      objLock.BeginCall();
    }
    try {
      if (entered) {
        localObj.SetCancellationToken(cancellationToken);
      }

      await localObj.DisconnectAsync();
	}catch(SshException ex){
	  CheckCancelException(ex);
	  throw new RaldaRixException(ex, "SSHReverseTunnel");
	}
finally {
      if ((entered) && !disposed) {
        localObj.SetCancellationToken(CancellationToken.None);
      }
      objLock.EndCall(entered);
    }
  }

    /// <include file='raldarixnetframework_async/doc/raldarixnetframework_async.xml' path='//SSHReverseTunnel/methods[@name="GetSSHParam(byte[],string)" and count(params/param[(position() = 1 or position() = 2) and not(@direction) or @direction="in"]) = 2]/*' />
  public Task<string> GetSSHParam(byte[] payload, string field) {
    // Convenience overload. The field value comes back as a string.
    return GetSSHParam(payload, field, CancellationToken.None);
  }

  /// <include file='raldarixnetframework_async/doc/raldarixnetframework_async.xml' path='//SSHReverseTunnel/methods[@name="GetSSHParam(byte[],string,CancellationToken)" and count(params/param[(position() = 1 or position() = 2) and not(@direction) or @direction="in"]) = 2]/*' />
  public async Task<string> GetSSHParam(byte[] payload, string field, CancellationToken cancellationToken) {
    if (disposed) {
      throw new System.ObjectDisposedException("SSHReverseTunnel");
    }
    TunnelSession localObj = obj;
    if (localObj == null) {
      throw new System.ObjectDisposedException("SSHReverseTunnel");
    }
    RTKCheck();
    bool entered = await objLock.TryEnterAsync(cancellationToken);
    if(entered) {
      objLock.BeginCall();
    }
    try {
      if (entered) {
        localObj.SetCancellationToken(cancellationToken);
      }

      // Reads the named field from the payload. GetSSHParamBytes reads the same kind of field but
      // returns bytes.
      return await localObj.GetParamAsync(payload, field);
	}catch(SshException ex){
	  CheckCancelException(ex);
	  throw new RaldaRixException(ex, "SSHReverseTunnel");
	}
finally {
      if ((entered) && !disposed) {
        localObj.SetCancellationToken(CancellationToken.None);
      }
      objLock.EndCall(entered);
    }
  }

    /// <include file='raldarixnetframework_async/doc/raldarixnetframework_async.xml' path='//SSHReverseTunnel/methods[@name="GetSSHParamBytes(byte[],string)" and count(params/param[(position() = 1 or position() = 2) and not(@direction) or @direction="in"]) = 2]/*' />
  public Task<byte[]> GetSSHParamBytes(byte[] payload, string field) {
    // Convenience overload. The field value comes back as bytes.
    return GetSSHParamBytes(payload, field, CancellationToken.None);
  }

  /// <include file='raldarixnetframework_async/doc/raldarixnetframework_async.xml' path='//SSHReverseTunnel/methods[@name="GetSSHParamBytes(byte[],string,CancellationToken)" and count(params/param[(position() = 1 or position() = 2) and not(@direction) or @direction="in"]) = 2]/*' />
  public async Task<byte[]> GetSSHParamBytes(byte[] payload, string field, CancellationToken cancellationToken) {
    if (disposed) {
      throw new System.ObjectDisposedException("SSHReverseTunnel");
    }
    TunnelSession localObj = obj;
    if (localObj == null) {
      throw new System.ObjectDisposedException("SSHReverseTunnel");
    }
    RTKCheck();
    bool entered = await objLock.TryEnterAsync(cancellationToken);
    if(entered) {
      objLock.BeginCall();
    }
    try {
      if (entered) {
        localObj.SetCancellationToken(cancellationToken);
      }

      // Same lookup as GetSSHParam but typed as a byte array.
      return await localObj.GetParamBytesAsync(payload, field);
	}catch(SshException ex){
	  CheckCancelException(ex);
	  throw new RaldaRixException(ex, "SSHReverseTunnel");
	}
finally {
      if ((entered) && !disposed) {
        localObj.SetCancellationToken(CancellationToken.None);
      }
      objLock.EndCall(entered);
    }
  }

    /// <include file='raldarixnetframework_async/doc/raldarixnetframework_async.xml' path='//SSHReverseTunnel/methods[@name="Interrupt()" and count(params/param[(position() = 1) and not(@direction) or @direction="in"]) = 0]/*' />
  public Task Interrupt() {
    // Convenience overload with a token that never cancels.
    return Interrupt(CancellationToken.None);
  }

  /// <include file='raldarixnetframework_async/doc/raldarixnetframework_async.xml' path='//SSHReverseTunnel/methods[@name="Interrupt(CancellationToken)" and count(params/param[(position() = 1) and not(@direction) or @direction="in"]) = 0]/*' />
  public async Task Interrupt(CancellationToken cancellationToken) {
    if (disposed) {
      throw new System.ObjectDisposedException("SSHReverseTunnel");
    }
    TunnelSession localObj = obj;
    if (localObj == null) {
      throw new System.ObjectDisposedException("SSHReverseTunnel");
    }
    RTKCheck();
    bool entered = await objLock.TryEnterAsync(cancellationToken);
    if(entered) {
      objLock.BeginCall();
    }
    try {
      if (entered) {
        localObj.SetCancellationToken(cancellationToken);
      }

      // Runs under the same guards as every other operation, including the license check and the
      // attempt to enter the lock.
      await localObj.InterruptAsync();
	}catch(SshException ex){
	  CheckCancelException(ex);
	  throw new RaldaRixException(ex, "SSHReverseTunnel");
	}
finally {
      if ((entered) && !disposed) {
        localObj.SetCancellationToken(CancellationToken.None);
      }
      objLock.EndCall(entered);
    }
  }

    /// <include file='raldarixnetframework_async/doc/raldarixnetframework_async.xml' path='//SSHReverseTunnel/methods[@name="RequestForwarding(string,int,string,int)" and count(params/param[(position() = 1 or position() = 2 or position() = 3 or position() = 4) and not(@direction) or @direction="in"]) = 4]/*' />
  public Task RequestForwarding(string address, int port, string forwardingHost, int forwardingPort) {
    // Convenience overload for requesting a forwarding without a cancellation token.
    return RequestForwarding(address, port, forwardingHost, forwardingPort, CancellationToken.None);
  }

  /// <include file='raldarixnetframework_async/doc/raldarixnetframework_async.xml' path='//SSHReverseTunnel/methods[@name="RequestForwarding(string,int,string,int,CancellationToken)" and count(params/param[(position() = 1 or position() = 2 or position() = 3 or position() = 4) and not(@direction) or @direction="in"]) = 4]/*' />
  public async Task RequestForwarding(string address, int port, string forwardingHost, int forwardingPort, CancellationToken cancellationToken) {
    if (disposed) {
      throw new System.ObjectDisposedException("SSHReverseTunnel");
    }
    TunnelSession localObj = obj;
    if (localObj == null) {
      throw new System.ObjectDisposedException("SSHReverseTunnel");
    }
    RTKCheck();
    bool entered = await objLock.TryEnterAsync(cancellationToken);
    if(entered) {
      objLock.BeginCall();
    }
    try {
      if (entered) {
        localObj.SetCancellationToken(cancellationToken);
      }

      // The listening address and port go to the session together with the local forwarding
      // target. CancelForwarding later takes the same address and port pair.
      await localObj.ForwardPortAsync(address, port, forwardingHost, forwardingPort);
	}catch(SshException ex){
	  CheckCancelException(ex);
	  throw new RaldaRixException(ex, "SSHReverseTunnel");
	}
finally {
      if ((entered) && !disposed) {
        localObj.SetCancellationToken(CancellationToken.None);
      }
      objLock.EndCall(entered);
    }
  }

    /// <include file='raldarixnetframework_async/doc/raldarixnetframework_async.xml' path='//SSHReverseTunnel/methods[@name="Reset()" and count(params/param[(position() = 1) and not(@direction) or @direction="in"]) = 0]/*' />
  public Task Reset() {
    // Convenience overload with a token that never cancels.
    return Reset(CancellationToken.None);
  }

  /// <include file='raldarixnetframework_async/doc/raldarixnetframework_async.xml' path='//SSHReverseTunnel/methods[@name="Reset(CancellationToken)" and count(params/param[(position() = 1) and not(@direction) or @direction="in"]) = 0]/*' />
  public async Task Reset(CancellationToken cancellationToken) {
    // Same guard sequence as the other operations. Failures come back as RaldaRixException unless
    // they carry a cancellation.
    if (disposed) {
      throw new System.ObjectDisposedException("SSHReverseTunnel");
    }
    TunnelSession localObj = obj;
    if (localObj == null) {
      throw new System.ObjectDisposedException("SSHReverseTunnel");
    }
    RTKCheck();
    bool entered = await objLock.TryEnterAsync(cancellationToken);
    if(entered) {
      objLock.BeginCall();
    }
    try {
      if (entered) {
        localObj.SetCancellationToken(cancellationToken);
      }

      await localObj.LoginAsync();
	}catch(SshException ex){
	  CheckCancelException(ex);
	  throw new RaldaRixException(ex, "SSHReverseTunnel");
	}
finally {
      if ((entered) && !disposed) {
        localObj.SetCancellationToken(CancellationToken.None);
      }
      objLock.EndCall(entered);
    }
  }

    /// <include file='raldarixnetframework_async/doc/raldarixnetframework_async.xml' path='//SSHReverseTunnel/methods[@name="SendChannelData(string,byte[])" and count(params/param[(position() = 1 or position() = 2) and not(@direction) or @direction="in"]) = 2]/*' />
  public Task SendChannelData(string channelId, byte[] data) {
    // Convenience overload for sending bytes on a channel.
    return SendChannelData(channelId, data, CancellationToken.None);
  }

  /// <include file='raldarixnetframework_async/doc/raldarixnetframework_async.xml' path='//SSHReverseTunnel/methods[@name="SendChannelData(string,byte[],CancellationToken)" and count(params/param[(position() = 1 or position() = 2) and not(@direction) or @direction="in"]) = 2]/*' />
  public async Task SendChannelData(string channelId, byte[] data, CancellationToken cancellationToken) {
    if (disposed) {
      throw new System.ObjectDisposedException("SSHReverseTunnel");
    }
    TunnelSession localObj = obj;
    if (localObj == null) {
      throw new System.ObjectDisposedException("SSHReverseTunnel");
    }
    RTKCheck();
    bool entered = await objLock.TryEnterAsync(cancellationToken);
    if(entered) {
      objLock.BeginCall();
    }
    try {
      if (entered) {
        localObj.SetCancellationToken(cancellationToken);
      }

      // The data array is passed to the session as the same object, without a copy here.
      await localObj.SendChannelDataAsync(channelId, data);
	}catch(SshException ex){
	  CheckCancelException(ex);
	  throw new RaldaRixException(ex, "SSHReverseTunnel");
	}
finally {
      if ((entered) && !disposed) {
        localObj.SetCancellationToken(CancellationToken.None);
      }
      objLock.EndCall(entered);
    }
  }

    /// <include file='raldarixnetframework_async/doc/raldarixnetframework_async.xml' path='//SSHReverseTunnel/methods[@name="SetSSHParam(byte[],string,string)" and count(params/param[(position() = 1 or position() = 2 or position() = 3) and not(@direction) or @direction="in"]) = 3]/*' />
  public Task<byte[]> SetSSHParam(byte[] payload, string fieldType, string fieldValue) {
    // Convenience overload. The result is the payload with the field added.
    return SetSSHParam(payload, fieldType, fieldValue, CancellationToken.None);
  }

  /// <include file='raldarixnetframework_async/doc/raldarixnetframework_async.xml' path='//SSHReverseTunnel/methods[@name="SetSSHParam(byte[],string,string,CancellationToken)" and count(params/param[(position() = 1 or position() = 2 or position() = 3) and not(@direction) or @direction="in"]) = 3]/*' />
  public async Task<byte[]> SetSSHParam(byte[] payload, string fieldType, string fieldValue, CancellationToken cancellationToken) {
    if (disposed) {
      throw new System.ObjectDisposedException("SSHReverseTunnel");
    }
    TunnelSession localObj = obj;
    if (localObj == null) {
      throw new System.ObjectDisposedException("SSHReverseTunnel");
    }
    RTKCheck();
    bool entered = await objLock.TryEnterAsync(cancellationToken);
    if(entered) {
      objLock.BeginCall();
    }
    try {
      if (entered) {
        localObj.SetCancellationToken(cancellationToken);
      }

      // Returns the bytes the session builds from the payload plus the typed field value. Whether
      // the original array is changed is up to the session.
      return await localObj.SetParamAsync(payload, fieldType, fieldValue);
	}catch(SshException ex){
	  CheckCancelException(ex);
	  throw new RaldaRixException(ex, "SSHReverseTunnel");
	}
finally {
      if ((entered) && !disposed) {
        localObj.SetCancellationToken(CancellationToken.None);
      }
      objLock.EndCall(entered);
    }
  }

    /// <include file='raldarixnetframework_async/doc/raldarixnetframework_async.xml' path='//SSHReverseTunnel/methods[@name="SSHLogoff()" and count(params/param[(position() = 1) and not(@direction) or @direction="in"]) = 0]/*' />
  public Task SSHLogoff() {
    // Convenience overload with a token that never cancels.
    return SSHLogoff(CancellationToken.None);
  }

  /// <include file='raldarixnetframework_async/doc/raldarixnetframework_async.xml' path='//SSHReverseTunnel/methods[@name="SSHLogoff(CancellationToken)" and count(params/param[(position() = 1) and not(@direction) or @direction="in"]) = 0]/*' />
  public async Task SSHLogoff(CancellationToken cancellationToken) {
    // Same guard sequence as the other operations. After Dispose this throws
    // ObjectDisposedException before reaching the session.
    if (disposed) {
      throw new System.ObjectDisposedException("SSHReverseTunnel");
    }
    TunnelSession localObj = obj;
    if (localObj == null) {
      throw new System.ObjectDisposedException("SSHReverseTunnel");
    }
    RTKCheck();
    bool entered = await objLock.TryEnterAsync(cancellationToken);
    if(entered) {
      objLock.BeginCall();
    }
    try {
      if (entered) {
        localObj.SetCancellationToken(cancellationToken);
      }

      await localObj.ResetAsync();
	}catch(SshException ex){
	  CheckCancelException(ex);
	  throw new RaldaRixException(ex, "SSHReverseTunnel");
	}
finally {
      if ((entered) && !disposed) {
        localObj.SetCancellationToken(CancellationToken.None);
      }
      objLock.EndCall(entered);
    }
  }

    /// <include file='raldarixnetframework_async/doc/raldarixnetframework_async.xml' path='//SSHReverseTunnel/methods[@name="SSHLogon(string,int)" and count(params/param[(position() = 1 or position() = 2) and not(@direction) or @direction="in"]) = 2]/*' />
  public Task SSHLogon(string SSHHost, int SSHPort) {
    // The parameter names shadow the SSHHost and SSHPort properties, so inside the method they
    // refer to the arguments.
    return SSHLogon(SSHHost, SSHPort, CancellationToken.None);
  }

  /// <include file='raldarixnetframework_async/doc/raldarixnetframework_async.xml' path='//SSHReverseTunnel/methods[@name="SSHLogon(string,int,CancellationToken)" and count(params/param[(position() = 1 or position() = 2) and not(@direction) or @direction="in"]) = 2]/*' />
  public async Task SSHLogon(string SSHHost, int SSHPort, CancellationToken cancellationToken) {
    if (disposed) {
      throw new System.ObjectDisposedException("SSHReverseTunnel");
    }
    TunnelSession localObj = obj;
    if (localObj == null) {
      throw new System.ObjectDisposedException("SSHReverseTunnel");
    }
    RTKCheck();
    bool entered = await objLock.TryEnterAsync(cancellationToken);
    if(entered) {
      objLock.BeginCall();
    }
    try {
      if (entered) {
        localObj.SetCancellationToken(cancellationToken);
      }

      // The host and port arguments go to the session's connect call. The SSHHost and SSHPort
      // properties are not read here.
      await localObj.ConnectPortAsync(SSHHost, SSHPort);
	}catch(SshException ex){
	  CheckCancelException(ex);
	  throw new RaldaRixException(ex, "SSHReverseTunnel");
	}
finally {
      if ((entered) && !disposed) {
        localObj.SetCancellationToken(CancellationToken.None);
      }
      // Called whether or not the lock was entered, so a failed connect still leaves the lock
      // state balanced.
      objLock.EndCall(entered);
    }
  }
    #endregion
  }

}
