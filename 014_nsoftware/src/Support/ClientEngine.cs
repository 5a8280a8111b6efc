using System;
using ScpIO;

namespace AeadCiphers
{
	/// <summary>
	/// The SFTPClient component's API on the engine, each call mapped to the SftpClient action
	/// that does it. SftpClient's action numbers: 3 download, 4 upload, 5 append, 6 delete,
	/// 7 rename, 8 list, 9 make directory, 10 remove directory, 11 change directory, 12 set
	/// attributes, 13 query attributes, 14 create file, 26 logoff, 27/28 remote copy. Some of its
	/// Request* names do not match the action they start (RequestStartTransfer downloads,
	/// RequestDownload appends, RequestAppendFile deletes), so the mapping is by action.
	/// </summary>
	partial class ClientEngine
	{
		#region connection
		/// <summary>Connects and logs on to host:port.</summary>
		public void SSHLogon(string host, int port) { ConnectTo(host, port); }

		/// <summary>Connects to SSHHost:SSHPort.</summary>
		public new void Connect() { ConnectTo(GetSSHHost(), GetSSHPort()); }

		public void SSHLogoff() { Logoff(); }

		public void SetSSHHost(string host) { SetRemoteVersion2(host); }
		public string GetSSHHost() { return GetRemoteHost(); }
		public void SetSSHPort(int port) { SetMaxChannelCountInternal(port); }
		public int GetSSHPort() { return GetChannelWindowDefault(); }
		public void SetSSHUser(string user) { SetUsername(user); }
		public string GetSSHUser() { return GetUsername(); }
		public void SetSSHPassword(string password) { SetPassword(password); }
		public string GetSSHPassword() { return GetPassword(); }
		public void SetSSHAuthMode(int mode) { SetAuthMode(mode); }
		public int GetSSHAuthMode() { return GetAuthMode(); }
		public void SetSSHCompressionAlgorithms(string value) { SetCompressionAlgorithms(value); }
		public string GetSSHCompressionAlgorithms() { return GetCompressionAlgorithms(); }
		public void SetSSHEncryptionAlgorithms(string value) { SetCipherAlgorithms(value); }
		public string GetSSHEncryptionAlgorithms() { return GetCipherAlgorithms(); }
		/// <summary>The host key to accept (instead of asking through SSHServerAuthentication).</summary>
		public void SetSSHAcceptServerHostKey(NativeCertificate key) { SetHostKey2(key); }
		public NativeCertificate GetSSHAcceptServerHostKey() { return GetHostKey2(); }
		/// <summary>The client certificate (key) for public-key authentication.</summary>
		public void SetSSHCert(NativeCertificate certificate) { SetHostKey(certificate); }
		public NativeCertificate GetSSHCert() { return GetHostKey(); }
		#endregion

		#region files
		public void SetOverwrite(bool value) { SetResumeEnabled(value); }
		public bool GetOverwrite() { return GetResumeEnabled(); }
		public void ChangeRemotePath(string path) { ChangeDirectory(path); }
		public string GetRemotePath() { return GetRemoteDirectory(); }
		public void SetDownloadStream(StreamAdapter stream) { SetLocalStream(stream); }
		public void SetUploadStream(StreamAdapter stream) { SetOutputStream(stream); }

		public void Download() { RequestStartTransfer(); }
		public void Upload() { RequestUpload(); }
		public void Append() { RequestDownload(); }
		public void CreateFile(string fileName) { RequestCreateFile(fileName); }
		public void DeleteFile(string fileName) { RequestAppendFile(fileName); }
		public void RenameFile(string newName) { RequestRename(newName); }
		public void MakeDirectory(string directory) { RequestMakeDirectory(directory); }
		public void RemoveDirectory(string directory) { RequestRemoveDirectory(directory); }
		public void ListDirectory() { RequestListDirectory(); }
		public void QueryFileAttributes() { RequestAction(13); }
		public void UpdateFileAttributes() { RequestSetProperties(); }
		public bool CheckFileExists() { return CheckRemoteFileExists(); }
		public ObjectList GetDirList() { return GetDirectoryListing(); }
		public void QueueFile(string localFile, string remoteFile) { QueueTransfer(localFile, remoteFile); }
		public void ResetQueue() { ClearQueue(); }
		public void CopyRemoteFile(string destination) { RequestRemoteCopyFile(destination); }
		public void CopyRemoteData(string destination, long length, long writeOffset) { RequestRemoteCopyData(destination, length, writeOffset); }

		public int DownloadRange(string path, string fileName, long startByte, int count, byte[] buffer)
		{
			return ReadCopyChunk(path, fileName, startByte, count, buffer);
		}

		public void UploadRange(string path, string fileName, long startByte, int count, byte[] buffer)
		{
			WriteCopyChunk(path, fileName, startByte, count, buffer);
		}
		#endregion

		#region packets
		public string EncodePacket(byte[] packet) { return CryptoHelper.PacketToString(packet); }
		public byte[] DecodePacket(string packet) { return CryptoHelper.StringToPacket(packet); }
		public string GetSSHParam(byte[] payload, string field) { return CryptoHelper.GetParameterString(payload, field); }
		public byte[] GetSSHParamBytes(byte[] payload, string field) { return CryptoHelper.GetParameter(payload, field); }
		public byte[] SetSSHParam(byte[] payload, string fieldType, string fieldValue) { return CryptoHelper.AppendParameter(payload, fieldType, fieldValue); }
		#endregion
	}

	/// <summary>
	/// The names SftpClient uses on a transfer's request queue (TransferTask.PendingQueue).
	/// </summary>
	internal partial class ByteQueue
	{
	}
}
