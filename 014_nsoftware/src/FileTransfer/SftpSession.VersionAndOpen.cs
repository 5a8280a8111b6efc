/*
 * Handles SFTP version negotiation, answers incoming remove, rmdir, rename and set-attribute
 * requests, and runs the stepwise opening of a remote directory or file. Each request handler
 * reads a request id and paths from the packet. It passes them to fileItem when that is set, using
 * a one-element array to get a status back, and then answers through WaitForResponseAsync. The
 * open methods are phase machines called repeatedly. Phase 0 sends a request and queues its ack
 * id, phase 2 waits until a reply packet is queued and then consumes it, and the finish step marks
 * the transfer done and removes it.
 */
using System;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace FileTransfer {
	internal partial class SftpSession : UploadSession {

		private async Task NegotiateVersionAsync(Packet packet) {
			int clientVersion = packet.ReadInt32();
			// A zero or negative client version is raised to 1, so the minimum below never gives a
			// non-positive version.
			if (clientVersion <= 0) {
				clientVersion = 1;
			}
			// The agreed version is the lower of the client's and this.level; a client sending 6
			// against a level of 3 gets 3. The handlers below use headerVersion to decide packet
			// layout.
			this.headerVersion = Math.Min(clientVersion, this.level);
			await this.GetSession().SendMessageAsync("Negotiated SFTP protocol draft version: " + this.headerVersion.ToString()).ConfigureAwait(false);
			packet = FileHelpers.CreateRequest(2);
			packet.WriteInt(this.headerVersion);
			if (this.headerVersion > 3) {
				packet.WriteString("newline");
				packet.WriteString(StringHelper.GetString(this.newLineBytes));
			}
			await this.SendRequestIdAsync(packet).ConfigureAwait(false);
		}

		private async Task HandleRemoveAsync(Packet packet) {
			int requestId = packet.ReadInt32();
			string path = packet.ReadString("UTF-8");
			// The one-element array lets the async call return a status code; when fileItem is
			// null it stays 0, and that 0 is what the response carries.
			int[] results = new int[1];
			if (this.fileItem != null) {
				await this.fileItem.RemoveFileAsync(path, results, this.GetSessionCancellationToken()).ConfigureAwait(false);
			}
			await this.WaitForResponseAsync(requestId, results[0]).ConfigureAwait(false);
		}

		private async Task HandleRemoveDirectoryAsync(Packet packet) {
			int requestId = packet.ReadInt32();
			string path = packet.ReadString("UTF-8");
			int[] results = new int[1];
			if (this.fileItem != null) {
				await this.fileItem.RemoveDirectoryAsync(path, results, this.GetSessionCancellationToken()).ConfigureAwait(false);
			}
			await this.WaitForResponseAsync(requestId, results[0]).ConfigureAwait(false);
		}

		private async Task HandleRenameAsync(Packet packet) {
			int requestId = packet.ReadInt32();
			string oldPath = packet.ReadString("UTF-8");
			string newPath = packet.ReadString("UTF-8");
			int flags = 0;
			// The rename flags field is read only when the agreed version is above 4, because
			// earlier versions send no flags after the two paths.
			if (this.headerVersion > 4) {
				flags = packet.ReadInt32();
			}
			int[] results = new int[1];
			if (this.fileItem != null) {
				await this.fileItem.RenameAsync(oldPath, newPath, flags, results, this.GetSessionCancellationToken()).ConfigureAwait(false);
			}
			await this.WaitForResponseAsync(requestId, results[0]).ConfigureAwait(false);
		}

		private async Task HandleSetAttributesAsync(Packet packet) {
			int requestId = packet.ReadInt32();
			string path = packet.ReadString("UTF-8");
			// The TypeTen check is made before the attribute record is built from the same packet,
			// and the record is parsed to match the agreed headerVersion.
			bool isTypeTen = this.ReadFirstByte(packet) == TypeTen;
			FileInfoRecord attributes = new FileInfoRecord(packet, this.headerVersion);
			int[] results = new int[1];
			if (this.fileItem != null) {
				await this.fileItem.SetStatAsync(path, isTypeTen, attributes, results, this.GetSessionCancellationToken()).ConfigureAwait(false);
			}
			await this.WaitForResponseAsync(requestId, results[0]).ConfigureAwait(false);
		}

		private async Task OpenRemoteDirectoryAsync(TransferState transfer) {
			try {
				// Phase 0 sends the request once and queues its id as a pending ack, then moves to
				// phase 2 in the same call so a reply already queued can be consumed at once.
				if (transfer.Phase == 0) {
					Packet request = FileHelpers.CreateRequest(TypeEleven);
					request.WriteString(transfer.Host, this.GetFileNameEncoding());
					int requestId = await this.SendRequestIdAsync(request).ConfigureAwait(false);
					transfer.AddAck(requestId);
					transfer.Phase = 2;
				}
				if (transfer.Phase == 2) {
					// With no reply queued, the call only waits for session data and returns still
					// in phase 2; a later call consumes the reply.
					if (transfer.PacketCount() == 0) {
						await this.GetSession().WaitForDataAsync().ConfigureAwait(false);
					}
					else {
						int ackId = transfer.PeekAck();
						Packet reply = transfer.PeekPacket();
						await this.SendWithLabelAsync(reply, 102, 0, ackId, "Open remote directory").ConfigureAwait(false);
						this.payload = reply.ReadBlob();
						// The ack and its packet are removed together so the two queues stay
						// paired for the next reply.
						transfer.RemoveAck();
						transfer.DequeuePacket();
						transfer.Phase = TypeEleven;
					}
				}
			}
			catch (Exception ex) {
				// Other exceptions are wrapped so PendingError always holds an SshException whose
				// code and message feed the error event.
				if (ex is SshException sshError) {
					transfer.PendingError = sshError;
				}
				else {
					transfer.PendingError = new SshException(ex);
				}
				await this.encodingSettings.FireErrorAsync(transfer.FileName, transfer.PendingError.GetCode(), transfer.PendingError.GetMessage(), transfer.LocalPath, transfer.RemotePath, this.GetSessionCancellationToken()).ConfigureAwait(false);
				// Moving to TypeEleven after an error lets the shared finish step below end the
				// transfer as on success.
				transfer.Phase = TypeEleven;
			}
			// TypeEleven becomes ModeMaximum and the transfer leaves the task list, so any later
			// call skips every phase.
			if (transfer.Phase == TypeEleven) {
				transfer.Phase = ModeMaximum;
				this.RemoveTask(transfer);
			}
		}

		private async Task OpenRemoteFileAsync(TransferState transfer) {
			try {
				if (transfer.Phase == 0) {
					Packet request = FileHelpers.CreateOpenRequest(transfer.Host, transfer.RemotePath, transfer.Resume ? 4 : 3, 0L, this.status, transfer.Window, transfer.Verbose, transfer.Append, "\\", this.GetSession().GetCharset());
					int requestId = await this.SendRequestIdAsync(request).ConfigureAwait(false);
					transfer.AddAck(requestId);
					transfer.Phase = 2;
				}
				if (transfer.Phase == 2) {
					if (transfer.PacketCount() == 0) {
						await this.GetSession().WaitForDataAsync().ConfigureAwait(false);
					}
					else {
						int ackId = transfer.PeekAck();
						Packet reply = transfer.PeekPacket();
						await this.SendWithLabelAsync(reply, 102, 0, ackId, "Open remote file").ConfigureAwait(false);
						// The reply blob is kept on the transfer itself, whereas the directory
						// open stores its blob in the session-wide payload field.
						transfer.Iv = reply.ReadBlob();
						transfer.RemoveAck();
						transfer.DequeuePacket();
						transfer.Phase = TypeEleven;
					}
				}
			}
			catch (Exception ex) {
				if (ex is SshException sshError) {
					transfer.PendingError = sshError;
				}
				else {
					transfer.PendingError = new SshException(ex);
				}
				await this.encodingSettings.FireErrorAsync(transfer.FileName, transfer.PendingError.GetCode(), transfer.PendingError.GetMessage(), transfer.LocalPath, transfer.RemotePath, this.GetSessionCancellationToken()).ConfigureAwait(false);
				transfer.Phase = TypeEleven;
			}
			if (transfer.Phase == TypeEleven) {
				transfer.Phase = ModeMaximum;
				this.RemoveTask(transfer);
			}
		}
	}
}
