/*
 * Parses SFTP requests for getting attributes, version negotiation, path resolution, removal,
 * renaming and setting attributes. Each handler reads a request id and fields from the packet and
 * awaits an operation that reports status through a one-element int array. It then sends a reply
 * buffer or hands the id and status to ProcessRangeAsync. listStyle, set by HandleInitAsync,
 * decides which optional fields are read and how attributes are encoded.
 */
using System;
using System.Net.Sockets;
using System.Reflection.PortableExecutable;
using System.Runtime.InteropServices;

namespace FileTransfer {
	internal partial class CacheService : SshSession2, ISftpOperations {
		private async System.Threading.Tasks.Task HandleGetAttributesAsync(Packet packet) {
			int requestId = packet.ReadInt32();
			string path = packet.ReadString("UTF-8");
			// Used when listStyle is 3 or lower, where no flags field is read; 65535 sets all low
			// 16 bits.
			int flags = 65535;
			if (this.listStyle > 3) {
				flags = packet.ReadInt32();
			}
			bool isHandleRequest = this.ReadByte(packet) == 8;
			// A one-element array carries the status out of the async call, since async methods
			// cannot take out parameters; 0 means success.
			int[] result = new int[1];
			FileInfoRecord attributes = new FileInfoRecord();
			await this.GetAttributesAsync(path, isHandleRequest, flags, attributes, result, this.GetCancellationToken()).ConfigureAwait(false);
			if (result[0] == 0) {
				Packet reply = this.CreateBuffer(105);
				reply.WriteInt32(requestId);
				attributes.Write(reply, this.listStyle);
				await this.SendBufferAsync(reply).ConfigureAwait(false);
			} else {
				await this.ProcessRangeAsync(requestId, result[0]).ConfigureAwait(false);
			}
		}

		private async System.Threading.Tasks.Task HandleInitAsync(Packet packet) {
			int version = packet.ReadInt32();
			// A zero or negative client version is treated as 1.
			if (version <= 0) {
				version = 1;
			}
			// Example: client sends 6, transferType is 3, so listStyle becomes 3.
			this.listStyle = System.Math.Min(version, this.transferType);
			await this.SendMessageAsync("Negotiated SFTP protocol draft version: " + this.listStyle).ConfigureAwait(false);
			Packet reply = this.CreateBuffer(2);
			reply.WriteInt32(this.listStyle);
			// The newline extension pair is added only above version 3 and only when host is set.
			if (this.host != null && this.listStyle > 3) {
				reply.WriteString("newline");
				reply.WriteString(this.host.GetLineTerminator());
			}
			await this.SendBufferAsync(reply).ConfigureAwait(false);
		}

		private async System.Threading.Tasks.Task HandleRealPathAsync(Packet packet) {
			int requestId = packet.ReadInt32();
			string path = packet.ReadString("UTF-8");
			int control = 1;
			string[] composePaths = CacheService.EmptyPaths;
			// Control and compose paths are trailing optional fields, each checked separately, so
			// a packet may carry control without compose paths.
			if (packet.BytesRemaining() > 0) {
				control = packet.ReadUInt8();
			}
			if (packet.BytesRemaining() > 0) {
				composePaths = this.ReadStrings(packet);
			}
			int[] result = new int[1];
			string[] resolvedPath = { "" };
			FileInfoRecord attributes = new FileInfoRecord();
			await this.StoreAsync(path, control, composePaths, resolvedPath, result, this.GetCancellationToken()).ConfigureAwait(false);
			if (result[0] == 0) {
				// Attributes are looked up for the resolved path with flags 0, and this overwrites
				// result.
				await this.GetAttributesAsync(resolvedPath[0], false, 0, attributes, result, this.GetCancellationToken()).ConfigureAwait(false);
				// Only control 3 turns an attribute failure into status 2; with other controls the
				// name is sent even if the lookup failed.
				if (control == 3 && result[0] != 0) {
					await this.ProcessRangeAsync(requestId, 2).ConfigureAwait(false);
				} else {
					Packet reply = this.CreateBuffer(104);
					reply.WriteInt32(requestId);
					// Name count: the reply holds exactly one entry.
					reply.WriteInt32(1);
					this.WriteListingLine(reply, attributes, this.hostName, resolvedPath[0]);
					await this.SendBufferAsync(reply).ConfigureAwait(false);
				}
			} else {
				await this.ProcessRangeAsync(requestId, result[0]).ConfigureAwait(false);
			}
		}

		private async System.Threading.Tasks.Task HandleRemoveDirectoryAsync(Packet packet) {
			int requestId = packet.ReadInt32();
			string path = packet.ReadString("UTF-8");
			int[] result = new int[1];
			await this.RemoveDirectoryAsync(path, result, this.GetCancellationToken()).ConfigureAwait(false);
			// A status reply is sent for every outcome, including success.
			await this.ProcessRangeAsync(requestId, result[0]).ConfigureAwait(false);
		}

		private async System.Threading.Tasks.Task HandleRemoveAsync(Packet packet) {
			int requestId = packet.ReadInt32();
			string path = packet.ReadString("UTF-8");
			int[] result = new int[1];
			await this.RemoveFileAsync(path, result, this.GetCancellationToken()).ConfigureAwait(false);
			await this.ProcessRangeAsync(requestId, result[0]).ConfigureAwait(false);
		}

		private async System.Threading.Tasks.Task HandleRenameAsync(Packet packet) {
			int requestId = packet.ReadInt32();
			string sourcePath = packet.ReadString("UTF-8");
			string targetPath = packet.ReadString("UTF-8");
			int flags = 0;
			// The rename flags field is read only above version 3; otherwise flags stay 0.
			if (this.listStyle > 3) {
				flags = packet.ReadInt32();
			}
			int[] result = new int[1];
			await this.RenameAsync(sourcePath, targetPath, flags, result, this.GetCancellationToken()).ConfigureAwait(false);
			await this.ProcessRangeAsync(requestId, result[0]).ConfigureAwait(false);
		}

		private async System.Threading.Tasks.Task HandleSetAttributesAsync(Packet packet) {
			int requestId = packet.ReadInt32();
			string path = packet.ReadString("UTF-8");
			int packetType = this.ReadByte(packet);
			// Attributes are parsed from the rest of the packet in the layout chosen by listStyle.
			FileInfoRecord attributes = new FileInfoRecord(packet, this.listStyle);
			int[] result = new int[1];
			// A type byte of 10 is passed to SetStatAsync as true, any other value as false.
			await this.SetStatAsync(path, packetType == 10, attributes, result, this.GetCancellationToken()).ConfigureAwait(false);
			await this.ProcessRangeAsync(requestId, result[0]).ConfigureAwait(false);
		}

	}
}
