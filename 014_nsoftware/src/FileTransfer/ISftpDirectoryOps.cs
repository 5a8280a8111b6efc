/*
 * Asynchronous directory operations: create, remove, symlink, read, set mode and owners, stat, get
 * info, close, rename, copy and link. Every call takes a CancellationToken last.
 */
using System.Threading;
using System.Threading.Tasks;

namespace FileTransfer {
	public interface ISftpDirectoryOps {
		Task CreateDirectoryAsync(string stdOut, CancellationToken cancellationToken);
		Task RemoveDirectoryAsync(string exitCode, CancellationToken cancellationToken);
		Task CreateSymlinkAsync(string remoteSubsystem, string cmdInputStream, string cmdInputFile, bool cmdInputEOF, CancellationToken cancellationToken);
		Task ReadDirectoryAsync(string connectInfo, CancellationToken cancellationToken);
		Task SetDirectoryModeAsync(int errorCode, string errorDescription, CancellationToken cancellationToken);
		/// <summary>
		/// requestedMethods is the one array parameter among these calls.
		/// </summary>
		Task SetDirectoryOwnersAsync(string username, string[] requestedMethods, CancellationToken cancellationToken);
		Task StatDirectoryAsync(string agentList, CancellationToken cancellationToken);
		Task GetDirectoryInfoAsync(string name, CancellationToken cancellationToken);
		Task CloseDirectoryAsync(string stdErr, CancellationToken cancellationToken);
		Task RenameDirectoryAsync(string instructions, string prompt, CancellationToken cancellationToken);
		/// <summary>
		/// CopyDirectoryAsync is the only call with an overwrite flag, which it takes alongside
		/// source, target and an options string.
		/// </summary>
		Task CopyDirectoryAsync(string sourcePath, string targetPath, string options, bool overwrite, CancellationToken cancellationToken);
		Task LinkDirectoryAsync(string targetPath, string linkPath, CancellationToken cancellationToken);
	}
}
