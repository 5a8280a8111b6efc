using System;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Threading;
using FileTransfer;
using CertificateModel;

namespace nsoftware.@async.RaldaRix {
  /// <summary>
  /// License provider for SCP. At runtime it prefers a key already saved in the license context.
  /// Otherwise it asks LicenseHelper for a key and saves it in the context for later use.
  /// </summary>
  internal class SCPExtraValues : LicenseProvider {
    public override License GetLicense(LicenseContext context, Type type, Object instance, 
        Boolean allowExceptions) {
      License license = null;
      
      // With no context there is nowhere to read or save a key, so null is returned whatever
      // allowExceptions says.
      if (context == null) return null;
      
      if (context.UsageMode == LicenseUsageMode.Runtime)
      {
        String licenseKey = null;
        try {
          // If reading the saved key throws, the key stays null and the code goes on to the
          // generation step below, as if no key had been saved.
          licenseKey = context.GetSavedLicenseKey(type, null);
        } catch (Exception e) { }
        
        if (licenseKey != null) {
          // The saved key is turned into bytes with the platform default encoding plus a trailing
          // '\0', so a key of "AB" yields three bytes, the last being zero. The returned license
          // is built from that terminated buffer, while RuntimeLicense receives the plain key.
          license = new LicenseData(System.Text.Encoding.Default.GetBytes(licenseKey + '\0'));
          ((SCP)instance).RuntimeLicense = licenseKey;
        }
        
        if (license != null) return license;
      }
      // Always true here, because the runtime branch returns whenever it builds a license.
      if (license == null)
      {
        String licenseKey = null;
        int ret_code = 0;
        try {
          // This is reached at design time, and at runtime when no key was saved. If the helper
          // throws, the key stays null and nothing is saved.
          licenseKey = LicenseHelper.GetRuntimeLicense(18, type, ref ret_code);
        } catch (Exception e) { }
        
        if (licenseKey != null)
        {
          // Only a non-null key is saved, so the context keeps whatever key it already held when
          // the helper produces none.
          context.SetSavedLicenseKey(type, licenseKey);
        }
      }
      // Every path that gets this far returns a license with no data, even when a key was just
      // saved. Only the runtime path with a saved key returns a license that carries the key.
      return new LicenseData(null);
    }
  }

  /// <summary>
  ///   Information about a successful SSH login to a remote host.
  /// </summary>
  public class SExecConnectedEventArgs : AsyncEventArgs {
    /// <summary>
    /// The token is handed to AsyncEventArgs. The public members stay read-only, and the component
    /// fills the internal fields.
    /// </summary>
    public SExecConnectedEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {}

    
    /// <summary>
    /// Encoding name for this event's text. None of this class's members use it.
    /// </summary>
    internal String Charset;
    
    internal int _StatusCode;
    /// <summary>
    ///   The status code returned by this connection event.
    /// </summary>
    /// <remarks>
    ///   This parameter indicates the result of a Connected event.
    /// </remarks>
    public int StatusCode {
      get {
        return _StatusCode;
      }
    }

    internal string _Description;
    /// <summary>
    ///   The description for the connection event.
    /// </summary>
    /// <remarks>
    ///   This parameter describes a Connected event.
    /// </remarks>
    public string Description {
      get {
        return _Description;
      }
    }
  }

  /// <summary>
  ///   Shows the progress of the secure connection.
  /// </summary>
  public class SExecConnectionStatusEventArgs : AsyncEventArgs {
    public SExecConnectionStatusEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {}

    
    /// <summary>
    /// Encoding name for this event's text. None of this class's members use it.
    /// </summary>
    internal String Charset;
    
    internal string _ConnectionEvent;
    /// <summary>
    ///   The connection event provided as unparsed text.
    /// </summary>
    /// <remarks>
    ///   The text provided here defines the state of the client's connection
    ///   in a human-readable format.
    /// </remarks>
    public string ConnectionEvent {
      get {
        return _ConnectionEvent;
      }
    }

