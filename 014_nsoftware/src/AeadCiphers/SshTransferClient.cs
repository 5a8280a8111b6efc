/*
 * Runs one SSH connection as a remote shell, a command runner, an SCP transfer or an SFTP session,
 * chosen by an integer channel type (0 shell, 1 exec, 2 SCP, 3 SFTP, as CreateChannel and
 * GetChannelTypeName map them). The constructor builds one default channel of each kind. Public
 * methods check the selected type, validate inputs and pass an operation code to StartOperation,
 * which connects if needed, opens SFTP for codes 9–31, dispatches to a channel and records
 * asynchronous work by operation id. Completion callbacks drop that id and forward results to the
 * owner's event sink, and close paths cancel pending work and process channels until none remain.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;
using ScpIO;
namespace AeadCiphers
{
	/// <summary>
	/// Besides the public API, the class receives channel traffic through the session overrides and
	/// receives per-operation callbacks (errors, transfer progress, completions) through its
	/// IServerEvents methods.
	/// </summary>
	internal class SshTransferClient : SshClientSession, IServerEvents
	{
		/// <summary>
		/// Operation codes for StartOperation. Each operation that has a background form is
		/// followed by that form at the next higher code, for example 1 and 2, or 30 and 31.
		/// </summary>
		private  const int OpNone = 0;
		private  const int OpShellExecute = 1;
		private  const int OpShellExecuteAsync = 2;
		private  const int OpExecute = 3;
		private  const int OpExecuteAsync = 4;
		private  const int OpScpDownload = 5;
		private  const int OpScpDownloadAsync = 6;
		private  const int OpScpUpload = 7;
		private  const int OpScpUploadAsync = 8;
		private  const int OpChangeDirectory = 9;
		/// <summary>
		/// OpFirstSftp and OpLastSftp bound the SFTP range 9 to 31; StartOperation tests the same
		/// range with literals. OpFirstSftp shares its value with OpChangeDirectory.
		/// </summary>
		private  const int OpFirstSftp = 9;
		private  const int OpCreateFile = 10;
		private  const int OpCreateFileAsync = 11;
		private  const int OpDeleteFile = 12;
		private  const int OpDeleteFileAsync = 13;
		private  const int OpRenameFile = 14;
		private  const int OpRenameFileAsync = 15;
		private  const int OpCheckFileExists = 16;
		private  const int OpGetAttributes = 17;
		private  const int OpUpdateAttributes = 18;
		private  const int OpUpdateAttributesAsync = 19;
		private  const int OpMakeDirectory = 20;
		private  const int OpMakeDirectoryAsync = 21;
		private  const int OpRemoveDirectory = 22;
		private  const int OpRemoveDirectoryAsync = 23;
		private  const int OpListDirectory = 24;
		private  const int OpListDirectoryAsync = 25;
		private  const int OpDownload = 26;
		private  const int OpDownloadAsync = 27;
		private  const int OpUpload = 28;
		private  const int OpUploadAsync = 29;
		private  const int OpAppend = 30;
		private  const int OpAppendAsync = 31;
		private  const int OpLastSftp = 31;
		/// <summary>
		/// RequireChannelTypes throws with the same number as WrongChannelTypeCode; CanceledCode is
		/// set on channels whose operation is canceled.
		/// </summary>
		public const int WrongChannelTypeCode = 1039;
		public const int CanceledCode = 1040;
		/// <summary>
		/// Set once by CloseSession in SCP mode, so later calls return before aborting the transfer
		/// a second time.
		/// </summary>
		private bool _closing;
		/// <summary>
		/// SFTP counterpart of _closing: it makes CloseSession interrupt the session only once.
		/// </summary>
		private bool _sftpInterrupted;
		/// <summary>
		/// Selects the channel that most methods act on. An int field starts at 0, so a new client
		/// is in shell mode until SetChannelType is called.
		/// </summary>
		private int _channelType;
		/// <summary>
		/// Incremented by each GetServerBanner call so that successive results differ.
		/// </summary>
		private int _operationCounter;
		/// <summary>
		/// The four default channels serve the synchronous operations directly, and the
		/// asynchronous ones copy their settings into a fresh channel.
		/// </summary>
		private ShellChannel _shell;
		private CommandChannel _exec;
		private ScpCommand _scp;
		private SftpSession _sftp;
		/// <summary>
		/// Written only by operation 16 and read back by CheckAppendable right after that operation
		/// runs.
		/// </summary>
		private bool _fileExists;
		/// <summary>
		/// Filled either by the caller through SetFileAttributes or by operation 17; operations 18
		/// and 19 send whatever it holds to the server.
		/// </summary>
		private SftpAttributes _fileAttributes;
		/// <summary>
		/// Stays null when the owner is not a ClientEvents, and then every Raise or Notify method
		/// drops its event.
		/// </summary>
		private ClientEvents _events;
		private string _remoteFile = "";
		private ByteQueue2 _downloadBuffer = new ByteQueue2();
		private ByteQueue2 _uploadBuffer = new ByteQueue2();
		/// <summary>
		/// Maps each operation id to an ScpArgument holding the channel that runs it.
		/// StartOperation adds entries, and the completion callbacks near the end of the class
		/// remove them.
		/// </summary>
		private Hashtable _pendingOperations = new Hashtable();
		/// <summary>
		/// Cleared when the SFTP directory changes or a listing starts, and filled one entry at a
		/// time by NotifyProxy.
		/// </summary>
		private ObjectList _directoryListing = new ObjectList();
		/// <summary>
		/// Names set through the IgnoreEntries setting; NotifyProxy leaves out listing entries
		/// whose name matches one of them.
		/// </summary>
		private string[] _ignoredEntries = new string[0];
		/// <summary>
		/// Creates the channels in the order shell, exec, SCP, SFTP. Each CreateChannel call takes
		/// the next free slot in ChannelTable, so the four get distinct ids.
		/// </summary>
		public SshTransferClient(object owner, object settings) : base(owner, settings)
		{
			if (owner is ClientEvents)
			{
				_events = (ClientEvents)owner;
			}
			_shell = (ShellChannel)CreateChannel(0);
			_exec = (CommandChannel)CreateChannel(1);
			_scp = (ScpCommand)CreateChannel(2);
			_sftp = (SftpSession)CreateChannel(3);
		}
		public void SetChannelType(int value)
		{
			_channelType = value;
		}
		/// <summary>
		/// Only GetRemoteFile reads this field. The transfer checks use the remote name held by the
		/// SCP or SFTP channel, which ChangeDirectory sets.
		/// </summary>
		public void SetRemoteFile(string value)
		{
			_remoteFile = value;
		}
		/// <summary>
		/// Goes to the SCP channel whatever the channel type is; GetLocalFile reads the same SCP
		/// value back.
		/// </summary>
		public void SetLocalFile(string value)
		{
			_scp.SetFilePermissions(value);
		}
		/// <summary>
		/// Stored on the SFTP channel whatever the selected type is.
		/// </summary>
		public void SetOffset(long value)
		{
			_sftp.SetStartOffset(value);
		}
		public bool IsClosing()
		{
			return _closing;
		}
		public int GetChannelType()
		{
			return _channelType;
		}
		/// <summary>
		/// Returns the object's hash code and the incremented counter joined by a dot. With a hash
		/// code of 12345, two calls give "12345.1" and then "12345.2".
		/// </summary>
		public string GetServerBanner()
		{
			_operationCounter++;
			return GetHashCode().ToString() + "." + _operationCounter.ToString();
		}
		public long GetOffset()
		{
			return _sftp.GetStartOffset();
		}
		public string GetRemoteFile()
		{
			return _remoteFile;
		}
		public string GetLocalFile()
		{
			return _scp.GetFilePermissions();
		}
		public string GetShellOutput()
		{
			return _shell.GetCommand();
		}
		public byte[] GetUploadBuffer()
		{
			return _uploadBuffer.ToArray();
		}
		public byte[] GetDownloadBuffer()
		{
			return _downloadBuffer.ToArray();
		}
		/// <summary>
		/// Synchronous execution through ExecuteCommand; an empty command is ignored there without
		/// error.
		/// </summary>
		public void RunCommand(string command)
		{
			ExecuteCommand(command);
		}
		public void SendCommand(string command)
		{
			RunCommand(command);
		}
		/// <summary>
		/// Only the SCP (2) and SFTP (3) types use this value; shell and exec modes ignore it
		/// without error.
		/// </summary>
		public void SetBooleanOption(bool value)
		{
			if (_channelType == 2)
			{
				_scp.SetOverwriteExisting(value);
			}
			if (_channelType == 3)
			{
				_sftp.SetOverwrite(value);
			}
		}
		public void SetStringOption(string value)
		{
			if (_channelType == 2)
			{
				_scp.SetLocalPath(value);
			}
			if (_channelType == 3)
			{
				_sftp.SetLocalFileName(value);
			}
		}
		public void SendText(string value)
		{
			WriteText(value);
		}
		/// <summary>
		/// In SFTP mode this runs operation 9, which changes the remote directory and clears the
		/// cached listing. In SCP mode it only stores the remote directory for the next transfer.
		/// </summary>
		public void WriteText(string value)
		{
			if (_channelType == 2)
			{
				_scp.SetRemoteDirectory(value);
			}
			if (_channelType == 3)
			{
				StartOperation(9, value);
			}
		}
		public string GetCurrentDirectory()
		{
			return GetRemotePath();
		}
		/// <summary>
		/// Sets the remote file name on the SCP or SFTP channel, which Download and Upload later
		/// require.
		/// </summary>
		public void ChangeDirectory(string value)
		{
			if (_channelType == 2)
			{
				_scp.SetRemoteFileName(value);
			}
			if (_channelType == 3)
			{
				_sftp.SetRemoteFileName(value);
			}
		}
		/// <summary>
		/// Returns the overwrite flag of the SCP or SFTP channel, and false for shell and exec.
		/// </summary>
		public bool IsCommandDone()
		{
			if (_channelType == 2)
			{
				return _scp.GetOverwriteExisting();
			}
			return _channelType == 3 && _sftp.IsOverwrite();
		}
		public string GetSpecialPath()
		{
			if (_channelType == 2)
			{
				return _scp.GetLocalPath();
			}
			if (_channelType == 3)
			{
				return _sftp.GetLocalFileName();
			}
			return "";
		}
		/// <summary>
		/// In SFTP mode the channel is opened here on first use once connected, so the returned
		/// working directory comes from an opened session. Without a connection the stored value is
		/// returned as it is.
		/// </summary>
		public string GetRemotePath()
		{
			if (_channelType == 2)
			{
				return _scp.GetRemoteDirectory();
			}
			if (_channelType == 3)
			{
				if (IsConnected() && !_sftp.IsOpened())
				{
					_sftp.Open(this);
				}
				return _sftp.GetRemoteWorkingDirectory();
			}
			return "";
		}
		public string GetRemoteFileName()
		{
			if (_channelType == 2)
			{
				return _scp.GetRemoteFileName();
			}
			if (_channelType == 3)
			{
				return _sftp.GetRemoteFileName();
			}
			return "";
		}
		/// <summary>
		/// Only shell and exec channels carry an exit status; the other types report 0.
		/// </summary>
		public int GetExitCode()
		{
			if (_channelType == 0)
			{
				return _shell.GetExitStatus();
			}
			if (_channelType == 1)
			{
				return _exec.GetExitStatus();
			}
			return 0;
		}
		/// <summary>
		/// In shell mode the shell channel is opened on the first write; the exec channel is not
		/// opened here. Data goes out at once on an open channel and is otherwise kept as the
		/// channel's stdin bytes.
		/// </summary>
		public void WriteBytes(byte[] data)
		{
			if (_channelType == 0 && !_shell.IsOpened())
			{
				_shell.Open(this);
			}
			// Every type other than 0, including SCP and SFTP, selects the exec channel here.
			TerminalChannel channel = ((_channelType != 0) ? ((TerminalChannel)_exec) : ((TerminalChannel)_shell));
			if (channel.IsOpened())
			{
				channel.SendData(data, 0, data.Length);
				return;
			}
			channel.SetStdinBytes(data);
		}
		public void SendBytes(byte[] data)
		{
			WriteBytes(data);
		}
		/// <summary>
		/// The text is turned into bytes with the session encoding before being written.
		/// </summary>
		public void SendString(string text)
		{
			WriteBytes(BufferHelper.GetBytes(text, GetEncoding()));
		}
		/// <summary>
		/// Returns the live table, so callers see entries added and removed later.
		/// </summary>
		public Hashtable GetPendingOperations()
		{
			return _pendingOperations;
		}
		public void SetFileAttributes(SftpAttributes value)
		{
			_fileAttributes = value;
		}
		/// <summary>
		/// Operation 17 runs synchronously and stores the server's answer in _fileAttributes.
		/// </summary>
		public void RequestAttributes()
		{
			RequireChannelType(3);
			StartOperation(OpGetAttributes, null);
		}
		/// <summary>
		/// Always sends a new request first, so a value set earlier through SetFileAttributes is
		/// replaced by the server's answer.
		/// </summary>
		public SftpAttributes GetFileAttributes()
		{
			RequestAttributes();
			return _fileAttributes;
		}
		/// <summary>
		/// Returns false without contacting the server when not connected; otherwise it returns the
		/// result that operation 16 wrote.
		/// </summary>
		public bool CheckAppendable()
		{
			RequireChannelType(3);
			if (!IsConnected())
			{
				return false;
			}
			StartOperation(OpCheckFileExists, null);
			return _fileExists;
		}
		public bool CanAppend()
		{
			return CheckAppendable();
		}
		public ObjectList GetDirectoryListing()
		{
			return _directoryListing;
		}
		/// <summary>
		/// Resets only the four default channels; channels created for background operations are
		/// not reset here.
		/// </summary>
		public override void ResetSessionState()
		{
			base.ResetSessionState();
			_shell.ResetState();
			_exec.ResetState();
			_scp.ResetState();
			_sftp.ResetState();
		}
		/// <summary>
		/// Dispatches on the setting name. A get returns the current value as text, while a set
		/// applies the value and falls through to return "". Some names are actions that start an
		/// operation. When a get's channel type matches no branch, control falls into the set part,
		/// which also skips that type, and "" is returned. Unknown names go to the base class.
		/// </summary>
		protected internal override string GetOrSetConfig(ConfigArgs args)
		{
			if (args.IsName("ShellPrompt"))
			{
				if (args.IsGet())
				{
					// Prompt and response byte values cross this boundary in BufferHelper's
					// encoded text form; a set decodes them back to bytes.
					return BufferHelper.EncodeBytes(_shell.GetFailurePattern());
				}
				_shell.SetFailurePattern(BufferHelper.DecodeBytes(args.GetValue()));
			}
			else if (args.IsName("ShellPromptExpression"))
			{
				if (args.IsGet())
				{
					return _shell.GetPromptRegex();
				}
				_shell.SetPromptRegex(args.GetValue());
			}
			else if (args.IsName("UseTerminal"))
			{
				// The terminal settings below apply to the shell channel in type 0 and the exec
				// channel in type 1.
				if (args.IsGet())
				{
					if (_channelType == 0)
					{
						return _shell.IsPtyRequested().ToString() ?? "";
					}
					if (_channelType == 1)
					{
						return _exec.IsPtyRequested().ToString() ?? "";
					}
				}
				if (_channelType == 0)
				{
					_shell.SetPtyRequested(args.GetBool());
				}
				if (_channelType == 1)
				{
					_exec.SetPtyRequested(args.GetBool());
				}
			}
			else if (args.IsName("TerminalType"))
			{
				if (args.IsGet())
				{
					if (_channelType == 0)
					{
						return _shell.GetTermType();
					}
					if (_channelType == 1)
					{
						return _exec.GetTermType();
					}
				}
				if (_channelType == 0)
				{
					_shell.SetTermType(args.GetText());
				}
				if (_channelType == 1)
				{
					_exec.SetTermType(args.GetText());
				}
			}
			else if (args.IsName("ExtraUserPrompt"))
			{
				if (args.IsGet())
				{
					return BufferHelper.EncodeBytes(_shell.GetFirstPattern());
				}
				_shell.SetFirstPattern(BufferHelper.DecodeBytes(args.GetValue()));
			}
			else if (args.IsName("ExtraUser"))
			{
				if (args.IsGet())
				{
					return BufferHelper.EncodeBytes(_shell.GetFirstResponse());
				}
				_shell.SetFirstResponse(BufferHelper.DecodeBytes(args.GetValue()));
			}
			else if (args.IsName("ExtraPasswordPrompt"))
			{
				if (args.IsGet())
				{
					return BufferHelper.EncodeBytes(_shell.GetSecondPattern());
				}
				_shell.SetSecondPattern(BufferHelper.DecodeBytes(args.GetValue()));
			}
			else if (args.IsName("ExtraPassword"))
			{
				if (args.IsGet())
				{
					return BufferHelper.EncodeBytes(_shell.GetSecondResponse());
				}
				_shell.SetSecondResponse(BufferHelper.DecodeBytes(args.GetValue()));
			}
			else if (args.IsName("UpdateTerminalSize") && args.IsGet())
			{
				// Acts only when the shell requests a terminal. It opens the shell if needed and
				// then sends the stored columns, rows and pixel flag, whatever channel type is
				// selected.
				if (_shell.IsPtyRequested())
				{
					if (!_shell.IsOpened())
					{
						_shell.Open(this);
					}
					ResizeTerminal(_shell, _shell.GetTermColumns(), _shell.GetTermRows(), _shell.GetTerminalFlag());
				}
			}
			else if (args.IsName("StripANSI"))
			{
				if (args.IsGet())
				{
					// Stripping is on exactly when a TransformFilter is installed on the shell,
					// and it is reported as "True" or "False".
					if (_shell.GetTransformer() == null)
					{
						return "False";
					}
					return "True";
				}
				if (args.GetBool())
				{
					_shell.SetTransformer(new TransformFilter());
				}
				else
				{
					_shell.SetTransformer(null);
				}
			}
			else if (args.IsName("CommandEOL"))
			{
				// Line ending for sent commands, kept on the shell in type 0 and on the exec
				// channel in every other type.
				TerminalChannel channel = ((_channelType != 0) ? ((TerminalChannel)_exec) : ((TerminalChannel)_shell));
				if (args.IsGet())
				{
					return channel.GetLineEnding();
				}
				channel.SetLineEnding(args.GetValue());
			}
			else if (args.IsName("TerminalModes"))
			{
				if (args.IsGet())
				{
					// The stored mode data is read as pairs of an opcode byte and a 32-bit value
					// until an opcode of 0. The pairs are joined as "op=value" with commas, so
					// opcode 1 with value 3 gives "1=3".
					DataEventArgs modes = new DataEventArgs(_shell.GetTerminalModes());
					byte opcode = 0;
					HexDumpBuilder builder = new HexDumpBuilder();
					while ((opcode = modes.ReadByte()) != 0)
					{
						if (builder.Length > 0)
						{
							builder.Append(",");
						}
						builder.Append(opcode.ToString() + "=" + modes.ReadUInt32().ToString());
					}
					return builder.GetText();
				}
				// Parses "op=value" pairs separated by commas and stops at the first opcode 0. For
				// example "1=3,2=5" writes two pairs. A value that is not numeric makes byte.Parse
				// or int.Parse throw, and an opcode above 255 overflows byte.Parse.
				string[] pairs = BufferHelper.Split(args.GetValue(), ",", true);
				DataEventArgs encoded = new DataEventArgs();
				for (int i = 0; i < pairs.Length; i++)
				{
					string[] parts = BufferHelper.Split(pairs[i], "=", true);
					byte modeCode = byte.Parse(parts[0]);
					if (modeCode == 0)
					{
						break;
					}
					encoded.WriteByte(modeCode);
					encoded.WriteUInt32(int.Parse(parts[1]));
				}
				// The closing 0 opcode is what ends the read loop of the get branch above.
				encoded.AppendByte(0);
				_shell.SetTerminalModes(encoded.ToArray());
			}
			else if (args.IsName("EncodedTerminalModes"))
			{
				// Raw mode data in BufferHelper's encoded form, taken from the channel that
				// matches the type.
				if (args.IsGet())
				{
					if (_channelType == 0)
					{
						return BufferHelper.EncodeBytes(_shell.GetTerminalModes());
					}
					if (_channelType == 1)
					{
						return BufferHelper.EncodeBytes(_exec.GetTerminalModes());
					}
				}
				if (_channelType == 0)
				{
					_shell.SetTerminalModes(BufferHelper.DecodeBytes(args.GetValue()));
				}
				if (_channelType == 1)
				{
					_exec.SetTerminalModes(BufferHelper.DecodeBytes(args.GetValue()));
				}
			}
			else if (args.IsName("TerminalWidth"))
			{
				if (args.IsGet())
				{
					if (_channelType == 0)
					{
						return _shell.GetTermColumns().ToString() ?? "";
					}
					if (_channelType == 1)
					{
						return _exec.GetTermColumns().ToString() ?? "";
					}
				}
				if (_channelType == 0)
				{
					_shell.SetTermColumns(args.GetInt());
				}
				if (_channelType == 1)
				{
					_exec.SetTermColumns(args.GetInt());
				}
			}
			else if (args.IsName("TerminalHeight"))
			{
				if (args.IsGet())
				{
					if (_channelType == 0)
					{
						return _shell.GetTermRows().ToString() ?? "";
					}
					if (_channelType == 1)
					{
						return _exec.GetTermRows().ToString() ?? "";
					}
				}
				if (_channelType == 0)
				{
					_shell.SetTermRows(args.GetInt());
				}
				if (_channelType == 1)
				{
					_exec.SetTermRows(args.GetInt());
				}
			}
			else if (args.IsName("TerminalUsePixel"))
			{
				if (args.IsGet())
				{
					if (_channelType == 0)
					{
						return _shell.GetTerminalFlag().ToString() ?? "";
					}
					if (_channelType == 1)
					{
						return _exec.GetTerminalFlag().ToString() ?? "";
					}
				}
				if (_channelType == 0)
				{
					_shell.SetTerminalFlag(args.GetBool());
				}
				if (_channelType == 1)
				{
					_exec.SetTerminalFlag(args.GetBool());
				}
			}
			else if (args.IsName("StdInFile") && !args.IsGet())
			{
				// Only the set form exists: the file name goes to the shell in type 0 and to the
				// exec channel otherwise.
				TerminalChannel stdinChannel = ((_channelType != 0) ? ((TerminalChannel)_exec) : ((TerminalChannel)_shell));
				stdinChannel.SetStdinFile(args.GetValue());
			}
			else
			{
				if (args.IsName("CommandHasExited") && args.IsGet())
				{
					// Reports whether the exec channel has closed, whatever channel type is
					// selected.
					return _exec.IsClosed().ToString() ?? "";
				}
				// Responds to both get and set. It waits for the exec channel, and CompleteWait
				// sits in the finally block so it runs even when the wait throws.
				if (args.IsName("CloseStdIn"))
				{
					try
					{
						_exec.WaitForCompletion();
					}
					finally
					{
						CompleteWait();
					}
				}
				else if (args.IsName("RecursiveMode"))
				{
					if (args.IsGet())
					{
						return _scp.GetRecursive().ToString() ?? "";
					}
					_scp.SetRecursive(args.GetBool());
				}
				else if (args.IsName("DirectoryPermissions"))
				{
					if (args.IsGet())
					{
						return _scp.GetDirectoryPermissions();
					}
					_scp.SetDirectoryPermissions(args.GetValue());
				}
				else if (args.IsName("IgnoreWarning"))
				{
					if (args.IsGet())
					{
						return _scp.GetContinueOnError().ToString() ?? "";
					}
					_scp.SetContinueOnError(args.GetBool());
				}
				else if (args.IsName("ServerResponseWindow"))
				{
					if (args.IsGet())
					{
						return _scp.GetPacketBatchSize().ToString() ?? "";
					}
					_scp.SetPacketBatchSize(args.GetInt());
				}
				else
				{
					if (args.IsName("LastModifiedTime") && args.IsGet())
					{
						return _scp.GetModifiedTimeText();
					}
					if (args.IsName("LastAccessedTime") && args.IsGet())
					{
						return _scp.GetAccessTimeText();
					}
					// Preserving file times applies to SCP and SFTP; each keeps its own flag.
					if (args.IsName("PreserveFileTime"))
					{
						if (args.IsGet())
						{
							if (_channelType == 2)
							{
								return _scp.GetPreserveTimes().ToString() ?? "";
							}
							if (_channelType == 3)
							{
								return _sftp.ArePreserveTimes().ToString() ?? "";
							}
						}
						if (_channelType == 2)
						{
							_scp.SetPreserveTimes(args.GetBool());
						}
						if (_channelType == 3)
						{
							_sftp.SetPreserveTimes(args.GetBool());
						}
					}
					else if (args.IsName("FileTimeFormat"))
					{
						if (args.IsGet())
						{
							return _sftp.GetTimeZone();
						}
						_sftp.SetTimeZone(args.GetText());
					}
					else if (args.IsName("TransferMode"))
					{
						if (args.IsGet())
						{
							return _sftp.GetTransferFlags().ToString() ?? "";
						}
						_sftp.SetTransferFlags(args.GetInt());
					}
					else if (args.IsName("DisableRealPath"))
					{
						if (args.IsGet())
						{
							// The setting is the inverse of the channel flag, so setting
							// DisableRealPath to True turns path canonicalizing off.
							return (!_sftp.IsCanonicalizingPaths()).ToString() ?? "";
						}
						_sftp.SetCanonicalizePaths(!args.GetBool());
					}
					else if (args.IsName("MaxFileData"))
					{
						if (args.IsGet())
						{
							return _sftp.GetMaxPayloadSize().ToString() ?? "";
						}
						_sftp.SetMaxPayloadSize(args.GetInt());
					}
					else if (args.IsName("ProtocolVersion"))
					{
						if (args.IsGet())
						{
							return _sftp.GetMaxDraftVersion().ToString() ?? "";
						}
						_sftp.SetMaxDraftVersion(args.GetInt());
					}
					else if (args.IsName("IgnoreFileMaskCasing"))
					{
						if (args.IsGet())
						{
							return _sftp.IsMatchPatternsEnabled().ToString() ?? "";
						}
						_sftp.SetMatchPatternsEnabled(args.GetBool());
					}
					else if (args.IsName("TransferredDataLimit"))
					{
						if (args.IsGet())
						{
							return _sftp.GetTransferLimit().ToString() ?? "";
						}
						_sftp.SetTransferLimit(args.GetLong());
					}
					else if (args.IsName("ResetRemotePath"))
					{
						if (args.IsGet())
						{
							return _sftp.GetRemoteWorkingDirectory();
						}
						_sftp.SetRemoteWorkingDirectory(args.GetValue());
					}
					else if (args.IsName("LocalEOL"))
					{
						if (args.IsGet())
						{
							return _sftp.GetTextEncoding() ?? "";
						}
						_sftp.SetTextEncoding(args.GetText());
					}
					else if (args.IsName("ServerEOL"))
					{
						if (args.IsGet())
						{
							return _sftp.GetNewline() ?? "";
						}
						_sftp.SetNewline(args.GetText());
					}
					else if (args.IsName("RealTimeUpload"))
					{
						if (args.IsGet())
						{
							return _sftp.IsThrottleEnabled().ToString() ?? "";
						}
						_sftp.SetThrottleEnabled(args.GetBool());
					}
					else if (args.IsName("RealTimeUploadAgeLimit"))
					{
						if (args.IsGet())
						{
							return _sftp.GetTransferPriority().ToString() ?? "";
						}
						_sftp.SetTransferPriority(args.GetInt());
					}
					else if (args.IsName("IgnoreEntries"))
					{
						if (args.IsGet())
						{
							return BufferHelper.Join(_ignoredEntries, ",");
						}
						// Stored as a comma-separated list and joined back with commas on a get.
						_ignoredEntries = BufferHelper.SplitList(args.GetValue(), ",", true, false);
					}
					else
					{
						if (args.IsName("NegotiatedProtocolVersion") && args.IsGet())
						{
							return _sftp.GetProtocolVersion().ToString() ?? "";
						}
						if (args.IsName("AllowBackslashInName"))
						{
							if (args.IsGet())
							{
								return _sftp.IsWindowsPaths().ToString() ?? "";
							}
							_sftp.SetWindowsPaths(args.GetBool());
						}
						else
						{
							if (args.IsName("ReadLink") && !args.IsGet())
							{
								// The only set that returns a value: the result of BeginReadLink
								// for the given path.
								return _sftp.BeginReadLink(args.GetValue(), false);
							}
							if (args.IsName("MaxOutstandingPackets"))
							{
								if (args.IsGet())
								{
									return _sftp.GetPipelineDepth().ToString() ?? "";
								}
								_sftp.SetPipelineDepth(args.GetInt());
							}
							else if (args.IsName("FileMaskDelimiter"))
							{
								if (args.IsGet())
								{
									return _sftp.GetFilterSeparator();
								}
								_sftp.SetFilterSeparator(args.GetText());
							}
							else if (args.IsName("GetSymLinkAttrs"))
							{
								if (args.IsGet())
								{
									return _sftp.IsUseLstat().ToString() ?? "";
								}
								// Acts only when the value changes. Cached attributes are cleared
								// so later lookups use the new mode.
								if (_sftp.IsUseLstat() != args.GetBool())
								{
									_sftp.SetUseLstat(args.GetBool());
									_sftp.ClearCachedAttributes();
								}
							}
							else
							{
								if (args.IsName("AttrAccessTime") && args.IsGet())
								{
									// The Attr settings read the SFTP channel's current entry.
									// Times use the channel's time zone and the MM/dd/yyyy
									// HH:mm:ss pattern. Without an entry, text values are "" and
									// numeric ones are "-1".
									if (_sftp.GetCurrentEntry() != null)
									{
										return ProtocolHelpers.FormatTime(_sftp.GetCurrentEntry().AccessTime, _sftp.GetTimeZone(), "MM/dd/yyyy HH:mm:ss");
									}
									return "";
								}
								if (args.IsName("AttrCreationTime") && args.IsGet())
								{
									if (_sftp.GetCurrentEntry() != null)
									{
										return ProtocolHelpers.FormatTime(_sftp.GetCurrentEntry().ModifyTime, _sftp.GetTimeZone(), "MM/dd/yyyy HH:mm:ss");
									}
									return "";
								}
								if (args.IsName("AttrFileType") && args.IsGet())
								{
									return ((_sftp.GetCurrentEntry() != null) ? (_sftp.GetCurrentEntry().Version.ToString() ?? "") : "-1") ?? "";
								}
								if (args.IsName("AttrGroupId") && args.IsGet())
								{
									if (_sftp.GetCurrentEntry() != null)
									{
										return _sftp.GetCurrentEntry().GroupName;
									}
									return "";
								}
								if (args.IsName("AttrLinkCount") && args.IsGet())
								{
									return ((_sftp.GetCurrentEntry() != null) ? (_sftp.GetCurrentEntry().LinkCount.ToString() ?? "") : "-1") ?? "";
								}
								if (args.IsName("AttrOwnerId") && args.IsGet())
								{
									if (_sftp.GetCurrentEntry() != null)
									{
										return _sftp.GetCurrentEntry().OwnerName;
									}
									return "";
								}
								if (args.IsName("AttrPermission") && args.IsGet())
								{
									return ((_sftp.GetCurrentEntry() != null) ? (_sftp.GetCurrentEntry().Permissions.ToString() ?? "") : "-1") ?? "";
								}
								if (args.IsName("SftpServerExec"))
								{
									if (args.IsGet())
									{
										return _sftp.GetFallbackCommand();
									}
									_sftp.SetFallbackCommand(args.GetText());
								}
								else if (args.IsName("Append") && args.IsGet())
								{
									// Action settings: names that take no argument run on a get,
									// and names that take one run on a set with the value as the
									// argument. All of them return "".
									Append();
								}
								else if (args.IsName("CreateFile") && !args.IsGet())
								{
									CreateFile(args.GetValue());
								}
								else if (args.IsName("DeleteFile") && !args.IsGet())
								{
									DeleteFile(args.GetValue());
								}
								else if (args.IsName("Download") && args.IsGet())
								{
									Download();
								}
								else if (args.IsName("Execute") && !args.IsGet())
								{
									ExecuteCommand(args.GetValue());
								}
								else if (args.IsName("ListDirectory") && args.IsGet())
								{
									ListDirectory();
								}
								else if (args.IsName("MakeDirectory") && !args.IsGet())
								{
									MakeDirectory(args.GetValue());
								}
								else if (args.IsName("RemoveDirectory") && !args.IsGet())
								{
									RemoveDirectory(args.GetValue());
								}
								else if (args.IsName("RenameFile") && !args.IsGet())
								{
									RenameFile(args.GetValue());
								}
								else if (args.IsName("UpdateFileAttributes") && args.IsGet())
								{
									UpdateFileAttributes();
								}
								else if (args.IsName("Upload") && args.IsGet())
								{
									Upload();
								}
								else
								{
									// Any name not matched above is handled by the base session.
									return base.GetOrSetConfig(args);
								}
							}
						}
					}
				}
			}
			return "";
		}
		/// <summary>
		/// Requires SFTP and starts operation 31, the background append, returning its operation
		/// id.
		/// </summary>
		public string GetLastOutput()
		{
			RequireChannelType(3);
			return StartOperation(31, null);
		}
		public void Append()
		{
			RequireChannelType(3);
			StartOperation(OpAppend, null);
		}
		/// <summary>
		/// An empty name throws before any request. Operation 10 sets the remote name and starts
		/// opening the file synchronously.
		/// </summary>
		public void CreateFile(string fileName)
		{
			RequireChannelType(3);
			if (fileName.Length == 0)
			{
				string message = "You must set RemoteFile before attempting a download or upload.";
				throw new EngineException(1107, message);
			}
			StartOperation(10, fileName);
		}
		/// <summary>
		/// Same check as CreateFile, but operation 11 runs in the background and its id is returned
		/// and recorded as pending.
		/// </summary>
		public string ReadFile(string fileName)
		{
			RequireChannelType(3);
			if (fileName.Length == 0)
			{
				string message = "You must set RemoteFile before attempting a download or upload.";
				throw new EngineException(1107, message);
			}
			return StartOperation(11, fileName);
		}
		/// <summary>
		/// No empty-name check here. Operation 12 sets the remote name and deletes synchronously.
		/// </summary>
		public void DeleteFile(string fileName)
		{
			RequireChannelType(3);
			StartOperation(OpDeleteFile, fileName);
		}
		/// <summary>
		/// Starts operation 13, the background delete of the named file, and returns its operation
		/// id.
		/// </summary>
		public string ResolveFileName(string fileName)
		{
			RequireChannelType(3);
			return StartOperation(13, fileName);
		}
		/// <summary>
		/// SCP needs a download target (stream or local path) and a remote file or directory. A
		/// missing one is reported through OnError2 and the method returns without throwing. SFTP
		/// instead throws an EngineException when its remote name is empty.
		/// </summary>
		public void Download()
		{
			RequireChannelTypes(2, 3);
			if (_channelType == 2)
			{
				if (_scp.GetOutputStream() == null && BufferHelper.IsEmpty(_scp.GetLocalPath()))
				{
					OnError2(1101, "You must set LocalFile or DownloadStream before attempting to download.");
					return;
				}
				if (BufferHelper.IsEmpty(_scp.GetRemoteFileName()) && BufferHelper.IsEmpty(_scp.GetRemoteDirectory()))
				{
					OnError2(1101, "You must set RemoteFile or RemotePath before attempting a download or upload.");
					return;
				}
				StartOperation(5, null);
			}
			else if (_channelType == 3)
			{
				if (BufferHelper.IsEmpty(_sftp.GetRemoteFileName()))
				{
					string message = "You must set RemoteFile before attempting a download or upload.";
					throw new EngineException(1107, message);
				}
				StartOperation(OpDownload, null);
			}
		}
		/// <summary>
		/// Background form of Download: it returns the operation id, or "" when an SCP check fails
		/// or the type matches neither branch.
		/// </summary>
		public string DownloadToString()
		{
			RequireChannelTypes(2, 3);
			if (_channelType == 2)
			{
				if (_scp.GetOutputStream() == null && BufferHelper.IsEmpty(_scp.GetLocalPath()))
				{
					OnError2(1101, "You must set LocalFile or DownloadStream before attempting to download.");
					return "";
				}
				if (BufferHelper.IsEmpty(_scp.GetRemoteFileName()) && BufferHelper.IsEmpty(_scp.GetRemoteDirectory()))
				{
					OnError2(1101, "You must set RemoteFile or RemotePath before attempting a download or upload.");
					return "";
				}
				return StartOperation(6, null);
			}
			if (_channelType == 3)
			{
				if (BufferHelper.IsEmpty(_sftp.GetRemoteFileName()))
				{
					string message = "You must set RemoteFile before attempting a download or upload.";
					throw new EngineException(1107, message);
				}
				return StartOperation(OpDownloadAsync, null);
			}
			return "";
		}
		/// <summary>
		/// The empty-path check applies only when SFTP is already open. Otherwise StartOperation
		/// opens the channel and the listing starts.
		/// </summary>
		public void ListDirectory()
		{
			RequireChannelType(3);
			if (_sftp.IsOpened() && _sftp.GetRemoteWorkingDirectory().Length == 0)
			{
				throw new EngineException(1106, "You must set RemotePath before attempting to list the directory.");
			}
			StartOperation(OpListDirectory, null);
		}
		public string ListDirectoryText()
		{
			RequireChannelType(3);
			if (_sftp.IsOpened() && _sftp.GetRemoteWorkingDirectory().Length == 0)
			{
				throw new EngineException(1106, "You must set RemotePath before attempting to list the directory.");
			}
			return StartOperation(OpListDirectoryAsync, null);
		}
		public void MakeDirectory(string path)
		{
			RequireChannelType(3);
			StartOperation(OpMakeDirectory, path);
		}
		public string MakeDirectoryText(string path)
		{
			RequireChannelType(3);
			return StartOperation(OpMakeDirectoryAsync, path);
		}
		public void RemoveDirectory(string path)
		{
			RequireChannelType(3);
			StartOperation(OpRemoveDirectory, path);
		}
		public string RemoveDirectoryText(string path)
		{
			RequireChannelType(3);
			return StartOperation(OpRemoveDirectoryAsync, path);
		}
		public void RenameFile(string newName)
		{
			RequireChannelType(3);
			StartOperation(OpRenameFile, newName);
		}
		public string RenameFileText(string newName)
		{
			RequireChannelType(3);
			return StartOperation(OpRenameFileAsync, newName);
		}
		/// <summary>
		/// Sets the download target stream: the SCP output stream or the SFTP download stream,
		/// depending on the type.
		/// </summary>
		public void SetAttributeValues(StreamAdapter stream)
		{
			if (_channelType == 2)
			{
				_scp.SetOutputStream(stream);
			}
			else if (_channelType == 3)
			{
				_sftp.SetDownloadStream(stream);
			}
		}
		/// <summary>
		/// Refuses to run until attributes are present, whether set by the caller or fetched by
		/// RequestAttributes.
		/// </summary>
		public void UpdateFileAttributes()
		{
			RequireChannelType(3);
			if (_fileAttributes == null)
			{
				string message = "FileAttributes must be set to a valid value before attempting to update remote file properties.";
				throw new EngineException(1100, message);
			}
			StartOperation(OpUpdateAttributes, null);
		}
		public string UpdateFileAttributesText()
		{
			RequireChannelType(3);
			if (_fileAttributes == null)
			{
				string message = "FileAttributes must be set to a valid value before attempting to update remote file properties.";
				throw new EngineException(1100, message);
			}
			return StartOperation(OpUpdateAttributesAsync, null);
		}
		/// <summary>
		/// SCP checks the remote name or directory first and then the local source (input stream or
		/// local path); a failure is reported through OnError2 without throwing.
		/// </summary>
		public void Upload()
		{
			RequireChannelTypes(2, 3);
			if (_channelType == 2)
			{
				if (BufferHelper.IsEmpty(_scp.GetRemoteFileName()) && BufferHelper.IsEmpty(_scp.GetRemoteDirectory()))
				{
					OnError2(1101, "You must set RemoteFile or RemotePath before attempting a download or upload.");
					return;
				}
				if (_scp.GetInputStream() == null && BufferHelper.IsEmpty(_scp.GetLocalPath()))
				{
					OnError2(1101, "You must set LocalFile or DownloadStream before attempting to download.");
					return;
				}
				StartOperation(7, null);
			}
			else if (_channelType == 3)
			{
				if (BufferHelper.IsEmpty(_sftp.GetRemoteFileName()))
				{
					string message = "You must set RemoteFile before attempting a download or upload.";
					throw new EngineException(1107, message);
				}
				StartOperation(OpUpload, null);
			}
		}
		public string UploadText()
		{
			RequireChannelTypes(2, 3);
			if (_channelType == 2)
			{
				if (BufferHelper.IsEmpty(_scp.GetRemoteFileName()) && BufferHelper.IsEmpty(_scp.GetRemoteDirectory()))
				{
					OnError2(1101, "You must set RemoteFile or RemotePath before attempting a download or upload.");
					return "";
				}
				if (_scp.GetInputStream() == null && BufferHelper.IsEmpty(_scp.GetLocalPath()))
				{
					OnError2(1101, "You must set LocalFile or DownloadStream before attempting to download.");
					return "";
				}
				return StartOperation(8, null);
			}
			if (_channelType == 3)
			{
				if (BufferHelper.IsEmpty(_sftp.GetRemoteFileName()))
				{
					string message = "You must set RemoteFile before attempting a download or upload.";
					throw new EngineException(1107, message);
				}
				return StartOperation(OpUploadAsync, null);
			}
			return "";
		}
		/// <summary>
		/// Sets the upload source stream: the SCP input stream or the SFTP upload stream.
		/// </summary>
		public void SetAttributeSettings(StreamAdapter stream)
		{
			if (_channelType == 2)
			{
				_scp.SetInputStream(stream);
			}
			else if (_channelType == 3)
			{
				_sftp.SetUploadStream(stream);
			}
		}
		/// <summary>
		/// Shell mode uses operation 1 and exec mode uses operation 3; an empty command returns
		/// without doing anything.
		/// </summary>
		public void ExecuteCommand(string command)
		{
			RequireChannelTypes(0, 1);
			if (BufferHelper.IsEmpty(command))
			{
				return;
			}
			if (_channelType == 0)
			{
				StartOperation(1, command);
			}
			if (_channelType == 1)
			{
				StartOperation(3, command);
			}
		}
		/// <summary>
		/// Background form of ExecuteCommand. In exec mode the default channel's stdin file and
		/// bytes are cleared after the operation starts, so they are not reused by later commands
		/// on it.
		/// </summary>
		public string ExecuteCommandText(string command)
		{
			RequireChannelTypes(0, 1);
			if (BufferHelper.IsEmpty(command))
			{
				return "";
			}
			if (_channelType == 0)
			{
				return StartOperation(2, command);
			}
			if (_channelType == 1)
			{
				string operationId = StartOperation(4, command);
				_exec.SetStdinFile("");
				_exec.SetStdinBytes(null);
				return operationId;
			}
			return "";
		}
		/// <summary>
		/// Central dispatcher for every operation code. It returns the channel-issued operation id
		/// for background work and "" for most synchronous work. The whole setup runs under
		/// SyncRoot, so concurrent callers cannot interleave channel setup with writes to the
		/// pending table.
		/// </summary>
		private string StartOperation(int operation, object argument)
		{
			ShellChannel shell = null;
			CommandChannel command = null;
			ScpCommand scp = null;
			SftpSession sftp = null;
			string operationId = "";
			Channel channel = null;
			lock (SyncRoot)
			{
				// Every operation except 9 (change directory) first marks the session connected,
				// so only a directory change can run without a connection.
				if (operation != 9 && !IsConnected())
				{
					SetConnected(true);
				}
				// Opens the SFTP channel lazily for codes 9–31. For code 9 without a connection
				// this step is skipped and only local state changes.
				if (operation >= 9 && operation <= 31 && !_sftp.IsOpened() && IsConnected())
				{
					_sftp.Open(this);
				}
				switch (operation)
				{
				// Synchronous shell and exec cases reuse the default channel. Their background
				// twins create a new channel, copy the default's settings, mark it active and keep
				// the id returned by the run call.
				case 1:
					shell = _shell;
					shell.SetCommand((string)argument);
					if (!shell.IsOpened())
					{
						shell.Open(this);
					}
					shell.RunShell();
					break;
				case 2:
					shell = (ShellChannel)CreateChannel(0);
					shell.CopyFrom(_shell);
					shell.SetCommand((string)argument);
					shell.SetActive(true);
					if (!shell.IsOpened())
					{
						shell.Open(this);
					}
					operationId = shell.RunShell();
					channel = shell;
					break;
				case 3:
					command = _exec;
					command.SetCommand((string)argument);
					if (!command.IsOpened())
					{
						command.Open(this);
					}
					command.RunCommand();
					break;
				case 4:
					command = (CommandChannel)CreateChannel(1);
					command.CopyFrom(_exec);
					command.SetCommand((string)argument);
					command.SetActive(true);
					if (!command.IsOpened())
					{
						command.Open(this);
					}
					operationId = command.RunCommand();
					channel = command;
					break;
				// BuildCommand(true) prepares an SCP download and BuildCommand(false) an upload;
				// the background forms do the same on a copied channel.
				case 5:
					scp = _scp;
					scp.BuildCommand(true);
					if (!scp.IsOpened())
					{
						scp.Open(this);
					}
					scp.Download();
					break;
				case 6:
					scp = (ScpCommand)CreateChannel(2);
					scp.CopyFrom(_scp);
					scp.BuildCommand(true);
					scp.SetActive(true);
					if (!scp.IsOpened())
					{
						scp.Open(this);
					}
					operationId = scp.Download();
					channel = scp;
					break;
				case 7:
					scp = _scp;
					scp.BuildCommand(false);
					if (!scp.IsOpened())
					{
						scp.Open(this);
					}
					scp.Upload();
					break;
				case 8:
					scp = (ScpCommand)CreateChannel(2);
					scp.CopyFrom(_scp);
					scp.BuildCommand(false);
					scp.SetActive(true);
					if (!scp.IsOpened())
					{
						scp.Open(this);
					}
					operationId = scp.Upload();
					channel = scp;
					break;
				case 9:
					sftp = _sftp;
					sftp.ChangeRemoteDirectory((string)argument);
					_directoryListing.Clear();
					break;
				// Paired cases share one call whose flag is true for the higher, background code;
				// for example 11 becomes BeginOpenFile(true).
				case 10:
				case 11:
					sftp = _sftp;
					sftp.SetRemoteFileName((string)argument);
					operationId = sftp.BeginOpenFile(operation == 11);
					channel = sftp;
					break;
				case 12:
				case 13:
					sftp = _sftp;
					sftp.SetRemoteFileName((string)argument);
					operationId = sftp.BeginDeleteFile(operation == 13);
					channel = sftp;
					break;
				case 14:
				case 15:
					sftp = _sftp;
					operationId = sftp.BeginRenameFile((string)argument, operation == OpRenameFileAsync);
					channel = sftp;
					break;
				// Operations 16 and 17 finish synchronously and store their result in a field.
				// They set no channel, so nothing is recorded as pending.
				case 16:
					sftp = _sftp;
					_fileExists = sftp.CheckFileExists(false);
					break;
				case 17:
					sftp = _sftp;
					_fileAttributes = sftp.GetFileAttributes(false);
					break;
				case 18:
				case 19:
					sftp = _sftp;
					operationId = sftp.BeginSetAttributes(_fileAttributes, operation == OpUpdateAttributesAsync);
					channel = sftp;
					break;
				case 20:
				case 21:
					sftp = _sftp;
					operationId = sftp.BeginCreateDirectories((string)argument, operation == OpMakeDirectoryAsync);
					channel = sftp;
					break;
				case 22:
				case 23:
					sftp = _sftp;
					operationId = sftp.BeginRemoveDirectory((string)argument, operation == OpRemoveDirectoryAsync);
					channel = sftp;
					break;
				case 24:
				case 25:
					sftp = _sftp;
					_directoryListing.Clear();
					operationId = sftp.ListDirectory(operation == OpListDirectoryAsync);
					channel = sftp;
					break;
				case 26:
				case 27:
					sftp = _sftp;
					operationId = sftp.BeginDownloadFile(operation == OpDownloadAsync);
					channel = sftp;
					break;
				// Upload and append share BeginUploadFile. The first flag is true for upload (28,
				// 29) and the second is true for background work (29, 31). So 30 passes (false,
				// false) and 31 passes (false, true).
				case 28:
				case 29:
				case 30:
				case 31:
					sftp = _sftp;
					operationId = sftp.BeginUploadFile(operation == OpUpload || operation == OpUploadAsync, operation == 31 || operation == OpUploadAsync);
					channel = sftp;
					break;
				}
				// Any case that set a channel and got a non-empty id is recorded, including
				// synchronous SFTP cases whose call returned an id.
				if (channel != null && !BufferHelper.IsEmpty(operationId))
				{
					ScpArgument pending = new ScpArgument(operationId, channel);
					ThreadWaiter.Put(_pendingOperations, operationId, pending);
				}
			}
			return operationId;
		}
		/// <summary>
		/// SFTP work is canceled by id on the default SFTP channel; other channels get the cancel
		/// error code set. Unknown ids are ignored. The entry stays in the table until its
		/// completion callback removes it.
		/// </summary>
		public void CancelOperation(string operationId)
		{
			ScpArgument pending = (ScpArgument)ThreadWaiter.Get(_pendingOperations, operationId);
			if (pending != null)
			{
				if (pending.owner is SftpSession)
				{
					_sftp.CancelRequestForPath(operationId);
				}
				else
				{
					pending.owner.SetError(CanceledCode, "Operation has been canceled.");
				}
			}
		}
		/// <summary>
		/// For SFTP entries the whole session's requests are canceled. Other channels are marked
		/// canceled and processed at once so their completion can fire.
		/// </summary>
		public void CancelAllOperations()
		{
			if (ThreadWaiter.Count(_pendingOperations) <= 0)
			{
				return;
			}
			IEnumerator enumerator = ThreadWaiter.GetKeyEnumerator(_pendingOperations);
			while (enumerator.MoveNext())
			{
				string operationId = (string)enumerator.Current;
				ScpArgument pending = (ScpArgument)ThreadWaiter.Get(_pendingOperations, operationId);
				if (pending.owner is SftpSession)
				{
					((SftpSession)pending.owner).CancelAll();
				}
				else
				{
					pending.owner.SetError(CanceledCode, "Operation has been canceled.");
					pending.owner.Process();
				}
			}
		}
		private string GetChannelTypeName(int channelType)
		{
			switch (channelType)
			{
			case 1:
				return "SExec";
			case 0:
				return "SShell";
			case 2:
				return "SCP";
			case 3:
				return "Sftp";
			default:
				return "Unknown";
			}
		}
		/// <summary>
		/// Passing -1 as the alternative means that only the one required type is accepted.
		/// </summary>
		private void RequireChannelType(int required)
		{
			RequireChannelTypes(required, -1);
		}
		/// <summary>
		/// With type 0 selected, RequireChannelTypes(2, 3) throws code 1039 with a message naming
		/// 'SCP' or 'Sftp' as the required type.
		/// </summary>
		private void RequireChannelTypes(int required, int alternative)
		{
			if (required != _channelType && alternative != _channelType)
			{
				string text = "This operation cannot be completed with the selected ChannelType. A channel of type '";
				text += GetChannelTypeName(required);
				if (alternative != -1)
				{
					text += "' or '";
					text += GetChannelTypeName(alternative);
				}
				text += "' is required but does not exist. Set ChannelType and try again.";
				throw new EngineException(1039, text);
			}
		}
		/// <summary>
		/// Logs SFTP packets only above log level 1. The level-above-2 test is passed on to the
		/// formatter together with the file-data setting.
		/// </summary>
		public void SendTerminalModes(DataEventArgs packet, bool outgoing)
		{
			if (GetLogLevel() > 1)
			{
				OnLog(GetLogLevel(), SftpClient.FormatPacketLog(packet, outgoing, GetLogLevel() > 2, GetLogSftpFileData()), InfoCategory);
			}
		}
		/// <summary>
		/// After the base reset, the four default channels are registered in ChannelTable again
		/// under their own ids.
		/// </summary>
		protected internal override void ResetKeyState()
		{
			base.ResetKeyState();
			ThreadWaiter.Put(ChannelTable, _shell.GetId(), _shell);
			ThreadWaiter.Put(ChannelTable, _exec.GetId(), _exec);
			ThreadWaiter.Put(ChannelTable, _scp.GetId(), _scp);
			ThreadWaiter.Put(ChannelTable, _sftp.GetId(), _sftp);
		}
		/// <summary>
		/// SCP mode sets _closing once under the lock, wakes all waiters and then aborts the
		/// transfer outside the lock. SFTP mode does the same with _sftpInterrupted, but only while
		/// connected, and then calls the base interrupt. Shell and exec modes interrupt directly.
		/// </summary>
		public override void CloseSession()
		{
			if (_channelType == 2)
			{
				object syncRoot = SyncRoot;
				bool lockTaken = false;
				try
				{
					Monitor.Enter(syncRoot, ref lockTaken);
					if (_closing)
					{
						return;
					}
					_closing = true;
					// Wakes threads waiting on SyncRoot so they observe the new flag.
					ThreadWaiter.PulseAll(SyncRoot);
				}
				finally
				{
					if (lockTaken)
					{
						Monitor.Exit(syncRoot);
					}
				}
				AbortTransfer();
				return;
			}
			if (_channelType == 3)
			{
				if (!IsConnected())
				{
					return;
				}
				object syncRoot = SyncRoot;
				bool lockTaken = false;
				try
				{
					Monitor.Enter(syncRoot, ref lockTaken);
					if (_sftpInterrupted)
					{
						return;
					}
					_sftpInterrupted = true;
					ThreadWaiter.PulseAll(SyncRoot);
				}
				finally
				{
					if (lockTaken)
					{
						Monitor.Exit(syncRoot);
					}
				}
				base.InterruptSession();
			}
			else
			{
				InterruptSession();
			}
		}
		/// <summary>
		/// Runs a keep-alive tick first. If it throws an EngineException, that error is set on
		/// every channel found. Each channel is then processed by kind: exec when active and past
		/// step 0, shell when active, SCP when active, and SFTP while its channel is not closed.
		/// </summary>
		public override void DisposeChannels()
		{
			EngineException error = null;
			try
			{
				OnKeepAliveTick(0);
			}
			catch (EngineException ex)
			{
				error = ex;
			}
			Hashtable channels = GetChannels();
			ObjectList finished = new ObjectList();
			IEnumerator enumerator = ThreadWaiter.GetKeyEnumerator(ChannelTable);
			while (enumerator.MoveNext())
			{
				string key = (string)enumerator.Current;
				Channel channel = (Channel)ThreadWaiter.Get(channels, key);
				if (error != null && channel != null)
				{
					channel.SetError(error.GetCode(), error.GetDescription());
				}
				if (channel is CommandChannel)
				{
					if (channel != null && channel.IsActive() && channel.GetStep() != 0)
					{
						channel.Process();
					}
				}
				else if (channel is ShellChannel)
				{
					if (channel != null && channel.IsActive())
					{
						channel.Process();
					}
				}
				else if (channel is ScpCommand)
				{
					if (channel != null && channel.IsActive())
					{
						channel.Process();
						if (channel.IsChannelClosed() && !channel.IsOpened())
						{
							// Active SCP channels that are closed and no longer open are collected
							// for removal from ChannelTable.
							finished.Add(channel.GetId());
						}
					}
				}
				else if (channel is SftpSession && channel != null && !channel.IsChannelClosed())
				{
					channel.Process();
				}
			}
			// Removal waits until the enumeration has finished and then walks the collected ids
			// from the end.
			for (int i = finished.Count - 1; i >= 0; i--)
			{
				ChannelTable.Remove(finished[i]);
			}
		}
		/// <summary>
		/// Cancels every pending operation and then keeps processing channels until the completion
		/// callbacks have emptied the pending table; only after that does the base close run.
		/// </summary>
		public override void CloseAll(bool force)
		{
			if (ThreadWaiter.Count(_pendingOperations) > 0)
			{
				IEnumerator enumerator = ThreadWaiter.GetKeyEnumerator(_pendingOperations);
				while (enumerator.MoveNext())
				{
					string operationId = (string)enumerator.Current;
					CancelOperation(operationId);
				}
				while (ThreadWaiter.Count(_pendingOperations) > 0)
				{
					DisposeChannels();
				}
			}
			base.CloseAll(force);
		}
		/// <summary>
		/// A closing SCP channel is put back into GetChannels() under its id before its OnClose
		/// runs.
		/// </summary>
		protected internal override void NotifyChannelClosed(SshChannel channel)
		{
			if (channel is ScpCommand)
			{
				ThreadWaiter.Put(GetChannels(), channel.GetId(), channel);
			}
			((Channel)channel).OnClose();
		}
		/// <summary>
		/// Session-level packets are handed to the channel object that owns them; the next two
		/// overrides do the same for extended data and channel requests.
		/// </summary>
		protected internal override void NotifyChannelRequest(SshChannel channel, DataEventArgs packet)
		{
			((Channel)channel).OnData(packet);
		}
		protected internal override void OnChannelExtendedData(SshChannel channel, DataEventArgs packet)
		{
			((Channel)channel).OnExtendedData(packet);
		}
		protected internal override void NotifyChannelEvent(SshChannel channel, string requestType, DataEventArgs packet, bool[] success)
		{
			((Channel)channel).HandleRequest(requestType, packet, success);
		}
		/// <summary>
		/// Searches ChannelTable for a free slot starting at NextChannelIndex and wraps modulo the
		/// maximum count, throwing after a full lap. With a maximum of 4, a start at 2 and slots 2
		/// and 3 taken, it tries 3, then 0, and uses 0 if free.
		/// </summary>
		private Channel CreateChannel(int channelType)
		{
			int index = NextChannelIndex;
			while (ThreadWaiter.Get(ChannelTable, index.ToString() ?? "") != null)
			{
				index = (index + 1) % GetMaxChannelCount();
				if (index == NextChannelIndex)
				{
					throw new EngineException(ErrorChannelOpen, "No channels available.");
				}
			}
			NextChannelIndex = index;
			LogInfo("Attempting to open \"session\" channel [" + index.ToString() + "].");
			Channel result = null;
			switch (channelType)
			{
			case 0:
				result = new ShellChannel(index.ToString() ?? "");
				break;
			case 1:
				result = new CommandChannel(index.ToString() ?? "");
				break;
			case 2:
				result = new ScpCommand(index.ToString() ?? "");
				break;
			case 3:
				result = new SftpSession(index.ToString() ?? "");
				break;
			}
			result.Initialize(index, GetMaxWindowSize(), GetMaxPacketSize());
			ThreadWaiter.Put(ChannelTable, index.ToString() ?? "", result);
			return result;
		}
		/// <summary>
		/// Forwards the status code and description to the owner's connected event.
		/// </summary>
		public override void OnCloseReceived(int statusCode, string description)
		{
			if (_events != null)
			{
				_events.FireConnected(statusCode, description);
			}
		}
		public override void OnConnectionStatus(string connectionEvent, int statusCode, string description, string extra)
		{
			if (_events != null)
			{
				_events.FireConnectionStatus(connectionEvent, statusCode, description);
			}
		}
		/// <summary>
		/// Cancels pending work before notifying. In SFTP mode the channel state is reset so a
		/// later connection starts fresh.
		/// </summary>
		public override void OnDisconnectReceived(int statusCode, string description)
		{
			CancelAllOperations();
			if (_channelType == 3)
			{
				_sftp.Reset2();
				_sftp.Reset();
			}
			if (_events != null)
			{
				_events.FireDisconnected(statusCode, description);
			}
		}
		/// <summary>
		/// Session-level errors carry no operation id and no paths.
		/// </summary>
		public override void OnError2(int errorCode, string description)
		{
			if (_events != null)
			{
				_events.FireError("", errorCode, description, "", "");
			}
		}
		public void RaiseError(string operationId, int errorCode, string description)
		{
			if (_events != null)
			{
				_events.FireError(operationId, errorCode, description, "", "");
			}
		}
		public void NotifyAuthPrompt(string operationId, int errorCode, string description, string remotePath, string localPath)
		{
			if (_events != null)
			{
				_events.FireError(operationId, errorCode, description, remotePath, localPath);
			}
		}
		/// <summary>
		/// Output bytes are forwarded with their operation id; the channel argument is not passed
		/// on.
		/// </summary>
		public void RaiseStderr(string operationId, SshChannel channel, byte[] data)
		{
			if (_events != null)
			{
				_events.FireStderr(operationId, data);
			}
		}
		public void RaiseStdout(string operationId, SshChannel channel, byte[] data)
		{
			if (_events != null)
			{
				_events.FireStdout(operationId, data);
			}
		}
		/// <summary>
		/// Each ignored name is lowercased with the invariant culture and compared exactly with the
		/// entry's file name. Matching entries are neither stored nor reported, and the rest are
		/// added to the listing before the event fires.
		/// </summary>
		public void NotifyProxy(string operationId, DirectoryEntry entry)
		{
			for (int i = 0; i < _ignoredEntries.Length; i++)
			{
				if (entry.GetFileName().Equals(_ignoredEntries[i].ToLower(CultureInfo.InvariantCulture)))
				{
					return;
				}
			}
			_directoryListing.Add(entry);
			if (_events != null)
			{
				_events.FireDirList(operationId, entry.GetEntryText(), entry.GetFileName(), entry.IsDirectory(), entry.GetFileSize(), entry.GetModifiedTime(), entry.IsSymlink());
			}
		}
		public void NotifyAuthResult(string operationId, int direction, string description, string remotePath, string localPath)
		{
			if (_events != null)
			{
				_events.FireEndTransfer(operationId, direction, description, remotePath, localPath);
			}
		}
		public void NotifyAuthList(string operationId, int direction, string description, string remotePath, string localPath, string[] details)
		{
			if (_events != null)
			{
				_events.FireStartTransfer(operationId, direction, description, remotePath, localPath, details);
			}
		}
		/// <summary>
		/// The cancel array is created here and not read after the event. NotifyAuthData passes the
		/// caller's array, so a cancel set by the handler reaches that caller.
		/// </summary>
		public void RaiseTransfer(string operationId, int direction, string description, string remotePath, string localPath, long bytesTransferred, int percentDone, byte[] data)
		{
			if (_events != null)
			{
				bool[] cancel = new bool[1];
				_events.FireTransfer(operationId, direction, description, remotePath, localPath, bytesTransferred, percentDone, data, cancel);
			}
		}
		public void NotifyAuthData(string operationId, int direction, string description, string remotePath, string localPath, long bytesTransferred, int percentDone, byte[] data, bool[] cancel)
		{
			if (_events != null)
			{
				_events.FireTransfer(operationId, direction, description, remotePath, localPath, bytesTransferred, percentDone, data, cancel);
			}
		}
		/// <summary>
		/// Like each completion callback below, it removes the operation id from the pending table
		/// before firing. That removal is what lets the wait loop in CloseAll end.
		/// </summary>
		public void RaiseExecuteComplete(string operationId, int errorCode, string description, int exitStatus)
		{
			_pendingOperations.Remove(operationId);
			if (_events != null)
			{
				_events.FireExecuteComplete(operationId, errorCode, description, exitStatus);
			}
		}
		/// <summary>
		/// Completion of a download; the id is dropped from the pending table.
		/// </summary>
		public void NotifyHostKey(string operationId, int errorCode, string description, string remotePath, string localPath, string extra)
		{
			_pendingOperations.Remove(operationId);
			if (_events != null)
			{
				_events.FireDownloadComplete(operationId, errorCode, description, remotePath, localPath, extra);
			}
		}
		/// <summary>
		/// Completion of an upload; the id is dropped from the pending table.
		/// </summary>
		public void NotifyKeyOffer(string operationId, int errorCode, string description, string remotePath, string localPath, string extra)
		{
			_pendingOperations.Remove(operationId);
			if (_events != null)
			{
				_events.FireUploadComplete(operationId, errorCode, description, remotePath, localPath, extra);
			}
		}
		/// <summary>
		/// Completion of an append operation.
		/// </summary>
		public void NotifyKeyAccept(string operationId, int errorCode, string description, string remotePath, string localPath, string extra)
		{
			_pendingOperations.Remove(operationId);
			if (_events != null)
			{
				_events.FireAppendComplete(operationId, errorCode, description, remotePath, localPath, extra);
			}
		}
		/// <summary>
		/// Completion of a file-open operation started by codes 10 and 11.
		/// </summary>
		public void NotifyChannelOpen(string operationId, int errorCode, string description, string remotePath, string localPath)
		{
			_pendingOperations.Remove(operationId);
			if (_events != null)
			{
				_events.FireCreateFileComplete(operationId, errorCode, description, remotePath, localPath);
			}
		}
		/// <summary>
		/// Completion of a delete started by codes 12 and 13.
		/// </summary>
		public void NotifyChannelClose(string operationId, int errorCode, string description, string remotePath, string localPath)
		{
			_pendingOperations.Remove(operationId);
			if (_events != null)
			{
				_events.FireDeleteFileComplete(operationId, errorCode, description, remotePath, localPath);
			}
		}
		/// <summary>
		/// Completion of a directory listing; the entries themselves arrived earlier through
		/// NotifyProxy.
		/// </summary>
		public void NotifyChannelData(string operationId, int errorCode, string description, string remotePath)
		{
			_pendingOperations.Remove(operationId);
			if (_events != null)
			{
				_events.FireListDirectoryComplete(operationId, errorCode, description, remotePath);
			}
		}
		/// <summary>
		/// Completion of a directory creation started by codes 20 and 21.
		/// </summary>
		public void NotifyChannelEof(string operationId, int errorCode, string description, string remotePath)
		{
			_pendingOperations.Remove(operationId);
			if (_events != null)
			{
				_events.FireMakeDirectoryComplete(operationId, errorCode, description, remotePath);
			}
		}
		/// <summary>
		/// Completion of a directory removal started by codes 22 and 23.
		/// </summary>
		public void NotifyChannelRequest(string operationId, int errorCode, string description, string remotePath, string localPath)
		{
			_pendingOperations.Remove(operationId);
			if (_events != null)
			{
				_events.FireRemoveDirectoryComplete(operationId, errorCode, description, remotePath, localPath);
			}
		}
		/// <summary>
		/// Completion of a rename, carrying both the old and the new path.
		/// </summary>
		public void NotifyChannelReply(string operationId, int errorCode, string description, string remotePath, string localPath, string newPath)
		{
			_pendingOperations.Remove(operationId);
			if (_events != null)
			{
				_events.FireRenameFileComplete(operationId, errorCode, description, remotePath, localPath, newPath);
			}
		}
		/// <summary>
		/// Completion of an attribute update started by codes 18 and 19.
		/// </summary>
		public void NotifyChannelState(string operationId, int errorCode, string description, string remotePath, string localPath)
		{
			_pendingOperations.Remove(operationId);
			if (_events != null)
			{
				_events.FireUpdateFileAttributesComplete(operationId, errorCode, description, remotePath, localPath);
			}
		}
	}
}
