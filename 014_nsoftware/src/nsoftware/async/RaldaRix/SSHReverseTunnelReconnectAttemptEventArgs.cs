using System.Threading;


namespace nsoftware.@async.RaldaRix {
  /// <summary>   
  ///   Fired before attempting to reconnect to the remote host when the reconnection properties have been enabled.
  /// </summary>
  public class SSHReverseTunnelReconnectAttemptEventArgs : AsyncEventArgs {
    internal string Charset;

    /// <summary>
    /// Values describe the configured reconnect settings and the current attempt; only _Cancel can
    /// be changed by a handler.
    /// </summary>
    internal string _Host;
    internal int _Port;
    internal int _RetryCount;
    internal int _RetriesRemaining;
    internal int _MaxRetryCount;
    internal int _RetryInterval;
    internal int _RetryType;
    internal int _RemoteListeningPort;
    /// <summary>
    /// The component reads this after the handler returns; it starts false unless set otherwise.
    /// </summary>
    internal bool _Cancel;

    /// <summary>
    /// The token is handed to AsyncEventArgs unchanged.
    /// </summary>
    public SSHReverseTunnelReconnectAttemptEventArgs(CancellationToken cancellationToken) : base(cancellationToken) {
    }

    /// <summary>
    /// The configured Host name.
    /// </summary>
    public string Host {
      get { return _Host; }
    }

    /// <summary>
    /// The configured Port.
    /// </summary>
    public int Port {
      get { return _Port; }
    }

    /// <summary>
    /// The number of the retry currently being attempted.
    /// </summary>
    public int RetryCount {
      get { return _RetryCount; }
    }

    /// <summary>
    /// The number of retries remaining until the object reaches MaxRetryCount.
    /// </summary>
    public int RetriesRemaining {
      get { return _RetriesRemaining; }
    }

    /// <summary>
    /// The configured MaxRetryCount.
    /// </summary>
    public int MaxRetryCount {
      get { return _MaxRetryCount; }
    }

    /// <summary>
    /// The configured RetryInterval.
    /// </summary>
    public int RetryInterval {
      get { return _RetryInterval; }
    }

    /// <summary>
    /// What type of data fired the event.
    /// </summary>
    public int RetryType {
      get { return _RetryType; }
    }

    /// <summary>
    /// The remote port that the server is listening on.
    /// </summary>
    public int RemoteListeningPort {
      get { return _RemoteListeningPort; }
    }

    /// <summary>
    /// Whether or not to continue trying to reconnect.
    /// </summary>
    /// <remarks>   
    ///   If this parameter is set to True within the ReconnectAttempt event, the component will stop trying to reconnect.
    /// </remarks>
    public bool Cancel { 
      get { return _Cancel; }
      // Setting this is the handler's only way to stop further reconnect attempts.
      set { _Cancel = value; }
    }

  }
}
