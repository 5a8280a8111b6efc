/*
 * Wraps a certificate-management engine object as a designer-friendly .NET component that lists,
 * creates, imports, exports, signs and checks certificates and keys in a certificate store. The
 * constructor builds a CertificateSink, seeds its default store settings, and then either checks a
 * supplied runtime key or validates through the .NET LicenseManager using the CertMgrExtraValues
 * provider. Each property forwards to the sink, and each public method first calls RTKCheck and
 * then forwards. Any EngineException is rethrown as RaldaRixException. The sink reports results
 * back through the Fire* methods, which raise the public events and route handler exceptions to
 * OnError and back into the sink.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.ComponentModel.Design.Serialization;
using System.Reflection;
using System.Security;
using System.Text;
using System.Threading;
using AeadCiphers;
using ScpIO;

namespace nsoftware.RaldaRix {
[System.ComponentModel.DefaultEventAttribute("OnStoreList")]
[System.ComponentModel.LicenseProviderAttribute(typeof(CertMgrExtraValues))]
public class CertMgr : System.ComponentModel.Component, ICertMgrCore {

	/// <summary>
	/// Engine that holds all state and does the actual work; it receives this component so it can
	/// call the Fire* methods back.
	/// </summary>
	private CertificateSink obj;
	/// <summary>
	/// Lock object shared with the sink and taken by InvokeEvent while it waits for a posted
	/// handler to finish.
	/// </summary>
	private object syncObj;
	/// <summary>
	/// Runtime key, set from the constructor argument, the RuntimeLicense setter or the license
	/// provider's cached key.
	/// </summary>
	private string rtk;
	/// <summary>
	/// Becomes true once a key check has passed, or when the caller is the design assembly, so
	/// RTKCheck runs the real check at most once per instance.
	/// </summary>
	private bool rtk_pass = false;
	/// <summary>
	/// License returned by LicenseManager.Validate on the desktop path; it is released in
	/// MyDispose.
	/// </summary>
	private System.ComponentModel.License lob;
	/// <summary>
	/// Context that events are marshalled to; Fire* methods post through it only when it is
	/// non-null and is not the current thread's context.
	/// </summary>
	private SynchronizationContext invoker;

	private static readonly object licenseManagerLock = new object();
	private static object httpCtx = null;

	/// <summary>
	/// Returns the cached httpCtx if one is set, otherwise the base lookup; any exception yields
	/// null, and a null result sends the constructor past the web-specific validation branch.
	/// </summary>
	[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Security", "CA2116:AptcaMethodsShouldOnlyCallAptcaMethods", Justification="Required for proper functionality.")]
	private static object GetHttpContext()
	{
		try {
			if (httpCtx != null) {
				return httpCtx;
			} else {
				return GetHttpContextBase();
			}
		} catch (Exception) {
			return null;
		}
	}

	private static object GetHttpContextBase()
	{
		return null;
	}
			
	// default constructor
	public CertMgr() : this(null, null) {}
	// constructor with container
	public CertMgr(System.ComponentModel.IContainer container) : this(container, null) {}
	// constructor with licence
	public CertMgr(string rtk) : this(null, rtk) {}

	// constructor with container and licence
	public CertMgr(System.ComponentModel.IContainer container, string rtk)
    : base() {
		// Registering with the container ties this component's disposal to the container's.
		if (container != null) {
			container.Add(this);
		}

		// An EngineException thrown while seeding defaults is swallowed, so the later setters in
		// this block are skipped but construction still goes on to the license step.
		try {
			syncObj = new object();
			obj = new CertificateSink(this, syncObj);
			obj.SetProductName("RaldaRix");
			obj.SetBuildNumber("9786");
			obj.SetCertStore(BufferHelper.FromString("MY"));
			obj.SetCertStorePassword("");
			obj.SetCertStoreType(0);
			obj.SetExportFormat("PFX");
			obj.SetExportPrivateKey(true);
		} catch (EngineException) {
			;
		}

		// An explicit key is checked right away, so an invalid key makes the constructor throw
		// from RuntimeLicenseHelper.
		if (rtk != null) {
			this.rtk = rtk;
			RTKCheck();
		} else {
			String designLicenseAssemblyFullName = "nsoftware.RaldaRix.Design, Version=26.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf";
			// When the calling assembly's full name matches the design assembly, the key check is
			// marked as passed without validation.
			if (Assembly.GetCallingAssembly() != null && designLicenseAssemblyFullName == Assembly.GetCallingAssembly().FullName) {
				rtk_pass = true;
			} else  if ((GetHttpContext() != null) && (System.ComponentModel.LicenseManager.CurrentContext.UsageMode == System.ComponentModel.LicenseUsageMode.Runtime)) {
				// The global LicenseManager context is swapped, so this lock keeps other threads
				// from seeing or changing it in the meantime.
				lock (typeof(System.ComponentModel.LicenseManager))
				{
					System.ComponentModel.LicenseContext savedCurrentContext = System.ComponentModel.LicenseManager.CurrentContext;
					try
					{
						// A fresh RuntimeLicenseContext is used and the saved context is restored
						// in the finally block, even when Validate throws.
						System.ComponentModel.LicenseManager.CurrentContext = new RuntimeLicenseContext();
						System.ComponentModel.LicenseManager.LockContext(licenseManagerLock);
						System.ComponentModel.LicenseManager.Validate(typeof(CertMgr), this);
						// On this web path the returned license is not kept in lob, and a
						// validation failure is ignored by the catch below.
						return;
					} catch (System.Exception) {	// We are running in web, and do not have a valid license
						return;
					} finally {
						System.ComponentModel.LicenseManager.UnlockContext(licenseManagerLock);
						System.ComponentModel.LicenseManager.CurrentContext = savedCurrentContext;
					}
				}
			} else {
				// LicenseManager.Validate throws a LicenseException when no license is granted;
				// CertMgrExtraValues denies one only when it gets a null context.
				lob = System.ComponentModel.LicenseManager.Validate(typeof(CertMgr), this);
			}
		}
	}

	[DefaultValue("")]
	[CategoryAttribute("CertMgr")]
	[DescriptionAttribute("Runtime license key (derived automatically from the development license).")]
	[System.ComponentModel.Browsable(false)]
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
	public string RuntimeLicense {
		get {
			// A non-empty stored key is returned as is; otherwise the helper is asked for a key
			// for product 57, and the result is cached in rtk. Any failure is ignored, so the
			// property yields "" rather than null.
			if (rtk != null && rtk.Length > 0) {
				return rtk;
			}
			try {
				int outlen = 0;
				rtk = RuntimeLicenseHelper.GetRuntimeKey(57, typeof(CertMgr), ref outlen);
			} catch (Exception) {}
			return rtk ?? "";
		}
		// Null or empty values are ignored and leave the current key in place. "-" is the only way
		// to clear the key: it is first stored, because its length is 1, and then replaced with
		// null.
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
	/// If CheckRuntimeKey throws, rtk_pass stays false and the exception reaches the caller
	/// unwrapped, so the next public call repeats the check.
	/// </summary>
	private void RTKCheck() {
		if (!rtk_pass) {
			RuntimeLicenseHelper.CheckRuntimeKey(57, typeof(CertMgr), rtk);
			rtk_pass = true;
		}
	}

	/// <summary>
	/// The license is nulled after disposal so a repeated call skips it; the sink reference is
	/// kept.
	/// </summary>
	private void MyDispose()
	{
		// now you want to Dispose of the license
		if (lob != null) {
			lob.Dispose();
			lob = null;
		}
		// now you want to Dispose of the inner object
		if (obj != null) {
			obj.Dispose();
		}
	}

	protected override void Dispose(bool disposing)
	{
		// The finally block makes the base Component disposal run, which also removes it from its
		// container, even if releasing the license or sink throws.
		try {
			MyDispose();
		} finally {
			base.Dispose(disposing);
		}
	}

	#region Event handlers declarations
	[Description("This event shows the certificate chain for the certificate (see the ShowCertificateChain method).")]
	public event OnCertChainHandler OnCertChain;
	public delegate void OnCertChainHandler(object sender, CertMgrCertChainEventArgs e);
	[EditorBrowsable(EditorBrowsableState.Never)]
	public void FireCertChain(byte[] certEncoded, string certSubject, string certIssuer, string certSerialNumber, int trustStatus, int trustInfo) {
	if(OnCertChain != null) {
		CertMgrCertChainEventArgs e = new CertMgrCertChainEventArgs();
		e.Charset = obj.GetCharset(); e._CertEncodedB = certEncoded; e._CertSubject = certSubject; e._CertIssuer = certIssuer; e._CertSerialNumber = certSerialNumber; e._TrustStatus = trustStatus; e._TrustInfo = trustInfo; 
		try {
			// Marshal only when a foreign context is set; otherwise the handler runs on the thread
			// that fired the event.
			if (invoker != null && invoker != SynchronizationContext.Current) {
				InvokeEvent(OnCertChain, e);
		} else {
			OnCertChain(this, e);
		}
} catch (Exception ex) {
		// A handler exception is wrapped with code -1, reported to OnError, and handed back to the
		// sink through RaiseEventError instead of escaping into the engine.
		EngineException ce = new EngineException(ex, -1, "An unhandled error occurred in the CertChain event handler: " + ex.Message);
		ReportEventError(ce);
		obj.RaiseEventError(ce);
	}
	}
}
	[Description("This event lists the certificates in a store (see the ListStoreCertificates method).")]
	public event OnCertListHandler OnCertList;
	public delegate void OnCertListHandler(object sender, CertMgrCertListEventArgs e);
	[EditorBrowsableAttribute(EditorBrowsableState.Never)]
	public void FireCertList(byte[] certEncoded, string certSubject, string certIssuer, string certSerialNumber, bool hasPrivateKey) {
		if(OnCertList != null) {
			CertMgrCertListEventArgs e = new CertMgrCertListEventArgs();
			e.Charset = obj.GetCharset(); e._CertEncodedB = certEncoded; e._CertSubject = certSubject; e._CertIssuer = certIssuer; e._CertSerialNumber = certSerialNumber; e._HasPrivateKey = hasPrivateKey; 
            try {
		if (invoker != null && invoker != SynchronizationContext.Current) {
			InvokeEvent(OnCertList, e);
	} else {
		OnCertList(this, e);
	}
} catch (Exception ex) {
	EngineException ce = new EngineException(ex, -1, "An unhandled error occurred in the CertList event handler: " + ex.Message);
	ReportEventError(ce);
	obj.RaiseEventError(ce);
}
	}
}
	[Description("Fired when information is available about errors during data delivery.")]
	public event OnErrorHandler OnError;
	public delegate void OnErrorHandler(object sender, CertMgrErrorEventArgs e);
	[EditorBrowsableAttribute(EditorBrowsableState.Never)]
	public void FireError(int errorCode, string description) {
		if(OnError != null) {
			CertMgrErrorEventArgs e = new CertMgrErrorEventArgs();
			e.Charset = obj.GetCharset(); e._ErrorCode = errorCode; e._Description = description; 
            try {
		if (invoker != null && invoker != SynchronizationContext.Current) {
			InvokeEvent(OnError, e);
	} else {
		OnError(this, e);
	}
} catch (Exception ex) {
	EngineException ce = new EngineException(ex, -1, "An unhandled error occurred in the Error event handler: " + ex.Message);
	obj.RaiseEventError(ce);
}
	}
}
	[Description("This lists the keysets in a Cryptographic Service Provider (CSP); see the ListKeys method.")]
	public event OnKeyListHandler OnKeyList;
	public delegate void OnKeyListHandler(object sender, CertMgrKeyListEventArgs e);
	[EditorBrowsableAttribute(EditorBrowsableState.Never)]
	public void FireKeyList(string keyContainer, int keyType, string algId, int keyLen) {
		if(OnKeyList != null) {
			CertMgrKeyListEventArgs e = new CertMgrKeyListEventArgs();
			e.Charset = obj.GetCharset(); e._KeyContainer = keyContainer; e._KeyType = keyType; e._AlgId = algId; e._KeyLen = keyLen; 
            try {
		if (invoker != null && invoker != SynchronizationContext.Current) {
			InvokeEvent(OnKeyList, e);
	} else {
		OnKeyList(this, e);
	}
} catch (Exception ex) {
	EngineException ce = new EngineException(ex, -1, "An unhandled error occurred in the KeyList event handler: " + ex.Message);
	ReportEventError(ce);
	obj.RaiseEventError(ce);
}
	}
}
	[Description("This event fires once for each log message.")]
	public event OnLogHandler OnLog;
	public delegate void OnLogHandler(object sender, CertMgrLogEventArgs e);
	[EditorBrowsableAttribute(EditorBrowsableState.Never)]
	public void FireLog(int logLevel, string message, string logType) {
		if(OnLog != null) {
			CertMgrLogEventArgs e = new CertMgrLogEventArgs();
			e.Charset = obj.GetCharset(); e._LogLevel = logLevel; e._Message = message; e._LogType = logType; 
            try {
		if (invoker != null && invoker != SynchronizationContext.Current) {
			InvokeEvent(OnLog, e);
	} else {
		OnLog(this, e);
	}
} catch (Exception ex) {
	EngineException ce = new EngineException(ex, -1, "An unhandled error occurred in the Log event handler: " + ex.Message);
	ReportEventError(ce);
	obj.RaiseEventError(ce);
}
	}
}
	[Description("This lists the system certificate stores (see the ListCertificateStores and ListMachineStores methods).")]
	public event OnStoreListHandler OnStoreList;
	public delegate void OnStoreListHandler(object sender, CertMgrStoreListEventArgs e);
	[EditorBrowsableAttribute(EditorBrowsableState.Never)]
	public void FireStoreList(string certStore) {
		if(OnStoreList != null) {
			CertMgrStoreListEventArgs e = new CertMgrStoreListEventArgs();
			e.Charset = obj.GetCharset(); e._CertStore = certStore; 
            try {
		if (invoker != null && invoker != SynchronizationContext.Current) {
			InvokeEvent(OnStoreList, e);
	} else {
		OnStoreList(this, e);
	}
} catch (Exception ex) {
	EngineException ce = new EngineException(ex, -1, "An unhandled error occurred in the StoreList event handler: " + ex.Message);
	ReportEventError(ce);
	obj.RaiseEventError(ce);
}
	}
}
	/// <summary>
	/// Raises OnError directly on the current thread without setting Charset. An exception thrown
	/// by that handler here is not caught inside this method.
	/// </summary>
	void ReportEventError(EngineException ce) {
		if (OnError != null)
		{
			CertMgrErrorEventArgs e = new CertMgrErrorEventArgs();
			e._ErrorCode = ce.GetCode();
			e._Description = ce.GetMessage();
			this.OnError(this, e);
		}
	}
	#endregion

	#region Method to support InvokeThrough 

	[Description("If set to a valid Control, all event calls are synchronized through it.")]
	[DefaultValue((string) null)]
	[System.ComponentModel.Browsable(true)]
	public SynchronizationContext InvokeThrough {
		// Both accessors throw, so InvokeThrough cannot be used to set invoker on this target.
		get { throw new RaldaRixException("InvokeThrough is not supported in net6.0", "CertMgr"); }
		set { throw new RaldaRixException("InvokeThrough is not supported in net6.0", "CertMgr"); }
	}

	/// <summary>
	/// Runs an event handler on the invoker context and blocks the calling thread until that
	/// handler returns. The wait polls while the caller holds syncObj.
	/// </summary>
	private void InvokeEvent(Delegate onEventDelegate, object onEventArgs)
	{
		bool finished;
		lock (syncObj)
		{
			finished = false;
			// Post is asynchronous, so completion is tracked through the captured finished flag
			// rather than through a return value.
			this.invoker.Post(new SendOrPostCallback((obj) =>
			{
				try
				{
					onEventDelegate.DynamicInvoke(this, onEventArgs);
				}
				finally
				{
					// The flag is set in finally so the wait loop ends even when the handler
					// throws; that exception stays on the posted callback's side.
					finished = true;
				}
			}), (object)null);
			// Polls in 10 ms steps until the posted callback has run.
			while (!finished)
				ThreadWaiter.Wait(syncObj, 10);
		}
	}
	#endregion

	#region SyncRoot
	[Description("Gets or sets an object that can be used to synchronize access to this component.")]
	[System.ComponentModel.Browsable(false)]
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public object SyncRoot {
		get {
			// Both accessors delegate to the sink, so the lock object is the one the engine itself
			// uses.
			return obj.GetSyncRoot();
		}
		set {
			obj.SetSyncRoot(value);
		}
	}
	#endregion

	#region Properties

	[CategoryAttribute("CertMgr")]
	[DescriptionAttribute("This is the currently selected certificate.")]
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
	[System.ComponentModel.Browsable(true)]
	[EditorAttribute("nsoftware.RaldaRix.CertificateUITypeEditor, nsoftware.RaldaRix.Design, Version=26.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
	public Certificate Cert {
		get {
			try {
				// Each read wraps the sink's native certificate in a new Certificate; a null
				// native certificate stays null.
				NativeCertificate cert = obj.GetCert();
				return cert != null ? new Certificate(cert) : null;
			} catch (EngineException _e) {
				throw new RaldaRixException(_e, "CertMgr");
			}
		}
		set {
			try {
				// The public wrapper is unwrapped to the native object before it is stored, and
				// null clears the selection.
				obj.SetCert(value != null ? value.Unwrap() : null);
			} catch (EngineException _e) {
				throw new RaldaRixException(_e, "CertMgr");
			}
		}
	}

	[CategoryAttribute("CertMgr")]
	[DescriptionAttribute("This is a list of extensions used by the currently selected certificate.")]
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
	[System.ComponentModel.Browsable(false)]
	public CertExtensionList CertExtensions {
		get {
			try {
				// Builds a new list wrapper over the sink's extensions on every read.
				return new CertExtensionList(obj.GetCertExtensions(), false);
			} catch (EngineException _e) {
				throw new RaldaRixException(_e, "CertMgr");
			}
		}
	}

	[CategoryAttribute("CertMgr")]
	[DescriptionAttribute("This is the certificate store to search for certificates.")]
	[System.ComponentModel.Browsable(false)]
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public byte[] CertStoreB {
		get {
			try {
				return obj.GetCertStore();
			} catch (EngineException _e) {
				throw new RaldaRixException(_e, "CertMgr");
			}
		}
		set {
			try {
				// The array is cloned, so later changes to the caller's buffer do not alter the
				// stored store name.
				obj.SetCertStore(value != null ? (byte[])value.Clone() : null);
			} catch (EngineException _e) {
				throw new RaldaRixException(_e, "CertMgr");
			}
		}
	}

	[DescriptionAttribute("This is the certificate store to search for certificates.")]
	[CategoryAttribute("CertMgr")]
	[DefaultValue("MY")]
	[System.ComponentModel.Browsable(true)]
	public string CertStore {
		get {
			try {
				// Bytes are decoded with the sink's current charset, so changing the charset
				// changes how the same stored bytes read.
				return ByteTextConverter.GetString(obj.GetCertStore(), obj.GetCharset());
			} catch (EngineException _e) {
				throw new RaldaRixException(_e, "CertMgr");
			}
		}
		set {
			try {
				obj.SetCertStore(ByteTextConverter.GetBytes(value, obj.GetCharset()));
			} catch (EngineException _e) {
				throw new RaldaRixException(_e, "CertMgr");
			}
		}
	}

	public void SetCertStore(byte[] value, int offset, int length) {
		try {
			// Only the given range is stored; for example, offset 2 and length 3 on a 10-byte
			// buffer store bytes 2 to 4.
			obj.SetCertStore(BufferHelper.Slice(value, offset, length));
		} catch (EngineException _e) {
			throw new RaldaRixException(_e, "CertMgr");
		}
	}

	[CategoryAttribute("CertMgr")]
	[DescriptionAttribute("This is the password for the certificate store (if any).")]
	[DefaultValue("")]
	[System.ComponentModel.Browsable(true)]
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
	public string CertStorePassword {
		get {
			try {
				return obj.GetCertStorePassword();
			} catch (EngineException _e) {
				throw new RaldaRixException(_e, "CertMgr");
			}
		}
		set {
			try {
				obj.SetCertStorePassword(value);
			} catch (EngineException _e) {
				throw new RaldaRixException(_e, "CertMgr");
			}
		}
	}

	[CategoryAttribute("CertMgr")]
	[DescriptionAttribute("This is the type of certificate store for CertStore .")]
	[DefaultValue(CertStoreTypes.cstUser)]
	[System.ComponentModel.Browsable(true)]
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
	public CertStoreTypes CertStoreType {
		get {
			try {
				// The sink keeps the type as an int, and it is cast to and from the enum without
				// range checks here.
				return (CertStoreTypes)obj.GetCertStoreType();
			} catch (EngineException _e) {
				throw new RaldaRixException(_e, "CertMgr");
			}
		}
		set {
			try {
				obj.SetCertStoreType((int)value);
			} catch (EngineException _e) {
				throw new RaldaRixException(_e, "CertMgr");
			}
		}
	}

	[CategoryAttribute("CertMgr")]
	[DescriptionAttribute("This is the exported certificate string.")]
	[ReadOnly(true)]
	[System.ComponentModel.Browsable(false)]
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public byte[] ExportedCertB {
		get {
			try {
				return obj.GetExportedCert();
			} catch (EngineException _e) {
				throw new RaldaRixException(_e, "CertMgr");
			}
		}
	}

	[DescriptionAttribute("This is the exported certificate string.")]
	[CategoryAttribute("CertMgr")]
	[DefaultValue("")]
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	[System.ComponentModel.Browsable(false)]
	public string ExportedCert {
		get {
			try {
				// Same bytes as ExportedCertB, decoded with the sink's charset.
				return ByteTextConverter.GetString(obj.GetExportedCert(), obj.GetCharset());
			} catch (EngineException _e) {
				throw new RaldaRixException(_e, "CertMgr");
			}
		}
	}

	[CategoryAttribute("CertMgr")]
	[DescriptionAttribute("This is the format to which the certificate is exported.")]
	[DefaultValue("PFX")]
	[System.ComponentModel.Browsable(true)]
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
	public string ExportFormat {
		get {
			try {
				return obj.GetExportFormat();
			} catch (EngineException _e) {
				throw new RaldaRixException(_e, "CertMgr");
			}
		}
		set {
			try {
				obj.SetExportFormat(value);
			} catch (EngineException _e) {
				throw new RaldaRixException(_e, "CertMgr");
			}
		}
	}

	[CategoryAttribute("CertMgr")]
	[DescriptionAttribute("This controls whether to export the private key.")]
	[DefaultValue(true)]
	[System.ComponentModel.Browsable(true)]
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
	public bool ExportPrivateKey {
		get {
			try {
				return obj.GetExportPrivateKey();
			} catch (EngineException _e) {
				throw new RaldaRixException(_e, "CertMgr");
			}
		}
		set {
			try {
				obj.SetExportPrivateKey(value);
			} catch (EngineException _e) {
				throw new RaldaRixException(_e, "CertMgr");
			}
		}
	}

	#endregion

	#region Default values
	// These functions are used at design time by the IDE to persist only 
	// those properties whose code-behind value differs from the default.
	/// <summary>
	/// Used internally by the IDE.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	private bool ShouldSerializeCert() {
		// The designer calls this by naming convention and persists Cert only when a certificate
		// is selected.
		return Cert != null;
	}

	#endregion

	#region Methods

	/// <summary>
	/// Every public method follows this order: check the runtime key, call the sink, and convert
	/// EngineException into RaldaRixException tagged "CertMgr".
	/// </summary>
	public void CheckCRL() {
		RTKCheck();
		try {
			obj.CheckCRL();
		} catch (EngineException _e) {
			throw new RaldaRixException(_e, "CertMgr");
		}
	}


	public void CheckOCSP() {
		RTKCheck();
		try {
			obj.CheckOCSP();
		} catch (EngineException _e) {
			throw new RaldaRixException(_e, "CertMgr");
		}
	}



	/// <summary>
	/// The keys handled first (NodeID, BuildInfo, MajorVersion, LicenseInfo and SetEditionAndPlat=)
	/// are answered before RTKCheck, so they work without a valid runtime key.
	/// </summary>
	public String Config(String configurationString) {
		if(configurationString == "NodeID")
			return MachineIdentity.GetNodeId();
		if(configurationString == "BuildInfo")
			return "26.0.9786";
		if(configurationString == "MajorVersion")
			return "26";
		if(configurationString == "LicenseInfo")
			return RuntimeLicenseHelper.GetLicenseInfo(57, typeof(CertMgr), rtk, "");
		// The text after the prefix is passed on; for "SetEditionAndPlat=XY" the helper receives
		// "XY".
		if(configurationString.StartsWith("SetEditionAndPlat=", StringComparison.InvariantCulture)) {
			RuntimeLicenseHelper.SetEditionAndPlatform(configurationString.Substring("SetEditionAndPlat=".Length));
			return "";
		}
		// The match ignores case and leading spaces and needs an '=' after the first character.
		// For example, " usefipscompliantapi=true" enables FIPS mode and is then still forwarded
		// to the sink below.
		if (configurationString != null && configurationString.Trim().StartsWith("UseFIPSCompliantAPI", StringComparison.CurrentCultureIgnoreCase) && configurationString.IndexOf('=') > 0) {
			RuntimeLicenseHelper.EnableFips(rtk);
		}
		{
		// All other settings need a passing key check before the sink interprets them.
		RTKCheck();
			try {
				return obj.Config(configurationString);
			} catch (EngineException _e) {
				throw new RaldaRixException(_e, "CertMgr");
			}
		}
	}


	public void CreateCertificate(string certSubject, int serialNumber) {
		RTKCheck();
		try {
			obj.CreateCertificate(certSubject, serialNumber);
		} catch (EngineException _e) {
			throw new RaldaRixException(_e, "CertMgr");
		}
	}


	public void CreateKey(string keyName) {
		RTKCheck();
		try {
			obj.CreateKey(keyName);
		} catch (EngineException _e) {
			throw new RaldaRixException(_e, "CertMgr");
		}
	}


	public void DeleteCertificate() {
		RTKCheck();
		try {
			obj.DeleteCertificate();
		} catch (EngineException _e) {
			throw new RaldaRixException(_e, "CertMgr");
		}
	}


	public void DeleteKey(string keyName) {
		RTKCheck();
		try {
			obj.DeleteKey(keyName);
		} catch (EngineException _e) {
			throw new RaldaRixException(_e, "CertMgr");
		}
	}


	public void ExportCertificate(string certFile, string password) {
		RTKCheck();
		try {
			obj.ExportCertificate(certFile, password);
		} catch (EngineException _e) {
			throw new RaldaRixException(_e, "CertMgr");
		}
	}


	/// <summary>
	/// Returns the sink's result string unchanged; for keyName the sink decides how it is resolved.
	/// </summary>
	public string GenerateCSR(string certSubject, string keyName) {
		RTKCheck();
		try {
			return obj.GenerateCSR(certSubject, keyName);;
		} catch (EngineException _e) {
			throw new RaldaRixException(_e, "CertMgr");
		}
	}


	public void ImportCertificate(string certFile, string password, string subject) {
		RTKCheck();
		try {
			obj.ImportCertificate(certFile, password, subject);
		} catch (EngineException _e) {
			throw new RaldaRixException(_e, "CertMgr");
		}
	}


	public void ImportSignedCSR(byte[] signedCSR, string keyName) {
		RTKCheck();
		try {
			obj.ImportSignedCSR(signedCSR, keyName);
		} catch (EngineException _e) {
			throw new RaldaRixException(_e, "CertMgr");
		}
	}


	public void IssueCertificate(string certSubject, int serialNumber) {
		RTKCheck();
		try {
			obj.IssueCertificate(certSubject, serialNumber);
		} catch (EngineException _e) {
			throw new RaldaRixException(_e, "CertMgr");
		}
	}


	public string ListCertificateStores() {
		RTKCheck();
		try {
			return obj.ListCertificateStores();;
		} catch (EngineException _e) {
			throw new RaldaRixException(_e, "CertMgr");
		}
	}


	public string ListKeys() {
		RTKCheck();
		try {
			return obj.ListKeys();;
		} catch (EngineException _e) {
			throw new RaldaRixException(_e, "CertMgr");
		}
	}


	public string ListMachineStores() {
		RTKCheck();
		try {
			return obj.ListMachineStores();;
		} catch (EngineException _e) {
			throw new RaldaRixException(_e, "CertMgr");
		}
	}


	public string ListStoreCertificates() {
		RTKCheck();
		try {
			return obj.ListStoreCertificates();;
		} catch (EngineException _e) {
			throw new RaldaRixException(_e, "CertMgr");
		}
	}


	public void ReadCertificate(string fileName) {
		RTKCheck();
		try {
			obj.ReadCertificate(fileName);
		} catch (EngineException _e) {
			throw new RaldaRixException(_e, "CertMgr");
		}
	}


	public string ReadCSR(string CSR) {
		RTKCheck();
		try {
			return obj.ReadCSR(CSR);;
		} catch (EngineException _e) {
			throw new RaldaRixException(_e, "CertMgr");
		}
	}


	public void Reset() {
		RTKCheck();
		try {
			obj.Reset();
		} catch (EngineException _e) {
			throw new RaldaRixException(_e, "CertMgr");
		}
	}


	public void SaveCertificate(string fileName) {
		RTKCheck();
		try {
			obj.SaveCertificate(fileName);
		} catch (EngineException _e) {
			throw new RaldaRixException(_e, "CertMgr");
		}
	}


	public string ShowCertificateChain() {
		RTKCheck();
		try {
			return obj.ShowCertificateChain();;
		} catch (EngineException _e) {
			throw new RaldaRixException(_e, "CertMgr");
		}
	}


	/// <summary>
	/// The CSR is passed as raw bytes along with the serial number to use, and the sink's string
	/// result is returned.
	/// </summary>
	public string SignCSR(byte[] CSR, int serialNumber) {
		RTKCheck();
		try {
			return obj.SignCSR(CSR, serialNumber);;
		} catch (EngineException _e) {
			throw new RaldaRixException(_e, "CertMgr");
		}
	}
	#endregion
	#region PropertyDescriptor override code

	[DefaultValue("RaldaRix 2026 - www.nsoftware.example")]
	[EditorAttribute("nsoftware.RaldaRix.AboutCertMgrTypeEditor, nsoftware.RaldaRix.Design, Version=26.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
	[DescriptionAttribute("Information about the component. Click to visit the product web page.")]
	[ParenthesizePropertyName(true)]
	public string About{
		// The text is fixed, and the setter discards values so the designer can show the property
		// as editable.
		get { return "RaldaRix 2026 [Build 9786]"; }
		set {}
	}
	#endregion
}

/// <summary>
/// License provider named by the class attribute. It returns a null license only for a null
/// context, so Validate fails only then; every other path grants a ByteLicense.
/// </summary>
internal class CertMgrExtraValues : LicenseProvider {
	public override License GetLicense(LicenseContext context,
			Type type, object instance, bool allowExceptions) {
		ByteLicense license = null;

		if(context == null)
			return null;

		// At runtime a key saved in the license context, such as one embedded by the build, takes
		// priority and is returned without asking the helper.
		if (context.UsageMode == LicenseUsageMode.Runtime) {
			// return the cached license
			string cachedLicense = null;
			try { cachedLicense = context.GetSavedLicenseKey(type, null); } catch (Exception) {}
			if (cachedLicense != null) {
				// The key is encoded with Encoding.Default plus a trailing NUL. It is also pushed
				// into the instance's RuntimeLicense, which casts instance to CertMgr.
				license = new ByteLicense(Encoding.Default.GetBytes(cachedLicense + "\0" ));
				((CertMgr) instance).RuntimeLicense = cachedLicense;
			}
			if (license != null) 
				return license;
		}

		// This is reached only when no cached key was returned, so license is always null here.
		if (license == null)  {
			// Force validation if it hasn't been done yet, and cache (again).

			String lic = null;
			int outlen = 0;
			// A key from the helper is saved into the context so later runtime calls find it
			// cached; a helper failure just leaves nothing saved.
			try { lic = RuntimeLicenseHelper.GetRuntimeKey(57, type, ref outlen); } catch (Exception) {}
			if (lic != null)
				context.SetSavedLicenseKey(type, lic);
		}

		// No license key found anywhere so use a null license object
		return new ByteLicense(null);
	}
}
}
