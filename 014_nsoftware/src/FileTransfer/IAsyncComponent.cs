/*
 * Declares the SSH-level callbacks shared by the client components: keyboard-interactive prompts,
 * status and log messages, server host-key checks and custom auth packets. Arrays such as
 * response, accept and packet carry handler answers back, since async methods cannot have out
 * parameters.
 */
using System.Threading;
using System.Threading.Tasks;

namespace FileTransfer {
	public interface IAsyncComponent {
		Task FireSSHKeyboardInteractive(string name, string instructions, string prompt, string[] response, bool echoResponse, CancellationToken cancellationToken);
		Task FireSSHStatus(string message, CancellationToken cancellationToken);
		Task FireLog(int logLevel, string message, string logType, CancellationToken cancellationToken);
		Task FireSSHServerAuthentication(byte[] hostKey, string fingerprint, string keyAlgorithm, string certSubject, string certIssuer, string status, bool[] accept, CancellationToken cancellationToken);
		Task FireSSHCustomAuth(string[] packet, CancellationToken cancellationToken);
	}
}
