using System;
using System.Threading;

namespace nsoftware.@async.RaldaRix {
    /// <summary><para>Fired when a connection is successfully established.</para></summary>
    public class SFTPServerConnectedEventArgs : AsyncEventArgs {
        /// <summary>
        /// Internal, so handlers never see it; only code in this assembly can read or set it.
        /// </summary>
        internal string Charset;
		
        /// <summary>
        /// The token is handed to the AsyncEventArgs base unchanged; every event-args class in this
        /// file is built the same way.
        /// </summary>
        public SFTPServerConnectedEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {}

        /// <summary>
        ///   <para>The unique identifier for this connection.</para>
        /// </summary>
        /// <remarks>
        ///   <para>When multiple connections are created, this unique id may be used to identify each connection.</para>
        /// </remarks>
        public string ConnectionId { 
        	// Read-only for handlers. Each value in this class comes from an internal field that
        	// this assembly fills before the handler sees it.
        	get { return _ConnectionId; }
        }
        /// <summary>
        /// Unset, a string field stays null, not the empty string.
        /// </summary>
        internal string _ConnectionId;
		
        /// <summary>
        ///   <para>Set this to a non-zero value to refuse a client connection.</para>
        /// </summary>
        /// <remarks>
        ///   <para>This parameter is used to return an error status code to the connected client to explain refusal to  connect. A value of 0 means accept connection, as normal.</para><para>For TCP connections, the socket will be closed automatically when this event returns to indicate a connection refusal.</para>
        /// </remarks>
        public int StatusCode { 
        	get { return _StatusCode; }
        }
        /// <summary>
        /// Unset, this is 0, which the remarks above treat as accepting the connection.
        /// </summary>
        internal int _StatusCode;
		
        /// <summary>
        ///   <para>Provides an explanation for refusing a connection.</para>
        /// </summary>
        /// <remarks>
        ///   <para>This property is used to send a description of any errors to the client when the client connection is refused.</para>
        /// </remarks>
        public string Description { 
        	get { return _Description; }
        }
        /// <summary>
        /// Unset, this stays null, so test for null as well as for an empty string.
        /// </summary>
        internal string _Description;
		
        /// <summary><para>Defines which type of key store is being given in the <see cref='nsoftware.@async.RaldaRix.SFTPServerConnectedEventArgs.CertStore'/> value.</para></summary>
        /// <remarks><para>Defines which type of data is contained in the <see cref='nsoftware.@async.RaldaRix.SFTPServerConnectedEventArgs.CertStore'/> parameter. The <see cref='nsoftware.@async.RaldaRix.SFTPServerConnectedEventArgs.CertStoreType'/> describes how the certificate is stored. The following types are available:  <ul><li>cstUser (2) - Current user certificate store (default)</li><li>cstMachine (1) - Local machine certificate store</li><li>cstPFXFile (3) - PFX (PKCS #12) file containing certificate</li><li>cstPFXBlob (4) - PFX (PKCS #12) blob containing certificate</li><li>cstPuTTYKeyFile (5) - A file containing a key in PuTTY Private Key (PPK) format</li><li>cstPuTTYKeyBlob (6) - A string containing a key in PuTTY Private Key (PPK) format</li><li>cstJWKFile (7) - A file containing the certificate as a JWK (JSON Web Key)</li><li>cstJWKBlob (8) - A string containing the certificate as a JWK (JSON Web Key)</li><li>cstSSHPublicKeyBlob (10) - Set when a public key is returned from the server in RFC 4716 format</li><li>cstP7BFile (11) - PKCS#7 Certificate file</li><li>cstPPKFile (12) - PuTTY Private Key file</li><li>cstPPKBlob (13) - String containing PuTTY Private Key</li><li>cstXMLFile (14) - XML Certificate file</li><li>cstXMLBlob (15) - String containing XML Certificate</li><li>cstJKSFile (16) - Java Key Store (JKS) file</li><li>cstJKSBlob (17) - Byte array containing a Java Key Store (JKS) file</li><li>cstPEMKeyFile (18) - A file containing a PEM-encoded key (PKCS#8, PKCS#1, or SEC1)</li><li>cstPEMKeyBlob (19) - A string containing a PEM-encoded key (PKCS#8, PKCS#1, or SEC1)</li><li>cstSSHPublicKeyFile (20) - SSH public key file</li></ul></remarks>
	    public int CertStoreType { 
        	// Settable, unlike the fields above, so a handler can supply the key store type. Any
        	// int is stored; nothing here checks it against the listed codes.
        	get { return _CertStoreType; }
        	set { this._CertStoreType = value; }
        }
        /// <summary>
        /// Unset, this is 0, a value the list above does not name.
        /// </summary>
        internal int _CertStoreType;

        /// <summary><para>The name of the certificate store for the client certificate.</para></summary>
        /// <remarks><para>The meaning of this property is platform-dependent: <ul><li><b>Windows:&nbsp;</b> For user and machine certificate stores this is the name of the store from which the client certificate is selected. For files, this is the name of the file. For blobs, this is the name of the blob. If your application is running on a server, specify a machine certificate store, place the certificate in that store, and give appropriate permissions to the process running the application to access the certificate. <p>Common values for user or machine certificate stores are "MY" for a personal certificate (shared by all applications) , "Trust" for trusted roots, and "CA" for certificate authority certificates.</p><p>The store can be opened with the <b>&lt;a href=&quot;https://learn.microsoft.com/en-us/dotnet/api/system.security.cryptography.x509certificates.x509certificate2collection.open&quot;&gt;Open&lt;/a&gt;</b> or <b>&lt;a href=&quot;https://learn.microsoft.com/en-us/dotnet/api/system.security.cryptography.x509certificates.x509certificate2collection.import&quot;&gt;Import&lt;/a&gt;</b> method of the <b>&lt;a href=&quot;https://learn.microsoft.com/en-us/dotnet/api/system.security.cryptography.x509certificates.x509certificate2collection&quot;&gt;X509CertificateCollection&lt;/a&gt;</b> class. The field length limit specified in the <b>&lt;a href=&quot;https://learn.microsoft.com/en-us/dotnet/api/system.security.cryptography.x509certificates?view=net-5.0#remarks&quot;&gt;x509certificate&lt;/a&gt;</b> docs is outdated. <p>&lt;b&gt;Java:&lt;/b&gt; This is the key file name. After a successful call to the associated method this property will reflect the key file name used, whether it was set explicitly or contains a value auto-detected by the component. If not set explicitly, the component will try to find the key from the user's home directory.</p></li><li><b>Linux/macOS:&nbsp;</b> For cstPFXBlob this is a byte array containing the entire PFX certificate. For cstPFXFile, this is a path to a PFX file. For cstPuTTYKeyBlob, this is a byte array containing the entire PuTTY PPK. For cstPuTTYKeyFile, this is a path to a PuTTY PPK file. For cstJWKBlob, this is a byte array containing the JWK representation of the key. For cstJWKFile, this is a path to a file containing the JWK. For cstPEMKeyFile, this is a path to a file containing a PEM-encoded key (PKCS#8, PKCS#1, or SEC1). For cstPEMKeyBlob, this is a byte array containing a PEM-encoded key (PKCS#8, PKCS#1, or SEC1).</li></ul></para></remarks>
	    public string CertStore { 
        	// How this value is read follows CertStoreType: a store name, a file path or blob
        	// content. Set the two together, or the store is read the wrong way.
        	get { return _CertStore; }
        	set { this._CertStore = value; }
        }
        internal string _CertStore;
		
        /// <summary><para>The password for the client certificate, if applicable.</para></summary>
        /// <remarks><para>The password to use when opening a cstPFXBlob or cstPFXFile.</para></remarks>
	    public string CertPassword { 
        	// This only matters for the password-protected store types named in the remarks. It is
        	// kept exactly as the handler assigns it.
        	get { return _CertPassword; }
        	set { this._CertPassword = value; }
        }
        internal string _CertPassword;
		
        /// <summary><para>The subject of the client certificate.</para></summary>
        /// <remarks><para>Use this property to specify a value to use to search the certificate store indicated by the <see cref='nsoftware.@async.RaldaRix.SFTPServerConnectedEventArgs.CertStore'/> property.</para> <para>This property behaves different on Windows, Java and Linux.</para><para> <b>Windows</b> This property is optional if a private key object is supplied in <b>CertEffectivePrivateKey</b>. </para> <para> <b>Java</b> The class on Java differs slightly from other platforms in how the key <b>CertStore</b> is found and loaded. This is due to the nature of the Java key store. On Java this property can be set to the <b>Alias</b> of the key to load. This property can also be empty on Java it which case the <b>CertStore</b> is assumed to contain one certificate which will be used.</para> <para> <b>Linux</b> This field is ignored.</para><p>The <i>subject</i> is a comma-separated list of distinguished name fields and values. For instance, "CN=www.server.com, OU=test, C=US, E=email@domain.com". Common fields and their meanings are:<table class='split-table'><tr><th>Field</th><th>Meaning</th></tr><tr><td>CN</td><td>Common Name. Generally, a host name.</td></tr><tr><td>OU</td><td>Organizational Unit.</td></tr><tr><td>O</td><td>Organization.</td></tr><tr><td>L</td><td>Locality.</td></tr><tr><td>S</td><td>State.</td></tr><tr><td>C</td><td>Country.</td></tr><tr><td>E</td><td>Email Address.</td></tr></table> </p><p>If a field value contains a comma it must be quoted.</p><p>If the value of a field contains both a semicolon and a comma the value may be quoted with a '&lt;b&gt;#&lt;/b&gt;' character. For example, "cn=#Tyler, Barr; and Sons#". </p><p>If a value contains a double-quote character it must be escaped with another double-quote character. For example, "cn=Jim ""Bob"" Brown". The value may be enclosed in double-quote characters to preserve leading and trailing spaces. For example, "cn=""   My String  """.</p></remarks>
	    public string CertSubject { 
        	// Picks one certificate within CertStore. The quoting and escaping rules above apply
        	// to the string stored here.
        	get { return _CertSubject; }
        	set { this._CertSubject = value; }
        }
        internal string _CertSubject;
    }

    /// <summary>Fired when a client requests a connection.</summary>
    public class SFTPServerConnectionRequestEventArgs : AsyncEventArgs {
        /// <summary>
        /// Internal like the other Charset fields, so handlers cannot reach it.
        /// </summary>
        internal string Charset;
        public SFTPServerConnectionRequestEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {}

        /// <summary>
        ///   <para>The address of the client that is trying to connect.</para>
        /// </summary>
        public string Address { 
        	// Read-only: handlers can decide from the address but cannot change it.
        	get { return _Address; }
        }
        internal string _Address;
		
