/*
 * Runs one remote command or shell over a single SSH session channel and routes its byte streams.
 * Input leaves through WriteBytes, PumpStdIn or SendStdInFile. Output arrives through
 * NotifyChannelRequest and OnChannelExtendedData, which copy it to optional stdout and stderr
 * stream adapters, pass it through the optional TransformFilter, and hand it to the abstract
 * OnStdOutData and OnStdErrData hooks. Exit status and signal text are captured from channel
 * requests, and a close of the channel wakes threads waiting on SyncRoot and can log the session
 * off. Terminal settings are read and written as named config entries in GetOrSetConfig, and
 * ResetSessionState restores defaults and closes any attached streams.
 */
using System;
using ScpIO;

namespace AeadCiphers
{
	/// <summary>
	/// Subclasses supply SendText and the two output hooks, and the base session delivers channel
	/// events to the overrides below.
	/// </summary>
	internal abstract class CommandChannel2 : SshClientSession
	{
		/// <summary>
		/// Events are handled only when their channel argument is this exact reference; events for
		/// other channels are ignored, apart from the reply flag set in NotifyChannelEvent.
		/// </summary>
		protected internal SshChannel Channel;

		protected internal int ExitStatus;

		/// <summary>
		/// Set by NotifyChannelClosed and cleared again by ClearOutput and _initProperties.
		/// </summary>
		protected internal bool ChannelClosed;

		/// <summary>
		/// When no channel exists yet, WriteBytes stores outgoing bytes here, and PumpStdIn later
		/// drains them to the channel.
		/// </summary>
		protected internal StreamAdapter StdInStream;

		protected internal StreamAdapter StdOutStream;

		protected internal StreamAdapter StdErrStream;

		protected internal bool UsePixelTerminal;

		/// <summary>
		/// When null, output reaches the hooks unchanged; the raw copies written to StdOutStream
		/// and StdErrStream are never filtered in either case.
		/// </summary>
		protected internal TransformFilter Filter;

		public abstract void SendText(string command);

		public abstract void OnStdErrData(byte[] data);

		public abstract void OnStdOutData(byte[] data);

		protected internal bool UseTerminal = true;

		protected internal String TerminalType = "vt100";

		protected internal string CommandEol = "\n";

		protected internal string OutputText = "";

		protected internal string PendingStdIn = "";

		/// <summary>
		/// Holds SSH terminal modes as repeated opcode byte plus 32-bit value, ended by a zero
		/// opcode; the default single byte is only that terminator, so GetTerminalModes returns an
		/// empty string.
		/// </summary>
		protected internal byte[] EncodedModes = new byte[1];

		protected internal string ExitSignal = "";

		protected internal int TerminalWidth = 80;

		protected internal int TerminalHeight = 24;

		protected internal bool DisconnectOnClose = true;

		public CommandChannel2(object parent, object param) : base(parent, param)
		{
			_initProperties();
		}

		/// <summary>
		/// Closes each attached stream and ignores IOExceptions from Close, so one failing stream
		/// does not keep the others from being released. TerminalType, UseTerminal and PendingStdIn
		/// keep their values.
		/// </summary>
		private void _initProperties()
		{
			CommandEol = "\n";
			OutputText = "";
			Channel = null;
			EncodedModes = new byte[1];
			ExitStatus = 0;
			ExitSignal = "";
			ChannelClosed = false;
			TerminalWidth = 80;
			TerminalHeight = 24;
			UsePixelTerminal = false;
			DisconnectOnClose = true;
			Filter = null;
			if (StdInStream != null)
			{
				try
				{
					StdInStream.Close();
				}
				catch (System.IO.IOException)
				{
				}
				StdInStream = null;
			}
			if (StdOutStream != null)
			{
				try
				{
					StdOutStream.Close();
				}
				catch (System.IO.IOException)
				{
				}
				StdOutStream = null;
			}
			if (StdErrStream != null)
			{
				try
				{
					StdErrStream.Close();
				}
				catch (System.IO.IOException)
				{
				}
				StdErrStream = null;
			}
		}

		public string GetOutput()
		{
			return OutputText;
		}

		public void SendCommand(string command)
		{
			SendText(command);
		}

		public bool IsFilterEnabled()
		{
			return Filter != null;
		}

