/*
 * Exception for the component that carries an integer error code with its message and stores the
 * supplied control name in Source. When an SshException is wrapped, its code is copied, and
 * InnerException is set to the first cause in the chain that is not an SshException.
 */
using System;
using System.Runtime.Serialization;
using nsoftware.RaldaRix;

namespace nsoftware.async.RaldaRix {
  #pragma warning disable CS1591

  [Serializable]
  public class RaldaRixException: SystemException {
    /// <summary>
    /// Stays -1 unless a code-taking constructor or a wrapped SshException sets it.
    /// </summary>
    private int code = -1;

    protected RaldaRixException(SerializationInfo si, StreamingContext sc) : base(si, sc) {
      // The "code" key must match the one written in GetObjectData, or deserialization fails.
      code = (int)si.GetValue("code", typeof(int));
    }

    [System.Security.SecurityCritical]
    public override void GetObjectData(SerializationInfo info, StreamingContext context) {
      base.GetObjectData(info, context);
      info.AddValue("code", code);
    }

    /// <summary>
    /// For example, Ssh(Ssh(IOException)) yields the IOException; a chain made only of
    /// SshExceptions yields null.
    /// </summary>
    private static Exception GetOriginalException(Exception e) {
      while (e != null && e is FileTransfer.SshException) e = e.InnerException;
      return e;
    }

    public RaldaRixException() : base() {}
    public RaldaRixException(string msg) : this(msg, (Exception) null, "") {}
    public RaldaRixException(string msg, string ctl) : this(msg, (Exception) null, ctl) {}
    public RaldaRixException(int code, string msg) : this(msg, (Exception) null, "") {this.code = code;}
    public RaldaRixException(int code, string msg, string ctl) : this(msg, (Exception) null, ctl) {this.code = code;}
    internal RaldaRixException(FileTransfer.SshException e) : this(e.GetMessage(), e, "") {}
    internal RaldaRixException(FileTransfer.SshException e, string ctl) : this(e.GetMessage(), e, ctl) {}
    public RaldaRixException(string msg, Exception e) : this(msg, e, "") {}
    public RaldaRixException(string msg, Exception e, string ctl) : base(msg, GetOriginalException(e)) {
      // The code comes from the outer SshException passed in, not from the unwrapped inner cause.
      if (e != null && e is FileTransfer.SshException) code = ((FileTransfer.SshException)e).GetCode();

      this.Source = ctl;
    }

    public int Code { get { return code; } }

  }
}