        /// <summary>
        ///   <para>The port number that the client is trying to connect to.</para>
        /// </summary>
        public int Port { 
        	// The port is an int. Valid TCP ports run from 0 to 65535, but the type itself does
        	// not enforce that range.
        	get { return _Port; }
        }
        internal int _Port;
		
        /// <summary>
        ///   <para>Set to True to accept the connection and False to refuse the connection.</para>
        /// </summary>
        /// <remarks>
        ///   <para>Setting this parameter to True to indicate a willingness to accept the connection.  Components monitoring the port will fire the <see cref='nsoftware.@async.RaldaRix.SFTPClient.ConnectedEvent'/> event after the connection is accepted. Otherwise the connection is refused and the value of <see cref='nsoftware.@async.RaldaRix.SFTPClient.Description'/> or <see cref='nsoftware.@async.RaldaRix.SFTPClient.StatusCode'/> should be assigned to provide more information.</para>
        /// </remarks>
        public bool Accept { 
        	// Accept is the only settable property of this event, so a handler's whole answer goes
        	// through it.
        	get { return _Accept; }
        	// Whatever value the handler leaves here when it returns is what this assembly finds
        	// in _Accept.
        	set { this._Accept = value; }
        }
        /// <summary>
        /// Unset, a bool field is false, so unless the component presets it, a handler that assigns
        /// nothing leaves the connection refused.
        /// </summary>
        internal bool _Accept;
		

    }

    /// <summary><para>Fires when a DirCreate() command is received from an SFTP client.</para></summary>
    public class SFTPServerDirCreateEventArgs : AsyncEventArgs {
        /// <summary>
        /// Same internal Charset field as in the other event classes; handlers cannot reach it.
        /// </summary>
        internal string Charset;
        public SFTPServerDirCreateEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {}

        /// <summary>
        ///   <para>The unique identifier for this connection.</para>
        /// </summary>
        /// <remarks>
        ///   <para>When multiple connections are created, this unique id may be used to identify each connection.</para>
        /// </remarks>
        public string ConnectionId { 
        	// Use this together with User to tell apart simultaneous sessions that sign in with
        	// the same name.
        	get { return _ConnectionId; }
        }
        internal string _ConnectionId;
		
        /// <summary><para>The username provided by the client for authentication.</para></summary>
        public string User { 
        	get { return _User; }
        }
        /// <summary>
        /// This is the name the client sent at sign-in, exactly as received.
        /// </summary>
        internal string _User;
		
        /// <summary><para>The path of the directory the client is trying to create.</para></summary>
        /// <remarks><para>If the path is not an absolute path, then it is relative to the client's working directory.</para></remarks>
        public string Path { 
        	// Stored as received. A relative value is not resolved against the working directory
        	// in this class.
        	get { return _Path; }
        }
        internal string _Path;
		
        /// <summary><para>The type of the file. Defined in RaldaRix SFTP Server attrib.h.</para></summary>
        public int FileType { 
        	// The attribute values from here to OtherAttributes are read-only. They describe what
        	// the client sent, and each means something only when its validity flag is set.
        	get { return _FileType; }
        }
        internal int _FileType;
		
        /// <summary><para>The length of the file in bytes. This is set only if the FileSizeValid flag is set in FileAttribBits.</para></summary>
        public long FileSize { 
        	// The size is 64-bit, so it holds values up to 9,223,372,036,854,775,807 bytes. With
        	// its flag clear, treat the value as absent.
        	get { return _FileSize; }
        }
        internal long _FileSize;
		
        /// <summary><para>The user-name or UID of the owner of the file. This is set only if the FileOwnerValid flag is set in FileAttribBits.</para></summary>
        public string FileOwner { 
        	// Owner and group are strings, so both a name and a numeric id arrive as text; for
        	// example "1000" stays a string.
        	get { return _FileOwner; }
        }
        internal string _FileOwner;
		
        /// <summary><para>The group-name or GID of the owner of the file. This is set only if the FileGroupValid flag is set in FileAttribBits.</para></summary>
        public string FileGroup { 
        	get { return _FileGroup; }
        }
        internal string _FileGroup;
		
        /// <summary>
        ///   <para>The access mode of the file. This is set only if the FilePermissionsValid flag is set in FileAttribBits.</para>
        /// </summary>
        public int FilePermissions { 
        	// This is a bit field. Test individual bits rather than comparing the whole value.
        	get { return _FilePermissions; }
        }
        internal int _FilePermissions;
		
        /// <summary><para>The UTC time-stamp when the file was created/opened. This is set only if the FileATimeValid flag is set in FileAttribBits.</para></summary>
        public long FileATime { 
        	// The time stamps are plain longs. This class does not fix their unit or epoch, so
        	// convert them only against the rule the component uses.
        	get { return _FileATime; }
        }
        internal long _FileATime;
		
        /// <summary><para>The UTC time-stamp when the file was created/opened. This is set only if the FileCreateTimeValid flag is set in FileAttribBits.</para></summary>
        public long FileCreateTime { 
        	get { return _FileCreateTime; }
        }
        internal long _FileCreateTime;
		
        /// <summary><para>The UTC time-stamp when the file was last modified. This is set only if the FileMTimeValid flag is set in FileAttribBits.</para></summary>
        public long FileMTime { 
        	get { return _FileMTime; }
        }
        internal long _FileMTime;
		
        /// <summary><para>Attribute bit-flags of the file. This is set only if the FileAttribBitsValid flag is set in FileAttribBits.</para></summary>
        public int FileAttribBits { 
        	// Read this only through the FileAttribBitsValid mask below.
        	get { return _FileAttribBits; }
        }
        internal int _FileAttribBits;
		
        /// <summary>
        ///   <para>Set of bit-flags indicating the file attributes that are set in the FileAttribBits field.</para>
        /// </summary>
        public int FileAttribBitsValid { 
        	// Test FileAttribBits against this mask. For example, a mask of 0b0101 with bits of
        	// 0b0001 means bit 0 is set, bit 2 is clear, and bits 1 and 3 are unknown.
        	get { return _FileAttribBitsValid; }
        }
        internal int _FileAttribBitsValid;
		
        /// <summary><para>Any custom file or directory attributes.</para></summary>
        public string OtherAttributes { 
        	// An opaque string. This class neither parses nor checks it.
        	get { return _OtherAttributes; }
        }
        internal string _OtherAttributes;
		
        /// <summary><para>Whether the Dir Create event will happen before or after command execution.</para></summary>
        /// <remarks><para>If this parameter is set to False, the directory has been created before the event fired. If this parameter is set to True, the directory is yet to be created. If the StatusCode parameter is explicitly set to be a non-zero number during the event, the custom user-defined code will be returned to the client by this error-code, and the custom Description will be returned to the client as the error description that is sent with the status code in the SSH SFTP protocol.</para></remarks>
        public bool BeforeExec { 
        	// The remarks give opposite states for true and false, so any handler that touches the
        	// directory itself must branch on this value first.
        	get { return _BeforeExec; }
        }
        internal bool _BeforeExec;
		
        /// <summary>
        ///   <para>A signed numeric value indicating the status of the event response that is returned to the client.</para>
        /// </summary>
        /// <remarks>
        ///   <para>The custom user-defined codes should be returned to the client by this errorcode, and the custom description should be returned to the client as the error description that is sent with the status code in the SSH SFTP protocol.</para>
        /// </remarks>
        public int StatusCode { 
        	// StatusCode is the only settable property of this event. The value left here when the
        	// handler returns is what this assembly reads from _StatusCode.
        	get { return _StatusCode; }
        	set { this._StatusCode = value; }
        }
        /// <summary>
        /// Unset, this is 0. Any other value, negative ones included, is a custom code under the
        /// remarks.
        /// </summary>
        internal int _StatusCode;
		

    }

    /// <summary><para>Fires when a DirList() command is received from an SFTP client.</para></summary>
    public class SFTPServerDirListEventArgs : AsyncEventArgs {
        /// <summary>
        /// Same internal Charset field as in the other event classes.
        /// </summary>
        internal string Charset;
        public SFTPServerDirListEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {}

        /// <summary>
        ///   <para>The unique identifier for this connection.</para>
        /// </summary>
        /// <remarks>
        ///   <para>When multiple connections are created, this unique id may be used to identify each connection.</para>
        /// </remarks>
        public string ConnectionId { 
        	get { return _ConnectionId; }
        }
        internal string _ConnectionId;
		
        /// <summary><para>The username provided by the client for authentication.</para></summary>
        public string User { 
        	// The sign-in name for this session, useful for per-user checks on which directories
        	// may be listed.
        	get { return _User; }
        }
        internal string _User;
		
        /// <summary><para>The path of the directory the client is trying to list.</para></summary>
        /// <remarks><para>If the path is not an absolute path, then it is relative to the client's working directory.</para></remarks>
        public string Path { 
        	// Stored as received. Resolving a relative path against the working directory is left
        	// to the handler.
        	get { return _Path; }
        }
        internal string _Path;
		
        /// <summary>
        ///   <para>Whether the Dir List event will happen before or after command execution.</para>
        /// </summary>
        /// <remarks>
        ///   <para>If this parameter is set to False, the directory has been listed before the event fired. If this parameter is set to True, the directory is yet to be listed. If the StatusCode parameter is explicitly set to be a non-zero number during the event, the custom user-defined code will be returned to the client by this error-code, and the custom Description will be returned to the client as the error description that is sent with the status code in the SSH SFTP protocol.</para>
        /// </remarks>
        public bool BeforeExec { 
        	// Refusing through StatusCode only makes sense when this is true, because when it is
        	// false the listing has already been produced.
        	get { return _BeforeExec; }
        }
        internal bool _BeforeExec;
		
        /// <summary>
        ///   <para>A signed numeric value indicating the status of the event response that is returned to the client.</para>
        /// </summary>
        /// <remarks>
        ///   <para>The custom user-defined codes should be returned to the client by this errorcode, and the custom description should be returned to the client as the error description that is sent with the status code in the SSH SFTP protocol.</para>
        /// </remarks>
        public int StatusCode { 
        	// The only settable property of this event, read back through _StatusCode after the
        	// handler returns.
        	get { return _StatusCode; }
        	set { this._StatusCode = value; }
        }
        /// <summary>
        /// Unset, this is 0, which reports no error to the client.
        /// </summary>
        internal int _StatusCode;
		

    }

    /// <summary><para>Fires when a DirRemove() command is received from an SFTP client.</para></summary>
    public class SFTPServerDirRemoveEventArgs : AsyncEventArgs {
        /// <summary>
        /// Same internal Charset field as in the other event classes.
        /// </summary>
        internal string Charset;
        public SFTPServerDirRemoveEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {}

        /// <summary>
        ///   <para>The unique identifier for this connection.</para>
        /// </summary>
        /// <remarks>
        ///   <para>When multiple connections are created, this unique id may be used to identify each connection.</para>
        /// </remarks>
        public string ConnectionId { 
        	get { return _ConnectionId; }
        }
        internal string _ConnectionId;
		
