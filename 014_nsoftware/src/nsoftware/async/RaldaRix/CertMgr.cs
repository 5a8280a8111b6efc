/*
 * Wraps a certificate engine, the CertificateSink held in obj, as a ComponentModel component with
 * a task-based API. Each public operation checks disposal and the runtime license, takes objLock,
 * installs the caller's CancellationToken on the sink, awaits the matching sink method, and turns
 * SshException into the component's own exception type while letting task cancellation escape
 * unchanged. The sink calls back into the Fire methods. These fill an event-args object and await
 * each subscribed handler in turn under the same lock, optionally marshalled onto the
 * InvokeThrough SynchronizationContext. A handler failure is wrapped, offered to OnError handlers
 * and then passed to the sink's ReportError. Properties pass straight through to the sink and
 * convert between strings and bytes with the sink's charset.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Drawing.Design;
using System.Threading;
using System.Threading.Tasks;
using FileTransfer;

namespace nsoftware.async.RaldaRix{
    using E=CertMgrErrorEventArgs;
    using CO=CertMgrCertChainEventArgs;
    using CL=CertMgrCertListEventArgs;
    using K=CertMgrKeyListEventArgs;
    using L=CertMgrLogEventArgs;
    using S=CertMgrStoreListEventArgs;

    /// <summary>The CertMgr component allows applications to perform administrative tasks for their X509 certificate stores.</summary>
    [DefaultEvent("OnStoreList")]
    [LicenseProvider(typeof(nsoftware.async.RaldaRix.CertMgrExtraValues))]
    public class CertMgr : System.ComponentModel.Component, ICertificateEvents {
    	/// <summary>
    	/// Returns the static httpCtx when it is set and otherwise whatever GetHttpContextBase
    	/// yields. Any exception during the lookup becomes null, so the constructor treats a failed
    	/// lookup the same as having no context and takes the plain LicenseManager path.
    	/// </summary>
    	private static object GetHttpContext(){
    		try{
    			return httpCtx ?? GetHttpContextBase();
    		}
    		catch{
    			return null;
    		}
    	}
    
    	/// <summary>
    	/// Returns null unconditionally, so GetHttpContext's answer depends only on httpCtx.
    	/// </summary>
    	private static object GetHttpContextBase(){
    	    return null;
    	}
    
    	/// <summary>
    	/// The engine that performs every operation and raises the Fire callbacks. It is created in
    	/// the constructor; MyDispose disposes it but leaves the field set, so the null checks in
    	/// the operations only trigger when construction stopped before it was assigned.
    	/// </summary>
    	private CertificateSink obj;
    	/// <summary>
    	/// The gate is built around objLock and handed to the sink, and the sink is assigned back
    	/// as its Owner. Because each object refers to the other, they are created in a fixed order
    	/// in the constructor.
    	/// </summary>
    	private SyncGate syncObj;
    	/// <summary>
    	/// Serializes operations and event dispatch on this instance. Operations acquire it with
    	/// TryEnterAsync and release it with ExitIf. Fire methods use Enter and Exit and release it
    	/// in finally blocks.
    	/// </summary>
    	private readonly AsyncLock objLock=new AsyncLock();
    	/// <summary>
    	/// Set by Dispose after MyDispose has run. Every operation tests it first, and the finally
    	/// blocks test it again before touching the sink's token.
    	/// </summary>
    	private bool disposed;
    	/// <summary>
    	/// A static key, so all instances pass the same object to LockContext and UnlockContext
    	/// while they change the process-wide LicenseManager context.
    	/// </summary>
    	private static readonly object licenseManagerLock=new object();
    	/// <summary>
    	/// The runtime license key, taken from the constructor argument or from RuntimeLicense.
    	/// Config also passes it to the license-info and FIPS checks.
    	/// </summary>
    	private string rtk;
    	/// <summary>
    	/// Records that a check has succeeded, so after one successful RTKCheck later calls return
    	/// at once without validating again.
    	/// </summary>
    	private bool rtk_pass;
    	/// <summary>
    	/// Static value that GetHttpContext consults before GetHttpContextBase.
    	/// </summary>
    	private static object httpCtx=null;
    	/// <summary>
    	/// The License returned by LicenseManager.Validate on the general path, kept so that
    	/// MyDispose can dispose it.
    	/// </summary>
    	private System.ComponentModel.License lob;

    	/// <summary>
    	/// Returns normally when the chain holds no TaskCanceledException, so the caller goes on to
    	/// wrap the error. When one is found, that inner exception object itself is thrown, not the
    	/// outer SshException.
    	/// </summary>
    	private void CheckCancelException(Exception e){
    		// This walks the whole InnerException chain, so a cancellation wrapped at any depth
    		// inside an SshException is rethrown as cancellation instead of being turned into an
    		// RaldaRixException.
    		for (; e!=null; e = e.InnerException){
    			if (e is TaskCanceledException) throw e;
    		}
    	}

    /// <summary>Creates a new instance of this class.</summary>
    	public CertMgr() : this(null,null){
    	}

    	/// <summary>
    	/// Same as the default constructor but supplies a runtime key. RTKCheck verifies that key
    	/// during construction unless the machine-level license check succeeds first.
    	/// </summary>
    	public CertMgr(string rtk) : this (null,rtk) {
    	}

    /// <summary>Creates a new instance of this class with the given container.</summary>
    	public CertMgr(System.ComponentModel.IContainer container) : this(container,null){
    	}

    	/// <summary>
    	/// Builds the sink with its defaults and then runs licensing. The order of the three
    	/// licensing branches decides which check applies: the machine-level check first, then an
    	/// explicit key, then LicenseManager validation.
    	/// </summary>
    	public CertMgr(System.ComponentModel.IContainer container, string rtk) {
    		// Adding the component lets the container dispose it together with its other
    		// components.
    		if (container!=null) {
    			container.Add(this);
    		}

    		// These defaults match the DefaultValue attributes on the corresponding properties:
    		// store "MY", an empty password, PFX export and exporting the private key. That match
    		// keeps designer serialization from writing them out.
    		try{
    			// The gate must exist before the sink, which receives it in its constructor. Owner
    			// can only be assigned once the sink exists.
    			syncObj=new SyncGate(objLock);
    			obj=new CertificateSink(this,syncObj);
    			syncObj.Owner = obj;
    			obj.SetProduct("RaldaRix");
    			obj.SetBuild("9786");
    			obj.SetCertStore(StringHelper.ToBytes("MY"));
    			obj.SetCertStorePassword("");
    			obj.SetCertStoreType(0);
    			obj.SetExportFormat("PFX");
    			obj.SetExportPrivateKey(true);
    		}
    		catch (SshException){}
    			// The licensing steps sit outside the try, so their exceptions reach the caller. A
    			// positive machine-level check marks the runtime key as passed and skips every
    			// other check.
    			if (LicenseChecker.IsLicensed()){
    				rtk_pass = true;
    				return;
    			}
    			// An explicit key is stored and verified at once. If CheckRuntimeKey throws,
    			// rtk_pass stays false and construction fails with that exception.
    			if (rtk != null) {
    				this.rtk = rtk;
    				RTKCheck();
    			}
    			else if (GetHttpContext()!=null && System.ComponentModel.LicenseManager.CurrentContext.UsageMode==System.ComponentModel.LicenseUsageMode.Runtime) {
    				lock (typeof(System.ComponentModel.LicenseManager)) {
    					System.ComponentModel.LicenseContext cv =System.ComponentModel.LicenseManager.CurrentContext;
    					try{
    						System.ComponentModel.LicenseManager.CurrentContext=new RuntimeLicenseContext();
    						System.ComponentModel.LicenseManager.LockContext(licenseManagerLock);
    						System.ComponentModel.LicenseManager.Validate(typeof(CertMgr),this);
    					}
    					catch (Exception){
    						// A failed validation ends the constructor without an exception. The
    						// finally block still runs before control leaves, so the context is
    						// unlocked and restored either way.
    						return;
    					}
    					finally{
    					  // UnlockContext must receive the same key object that LockContext got.
    					  // The saved context is put back only after the lock is released.
    					  System.ComponentModel.LicenseManager.UnlockContext(licenseManagerLock);
    						System.ComponentModel.LicenseManager.CurrentContext=cv;
    					}
    				}
    			}
    			else {
    				// On every other path the standard validation runs. If it fails it throws out
    				// of the constructor. If it succeeds, the returned License is kept in lob so
    				// it can be disposed.
    				lob = System.ComponentModel.LicenseManager.Validate(typeof(CertMgr),this);
    			}
    	}

    	[EditorAttribute(@"nsoftware.async.RaldaRix.AboutCertMgrTypeEditor, nsoftware.RaldaRix.Design, Version=26.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf",typeof(UITypeEditor))]
    	[ParenthesizePropertyName(true)]
    	[Description("Information about the component. Click to visit the product web page.")]
    	[DefaultValue("RaldaRix 2026 - www.nsoftware.com")]
    	public string About{
    		// The getter always returns the same constant and the setter discards its value, so
    		// assignments have no effect.
    		get { return "RaldaRix 2026 [Build 9786]"; }
    		set { }
    	}

    	[CategoryAttribute("CertMgr")]
    	[Description("Runtime license key (derived automatically from the development license).")]
    	[DesignerSerializationVisibilityAttribute(System.ComponentModel.DesignerSerializationVisibility.Content)]
    	[DefaultValue("")]
    	[Browsable(false)]
    	public string RuntimeLicense {
    			get {
    				// A non-empty cached key is returned as it is. Otherwise the key is derived
    				// once, cached in rtk, and returned by later reads.
    				if(rtk != null && rtk.Length > 0) return rtk;
    		try{
      		int cef = 0;
    			// cef is only a ref argument that GetRuntimeKey requires, and its value afterwards
    			// is not read. If the call throws, rtk keeps its previous value and the getter
    			// returns an empty string when that value is null.
    			rtk = LicenseHelper.GetRuntimeKey(57, typeof(CertMgr), ref cef);		}
    			catch (Exception){}
    				return rtk != null ? rtk : "";
    		}
    		set {
    			// Null and empty assignments are ignored and keep the current key. For example,
    			// assigning "ABC" stores "ABC", while assigning "" leaves "ABC" in place.
    			if(value != null && value.Length > 0) {
    				rtk= value;
    			}
    			// "-" clears the key. It is first stored by the branch above and then replaced
    			// with null here, so the next read derives a key again.
    			if(value == "-") rtk = null;
    		}
    	}

    	/// <summary>
    	/// Runs before each operation. After one success, rtk_pass makes later calls free. If
    	/// CheckRuntimeKey throws, the flag is not set, so the next operation checks the key again.
    	/// </summary>
    	private void RTKCheck() {
    		if (rtk_pass) return;
    		LicenseHelper.CheckRuntimeKey(57, typeof(CertMgr), rtk);
    		rtk_pass = true;
    	}


    	/// <summary>
    	/// Releases the license object and disposes the sink. lob is cleared so a second call skips
    	/// it.
    	/// </summary>
    	private void MyDispose(){
    		if (lob != null){
    			lob.Dispose();
    			lob = null;
    		}
    		if (obj != null){
				obj.Dispose();
    		}
    	}

    	/// <summary>
    	/// MyDispose runs on every call, whatever the value of disposing. base.Dispose is in a
    	/// finally block, so the Component base still runs and leaves its container even if
    	/// disposing the sink throws.
    	/// </summary>
    	protected override void Dispose(bool disposing){
    		try{
    			MyDispose();
    			if (!disposed){
    				disposed = true;
    			}
    		}
    		finally{
    			base.Dispose(disposing);
    		}
    	}

    	[EditorBrowsableAttribute(EditorBrowsableState.Never)]
    	public async Task FireCertChain(byte[] certEncoded, string certSubject, string certIssuer, string certSerialNumber, int trustStatus, int trustInfo, CancellationToken cancellationToken) {
    		// The event-args object is built only when the event has subscribers, so a callback
    		// with no handlers costs nothing beyond the null test. Charset comes from the sink so
    		// that string conversion in the args matches the sink's encoding.
    		CO e;
    		if (OnCertChain != null) {
    			e=new CO(cancellationToken);
    			e.Charset=obj.GetCharset();
    			e._CertEncodedB=certEncoded;
    			e._CertSubject=certSubject;
    			e._CertIssuer=certIssuer;
    			e._CertSerialNumber=certSerialNumber;
    			e._TrustStatus=trustStatus;
    			e._TrustInfo=trustInfo;
    			// objLock is held while every handler runs and is released in the finally block,
    			// even when a handler throws or the token is cancelled.
    			objLock.Enter();
    			try{
    				// Handlers are taken from the invocation list and awaited one at a time in
    				// subscription order. A handler that throws stops the loop, so later handlers
    				// do not run for that callback.
    				var ie=((Delegate)OnCertChain).GetInvocationList();
    				for(int je=0;je<ie.Length;je++){
    					var handler = (AsyncEventHandler<CO>)ie[je];
    					// The token is checked before each handler. The OperationCanceledException
    					// this throws is caught below like any handler failure and is reported,
    					// not propagated to the sink's caller.
    					e.CancellationToken.ThrowIfCancellationRequested();
    					await InvokeHandler(() =>  {
                    		return handler(this, e);
    					});
    				}
    			}
    			catch (Exception ex){
    				// Every failure is wrapped with code -1 and a message naming the event. It is
    				// offered first to OnError handlers and then passed to the sink through
    				// ReportError.
    				var ce=new SshException(ex,-1,"An unhandled error occurred in the CertChain event handler: " + ex.Message);
    				await ReportEventError(ce, cancellationToken);
    				obj.ReportError(ce);
    			}
    			finally{
    				objLock.Exit();
    			}
    		}
    	}

    	[EditorBrowsableAttribute(EditorBrowsableState.Never)]
    	public async Task FireCertList(byte[] certEncoded, string certSubject, string certIssuer, string certSerialNumber, bool hasPrivateKey, CancellationToken cancellationToken) {
    		// Follows FireCertChain step for step, with the certificate fields and the
    		// HasPrivateKey flag copied into the args.
    		CL e;
    		if (OnCertList != null) {
    			e=new CL(cancellationToken);
    			e.Charset=obj.GetCharset();
    			e._CertEncodedB=certEncoded;
    			e._CertSubject=certSubject;
    			e._CertIssuer=certIssuer;
    			e._CertSerialNumber=certSerialNumber;
    			e._HasPrivateKey=hasPrivateKey;
    			objLock.Enter();
    			try{
    				var ie=((Delegate)OnCertList).GetInvocationList();
    				for(int je=0;je<ie.Length;je++){
    					var handler = (AsyncEventHandler<CL>)ie[je];
    					e.CancellationToken.ThrowIfCancellationRequested();
    					await InvokeHandler(() =>  {
                    		return handler(this, e);
    					});
    				}
    			}
    			catch (Exception ex){
    				var ce=new SshException(ex,-1,"An unhandled error occurred in the CertList event handler: " + ex.Message);
    				await ReportEventError(ce, cancellationToken);
    				obj.ReportError(ce);
    			}
    			finally{
    				objLock.Exit();
    			}
    		}
    	}

    	[EditorBrowsableAttribute(EditorBrowsableState.Never)]
    	public async Task FireError(int errorCode, string description, CancellationToken cancellationToken) {
    		// Dispatches the same way as the other Fire methods, with the code and description as
    		// given by the sink.
    		E e;
    		if (OnError != null) {
    			e=new E(cancellationToken);
    			e.Charset=obj.GetCharset();
    			e._ErrorCode=errorCode;
    			e._Description=description;
    			objLock.Enter();
    			try{
    				var ie=((Delegate)OnError).GetInvocationList();
    				for(int je=0;je<ie.Length;je++){
    					var handler = (AsyncEventHandler<E>)ie[je];
    					e.CancellationToken.ThrowIfCancellationRequested();
    					await InvokeHandler(() =>  {
                    		return handler(this, e);
    					});
    				}
    			}
    			catch (Exception ex){
    				// Unlike the other Fire methods, the failure is not sent through
    				// ReportEventError. An OnError handler that throws is therefore not called
    				// again for its own failure, and the wrapped error goes straight to the sink.
    				var ce=new SshException(ex,-1,"An unhandled error occurred in the Error event handler: " + ex.Message);
    				obj.ReportError(ce);
    			}
    			finally{
    				objLock.Exit();
    			}
    		}
    	}

    	[EditorBrowsableAttribute(EditorBrowsableState.Never)]
    	public async Task FireKeyList(string keyContainer, int keyType, string algId, int keyLen, CancellationToken cancellationToken) {
    		// Follows FireCertChain step for step. The key container name, key type, algorithm id
    		// and key length are copied into the args unchanged.
    		K e;
    		if (OnKeyList != null) {
    			e=new K(cancellationToken);
    			e.Charset=obj.GetCharset();
    			e._KeyContainer=keyContainer;
    			e._KeyType=keyType;
    			e._AlgId=algId;
    			e._KeyLen=keyLen;
    			objLock.Enter();
    			try{
    				var ie=((Delegate)OnKeyList).GetInvocationList();
    				for(int je=0;je<ie.Length;je++){
    					var handler = (AsyncEventHandler<K>)ie[je];
    					e.CancellationToken.ThrowIfCancellationRequested();
    					await InvokeHandler(() =>  {
                    		return handler(this, e);
    					});
    				}
    			}
    			catch (Exception ex){
    				var ce=new SshException(ex,-1,"An unhandled error occurred in the KeyList event handler: " + ex.Message);
    				await ReportEventError(ce, cancellationToken);
    				obj.ReportError(ce);
    			}
    			finally{
    				objLock.Exit();
    			}
    		}
    	}

    	[EditorBrowsableAttribute(EditorBrowsableState.Never)]
    	public async Task FireLog(int logLevel, string message, string logType, CancellationToken cancellationToken) {
    		// Follows FireCertChain step for step. The level, message and log type are copied into
    		// the args. A failing Log handler is reported through OnError as well.
    		L e;
    		if (OnLog != null) {
    			e=new L(cancellationToken);
    			e.Charset=obj.GetCharset();
    			e._LogLevel=logLevel;
    			e._Message=message;
    			e._LogType=logType;
    			objLock.Enter();
    			try{
    				var ie=((Delegate)OnLog).GetInvocationList();
    				for(int je=0;je<ie.Length;je++){
    					var handler = (AsyncEventHandler<L>)ie[je];
    					e.CancellationToken.ThrowIfCancellationRequested();
    					await InvokeHandler(() =>  {
                    		return handler(this, e);
    					});
    				}
    			}
    			catch (Exception ex){
    				var ce=new SshException(ex,-1,"An unhandled error occurred in the Log event handler: " + ex.Message);
    				await ReportEventError(ce, cancellationToken);
    				obj.ReportError(ce);
    			}
    			finally{
    				objLock.Exit();
    			}
    		}
    	}

    	[EditorBrowsableAttribute(EditorBrowsableState.Never)]
    	public async Task FireStoreList(string certStore, CancellationToken cancellationToken) {
    		// Follows FireCertChain step for step, with a single store name in the args.
    		S e;
    		if (OnStoreList != null) {
    			e=new S(cancellationToken);
    			e.Charset=obj.GetCharset();
    			e._CertStore=certStore;
    			objLock.Enter();
    			try{
    				var ie=((Delegate)OnStoreList).GetInvocationList();
    				for(int je=0;je<ie.Length;je++){
    					var handler = (AsyncEventHandler<S>)ie[je];
    					e.CancellationToken.ThrowIfCancellationRequested();
    					await InvokeHandler(() =>  {
                    		return handler(this, e);
    					});
    				}
    			}
    			catch (Exception ex){
    				var ce=new SshException(ex,-1,"An unhandled error occurred in the StoreList event handler: " + ex.Message);
    				await ReportEventError(ce, cancellationToken);
    				obj.ReportError(ce);
    			}
    			finally{
    				objLock.Exit();
    			}
    		}
    	}
    	/// <summary>
    	/// Delivers a handler failure to OnError subscribers. It does not take objLock, because its
    	/// Fire callers already hold it. It checks no token, so the report still reaches handlers
    	/// after cancellation.
    	/// </summary>
    	private async Task ReportEventError(SshException ce, CancellationToken cancellationToken) {
    		E args;
    		if (OnError != null){
    			args = new E(cancellationToken);
    			// The code and message are read back from the wrapped exception the Fire method
    			// built. Unlike the Fire methods, no Charset is set on these args.
    			args._ErrorCode = ce.GetCode();
    			args._Description = ce.GetMessage();
    			try{
    				var el = ((Delegate)OnError).GetInvocationList();
    				for (int em = 0; em < el.Length; em++){
    					var handler = (AsyncEventHandler<E>)el[em];
    					await InvokeHandler(() =>  {
                    		return handler(this, args);
    					});
    				}
    			}
    			catch (Exception){}
    		}
    	}

    	/// <summary>
    	/// When this is null, handlers run on whatever thread raises the event. When it is set,
    	/// InvokeHandler posts each handler to this context unless the caller is already running on
    	/// it.
    	/// </summary>
    	[DefaultValue(null)]
    	[Browsable(true)]
    	[Description("If set to a valid Control, all event calls are synchronized through it.")]
    	public SynchronizationContext InvokeThrough {
    		get { return invoker; }
    		set { invoker = value; }
    	}
    	private SynchronizationContext invoker;
    	/// <summary>
    	/// Runs one handler, either inline or posted to invoker, and completes only when the
    	/// handler's returned Task completes. Exceptions thrown by the handler surface here in both
    	/// cases.
    	/// </summary>
    	private async Task InvokeHandler(Func<Task> invoke) {
    		var ctx = invoker;
    		// Posting happens only when a context is set and differs from the current one. For
    		// example, a call already on the target context runs inline, which avoids waiting on a
    		// post to the context the caller occupies.
    		if (ctx != null && ctx != SynchronizationContext.Current) {
    			// RunContinuationsAsynchronously keeps the awaiting code from resuming inside the
    			// posted callback on the target context.
    			var tcs = new TaskCompletionSource<Task>(TaskCreationOptions.RunContinuationsAsynchronously);
    			ctx.Post(_ => {
    				// The result is the handler's Task, captured without awaiting it on the target
    				// context. An exception thrown before that Task is returned faults tcs
    				// instead.
    				try { tcs.TrySetResult(invoke()); }
    				catch (Exception ex) { tcs.TrySetException(ex); }
    			}, null);
    			// The outer await waits until the posted callback has started the handler. The
    			// inner await waits for the handler's own completion and rethrows its failure.
    			await (await tcs.Task);
    		} else {
    			await invoke();
    		}
    	}


    	///<summary>Gets or sets an object that can be used to synchronize access to this component.</summary>
    	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    	[Browsable(false)]
    	[Description("Gets or sets an object that can be used to synchronize access to this component.")]
    	public Object SyncRoot {
    		// Both accessors pass straight to the sink, so the sync root lives in the sink and not
    		// in this wrapper.
    		get { return obj.GetSyncRoot(); }
    		set { obj.SetSyncRoot(value); }
    	}

    	///<summary>This is the currently selected certificate. It may be obtained in several ways (such as ListStoreCertificates) but is never a direct reference to a certificate in the Windows certificate store. Changes made to this object will not be persisted in this store, nor will changes made to the store while the component is performing operations be immediately reflected in this object.</summary>
    	[CategoryAttribute("CertMgr")]
    	[DescriptionAttribute("This is the currently selected certificate.")]
    	[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
    	[EditorAttribute(@"nsoftware.async.RaldaRix.CertificateUITypeEditor, nsoftware.RaldaRix.Design, Version=26.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf",typeof(UITypeEditor))]
    	[Browsable(true)]
    	public Certificate Cert {
    		// Each read wraps the sink's current handle in a new Certificate, so two reads return
    		// different objects. A null handle gives null.
    		get {
    			try {
    				CertificateHandle x = obj.GetCert();
    				return x == null ? null : new Certificate(x);
    			}
    			catch(SshException e) {
    			throw new RaldaRixException(e, "CertMgr");}
    		}
    		set {
    			// Null clears the selection. Otherwise the underlying handle is unwrapped and
    			// stored in the sink. Sink errors become the component's exception type, as in
    			// every accessor here.
    			try {obj.SetCert(value == null ? null : value.Unwrap()); }
    			catch(SshException e) {
    			throw new RaldaRixException(e, "CertMgr");}
    		}
    	}
    	/// <summary>
    	/// Follows the ComponentModel ShouldSerialize convention. The designer writes Cert out only
    	/// when a certificate is selected.
    	/// </summary>
    	[EditorBrowsableAttribute(EditorBrowsableState.Never)]
    	private bool ShouldSerializeCert() { return Cert != null; }

    	///<summary>This is a list of extensions used by the currently selected certificate. Changes to this list will persist if the ImportCertificate method is used to change the contents of the specified certificate store.</summary>
    	[CategoryAttribute("CertMgr")]
    	[DescriptionAttribute("This is a list of extensions used by the currently selected certificate.")]
    	[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
    	[Browsable(false)]
    	public CertExtensionList CertExtensions {
    		get {
    			try {
    				// Every read builds a new list over the sink's current extensions. A list
    				// obtained earlier does not follow a later change of certificate.
    				return new CertExtensionList(obj.GetCertExtensions(), false);
    			}
    			catch(SshException e) {
    			throw new RaldaRixException(e, "CertMgr");}
    		}
    	}

    	///<summary>This is the certificate store to search for certificates. It will accept all the values used by <i>CertStore</i></summary>
    	[CategoryAttribute("CertMgr")]
    	[DescriptionAttribute("This is the certificate store to search for certificates.")]
    	[Browsable(false)]
    	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    	public byte[] CertStoreB {
    		// Returns the sink's bytes as they are, with no charset conversion.
    		get {
    			try {
    				return obj.GetCertStore();
    			}
    			catch(SshException e) {
    			throw new RaldaRixException(e, "CertMgr");}
    		}
    		set {
    			// The incoming array is cloned, so later changes the caller makes to it do not
    			// reach the sink. Null is passed through as null.
    			try {obj.SetCertStore(value==null?(byte[])null:(byte[])value.Clone()); }
    			catch(SshException e) {
    			throw new RaldaRixException(e, "CertMgr");}
    		}
    	}

    	///<summary>This is the certificate store to search for certificates. It will accept all the values used by <i>CertStore</i></summary>
    	[CategoryAttribute("CertMgr")]
    	[DescriptionAttribute("This is the certificate store to search for certificates.")]
    	[DefaultValue("MY")]
    	[Browsable(true)]
    	public string CertStore {
    		get {
    			try {
    				// Both directions convert with the sink's current charset. The string form and
    				// the byte form therefore agree only while the charset stays the same.
    				return CertificateModel.TextConverter.BytesToString(obj.GetCertStore(), obj.GetCharset());
    			}
    			catch(SshException e) {
    			throw new RaldaRixException(e, "CertMgr");}
    		}
    		set {
    			try {obj.SetCertStore(CertificateModel.TextConverter.StringToBytes(value,obj.GetCharset()));}
    			catch(SshException e) {
    			throw new RaldaRixException(e, "CertMgr");}
    		}
    	}
    	/// <summary>
    	///    Setter for CertStore
    	/// </summary>
    	public void SetCertStore(byte[] value, int offset, int length) {
    		// The range given by offset and length goes to StringHelper.CopyBytes, and its result
    		// becomes the store value. No charset conversion takes place.
    		try {obj.SetCertStore(StringHelper.CopyBytes(value, offset, length));}
    			catch(SshException e) {
    			throw new RaldaRixException(e, "CertMgr");}
    	}

    	///<summary>This is the password for the certificate store (if any).</summary>
    	[CategoryAttribute("CertMgr")]
    	[DescriptionAttribute("This is the password for the certificate store (if any).")]
    	[DefaultValue("")]
    	[Browsable(true)]
    	[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    	public string CertStorePassword {
    		get {
    			try {
    				// Passed through unchanged. The constructor sets it to an empty string, which
    				// matches the DefaultValue attribute.
    				return obj.GetCertStorePassword();
    			}
    			catch(SshException e) {
    			throw new RaldaRixException(e, "CertMgr");}
    		}
    		set {
    			try {obj.SetCertStorePassword(value);}
    			catch(SshException e) {
    			throw new RaldaRixException(e, "CertMgr");}
    		}
    	}

    	///<summary>This is the type of certificate store for CertStore .</summary>
    	[CategoryAttribute("CertMgr")]
    	[DescriptionAttribute("This is the type of certificate store for CertStore .")]
    	[DefaultValue(CertStoreTypes.cstUser)]
    	[Browsable(true)]
    	[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    	public CertStoreTypes CertStoreType {
    		get {
    			try {
    				// The sink stores the store type as an int, and the cast goes both ways
    				// without range checking. An int with no enum member comes back as an unnamed
    				// CertStoreTypes value.
    				return (CertStoreTypes) obj.GetCertStoreType();
    			}
    			catch(SshException e) {
    			throw new RaldaRixException(e, "CertMgr");}
    		}
    		set {
    			try {obj.SetCertStoreType((int)value);}
    			catch(SshException e) {
    			throw new RaldaRixException(e, "CertMgr");}
    		}
    	}

    	///<summary>This is the exported certificate string.</summary>
    	[CategoryAttribute("CertMgr")]
    	[DescriptionAttribute("This is the exported certificate string.")]
    	[Browsable(false)]
    	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    	[ReadOnly(true)]
    	public byte[] ExportedCertB {
    		get {
    			try {
    				// Read-only byte view of the sink's last export, returned without conversion.
    				return obj.GetExportedCert();
    			}
    			catch(SshException e) {
    			throw new RaldaRixException(e, "CertMgr");}
    		}
    	}

    	///<summary>This is the exported certificate string.</summary>
    	[CategoryAttribute("CertMgr")]
    	[DescriptionAttribute("This is the exported certificate string.")]
    	[DefaultValue("")]
    	[Browsable(false)]
    	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    	public string ExportedCert {
    		get {
    			try {
    				// The same export decoded with the sink's charset. For binary formats such as
    				// PFX, the byte form is the one that keeps the data unchanged.
    				return CertificateModel.TextConverter.BytesToString(obj.GetExportedCert(), obj.GetCharset());
    			}
    			catch(SshException e) {
    			throw new RaldaRixException(e, "CertMgr");}
    		}
    	}

    	///<summary>This is the format to which the certificate is exported.</summary>
    	[CategoryAttribute("CertMgr")]
    	[DescriptionAttribute("This is the format to which the certificate is exported.")]
    	[DefaultValue("PFX")]
    	[Browsable(true)]
    	[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    	public string ExportFormat {
    		get {
    			try {
    				// The format string is passed through as text, and this layer does not check
    				// it against any list.
    				return obj.GetExportFormat();
    			}
    			catch(SshException e) {
    			throw new RaldaRixException(e, "CertMgr");}
    		}
    		set {
    			try {obj.SetExportFormat(value);}
    			catch(SshException e) {
    			throw new RaldaRixException(e, "CertMgr");}
    		}
    	}

    	///<summary>This controls whether to export the private key.</summary>
    	[CategoryAttribute("CertMgr")]
    	[DescriptionAttribute("This controls whether to export the private key.")]
    	[DefaultValue(true)]
    	[Browsable(true)]
    	[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    	public bool ExportPrivateKey {
    		get {
    			try {
    				// A plain pass-through of the flag. The constructor starts it at true.
    				return obj.GetExportPrivateKey();
    			}
    			catch(SshException e) {
    			throw new RaldaRixException(e, "CertMgr");}
    		}
    		set {
    			try {obj.SetExportPrivateKey(value);}
    			catch(SshException e) {
    			throw new RaldaRixException(e, "CertMgr");}
    		}
    	}
    /// <summary>Validates the certificate using CRLs.</summary>
    	public Task CheckCRL() {
    		// Each overload without a token passes CancellationToken.None, so the call cannot be
    		// cancelled, and at the end the sink's token is reset to that same value.
    		return CheckCRL(CancellationToken.None);
    	}

    	/// <summary>
    	/// The shared shape of every operation: check disposal, capture the sink, check the runtime
    	/// key, lock, install the token, await the sink, then clean up. Only SshException is
    	/// translated, and anything else propagates unchanged.
    	/// </summary>
    	public async Task CheckCRL(CancellationToken cancellationToken) {
    		if (disposed) throw new System.ObjectDisposedException("CertMgr");
    		// Capturing obj in a local makes the rest of the call, including the finally block,
    		// use the same sink even if the field changes.
    		CertificateSink localObj = obj;
    		if (localObj == null) throw new System.ObjectDisposedException("CertMgr");
    		// The license check runs before locking, so an unlicensed call fails without waiting
    		// for the lock.
    		RTKCheck();
    		// entered records whether this call took the lock. The token is installed, reset and
    		// the lock released only when entered is true.
    		bool entered = await objLock.TryEnterAsync(cancellationToken);
    		if (entered) objLock.MarkOwned();
    		try {
    			if (entered) localObj.SetCancellationToken(cancellationToken);
    			await localObj.CheckCRLAsync();
    		}
    		catch (SshException e) {
    			// A TaskCanceledException anywhere in the chain is rethrown here. Any other
    			// failure becomes the component's exception type.
    			CheckCancelException(e);
    			throw new RaldaRixException(e, "CertMgr");
    		}
    		finally {
    			// The token is reset to None so a later call without a token does not inherit this
    			// one. This is skipped after disposal, when the sink has already been disposed.
    			if (entered && !disposed) localObj.SetCancellationToken(CancellationToken.None);
    			objLock.ExitIf(entered);
    		}
    	}
    /// <summary>Validates the certificate using OCSP.</summary>
    	public Task CheckOCSP() {
    		return CheckOCSP(CancellationToken.None);
    	}

    	/// <summary>
    	/// Same flow as CheckCRL. The sink's OCSP check runs against the certificate currently
    	/// selected in the sink.
    	/// </summary>
    	public async Task CheckOCSP(CancellationToken cancellationToken) {
    		if (disposed) throw new System.ObjectDisposedException("CertMgr");
    		CertificateSink localObj = obj;
    		if (localObj == null) throw new System.ObjectDisposedException("CertMgr");
    		RTKCheck();
    		bool entered = await objLock.TryEnterAsync(cancellationToken);
    		if (entered) objLock.MarkOwned();
    		try {
    			if (entered) localObj.SetCancellationToken(cancellationToken);
    			await localObj.CheckOCSPAsync();
    		}
    		catch (SshException e) {
    			CheckCancelException(e);
    			throw new RaldaRixException(e, "CertMgr");
    		}
    		finally {
    			if (entered && !disposed) localObj.SetCancellationToken(CancellationToken.None);
    			objLock.ExitIf(entered);
    		}
    	}
    /// <summary>Sets or retrieves a configuration setting.</summary>
    	public Task<string> Config(string configurationString) {
    		return Config(configurationString, CancellationToken.None);
    	}

    	/// <summary>
    	/// Some keys are answered before the license check and the lock, so they work even when
    	/// RTKCheck would fail. Every other string goes to the sink.
    	/// </summary>
    	public async Task<string> Config(string configurationString, CancellationToken cancellationToken) {
    		if (disposed) throw new System.ObjectDisposedException("CertMgr");
    		CertificateSink localObj = obj;
    		if (localObj == null) throw new System.ObjectDisposedException("CertMgr");
    		// Exact, case-sensitive matches only. For example, "nodeid" or "NodeID " falls through
    		// to the sink.
    		if (configurationString == "NodeID") {
    			return NodeIdProvider.GetNodeId();
    		}
    		if (configurationString == "BuildInfo") {
    			return "26.0.9786";
    		}
    		if (configurationString == "MajorVersion") {
    			return "26";
              }
              if (configurationString == "LicenseInfo") {
                  return LicenseHelper.GetLicenseInfo(57, typeof(CertMgr), rtk, "");
              }
    			// A FIPS license check is needed only when the string sets the option. "
    			// UseFIPSCompliantAPI=true" matches after trimming and contains '='. A bare
    			// "UseFIPSCompliantAPI" query has no '=' and skips the check.
    			if (configurationString != null && configurationString.Trim().StartsWith("UseFIPSCompliantAPI", StringComparison.OrdinalIgnoreCase) && configurationString.IndexOf('=') > 0) {
    				LicenseHelper.CheckFipsLicense(rtk);
    		}
    		// All remaining keys, including FIPS settings that passed the check above, go through
    		// the same license, lock and token handling as the other operations.
    		RTKCheck();
    		bool entered = await objLock.TryEnterAsync(cancellationToken);
    		if (entered) objLock.MarkOwned();
    		try {
    			if (entered) localObj.SetCancellationToken(cancellationToken);
    			return await localObj.ConfigAsync(configurationString);
    		}
    		catch (SshException e) {
    			CheckCancelException(e);
    			throw new RaldaRixException(e, "CertMgr");
    		}
    		finally {
    			if (entered && !disposed) localObj.SetCancellationToken(CancellationToken.None);
    			objLock.ExitIf(entered);
    		}
    	}
    /// <summary>Creates a new self-signed certificate with the subject name and private key provided.</summary>
    	public Task CreateCertificate(string certSubject, int serialNumber) {
    		return CreateCertificate(certSubject, serialNumber, CancellationToken.None);
    	}

    	/// <summary>
    	/// certSubject and serialNumber are forwarded unchanged. No validation happens at this
    	/// layer, so rejecting a negative or duplicate serial number is left to the sink.
    	/// </summary>
    	public async Task CreateCertificate(string certSubject, int serialNumber, CancellationToken cancellationToken) {
    		if (disposed) throw new System.ObjectDisposedException("CertMgr");
    		CertificateSink localObj = obj;
    		if (localObj == null) throw new System.ObjectDisposedException("CertMgr");
    		RTKCheck();
    		bool entered = await objLock.TryEnterAsync(cancellationToken);
    		if (entered) objLock.MarkOwned();
    		try {
    			if (entered) localObj.SetCancellationToken(cancellationToken);
    			await localObj.CreateCertificateAsync(certSubject, serialNumber);
    		}
    		catch (SshException e) {
    			CheckCancelException(e);
    			throw new RaldaRixException(e, "CertMgr");
    		}
    		finally {
    			if (entered && !disposed) localObj.SetCancellationToken(CancellationToken.None);
    			objLock.ExitIf(entered);
    		}
    	}
    /// <summary>Creates a keyset in the Cryptographic Service Provider (CSP).</summary>
    	public Task CreateKey(string keyName) {
    		return CreateKey(keyName, CancellationToken.None);
    	}

    	/// <summary>
    	/// keyName is forwarded unchanged. An empty or null name reaches the sink as given.
    	/// </summary>
    	public async Task CreateKey(string keyName, CancellationToken cancellationToken) {
    		if (disposed) throw new System.ObjectDisposedException("CertMgr");
    		CertificateSink localObj = obj;
    		if (localObj == null) throw new System.ObjectDisposedException("CertMgr");
    		RTKCheck();
    		bool entered = await objLock.TryEnterAsync(cancellationToken);
    		if (entered) objLock.MarkOwned();
    		try {
    			if (entered) localObj.SetCancellationToken(cancellationToken);
    			await localObj.CreateKeyAsync(keyName);
    		}
    		catch (SshException e) {
    			CheckCancelException(e);
    			throw new RaldaRixException(e, "CertMgr");
    		}
    		finally {
    			if (entered && !disposed) localObj.SetCancellationToken(CancellationToken.None);
    			objLock.ExitIf(entered);
    		}
    	}
    /// <summary>Deletes the selected certificate from the specified certificate store.</summary>
    	public Task DeleteCertificate() {
    		return DeleteCertificate(CancellationToken.None);
    	}

    	/// <summary>
    	/// Takes no arguments: it acts on whatever certificate and store the sink currently holds,
    	/// so Cert and CertStore must be set beforehand.
    	/// </summary>
    	public async Task DeleteCertificate(CancellationToken cancellationToken) {
    		if (disposed) throw new System.ObjectDisposedException("CertMgr");
    		CertificateSink localObj = obj;
    		if (localObj == null) throw new System.ObjectDisposedException("CertMgr");
    		RTKCheck();
    		bool entered = await objLock.TryEnterAsync(cancellationToken);
    		if (entered) objLock.MarkOwned();
    		try {
    			if (entered) localObj.SetCancellationToken(cancellationToken);
    			await localObj.DeleteCertificateAsync();
    		}
    		catch (SshException e) {
    			CheckCancelException(e);
    			throw new RaldaRixException(e, "CertMgr");
    		}
    		finally {
    			if (entered && !disposed) localObj.SetCancellationToken(CancellationToken.None);
    			objLock.ExitIf(entered);
    		}
    	}
    /// <summary>Deletes the keyset represented by the given key name in the Cryptographic Service Provider (CSP)</summary>
    	public Task DeleteKey(string keyName) {
    		return DeleteKey(keyName, CancellationToken.None);
    	}

    	/// <summary>
    	/// Mirrors CreateKey. The name is forwarded unchanged, and any failure from the sink, such
    	/// as a name with no keyset, comes back as the component's exception type.
    	/// </summary>
    	public async Task DeleteKey(string keyName, CancellationToken cancellationToken) {
    		if (disposed) throw new System.ObjectDisposedException("CertMgr");
    		CertificateSink localObj = obj;
    		if (localObj == null) throw new System.ObjectDisposedException("CertMgr");
    		RTKCheck();
    		bool entered = await objLock.TryEnterAsync(cancellationToken);
    		if (entered) objLock.MarkOwned();
    		try {
    			if (entered) localObj.SetCancellationToken(cancellationToken);
    			await localObj.DeleteKeyAsync(keyName);
    		}
    		catch (SshException e) {
    			CheckCancelException(e);
    			throw new RaldaRixException(e, "CertMgr");
    		}
    		finally {
    			if (entered && !disposed) localObj.SetCancellationToken(CancellationToken.None);
    			objLock.ExitIf(entered);
    		}
    	}
    /// <summary>Exports the currently selected certificate to file or the ExportedCert property in the format specified by ExportFormat.</summary>
    	public Task ExportCertificate(string certFile, string password) {
    		return ExportCertificate(certFile, password, CancellationToken.None);
    	}

    	/// <summary>
    	/// certFile and password are forwarded unchanged. The method takes no format argument of
    	/// its own.
    	/// </summary>
    	public async Task ExportCertificate(string certFile, string password, CancellationToken cancellationToken) {
    		if (disposed) throw new System.ObjectDisposedException("CertMgr");
    		CertificateSink localObj = obj;
    		if (localObj == null) throw new System.ObjectDisposedException("CertMgr");
    		RTKCheck();
    		bool entered = await objLock.TryEnterAsync(cancellationToken);
    		if (entered) objLock.MarkOwned();
    		try {
    			if (entered) localObj.SetCancellationToken(cancellationToken);
    			await localObj.ExportCertificateAsync(certFile, password);
    		}
    		catch (SshException e) {
    			CheckCancelException(e);
    			throw new RaldaRixException(e, "CertMgr");
    		}
    		finally {
    			if (entered && !disposed) localObj.SetCancellationToken(CancellationToken.None);
    			objLock.ExitIf(entered);
    		}
    	}
    /// <summary>Generates a CSR from the provided subject and key.</summary>
    	public Task<string> GenerateCSR(string certSubject, string keyName) {
    		return GenerateCSR(certSubject, keyName, CancellationToken.None);
    	}

    	/// <summary>
    	/// Returns the sink's string result as it is. A failure produces an exception rather than
    	/// an empty string from this layer.
    	/// </summary>
    	public async Task<string> GenerateCSR(string certSubject, string keyName, CancellationToken cancellationToken) {
    		if (disposed) throw new System.ObjectDisposedException("CertMgr");
    		CertificateSink localObj = obj;
    		if (localObj == null) throw new System.ObjectDisposedException("CertMgr");
    		RTKCheck();
    		bool entered = await objLock.TryEnterAsync(cancellationToken);
    		if (entered) objLock.MarkOwned();
    		try {
    			if (entered) localObj.SetCancellationToken(cancellationToken);
    			return await localObj.GenerateCSRAsync(certSubject, keyName);
    		}
    		catch (SshException e) {
    			CheckCancelException(e);
    			throw new RaldaRixException(e, "CertMgr");
    		}
    		finally {
    			if (entered && !disposed) localObj.SetCancellationToken(CancellationToken.None);
    			objLock.ExitIf(entered);
    		}
    	}
    /// <summary>Imports a certificate from file to the specified certificate store.</summary>
    	public Task ImportCertificate(string certFile, string password, string subject) {
    		return ImportCertificate(certFile, password, subject, CancellationToken.None);
    	}

    	/// <summary>
    	/// The file, password and subject are forwarded unchanged. The destination is the store
    	/// held by the sink, not an argument of this call.
    	/// </summary>
    	public async Task ImportCertificate(string certFile, string password, string subject, CancellationToken cancellationToken) {
    		if (disposed) throw new System.ObjectDisposedException("CertMgr");
    		CertificateSink localObj = obj;
    		if (localObj == null) throw new System.ObjectDisposedException("CertMgr");
    		RTKCheck();
    		bool entered = await objLock.TryEnterAsync(cancellationToken);
    		if (entered) objLock.MarkOwned();
    		try {
    			if (entered) localObj.SetCancellationToken(cancellationToken);
    			await localObj.ImportCertificateAsync(certFile, password, subject);
    		}
    		catch (SshException e) {
    			CheckCancelException(e);
    			throw new RaldaRixException(e, "CertMgr");
    		}
    		finally {
    			if (entered && !disposed) localObj.SetCancellationToken(CancellationToken.None);
    			objLock.ExitIf(entered);
    		}
    	}
    /// <summary>Imports a certificate signed by a CA for the given request.</summary>
    	public Task ImportSignedCSR(byte[] signedCSR, string keyName) {
    		return ImportSignedCSR(signedCSR, keyName, CancellationToken.None);
    	}

    	/// <summary>
    	/// signedCSR is handed over as the same array reference, not cloned the way CertStoreB's
    	/// setter clones its value.
    	/// </summary>
    	public async Task ImportSignedCSR(byte[] signedCSR, string keyName, CancellationToken cancellationToken) {
    		if (disposed) throw new System.ObjectDisposedException("CertMgr");
    		CertificateSink localObj = obj;
    		if (localObj == null) throw new System.ObjectDisposedException("CertMgr");
    		RTKCheck();
    		bool entered = await objLock.TryEnterAsync(cancellationToken);
    		if (entered) objLock.MarkOwned();
    		try {
    			if (entered) localObj.SetCancellationToken(cancellationToken);
    			await localObj.ImportSignedCSRAsync(signedCSR, keyName);
    		}
    		catch (SshException e) {
    			CheckCancelException(e);
    			throw new RaldaRixException(e, "CertMgr");
    		}
    		finally {
    			if (entered && !disposed) localObj.SetCancellationToken(CancellationToken.None);
    			objLock.ExitIf(entered);
    		}
    	}
    /// <summary>Issues and immediately signs a certificate (acts as a local CA).</summary>
    	public Task IssueCertificate(string certSubject, int serialNumber) {
    		return IssueCertificate(certSubject, serialNumber, CancellationToken.None);
    	}

    	/// <summary>
    	/// Same argument handling as CreateCertificate. Both values reach the sink unchanged.
    	/// </summary>
    	public async Task IssueCertificate(string certSubject, int serialNumber, CancellationToken cancellationToken) {
    		if (disposed) throw new System.ObjectDisposedException("CertMgr");
    		CertificateSink localObj = obj;
    		if (localObj == null) throw new System.ObjectDisposedException("CertMgr");
    		RTKCheck();
    		bool entered = await objLock.TryEnterAsync(cancellationToken);
    		if (entered) objLock.MarkOwned();
    		try {
    			if (entered) localObj.SetCancellationToken(cancellationToken);
    			await localObj.IssueCertificateAsync(certSubject, serialNumber);
    		}
    		catch (SshException e) {
    			CheckCancelException(e);
    			throw new RaldaRixException(e, "CertMgr");
    		}
    		finally {
    			if (entered && !disposed) localObj.SetCancellationToken(CancellationToken.None);
    			objLock.ExitIf(entered);
    		}
    	}
    /// <summary>This method lists the certificate stores in the Windows system registry for the user system.</summary>
    	public Task<string> ListCertificateStores() {
    		return ListCertificateStores(CancellationToken.None);
    	}

    	/// <summary>
    	/// Returns the sink's string result. The lock is held for the whole call, so other
    	/// operations on this instance wait until it finishes.
    	/// </summary>
    	public async Task<string> ListCertificateStores(CancellationToken cancellationToken) {
    		if (disposed) throw new System.ObjectDisposedException("CertMgr");
    		CertificateSink localObj = obj;
    		if (localObj == null) throw new System.ObjectDisposedException("CertMgr");
    		RTKCheck();
    		bool entered = await objLock.TryEnterAsync(cancellationToken);
    		if (entered) objLock.MarkOwned();
    		try {
    			if (entered) localObj.SetCancellationToken(cancellationToken);
    			return await localObj.ListCertificateStoresAsync();
    		}
    		catch (SshException e) {
    			CheckCancelException(e);
    			throw new RaldaRixException(e, "CertMgr");
    		}
    		finally {
    			if (entered && !disposed) localObj.SetCancellationToken(CancellationToken.None);
    			objLock.ExitIf(entered);
    		}
    	}
    /// <summary>Lists information about keysets in a Cryptographic Service Provider (CSP).</summary>
    	public Task<string> ListKeys() {
    		return ListKeys(CancellationToken.None);
    	}

    	/// <summary>
    	/// Returns the sink's string result. The token installed beforehand is the one the sink
    	/// sees for the whole call.
    	/// </summary>
    	public async Task<string> ListKeys(CancellationToken cancellationToken) {
    		if (disposed) throw new System.ObjectDisposedException("CertMgr");
    		CertificateSink localObj = obj;
    		if (localObj == null) throw new System.ObjectDisposedException("CertMgr");
    		RTKCheck();
    		bool entered = await objLock.TryEnterAsync(cancellationToken);
    		if (entered) objLock.MarkOwned();
    		try {
    			if (entered) localObj.SetCancellationToken(cancellationToken);
    			return await localObj.ListKeysAsync();
    		}
    		catch (SshException e) {
    			CheckCancelException(e);
    			throw new RaldaRixException(e, "CertMgr");
    		}
    		finally {
    			if (entered && !disposed) localObj.SetCancellationToken(CancellationToken.None);
    			objLock.ExitIf(entered);
    		}
    	}
    /// <summary>This method lists the certificate stores in the Windows system registry for this machine.</summary>
    	public Task<string> ListMachineStores() {
    		return ListMachineStores(CancellationToken.None);
    	}

    	/// <summary>
    	/// Same flow as ListCertificateStores, against the sink's machine-store listing.
    	/// </summary>
    	public async Task<string> ListMachineStores(CancellationToken cancellationToken) {
    		if (disposed) throw new System.ObjectDisposedException("CertMgr");
    		CertificateSink localObj = obj;
    		if (localObj == null) throw new System.ObjectDisposedException("CertMgr");
    		RTKCheck();
    		bool entered = await objLock.TryEnterAsync(cancellationToken);
    		if (entered) objLock.MarkOwned();
    		try {
    			if (entered) localObj.SetCancellationToken(cancellationToken);
    			return await localObj.ListMachineStoresAsync();
    		}
    		catch (SshException e) {
    			CheckCancelException(e);
    			throw new RaldaRixException(e, "CertMgr");
    		}
    		finally {
    			if (entered && !disposed) localObj.SetCancellationToken(CancellationToken.None);
    			objLock.ExitIf(entered);
    		}
    	}
    /// <summary>Lists the certificates in a certificate store.</summary>
    	public Task<string> ListStoreCertificates() {
    		return ListStoreCertificates(CancellationToken.None);
    	}

    	/// <summary>
    	/// Lists the store currently held by the sink, so CertStore and CertStoreType must already
    	/// be set.
    	/// </summary>
    	public async Task<string> ListStoreCertificates(CancellationToken cancellationToken) {
    		if (disposed) throw new System.ObjectDisposedException("CertMgr");
    		CertificateSink localObj = obj;
    		if (localObj == null) throw new System.ObjectDisposedException("CertMgr");
    		RTKCheck();
    		bool entered = await objLock.TryEnterAsync(cancellationToken);
    		if (entered) objLock.MarkOwned();
    		try {
    			if (entered) localObj.SetCancellationToken(cancellationToken);
    			return await localObj.ListStoreCertificatesAsync();
    		}
    		catch (SshException e) {
    			CheckCancelException(e);
    			throw new RaldaRixException(e, "CertMgr");
    		}
    		finally {
    			if (entered && !disposed) localObj.SetCancellationToken(CancellationToken.None);
    			objLock.ExitIf(entered);
    		}
    	}
    /// <summary>Reads the certificate from file.</summary>
    	public Task ReadCertificate(string fileName) {
    		return ReadCertificate(fileName, CancellationToken.None);
    	}

    	/// <summary>
    	/// fileName is forwarded unchanged. The sink decides how to read and store the result.
    	/// </summary>
    	public async Task ReadCertificate(string fileName, CancellationToken cancellationToken) {
    		if (disposed) throw new System.ObjectDisposedException("CertMgr");
    		CertificateSink localObj = obj;
    		if (localObj == null) throw new System.ObjectDisposedException("CertMgr");
    		RTKCheck();
    		bool entered = await objLock.TryEnterAsync(cancellationToken);
    		if (entered) objLock.MarkOwned();
    		try {
    			if (entered) localObj.SetCancellationToken(cancellationToken);
    			await localObj.ReadCertificateAsync(fileName);
    		}
    		catch (SshException e) {
    			CheckCancelException(e);
    			throw new RaldaRixException(e, "CertMgr");
    		}
    		finally {
    			if (entered && !disposed) localObj.SetCancellationToken(CancellationToken.None);
    			objLock.ExitIf(entered);
    		}
    	}
    /// <summary>Reads a CSR.</summary>
    	public Task<string> ReadCSR(string CSR) {
    		return ReadCSR(CSR, CancellationToken.None);
    	}

    	/// <summary>
    	/// The argument is a string here, while SignCSR takes a byte array. Only the sink
    	/// interprets its contents.
    	/// </summary>
    	public async Task<string> ReadCSR(string CSR, CancellationToken cancellationToken) {
    		if (disposed) throw new System.ObjectDisposedException("CertMgr");
    		CertificateSink localObj = obj;
    		if (localObj == null) throw new System.ObjectDisposedException("CertMgr");
    		RTKCheck();
    		bool entered = await objLock.TryEnterAsync(cancellationToken);
    		if (entered) objLock.MarkOwned();
    		try {
    			if (entered) localObj.SetCancellationToken(cancellationToken);
    			return await localObj.ReadCSRAsync(CSR);
    		}
    		catch (SshException e) {
    			CheckCancelException(e);
    			throw new RaldaRixException(e, "CertMgr");
    		}
    		finally {
    			if (entered && !disposed) localObj.SetCancellationToken(CancellationToken.None);
    			objLock.ExitIf(entered);
    		}
    	}
    /// <summary>Reset the CertMgr control.</summary>
    	public Task Reset() {
    		return Reset(CancellationToken.None);
    	}

    	/// <summary>
    	/// Only the sink is reset. rtk, rtk_pass, disposed and InvokeThrough belong to this wrapper
    	/// and keep their values.
    	/// </summary>
    	public async Task Reset(CancellationToken cancellationToken) {
    		if (disposed) throw new System.ObjectDisposedException("CertMgr");
    		CertificateSink localObj = obj;
    		if (localObj == null) throw new System.ObjectDisposedException("CertMgr");
    		RTKCheck();
    		bool entered = await objLock.TryEnterAsync(cancellationToken);
    		if (entered) objLock.MarkOwned();
    		try {
    			if (entered) localObj.SetCancellationToken(cancellationToken);
    			await localObj.ResetAsync();
    		}
    		catch (SshException e) {
    			CheckCancelException(e);
    			throw new RaldaRixException(e, "CertMgr");
    		}
    		finally {
    			if (entered && !disposed) localObj.SetCancellationToken(CancellationToken.None);
    			objLock.ExitIf(entered);
    		}
    	}
    /// <summary>Save the certificate to file.</summary>
    	public Task SaveCertificate(string fileName) {
    		return SaveCertificate(fileName, CancellationToken.None);
    	}

    	/// <summary>
    	/// fileName is forwarded unchanged, and the sink writes the certificate it currently holds.
    	/// </summary>
    	public async Task SaveCertificate(string fileName, CancellationToken cancellationToken) {
    		if (disposed) throw new System.ObjectDisposedException("CertMgr");
    		CertificateSink localObj = obj;
    		if (localObj == null) throw new System.ObjectDisposedException("CertMgr");
    		RTKCheck();
    		bool entered = await objLock.TryEnterAsync(cancellationToken);
    		if (entered) objLock.MarkOwned();
    		try {
    			if (entered) localObj.SetCancellationToken(cancellationToken);
    			await localObj.SaveCertificateAsync(fileName);
    		}
    		catch (SshException e) {
    			CheckCancelException(e);
    			throw new RaldaRixException(e, "CertMgr");
    		}
    		finally {
    			if (entered && !disposed) localObj.SetCancellationToken(CancellationToken.None);
    			objLock.ExitIf(entered);
    		}
    	}
    /// <summary>This method shows the certificate chain for the specified certificate. It is formatted as a string.</summary>
    	public Task<string> ShowCertificateChain() {
    		return ShowCertificateChain(CancellationToken.None);
    	}

    	/// <summary>
    	/// Returns the sink's string result for the certificate currently held by the sink.
    	/// </summary>
    	public async Task<string> ShowCertificateChain(CancellationToken cancellationToken) {
    		if (disposed) throw new System.ObjectDisposedException("CertMgr");
    		CertificateSink localObj = obj;
    		if (localObj == null) throw new System.ObjectDisposedException("CertMgr");
    		RTKCheck();
    		bool entered = await objLock.TryEnterAsync(cancellationToken);
    		if (entered) objLock.MarkOwned();
    		try {
    			if (entered) localObj.SetCancellationToken(cancellationToken);
    			return await localObj.ShowCertificateChainAsync();
    		}
    		catch (SshException e) {
    			CheckCancelException(e);
    			throw new RaldaRixException(e, "CertMgr");
    		}
    		finally {
    			if (entered && !disposed) localObj.SetCancellationToken(CancellationToken.None);
    			objLock.ExitIf(entered);
    		}
    	}
    /// <summary>Returns a signed CSR.</summary>
    	public Task<string> SignCSR(byte[] CSR, int serialNumber) {
    		return SignCSR(CSR, serialNumber, CancellationToken.None);
    	}

    	/// <summary>
    	/// CSR is passed as the same array reference, and the sink's string result is returned as
    	/// it is.
    	/// </summary>
    	public async Task<string> SignCSR(byte[] CSR, int serialNumber, CancellationToken cancellationToken) {
    		if (disposed) throw new System.ObjectDisposedException("CertMgr");
    		CertificateSink localObj = obj;
    		if (localObj == null) throw new System.ObjectDisposedException("CertMgr");
    		RTKCheck();
    		bool entered = await objLock.TryEnterAsync(cancellationToken);
    		if (entered) objLock.MarkOwned();
    		try {
    			if (entered) localObj.SetCancellationToken(cancellationToken);
    			return await localObj.SignCSRAsync(CSR, serialNumber);
    		}
    		catch (SshException e) {
    			CheckCancelException(e);
    			throw new RaldaRixException(e, "CertMgr");
    		}
    		finally {
    			if (entered && !disposed) localObj.SetCancellationToken(CancellationToken.None);
    			objLock.ExitIf(entered);
    		}
    	}
    	/// <summary>
    	/// Handlers return a Task, so the Fire methods can await each one in turn and catch its
    	/// failure instead of firing and forgetting.
    	/// </summary>
    	public delegate Task AsyncEventHandler<TEventArgs>(object sender, TEventArgs e);

    	/// <summary>Fires once for each certificate in the certificate chain.</summary>
    	[Description("This event shows the certificate chain for the certificate (see the ShowCertificateChain method).")]
    	public event AsyncEventHandler<CO> OnCertChain;

    	/// <summary>Fires once for each certificate being read.</summary>
    	[Description("This event lists the certificates in a store (see the ListStoreCertificates method).")]
    	public event AsyncEventHandler<CL> OnCertList;

    	/// <summary>Information about errors during data delivery.</summary>
    	[Description("Fired when information is available about errors during data delivery.")]
    	public event AsyncEventHandler<E> OnError;

    	/// <summary>Fires once for each keyset in the list.</summary>
    	[Description("This lists the keysets in a Cryptographic Service Provider (CSP); see the ListKeys method.")]
    	public event AsyncEventHandler<K> OnKeyList;

    	/// <summary>Fires once for each log message.</summary>
    	[Description("This event fires once for each log message.")]
    	public event AsyncEventHandler<L> OnLog;

    	/// <summary>Fires once for each store in the list.</summary>
    	[Description("This lists the system certificate stores (see the ListCertificateStores and ListMachineStores methods).")]
    	public event AsyncEventHandler<S> OnStoreList;

    }
}
