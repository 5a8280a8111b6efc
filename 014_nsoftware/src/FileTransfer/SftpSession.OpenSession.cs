using System.Threading.Tasks;
using System.Threading;

namespace FileTransfer {
	internal partial class SftpSession : UploadSession {
		/// <summary>
		/// Starts the session, or returns the cached file name when requested.
		/// </summary>
		/// <param name="forceRefresh">Selects the mode of the new state.</param>
		/// <param name="hasCachedResult">Returns the state's file name without starting the session.</param>
		/// <exclude/>
		public async Task<string> OpenSessionAsync(bool forceRefresh, bool hasCachedResult) {
			TransferState state;
			state = CreateState(forceRefresh ? 4 : 5);

			// The state is created before this check, so a cached request still builds one.
			if (hasCachedResult) {
				return state.FileName;
			}

			await StartSessionAsync(state).ConfigureAwait(false);
			return "";
		}

		/// <summary>
		/// Queues an upload request and waits until it has finished.
		/// </summary>
		/// <exclude/>
		public async Task BeginWriteAsync(string address, string key, long messageId, int flags, byte[] payload) {
			TransferState state;

			state = QueueUploadRequest(address, key, messageId, flags, payload);

			try {
				// Each pass checks cancellation, disposal and connection before awaiting
				// FinalizeAsync, so the loop exits by exception as soon as any of them fails.
				while (state.Phase != ModeMaximum) {
					CancellationToken token = GetCancellationToken();
					if (token.IsCancellationRequested) {
						throw new TaskCanceledException("Task canceled.");
					}

					if (IsDisposed()) {
						throw new SshException("Channel is closed.");
					}

					if (!GetSession().IsConnected()) {
						throw new SshException("Connection disconnected.");
					}

					await FinalizeAsync().ConfigureAwait(false);
				}
			} catch (TaskCanceledException) {
				// A cancellation drops the queued request as well.
				RemoveTask(state);
				throw;
			} catch (SshException ex) {
				// SSH failures drop the queued request.
				RemoveTask(state);
				throw ex;
			} finally {
				// Runs on success, cancellation and failure alike, so the cached entry keyed by
				// address plus key is always released.
				ReleaseCacheReference(address + key, false);
			}
		}
	}
}
