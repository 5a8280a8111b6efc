/*
 * Wraps a native SFTP engine, AeadCiphers.ClientEngine, as a .NET Component. The constructor
 * creates the engine, seeds its defaults and runs a license check. Most properties and every
 * public method forward to that engine and rethrow its EngineException as RaldaRixException. The
 * engine receives this instance at construction, and the public Fire methods are where events come
 * in: each builds an event-arguments object, runs the attached handler, and copies values the
 * handler may change back through one-element arrays. Handler exceptions become Error events and
 * engine error reports instead of escaping, and Dispose releases the license object and the
 * engine.
 */
using System;
using System.ComponentModel;
using System.Threading;

namespace nsoftware.RaldaRix {

	/// <summary>The SFTPClient component is a secure file transfer component used to upload and download files using SFTP.</summary>
	[DefaultEvent("OnTransfer")]
	[LicenseProvider(typeof(nsoftware.RaldaRix.SFTPClientExtraValues))]
	public class SFTPClient : System.ComponentModel.Component, AeadCiphers.IComponentApi, AeadCiphers.IEventHost, AeadCiphers.IRuntimeLicensed
	{

		#region Inner Classes
		/// <summary>
		/// Each handler type pairs with one event and one Fire method below, which fills that
		/// event's argument object before calling it.
		/// </summary>
		public delegate void OnConnectedHandler(object sender, SFTPClientConnectedEventArgs e);
		public delegate void OnConnectionStatusHandler(object sender, SFTPClientConnectionStatusEventArgs e);
		public delegate void OnDirListHandler(object sender, SFTPClientDirListEventArgs e);
		public delegate void OnDisconnectedHandler(object sender, SFTPClientDisconnectedEventArgs e);
		public delegate void OnEndTransferHandler(object sender, SFTPClientEndTransferEventArgs e);
		public delegate void OnErrorHandler(object sender, SFTPClientErrorEventArgs e);
		public delegate void OnLogHandler(object sender, SFTPClientLogEventArgs e);
		public delegate void OnSSHCustomAuthHandler(object sender, SFTPClientSSHCustomAuthEventArgs e);
		public delegate void OnSSHKeyboardInteractiveHandler(object sender, SFTPClientSSHKeyboardInteractiveEventArgs e);
		public delegate void OnSSHServerAuthenticationHandler(object sender, SFTPClientSSHServerAuthenticationEventArgs e);
		public delegate void OnSSHStatusHandler(object sender, SFTPClientSSHStatusEventArgs e);
		public delegate void OnStartTransferHandler(object sender, SFTPClientStartTransferEventArgs e);
		public delegate void OnTransferHandler(object sender, SFTPClientTransferEventArgs e);
		#endregion

		#region Constructors and Destructors
		/// <summary>
		/// Key object for LicenseManager.LockContext and UnlockContext; UnlockContext must get the
		/// same object that LockContext got, so it is one shared static instance.
		/// </summary>
		private static readonly object licenseManagerLock = new object();

		/// <summary>
		/// Cached context object. When it is null, GetHttpContext falls back to GetHttpContextBase.
		/// </summary>
		private static object httpCtx = null;

		/// <summary>
		/// Returns the cached context if set, otherwise the base lookup. Any exception from the
		/// lookup is swallowed and reported as null, so the constructor's license branch never
		/// fails on this probe.
		/// </summary>
		private static object GetHttpContext() {
			try {
				return httpCtx ?? GetHttpContextBase();
			} catch {
				return null;
			}
		}

		private static object GetHttpContextBase() {
			return null;
		}

		/// <summary>
		/// The convenience constructors all chain into the container-and-key constructor, passing
		/// null for whatever the caller left out.
		/// </summary>
		public SFTPClient() : this((System.ComponentModel.IContainer)null, (string)null) {
		}

		public SFTPClient(string rtk) : this((System.ComponentModel.IContainer)null, rtk) {
		}

		public SFTPClient(System.ComponentModel.IContainer container) : this(container, (string)null) {
		}

		/// <summary>
		/// Order matters here: the engine and its defaults must exist before licensing, because
		/// later members use obj without null checks. The license step then decides how this
		/// instance is validated.
		/// </summary>
		public SFTPClient(System.ComponentModel.IContainer container, string rtk) {
			// Registering with a container lets the container dispose this component along with
			// its other children.
			if (container != null)
				container.Add(this);
			// An EngineException while building or configuring the engine is swallowed, so
			// construction goes on to licensing even if some defaults were not applied.
			try {
				syncObj = new object();
				// syncObj is created first because the engine receives it and InvokeEvent locks on
				// the same object.
				obj = new AeadCiphers.ClientEngine(this, syncObj);
				obj.SetProductCode("RaldaRix");
				obj.SetBuildNumber("9786");
				// These seeded values match the DefaultValue attributes on the properties below,
				// such as SSHPort 22 and Timeout 60, so the designer treats an untouched component
				// as holding its defaults and does not serialize them.
				obj.SetLocalFile("");
				obj.SetLocalPort(0);
				obj.SetOverwrite(false);
				obj.SetRemoteFile("");
				obj.SetSSHAuthMode(2);
				obj.SetSSHCompressionAlgorithms("none,zlib");
				obj.SetSSHEncryptionAlgorithms("aes256-ctr,aes192-ctr,aes128-ctr,3des-ctr,aes256-gcm@openssh.com,aes128-gcm@openssh.com,chacha20-poly1305@openssh.com");
				obj.SetSSHHost("");
				obj.SetSSHPassword("");
				obj.SetSSHPort(22);
				obj.SetSSHUser("");
				obj.SetStartByte(0L);
				obj.SetTimeout(60);

			} catch (AeadCiphers.EngineException) {
				// ignored
			}

			// Three license paths. An explicit key is checked at once through RTKCheck. When a
			// context object is found outside design time, the check runs under a temporary
			// runtime license context. Otherwise the standard LicenseManager.Validate result is
			// kept in lob.
			if (rtk != null) {
				this.rtk = rtk;
				RTKCheck();
			} else if (GetHttpContext() != null && System.ComponentModel.LicenseManager.CurrentContext.UsageMode != System.ComponentModel.LicenseUsageMode.Designtime) {
				// Locking on the LicenseManager type serializes the swap of the process-wide
				// CurrentContext between instances constructed at the same time on different
				// threads.
				lock (typeof(System.ComponentModel.LicenseManager)) {
					System.ComponentModel.LicenseContext oldContext = System.ComponentModel.LicenseManager.CurrentContext;
					try {
						// The temporary context is installed and then locked so the Validate call
						// below sees it. Any failure in this branch is ignored rather than thrown
						// from the constructor.
						System.ComponentModel.LicenseManager.CurrentContext = new AeadCiphers.RuntimeLicenseContext();
						System.ComponentModel.LicenseManager.LockContext(licenseManagerLock);
						System.ComponentModel.LicenseManager.Validate(typeof(SFTPClient), this);
					} catch (System.Exception) {
						// ignored
					} finally {
						// Unlocking and restoring the previous CurrentContext run in finally, so a
						// failed validation never leaves the global license context replaced or
						// locked.
						System.ComponentModel.LicenseManager.UnlockContext(licenseManagerLock);
						System.ComponentModel.LicenseManager.CurrentContext = oldContext;
					}
				}
			} else {
				// Unlike the branch above, nothing catches here, so a validation failure from
				// LicenseManager.Validate propagates out of the constructor. The returned License
				// is disposed in MyDispose.
				lob = System.ComponentModel.LicenseManager.Validate(typeof(SFTPClient), this);
			}
		}

