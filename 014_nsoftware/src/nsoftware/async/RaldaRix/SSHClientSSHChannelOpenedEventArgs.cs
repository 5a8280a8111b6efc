/*
 * Identifies a newly opened channel through a read-only ChannelId backed by an internal field.
 */
using nsoftware.RaldaRix;

namespace nsoftware.async.RaldaRix {
	public class SSHClientSSHChannelOpenedEventArgs : AsyncEventArgs {
		internal string Charset;
		public SSHClientSSHChannelOpenedEventArgs(System.Threading.CancellationToken cancellationToken) : base(cancellationToken) {
		}
		internal string _ChannelId;

		public string ChannelId { get { return _ChannelId; } }
	}

}
