using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using nsoftware.RaldaRix;
using FileTransfer;
namespace nsoftware.async.RaldaRix{
	///<summary>The component provides support for hosting a Secure Shell (SSH) server. It listens for incoming connections, authenticates clients, and exposes channels, tunnels and data transfer through asynchronous events.</summary>
	[LicenseProviderAttribute(typeof(SSHServerExtraValues))]
	[DefaultEvent("OnSSHUserAuthRequest")]
	public class SSHServer : System.ComponentModel.Component, BribeNexComponent, IDisposableComponent{
		private SessionLink obj;
		private SyncGate syncObj;
		private static readonly object licenseManagerLock = new object();
		private bool disposed = false;		
		private static object httpCtx = null;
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
		/// Walks the InnerException chain and rethrows the first TaskCanceledException unwrapped. A
		/// cancelled operation then surfaces to the caller as cancellation rather than as an
		/// RaldaRixException. The walk stops at the first null inner exception, so a chain of any
		/// depth is handled.
		/// </summary>
		private void CheckCancelException(Exception e) {
			for(; e != null; e = e.InnerException) {
				// `throw e` rethrows the inner exception object as is. The outer SshException that
				// wrapped it is dropped.
				if(e is TaskCanceledException) throw e;
			}
		}
		/// <summary>
		/// Creates an instance of SSHServer.
		/// </summary>
		public SSHServer() : this((IContainer)null) {
		}

		/// <summary>
		/// Creates an instance of SSHServer with the given runtime key.
		/// </summary>
		public SSHServer(string rtk) : this((IContainer)null, rtk) {}
		/// <summary>
		/// Creates an instance of SSHServer using the given IContainer.
		/// </summary>
		public SSHServer(System.ComponentModel.IContainer container) : this(container, null) {
		}

