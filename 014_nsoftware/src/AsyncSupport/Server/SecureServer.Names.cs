using System.Collections;
using System.Threading.Tasks;

namespace FileTransfer
{
	partial class SecureServer
	{
		/// <summary>
		/// Closes the connections that are no longer connected, or all of them with closeAll (the
		/// sync ServerBase's CheckConnections).
		/// </summary>
		public async Task CheckStateAsync(bool closeAll, bool abort)
		{
			IEnumerator keys = CollectionHelper.Keys(connections);
			while (keys.MoveNext())
			{
				SshConnectionBase connection = CollectionHelper.Get<object, object>(connections, keys.Current) as SshConnectionBase;
				if (connection != null && (closeAll || !connection.IsConnected())) await connection.CloseAsync(false, abort).ConfigureAwait(false);
			}
		}
	}
}