    internal int _StatusCode;
    /// <summary>
    ///   The status code returned by this connection status event.
    /// </summary>
    /// <remarks>
    ///   This parameter indicates the result of connection event.
    /// </remarks>
    public int StatusCode {
      get {
        return _StatusCode;
      }
    }

    internal string _Description;
    /// <summary>
    ///   The description for the status event.
    /// </summary>
    /// <remarks>
    ///   This parameter describes the connection status event.
    /// </remarks>
    public string Description {
      get {
        return _Description;
      }
    }
  }

  /// <summary>
  ///   Shows that the TCP connection to the SSH server is closed.
  /// </summary>
  public class SExecDisconnectedEventArgs : AsyncEventArgs {
    public SExecDisconnectedEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {}

    
    /// <summary>
    /// Encoding name for this event's text. None of this class's members use it.
    /// </summary>
    internal String Charset;
    
    internal int _StatusCode;
    /// <summary>
    ///   The status code returned by this disconnected event.
    /// </summary>
    /// <remarks>
    ///   This parameter indicates the reason associated with the closed TCP connection.
    /// </remarks>
    public int StatusCode {
      get {
        return _StatusCode;
      }
    }

    internal string _Description;
    /// <summary>
    ///   The description for this disconnected event.
    /// </summary>
    /// <remarks>
    ///   This parameter describes the SDisconnected event.
    /// </remarks>
    public string Description {
      get {
        return _Description;
      }
    }
  }

  /// <summary>
  ///   Information about errors during a file transfer.
  /// </summary>
  public class SExecErrorEventArgs : AsyncEventArgs {
    public SExecErrorEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {}

    
    /// <summary>
    /// Encoding name for this event's text. None of this class's members use it.
    /// </summary>
    internal String Charset;
    
    internal int _ErrorCode;
    /// <summary>
    ///   The error code returned by this error event.
    /// </summary>
    /// <remarks>
    ///   This parameter indicates the type of error an established connection has encounteded.
    /// </remarks>
    public int ErrorCode {
      get {
        return _ErrorCode;
      }
    }

    internal string _Description;
    /// <summary>
    ///   A description of the error event.
    /// </summary>
    /// <remarks>
    ///   This parameter describes why the error event fired.
    /// </remarks>
    public string Description {
      get {
        return _Description;
      }
    }
  }

  /// <summary>
  ///   Fired every time log information is available.
  /// </summary>
  public class SExecLogEventArgs : AsyncEventArgs {
    public SExecLogEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {}

    
    /// <summary>
    /// Encoding name for this event's text. None of this class's members use it.
    /// </summary>
    internal String Charset;
    
    /// <summary>
    /// The documented range is 0 to 3, but the getter passes through any value that was stored.
    /// </summary>
    internal int _LogLevel;
    /// <summary>
    ///   The level of detail that is logged.
    /// </summary>
    /// <remarks>
    ///   This parameter indicates the level of detail that is included in the log. 
    ///   Possible anticipated values are range from 0 to 3, with 0 being the least verbose, and 3 being the most verbose.
    /// </remarks>
    public int LogLevel {
      get {
        return _LogLevel;
      }
    }

    internal string _Message;
    /// <summary>
    ///   One line of the log.
    /// </summary>
    /// <remarks>
    ///   This parameter is one line of the log.
    /// </remarks>
    public string Message {
      get {
        return _Message;
      }
    }

    internal string _LogType;
    /// <summary>
    ///   Indicates whether the log message was Received or Sent, or is Informational.
    /// </summary>
    /// <remarks>
    ///   This parameter indicates whether or not data dumped in the message is incoming or outgoing, or is informational.
    /// </remarks>
    public string LogType {
      get {
        return _LogType;
      }
    }
  }

  /// <summary>
  ///   Fired if SSH2 custom authentication is attempted.
  /// </summary>
  public class SExecSSHCustomAuthEventArgs : AsyncEventArgs {
    public SExecSSHCustomAuthEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {}

    
    /// <summary>
    /// Encoding name for this event's text. None of this class's members use it.
    /// </summary>
    internal String Charset;
    
