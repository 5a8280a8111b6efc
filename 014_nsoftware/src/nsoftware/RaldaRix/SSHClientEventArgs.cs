/*
 * Event argument classes that SSHClient fills and passes to its event handlers. Each Fire method
 * in SSHClient creates one, sets Charset and the internal underscore fields, and then invokes the
 * handlers. Public getters expose those fields read-only. A few properties also have setters.
 * After the handlers return, the Fire method copies their values into the one-element arrays it
 * was given, which is how a handler's choice flows back to the session. Byte-array fields also get
 * a string view decoded with Charset.
 */
using System;
using System.Net.Sockets;
using System.ComponentModel;

namespace nsoftware.RaldaRix {
  public class SSHClientSSHStatusEventArgs : EventArgs {
    /// <summary>
    /// Filled from obj.GetCharset() in FireSSHStatus; this class has no byte fields, so nothing in
    /// it reads the value.
    /// </summary>
    internal string Charset;
    public string Message { get { return _Message; } }
    /// <summary>
    /// Internal so only code in this assembly, such as FireSSHStatus, can set what the Message
    /// getter returns.
    /// </summary>
    internal string _Message;

    public SSHClientSSHStatusEventArgs() { }
  }

  public class SSHClientConnectedEventArgs : EventArgs {
    internal string Charset;
    public int StatusCode { get { return _StatusCode; } }
    internal int _StatusCode;
    public string Description { get { return _Description; } }
    internal string _Description;
    
    public SSHClientConnectedEventArgs() {}
  }

  public class SSHClientConnectionStatusEventArgs : EventArgs {
    internal string Charset;
    public string ConnectionEvent { get { return _ConnectionEvent; } }
    internal string _ConnectionEvent;
    public int StatusCode { get { return _StatusCode; } }
    internal int _StatusCode;
    public string Description { get { return _Description; } }
    internal string _Description;

    public SSHClientConnectionStatusEventArgs() { }
  }

  public class SSHClientDisconnectedEventArgs : EventArgs {
    internal string Charset;
    public int StatusCode { get { return _StatusCode; } }
    internal int _StatusCode;
    public string Description { get { return _Description; } }
    internal string _Description;
    
    public SSHClientDisconnectedEventArgs() {}
  }

  /// <summary>
  /// FireError fills this with the session's code and text. ReportEventError also builds one from
  /// an EngineException's GetErrorCode and GetErrorMessage and leaves Charset unset.
  /// </summary>
  public class SSHClientErrorEventArgs : EventArgs {
    internal string Charset;
    public int ErrorCode { get { return _ErrorCode; } }
    internal int _ErrorCode;
    public string Description { get { return _Description; } }
    internal string _Description;
    
    public SSHClientErrorEventArgs() {}
  }

  public class SSHClientLogEventArgs : EventArgs {
    internal string Charset;
    public int LogLevel { get { return _LogLevel; } }
    internal int _LogLevel;
    public string Message { get { return _Message; } }
    internal string _Message;
    public string LogType { get { return _LogType; } }
    internal string _LogType;

    public SSHClientLogEventArgs() { }
  }

  public class SSHClientSSHChannelClosedEventArgs : EventArgs {
    internal string Charset;
    public string ChannelId { get { return _ChannelId; } }
    internal string _ChannelId;
    
    public SSHClientSSHChannelClosedEventArgs() {}
  }

  public class SSHClientSSHChannelDataEventArgs : EventArgs {
    internal string Charset;
    public string ChannelId { get { return _ChannelId; } }
    internal string _ChannelId;
    public byte[] ChannelDataB { get { return _ChannelDataB; } }
    internal byte[] _ChannelDataB;
    /// <summary>
    /// Decoded again from ChannelDataB with Charset through ByteTextConverter on each read rather
    /// than cached; ChannelDataB keeps the bytes unchanged.
    /// </summary>
    public string ChannelData { get { return ScpIO.ByteTextConverter.BytesToString(ChannelDataB, Charset); } }
    public bool ChannelDataEOLFound { get { return _ChannelDataEOLFound; } }
    internal bool _ChannelDataEOLFound;

    public SSHClientSSHChannelDataEventArgs() { }
  }

  public class SSHClientSSHChannelEOFEventArgs : EventArgs {
    internal string Charset;
    public string ChannelId { get { return _ChannelId; } }
    internal string _ChannelId;
    
    public SSHClientSSHChannelEOFEventArgs() {}
  }

  public class SSHClientSSHChannelOpenedEventArgs : EventArgs {
    internal string Charset;
    public string ChannelId { get { return _ChannelId; } }
    internal string _ChannelId;
    
    public SSHClientSSHChannelOpenedEventArgs() {}
  }

