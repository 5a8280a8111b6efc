using System;
using System.ComponentModel;

namespace nsoftware.RaldaRix {
    using AeadCiphers;
  using ScpIO;
  /// <summary>
    /// The event args class for the OnConnected event of the SCP component.
    /// </summary>
    public class SCPConnectedEventArgs : EventArgs {
		
		/// <summary>
		/// Every args class gets this from the client's current charset just before its handler
		/// runs, so a handler sees the setting in force when the event fired.
		/// </summary>
		private string _Charset;
		
        /// <summary>
        /// The character set to use when converting strings to byte arrays and vice versa.
        ///
        /// </summary>
		public string Charset {
			get {
				return _Charset;
			}
			set {
				_Charset = value;
			}
		}
		
		
		#region Event Fields
		
		/// <summary>
		/// Internal fields are filled by the component's Fire methods, and the public side is
		/// read-only, so a handler cannot change what it was told.
		/// </summary>
		internal int _StatusCode;
		
		/// <summary>
		/// The last status code received from the server.
		///
		/// </summary>
		public int StatusCode {
			get {
				return _StatusCode;
			}
		}
		
		internal string _Description;
		
		/// <summary>
		/// A description corresponding to StatusCode .
		///
		/// </summary>
		public string Description {
			get {
				return _Description;
			}
		}
				
		#endregion
		
	}

    /// <summary>
    /// The event args class for the OnConnectionStatus event of the SCP component.
    /// </summary>
    public class SCPConnectionStatusEventArgs : EventArgs {
		
		private string _Charset;
		
        /// <summary>
        /// The character set to use when converting strings to byte arrays and vice versa.
        ///
        /// </summary>
		public string Charset {
			get {
				return _Charset;
			}
			set {
				_Charset = value;
			}
		}
		
		
		#region Event Fields
		
		/// <summary>
		/// ConnectionEvent, StatusCode and Description are filled together by FireConnectionStatus
		/// from one call, so they always describe the same change.
		/// </summary>
		internal string _ConnectionEvent;
		
		/// <summary>
		/// The connection event that occurred.
		///
		/// </summary>
		public string ConnectionEvent {
			get {
				return _ConnectionEvent;
			}
		}
		
		internal int _StatusCode;
		
		/// <summary>
		/// The code associated with the connection event.
		///
		/// </summary>
		public int StatusCode {
			get {
				return _StatusCode;
			}
		}
		
		internal string _Description;
		
		/// <summary>
		/// Text describing the code associated with the connection event.
		///
		/// </summary>
		public string Description {
			get {
				return _Description;
			}
		}
				
		#endregion
		
	}

    /// <summary>
    /// The event args class for the OnDisconnected event of the SCP component.
    /// </summary>
    public class SCPDisconnectedEventArgs : EventArgs {
		
		private string _Charset;
		
        /// <summary>
        /// The character set to use when converting strings to byte arrays and vice versa.
        ///
        /// </summary>
		public string Charset {
			get {
				return _Charset;
			}
			set {
				_Charset = value;
			}
		}
		
		
		#region Event Fields
		
		/// <summary>
		/// Filled from the arguments of FireDisconnected; the args object is built only when at
		/// least one handler is attached.
		/// </summary>
		internal int _StatusCode;
		
		/// <summary>
		/// The last status code received from the server.
		///
		/// </summary>
		public int StatusCode {
			get {
				return _StatusCode;
			}
		}
		
		internal string _Description;
		
		/// <summary>
		/// A description corresponding to StatusCode .
		///
		
		/// </summary>
		public string Description {
			get {
				return _Description;
			}
		}
				
		#endregion
		
	}

    /// <summary>
    /// The event args class for the OnEndTransfer event of the SCP component.
    /// </summary>
    public class SCPEndTransferEventArgs : EventArgs {
		
		private string _Charset;
		
        /// <summary>
        /// The character set to use when converting strings to byte arrays and vice versa.
        ///
        /// </summary>
		public string Charset {
			get {
				return _Charset;
			}
			set {
				_Charset = value;
			}
		}
		
		
		#region Event Fields
		
		/// <summary>
		/// Direction is passed through as the raw int the client supplied, with no enum or range
		/// check at this layer.
		/// </summary>
		internal int _Direction;
		
		/// <summary>
		/// Indicates whether this was an upload or a download.
		///
		/// </summary>
		public int Direction {
			get {
				return _Direction;
			}
		}
		
		internal string _LocalFile;
		
		/// <summary>
		/// The local file involved in the transfer.
		///
		/// </summary>
		public string LocalFile {
			get {
				return _LocalFile;
			}
		}
		
