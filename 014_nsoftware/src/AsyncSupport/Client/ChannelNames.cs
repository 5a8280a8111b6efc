using System.Threading.Tasks;
using CertificateModel;

namespace FileTransfer
{
	// The names the multiplexing client (FileTransferClient, the sync SshTransferClient) uses for
	// the settings of its channels, each the channel member of the same role (the sync ShellChannel,
	// CommandChannel, ScpCommand and SftpSession accessors, matched in their order).

	partial class TerminalSession
	{
		/// <summary>
		/// The shell prompt is the fallback match, and the extra user and password prompts are the
		/// primary and secondary ones. Each pair of names shares one setting.
		/// </summary>
		public byte[] GetShellPrompt() { return GetFallbackMatch(); }
		public void SetShellPrompt(byte[] value) { SetFallbackMatch(value); }
		public string GetShellPromptExpression() { return GetFallbackRegex(); }
		public void SetShellPromptExpression(string value) { SetFallbackRegex(value); }
		public byte[] GetExtraUserPrompt() { return GetPrimaryMatch(); }
		public void SetExtraUserPrompt(byte[] value) { SetPrimaryMatch(value); }
		public byte[] GetExtraUser() { return GetPrimaryReply(); }
		public void SetExtraUser(byte[] value) { SetPrimaryReply(value); }
		public byte[] GetExtraPasswordPrompt() { return GetSecondaryMatch(); }
		public void SetExtraPasswordPrompt(byte[] value) { SetSecondaryMatch(value); }
		public byte[] GetExtraPassword() { return GetSecondaryReply(); }
		public void SetExtraPassword(byte[] value) { SetSecondaryReply(value); }
		public AnsiStripFilter GetOutputFilter() { return GetCipherFilter(); }
		public void SetOutputFilter(AnsiStripFilter value) { SetCipherFilter(value); }
	}

	partial class CommandSession
	{
		/// <summary>WaitForCompletion: waits until the command's channel has closed.</summary>
		public Task CloseStdInAsync() { return WaitForExitAsync(); }
	}

	partial class ScpSession
	{
		public bool GetRecursive() { return IsRecurse(); }
		public void SetRecursive(bool value) { SetRecurse(value); }
		public bool GetIgnoreWarning() { return IsContinueOnError(); }
		public void SetIgnoreWarning(bool value) { SetContinueOnError(value); }
		public bool GetPreserveFileTime() { return IsPreserveTimes(); }
		public void SetPreserveFileTime(bool value) { SetPreserveTimes(value); }
		public int GetResponseWindow() { return GetBatchSize(); }
		public void SetResponseWindow(int value) { SetBatchSize(value); }
		public string GetDirectoryPermissions() { return GetDirMode(); }
		public void SetDirectoryPermissions(string value) { SetDirMode(value); }
		public string GetRemotePath() { return GetRemoteDirectory(); }
		public void SetRemotePath(string value) { SetRemoteDirectory(value); }
		/// <summary>
		/// The times come back already formatted as strings.
		/// </summary>
		public string GetLastModifiedTime() { return FormatModifiedTime(); }
		public string GetLastAccessedTime() { return FormatAccessTime(); }
	}

