using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Sockets;

namespace nsoftware.@async.RaldaRix {
	/// <summary>
	///   <para> A simple SSH component built to execute command lines.</para>
	/// </summary>
	[DefaultEvent("OnStdout")]
	[System.ComponentModel.LicenseProvider(typeof(SExecExtraValues))]
	public class SExec : System.ComponentModel.Component, FileTransfer.IShellOutputEvents, FileTransfer.IAsyncComponent {
		private FileTransfer.CommandSession2 obj;
		private FileTransfer.SyncGate syncObj;
		private bool disposed;
		private readonly FileTransfer.AsyncLock objLock = new FileTransfer.AsyncLock();
		private string rtk;
		private bool rtk_pass = false;

		private System.ComponentModel.License lob;

		// InvokeThrough synchronization context.
		private System.Threading.SynchronizationContext invoker = null;

		private static object GetHttpContext() {
			try {
				// Any exception while looking up the context is treated as no context, which sends
				// the constructor down the ordinary validation path.
				return httpCtx ?? GetHttpContextBase();
			}
			catch {
				return null;
			}
		}

		private static object GetHttpContextBase() {
			return null;
		}

		private static readonly object licenseManagerLock = new object();

		private static object httpCtx = null;

		/// <summary>
		/// Walks the InnerException chain and rethrows the first TaskCanceledException as it is.
		/// Cancellation then reaches the caller as cancellation instead of being wrapped in an
		/// RaldaRixException. Other exceptions fall through so the caller can wrap them.
		/// </summary>
		private void CheckCancelException(System.Exception e) {
			for (; e != null; e = e.InnerException) {
				if (e is System.Threading.Tasks.TaskCanceledException)
					throw e;
			}
		}

		/// <summary>SExec constructor.</summary>
		public SExec() : this(null, null) { }

		/// <summary>SExec constructor.</summary>
		public SExec(string rtk) : this(null, rtk) { }

		/// <summary>SExec constructor.</summary>
		public SExec(System.ComponentModel.IContainer container) : this(container, null) { }

		/// <summary>SExec constructor.</summary>
		public SExec(System.ComponentModel.IContainer container, string rtk) {
			// The component is added to the container before the session is built, so the
			// container owns its disposal even if setup later fails.
			if (container != null)
				container.Add(this);
			try {
				// The gate and the session refer to each other. The session is created with the
				// gate, and then the gate's Owner is set to that session.
				syncObj = new FileTransfer.SyncGate(objLock);
				obj = new FileTransfer.CommandSession2(this, syncObj);
				syncObj.Owner = obj;

				obj.SetProductName("RaldaRix");
				obj.SetBuildNumber("9786");
				// Defaults are pushed into the session so they match the DefaultValue attributes
				// on the matching properties. A local port of 0 leaves the choice of local port
				// open. Mode 2 is the value the SSHAuthMode attribute declares as amPassword.
				obj.SetLocalPort(0);		//LocalPort
				obj.SetGssapiMode(2);		//SSHAuthMode
				obj.SetCompressionAlgorithms("none,zlib");		//SSHCompressionAlgorithms ("none,zlib")
				obj.SetEncryptionAlgorithms("aes256-ctr,aes192-ctr,aes128-ctr,3des-ctr,aes256-gcm@openssh.com,aes128-gcm@openssh.com,chacha20-poly1305@openssh.com");		//SSHEncryptionAlgorithms ("aes256-ctr,aes192-ctr,aes128-ctr,3des-ctr,aes256-gcm@openssh.com,aes128-gcm@openssh.com,chacha20-poly1305@openssh.com")
				obj.SetHost("");		//SSHHost
				obj.SetPassword("");		//SSHPassword
				obj.SetPort(22);		//SSHPort
				obj.SetUsername("");		//SSHUser
				obj.SetTimeout(60);		//Timeout
			}
			catch (FileTransfer.SshException) { }

			// When the license check is skipped, the runtime key is marked as passed. RTKCheck
			// then never validates in any later operation.
			if (FileTransfer.LicenseChecker.SkipLicenseCheck()) {
				rtk_pass = true;
				return;
			}

			// An explicit runtime key is validated right away, so a bad key fails in the
			// constructor rather than in the first operation.
			if (rtk != null) {
				this.rtk = rtk;
				RTKCheck();
			} else if (GetHttpContext() != null && System.ComponentModel.LicenseManager.CurrentContext.UsageMode == System.ComponentModel.LicenseUsageMode.Runtime) {
				// LicenseManager.CurrentContext is process-wide. The swap is done under a lock on
				// the LicenseManager type, and the context is locked so other callers cannot
				// change it in the meantime.
				lock (typeof(System.ComponentModel.LicenseManager)) {
					System.ComponentModel.LicenseContext original_context = System.ComponentModel.LicenseManager.CurrentContext;
					try {
						// Validation runs under a runtime license context. Any failure is
						// swallowed, so construction in this path never throws for licensing.
						System.ComponentModel.LicenseManager.CurrentContext = new FileTransfer.RuntimeLicenseContext();
						System.ComponentModel.LicenseManager.LockContext(licenseManagerLock);
						System.ComponentModel.LicenseManager.Validate(typeof(SExec), this);
					}
					catch (System.Exception) {
					}
					finally {
						// The finally block unlocks the context and then restores the original
						// one, so the process-wide license state is left as it was found.
						System.ComponentModel.LicenseManager.UnlockContext(licenseManagerLock);
						System.ComponentModel.LicenseManager.CurrentContext = original_context;
					}
				}
			} else {
				// The returned License is kept in lob so that Dispose can release it.
				lob = System.ComponentModel.LicenseManager.Validate(typeof(SExec), this);
			}
		}

