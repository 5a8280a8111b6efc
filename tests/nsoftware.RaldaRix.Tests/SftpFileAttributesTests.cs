using System.Buffers.Binary;
using AeadCiphers;
using FileTransfer;
using ScpIO;
using AsyncSFTPFileAttributes = nsoftware.async.RaldaRix.SFTPFileAttributes;

namespace nsoftware.RaldaRix.Tests;

/// <summary>
/// SFTPFileAttributes of both halves over a version 4 record with subsecond times: access (bit 8),
/// create (bit 16) and modify (bit 32) time, each followed by its nanoseconds (bit 256).
/// </summary>
public class SftpFileAttributesTests
{
    private static byte[] TimesRecord()
    {
        byte[] body = new byte[4 + 1 + 3 * 12];
        BinaryPrimitives.WriteInt32BigEndian(body.AsSpan(0), 8 | 16 | 32 | 256);
        body[4] = 1; // regular file
        BinaryPrimitives.WriteInt64BigEndian(body.AsSpan(5), 1_000_000_000);  // access
        BinaryPrimitives.WriteInt32BigEndian(body.AsSpan(13), 100);
        BinaryPrimitives.WriteInt64BigEndian(body.AsSpan(17), 1_100_000_000); // create
        BinaryPrimitives.WriteInt32BigEndian(body.AsSpan(25), 200);
        BinaryPrimitives.WriteInt64BigEndian(body.AsSpan(29), 1_200_000_000); // modify
        BinaryPrimitives.WriteInt32BigEndian(body.AsSpan(37), 300);
        return body;
    }

    [Fact]
    public void ModifiedTimeNanosIsTheModifyTimesSubsecondPart()
    {
        var attrs = new SFTPFileAttributes(new SftpAttributes(new DataEventArgs(TimesRecord()), 4));

        Assert.Equal(1_200_000_000_000, attrs.ModifiedTime);
        Assert.Equal(300, attrs.ModifiedTimeNanos);
    }

    [Fact]
    public void AsyncModifiedTimeNanosIsTheModifyTimesSubsecondPart()
    {
        var attrs = new AsyncSFTPFileAttributes(new FileInfoRecord(new Packet(TimesRecord()), 4));

        Assert.Equal(1_200_000_000_000, attrs.ModifiedTime);
        Assert.Equal(300, attrs.ModifiedTimeNanos);
    }
}