		/// <summary>
		/// Field initializers run before the constructor body, so objLock already exists when the
		/// SyncGate below is built from it. All public methods and all Fire methods share this
		/// single lock.
		/// </summary>
		readonly AsyncLock objLock = new AsyncLock();
		/// <summary>
		/// Creates an instance of SSHServer using the given IContainer and runtime key.
		/// </summary>
		public SSHServer(System.ComponentModel.IContainer container, string rtk) {
			// Registration with the container happens before anything else. A later failure in
			// construction leaves the component already added to the container.
			if (container != null) container.Add(this);
			try {
				// The gate must exist before the SessionLink, because SessionLink takes it in its
				// constructor. The back-reference is set only after the SessionLink has been
				// created.
				syncObj = new SyncGate(objLock); // instance the sync object first..
				obj = new SessionLink(this, syncObj);
				// Closes the two-way link: the gate learns the session only after the session
				// holds the gate.
				syncObj.Session = obj;
				obj.SetProductName("RaldaRix");
				obj.SetBuildNumber("9786");
				// These defaults match the DefaultValue attributes on DefaultAuthMethods,
				// DefaultIdleTimeout, DefaultTimeout, KeyboardInteractiveMessage, LocalPort and
				// the algorithm-list properties. Keep the two in step, or the designer will
				// serialize values it considers non-default.
				obj.SetAuthenticationMethods("password,publickey");
				// The idle timeout default is 0. The general timeout default is 60.
				obj.SetDefaultIdleTimeout(0);
				obj.SetIdleTimeout(60);
				// KeyboardInteractiveMessage is stored through SetKeyboardInteractiveMessage and starts empty.
				obj.SetKeyboardInteractiveMessage("");
				obj.SetLocalPort(22);
				obj.SetCompressionAlgorithmsText("none,zlib");
				obj.SetEncryptionAlgorithmsText("aes256-ctr,aes192-ctr,aes128-ctr,3des-ctr,aes256-gcm@openssh.com,aes128-gcm@openssh.com,chacha20-poly1305@openssh.com");
			} catch (SshException) {
			}
// Pre-licensed builds mark the runtime key as passed and return at once. lob stays null, and
// RTKCheck never calls CheckRuntimeKey for this instance.
if (LicenseChecker.IsPreLicensed()) { 
				rtk_pass = true;
				return; 
			} 
			// An explicit runtime key is checked right away. CheckRuntimeKey is expected to throw
			// on a bad key, so construction fails rather than deferring the failure to the first
			// method call.
			if (rtk != null) {
				this.rtk = rtk;
				RTKCheck();
			}else if (GetHttpContext() != null && LicenseManager.CurrentContext.UsageMode == LicenseUsageMode.Runtime) {
			   // The lock on typeof(LicenseManager) serializes the context swap below across all
			   // instances in the process, because CurrentContext is process-wide state.
			   lock (typeof(LicenseManager)) {
			   	LicenseContext previousContext = LicenseManager.CurrentContext;
			   	try {
			   		// A fresh RuntimeLicenseContext is installed only for this one Validate call.
			   		LicenseManager.CurrentContext = new RuntimeLicenseContext();
			   		// LockContext stops other code from replacing CurrentContext while this
			   		// validation runs. It must be paired with UnlockContext using the same key
			   		// object, which the finally does.
			   		LicenseManager.LockContext(licenseManagerLock);
			   		LicenseManager.Validate(typeof(SSHServer), this);
			   	} catch (Exception) {
			   	} finally {
			   		// Unlock comes before restoring the previous context. Setting CurrentContext
			   		// while the context is still locked with another key would throw.
			   		LicenseManager.UnlockContext(licenseManagerLock);
			   		LicenseManager.CurrentContext = previousContext;
			   	}
			   // Returns without reaching the plain Validate call below, so this path never stores
			   // a License in lob.
			   return;
			   }
			}
// LicenseManager.Validate throws LicenseException when no valid license is found. The returned
// License is kept so MyDispose can release it.
lob = LicenseManager.Validate(typeof(SSHServer), this);
		}
		#region Properties
		/// <summary>
		/// Information about the component. Click to visit the product web page.
		/// </summary>
		[ParenthesizePropertyName(true)]
		[EditorAttribute("nsoftware.async.RaldaRix.AboutSSHServerTypeEditor, nsoftware.RaldaRix.Design, Version=26.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
		[DescriptionAttribute("Information about the component. Click to visit the product web page.")]		
		[DefaultValueAttribute("RaldaRix 2026 - www.sshcomponents.example")]
		public string About {
			// The value is fixed. The setter discards whatever is assigned, so About always
			// reports this string.
			get {
				return "RaldaRix 2026 [Build 9786]";
			}
			set { }
		}
		/// <summary>
		/// Runtime license key (derived automatically from the development license).
		/// </summary>
		[CategoryAttribute("SSHServer")]
		[DefaultValueAttribute("")]
		[BrowsableAttribute(false)]
		[DescriptionAttribute("Runtime license key (derived automatically from the development license).")]
		[DesignerSerializationVisibilityAttribute(System.ComponentModel.DesignerSerializationVisibility.Content)]
		public string RuntimeLicense {
			// Returns an explicitly set key first. Otherwise it tries once to derive a key and
			// caches the result in rtk, so later reads skip derivation.
			get {
				if(rtk != null && rtk.Length > 0)
					return rtk;
				
				
				// Derivation failures are ignored. The getter then returns "" and never null, and
				// the next read tries to derive again because rtk is still null.
				try {
					int code = 0;
					rtk = LicenseHelper.GetRuntimeKey(73, typeof(SSHServer), ref code);
				} catch (Exception) {}
				
				return rtk == null ? "" : rtk;
			}
			set {
				// Null or empty assignments are ignored and leave any existing key in place.
				if (value != null && value.Length > 0) {
					rtk = value;
				}
				// "-" resets the key. It is first stored by the branch above, because its length
				// is 1, and then cleared here. A later getter call will derive a key again.
				if (value == "-") {
					rtk = null;
				}
			}
		}
		private string rtk;   // can be set in constructor, can be set by user, can be derived from license
		private bool rtk_pass;  // true only if rtk is pass
		/// <summary>
		/// Validates the runtime key at most once per instance. After rtk_pass is set, later calls
		/// return at once, even if RuntimeLicense is changed afterwards.
		/// </summary>
		private void RTKCheck()  // Checks if rtk is correct. Must be called in  constructors and property getters/setters.
		{
			if (!rtk_pass) {
				// rtk_pass is set only if CheckRuntimeKey returns normally. A throwing check
				// leaves it false, so every later call checks again and throws again.
				LicenseHelper.CheckRuntimeKey(73, typeof(SSHServer), rtk);
				rtk_pass = true;
			}
		}
		private License lob;		
		/// <summary>
		/// Can run more than once, because Dispose calls it on every invocation. lob is nulled
		/// after disposal so it is released only once. obj is not nulled, so obj.Dispose runs on
		/// every Dispose call.
		/// </summary>
		private void MyDispose() {
			if (lob != null) {
				lob.Dispose();
				lob = null;
			}
			if (obj != null) {
				obj.Dispose();
			}
		}
		/// <summary>
		/// Releases the resources used by the component.
		/// </summary>
		protected override void Dispose(bool disposing) {
			// MyDispose runs before the disposed flag is set. A method already past its disposed
			// check can still hold lobj while the session is being disposed.
			try {
				MyDispose();
				// After this flag is set, every public method throws ObjectDisposedException, and
				// the finally blocks stop resetting the session's cancellation token.
				if (!disposed) {
					disposed = true;
				}
			} finally {
				// base.Dispose runs even if MyDispose throws, so the component is still removed
				// from its container and the Disposed event still fires.
				base.Dispose(disposing);
			}
		}
		/// <summary>
		/// The collection of currently open channels.
		/// </summary>
		[BrowsableAttribute(true)]
		[CategoryAttribute("SSHServer")]
		[DescriptionAttribute("The collection of currently open channels.")]
		[DesignerSerializationVisibilityAttribute(System.ComponentModel.DesignerSerializationVisibility.Visible)]
		public SSHChannelMap Channels
		{
			get {
				try {
					// Each read builds a new SSHChannelMap over the session's dictionary. Callers
					// should read once and reuse the result rather than comparing instances.
					return new SSHChannelMap(obj.GetChannelsDictionary());
				}
				catch(SshException ex) { throw new nsoftware.RaldaRix.RaldaRixException(ex, "SSHServer"); }
			}
		}
		/// <summary>
		/// This property includes the maximum number of pending connections maintained by the Transmission Control Protocol (TCP)/IP subsystem.
		/// </summary>
		[BrowsableAttribute(false)]
		[CategoryAttribute("SSHServer")]
		[DefaultValueAttribute(5)]
		[DescriptionAttribute("This property includes the maximum number of pending connections maintained by the Transmission Control Protocol (TCP)/IP subsystem.")]
		[DesignerSerializationVisibilityAttribute(System.ComponentModel.DesignerSerializationVisibility.Hidden)]
		public int ConnectionBacklog
		{
			get {
				try {
					// Every property accessor converts the session's SshException into
					// RaldaRixException. Callers of the public API therefore see one exception
					// type for failures.
					return obj.GetBacklog();
				}
				catch(SshException ex) { throw new nsoftware.RaldaRix.RaldaRixException(ex, "SSHServer"); }
			}
			set {
				try {
					obj.SetBacklog(value);
				}
				catch(SshException ex) { throw new nsoftware.RaldaRix.RaldaRixException(ex, "SSHServer"); }
			}
		}
		/// <summary>
		/// A collection of currently connected Secure Shell (SSH) clients.
		/// </summary>
		[BrowsableAttribute(true)]
		[CategoryAttribute("SSHServer")]
		[DescriptionAttribute("A collection of currently connected Secure Shell (SSH) clients.")]
		[DesignerSerializationVisibilityAttribute(System.ComponentModel.DesignerSerializationVisibility.Visible)]
		public SSHConnectionMap Connections
		{
			get {
				try {
					// A new SSHConnectionMap wrapper is created on every read.
					return new SSHConnectionMap(obj.GetConnections());
				}
				catch(SshException ex) { throw new nsoftware.RaldaRix.RaldaRixException(ex, "SSHServer"); }
			}
		}
		/// <summary>
		/// The supported authentication methods.
		/// </summary>
		[BrowsableAttribute(true)]
		[CategoryAttribute("SSHServer")]
		[DefaultValueAttribute("password,publickey")]
		[DescriptionAttribute("The supported authentication methods.")]
		[DesignerSerializationVisibilityAttribute(System.ComponentModel.DesignerSerializationVisibility.Visible)]
		public string DefaultAuthMethods
		{
			get {
				try {
					return obj.GetAuthenticationMethods();
				}
				catch(SshException ex) { throw new nsoftware.RaldaRix.RaldaRixException(ex, "SSHServer"); }
			}
			set {
				try {
					obj.SetAuthenticationMethods(value);
				}
				catch(SshException ex) { throw new nsoftware.RaldaRix.RaldaRixException(ex, "SSHServer"); }
			}
		}
		/// <summary>
		/// This property includes the default idle timeout for inactive clients.
		/// </summary>
		[BrowsableAttribute(true)]
		[CategoryAttribute("SSHServer")]
		[DefaultValueAttribute(0)]
		[DescriptionAttribute("This property includes the default idle timeout for inactive clients.")]
		[DesignerSerializationVisibilityAttribute(System.ComponentModel.DesignerSerializationVisibility.Visible)]
		public int DefaultIdleTimeout
		{
			get {
				try {
					return obj.GetDefaultIdleTimeout();
				}
				catch(SshException ex) { throw new nsoftware.RaldaRix.RaldaRixException(ex, "SSHServer"); }
			}
			set {
				try {
					obj.SetDefaultIdleTimeout(value);
				}
				catch(SshException ex) { throw new nsoftware.RaldaRix.RaldaRixException(ex, "SSHServer"); }
			}
		}
		/// <summary>
		/// The initial timeout value to be used by incoming connections.
		/// </summary>
		[BrowsableAttribute(true)]
		[CategoryAttribute("SSHServer")]
		[DefaultValueAttribute(60)]
		[DescriptionAttribute("The initial timeout value to be used by incoming connections.")]
		[DesignerSerializationVisibilityAttribute(System.ComponentModel.DesignerSerializationVisibility.Visible)]
		public int DefaultTimeout
		{
			get {
				try {
					// DefaultTimeout reads and writes the session value set to 60 in the
					// constructor. It is separate from DefaultIdleTimeout, which starts at 0.
					return obj.GetIdleTimeout();
				}
				catch(SshException ex) { throw new nsoftware.RaldaRix.RaldaRixException(ex, "SSHServer"); }
			}
			set {
				try {
					obj.SetIdleTimeout(value);
				}
				catch(SshException ex) { throw new nsoftware.RaldaRix.RaldaRixException(ex, "SSHServer"); }
			}
		}
		/// <summary>
		/// The instructions to send to the client during keyboard-interactive authentication.
		/// </summary>
		[BrowsableAttribute(true)]
		[CategoryAttribute("SSHServer")]
		[DefaultValueAttribute("")]
		[DescriptionAttribute("The instructions to send to the client during keyboard-interactive authentication.")]
		[DesignerSerializationVisibilityAttribute(System.ComponentModel.DesignerSerializationVisibility.Visible)]
		public string KeyboardInteractiveMessage
		{
			get {
				try {
					return obj.GetKeyboardInteractiveMessage();
				}
				catch(SshException ex) { throw new nsoftware.RaldaRix.RaldaRixException(ex, "SSHServer"); }
			}
			set {
				try {
					obj.SetKeyboardInteractiveMessage(value);
				}
				catch(SshException ex) { throw new nsoftware.RaldaRix.RaldaRixException(ex, "SSHServer"); }
			}
		}
		/// <summary>
		/// A collection of prompts to present to the user during keyboard-interactive authentication.
		/// </summary>
		[BrowsableAttribute(true)]
		[CategoryAttribute("SSHServer")]
		[DescriptionAttribute("A collection of prompts to present to the user during keyboard-interactive authentication.")]
		[DesignerSerializationVisibilityAttribute(System.ComponentModel.DesignerSerializationVisibility.Content)]
		public SSHPromptList KeyboardInteractivePrompts
		{
			get {
				try {
					// A new SSHPromptList is created on every read over the session's collection.
					// The false argument is passed on with the collection.
					return new SSHPromptList(obj.GetTrustedKeys(), false);
				}
				catch(SshException ex) { throw new nsoftware.RaldaRix.RaldaRixException(ex, "SSHServer"); }
			}
		}
		/// <summary>
		/// This property indicates whether the component is listening for incoming connections on LocalPort.
		/// </summary>
		[BrowsableAttribute(false)]
		[CategoryAttribute("SSHServer")]
		[DefaultValueAttribute(false)]
		[DescriptionAttribute("This property indicates whether the component is listening for incoming connections on LocalPort.")]
		[DesignerSerializationVisibilityAttribute(System.ComponentModel.DesignerSerializationVisibility.Hidden)]
		[ReadOnlyAttribute(true)]
		public bool Listening
		{
			get {
				try {
					return obj.IsListening();
				}
				catch(SshException ex) { throw new nsoftware.RaldaRix.RaldaRixException(ex, "SSHServer"); }
			}
		}
		/// <summary>
		/// The name of the local host or user-assigned IP interface through which connections are initiated or accepted.
		/// </summary>
		[BrowsableAttribute(true)]
		[CategoryAttribute("SSHServer")]
		[DefaultValueAttribute("")]
		[DescriptionAttribute("The name of the local host or user-assigned IP interface through which connections are initiated or accepted.")]
		[DesignerSerializationVisibilityAttribute(System.ComponentModel.DesignerSerializationVisibility.Hidden)]
		public string LocalHost
		{
			get {
				try {
					return obj.GetLocalHost();
				}
				catch(SshException ex) { throw new nsoftware.RaldaRix.RaldaRixException(ex, "SSHServer"); }
			}
			set {
				try {
					obj.SetLocalHost(value);
				}
				catch(SshException ex) { throw new nsoftware.RaldaRix.RaldaRixException(ex, "SSHServer"); }
			}
		}
		/// <summary>
		/// The Transmission Control Protocol (TCP) port in the local host where the component listens.
		/// </summary>
		[BrowsableAttribute(true)]
		[CategoryAttribute("SSHServer")]
		[DefaultValueAttribute(22)]
		[DescriptionAttribute("The Transmission Control Protocol (TCP) port in the local host where the component listens.")]
		[DesignerSerializationVisibilityAttribute(System.ComponentModel.DesignerSerializationVisibility.Visible)]
		public int LocalPort
		{
			get {
				try {
					return obj.GetLocalPort();
				}
				catch(SshException ex) { throw new nsoftware.RaldaRix.RaldaRixException(ex, "SSHServer"); }
			}
			set {
				try {
					obj.SetLocalPort(value);
				}
				catch(SshException ex) { throw new nsoftware.RaldaRix.RaldaRixException(ex, "SSHServer"); }
			}
		}
		/// <summary>
		/// The certificate(s) to be used during Secure Shell (SSH) negotiation.
		/// </summary>
		[BrowsableAttribute(true)]
		[CategoryAttribute("SSHServer")]
		[DescriptionAttribute("The certificate(s) to be used during Secure Shell (SSH) negotiation.")]
		[DesignerSerializationVisibilityAttribute(System.ComponentModel.DesignerSerializationVisibility.Content)]
		public CertificateList SSHCert
		{
			get {
				try {
					// A new CertificateList is created on every read. The second argument is
					// false, as for KeyboardInteractivePrompts.
					return new CertificateList(obj.GetAltCertificates(), false);
				}
				catch(SshException ex) { throw new nsoftware.RaldaRix.RaldaRixException(ex, "SSHServer"); }
			}
		}
		/// <summary>
		/// The comma-separated list containing all allowable compression algorithms.
		/// </summary>
		[BrowsableAttribute(true)]
		[CategoryAttribute("SSHServer")]
		[DefaultValueAttribute("none,zlib")]
		[DescriptionAttribute("The comma-separated list containing all allowable compression algorithms.")]
		[DesignerSerializationVisibilityAttribute(System.ComponentModel.DesignerSerializationVisibility.Visible)]
		public string SSHCompressionAlgorithms
		{
			get {
				try {
					return obj.GetCompressionAlgorithmsString();
				}
				catch(SshException ex) { throw new nsoftware.RaldaRix.RaldaRixException(ex, "SSHServer"); }
			}
			set {
				try {
					obj.SetCompressionAlgorithmsText(value);
				}
				catch(SshException ex) { throw new nsoftware.RaldaRix.RaldaRixException(ex, "SSHServer"); }
			}
		}
		/// <summary>
		/// The comma-separated list containing all allowable encryption algorithms.
		/// </summary>
		[BrowsableAttribute(true)]
		[CategoryAttribute("SSHServer")]
		[DefaultValueAttribute("aes256-ctr,aes192-ctr,aes128-ctr,3des-ctr,aes256-gcm@openssh.com,aes128-gcm@openssh.com,chacha20-poly1305@openssh.com")]
		[DescriptionAttribute("The comma-separated list containing all allowable encryption algorithms.")]
		[DesignerSerializationVisibilityAttribute(System.ComponentModel.DesignerSerializationVisibility.Visible)]
		public string SSHEncryptionAlgorithms
		{
			get {
				try {
					return obj.GetEncryptionAlgorithmsString();
				}
				catch(SshException ex) { throw new nsoftware.RaldaRix.RaldaRixException(ex, "SSHServer"); }
			}
			set {
				try {
					obj.SetEncryptionAlgorithmsText(value);
				}
				catch(SshException ex) { throw new nsoftware.RaldaRix.RaldaRixException(ex, "SSHServer"); }
			}
		}
		#endregion
		#region Methods
		#region ChangeRecordLength
		///<summary>
		/// Change the record length for the specified channel.
		///</summary>
		/// <include file='SSHServer.xml' path='remarks/doc[@path="remarks"]/*' />
		/// <param name="channelId">Indicates the ID of the selected channel.</param>
		/// <param name="recordLength">Indicates whether to send the data in records with the specified length (if 0 the record end character is used instead).</param>
		public System.Threading.Tasks.Task ChangeRecordLength(string channelId, int recordLength) {
			// The overloads without a token pass CancellationToken.None, so they can only end
			// through completion or error, never through cancellation.
			return ChangeRecordLength(channelId, recordLength, System.Threading.CancellationToken.None);
		}

		/// <summary>
		///	Change the record length for the specified channel.
		///</summary>
		/// <include file='SSHServer.xml' path='remarks/doc[@path="remarks"]/*' />
		/// <param name="channelId">Indicates the ID of the selected channel.</param>
		/// <param name="recordLength">Indicates whether to send the data in records with the specified length (if 0 the record end character is used instead).</param>
		/// <param name="cancellationToken">Propagates notification that operations should be canceled.</param>
		public async System.Threading.Tasks.Task ChangeRecordLength(string channelId, int recordLength, CancellationToken cancellationToken) {
			// Common shape of every async method: reject a disposed instance, take a local copy of
			// obj, check the runtime key, try to take objLock, set the session token while the
			// lock is held, run the operation, convert errors, then clear the token and release
			// the lock in finally.
			if (disposed) {
				throw new ObjectDisposedException("SSHServer");
			}
			// The local copy means the whole call, including the finally, works on one SessionLink
			// reference even if the field changes during an await.
			SessionLink lobj = obj;
			if (lobj == null) {
				throw new ObjectDisposedException("SSHServer");
			}

			// The key check happens before waiting for the lock. A licensing failure therefore
			// throws without ever touching objLock.
			RTKCheck();	
			// TryEnterAsync can return false, for example when the lock is already held through an
			// event in progress. The operation then still runs, but it neither installs its token
			// nor owns the lock.
			bool entered = await objLock.TryEnterAsync(cancellationToken);
			if (entered)
				objLock.MarkEntered();
			try {
				// The token is installed only when this call owns the lock. A call running without
				// the lock must not overwrite the token of the call that does own it.
				if (entered)
					lobj.SetCancellationToken(cancellationToken);
				await lobj.SetChannelSizeAsync(channelId, recordLength);
			}
			catch(SshException ex) {
				// Cancellation is rethrown unwrapped. Every other SshException becomes
				// RaldaRixException. Exceptions of any other type pass through unchanged.
				CheckCancelException(ex);
				throw new nsoftware.RaldaRix.RaldaRixException(ex, "SSHServer");
			}
			finally {
				// The token is cleared so a later call that does not pass one is not cancelled by
				// this call's token. The reset is skipped once the component is disposed, when the
				// session may already be released.
				if (entered && !disposed)
					lobj.SetCancellationToken(CancellationToken.None);
				// Exit receives the entered flag, so a call that never acquired the lock does not
				// release one held by someone else.
				objLock.Exit(entered);
			}
		}
		#endregion
		#region CloseChannel
		///<summary>
		/// Close the specified channel.
		///</summary>
		/// <include file='SSHServer.xml' path='remarks/doc[@path="remarks"]/*' />
		/// <param name="channelId">Indicates the ID of the selected channel.</param>
		public System.Threading.Tasks.Task CloseChannel(string channelId) {
			return CloseChannel(channelId, System.Threading.CancellationToken.None);
		}

		/// <summary>
		///	Close the specified channel.
		///</summary>
		/// <include file='SSHServer.xml' path='remarks/doc[@path="remarks"]/*' />
		/// <param name="channelId">Indicates the ID of the selected channel.</param>
		/// <param name="cancellationToken">Propagates notification that operations should be canceled.</param>
		public async System.Threading.Tasks.Task CloseChannel(string channelId, CancellationToken cancellationToken) {
			if (disposed) {
				throw new ObjectDisposedException("SSHServer");
			}
			SessionLink lobj = obj;
			if (lobj == null) {
				throw new ObjectDisposedException("SSHServer");
			}

			RTKCheck();	
			bool entered = await objLock.TryEnterAsync(cancellationToken);
			if (entered)
				objLock.MarkEntered();
			try {
				if (entered)
					lobj.SetCancellationToken(cancellationToken);
				await lobj.CloseChannelAsync(channelId);
			}
			catch(SshException ex) {
				CheckCancelException(ex);
				throw new nsoftware.RaldaRix.RaldaRixException(ex, "SSHServer");
			}
			finally {
				if (entered && !disposed)
					lobj.SetCancellationToken(CancellationToken.None);
				objLock.Exit(entered);
			}
		}
		#endregion
		#region Config
		///<summary>
		/// Sets or retrieves a configuration setting.
		///</summary>
		/// <include file='SSHServer.xml' path='remarks/doc[@path="remarks"]/*' />
		/// <param name="configurationString">A configuration string (see remarks).</param>
		public System.Threading.Tasks.Task<string> Config(string configurationString) {
			return Config(configurationString, System.Threading.CancellationToken.None);
		}

		/// <summary>
		///	Sets or retrieves a configuration setting.
		///</summary>
		/// <include file='SSHServer.xml' path='remarks/doc[@path="remarks"]/*' />
		/// <param name="configurationString">A configuration string (see remarks).</param>
		/// <param name="cancellationToken">Propagates notification that operations should be canceled.</param>
		public async System.Threading.Tasks.Task<string> Config(string configurationString, CancellationToken cancellationToken) {
			if (disposed) {
				throw new ObjectDisposedException("SSHServer");
			}
			SessionLink lobj = obj;
			if (lobj == null) {
				throw new ObjectDisposedException("SSHServer");
			}
			// Special settings answered directly.
			if (configurationString == "NodeID") {
				return NodeIdProvider.GetNodeId();
			} else if (configurationString == "BuildInfo") {
				return "26.0.9786";
			} else if (configurationString == "MajorVersion") {
				return "26";
			} else if (configurationString == "LicenseInfo") {
				return LicenseHelper.GetLicenseInfo(73, typeof(SSHServer), rtk, "");
			} else if (configurationString != null && configurationString.Trim().StartsWith("UseFIPSCompliantAPI", StringComparison.CurrentCultureIgnoreCase) && configurationString.IndexOf('=') > 0) {
				// The FIPS check is expected to throw when not permitted, which stops the setting
				// before it reaches the session.
				LicenseHelper.CheckFipsLicense(rtk);
			}
			
			RTKCheck();	
			bool entered = await objLock.TryEnterAsync(cancellationToken);
			if (entered)
				objLock.MarkEntered();
			try {
				if (entered)
					lobj.SetCancellationToken(cancellationToken);
				// Every other string is passed through to the session, including null.
				return await lobj.ConfigAsync(configurationString);
			} catch (SshException ex) {
				CheckCancelException(ex);
				throw new nsoftware.RaldaRix.RaldaRixException(ex, "SSHServer");
			} finally {
				if (entered && !disposed)
					lobj.SetCancellationToken(CancellationToken.None);
				objLock.Exit(entered);
			}
		}
		#endregion
		#region Disconnect
		///<summary>
		/// Disconnect a client.
		///</summary>
		/// <include file='SSHServer.xml' path='remarks/doc[@path="remarks"]/*' />
		/// <param name="connectionId">The unique numeric key of the connection.</param>
		public System.Threading.Tasks.Task Disconnect(string connectionId) {
			return Disconnect(connectionId, System.Threading.CancellationToken.None);
		}

		/// <summary>
		///	Disconnect a client.
		///</summary>
		/// <include file='SSHServer.xml' path='remarks/doc[@path="remarks"]/*' />
		/// <param name="connectionId">The unique numeric key of the connection.</param>
		/// <param name="cancellationToken">Propagates notification that operations should be canceled.</param>
		public async System.Threading.Tasks.Task Disconnect(string connectionId, CancellationToken cancellationToken) {
			if (disposed) {
				throw new ObjectDisposedException("SSHServer");
			}
			SessionLink lobj = obj;
			if (lobj == null) {
				throw new ObjectDisposedException("SSHServer");
			}

			RTKCheck();	
			bool entered = await objLock.TryEnterAsync(cancellationToken);
			if (entered)
				objLock.MarkEntered();
			try {
				if (entered)
					lobj.SetCancellationToken(cancellationToken);
				await lobj.CloseAsync(connectionId);
			}
			catch(SshException ex) {
				CheckCancelException(ex);
				throw new nsoftware.RaldaRix.RaldaRixException(ex, "SSHServer");
			}
			finally {
				if (entered && !disposed)
					lobj.SetCancellationToken(CancellationToken.None);
				objLock.Exit(entered);
			}
		}
		#endregion
		#region DoEvents
		///<summary>
		/// Processes events from the internal message queue.
		///</summary>
		/// <include file='SSHServer.xml' path='remarks/doc[@path="remarks"]/*' />
		public System.Threading.Tasks.Task DoEvents() {
			return DoEvents(System.Threading.CancellationToken.None);
		}

		/// <summary>
		///	Processes events from the internal message queue.
		///</summary>
		/// <include file='SSHServer.xml' path='remarks/doc[@path="remarks"]/*' />
		/// <param name="cancellationToken">Propagates notification that operations should be canceled.</param>
		public async System.Threading.Tasks.Task DoEvents(CancellationToken cancellationToken) {
			if (disposed) {
				throw new ObjectDisposedException("SSHServer");
			}
			SessionLink lobj = obj;
			if (lobj == null) {
				throw new ObjectDisposedException("SSHServer");
			}

			RTKCheck();	
			bool entered = await objLock.TryEnterAsync(cancellationToken);
			if (entered)
				objLock.MarkEntered();
			try {
				if (entered)
					lobj.SetCancellationToken(cancellationToken);
				await lobj.DoEventsAsync();
			}
			catch(SshException ex) {
				CheckCancelException(ex);
				throw new nsoftware.RaldaRix.RaldaRixException(ex, "SSHServer");
			}
			finally {
				if (entered && !disposed)
					lobj.SetCancellationToken(CancellationToken.None);
				objLock.Exit(entered);
			}
		}
		#endregion
		#region ExchangeKeys
		///<summary>
		/// Invokes a new server key exchange.
		///</summary>
		/// <include file='SSHServer.xml' path='remarks/doc[@path="remarks"]/*' />
		/// <param name="connectionId">The unique numeric key of the connection.</param>
		public System.Threading.Tasks.Task ExchangeKeys(string connectionId) {
			return ExchangeKeys(connectionId, System.Threading.CancellationToken.None);
		}

		/// <summary>
		///	Invokes a new server key exchange.
		///</summary>
		/// <include file='SSHServer.xml' path='remarks/doc[@path="remarks"]/*' />
		/// <param name="connectionId">The unique numeric key of the connection.</param>
		/// <param name="cancellationToken">Propagates notification that operations should be canceled.</param>
		public async System.Threading.Tasks.Task ExchangeKeys(string connectionId, CancellationToken cancellationToken) {
			if (disposed) {
				throw new ObjectDisposedException("SSHServer");
			}
			SessionLink lobj = obj;
			if (lobj == null) {
				throw new ObjectDisposedException("SSHServer");
			}

			RTKCheck();	
			bool entered = await objLock.TryEnterAsync(cancellationToken);
			if (entered)
				objLock.MarkEntered();
			try {
				if (entered)
					lobj.SetCancellationToken(cancellationToken);
				await lobj.DisconnectConnectionAsync2(connectionId);
			}
			catch(SshException ex) {
				CheckCancelException(ex);
				throw new nsoftware.RaldaRix.RaldaRixException(ex, "SSHServer");
			}
			finally {
				if (entered && !disposed)
					lobj.SetCancellationToken(CancellationToken.None);
				objLock.Exit(entered);
			}
		}
		#endregion
		#region GetSSHParam
		///<summary>
		/// Retrieves and returns a single string value from the specified field of the packet.
		///</summary>
		/// <include file='SSHServer.xml' path='remarks/doc[@path="remarks"]/*' />
		/// <param name="payload">The packet to retrieve from.</param>
		/// <param name="field">The field to retrieve (one of PacketTypes).</param>
		public System.Threading.Tasks.Task<string> GetSSHParam(byte[] payload, string field) {
			return GetSSHParam(payload, field, System.Threading.CancellationToken.None);
		}

		/// <summary>
		///	Retrieves and returns a single string value from the specified field of the packet.
		///</summary>
		/// <include file='SSHServer.xml' path='remarks/doc[@path="remarks"]/*' />
		/// <param name="payload">The packet to retrieve from.</param>
		/// <param name="field">The field to retrieve (one of PacketTypes).</param>
		/// <param name="cancellationToken">Propagates notification that operations should be canceled.</param>
		public async System.Threading.Tasks.Task<string> GetSSHParam(byte[] payload, string field, CancellationToken cancellationToken) {
			if (disposed) {
				throw new ObjectDisposedException("SSHServer");
			}
			SessionLink lobj = obj;
			if (lobj == null) {
				throw new ObjectDisposedException("SSHServer");
			}

			RTKCheck();	
			bool entered = await objLock.TryEnterAsync(cancellationToken);
			if (entered)
				objLock.MarkEntered();
			try {
				if (entered)
					lobj.SetCancellationToken(cancellationToken);
				return await lobj.DecryptDataAsync(payload, field);
			}
			catch(SshException ex) {
				CheckCancelException(ex);
				throw new nsoftware.RaldaRix.RaldaRixException(ex, "SSHServer");
			}
			finally {
				if (entered && !disposed)
					lobj.SetCancellationToken(CancellationToken.None);
				objLock.Exit(entered);
			}
		}
		#endregion
		#region GetSSHParamBytes
		///<summary>
		/// Retrieves and returns a byte array from the specified field of the packet.
		///</summary>
		/// <include file='SSHServer.xml' path='remarks/doc[@path="remarks"]/*' />
		/// <param name="payload">The packet to retrieve from.</param>
		/// <param name="field">The field to retrieve (one of PacketTypes).</param>
		public System.Threading.Tasks.Task<byte[]> GetSSHParamBytes(byte[] payload, string field) {
			return GetSSHParamBytes(payload, field, System.Threading.CancellationToken.None);
		}

		/// <summary>
		///	Retrieves and returns a byte array from the specified field of the packet.
		///</summary>
		/// <include file='SSHServer.xml' path='remarks/doc[@path="remarks"]/*' />
		/// <param name="payload">The packet to retrieve from.</param>
		/// <param name="field">The field to retrieve (one of PacketTypes).</param>
		/// <param name="cancellationToken">Propagates notification that operations should be canceled.</param>
		public async System.Threading.Tasks.Task<byte[]> GetSSHParamBytes(byte[] payload, string field, CancellationToken cancellationToken) {
			if (disposed) {
				throw new ObjectDisposedException("SSHServer");
			}
			SessionLink lobj = obj;
			if (lobj == null) {
				throw new ObjectDisposedException("SSHServer");
			}

			RTKCheck();	
			bool entered = await objLock.TryEnterAsync(cancellationToken);
			if (entered)
				objLock.MarkEntered();
			try {
				if (entered)
					lobj.SetCancellationToken(cancellationToken);
				return await lobj.EncryptDataAsync(payload, field);
			}
			catch(SshException ex) {
				CheckCancelException(ex);
				throw new nsoftware.RaldaRix.RaldaRixException(ex, "SSHServer");
			}
			finally {
				if (entered && !disposed)
					lobj.SetCancellationToken(CancellationToken.None);
				objLock.Exit(entered);
			}
		}
		#endregion
		#region OpenChannel
		///<summary>
		/// Open a new channel.
		///</summary>
		/// <include file='SSHServer.xml' path='remarks/doc[@path="remarks"]/*' />
		/// <param name="connectionId">The unique numeric key of the connection.</param>
		/// <param name="channelType">The type of channel to open: session or x11.</param>
		public System.Threading.Tasks.Task<string> OpenChannel(string connectionId, string channelType) {
			return OpenChannel(connectionId, channelType, System.Threading.CancellationToken.None);
		}

		/// <summary>
		///	Open a new channel.
		///</summary>
		/// <include file='SSHServer.xml' path='remarks/doc[@path="remarks"]/*' />
		/// <param name="connectionId">The unique numeric key of the connection.</param>
		/// <param name="channelType">The type of channel to open: session or x11.</param>
		/// <param name="cancellationToken">Propagates notification that operations should be canceled.</param>
		public async System.Threading.Tasks.Task<string> OpenChannel(string connectionId, string channelType, CancellationToken cancellationToken) {
			if (disposed) {
				throw new ObjectDisposedException("SSHServer");
			}
			SessionLink lobj = obj;
			if (lobj == null) {
				throw new ObjectDisposedException("SSHServer");
			}

			RTKCheck();	
			bool entered = await objLock.TryEnterAsync(cancellationToken);
			if (entered)
				objLock.MarkEntered();
			try {
				if (entered)
					lobj.SetCancellationToken(cancellationToken);
				return await lobj.CreateChannelAsync(connectionId, channelType);
			}
			catch(SshException ex) {
				CheckCancelException(ex);
				throw new nsoftware.RaldaRix.RaldaRixException(ex, "SSHServer");
			}
			finally {
				if (entered && !disposed)
					lobj.SetCancellationToken(CancellationToken.None);
				objLock.Exit(entered);
			}
		}
		#endregion
		#region Reset
		///<summary>
		/// Resets any user-supplied information for a connection.
		///</summary>
		/// <include file='SSHServer.xml' path='remarks/doc[@path="remarks"]/*' />
		public System.Threading.Tasks.Task Reset() {
			return Reset(System.Threading.CancellationToken.None);
		}

		/// <summary>
		///	Resets any user-supplied information for a connection.
		///</summary>
		/// <include file='SSHServer.xml' path='remarks/doc[@path="remarks"]/*' />
		/// <param name="cancellationToken">Propagates notification that operations should be canceled.</param>
		public async System.Threading.Tasks.Task Reset(CancellationToken cancellationToken) {
			if (disposed) {
				throw new ObjectDisposedException("SSHServer");
			}
			SessionLink lobj = obj;
			if (lobj == null) {
				throw new ObjectDisposedException("SSHServer");
			}

			RTKCheck();	
			bool entered = await objLock.TryEnterAsync(cancellationToken);
			if (entered)
				objLock.MarkEntered();
			try {
				if (entered)
					lobj.SetCancellationToken(cancellationToken);
				await lobj.StartAsync();
			}
			catch(SshException ex) {
				CheckCancelException(ex);
				throw new nsoftware.RaldaRix.RaldaRixException(ex, "SSHServer");
			}
			finally {
				if (entered && !disposed)
					lobj.SetCancellationToken(CancellationToken.None);
				objLock.Exit(entered);
			}
		}
		#endregion
		#region SendBytes
		///<summary>
		/// Send data across the channel.
		///</summary>
		/// <include file='SSHServer.xml' path='remarks/doc[@path="remarks"]/*' />
		/// <param name="channelId">Indicates the ID of the selected channel.</param>
		/// <param name="data">The data to send</param>
		public System.Threading.Tasks.Task SendBytes(string channelId, byte[] data) {
			return SendBytes(channelId, data, System.Threading.CancellationToken.None);
		}

		/// <summary>
		///	Send data across the channel.
		///</summary>
		/// <include file='SSHServer.xml' path='remarks/doc[@path="remarks"]/*' />
		/// <param name="channelId">Indicates the ID of the selected channel.</param>
		/// <param name="data">The data to send</param>
		/// <param name="cancellationToken">Propagates notification that operations should be canceled.</param>
		public async System.Threading.Tasks.Task SendBytes(string channelId, byte[] data, CancellationToken cancellationToken) {
			if (disposed) {
				throw new ObjectDisposedException("SSHServer");
			}
			SessionLink lobj = obj;
			if (lobj == null) {
				throw new ObjectDisposedException("SSHServer");
			}

			RTKCheck();	
			bool entered = await objLock.TryEnterAsync(cancellationToken);
			if (entered)
				objLock.MarkEntered();
			try {
				if (entered)
					lobj.SetCancellationToken(cancellationToken);
				await lobj.WriteChannelAsync(channelId, data);
			}
			catch(SshException ex) {
				CheckCancelException(ex);
				throw new nsoftware.RaldaRix.RaldaRixException(ex, "SSHServer");
			}
			finally {
				if (entered && !disposed)
					lobj.SetCancellationToken(CancellationToken.None);
				objLock.Exit(entered);
			}
		}
		#endregion
		#region SendBytes
		///<summary>
		/// Send data across the channel.
		///</summary>
		/// <include file='SSHServer.xml' path='remarks/doc[@path="remarks"]/*' />
		/// <param name="channelId">Indicates the ID of the selected channel.</param>
		/// <param name="data">The data to send</param>
		/// <param name="offset">An offset into the byte array.</param>
		/// <param name="lenData">The number of bytes to send.</param>
		public System.Threading.Tasks.Task SendBytes(string channelId, byte[] data, int offset, int lenData) {
			return SendBytes(channelId, data, offset, lenData, System.Threading.CancellationToken.None);
		}

		/// <summary>
		///	Send data across the channel.
		///</summary>
		/// <include file='SSHServer.xml' path='remarks/doc[@path="remarks"]/*' />
		/// <param name="channelId">Indicates the ID of the selected channel.</param>
		/// <param name="data">The data to send</param>
		/// <param name="offset">An offset into the byte array.</param>
		/// <param name="lenData">The number of bytes to send.</param>
		/// <param name="cancellationToken">Propagates notification that operations should be canceled.</param>
		public async System.Threading.Tasks.Task SendBytes(string channelId, byte[] data, int offset, int lenData, CancellationToken cancellationToken) {
			if (disposed) {
				throw new ObjectDisposedException("SSHServer");
			}
			SessionLink lobj = obj;
			if (lobj == null) {
				throw new ObjectDisposedException("SSHServer");
			}

			RTKCheck();	
			bool entered = await objLock.TryEnterAsync(cancellationToken);
			if (entered)
				objLock.MarkEntered();
			try {
				if (entered)
					lobj.SetCancellationToken(cancellationToken);
				await lobj.SendChannelDataRangeAsync(channelId, data, offset, lenData);
			}
			catch(SshException ex) {
				CheckCancelException(ex);
				throw new nsoftware.RaldaRix.RaldaRixException(ex, "SSHServer");
			}
			finally {
				if (entered && !disposed)
					lobj.SetCancellationToken(CancellationToken.None);
				objLock.Exit(entered);
			}
		}
		#endregion
		#region SendChannelData
		///<summary>
		/// Send data down a client's channel.
		///</summary>
		/// <include file='SSHServer.xml' path='remarks/doc[@path="remarks"]/*' />
		/// <param name="channelId">Indicates the ID of the selected channel.</param>
		/// <param name="data">The data to send</param>
		public System.Threading.Tasks.Task SendChannelData(string channelId, byte[] data) {
			return SendChannelData(channelId, data, System.Threading.CancellationToken.None);
		}

		/// <summary>
		///	Send data down a client's channel.
		///</summary>
		/// <include file='SSHServer.xml' path='remarks/doc[@path="remarks"]/*' />
		/// <param name="channelId">Indicates the ID of the selected channel.</param>
		/// <param name="data">The data to send</param>
		/// <param name="cancellationToken">Propagates notification that operations should be canceled.</param>
		public async System.Threading.Tasks.Task SendChannelData(string channelId, byte[] data, CancellationToken cancellationToken) {
			if (disposed) {
				throw new ObjectDisposedException("SSHServer");
			}
			SessionLink lobj = obj;
			if (lobj == null) {
				throw new ObjectDisposedException("SSHServer");
			}

			RTKCheck();	
			bool entered = await objLock.TryEnterAsync(cancellationToken);
			if (entered)
				objLock.MarkEntered();
			try {
				if (entered)
					lobj.SetCancellationToken(cancellationToken);
				await lobj.WriteChannelBytesAsync(channelId, data);
			}
			catch(SshException ex) {
				CheckCancelException(ex);
				throw new nsoftware.RaldaRix.RaldaRixException(ex, "SSHServer");
			}
			finally {
				if (entered && !disposed)
					lobj.SetCancellationToken(CancellationToken.None);
				objLock.Exit(entered);
			}
		}
		#endregion
		#region SendSSHPacket
		///<summary>
		/// Send a complete packet down the wire.
		///</summary>
		/// <include file='SSHServer.xml' path='remarks/doc[@path="remarks"]/*' />
		/// <param name="channelId">Indicates the ID of the selected channel.</param>
		/// <param name="packetType">The packet type to use for this packet.</param>
		/// <param name="payload">The rest of the packet.</param>
		public System.Threading.Tasks.Task SendSSHPacket(string channelId, int packetType, byte[] payload) {
			return SendSSHPacket(channelId, packetType, payload, System.Threading.CancellationToken.None);
		}

		/// <summary>
		///	Send a complete packet down the wire.
		///</summary>
		/// <include file='SSHServer.xml' path='remarks/doc[@path="remarks"]/*' />
		/// <param name="channelId">Indicates the ID of the selected channel.</param>
		/// <param name="packetType">The packet type to use for this packet.</param>
		/// <param name="payload">The rest of the packet.</param>
		/// <param name="cancellationToken">Propagates notification that operations should be canceled.</param>
		public async System.Threading.Tasks.Task SendSSHPacket(string channelId, int packetType, byte[] payload, CancellationToken cancellationToken) {
			if (disposed) {
				throw new ObjectDisposedException("SSHServer");
			}
			SessionLink lobj = obj;
			if (lobj == null) {
				throw new ObjectDisposedException("SSHServer");
			}

			RTKCheck();	
			bool entered = await objLock.TryEnterAsync(cancellationToken);
			if (entered)
				objLock.MarkEntered();
			try {
				if (entered)
					lobj.SetCancellationToken(cancellationToken);
				await lobj.SendSshRequestAsync(channelId, packetType, payload);
			}
			catch(SshException ex) {
				CheckCancelException(ex);
				throw new nsoftware.RaldaRix.RaldaRixException(ex, "SSHServer");
			}
			finally {
				if (entered && !disposed)
					lobj.SetCancellationToken(CancellationToken.None);
				objLock.Exit(entered);
			}
		}
		#endregion
		#region SendText
		///<summary>
		/// Send text data down a client's channel.
		///</summary>
		/// <include file='SSHServer.xml' path='remarks/doc[@path="remarks"]/*' />
		/// <param name="channelId">Indicates the ID of the selected channel.</param>
		/// <param name="text">The data to send.</param>
		public System.Threading.Tasks.Task SendText(string channelId, string text) {
			return SendText(channelId, text, System.Threading.CancellationToken.None);
		}

		/// <summary>
		///	Send text data down a client's channel.
		///</summary>
		/// <include file='SSHServer.xml' path='remarks/doc[@path="remarks"]/*' />
		/// <param name="channelId">Indicates the ID of the selected channel.</param>
		/// <param name="text">The data to send.</param>
		/// <param name="cancellationToken">Propagates notification that operations should be canceled.</param>
		public async System.Threading.Tasks.Task SendText(string channelId, string text, CancellationToken cancellationToken) {
			if (disposed) {
				throw new ObjectDisposedException("SSHServer");
			}
			SessionLink lobj = obj;
			if (lobj == null) {
				throw new ObjectDisposedException("SSHServer");
			}

			RTKCheck();	
			bool entered = await objLock.TryEnterAsync(cancellationToken);
			if (entered)
				objLock.MarkEntered();
			try {
				if (entered)
					lobj.SetCancellationToken(cancellationToken);
				await lobj.SendStringDataAsync(channelId, text);
			}
			catch(SshException ex) {
				CheckCancelException(ex);
				throw new nsoftware.RaldaRix.RaldaRixException(ex, "SSHServer");
			}
			finally {
				if (entered && !disposed)
					lobj.SetCancellationToken(CancellationToken.None);
				objLock.Exit(entered);
			}
		}
		#endregion
		#region SetSSHParam
		///<summary>
		/// Set information in a packet.
		///</summary>
		/// <include file='SSHServer.xml' path='remarks/doc[@path="remarks"]/*' />
		/// <param name="payload">The packet to set the data in.</param>
		/// <param name="fieldType">Indicates the type of the field provided through FieldValue (one of PacketTypes).</param>
		/// <param name="fieldValue">Indicates the value of the field for the packet.</param>
		public System.Threading.Tasks.Task<byte[]> SetSSHParam(byte[] payload, string fieldType, string fieldValue) {
			return SetSSHParam(payload, fieldType, fieldValue, System.Threading.CancellationToken.None);
		}

		/// <summary>
		///	Set information in a packet.
		///</summary>
		/// <include file='SSHServer.xml' path='remarks/doc[@path="remarks"]/*' />
		/// <param name="payload">The packet to set the data in.</param>
		/// <param name="fieldType">Indicates the type of the field provided through FieldValue (one of PacketTypes).</param>
		/// <param name="fieldValue">Indicates the value of the field for the packet.</param>
		/// <param name="cancellationToken">Propagates notification that operations should be canceled.</param>
		public async System.Threading.Tasks.Task<byte[]> SetSSHParam(byte[] payload, string fieldType, string fieldValue, CancellationToken cancellationToken) {
			if (disposed) {
				throw new ObjectDisposedException("SSHServer");
			}
			SessionLink lobj = obj;
			if (lobj == null) {
				throw new ObjectDisposedException("SSHServer");
			}

			RTKCheck();	
			bool entered = await objLock.TryEnterAsync(cancellationToken);
			if (entered)
				objLock.MarkEntered();
			try {
				if (entered)
					lobj.SetCancellationToken(cancellationToken);
				return await lobj.ComputeSignatureAsync(payload, fieldType, fieldValue);
			}
			catch(SshException ex) {
				CheckCancelException(ex);
				throw new nsoftware.RaldaRix.RaldaRixException(ex, "SSHServer");
			}
			finally {
				if (entered && !disposed)
					lobj.SetCancellationToken(CancellationToken.None);
				objLock.Exit(entered);
			}
		}
		#endregion
		#region Shutdown
		///<summary>
		/// Shuts down the component and releases all resources.
		///</summary>
		/// <include file='SSHServer.xml' path='remarks/doc[@path="remarks"]/*' />
		public System.Threading.Tasks.Task Shutdown() {
			return Shutdown(System.Threading.CancellationToken.None);
		}

		/// <summary>
		///	Shuts down the component and releases all resources.
		///</summary>
		/// <include file='SSHServer.xml' path='remarks/doc[@path="remarks"]/*' />
		/// <param name="cancellationToken">Propagates notification that operations should be canceled.</param>
		public async System.Threading.Tasks.Task Shutdown(CancellationToken cancellationToken) {
			if (disposed) {
				throw new ObjectDisposedException("SSHServer");
			}
			SessionLink lobj = obj;
			if (lobj == null) {
				throw new ObjectDisposedException("SSHServer");
			}

			RTKCheck();	
			bool entered = await objLock.TryEnterAsync(cancellationToken);
			if (entered)
				objLock.MarkEntered();
			try {
				if (entered)
					lobj.SetCancellationToken(cancellationToken);
				await lobj.ResetAsync();
			}
			catch(SshException ex) {
				CheckCancelException(ex);
				throw new nsoftware.RaldaRix.RaldaRixException(ex, "SSHServer");
			}
			finally {
				if (entered && !disposed)
					lobj.SetCancellationToken(CancellationToken.None);
				objLock.Exit(entered);
			}
		}
		#endregion
		#region StartListening
		///<summary>
		/// Begin to listen for incoming connections.
		///</summary>
		/// <include file='SSHServer.xml' path='remarks/doc[@path="remarks"]/*' />
		public System.Threading.Tasks.Task StartListening() {
			return StartListening(System.Threading.CancellationToken.None);
		}

		/// <summary>
		///	Begin to listen for incoming connections.
		///</summary>
		/// <include file='SSHServer.xml' path='remarks/doc[@path="remarks"]/*' />
		/// <param name="cancellationToken">Propagates notification that operations should be canceled.</param>
		public async System.Threading.Tasks.Task StartListening(CancellationToken cancellationToken) {
			if (disposed) {
				throw new ObjectDisposedException("SSHServer");
			}
			SessionLink lobj = obj;
			if (lobj == null) {
				throw new ObjectDisposedException("SSHServer");
			}

			RTKCheck();	
			bool entered = await objLock.TryEnterAsync(cancellationToken);
			if (entered)
				objLock.MarkEntered();
			try {
				if (entered)
					lobj.SetCancellationToken(cancellationToken);
				await lobj.StopAsync2();
			}
			catch(SshException ex) {
				CheckCancelException(ex);
				throw new nsoftware.RaldaRix.RaldaRixException(ex, "SSHServer");
			}
			finally {
				if (entered && !disposed)
					lobj.SetCancellationToken(CancellationToken.None);
				objLock.Exit(entered);
			}
		}
		#endregion
		#region StopListening
		///<summary>
		/// Stop listening for incoming connections.
		///</summary>
		/// <include file='SSHServer.xml' path='remarks/doc[@path="remarks"]/*' />
		public System.Threading.Tasks.Task StopListening() {
			return StopListening(System.Threading.CancellationToken.None);
		}

		/// <summary>
		///	Stop listening for incoming connections.
		///</summary>
		/// <include file='SSHServer.xml' path='remarks/doc[@path="remarks"]/*' />
		/// <param name="cancellationToken">Propagates notification that operations should be canceled.</param>
		public async System.Threading.Tasks.Task StopListening(CancellationToken cancellationToken) {
			if (disposed) {
				throw new ObjectDisposedException("SSHServer");
			}
			SessionLink lobj = obj;
			if (lobj == null) {
				throw new ObjectDisposedException("SSHServer");
			}

			RTKCheck();	
			bool entered = await objLock.TryEnterAsync(cancellationToken);
			if (entered)
				objLock.MarkEntered();
			try {
				if (entered)
					lobj.SetCancellationToken(cancellationToken);
				await lobj.UpdateAsync();
			}
			catch(SshException ex) {
				CheckCancelException(ex);
				throw new nsoftware.RaldaRix.RaldaRixException(ex, "SSHServer");
			}
			finally {
				if (entered && !disposed)
					lobj.SetCancellationToken(CancellationToken.None);
				objLock.Exit(entered);
			}
		}
		#endregion

		#endregion
		#region Events
			// Event Registration
			/// <summary>
			/// Represents the method (including parameters) that handles an event of a SSHServer component.
			/// </summary>
			public delegate Task AsyncEventHandler<TEventArgs>(object sender, TEventArgs e);
			/// <summary>
			/// Fired immediately after a connection completes (or fails).
			/// </summary>
			
			[DescriptionAttribute("Fired immediately after a connection completes (or fails).")]
			public event AsyncEventHandler<SSHServerConnectedEventArgs> OnConnected;
			
			/// <summary>This method raises the OnConnected event.</summary>
			/// <param name="connectionId">The unique numeric key of the connection.</param>
			/// <param name="statusCode">The status code of the event.</param>
			/// <param name="description">The description of the event.</param>
			/// <param name="certStoreType">A value indicating the type of certificate store.</param>
			/// <param name="certStore">The certificate store.</param>
			/// <param name="certPassword">The certificate store password.</param>
			/// <param name="certSubject">The subject of the certificate used for client authentication.</param>
			[EditorBrowsable(EditorBrowsableState.Never)]
			public async Task FireConnected (string connectionId, int statusCode, string description, int[] certStoreType, string[] certStore, string[] certPassword, string[] certSubject, CancellationToken cancellationToken) {
						// Every Fire method returns at once when no handler is subscribed. In that
						// case array slots such as accept[0] keep the values the caller passed in.
						if (OnConnected != null) {
					
						// The event args carry the caller's token. Each handler checks it before
						// it runs, so cancellation stops the remaining handlers.
						SSHServerConnectedEventArgs e = new SSHServerConnectedEventArgs(cancellationToken);
						e.Charset = obj.GetCharset(); 
		e._ConnectionId = connectionId;
		e._StatusCode = statusCode;
		e._Description = description;
		// Array parameters are one-element in/out slots. Index 0 is read into the args here and
		// written back after the handlers run. An empty array throws IndexOutOfRangeException
		// before any handler runs.
		e._CertStoreType = certStoreType[0];
		e._CertStore = certStore[0];
		e._CertPassword = certPassword[0];
		e._CertSubject = certSubject[0];
			// EnterEvent marks the lock as held by event dispatch for the whole handler loop. It
			// is paired with ExitEvent in finally, so the mark is released even when a handler
			// throws.
			objLock.EnterEvent();
			try {
				// GetInvocationList lets each handler be awaited in turn. Handlers run one after
				// another in subscription order, never in parallel, and each one sees changes made
				// to e by the ones before it.
				foreach(AsyncEventHandler<SSHServerConnectedEventArgs> handler in OnConnected.GetInvocationList()) {
					// A cancellation exception thrown here is caught by the catch below like any
					// handler error. It is reported and stored as an event error, not passed back
					// to the caller.
					e.CancellationToken.ThrowIfCancellationRequested();
					await InvokeHandler(() => handler.Invoke(this, e));
				}
			} catch (Exception ex) {
				SshException ce = new SshException(ex, -1, "An unhandled error occurred in the Connected event handler: " + ex.Message);
				// The error is first shown to OnError subscribers and then stored on the session
				// with SetEventError.
				await ReportEventError(ce, cancellationToken);
				obj.SetEventError(ce);
			}
			finally {
				objLock.ExitEvent();
			}
						// The write-back runs after the try/catch, so values that handlers set
						// before a failure are still returned to the caller.
						certStoreType[0] = e._CertStoreType;
		certStore[0] = e._CertStore;
		certPassword[0] = e._CertPassword;
		certSubject[0] = e._CertSubject;
		
					}
			}

			/// <summary>
			/// This event is fired when a request for connection comes from a remote host.
			/// </summary>
			
			[DescriptionAttribute("This event is fired when a request for connection comes from a remote host.")]
			public event AsyncEventHandler<SSHServerConnectionRequestEventArgs> OnConnectionRequest;
			
			/// <summary>This method raises the OnConnectionRequest event.</summary>
			/// <param name="address">The remote host IP address.</param>
			/// <param name="port">The remote host port.</param>
			/// <param name="accept">Set this parameter to true to accept and false to reject the connection.</param>
			[EditorBrowsable(EditorBrowsableState.Never)]
			public async Task FireConnectionRequest (string address, int port, bool[] accept, CancellationToken cancellationToken) {
						if (OnConnectionRequest != null) {
					
						SSHServerConnectionRequestEventArgs e = new SSHServerConnectionRequestEventArgs(cancellationToken);
						e.Charset = obj.GetCharset(); 
		e._Address = address;
		e._Port = port;
		e._Accept = accept[0];
			objLock.EnterEvent();
			try {
				foreach(AsyncEventHandler<SSHServerConnectionRequestEventArgs> handler in OnConnectionRequest.GetInvocationList()) {
					e.CancellationToken.ThrowIfCancellationRequested();
					await InvokeHandler(() => handler.Invoke(this, e));
				}
			} catch (Exception ex) {
				SshException ce = new SshException(ex, -1, "An unhandled error occurred in the ConnectionRequest event handler: " + ex.Message);
				await ReportEventError(ce, cancellationToken);
				obj.SetEventError(ce);
			}
			finally {
				objLock.ExitEvent();
			}
						// The accept decision goes back to the caller. With no handler subscribed,
						// it keeps the value passed in.
						accept[0] = e._Accept;
		
					}
			}

			/// <summary>
			/// This event is fired when a connection is closed.
			/// </summary>
			
			[DescriptionAttribute("This event is fired when a connection is closed.")]
			public event AsyncEventHandler<SSHServerDisconnectedEventArgs> OnDisconnected;
			
			/// <summary>This method raises the OnDisconnected event.</summary>
			/// <param name="connectionId">The unique numeric key of the connection.</param>
			/// <param name="statusCode">The status code of the event.</param>
			/// <param name="description">The description of the event.</param>
			[EditorBrowsable(EditorBrowsableState.Never)]
			public async Task FireDisconnected (string connectionId, int statusCode, string description, CancellationToken cancellationToken) {
						if (OnDisconnected != null) {
					
						SSHServerDisconnectedEventArgs e = new SSHServerDisconnectedEventArgs(cancellationToken);
						e.Charset = obj.GetCharset(); 
		e._ConnectionId = connectionId;
		e._StatusCode = statusCode;
		e._Description = description;
			objLock.EnterEvent();
			try {
				foreach(AsyncEventHandler<SSHServerDisconnectedEventArgs> handler in OnDisconnected.GetInvocationList()) {
					e.CancellationToken.ThrowIfCancellationRequested();
					await InvokeHandler(() => handler.Invoke(this, e));
				}
			} catch (Exception ex) {
				SshException ce = new SshException(ex, -1, "An unhandled error occurred in the Disconnected event handler: " + ex.Message);
				await ReportEventError(ce, cancellationToken);
				obj.SetEventError(ce);
			}
			finally {
				objLock.ExitEvent();
			}
						
					}
			}

			/// <summary>
			/// Fired when errors occur during data delivery.
			/// </summary>
			
			[DescriptionAttribute("Fired when errors occur during data delivery.")]
			public event AsyncEventHandler<SSHServerErrorEventArgs> OnError;
			
			/// <summary>This method raises the OnError event.</summary>
			/// <param name="connectionId">The unique numeric key of the connection.</param>
			/// <param name="errorCode">The code associated with this error.</param>
			/// <param name="description">A description of the error.</param>
			[EditorBrowsable(EditorBrowsableState.Never)]
			public async Task FireError (string connectionId, int errorCode, string description, CancellationToken cancellationToken) {
						if (OnError != null) {
					
						SSHServerErrorEventArgs e = new SSHServerErrorEventArgs(cancellationToken);
						e.Charset = obj.GetCharset(); 
		e._ConnectionId = connectionId;
		e._ErrorCode = errorCode;
		e._Description = description;
			objLock.EnterEvent();
			try {
				// OnError dispatch follows the same loop but never calls ReportEventError. A
				// failing error handler would otherwise trigger OnError again.
				foreach(AsyncEventHandler<SSHServerErrorEventArgs> handler in OnError.GetInvocationList()) {
					e.CancellationToken.ThrowIfCancellationRequested();
					await InvokeHandler(() => handler.Invoke(this, e));
				}
				return;
			}
				catch(Exception ex) {
					SshException ce = new SshException(ex, -1, "An unhandled error occurred in the Error event handler: " + ex.Message);
					// A failure inside an error handler is only stored on the session. It is not
					// reported through OnError.
					obj.SetEventError(ce);
					return;
				}
			finally {
				objLock.ExitEvent();
			}
						
					}
			}

			/// <summary>
			/// Fired once for each log message.
			/// </summary>
			
			[DescriptionAttribute("Fired once for each log message.")]
			public event AsyncEventHandler<SSHServerLogEventArgs> OnLog;
			
			/// <summary>This method raises the OnLog event.</summary>
			/// <param name="connectionId">The unique numeric key of the connection.</param>
			/// <param name="logLevel">An indication of the detail and severity of the log message (see Remarks).</param>
			/// <param name="message">The log message.</param>
			/// <param name="logType">The type of log message.</param>
			[EditorBrowsable(EditorBrowsableState.Never)]
			public async Task FireLog (string connectionId, int logLevel, string message, string logType, CancellationToken cancellationToken) {
						if (OnLog != null) {
					
						SSHServerLogEventArgs e = new SSHServerLogEventArgs(cancellationToken);
						e.Charset = obj.GetCharset(); 
		e._ConnectionId = connectionId;
		e._LogLevel = logLevel;
		e._Message = message;
		e._LogType = logType;
			objLock.EnterEvent();
			try {
				foreach(AsyncEventHandler<SSHServerLogEventArgs> handler in OnLog.GetInvocationList()) {
					e.CancellationToken.ThrowIfCancellationRequested();
					await InvokeHandler(() => handler.Invoke(this, e));
				}
			} catch (Exception ex) {
				SshException ce = new SshException(ex, -1, "An unhandled error occurred in the Log event handler: " + ex.Message);
				await ReportEventError(ce, cancellationToken);
				obj.SetEventError(ce);
			}
			finally {
				objLock.ExitEvent();
			}
						
					}
			}

			/// <summary>
			/// Fired when a channel is closed.
			/// </summary>
			
			[DescriptionAttribute("Fired when a channel is closed.")]
			public event AsyncEventHandler<SSHServerSSHChannelClosedEventArgs> OnSSHChannelClosed;
			
			/// <summary>This method raises the OnSSHChannelClosed event.</summary>
			/// <param name="connectionId">The unique numeric key of the connection.</param>
			/// <param name="channelId">A unique numeric key for the channel this packet was sent on.</param>
			[EditorBrowsable(EditorBrowsableState.Never)]
			public async Task FireSSHChannelClosed (string connectionId, string channelId, CancellationToken cancellationToken) {
						if (OnSSHChannelClosed != null) {
					
						SSHServerSSHChannelClosedEventArgs e = new SSHServerSSHChannelClosedEventArgs(cancellationToken);
						e.Charset = obj.GetCharset(); 
		e._ConnectionId = connectionId;
		e._ChannelId = channelId;
			objLock.EnterEvent();
			try {
				foreach(AsyncEventHandler<SSHServerSSHChannelClosedEventArgs> handler in OnSSHChannelClosed.GetInvocationList()) {
					e.CancellationToken.ThrowIfCancellationRequested();
					await InvokeHandler(() => handler.Invoke(this, e));
				}
			} catch (Exception ex) {
				SshException ce = new SshException(ex, -1, "An unhandled error occurred in the SSHChannelClosed event handler: " + ex.Message);
				await ReportEventError(ce, cancellationToken);
				obj.SetEventError(ce);
			}
			finally {
				objLock.ExitEvent();
			}
						
					}
			}

			/// <summary>
			/// Fired when data are received on a Secure Shell (SSH) channel.
			/// </summary>
			
			[DescriptionAttribute("Fired when data are received on a Secure Shell (SSH) channel.")]
			public event AsyncEventHandler<SSHServerSSHChannelDataInEventArgs> OnSSHChannelDataIn;
			
			/// <summary>This method raises the OnSSHChannelDataIn event.</summary>
			/// <param name="connectionId">The unique numeric key of the connection.</param>
			/// <param name="channelId">A unique numeric key for the channel this packet was sent on.</param>
			/// <param name="data">Input bytes.</param>
			[EditorBrowsable(EditorBrowsableState.Never)]
			public async Task FireSSHChannelDataIn (string connectionId, string channelId, byte[] data, CancellationToken cancellationToken) {
						if (OnSSHChannelDataIn != null) {
					
						SSHServerSSHChannelDataInEventArgs e = new SSHServerSSHChannelDataInEventArgs(cancellationToken);
						e.Charset = obj.GetCharset(); 
		e._ConnectionId = connectionId;
		e._ChannelId = channelId;
		// The received byte array is handed to handlers as is and is not copied.
		e._DataB = data;
			objLock.EnterEvent();
			try {
				foreach(AsyncEventHandler<SSHServerSSHChannelDataInEventArgs> handler in OnSSHChannelDataIn.GetInvocationList()) {
					e.CancellationToken.ThrowIfCancellationRequested();
					await InvokeHandler(() => handler.Invoke(this, e));
				}
			} catch (Exception ex) {
				SshException ce = new SshException(ex, -1, "An unhandled error occurred in the SSHChannelDataIn event handler: " + ex.Message);
				await ReportEventError(ce, cancellationToken);
				obj.SetEventError(ce);
			}
			finally {
				objLock.ExitEvent();
			}
						
					}
			}

			/// <summary>
			/// Fired when the remote peer signals the end of the data stream for the channel.
			/// </summary>
			
			[DescriptionAttribute("Fired when the remote peer signals the end of the data stream for the channel.")]
			public event AsyncEventHandler<SSHServerSSHChannelEOFEventArgs> OnSSHChannelEOF;
			
			/// <summary>This method raises the OnSSHChannelEOF event.</summary>
			/// <param name="connectionId">The unique numeric key of the connection.</param>
			/// <param name="channelId">A unique numeric key for the channel this packet was sent on.</param>
			[EditorBrowsable(EditorBrowsableState.Never)]
			public async Task FireSSHChannelEOF (string connectionId, string channelId, CancellationToken cancellationToken) {
						if (OnSSHChannelEOF != null) {
					
						SSHServerSSHChannelEOFEventArgs e = new SSHServerSSHChannelEOFEventArgs(cancellationToken);
						e.Charset = obj.GetCharset(); 
		e._ConnectionId = connectionId;
		e._ChannelId = channelId;
			objLock.EnterEvent();
			try {
				foreach(AsyncEventHandler<SSHServerSSHChannelEOFEventArgs> handler in OnSSHChannelEOF.GetInvocationList()) {
					e.CancellationToken.ThrowIfCancellationRequested();
					await InvokeHandler(() => handler.Invoke(this, e));
				}
			} catch (Exception ex) {
				SshException ce = new SshException(ex, -1, "An unhandled error occurred in the SSHChannelEOF event handler: " + ex.Message);
				await ReportEventError(ce, cancellationToken);
				obj.SetEventError(ce);
			}
			finally {
				objLock.ExitEvent();
			}
						
					}
			}

			/// <summary>
			/// Fired when a channel is successfully opened.
			/// </summary>
			
			[DescriptionAttribute("Fired when a channel is successfully opened.")]
			public event AsyncEventHandler<SSHServerSSHChannelOpenedEventArgs> OnSSHChannelOpened;
			
			/// <summary>This method raises the OnSSHChannelOpened event.</summary>
			/// <param name="connectionId">The unique numeric key of the connection.</param>
			/// <param name="channelId">A unique numeric key for the channel this packet was sent on.</param>
			[EditorBrowsable(EditorBrowsableState.Never)]
			public async Task FireSSHChannelOpened (string connectionId, string channelId, CancellationToken cancellationToken) {
						if (OnSSHChannelOpened != null) {
					
						SSHServerSSHChannelOpenedEventArgs e = new SSHServerSSHChannelOpenedEventArgs(cancellationToken);
						e.Charset = obj.GetCharset(); 
		e._ConnectionId = connectionId;
		e._ChannelId = channelId;
			objLock.EnterEvent();
			try {
				foreach(AsyncEventHandler<SSHServerSSHChannelOpenedEventArgs> handler in OnSSHChannelOpened.GetInvocationList()) {
					e.CancellationToken.ThrowIfCancellationRequested();
					await InvokeHandler(() => handler.Invoke(this, e));
				}
			} catch (Exception ex) {
				SshException ce = new SshException(ex, -1, "An unhandled error occurred in the SSHChannelOpened event handler: " + ex.Message);
				await ReportEventError(ce, cancellationToken);
				obj.SetEventError(ce);
			}
			finally {
				objLock.ExitEvent();
			}
						
					}
			}

			/// <summary>
			/// Fired when a client attempts to open a new channel.
			/// </summary>
			
			[DescriptionAttribute("Fired when a client attempts to open a new channel.")]
			public event AsyncEventHandler<SSHServerSSHChannelOpenRequestEventArgs> OnSSHChannelOpenRequest;
			
			/// <summary>This method raises the OnSSHChannelOpenRequest event.</summary>
			/// <param name="connectionId">The unique numeric key of the connection.</param>
			/// <param name="channelId">A unique numeric key for the new channel request.</param>
			/// <param name="service">The service requested.</param>
			/// <param name="parameters">Additional parameters associated with the new open request.</param>
			/// <param name="accept">Whether the request should be accepted or not.</param>
			[EditorBrowsable(EditorBrowsableState.Never)]
			public async Task FireSSHChannelOpenRequest (string connectionId, string channelId, string service, byte[] parameters, bool[] accept, CancellationToken cancellationToken) {
						if (OnSSHChannelOpenRequest != null) {
					
						SSHServerSSHChannelOpenRequestEventArgs e = new SSHServerSSHChannelOpenRequestEventArgs(cancellationToken);
						e.Charset = obj.GetCharset(); 
		e._ConnectionId = connectionId;
		e._ChannelId = channelId;
		e._Service = service;
		e._ParametersB = parameters;
		e._Accept = accept[0];
			objLock.EnterEvent();
			try {
				foreach(AsyncEventHandler<SSHServerSSHChannelOpenRequestEventArgs> handler in OnSSHChannelOpenRequest.GetInvocationList()) {
					e.CancellationToken.ThrowIfCancellationRequested();
					await InvokeHandler(() => handler.Invoke(this, e));
				}
			} catch (Exception ex) {
				SshException ce = new SshException(ex, -1, "An unhandled error occurred in the SSHChannelOpenRequest event handler: " + ex.Message);
				await ReportEventError(ce, cancellationToken);
				obj.SetEventError(ce);
			}
			finally {
				objLock.ExitEvent();
			}
						// The accept decision for the channel open request is returned through
						// accept[0].
						accept[0] = e._Accept;
		
					}
			}

			/// <summary>
			/// Fired when the component is ready to send data.
			/// </summary>
			
			[DescriptionAttribute("Fired when the component is ready to send data.")]
			public event AsyncEventHandler<SSHServerSSHChannelReadyToSendEventArgs> OnSSHChannelReadyToSend;
			
			/// <summary>This method raises the OnSSHChannelReadyToSend event.</summary>
			/// <param name="connectionId">The unique numeric key of the connection.</param>
			/// <param name="channelId">A unique numeric key for the channel this packet was sent on.</param>
			[EditorBrowsable(EditorBrowsableState.Never)]
			public async Task FireSSHChannelReadyToSend (string connectionId, string channelId, CancellationToken cancellationToken) {
						if (OnSSHChannelReadyToSend != null) {
					
						SSHServerSSHChannelReadyToSendEventArgs e = new SSHServerSSHChannelReadyToSendEventArgs(cancellationToken);
						e.Charset = obj.GetCharset(); 
		e._ConnectionId = connectionId;
		e._ChannelId = channelId;
			objLock.EnterEvent();
			try {
				foreach(AsyncEventHandler<SSHServerSSHChannelReadyToSendEventArgs> handler in OnSSHChannelReadyToSend.GetInvocationList()) {
					e.CancellationToken.ThrowIfCancellationRequested();
					await InvokeHandler(() => handler.Invoke(this, e));
				}
			} catch (Exception ex) {
				SshException ce = new SshException(ex, -1, "An unhandled error occurred in the SSHChannelReadyToSend event handler: " + ex.Message);
				await ReportEventError(ce, cancellationToken);
				obj.SetEventError(ce);
			}
			finally {
				objLock.ExitEvent();
			}
						
					}
			}

			/// <summary>
			/// Fired when the client sends a channel request to the SSHHost .
			/// </summary>
			
			[DescriptionAttribute("Fired when the client sends a channel request to the SSHHost .")]
			public event AsyncEventHandler<SSHServerSSHChannelRequestEventArgs> OnSSHChannelRequest;
			
			/// <summary>This method raises the OnSSHChannelRequest event.</summary>
			/// <param name="connectionId">The unique numeric key of the connection.</param>
			/// <param name="channelId">A unique numeric key for the channel this packet was sent on.</param>
			/// <param name="requestType">The channel request type.</param>
			/// <param name="packet">The whole request packet that was received.</param>
			/// <param name="success">Whether or not the request was accepted.</param>
			[EditorBrowsable(EditorBrowsableState.Never)]
			public async Task FireSSHChannelRequest (string connectionId, string channelId, string requestType, byte[] packet, bool[] success, CancellationToken cancellationToken) {
						if (OnSSHChannelRequest != null) {
					
						SSHServerSSHChannelRequestEventArgs e = new SSHServerSSHChannelRequestEventArgs(cancellationToken);
						e.Charset = obj.GetCharset(); 
		e._ConnectionId = connectionId;
		e._ChannelId = channelId;
		e._RequestType = requestType;
		e._PacketB = packet;
		e._Success = success[0];
			objLock.EnterEvent();
			try {
				foreach(AsyncEventHandler<SSHServerSSHChannelRequestEventArgs> handler in OnSSHChannelRequest.GetInvocationList()) {
					e.CancellationToken.ThrowIfCancellationRequested();
					await InvokeHandler(() => handler.Invoke(this, e));
				}
			} catch (Exception ex) {
				SshException ce = new SshException(ex, -1, "An unhandled error occurred in the SSHChannelRequest event handler: " + ex.Message);
				await ReportEventError(ce, cancellationToken);
				obj.SetEventError(ce);
			}
			finally {
				objLock.ExitEvent();
			}
						// success[0] carries the handlers' verdict on the channel request back to
						// the caller.
						success[0] = e._Success;
		
					}
			}

			/// <summary>
			/// Fired if the SSHChannelRequest was successful, any further processing for the channel request should be done here.
			/// </summary>
			
			[DescriptionAttribute("Fired if the SSHChannelRequest was successful, any further processing for the channel request should be done here.")]
			public event AsyncEventHandler<SSHServerSSHChannelRequestedEventArgs> OnSSHChannelRequested;
			
			/// <summary>This method raises the OnSSHChannelRequested event.</summary>
			/// <param name="connectionId">The unique numeric key of the connection.</param>
			/// <param name="channelId">A unique numeric key for the channel this packet was sent on.</param>
			/// <param name="requestType">The channel request type.</param>
			/// <param name="packet">The whole request packet that was received.</param>
			[EditorBrowsable(EditorBrowsableState.Never)]
			public async Task FireSSHChannelRequested (string connectionId, string channelId, string requestType, byte[] packet, CancellationToken cancellationToken) {
						if (OnSSHChannelRequested != null) {
					
						SSHServerSSHChannelRequestedEventArgs e = new SSHServerSSHChannelRequestedEventArgs(cancellationToken);
						e.Charset = obj.GetCharset(); 
		e._ConnectionId = connectionId;
		e._ChannelId = channelId;
		e._RequestType = requestType;
		e._PacketB = packet;
			objLock.EnterEvent();
			try {
				foreach(AsyncEventHandler<SSHServerSSHChannelRequestedEventArgs> handler in OnSSHChannelRequested.GetInvocationList()) {
					e.CancellationToken.ThrowIfCancellationRequested();
					await InvokeHandler(() => handler.Invoke(this, e));
				}
			} catch (Exception ex) {
				SshException ce = new SshException(ex, -1, "An unhandled error occurred in the SSHChannelRequested event handler: " + ex.Message);
				await ReportEventError(ce, cancellationToken);
				obj.SetEventError(ce);
			}
			finally {
				objLock.ExitEvent();
			}
						
					}
			}

			/// <summary>
			/// Fired when a client requests a service to be started.
			/// </summary>
			
			[DescriptionAttribute("Fired when a client requests a service to be started.")]
			public event AsyncEventHandler<SSHServerSSHServiceRequestEventArgs> OnSSHServiceRequest;
			
			/// <summary>This method raises the OnSSHServiceRequest event.</summary>
			/// <param name="connectionId">The unique numeric key of the connection.</param>
			/// <param name="service">The service requested.</param>
			/// <param name="accept">Whether the request should be accepted or not.</param>
			[EditorBrowsable(EditorBrowsableState.Never)]
			public async Task FireSSHServiceRequest (string connectionId, string service, bool[] accept, CancellationToken cancellationToken) {
						if (OnSSHServiceRequest != null) {
					
						SSHServerSSHServiceRequestEventArgs e = new SSHServerSSHServiceRequestEventArgs(cancellationToken);
						e.Charset = obj.GetCharset(); 
		e._ConnectionId = connectionId;
		e._Service = service;
		e._Accept = accept[0];
			objLock.EnterEvent();
			try {
				foreach(AsyncEventHandler<SSHServerSSHServiceRequestEventArgs> handler in OnSSHServiceRequest.GetInvocationList()) {
					e.CancellationToken.ThrowIfCancellationRequested();
					await InvokeHandler(() => handler.Invoke(this, e));
				}
			} catch (Exception ex) {
				SshException ce = new SshException(ex, -1, "An unhandled error occurred in the SSHServiceRequest event handler: " + ex.Message);
				await ReportEventError(ce, cancellationToken);
				obj.SetEventError(ce);
			}
			finally {
				objLock.ExitEvent();
			}
						accept[0] = e._Accept;
		
					}
			}

			/// <summary>
			/// Fired to show the progress of the secure connection.
			/// </summary>
			
			[DescriptionAttribute("Fired to show the progress of the secure connection.")]
			public event AsyncEventHandler<SSHServerSSHStatusEventArgs> OnSSHStatus;
			
			/// <summary>This method raises the OnSSHStatus event.</summary>
			/// <param name="connectionId">The unique numeric key of the connection.</param>
			/// <param name="message">The status message.</param>
			[EditorBrowsable(EditorBrowsableState.Never)]
			public async Task FireSSHStatus (string connectionId, string message, CancellationToken cancellationToken) {
						if (OnSSHStatus != null) {
					
						SSHServerSSHStatusEventArgs e = new SSHServerSSHStatusEventArgs(cancellationToken);
						e.Charset = obj.GetCharset(); 
		e._ConnectionId = connectionId;
		e._Message = message;
			objLock.EnterEvent();
			try {
				foreach(AsyncEventHandler<SSHServerSSHStatusEventArgs> handler in OnSSHStatus.GetInvocationList()) {
					e.CancellationToken.ThrowIfCancellationRequested();
					await InvokeHandler(() => handler.Invoke(this, e));
				}
			} catch (Exception ex) {
				SshException ce = new SshException(ex, -1, "An unhandled error occurred in the SSHStatus event handler: " + ex.Message);
				await ReportEventError(ce, cancellationToken);
				obj.SetEventError(ce);
			}
			finally {
				objLock.ExitEvent();
			}
						
					}
			}

			/// <summary>
			/// Fired when a connected client attempts to close a tunnel.
			/// </summary>
			
			[DescriptionAttribute("Fired when a connected client attempts to close a tunnel.")]
			public event AsyncEventHandler<SSHServerSSHTunnelClosedEventArgs> OnSSHTunnelClosed;
			
			/// <summary>This method raises the OnSSHTunnelClosed event.</summary>
			/// <param name="connectionId">The unique numeric key of the connection.</param>
			/// <param name="address">The listening IP address on the remote host (SSHHost).</param>
			/// <param name="port">The listening TCP/IP port on the remote host (SSHHost).</param>
			[EditorBrowsable(EditorBrowsableState.Never)]
			public async Task FireSSHTunnelClosed (string connectionId, string address, int port, CancellationToken cancellationToken) {
						if (OnSSHTunnelClosed != null) {
					
						SSHServerSSHTunnelClosedEventArgs e = new SSHServerSSHTunnelClosedEventArgs(cancellationToken);
						e.Charset = obj.GetCharset(); 
		e._ConnectionId = connectionId;
		e._Address = address;
		e._Port = port;
			objLock.EnterEvent();
			try {
				foreach(AsyncEventHandler<SSHServerSSHTunnelClosedEventArgs> handler in OnSSHTunnelClosed.GetInvocationList()) {
					e.CancellationToken.ThrowIfCancellationRequested();
					await InvokeHandler(() => handler.Invoke(this, e));
				}
			} catch (Exception ex) {
				SshException ce = new SshException(ex, -1, "An unhandled error occurred in the SSHTunnelClosed event handler: " + ex.Message);
				await ReportEventError(ce, cancellationToken);
				obj.SetEventError(ce);
			}
			finally {
				objLock.ExitEvent();
			}
						
					}
			}

			/// <summary>
			/// Fired when a connected client attempts to establish a forward or reverse tunnel.
			/// </summary>
			
			[DescriptionAttribute("Fired when a connected client attempts to establish a forward or reverse tunnel.")]
			public event AsyncEventHandler<SSHServerSSHTunnelRequestedEventArgs> OnSSHTunnelRequested;
			
			/// <summary>This method raises the OnSSHTunnelRequested event.</summary>
			/// <param name="connectionId">The unique numeric key of the connection.</param>
			/// <param name="direction">A value indicating whether the tunnel should be a forward tunnel or reverse tunnel.</param>
			/// <param name="address">The IP address of the SSH server authorized to connect in forward requests and the IP address on the client side to redirect to in reverse mode. Use '*' or '0.0.0.0' to bind remote forward tunnel to all available addresses.</param>
			/// <param name="port">The port on the SSH server (SSHServer) or client (SSHClient) where the local or remote service will be accessed.</param>
			/// <param name="accept">Whether or not to accept the tunnel request.</param>
			[EditorBrowsable(EditorBrowsableState.Never)]
			public async Task FireSSHTunnelRequested (string connectionId, int direction, string address, int[] port, bool[] accept, CancellationToken cancellationToken) {
						if (OnSSHTunnelRequested != null) {
					
						SSHServerSSHTunnelRequestedEventArgs e = new SSHServerSSHTunnelRequestedEventArgs(cancellationToken);
						e.Charset = obj.GetCharset(); 
		e._ConnectionId = connectionId;
		e._Direction = direction;
		e._Address = address;
		// Both port and accept are in/out, so a handler can change the port to be used as well as
		// accept or reject the tunnel.
		e._Port = port[0];
		e._Accept = accept[0];
			objLock.EnterEvent();
			try {
				foreach(AsyncEventHandler<SSHServerSSHTunnelRequestedEventArgs> handler in OnSSHTunnelRequested.GetInvocationList()) {
					e.CancellationToken.ThrowIfCancellationRequested();
					await InvokeHandler(() => handler.Invoke(this, e));
				}
			} catch (Exception ex) {
				SshException ce = new SshException(ex, -1, "An unhandled error occurred in the SSHTunnelRequested event handler: " + ex.Message);
				await ReportEventError(ce, cancellationToken);
				obj.SetEventError(ce);
			}
			finally {
				objLock.ExitEvent();
			}
						// The port written back is whatever the handlers left in e._Port, which is
						// the caller's own value when no handler changed it.
						port[0] = e._Port;
		accept[0] = e._Accept;
		
					}
			}

			/// <summary>
			/// Fired when a client attempts to authenticate a connection.
			/// </summary>
			
			[DescriptionAttribute("Fired when a client attempts to authenticate a connection.")]
			public event AsyncEventHandler<SSHServerSSHUserAuthRequestEventArgs> OnSSHUserAuthRequest;
			
			/// <summary>This method raises the OnSSHUserAuthRequest event.</summary>
			/// <param name="connectionId">The unique numeric key of the connection.</param>
			/// <param name="user">The user identity the client wishes to authenticate.</param>
			/// <param name="service">The service requested to be started after authentication is completed.</param>
			/// <param name="authMethod">The method the client wishes to use to authenticate.</param>
			/// <param name="authParam">Additional parameter(s) related to the authentication method.</param>
			/// <param name="accept">Whether authentication was successfull or not.</param>
			/// <param name="partialSuccess">Whether or not the authentication succeeded partially.</param>
			/// <param name="availableMethods">The list of possible authentication methods to proceed with.</param>
			/// <param name="keyAlgorithm">The public key algorithm accepted by the client.</param>
			[EditorBrowsable(EditorBrowsableState.Never)]
			public async Task FireSSHUserAuthRequest (string connectionId, string user, string service, string authMethod, string authParam, bool[] accept, bool[] partialSuccess, string[] availableMethods, string keyAlgorithm, CancellationToken cancellationToken) {
						if (OnSSHUserAuthRequest != null) {
					
						SSHServerSSHUserAuthRequestEventArgs e = new SSHServerSSHUserAuthRequestEventArgs(cancellationToken);
						e.Charset = obj.GetCharset(); 
		e._ConnectionId = connectionId;
		e._User = user;
		e._Service = service;
		e._AuthMethod = authMethod;
		e._AuthParam = authParam;
		e._Accept = accept[0];
		e._PartialSuccess = partialSuccess[0];
		// availableMethods[0] goes out to the handlers and comes back from them. A handler can
		// replace the list of methods offered to the client.
		e._AvailableMethods = availableMethods[0];
		e._KeyAlgorithm = keyAlgorithm;
			objLock.EnterEvent();
			try {
				foreach(AsyncEventHandler<SSHServerSSHUserAuthRequestEventArgs> handler in OnSSHUserAuthRequest.GetInvocationList()) {
					e.CancellationToken.ThrowIfCancellationRequested();
					await InvokeHandler(() => handler.Invoke(this, e));
				}
			} catch (Exception ex) {
				SshException ce = new SshException(ex, -1, "An unhandled error occurred in the SSHUserAuthRequest event handler: " + ex.Message);
				await ReportEventError(ce, cancellationToken);
				obj.SetEventError(ce);
			}
			finally {
				objLock.ExitEvent();
			}
						// accept, partialSuccess and availableMethods are all returned to the
						// caller, even if a handler threw partway through.
						accept[0] = e._Accept;
		partialSuccess[0] = e._PartialSuccess;
		availableMethods[0] = e._AvailableMethods;
		
					}
			}

		
		/// <summary>
		/// Delivers a handler failure to OnError subscribers. Charset is not set on these args,
		/// unlike the args built in the Fire methods.
		/// </summary>
		private async Task ReportEventError(SshException ce, CancellationToken cancellationToken) {
			
			if (OnError != null) {
				SSHServerErrorEventArgs args = new SSHServerErrorEventArgs(cancellationToken);
				// The code and description come from the SshException built by the caller, which
				// always uses -1 as the code.
				args._ErrorCode = ce.GetCode();
				args._Description = ce.GetDescription();
				// Any exception from an OnError handler is swallowed here. Reporting an error can
				// therefore never throw into the Fire method that is already handling one.
				try {
					// The loop does not check the cancellation token, so a cancelled operation
					// still reaches every OnError subscriber.
					foreach(AsyncEventHandler<SSHServerErrorEventArgs> handler in OnError.GetInvocationList()) {
						await InvokeHandler(() => handler(this, args));
					}
				} catch (Exception) {
					// squelch
				}
			}
		}
		#endregion

		
			#region InvokeThrough Property
            /// <summary>
            ///     If set to a valid Control, all event calls are synchronized through it.
            /// </summary>
            /// <remarks>
            /// Sometimes you will want to handle the callbacks received by this component
            /// in the thread of a specific object (for example if you want to show
            /// progress information on a form). To do this you can set this property 
            /// to an instance of the control that should be used to make the call.
            /// </remarks>
            [DefaultValue(null)]
            [Description("If set to a valid Control, all event calls are synchronized through it.")]
            [Browsable(true)]
            public SynchronizationContext InvokeThrough {
				get {
					return invoker;
				}
				set
				{
					// The value is read on every handler call. Changing it while events are
					// running affects the next handler that is invoked.
					invoker = value;
				}
			}
			private SynchronizationContext invoker;

		/// <summary>
		/// Runs one event handler, on the InvokeThrough context when one is set and it is not the
		/// current context, otherwise inline on the calling thread. The returned task completes
		/// only when the handler's own task completes, so callers see the handler's full
		/// asynchronous run and any exception it throws.
		/// </summary>
		private async Task InvokeHandler(Func<Task> invoke) {

			// The second test avoids posting to the context the caller already runs on. Posting
			// there and then awaiting the result from that same context could block that context
			// while the handler waits to run on it.
			if (invoker != null && invoker !=SynchronizationContext.Current) {
				// The source's result is the handler's Task, not its outcome.
				// RunContinuationsAsynchronously keeps the awaiting continuation off the invoker's
				// thread when TrySetResult runs inside the posted callback.
				TaskCompletionSource<Task> posted = new TaskCompletionSource<Task>(TaskCreationOptions.RunContinuationsAsynchronously);

				invoker.Post(state => {
					try {
						// invoke() is called on the invoker's thread. Only the synchronous start
						// of the handler happens inside this try. An exception thrown before the
						// handler's first await goes to the catch. A later fault is carried by the
						// returned task.
						posted.TrySetResult(invoke());
					} catch (Exception e) {
						posted.TrySetException(e);
					}
				}, null);

				// The outer await waits until the posted callback has started the handler. The
				// inner await waits for the handler's task itself. Dropping either await would let
				// the event loop move to the next handler while this one is still running.
				await await posted.Task;
				return;
			}
			// Direct path: no context switch. The handler runs on whatever thread raised the
			// event.
			await invoke();
		}
		#endregion
		#region Concurrency
		/// <summary>
		///     Gets or sets an object that can be used to synchronize access to this component.
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[Browsable(false)]
		[Description("Gets or sets an object that can be used to synchronize access to this component.")]
		public Object SyncRoot { 
			// SyncRoot is passed straight to the session without objLock or a disposed check, so
			// it works on a disposed instance as long as obj is non-null.
			get { return obj.GetSyncRoot(); } set { obj.SetSyncRoot(value); }
		}
		#endregion		

	}

}
