/*
 * Drains queued control packets and routes each one to a handler chosen by its first byte, carries
 * out a read-link request in phases across repeated calls, and checks a response's id, type and
 * status code before passing the packet on. A hasHeader flag set and cleared under syncRoot lets
 * only one drain loop run at a time. ReadLinkAsync moves a TransferState from sending, to waiting
 * for its queued reply, to removal. Any failure is stored on that state and reported rather than
 * thrown.
 */
using System;
using System.Threading.Tasks;

namespace FileTransfer
{
	internal partial class SftpSession : UploadSession
	{
		// Methods

		#region HandleControlMessages

		private async Task HandleControlMessagesAsync()
		{
			// A caller that arrives while a drain is running returns at once, and the running loop
			// picks up its messages.
			lock(syncRoot)
			{
				if(hasHeader)
				{
					return;
				}
				hasHeader = true;
			}

			try
			{
				// The count is checked again on each pass, so packets queued during an await are
				// handled by the same drain.
				while(GetMessageCount() > 0)
				{
					Packet packet = PeekMessage();
					try
					{
						// The packet is dequeued before it is handled, so a handler that throws
						// does not leave it at the front of the queue.
						DequeueMessage();
						if(fileItem != null)
						{
							await fileItem.TracePacketAsync(packet, false).ConfigureAwait(false);
						}

						// Several values share a handler: 7, 8 and 17 all go to
						// HandleGetAttributesAsync, and 9 and 10 go to HandleSetAttributesAsync.
						switch(ReadFirstByte(packet))
						{
							case 1:
								await NegotiateVersionAsync(packet).ConfigureAwait(false);
								break;
							case 16:
								OnPacketSent(packet);
								break;
							case 11:
								await HandleOpenDirectoryAsync(packet).ConfigureAwait(false);
								break;
							case 12:
								OnPacketReceived(packet);
								break;
							case 4:
								await HandleCloseAsync(packet).ConfigureAwait(false);
								break;
							case 7:
							case 8:
							case 17:
								await HandleGetAttributesAsync(packet).ConfigureAwait(false);
								break;
							case 13:
								await HandleRemoveAsync(packet).ConfigureAwait(false);
								break;
							case 18:
								await HandleRenameAsync(packet).ConfigureAwait(false);
								break;
							case 15:
								await HandleRemoveDirectoryAsync(packet).ConfigureAwait(false);
								break;
							case 14:
								await HandleMakeDirectoryAsync(packet).ConfigureAwait(false);
								break;
							case 9:
							case 10:
								await HandleSetAttributesAsync(packet).ConfigureAwait(false);
								break;
							case 3:
								await HandleOpenFileAsync(packet).ConfigureAwait(false);
								break;
							case 5:
								await HandleReadAsync(packet).ConfigureAwait(false);
								break;
							case 6:
								await HandleWriteAsync(packet).ConfigureAwait(false);
								break;
							case 200:
								OnPacketDiscarded(packet);
								break;
							default:
								// An unlisted type is logged, and then the packet's next 32-bit
								// value is passed to WaitForResponseAsync together with 8.
								await GetSession().LogAsync("Received unsupported SFTP packet type: " + (ReadFirstByte(packet).ToString()) + ".").ConfigureAwait(false);
								await WaitForResponseAsync(packet.ReadInt32(), 8).ConfigureAwait(false);
								break;
						}
					}
					finally
					{
						packet = null;
					}
				}
			}
			finally
			{
				// The flag is cleared even when a handler throws; otherwise every later drain
				// would return early.
				lock(syncRoot)
				{
					hasHeader = false;
				}
			}
		}

		#endregion HandleControlMessages

		#region ReadLinkRequest

