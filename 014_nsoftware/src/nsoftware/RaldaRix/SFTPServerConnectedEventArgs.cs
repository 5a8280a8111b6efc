using System;

namespace nsoftware.RaldaRix {
	using nsoftware.RaldaRix;

	/// <summary>Provides data for the Connected event.</summary>
	public class SFTPServerConnectedEventArgs : System.EventArgs {
		/// <summary>
		/// Charset is internal only and is not exposed to handlers.
		/// </summary>
		internal string Charset;
		internal string _ConnectionId;

		/// <summary>
		/// ConnectionId, StatusCode and Description are read-only, so the handler can only read
		/// them.
		/// </summary>
		public string ConnectionId { get { return _ConnectionId; }
		}

		internal int _StatusCode;

		public int StatusCode { get { return _StatusCode; }
		}

		internal string _Description;

		public string Description { get { return _Description; }
		}

		/// <summary>
		/// The four certificate members below are the only settable ones in this class. Values a
		/// handler writes to them are kept in the fields for the caller to read after the event
		/// returns.
		/// </summary>
		internal int _CertStoreType;
		/// <summary>Specifies the type of certificate store for CertStore.</summary>
		/// <remarks>
		/// <para>This setting tells the component what type of store it is supposed to look in for the RSA certificate specified by CertSubject.</para>
		/// <para>Valid values are as follows:</para>
		/// <para><ul><li>ctWindows (0) [Windows only]                 The system certificate store.
		/// If a system store name is provided for the CertStore property: CA, MY, ROOT, SPC, or TRUST, the selected system store will be opened.
		/// If no store name exists in CertStore, or other than those listed above, the "MY" system store is opened.</li>
		/// <li>ctFile (1)                                        A PFX (PKCS#12) file containing certificates.</li>
		/// <li>ctBlob (2)                                        The string value of the CertStore is a PKCS#12 certificate store, and must be Base64 encoded.</li>
		/// <li>ctPEMKey (3)                                  A PEM-encoded file containing the public and private keys.</li>
		/// <li>ctPPK (4)                                         A file containing the private key in PuTTY's PPK format.</li>
		/// <li>ctXMLFile (5)                                     A file containing the public and private keys in XML format.</li>
		/// <li>ctXMLBlob (6)                                     A string containing the certificate in XML format.</li>
		/// <li>ctJWKFile (7)                                     A JSON file containing both the private and public key representations as specified in RFC 7517.</li>
		/// <li>ctJWKBlob (8)                                     A string containing a key in JSON format as specified in RFC 7517. This can either contain both the public and private keys or only the public key.</li>
		/// <li>ctSecureBlob (9)                              A string containing a base64 encoded value.</li>
		/// <li>ctSSHPublicBlob (10)                      A base64 encoded ssh public key.</li>
		/// <li>ctP7BFile (11)                                    A PKCS#7 file containing certificates.</li>
		/// <li>ctP7BBlob (12)                                    A base64 encoded PKCS#7 string containing certificates.</li>
		/// <li>ctSSHPublicKeyFile (13)                   An SSH public key file (OpenSSH format).</li>
		/// <li>ctPPKFile (14)                                    A file containing the public key in PuTTy's PPK format.</li>
		/// </ul></para>
		/// </remarks>
		public int CertStoreType {
			// The value is stored as given, with no range check against the store types listed
			// above.
			get { return _CertStoreType; }
			set { _CertStoreType = value; }
		}

		internal string _CertStore;
		/// <summary>Specifies which certificate store will be opened. The meaning of this property depends on the value of CertStoreType.</summary>
		/// <remarks>
		/// This setting allows the component to locate the certificate specified by CertSubject. Its use depends upon the value of CertStoreType:
		/// 
		/// CertStoreType  CertStore
		/// ctWindows  (Client only) The system certificate store name. If no
		/// store name exists in CertStore, or a store that is not listed
		/// below, the "MY" store is opened.
		/// ctFile  The name of the certificate file.
		/// ctBlob  The string value of the certificate store.
		/// ctPEMKey  The name of the PEM-encoded certificate file.
		/// ctPPK  The name of the file containing the private key in PuTTY's
		/// ppk format.
		/// Note: This property is only available when Operating System
		/// is Windows.
		/// ctPPKFile  The name of the file containing the public key in PuTTY's
		/// ppk format.
		/// ctSSHPublicKeyFile  The name of the file containing the SSH public key in
		/// OpenSSH format.
		/// 
		/// If the store is password protected, use CertPassword to specify the password.
		/// </remarks>
		public string CertStore {
			// How this string is read depends on CertStoreType, so the two should be set together.
			get { return _CertStore; }
			set { _CertStore = value; }
		}

		/// <summary>
		/// This is only meaningful for store types that can hold encrypted keys.
		/// </summary>
		internal string _CertPassword;
		/// <summary>If the certificate store is of a type that requires a password, use this property to specify that password.</summary>
		/// <remarks>
		/// If CertStoreType is ctPEMKey, ctPPK, or ctXMLFile and the certificate is encrypted, use this property to specify the password necessary to decrypt the file.
		/// If none is provided, the component will consider the certificate unusable.
		/// If CertStoreType is ctJWKFile or ctJWKBlob, and either the Key value is encrypted or the Key is a CRT private key value that includes sensitive information, use this property to specify the password necessary to decrypt the file.
		/// If none is provided, the component will consider the key or certificate unusable.
		/// </remarks>
		public string CertPassword {
			get { return _CertPassword; }
			set { _CertPassword = value; }
		}

		/// <summary>
		/// CertSubject works together with CertStore and CertStoreType when a certificate is
		/// located.
		/// </summary>
		internal string _CertSubject;
		/// <summary>The subject of the certificate used for client SSL authentication.</summary>
		/// <remarks>
		/// When attempting to locate a certificate, the CertStore, CertStoreType, and CertSubject fields are used together.
		/// 
		/// To display the Select Certificate dialog, the dialog box CertStoreType must be set to ctWindows, CertStore must be "MY",
		/// and CertSubject must be *. This is the default configuration for the CertStore and CertSubject properties.
		/// 
		/// When the CertStore is of type ctFile, ctPEMKey, ctPPK, or ctPKCS8, CertSubject is ignored.
		/// When CertStoreType is ctBlob, ctPKCS8DER, ctPKCS8PEMBlob, or ctSSHPublicBlob, set this property to *.
		/// </remarks>
		public string CertSubject {
			get { return _CertSubject; }
			set { _CertSubject = value; }
		}

	}
}