        /// <summary><para>The username provided by the client for authentication.</para></summary>
        public string User { 
        	// The sign-in name for this session. A handler that restricts removals per user checks
        	// it against Path.
        	get { return _User; }
        }
        internal string _User;
		
        /// <summary><para>The path of the directory the client is trying to remove.</para></summary>
        /// <remarks><para>If the path is not an absolute path, then it is relative to the client's working directory.</para></remarks>
        public string Path { 
        	// The path is not resolved here. "a/b" and "/home/u/a/b" can name the same directory,
        	// depending on the working directory.
        	get { return _Path; }
        }
        internal string _Path;
		
        /// <summary>
        ///   <para>Whether the Dir Remove event will happen before or after command execution.</para>
        /// </summary>
        /// <remarks>
        ///   <para>If this parameter is set to False, the directory has been removed before the event fired. If this parameter is set to True, the directory is yet to be removed. If the StatusCode parameter is explicitly set to be a non-zero number during the event, the custom user-defined code will be returned to the client by this error-code, and the custom Description will be returned to the client as the error description that is sent with the status code in the SSH SFTP protocol.</para>
        /// </remarks>
        public bool BeforeExec { 
        	// When this is true the directory still exists, so this is the point to refuse a
        	// removal.
        	get { return _BeforeExec; }
        }
        internal bool _BeforeExec;
		
        /// <summary>
        ///   <para>A signed numeric value indicating the status of the event response that is returned to the client.</para>
        /// </summary>
        /// <remarks>
        ///   <para>The custom user-defined codes should be returned to the client by this errorcode, and the custom description should be returned to the client as the error description that is sent with the status code in the SSH SFTP protocol.</para>
        /// </remarks>
        public int StatusCode { 
        	// The only settable property of this event. Leave it at 0 to let the removal go ahead
        	// or to report success.
        	get { return _StatusCode; }
        	set { this._StatusCode = value; }
        }
        internal int _StatusCode;
		

    }

    /// <summary><para>Fired when the current connection is closed.</para></summary>
    public class SFTPServerDisconnectedEventArgs : AsyncEventArgs {
        /// <summary>
        /// Same internal Charset field as in the other event classes.
        /// </summary>
        internal string Charset;
        public SFTPServerDisconnectedEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {}

        /// <summary>
        ///   <para>The unique identifier for this connection.</para>
        /// </summary>
        /// <remarks>
        ///   <para>When multiple connections are created, this unique id may be used to identify each connection.</para>
        /// </remarks>
        public string ConnectionId { 
        	// This matches the ConnectionId from the earlier events of the same session, so
        	// per-connection state can be released here.
        	get { return _ConnectionId; }
        }
        internal string _ConnectionId;
		
        /// <summary>
        ///   <para>An integer identifying why the disconnection occurred.</para>
        /// </summary>
        /// <remarks>
        ///   <para>By default this code is 0, indicating that the connection was closed normally. </para>
        /// </remarks>
        public int StatusCode { 
        	// All properties of this event are read-only: it reports a disconnection and has no
        	// way to change it.
        	get { return _StatusCode; }
        }
        /// <summary>
        /// Unset, this is 0, the value the remarks give for a normal close.
        /// </summary>
        internal int _StatusCode;
		
        /// <summary>
        ///   <para>A description of the disconnection.</para>
        /// </summary>
        /// <remarks>
        ///   <para>By default this description is the empty string.  This parameter is set to a description of why the disconnection occurred.</para>
        /// </remarks>
        public string Description { 
        	get { return _Description; }
        }
        /// <summary>
        /// The remarks give the empty string as the default, but a field the component never
        /// assigns stays null, so check for both.
        /// </summary>
        internal string _Description;
		

    }

    /// <summary><para>Information about errors during connect and send.</para></summary>
    public class SFTPServerErrorEventArgs : AsyncEventArgs {
        /// <summary>
        /// Same internal Charset field as in the other event classes.
        /// </summary>
        internal string Charset;
        public SFTPServerErrorEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {}

        /// <summary>
        ///   <para>The unique identifier for this connection.</para>
        /// </summary>
        /// <remarks>
        ///   <para>When multiple connections are created, this unique id may be used to identify each connection.</para>
        /// </remarks>
        public string ConnectionId { 
        	// Use this to tie the error to a session seen in earlier events.
        	get { return _ConnectionId; }
        }
        internal string _ConnectionId;
		
        /// <summary>
        ///   <para>The error code associated with the error condition.</para>
        /// </summary>
        public int ErrorCode { 
        	// The component's own error code, carried in a different property from the SFTP
        	// StatusCode that handlers set in other events.
        	get { return _ErrorCode; }
        }
        /// <summary>
        /// Read-only for handlers; unset, this is 0.
        /// </summary>
        internal int _ErrorCode;
		
        /// <summary>
        ///   <para>An explanation of the error or condition.</para>
        /// </summary>
        public string Description { 
        	// Free text for people to read. Branch on ErrorCode, not on this string.
        	get { return _Description; }
        }
        internal string _Description;
		

    }

    /// <summary><para>Fires when a FileClose() command is received from an SFTP client.</para></summary>
    public class SFTPServerFileCloseEventArgs : AsyncEventArgs {
        /// <summary>
        /// Same internal Charset field as in the other event classes.
        /// </summary>
        internal string Charset;
        public SFTPServerFileCloseEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {}

        /// <summary>
        ///   <para>The unique identifier for this connection.</para>
        /// </summary>
        /// <remarks>
        ///   <para>When multiple connections are created, this unique id may be used to identify each connection.</para>
        /// </remarks>
        public string ConnectionId { 
        	get { return _ConnectionId; }
        }
        internal string _ConnectionId;
		
        /// <summary><para>The username provided by the client for authentication.</para></summary>
        public string User { 
        	// The sign-in name of the session that owns the handle.
        	get { return _User; }
        }
        internal string _User;
		
        /// <summary>
        ///   <para>The path of the file the client is trying to close (as a file was originally opened with this path via FileOpen()).</para>
        /// </summary>
        /// <remarks>
        ///   <para>If the path is not an absolute path, then it is relative to the client's working directory.</para>
        /// </remarks>
        public string Path { 
        	// The path given when the handle was opened, useful for logging, since the handle
        	// alone says nothing about the file.
        	get { return _Path; }
        }
        internal string _Path;
		
        /// <summary>
        ///   <para>The currently active file handle that is being closed by the client via FileClose() (This corresponds to a previously returned handle from the FileOpen() event).</para>
        /// </summary>
        /// <remarks>
        ///   <para>To close an active/open file handle, the component fires this event, and when the custom event code returns without any errors, the component frees this file handle.</para>
        /// </remarks>
        public string Handle { 
        	// The handle is an opaque string. Compare it by exact value with the one accepted at
        	// FileOpen.
        	get { return _Handle; }
        }
        /// <summary>
        /// Read-only here: a handler can look up and release its own state for this handle but
        /// cannot rename it.
        /// </summary>
        internal string _Handle;
		
        /// <summary>
        ///   <para>A signed numeric value indicating the status of the event response that is returned to the client.</para>
        /// </summary>
        /// <remarks>
        ///   <para>The custom user-defined codes should be returned to the client by this errorcode, and the custom description should be returned to the client as the error description that is sent with the status code in the SSH SFTP protocol.</para>
        /// </remarks>
        public int StatusCode { 
        	// The only settable property of this event. The remarks tie freeing the handle to the
        	// handler returning without errors.
        	get { return _StatusCode; }
        	set { this._StatusCode = value; }
        }
        internal int _StatusCode;
		

    }

    /// <summary><para>Fires when a FileOpen() command is received from an SFTP client.</para></summary>
    public class SFTPServerFileOpenEventArgs : AsyncEventArgs {
        /// <summary>
        /// Same internal Charset field as in the other event classes.
        /// </summary>
        internal string Charset;
        public SFTPServerFileOpenEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {}

        /// <summary>
        ///   <para>The unique identifier for this connection.</para>
        /// </summary>
        /// <remarks>
        ///   <para>When multiple connections are created, this unique id may be used to identify each connection.</para>
        /// </remarks>
        public string ConnectionId { 
        	get { return _ConnectionId; }
        }
        internal string _ConnectionId;
		
        /// <summary><para>The username provided by the client for authentication.</para></summary>
        public string User { 
        	// The sign-in name of the session opening the file.
        	get { return _User; }
        }
        internal string _User;
		
        /// <summary><para>The path of the file the client is trying to open.</para></summary>
        /// <remarks><para>If the path is not an absolute path, then it is relative to the client's working directory.</para></remarks>
        public string Path { 
        	// The path is not resolved here. A relative value depends on the client's working
        	// directory.
        	get { return _Path; }
        }
        internal string _Path;
		
        /// <summary>
        ///   <para>This value specifies the desired access mode while opening a file, and it is a bit-mapped field, whose bits are defined in sshipconst.h.</para>
        /// </summary>
        /// <remarks>
        ///   <para>Mainly the client can ask to open a file handle for read only (acsRead), write only (acsWrite), or both (acsRead|acsWrite), but it needs to specify what the desired access should be.</para>
        /// </remarks>
        public int DesiredAccess { 
        	// Test this with masks. A read-write open is acsRead|acsWrite, so checking for
        	// equality with acsRead alone misses it.
        	get { return _DesiredAccess; }
        }
        internal int _DesiredAccess;
		
        /// <summary><para>This value specifies what should happen if the desired file does or does not exist.</para></summary>
        /// <remarks><para>Specifically, the flags can be used to tell if only a new file can be created, or only an existing file can be opened, or an existing file should be overwritten, or a file should be appended to, etc.</para></remarks>
        public int Flags { 
        	// This is separate from DesiredAccess: Flags say what to do about whether the file
        	// exists, DesiredAccess says how it may be used.
        	get { return _Flags; }
        }
        internal int _Flags;
		
        /// <summary><para>The type of the file being opened. Defined in RaldaRix SFTP Server attrib.h.</para></summary>
        /// <remarks><para>This parameter specifies the type of the file that is being opened.  Since these attributes are only advisory to the server for setting the initial file attributes at the time of file creation, and these are overridden by the file system's default settings, they are generally ignored by most SSH servers.</para></remarks>
        public int FileType { 
        	// The attribute values from here to OtherAttributes are read-only proposals for a
        	// newly created file, and each means something only when its validity flag is set.
        	get { return _FileType; }
        }
        internal int _FileType;
		
