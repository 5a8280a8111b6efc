using System.Threading.Tasks;

namespace FileTransfer
{
	/// <summary>
	/// The names the upload step (SftpSession.Upload) uses for the members of TransferState; each is
	/// the member of the same role in the sync twin SftpRequest.
	/// </summary>
	partial class TransferState
	{
		/// <summary>
		/// Each property only renames another member: writing Step changes Phase, writing
		/// MaxOutstanding changes BufferCount, and so on. Both names always hold one value.
		/// </summary>
		public int Step { get { return Phase; } set { Phase = value; } }
		public int Mode { get { return Port; } set { Port = value; } }
		public long StartByte { get { return LastActivity; } set { LastActivity = value; } }
		public long RemoteOffset { get { return Offset; } set { Offset = value; } }
		public long BytesTransferred { get { return Position; } set { Position = value; } }
		public string LocalFile { get { return LocalPath; } set { LocalPath = value; } }
		public string RemoteFile { get { return RemotePath; } set { RemotePath = value; } }
		public string ConnectionId { get { return FileName; } set { FileName = value; } }
		public SshException Error { get { return PendingError; } set { PendingError = value; } }
		public CertificateModel.LocalFileStream UploadStream { get { return DataChannel; } set { DataChannel = value; } }
		public bool CloseStreamWhenDone { get { return CloseOnDispose; } set { CloseOnDispose = value; } }
		public bool WindowsPaths { get { return Append; } set { Append = value; } }
		public bool ApplyAttributes { get { return ReadOnly; } set { ReadOnly = value; } }
		public bool TextMode { get { return Enabled; } set { Enabled = value; } }
		public ChunkInfo TextConverter { get { return Credentials; } set { Credentials = value; } }
		public int TextEncoding { get { return Retries; } set { Retries = value; } }
		public int MaxOutstanding { get { return BufferCount; } set { BufferCount = value; } }
		public int BufferSize { get { return Timeout; } set { Timeout = value; } }
		public FileInfoRecord RemoteInfo { get { return Options; } set { Options = value; } }
		public int LineState { get { return LastAckId; } set { LastAckId = value; } }
		public byte[] EolMode { get { return Nonce; } set { Nonce = value; } }
		public byte[] EolChars { get { return Salt; } set { Salt = value; } }

		/// <summary>
		/// These methods forward to the state's reply queue. TakeReply and TakeReplyId only peek,
		/// so RemoveReply and ResetReplyState must follow to drop the entry.
		/// </summary>
		public void AddRequest(int id) { AddAck(id); }
		public int TakeReplyId() { return PeekAck(); }
		public Packet TakeReply() { return PeekPacket(); }
		public void RemoveReply() { RemoveAck(); }
		public void ResetReplyState() { DequeuePacket(); }
		public int AvailableReplies() { return PacketCount(); }
		public int OutstandingCount() { return AckCount(); }
		public Task CloseStreamAsync() { return CloseAsync(); }
	}
}