		/// <summary>Information about the component. Click to visit the product web page.</summary>
		[Editor("nsoftware.async.RaldaRix.AboutSExecTypeEditor, nsoftware.RaldaRix.Design, Version=26.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
		[ParenthesizePropertyName(true)]
		[DefaultValue("RaldaRix 2026 - www.nsoftware.com")]
		[Description("Information about the component. Click to visit the product web page.")]
		public string About { get { return "RaldaRix 2026 [Build 9786]"; } set {} }

		/// <summary>Runtime license key (derived automatically from the development license).</summary>
		[DefaultValue("")]
		[Category("SExec")]
		[Description("Runtime license key (derived automatically from the development license).")]
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public string RuntimeLicense {
			get {
				// A non-empty key set earlier is returned as is. Otherwise one is derived on
				// demand and cached in rtk.
				if (rtk != null && rtk.Length > 0) {
					return rtk;
				} else {
					try {
						int ret_code = 0;
						rtk = FileTransfer.LicenseHelper.GetRuntimeKey(83, typeof(SExec), ref ret_code);
					}
					catch (System.Exception) {
						// Ignore any exception while fetching RTK
					}
					// If deriving a key fails, the getter returns "" rather than null and does not
					// throw.
					return rtk != null ? rtk : "";
				}
			}
			set {
				// A null or empty value leaves the current key unchanged, so designer-serialized
				// empty values do not clear it.
				if (value != null && value.Length > 0) {
					rtk = value;
				}
				// "-" clears the key. It is first stored by the branch above and then replaced
				// with null, so the next read derives a key again.
				if (value == "-") {
					rtk = null;
				}
			}
		}

		/// <summary>
		/// Validation runs at most once per instance. After a success, rtk_pass short-circuits
		/// every later call. If validation throws, the flag stays false and the next operation
		/// tries again.
		/// </summary>
		private void RTKCheck() {
			if (!rtk_pass) {
				FileTransfer.LicenseHelper.ValidateRuntimeKey(83, typeof(SExec), rtk);
				rtk_pass = true;
			}
		}

		/// <summary>
		/// Can run more than once, because Dispose calls it on every invocation. lob is nulled
		/// after release so it is never disposed twice.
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
		/// base.Dispose sits in finally so the Component still cleans up, for example by leaving
		/// its container, even if releasing the session throws.
		/// </summary>
		protected override void Dispose(bool disposing) {
			try {
				MyDispose();
				// The disposed flag makes every public operation throw ObjectDisposedException
				// from now on.
				if (!disposed)
					disposed = true;
			} finally {
				base.Dispose(disposing);
			}
		}

		/// <summary>
		///   Fired immediately after a connection completes (or fails).
		/// </summary>
		[Description("Fired immediately after a connection completes (or fails).")]
		public event AsyncEventHandler<SExecConnectedEventArgs> OnConnected;
		/// <summary>Sends the Connected event.</summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public async Task FireConnected(int statusCode, string description, CancellationToken cancellationToken) {
			// With no subscribers the event costs nothing. Charset is not read and the event gate
			// is not entered.
			if (OnConnected == null) return;
			SExecConnectedEventArgs e = new SExecConnectedEventArgs(cancellationToken);
			e.Charset = obj.GetCharset();
			e._StatusCode = statusCode;
			e._Description = description;

			// EnterEvent and ExitEvent bracket the whole handler loop. The finally block makes
			// sure the gate is released even when a handler throws or cancellation is requested.
			objLock.EnterEvent();
			try {
				foreach (AsyncEventHandler<SExecConnectedEventArgs> handler_ in OnConnected.GetInvocationList()) {
					// Cancellation is checked before each subscriber, so a cancelled operation
					// stops calling the remaining handlers. The OperationCanceledException is
					// caught below like any handler failure.
					e.CancellationToken.ThrowIfCancellationRequested();
					await InvokeHandler(async () => await handler_(this, e));
				}
			} catch (System.Exception ex) {
				// A handler failure is wrapped with code -1. It is first reported through OnError
				// and then stored with SetEventError on the session object. The first failing
				// handler ends the loop, so later subscribers are not called.
				FileTransfer.SshException xce = new FileTransfer.SshException(ex, -1, "An unhandled error occurred in the Connected event handler: " + ex.Message);
				await ReportEventError(xce, cancellationToken);
				obj.SetEventError(xce);
			}
			finally {
				objLock.ExitEvent();
			}
		}

		/// <summary>
		///   Fired to indicate changes in the connection state.
		/// </summary>
		[Description("Fired to indicate changes in the connection state.")]
		// Fired to indicate changes in the connection state.
		public event AsyncEventHandler<SExecConnectionStatusEventArgs> OnConnectionStatus;
		/// <summary>Fired to indicate changes in the connection state.</summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public async Task FireConnectionStatus(string connectionEvent, int statusCode, string description, CancellationToken cancellationToken) {
			if (OnConnectionStatus == null) return;
			SExecConnectionStatusEventArgs e = new SExecConnectionStatusEventArgs(cancellationToken);
			e.Charset = obj.GetCharset();
			e._ConnectionEvent = connectionEvent;
			e._StatusCode = statusCode;
			e._Description = description;

			objLock.EnterEvent();
			try {
				foreach (AsyncEventHandler<SExecConnectionStatusEventArgs> handler_ in OnConnectionStatus.GetInvocationList()) {
					e.CancellationToken.ThrowIfCancellationRequested();
					await InvokeHandler(async () => await handler_(this, e));
				}
			} catch (System.Exception ex) {
				FileTransfer.SshException xce = new FileTransfer.SshException(ex, -1, "An unhandled error occurred in the ConnectionStatus event handler: " + ex.Message);
				await ReportEventError(xce, cancellationToken);
				obj.SetEventError(xce);
			}
			finally {
				objLock.ExitEvent();
			}
		}

		/// <summary>
		///   Fired when a connection is closed.
		/// </summary>
		[Description("Fired when a connection is closed.")]
		// Fired when a connection is closed.
		public event AsyncEventHandler<SExecDisconnectedEventArgs> OnDisconnected;
		/// <summary>Fired when a connection is closed.</summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public async Task FireDisconnected(int statusCode, string description, CancellationToken cancellationToken) {
			if (OnDisconnected == null) return;
			SExecDisconnectedEventArgs e = new SExecDisconnectedEventArgs(cancellationToken);
			e.Charset = obj.GetCharset();
			e._StatusCode = statusCode;
			e._Description = description;

			objLock.EnterEvent();
			try {
				foreach (AsyncEventHandler<SExecDisconnectedEventArgs> handler_ in OnDisconnected.GetInvocationList()) {
					e.CancellationToken.ThrowIfCancellationRequested();
					await InvokeHandler(async () => await handler_(this, e));
				}
			} catch (System.Exception ex) {
				FileTransfer.SshException xce = new FileTransfer.SshException(ex, -1, "An unhandled error occurred in the Disconnected event handler: " + ex.Message);
				await ReportEventError(xce, cancellationToken);
				obj.SetEventError(xce);
			}
			finally {
				objLock.ExitEvent();
			}
		}

		/// <summary>
		///   Fired when information is available about errors during data delivery.
		/// </summary>
		[Description("Fired when information is available about errors during data delivery.")]
		// Fired when information is available about errors during data delivery.
		public event AsyncEventHandler<SExecErrorEventArgs> OnError;
		/// <summary>Fired when information is available about errors during data delivery.</summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public async Task FireError(int errorCode, string description, CancellationToken cancellationToken) {
			if (OnError == null) return;
			SExecErrorEventArgs e = new SExecErrorEventArgs(cancellationToken);
			e.Charset = obj.GetCharset();
			e._ErrorCode = errorCode;
			e._Description = description;

