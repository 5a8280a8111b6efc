/*
 * Copies a file within the session by one of three routes: a single server-side "copy-file"
 * request, a server-side "copy-data" request over two opened handles, or a client-driven loop that
 * moves the data chunk by chunk through a buffer. CopyFileAsync picks the route. For the
 * server-side routes it stores the joined path in serverSoftware and resets the offset fields
 * before calling ReadStatusAsync. CopyRemoteFileAsync and CopyRemoteDataAsync read serverSoftware,
 * localDirectory and those offsets to build their requests. The chunked and handle-based routines
 * record any failure, run their cleanup calls anyway, and only then rethrow it.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;

namespace FileTransfer {

	#region Class SftpSession2
	internal partial class SftpSession2 : SshSession3, ISftpRequestSender {

		#region File copying
		/// <summary>
		/// Reads ticks bytes through WriteChunkAsync and passes each chunk to UploadChunkAsync at
		/// the same offset, so source and destination stay aligned.
		/// </summary>
		public async Task UploadFileAsync(string localPath, string destinationDirectory, string remotePath, string destinationName, long ticks) {
			byte[] buffer = new byte[maxPacketSize];
			long offset = 0;

			object caughtException = null;
			try {
				while (offset < ticks) {
					// Each chunk is capped by the buffer and by what remains; with a 32768-byte
					// buffer and ticks 70000, counts run 32768, 32768, then 4464.
					int count = (int)Math.Min(buffer.Length, ticks - offset);

					int bytesRead = await WriteChunkAsync(localPath, remotePath, offset, count, buffer).ConfigureAwait(false);
					// A zero or negative count means the source ended before ticks bytes arrived,
					// so the copy is aborted rather than looping forever.
					if (bytesRead <= 0)
						throw new SshException(1103, "CopyFile failed: Unexpected end of source file.");

					await UploadChunkAsync(destinationDirectory, destinationName, offset, bytesRead, buffer).ConfigureAwait(false);

					offset += bytesRead;
				}

				FileInfoRecord progress = new FileInfoRecord();
				progress.SetFileSize(ticks);
				progress.SetFields(1);
				await NegotiateAsync().ConfigureAwait(false);
			}
			catch (Exception e) {
				caughtException = e;
			}

			// Both cleanup calls run after success or failure, each on the concatenated directory
			// and name.
			await SymlinkAsync(localPath + remotePath).ConfigureAwait(false);
			await SymlinkAsync(destinationDirectory + destinationName).ConfigureAwait(false);

			// Rethrowing through ExceptionDispatchInfo keeps the original stack trace after the
			// cleanup awaits have run.
			if (caughtException != null)
				ExceptionDispatchInfo.Capture((Exception)caughtException).Throw();
		}

		public async Task CopyFileAsync(string sourceFile, string sourcePath, string destinationFile, string destinationPath, bool restoreAttributes) {
			string resolvedPath = FileHelpers.JoinPathForHost(isWriteEnabled, sourcePath, destinationPath);
			// The copy is rejected only when both file/path pairs are equal.
			if (sourceFile.Equals(sourcePath) && destinationFile.Equals(destinationPath))
				throw new SshException(1103, "SourcePath and DestinationPath refer to the same file.");

			await StatAsync(sourceFile).ConfigureAwait(false);
			SetLocalDirectory(destinationFile);

			// The server-side copy returns early, so restoreAttributes is never applied on this
			// branch.
			if (SupportsCopyFile()) {
				serverSoftware = resolvedPath;
				await ReadStatusAsync(27).ConfigureAwait(false);
				return;
			}
			else if (GetCurrentFolder() == null) {
				await SaveChangesAsync().ConfigureAwait(false);
			}

			FileInfoRecord sourceMetadata = GetCurrentFolder();
			if (sourceMetadata == null) throw new SshException(1103, "CopyFile failed: Cannot query source file attributes.");

			long size = sourceMetadata.GetFileSize();
			// An empty source needs no data transfer, so no chunk loop or copy-data request is
			// sent.
			if (size == 0) {
				await StatAsync(sourcePath).ConfigureAwait(false);
				await RemoveDirectoryAsync(destinationPath).ConfigureAwait(false);
			}
			else if (SupportsCopyData()) {
				// The copy-data request reads bytesDone, localSize and localOffsetStart, so all
				// three are zeroed to start the transfer at offset 0.
				serverSoftware = resolvedPath;
				SetBytesDone(0);
				localSize = 0;
				localOffsetStart = 0;
				await ReadStatusAsync(28).ConfigureAwait(false);
			}
			else {
				// Fallback path: the size from the source metadata becomes the ticks limit of the
				// chunk loop.
				await UploadFileAsync(sourceFile, destinationFile, sourcePath, destinationPath, size).ConfigureAwait(false);
			}

			if (restoreAttributes) {
				// Reapplies the metadata captured from the source to the destination path.
				await StatAsync(sourcePath).ConfigureAwait(false);
				SetLocalDirectory(destinationPath);
				SetCurrentFolder(sourceMetadata);
				await NegotiateAsync().ConfigureAwait(false);
			}
		}

		public async Task CopyRemoteFileAsync() {
			string sourcePath = localDirectory;
			// Paths not already starting at the root separator are prefixed with
			// directorySeparator; the same rule is applied to the destination.
			if (!sourcePath.StartsWith(FileHelpers.ConvertBackslashRoot(isWriteEnabled, LicenseChecker.PathSeparator), StringComparison.Ordinal))
				sourcePath = FileHelpers.JoinPathForHost(isWriteEnabled, directorySeparator, localDirectory);
			string destinationPath = serverSoftware;
			if (!destinationPath.StartsWith(FileHelpers.ConvertBackslashRoot(isWriteEnabled, LicenseChecker.PathSeparator), StringComparison.Ordinal))
				destinationPath = FileHelpers.JoinPathForHost(isWriteEnabled, directorySeparator, serverSoftware);

			// Builds a request of type 200 carrying the name "copy-file", both paths and isTracing
			// as the trailing boolean.
			Packet request = FileHelpers.CreateRequest(200);
			request.AppendString("copy-file");
			request.AppendString(sourcePath);
			request.AppendString(destinationPath);
			request.AppendBoolean(isTracing);

			await ReadBlockAsync(request, 101, 0, "Copy remote file").ConfigureAwait(false);
		}

		public async Task CopyRemoteDataAsync() {
			TransferRequest sourceHandle = null;
			TransferRequest destinationHandle = null;

			object capturedException = null;
			try {
				string sourcePath = localDirectory;
				if (!sourcePath.StartsWith(FileHelpers.ConvertBackslashRoot(isWriteEnabled, LicenseChecker.PathSeparator), StringComparison.Ordinal))
					sourcePath = FileHelpers.JoinPathForHost(isWriteEnabled, directorySeparator, localDirectory);

				try {
					// connectionState is 3 while the source is opened and 4 for the destination;
					// each finally block resets it to 28 even if the open throws.
					connectionState = 3;
					sourceHandle = await CreateEntryAsync(sourcePath, 0).ConfigureAwait(false);
				}
				finally {
					connectionState = 28;
				}

				string destinationPath = serverSoftware;
				if (!destinationPath.StartsWith(FileHelpers.ConvertBackslashRoot(isWriteEnabled, LicenseChecker.PathSeparator), StringComparison.Ordinal))
					destinationPath = FileHelpers.JoinPathForHost(isWriteEnabled, directorySeparator, serverSoftware);

				try {
					connectionState = 4;
					destinationHandle = await CreateEntryAsync(destinationPath, localOffsetStart).ConfigureAwait(false);
				}
				finally {
					connectionState = 28;
				}

				// Request layout: source handle, read offset bytesDone, length localSize,
				// destination handle, write offset localOffsetStart.
				Packet request = FileHelpers.CreateRequest(200);
				request.AppendString("copy-data");
				request.AppendBytes(sourceHandle.GetBuffer());
				request.AppendInt64(bytesDone);
				request.AppendInt64(localSize);
				request.AppendBytes(destinationHandle.GetBuffer());
				request.AppendInt64(localOffsetStart);
				await ReadBlockAsync(request, 101, 0, "Copy remote data").ConfigureAwait(false);
			}
			catch (Exception e) {
				capturedException = e;
			}

			// Only handles that were actually opened are passed to WriteBytesAsync, so a failed
			// open skips its cleanup.
			if (sourceHandle != null)
				await WriteBytesAsync(sourceHandle.GetBuffer()).ConfigureAwait(false);
			if (destinationHandle != null)
				await WriteBytesAsync(destinationHandle.GetBuffer()).ConfigureAwait(false);

			if (capturedException != null)
				ExceptionDispatchInfo.Capture((Exception)capturedException).Throw();
		}
		#endregion

	}
	#endregion

}
