using System;
using ScpIO;

namespace AeadCiphers
{
	/// <summary>
	/// The class for Session.
	/// </summary>
	internal class TerminalChannel : Channel
	{
		public const int TerminalModeEnd = 0;

		public const int TerminalModeEcho = 1;

		public const int TerminalModeIcanon = 2;

		public const int TerminalModeIsig = 2;

		public const int TerminalModeEchoCtl = 3;

		private bool terminalFlag;

		private bool closed;

		private int exitStatus;

		protected internal long BytesSent;

		protected internal StreamAdapter StdinSource;

		private bool ptyRequested = true;

		private string termType = "vt100";

		private int termColumns = 80;

		private int termRows = 24;

		private byte[] terminalModes = ProtocolConstants.EmptyData;

		private string command = "";

		private string lineEnding = ProtocolConstants.TerminalLineEnding;

		private string exitSignal = "";

		protected internal string StdinFile = "";

		/// <summary>
		/// The constructor.
		/// </summary>
		public TerminalChannel(string name)
			: base(name)
		{
		}

		/// <summary>
		/// Resets the channel.
		/// </summary>
		public override void ResetState()
		{
			// Pty settings, the terminal flag and exitSignal are not cleared here; derived classes
			// reset the pty settings themselves.
			closed = false;
			exitStatus = 0;
			BytesSent = 0L;
			Step = 0;
			command = "";
			lineEnding = ProtocolConstants.TerminalLineEnding;
			StdinFile = "";
			StdinSource = null;
		}

		/// <summary>
		/// Copies the settings of another channel.
		/// </summary>
		public override void CopyFrom(Channel other)
		{
			// Every cast assumes the other channel is a TerminalChannel; any other type throws
			// InvalidCastException.
			command = ((TerminalChannel)other).command;
			lineEnding = ((TerminalChannel)other).lineEnding;
			StdinFile = ((TerminalChannel)other).StdinFile;
			// The stdin source and the terminal modes array are shared by reference with the other
			// channel, so reading input on one channel advances the other too.
			StdinSource = ((TerminalChannel)other).StdinSource;
			ptyRequested = ((TerminalChannel)other).ptyRequested;
			termType = ((TerminalChannel)other).termType;
			termColumns = ((TerminalChannel)other).termColumns;
			termRows = ((TerminalChannel)other).termRows;
			terminalFlag = ((TerminalChannel)other).terminalFlag;
			terminalModes = ((TerminalChannel)other).terminalModes;
		}

		/// <summary>
		/// Sets whether or not the command is finished.
		/// </summary>
		public void SetClosed(bool value)
		{
			closed = value;
		}

		/// <summary>
		/// Sets the exit status.
		/// </summary>
		public void SetExitStatus(int value)
		{
			exitStatus = value;
		}

		/// <summary>
		/// Sets the end of line value for this session.
		/// </summary>
		public void SetLineEnding(string value)
		{
			// Set this before SetCommand, because the ending is appended when the command is set
			// and is not rewritten afterwards.
			lineEnding = value;
		}

		/// <summary>
		/// Sets the file that will be used as the session's standard input.
		/// </summary>
		public void SetStdinFile(string value)
		{
			StdinFile = value;
		}

		/// <summary>
		/// Sets whether a pseudo-terminal is requested when the channel opens.
		/// </summary>
		public void SetPtyRequested(bool value)
		{
			ptyRequested = value;
		}

		/// <summary>
		/// Sets what value should be sent as the pseudo-terminal environment variable.
		/// </summary>
		public void SetTermType(string value)
		{
			termType = value;
		}

		/// <summary>
		/// Sets the width of the displayable area on the terminal.
		/// </summary>
		public void SetTermColumns(int value)
		{
			termColumns = value;
		}

		/// <summary>
		/// Sets the height of the displayable area on the terminal.
		/// </summary>
		public void SetTermRows(int value)
		{
			termRows = value;
		}

		/// <summary>
		/// Sets the flag passed with the pseudo-terminal request.
		/// </summary>
		public void SetTerminalFlag(bool value)
		{
			terminalFlag = value;
		}

		/// <summary>
		/// Sets the terminal mode(s) for the pseudo-terminal.
		/// </summary>
		public void SetTerminalModes(byte[] value)
		{
			terminalModes = value;
		}

		/// <summary>
		/// Returns whether or not the channel has closed.
		/// </summary>
		public bool IsClosed()
		{
			return closed;
		}

		/// <summary>
		/// Returns the exit status.
		/// </summary>
		public int GetExitStatus()
		{
			return exitStatus;
		}

		/// <summary>
		/// Returns the command that is being executed.
		/// </summary>
		public string GetCommand()
		{
			return command;
		}

