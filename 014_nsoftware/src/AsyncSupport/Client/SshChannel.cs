using System.Threading.Tasks;
using CertificateModel;

namespace FileTransfer
{
	/// <summary>
	/// The names the shell and command sessions use for members of their base (the sync twin
	/// CommandChannel2 and its session).
	/// </summary>
	internal abstract partial class SshChannel
	{
		/// <summary>The error that stops sending StdInFile (the sync twin's CancelException).</summary>
		protected internal SshException TransferError;
		/// <summary>The object readers waiting for the channel's output wait on.</summary>
		protected internal object DataSignal { get { return stateLock; } }
		/// <summary>GetOpenSshCompatible: keep-alive requests are then answered with failure.</summary>
		protected internal bool HandlesKeepAlive() { return GetOpenSshCompatible(); }
		/// <summary>HandleEof's InterruptSession.</summary>
		protected internal Task FlushPendingAsync() { return WaitForIdleAsync(); }
		/// <summary>ResetChannels.</summary>
		protected internal void ResetBuffers() { TaskHelper.RunSync(WaitForReady()); }
		protected internal string GetHost() { return GetRemoteHost(); }
		protected internal int GetPort() { return GetRemotePort(); }
		/// <summary>ProcessIncoming: the session's events are pumped once.</summary>
		protected internal Task ReadOutputAsync() { return WaitForDataAsync(); }
	}
}
