using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Threading;
using System.Linq;
using System.Net.Sockets;
using System.Net.Security;
namespace Annotations {
	/// <summary>
	/// The marker attribute is applied to its own declaration as well as to the other attribute
	/// types.
	/// </summary>
	[Annotations.MarkerAttribute]
	sealed class MarkerAttribute: System.Attribute {}
}
namespace ByteAnnotations {
	[Annotations.MarkerAttribute]
	[System.AttributeUsage((System.AttributeTargets.Class | System.AttributeTargets.Property | System.AttributeTargets.Field | System.AttributeTargets.Event | System.AttributeTargets.Parameter | System.AttributeTargets.ReturnValue | System.AttributeTargets.GenericParameter), AllowMultiple=false, Inherited=false)]
	sealed class ByteArrayAttribute: System.Attribute {
		public readonly byte[] Bytes;
		/// <summary>
		/// Wraps a single byte in a one-element array, so readers handle both constructors the same
		/// way through Bytes.
		/// </summary>
		public ByteArrayAttribute(byte e) { Bytes = new byte[] {e}; }
		/// <summary>
		/// Keeps the caller's array reference as given, with no copy and no null check.
		/// </summary>
		public ByteArrayAttribute(byte[] e) { Bytes = e; }
	}
	[Annotations.MarkerAttribute]
	[AttributeUsage(System.AttributeTargets.Class | System.AttributeTargets.Struct | System.AttributeTargets.Method | System.AttributeTargets.Interface | System.AttributeTargets.Delegate, AllowMultiple = false, Inherited = false)]
	sealed class ByteAttribute: System.Attribute {
		public readonly byte Value;
		public ByteAttribute(byte e) { Value = e; }
	}
}
namespace nsoftware.@async.RaldaRix {
/// <summary>
/// Carries one certificate of a certificate chain and its trust status.
/// </summary>
public class CertMgrCertChainEventArgs : AsyncEventArgs  { 
	/// <summary>
	/// Only the encoded-text property reads this; the other members of this type ignore it.
	/// </summary>
	internal string Charset;


	/// <summary>
	/// The contents of the certificate object, in encoded form.
	/// </summary>
	internal byte[] _CertEncodedB;
	/// <summary>
	/// Returns the backing array itself, so a handler that writes into it changes the bytes that
	/// CertEncoded decodes afterwards.
	/// </summary>
	public byte[] CertEncodedB {
		get { return _CertEncodedB; }
	}
	public string CertEncoded {
		// Decoded on every read rather than cached, so each access of CertEncoded converts
		// CertEncodedB again using the Charset held by this instance.
		get { return CertificateModel.TextConverter.BytesToString(CertEncodedB, Charset); }
	}

	/// <summary>
	/// The subject of the certificate, which is the name of the certificate owner.
	/// </summary>
	internal string _CertSubject;
	public string CertSubject {
		get { return _CertSubject; }
	}

	/// <summary>
	/// The issuer of the certificate, which is the name of the Certificate Authority (<B>CA</B>) that issued the certificate.
	/// </summary>
	internal string _CertIssuer;
	public string CertIssuer {
		get { return _CertIssuer; }
	}

	/// <summary>
	/// The serial number of the certificate.
	/// </summary>
	/// <remarks>
	/// A serial number is the unique number assigned to a certificate by the owner <B>CA</B>.
	/// </remarks>
	internal string _CertSerialNumber;
	public string CertSerialNumber {
		get { return _CertSerialNumber; }
	}

	/// <summary>
	/// The trust status of the certificate chain.
	/// </summary>
	internal int _TrustStatus;
	public int TrustStatus {
		get { return _TrustStatus; }
	}

	/// <summary>
	/// Additional certificate trust information.
	/// </summary>
	internal int _TrustInfo;
	public int TrustInfo {
		get { return _TrustInfo; }
	}

	/// <summary>
	/// Fields start at their defaults (null, zero, false) until the raiser fills the internal
	/// members.
	/// </summary>
	public CertMgrCertChainEventArgs(CancellationToken cancellationToken) : base(cancellationToken) { }
} // CertMgrCertChainEventArgs

/// <summary>
/// Carries one certificate listed from a certificate store.
/// </summary>
public class CertMgrCertListEventArgs : AsyncEventArgs  { 
	/// <summary>
	/// Only the encoded-text property reads this; the other members of this type ignore it.
	/// </summary>
	internal string Charset;


	/// <summary>
	/// The contents of the certificate object, in encoded form.
	/// </summary>
	internal byte[] _CertEncodedB;
	/// <summary>
	/// Returns the backing array itself, so changes made by a handler show up in later reads of
	/// CertEncoded.
	/// </summary>
	public byte[] CertEncodedB {
		get { return _CertEncodedB; }
	}
	public string CertEncoded {
		// Decoded on every read from CertEncodedB with this instance's Charset, so the text and
		// the bytes always describe the same certificate.
		get { return CertificateModel.TextConverter.BytesToString(CertEncodedB, Charset); }
	}

	/// <summary>
	/// The subject of the certificate, which is the name of the certificate owner.
	/// </summary>
	internal string _CertSubject;
	public string CertSubject {
		get { return _CertSubject; }
	}

