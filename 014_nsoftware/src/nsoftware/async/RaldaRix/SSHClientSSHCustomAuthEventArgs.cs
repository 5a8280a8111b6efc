/*
 * Carries one authentication packet as a string that a handler can read and replace.
 */
using nsoftware.RaldaRix;

namespace nsoftware.async.RaldaRix {
	public class SSHClientSSHCustomAuthEventArgs : AsyncEventArgs {
		internal string Charset;
		public SSHClientSSHCustomAuthEventArgs(System.Threading.CancellationToken cancellationToken) : base(cancellationToken) {
		}
		internal string _Packet;

		public string Packet { get { return _Packet; } set { _Packet = value; } }
	}

}
