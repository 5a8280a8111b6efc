/*
 * Runs one remote command over an SSH "exec" session channel and passes its stdout, stderr, error
 * and connection events to an attached CommandEventSink. SendText connects if needed, opens the
 * channel, starts the command, feeds pending stdin and sends EOF. When timeout is positive, it
 * then blocks in WaitForExit until the channel closes. The "CloseStdIn" configuration entry also
 * reaches WaitForExit and ends the pending operation afterwards. AttachEvents and DetachEvents
 * replace the shared sink reference, and each event method checks it for null before firing.
 */
using System;

namespace AeadCiphers
{
	internal class CommandExecutor : CommandChannel2
	{
		/// <summary>
		/// Null unless the constructor or AttachEvents received a CommandEventSink; while null,
		/// events are dropped.
		/// </summary>
		private CommandEventSink eventSink;

		public CommandExecutor(object e, object o) : base(e,o)
		{
			if (e is CommandEventSink)
				eventSink = (CommandEventSink)e;

			SetBlocking(true);
			SetSingleChannel(true);
			DisconnectOnClose = false;
			UseTerminal = false;
		}

		// ***************************
		// ** Control-Level Methods **
		// ***************************
		
		// This is an internal function that should not be called from the component user's code.
		public override void ResetSessionState()
		{
			base.ResetSessionState ();

			// Reapplies the constructor's setting after the base reset.
			DisconnectOnClose = false;
		}


		public override void AttachEvents(object e)
		{
			if (e is CommandEventSink)
				eventSink = (CommandEventSink)e;
			base.AttachEvents (e);
		}


		public override void DetachEvents()
		{
			eventSink = null;
			base.DetachEvents ();
		}


		// **********************
		// ** Class Properties **
		// **********************
		
		
		public bool IsCommandRunning()
		{
			// True only while a channel exists and is still open; WaitForExit nulls Channel after
			// the command exits, so this turns false afterwards.
			return (Channel != null && !Channel.IsClosed());
		}


		protected internal override string GetOrSetConfig(ConfigArgs args)
		{
			if (args.Is("CommandHasExited"))
			{
				return ChannelClosed.ToString() ?? "";
			}
			else if (args.Is("CloseStdIn"))
			{
				try
				{
					// EndOperation in the finally block runs even when WaitForExit throws on a
					// disconnect.
					WaitForExit();
				}
				finally
				{
					EndOperation();
				}
			}
			else
				return base.GetOrSetConfig(args);
			return "";
		}


		// *********************
		// ** Internal Methods **
		// *********************

		public override void SendText(string command)
		{
			lock (syncRoot)
			{
				// Remembers whether this call made the connection, so that in blocking mode
				// (timeout > 0) the finally block disconnects again; with timeout 0 the connection
				// stays open.
				bool disconnectAfter = (!IsConnected() && timeout > 0);
				if (command != null && command.Length > 0)
				{

					try
					{
						ClearOutput();
						// Appends the terminator only when missing, so "ls" and "ls" plus
						// terminator both send exactly one.
						if (!command.EndsWith(GetCommandEol(), System.StringComparison.Ordinal))
							command += GetCommandEol();
						OutputText = command;
						if (!IsConnected())
							SetConnected(true);
						while (!IsConnected())
						{
							DoEvents();
						}
						// With timeout 0 the operation ends here, before the channel opens; the
						// finally block then skips EndOperation, so it runs once in either mode.
						if (timeout == 0)
						{
							EndOperation();
						}
						Channel = CreateChannelByName("session");

						if (UseTerminal)
						{
							OpenTerminalChannel(Channel, TerminalType, TerminalWidth, TerminalHeight, UsePixelTerminal, BufferHelper.ToText(EncodedModes));
						}

						StartChannelService(Channel, "exec", OutputText);
						
						PumpStdIn();
						
						if (!BufferHelper.IsNullOrEmpty(PendingStdIn))
						{
							SendStdInFile(PendingStdIn);
						}
						Channel.SendEof();

						if (timeout > 0)
							WaitForExit();

					}
					catch (Exception e)
					{
						string message = "Error executing command: " + EngineException.Describe(e);
						// Interrupted errors keep their own description without the "Error
						// executing command:" prefix; every error is reported with code
						// ErrorTerminal.
						if (e is EngineException && ((EngineException)e).GetCode() == ErrorInterrupted)
							message = EngineException.Describe(e);
						ReportException(new EngineException(e, ErrorTerminal, message));
					}
					finally
					{
						if (disconnectAfter)
							SetConnected(false);
						if (timeout > 0)
							EndOperation();
					  SignalStateChanged();
                	}
				}
				
			}
		}
		
		/* Waits until the remote command has exited, then closes its channel. */
		private void WaitForExit()
		{
			lock (syncRoot)
			{
				// DoEvents lets incoming packets mark the channel closed; a dropped connection
				// ends the wait with ErrorDisconnected instead of spinning.
				while (!ChannelClosed)
				{
					// Must use this format so the thread can handle user control requests.
					DoEvents();
					if (ChannelClosed)
						break;
					if (!IsConnected())
					{
						// Server disconnected before the process exited.
						Channel = null;
						string disconnectMessage = "Command execution failed: server disconnected before the process exited.";
						throw new EngineException(ErrorDisconnected, disconnectMessage);
					}
				}
				try
				{
					// Close failures become error events rather than exceptions, and Channel is
					// cleared in every case.
					if (Channel != null)
						Channel.Close();
				}
				catch (EngineException e)
				{
					OnError(e.GetCode(), e.GetDescription());
				}
				finally
				{
					Channel = null;
				}
			}
		}


	#region Event Firing Methods

		public override void OnCloseReceived(int code, string description)
		{
			if (eventSink != null)
				eventSink.FireConnected(code, description);
		}


		// Fired when a connection is closed.
		public override void OnDisconnectReceived(int code,
				string description)
		{
			if (eventSink != null)
				eventSink.FireDisconnected(code, description);
		}


		/**
		 * This event is fired when an error occurs.
		 * 
		 * @param code - the error code.
		 * @param description - the error description.
		 */
		public override void OnError(int code,
				string description)
		{
			if (eventSink != null)
				eventSink.FireError(code, description);
		}


		public override void OnStdErrData(byte[] data)
		{
			if (eventSink != null)
				eventSink.FireStderr(data);
		}


		public override void OnStdOutData(byte[] data)
		{
			if (eventSink != null)
				eventSink.FireStdout(data);
		}
		
	#endregion
	
	}
	
}
