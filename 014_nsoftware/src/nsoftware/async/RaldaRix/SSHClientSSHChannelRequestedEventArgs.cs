/*
 * Reports a channel request with its id, type and raw packet; every member is read-only, and
 * Packet decodes PacketB with Charset.
 */
using nsoftware.RaldaRix;

namespace nsoftware.async.RaldaRix {
	public class SSHClientSSHChannelRequestedEventArgs : AsyncEventArgs {
		internal string Charset;
		public SSHClientSSHChannelRequestedEventArgs(System.Threading.CancellationToken cancellationToken) : base(cancellationToken) {
		}
		internal string _ChannelId;

		public string ChannelId { get { return _ChannelId; } }
		internal string _RequestType;

		public string RequestType { get { return _RequestType; } }
		internal byte[] _PacketB;

		public byte[] PacketB { get { return _PacketB; } }

		public string Packet { get { return CertificateModel.TextConverter.BytesToString(PacketB, Charset); } }
	}

}
