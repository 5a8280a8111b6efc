/*
 * Holds the state of one file transfer: a data buffer, position and byte counters, the local path
 * and streams, and a queue of pending part numbers. A transfer starts with BeginDownload, or by
 * attaching streams with SetLocalStream or SetTransferTarget. OpenForUpload is a static helper
 * that returns a reader opened on the local file and positioned at the start byte. CloseAsync ends
 * the transfer: it flushes and closes the streams it owns, drops both references and marks the
 * request done. The sent and received counters grow through AddBytesSent and AddBytesReceived.
 */
using CertificateModel;
using ByteAnnotations;
using System;
using System.IO;
using System.Threading.Tasks;

namespace FileTransfer {
  internal class TransferRequest {
    private byte[] buffer = null;
    /// <summary>
    /// True while no transfer is open; BeginDownload, SetLocalStream and SetTransferTarget clear
    /// it, and CloseAsync sets it again.
    /// </summary>
    private bool done = true;
    /// <summary>
    /// When false, CloseAsync drops the stream references but leaves the streams open for whoever
    /// supplied them.
    /// </summary>
    private bool closeStreams = true;
    private int sequence = -1;
    private long startByte = 0L;
    private long offset = 0L;
    private long fileLength = 0L;
    private long bytesSent = 0L;
    private long bytesReceived = 0L;
    private long totalLength = 0L;
    private long chunkSize = 0L;
    private long maxChunk = 0L;
    private string localFile = "";
    private string filePath = "";
    private LocalFileStream localStream = null;
    private LocalFileStream uploadStream = null;
    private ChunkInfo handler = null;
    public long ResumeOffset = 0L;
    /// <summary>
    /// Starts empty, with the queue's default room of 128 entries.
    /// </summary>
    public BoundedIntQueue PendingParts = new BoundedIntQueue();

