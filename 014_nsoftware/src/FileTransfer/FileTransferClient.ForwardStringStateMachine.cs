/*
 * Runs one asynchronous client request as an async state machine and completes Builder with a
 * request id string. MoveNext either resumes after a pending await or starts anew, and resumePoint
 * chooses which operation Dispatch starts, on a reused owner channel, a newly opened one or
 * owner.sftpChannel. Whenever an await is not yet complete, a Suspend overload stores the next
 * state and the awaiter in a typed field, and the matching Take helper reads it back on the next
 * MoveNext. The fields requestId and channel carry a kept reply back to MoveNext, which files it
 * in owner.operations before completing.
 */
using System;
using System.Runtime.CompilerServices;

namespace FileTransfer
{
	internal partial class FileTransferClient : SshSession3, ISftpRequestSender
	{
		private partial struct ForwardStringStateMachine : IAsyncStateMachine
		{
			/// <summary>
			/// Each call either parks on a pending await and returns at once, or reaches the end of
			/// the chosen operation and completes Builder exactly once, with the result or with the
			/// exception.
			/// </summary>
			void IAsyncStateMachine.MoveNext()
			{
				string result;
				try
				{
					// True means a Suspend overload has already registered this struct for
					// continuation, so nothing below may run until that await finishes.
					if (Resume())
					{
						return;
					}
					// Only a kept reply sets channel, so an operation whose reply is discarded, or
					// a kept reply whose request id StringHelper.IsEmpty finds empty, records nothing in
					// owner.operations.
					if (channel != null && !StringHelper.IsEmpty(requestId))
					{
						Fragment fragment = new Fragment(requestId, channel);
						CollectionHelper.Put(owner.operations, requestId, fragment);
					}
					// Begin sets requestId to "" and only kept replies overwrite it, so operations
					// with no reply, such as resumePoint 9, 16 or 17, complete with that empty
					// string.
					result = requestId;
				}
				catch (Exception exception)
				{
					// State -2 marks the machine as finished; an exception thrown by any awaiter's
					// GetResult on the way in ends here instead of reaching the caller of
					// MoveNext.
					state = -2;
					ReleaseChannels();
					Builder.SetException(exception);
					return;
				}
				state = -2;
				ReleaseChannels();
				Builder.SetResult(result);
			}

			/// <summary>
			/// Clears every channel and reply field on both completion paths, so the finished
			/// machine keeps no references to the owner's channels.
			/// </summary>
			private void ReleaseChannels()
			{
				sessionChannel = null;
				receiverChannel = null;
				senderChannel = null;
				controlChannel = null;
				requestId = null;
				channel = null;
			}

