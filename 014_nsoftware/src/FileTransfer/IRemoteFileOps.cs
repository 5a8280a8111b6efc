/*
 * Extends IFileOperations with asynchronous open, read, write, close, lock and unlock calls.
 * ReadFileAsync takes a bool array the implementation can write into, as async methods cannot have
 * out parameters, and every call ends with a CancellationToken.
 */
using System.Threading;
using System.Threading.Tasks;

namespace FileTransfer {
	public interface IRemoteFileOps : IFileOperations {
		Task OpenFileAsync(string substSubsystem, int channelID, string name, CancellationToken cancellationToken);
		Task ReadFileAsync(string requestType, int channelID, bool[] response, CancellationToken cancellationToken);
		Task WriteFileAsync(string authMethod, byte[] hostKey, bool fingerprintPresented, CancellationToken cancellationToken);
		Task CloseFileAsync(string connectedAddress, int connectedPort, string originatorAddress, CancellationToken cancellationToken);
		Task LockFileAsync(string connectionInfo, int channelID, string subsystem, CancellationToken cancellationToken);
		Task UnlockFileAsync(string subsystem, CancellationToken cancellationToken);
	}
}
