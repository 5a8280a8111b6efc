using System;
using System.IO;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Threading;

using FileTransfer;
using CertificateModel;

namespace nsoftware.@async.RaldaRix {
	[LicenseProvider(typeof(SSHPlexExtraValues))]
	[DefaultEvent("OnUploadComplete")]
	public class SSHPlex : System.ComponentModel.Component, ISftpEvents, IAsyncComponent {
		private static readonly object licenseManagerLock = new object();


		private FileTransferClient obj;
		private SyncGate syncObj;
		/// <summary>
		/// Returns httpCtx, or the fallback when it is null, and maps any exception to null so the
		/// constructor's branch test never throws.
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
		private static object httpCtx = null;

		/// <summary>
		/// Walks the InnerException chain and rethrows the first TaskCanceledException it finds, so
		/// a cancelled call surfaces as cancellation rather than as an RaldaRixException. If none
		/// is found, it returns normally and the caller wraps the error.
		/// </summary>
		void CheckCancelException(Exception e)
		{
			for (; e != null; e = e.InnerException)
			{
				if (e is TaskCanceledException)
				{
					// Rethrows the inner exception object itself, not the outer one.
					throw e;
				}
			}
		}


		private bool disposed = false;

		public SSHPlex() : this(null, null) {}
		public SSHPlex(String rtk) : this(null, rtk) {}

		public SSHPlex(System.ComponentModel.IContainer container) : this(container, null) {}

		private readonly AsyncLock objLock = new AsyncLock();

		/// <summary>
		/// All public constructors end here. The container, when given, takes ownership and
		/// disposes the component along with itself.
		/// </summary>
		public SSHPlex(System.ComponentModel.IContainer container, String rtk) {
			if (container != null) {
				container.Add(this);
			}

			// Loads the defaults into the client. An SshException during setup is swallowed, so
			// construction still reaches the license step with the remaining settings unapplied.
			try {
				syncObj = new SyncGate(objLock);
				obj = new FileTransferClient(this, syncObj);
				syncObj.externalObj = obj;
				obj.set_PInvokeModule("RaldaRix");
				obj.set_RuntimeInfo("9786");
				obj.SetChannelType(0);
				obj.SetChannelText("0600");
				obj.SetStringOption("");
				obj.set_LocalPort(0);
				obj.SetBoolOption(false);
				obj.SetRemotePath("");
				obj.SetGssapiMode(2);
				obj.set_SSHCompressionAlgorithms("none,zlib");
				obj.set_SSHEncryptionAlgorithms("aes256-ctr,aes192-ctr,aes128-ctr,3des-ctr,aes256-gcm@openssh.com,aes128-gcm@openssh.com,chacha20-poly1305@openssh.com");
				obj.set_SSHHost("");
				obj.SetPassword("");
				obj.set_SSHPort(22);
				obj.SetUsername("");
				obj.SetSftpPosition(0L);
				obj.set_Timeout(60);
			}
			catch (SshException) {
			}
			// License paths are tried in order: pre-licensed, explicit runtime key, runtime
			// validation with a web context, then the standard LicenseManager check. The first one
			// that applies decides.
			if (LicenseChecker.IsPreLicensed()) {
				rtk_pass = true;
			}
			else if (rtk != null) {
				this.rtk = rtk;
				// An invalid explicit key throws from the constructor, and rtk_pass stays false.
				RTKCheck();
			}
			else if(GetHttpContext()!=null && System.ComponentModel.LicenseManager.CurrentContext.UsageMode == System.ComponentModel.LicenseUsageMode.Runtime) {
			  // Locking on the LicenseManager type serializes this swap of the process-wide
			  // license context with other components doing the same.
			  lock (typeof(System.ComponentModel.LicenseManager)) {
			    // The context is process-wide, so the previous value is saved here and restored in
			    // finally.
			    System.ComponentModel.LicenseContext savedLicenseContext = System.ComponentModel.LicenseManager.CurrentContext;
			    try {
			      System.ComponentModel.LicenseManager.CurrentContext = new RuntimeLicenseContext();
			      // LockContext keeps other code from replacing the context while Validate runs.
			      System.ComponentModel.LicenseManager.LockContext(licenseManagerLock);
			      System.ComponentModel.LicenseManager.Validate(typeof(SSHPlex), this);
			      return;
			    } catch (System.Exception) {
			      // A validation failure on this path is swallowed. The constructor returns
			      // normally and lob stays null.
			      return;
			    } finally {
			      // Unlocks before restoring the context, in reverse order of setup, so the
			      // restore is not rejected by the lock.
			      System.ComponentModel.LicenseManager.UnlockContext(licenseManagerLock);
			      System.ComponentModel.LicenseManager.CurrentContext = savedLicenseContext;
			    }
			  }
			}
			else {
				// Validate throws when no valid license is found. The License it returns is kept
				// in lob and disposed in MyDispose.
				lob = System.ComponentModel.LicenseManager.Validate(typeof(SSHPlex), this);
			}
		}

		[ParenthesizePropertyName(true), EditorAttribute("nsoftware.async.RaldaRix.AboutSSHPlexTypeEditor, nsoftware.RaldaRix.Design, Version=26.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a"), Description("Information about the component. Click to visit the product web page."), DefaultValue("RaldaRix 2026 - www.nsoftware.com")]
  public string About
  {
    get { return "RaldaRix 2026 [Build 9786]"; }
    // The setter discards its value; About always reads the fixed build string.
    set { }
  }
		private string rtk;
		private bool rtk_pass;

 