	/// <summary>
	/// The issuer of the certificate, which is the name of the Certificate Authority (<B>CA</B>) that issued the certificate.
	/// </summary>
	internal string _CertIssuer;
	public string CertIssuer {
		get { return _CertIssuer; }
	}

	/// <summary>
	/// The serial number of the certificate.
	/// </summary>
	/// <remarks>
	/// A serial number is the unique number assigned to a certificate by the owner <B>CA</B>.
	/// </remarks>
	internal string _CertSerialNumber;
	public string CertSerialNumber {
		get { return _CertSerialNumber; }
	}

	/// <summary>
	/// Whether the certificate contains a private key.
	/// </summary>
	internal bool _HasPrivateKey;
	public bool HasPrivateKey {
		get { return _HasPrivateKey; }
	}

	/// <summary>
	/// Fields start at their defaults (null, zero, false) until the raiser fills the internal
	/// members.
	/// </summary>
	public CertMgrCertListEventArgs(CancellationToken cancellationToken) : base(cancellationToken) { }
} // CertMgrCertListEventArgs

/// <summary>
/// Carries information about an error.
/// </summary>
public class CertMgrErrorEventArgs : AsyncEventArgs  { 
	internal string Charset;


	/// <summary>
	/// The error code for the error issued.
	/// </summary>
	internal int _ErrorCode;
	public int ErrorCode {
		get { return _ErrorCode; }
	}

	/// <summary>
	/// The textual description of the error reported.
	/// </summary>
	internal string _Description;
	public string Description {
		get { return _Description; }
	}

	/// <summary>
	/// ErrorCode stays zero and Description stays null until the raiser assigns them.
	/// </summary>
	public CertMgrErrorEventArgs(CancellationToken cancellationToken) : base(cancellationToken) { }
} // CertMgrErrorEventArgs

/// <summary>
/// Returns information about a key in the device key store.
/// </summary>
public class CertMgrKeyListEventArgs : AsyncEventArgs  { 
	internal string Charset;


	/// <summary>
	/// The name of the key container.
	/// </summary>
	internal string _KeyContainer;
	public string KeyContainer {
		get { return _KeyContainer; }
	}

	/// <summary>
	/// The key type.
	/// </summary>
	internal int _KeyType;
	public int KeyType {
		get { return _KeyType; }
	}

	/// <summary>
	/// The algorithm identifier used to generate the key.
	/// </summary>
	internal string _AlgId;
	public string AlgId {
		get { return _AlgId; }
	}

	/// <summary>
	/// The key length.
	/// </summary>
	internal int _KeyLen;
	public int KeyLen {
		get { return _KeyLen; }
	}

	/// <summary>
	/// Numeric fields stay zero and strings stay null until the raiser assigns them.
	/// </summary>
	public CertMgrKeyListEventArgs(CancellationToken cancellationToken) : base(cancellationToken) { }
} // CertMgrKeyListEventArgs

/// <summary>
/// Fired once for each log message.
/// </summary>
public class CertMgrLogEventArgs : AsyncEventArgs  { 
	internal string Charset;


	/// <summary>
	/// Verbosity level of the event.
	/// </summary>
	internal int _LogLevel;
	public int LogLevel {
		get { return _LogLevel; }
	}

	/// <summary>
	/// This is the log message. The contents of this parameter vary.
	/// </summary>
	internal string _Message;
	public string Message {
		get { return _Message; }
	}

	/// <summary>
	/// The type of log event.
	/// </summary>
	internal string _LogType;
	public string LogType {
		get { return _LogType; }
	}

	/// <summary>
	/// LogLevel stays zero and both strings stay null until the raiser assigns them.
	/// </summary>
	public CertMgrLogEventArgs(CancellationToken cancellationToken) : base(cancellationToken) { }
} // CertMgrLogEventArgs

/// <summary>
/// Reports the certificate stores on the computer.
/// </summary>
public class CertMgrStoreListEventArgs : AsyncEventArgs  { 
	internal string Charset;


	/// <summary>
	/// The name of the store.
	/// </summary>
	/// <remarks>
	/// This is the name of the store.  An example of a common store name is 'ROOT'.
	/// </remarks>
	internal string _CertStore;
	public string CertStore {
		get { return _CertStore; }
	}

	/// <summary>
	/// CertStore stays null until the raiser assigns it.
	/// </summary>
	public CertMgrStoreListEventArgs(CancellationToken cancellationToken) : base(cancellationToken) { }
} // CertMgrStoreListEventArgs

public class AboutTypeEditor {
	internal const string ABOUT_TEXT = "RaldaRix 2026 [Build 9786]";
	/// <summary>
	/// Always returns null, whatever value is passed in.
	/// </summary>
	public virtual object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value) { return null; }
} // AboutTypeEditor

public class AsyncEventArgs : EventArgs {
	/// <summary>
	/// Provides information about an event and propagates cancellation status to the async method caller.
	/// </summary>
	/// <param name="cancellationToken">A token for monitoring cancellation requests.</param>
    public AsyncEventArgs(CancellationToken cancellationToken) {
		// Stored once here, so every derived event type hands handlers the token of the operation
		// that raised the event.
		CancellationToken = cancellationToken;
    }

	/// <summary>
	/// A token for monitoring cancellation requests.
	/// </summary>
    public CancellationToken CancellationToken { get; }
} // AsyncEventArgs
}