        /// <summary><para>The length of the file in bytes. This is set only if the FileSizeValid flag is set in FileAttribBits.</para></summary>
        /// <remarks><para>This parameter specifies the initial length of the file that is being opened.  Since these attributes are only advisory to the server for setting the initial file attributes at the time of file creation, and these are overridden by the file system's default settings, they are generally ignored by most SSH servers.</para></remarks>
        public long FileSize { 
        	// The size is 64-bit. A proposed initial size does not hold data yet.
        	get { return _FileSize; }
        }
        internal long _FileSize;
		
        /// <summary><para>The user-name or UID of the owner of the file. This is set only if the FileOwnerValid flag is set in FileAttribBits.</para></summary>
        /// <remarks><para>This parameter specifies the initial user-name or UID of the owner of the file that is being opened.  Since these attributes are only advisory to the server for setting the initial file attributes at the time of file creation, and these are overridden by the file system's default settings, they are generally ignored by most SSH servers.</para></remarks>
        public string FileOwner { 
        	get { return _FileOwner; }
        }
        internal string _FileOwner;
		
        /// <summary><para>The group-name or GID of the owner of the file. This is set only if the FileGroupValid flag is set in FileAttribBits.</para></summary>
        /// <remarks><para>This parameter specifies the initial group-name or GID of the owner of the file that is being opened.  Since these attributes are only advisory to the server for setting the initial file attributes at the time of file creation, and these are overridden by the file system's default settings, they are generally ignored by most SSH servers.</para></remarks>
        public string FileGroup { 
        	get { return _FileGroup; }
        }
        internal string _FileGroup;
		
        /// <summary>
        ///   <para>The access mode of the file. This is set only if the FilePermissionsValid flag is set in FileAttribBits.</para>
        /// </summary>
        /// <remarks>
        ///   <para>This parameter specifies the initial access mode of the file that is being opened.  Since these attributes are only advisory to the server for setting the initial file attributes at the time of file creation, and these are overridden by the file system's default settings, they are generally ignored by most SSH servers.</para>
        /// </remarks>
        public int FilePermissions { 
        	get { return _FilePermissions; }
        }
        internal int _FilePermissions;
		
        /// <summary>
        ///   <para>The UTC time-stamp when the file was created/opened. This is set only if the FileATimeValid flag is set in FileAttribBits.</para>
        /// </summary>
        /// <remarks>
        ///   <para>This parameter specifies the initial UTC time-stamp when the file that is being opened was created/opened.  Since these attributes are only advisory to the server for setting the initial file attributes at the time of file creation, and these are overridden by the file system's default settings, they are generally ignored by most SSH servers.</para>
        /// </remarks>
        public long FileATime { 
        	get { return _FileATime; }
        }
        internal long _FileATime;
		
        /// <summary>
        ///   <para>The UTC time-stamp when the file was created/opened. This is set only if the FileCreateTimeValid flag is set in FileAttribBits.</para>
        /// </summary>
        /// <remarks>
        ///   <para>This parameter specifies the initial UTC time-stamp when the file that is being opened was created/opened.  Since these attributes are only advisory to the server for setting the initial file attributes at the time of file creation, and these are overridden by the file system's default settings, they are generally ignored by most SSH servers.</para>
        /// </remarks>
        public long FileCreateTime { 
        	get { return _FileCreateTime; }
        }
        internal long _FileCreateTime;
		
        /// <summary>
        ///   <para>The UTC time-stamp when the file was last modified. This is set only if the FileMTimeValid flag is set in FileAttribBits.</para>
        /// </summary>
        /// <remarks>
        ///   <para>This parameter specifies the initial UTC time-stamp when the file that is being opened was last modified.  Since these attributes are only advisory to the server for setting the initial file attributes at the time of file creation, and these are overridden by the file system's default settings, they are generally ignored by most SSH servers.</para>
        /// </remarks>
        public long FileMTime { 
        	get { return _FileMTime; }
        }
        internal long _FileMTime;
		
        /// <summary>
        ///   <para>Attribute bit-flags of the file. This is set only if the FileAttribBitsValid flag is set in FileAttribBits.</para>
        /// </summary>
        /// <remarks>
        ///   <para>This parameter specifies the initial attribute bit-flags of the file that is being opened.  Since these attributes are only advisory to the server for setting the initial file attributes at the time of file creation, and these are overridden by the file system's default settings, they are generally ignored by most SSH servers.</para>
        /// </remarks>
        public int FileAttribBits { 
        	get { return _FileAttribBits; }
        }
        internal int _FileAttribBits;
		
        /// <summary>
        ///   <para>Set of bit-flags indicating the file attributes that are set in the FileAttribBits field.</para>
        /// </summary>
        /// <remarks>
        ///   <para>This parameter specifies the set of bit-flags that indicate the valid initial attribute bit-flags of the file that is being opened.  Since these attributes are only advisory to the server for setting the initial file attributes at the time of file creation, and these are overridden by the file system's default settings, they are generally ignored by most SSH servers.</para>
        /// </remarks>
        public int FileAttribBitsValid { 
        	// Read the proposed FileAttribBits only through this mask; a clear bit here leaves the
        	// matching attribute bit unknown.
        	get { return _FileAttribBitsValid; }
        }
        internal int _FileAttribBitsValid;
		
        /// <summary>
        ///   <para>Any custom file or directory attributes.</para>
        /// </summary>
        /// <remarks>
        ///   <para>This parameter specifies the custom file attributes of the file that is being opened.  Since these attributes are only advisory to the server for setting the initial file attributes at the time of file creation, and these are overridden by the file system's default settings, they are generally ignored by most SSH servers.  The OtherAttributes parameter is a byte array that is not explicitly defined by the SSH SFTP protocol, and it can be used to convey custom file attributes to/from the client and the server.  For both the client and the server, some implementations need to convey OS specific information like Windows security descriptors.  This mechanism is how any such OS specific file attributes may be conveyed to between the client and the server.</para>
        /// </remarks>
        public string OtherAttributes { 
        	get { return _OtherAttributes; }
        }
        internal string _OtherAttributes;
		
        /// <summary>
        ///   <para>The new file handle that the client is trying to open (This corresponds to a file that may have already been created or is yet to be created prior to the client sending the FileOpen() command).</para>
        /// </summary>
        /// <remarks>
        ///   <para>This parameter is optional, and when this event fires, it contains a unique handle that the client chooses while sending the FileOpen() command.  This handle value should be returned with the FileOpen() event, so that the component can explicitly perform the open file operation and reserve the file handle to be used in subsequent I/O or close file operations.</para>
        /// </remarks>
        public string Handle { 
        	// Handle is the one settable input of this event. The value left here when the handler
        	// returns is what this assembly reads from _Handle.
        	get { return _Handle; }
        	// Whatever the handler assigns becomes the string that later FileRead, FileWrite and
        	// FileClose events carry as Handle, so it must stay unique per open file.
        	set { this._Handle = value; }
        }
        /// <summary>
        /// Unset by the handler, this keeps whatever value the component put here before raising
        /// the event.
        /// </summary>
        internal string _Handle;
		
        /// <summary>
        ///   <para>Whether the File Open event will happen before or after command execution.</para>
        /// </summary>
        /// <remarks>
        ///   <para>If this parameter is set to False, the file has been opened before the event fired. If this parameter is set to True, the file is yet to be opened. If the StatusCode parameter is explicitly set to be a non-zero number during the event, the custom user-defined code will be returned to the client by this error-code, and the custom Description will be returned to the client as the error description that is sent with the status code in the SSH SFTP protocol.</para>
        /// </remarks>
        public bool BeforeExec { 
        	// When this is true no file handle exists yet, so a handler that assigns Handle does
        	// it in this phase.
        	get { return _BeforeExec; }
        }
        internal bool _BeforeExec;
		
        /// <summary>
        ///   <para> A signed numeric value indicating the status of the event response that is returned to the client.</para>
        /// </summary>
        /// <remarks>
        ///   <para>The custom user-defined codes should be returned to the client by this errorcode, and the custom description should be returned to the client as the error description that is sent with the status code in the SSH SFTP protocol.</para>
        /// </remarks>
        public int StatusCode { 
        	// The value left here when the handler returns is read back through _StatusCode; 0
        	// reports success.
        	get { return _StatusCode; }
        	set { this._StatusCode = value; }
        }
        internal int _StatusCode;
		

    }

    /// <summary><para>Fires when a FileRead() command is received from an SFTP client.</para></summary>
    public class SFTPServerFileReadEventArgs : AsyncEventArgs {
        /// <summary>
        /// Same internal Charset field as in the other event classes.
        /// </summary>
        internal string Charset;
        public SFTPServerFileReadEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {}

        /// <summary>
        ///   <para>The unique identifier for this connection.</para>
        /// </summary>
        /// <remarks>
        ///   <para>When multiple connections are created, this unique id may be used to identify each connection.</para>
        /// </remarks>
        public string ConnectionId { 
        	get { return _ConnectionId; }
        }
        internal string _ConnectionId;
		
        /// <summary><para>The username provided by the client for authentication.</para></summary>
        public string User { 
        	// The sign-in name of the session that owns the handle.
        	get { return _User; }
        }
        internal string _User;
		
        /// <summary>
        ///   <para>The currently active file handle from where the client is trying to read (This corresponds to a previously returned handle from the FileOpen() event).</para>
        /// </summary>
        /// <remarks>
        ///   <para>The FileRead() command allows reading data from a currently active file handle, that is an opened handle that is still not yet closed.</para>
        /// </remarks>
        public string Handle { 
        	// The handle is an opaque string that must match one accepted at FileOpen and not yet
        	// closed.
        	get { return _Handle; }
        }
        internal string _Handle;
		
        /// <summary><para>The byte-offset within the file from where the client is trying to read from.</para></summary>
        /// <remarks><para>The FileRead() command allows reading data from a currently active file handle, that is an opened handle that is still not yet closed.</para></remarks>
        public long FileOffset { 
        	// The offset is 64-bit, so reads can start beyond the 2 GB mark, for example at
        	// 3,221,225,472.
        	get { return _FileOffset; }
        }
        internal long _FileOffset;
		
        /// <summary>
        ///   <para>The number of bytes the client is trying to read from the current seek position in the file (FileOffset).</para>
        /// </summary>
        /// <remarks>
        ///   <para>The FileRead() command allows reading data from a currently active file handle, that is an opened handle that is still not yet closed.</para>
        /// </remarks>
        public int Length { 
        	// Length is an int, so one request asks for at most 2,147,483,647 bytes. The request
        	// covers FileOffset to FileOffset + Length - 1; an offset of 4096 with a length of
        	// 1024 covers bytes 4096 to 5119.
        	get { return _Length; }
        }
        internal int _Length;
		
        /// <summary>
        ///   <para>A signed numeric value indicating the status of the event response that is returned to the client.</para>
        /// </summary>
        /// <remarks>
        ///   <para>The custom user-defined codes should be returned to the client by this errorcode, and the custom description should be returned to the client as the error description that is sent with the status code in the SSH SFTP protocol.</para>
        /// </remarks>
        public int StatusCode { 
        	// The only settable property of this event. A non-zero value is returned to the client
        	// as a custom code.
        	get { return _StatusCode; }
        	set { this._StatusCode = value; }
        }
        internal int _StatusCode;
		

    }

