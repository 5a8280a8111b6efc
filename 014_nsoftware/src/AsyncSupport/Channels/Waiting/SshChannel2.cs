using System.Threading;

namespace FileTransfer
{
	/// <summary>The members the async channels call on their common base that SshChannel2.cs lacks.</summary>
	partial class SshChannel2
	{
		/// <summary>The cancellation token of the owning session; none while the channel has no session.</summary>
		internal CancellationToken _qLd()
		{
			return session != null ? session.GetCancellationToken() : CancellationToken.None;
		}

		/// <summary>Binds the channel to its session (the constructor's call).</summary>
		private void _IcA(SshSessionBase owner)
		{
			SetSession(owner);
		}
	}
}