		private async Task ReadLinkAsync(TransferState r)
		{
			try
			{
				// Phase 0 sends the request and sets phase 2, so the same call goes straight on to
				// the reply check below.
				if(r.Phase == 0)
				{
					if(status < 3)
					{
						throw new SshException(1103, "Not supported for SFTP version " + (status.ToString()));
					}

					Packet req = FileHelpers.CreateRequest(19);
					req.WriteString(r.Host, GetFileNameEncoding());
					int requestId = await SendRequestIdAsync(req).ConfigureAwait(false);
					r.AddAck(requestId);
					r.Phase = 2;
				}

				if(r.Phase == 2)
				{
					// No reply has been queued yet, so the method waits on the session and returns
					// with phase still 2; it must be called again.
					if(r.PacketCount() == 0)
					{
						await GetSession().WaitAsync().ConfigureAwait(false);
					}
					else
					{
						int responseId = r.PeekAck();
						Packet packet = r.PeekPacket();
						await SendWithLabelAsync(packet, 104, 5, responseId, "Read link.").ConfigureAwait(false);
						// A byte value of 5 at offset 5 is reported as a link target that does not
						// exist.
						if(packet.GetByteAt(5) == 5)
						{
							string message = "Cannot resolve symbol link \"" + r.Host + "\": link target does not exist.";
							throw new SshException(1106, message);
						}
						packet.ReadInt32();
						r.Label = packet.ReadString(GetFileNameEncoding());
						// The ack and the packet are removed together, which keeps the two queues
						// aligned.
						r.RemoveAck();
						r.DequeuePacket();
						r.Phase = TypeEleven;
					}
				}
			}
			catch(Exception ex)
			{
				// Any other exception is wrapped, so PendingError always holds an SshException
				// before it is reported.
				if(ex is SshException)
				{
					r.PendingError = (SshException)ex;
				}
				else
				{
					r.PendingError = new SshException(ex);
				}
				await encodingSettings.FireErrorAsync(r.FileName, r.PendingError.GetCode(), r.PendingError.GetDescription(), r.LocalPath, r.RemotePath, GetCancellationToken()).ConfigureAwait(false);
				r.Phase = TypeEleven;
			}

			// Both success and failure reach TypeEleven, so the task is removed exactly once.
			if(r.Phase == TypeEleven)
			{
				r.Phase = ModeMaximum;
				RemoveTask(r);
			}
		}

		#endregion ReadLinkRequest

		#region CheckResponse

		private async Task CheckResponseAsync(Packet read, string context, int responseId, int expectedType, int acceptedStatus)
		{
			// Reading starts again from the beginning, whatever earlier reads consumed.
			read.Rewind();
			int type = read.ReadType();
			try
			{
				if(type != 2)
				{
					int id = read.ReadInt32();
					if(id != responseId)
					{
						string message = context + " failed: received invalid response from server (expected response id " + responseId + "; received " + id + ").";
						throw new SshException(1105, message);
					}
				}

				// When acceptedStatus is -1, only the response id is checked.
				if(acceptedStatus != -1)
				{
					if(type == 101)
					{
						int code = read.ReadInt32();
						// A code of 0 or one equal to acceptedStatus passes; for example,
						// acceptedStatus 1 with code 1 returns normally.
						if((code != 0) && (code != acceptedStatus))
						{
							string description = null;
							if(status > 2)
							{
								description = read.ReadString(GetSession().GetMessageEncoding());
							}
							else
							{
								description = FileHelpers.GetErrorMessage(code);
							}

							string message = context + " failed [" + code + "]";
							if((description != null) && (description.Length > 0))
							{
								message = message + ": " + description;
							}

							// For example, "Open failed [4]: denied" becomes "Open failed [4]:
							// denied.".
							if(!(message.EndsWith(".", StringComparison.Ordinal)))
							{
								message = message + ".";
							}

							throw new SshException(1103, message);
						}
					}
					else if(type != expectedType)
					{
						string message = context + " failed: received invalid response from server (expected response type " + expectedType + "; received " + type + ").";
						throw new SshException(1105, message);
					}
				}

				while(GetRemoteWindowBytes() <= 0L)
				{
					if(GetSession() != null)
					{
						await GetSession().WaitAsync().ConfigureAwait(false);
					}
				}
			}
			finally
			{
				// This runs even when a check has thrown, so the packet is always forwarded or
				// traced.
				if(isTextMode)
				{
					if(GetSession() is FileTransferClient)
					{
						await ((FileTransferClient)GetSession()).SendRequestAsync(read, false).ConfigureAwait(false);
					}
					else
					{
						await ((SftpSession2)GetSession()).ProcessPacketAsync(read, false).ConfigureAwait(false);
					}
				}
				else if(fileItem != null)
				{
					await fileItem.TracePacketAsync(read, false).ConfigureAwait(false);
				}
			}
		}
		#endregion CheckResponse
	}
}