    /// <summary><para>Fires when a FileRemove() command is received from an SFTP client.</para></summary>
    public class SFTPServerFileRemoveEventArgs : AsyncEventArgs {
        /// <summary>
        /// Same internal Charset field as in the other event classes.
        /// </summary>
        internal string Charset;
        public SFTPServerFileRemoveEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {}

        /// <summary>
        ///   <para>The unique identifier for this connection.</para>
        /// </summary>
        /// <remarks>
        ///   <para>When multiple connections are created, this unique id may be used to identify each connection.</para>
        /// </remarks>
        public string ConnectionId { 
        	get { return _ConnectionId; }
        }
        internal string _ConnectionId;
		
        /// <summary><para>The username provided by the client for authentication.</para></summary>
        public string User { 
        	// The sign-in name for this session. Checks on who may delete which file use it
        	// together with Path.
        	get { return _User; }
        }
        internal string _User;
		
        /// <summary>
        ///   <para>The file path on which the remove command was issued.</para>
        /// </summary>
        /// <remarks>
        ///   <para>If the path is not an absolute path, then it is relative to the client's working directory.</para>
        /// </remarks>
        public string Path { 
        	// The path is not resolved here; the same file can arrive under a relative or an
        	// absolute form.
        	get { return _Path; }
        }
        internal string _Path;
		
        /// <summary>
        ///   <para>Whether the File Remove event will happen before or after command execution.</para>
        /// </summary>
        /// <remarks>
        ///   <para>If this parameter is set to False, the file has been removed before the event fired. If this parameter is set to True, the file is yet to be removed. If the StatusCode parameter is explicitly set to be a non-zero number during the event, the custom user-defined code will be returned to the client by this error-code, and the custom Description will be returned to the client as the error description that is sent with the status code in the SSH SFTP protocol.</para>
        /// </remarks>
        public bool BeforeExec { 
        	// When this is true the file still exists, so this is the point to refuse the removal.
        	get { return _BeforeExec; }
        }
        internal bool _BeforeExec;
		
        /// <summary>
        ///   <para> A signed numeric value indicating the status of the event response that is returned to the client.</para>
        /// </summary>
        /// <remarks>
        ///   <para>The custom user-defined codes should be returned to the client by this errorcode, and the custom description should be returned to the client as the error description that is sent with the status code in the SSH SFTP protocol.</para>
        /// </remarks>
        public int StatusCode { 
        	// The only settable property of this event. Unset, it is 0, which reports success.
        	get { return _StatusCode; }
        	set { this._StatusCode = value; }
        }
        internal int _StatusCode;
		

    }

    /// <summary><para>Fires when a FileRename() command is received from an SFTP client.</para></summary>
    public class SFTPServerFileRenameEventArgs : AsyncEventArgs {
        /// <summary>
        /// Same internal Charset field as in the other event classes.
        /// </summary>
        internal string Charset;
        public SFTPServerFileRenameEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {}

        /// <summary>
        ///   <para>The unique identifier for this connection.</para>
        /// </summary>
        /// <remarks>
        ///   <para>When multiple connections are created, this unique id may be used to identify each connection.</para>
        /// </remarks>
        public string ConnectionId { 
        	get { return _ConnectionId; }
        }
        internal string _ConnectionId;
		
        /// <summary><para>The username provided by the client for authentication.</para></summary>
        public string User { 
        	// The sign-in name of the session asking for the rename.
        	get { return _User; }
        }
        internal string _User;
		
        /// <summary>
        ///   <para>The file/directory path of the original file that client is trying to rename.</para>
        /// </summary>
        /// <remarks>
        ///   <para>If the path is not an absolute path, then it is relative to the client's working directory.</para>
        /// </remarks>
        public string Path { 
        	// The source path, stored as received.
        	get { return _Path; }
        }
        internal string _Path;
		
        /// <summary>
        ///   <para>The file/directory path of the file/directory that client is trying to rename to.</para>
        /// </summary>
        /// <remarks>
        ///   <para>If the path is not an absolute path, then it is relative to the client's working directory.</para>
        /// </remarks>
        public string NewPath { 
        	// Both paths may be relative to the same working directory, so resolve both before
        	// comparing them or checking that they sit in the same tree.
        	get { return _NewPath; }
        }
        internal string _NewPath;
		
        /// <summary><para>A bit-mapped field given from the client while requesting a file itemplace operation.</para></summary>
        /// <remarks><para>This parameter is a bit-mapped field in case the implementation wants to support flags for overwrite, atomic, and native operations (recommended newer 'f-prefix' operations for each native file system).</para></remarks>
        public int Flags { 
        	// A bit field: test individual bits. A value of 0 sets none of the overwrite, atomic
        	// or native options.
        	get { return _Flags; }
        }
        internal int _Flags;
		
        /// <summary>
        ///   <para>Whether the File Rename event will happen before or after command execution.</para>
        /// </summary>
        /// <remarks>
        ///   <para>If this parameter is set to False, the file has been renamed before the event fired. If this parameter is set to True, the file is yet to be renamed. If the StatusCode parameter is explicitly set to be a non-zero number during the event, the custom user-defined code will be returned to the client by this error-code, and the custom Description will be returned to the client as the error description that is sent with the status code in the SSH SFTP protocol.</para>
        /// </remarks>
        public bool BeforeExec { 
        	// When this is true neither path has changed yet, so it is the phase in which a
        	// refusal can keep the source in place.
        	get { return _BeforeExec; }
        }
        internal bool _BeforeExec;
		
        /// <summary>
        ///   <para>A signed numeric value indicating the status of the event response that is returned to the client.</para>
        /// </summary>
        /// <remarks>
        ///   <para>The custom user-defined codes should be returned to the client by this errorcode, and the custom description should be returned to the client as the error description that is sent with the status code in the SSH SFTP protocol.</para>
        /// </remarks>
        public int StatusCode { 
        	// The only settable property of this event. The value is read back through _StatusCode
        	// after the handler returns.
        	get { return _StatusCode; }
        	set { this._StatusCode = value; }
        }
        internal int _StatusCode;
		

    }

    /// <summary><para>Fires when a FileWrite() command is received from an SFTP client.</para></summary>
    public class SFTPServerFileWriteEventArgs : AsyncEventArgs {
        /// <summary>
        /// Same internal Charset field as in the other event classes.
        /// </summary>
        internal string Charset;
        public SFTPServerFileWriteEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {}

        /// <summary>
        ///   <para>The unique identifier for this connection.</para>
        /// </summary>
        /// <remarks>
        ///   <para>When multiple connections are created, this unique id may be used to identify each connection.</para>
        /// </remarks>
        public string ConnectionId { 
        	get { return _ConnectionId; }
        }
        internal string _ConnectionId;
		
        /// <summary><para>The username provided by the client for authentication.</para></summary>
        public string User { 
        	// The sign-in name of the session writing.
        	get { return _User; }
        }
        internal string _User;
		
        /// <summary>
        ///   <para>The currently active file handle to which the client is trying to write (This corresponds to a previously returned handle from the FileOpen() event).</para>
        /// </summary>
        public string Handle { 
        	// The handle is an opaque string that must match one accepted at FileOpen and not yet
        	// closed.
        	get { return _Handle; }
        }
        internal string _Handle;
		
        /// <summary><para>The byte-offset within the file where the client is trying to write.</para></summary>
        public long FileOffset { 
        	// The offset is 64-bit and is stored exactly as the client sent it; no bounds check
        	// against the file's size happens here.
        	get { return _FileOffset; }
        }
        internal long _FileOffset;
		
        /// <summary>
        ///   <para>Whether the File Write event will happen before or after command execution.</para>
        /// </summary>
        /// <remarks>
        ///   <para>If this parameter is set to False, the file has been written before the event fired. If this parameter is set to True, the file is yet to be written. If the StatusCode parameter is explicitly set to be a non-zero number during the event, the custom user-defined code will be returned to the client by this error-code, and the custom Description will be returned to the client as the error description that is sent with the status code in the SSH SFTP protocol.</para>
        /// </remarks>
        public bool BeforeExec { 
        	// When this is true nothing has been written yet, so a handler that enforces quotas or
        	// locks refuses here.
        	get { return _BeforeExec; }
        }
        internal bool _BeforeExec;
		
        /// <summary>
        ///   <para> A signed numeric value indicating the status of the event response that is returned to the client.</para>
        /// </summary>
        /// <remarks>
        ///   <para>The custom user-defined codes should be returned to the client by this errorcode, and the custom description should be returned to the client as the error description that is sent with the status code in the SSH SFTP protocol.</para>
        /// </remarks>
        public int StatusCode { 
        	// The only settable property of this event. Unset, it is 0, which reports success.
        	get { return _StatusCode; }
        	set { this._StatusCode = value; }
        }
        internal int _StatusCode;
		

    }

    /// <summary><para>Fires when a GetAttributes() command is received from an SFTP client.</para></summary>
    public class SFTPServerGetAttributesEventArgs : AsyncEventArgs {
        /// <summary>
        /// Same internal Charset field as in the other event classes.
        /// </summary>
        internal string Charset;
        public SFTPServerGetAttributesEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {}

        /// <summary>
        ///   <para>The unique identifier for this connection.</para>
        /// </summary>
        /// <remarks>
        ///   <para>When multiple connections are created, this unique id may be used to identify each connection.</para>
        /// </remarks>
        public string ConnectionId { 
        	get { return _ConnectionId; }
        }
        internal string _ConnectionId;
		
        /// <summary><para>The username provided by the client for authentication.</para></summary>
        public string User { 
        	// The sign-in name for this session, useful when what is visible depends on the user.
        	get { return _User; }
        }
        internal string _User;
		
        /// <summary>
        ///   <para>The file/directory path for which the client is trying to retrieve the file attributes.</para>
        /// </summary>
        /// <remarks>
        ///   <para>If the path is not an absolute path, then it is relative to the client's working directory.</para>
        /// </remarks>
        public string Path { 
        	// The path is not resolved here. A relative value depends on the client's working
        	// directory.
        	get { return _Path; }
        }
        internal string _Path;
		
        /// <summary>
        ///   <para>This value specifies the requested file attributes from the set of file attributes tha need to be filled by the server.</para>
        /// </summary>
        /// <remarks>
        ///   <para>This is a bit-mapped field, whose bits are defined in sshipconst.h and is used to specify what all file attributes/bits are requested by the client.  The server can use this field to know exactly the subset of attributes that need to be filled (from this entire set of file attributes defined in the SSH SFTP protocol). Using this trimmed subset can make it more efficient for some servers to do less processing before filling the response.</para>
        /// </remarks>
        public int Flags { 
        	// A read-only request mask: fill only the properties whose bits are set here. For
        	// example, a mask with only abmSize and abmMTime set asks for FileSize and FileMTime.
        	get { return _Flags; }
        }
        internal int _Flags;
		
