/*
 * Handles incoming request packets and forwards directory-create events to the host. Each handler
 * reads a request id and its fields from the packet, then calls an operation that reports its
 * result through one-element arrays. On success it sends a typed reply buffer; otherwise it passes
 * the id and status to ProcessRangeAsync. Packet logging only runs when the protocol minor version
 * is above 1.
 */
namespace FileTransfer;

internal partial class CacheService : SshSession2, ISftpOperations
{
    public async System.Threading.Tasks.Task ForwardToHostAsync(string key, string location, string label, FileInfoRecord options, bool overwrite, int[] counts)
    {
        // When host is null the event is dropped silently; otherwise every argument is passed
        // through unchanged.
        if (host != null)
            await host.FireDirCreateAsync(key, location, label, options, overwrite, counts)
                .ConfigureAwait(false);
    }

    public async System.Threading.Tasks.Task LogPacketAsync(Packet packet, bool compressed)
    {
        // The third FormatPacketLog flag is set only when the minor version exceeds 2.
        if (GetProtocolMinor() > 1)
            await SendLogMessageAsync(
                GetProtocolMinor(),
                SftpSession2.FormatPacketLog(
                    packet,
                    compressed,
                    GetProtocolMinor() > 2,
                    GetIsPasswordAuth()),
                "Info",
                GetCancellationToken())
                .ConfigureAwait(false);
    }

    public async System.Threading.Tasks.Task HandleMakeDirectoryAsync(Packet packet)
    {
        int handle = packet.ReadInt32();
        string path = packet.ReadString("UTF-8");
        // Attributes are parsed right after the path, using listStyle, so the field order must
        // match the sender's.
        FileInfoRecord attributes = new FileInfoRecord(packet, listStyle);
        int[] results = new int[1];
        await CreateDirectoryAsync(
            path,
            attributes,
            results,
            GetCancellationToken())
            .ConfigureAwait(false);
        // The status is forwarded even on success, so ProcessRangeAsync sends every outcome for
        // this request.
        await ProcessRangeAsync(handle, results[0])
            .ConfigureAwait(false);
    }

    public async System.Threading.Tasks.Task HandleOpenDirectoryAsync(Packet packet)
    {
        int handle = packet.ReadInt32();
        string path = packet.ReadString("UTF-8");
        // One-element arrays act as out parameters, because async methods cannot declare out or
        // ref parameters.
        string[] keys = new string[]
        { "" };
        int[] counts = new int[1];
        await OpenDirectoryAsync(path, keys, counts, GetCancellationToken())
            .ConfigureAwait(false);
        // A status of zero means the open succeeded, so the reply is a type 102 buffer that
        // carries the handle string.
        if (counts[0] == 0)
        {
            Packet reply = CreateBuffer(102);
            reply.WriteInt(handle);
            reply.WriteString(keys[0]);
            await SendBufferAsync(reply)
                .ConfigureAwait(false);
        }
        else
            await ProcessRangeAsync(handle, counts[0])
                .ConfigureAwait(false);
    }

    public async System.Threading.Tasks.Task HandleListRequestAsync(Packet packet)
    {
        int session = packet.ReadInt32();
        string table = packet.ReadString();
        int[] status = new int[1];
        string[] names = new string[]
        { "" };
        // readTimeout caps the batch size. If it is 0, the loop is skipped and ProcessRangeAsync
        // receives status 0.
        FileInfoRecord[] records = new FileInfoRecord[readTimeout];
        string[] labels = new string[readTimeout];
        string[] sources = new string[readTimeout];
        int count = readTimeout;
        // For example, with readTimeout 3 and a non-zero status on the second pass, count becomes
        // 1 and one entry is sent.
        for (int index = 0; index < readTimeout; index ++ )
        {
            records[index] = new FileInfoRecord();
            await ChmodAsync(table, names, records[index], status, GetCancellationToken())
                .ConfigureAwait(false);
            labels[index] = names[0];
            sources[index] = hostName;
            if (status[0] != 0)
            {
                // A non-zero status ends the batch; the entry filled in this pass is not sent, so
                // count equals the number of entries read before it.
                count = index;
                break;
            }
        }
        // When the very first pass fails, no listing is sent and the failing status is reported
        // instead.
        if (count > 0)
        {
            Packet reply = CreateBuffer(104);
            reply.WriteInt(session);
            reply.WriteInt(count);
            for (int i = 0; i < count; i ++ )
                WriteListingLine(reply, records[i], sources[i], labels[i]);
            await SendBufferAsync(reply)
                .ConfigureAwait(false);
        }
        else
            await ProcessRangeAsync(session, status[0])
                .ConfigureAwait(false);
    }

    public async System.Threading.Tasks.Task HandleCloseAsync(Packet packet)
    {
        int session = packet.ReadInt32();
        string handleText = packet.ReadString();
        int[] status = new int[1];
        // Every close outcome, including success, is reported through ProcessRangeAsync with the
        // request id.
        await CloseHandleAsync(handleText, status, GetCancellationToken())
            .ConfigureAwait(false);
        await ProcessRangeAsync(session, status[0])
            .ConfigureAwait(false);
    }
}
