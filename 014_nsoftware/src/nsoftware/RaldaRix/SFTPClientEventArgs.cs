#region Using Statements

using System;
using System.ComponentModel;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Diagnostics.SymbolStore;
using nsoftware.RaldaRix;

#endregion
namespace nsoftware.RaldaRix {
	/// <summary>
	/// Licence provider for SExec: at run time it reads a key saved in the licence context, and at
	/// design time it asks the helper for a key and saves it so it travels with the compiled host.
	/// </summary>
	internal class SExecExtraValues : LicenseProvider {
		/// <summary>
		/// Returns null only when context is null; otherwise it always returns a licence object,
		/// even when no key was found.
		/// </summary>
		public override License GetLicense (LicenseContext context, Type type, Object instance, bool allowExceptions) {
			AeadCiphers.ByteLicense cls = null;
			// Without a context there is nowhere to read or save a key, so no licence is produced.
			if (context == null) return null;
			else if (context.UsageMode == LicenseUsageMode.Runtime) {
				string key = null;
				try {
					// A failed lookup is treated the same as a missing key, so the component falls
					// through to the key lookup below instead of throwing.
					key = context.GetSavedLicenseKey (type, null);
				} catch (Exception) {}
				if (key != null) {
					// The key is appended with a trailing "\0" before being encoded with the
					// system default code page, so the bytes passed on are null terminated.
					cls = new AeadCiphers.ByteLicense((Encoding.Default.GetBytes(key + "\0")));

					((SExec)instance).RuntimeLicense = key;
				}
				// A saved key ends the lookup here, and the design-time branch below is skipped.
				if (cls != null) return cls;
			}
			// Reached at design time, or at run time when no saved key was found; cls is still
			// null on both paths.
			if (cls == null) {
				string key = null;
				int val = 0;
				try {
					// The fixed first argument and val go only to the helper, and val's returned
					// value is never read. Exceptions are swallowed so that a missing key does not
					// stop design-time use.
					key = AeadCiphers.RuntimeLicenseHelper.GetLicenseKey(83, type, ref val);
				} catch (Exception) {}
				// Saving the key here lets a later run-time call find it through
				// GetSavedLicenseKey.
				if (key != null) context.SetSavedLicenseKey(type, key);
			}

			// The fallback licence carries no key bytes; what the caller does with it is decided
			// outside this method.
			return new AeadCiphers.ByteLicense(null);
		}
	}

	
    /**
     * SFTPClientConnectedEventArgs carries the parameters of the Connected event of SFTPClient.
     * SFTPClientConnectedEventArgs fires when the client connection with the server is complete.
     */
	public class SFTPClientConnectedEventArgs : EventArgs {
		/// <summary>
		/// Each event-args class keeps the charset used to turn raw bytes into text; it is only
		/// read by properties that decode byte fields.
		/// </summary>
		internal string Charset;

		internal int _StatusCode;
		internal string _Description;

		public int StatusCode {
			get { return _StatusCode; }
		}

		public string Description {
			get { return _Description; }
		}

	}

    /**
     * SFTPClientConnectionStatusEventArgs carries the parameters of the ConnectionStatus event of SFTPClient.
     * SFTPClientConnectionStatusEventArgs fires to indicate changes in the connection state.
     */
	public class SFTPClientConnectionStatusEventArgs : EventArgs {
		internal string Charset;

		internal string _ConnectionEvent;
		internal int _StatusCode;
		internal string _Description;

		public string ConnectionEvent {
			get { return _ConnectionEvent; }
		}

		public int StatusCode {
			get { return _StatusCode; }
		}

		public string Description {
			get { return _Description; }
		}

	}

    /**
     * SFTPClientDirListEventArgs carries the parameters of the DirList event of SFTPClient.
     * <remarks>
     * The DirEntry parameter shows the raw data used to pass the information from the remote server.
     * The applicable parameters are parsed out of this line and stored in FileName, IsDir, FileSize, and FileTime.
     * </remarks>
     */
	public class SFTPClientDirListEventArgs : EventArgs {
		internal string Charset;

		internal string _DirEntry;
		internal string _FileName;
		internal bool _IsDir;
		internal long _FileSize;
		/// <summary>
		/// FileTime is kept as the text parsed from DirEntry, not as a DateTime, so its format
		/// follows whatever the server sent.
		/// </summary>
		internal string _FileTime;
		internal bool _IsSymlink;

		public string DirEntry {
			get { return _DirEntry; }
		}

		public string FileName {
			get { return _FileName; }
		}

		public bool IsDir {
			get { return _IsDir; }
		}

		public long FileSize {
			get { return _FileSize; }
		}

		public string FileTime {
			get { return _FileTime; }
		}

		public bool IsSymlink {
			get { return _IsSymlink; }
		}

	}