        /// <summary><para>The type of the file being queried. Defined in RaldaRix SFTP Server attrib.h.</para></summary>
        /// <remarks><para>If the client is interested in this attribute then it has explicitly set the abmType flag in the Flags parameter and passed it while making this request.  It is the responsibility of the server to determine and return this file attribute only if the client has explicitly asked for it.</para></remarks>
        public int FileType { 
        	// Unlike in the other attribute events, every attribute property here is settable,
        	// because this event returns attributes rather than receiving them.
        	get { return _FileType; }
        	set { this._FileType = value; }
        }
        internal int _FileType;
		
        /// <summary><para>The length of the file in bytes. This is set only if the abmSize flag is set in FileAttribBits.</para></summary>
        /// <remarks><para>If the client is interested in this attribute then it has explicitly set the abmSize flag in the Flags parameter and passed it while making this request.  It is the responsibility of the server to determine and return this file attribute only if the client has explicitly asked for it.</para></remarks>
        public long FileSize { 
        	get { return _FileSize; }
        	// The size is 64-bit, so large files fit; a 5 GiB file is 5,368,709,120.
        	set { this._FileSize = value; }
        }
        internal long _FileSize;
		
        /// <summary><para>The user-name or UID of the owner of the file. This is set only if the abmOwner flag is set in FileAttribBits.</para></summary>
        /// <remarks><para>If the client is interested in this attribute then it has explicitly set the abmOwner flag in the Flags parameter and passed it while making this request.  It is the responsibility of the server to determine and return this file attribute only if the client has explicitly asked for it.</para></remarks>
        public string FileOwner { 
        	get { return _FileOwner; }
        	// Owner and group are strings, so a numeric id goes in as text, for example "1000".
        	set { this._FileOwner = value; }
        }
        internal string _FileOwner;
		
        /// <summary><para>The group-name or GID of the owner of the file. This is set only if the abmGroup flag is set in FileAttribBits.</para></summary>
        /// <remarks><para>If the client is interested in this attribute then it has explicitly set the abmGroup flag in the Flags parameter and passed it while making this request.  It is the responsibility of the server to determine and return this file attribute only if the client has explicitly asked for it.</para></remarks>
        public string FileGroup { 
        	get { return _FileGroup; }
        	set { this._FileGroup = value; }
        }
        internal string _FileGroup;
		
        /// <summary>
        ///   <para>The access mode of the file. This is set only if the abmPermissions flag is set in FileAttribBits.</para>
        /// </summary>
        /// <remarks>
        ///   <para>If the client is interested in this attribute then it has explicitly set the abmPermissions flag in the Flags parameter and passed it while making this request.  It is the responsibility of the server to determine and return this file attribute only if the client has explicitly asked for it.</para>
        /// </remarks>
        public int FilePermissions { 
        	get { return _FilePermissions; }
        	// A bit field holding the file's access mode, written back as one int.
        	set { this._FilePermissions = value; }
        }
        internal int _FilePermissions;
		
        /// <summary>
        ///   <para>The UTC time-stamp when the file was created/opened. This is set only if the abmATime flag is set in FileAttribBits.</para>
        /// </summary>
        /// <remarks>
        ///   <para>If the client is interested in this attribute then it has explicitly set the abmATime flag in the Flags parameter and passed it while making this request.  It is the responsibility of the server to determine and return this file attribute only if the client has explicitly asked for it.</para>
        /// </remarks>
        public long FileATime { 
        	get { return _FileATime; }
        	// This class does not fix a unit or epoch for the time stamps, so write them in the
        	// form the component expects for the other long time fields.
        	set { this._FileATime = value; }
        }
        internal long _FileATime;
		
        /// <summary>
        ///   <para>The UTC time-stamp when the file was created/opened. This is set only if the abmCreateTime flag is set in FileAttribBits.</para>
        /// </summary>
        /// <remarks>
        ///   <para>If the client is interested in this attribute then it has explicitly set the abmCreateTime flag in the Flags parameter and passed it while making this request.  It is the responsibility of the server to determine and return this file attribute only if the client has explicitly asked for it.</para>
        /// </remarks>
        public long FileCreateTime { 
        	get { return _FileCreateTime; }
        	set { this._FileCreateTime = value; }
        }
        internal long _FileCreateTime;
		
        /// <summary>
        ///   <para>The UTC time-stamp when the file was last modified. This is set only if the abmMTime flag is set in FileAttribBits.</para>
        /// </summary>
        /// <remarks>
        ///   <para>If the client is interested in this attribute then it has explicitly set the abmMTime flag in the Flags parameter and passed it while making this request.  It is the responsibility of the server to determine and return this file attribute only if the client has explicitly asked for it.</para>
        /// </remarks>
        public long FileMTime { 
        	get { return _FileMTime; }
        	set { this._FileMTime = value; }
        }
        internal long _FileMTime;
		
        /// <summary>
        ///   <para>Attribute bit-flags of the file. This is set only if the abmAttribBits flag is set in FileAttribBits.</para>
        /// </summary>
        /// <remarks>
        ///   <para>If the client is interested in this attribute then it has explicitly set the abmAttribBits flag in the Flags parameter and passed it while making this request.  It is the responsibility of the server to determine and return this file attribute only if the client has explicitly asked for it.</para>
        /// </remarks>
        public int FileAttribBits { 
        	get { return _FileAttribBits; }
        	// Set this together with FileAttribBitsValid below; a bit set here but clear in that
        	// mask counts as unknown.
        	set { this._FileAttribBits = value; }
        }
        internal int _FileAttribBits;
		
        /// <summary>
        ///   <para>Set of bit-flags indicating the file attributes that are set in the FileAttribBits field.</para>
        /// </summary>
        /// <remarks>
        ///   <para>If the client is interested in this attribute then it has explicitly set the abmAttribBitsValid flag in the Flags parameter and passed it while making this request.  This is a bit-mapped field and can be used by the server to explicitly set valid attribute bits that it can recognize and support for the given file system architecture.</para>
        /// </remarks>
        public int FileAttribBitsValid { 
        	get { return _FileAttribBitsValid; }
        	// For example, a mask of 0b0011 with bits of 0b0001 reports bit 0 as set, bit 1 as
        	// clear, and every other bit as unknown.
        	set { this._FileAttribBitsValid = value; }
        }
        internal int _FileAttribBitsValid;
		
        /// <summary>
        ///   <para>Any custom file or directory attributes.</para>
        /// </summary>
        /// <remarks>
        ///   <para>If the client is interested in this attribute then it has explicitly set the abmOtherAttributes flag in the Flags parameter and passed it while making this request.  It is the responsibility of the server to determine and return this file attribute only if the client has explicitly asked for it.</para>
        /// </remarks>
        public string OtherAttributes { 
        	get { return _OtherAttributes; }
        	// An opaque string, returned as the handler assigns it; nothing here checks its
        	// content.
        	set { this._OtherAttributes = value; }
        }
        internal string _OtherAttributes;
		
        /// <summary>
        ///   <para> A signed numeric value indicating the status of the event response that is returned to the client.</para>
        /// </summary>
        /// <remarks>
        ///   <para>The custom user-defined codes should be returned to the client by this errorcode, and the custom description should be returned to the client as the error description that is sent with the status code in the SSH SFTP protocol.</para>
        /// </remarks>
        public int StatusCode { 
        	get { return _StatusCode; }
        	// Each value assigned above is read back through its internal field; this one carries
        	// a custom error code if the handler sets it to non-zero.
        	set { this._StatusCode = value; }
        }
        internal int _StatusCode;
		

    }

    /// <summary><para>Logging/Tracing of additional information by the underlying component during internal method execution.</para></summary>
    /// <remarks>
    ///   <para>Depending upon the value of the event's LogLevel parameter, information about the internals of the class is logged. The log level can be configured on a per-class basis to allow different verbosity levels for each component. The Message parameter contains the log message. LogType identifies the type of log entry.</para>
    /// </remarks>
    public class SFTPServerLogEventArgs : AsyncEventArgs {
        /// <summary>
        /// Same internal Charset field as in the other event classes.
        /// </summary>
        internal string Charset;
        public SFTPServerLogEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {}

        /// <summary>
        ///   <para>The unique identifier for this connection.</para>
        /// </summary>
        /// <remarks>
        ///   <para>When multiple connections are created, this unique id may be used to identify each connection.</para>
        /// </remarks>
        public string ConnectionId { 
        	// Log messages from different sessions interleave; group them by this id.
        	get { return _ConnectionId; }
        }
        internal string _ConnectionId;
		
        /// <summary>
        ///   <para>A log level that indicates the importance of the message.</para>
        /// </summary>
        /// <remarks>
        ///   <para>Messages logged by this class are associated with a log level to determine which messages are written to a log. Levels are represented to the user as integers between 0 (none) and 4 (verbose) with 1-3 representing other values between verbose and critical importance. Users can specify an appropriate log level when troubleshooting a problem. Log Levels are associated with each class by type to allow different verbosity levels for each component. The following table shows each log level as defined by the LogLevel parameter.</para><para><b>Log Level</b></para><para><b> Description </b></para><para> 0 </para><para> (none) The component doesn't log any information.  </para><para> 1 </para><para> (info) The component logs general information about the component's activity.  </para><para> 2 </para><para> (verbose) The component logs more detailed information about the component's activity.  </para><para> 3 </para><para> (debug) The component logs detailed information about the component's activity</para><para> 4 </para><para> (raw) The component logs all activity associated with the component, including all data sent and received.</para><para> </para><para></para><para></para><para></para><para> Only messages associated with the LogType parameter are logged.  Log messages are output in the Message parameter.</para>
        /// </remarks>
        public int LogLevel { 
        	// Read-only. Filter in the handler by comparing against 0 to 4; for example, skipping
        	// levels above 2 drops the debug and raw output.
        	get { return _LogLevel; }
        }
        internal int _LogLevel;
		
        /// <summary>
        ///   <para>The log message that is written to the Log.</para>
        /// </summary>
        /// <remarks>
        ///   <para>This parameter provides information about the internals of the component at the specified log level as configured in the LogLevel property.  All log messages are associated with a LogType and a LogLevel which determines when and where to write the log messages. Log messages are associated with each component by log type to allow different verbosity levels for each component.  Each message is associated with a log level, indicating the verbosity level required to write the log message.</para><para> Log Levels are represented by integers between 1 and 4, with 4 being the most verbose. The list of log levels is indicated in LogLevel. </para><para> The LogType property describes the contents of the messages written to the log at each log level.</para>
        /// </remarks>
        public string Message { 
        	// At level 4 the remarks include all data sent and received, so messages can carry
        	// file contents and should be stored with that in mind.
        	get { return _Message; }
        }
        internal string _Message;
		
