/*
 * Provides the license check for SShell and the argument objects for the SSHPlex events.
 * SShellExtraValues is a LicenseProvider. In runtime mode it reads a license key saved in the
 * LicenseContext, wraps it in a LicenseData and copies it onto the SShell instance. Otherwise it
 * asks LicenseHelper for a key, stores any key it gets back in the context, and returns an empty
 * LicenseData. Each event-args class derives from AsyncEventArgs, passes its CancellationToken to
 * the base, and exposes internal underscore fields through public getters, so code in this
 * assembly fills the fields and handlers read them. A few properties also have setters, which let
 * a handler give a value back through the same object, and byte-array fields are decoded into
 * strings on each read with the object's Charset.
 */
using System;
using System.ComponentModel;
using System.Text;
using System.Threading;
using nsoftware.async.RaldaRix;
using FileTransfer;
using CertificateModel;

namespace nsoftware.async.RaldaRix{
  /// <summary>
  /// LicenseProvider whose only member is GetLicense; what it returns depends on whether the
  /// context is in runtime or design-time mode and on whether a saved key can be read.
  /// </summary>
  internal class SShellExtraValues : LicenseProvider {
    /// <summary>
    /// Returns null only when context is null. A runtime request with a saved key returns a
    /// LicenseData built from that key, and every other path ends in a LicenseData built from null.
    /// allowExceptions is never read.
    /// </summary>
    public override License GetLicense(LicenseContext context, Type type, Object instance, bool allowExceptions) {
      // Stays null until a saved runtime key is found; the check after the runtime block uses it
      // to decide whether to return early.
      LicenseData license = null;
      // With no context there is nowhere to read or save a key, so the method returns before
      // instance is touched.
      if (context == null) {
        return null;
      }
      // Runtime mode reads back a key already stored in the context instead of asking
      // LicenseHelper for one.
      if (context.UsageMode == LicenseUsageMode.Runtime) {
        string key = null;
        // Any exception while reading the saved key is swallowed and treated the same as no key.
        // key stays null and control falls through to the LicenseHelper lookup below.
        try {
          key = context.GetSavedLicenseKey(type, null);
        }
        catch (Exception) {
        }
        // A non-null key is both wrapped in LicenseData and stored on the instance. instance must
        // therefore be an SShell: the cast throws InvalidCastException for any other type, and a
        // null instance fails when the property is set.
        if (key != null) { 
          // A NUL is appended before encoding with the platform default encoding, so the array
          // ends in one extra zero byte. For example, the key "AB" becomes the bytes for 'A', 'B'
          // and 0, which is three bytes under UTF-8 or a single-byte code page.
          license = new LicenseData(System.Text.Encoding.Default.GetBytes(key + "\0"));
          ((SShell) instance).RuntimeLicense = key;
        }
        // Only a runtime request with a saved key returns here. A runtime request whose key was
        // missing or unreadable continues to the lookup below, like a design-time request.
        if (license != null) {
          return license;
        }
      }
      // license is always null here, because the only assignment that makes it non-null is
      // followed by a return above. This block therefore runs in design-time mode and in runtime
      // mode when no key was saved.
      if (license == null) {
        string key2 = null;
        // retVal is passed by reference so GetLicenseKey can write to it, but nothing reads it
        // afterwards.
        int retVal = 0;
        try {
          // The constant and type are passed as they are. Any exception from the lookup is
          // swallowed, so key2 stays null and nothing is saved.
          key2 = LicenseHelper.GetLicenseKey(63, type, ref retVal);
        }
        catch (Exception) {
        }
        // if we got a key, save it in the context
        if (key2 != null) {
          // This stores the key where the runtime branch above reads it with GetSavedLicenseKey,
          // provided the context keeps saved keys.
          context.SetSavedLicenseKey(type, key2);
        }
      }
      // Whether or not a key was found or saved, this path returns a LicenseData built from null
      // instead of returning null, and it leaves RuntimeLicense on the instance unset.
      return new LicenseData(null);
    }
  }
    /// <summary>
    /// Arguments raised when an append finishes. They carry the operation id, the error code and
    /// description, and the local file, remote file and remote path involved; handlers can only
    /// read them.
    /// </summary>
    public class SSHPlexAppendCompleteEventArgs : AsyncEventArgs{
        /// <summary>
        /// Charset is internal and none of this class's getters read it. Only classes with
        /// byte-array text use it, where it chooses how TextConverter decodes the bytes.
        /// </summary>
        internal string Charset;

