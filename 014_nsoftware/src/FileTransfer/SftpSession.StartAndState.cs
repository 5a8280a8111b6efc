/*
 * Starts an SFTP session over an SSH client and snapshots its settings into transfer states.
 * StartAsync runs the base start, adopts the client and its lock, forces UTF-8, empties the task,
 * message and entry collections, then negotiates the protocol. When allowReuse is set, it also
 * resolves basePath remotely. NegotiateProtocolAsync opens the channel, requests the sftp
 * subsystem or falls back to an exec command, then exchanges version packets. CreateState copies
 * the current fields into a new TransferState and registers it through AddTask.
 */
using System;
using System.Threading.Tasks;

namespace FileTransfer {
	internal partial class SftpSession : UploadSession {

		protected internal byte ReadFirstByte(Packet c)
		{
			return c.GetByteAt(0);
		}

		private void OnPacketSent(Packet i)
		{
		}

		private void OnPacketReceived(Packet l)
		{
		}

		private void OnPacketDiscarded(Packet u)
		{
		}

		private string AppendTrailingSlash(string e)
		{
			// An empty path is returned unchanged rather than becoming "/"; for example, "home"
			// becomes "home/", while "home/" stays as it is.
			if (!StringHelper.IsEmpty(e) && !e.EndsWith("/", StringComparison.Ordinal))
			{
				return e + "/";
			}
			return e;
		}

		public override async Task StartAsync(FileTransferClient client)
		{
			await base.StartAsync(client).ConfigureAwait(false);
			encodingSettings = client;
			syncRoot = client.stateLock;
			client.SetCharset("UTF-8");
			pendingTasks.Clear();
			// The queue is emptied before negotiation, so the version reply that
			// NegotiateProtocolAsync peeks is the first queued message.
			messageQueue.Clear();
			entryCache.Clear();
			await NegotiateProtocolAsync(client).ConfigureAwait(false);
			if (allowReuse)
			{
				try
				{
					basePath = await ResolvePathAsync(AppendTrailingSlash(basePath)).ConfigureAwait(false);
				}
				catch (SshException qx)
				{
					// The new exception keeps the original error code and adds the unresolved path
					// to the message.
					string full_message = "Could not resolve initial remote path \"" + basePath + "\": " + qx.GetMessage();
					throw new SshException(qx.GetCode(), full_message);
				}
			}
		}

		public TransferState CreateState(int e)
		{
			TransferState o = new TransferState();
			o.Port = e;
			CopyStateTo(o);
			AddTask(o);
			return o;
		}

		public void CopyStateTo(TransferState e)
		{
			e.Enabled = isHandshakeComplete;
			e.Verify = allowRead;
			e.Verbose = isAsyncReadEnabled;
			e.ReadOnly = disableCrc;
			e.Append = isWriteBufferEnabled;
			e.Overwrite = disableSignature;
			e.MaxParallel = level;
			e.Timeout = bufferSize;
			e.BufferCount = maxAttempts;
			e.Retries = chunkSize;
			e.Window = maxPacketSize;
			e.ElapsedTicks = maxTransferLength;
			e.UserName = inputTag;
			e.Password = hostName;
			e.LocalPath = clientVersionString;
			e.LastActivity = connectionTimeoutTicks;
			e.MaxRetries = concurrency;
			e.Host = basePath;
			e.RemotePath = currentDirectory;
			e.ControlChannel = keyExchangeInfo;
			e.DataChannel = hostKeyInfo;
			e.Nonce = inputHeader;
			e.Salt = newLineBytes;
			e.Phase = 0;
			// This depends on encodingSettings, which StartAsync assigns from the client.
			e.FileName = encodingSettings.GetCurrentPath();
		}

		protected internal async Task NegotiateProtocolAsync(SshSession3 session)
		{
			await session.SendChannelMessageAsync(this, null).ConfigureAwait(false);
			try
			{
				await session.SendChannelRequestAsync(this, "subsystem", "sftp").ConfigureAwait(false);
			}
			catch (SshException qx)
			{
				// With no fallback command in userName, the subsystem failure is rethrown after it
				// is logged.
				if (StringHelper.IsEmpty(userName))
				{
					await session.SendMessageAsync("Request for sftp subsystem failed, fallback command is empty.").ConfigureAwait(false);
					throw qx;
				}
				await session.SendMessageAsync("Request for sftp subsystem failed, attempting fallback.").ConfigureAwait(false);
				await session.SendChannelRequestAsync(this, "exec", userName).ConfigureAwait(false);
			}

			Packet request = FileHelpers.CreateRequest(1);
			request.WriteInt(level);
			int requestId = await SendRequestIdAsync(request).ConfigureAwait(false);
			// This waits for incoming data until at least one message is queued.
			while (GetMessageCount() == 0)
			{
				await session.WaitForDataAsync().ConfigureAwait(false);
			}
			Packet reply = PeekMessage();
			DequeueMessage();
			await SendWithLabelAsync(reply, 2, 0, requestId, "FXP initialization").ConfigureAwait(false);
			status = reply.ReadInt32();
			// The session uses the lower of the requested level and the server's version; for
			// example, level 3 and server version 6 give 3.
			status = Math.Min(level, status);
			if (status > 3)
			{
				// Extension name/value pairs are read only above version 3, and reading stops at
				// the first "newline" pair.
				while (reply.GetPosition() < reply.GetLength())
				{
					string name = reply.ReadString();
					string value = reply.ReadString();
					if (name.Equals("newline"))
					{
						newLineBytes = StringHelper.GetBytes(value);
						break;
					}
				}
			}
			await session.SendMessageAsync("Negotiated SFTP protocol draft version: " + status.ToString()).ConfigureAwait(false);
			Started = true;
		}
	}
}
