/*
 * Answers single SFTP requests for a session. Each handler reads the request fields from the
 * packet in wire order. It passes them to the optional fileItem backend along with the session's
 * cancellation token. Results come back through one-element arrays, because async methods cannot
 * take out parameters. On a zero result code, open, read and attribute requests build a typed
 * reply with FileHelpers.CreateRequest and send it through SendRequestIdAsync. Any other code, and
 * every make-directory, close and write request, goes to WaitForResponseAsync instead, and
 * headerVersion decides which optional fields are read.
 */
using System.Threading.Tasks;

namespace FileTransfer {
    internal partial class SftpSession : UploadSession {
        /// <summary>
        /// The fields must be read in this exact order because the packet is consumed sequentially.
        /// The outcome, whether success or failure, is handed to WaitForResponseAsync.
        /// </summary>
        private async Task HandleMakeDirectoryAsync(Packet packet) {
            int requestId = packet.ReadInt32();
            string path = packet.ReadString("UTF-8");
            FileInfoRecord attributes = new FileInfoRecord(packet, this.headerVersion);
            int[] resultCodes = new int[1];
            if (this.fileItem != null) {
                await this.fileItem.CreateDirectoryAsync(path, attributes, resultCodes, this.GetCancellationToken()).ConfigureAwait(false);
            }
            await this.WaitForResponseAsync(requestId, resultCodes[0]).ConfigureAwait(false);
        }

        private async Task HandleOpenDirectoryAsync(Packet packet) {
            int requestId = packet.ReadInt32();
            string path = packet.ReadString("UTF-8");
            string[] handles = new string[] { "" };
            int[] resultCodes = new int[1];
            // If fileItem is null, resultCodes[0] stays 0, so the success branch replies with an
            // empty handle.
            if (this.fileItem != null) {
                await this.fileItem.OpenDirectoryAsync(path, handles, resultCodes, this.GetCancellationToken()).ConfigureAwait(false);
            }
            if (resultCodes[0] == 0) {
                Packet reply = FileHelpers.CreateRequest(102);
                // The request id is written at fixed position 5 of the new packet rather than
                // appended after the other fields.
                reply.WriteInt32At(5, requestId);
                reply.WriteString(handles[0]);
                await this.SendRequestIdAsync(reply).ConfigureAwait(false);
            }
            else {
                await this.WaitForResponseAsync(requestId, resultCodes[0]).ConfigureAwait(false);
            }
        }

        private async Task HandleCloseAsync(Packet packet) {
            int requestId = packet.ReadInt32();
            // Handles are read with ReadRawString, not the UTF-8 read used for paths.
            string handle = packet.ReadRawString();
            int[] errorCodes = new int[1];
            if (this.fileItem != null) {
                await this.fileItem.CloseHandleAsync(handle, errorCodes, this.GetCancellationToken()).ConfigureAwait(false);
            }
            await this.WaitForResponseAsync(requestId, errorCodes[0]).ConfigureAwait(false);
        }

        private async Task HandleOpenFileAsync(Packet packet) {
            int requestId = packet.ReadInt32();
            string path = packet.ReadString("UTF-8");
            int desiredAccess = 0;
            // desiredAccess exists only from header version 5 on, and earlier versions leave it 0.
            if (this.headerVersion >= 5) {
                desiredAccess = packet.ReadInt32();
            }
            int openFlags = packet.ReadInt32();
            FileInfoRecord attributes = new FileInfoRecord(packet, this.headerVersion);
            int[] resultCodes = new int[1];
            string[] names = new string[] { "" };
            if (this.fileItem != null) {
                await this.fileItem.OpenFileAsync(path, desiredAccess, openFlags, attributes, names, resultCodes, this.GetCancellationToken()).ConfigureAwait(false);
            }
            if (resultCodes[0] == 0) {
                Packet reply = FileHelpers.CreateRequest(102);
                reply.WriteInt32At(5, requestId);
                reply.WriteString(names[0]);
                await this.SendRequestIdAsync(reply).ConfigureAwait(false);
            }
            else {
                await this.WaitForResponseAsync(requestId, resultCodes[0]).ConfigureAwait(false);
            }
        }

        private async Task HandleReadAsync(Packet packet) {
            int requestId = packet.ReadInt32();
            string handle = packet.ReadRawString();
            long offset = packet.ReadInt64();
            int length = packet.ReadInt32();
            // Requested lengths are clamped to 10485760 - 9 = 10485751 bytes. For example, both -1
            // and 20000000 become 10485751, which also bounds the payload buffer allocated below.
            int maxReadLength = 10485760 - 9;
            if (length < 0 || length > maxReadLength) {
                length = maxReadLength;
            }
            int[] resultCodes = new int[1];
            byte[] payload = new byte[length];
            int count;
            if (this.fileItem != null) {
                count = await this.fileItem.ReadFileAsync(handle, offset, length, payload, resultCodes, this.GetCancellationToken()).ConfigureAwait(false);
            }
            else {
                count = 0;
            }
            if (resultCodes[0] == 0) {
                Packet reply = FileHelpers.CreateRequest(103);
                reply.WriteInt32At(5, requestId);
                // Only the first count bytes are sent, so a read returning fewer bytes than length
                // gives a shorter reply than requested.
                reply.WriteBytes(payload, 0, count);
                await this.SendRequestIdAsync(reply).ConfigureAwait(false);
            }
            else {
                await this.WaitForResponseAsync(requestId, resultCodes[0]).ConfigureAwait(false);
            }
        }

        private async Task HandleWriteAsync(Packet packet) {
            int requestId = packet.ReadInt32();
            string handle = packet.ReadRawString();
            long offset = packet.ReadInt64();
            // The whole data field is read as one array and handed to the backend together with
            // the offset.
            byte[] data = packet.ReadBytes();
            int[] resultCodes = new int[1];
            if (this.fileItem != null) {
                await this.fileItem.WriteFileAsync(handle, data, offset, resultCodes, this.GetCancellationToken()).ConfigureAwait(false);
            }
            await this.WaitForResponseAsync(requestId, resultCodes[0]).ConfigureAwait(false);
        }

        private async Task HandleGetAttributesAsync(Packet packet) {
            int requestId = packet.ReadInt32();
            string path = packet.ReadString("UTF-8");
            // Versions 3 and below carry no flags field, so all 16 low bits are set by default.
            // Later versions read flags from the packet.
            int flags = 65535;
            if (this.headerVersion > 3) {
                flags = packet.ReadInt32();
            }
            // byHandle is true when ReadFirstByte returns 8, and it is computed only after the
            // path and flags have been read.
            bool byHandle = this.ReadFirstByte(packet) == 8;
            int[] resultCodes = new int[1];
            FileInfoRecord attributes = new FileInfoRecord();
            if (this.fileItem != null) {
                await this.fileItem.GetAttributesAsync(path, byHandle, flags, attributes, resultCodes, this.GetCancellationToken()).ConfigureAwait(false);
            }
            if (resultCodes[0] == 0) {
                Packet reply = FileHelpers.CreateRequest(105);
                reply.WriteInt32At(5, requestId);
                // Attributes are encoded for headerVersion, the same version used when they are
                // decoded in the make-directory and open handlers.
                attributes.Write(reply, this.headerVersion);
                await this.SendRequestIdAsync(reply).ConfigureAwait(false);
            }
            else {
                await this.WaitForResponseAsync(requestId, resultCodes[0]).ConfigureAwait(false);
            }
        }
    }
}