        /// <summary>
        /// The fields are internal, so only code in this assembly can set them before the event is
        /// raised; handlers see just the getters below.
        /// </summary>
        internal string _OperationId;
        internal int _ErrorCode;
        internal string _ErrorDescription;
        internal string _LocalFile;
        internal string _RemoteFile;
        internal string _RemotePath;

        /// <summary>
        /// The token is handed straight to AsyncEventArgs, and this class keeps no field of its own
        /// for it.
        /// </summary>
        public SSHPlexAppendCompleteEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {}
        public string OperationId{
            get {
              return _OperationId;
            }
        }

        public int ErrorCode{
            get {
              return _ErrorCode;
            }
        }

        public string ErrorDescription{
            get {
              return _ErrorDescription;
            }
        }

        public string LocalFile{
            get {
              return _LocalFile;
            }
        }

        public string RemoteFile{
            get {
              return _RemoteFile;
            }
        }

        public string RemotePath{
            get {
              return _RemotePath;
            }
        }

    }

    /// <summary>
    /// Arguments for a completed connection, holding only an integer status code and its text
    /// description, both read-only.
    /// </summary>
    public class SSHPlexConnectedEventArgs : AsyncEventArgs{
        internal string Charset;

        internal int _StatusCode;
        internal string _Description;

        public SSHPlexConnectedEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {}
        public int StatusCode{
            get {
              return _StatusCode;
            }
        }

        public string Description{
            get {
              return _Description;
            }
        }

    }

    /// <summary>
    /// Connection status report. It adds a ConnectionEvent string to the same status code and
    /// description pair that the connected and disconnected events carry.
    /// </summary>
    public class SSHPlexConnectionStatusEventArgs : AsyncEventArgs{
        internal string Charset;

        internal string _ConnectionEvent;
        internal int _StatusCode;
        internal string _Description;

        public SSHPlexConnectionStatusEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {}
        public string ConnectionEvent{
            get {
              return _ConnectionEvent;
            }
        }

        public int StatusCode{
            get {
              return _StatusCode;
            }
        }

        public string Description{
            get {
              return _Description;
            }
        }

    }

    /// <summary>
    /// Completion of a remote file creation. It has the usual id and error pair plus remote file
    /// and path, and no local file because nothing local is named.
    /// </summary>
    public class SSHPlexCreateFileCompleteEventArgs : AsyncEventArgs{
        internal string Charset;

        internal string _OperationId;
        internal int _ErrorCode;
        internal string _ErrorDescription;
        internal string _RemoteFile;
        internal string _RemotePath;

        public SSHPlexCreateFileCompleteEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {}
        public string OperationId{
            get {
              return _OperationId;
            }
        }

        public int ErrorCode{
            get {
              return _ErrorCode;
            }
        }

        public string ErrorDescription{
            get {
              return _ErrorDescription;
            }
        }

        public string RemoteFile{
            get {
              return _RemoteFile;
            }
        }

        public string RemotePath{
            get {
              return _RemotePath;
            }
        }

    }

    /// <summary>
    /// Completion of a remote file deletion, shaped the same as the create-file completion: id,
    /// error code and description, remote file and remote path.
    /// </summary>
    public class SSHPlexDeleteFileCompleteEventArgs : AsyncEventArgs{
        internal string Charset;

        internal string _OperationId;
        internal int _ErrorCode;
        internal string _ErrorDescription;
        internal string _RemoteFile;
        internal string _RemotePath;

        public SSHPlexDeleteFileCompleteEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {}
        public string OperationId{
            get {
              return _OperationId;
            }
        }

        public int ErrorCode{
            get {
              return _ErrorCode;
            }
        }

        public string ErrorDescription{
            get {
              return _ErrorDescription;
            }
        }

        public string RemoteFile{
            get {
              return _RemoteFile;
            }
        }

        public string RemotePath{
            get {
              return _RemotePath;
            }
        }

    }

    /// <summary>
    /// One directory entry per event, tagged with the operation id of the listing it belongs to.
    /// DirEntry sits beside the separate name, directory and symlink flags, size and time.
    /// </summary>
    public class SSHPlexDirListEventArgs : AsyncEventArgs{
        internal string Charset;

        internal string _OperationId;
        internal string _DirEntry;
        internal string _FileName;
        internal bool _IsDir;
        /// <summary>
        /// A long, so sizes above the int range are reported without overflow.
        /// </summary>
        internal long _FileSize;
        /// <summary>
        /// Kept as a string, not a DateTime, so no parsing happens in this class.
        /// </summary>
        internal string _FileTime;
        internal bool _IsSymlink;

        public SSHPlexDirListEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {}
        public string OperationId{
            get {
              return _OperationId;
            }
        }

        public string DirEntry{
            get {
              return _DirEntry;
            }
        }

        public string FileName{
            get {
              return _FileName;
            }
        }

        public bool IsDir{
            get {
              return _IsDir;
            }
        }

        public long FileSize{
            get {
              return _FileSize;
            }
        }

        public string FileTime{
            get {
              return _FileTime;
            }
        }

        public bool IsSymlink{
            get {
              return _IsSymlink;
            }
        }

    }

    /// <summary>
    /// Arguments for a disconnection, with the same status code and description pair as the
    /// connected event.
    /// </summary>
    public class SSHPlexDisconnectedEventArgs : AsyncEventArgs{
        internal string Charset;

        internal int _StatusCode;
        internal string _Description;

        public SSHPlexDisconnectedEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {}
        public int StatusCode{
            get {
              return _StatusCode;
            }
        }

        public string Description{
            get {
              return _Description;
            }
        }

    }

    /// <summary>
    /// Completion of a download, with the same members as the append and upload completions: id,
    /// error code and description, and local file, remote file and remote path.
    /// </summary>
    public class SSHPlexDownloadCompleteEventArgs : AsyncEventArgs{
        internal string Charset;

        internal string _OperationId;
        internal int _ErrorCode;
        internal string _ErrorDescription;
        internal string _LocalFile;
        internal string _RemoteFile;
        internal string _RemotePath;

        public SSHPlexDownloadCompleteEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {}
        public string OperationId{
            get {
              return _OperationId;
            }
        }

        public int ErrorCode{
            get {
              return _ErrorCode;
            }
        }

        public string ErrorDescription{
            get {
              return _ErrorDescription;
            }
        }

        public string LocalFile{
            get {
              return _LocalFile;
            }
        }

        public string RemoteFile{
            get {
              return _RemoteFile;
            }
        }

        public string RemotePath{
            get {
              return _RemotePath;
            }
        }

    }

    /// <summary>
    /// End of a single transfer. It has Direction and the file names but no error fields; errors
    /// for the operation come through the completion and error events instead.
    /// </summary>
    public class SSHPlexEndTransferEventArgs : AsyncEventArgs{
        internal string Charset;

        internal string _OperationId;
        /// <summary>
        /// Direction is a plain int, and this class attaches no meaning to its values.
        /// </summary>
        internal int _Direction;
        internal string _LocalFile;
        internal string _RemoteFile;
        internal string _RemotePath;

        public SSHPlexEndTransferEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {}
        public string OperationId{
            get {
              return _OperationId;
            }
        }

        public int Direction{
            get {
              return _Direction;
            }
        }

