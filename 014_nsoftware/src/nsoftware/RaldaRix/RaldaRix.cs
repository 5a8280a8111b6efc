/*
 * Checks the runtime license and, when the check fails, offers to open a web page for obtaining
 * keys. The rest of the namespace defines event-argument types for connection, transfer, logging,
 * error and SSH authentication events. Their backing fields are internal so code in this assembly
 * fills them before raising an event, and handlers see them through public getters. A few
 * properties also have setters (Packet, Response, Accept, FilePermissions), so a handler can hand
 * a value back through the same object. HostKey and Text decode their byte fields using the
 * instance's Charset.
 */
namespace nsoftware.RaldaRix {
  using System;
  using System.Diagnostics;
  using System.Runtime.InteropServices;
  using System.ComponentModel;

  [ComVisible(false)]
  [EditorBrowsable(EditorBrowsableState.Never)]
  [Browsable(false)]
  public class RaldaRix {

    /// <summary>
    /// A null plat makes plat.Equals throw inside the try, so it takes the same failure path as a
    /// failed validation. Any exception is caught and never rethrown, so callers get no exception
    /// whether or not the license is valid.
    /// </summary>
    public static void CheckLicense(string plat) {
      // Both code and nodeid are passed by ref so values the validator sets before throwing are
      // still available in the catch block.
      int code = 0;
      string nodeid = null;
      try {
        AeadCiphers.RuntimeLicenseHelper.NuGetCore = plat.Equals("nugetcore");
        AeadCiphers.RuntimeLicenseHelper.ValidateLicense(0, null, ref code, ref nodeid, false);
      } catch (Exception ex) {
        // Turns the numeric failure code into a letter for the message and URL, for example 0
        // gives 'A' and 3 gives 'D'.
        char c = (char)(65 + code);
        // Only an OK answer leads on to the browser; Cancel or any other result ends the method
        // quietly.
        bool goodsite = (AeadCiphers.DialogAnswer)AeadCiphers.RuntimeLicenseHelper.ShowMessage(String.Format("A valid license must be installed before using this product. Click OK below to visit our site and obtain trial keys. [Code {0}: NodeId: {1}]", c, AeadCiphers.MachineIdentity.GetNodeId()), "RaldaRix 2026 .NET Edition", AeadCiphers.MessageButtons.OKCancel) == AeadCiphers.DialogAnswer.OK;
        if (goodsite) {
          String url = "http://lic.licensing.example/lic/?prod=" + AeadCiphers.RuntimeLicenseHelper.ProductCode;
          // The IsNullOrEmpty check keeps "&a=" out of the query when plat is null or empty.
          if (!String.IsNullOrEmpty(plat))
            url += "&a=" + plat;
          // If nodeid was never set, concatenating null adds nothing after "&sno=".
          url += "&code=" + c + "&bld=9786&nodeid=" + AeadCiphers.MachineIdentity.GetNodeId() + "&sno=" + nodeid;
          // UseShellExecute is set so the URL goes to the system's default handler rather than
          // being started as an executable.
          Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
      }
    }
  }

  public class SCPConnectedEventArgs : EventArgs {
    /// <summary>
    /// Set by the raising code alongside the other fields; in this class no member reads it.
    /// </summary>
    internal string Charset;
    
    internal  int _StatusCode;
    public int StatusCode {
      get { return _StatusCode; }
    }
    
    internal  string _Description;
    public string Description {
      get { return _Description; }
    }
    
  }
  
  public class SCPConnectionStatusEventArgs : EventArgs {
    internal string Charset;
    
    internal  string _ConnectionEvent;
    public string ConnectionEvent {
      get { return _ConnectionEvent; }
    }
    
    internal  int _StatusCode;
    public int StatusCode {
      get { return _StatusCode; }
    }
    
    internal  string _Description;
    public string Description {
      get { return _Description; }
    }
    
  }
  
  public class SCPDisconnectedEventArgs : EventArgs {
    internal string Charset;
    
    internal  int _StatusCode;
    public int StatusCode {
      get { return _StatusCode; }
    }
    
    internal  string _Description;
    public string Description {
      get { return _Description; }
    }
    
  }
  
  public class SCPEndTransferEventArgs : EventArgs {
    internal string Charset;
    
    internal  int _Direction;
    public int Direction {
      get { return _Direction; }
    }
    
    internal  string _LocalFile;
    public string LocalFile {
      get { return _LocalFile; }
    }
    
    internal  string _RemoteFile;
    public string RemoteFile {
      get { return _RemoteFile; }
    }
    
    internal  string _RemotePath;
    public string RemotePath {
      get { return _RemotePath; }
    }
    
  }
  
  public class SCPErrorEventArgs : EventArgs {
    internal string Charset;
    
    internal  int _ErrorCode;
    public int ErrorCode {
      get { return _ErrorCode; }
    }
    
    internal  string _Description;
    public string Description {
      get { return _Description; }
    }
    
    internal  string _LocalFile;
    public string LocalFile {
      get { return _LocalFile; }
    }
    