    /// <summary>
    /// Read-write, so the handler can replace the packet. The value left here when the handler
    /// returns is the one that is used.
    /// </summary>
    internal string _Packet;
    /// <summary>
    ///   The authentication packet.
    /// </summary>
    /// <remarks>
    ///   An implementer will need to set this parameter before authentication is complete.
    /// </remarks>
    public string Packet {
      get {
        return _Packet;
      }
      set {
        _Packet = value;
      }
    }
  }

  /// <summary>
  ///   Fired during keyboard interactive authentication.
  /// </summary>
  public class SExecSSHKeyboardInteractiveEventArgs : AsyncEventArgs {
    public SExecSSHKeyboardInteractiveEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {}

    
    /// <summary>
    /// Encoding name for this event's text. None of this class's members use it.
    /// </summary>
    internal String Charset;
    
    internal string _Name;
    /// <summary>
    ///   A name from the server for information purpose.
    /// </summary>
    /// <remarks>
    ///   This is a name sent by the server related to the authentication request.
    /// </remarks>
    public string Name {
      get {
        return _Name;
      }
    }

    internal string _Instructions;
    /// <summary>
    ///   for displaying to the user.
    /// </summary>
    /// <remarks>
    ///   This is an instruction sent by the server related to the authentication request.  It should be displayed to the user.
    /// </remarks>
    public string Instructions {
      get {
        return _Instructions;
      }
    }

    internal string _Prompt;
    /// <summary>
    ///   for the user; might include choices.
    /// </summary>
    /// <remarks>
    ///   This is a prompt sent by the server related to the authentication request.  It should be displayed to the user.
    /// </remarks>
    public string Prompt {
      get {
        return _Prompt;
      }
    }

    /// <summary>
    /// The only writable member of this event besides the base class members. The value set by the
    /// handler is the answer sent back for Prompt.
    /// </summary>
    internal string _Response;
    /// <summary>
    ///   The response to the prompt.
    /// </summary>
    /// <remarks>
    ///   This is the response to the prompt.  It is generally provided by the user.
    /// </remarks>
    public string Response {
      get {
        return _Response;
      }
      set {
        _Response = value;
      }
    }

    /// <summary>
    /// When false, the handler should hide what the user types, for example when the prompt asks
    /// for a password.
    /// </summary>
    internal bool _EchoResponse;
    /// <summary>
    ///   Indicates whether user input should be displayed.
    /// </summary>
    /// <remarks>
    ///   This is an indicator of whether the user input should be displayed while the user is answering the prompt or whether the input should be hidden.
    /// </remarks>
    public bool EchoResponse {
      get {
        return _EchoResponse;
      }
    }
  }

  /// <summary>
  ///   Fired when the host key of the SSH server is sent.
  /// </summary>
  public class SExecSSHServerAuthenticationEventArgs : AsyncEventArgs {
    /// <summary>
    /// Besides the base class members, Accept is the only member a handler can change.
    /// </summary>
    public SExecSSHServerAuthenticationEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {}

    
    /// <summary>
    /// Encoding name used to turn HostKeyB into HostKey text. It is set by the component, not by
    /// handlers.
    /// </summary>
    internal String Charset;
    
    internal byte[] _HostKeyB;
    /// <summary>
    ///   The public value of the host key.
    /// </summary>    
    public byte[] HostKeyB {
      get { return _HostKeyB; }
    }
    /// <summary>
    ///   The public value of the host key.
    /// </summary>
    public string HostKey {
      // Decoded on each read from HostKeyB using Charset, so Charset must be set before handlers
      // read this. A null HostKeyB is passed to the converter unchanged.
      get { return TextConverter.BytesToString(HostKeyB, Charset); }
    }
    internal string _Fingerprint;
    /// <summary>
    ///   The MD5 hash of the public key.
    /// </summary>
    /// <remarks>
    ///   This parameter is set based on the host key sent by the server.
    /// </remarks>
    public string Fingerprint {
      get {
        return _Fingerprint;
      }
    }

    internal string _KeyAlgorithm;
    /// <summary>
    ///   The algorithm of the host key.
    /// </summary>
    /// <remarks>
    ///   This parameter is set based on the host key sent by the server.
    /// </remarks>
    public string KeyAlgorithm {
      get {
        return _KeyAlgorithm;
      }
    }