        public string LocalFile{
            get {
              return _LocalFile;
            }
        }

        public string RemoteFile{
            get {
              return _RemoteFile;
            }
        }

        public string RemotePath{
            get {
              return _RemotePath;
            }
        }

    }

    /// <summary>
    /// Error report for an operation. Its id property is spelled operationId in lower camel case,
    /// unlike every other class here, and its text is under Description rather than
    /// ErrorDescription, so handlers must use those names.
    /// </summary>
    public class SSHPlexErrorEventArgs : AsyncEventArgs{
        internal string Charset;

        internal string _operationId;
        internal int _ErrorCode;
        internal string _Description;
        internal string _LocalFile;
        /// <summary>
        /// This event carries local and remote file names but no remote path.
        /// </summary>
        internal string _RemoteFile;

        public SSHPlexErrorEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {}
        public string operationId{
            get {
              return _operationId;
            }
        }

        public int ErrorCode{
            get {
              return _ErrorCode;
            }
        }

        public string Description{
            get {
              return _Description;
            }
        }

        public string LocalFile{
            get {
              return _LocalFile;
            }
        }

        public string RemoteFile{
            get {
              return _RemoteFile;
            }
        }

    }

    /// <summary>
    /// Completion of a remote command. ExitStatus is kept separate from ErrorCode, so a command can
    /// report an exit status independently of the operation's error code.
    /// </summary>
    public class SSHPlexExecuteCompleteEventArgs : AsyncEventArgs{
        internal string Charset;

        internal string _OperationId;
        internal int _ErrorCode;
        internal string _ErrorDescription;
        internal int _ExitStatus;

        public SSHPlexExecuteCompleteEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {}
        public string OperationId{
            get {
              return _OperationId;
            }
        }

        public int ErrorCode{
            get {
              return _ErrorCode;
            }
        }

        public string ErrorDescription{
            get {
              return _ErrorDescription;
            }
        }

        public int ExitStatus{
            get {
              return _ExitStatus;
            }
        }

    }

    /// <summary>
    /// Completion of a directory listing, reporting the listed remote path together with the
    /// operation's error code and description.
    /// </summary>
    public class SSHPlexListDirectoryCompleteEventArgs : AsyncEventArgs{
        internal string Charset;

        internal string _OperationId;
        internal int _ErrorCode;
        internal string _ErrorDescription;
        internal string _RemotePath;

        public SSHPlexListDirectoryCompleteEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {}
        public string OperationId{
            get {
              return _OperationId;
            }
        }

        public int ErrorCode{
            get {
              return _ErrorCode;
            }
        }

        public string ErrorDescription{
            get {
              return _ErrorDescription;
            }
        }

        public string RemotePath{
            get {
              return _RemotePath;
            }
        }

    }

    /// <summary>
    /// Log message with an integer LogLevel and a string LogType. Unlike the operation events, it
    /// carries no operation id.
    /// </summary>
    public class SSHPlexLogEventArgs : AsyncEventArgs{
        internal string Charset;

        internal int _LogLevel;
        internal string _Message;
        internal string _LogType;

        public SSHPlexLogEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {}
        public int LogLevel{
            get {
              return _LogLevel;
            }
        }

        public string Message{
            get {
              return _Message;
            }
        }

        public string LogType{
            get {
              return _LogType;
            }
        }

    }

    /// <summary>
    /// Completion of a directory creation, reporting the remote path alongside the operation id and
    /// error fields.
    /// </summary>
    public class SSHPlexMakeDirectoryCompleteEventArgs : AsyncEventArgs{
        internal string Charset;

        internal string _OperationId;
        internal int _ErrorCode;
        internal string _ErrorDescription;
        internal string _RemotePath;

        public SSHPlexMakeDirectoryCompleteEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {}
        public string OperationId{
            get {
              return _OperationId;
            }
        }

        public int ErrorCode{
            get {
              return _ErrorCode;
            }
        }

