/*
 * Holds per-channel upload state on top of SshChannel2: started and completed flags, retry and
 * attempt counters, the owning client and a status. StartAsync binds the object to a client and
 * registers it in the client's properties under its label. Reset clears that binding and the
 * counters so the object can be started again. The remaining virtual members have empty bodies
 * here and are left for subclasses to override.
 */
using System;
using System.Threading.Tasks;

namespace FileTransfer
{
	internal class UploadSession : SshChannel2
	{
		public const int StateIdle = 0;
		public const int StateActive = 1;
		public const int StateCompleted = 2;
		public const int StateFailed = 3;
		public const int ModeNone = 0;
		public const int ModeRead = 1;
		public const int ModeWrite = 2;
		
		protected internal bool Completed;
		protected internal bool Started;
		protected internal int RetryCount;
		protected internal int Attempts;
		protected internal FileTransferClient Uploader;
		protected internal object UploadKey;
		protected internal SshException Status;
		protected internal string SessionLabel = "";
		
		/// <summary>
		/// Passes a null session with channel type "session"; StartAsync attaches the session
		/// later.
		/// </summary>
		public UploadSession(string label) : base(null, "session", label)
		{
		}
		
		public UploadSession(SshSessionBase session, string channelType, string label) : base(session, channelType, label)
		{
		}
		
		public void SetCompleted(bool value)
		{
			Completed = value;
		}
		
		public bool IsCompleted()
		{
			return Completed;
		}
		
		public bool IsStarted()
		{
			return Started;
		}
		
		public int GetAttempts()
		{
			return Attempts;
		}
		
		/// <summary>
		/// Each call replaces Status with a new SshException, and nothing here throws it.
		/// </summary>
		public void SetStatus(int code, string message)
		{
			Status = new SshException(code, message);
		}
		
		public virtual async System.Threading.Tasks.Task StartAsync(FileTransferClient client)
		{
			Started = true;
			Uploader = client;
			// UploadKey holds the client's SyncRoot object, and Reset sets it back to null.
			UploadKey = Uploader.SyncRoot;
			SetSession(client);
			SetDisposed(false);
			SetCloseSent(false);
			// A null label is registered under the empty-string key.
			CollectionHelper.Put(client.GetProperties(), GetLabel() ?? "", this);
			// SftpSession instances skip this channel message; every other session sends one with
			// a null second argument.
			if (!(this is SftpSession))
			{
				await client.SendChannelMessageAsync(this, null).ConfigureAwait(false);
			}
			return;
		}
		
		/// <summary>
		/// SessionLabel and the disposed and close-sent flags are left untouched here; StartAsync
		/// sets those two flags itself.
		/// </summary>
		public void Reset()
		{
			Started = false;
			Completed = false;
			RetryCount = 0;
			Attempts = 0;
			Uploader = null;
			UploadKey = null;
			Status = null;
			SetSession(null);
		}
		
		public virtual void OnInitialize()
		{
		}
		
		public virtual void OnChildAttached(UploadSession child)
		{
		}
		
		public virtual async System.Threading.Tasks.Task FinalizeAsync()
		{
		}
		
		public virtual async System.Threading.Tasks.Task CloseAsync()
		{
		}
		
		public virtual async System.Threading.Tasks.Task ProcessRequestAsync(Packet packet)
		{
		}
		
		public virtual void ApplyOptions(string name, Packet packet, bool[] options)
		{
		}
		
		public virtual async System.Threading.Tasks.Task RecoverAsync(Packet packet)
		{
		}
	}
}