		public void EnableFilter(bool enable)
		{
			if (enable)
			{
				Filter = new TransformFilter();
			}
			else
			{
				Filter = null;
			}
		}

		public string GetCommandEol()
		{
			return CommandEol;
		}

		public void SetCommandEol(string eol)
		{
			this.CommandEol = (eol != null) ? eol : "";
		}

		public string GetTerminalType()
		{
			return TerminalType;
		}

		public void SetTerminalType(string termType)
		{
			this.TerminalType = termType;
		}

		/// <summary>
		/// Turns EncodedModes back into text; for example, opcode 3 with value 127 followed by the
		/// terminator becomes "3=127". Reading stops at the first zero opcode, so the array must
		/// end with one.
		/// </summary>
		public string GetTerminalModes()
		{
			DataEventArgs ms = new DataEventArgs(EncodedModes);
			byte opCode = 0;
			HexDumpBuilder result = new HexDumpBuilder();
			while ((opCode = ms.ReadByte()) != 0)
			{
				if (result.Length > 0)
				{
					result.Append(",");
				}
				result.Append(opCode.ToString() + "=" + ms.ReadInt().ToString());
			}
			return result.GetText();
		}

		/// <summary>
		/// Example: "3=127,5=4" is written as opcode 3, int 127, opcode 5, int 4, then the closing
		/// zero.
		/// </summary>
		public void SetTerminalModes(string terminalModes)
		{
			// Format: opCode=value pairs separated by ','
			String[] pairs = BufferHelper.SplitTokens(terminalModes, ",", true);
			DataEventArgs terminalOptionWrite = new DataEventArgs();
			for (int i = 0; i < pairs.Length; i++)
			{
				String[] optVal = BufferHelper.SplitTokens(pairs[i], "=", true);
				// byte.Parse throws on a non-numeric opcode or one above 255. An opcode of 0 ends
				// parsing, and any pairs after it are dropped.
				byte i_optVal = byte.Parse(optVal[0]);
				if (i_optVal == 0)
				{
					break;
				}
				terminalOptionWrite.WriteByte(i_optVal);
				terminalOptionWrite.WriteInt(int.Parse(optVal[1]));
			}
			// The closing zero is appended even for an empty list, so EncodedModes always ends
			// with a terminator.
			terminalOptionWrite.Write(0);
			EncodedModes = terminalOptionWrite.ToArray();
		}

		public int GetExitStatus()
		{
			return ExitStatus;
		}

		public string GetExitSignal()
		{
			return ExitSignal;
		}

		public void Write(byte[] b)
		{
			WriteBytes(b);
		}

		public void WriteText(string s)
		{
			WriteBytes(BufferHelper.GetBytes(s, GetCharset()));
		}

		/// <summary>
		/// With an open channel the bytes are sent at once. Without one they replace StdInStream,
		/// discarding anything set earlier by SetStdIn or a previous call, so that PumpStdIn can
		/// send them once the channel exists.
		/// </summary>
		public void WriteBytes(byte[] b)
		{
			if (Channel != null)
			{
				Channel.SendData(b, 0, b.Length);
			}
			else
			{
				StdInStream = new ByteArrayInput(b);
			}
		}

		/// <summary>
		/// Unlike WriteBytes, this needs Channel to be set; off and len select the slice that is
		/// sent.
		/// </summary>
		public void WriteRange(byte[] b, int off, int len)
		{
			Channel.SendData(b, off, len);
		}

		public void SetStdIn(StreamAdapter @in)
		{
			StdInStream = @in;
		}

		public void SetStdOut(StreamAdapter @out)
		{
			StdOutStream = @out;
		}

		public void SetStdErr(StreamAdapter err)
		{
			StdErrStream = err;
		}

		/// <summary>
		/// Reads StdInStream in ChannelBufferSize chunks and sends each one until Read returns 0 or
		/// less; the stream is not closed here. Channel must be set, and IOExceptions are rethrown
		/// as EngineException with IoErrorCode.
		/// </summary>
		protected internal void PumpStdIn()
		{
			if (StdInStream != null)
			{
				try
				{
					int off = 0;
					byte[] newbuf = new byte[ChannelBufferSize];
					while ((off = StdInStream.Read(newbuf, 0, newbuf.Length)) > 0)
					{
						Channel.SendData(newbuf, 0, off);
					}
				}
				catch (System.IO.IOException e)
				{
					string msg = "Could not send std in to executing command: " + EngineException.GetStackTrace(e);
					throw new EngineException(e, IoErrorCode, msg);
				}
			}
		}

