/*
 * Builds request packets, sends them through SendRequestIdAsync and handles replies that arrive on
 * a TransferState job's queues. RemoveDirectoryAsync and RenameFileAsync are step machines keyed
 * on job.Phase, and each call advances one step. Phase 0 sends the request, and phase 2 either
 * pumps incoming data and returns, or consumes the queued ack and reply. A job then reaches
 * TypeEleven, fires its completion event and is removed. Any failure is stored in
 * job.PendingError, and a later call rethrows it at once so the job finishes.
 */
using System;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using CertificateModel;

namespace FileTransfer
{
	internal partial class SftpSession : UploadSession
	{
		/// <summary>
		/// Writes each entry returned by EvictStaleEntries in order, cast to byte[]; a null result
		/// writes nothing.
		/// </summary>
		internal async Task UploadChunksAsync()
		{
			var chunks = EvictStaleEntries();
			for (int chunkIndex = 0; ((chunks != null) && (chunkIndex < chunks.Count)); chunkIndex++)
			{
				await this.WriteBlockAsync((byte[])chunks[chunkIndex]).ConfigureAwait(false);
			}

		}

		/// <summary>
		/// Callers must keep invoking this with the same job until it is removed, because a call
		/// may return while the reply is still pending.
		/// </summary>
		internal async Task RemoveDirectoryAsync(TransferState job)
		{
			try
			{
				// A stored error sends the job through the catch again, so FireErrorAsync fires
				// again before the job finishes.
				if (job.PendingError != null)
					throw job.PendingError;
				switch (job.Phase)
				{
					case 0:
						string path = "";
						// A label already starting with the separator is used as is; any other
						// label is joined with Append and Host.
						if (job.Label.StartsWith(SshAlgorithmLists.PathSeparator, StringComparison.Ordinal))
						{
							path = job.Label;
						}
						else
						{
							path = FileHelpers.JoinPathForHost(job.Append, job.Host, job.Label);
						}
						Packet request = FileHelpers.CreateRequest(15);
						request.WriteString(path, this.GetSession().GetEncodingName());
						// The id returned by SendRequestIdAsync becomes the ack that phase 2
						// peeks.
						job.AddAck(await SendRequestIdAsync(request).ConfigureAwait(false));
						job.Phase = 2;
						// Falls through so a reply that is already queued is handled in this same
						// call.
						goto case 2;

					case 2:
						// With no reply queued, one round of incoming data is processed and the
						// call returns with Phase still 2.
						if (job.PacketCount() == 0)
						{
							await GetSession().ProcessIncomingAsync().ConfigureAwait(false);
							break;
						}

						int ack = job.PeekAck();
						Packet reply = job.PeekPacket();
						await this.SendWithLabelAsync(reply, 101, 0, ack, "Remove directory").ConfigureAwait(false);
						// The ack and packet are dropped only after the send succeeds; if it
						// throws, they stay queued and the catch ends the job.
						job.RemoveAck();
						job.DequeuePacket();
						job.Phase = TypeEleven;
						break;

					case 11:
						break;
				}
			}
			catch (Exception ex)
			{
				if (ex is SshException sshError)
					job.PendingError = sshError;
				else
					job.PendingError = new SshException(ex);
				await this.encodingSettings.FireErrorAsync(job.FileName, job.PendingError.GetCode(), job.PendingError.GetMessage(), job.LocalPath, job.RemotePath, this.GetCancellationToken()).ConfigureAwait(false);
				job.Phase = TypeEleven;
			}

			if (job.Phase == TypeEleven)
			{
				// A job without an error reports code 0 and an empty message.
				int code = job.PendingError == null ? 0 : job.PendingError.GetCode();
				string message = job.PendingError == null ? "" : job.PendingError.GetMessage();
				// With no FileName the completion event is skipped, but the job is still removed.
				if (!StringHelper.IsNullOrEmpty(job.FileName))
				{
					await this.encodingSettings.FireRemoveDirectoryCompleteAsync(job.FileName, code, message, job.Label, job.Host, this.GetCancellationToken()).ConfigureAwait(false);
				}
				job.Phase = ModeMaximum;
				this.RemoveTask(job);
			}

		}