    /**
     * SFTPClientDisconnectedEventArgs carries the parameters of the Disconnected event of SFTPClient.
     * SFTPClientDisconnectedEventArgs fires when a connection is closed.
     * <remarks>
     * StatusCode is 0 unless the disconnect had an error. See the Description for more information.
     * </remarks>
     */
	public class SFTPClientDisconnectedEventArgs : EventArgs {
		internal string Charset;

		internal int _StatusCode;
		internal string _Description;

		public int StatusCode {
			get { return _StatusCode; }
		}

		public string Description {
			get { return _Description; }
		}

	}

    /**
     * SFTPClientEndTransferEventArgs carries the parameters of the EndTransfer event of SFTPClient.
     * EndTransfer fires when a transfer finishes.
     */
	public class SFTPClientEndTransferEventArgs : EventArgs {
		internal string Charset;

		internal int _Direction;
		internal string _LocalFile;
		internal string _RemoteFile;

		/**
         * The direction of the transfer.
         * 
         * This value is the direction of the transfer with respect to the local machine.
         * 
         */
		public int Direction {
			get { return _Direction; }
		}

	    /**
         * The local file.
         * 
         * This value will show the name of the local file involved in the transfer.
         * 
         */
		public string LocalFile {
			get { return _LocalFile; }
		}

	    /**
         * The remote file.
         * 
         * This value will show the name of the remote file involved in the transfer.
         * 
         */
		public string RemoteFile {
			get { return _RemoteFile; }
		}

	}

    /**
     * SFTPClientErrorEventArgs carries the parameters of the Error event of SFTPClient.
     * SFTPClientErrorEventArgs fires when errors occur during message processing.
     */
	public class SFTPClientErrorEventArgs : EventArgs {
		internal string Charset;

		internal int _ErrorCode;
		internal string _Description;
		internal string _LocalFile;
		internal string _RemoteFile;

		public int ErrorCode {
			get { return _ErrorCode; }
		}

		public string Description {
			get { return _Description; }
		}

		public string LocalFile {
			get { return _LocalFile; }
		}

		public string RemoteFile {
			get { return _RemoteFile; }
		}

	}

    /**
     * SFTPClientLogEventArgs carries the parameters of the Log event of SFTPClient.
     * Information about what is happening in the component is fired in this event.
     */
	public class SFTPClientLogEventArgs : EventArgs {
		internal string Charset;

		internal int _LogLevel;
		internal string _Message;
		internal string _LogType;

		public int LogLevel {
			get { return _LogLevel; }
		}

		public string Message {
			get { return _Message; }
		}

		public string LogType {
			get { return _LogType; }
		}

	}

    /**
     * SFTPClientSSHCustomAuthEventArgs carries the parameters of the SSHCustomAuth event of SFTPClient.
     * SSHCustomAuth provides the data for implementing custom user/password authentication methods.
     * <remarks>
     * The authentication payload is exposed in Packet so that it may be inspected and/or replaced
     * before it is sent by the component.
     * </remarks>
     */
	public class SFTPClientSSHCustomAuthEventArgs : EventArgs {
		internal string Charset;

		internal string _Packet;

		public string Packet {
			get { return _Packet; }
			// Setter is public because a handler may replace the authentication payload before the
			// component sends it.
			set { _Packet = value; }
		}

	}

    /**
     * SFTPClientSSHKeyboardInteractiveEventArgs carries the parameters of the SSHKeyboardInteractive event of SFTPClient.
     * SSHKeyboardInteractive is fired for each prompt during keyboard-interactive authentication.
     * <remarks>
     * The Response parameter must be set to respond to each prompt before authentication can be completed.
     * </remarks>
     */
	public class SFTPClientSSHKeyboardInteractiveEventArgs : EventArgs {
		internal string Charset;

		internal string _Name;
		internal string _Instructions;
		internal string _Prompt;
		internal string _Response;
		internal bool _EchoResponse;

		public string Name {
			get { return _Name; }
		}

		public string Instructions {
			get { return _Instructions; }
		}

		public string Prompt {
			get { return _Prompt; }
		}

		public string Response {
			get { return _Response; }
			// Handlers must set this for every prompt; the component reads it back after the event
			// returns.
			set { _Response = value; }
		}

		public bool EchoResponse {
			get { return _EchoResponse; }
		}

	}

    /**
     * SFTPClientSSHServerAuthenticationEventArgs carries the parameters of the SSHServerAuthentication event of SFTPClient.
     * SSHServerAuthentication fires when the SSH key exchange process requires the server's keyboardInteractiveMessage to be validated.
     * <remarks>
     * The application should check the host key and then set the Accept parameter to True to continue the key exchange process.
     * </remarks>
     */
	public class SFTPClientSSHServerAuthenticationEventArgs : EventArgs {
		internal string Charset;

