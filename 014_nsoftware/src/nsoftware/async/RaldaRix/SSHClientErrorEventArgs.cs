/*
 * Carries an error code and description for a reported error; the internal fields are written by
 * assembly code and exposed read-only.
 */
using nsoftware.RaldaRix;

namespace nsoftware.async.RaldaRix {
	public class SSHClientErrorEventArgs : AsyncEventArgs {
		internal string Charset;
		public SSHClientErrorEventArgs(System.Threading.CancellationToken cancellationToken) : base(cancellationToken) {
		}
		internal int _ErrorCode;

		public int ErrorCode { get { return _ErrorCode; } }
		internal string _Description;

		public string Description { get { return _Description; } }
	}

}