		internal string _RemoteFile;
		
		/// <summary>
		/// The remote file involved in the transfer.
		///
		/// </summary>
		public string RemoteFile {
			get {
				return _RemoteFile;
			}
		}
		
		internal string _RemotePath;
		
		/// <summary>
		/// The remote path from/to which the file was downloaded/uploaded.
		///
		
		/// </summary>
		public string RemotePath {
			get {
				return _RemotePath;
			}
		}
				
		#endregion
		
	}

    /// <summary>
    /// The event args class for the OnError event of the SCP component.
    /// </summary>
    public class SCPErrorEventArgs : EventArgs {
		
		private string _Charset;
		
        /// <summary>
        /// The character set to use when converting strings to byte arrays and vice versa.
        ///
        /// </summary>
		public string Charset {
			get {
				return _Charset;
			}
			set {
				_Charset = value;
			}
		}
		
		
		#region Event Fields
		
		/// <summary>
		/// The same class carries two kinds of error. When FireError raises it, every field is set.
		/// When ReportEventError raises it for a failing handler, only ErrorCode and Description
		/// are set, and the file, path and Charset fields stay null.
		/// </summary>
		internal int _ErrorCode;
		
		/// <summary>
		/// The error code.
		///
		/// </summary>
		public int ErrorCode {
			get {
				return _ErrorCode;
			}
		}
		
		internal string _Description;
		
		/// <summary>
		/// A textual description of the error.
		///
		/// </summary>
		public string Description {
			get {
				return _Description;
			}
		}
		
		internal string _LocalFile;
		
		/// <summary>
		/// The local file involved in the transfer.
		///
		/// </summary>
		public string LocalFile {
			get {
				return _LocalFile;
			}
		}
		
		internal string _RemoteFile;
		
		/// <summary>
		/// The remote file involved in the transfer.
		///
		/// </summary>
		public string RemoteFile {
			get {
				return _RemoteFile;
			}
		}
		
		internal string _RemotePath;
		
		/// <summary>
		/// The remote path from/to which the file was downloaded/uploaded.
		///
		
		/// </summary>
		public string RemotePath {
			get {
				return _RemotePath;
			}
		}
				
		#endregion
		
	}

    /// <summary>
    /// The event args class for the OnLog event of the SCP component.
    /// </summary>
    public class SCPLogEventArgs : EventArgs {
		
		private string _Charset;
		
        /// <summary>
        /// The character set to use when converting strings to byte arrays and vice versa.
        ///
        /// </summary>
		public string Charset {
			get {
				return _Charset;
			}
			set {
				_Charset = value;
			}
		}
		
		
		#region Event Fields
		
		/// <summary>
		/// LogLevel and LogType are passed through unchanged from FireLog.
		/// </summary>
		internal int _LogLevel;
		
		/// <summary>
		/// The log level of the current message.
		///
		/// </summary>
		public int LogLevel {
			get {
				return _LogLevel;
			}
		}
		
		internal string _Message;
		
		/// <summary>
		/// A log message.
		///
		/// </summary>
		public string Message {
			get {
				return _Message;
			}
		}
		
		internal string _LogType;
		
		/// <summary>
		/// A string that identifies the type of information being logged.
		///
		
		/// </summary>
		public string LogType {
			get {
				return _LogType;
			}
		}
				
		#endregion
		
	}

    /// <summary>
    /// The event args class for the OnSSHCustomAuth event of the SCP component.
    /// </summary>
    public class SCPSSHCustomAuthEventArgs : EventArgs {
		
		private string _Charset;
		
        /// <summary>
        /// The character set to use when converting strings to byte arrays and vice versa.
        ///
        /// </summary>
		public string Charset {
			get {
				return _Charset;
			}
			set {
				_Charset = value;
			}
		}
		
		
		#region Event Fields
		
		/// <summary>
		/// The handler may replace Packet. FireSSHCustomAuth copies the value back into the
		/// caller's one-element array after the handler returns, so that is how the reply reaches
		/// the client.
		/// </summary>
		internal string _Packet;
		
        /// <summary>
        /// The authentication message packet.
        ///
        /// </summary>
		public string Packet {
			// Holds the packet text the client supplied. Bytes are turned into text and back with
			// EncodePacket and DecodePacket.
			get {
				return _Packet;
			}
			set {
				_Packet = value;
			}
		}
				
		#endregion
		
	}

    /// <summary>
    /// The event args class for the OnSSHKeyboardInteractive event of the SCP component.
    /// </summary>
    public class SCPSSHKeyboardInteractiveEventArgs : EventArgs {
		
