using System.Threading.Tasks;

namespace FileTransfer
{
	/// <summary>The names the server's SSH sessions use for the server's connection notifications.</summary>
	internal partial class SshServer
	{
		/// <summary>A session is connected (the server's Connected event).</summary>
		internal Task OnWarningAsync(string connectionId, int code, string description) { return SendAsyncLine(connectionId, code, description); }

		/// <summary>A session is disconnected (the server's Disconnected event).</summary>
		internal Task OnErrorAsync(string connectionId, int code, string description) { return ExecuteCommandAsync(connectionId, code, description); }
	}
}