    internal string _CertSubject;
    /// <summary>
    ///   The certificate subject if the client did an SSH2 certificate-based authentication.
    /// </summary>
    public string CertSubject {
      get {
        return _CertSubject;
      }
    }

    internal string _CertIssuer;
    /// <summary>
    ///   The certificate issuer if the client did an SSH2 certificate-based authentication.
    /// </summary>
    public string CertIssuer {
      get {
        return _CertIssuer;
      }
    }

    internal string _Status;
    /// <summary>
    ///   Provides the server key status.
    /// </summary>
    /// <remarks>
    ///   This parameter provides the SSH server host key's validity.  Usually this is indicated by the client key failing the initial key exchange.
    /// </remarks>
    public string Status {
      get {
        return _Status;
      }
    }

    /// <summary>
    /// Handlers set this to decide the outcome. False ends the connection and true lets it
    /// continue, so its value when the handler returns is what counts.
    /// </summary>
    internal bool _Accept;
    /// <summary>
    ///   Indicates whether or not to accept the SSH Server's host key.
    /// </summary>
    /// <remarks>
    ///   This parameter indicates whether or not to accept the SSH Server's host key.  Setting it to false will terminate the connection, whereas true will allow it to continue.  
    /// </remarks>
    public bool Accept {
      get {
        return _Accept;
      }
      set {
        _Accept = value;
      }
    }
  }

  /// <summary>
  ///   Reports status updates that occur during negotiation.
  /// </summary>
  public class SExecSSHStatusEventArgs : AsyncEventArgs {
    public SExecSSHStatusEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {}

    
    /// <summary>
    /// Encoding name for this event's text. None of this class's members use it.
    /// </summary>
    internal String Charset;
    
    internal string _Message;
    /// <summary>
    ///   The current status of the connection.
    /// </summary>
    /// <remarks>
    ///   This parameter is a message describing the status of the input channel.
    /// </remarks>
    public string Message {
      get {
        return _Message;
      }
    }
  }

  /// <summary>
  ///   Reports errors from STDERR stream.
  /// </summary>
  public class SExecStderrEventArgs : AsyncEventArgs {
    public SExecStderrEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {}

    
    /// <summary>
    /// Encoding name used when Text decodes TextB.
    /// </summary>
    internal String Charset;
    
    internal byte[] _TextB;
    /// <summary>
    ///   The data stream from STDERR.
    /// </summary>
    /// <remarks>
    ///   This parameter contains the data incoming from the remote host's STDERR stream.
    /// </remarks>
    public byte[] TextB {
      get { return _TextB; }
    }
    /// <summary>
    ///   The data stream from STDERR.
    /// </summary>
    /// <remarks>
    ///   This parameter contains the data incoming from the remote host's STDERR stream.
    /// </remarks>
    public string Text {
      // Decoded from the raw bytes on every read, so repeated reads allocate a new string each
      // time. TextB keeps the exact bytes received.
      get { return TextConverter.BytesToString(TextB, Charset); }
    }
  }

  /// <summary>
  ///   Reports incoming data from the STDOUT stream.
  /// </summary>
  public class SExecStdoutEventArgs : AsyncEventArgs {
    public SExecStdoutEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {}

    
    /// <summary>
    /// Encoding name used when Text decodes TextB.
    /// </summary>
    internal String Charset;
    
    internal byte[] _TextB;
    /// <summary>
    ///   The data stream from STDOUT.
    /// </summary>
    /// <remarks>
    ///   This parameter contains the data incoming from the remote host's STDOUT stream.  
    /// </remarks>
    public byte[] TextB {
      get { return _TextB; }
    }
    /// <summary>
    ///   The data stream from STDOUT.
    /// </summary>
    /// <remarks>
    ///   This parameter contains the data incoming from the remote host's STDOUT stream.  
    /// </remarks>
    public string Text {
      // Decoded from the raw bytes on every read. Use TextB when the output is binary or in an
      // encoding other than Charset.
      get { return TextConverter.BytesToString(TextB, Charset); }
    }
  }
}
