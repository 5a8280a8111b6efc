using System.Collections;
using System.Threading.Tasks;
using CertificateModel;

namespace FileTransfer
{
	/// <summary>
	/// The names the SSHPlex component calls on the multiplexing client (the sync SshTransferClient
	/// and its settings), each the client member of the same role.
	/// </summary>
	partial class FileTransferClient
	{
		#region settings
		public int GetChannelType() { return channelType; }
		public void SetChannelType(int value) { channelType = value; }
		/// <summary>The entries of the last listing (GetDirectoryListing).</summary>
		public AlgorithmList GetSessionInfo() { return sessionInfo; }
		/// <summary>FileAttributes (GetFileAttributes, SetFileAttributes).</summary>
		public FileInfoRecord GetHandler() { return handler; }
		public void SetHandler(FileInfoRecord value) { handler = value; }
		/// <summary>The pending operations (GetPendingOperations).</summary>
		public Hashtable GetOperations() { return operations; }
		/// <summary>FilePermissions of SCP (GetLocalFile, SetLocalFile).</summary>
		public string GetScpOutput() { return scpChannel.GetFileMode(); }
		public void SetChannelText(string value) { scpChannel.SetFileMode(value); }
		/// <summary>StartByte of SFTP (GetOffset, SetOffset).</summary>
		public long GetSftpPosition() { return sftpChannel.GetStartPosition(); }
		public void SetSftpPosition(long value) { sftpChannel.SetStartPosition(value); }

		/// <summary>LocalFile (GetSpecialPath): the SCP local path or the SFTP local file.</summary>
		public string GetCurrentLine()
		{
			if (channelType == 2)
			{
				return scpChannel.GetLocalPath();
			}
			if (channelType == 3)
			{
				return sftpChannel.GetSourceName();
			}
			return "";
		}

		/// <summary>SetStringOption: only the copy (2) and file transfer (3) channels take it.</summary>
		public void SetStringOption(string value)
		{
			if (channelType == 2)
			{
				scpChannel.SetLocalPath(value);
			}
			if (channelType == 3)
			{
				sftpChannel.SetSourceName(value);
			}
		}

		/// <summary>Overwrite (IsCommandDone): shell and command channels report false.</summary>
		public bool HasPendingData()
		{
			if (channelType == 2)
			{
				return scpChannel.IsOverwrite();
			}
			return channelType == 3 && sftpChannel.GetUseFastMode();
		}

		/// <summary>SetBooleanOption: only the copy and file transfer channels take it.</summary>
		public void SetBoolOption(bool value)
		{
			if (channelType == 2)
			{
				scpChannel.SetOverwrite(value);
			}
			if (channelType == 3)
			{
				sftpChannel.SetUseFastMode(value);
			}
		}

		/// <summary>RemoteFile (GetRemoteFileName).</summary>
		public string GetLastResult()
		{
			if (channelType == 2)
			{
				return scpChannel.GetRemoteName();
			}
			if (channelType == 3)
			{
				return sftpChannel.GetTargetName();
			}
			return "";
		}

		/// <summary>RemoteFile (ChangeDirectory): only the copy and file transfer channels take it.</summary>
		public void SetRemotePath(string value)
		{
			if (channelType == 2)
			{
				scpChannel.SetRemoteName(value);
			}
			if (channelType == 3)
			{
				sftpChannel.SetTargetName(value);
			}
		}

		// The settings the component reads and writes by accessor name.
		public string get_Charset() { return GetCharset(); }
		public bool get_Connected() { return IsConnected(); }
		public FirewallSettings get_Firewall() { return GetFirewall(); }
		public void set_Firewall(FirewallSettings value) { SetFirewall(value); }
		public string get_LocalHost() { return GetLocalHost(); }
		public void set_LocalHost(string value) { SetLocalHost(value); }
		public int get_LocalPort() { return GetLocalPort(); }
		public void set_LocalPort(int value) { SetLocalPort(value); }
		public CertificateHandle get_SSHCert() { return GetHostCertificate(); }
		public void set_SSHCert(CertificateHandle value) { SetHostCertificate(value); }
		public string get_SSHCompressionAlgorithms() { return GetCompressionAlgorithms(); }
		public void set_SSHCompressionAlgorithms(string value) { SetCompressionAlgorithms(value); }
		public string get_SSHEncryptionAlgorithms() { return GetEncryptionAlgorithms(); }
		public void set_SSHEncryptionAlgorithms(string value) { SetEncryptionAlgorithms(value); }
		public string get_SSHHost() { return GetRemoteHost(); }
		public void set_SSHHost(string value) { SetRemoteHost(value); }
		public int get_SSHPort() { return GetRemotePort(); }
		public void set_SSHPort(int value) { SetRemotePort(value); }
		public int get_Timeout() { return GetTimeout(); }
		public void set_Timeout(int value) { SetTimeout(value); }
		public void set_PInvokeModule(string value) { SetProductName(value); }
		public void set_RuntimeInfo(string value) { SetBuildNumber(value); }
		/// <summary>An error of an event handler.</summary>
		public void ReportEventException(SshException error) { ReportError(error); }
		#endregion

		#region operations (the sync twin's public calls)
		public Task<string> doConfig(string configuration) { return ConfigAsync(configuration); }
		public Task doDisconnect() { return CloseConnectionAsync(); }
		/// <summary>GetLastOutput (the component's Append).</summary>
		public Task<string> ReadResponseAsync() { return FetchStringAsync(); }
		/// <summary>CancelOperation.</summary>
		public Task CreateDirectoryAsync(string operationId) { return CancelOperationAsync(operationId); }
		/// <summary>SendText (the component's ChangeRemotePath).</summary>
		public Task WriteAsync(string value) { return OpenRemotePathAsync(value); }
		/// <summary>CanAppend (the component's CheckFileExists).</summary>
		public Task<bool> HasDataAsync() { return ProbeAsync(); }
		/// <summary>DownloadToString (the component's Download).</summary>
		public new Task<string> ReadAllAsync() { return DownloadWithResultAsync(); }
		/// <summary>ExecuteCommandText.</summary>
		public Task<string> ListFilesAsync(string command) { return SendCommandAsync(command); }
		/// <summary>ListDirectoryText.</summary>
		public Task<string> ReadErrorAsync() { return ListDirectoryAsync(); }
		/// <summary>GetCurrentDirectory (the component's QueryRemotePath).</summary>
		public Task<string> ReadOutputAsync() { return GetRemotePathAsync(); }
		/// <summary>SendCommand.</summary>
		public Task RunAsync(string command) { return BeginUploadAsync(command); }
		/// <summary>SendBytes (the component's SendStdinBytes).</summary>
		public Task SendBytesAsync(byte[] data) { return WriteDataAsync(data); }
		/// <summary>SendString (the component's SendStdinText).</summary>
		public Task ExecuteCommandAsync(string text) { return WriteTextAsync(text); }
		/// <summary>SetAttributeValues (the component's SetDownloadStream).</summary>
		public Task ProcessResultAsync(LocalFileStream stream) { return RaiseStartedAsync(stream); }
		/// <summary>SetAttributeSettings (the component's SetUploadStream).</summary>
		public Task ResolveAsync(LocalFileStream stream) { return RaiseCompletedAsync(stream); }
		/// <summary>UpdateFileAttributesText.</summary>
		public Task<string> ReadNextLineAsync() { return ReadFileAttributesAsync(); }
		/// <summary>UploadText.</summary>
		public Task<string> ReadAsStringAsync() { return ValidateTransferAsync(); }
		#endregion
	}
}