			objLock.EnterEvent();
			try {
				foreach (AsyncEventHandler<SExecErrorEventArgs> handler_ in OnError.GetInvocationList()) {
					e.CancellationToken.ThrowIfCancellationRequested();
					await InvokeHandler(async () => await handler_(this, e));
				}
			} catch (System.Exception ex) {
				FileTransfer.SshException xce = new FileTransfer.SshException(ex, -1, "An unhandled error occurred in the Error event handler: " + ex.Message);
				// Unlike the other Fire methods, a failure here is not routed back through
				// ReportEventError. That would raise OnError again from inside an OnError handler.
				// The failure is only stored with SetEventError.
				obj.SetEventError(xce);
			}
			finally {
				objLock.ExitEvent();
			}
		}

		/// <summary>
		///   Fired once for each log message.
		/// </summary>
		[Description("Fired once for each log message.")]
		// Fired once for each log message.
		public event AsyncEventHandler<SExecLogEventArgs> OnLog;
		/// <summary>Fired once for each log message.</summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public async Task FireLog(int logLevel, string message, string logType, CancellationToken cancellationToken) {
			if (OnLog == null) return;
			SExecLogEventArgs e = new SExecLogEventArgs(cancellationToken);
			e.Charset = obj.GetCharset();
			e._LogLevel = logLevel;
			e._Message = message;
			e._LogType = logType;

			objLock.EnterEvent();
			try {
				foreach (AsyncEventHandler<SExecLogEventArgs> handler_ in OnLog.GetInvocationList()) {
					e.CancellationToken.ThrowIfCancellationRequested();
					await InvokeHandler(async () => await handler_(this, e));
				}
			} catch (System.Exception ex) {
				FileTransfer.SshException xce = new FileTransfer.SshException(ex, -1, "An unhandled error occurred in the Log event handler: " + ex.Message);
				await ReportEventError(xce, cancellationToken);
				obj.SetEventError(xce);
			}
			finally {
				objLock.ExitEvent();
			}
		}

		/// <summary>
		///   Fired when the component is doing a custom authentication.
		/// </summary>
		[Description("Fired when the component is doing a custom authentication.")]
		// Fired when the component is doing a custom authentication.
		public event AsyncEventHandler<SExecSSHCustomAuthEventArgs> OnSSHCustomAuth;
		/// <summary>Fired when the component is doing a custom authentication.</summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public async Task FireSSHCustomAuth(string[] packet, CancellationToken cancellationToken) {
			if (OnSSHCustomAuth == null) return;
			SExecSSHCustomAuthEventArgs e = new SExecSSHCustomAuthEventArgs(cancellationToken);
			e.Charset = obj.GetCharset();
			// The single-element array works as an in/out slot. The handler may replace Packet,
			// and the value is copied back below.
			e._Packet = packet[0];

			objLock.EnterEvent();
			try {
				foreach (AsyncEventHandler<SExecSSHCustomAuthEventArgs> handler_ in OnSSHCustomAuth.GetInvocationList()) {
					e.CancellationToken.ThrowIfCancellationRequested();
					await InvokeHandler(async () => await handler_(this, e));
				}
			} catch (System.Exception ex) {
				FileTransfer.SshException xce = new FileTransfer.SshException(ex, -1, "An unhandled error occurred in the SSHCustomAuth event handler: " + ex.Message);
				await ReportEventError(xce, cancellationToken);
				obj.SetEventError(xce);
			}
			finally {
				objLock.ExitEvent();
			}
			// The value is written back after the gate is released, even when a handler threw, so
			// the caller sees whatever the handlers set before the failure.
			packet[0] = e._Packet;
		}

		/// <summary>
		///   Fired when the component receives a request for user input from the server.
		/// </summary>
		[Description("Fired when the component receives a request for user input from the server.")]
		// Fired when the component receives a request for user input from the server.
		public event AsyncEventHandler<SExecSSHKeyboardInteractiveEventArgs> OnSSHKeyboardInteractive;
		/// <summary>Fired when the component receives a request for user input from the server.</summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public async Task FireSSHKeyboardInteractive(string name, string instructions, string prompt, string[] response, bool echoResponse, CancellationToken cancellationToken) {
			if (OnSSHKeyboardInteractive == null) return;
			SExecSSHKeyboardInteractiveEventArgs e = new SExecSSHKeyboardInteractiveEventArgs(cancellationToken);
			e.Charset = obj.GetCharset();
			e._Name = name;
			e._Instructions = instructions;
			e._Prompt = prompt;
			// response[0] seeds the handler's Response. Its final value is copied back into the
			// same slot after the handlers run.
			e._Response = response[0];
			e._EchoResponse = echoResponse;

			objLock.EnterEvent();
			try {
				foreach (AsyncEventHandler<SExecSSHKeyboardInteractiveEventArgs> handler_ in OnSSHKeyboardInteractive.GetInvocationList()) {
					e.CancellationToken.ThrowIfCancellationRequested();
					await InvokeHandler(async () => await handler_(this, e));
				}
			} catch (System.Exception ex) {
				FileTransfer.SshException xce = new FileTransfer.SshException(ex, -1, "An unhandled error occurred in the SSHKeyboardInteractive event handler: " + ex.Message);
				await ReportEventError(xce, cancellationToken);
				obj.SetEventError(xce);
			}
			finally {
				objLock.ExitEvent();
			}
			// Written back even if a handler failed, so a partly handled prompt still returns the
			// last Response value.
			response[0] = e._Response;
		}

		/// <summary>
		///   Fired after the server presents its public key to the client.
		/// </summary>
		[Description("Fired after the server presents its public key to the client.")]
		// Fired after the server presents its public key to the client.
		public event AsyncEventHandler<SExecSSHServerAuthenticationEventArgs> OnSSHServerAuthentication;
		/// <summary>Fired after the server presents its public key to the client.</summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public async Task FireSSHServerAuthentication(byte[] hostKey, string fingerprint, string keyAlgorithm, string certSubject, string certIssuer, string status, bool[] accept, CancellationToken cancellationToken) {
			if (OnSSHServerAuthentication == null) return;
			SExecSSHServerAuthenticationEventArgs e = new SExecSSHServerAuthenticationEventArgs(cancellationToken);
			e.Charset = obj.GetCharset();
			e._HostKeyB = hostKey;
			e._Fingerprint = fingerprint;
			e._KeyAlgorithm = keyAlgorithm;
			e._CertSubject = certSubject;
			e._CertIssuer = certIssuer;
			e._Status = status;
			// accept[0] carries the incoming accept decision into the event args. Handlers may
			// change it, and the final value is returned through the same slot.
			e._Accept = accept[0];

			objLock.EnterEvent();
			try {
				foreach (AsyncEventHandler<SExecSSHServerAuthenticationEventArgs> handler_ in OnSSHServerAuthentication.GetInvocationList()) {
					e.CancellationToken.ThrowIfCancellationRequested();
					await InvokeHandler(async () => await handler_(this, e));
				}
			} catch (System.Exception ex) {
				FileTransfer.SshException xce = new FileTransfer.SshException(ex, -1, "An unhandled error occurred in the SSHServerAuthentication event handler: " + ex.Message);
				await ReportEventError(xce, cancellationToken);
				obj.SetEventError(xce);
			}
			finally {
				objLock.ExitEvent();
			}
			// The caller reads the decision from accept[0], so this write-back has to happen on
			// every path, including after a handler failure.
			accept[0] = e._Accept;
		}

		/// <summary>
		///   Fired to track the progress of the secure connection.
		/// </summary>
		[Description("Fired to track the progress of the secure connection.")]
		// Fired to track the progress of the secure connection.
		public event AsyncEventHandler<SExecSSHStatusEventArgs> OnSSHStatus;
		/// <summary>Fired to track the progress of the secure connection.</summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public async Task FireSSHStatus(string message, CancellationToken cancellationToken) {
			if (OnSSHStatus == null) return;
			SExecSSHStatusEventArgs e = new SExecSSHStatusEventArgs(cancellationToken);
			e.Charset = obj.GetCharset();
			e._Message = message;

			objLock.EnterEvent();
			try {
				foreach (AsyncEventHandler<SExecSSHStatusEventArgs> handler_ in OnSSHStatus.GetInvocationList()) {
					e.CancellationToken.ThrowIfCancellationRequested();
					await InvokeHandler(async () => await handler_(this, e));
				}
			} catch (System.Exception ex) {
				FileTransfer.SshException xce = new FileTransfer.SshException(ex, -1, "An unhandled error occurred in the SSHStatus event handler: " + ex.Message);
				await ReportEventError(xce, cancellationToken);
				obj.SetEventError(xce);
			}
			finally {
				objLock.ExitEvent();
			}
		}

		/// <summary>
		///   Fired when data (complete lines) come in through stderr.
		/// </summary>
		[Description("Fired when data (complete lines) come in through stderr.")]
		// Fired when a line comes in through standard error.
		public event AsyncEventHandler<SExecStderrEventArgs> OnStderr;
		/// <summary>Fired when data (complete lines) come in through stderr.</summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public async Task FireStderr(byte[] text, CancellationToken cancellationToken) {
			if (OnStderr == null) return;
			SExecStderrEventArgs e = new SExecStderrEventArgs(cancellationToken);
			e.Charset = obj.GetCharset();
			e._TextB = text;

			objLock.EnterEvent();
			try {
				foreach (AsyncEventHandler<SExecStderrEventArgs> handler_ in OnStderr.GetInvocationList()) {
					e.CancellationToken.ThrowIfCancellationRequested();
					await InvokeHandler(async () => await handler_(this, e));
				}
			} catch (System.Exception ex) {
				FileTransfer.SshException xce = new FileTransfer.SshException(ex, -1, "An unhandled error occurred in the Stderr event handler: " + ex.Message);
				await ReportEventError(xce, cancellationToken);
				obj.SetEventError(xce);
			}
			finally {
				objLock.ExitEvent();
			}
		}

		/// <summary>
		///   Fired when data (complete lines) come in through stdout.
		/// </summary>
		[Description("Fired when data (complete lines) come in through stdout.")]
		// Fired when a line comes in through standard out.
		public event AsyncEventHandler<SExecStdoutEventArgs> OnStdout;
		/// <summary>Fired when data (complete lines) come in through stdout.</summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public async Task FireStdout(byte[] text, CancellationToken cancellationToken) {
			if (OnStdout == null) return;
			SExecStdoutEventArgs e = new SExecStdoutEventArgs(cancellationToken);
			e.Charset = obj.GetCharset();
			e._TextB = text;

			objLock.EnterEvent();
			try {
				foreach (AsyncEventHandler<SExecStdoutEventArgs> handler_ in OnStdout.GetInvocationList()) {
					e.CancellationToken.ThrowIfCancellationRequested();
					await InvokeHandler(async () => await handler_(this, e));
				}
			} catch (System.Exception ex) {
				FileTransfer.SshException xce = new FileTransfer.SshException(ex, -1, "An unhandled error occurred in the Stdout event handler: " + ex.Message);
				await ReportEventError(xce, cancellationToken);
				obj.SetEventError(xce);
			}
			finally {
				objLock.ExitEvent();
			}
		}


		/// <summary>
		/// Raises OnError for a failure in another event's handler. It does not enter the event
		/// gate, because the calling Fire method already holds it.
		/// </summary>
		private async Task ReportEventError(FileTransfer.SshException ce, CancellationToken cancellationToken) {
			if (OnError == null) return;
			SExecErrorEventArgs args = new SExecErrorEventArgs(cancellationToken);
			args._ErrorCode = ce.GetCode();
			args._Description = ce.GetMessage();
			try {
				// The token is not checked between handlers here, so every OnError subscriber gets
				// the report.
				foreach (AsyncEventHandler<SExecErrorEventArgs> handler_ in OnError.GetInvocationList()) {
					await InvokeHandler(async () => await handler_(this, args));
				}
			} catch (System.Exception) {
				// ignore exceptions coming from error handlers 
			}
		}

		/// <summary>
		/// If set to a valid Control, all event calls are synchronized through it.
		/// </summary>
		[Description("If set to a valid Control, all event calls are synchronized through it.")]
		[DefaultValue(null)]
		[Browsable(true)]
		public SynchronizationContext InvokeThrough {
			get { return invoker; }
			set { invoker = value; }
		}

		/// <summary>
		/// Runs one handler either inline or on the InvokeThrough context, and always returns a
		/// task that completes only when the handler's own task has finished.
		/// </summary>
		private async Task InvokeHandler(Func<Task> invoke) {
			// The context is read once, so a concurrent change to InvokeThrough does not affect a
			// handler already being dispatched.
			SynchronizationContext sc = invoker;
			// Posting is skipped when the caller already runs on the target context. Without that
			// check, a handler reached from the context's own thread would go through Post for no
			// benefit.
			if (sc != null && sc != SynchronizationContext.Current) {
				// RunContinuationsAsynchronously keeps the awaiting code from resuming inline
				// inside the posted callback on the context's thread.
				TaskCompletionSource<Task> posted = new TaskCompletionSource<Task>(TaskCreationOptions.RunContinuationsAsynchronously);
				// The result is the handler's Task, not its outcome. An exception thrown
				// synchronously while the handler starts is moved onto the completion source, so
				// it still reaches the caller.
				sc.Post(delegate { try { posted.TrySetResult(invoke()); } catch (Exception e) { posted.TrySetException(e); } }, null);
				// The outer await gets the handler's Task once the context has run the delegate.
				// The inner await waits for that handler to finish and rethrows its exception.
				await await posted.Task;
				return;
			}
			await invoke();
		}

		/// <summary>
		///   Gets or sets an object that can be used to synchronize access to this component.
		/// </summary>
		[Description("Gets or sets an object that can be used to synchronize access to this component.")]
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public object SyncRoot {
			get {
				return obj.GetSyncRoot();
			}
			set {
				obj.SetSyncRoot( value );
			}

		}
		/// <summary>
		///   This property shows whether the component is connected.
		/// </summary>
		[Category("SExec")]
		[Description("This property shows whether the component is connected.")]
		[DefaultValue(false)]
		[ReadOnly(true)]
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public bool Connected {
			get {
				try {
					return obj.IsConnected();
				}
				catch (FileTransfer.SshException e) {
					// Property accessors turn session errors into RaldaRixException tagged with
					// the component name, the same way the async operations do.
					throw new RaldaRixException(e, "SExec");
				}

			}
		}

		/// <summary>
		///   The error message returned by the server along with the <see cref="SExec.ExitStatus">ExitStatus</see> .
		/// </summary>
		[Category("SExec")]
		[Description("The error message returned by the server along with the ExitStatus .")]
		[DefaultValue("")]
		[ReadOnly(true)]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public string ErrorMessage {
			get {
				try {
					return obj.GetExitSignal();
				}
				catch (FileTransfer.SshException e) {
					throw new RaldaRixException(e, "SExec");
				}

			}
		}

		/// <summary>
		///   The exit code for the last executed command.
		/// </summary>
		[Category("SExec")]
		[Description("The exit code for the last executed command.")]
		[DefaultValue(0)]
		[ReadOnly(true)]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public int ExitStatus {
			get {
				try {
					return obj.GetExitStatus();
				}
				catch (FileTransfer.SshException e) {
					throw new RaldaRixException(e, "SExec");
				}

			}
		}

		/// <summary>
		///   A set of properties related to firewall access.
		/// </summary>
		[Category("SExec")]
		[Description("A set of properties related to firewall access.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		[Browsable(true)]
		public Firewall Firewall {
			get {
				try {
					FirewallSettings cfg = obj.GetFirewall();
					// A null setting maps to a null property. Otherwise a new wrapper is built
					// around the session's settings on each read.
					return cfg != null ? new Firewall(cfg) : null;
				}
				catch (FileTransfer.SshException e) {
					throw new RaldaRixException(e, "SExec");
				}
			}
			set {
				try {
					// A null value is passed through as null, and a non-null one is unwrapped to
					// the session's own type.
					obj.SetFirewall(value != null ? value.Unwrap() : null);
				}
				catch (FileTransfer.SshException e) {
					throw new RaldaRixException(e, "SExec");
				}
			}
		}

		/// <summary>
		/// The designer calls ShouldSerialize methods by naming convention. Firewall is serialized
		/// only when the session reports a non-null setting.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		private bool ShouldSerializeFirewall() {
			return this.Firewall != null;
		}

		/// <summary>
		///   The name of the local host or user-assigned IP interface through which connections are initiated or accepted.
		/// </summary>
		[Category("SExec")]
		[Description("The name of the local host or user-assigned IP interface through which connections are initiated or accepted.")]
		[DefaultValue("")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public string LocalHost {
			get {
				try {
					return obj.GetLocalHost();
				}
				catch (FileTransfer.SshException e) {
					throw new RaldaRixException(e, "SExec");
				}

			}
			set {
				try {
					obj.SetLocalHost(value);
				}
				catch (FileTransfer.SshException e) {
					throw new RaldaRixException(e, "SExec");
				}
			}
		}

		/// <summary>
		///   The TCP port in the local host where the component binds.
		/// </summary>
		[Category("SExec")]
		[Description("The TCP port in the local host where the component binds.")]
		[DefaultValue(0)]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public int LocalPort {
			get {
				try {
					return obj.GetLocalPort();
				}
				catch (FileTransfer.SshException e) {
					throw new RaldaRixException(e, "SExec");
				}

			}
			set {
				try {
					obj.SetLocalPort(value);
				}
				catch (FileTransfer.SshException e) {
					throw new RaldaRixException(e, "SExec");
				}
			}
		}

		/// <summary>
		///   Instructs the component to accept the server host key that matches the supplied key.
		/// </summary>
		[Category("SExec")]
		[Description("Instructs the component to accept the server host key that matches the supplied key.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content),
			Browsable(true),
			Editor("nsoftware.async.RaldaRix.CertificateUITypeEditor, nsoftware.RaldaRix.Design, Version=26.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
		public Certificate SSHAcceptServerHostKey {
			get {
				try {
					CertificateHandle cfg = obj.GetCertificate();
					return cfg != null ? new Certificate(cfg) : null;
				}
				catch (FileTransfer.SshException e) {
					throw new RaldaRixException(e, "SExec");
				}
			}
			set {
				try {
					obj.SetCertificate(value != null ? value.Unwrap() : null);
				}
				catch (FileTransfer.SshException e) {
					throw new RaldaRixException(e, "SExec");
				}
			}
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		private bool ShouldSerializeSSHAcceptServerHostKey() {
			// The host key is serialized only when one is set.
			return SSHAcceptServerHostKey != null;
		}

		/// <summary>
		///   The authentication method to be used with the component when calling <see cref="SExec.SSHLogon(string, int)">SSHLogon </see> .
		/// </summary>
		[Category("SExec")]
		[Description("The authentication method to be used with the component when calling SSHLogon .")]
		[DefaultValue(SExecSSHAuthModes.amPassword)]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public SExecSSHAuthModes SSHAuthMode{
			get {
				try {
					// The session stores the mode as an int. The enum is cast both ways, so its
					// numeric values have to match what the session expects.
					return (SExecSSHAuthModes) obj.GetGssapiMode();
				}
				catch (FileTransfer.SshException e) {
					throw new RaldaRixException(e, "SExec");
				}

			}
			set {
				try {
					obj.SetGssapiMode((int)value);
				}
				catch (FileTransfer.SshException e) {
					throw new RaldaRixException(e, "SExec");
				}
			}
		}

		/// <summary>
		///   A certificate to be used for authenticating the SSHUser .
		/// </summary>
		[Category("SExec")]
		[Description("A certificate to be used for authenticating the SSHUser .")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content),
			Browsable(true),
			Editor("nsoftware.async.RaldaRix.CertificateUITypeEditor, nsoftware.RaldaRix.Design, Version=26.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
		public Certificate SSHCert {
			get {
				try {
					CertificateHandle cfg = obj.GetClientCertificate();
					return cfg != null ? new Certificate(cfg) : null;
				}
				catch (FileTransfer.SshException e) {
					throw new RaldaRixException(e, "SExec");
				}
			}
			set {
				try {
					obj.SetClientCertificate(value != null ? value.Unwrap() : null);
				}
				catch (FileTransfer.SshException e) {
					throw new RaldaRixException(e, "SExec");
				}
			}
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		private bool ShouldSerializeSSHCert() {
			// The client certificate is serialized only when one is set.
			return SSHCert != null;
		}

		/// <summary>
		///   The comma-separated list containing all allowable compression algorithms.
		/// </summary>
		[Category("SExec")]
		[Description("The comma-separated list containing all allowable compression algorithms.")]
		[DefaultValue("none,zlib")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public string SSHCompressionAlgorithms {
			get {
				try {
					return obj.GetCompressionAlgorithms();
				}
				catch (FileTransfer.SshException e) {
					throw new RaldaRixException(e, "SExec");
				}

			}
			set {
				try {
					obj.SetCompressionAlgorithms(value);
				}
				catch (FileTransfer.SshException e) {
					throw new RaldaRixException(e, "SExec");
				}
			}
		}

		/// <summary>
		///   The comma-separated list containing all allowable encryption algorithms.
		/// </summary>
		[Category("SExec")]
		[Description("The comma-separated list containing all allowable encryption algorithms.")]
		[DefaultValue("aes256-ctr,aes192-ctr,aes128-ctr,3des-ctr,aes256-gcm@openssh.com,aes128-gcm@openssh.com,chacha20-poly1305@openssh.com")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public string SSHEncryptionAlgorithms {
			get {
				try {
					return obj.GetEncryptionAlgorithms();
				}
				catch (FileTransfer.SshException e) {
					throw new RaldaRixException(e, "SExec");
				}

			}
			set {
				try {
					obj.SetEncryptionAlgorithms(value);
				}
				catch (FileTransfer.SshException e) {
					throw new RaldaRixException(e, "SExec");
				}
			}
		}

		/// <summary>
		///   The address of the Secure Shell (SSH) host.
		/// </summary>
		[Category("SExec")]
		[Description("The address of the Secure Shell (SSH) host.")]
		[DefaultValue("")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public string SSHHost {
			get {
				try {
					return obj.GetHost();
				}
				catch (FileTransfer.SshException e) {
					throw new RaldaRixException(e, "SExec");
				}

			}
			set {
				try {
					obj.SetHost(value);
				}
				catch (FileTransfer.SshException e) {
					throw new RaldaRixException(e, "SExec");
				}
			}
		}

		/// <summary>
		///   The password for Secure Shell (SSH) password-based authentication.
		/// </summary>
		[Category("SExec")]
		[Description("The password for Secure Shell (SSH) password-based authentication.")]
		[DefaultValue("")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public string SSHPassword {
			get {
				try {
					return obj.GetPassword();
				}
				catch (FileTransfer.SshException e) {
					throw new RaldaRixException(e, "SExec");
				}

			}
			set {
				try {
					obj.SetPassword(value);
				}
				catch (FileTransfer.SshException e) {
					throw new RaldaRixException(e, "SExec");
				}
			}
		}

		/// <summary>
		///   The port on the Secure Shell (SSH) server where the SSH service is running; by default, 22.
		/// </summary>
		[Category("SExec")]
		[Description("The port on the Secure Shell (SSH) server where the SSH service is running; by default, 22.")]
		[DefaultValue(22)]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public int SSHPort {
			get {
				try {
					return obj.GetPort();
				}
				catch (FileTransfer.SshException e) {
					throw new RaldaRixException(e, "SExec");
				}

			}
			set {
				try {
					obj.SetPort(value);
				}
				catch (FileTransfer.SshException e) {
					throw new RaldaRixException(e, "SExec");
				}
			}
		}

		/// <summary>
		///   The username for Secure Shell (SSH) authentication.
		/// </summary>
		[Category("SExec")]
		[Description("The username for Secure Shell (SSH) authentication.")]
		[DefaultValue("")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public string SSHUser {
			get {
				try {
					return obj.GetUsername();
				}
				catch (FileTransfer.SshException e) {
					throw new RaldaRixException(e, "SExec");
				}

			}
			set {
				try {
					obj.SetUsername(value);
				}
				catch (FileTransfer.SshException e) {
					throw new RaldaRixException(e, "SExec");
				}
			}
		}

		/// <summary>
		///   This property includes the timeout for the component.
		/// </summary>
		[Category("SExec")]
		[Description("This property includes the timeout for the component.")]
		[DefaultValue(60)]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public int Timeout {
			get {
				try {
					return obj.GetTimeout();
				}
				catch (FileTransfer.SshException e) {
					throw new RaldaRixException(e, "SExec");
				}

			}
			set {
				try {
					obj.SetTimeout(value);
				}
				catch (FileTransfer.SshException e) {
					throw new RaldaRixException(e, "SExec");
				}
			}
		}

		/// <summary>
		/// You may call this method to configure an optional setting.
		/// </summary>
		public Task<string> Config(string configurationString) { return Config(configurationString, CancellationToken.None); }
		/// <summary>
		/// You may call this method to configure an optional setting.
		/// </summary>
		public async Task<string> Config(string configurationString, CancellationToken cancellationToken) {
			// The shape of every public operation is the same. First check for disposal, then take
			// a local copy of obj so a concurrent Dispose cannot swap it mid-call. Next validate
			// the runtime key, then enter the async lock. Apply the token only while the lock is
			// held, and clear it again in finally.
			if (disposed) throw new System.ObjectDisposedException("SExec");
			FileTransfer.CommandSession2 localObj = obj;
			if (localObj == null) throw new System.ObjectDisposedException("SExec");

			// These fixed keys are answered before the license check and before the lock. They
			// work without a validated runtime key and never touch the session.
			if (configurationString == "NodeID") return FileTransfer.NodeIdProvider.GetNodeId();
			if (configurationString == "BuildInfo") return "26.0.9786";
			if (configurationString == "MajorVersion") return "26";
			if (configurationString == "LicenseInfo") return FileTransfer.LicenseHelper.GetLicenseInfo(83, typeof(SExec), rtk, "");
			// The extra license check applies only to an assignment whose '=' comes after at least
			// one character. The name match ignores case and leading or trailing whitespace, so a
			// bare query such as "UseFIPSCompliantAPI" skips it.
			if (configurationString != null && configurationString.Trim().StartsWith("UseFIPSCompliantAPI", StringComparison.CurrentCultureIgnoreCase) && configurationString.IndexOf('=') > 0) { FileTransfer.LicenseHelper.CheckFipsLicense(rtk); }
			RTKCheck();

			// EnterAsync can return false. In that case the call still goes ahead, but the
			// cancellation token is not installed, and Exit is told the lock was never taken.
			bool entered = await objLock.EnterAsync(cancellationToken);
			if (entered)
				objLock.MarkEntered();

			try {
				// The token is attached to the session only while this call owns the lock. That
				// stops one caller's token from cancelling another caller's operation.
				if (entered)
					localObj.SetCancellationToken(cancellationToken);

				return await localObj.ConfigAsync(configurationString);
			} catch (FileTransfer.SshException e) {
				// Cancellation is rethrown unwrapped. All other session errors become
				// RaldaRixException tagged with the component name.
				CheckCancelException(e);
				throw new RaldaRixException(e, "SExec");
			} finally {
				// The token is reset to None so a later call cannot be cancelled by this call's
				// token. The reset is skipped once the component is disposed, because the session
				// object has been released.
				if (entered && !disposed)
					localObj.SetCancellationToken(System.Threading.CancellationToken.None);
				// Exit is always called. It receives the entered flag so a lock that was never
				// taken is not released.
				objLock.Exit(entered);
			}
		}

		/// <summary>
		/// This method decodes a String-encoded SSH packet.
		/// </summary>
		public Task<byte[]> DecodePacket(string encodedPacket) { return DecodePacket(encodedPacket, CancellationToken.None); }
		/// <summary>
		/// This method decodes a String-encoded SSH packet.
		/// </summary>
		public async Task<byte[]> DecodePacket(string encodedPacket, CancellationToken cancellationToken) {
			if (disposed) throw new System.ObjectDisposedException("SExec");
			FileTransfer.CommandSession2 localObj = obj;
			if (localObj == null) throw new System.ObjectDisposedException("SExec");

			RTKCheck();
			bool entered = await objLock.EnterAsync(cancellationToken);
			if (entered)
				objLock.MarkEntered();

			try {
				if (entered)
					localObj.SetCancellationToken(cancellationToken);

				return await localObj.DecodePacketAsync(encodedPacket);
			} catch (FileTransfer.SshException e) {
				CheckCancelException(e);
				throw new RaldaRixException(e, "SExec");
			} finally {
				if (entered && !disposed)
					localObj.SetCancellationToken(System.Threading.CancellationToken.None);
				objLock.Exit(entered);
			}
		}

		/// <summary>
		/// Processes events from the internal message queue.
		/// </summary>
		public Task DoEvents() { return DoEvents(CancellationToken.None); }
		/// <summary>
		/// Processes events from the internal message queue.
		/// </summary>
		public async Task DoEvents(CancellationToken cancellationToken) {
			if (disposed) throw new System.ObjectDisposedException("SExec");
			FileTransfer.CommandSession2 localObj = obj;
			if (localObj == null) throw new System.ObjectDisposedException("SExec");

			RTKCheck();
			bool entered = await objLock.EnterAsync(cancellationToken);
			if (entered)
				objLock.MarkEntered();

			try {
				if (entered)
					localObj.SetCancellationToken(cancellationToken);

				await localObj.DoEventsAsync();
			} catch (FileTransfer.SshException e) {
				CheckCancelException(e);
				throw new RaldaRixException(e, "SExec");
			} finally {
				if (entered && !disposed)
					localObj.SetCancellationToken(System.Threading.CancellationToken.None);
				objLock.Exit(entered);
			}
		}

		/// <summary>
		/// This methods allows you to encode an SSH packet.
		/// </summary>
		public Task<string> EncodePacket(byte[] packet) { return EncodePacket(packet, CancellationToken.None); }
		/// <summary>
		/// This methods allows you to encode an SSH packet.
		/// </summary>
		public async Task<string> EncodePacket(byte[] packet, CancellationToken cancellationToken) {
			if (disposed) throw new System.ObjectDisposedException("SExec");
			FileTransfer.CommandSession2 localObj = obj;
			if (localObj == null) throw new System.ObjectDisposedException("SExec");

			RTKCheck();
			bool entered = await objLock.EnterAsync(cancellationToken);
			if (entered)
				objLock.MarkEntered();

			try {
				if (entered)
					localObj.SetCancellationToken(cancellationToken);

				return await localObj.EncodePacketAsync(packet);
			} catch (FileTransfer.SshException e) {
				CheckCancelException(e);
				throw new RaldaRixException(e, "SExec");
			} finally {
				if (entered && !disposed)
					localObj.SetCancellationToken(System.Threading.CancellationToken.None);
				objLock.Exit(entered);
			}
		}

		/// <summary>
		///   Executes a command on the system shell.
		/// </summary>
		public Task Execute(string command) { return Execute(command, CancellationToken.None); }
		/// <summary>
		///   Executes a command on the system shell.
		/// </summary>
		public async Task Execute(string command, CancellationToken cancellationToken) {
			if (disposed) throw new System.ObjectDisposedException("SExec");
			FileTransfer.CommandSession2 localObj = obj;
			if (localObj == null) throw new System.ObjectDisposedException("SExec");

			RTKCheck();
			bool entered = await objLock.EnterAsync(cancellationToken);
			if (entered)
				objLock.MarkEntered();

			try {
				if (entered)
					localObj.SetCancellationToken(cancellationToken);

				await localObj.WriteTextAsync(command);
			} catch (FileTransfer.SshException e) {
				CheckCancelException(e);
				throw new RaldaRixException(e, "SExec");
			} finally {
				if (entered && !disposed)
					localObj.SetCancellationToken(System.Threading.CancellationToken.None);
				objLock.Exit(entered);
			}
		}

		/// <summary>
		///   Returns a particular type of field from the payload.
		/// </summary>
		public Task<string> GetSSHParam(byte[] payload, string field) { return GetSSHParam(payload, field, CancellationToken.None); }
		/// <summary>
		///   Returns a particular type of field from the payload.
		/// </summary>
		public async Task<string> GetSSHParam(byte[] payload, string field, CancellationToken cancellationToken) {
			if (disposed) throw new System.ObjectDisposedException("SExec");
			FileTransfer.CommandSession2 localObj = obj;
			if (localObj == null) throw new System.ObjectDisposedException("SExec");

			RTKCheck();
			bool entered = await objLock.EnterAsync(cancellationToken);
			if (entered)
				objLock.MarkEntered();

			try {
				if (entered)
					localObj.SetCancellationToken(cancellationToken);

				return await localObj.GetSshParamAsync(payload, field);
			} catch (FileTransfer.SshException e) {
				CheckCancelException(e);
				throw new RaldaRixException(e, "SExec");
			} finally {
				if (entered && !disposed)
					localObj.SetCancellationToken(System.Threading.CancellationToken.None);
				objLock.Exit(entered);
			}
		}

		/// <summary>
		///   Returns a particular type of field from the payload.
		/// </summary>
		public Task<byte[]> GetSSHParamBytes(byte[] payload, string field) { return GetSSHParamBytes(payload, field, CancellationToken.None); }
		/// <summary>
		///   Returns a particular type of field from the payload.
		/// </summary>
		public async Task<byte[]> GetSSHParamBytes(byte[] payload, string field, CancellationToken cancellationToken) {
			if (disposed) throw new System.ObjectDisposedException("SExec");
			FileTransfer.CommandSession2 localObj = obj;
			if (localObj == null) throw new System.ObjectDisposedException("SExec");

			RTKCheck();
			bool entered = await objLock.EnterAsync(cancellationToken);
			if (entered)
				objLock.MarkEntered();

			try {
				if (entered)
					localObj.SetCancellationToken(cancellationToken);

				return await localObj.GetSshParamBytesAsync(payload, field);
			} catch (FileTransfer.SshException e) {
				CheckCancelException(e);
				throw new RaldaRixException(e, "SExec");
			} finally {
				if (entered && !disposed)
					localObj.SetCancellationToken(System.Threading.CancellationToken.None);
				objLock.Exit(entered);
			}
		}

		/// <summary>
		///   Interrupts a running process.
		/// </summary>
		public Task Interrupt() { return Interrupt(CancellationToken.None); }
		/// <summary>
		///   Interrupts a running process.
		/// </summary>
		public async Task Interrupt(CancellationToken cancellationToken) {
			if (disposed) throw new System.ObjectDisposedException("SExec");
			FileTransfer.CommandSession2 localObj = obj;
			if (localObj == null) throw new System.ObjectDisposedException("SExec");

			RTKCheck();
			bool entered = await objLock.EnterAsync(cancellationToken);
			if (entered)
				objLock.MarkEntered();

			try {
				if (entered)
					localObj.SetCancellationToken(cancellationToken);

				await localObj.FlushAsync();
			} catch (FileTransfer.SshException e) {
				CheckCancelException(e);
				throw new RaldaRixException(e, "SExec");
			} finally {
				if (entered && !disposed)
					localObj.SetCancellationToken(System.Threading.CancellationToken.None);
				objLock.Exit(entered);
			}
		}

		/// <summary>
		///   Resets the current state of the component.
		/// </summary>
		public Task Reset() { return Reset(CancellationToken.None); }
		/// <summary>
		///   Resets the current state of the component.
		/// </summary>
		public async Task Reset(CancellationToken cancellationToken) {
			if (disposed) throw new System.ObjectDisposedException("SExec");
			FileTransfer.CommandSession2 localObj = obj;
			if (localObj == null) throw new System.ObjectDisposedException("SExec");

			RTKCheck();
			bool entered = await objLock.EnterAsync(cancellationToken);
			if (entered)
				objLock.MarkEntered();

			try {
				if (entered)
					localObj.SetCancellationToken(cancellationToken);

				await localObj.LoginAsync();
			} catch (FileTransfer.SshException e) {
				CheckCancelException(e);
				throw new RaldaRixException(e, "SExec");
			} finally {
				if (entered && !disposed)
					localObj.SetCancellationToken(System.Threading.CancellationToken.None);
				objLock.Exit(entered);
			}
		}

		/// <summary>
		///   This method sends data to the remote server.
		/// </summary>
		public Task Send(byte[] text) { return Send(text, CancellationToken.None); }
		/// <summary>
		///   This method sends data to the remote server.
		/// </summary>
		public async Task Send(byte[] text, CancellationToken cancellationToken) {
			if (disposed) throw new System.ObjectDisposedException("SExec");
			FileTransfer.CommandSession2 localObj = obj;
			if (localObj == null) throw new System.ObjectDisposedException("SExec");

			RTKCheck();
			bool entered = await objLock.EnterAsync(cancellationToken);
			if (entered)
				objLock.MarkEntered();

			try {
				if (entered)
					localObj.SetCancellationToken(cancellationToken);

				await localObj.WriteAllAsync(text);
			} catch (FileTransfer.SshException e) {
				CheckCancelException(e);
				throw new RaldaRixException(e, "SExec");
			} finally {
				if (entered && !disposed)
					localObj.SetCancellationToken(System.Threading.CancellationToken.None);
				objLock.Exit(entered);
			}
		}

		/// <summary>
		///   This method sends data through the standard input pipe to the SSH process.
		/// </summary>
		public Task SendStdinBytes(byte[] data) { return SendStdinBytes(data, CancellationToken.None); }
		/// <summary>
		///   This method sends data through the standard input pipe to the SSH process.
		/// </summary>
		public async Task SendStdinBytes(byte[] data, CancellationToken cancellationToken) {
			if (disposed) throw new System.ObjectDisposedException("SExec");
			FileTransfer.CommandSession2 localObj = obj;
			if (localObj == null) throw new System.ObjectDisposedException("SExec");

			RTKCheck();
			bool entered = await objLock.EnterAsync(cancellationToken);
			if (entered)
				objLock.MarkEntered();

			try {
				if (entered)
					localObj.SetCancellationToken(cancellationToken);

				await localObj.SendDataAsync(data);
			} catch (FileTransfer.SshException e) {
				CheckCancelException(e);
				throw new RaldaRixException(e, "SExec");
			} finally {
				if (entered && !disposed)
					localObj.SetCancellationToken(System.Threading.CancellationToken.None);
				objLock.Exit(entered);
			}
		}

		/// <summary>
		///   This method sends data through the standard input pipe to the SSH process.
		/// </summary>
		public Task SendStdinText(string text) { return SendStdinText(text, CancellationToken.None); }
		/// <summary>
		///   This method sends data through the standard input pipe to the SSH process.
		/// </summary>
		public async Task SendStdinText(string text, CancellationToken cancellationToken) {
			if (disposed) throw new System.ObjectDisposedException("SExec");
			FileTransfer.CommandSession2 localObj = obj;
			if (localObj == null) throw new System.ObjectDisposedException("SExec");

			RTKCheck();
			bool entered = await objLock.EnterAsync(cancellationToken);
			if (entered)
				objLock.MarkEntered();

			try {
				if (entered)
					localObj.SetCancellationToken(cancellationToken);

				await localObj.SendEncodedTextAsync(text);
			} catch (FileTransfer.SshException e) {
				CheckCancelException(e);
				throw new RaldaRixException(e, "SExec");
			} finally {
				if (entered && !disposed)
					localObj.SetCancellationToken(System.Threading.CancellationToken.None);
				objLock.Exit(entered);
			}
		}

		/// <summary>
		///   Returns a value of the specified type.
		/// </summary>
		public Task<byte[]> SetSSHParam(byte[] payload, string fieldType, string fieldValue) { return SetSSHParam(payload, fieldType, fieldValue, CancellationToken.None); }
		/// <summary>
		///   Returns a value of the specified type.
		/// </summary>
		public async Task<byte[]> SetSSHParam(byte[] payload, string fieldType, string fieldValue, CancellationToken cancellationToken) {
			if (disposed) throw new System.ObjectDisposedException("SExec");
			FileTransfer.CommandSession2 localObj = obj;
			if (localObj == null) throw new System.ObjectDisposedException("SExec");

			RTKCheck();
			bool entered = await objLock.EnterAsync(cancellationToken);
			if (entered)
				objLock.MarkEntered();

			try {
				if (entered)
					localObj.SetCancellationToken(cancellationToken);

				return await localObj.SetSshParamAsync(payload, fieldType, fieldValue);
			} catch (FileTransfer.SshException e) {
				CheckCancelException(e);
				throw new RaldaRixException(e, "SExec");
			} finally {
				if (entered && !disposed)
					localObj.SetCancellationToken(System.Threading.CancellationToken.None);
				objLock.Exit(entered);
			}
		}

		/// <summary>
		///   Ends a session with the Secure Shell (SSH) server.
		/// </summary>
		public Task SSHLogoff() { return SSHLogoff(CancellationToken.None); }
		/// <summary>
		///   Ends a session with the Secure Shell (SSH) server.
		/// </summary>
		public async Task SSHLogoff(CancellationToken cancellationToken) {
			if (disposed) throw new System.ObjectDisposedException("SExec");
			FileTransfer.CommandSession2 localObj = obj;
			if (localObj == null) throw new System.ObjectDisposedException("SExec");

			RTKCheck();
			bool entered = await objLock.EnterAsync(cancellationToken);
			if (entered)
				objLock.MarkEntered();

			try {
				if (entered)
					localObj.SetCancellationToken(cancellationToken);

				await localObj.ResetAsync();
			} catch (FileTransfer.SshException e) {
				CheckCancelException(e);
				throw new RaldaRixException(e, "SExec");
			} finally {
				if (entered && !disposed)
					localObj.SetCancellationToken(System.Threading.CancellationToken.None);
				objLock.Exit(entered);
			}
		}

		/// <summary>
		///   Establishes a connection to a remote Secure Shell (SSH) server.
		/// </summary>
		public Task SSHLogon(string SSHHost, int SSHPort) { return SSHLogon(SSHHost, SSHPort, CancellationToken.None); }
		/// <summary>
		///   Establishes a connection to a remote Secure Shell (SSH) server.
		/// </summary>
		public async Task SSHLogon(string SSHHost, int SSHPort, CancellationToken cancellationToken) {
			if (disposed) throw new System.ObjectDisposedException("SExec");
			FileTransfer.CommandSession2 localObj = obj;
			if (localObj == null) throw new System.ObjectDisposedException("SExec");

			RTKCheck();
			bool entered = await objLock.EnterAsync(cancellationToken);
			if (entered)
				objLock.MarkEntered();

			try {
				if (entered)
					localObj.SetCancellationToken(cancellationToken);

				// The host and port given here are passed straight to the session for this
				// connection.
				await localObj.ConnectPortAsync(SSHHost, SSHPort);
			} catch (FileTransfer.SshException e) {
				CheckCancelException(e);
				throw new RaldaRixException(e, "SExec");
			} finally {
				if (entered && !disposed)
					localObj.SetCancellationToken(System.Threading.CancellationToken.None);
				objLock.Exit(entered);
			}
		}


		/// <summary>
		/// Every event handler returns a Task, so the Fire methods can await each subscriber in
		/// turn rather than fire and forget.
		/// </summary>
		public delegate Task AsyncEventHandler <TEventArgs>(object sender, TEventArgs e);
	}
}
