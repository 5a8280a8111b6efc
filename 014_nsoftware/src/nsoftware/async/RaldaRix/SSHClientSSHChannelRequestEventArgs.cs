/*
 * Describes a channel request: its id, request type and raw packet, which the string view decodes
 * with Charset.
 */
using nsoftware.RaldaRix;

namespace nsoftware.async.RaldaRix {
	public class SSHClientSSHChannelRequestEventArgs : AsyncEventArgs {
		internal string Charset;
		public SSHClientSSHChannelRequestEventArgs(System.Threading.CancellationToken cancellationToken) : base(cancellationToken) {
		}
		internal string _ChannelId;

		public string ChannelId { get { return _ChannelId; } }
		internal string _RequestType;

		public string RequestType { get { return _RequestType; } }
		internal byte[] _PacketB;

		public byte[] PacketB { get { return _PacketB; } }

		public string Packet { get { return CertificateModel.TextConverter.BytesToString(PacketB, Charset); } }
		internal bool _Success;

		/// <summary>
		/// Settable so a handler can record a result in _Success for assembly code to read back.
		/// </summary>
		public bool Success { get { return _Success; } set { _Success = value; } }
	}

}
