using System;
using ScpIO;

namespace AeadCiphers
{
	/// <summary>
	/// The class for Shell.
	/// </summary>
	internal class ShellChannel : TerminalChannel
	{
		private byte[] firstPattern = ProtocolConstants.EmptyData;

		private byte[] firstResponse = ProtocolConstants.EmptyData;

		private byte[] secondPattern = ProtocolConstants.EmptyData;

		private byte[] secondResponse = ProtocolConstants.EmptyData;

		private byte[] failurePattern = ProtocolConstants.EmptyData;

		private string promptRegex = "";

		private ByteQueue2 matcher = new ByteQueue2();

		private TransformFilter transformer;

		/// <summary>
		/// The constructor.
		/// </summary>
		public ShellChannel(string name)
			: base(name)
		{
		}

		/// <summary>
		/// Sets the output pattern that is answered with the first response.
		/// </summary>
		public void SetFirstPattern(byte[] value)
		{
			firstPattern = value;
		}

		/// <summary>
		/// Sets the input sent when the first pattern appears in the output.
		/// </summary>
		public void SetFirstResponse(byte[] value)
		{
			firstResponse = value;
		}

		/// <summary>
		/// Sets the output pattern that is answered with the second response.
		/// </summary>
		public void SetSecondPattern(byte[] value)
		{
			secondPattern = value;
		}

		/// <summary>
		/// Sets the input sent when the second pattern appears in the output.
		/// </summary>
		public void SetSecondResponse(byte[] value)
		{
			secondResponse = value;
		}

		/// <summary>
		/// Sets the output pattern that ends the wait for output.
		/// </summary>
		public void SetFailurePattern(byte[] value)
		{
			failurePattern = value;
		}

		/// <summary>
		/// Sets the regular expression that ends the wait for output.
		/// </summary>
		public void SetPromptRegex(string value)
		{
			promptRegex = value;
		}

		/// <summary>
		/// Returns the output pattern that is answered with the first response.
		/// </summary>
		public byte[] GetFirstPattern()
		{
			return firstPattern;
		}

		/// <summary>
		/// Returns the input sent when the first pattern appears in the output.
		/// </summary>
		public byte[] GetFirstResponse()
		{
			return firstResponse;
		}

		/// <summary>
		/// Returns the output pattern that is answered with the second response.
		/// </summary>
		public byte[] GetSecondPattern()
		{
			return secondPattern;
		}

		/// <summary>
		/// Returns the input sent when the second pattern appears in the output.
		/// </summary>
		public byte[] GetSecondResponse()
		{
			return secondResponse;
		}

		/// <summary>
		/// Returns the output pattern that ends the wait for output.
		/// </summary>
		public byte[] GetFailurePattern()
		{
			return failurePattern;
		}

		/// <summary>
		/// Returns the regular expression that ends the wait for output.
		/// </summary>
		public string GetPromptRegex()
		{
			return promptRegex;
		}

		/// <summary>
		/// Returns the buffer holding the output from the shell.
		/// </summary>
		public ByteQueue2 GetMatcher()
		{
			return matcher;
		}

		/// <summary>
		/// Sets the filter applied to incoming data.
		/// </summary>
		public void SetTransformer(TransformFilter value)
		{
			transformer = value;
		}

		/// <summary>
		/// Returns the filter applied to incoming data.
		/// </summary>
		public TransformFilter GetTransformer()
		{
			return transformer;
		}

		/// <summary>
		/// Resets the channel.
		/// </summary>
		public override void ResetState()
		{
			SetPtyRequested(true);
			SetTermType("vt100");
			SetTermColumns(80);
			SetTermRows(24);
			SetTerminalFlag(false);
			SetTerminalModes(ProtocolConstants.EmptyData);
			firstPattern = ProtocolConstants.EmptyData;
			firstResponse = ProtocolConstants.EmptyData;
			secondPattern = ProtocolConstants.EmptyData;
			secondResponse = ProtocolConstants.EmptyData;
			failurePattern = ProtocolConstants.EmptyData;
			promptRegex = "";
			// The buffer is emptied before base.ResetState runs, so no output from an earlier
			// session can match a pattern.
			matcher.Clear();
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
			client.StartChannelService(this, "shell", null);
			// When a failure pattern or prompt regex is set, Open blocks until the output matches
			// one of them. This consumes the login banner before any command is sent.
			if (failurePattern.Length != 0 || (promptRegex != null && promptRegex.Length > 0))
			{
				while (!IsClosed())
				{
					Session.DoEvents();
				}
			}
			// The close flag and match buffer are cleared after that wait, so the banner match
			// does not end the first command.
			SetClosed(false);
			GetMatcher().Clear();
			Step = 0;
		}

		/// <summary>
		/// Copies the settings of another channel.
		/// </summary>
		public override void CopyFrom(Channel other)
		{
			firstPattern = ((ShellChannel)other).firstPattern;
			firstResponse = ((ShellChannel)other).firstResponse;
			secondPattern = ((ShellChannel)other).secondPattern;
			secondResponse = ((ShellChannel)other).secondResponse;
			failurePattern = ((ShellChannel)other).failurePattern;
			promptRegex = ((ShellChannel)other).promptRegex;
			// The filter is shared with the other channel rather than copied; the match buffer
			// is a new, empty one.
			matcher = new ByteQueue2();
			transformer = ((ShellChannel)other).transformer;
			base.CopyFrom(other);
		}

		/// <summary>
		/// Does processing for the channel.
		/// </summary>
		public override void Process()
		{
			if (Active)
			{
				RunShell();
			}
		}