			/// <summary>
			/// The numbered cases are the states that Suspend stores, and each resumes exactly
			/// where its await left off, passing the keep or discard choice on to the next helper.
			/// Any other state, including -1, starts a fresh run through Begin.
			/// </summary>
			private bool Resume()
			{
				switch (state)
				{
				case 0:
					// State 0 follows SetBlockingAsync in Begin, so the run continues with the
					// optional SFTP start.
					TakeChannelAwaiter().GetResult();
					return StartSftpIfNeeded();
				// State 1 follows sftpChannel.StartAsync, after which the operation itself is
				// dispatched.
				case 1:
					TakeChannelAwaiter().GetResult();
					return Dispatch();
				case 2:
					TakeChannelAwaiter().GetResult();
					return RequestSessionSecret(false);
				case 3:
					TakeStringAwaiter().GetResult();
					return false;
				case 4:
					// States 4, 9, 14 and 19 deliver a newly opened channel, which is then
					// attached and started before its reply is read and kept.
					return AttachSession(TakeChannelResultAwaiter().GetResult());
				case 5:
					TakeChannelAwaiter().GetResult();
					return RequestSessionSecret(true);
				case 6:
					// States 6, 11, 16 and 21 are the kept-reply resumptions; each sets both
					// requestId and channel so that MoveNext records a Fragment for it.
					requestId = TakeStringAwaiter().GetResult();
					channel = sessionChannel;
					return false;
				case 7:
					TakeChannelAwaiter().GetResult();
					return SendReceiverInput(false);
				case 8:
					TakeStringAwaiter().GetResult();
					return false;
				case 9:
					return AttachReceiver(TakeChannelResultAwaiter().GetResult());
				case 10:
					TakeChannelAwaiter().GetResult();
					return SendReceiverInput(true);
				case 11:
					requestId = TakeStringAwaiter().GetResult();
					channel = receiverChannel;
					return false;
				case 12:
					TakeChannelAwaiter().GetResult();
					return ReadSenderLine(true, false);
				case 13:
					TakeStringAwaiter().GetResult();
					return false;
				case 14:
					return AttachSender(TakeChannelResultAwaiter().GetResult(), true);
				case 15:
					TakeChannelAwaiter().GetResult();
					return ReadSenderLine(true, true);
				case 16:
					requestId = TakeStringAwaiter().GetResult();
					channel = senderChannel;
					return false;
				case 17:
					TakeChannelAwaiter().GetResult();
					return ReadSenderLine(false, false);
				case 18:
					TakeStringAwaiter().GetResult();
					return false;
				case 19:
					return AttachSender(TakeChannelResultAwaiter().GetResult(), false);
				case 20:
					TakeChannelAwaiter().GetResult();
					return ReadSenderLine(false, true);
				case 21:
					requestId = TakeStringAwaiter().GetResult();
					channel = senderChannel;
					return false;
				// Resuming the change-directory await of resumePoint 9 clears owner.sessionInfo
				// and keeps no reply, the same as the synchronous path in Dispatch.
				case 22:
					TakeChannelAwaiter().GetResult();
					owner.sessionInfo.Clear();
					return false;
				// Every SFTP operation whose reply goes through AwaitControlResult shares this
				// resumption, so the reply is always paired with controlChannel.
				case 23:
				case 24:
				case 25:
				case 28:
				case 29:
				case 30:
				case 31:
				case 32:
				case 33:
					requestId = TakeStringAwaiter().GetResult();
					channel = controlChannel;
					return false;
				// The file-existence check and the attribute fetch store their answers on the
				// owner, not in requestId, so they complete with an empty id.
				case 26:
					owner.isRunning = TakeBoolAwaiter().GetResult();
					return false;
				case 27:
					owner.handler = TakeResponseAwaiter().GetResult();
					return false;
				default:
					return Begin();
				}
			}

			/// <summary>
			/// Resets all per-run fields before any await, so a later run starts without the
			/// previous run's channel or id.
			/// </summary>
			private bool Begin()
			{
				sessionChannel = null;
				receiverChannel = null;
				senderChannel = null;
				controlChannel = null;
				requestId = "";
				channel = null;
				// SetBlockingAsync(true) runs only when the owner is not connected and the
				// operation is not resumePoint 9, the change-directory request.
				if (resumePoint == 9 || owner.IsConnected())
				{
					return StartSftpIfNeeded();
				}
				ConfiguredTaskAwaitable.ConfiguredTaskAwaiter awaiter = owner.SetBlockingAsync(true).ConfigureAwait(false).GetAwaiter();
				if (!awaiter.IsCompleted)
				{
					return Suspend(0, awaiter);
				}
				awaiter.GetResult();
				return StartSftpIfNeeded();
			}

			private bool StartSftpIfNeeded()
			{
				// The SFTP channel is started only for resumePoint 9 to 31, and only when it is
				// not yet started and the owner is connected; otherwise the operation is
				// dispatched directly. For example, resumePoint 4 always skips this start.
				if (resumePoint < 9 || resumePoint > 31 || owner.sftpChannel.IsStarted() || !owner.IsConnected())
				{
					return Dispatch();
				}
				ConfiguredTaskAwaitable.ConfiguredTaskAwaiter awaiter = owner.sftpChannel.StartAsync(owner).ConfigureAwait(false).GetAwaiter();
				if (!awaiter.IsCompleted)
				{
					return Suspend(1, awaiter);
				}
				awaiter.GetResult();
				return Dispatch();
			}

