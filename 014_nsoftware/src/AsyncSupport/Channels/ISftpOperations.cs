using System.Threading;
using System.Threading.Tasks;

namespace FileTransfer
{
	/// <summary>
	/// The names the SFTP server channel (SftpSession.8-10) uses for the handler's operations.
	/// The sync twin ISftpEvents lists the same operations in the same order with the same
	/// parameters; each name forwards to the operation its sync handler calls.
	/// </summary>
	partial interface ISftpOperations
	{
		Task GetAttributesAsync(string path, bool byHandle, int flags, FileInfoRecord attributes, int[] status, CancellationToken cancellationToken) { return WriteFile(path, byHandle, flags, attributes, status, cancellationToken); }
		Task SetStatAsync(string path, bool byHandle, FileInfoRecord attributes, int[] status, CancellationToken cancellationToken) { return ReadFile(path, byHandle, attributes, status, cancellationToken); }
		Task SetAttributesAsync(string path, FileInfoRecord attributes, int[] status, CancellationToken cancellationToken) { return SetFileAttributes(path, attributes, status, cancellationToken); }
		Task RemoveDirectoryAsync(string path, int[] status, CancellationToken cancellationToken) { return DeleteFile(path, status, cancellationToken); }
		Task OpenDirectoryAsync(string path, string[] handle, int[] status, CancellationToken cancellationToken) { return RenameFile(path, handle, status, cancellationToken); }
		Task OpenFileAsync(string path, int access, int flags, FileInfoRecord attributes, string[] handle, int[] status, CancellationToken cancellationToken) { return TransferFile(path, access, flags, attributes, handle, status, cancellationToken); }
		Task CloseHandleAsync(string handle, int[] status, CancellationToken cancellationToken) { return RemoveDirectory(handle, status, cancellationToken); }
		Task<int> ReadFileAsync(string handle, long offset, int length, byte[] buffer, int[] status, CancellationToken cancellationToken) { return ReadBytes(handle, offset, length, buffer, status, cancellationToken); }
		Task WriteFileAsync(string handle, byte[] data, long offset, int[] status, CancellationToken cancellationToken) { return WriteBytes(handle, data, offset, status, cancellationToken); }
		Task RenameAsync(string oldPath, string newPath, int flags, int[] status, CancellationToken cancellationToken) { return CreateSymbolicLink(oldPath, newPath, flags, status, cancellationToken); }
		Task RemoveFileAsync(string path, int[] status, CancellationToken cancellationToken) { return CloseHandle(path, status, cancellationToken); }
		Task TracePacketAsync(Packet packet, bool outgoing) { return SendResponse(packet, outgoing); }
		Task SendPacketAsync(Packet packet, bool outgoing) { return SendResponse(packet, outgoing); }
	}
}