		/// <summary>
		/// Sends the command to the shell and waits for the expected output.
		/// </summary>
		public string RunShell()
		{
			do
			{
				try
				{
					switch (Step)
					{
					case 0:
						// Step 0 waits while the command is empty. An inactive channel would keep
						// looping, so a command must be set before RunShell is called directly.
						if (!BufferHelper.IsEmpty(GetCommand()))
						{
							LastError = null;
							if (Active)
							{
								RequestId = Session.GetServerBanner();
							}
							byte[] data = BufferHelper.GetBytes(GetCommand());
							SendDataRange(data, 0, data.Length);
							Step = 2;
						}
						break;
					case 2:
						// With no failure pattern or regex there is nothing to wait for, so step 2
						// finishes at once and completion is raised without any output being read.
						if (failurePattern.Length != 0 || (promptRegex != null && promptRegex.Length > 0))
						{
							// An active channel polls once per call and returns, leaving Step at 2
							// for the next Process call; an inactive channel blocks here until the
							// channel closes.
							do
							{
								Session.DoEvents();
							}
							while (!Active && !IsClosed());
							if (IsClosed())
							{
								Step = 3;
							}
						}
						else
						{
							Step = 3;
						}
						break;
					}
				}
				catch (Exception ex)
				{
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
					if (Active)
					{
						int code = ((LastError != null) ? LastError.GetErrorCode() : 0);
						string message = ((LastError != null) ? LastError.GetMessageText() : "");
						Session.RaiseExecuteComplete(RequestId, code, message, GetExitStatus());
						// Clearing the command after completion keeps step 0 from sending it again
						// on the next Process call.
						SetCommand("");
					}
					Step = 0;
					break;
				}
			}
			while (!Active);
			// Only an inactive (blocking) caller gets the error thrown. Active callers receive it
			// through RaiseError instead.
			if (!Active && LastError != null)
			{
				throw LastError;
			}
			return RequestId;
		}

		/// <summary>
		/// Event handler for received standard error from the default channel.
		/// </summary>
		public override void OnStderr(byte[] data)
		{
			if (Session != null)
			{
				Session.RaiseStderr(RequestId, this, data);
			}
		}

		/// <summary>
		/// Event handler for received standard output from the default channel.
		/// </summary>
		public override void OnStdout(byte[] data)
		{
			base.OnStdout(data);
			if (failurePattern.Length != 0 || (promptRegex != null && promptRegex.Length > 0))
			{
				matcher.Append(data);
				// The responses are checked in order: first pattern, then second. Only when
				// neither matches is the close check run, so a response prompt never ends the
				// wait.
				if (MatchesPattern(matcher.ToArray(), firstPattern))
				{
					SendData(AppendLineEnding(firstResponse));
				}
				else if (MatchesPattern(matcher.ToArray(), secondPattern))
				{
					SendData(AppendLineEnding(secondResponse));
				}
				else
				{
					SetClosed(MatchesPattern(matcher.ToArray(), failurePattern) || MatchesRegex(matcher.ToArray(), promptRegex));
				}
				// The buffer is trimmed to this chunk after the check, so the next chunk is
				// matched together with it.
				matcher.KeepTail(data);
			}
		}

		/// <summary>
		/// Passes received channel data, after filtering, on as standard output.
		/// </summary>
		public override void OnData(DataEventArgs args)
		{
			byte[] data = args.ReadBlob();
			if (transformer != null)
			{
				data = transformer.Apply(data);
			}
			OnStdout(data);
		}

		/// <summary>
		/// Passes received extended data, after filtering, on as standard error.
		/// </summary>
		public override void OnExtendedData(DataEventArgs args)
		{
			int dataType = args.ReadInt32();
			if (dataType == 1)
			{
				byte[] data = args.ReadBlob();
				if (transformer != null)
				{
					data = transformer.Apply(data);
				}
				OnStderr(data);
			}
			else
			{
				Session.RaiseError(RequestId, 304, "Unexpected channel extended data type: " + dataType.ToString() + ".");
			}
		}

		private byte[] AppendLineEnding(byte[] value)
		{
			// The response goes through a string round trip so the line ending can be appended;
			// "yes" becomes "yes\n" when the ending is "\n".
			string text = BufferHelper.GetString(value);
			if (!text.EndsWith(GetLineEnding(), StringComparison.Ordinal))
			{
				text += GetLineEnding();
			}
			return BufferHelper.GetBytes(text);
		}

		private bool MatchesPattern(byte[] output, byte[] pattern)
		{
			// An empty pattern never matches, so unset patterns are inert.
			if (pattern.Length == 0)
			{
				return false;
			}
			bool matched = ByteQueue2.Contains(output, pattern);
			if (!matched)
			{
				int length;
				// Trailing spaces (byte 32) are trimmed for a second try. For example, "$ " of
				// length 2 is retried as "$" of length 1. Output made only of spaces is not
				// retried.
				for (length = output.Length; length > 0 && output[length - 1] == 32; length--)
				{
				}
				if (length > 0 && length < output.Length)
				{
					byte[] trimmed = new byte[length];
					ArrayHelper.Copy(output, 0, trimmed, 0, length);
					matched = ByteQueue2.Contains(trimmed, pattern);
				}
			}
			return matched;
		}

		private bool MatchesRegex(byte[] output, string pattern)
		{
			if (pattern != null && pattern.Length > 0)
			{
				RegexMatcher regex = new RegexMatcher(pattern, 2);
				return regex.IsMatch(BufferHelper.GetString(output));
			}
			return false;
		}
	}
}