			/// <summary>
			/// Cases come in pairs. Odd resumePoints 1, 3, 5 and 7 reuse the owner's exec, shell or
			/// scp channel and discard the reply, while 2, 4, 6 and 8 open a fresh channel through
			/// OpenChannelAsync and keep it. From 10 on, the second of each pair passes true as the
			/// final flag.
			/// </summary>
			private bool Dispatch()
			{
				ConfiguredTaskAwaitable.ConfiguredTaskAwaiter awaiter;
				ConfiguredTaskAwaitable<UploadSession>.ConfiguredTaskAwaiter channelResult;
				switch (resumePoint)
				{
				// awaitedObject is the string argument for this run, used here as the channel
				// command and in later cases as a directory or target name.
				case 1:
					sessionChannel = owner.execChannel;
					sessionChannel.SetCommand2((string)awaitedObject);
					if (!sessionChannel.IsStarted())
					{
						awaiter = sessionChannel.StartAsync(owner).ConfigureAwait(false).GetAwaiter();
						if (!awaiter.IsCompleted)
						{
							return Suspend(2, awaiter);
						}
						awaiter.GetResult();
					}
					return RequestSessionSecret(false);
				// OpenChannelAsync is given 0 for the exec-style session, 1 for the receiver and 2
				// for both scp variants.
				case 2:
					channelResult = owner.OpenChannelAsync(0).ConfigureAwait(false).GetAwaiter();
					if (!channelResult.IsCompleted)
					{
						return Suspend(4, channelResult);
					}
					return AttachSession(channelResult.GetResult());
				case 3:
					receiverChannel = owner.shellChannel;
					receiverChannel.SetCommand2((string)awaitedObject);
					if (!receiverChannel.IsStarted())
					{
						awaiter = receiverChannel.StartAsync(owner).ConfigureAwait(false).GetAwaiter();
						if (!awaiter.IsCompleted)
						{
							return Suspend(7, awaiter);
						}
						awaiter.GetResult();
					}
					return SendReceiverInput(false);
				case 4:
					channelResult = owner.OpenChannelAsync(1).ConfigureAwait(false).GetAwaiter();
					if (!channelResult.IsCompleted)
					{
						return Suspend(9, channelResult);
					}
					return AttachReceiver(channelResult.GetResult());
				// resumePoints 5 and 6 read the scp first line and 7 and 8 the second line;
				// BuildScpCommand receives the same first-line flag.
				case 5:
					senderChannel = owner.scpChannel;
					senderChannel.BuildScpCommand(true);
					if (!senderChannel.IsStarted())
					{
						awaiter = senderChannel.StartAsync(owner).ConfigureAwait(false).GetAwaiter();
						if (!awaiter.IsCompleted)
						{
							return Suspend(12, awaiter);
						}
						awaiter.GetResult();
					}
					return ReadSenderLine(true, false);
				case 6:
					channelResult = owner.OpenChannelAsync(2).ConfigureAwait(false).GetAwaiter();
					if (!channelResult.IsCompleted)
					{
						return Suspend(14, channelResult);
					}
					return AttachSender(channelResult.GetResult(), true);
				case 7:
					senderChannel = owner.scpChannel;
					senderChannel.BuildScpCommand(false);
					if (!senderChannel.IsStarted())
					{
						awaiter = senderChannel.StartAsync(owner).ConfigureAwait(false).GetAwaiter();
						if (!awaiter.IsCompleted)
						{
							return Suspend(17, awaiter);
						}
						awaiter.GetResult();
					}
					return ReadSenderLine(false, false);
				case 8:
					channelResult = owner.OpenChannelAsync(2).ConfigureAwait(false).GetAwaiter();
					if (!channelResult.IsCompleted)
					{
						return Suspend(19, channelResult);
					}
					return AttachSender(channelResult.GetResult(), false);
				// Changing the remote directory keeps no reply, and the cached session info is
				// cleared once the change completes.
				case 9:
					controlChannel = owner.sftpChannel;
					awaiter = controlChannel.ChangeRemoteDirectoryAsync((string)awaitedObject).ConfigureAwait(false).GetAwaiter();
					if (!awaiter.IsCompleted)
					{
						return Suspend(22, awaiter);
					}
					awaiter.GetResult();
					owner.sessionInfo.Clear();
					return false;
				case 10:
				case 11:
					controlChannel = owner.sftpChannel;
					controlChannel.SetTargetName((string)awaitedObject);
					return AwaitControlResult(controlChannel._BgB(resumePoint == 11).ConfigureAwait(false), 23);
				case 12:
				case 13:
					controlChannel = owner.sftpChannel;
					controlChannel.SetTargetName((string)awaitedObject);
					return AwaitControlResult(controlChannel._1mB(resumePoint == 13).ConfigureAwait(false), 24);
				case 14:
				case 15:
					controlChannel = owner.sftpChannel;
					return AwaitControlResult(controlChannel.BeginRenameFileAsync((string)awaitedObject, resumePoint == 15).ConfigureAwait(false), 25);
				case 16:
				{
					controlChannel = owner.sftpChannel;
					// The existence answer goes to owner.isRunning, or to state 26 if the check is
					// still pending.
					ConfiguredTaskAwaitable<bool>.ConfiguredTaskAwaiter flag = controlChannel.CheckFileExistsAsync(false).ConfigureAwait(false).GetAwaiter();
					if (!flag.IsCompleted)
					{
						return Suspend(26, flag);
					}
					owner.isRunning = flag.GetResult();
					return false;
				}
				case 17:
				{
					controlChannel = owner.sftpChannel;
					ConfiguredTaskAwaitable<FileInfoRecord>.ConfiguredTaskAwaiter record = controlChannel.GetFileAttributesAsync(false).ConfigureAwait(false).GetAwaiter();
					if (!record.IsCompleted)
					{
						return Suspend(27, record);
					}
					// The stored record is what operations 18 and 19 later pass to BeginSetAttributesAsync, so 17 has
					// to run before them.
					owner.handler = record.GetResult();
					return false;
				}
				case 18:
				case 19:
					controlChannel = owner.sftpChannel;
					return AwaitControlResult(controlChannel.BeginSetAttributesAsync(owner.handler, resumePoint == 19).ConfigureAwait(false), 28);
				case 20:
				case 21:
					controlChannel = owner.sftpChannel;
					return AwaitControlResult(controlChannel.BeginCreateDirectoriesAsync((string)awaitedObject, resumePoint == 21).ConfigureAwait(false), 29);
				case 22:
				case 23:
					controlChannel = owner.sftpChannel;
					return AwaitControlResult(controlChannel.BeginRemoveDirectoryAsync((string)awaitedObject, resumePoint == 23).ConfigureAwait(false), 30);
				case 24:
				case 25:
					// Session info is cleared before the listing starts, not after it completes.
					controlChannel = owner.sftpChannel;
					owner.sessionInfo.Clear();
					return AwaitControlResult(controlChannel.BeginListDirectoryAsync(resumePoint == 25).ConfigureAwait(false), 31);
				case 26:
				case 27:
					controlChannel = owner.sftpChannel;
					return AwaitControlResult(controlChannel._g4f(resumePoint == 27).ConfigureAwait(false), 32);
				case 28:
				case 29:
				case 30:
				case 31:
					controlChannel = owner.sftpChannel;
					// The two flags follow resumePoint: 28 gives (true, false), 29 gives (true,
					// true), 30 gives (false, false) and 31 gives (false, true).
					return AwaitControlResult(controlChannel.OpenSessionAsync(resumePoint == 28 || resumePoint == 29, resumePoint == 31 || resumePoint == 29).ConfigureAwait(false), 33);
				// A resumePoint outside 1 to 31 starts nothing and completes with the empty
				// requestId that Begin set.
				default:
					return false;
				}
			}

