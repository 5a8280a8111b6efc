/*
 * Identifies the channel that reached end of input through a read-only ChannelId set internally.
 */
using nsoftware.RaldaRix;

namespace nsoftware.async.RaldaRix {
	public class SSHClientSSHChannelEOFEventArgs : AsyncEventArgs {
		internal string Charset;
		public SSHClientSSHChannelEOFEventArgs(System.Threading.CancellationToken cancellationToken) : base(cancellationToken) {
		}
		internal string _ChannelId;

		public string ChannelId { get { return _ChannelId; } }
	}

}
