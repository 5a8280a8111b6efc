/*
 * Task-based file operations over a store description, a prompt and response pair, and a remote
 * path with its attributes.
 */
using System.Security.Cryptography.X509Certificates;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

namespace FileTransfer {
	public interface IFileOperations {
		Task UploadFileData(string storeType, byte[] storeBytes, string storePath, string storePassword, string storeSubject, bool[] cancel, CancellationToken cancellationToken);
		Task RemoveFileEntry(string prompt, string response, CancellationToken cancellationToken);
		/// <summary>
		/// errorCode, description, localFile and remoteFile are arrays so the implementation can
		/// write results back to the caller, since async methods allow no out parameters.
		/// </summary>
		Task SetFileAttributesAsync(string connectionEvent, string remotePath, string attributes, int[] errorCode, string[] description, string[] localFile, string[] remoteFile, CancellationToken cancellationToken);
	}
}
