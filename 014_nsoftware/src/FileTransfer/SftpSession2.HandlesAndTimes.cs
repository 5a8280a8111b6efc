/*
 * Builds and sends SFTP requests that set remote file times, compare a remote file's hash with the
 * local file, close handles and finish pending transfers. Outgoing data goes either to the open
 * entry or to WriteBytesAsync, depending on isRemoteMode. Request-order bookkeeping in
 * requestBuffer is kept across closing transfers.
 */
using System;
using System.Threading.Tasks;
using CertificateModel;

namespace FileTransfer
{
	internal partial class SftpSession2 : SshSession3, ISftpRequestSender {

		/// <summary>
		/// Builds the request from the local file's change, write and access times but does not
		/// send it. On failure the error is reported and the returned packet may be null or partly
		/// filled.
		/// </summary>
		public async Task<Packet> SetRemoteFileTimesAsync(TransferRequest transfer) {
			Packet packet = null;
			try {
				string path = FileHelpers.JoinPathForHost(isWriteEnabled, directorySeparator, transfer.GetLocalFile());
				packet = FileHelpers.CreateRequest(9);
				packet.AddPath(path, GetCharset());
				FileInfoRecord info = new FileInfoRecord();
				FilePath file = new FilePath(transfer.GetFilePath());
				info.SetFields(56);
				info.SetChangeTime(file.GetChangeTime());
				info.SetModifiedTime(file.GetLastWriteTime());
				info.SetAccessTime(file.GetLastAccessTime());
				info.Write(packet, RequestCounter);
			} catch (Exception ex) {
				await OnErrorWithTokenAsync(1100, "Failed to set remote file times. (" + SshException.Describe(ex) + ")", GetCancellationToken()).ConfigureAwait(false);
			}
			return packet;
		}

		public async Task CheckRemoteHashAsync() {
			TransferRequest transfer = null;
			try {
				// The finally block passes this entry's buffer to AppendAsync even when the hash
				// check throws.
				transfer = await CreateEntryAsync(localDirectory, bytesDone).ConfigureAwait(false);
				Packet packet = FileHelpers.CreateRequest(200);
				packet.AddString("check-file-handle");
				packet.AddBytes(transfer.GetBuffer());
				packet.AddString(LicenseChecker.IsFipsMode ? HashAlgorithmListNoMd5 : HashAlgorithmList);
				packet.AddLong(0L);
				packet.AddLong(0L);
				packet.AddInt(0);
				Packet response = await ReadBlockAsync(packet, 201, 0, "Check file hash").ConfigureAwait(false);
				string algorithm = response.ReadString();
				byte[] data2 = response.ReadBytes(response.ReadInt());

				ByteAccumulator hdata = new ByteAccumulator();
				try {
					// Any failure while hashing the local file is ignored, so the comparison below
					// runs on whatever was appended.
					long dsize = new FilePath(currentFileName).Length;
					hdata.Append(await FileHelpers.ComputeFileHashAsync(currentFileName, 0L, dsize, algorithm).ConfigureAwait(false));
				} catch(Exception) {}
				// A result counts as a match only when the length and every byte agree; anything
				// else throws 1109.
				if(hdata.GetLength() == data2.Length) {
					bool match = true;
					for(int i = 0; i < data2.Length; i++) {
						if(hdata.ByteAt(i) != data2[i]) {
							match = false;
							break;
						}
					}
					if(match) {
						return;
					}
				}
				throw new SshException(1109, "Hashes do not match. The remote file is different from the localfile.");
			} finally {
				if (transfer != null) {
					await AppendAsync(transfer.GetBuffer()).ConfigureAwait(false);
				}
			}
		}

		public async Task CheckPendingAsync() {
			// Events are processed only after version negotiation, and a pause found then aborts
			// with 301.
			if(isVersionNegotiated) {
				await CollectionHelper.ProcessEventsAsync(channel, 0).ConfigureAwait(false);
				if(isPaused) {
					throw new SshException(301, "Interrupted.");
				}
			}
		}

		private async Task CloseTransfersAsync(AlgorithmList items) {
			// Finds the smallest first pending part not above requestId. For example, with
			// requestId 10 and first pending parts 7 and 4, lowest ends as 4.
			int lowest = requestId;
			bool found = false;
			for (int i = 0; i < items.Count; i++) {
				TransferRequest request = (TransferRequest)items[i];
				if (request.PendingParts.Count() > 0 && request.PendingParts.GetFirst() <= lowest) {
					lowest = request.PendingParts.GetFirst();
					found = true;
				}
			}
			if (found) {
				if (requestBuffer.IsMarked()) {
					requestBuffer.Mark(lowest, requestId);
				} else {
					requestBuffer.Restore(requestId);
				}
			}
			try {
				for (int i = 0; i < items.Count; i++) {
					TransferRequest item = (TransferRequest)items[i];
					if (!item.IsDone()) {
						await item.CloseAsync().ConfigureAwait(false);
					}
					// A buffer is appended only if it is non-empty, the session is connected and
					// the pending state is below 7.
					if (item.GetBuffer() != null && item.GetBuffer().Length != 0 && IsConnected() && item.PendingParts.GetState() < 7) {
						await AppendAsync(item.GetBuffer()).ConfigureAwait(false);
					}
				}
			} finally {
				// When no mark is set, the request id is always restored, even if closing an item
				// threw.
				if (!requestBuffer.IsMarked()) {
					requestBuffer.Restore(requestId);
				}
			}
		}

		private async Task CloseHandleAsync(byte[] handle) {
			if (!IsConnected()) {
				return;
			}
			// An empty handle has nothing to close remotely, so no request is sent.
			if (ByteAccumulator.AreEqual(handle, LicenseChecker.EmptyBytes)) {
				return;
			}
			Packet packet = FileHelpers.CreateRequest(4);
			packet.AddBytes(handle);
			await ReadBlockAsync(packet, 101, 0, "Close file handle(" + StringHelper.ToHex(handle) + ")").ConfigureAwait(false);
		}

		private async Task CommitAsync() {
			if (isRemoteMode) {
				await entry.CloseDirectoryAsync().ConfigureAwait(false);
				return;
			}
			// Flushes the held bytes and then clears them, so a second commit writes nothing new.
			await WriteBytesAsync(emptyBytes).ConfigureAwait(false);
			emptyBytes = LicenseChecker.EmptyBytes;
		}

		private async Task SendDataAsync(byte[] data) {
			if (isRemoteMode) {
				await entry.WriteAsync(data).ConfigureAwait(false);
				return;
			}
			await WriteBytesAsync(data).ConfigureAwait(false);
		}
	}
}
