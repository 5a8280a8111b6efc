/*
 * Describes a request to open a channel: its id, service and raw parameters, decoded with Charset
 * for the string view.
 */
using nsoftware.RaldaRix;

namespace nsoftware.async.RaldaRix {
	public class SSHClientSSHChannelOpenRequestEventArgs : AsyncEventArgs {
		internal string Charset;
		public SSHClientSSHChannelOpenRequestEventArgs(System.Threading.CancellationToken cancellationToken) : base(cancellationToken) {
		}
		internal string _ChannelId;

		public string ChannelId { get { return _ChannelId; } }
		internal string _Service;

		public string Service { get { return _Service; } }
		internal byte[] _ParametersB;

		public byte[] ParametersB { get { return _ParametersB; } }

		public string Parameters { get { return CertificateModel.TextConverter.BytesToString(ParametersB, Charset); } }
		internal bool _Accept;

		/// <summary>
		/// The only settable member, so a handler's choice lands in _Accept, where assembly code
		/// can read it.
		/// </summary>
		public bool Accept { get { return _Accept; } set { _Accept = value; } }
	}

}
