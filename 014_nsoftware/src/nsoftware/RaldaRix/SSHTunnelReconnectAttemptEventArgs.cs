/*
 * Describes a pending reconnect attempt: the target host and port, retry count, retries remaining
 * and maximum, retry interval and type, and the remote listening port. Every member is read-only
 * except Cancel, which a handler sets so the raiser can stop the attempt.
 */
using System;
using nsoftware.RaldaRix;
using ScpIO;

namespace nsoftware.RaldaRix{
	public class SSHTunnelReconnectAttemptEventArgs : EventArgs {
		// members

		internal string Charset;

		internal string _Host;
		public string Host {
			get { return _Host; }
		}

		internal int _Port;
		public int Port {
			get { return _Port; }
		}

		internal int _RetryCount;
		public int RetryCount {
			get { return _RetryCount; }
		}

		internal int _RetriesRemaining;
		public int RetriesRemaining {
			get { return _RetriesRemaining; }
		}

		internal int _MaxRetryCount;
		public int MaxRetryCount {
			get { return _MaxRetryCount; }
		}

		internal int _RetryInterval;
		public int RetryInterval {
			get { return _RetryInterval; }
		}

		internal int _RetryType;
		public int RetryType {
			get { return _RetryType; }
		}

		internal int _RemoteListeningPort;
		public int RemoteListeningPort {
			get { return _RemoteListeningPort; }
		}

		/// <summary>
		/// This is the only writable member, and as a bool field it starts out false.
		/// </summary>
		internal bool _Cancel;
		public bool Cancel {
			get { return _Cancel; }
			set { _Cancel = value; }
		}
	}
}