			/// <summary>
			/// Turns the newly opened channel into the exec-style session, links it to
			/// owner.execChannel and gives it the command before starting it. The cast throws if
			/// OpenChannelAsync(0) returned another session type, and that exception goes to
			/// Builder.
			/// </summary>
			private bool AttachSession(UploadSession opened)
			{
				sessionChannel = (TerminalSession)opened;
				sessionChannel.OnChildAttached(owner.execChannel);
				sessionChannel.SetCommand2((string)awaitedObject);
				sessionChannel.SetCompleted(true);
				if (!sessionChannel.IsStarted())
				{
					ConfiguredTaskAwaitable.ConfiguredTaskAwaiter awaiter = sessionChannel.StartAsync(owner).ConfigureAwait(false).GetAwaiter();
					if (!awaiter.IsCompleted)
					{
						return Suspend(5, awaiter);
					}
					awaiter.GetResult();
				}
				return RequestSessionSecret(true);
			}

			/// <summary>
			/// keepResult is false on the reuse path (state 3 on suspend) and true on the
			/// new-channel path (state 6), and only the true path stores the secret reply as
			/// requestId.
			/// </summary>
			private bool RequestSessionSecret(bool keepResult)
			{
				ConfiguredTaskAwaitable<string>.ConfiguredTaskAwaiter text = sessionChannel.RequestSecretAsync().ConfigureAwait(false).GetAwaiter();
				if (!text.IsCompleted)
				{
					return Suspend(keepResult ? 6 : 3, text);
				}
				string reply = text.GetResult();
				if (keepResult)
				{
					requestId = reply;
					channel = sessionChannel;
				}
				return false;
			}