    internal  string _RemoteFile;
    public string RemoteFile {
      get { return _RemoteFile; }
    }
    
    internal  string _RemotePath;
    public string RemotePath {
      get { return _RemotePath; }
    }
    
  }
  
  public class SCPLogEventArgs : EventArgs {
    internal string Charset;
    
    internal  int _LogLevel;
    public int LogLevel {
      get { return _LogLevel; }
    }
    
    internal  string _Message;
    public string Message {
      get { return _Message; }
    }
    
    internal  string _LogType;
    public string LogType {
      get { return _LogType; }
    }
    
  }
  
  /// <summary>
  /// Packet has a setter, so a handler can replace its contents.
  /// </summary>
  public class SCPSSHCustomAuthEventArgs : EventArgs {
    internal string Charset;
    
    internal  string _Packet;
    public string Packet {
      get { return _Packet; }
      set { _Packet = value; }
    }
    
  }
  
  public class SCPSSHKeyboardInteractiveEventArgs : EventArgs {
    internal string Charset;
    
    internal  string _Name;
    public string Name {
      get { return _Name; }
    }
    
    internal  string _Instructions;
    public string Instructions {
      get { return _Instructions; }
    }
    
    internal  string _Prompt;
    public string Prompt {
      get { return _Prompt; }
    }
    
    /// <summary>
    /// Response is the only writable member here, so it is how a handler answers the Prompt.
    /// </summary>
    internal  string _Response;
    public string Response {
      get { return _Response; }
      set { _Response = value; }
    }
    
    internal  bool _EchoResponse;
    public bool EchoResponse {
      get { return _EchoResponse; }
    }
    
  }
  
  public class SCPSSHServerAuthenticationEventArgs : EventArgs {
    internal string Charset;
    
    internal  byte[] _HostKeyB;
    public byte[] HostKeyB {
      get { return _HostKeyB; }
    }

    /// <summary>
    /// The text is decoded from HostKeyB with Charset on every read, and nothing caches it.
    /// </summary>
    public string HostKey {
      get { return ScpIO.ByteTextConverter.ToText(HostKeyB, Charset); }
    }

    internal  string _Fingerprint;
    public string Fingerprint {
      get { return _Fingerprint; }
    }
    
    internal  string _KeyAlgorithm;
    public string KeyAlgorithm {
      get { return _KeyAlgorithm; }
    }
    
    internal  string _CertSubject;
    public string CertSubject {
      get { return _CertSubject; }
    }
    
    internal  string _CertIssuer;
    public string CertIssuer {
      get { return _CertIssuer; }
    }
    
    internal  string _Status;
    public string Status {
      get { return _Status; }
    }
    
    /// <summary>
    /// Accept is writable so a handler can change the accept decision.
    /// </summary>
    internal  bool _Accept;
    public bool Accept {
      get { return _Accept; }
      set { _Accept = value; }
    }
    
  }
  
  public class SCPSSHStatusEventArgs : EventArgs {
    internal string Charset;
    
    internal  string _Message;
    public string Message {
      get { return _Message; }
    }
    
  }
  
  public class SCPStartTransferEventArgs : EventArgs {
    internal string Charset;
    
    internal  int _Direction;
    public int Direction {
      get { return _Direction; }
    }
    
    internal  string _LocalFile;
    public string LocalFile {
      get { return _LocalFile; }
    }
    
    internal  string _RemoteFile;
    public string RemoteFile {
      get { return _RemoteFile; }
    }
    
    internal  string _RemotePath;
    public string RemotePath {
      get { return _RemotePath; }
    }
    
    /// <summary>
    /// FilePermissions has a setter, so a handler can replace the value before the transfer goes
    /// on.
    /// </summary>
    internal  string _FilePermissions;
    public string FilePermissions {
      get { return _FilePermissions; }
      set { _FilePermissions = value; }
    }
    
  }
  
  public class SCPTransferEventArgs : EventArgs {
    internal string Charset;
    
    internal  int _Direction;
    public int Direction {
      get { return _Direction; }
    }
    
    internal  string _LocalFile;
    public string LocalFile {
      get { return _LocalFile; }
    }
    
    internal  string _RemoteFile;
    public string RemoteFile {
      get { return _RemoteFile; }
    }
    
    internal  string _RemotePath;
    public string RemotePath {
      get { return _RemotePath; }
    }
    
    /// <summary>
    /// BytesTransferred is a long, so byte counts beyond the int range still fit.
    /// </summary>
    internal  long _BytesTransferred;
    public long BytesTransferred {
      get { return _BytesTransferred; }
    }
    
    internal  int _PercentDone;
    public int PercentDone {
      get { return _PercentDone; }
    }
    
    internal  byte[] _TextB;
    public byte[] TextB {
      get { return _TextB; }
    }

    /// <summary>
    /// Decodes TextB with Charset on every read, as HostKey does.
    /// </summary>
    public string Text {
      get { return ScpIO.ByteTextConverter.ToText(TextB, Charset); }
    }

  }
  
}
