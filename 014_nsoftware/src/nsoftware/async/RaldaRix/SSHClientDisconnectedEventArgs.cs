/*
 * Carries a status code and description when a connection ends, set through internal fields and
 * exposed as read-only properties.
 */
using nsoftware.RaldaRix;

namespace nsoftware.async.RaldaRix {
	public class SSHClientDisconnectedEventArgs : AsyncEventArgs {
		internal string Charset;
		public SSHClientDisconnectedEventArgs(System.Threading.CancellationToken cancellationToken) : base(cancellationToken) {
		}
		internal int _StatusCode;

		public int StatusCode { get { return _StatusCode; } }
		internal string _Description;

		public string Description { get { return _Description; } }
	}

}