		/// <summary>
		/// Returns what value is being sent as the end of line.
		/// </summary>
		public string GetLineEnding()
		{
			return lineEnding;
		}

		/// <summary>
		/// Returns a signal description if the session was terminated abnormally.
		/// </summary>
		public string GetExitSignal()
		{
			return exitSignal;
		}

		/// <summary>
		/// Returns the file that will be used as the session's standard input.
		/// </summary>
		public string GetStdinFile()
		{
			return StdinFile;
		}

		/// <summary>
		/// Returns whether a pseudo-terminal is requested when the channel opens.
		/// </summary>
		public bool IsPtyRequested()
		{
			return ptyRequested;
		}

		/// <summary>
		/// Returns what value is being sent as the pseudo-terminal environment variable.
		/// </summary>
		public string GetTermType()
		{
			return termType;
		}

		/// <summary>
		/// Returns the width of the displayable area on the terminal.
		/// </summary>
		public int GetTermColumns()
		{
			return termColumns;
		}

		/// <summary>
		/// Returns the height of the displayable area on the terminal.
		/// </summary>
		public int GetTermRows()
		{
			return termRows;
		}

		/// <summary>
		/// Returns the flag passed with the pseudo-terminal request.
		/// </summary>
		public bool GetTerminalFlag()
		{
			return terminalFlag;
		}

		/// <summary>
		/// Returns the terminal mode(s) for the pseudo-terminal.
		/// </summary>
		public byte[] GetTerminalModes()
		{
			return terminalModes;
		}

		/// <summary>
		/// Sets the command, appending the current end of line value when it is missing.
		/// </summary>
		public void SetCommand(string value)
		{
			// An empty command stays empty, so no lone line ending is ever stored. "ls" with an
			// ending of "\n" becomes "ls\n", and "ls\n" is kept unchanged.
			if (!BufferHelper.IsEmpty(value) && !value.EndsWith(lineEnding, StringComparison.Ordinal))
			{
				value += lineEnding;
			}
			command = value;
		}

		/// <summary>
		/// Sets the Input Data by giving a byte buffer.
		/// </summary>
		public void SetStdinBytes(byte[] data)
		{
			// Null clears the byte source, so standard input falls back to StdinFile, if one is
			// set.
			if (data == null)
			{
				StdinSource = null;
			}
			else
			{
				StdinSource = new ByteArrayInput(data);
			}
		}

		/// <summary>
		/// Event handler for received standard error from the default channel.
		/// </summary>
		public virtual void OnStderr(byte[] data)
		{
			// Output that arrives after Reset has cleared Session is dropped silently.
			if (Session != null)
			{
				Session.RaiseStderr(RequestId, this, data);
			}
		}

		/// <summary>
		/// Event handler for received standard output from the default channel.
		/// </summary>
		public virtual void OnStdout(byte[] data)
		{
			if (Session != null)
			{
				Session.RaiseStdout(RequestId, this, data);
			}
		}

		/// <summary>
		/// Called when the channel has closed.
		/// </summary>
		public override void OnClose()
		{
			// closed is set before Reset, so loops polling IsClosed still see the close after the
			// session reference is cleared.
			closed = true;
			ThreadWaiter.PulseAll(Handle);
			Reset();
		}

		/// <summary>
		/// Passes received channel data on as standard output.
		/// </summary>
		public override void OnData(DataEventArgs args)
		{
			byte[] data = args.ReadBlob();
			OnStdout(data);
		}

		/// <summary>
		/// Passes received extended data on as standard error.
		/// </summary>
		public override void OnExtendedData(DataEventArgs args)
		{
			int dataType = args.ReadInt32();
			// Only type 1 is passed on as standard error; any other type raises error 304 and its
			// data is dropped.
			if (dataType == 1)
			{
				byte[] data = args.ReadBlob();
				OnStderr(data);
			}
			else
			{
				Session.RaiseError(RequestId, 304, "Unexpected channel extended data type: " + dataType.ToString() + ".");
			}
		}

		/// <summary>
		/// Handles a channel request.
		/// </summary>
		public override void HandleRequest(string request, DataEventArgs args, bool[] result)
		{
			if (request.Equals("exit-status"))
			{
				exitStatus = args.ReadInt32();
			}
			else if (request.Equals("exit-signal"))
			{
				// The first two values of exit-signal are skipped and the third is kept as text,
				// with one more value read after it.
				args.ReadString();
				args.ReadBoolean();
				exitSignal = args.ReadString("UTF-8");
				args.ReadString();
			}
			else
			{
				if (Session.GetOpenSshCompatible() && request.Equals("keepalive@openssh.com"))
				{
					result[0] = false;
					return;
				}
			}
			result[0] = true;
		}
	}
}
