using System.Runtime.CompilerServices;

namespace FileTransfer
{
	// The hand-written state machines below have their MoveNext in the tree; their
	// SetStateMachine, which only hands the boxed machine to the builder, is not.

	internal partial class SshConnectionBase
	{
		partial struct ChunkedWriteState
		{
			void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine) { Builder.SetStateMachine(stateMachine); }
		}
	}

	internal abstract partial class SshSessionBase
	{
		private partial struct ChannelConfirmationStateMachine
		{
			void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine) { Builder.SetStateMachine(stateMachine); }
		}
	}
}

namespace FileTransfer
{
	internal partial class FileTransferClient
	{
		private partial struct ForwardStringStateMachine
		{
			void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine) { Builder.SetStateMachine(stateMachine); }
		}
	}
}
