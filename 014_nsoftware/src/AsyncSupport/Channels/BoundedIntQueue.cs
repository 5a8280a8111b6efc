namespace FileTransfer
{
	/// <summary>
	/// The names the client sessions use for BoundedIntQueue, the queue of a transfer's pending
	/// request ids with its state, error and attributes (the sync twin ByteQueue's names).
	/// </summary>
	partial class BoundedIntQueue
	{
		public int AddRequest(int requestId) { return Enqueue(requestId); }
		public int RemoveRequest(int requestId) { return TryRemoveFront(requestId); }
		public int CompleteRequest(int requestId) { return TryRemoveFront(requestId); }
		public int GetFirst() { return Peek(); }
		public int GetFirstRequestId() { return Peek(); }
		public int OldestRequest() { return Peek(); }
		public int Count() { return GetLength(); }
		public int GetPendingCount() { return GetLength(); }
		public int PendingCount() { return GetLength(); }
		public bool IsBlocked() { return IsFull(); }
		public bool IsBusy() { return IsFull(); }
		public int SetLimit(int value) { return SetCapacity(value); }
		public int SetMaxOutstanding(int value) { return SetCapacity(value); }
		public int GetState() { return GetMarker(); }
		public int SetState(int value) { return SetMarker(value); }
		public SshException Error { get { return LastError; } set { LastError = value; } }
		public FileInfoRecord Attributes { get { return Observer; } set { Observer = value; } }
		public FileInfoRecord RemoteInfo { get { return Observer; } set { Observer = value; } }
	}
}