  public class SSHClientSSHChannelOpenRequestEventArgs : EventArgs {
    internal string Charset;
    public string ChannelId { get { return _ChannelId; } }
    internal string _ChannelId;
    public string Service { get { return _Service; } }
    internal string _Service;
    public byte[] ParametersB { get { return _ParametersB; } }
    internal byte[] _ParametersB;
    /// <summary>
    /// Same text view as ChannelData: ParametersB decoded with Charset on every read.
    /// </summary>
    public string Parameters { get { return ScpIO.ByteTextConverter.BytesToString(ParametersB, Charset); } }
    /// <summary>
    /// Starts as accept[0] in FireSSHChannelOpenRequest. Whatever the handlers leave here is
    /// written back to accept[0] after the try block, even when a handler threw.
    /// </summary>
    public bool Accept { get { return _Accept; } set { _Accept = value; } }
    internal bool _Accept;

    public SSHClientSSHChannelOpenRequestEventArgs() { }
  }

  public class SSHClientSSHChannelReadyToSendEventArgs : EventArgs {
    internal string Charset;
    public string ChannelId { get { return _ChannelId; } }
    internal string _ChannelId;
    
    public SSHClientSSHChannelReadyToSendEventArgs() {}
  }

  public class SSHClientSSHChannelRequestEventArgs : EventArgs {
    internal string Charset;
    public string ChannelId { get { return _ChannelId; } }
    internal string _ChannelId;
    public string RequestType { get { return _RequestType; } }
    internal string _RequestType;
    public byte[] PacketB { get { return _PacketB; } }
    internal byte[] _PacketB;
    public string Packet { get { return ScpIO.ByteTextConverter.BytesToString(PacketB, Charset); } }
    /// <summary>
    /// Same round trip as Accept: seeded from success[0] and written back to it after
    /// FireSSHChannelRequest's handlers return or fail.
    /// </summary>
    public bool Success { get { return _Success; } set { _Success = value; } }
    internal bool _Success;

    public SSHClientSSHChannelRequestEventArgs() { }
  }

  public class SSHClientSSHChannelRequestedEventArgs : EventArgs {
    internal string Charset;
    public string ChannelId { get { return _ChannelId; } }
    internal string _ChannelId;
    public string RequestType { get { return _RequestType; } }
    internal string _RequestType;
    public byte[] PacketB { get { return _PacketB; } }
    internal byte[] _PacketB;
    /// <summary>
    /// Unlike SSHClientSSHChannelRequestEventArgs this class has no Success setter, so nothing a
    /// handler does here flows back to the session.
    /// </summary>
    public string Packet { get { return ScpIO.ByteTextConverter.BytesToString(PacketB, Charset); } }
    
    public SSHClientSSHChannelRequestedEventArgs() {}
  }

  public class SSHClientSSHCustomAuthEventArgs : EventArgs {
    internal string Charset;
    /// <summary>
    /// Packet is text here, not bytes. FireSSHCustomAuth seeds it from packet[0] and copies a
    /// handler's replacement back into packet[0].
    /// </summary>
    public string Packet { get { return _Packet; } set { _Packet = value; } }
    internal string _Packet;

    public SSHClientSSHCustomAuthEventArgs() { }
  }

  public class SSHClientSSHKeyboardInteractiveEventArgs : EventArgs {
    internal string Charset;
    public string Name { get { return _Name; } }
    internal string _Name;
    public string Instructions { get { return _Instructions; } }
    internal string _Instructions;
    public string Prompt { get { return _Prompt; } }
    internal string _Prompt;
    /// <summary>
    /// Seeded from response[0] and copied back to it after the handlers run, so a handler that
    /// never sets Response returns the value the session supplied.
    /// </summary>
    public string Response { get { return _Response; } set { _Response = value; } }
    internal string _Response;
    public bool EchoResponse { get { return _EchoResponse; } }
    internal bool _EchoResponse;

    public SSHClientSSHKeyboardInteractiveEventArgs() { }
  }

  public class SSHClientSSHServerAuthenticationEventArgs : EventArgs {
    internal string Charset;
    public byte[] HostKeyB { get { return _HostKeyB; } }
    internal byte[] _HostKeyB;
    /// <summary>
    /// Text view of HostKeyB decoded with Charset; HostKeyB holds the bytes unchanged.
    /// </summary>
    public string HostKey { get { return ScpIO.ByteTextConverter.BytesToString(HostKeyB, Charset); } }
    public string Fingerprint { get { return _Fingerprint; } }
    internal string _Fingerprint;
    public string KeyAlgorithm { get { return _KeyAlgorithm; } }
    internal string _KeyAlgorithm;
    public string CertSubject { get { return _CertSubject; } }
    internal string _CertSubject;
    public string CertIssuer { get { return _CertIssuer; } }
    internal string _CertIssuer;
    public string Status { get { return _Status; } }
    internal string _Status;
    /// <summary>
    /// FireSSHServerAuthentication seeds this from accept[0] and writes it back after the handlers,
    /// so leaving it untouched keeps the session's initial choice.
    /// </summary>
    public bool Accept { get { return _Accept; } set { _Accept = value; } }
    internal bool _Accept;

    public SSHClientSSHServerAuthenticationEventArgs() { }
  }

}
