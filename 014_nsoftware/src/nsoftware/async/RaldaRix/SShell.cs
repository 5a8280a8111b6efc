/*
 * Exposes a ShellSession as an asynchronous, designer-friendly component. The constructor builds
 * the session around a SyncGate tied to objLock, applies connection defaults and settles
 * licensing. Every public operation then follows one pattern: a disposed check, RTKCheck, optional
 * lock entry, a per-call cancellation token placed on the session, one awaited session call, and
 * translation of SshException into RaldaRixException unless a TaskCanceledException is in the
 * chain. Properties forward to session getters and setters with the same translation. The Fire
 * methods run each subscribed async handler in turn inside objLock's event section, optionally
 * posted through InvokeThrough, and pass handler failures back to the session with SetEventError.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using FileTransfer;

namespace nsoftware.@async.RaldaRix {

    /// <summary>
    /// LicenseManager.Validate, called from the constructor, uses the provider named in the
    /// LicenseProvider attribute. The component itself is passed as the first argument when the
    /// ShellSession is built.
    /// </summary>
    [DefaultEvent("OnStdout")]
    [LicenseProvider(typeof(SShellExtraValues))]
    public class SShell : Component, ISessionEvents, IAsyncComponent {

        /// <summary>
        /// Session that every property and operation delegates to; it is assigned only in the
        /// constructor. If the ShellSession constructor throws SshException, the catch there leaves
        /// this null, and every public operation then throws ObjectDisposedException through its
        /// localObj check.
        /// </summary>
        private ShellSession obj;
        /// <summary>
        /// Gate built on objLock and handed to the session; its Owner is set only after the session
        /// exists, because the session constructor needs the gate first.
        /// </summary>
        private SyncGate syncObj;
        /// <summary>
        /// Set by Dispose. Each operation checks it before starting and again in its finally block,
        /// where it skips resetting the cancellation token on a disposed session.
        /// </summary>
        private bool disposed;
        /// <summary>
        /// Runtime key. It comes from the constructor argument or the RuntimeLicense setter, or is
        /// filled in lazily by the RuntimeLicense getter. It is passed to RTKCheck, GetLicenseInfo
        /// and EnableFips.
        /// </summary>
        private string rtk;
        /// <summary>
        /// Becomes true once RTKCheck succeeds or the process is runtime-licensed. After that,
        /// RTKCheck does nothing, so the license helper is consulted at most once per successful
        /// check.
        /// </summary>
        private bool rtk_pass;
        /// <summary>
        /// License returned by LicenseManager.Validate in the constructor's final branch; MyDispose
        /// disposes it and clears it. It stays null on every other branch.
        /// </summary>
        private License lob = null;
        /// <summary>
        /// Backing field for InvokeThrough; while null, InvokeHandler runs each handler directly on
        /// the caller's context.
        /// </summary>
        private SynchronizationContext invoker = null;

        /// <summary>
        /// Returns httpCtx when it is set, otherwise GetHttpContextBase's result; any exception
        /// becomes null. The constructor uses a non-null result to choose the runtime-context
        /// licensing branch.
        /// </summary>
        private static object GetHttpContext() {
            try {
                return httpCtx ?? GetHttpContextBase();
            } catch {
                return null;
            }
        }

        private static object GetHttpContextBase()
        {
			return null;
        }

        /// <summary>
        /// Walks the InnerException chain and rethrows the first TaskCanceledException it finds, so
        /// the caller sees the cancellation itself instead of a RaldaRixException. Example:
        /// SshException wrapping AggregateException wrapping TaskCanceledException surfaces as that
        /// TaskCanceledException. It returns normally when no match exists, and the caller then
        /// wraps the original error. A plain OperationCanceledException is not matched by the is
        /// test.
        /// </summary>
        private void CheckCancelException(Exception e)
        {
            while (e != null)
            {
                if (e is TaskCanceledException)
                {
                    throw e;
                }
                e = e.InnerException;
            }
        }

        /// <summary>
        /// Static key shared by all SShell instances, passed to LockContext and UnlockContext so
        /// that the same object unlocks the license context it locked.
        /// </summary>
        static private readonly object licenseManagerLock = new object();

        /// <summary>
        /// Chains to the full constructor with no container and no key, so licensing falls through
        /// to the runtime check, the HTTP-context branch or LicenseManager.Validate.
        /// </summary>
        public SShell() :
            this((IContainer)null, (string)null) {}

        public SShell(string rtk) :
                 this((IContainer)null, rtk) {}

        public SShell(IContainer container) :
                    this(container, (string)null) {}

        private readonly AsyncLock objLock = new AsyncLock();

        /// <summary>
        /// Registers with the container first, then builds the session and applies defaults, then
        /// resolves licensing through a chain in which the first matching branch wins.
        /// </summary>
        public SShell(IContainer container, string rtk) {
            // Adding to a container means disposing the container also reaches Dispose on this
            // component.
            if (container != null) container.Add(this);

            try {
                // The gate and the session share objLock, so operations entering through
                // TryEnterAsync and events entering through EnterEvent coordinate on one lock.
                syncObj = new SyncGate(objLock);
                obj = new ShellSession(this, syncObj);
                syncObj.Owner = obj;

                // These setters run in order, and the values match the DefaultValue attributes on
                // the public properties (for example port 22, timeout 0, and empty host, user and
                // password). An SshException from any setter skips all later ones without an error
                // reaching the caller.
                obj.SetProductName(@"RaldaRix");
                obj.SetBuildNumber(@"9786");
                obj.SetLocalPort(0);
                obj.SetGssapiMode(2);
                obj.SetCompressionAlgorithms(@"none,zlib");
                obj.SetEncryptionAlgorithms(@"aes256-ctr,aes192-ctr,aes128-ctr,3des-ctr,aes256-gcm@openssh.com,aes128-gcm@openssh.com,chacha20-poly1305@openssh.com");
                obj.SetHost(@"");
                obj.SetPassword(@"");
                obj.SetPort(22);
                obj.SetUsername(@"");
                obj.SetTimeout(0);
            }
            catch (SshException) {
            }

            // Licensing order: a process-wide runtime license; then an explicit key; then an HTTP
            // context combined with Runtime usage mode; then ordinary LicenseManager validation.
            if (LicenseChecker.IsRuntimeLicensed()) {
                this.rtk_pass = true;
            }
            else if (rtk != null) {
                // With an explicit key the check runs immediately, so a failing key makes the
                // constructor throw even though the component was already added to the container.
                this.rtk = rtk;
                RTKCheck();
            }
            else if (GetHttpContext() != null && LicenseManager.CurrentContext.UsageMode == LicenseUsageMode.Runtime) {
                // Locking on the LicenseManager type object serializes this swap of CurrentContext
                // with any other code that locks the same object.
                lock (typeof(LicenseManager))
                {
                    // The previous context is saved so the finally block can restore it even if
                    // validation throws.
                    LicenseContext savedLicenseContext = LicenseManager.CurrentContext;
                    try
                    {
                        LicenseManager.CurrentContext = new RuntimeLicenseContext();
                        // While locked with licenseManagerLock, LicenseManager refuses changes to
                        // CurrentContext from other callers until UnlockContext is called with the
                        // same object.
                        LicenseManager.LockContext(licenseManagerLock);
                        // The returned License is discarded on this branch, and any exception is
                        // swallowed by the empty catch, so lob stays null.
                        LicenseManager.Validate(typeof(SShell), this);
                    }
                    catch (Exception)
                    {

                    }
                    finally
                    {
                        // Unlock comes before restoring CurrentContext, because assigning
                        // CurrentContext while it is locked would fail.
                        LicenseManager.UnlockContext(licenseManagerLock);
                        LicenseManager.CurrentContext = savedLicenseContext;
                    }
                }
            }
            else {
                // LicenseManager.Validate throws when no valid license is granted, so construction
                // fails on this branch. Otherwise the License is kept in lob until MyDispose.
                this.lob = LicenseManager.Validate(typeof(SShell), this);
            }

        }

        /// <summary>
        /// The getter always returns a fixed product string, and the setter discards its value. The
        /// property exists so the designer can show it with its type editor.
        /// </summary>
        [DefaultValue("RaldaRix 2026 - www.nsoftware.com")]
        [Editor("nsoftware.async.RaldaRix.AboutSShellTypeEditor, nsoftware.RaldaRix.Design, Version=26.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        [Description("Information about the component. Click to visit the product web page.")]
        [ParenthesizePropertyName(true)]
        public string About {
              get { return "RaldaRix 2026 [Build 9786]"; } set { }
        }

        /// <summary>
        /// The getter returns a non-empty key as is. Otherwise it asks LicenseHelper, stores the
        /// result in the field, and returns an empty string if the result is still null. Setting
        /// null or an empty string changes nothing. Setting "-" first stores "-" and then clears
        /// the key, so the next read queries LicenseHelper again.
        /// </summary>
        [DefaultValue("")]
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        [Description("Runtime license key (derived automatically from the development license).")]
        [Category("SShell")]
        public string RuntimeLicense{
            get { 
                if (rtk != null && rtk.Length > 0) return rtk;
                
                try {
                    int err = 0;
                    // The error code written into err is not inspected, and any exception from the
                    // helper is swallowed, so this getter does not throw from that call.
                    rtk = LicenseHelper.GetRuntimeLicense(63, typeof(SShell), ref err);
                }
                catch {}

                return rtk ?? ""; 
            }
            set { 
                if (value != null && value.Length > 0) rtk = value;

                if (value == "-") {
                    rtk = null;
                }
            }
        }

        /// <summary>
        /// Runs the key check only until it first succeeds. If CheckRuntimeLicense throws, rtk_pass
        /// stays false and the exception reaches the caller of the public operation, so every later
        /// operation repeats the check.
        /// </summary>
        private void RTKCheck()
        {
            if (!this.rtk_pass) {
                LicenseHelper.CheckRuntimeLicense(63, typeof(SShell), rtk);
                this.rtk_pass = true;
            }
        }

        /// <summary>
        /// Releases the license first and clears it, so a repeated call skips it. It then disposes
        /// the session but leaves obj assigned.
        /// </summary>
        void MyDispose(){
            if (lob != null){
                lob.Dispose();
                lob = null;
            }

            if (obj != null)
                obj.Dispose();
        }

        /// <summary>
        /// The finally block runs base.Dispose even when MyDispose throws; in that case disposed
        /// stays false and the exception propagates after the base call. Once disposed is true,
        /// public operations throw ObjectDisposedException.
        /// </summary>
        protected override void Dispose(bool disposing) {
            try
            {
                MyDispose();

                if (!disposed)
                {
                    disposed = true;
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        /// <summary> Fired immediately after a connection completes (or fails). </summary>
        [Description("Fired immediately after a connection completes (or fails).")]
        public event AsyncEventHandler<SShellConnectedEventArgs> OnConnected;
        /// <summary>
        /// Raises OnConnected. With no subscribers it returns before building arguments. Otherwise
        /// it fills args carrying the call's token and the session charset, enters objLock's event
        /// section, and awaits each handler in subscription order. Any exception, including a
        /// cancellation detected between handlers, is wrapped as an SshException with code -1,
        /// reported to OnError subscribers, and then stored on the session with SetEventError
        /// instead of propagating.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public async Task FireConnected(int statusCode, string description, CancellationToken cancellationToken) {

            if (OnConnected == null)
            {
                return;
            }

            // The args carry the caller's token so handlers can observe it, and the loop below
            // checks it before each handler.
            SShellConnectedEventArgs e = new SShellConnectedEventArgs(cancellationToken);
            e.Charset = obj.GetCharset();

            e._StatusCode = statusCode;
            e._Description = description;

            // Entered before the first handler runs and left in the finally block, so the event
            // section is released on success, on error and on the early return.
            objLock.EnterEvent();
            try{
                var invocationList = OnConnected.GetInvocationList();
                for (int i = 0; i < invocationList.Length; ++i) {
                    var handler = ((AsyncEventHandler<SShellConnectedEventArgs>)invocationList[i]);
                    // Cancellation stops the remaining handlers. The OperationCanceledException it
                    // throws is caught below like any handler failure, so the caller of this
                    // method does not see it.
                    e.CancellationToken.ThrowIfCancellationRequested();
                    // The lambda captures handler and e; InvokeHandler decides whether the handler
                    // runs inline or is posted to InvokeThrough.
                    await InvokeHandler(() => handler(this, e));
                }           
            }
            catch (Exception ex) {
                // Handler failures always get code -1, and the message is prefixed with the event
                // name, for example a handler throwing "boom" yields "An unhandled error occurred
                // in the Connected event handler: boom".
                var ce = new SshException(ex, -1, "An unhandled error occurred in the Connected event handler: " + ex.Message);
                // OnError subscribers hear about the failure first; the session then receives the
                // same exception through SetEventError.
                await ReportEventError(ce, cancellationToken);
                obj.SetEventError(ce);
                return;
            }
            finally {
                objLock.ExitEvent();
            }
        }
        /// <summary> Fired to indicate changes in the connection state. </summary>
        [Description("Fired to indicate changes in the connection state.")]
        public event AsyncEventHandler<SShellConnectionStatusEventArgs> OnConnectionStatus;
        /// <summary>
        /// Raises OnConnectionStatus following the same sequence as FireConnected: early return
        /// without subscribers, args with token and charset, ordered awaited handlers inside the
        /// event section, and failures reported to OnError and then stored with SetEventError.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public async Task FireConnectionStatus(string connectionEvent, int statusCode, string description, CancellationToken cancellationToken) {

            if (OnConnectionStatus == null)
            {
                return;
            }

            SShellConnectionStatusEventArgs e = new SShellConnectionStatusEventArgs(cancellationToken);
            e.Charset = obj.GetCharset();

            // The connection event name, status code and description are copied into the args
            // unchanged.
            e._ConnectionEvent = connectionEvent;
            e._StatusCode = statusCode;
            e._Description = description;

            objLock.EnterEvent();
            try{
                var invocationList = OnConnectionStatus.GetInvocationList();
                for (int i = 0; i < invocationList.Length; ++i) {
                    var handler = ((AsyncEventHandler<SShellConnectionStatusEventArgs>)invocationList[i]);
                    e.CancellationToken.ThrowIfCancellationRequested();
                    await InvokeHandler(() => handler(this, e));
                }           
            }
            catch (Exception ex) {
                var ce = new SshException(ex, -1, "An unhandled error occurred in the ConnectionStatus event handler: " + ex.Message);
                await ReportEventError(ce, cancellationToken);
                obj.SetEventError(ce);
                return;
            }
            finally {
                objLock.ExitEvent();
            }
        }
        /// <summary> Fired when a connection is closed. </summary>
        [Description("Fired when a connection is closed.")]
        public event AsyncEventHandler<SShellDisconnectedEventArgs> OnDisconnected;
        /// <summary>
        /// Raises OnDisconnected with the status code and description, using the same handler loop,
        /// event section and failure reporting as FireConnected.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public async Task FireDisconnected(int statusCode, string description, CancellationToken cancellationToken) {

            if (OnDisconnected == null)
            {
                return;
            }

            SShellDisconnectedEventArgs e = new SShellDisconnectedEventArgs(cancellationToken);
            e.Charset = obj.GetCharset();

            e._StatusCode = statusCode;
            e._Description = description;

            objLock.EnterEvent();
            try{
                var invocationList = OnDisconnected.GetInvocationList();
                for (int i = 0; i < invocationList.Length; ++i) {
                    var handler = ((AsyncEventHandler<SShellDisconnectedEventArgs>)invocationList[i]);
                    e.CancellationToken.ThrowIfCancellationRequested();
                    await InvokeHandler(() => handler(this, e));
                }           
            }
            catch (Exception ex) {
                var ce = new SshException(ex, -1, "An unhandled error occurred in the Disconnected event handler: " + ex.Message);
                await ReportEventError(ce, cancellationToken);
                obj.SetEventError(ce);
                return;
            }
            finally {
                objLock.ExitEvent();
            }
        }
        /// <summary> Fired when information is available about errors during data delivery. </summary>
        [Description("Fired when information is available about errors during data delivery.")]
        public event AsyncEventHandler<SShellErrorEventArgs> OnError;
        /// <summary>
        /// Raises OnError. It differs from the other Fire methods in one step: a failing handler is
        /// not passed to ReportEventError, which would invoke these same OnError handlers again.
        /// The failure only goes to SetEventError.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public async Task FireError(int errorCode, string description, CancellationToken cancellationToken) {

            if (OnError == null)
            {
                return;
            }

            SShellErrorEventArgs e = new SShellErrorEventArgs(cancellationToken);
            e.Charset = obj.GetCharset();

            e._ErrorCode = errorCode;
            e._Description = description;

            objLock.EnterEvent();
            try{
                var invocationList = OnError.GetInvocationList();
                for (int i = 0; i < invocationList.Length; ++i) {
                    var handler = ((AsyncEventHandler<SShellErrorEventArgs>)invocationList[i]);
                    e.CancellationToken.ThrowIfCancellationRequested();
                    await InvokeHandler(() => handler(this, e));
                }           
            }
            catch (Exception ex) {
                // Code -1 and the event-name prefix match the other Fire methods, but no
                // ReportEventError call precedes SetEventError here.
                var ce = new SshException(ex, -1, "An unhandled error occurred in the Error event handler: " + ex.Message);
                obj.SetEventError(ce);
                return;
            }
            finally {
                objLock.ExitEvent();
            }
        }
        /// <summary> Fired once for each log message. </summary>
        [Description("Fired once for each log message.")]
        public event AsyncEventHandler<SShellLogEventArgs> OnLog;
        /// <summary>
        /// Raises OnLog with level, message and log type; otherwise identical to FireConnected,
        /// including the handler loop and the error path.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public async Task FireLog(int logLevel, string message, string logType, CancellationToken cancellationToken) {

            if (OnLog == null)
            {
                return;
            }

            SShellLogEventArgs e = new SShellLogEventArgs(cancellationToken);
            e.Charset = obj.GetCharset();

            e._LogLevel = logLevel;
            e._Message = message;
            e._LogType = logType;

            objLock.EnterEvent();
            try{
                var invocationList = OnLog.GetInvocationList();
                for (int i = 0; i < invocationList.Length; ++i) {
                    var handler = ((AsyncEventHandler<SShellLogEventArgs>)invocationList[i]);
                    e.CancellationToken.ThrowIfCancellationRequested();
                    await InvokeHandler(() => handler(this, e));
                }           
            }
            catch (Exception ex) {
                var ce = new SshException(ex, -1, "An unhandled error occurred in the Log event handler: " + ex.Message);
                await ReportEventError(ce, cancellationToken);
                obj.SetEventError(ce);
                return;
            }
            finally {
                objLock.ExitEvent();
            }
        }
        /// <summary> Fired when the component is doing a custom authentication. </summary>
        [Description("Fired when the component is doing a custom authentication.")]
        public event AsyncEventHandler<SShellSSHCustomAuthEventArgs> OnSSHCustomAuth;
        /// <summary>
        /// Raises OnSSHCustomAuth. packet is a single-element in/out slot: element 0 seeds the args
        /// and receives whatever the args hold after the handlers, so a handler can replace it. The
        /// array must have at least one element.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public async Task FireSSHCustomAuth(string[] packet, CancellationToken cancellationToken) {

            if (OnSSHCustomAuth == null)
            {
                return;
            }

            SShellSSHCustomAuthEventArgs e = new SShellSSHCustomAuthEventArgs(cancellationToken);
            e.Charset = obj.GetCharset();

            // Reading packet[0] happens before the event section is entered, so an empty array
            // throws IndexOutOfRangeException without touching objLock.
            e._Packet = packet[0];

            objLock.EnterEvent();
            try{
                var invocationList = OnSSHCustomAuth.GetInvocationList();
                for (int i = 0; i < invocationList.Length; ++i) {
                    var handler = ((AsyncEventHandler<SShellSSHCustomAuthEventArgs>)invocationList[i]);
                    e.CancellationToken.ThrowIfCancellationRequested();
                    await InvokeHandler(() => handler(this, e));
                }           
            }
            catch (Exception ex) {
                var ce = new SshException(ex, -1, "An unhandled error occurred in the SSHCustomAuth event handler: " + ex.Message);
                await ReportEventError(ce, cancellationToken);
                // There is no return after SetEventError, unlike the void-result Fire methods, so
                // the write-back below still runs after a handler failure.
                obj.SetEventError(ce);
            }
            finally {
                objLock.ExitEvent();
            }

            // Copies the possibly modified value back after the event section has been left. If
            // the first handler throws before changing it, the original value is written back.
            packet[0] = e._Packet;
        }
        /// <summary> Fired when the component receives a request for user input from the server. </summary>
        [Description("Fired when the component receives a request for user input from the server.")]
        public event AsyncEventHandler<SShellSSHKeyboardInteractiveEventArgs> OnSSHKeyboardInteractive;
        /// <summary>
        /// Raises OnSSHKeyboardInteractive. response is a single-element in/out slot whose element
        /// 0 is passed in and overwritten with the args' value afterwards. name, instructions,
        /// prompt and echoResponse are inputs only.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public async Task FireSSHKeyboardInteractive(string name, string instructions, string prompt, string[] response, bool echoResponse, CancellationToken cancellationToken) {

            if (OnSSHKeyboardInteractive == null)
            {
                return;
            }

            SShellSSHKeyboardInteractiveEventArgs e = new SShellSSHKeyboardInteractiveEventArgs(cancellationToken);
            e.Charset = obj.GetCharset();

            e._Name = name;
            e._Instructions = instructions;
            e._Prompt = prompt;
            // response must contain at least one element; an empty array throws before any handler
            // runs.
            e._Response = response[0];
            e._EchoResponse = echoResponse;

            objLock.EnterEvent();
            try{
                var invocationList = OnSSHKeyboardInteractive.GetInvocationList();
                for (int i = 0; i < invocationList.Length; ++i) {
                    var handler = ((AsyncEventHandler<SShellSSHKeyboardInteractiveEventArgs>)invocationList[i]);
                    e.CancellationToken.ThrowIfCancellationRequested();
                    await InvokeHandler(() => handler(this, e));
                }           
            }
            catch (Exception ex) {
                var ce = new SshException(ex, -1, "An unhandled error occurred in the SSHKeyboardInteractive event handler: " + ex.Message);
                await ReportEventError(ce, cancellationToken);
                // The catch does not return, so the response is written back after a failure too,
                // carrying any value a handler set before throwing.
                obj.SetEventError(ce);
            }
            finally {
                objLock.ExitEvent();
            }

            response[0] = e._Response;
        }
        /// <summary> Fired after the server presents its public key to the client. </summary>
        [Description("Fired after the server presents its public key to the client.")]
        public event AsyncEventHandler<SShellSSHServerAuthenticationEventArgs> OnSSHServerAuthentication;
        /// <summary>
        /// Raises OnSSHServerAuthentication. accept is a single-element in/out slot: element 0
        /// seeds the args, and after all handlers the args' value is written back. hostKey is
        /// stored in the args by reference, not copied.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public async Task FireSSHServerAuthentication(byte[] hostKey, string fingerprint, string keyAlgorithm, string certSubject, string certIssuer, string status, bool[] accept, CancellationToken cancellationToken) {

            if (OnSSHServerAuthentication == null)
            {
                return;
            }

            SShellSSHServerAuthenticationEventArgs e = new SShellSSHServerAuthenticationEventArgs(cancellationToken);
            e.Charset = obj.GetCharset();

            e._HostKeyB = hostKey;
            e._Fingerprint = fingerprint;
            e._KeyAlgorithm = keyAlgorithm;
            e._CertSubject = certSubject;
            e._CertIssuer = certIssuer;
            e._Status = status;
            // Seeds the decision from the caller. Example: accept[0] is false, a handler sets the
            // args to accept, and after the loop accept[0] becomes true.
            e._Accept = accept[0];

            objLock.EnterEvent();
            try{
                var invocationList = OnSSHServerAuthentication.GetInvocationList();
                for (int i = 0; i < invocationList.Length; ++i) {
                    var handler = ((AsyncEventHandler<SShellSSHServerAuthenticationEventArgs>)invocationList[i]);
                    e.CancellationToken.ThrowIfCancellationRequested();
                    await InvokeHandler(() => handler(this, e));
                }           
            }
            catch (Exception ex) {
                var ce = new SshException(ex, -1, "An unhandled error occurred in the SSHServerAuthentication event handler: " + ex.Message);
                await ReportEventError(ce, cancellationToken);
                // No return follows, so the write-back below runs even when a handler threw,
                // carrying whatever decision was set before the failure.
                obj.SetEventError(ce);
            }
            finally {
                objLock.ExitEvent();
            }

            // Written after ExitEvent has run in the finally block, so the caller's array is
            // updated outside the event section.
            accept[0] = e._Accept;
        }
        /// <summary> Fired to track the progress of the secure connection. </summary>
        [Description("Fired to track the progress of the secure connection.")]
        public event AsyncEventHandler<SShellSSHStatusEventArgs> OnSSHStatus;
        /// <summary>
        /// Raises OnSSHStatus with a single message, using the same handler loop, event section and
        /// error path as FireConnected.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public async Task FireSSHStatus(string message, CancellationToken cancellationToken) {

            if (OnSSHStatus == null)
            {
                return;
            }

            SShellSSHStatusEventArgs e = new SShellSSHStatusEventArgs(cancellationToken);
            e.Charset = obj.GetCharset();

            e._Message = message;

            objLock.EnterEvent();
            try{
                var invocationList = OnSSHStatus.GetInvocationList();
                for (int i = 0; i < invocationList.Length; ++i) {
                    var handler = ((AsyncEventHandler<SShellSSHStatusEventArgs>)invocationList[i]);
                    e.CancellationToken.ThrowIfCancellationRequested();
                    await InvokeHandler(() => handler(this, e));
                }           
            }
            catch (Exception ex) {
                var ce = new SshException(ex, -1, "An unhandled error occurred in the SSHStatus event handler: " + ex.Message);
                await ReportEventError(ce, cancellationToken);
                obj.SetEventError(ce);
                return;
            }
            finally {
                objLock.ExitEvent();
            }
        }
        /// <summary> Fired when data (complete lines) come in through stderr. </summary>
        [Description("Fired when data (complete lines) come in through stderr.")]
        public event AsyncEventHandler<SShellStderrEventArgs> OnStderr;
        /// <summary>
        /// Raises OnStderr. The byte array is placed in the args by reference, so handlers see the
        /// same buffer the caller passed. Failures follow the FireConnected path.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public async Task FireStderr(byte[] text, CancellationToken cancellationToken) {

            if (OnStderr == null)
            {
                return;
            }

            SShellStderrEventArgs e = new SShellStderrEventArgs(cancellationToken);
            e.Charset = obj.GetCharset();

            e._TextB = text;

            objLock.EnterEvent();
            try{
                var invocationList = OnStderr.GetInvocationList();
                for (int i = 0; i < invocationList.Length; ++i) {
                    var handler = ((AsyncEventHandler<SShellStderrEventArgs>)invocationList[i]);
                    e.CancellationToken.ThrowIfCancellationRequested();
                    await InvokeHandler(() => handler(this, e));
                }           
            }
            catch (Exception ex) {
                var ce = new SshException(ex, -1, "An unhandled error occurred in the Stderr event handler: " + ex.Message);
                await ReportEventError(ce, cancellationToken);
                obj.SetEventError(ce);
                return;
            }
            finally {
                objLock.ExitEvent();
            }
        }
        /// <summary> Fired when data (complete lines) come in through stdout. </summary>
        [Description("Fired when data (complete lines) come in through stdout.")]
        public event AsyncEventHandler<SShellStdoutEventArgs> OnStdout;
        /// <summary>
        /// Raises OnStdout with the byte array held by reference in the args; the handler loop and
        /// error handling match FireStderr.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public async Task FireStdout(byte[] text, CancellationToken cancellationToken) {

            if (OnStdout == null)
            {
                return;
            }

            SShellStdoutEventArgs e = new SShellStdoutEventArgs(cancellationToken);
            e.Charset = obj.GetCharset();

            e._TextB = text;

            objLock.EnterEvent();
            try{
                var invocationList = OnStdout.GetInvocationList();
                for (int i = 0; i < invocationList.Length; ++i) {
                    var handler = ((AsyncEventHandler<SShellStdoutEventArgs>)invocationList[i]);
                    e.CancellationToken.ThrowIfCancellationRequested();
                    await InvokeHandler(() => handler(this, e));
                }           
            }
            catch (Exception ex) {
                var ce = new SshException(ex, -1, "An unhandled error occurred in the Stdout event handler: " + ex.Message);
                await ReportEventError(ce, cancellationToken);
                obj.SetEventError(ce);
                return;
            }
            finally {
                objLock.ExitEvent();
            }
        }

        /// <summary>
        /// Delivers a handler failure to OnError subscribers. It returns at once if there are none.
        /// It copies the exception's code and description into fresh args and awaits each handler
        /// through InvokeHandler.
        /// </summary>
        private async Task ReportEventError(SshException ce, CancellationToken cancellationToken)
        {
            if (OnError == null)
            {
              return;
            }

            var args = new SShellErrorEventArgs(cancellationToken);
            args._ErrorCode = ce.GetErrorCode();
            args._Description = ce.GetDescription();

            try
            {
                // Unlike the Fire methods, this loop does not check cancellation between handlers
                // and does not enter the event section; it is only called from inside Fire methods
                // that already hold it.
                var invocationList = OnError.GetInvocationList();
                for (int i = 0; i < invocationList.Length; ++i) {
                    var handler = ((AsyncEventHandler<SShellErrorEventArgs>)invocationList[i]);
                    await InvokeHandler(() => handler(this, args));
                }        
            } 
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// When set, InvokeHandler posts each handler to this context unless the event is already
        /// being raised on it. Setting null returns to direct invocation.
        /// </summary>
        [Browsable(true)]
        [DefaultValue(null)]
        [Description("If set to a valid Control, all event calls are synchronized through it.")]
        public SynchronizationContext InvokeThrough
        {
            get
            {
                return invoker;
            }
            set
            {
                invoker = value;
            }
        }

        /// <summary>
        /// Runs one handler and completes when the handler's task completes. If InvokeThrough names
        /// a different context than the current one, the handler is started there through Post;
        /// otherwise it is awaited directly.
        /// </summary>
        private async Task InvokeHandler(Func<Task> invoke)
        {
            // The context is read once, so a concurrent change to InvokeThrough cannot split the
            // comparison from the Post.
            var syncObj = invoker;
            // When the current context already is the target, the handler runs inline instead of
            // being queued onto the same context.
            if (syncObj != null && syncObj != SynchronizationContext.Current) {
                // RunContinuationsAsynchronously keeps the awaiting code from resuming inline
                // inside the posted callback on the target context.
                TaskCompletionSource<Task> posted = new TaskCompletionSource<Task>(TaskCreationOptions.RunContinuationsAsynchronously);
                syncObj.Post(_ =>
                {
                    try {
                        // invoke() only starts the handler; the result stored is the handler's
                        // Task, not its completion.
                        posted.TrySetResult(invoke());
                    }
                    catch (Exception ex) {
                        // Covers a handler that throws before returning a Task; the outer await
                        // then rethrows that exception to the Fire method.
                        posted.TrySetException(ex);
                    }
                }, null);
                // The first await waits until the callback has run on the target context and
                // yields the handler's Task; the second await waits for that handler to finish and
                // surfaces its exception.
                await await posted.Task;
                return;
            }

            await invoke();
        }

        /// <summary>
        /// Handlers return a Task, and the Fire methods await each one before starting the next, so
        /// subscribers run one at a time in subscription order.
        /// </summary>
        public delegate Task AsyncEventHandler<TEventArgs>(object sender, TEventArgs e);

        /// <summary>
        /// Both accessors forward to the session without the SshException translation used by the
        /// other properties.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Description("Gets or sets an object that can be used to synchronize access to this component.")]
        public object SyncRoot {
              get { return obj.GetSyncRoot(); }
              set { obj.SetSyncRoot(value); }
        }

        /// <summary>
        /// Queries the session on every read; there is no cached connection flag in this component.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Category("SShell")]
        [Description("Whether the component is connected.")]
        [DefaultValue(false)]
        [ReadOnly(true)]
        public bool Connected
        { 
            get 
            { 
                try {
                    return obj.IsConnected(); 
                }
                catch (SshException _ex) {
                    // Session errors are rewrapped with the component name, so callers only ever
                    // see RaldaRixException from properties.
                    throw new RaldaRixException(_ex, "SShell");
                }
            }
        }

        /// <summary>
        /// Returns the session's GetExitSignal result; a session error is rethrown as
        /// RaldaRixException naming SShell.
        /// </summary>
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Category("SShell")]
        [Description("This property includes the error message that is returned when any of the steps before command execution fail.")]
        [DefaultValue("")]
        [ReadOnly(true)]
        public string ErrorMessage
        { 
            get 
            { 
                try {
                    return obj.GetExitSignal(); 
                }
                catch (SshException _ex) {
                    throw new RaldaRixException(_ex, "SShell");
                }
            }
        }

        /// <summary>
        /// Read by designer serialization. It builds a Firewall wrapper through the property
        /// getter, so a session error during serialization surfaces as RaldaRixException.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        private bool ShouldSerializeFirewall() 
        { 
             return this.Firewall != null;
        }

        /// <summary>
        /// Each read wraps the session's FirewallSettings in a new Firewall object, or returns null
        /// when the session has none. Setting passes the unwrapped settings, and null clears them.
        /// </summary>
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        [Category("SShell")]
        [Description("A set of properties related to firewall access.")]
        public Firewall Firewall
        { 
            get 
            {
                try {
                    FirewallSettings retval__ = obj.GetFirewall();
                    return retval__ != null ? new Firewall(retval__) : null;
                }
                catch (SshException ex__) {
                    throw new RaldaRixException(ex__, "SShell");
                }
            }
            set 
            {
                try {
                    obj.SetFirewall(value != null ? value.Unwrap() : null);
                }
                catch (SshException ex__) {
                    throw new RaldaRixException(ex__, "SShell");
                }
            }
        }

        /// <summary>
        /// Forwards to the session's local host accessors; session errors become RaldaRixException
        /// naming SShell.
        /// </summary>
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Category("SShell")]
        [Description("The name of the local host or user-assigned IP interface through which connections are initiated or accepted.")]
        [DefaultValue("")]
        public string LocalHost
        { 
            get 
            { 
                try {
                    return obj.GetLocalHost(); 
                }
                catch (SshException _ex) {
                    throw new RaldaRixException(_ex, "SShell");
                }
            }
            set 
            { 
                try {
                    obj.SetLocalHost(value); 
                }
                catch (SshException _ex) {
                    throw new RaldaRixException(_ex, "SShell");
                }
            }
        }

        /// <summary>
        /// Forwards to the session's local port accessors. Its DefaultValue of 0 matches the value
        /// the constructor sets.
        /// </summary>
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Category("SShell")]
        [Description("The TCP port in the local host where the component binds.")]
        [DefaultValue(0)]
        public int LocalPort
        { 
            get 
            { 
                try {
                    return obj.GetLocalPort(); 
                }
                catch (SshException _ex) {
                    throw new RaldaRixException(_ex, "SShell");
                }
            }
            set 
            { 
                try {
                    obj.SetLocalPort(value); 
                }
                catch (SshException _ex) {
                    throw new RaldaRixException(_ex, "SShell");
                }
            }
        }

        /// <summary>
        /// Designer serialization check; it reads the property, so each call builds a new
        /// Certificate wrapper when the session has one.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        private bool ShouldSerializeSSHAcceptServerHostKey() 
        { 
             return this.SSHAcceptServerHostKey != null;
        }

        /// <summary>
        /// Backed by the session's GetCertificate and SetCertificate. Each read wraps the handle in
        /// a new Certificate; null on either side passes through as null.
        /// </summary>
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        [Category("SShell")]
        [Description("Instructs the component to accept the server host key that matches the supplied key.")]
        [Editor("nsoftware.async.RaldaRix.CertificateUITypeEditor, nsoftware.RaldaRix.Design, Version=26.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        public Certificate SSHAcceptServerHostKey
        { 
            get 
            {
                try {
                    CertificateHandle retval__ = obj.GetCertificate();
                    return retval__ != null ? new Certificate(retval__) : null;
                }
                catch (SshException ex__) {
                    throw new RaldaRixException(ex__, "SShell");
                }
            }
            set 
            {
                try {
                    obj.SetCertificate(value != null ? value.Unwrap() : null);
                }
                catch (SshException ex__) {
                    throw new RaldaRixException(ex__, "SShell");
                }
            }
        }

        /// <summary>
        /// Casts between the enum and the session's GssapiMode integer in both directions; this
        /// code performs no range check, so any integer the session holds is cast as is.
        /// </summary>
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Category("SShell")]
        [Description("The authentication method to be used with the component when calling SSHLogon .")]
        [DefaultValue(SShellSSHAuthModes.amPassword)]
        public SShellSSHAuthModes SSHAuthMode
        { 
            get 
            { 
                try {
                    return (SShellSSHAuthModes)obj.GetGssapiMode(); 
                }
                catch (SshException _ex) {
                    throw new RaldaRixException(_ex, "SShell");
                }
            }
            set 
            { 
                try {
                    obj.SetGssapiMode((int)value); 
                }
                catch (SshException _ex) {
                    throw new RaldaRixException(_ex, "SShell");
                }
            }
        }

        /// <summary>
        /// Designer serialization check for SSHCert; like the other ShouldSerialize methods, it
        /// goes through the public getter.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        private bool ShouldSerializeSSHCert() 
        { 
             return this.SSHCert != null;
        }

        /// <summary>
        /// Backed by the session's client certificate accessors. Reads return a new Certificate
        /// wrapper each time, and null clears the value.
        /// </summary>
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        [Category("SShell")]
        [Description("A certificate to be used for authenticating the SSHUser .")]
        [Editor("nsoftware.async.RaldaRix.CertificateUITypeEditor, nsoftware.RaldaRix.Design, Version=26.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        public Certificate SSHCert
        { 
            get 
            {
                try {
                    CertificateHandle retval__ = obj.GetClientCertificate();
                    return retval__ != null ? new Certificate(retval__) : null;
                }
                catch (SshException ex__) {
                    throw new RaldaRixException(ex__, "SShell");
                }
            }
            set 
            {
                try {
                    obj.SetClientCertificate(value != null ? value.Unwrap() : null);
                }
                catch (SshException ex__) {
                    throw new RaldaRixException(ex__, "SShell");
                }
            }
        }

        /// <summary>
        /// Forwards the comma-separated list unchanged; its default "none,zlib" matches the value
        /// set in the constructor.
        /// </summary>
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Category("SShell")]
        [Description("The comma-separated list containing all allowable compression algorithms.")]
        [DefaultValue("none,zlib")]
        public string SSHCompressionAlgorithms
        { 
            get 
            { 
                try {
                    return obj.GetCompressionAlgorithms(); 
                }
                catch (SshException _ex) {
                    throw new RaldaRixException(_ex, "SShell");
                }
            }
            set 
            { 
                try {
                    obj.SetCompressionAlgorithms(value); 
                }
                catch (SshException _ex) {
                    throw new RaldaRixException(_ex, "SShell");
                }
            }
        }

        /// <summary>
        /// Forwards the comma-separated list unchanged; the DefaultValue string matches the list
        /// the constructor sets.
        /// </summary>
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Category("SShell")]
        [Description("The comma-separated list containing all allowable encryption algorithms.")]
        [DefaultValue("aes256-ctr,aes192-ctr,aes128-ctr,3des-ctr,aes256-gcm@openssh.com,aes128-gcm@openssh.com,chacha20-poly1305@openssh.com")]
        public string SSHEncryptionAlgorithms
        { 
            get 
            { 
                try {
                    return obj.GetEncryptionAlgorithms(); 
                }
                catch (SshException _ex) {
                    throw new RaldaRixException(_ex, "SShell");
                }
            }
            set 
            { 
                try {
                    obj.SetEncryptionAlgorithms(value); 
                }
                catch (SshException _ex) {
                    throw new RaldaRixException(_ex, "SShell");
                }
            }
        }

        /// <summary>
        /// Forwards to the session's host accessors. SSHLogon does not read this property but
        /// passes its own host argument.
        /// </summary>
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Category("SShell")]
        [Description("The address of the Secure Shell (SSH) host.")]
        [DefaultValue("")]
        public string SSHHost
        { 
            get 
            { 
                try {
                    return obj.GetHost(); 
                }
                catch (SshException _ex) {
                    throw new RaldaRixException(_ex, "SShell");
                }
            }
            set 
            { 
                try {
                    obj.SetHost(value); 
                }
                catch (SshException _ex) {
                    throw new RaldaRixException(_ex, "SShell");
                }
            }
        }

        /// <summary>
        /// Forwards to the session's password accessors; the constructor initialises it to an empty
        /// string.
        /// </summary>
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Category("SShell")]
        [Description("The password for Secure Shell (SSH) password-based authentication.")]
        [DefaultValue("")]
        public string SSHPassword
        { 
            get 
            { 
                try {
                    return obj.GetPassword(); 
                }
                catch (SshException _ex) {
                    throw new RaldaRixException(_ex, "SShell");
                }
            }
            set 
            { 
                try {
                    obj.SetPassword(value); 
                }
                catch (SshException _ex) {
                    throw new RaldaRixException(_ex, "SShell");
                }
            }
        }

        /// <summary>
        /// Forwards to the session's port accessors; 22 is set by the constructor and matches the
        /// DefaultValue attribute.
        /// </summary>
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Category("SShell")]
        [Description("The port on the Secure Shell (SSH) server where the SSH service is running; by default, 22.")]
        [DefaultValue(22)]
        public int SSHPort
        { 
            get 
            { 
                try {
                    return obj.GetPort(); 
                }
                catch (SshException _ex) {
                    throw new RaldaRixException(_ex, "SShell");
                }
            }
            set 
            { 
                try {
                    obj.SetPort(value); 
                }
                catch (SshException _ex) {
                    throw new RaldaRixException(_ex, "SShell");
                }
            }
        }

        /// <summary>
        /// Forwards to the session's username accessors; the constructor initialises it to an empty
        /// string.
        /// </summary>
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Category("SShell")]
        [Description("The username for Secure Shell (SSH) authentication.")]
        [DefaultValue("")]
        public string SSHUser
        { 
            get 
            { 
                try {
                    return obj.GetUsername(); 
                }
                catch (SshException _ex) {
                    throw new RaldaRixException(_ex, "SShell");
                }
            }
            set 
            { 
                try {
                    obj.SetUsername(value); 
                }
                catch (SshException _ex) {
                    throw new RaldaRixException(_ex, "SShell");
                }
            }
        }

        /// <summary>
        /// Forwards to the session's timeout accessors; the constructor sets 0, matching the
        /// DefaultValue attribute.
        /// </summary>
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Category("SShell")]
        [Description("This property specifies the timeout for the component.")]
        [DefaultValue(0)]
        public int Timeout
        { 
            get 
            { 
                try {
                    return obj.GetTimeout(); 
                }
                catch (SshException _ex) {
                    throw new RaldaRixException(_ex, "SShell");
                }
            }
            set 
            { 
                try {
                    obj.SetTimeout(value); 
                }
                catch (SshException _ex) {
                    throw new RaldaRixException(_ex, "SShell");
                }
            }
        }

        /// <summary>
        /// The overload without a token passes CancellationToken.None, so the session's token is
        /// set to None for the duration of the call.
        /// </summary>
        public Task<string> Config(string configurationString)
        {
            return Config(configurationString, CancellationToken.None);
        }
        /// <summary>
        /// Answers four exact, case-sensitive keys locally, before RTKCheck and before any locking:
        /// NodeID, BuildInfo, MajorVersion and LicenseInfo. Every other string goes to the
        /// session's ConfigAsync under the standard operation pattern.
        /// </summary>
        public async Task<string> Config(string configurationString, CancellationToken cancellationToken)
        {
            // Checked before the snapshot, so a disposed component fails fast even if obj is still
            // assigned.
            if (disposed)
            {
                throw new ObjectDisposedException("SShell");
            }

            // The field is copied once, so the whole call, including the finally block, works on
            // the same session instance.
            var localObj = obj;
            if (localObj == null)
            {
                throw new ObjectDisposedException("SShell");
            }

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

            if (configurationString == "LicenseInfo")
            {
                // Uses the current key, which may be null if the RuntimeLicense getter has never
                // run.
                return LicenseHelper.GetLicenseInfo(63, typeof(SShell), rtk, "");
            }

            // Matches case-insensitively after trimming and requires an '=' past the first
            // character. Example: "  usefipscompliantapi=true" enables FIPS and is then still
            // forwarded to ConfigAsync below.
            if (configurationString != null && configurationString.Trim().StartsWith("UseFIPSCompliantAPI", StringComparison.CurrentCultureIgnoreCase) && configurationString.IndexOf('=') > 0)
            {
                LicenseHelper.EnableFips(rtk);
            }

            // Placed after the local answers, so those four keys work even when the key check
            // would fail.
            RTKCheck();

            // Waits for objLock, honouring the token. When it reports false, the call still goes
            // ahead, but it skips MarkEntered and the token assignment, and Exit receives false.
            bool entered = await objLock.TryEnterAsync(cancellationToken);
            if (entered) {
                // Called only after a successful entry, so MarkEntered and the later Exit(true)
                // stay paired.
                objLock.MarkEntered();
            }

            try {

                if (entered)
                {
                    // The session observes this call's token only while the lock is held. Without
                    // entry, whatever token the session already holds is left in place.
                    localObj.SetCancellationToken(cancellationToken);
                }

                return await localObj.ConfigAsync(configurationString);
            }
            catch (SshException __ex) {
                // A cancellation anywhere in the exception chain escapes as TaskCanceledException;
                // any other SshException is rewrapped as RaldaRixException naming SShell.
                // Exceptions that are not SshException pass through unwrapped.
                CheckCancelException(__ex);
                throw new RaldaRixException(__ex, "SShell");
            }
            finally {
                // The session's token is reset to None so a later call cannot be cancelled by this
                // call's token. This is skipped after disposal, when the session has already been
                // disposed.
                if (entered && !disposed) {
                    localObj.SetCancellationToken(CancellationToken.None);
                }

                // Always called, with entered telling objLock whether this call actually holds it.
                objLock.Exit(entered);
            }
        }

        /// <summary>
        /// The overload without a token forwards CancellationToken.None.
        /// </summary>
        public Task Connect()
        {
            return Connect(CancellationToken.None);
        }
        /// <summary>
        /// Delegates to the session's ReceiveLoopAsync under the standard pattern, so the returned
        /// task completes when that session call completes.
        /// </summary>
        public async Task Connect(CancellationToken cancellationToken)
        {
            if (disposed)
            {
                throw new ObjectDisposedException("SShell");
            }

            var localObj = obj;
            if (localObj == null)
            {
                throw new ObjectDisposedException("SShell");
            }

            RTKCheck();

            bool entered = await objLock.TryEnterAsync(cancellationToken);
            if (entered) {
                objLock.MarkEntered();
            }

            try {
                if (entered)
                {
                    localObj.SetCancellationToken(cancellationToken);
                }

                await localObj.ReceiveLoopAsync();
            }
            catch (SshException __ex) {
                CheckCancelException(__ex);
                throw new RaldaRixException(__ex, "SShell");
            }
            finally {
                if (entered && !disposed) {
                    localObj.SetCancellationToken(CancellationToken.None);
                }

                objLock.Exit(entered);
            }
        }

        /// <summary>
        /// The overload without a token forwards CancellationToken.None.
        /// </summary>
        public Task<byte[]> DecodePacket(string encodedPacket)
        {
            return DecodePacket(encodedPacket, CancellationToken.None);
        }
        /// <summary>
        /// Returns the bytes produced by the session's DecodePacketAsync for the given string, with
        /// the standard disposal, key, lock and error handling.
        /// </summary>
        public async Task<byte[]> DecodePacket(string encodedPacket, CancellationToken cancellationToken)
        {
            if (disposed)
            {
                throw new ObjectDisposedException("SShell");
            }

            var localObj = obj;
            if (localObj == null)
            {
                throw new ObjectDisposedException("SShell");
            }

            RTKCheck();

            bool entered = await objLock.TryEnterAsync(cancellationToken);
            if (entered) {
                objLock.MarkEntered();
            }

            try {
                if (entered)
                {
                    localObj.SetCancellationToken(cancellationToken);
                }

                return await localObj.DecodePacketAsync(encodedPacket);
            }
            catch (SshException __ex) {
                CheckCancelException(__ex);
                throw new RaldaRixException(__ex, "SShell");
            }
            finally {
                if (entered && !disposed) {
                    localObj.SetCancellationToken(CancellationToken.None);
                }

                objLock.Exit(entered);
            }
        }

        /// <summary>
        /// The overload without a token forwards CancellationToken.None.
        /// </summary>
        public Task Disconnect()
        {
            return Disconnect(CancellationToken.None);
        }
        /// <summary>
        /// Delegates to the session's DisconnectAsync. Because it takes objLock like every other
        /// operation, it can wait behind another call that holds the lock.
        /// </summary>
        public async Task Disconnect(CancellationToken cancellationToken)
        {
            if (disposed)
            {
                throw new ObjectDisposedException("SShell");
            }

            var localObj = obj;
            if (localObj == null)
            {
                throw new ObjectDisposedException("SShell");
            }

            RTKCheck();

            bool entered = await objLock.TryEnterAsync(cancellationToken);
            if (entered) {
                objLock.MarkEntered();
            }

            try {
                if (entered)
                {
                    localObj.SetCancellationToken(cancellationToken);
                }

                await localObj.DisconnectAsync();
            }
            catch (SshException __ex) {
                CheckCancelException(__ex);
                throw new RaldaRixException(__ex, "SShell");
            }
            finally {
                if (entered && !disposed) {
                    localObj.SetCancellationToken(CancellationToken.None);
                }

                objLock.Exit(entered);
            }
        }

        /// <summary>
        /// The overload without a token forwards CancellationToken.None.
        /// </summary>
        public Task DoEvents()
        {
            return DoEvents(CancellationToken.None);
        }
        /// <summary>
        /// Delegates to the session's DoEventsAsync under the standard pattern.
        /// </summary>
        public async Task DoEvents(CancellationToken cancellationToken)
        {
            if (disposed)
            {
                throw new ObjectDisposedException("SShell");
            }

            var localObj = obj;
            if (localObj == null)
            {
                throw new ObjectDisposedException("SShell");
            }

            RTKCheck();

            bool entered = await objLock.TryEnterAsync(cancellationToken);
            if (entered) {
                objLock.MarkEntered();
            }

            try {
                if (entered)
                {
                    localObj.SetCancellationToken(cancellationToken);
                }

                await localObj.DoEventsAsync();
            }
            catch (SshException __ex) {
                CheckCancelException(__ex);
                throw new RaldaRixException(__ex, "SShell");
            }
            finally {
                if (entered && !disposed) {
                    localObj.SetCancellationToken(CancellationToken.None);
                }

                objLock.Exit(entered);
            }
        }

        /// <summary>
        /// The overload without a token forwards CancellationToken.None.
        /// </summary>
        public Task<string> EncodePacket(byte[] packet)
        {
            return EncodePacket(packet, CancellationToken.None);
        }
        /// <summary>
        /// Returns the string produced by the session's EncodePacketAsync for the given bytes.
        /// </summary>
        public async Task<string> EncodePacket(byte[] packet, CancellationToken cancellationToken)
        {
            if (disposed)
            {
                throw new ObjectDisposedException("SShell");
            }

            var localObj = obj;
            if (localObj == null)
            {
                throw new ObjectDisposedException("SShell");
            }

            RTKCheck();

            bool entered = await objLock.TryEnterAsync(cancellationToken);
            if (entered) {
                objLock.MarkEntered();
            }

            try {
                if (entered)
                {
                    localObj.SetCancellationToken(cancellationToken);
                }

                return await localObj.EncodePacketAsync(packet);
            }
            catch (SshException __ex) {
                CheckCancelException(__ex);
                throw new RaldaRixException(__ex, "SShell");
            }
            finally {
                if (entered && !disposed) {
                    localObj.SetCancellationToken(CancellationToken.None);
                }

                objLock.Exit(entered);
            }
        }

        /// <summary>
        /// The overload without a token forwards CancellationToken.None.
        /// </summary>
        public Task Execute(string command)
        {
            return Execute(command, CancellationToken.None);
        }
        /// <summary>
        /// Passes the command string to the session's WriteTextAsync; nothing in this method
        /// appends or transforms the text.
        /// </summary>
        public async Task Execute(string command, CancellationToken cancellationToken)
        {
            if (disposed)
            {
                throw new ObjectDisposedException("SShell");
            }

            var localObj = obj;
            if (localObj == null)
            {
                throw new ObjectDisposedException("SShell");
            }

            RTKCheck();

            bool entered = await objLock.TryEnterAsync(cancellationToken);
            if (entered) {
                objLock.MarkEntered();
            }

            try {
                if (entered)
                {
                    localObj.SetCancellationToken(cancellationToken);
                }

                await localObj.WriteTextAsync(command);
            }
            catch (SshException __ex) {
                CheckCancelException(__ex);
                throw new RaldaRixException(__ex, "SShell");
            }
            finally {
                if (entered && !disposed) {
                    localObj.SetCancellationToken(CancellationToken.None);
                }

                objLock.Exit(entered);
            }
        }

        /// <summary>
        /// The overload without a token forwards CancellationToken.None.
        /// </summary>
        public Task<string> GetSSHParam(byte[] payload, string field)
        {
            return GetSSHParam(payload, field, CancellationToken.None);
        }
        /// <summary>
        /// Returns the session's GetSSHParamAsync result for the named field of the payload.
        /// </summary>
        public async Task<string> GetSSHParam(byte[] payload, string field, CancellationToken cancellationToken)
        {
            if (disposed)
            {
                throw new ObjectDisposedException("SShell");
            }

            var localObj = obj;
            if (localObj == null)
            {
                throw new ObjectDisposedException("SShell");
            }

            RTKCheck();

            bool entered = await objLock.TryEnterAsync(cancellationToken);
            if (entered) {
                objLock.MarkEntered();
            }

            try {
                if (entered)
                {
                    localObj.SetCancellationToken(cancellationToken);
                }

                return await localObj.GetSSHParamAsync(payload, field);
            }
            catch (SshException __ex) {
                CheckCancelException(__ex);
                throw new RaldaRixException(__ex, "SShell");
            }
            finally {
                if (entered && !disposed) {
                    localObj.SetCancellationToken(CancellationToken.None);
                }

                objLock.Exit(entered);
            }
        }

        /// <summary>
        /// The overload without a token forwards CancellationToken.None.
        /// </summary>
        public Task<byte[]> GetSSHParamBytes(byte[] payload, string field)
        {
            return GetSSHParamBytes(payload, field, CancellationToken.None);
        }
        /// <summary>
        /// Byte-array counterpart of GetSSHParam, delegating to the session's
        /// GetSSHParamBytesAsync.
        /// </summary>
        public async Task<byte[]> GetSSHParamBytes(byte[] payload, string field, CancellationToken cancellationToken)
        {
            if (disposed)
            {
                throw new ObjectDisposedException("SShell");
            }

            var localObj = obj;
            if (localObj == null)
            {
                throw new ObjectDisposedException("SShell");
            }

            RTKCheck();

            bool entered = await objLock.TryEnterAsync(cancellationToken);
            if (entered) {
                objLock.MarkEntered();
            }

            try {
                if (entered)
                {
                    localObj.SetCancellationToken(cancellationToken);
                }

                return await localObj.GetSSHParamBytesAsync(payload, field);
            }
            catch (SshException __ex) {
                CheckCancelException(__ex);
                throw new RaldaRixException(__ex, "SShell");
            }
            finally {
                if (entered && !disposed) {
                    localObj.SetCancellationToken(CancellationToken.None);
                }

                objLock.Exit(entered);
            }
        }

        /// <summary>
        /// The overload without a token forwards CancellationToken.None.
        /// </summary>
        public Task Interrupt()
        {
            return Interrupt(CancellationToken.None);
        }
        /// <summary>
        /// Delegates to the session's FlushAsync. It takes the same objLock as other operations, so
        /// it waits while another operation holds the lock.
        /// </summary>
        public async Task Interrupt(CancellationToken cancellationToken)
        {
            if (disposed)
            {
                throw new ObjectDisposedException("SShell");
            }

            var localObj = obj;
            if (localObj == null)
            {
                throw new ObjectDisposedException("SShell");
            }

            RTKCheck();

            bool entered = await objLock.TryEnterAsync(cancellationToken);
            if (entered) {
                objLock.MarkEntered();
            }

            try {
                if (entered)
                {
                    localObj.SetCancellationToken(cancellationToken);
                }

                await localObj.FlushAsync();
            }
            catch (SshException __ex) {
                CheckCancelException(__ex);
                throw new RaldaRixException(__ex, "SShell");
            }
            finally {
                if (entered && !disposed) {
                    localObj.SetCancellationToken(CancellationToken.None);
                }

                objLock.Exit(entered);
            }
        }

        /// <summary>
        /// The overload without a token forwards CancellationToken.None.
        /// </summary>
        public Task Reset()
        {
            return Reset(CancellationToken.None);
        }
        /// <summary>
        /// Delegates to the session's LoginAsync under the standard pattern.
        /// </summary>
        public async Task Reset(CancellationToken cancellationToken)
        {
            if (disposed)
            {
                throw new ObjectDisposedException("SShell");
            }

            var localObj = obj;
            if (localObj == null)
            {
                throw new ObjectDisposedException("SShell");
            }

            RTKCheck();

            bool entered = await objLock.TryEnterAsync(cancellationToken);
            if (entered) {
                objLock.MarkEntered();
            }

            try {
                if (entered)
                {
                    localObj.SetCancellationToken(cancellationToken);
                }

                await localObj.LoginAsync();
            }
            catch (SshException __ex) {
                CheckCancelException(__ex);
                throw new RaldaRixException(__ex, "SShell");
            }
            finally {
                if (entered && !disposed) {
                    localObj.SetCancellationToken(CancellationToken.None);
                }

                objLock.Exit(entered);
            }
        }

        /// <summary>
        /// The overload without a token forwards CancellationToken.None.
        /// </summary>
        public Task Send(byte[] text)
        {
            return Send(text, CancellationToken.None);
        }
        /// <summary>
        /// Hands the byte array to the session's WriteAllAsync unchanged.
        /// </summary>
        public async Task Send(byte[] text, CancellationToken cancellationToken)
        {
            if (disposed)
            {
                throw new ObjectDisposedException("SShell");
            }

            var localObj = obj;
            if (localObj == null)
            {
                throw new ObjectDisposedException("SShell");
            }

            RTKCheck();

            bool entered = await objLock.TryEnterAsync(cancellationToken);
            if (entered) {
                objLock.MarkEntered();
            }

            try {
                if (entered)
                {
                    localObj.SetCancellationToken(cancellationToken);
                }

                await localObj.WriteAllAsync(text);
            }
            catch (SshException __ex) {
                CheckCancelException(__ex);
                throw new RaldaRixException(__ex, "SShell");
            }
            finally {
                if (entered && !disposed) {
                    localObj.SetCancellationToken(CancellationToken.None);
                }

                objLock.Exit(entered);
            }
        }

        /// <summary>
        /// The overload without a token forwards CancellationToken.None.
        /// </summary>
        public Task SendCommand(string command)
        {
            return SendCommand(command, CancellationToken.None);
        }
        /// <summary>
        /// Delegates to the session's SendLineAsync; any line ending is left to the session.
        /// </summary>
        public async Task SendCommand(string command, CancellationToken cancellationToken)
        {
            if (disposed)
            {
                throw new ObjectDisposedException("SShell");
            }

            var localObj = obj;
            if (localObj == null)
            {
                throw new ObjectDisposedException("SShell");
            }

            RTKCheck();

            bool entered = await objLock.TryEnterAsync(cancellationToken);
            if (entered) {
                objLock.MarkEntered();
            }

            try {
                if (entered)
                {
                    localObj.SetCancellationToken(cancellationToken);
                }

                await localObj.SendLineAsync(command);
            }
            catch (SshException __ex) {
                CheckCancelException(__ex);
                throw new RaldaRixException(__ex, "SShell");
            }
            finally {
                if (entered && !disposed) {
                    localObj.SetCancellationToken(CancellationToken.None);
                }

                objLock.Exit(entered);
            }
        }

        /// <summary>
        /// The overload without a token forwards CancellationToken.None.
        /// </summary>
        public Task SendStdinBytes(byte[] data)
        {
            return SendStdinBytes(data, CancellationToken.None);
        }
        /// <summary>
        /// Passes raw bytes to the session's SendDataAsync without encoding.
        /// </summary>
        public async Task SendStdinBytes(byte[] data, CancellationToken cancellationToken)
        {
            if (disposed)
            {
                throw new ObjectDisposedException("SShell");
            }

            var localObj = obj;
            if (localObj == null)
            {
                throw new ObjectDisposedException("SShell");
            }

            RTKCheck();

            bool entered = await objLock.TryEnterAsync(cancellationToken);
            if (entered) {
                objLock.MarkEntered();
            }

            try {
                if (entered)
                {
                    localObj.SetCancellationToken(cancellationToken);
                }

                await localObj.SendDataAsync(data);
            }
            catch (SshException __ex) {
                CheckCancelException(__ex);
                throw new RaldaRixException(__ex, "SShell");
            }
            finally {
                if (entered && !disposed) {
                    localObj.SetCancellationToken(CancellationToken.None);
                }

                objLock.Exit(entered);
            }
        }

        /// <summary>
        /// The overload without a token forwards CancellationToken.None.
        /// </summary>
        public Task SendStdinText(string text)
        {
            return SendStdinText(text, CancellationToken.None);
        }
        /// <summary>
        /// Passes the string to the session's SendEncodedTextAsync; conversion to bytes happens
        /// there.
        /// </summary>
        public async Task SendStdinText(string text, CancellationToken cancellationToken)
        {
            if (disposed)
            {
                throw new ObjectDisposedException("SShell");
            }

            var localObj = obj;
            if (localObj == null)
            {
                throw new ObjectDisposedException("SShell");
            }

            RTKCheck();

            bool entered = await objLock.TryEnterAsync(cancellationToken);
            if (entered) {
                objLock.MarkEntered();
            }

            try {
                if (entered)
                {
                    localObj.SetCancellationToken(cancellationToken);
                }

                await localObj.SendEncodedTextAsync(text);
            }
            catch (SshException __ex) {
                CheckCancelException(__ex);
                throw new RaldaRixException(__ex, "SShell");
            }
            finally {
                if (entered && !disposed) {
                    localObj.SetCancellationToken(CancellationToken.None);
                }

                objLock.Exit(entered);
            }
        }

        /// <summary>
        /// The overload without a token forwards CancellationToken.None.
        /// </summary>
        public Task<byte[]> SetSSHParam(byte[] payload, string fieldType, string fieldValue)
        {
            return SetSSHParam(payload, fieldType, fieldValue, CancellationToken.None);
        }
        /// <summary>
        /// Returns the payload produced by the session's SetSSHParamAsync for the given field type
        /// and value; the caller keeps its own payload array.
        /// </summary>
        public async Task<byte[]> SetSSHParam(byte[] payload, string fieldType, string fieldValue, CancellationToken cancellationToken)
        {
            if (disposed)
            {
                throw new ObjectDisposedException("SShell");
            }

            var localObj = obj;
            if (localObj == null)
            {
                throw new ObjectDisposedException("SShell");
            }

            RTKCheck();

            bool entered = await objLock.TryEnterAsync(cancellationToken);
            if (entered) {
                objLock.MarkEntered();
            }

            try {
                if (entered)
                {
                    localObj.SetCancellationToken(cancellationToken);
                }

                return await localObj.SetSSHParamAsync(payload, fieldType, fieldValue);
            }
            catch (SshException __ex) {
                CheckCancelException(__ex);
                throw new RaldaRixException(__ex, "SShell");
            }
            finally {
                if (entered && !disposed) {
                    localObj.SetCancellationToken(CancellationToken.None);
                }

                objLock.Exit(entered);
            }
        }

        /// <summary>
        /// The overload without a token forwards CancellationToken.None.
        /// </summary>
        public Task SSHLogoff()
        {
            return SSHLogoff(CancellationToken.None);
        }
        /// <summary>
        /// Delegates to the session's ResetAsync under the standard pattern.
        /// </summary>
        public async Task SSHLogoff(CancellationToken cancellationToken)
        {
            if (disposed)
            {
                throw new ObjectDisposedException("SShell");
            }

            var localObj = obj;
            if (localObj == null)
            {
                throw new ObjectDisposedException("SShell");
            }

            RTKCheck();

            bool entered = await objLock.TryEnterAsync(cancellationToken);
            if (entered) {
                objLock.MarkEntered();
            }

            try {
                if (entered)
                {
                    localObj.SetCancellationToken(cancellationToken);
                }

                await localObj.ResetAsync();
            }
            catch (SshException __ex) {
                CheckCancelException(__ex);
                throw new RaldaRixException(__ex, "SShell");
            }
            finally {
                if (entered && !disposed) {
                    localObj.SetCancellationToken(CancellationToken.None);
                }

                objLock.Exit(entered);
            }
        }

        /// <summary>
        /// The overload without a token forwards CancellationToken.None.
        /// </summary>
        public Task SSHLogon(string SSHHost, int SSHPort)
        {
            return SSHLogon(SSHHost, SSHPort, CancellationToken.None);
        }
        /// <summary>
        /// Connects using the arguments given to this call. The parameters shadow the SSHHost and
        /// SSHPort properties inside this method, so the property values are not read here.
        /// </summary>
        public async Task SSHLogon(string SSHHost, int SSHPort, CancellationToken cancellationToken)
        {
            if (disposed)
            {
                throw new ObjectDisposedException("SShell");
            }

            var localObj = obj;
            if (localObj == null)
            {
                throw new ObjectDisposedException("SShell");
            }

            RTKCheck();

            bool entered = await objLock.TryEnterAsync(cancellationToken);
            if (entered) {
                objLock.MarkEntered();
            }

            try {
                if (entered)
                {
                    localObj.SetCancellationToken(cancellationToken);
                }

                // Example: SSHLogon("h", 2222) passes "h" and 2222 to ConnectPortAsync even if the
                // SSHPort property still holds 22.
                await localObj.ConnectPortAsync(SSHHost, SSHPort);
            }
            catch (SshException __ex) {
                CheckCancelException(__ex);
                throw new RaldaRixException(__ex, "SShell");
            }
            finally {
                if (entered && !disposed) {
                    localObj.SetCancellationToken(CancellationToken.None);
                }

                objLock.Exit(entered);
            }
        }

        /// <summary>
        /// Static field read by GetHttpContext; while it is null, GetHttpContext falls back to
        /// GetHttpContextBase.
        /// </summary>
        private static object httpCtx = null;
    }

}
