// Copied from the async half (Annotations/RaldaRix.Async.cs, which is out of the build): the sync
// CertMgr raises these events and they exist nowhere else. Adapted to the sync component: based on
// EventArgs with a parameterless constructor, and text decoding through ScpIO.ByteTextConverter.
using System;

namespace nsoftware.RaldaRix {
/// <summary>
/// Carries one certificate of a certificate chain and its trust status.
/// </summary>
public class CertMgrCertChainEventArgs : EventArgs { 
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
		get { return ScpIO.ByteTextConverter.BytesToString(CertEncodedB, Charset); }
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
	public CertMgrCertChainEventArgs() { }
} // CertMgrCertChainEventArgs

/// <summary>
/// Carries one certificate listed from a certificate store.
/// </summary>
public class CertMgrCertListEventArgs : EventArgs { 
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
		get { return ScpIO.ByteTextConverter.BytesToString(CertEncodedB, Charset); }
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
	public CertMgrCertListEventArgs() { }
} // CertMgrCertListEventArgs

/// <summary>
/// Carries information about an error.
/// </summary>
public class CertMgrErrorEventArgs : EventArgs { 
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
	public CertMgrErrorEventArgs() { }
} // CertMgrErrorEventArgs

/// <summary>
/// Returns information about a key in the device key store.
/// </summary>
public class CertMgrKeyListEventArgs : EventArgs { 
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
	public CertMgrKeyListEventArgs() { }
} // CertMgrKeyListEventArgs

/// <summary>
/// Fired once for each log message.
/// </summary>
public class CertMgrLogEventArgs : EventArgs { 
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
	public CertMgrLogEventArgs() { }
} // CertMgrLogEventArgs

/// <summary>
/// Reports the certificate stores on the computer.
/// </summary>
public class CertMgrStoreListEventArgs : EventArgs { 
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
	public CertMgrStoreListEventArgs() { }
} // CertMgrStoreListEventArgs
}