		internal byte[] _HostKeyB;
		internal string _Fingerprint;
		internal string _KeyAlgorithm;
		internal string _CertSubject;
		internal string _CertIssuer;
		internal string _Status;
		internal bool _Accept;

		/// <summary>
		/// Raw host key bytes; HostKey below decodes these same bytes to a string.
		/// </summary>
		public byte[] HostKeyB {
			get { return _HostKeyB; }
		}

		/** <summary>The server's host key.</summary>
              */
		public string HostKey {
			// Decodes on every read using Charset, so a HostKeyB that is not valid text in that
			// charset can give a lossy string; compare keys using HostKeyB or Fingerprint.
			get { return ScpIO.ByteTextConverter.DecodeBytes(HostKeyB, Charset); }
		}

		public string Fingerprint {
			get { return _Fingerprint; }
		}

		public string KeyAlgorithm {
			get { return _KeyAlgorithm; }
		}

		public string CertSubject {
			get { return _CertSubject; }
		}

		public string CertIssuer {
			get { return _CertIssuer; }
		}

		public string Status {
			get { return _Status; }
		}

		public bool Accept {
			get { return _Accept; }
			// Stays false unless a handler sets it, so the key exchange only continues when the
			// application accepts the host key.
			set { _Accept = value; }
		}

	}

    /**
     * SFTPClientSSHStatusEventArgs carries the parameters of the SSHStatus event of SFTPClient.
     * SSHStatus shows progress messages generated during the SSH key exchange process.
     */
	public class SFTPClientSSHStatusEventArgs : EventArgs {
		internal string Charset;

		internal string _Message;

		public string Message {
			get { return _Message; }
		}

	}

    /**
     * SFTPClientStartTransferEventArgs carries the parameters of the StartTransfer event of SFTPClient.
     * StartTransfer fires when a file transfer is starting.
     */
	public class SFTPClientStartTransferEventArgs : EventArgs {
		internal string Charset;

		internal int _Direction;
		internal string _LocalFile;
		internal string _RemoteFile;

		/**
         * The direction of the transfer.
         * 
         * This value is the direction of the transfer with respect to the local machine.
         * 
         */
		public int Direction {
			get { return _Direction; }
		}

	    /**
         * The local file.
         * 
         * This value will show the name of the local file involved in the transfer.
         * 
         */
		public string LocalFile {
			get { return _LocalFile; }
		}

	    /**
         * The remote file.
         * 
         * This value will show the name of the remote file involved in the transfer.
         * 
         */
		public string RemoteFile {
			get { return _RemoteFile; }
		}

	}

    /**
     * SFTPClientTransferEventArgs carries the parameters of the Transfer event of SFTPClient.
     * Transfer fires every time a block is transferred.
     * <remarks>
     * The Cancel parameter allows the transfer to be canceled.
     * </remarks>
     */
	public class SFTPClientTransferEventArgs : EventArgs {
		internal string Charset;

		internal int _Direction;
		internal string _LocalFile;
		internal string _RemoteFile;
		internal long _BytesTransferred;
		/// <summary>
		/// Percentage of the file, in the range 0 to 100; for example 512 of 2048 bytes gives 25.
		/// </summary>
		internal int _PercentDone;
		internal byte[] _TextB;
		internal bool _Cancel;

		/**
         * The direction of the transfer.
         * 
         * This value is the direction of the transfer with respect to the local machine.
         * 
         */
		public int Direction {
			get { return _Direction; }
		}

	    /**
         * The local file.
         * 
         * This value will show the name of the local file involved in the transfer.
         * 
         */
		public string LocalFile {
			get { return _LocalFile; }
		}

	    /**
         * The remote file.
         * 
         * This value will show the name of the remote file involved in the transfer.
         * 
         */
		public string RemoteFile {
			get { return _RemoteFile; }
		}

	    /**
         * The total number of bytes transferred.
         * 
         */
		public long BytesTransferred {
			get { return _BytesTransferred; }
		}

	    /**
         * The percentage of the file transferred.
         * 
         */
		public int PercentDone {
			get { return _PercentDone; }
		}

	    	/// <summary>
	    	/// Raw bytes of the block just transferred; Text below decodes these same bytes.
	    	/// </summary>
	    	public byte[] TextB {
			get { return _TextB; }
		}

	    /**
         * The text transferred.
         * 
         */
		public string Text {
			// Decoded again on each read with Charset; read TextB for binary transfers, where
			// decoding can change the data.
			get { return ScpIO.ByteTextConverter.DecodeBytes(TextB, Charset); }
		}

	    /**
         * A flag indicating to cancel the transfer.
         * 
         * Set this to True if the transfer should be terminated.
         * 
         */
		public bool Cancel {
			get { return _Cancel; }
			// A handler sets this to stop the transfer; the component checks it after the event
			// returns.
			set { _Cancel = value; }
		}

	}

}
