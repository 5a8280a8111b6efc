/*
 * Names the channel that can take more outgoing data, exposed read-only from an internal field.
 */
using nsoftware.RaldaRix;

namespace nsoftware.async.RaldaRix {
	public class SSHClientSSHChannelReadyToSendEventArgs : AsyncEventArgs {
		internal string Charset;
		public SSHClientSSHChannelReadyToSendEventArgs(System.Threading.CancellationToken cancellationToken) : base(cancellationToken) {
		}
		internal string _ChannelId;

		public string ChannelId { get { return _ChannelId; } }
	}

}