	partial class SftpSession
	{
		/// <summary>
		/// These accessors share settings under other names, so a value set through one name is
		/// read back through the other.
		/// </summary>
		public bool GetAllowBackslashInName() { return IsKeepAlive(); }
		public void SetAllowBackslashInName(bool value) { SetKeepAlive(value); }
		public FileInfoRecord GetAttributes() { return GetCurrentItem(); }
		public string GetFileMaskDelimiter() { return GetInputTag(); }
		public void SetFileMaskDelimiter(string value) { SetInputTag(value); }
		public string GetFileTimeFormat() { return GetOutputTag(); }
		public void SetFileTimeFormat(string value) { SetOutputTag(value); }
		public bool GetIgnoreFileMaskCasing() { return GetAllowRead(); }
		public void SetIgnoreFileMaskCasing(bool value) { SetAllowRead(value); }
		public string GetLocalEol() { return GetInputHeaderText(); }
		public void SetLocalEol(string value) { SetInputHeaderText(value); }
		public string GetServerEol() { return GetOutputHeaderText(); }
		public void SetServerEol(string value) { SetOutputHeaderText(value); }
		public int GetMaxFileData() { return GetBufferSize(); }
		/// <summary>
		/// MaxFileData is set through ResizeWindow rather than a plain setter, but it is read back
		/// with GetBufferSize.
		/// </summary>
		public void SetMaxFileData(int value) { ResizeWindow(value); }
		public int GetMaxOutstandingPackets() { return GetMaxAttempts(); }
		public void SetMaxOutstandingPackets(int value) { SetMaxAttempts(value); }
		/// <summary>
		/// The negotiated version comes from GetStatus and the requested one from GetLevel, so the
		/// two may differ.
		/// </summary>
		public int GetNegotiatedProtocolVersion() { return GetStatus(); }
		public bool GetPreserveFileTime() { return GetDisableCrc(); }
		public void SetPreserveFileTime(bool value) { SetDisableCrc(value); }
		public int GetProtocolVersion() { return GetLevel(); }
		public void SetProtocolVersion(int value) { SetLevel(value); }
		public bool GetRealTimeUpload() { return GetUseEncryption(); }
		public void SetRealTimeUpload(bool value) { SetUseEncryption(value); }
		public int GetRealTimeUploadAgeLimit() { return GetChunkSize(); }
		public void SetRealTimeUploadAgeLimit(int value) { SetChunkSize(value); }
		/// <summary>
		/// GetRemotePath and GetResetRemotePath both read the base path, so SetResetRemotePath also
		/// changes what GetRemotePath returns.
		/// </summary>
		public string GetRemotePath() { return GetBasePath(); }
		public string GetResetRemotePath() { return GetBasePath(); }
		public void SetResetRemotePath(string value) { SetBasePath(value); }
		public string GetSftpServerExec() { return GetUserName(); }
		public void SetSftpServerExec(string value) { SetUserName(value); }
		public bool GetSymLinkAttrs() { return GetDisableSignature(); }
		public void SetSymLinkAttrs(bool value) { SetDisableSignature(value); }
		public int GetTransferMode() { return GetPriority(); }
		public void SetTransferMode(int value) { SetPriority(value); }
		public long GetTransferredDataLimit() { return GetTotalSize(); }
		public void SetTransferredDataLimit(long value) { SetTotalSize(value); }
		public bool GetUseRealPath() { return GetAllowReuse(); }
		public void SetUseRealPath(bool value) { SetAllowReuse(value); }
		/// <summary>Whether the channel is opened (a listing then needs a remote path).</summary>
		public bool IsPathRequired() { return IsStarted(); }
		public void ResetAttributes() { ClearCachedItem(); }
		/// <summary>The partial read state is dropped (Reset2).</summary>
		public void Close() { Reset3(); }
		public void ClearState() { Reset(); }

		/// <summary>BeginCloseHandle: the SFTP close of the handle (not a write to the channel).</summary>
		internal new Task WriteAsync(byte[] handle) { return SendBlockAsync(handle); }
		/// <summary>CloseOpenDirectory: the handle of the listed directory is closed.</summary>
		internal Task CloseDirectoryAsync() { return SendFileAsync(); }

		/// <summary>BeginReadLink: the target of the link (empty when it is started in the background).</summary>
		internal async Task<string> ReadLinkAsync(string path, bool async)
		{
			// With async nothing is sent and "" is returned, so an empty result does not mean the
			// link has no target.
			TransferState state = CreateState(21);
			state.Host = path;
			if (async)
			{
				return "";
			}
			await StartSessionAsync(state).ConfigureAwait(false);
			// The link target comes back in state.Label.
			return state.Label;
		}
	}
}
