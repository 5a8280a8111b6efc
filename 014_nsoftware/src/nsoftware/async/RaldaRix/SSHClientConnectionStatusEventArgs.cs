/*
 * Holds the connection event text, status code and description for a status change, filled through
 * internal fields and exposed read-only.
 */
using nsoftware.RaldaRix;

namespace nsoftware.async.RaldaRix {
	public class SSHClientConnectionStatusEventArgs : AsyncEventArgs {
		internal string Charset;
		public SSHClientConnectionStatusEventArgs(System.Threading.CancellationToken cancellationToken) : base(cancellationToken) {
		}
		internal string _ConnectionEvent;

		public string ConnectionEvent { get { return _ConnectionEvent; } }
		internal int _StatusCode;

		public int StatusCode { get { return _StatusCode; } }
		internal string _Description;

		public string Description { get { return _Description; } }
	}

}