    public void SetBuffer(byte[] value) {
      this.buffer = value;
    }
    public byte[] GetBuffer() {
      return this.buffer;
    }
    public int GetSequence() {
      return this.sequence;
    }
    public void SetSequence(int value) {
      this.sequence = value;
    }
    public long GetStartByte() {
      return this.startByte;
    }
    public void SetStartByte(long value) {
      this.startByte = value;
    }
    public long GetOffset() {
      return this.offset;
    }
    public void SetOffset(long value) {
      this.offset = value;
    }
    public long GetFileLength() {
      return this.fileLength;
    }
    public void SetFileLength(long value) {
      this.fileLength = value;
    }
    public long GetChunkSize() {
      return this.chunkSize;
    }
    public void SetChunkSize(long value) {
      this.chunkSize = value;
    }
    public long GetMaxChunk() {
      return this.maxChunk;
    }
    public void SetMaxChunk(long value) {
      this.maxChunk = value;
    }
    public long GetTotalLength() {
      return this.totalLength;
    }
    public void SetTotalLength(long value) {
      this.totalLength = value;
    }
    public LocalFileStream GetLocalStream() {
      return this.localStream;
    }
    public LocalFileStream GetUploadStream() {
      return this.uploadStream;
    }
    public bool IsDone() {
      return this.done;
    }
    public ChunkInfo GetHandler() {
      return this.handler;
    }
    public void SetHandler(ChunkInfo value) {
      this.handler = value;
    }
    public void SetBytesSent(long value) {
      this.bytesSent = value;
    }
    public long GetBytesSent() {
      return this.bytesSent;
    }
    public void AddBytesSent(long value) {
      this.bytesSent += value;
    }
    public void SetBytesReceived(long value) {
      this.bytesReceived = value;
    }
    public long GetBytesReceived() {
      return this.bytesReceived;
    }
    public void AddBytesReceived(long value) {
      this.bytesReceived += value;
    }
    public void SetLocalFile(string value) {
      this.localFile = value;
    }
    public string GetLocalFile() {
      return this.localFile;
    }
    public void SetFilePath(string value) {
      this.filePath = value;
    }
    public string GetFilePath() {
      return this.filePath;
    }
    internal TransferRequest(string localFile, byte[] buffer) {
      this.localFile = localFile;
      this.buffer = buffer;
    }
    public async Task CloseAsync() {
      if (this.localStream != null) {
        try {
          // Flush and close errors are swallowed, so the stream references are still cleared and
          // done is still set.
          await this.localStream.FlushAsync().ConfigureAwait(false);
        } catch (IOException) {
        }
        if (this.closeStreams) {
          try {
            this.localStream.Close();
          } catch (IOException) {
          }
        }
        this.localStream = null;
      }
      // The upload stream is only closed, never flushed.
      if (this.uploadStream != null) {
        if (this.closeStreams) {
          try {
            this.uploadStream.Close();
          } catch (IOException) {
          }
        }
        this.uploadStream = null;
      }
      this.done = true;
    }
    public void BeginDownload(string localFile, bool overwrite) {
      if (localFile.Length > 0) {
        FilePath localPath = new FilePath(localFile);
        // Overwrite is checked only for a fresh download; with a positive start byte, the existing
        // file is the one being resumed.
        if (!overwrite && localPath.Exists() && this.startByte == 0) {
          string message = "Cannot download file: LocalFile exists and Overwrite is set to false.";
          throw new SshException(1108, message);
        }
        // Resuming needs an existing local file to continue.
        if (this.startByte > 0 && !localPath.Exists()) {
          string message = "Cannot download file: LocalFile does not exist and StartByte > 0";
          throw new SshException(1107, message);
        }
        try {
          // The writer's second argument is true when overwrite is off or a resume is under way;
          // e.g. overwrite=true, startByte=0 passes false, while overwrite=true, startByte=100
          // passes true.
          this.localStream = LocalFileStream.Create(new BufferedStreamWriter(LocalFileStream.Wrap(new LocalFileWriter(localFile, overwrite == false || this.startByte > 0))));
        } catch (IOException ex) {
          string message = "Cannot create file: " + SshException.GetMessage(ex);
          throw new SshException(306, message);
        }
      }
      // An empty localFile skips every check and leaves localStream unchanged, but still marks the
      // transfer as started.
      this.filePath = localFile;
      this.closeStreams = true;
      this.done = false;
    }
    /// <summary>
    /// fileSize works as an out parameter: its first element receives the local file length, so the
    /// array needs at least one element.
    /// </summary>
    public static LocalFileStream OpenForUpload(string localFile, long[] fileSize, long startByte) {
      LocalFileStream stream = null;
      if (localFile.Length == 0) {
        string message = "You must set LocalFile or UploadStream before attempting to upload.";
        throw new SshException(1107, message);
      }
      FilePath localPath = new FilePath(localFile);
      if (!localPath.Exists()) {
        string message = "Cannot upload file: LocalFile does not exist.";
        throw new SshException(1107, message);
      }
      // Records the full file length even when startByte skips the beginning of the file.
      fileSize[0] = localPath.Length;
      try {
        stream = new LocalFileReader(localFile);
      } catch (IOException ex) {
        string message = "Cannot open LocalFile: " + SshException.GetMessage(ex);
        throw new SshException(303, message);
      }
      // Only a positive start byte seeks; zero or a negative value leaves the reader at the file's
      // start.
      if (startByte > 0) {
        try {
          stream.Seek(startByte);
        } catch (IOException ex) {
          string message = "Cannot seek into LocalFile: " + SshException.GetMessage(ex);
          throw new SshException(303, message);
        }
      }
      return stream;
    }
    /// <summary>
    /// Unlike BeginDownload, this leaves filePath unchanged.
    /// </summary>
    public void SetLocalStream(LocalFileStream stream, bool closeStreams) {
      this.done = false;
      this.localStream = stream;
      this.closeStreams = closeStreams;
    }
    /// <summary>
    /// Resets offset to 0 but leaves startByte and the byte counters unchanged.
    /// </summary>
    public void SetTransferTarget(string filePath, LocalFileStream stream, bool closeStreams) {
      this.filePath = filePath;
      this.done = false;
      this.uploadStream = stream;
      this.closeStreams = closeStreams;
      this.offset = 0L;
    }
  }
}
