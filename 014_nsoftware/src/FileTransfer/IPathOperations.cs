/*
 * Asynchronous path checks and changes: check, normalize, set a mode on, fetch info for and
 * validate a single path, plus close and dispose calls that take no path, only a
 * CancellationToken.
 */
using System.Threading;
using System.Threading.Tasks;

namespace FileTransfer {
	public interface IPathOperations {
		Task CheckPathAsync(string path, CancellationToken cancellationToken);
		Task NormalizePathAsync(string path, CancellationToken cancellationToken);
		Task SetPathModeAsync(int mode, string path, CancellationToken cancellationToken);
		Task GetPathInfoAsync(string path, CancellationToken cancellationToken);
		Task ValidatePathAsync(string path, CancellationToken cancellationToken);
		Task ClosePathsAsync(CancellationToken cancellationToken);
		Task DisposePathsAsync(CancellationToken cancellationToken);
	}
}
