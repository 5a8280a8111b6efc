using System.Threading;

namespace nsoftware.async.RaldaRix {
  /// <summary>
  /// Event data raised before a tunnel reconnect attempt, describing the target host and port, the
  /// retry counters and interval, the retry type and the remote listening port.
  /// </summary>
  public class SSHTunnelReconnectAttemptEventArgs : AsyncEventArgs  {
    internal string Charset;
    internal string _Host;
    internal int _Port;
    /// <summary>
    /// The counters are independent fields; nothing here computes RetriesRemaining from RetryCount
    /// and MaxRetryCount, so the raising code must keep them consistent.
    /// </summary>
    internal int _RetryCount;
    internal int _RetriesRemaining;
    internal int _MaxRetryCount;
    internal int _RetryInterval;
    internal int _RetryType;
    internal int _RemoteListeningPort;
    internal bool _Cancel;

    public SSHTunnelReconnectAttemptEventArgs(CancellationToken cancellationToken) : base(cancellationToken) { }

    public string Host {
      get { return _Host; }
    }

    public int Port {
      get { return _Port; }
    }

    public int RetryCount {
      get { return _RetryCount; }
    }

    public int RetriesRemaining {
      get { return _RetriesRemaining; }
    }

    public int MaxRetryCount {
      get { return _MaxRetryCount; }
    }

    public int RetryInterval {
      get { return _RetryInterval; }
    }

    public int RetryType {
      get { return _RetryType; }
    }

    public int RemoteListeningPort {
      get { return _RemoteListeningPort; }
    }

    /// <summary>
    /// Cancel is the only writable member, so a handler that wants to stop the attempt sets it
    /// here.
    /// </summary>
    public bool Cancel {
      get { return _Cancel; }
      set { _Cancel = value; }
    }
  } // SSHTunnel SSHTunnelReconnectAttemptEventArgs
}