		private string _Charset;
		
        /// <summary>
        /// The character set to use when converting strings to byte arrays and vice versa.
        ///
        /// </summary>
		public string Charset {
			get {
				return _Charset;
			}
			set {
				_Charset = value;
			}
		}
		
		
		#region Event Fields
		
		internal string _Name;
		
		/// <summary>
		/// The name for the interactive authentication prompt; provided by the server.
		///
		/// </summary>
		public string Name {
			get {
				return _Name;
			}
		}
		
		internal string _Instructions;
		
		/// <summary>
		/// The authentication instructions; provided by the server.
		///
		/// </summary>
		public string Instructions {
			get {
				return _Instructions;
			}
		}
		
		internal string _Prompt;
		
		/// <summary>
		/// The prompt to display to the user for keyboard-interactive authentication; provided by the server.
		///
		/// </summary>
		public string Prompt {
			get {
				return _Prompt;
			}
		}
		
		/// <summary>
		/// Starts as the value the client put into the response array. Whatever the handler leaves
		/// here is written back into that array, even when the handler threw.
		/// </summary>
		internal string _Response;
		
        /// <summary>
        /// The response to the prompt that is sent back to the server.
        ///
        /// </summary>
		public string Response {
			// Settable so that the handler can answer the prompt. Null is passed back as is.
			get {
				return _Response;
			}
			set {
				_Response = value;
			}
		}
		
		/// <summary>
		/// Read-only. It only reports what the server asked for and does not control anything on
		/// the client side.
		/// </summary>
		internal bool _EchoResponse;
		
		/// <summary>
		/// Whether the user's response to the prompt should be displayed; provided by the server.
		///
		
		/// </summary>
		public bool EchoResponse {
			get {
				return _EchoResponse;
			}
		}
				
		#endregion
		
	}

    /// <summary>
    /// The event args class for the OnSSHServerAuthentication event of the SCP component.
    /// </summary>
    public class SCPSSHServerAuthenticationEventArgs : EventArgs {
		
		private string _Charset;
		
        /// <summary>
        /// The character set to use when converting strings to byte arrays and vice versa.
        ///
        /// </summary>
		public string Charset {
			get {
				return _Charset;
			}
			set {
				_Charset = value;
			}
		}
		
		
		#region Event Fields
		
		/// <summary>
		/// The same array reference that was passed to FireSSHServerAuthentication, not a copy.
		/// Changing its contents changes the caller's data.
		/// </summary>
		internal byte[] _HostKeyB;
		
		/// <summary>
		/// Reference to the host key data.
		///
		/// </summary>
		public byte[] HostKeyB {
			get {
				return _HostKeyB;
			}
		}
		
		internal string _Fingerprint;
		
		/// <summary>
		/// Reference to the host key fingerprint.
		///
		/// </summary>
		public string Fingerprint {
			get {
				return _Fingerprint;
			}
		}
		
		internal string _KeyAlgorithm;
		
		/// <summary>
		/// Reference to the host key algorithm.
		///
		/// </summary>
		public string KeyAlgorithm {
			get {
				return _KeyAlgorithm;
			}
		}
		
		internal string _CertSubject;
		
		/// <summary>
		/// Reference to the subject of the host key certificate.
		///
		/// </summary>
		public string CertSubject {
			get {
				return _CertSubject;
			}
		}
		
		internal string _CertIssuer;
		
		/// <summary>
		/// Reference to the issuer of the host key certificate.
		///
		/// </summary>
		public string CertIssuer {
			get {
				return _CertIssuer;
			}
		}
		
		internal string _Status;
		
		/// <summary>
		/// Reference to the status of the host key certificate validation.
		///
		/// </summary>
		public string Status {
			get {
				return _Status;
			}
		}
		
		/// <summary>
		/// Starts at the client's proposed decision from accept[0]. After the handler, the value
		/// here replaces accept[0], so leaving it unchanged keeps the client's default.
		/// </summary>
		internal bool _Accept;
		
        /// <summary>
        /// This parameter indicates whether the host key should be accepted.
        ///
        
        /// </summary>
		public bool Accept {
			// Only this field of the server-authentication args is written back to the caller. The
			// other fields are informational.
			get {
				return _Accept;
			}
			set {
				_Accept = value;
			}
		}
				
		#endregion
		
	}

    /// <summary>
    /// The event args class for the OnSSHStatus event of the SCP component.
    /// </summary>
    public class SCPSSHStatusEventArgs : EventArgs {
		
		private string _Charset;
		