        public string ErrorDescription{
            get {
              return _ErrorDescription;
            }
        }

        public string RemotePath{
            get {
              return _RemotePath;
            }
        }

    }

    /// <summary>
    /// Completion of a directory removal. It names the removed directory in DirectoryName
    /// separately from RemotePath.
    /// </summary>
    public class SSHPlexRemoveDirectoryCompleteEventArgs : AsyncEventArgs{
        internal string Charset;

        internal string _OperationId;
        internal int _ErrorCode;
        internal string _ErrorDescription;
        internal string _DirectoryName;
        internal string _RemotePath;

        public SSHPlexRemoveDirectoryCompleteEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {}
        public string OperationId{
            get {
              return _OperationId;
            }
        }

        public int ErrorCode{
            get {
              return _ErrorCode;
            }
        }

        public string ErrorDescription{
            get {
              return _ErrorDescription;
            }
        }

        public string DirectoryName{
            get {
              return _DirectoryName;
            }
        }

        public string RemotePath{
            get {
              return _RemotePath;
            }
        }

    }

    /// <summary>
    /// Completion of a rename. It adds NewFileName to the usual remote file and path, so a handler
    /// sees both the old and the new name.
    /// </summary>
    public class SSHPlexRenameFileCompleteEventArgs : AsyncEventArgs{
        internal string Charset;

        internal string _OperationId;
        internal int _ErrorCode;
        internal string _ErrorDescription;
        internal string _RemoteFile;
        internal string _RemotePath;
        internal string _NewFileName;

        public SSHPlexRenameFileCompleteEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {}
        public string OperationId{
            get {
              return _OperationId;
            }
        }

        public int ErrorCode{
            get {
              return _ErrorCode;
            }
        }

        public string ErrorDescription{
            get {
              return _ErrorDescription;
            }
        }

        public string RemoteFile{
            get {
              return _RemoteFile;
            }
        }

        public string RemotePath{
            get {
              return _RemotePath;
            }
        }

        public string NewFileName{
            get {
              return _NewFileName;
            }
        }

    }

    /// <summary>
    /// Carries one packet string for custom authentication. It is the only member here and it is
    /// writable.
    /// </summary>
    public class SSHPlexSSHCustomAuthEventArgs : AsyncEventArgs{
        internal string Charset;

        internal string _Packet;

        public SSHPlexSSHCustomAuthEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {}
        public string Packet{
          get { return _Packet; }
          // The setter lets a handler replace the packet. Code holding this same object can read
          // the new value after the handler returns.
          set {_Packet = value; }
        }

    }

    /// <summary>
    /// One keyboard-interactive prompt. Name, Instructions, Prompt and EchoResponse are read-only,
    /// while Response is the one value a handler fills in.
    /// </summary>
    public class SSHPlexSSHKeyboardInteractiveEventArgs : AsyncEventArgs{
        internal string Charset;

        internal string _Name;
        internal string _Instructions;
        internal string _Prompt;
        internal string _Response;
        internal bool _EchoResponse;

        public SSHPlexSSHKeyboardInteractiveEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {}
        public string Name{
            get {
              return _Name;
            }
        }

        public string Instructions{
            get {
              return _Instructions;
            }
        }

        public string Prompt{
            get {
              return _Prompt;
            }
        }

        public string Response{
          get { return _Response; }
          // Whatever the handler assigns stays on this object for the code that raised the event
          // to read back.
          set {_Response = value; }
        }

        public bool EchoResponse{
            get {
              return _EchoResponse;
            }
        }

    }

    /// <summary>
    /// Server host-key check. It exposes the key as bytes and as decoded text, along with
    /// fingerprint, algorithm, certificate subject and issuer, and status; Accept is the only
    /// writable member.
    /// </summary>
    public class SSHPlexSSHServerAuthenticationEventArgs : AsyncEventArgs{
        internal string Charset;