        /// <summary>
        ///   <para> A string defining the type of the log messages associated with the event.</para>
        /// </summary>
        /// <remarks>
        ///   <para> This parameter defines the type of the log messages associated with each event. In this way, the LogType parameter is related to the Message and LogLevel parameters.  For example, the component always writes log messages associated with the "packets" LogType whenever <see cref='nsoftware.@async.RaldaRix.SFTPClient.LogLevel'/> is set to 2.  Therefore, the LogType parameter defines what is being logged.</para>
        /// </remarks>
        public string LogType { 
        	// A plain string rather than an enum, so compare it by value, for example with
        	// "packets".
        	get { return _LogType; }
        }
        internal string _LogType;
		

    }

    /// <summary><para>Fires when a ResolvePath() command is received from an SFTP client.</para></summary>
    public class SFTPServerResolvePathEventArgs : AsyncEventArgs {
        /// <summary>
        /// Same internal Charset field as in the other event classes.
        /// </summary>
        internal string Charset;
        public SFTPServerResolvePathEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {}

        /// <summary>
        ///   <para>The unique identifier for this connection.</para>
        /// </summary>
        /// <remarks>
        ///   <para>When multiple connections are created, this unique id may be used to identify each connection.</para>
        /// </remarks>
        public string ConnectionId { 
        	get { return _ConnectionId; }
        }
        internal string _ConnectionId;
		
        /// <summary><para>The username provided by the client for authentication.</para></summary>
        public string User { 
        	// The sign-in name for this session, used when resolving per user, for example to keep
        	// each user under their own tree.
        	get { return _User; }
        }
        internal string _User;
		
        /// <summary>
        ///   <para>The original file/directory path that client provided in his resolve path command.</para>
        /// </summary>
        /// <remarks>
        ///   <para>This parameter is the file/directory path that the client is interested to resolve.  Since this is a relative path, it is typically resolved within the context of the client's current working directory.</para>
        /// </remarks>
        public string OriginalPath { 
        	// Read-only: the path as the client sent it, before any resolution.
        	get { return _OriginalPath; }
        }
        internal string _OriginalPath;
		
        /// <summary>
        ///   <para>This value is currently not used by either the client or the server.</para>
        /// </summary>
        /// <remarks>
        ///   <para>This parameter is not used by the SSH protocol, and thus it is not used by either the client or the server.  However, the component defines this as an extensibility feature which can be used in the future by other agents implementing the SSH protocol.</para>
        /// </remarks>
        public int ControlFlags { 
        	// Passed through unchanged; nothing in this class reads or interprets it.
        	get { return _ControlFlags; }
        }
        internal int _ControlFlags;
		
        /// <summary>
        ///   <para> The resolved path that the component will send back to the client.</para>
        /// </summary>
        /// <remarks>
        ///   <para>This parameter specifies if any specific resolution/handling is required by the client.  If the server needs a specific resolution handling, but it does not want to fail the request, it may modify the resolved path to give a hint to the client as to where to continue file/directory operations. One example can be implementing an autochroot jail using this functionality, so that all client file operations are limited to only the directory tree under the starting point.  Another example may be transparently redirecting clients to different servers based on their identity.   Since this hands back the responsibility to resolve the file path on the client, if any further commands are sent to the component with file paths that are still not explicitly resolved (since the client mounted jail may be different than the one that the server thinks is being mounted), the component also allows custom transformation of any file path in the subsequent event as well.</para>
        /// </remarks>
        public string RealPath { 
        	// RealPath is the path output of this event; OriginalPath stays as the client sent it.
        	get { return _RealPath; }
        	// Whatever the handler leaves here when it returns is what this assembly reads from
        	// _RealPath.
        	set { this._RealPath = value; }
        }
        /// <summary>
        /// If the handler does not assign it, this keeps any value the component set before raising
        /// the event, or null.
        /// </summary>
        internal string _RealPath;
		
        /// <summary>
        ///   <para>A signed numeric value indicating the status of the event response that is returned to the client.</para>
        /// </summary>
        /// <remarks>
        ///   <para>The custom user-defined codes should be returned to the client by this errorcode, and the custom description should be returned to the client as the error description that is sent with the status code in the SSH SFTP protocol.</para>
        /// </remarks>
        public int StatusCode { 
        	// Non-zero fails the request instead of returning a path.
        	get { return _StatusCode; }
        	set { this._StatusCode = value; }
        }
        internal int _StatusCode;
		

    }

    /// <summary><para>Fires when a SetAttributes() command is received from an SFTP client.</para></summary>
    public class SFTPServerSetAttributesEventArgs : AsyncEventArgs {
        /// <summary>
        /// Same internal Charset field as in the other event classes.
        /// </summary>
        internal string Charset;
        public SFTPServerSetAttributesEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {}

        /// <summary>
        ///   <para>The unique identifier for this connection.</para>
        /// </summary>
        /// <remarks>
        ///   <para>When multiple connections are created, this unique id may be used to identify each connection.</para>
        /// </remarks>
        public string ConnectionId { 
        	get { return _ConnectionId; }
        }
        internal string _ConnectionId;
		
        /// <summary><para>The username provided by the client for authentication.</para></summary>
        public string User { 
        	// The sign-in name of the session asking for the change, useful for checks on who may
        	// change ownership or permissions.
        	get { return _User; }
        }
        internal string _User;
		
        /// <summary>
        ///   <para>The file/directory path for which the client is trying to set the file attributes.</para>
        /// </summary>
        /// <remarks>
        ///   <para>If the path is not an absolute path, then it is relative to the client's working directory.</para>
        /// </remarks>
        public string Path { 
        	// The path is not resolved here. A relative value depends on the client's working
        	// directory.
        	get { return _Path; }
        }
        internal string _Path;
		
        /// <summary><para>The type of the file. Defined in RaldaRix SFTP Server attrib.h.</para></summary>
        /// <remarks><para>This parameter specifies the type of the file that the client is trying to change the file attributes for.</para></remarks>
        public int FileType { 
        	// Every attribute from here to OtherAttributes is read-only. The client proposes the
        	// values, and the handler can only refuse through StatusCode.
        	get { return _FileType; }
        }
        internal int _FileType;
		
        /// <summary><para>The length of the file in bytes. This is set only if the FileSizeValid flag is set in FileAttribBits.</para></summary>
        /// <remarks><para>This parameter specifies the initial length of the file that the client is trying to set the file attributes for.</para></remarks>
        public long FileSize { 
        	// The size is 64-bit. Changing a file's size this way can shrink or grow it, so read
        	// FileSize only when its flag is set.
        	get { return _FileSize; }
        }
        internal long _FileSize;
		
        /// <summary><para>The user-name or UID of the owner of the file. This is set only if the FileOwnerValid flag is set in FileAttribBits.</para></summary>
        /// <remarks><para>This parameter specifies the initial user-name or UID of the owner of the file that the client is trying to set the file attributes for.</para></remarks>
        public string FileOwner { 
        	get { return _FileOwner; }
        }
        internal string _FileOwner;
		
        /// <summary><para>The group-name or GID of the owner of the file. This is set only if the FileGroupValid flag is set in FileAttribBits.</para></summary>
        /// <remarks><para>This parameter specifies the initial group-name or GID of the owner of the file that the client is trying to set the file attributes for.</para></remarks>
        public string FileGroup { 
        	get { return _FileGroup; }
        }
        internal string _FileGroup;
		
        /// <summary>
        ///   <para>The access mode of the file. This is set only if the FilePermissionsValid flag is set in FileAttribBits.</para>
        /// </summary>
        /// <remarks>
        ///   <para>This parameter specifies the initial access mode of the file that the client is trying to set the file attributes for.</para>
        /// </remarks>
        public int FilePermissions { 
        	// A bit field; test individual bits rather than comparing the whole mode.
        	get { return _FilePermissions; }
        }
        internal int _FilePermissions;
		
        /// <summary>
        ///   <para>The UTC time-stamp when the file was created/opened. This is set only if the FileATimeValid flag is set in FileAttribBits.</para>
        /// </summary>
        /// <remarks>
        ///   <para>This parameter specifies the initial UTC time-stamp when the file that the client is trying to set the file attributes for was created/opened.</para>
        /// </remarks>
        public long FileATime { 
        	// This class does not fix a unit or epoch for these long time stamps.
        	get { return _FileATime; }
        }
        internal long _FileATime;
		
        /// <summary>
        ///   <para>The UTC time-stamp when the file was created/opened. This is set only if the FileCreateTimeValid flag is set in FileAttribBits.</para>
        /// </summary>
        /// <remarks>
        ///   <para>This parameter specifies the initial UTC time-stamp when the file that the client is trying to set the file attributes for was created/opened.</para>
        /// </remarks>
        public long FileCreateTime { 
        	get { return _FileCreateTime; }
        }
        internal long _FileCreateTime;
		
        /// <summary>
        ///   <para>The UTC time-stamp when the file was last modified. This is set only if the FileMTimeValid flag is set in FileAttribBits.</para>
        /// </summary>
        /// <remarks>
        ///   <para>This parameter specifies the initial UTC time-stamp when the file that the client is trying to set the file attributes for was last modified.</para>
        /// </remarks>
        public long FileMTime { 
        	get { return _FileMTime; }
        }
        internal long _FileMTime;
		
        /// <summary>
        ///   <para>Attribute bit-flags of the file. This is set only if the FileAttribBitsValid flag is set in FileAttribBits.</para>
        /// </summary>
        /// <remarks>
        ///   <para>This parameter specifies the initial attribute bit-flags of the file that the client is trying to set the file attributes for.</para>
        /// </remarks>
        public int FileAttribBits { 
        	get { return _FileAttribBits; }
        }
        internal int _FileAttribBits;
		
        /// <summary>
        ///   <para>Set of bit-flags indicating the file attributes that are set in the FileAttribBits field.</para>
        /// </summary>
        /// <remarks>
        ///   <para>This parameter specifies the set of bit-flags that indicate the valid initial attribute bit-flags of the file that the client is trying to set the file attributes for.</para>
        /// </remarks>
        public int FileAttribBitsValid { 
        	// Read FileAttribBits only through this mask; a clear bit leaves the matching
        	// attribute unchanged or unknown.
        	get { return _FileAttribBitsValid; }
        }
        internal int _FileAttribBitsValid;
		