		protected internal void SendStdInFile(String path)
		{
			// While the channel is missing or still pending, only the path is remembered in
			// PendingStdIn and the file is not opened.
			if (Channel == null || Channel.IsPending())
			{
				PendingStdIn = path;
				return;
			}
			ReadOnlyFileStream fis = null;
			bool stop = false;
			try
			{
				fis = new ReadOnlyFileStream(path);
				int off = 0;
				long bSent = 0;
				byte[] inbuf = new byte[ChannelBufferSize];
				LogInfo("[StdInFile] Start sending \"" + path + "\".");
				while ((off = fis.Read(inbuf, 0, inbuf.Length)) > 0)
				{
					Channel.SendData(inbuf, 0, off);
					bSent += off;
					LogInfo("[StdInFile] " + bSent.ToString() + " bytes sent for \"" + path + "\".");
					// Cancellation is checked after each chunk is sent, so at most one chunk goes
					// out after CancelException is set.
					if (CancelException != null)
					{
						LogInfo("[StdInFile] " + CancelException.GetMessage());
						stop = true;
						break;
					}
				}
				if (!stop)
				{
					LogInfo("[StdInFile] Finish sending \"" + path + "\".");
				}
			}
			catch (System.IO.IOException e)
			{
				throw new EngineException(IoErrorCode, "An I/O exception has occurred: " + EngineException.GetStackTrace(e));
			}
			finally
			{
				if (fis != null)
				{
					try
					{
						fis.Close();
					}
					catch (Exception)
					{
					}
					fis = null;
				}
				// Runs on success, cancel and failure alike, so PendingStdIn never keeps a path
				// that has already been attempted.
				PendingStdIn = "";
			}
		}

		public override void ResetSessionState()
		{
			_initProperties();
			// Local fields are reset before the base session state.
			base.ResetSessionState();
		}

		public void Send(string s)
		{
			SendCommand(s);
		}

		public override void OnData(byte[] buffer)
		{
			OnDataRange(buffer, 0, buffer.Length);
		}

		/// <summary>
		/// Data that arrives while no channel exists is dropped.
		/// </summary>
		public virtual void OnDataRange(byte[] buffer, int currentPosition, int length)
		{
			if (Channel != null)
			{
				Channel.SendData(buffer, currentPosition, length);
			}
		}

		public override void HandleEof()
		{
			InterruptSession();
		}

		/// <summary>
		/// Each known name returns its current value on a get, while a set updates the field and
		/// falls through to return an empty string. StdInFile is set-only, so a get of it goes to
		/// the base class along with every unknown name. Booleans come back as bool.ToString gives
		/// them, "True" or "False".
		/// </summary>
		protected internal override string GetOrSetConfig(ConfigArgs e)
		{
			if (e.NameEquals("CommandEOL"))
			{
				if (e.IsGet())
				{
					return GetCommandEol();
				}
				SetCommandEol(e.GetValue());
			}
			else if (e.NameEquals("TerminalModes"))
			{
				if (e.IsGet())
				{
					return GetTerminalModes();
				}
				SetTerminalModes(e.GetValue());
			}
			else if (e.NameEquals("EncodedTerminalModes"))
			{
				if (e.IsGet())
				{
					return BufferHelper.BytesToString(EncodedModes);
				}
				EncodedModes = BufferHelper.StringToBytes(e.GetValue());
			}
			else if (e.NameEquals("TerminalWidth"))
			{
				if (e.IsGet())
				{
					return TerminalWidth.ToString();
				}
				TerminalWidth = e.GetInt();
			}
			else if (e.NameEquals("TerminalHeight"))
			{
				if (e.IsGet())
				{
					return TerminalHeight.ToString();
				}
				TerminalHeight = e.GetInt();
			}
			else if (e.NameEquals("TerminalUsePixel"))
			{
				if (e.IsGet())
				{
					return UsePixelTerminal.ToString();
				}
				UsePixelTerminal = e.GetBool();
			}
			else if (e.NameEquals("StdInFile") && !e.IsGet())
			{
				SendStdInFile(e.GetValue());
			}
			else if (e.NameEquals("DisconnectOnChannelClose"))
			{
				if (e.IsGet())
				{
					return DisconnectOnClose.ToString();
				}
				DisconnectOnClose = e.GetBool();
			}
			else if (e.NameEquals("UseTerminal"))
			{
				if (e.IsGet())
				{
					return UseTerminal.ToString();
				}
				UseTerminal = e.GetBool();
			}
			else if (e.NameEquals("TerminalType"))
			{
				if (e.IsGet())
				{
					return GetTerminalType();
				}
				SetTerminalType(e.GetString());
			}
			else
			{
				return base.GetOrSetConfig(e);
			}
			return "";
		}

