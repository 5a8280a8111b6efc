using System;
using System.Threading;
using System.Threading.Tasks;

namespace FileTransfer
{
	/// <summary>The members the async channels call on their common base that SshChannel2.cs lacks.</summary>
	partial class SshChannel2
	{
		/// <summary>The cancellation token of the owning session; none while the channel has no session.</summary>
		internal CancellationToken GetSessionCancellationToken()
		{
			return session != null ? session.GetCancellationToken() : CancellationToken.None;
		}

		/// <summary>The window the peer still grants (the sync twin's _ZLe).</summary>
		public long GetAvailable() { return GetRemoteWindow(); }

		/// <summary>The window this end grants, as an int (the sync twin's GetLocalWindowSize).</summary>
		public int GetLimit() { return (int)Math.Min(int.MaxValue, GetRemoteWindowBytes()); }

		public Task WriteAsync(byte[] data) { return WriteAllAsync(data); }
	}
}
