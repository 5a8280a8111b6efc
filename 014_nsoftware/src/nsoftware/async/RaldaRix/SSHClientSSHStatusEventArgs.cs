/*
 * Carries a status message through a read-only property backed by an internal field.
 */
using nsoftware.RaldaRix;

namespace nsoftware.async.RaldaRix {
	public class SSHClientSSHStatusEventArgs : AsyncEventArgs {
		internal string Charset;
		public SSHClientSSHStatusEventArgs(System.Threading.CancellationToken cancellationToken) : base(cancellationToken) {
		}
		internal string _Message;

		public string Message { get { return _Message; } }
	}

}
