/*
 * Reads and writes named settings for the command, SCP and SFTP channels, and runs a few channel
 * operations. ConfigAsync tests the entry name in a fixed order. For a query it returns the
 * current value as a string; otherwise it applies the supplied value and returns an empty string.
 * Some entries go to one fixed channel. Others pick the channel from the channelType field: the
 * branches read 0 as execChannel, 1 as shellChannel, 2 as scpChannel and 3 as sftpChannel. Any
 * name the chain does not match goes to BaseResolveAsync.
 */
using System;
using System.Threading.Tasks;
using CertificateModel;

namespace FileTransfer
{
	internal partial class FileTransferClient : SshSession3, ISftpRequestSender
	{
		/// <summary>
		/// Every branch returns, so at most one entry is handled per call. Each await uses
		/// ConfigureAwait(false), so the rest of the method may run on a different thread from the
		/// caller's.
		/// </summary>
		internal async Task<string> ConfigAsync(CommandOptions context)
		{
			// Prompt and extra-credential entries convert between strings and bytes with
			// StringHelper. They always work on execChannel, whatever channelType is.
			if (context.Is("ShellPrompt")) {
				if (context.IsQuery()) {
					return StringHelper.FromBytes(execChannel.GetShellPrompt());
				}
				execChannel.SetShellPrompt(StringHelper.ToBytes(context.GetValue()));
				return "";
			}
			if (context.Is("ShellPromptExpression")) {
				if (context.IsQuery()) {
					return execChannel.GetShellPromptExpression();
				}
				execChannel.SetShellPromptExpression(context.GetValue());
				return "";
			}
			if (context.Is("UseTerminal")) {
				if (context.IsQuery()) {
					// A query with a channelType other than 0 or 1 matches neither return. It then
					// falls into the setter checks below, which also match nothing, so it returns
					// "" and changes nothing. The other entries switched on channelType behave the
					// same way.
					if (channelType == 0) {
						return execChannel.GetEchoEnabled().ToString();
					}
					if (channelType == 1) {
						return shellChannel.GetEchoEnabled().ToString();
					}
				}
				if (channelType == 0) {
					execChannel.SetEchoEnabled(context.GetBool());
				}
				if (channelType == 1) {
					shellChannel.SetEchoEnabled(context.GetBool());
				}
				return "";
			}
			if (context.Is("TerminalType")) {
				if (context.IsQuery()) {
					if (channelType == 0) {
						return execChannel.GetTerminalType();
					}
					if (channelType == 1) {
						return shellChannel.GetTerminalType();
					}
				}
				if (channelType == 0) {
					execChannel.SetTerminalType(context.GetText());
				}
				if (channelType == 1) {
					shellChannel.SetTerminalType(context.GetText());
				}
				return "";
			}
			if (context.Is("ExtraUserPrompt")) {
				if (context.IsQuery()) {
					return StringHelper.FromBytes(execChannel.GetExtraUserPrompt());
				}
				execChannel.SetExtraUserPrompt(StringHelper.ToBytes(context.GetValue()));
				return "";
			}
			if (context.Is("ExtraUser")) {
				if (context.IsQuery()) {
					return StringHelper.FromBytes(execChannel.GetExtraUser());
				}
				execChannel.SetExtraUser(StringHelper.ToBytes(context.GetValue()));
				return "";
			}
			if (context.Is("ExtraPasswordPrompt")) {
				if (context.IsQuery()) {
					return StringHelper.FromBytes(execChannel.GetExtraPasswordPrompt());
				}
				execChannel.SetExtraPasswordPrompt(StringHelper.ToBytes(context.GetValue()));
				return "";
			}
			if (context.Is("ExtraPassword")) {
				if (context.IsQuery()) {
					return StringHelper.FromBytes(execChannel.GetExtraPassword());
				}
				execChannel.SetExtraPassword(StringHelper.ToBytes(context.GetValue()));
				return "";
			}
			// Only the query form does anything here. A set request for this name fails the
			// combined test and falls through to BaseResolveAsync.
			if (context.Is("UpdateTerminalSize") && context.IsQuery()) {
				// When echo is disabled on execChannel, the branch returns at once, without
				// starting the channel or sending a resize.
				if (!execChannel.GetEchoEnabled()) {
					return "";
				}
				// The channel is started first, so ResizeTerminalAsync always gets a started
				// channel with the current width, height and modes flag.
				if (!execChannel.IsStarted()) {
					await execChannel.StartAsync(this).ConfigureAwait(false);
				}
				await ResizeTerminalAsync(execChannel, execChannel.GetTerminalWidth(), execChannel.GetTerminalHeight(), execChannel.GetUseTerminalModes()).ConfigureAwait(false);
				return "";
			}
			if (context.Is("StripANSI")) {
				if (context.IsQuery()) {
					// Reports "True" whenever any output filter is installed, not only an
					// AnsiStripFilter.
					return execChannel.GetOutputFilter() != null ? "True" : "False";
				}
				if (context.GetBool()) {
					execChannel.SetOutputFilter(new AnsiStripFilter());
				}
				else {
					execChannel.SetOutputFilter(null);
				}
				return "";
			}
			if (context.Is("CommandEOL")) {
				ChannelSession channel;
				// Unlike the branches that test for 0 and 1, any nonzero channelType selects
				// shellChannel here. So types 2 and 3 also read and write the shell channel's line
				// terminator.
				if (channelType != 0) { channel = shellChannel; } else { channel = execChannel; }
				if (context.IsQuery()) {
					return channel.GetLineTerminator();
				}
				channel.SetLineTerminator(context.GetValue());
				return "";
			}
			// The modes are kept as a sequence of one opcode byte followed by an int, ending with
			// opcode 0. They are shown to the caller as comma-separated "code=value" pairs. For
			// example, "5=1,7=2" is stored as byte 5, int 1, byte 7, int 2, then the terminator.
			if (context.Is("TerminalModes")) {
				if (context.IsQuery()) {
					Packet modes = new Packet(execChannel.GetTerminalModes());
					byte opcode = 0;
					StringAccumulator text = new StringAccumulator();
					// The loop ends at the first opcode 0, so pairs after a zero opcode are never
					// reported.
					while ((opcode = modes.ReadByte()) != 0) {
						if (text.Length > 0) {
							text.Append(",");
						}
						text.Append(opcode.ToString() + "=" + modes.ReadInt().ToString());
					}
					return text.Build();
				}
				// Each pair is parsed strictly. A code that is not a number from 0 to 255 makes
				// byte.Parse throw, and a pair without "=" makes pair[1] go out of range. In both
				// cases the stored modes stay unchanged.
				string[] pairs = StringHelper.Split(context.GetValue(), ",", true);
				Packet encoded = new Packet();
				for (int i = 0; i < pairs.Length; i++) {
					string[] pair = StringHelper.Split(pairs[i], "=", true);
					byte code = byte.Parse(pair[0]);
					// Opcode 0 marks the end of the list, so a "0=..." pair stops parsing, and
					// every pair after it is dropped.
					if (code == 0) break;
					encoded.WriteByte(code);
					encoded.WriteInt(int.Parse(pair[1]));
				}
				// The end marker is written after the loop, so the encoded list ends even when the
				// input held no pairs or was cut short by a zero code.
				encoded.WriteEnd(0);
				// This setter writes only to execChannel. EncodedTerminalModes, below, follows
				// channelType instead.
				execChannel.SetTerminalModes(encoded.ToArray());
				return "";
			}
			// The raw encoded bytes are passed through StringHelper conversions, with no parsing
			// or validation of pairs.
			if (context.Is("EncodedTerminalModes")) {
				if (context.IsQuery()) {
					if (channelType == 0) {
						return StringHelper.FromBytes(execChannel.GetTerminalModes());
					}
					if (channelType == 1) {
						return StringHelper.FromBytes(shellChannel.GetTerminalModes());
					}
				}
				if (channelType == 0) {
					execChannel.SetTerminalModes(StringHelper.ToBytes(context.GetValue()));
				}
				if (channelType == 1) {
					shellChannel.SetTerminalModes(StringHelper.ToBytes(context.GetValue()));
				}
				return "";
			}
			if (context.Is("TerminalWidth")) {
				if (context.IsQuery()) {
					if (channelType == 0) {
						return execChannel.GetTerminalWidth().ToString();
					}
					if (channelType == 1) {
						return shellChannel.GetTerminalWidth().ToString();
					}
				}
				if (channelType == 0) {
					execChannel.SetTerminalWidth(context.GetInt());
				}
				if (channelType == 1) {
					shellChannel.SetTerminalWidth(context.GetInt());
				}
				return "";
			}
			if (context.Is("TerminalHeight")) {
				if (context.IsQuery()) {
					if (channelType == 0) {
						return execChannel.GetTerminalHeight().ToString();
					}
					if (channelType == 1) {
						return shellChannel.GetTerminalHeight().ToString();
					}
				}
				if (channelType == 0) {
					execChannel.SetTerminalHeight(context.GetInt());
				}
				if (channelType == 1) {
					shellChannel.SetTerminalHeight(context.GetInt());
				}
				return "";
			}
			if (context.Is("TerminalUsePixel")) {
				if (context.IsQuery()) {
					if (channelType == 0) {
						return execChannel.GetUseTerminalModes().ToString();
					}
					if (channelType == 1) {
						return shellChannel.GetUseTerminalModes().ToString();
					}
				}
				if (channelType == 0) {
					execChannel.SetUseTerminalModes(context.GetBool());
				}
				if (channelType == 1) {
					shellChannel.SetUseTerminalModes(context.GetBool());
				}
				return "";
			}
			// Only the set form exists. The text goes to the shell channel for any nonzero
			// channelType, and to execChannel otherwise.
			if (context.Is("StdInFile") && !context.IsQuery()) {
				ChannelSession channel;
				if (channelType != 0) { channel = shellChannel; } else { channel = execChannel; }
				channel.SetInputText(context.GetValue());
				return "";
			}
			if (context.Is("CommandHasExited") && context.IsQuery()) {
				return shellChannel.IsOpen().ToString();
			}
			// This runs the same way for a query or a set.
			if (context.Is("CloseStdIn")) {
				try {
					// The finally block makes sure ReleaseStdIn still runs when closing standard
					// input throws; the exception is then passed on to the caller.
					await shellChannel.CloseStdInAsync().ConfigureAwait(false);
				} finally {
					ReleaseStdIn();
				}
				return "";
			}
			// SCP entries from here to PreserveFileTime use scpChannel whatever channelType is.
			if (context.Is("RecursiveMode")) {
				if (context.IsQuery()) {
					return scpChannel.GetRecursive().ToString();
				}
				scpChannel.SetRecursive(context.GetBool());
				return "";
			}
			if (context.Is("DirectoryPermissions")) {
				if (context.IsQuery()) {
					return scpChannel.GetDirectoryPermissions();
				}
				scpChannel.SetDirectoryPermissions(context.GetValue());
				return "";
			}
			if (context.Is("IgnoreWarning")) {
				if (context.IsQuery()) {
					return scpChannel.GetIgnoreWarning().ToString();
				}
				scpChannel.SetIgnoreWarning(context.GetBool());
				return "";
			}
			if (context.Is("ServerResponseWindow")) {
				if (context.IsQuery()) {
					return scpChannel.GetResponseWindow().ToString();
				}
				scpChannel.SetResponseWindow(context.GetInt());
				return "";
			}
			if (context.Is("LastModifiedTime") && context.IsQuery()) {
				return scpChannel.GetLastModifiedTime();
			}
			if (context.Is("LastAccessedTime") && context.IsQuery()) {
				return scpChannel.GetLastAccessedTime();
			}
			// Only types 2 and 3 are handled here. For any other type, both query and set return
			// "" and change nothing.
			if (context.Is("PreserveFileTime")) {
				if (context.IsQuery()) {
					if (channelType == 2) {
						return scpChannel.GetPreserveFileTime().ToString();
					}
					if (channelType == 3) {
						return sftpChannel.GetPreserveFileTime().ToString();
					}
				}
				if (channelType == 2) {
					scpChannel.SetPreserveFileTime(context.GetBool());
				}
				if (channelType == 3) {
					sftpChannel.SetPreserveFileTime(context.GetBool());
				}
				return "";
			}
			if (context.Is("FileTimeFormat")) {
				if (context.IsQuery()) {
					return sftpChannel.GetFileTimeFormat();
				}
				sftpChannel.SetFileTimeFormat(context.GetText());
				return "";
			}
			if (context.Is("TransferMode")) {
				if (context.IsQuery()) {
					return sftpChannel.GetTransferMode().ToString();
				}
				sftpChannel.SetTransferMode(context.GetInt());
				return "";
			}
			// The channel stores the opposite flag, so the value is inverted both when set and
			// when read. Setting True turns UseRealPath off.
			if (context.Is("DisableRealPath")) {
				if (context.IsQuery()) {
					return (!sftpChannel.GetUseRealPath()).ToString();
				}
				sftpChannel.SetUseRealPath(!context.GetBool());
				return "";
			}
			if (context.Is("MaxFileData")) {
				if (context.IsQuery()) {
					return sftpChannel.GetMaxFileData().ToString();
				}
				sftpChannel.SetMaxFileData(context.GetInt());
				return "";
			}
			if (context.Is("ProtocolVersion")) {
				if (context.IsQuery()) {
					return sftpChannel.GetProtocolVersion().ToString();
				}
				sftpChannel.SetProtocolVersion(context.GetInt());
				return "";
			}
			if (context.Is("IgnoreFileMaskCasing")) {
				if (context.IsQuery()) {
					return sftpChannel.GetIgnoreFileMaskCasing().ToString();
				}
				sftpChannel.SetIgnoreFileMaskCasing(context.GetBool());
				return "";
			}
			if (context.Is("TransferredDataLimit")) {
				if (context.IsQuery()) {
					return sftpChannel.GetTransferredDataLimit().ToString();
				}
				sftpChannel.SetTransferredDataLimit(context.GetLong());
				return "";
			}
			if (context.Is("ResetRemotePath")) {
				if (context.IsQuery()) {
					return sftpChannel.GetResetRemotePath();
				}
				sftpChannel.SetResetRemotePath(context.GetValue());
				return "";
			}
			// A null end-of-line value from the channel is reported as an empty string.
			if (context.Is("LocalEOL")) {
				if (context.IsQuery()) {
					return sftpChannel.GetLocalEol() ?? "";
				}
				sftpChannel.SetLocalEol(context.GetText());
				return "";
			}
			if (context.Is("ServerEOL")) {
				if (context.IsQuery()) {
					return sftpChannel.GetServerEol() ?? "";
				}
				sftpChannel.SetServerEol(context.GetText());
				return "";
			}
			if (context.Is("RealTimeUpload")) {
				if (context.IsQuery()) {
					return sftpChannel.GetRealTimeUpload().ToString();
				}
				sftpChannel.SetRealTimeUpload(context.GetBool());
				return "";
			}
			if (context.Is("RealTimeUploadAgeLimit")) {
				if (context.IsQuery()) {
					return sftpChannel.GetRealTimeUploadAgeLimit().ToString();
				}
				sftpChannel.SetRealTimeUploadAgeLimit(context.GetInt());
				return "";
			}
			// The list is kept in the shared args field and not in a channel. Setting it replaces
			// the whole list, which a query joins back with commas.
			if (context.Is("IgnoreEntries")) {
				if (context.IsQuery()) {
					return StringHelper.Join(args, ",");
				}
				args = StringHelper.SplitToList(context.GetValue(), ",", true, false);
				return "";
			}
			if (context.Is("NegotiatedProtocolVersion") && context.IsQuery()) {
				return sftpChannel.GetNegotiatedProtocolVersion().ToString();
			}
			if (context.Is("AllowBackslashInName")) {
				if (context.IsQuery()) {
					return sftpChannel.GetAllowBackslashInName().ToString();
				}
				sftpChannel.SetAllowBackslashInName(context.GetBool());
				return "";
			}
			// The query value is the path to resolve, and the awaited result from sftpChannel is
			// returned as is.
			if (context.Is("ReadLink") && context.IsQuery()) {
				return await sftpChannel.ReadLinkAsync(context.GetValue(), false).ConfigureAwait(false);
			}
			if (context.Is("MaxOutstandingPackets")) {
				if (context.IsQuery()) {
					return sftpChannel.GetMaxOutstandingPackets().ToString();
				}
				sftpChannel.SetMaxOutstandingPackets(context.GetInt());
				return "";
			}
			if (context.Is("FileMaskDelimiter")) {
				if (context.IsQuery()) {
					return sftpChannel.GetFileMaskDelimiter();
				}
				sftpChannel.SetFileMaskDelimiter(context.GetText());
				return "";
			}
			if (context.Is("GetSymLinkAttrs")) {
				if (context.IsQuery()) {
					return sftpChannel.GetSymLinkAttrs().ToString();
				}
				// Cached attributes are reset only when the flag actually changes. Setting the
				// current value again keeps whatever attributes were already loaded.
				if (sftpChannel.GetSymLinkAttrs() != context.GetBool()) {
					sftpChannel.SetSymLinkAttrs(context.GetBool());
					sftpChannel.ResetAttributes();
				}
				return "";
			}
			if (context.Is("AttrAccessTime") && context.IsQuery()) {
				return sftpChannel.GetAttributes() == null ? "" : FileHelpers.FormatLsDate(sftpChannel.GetAttributes().ModifiedTime, sftpChannel.GetFileTimeFormat(), "MM/dd/yyyy HH:mm:ss");
			}
			if (context.Is("AttrCreationTime") && context.IsQuery()) {
				return sftpChannel.GetAttributes() == null ? "" : FileHelpers.FormatLsDate(sftpChannel.GetAttributes().CreationTime, sftpChannel.GetFileTimeFormat(), "MM/dd/yyyy HH:mm:ss");
			}
			if (context.Is("AttrFileType") && context.IsQuery()) {
				// When no attributes are loaded, text attributes read as "" and numeric ones as
				// "-1".
				return sftpChannel.GetAttributes() == null ? "-1" : sftpChannel.GetAttributes().FileType.ToString();
			}
			if (context.Is("AttrGroupId") && context.IsQuery()) {
				return sftpChannel.GetAttributes() == null ? "" : sftpChannel.GetAttributes().GroupName;
			}
			if (context.Is("AttrLinkCount") && context.IsQuery()) {
				return sftpChannel.GetAttributes() == null ? "-1" : sftpChannel.GetAttributes().LinkCount.ToString();
			}
			if (context.Is("AttrOwnerId") && context.IsQuery()) {
				return sftpChannel.GetAttributes() == null ? "" : sftpChannel.GetAttributes().OwnerName;
			}
			if (context.Is("AttrPermission") && context.IsQuery()) {
				return sftpChannel.GetAttributes() == null ? "-1" : sftpChannel.GetAttributes().Permissions.ToString();
			}
			// The value is read with GetText, like the other text settings on sftpChannel.
			if (context.Is("SftpServerExec")) {
				if (context.IsQuery()) {
					return sftpChannel.GetSftpServerExec();
				}
				sftpChannel.SetSftpServerExec(context.GetText());
				return "";
			}
			if (context.Is("Append") && context.IsQuery()) {
				await FlushAsync().ConfigureAwait(false);
				return "";
			}
			// For entries like this one, the query form fails the combined test and falls through
			// to BaseResolveAsync instead of running the operation.
			if (context.Is("CreateFile") && !context.IsQuery()) {
				await CreateFileAsync(context.GetValue()).ConfigureAwait(false);
				return "";
			}
			if (context.Is("DeleteFile") && !context.IsQuery()) {
				await DeleteFileAsync(context.GetValue()).ConfigureAwait(false);
				return "";
			}
			if (context.Is("Download") && context.IsQuery()) {
				await DisposeChannelAsync().ConfigureAwait(false);
				return "";
			}
			if (context.Is("Execute") && !context.IsQuery()) {
				await UploadAsync(context.GetValue()).ConfigureAwait(false);
				return "";
			}
			if (context.Is("ListDirectory") && context.IsQuery()) {
				await WaitForCloseAsync().ConfigureAwait(false);
				return "";
			}
			if (context.Is("MakeDirectory") && !context.IsQuery()) {
				await MakeDirectoryAsync(context.GetValue()).ConfigureAwait(false);
				return "";
			}
			if (context.Is("RemoveDirectory") && !context.IsQuery()) {
				await RemoveDirectoryAsync(context.GetValue()).ConfigureAwait(false);
				return "";
			}
			if (context.Is("RenameFile") && !context.IsQuery()) {
				await RenameFileAsync(context.GetValue()).ConfigureAwait(false);
				return "";
			}
			if (context.Is("UpdateFileAttributes") && context.IsQuery()) {
				await ReadToEndAsync().ConfigureAwait(false);
				return "";
			}
			if (context.Is("Upload") && context.IsQuery()) {
				await StopAsync().ConfigureAwait(false);
				return "";
			}
			// This is reached for unknown names and also for known names used in a form the chain
			// does not handle, such as setting LastModifiedTime.
			return await BaseResolveAsync(context).ConfigureAwait(false);
		}
	}
}
