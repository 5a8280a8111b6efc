/*
 * Runs the resume logic of three async state machines on CacheService; each parks its pending
 * awaiter in Awaiter, keeps its resume point in State, and ends at -2 by completing or faulting
 * Builder. ReceivedPacketStateMachine serializes receives through the owner's receiving flag and
 * receiveLock: it waits out any other receive and the key exchange, claims the flag under the
 * lock, runs a buffer read and then ReadRequestAsync, and finally clears the flag and signals
 * waiters before surfacing the first error. RangeAsyncState sends one type-101 packet built from
 * the owner's comment and banner. RetryStateMachine applies stored file times to a resolved path
 * and reports failures through HandleError and StatusCodes[0].
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace FileTransfer
{
	internal partial class CacheService : SshSession2, ISftpOperations
	{
		private partial struct ReceivedPacketStateMachine : IAsyncStateMachine
		{
			void IAsyncStateMachine.MoveNext()
			{
				// The entry state is kept apart from num because num is reset to -1 once a parked
				// awaiter is collected, while later branches still need to know which await
				// resumed.
				int resumedState = this.State;
				int num = this.State;
				CacheService owner = this.Owner;
				try
				{
					ConfiguredTaskAwaitable.ConfiguredTaskAwaiter configuredTaskAwaiter = default(ConfiguredTaskAwaitable.ConfiguredTaskAwaiter);
					if (num == 0 || num == 1)
					{
						configuredTaskAwaiter = this.Awaiter;
						this.Awaiter = default(ConfiguredTaskAwaitable.ConfiguredTaskAwaiter);
						num = -1;
						this.State = num;
						configuredTaskAwaiter.GetResult();
					}
					// A fresh start or a resume from an idle wait (any state below 2) runs the
					// claim phase; resuming at 2 or 3 goes straight to the read.
					if (resumedState < 2)
					{
						// Resuming at state 1 means the receiving wait already passed, so only the
						// key-exchange wait is re-entered.
						bool waitForIdle = resumedState != 1;
						ClaimRetry:
						if (waitForIdle)
						{
							while (owner.receiving)
							{
								configuredTaskAwaiter = owner.WaitForIdleAsync().ConfigureAwait(false).GetAwaiter();
								if (!configuredTaskAwaiter.IsCompleted)
								{
									num = 0;
									this.State = num;
									this.Awaiter = configuredTaskAwaiter;
									this.Builder.AwaitUnsafeOnCompleted<ConfiguredTaskAwaitable.ConfiguredTaskAwaiter, CacheService.ReceivedPacketStateMachine>(ref configuredTaskAwaiter, ref this);
									return;
								}
								configuredTaskAwaiter.GetResult();
							}
						}
						// The key-exchange wait is skipped only when receiving was set again after
						// the loop ended; the lock below then sends control back to ClaimRetry. A
						// suspension here resumes as state 1, one in the loop above as state 0.
						if (!waitForIdle || !owner.receiving)
						{
							while (!owner.IsKeyExchangeComplete())
							{
								configuredTaskAwaiter = owner.WaitForIdleAsync().ConfigureAwait(false).GetAwaiter();
								if (!configuredTaskAwaiter.IsCompleted)
								{
									num = 1;
									this.State = num;
									this.Awaiter = configuredTaskAwaiter;
									this.Builder.AwaitUnsafeOnCompleted<ConfiguredTaskAwaitable.ConfiguredTaskAwaiter, CacheService.ReceivedPacketStateMachine>(ref configuredTaskAwaiter, ref this);
									return;
								}
								configuredTaskAwaiter.GetResult();
							}
						}
						// Test and set share receiveLock, so if another receive claimed the flag
						// since the unlocked waits, control returns to ClaimRetry with waitForIdle
						// forced on.
						lock (owner.receiveLock)
						{
							if (owner.receiving)
							{
								waitForIdle = true;
								goto ClaimRetry;
							}
							owner.receiving = true;
						}
						this.PendingError = null;
						this.ResultSlot = 0;
					}
					if (resumedState != 3)
					{
						try
						{
							if (num != 2)
							{
								// The first four bytes get the buffer length minus four: a 20-byte
								// buffer carries 16.
								this.Buffer.SetInt32At(0, this.Buffer.GetLength() - 4);
								configuredTaskAwaiter = owner.ReadBufferAsync(owner.GetDataChannel(), this.Buffer.GetBuffer(), 0, this.Buffer.GetLength()).ConfigureAwait(false).GetAwaiter();
								if (!configuredTaskAwaiter.IsCompleted)
								{
									num = 2;
									this.State = num;
									this.Awaiter = configuredTaskAwaiter;
									this.Builder.AwaitUnsafeOnCompleted<ConfiguredTaskAwaitable.ConfiguredTaskAwaiter, CacheService.ReceivedPacketStateMachine>(ref configuredTaskAwaiter, ref this);
									return;
								}
							}
							else
							{
								configuredTaskAwaiter = this.Awaiter;
								this.Awaiter = default(ConfiguredTaskAwaitable.ConfiguredTaskAwaiter);
								num = -1;
								this.State = num;
							}
							configuredTaskAwaiter.GetResult();
						}
						catch (Exception ex)
						{
							// The failure is stored rather than thrown so the flag is still
							// cleared below; ReadRequestAsync is awaited even after such a
							// failure.
							this.PendingError = ex;
						}
						configuredTaskAwaiter = owner.ReadRequestAsync(this.Buffer, true).ConfigureAwait(false).GetAwaiter();
						if (!configuredTaskAwaiter.IsCompleted)
						{
							num = 3;
							this.State = num;
							this.Awaiter = configuredTaskAwaiter;
							this.Builder.AwaitUnsafeOnCompleted<ConfiguredTaskAwaitable.ConfiguredTaskAwaiter, CacheService.ReceivedPacketStateMachine>(ref configuredTaskAwaiter, ref this);
							return;
						}
					}
					else
					{
						configuredTaskAwaiter = this.Awaiter;
						this.Awaiter = default(ConfiguredTaskAwaitable.ConfiguredTaskAwaiter);
						num = -1;
						this.State = num;
					}
					// Only the first error is kept: the ReadRequestAsync result is observed just
					// when the buffer read succeeded.
					if (this.PendingError == null)
					{
						try
						{
							configuredTaskAwaiter.GetResult();
						}
						catch (Exception ex3)
						{
							this.PendingError = ex3;
						}
					}
					// Clears the flag and signals receiveLock through CollectionHelper.NotifyAll
					// before any stored error is rethrown.
					lock (owner.receiveLock)
					{
						owner.receiving = false;
						CollectionHelper.NotifyAll(owner.receiveLock);
					}
					if (this.PendingError != null)
					{
						// ExceptionDispatchInfo keeps the original stack trace; the outer catch
						// then faults the task.
						ExceptionDispatchInfo.Capture((Exception)this.PendingError).Throw();
					}
					this.PendingError = null;
				}
				catch (Exception ex2)
				{
					this.State = -2;
					this.Builder.SetException(ex2);
					return;
				}
				this.State = -2;
				this.Builder.SetResult();
			}

			[DebuggerHidden]
			void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
			{
				this.Builder.SetStateMachine(stateMachine);
			}
		}

		[StructLayout(LayoutKind.Auto)]
		private struct RangeAsyncState : IAsyncStateMachine
		{
			void IAsyncStateMachine.MoveNext()
			{
				int num = this.State;
				CacheService owner = this.Owner;
				try
				{
					ConfiguredTaskAwaitable.ConfiguredTaskAwaiter configuredTaskAwaiter;
					if (num != 0)
					{
						// A comment set before this call is used as is; only an empty one is
						// filled from FileHelpers.GetErrorMessage for RequestSize.
						if (owner.comment.Length == 0)
						{
							owner.comment = FileHelpers.GetErrorMessage(this.RequestSize);
						}
						Packet packet = owner.CreateBuffer(101);
						packet.WriteInt32(this.RequestType);
						packet.WriteInt32(this.RequestSize);
						packet.WriteText(owner.comment, "UTF-8");
						// The comment is used once: clearing it makes the next packet fall back to
						// the generated text.
						owner.comment = "";
						packet.WriteString(owner.banner);
						configuredTaskAwaiter = owner.SendBufferAsync(packet).ConfigureAwait(false).GetAwaiter();
						if (!configuredTaskAwaiter.IsCompleted)
						{
							num = 0;
							this.State = num;
							this.Awaiter = configuredTaskAwaiter;
							this.Builder.AwaitUnsafeOnCompleted<ConfiguredTaskAwaitable.ConfiguredTaskAwaiter, CacheService.RangeAsyncState>(ref configuredTaskAwaiter, ref this);
							return;
						}
					}
					else
					{
						configuredTaskAwaiter = this.Awaiter;
						this.Awaiter = default(ConfiguredTaskAwaitable.ConfiguredTaskAwaiter);
						num = -1;
						this.State = num;
					}
					configuredTaskAwaiter.GetResult();
				}
				catch (Exception ex)
				{
					this.State = -2;
					this.Builder.SetException(ex);
					return;
				}
				this.State = -2;
				this.Builder.SetResult();
			}

			[DebuggerHidden]
			void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
			{
				this.Builder.SetStateMachine(stateMachine);
			}

			/// <summary>
			/// 0 while suspended at the send, -1 while running, -2 once finished; any value other
			/// than 0 starts a new send.
			/// </summary>
			public int State;

			public AsyncTaskMethodBuilder Builder;

			public CacheService Owner;

			public int RequestSize;

			public int RequestType;

			private ConfiguredTaskAwaitable.ConfiguredTaskAwaiter Awaiter;
		}

		[StructLayout(LayoutKind.Auto)]
		private struct RetryStateMachine : IAsyncStateMachine
		{
			void IAsyncStateMachine.MoveNext()
			{
				Exception ex = null;
				int num = this.State;
				CacheService owner = this.Owner;
				try
				{
					ConfiguredTaskAwaitable.ConfiguredTaskAwaiter configuredTaskAwaiter;
					// States 0 and 1 both mean HandleError was pending; collecting its result ends
					// the machine.
					if (num == 0 || num == 1)
					{
						configuredTaskAwaiter = this.Awaiter;
						this.Awaiter = default(ConfiguredTaskAwaitable.ConfiguredTaskAwaiter);
						num = -1;
						this.State = num;
						configuredTaskAwaiter.GetResult();
					}
					else if (owner.HasDirectory())
					{
						// When HasDirectory is false nothing happens and the task completes. num2
						// records which catch ran: 0 none, 1 SshException, 2 anything else.
						int num2 = 0;
						try
						{
							FileHelpers.SetFileTimes(owner.ResolveStorePath(this.Path), this.Options);
						}
						catch (SshException ex3)
						{
							ex = ex3;
							num2 = 1;
						}
						catch (Exception ex4)
						{
							ex = ex4;
							num2 = 2;
						}
						if (num2 != 0)
						{
							SshException error;
							// An SshException goes on unchanged with status 2; any other failure
							// gets status 4 and is wrapped as SshException 2003 carrying its
							// message.
							if (num2 == 1)
							{
								error = (SshException)ex;
								this.StatusCodes[0] = 2;
							}
							else
							{
								this.StatusCodes[0] = 4;
								error = new SshException(2003, ex.Message);
							}
							configuredTaskAwaiter = owner.HandleError(error).ConfigureAwait(false).GetAwaiter();
							if (!configuredTaskAwaiter.IsCompleted)
							{
								// num2 - 1 maps the two error kinds to states 0 and 1, which
								// resume the same way.
								num = num2 - 1;
								this.State = num;
								this.Awaiter = configuredTaskAwaiter;
								this.Builder.AwaitUnsafeOnCompleted<ConfiguredTaskAwaitable.ConfiguredTaskAwaiter, CacheService.RetryStateMachine>(ref configuredTaskAwaiter, ref this);
								return;
							}
							configuredTaskAwaiter.GetResult();
						}
					}
				}
				catch (Exception ex6)
				{
					this.State = -2;
					this.Builder.SetException(ex6);
					return;
				}
				this.State = -2;
				this.Builder.SetResult();
			}

			[DebuggerHidden]
			void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
			{
				this.Builder.SetStateMachine(stateMachine);
			}

			public int State;

			public AsyncTaskMethodBuilder Builder;

			public CacheService Owner;

			public string Path;

			public FileInfoRecord Options;

			/// <summary>
			/// Element 0 gets the status code on failure and is left untouched on success, so the
			/// array needs at least one element.
			/// </summary>
			public int[] StatusCodes;

			private ConfiguredTaskAwaitable.ConfiguredTaskAwaiter Awaiter;
		}
	}
}