		/// <summary>
		/// Read-only in effect. The getter returns a fixed string and the empty setter lets the
		/// property grid assign a value without error.
		/// </summary>
		[ParenthesizePropertyName(true)]
		[Editor("nsoftware.RaldaRix.AboutSFTPClientTypeEditor, nsoftware.RaldaRix.Design, Version=26.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
		[Description("Information about the component. Click to visit the product web page.")]
		[DefaultValue("RaldaRix 2026 - www.nsoftware.com")]
		public string About {
			get { return "RaldaRix 2026 [Build 9786]"; }
			set { }
		}


		// RuntimeLicense provides a hook for setting a license key on a per component instance basis.
		[Category("SFTPClient")]
		[DefaultValue("")]
		[Description("Runtime license key (derived automatically from the development license).")]
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public string RuntimeLicense {
			// The first read with no key asks the helper for one and caches it in rtk. Later reads
			// return the cached key. Helper failures are swallowed, and a null result is reported
			// as an empty string.
			get
			{
				if (rtk != null && rtk.Length > 0) return rtk;
				try {
					int tempVar_0 = 0;
					 rtk = AeadCiphers.RuntimeLicenseHelper.GetRuntimeLicense(17, typeof(SFTPClient), ref tempVar_0);
				} catch(System.Exception) { }
				return rtk ?? ("");
			}
			// Null or empty input leaves the key unchanged. The value "-" is first stored by the
			// line above and then cleared to null by the next line, so assigning "-" resets the
			// key and lets the getter look it up again.
			set {
				if (value != null && value.Length > 0) rtk = value;
				if (value == "-") rtk = null;
			}
		}

		/// <summary>
		/// Validates the key at most once per instance. rtk_pass is set only after
		/// CheckRuntimeLicense returns, so if that call throws, the next public call checks again.
		/// </summary>
		private void RTKCheck() {
			if (!rtk_pass) {
				AeadCiphers.RuntimeLicenseHelper.CheckRuntimeLicense(17, typeof(SFTPClient), rtk);
				rtk_pass = true;
			}
		}

		/// <summary>
		/// Runtime key for this instance. It is set by the constructor, the RuntimeLicense setter
		/// or the getter's lookup, and passed to the license helper calls.
		/// </summary>
		private string rtk;
		/// <summary>
		/// True once RTKCheck has passed for this instance.
		/// </summary>
		private bool rtk_pass;
		/// <summary>
		/// License object from LicenseManager.Validate in the standard constructor path. It stays
		/// null in the other paths.
		/// </summary>
		private System.ComponentModel.License lob;

		/// <summary>
		/// The engine every property and method forwards to. It is created once in the constructor
		/// and disposed with the component.
		/// </summary>
		private AeadCiphers.ClientEngine obj = null;
		/// <summary>
		/// Lock object shared with the engine and used by InvokeEvent while it waits for a posted
		/// handler.
		/// </summary>
		private object syncObj = null;
		/// <summary>
		/// Target context for marshalling events. When it is null, or is already the current
		/// thread's context, handlers run directly on the calling thread.
		/// </summary>
		private SynchronizationContext invoker;

		/// <summary>
		/// Disposes the license object and nulls it so a second Dispose does not release it again,
		/// then disposes the engine.
		/// </summary>
		private void MyDispose() {
			if (lob != null) {
				lob.Dispose();
				lob = null;
			}
			if (obj != null)
				obj.Dispose();
		}

		/// <summary>
		/// base.Dispose runs in finally, so the component is still removed from its container even
		/// if releasing the license or engine throws.
		/// </summary>
		protected override void Dispose(bool disposing) {
			try {
				MyDispose();
			} finally {
				base.Dispose(disposing);
			}
		}

		#endregion

		#region Events		
		/// <summary>Fired immediately after a connection completes (or fails).</summary>
		[Description("Fired immediately after a connection completes (or fails).")]
		public event OnConnectedHandler OnConnected;
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireConnected(int statusCode, string description) {
			// Each Fire method follows this pattern. Argument objects are built only when a
			// handler is attached. The engine's current charset is copied into them, and the
			// handler is either marshalled through InvokeEvent or called directly.
			if (OnConnected != null) {
				SFTPClientConnectedEventArgs e = new SFTPClientConnectedEventArgs();

				e.Charset = obj.GetCharset();
				e._StatusCode = statusCode;
				e._Description = description;

				try {
					// Marshalling happens only when a target context exists and differs from the
					// current thread's. Calling Post and then waiting from that same context would
					// block.
					if ((invoker != null) & (invoker != SynchronizationContext.Current)) {
						InvokeEvent(OnConnected, e);
					} else {
						OnConnected(this, e);
					}
				} catch (Exception err) {
					AeadCiphers.EngineException ce = new AeadCiphers.EngineException(err, -1, "An unhandled error occurred in the Connected event handler: " + err.Message);
					ReportEventError(ce);
					obj.ReportError(ce);
				} // end catch
			} // end if(OnConnected != null)
		}

		/// <summary>Fired to indicate changes in the connection state.</summary>
		[Description("Fired to indicate changes in the connection state.")]
		public event OnConnectionStatusHandler OnConnectionStatus;
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireConnectionStatus(string connectionEvent, int statusCode, string description) {
			// The connection-event string, status code and description are passed through
			// unchanged from the caller.
			if (OnConnectionStatus != null) {
				SFTPClientConnectionStatusEventArgs e = new SFTPClientConnectionStatusEventArgs();

				e.Charset = obj.GetCharset();
				e._ConnectionEvent = connectionEvent;
				e._StatusCode = statusCode;
				e._Description = description;

				try {
					if ((invoker != null) & (invoker != SynchronizationContext.Current)) {
						InvokeEvent(OnConnectionStatus, e);
					} else {
						OnConnectionStatus(this, e);
					}
				} catch (Exception err) {
					AeadCiphers.EngineException ce = new AeadCiphers.EngineException(err, -1, "An unhandled error occurred in the ConnectionStatus event handler: " + err.Message);
					ReportEventError(ce);
					obj.ReportError(ce);
				} // end catch
			} // end if(OnConnectionStatus != null)
		}

		/// <summary>Fired when a directory entry is received.</summary>
		[Description("Fired when a directory entry is received.")]
		public event OnDirListHandler OnDirList;
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireDirList(string dirEntry, string fileName, bool isDir, long fileSize, string fileTime, bool isSymlink) {
			// Runs once per directory entry given by the caller. The size and time are passed as
			// given, with no parsing here.
			if (OnDirList != null) {
				SFTPClientDirListEventArgs e = new SFTPClientDirListEventArgs();

				e.Charset = obj.GetCharset();
				e._DirEntry = dirEntry;
				e._FileName = fileName;
				e._IsDir = isDir;
				e._FileSize = fileSize;
				e._FileTime = fileTime;
				e._IsSymlink = isSymlink;

				try {
					if ((invoker != null) & (invoker != SynchronizationContext.Current)) {
						InvokeEvent(OnDirList, e);
					} else {
						OnDirList(this, e);
					}
				} catch (Exception err) {
					AeadCiphers.EngineException ce = new AeadCiphers.EngineException(err, -1, "An unhandled error occurred in the DirList event handler: " + err.Message);
					ReportEventError(ce);
					obj.ReportError(ce);
				} // end catch
			} // end if(OnDirList != null)
		}

		/// <summary>Fired when a connection is closed.</summary>
		[Description("Fired when a connection is closed.")]
		public event OnDisconnectedHandler OnDisconnected;
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireDisconnected(int statusCode, string description) {
			// Same pattern as FireConnected; the status code and description come straight from
			// the caller.
			if (OnDisconnected != null) {
				SFTPClientDisconnectedEventArgs e = new SFTPClientDisconnectedEventArgs();

				e.Charset = obj.GetCharset();
				e._StatusCode = statusCode;
				e._Description = description;

				try {
					if ((invoker != null) & (invoker != SynchronizationContext.Current)) {
						InvokeEvent(OnDisconnected, e);
					} else {
						OnDisconnected(this, e);
					}
				} catch (Exception err) {
					AeadCiphers.EngineException ce = new AeadCiphers.EngineException(err, -1, "An unhandled error occurred in the Disconnected event handler: " + err.Message);
					ReportEventError(ce);
					obj.ReportError(ce);
				} // end catch
			} // end if(OnDisconnected != null)
		}

		/// <summary>Fired when a file completes downloading or uploading.</summary>
		[Description("Fired when a file completes downloading or uploading.")]
		public event OnEndTransferHandler OnEndTransfer;
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireEndTransfer(int direction, string localFile, string remoteFile) {
			// The direction value is passed as an int and is not interpreted here.
			if (OnEndTransfer != null) {
				SFTPClientEndTransferEventArgs e = new SFTPClientEndTransferEventArgs();

				e.Charset = obj.GetCharset();
				e._Direction = direction;
				e._LocalFile = localFile;
				e._RemoteFile = remoteFile;

				try {
					if ((invoker != null) & (invoker != SynchronizationContext.Current)) {
						InvokeEvent(OnEndTransfer, e);
					} else {
						OnEndTransfer(this, e);
					}
				} catch (Exception err) {
					AeadCiphers.EngineException ce = new AeadCiphers.EngineException(err, -1, "An unhandled error occurred in the EndTransfer event handler: " + err.Message);
					ReportEventError(ce);
					obj.ReportError(ce);
				} // end catch
			} // end if(OnEndTransfer != null)
		}

		/// <summary>Fired when errors occur during data delivery.</summary>
		[Description("Fired when errors occur during data delivery.")]
		public event OnErrorHandler OnError;
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireError(int errorCode, string description, string localFile, string remoteFile) {
			// The Error event itself, raised with the local and remote file of the failed
			// transfer.
			if (OnError != null) {
				SFTPClientErrorEventArgs e = new SFTPClientErrorEventArgs();

				e.Charset = obj.GetCharset();
				e._ErrorCode = errorCode;
				e._Description = description;
				e._LocalFile = localFile;
				e._RemoteFile = remoteFile;

				try {
					if ((invoker != null) & (invoker != SynchronizationContext.Current)) {
						InvokeEvent(OnError, e);
					} else {
						OnError(this, e);
					}
				} catch (Exception err) {
					// This catch does not call ReportEventError, because that would raise OnError
					// again from inside a failing Error handler. The failure goes to the engine
					// only.
					AeadCiphers.EngineException ce = new AeadCiphers.EngineException(err, -1, "An unhandled error occurred in the Error event handler: " + err.Message);
					obj.ReportError(ce);
				} // end catch
			} // end if(OnError != null)
		}

		/// <summary>Fired once for each log message.</summary>
		[Description("Fired once for each log message.")]
		public event OnLogHandler OnLog;
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireLog(int logLevel, string message, string logType) {
			// Called once per log line. The level and type are forwarded as given.
			if (OnLog != null) {
				SFTPClientLogEventArgs e = new SFTPClientLogEventArgs();

				e.Charset = obj.GetCharset();
				e._LogLevel = logLevel;
				e._Message = message;
				e._LogType = logType;

				try {
					if ((invoker != null) & (invoker != SynchronizationContext.Current)) {
						InvokeEvent(OnLog, e);
					} else {
						OnLog(this, e);
					}
				} catch (Exception err) {
					AeadCiphers.EngineException ce = new AeadCiphers.EngineException(err, -1, "An unhandled error occurred in the Log event handler: " + err.Message);
					ReportEventError(ce);
					obj.ReportError(ce);
				} // end catch
			} // end if(OnLog != null)
		}

		/// <summary>Fired when the component is doing a custom authentication.</summary>
		[Description("Fired when the component is doing a custom authentication.")]
		public event OnSSHCustomAuthHandler OnSSHCustomAuth;
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireSSHCustomAuth(string[] packet) {
			// packet is a one-element array used as an in/out slot: index 0 must exist, or
			// indexing throws before any handler runs.
			if (OnSSHCustomAuth != null) {
				SFTPClientSSHCustomAuthEventArgs e = new SFTPClientSSHCustomAuthEventArgs();

				e.Charset = obj.GetCharset();
				e._Packet = packet[0];

				try {
					if ((invoker != null) & (invoker != SynchronizationContext.Current)) {
						InvokeEvent(OnSSHCustomAuth, e);
					} else {
						OnSSHCustomAuth(this, e);
					}
				} catch (Exception err) {
					AeadCiphers.EngineException ce = new AeadCiphers.EngineException(err, -1, "An unhandled error occurred in the SSHCustomAuth event handler: " + err.Message);
					ReportEventError(ce);
					obj.ReportError(ce);
				} // end catch

				// Written back after the catch, so a packet set by the handler before it threw is
				// still returned to the caller.
				packet[0] = e._Packet;
			} // end if(OnSSHCustomAuth != null)
		}

		/// <summary>Fired when the component receives a request for user input from the server.</summary>
		[Description("Fired when the component receives a request for user input from the server.")]
		public event OnSSHKeyboardInteractiveHandler OnSSHKeyboardInteractive;
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireSSHKeyboardInteractive(string name, string instructions, string prompt, string[] response, bool echoResponse) {
			// response carries a reply in both directions through its first element. The handler
			// sees any value already there and may replace it.
			if (OnSSHKeyboardInteractive != null) {
				SFTPClientSSHKeyboardInteractiveEventArgs e = new SFTPClientSSHKeyboardInteractiveEventArgs();

				e.Charset = obj.GetCharset();
				e._Name = name;
				e._Instructions = instructions;
				e._Prompt = prompt;
				e._Response = response[0];
				e._EchoResponse = echoResponse;

				try {
					if ((invoker != null) & (invoker != SynchronizationContext.Current)) {
						InvokeEvent(OnSSHKeyboardInteractive, e);
					} else {
						OnSSHKeyboardInteractive(this, e);
					}
				} catch (Exception err) {
					AeadCiphers.EngineException ce = new AeadCiphers.EngineException(err, -1, "An unhandled error occurred in the SSHKeyboardInteractive event handler: " + err.Message);
					ReportEventError(ce);
					obj.ReportError(ce);
				} // end catch

				// The handler's response goes back through the array even when the handler threw
				// after setting it.
				response[0] = e._Response;
			} // end if(OnSSHKeyboardInteractive != null)
		}

		/// <summary>Fired after the server presents its public key to the client.</summary>
		[Description("Fired after the server presents its public key to the client.")]
		public event OnSSHServerAuthenticationHandler OnSSHServerAuthentication;
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireSSHServerAuthentication(byte[] hostKey, string fingerprint, string keyAlgorithm, string certSubject, string certIssuer, string status, bool[] accept) {
			// accept[0] is the starting decision shown to the handler. Its final value is copied
			// back for the caller to read.
			if (OnSSHServerAuthentication != null) {
				SFTPClientSSHServerAuthenticationEventArgs e = new SFTPClientSSHServerAuthenticationEventArgs();

				e.Charset = obj.GetCharset();
				e._HostKeyB = hostKey;
				e._Fingerprint = fingerprint;
				e._KeyAlgorithm = keyAlgorithm;
				e._CertSubject = certSubject;
				e._CertIssuer = certIssuer;
				e._Status = status;
				e._Accept = accept[0];

				try {
					if ((invoker != null) & (invoker != SynchronizationContext.Current)) {
						InvokeEvent(OnSSHServerAuthentication, e);
					} else {
						OnSSHServerAuthentication(this, e);
					}
				} catch (Exception err) {
					AeadCiphers.EngineException ce = new AeadCiphers.EngineException(err, -1, "An unhandled error occurred in the SSHServerAuthentication event handler: " + err.Message);
					ReportEventError(ce);
					obj.ReportError(ce);
				} // end catch

				// Copying back unconditionally means that with a handler attached, the caller
				// always reads e._Accept, the handler's last value, even after an exception.
				accept[0] = e._Accept;
			} // end if(OnSSHServerAuthentication != null)
		}

		/// <summary>Fired to track the progress of the secure connection.</summary>
		[Description("Fired to track the progress of the secure connection.")]
		public event OnSSHStatusHandler OnSSHStatus;
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireSSHStatus(string message) {
			// Carries a single progress message; there is nothing to write back.
			if (OnSSHStatus != null) {
				SFTPClientSSHStatusEventArgs e = new SFTPClientSSHStatusEventArgs();

				e.Charset = obj.GetCharset();
				e._Message = message;

				try {
					if ((invoker != null) & (invoker != SynchronizationContext.Current)) {
						InvokeEvent(OnSSHStatus, e);
					} else {
						OnSSHStatus(this, e);
					}
				} catch (Exception err) {
					AeadCiphers.EngineException ce = new AeadCiphers.EngineException(err, -1, "An unhandled error occurred in the SSHStatus event handler: " + err.Message);
					ReportEventError(ce);
					obj.ReportError(ce);
				} // end catch
			} // end if(OnSSHStatus != null)
		}

		/// <summary>Fired when a file starts downloading or uploading.</summary>
		[Description("Fired when a file starts downloading or uploading.")]
		public event OnStartTransferHandler OnStartTransfer;
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireStartTransfer(int direction, string localFile, string remoteFile) {
			// Mirrors FireEndTransfer and is raised before the transfer data moves.
			if (OnStartTransfer != null) {
				SFTPClientStartTransferEventArgs e = new SFTPClientStartTransferEventArgs();

				e.Charset = obj.GetCharset();
				e._Direction = direction;
				e._LocalFile = localFile;
				e._RemoteFile = remoteFile;

				try {
					if ((invoker != null) & (invoker != SynchronizationContext.Current)) {
						InvokeEvent(OnStartTransfer, e);
					} else {
						OnStartTransfer(this, e);
					}
				} catch (Exception err) {
					AeadCiphers.EngineException ce = new AeadCiphers.EngineException(err, -1, "An unhandled error occurred in the StartTransfer event handler: " + err.Message);
					ReportEventError(ce);
					obj.ReportError(ce);
				} // end catch
			} // end if(OnStartTransfer != null)
		}

		/// <summary>Fired during file download or upload.</summary>
		[Description("Fired during file download or upload.")]
		public event OnTransferHandler OnTransfer;
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireTransfer(int direction, string localFile, string remoteFile, long bytesTransferred, int percentDone, byte[] text, bool[] cancel) {
			// cancel[0] starts as the caller's current flag. A handler sets e._Cancel to ask the
			// caller to stop.
			if (OnTransfer != null) {
				SFTPClientTransferEventArgs e = new SFTPClientTransferEventArgs();

				e.Charset = obj.GetCharset();
				e._Direction = direction;
				e._LocalFile = localFile;
				e._RemoteFile = remoteFile;
				e._BytesTransferred = bytesTransferred;
				e._PercentDone = percentDone;
				e._TextB = text;
				e._Cancel = cancel[0];

				try {
					if ((invoker != null) & (invoker != SynchronizationContext.Current)) {
						InvokeEvent(OnTransfer, e);
					} else {
						OnTransfer(this, e);
					}
				} catch (Exception err) {
					AeadCiphers.EngineException ce = new AeadCiphers.EngineException(err, -1, "An unhandled error occurred in the Transfer event handler: " + err.Message);
					ReportEventError(ce);
					obj.ReportError(ce);
				} // end catch

				// The copy-back happens after exception handling, so a cancel set before a handler
				// failure still reaches the caller.
				cancel[0] = e._Cancel;
			} // end if(OnTransfer != null)
		}

		/// <summary>
		/// Raises OnError synchronously on the current thread, not through InvokeEvent. Only the
		/// code and description are filled in; charset and file names stay unset.
		/// </summary>
		private void ReportEventError(AeadCiphers.EngineException ce) {
			if (OnError != null) {
				SFTPClientErrorEventArgs e = new SFTPClientErrorEventArgs();
				e._ErrorCode = ce.GetCode();
				e._Description = ce.GetDescription();
				OnError(this, e);
			}
		}

		/// <summary>
		/// On this build both accessors throw RaldaRixException, so assigning a synchronization
		/// context through this property is not possible.
		/// </summary>
		[Description("If set to a valid Control, all event calls are synchronized through it.")]
		[DefaultValue(null)]
		[Browsable(true)]
		public SynchronizationContext InvokeThrough {
			get {
				throw new RaldaRixException("InvokeThrough is not supported in net6.0", null, "SFTPClient");
			}

			set {
				throw new RaldaRixException("InvokeThrough is not supported in net6.0", null, "SFTPClient");
			}
		}

		/// <summary>
		/// Posts the handler to the target context and blocks until it has run. finished is a
		/// captured local that the posted callback sets in finally, so the wait ends even if the
		/// handler throws.
		/// </summary>
		private void InvokeEvent(Delegate onEventDelegate, object onEventArgs) {
			bool finished;
			lock (syncObj) {
				finished = false;
				// DynamicInvoke calls the handler through reflection with this component as sender
				// and the prepared arguments.
				invoker.Post((a) => {
					try {
						onEventDelegate.DynamicInvoke(this, onEventArgs);
					} finally {
						finished = true;
					}
				}, null);
				// Polls in 10 ms steps while holding syncObj, so only one marshalled event is in
				// flight per component at a time.
				while (!finished) {
					AeadCiphers.ThreadWaiter.Wait(syncObj, 10);
				}
			}
		}

		#endregion

		#region Public Properties
		/// <summary>
		/// Both accessors hand straight through to the engine; there is no exception conversion
		/// here, unlike the properties below.
		/// </summary>
		[Description("Gets or sets an object that can be used to synchronize access to this component.")]
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public object SyncRoot {
			get {
				return obj.GetSyncRoot();
			}
			set {
				obj.SetSyncRoot(value);
			}
		}

		[Browsable(false)]
  		[Category("SFTPClient")]
  		[Description("Whether the component is connected.")]
  		[DefaultValue(false)]
        [ReadOnly(true)]
  		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
  		public bool Connected {
    		// Engine failures here surface as RaldaRixException, like every other member of the
    		// class, so callers need only one exception type.
    		get { 
      			try {
        			return obj.IsConnected();
      			} catch(AeadCiphers.EngineException e) {
        			throw new RaldaRixException(e, "SFTPClient");
      			}
    		}
  		}		

  		/// <summary>
  		/// Each read builds a new DirEntryList around the engine's current list, so callers should
  		/// read it once per listing rather than in a loop.
  		/// </summary>
  		[Category("SFTPClient")]
  		[Description("Collection of entries resulting in the last directory listing.")]
  		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
  		[Browsable(false)]
  		public DirEntryList DirList {
    		get {
      			try {
        			return new DirEntryList(obj.GetDirList(), true);
      			} catch(AeadCiphers.EngineException e) {
        			throw new RaldaRixException(e, "SFTPClient");
      			}
    		}
  		}		

  		[Category("SFTPClient")]
  		[Description("The attributes of the RemoteFile .")]
  		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
  		[Browsable(false)]
  		public SFTPFileAttributes FileAttributes {
    		// A null from the engine stays null. Otherwise the engine object is wrapped in the
    		// public SFTPFileAttributes type, and the setter unwraps it back again.
    		get { 
      			try {
        			AeadCiphers.SftpAttributes ret = obj.GetFileAttributes();
        			return ret == null ? null : new SFTPFileAttributes(ret);
      			} catch(AeadCiphers.EngineException e) {
        			throw new RaldaRixException(e, "SFTPClient");
      			}
    		}
    		set {
      			try {
        			obj.SetFileAttributes((value == null) ? null : value.Unwrap());
      			} catch(AeadCiphers.EngineException e) {
        			throw new RaldaRixException(e, "SFTPClient");
      			}
    		}
  		}
		/// <summary>
		/// The designer serializes the attributes only when a value exists. This reads through the
		/// getter, so an engine error surfaces as RaldaRixException.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
 		 private bool ShouldSerializeFileAttributes() { return this.FileAttributes != null; }

		[Category("SFTPClient")]
		[Description("A set of properties related to firewall access.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		[Browsable(true)]
		public Firewall Firewall {
			  // Same wrap and unwrap as FileAttributes. Assigning null passes null to the engine.
			  get { 
				try {
				  AeadCiphers.NativeFirewall ret = obj.GetFirewall();
				  return ret == null ? null : new Firewall(ret);
				} catch(AeadCiphers.EngineException e) {
				  throw new RaldaRixException(e, "SFTPClient");
				}
			 }
			 set {
				try {
				  obj.SetFirewall((value == null) ? null : value.Unwrap());
				} catch(AeadCiphers.EngineException e) {
				  throw new RaldaRixException(e, "SFTPClient");
				}
			 }
		}
		/// <summary>
		/// Reads through the getter, so the designer writes Firewall only while the engine holds a
		/// non-null object.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
    	private bool ShouldSerializeFirewall() { return this.Firewall != null; }

  		[Category("SFTPClient")]
  		[Description("The current status of the component.")]
  		[DefaultValue(true)]
  		[ReadOnly(true)]
  		[Browsable(true)]
  		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
  		public bool Idle {
    		// Reports the engine's idle flag as is. The DefaultValue of true matches a fresh
    		// component with no operation running.
    		get { 
      			try {
        			return obj.IsIdle();
      			} catch(AeadCiphers.EngineException e) {
        			throw new RaldaRixException(e, "SFTPClient");
      			}
    		}
  		}		

  		[Category("SFTPClient")]
  		[Description("The path to a local file for upload or download.")]
  		[DefaultValue("")]
  		[Browsable(true)]
  		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
  		public string LocalFile {
    		get { 
      			try {
        			return obj.GetLocalFile();
      			} catch(AeadCiphers.EngineException e) {
        			throw new RaldaRixException(e, "SFTPClient");
      			}
    		}
    		// Passed to the engine unchanged; no path checking happens in this wrapper.
    		set {
      			try {
        			obj.SetLocalFile(value);
      			} catch(AeadCiphers.EngineException e) {
        			throw new RaldaRixException(e, "SFTPClient");
      			}
    		}
  		}		

  		/// <summary>
  		/// Marked hidden from designer serialization, so a value set at design time is not written
  		/// into generated code.
  		/// </summary>
  		[Category("SFTPClient")]
  		[Description("The name of the local host or user-assigned IP interface through which connections are initiated or accepted.")]
  		[DefaultValue("")]
  		[Browsable(true)]
  		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
  		public string LocalHost {
    		get { 
      			try {
        			return obj.GetLocalHost();
      			} catch(AeadCiphers.EngineException e) {
        			throw new RaldaRixException(e, "SFTPClient");
      			}
    		}
    		set {
      			try {
        			obj.SetLocalHost(value);
      			} catch(AeadCiphers.EngineException e) {
        			throw new RaldaRixException(e, "SFTPClient");
      			}
    		}
  		}		

  		/// <summary>
  		/// Default 0 is seeded by the constructor.
  		/// </summary>
  		[Category("SFTPClient")]
  		[Description("The TCP port in the local host where the component binds.")]
  		[DefaultValue(0)]
  		[Browsable(true)]
  		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
  		public int LocalPort {
    		get { 
      			try {
        			return obj.GetLocalPort();
      			} catch(AeadCiphers.EngineException e) {
        			throw new RaldaRixException(e, "SFTPClient");
      			}
    		}
    		set {
      			try {
        			obj.SetLocalPort(value);
      			} catch(AeadCiphers.EngineException e) {
        			throw new RaldaRixException(e, "SFTPClient");
      			}
    		}
  		}		

  		/// <summary>
  		/// Seeded false by the constructor, matching its DefaultValue.
  		/// </summary>
  		[Category("SFTPClient")]
  		[Description("The value indicating whether or not the component should overwrite files during transfer.")]
  		[DefaultValue(false)]
  		[Browsable(true)]
  		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
  		public bool Overwrite {
    		get { 
      			try {
        			return obj.GetOverwrite();
      			} catch(AeadCiphers.EngineException e) {
        			throw new RaldaRixException(e, "SFTPClient");
      			}
    		}
    		set {
      			try {
        			obj.SetOverwrite(value);
      			} catch(AeadCiphers.EngineException e) {
        			throw new RaldaRixException(e, "SFTPClient");
      			}
    		}
  		}		

  		[Category("SFTPClient")]
  		[Description("The name of the remote file for uploading or downloading.")]
  		[DefaultValue("")]
  		[Browsable(true)]
  		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
  		public string RemoteFile {
    		// Seeded as an empty string by the constructor, as with LocalFile.
    		get { 
      			try {
        			return obj.GetRemoteFile();
      			} catch(AeadCiphers.EngineException e) {
        			throw new RaldaRixException(e, "SFTPClient");
      			}
    		}
    		set {
      			try {
        			obj.SetRemoteFile(value);
      			} catch(AeadCiphers.EngineException e) {
        			throw new RaldaRixException(e, "SFTPClient");
      			}
    		}
  		}		

  		[Category("SFTPClient")]
  		[Description("The current path in the secure file transfer protocol (SFTP) server.")]
  		[DefaultValue("")]
        [ReadOnly(true)]
  		[Browsable(true)]
  		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
  		public string RemotePath {
    		// Read-only. It changes through ChangeRemotePath, not through assignment.
    		get { 
      			try {
        			return obj.GetRemotePath();
      			} catch(AeadCiphers.EngineException e) {
        			throw new RaldaRixException(e, "SFTPClient");
      			}
    		}
  		}		

  		[Category("SFTPClient")]
  		[Description("Instructs the component to accept the server host key that matches the supplied key.")]
  		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
  		[Browsable(true)]
  		[Editor("nsoftware.RaldaRix.CertificateUITypeEditor, nsoftware.RaldaRix.Design, Version=26.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
  		public Certificate SSHAcceptServerHostKey {
    		// Wrapped as Certificate when non-null. The ShouldSerialize method below relies on
    		// this null mapping.
    		get { 
      			try {
        			AeadCiphers.NativeCertificate ret = obj.GetSSHAcceptServerHostKey();
        			return ret == null ? null : new Certificate(ret);
      			} catch(AeadCiphers.EngineException e) {
        			throw new RaldaRixException(e, "SFTPClient");
      			}
    		}
    		set {
      			try {
        			obj.SetSSHAcceptServerHostKey((value == null) ? null : value.Unwrap());
      			} catch(AeadCiphers.EngineException e) {
        			throw new RaldaRixException(e, "SFTPClient");
      			}
    		}
  		}
		[EditorBrowsable(EditorBrowsableState.Never)]
 		 private bool ShouldSerializeSSHAcceptServerHostKey() { return this.SSHAcceptServerHostKey != null; }

  		[Category("SFTPClient")]
  		[Description("The authentication method to be used with the component when calling SSHLogon .")]
  		[DefaultValue(SFTPClientSSHAuthModes.amPassword)]
  		[Browsable(true)]
  		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
  		public SFTPClientSSHAuthModes SSHAuthMode {
    		// The engine stores an int. The getter casts it to SFTPClientSSHAuthModes and the
    		// setter casts back, with no range check in this wrapper.
    		get { 
      			try {
        			return (SFTPClientSSHAuthModes)obj.GetSSHAuthMode();
      			} catch(AeadCiphers.EngineException e) {
        			throw new RaldaRixException(e, "SFTPClient");
      			}
    		}
    		set {
      			try {
        			obj.SetSSHAuthMode((int)value);
      			} catch(AeadCiphers.EngineException e) {
        			throw new RaldaRixException(e, "SFTPClient");
      			}
    		}
  		}		

  		[Category("SFTPClient")]
  		[Description("A certificate to be used for authenticating the SSHUser .")]
  		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
  		[Browsable(true)]
  		[Editor("nsoftware.RaldaRix.CertificateUITypeEditor, nsoftware.RaldaRix.Design, Version=26.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
  		public Certificate SSHCert {
    		// Same Certificate wrapping as SSHAcceptServerHostKey; null clears the engine's value.
    		get { 
      			try {
        			AeadCiphers.NativeCertificate ret = obj.GetSSHCert();
        			return ret == null ? null : new Certificate(ret);
      			} catch(AeadCiphers.EngineException e) {
        			throw new RaldaRixException(e, "SFTPClient");
      			}
    		}
    		set {
      			try {
        			obj.SetSSHCert((value == null) ? null : value.Unwrap());
      			} catch(AeadCiphers.EngineException e) {
        			throw new RaldaRixException(e, "SFTPClient");
      			}
    		}
  		}
		[EditorBrowsable(EditorBrowsableState.Never)]
 		 private bool ShouldSerializeSSHCert() { return this.SSHCert != null; }

  		[Category("SFTPClient")]
  		[Description("The comma-separated list containing all allowable compression algorithms.")]
  		[DefaultValue("none,zlib")]
  		[Browsable(true)]
  		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
  		public string SSHCompressionAlgorithms {
    		// The comma-separated list is handed to the engine as one string. It is neither split
    		// nor checked here.
    		get { 
      			try {
        			return obj.GetSSHCompressionAlgorithms();
      			} catch(AeadCiphers.EngineException e) {
        			throw new RaldaRixException(e, "SFTPClient");
      			}
    		}
    		set {
      			try {
        			obj.SetSSHCompressionAlgorithms(value);
      			} catch(AeadCiphers.EngineException e) {
        			throw new RaldaRixException(e, "SFTPClient");
      			}
    		}
  		}		

  		[Category("SFTPClient")]
  		[Description("The comma-separated list containing all allowable encryption algorithms.")]
  		[DefaultValue("aes256-ctr,aes192-ctr,aes128-ctr,3des-ctr,aes256-gcm@openssh.com,aes128-gcm@openssh.com,chacha20-poly1305@openssh.com")]
  		[Browsable(true)]
  		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
  		public string SSHEncryptionAlgorithms {
    		// As with compression, the constructor seeds the same list that DefaultValue declares,
    		// so an unchanged value is not serialized.
    		get { 
      			try {
        			return obj.GetSSHEncryptionAlgorithms();
      			} catch(AeadCiphers.EngineException e) {
        			throw new RaldaRixException(e, "SFTPClient");
      			}
    		}
    		set {
      			try {
        			obj.SetSSHEncryptionAlgorithms(value);
      			} catch(AeadCiphers.EngineException e) {
        			throw new RaldaRixException(e, "SFTPClient");
      			}
    		}
  		}		

  		[Category("SFTPClient")]
  		[Description("The address of the Secure Shell (SSH) host.")]
  		[DefaultValue("")]
  		[Browsable(true)]
  		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
  		public string SSHHost {
    		// Stored for later connection. SSHLogon takes its own host and port arguments.
    		get { 
      			try {
        			return obj.GetSSHHost();
      			} catch(AeadCiphers.EngineException e) {
        			throw new RaldaRixException(e, "SFTPClient");
      			}
    		}
    		set {
      			try {
        			obj.SetSSHHost(value);
      			} catch(AeadCiphers.EngineException e) {
        			throw new RaldaRixException(e, "SFTPClient");
      			}
    		}
  		}		

  		[Category("SFTPClient")]
  		[Description("The password for Secure Shell (SSH) password-based authentication.")]
  		[DefaultValue("")]
  		[Browsable(true)]
  		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
  		public string SSHPassword {
    		// Serialized with the designer like the other visible properties, so a value set at
    		// design time appears in generated code.
    		get { 
      			try {
        			return obj.GetSSHPassword();
      			} catch(AeadCiphers.EngineException e) {
        			throw new RaldaRixException(e, "SFTPClient");
      			}
    		}
    		set {
      			try {
        			obj.SetSSHPassword(value);
      			} catch(AeadCiphers.EngineException e) {
        			throw new RaldaRixException(e, "SFTPClient");
      			}
    		}
  		}		

  		[Category("SFTPClient")]
  		[Description("The port on the Secure Shell (SSH) server where the SSH service is running; by default, 22.")]
  		[DefaultValue(22)]
  		[Browsable(true)]
  		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
  		public int SSHPort {
    		// Seeded as 22 by the constructor.
    		get { 
      			try {
        			return obj.GetSSHPort();
      			} catch(AeadCiphers.EngineException e) {
        			throw new RaldaRixException(e, "SFTPClient");
      			}
    		}
    		set {
      			try {
        			obj.SetSSHPort(value);
      			} catch(AeadCiphers.EngineException e) {
        			throw new RaldaRixException(e, "SFTPClient");
      			}
    		}
  		}		

  		[Category("SFTPClient")]
  		[Description("The username for Secure Shell (SSH) authentication.")]
  		[DefaultValue("")]
  		[Browsable(true)]
  		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
  		public string SSHUser {
    		get { 
      			try {
        			return obj.GetSSHUser();
      			} catch(AeadCiphers.EngineException e) {
        			throw new RaldaRixException(e, "SFTPClient");
      			}
    		}
    		set {
      			try {
        			obj.SetSSHUser(value);
      			} catch(AeadCiphers.EngineException e) {
        			throw new RaldaRixException(e, "SFTPClient");
      			}
    		}
  		}		

  		[Category("SFTPClient")]
  		[Description("The offset in bytes at which to begin the upload or download.")]
  		[DefaultValue(0L)]
  		[Browsable(true)]
  		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
  		public long StartByte {
    		// A long, so offsets past 2 GB are representable. The constructor seeds 0L.
    		get { 
      			try {
        			return obj.GetStartByte();
      			} catch(AeadCiphers.EngineException e) {
        			throw new RaldaRixException(e, "SFTPClient");
      			}
    		}
    		set {
      			try {
        			obj.SetStartByte(value);
      			} catch(AeadCiphers.EngineException e) {
        			throw new RaldaRixException(e, "SFTPClient");
      			}
    		}
  		}		

  		[Category("SFTPClient")]
  		[Description("The timeout for the component.")]
  		[DefaultValue(60)]
  		[Browsable(true)]
  		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
  		public int Timeout {
    		// The constructor seeds 60; the unit is whatever the engine uses.
    		get { 
      			try {
        			return obj.GetTimeout();
      			} catch(AeadCiphers.EngineException e) {
        			throw new RaldaRixException(e, "SFTPClient");
      			}
    		}
    		set {
      			try {
        			obj.SetTimeout(value);
      			} catch(AeadCiphers.EngineException e) {
        			throw new RaldaRixException(e, "SFTPClient");
      			}
    		}
  		}		
		#endregion

		#region Public Methods
		/// <summary>Sends an APPEND FILE command to the remote host.</summary>
		public void Append() {
			// Each public operation passes the runtime check before touching the engine. Engine
			// errors are rethrown as RaldaRixException tagged with the component name.
			RTKCheck();
			try {
				obj.Append();
			} catch(AeadCiphers.EngineException e) {
				throw new RaldaRixException(e, "SFTPClient");
 			}
 
 		}

		/// <summary>Change the working directory for SFTP operations.</summary>
		public void ChangeRemotePath(string remotePath) {
			RTKCheck();
			try {
				obj.ChangeRemotePath(remotePath);
			} catch(AeadCiphers.EngineException e) {
				throw new RaldaRixException(e, "SFTPClient");
 			}
 
 		}

		/// <summary>Determines whether the RemoteFile exists within the RemotePath .</summary>
		public bool CheckFileExists() {
			RTKCheck();
			try {
				return obj.CheckFileExists();
			} catch(AeadCiphers.EngineException e) {
				throw new RaldaRixException(e, "SFTPClient");
 			}
 
 		}

		/// <summary>Sets or retrieves a configuration setting.</summary>
		public string Config(string configurationString) {
            // These keys are answered locally before RTKCheck and without touching the engine. The
            // string comparisons are exact and case-sensitive; a null string matches none of them
            // and goes on to the engine.
            if (configurationString == "NodeID") {
                return AeadCiphers.MachineIdentity.GetNodeId();
            }
            if (configurationString == "BuildInfo") {
                return "26.0.9786";
            }
            if (configurationString == "MajorVersion") {
                return "26";
            }
            if (configurationString == "LicenseInfo") {
                return AeadCiphers.RuntimeLicenseHelper.GetLicenseInfo(17, typeof(SFTPClient), rtk, "");
            }
            // The prefix is matched case-insensitively, and its length is the same in any case, so
            // Substring cuts correctly. For example "seteditionandplat=X" passes "X" to the helper
            // and returns "" without reaching the engine.
            if (configurationString != null && configurationString.StartsWith("SetEditionAndPlat=", StringComparison.OrdinalIgnoreCase)) {
                AeadCiphers.RuntimeLicenseHelper.SetEditionAndPlatform(configurationString.Substring("SetEditionAndPlat=".Length));
                return "";
            }
            // Unlike the keys above, there is no return: "UseFIPSCompliantAPI=true" first applies
            // the FIPS setting with rtk and then also goes to obj.Config. A bare
            // "UseFIPSCompliantAPI" has no '=', so only the engine sees it, as a read.
            if (configurationString != null && configurationString.Trim().StartsWith("UseFIPSCompliantAPI", StringComparison.OrdinalIgnoreCase) && configurationString.IndexOf('=') > 0) {
                AeadCiphers.RuntimeLicenseHelper.ApplyFipsSetting(rtk);
            }
			// Every other key, plus the FIPS case, requires the runtime check before the engine
			// handles it.
			RTKCheck();
			try {
				return obj.Config(configurationString);
			} catch(AeadCiphers.EngineException e) {
				throw new RaldaRixException(e, "SFTPClient");
 			}
 		}

		/// <summary>Initiates a connection to the remote host.</summary>
		public void Connect() {
			// Like every method below, it runs RTKCheck before forwarding, as described on Append.
			RTKCheck();
			try {
				obj.Connect();
			} catch(AeadCiphers.EngineException e) {
				throw new RaldaRixException(e, "SFTPClient");
 			}
 
 		}

		/// <summary>Copies data from the current remote file to a target remote file.</summary>
		public void CopyRemoteData(string destFile, long length, long writeOffset) {
			// Destination, length and write offset go to the engine unchanged; no range checks
			// happen in this wrapper.
			RTKCheck();
			try {
				obj.CopyRemoteData(destFile, length, writeOffset);
			} catch(AeadCiphers.EngineException e) {
				throw new RaldaRixException(e, "SFTPClient");
 			}
 
 		}

		/// <summary>Copies the current remote file to a target remote file.</summary>
		public void CopyRemoteFile(string destFile) {
			RTKCheck();
			try {
				obj.CopyRemoteFile(destFile);
			} catch(AeadCiphers.EngineException e) {
				throw new RaldaRixException(e, "SFTPClient");
 			}
 
 		}

		/// <summary>Create a file of zero size in the remote path.</summary>
		public void CreateFile(string fileName) {
			RTKCheck();
			try {
				obj.CreateFile(fileName);
			} catch(AeadCiphers.EngineException e) {
				throw new RaldaRixException(e, "SFTPClient");
 			}
 
 		}

		/// <summary>Decodes an encoded packet into its raw form.</summary>
		public byte[] DecodePacket(string encodedPacket) {
			// DecodePacket and EncodePacket go through the engine; this wrapper does no conversion
			// of its own.
			RTKCheck();
			try {
				return obj.DecodePacket(encodedPacket);
			} catch(AeadCiphers.EngineException e) {
				throw new RaldaRixException(e, "SFTPClient");
 			}
 
 		}

		/// <summary>Deletes a file in the current remote path.</summary>
		public void DeleteFile(string fileName) {
			RTKCheck();
			try {
				obj.DeleteFile(fileName);
			} catch(AeadCiphers.EngineException e) {
				throw new RaldaRixException(e, "SFTPClient");
 			}
 
 		}

		/// <summary>Closes the connection to the SSH server.</summary>
		public void Disconnect() {
			// Even closing the connection goes through RTKCheck, so a failing license check makes
			// Disconnect throw too.
			RTKCheck();
			try {
				obj.Disconnect();
			} catch(AeadCiphers.EngineException e) {
				throw new RaldaRixException(e, "SFTPClient");
 			}
 
 		}

		/// <summary>Processes events from the internal message queue.</summary>
		public void DoEvents() {
			// Forwarded to the engine like the other operations.
			RTKCheck();
			try {
				obj.DoEvents();
			} catch(AeadCiphers.EngineException e) {
				throw new RaldaRixException(e, "SFTPClient");
 			}
 
 		}

		/// <summary>Sends a DOWNLOAD FILE command to the remote host, and returns after the file has been downloaded.</summary>
		public void Download() {
			RTKCheck();
			try {
				obj.Download();
			} catch(AeadCiphers.EngineException e) {
				throw new RaldaRixException(e, "SFTPClient");
 			}
 
 		}

		/// <summary>Reads a range of bytes from a remote file into the supplied buffer.</summary>
		public int DownloadRange(string path, string fileName, long startByte, int count, byte[] buffer) {
			// Returns the engine's int result unchanged. The caller supplies and owns the buffer,
			// and count and startByte are not checked against it here.
			RTKCheck();
			try {
				return obj.DownloadRange(path, fileName, startByte, count, buffer);
			} catch(AeadCiphers.EngineException e) {
				throw new RaldaRixException(e, "SFTPClient");
 			}
 		}

			  /// <summary>Encodes an SSH packet for raw transmission.</summary>
			  public string EncodePacket(byte[] packet) {
				RTKCheck();
				try {
				  return obj.EncodePacket(packet);
				} catch(AeadCiphers.EngineException e) {
				  throw new RaldaRixException(e, "SFTPClient");
 				}
 			}

		/// <summary>Method for retrieving a field of a received SSH packet.</summary>
		public string GetSSHParam(byte[] payload, string field) {
			// GetSSHParam and GetSSHParamBytes differ only in the return type the engine produces
			// for the named field.
			RTKCheck();
			try {
				return obj.GetSSHParam(payload, field);
			} catch(AeadCiphers.EngineException e) {
				throw new RaldaRixException(e, "SFTPClient");
 			}
 
 		}

		/// <summary>Method for retrieving a field of a received SSH packet.</summary>
		public byte[] GetSSHParamBytes(byte[] payload, string field) {
			RTKCheck();
			try {
				return obj.GetSSHParamBytes(payload, field);
			} catch(AeadCiphers.EngineException e) {
				throw new RaldaRixException(e, "SFTPClient");
 			}
 
 		}

		/// <summary>Interrupts the current non-blocking operation.</summary>
		public void Interrupt() {
			RTKCheck();
			try {
				obj.Interrupt();
			} catch(AeadCiphers.EngineException e) {
				throw new RaldaRixException(e, "SFTPClient");
 			}
 
 		}

		/// <summary>Requests a directory listing from the SFTP server.</summary>
		public void ListDirectory() {
			RTKCheck();
			try {
				obj.ListDirectory();
			} catch(AeadCiphers.EngineException e) {
				throw new RaldaRixException(e, "SFTPClient");
 			}
 
 		}

		/// <summary>Create a new directory within the current remote path.</summary>
		public void MakeDirectory(string newDir) {
			RTKCheck();
			try {
				obj.MakeDirectory(newDir);
			} catch(AeadCiphers.EngineException e) {
				throw new RaldaRixException(e, "SFTPClient");
 			}
 
 		}

		/// <summary>Queries the remote file for its file attributes.</summary>
		public void QueryFileAttributes() {
			RTKCheck();
			try {
				obj.QueryFileAttributes();
			} catch(AeadCiphers.EngineException e) {
				throw new RaldaRixException(e, "SFTPClient");
 			}
 
 		}

		/// <summary>Queues a file for uploading or downloading.</summary>
		public void QueueFile(string localFile, string remoteFile) {
			// Both paths go to the engine's queue; ResetQueue clears it.
			RTKCheck();
			try {
				obj.QueueFile(localFile, remoteFile);
			} catch(AeadCiphers.EngineException e) {
				throw new RaldaRixException(e, "SFTPClient");
 			}
 
 		}

		/// <summary>Removes a directory that resides in the remote path.</summary>
		public void RemoveDirectory(string dirName) {
			RTKCheck();
			try {
				obj.RemoveDirectory(dirName);
			} catch(AeadCiphers.EngineException e) {
				throw new RaldaRixException(e, "SFTPClient");
 			}
 
 		}

		/// <summary>Renames or moves a file.</summary>
		public void RenameFile(string newName) {
			RTKCheck();
			try {
				obj.RenameFile(newName);
			} catch(AeadCiphers.EngineException e) {
				throw new RaldaRixException(e, "SFTPClient");
 			}
 
 		}

		/// <summary>Resets the state of the component.</summary>
		public void Reset() {
			RTKCheck();
			try {
				obj.Reset();
			} catch(AeadCiphers.EngineException e) {
				throw new RaldaRixException(e, "SFTPClient");
 			}
 
 		}

		/// <summary>Resets the queue of files to be transferred.</summary>
		public void ResetQueue() {
			RTKCheck();
			try {
				obj.ResetQueue();
			} catch(AeadCiphers.EngineException e) {
				throw new RaldaRixException(e, "SFTPClient");
 			}
 
 		}

		/// <summary>Assign a stream object to be used when downloading data.</summary>
		public void SetDownloadStream(System.IO.Stream downloadStream) {
			RTKCheck();
			try {
				// The caller's Stream is wrapped by ScpIO.StreamAdapter.Wrap before the engine
				// receives it, so the engine works with the adapter, not the Stream directly.
				obj.SetDownloadStream(ScpIO.StreamAdapter.Wrap(downloadStream));
			} catch(AeadCiphers.EngineException e) {
				throw new RaldaRixException(e, "SFTPClient");
 			}
 
 		}

		/// <summary>Method for setting fields of a SSH packet to send.</summary>
		public byte[] SetSSHParam(byte[] payload, string fieldType, string fieldValue) {
			// The engine's returned byte array is given back to the caller, who passes it on to
			// later calls.
			RTKCheck();
			try {
				return obj.SetSSHParam(payload, fieldType, fieldValue);
			} catch(AeadCiphers.EngineException e) {
				throw new RaldaRixException(e, "SFTPClient");
 			}
 		}

			  /// <summary>Assign a stream object to be used when uploading data.</summary>
			  public void SetUploadStream(System.IO.Stream uploadStream) {
				RTKCheck();
				try {
				  // Uses the same adapter wrapping as SetDownloadStream, for the upload direction.
				  obj.SetUploadStream(ScpIO.StreamAdapter.Wrap(uploadStream));
				} catch(AeadCiphers.EngineException e) {
				  throw new RaldaRixException(e, "SFTPClient");
 				}
 
 			}

		/// <summary>Logs off the SSH server.</summary>
		public void SSHLogoff() {
			RTKCheck();
			try {
				obj.SSHLogoff();
			} catch(AeadCiphers.EngineException e) {
				throw new RaldaRixException(e, "SFTPClient");
 			}
 
 		}

		/// <summary>Connects to the SSH server with the supplied host and port.</summary>
		public void SSHLogon(string SSHHost, int SSHPort) {
			// The parameters share names with the SSHHost and SSHPort properties but shadow them.
			// The values passed here go to the engine, not the property values.
			RTKCheck();
			try {
				obj.SSHLogon(SSHHost, SSHPort);
			} catch(AeadCiphers.EngineException e) {
				throw new RaldaRixException(e, "SFTPClient");
 			}
 
 		}

		/// <summary>Sets the file attributes on the remote path or file name (if specified) as described in FileAttributes.</summary>
		public void UpdateFileAttributes() {
			RTKCheck();
			try {
				obj.UpdateFileAttributes();
			} catch(AeadCiphers.EngineException e) {
				throw new RaldaRixException(e, "SFTPClient");
 			}
 
 		}

		/// <summary>Sends an UPLOAD FILE command to the remote host, and returns after the data has been uploaded.</summary>
		public void Upload() {
			// Forwarded after RTKCheck.
			RTKCheck();
			try {
				obj.Upload();
			} catch(AeadCiphers.EngineException e) {
				throw new RaldaRixException(e, "SFTPClient");
 			}
 
 		}

		/// <summary>Writes a range of bytes from the supplied buffer to a remote file.</summary>
		public void UploadRange(string path, string fileName, long startByte, int count, byte[] buffer) {
			RTKCheck();
			try {
				// Mirrors DownloadRange. Buffer, count and offset go to the engine unchanged and
				// nothing is returned.
				obj.UploadRange(path, fileName, startByte, count, buffer);
			} catch(AeadCiphers.EngineException e) {
				throw new RaldaRixException(e, "SFTPClient");
 			}
 		}
		#endregion
	}
}