		/// <summary>
		/// Prepares for a new command by clearing collected text and the closed flag before
		/// ResetChannels.
		/// </summary>
		internal void ClearOutput()
		{
			OutputText = "";
			ChannelClosed = false;
			ResetChannels();
		}

		/// <summary>
		/// The flag is set before waiters on SyncRoot are notified, so a woken thread can observe
		/// the close. Logoff runs only after that, and only when DisconnectOnClose is set.
		/// </summary>
		protected internal override void NotifyChannelClosed(SshChannel c)
		{
			if (c == Channel)
			{
				ChannelClosed = true;
				ThreadWaiter.Notify(SyncRoot);
				if (DisconnectOnClose)
				{
					Logoff();
				}
			}
		}

		protected internal override void NotifyChannelRequest(SshChannel c, DataEventArgs data)
		{
			if (c == Channel)
			{
				// Raw bytes go to StdOutStream before filtering, and only the hook receives the
				// Filter output. A write failure raises a warning and detaches the stream, so
				// later data skips it.
				byte[] toWrite = data.ReadBytes();
				if (StdOutStream != null)
				{
					try
					{
						StdOutStream.Write(toWrite, 0, toWrite.Length);
					}
					catch (System.IO.IOException e)
					{
						OnError(WarningCode, "Could not write to StdOutStream: " + EngineException.GetStackTrace(e));
						StdOutStream = null;
					}
				}
				if (Filter != null)
				{
					toWrite = Filter.Apply(toWrite);
				}
				OnStdOutData(toWrite);
			}
		}

		protected internal override void OnChannelExtendedData(SshChannel c, DataEventArgs data)
		{
			if (c == Channel)
			{
				int type = data.ReadInt();
				// Extended data type 1 is the stderr stream in SSH (RFC 4254); any other type is
				// reported as a warning, and its payload is left unread.
				if (type == 1)
				{
					byte[] toWrite = data.ReadBytes();
					if (StdErrStream != null)
					{
						try
						{
							StdErrStream.Write(toWrite, 0, toWrite.Length);
						}
						catch (System.IO.IOException e)
						{
							OnError(WarningCode, "Could not write to StdErrStream: " + EngineException.GetStackTrace(e));
							StdErrStream = null;
						}
					}
					if (Filter != null)
					{
						toWrite = Filter.Apply(toWrite);
					}
					OnStdErrData(toWrite);
				}
				else
				{
					OnError(WarningCode, "Unexpected channel extended data type: " + type.ToString() + ".");
				}
			}
		}

		protected internal override void NotifyChannelEvent(SshChannel c, string requestname, DataEventArgs data, bool[] wantReply)
		{
			// A reply is requested for every request, including those on other channels, except an
			// OpenSSH keepalive when OpenSSH compatibility is on.
			if (c == Channel)
			{
				if (requestname.Equals("exit-status"))
				{
					ExitStatus = data.ReadInt();
				}
				else if (requestname.Equals("exit-signal"))
				{
					// Fields are consumed in exit-signal order per RFC 4254: the signal name is
					// skipped, the core-dumped flag is discarded, the error message is kept in
					// ExitSignal, and the language tag is skipped.
					data.SkipString();
					data.ReadBoolean();
					ExitSignal = data.ReadString("UTF-8");
					data.SkipString();
				}
				else if (GetOpenSshCompatible() && requestname.Equals("keepalive@openssh.com"))
				{
					wantReply[0] = false;
					return;
				}
			}
			wantReply[0] = true;
		}

		protected internal static String NullChar = "\0";

		/// <summary>
		/// Byte form of the single NUL character, built once when the type is loaded.
		/// </summary>
		protected internal static byte[] NullBytes = BufferHelper.StringToBytes(NullChar);
	}
}
