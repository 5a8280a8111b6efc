/*
 * Runs one remote command over an "exec" channel, optionally after a pseudo-terminal request, and
 * feeds it standard input. Open sends the requests and sets Step to 0; RunCommand then moves Step
 * from 0 through 1 and 2 to 3. In-memory input is sent first, then the file named by GetStdinFile,
 * in chunks of up to 16384 bytes. When Active is true each RunCommand call does one pass and
 * returns, and errors go out only as events; otherwise it loops until step 3 and rethrows
 * LastError. OnClose raises completion, wakes waiters on Handle and clears the shared state
 * through Reset.
 */
using System;
using System.IO;
using ScpIO;

namespace AeadCiphers
{
	/// <summary>
	/// The class for Command.
	/// </summary>
	internal class CommandChannel : TerminalChannel
	{
		/// <summary>
		/// Set only while the stdin file is being sent; it is closed and nulled once a read returns
		/// nothing or any error is caught.
		/// </summary>
		private ReadOnlyFileStream stdinStream;

		/// <summary>
		/// The constructor.
		/// </summary>
		public CommandChannel(string name)
			: base(name)
		{
			// A command channel defaults to no pseudo-terminal, unlike the TerminalChannel
			// default.
			SetPtyRequested(false);
		}

		/// <summary>
		/// Resets the channel.
		/// </summary>
		public override void ResetState()
		{
			SetPtyRequested(false);
			base.ResetState();
		}

		/// <summary>
		/// Opens the channel as a client-side channel.
		/// </summary>
		public override void Open(SshTransferClient client)
		{
			base.Open(client);
			if (IsPtyRequested())
			{
				client.OpenTerminalChannel(this, GetTermType(), GetTermColumns(), GetTermRows(), GetTerminalFlag(), BufferHelper.GetString(GetTerminalModes()));
			}
			client.StartChannelService(this, "exec", GetCommand());
			SetClosed(false);
			// Step 0 makes the next RunCommand clear LastError and fetch a new RequestId.
			Step = 0;
		}

		/// <summary>
		/// Copies the settings of another channel.
		/// </summary>
		public override void CopyFrom(Channel other)
		{
			base.CopyFrom(other);
		}

		/// <summary>
		/// Does processing for the channel.
		/// </summary>
		public override void Process()
		{
			// Process does nothing at Step 0, so a run must first be moved to step 1 by a direct
			// RunCommand call.
			if (Active && Step != 0)
			{
				RunCommand();
			}
		}

		/// <summary>
		/// Sends standard input to the executing command and waits for it to finish.
		/// </summary>
		public string RunCommand()
		{
			do
			{
				try
				{
					// An error stored through SetError aborts any run past step 0 by way of the
					// catch below.
					if (Step != 0 && LastError != null)
					{
						throw LastError;
					}
					switch (Step)
					{
					case 0:
						LastError = null;
						if (Active)
						{
							// RequestId tags every error and completion event raised for this run.
							RequestId = Session.GetServerBanner();
						}
						Step = 1;
						break;
					case 1:
					case 2:
					{
						bool sending = false;
						// While StdinSource yields data, Step stays at 1 and the next pass reads
						// again; on a 0-byte read the file is opened and Step becomes 2 in the
						// same pass.
						if (Step == 1)
						{
							if (StdinSource != null)
							{
								try
								{
									int count = 0;
									byte[] buffer = new byte[16384];
									if ((count = StdinSource.Read(buffer, 0, buffer.Length)) > 0)
									{
										SendDataRange(buffer, 0, count);
										sending = true;
									}
								}
								catch (IOException ex)
								{
									throw new EngineException(305, "Could not send std in to executing command: " + EngineException.MessageOf(ex));
								}
							}
							if (!sending)
							{
								if (!BufferHelper.IsEmpty(GetStdinFile()))
								{
									try
									{
										stdinStream = new ReadOnlyFileStream(GetStdinFile());
										Session.LogInfo("[StdInFile] Start sending \"" + StdinFile + "\".");
										BytesSent = 0L;
									}
									catch (Exception ex)
									{
										throw new EngineException(305, "An I/O exception has occurred: " + EngineException.MessageOf(ex));
									}
								}
								Step = 2;
							}
						}
						if (!sending && stdinStream != null)
						{
							try
							{
								int count = 0;
								byte[] buffer = new byte[16384];
								if ((count = stdinStream.Read(buffer, 0, buffer.Length)) > 0)
								{
									SendDataRange(buffer, 0, count);
									BytesSent += count;
									Session.LogInfo("[StdInFile] " + BytesSent.ToString() + " bytes sent for \"" + StdinFile + "\".");
									sending = true;
								}
								else
								{
									Session.LogInfo("[StdInFile] Finish sending \"" + StdinFile + "\".");
								}
							}
							catch (IOException ex)
							{
								throw new EngineException(305, "An I/O exception has occurred: " + EngineException.MessageOf(ex));
							}
							if (!sending)
							{
								try
								{
									stdinStream.Close();
								}
								catch (Exception)
								{
								}
								stdinStream = null;
							}
						}
						// Nothing sent means both sources are used up; clearing StdinFile keeps a
						// later run from sending it again.
						if (!sending)
						{
							StdinFile = "";
							Step = 3;
						}
						break;
					}
					}
				}
				catch (Exception ex)
				{
					try
					{
						stdinStream.Close();
					}
					catch (Exception)
					{
					}
					stdinStream = null;
					// Wrapping keeps LastError an EngineException, and moving to step 3 still
					// sends EOF after a failure.
					if (ex is EngineException)
					{
						LastError = (EngineException)ex;
					}
					else
					{
						LastError = new EngineException(ex);
					}
					Session.RaiseError(RequestId, LastError.GetErrorCode(), LastError.GetMessageText());
					Step = 3;
				}
				if (Step == 3)
				{
					// Waiting for completion is done only when GetConnection() reports a positive count.
					SendEof();
					if (GetConnection() != null && GetConnection().GetTimeout() > 0)
					{
						WaitForCompletion();
					}
					Step = 0;
					break;
				}
			}
			while (!Active);
			// Only a blocking run throws; an active run has already reported the error through
			// RaiseError.
			if (!Active && LastError != null)
			{
				throw LastError;
			}
			return RequestId;
		}

		/// <summary>
		/// Waits until the channel of the executing command has closed.
		/// </summary>
		public void WaitForCompletion()
		{
			// The flag is set by OnClose; a lost connection ends the wait with error 1001.
			while (!IsClosed())
			{
				Session.DoEvents();
				if (IsClosed())
				{
					break;
				}
				if (!Session.IsConnected())
				{
					throw new EngineException(1001, "Command execution failed: server disconnected before the process exited.");
				}
			}
			try
			{
				Close();
			}
			catch (EngineException ex)
			{
				// A failure while closing is reported as an event, not thrown.
				Session.RaiseError(RequestId, ex.GetErrorCode(), ex.GetMessageText());
			}
		}

		/// <summary>
		/// Called when the channel has closed.
		/// </summary>
		public override void OnClose()
		{
			SetClosed(true);
			if (Active)
			{
				// With no recorded error, completion reports code 0 and an empty message.
				int code = ((LastError != null) ? LastError.GetErrorCode() : 0);
				string message = ((LastError != null) ? LastError.GetMessageText() : "");
				Session.RaiseExecuteComplete(RequestId, code, message, GetExitStatus());
			}
			// Waiters are pulsed before Reset, because Reset sets Handle to null.
			ThreadWaiter.PulseAll(Handle);
			Reset();
		}
	}
}
