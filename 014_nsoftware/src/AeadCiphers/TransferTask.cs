/*
 * Holds the state of one file transfer: byte counters, file name and path, a status code, and an
 * output or source stream. A download goes through PrepareDownload, which opens the local file for
 * writing. An upload opens its local file through the static OpenForUpload and hands the stream to
 * AttachSource. Callers may also supply their own streams through AttachOutput or AttachSource.
 * Close releases the streams and marks the task closed.
 */
using ScpIO;
namespace AeadCiphers {
	internal class TransferTask {
		private byte[] data;
		private long startByte;
		private long bytesDone;
		private long bytesTotal;
		private long bytesReceived;
		private long bytesWritten;
		private long maxBytes;
		/// <summary>
		/// Starts true. PrepareDownload, AttachOutput and AttachSource clear it, and Close sets it
		/// again.
		/// </summary>
		private bool closed = true;
		/// <summary>
		/// One flag covers both streams, so the latest PrepareDownload or Attach call decides
		/// whether Close closes both streams or only drops its references to them.
		/// </summary>
		private bool ownsStreams = true;
		private long chunkSize;
		private long timeout;
		private int statusCode = -1;
		private StreamAdapter outputStream;
		private StreamAdapter sourceStream;
		private DateFormatter progressHandler;
		private string fileName = "";
		private string filePath = "";
		public ByteQueue PendingQueue = new ByteQueue();
		public long TotalLength;
		public void SetData(byte[] value) {
			this.data = value;
		}
		public byte[] GetData() {
			return this.data;
		}
		public int GetStatusCode() {
			return statusCode;
		}
		public void SetStatusCode(int value) {
			this.statusCode = value;
		}
		public long GetStartByte() {
			return this.startByte;
		}
		public void SetStartByte(long value) {
			this.startByte = value;
		}
		public long GetBytesDone() {
			return this.bytesDone;
		}
		public void SetBytesDone(long value) {
			this.bytesDone = value;
		}
		public long GetBytesTotal() {
			return this.bytesTotal;
		}
		public void SetBytesTotal(long value) {
			this.bytesTotal = value;
		}
		public long GetChunkSize() {
			return this.chunkSize;
		}
		public void SetChunkSize(long value) {
			this.chunkSize = value;
		}
		public long GetTimeout() {
			return this.timeout;
		}
		public void SetTimeout(long value) {
			this.timeout = value;
		}
		public long GetMaxBytes() {
			return this.maxBytes;
		}
		public void SetMaxBytes(long value) {
			this.maxBytes = value;
		}
		public StreamAdapter GetOutputStream() {
			return outputStream;
		}
		public StreamAdapter GetSourceStream() {
			return sourceStream;
		}
		public bool IsClosed() {
			return this.closed;
		}
		public DateFormatter GetProgressHandler() {
			return this.progressHandler;
		}
		public void SetProgressHandler(DateFormatter value) {
			this.progressHandler = value;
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
		public void SetBytesWritten(long value) {
			this.bytesWritten = value;
		}
		public long GetBytesWritten() {
			return this.bytesWritten;
		}
		public void AddBytesWritten(long value) {
			this.bytesWritten += value;
		}
		public void SetFileName(string value) {
			fileName = value;
		}
		public string GetFileName() {
			return this.fileName;
		}
		public void SetFilePath(string value) {
			this.filePath = value;
		}
		public string GetFilePath() {
			return this.filePath;
		}
		/// <summary>
		/// A new task stays closed until a stream is prepared or attached.
		/// </summary>
		internal TransferTask(string name, byte[] content) {
			this.fileName = name;
			this.data = content;
		}
		/// <summary>
		/// IOExceptions from flushing or closing are ignored so cleanup continues. The references
		/// are nulled, so a second Close leaves the streams alone.
		/// </summary>
		public void Close() {
			if (this.outputStream != null) {
				try {
					this.outputStream.Flush();
				} catch (System.IO.IOException) {
				}
				if (this.ownsStreams) {
					try {
						this.outputStream.Close();
					} catch (System.IO.IOException) {
					}
				}
				this.outputStream = null;
			}
			if (this.sourceStream != null) {
				if (this.ownsStreams) {
					try {
						this.sourceStream.Close();
					} catch (System.IO.IOException) {
					}
				}
				this.sourceStream = null;
			}
			this.closed = true;
		}
		/// <summary>
		/// An empty localFile opens nothing and leaves outputStream as it was, but still sets the
		/// path, ownership and open state. Starting at byte 0 onto an existing file without
		/// overwrite fails with 1108. Starting past byte 0 needs the file to exist, or it fails
		/// with 1107.
		/// </summary>
		public void PrepareDownload(string localFile, bool overwrite) {
			if (localFile.Length > 0) {
				LocalFileInfo info = new LocalFileInfo(localFile);
				if (!overwrite && (info.Exists()) && (this.startByte == 0)) {
					string message = "Cannot download file: LocalFile exists and Overwrite is set to false.";
					throw new EngineException(1108, message);
				}
				if ((this.startByte > 0) && !(info.Exists())) {
					string message = "Cannot download file: LocalFile does not exist and StartByte > 0";
					throw new EngineException(1107, message);
				}
				try {
					// With overwrite true and startByte 0 the flag is false. With overwrite true
					// and startByte 100 it is true. With overwrite false it is always true, and at
					// startByte 0 this point is reached only when the file is absent.
					this.outputStream = StreamAdapter.FromRelay(new RelayStream(StreamAdapter.FromStream(new WriteFileStream(localFile, (overwrite == false) || (this.startByte > 0)))));
				} catch (System.IO.IOException ex) {
					string message = "Cannot create file: " + EngineException.GetMessage(ex);
					throw new EngineException(306, message);
				}
			}
			this.filePath = localFile;
			this.ownsStreams = true;
			this.closed = false;
		}
		/// <summary>
		/// fileLength is a one-element array that carries the file size back to the caller. The
		/// returned stream is already positioned at offset. An offset of 0 or less reads from the
		/// start.
		/// </summary>
		public static StreamAdapter OpenForUpload(string localFile, long[] fileLength, long offset) {
			StreamAdapter stream = null;
			LocalFileInfo info;
			if (localFile.Length == 0) {
				string message = "You must set LocalFile or UploadStream before attempting to upload.";
				throw new EngineException(1107, message);
			}
			info = new LocalFileInfo(localFile);
			if (!(info.Exists())) {
				string message = "Cannot upload file: LocalFile does not exist.";
				throw new EngineException(1107, message);
			}
			// The length is stored before the open is tried, so the caller gets it even if the
			// open fails.
			fileLength[0] = info.Length;
			try {
				stream = new ReadOnlyFileStream(localFile);
			} catch (System.IO.IOException ex) {
				string message = "Cannot open LocalFile: " + EngineException.GetMessage(ex);
				throw new EngineException(303, message);
			}
			if (offset > 0) {
				try {
					stream.Seek(offset);
				} catch (System.IO.IOException ex) {
					string message = "Cannot seek into LocalFile: " + EngineException.GetMessage(ex);
					throw new EngineException(303, message);
				}
			}
			return stream;
		}
		public void AttachOutput(StreamAdapter stream, bool ownsStream) {
			this.closed = false;
			this.outputStream = stream;
			this.ownsStreams = ownsStream;
		}
		/// <summary>
		/// Resets bytesDone so progress counts from this source. AttachOutput leaves all counters
		/// unchanged.
		/// </summary>
		public void AttachSource(string path, StreamAdapter stream, bool ownsStream) {
			this.filePath = path;
			this.closed = false;
			this.sourceStream = stream;
			this.ownsStreams = ownsStream;
			this.bytesDone = 0;
		}
	}
}
