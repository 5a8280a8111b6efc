using System.Buffers.Binary;
using System.Reflection;
using FileTransfer;

namespace nsoftware.RaldaRix.Tests;

/// <summary>
/// The async SFTP server channel's read request: a length outside 0..10485751 (the 10 MiB
/// packet limit less the data reply's header) is read as that limit, as the sync twin does,
/// rather than sizing the buffer from the client's number.
/// </summary>
public class SftpReadRequestTests
{
    private sealed class Stop : Exception { }

    /// <summary>Records the buffer a read is given, then stops the request there.</summary>
    private sealed class RecordingOperations : ISftpOperations
    {
        public int BufferLength = -1;

        public Task<int> ReadBytes(string handle, long offset, int length, byte[] buffer, int[] status, CancellationToken cancellationToken)
        {
            BufferLength = buffer.Length;
            throw new Stop();
        }

        public Task SendDirectoryListing(string path, int count, string[] names, string[] longNames, int[] status, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task GetAttributesAsync(string path, bool append, int flags, FileInfoRecord fileInfo, int[] status, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task SetStatAsync(string path, bool followLinks, FileInfoRecord fileInfo, int[] status, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task CreateDirectoryAsync(string path, FileInfoRecord fileInfo, int[] status, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task RemoveDirectoryAsync(string path, int[] status, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task OpenDirectoryAsync(string path, string[] newPath, int[] status, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task MakeDirectory(string path, string[] resultPath, FileInfoRecord fileInfo, int[] status, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task OpenFileAsync(string path, int mode, int flags, FileInfoRecord fileInfo, string[] handle, int[] status, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task CloseHandleAsync(string path, int[] status, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task WriteBytes(string handle, byte[] data, long offset, int[] status, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task RenameAsync(string linkPath, string targetPath, int flags, int[] status, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task RemoveFileAsync(string handle, int[] status, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task SendResponse(Packet packet, bool flush) => throw new NotSupportedException();
    }

    [Theory]
    [InlineData(4096, 4096)]
    [InlineData(-1, 10485760 - 9)]
    [InlineData(int.MaxValue, 10485760 - 9)]
    public async Task ReadLengthIsKeptWithinThePacketLimit(int requested, int expected)
    {
        // request id, handle "h", offset 0, length
        byte[] body = new byte[4 + 4 + 1 + 8 + 4];
        BinaryPrimitives.WriteInt32BigEndian(body.AsSpan(0), 7);
        BinaryPrimitives.WriteInt32BigEndian(body.AsSpan(4), 1);
        body[8] = (byte)'h';
        BinaryPrimitives.WriteInt32BigEndian(body.AsSpan(17), requested);
        var operations = new RecordingOperations();
        var channel = new SftpSession("sftp");
        typeof(SftpSession).GetField("Channel", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(channel, operations);
        var handleRead = typeof(SftpSession).GetMethod("HandleReadAsync", BindingFlags.Instance | BindingFlags.NonPublic)!;

        await Assert.ThrowsAsync<Stop>(() => (Task)handleRead.Invoke(channel, new object[] { new Packet(body) })!);

        Assert.Equal(expected, operations.BufferLength);
    }
}
