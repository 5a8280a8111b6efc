using System.Buffers.Binary;
using System.Reflection;
using AeadCiphers;
using FileTransfer;
using ScpIO;

namespace nsoftware.RaldaRix.Tests;

/// <summary>
/// The async SFTP client's time queries for the current directory entry: a version 4 record
/// carries access (bit 8), create (bit 16) and modify (bit 32) times, and AttrAccessTime and
/// AttrCreationTime report the first two, as the sync SshTransferClient does.
/// </summary>
public class SftpAttributeTimeTests
{
    [Fact]
    public async Task AccessAndCreationTimeQueriesReportThoseTimes()
    {
        byte[] body = new byte[4 + 1 + 3 * 8];
        BinaryPrimitives.WriteInt32BigEndian(body.AsSpan(0), 8 | 16 | 32);
        body[4] = 1; // regular file
        BinaryPrimitives.WriteInt64BigEndian(body.AsSpan(5), 1_000_000_000);  // access
        BinaryPrimitives.WriteInt64BigEndian(body.AsSpan(13), 1_100_000_000); // create
        BinaryPrimitives.WriteInt64BigEndian(body.AsSpan(21), 1_200_000_000); // modify
        var session = new SftpSession2(null!, null!);
        typeof(SftpSession2).GetField("defaultAttributes", BindingFlags.Instance | BindingFlags.NonPublic)!
            .SetValue(session, new FileInfoRecord(new Packet(body), 4));

        Assert.Equal(session.FormatTimestamp(1_000_000_000_000), await session.ConfigAsync(new ConfigArgs("AttrAccessTime")));
        Assert.Equal(session.FormatTimestamp(1_100_000_000_000), await session.ConfigAsync(new ConfigArgs("AttrCreationTime")));
    }

    [Fact]
    public void ServerReportsAFilesLastWriteAsItsModifyTime()
    {
        // The sync server's attributes for a local file, written for a version 4 client and read
        // back: the wire modify time (bit 32), which SFTPFileAttributes.ModifiedTime reads through
        // GetCreateTime, is the file's last write.
        string path = Path.GetTempFileName();
        try
        {
            File.SetLastWriteTimeUtc(path, DateTime.UnixEpoch.AddSeconds(1_000_000_000));
            var attrs = new SftpAttributes();
            Assert.True(ProtocolHelpers.CheckAccess(new LocalFileInfo(path), attrs, 4, true));
            var packet = new DataEventArgs();
            attrs.WriteTo(packet, 4);
            packet.Rewind();

            Assert.Equal(1_000_000_000_000, new SftpAttributes(packet, 4).GetCreateTime());
        }
        finally { File.Delete(path); }
    }
}
