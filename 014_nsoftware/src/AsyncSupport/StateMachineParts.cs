using System.Runtime.CompilerServices;

namespace FileTransfer
{
	// The hand-written state machines below have their MoveNext in the tree; their
	// SetStateMachine, which only hands the boxed machine to the builder, is not.
	// (Those of SshConnectionBase and SshSessionBase are in Core/, with their classes.)

	internal partial class FileTransferClient
	{
		private partial struct ForwardStringStateMachine
		{
			void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine) { Builder.SetStateMachine(stateMachine); }
		}
	}

	internal partial class SftpSession2
	{
		// SftpSession2.StateMachines holds only the SetStateMachine of this machine: its fields and MoveNext
		// are completed as those of the empty methods' machines beside it (NoAwaitStateA-E).
		private partial struct BuilderHolderState
		{
			public int State;
			public AsyncTaskMethodBuilder Builder;

			void IAsyncStateMachine.MoveNext()
			{
				State = -2;
				Builder.SetResult();
			}
		}
	}
}
