/*
 * Answers file open, read, write and file-hash requests by reading each request's fields from the
 * Packet in order and handing them to the session's file methods (SiteAsync, ReadBytesAsync,
 * WriteBytesAsync, FileHelpers.ComputeFileHashAsync). Each outcome goes back either as a new
 * buffer from CreateBuffer carrying the request id or as a status passed to ProcessRangeAsync. The
 * handle string returned from an open is what later read, write and hash-by-handle requests look
 * up through FindTransfer. Fields must be read in the exact order they appear, because the Packet
 * is consumed sequentially.
 */
#pragma warning disable 1591

using System;
using System.Threading.Tasks;

using CertificateModel;

namespace FileTransfer {
  internal partial class CacheService : SshSession2, ISftpOperations {
    public async Task HandleOpenAsync(Packet reader) {
      int requestId = reader.ReadInt32();
      string path = reader.ReadString("UTF-8");
      int access = 0;
      // The access field is only present when listStyle is 5 or more, so reading it otherwise
      // would shift every following field.
      if (this.listStyle >= 5)
        access = reader.ReadInt32();
      int flags = reader.ReadInt32();
      FileInfoRecord attributes = new FileInfoRecord(reader, this.listStyle);
      // Single-element arrays stand in for out parameters, which async methods cannot declare; the
      // callee fills status[0] and handle[0].
      int[] status = new int[1];
      string[] handle = new string[]{""};
      await this.SiteAsync(path, access, flags, attributes, handle, status, this.GetCancellationToken()).ConfigureAwait(false);
      // A zero status means success and returns the handle; any other status is forwarded as is.
      if (status[0] == 0){
        Packet reply = this.CreateBuffer(102);
        reply.WriteInt32(requestId);
        reply.WriteString(handle[0]);
        await this.SendBufferAsync(reply).ConfigureAwait(false);
      }
      else
        await this.ProcessRangeAsync(requestId, status[0]).ConfigureAwait(false);

      return;
    }

    public async Task HandleReadAsync(Packet reader) {
      int requestId = reader.ReadInt32();
      string handle = reader.ReadString();
      long offset = reader.ReadInt64();
      int length = reader.ReadInt32();
      // Negative values are rejected with status 4 before any buffer is sized from them.
      if (length < 0 || offset < 0) {
        await this.ProcessRangeAsync(requestId, 4).ConfigureAwait(false);
        return;
      }
      // available stays 0 when the handle is unknown, is a listing or has no base path, so the
      // buffer shrinks to one byte and ReadBytesAsync decides the status.
      long available = 0;
      FileHandle fileHandle = this.FindTransfer(handle);
      if (fileHandle != null && !fileHandle.IsListing()) {
        string filePath = fileHandle.GetBasePath();
        if (!StringHelper.IsNullOrEmpty(filePath))
          available = Math.Max(0, new FilePath(filePath).Length - offset);
      }
      // The length is capped to the bytes left in the file, but never below 1. For example, with a
      // 100-byte file, offset 90 and length 64, only 10 bytes are allocated; an offset of 120
      // gives a 1-byte buffer.
      if (length > available)
        length = (int)Math.Max(available, 1);
      int[] status = new int[1];
      byte[] buffer = new byte[length];
      int count;
      count = await this.ReadBytesAsync(handle, offset, length, buffer, status, this.GetCancellationToken()).ConfigureAwait(false);
      if (status[0] == 0){
        Packet reply = this.CreateBuffer(103);
        reply.WriteInt32(requestId);
        // Only the count bytes actually read are sent, not the whole buffer.
        reply.WriteBytes(buffer, 0, count);
        await this.SendBufferAsync(reply).ConfigureAwait(false);
      }
      else
        await this.ProcessRangeAsync(requestId, status[0]).ConfigureAwait(false);

      return;
    }

    public async Task HandleWriteAsync(Packet reader) {
      int requestId = reader.ReadInt32();
      string handle = reader.ReadString();
      long offset = reader.ReadInt64();
      byte[] data = reader.ReadBytes();
      int[] status = new int[1];
      await this.WriteBytesAsync(handle, data, offset, status, this.GetCancellationToken()).ConfigureAwait(false);
      // Unlike open and read, a write always replies through ProcessRangeAsync, including status 0
      // on success.
      await this.ProcessRangeAsync(requestId, status[0]).ConfigureAwait(false);

      return;
    }

