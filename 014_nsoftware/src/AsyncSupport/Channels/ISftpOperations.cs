using System.Threading;
using System.Threading.Tasks;

namespace FileTransfer
{
	/// <summary>
	/// The names the SFTP server channel (SftpSession.RequestHandlers, .VersionAndOpen and .ControlMessages) uses for the handler's operations.
	/// The sync twin ISftpEvents lists the same operations in the same order with the same
	/// parameters; each name forwards to the operation its sync handler calls.
	/// </summary>
	partial interface ISftpOperations
	{
		Task<int> ReadFileAsync(string handle, long offset, int length, byte[] buffer, int[] status, CancellationToken cancellationToken) { return ReadBytes(handle, offset, length, buffer, status, cancellationToken); }
		Task WriteFileAsync(string handle, byte[] data, long offset, int[] status, CancellationToken cancellationToken) { return WriteBytes(handle, data, offset, status, cancellationToken); }
		Task TracePacketAsync(Packet packet, bool outgoing) { return SendResponse(packet, outgoing); }
		Task SendPacketAsync(Packet packet, bool outgoing) { return SendResponse(packet, outgoing); }
	}
}
