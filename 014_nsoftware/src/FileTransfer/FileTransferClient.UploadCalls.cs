/*
 * Routes upload and session calls to the channel object picked by channelType. A value of 2 uses
 * scpChannel and 3 uses sftpChannel; when sending data, 0 picks execChannel and any other value
 * picks shellChannel. Several methods start a channel on demand before they use it. Finishing an
 * upload removes its key from operations before errorReporter, if present, is told.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace FileTransfer
{
	internal partial class FileTransferClient : SshSession3 , ISftpRequestSender
	{
		public async Task OnUploadCompleteAsync(string uploadKey, int length, string fileName, string contentType, string hash, string location, System.Threading.CancellationToken cancelToken)
		{
			// The key is removed before the await, so code reached through FireUploadComplete no
			// longer finds this upload in operations.
			operations.Remove(uploadKey);
			if (errorReporter != null)
			{
				await errorReporter.FireUploadComplete(uploadKey, length, fileName, contentType, hash, location, cancelToken).ConfigureAwait(false);
			}
			return;
		}
		
		public async Task<bool> CheckRunningAsync()
		{
			RequireChannelType(3);
			if (!IsConnected())
			{
				return false;
			}
			// isRunning is read only after the awaited operation returns, so any change made while
			// waiting is seen.
			await WaitForOperationAsync(CheckFileExistsOp, null).ConfigureAwait(false);
			return isRunning;
		}
		
		public async Task<string> GetRemotePathAsync()
		{
			if (channelType == 2)
			{
				return scpChannel.GetRemotePath();
			}
			else
			{
				if (channelType == 3)
				{
					// The sftp channel starts on demand only while connected; when disconnected,
					// the base path is read from a channel that has not started.
					if (IsConnected() && ! sftpChannel.IsStarted())
					{
						await sftpChannel.StartAsync(this).ConfigureAwait(false);
					}
					return sftpChannel.GetBasePath();
				}
			}
			// Any other channelType yields an empty string, never null.
			return "";
		}
		
		public async Task LogRequestAsync(Packet request, bool isFinal)
		{
			// Nothing is logged unless the protocol minor value is above 1; a value above 2 also
			// turns on the third FormatPacketLog argument.
			if (GetProtocolMinor() > 1)
			{
				await ReportStatusAsync(GetProtocolMinor(), SftpSession2.FormatPacketLog(request, isFinal, GetProtocolMinor() > 2, GetIsPasswordAuth()), "Info", GetCancellationToken()).ConfigureAwait(false);
			}
			return;
		}
		
		public async Task BeginUploadAsync(string key)
		{
			await UploadAsync(key).ConfigureAwait(false);
			return;
		}
		
		public async Task SetRemotePathAsync(string key)
		{
			if (channelType == 2)
			{
				scpChannel.SetRemotePath(key);
			}
			// These are two separate checks, but channelType can match only one of them.
			if (channelType == 3)
			{
				await WaitForOperationAsync(9, key).ConfigureAwait(false);
			}
			return;
		}
		
		public async Task SendDataAsync(byte[] data)
		{
			if (channelType == 0 && !execChannel.IsStarted())
			{
				await execChannel.StartAsync(this).ConfigureAwait(false);
			}
			ChannelSession channel;
			if (channelType != 0)
			{
				channel = shellChannel;
			}
			else
			{
				channel = execChannel;
			}
			// The shell channel is never started here, so shell data sent before it starts is kept
			// as its input buffer and not written.
			if (channel.IsStarted())
			{
				await channel.WriteAsync(data, 0, data.Length).ConfigureAwait(false);
			}
			else
			{
				channel.SetInputBuffer(data);
			}
			return;
		}
		
		public async Task FlushAsync()
		{
			await BaseFlushAsync().ConfigureAwait(false);
			// Once the base flush has finished, each of the four channels is put into Properties,
			// keyed by its own label.
			CollectionHelper.Put(Properties, execChannel.GetLabel(), execChannel);
			CollectionHelper.Put(Properties, shellChannel.GetLabel(), shellChannel);
			CollectionHelper.Put(Properties, scpChannel.GetLabel(), scpChannel);
			CollectionHelper.Put(Properties, sftpChannel.GetLabel(), sftpChannel);
			return;
		}
		
	}
}