    public async Task HandleCheckFileAsync(Packet reader) {
      int requestId = reader.ReadInt32();
      string extension = reader.ReadString();
      Packet reply = null;
      if (!this.HasDirectory()) {
        await this.ProcessRangeAsync(requestId, 8).ConfigureAwait(false);
        return;
      }
      // Only these four extension names are served; any other gets status 8.
      if (!extension.Equals("check-file-handle") && !extension.Equals("check-file-name") && !extension.Equals("md5-hash-handle") && !extension.Equals("md5-hash")) {
        await this.ProcessRangeAsync(requestId, 8).ConfigureAwait(false);
        return;
      }

      string algorithm, path;
      long fileSize = 0, offset = 0, length = 0;
      algorithm = "";
      bool isMd5;
      string target = reader.ReadString();
      path = "";
      isMd5 = extension.Equals("md5-hash-handle") || extension.Equals("md5-hash");
      // The handle variants resolve the file through an open handle, while the name variants
      // resolve a path through ResolveStorePath.
      bool byHandle = extension.Equals("check-file-handle") || extension.Equals("md5-hash-handle");
      if (byHandle){
        FileHandle fileHandle = this.FindTransfer(target);
        if (fileHandle == null) {
          await this.ProcessRangeAsync(requestId, 9).ConfigureAwait(false);
          return;
        }
        else{
          if (fileHandle.IsListing()){
            await this.ProcessRangeAsync(requestId, 24).ConfigureAwait(false);
            return;
          }else{
            path = fileHandle.GetBasePath();
            if (StringHelper.IsNullOrEmpty(path)){
              await this.ProcessRangeAsync(requestId, 8).ConfigureAwait(false);
              return;
            }else
              fileSize = new FilePath(path).Length;
          }
        }
      }else{
        path = this.ResolveStorePath(target);
        FilePath file = new FilePath(path);
        if (file.IsDirectory()){
          await this.ProcessRangeAsync(requestId, 24).ConfigureAwait(false);
          return;
        }
        else if (!file.Exists()){
          await this.ProcessRangeAsync(requestId, 10).ConfigureAwait(false);
          return;
        }else
          fileSize = file.Length;
      }

      string[] algorithms;
      int i;
      if (isMd5)
        algorithm = "md5";
      else{
        // The client's comma-separated list is scanned in its own order, and the first entry found
        // in the supported list wins.
        algorithms = StringHelper.Split(reader.ReadString(), ",");
        for (i = 0; i < algorithms.Length; ++i) {
          if ("sha256,sha224,sha384,sha512,sha1,md5".IndexOf(algorithms[i], StringComparison.Ordinal) >= 0) {
            algorithm = algorithms[i];
            break;
          }
        }
      }

      if (algorithm.Length == 0) {
        this.comment = "Unsupported hash algorithms proposed. Supported hash algorithms: sha256,sha224,sha384,sha512,sha1,md5";
        await this.ProcessRangeAsync(requestId, 4).ConfigureAwait(false);
        return;
      }
      offset = reader.ReadInt64();
      length = reader.ReadInt64();
      // A zero length means to the end of the file; for example, with fileSize 1000 and offset
      // 200, length becomes 800.
      if (length == 0)
        length = fileSize - offset;

      // A range past the end is refused; offset 900 with length 200 on a 1000-byte file fails
      // here.
      if (offset + length > fileSize) {
        this.comment = "Hash data more than file size.";
        await this.ProcessRangeAsync(requestId, 4).ConfigureAwait(false);
        return;
      }

      ByteAccumulator hash = new ByteAccumulator();
      if (isMd5) {
        // The client's quick hash is compared with the MD5 of the first min(fileSize, 2048) bytes.
        // Only on a match is the requested range hashed, replacing the quick value; otherwise the
        // reply carries an empty hash.
        string quickHash = reader.ReadString();
        int quickLength;
        // A zero-length file has no quick-check bytes, so the request is refused with status 8.
        if (fileSize == 0){
          await this.ProcessRangeAsync(requestId, 8).ConfigureAwait(false);
          return;
        }else
          quickLength = fileSize < 2048 ? (int)fileSize : 2048;

        try { 
          hash.Append(await FileHelpers.ComputeFileHashAsync(path, 0, quickLength, algorithm).ConfigureAwait(false));
        }
        catch (Exception) { } // ignore

        if (quickHash.Equals(hash.ToHex())) {
          try { 
            hash.Assign(await FileHelpers.ComputeFileHashAsync(path, offset, length, algorithm).ConfigureAwait(false));
          }
          catch (Exception) { } // ignore
        }
        else
          hash.Clear();

        reply = this.CreateBuffer(201);
        reply.WriteInt32(requestId);
        reply.WriteString("md5-hash");
        reply.WriteString(hash.ToHex());
      }else{
        int blockSize = reader.ReadInt32();
        try {
          // The block count is ceiling division, and a block size of 0 hashes the whole range
          // once. For example, length 2500 and blockSize 1024 give 3 blocks, and the last block
          // covers 2500 - 2048 = 452 bytes.
          int blockCount = blockSize == 0 ? 1 : (int)((length + blockSize - 1) / blockSize);
          for (i = 0; i < blockCount; ++i) {
            if (i == blockCount - 1)
              hash.Append(await FileHelpers.ComputeFileHashAsync(path, offset + (long)i * blockSize, length - (long)i * blockSize, algorithm).ConfigureAwait(false));
            else
              hash.Append(await FileHelpers.ComputeFileHashAsync(path, offset + (long)i * blockSize, blockSize, algorithm).ConfigureAwait(false));
          }
        }
        catch (Exception) { } // ignore

        reply = this.CreateBuffer(201);
        reply.WriteInt32(requestId);
        reply.WriteString(algorithm);
        // The reply names the chosen algorithm, followed by the digests of all blocks concatenated
        // in block order.
        reply.WriteBinary(hash.ToArray());
      }

      await this.SendBufferAsync(reply).ConfigureAwait(false);
    }
  }
}
