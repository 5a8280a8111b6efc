/*
 * Identifies which channel closed through a read-only ChannelId backed by an internal field.
 */
using nsoftware.RaldaRix;

namespace nsoftware.async.RaldaRix {
	public class SSHClientSSHChannelClosedEventArgs : AsyncEventArgs {
		internal string Charset;
		public SSHClientSSHChannelClosedEventArgs(System.Threading.CancellationToken cancellationToken) : base(cancellationToken) {
		}
		internal string _ChannelId;

		public string ChannelId { get { return _ChannelId; } }
	}

}