		[DefaultValue(""),
		Category("SSHPlex"),
		Description("Runtime license key (derived automatically from the development license)."),
		Browsable(false),
		DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public string RuntimeLicense {
			// The cached key is returned first. Otherwise one is derived once and cached, and a
			// failure to derive is swallowed and reads as "".
			get {
				if (rtk != null && rtk.Length > 0)
					return rtk;
				try {
					int len = 0;
					rtk = LicenseHelper.GetRuntimeKey(20, typeof(SSHPlex), ref len);

				} catch (Exception) { }
				return rtk != null ? rtk : "";
			}
			// Null or empty is ignored and leaves the current key. The value "-" clears the key,
			// so the next read derives it again.
			set {
				if (value != null && value.Length > 0) {
					rtk = value;
				}
				if (value == "-") {
					rtk = null;
				}
			}
		}

		/// <summary>
		/// The check runs once per instance. rtk_pass is set only when CheckRuntimeKey returns
		/// without throwing, so a failed check runs again on the next call.
		/// </summary>
		private void RTKCheck() {
			if (!rtk_pass) {
				LicenseHelper.CheckRuntimeKey(20, typeof(SSHPlex), rtk);
				rtk_pass = true;
			}
		}



		private System.ComponentModel.License lob = null;

		/// <summary>
		/// Releases the license and the client. obj is not cleared, so the public methods rely on
		/// the disposed flag checked at their top.
		/// </summary>
		private void MyDispose() {
			if(lob != null) {
			  lob.Dispose();
			  lob = null;
			}
			//cleanup child objects
			if (obj != null) {
				obj.Dispose();
			}

						
		}
		/// <summary>
		/// MyDispose runs on every call, and base.Dispose runs in finally even if MyDispose throws.
		/// </summary>
		protected override void Dispose(bool disposing) {
			try {
				MyDispose();
				if (!disposed) {
					disposed = true;
				}
			}
			finally {
				base.Dispose(disposing);
			}
		}

  

		public delegate Task AsyncEventHandler<TEventArgs>(object sender, TEventArgs e);

		#region AppendComplete Event


		/// <summary>Fired when an append operation completes.</summary>
		[Description("Fired when an append operation completes.")]
		public event AsyncEventHandler<SSHPlexAppendCompleteEventArgs> OnAppendComplete;

		[EditorBrowsable(EditorBrowsableState.Never)]
		public async Task FireAppendComplete(string operationId, int errorCode, string errorDescription, string localFile, string remoteFile, string remotePath, CancellationToken cancellationToken) {
			// Returns before the args are built when no handler is attached. In that case nothing
			// is reported and no lock is taken.
			if (OnAppendComplete == null)
				return;

			SSHPlexAppendCompleteEventArgs e = new SSHPlexAppendCompleteEventArgs(cancellationToken);
			e.Charset = obj.get_Charset();
			e._OperationId = operationId;
			e._ErrorCode = errorCode;
			e._ErrorDescription = errorDescription;
			e._LocalFile = localFile;
			e._RemoteFile = remoteFile;
			e._RemotePath = remotePath;

			// The lock is held across every handler, so handlers for this component never overlap
			// each other. It is released in finally even when a handler throws.
			objLock.Enter();
			try	{
				// GetInvocationList lets each handler be awaited in turn; a plain multicast call
				// would await only the last handler's Task.
				foreach (AsyncEventHandler<SSHPlexAppendCompleteEventArgs> handler in OnAppendComplete.GetInvocationList()) {
					// The token is checked before each handler. A cancel stops the remaining
					// handlers and goes through the catch below like any other handler error.
					e.CancellationToken.ThrowIfCancellationRequested();
					await InvokeHandler(() => handler(this, e));
				}
			}
			catch (Exception ex) {
				var ce = new SshException(ex, -1, "An unhandled error occurred in the AppendComplete event handler: " + ex.Message);
				await ReportEventError(ce, cancellationToken);
				obj.ReportEventException(ce);
			} finally {
				objLock.Leave();
			}

		}

		#endregion

    #region Connected Event


		/// <summary>Fired immediately after a connection completes (or fails).</summary>
		[Description("Fired immediately after a connection completes (or fails).")]
		public event AsyncEventHandler<SSHPlexConnectedEventArgs> OnConnected;

		[EditorBrowsable(EditorBrowsableState.Never)]
		public async Task FireConnected(int statusCode, string description, CancellationToken cancellationToken) {
			if (OnConnected == null)
				return;

			SSHPlexConnectedEventArgs e = new SSHPlexConnectedEventArgs(cancellationToken);
			e.Charset = obj.get_Charset();
			e._StatusCode = statusCode;
			e._Description = description;

			objLock.Enter();
			try	{
				foreach (AsyncEventHandler<SSHPlexConnectedEventArgs> handler in OnConnected.GetInvocationList()) {
					e.CancellationToken.ThrowIfCancellationRequested();
					await InvokeHandler(() => handler(this, e));
				}
			}
			catch (Exception ex) {
				var ce = new SshException(ex, -1, "An unhandled error occurred in the Connected event handler: " + ex.Message);
				await ReportEventError(ce, cancellationToken);
				obj.ReportEventException(ce);
			} finally {
				objLock.Leave();
			}

		}

		#endregion

    #region ConnectionStatus Event


		/// <summary>Fired to indicate changes in the connection state.</summary>
		[Description("Fired to indicate changes in the connection state.")]
		public event AsyncEventHandler<SSHPlexConnectionStatusEventArgs> OnConnectionStatus;

		[EditorBrowsable(EditorBrowsableState.Never)]
		public async Task FireConnectionStatus(string connectionEvent, int statusCode, string description, CancellationToken cancellationToken) {
			if (OnConnectionStatus == null)
				return;

			SSHPlexConnectionStatusEventArgs e = new SSHPlexConnectionStatusEventArgs(cancellationToken);
			e.Charset = obj.get_Charset();
			e._ConnectionEvent = connectionEvent;
			e._StatusCode = statusCode;
			e._Description = description;

			objLock.Enter();
			try	{
				foreach (AsyncEventHandler<SSHPlexConnectionStatusEventArgs> handler in OnConnectionStatus.GetInvocationList()) {
					e.CancellationToken.ThrowIfCancellationRequested();
					await InvokeHandler(() => handler(this, e));
				}
			}
			catch (Exception ex) {
				var ce = new SshException(ex, -1, "An unhandled error occurred in the ConnectionStatus event handler: " + ex.Message);
				await ReportEventError(ce, cancellationToken);
				obj.ReportEventException(ce);
			} finally {
				objLock.Leave();
			}

		}

		#endregion

    #region CreateFileComplete Event


		/// <summary>Fired when a CreateFile operation completes (or fails).</summary>
		[Description("Fired when a CreateFile operation completes (or fails).")]
		public event AsyncEventHandler<SSHPlexCreateFileCompleteEventArgs> OnCreateFileComplete;

		[EditorBrowsable(EditorBrowsableState.Never)]
		public async Task FireCreateFileComplete(string operationId, int errorCode, string errorDescription, string remoteFile, string remotePath, CancellationToken cancellationToken) {
			if (OnCreateFileComplete == null)
				return;

			SSHPlexCreateFileCompleteEventArgs e = new SSHPlexCreateFileCompleteEventArgs(cancellationToken);
			e.Charset = obj.get_Charset();
			e._OperationId = operationId;
			e._ErrorCode = errorCode;
			e._ErrorDescription = errorDescription;
			e._RemoteFile = remoteFile;
			e._RemotePath = remotePath;

			objLock.Enter();
			try	{
				foreach (AsyncEventHandler<SSHPlexCreateFileCompleteEventArgs> handler in OnCreateFileComplete.GetInvocationList()) {
					e.CancellationToken.ThrowIfCancellationRequested();
					await InvokeHandler(() => handler(this, e));
				}
			}
			catch (Exception ex) {
				var ce = new SshException(ex, -1, "An unhandled error occurred in the CreateFileComplete event handler: " + ex.Message);
				await ReportEventError(ce, cancellationToken);
				obj.ReportEventException(ce);
			} finally {
				objLock.Leave();
			}

		}

		#endregion

    #region DeleteFileComplete Event


		/// <summary>Fired when a DeleteFile operation completes (or fails).</summary>
		[Description("Fired when a DeleteFile operation completes (or fails).")]
		public event AsyncEventHandler<SSHPlexDeleteFileCompleteEventArgs> OnDeleteFileComplete;

		[EditorBrowsable(EditorBrowsableState.Never)]
		public async Task FireDeleteFileComplete(string operationId, int errorCode, string errorDescription, string remoteFile, string remotePath, CancellationToken cancellationToken) {
			if (OnDeleteFileComplete == null)
				return;

			SSHPlexDeleteFileCompleteEventArgs e = new SSHPlexDeleteFileCompleteEventArgs(cancellationToken);
			e.Charset = obj.get_Charset();
			e._OperationId = operationId;
			e._ErrorCode = errorCode;
			e._ErrorDescription = errorDescription;
			e._RemoteFile = remoteFile;
			e._RemotePath = remotePath;

			objLock.Enter();
			try	{
				foreach (AsyncEventHandler<SSHPlexDeleteFileCompleteEventArgs> handler in OnDeleteFileComplete.GetInvocationList()) {
					e.CancellationToken.ThrowIfCancellationRequested();
					await InvokeHandler(() => handler(this, e));
				}
			}
			catch (Exception ex) {
				var ce = new SshException(ex, -1, "An unhandled error occurred in the DeleteFileComplete event handler: " + ex.Message);
				await ReportEventError(ce, cancellationToken);
				obj.ReportEventException(ce);
			} finally {
				objLock.Leave();
			}

		}

		#endregion

    #region DirList Event


		/// <summary>Fired when a directory entry is received.</summary>
		[Description("Fired when a directory entry is received.")]
		public event AsyncEventHandler<SSHPlexDirListEventArgs> OnDirList;

		[EditorBrowsable(EditorBrowsableState.Never)]
		public async Task FireDirList(string operationId, string dirEntry, string fileName, bool isDir, long fileSize, string fileTime, bool isSymlink, CancellationToken cancellationToken) {
			if (OnDirList == null)
				return;

			SSHPlexDirListEventArgs e = new SSHPlexDirListEventArgs(cancellationToken);
			e.Charset = obj.get_Charset();
			e._OperationId = operationId;
			e._DirEntry = dirEntry;
			e._FileName = fileName;
			e._IsDir = isDir;
			e._FileSize = fileSize;
			e._FileTime = fileTime;
			e._IsSymlink = isSymlink;

			objLock.Enter();
			try	{
				foreach (AsyncEventHandler<SSHPlexDirListEventArgs> handler in OnDirList.GetInvocationList()) {
					e.CancellationToken.ThrowIfCancellationRequested();
					await InvokeHandler(() => handler(this, e));
				}
			}
			catch (Exception ex) {
				var ce = new SshException(ex, -1, "An unhandled error occurred in the DirList event handler: " + ex.Message);
				await ReportEventError(ce, cancellationToken);
				obj.ReportEventException(ce);
			} finally {
				objLock.Leave();
			}

		}

		#endregion

    #region Disconnected Event


		/// <summary>Fired when a connection is closed.</summary>
		[Description("Fired when a connection is closed.")]
		public event AsyncEventHandler<SSHPlexDisconnectedEventArgs> OnDisconnected;

		[EditorBrowsable(EditorBrowsableState.Never)]
		public async Task FireDisconnected(int statusCode, string description, CancellationToken cancellationToken) {
			if (OnDisconnected == null)
				return;

			SSHPlexDisconnectedEventArgs e = new SSHPlexDisconnectedEventArgs(cancellationToken);
			e.Charset = obj.get_Charset();
			e._StatusCode = statusCode;
			e._Description = description;

			objLock.Enter();
			try	{
				foreach (AsyncEventHandler<SSHPlexDisconnectedEventArgs> handler in OnDisconnected.GetInvocationList()) {
					e.CancellationToken.ThrowIfCancellationRequested();
					await InvokeHandler(() => handler(this, e));
				}
			}
			catch (Exception ex) {
				var ce = new SshException(ex, -1, "An unhandled error occurred in the Disconnected event handler: " + ex.Message);
				await ReportEventError(ce, cancellationToken);
				obj.ReportEventException(ce);
			} finally {
				objLock.Leave();
			}

		}

		#endregion

    #region DownloadComplete Event


		/// <summary>Fired when a download operation completes (or fails).</summary>
		[Description("Fired when a download operation completes (or fails).")]
		public event AsyncEventHandler<SSHPlexDownloadCompleteEventArgs> OnDownloadComplete;

		[EditorBrowsable(EditorBrowsableState.Never)]
		public async Task FireDownloadComplete(string operationId, int errorCode, string errorDescription, string localFile, string remoteFile, string remotePath, CancellationToken cancellationToken) {
			if (OnDownloadComplete == null)
				return;

			SSHPlexDownloadCompleteEventArgs e = new SSHPlexDownloadCompleteEventArgs(cancellationToken);
			e.Charset = obj.get_Charset();
			e._OperationId = operationId;
			e._ErrorCode = errorCode;
			e._ErrorDescription = errorDescription;
			e._LocalFile = localFile;
			e._RemoteFile = remoteFile;
			e._RemotePath = remotePath;

			objLock.Enter();
			try	{
				foreach (AsyncEventHandler<SSHPlexDownloadCompleteEventArgs> handler in OnDownloadComplete.GetInvocationList()) {
					e.CancellationToken.ThrowIfCancellationRequested();
					await InvokeHandler(() => handler(this, e));
				}
			}
			catch (Exception ex) {
				var ce = new SshException(ex, -1, "An unhandled error occurred in the DownloadComplete event handler: " + ex.Message);
				await ReportEventError(ce, cancellationToken);
				obj.ReportEventException(ce);
			} finally {
				objLock.Leave();
			}

		}

		#endregion

    #region EndTransfer Event


		/// <summary>Fired when a file completes downloading or uploading.</summary>
		[Description("Fired when a file completes downloading or uploading.")]
		public event AsyncEventHandler<SSHPlexEndTransferEventArgs> OnEndTransfer;

		[EditorBrowsable(EditorBrowsableState.Never)]
		public async Task FireEndTransfer(string operationId, int direction, string localFile, string remoteFile, string remotePath, CancellationToken cancellationToken) {
			if (OnEndTransfer == null)
				return;

			SSHPlexEndTransferEventArgs e = new SSHPlexEndTransferEventArgs(cancellationToken);
			e.Charset = obj.get_Charset();
			e._OperationId = operationId;
			e._Direction = direction;
			e._LocalFile = localFile;
			e._RemoteFile = remoteFile;
			e._RemotePath = remotePath;

			objLock.Enter();
			try	{
				foreach (AsyncEventHandler<SSHPlexEndTransferEventArgs> handler in OnEndTransfer.GetInvocationList()) {
					e.CancellationToken.ThrowIfCancellationRequested();
					await InvokeHandler(() => handler(this, e));
				}
			}
			catch (Exception ex) {
				var ce = new SshException(ex, -1, "An unhandled error occurred in the EndTransfer event handler: " + ex.Message);
				await ReportEventError(ce, cancellationToken);
				obj.ReportEventException(ce);
			} finally {
				objLock.Leave();
			}

		}

		#endregion

    #region Error Event


		/// <summary>Fired when errors occur during data delivery.</summary>
		[Description("Fired when errors occur during data delivery.")]
		public event AsyncEventHandler<SSHPlexErrorEventArgs> OnError;

		[EditorBrowsable(EditorBrowsableState.Never)]
		public async Task FireError(string operationId, int errorCode, string description, string localFile, string remoteFile, CancellationToken cancellationToken) {
			if (OnError == null)
				return;

			SSHPlexErrorEventArgs e = new SSHPlexErrorEventArgs(cancellationToken);
			e.Charset = obj.get_Charset();
			e._operationId = operationId;
			e._ErrorCode = errorCode;
			e._Description = description;
			e._LocalFile = localFile;
			e._RemoteFile = remoteFile;

			objLock.Enter();
			try	{
				foreach (AsyncEventHandler<SSHPlexErrorEventArgs> handler in OnError.GetInvocationList()) {
					e.CancellationToken.ThrowIfCancellationRequested();
					await InvokeHandler(() => handler(this, e));
				}
			}
			catch (Exception ex) {
				// The Error event does not call ReportEventError; a failing OnError handler would
				// otherwise be reported to OnError again. It is only passed to the client through
				// ReportEventException.
				var ce = new SshException(ex, -1, "An unhandled error occurred in the Error event handler: " + ex.Message);
				obj.ReportEventException(ce);
			} finally {
				objLock.Leave();
			}

		}

		#endregion

    #region ExecuteComplete Event


		/// <summary>Fired when an execute operation completes (or fails).</summary>
		[Description("Fired when an execute operation completes (or fails).")]
		public event AsyncEventHandler<SSHPlexExecuteCompleteEventArgs> OnExecuteComplete;

		[EditorBrowsable(EditorBrowsableState.Never)]
		public async Task FireExecuteComplete(string operationId, int errorCode, string errorDescription, int exitStatus, CancellationToken cancellationToken) {
			if (OnExecuteComplete == null)
				return;

			SSHPlexExecuteCompleteEventArgs e = new SSHPlexExecuteCompleteEventArgs(cancellationToken);
			e.Charset = obj.get_Charset();
			e._OperationId = operationId;
			e._ErrorCode = errorCode;
			e._ErrorDescription = errorDescription;
			e._ExitStatus = exitStatus;

			objLock.Enter();
			try	{
				foreach (AsyncEventHandler<SSHPlexExecuteCompleteEventArgs> handler in OnExecuteComplete.GetInvocationList()) {
					e.CancellationToken.ThrowIfCancellationRequested();
					await InvokeHandler(() => handler(this, e));
				}
			}
			catch (Exception ex) {
				var ce = new SshException(ex, -1, "An unhandled error occurred in the ExecuteComplete event handler: " + ex.Message);
				await ReportEventError(ce, cancellationToken);
				obj.ReportEventException(ce);
			} finally {
				objLock.Leave();
			}

		}

		#endregion

    #region ListDirectoryComplete Event


		/// <summary>Fired when a ListDirectory operation completes (or fails).</summary>
		[Description("Fired when a ListDirectory operation completes (or fails).")]
		public event AsyncEventHandler<SSHPlexListDirectoryCompleteEventArgs> OnListDirectoryComplete;

		[EditorBrowsable(EditorBrowsableState.Never)]
		public async Task FireListDirectoryComplete(string operationId, int errorCode, string errorDescription, string remotePath, CancellationToken cancellationToken) {
			if (OnListDirectoryComplete == null)
				return;

			SSHPlexListDirectoryCompleteEventArgs e = new SSHPlexListDirectoryCompleteEventArgs(cancellationToken);
			e.Charset = obj.get_Charset();
			e._OperationId = operationId;
			e._ErrorCode = errorCode;
			e._ErrorDescription = errorDescription;
			e._RemotePath = remotePath;

			objLock.Enter();
			try	{
				foreach (AsyncEventHandler<SSHPlexListDirectoryCompleteEventArgs> handler in OnListDirectoryComplete.GetInvocationList()) {
					e.CancellationToken.ThrowIfCancellationRequested();
					await InvokeHandler(() => handler(this, e));
				}
			}
			catch (Exception ex) {
				var ce = new SshException(ex, -1, "An unhandled error occurred in the ListDirectoryComplete event handler: " + ex.Message);
				await ReportEventError(ce, cancellationToken);
				obj.ReportEventException(ce);
			} finally {
				objLock.Leave();
			}

		}

		#endregion

    #region Log Event


		/// <summary>Fired once for each log message.</summary>
		[Description("Fired once for each log message.")]
		public event AsyncEventHandler<SSHPlexLogEventArgs> OnLog;

		[EditorBrowsable(EditorBrowsableState.Never)]
		public async Task FireLog(int logLevel, string message, string logType, CancellationToken cancellationToken) {
			if (OnLog == null)
				return;

			SSHPlexLogEventArgs e = new SSHPlexLogEventArgs(cancellationToken);
			e.Charset = obj.get_Charset();
			e._LogLevel = logLevel;
			e._Message = message;
			e._LogType = logType;

			objLock.Enter();
			try	{
				foreach (AsyncEventHandler<SSHPlexLogEventArgs> handler in OnLog.GetInvocationList()) {
					e.CancellationToken.ThrowIfCancellationRequested();
					await InvokeHandler(() => handler(this, e));
				}
			}
			catch (Exception ex) {
				var ce = new SshException(ex, -1, "An unhandled error occurred in the Log event handler: " + ex.Message);
				await ReportEventError(ce, cancellationToken);
				obj.ReportEventException(ce);
			} finally {
				objLock.Leave();
			}

		}

		#endregion

    #region MakeDirectoryComplete Event


		/// <summary>Fired when a MakeDirectory operation completes (or fails).</summary>
		[Description("Fired when a MakeDirectory operation completes (or fails).")]
		public event AsyncEventHandler<SSHPlexMakeDirectoryCompleteEventArgs> OnMakeDirectoryComplete;

		[EditorBrowsable(EditorBrowsableState.Never)]
		public async Task FireMakeDirectoryComplete(string operationId, int errorCode, string errorDescription, string remotePath, CancellationToken cancellationToken) {
			if (OnMakeDirectoryComplete == null)
				return;

			SSHPlexMakeDirectoryCompleteEventArgs e = new SSHPlexMakeDirectoryCompleteEventArgs(cancellationToken);
			e.Charset = obj.get_Charset();
			e._OperationId = operationId;
			e._ErrorCode = errorCode;
			e._ErrorDescription = errorDescription;
			e._RemotePath = remotePath;

			objLock.Enter();
			try	{
				foreach (AsyncEventHandler<SSHPlexMakeDirectoryCompleteEventArgs> handler in OnMakeDirectoryComplete.GetInvocationList()) {
					e.CancellationToken.ThrowIfCancellationRequested();
					await InvokeHandler(() => handler(this, e));
				}
			}
			catch (Exception ex) {
				var ce = new SshException(ex, -1, "An unhandled error occurred in the MakeDirectoryComplete event handler: " + ex.Message);
				await ReportEventError(ce, cancellationToken);
				obj.ReportEventException(ce);
			} finally {
				objLock.Leave();
			}

		}

		#endregion

    #region RemoveDirectoryComplete Event


		/// <summary>Fired when a RemoveDirectory operation completes (or fails).</summary>
		[Description("Fired when a RemoveDirectory operation completes (or fails).")]
		public event AsyncEventHandler<SSHPlexRemoveDirectoryCompleteEventArgs> OnRemoveDirectoryComplete;

		[EditorBrowsable(EditorBrowsableState.Never)]
		public async Task FireRemoveDirectoryComplete(string operationId, int errorCode, string errorDescription, string directoryName, string remotePath, CancellationToken cancellationToken) {
			if (OnRemoveDirectoryComplete == null)
				return;

			SSHPlexRemoveDirectoryCompleteEventArgs e = new SSHPlexRemoveDirectoryCompleteEventArgs(cancellationToken);
			e.Charset = obj.get_Charset();
			e._OperationId = operationId;
			e._ErrorCode = errorCode;
			e._ErrorDescription = errorDescription;
			e._DirectoryName = directoryName;
			e._RemotePath = remotePath;

			objLock.Enter();
			try	{
				foreach (AsyncEventHandler<SSHPlexRemoveDirectoryCompleteEventArgs> handler in OnRemoveDirectoryComplete.GetInvocationList()) {
					e.CancellationToken.ThrowIfCancellationRequested();
					await InvokeHandler(() => handler(this, e));
				}
			}
			catch (Exception ex) {
				var ce = new SshException(ex, -1, "An unhandled error occurred in the RemoveDirectoryComplete event handler: " + ex.Message);
				await ReportEventError(ce, cancellationToken);
				obj.ReportEventException(ce);
			} finally {
				objLock.Leave();
			}

		}

		#endregion

    #region RenameFileComplete Event


		/// <summary>Fired when a RenameFile operation completes (or fails).</summary>
		[Description("Fired when a RenameFile operation completes (or fails).")]
		public event AsyncEventHandler<SSHPlexRenameFileCompleteEventArgs> OnRenameFileComplete;

		[EditorBrowsable(EditorBrowsableState.Never)]
		public async Task FireRenameFileComplete(string operationId, int errorCode, string errorDescription, string remoteFile, string remotePath, string newFileName, CancellationToken cancellationToken) {
			if (OnRenameFileComplete == null)
				return;

			SSHPlexRenameFileCompleteEventArgs e = new SSHPlexRenameFileCompleteEventArgs(cancellationToken);
			e.Charset = obj.get_Charset();
			e._OperationId = operationId;
			e._ErrorCode = errorCode;
			e._ErrorDescription = errorDescription;
			e._RemoteFile = remoteFile;
			e._RemotePath = remotePath;
			e._NewFileName = newFileName;

			objLock.Enter();
			try	{
				foreach (AsyncEventHandler<SSHPlexRenameFileCompleteEventArgs> handler in OnRenameFileComplete.GetInvocationList()) {
					e.CancellationToken.ThrowIfCancellationRequested();
					await InvokeHandler(() => handler(this, e));
				}
			}
			catch (Exception ex) {
				var ce = new SshException(ex, -1, "An unhandled error occurred in the RenameFileComplete event handler: " + ex.Message);
				await ReportEventError(ce, cancellationToken);
				obj.ReportEventException(ce);
			} finally {
				objLock.Leave();
			}

		}

		#endregion

    #region SSHCustomAuth Event


		/// <summary>Fired when the component is doing a custom authentication.</summary>
		[Description("Fired when the component is doing a custom authentication.")]
		public event AsyncEventHandler<SSHPlexSSHCustomAuthEventArgs> OnSSHCustomAuth;

		[EditorBrowsable(EditorBrowsableState.Never)]
		public async Task FireSSHCustomAuth(string[] packet, CancellationToken cancellationToken) {
			if (OnSSHCustomAuth == null)
				return;

			SSHPlexSSHCustomAuthEventArgs e = new SSHPlexSSHCustomAuthEventArgs(cancellationToken);
			e.Charset = obj.get_Charset();
			e._Packet = packet[0];

			objLock.Enter();
			try	{
				foreach (AsyncEventHandler<SSHPlexSSHCustomAuthEventArgs> handler in OnSSHCustomAuth.GetInvocationList()) {
					e.CancellationToken.ThrowIfCancellationRequested();
					await InvokeHandler(() => handler(this, e));
				}
			}
			catch (Exception ex) {
				var ce = new SshException(ex, -1, "An unhandled error occurred in the SSHCustomAuth event handler: " + ex.Message);
				await ReportEventError(ce, cancellationToken);
				obj.ReportEventException(ce);
			} finally {
				objLock.Leave();
			}
			// Written back after the lock is released and even when a handler threw, so the client
			// receives whatever value the handlers had set at that point.
			packet[0] = e._Packet;

		}

		#endregion

    #region SSHKeyboardInteractive Event


		/// <summary>Fired when the component receives a request for user input from the server.</summary>
		[Description("Fired when the component receives a request for user input from the server.")]
		public event AsyncEventHandler<SSHPlexSSHKeyboardInteractiveEventArgs> OnSSHKeyboardInteractive;

		[EditorBrowsable(EditorBrowsableState.Never)]
		public async Task FireSSHKeyboardInteractive(string name, string instructions, string prompt, string[] response, bool echoResponse, CancellationToken cancellationToken) {
			if (OnSSHKeyboardInteractive == null)
				return;

			SSHPlexSSHKeyboardInteractiveEventArgs e = new SSHPlexSSHKeyboardInteractiveEventArgs(cancellationToken);
			e.Charset = obj.get_Charset();
			e._Name = name;
			e._Instructions = instructions;
			e._Prompt = prompt;
			// response is a one-element in/out slot, and element 0 carries the handler's answer
			// back to the client.
			e._Response = response[0];
			e._EchoResponse = echoResponse;

			objLock.Enter();
			try	{
				foreach (AsyncEventHandler<SSHPlexSSHKeyboardInteractiveEventArgs> handler in OnSSHKeyboardInteractive.GetInvocationList()) {
					e.CancellationToken.ThrowIfCancellationRequested();
					await InvokeHandler(() => handler(this, e));
				}
			}
			catch (Exception ex) {
				var ce = new SshException(ex, -1, "An unhandled error occurred in the SSHKeyboardInteractive event handler: " + ex.Message);
				await ReportEventError(ce, cancellationToken);
				obj.ReportEventException(ce);
			} finally {
				objLock.Leave();
			}
			// Copied back unconditionally, so a handler that throws before setting Response
			// returns the incoming value unchanged.
			response[0] = e._Response;

		}

		#endregion

    #region SSHServerAuthentication Event


		/// <summary>Fired after the server presents its public key to the client.</summary>
		[Description("Fired after the server presents its public key to the client.")]
		public event AsyncEventHandler<SSHPlexSSHServerAuthenticationEventArgs> OnSSHServerAuthentication;

		[EditorBrowsable(EditorBrowsableState.Never)]
		public async Task FireSSHServerAuthentication(byte[] hostKey, string fingerprint, string keyAlgorithm, string certSubject, string certIssuer, string status, bool[] accept, CancellationToken cancellationToken) {
			if (OnSSHServerAuthentication == null)
				return;

			SSHPlexSSHServerAuthenticationEventArgs e = new SSHPlexSSHServerAuthenticationEventArgs(cancellationToken);
			e.Charset = obj.get_Charset();
			e._HostKeyB = hostKey;
			e._Fingerprint = fingerprint;
			e._KeyAlgorithm = keyAlgorithm;
			e._CertSubject = certSubject;
			e._CertIssuer = certIssuer;
			e._Status = status;
			// accept is a one-element in/out slot. Its incoming value is the default decision that
			// handlers may override.
			e._Accept = accept[0];

			objLock.Enter();
			try	{
				foreach (AsyncEventHandler<SSHPlexSSHServerAuthenticationEventArgs> handler in OnSSHServerAuthentication.GetInvocationList()) {
					e.CancellationToken.ThrowIfCancellationRequested();
					await InvokeHandler(() => handler(this, e));
				}
			}
			catch (Exception ex) {
				var ce = new SshException(ex, -1, "An unhandled error occurred in the SSHServerAuthentication event handler: " + ex.Message);
				await ReportEventError(ce, cancellationToken);
				obj.ReportEventException(ce);
			} finally {
				objLock.Leave();
			}
			// The final decision is whatever Accept holds after the last handler ran or the chain
			// stopped on an error.
			accept[0] = e._Accept;

		}

		#endregion

    #region SSHStatus Event


		/// <summary>Fired to track the progress of the secure connection.</summary>
		[Description("Fired to track the progress of the secure connection.")]
		public event AsyncEventHandler<SSHPlexSSHStatusEventArgs> OnSSHStatus;

		[EditorBrowsable(EditorBrowsableState.Never)]
		public async Task FireSSHStatus(string message, CancellationToken cancellationToken) {
			if (OnSSHStatus == null)
				return;

			SSHPlexSSHStatusEventArgs e = new SSHPlexSSHStatusEventArgs(cancellationToken);
			e.Charset = obj.get_Charset();
			e._Message = message;

			objLock.Enter();
			try	{
				foreach (AsyncEventHandler<SSHPlexSSHStatusEventArgs> handler in OnSSHStatus.GetInvocationList()) {
					e.CancellationToken.ThrowIfCancellationRequested();
					await InvokeHandler(() => handler(this, e));
				}
			}
			catch (Exception ex) {
				var ce = new SshException(ex, -1, "An unhandled error occurred in the SSHStatus event handler: " + ex.Message);
				await ReportEventError(ce, cancellationToken);
				obj.ReportEventException(ce);
			} finally {
				objLock.Leave();
			}

		}

		#endregion

    #region StartTransfer Event


		/// <summary>Fired when a file starts downloading or uploading.</summary>
		[Description("Fired when a file starts downloading or uploading.")]
		public event AsyncEventHandler<SSHPlexStartTransferEventArgs> OnStartTransfer;

		[EditorBrowsable(EditorBrowsableState.Never)]
		public async Task FireStartTransfer(string operationId, int direction, string localFile, string remoteFile, string remotePath, string[] filePermissions, CancellationToken cancellationToken) {
			if (OnStartTransfer == null)
				return;

			SSHPlexStartTransferEventArgs e = new SSHPlexStartTransferEventArgs(cancellationToken);
			e.Charset = obj.get_Charset();
			e._OperationId = operationId;
			e._Direction = direction;
			e._LocalFile = localFile;
			e._RemoteFile = remoteFile;
			e._RemotePath = remotePath;
			// filePermissions is a one-element in/out slot, so handlers can change the permissions
			// used for this transfer.
			e._FilePermissions = filePermissions[0];

			objLock.Enter();
			try	{
				foreach (AsyncEventHandler<SSHPlexStartTransferEventArgs> handler in OnStartTransfer.GetInvocationList()) {
					e.CancellationToken.ThrowIfCancellationRequested();
					await InvokeHandler(() => handler(this, e));
				}
			}
			catch (Exception ex) {
				var ce = new SshException(ex, -1, "An unhandled error occurred in the StartTransfer event handler: " + ex.Message);
				await ReportEventError(ce, cancellationToken);
				obj.ReportEventException(ce);
			} finally {
				objLock.Leave();
			}
			// Written back even when a handler failed part way through the chain.
			filePermissions[0] = e._FilePermissions;

		}

		#endregion

    #region Stderr Event


		/// <summary>Fired when data (complete lines) come in through Stderr.</summary>
		[Description("Fired when data (complete lines) come in through Stderr.")]
		public event AsyncEventHandler<SSHPlexStderrEventArgs> OnStderr;

		[EditorBrowsable(EditorBrowsableState.Never)]
		public async Task FireStderr(string operationId, byte[] text, CancellationToken cancellationToken) {
			if (OnStderr == null)
				return;

			SSHPlexStderrEventArgs e = new SSHPlexStderrEventArgs(cancellationToken);
			e.Charset = obj.get_Charset();
			e._OperationId = operationId;
			e._TextB = text;

			objLock.Enter();
			try	{
				foreach (AsyncEventHandler<SSHPlexStderrEventArgs> handler in OnStderr.GetInvocationList()) {
					e.CancellationToken.ThrowIfCancellationRequested();
					await InvokeHandler(() => handler(this, e));
				}
			}
			catch (Exception ex) {
				var ce = new SshException(ex, -1, "An unhandled error occurred in the Stderr event handler: " + ex.Message);
				await ReportEventError(ce, cancellationToken);
				obj.ReportEventException(ce);
			} finally {
				objLock.Leave();
			}

		}

		#endregion

    #region Stdout Event


		/// <summary>Fired when data (complete lines) come in through Stdout.</summary>
		[Description("Fired when data (complete lines) come in through Stdout.")]
		public event AsyncEventHandler<SSHPlexStdoutEventArgs> OnStdout;

		[EditorBrowsable(EditorBrowsableState.Never)]
		public async Task FireStdout(string operationId, byte[] text, CancellationToken cancellationToken) {
			if (OnStdout == null)
				return;

			SSHPlexStdoutEventArgs e = new SSHPlexStdoutEventArgs(cancellationToken);
			e.Charset = obj.get_Charset();
			e._OperationId = operationId;
			e._TextB = text;

			objLock.Enter();
			try	{
				foreach (AsyncEventHandler<SSHPlexStdoutEventArgs> handler in OnStdout.GetInvocationList()) {
					e.CancellationToken.ThrowIfCancellationRequested();
					await InvokeHandler(() => handler(this, e));
				}
			}
			catch (Exception ex) {
				var ce = new SshException(ex, -1, "An unhandled error occurred in the Stdout event handler: " + ex.Message);
				await ReportEventError(ce, cancellationToken);
				obj.ReportEventException(ce);
			} finally {
				objLock.Leave();
			}

		}

		#endregion

    #region Transfer Event


		/// <summary>Fired during file download or upload.</summary>
		[Description("Fired during file download or upload.")]
		public event AsyncEventHandler<SSHPlexTransferEventArgs> OnTransfer;

		[EditorBrowsable(EditorBrowsableState.Never)]
		public async Task FireTransfer(string operationId, int direction, string localFile, string remoteFile, string remotePath, long bytesTransferred, int percentDone, byte[] text, bool[] cancel, CancellationToken cancellationToken) {
			if (OnTransfer == null)
				return;

			SSHPlexTransferEventArgs e = new SSHPlexTransferEventArgs(cancellationToken);
			e.Charset = obj.get_Charset();
			e._OperationId = operationId;
			e._Direction = direction;
			e._LocalFile = localFile;
			e._RemoteFile = remoteFile;
			e._RemotePath = remotePath;
			e._BytesTransferred = bytesTransferred;
			e._PercentDone = percentDone;
			e._TextB = text;
			// cancel is a one-element in/out slot, and setting Cancel in a handler is passed back
			// through element 0.
			e._Cancel = cancel[0];

			objLock.Enter();
			try	{
				foreach (AsyncEventHandler<SSHPlexTransferEventArgs> handler in OnTransfer.GetInvocationList()) {
					e.CancellationToken.ThrowIfCancellationRequested();
					await InvokeHandler(() => handler(this, e));
				}
			}
			catch (Exception ex) {
				var ce = new SshException(ex, -1, "An unhandled error occurred in the Transfer event handler: " + ex.Message);
				await ReportEventError(ce, cancellationToken);
				obj.ReportEventException(ce);
			} finally {
				objLock.Leave();
			}
			// Copied back after all handlers, so any handler that sets Cancel to true wins unless
			// a later handler resets it.
			cancel[0] = e._Cancel;

		}

		#endregion

    #region UpdateFileAttributesComplete Event


		/// <summary>Fired when a UpdateFileAttributes operation completes (or fails).</summary>
		[Description("Fired when a UpdateFileAttributes operation completes (or fails).")]
		public event AsyncEventHandler<SSHPlexUpdateFileAttributesCompleteEventArgs> OnUpdateFileAttributesComplete;

		[EditorBrowsable(EditorBrowsableState.Never)]
		public async Task FireUpdateFileAttributesComplete(string operationId, int errorCode, string errorDescription, string remoteFile, string remotePath, CancellationToken cancellationToken) {
			if (OnUpdateFileAttributesComplete == null)
				return;

			SSHPlexUpdateFileAttributesCompleteEventArgs e = new SSHPlexUpdateFileAttributesCompleteEventArgs(cancellationToken);
			e.Charset = obj.get_Charset();
			e._OperationId = operationId;
			e._ErrorCode = errorCode;
			e._ErrorDescription = errorDescription;
			e._RemoteFile = remoteFile;
			e._RemotePath = remotePath;

			objLock.Enter();
			try	{
				foreach (AsyncEventHandler<SSHPlexUpdateFileAttributesCompleteEventArgs> handler in OnUpdateFileAttributesComplete.GetInvocationList()) {
					e.CancellationToken.ThrowIfCancellationRequested();
					await InvokeHandler(() => handler(this, e));
				}
			}
			catch (Exception ex) {
				var ce = new SshException(ex, -1, "An unhandled error occurred in the UpdateFileAttributesComplete event handler: " + ex.Message);
				await ReportEventError(ce, cancellationToken);
				obj.ReportEventException(ce);
			} finally {
				objLock.Leave();
			}

		}

		#endregion

    #region UploadComplete Event


		/// <summary>Fired when an upload operation completes (or fails).</summary>
		[Description("Fired when an upload operation completes (or fails).")]
		public event AsyncEventHandler<SSHPlexUploadCompleteEventArgs> OnUploadComplete;

		[EditorBrowsable(EditorBrowsableState.Never)]
		public async Task FireUploadComplete(string operationId, int errorCode, string errorDescription, string localFile, string remoteFile, string remotePath, CancellationToken cancellationToken) {
			if (OnUploadComplete == null)
				return;

			SSHPlexUploadCompleteEventArgs e = new SSHPlexUploadCompleteEventArgs(cancellationToken);
			e.Charset = obj.get_Charset();
			e._OperationId = operationId;
			e._ErrorCode = errorCode;
			e._ErrorDescription = errorDescription;
			e._LocalFile = localFile;
			e._RemoteFile = remoteFile;
			e._RemotePath = remotePath;

			objLock.Enter();
			try	{
				foreach (AsyncEventHandler<SSHPlexUploadCompleteEventArgs> handler in OnUploadComplete.GetInvocationList()) {
					e.CancellationToken.ThrowIfCancellationRequested();
					await InvokeHandler(() => handler(this, e));
				}
			}
			catch (Exception ex) {
				var ce = new SshException(ex, -1, "An unhandled error occurred in the UploadComplete event handler: " + ex.Message);
				await ReportEventError(ce, cancellationToken);
				obj.ReportEventException(ce);
			} finally {
				objLock.Leave();
			}

		}

		#endregion

		/// <summary>
		/// Reports a handler failure to OnError. Every exception from the OnError handlers is
		/// swallowed, so a failing error handler cannot throw back into the event that failed. It
		/// takes no lock of its own and runs under the objLock its caller already holds.
		/// </summary>
		private async Task ReportEventError(SshException ce, CancellationToken cancellationToken) {
			if (OnError == null)
				return;

			SSHPlexErrorEventArgs args = new SSHPlexErrorEventArgs(cancellationToken);
			// Code and message come from the wrapping SshException, so ErrorCode is -1 for handler
			// failures.
			args._ErrorCode = ce.Code;
			args._Description = ce.Message;

			try {
				foreach (AsyncEventHandler<SSHPlexErrorEventArgs> handler in OnError.GetInvocationList()) {
					await InvokeHandler((() => handler(this, args)));
				}
			}
			catch (Exception){}
		}


		/// <summary>If set to a valid Control, all event calls are synchronized through it.</summary>
		[Description("If set to a valid Control, all event calls are synchronized through it."), DefaultValue(null),Browsable(true)]
		public SynchronizationContext InvokeThrough { get { return invoker; } set { invoker = value; } }
		/// <summary>
		/// Runs one event handler. If InvokeThrough is set and differs from the current context,
		/// the handler is posted there and awaited. Otherwise it runs inline, which also keeps a
		/// context from posting to itself and waiting on itself.
		/// </summary>
		async Task InvokeHandler(Func<Task> invoke) {
			// Reads the field once, so a concurrent change to InvokeThrough cannot split one call
			// across two contexts.
			SynchronizationContext invoker = this.invoker;
			if (invoker != null && invoker != SynchronizationContext.Current) {
				// RunContinuationsAsynchronously keeps the awaiting code from resuming inline on
				// the invoker's thread when TrySetResult runs there.
				TaskCompletionSource<Task> posted = new TaskCompletionSource<Task>(TaskCreationOptions.RunContinuationsAsynchronously);
				invoker.Post(state => {
					try {
						// The result is the Task the handler returned, not its completion. Only
						// the start of the handler runs inside Post.
						posted.TrySetResult(invoke());
					}
					catch(Exception e) {
						// A handler that throws before returning its Task is captured here, so the
						// exception reaches the awaiting caller instead of the invoker's thread.
						posted.TrySetException(e);
					}
				}, null);
				// The outer await yields the handler's Task and the inner await waits for the
				// handler to finish. With a single await, the caller would move on while the
				// handler was still running.
				await await posted.Task;
			}
			else {
				await invoke();
			}
		}
		private SynchronizationContext invoker;


		#region SyncObject

		/// <summary>Gets or sets an object that can be used to synchronize access to this component.</summary>
		[Description("Gets or sets an object that can be used to synchronize access to this component.")]
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public object SyncRoot
		{
			// Sync object storage lives in the client; this property only forwards it.
			get { return obj.SyncRoot; }
			set { obj.SetSyncRoot(value); }
		}


		#endregion

		#region ChannelType Property (SSHPlex Component)

		/// <summary>Specifies the channel type to be used by the component.</summary>
		[Description("Specifies the channel type to be used by the component.")]
		[Category("SSHPlex")]
		[DefaultValue(SSHPlexChannelTypes.cstSShell)]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public SSHPlexChannelTypes ChannelType {
			// Property accessors forward to the client and rethrow any SshException as
			// RaldaRixException tagged "SSHPlex".
			get {
				try {
					return (SSHPlexChannelTypes) obj.GetChannelType();
				}
				catch (SshException e) {
					throw new RaldaRixException(e, "SSHPlex");
				}
			}
			set {
				try {
					obj.SetChannelType((int) value);
				}
				catch (SshException e) {
					throw new RaldaRixException(e, "SSHPlex");
				}
			}
		}

		#endregion


		#region Connected Property (SSHPlex Component)

		/// <summary>Whether the component is connected.</summary>
		[Description("Whether the component is connected.")]
		[Category("SSHPlex")]
		[DefaultValue(false)]
		[ReadOnly(true)]
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public bool Connected {
			get {
				try {
					return obj.get_Connected();
				}
				catch (SshException e) {
					throw new RaldaRixException(e, "SSHPlex");
				}
			}
		}

		#endregion


		#region DirList Property (SSHPlex Component)

		/// <summary>
		/// Collection of entries resulting in the last directory listing.
		/// </summary>
		[Description("Collection of entries resulting in the last directory listing.")]
		[Category("SSHPlex")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[Browsable(false)]
		public DirEntryList DirList {
			get {
				try {
					// Each read builds a new wrapper over the client's session info, so compare
					// entries rather than collection references.
					return new DirEntryList(obj.GetSessionInfo(), true);
				}
				catch (SshException e) {
					throw new RaldaRixException(e, "SSHPlex");
				}
			}
		}

		#endregion

		#region FileAttributes Property (SSHPlex Component)

		/// <summary>
		/// The attributes of the <see cref="RemoteFile"/>.
		/// </summary>
		[Description("The attributes of the RemoteFile .")]
		[Category("SSHPlex")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[Browsable(false)]
		public SFTPFileAttributes FileAttributes {
			get {
				try {
					FileInfoRecord retVal = obj.GetHandler();
					// Null stays null: a wrapper is built only when the client returns a record.
					return (retVal != null) ? new SFTPFileAttributes(retVal) : null;
				}
				catch (SshException e) {
					throw new RaldaRixException(e, "SSHPlex");
				}
			}
			set {
				try {
					// Null clears the attributes, and any other value is unwrapped before being
					// handed to the client.
					obj.SetHandler(value == null ? null : value.Unwrap());
				}
				catch (SshException e) {
					throw new RaldaRixException(e, "SSHPlex");
				}
			}
		}

		/// <summary>
		/// Designer support method.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		bool ShouldSerializeFileAttributes() { return FileAttributes != null; }

		#endregion

		#region FilePermissions Property (SSHPlex Component)

		/// <summary>The file permissions for the RemoteFile .</summary>
		[Description("The file permissions for the RemoteFile .")]
		[Category("SSHPlex")]
		[DefaultValue("0600")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public string FilePermissions {
			get {
				try {
					return obj.GetScpOutput();
				}
				catch (SshException e) {
					throw new RaldaRixException(e, "SSHPlex");
				}
			}
			set {
				try {
					obj.SetChannelText(value);
				}
				catch (SshException e) {
					throw new RaldaRixException(e, "SSHPlex");
				}
			}
		}

		#endregion

		#region Firewall Type (SSHPlex Component)

		/// <summary>
		/// A set of properties related to firewall access.
		/// </summary>
		[Description("A set of properties related to firewall access.")]
		[Category("SSHPlex")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		[Browsable(true)]
		public Firewall Firewall {
			get {
				try {
					FirewallSettings retVal = obj.get_Firewall();
					// Null from the client is passed through without a wrapper.
					return (retVal != null) ? new Firewall(retVal) : null;
				}
				catch (SshException e) {
					throw new RaldaRixException(e, "SSHPlex");
				}
			}
			set {
				try {
					obj.set_Firewall(value == null ? null : value.Unwrap());
				}
				catch (SshException e) {
					throw new RaldaRixException(e, "SSHPlex");
				}
			}
		}

		/// <summary>
		/// Determines whether to serialize the Firewall type's properties (for the Integrated Designer).
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		bool ShouldSerializeFirewall() { return this.Firewall != null; }

		#endregion


		#region LocalFile Property (SSHPlex Component)

		/// <summary>The path to a local file for upload or download.</summary>
		[Description("The path to a local file for upload or download.")]
		[Category("SSHPlex")]
		[DefaultValue("")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public string LocalFile {
			get {
				try {
					return obj.GetCurrentLine();
				}
				catch (SshException e) {
					throw new RaldaRixException(e, "SSHPlex");
				}
			}
			set {
				try {
					obj.SetStringOption(value);
				}
				catch (SshException e) {
					throw new RaldaRixException(e, "SSHPlex");
				}
			}
		}

		#endregion

		#region LocalHost Property (SSHPlex Component)

		/// <summary>The name of the local host or user-assigned IP interface through which connections are initiated or accepted.</summary>
		[Description("The name of the local host or user-assigned IP interface through which connections are initiated or accepted.")]
		[Category("SSHPlex")]
		[DefaultValue("")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public string LocalHost {
			get {
				try {
					return obj.get_LocalHost();
				}
				catch (SshException e) {
					throw new RaldaRixException(e, "SSHPlex");
				}
			}
			set {
				try {
					obj.set_LocalHost(value);
				}
				catch (SshException e) {
					throw new RaldaRixException(e, "SSHPlex");
				}
			}
		}

		#endregion

		#region LocalPort Property (SSHPlex Component)

		/// <summary>The TCP port in the local host where the component binds.</summary>
		[Description("The TCP port in the local host where the component binds.")]
		[Category("SSHPlex")]
		[DefaultValue(0)]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public int LocalPort {
			get {
				try {
					return obj.get_LocalPort();
				}
				catch (SshException e) {
					throw new RaldaRixException(e, "SSHPlex");
				}
			}
			set {
				try {
					obj.set_LocalPort(value);
				}
				catch (SshException e) {
					throw new RaldaRixException(e, "SSHPlex");
				}
			}
		}

		#endregion

		#region Operations Property (SSHPlex Component)

		/// <summary>
		/// This collection contains all running operations.</summary>
		[Description("This collection contains all running operations.")]
		[Category("SSHPlex")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[Browsable(false)]
		public SSHPlexOperationMap Operations {
			get {
				try {
					// Each read returns a new map over the client's current operations, so it
					// reflects operations running at the moment of the read.
					return new SSHPlexOperationMap(obj.GetOperations());
				}
				catch (SshException e) {
					throw new RaldaRixException(e, "SSHPlex");
				}
			}
		}

		#endregion

		#region Overwrite Property (SSHPlex Component)

		/// <summary>The value indicating Whether or not the component should overwrite files during transfer.</summary>
		[Description("The value indicating Whether or not the component should overwrite files during transfer.")]
		[Category("SSHPlex")]
		[DefaultValue(false)]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public bool Overwrite {
			get {
				try {
					return obj.HasPendingData();
				}
				catch (SshException e) {
					throw new RaldaRixException(e, "SSHPlex");
				}
			}
			set {
				try {
					obj.SetBoolOption(value);
				}
				catch (SshException e) {
					throw new RaldaRixException(e, "SSHPlex");
				}
			}
		}

		#endregion

		#region RemoteFile Property (SSHPlex Component)

		/// <summary>The name of the remote file for uploading, downloading, and so on.</summary>
		[Description("The name of the remote file for uploading, downloading, and so on.")]
		[Category("SSHPlex")]
		[DefaultValue("")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public string RemoteFile {
			get {
				try {
					return obj.GetLastResult();
				}
				catch (SshException e) {
					throw new RaldaRixException(e, "SSHPlex");
				}
			}
			set {
				try {
					obj.SetRemotePath(value);
				}
				catch (SshException e) {
					throw new RaldaRixException(e, "SSHPlex");
				}
			}
		}

		#endregion

		#region SSHAcceptServerHostKey Type (SSHPlex Component)

		/// <summary>
		/// Instructs the component to accept the server host key that matches the supplied key.
		/// </summary>
		[Description("Instructs the component to accept the server host key that matches the supplied key.")]
		[Category("SSHPlex")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		[Browsable(true)]
		[Editor("nsoftware.async.RaldaRix.CertificateUITypeEditor, nsoftware.RaldaRix.Design, Version=26.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
		public Certificate SSHAcceptServerHostKey {
			get {
				try {
					CertificateHandle retVal = obj.GetCertificate();
					// Null means no accepted host key is configured.
					return (retVal != null) ? new Certificate(retVal) : null;
				}
				catch (SshException e) {
					throw new RaldaRixException(e, "SSHPlex");
				}
			}
			set {
				try {
					obj.SetCertificate(value == null ? null : value.Unwrap());
				}
				catch (SshException e) {
					throw new RaldaRixException(e, "SSHPlex");
				}
			}
		}

		/// <summary>
		/// Determines whether to serialize the Certificate type's properties (for the Integrated Designer).
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		bool ShouldSerializeSSHAcceptServerHostKey() { return SSHAcceptServerHostKey != null; }

		#endregion

		#region SSHAuthMode Property (SSHPlex Component)

		/// <summary>The authentication method to be used with the component when calling SSHLogon.</summary>
		[Description("The authentication method to be used with the component when calling SSHLogon .")]
		[Category("SSHPlex")]
		[DefaultValue(SSHPlexSSHAuthModes.amPassword)]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public SSHPlexSSHAuthModes SSHAuthMode {
			get {
				try {
					return (SSHPlexSSHAuthModes) obj.GetGssapiMode();
				}
				catch (SshException e) {
					throw new RaldaRixException(e, "SSHPlex");
				}
			}
			set {
				try {
					obj.SetGssapiMode((int) value);
				}
				catch (SshException e) {
					throw new RaldaRixException(e, "SSHPlex");
				}
			}
		}

		#endregion

		#region SSHCert Type (SSHPlex Component)

		/// <summary>
		/// A certificate to be used for authenticating the SSHUser.
		/// </summary>
		[Description("A certificate to be used for authenticating the SSHUser .")]
		[Category("SSHPlex")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		[Browsable(true)]
		[Editor("nsoftware.async.RaldaRix.CertificateUITypeEditor, nsoftware.RaldaRix.Design, Version=26.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
		public Certificate SSHCert {
			get {
				try {
					CertificateHandle retVal = obj.get_SSHCert();
					return (retVal != null) ? new Certificate(retVal) : null;
				}
				catch (SshException e) {
					throw new RaldaRixException(e, "SSHPlex");
				}
			}
			set {
				try {
					obj.set_SSHCert(value == null ? null : value.Unwrap());
				}
				catch (SshException e) {
					throw new RaldaRixException(e, "SSHPlex");
				}
			}
		}

		/// <summary>
		/// Determines whether to serialize the Certificate type's properties (for the Integrated Designer).
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		bool ShouldSerializeSSHCert() { return SSHCert != null; }

		#endregion

		#region SSHCompressionAlgorithms Property (SSHPlex Component)

		/// <summary>
		/// The comma-separated list containing all allowable compression algorithms .
		/// </summary>
		[Description("The comma-separated list containing all allowable compression algorithms.")]
		[Category("SSHPlex")]
		[DefaultValue("none,zlib")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public string SSHCompressionAlgorithms {
			get {
				try {
					return obj.get_SSHCompressionAlgorithms();
				}
				catch (SshException e) {
					throw new RaldaRixException(e, "SSHPlex");
				}
			}
			set {
				try {
					obj.set_SSHCompressionAlgorithms(value);
				}
				catch (SshException e) {
					throw new RaldaRixException(e, "SSHPlex");
				}
			}
		}

		#endregion

		#region SSHEncryptionAlgorithms Property (SSHPlex Component)

		/// <summary>
		/// The comma-separated list containing all allowable encryption algorithms.
		/// </summary>
		[Description("The comma-separated list containing all allowable encryption algorithms.")]
		[Category("SSHPlex")]
		[DefaultValue("aes256-ctr,aes192-ctr,aes128-ctr,3des-ctr,aes256-gcm@openssh.com,aes128-gcm@openssh.com,chacha20-poly1305@openssh.com")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public string SSHEncryptionAlgorithms {
			get {
				try {
					return obj.get_SSHEncryptionAlgorithms();
				}
				catch (SshException e) {
					throw new RaldaRixException(e, "SSHPlex");
				}
			}
			set {
				try {
					obj.set_SSHEncryptionAlgorithms(value);
				}
				catch (SshException e) {
					throw new RaldaRixException(e, "SSHPlex");
				}
			}
		}

		#endregion

		#region SSHHost Property (SSHPlex Component)

		/// <summary>The address of the Secure Shell (SSH) host.</summary>
		[Description("The address of the Secure Shell (SSH) host.")]
		[Category("SSHPlex")]
		[DefaultValue("")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public string SSHHost {
			get {
				try {
					return obj.get_SSHHost();
				}
				catch (SshException e) {
					throw new RaldaRixException(e, "SSHPlex");
				}
			}
			set {
				try {
					obj.set_SSHHost(value);
				}
				catch (SshException e) {
					throw new RaldaRixException(e, "SSHPlex");
				}
			}
		}

		#endregion

		#region SSHPassword Property (SSHPlex Component)

		/// <summary>The password for Secure Shell (SSH) password-based authentication.</summary>
		[Description("The password for Secure Shell (SSH) password-based authentication.")]
		[Category("SSHPlex")]
		[DefaultValue("")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public string SSHPassword {
			get {
				try {
					return obj.GetPassword();
				}
				catch (SshException e) {
					throw new RaldaRixException(e, "SSHPlex");
				}
			}
			set {
				try {
					obj.SetPassword(value);
				}
				catch (SshException e) {
					throw new RaldaRixException(e, "SSHPlex");
				}
			}
		}

		#endregion

		#region SSHPort Property (SSHPlex Component)

		/// <summary>The port on the Secure Shell (SSH) server where the SSH service is running; by default, 22.</summary>
		[Description("The port on the Secure Shell (SSH) server where the SSH service is running; by default, 22.")]
		[Category("SSHPlex")]
		[DefaultValue(22)]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public int SSHPort {
			get {
				try {
					return obj.get_SSHPort();
				}
				catch (SshException e) {
					throw new RaldaRixException(e, "SSHPlex");
				}
			}
			set {
				try {
					obj.set_SSHPort(value);
				}
				catch (SshException e) {
					throw new RaldaRixException(e, "SSHPlex");
				}
			}
		}

		#endregion

		#region SSHUser Property (SSHPlex Component)

		/// <summary>The username for Secure Shell (SSH) authentication.</summary>
		[Description("The username for Secure Shell (SSH) authentication.")]
		[Category("SSHPlex")]
		[DefaultValue("")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public string SSHUser {
			get {
				try {
					return obj.GetUsername();
				}
				catch (SshException e) {
					throw new RaldaRixException(e, "SSHPlex");
				}
			}
			set {
				try {
					obj.SetUsername(value);
				}
				catch (SshException e) {
					throw new RaldaRixException(e, "SSHPlex");
				}
			}
		}

		#endregion

		#region StartByte Property (SSHPlex Component)

		/// <summary>
		/// The offset in bytes at which to begin the upload or download.
		/// </summary>
		[Description("The offset in bytes at which to begin the upload or download.")]
		[Category("SSHPlex")]
		[DefaultValue(0L)]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public long StartByte {
			get {
				try {
					return obj.GetSftpPosition();
				}
				catch (SshException e) {
					throw new RaldaRixException(e, "SSHPlex");
				}
			}
			set {
				try {
					obj.SetSftpPosition(value);
				}
				catch (SshException e) {
					throw new RaldaRixException(e, "SSHPlex");
				}
			}
		}

		#endregion

		#region Timeout Property (SSHPlex Component)

		/// <summary>
		/// This property includes the timeout for the component.
		/// </summary>
		[Description("This property includes the timeout for the component.")]
		[Category("SSHPlex")]
		[DefaultValue(60)]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public int Timeout {
			get {
				try {
					return obj.get_Timeout();
				}
				catch (SshException e) {
					throw new RaldaRixException(e, "SSHPlex");
				}
			}
			set {
				try {
					obj.set_Timeout(value);
				}
				catch (SshException e) {
					throw new RaldaRixException(e, "SSHPlex");
				}
			}
		}

		#endregion

		#region Append Method (SSHPlex Component)

		/// <summary>
		/// This method initiates the append operation.
		/// </summary>
		/// <remarks>This method initiates the append operation. Total bytes that will be appended to the remote file are specified in the <see cref="LocalFile"/> property .<br/><br/>The optional parameter <see cref="StartByte"/> specifies the starting offset. A value of -1 appends at the end of file.<br/><br/>The <see cref="FireAppendComplete"/> event is fired when <see cref="Append"/> is complete (i.e., all the bytes have been appended or an error has occurred).<br/><br/>A <see cref="OnTransfer"/> event is fired periodically to indicate the progress of the file upload.<br/><br/><see cref="Append"/> is a non-blocking call, so the status of an upload operation can only be queried using <see cref="Operations"/>.</remarks>
		public Task<string> Append() {
			return Append(CancellationToken.None);
		}

		/// <summary>
		/// This method initiates the append operation.
		/// </summary>
		/// <remarks>This method initiates the append operation. Total bytes that will be appended to the remote file are specified in the <see cref="LocalFile"/> property .<br/><br/>The optional parameter <see cref="StartByte"/> specifies the starting offset. A value of -1 appends at the end of file.<br/><br/>The <see cref="FireAppendComplete"/> event is fired when <see cref="Append"/> is complete (i.e., all the bytes have been appended or an error has occurred).<br/><br/>A <see cref="OnTransfer"/> event is fired periodically to indicate the progress of the file upload.<br/><br/><see cref="Append"/> is a non-blocking call, so the status of an upload operation can only be queried using <see cref="Operations"/>.</remarks>
		public async Task<string> Append(CancellationToken cancellationToken) {
			// Every operation follows the same order: disposed check, client snapshot, runtime key
			// check, lock, token bind, call, token reset, unlock.
			if (disposed) {
				throw new ObjectDisposedException("SSHPlex");
			}
			// A local copy of the client is used for the rest of the call, so the finally block
			// touches the same instance that was started.
			FileTransferClient localObj = obj;
			if (obj == null) {
				throw new ObjectDisposedException("SSHPlex");
			}

			// Runs before the lock is taken, so a license failure throws without acquiring or
			// releasing objLock.
			RTKCheck();
			// Enter can return false, for example when it does not acquire the lock. The call
			// still proceeds, but no token is bound and Leave is told nothing was entered.
			bool entered = await objLock.Enter(cancellationToken);
			if (entered) {
				// Pending tokens are cleared only by the caller that holds the lock.
				objLock.clearTokenList();
			}

			try {
				if (entered) {
					// Binds this call's token to the client only while the lock is held, so two
					// calls do not overwrite each other's token.
					localObj.setCurrentToken(cancellationToken);
				}
				return await localObj.ReadResponseAsync();
			}
			catch (SshException e) {
				// A cancellation buried inside the SshException is rethrown as is; every other
				// SshException is wrapped for the caller.
				CheckCancelException(e);
				throw new RaldaRixException(e, "SSHPlex");
			} finally {
				// Resets the token to None so a later call cannot see a stale, possibly cancelled
				// token. It is skipped once disposed, so the reset never runs on a client that
				// Dispose has released.
				if (entered && !disposed) {
				  localObj.setCurrentToken(CancellationToken.None);
				}
				// Leave gets the entered flag, so a call that never entered does not release a
				// lock held by another caller.
				objLock.Leave(entered); 
			}
		}

		#endregion

		#region CancelOperation Method (SSHPlex Component)

		/// <summary>
		/// Cancels an operation.
		/// </summary>
		/// <remarks>This method cancels a running operation asynchronously based on the provided operation ID. This method is usually used with file transfers.</remarks>
		public Task CancelOperation(string operationId) {
			return CancelOperation(operationId, CancellationToken.None);
		}

		/// <summary>
		/// Cancels an operation.
		/// </summary>
		/// <remarks>This method cancels a running operation asynchronously based on the provided operation ID. This method is usually used with file transfers.</remarks>
		public async Task CancelOperation(string operationId, CancellationToken cancellationToken) {
			if (disposed) {
				throw new ObjectDisposedException("SSHPlex");
			}
			FileTransferClient localObj = obj;
			if (obj == null) {
				throw new ObjectDisposedException("SSHPlex");
			}

			RTKCheck();
			bool entered = await objLock.Enter(cancellationToken);
			if (entered) {
				objLock.clearTokenList();
			}

			try {
				if (entered) {
					localObj.setCurrentToken(cancellationToken);
				}
				await localObj.CreateDirectoryAsync(operationId);
				return;
			}
			catch (SshException e) {
				CheckCancelException(e);
				throw new RaldaRixException(e, "SSHPlex");
			} finally {
				if (entered && !disposed) {
				  localObj.setCurrentToken(CancellationToken.None);
				}
				objLock.Leave(entered); 
			}
		}

		#endregion

		#region ChangeRemotePath Method (SSHPlex Component)

		public Task ChangeRemotePath(string remotePath) {
			return ChangeRemotePath(remotePath, CancellationToken.None);
		}

		public async Task ChangeRemotePath(string remotePath, CancellationToken cancellationToken) {
			if (disposed) {
				throw new ObjectDisposedException("SSHPlex");
			}
			FileTransferClient localObj = obj;
			if (obj == null) {
				throw new ObjectDisposedException("SSHPlex");
			}

			RTKCheck();
			bool entered = await objLock.Enter(cancellationToken);
			if (entered) {
				objLock.clearTokenList();
			}

			try {
				if (entered) {
					localObj.setCurrentToken(cancellationToken);
				}
				await localObj.WriteAsync(remotePath);
				return;
			}
			catch (SshException e) {
				CheckCancelException(e);
				throw new RaldaRixException(e, "SSHPlex");
			} finally {
				if (entered && !disposed) {
				  localObj.setCurrentToken(CancellationToken.None);
				}
				objLock.Leave(entered); 
			}
		}

		#endregion

		#region CheckFileExists Method (SSHPlex Component)

		/// <summary>
		/// This method checks if the specified file exists on the server.
		/// </summary>
		/// <remarks>
		/// This method checks for the existence of the file specified in <see cref="RemoteFile"/> and returns true if it exists.
		/// </remarks>
		public Task<bool> CheckFileExists() {
			return CheckFileExists(CancellationToken.None);
		}

		/// <summary>
		/// This method checks if the specified file exists on the server.
		/// </summary>
		/// <remarks>
		/// This method checks for the existence of the file specified in <see cref="RemoteFile"/> and returns true if it exists.
		/// </remarks>
		public async Task<bool> CheckFileExists(CancellationToken cancellationToken) {
			if (disposed) {
				throw new ObjectDisposedException("SSHPlex");
			}
			FileTransferClient localObj = obj;
			if (obj == null) {
				throw new ObjectDisposedException("SSHPlex");
			}

			RTKCheck();
			bool entered = await objLock.Enter(cancellationToken);
			if (entered) {
				objLock.clearTokenList();
			}

			try {
				if (entered) {
					localObj.setCurrentToken(cancellationToken);
				}
				return await localObj.HasDataAsync();
			}
			catch (SshException e) {
				CheckCancelException(e);
				throw new RaldaRixException(e, "SSHPlex");
			} finally {
				if (entered && !disposed) {
				  localObj.setCurrentToken(CancellationToken.None);
				}
				objLock.Leave(entered); 
			}
		}

		#endregion

		#region Config Method (SSHPlex Component)

		/// <summary>
		/// Sets or retrieves a configuration setting.
		/// </summary>
		/// <remarks>Sets or retrieves a configuration setting.</remarks>
		public Task<string> Config(string configurationString) {
			return Config(configurationString, CancellationToken.None);
		}

		/// <summary>
		/// Sets or retrieves a configuration setting.
		/// </summary>
		/// <remarks>Sets or retrieves a configuration setting.</remarks>
		public async Task<string> Config(string configurationString, CancellationToken cancellationToken) {
			if (disposed) {
				throw new ObjectDisposedException("SSHPlex");
			}
			FileTransferClient localObj = obj;
			if (obj == null) {
				throw new ObjectDisposedException("SSHPlex");
			}
			// These keys are answered locally before the runtime key check and the lock, so they
			// work without a connection and without a valid runtime key.
			if (configurationString == "NodeID")
			{
				return NodeIdProvider.GetNodeId();
			}
			if (configurationString == "BuildInfo")
			{
				return "26.0.9786";
			}
			if (configurationString == "MajorVersion")
			{
				return "26";
			}
			if (configurationString == "LicenseInfo") {
				// this.rtk can still be null here when no key was supplied or derived.
				return LicenseHelper.GetLicenseInfo(20, typeof(SSHPlex), this.rtk, "");
			}

			// Triggers a FIPS license check only for a setting assignment. The name must come
			// first after trimming, matched case-insensitively, and an '=' must follow at an index
			// above zero. For example, "UseFIPSCompliantAPI=true" is checked, while
			// "UseFIPSCompliantAPI" alone is a query and is not.
			if (configurationString != null && configurationString.Trim().StartsWith("UseFIPSCompliantAPI", StringComparison.CurrentCultureIgnoreCase) && configurationString.IndexOf('=') > 0) {
				LicenseHelper.CheckFipsLicense(rtk);
			}

			RTKCheck();
			bool entered = await objLock.Enter(cancellationToken);
			if (entered) {
				objLock.clearTokenList();
			}

			try {
				if (entered) {
					localObj.setCurrentToken(cancellationToken);
				}
				return await localObj.doConfig(configurationString);
			}
			catch (SshException e) {
				CheckCancelException(e);
				throw new RaldaRixException(e, "SSHPlex");
			} finally {
				if (entered && !disposed) {
				  localObj.setCurrentToken(CancellationToken.None);
				}
				objLock.Leave(entered); 
			}
		}

		#endregion

		#region Connect Method (SSHPlex Component)

		/// <summary>
		/// Connects to the configured Host and Port.
		/// </summary>
		/// <remarks>This method connects to the host as specified in the Host and Port properties.</remarks>
		public Task Connect() {
			return Connect(CancellationToken.None);
		}

		/// <summary>
		/// Connects to the configured Host and Port.
		/// </summary>
		/// <remarks>This method connects to the host as specified in the Host and Port properties.</remarks>
		public async Task Connect(CancellationToken cancellationToken) {
			if (disposed) {
				throw new ObjectDisposedException("SSHPlex");
			}
			FileTransferClient localObj = obj;
			if (obj == null) {
				throw new ObjectDisposedException("SSHPlex");
			}

			RTKCheck();
			bool entered = await objLock.Enter(cancellationToken);
			if (entered) {
				objLock.clearTokenList();
			}

			try {
				if (entered) {
					localObj.setCurrentToken(cancellationToken);
				}
				await localObj.ReceiveLoopAsync();
				return;
			}
			catch (SshException e) {
				CheckCancelException(e);
				throw new RaldaRixException(e, "SSHPlex");
			} finally {
				if (entered && !disposed) {
				  localObj.setCurrentToken(CancellationToken.None);
				}
				objLock.Leave(entered); 
			}
		}

		#endregion

		#region CreateFile Method (SSHPlex Component)

		/// <summary>
		/// This method creates the specified file on the server.
		/// </summary>
		/// <remarks>This method creates the specified file <paramref name="fileName"/> on the server. File permissions can be set using the <see cref="FilePermissions"/> property before this method is called.</remarks>
		public Task<string> CreateFile(string fileName) {
			return CreateFile(fileName, CancellationToken.None);
		}

		/// <summary>
		/// This method creates the specified file on the server.
		/// </summary>
		/// <remarks>This method creates the specified file <paramref name="fileName"/> on the server. File permissions can be set using the <see cref="FilePermissions"/> property before this method is called.</remarks>
		public async Task<string> CreateFile(string fileName, CancellationToken cancellationToken) {
			if (disposed) {
				throw new ObjectDisposedException("SSHPlex");
			}
			FileTransferClient localObj = obj;
			if (obj == null) {
				throw new ObjectDisposedException("SSHPlex");
			}

			RTKCheck();
			bool entered = await objLock.Enter(cancellationToken);
			if (entered) {
				objLock.clearTokenList();
			}

			try {
				if (entered) {
					localObj.setCurrentToken(cancellationToken);
				}
				return await localObj.CreateFileTextAsync(fileName);
			}
			catch (SshException e) {
				CheckCancelException(e);
				throw new RaldaRixException(e, "SSHPlex");
			} finally {
				if (entered && !disposed) {
				  localObj.setCurrentToken(CancellationToken.None);
				}
				objLock.Leave(entered); 
			}
		}

		#endregion

		#region DeleteFile Method (SSHPlex Component)

		/// <summary>
		/// This method deletes the specified file on the server.
		/// </summary>
		/// <remarks>This method deletes the specified file <paramref name="fileName"/> on the server. Multiple files can be specified using wildcards.</remarks>
		public Task<string> DeleteFile(string fileName) {
			return DeleteFile(fileName, CancellationToken.None);
		}

		/// <summary>
		/// This method deletes the specified file on the server.
		/// </summary>
		/// <remarks>This method deletes the specified file <paramref name="fileName"/> on the server. Multiple files can be specified using wildcards.</remarks>
		public async Task<string> DeleteFile(string fileName, CancellationToken cancellationToken) {
			if (disposed) {
				throw new ObjectDisposedException("SSHPlex");
			}
			FileTransferClient localObj = obj;
			if (obj == null) {
				throw new ObjectDisposedException("SSHPlex");
			}

			RTKCheck();
			bool entered = await objLock.Enter(cancellationToken);
			if (entered) {
				objLock.clearTokenList();
			}

			try {
				if (entered) {
					localObj.setCurrentToken(cancellationToken);
				}
				return await localObj.DeleteFileTextAsync(fileName);
			}
			catch (SshException e) {
				CheckCancelException(e);
				throw new RaldaRixException(e, "SSHPlex");
			} finally {
				if (entered && !disposed) {
				  localObj.setCurrentToken(CancellationToken.None);
				}
				objLock.Leave(entered); 
			}
		}

		#endregion

		#region Disconnect Method (SSHPlex Component)

		/// <summary>
		/// Disconnects from the host.
		/// </summary>
		/// <remarks>Disconnects from the host.</remarks>
		public Task Disconnect() {
			return Disconnect(CancellationToken.None);
		}

		/// <summary>
		/// Disconnects from the host.
		/// </summary>
		/// <remarks>Disconnects from the host.</remarks>
		public async Task Disconnect(CancellationToken cancellationToken) {
			if (disposed) {
				throw new ObjectDisposedException("SSHPlex");
			}
			FileTransferClient localObj = obj;
			if (obj == null) {
				throw new ObjectDisposedException("SSHPlex");
			}

			RTKCheck();
			bool entered = await objLock.Enter(cancellationToken);
			if (entered) {
				objLock.clearTokenList();
			}

			try {
				if (entered) {
					localObj.setCurrentToken(cancellationToken);
				}
				await localObj.doDisconnect();
				return;
			}
			catch (SshException e) {
				CheckCancelException(e);
				throw new RaldaRixException(e, "SSHPlex");
			} finally {
				if (entered && !disposed) {
				  localObj.setCurrentToken(CancellationToken.None);
				}
				objLock.Leave(entered); 
			}
		}

		#endregion

		#region DoEvents Method (SSHPlex Component)

		/// <summary>
		/// Processes events from the internal message queue.
		/// </summary>
		/// <remarks>Processes events from the internal message queue.</remarks>
		public Task DoEvents() {
			return DoEvents(CancellationToken.None);
		}

		/// <summary>
		/// Processes events from the internal message queue.
		/// </summary>
		/// <remarks>Processes events from the internal message queue.</remarks>
		public async Task DoEvents(CancellationToken cancellationToken) {
			if (disposed) {
				throw new ObjectDisposedException("SSHPlex");
			}
			FileTransferClient localObj = obj;
			if (obj == null) {
				throw new ObjectDisposedException("SSHPlex");
			}

			RTKCheck();
			bool entered = await objLock.Enter(cancellationToken);
			if (entered) {
				objLock.clearTokenList();
			}

			try {
				if (entered) {
					localObj.setCurrentToken(cancellationToken);
				}
				await localObj.WaitForReady();
				return;
			}
			catch (SshException e) {
				CheckCancelException(e);
				throw new RaldaRixException(e, "SSHPlex");
			} finally {
				if (entered && !disposed) {
				  localObj.setCurrentToken(CancellationToken.None);
				}
				objLock.Leave(entered); 
			}
		}

		#endregion

		#region Download Method (SSHPlex Component)

		/// <summary>
		/// This method initiates the download operation.
		/// </summary>
		/// <remarks>This method initiates downloading a file <see cref="RemoteFile"/> on the server to the client at <see cref="LocalFile"/>.<br/><br/>The optional parameter <see cref="StartByte"/> indicates where to begin downloading within the remote file, if only a portion is needed.<br/><br/>The <see cref="FireDownloadComplete"/> event is fired when <see cref="Download"/> is complete (i.e., all the bytes have been downloaded or an error has occurred).<br/><br/>A <see cref="OnTransfer"/> event is fired periodically to indicate the progress of the file download.<br/><br/><see cref="Download"/> is a non-blocking call, so the status of a download operation can only be queried using <see cref="Operations"/>.</remarks>
		public Task<string> Download() {
			return Download(CancellationToken.None);
		}

		/// <summary>
		/// This method initiates the download operation.
		/// </summary>
		/// <remarks>This method initiates downloading a file <see cref="RemoteFile"/> on the server to the client at <see cref="LocalFile"/>.<br/><br/>The optional parameter <see cref="StartByte"/> indicates where to begin downloading within the remote file, if only a portion is needed.<br/><br/>The <see cref="FireDownloadComplete"/> event is fired when <see cref="Download"/> is complete (i.e., all the bytes have been downloaded or an error has occurred).<br/><br/>A <see cref="OnTransfer"/> event is fired periodically to indicate the progress of the file download.<br/><br/><see cref="Download"/> is a non-blocking call, so the status of a download operation can only be queried using <see cref="Operations"/>.</remarks>
		public async Task<string> Download(CancellationToken cancellationToken) {
			if (disposed) {
				throw new ObjectDisposedException("SSHPlex");
			}
			FileTransferClient localObj = obj;
			if (obj == null) {
				throw new ObjectDisposedException("SSHPlex");
			}

			RTKCheck();
			bool entered = await objLock.Enter(cancellationToken);
			if (entered) {
				objLock.clearTokenList();
			}

			try {
				if (entered) {
					localObj.setCurrentToken(cancellationToken);
				}
				return await localObj.ReadAllAsync();
			}
			catch (SshException e) {
				CheckCancelException(e);
				throw new RaldaRixException(e, "SSHPlex");
			} finally {
				if (entered && !disposed) {
				  localObj.setCurrentToken(CancellationToken.None);
				}
				objLock.Leave(entered); 
			}
		}

		#endregion

		#region Execute Method (SSHPlex Component)

		/// <summary>
		/// Executes a command.
		/// </summary>
		/// <remarks>
		/// This method executes a command on the currently connected host.
		/// 
		/// <para><see cref="Execute"/> returns a command id as confirmation that the command is currently in progress, but does not await the command's completion. Command output can either be read with the <see cref="FireStdout"/> event, or it can be put into a file through <see cref="SendCommand"/>. Once the command is complete the <see cref="FireExecuteComplete"/> event is fired and <see cref="Operations"/> updates to indicate the exit status of the command.</para>
		/// </remarks>
		public Task<string> Execute(string command) {
			return Execute(command, CancellationToken.None);
		}

		/// <summary>
		/// Executes a command.
		/// </summary>
		/// <remarks>
		/// This method executes a command on the currently connected host.
		/// 
		/// <para><see cref="Execute"/> returns a command id as confirmation that the command is currently in progress, but does not await the command's completion. Command output can either be read with the <see cref="FireStdout"/> event, or it can be put into a file through <see cref="SendCommand"/>. Once the command is complete the <see cref="FireExecuteComplete"/> event is fired and <see cref="Operations"/> updates to indicate the exit status of the command.</para>
		/// </remarks>
		public async Task<string> Execute(string command, CancellationToken cancellationToken) {
			if (disposed) {
				throw new ObjectDisposedException("SSHPlex");
			}
			FileTransferClient localObj = obj;
			if (obj == null) {
				throw new ObjectDisposedException("SSHPlex");
			}

			RTKCheck();
			bool entered = await objLock.Enter(cancellationToken);
			if (entered) {
				objLock.clearTokenList();
			}

			try {
				if (entered) {
					localObj.setCurrentToken(cancellationToken);
				}
				return await localObj.ListFilesAsync(command);
			}
			catch (SshException e) {
				CheckCancelException(e);
				throw new RaldaRixException(e, "SSHPlex");
			} finally {
				if (entered && !disposed) {
				  localObj.setCurrentToken(CancellationToken.None);
				}
				objLock.Leave(entered); 
			}
		}

		#endregion

		#region Interrupt Method (SSHPlex Component)

		/// <summary>
		/// This method sends an Interrupt signal (SIGINT) to the running command.
		/// </summary>
		/// <remarks>This method sends an Interrupt signal (SIGINT) to the command is currently running. Run <see cref="Execute"/> to start the command execution.</remarks>
		public Task Interrupt() {
			return Interrupt(CancellationToken.None);
		}

		/// <summary>
		/// This method sends an Interrupt signal (SIGINT) to the running command.
		/// </summary>
		/// <remarks>This method sends an Interrupt signal (SIGINT) to the command is currently running. Run <see cref="Execute"/> to start the command execution.</remarks>
		public async Task Interrupt(CancellationToken cancellationToken) {
			if (disposed) {
				throw new ObjectDisposedException("SSHPlex");
			}
			FileTransferClient localObj = obj;
			if (obj == null) {
				throw new ObjectDisposedException("SSHPlex");
			}

			RTKCheck();
			bool entered = await objLock.Enter(cancellationToken);
			if (entered) {
				objLock.clearTokenList();
			}

			try {
				if (entered) {
					localObj.setCurrentToken(cancellationToken);
				}
				await localObj.ShutdownAsync();
				return;
			}
			catch (SshException e) {
				CheckCancelException(e);
				throw new RaldaRixException(e, "SSHPlex");
			} finally {
				if (entered && !disposed) {
				  localObj.setCurrentToken(CancellationToken.None);
				}
				objLock.Leave(entered); 
			}
		}

		#endregion

		#region ListDirectory Method (SSHPlex Component)

		/// <summary>
		/// This method initiates the listing of a directory.
		/// </summary>
		/// <remarks>This method initiates the listing of a directory according to the URL of the remote file set in <see cref="RemoteFile"/> property. If the URL does not end with the trailing slash ('/'), the component will proceed listing the URL as a directory first; if that fails (e.g., because the target is not a directory), the component will attempt to list the URL as a file.<br/><br/>The <see cref="FireDirList"/> event is fired repeatedly to notify of new directory entry data.<br/><br/>The <see cref="FireListDirectoryComplete"/> event is fired when the listing is complete.<br/><br/>Use <see cref="DirList"/> to access the directory entries.<br/><br/>ListDirectory is a non-blocking call, so the status of a directory listing operation can only be queried using <see cref="Operations"/> .</remarks>
		public Task<string> ListDirectory() {
			return ListDirectory(CancellationToken.None);
		}

		/// <summary>
		/// This method initiates the listing of a directory.
		/// </summary>
		/// <remarks>This method initiates the listing of a directory according to the URL of the remote file set in <see cref="RemoteFile"/> property. If the URL does not end with the trailing slash ('/'), the component will proceed listing the URL as a directory first; if that fails (e.g., because the target is not a directory), the component will attempt to list the URL as a file.<br/><br/>The <see cref="FireDirList"/> event is fired repeatedly to notify of new directory entry data.<br/><br/>The <see cref="FireListDirectoryComplete"/> event is fired when the listing is complete.<br/><br/>Use <see cref="DirList"/> to access the directory entries.<br/><br/>ListDirectory is a non-blocking call, so the status of a directory listing operation can only be queried using <see cref="Operations"/> .</remarks>
		public async Task<string> ListDirectory(CancellationToken cancellationToken) {
			if (disposed) {
				throw new ObjectDisposedException("SSHPlex");
			}
			FileTransferClient localObj = obj;
			if (obj == null) {
				throw new ObjectDisposedException("SSHPlex");
			}

			RTKCheck();
			bool entered = await objLock.Enter(cancellationToken);
			if (entered) {
				objLock.clearTokenList();
			}

			try {
				if (entered) {
					localObj.setCurrentToken(cancellationToken);
				}
				return await localObj.ReadErrorAsync();
			}
			catch (SshException e) {
				CheckCancelException(e);
				throw new RaldaRixException(e, "SSHPlex");
			} finally {
				if (entered && !disposed) {
				  localObj.setCurrentToken(CancellationToken.None);
				}
				objLock.Leave(entered); 
			}
		}

		#endregion

		#region MakeDirectory Method (SSHPlex Component)

		/// <summary>
		/// This method creates a new directory on the server.
		/// </summary>
		/// <remarks>This method creates a new directory on the server.</remarks>
		public Task<string> MakeDirectory(string newDir) {
			return MakeDirectory(newDir, CancellationToken.None);
		}

		/// <summary>
		/// This method creates a new directory on the server.
		/// </summary>
		/// <remarks>This method creates a new directory on the server.</remarks>
		public async Task<string> MakeDirectory(string newDir, CancellationToken cancellationToken) {
			if (disposed) {
				throw new ObjectDisposedException("SSHPlex");
			}
			FileTransferClient localObj = obj;
			if (obj == null) {
				throw new ObjectDisposedException("SSHPlex");
			}

			RTKCheck();
			bool entered = await objLock.Enter(cancellationToken);
			if (entered) {
				objLock.clearTokenList();
			}

			try {
				if (entered) {
					localObj.setCurrentToken(cancellationToken);
				}
				return await localObj.MakeDirectoryTextAsync(newDir);
			}
			catch (SshException e) {
				CheckCancelException(e);
				throw new RaldaRixException(e, "SSHPlex");
			} finally {
				if (entered && !disposed) {
				  localObj.setCurrentToken(CancellationToken.None);
				}
				objLock.Leave(entered); 
			}
		}

		#endregion

		#region QueryFileAttributes Method (SSHPlex Component)

		/// <summary>
		/// This method allows the client to request the attributes of the <see cref="RemoteFile"/>.
		/// </summary>
		/// <remarks>
		/// This method allows the client to request the attributes of the <see cref="RemoteFile"/>. 
		/// Once this method returns, the attributes are available in the <see cref="FileAttributes"/> property.
		/// </remarks>
		public Task QueryFileAttributes() {
			return QueryFileAttributes(CancellationToken.None);
		}

		/// <summary>
		/// This method allows the client to request the attributes of the <see cref="RemoteFile"/>.
		/// </summary>
		/// <remarks>
		/// This method allows the client to request the attributes of the <see cref="RemoteFile"/>. 
		/// Once this method returns, the attributes are available in the <see cref="FileAttributes"/> property.
		/// </remarks>
		public async Task QueryFileAttributes(CancellationToken cancellationToken) {
			if (disposed) {
				throw new ObjectDisposedException("SSHPlex");
			}
			FileTransferClient localObj = obj;
			if (obj == null) {
				throw new ObjectDisposedException("SSHPlex");
			}

			RTKCheck();
			bool entered = await objLock.Enter(cancellationToken);
			if (entered) {
				objLock.clearTokenList();
			}

			try {
				if (entered) {
					localObj.setCurrentToken(cancellationToken);
				}
				await localObj.QueryFileAttributesAsync();
				return;
			}
			catch (SshException e) {
				CheckCancelException(e);
				throw new RaldaRixException(e, "SSHPlex");
			} finally {
				if (entered && !disposed) {
				  localObj.setCurrentToken(CancellationToken.None);
				}
				objLock.Leave(entered); 
			}
		}

		#endregion

		#region QueryRemotePath Method (SSHPlex Component)

		/// <remarks>
		/// This method returns the RemotePath where the RemoteFile resides.
		/// </remarks>
		public Task<string> QueryRemotePath() {
			return QueryRemotePath(CancellationToken.None);
		}

		/// <remarks>
		/// This method returns the RemotePath where the RemoteFile resides.
		/// </remarks>
		public async Task<string> QueryRemotePath(CancellationToken cancellationToken) {
			if (disposed) {
				throw new ObjectDisposedException("SSHPlex");
			}
			FileTransferClient localObj = obj;
			if (obj == null) {
				throw new ObjectDisposedException("SSHPlex");
			}

			RTKCheck();
			bool entered = await objLock.Enter(cancellationToken);
			if (entered) {
				objLock.clearTokenList();
			}

			try {
				if (entered) {
					localObj.setCurrentToken(cancellationToken);
				}
				return await localObj.ReadOutputAsync();
			}
			catch (SshException e) {
				CheckCancelException(e);
				throw new RaldaRixException(e, "SSHPlex");
			} finally {
				if (entered && !disposed) {
				  localObj.setCurrentToken(CancellationToken.None);
				}
				objLock.Leave(entered); 
			}
		}

		#endregion

		#region RemoveDirectory Method (SSHPlex Component)

		/// <summary>
		/// This method removes a directory on the server.
		/// </summary>
		/// <remarks>This method removes the directory named by <paramref name="dirName"/> on the server. Multiple directories can be specified using wildcards.</remarks>
		public Task<string> RemoveDirectory(string dirName) {
			return RemoveDirectory(dirName, CancellationToken.None);
		}

		/// <summary>
		/// This method removes a directory on the server.
		/// </summary>
		/// <remarks>This method removes the directory named by <paramref name="dirName"/> on the server. Multiple directories can be specified using wildcards.</remarks>
		public async Task<string> RemoveDirectory(string dirName, CancellationToken cancellationToken) {
			if (disposed) {
				throw new ObjectDisposedException("SSHPlex");
			}
			FileTransferClient localObj = obj;
			if (obj == null) {
				throw new ObjectDisposedException("SSHPlex");
			}

			RTKCheck();
			bool entered = await objLock.Enter(cancellationToken);
			if (entered) {
				objLock.clearTokenList();
			}

			try {
				if (entered) {
					localObj.setCurrentToken(cancellationToken);
				}
				return await localObj.RemoveDirectoryTextAsync(dirName);
			}
			catch (SshException e) {
				CheckCancelException(e);
				throw new RaldaRixException(e, "SSHPlex");
			} finally {
				if (entered && !disposed) {
				  localObj.setCurrentToken(CancellationToken.None);
				}
				objLock.Leave(entered); 
			}
		}

		#endregion

		#region RenameFile Method (SSHPlex Component)

		/// <summary>
		/// This method renames a file on the server.
		/// </summary>
		/// <remarks>This method changes the name of the file on the server from the name supplied in <see cref="RemoteFile"/> to the name supplied by <paramref name="newName"/>.</remarks>
		public Task<string> RenameFile(string newName) {
			return RenameFile(newName, CancellationToken.None);
		}

		/// <summary>
		/// This method renames a file on the server.
		/// </summary>
		/// <remarks>This method changes the name of the file on the server from the name supplied in <see cref="RemoteFile"/> to the name supplied by <paramref name="newName"/>.</remarks>
		public async Task<string> RenameFile(string newName, CancellationToken cancellationToken) {
			if (disposed) {
				throw new ObjectDisposedException("SSHPlex");
			}
			FileTransferClient localObj = obj;
			if (obj == null) {
				throw new ObjectDisposedException("SSHPlex");
			}

			RTKCheck();
			bool entered = await objLock.Enter(cancellationToken);
			if (entered) {
				objLock.clearTokenList();
			}

			try {
				if (entered) {
					localObj.setCurrentToken(cancellationToken);
				}
				return await localObj.RenameFileTextAsync(newName);
			}
			catch (SshException e) {
				CheckCancelException(e);
				throw new RaldaRixException(e, "SSHPlex");
			} finally {
				if (entered && !disposed) {
				  localObj.setCurrentToken(CancellationToken.None);
				}
				objLock.Leave(entered); 
			}
		}

		#endregion

		#region SendCommand Method (SSHPlex Component)

		/// <summary>
		/// This method sends a command to the client.
		/// </summary>
		/// <remarks>This method sends a command to the client.</remarks>
		public Task SendCommand(string command) {
			return SendCommand(command, CancellationToken.None);
		}

		/// <summary>
		/// This method sends a command to the client.
		/// </summary>
		/// <remarks>This method sends a command to the client.</remarks>
		public async Task SendCommand(string command, CancellationToken cancellationToken) {
			if (disposed) {
				throw new ObjectDisposedException("SSHPlex");
			}
			FileTransferClient localObj = obj;
			if (obj == null) {
				throw new ObjectDisposedException("SSHPlex");
			}

			RTKCheck();
			bool entered = await objLock.Enter(cancellationToken);
			if (entered) {
				objLock.clearTokenList();
			}

			try {
				if (entered) {
					localObj.setCurrentToken(cancellationToken);
				}
				await localObj.RunAsync(command);
				return;
			}
			catch (SshException e) {
				CheckCancelException(e);
				throw new RaldaRixException(e, "SSHPlex");
			} finally {
				if (entered && !disposed) {
				  localObj.setCurrentToken(CancellationToken.None);
				}
				objLock.Leave(entered); 
			}
		}

		#endregion

		#region SendStdinBytes Method (SSHPlex Component)

		/// <summary>
		/// This method sends bytes to the standard input of a launched process.
		/// </summary>
		/// <remarks>This method sends bytes to the standard input of a launched process.</remarks>
		public Task SendStdinBytes(byte[] data) {
			return SendStdinBytes(data, CancellationToken.None);
		}

		/// <summary>
		/// This method sends bytes to the standard input of a launched process.
		/// </summary>
		/// <remarks>This method sends bytes to the standard input of a launched process.</remarks>
		public async Task SendStdinBytes(byte[] data, CancellationToken cancellationToken) {
			if (disposed) {
				throw new ObjectDisposedException("SSHPlex");
			}
			FileTransferClient localObj = obj;
			if (obj == null) {
				throw new ObjectDisposedException("SSHPlex");
			}

			RTKCheck();
			bool entered = await objLock.Enter(cancellationToken);
			if (entered) {
				objLock.clearTokenList();
			}

			try {
				if (entered) {
					localObj.setCurrentToken(cancellationToken);
				}
				await localObj.SendBytesAsync(data);
				return;
			}
			catch (SshException e) {
				CheckCancelException(e);
				throw new RaldaRixException(e, "SSHPlex");
			} finally {
				if (entered && !disposed) {
				  localObj.setCurrentToken(CancellationToken.None);
				}
				objLock.Leave(entered); 
			}
		}

		#endregion

		#region SendStdinText Method (SSHPlex Component)

		/// <summary>
		/// This method sends text to the standard input of a launched process.
		/// </summary>
		/// <remarks>This method sends text to the standard input of a launched process.</remarks>
		public Task SendStdinText(string text) {
			return SendStdinText(text, CancellationToken.None);
		}

		/// <summary>
		/// This method sends text to the standard input of a launched process.
		/// </summary>
		/// <remarks>This method sends text to the standard input of a launched process.</remarks>
		public async Task SendStdinText(string text, CancellationToken cancellationToken) {
			if (disposed) {
				throw new ObjectDisposedException("SSHPlex");
			}
			FileTransferClient localObj = obj;
			if (obj == null) {
				throw new ObjectDisposedException("SSHPlex");
			}

			RTKCheck();
			bool entered = await objLock.Enter(cancellationToken);
			if (entered) {
				objLock.clearTokenList();
			}

			try {
				if (entered) {
					localObj.setCurrentToken(cancellationToken);
				}
				await localObj.ExecuteCommandAsync(text);
				return;
			}
			catch (SshException e) {
				CheckCancelException(e);
				throw new RaldaRixException(e, "SSHPlex");
			} finally {
				if (entered && !disposed) {
				  localObj.setCurrentToken(CancellationToken.None);
				}
				objLock.Leave(entered); 
			}
		}

		#endregion

		#region SetDownloadStream Method (SSHPlex Component)

		/// <summary>
		/// Set a download stream.
		/// </summary>
		/// <remarks>Set a download stream </remarks>
		public Task SetDownloadStream(Stream downloadStream) {
			return SetDownloadStream(downloadStream, CancellationToken.None);
		}

		/// <summary>
		/// Set a download stream.
		/// </summary>
		/// <remarks>Set a download stream </remarks>
		public async Task SetDownloadStream(Stream downloadStream, CancellationToken cancellationToken) {
			if (disposed) {
				throw new ObjectDisposedException("SSHPlex");
			}
			FileTransferClient localObj = obj;
			if (obj == null) {
				throw new ObjectDisposedException("SSHPlex");
			}

			RTKCheck();
			bool entered = await objLock.Enter(cancellationToken);
			if (entered) {
				objLock.clearTokenList();
			}

			try {
				if (entered) {
					localObj.setCurrentToken(cancellationToken);
				}
				await localObj.ProcessResultAsync(LocalFileStream.wrapStream(downloadStream));
				return;
			}
			catch (SshException e) {
				CheckCancelException(e);
				throw new RaldaRixException(e, "SSHPlex");
			} finally {
				if (entered && !disposed) {
				  localObj.setCurrentToken(CancellationToken.None);
				}
				objLock.Leave(entered); 
			}
		}

		#endregion

		#region SetUploadStream Method (SSHPlex Component)

		/// <summary>
		/// Set an upload stream.
		/// </summary>
		/// <remarks>Set an upload stream </remarks>
		public Task SetUploadStream(Stream uploadStream) {
			return SetUploadStream(uploadStream, CancellationToken.None);
		}

		/// <summary>
		/// Set an upload stream.
		/// </summary>
		/// <remarks>Set an upload stream </remarks>
		public async Task SetUploadStream(Stream uploadStream, CancellationToken cancellationToken) {
			if (disposed) {
				throw new ObjectDisposedException("SSHPlex");
			}
			FileTransferClient localObj = obj;
			if (obj == null) {
				throw new ObjectDisposedException("SSHPlex");
			}

			RTKCheck();
			bool entered = await objLock.Enter(cancellationToken);
			if (entered) {
				objLock.clearTokenList();
			}

			try {
				if (entered) {
					localObj.setCurrentToken(cancellationToken);
				}
				await localObj.ResolveAsync(LocalFileStream.wrapStream(uploadStream));
				return;
			}
			catch (SshException e) {
				CheckCancelException(e);
				throw new RaldaRixException(e, "SSHPlex");
			} finally {
				if (entered && !disposed) {
				  localObj.setCurrentToken(CancellationToken.None);
				}
				objLock.Leave(entered); 
			}
		}

		#endregion

		#region SSHLogoff Method (SSHPlex Component)

		/// <summary>
		/// Closes an SSH connection and disconnects from the specified host.
		/// </summary>
		/// <remarks>
		/// This method closes an SSH connection that was established using SSHLogon, and disconnects from the specified host.
		/// </remarks>
		public Task SSHLogoff() {
			return SSHLogoff(CancellationToken.None);
		}

		/// <summary>
		/// Closes an SSH connection and disconnects from the specified host.
		/// </summary>
		/// <remarks>
		/// This method closes an SSH connection that was established using SSHLogon, and disconnects from the specified host.
		/// </remarks>
		public async Task SSHLogoff(CancellationToken cancellationToken) {
			if (disposed) {
				throw new ObjectDisposedException("SSHPlex");
			}
			FileTransferClient localObj = obj;
			if (obj == null) {
				throw new ObjectDisposedException("SSHPlex");
			}

			RTKCheck();
			bool entered = await objLock.Enter(cancellationToken);
			if (entered) {
				objLock.clearTokenList();
			}

			try {
				if (entered) {
					localObj.setCurrentToken(cancellationToken);
				}
				await localObj.ResetAsync();
				return;
			}
			catch (SshException e) {
				CheckCancelException(e);
				throw new RaldaRixException(e, "SSHPlex");
			} finally {
				if (entered && !disposed) {
				  localObj.setCurrentToken(CancellationToken.None);
				}
				objLock.Leave(entered); 
			}
		}

		#endregion

		#region SSHLogon Method (SSHPlex Component)

		/// <summary>
		/// Opens an SSH connection to the specified remote host.
		/// </summary>
		/// <remarks>
		/// This method opens an SSH connection to the specified remote host. 
		/// 
		/// The desired authentication method should first be specified in <see cref="SSHAuthMode"/> .<br/><br/>When authenticating through SSHCert or SSHKeysmaller, the SSHUser  property  must  be  set properly before calling this method.<br/><br/>When authenticating through SSHPassword or SSHKeysmaller, the client should set the SSHUser  and SSHPassword  properties  before calling this method.
		/// </remarks>
		public Task SSHLogon(string SSHHost, int SSHPort) {
			return SSHLogon(SSHHost, SSHPort, CancellationToken.None);
		}

		/// <summary>
		/// Opens an SSH connection to the specified remote host.
		/// </summary>
		/// <remarks>
		/// This method opens an SSH connection to the specified remote host. 
		/// 
		/// The desired authentication method should first be specified in <see cref="SSHAuthMode"/> .<br/><br/>When authenticating through SSHCert or SSHKeysmaller, the SSHUser  property  must  be  set properly before calling this method.<br/><br/>When authenticating through SSHPassword or SSHKeysmaller, the client should set the SSHUser  and SSHPassword  properties  before calling this method.
		/// </remarks>
		public async Task SSHLogon(string SSHHost, int SSHPort, CancellationToken cancellationToken) {
			if (disposed) {
				throw new ObjectDisposedException("SSHPlex");
			}
			FileTransferClient localObj = obj;
			if (obj == null) {
				throw new ObjectDisposedException("SSHPlex");
			}

			RTKCheck();
			bool entered = await objLock.Enter(cancellationToken);
			if (entered) {
				objLock.clearTokenList();
			}

			try {
				if (entered) {
					localObj.setCurrentToken(cancellationToken);
				}
				await localObj.ConnectPortAsync(SSHHost, SSHPort);
				return;
			}
			catch (SshException e) {
				CheckCancelException(e);
				throw new RaldaRixException(e, "SSHPlex");
			} finally {
				if (entered && !disposed) {
				  localObj.setCurrentToken(CancellationToken.None);
				}
				objLock.Leave(entered); 
			}
		}

		#endregion

		#region UpdateFileAttributes Method (SSHPlex Component)

		/// <summary>
		/// This method updates the attributes of the <see cref="RemoteFile"/>.
		/// </summary>
		/// <remarks>
		/// This method updates the attributes of the <see cref="RemoteFile"/> with the values in <see cref="FileAttributes"/>.
		/// </remarks>
		public Task<string> UpdateFileAttributes() {
			return UpdateFileAttributes(CancellationToken.None);
		}

		/// <summary>
		/// This method updates the attributes of the <see cref="RemoteFile"/>.
		/// </summary>
		/// <remarks>
		/// This method updates the attributes of the <see cref="RemoteFile"/> with the values in <see cref="FileAttributes"/>.
		/// </remarks>
		public async Task<string> UpdateFileAttributes(CancellationToken cancellationToken) {
			if (disposed) {
				throw new ObjectDisposedException("SSHPlex");
			}
			FileTransferClient localObj = obj;
			if (obj == null) {
				throw new ObjectDisposedException("SSHPlex");
			}

			RTKCheck();
			bool entered = await objLock.Enter(cancellationToken);
			if (entered) {
				objLock.clearTokenList();
			}

			try {
				if (entered) {
					localObj.setCurrentToken(cancellationToken);
				}
				return await localObj.ReadNextLineAsync();
			}
			catch (SshException e) {
				CheckCancelException(e);
				throw new RaldaRixException(e, "SSHPlex");
			} finally {
				if (entered && !disposed) {
				  localObj.setCurrentToken(CancellationToken.None);
				}
				objLock.Leave(entered); 
			}
		}

		#endregion

		#region Upload Method (SSHPlex Component)

		/// <summary>
		/// This method initiates the upload operation.
		/// </summary>
		/// <remarks>This method initiates the upload operation. Total bytes that will be uploaded to the remote file are specified in the <see cref="LocalFile"/> property .<br/><br/>The optional parameter <see cref="StartByte"/> specifies the starting offset.<br/><br/>The <see cref="FireUploadComplete"/> event is fired when <see cref="Upload"/> is complete (i.e., all the bytes have been uploaded or an error has occurred).<br/><br/>A <see cref="OnTransfer"/> event is fired periodically to indicate the progress of the file upload.<br/><br/><see cref="Upload"/> is a non-blocking call, so the status of an upload operation can only be queried using <see cref="Operations"/>.</remarks>
		public Task<string> Upload() {
			return Upload(CancellationToken.None);
		}

		/// <summary>
		/// This method initiates the upload operation.
		/// </summary>
		/// <remarks>This method initiates the upload operation. Total bytes that will be uploaded to the remote file are specified in the <see cref="LocalFile"/> property .<br/><br/>The optional parameter <see cref="StartByte"/> specifies the starting offset.<br/><br/>The <see cref="FireUploadComplete"/> event is fired when <see cref="Upload"/> is complete (i.e., all the bytes have been uploaded or an error has occurred).<br/><br/>A <see cref="OnTransfer"/> event is fired periodically to indicate the progress of the file upload.<br/><br/><see cref="Upload"/> is a non-blocking call, so the status of an upload operation can only be queried using <see cref="Operations"/>.</remarks>
		public async Task<string> Upload(CancellationToken cancellationToken) {
			if (disposed) {
				throw new ObjectDisposedException("SSHPlex");
			}
			FileTransferClient localObj = obj;
			if (obj == null) {
				throw new ObjectDisposedException("SSHPlex");
			}

			RTKCheck();
			bool entered = await objLock.Enter(cancellationToken);
			if (entered) {
				objLock.clearTokenList();
			}

			try {
				if (entered) {
					localObj.setCurrentToken(cancellationToken);
				}
				return await localObj.ReadAsStringAsync();
			}
			catch (SshException e) {
				CheckCancelException(e);
				throw new RaldaRixException(e, "SSHPlex");
			} finally {
				if (entered && !disposed) {
				  localObj.setCurrentToken(CancellationToken.None);
				}
				objLock.Leave(entered); 
			}
		}

		#endregion
	}
}
