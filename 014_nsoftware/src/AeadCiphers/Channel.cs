using ScpIO;

namespace AeadCiphers
{
	/// <summary>
	/// The base class for session channels.
	/// </summary>
	internal class Channel : SshChannel
	{
		public const int StateIdle = 0;

		public const int StateOpening = 1;

		public const int StateOpen = 2;

		public const int StateClosing = 3;

		public const int ModeNone = 0;

		public const int ModeRead = 1;

		public const int ModeWrite = 2;

		protected internal bool Active;

		protected internal bool Opened;

		protected internal int RetryCount;

		protected internal int Step;

		protected internal SshTransferClient Session;

		protected internal object Handle;

		protected internal EngineException LastError;

		/// <summary>
		/// Starts empty rather than null, so events raised before the first run pass an empty
		/// identifier.
		/// </summary>
		protected internal string RequestId = "";

		/// <summary>
		/// The constructor.
		/// </summary>
		public Channel(string name)
			: base(null, "session", name)
		{
		}

		/// <summary>
		/// Constructor.
		/// </summary>
		public Channel(SshSession session, string type, string name)
			: base(session, type, name)
		{
		}

		/// <summary>
		/// Sets whether the channel is active.
		/// </summary>
		public void SetActive(bool active)
		{
			Active = active;
		}

		/// <summary>
		/// Returns whether the channel is active.
		/// </summary>
		public bool IsActive()
		{
			return Active;
		}

		/// <summary>
		/// Returns whether the channel is open.
		/// </summary>
		public bool IsOpened()
		{
			return Opened;
		}

		/// <summary>
		/// Returns the current processing step of the channel.
		/// </summary>
		public int GetStep()
		{
			return Step;
		}

		/// <summary>
		/// Sets the error code and description for the channel.
		/// </summary>
		public void SetError(int code, string description)
		{
			LastError = new EngineException(code, description);
		}

		/// <summary>
		/// Opens the channel as a client-side channel.
		/// </summary>
		public virtual void Open(SshTransferClient client)
		{
			// Opened is set before anything else, so IsOpened reports true even if a later step
			// throws.
			Opened = true;
			Session = client;
			// Handle is taken from the client at open time; Reset clears it, and OnClose in
			// derived classes passes it on before that Reset.
			Handle = Session.SyncRoot;
			SetHost(client);
			SetEofSent(false);
			SetCloseSent(false);
			ThreadWaiter.Put(client.GetChannels(), GetId() ?? "", this);
			// SFTP sessions are excluded from the open request here, so only other channel types
			// send it from this method.
			if (!(this is SftpSession))
			{
				client.OpenChannelRequest(this, null);
			}
		}

		/// <summary>
		/// Clears the state of the channel.
		/// </summary>
		public void Reset()
		{
			// Returns the channel to its pre-open state. Settings kept by derived classes, such as
			// the command, are left untouched; ResetState clears those.
			Opened = false;
			Active = false;
			RetryCount = 0;
			Step = 0;
			Session = null;
			Handle = null;
			LastError = null;
			SetHost(null);
		}

		/// <summary>
		/// Resets the channel.
		/// </summary>
		public virtual void ResetState()
		{
		}

		/// <summary>
		/// Copies the settings of another channel.
		/// </summary>
		public virtual void CopyFrom(Channel other)
		{
		}

		/// <summary>
		/// Does processing for the channel.
		/// </summary>
		public virtual void Process()
		{
		}

		/// <summary>
		/// Called when the channel has closed.
		/// </summary>
		public virtual void OnClose()
		{
		}

		/// <summary>
		/// Called when channel data arrives.
		/// </summary>
		public virtual void OnData(DataEventArgs data)
		{
		}

		/// <summary>
		/// Handles a channel request.
		/// </summary>
		public virtual void HandleRequest(string request, DataEventArgs data, bool[] result)
		{
		}

		/// <summary>
		/// Called when extended channel data arrives.
		/// </summary>
		public virtual void OnExtendedData(DataEventArgs data)
		{
		}
	}
}
