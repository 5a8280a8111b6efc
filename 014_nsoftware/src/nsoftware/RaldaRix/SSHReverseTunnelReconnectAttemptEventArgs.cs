using System;

namespace nsoftware.RaldaRix {
	/// <summary>
	/// Shows the progress of each attempt to reconnect. 
	///  
	/// If Cancel is set to true, retries will be suppressed. 
	/// </summary>
	public class SSHReverseTunnelReconnectAttemptEventArgs : System.EventArgs {
		/// <summary>
		/// Code page for text conversion; no field in this class is byte-based.
		/// </summary>
		internal string Charset;

		internal string _Host;
		/// <summary>
		/// 
		/// This parameter indicates the RemoteHost of the server.
		/// 
		/// </summary>
		public string Host
		{
		    get { return _Host; }
		}

		internal int _Port;
		/// <summary>
		/// 
		/// This parameter indicates the RemotePort of the server.
		/// 
		/// </summary>
		public int Port
		{
		    get { return _Port; }
		}

		/// <summary>
		/// Counts the events fired during the current series of retries, so it starts over with
		/// each new series.
		/// </summary>
		internal int _RetryCount;
		/// <summary>
		/// 
		/// This parameter indicates the number of times the event has fired during the current series of retry attempts.
		/// 
		/// </summary>
		public int RetryCount
		{
		    get { return _RetryCount; }
		}

		/// <summary>
		/// Read together with RetryCount to see how far through MaxRetryCount the current series
		/// is.
		/// </summary>
		internal int _RetriesRemaining;
		/// <summary>
		/// 
		/// This parameter indicates the number of remaining retry attempts.
		/// 
		/// </summary>
		public int RetriesRemaining
		{
		    get { return _RetriesRemaining; }
		}

		internal int _MaxRetryCount;
		/// <summary>
		/// 
		/// This parameter contains the maximum number of reconnection attempts.
		/// 
		/// </summary>
		public int MaxRetryCount
		{
		    get { return _MaxRetryCount; }
		}

		/// <summary>
		/// Given in seconds.
		/// </summary>
		internal int _RetryInterval;
		/// <summary>
		/// 
		/// The amount of time between connection retries in seconds.
		/// 
		/// </summary>
		public int RetryInterval
		{
		    get { return _RetryInterval; }
		}

		/// <summary>
		/// Describes what the component was doing when the unexpected disconnect happened;
		/// read-only.
		/// </summary>
		internal int _RetryType;
		/// <summary>
		/// 
		/// This parameter indicates what the component was doing when the unexpected disconnect occurred.
		/// </summary>
		public int RetryType
		{
		    get { return _RetryType; }
		}

		internal int _RemoteListeningPort;
		/// <summary>
		/// 
		/// This parameter contains the RemoteListeningPort. 
		/// </summary>
		public int RemoteListeningPort
		{
		    get { return _RemoteListeningPort; }
		}

		/// <summary>
		/// Defaults to false, so retries go on unless a handler sets this to true.
		/// </summary>
		internal bool _Cancel;
		/// <summary>
		/// 
		/// To put a stop to the retry procedures, cancel should be set to true. 
		/// 
		/// </summary>
		public bool Cancel
		{
		    get { return _Cancel; }
		    // This is the only writable field; the component reads it back after the handler
		    // returns to decide whether to keep retrying.
		    set { _Cancel = value; }
		}

		
	}
}