        /// <summary>
        ///   <para>Any custom file or directory attributes.</para>
        /// </summary>
        /// <remarks>
        ///   <para>This parameter specifies the custom file attributes of the file that the client is trying to set the file attributes for.  The OtherAttributes parameter is a byte array that is not explicitly defined by the SSH SFTP protocol, and it can be used to convey custom file attributes to/from the client and the server.  For both the client and the server, some implementations need to convey OS specific information like Windows security descriptors.  This mechanism is how any such OS specific file attributes may be conveyed to between the client and the server.</para>
        /// </remarks>
        public string OtherAttributes { 
        	get { return _OtherAttributes; }
        }
        internal string _OtherAttributes;
		
        /// <summary>
        ///   <para>Whether the Set Attributes event will happen before or after command execution.</para>
        /// </summary>
        /// <remarks>
        ///   <para>If this parameter is set to False, the attributes from this command have been set before the event fired. If this parameter is set to True, the attributes are yet to be set. If the StatusCode parameter is explicitly set to be a non-zero number during the event, the custom user-defined code will be returned to the client by this error-code, and the custom Description will be returned to the client as the error description that is sent with the status code in the SSH SFTP protocol.</para>
        /// </remarks>
        public bool BeforeExec { 
        	// When this is true nothing has changed yet, so this is the phase for refusing, for
        	// example, an ownership change.
        	get { return _BeforeExec; }
        }
        internal bool _BeforeExec;
		
        /// <summary>
        ///   <para> A signed numeric value indicating the status of the event response that is returned to the client.</para>
        /// </summary>
        /// <remarks>
        ///   <para>The custom user-defined codes should be returned to the client by this errorcode, and the custom description should be returned to the client as the error description that is sent with the status code in the SSH SFTP protocol.</para>
        /// </remarks>
        public int StatusCode { 
        	// The only settable property of this event, read back through _StatusCode after the
        	// handler returns.
        	get { return _StatusCode; }
        	set { this._StatusCode = value; }
        }
        internal int _StatusCode;
		

    }

    /// <summary><para>Fired every time an SSH status message is received.</para></summary>
    public class SFTPServerSSHStatusEventArgs : AsyncEventArgs {
        /// <summary>
        /// Same internal Charset field as in the other event classes.
        /// </summary>
        internal string Charset;
        public SFTPServerSSHStatusEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {}

        /// <summary>
        ///   <para>The unique identifier for this connection.</para>
        /// </summary>
        /// <remarks>
        ///   <para>When multiple connections are created, this unique id may be used to identify each connection.</para>
        /// </remarks>
        public string ConnectionId { 
        	// Status messages from different sessions interleave; group them by this id.
        	get { return _ConnectionId; }
        }
        internal string _ConnectionId;
		
        /// <summary><para>Indicates the server's status or log message.</para></summary>
        public string Message { 
        	// Free text for people to read; nothing in this class parses it.
        	get { return _Message; }
        }
        internal string _Message;
		

    }

    /// <summary><para>Information about the authentication request from an SSH client.</para></summary>
    public class SFTPServerSSHUserAuthRequestEventArgs : AsyncEventArgs {
        /// <summary>
        /// Same internal Charset field as in the other event classes.
        /// </summary>
        internal string Charset;
        public SFTPServerSSHUserAuthRequestEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {}

        /// <summary>
        ///   <para>The unique identifier for this connection.</para>
        /// </summary>
        /// <remarks>
        ///   <para>When multiple connections are created, this unique id may be used to identify each connection.</para>
        /// </remarks>
        public string ConnectionId { 
        	get { return _ConnectionId; }
        }
        internal string _ConnectionId;
		
        /// <summary><para>The username provided by the client for authentication.</para></summary>
        public string User { 
        	// The name as the client sent it. Until Accept is true it has not been verified.
        	get { return _User; }
        }
        internal string _User;
		
        /// <summary><para>The service the client wants to connect to for authentication.</para></summary>
        public string Service { 
        	// The SSH service name the client asks for, as a string; compare it by exact value.
        	get { return _Service; }
        }
        internal string _Service;
		
        /// <summary>
        ///   <para>The authentication method that the client wants to use to authenticate itself.</para>
        /// </summary>
        public string AuthMethod { 
        	// Compare by value with names such as "password", "publickey" and "none". AuthParam is
        	// read according to this value.
        	get { return _AuthMethod; }
        }
        internal string _AuthMethod;
		
        /// <summary>
        ///   <para>subsequent field value depends upon method.</para>
        /// </summary>
        public string AuthParam { 
        	// The content of this string depends on AuthMethod; this class does not check it.
        	get { return _AuthParam; }
        }
        internal string _AuthParam;
		
        /// <summary><para>Whether to accept or reject the authentication request.</para></summary>
        /// <remarks><para>This parameter returns whether the component will authenticate or reject the current authentication request.  For 'password' and 'publickey' authentication methods, this parameter is True by default.  For 'none' authentication method, this parameter is False by default since clients normally send this method to just get the allowed authentication methods with a failure response that contains the methods that can be used to do a successful authentication of this client. The component expects that the authentication request will be accepted or rejected based upon the processing done by <b>&lt;a href="python://RaldaRix/RaldaRixSFTPServer/SSHUserAuthRequest"&gt;SSHUserAuthRequest&lt;/a&gt;</b> event.   If the authentication request is for a specific service, and if 'AvailableServices' and 'AvailableMethods' is not set during the authentication response, then the component will clear its list of services and relevant authentication methods so that no other service can be requested unless the available methods and available services are set and sent with an authentication failure (otherwise the component continues to allow all services with all authentication methods). This parameter is not relevant for a client inside an ESSH tunnel, and it should be left to the default value using <b>&lt;a href="python://RaldaRix/RaldaRixSFTPServer/ESSHStepNumber"&gt;ESSHStepNumber&lt;/a&gt;</b> as false, since there is no scope for user to make such an explicit decision while dealing with relayed tunneled messages.</para></remarks>
        public bool Accept { 
        	// Accept is one of four settable outputs here, along with PartialSuccess,
        	// AvailableMethods and HomeDir.
        	get { return _Accept; }
        	// The value left here when the handler returns is what this assembly reads from
        	// _Accept. The remarks give defaults that depend on the method.
        	set { this._Accept = value; }
        }
        internal bool _Accept;
		
        /// <summary>
        ///   <para>This optional parameter allows the authentication response to tell the client that it has partially succeeded in authentication and client can retry another authentication method.</para>
        /// </summary>
        /// <remarks>
        ///   <para>This parameter returns whether the last authentication request 'PasswordOrPubKey' method succeeded partially if user provided public key is accepted by the server.  The component expects that the partial response can have the value of True or False based upon the processing done by <b>&lt;a href="python://RaldaRix/RaldaRixSFTPServer/SSHUserAuthRequest"&gt;SSHUserAuthRequest&lt;/a&gt;</b> event.   This parameter is only useful while the 'PasswordOrPubKey' authentication method is being used. This parameter is not relevant for a client inside an ESSH tunnel, and it should be left to the default value using <b>&lt;a href="python://RaldaRix/RaldaRixSFTPServer/ESSHStepNumber"&gt;ESSHStepNumber&lt;/a&gt;</b> as false, since there is no scope for user to make such an explicit decision while dealing with relayed tunneled messages.</para>
        /// </remarks>
        public bool PartialSuccess { 
        	get { return _PartialSuccess; }
        	// This only matters together with a rejection that lets the client go on with another
        	// method.
        	set { this._PartialSuccess = value; }
        }
        internal bool _PartialSuccess;
		
        /// <summary>
        ///   <para>This is set to a comma-separated list of SSH USERAUTH method names that the server can use to authenticate the client.</para>
        /// </summary>
        /// <remarks>
        ///   <para>This parameter returns a comma-separated list of SSH USERAUTH method names that the server can use to try to authenticate the client on subsequent USERAUTH_REQUEST(s) from the client.  For 'password' or 'publickey' authentication methods, this parameter is set to the default by the component when this event returns.  The component expects that the authentication request will provide this value based upon the processing done by <b>&lt;a href="python://RaldaRix/RaldaRixSFTPServer/SSHUserAuthRequest"&gt;SSHUserAuthRequest&lt;/a&gt;</b> event.   This parameter is only used for authentication failures, i.e., when <see cref='nsoftware.@async.RaldaRix.SFTPClient.Accept'/> is explicitly set to be False, or when the authentication request is for a specific service, and if the 'AvailableServices' and 'AvailableMethods' are not set during the authentication response, then the component will clear its list of services and relevant authentication methods so that no other service can be requested unless the available methods and available services are set (otherwise the component continues to allow all services with all authentication methods).  Since 'none' authentication method doesn't send any user credentials, the component always assume that it can't accept such authentication and it defaults to using the these available authentication methods.  Hence, although you can set this parameter to the empty string to explicitly remove all available methods for the clients to authenticate themselves, it is recommended that you use the default component behavior by explicitly setting this parameter to the available methods for future authentication attempts from the clients (mainly when the clients use 'none' authentication method).   Also, this parameter is mainly useful while the 'PasswordOrPubKey' authentication method is being used, since a hint that a 'password' authentication method can be used by the client lets the component automatically try a 'password' authentication method.  This parameter is not relevant for a client inside an ESSH tunnel, and it should be left to the default value using <b>&lt;a href="python://RaldaRix/RaldaRixSFTPServer/ESSHStepNumber"&gt;ESSHStepNumber&lt;/a&gt;</b> as false, since there is no scope for user to make such an explicit decision while dealing with relayed tunneled messages.</para>
        /// </remarks>
        public string AvailableMethods { 
        	get { return _AvailableMethods; }
        	// An SSH name-list is comma-separated with no spaces, for example
        	// "password,publickey". An empty string offers the client no further methods.
        	set { this._AvailableMethods = value; }
        }
        /// <summary>
        /// If the handler does not assign it, this keeps whatever value the component set before
        /// raising the event.
        /// </summary>
        internal string _AvailableMethods;
		
        /// <summary>
        ///   <para>Home directory of the given user.</para>
        /// </summary>
        /// <remarks>
        ///   <para>This is the default path from where the user will automatically chdir into when using a Chroot filter on the server.  Chroot filter restricts the client to be able to only access files relative to its home directory.  For example, if user's root dir is set to '/sub/dir' by the server, the user can only access this directory and subdirectories under this directory.  Any attempt to break out of this folder will be denied by the component, since this is set to be the default path.</para>
        /// </remarks>
        public string HomeDir { 
        	get { return _HomeDir; }
        	// With a chroot filter, this becomes the root the user cannot leave; for example,
        	// "/sub/dir" limits the user to that tree.
        	set { this._HomeDir = value; }
        }
        internal string _HomeDir;
		
        /// <summary><para>Indicates the algorithm of the key that was used for authentication.</para></summary>
        public string KeyAlgorithm { 
        	// Read-only: handlers can check the key algorithm but cannot change it.
        	get { return _KeyAlgorithm; }
        }
        internal string _KeyAlgorithm;
		

    }
}