        internal byte[] _HostKeyB;
        internal string _Fingerprint;
        internal string _KeyAlgorithm;
        internal string _CertSubject;
        internal string _CertIssuer;
        internal string _Status;
        internal bool _Accept;

        public SSHPlexSSHServerAuthenticationEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {}
        /// <summary>
        /// Returns the stored array itself, not a copy. A handler that changes its bytes therefore
        /// changes what HostKey decodes afterwards.
        /// </summary>
        public byte[] HostKeyB{
            get {
              return _HostKeyB;
            }
        }

        /// <summary>
        /// Decoded again from HostKeyB with Charset on every read; no string is cached, so repeated
        /// reads repeat the conversion.
        /// </summary>
        public string HostKey{
            get {
              return TextConverter.GetString(HostKeyB, Charset);
            }
        }

        public string Fingerprint{
            get {
              return _Fingerprint;
            }
        }

        public string KeyAlgorithm{
            get {
              return _KeyAlgorithm;
            }
        }

        public string CertSubject{
            get {
              return _CertSubject;
            }
        }

        public string CertIssuer{
            get {
              return _CertIssuer;
            }
        }

        public string Status{
            get {
              return _Status;
            }
        }

        /// <summary>
        /// Writable so a handler can record its decision on the host key in the same object the
        /// raising code holds.
        /// </summary>
        public bool Accept{
          get { return _Accept; }
          set {_Accept = value; }
        }

    }

    /// <summary>
    /// A single read-only status message string, with no operation id or code.
    /// </summary>
    public class SSHPlexSSHStatusEventArgs : AsyncEventArgs{
        internal string Charset;

        internal string _Message;

        public SSHPlexSSHStatusEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {}
        public string Message{
            get {
              return _Message;
            }
        }

    }

    /// <summary>
    /// Start of a single transfer, with the same id, direction and file names as the end-transfer
    /// event. It adds FilePermissions, which a handler may overwrite.
    /// </summary>
    public class SSHPlexStartTransferEventArgs : AsyncEventArgs{
        internal string Charset;

        internal string _OperationId;
        internal int _Direction;
        internal string _LocalFile;
        internal string _RemoteFile;
        internal string _RemotePath;
        internal string _FilePermissions;

        public SSHPlexStartTransferEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {}
        public string OperationId{
            get {
              return _OperationId;
            }
        }

        public int Direction{
            get {
              return _Direction;
            }
        }

        public string LocalFile{
            get {
              return _LocalFile;
            }
        }

        public string RemoteFile{
            get {
              return _RemoteFile;
            }
        }

        public string RemotePath{
            get {
              return _RemotePath;
            }
        }

        public string FilePermissions{
          get { return _FilePermissions; }
          // A handler's assignment replaces the stored permissions string on this object.
          set {_FilePermissions = value; }
        }

    }

    /// <summary>
    /// A chunk of error-stream output for one operation, kept as bytes. Text decodes it on demand.
    /// </summary>
    public class SSHPlexStderrEventArgs : AsyncEventArgs{
        internal string Charset;

        internal string _OperationId;
        internal byte[] _TextB;

        public SSHPlexStderrEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {}
        public string OperationId{
            get {
              return _OperationId;
            }
        }

        /// <summary>
        /// Returns the internal array reference, so changes to its elements show up in later Text
        /// reads.
        /// </summary>
        public byte[] TextB{
            get {
              return _TextB;
            }
        }

        public string Text{
            get {
              // Each read decodes TextB afresh with this object's Charset.
              return TextConverter.GetString(TextB, Charset);
            }
        }

    }

    /// <summary>
    /// A chunk of standard-output data for one operation, with the same byte and text pair as the
    /// error-stream event.
    /// </summary>
    public class SSHPlexStdoutEventArgs : AsyncEventArgs{
        internal string Charset;

        internal string _OperationId;
        internal byte[] _TextB;

        public SSHPlexStdoutEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {}
        public string OperationId{
            get {
              return _OperationId;
            }
        }