			/// <summary>
			/// Mirrors AttachSession for the shell-backed receiver opened through
			/// OpenChannelAsync(1), then sends its input with the reply kept.
			/// </summary>
			private bool AttachReceiver(UploadSession opened)
			{
				receiverChannel = (CommandSession)opened;
				receiverChannel.OnChildAttached(owner.shellChannel);
				receiverChannel.SetCommand2((string)awaitedObject);
				receiverChannel.SetCompleted(true);
				if (!receiverChannel.IsStarted())
				{
					ConfiguredTaskAwaitable.ConfiguredTaskAwaiter awaiter = receiverChannel.StartAsync(owner).ConfigureAwait(false).GetAwaiter();
					if (!awaiter.IsCompleted)
					{
						return Suspend(10, awaiter);
					}
					awaiter.GetResult();
				}
				return SendReceiverInput(true);
			}

			private bool SendReceiverInput(bool keepResult)
			{
				ConfiguredTaskAwaitable<string>.ConfiguredTaskAwaiter text = receiverChannel.SendStdInAsync().ConfigureAwait(false).GetAwaiter();
				if (!text.IsCompleted)
				{
					return Suspend(keepResult ? 11 : 8, text);
				}
				string reply = text.GetResult();
				if (keepResult)
				{
					requestId = reply;
					channel = receiverChannel;
				}
				return false;
			}

			/// <summary>
			/// firstLine picks the scp command form and which line is read, and it also picks the
			/// suspend state: 15 for the first line, 20 for the second.
			/// </summary>
			private bool AttachSender(UploadSession opened, bool firstLine)
			{
				senderChannel = (ScpSession)opened;
				senderChannel.OnChildAttached(owner.scpChannel);
				senderChannel.BuildScpCommand(firstLine);
				senderChannel.SetCompleted(true);
				if (!senderChannel.IsStarted())
				{
					ConfiguredTaskAwaitable.ConfiguredTaskAwaiter awaiter = senderChannel.StartAsync(owner).ConfigureAwait(false).GetAwaiter();
					if (!awaiter.IsCompleted)
					{
						return Suspend(firstLine ? 15 : 20, awaiter);
					}
					awaiter.GetResult();
				}
				return ReadSenderLine(firstLine, true);
			}

			private bool ReadSenderLine(bool firstLine, bool keepResult)
			{
				ConfiguredTaskAwaitable<string>.ConfiguredTaskAwaiter text = (firstLine ? senderChannel.ReadFirstLineAsync() : senderChannel.ReadSecondLineAsync()).ConfigureAwait(false).GetAwaiter();
				if (!text.IsCompleted)
				{
					// For example, firstLine true with keepResult false suspends at 13, and
					// firstLine false with keepResult true suspends at 21, which later keeps the
					// reply.
					int nextState = firstLine ? (keepResult ? 16 : 13) : (keepResult ? 21 : 18);
					return Suspend(nextState, text);
				}
				string reply = text.GetResult();
				if (keepResult)
				{
					requestId = reply;
					channel = senderChannel;
				}
				return false;
			}

