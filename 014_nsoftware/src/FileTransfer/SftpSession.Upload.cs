/*
 * Runs an upload as a step machine whose position lives in transfer.Step, so a single transfer
 * advances across many UploadAsync calls. Step 0 opens the source stream; ContinueUploadAsync then
 * stats the remote file (mode 5 only), opens it, pipelines write requests, closes it and
 * optionally sets attributes. Whenever it needs a server reply that has not arrived, it waits once
 * and returns, and the next call resumes at the same step. Any exception is stored in
 * transfer.Error and moves the transfer to TypeEleven, where the stream is closed, end and result
 * events fire and the task is removed.
 */
using System;
using System.IO;
using System.Threading.Tasks;
namespace FileTransfer {
	internal partial class SftpSession : UploadSession {
		private async Task OpenUploadStreamAsync(TransferState transfer) {
			// Single-element arrays act as out parameters; OpenForUpload writes the local file
			// length into fileLength[0].
			long[] fileLength = new long[] {0};
			CertificateModel.LocalFileStream localStream = null;
			try {
				if(transfer.UploadStream == null) {
					localStream = TransferRequest.OpenForUpload(transfer.LocalFile, fileLength, transfer.StartByte);
				}
			}
			catch(SshException ex) {
				if(localStream != null) {
					try {
						localStream.Close();
					}
					catch(IOException) {
					}
				}
				throw(ex);
			}
			// Writes start at StartByte; in mode 5 this is replaced by the remote file size once
			// the file is open.
			transfer.RemoteOffset = transfer.StartByte;
			// Mode 4 goes straight to opening the remote file, while mode 5 first stats it to
			// learn its size; other modes leave Step unchanged.
			if(transfer.Mode == 4) {
				transfer.Step = 3;
			}
			else if(transfer.Mode == 5) {
				transfer.Step = 1;
			}
			try {
				if(transfer.UploadStream != null) {
					try {
						if(transfer.StartByte > 0L) {
							transfer.UploadStream.Skip(transfer.StartByte);
						}
					}
					catch(IOException) {
						await encodingSettings.ReportErrorAsync(305, "Failed to skip '" + transfer.StartByte.ToString() + "' bytes for upload stream.", GetContext()).ConfigureAwait(false);
					}
					// A caller-supplied stream is closed at the end only if
					// encodingSettings.IsReady() is true, whereas a stream opened here is always
					// closed (see below).
					transfer.CloseStreamWhenDone = encodingSettings.IsReady();
					try {
						// For mode 4 the remaining stream length is added to StartByte so progress
						// counts from the file start. If the length can't be read, TotalBytes
						// keeps its previous value.
						transfer.TotalBytes = transfer.UploadStream.GetLength() + (transfer.Mode == 4 ? transfer.StartByte : 0L);
					}
					catch(Exception) {
					}
				}
				else {
					transfer.UploadStream = localStream;
					transfer.CloseStreamWhenDone = true;
					// Example: a 1000-byte file with StartByte 300 gives TotalBytes 1000 in mode 4
					// (BytesTransferred then starts at 300) and 700 in any other mode.
					transfer.TotalBytes = fileLength[0] - (transfer.Mode == 4 ? 0L : transfer.StartByte);
				}
				if(transfer.Mode == 4) {
					transfer.BytesTransferred = transfer.StartByte;
				}
			}
			catch(SshException operationError) {
				try {
					await transfer.CloseStreamAsync().ConfigureAwait(false);
				}
				catch(SshException) {
				}
				throw(operationError);
			}
			string[] startText = new string[] {""};
			await encodingSettings.FireStartTransferAsync(transfer.ConnectionId, 0, transfer.LocalFile, transfer.RemoteFile, transfer.Host, startText, GetContext()).ConfigureAwait(false);
		}
		private async Task ContinueUploadAsync(TransferState transfer) {
			Packet handle;
			if(transfer.Step == 1) {
				string remoteName = transfer.RemoteFile;
				// Names that don't begin with the backslash root after ConvertBackslashRoot are
				// combined through JoinPathForHost before the stat request.
				if(!remoteName.StartsWith(FileHelpers.ConvertBackslashRoot(transfer.WindowsPaths, "\\"), StringComparison.Ordinal)) {
					remoteName = FileHelpers.JoinPathForHost(transfer.WindowsPaths, transfer.Host, transfer.RemoteFile);
				}
				Packet request = FileHelpers.CreateRequest(17);
				request.WriteString(remoteName, GetSession().GetEncoding());
				if(status >= 4) {
					request.WriteInt(65535);
				}
				int statRequestId = await SendRequestIdAsync(request).ConfigureAwait(false);
				transfer.AddRequest(statRequestId);
				transfer.Step = 2;
			}
			if(transfer.Step == 2) {
				// Each wait step has the same shape: with no reply queued it waits once and
				// returns, leaving Step unchanged so the next call retries here.
				if(transfer.AvailableReplies() == 0) {
					await GetSession().WaitForReplyAsync().ConfigureAwait(false);
					return;
				}
				int statReplyId = transfer.TakeReplyId();
				handle = transfer.TakeReply();
				// A failed stat is ignored and RemoteInfo stays null, so mode 5 then keeps writing
				// from StartByte.
				try {
					await SendWithLabelAsync(handle, 105, 0, statReplyId, "Get file properties").ConfigureAwait(false);
					transfer.RemoteInfo = new FileInfoRecord(handle, status);
				}
				catch(SshException) {
				}
				transfer.RemoveReply();
				transfer.ResetReplyState();
				transfer.Step = 3;
			}
			if(transfer.Step == 3) {
				Packet openRequest = FileHelpers.CreateOpenRequest(transfer.Host, transfer.RemoteFile, transfer.Mode, transfer.StartByte, status, transfer.Window, transfer.Verbose, transfer.WindowsPaths, "\\", GetSession().GetEncoding());
				int openRequestId = await SendRequestIdAsync(openRequest).ConfigureAwait(false);
				transfer.AddRequest(openRequestId);
				transfer.Step = 4;
			}
			if(transfer.Step == 4) {
				if(transfer.AvailableReplies() == 0) {
					await GetSession().WaitForReplyAsync().ConfigureAwait(false);
					return;
				}
				int openReplyId = transfer.TakeReplyId();
				handle = transfer.TakeReply();
				await SendWithLabelAsync(handle, 102, 0, openReplyId, "Open remote file").ConfigureAwait(false);
				// The handle bytes from the open reply identify the file in every later write and
				// in the close request.
				transfer.Handle = handle.ReadBytes();
				if(transfer.Mode == 5 && transfer.RemoteInfo != null) {
					transfer.RemoteOffset = transfer.RemoteInfo.FileSize;
				}
				connectionTimeoutTicks = 0L;
				transfer.RemoveReply();
				transfer.ResetReplyState();
				transfer.Step = 5;
			}
			while(transfer.Step == 5 || transfer.Step == 6) {
				if(transfer.Step == 5) {
					// Keeps up to MaxOutstanding write requests in flight before it stops to
					// collect replies.
					while(transfer.OutstandingCount() < transfer.MaxOutstanding) {
						if(transfer.TextMode && transfer.TextConverter == null) {
							transfer.TextConverter = new ChunkInfo().Create(transfer.TextEncoding);
						}
						// Each chunk gets a fresh buffer, and the last one filled is what the
						// transfer event receives.
						transfer.Buffer = new Byte[transfer.BufferSize];
						try {
							int count = await transfer.UploadStream.ReadAsync(transfer.Buffer, 0, transfer.Buffer.Length).ConfigureAwait(false);
							// At end of input a text converter gets an empty chunk to flush; if
							// that yields data the loop goes round again. Otherwise the transfer
							// closes at once when nothing is outstanding, or first drains the
							// remaining replies.
							if(count <= 0) {
								if(transfer.TextMode && transfer.TextConverter.Append(ChunkInfo.Empty()) > 0) {
									continue;
								}
								else if(transfer.OutstandingCount() == 0) {
									transfer.Step = 7;
									break;
								}
								else {
									transfer.Step = 6;
									break;
								}
							}
							// The line-ending state is carried across chunks so an end-of-line
							// sequence split between two reads is handled consistently.
							int[] lineState = new int[] {transfer.LineState};
							Packet writeRequest = FileHelpers.CreateWriteRequest(transfer.Handle, transfer.RemoteOffset, transfer.Buffer, 0, count, transfer.Window, transfer.EolMode, transfer.EolChars, lineState);
							transfer.LineState = lineState[0];
							int writeRequestId = await SendRequestIdAsync(writeRequest).ConfigureAwait(false);
							transfer.AddRequest(writeRequestId);
							// Offset and progress advance by the bytes read from the source, not
							// by the size of the encoded request.
							transfer.RemoteOffset += count;
							transfer.BytesTransferred += count;
						}
						catch(IOException e) {
							throw new SshException(305, "Cannot read LocalFile: " + SshException.Describe(e));
						}
					}
					// The window is full, so switch to collecting replies.
					if(transfer.Step == 5) {
						transfer.Step = 6;
					}
				}
				if(transfer.Step == 6) {
					if(transfer.AvailableReplies() == 0) {
						await GetSession().WaitForReplyAsync().ConfigureAwait(false);
						return;
					}
					int writeReplyId = transfer.TakeReplyId();
					Packet writeReply = transfer.TakeReply();
					await SendWithLabelAsync(writeReply, 101, 0, writeReplyId, "Write remote file").ConfigureAwait(false);
					transfer.RemoveReply();
					transfer.ResetReplyState();
					// Example: 350 of 1000 bytes gives 35. Text mode or an unknown total reports
					// -1, because converted sizes don't match the source length.
					int percent = (transfer.TotalBytes != 0L) && !transfer.TextMode ? (int)(((double)(transfer.BytesTransferred)/(double)(transfer.TotalBytes))*100) : (-1);
					bool[] flags = new bool[] {false};
					await encodingSettings.FireTransferAsync(transfer.ConnectionId, 0, transfer.LocalFile, transfer.RemoteFile, transfer.Host, transfer.BytesTransferred, percent, transfer.Buffer, flags, GetContext()).ConfigureAwait(false);
					if(transfer.TextMode) {
						transfer.TextConverter = new ChunkInfo().Create(transfer.TextEncoding);
					}
					// No further reads happen until every outstanding write has been acknowledged,
					// so each refill of the window starts from zero in flight.
					if(transfer.OutstandingCount() != 0) {
						return;
					}
					// The write phase ends when an event handler sets flags[0], or when a binary
					// transfer reaches TotalBytes. Otherwise reading resumes.
					if(flags[0] || ((transfer.BytesTransferred == transfer.TotalBytes) && !transfer.TextMode)) {
						transfer.Step = 7;
					}
					else {
						transfer.Step = 5;
					}
				}
			}
			if(transfer.Step == 7) {
				Packet closeRequest = FileHelpers.CreateRequest(4);
				closeRequest.WriteBytes(transfer.Handle);
				int closeRequestId = await SendRequestIdAsync(closeRequest).ConfigureAwait(false);
				transfer.AddRequest(closeRequestId);
				transfer.Step = 8;
			}
			if(transfer.Step == 8) {
				if(transfer.AvailableReplies() == 0) {
					await GetSession().WaitForReplyAsync().ConfigureAwait(false);
					return;
				}
				int closeReplyId = transfer.TakeReplyId();
				handle = transfer.TakeReply();
				await SendWithLabelAsync(handle, 101, 0, closeReplyId, "Close file handle").ConfigureAwait(false);
				transfer.RemoveReply();
				transfer.ResetReplyState();
				// The handle is cleared once the close reply is consumed, since it is no longer
				// valid for requests.
				transfer.Handle = null;
				if(ReadFirstByte(handle) != 101) {
					return;
				}
				// Without ApplyAttributes the transfer finishes here and skips the attribute
				// steps.
				if(transfer.ApplyAttributes) {
					transfer.Step = 9;
				}
				else {
					transfer.Step = TypeEleven;
					return;
				}
			}
			if(transfer.Step == 9) {
				// The packet returned by ReceiveReplyAsync is sent as the request whose reply is
				// labelled "Set file properties".
				Packet attributesRequest = await ReceiveReplyAsync(transfer).ConfigureAwait(false);
				int attributesRequestId = await SendRequestIdAsync(attributesRequest).ConfigureAwait(false);
				transfer.AddRequest(attributesRequestId);
				transfer.Step = TypeTen;
			}
			if(transfer.Step == TypeTen) {
				if(transfer.AvailableReplies() == 0) {
					await GetSession().WaitForReplyAsync().ConfigureAwait(false);
					return;
				}
				int attributesReplyId = transfer.TakeReplyId();
				Packet attributesReply = transfer.TakeReply();
				await SendWithLabelAsync(attributesReply, 101, 0, attributesReplyId, "Set file properties").ConfigureAwait(false);
				transfer.RemoveReply();
				transfer.ResetReplyState();
				transfer.Step = TypeEleven;
			}
		}
		/// <summary>
		/// Entry point, called repeatedly for the same transfer; each call does at most one wait's
		/// worth of work.
		/// </summary>
		internal async Task UploadAsync(TransferState transfer) {
			try {
				// An error stored earlier is rethrown so the catch below reports it and finishes
				// the transfer.
				if(transfer.Error != null) {
					throw transfer.Error;
				}
				int step = transfer.Step;
				if(step == 0) {
					await OpenUploadStreamAsync(transfer).ConfigureAwait(false);
				}
				else if(step >= 1 && step <= TypeTen) {
					await ContinueUploadAsync(transfer).ConfigureAwait(false);
				}
			}
			catch(Exception ex) {
				// Non-SSH exceptions are wrapped so that Error always exposes a code and message
				// for the events.
				if(ex is SshException) {
					transfer.Error = (SshException)ex;
				}
				else {
					transfer.Error = new SshException(ex);
				}
				await encodingSettings.FireErrorAsync(transfer.ConnectionId, transfer.Error.GetCode(), transfer.Error.GetMessage(), transfer.LocalFile, transfer.RemoteFile, GetContext()).ConfigureAwait(false);
				// Every failure jumps to the final step, so the stream is still closed and the end
				// events still fire.
				transfer.Step = TypeEleven;
			}
			if(transfer.Step == TypeEleven) {
				await transfer.CloseStreamAsync().ConfigureAwait(false);
				await encodingSettings.FireEndTransferAsync(transfer.ConnectionId, 0, transfer.LocalFile, transfer.RemoteFile, transfer.Host, GetContext()).ConfigureAwait(false);
				// Result events fire only for a non-blank ConnectionId; code 0 and an empty
				// message mean success.
				if(!StringHelper.IsBlank(transfer.ConnectionId)) {
					int code = transfer.Error == null ? 0 : transfer.Error.GetCode();
					string message = transfer.Error == null ? "" : transfer.Error.GetMessage();
					if(transfer.Mode == 5) {
						await encodingSettings.FireAppendResultAsync(transfer.ConnectionId, code, message, transfer.LocalFile, transfer.RemoteFile, transfer.Host, GetContext()).ConfigureAwait(false);
					}
					if(transfer.Mode == 4) {
						await encodingSettings.FireResumeResultAsync(transfer.ConnectionId, code, message, transfer.LocalFile, transfer.RemoteFile, transfer.Host, GetContext()).ConfigureAwait(false);
					}
				}
				// ModeMaximum lies past every handled step, so later calls do nothing for this
				// transfer.
				transfer.Step = ModeMaximum;
				RemoveTask(transfer);
			}
		}
	}
}