        public byte[] TextB{
            get {
              return _TextB;
            }
        }

        /// <summary>
        /// Decoded on every read, like the other Text properties, using the Charset stored on this
        /// instance.
        /// </summary>
        public string Text{
            get {
              return TextConverter.GetString(TextB, Charset);
            }
        }

    }

    /// <summary>
    /// Progress of a transfer. It holds the file names, direction, byte count and percentage, the
    /// bytes just transferred, and a writable Cancel flag.
    /// </summary>
    public class SSHPlexTransferEventArgs : AsyncEventArgs{
        internal string Charset;

        internal string _OperationId;
        internal int _Direction;
        internal string _LocalFile;
        internal string _RemoteFile;
        internal string _RemotePath;
        /// <summary>
        /// A long, so counts past the int range stay exact.
        /// </summary>
        internal long _BytesTransferred;
        /// <summary>
        /// An int, so progress is reported only in whole percentage points.
        /// </summary>
        internal int _PercentDone;
        internal byte[] _TextB;
        internal bool _Cancel;

        public SSHPlexTransferEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {}
        public string OperationId{
            get {
              return _OperationId;
            }
        }

        public int Direction{
            get {
              return _Direction;
            }
        }

        public string LocalFile{
            get {
              return _LocalFile;
            }
        }

        public string RemoteFile{
            get {
              return _RemoteFile;
            }
        }

        public string RemotePath{
            get {
              return _RemotePath;
            }
        }

        public long BytesTransferred{
            get {
              return _BytesTransferred;
            }
        }

        public int PercentDone{
            get {
              return _PercentDone;
            }
        }

        /// <summary>
        /// Returns the stored array directly, with no copy made.
        /// </summary>
        public byte[] TextB{
            get {
              return _TextB;
            }
        }

        public string Text{
            get {
              return TextConverter.GetString(TextB, Charset);
            }
        }

        /// <summary>
        /// A handler sets this flag on the shared object, and the code that raised the event can
        /// read it after the handler returns.
        /// </summary>
        public bool Cancel{
          get { return _Cancel; }
          set {_Cancel = value; }
        }

    }

    /// <summary>
    /// Completion of an attribute update, reporting the remote file and path with the operation's
    /// error code and description.
    /// </summary>
    public class SSHPlexUpdateFileAttributesCompleteEventArgs : AsyncEventArgs{
        internal string Charset;

        internal string _OperationId;
        internal int _ErrorCode;
        internal string _ErrorDescription;
        internal string _RemoteFile;
        internal string _RemotePath;

        public SSHPlexUpdateFileAttributesCompleteEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {}
        public string OperationId{
            get {
              return _OperationId;
            }
        }

        public int ErrorCode{
            get {
              return _ErrorCode;
            }
        }

        public string ErrorDescription{
            get {
              return _ErrorDescription;
            }
        }

        public string RemoteFile{
            get {
              return _RemoteFile;
            }
        }

        public string RemotePath{
            get {
              return _RemotePath;
            }
        }

    }

    /// <summary>
    /// Completion of an upload, carrying the same id, error and file-name members as the download
    /// and append completions.
    /// </summary>
    public class SSHPlexUploadCompleteEventArgs : AsyncEventArgs{
        internal string Charset;

        internal string _OperationId;
        internal int _ErrorCode;
        internal string _ErrorDescription;
        internal string _LocalFile;
        internal string _RemoteFile;
        internal string _RemotePath;

        public SSHPlexUploadCompleteEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {}
        public string OperationId{
            get {
              return _OperationId;
            }
        }

        public int ErrorCode{
            get {
              return _ErrorCode;
            }
        }

        public string ErrorDescription{
            get {
              return _ErrorDescription;
            }
        }

        public string LocalFile{
            get {
              return _LocalFile;
            }
        }

        public string RemoteFile{
            get {
              return _RemoteFile;
            }
        }

        public string RemotePath{
            get {
              return _RemotePath;
            }
        }

    }
}
