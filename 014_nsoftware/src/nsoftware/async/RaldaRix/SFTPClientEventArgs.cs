using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Net.Sockets;
using System.Threading;
using System.Security.Cryptography.X509Certificates;
using System.Linq;
using System.Text;
namespace nsoftware.@async.RaldaRix {
    // This class is used to activate the run-time license.
    internal class SExecExtraValues : LicenseProvider {
        /// <summary>
        /// Returns null only when no context is given. Otherwise it always returns a license: the
        /// one built from a saved key, or an empty one after the product-key lookup.
        /// </summary>
        public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions) {
            FileTransfer.LicenseData license = null;
            // A null context gives no saved key to read and nowhere to store one, so nothing is
            // created.
            if (context == null) {
                return null;
            }
            // We only need to do this at design time:
            if (context.UsageMode == LicenseUsageMode.Runtime) {
                // Get any saved license key using the standard method:
                string licenseKey = null;
                // Any exception from the saved-key lookup is swallowed and leaves licenseKey null,
                // so a failed lookup takes the same path as a missing key.
                try {
                    licenseKey = context.GetSavedLicenseKey(type, null);
                }
                catch(Exception) {}
                // With a saved key, instance must be a non-null SExec. The cast below throws for
                // any other type, and a null instance fails when RuntimeLicense is set. Neither
                // case is caught here.
                if (licenseKey != null) {
                    // Retrieve any configured .net tags:
                    byte[] configuredTags = Encoding.Default.GetBytes(licenseKey+"\0");
                
                    // Return a new license:
                    license = new FileTransfer.LicenseData(configuredTags);
                    // Store this key to use when we return a license at run time:
                    ((SExec)instance).RuntimeLicense = licenseKey;
                }
                
                // License is valid - return.
                if (license != null)
                    return license;
            }
    
            // We need to validate the license:
            // Get it from the assembly.
            if (license == null) {
                // Reached when not in run-time mode, or when no saved key was found at run time.
                string productKey = null;
                int retcode = 0;
                try {
                    // Exceptions from the helper are swallowed and leave productKey null, so
                    // nothing is saved and the empty license below is still returned.
                    productKey = FileTransfer.LicenseHelper.GetProductKey(0x53, type, ref retcode);
                }
                catch(Exception) {}
                if (productKey != null) {
                    // Stores the key in the context under this type, where GetSavedLicenseKey can
                    // later find it for the same type.
                    context.SetSavedLicenseKey(type, productKey);
                }
            }
            
            // Return the new license:
            return new FileTransfer.LicenseData(null);
        }
    }// end class SExecExtraValues
    
    
	/// <summary>
	/// The SFTPClientConnected event is fired when a connection is successfully completed (or fails).
	/// </summary>
    public class SFTPClientConnectedEventArgs : AsyncEventArgs {
        /// <summary>
        /// Internal and not used by the members shown in this class.
        /// </summary>
        internal string Charset;
		
        /// <summary>
        /// 0 means the connection succeeded. Any other value is an error code.
        /// </summary>
        internal int _StatusCode;
        /// <summary>
        /// For display only. Code should branch on StatusCode instead.
        /// </summary>
        internal string _Description;
		
        public SFTPClientConnectedEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {
        }
		
        /// <summary>A value indicating the status of the connection.</summary>
        /// <remarks>
        /// This parameter indicates the status of the connection.
        /// 
        /// A value of 0 indicates a normal connection.  Any other value indicates an error.
        /// </remarks>
        public int StatusCode {
            get { return _StatusCode; }
        }
		
        /// <summary>A message indicating the status of the connection.
        /// </summary>
        /// <remarks>
        /// This parameter is intended for information purposes only.  It is not meant to be processed in code.
        /// </remarks>
        public string Description {
            get { return _Description; }
        }
    }
	
	/// <summary>
	/// This event fires when the SFTPClient has connected or disconnected from an SFTP server.
	/// </summary>
	public class SFTPClientConnectionStatusEventArgs : AsyncEventArgs {
        internal string Charset;
		
        internal string _ConnectionEvent;
        /// <summary>
        /// 0 for a successful connect or disconnect. Otherwise the value depends on the kind of
        /// failure.
        /// </summary>
        internal int _StatusCode;
        internal string _Description;
		
        public SFTPClientConnectionStatusEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {
        }
		
        /// <summary>Reports the current connection action.</summary>
        /// <remarks>
        /// Indicates the current connection action.
        /// </remarks>
        public string ConnectionEvent {
            get { return _ConnectionEvent; }
        }
		
        /// <summary>A value indicating connection status.</summary>
        /// <remarks>
        /// StatusCode will report 0 for a successful connection or disconnection or report an error depending on the type of connection failure.
        /// </remarks>
        public int StatusCode {
            get { return _StatusCode; }
        }
		
        /// <summary>Reports a status message.</summary>
        /// <remarks>
        /// Description event parameter provides a more detailed description for the StatusCode.  For connection failures Description will report the error message.
        /// </remarks>
        public string Description {
            get { return _Description; }
        }
    }
    
    /// <summary>
    /// The SFTPClientDirList event is fired when a DirList request is invoked to list the contents of a remote directory.
    /// </summary>
    /// <remarks>
    /// This event fires once for each entry found in the directory.
    /// </remarks>
    public class SFTPClientDirListEventArgs : AsyncEventArgs {
        internal string Charset;
    
        internal string _DirEntry;
        /// <summary>
        /// Bare entry name meant for processing. _DirEntry holds the same entry with extra details.
        /// </summary>
        internal string _FileName;
        internal bool _IsDir;
        /// <summary>
        /// Size in bytes.
        /// </summary>
        internal long _FileSize;
        internal string _FileTime;
        internal bool _IsSymlink;
    
        public SFTPClientDirListEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {
        }
    
        /// <summary>Directory entry (e.g. file name), including details.</summary>
        /// <remarks>Directory entry (e.g. file name), including details.</remarks>
        public string DirEntry {
            get { return _DirEntry; }
        }
    
        /// <summary>The name of the entry.</summary>
        /// <remarks>
        /// The name of the entry without additional details.   This is a cleaner, simpler value that can be used for processing, unlike DirEntry.
        /// </remarks>
        public string FileName {
            get { return _FileName; }
        }
    
        /// <summary>Whether the entry is a directory or not.</summary>
        /// <remarks>
        /// This set to True if the directory entry is a directory.
        /// </remarks>
        public bool IsDir {
            get { return _IsDir; }
        }
    
        /// <summary>The size of the file in bytes.</summary>
        /// <remarks>
        /// Indicates the total file size in bytes.
        /// </remarks>
        public long FileSize {
            get { return _FileSize; }
        }
    
        /// <summary>The last modified time of the entry.</summary>
        /// <remarks>
        /// The last modified time of the entry.
        /// </remarks>
        public string FileTime {
            get { return _FileTime; }
        }
    
        /// <summary>Whether the entry is a symbolic link or not.</summary>
        /// <remarks>
        /// This will be set to True if the entry is a symbolic link.
        /// </remarks>
        public bool IsSymlink {
            get { return _IsSymlink; }
        }
    }
    
	/// <summary>
	/// This event fires when the SFTPClient is disconnected from the SFTP server.
	/// </summary>
	public class SFTPClientDisconnectedEventArgs : AsyncEventArgs {
        internal string Charset;
		
        /// <summary>
        /// 0 when the connection closed normally. Otherwise the value depends on the kind of
        /// failure.
        /// </summary>
        internal int _StatusCode;
        internal string _Description;
		
        public SFTPClientDisconnectedEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {
        }
		
        /// <summary>Reports the status of the connection when it closed.</summary>
        /// <remarks>
        /// StatusCode will report 0 for a successful connection or disconnection or report an error depending on the type of connection failure.
        /// </remarks>
        public int StatusCode {
            get { return _StatusCode; }
        }
		
        /// <summary>Reports a status message related to the connection.</summary>
        /// <remarks>Description event parameter provides a more detailed description for the StatusCode.  For connection failures Description will report the error message.</remarks>
        public string Description {
            get { return _Description; }
        }
    }
    
    /// <summary>
    /// An event fired under normal transfer termination.
    /// </summary>
    /// <remarks>
    /// This event is fired under normal transfer termination, i.e.
    /// when all of the data to be transferred has been processed. The
    /// Direction parameter can be used to determine if the file is being uploaded or
    /// downloaded, and the LocalFile and RemoteFile parameters indicate the name of the
    /// local and remote file under transfer.
    /// </remarks>
    public class SFTPClientEndTransferEventArgs : AsyncEventArgs {
        internal string Charset;
    
        /// <summary>
        /// 0 means upload and 1 means download, matching Direction on the start and progress
        /// events.
        /// </summary>
        internal int _Direction;
        internal string _LocalFile;
        internal string _RemoteFile;
    
        public SFTPClientEndTransferEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {
        }
    
        /// <summary>Direction of the file transfer.</summary>
        /// <remarks>
        /// This parameter will contain the value 0 if the file is being uploaded, or
        /// 1 if the file is being downloaded.
        /// </remarks>
        public int Direction {
            get { return _Direction; }
        }
    
        /// <summary>The local file being transferred.</summary>
        /// <remarks>Fully qualified local file being transferred.</remarks>
        public string LocalFile {
            get { return _LocalFile; }
        }
    
        /// <summary>The remote file being transferred.</summary>
        /// <remarks>Fully qualified remote file being transferred.</remarks>
        public string RemoteFile {
            get { return _RemoteFile; }
        }
    }
    
    /// <summary>
    /// When error information is available, the SFTPClient fires the SFTPClientError event.
    /// </summary>
	public class SFTPClientErrorEventArgs : AsyncEventArgs {
        internal string Charset;
		
        internal int _ErrorCode;
        internal string _Description;
        internal string _LocalFile;
        internal string _RemoteFile;
		
        public SFTPClientErrorEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {
        }
		
        /// <summary>The error code.</summary>
        /// <remarks>The code of the error that occurred.</remarks>
        public int ErrorCode {
            get { return _ErrorCode; }
        }
		
        /// <summary>The textual description of the error.</summary>
        /// <remarks>A detailed description of the error.</remarks>
        public string Description {
            get { return _Description; }
        }
		
        /// <summary>The file involved in the error event (if applicable).</summary>
        /// <remarks>The fully qualified local file being involved in the error (if any local file was involved).</remarks>
        public string LocalFile {
            get { return _LocalFile; }
        }
		
        /// <summary>The file involved in the error event (if applicable).</summary>
        /// <remarks>The fully qualified remote file being involved in the error (if any remote file was involved).</remarks>
        public string RemoteFile {
            get { return _RemoteFile; }
        }
    }
	
	/// <summary>
	/// Log messages produced during execution are returned to the SFTPClient via the SFTPClientLog event.
	/// </summary>
	public class SFTPClientLogEventArgs : AsyncEventArgs {
        internal string Charset;
		
        internal int _LogLevel;
        internal string _Message;
        internal string _LogType;
		
        public SFTPClientLogEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {
        }
		
        /// <summary>An indication of the importance of the message.</summary>
        /// <remarks>
        /// LogLevel indicates the importance or severity of the Message.
        /// </remarks>
        public int LogLevel {
            get { return _LogLevel; }
        }
		
        /// <summary>The log message.</summary>
        /// <remarks>
        /// Message contains the text of the log message.
        /// </remarks>
        public string Message {
            get { return _Message; }
        }
		
        /// <summary>The type of the log message.</summary>
        /// <remarks>
        /// Describes what kind of entry the log message is.
        /// </remarks>
        public string LogType {
            get { return _LogType; }
        }
    }
    
    /// <summary>
    /// The SFTPClientSSHCustomAuth event is fired during custom user authentication.
    /// </summary>
    /// <remarks>
    /// Users who wish to perform a custom user authentication can do so via this event.
    /// </remarks>
    public class SFTPClientSSHCustomAuthEventArgs : AsyncEventArgs {
        internal string Charset;
    
        internal string _Packet;
    
        public SFTPClientSSHCustomAuthEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {
        }
    
        /// <summary>Holds the custom-authentication message.</summary>
        /// <remarks>
        /// Note that in order for this to work, your server must also be programmed to handle custom authentication in a similar way. For more information on custom authentication, visit <a href='https://tools.ietf.org/html/rfc4252'>RFC 4252</a>.
        /// </remarks>
        public string Packet {
            get { return _Packet; }
            // Both readable and writable, so the handler can read the incoming
            // custom-authentication message and replace it.
            set { _Packet = value; }
        }
    }
    
	/// <summary>
	/// This event is fired when the server requests keyboard-interactive authentication, which can be interactively established with the server.
	/// </summary>
	/// <remarks>
	/// This event is fired when the server requests keyboard-interactive authentication, which can be interactively established with the server.
	/// </remarks>
	public class SFTPClientSSHKeyboardInteractiveEventArgs : AsyncEventArgs {
        internal string Charset;
		
        internal string _Name;
        internal string _Instructions;
        internal string _Prompt;
        internal string _Response;
        /// <summary>
        /// When false, the response should be masked as it is typed, as with a password.
        /// </summary>
        internal bool _EchoResponse;
		
        public SFTPClientSSHKeyboardInteractiveEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {
        }
		
        /// <summary>Indicates the authentication method the server wants to use.</summary>
        /// <remarks>
        /// In some cases the server informs the client about the type of authentication it wishes to use.
        /// This parameter specifies such authentication "name".
        /// </remarks>
        public string Name {
            get { return _Name; }
        }
		
        /// <summary>Provides instructions / information to the user about the authentication.</summary>
        /// <remarks>
        /// In some cases the server provides instructions about the authentication.
        /// This parameter specifies such instructions.
        /// </remarks>
        public string Instructions {
            get { return _Instructions; }
        }
		
        /// <summary>The prompt to show the user.</summary>
        /// <remarks>
        /// The prompt that must be shown to the user is stored in this parameter.
        /// </remarks>
        public string Prompt {
            get { return _Prompt; }
        }
		
        /// <summary>Entered value, e.g. a password.</summary>
        /// <remarks>
        /// Upon return from this event the response must be stored in this parameter.  If the user elected to cancel this
        /// challenge, report an empty response.
        /// </remarks>
        public string Response {
            get { return _Response; }
            // The handler writes its answer here. An empty string reports that the user cancelled
            // the challenge.
            set { _Response = value; }
        }
		
        /// <summary>Whether the response should be echoed as it is entered.</summary>
        /// <remarks>
        /// Indicates whether the entered value (Response) may be shown to the user as it is typed.
        /// </remarks>
        public bool EchoResponse {
            get { return _EchoResponse; }
        }
    }
	
	/// <summary>
	/// The SFTPClientSSHServerAuthentication event is fired when the server has provided information that requires validation.
	/// </summary>
	/// <remarks>
	/// This event is fired when the server has provided information that requires validation. Validation mainly involves the identity, host key or certificate.
	/// If the server's host key or public key is invalid, your application must modify the <strong>Accept</strong> parameter in order for a connection to occur (assuming the host is indeed who it claims to be).
	/// </remarks>
	public class SFTPClientSSHServerAuthenticationEventArgs : AsyncEventArgs {
        /// <summary>
        /// Charset selects the encoding that HostKey uses to decode _HostKeyB.
        /// </summary>
        internal string Charset;
		
        /// <summary>
        /// Raw host key bytes. HostKey below is derived from these and Charset, not stored
        /// separately.
        /// </summary>
        internal byte[] _HostKeyB;
        internal string _Fingerprint;
        internal string _KeyAlgorithm;
        internal string _CertSubject;
        internal string _CertIssuer;
        internal string _Status;
        internal bool _Accept;
		
        public SFTPClientSSHServerAuthenticationEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {
        }
		
        /// <summary>The host key returned by the SSH Server.</summary>
        /// <remarks>
        /// The host key returned by the SSH Server, as a byte array.
        /// </remarks>
        public byte[] HostKeyB {
            get { return _HostKeyB; }
        }
		
        /// <summary>The host key returned by the SSH Server.</summary>
        /// <remarks>
        /// The host key returned by the SSH Server, decoded as a string.
        /// </remarks>
        public string HostKey {
            // Decodes _HostKeyB with Charset on every read, so the result follows whatever Charset
            // holds at that moment. Use HostKeyB when the exact bytes matter, for example when
            // comparing against a stored key.
            get { return CertificateModel.TextConverter.DecodeString(_HostKeyB, Charset); }
        }
		
        /// <summary>The fingerprint of the server public key.</summary>
        /// <remarks>
        /// The fingerprint of the server's public key.
        /// </remarks>
        public string Fingerprint {
            get { return _Fingerprint; }
        }
		
        /// <summary>The algorithm of the SSH key returned from the Server.</summary>
        /// <remarks>
        /// The algorithm of the SSH key returned from the Server.
        /// </remarks>
        public string KeyAlgorithm {
            get { return _KeyAlgorithm; }
        }
		
        /// <summary>The subject of the server certificate.</summary>
        /// <remarks>
        /// The subject of the server certificate.  This can be used to validate the server's identity.
        /// </remarks>
        public string CertSubject {
            get { return _CertSubject; }
        }
		
        /// <summary>The issuer of the server certificate.</summary>
        /// <remarks>
        /// The issuer of the server certificate.
        /// </remarks>
        public string CertIssuer {
            get { return _CertIssuer; }
        }
		
        /// <summary>This describes the status of the server key or certificate.</summary>
        /// <remarks>
        /// Holds the status of the server certificate, describing the success or failure of server validation.
        /// </remarks>
        public string Status {
            get { return _Status; }
        }
		
        /// <summary>This parameter is used to indicate whether or not your client application accepts the server certificate.</summary>
        /// <remarks>
        /// This parameter is used to indicate whether or not your client application accepts the server certificate.
        /// This event is fired after the Status parameter has been populated with the outcome of the server validation.
        /// </remarks>
        public bool Accept {
            get { return _Accept; }
            // Besides the setters on Packet, Response and Cancel, this is one of the few writable
            // members on these event args. The handler sets it to report whether the server key or
            // certificate is accepted.
            set { _Accept = value; }
        }
    }
    
	/// <summary>
	/// This event is fired to provide status messages.
	/// </summary>
	/// <remarks>
	/// The SFTPClientSSHStatus event provides textual information about the connection process as it proceeds.
	/// 
	/// This information is provided for logging or debugging purposes only; no response is expected.
	/// </remarks>
	public class SFTPClientSSHStatusEventArgs : AsyncEventArgs {
        internal string Charset;
		
        internal string _Message;
		
        public SFTPClientSSHStatusEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {
        }
		
        /// <summary>Shows connection status info.</summary>
        /// <remarks>
        /// Indicates the client's connection state.
        /// </remarks>
        public string Message {
            get { return _Message; }
        }
    }
    
    /// <summary>
    /// An event fired at the start of file transfer.
    /// </summary>
    /// <remarks>
    /// This event is fired at the start of file transfer. The Direction parameter can be used to determine if
    /// the file is being uploaded or downloaded, and the LocalFile and RemoteFile parameters indicate the name of the
    /// local and remote files under transfer.
    /// </remarks>
    public class SFTPClientStartTransferEventArgs : AsyncEventArgs {
        internal string Charset;
    
        /// <summary>
        /// Same encoding as the end-transfer event: 0 means upload and 1 means download.
        /// </summary>
        internal int _Direction;
        internal string _LocalFile;
        internal string _RemoteFile;
    
        public SFTPClientStartTransferEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {
        }
    
        /// <summary>Direction of the file transfer.</summary>
        /// <remarks>
        /// This parameter will contain the value 0 if the file is being uploaded, or
        /// 1 if the file is being downloaded.
        /// </remarks>
        public int Direction {
            get { return _Direction; }
        }
    
        /// <summary>The local file being transferred.</summary>
        /// <remarks>Fully qualified local file being transferred.</remarks>
        public string LocalFile {
            get { return _LocalFile; }
        }
    
        /// <summary>The remote file being transferred.</summary>
        /// <remarks>Fully qualified remote file being transferred.</remarks>
        public string RemoteFile {
            get { return _RemoteFile; }
        }
    }
    
    /// <summary>
    /// An event fired during the file transfer, allowing the transfer rate to be monitored.
    /// </summary>
    /// <remarks>
    /// This event is fired during the file transfer. The transfer occurs in blocks and the event is
    /// fired per block, allowing the progress of the transfer to be monitored.
    /// 
    /// Setting "Cancel" to true will terminate the transfer.
    /// </remarks>
    public class SFTPClientTransferEventArgs : AsyncEventArgs {
        /// <summary>
        /// Charset selects the encoding that Text uses to decode _TextB.
        /// </summary>
        internal string Charset;
    
        /// <summary>
        /// 0 while uploading, 1 while downloading.
        /// </summary>
        internal int _Direction;
        internal string _LocalFile;
        internal string _RemoteFile;
        /// <summary>
        /// Running total for the current file, not the size of this block.
        /// </summary>
        internal long _BytesTransferred;
        /// <summary>
        /// A percentage. For example, 512 of 2048 bytes done reads as 25.
        /// </summary>
        internal int _PercentDone;
        /// <summary>
        /// Raw block bytes for this Transfer event. Text is derived from these and Charset.
        /// </summary>
        internal byte[] _TextB;
        internal bool _Cancel;
    
        public SFTPClientTransferEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {
        }
    
        /// <summary>Direction of the sent or received file data.</summary>
        /// <remarks>
        /// This parameter will contain 0 when data is being
        /// uploaded, and 1 when data is being downloaded.
        /// </remarks>
        public int Direction {
            get { return _Direction; }
        }
    
        /// <summary>The name of the local file being transferred.</summary>
        /// <remarks>Fully qualified local file being transferred.</remarks>
        public string LocalFile {
            get { return _LocalFile; }
        }
    
        /// <summary>The name of the remote file being transferred.</summary>
        /// <remarks>Fully qualified remote file being transferred.</remarks>
        public string RemoteFile {
            get { return _RemoteFile; }
        }
    
        /// <summary>The total number of bytes transferred so far in the file transfer.</summary>
        /// <remarks>
        /// The total number of bytes transferred so far in the file transfer.
        /// </remarks>
        public long BytesTransferred {
            get { return _BytesTransferred; }
        }
    
        /// <summary>The progress of the file transfer.</summary>
        /// <remarks>
        /// The progress of the file transfer, as a percentage.
        /// </remarks>
        public int PercentDone {
            get { return _PercentDone; }
        }
    
        /// <summary>The current block of data being transferred.</summary>
        /// <remarks>
        /// The current block of data being transferred as a byte array.
        /// </remarks>
        public byte[] TextB {
            get { return _TextB; }
        }
    
        /// <summary>The current block of data being transferred.</summary>
        /// <remarks>
        /// The current block of data being transferred, decoded as a string.
        /// </remarks>
        public string Text {
            // Decodes _TextB with Charset on every read. A binary block may not survive the
            // conversion to string, so TextB is the exact data.
            get { return CertificateModel.TextConverter.DecodeString(_TextB, Charset); }
        }
    
        /// <summary>Whether the upload or download is to be cancelled.</summary>
        /// <remarks>
        /// Setting this to true will cancel the file transfer.
        /// </remarks>
        public bool Cancel {
            get { return _Cancel; }
            // Writable so the handler can ask for the transfer to stop. The remarks above say
            // setting it to true terminates the transfer.
            set { _Cancel = value; }
        }
    }
    
}