		/// <summary>
		/// Follows the same phases and error path as RemoveDirectoryAsync, but sends the old and
		/// new paths.
		/// </summary>
		internal async Task RenameFileAsync(TransferState job)
		{
			try
			{
				if (job.PendingError != null)
					throw job.PendingError;
				switch (job.Phase)
				{
					case 0:
						string newPath = job.Fingerprint;
						// Fingerprint holds the target path and is kept only if it starts with the
						// root from ConvertBackslashRoot; RemotePath is always joined.
						if (job.Fingerprint.StartsWith(FileHelpers.ConvertBackslashRoot(job.Append, "\\"), StringComparison.Ordinal) == false)
						{
							newPath = FileHelpers.JoinPathForHost(job.Append, job.Host, job.Fingerprint);
						}

						string oldPath = FileHelpers.JoinPathForHost(job.Append, job.Host, job.RemotePath);
						Packet request = FileHelpers.CreateRequest(18);
						request.WriteString(oldPath, this.GetSession().GetEncodingName());
						request.WriteString(newPath, this.GetSession().GetEncodingName());
						job.AddAck(await SendRequestIdAsync(request).ConfigureAwait(false));
						job.Phase = 2;
						goto case 2;

					case 2:
						if (job.PacketCount() == 0)
						{
							await GetSession().ProcessIncomingAsync().ConfigureAwait(false);
							break;
						}

						int ack = job.PeekAck();
						Packet reply = job.PeekPacket();
						await this.SendWithLabelAsync(reply, 101, 0, ack, "File rename").ConfigureAwait(false);
						job.RemoveAck();
						job.DequeuePacket();
						job.Phase = TypeEleven;
						break;

					case 11:
						break;
				}
			}
			catch (Exception ex)
			{
				if (ex is SshException sshError)
					job.PendingError = sshError;
				else
					job.PendingError = new SshException(ex);
				await this.encodingSettings.FireErrorAsync(job.FileName, job.PendingError.GetCode(), job.PendingError.GetMessage(), job.LocalPath, job.RemotePath, this.GetCancellationToken()).ConfigureAwait(false);
				job.Phase = TypeEleven;
			}

			if (job.Phase == TypeEleven)
			{
				int code = job.PendingError == null ? 0 : job.PendingError.GetCode();
				string message = job.PendingError == null ? "" : job.PendingError.GetMessage();
				if (!StringHelper.IsNullOrEmpty(job.FileName))
				{
					await this.encodingSettings.FireRenameFileCompleteAsync(job.FileName, code, message, job.RemotePath, job.Host, job.Fingerprint, this.GetCancellationToken()).ConfigureAwait(false);
				}
				job.Phase = ModeMaximum;
				this.RemoveTask(job);
			}

		}

		/// <summary>
		/// Sends the payload and registers a job already at Phase 2, so no phase 0 step runs for
		/// it.
		/// </summary>
		protected async Task SendBytesAsync(byte[] payload)
		{
			TransferState job = new TransferState();
			job.Port = 19;
			Packet request = FileHelpers.CreateRequest(4);
			request.WriteBytes(payload);
			job.AddAck(await this.SendRequestIdAsync(request).ConfigureAwait(false));
			job.Phase = 2;
			this.AddTask(job);
		}

		internal async Task<int> SendRequestIdAsync(Packet packet)
		{
			// Waits by pumping incoming data until the session reports connected.
			while (!this.GetSession().IsConnected())
			{
				if (this.GetSession() != null)
				{
					await this.GetSession().ProcessIncomingAsync().ConfigureAwait(false);
				}
			}

			int sequence = 0;
			try
			{
				// The length prefix excludes its own 4 bytes, so a 13-byte packet stores 9.
				packet.PutInt32(0, packet.GetLength() - 4);
				// In text mode, when byte 4 isn't 1, a sequence number goes at offset 5; if
				// retryCount is 7, 8 is written and returned. Otherwise 0 is returned.
				if ((this.isTextMode) && (packet.GetByte(4) != 1))
				{
					sequence = ++this.retryCount;

					packet.PutInt32(5, sequence);
				}

				await this.SendDataAsync(packet.GetBuffer(), 0, packet.GetLength()).ConfigureAwait(false);
				return sequence;
			}
			finally
			{
				// Runs even if the send throws, so the packet is still passed on and waiters on
				// syncRoot are woken.
				if (this.isTextMode)
				{
					if ((this.GetSession()) is FileTransferClient client)
					{
						await client.SendRequestAsync(packet, true).ConfigureAwait(false);
					}

					else
					{
						await ((SftpSession2)this.GetSession()).ProcessPacketAsync(packet, true).ConfigureAwait(false);
					}

				}

				else if (this.fileItem != null)
				{

					await this.fileItem.SendPacketAsync(packet, true).ConfigureAwait(false);

				}

				lock (this.syncRoot)
				{
					CollectionHelper.Signal(this.syncRoot);
				}
			}

		}

		/// <summary>
		/// Writes the option at offset 5, then the number, its UTF-8 message and the label tag.
		/// </summary>
		protected async Task SendStatusAsync(int number, int option)
		{
			string message = FileHelpers.GetErrorMessage(number);
			Packet response = FileHelpers.CreateRequest(101);
			response.PutInt32(5, option);
			response.WriteInt32(number);
			response.WriteString(message, "UTF-8");
			response.WriteTag(this.label);
			await this.SendRequestIdAsync(response).ConfigureAwait(false);
		}

	}
}
