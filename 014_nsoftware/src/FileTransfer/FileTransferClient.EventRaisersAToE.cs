/*
 * Private async helpers that pass client events on to errorReporter, and skip the report when
 * errorReporter is null. The append, create, delete, download and execute completion helpers first
 * remove the file name from operations, so the entry is gone before the reporter's handler runs.
 * RaiseDirListAsync filters entries against args and keeps the accepted ones in sessionInfo.
 * RaiseDisconnectedAsync waits for DrainAsync and, when channelType is 3, closes and resets
 * sftpChannel before it reports. Helpers without a token parameter use CurrentCancellationToken().
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace FileTransfer
{
	internal partial class FileTransferClient : SshSession3, ISftpRequestSender
	{
		private async System.Threading.Tasks.Task RaiseAppendCompleteAsync(string FileName, int Code, string Name, string RemotePath, string LocalPath, string Description, CancellationToken CancelToken)
		{
			// The removal runs before the await, so if a handler starts a new operation under the
			// same name, that new entry is not removed here.
			operations.Remove((object)FileName);

			if (errorReporter != null)
				await errorReporter.FireAppendComplete(FileName, Code, Name, RemotePath, LocalPath, Description, CancelToken).ConfigureAwait(false);
		}

		private async System.Threading.Tasks.Task RaiseConnectedAsync(int Port, string Host)
		{
			if (errorReporter != null)
				await errorReporter.FireConnected(Port, Host, CurrentCancellationToken()).ConfigureAwait(false);
		}

		private async System.Threading.Tasks.Task RaiseConnectionStatusAsync(string Address, int Status, string Info, CancellationToken CancelToken)
		{
			if (errorReporter != null)
				await errorReporter.FireConnectionStatus(Address, Status, Info, CancelToken).ConfigureAwait(false);
		}

		private async System.Threading.Tasks.Task RaiseCreateFileCompleteAsync(string FileName, int Code, string Status, string RemotePath, string LocalPath, CancellationToken CancelToken)
		{
			operations.Remove((object)FileName);

			if (errorReporter != null)
				await errorReporter.FireCreateFileComplete(FileName, Code, Status, RemotePath, LocalPath, CancelToken).ConfigureAwait(false);
		}

		private async System.Threading.Tasks.Task RaiseDeleteFileCompleteAsync(string FileName, int Code, string Status, string RemotePath, string LocalPath, CancellationToken CancelToken)
		{
			operations.Remove((object)FileName);

			if (errorReporter != null)
				await errorReporter.FireDeleteFileComplete(FileName, Code, Status, RemotePath, LocalPath, CancelToken).ConfigureAwait(false);
		}

		private async System.Threading.Tasks.Task RaiseDirListAsync(FileEntry Entry, string Path, CancellationToken CancelToken)
		{
			// entries whose name matches one of the excluded arguments are skipped
			for (int i = 0; i < args.Length; i++)
			{
				// Only the argument is lowercased, with the invariant culture; the entry name is
				// compared as GetName returns it, with an ordinal, case-sensitive Equals. So an
				// argument "Temp" matches an entry named "temp" but not one named "Temp".
				if (Entry.GetName().Equals(args[i].ToLower(CultureInfo.InvariantCulture)))
					return;
			}

			// Excluded entries return before this point, so they are neither stored in sessionInfo
			// nor reported.
			sessionInfo.Add((object)Entry);

			if (errorReporter != null)
				await errorReporter.FireDirList(Path, Entry.GetRawText(), Entry.GetName(), Entry.GetIsDir(), Entry.GetSize(), Entry.GetTime(), Entry.GetIsLink(), CancelToken).ConfigureAwait(false);
		}

		private async System.Threading.Tasks.Task RaiseDisconnectedAsync(int Code, string Reason)
		{
			// Awaited first, so the channel close and the Disconnected event happen only after
			// DrainAsync completes.
			await DrainAsync().ConfigureAwait(false);

			if (channelType == 3)
			{
				// Close comes before ClearState, so the channel's state is reset only after it is
				// closed.
				sftpChannel.Close();
				sftpChannel.ClearState();
			}

			if (errorReporter != null)
				await errorReporter.FireDisconnected(Code, Reason, CurrentCancellationToken()).ConfigureAwait(false);
		}

		private async System.Threading.Tasks.Task RaiseDownloadCompleteAsync(string FileName, int Code, string Status, string RemotePath, string LocalPath, string Detail, CancellationToken CancelToken)
		{
			operations.Remove((object)FileName);

			if (errorReporter != null)
				await errorReporter.FireDownloadComplete(FileName, Code, Status, RemotePath, LocalPath, Detail, CancelToken).ConfigureAwait(false);
		}

		/// <summary>
		/// Unlike the completion helpers, this one leaves operations untouched.
		/// </summary>
		private async System.Threading.Tasks.Task RaiseEndTransferAsync(string Name, int Code, string Status, string RemotePath, string LocalPath, CancellationToken CancelToken)
		{
			if (errorReporter != null)
				await errorReporter.FireEndTransfer(Name, Code, Status, RemotePath, LocalPath, CancelToken).ConfigureAwait(false);
		}

		private async System.Threading.Tasks.Task RaiseErrorAsync(int Code, string Message, CancellationToken CancelToken)
		{
			// This overload passes an empty first argument and empty paths, and puts Message
			// third.
			if (errorReporter != null)
				await errorReporter.FireError("", Code, Message, "", "", CancelToken).ConfigureAwait(false);
		}

		private async System.Threading.Tasks.Task RaiseErrorAsync(string Message, int Code, string Detail)
		{
			// Here Message goes first and Detail third, with both paths empty.
			if (errorReporter != null)
				await errorReporter.FireError(Message, Code, Detail, "", "", CurrentCancellationToken()).ConfigureAwait(false);
		}

		private async System.Threading.Tasks.Task RaiseErrorAsync(string Message, int Code, string Status, string RemotePath, string LocalPath, CancellationToken CancelToken)
		{
			if (errorReporter != null)
				await errorReporter.FireError(Message, Code, Status, RemotePath, LocalPath, CancelToken).ConfigureAwait(false);
		}

		private async System.Threading.Tasks.Task RaiseExecuteCompleteAsync(string FileName, int Code, string Status, int Flags)
		{
			// The entry is removed before the report, and Flags is passed on unchanged.
			operations.Remove((object)FileName);

			if (errorReporter != null)
				await errorReporter.FireExecuteComplete(FileName, Code, Status, Flags, CurrentCancellationToken()).ConfigureAwait(false);
		}
	}
}