        /// <summary>
        /// The character set to use when converting strings to byte arrays and vice versa.
        ///
        /// </summary>
		public string Charset {
			get {
				return _Charset;
			}
			set {
				_Charset = value;
			}
		}
		
		
		#region Event Fields
		
		internal string _Message;
		
		/// <summary>
		/// Includes SSH status information.
		///
		
		/// </summary>
		public string Message {
			get {
				return _Message;
			}
		}
				
		#endregion
		
	}

    /// <summary>
    /// The event args class for the OnStartTransfer event of the SCP component.
    /// </summary>
    public class SCPStartTransferEventArgs : EventArgs {
		
		private string _Charset;
		
        /// <summary>
        /// The character set to use when converting strings to byte arrays and vice versa.
        ///
        /// </summary>
		public string Charset {
			get {
				return _Charset;
			}
			set {
				_Charset = value;
			}
		}
		
		
		#region Event Fields
		
		internal int _Direction;
		
		/// <summary>
		/// Indicates whether this file is downloading or uploading.
		///
		/// </summary>
		public int Direction {
			get {
				return _Direction;
			}
		}
		
		internal string _LocalFile;
		
		/// <summary>
		/// The local file being processed.
		///
		/// </summary>
		public string LocalFile {
			get {
				return _LocalFile;
			}
		}
		
		internal string _RemoteFile;
		
		/// <summary>
		/// The remote file being processed.
		///
		/// </summary>
		public string RemoteFile {
			get {
				return _RemoteFile;
			}
		}
		
		internal string _RemotePath;
		
		/// <summary>
		/// The remote path from/to which the file is downloaded/uploaded.
		///
		/// </summary>
		public string RemotePath {
			get {
				return _RemotePath;
			}
		}
		
		/// <summary>
		/// Starts as filePermissions[0]. The handler's final value is copied back into that slot,
		/// so a handler can change the permissions used for the upload.
		/// </summary>
		internal string _FilePermissions;
		
        /// <summary>
        /// The file permissions (UNIX style) of the file being uploaded.
        ///
        
        /// </summary>
		public string FilePermissions {
			get {
				return _FilePermissions;
			}
			set {
				_FilePermissions = value;
			}
		}
				
		#endregion
		
	}

    /// <summary>
    /// The event args class for the OnTransfer event of the SCP component.
    /// </summary>
    public class SCPTransferEventArgs : EventArgs {
		
		private string _Charset;
		
        /// <summary>
        /// The character set to use when converting strings to byte arrays and vice versa.
        ///
        /// </summary>
		public string Charset {
			get {
				return _Charset;
			}
			set {
				_Charset = value;
			}
		}
		
		
		#region Event Fields
		
		internal int _Direction;
		
		/// <summary>
		/// Indicates whether the file is being downloaded or uploaded.
		///
		
		/// </summary>
		public int Direction {
			get {
				return _Direction;
			}
		}
		
		internal string _LocalFile;
		
		/// <summary>
		/// The local file being downloaded or uploaded.
		///
		
		/// </summary>
		public string LocalFile {
			get {
				return _LocalFile;
			}
		}
		
		internal string _RemoteFile;
		
		/// <summary>
		/// The remote file being downloaded or uploaded.
		///
		
		/// </summary>
		public string RemoteFile {
			get {
				return _RemoteFile;
			}
		}
		
		internal string _RemotePath;
		
		/// <summary>
		/// The remote path from/to which the file is being downloaded/uploaded.
		///
		
		/// </summary>
		public string RemotePath {
			get {
				return _RemotePath;
			}
		}
		
		/// <summary>
		/// BytesTransferred is a long, so files over 2 GB are counted correctly. PercentDone is an
		/// int supplied by the client.
		/// </summary>
		internal long _BytesTransferred;
		
		/// <summary>
		/// The number of bytes transferred so far in the current file transfer.
		///
		
		/// </summary>
		public long BytesTransferred {
			get {
				return _BytesTransferred;
			}
		}
		
		internal int _PercentDone;
		
		/// <summary>
		/// The percent of the current file that has been transferred.
		///
		
		/// </summary>
		public int PercentDone {
			get {
				return _PercentDone;
			}
		}
		
		/// <summary>
		/// The client's buffer is handed to the handler by reference with no copy. It may be null
		/// when no data goes with the event.
		/// </summary>
		internal byte[] _TextB;
		
		/// <summary>
		/// The text of the file being transferred (if the transfer is a download transfer).
		///
		
		/// </summary>
		public byte[] TextB {
			get {
				return _TextB;
			}
		}
				
		#endregion
		
	}
}
