/*
 * Carries a status code and description for a connection event, set through internal fields and
 * read through get-only properties.
 */
using nsoftware.RaldaRix;

namespace nsoftware.async.RaldaRix {
	public class SSHClientConnectedEventArgs : AsyncEventArgs {
		internal string Charset;
		public SSHClientConnectedEventArgs(System.Threading.CancellationToken cancellationToken) : base(cancellationToken) {
		}
		internal int _StatusCode;

		public int StatusCode { get { return _StatusCode; } }
		internal string _Description;

		public string Description { get { return _Description; } }
	}

}