			/// <summary>
			/// All SFTP request methods that return a string id finish here, paired with
			/// controlChannel as the channel MoveNext records.
			/// </summary>
			private bool AwaitControlResult(ConfiguredTaskAwaitable<string> task, int nextState)
			{
				ConfiguredTaskAwaitable<string>.ConfiguredTaskAwaiter text = task.GetAwaiter();
				if (!text.IsCompleted)
				{
					return Suspend(nextState, text);
				}
				requestId = text.GetResult();
				channel = controlChannel;
				return false;
			}

			/// <summary>
			/// Each Suspend overload sets state before registering, so the continuation's MoveNext
			/// finds the right case in Resume. Returning true tells every caller up the chain to
			/// stop at once.
			/// </summary>
			private bool Suspend(int nextState, ConfiguredTaskAwaitable.ConfiguredTaskAwaiter awaiter)
			{
				state = nextState;
				channelAwaiter = awaiter;
				// Passes this struct by ref so that the builder resumes the same machine, with its
				// fields, once the awaiter completes.
				Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
				return true;
			}

			private bool Suspend(int nextState, ConfiguredTaskAwaitable<string>.ConfiguredTaskAwaiter awaiter)
			{
				state = nextState;
				stringAwaiter = awaiter;
				Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
				return true;
			}

			private bool Suspend(int nextState, ConfiguredTaskAwaitable<UploadSession>.ConfiguredTaskAwaiter awaiter)
			{
				state = nextState;
				channelResultAwaiter = awaiter;
				Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
				return true;
			}

			private bool Suspend(int nextState, ConfiguredTaskAwaitable<bool>.ConfiguredTaskAwaiter awaiter)
			{
				state = nextState;
				boolAwaiter = awaiter;
				Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
				return true;
			}

			private bool Suspend(int nextState, ConfiguredTaskAwaitable<FileInfoRecord>.ConfiguredTaskAwaiter awaiter)
			{
				state = nextState;
				responseAwaiter = awaiter;
				Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
				return true;
			}

			/// <summary>
			/// Each Take helper returns the stored awaiter, resets the field to default and sets
			/// state to -1 before GetResult runs, so a throwing GetResult leaves no stale awaiter
			/// or resumable state behind.
			/// </summary>
			private ConfiguredTaskAwaitable.ConfiguredTaskAwaiter TakeChannelAwaiter()
			{
				ConfiguredTaskAwaitable.ConfiguredTaskAwaiter awaiter = channelAwaiter;
				channelAwaiter = default(ConfiguredTaskAwaitable.ConfiguredTaskAwaiter);
				state = -1;
				return awaiter;
			}

			private ConfiguredTaskAwaitable<string>.ConfiguredTaskAwaiter TakeStringAwaiter()
			{
				ConfiguredTaskAwaitable<string>.ConfiguredTaskAwaiter awaiter = stringAwaiter;
				stringAwaiter = default(ConfiguredTaskAwaitable<string>.ConfiguredTaskAwaiter);
				state = -1;
				return awaiter;
			}

			private ConfiguredTaskAwaitable<UploadSession>.ConfiguredTaskAwaiter TakeChannelResultAwaiter()
			{
				ConfiguredTaskAwaitable<UploadSession>.ConfiguredTaskAwaiter awaiter = channelResultAwaiter;
				channelResultAwaiter = default(ConfiguredTaskAwaitable<UploadSession>.ConfiguredTaskAwaiter);
				state = -1;
				return awaiter;
			}

			private ConfiguredTaskAwaitable<bool>.ConfiguredTaskAwaiter TakeBoolAwaiter()
			{
				ConfiguredTaskAwaitable<bool>.ConfiguredTaskAwaiter awaiter = boolAwaiter;
				boolAwaiter = default(ConfiguredTaskAwaitable<bool>.ConfiguredTaskAwaiter);
				state = -1;
				return awaiter;
			}

			private ConfiguredTaskAwaitable<FileInfoRecord>.ConfiguredTaskAwaiter TakeResponseAwaiter()
			{
				ConfiguredTaskAwaitable<FileInfoRecord>.ConfiguredTaskAwaiter awaiter = responseAwaiter;
				responseAwaiter = default(ConfiguredTaskAwaitable<FileInfoRecord>.ConfiguredTaskAwaiter);
				state = -1;
				return awaiter;
			}
		}
	}
}
