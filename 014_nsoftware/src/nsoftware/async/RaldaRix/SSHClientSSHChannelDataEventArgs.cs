/*
 * Delivers a channel's incoming bytes with its id and an end-of-line flag; the string view decodes
 * the raw bytes with Charset.
 */
using nsoftware.RaldaRix;

namespace nsoftware.async.RaldaRix {
	public class SSHClientSSHChannelDataEventArgs : AsyncEventArgs {
		internal string Charset;
		public SSHClientSSHChannelDataEventArgs(System.Threading.CancellationToken cancellationToken) : base(cancellationToken) {
		}
		internal string _ChannelId;

		public string ChannelId { get { return _ChannelId; } }
		internal byte[] _ChannelDataB;

		public byte[] ChannelDataB { get { return _ChannelDataB; } }

		/// <summary>
		/// BytesToString runs on every read, using whatever Charset holds at that moment.
		/// </summary>
		public string ChannelData { get { return CertificateModel.TextConverter.BytesToString(ChannelDataB, Charset); } }
		internal bool _ChannelDataEOLFound;

		public bool ChannelDataEOLFound { get { return _ChannelDataEOLFound; } }
	}

}
