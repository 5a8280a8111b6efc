/*
 * Sets up the client's transfer channels and moves data through them. It writes bytes or
 * charset-encoded text, hands start and completion stream arguments to the channel picked by
 * channelType, and cancels registered operations. It also checks preconditions before passing an
 * operation code to WaitForOperationAsync. A channelType of 2 routes work to scpChannel and 3 to
 * sftpChannel. Failed checks either call OnErrorWithTokenAsync and return early, in the scp
 * branch, or throw SshException, in the sftp branch and when handler is null.
 */
using System;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Collections;
using System.Collections.Generic;
using CertificateModel;

namespace FileTransfer
{
	internal partial class FileTransferClient : SshSession3, ISftpRequestSender
	{
		/// <summary>
		/// BaseInitAsync is awaited first, then OnInitialize runs on the exec, shell, scp and sftp
		/// channels in that fixed order.
		/// </summary>
		internal async Task InitializeChannelsAsync()
		{
			await BaseInitAsync().ConfigureAwait(false);
			execChannel.OnInitialize();
			shellChannel.OnInitialize();
			scpChannel.OnInitialize();
			sftpChannel.OnInitialize();
		}

		internal async Task OpenRemotePathAsync(string path)
		{
			await ConnectAsync(path).ConfigureAwait(false);
		}

		internal async Task WriteDataAsync(byte[] data)
		{
			await WriteBytesAsync(data).ConfigureAwait(false);
		}

		internal async Task WriteTextAsync(string text)
		{
			// The text is encoded with the charset from GetCharset, then sent through the same
			// byte path as WriteDataAsync.
			await WriteBytesAsync(StringHelper.GetBytes(text, this.GetCharset())).ConfigureAwait(false);
		}

		internal async Task RaiseStartedAsync(LocalFileStream args)
		{
			// Any channelType other than 2 or 3 leaves both channels untouched.
			if (channelType == 2)
			{
				scpChannel.SetFileStream(args);
			}
			else if (channelType == 3)
			{
				sftpChannel.SetPrimaryKey(args);
			}
		}

		internal async Task RaiseCompletedAsync(LocalFileStream args)
		{
			if (channelType == 2)
			{
				scpChannel.SetMemoryStream(args);
			}
			else if (channelType == 3)
			{
				sftpChannel.SetSecondaryKey(args);
			}
		}

		internal async Task CancelAllAsync()
		{
			// An empty operations table returns at once, before any enumeration.
			if (CollectionHelper.Count(operations) <= 0)
			{
				return;
			}
			IEnumerator keys = CollectionHelper.Keys(operations);
			while (keys.MoveNext())
			{
				string p1 = (string)keys.Current;
				Fragment obj = (Fragment)CollectionHelper.Get(operations, p1);
				// An SftpSession owner is only flushed. Every other owner first gets
				// OperationCanceledCode and its message, then is finalized, so the status is in
				// place before FinalizeAsync runs.
				if (obj.Owner is SftpSession)
				{
					await ((SftpSession)obj.Owner).FlushAsync().ConfigureAwait(false);
				}
				else
				{
					obj.Owner.SetStatus(OperationCanceledCode, "Operation has been canceled.");
					await obj.Owner.FinalizeAsync().ConfigureAwait(false);
				}
			}
		}

		internal async Task<string> ReadFileAttributesAsync()
		{
			RequireChannelType(3);
			// The RequireChannelType(3) check runs before this one, so a null handler raises code
			// 1100 only once the channel type has been checked.
			if (handler == null)
			{
				string msg = "FileAttributes must be set to a valid value before attempting to update remote file properties.";
				throw new SshException(1100, msg);
			}
			// Returns the string produced by UpdateAttributesQueryOp. ValidateAttributesAsync runs
			// UpdateAttributesOp and discards its result.
			return await this.WaitForOperationAsync(UpdateAttributesQueryOp, null).ConfigureAwait(false);
		}

		internal async Task ValidateAttributesAsync()
		{
			RequireChannelType(3);
			if (handler == null)
			{
				string msg = "FileAttributes must be set to a valid value before attempting to update remote file properties.";
				throw new SshException(1100, msg);
			}
			await this.WaitForOperationAsync(UpdateAttributesOp, null).ConfigureAwait(false);
		}

		internal async Task<string> ValidateTransferAsync()
		{
			ValidateChannelTypes(2, 3);
			if (channelType == 2)
			{
				// The remote target passes if either the name or the directory is non-empty. For
				// example, an empty name with a directory set passes.
				if (StringHelper.IsEmpty(scpChannel.GetRemoteName()) && StringHelper.IsEmpty(scpChannel.GetRemoteDirectory()))
				{
					await OnErrorWithTokenAsync(1101, "You must set RemoteFile or RemotePath before attempting a download or upload.", this.GetCancellationToken()).ConfigureAwait(false);
					return "";
				}
			}
			if (channelType == 2)
			{
				// A download needs a memory stream or a local path. Failing this reports 1101 and
				// returns "" instead of throwing, unlike the sftp branch, which throws 1107.
				if (scpChannel.GetMemoryStream() == null && StringHelper.IsEmpty(scpChannel.GetLocalPath()))
				{
					await OnErrorWithTokenAsync(1101, "You must set LocalFile or DownloadStream before attempting to download.", this.GetCancellationToken()).ConfigureAwait(false);
					return "";
				}
				// Operation code 8 is used here. The void variant waits on code 7.
				return await this.WaitForOperationAsync(8, null).ConfigureAwait(false);
			}
			if (channelType == 3)
			{
				if (StringHelper.IsEmpty(sftpChannel.GetTargetName()))
				{
					string msg = "You must set RemoteFile before attempting a download or upload.";
					throw new SshException(1107, msg);
				}
				return await this.WaitForOperationAsync(UploadQueryOp, null).ConfigureAwait(false);
			}
			// Reached only when channelType is neither 2 nor 3.
			return "";
		}

		internal async Task ValidateTransferVoidAsync()
		{
			ValidateChannelTypes(2, 3);
			if (channelType == 2)
			{
				if (StringHelper.IsEmpty(scpChannel.GetRemoteName()) && StringHelper.IsEmpty(scpChannel.GetRemoteDirectory()))
				{
					await OnErrorWithTokenAsync(1101, "You must set RemoteFile or RemotePath before attempting a download or upload.", this.GetCancellationToken()).ConfigureAwait(false);
					return;
				}
			}
			if (channelType == 2)
			{
				if (scpChannel.GetMemoryStream() == null && StringHelper.IsEmpty(scpChannel.GetLocalPath()))
				{
					await OnErrorWithTokenAsync(1101, "You must set LocalFile or DownloadStream before attempting to download.", this.GetCancellationToken()).ConfigureAwait(false);
					return;
				}
				await this.WaitForOperationAsync(7, null).ConfigureAwait(false);
			}
			else if (channelType == 3)
			{
				if (StringHelper.IsEmpty(sftpChannel.GetTargetName()))
				{
					string msg = "You must set RemoteFile before attempting a download or upload.";
					throw new SshException(1107, msg);
				}
				// Uses UploadOp where ValidateTransferAsync uses UploadQueryOp, and no result is
				// returned.
				await this.WaitForOperationAsync(UploadOp, null).ConfigureAwait(false);
			}
		}
	}
}
